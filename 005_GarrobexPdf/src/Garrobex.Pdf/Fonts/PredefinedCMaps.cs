using System.Text;

namespace Garrobex.Pdf.Fonts;

/// <summary>
/// Synthesis of the Predefined CMaps (ISO 32000-1 Table 118).
/// </summary>
/// <remarks>
/// Rather than vendoring Adobe's CMap tables, the Shift-JIS / GBK / Big5 families are derived
/// programmatically: the bytes of a two-byte CJK encoding ARE the CMap's codespace, and decoding
/// each code point with the codec gives the Unicode. The result is the same kind of
/// byte-to-Unicode mapping as a ToUnicode CMap.
/// </remarks>
internal static class PredefinedCMaps
{
    private static readonly Dictionary<string, CMap> Cache = new(StringComparer.Ordinal);
    private static bool _providerRegistered;

    /// <summary>The CMap for <paramref name="name"/>, or <c>null</c> when unhandled.</summary>
    public static CMap? Build(string name)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(name, out var cached))
            {
                return cached;
            }

            CMap? built = null;
            try
            {
                built = Make(name);
            }
            catch
            {
                // A synthesis failure must not take the document down with it; treat the name as
                // unknown and let the caller fall back.
            }

            Cache[name] = built!;
            return built;
        }
    }

    /// <summary>
    /// The ROS the named CMap belongs to, so a CharSet slot can be matched against it.
    /// </summary>
    public static string? OrderingOf(string name)
    {
        var root = Root(name);
        return Family(root) switch
        {
            932 or 51932 => "Japan1",
            936 => "GB1",
            950 or 20000 => "CNS1",
            949 => "Korea1",
            _ => root.StartsWith("UniJIS", StringComparison.Ordinal) ? "Japan1"
                : root.StartsWith("UniGB", StringComparison.Ordinal) ? "GB1"
                : root.StartsWith("UniCNS", StringComparison.Ordinal)
                || root.StartsWith("UniHKSCS", StringComparison.Ordinal) ? "CNS1"
                : root.StartsWith("UniKS", StringComparison.Ordinal) ? "Korea1"
                : null,
        };
    }

    // ---------------------------------------------------------------- names --

    private static string Root(string name)
    {
        var root = name;
        if (root.EndsWith("-H", StringComparison.Ordinal) || root.EndsWith("-V", StringComparison.Ordinal))
        {
            root = root[..^2];
        }

        // Strip a remaining -HW suffix as well.
        if (root.EndsWith("-HW", StringComparison.Ordinal))
        {
            root = root[..^3];
        }

        return root;
    }

    /// <summary>
    /// The CJK encoding family a CMap name resolves to, as a Windows code page (932, 936, 949,
    /// 950, 20000 or 51932), or <c>0</c> for the Unicode-based maps handled separately, or <c>-1</c> when
    /// the name isn't one this synthesises.
    /// </summary>
    private static int Family(string root)
    {
        if (root.Contains("UCS2", StringComparison.Ordinal)
            || root.Contains("UTF16", StringComparison.Ordinal)
            || root.Contains("UTF8", StringComparison.Ordinal)
            || root.Contains("UTF32", StringComparison.Ordinal))
        {
            return 0;
        }

        if (root.Contains("RKSJ", StringComparison.Ordinal))
        {
            return 932;
        }

        if (root == "EUC" || root == "Ext" || root == "Add" || root == "NWP"
            || root == "83pv" || root == "90pv")
        {
            return 51932;
        }

        if (root.StartsWith("GB", StringComparison.Ordinal))
        {
            return 936;
        }

        // CNS 11643: EUC-TW, or the 7-bit planes 1 and 2.
        if (root.StartsWith("CNS", StringComparison.Ordinal))
        {
            return 20000;
        }

        if (root.Contains("B5", StringComparison.Ordinal)
            || root.StartsWith("HKscs", StringComparison.Ordinal))
        {
            return 950;
        }

        if (root.StartsWith("KSC", StringComparison.Ordinal) || root.StartsWith("UHC", StringComparison.Ordinal))
        {
            return 949;
        }

        return -1;
    }

    // -------------------------------------------------------------- building --

    private static CMap? Make(string name)
    {
        var vertical = name.EndsWith("-V", StringComparison.Ordinal);
        var root = Root(name);

        if (root.Contains("UTF8", StringComparison.Ordinal))
        {
            return CMap.Utf8Based(name, vertical);
        }

        if (root.Contains("UCS2", StringComparison.Ordinal)
            || root.Contains("UTF16", StringComparison.Ordinal)
            || root.Contains("UTF32", StringComparison.Ordinal))
        {
            return CMap.Utf16Based(name, vertical);
        }

        var family = Family(root);
        if (family <= 0)
        {
            return null;
        }

        if (root == "Add" || root == "Ext" || root == "NWP")
        {
            var euc = Encoding(51932);
            return euc == null ? null : SevenBitJis(name, vertical, euc, 0x80);
        }

        if (root == "CNS1" || root == "CNS2")
        {
            // Code page 20000 writes plane 1 with both high bits set and plane 2 with the lead's only.
            var cns = Encoding(20000);
            return cns == null ? null : SevenBitJis(name, vertical, cns, root == "CNS1" ? 0x80 : 0);
        }

        var encoding = Encoding(family) ?? Encoding(932);
        return encoding == null ? null : FromCodePage(name, vertical, encoding);
    }

    private static Encoding? Encoding(int codePage)
    {
        if (!_providerRegistered)
        {
            try
            {
                System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch
            {
                // Already registered by someone else, or unavailable — GetEncoding will say.
            }

            _providerRegistered = true;
        }

        try
        {
            return System.Text.Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
        }
        catch
        {
            // The platform has no such code page (the CodePages provider isn't available here).
            return null;
        }
    }

    /// <summary>Decodes the code space of a two-byte CJK encoding into byte-to-Unicode mappings.</summary>
    private static CMap FromCodePage(string name, bool vertical, Encoding encoding)
    {
        var map = CMap.Empty(name, vertical);

        var singles = new List<int>();
        var doubles = new List<int>();

        var single = new byte[1];
        var lead = new byte[2];

        for (var b = 0; b < 256; b++)
        {
            single[0] = (byte)b;
            if (Try(encoding, single) is { } oneByte)
            {
                singles.Add(b);
                // Unicode keyed by the raw single-byte code.
                map.AddUnicode((uint)b, oneByte);
            }
            else
            {
                // A lead byte: find which second bytes it combines with.
                lead[0] = (byte)b;
                bool any = false;
                for (var trail = 0; trail < 256; trail++)
                {
                    lead[1] = (byte)trail;
                    if (Try(encoding, lead) is { } twoByte)
                    {
                        any = true;
                        map.AddUnicode((uint)((b << 8) | trail), twoByte);
                    }
                }

                if (any)
                {
                    doubles.Add(b);
                }
            }
        }

        // The single-byte range, where a lone byte is a whole code. Kept to the contiguous runs
        // each encoding actually fills.
        foreach (var (start, end) in Runs(singles))
        {
            map.AddCodespace(1, (uint)start, (uint)end);
        }

        // Two-byte space: each lead byte that begins a code, paired with any trail byte.
        foreach (var (start, end) in Runs(doubles))
        {
            map.AddCodespace(2, (uint)(start << 8), (uint)((end << 8) | 0xFF));
        }

        return map;
    }

    /// <summary>
    /// Maps the 7-bit two-byte JIS code space by decoding each code with the lead's high bit set, and
    /// <paramref name="trailBit"/> on the trail byte.
    /// </summary>
    private static CMap SevenBitJis(string name, bool vertical, Encoding encoding, int trailBit)
    {
        var map = CMap.Empty(name, vertical);
        var pair = new byte[2];
        for (var hi = 0x21; hi <= 0x7E; hi++)
        {
            for (var lo = 0x21; lo <= 0x7E; lo++)
            {
                pair[0] = (byte)(hi | 0x80);
                pair[1] = (byte)(lo | trailBit);
                if (Try(encoding, pair) is { } text)
                {
                    map.AddUnicode((uint)((hi << 8) | lo), text);
                }
            }
        }

        map.AddCodespace(2, 0x2121, 0x7E7E);
        return map;
    }

    private static string? Try(Encoding encoding, byte[] bytes)
    {
        try
        {
            var text = encoding.GetString(bytes);
            return text.Length == 0 || text[0] == '\uFFFD' ? null : text;
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<(int Start, int End)> Runs(List<int> values)
    {
        var i = 0;
        while (i < values.Count)
        {
            var start = values[i];
            var end = start;
            while (i + 1 < values.Count && values[i + 1] == end + 1)
            {
                end = values[++i];
            }

            yield return (start, end);
            i++;
        }
    }
}
