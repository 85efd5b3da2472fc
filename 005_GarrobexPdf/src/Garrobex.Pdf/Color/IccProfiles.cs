/*
 * Builds a minimal ICC version 2 RGB display profile as a byte array, with a white point, red,
 * green and blue primaries and a 2.2 gamma curve for each channel. Srgb first lays out the tag
 * data to learn every offset and the total size, then fills a zero-initialized array in three
 * passes: the 128-byte header, the tag table, then each tag's data. All integers are written
 * big-endian by the small Write helpers. The header stamps the current UTC time, so two calls can
 * return different bytes.
 */
using System.IO;
using System.Text;

namespace Garrobex.Pdf.Color;

/// <summary>Minimal ICC v2 RGB profiles generated at runtime.</summary>
public static class IccProfiles
{
    /// <summary>A small valid sRGB v2 matrix/TRC profile.</summary>
    public static byte[] Srgb()
    {
        var tags = new List<(string Signature, byte[] Data)>
        {
            ("desc", TextDescription("sRGB IEC61966-2.1")),
            ("cprt", TextType("Public domain")),
            ("wtpt", Xyz(0.9642, 1.0, 0.8249)),
            ("rXYZ", Xyz(0.4360747, 0.2225045, 0.0139322)),
            ("gXYZ", Xyz(0.3850649, 0.7168786, 0.0971045)),
            ("bXYZ", Xyz(0.1430804, 0.0606169, 0.7141733)),
            ("rTRC", Curve(2.2)),
            ("gTRC", Curve(2.2)),
            ("bTRC", Curve(2.2))
        };
        // The tag table is a 4-byte count plus 12 bytes per entry, so nine tags give 112 bytes and
        // the first tag's data starts at offset 240.
        var tagTable = 4 + tags.Count * 12;
        var offset = 128 + tagTable;
        var offsets = new List<(int Offset, int Length)>();
        foreach (var (_, data) in tags)
        {
            offsets.Add((offset, data.Length));
            // Each tag starts on a 4-byte boundary; the gap bytes stay zero because the array is
            // never written there.
            offset += Aligned(data.Length);
        }
        var profileSize = offset;
        var profile = new byte[profileSize];
        using (var header = new MemoryStream())
        {
            WriteUInt(header, (uint)profileSize);
            WriteSignature(header, "VOIH");
            WriteUInt(header, 0x0210_0000);
            WriteSignature(header, "mntr");
            WriteSignature(header, "RGB ");
            WriteSignature(header, "XYZ ");
            var now = DateTime.UtcNow;
            // The creation date is six big-endian 16-bit fields.
            foreach (var part in new[] { now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second })
                WriteUShort(header, (ushort)part);
            WriteSignature(header, "acsp");
            WriteSignature(header, "MSFT");
            // These six zero words fill 24 bytes of the header, which leaves the illuminant at the
            // offset the ICC header layout expects.
            WriteUInt(header, 0);
            WriteUInt(header, 0);
            WriteUInt(header, 0);
            WriteUInt(header, 0);
            WriteUInt(header, 0);
            WriteUInt(header, 0);
            WriteFixed(header, 0.9642);
            WriteFixed(header, 1.0);
            WriteFixed(header, 0.8249);
            WriteSignature(header, "VOIH");
            // The 44 zero bytes pad the header to exactly 128 bytes; the copy below is clamped to
            // 128 so a longer header could not spill into the tag table.
            header.Write(new byte[44]);
            var headerBytes = header.ToArray();
            Array.Copy(headerBytes, profile, Math.Min(128, headerBytes.Length));
        }
        using (var table = new MemoryStream())
        {
            // Each entry is a signature, an absolute offset from the profile start and the
            // unpadded data length.
            WriteUInt(table, (uint)tags.Count);
            for (var i = 0; i < tags.Count; i++)
            {
                WriteSignature(table, tags[i].Signature);
                WriteUInt(table, (uint)offsets[i].Offset);
                WriteUInt(table, (uint)offsets[i].Length);
            }
            Array.Copy(table.ToArray(), 0, profile, 128, tagTable);
        }
        for (var i = 0; i < tags.Count; i++)
            Array.Copy(tags[i].Data, 0, profile, offsets[i].Offset, tags[i].Data.Length);
        return profile;
    }

    /// <summary>
    /// Rounds up to a multiple of four, for example 13 becomes 16 and 16 stays 16.
    /// </summary>
    private static int Aligned(int length) => (length + 3) & ~3;

    private static byte[] Xyz(double x, double y, double z)
    {
        var data = new MemoryStream();
        WriteSignature(data, "XYZ ");
        WriteUInt(data, 0);
        WriteFixed(data, x);
        WriteFixed(data, y);
        WriteFixed(data, z);
        return data.ToArray();
    }

    private static byte[] Curve(double gamma)
    {
        var data = new MemoryStream();
        WriteSignature(data, "curv");
        WriteUInt(data, 0);
        WriteUInt(data, 1);
        // A count of 1 makes this a single gamma value in 8.8 fixed point, so 2.2 times 256 rounds
        // 563.2 down to 563.
        WriteUShort(data, (ushort)Math.Round(gamma * 256));
        return data.ToArray();
    }

    /// <summary>
    /// Writes the ASCII part with its terminating zero counted, then zero Unicode language and
    /// count, a zero script code and count, and a 67-byte empty script buffer.
    /// </summary>
    private static byte[] TextDescription(string text)
    {
        var ascii = Encoding.ASCII.GetBytes(text + "\0");
        var result = new MemoryStream();
        WriteSignature(result, "desc");
        WriteUInt(result, 0);
        WriteUInt(result, (uint)ascii.Length);
        result.Write(ascii);
        WriteUInt(result, 0);
        WriteUInt(result, 0);
        WriteUShort(result, 0);
        result.WriteByte(0);
        result.Write(new byte[67]);
        return result.ToArray();
    }

    private static byte[] TextType(string text)
    {
        var result = new MemoryStream();
        WriteSignature(result, "text");
        WriteUInt(result, 0);
        result.Write(Encoding.ASCII.GetBytes(text + "\0"));
        return result.ToArray();
    }

    private static void WriteSignature(Stream s, string signature)
    {
        // Signatures are padded with spaces or cut to exactly four bytes.
        var bytes = Encoding.ASCII.GetBytes(signature.PadRight(4).Substring(0, 4));
        s.Write(bytes, 0, 4);
    }

    private static void WriteUInt(Stream s, uint value)
    {
        s.WriteByte((byte)(value >> 24));
        s.WriteByte((byte)(value >> 16));
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)value);
    }

    private static void WriteUShort(Stream s, ushort value)
    {
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)value);
    }

    /// <summary>
    /// Writes signed 15.16 fixed point, so 1.0 becomes 65536; casting through int keeps negative
    /// values in two's complement.
    /// </summary>
    private static void WriteFixed(Stream s, double value) => WriteUInt(s, (uint)(int)Math.Round(value * 65536));
}
