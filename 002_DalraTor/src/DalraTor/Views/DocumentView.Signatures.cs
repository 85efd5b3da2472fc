/*
 * Builds the signatures pane and the banner above the pages from the verified signature list, runs
 * the drag-to-sign interaction, embeds long-term validation data, and drives the header/footer and
 * stamp-removal dialogs. Signing is a sequence: SetSignMode turns the mode on, SignPointerPressed
 * starts a dashed band on the page overlay, SignPointerMoved resizes it, and SignPointerReleased
 * turns it into a user-space rectangle or an empty signature field for
 * OpenSigningCertificateAsync. Those three handlers share _signPage, _signStart and _signBand, so
 * press must come before move and release. The stamping dialogs are built with Stack, Row and
 * RangeBox and shown through Ask, which parses the page range. Run then does the work, refreshes
 * the view and reports the count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Signing;
using Garrobex.Pdf.Xfa.Runtime;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using DalraTor.Services;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DalraTor.Views
{
    public sealed partial class DocumentView
    {
        // ===================================================================
        // SIGNATURES PANE
        // ===================================================================

        /// <summary>
        /// Refreshes the signature list in the pane and the banner above the pages.
        /// </summary>
        private void UpdateSignatureUi()
        {
            // Pane.
            var items = new List<SignatureItem>();
            // Each signature becomes one pane item, with one glyph and colour per status. Valid
            // and ValidUntrusted have their own arms, and every other status, Invalid included,
            // falls to the last arm.
            foreach (var s in _signatures)
            {
                var (glyph, color) = s.Status switch
                {
                    SignatureStatus.Valid => ("\uE73E", Color.FromArgb(255, 16, 124, 16)),
                    SignatureStatus.ValidUntrusted => ("\uE7BA", Color.FromArgb(255, 157, 93, 0)),
                    _ => ("\uEA39", Color.FromArgb(255, 196, 43, 28)),
                };

                // Details start with the summary, and each optional fact is appended on its own
                // line only when present. A signature with a signing time and a reason gives three
                // lines.
                var details = new System.Text.StringBuilder(s.Summary);
                if (s.SigningTime is { } t)
                {
                    details.Append('\n').Append("Signed: ").Append(t.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                // This relies on TimestampTime having a value whenever HasTimestamp is true; if it
                // has none, the .Value below throws.
                if (s.HasTimestamp)
                {
                    // Only a verified token carries a trustworthy time;
                    // otherwise the signer's own /M above is all there is.
                    details.Append('\n')
                        .Append(s.TimestampValid ? "Trusted time: " : "Timestamp (could not be checked): ")
                        .Append(s.TimestampTime!.Value.ToString("yyyy-MM-dd HH:mm:ss"))
                        .Append(" by ")
                        .Append(s.TimestampAuthority);
                }
                if (!string.IsNullOrEmpty(s.Reason)) details.Append('\n').Append("Reason: ").Append(s.Reason);
                if (!string.IsNullOrEmpty(s.Location)) details.Append('\n').Append("Location: ").Append(s.Location);
                // Only values 1 and 2 get their own wording; any other positive value, such as 3,
                // gets the widest wording.
                if (s.CertifyPermission > 0)
                {
                    details.Append('\n').Append("Certified: ")
                        .Append(s.CertifyPermission switch
                        {
                            1 => "no changes allowed",
                            2 => "form filling and signing allowed",
                            _ => "form filling, signing and annotations allowed",
                        });
                }
                if (!string.IsNullOrEmpty(s.IssuerName)) details.Append('\n').Append("Issuer: ").Append(s.IssuerName);
                // The certificate line is shown only when a chain status exists and the chain is
                // not trusted, so trusted signers get no such line.
                if (!string.IsNullOrEmpty(s.ChainStatus) && !s.ChainTrusted)
                {
                    details.Append('\n').Append("Certificate: ").Append(s.ChainStatus);
                }

                // A missing signer name shows as "(unknown)". PageIndex and Rect travel with the
                // item so a click in the list can go to the signature's page.
                items.Add(new SignatureItem
                {
                    Title = $"{s.FieldName}: signed by {s.SignerName ?? "(unknown)"}",
                    Details = details.ToString(),
                    Glyph = glyph,
                    Brush = new SolidColorBrush(color),
                    PageIndex = s.PageIndex,
                    Rect = s.Rect,
                });
            }
            // The list is rebuilt and its ItemsSource replaced on every call, so calling this
            // after each verification keeps the pane current.
            SignatureList.ItemsSource = items;
            // The empty hint is touched only while this list is the visible pane, so the empty
            // state of another pane is not overwritten.
            if (SignatureList.Visibility == Visibility.Visible)
            {
                PaneEmpty.Visibility = _signatures.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // Banner.
            if (_signatures.Count == 0)
            {
                // With no signatures the banner is hidden and the scroller's top margin goes back
                // to zero, undoing the 34-unit offset set below.
                SignatureBar.Visibility = Visibility.Collapsed;
                Scroller.Margin = new Thickness(0);
                return;
            }

            // The banner has three states. Any Invalid signature makes it red, every signature
            // Valid makes it green, and anything else is amber. For example, one Valid and one
            // ValidUntrusted give allValid false and anyModified false, so the amber "not trusted"
            // text is shown.
            bool allValid = _signatures.All(s => s.Status == SignatureStatus.Valid);
            bool anyModified = _signatures.Any(s => s.Status is SignatureStatus.Invalid);
            bool certified = _signatures.Any(s => s.CertifyPermission > 0);

            // Signer names are de-duplicated and nulls dropped, so two signatures by the same
            // person list that name once.
            string who = string.Join(", ", _signatures.Select(s => s.SignerName).Where(n => n != null).Distinct());
            // A single certifying signature is enough to make the banner say "Certified".
            string lead = certified ? "Certified" : "Signed";

            SignatureBarText.Text = anyModified
                ? "At least one signature is invalid or the document was altered after signing."
                : allValid
                    ? $"{lead} by {who}. All signatures are valid."
                    // Intact, but the certificate is not one Windows trusts.
                    : $"{lead} by {who}. Signature intact; the signer's certificate is not trusted on this PC.";

            // The icon and background follow the same three-way choice as the text, so all three
            // always agree.
            SignatureBarIcon.Glyph = anyModified ? "\uEA39" : allValid ? "\uE73E" : "\uE7BA";
            SignatureBar.Background = new SolidColorBrush(anyModified
                ? Color.FromArgb(255, 253, 231, 233)
                : allValid
                    ? Color.FromArgb(255, 223, 246, 221)
                    : Color.FromArgb(255, 255, 244, 206));

            SignatureBar.Visibility = Visibility.Visible;
            // The 34-unit top margin is applied only while the banner is visible.
            Scroller.Margin = new Thickness(0, 34, 0, 0);
        }

        private void SignatureBarButton_Click(object sender, RoutedEventArgs e)
            => ShowPane("signatures");

        /// <summary>
        /// Unchecking the toggle passes an empty pane name to ShowPane.
        /// </summary>
        private void SignaturesToggle_Click(object sender, RoutedEventArgs e)
            => ShowPane(SignaturesToggle.IsChecked == true ? "signatures" : "");

        private void SignatureList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Items whose page index is negative or past the loaded pages are ignored rather than
            // passed to GoToPage.
            if (e.ClickedItem is SignatureItem item && item.PageIndex >= 0 && item.PageIndex < _pages.Count)
            {
                GoToPage(item.PageIndex);
            }
        }

        // ===================================================================
        // SIGNING
        // ===================================================================

        /// <summary>Turns the signature placement mode on or off.</summary>
        public void SetSignMode(bool on)
        {
            // Asking for the current state does nothing, so repeated calls neither commit edits
            // nor raise SignModeChanged again.
            if (_signMode == on) return;
            // Pending edits are committed before switching in either direction.
            CommitPendingEdits();
            if (on)
            {
                // EnterMode is called only when turning the mode on; turning it off does not call
                // it.
                EnterMode(ToolMode.Sign, "Sign");
            }
            _signMode = on;
            // The cross cursor marks the placement mode and goes back to the arrow when it ends.
            ProtectedCursor = InputSystemCursor.Create(on ? InputSystemCursorShape.Cross : InputSystemCursorShape.Arrow);
            if (on)
            {
                // An encrypted document (a non-null SecurityHandler) still enters the mode, but
                // the status line warns instead of giving instructions.
                ShowStatus(_doc?.SecurityHandler != null
                    ? "This document is encrypted; signing encrypted files is not supported yet."
                    : "Sign: drag a rectangle where the signature should appear, or click an empty signature field. Press Esc to cancel.", 8);
            }
            // The event fires only after _signMode and the cursor have changed, so listeners see
            // the new state.
            SignModeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Interactive signature placement: drag a rectangle on a page.</summary>
        private void SignPointerPressed(PageHost? page, Windows.Foundation.Point local, Windows.Foundation.Point canvasPoint)
        {
            // The page and start point are stored even when no page was hit, so the release
            // handler sees a null page and stops.
            _signPage = page;
            _signStart = canvasPoint;
            if (page == null) return;

            // The band lives on the page's own overlay, so it is positioned in page-local
            // coordinates.
            _signBand = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromArgb(255, 20, 115, 230)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb(30, 20, 115, 230)),
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_signBand, local.X);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_signBand, local.Y);
            page.Overlay.Children.Add(_signBand);
        }

        private void SignPointerMoved(Windows.Foundation.Point canvasPoint)
        {
            if (_signBand == null || _signPage == null) return;
            // Both points are converted from canvas to page-local coordinates by subtracting the
            // page's offset. Min and Abs allow dragging in any direction: start (100,100) and now
            // (60,140) give left 60, top 100, width 40 and height 40.
            var start = new Windows.Foundation.Point(_signStart.X - _signPage.X, _signStart.Y - _signPage.Y);
            var now = new Windows.Foundation.Point(canvasPoint.X - _signPage.X, canvasPoint.Y - _signPage.Y);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_signBand, Math.Min(start.X, now.X));
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_signBand, Math.Min(start.Y, now.Y));
            _signBand.Width = Math.Abs(now.X - start.X);
            _signBand.Height = Math.Abs(now.Y - start.Y);
        }

        private void SignPointerReleased(Windows.Foundation.Point canvasPoint)
        {
            // The page is cleared and the band removed before any early return, so a cancelled or
            // failed release never leaves a band behind.
            var page = _signPage;
            _signPage = null;
            if (_signBand != null)
            {
                page?.Overlay.Children.Remove(_signBand);
                _signBand = null;
            }
            if (page == null || _doc == null) return;

            // Both corners go to PDF user space, and Normalised orders them, so the drag direction
            // does not matter.
            var (x1, y1) = ToUserSpace(page, new Windows.Foundation.Point(_signStart.X - page.X, _signStart.Y - page.Y));
            var (x2, y2) = ToUserSpace(page, new Windows.Foundation.Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y));
            var rect = Garrobex.Pdf.PdfRectangle.Normalised(x1, y1, x2, y2);

            string? field = null;
            // Less than 8 units in either dimension counts as a click. A 5-by-20 drag, for
            // example, takes the click path.
            if (rect.Width < 8 || rect.Height < 8)
            {
                // A click rather than a drag: if it hit an empty signature
                // field there, sign that field in its own place.
                var hit = _form?.HitTest(page.Index, x1, y1);
                // The hit test uses the start corner. A signature field counts as empty when its V
                // entry is not a dictionary.
                if (hit is { Field.Type: FieldType.Signature } h
                    && h.Field.Dictionary.Get("V") is not Garrobex.Pdf.Objects.PdfDictionary)
                {
                    // The field is signed at its own widget rectangle, which replaces the tiny
                    // dragged one.
                    field = h.Field.FullName;
                    rect = h.Rect;
                }
                else
                {
                    ShowStatus("Drag a rectangle for a visible signature (or click an empty signature field).", 5);
                    return;
                }
            }
            // The returned task is discarded, so the release handler returns without waiting for
            // the certificate step.
            _ = OpenSigningCertificateAsync(page.Index, rect, field);
        }

        /// <summary>
        /// Adds long-term validation material to a signed document.
        /// </summary>
        /// <remarks>
        /// Two ways to get a signature that still checks after its certificate
        /// has expired and its issuer has gone: PAdES B-LT, made at signing
        /// time against a timestamping authority, or this, done afterwards to
        /// a file somebody else signed. It reaches the network — OCSP
        /// responders and download points — which is why it is explicit.
        /// </remarks>
        public async Task<Garrobex.Pdf.Signing.LtvResult?> AddValidationDataAsync()
        {
            // Null means there was no document, no signature, or a failure. A result is returned
            // even when nothing was added, so callers can read its warnings.
            if (_doc == null) return null;
            if (_signatures.Count == 0)
            {
                ShowStatus("This document is not signed, so there is nothing to support.", 5);
                return null;
            }

            ShowStatus("Collecting certificates, revocation lists and OCSP answers…", 60);

            // The background work uses the document captured here, even if _doc is replaced while
            // it runs.
            var doc = _doc;
            Garrobex.Pdf.Signing.LtvResult result;
            try
            {
                // Adding the data reaches the network, so it runs on a worker thread to keep the
                // UI responsive.
                result = await Task.Run(() => Garrobex.Pdf.Signing.DocumentSecurityStore.Add(doc));
            }
            catch (Exception ex)
            {
                Log.Error("Adding validation data failed: " + ex);
                ShowStatus("Could not add validation data: " + ex.Message, 10);
                return null;
            }

            // When no certificate was embedded, the first warning (or a fallback) is shown. The
            // document is not marked modified and is not re-verified.
            if (result.CertificatesAdded == 0)
            {
                ShowStatus(result.Warnings.FirstOrDefault() ?? "Nothing to embed.", 8);
                return result;
            }

            // The modified event is raised before re-verification, so the pane and banner are
            // rebuilt with the embedded data in place.
            ModifiedChanged?.Invoke(this, EventArgs.Empty);
            await VerifySignaturesAsync();

            // The result is written into the message through its string form.
            ShowStatus($"Validation data added: {result}. Save the file to keep it.", 8);

            // A revoked certificate is not a detail: a signature made with one
            // must not be trusted, and leaving it silent here would make
            // pressing Add feel like a vote of confidence. The data is still
            // embedded, so saving it also records WHEN the revocation was
            // known — which is the point of writing it into the file.
            if (result.Revoked.Count > 0)
            {
                // Each revoked name becomes its own paragraph, separated by blank lines.
                await Message(
                    "A certificate has been revoked",
                    string.Join("\n\n", result.Revoked.Select(
                        name => $"The issuer says “{name}” has been revoked."))
                    + "\n\nA signature made with a revoked certificate cannot be trusted. The validation data was "
                    + "still embedded, so the revocation travels with the document rather than being discovered later.");
            }
            return result;
        }

        // ===================================================================
        // COMMON DIALOGS AND WORK BEHIND THEM
        // ===================================================================

        /// <summary>Adds a header and footer to the chosen pages.</summary>
        public async Task HeaderFooterAsync()
        {
            if (_doc == null) return;

            // Six position boxes are created, and only the bottom centre one starts filled, with
            // the page-of-pages pattern from the help text.
            var topLeft = LabelledBox("Top left", "");
            var topCenter = LabelledBox("Top centre", "");
            var topRight = LabelledBox("Top right", "");
            var bottomLeft = LabelledBox("Bottom left", "");
            var bottomCenter = LabelledBox("Bottom centre", "Page <<page>> of <<pages>>");
            var bottomRight = LabelledBox("Bottom right", "");
            // The box limits keep sizes between 5 and 36 points and the edge distance between 6
            // and 144 points.
            var size = new NumberBox { Header = "Text size (points)", Value = 9, Minimum = 5, Maximum = 36, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            var margin = new NumberBox { Header = "Distance from the edge (points)", Value = 36, Minimum = 6, Maximum = 144, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            var start = new NumberBox { Header = "First page is numbered", Value = 1, Minimum = 0, Maximum = 100000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            var range = RangeBox();
            var help = new TextBlock
            {
                FontSize = Gap,
                Foreground = Grey,
                TextWrapping = TextWrapping.Wrap,
                Text = "In any of the six boxes: <<page>> the page number, <<pages>> how many there are, <<date>> today, <<time>> now, <<file>> the file name, <<title>> the document's title.",
            };
            var panel = Stack(
                Row(topLeft, topCenter, topRight),
                Row(bottomLeft, bottomCenter, bottomRight),
                help,
                Row(size, margin, start),
                range);

            // Ask returns null on cancel and an empty list when the range text selects no pages;
            // the two cases get different handling.
            var pages = await Ask("Header and footer", panel, "Add");
            if (pages == null) return;
            if (pages.Count == 0)
            {
                ShowStatus("That page range picks no pages.", 5);
                return;
            }

            // A cleared NumberBox reads NaN, so each value falls back to its initial default. The
            // start number is truncated, so 2.7 becomes 2.
            var hf = new HeaderFooter
            {
                TopLeft = topLeft.Text,
                TopCenter = topCenter.Text,
                TopRight = topRight.Text,
                BottomLeft = bottomLeft.Text,
                BottomCenter = bottomCenter.Text,
                BottomRight = bottomRight.Text,
                FontSize = double.IsNaN(size.Value) ? 9 : size.Value,
                Margin = double.IsNaN(margin.Value) ? 36 : margin.Value,
                StartNumber = double.IsNaN(start.Value) ? 1 : (int)start.Value,
            };
            // Stamper.Apply returns the count of pages, which Run passes to the message builder.
            Run(() => Stamper.Apply(_doc, hf, pages, null),
                count => "Header and footer added to " + Described(count) + ".",
                "add a header and footer");
        }

        /// <summary>Removes the watermarks, headers, footers and Bates numbers this program added.</summary>
        public async Task RemoveStampsAsync()
        {
            if (_doc == null) return;

            // Only stamps that Stamper recognises are counted. When no page has any, the message
            // explains this and nothing is run.
            if (Enumerable.Range(0, _doc.Pages.Count).Count(i => Stamper.HasStamps(_doc.Pages[i])) == 0)
            {
                await Message("Nothing to remove",
                    "This document carries no watermark, header, footer or Bates number that this program added.\n\n"
                    + "Anything stamped on by other software is part of the page content now and cannot be told apart from it.");
                return;
            }
            // Stamper.Remove's return value is reported as the number of stamps removed.
            Run(() => Stamper.Remove(_doc, null), count => $"{count} stamp(s) removed.", "remove the stamps");
        }

        /// <summary>
        /// Each read of Grey creates a new brush.
        /// </summary>
        private static SolidColorBrush Grey => new(Color.FromArgb(255, 102, 102, 102));

        private static ComboBox Combo(string header, IEnumerable<string> items, int selected)
        {
            var box = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var item in items) box.Items.Add(item);
            // The selection is set after the items are added, so the index refers to the added
            // list.
            box.SelectedIndex = selected;
            return box;
        }

        /// <summary>The page-range box every stamping dialog ends with.</summary>
        private TextBox RangeBox()
        {
            // Ask finds this box by its "Pages" header, so changing the header breaks the range
            // lookup.
            var box = new TextBox { Header = "Pages", Text = "all", PlaceholderText = "all, 1-5, 2,4,9-, odd, even" };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(box, "StampPages");
            return box;
        }

        /// <summary>The dialog's controls, one under another.</summary>
        private static StackPanel Stack(params UIElement[] children)
        {
            // The minimum width keeps three controls per Row readable inside the dialog.
            var panel = new StackPanel { Spacing = 10, MinWidth = 460 };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        /// <summary>Controls side by side with equal share.</summary>
        private static Grid Row(params FrameworkElement[] children)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            for (int i = 0; i < children.Length; i++)
            {
                // Each child gets one star column, so widths are equal; three children each take a
                // third.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(children[i], i);
                grid.Children.Add(children[i]);
            }
            return grid;
        }

        /// <summary>
        /// Runs a dialog and maps the range box back to page numbers.
        /// </summary>
        /// <returns>Null when cancelled; otherwise the pages to stamp.</returns>
        private async Task<List<int>?> Ask(string title, StackPanel panel, string action)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
                PrimaryButtonText = action,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            // Any result other than the primary button, including Cancel, counts as cancelled.
            if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary) return null;

            // Only the panel's direct children are searched, so the range box must be passed to
            // Stack itself and not nested in a Row. When several boxes match, the last one wins.
            string? span = panel.Children.OfType<TextBox>().LastOrDefault(t => t.Header as string == "Pages")?.Text;
            // The null-forgiving operator relies on callers having checked _doc before opening the
            // dialog.
            return Garrobex.Pdf.Document.PageRange.Parse(span, _doc!.Pages.Count);
        }

        private string Described(int count) => count == 1 ? "1 page" : $"{count} pages";

        private void Run(System.Func<int> work, System.Func<int, string> describe, string label = "stamp the pages")
        {
            try
            {
                // Remember receives the label before the work runs, so it is called even when the
                // work then throws.
                Remember(label);
                int count = work();
                // The view is refreshed at the current page so the new or removed stamps appear at
                // once.
                RefreshAfterEdit(CurrentPage);
                ShowStatus(describe(count) + " Save to keep it.", 8);
            }
            catch (System.Exception e)
            {
                // Failures are logged and shown, but the message is not awaited, so Run returns
                // before the dialog closes.
                Log.Error("Stamping failed: " + e);
                Message("Cannot do that", e.Message);
            }
        }
    }
}
