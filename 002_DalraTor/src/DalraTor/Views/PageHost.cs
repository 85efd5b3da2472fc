using Garrobex.Pdf;
using Garrobex.Pdf.Objects;
using Microsoft.UI.Xaml.Controls;

namespace DalraTor.Views;

/// <summary>
/// One laid-out page on the pages canvas: the page's size in points, where it sits on the canvas
/// and how large, the picture last rendered for it and the link areas found on it.
/// </summary>
internal sealed class PageHost
{
    /// <summary>The page's index in the document.</summary>
    public required int Index { get; init; }

    /// <summary>Width as displayed, in points (after the page's and the view's rotation).</summary>
    public double WidthPt { get; set; }

    /// <summary>Height as displayed, in points (after the page's and the view's rotation).</summary>
    public double HeightPt { get; set; }

    /// <summary>The page's frame on the canvas, holding the picture and both overlays.</summary>
    public required Grid Root { get; init; }

    /// <summary>The rendered picture of the page, or of the visible part of it.</summary>
    public required Image Image { get; init; }

    /// <summary>What is drawn over the page without taking the pointer: search hits, selection, marks.</summary>
    public required Canvas Overlay { get; init; }

    /// <summary>Controls placed over the page that take input: field editors, text boxes.</summary>
    public required Canvas Editors { get; init; }

    /// <summary>Left edge on the canvas, in DIPs.</summary>
    public double X { get; set; }

    /// <summary>Top edge on the canvas, in DIPs.</summary>
    public double Y { get; set; }

    /// <summary>Width on the canvas, in DIPs.</summary>
    public double W { get; set; }

    /// <summary>Height on the canvas, in DIPs.</summary>
    public double H { get; set; }

    /// <summary>Device scale of the picture shown; 0 when there is none worth keeping.</summary>
    public double RenderedScale { get; set; }

    /// <summary>Device scale of the render asked for and not yet back; 0 when none is.</summary>
    public double RequestedScale { get; set; }

    /// <summary>The part of the page the shown picture covers, in device pixels; null for the whole page.</summary>
    public (int X, int Y, int W, int H)? RenderedRegion { get; set; }

    /// <summary>The part of the page asked for, in device pixels; null for the whole page.</summary>
    public (int X, int Y, int W, int H)? RequestedRegion { get; set; }

    /// <summary>The view rotation the shown picture was rendered at.</summary>
    public int Rotation { get; set; }

    /// <summary>True while <see cref="Image"/> shows a rendered picture.</summary>
    public bool HasBitmap { get; set; }

    /// <summary>The page's link areas, read the first time the pointer asks; null until then.</summary>
    public List<LinkArea>? Links { get; set; }
}

/// <summary>A link annotation's clickable area on a page.</summary>
internal sealed class LinkArea
{
    /// <summary>The annotation's rectangle, in user space.</summary>
    public required PdfRectangle Rect { get; init; }

    /// <summary>The link annotation itself, for its destination or action.</summary>
    public required PdfDictionary Annotation { get; init; }
}
