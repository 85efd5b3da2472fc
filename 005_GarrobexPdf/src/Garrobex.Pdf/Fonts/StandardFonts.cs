/*
 * Maps a PDF BaseFont name and font-descriptor flags onto one of the base-14 standard fonts, and
 * answers glyph widths from built-in metric tables. Match recognizes decorated names. Fallback
 * wraps Match and always yields a Helvetica, Times or Courier substitute when Match fails. Width
 * takes the resulting StdFont plus an Adobe glyph name and tries, in order, the font's table
 * directly, the base letter behind an accent suffix, names derived through GlyphList, and finally
 * a per-family default. All tables are private static dictionaries parsed from name/width strings
 * when the class is first used, and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garrobex.Pdf.Fonts;

/// <summary>
/// Widths of the 14 PDF "standard" fonts as specified by the Adobe AFM files. Used for
/// fonts that are not embedded, where the base-14 font <em>is</em> the actual font and
/// must match the file.
/// </summary>
public static class StandardFonts
{
    /// <summary>
    /// Weight and slant live on StdFont rather than in this enum, so each family has exactly one
    /// member; Name ignores Bold and Italic for Symbol and ZapfDingbats.
    /// </summary>
    public enum Family { Helvetica, Times, Courier, Symbol, ZapfDingbats }

    /// <summary>
    /// As a record struct it compares by value, so two instances with the same family, weight and
    /// slant are equal. Name combines all three fields: (Times, true, true) gives
    /// "Times-BoldItalic", (Helvetica, true, true) gives "Helvetica-BoldOblique", and the default
    /// arm covers ZapfDingbats.
    /// </summary>
    public readonly record struct StdFont(Family Family, bool Bold, bool Italic)
    {
        /// <summary>The canonical base-14 BaseFont name.</summary>
        public string Name => Family switch
        {
            Family.Helvetica    => "Helvetica" + (Bold && Italic ? "-BoldOblique" : Bold ? "-Bold" : Italic ? "-Oblique" : ""),
            Family.Times        => (Bold && Italic ? "Times-BoldItalic" : Bold ? "Times-Bold" : Italic ? "Times-Italic" : "Times-Roman"),
            Family.Courier      => "Courier" + (Bold && Italic ? "-BoldOblique" : Bold ? "-Bold" : Italic ? "-Oblique" : ""),
            Family.Symbol       => "Symbol",
            _                   => "ZapfDingbats",
        };

        /// <summary>Symbol/ZapfDingbats are symbolic: their codes do not mean the
        /// StandardEncoding glyph names, they name font glyphs directly.</summary>
        public bool IsSymbolic => Family is Family.Symbol or Family.ZapfDingbats;
    }

    /// <summary>
    /// Strips an embedded-subset prefix: 6 uppercase letters + '+' ("ABCDEF+Helvetica").
    /// </summary>
    public static string StripSubsetPrefix(string name)
    {
        // "ABCDEF+Helvetica": exactly 6 uppercase letters + '+'
        if (name.Length > 7 && name[6] == '+' && name.Take(6).All(char.IsUpper))
            return name[7..];
        // Anything else comes back unchanged, such as "ABCDEF+" with nothing after the plus, a
        // lowercase prefix, or a name of seven characters or fewer. char.IsUpper is Unicode-aware,
        // so non-ASCII uppercase letters also pass as prefix letters.
        return name;
    }

    /// <summary>
    /// Matches a BaseFont name onto one of the 14 standard fonts (heuristically, for
    /// decorated names like "ArialMT", "Arial,Bold", "*Univers-Bold"). Flags bit 19
    /// (ForceBold) and bit 7 (Italic) also drive weight and slant.
    /// </summary>
    public static StdFont? Match(string baseFont, int flags = 0)
    {
        // Null or empty returns null before StripSubsetPrefix runs, since that method reads
        // name.Length and needs a non-null string.
        if (string.IsNullOrEmpty(baseFont)) return null;
        // Normalizes so the later tests ignore case, spaces and underscores: "ABCDEF+Times New
        // Roman,Bold" becomes "timesnewroman,bold".
        string n = StripSubsetPrefix(baseFont).ToLowerInvariant().Replace(" ", "").Replace("_", "");

        // Weight comes from a substring anywhere in the whole name, family part included, or from
        // the ForceBold flag; either source alone sets it.
        bool bold = n.Contains("bold") || n.Contains("black") || n.Contains("heavy")
                 || n.Contains("semibold") || n.Contains("demibold") || (flags & (int)FontFlags.ForceBold) != 0;
        // Slant works the same way: "oblique" or "italic" in the name, or the Italic flag, sets
        // it.
        bool italic = n.Contains("italic") || n.Contains("oblique") || (flags & (int)FontFlags.Italic) != 0;

        // Strip any "-style" suffix, keep the family part: "arial-bolditalicmt" → "arial".
        int comma = n.IndexOf(',');
        // Only the part before the first comma is kept for the family test, so "arial,bolditalic"
        // leaves "arial".
        string family = comma >= 0 ? n[..comma] : n;
        int dash = family.IndexOf('-');
        // The family part is then cut at its first dash: "timesnewromanps-boldmt" gives head
        // "timesnewromanps", with bold already true from "bold" in the full name.
        string head = dash >= 0 ? family[..dash] : family;

        // The checks run in this order and the first hit wins. StartsWith means heads such as
        // "arialblack" or "helveticaneue" also map to Helvetica, and "arialblack" arrives bold
        // from "black".
        if (head.StartsWith("helvetica") || head.StartsWith("arial") || head == "arialmt"
            || head.StartsWith("arialnarrow") || head.StartsWith("arialunicode"))
            return new StdFont(Family.Helvetica, bold, italic);

        // Any head beginning with "times" lands here, so the "timesnewromanps" head from the
        // example above becomes Times bold.
        if (head.StartsWith("times") || head.StartsWith("timesnewroman") || head == "timesnewromanpsmt")
            return new StdFont(Family.Times, bold, italic);

        // Courier keeps its weight and slant for Name, but Width gives every Courier glyph the
        // same width whatever they are.
        if (head.StartsWith("courier") || head.StartsWith("couriernew"))
            return new StdFont(Family.Courier, bold, italic);

        // Symbol needs an exact head. Style is forced off for both symbolic families, so Name and
        // Table always see the plain font.
        if (head == "symbol" || head == "symbolmt") return new StdFont(Family.Symbol, false, false);
        // ZapfDingbats is matched by containment, so a head such as "itczapfdingbats" still maps
        // here.
        if (head.Contains("zapfdingbats") || head == "dingbats" || head == "zapf")
            return new StdFont(Family.ZapfDingbats, false, false);

        // Any other family, e.g. "georgia" or "verdana", yields null, and Fallback takes over for
        // those.
        return null;
    }

    /// <summary>
    /// Best-effort substitute when a font has no program, isn't one of the 14 names,
    /// and we have no embedded replacement: serif/mono/sans by flags+name, weight and
    /// italics transferred. Always returns something.
    /// </summary>
    public static StdFont Fallback(string baseFont, int flags)
    {
        // A recognized base-14 name wins outright, so the flags only decide the class for names
        // that Match rejects.
        if (Match(baseFont, flags) is { } hit) return hit;
        // Unlike Match, this works on the raw lowercased name without stripping the subset prefix,
        // spaces or underscores; the substring tests still find words inside e.g.
        // "abcdef+georgia-italic". A null name becomes "" and then depends only on flags.
        string n = (baseFont ?? "").ToLowerInvariant();
        bool bold = n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || (flags & (int)FontFlags.ForceBold) != 0;
        bool italic = n.Contains("italic") || n.Contains("oblique") || (flags & (int)FontFlags.Italic) != 0;
        // FixedPitch or a monospace-style word in the name selects Courier.
        bool mono = (flags & (int)FontFlags.FixedPitch) != 0 || n.Contains("mono") || n.Contains("consol") || n.Contains("courier");
        // Serif is decided by the Serif flag or by any of these words appearing anywhere in the
        // name, so "book" and "roman" also catch longer names containing them.
        bool serif = (flags & (int)FontFlags.Serif) != 0 || n.Contains("georgia") || n.Contains("garamond") || n.Contains("book")
                     || n.Contains("roman") || n.Contains("cambria") || n.Contains("palatino") || n.Contains("century");
        // Mono is tested before serif, so a descriptor with both FixedPitch and Serif gives
        // Courier. Example: "Georgia-Italic" with flags 0 fails Match (head "georgia"), gets
        // italic from "italic" and serif from "georgia", and returns Times italic; "Verdana" with
        // no flags falls through to Helvetica.
        if (mono) return new StdFont(Family.Courier, bold, italic);
        if (serif) return new StdFont(Family.Times, bold, italic);
        return new StdFont(Family.Helvetica, bold, italic);
    }

    /// <summary>
    /// Width, in 1/1000 units, of a glyph in a standard font. Metrics are keyed by Adobe
    /// glyph name — the codes the encoding maps to, so the same tables serve both
    /// WinAnsi-coded and MacRoman-coded text.
    /// </summary>
    public static double Width(StdFont font, string glyphName)
    {
        // Courier is monospaced: every glyph 600.
        if (font.Family == Family.Courier) return 600;

        // A null name skips every lookup and gets the family default. Courier has already returned
        // 600 above for any name, null included.
        if (glyphName is not null)
        {
            // Table picks the dictionary by family and style, e.g. Times with Bold and Italic
            // gives TimesBoldItalic.
            var widths = Table(font);
            // An exact hit returns directly: Helvetica "W" gives 944. On a miss, the loop below
            // tries the suffixes in list order, and the first one that ends the name and leaves a
            // base present in the table wins. Times-Roman has no "tcaron", so "caron" is stripped
            // and "t" gives 278, while Helvetica finds "tcaron" itself at 317.
            if (widths.TryGetValue(glyphName, out double w)) return w;

            // Names outside the AFM (dcaron, Racute, dslash…) share their base
            // letter's width.
            foreach (var acc in AccentSuffixes)
                if (glyphName.Length > acc.Length && glyphName.EndsWith(acc, StringComparison.Ordinal)
                    && widths.TryGetValue(glyphName[..^acc.Length], out w))
                    return w;

            // GlyphList maps the name to a code point, and a negative result is treated as an
            // unknown name, skipping both derived lookups.
            int cp = GlyphList.ToUnicode(glyphName);
            if (cp >= 0)
            {
                // Same letter under its canonical name ("micro" → mu).
                string canonical = GlyphList.ToName(cp);
                // The inequality test avoids repeating the lookup already done for glyphName when
                // the name is already the canonical one.
                if (canonical != glyphName && widths.TryGetValue(canonical, out w)) return w;

                // Precomposed letter absent from the AFM (ů, ň, ť, ő…): width of the bare
                // letter.
                string decomposed = char.ConvertFromUtf32(cp).Normalize(NormalizationForm.FormD);
                // FormD splits a precomposed letter into its base plus combining marks: "ů"
                // (U+016F) becomes "u" followed by U+030A, so the width is that of the name
                // GlyphList gives 'u'. A character with no decomposition stays the same single
                // character, which the decomposed[0] != cp test excludes.
                if (decomposed.Length > 0 && decomposed[0] != cp
                    && widths.TryGetValue(GlyphList.ToName(decomposed[0]), out w))
                    return w;
            }
        }

        // Anything not found gets the conventional per-family fallback.
        return DefaultWidth(font);
    }

    /// <summary>
    /// These values apply to every miss. An unknown Helvetica glyph measures 556, the Helvetica
    /// digit width, and an unknown Times glyph 500, the Times digit width. The default arm covers
    /// Helvetica.
    /// </summary>
    private static double DefaultWidth(StdFont font) => font.Family switch
    {
        Family.Symbol => 600, Family.ZapfDingbats => 800, Family.Times => 500, _ => 556,
    };

    /// <summary>
    /// Matching uses Ordinal comparison at the end of the name, so case is kept on the base:
    /// "Aacute" strips to "A" and gets the capital's width, not the lowercase one.
    /// </summary>
    private static readonly string[] AccentSuffixes = new[]
    {
        "acute", "grave", "circumflex", "dieresis", "tilde", "ring", "cedilla",
        "caron", "macron", "breve", "ogonek", "dotaccent", "hungarumlaut",
        "commaaccent", "slash", "dotlessi",
    };

    /// <summary>
    /// Times has four tables chosen by both flags, but Helvetica chooses by Bold only, so
    /// Helvetica-Oblique measures with the upright widths. Symbol and ZapfDingbats ignore style.
    /// </summary>
    private static Dictionary<string, double> Table(StdFont f) => f.Family switch
    {
        Family.Helvetica    => f.Bold ? HelveticaBold : Helvetica,
        Family.Times        => f.Bold && f.Italic ? TimesBoldItalic : f.Bold ? TimesBold : f.Italic ? TimesItalic : TimesRoman,
        Family.Symbol       => SymbolWidths,
        Family.ZapfDingbats => ZapfWidths,
        _                   => Helvetica,
    };

    //
    // Width tables, from the Adobe Core 14 AFM files, keyed by glyph name, in 1/1000 em.
    //

    private static Dictionary<string, double> Parse(string spec)
    {
        // The Ordinal comparer keeps glyph names case-sensitive, so "A" and "a" are distinct keys
        // (667 and 556 in Helvetica).
        var d = new Dictionary<string, double>(StringComparer.Ordinal);
        // The spec is a flat run of alternating glyph-name and width tokens separated by spaces.
        string[] t = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Stepping by two with i + 1 < t.Length pairs each name with the next token and drops a
        // trailing unpaired token.
        for (int i = 0; i + 1 < t.Length; i += 2)
            d[t[i]] = double.Parse(t[i + 1], CultureInfo.InvariantCulture);
        return d;
    }

    /// <summary>
    /// Besides the common Latin set, this table also carries dcaron, tcaron, lcaron, Dcroat, dcroat
    /// and several math names that the other Latin tables lack. Those hit directly for regular
    /// Helvetica, while Helvetica-Bold reaches e.g. dcaron only through the suffix step, as "d" at
    /// 611.
    /// </summary>
    private static readonly Dictionary<string, double> Helvetica = Parse(
"space 278 exclam 278 quotedbl 355 numbersign 556 dollar 556 percent 889 ampersand 667 quoteright 222 parenleft 333 parenright 333 asterisk 389 plus 584 comma 278 hyphen 333 period 278 slash 278 zero 556 one 556 two 556 three 556 four 556 five 556 six 556 seven 556 eight 556 nine 556 colon 278 semicolon 278 less 584 equal 584 greater 584 question 556 at 1015 A 667 B 667 C 722 D 722 E 667 F 611 G 778 H 722 I 278 J 500 K 667 L 556 M 833 N 722 O 778 P 667 Q 778 R 722 S 667 T 611 U 722 V 667 W 944 X 667 Y 667 Z 611 bracketleft 278 backslash 278 bracketright 278 asciicircum 469 underscore 556 quoteleft 222 a 556 b 556 c 500 d 556 e 556 f 278 g 556 h 556 i 222 j 222 k 500 l 222 m 833 n 556 o 556 p 556 q 556 r 333 s 500 t 278 u 556 v 500 w 722 x 500 y 500 z 500 braceleft 334 bar 260 braceright 334 asciitilde 584 exclamdown 333 cent 556 sterling 556 fraction 167 yen 556 florin 556 section 556 currency 556 quotesingle 191 quotedblleft 333 guillemotleft 556 guilsinglleft 333 guilsinglright 333 fi 500 fl 500 endash 556 dagger 556 daggerdbl 556 periodcentered 278 paragraph 537 bullet 350 quotesinglbase 222 quotedblbase 333 quotedblright 333 guillemotright 556 ellipsis 1000 perthousand 1000 questiondown 611 grave 333 acute 333 circumflex 333 tilde 333 macron 333 breve 333 dotaccent 333 dieresis 333 ring 333 cedilla 333 hungarumlaut 333 ogonek 333 caron 333 emdash 1000 AE 1000 ordfeminine 370 Lslash 556 Oslash 778 OE 1000 ordmasculine 365 ae 889 dotlessi 278 lslash 222 oslash 611 oe 944 germandbls 611 copyright 737 registered 737 trademark 1000 degree 400 plusminus 584 multiply 584 divide 584 Euro 556 brokenbar 260 logicalnot 584 mu 556 onesuperior 333 twosuperior 333 threesuperior 333 onequarter 834 onehalf 834 threequarters 834 Eth 722 eth 556 Thorn 667 thorn 556 minus 584 dcaron 643 tcaron 317 lcaron 299 Dcroat 722 dcroat 556 lozenge 471 partialdiff 476 summation 600 radical 453 notequal 549 lessequal 549 greaterequal 549 Delta 612 quotedblbase 333 nbspace 278 space 278");

    /// <summary>
    /// Serves Helvetica bold in both upright and oblique forms; lowercase letters are wider than in
    /// the regular table, e.g. "b" 611 against 556.
    /// </summary>
    private static readonly Dictionary<string, double> HelveticaBold = Parse(
"space 278 exclam 333 quotedbl 474 numbersign 556 dollar 556 percent 889 ampersand 722 quoteright 278 parenleft 333 parenright 333 asterisk 389 plus 584 comma 278 hyphen 333 period 278 slash 278 zero 556 one 556 two 556 three 556 four 556 five 556 six 556 seven 556 eight 556 nine 556 colon 333 semicolon 333 less 584 equal 584 greater 584 question 611 at 975 A 722 B 722 C 722 D 722 E 667 F 611 G 778 H 722 I 278 J 556 K 722 L 611 M 833 N 722 O 778 P 667 Q 778 R 722 S 667 T 611 U 722 V 667 W 944 X 667 Y 667 Z 611 bracketleft 333 backslash 278 bracketright 333 asciicircum 584 underscore 556 quoteleft 278 a 556 b 611 c 556 d 611 e 556 f 333 g 611 h 611 i 278 j 278 k 556 l 278 m 889 n 611 o 611 p 611 q 611 r 389 s 556 t 333 u 611 v 556 w 778 x 556 y 556 z 500 braceleft 389 bar 280 braceright 389 asciitilde 584 exclamdown 333 cent 556 sterling 556 fraction 167 yen 556 florin 556 section 556 currency 556 quotesingle 238 quotedblleft 500 guillemotleft 556 guilsinglleft 333 guilsinglright 333 fi 611 fl 611 endash 556 dagger 556 daggerdbl 556 periodcentered 278 paragraph 556 bullet 350 quotesinglbase 278 quotedblbase 500 quotedblright 500 guillemotright 556 ellipsis 1000 perthousand 1000 questiondown 611 grave 333 acute 333 circumflex 333 tilde 333 macron 333 breve 333 dotaccent 333 dieresis 333 ring 333 cedilla 333 hungarumlaut 333 ogonek 333 caron 333 emdash 1000 AE 1000 ordfeminine 370 Lslash 611 Oslash 778 OE 1000 ordmasculine 365 ae 889 dotlessi 278 lslash 278 oslash 611 oe 944 germandbls 611 copyright 737 registered 737 trademark 1000 degree 400 plusminus 584 multiply 584 divide 584 Euro 556 brokenbar 280 logicalnot 584 mu 611 onesuperior 333 twosuperior 333 threesuperior 333 onequarter 834 onehalf 834 threequarters 834 Eth 722 eth 611 Thorn 667 thorn 611 minus 584 nbspace 278");

    /// <summary>
    /// Used for Times only when neither Bold nor Italic is set; its space of 250 matches the Times
    /// default's scale.
    /// </summary>
    private static readonly Dictionary<string, double> TimesRoman = Parse(
"space 250 exclam 333 quotedbl 408 numbersign 500 dollar 500 percent 833 ampersand 778 quoteright 333 parenleft 333 parenright 333 asterisk 500 plus 564 comma 250 hyphen 333 period 250 slash 278 zero 500 one 500 two 500 three 500 four 500 five 500 six 500 seven 500 eight 500 nine 500 colon 278 semicolon 278 less 564 equal 564 greater 564 question 444 at 921 A 722 B 667 C 667 D 722 E 611 F 556 G 722 H 722 I 333 J 389 K 722 L 611 M 889 N 722 O 722 P 556 Q 722 R 667 S 556 T 611 U 722 V 722 W 944 X 722 Y 722 Z 611 bracketleft 333 backslash 278 bracketright 333 asciicircum 469 underscore 500 quoteleft 333 a 444 b 500 c 444 d 500 e 444 f 333 g 500 h 500 i 278 j 278 k 500 l 278 m 778 n 500 o 500 p 500 q 500 r 333 s 389 t 278 u 500 v 500 w 722 x 500 y 500 z 444 braceleft 480 bar 200 braceright 480 asciitilde 541 exclamdown 333 cent 500 sterling 500 fraction 167 yen 500 florin 500 section 500 currency 500 quotesingle 180 quotedblleft 444 guillemotleft 500 guilsinglleft 333 guilsinglright 333 fi 556 fl 556 endash 500 dagger 500 daggerdbl 500 periodcentered 250 paragraph 453 bullet 350 quotesinglbase 333 quotedblbase 444 quotedblright 444 guillemotright 500 ellipsis 1000 perthousand 1000 questiondown 444 grave 333 acute 333 circumflex 333 tilde 333 macron 333 breve 333 dotaccent 333 dieresis 333 ring 333 cedilla 333 hungarumlaut 333 ogonek 333 caron 333 emdash 1000 AE 889 ordfeminine 276 Lslash 611 Oslash 722 OE 889 ordmasculine 310 ae 667 dotlessi 278 lslash 278 oslash 500 oe 722 germandbls 500 copyright 760 registered 760 trademark 980 degree 400 plusminus 564 multiply 564 divide 564 Euro 500 brokenbar 200 logicalnot 564 mu 500 onesuperior 300 twosuperior 300 threesuperior 300 onequarter 750 onehalf 750 threequarters 750 Eth 722 eth 500 Thorn 556 thorn 500 minus 564 nbspace 250");

    /// <summary>
    /// Used for Times with Bold alone; e.g. "W" is 1000 here against 944 in TimesRoman.
    /// </summary>
    private static readonly Dictionary<string, double> TimesBold = Parse(
"space 250 exclam 333 quotedbl 555 numbersign 500 dollar 500 percent 1000 ampersand 833 quoteright 333 parenleft 333 parenright 333 asterisk 500 plus 570 comma 250 hyphen 333 period 250 slash 278 zero 500 one 500 two 500 three 500 four 500 five 500 six 500 seven 500 eight 500 nine 500 colon 333 semicolon 333 less 570 equal 570 greater 570 question 500 at 930 A 722 B 667 C 722 D 722 E 667 F 611 G 778 H 778 I 389 J 500 K 778 L 667 M 944 N 722 O 778 P 611 Q 778 R 722 S 556 T 667 U 722 V 722 W 1000 X 722 Y 722 Z 667 bracketleft 333 backslash 278 bracketright 333 asciicircum 581 underscore 500 quoteleft 333 a 500 b 556 c 444 d 556 e 444 f 333 g 500 h 556 i 278 j 333 k 556 l 278 m 833 n 556 o 500 p 556 q 556 r 444 s 389 t 333 u 556 v 500 w 722 x 500 y 500 z 444 braceleft 394 bar 220 braceright 394 asciitilde 520 exclamdown 333 cent 500 sterling 500 fraction 167 yen 500 florin 500 section 500 currency 500 quotesingle 278 quotedblleft 500 guillemotleft 500 guilsinglleft 333 guilsinglright 333 fi 556 fl 556 endash 500 dagger 500 daggerdbl 500 periodcentered 250 paragraph 540 bullet 350 quotesinglbase 333 quotedblbase 500 quotedblright 500 guillemotright 500 ellipsis 1000 perthousand 1000 questiondown 500 grave 333 acute 333 circumflex 333 tilde 333 macron 333 breve 333 dotaccent 333 dieresis 333 ring 333 cedilla 333 hungarumlaut 333 ogonek 333 caron 333 emdash 1000 AE 1000 ordfeminine 300 Lslash 667 Oslash 778 OE 1000 ordmasculine 330 ae 722 dotlessi 278 lslash 278 oslash 500 oe 722 germandbls 556 copyright 747 registered 747 trademark 1000 degree 400 plusminus 570 multiply 570 divide 570 Euro 500 brokenbar 220 logicalnot 570 mu 556 onesuperior 300 twosuperior 300 threesuperior 300 onequarter 750 onehalf 750 threequarters 750 Eth 722 eth 500 Thorn 611 thorn 556 minus 570 nbspace 250");

    /// <summary>
    /// Used for Times with Italic alone; several capitals are narrower than roman, e.g. "A" 611
    /// against 722.
    /// </summary>
    private static readonly Dictionary<string, double> TimesItalic = Parse(
"space 250 exclam 333 quotedbl 420 numbersign 500 dollar 500 percent 833 ampersand 778 quoteright 333 parenleft 333 parenright 333 asterisk 500 plus 675 comma 250 hyphen 333 period 250 slash 278 zero 500 one 500 two 500 three 500 four 500 five 500 six 500 seven 500 eight 500 nine 500 colon 333 semicolon 333 less 675 equal 675 greater 675 question 500 at 920 A 611 B 611 C 667 D 722 E 611 F 611 G 722 H 722 I 333 J 444 K 667 L 556 M 833 N 667 O 722 P 611 Q 722 R 611 S 500 T 556 U 722 V 611 W 833 X 611 Y 556 Z 556 bracketleft 389 backslash 278 bracketright 389 asciicircum 422 underscore 500 quoteleft 333 a 500 b 500 c 444 d 500 e 444 f 278 g 500 h 500 i 278 j 278 k 444 l 278 m 722 n 500 o 500 p 500 q 500 r 389 s 389 t 278 u 500 v 444 w 667 x 444 y 444 z 389 braceleft 400 bar 275 braceright 400 asciitilde 541 exclamdown 389 cent 500 sterling 500 fraction 167 yen 500 florin 500 section 500 currency 500 quotesingle 214 quotedblleft 556 guillemotleft 500 guilsinglleft 333 guilsinglright 333 fi 500 fl 500 endash 500 dagger 500 daggerdbl 500 periodcentered 250 paragraph 523 bullet 350 quotesinglbase 333 quotedblbase 556 quotedblright 556 guillemotright 500 ellipsis 889 perthousand 1000 questiondown 500 grave 333 acute 333 circumflex 333 tilde 333 macron 333 breve 333 dotaccent 333 dieresis 333 ring 333 cedilla 333 hungarumlaut 333 ogonek 333 caron 333 emdash 889 AE 889 ordfeminine 276 Lslash 556 Oslash 722 OE 944 ordmasculine 310 ae 667 dotlessi 278 lslash 278 oslash 500 oe 667 germandbls 500 copyright 760 registered 760 trademark 980 degree 400 plusminus 675 multiply 675 divide 675 Euro 500 brokenbar 275 logicalnot 675 mu 500 onesuperior 300 twosuperior 300 threesuperior 300 onequarter 750 onehalf 750 threequarters 750 Eth 722 eth 500 Thorn 611 thorn 500 minus 675 nbspace 250");

    /// <summary>
    /// Used for Times only when both Bold and Italic are set.
    /// </summary>
    private static readonly Dictionary<string, double> TimesBoldItalic = Parse(
"space 250 exclam 389 quotedbl 555 numbersign 500 dollar 500 percent 833 ampersand 778 quoteright 333 parenleft 333 parenright 333 asterisk 500 plus 570 comma 250 hyphen 333 period 250 slash 278 zero 500 one 500 two 500 three 500 four 500 five 500 six 500 seven 500 eight 500 nine 500 colon 333 semicolon 333 less 570 equal 570 greater 570 question 500 at 832 A 667 B 667 C 667 D 722 E 667 F 667 G 722 H 778 I 389 J 500 K 667 L 611 M 889 N 722 O 722 P 611 Q 722 R 667 S 556 T 611 U 722 V 667 W 889 X 667 Y 611 Z 611 bracketleft 333 backslash 278 bracketright 333 asciicircum 570 underscore 500 quoteleft 333 a 500 b 500 c 444 d 500 e 444 f 333 g 500 h 556 i 278 j 278 k 500 l 278 m 778 n 556 o 500 p 500 q 500 r 389 s 389 t 278 u 556 v 444 w 667 x 500 y 444 z 389 braceleft 348 bar 220 braceright 348 asciitilde 570 exclamdown 389 cent 500 sterling 500 fraction 167 yen 500 florin 500 section 500 currency 500 quotesingle 278 quotedblleft 500 guillemotleft 500 guilsinglleft 333 guilsinglright 333 fi 556 fl 556 endash 500 dagger 500 daggerdbl 500 periodcentered 250 paragraph 500 bullet 350 quotesinglbase 333 quotedblbase 500 quotedblright 500 guillemotright 500 ellipsis 1000 perthousand 1000 questiondown 500 grave 333 acute 333 circumflex 333 tilde 333 macron 333 breve 333 dotaccent 333 dieresis 333 ring 333 cedilla 333 hungarumlaut 333 ogonek 333 caron 333 emdash 1000 AE 944 ordfeminine 266 Lslash 611 Oslash 722 OE 944 ordmasculine 300 ae 722 dotlessi 278 lslash 278 oslash 500 oe 722 germandbls 500 copyright 747 registered 747 trademark 1000 degree 400 plusminus 570 multiply 570 divide 570 Euro 500 brokenbar 220 logicalnot 606 mu 576 onesuperior 300 twosuperior 300 threesuperior 300 onequarter 750 onehalf 750 threequarters 750 Eth 722 eth 500 Thorn 611 thorn 500 minus 606 nbspace 250");

    // Symbol and ZapfDingbats are coded by their own glyph names (not Standard-encoding
    // names), so the tables are keyed by those names and looked up directly.
    private static readonly Dictionary<string, double> SymbolWidths = Parse(
"space 250 exclam 333 universal 713 numbersign 500 existential 549 percent 833 ampersand 778 suchthat 439 parenleft 333 parenright 333 asteriskmath 500 plus 549 comma 250 minus 549 period 250 slash 278 zero 500 one 500 two 500 three 500 four 500 five 500 six 500 seven 500 eight 500 nine 500 colon 278 semicolon 278 less 549 equal 549 greater 549 question 444 congruent 549 Alpha 722 Beta 667 Chi 722 Delta 612 Epsilon 611 Phi 763 Gamma 603 Eta 722 Iota 333 theta1 631 Kappa 722 Lambda 686 Mu 889 Nu 722 Omicron 722 Pi 768 Theta 741 Rho 556 Sigma 592 Tau 611 Upsilon 690 sigma1 439 Omega 768 Xi 645 Psi 795 Zeta 611 bracketleft 333 therefore 863 bracketright 333 perpendicular 658 underscore 500 radicalex 500 alpha 631 beta 549 chi 549 delta 494 epsilon 439 phi 521 gamma 411 eta 603 iota 329 phi1 603 kappa 549 lambda 549 mu 576 nu 521 omicron 549 pi 549 theta 521 rho 549 sigma 603 tau 439 upsilon 576 omega1 713 omega 686 xi 493 psi 686 zeta 494 braceleft 480 bar 200 braceright 480 similar 549 Euro 750 Upsilon1 620 minute 247 lessequal 549 fraction 167 infinity 713 florin 500 club 753 diamond 753 heart 753 spade 753 arrowboth 1042 arrowleft 987 arrowup 603 arrowright 987 arrowdown 603 degree 400 plusminus 549 second 411 greaterequal 549 multiply 549 proportional 713 partialdiff 494 bullet 460 divide 549 notequal 549 equivalence 549 approxequal 549 ellipsis 1000 arrowvertex 603 arrowhorizex 1000 carriagereturn 658 aleph 823 Ifraktur 686 Rfraktur 795 weierstrass 987 circlemultiply 768 circleplus 768 emptyset 823 intersection 768 union 768 propersuperset 713 reflexsuperset 713 notsubset 713 propersubset 713 reflexsubset 713 element 713 notelement 713 angle 768 gradient 713 registerserif 790 copyrightserif 790 trademarkserif 890 product 823 radical 549 dotmath 250 logicalnot 713 logicaland 603 logicalor 603 arrowdblboth 1042 arrowdblleft 987 arrowdblup 603 arrowdblright 987 arrowdbldown 603 lozenge 494 angleleft 329 registersans 790 copyrightsans 790 trademarksans 786 summation 713 parenlefttp 384 parenleftex 384 parenleftbt 384 bracketlefttp 384 bracketleftex 384 bracketleftbt 384 bracelefttp 494 braceleftmid 494 braceleftbt 494 braceex 494 angleright 329 integral 274 integraltp 686 integralex 686 integralbt 686 parenrighttp 384 parenrightex 384 parenrightbt 384 bracketrighttp 384 bracketrightex 384 bracketrightbt 384 bracerighttp 494 bracerightmid 494 bracerightbt 494");

    /// <summary>
    /// Keyed by the font's own "a"-numbered glyph names plus "space". A name that is not here and
    /// that the later steps in Width cannot resolve gets the ZapfDingbats default of 800.
    /// </summary>
    private static readonly Dictionary<string, double> ZapfWidths = Parse(
"space 278 a1 974 a2 961 a202 974 a3 980 a4 719 a5 789 a119 790 a118 791 a117 690 a11 960 a12 939 a13 549 a14 855 a15 911 a16 933 a105 911 a17 945 a18 974 a19 755 a20 846 a21 762 a22 761 a23 571 a24 677 a25 763 a26 760 a27 759 a28 754 a6 494 a7 552 a8 537 a9 577 a10 692 a29 786 a30 788 a31 788 a32 790 a33 793 a34 794 a35 816 a36 823 a37 789 a38 841 a39 823 a40 833 a41 816 a42 831 a43 923 a44 744 a45 723 a46 749 a47 790 a48 792 a49 695 a50 776 a51 768 a52 792 a53 759 a54 707 a55 708 a56 682 a57 701 a58 826 a59 815 a60 789 a61 789 a62 707 a63 687 a64 696 a65 689 a66 786 a67 787 a68 713 a69 791 a70 785 a71 791 a72 873 a73 761 a74 762 a203 762 a75 759 a204 759 a76 892 a77 892 a78 788 a79 784 a81 438 a82 138 a83 277 a84 415 a97 392 a98 392 a99 668 a100 668 a89 390 a90 390 a93 317 a94 317 a91 276 a92 276 a205 509 a85 509 a206 410 a86 410 a87 234 a88 234 a95 334 a96 334 a101 732 a102 544 a103 544 a104 910 a106 667 a107 760 a108 760 a112 776 a111 595 a110 694 a109 626 a120 788 a121 788 a122 788 a123 788 a124 788 a125 788 a126 788 a127 788 a128 788 a129 788 a130 788 a131 788 a132 788 a133 788 a134 788 a135 788 a136 788 a137 788 a138 788 a139 788 a140 788 a141 788 a142 788 a143 788 a144 788 a145 788 a146 788 a147 788 a148 788 a149 788 a150 788 a151 788 a152 788 a153 788 a154 788 a155 788 a156 788 a157 788 a158 788 a159 788 a160 894 a161 838 a163 1016 a164 458 a196 748 a165 924 a192 748 a166 918 a167 927 a168 928 a169 928 a170 834 a171 873 a172 828 a173 924 a162 924 a174 917 a175 930 a176 931 a177 463 a178 883 a179 836 a193 836 a180 867 a199 867 a181 696 a200 696 a182 874 a201 874 a183 760 a184 946 a197 771 a185 865 a194 771 a198 888 a186 967 a195 888 a187 831 a188 873 a189 927 a190 970 a191 918");
}
