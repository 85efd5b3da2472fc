namespace Garrobex.Pdf.Export;

/// <summary>A document as the exporters see it: pages of positioned blocks, built by <see cref="PageAnalyzer"/>.</summary>
public sealed class ExportDocument
{
    public IReadOnlyList<ExportPage> Pages { get; init; } = [];
    public string? Title { get; init; }
}

/// <summary>One page: its size in points and its blocks in reading order.</summary>
public sealed class ExportPage
{
    public double Width { get; init; }
    public double Height { get; init; }
    public IReadOnlyList<ExportBlock> Blocks { get; init; } = [];
}

/// <summary>A paragraph, table or picture placed on a page.</summary>
public abstract class ExportBlock
{
    /// <summary>Where the block stands on the page, in PDF user space.</summary>
    public PdfRectangle Box { get; init; }
}

/// <summary>A paragraph of styled runs.</summary>
public sealed class ExportParagraph : ExportBlock
{
    public IReadOnlyList<ExportRun> Runs { get; init; } = [];
    public ExportAlignment Alignment { get; init; }

    /// <summary>1 to 3 for a heading, 0 for body text.</summary>
    public int HeadingLevel { get; init; }

    /// <summary>Left indent in points from the page's text margin.</summary>
    public double Indent { get; init; }
}

/// <summary>A table found on the page: rows of cells and the column widths in points.</summary>
public sealed class ExportTable : ExportBlock
{
    public IReadOnlyList<IReadOnlyList<ExportCell>> Rows { get; init; } = [];
    public IReadOnlyList<double> ColumnWidths { get; init; } = [];
}

/// <summary>A picture, as PNG bytes.</summary>
public sealed class ExportImage : ExportBlock
{
    public byte[] Png { get; init; } = [];
}

/// <summary>One table cell.</summary>
public sealed class ExportCell
{
    public IReadOnlyList<ExportRun> Runs { get; init; } = [];
}

/// <summary>A stretch of text in one style.</summary>
public sealed class ExportRun
{
    public string Text { get; init; } = "";
    public string Font { get; init; } = "";
    public double Size { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }

    /// <summary>The text colour, ARGB.</summary>
    public uint Argb { get; init; }
}
