/*
 * Holds five 256-entry glyph-name tables, each built once as a static field by Table from runs of
 * space-separated names, with each run laid down from its start code. Codes that no run reaches,
 * such as those below 0x20, and codes marked "_" stay null, so looking up an unused code yields
 * null rather than a name. Entries are indexed directly by the code byte: for instance
 * WinAnsi[0x80] is "Euro" and WinAnsi[0x81] is null. ByName resolves only StandardEncoding,
 * WinAnsiEncoding and MacRomanEncoding, and any other name yields null. The Symbol and
 * ZapfDingbats tables are reached only through their fields.
 */
namespace Garrobex.Pdf.Fonts;

/// <summary>
/// The standard simple-font encodings of PDF (ISO 32000 Annex D): 256 glyph names per table,
/// indexed by character code, null where the code is unused.
/// </summary>
public static class Encodings
{
    /// <summary>Adobe StandardEncoding, the built-in encoding of most Latin Type 1 fonts.</summary>
    public static readonly string?[] Standard = Table(
        (0x20, "space exclam quotedbl numbersign dollar percent ampersand quoteright parenleft parenright asterisk plus comma hyphen period slash "
            + "zero one two three four five six seven eight nine colon semicolon less equal greater question "
            + "at A B C D E F G H I J K L M N O "
            + "P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore "
            + "quoteleft a b c d e f g h i j k l m n o "
            + "p q r s t u v w x y z braceleft bar braceright asciitilde _"),
        (0xA0, "_ exclamdown cent sterling fraction yen florin section currency quotesingle quotedblleft guillemotleft guilsinglleft guilsinglright fi fl "
            + "_ endash dagger daggerdbl periodcentered _ paragraph bullet quotesinglbase quotedblbase quotedblright guillemotright ellipsis perthousand _ questiondown "
            + "_ grave acute circumflex tilde macron breve dotaccent dieresis _ ring cedilla _ hungarumlaut ogonek caron "
            + "emdash _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ "
            + "_ AE _ ordfeminine _ _ _ _ Lslash Oslash OE ordmasculine _ _ _ _ "
            + "_ ae _ _ _ dotlessi _ _ lslash oslash oe germandbls _ _ _ _"));

    /// <summary>WinAnsiEncoding (Windows code page 1252).</summary>
    public static readonly string?[] WinAnsi = Table(
        (0x20, "space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash "
            + "zero one two three four five six seven eight nine colon semicolon less equal greater question "
            + "at A B C D E F G H I J K L M N O "
            + "P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore "
            + "grave a b c d e f g h i j k l m n o "
            + "p q r s t u v w x y z braceleft bar braceright asciitilde _ "
            + "Euro _ quotesinglbase florin quotedblbase ellipsis dagger daggerdbl circumflex perthousand Scaron guilsinglleft OE _ Zcaron _ "
            + "_ quoteleft quoteright quotedblleft quotedblright bullet endash emdash tilde trademark scaron guilsinglright oe _ zcaron Ydieresis "
            + "space exclamdown cent sterling currency yen brokenbar section dieresis copyright ordfeminine guillemotleft logicalnot hyphen registered macron "
            + "degree plusminus twosuperior threesuperior acute mu paragraph periodcentered cedilla onesuperior ordmasculine guillemotright onequarter onehalf threequarters questiondown "
            + "Agrave Aacute Acircumflex Atilde Adieresis Aring AE Ccedilla Egrave Eacute Ecircumflex Edieresis Igrave Iacute Icircumflex Idieresis "
            + "Eth Ntilde Ograve Oacute Ocircumflex Otilde Odieresis multiply Oslash Ugrave Uacute Ucircumflex Udieresis Yacute Thorn germandbls "
            + "agrave aacute acircumflex atilde adieresis aring ae ccedilla egrave eacute ecircumflex edieresis igrave iacute icircumflex idieresis "
            + "eth ntilde ograve oacute ocircumflex otilde odieresis divide oslash ugrave uacute ucircumflex udieresis yacute thorn ydieresis"));

