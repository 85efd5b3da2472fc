/*
 * Routes the main window's ribbon, toolbar, find box and account controls to the active document
 * view. Most handlers do nothing when `Active` is null, then call UpdateChrome so the ribbon
 * reflects the view's new state. The licence gates (`_allowSign`, `_allowAnnotate`,
 * `_allowRedact`, `_allowOcr`, `_editingAllowed` and others) are fields set in ApplyLicenseState,
 * and gated handlers check them before entering a mode. When a gate is closed, the handler shows a
 * licence-needed dialog instead. ApplyLicenseState runs again after the licence dialog closes, so
 * signing in or out updates both the gates and the account chip.
 */
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Garrobex.Deployment;
using Garrobex.Licensing;
using Garrobex.Pdf.Annotations;
using DalraTor.Services;
using DalraTor.Views;

namespace DalraTor;

/// <summary>
/// The main window's toolbar and menu handlers: tool modes, signing, comments, redaction,
/// forms, find, help, the licence state and the account controls.
/// </summary>
public sealed partial class MainWindow
{
    // ---- mode ----

    private void SelectTool_Click(object sender, RoutedEventArgs e) { Active?.SetTool(ViewTool.Select); UpdateChrome(); }
    private void HandTool_Click(object sender, RoutedEventArgs e) { Active?.SetTool(ViewTool.Hand); UpdateChrome(); }
    /// <summary>
    /// The button's checked state has already flipped when Click fires, so unchecking it returns
    /// the view to the Select tool rather than leaving text editing on.
    /// </summary>
    private void EditText_Click(object sender, RoutedEventArgs e) { Active?.SetTool(EditTextButton.IsChecked == true ? ViewTool.EditText : ViewTool.Select); UpdateChrome(); }
    private void Help_Click(object sender, RoutedEventArgs e) { ShowHelp(); }

    /// <summary>Opens help at the active document's topic, or at the start page.</summary>
    private void ShowHelp() => HelpWindow.Show(Active?.HelpTopicId ?? "start");

    // ---- signing ----

    private void Sign_Click(object sender, RoutedEventArgs e) { Active?.SetSignMode(!(Active?.SignMode ?? false)); UpdateChrome(); }
    /// <summary>
    /// Every fill-and-sign button goes through FillSign, so the signing licence check sits in one
    /// place.
    /// </summary>
    private void PlaceSignature_Click(object sender, RoutedEventArgs e) => FillSign(FillSignTool.Signature);
    private void PlaceInitials_Click(object sender, RoutedEventArgs e) => FillSign(FillSignTool.Initials);
    private void FillText_Click(object sender, RoutedEventArgs e) => FillSign(FillSignTool.Text);
    private void FillTick_Click(object sender, RoutedEventArgs e) => FillSign(FillSignTool.Tick);
    private void FillCross_Click(object sender, RoutedEventArgs e) => FillSign(FillSignTool.Cross);
    private void FillDate_Click(object sender, RoutedEventArgs e) => FillSign(FillSignTool.Date);

    private void StopFillSign_Click(object sender, RoutedEventArgs e)
    {
        // The tool and sign mode are separate states on the view, so both are reset to leave
        // fill-and-sign fully.
        Active?.SetFillSignTool(FillSignTool.None); Active?.SetSignMode(false); UpdateChrome();
    }

    private void FillSign(FillSignTool tool)
    {
        if (Active is null) return;
        // The handler is synchronous, so the dialog task is discarded; the tool is left unchanged
        // when signing is not licensed.
        if (!_allowSign) { _ = AppDialogs.ShowLicenseNeededAsync(Root!.XamlRoot, "Signing"); return; }
        Active.SetFillSignTool(tool);
        UpdateChrome();
    }

