using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Pdf.Text;

/// <summary>One rendered glyph with device-space geometry: the leaf of every text analysis.</summary>
public sealed class TextGlyph {
  /// <summary>Unicode text (1+ chars; ligatures may expand to multiple code units).</summary>
  public required string Text { init; get; }
  /// <summary>Ink rectangle in device space after applying the text-to-device matrix.</summary>
  public required PdfRectangle Box { init; get; }
  /// <summary>Baseline start point in device space; origin of the glyph.</summary>
  public required (double X, double Y) BaselineStart { init; get; }
  /// <summary>Baseline end point in device space; start + advance along baseline.</summary>
  public required (double X, double Y) BaselineEnd { init; get; }
  /// <summary>Effective font size in device space.</summary>
  public required double FontSize { init; get; }
  /// <summary>Source font (Widths / ToUnicode / family metadata).</summary>
  public required PdfFont Font { init; get; }
  /// <summary>Stable sequence number in rendering order.</summary>
  public required int Order { init; get; }
  /// <summary>True when Tr=3/Tr=7 suppresses paint - invisible/OCR-generated text.</summary>
  public bool IsInvisible { init; get; }
  /// <summary>Source byte range and origin operator.</summary>
  public GlyphSource Source { init; get; }
  /// <summary>Tr operand (0–7).</summary>
  public int RenderMode { init; get; }
  /// <summary>Glyph advance width (length of the baseline from start to end).</summary>
  public double Width => Math.Sqrt(Math.Pow(BaselineEnd.X - BaselineStart.X, 2) + Math.Pow(BaselineEnd.Y - BaselineStart.Y, 2));
}

/// <summary>A reconstructed text line: left-to-right glyph run clustered on a common baseline.</summary>
public sealed class TextLine {
  /// <summary>Reconstructed line text with spaces inferred from gaps between glyphs.</summary>
  public required string Text { init; get; }
  /// <summary>Union of member glyphs' boxes; a tight highlight for the line.</summary>
  public required PdfRectangle Box { init; get; }
  /// <summary>Member glyphs in reading order.</summary>
  public required IReadOnlyList<TextGlyph> Glyphs { init; get; }
  /// <summary>Index of this line's first character within <see cref="PageText.Plain"/>.</summary>
  public int PlainOffset { init; get; }
}

/// <summary>A page's text content as rendered: glyphs, clustered lines, and a plain-text column for searching.</summary>
public sealed class PageText {
  /// <summary>Every rendered glyph in rendering order; feeds <see cref="GlyphsIn"/>.'s region queries.</summary>
  public required IReadOnlyList<TextGlyph> Glyphs { init; get; }
  /// <summary>Reading-order lines clustered on a common baseline.</summary>
  public required IReadOnlyList<TextLine> Lines { init; get; }
  /// <summary>Plain text in reading order with '\n' at line ends and inferred spaces between words - what <see cref="Find"/> searches.</summary>
  public required string Plain { init; get; }
  /// <summary><see cref="Plain"/>[i] aligns with <see cref="PlainMap"/>[i]; glyphs at inferred spaces and line breaks are null.</summary>
  public required IReadOnlyList<TextGlyph> PlainMap { init; get; }

  /// <summary>All glyphs whose box intersects <paramref name="r"/> (device space).</summary>
  public IEnumerable<TextGlyph> GlyphsIn(PdfRectangle r)
    => Glyphs.Where(g => !g.Box.Intersect(r).IsEmpty);

  /// <summary>All (possibly wrapping) occurrences of <paramref name="needle"/> in <see cref="Plain"/>, each as its glyphs.</summary>
  public IEnumerable<IReadOnlyList<TextGlyph>> Find(string needle, bool ignoreCase = true) {
    // An empty needle yields nothing. IndexOf would find "" at every position.
    if (string.IsNullOrEmpty(needle)) yield break;
    var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    for (int i = 0; ;) {
      int idx = Plain.IndexOf(needle, i, cmp);
      if (idx < 0) yield break;
      var g = new List<TextGlyph>();
      // Plain and PlainMap have the same length: one entry per code unit, per inferred space and
      // per '\n'.
      for (int c = idx; c < idx + needle.Length && c < PlainMap.Count; c++) {
        var tg = PlainMap[c];
        // Inferred spaces and line breaks map to null and are left out, so a match made only of
        // them yields no result.
        if (tg != null) g.Add(tg);
      }
      if (g.Count > 0) yield return g;
      // The search skips past the whole match, so matches never overlap. For example, "aa" in
      // "aaa" is found once.
      i = idx + Math.Max(1, needle.Length);
    }
  }
}

