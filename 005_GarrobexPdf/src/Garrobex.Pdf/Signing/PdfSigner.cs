/*
 * Sign turns an open document into the bytes of a signed PDF, and SignToFile saves those bytes to
 * disk. Sign works on a reloaded copy of the document. On that copy it picks or creates a
 * signature field, attaches a signature dictionary with placeholder ByteRange and Contents
 * entries, and can add certification. It can also draw a visible appearance through
 * BuildAppearance. It then writes the file, finds both placeholders in the raw bytes and fills in
 * the real ByteRange. Last, it signs every byte except the Contents hex string and writes the
 * signature hex into that reserved gap, so every object change must come before the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Writing;

namespace Garrobex.Pdf.Signing;

/// <summary>Signs a PDF.</summary>
public static class PdfSigner
{
    /// <summary>
    /// Requires an unencrypted document and a certificate with a private key. Returns the complete
    /// signed file, and the caller's document is not changed.
    /// </summary>
    public static byte[] Sign(PdfDocument doc, SignOptions o)
    {
        if (doc.SecurityHandler != null)
            throw new PdfException("Signing encrypted documents is not supported yet.");
        var cert = o.Certificate;
        if (!cert.HasPrivateKey)
            throw new PdfException("The selected certificate has no private key.");

        // The signature is made on a copy, so a failed attempt leaves the open document as it was.
        doc = PdfDocument.Load(PdfWriter.ToBytes(doc));

        // A document may be certified once, by its first signature.
        var form = AcroForm.Load(doc);
        form.EnsureExists();
        form.EnsureDefaultResources();
        // Counts the signature fields whose V is already a signature dictionary. Certification is
        // allowed only while this count is zero.
        int signedCount = form.Fields.Count(f => f.Type == FieldType.Signature && f.Dictionary.Get("V") is PdfDictionary);
        if (o.CertifyPermission > 0 && signedCount > 0)
            throw new PdfException("A document can only be certified by its first signature.");

        string name = o.FieldName ?? NextName(form);

        // The field and its widget. An existing empty signature field may be the target.
        var existing = form[name];
        if (existing != null && existing.Type != FieldType.Signature)
            throw new PdfException("Field '" + name + "' is not a signature field.");
        if (existing?.Dictionary.Get("V") is PdfDictionary)
            throw new PdfException("Field '" + name + "' is already signed.");

        // The rectangle comes from the options first, then from the existing widget, and otherwise
        // is all zeros. A zero rectangle gives an invisible signature because BuildAppearance is
        // then skipped.
        var rect = o.Rect ?? existing?.Widgets.FirstOrDefault()?.Rect ?? new PdfRectangle(0, 0, 0, 0);
        // An existing widget's page wins over PageIndex from the options.
        int page = existing?.Widgets.FirstOrDefault()?.PageIndex ?? o.PageIndex;
        existing ??= form.CreateField(FieldType.Signature, name, page, rect, null, null);

        var field = existing.Dictionary;
        // When the field has no separate widget, the field dictionary itself takes the widget
        // entries.
        var widget = existing.Widgets.Count > 0 ? existing.Widgets[0].Dictionary : field;
        if (o.Rect != null) { widget.Set("Rect", o.Rect.Value.ToArray()); doc.MarkDirty(widget); }
        // 4 | 128 is 132.
        widget.Set("F", 4 | 128);               // Print | Locked
        field.Set("Ff", (int)FieldFlags.ReadOnly); // ReadOnly

        // ----- the signature dictionary ----------------------------------------

        var sigObj = new PdfDictionary(doc);
        sigObj.Set(PdfName.Type, "Sig");
        sigObj.Set("Filter", "Adobe.PPKLite");
        sigObj.Set("SubFilter", "adbe.pkcs7.detached");
        string signerName = cert.GetNameInfo(X509NameType.SimpleName, false);
        sigObj.SetText("Name", signerName);
        // A local time is used by default, and PdfDate writes it with the local UTC offset.
        DateTime when = o.SigningTime ?? DateTime.Now;
        sigObj.SetText("M", PdfDate(when));
        if (!string.IsNullOrEmpty(o.Reason))   sigObj.SetText("Reason", o.Reason!);
        if (!string.IsNullOrEmpty(o.Location)) sigObj.SetText("Location", o.Location!);
        if (!string.IsNullOrEmpty(o.ContactInfo)) sigObj.SetText("ContactInfo", o.ContactInfo!);

        // ByteRange and Contents are reserved and patched after the file is written.
        sigObj.Set("ByteRange", new PdfArray(new PdfObject[]
            { new PdfNumber(0), new PdfNumber(9999999999L), new PdfNumber(9999999999L), new PdfNumber(9999999999L) }, doc));
        // A zero-filled string of ReserveBytes bytes. The search below expects it written as "<",
        // then 2 × ReserveBytes zeros, then ">".
        sigObj.Set("Contents", new PdfString(new byte[o.ReserveBytes], true));

        if (o.CertifyPermission > 0)
        {
            var tp = new PdfDictionary(doc);
            tp.Set(PdfName.Type, "TransformParams");
            tp.Set("P", o.CertifyPermission);
            tp.Set("V", "1.2");
            var sigRef = new PdfDictionary(doc);
            sigRef.Set(PdfName.Type, "SigRef");
            sigRef.Set("TransformMethod", "DocMDP");
            sigRef.Set("TransformParams", tp);
            sigRef.Set("DigestMethod", "SHA256");
            sigObj.Set("Reference", new PdfArray(new PdfObject[] { sigRef }, doc));
        }

        // Adding the dictionary as an indirect object lets the field's V and the catalog's
        // Perms/DocMDP point to the same signature.
        var sigObjRef = doc.AddObject(sigObj);
        field.Set("V", sigObjRef);
        doc.MarkDirty(field);

        if (o.CertifyPermission > 0)
        {
            // Certification lives in the catalog's Perms dictionary.
            var perms = doc.Catalog.GetDictionary("Perms") ?? new PdfDictionary(doc);
            perms.Set("DocMDP", sigObjRef);
            doc.Catalog.Set("Perms", perms);
            doc.MarkCatalogDirty();
        }
        // 3 is 1 | 2.
        form.Dictionary.Set("SigFlags", 3);     // SignaturesExist | AppendOnly
        // Falls back to marking the catalog when MarkDirty returns false for the form dictionary.
        if (!doc.MarkDirty(form.Dictionary)) doc.MarkCatalogDirty();

        // ----- appearance -------------------------------------------------------

        if (rect.Width > 1 && rect.Height > 1)
            BuildAppearance(doc, form, widget, rect, o, signerName, when);

        // ----- write, patch, split, sign ----------------------------------------

        byte[] file = PdfWriter.ToBytes(doc, new PdfSaveOptions { UseObjectStreams = false });

        // The signed bytes are the file minus the zeroed Contents string.
        byte[] hexPlaceholder = Encoding.ASCII.GetBytes("/Contents<" + new string('0', o.ReserveBytes * 2) + ">");
        // The search runs on the raw bytes, so the signature dictionary must be written
        // uncompressed, which is why object streams were turned off for this write.
        int cAt = IndexOf(file, hexPlaceholder, 0);
        if (cAt < 0) throw new PdfException("Signature placeholder not found in the written file.");
        // With ReserveBytes 8192, cStart points at "<" and cEnd = cStart + 16386, one past ">".
        // The excluded gap is therefore the brackets plus the hex digits.
        int cStart = cAt + "/Contents".Length;
        int cEnd = cStart + 1 + o.ReserveBytes * 2 + 1;

        byte[] brPlaceholder = Encoding.ASCII.GetBytes("/ByteRange[0 9999999999 9999999999 9999999999]");
        // The search first starts 4096 bytes before Contents. If nothing is found there, or the
        // match lies after Contents, it searches again from the start of the file.
        int brAt = IndexOf(file, brPlaceholder, Math.Max(0, cAt - 4096));
        if (brAt < 0 || brAt > cAt) brAt = IndexOf(file, brPlaceholder, 0);
        if (brAt < 0) throw new PdfException("ByteRange placeholder not found in the written file.");

        // The real array can be shorter than the placeholder; it is padded with spaces
        // to the same length.
        string actual = "/ByteRange[0 " + cStart + " " + cEnd + " " + (file.Length - cEnd) + "]";
        Encoding.ASCII.GetBytes(actual.PadRight(brPlaceholder.Length)).CopyTo(file, brAt);

        // The data to sign is the two ByteRange spans joined together: the bytes before "<" and
        // the bytes after ">".
        var signed = new byte[cStart + (file.Length - cEnd)];
        Buffer.BlockCopy(file, 0, signed, 0, cStart);
        Buffer.BlockCopy(file, cEnd, signed, cStart, file.Length - cEnd);

        var chain = o.Chain ?? WindowsChain(cert);
        // The signing time is passed in UTC.
        byte[] cms = CmsSignature.SignDetached(signed, cert, chain, when.ToUniversalTime(), true, o.Timestamp);
        // Each byte takes two hex digits, so up to ReserveBytes bytes fit. A shorter signature
        // leaves trailing zeros in the gap.
        if (cms.Length > o.ReserveBytes)
            throw new PdfException($"Signature ({cms.Length} bytes) exceeds the reserved space " +
                $"({o.ReserveBytes}); raise {nameof(SignOptions.ReserveBytes)}."
                + (o.Timestamp == null ? "" : " A timestamp needs several kilobytes more than a plain signature."));

        // The hex starts at cStart + 1 so it skips the "<".
        Encoding.ASCII.GetBytes(Convert.ToHexString(cms)).CopyTo(file, cStart + 1);
        return file;
    }

    /// <summary>Writes the signed file to <paramref name="path"/> via a temp file.</summary>
    public static void SignToFile(PdfDocument doc, SignOptions o, string path)
    {
        // Sign runs before anything touches the disk, so if signing fails no file is written.
        byte[] bytes = Sign(doc, o);
        string tmp = path + ".tmp";
        // The bytes go to a sibling ".tmp" file first, which then replaces the target or is moved
        // onto it.
        File.WriteAllBytes(tmp, bytes);
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// Returns the first unused name in the series Signature1, Signature2 and so on. If Signature1
    /// and Signature2 exist, the result is Signature3.
    /// </summary>
    private static string NextName(AcroForm form)
    {
        int i = 1;
        while (form[$"Signature{i}"] != null) i++;
        return $"Signature{i}";
    }

    /// <summary>
    /// Builds a chain without revocation checks and allows an unknown root. It returns every chain
    /// element except the signer itself, reloaded from its raw bytes.
    /// </summary>
    private static IEnumerable<X509Certificate2> WindowsChain(X509Certificate2 cert)
    {
        var extra = new List<X509Certificate2>();
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.Build(cert);
            foreach (var e in chain.ChainElements)
                if (e.Certificate.Thumbprint != cert.Thumbprint)
                    extra.Add(X509CertificateLoader.LoadCertificate(e.Certificate.RawData));
        }
        catch { /* a chain that cannot be built is not fatal */ }
        // If building or walking the chain throws, the certificates collected so far are returned,
        // which may be none.
        return extra;
    }

    /// <summary>
    /// Produces "D:yyyyMMddHHmmss" followed by the local offset. For example, an offset of −5:30
    /// becomes "-05'30'".
    /// </summary>
    public static string PdfDate(DateTime t)
    {
        // A UTC time is first converted to local time so that the digits match the appended
        // offset. An Unspecified time is treated as local.
        if (t.Kind == DateTimeKind.Utc) t = t.ToLocalTime();
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        char sign = off < TimeSpan.Zero ? '-' : '+';
        off = off.Duration();
        return string.Create(CultureInfo.InvariantCulture, $"D:{t:yyyyMMddHHmmss}{sign}{off.Hours:00}'{off.Minutes:00}'");
    }

    /// <summary>
    /// Searches from start and returns a position in the whole array, or −1.
    /// </summary>
    private static int IndexOf(byte[] hay, byte[] needle, int start)
    {
        int i = hay.AsSpan(Math.Max(0, start)).IndexOf(needle);
        return i < 0 ? -1 : i + Math.Max(0, start);
    }

    // ----- appearance ------------------------------------------------------------

    private static void BuildAppearance(PdfDocument doc, AcroForm form, PdfDictionary widget, PdfRectangle rect,
                                        SignOptions o, string signerName, DateTime when)
    {
        double w = rect.Width, h = rect.Height;
        var lines = new List<(string Text, bool Bold)>();

        // Custom text is split on line feeds with carriage returns removed. Only its first line is
        // bold.
        if (o.AppearanceText != null)
        {
            foreach (var line in o.AppearanceText.Replace("\r", "").Split('\n'))
                lines.Add((line, lines.Count == 0));
        }
        else
        {
            lines.Add(("Digitally signed by " + signerName, true));
            lines.Add(("Date: " + when.ToString("yyyy.MM.dd HH:mm:ss zzz"), false));
            if (!string.IsNullOrEmpty(o.Reason))   lines.Add(("Reason: " + o.Reason, false));
            if (!string.IsNullOrEmpty(o.Location)) lines.Add(("Location: " + o.Location, false));
        }

        // WinAnsi names for the two fonts, and widths from the AFM data.
        var helv = Fonts.StandardFonts.Match("Helvetica", 0)!.Value;
        var helvBold = Fonts.StandardFonts.Match("Helvetica-Bold", 0)!.Value;

        double margin = 3;
        // Each line takes 1.25 × size. With a height of 50 and 3 lines, the size is (50 − 6) /
        // 3.75 ≈ 11.7, and it is never more than 14.
        double size = Math.Min((h - 2 * margin) / (lines.Count * 1.25), 14);
        double W(string s, bool isBold)
        {
            double sum = 0;
            foreach (char ch in s)
                sum += Fonts.StandardFonts.Width(isBold ? helvBold : helv, Fonts.GlyphList.ToName(ch)) / 1000.0;
            return sum;
        }
        double widest = lines.Max(l => W(l.Text, l.Bold));
        // With a width of 200 and a widest line of 20 units, this gives 194 / 20 = 9.7, and the
        // smaller of the two fits wins.
        if (widest > 0) size = Math.Min(size, (w - 2 * margin) / widest);
        // The size never goes below 3, even if the text then overflows the box.
        size = Math.Max(size, 3);

        var sb = new StringBuilder();
        // A white fill, then a grey 0.5-wide border inset by half its width so that it stays
        // inside the BBox.
        sb.Append("q 1 1 1 rg 0 0 ").Append(F(w)).Append(' ').Append(F(h)).Append(" re f Q\n");
        sb.Append("q 0.5 0.5 0.5 RG 0.5 w 0.25 0.25 ")
          .Append(F(w - 0.5)).Append(' ').Append(F(h - 0.5)).Append(" re S Q\n");
        sb.Append("BT 0 g\n");

        // The first baseline sits one font size below the top margin.
        double y = h - margin - size;
        foreach (var (text, bold) in lines)
        {
            sb.Append('/').Append(bold ? "HeBo" : "Helv").Append(' ').Append(F(size)).Append(" Tf 1 0 0 1 ")
              .Append(F(margin)).Append(' ').Append(F(y)).Append(" Tm (");
            foreach (char ch in text)
            {
                int code = WinAnsiCode(ch);
                // Parentheses and backslashes are escaped. Codes outside 32–126 are written as
                // three-digit octal, so code 200 becomes \310.
                if (code == '(' || code == ')' || code == '\\') sb.Append('\\');
                if (code >= 32 && code <= 126) sb.Append((char)code);
                else sb.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
            }
            sb.Append(") Tj\n");
            y -= size * 1.25;
        }
        sb.Append("ET\n");

        // Latin1 writes each character as one byte, so the octal escapes and ASCII text pass
        // through unchanged.
        var appearance = new PdfStream(Encoding.Latin1.GetBytes(sb.ToString()), doc);
        appearance.Dictionary.Set(PdfName.Type, "XObject");
        appearance.Dictionary.Set(PdfName.Subtype, "Form");
        appearance.Dictionary.Set("BBox", new PdfArray(new double[] { 0, 0, w, h }));
        var res = new PdfDictionary(doc);
        var fonts = new PdfDictionary(doc);
        // "Helv" comes from the form's default resources, and "HeBo" is a new Type1 font with
        // WinAnsi encoding. Both names match the Tf operators above.
        fonts.Set("Helv", form.ResolveFont("Helv"));
        var boldFont = new PdfDictionary(doc);
        boldFont.Set(PdfName.Type, "Font"); boldFont.Set(PdfName.Subtype, "Type1");
        boldFont.Set("BaseFont", "Helvetica-Bold"); boldFont.Set("Encoding", "WinAnsiEncoding");
        fonts.Set("HeBo", doc.AddObject(boldFont));
        res.Set("Font", fonts);
        appearance.Dictionary.Set(PdfName.Resources, res);
        var ap = new PdfDictionary(doc);
        ap.Set("N", doc.AddObject(appearance));
        widget.Set("AP", ap);
        widget.Remove("MK");
        doc.MarkDirty(widget);
    }

    /// <summary>
    /// ASCII characters pass through unchanged. Other characters are looked up in the WinAnsi table
    /// at codes 128–255 by glyph Unicode, and anything unmapped becomes "?".
    /// </summary>
    private static int WinAnsiCode(char ch)
    {
        if (ch < 128) return ch;
        for (int i = 128; i < 256; i++)
        {
            string? n = Fonts.Encodings.WinAnsi[i];
            if (n != null && Fonts.GlyphList.ToUnicode(n) == ch) return i;
        }
        return '?';
    }

    private static string F(double v) => PdfNumber.FormatReal(v);
}