    /// <summary>MacRomanEncoding as PDF defines it (Mac OS Roman without its 15 symbol-font codes, currency at 0xDB).</summary>
    public static readonly string?[] MacRoman = Table(
        (0x20, "space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash "
            + "zero one two three four five six seven eight nine colon semicolon less equal greater question "
            + "at A B C D E F G H I J K L M N O "
            + "P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore "
            + "grave a b c d e f g h i j k l m n o "
            + "p q r s t u v w x y z braceleft bar braceright asciitilde _ "
            + "Adieresis Aring Ccedilla Eacute Ntilde Odieresis Udieresis aacute agrave acircumflex adieresis atilde aring ccedilla eacute egrave "
            + "ecircumflex edieresis iacute igrave icircumflex idieresis ntilde oacute ograve ocircumflex odieresis otilde uacute ugrave ucircumflex udieresis "
            + "dagger degree cent sterling section bullet paragraph germandbls registered copyright trademark acute dieresis _ AE Oslash "
            + "_ plusminus _ _ yen mu _ _ _ _ _ ordfeminine ordmasculine _ ae oslash "
            + "questiondown exclamdown logicalnot _ florin _ _ guillemotleft guillemotright ellipsis space Agrave Atilde Otilde OE oe "
            + "endash emdash quotedblleft quotedblright quoteleft quoteright divide _ ydieresis Ydieresis fraction currency guilsinglleft guilsinglright fi fl "
            + "daggerdbl periodcentered quotesinglbase quotedblbase perthousand Acircumflex Ecircumflex Aacute Edieresis Egrave Iacute Icircumflex Idieresis Igrave Oacute Ocircumflex "
            + "_ Ograve Uacute Ucircumflex Ugrave dotlessi circumflex tilde macron breve dotaccent ring cedilla hungarumlaut ogonek caron"));

    /// <summary>The built-in encoding of the standard Symbol font.</summary>
    public static readonly string?[] Symbol = Table(
        (0x20, "space exclam universal numbersign existential percent ampersand suchthat parenleft parenright asteriskmath plus comma minus period slash "
            + "zero one two three four five six seven eight nine colon semicolon less equal greater question "
            + "congruent Alpha Beta Chi Delta Epsilon Phi Gamma Eta Iota theta1 Kappa Lambda Mu Nu Omicron "
            + "Pi Theta Rho Sigma Tau Upsilon sigma1 Omega Xi Psi Zeta bracketleft therefore bracketright perpendicular underscore "
            + "radicalex alpha beta chi delta epsilon phi gamma eta iota phi1 kappa lambda mu nu omicron "
            + "pi theta rho sigma tau upsilon omega1 omega xi psi zeta braceleft bar braceright similar _"),
        (0xA0, "Euro Upsilon1 minute lessequal fraction infinity florin club diamond heart spade arrowboth arrowleft arrowup arrowright arrowdown "
            + "degree plusminus second greaterequal multiply proportional partialdiff bullet divide notequal equivalence approxequal ellipsis arrowvertex arrowhorizex carriagereturn "
            + "aleph Ifraktur Rfraktur weierstrass circlemultiply circleplus emptyset intersection union propersuperset reflexsuperset notsubset propersubset reflexsubset element notelement "
            + "angle gradient registerserif copyrightserif trademarkserif product radical dotmath logicalnot logicaland logicalor arrowdblboth arrowdblleft arrowdblup arrowdblright arrowdbldown "
            + "lozenge angleleft registersans copyrightsans trademarksans summation parenlefttp parenleftex parenleftbt bracketlefttp bracketleftex bracketleftbt bracelefttp braceleftmid braceleftbt braceex "
            + "_ angleright integral integraltp integralex integralbt parenrighttp parenrightex parenrightbt bracketrighttp bracketrightex bracketrightbt bracerighttp bracerightmid bracerightbt _"));