/// <summary>Content-stream text extractor: renders the page into a 1x1 scratch bitmap while recording every
/// glyph draw, then clusters glyphs into lines (shared baseline + adjacency) and reading order.</summary>
public static class TextExtractor {
  private sealed class Collector : ITextSink {
    public readonly List<TextGlyph> Glyphs = new();

    public void OnGlyph(string text, in Matrix m, double advance, double ascent, double descent,
        PdfFont font, double fontSize, int renderMode, in GlyphSource source) {
      if (string.IsNullOrEmpty(text)) return;
      // These are the four corners of the advance-by-(descent..ascent) cell. Taking min and max
      // gives an axis-aligned box even for rotated text.
      var p0 = m.Transform(0, descent);
      var p1 = m.Transform(advance, descent);
      var p2 = m.Transform(advance, ascent);
      var p3 = m.Transform(0, ascent);
      var box = new PdfRectangle(
          Math.Min(Math.Min(p0.x, p1.x), Math.Min(p2.x, p3.x)),
          Math.Min(Math.Min(p0.y, p1.y), Math.Min(p2.y, p3.y)),
          Math.Max(Math.Max(p0.x, p1.x), Math.Max(p2.x, p3.x)),
          Math.Max(Math.Max(p0.y, p1.y), Math.Max(p2.y, p3.y)));
      (double X, double Y) start = m.Transform(0, 0);
      (double X, double Y) end = m.Transform(advance, 0);
      // The device size is the square root of the matrix's area scale. For example, a uniform
      // scale of 12 gives a determinant of 144 and a size of 12. A degenerate matrix falls back to
      // fontSize.
      double size = Math.Sqrt(Math.Abs(m.Determinant));
      if (size <= 0) size = fontSize;
      // Order is the count before the add, so it is 0-based and in draw order.
      Glyphs.Add(new TextGlyph {
        Text = text, Box = box, BaselineStart = start, BaselineEnd = end, FontSize = size, Font = font,
        Order = Glyphs.Count, IsInvisible = renderMode == 3 || renderMode == 7, Source = source, RenderMode = renderMode
      });
    }

    void ITextSink.OnGlyph(string text, in Matrix textToDevice, double advance, double ascent, double descent,
        PdfFont font, double fontSize, int renderMode, in GlyphSource source)
      => OnGlyph(text, in textToDevice, advance, ascent, descent, font, fontSize, renderMode, in source);
  }

  /// <summary>Render <paramref name="page"/>'s content into a 1x1 scratch canvas with a collector attached; harvest glyphs as they
  /// are drawn. The rasterizer stays off so no pixels paint, only text ops fire.</summary>
  public static PageText Extract(PdfPage page, RenderContext? context = null) {
    context ??= new RenderContext(page.Document, new RenderOptions { DrawAnnotations = false });
    var c = new Collector();
    var canvas = new Canvas(new Bitmap(1, 1));
    var renderer = new ContentRenderer(context, canvas) { TextSink = c, PaintingDisabled = true };
    byte[] content;
    // Unreadable content is treated as empty, so the page yields no glyphs instead of throwing.
    try { content = page.GetContentBytes(); }
    catch { content = Array.Empty<byte>(); }
    renderer.RenderPageContent(content, page.Resources, Matrix.Identity);
    return Assemble(c.Glyphs);
  }

