/*
 * Runs AcroForm calculate scripts and applies display formats by matching a few fixed script
 * patterns rather than running JavaScript. RunCalculations picks an order from /CO, or else takes
 * every field with a C action, and reads each script through GetScript. Evaluate either aggregates
 * named fields for AFSimple_Calculate or turns getField references into numbers and parses the
 * event.value expression. Results go through FormatNumber and are written straight into /V, after
 * which the field is marked dirty and its appearance is regenerated. FormatForDisplay separately
 * reads the F action and applies a number, percent or date pattern.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Forms;

/// <summary>
/// AcroForm calculation order (/CO) plus the common AFSimple_Calculate patterns, without
/// a JavaScript engine. Anything more exotic stays unevaluated, which is the same as the
/// field being a plain value.
/// </summary>
public static class FieldCalculator
{
    /// <summary>
    /// Group 1 is the function name, and the field list is in group 3 for new Array(...), group 4
    /// for one quoted string, or group 5 for a bracketed list; for example,
    /// AFSimple_Calculate("SUM", new Array("a","b")) gives SUM and "a","b".
    /// </summary>
    private static readonly Regex SimpleCalc = new(
        """AFSimple_Calculate\s*\(\s*"(\w+)"\s*,\s*(new\s+Array\s*\(([^)]*)\)|"([^"]*)"|\[([^\]]*)\])""",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Captures only the right-hand side of the first event.value assignment, up to its first
    /// semicolon.
    /// </summary>
    private static readonly Regex EventValue = new(
        """event\.value\s*=\s*([^;]+);?""", RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1 is the field name in getField("name").value, with or without a this. prefix.
    /// </summary>
    private static readonly Regex GetFieldRef = new(
        """(?:this\.)?getField\s*\(\s*"([^"]+)"\s*\)\s*\.\s*value""", RegexOptions.IgnoreCase);

    /// <summary>
    /// The flag is per thread, so the guard only stops reentry on the thread that is already
    /// running.
    /// </summary>
    [ThreadStatic] private static bool _running;

    /// <summary>Recompute everything in /CO except the field that just changed.</summary>
    public static void RunCalculations(AcroForm form, FormField? changed)
    {
        if (_running) return; // a calculation set a value which set another value — stop here
        _running = true;
        try
        {
            IEnumerable<FormField> order;
            // /CO entries are matched to fields by dictionary identity, in array order; entries
            // that do not resolve to a dictionary are skipped.
            var coArray = form.Dictionary.GetArray("CO");
            if (coArray is not null)
            {
                var list = new List<FormField>();
                for (int i = 0; i < coArray.Count; i++)
                {
                    var d = coArray.GetDictionary(i);
                    if (d is not null) list.AddRange(form.Fields.Where(f => ReferenceEquals(f.Dictionary, d)));
                }
                order = list;
            }
            else
            {
                // Without /CO the form's own field order is used, and only fields that have a C
                // action are included.
                order = form.Fields.Where(f => GetScript(f, "C") is not null);
            }

            foreach (var field in order)
            {
                // The field that triggered the run is not recomputed, so its value stays as it was
                // set.
                if (ReferenceEquals(field, changed)) continue;
                string? script = GetScript(field, "C");
                if (script is null) continue;
                double? result = Evaluate(form, script);
                if (result is null) continue; // can't evaluate → leave as-is
                string text = FormatNumber(result.Value, field);
                // Writing only on change avoids marking the document dirty and regenerating
                // appearances for values that did not move.
                if (text != field.Value) SetSilently(field, text);
            }
        }
        finally { _running = false; }
    }

    private static void SetSilently(FormField field, string value)
    {
        field.Dictionary.Set("V", new PdfString(value));
        field.Form.Document.MarkDirty(field.Dictionary);
        field.Form.RegenerateAppearances(field);
    }

    public static string? GetScript(FormField field, string kind)
    {
        // The field's own /AA takes precedence, and the parent's is used only when the field has
        // none.
        var aa = field.Dictionary.GetDictionary("AA") ?? field.Parent?.Dictionary.GetDictionary("AA");
        var action = aa?.GetDictionary(kind);
        // Only JavaScript actions count; stream script bytes are decoded and read as Latin-1.
        if (action is null || action.GetNameValue("S") != "JavaScript") return null;
        return action.Get("JS") switch
        {
            PdfString s => s.ToText(),
            PdfStream str => Encoding.Latin1.GetString(str.GetDecodedData()),
            _ => null,
        };
    }

    public static double? Evaluate(AcroForm form, string js)
    {
        var m = SimpleCalc.Match(js);
        if (m.Success)
        {
            // Upper-casing lets the switch below match the function name regardless of its case.
            string fn = m.Groups[1].Value.ToUpperInvariant();
            string list = m.Groups[3].Success ? m.Groups[3].Value
                : m.Groups[4].Success ? m.Groups[4].Value
                : m.Groups[5].Value;
            var values = new List<double>();
            foreach (var part in list.Split(','))
            {
                // Quotes and spaces around each name are removed; names with no matching field are
                // skipped, so AVG averages only the fields that were found.
                string name = part.Trim().Trim('"', '\'', ' ');
                if (name.Length == 0) continue;
                var f = form[name];
                if (f is not null) values.Add(ToNumber(f.Value));
            }
            // This runs before the function is chosen, so a list with no resolvable fields yields
            // 0.
            if (values.Count == 0) return 0;
            return fn switch
            {
                "SUM" => values.Sum(),
                "AVG" => values.Average(),
                "PRD" => values.Aggregate(1d, (a, b) => a * b),
                "MIN" => values.Min(),
                "MAX" => values.Max(),
                _ => null,
            };
        }

        var ev = EventValue.Match(js);
        if (ev.Success)
        {
            // Each field reference becomes a round-trip invariant literal; for example, a value of
            // "$1,234.50" becomes 1234.5, and a missing field becomes 0.
            string expr = GetFieldRef.Replace(ev.Groups[1].Value, mm =>
            {
                var f = form[mm.Groups[1].Value];
                return ToNumber(f?.Value ?? "").ToString("R", CultureInfo.InvariantCulture);
            });
            return new ExpressionParser(expr).Parse();
        }
        return null;
    }

    /// <summary>
    /// Keeps the digits and the first decimal point, and treats ',' as the decimal point only when
    /// the text has no '.'; for example, "12,5" gives 12.5 and "(12)" gives -12. A leading '-' or
    /// surrounding parentheses make the result negative, and unparseable text gives 0.
    /// </summary>
    public static double ToNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        string t = text.Trim();
        bool negative = t.StartsWith('-') || (t.StartsWith('(') && t.EndsWith(')'));
        var sb = new StringBuilder();
        bool hasDecimal = t.Contains('.');
        foreach (char c in t)
        {
            if (char.IsDigit(c)) sb.Append(c);
            else if (c == '.' || (c == ',' && !hasDecimal)) { if (!sb.ToString().Contains('.')) sb.Append('.'); }
        }
        return double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? (negative ? -v : v) : 0;
    }

    /// <summary>
    /// Recursive descent with left-associative levels: Expr handles + and -, Term handles *, / and
    /// %, Unary handles signs, and Primary handles numbers, parentheses and Math functions.
    /// </summary>
    private sealed class ExpressionParser(string s)
    {
        private int _p;
        public double? Parse()
        {
            try
            {
                double v = Expr();
                SkipWs();
                // Input left unconsumed makes the result null; any exception, such as an unknown
                // token, a malformed number or an unknown Math function, also yields null.
                return _p < s.Length ? null : v;
            }
            catch { return null; }
        }

        private void SkipWs() { while (_p < s.Length && char.IsWhiteSpace(s[_p])) _p++; }

        /// <summary>
        /// Skips whitespace before testing, so callers never need to skip it themselves.
        /// </summary>
        private bool Eat(char c) { SkipWs(); if (_p < s.Length && s[_p] == c) { _p++; return true; } return false; }

        private double Expr()
        {
            double v = Term();
            while (true)
            {
                if (Eat('+')) v += Term();
                else if (Eat('-')) v -= Term();
                else return v;
            }
        }

        private double Term()
        {
            double v = Unary();
            while (true)
            {
                // Division or modulo by zero yields 0 instead of Infinity or NaN.
                if (Eat('*')) v *= Unary();
                else if (Eat('/')) { double d = Unary(); v = d == 0 ? 0 : v / d; }
                else if (Eat('%')) { double d = Unary(); v = d == 0 ? 0 : v % d; }
                else return v;
            }
        }

        private double Unary()
        {
            // Recursing allows stacked signs, so "--2" evaluates to 2.
            if (Eat('-')) return -Unary();
            if (Eat('+')) return Unary();
            return Primary();
        }

        private double Primary()
        {
            SkipWs();
            if (Eat('('))
            {
                double v = Expr();
                // The result of Eat is ignored, so a missing closing parenthesis at the end of the
                // input is accepted.
                Eat(')');
                return v;
            }
            if (_p < s.Length && (char.IsDigit(s[_p]) || s[_p] == '.'))
            {
                int start = _p;
                // A '+' or '-' is taken as part of the number only right after e or E, so "1e-3"
                // is one literal while "1-3" stops before the minus.
                while (_p < s.Length && (char.IsDigit(s[_p]) || s[_p] == '.' || s[_p] is 'e' or 'E'
                    || (s[_p] is '-' or '+' && (s[_p - 1] is 'e' or 'E')))) _p++;
                return double.Parse(s[start.._p], CultureInfo.InvariantCulture);
            }
            // Math.xxx(...)
            if (s.AsSpan(_p).StartsWith("Math."))
            {
                // Skips the five characters of "Math."; the function name is then matched
                // case-sensitively.
                _p += 5;
                int start = _p;
                while (_p < s.Length && char.IsLetter(s[_p])) _p++;
                string fn = s[start.._p];
                Eat('(');
                var args = new List<double> { Expr() };
                while (Eat(',')) args.Add(Expr());
                Eat(')');
                // round uses away-from-zero, so Math.round(2.5) gives 3 and Math.round(-2.5) gives
                // -3; pow with a single argument uses exponent 1.
                return fn switch
                {
                    "round" => Math.Round(args[0], MidpointRounding.AwayFromZero),
                    "floor" => Math.Floor(args[0]),
                    "ceil" => Math.Ceiling(args[0]),
                    "abs" => Math.Abs(args[0]),
                    "min" => args.Min(),
                    "max" => args.Max(),
                    "sqrt" => Math.Sqrt(args[0]),
                    "pow" => Math.Pow(args[0], args.Count > 1 ? args[1] : 1),
                    _ => throw new InvalidOperationException(),
                };
            }
            throw new InvalidOperationException("unexpected token");
        }
    }

    /// <summary>AFNumber_Format(nDec, sepStyle, negStyle, currStyle, strCurrency, bCurrencyPrepend)</summary>
    private static readonly Regex NumberFormat = new(
        """AFNumber_Format\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*"([^"]*)"\s*,\s*(true|false)""",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1 is the number of decimals and group 2 is the separator style, passed on as sepStyle.
    /// </summary>
    private static readonly Regex PercentFormat = new(
        """AFPercent_Format\s*\(\s*(\d+)\s*,\s*(\d+)""", RegexOptions.IgnoreCase);

    /// <summary>AFDate_FormatEx("yyyy-mm-dd"): Acrobat's m is the month and M the minute, the other way round from .NET.</summary>
    private static readonly Regex DateFormat = new(
        @"AFDate_FormatEx\s*\(\s*""([^""]+)""", RegexOptions.IgnoreCase);

    public static string FormatForDisplay(FormField field, string value)
    {
        string? script = GetScript(field, "F");
        // With no F script or an empty value the text is returned unchanged; otherwise the number,
        // percent and date patterns are tried in that order and the first match wins.
        if (script is null || value.Length == 0) return value;
        var m = NumberFormat.Match(script);
        if (m.Success)
        {
            int dec = int.Parse(m.Groups[1].Value);
            int sep = int.Parse(m.Groups[2].Value);
            int neg = int.Parse(m.Groups[3].Value);
            string currency = m.Groups[5].Value;
            bool prepend = m.Groups[6].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            double v = ToNumber(value);
            // The absolute value is formatted first, then the currency is added, then the negative
            // style; for example, -1234.5 with 2 decimals, style 0 and a prepended "$" gives
            // "-$1,234.50", or "($1,234.50)" with negStyle 2 or 3.
            string body = FormatWithSeparators(Math.Abs(v), dec, sep);
            body = prepend ? currency + body : body + currency;
            if (v < 0) body = neg switch { 1 => body, 2 => "(" + body + ")", 3 => "(" + body + ")", _ => "-" + body };
            return body;
        }
        m = PercentFormat.Match(script);
        if (m.Success)
        {
            int dec = int.Parse(m.Groups[1].Value);
            int sep = int.Parse(m.Groups[2].Value);
            // The value is scaled by 100, so "0.256" with 1 decimal gives "25.6%".
            return FormatWithSeparators(ToNumber(value) * 100, dec, sep) + "%";
        }
        m = DateFormat.Match(script);
        // Swapping m and M maps "yyyy-mm-dd" to "yyyy-MM-dd"; if the value does not parse as a
        // date it is returned unchanged.
        if (m.Success && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime date))
            return date.ToString(string.Concat(m.Groups[1].Value.Select(c => c == 'm' ? 'M' : c == 'M' ? 'm' : c)), CultureInfo.InvariantCulture);
        return value;
    }

    private static string FormatWithSeparators(double v, int decimals, int sepStyle)
    {
        // sepStyle: 0 = 1,234.56   1 = 1234.56   2 = 1.234,56   3 = 1234,56
        string f = v.ToString("F" + decimals, CultureInfo.InvariantCulture);
        // Invariant "F" output always uses '.' as the decimal point, so splitting on it separates
        // the integer and fractional digits; with 0 decimals there is no fractional part.
        var parts = f.Split('.');
        string intPart = parts[0];
        string frac = parts.Length > 1 ? parts[1] : "";
        if (sepStyle is 0 or 2)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < intPart.Length; i++)
            {
                // A separator goes before each digit that has a multiple of three digits after it,
                // so "1234567" becomes "1,234,567".
                if (i > 0 && (intPart.Length - i) % 3 == 0) sb.Append(sepStyle == 0 ? ',' : '.');
                sb.Append(intPart[i]);
            }
            intPart = sb.ToString();
        }
        char decSep = sepStyle is 2 or 3 ? ',' : '.';
        return frac.Length > 0 ? intPart + decSep + frac : intPart;
    }

    private static string FormatNumber(double v, FormField target)
    {
        // NaN and infinite results are written as an empty value.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "";
        // Rounding to 6 places before the "0.######" format drops floating-point noise and
        // trailing zeros; for example, 0.1+0.2 gives "0.3" and 2.50 gives "2.5".
        v = Math.Round(v, 6);
        return v.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
