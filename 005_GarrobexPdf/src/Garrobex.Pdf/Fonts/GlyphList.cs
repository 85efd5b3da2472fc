/*
 * Resolves PostScript glyph names to Unicode codepoints and back, using a name table built once
 * when the class is first touched. Build fills Map from sequential runs through Add (consecutive
 * codepoints from a start value) and from explicit name:hex lists through Pairs, and BuildReverse
 * then inverts Map, so the two static initializers must run in that order. ToUnicode tries the
 * table first, then peels a dot suffix, parses uniXXXX and uXXXX forms, peels an underscore
 * suffix, or takes a lone character as its own code unit, returning -1 when nothing applies.
 * ToName looks in the inverted table and otherwise builds a uni or u name that ToUnicode parses
 * back to the same codepoint.
 */
namespace Garrobex.Pdf.Fonts;

/// <summary>
/// Adobe Glyph Lookup. Maps PostScript glyph names (e.g. <c>fi</c>) to Unicode
/// codepoints from an embedded subset of Adobe's Glyph List, and back.
/// </summary>
public static class GlyphList
{
    /// <summary>
    /// Static field initializers run in textual order, and BuildReverse reads Map, so this line
    /// must stay above Reverse; moved below it, Map would still be null during BuildReverse and the
    /// type initializer would fail.
    /// </summary>
    private static readonly Dictionary<string, int> Map = Build();
    /// <summary>
    /// Codepoint to name, holding one name per codepoint, built only after Map is complete.
    /// </summary>
    private static readonly Dictionary<int, string> Reverse = BuildReverse();

    /// <summary>
    /// Looks up a PostScript glyph name in the embedded glyph list, returning
    /// -1 on miss.
    /// </summary>
    public static int ToUnicode(string name)
    {
        // Null and empty names return -1 before any lookup; the recursive calls below always pass
        // a non-empty prefix.
        if (string.IsNullOrEmpty(name))
        {
            return -1;
        }

        // Exact match with ordinal comparison, so case matters: 'A' and 'a', or 'Delta' and
        // 'delta', resolve to different codepoints.
        if (Map.TryGetValue(name, out int cp))
        {
            return cp;
        }

        // `<base>.<suffix>` variant form (e.g. zero.alt): resolve the base name.
        int dot = name.IndexOf('.');
        // dot > 0 requires at least one character before the dot, so a leading dot falls through
        // to the later shapes. Suffixes are peeled before the uni and u parses, so 'uni0041.sc'
        // resolves through 'uni0041' to 0x41.
        if (dot > 0)
        {
            // Each recursive call passes a strictly shorter name, so the recursion ends.
            return ToUnicode(name[..dot]);
        }

        // `uniXXXX` shape per AGL convention (4 hex digits, case-insensitive).
        if (name.Length >= 7 && name.StartsWith("uni", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(3, 4), System.Globalization.NumberStyles.HexNumber,
                null, out int uniCp))
        {
            // Only the four hex digits after 'uni' are read and any further characters are
            // ignored, so 'uni00410042' yields 0x41. A table miss such as 'uniform' fails the hex
            // parse and falls through.
            return uniCp;
        }

        // `uXXXX` / `uXXXXX` / `uXXXXXX` shapes.
        if (name.Length >= 5 && name.Length <= 7 && name[0] == 'u'
            && int.TryParse(name.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                null, out int uCp))
        {
            // The whole remainder after 'u' must parse as hex, 4 to 6 digits by the length bounds:
            // 'u20AC' gives 0x20AC and 'u1F600' gives 0x1F600. Names such as 'ugrave' are not hex
            // and fall through.
            return uCp;
        }

        // `glyphname_suffix` shape: e.g. `f_i`. Resolves the part before the
        // first underscore.
        int underscore = name.IndexOf('_');
        // underscore > 0 skips a leading underscore. Only the first component counts, so 'f_f_i'
        // resolves to 0x66, the code for 'f', not to a ligature codepoint.
        if (underscore > 0)
        {
            // The prefix goes through every earlier rule again; it holds no dot, since a name with
            // a dot after its first character never reaches this point.
            return ToUnicode(name[..underscore]);
        }

        // A one-character name missing from the table maps to its own UTF-16 code unit, e.g. 'é'
        // gives 0xE9.
        if (name.Length == 1)
        {
            return name[0];
        }

        // Every shape failed; -1 is the same miss value returned for empty input.
        return -1;
    }