    /// <summary>The built-in encoding of the standard ZapfDingbats font.</summary>
    public static readonly string?[] ZapfDingbats = Table(
        (0x20, "space a1 a2 a202 a3 a4 a5 a119 a118 a117 a11 a12 a13 a14 a15 a16 "
            + "a105 a17 a18 a19 a20 a21 a22 a23 a24 a25 a26 a27 a28 a6 a7 a8 "
            + "a9 a10 a29 a30 a31 a32 a33 a34 a35 a36 a37 a38 a39 a40 a41 a42 "
            + "a43 a44 a45 a46 a47 a48 a49 a50 a51 a52 a53 a54 a55 a56 a57 a58 "
            + "a59 a60 a61 a62 a63 a64 a65 a66 a67 a68 a69 a70 a71 a72 a73 a74 "
            + "a203 a75 a204 a76 a77 a78 a79 a81 a82 a83 a84 a97 a98 a99 a100 _ "
            + "a89 a90 a93 a94 a91 a92 a205 a85 a206 a86 a87 a88 a95 a96 _ _"),
        (0xA0, "_ a101 a102 a103 a104 a106 a107 a108 a112 a111 a110 a109 a120 a121 a122 a123 "
            + "a124 a125 a126 a127 a128 a129 a130 a131 a132 a133 a134 a135 a136 a137 a138 a139 "
            + "a140 a141 a142 a143 a144 a145 a146 a147 a148 a149 a150 a151 a152 a153 a154 a155 "
            + "a156 a157 a158 a159 a160 a161 a163 a164 a196 a165 a192 a166 a167 a168 a169 a170 "
            + "a171 a172 a173 a162 a174 a175 a176 a177 a178 a179 a193 a180 a199 a181 a200 a182 "
            + "_ a201 a183 a184 a197 a185 a194 a198 a186 a195 a187 a188 a189 a190 a191 _"));

    /// <summary>The table for a PDF encoding name (/Encoding or /BaseEncoding), or null when it is not one of them.</summary>
    public static string?[]? ByName(string encodingName) => encodingName switch
    {
        "StandardEncoding" => Standard,
        "WinAnsiEncoding" => WinAnsi,
        "MacRomanEncoding" => MacRoman,
        _ => null,
    };

    /// <summary>Builds a table from runs of space-separated names starting at a code; "_" marks an unused code.</summary>
    private static string?[] Table(params (int Start, string Names)[] runs)
    {
        // All 256 slots start null, and only codes that a run reaches get a name. A single run
        // from 0x20 with 224 names fills 0x20 through 0xFF exactly.
        var table = new string?[256];
        // Runs are applied in order, so where two runs cover the same code the later one wins. A
        // gap between runs stays null, as 0x80 to 0x9F do in Standard, whose first run ends at
        // 0x7F and whose second starts at 0xA0.
        foreach (var (start, names) in runs)
        {
            // A run's first name lands on its start code. In Standard, space sits at 0x20, and in
            // the second run exclamdown sits at 0xA1, after the "_" at 0xA0.
            int code = start;
            // RemoveEmptyEntries lets the concatenated pieces carry doubled or trailing spaces
            // without shifting any code. Each remaining name, "_" included, takes exactly one
            // code.
            foreach (var name in names.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // "_" holds a code's place: the position still counts, but the slot is stored as
                // null and reads as unused.
                table[code] = name == "_" ? null : name;
                // Nothing bounds the code. A run whose names pass code 255 throws
                // IndexOutOfRangeException, and because Table runs in the static initializer, that
                // surfaces as a TypeInitializationException on first use of Encodings.
                code++;
            }
        }
        // The array is returned as is and stored in a static readonly field. readonly fixes the
        // field, not its entries, and every lookup shares this one array.
        return table;
    }
}
