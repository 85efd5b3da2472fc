namespace Garrobex.Pdf.Security;

/// <summary>
/// What someone who opens the document without its password is allowed to do. The bits follow
/// the standard security handler, PDF 1.7 table 22.
/// </summary>
public sealed class PdfPermissions
{
  public bool Print { get; set; } = true;
  public bool ModifyContents { get; set; } = true;
  public bool CopyContent { get; set; } = true;
  public bool Annotate { get; set; } = true;
  public bool FillForms { get; set; } = true;
  public bool ExtractForAccessibility { get; set; } = true;
  public bool AssembleDocument { get; set; } = true;
  public bool PrintHighResolution { get; set; } = true;

  /// <summary>
  /// Switch everything off except extraction for accessibility — the document can be opened
  /// and read by assistive technology, and nothing else.
  /// </summary>
  public static PdfPermissions ReadOnly() => new()
  {
    Print = false, ModifyContents = false, CopyContent = false, Annotate = false,
    FillForms = false, AssembleDocument = false, PrintHighResolution = false,
    ExtractForAccessibility = true,
  };

  /// <summary>The /P entry of the encryption dictionary.</summary>
  public int ToFlags()
  {
    // Every other bit starts set, so the result is negative and only cleared bits deny. For
    // example, ReadOnly().ToFlags() gives 0xFFFFF2C0, which is -3392.
    var p = unchecked((int)0xFFFFFFFC); // bits 1 and 2 are reserved and must be clear
    // Bits are numbered from 1, so bit 3 is mask 4.
    void Clear(int bit) => p &= ~(1 << (bit - 1));
    if (!Print) Clear(3);
    if (!ModifyContents) Clear(4);
    if (!CopyContent) Clear(5);
    if (!Annotate) Clear(6);
    if (!FillForms) Clear(9);
    if (!ExtractForAccessibility) Clear(10);
    if (!AssembleDocument) Clear(11);
    if (!PrintHighResolution) Clear(12);
    return p;
  }

  /// <summary>The permissions a /P entry allows. Bit numbering starts at 1.</summary>
  public static PdfPermissions FromFlags(int p)
  {
    // Only these eight bits are read, so ToFlags(FromFlags(p)) resets every other bit to the fixed
    // pattern.
    bool Has(int bit) => (p & (1 << (bit - 1))) != 0;
    return new PdfPermissions
    {
      Print = Has(3),
      ModifyContents = Has(4),
      CopyContent = Has(5),
      Annotate = Has(6),
      FillForms = Has(9),
      ExtractForAccessibility = Has(10),
      AssembleDocument = Has(11),
      PrintHighResolution = Has(12),
    };
  }

  /// <summary>A human-readable account of what the permissions allow, for tooling that reports it.</summary>
  public override string ToString()
  {
    var allowed = new List<string>();
    // Accessibility extraction and high-resolution printing are not checked here, so ReadOnly()
    // reports "view only".
    if (!Print && !ModifyContents && !CopyContent && !Annotate && !FillForms && !AssembleDocument)
      return "view only";
    // High-resolution printing is only reported when Print is also set.
    if (Print) allowed.Add(PrintHighResolution ? "print" : "print (low resolution)");
    if (ModifyContents) allowed.Add("edit");
    if (CopyContent) allowed.Add("copy");
    if (Annotate) allowed.Add("annotate");
    if (FillForms) allowed.Add("fill forms");
    if (AssembleDocument) allowed.Add("assemble");
    if (ExtractForAccessibility) allowed.Add("accessibility");
    return allowed.Count == 0 ? "view only" : string.Join(", ", allowed);
  }
}
