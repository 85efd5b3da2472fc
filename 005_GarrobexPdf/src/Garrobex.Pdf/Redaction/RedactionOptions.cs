using Garrobex.Pdf.Graphics;

namespace Garrobex.Pdf.Redaction;

/// <summary>Options for <see cref="Redactor.Apply"/>.</summary>
public sealed class RedactionOptions
{
    /// <summary>Draw a filled box over each redacted area. Default: true.</summary>
    public bool DrawBox { get; init; } = true;

    /// <summary>Fill colour (0xAARRGGBB) for <see cref="DrawBox"/>. Default: black.</summary>
    public uint BoxArgb { get; init; } = 0xFF000000;

    /// <summary>Also remove annotations (comments, highlights, fields) that overlap a redacted
    /// area. Links are always kept.</summary>
    public bool RemoveOverlappingAnnotations { get; init; } = true;

    /// <summary>Re-extract text and re-rasterise after redacting, and throw
    /// <see cref="PdfException"/> if anything of the redacted content would still appear. A
    /// security redaction failing in silence is worse than one that refuses to finish;
    /// disable only if you run your own checks.</summary>
    public bool Verify { get; init; } = true;
}

/// <summary>What <see cref="Redactor.Apply"/> removed.</summary>
public sealed class RedactionResult
{
    /// <summary>Number of single characters removed from content streams.</summary>
    public int GlyphsRemoved { get; internal set; }

    /// <summary>Image XObjects whose content under the redacted area was erased or overdrawn.</summary>
    public int ImagesCleared { get; internal set; }

    /// <summary>Inline images (BI … EI) removed because they overlapped a redacted area.</summary>
    public int ImagesRemoved { get; internal set; }

    /// <summary>Vector drawing operators removed because they overlapped a redacted area.</summary>
    public int PathsRemoved { get; internal set; }

    /// <summary>Annotations deleted because they overlapped a redacted area.</summary>
    public int AnnotationsRemoved { get; internal set; }

    /// <summary>Form XObjects whose content had to be rewritten.</summary>
    public int FormsRewritten { get; internal set; }

    /// <summary>Human-readable notes about anything that could not be done completely.</summary>
    public List<string> Warnings { get; } = [];

    internal void Warn(string message)
    {
        // Keeps each distinct message once, in the order first seen, so a note raised for many
        // pages or forms is listed a single time.
        if (!Warnings.Contains(message)) Warnings.Add(message);
    }

    /// <summary>
    /// Sums every count from other into this result; other is left unchanged.
    /// </summary>
    internal void Add(RedactionResult other)
    {
        GlyphsRemoved += other.GlyphsRemoved;
        ImagesCleared += other.ImagesCleared;
        ImagesRemoved += other.ImagesRemoved;
        PathsRemoved += other.PathsRemoved;
        AnnotationsRemoved += other.AnnotationsRemoved;
        FormsRewritten += other.FormsRewritten;
        // Goes through Warn rather than AddRange so that warnings already present here are not
        // repeated after merging.
        foreach (var w in other.Warnings) Warn(w);
    }

    public override string ToString()
    {
        var parts = new List<string>();
        if (GlyphsRemoved > 0) parts.Add($"{GlyphsRemoved} character{(GlyphsRemoved == 1 ? "" : "s")}");
        if (ImagesCleared > 0) parts.Add($"{ImagesCleared} image{(ImagesCleared == 1 ? "" : "s")} erased in part");
        if (ImagesRemoved > 0) parts.Add($"{ImagesRemoved} image{(ImagesRemoved == 1 ? "" : "s")} removed");
        if (PathsRemoved > 0) parts.Add($"{PathsRemoved} drawing{(PathsRemoved == 1 ? "" : "s")}");
        if (AnnotationsRemoved > 0) parts.Add($"{AnnotationsRemoved} annotation{(AnnotationsRemoved == 1 ? "" : "s")}");
        // Only non-zero counts are listed, with the plural dropped when a count is exactly 1. For
        // example, 1 glyph and 3 paths give "removed 1 character, 3 drawings". When every listed
        // count is zero, the text is "nothing to remove".
        return parts.Count == 0 ? "nothing to remove" : "removed " + string.Join(", ", parts);
    }
}
