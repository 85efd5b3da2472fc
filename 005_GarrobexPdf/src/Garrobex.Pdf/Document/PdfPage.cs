/*
 * Resolves a page's effective attributes once, at construction: each value is taken from the
 * page's own dictionary, or from the inherited dictionary when the page lacks it. MediaBox,
 * CropBox, Rotate and Resources are checked and normalised into plain properties. The page
 * dictionary itself is left unchanged. Content streams are read on demand and decoded with the
 * document's diagnostics.
 */
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Document;

/// <summary>A page with its <b>effective</b> (inherited) attributes resolved (§7.7.3.3):
/// MediaBox, CropBox, Rotate, Resources. The dictionary stays canonical.</summary>
public sealed class PdfPage
{
    public PdfDocument Document { get; }
    public int Index { get; }
    public PdfDictionary Dictionary { get; }
    public PdfReference? Reference { get; }
    public PdfRectangle MediaBox { get; }
    public PdfRectangle CropBox { get; }
    /// <summary>Clockwise, normalised to 0/90/180/270.</summary>
    public int Rotate { get; }
    public PdfDictionary Resources { get; }

    internal PdfPage(PdfDocument document, int index, PdfDictionary dictionary, PdfReference? reference,
        PdfDictionary inherited)
    {
        Document = document;
        Index = index;
        Dictionary = dictionary;
        Reference = reference;

        // An own entry that is missing or an explicit null falls through to the inherited value.
        PdfObject? Attr(PdfName name) =>
            dictionary.Get(name) is { } own && own is not PdfNull ? own : inherited.Get(name);

        var media = PdfRectangle.FromArray(Attr(PdfName.MediaBox) as PdfArray);
        // An empty box, or one wider or taller than 200,000 points, is replaced by Letter. The
        // warning is issued only when a box was present but rejected.
        if (media is null || media.Value.IsEmpty || media.Value.Width > 200_000 || media.Value.Height > 200_000)
        {
            if (media is not null)
                document.Diagnostics.Warn($"Page {index + 1}: invalid MediaBox {media}, using Letter");
            media = PdfRectangle.Letter;
        }
        MediaBox = media.Value;

        var crop = PdfRectangle.FromArray(Attr(PdfName.CropBox) as PdfArray);
        // The crop is clipped to the media box. A crop lying wholly outside it leaves an empty
        // intersection, which the next line replaces with the full MediaBox.
        CropBox = crop is null || crop.Value.IsEmpty ? MediaBox : crop.Value.Intersect(MediaBox);
        if (CropBox.IsEmpty) CropBox = MediaBox;

        int rotate = Attr(PdfName.Rotate) is PdfNumber rn ? rn.IntValue : 0;
        if (rotate % 90 != 0) { document.Diagnostics.Warn($"Page {index + 1}: /Rotate {rotate} is not a multiple of 90, ignored"); rotate = 0; }
        // C# remainder keeps the sign, so -90 stays -90 here and becomes 270 below. 450 becomes
        // 90.
        rotate %= 360;
        if (rotate < 0) rotate += 360;
        Rotate = rotate;

        // A missing dictionary gets a new empty one that is not stored on the page dictionary.
        Resources = Attr(PdfName.Resources) as PdfDictionary ?? new PdfDictionary(document);
    }

    /// <summary>Display size after rotation (view-space: width = left-right extent).</summary>
    public (double Width, double Height) DisplaySize => Rotate is 90 or 270
        ? (CropBox.Height, CropBox.Width)
        : (CropBox.Width, CropBox.Height);

    /// <summary>The /Annots array, or null.</summary>
    public PdfArray? Annotations => Dictionary.GetArray(PdfName.Annots);

    /// <summary>Content streams in order (/Contents may be a stream or an array of streams).</summary>
    public IReadOnlyList<PdfStream> ContentStreams
    {
        get
        {
            var list = new List<PdfStream>();
            var c = Dictionary.Get(PdfName.Contents);
            if (c is PdfStream s) list.Add(s);
            else if (c is PdfArray a)
                for (int i = 0; i < a.Count; i++)
                    if (a.Get(i) is PdfStream si) list.Add(si);
            return list;
        }
    }

    /// <summary>Concatenated, decoded content bytes (streams separated by a newline).</summary>
    public byte[] GetContentBytes()
    {
        var streams = ContentStreams;
        if (streams.Count == 0) return Array.Empty<byte>();
        // A single stream is returned as decoded, with no trailing newline.
        if (streams.Count == 1) return streams[0].GetDecodedData(Document.Diagnostics);
        using var ms = new MemoryStream();
        foreach (var s in streams)
        {
            byte[] d = s.GetDecodedData(Document.Diagnostics);
            ms.Write(d, 0, d.Length);
            // The separator keeps the last token of one stream from joining the first token of the
            // next.
            ms.WriteByte(0x0A);
        }
        return ms.ToArray();
    }

    public override string ToString() => $"Page {Index + 1}: MediaBox {MediaBox}, Rotate {Rotate}";
}