    /// <summary>
    /// Inverse: codepoint → first matching PostScript name, or <c>uni{XXXX}</c>
    /// fallback (<c>u{XXXXX}</c> above U+FFFF).
    /// </summary>
    public static string ToName(int codePoint)
    {
        // Fallback example: 0x4E2D is not in the table and gives 'uni4E2D', while 0x1F600 exceeds
        // U+FFFF and gives 'u1F600'. X4 pads to four digits, matching the four-digit read in
        // ToUnicode's uni branch.
        return Reverse.TryGetValue(codePoint, out string? name)
            ? name
            : codePoint > 0xFFFF ? $"u{codePoint:X}" : $"uni{codePoint:X4}";
    }

    /// <summary>
    /// Names sharing a codepoint collapse to one entry here, e.g. 0xB7 is reached by both
    /// periodcentered and middot, and 0x2122 by trademark and trademarkserif.
    /// </summary>
    private static Dictionary<int, string> BuildReverse()
    {
        Dictionary<int, string> r = [];
        foreach (KeyValuePair<string, int> kvp in Map)
        {
            // TryAdd keeps the first name Map enumerates for a codepoint and ignores the rest.
            r.TryAdd(kvp.Value, kvp.Key);
        }
        return r;
    }

    /// <summary>
    /// Every insert goes through TryAdd, so a later table never overrides an earlier one and the
    /// order of the Add and Pairs calls decides which codepoint a repeated name keeps. For example
    /// 'mu' is first added at 0xB5 by the 0xA0 run, so the Greek run's 'mu' at 0x3BC is dropped;
    /// likewise 'Delta' keeps 0x2206 from the earlier pairs instead of 0x394.
    /// </summary>
    private static Dictionary<string, int> Build()
    {
        // The ordinal comparer makes all lookups case-sensitive; 2000 is only an initial capacity
        // and the dictionary grows past it if needed.
        Dictionary<string, int> m = new(2000, StringComparer.Ordinal);

        // Code-sequential tables (glyphs at consecutive codepoints):
        // WinAnsi 0x20-0x7E
        Add("space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash zero one two three four five six seven eight nine colon semicolon less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright asciitilde", 0x20);

        // WinAnsi 0xA0-0xFF
        Add("nbspace exclamdown cent sterling currency yen brokenbar section dieresis copyright ordfeminine guillemotleft logicalnot sfthyphen registered macron degree plusminus twosuperior threesuperior acute mu paragraph periodcentered cedilla onesuperior ordmasculine guillemotright onequarter onehalf threequarters questiondown Agrave Aacute Acircumflex Atilde Adieresis Aring AE Ccedilla Egrave Eacute Ecircumflex Edieresis Igrave Iacute Icircumflex Idieresis Eth Ntilde Ograve Oacute Ocircumflex Otilde Odieresis multiply Oslash Ugrave Uacute Ucircumflex Udieresis Yacute Thorn germandbls agrave aacute acircumflex atilde adieresis aring ae ccedilla egrave eacute ecircumflex edieresis igrave iacute icircumflex idieresis eth ntilde ograve oacute ocircumflex otilde odieresis divide oslash ugrave uacute ucircumflex udieresis yacute thorn ydieresis", 0xA0);

        // Latin Extended-A: U+0100-U+017F
        Add("Amacron amacron Abreve abreve Aogonek aogonek Cacute cacute Ccircumflex ccircumflex Cdotaccent cdotaccent Ccaron ccaron Dcaron dcaron Dcroat dcroat Emacron emacron Ebreve ebreve Edotaccent edotaccent Eogonek eogonek Ecaron ecaron Gcircumflex gcircumflex Gbreve gbreve Gdotaccent gdotaccent Gcommaaccent gcommaaccent Hcircumflex hcircumflex Hbar hbar Itilde itilde Imacron imacron Ibreve ibreve Iogonek iogonek Idotaccent dotlessi IJ ij Jcircumflex jcircumflex Kcommaaccent kcommaaccent kgreenlandic Lacute lacute Lcommaaccent lcommaaccent Lcaron lcaron Ldot ldot Lslash lslash Nacute nacute Ncommaaccent ncommaaccent Ncaron ncaron napostrophe Eng eng Omacron omacron Obreve obreve Ohungarumlaut ohungarumlaut OE oe Racute racute Rcommaaccent rcommaaccent Rcaron rcaron Sacute sacute Scircumflex scircumflex Scedilla scedilla Scaron scaron Tcommaaccent tcommaaccent Tcaron tcaron Tbar tbar Utilde utilde Umacron umacron Ubreve ubreve Uring uring Uhungarumlaut uhungarumlaut Uogonek uogonek Wcircumflex wcircumflex Ycircumflex ycircumflex Ydieresis Zacute zacute Zdotaccent zdotaccent Zcaron zcaron longs", 0x100);

        // Pairwise glyph-name → codepoint tables (non-sequential):
        Pairs(
            // Latin extras
            "florin:192 Ohorn:1A0 ohorn:1A1 Uhorn:1AF uhorn:1B0 Gcaron:1E6 gcaron:1E7 " +
            "Aringacute:1FA aringacute:1FB AEacute:1FC aeacute:1FD Oslashacute:1FE " +
            "oslashacute:1FF Scommaaccent:218 scommaaccent:219 Tcedilla:162 tcedilla:163 " +
            // Modifier letters / combining
            "circumflex:2C6 caron:2C7 macron:2C9 breve:2D8 dotaccent:2D9 ring:2DA " +
            "ogonek:2DB tilde:2DC hungarumlaut:2DD gravecomb:300 acutecomb:301 " +
            "tildecomb:303 hookabovecomb:309 dotbelowcomb:323 " +
            // Punctuation/specials
            "endash:2013 emdash:2014 quoteleft:2018 quoteright:2019 quotesinglbase:201A " +
            "quotedblleft:201C quotedblright:201D quotedblbase:201E dagger:2020 daggerdbl:2021 " +
            "bullet:2022 ellipsis:2026 perthousand:2030 minute:2032 second:2033 guilsinglleft:2039 " +
            "guilsinglright:203A fraction:2044 Euro:20AC trademark:2122 fi:FB01 fl:FB02 ff:FB00 " +
            "ffi:FB03 ffl:FB04 minus:2212 notequal:2260 lessequal:2264 greaterequal:2265 " +
            "infinity:221E partialdiff:2202 summation:2211 product:220F pi:3C0 integral:222B " +
            "Omega:3A9 radical:221A approxequal:2248 Delta:2206 lozenge:25CA apple:F8FF " +
            // Further punctuation
            "onedotenleader:2024 twodotenleader:2025 figuredash:2012 quotereversed:201B " +
            "exclamdbl:203C overline:203E fractionslash:2044 " +
            // Superscripts
            "zerosuperior:2070 foursuperior:2074 fivesuperior:2075 sixsuperior:2076 " +
            "sevensuperior:2077 eightsuperior:2078 ninesuperior:2079 " +
            "nsuperior:207F " +
            // Fractions
            "onefraction:215F oneeighth:215B threeeighths:215C fiveeighths:215D seveneighths:215E " +
            "onethird:2153 twothirds:2154 " +
            // Arrows
            "arrowleft:2190 arrowup:2191 arrowright:2192 arrowdown:2193 arrowboth:2194 arrowupdn:2195 " +
            "arrowdblleft:21D0 arrowdblup:21D1 arrowdblright:21D2 arrowdbldown:21D3 arrowdblboth:21D4 " +
            // Math symbols
            "universal:2200 existential:2203 emptyset:2205 gradient:2207 element:2208 notelement:2209 " +
            "suchthat:220B asteriskmath:2217 proportional:221D angle:2220 logicaland:2227 logicalor:2228 " +
            "intersection:2229 union:222A therefore:2234 similar:223C congruent:2245 equivalence:2261 " +
            "propersubset:2282 propersuperset:2283 notsubset:2284 reflexsubset:2286 reflexsuperset:2287 " +
            "circleplus:2295 circlemultiply:2297 perpendicular:22A5 dotmath:22C5 " +
            // Technical symbols / box drawing
            "house:2302 revlogicalnot:2310 integraltp:2320 integralbt:2321 " +
            "angleleft:2329 angleright:232A SF100000:2500 SF110000:2502 " +
            // Geometric shapes
            "filledbox:25A0 H22073:25A1 H18543:25AA H18551:25AB filledrect:25AC " +
            "triagup:25B2 triagrt:25BA triagdn:25BC triaglf:25C4 circle:25CB " +
            "H18533:25CF invbullet:25D8 invcircle:25D9 openbullet:25E6 " +
            "smileface:263A invsmileface:263B sun:263C female:2640 male:2642 " +
            "spade:2660 club:2663 heart:2665 diamond:2666 musicalnote:266A musicalnotedbl:266B " +
            // Final dingbat/symbol additions
            "checkmark:2713 aleph:2135 Ifraktur:2111 Rfraktur:211C " +
            "weierstrass:2118 carriagereturn:21B5 registerserif:AE " +
            "copyrightserif:A9 trademarkserif:2122 registersans:AE " +
            "copyrightsans:A9 trademarksans:2122 " +
            // Fence pieces (Adobe)
            "radicalex:203E arrowvertex:23D0 arrowhorizex:23AF " +
            "parenlefttp:239B parenleftex:239C parenleftbt:239D " +
            "parenrighttp:239E parenrightex:239F parenrightbt:23A0 " +
            "bracketlefttp:23A1 bracketleftex:23A2 bracketleftbt:23A3 " +
            "bracketrighttp:23A4 bracketrightex:23A5 bracketrightbt:23A6 " +
            "bracelefttp:23A7 braceleftmid:23A8 braceleftbt:23A9 braceex:23AA " +
            "bracerighttp:23AB bracerightmid:23AC bracerightbt:23AD integralex:23AE " +
            "theta1:3D1 phi1:3D5 omega1:3D6 sigma1:3C2 Upsilon1:3D2 " +
            // Misc Latin/diacritic specials
            "dotlessj:237 Idot:130 mu1:B5 Ldotaccent:13F ldotaccent:140 Ccedilla:C7 " +
            "middot:B7 periodcentered:B7 nonbreakingspace:A0 softhyphen:AD " +
            "hyphenminus:2D commaaccent:F6C3 Lcaron:13D lcaron:13E");

        // Currency / business symbols
        Pairs(
            "afii57636:20AA afii61352:2116 afii61289:2113 afii61573:202C " +
            "afii61574:202D afii61575:202E afii00208:2015 afii08941:20A4 " +
            "afii57414:621 afii57416:623 lira:20A4 peseta:20A7 dong:20AB colonmonetary:20A1 " +
            "franc:20A3 cruzeiro:20A2 won:20A9 estimated:212E " +
            "degree:B0 bulletoperator:2219 divisionslash:2215 " +
            "upblock:2580 dnblock:2584 block:2588 lfblock:258C rtblock:2590 " +
            "ltshade:2591 shade:2592 dkshade:2593 " +
            "SF010000:250C SF030000:2510 SF020000:2514 SF040000:2518 " +
            "SF080000:251C SF090000:2524 SF060000:252C SF070000:2534 SF050000:253C");

        // Greek: U+0391-U+03C9 sequential
        Add("Alpha Beta Gamma Delta Epsilon Zeta Eta Theta Iota Kappa Lambda Mu Nu Xi Omicron Pi Rho . Sigma Tau Upsilon Phi Chi Psi Omega Iotadieresis Upsilondieresis alphatonos epsilontonos etatonos iotatonos upsilondieresistonos alpha beta gamma delta epsilon zeta eta theta iota kappa lambda mu nu xi omicron pi rho sigma1 sigma tau upsilon phi chi psi omega", 0x391);
        // Runs after the Greek sequential run and covers the codepoints on both sides of it,
        // U+0384 to U+0390 and U+03CA to U+03CE, which the run from 0x391 to 0x3C9 does not reach.
        Pairs(
            "tonos:384 dieresistonos:385 Alphatonos:386 anoteleia:387 " +
            "Epsilontonos:388 Etatonos:389 Iotatonos:38A Omicrontonos:38C " +
            "Upsilontonos:38E Omegatonos:38F " +
            "iotadieresistonos:390 iotadieresis:3CA upsilondieresis:3CB " +
            "omicrontonos:3CC upsilontonos:3CD omegatonos:3CE");

        // Cyrillic: U+0410-U+042F and U+0430-U+044F sequential
        Add("GoodA GoodBE GoodVE GoodGE GoodDE GoodIE GoodZHE GoodZE GoodI GoodISHRTI GoodKA GoodEL GoodEM GoodEN GoodO GoodPE GoodER GoodES GoodTE GoodU GoodEF GoodKHA GoodTSE GoodCHE GoodSHA GoodSHCHA GoodER GoodYERI GoodSOFT GoodEREV GoodYU GoodYA", 0x410);
        // Lowercase run of 32 names filling U+0430 to U+044F; each name's position in the string
        // sets its codepoint, so reordering or removing a name shifts every name after it.
        Add("gooda goodbe goodve goodgev goodde goodie goodzhe goodze goodi goodishrci goodka goodel goodem goodne goodo goodpe goodere goodes goodte goodu goodef goodkha goodtse goodche goodsha goodshcha goodhardsign goodyeri goodsoftsign goodereversed goodyu goodya", 0x430);

        // Extra Cyrillic special chars at U+0401, U+0404, U+0406, etc.
        Pairs(
            "afii10023:401 afii10051:402 afii10052:403 afii10053:404 " +
            "afii10054:405 afii10055:406 afii10056:407 afii10057:408 " +
            "afii10058:409 afii10059:40A afii10060:40B afii10061:40C " +
            "afii10062:40E afii10145:40F afii10071:451 afii10099:452 " +
            "afii10100:453 afii10101:454 afii10102:455 afii10103:456 " +
            "afii10104:457 afii10105:458 afii10106:459 afii10107:45A " +
            "afii10108:45B afii10109:45C afii10110:45E afii10193:45F " +
            "afii10050:490 afii10098:491 afii10146:462 afii10194:463 " +
            "afii10147:472 afii10195:473 afii10148:474 afii10196:475 " +
            "afii10192:2116");

        // Hebrew sequential from U+05D0
        Pairs(
            "afii57664:5D0 afii57665:5D1 afii57666:5D2 afii57667:5D3 afii57668:5D4 " +
            "afii57669:5D5 afii57670:5D6 afii57671:5D7 afii57672:5D8 afii57673:5D9 " +
            "afii57674:5DA afii57675:5DB afii57676:5DC afii57677:5DD afii57678:5DE " +
            "afii57679:5DF afii57680:5E0 afii57681:5E1 afii57682:5E2 afii57683:5E3 " +
            "afii57684:5E4 afii57685:5E5 afii57686:5E6 afii57687:5E7 afii57688:5E8 " +
            "afii57689:5E9 afii57690:5EA");

        // Dingbats (ZapfDingbats glyph set, mostly in the U+2700-U+27BF block)
        Pairs(
            "a1:2701 a2:2702 a202:2703 a3:2704 a4:260E a5:2706 a119:2707 a118:2708 a117:2709 " +
            "a11:261B a12:261E a13:270C a14:270D a15:270E a16:270F a105:2710 " +
            "a17:2711 a18:2712 a19:2713 a20:2714 a21:2715 a22:2716 a23:2717 a24:2718 a25:2719 " +
            "a26:271A a27:271B a28:271C a6:271D a7:271E a8:271F a9:2720 a10:2721 " +
            "a29:2722 a30:2723 a31:2724 a32:2725 a33:2726 a34:2727 a35:2605 " +
            "a36:2729 a37:272A a38:272B a39:272C a40:272D a41:272E a42:272F " +
            "a43:2730 a44:2731 a45:2732 a46:2733 a47:2734 a48:2735 a49:2736 " +
            "a50:2737 a51:2738 a52:2739 a53:273A a54:273B a55:273C a56:273D " +
            "a57:273E a58:273F a59:2740 a60:2741 a61:2742 a62:2743 a63:2744 " +
            "a64:2745 a65:2746 a66:2747 a67:2748 a68:2749 a69:274A a70:274B " +
            "a71:25CF a72:274D a73:25A0 a74:274F a203:2750 a75:2751 a204:2752 " +
            "a76:25B2 a77:25BC a78:25C6 a79:2756 a81:25D7 a82:2758 a83:2759 " +
            "a84:275A a97:275B a98:275C a99:275D a100:275E a101:2761 a102:2762 " +
            "a103:2763 a104:2764 a106:2765 a107:2766 a108:2767 a112:2663 a111:2666 " +
            "a110:2665 a109:2660 " +
            // Dingbat circled digits / arrows
            "a120:2460 a121:2461 a122:2462 a123:2463 a124:2464 a125:2465 a126:2466 " +
            "a127:2467 a128:2468 a129:2469 a130:2776 a131:2777 a132:2778 a133:2779 " +
            "a134:277A a135:277B a136:277C a137:277D a138:277E a139:277F a140:2780 " +
            "a141:2781 a142:2782 a143:2783 a144:2784 a145:2785 a146:2786 a147:2787 " +
            "a148:2788 a149:2789 a150:278A a151:278B a152:278C a153:278D a154:278E " +
            "a155:278F a156:2790 a157:2791 a158:2792 a159:2793 a160:2794 a161:2192 " +
            "a163:2194 a164:2195 a196:2798 a165:2799 a192:279A a166:279B a167:279C " +
            "a168:279D a169:279E a170:279F a171:27A0 a172:27A1 a173:27A2 a162:27A3 " +
            "a174:27A4 a175:27A5 a176:27A6 a177:27A7 a178:27A8 a179:27A9 a193:27AA " +
            "a180:27AB a199:27AC a181:27AD a200:27AE a182:27AF a201:27B1 a183:27B2 " +
            "a184:27B3 a197:27B4 a185:27B5 a194:27B6 a198:27B7 a186:27B8 a195:27B9 " +
            "a187:27BA a188:27BB a189:27BC a190:27BD a191:27BE a89:2768 a90:2769 " +
            "a93:276A a94:276B a91:276C a92:276D a205:276E a85:276F a206:2770 " +
            "a86:2771 a87:2772 a88:2773 a95:2774 a96:2775");

        // Add and Pairs are local functions that write into m through the closure, so every table
        // is in m by this point.
        return m;

        // Assigns consecutive codepoints from start in the order the names appear; in the run from
        // 0x20, 'space' is 0x20, 'zero' is 0x30 and 'A' is 0x41.
        void Add(string names, int start)
        {
            int cp = start;
            // RemoveEmptyEntries means extra spaces add no slots, so spacing in the table strings
            // never shifts codepoints.
            foreach (string name in names.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // "." marks an unassigned slot in a sequential table, so skip it.
                if (name != ".")
                {
                    // A name already in m is left as it is, but cp still advances below, so the
                    // names that follow keep their positions.
                    m.TryAdd(name, cp);
                }
                cp++;
            }
        }

        // Each entry must be name:hex, with the hex after the first colon; an entry without a
        // colon or with invalid hex throws here, which fails the static initializer and leaves
        // GlyphList unusable.
        void Pairs(string spec)
        {
            foreach (string pair in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int p = pair.IndexOf(':');
                string name = pair[..p];
                // HexNumber takes bare hex digits with no 0x prefix, so 'Euro:20AC' gives 0x20AC.
                int cp = int.Parse(pair.AsSpan(p + 1),
                    System.Globalization.NumberStyles.HexNumber);
                // Same first-wins rule as in Add.
                m.TryAdd(name, cp);
            }
        }
    }
}
