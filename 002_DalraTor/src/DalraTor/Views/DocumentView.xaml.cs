/*
 * Holds the document view's state and its core operations on the loaded PDF. Load builds a render
 * worker, form, text editor, page hosts, thumbnails and bookmarks, then lays out and requests
 * renders. Page operations call Remember, change the document through PageOperations and call
 * RefreshAfterEdit, which resets caches and rebuilds hosts and layout. SaveAsync writes the file,
 * reloads it through Load and restores the undo and redo lists. DoLayout computes zoom for fit
 * modes and places page hosts on the canvas in rows of one or two.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Storage.Pickers;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Rendering;
using DalraTor.Services;

namespace DalraTor.Views;

/// <summary>
/// Scrollable page viewport: lays out single / two-up pages, drives zoom
/// (custom / fit width / fit page) and exposes search.
/// </summary>
public sealed partial class DocumentView : UserControl, Garrobex.Pdf.Xfa.Runtime.IXfaHost
{
    /// <summary>True when the document has been edited since it was loaded or last saved.</summary>
    public bool IsModified => (_doc?.IsModified ?? false) || _historyRewrote;
    public event EventHandler? ModifiedChanged;
    /// <summary>
    /// There is one host per page in document order, rebuilt by BuildPageHosts whenever the page
    /// list changes.
    /// </summary>
    private readonly List<PageHost> _pages = new();
    /// <summary>
    /// Multiplied by PointsToDips to give Scale. DoLayout overwrites it whenever a fit mode is
    /// active.
    /// </summary>
    private double _zoom = 1.0;
    private FitMode _fit = FitMode.Width;
    public ViewTool Tool => _tool;
    private Garrobex.Pdf.Annotations.AnnotationColor _annotColor = Garrobex.Pdf.Annotations.AnnotationColor.Yellow;
    private readonly List<CommentItem> _comments = new();
    private readonly ObservableCollection<AttachmentItem> _attachments = new();
    private bool _highlightFields = true;
    private Garrobex.Pdf.Forms.FieldType _newFieldType = Garrobex.Pdf.Forms.FieldType.Text;
    private string _newRadioGroup = "Choice";
    // ----- Redaction marks waiting for "apply" -----
    private readonly List<RedactionMark> _redactMarks = new();
    // ----- Copyable text selection -----
    private int _selAnchorPage = -1;
    private int _selCaretPage = -1;
    private readonly List<SelectionPart> _selParts = new();
    private readonly HashSet<int> _selTextRequested = new();
    // ----- Signatures -----
    private List<Garrobex.Pdf.Signing.SignatureInfo> _signatures = new();
    // ----- In-place text editing -----
    private readonly Dictionary<int, List<Garrobex.Pdf.Editing.TextBlock>> _blockCache = new();
    private readonly HashSet<int> _textRequested = new();
    private int _hoverPage = -1;
    private int _editPage = -1;
    private string _findTerm = "";
    private readonly List<SearchHit> _hits = new();
    private int _hitIndex = -1;
    /// <summary>
    /// The single slot means at most one XFA operation holds the gate at a time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _xfaGate = new(1, 1);

    public int PageCount => _pages.Count;
    public int CurrentPage => _currentPage;
    public double Zoom => _zoom;
    public FitMode FitMode => _fit;
    public LayoutMode Layout => _layout;
    public PdfDocument Document => _doc;
    public RenderWorker Worker => _worker;
    public string FilePath { get; private set; } = "";

    /// <summary>
    /// A dynamic XFA form stops counting as dynamic once it has been materialized.
    /// </summary>
    public bool IsDynamicXfa => _doc?.Xfa == Garrobex.Pdf.Document.XfaKind.Dynamic && !(_doc?.XfaMaterialized ?? false);

    public event EventHandler? CurrentPageChanged;
    public event EventHandler? ZoomChanged;
    public event EventHandler<string>? FindProgress;

    public DocumentView()
    {
        InitializeComponent();
        // This one-shot 70 ms timer calls RequestRenders each time it fires.
        _renderTimer = DispatcherQueue.CreateTimer();
        _renderTimer.Interval = TimeSpan.FromMilliseconds(70);
        _renderTimer.IsRepeating = false;
        _renderTimer.Tick += (_, _) => RequestRenders();
        KeyDown += DocumentView_KeyDown;
    }

    public void Load(PdfDocument doc, string path)
    {
        _doc = doc; FilePath = path;
        // History is kept while _restoring is set, so reloads done as part of a restore do not
        // wipe undo and redo.
        if (!_restoring) ClearHistory();
        // The old worker is disposed before a new one is created for the new document.
        _worker?.Dispose(); _worker = new RenderWorker(doc);
        LoadForm();
        _textEditor = new Garrobex.Pdf.Editing.TextEditor(doc);
        _blockCache.Clear(); _textRequested.Clear();
        _hoverBlock = null; _textEditBox = null;
        _editBlock = null; _ocrWriter = null;
        // Signature state is reset, and verification starts without being awaited.
        _signatures = new(); UpdateSignatureUi(); VerifySignaturesAsync();
        // Hosts are built before thumbnails and layout, because those read _pages.
        BuildPageHosts();
        BuildThumbItems();
        BuildBookmarks();
        DoLayout();
        RequestRenders();
    }

    private void BuildPageHosts()
    {
        var doc = _doc;
        // Each page gets a Grid stacking image, overlay and editors canvas. The overlay is not
        // hit-testable, so clicks reach the editors canvas and the page. The Tag holds the page
        // index.
        PagesCanvas.Children.Clear(); _pages.Clear();
        for (int i = 0; i < doc.PageCount; i++)
        {
            var (w, h) = doc.Pages[i].DisplaySize;
            var img = new Image { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            var overlay = new Canvas { IsHitTestVisible = false };
            var editors = new Canvas();
            var root = new Grid { Background = new SolidColorBrush(Colors.White), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 90, 90, 90)), BorderThickness = new Thickness(1) };
            root.Children.Add(img); root.Children.Add(overlay); root.Children.Add(editors);
            root.Tag = i;
            PagesCanvas.Children.Add(root);
            _pages.Add(new PageHost { Index = i, WidthPt = w, HeightPt = h, Root = root, Image = img, Overlay = overlay, Editors = editors });
        }
        // Preview rotation: per-page display sizes follow the viewer's display rotation.
        if (_rotation != 0)
            foreach (var ph in _pages)
            {
                // With a viewer rotation, sizes come from the CropBox and swap when page Rotate
                // plus the viewer rotation is an odd multiple of 90. Rotate 0 with a viewer
                // rotation of 90 swaps; Rotate 90 with 90 gives 180 and does not.
                var p = doc.Pages[ph.Index]; var c = p.CropBox;
                bool sw = (p.Rotate + _rotation) % 180 != 0;
                ph.WidthPt = sw ? c.Height : c.Width; ph.HeightPt = sw ? c.Width : c.Height;
            }
    }

    /// <summary>Rebuilds hosts, thumbnails and layout after the document changed.</summary>
    private void RefreshAfterEdit(int? goToPage = null)
    {
        // Needs both a document and a worker; after Close the worker is null and nothing is
        // refreshed.
        if (_doc == null || _worker == null) return;
        int target = goToPage ?? _currentPage;
        // The worker is reset and editors cancelled before hosts are rebuilt, since block caches,
        // selections and search hits all use page indices that may no longer hold.
        _worker.Reset();
        CancelEditor(); CancelTextEditor();
        _blockCache.Clear(); _textRequested.Clear();
        _hoverBlock = null; _selectedWidget = null;
        LoadForm();
        ClearSelection();
        _hits.Clear(); _hitIndex = -1; _findTerm = "";
        SearchList.ItemsSource = null;
        BuildPageHosts();
        BuildThumbItems();
        // The target is clamped into the new page range; asking for page 9 after shrinking to 5
        // pages gives 4.
        _currentPage = Math.Clamp(target, 0, Math.Max(0, _pages.Count - 1));
        DoLayout();
        GoToPage(_currentPage, null);
        RequestRenders();
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
    }

    #region Page thumbnails and page management

    /// <summary>Selected page indices in document order.</summary>
    public IReadOnlyList<int> SelectedPageIndices =>
        ThumbList.SelectedItems.OfType<ThumbItem>().Select(t => t.Index).OrderBy(i => i).ToList() is { Count: > 0 } sel ? sel : new() { _currentPage };

    public void RotatePages(IEnumerable<int> indices, int delta)
    {
        // Remember is called before the change. A failed rotation is only logged, then
        // RefreshAfterEdit is skipped.
        if (_doc == null) return; Remember("rotate");
        try { PageOperations.RotatePages(_doc, indices, delta); RefreshAfterEdit(); }
        catch (Exception ex) { Log.Error("Rotate failed: " + ex); }
    }

    public async Task DeletePagesAsync(IReadOnlyList<int> indices)
    {
        if (_doc == null) return;
        // Deleting every page first inserts a blank page after the highest selected index, then
        // deletes the selection, so one page remains; no confirmation is asked. For a 3-page
        // document deleting 0–2, the size comes from page Clamp(3, 0, 2) = 2, the blank goes in at
        // 3, and only the blank is left.
        if (indices.Count >= _doc.PageCount)
        {
            Remember("delete pages"); // keep the last page: replace it with a blank one
            var src = _doc.Pages[Math.Clamp(indices.Max() + 1, 0, _doc.PageCount - 1)];
            PageOperations.InsertBlankPage(_doc, indices.Max() + 1, src.MediaBox.Width, src.MediaBox.Height);
            PageOperations.DeletePages(_doc, indices);
        }
        else
        {
            // Partial deletions ask first, and Remember runs only after confirmation, so Cancel
            // leaves history untouched. A failed delete returns without refreshing.
            var dlg = new ContentDialog { XamlRoot = XamlRoot, Title = "Delete pages", Content = $"Delete {indices.Count} page(s)? You can undo afterwards.", PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            Remember("delete pages");
            try { PageOperations.DeletePages(_doc, indices); }
            catch (Exception ex) { Log.Error("Delete failed: " + ex); return; }
        }
        RefreshAfterEdit();
    }

    public void InsertBlankPage(int afterIndex)
    {
        if (_doc == null) return;
        // The new page copies the MediaBox size of the clamped source page, is inserted after it,
        // and the view moves to it.
        var src = _doc.Pages[Math.Clamp(afterIndex, 0, _doc.PageCount - 1)];
        double w, h; (w, h) = (src.MediaBox.Width, src.MediaBox.Height);
        Remember("insert a blank page");
        try { PageOperations.InsertBlankPage(_doc, afterIndex + 1, w, h); RefreshAfterEdit(afterIndex + 1); }
        catch (Exception ex) { Log.Error("Insert blank failed: " + ex); }
    }

    public async Task ExtractPagesAsync(IReadOnlyList<int> indices)
    {
        // An empty selection returns before any picker is shown. The picker is bound to the main
        // window handle, as unpackaged WinUI 3 pickers require.
        if (_doc == null || indices.Count == 0) return;
        var picker = new FileSavePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        picker.FileTypeChoices.Add("PDF document", new List<string> { ".pdf" });
        picker.SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(FilePath) + "-pages";
        var file = await picker.PickSaveFileAsync();
        if (file == null) return;
        try
        {
            var part = PageOperations.Extract(_doc, indices);
            // The extracted pages are serialized with compressed streams and written to disk off
            // the UI thread; errors are logged and shown.
            var bytes = Garrobex.Pdf.Writing.PdfWriter.ToBytes(part, new Garrobex.Pdf.Writing.PdfSaveOptions { CompressStreams = true });
            await Task.Run(() => System.IO.File.WriteAllBytes(file.Path, bytes));
        }
        catch (Exception ex) { Log.Error("Extract failed: " + ex); await Message("Extract failed", ex.Message); }
    }

    public void MovePages(IReadOnlyList<int> from, int to)
    {
        if (_doc == null) return; Remember("move pages");
        // After moving, the view goes to index to.
        try { PageOperations.MovePages(_doc, from, to); RefreshAfterEdit(to); }
        catch (Exception ex) { Log.Error("Move failed: " + ex); }
    }

    public async Task<bool> SaveAsync(string? path = null, bool fullRewrite = false, bool compress = false)
    {
        // Pending edits are committed before the document check and the save.
        CommitPendingEdits();
        if (_doc == null) return false;
        await GateXfaSaveAsync();
        string target = path ?? FilePath;
        var doc = _doc; int cur = _currentPage;
        // A full rewrite is forced after XFA materialization or a history rewrite. Incremental
        // saving happens only when neither full rewrite nor compress applies; either one turns on
        // compressed streams and object streams.
        if (doc.XfaMaterialized) fullRewrite = true;
        if (_historyRewrote) fullRewrite = true;
        var options = new Garrobex.Pdf.Writing.PdfSaveOptions { Incremental = !fullRewrite && !compress, CompressStreams = compress || fullRewrite, UseObjectStreams = compress || fullRewrite };
        try
        {
            await Task.Run(() => Garrobex.Pdf.Writing.PdfWriter.Save(doc, target, options));
            // The saved file is reloaded with the same password. Load may clear history, so the
            // undo and redo lists are copied before it and appended after.
            var reloaded = await Task.Run(() => PdfDocument.Load(target, doc.Password));
            var undo = _undo.ToList(); var redo = _redo.ToList();
            Load(reloaded, target);
            _undo.AddRange(undo); _redo.AddRange(redo);
            _historyRewrote = false;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            // The reader is returned to the page they were on before saving.
            GoToPage(cur, null);
            ModifiedChanged?.Invoke(this, EventArgs.Empty);
            Settings.AddRecent(target);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the error is logged and shown, and false is returned without reloading.
            Log.Error("Save failed: " + ex);
            await Message("Cannot save", System.IO.Path.GetFileName(target) + " could not be saved.\n\n" + ex.Message);
            return false;
        }
    }

    private void ThumbRotateLeft_Click(object sender, RoutedEventArgs e) => RotatePages(SelectedPageIndices, -90);
    private void ThumbRotateRight_Click(object sender, RoutedEventArgs e) => RotatePages(SelectedPageIndices, 90);
    private void ThumbDelete_Click(object sender, RoutedEventArgs e) => _ = DeletePagesAsync(SelectedPageIndices);
    /// <summary>
    /// Blank pages and imported files go after the last selected page; SelectedPageIndices falls
    /// back to the current page, so the list is never empty.
    /// </summary>
    private void ThumbInsertBlank_Click(object sender, RoutedEventArgs e) => InsertBlankPage(SelectedPageIndices.Last());
    private void ThumbInsertFile_Click(object sender, RoutedEventArgs e) => _ = ImportPagesIntoAsync(SelectedPageIndices.Last());
    private void ThumbExtract_Click(object sender, RoutedEventArgs e) => _ = ExtractPagesAsync(SelectedPageIndices);

    private void ThumbList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Right-clicking an unselected thumbnail selects just that one so the context menu acts on
        // it. A right-click inside the selection keeps it.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ThumbItem it && !ThumbList.SelectedItems.Contains(it))
            ThumbList.SelectedItem = it;
    }

    private void ThumbList_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        if (_doc == null || ThumbList.ItemsSource is not ObservableCollection<ThumbItem> items) return;
        // newOrder lists the original indices in their new order; if that order is unchanged, the
        // drag dropped items back where they were.
        var newOrder = items.Select(t => t.Index).ToList();
        if (newOrder.SequenceEqual(Enumerable.Range(0, newOrder.Count))) return; // no change
        // The view goes to the smallest new position of the dragged items, or to the current page
        // if none are reported.
        int anchor = args.Items.OfType<ThumbItem>().Select(t => items.IndexOf(t)).DefaultIfEmpty(_currentPage).Min();
        Remember("reorder pages");
        try { PageOperations.ReorderPages(_doc, newOrder); RefreshAfterEdit(anchor); }
        catch (Exception ex) { Log.Error("Reorder failed: " + ex); RefreshAfterEdit(); }
    }
    #endregion

    public void Close()
    {
        // Disposes the worker and drops page bitmaps so their memory can be released.
        _worker?.Dispose(); _worker = null!;
        foreach (var p in _pages) { p.Image.Source = null; p.HasBitmap = false; }
    }

    // ========================= Comparison =========================

    private Border ChangeCard(Garrobex.Pdf.Compare.Change change)
    {
        // Added and Removed get their own colours and labels, and any other kind falls to
        // "Changed".
        var (fill, stroke, label) = change.Kind switch
        {
            Garrobex.Pdf.Compare.ChangeKind.Added => (Windows.UI.Color.FromArgb(255, 236, 247, 236), Windows.UI.Color.FromArgb(255, 191, 223, 191), "Added"),
            Garrobex.Pdf.Compare.ChangeKind.Removed => (Windows.UI.Color.FromArgb(255, 253, 231, 233), Windows.UI.Color.FromArgb(255, 232, 176, 181), "Removed"),
            _ => (Windows.UI.Color.FromArgb(255, 255, 247, 224), Windows.UI.Color.FromArgb(255, 232, 216, 168), "Changed"),
        };
        // The location prefers the page in the new document, shown 1-based, and is empty when
        // neither page is known.
        string where = change.PageInNew >= 0 ? $"page {change.PageInNew + 1}"
            : change.PageInOld >= 0 ? $"page {change.PageInOld + 1} of the other document" : "";
        var body = new StackPanel { Spacing = 3 };
        body.Children.Add(new TextBlock { Text = label + " · " + where, FontSize = 11, Foreground = Grey });
        // Removed and added text are each truncated to 400 characters.
        if (change.Removed.Length > 0)
            body.Children.Add(new TextBlock { Text = "− " + Shorten(change.Removed, 400), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        if (change.Added.Length > 0)
            body.Children.Add(new TextBlock { Text = "+ " + Shorten(change.Added, 400), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        return new Border { Background = new SolidColorBrush(fill), BorderBrush = new SolidColorBrush(stroke), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8, 10, 8), Child = body };
    }

    /// <summary>
    /// For example, a 500-character string becomes its first 400 characters followed by " …".
    /// </summary>
    private static string Shorten(string text, int max = 400) => text.Length > max ? text.Substring(0, max) + " …" : text;

    // ========================= Layout =========================

    private double Scale => _zoom * PointsToDips;
    /// <summary>
    /// This is 1.0 until the control is attached to a XamlRoot.
    /// </summary>
    private double RasterScale => XamlRoot?.RasterizationScale ?? 1.0;

    /// <summary>
    /// In single-page mode only the current page, clamped into range, is laid out.
    /// </summary>
    private IEnumerable<PageHost> LaidOutPages =>
        _layout != LayoutMode.SinglePage ? _pages : new[] { _pages[Math.Clamp(_currentPage, 0, _pages.Count - 1)] };

    private void DoLayout()
    {
        // Open editors are committed first, because their positions depend on the layout about to
        // change.
        if (_doc == null || _pages.Count == 0) return;
        if (_activeEditor != null) CommitEditor();
        if (_textEditBox != null) CommitTextEditor();

        // Viewport sizes are at least 1 so fit zoom never divides by zero before the scroller is
        // measured.
        double viewW = Math.Max(1, Scroller.ViewportWidth), viewH = Math.Max(1, Scroller.ViewportHeight);
        int perRow = _layout == LayoutMode.TwoUp ? 2 : 1;
        var pages = LaidOutPages.ToList();
        // The widest page sets the row width, so all pages share one scale.
        double maxW = pages.Max(p => p.WidthPt);

        // Fit Width uses fitW, and Fit Page uses the smaller of fitW and fitH, where fitH comes
        // from the current page's height. 28 dips plus 2 per page border are reserved, so a
        // 1000-dip single-column viewport gives fitW = 970 / (maxW * PointsToDips).
        if (_fit != FitMode.None)
        {
            var cur = _pages[Math.Clamp(_currentPage, 0, _pages.Count - 1)];
            double rowW = perRow == 2 ? (2 * maxW * PointsToDips + Gap) : maxW * PointsToDips;
            double fitW = (viewW - 28 - 2 * perRow) / rowW;
            double fitH = (viewH - 28 - 2) / (cur.HeightPt * PointsToDips);
            _zoom = _fit == FitMode.Width ? fitW : Math.Min(fitW, fitH);
            // Zoom is kept between 5% and 3200%.
            _zoom = Math.Clamp(_zoom, 0.05, 32.0);
        }

        double s = Scale;
        double contentW = perRow == 2 ? (2 * maxW * s + Gap) : (maxW * s);
        // The canvas is at least as wide as the viewport, so narrow content stays centred.
        double rowViewW = Math.Max(viewW, contentW + Margin * 2);
        // Every host is collapsed first, so pages left out of the layout stay hidden.
        foreach (var p in _pages) p.Root.Visibility = Visibility.Collapsed;

        double y = Margin;
        for (int i = 0; i < pages.Count; i += perRow)
        {
            var row = pages.Skip(i).Take(perRow).ToList();
            // Page sizes are rounded to whole dips, and the row is as tall as its tallest page.
            double rowH = row.Max(p => Math.Round(p.HeightPt * s));
            double rowTotalW = row.Sum(p => Math.Round(p.WidthPt * s)) + (row.Count - 1) * Gap;
            double x = Math.Round((rowViewW - rowTotalW) / 2.0);
            // A lone last page in two-up mode goes in the left column, with its right edge 6 dips
            // left of centre, instead of being centred.
            if (perRow == 2 && row.Count == 1) x = Math.Round(rowViewW / 2.0 - Math.Round(row[0].WidthPt * s) - 6);
            foreach (var p in row)
            {
                p.W = Math.Round(p.WidthPt * s); p.H = Math.Round(p.HeightPt * s);
                p.X = x; p.Y = y;
                Canvas.SetLeft(p.Root, p.X); Canvas.SetTop(p.Root, p.Y);
                p.Root.Width = p.W; p.Root.Height = p.H;
                p.Overlay.Width = p.W; p.Overlay.Height = p.H;
                p.Editors.Width = p.W; p.Editors.Height = p.H;
                p.Root.Visibility = Visibility.Visible;
                PositionImage(p);
                x += p.W + Gap;
            }
            y += rowH + Gap;
        }

        PagesCanvas.Width = rowViewW;
        // y − Gap + Margin drops the trailing gap after the last row and adds the bottom margin,
        // with the viewport height as a floor.
        PagesCanvas.Height = Math.Max(viewH, y - Gap + Margin);
        ZoomChanged?.Invoke(this, EventArgs.Empty);
        // Overlays are redrawn because host positions and sizes have changed.
        RedrawOverlays();
    }
}
