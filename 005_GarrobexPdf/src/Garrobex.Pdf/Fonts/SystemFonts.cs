/*
 * Builds a process-wide list of installed font faces by reading the headers of font files in the
 * OS font folders, and matches PDF font names and hints against that list. The first read of
 * Entries runs Scan once under Lock. Scan walks FontDirectories and hands each file to ReadNames,
 * which takes family and style names from the name table and style bits from the OS/2 table. Find
 * and FindCjk query the list and rank style variants with PickStyle. Load turns a chosen entry
 * into a parsed TrueTypeFont and caches the result, failures included, by path and face index.
 */
namespace Garrobex.Pdf.Fonts;

/// <summary>
/// Discovers installed system fonts by reading the name table of each TTF in
/// the OS font directories, so a PDF's fonts can be resolved to installed
/// faces.
/// </summary>
public static class SystemFonts
{
    /// <summary>
    /// One face of one file; TtcIndex is the face's position in a collection and 0 for a
    /// single-face file, which Load uses to pick the parsing route.
    /// </summary>
    public sealed record Entry(string Path, string Family, string SubFamily,
        string FullName, string PostScriptName, bool Bold, bool Italic,
        int TtcIndex);

    /// <summary>
    /// Guards both the lazily built entry list and the parse cache, so scanning and parsing run one
    /// at a time.
    /// </summary>
    private static readonly object Lock = new();
    private static List<Entry>? _entries;
    /// <summary>
    /// Null values are stored too, so a file that failed to parse is not read again.
    /// </summary>
    private static readonly Dictionary<string, TrueTypeFont?> ParsedCache =
        new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<Entry> Entries
    {
        get
        {
            // The first caller pays for the full directory scan; later callers get the same list
            // instance.
            lock (Lock) return _entries ??= Scan();
        }
    }

