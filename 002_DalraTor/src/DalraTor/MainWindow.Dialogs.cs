/*
 * Dialog-driven commands of the main window: keyboard shortcuts, combining several picked PDFs
 * into one saved file, closing a tab with an unsaved-changes prompt, flattening form fields,
 * adding long-term validation data to signed documents, asking for a password, and signing out of
 * the licence. Most commands check their preconditions first, often that the active view is a
 * DocumentView, and return without comment when they fail. Confirmations use a ContentDialog
 * anchored to Root.XamlRoot. After a change, UpdateChrome or ApplyLicenseState runs so the window
 * shows the new state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Writing;
using DalraTor.Services;
using DalraTor.Views;

namespace DalraTor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Registers a shortcut on Root. Invoking it runs the action and marks the event handled,
        /// so the key press goes no further. Hidden placement stops accelerator key tips from
        /// appearing.
        /// </summary>
        private void Accel(Windows.System.VirtualKey key,
                Windows.System.VirtualKeyModifiers mods,
                System.Action action)
        {
            var acc = new KeyboardAccelerator { Key = key, Modifiers = mods };
            acc.Invoked += (s, e) => { action(); e.Handled = true; };
            Root.KeyboardAccelerators.Add(acc);
            Root.KeyboardAcceleratorPlacementMode
                = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        }

        private async Task CombinePickedAsync()
        {
            var files = await PickPdfsAsync(multi: true);
            // A cancelled picker (null) or a single file leaves nothing to combine, so the command
            // ends before asking for a target.
            if (files is null || files.Count < 2) return;

            var target = await PickSavePdfAsync();
            if (target is null) return;

            // Only path strings are handed to the background work, taken here before Task.Run.
            var paths = files.Select(f => f.Path).ToList();

            // Merging many documents is the one thing here that genuinely
            // can take noticeable time, so do it off the UI thread.
            try
            {
                await Task.Run(() =>
                {
                    // Documents are loaded in the order the picker returned them, and Merge
                    // receives them in that order.
                    var docs = paths.Select(p => PdfDocument.Load(p)).ToList();
                    var merged = PageOperations.Merge(docs);
                    PdfWriter.Save(merged, target.Path);
                });
                // Reached only if load, merge and save all completed; the new file is then opened
                // like any other.
                Open(target.Path);
            }
            catch (Exception ex)
            {
                // An exception from any of the load, merge or save steps ends up here and is shown
                // as a message instead of propagating.
                await ShowMessageAsync("Combine failed", ex.Message);
            }
        }

        private async Task CloseTabAsync(Microsoft.UI.Xaml.Controls.TabViewItem tab)
        {
            // A tab whose Tag is not a DocumentView skips the prompt and is simply removed.
            if (tab.Tag is DocumentView doc)
            {
                if (doc.IsModified)
                {
                    var dlg = new ContentDialog
                    {
                        Title = "Save changes?",
                        Content = Path.GetFileName(doc.FilePath) + " has unsaved changes.",
                        PrimaryButtonText = "Save",
                        SecondaryButtonText = "Don't save",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = Root.XamlRoot
                    };
                    var answer = await dlg.ShowAsync();

                    // None means Cancel or a dismissed dialog, and the tab stays open.
                    if (answer == ContentDialogResult.None) return;          // cancel
                    // Choosing Save keeps the tab open if SaveAsync returns false, so edits are
                    // not discarded. "Don't save" (Secondary) falls through to closing.
                    if (answer == ContentDialogResult.Primary &&
                        !await doc.SaveAsync())
                        return;                                               // save failed/cancelled
                }
                // The document is closed and taken out of DocumentHost before its tab is removed.
                doc.Close();
                DocumentHost.Children.Remove(doc);
            }

            Tabs.TabItems.Remove(tab);
            // Runs after the removal so the chrome reflects the remaining tabs.
            UpdateChrome();
        }

        private async Task OnFlatten(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the active document has a form.
            if (Active is not DocumentView doc || !doc.HasForm) return;

            var dlg = new ContentDialog
            {
                Title = "Flatten form fields",
                Content = "Field values become fixed page content and can no longer be edited. Continue?",
                PrimaryButtonText = "Flatten",
                CloseButtonText = "Cancel",
                XamlRoot = Root.XamlRoot
            };
            // Only an explicit Flatten changes the document; Cancel leaves the fields editable.
            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
                doc.FlattenForm();
        }

        private async void Ltv_Click(object sender, RoutedEventArgs e)
        {
            if (Active is not DocumentView doc) return;
            // The signature check comes before the licence check, so an unsigned document gets
            // this message whatever the licence state.
            if (!doc.HasSignatures)
            {
                await ShowMessageAsync("Not signed",
                    "This document has no digital signatures, so there is nothing to support.");
                return;
            }
            if (!_editingAllowed)
            {
                AppDialogs.ShowLicenseNeededAsync(Root.XamlRoot,
                    "Adding long-term validation data");
                return;
            }
            var confirm = new ContentDialog
            {
                Title = "Add long-term validation data",
                Content = new TextBlock
                {
                    Text = "This downloads the certificates and revocation lists the"
                        + " signatures depend on and stores them in the document, so the"
                        + " signatures can still be checked once those servers are gone or"
                        + " the certificates expire.\n\nIt needs the internet, and it is"
                        + " added without touching the signed bytes, so the signatures stay"
                        + " valid.",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Add",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Root.XamlRoot
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            // The result may be null. UpdateChrome still runs either way.
            var result = await doc.AddValidationDataAsync();
            UpdateChrome();
            // A message appears only when there are warnings, so a clean run is silent. Complete
            // picks between the two titles.
            if (result is not null && result.Warnings.Count > 0)
            {
                await ShowMessageAsync(
                    result.Complete ? "Validation data added" : "Validation data is incomplete",
                    string.Join("\n\n", result.Warnings));
            }
        }

        /// <summary>
        /// Asks for a password. Returns null if the user cancels, which lets
        /// the caller abandon the open cleanly.
        /// </summary>
        private async Task<string?> PromptPasswordAsync(string fileName)
        {
            var box = new PasswordBox { PlaceholderText = "Password" };
            var dlg = new ContentDialog
            {
                Title = "Password required",
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = fileName + " is protected. Enter the password to open it." },
                        box
                    }
                },
                PrimaryButtonText = "Open",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Root.XamlRoot
            };
            // Null only for cancel. Clicking Open with an empty box returns an empty string, which
            // the caller sees as a real attempt.
            return await dlg.ShowAsync() == ContentDialogResult.Primary ? box.Password : null;
        }

        private async void AccountSignOut_Click(object sender, RoutedEventArgs e)
        {
            // The account flyout is closed before the confirmation dialog opens.
            AccountButton.Flyout?.Hide();

            // Close is the default button here, so pressing Enter cancels instead of signing out.
            var confirm = new ContentDialog
            {
                Title = "Sign out on this device?",
                Content = "This device stops counting against your licence, and the paid "
                        + "tools switch off until someone signs in again. Documents you "
                        + "have already saved are unaffected.",
                PrimaryButtonText = "Sign out",
                CloseButtonText   = "Cancel",
                DefaultButton     = ContentDialogButton.Close,
                XamlRoot          = Root.XamlRoot
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            // Deactivation comes first; ApplyLicenseState then switches the paid tools off in the
            // UI.
            await LicenseService.Manager.DeactivateAsync();
            ApplyLicenseState();
        }
    }
}
