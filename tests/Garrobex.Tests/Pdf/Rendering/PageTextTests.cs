/*
 * Tests TextExtractor on small PDFs built by TestPdf. The first test checks that lines come out
 * top to bottom whatever their order in the content stream. It also checks that Find matches with
 * or without case and returns each hit as a list of glyphs with boxes. The second test places two
 * glyphs with each text-positioning operator and compares the baseline start of the second glyph.
 */
using Garrobex.Pdf.Text;

namespace Garrobex.Tests.Pdf.Rendering;

/// <summary>Select and copy text, find in document: PageText as the viewer builds it, and the text operators beneath it.</summary>
public class PageTextTests
{
    private const string Resources = "<< /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >>";

    [Fact]
    public void Text_comes_out_in_reading_order_and_find_returns_the_hits_with_their_boxes()
    {
        // Page 2 shows its lower line first.
        var pdf = TestPdf.Build([3, 5],
        [
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources {Resources} /Contents 4 0 R >>",
            TestPdf.Stream("BT /F1 12 Tf 20 80 Td (Nothing here) Tj ET"),
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources {Resources} /Contents 6 0 R >>",
            TestPdf.Stream("BT /F1 12 Tf 20 50 Td (second hello there) Tj 0 30 Td (First Hello) Tj ET"),
        ]);
        var doc = TestPdf.Load(pdf);
        var texts = doc.Pages.Select(p => TextExtractor.Extract(p)).ToList();

        // The string drawn second moves up to y 80, so it is the top line and comes first.
        Assert.Equal("First Hello\nsecond hello there\n", texts[1].Plain);
        Assert.Equal(["First Hello", "second hello there"], texts[1].Lines.Select(l => l.Text));
        Assert.Empty(texts[0].Find("hello"));

        var hits = texts[1].Find("HELLO").ToList();
        Assert.Equal(2, hits.Count);
        Assert.All(hits, h => Assert.Equal("Hello", string.Concat(h.Select(g => g.Text)), ignoreCase: true));
        var first = hits[0][0].Box;
        // The first hit lies in the line at y 80, after a word and a space about 27 pt wide at 12
        // pt, so it starts right of x 40 and its box straddles the baseline.
        Assert.True(first.Left > 40 && first.Bottom < 80 && first.Top > 80, first.ToString());
        Assert.True(hits[0][0].Box.Left < hits[0][4].Box.Left);

        // Only the lower-case spelling on the y 50 line matches when case counts.
        var exact = Assert.Single(texts[1].Find("hello", ignoreCase: false));
        Assert.True(exact[0].Box.Bottom < 50 && exact[0].Box.Top > 50);
    }

    [Theory]
    [InlineData("(AB) Tj", 106.67, 50)]
    [InlineData("[(A) -1000 (B)] TJ", 116.67, 50)]
    [InlineData("50 Tz (AB) Tj", 103.335, 50)]
    [InlineData("2 Tc (AB) Tj", 108.67, 50)]
    [InlineData("5 Ts (AB) Tj", 106.67, 55)]
    [InlineData("12 TL (A) Tj T* (B) Tj", 100, 38)]
    [InlineData("(A) Tj 14 -20 TD (B) Tj T* (C) Tj", 114, 30)]
    [InlineData("12 TL (A) Tj 3 1 (B) \"", 100, 38)]
    [InlineData("2 0 0 2 10 10 Tm (AB) Tj", 23.34, 10)]
    public void Text_operators_place_the_second_glyph(string ops, double x, double y)
    {
        // Each case starts at (100, 50) in 10 pt Helvetica, where A is 6.67 pt wide, so a plain AB
        // puts B at 106.67. Tz 50 halves that advance, Tc adds 2 pt and -1000 in TJ adds 10 pt,
        // while Ts raises the baseline by 5. T*, TD and the quote operator drop by the leading
        // (12, or 20 as set by TD), and Tm scales by 2 from (10, 10).
        var doc = TestPdf.Load(TestPdf.Page($"BT /F1 10 Tf 100 50 Td {ops} ET", Resources));
        var second = TextExtractor.Extract(doc.Pages[0]).Glyphs[1];

        Assert.Equal(x, second.BaselineStart.X, 2);
        Assert.Equal(y, second.BaselineStart.Y, 2);
    }
}
