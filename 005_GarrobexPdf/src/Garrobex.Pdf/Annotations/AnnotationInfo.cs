using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Annotations;

/// <summary>A read-only snapshot of one annotation, describing the underlying dictionary.</summary>
public sealed class AnnotationInfo
{
    /// <summary>The dictionary itself, the source of the truth.</summary>
    public required PdfDictionary Dictionary { get; init; }

    /// <summary>The zero-based page it sits on.</summary>
    public required int PageIndex { get; init; }

    /// <summary>The index within that page's annotation array.</summary>
    public required int Index { get; init; }

    /// <summary>The recognized annotation kind.</summary>
    public required AnnotationKind Kind { get; init; }

    /// <summary>The raw <c>/Subtype</c> name.</summary>
    public required string Subtype { get; init; }

    /// <summary>The bounding rectangle.</summary>
    public PdfRectangle Rect { get; init; }

    /// <summary>The annotation color, RGB assumed.</summary>
    public AnnotationColor? Color { get; init; }

    /// <summary>The author, the <c>/T</c> entry.</summary>
    public string Author { get; init; } = "";

    /// <summary>The contents, the <c>/Contents</c> entry.</summary>
    public string Contents { get; init; } = "";

    /// <summary>The creation date, when one is recorded.</summary>
    public DateTimeOffset? Created { get; init; }

    /// <summary>The modification date, when one is recorded.</summary>
    public DateTimeOffset? Modified { get; init; }

    /// <summary>True for a markup annotation.</summary>
    public bool IsMarkup { get; init; }

    /// <summary>The subtype, one-based page number and rectangle.</summary>
    public override string ToString() => $"{Subtype} p{PageIndex + 1} {Rect}";
}