    private async void ManageSignatures_Click(object sender, RoutedEventArgs e)
    {
        if (!_allowSign) { await AppDialogs.ShowLicenseNeededAsync(Root!.XamlRoot, "Signing"); return; }
        await SignatureDialog.CreateAsync(Root!.XamlRoot, SignatureKind.Signature);
        // Runs after the dialog closes, so the view drops its remembered signature and picks from
        // the set as it stands after the dialog.
        Active?.ForgetChosenSignature(SignatureKind.Signature);
        UpdateChrome();
    }

    // ---- annotation ----

    private void CommentTool_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds an AnnotationKind name; no document, a sender that is not an
        // element, or a non-string Tag returns silently.
        if (Active is null || sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        if (!_allowAnnotate) { _ = AppDialogs.ShowLicenseNeededAsync(Root!.XamlRoot, "Commenting and markup"); return; }
        // Enum.TryParse here is case-sensitive, and a Tag it cannot parse leaves the current tool
        // unchanged.
        if (!Enum.TryParse<AnnotationKind>(tag, out var kind)) return;
        Active.SetAnnotationTool(kind);
        UpdateChrome();
    }

    private void CommentColor_Click(object sender, RoutedEventArgs e)
    {
        if (Active is null || sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        // Any Tag not listed, including "Yellow", falls back to yellow; orange is built from byte
        // components.
        Active.AnnotationColor = tag switch
        {
            "Green" => AnnotationColor.Green,
            "Blue" => AnnotationColor.Blue,
            "Pink" => AnnotationColor.Pink,
            "Red" => AnnotationColor.Red,
            "Orange" => AnnotationColor.FromBytes(255, 140, 0),
            "Black" => AnnotationColor.Black,
            _ => AnnotationColor.Yellow,
        };
        // Only the colour chip is refreshed, not the whole chrome.
        UpdateCommentChip();
    }

    private void UpdateCommentChip()
    {
        // Components are scaled by 255, clamped, then truncated by the byte cast. For example, 0.5
        // gives 127.5, which becomes 127. With no document, the chip shows yellow.
        var c = Active?.AnnotationColor ?? AnnotationColor.Yellow;
        CommentColorChip.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,
            (byte)Math.Clamp(c.R * 255, 0, 255), (byte)Math.Clamp(c.G * 255, 0, 255),
            (byte)Math.Clamp(c.B * 255, 0, 255)));
    }
    // ---- ribbon wrapping ----

    /// <summary>
    /// Group labels drop out as the window narrows, and the account's name after them.
    /// </summary>
    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At 1460 or wider, all labels show. From 1120 to 1459, group labels collapse but the
        // account name stays; for example, a width of 1300 keeps only the account name. Below
        // 1120, both are collapsed.
        var w = e.NewSize.Width;
        var groupLabelVisibility = w >= 1460 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var label in new[] { OrganizeLabel, CommentLabel, EditLabel, FormLabel, SignLabel, RedactLabel })
            if (label.Visibility != groupLabelVisibility) label.Visibility = groupLabelVisibility;
        var accountLabelVisibility = w >= 1120 ? Visibility.Visible : Visibility.Collapsed;
        if (AccountLabel.Visibility != accountLabelVisibility) AccountLabel.Visibility = accountLabelVisibility;
    }

    // ---- redaction ----

    /// <summary>
    /// True when there is a document and the licence allows redaction, which is checked on its own
    /// rather than with editing.
    /// </summary>
    private bool RedactionReady()
    {
        if (Active is null) return false;
        if (!_allowRedact)
        {
            // Showing the dialog is a side effect of this check; callers only see false and
            // return.
            _ = AppDialogs.ShowLicenseNeededAsync(Root!.XamlRoot, "Redaction");
            return false;
        }
        return true;
    }

    private void RedactMarkArea_Click(object sender, RoutedEventArgs e)
    {
        // The toggle item has already become checked by the click, so it is unchecked again to
        // avoid showing a mode that was refused.
        if (!RedactionReady()) { if (sender is ToggleMenuFlyoutItem off) off.IsChecked = false; return; }
        // The view's redaction mode follows the item's checked state; a sender that is not a
        // toggle item turns it off.
        Active!.SetRedactionMode(sender is ToggleMenuFlyoutItem t && t.IsChecked, false);
        UpdateChrome();
    }

    private void RedactMarkSelection_Click(object sender, RoutedEventArgs e)
    {
        if (!RedactionReady()) return;
        // A false result means nothing was marked, so the user is told to select text first; the
        // chrome is updated either way.
        if (!Active!.MarkSelectionForRedaction())
            _ = ShowMessageAsync("Nothing selected", "Select the text you want removed first, then choose this again.");
        UpdateChrome();
    }

    /// <summary>
    /// Undoing and clearing marks need no licence check, only a document.
    /// </summary>
    private void RedactUndo_Click(object sender, RoutedEventArgs e) { Active?.RemoveLastRedactionMark(); UpdateChrome(); }
    private void RedactClear_Click(object sender, RoutedEventArgs e) { Active?.ClearRedactionMarks(); UpdateChrome(); }

    private async void RedactApply_Click(object sender, RoutedEventArgs e)
    {
        if (!RedactionReady()) return;
        var view = Active!;
        // With no marks there is nothing to apply, so no dialog opens.
        if (view.RedactionMarkCount == 0) return;
        var result = await AppDialogs.ShowApplyRedactionsAsync(Root!.XamlRoot, view);
        // The chrome is refreshed before any warnings are shown; a null result or empty warning
        // list shows nothing more.
        UpdateChrome();
        if (result is { Warnings.Count: > 0 })
            await ShowMessageAsync("Redaction finished, with notes", string.Join("\n\n", result.Warnings));
    }

    private void Protect_Click(object sender, RoutedEventArgs e)
    {
        if (Active is null) return;
        // Password protection is gated by the combined `_editingAllowed` flag rather than by one
        // feature.
        if (!_editingAllowed) { _ = AppDialogs.ShowLicenseNeededAsync(Root!.XamlRoot, "Setting a password on a document"); return; }
        AppDialogs.ShowProtectAsync(Root!.XamlRoot, Active);
    }

    /// <summary>
    /// A null tool ends commenting.
    /// </summary>
    private void StopCommenting_Click(object sender, RoutedEventArgs e)
    { Active?.SetAnnotationTool(null); UpdateChrome(); }

    private void ShowComments_Click(object sender, RoutedEventArgs e) => Active?.ShowCommentsPane();

    // ---- forms ----

    private void PrepareForm_Click(object sender, RoutedEventArgs e)
    { Active?.SetPrepareMode(PrepareFormButton.IsChecked == true); UpdateChrome(); }
    /// <summary>
    /// Each of these form actions starts the view's method without awaiting it.
    /// </summary>
    private void HighlightFields_Click(object sender, RoutedEventArgs e) => Active?.ToggleFieldHighlight();
    private void CheckForm_Click(object sender, RoutedEventArgs e) => Active?.ValidateFormAsync();
    private void SubmitForm_Click(object sender, RoutedEventArgs e) => Active?.SubmitFormAsync();
    private void ExportFormData_Click(object sender, RoutedEventArgs e) => Active?.ExportFormDataAsync();
    private void ImportFormData_Click(object sender, RoutedEventArgs e) => Active?.ImportFormDataAsync();
    /// <summary>
    /// OCR is gated by `_allowOcr` alone; when allowed, recognition starts without being awaited.
    /// </summary>
    private void Ocr_Click(object sender, RoutedEventArgs e) { if (!_allowOcr) { _ = AppDialogs.ShowLicenseNeededAsync(Root!.XamlRoot, "Recognising text in scans"); return; } _ = RecognizeTextAsync(); }

    private void ClearForm_Click(object sender, RoutedEventArgs e) => Active?.ClearForm();
    private void FlattenForm_Click(object sender, RoutedEventArgs e) => _ = OnFlatten(sender, e);

    // ---- layout ----

    private void Layout_Click(object sender, RoutedEventArgs e)
    {
        // Clicks raised while `_updatingChrome` is set come from UpdateChrome syncing the
        // controls, so they are ignored rather than re-applying a layout.
        if (_updatingChrome || sender is not FrameworkElement fe) return;
        // Any Tag other than "Single" or "TwoUp", including a missing one, selects continuous
        // layout.
        Active?.SetLayout(fe.Tag as string switch { "Single" => LayoutMode.SinglePage, "TwoUp" => LayoutMode.TwoUp, _ => LayoutMode.Continuous });
        UpdateChrome();
    }

    // ---- recent files ----

    private void RecentFlyout_Opening(object sender, object e)
    {
        // The menu is rebuilt on every opening, so it follows the current settings and the files
        // that exist now.
        RecentFlyout.Items.Clear();
        // Files missing from disk are hidden but stay in the settings list, and at most 15 are
        // shown.
        var recent = Settings.Current.RecentFiles.Where(File.Exists).Take(15).ToList();
        if (recent.Count == 0)
        {
            RecentFlyout.Items.Add(new MenuFlyoutItem { Text = "No recent files", IsEnabled = false });
            return;
        }
        foreach (var path in recent)
        {
            var item = new MenuFlyoutItem { Text = Path.GetFileName(path), Icon = new SymbolIcon(Symbol.Document) };
            ToolTipService.SetToolTip(item, path);
            var captured = path;
            item.Click += (_, _) => _ = OpenFileAsync(captured);
            RecentFlyout.Items.Add(item);
        }
        RecentFlyout.Items.Add(new MenuFlyoutSeparator());
        var clear = new MenuFlyoutItem { Text = "Clear recent files" };
        // Clearing saves straight away; the menu shows the empty state at its next opening.
        clear.Click += (_, _) => { Settings.Current.RecentFiles.Clear(); Settings.Save(); };
        RecentFlyout.Items.Add(clear);
    }

    // ---- toolbar controls ----

    private void PageBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The box is 1-based and the view 0-based, so typing 5 goes to index 4. Text that is not a
        // number leaves the key unhandled.
        if (e.Key == Windows.System.VirtualKey.Enter && int.TryParse(PageBox.Text, out var page))
        {
            Active?.GoToPage(page - 1);
            e.Handled = true;
        }
    }

    private void ZoomBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made while the chrome is syncing, and any selection that is not a string.
        if (_updatingChrome || ZoomBox.SelectedItem is not string s) return;
        ApplyZoomText(s);
    }

    private void ZoomBox_TextSubmitted(ComboBox sender, ComboBoxTextSubmittedEventArgs args)
    {
        ApplyZoomText(args.Text);
        // Marked handled so the combo box takes no default action on the typed text.
        args.Handled = true;
    }

    private void ApplyZoomText(string s)
    {
        var view = Active;
        if (view is null) return;
        if (s == "Fit width") { view.SetFitMode(FitMode.Width); return; }
        if (s == "Fit page") { view.SetFitMode(FitMode.Page); return; }
        // Trailing percent signs and spaces are trimmed, so "150 %" becomes "150", and SetZoom
        // receives 1.5. Zero, negative or unparseable text changes nothing.
        var text = s.TrimEnd('%', ' ');
        if (double.TryParse(text, out var pct) && pct > 0) view.SetZoom(pct / 100.0);
    }

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke restarts the timer, so the search runs only once typing has paused for
        // its interval.
        _findTimer.Stop();
        _findTimer.Start();   // search as you type, after a short pause
    }

    private void FindBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // The pending typed search is cancelled because Enter runs the search at once.
            _findTimer.Stop();
            // Holding Shift with Enter steps to the previous match instead of the next.
            var back = InputKeyboardSource.GetKeyStateForCurrentThread(
                Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // StartFind comes first, so the step uses the box's current text.
            Active?.StartFind(FindBox.Text);
            Active?.FindNext(back ? -1 : 1);
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape)
        {
            ShowFind(false);
        }
    }

    private void FindToggle_Click(object sender, RoutedEventArgs e) => ShowFind(FindToggleButton.IsChecked == true);

    // ---- help menu ----

    private void About_Click(object sender, RoutedEventArgs e) => AppDialogs.ShowAboutAsync(Root!.XamlRoot);

    private async void License_Click(object sender, RoutedEventArgs e)
    {
        // A failure in the dialog is logged rather than thrown, so the licence state below is
        // still reapplied.
        try { await AppDialogs.ShowLicenseAsync(Root!.XamlRoot); } catch (Exception ex) { Log.Error("Licence dialog failed: " + ex); }
        ApplyLicenseState();   // signing in or out can change what the app lets through
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => AppDialogs.CheckForUpdatesAsync(Root!.XamlRoot);

    /// <summary>Opens the app's data folder in Explorer.</summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the folder; any failure to start it is swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Log.AppDataDir) { UseShellExecute = true }); }
        catch { }
    }

    private void DefaultApp_Click(object sender, RoutedEventArgs e) => _ = OfferDefaultHandlerAsync(force: true);

    // ---- licence ----

    /// <summary>
    /// Applies the current licence: the banner, the account chip and which features are allowed.
    /// </summary>
    private void ApplyLicenseState()
    {
        var info = LicenseService.Current;
        // Whether editing is allowed stands for a loaded licence in the checks below.
        var loaded = info.AllowsEditing;

        // The banner hides only when editing is allowed and the licence is not in grace; grace
        // keeps it visible.
        LicenseBar.Visibility = loaded && info.Status != LicenseStatus.Grace
            ? Visibility.Collapsed : Visibility.Visible;
        LicenseBarText.Text = LicenseService.StatusText(info);
        UpdateAccountChip(info);

        _allowEdit = info.HasFeature("edit");
        _allowForms = info.HasFeature("forms");
        _allowSign = info.HasFeature("sign");
        _allowOrganize = info.HasFeature("organize");
        _allowOcr = info.HasFeature("ocr");
        // Annotation and redaction are also granted by the edit feature, and export by organize.
        _allowAnnotate = info.HasFeature("annotate") || info.HasFeature("edit");
        _allowRedact = info.HasFeature("redact") || info.HasFeature("edit");
        _allowExport = info.HasFeature("export") || info.HasFeature("organize");
        // Annotate, redact or export alone do not count here; one of the five listed features and
        // a loaded licence are required.
        _editingAllowed = loaded && (_allowEdit || _allowForms || _allowSign || _allowOrganize || _allowOcr);
        // Runs last so the ribbon is drawn with the new gates.
        UpdateChrome();
    }

    /// <summary>The account button in the title bar and the card it opens.</summary>
    private void UpdateAccountChip(LicenseInfo info)
    {
        var subject = (info.Payload?.Subject ?? "").Trim();
        // Signed in needs both a token and a payload. An empty subject then falls back to the
        // licence id, or to "Signed in" when that is also empty.
        var signedIn = LicenseService.Manager.Token != null && info.Payload is not null;
        if (signedIn && subject.Length == 0)
            subject = info.Payload!.LicenseId.Length > 0 ? info.Payload.LicenseId : "Signed in";
        // Developer means a bypassed licence with nobody signed in.
        var developer = info.Status == LicenseStatus.Bypassed && !signedIn;

        // Expired licences get one colour, other signed-in states a second, and signed-out a
        // third.
        var brush = new SolidColorBrush(signedIn
            ? info.Status == LicenseStatus.Expired
                ? Windows.UI.Color.FromArgb(255, 192, 0, 0)
                : Windows.UI.Color.FromArgb(255, 178, 107, 0)
            : Windows.UI.Color.FromArgb(255, 138, 136, 134));
        AccountAvatar.Background = brush;
        AccountCardAvatar.Background = brush;

        // Initials never returns an empty string, so signed-in users always get letters (at worst
        // "?"), while signed-out users get the icon.
        var initials = signedIn ? Initials(subject) : "";
        AccountInitials.Text = AccountCardInitials.Text = initials;
        var showInitials = initials.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var showIcon = initials.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        AccountInitials.Visibility = AccountCardInitials.Visibility = showInitials;
        AccountAvatarIcon.Visibility = AccountCardAvatarIcon.Visibility = showIcon;

        // The label, tooltip and card text each choose between signed in, developer and signed
        // out, in that order.
        AccountLabel.Text = signedIn ? ShortName(subject) : developer ? "Developer" : "Sign in";
        ToolTipService.SetToolTip(AccountButton,
            signedIn ? subject : developer ? "Licensing is not enforced on this PC" : "Sign in to your Garrobex account");
        AccountCardName.Text = signedIn ? subject : developer ? "Development build" : "Not signed in";
        AccountCardPlan.Text = signedIn ? PlanLine(info) : "";
        // The plan line collapses when empty, which is always the case when signed out.
        AccountCardPlan.Visibility = AccountCardPlan.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AccountCardDetail.Text = signedIn
            ? "This device: " + DeviceId.DeviceName
            : developer
                ? "Licensing is not enforced on this PC."
                : "Viewing, searching and printing work without an account. Editing, comments, forms, OCR, redaction and signing need a licence.";
        AccountSignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountDetailsButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountSignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The plan with a capital first letter, and until when it runs.</summary>
    private static string PlanLine(LicenseInfo info)
    {
        var payload = info.Payload;
        if (payload is null) return "";
        // Only the first letter is raised, so "pro" becomes "Pro"; an empty plan reads "Licensed".
        var plan = payload.Plan.Length > 0
            ? char.ToUpperInvariant(payload.Plan[0]) + payload.Plan[1..]
            : "Licensed";
        // Grace takes precedence over any end date.
        if (info.Status == LicenseStatus.Grace) return plan + " — reconnect to renew";
        if (payload.SubscriptionEndUtc is not { } end) return plan;
        // The end date is converted to local time and shown as day, full month name and year.
        return $"{plan}, until {end.LocalDateTime:d MMMM yyyy}";
    }

    /// <summary>Up to two initials from the name part of the account, or "?".</summary>
    private static string Initials(string subject)
    {
        var name = subject.Trim();
        var at = name.IndexOf('@');
        // A leading '@' (index 0) keeps the whole string.
        if (at > 0) name = name[..at];
        // "first.second@host" becomes "first.second", splits into "first" and "second", and gives
        // "FS". Parts starting with something other than a letter or digit are skipped, and only
        // the first two remain.
        var letters = string.Concat(name
            .Split(new[] { ' ', '.', '_', '-', '+' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => char.IsLetterOrDigit(x[0]))
            .Take(2)
            .Select(x => char.ToUpperInvariant(x[0])));
        return letters.Length > 0 ? letters : "?";
    }

    /// <summary>The account without its mail domain.</summary>
    private static string ShortName(string subject)
    {
        var name = subject.Trim();
        var at = name.IndexOf('@');
        // "first.second@host" returns "first.second"; without an '@' past the start, the trimmed
        // subject is returned whole.
        return at > 0 ? name[..at] : name;
    }

    private async void AccountSignIn_Click(object sender, RoutedEventArgs e)
    {
        // The flyout is hidden and given 150 ms before the licence dialog opens through
        // License_Click, which then reapplies the licence state.
        AccountButton.Flyout?.Hide();
        await Task.Delay(150);
        License_Click(sender, e);
    }

    /// <summary>
    /// The banner button uses the same path, so the licence state is reapplied after it as well.
    /// </summary>
    private void LicenseBarButton_Click(object sender, RoutedEventArgs e) => License_Click(sender, e);

    /// <summary>Offers Windows' "Open with" choice for the active file.</summary>
    private void XfaOpenWith_Click(object sender, RoutedEventArgs e)
    {
        var path = Active?.FilePath;
        // Does nothing for a document without a file path.
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // rundll32 runs the shell's OpenAs_RunDLL entry, which shows the "Open with" chooser
            // for the path; failures are logged as warnings.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn("Open with failed: " + ex.Message); }
    }
}
