using Garrobex.Pdf.Document;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Images;

/// <summary>Pages with scanned-image filters (CCITT, JBIG2) and JPEG 2000 rendered, and the
/// coding rules under those decoders.</summary>
public class ImageDecodingTests
{
    // 16×8 picture; '#' is black.
    private static readonly string[] Picture =
    [
        "................",
        "..####....##....",
        ".#....#..####...",
        ".#....#.######..",
        ".#....#..####...",
        "..####....##....",
        "......##........",
        "################",
    ];

    // The picture as T.6 (Group 4) data, made by libtiff's `tiffcp -c g4`.
    private const string G4 = "9766fa2aca77f4fed5a6a7b193505c004004";

    // The picture as an embedded JBIG2 stream: page information, an immediate lossless generic
    // region (template 0, arithmetic coded), end of page. Checked with jbig2dec.
    private const string Jbig2 =
        "000000003000010000001300000010000000080000000000000000000000000000012600010000002b0000001000000008" +
        "0000000000000000000003fffdff02fefefe8e363bd1aef833857b24be2cde600fffac0000000231000100000000";

    // A 4×4 RGB JPEG 2000 codestream (lossless 5/3, made by OpenJPEG): four 2×2 squares.
    private const string Jpx =
        "/0//UQAvAAAAAAAEAAAABAAAAAAAAAAAAAAABAAAAAQAAAAAAAAAAAADBwEBBwEBBwEB/1IADAAAAAEAAAQEAAH/XAAEQED/kAAKAAAAAABK" +
        "AAH/k9+AiBwp2sx6LawgJTPIvIhRi7Dl34CAENsapw44batIuy04MeXoT9+AkBDbHPChGmFw1YSgMsFqmKBbHP/Z";

    /// <summary>A page showing one image XObject over its whole w×h-point page, rendered at
    /// 4 pixels per point; returns the ARGB at the centre of each image pixel.</summary>
    private static uint[] RenderImagePage(byte[] data, string filter, int w, int h, int bpc, PdfDictionary? parms = null)
    {
        var doc = PdfDocument.CreateNew();
        PageOperations.InsertBlankPage(doc, 0, w, h);
        var page = doc.Pages[0];
        var dict = new PdfDictionary(doc);
        dict.Set("Type", "XObject");
        dict.Set("Subtype", "Image");
        dict.Set("Width", w);
        dict.Set("Height", h);
        dict.Set("BitsPerComponent", bpc);
        dict.Set("ColorSpace", "DeviceGray");
        dict.Set("Filter", filter);
        // /DecodeParms is written only when given; the JBIG2 and JPX cases run without it.
        if (parms is not null) dict.Set("DecodeParms", parms);
        var xobjects = new PdfDictionary(doc);
        // The stream holds the still-encoded bytes; the decoder named by /Filter runs only when
        // the page is rendered.
        xobjects.Set("Im0", doc.AddObject(new PdfStream(dict, data)));
        page.Resources.Set("XObject", xobjects);
        // The cm maps the image's unit square onto the whole w×h page, so each image pixel covers
        // one point.
        page.Dictionary.Set(PdfName.Contents, doc.AddObject(new PdfStream(
            System.Text.Encoding.Latin1.GetBytes($"q {w} 0 0 {h} 0 0 cm /Im0 Do Q"), doc)));

        var bmp = PageRenderer.Render(page, 4);
        // Image pixel i is at column i % w and row i / w; at 4 pixels per point each spans 4
        // device pixels, so +2 is its centre. Example: w = 16, i = 17 samples device pixel (6, 6).
        return [.. Enumerable.Range(0, w * h).Select(i => bmp.Pixels[(i / w * 4 + 2) * bmp.Width + i % w * 4 + 2])];
    }