    /// <summary>
    /// Yields the system font folder and the per-user font folder, skipping either one when it is
    /// missing.
    /// </summary>
    private static IEnumerable<string> FontDirectories()
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrEmpty(fonts) && Directory.Exists(fonts)) yield return fonts;
        var local = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        if (Directory.Exists(local)) yield return local;
    }

    private static List<Entry> Scan()
    {
        var list = new List<Entry>();
        foreach (var dir in FontDirectories())
        {
            IEnumerable<string> files;
            try
            {
                // A folder that cannot be listed is skipped as a whole rather than aborting the
                // scan.
                files = Directory.EnumerateFiles(dir)
                    .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase));
            }
            catch { continue; }
            foreach (var file in files)
            {
                // ReadNames is a lazy iterator, so its parsing runs inside this try; a malformed
                // file is dropped without stopping the scan.
                try { list.AddRange(ReadNames(file)); } catch { /* unreadable font */ }
            }
        }
        return list;
    }

    /// <summary>Reads the name table (and OS/2 style flags) of a TTF/OTF/TTC
    /// file, returning one entry per face.</summary>
    private static IEnumerable<Entry> ReadNames(string path)
    {
        using var fs = File.OpenRead(path);
        // Returns an empty array instead of throwing when the requested range falls outside the
        // file, so every later length check doubles as a bounds check.
        static byte[] Read(long at, int length, FileStream fs)
        {
            if (at < 0 || length <= 0 || at + length > fs.Length) return [];
            var b = new byte[length];
            fs.Seek(at, SeekOrigin.Begin);
            fs.ReadExactly(b, 0, length);
            return b;
        }
        var fileHeader = Read(0, 12, fs);
        if (fileHeader.Length < 12) yield break;
        var offsets = new List<int>();
        // A collection header lists face offsets from byte 12, with the face count at byte 8
        // capped at 64. Any other file is treated as a single face at offset 0.
        if (U32(fileHeader, 0) == 0x74746366)
        {
            int num = Math.Min(U32(fileHeader, 8), 64);
            var dir = Read(12, num * 4, fs);
            for (int i = 0; i < num && (i + 1) * 4 <= dir.Length; i++)
                offsets.Add(U32(dir, i * 4));
        }
        else offsets.Add(0);

        for (var face = 0; face < offsets.Count; face++)
        {
            int o = offsets[face];
            var offsetTable = Read(o, 12, fs);
            if (offsetTable.Length < 12) continue;
            // The offset table holds the table count at byte 4, capped at 64. It is followed by
            // 16-byte records of tag, checksum, offset at +8 and length at +12.
            int n = Math.Min(U16(offsetTable, 4), 64);
            var tables = Read(o + 12, n * 16, fs);
            int nameOffset = -1, nameLength = 0, os2Offset = -1;
            // The loop also stops at the bytes actually read, so a truncated directory yields
            // fewer records instead of an exception.
            for (int t = 0; t < n && (t + 1) * 16 <= tables.Length; t++)
            {
                int e = t * 16;
                var tag = System.Text.Encoding.ASCII.GetString(tables, e, 4);
                if (tag == "name") { nameOffset = U32(tables, e + 8); nameLength = U32(tables, e + 12); }
                if (tag == "OS/2") os2Offset = U32(tables, e + 8);
            }
            // A name table of 6 bytes or less cannot hold even its header, so the face is skipped.
            if (nameOffset < 0 || nameLength <= 6) continue;
            // Reads are capped at 1 MiB. If the table runs past the file end, Read returns empty
            // and the next check skips the face.
            var nt = Read(nameOffset, Math.Min(nameLength, 1 << 20), fs);
            if (nt.Length < 6) continue;
            // 78 bytes covers usWeightClass at +4 and fsSelection at +62. Only 64 bytes are
            // required later.
            var os2 = os2Offset >= 0 ? Read(os2Offset, 78, fs) : [];

            // The name table header holds the record count at +2 and the string storage base at
            // +4. Each 12-byte record starts at byte 6.
            int count = U16(nt, 2), stringBase = U16(nt, 4);
            string fam = "", sub = "", full = "", ps = "", typo = "", prefFam = "", prefSub = "";
            for (int i = 0; i < count && i < 400; i++)
            {
                int rec = 6 + i * 12;
                int platform = U16(nt, rec), encoding = U16(nt, rec + 2),
                    language = U16(nt, rec + 4), nameId = U16(nt, rec + 6),
                    length = U16(nt, rec + 8), offset = U16(nt, rec + 10);
                int pos = stringBase + offset;
                // U16 returns 0 past the end of the buffer, so records beyond the bytes read come
                // out with length 0 and are skipped here along with empty strings.
                if (pos + length > nt.Length || length == 0) continue;
                string text;
                if (platform == 3 || platform == 0)
                {
                    // Unicode-platform records are taken in any language. Windows records are
                    // taken only for the two accepted language ids, and everything else is
                    // dropped.
                    if (platform == 3 && language != 0x0409 && language != 0) continue;
                    text = System.Text.Encoding.BigEndianUnicode.GetString(nt, pos, length);
                }
                else if (platform == 1 && encoding == 0 && language == 0)
                    text = System.Text.Encoding.Latin1.GetString(nt, pos, length);
                else continue;
                // Family (1), sub-family (2), full name (4) and PostScript
                // name (6) keep their first value unless a Windows-platform
                // record overrides it; typographic family/subfamily (16/17)
                // are preferred when present.
                switch (nameId)
                {
                    case 1: if (fam.Length == 0 || platform == 3) fam = text; break;
                    case 2: if (sub.Length == 0 || platform == 3) sub = text; break;
                    case 4: if (full.Length == 0 || platform == 3) full = text; break;
                    case 6: if (ps.Length == 0 || platform == 3) ps = text; break;
                    case 16: prefFam = text; break;
                    case 17: prefSub = text; break;
                }
            }
            // The last typographic family or subfamily seen replaces the legacy values. For
            // example, legacy family "Foo Light" and subfamily "Regular" become "Foo" and "Light"
            // when IDs 16 and 17 are present.
            if (prefFam.Length > 0) fam = prefFam;
            if (prefSub.Length > 0) sub = prefSub;
            if (fam.Length == 0) continue;

            bool bold = false, italic = false;
            // Style flags are used only when the OS/2 table was read far enough to include
            // fsSelection; otherwise only the subfamily words below decide.
            if (os2.Length >= 64)
            {
                int weight = U16(os2, 4), fs7 = U16(os2, 62);
                // fsSelection bit 5 = BOLD, bit 0 = ITALIC; usWeightClass 600+.
                bold = (fs7 & 0x20) != 0 || weight >= 600;
                italic = (fs7 & 0x01) != 0;
            }
            // Subfamily words can only add bold or italic, never clear a flag. For example, "Heavy
            // Oblique" sets both flags even when OS/2 sets neither.
            var lowSub = sub.ToLowerInvariant();
            bold |= lowSub.Contains("bold") || lowSub.Contains("black") || lowSub.Contains("heavy");
            italic |= lowSub.Contains("italic") || lowSub.Contains("oblique");

            // The face loop index is recorded, so Load can later rebuild this face from a
            // collection.
            yield return new Entry(path, fam, sub, full, ps, bold, italic, face);
        }
    }

    /// <summary>
    /// Big-endian readers that return 0 for positions past the end. A truncated buffer yields zeros
    /// instead of throwing, and callers rely on this.
    /// </summary>
    internal static int U16(byte[] b, int p) => p + 1 < b.Length ? (b[p] << 8) | b[p + 1] : 0;
    internal static int U32(byte[] b, int p) => (U16(b, p) << 16) | U16(b, p + 2);

    /// <summary>Parses the chosen face of an entry.</summary>
    public static TrueTypeFont? Load(Entry entry)
    {
        // Faces of one collection share a path, so the face index is part of the key.
        var key = entry.Path + "#" + entry.TtcIndex;
        lock (Lock)
        {
            if (ParsedCache.TryGetValue(key, out var cached)) return cached;
            TrueTypeFont? font = null;
            try
            {
                var data = File.ReadAllBytes(entry.Path);
                // Face 0 goes straight to TrueTypeFont.Parse on the whole file. Later collection
                // faces need a rebuilt single-face image.
                if (entry.TtcIndex > 0)
                    font = ParseTtcFace(data, entry.TtcIndex);
                else
                    font = TrueTypeFont.Parse(data);
            }
            catch { font = null; }
            // Stored before returning so that both successes and failures are remembered for the
            // key.
            ParsedCache[key] = font;
            return font;
        }
    }

    /// <summary>Parses one face out of a TrueType Collection by rebuilding a
    /// synthetic single-face file with offset-adjusted table pointers.</summary>
    private static TrueTypeFont? ParseTtcFace(byte[] data, int index)
    {
        // This local reader has no bounds checks, unlike the class-level U32, so data that is too
        // short throws. Load catches that throw.
        static int U32(byte[] b, int p) => (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
        if (U32(data, 0) != 0x74746366) return TrueTypeFont.Parse(data);
        int num = U32(data, 8);
        // Returns null for an index past the collection's face count.
        if (index >= num) return null;
        int o = U32(data, 12 + index * 4);
        // n is the face's table count, read from byte 4 of its offset table.
        int n = (data[o + 4] << 8) | data[o + 5];
        // Build a standalone font: header (12) + n * 16 records, with all the
        // table data blocks appended after the directory.
        var header = new byte[12 + n * 16];
        // The face's offset table and table records are copied unchanged to the front of the new
        // image.
        Array.Copy(data, o, header, 0, header.Length);
        // The whole collection follows the copied directory, so each table sits header.Length
        // bytes further from the start than before.
        var synth = new byte[header.Length + data.Length];
        Array.Copy(header, synth, header.Length);
        Array.Copy(data, 0, synth, header.Length, data.Length);
        // Each record's offset field must now point past the directory rebase.
        for (int t = 0; t < n; t++)
        {
            int rec = 12 + t * 16;
            // Collection table offsets count from the collection start, so adding header.Length
            // aims them at the same bytes in the new image. For example, with n = 10 the directory
            // is 172 bytes, and an offset of 5000 becomes 5172.
            int tableOffset = U32(synth, rec + 8) + header.Length;
            synth[rec + 8] = (byte)(tableOffset >> 24);
            synth[rec + 9] = (byte)(tableOffset >> 16);
            synth[rec + 10] = (byte)(tableOffset >> 8);
            synth[rec + 11] = (byte)tableOffset;
        }
        return TrueTypeFont.Parse(synth);
    }

    /// <summary>Preferred system families per CID registry, keyed by CMap
    /// ordering ("Japan1"…). Serif requests prefer the Mincho/Ming list,
    /// sans-serif requests the Gothic list.</summary>
    private static readonly Dictionary<string, (string[] Gothic, string[] Mincho)> CjkFamilies =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Japan1"] = (new[] { "Yu Gothic", "Meiryo", "MS Gothic", "MS UI Gothic" },
                          new[] { "Yu Mincho", "MS Mincho", "MS PMincho" }),
            ["GB1"]    = (new[] { "Microsoft YaHei", "SimHei", "DengXian" },
                          new[] { "SimSun", "NSimSun", "FangSong", "KaiTi" }),
            ["CNS1"]   = (new[] { "Microsoft JhengHei", "DFKai-SB" },
                          new[] { "PMingLiU", "MingLiU", "MingLiU_HKSCS" }),
            ["Korea1"] = (new[] { "Malgun Gothic", "Gulim", "Dotum" },
                          new[] { "Batang", "BatangChe", "Gungsuh" }),
        };

    /// <summary>Picks the nearest installed face for a CJK Ordering +
    /// serif/sans hint + bold/italic. Null when no candidate is installed.</summary>
    public static Entry? FindCjk(string ordering, bool serif, bool bold, bool italic)
    {
        // An ordering that Normalise cannot map to a known registry returns null right away,
        // before either search loop.
        if (!CjkFamilies.TryGetValue(Normalise(ordering), out var fams)) return null;
        // Walk the preferred chain first, then every other registry's families.
        foreach (var family in serif ? Enumerable.Concat(fams.Mincho, fams.Gothic)
                                     : Enumerable.Concat(fams.Gothic, fams.Mincho))
        {
            var candidates = Entries.Where(e =>
                e.Family.Equals(family, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count > 0) return PickStyle(candidates, bold, italic);
        }
        // The preferred registry's own families are tried again here, which finds nothing new; the
        // other registries then supply a face of the wrong script rather than none.
        foreach (var any in CjkFamilies.Values)
            foreach (var family in Enumerable.Concat(any.Gothic, any.Mincho))
            {
                var candidates = Entries.Where(e =>
                    e.Family.Equals(family, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count > 0) return PickStyle(candidates, bold, italic);
            }
        return null;
    }

    /// <summary>
    /// Accepts either the bare ordering or a registry-prefixed one. For example, "Adobe-Japan1"
    /// becomes "Japan1" and "KR" becomes "Korea1".
    /// </summary>
    private static string Normalise(string ordering)
    {
        var o = ordering.Trim();
        if (o.StartsWith("Adobe-", StringComparison.OrdinalIgnoreCase)) o = o[6..];
        return o.Equals("KR", StringComparison.OrdinalIgnoreCase) ? "Korea1" : o;
    }

    /// <summary>Well-known CJK font names → (Ordering, serif), for PDFs that
    /// name the font but declare no Ordering.</summary>
    private static readonly Dictionary<string, (string Ordering, bool Serif)> KnownCjkFonts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["MS-Mincho"] = ("Japan1", true), ["MS-PMincho"] = ("Japan1", true),
            ["MS-Gothic"] = ("Japan1", false), ["MS-PGothic"] = ("Japan1", false),
            ["MS-UIGothic"] = ("Japan1", false),
            ["HeiseiMin-W3"] = ("Japan1", true), ["HeiseiKakuGo-W5"] = ("Japan1", false),
            ["Ryumin-Light"] = ("Japan1", true), ["GothicBBB-Medium"] = ("Japan1", false),
            ["KozMinPro-Regular"] = ("Japan1", true), ["KozGoPro-Medium"] = ("Japan1", false),
            ["KozMinProVI-Regular"] = ("Japan1", true), ["KozGoProVI-Medium"] = ("Japan1", false),
            ["STSong-Light"] = ("GB1", true), ["STSongStd-Light"] = ("GB1", true),
            ["STHeiti"] = ("GB1", false), ["STHeitiSC-Light"] = ("GB1", false),
            ["AdobeSongStd-Light"] = ("GB1", true), ["AdobeHeitiStd-Regular"] = ("GB1", false),
            ["SimSun"] = ("GB1", true), ["SimHei"] = ("GB1", false), ["NSimSun"] = ("GB1", true),
            ["MSung-Light"] = ("CNS1", true), ["MSungStd-Light"] = ("CNS1", true),
            ["MHei-Medium"] = ("CNS1", false), ["AdobeMingStd-Light"] = ("CNS1", true),
            ["MingLiU"] = ("CNS1", true), ["PMingLiU"] = ("CNS1", true),
            ["HYSMyeongJo-Medium"] = ("Korea1", true), ["HYSMyeongJoStd-Medium"] = ("Korea1", true),
            ["HYGoThic-Medium"] = ("Korea1", false), ["HYRGoThic-Medium"] = ("Korea1", false),
            ["AdobeMyungjoStd-Medium"] = ("Korea1", true), ["AdobeGothicStd-Bold"] = ("Korea1", false),
            ["Batang"] = ("Korea1", true), ["BatangChe"] = ("Korea1", true),
            ["Gulim"] = ("Korea1", false), ["Dotum"] = ("Korea1", false),
        };

    /// <summary>If BaseFont names a known CJK font, its CID Ordering and
    /// serif-ness.</summary>
    public static (string Ordering, bool Serif)? CjkFontNamed(string? baseFont)
    {
        // Table keys are bare names, so the subset prefix is removed before lookup.
        if (string.IsNullOrEmpty(baseFont)) return null;
        var name = StandardFonts.StripSubsetPrefix(baseFont);
        if (KnownCjkFonts.TryGetValue(name, out var hit)) return hit;
        // Style suffixes ("MS-Gothic,Bold") may follow the name; retry on the
        // part before the comma.
        var comma = name.IndexOf(',');
        // For example, "MS-Gothic,Bold" misses the table, then "MS-Gothic" hits and gives
        // ("Japan1", false). A comma at position 0 is not retried.
        if (comma > 0 && KnownCjkFonts.TryGetValue(name[..comma], out hit)) return hit;
        return null;
    }

    /// <summary>Matches a PDF font's declared name and hints to an installed
    /// file: PostScript name first, then the base family out of the PDF name
    /// + bold/italic hints, then a generic serif/sans/mono fallback.</summary>
    public static Entry? Find(string baseFont, int flags = 0,
        bool serifHint = false, string? cjkOrdering = null)
    {
        var all = Entries;
        if (all.Count == 0) return null;
        var name = StandardFonts.StripSubsetPrefix(baseFont ?? "");
        var low = name.ToLowerInvariant();
        // These hints feed only the name and generic paths. The CJK path below uses its own
        // narrower bold and italic tests.
        bool wantBold = low.Contains("bold") || low.Contains("black")
                     || low.Contains("heavy") || low.Contains("semibold")
                     || (flags & (int)FontFlags.ForceBold) != 0;
        bool wantItalic = low.Contains("italic") || low.Contains("oblique")
                     || (flags & (int)FontFlags.Italic) != 0;

        // CJK shape first, and it ranks above name matching: the registry
        // table wins whenever the descriptor declares Ordering or the name
        // declares a known CJK face.
        var cjk = CjkFontNamed(name);
        if (cjkOrdering != null || cjk != null)
        {
            // A known font name decides serif-ness; otherwise the caller's hint or the Serif flag
            // decides. In this branch cjk is non-null whenever cjkOrdering is null.
            bool cjkSerif = cjk?.Serif ?? (serifHint || (flags & (int)FontFlags.Serif) != 0);
            bool bold = low.Contains("bold") || (flags & (int)FontFlags.ForceBold) != 0;
            bool italic = low.Contains("italic") || low.Contains("oblique");
            // When no CJK candidate is installed, control falls through to ordinary name matching.
            var cjkHit = FindCjk(cjkOrdering ?? cjk!.Value.Ordering, cjkSerif, bold, italic);
            if (cjkHit != null) return cjkHit;
        }

        // 1. Exact PostScript / full name match.
        var exact = all.FirstOrDefault(e => e.PostScriptName.Equals(name, StringComparison.OrdinalIgnoreCase))
                 ?? all.FirstOrDefault(e => e.FullName.Replace(" ", "")
                        .Equals(name.Replace("-", "").Replace(",", ""), StringComparison.OrdinalIgnoreCase));
        // PostScript names are compared as given. Full names are compared with spaces removed on
        // the face side and dashes and commas removed on the PDF side, so "Arial,Bold" matches a
        // full name of "Arial Bold".
        if (exact != null) return exact;

        // 2. Family match — the PDF name before first "-" or ",", camel split.
        var family = name;
        // For example, "DejaVuSans-Bold" cuts at index 10 to "DejaVuSans", which SplitCamel turns
        // into "DejaVu Sans". The comparison ignores spaces on both sides.
        int dash = name.IndexOfAny(['-', ',']);
        if (dash > 0) family = name[..dash];
        family = SplitCamel(family);
        var candidates = all.Where(e => e.Family.Replace(" ", "")
            .Equals(family.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)).ToList();
        // Aliases are consulted only when the family itself matched nothing installed.
        if (candidates.Count == 0)
        {
            // Classic Base-14 families map to a common installed face.
            var alias = family.ToLowerInvariant().Replace(" ", "") switch
            {
                "helvetica" or "helveticaneue" or "arialmt" or "arialnarrow" => "Arial",
                "times" or "timesnewromanpsmt" or "timesnewromanps" => "Times New Roman",
                "courier" or "couriernewpsmt" => "Courier New",
                "symbol" or "symbolmt" => "Symbol",
                "dingbats" or "zapfdingbats" => "Segoe UI Symbol",
                "wingdings" => "Wingdings",
                _ => null
            };
            if (alias != null)
                candidates = all.Where(e => e.Family.Equals(alias, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Reaching here with candidates means an alias or family matched, so the generic fallback
        // is never reached for a known family.
        if (candidates.Count > 0) return PickStyle(candidates, wantBold, wantItalic);

        // 3. Generic fallback by descriptor flags.
        bool mono = (flags & (int)FontFlags.FixedPitch) != 0 || low.Contains("mono") || low.Contains("courier") || low.Contains("consol");
        bool serif = serifHint || (flags & (int)FontFlags.Serif) != 0 || low.Contains("times") || low.Contains("georgia")
                  || low.Contains("garamond") || low.Contains("cambria") || low.Contains("book")
                  || low.Contains("roman") || low.Contains("palatino");
        var generic = mono ? "Courier New" : serif ? "Times New Roman" : "Arial";
        var gen = all.Where(e => e.Family.Equals(generic, StringComparison.OrdinalIgnoreCase)).ToList();
        if (gen.Count == 0) gen = all.Where(e => e.Family.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase)).ToList();
        // all is non-empty, as checked at the top, so gen holds at least one entry and PickStyle's
        // First cannot throw.
        if (gen.Count == 0) gen = all.Take(1).ToList();
        return PickStyle(gen, wantBold, wantItalic);
    }

    /// <summary>
    /// A bold mismatch costs 2 and an italic mismatch costs 1, so weight matters more than slant.
    /// For example, asking for bold upright ranks Bold at 0, Bold Italic at 1 and Regular at 2.
    /// Ties go to the shorter subfamily name.
    /// </summary>
    private static Entry PickStyle(List<Entry> candidates, bool bold, bool italic) =>
        candidates.OrderBy(e => (e.Bold != bold ? 2 : 0) + (e.Italic != italic ? 1 : 0))
                  .ThenBy(e => e.SubFamily.Length).First();

    /// <summary>"DejaVuSans" → "DejaVu Sans", "Verdana" stays put.</summary>
    private static string SplitCamel(string s)
    {
        // A name that already contains spaces is returned unchanged.
        if (s.Contains(' ')) return s;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // A space is inserted only at a lower-to-upper boundary, so runs of capitals stay
            // together. "TimesNewRoman" becomes "Times New Roman", and "ABCFont" becomes
            // "ABCFont".
            if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