  /// <summary>Cluster a harvested glyph stream into lines and assemble the plain-text string/map. Used by
  /// <see cref="Extract"/>.</summary>
  public static PageText Assemble(List<TextGlyph> glyphs) {
    // Cluster into lines: same baseline within k, monotonic x.
    var lines = new List<List<TextGlyph>>();
    foreach (var g in glyphs) {
      bool placed = false;
      // Only the six most recent lines are tried, newest first. A glyph that returns to an older
      // line starts a new one.
      for (int i = lines.Count - 1; i >= Math.Max(0, lines.Count - 6) && !placed; i--) {
        var line = lines[i];
        var last = line[^1];
        // The tolerance is 0.35 of the larger size. For example, 10 and 12 give 4.2 units of
        // baseline drift.
        double tol = Math.Max(last.FontSize, g.FontSize) * 0.35;
        bool sameLine = Math.Abs(last.BaselineEnd.Y - g.BaselineStart.Y) < tol && IsHorizontal(last) && IsHorizontal(g);
        // A glyph may start up to one font size before the last glyph's start, and must start less
        // than three sizes past its end. At 12, the gap must be under 36.
        bool located = g.BaselineStart.X >= last.BaselineStart.X - g.FontSize
                       && g.BaselineStart.X < last.BaselineEnd.X + Math.Max(last.FontSize, g.FontSize) * 3;
        if (sameLine && located) { line.Add(g); placed = true; }
      }
      if (!placed) lines.Add(new List<TextGlyph> { g });
    }

    // Sort each line left-to-right; lines top-to-bottom by topmost baseline.
    var sorted = lines.Select(l => DropOverlappedSpaces(l.OrderBy(g => g.BaselineStart.X).ToList()))
                       .OrderByDescending(l => Math.Round(l[0].BaselineStart.Y / 2))
                       .ThenBy(l => l[0].BaselineStart.X)
                       .ToList();

    // Build plain string and map characters back to glyphs.
    var plain = new System.Text.StringBuilder();
    var map = new List<TextGlyph>();
    var lineBoxes = new List<TextLine>();
    foreach (var line in sorted) {
      int plainOffset = plain.Length;
      var lb = new System.Text.StringBuilder();
      var prevInLine = null as TextGlyph;
      foreach (var g in line) {
        if (prevInLine != null) {
          var gap = g.BaselineStart.X - prevInLine.BaselineEnd.X;
          // For example, sizes 10 and 12 need a gap over 2.16 before a space is inferred.
          double spaceTol = Math.Max(prevInLine.FontSize, g.FontSize) * 0.18;
          // No space is inferred beside a glyph that already has one.
          if (gap > spaceTol && !prevInLine.Text.EndsWith(' ') && !g.Text.StartsWith(' ')) {
            lb.Append(' ');
            // The null entry keeps PlainMap index-aligned with Plain.
            map.Add(null!);
          }
        }
        lb.Append(g.Text);
        for (int i = 0; i < g.Text.Length; i++) map.Add(g);
        prevInLine = g;
      }
      var lineText = lb.ToString();
      plain.Append(lineText);
      plain.Append('\n');
      // Every line, including the last, ends with '\n'.
      map.Add(null!);
      var box = line[0].Box;
      foreach (var g in line) box = box.Union(g.Box);
      // Glyphs here has overlapped spaces dropped. PageText.Glyphs still holds every glyph.
      lineBoxes.Add(new TextLine { Text = lineText, Box = box, Glyphs = line, PlainOffset = plainOffset });
    }
    return new PageText { Glyphs = glyphs, Lines = lineBoxes, Plain = plain.ToString(), PlainMap = map };
  }

  /// <summary>
  /// Some TJ-emitting producers (InDesign-class) paint a zero-advance "space" glyph whose ink rectangle is identical
  /// to a real letter's, so adjacent words appear as one run that merges AND duplicates the letter in plain text
  /// ("epirelron", "Emersnn", "APTOsTILLSTON"). Drop any space glyph that fully overlaps another (non-space) glyph.
  /// Returns the same list instance when nothing was dropped, so callers can cheaply detect no-op.
  /// </summary>
  public static List<TextGlyph> DropOverlappedSpaces(List<TextGlyph> sorted) {
    if (sorted.Count < 2) return sorted;
    List<TextGlyph>? kept = null;
    for (int i = 0; i < sorted.Count; i++) {
      var g = sorted[i];
      bool spaceOverlap = false;
      // Only whitespace-only glyphs are candidates for dropping.
      if (g.Text.Trim().Length == 0) {
        // The space glyph's ink point is centred on a non-space char's advance interval on the same baseline.
        double sx = (g.BaselineStart.X + g.BaselineEnd.X) / 2;
        // The search looks at up to three neighbours on each side in X order.
        for (int j = Math.Max(0, i - 3); j < Math.Min(sorted.Count, i + 4) && !spaceOverlap; j++) {
          if (j == i) continue;
          var other = sorted[j];
          if (other.Text.Trim().Length == 0) continue;
          double ox1 = Math.Min(other.BaselineStart.X, other.BaselineEnd.X), ox2 = Math.Max(other.BaselineStart.X, other.BaselineEnd.X);
          // The test is strictly inside, with a 1e-6 margin. A space centred exactly on a letter's
          // edge is kept.
          if (sx > ox1 + 1e-6 && sx < ox2 - 1e-6) spaceOverlap = true;
        }
      }
      // The copy is made only at the first drop; until then the input list is returned as is.
      if (spaceOverlap) { kept ??= sorted.Take(i).ToList(); continue; }
      kept?.Add(g);
    }
    return kept ?? sorted;
  }

  private static bool IsHorizontal(TextGlyph g)
    => Math.Abs(g.BaselineEnd.Y - g.BaselineStart.Y) <= Math.Abs(g.BaselineEnd.X - g.BaselineStart.X) * 0.1 + 1e-6;
}
