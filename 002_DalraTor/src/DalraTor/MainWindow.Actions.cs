using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalraTor.Views;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;

namespace DalraTor;

public sealed partial class MainWindow
{
    // ---------------------------------------------------------------- tabs

    private void Tabs_AddTabButtonClick(TabView sender, object args) => _ = PickAndOpenAsync();
    private void Tabs_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args) => _ = CloseTabAsync(args.Tab);

    private void CloseActiveTab()
    {
        // Closing acts only when the selection is a TabViewItem. With no tabs nothing happens.
        if (Tabs.SelectedItem is TabViewItem item) _ = CloseTabAsync(item);
    }

    private void UpdateTabHeader(DocumentView? view)
    {
        if (view is null) return;
        foreach (var item in Tabs.TabItems.OfType<TabViewItem>())
        {
            // Tabs are matched to views by reference through the Tag set on each tab.
            if (ReferenceEquals(item.Tag, view))
                item.Header = (view.IsModified ? "• " : "") + Path.GetFileName(view.FilePath);
        }
        UpdateChrome();
    }

    // ---------------------------------------------------------------- save / merge / pages

    private async Task SaveActiveAsync()
    {
        // A save is a no-op without a document or with no unsaved changes.
        if (Active is not { } v || !v.IsModified) return;
        await v.SaveAsync();
        UpdateTabHeader(v);
    }

    private async Task SaveActiveAsAsync(bool compress)
    {
        if (Active is not { } v) return;
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(v.FilePath) };
        picker.FileTypeChoices.Add("PDF", new[] { ".pdf" });
        // Desktop WinUI pickers must be tied to a window handle before they are shown.
        var hwnd = global::WinRT.Interop.WindowNative.GetWindowHandle(this);
        global::WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker, so nothing is saved.
        if (file is null) return;
        // Only the compressing save runs under the progress dialog and receives a cancellation
        // token. A plain save is awaited directly.
        if (compress)
        {
            await TaskProgressDialog.RunWithResultAsync(Root.XamlRoot, "Compressing",
                ct => v.SaveAsAsync(file.Path, true, ct));
        }
        else await v.SaveAsAsync(file.Path);
    }

    private async Task MergeFilesAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(".pdf");
        var hwnd = global::WinRT.Interop.WindowNative.GetWindowHandle(this);
        global::WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        var files = await picker.PickMultipleFilesAsync();
        if (files is null || files.Count == 0) return;
        var driver = new DalraTor.Services.MergeJobDriver();
        // This assumes a document is open. The current document is added first, then the picked
        // files in the order the picker returns them.
        driver.Add(Active!.Document);
        for (var i = 0; i < files.Count; i++)
            driver.Add(await Task.Run(() => Garrobex.Pdf.Document.PdfDocument.Load(files[i].Path)));
        var merged = await TaskProgressDialog.RunWithResultAsync(Root.XamlRoot, "Merging",
            ct => Task.FromResult(driver.ResetAndRun(ct)));
        // The merged result opens as its own document from its backing path.
        await OpenFileAsync(merged.BackingPath);
    }

    private void Save_Click(object sender, RoutedEventArgs e) => _ = SaveActiveAsync();

    // ---------------------------------------------------------------- convert

    private async void Scan_Click(object sender, RoutedEventArgs e) =>
        await AfterScanAsync(ScanDialog.ScanAsync(Root.XamlRoot));

    private async void FromPictures_Click(object sender, RoutedEventArgs e) =>
        await AfterScanAsync(ScanDialog.FromPicturesAsync(Root.XamlRoot));

    private async Task AfterScanAsync(Task<ScanResult?> work)
    {
        var result = await work;
        if (result is null) return;
        await OpenFileAsync(result.Path);
        // Recognition runs only when the scan asked for it and a document actually opened.
        if (!result.Recognise || Active is null) return;
        if (!_allowOcr)
        {
            await AppDialogs.ShowLicenseNeededAsync(Root.XamlRoot, "Recognising text in scans");
            return;
        }
        await Active.RecognizeTextAsync(true, true);
        await SaveActiveAsync();                // adding a text layer is a save
    }

    private void SavePictures_Click(object sender, RoutedEventArgs e) { if (AllowExport()) Active?.SaveAsImagesAsync(); }

    // ---------------------------------------------------------------- organize

    private void Crop_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.CropAsync(); }
    private void ResetCrop_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.ResetCrop(); }
    private void Split_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.SplitDocumentAsync(); }
    private void Compare_Click(object sender, RoutedEventArgs e) => Active?.CompareAsync();
    private void Undo_Click(object sender, RoutedEventArgs e) => Active?.Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => Active?.Redo();
    private void Accessibility_Click(object sender, RoutedEventArgs e) => Active?.AccessibilityCheckAsync();
    private void PdfA_Click(object sender, RoutedEventArgs e) => Active?.SaveAsPdfAAsync();
    private void Watermark_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.WatermarkAsync(); }
    private void HeaderFooter_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.HeaderFooterAsync(); }
    private void Bates_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.BatesAsync(); }
    private void RemoveStamps_Click(object sender, RoutedEventArgs e) { if (AllowOrganize()) Active?.RemoveStampsAsync(); }

    // License gates: the commands stay reachable and explain what licence is needed.
    private bool AllowOrganize()
    {
        // The licence dialog is not awaited. The command is refused at once while the dialog
        // explains why.
        if (_allowOrganize) return true;
        AppDialogs.ShowLicenseNeededAsync(Root.XamlRoot, "Watermarks and page numbering");
        return false;
    }

    private void ExportWord_Click(object sender, RoutedEventArgs e) { if (AllowExport()) Active?.ExportToWordAsync(); }
    private void ExportExcel_Click(object sender, RoutedEventArgs e) { if (AllowExport()) Active?.ExportToExcelAsync(); }

    private bool AllowExport()
    {
        if (_allowExport) return true;
        AppDialogs.ShowLicenseNeededAsync(Root.XamlRoot, "Exporting to Word and Excel");
        return false;
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e) => _ = SaveActiveAsAsync(false);
    private void Compress_Click(object sender, RoutedEventArgs e) => _ = SaveActiveAsAsync(true);
    private void Merge_Click(object sender, RoutedEventArgs e) => _ = MergeFilesAsync();

    /// <summary>
    /// When Active is null, ?. skips the whole call, argument list included. So Active!.CurrentPage
    /// is evaluated only for a live view, and the same holds for the lines below.
    /// </summary>
    private void OrgRotateLeft_Click(object sender, RoutedEventArgs e) => Active?.RotatePages(new[] { Active!.CurrentPage }, -90);
    private void OrgRotateRight_Click(object sender, RoutedEventArgs e) => Active?.RotatePages(new[] { Active!.CurrentPage }, 90);
    private void OrgDelete_Click(object sender, RoutedEventArgs e) => Active?.DeletePagesAsync(new[] { Active!.CurrentPage });
    private void OrgInsertBlank_Click(object sender, RoutedEventArgs e) => Active?.InsertBlankPage(Active!.CurrentPage);
    private void OrgInsertFile_Click(object sender, RoutedEventArgs e) => Active?.ImportPagesIntoAsync(Active!.CurrentPage);
    private void OrgExtract_Click(object sender, RoutedEventArgs e) => Active?.ExtractPagesAsync(new[] { Active!.CurrentPage });
    private void OrgShowPages_Click(object sender, RoutedEventArgs e) => Active?.ShowPagesPanel();
    private void CycleTab(int dir)
    {
        var count = Tabs.TabItems.Count;
        if (count == 0) return;
        // C#'s % keeps the sign of the left operand, so count is added before the second % to wrap
        // backwards. With count 3, index 0 and dir -1 the result is (-1 + 3) % 3 = 2. With nothing
        // selected (index -1) and dir 1 the result is tab 0.
        Tabs.SelectedIndex = ((Tabs.SelectedIndex + dir) % count + count) % count;
    }

    // ---------------------------------------------------------------- chrome state

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var view = Active;
        // Views stay parented; only the selected one shows.
        foreach (var v in DocumentHost.Children.OfType<DocumentView>().ToList())
            v.Visibility = ReferenceEquals(v, view) ? Visibility.Visible : Visibility.Collapsed;
        // A view is added to the host on first selection and stays there. Later selections only
        // toggle its visibility.
        if (view is not null && !DocumentHost.Children.Contains(view)) DocumentHost.Children.Add(view);
        (view as UIElement)?.Focus(FocusState.Programmatic);
        UpdateChrome();
    }

    private void UpdateChrome()
    {
        // The flag stays raised for the whole update. The finally clears it even on the early
        // return taken when no document is open.
        _updatingChrome = true;
        try
        {
            var view = Active;
            // The empty state follows the tab count, not whether an active view was found.
            EmptyState.Visibility = Tabs.TabItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            var enabled = view is not null;
            PrintButton.IsEnabled = enabled;
            // view! is reached only when enabled is true, since && short-circuits. The same guard
            // covers LtvMenuItem below.
            SaveButton.IsEnabled = enabled && view!.IsModified;
            OrganizeButton.IsEnabled = enabled;
            PrepareFormButton.IsEnabled = enabled && _allowForms;
            EditTextButton.IsEnabled = enabled && _allowEdit;
            SignButton.IsEnabled = enabled && _allowSign;
            SaveButton.IsEnabled = SaveButton.IsEnabled && _editingAllowed;
            OrganizeButton.IsEnabled = enabled && _allowOrganize;
            CommentButton.IsEnabled = enabled && _allowAnnotate;
            RedactButton.IsEnabled = enabled && _allowRedact;

            var redactionCount = view?.RedactionMarkCount ?? 0;
            RedactCountBadge.Visibility = redactionCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            RedactCountText.Text = redactionCount.ToString();
            RedactMarkAreaItem.IsChecked = view?.RedactionMode ?? false;
            RedactUndoItem.IsEnabled = redactionCount > 0;
            RedactClearItem.IsEnabled = redactionCount > 0;
            RedactApplyItem.IsEnabled = redactionCount > 0;
            LtvMenuItem.IsEnabled = enabled && view!.HasSignatures;

            AccessibilityItem.IsEnabled = enabled;
            PdfAItem.IsEnabled = enabled;
            UndoItem.IsEnabled = view?.CanUndo == true;
            RedoItem.IsEnabled = view?.CanRedo == true;
            // view! is reached only when UndoItem is enabled, and that requires view?.CanUndo ==
            // true, so view is non-null. The Redo line relies on the same reasoning.
            UndoItem.Text = UndoItem.IsEnabled ? "Undo " + view!.UndoLabel + " (Ctrl+Z)" : "Undo (Ctrl+Z)";
            RedoItem.Text = RedoItem.IsEnabled ? "Redo " + view!.RedoLabel + " (Ctrl+Y)" : "Redo (Ctrl+Y)";

            // Live-form items only for documents with a live form; XFA bar for dynamic XFA.
            bool hasForm = view?.HasLiveForm == true;
            var formVisible = hasForm ? Visibility.Visible : Visibility.Collapsed;
            LiveFormSeparator.Visibility = formVisible;
            CheckFormItem.Visibility = formVisible;
            // Submit appears only for a live form that also declares a submit action.
            SubmitFormItem.Visibility = hasForm && view?.FormHasSubmit == true ? Visibility.Visible : Visibility.Collapsed;
            ExportDataItem.Visibility = formVisible;
            ImportDataItem.Visibility = formVisible;
            XfaBar.Visibility = view?.IsDynamicXfa == true ? Visibility.Visible : Visibility.Collapsed;

            // With no document the page, zoom and find fields are blanked and the per-view toggles
            // below are left unchanged.
            if (view is null)
            {
                PageBox.Text = "";
                PageCountText.Text = "/ 0";
                ZoomBox.Text = "";
                FindStatus.Text = "";
                Title = "DalraTor";
                return;
            }
            // CurrentPage is zero-based and is shown one-based, so page 0 displays as "1".
            PageBox.Text = (view.CurrentPage + 1).ToString();
            PageCountText.Text = $"/ {view.PageCount}";
            // A fit mode shows its name. Otherwise Zoom is a fraction shown as a rounded
            // percentage, so 1.25 displays as "125%".
            ZoomBox.Text = view.FitMode switch
            {
                FitMode.Width => "Fit width",
                FitMode.Page => "Fit page",
                _ => $"{Math.Round(view.Zoom * 100)}%"
            };
            Title = Path.GetFileName(view.FilePath) + " - DalraTor";
            SelectToolButton.IsChecked = view.Tool == ViewTool.Select;
            HandToolButton.IsChecked = view.Tool == ViewTool.Hand;
            PrepareFormButton.IsChecked = view.PrepareMode;
            EditTextButton.IsChecked = view.Tool == ViewTool.EditText;
            StopFillSignItem.IsEnabled = view.FillSignActive || view.SignMode;
            PlaceSignatureItem.Text = view.FillSign == FillSignTool.Signature ? "Your signature (placing)" : "Your signature";
            PlaceInitialsItem.Text = view.FillSign == FillSignTool.Initials ? "Your initials (placing)" : "Your initials";
            CertificateSignItem.Text = view.SignMode ? "Stop signing with a certificate" : "Sign with a certificate…";
            LayoutContinuousItem.IsChecked = view.Layout == LayoutMode.Continuous;
            LayoutSingleItem.IsChecked = view.Layout == LayoutMode.SinglePage;
            LayoutTwoUpItem.IsChecked = view.Layout == LayoutMode.TwoUp;
            LayoutIcon.Glyph = view.Layout switch
            {
                LayoutMode.SinglePage => "\uE7C3",
                LayoutMode.TwoUp => "\uE736",
                _ => "\uE8A9"
            };
        }
        finally
        {
            _updatingChrome = false;
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e) => _ = PickAndOpenAsync();
    private void Print_Click(object sender, RoutedEventArgs e) => Active?.PrintAsync();
    private void PrevPage_Click(object sender, RoutedEventArgs e) => Active?.GoToPage(Active!.CurrentPage - 1);
    private void NextPage_Click(object sender, RoutedEventArgs e) => Active?.GoToPage(Active!.CurrentPage + 1);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Active?.ZoomStep(1);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Active?.ZoomStep(-1);
    private void FitWidth_Click(object sender, RoutedEventArgs e) => Active?.SetFitMode(FitMode.Width);
    private void FitPage_Click(object sender, RoutedEventArgs e) => Active?.SetFitMode(FitMode.Page);
    private void RotateLeft_Click(object sender, RoutedEventArgs e) => Active?.Rotate(-90);
    private void RotateRight_Click(object sender, RoutedEventArgs e) => Active?.Rotate(90);
}
