using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DalraTor.Services;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Xfa.Runtime;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, IXfaHost
{
    private enum DesignerDrag
    {
        None,
        Create,
        Move,
        Resize,
    }

    private enum ToolMode
    {
        Read,
        Comment,
        Form,
        Sign,
        Redact,
        EditText,
        FillSign,
    }

    /// <summary>
    /// Runs the form's pre-save scripts under _xfaGate, so they never overlap another run that
    /// takes the gate. A failure is logged and swallowed, so a script error never stops the save
    /// that follows.
    /// </summary>
    private async Task GateXfaSaveAsync()
    {
        if (Xfa is not { } xfa) return;
        await _xfaGate.WaitAsync();
        try
        {
            xfa.Host = this;
            // The page count is taken before the scripts run. The structure is reloaded only if
            // they added or removed pages.
            var pages = _doc.PageCount;
            await Task.Run(xfa.BeforeSave);
            if (_doc.PageCount != pages)
                ReloadStructure();
        }
        catch (Exception e)
        {
            Log.Warn($"XFA pre-save failed: {e.Message}");
        }
        finally
        {
            _xfaGate.Release();
        }
    }

    /// <summary>Runs the live form's own checks and says whether everything is filled in correctly.</summary>
    public async Task ValidateFormAsync()
    {
        if (Xfa is not { } xfa) return;
        xfa.Host = this;
        var valid = await Task.Run(xfa.Validate);
        // Reloaded whether or not the checks pass. Only a pass gets a message here.
        ReloadStructure();
        if (valid)
            await Message("Form checked", "Everything the form checks for is filled in correctly.");
    }
}

/// <summary>A row in the comments list: where the comment sits and what it says.</summary>
public sealed class CommentItem
{
    public required int           Index      { get; init; }
    public required int           PageIndex  { get; init; }
    public required string        Title      { get; init; }
    public required string        Details    { get; init; }
    public required Microsoft.UI.Xaml.Media.Brush  Brush      { get; init; }
    public required PdfDictionary Dictionary { get; init; }
    public required PdfRectangle  Rect       { get; init; }
}

public sealed class AttachmentItem
{
    public required string Name    { get; init; }
    public required string Details { get; init; }
    public required Attachment Source { get; init; }
}

/// <summary>An area to redact: the rectangle, and which page it is on.</summary>
public sealed record RedactionMark(int PageIndex, PdfRectangle Rect);

/// <summary>One signature field's situation.</summary>
public sealed class SignatureItem
{
    public required string        Title   { get; init; }
    public required string        Details { get; init; }
    public required string        Glyph   { get; init; }
    public required Microsoft.UI.Xaml.Media.Brush Brush { get; init; }

    /// <summary>Where the widget is, or null when it has none.</summary>
    public PdfRectangle? Rect { get; init; }
    /// <summary>
    /// -1 means no page; it goes with a null Rect.
    /// </summary>
    public int          PageIndex { get; init; } = -1;
}

/// <summary>One page of the thumbnail strip: the image is filled in later.</summary>
public sealed class ThumbItem : INotifyPropertyChanged
{
    public int    Index  { get; init; }
    public double Width  { get; init; }
    public double Height { get; init; }
    /// <summary>
    /// 1-based: Index 0 shows "1".
    /// </summary>
    public string Label  => (Index + 1).ToString();

    private Microsoft.UI.Xaml.Media.ImageSource _source;

    /// <summary>
    /// Raises PropertyChanged so a bound image updates when the render arrives after the row is
    /// shown.
    /// </summary>
    public Microsoft.UI.Xaml.Media.ImageSource Source
    { get => _source; set { _source = value; PropertyChanged?.Invoke(this, new(nameof(Source))); } }

    /// <summary>
    /// Set once a thumbnail render is queued, so scrolling the row back into view does not queue it
    /// again.
    /// </summary>
    public bool Requested { get; set; }
    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>A level of the bookmarks tree.</summary>
public sealed class BookmarkNode
{
    public required string Title { get; init; }
    public PdfDestination Destination { get; init; }
    public bool IsOpen { get; init; }
    public ObservableCollection<BookmarkNode> Children { get; } = new();
}

/// <summary>A place where the search term occurs.</summary>
public sealed class SearchHit
{
    public required int PageIndex { get; init; }

    public required IReadOnlyList<TextGlyph> Glyphs { get; init; }
    public required string Snippet { get; init; }
    /// <summary>
    /// 1-based for display: PageIndex 4 shows "Page 5".
    /// </summary>
    public string PageLabel => $"Page {PageIndex + 1}";
}
