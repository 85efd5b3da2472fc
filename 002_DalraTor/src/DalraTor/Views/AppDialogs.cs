/*
 * Builds and shows the application's modal dialogs in code: about, licence sign-in, a missing-plan
 * notice, password and permissions protection, redaction confirmation, and the update check and
 * offer. Each method fills a StackPanel with controls and wraps it in a ContentDialog. Some read
 * the controls after ShowAsync returns. Others act inside button-click handlers, which set Cancel
 * to keep the dialog open on bad input or while work is running. Protection, redaction and sign-in
 * then hand the values to DocumentView or the licence manager. The licence and update dialogs are
 * shown through ShowQueuedAsync, whose single-slot semaphore lets only one of them open at a time;
 * the other dialogs call ShowAsync directly.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Garrobex.Deployment;
using Garrobex.Licensing;
using DalraTor.Services;

namespace DalraTor.Views;

/// <summary>The modal dialogs (about, licence, protection, redaction, updates).</summary>
public static class AppDialogs
{
    /// <summary>
    /// Shows version, licence status and device ID in a dialog with only a Close button, so nothing
    /// is returned or changed.
    /// </summary>
    public static async Task ShowAboutAsync(XamlRoot root)
    {
        var panel = new StackPanel { Spacing = 6, MinWidth = 380 };
        panel.Children.Add(new TextBlock { Text = "DalraTor", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // A 64-bit process shows the runtime architecture in lower case, for example "x64" or
        // "arm64"; any 32-bit process shows "x86".
        panel.Children.Add(new TextBlock { Text = $"Version {App.Version} ({(Environment.Is64BitProcess ? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() : "x86")}), update channel: {UpdateService.Channel}" });
        panel.Children.Add(new TextBlock { Text = "PDF viewer and editor with its own rendering, editing, forms, OCR and signing engine.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = LicenseService.StatusText(LicenseService.Current), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        // The device ID is selectable so it can be copied out of the dialog.
        panel.Children.Add(new TextBlock { Text = "Device ID: " + LicenseService.Manager.DeviceId, IsTextSelectionEnabled = true, FontSize = 12 });

        var link = new HyperlinkButton { Content = "https://pdf.garrobex.com", NavigateUri = new Uri("https://pdf.garrobex.com"), Padding = new Thickness(0) };
        panel.Children.Add(link);
        // The year comes from the local clock each time the dialog opens.
        panel.Children.Add(new TextBlock { Text = $"© {DateTime.Now.Year} Garrobex. All rights reserved.", FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray) });

        // Shown with ShowAsync directly rather than through ShowQueuedAsync, so this dialog does
        // not wait on the semaphore.
        var dlg = new ContentDialog { Title = "About", Content = panel, CloseButtonText = "Close", XamlRoot = root };
        await dlg.ShowAsync();
    }

    /// <summary>
    /// Shown when the user invokes a feature their plan does not include, with a way
    /// on to the licence details.
    /// </summary>
    public static async Task ShowLicenseNeededAsync(XamlRoot root, string feature)
    {
        // Close is the default button, so pressing Enter dismisses the notice rather than opening
        // the licence dialog.
        var dlg = new ContentDialog
        {
            Title = "Not included in this licence",
            Content = $"{feature} is not part of the {LicenseService.Current.Payload?.Plan ?? "current"} plan on this licence. Contact Garrobex to change plan.",
            PrimaryButtonText = "Licence details",
            CloseButtonText = "Close",
            XamlRoot = root,
            DefaultButton = ContentDialogButton.Close,
        };
        // ShowAsync has returned, so this dialog is already closed when the licence dialog opens
        // after it.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            await ShowLicenseAsync(root);
    }

    /// <summary>
    /// Asks for the permissions password when the document was opened with the one
    /// that only restricts. Returns whether it is accepted, so the calling command can
    /// then carry on.
    /// </summary>
    private static async Task<bool> AskOwnerPasswordAsync(XamlRoot root, DocumentView view)
    {
        // The error line starts empty and is filled only after a wrong password, so the dialog
        // keeps its height until then.
        var box = new PasswordBox { Header = "Permissions password", Width = 340 };
        var error = new TextBlock { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DarkRed), Margin = new Thickness(0, 8, 0, 0) };
        var panel = new StackPanel { Width = 360 };
        panel.Children.Add(new TextBlock
        {
            Text = "This document was opened with the password that only allows reading it. Enter the permissions password to change its security settings.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(box);
        panel.Children.Add(error);

        var dlg = new ContentDialog
        {
            Title = "Permissions password needed",
            Content = panel,
            PrimaryButtonText = "Unlock",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        // Unlocking happens inside the click handler so that a wrong password can keep the dialog
        // open for another try.
        dlg.PrimaryButtonClick += (_, args) =>
        {
            // Cleared first so an error from an earlier attempt does not stay on screen after a
            // correct password.
            error.Text = "";
            // When TryUnlockOwner succeeds, the handler returns without setting Cancel, so the
            // dialog closes with the Primary result.
            if (view.TryUnlockOwner(box.Password))
                return;
            error.Text = "That is not the permissions password for this document.";
            // Cancelling the primary click leaves the dialog open with the box still in place for
            // the next attempt.
            args.Cancel = true;
        };
        // Cancel, Escape or a failed ShowAsync all give a non-Primary result, so the method
        // returns false and the calling command stops.
        return await dlg.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Confirms removing the areas marked with <see cref="DocumentView.MarkSelectionForRedaction"/>
    /// and then does it. The warning is the point of this dialog: the area underneath
    /// cannot be recovered.
    /// </summary>
    public static async Task<Garrobex.Pdf.Redaction.RedactionResult?> ShowApplyRedactionsAsync(XamlRoot root, DocumentView view)
    {
        // The count is read once, before the dialog opens, and is used only for the wording.
        int countOnPage = view.RedactionMarkCount;
        var panel = new StackPanel { Width = 400 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{countOnPage} area" + (countOnPage == 1 ? "" : "s") +
                   " will be cleared. The text, pictures and drawings underneath are deleted from the document, not covered up, and this cannot be undone.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Checked by default, so clearing the document properties is opted out of rather than
        // into.
        var clearInfo = new CheckBox { Content = "Also clear the title, author and other document properties", IsChecked = true };
        ToolTipService.SetToolTip(clearInfo, "A name blacked out on the page is often still sitting in the document's Author or Subject field.");
        panel.Children.Add(clearInfo);
        panel.Children.Add(new TextBlock
        {
            Text = "The file has to be saved afterwards, and it will be written out in full rather than appended to, so the original text cannot be recovered from it.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
            Margin = new Thickness(0, 12, 0, 0)
        });

        // Close is the default button, so pressing Enter cannot start the irreversible removal.
        var dlg = new ContentDialog
        {
            Title = "Apply redactions",
            Content = panel,
            PrimaryButtonText = "Remove permanently",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
        };
        // Any result other than Primary, including a dialog that fails to show, returns null
        // without touching the document.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary)
            return null;
        try
        {
            // The checkbox is read only after the dialog closes; IsChecked is nullable, so the
            // comparison with true turns an indeterminate state into false.
            return view.ApplyRedactions(clearInfo.IsChecked == true);
        }
        catch (Exception ex)
        {
            // A thrown exception is shown as a second dialog after the first has closed, and the
            // method still returns null as it does on cancel.
            var err = new ContentDialog
            {
                Title = "Redaction failed",
                Content = new TextBlock
                {
                    Text = "Nothing was removed, so the document is unchanged.\n\n" + ex.Message,
                    TextWrapping = TextWrapping.Wrap
                },
                CloseButtonText = "Close",
                XamlRoot = root
            };
            await err.ShowAsync();
            return null;
        }
    }

    /// <summary>
    /// Lets the user set an open password, a permissions password, per-action permissions and the
    /// AES strength, or remove protection. Changes reach the document only through ApplyProtection
    /// or RemoveProtection, after the dialog closes.
    /// </summary>
    public static async Task ShowProtectAsync(XamlRoot root, DocumentView view)
    {
        // If the document carries only the permissions password, those settings cannot
        // be touched until that password is entered, and the dialog has to say so before
        // the user fills it in rather than after they have hit Apply.
        if (view.NeedsOwnerPassword && !await AskOwnerPasswordAsync(root, view))
            return;

        // The summary describes the document's protection as it stands before any change here.
        var summary = new TextBlock
        {
            Text = view.ProtectionSummary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Both password boxes start empty each time the dialog opens, so existing passwords are
        // never shown.
        var open = new PasswordBox { Header = "Password to open the document", PlaceholderText = "Leave empty to restrict without a password", Width = 380 };
        var confirm = new PasswordBox { Header = "Repeat that password", Width = 380, Margin = new Thickness(0, 8, 0, 0) };
        var owner = new PasswordBox { Header = "Permissions password (optional, lets you change these settings later)", Width = 380, Margin = new Thickness(0, 8, 0, 12) };

        // Each checkbox starts from the document's current permissions, so pressing Apply without
        // edits keeps them.
        var p = view.CurrentPermissions;
        var print = Check("Printing", p.Print);
        var printHigh = Check("Printing at full resolution", p.PrintHighResolution);
        var copy = Check("Copying text and images", p.CopyContent);
        var modify = Check("Changing the document", p.ModifyContents);
        var annotate = Check("Adding comments and markup", p.Annotate);
        var forms = Check("Filling in form fields", p.FillForms);
        var assemble = Check("Inserting, deleting and rotating pages", p.AssembleDocument);
        var extract = Check("Reading with assistive software", p.ExtractForAccessibility);

        // The index maps to levels both ways: 1 is AES-128, and every other case, including no
        // current protection, starts on 0, AES-256.
        var level = new ComboBox
        {
            Header = "Encryption",
            Width = 380,
            Margin = new Thickness(0, 12, 0, 0),
            ItemsSource = new[] { "AES-256 (recommended)", "AES-128 (opens in older readers)" },
            SelectedIndex = view.CurrentLevel == Garrobex.Pdf.Security.PdfEncryptionLevel.Aes128 ? 1 : 0,
        };

        var error = new TextBlock { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DarkRed), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        var permissionsBox = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        permissionsBox.Children.Add(new TextBlock { Text = "Allow readers to:", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        foreach (var cb in new[] { print, printHigh, copy, modify, annotate, forms, assemble, extract })
            permissionsBox.Children.Add(cb);

        var panel = new StackPanel { Width = 400 };
        panel.Children.Add(summary);
        panel.Children.Add(open);
        panel.Children.Add(confirm);
        panel.Children.Add(owner);
        panel.Children.Add(permissionsBox);
        panel.Children.Add(level);
        panel.Children.Add(error);

        // The scroll viewer caps the content at 520 pixels, so the permissions list stays
        // reachable on short windows.
        var dlg = new ContentDialog
        {
            Title = "Password and permissions",
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            PrimaryButtonText = "Apply",
            SecondaryButtonText = view.IsProtected ? "Remove protection" : "",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };

        dlg.PrimaryButtonClick += (_, args) =>
        {
            // Checked here rather than after ShowAsync: if it fails the dialog must stay
            // open with the permissions still filled in, which is what cancelling the
            // primary button does.
            if (open.Password != confirm.Password)
            {
                error.Text = "The two passwords do not match.";
                // Setting Cancel keeps the dialog open with every field still filled in, so the
                // user can correct the mismatch.
                args.Cancel = true;
            }
            else if (open.Password.Length == 0 && owner.Password.Length == 0)
            {
                // An empty open password is allowed only when a permissions password is set; that
                // gives a document that opens freely but carries restrictions.
                error.Text = "Set at least one password. Without one, any reader can simply remove the restrictions.";
                args.Cancel = true;
            }
        };

        var result = await dlg.ShowAsync();
        // Remove protection skips the password checks, which run only on the primary button.
        if (result == ContentDialogResult.Secondary)
        {
            view.RemoveProtection();
            return;
        }
        if (result != ContentDialogResult.Primary)
            return;

        // IsChecked is nullable; comparing it with true turns an unchecked or indeterminate box
        // into false.
        var perms = new Garrobex.Pdf.Security.PdfPermissions
        {
            Print = print.IsChecked == true,
            PrintHighResolution = printHigh.IsChecked == true,
            CopyContent = copy.IsChecked == true,
            ModifyContents = modify.IsChecked == true,
            Annotate = annotate.IsChecked == true,
            FillForms = forms.IsChecked == true,
            AssembleDocument = assemble.IsChecked == true,
            ExtractForAccessibility = extract.IsChecked == true,
        };

        // The open password is passed even when empty. An empty permissions password becomes null,
        // so there is none.
        view.ApplyProtection(
            userPassword: open.Password,
            ownerPassword: owner.Password.Length > 0 ? owner.Password : null,
            permissions: perms,
            level: level.SelectedIndex == 1 ? Garrobex.Pdf.Security.PdfEncryptionLevel.Aes128 : Garrobex.Pdf.Security.PdfEncryptionLevel.Aes256);
    }

    /// <summary>
    /// One licence in one place: sign in, activation state, forgot password and the
    /// development bypass, plus the sign-up hint for people without an account.
    /// </summary>
    public static async Task ShowLicenseAsync(XamlRoot root)
    {
        // Every control below reads or changes state on this shared manager, and the status text
        // is re-read from it after each action.
        var mgr = LicenseService.Manager;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = LicenseService.StatusText(mgr.Current) };

        var email = new TextBox { Header = "Email address", PlaceholderText = "you@company.com" };

        var password = new PasswordBox { Header = "Password" };

        var who = new TextBlock
        {
            Text = $"This device: {DeviceId.DeviceName} ({mgr.DeviceId})",
            IsTextSelectionEnabled = true,
            FontSize = 12,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
        };
        var signIn = new Button { Content = "Sign in", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        // Sign out is enabled only while the manager holds a token; refresh keeps this in step
        // after later changes.
        var signOut = new Button { Content = "Sign out on this device", IsEnabled = mgr.Token != null };
        var forgot = new HyperlinkButton { Content = "Forgot your password?", Padding = new Thickness(0), FontSize = 13 };
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DarkRed) };

        var bypass = new CheckBox { Content = "Development mode: do not enforce licensing on this PC", IsChecked = Settings.Current.DevLicenseBypass };

        // Starts as a no-op so DoSignIn and the sign-out handler can refer to it. The closures
        // capture the variable, so once the real body is assigned further down, that is what they
        // call.
        Action refresh = () => { };

        var whenOut = new StackPanel { Spacing = 8 };
        var whenIn = new StackPanel { Spacing = 8 };
        // Shared by the Sign in button and the Enter key in the password box.
        async Task DoSignIn()
        {
            // A blank email or empty password stops here with a message, before any request is
            // made.
            if (email.Text.Trim().Length == 0 || password.Password.Length == 0)
            {
                result.Text = "Enter the email address you were invited with, and your password.";
                return;
            }
            // The button stays disabled until the request returns, so repeated clicks cannot send
            // overlapping sign-ins.
            signIn.IsEnabled = false;
            result.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
            result.Text = "Signing in…";
            var info = await mgr.SignInAsync(email.Text, password.Password, App.Version);
            status.Text = LicenseService.StatusText(mgr.Current);
            // Grace counts as success as well as Licensed, so a sign-in in its grace period is
            // shown as signed in.
            bool ok = info.Status is LicenseStatus.Licensed or LicenseStatus.Grace;
            result.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ok ? Microsoft.UI.Colors.DarkGreen : Microsoft.UI.Colors.DarkRed);
            // On failure, the server's message is shown, or nothing if it returned none.
            result.Text = ok ? "Signed in." : (info.Message ?? "");
            // The password is cleared only on success; after a failure it stays for correction.
            if (ok)
                password.Password = "";
            signIn.IsEnabled = true;
            // Switches between the signed-out and signed-in panels according to whether a token is
            // now held.
            refresh();
        }
        signIn.Click += async (_, _) => await DoSignIn();

        forgot.Click += async (_, _) =>
        {
            // The reset request needs the typed email address, so an empty box stops here with a
            // hint.
            if (email.Text.Trim().Length == 0)
            {
                result.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DarkRed);
                result.Text = "Type your email address first, then choose Forgot your password.";
                return;
            }
            forgot.IsEnabled = false;
            result.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
            result.Text = "Asking for a reset link…";
            var msg = await mgr.RequestPasswordResetAsync(email.Text);
            // A null reply from the manager is treated as a failure to reach the server, and the
            // fixed message says so.
            result.Text = msg ?? "The licence server could not be reached. Check your internet connection and try again.";
            forgot.IsEnabled = true;
        };

        password.KeyDown += async (_, e) =>
        {
            // Enter in the password box signs in; Handled stops the key from going any further.
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                await DoSignIn();
            }
        };

        // After DeactivateAsync, refresh shows the sign-in fields again because the token is gone.
        signOut.Click += async (_, _) =>
        {
            await mgr.DeactivateAsync();
            status.Text = LicenseService.StatusText(mgr.Current);
            result.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
            result.Text = "Signed out. This device no longer counts against your licence.";
            refresh();
        };

        // The bypass is saved to settings at once and the manager re-evaluated, so the status line
        // changes without closing the dialog.
        bypass.Click += (_, _) =>
        {
            Settings.Current.DevLicenseBypass = bypass.IsChecked == true;
            Settings.Save();
            mgr.Refresh();
            status.Text = LicenseService.StatusText(mgr.Current);
        };

        // Only one of the two panels is visible at a time, chosen by whether a token is held.
        refresh = () =>
        {
            bool signedIn = mgr.Token != null;
            status.Text = LicenseService.StatusText(mgr.Current);
            whenOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            whenIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            signOut.IsEnabled = signedIn;
        };

        var panel = new StackPanel { MinWidth = 440, Spacing = 8 };
        panel.Children.Add(status);

        whenOut.Children.Add(email);
        whenOut.Children.Add(password);
        whenOut.Children.Add(signIn);
        whenOut.Children.Add(forgot);
        whenOut.Children.Add(new TextBlock
        {
            Text = "No password yet? Whoever bought your licence invites you by email, and the invitation lets you choose one.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
            Margin = new Thickness(0, 4, 0, 0),
        });
        var buy = new StackPanel { Orientation = Orientation.Horizontal };
        buy.Children.Add(new TextBlock { Text = "No account yet? Sign up at", VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray) });
        buy.Children.Add(new HyperlinkButton { Content = "pdf.garrobex.com", NavigateUri = new Uri("https://pdf.garrobex.com/"), Padding = new Thickness(6, 0, 0, 0), FontSize = 12 });
        whenOut.Children.Add(buy);
        whenIn.Children.Add(signOut);
        panel.Children.Add(whenOut);
        panel.Children.Add(whenIn);
        panel.Children.Add(result);
        panel.Children.Add(who);

        panel.Children.Add(new HyperlinkButton { Content = "Privacy policy and licence agreement", NavigateUri = new Uri("https://pdf.garrobex.com/privacy"), Padding = new Thickness(0), FontSize = 12 });

        // The bypass checkbox is added only on a developer machine; elsewhere it is built but
        // never shown.
        if (App.IsDeveloperMachine)
            panel.Children.Add(bypass);

        // Runs once before showing so the right panel is visible when the dialog first opens.
        refresh();

        var dlg = new ContentDialog
        {
            Title = "Licence",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            CloseButtonText = "Close",
            XamlRoot = root,
        };

        // Shown through the queue, so it waits for any dialog already open through
        // ShowQueuedAsync.
        await ShowQueuedAsync(dlg);
    }

    /// <summary>
    /// A single slot shared by every caller of ShowQueuedAsync; it is released only in the finally
    /// block below.
    /// </summary>
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    /// <summary>
    /// Shows a dialog without ever having two of them on the screen at once.
    ///
    /// WinUI allows exactly one open dialog per window. A second <c>ShowAsync</c>
    /// while another is open throws, so every dialog shown through here waits for the
    /// one before it, and a refused one is tried once more after a short wait.
    /// </summary>
    public static async Task<ContentDialogResult> ShowQueuedAsync(ContentDialog dlg)
    {
        // Callers wait here in turn; a dialog is shown only after the previous queued dialog has
        // closed and the gate is free.
        await DialogGate.WaitAsync();
        try
        {
            try
            {
                return await dlg.ShowAsync();
            }
            catch (Exception ex)
            {
                // A first failure to open is logged and tried once more after 200 ms.
                Log.Warn($"Dialog refused to open, retrying: {ex.Message}");
                await Task.Delay(200);
                try
                {
                    return await dlg.ShowAsync();
                }
                catch (Exception retryEx)
                {
                    Log.Error($"Dialog could not be shown: {retryEx.Message}");
                    // A second failure returns None, which callers handle like Cancel or Close.
                    return ContentDialogResult.None;
                }
            }
        }
        finally
        {
            // Gives the closing dialog a moment to leave the window before the next one opens.
            await Task.Delay(80);
            // The release stays in finally, so a thrown exception or early return cannot leave the
            // gate held and block every later dialog.
            DialogGate.Release();
        }
    }

    /// <summary>
    /// Shows a busy dialog while the update service is asked, then either the up-to-date notice or
    /// the update offer.
    /// </summary>
    public static async Task CheckForUpdatesAsync(XamlRoot root)
    {
        var busy = new ContentDialog
        {
            Title = "Checking for updates…",
            Content = new ProgressBar { IsIndeterminate = true, Width = 300 },
            XamlRoot = root,
        };
        bool checkDone = false;
        // The check may finish before the busy dialog opens, for example while it is still waiting
        // in the queue. Hide has no effect then, so the dialog closes itself as soon as it opens.
        busy.Opened += (_, _) =>
        {
            if (checkDone)
                busy.Hide();
        };
        // The check starts before the busy dialog is queued, so the two run at the same time.
        var check = UpdateService.CheckAsync(true);
        var busyShown = ShowQueuedAsync(busy);
        var update = await check;
        // Set before Hide so that an Opened event firing after this point still sees the check as
        // done.
        checkDone = true;
        busy.Hide();
        // Waiting for the queued show releases the gate before the next dialog is queued.
        await busyShown;
        // A null result covers both "no newer version" and "server not reached", which is why the
        // message names both.
        if (update == null)
        {
            var upToDate = new ContentDialog
            {
                Title = "Up to date",
                Content = $"DalraTor {App.Version} is the newest version on the {UpdateService.Channel} channel (or the update server could not be reached).",
                CloseButtonText = "OK",
                XamlRoot = root,
            };
            await ShowQueuedAsync(upToDate);
            return;
        }
        await OfferUpdateAsync(root, update);
    }

    /// <summary>
    /// Offers an available update. While it is being fetched the dialog carries the
    /// progress bar; once the installer is ready the application exits so it can run.
    /// </summary>
    public static async Task OfferUpdateAsync(XamlRoot root, UpdateService.AvailableUpdate update)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = $"Version {update.Version} is available (you have {App.Version}). It is installed automatically in the background; you can also install it now.", TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(update.Notes))
            panel.Children.Add(new TextBlock { Text = update.Notes, TextWrapping = TextWrapping.Wrap, FontSize = 12 });

        // The bar runs from 0 to 1, so the progress value is the fraction of bytes received, not a
        // percentage.
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed };
        panel.Children.Add(progress);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        panel.Children.Add(status);

        var dlg = new ContentDialog
        {
            Title = "Update available",
            Content = panel,
            PrimaryButtonText = "Install now",
            CloseButtonText = "Later",
            XamlRoot = root,
            DefaultButton = ContentDialogButton.Primary,
        };

        // installing blocks a second download while one is running. ready records that the
        // installer is prepared, and it is read again after the dialog closes.
        bool installing = false;
        bool ready = false;
        // Created on each install attempt; Later or Cancel triggers it through CloseButtonClick.
        CancellationTokenSource? cancel = null;

        // Before any download starts, cancel is null, so Later simply closes the dialog.
        dlg.CloseButtonClick += (_, _) => cancel?.Cancel();

        dlg.PrimaryButtonClick += async (_, args) =>
        {
            if (installing)
            {
                args.Cancel = true;
                return;
            }
            installing = true;
            // Cancel is always set so the dialog stays open during the download; it closes on
            // success only through the Hide call below.
            args.Cancel = true;
            // The deferral holds the click's outcome while the handler awaits, and must be
            // completed in finally whatever happens.
            var deferral = args.GetDeferral();
            cancel = new CancellationTokenSource();
            try
            {
                dlg.IsPrimaryButtonEnabled = false;
                dlg.CloseButtonText = "Cancel";
                progress.Visibility = Visibility.Visible;
                status.Visibility = Visibility.Visible;
                status.Text = "Connecting…";

                // Progress<T> captures the current synchronization context. Created here on the UI
                // thread, its callback can update the controls directly.
                var reporter = new Progress<DownloadProgress>(p =>
                {
                    // With an unknown total (zero), the bar keeps its last value. For example,
                    // 52428800 of 104857600 bytes sets it to 0.5 and shows "50.0 of 100.0 MB".
                    if (p.Total > 0)
                        progress.Value = (double)p.Done / p.Total;
                    status.Text = p.Retrying != null
                        ? "The connection dropped. Picking up where it left off… (" + Megabytes(p.Done) + " MB kept)"
                        : $"Downloading… {Megabytes(p.Done)} of {Megabytes(p.Total)} MB" + (p.BytesPerSecond > 0 ? $" · {p.BytesPerSecond / 1048576.0:0.0} MB/s" : "");
                });

                var failure = await UpdateService.InstallAsync(update, reporter, cancel.Token);
                // A null result means the installer is ready; any other value is a message to
                // show.
                if (failure == null)
                {
                    ready = true;
                    status.Text = "Starting the installer…";
                }
                else
                {
                    status.Text = failure;
                    progress.Visibility = Visibility.Collapsed;
                    dlg.IsPrimaryButtonEnabled = true;
                    dlg.PrimaryButtonText = "Try again";
                    dlg.CloseButtonText = "Close";
                    installing = false;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling closes the dialog through the Close button, so only a log line is
                // written here.
                Log.Info("Update download cancelled; what arrived is kept for next time.");
            }
            catch (Exception ex)
            {
                Log.Error("Update install failed: " + ex);
                status.Text = ex.Message;
                progress.Visibility = Visibility.Collapsed;
                dlg.IsPrimaryButtonEnabled = true;
                dlg.CloseButtonText = "Close";
                installing = false;
            }
            finally
            {
                deferral.Complete();
            }
            // Hidden only after the deferral completes, so ShowQueuedAsync returns and the method
            // below can exit the app.
            if (ready)
                dlg.Hide();
        };

        await ShowQueuedAsync(dlg);
        // The application exits only after a successful download, so the installer can run.
        if (ready)
            Application.Current.Exit();
    }

    /// <summary>
    /// Used for the permission checkboxes, so they all share the same narrow spacing.
    /// </summary>
    internal static CheckBox Check(string text, bool on)
    {
        return new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 1, 0, 1) };
    }

    /// <summary>
    /// Divides by 1048576 (bytes in a mebibyte) and keeps one decimal place: 1572864 bytes gives
    /// "1.5".
    /// </summary>
    internal static string Megabytes(long bytes)
    {
        return (bytes / 1048576.0).ToString("0.0");
    }
}
