using System.Xml;
using System.Xml.Linq;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// The XFA packets of a document, read from <c>/AcroForm /XFA</c>: either one stream holding
/// the whole XDP, or an array of (name, stream) pairs whose streams together make the XDP.
/// </summary>
internal sealed class XfaPackage
{
    /// <summary>The template packet.</summary>
    public XElement? Template { get; private init; }

    /// <summary>The datasets packet (data and data description).</summary>
    public XElement? Datasets { get; private init; }

    /// <summary>The config packet.</summary>
    public XElement? Config { get; private init; }

    /// <summary>The whole <c>xdp:xdp</c> element, when the XFA is one stream.</summary>
    public XElement? XdpRoot { get; private init; }

    /// <summary>The stream that holds the whole XDP, to be written back; null for a packet array.</summary>
    public PdfStream? SingleStream { get; private init; }

    /// <summary>Reads the packets of the document's XFA form, or null when it has none that parse.</summary>
    public static XfaPackage? Load(PdfDocument doc)
    {
        var xfa = doc.Catalog.GetDictionary(PdfName.Get("AcroForm"))?.Get(PdfName.Get("XFA"));
        try
        {
            if (xfa is PdfStream single)
            {
                var root = Parse(single.GetDecodedData(doc.Diagnostics));
                return root is null ? null : FromRoot(root, root, single);
            }
            if (xfa is not PdfArray array)
                return null;

            // The packets are pieces of one XDP document (the preamble opens xdp:xdp and the
            // postamble closes it), so they are read together; a piece that is a document of
            // its own is read alone when the whole does not parse.
            var pieces = new List<(string Name, byte[] Data)>();
            for (var i = 0; i + 1 < array.Count; i += 2)
                if (array.Get(i + 1) is PdfStream s)
                    pieces.Add(((array.Get(i) as PdfString)?.ToText() ?? "", s.GetDecodedData(doc.Diagnostics)));
            var whole = Parse(pieces.SelectMany(p => p.Data).ToArray());
            if (whole is not null)
                return FromRoot(whole, null, null);

            XElement? Piece(string name) => pieces.Where(p => p.Name == name).Select(p => Parse(p.Data)).FirstOrDefault(e => e is not null);
            var template = Piece("template");
            return template is null ? null : new XfaPackage
            {
                Template = template, Datasets = Piece("datasets"), Config = Piece("config"),
            };
        }
        catch (Exception ex) when (ex is XmlException or PdfException or InvalidDataException)
        {
            doc.Diagnostics.Warn($"XFA packets could not be read: {ex.Message}");
            return null;
        }
    }

    private static XfaPackage FromRoot(XElement root, XElement? xdpRoot, PdfStream? single)
    {
        XElement? Packet(string name) => root.Name.LocalName == name
            ? root
            : root.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        return new XfaPackage
        {
            Template = Packet("template"), Datasets = Packet("datasets"), Config = Packet("config"),
            XdpRoot = xdpRoot, SingleStream = single,
        };
    }

    /// <summary>Parses XML bytes (their own declaration names the encoding); null when they don't parse.</summary>
    private static XElement? Parse(byte[] data)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            return XDocument.Load(reader).Root;
        }
        catch (XmlException)
        {
            return null;
        }
    }
}