    private static void AssertPicture(uint[] pixels)
    {
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 16; x++)
                Assert.Equal(Picture[y][x] == '#' ? 0xFF000000u : 0xFFFFFFFFu, pixels[y * 16 + x]);
    }

    [Fact]
    public void PageWithCcittG4Image_RendersItsBlackAndWhitePixels()
    {
        var parms = new PdfDictionary(NullResolver.Instance);
        // K -1 selects pure two-dimensional (Group 4) coding; Columns and Rows must match the 16×8
        // picture.
        parms.Set("K", -1);
        parms.Set("Columns", 16);
        parms.Set("Rows", 8);

        AssertPicture(RenderImagePage(Convert.FromHexString(G4), "CCITTFaxDecode", 16, 8, 1, parms));
    }

    [Fact]
    public void PageWithJbig2GenericRegionImage_RendersItsBlackAndWhitePixels()
    {
        AssertPicture(RenderImagePage(Convert.FromHexString(Jbig2), "JBIG2Decode", 16, 8, 1));
    }

    [Fact]
    public void PageWithJpxImage_RendersItsColours()
    {
        uint[] pixels = RenderImagePage(Convert.FromBase64String(Jpx), "JPXDecode", 4, 4, 8);

        // Index x / 2 + 2 * (y / 2) orders the 2×2 squares top left, top right, bottom left,
        // bottom right.
        uint[] squares = [0xFFFF0000, 0xFF0080FF, 0xFF14C828, 0xFFFAFAFA];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                Assert.Equal(squares[x / 2 + 2 * (y / 2)], pixels[y * 4 + x]);
    }

    [Fact]
    public void Bmp16BitWithRgb565Bitfields_DecodesSixBitGreen()
    {
        // 2×1, BI_BITFIELDS with masks F800 / 07E0 / 001F, pixels pure red and pure green.
        var bmp = new byte[70];
        // Offset 10 holds the pixel data offset: 14-byte file header + 40-byte info header + three
        // 4-byte masks = 66.
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 66);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), 2);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), 1);
        // One plane, 16 bits per pixel, compression 3 (BI_BITFIELDS), so the masks at 54, 58 and
        // 62 are read.
        bmp[26] = 1; bmp[28] = 16; bmp[30] = 3;
        BitConverter.TryWriteBytes(bmp.AsSpan(54), 0xF800);
        BitConverter.TryWriteBytes(bmp.AsSpan(58), 0x07E0);
        BitConverter.TryWriteBytes(bmp.AsSpan(62), 0x001F);
        // Two 2-byte pixels make a 4-byte row, already 4-aligned, so the file ends at 66 + 4 = 70.
        BitConverter.TryWriteBytes(bmp.AsSpan(66), (ushort)0xF800);
        BitConverter.TryWriteBytes(bmp.AsSpan(68), (ushort)0x07E0);

        // The full 6-bit green 0x3F must scale to 255, not 252 as a plain shift would give.
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0 }, BmpReader.Decode(bmp)!.Rgb);
    }

    [Fact]
    public void BmpWithOs2CoreHeader_MeasuresItsSixteenBitSize()
    {
        // BITMAPCOREHEADER: 12 bytes, 16-bit width and height, then 24-bit pixels (3×2, rows of 12 bytes).
        var bmp = new byte[26 + 24];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        // Pixel data starts at 14 + 12 = 26; rows of 3 × 3 = 9 bytes pad to 12, two rows making
        // the 24 bytes.
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 26);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 12);
        // The core header stores width and height as 16-bit values at 18 and 20, planes at 22 and
        // bit count at 24.
        BitConverter.TryWriteBytes(bmp.AsSpan(18), (ushort)3);
        BitConverter.TryWriteBytes(bmp.AsSpan(20), (ushort)2);
        bmp[22] = 1; bmp[24] = 24;

        Assert.Equal((3, 2), BmpReader.Measure(bmp));
    }

    /// <summary>Three rows "..###...", "..####..", ".......#" coded so that the 2-D rows use
    /// horizontal, vertical (V0, VR1, VL1) and pass modes.</summary>
    [Theory]
    [InlineData(-1, false, "001 0111 10 1 | 1 011 1 | 0001 010 1 | 000000000001 000000000001")]                 // G4
    [InlineData(-1, true, "001 0111 10 1 000000 | 1 011 1 000 | 0001 010 1")]                                   // G4, byte-aligned rows
    [InlineData(0, false, "000000000001 0111 10 1000 | 000000000001 0111 011 0111 | 000000000001 1111 010")]    // G3 1-D with EOLs
    [InlineData(2, false, "000000000001 1 0111 10 1000 | 000000000001 0 1 011 1 | 000000000001 0 0001 010 1")] // G3 2-D, tag bits
    public void CcittDecode_HandlesEachCodingMode(int k, bool byteAlign, string bits)
    {
        // Spaces and bars only separate codes and rows; they carry no bits.
        string packed = bits.Replace(" ", "").Replace("|", "");
        // Rounds up to whole bytes; the unused tail bits stay zero.
        var data = new byte[(packed.Length + 7) / 8];
        for (int i = 0; i < packed.Length; i++)
            if (packed[i] == '1') data[i / 8] |= (byte)(0x80 >> (i % 8));

        // With the fifth argument false black pixels come out as 0 bits ("..###..." gives 0xC7 =
        // 11000111); with it true every byte is inverted.
        Assert.Equal(new byte[] { 0xC7, 0xC3, 0xFE }, CcittDecoder.Decode(data, k, 8, 3, false, byteAlign, null));
        Assert.Equal(new byte[] { 0x38, 0x3C, 0x01 }, CcittDecoder.Decode(data, k, 8, 3, true, byteAlign, null));
    }

    /// <summary>The MQ decoder on the test sequence of ITU-T T.88 Annex H.2: 256 decisions in one context.</summary>
    [Fact]
    public void MqDecoder_DecodesTheT88TestSequence()
    {
        // The space only breaks up the hex and is stripped before parsing.
        byte[] coded = Convert.FromHexString("84C73BFCE1A14304022000004 10DBB86F4317FFF88FF37471ADB6ADFFFAC".Replace(" ", ""));
        var dec = new MqDecoder(coded, 0, coded.Length);
        // One context serves all 256 decisions; it is passed by ref so each decision sees the
        // state the previous one left.
        var cx = new ContextState();
        var bits = new byte[32];
        // Decisions are packed most significant bit first, eight per byte, filling 32 bytes.
        for (int i = 0; i < 256; i++)
            bits[i / 8] |= (byte)(dec.Decode(ref cx) << (7 - i % 8));

        Assert.Equal(Convert.FromHexString("00020051000000C00352872AAAAAAAAA82C02000FCD79EF6BF7FED904F46A3BF"), bits);
    }
}
