/*
 * Turns PDF function definitions into evaluable objects and runs them for callers such as shadings
 * and tint transforms. Parse resolves the object and picks a subclass by /FunctionType. An array
 * becomes an ArrayFunction, and stitching functions call Parse again for their parts, with a
 * per-thread depth counter limiting how deep that nesting goes. Evaluate is the one public entry
 * for every subclass: it clamps inputs to Domain, calls EvaluateCore, turns any exception into
 * zero outputs, clamps to Range and replaces NaN or infinite values with zero. PostScript programs
 * are parsed into an instruction tree once, at construction, and interpreted on each call.
 */
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Functions;

/// <summary>
/// A PDF function per ISO 32000 §7.10 — a mathematical mapping from m input values in
/// /Domain to n output values in /Range, used for shadings, tint transforms and similar.
/// The concrete types correspond to the standard <c>/FunctionType</c> values, and
/// <see cref="ArrayFunction"/> covers the "array of single-output functions" form.
/// </summary>
/// <remarks>
/// Input clamping to /Domain and output clamping to /Range are applied here so the
/// concrete functions never need to repeat them.
/// </remarks>
public abstract class PdfFunction
{
    /// <summary>Maximum nesting of sub-functions (arrays and /Functions entries).</summary>
    private const int MaxParseDepth = 16;

    /// <summary>
    /// Marked per-thread so parses running on different threads each keep their own nesting count
    /// instead of sharing one.
    /// </summary>
    [ThreadStatic]
    private static int _parseDepth;

    /// <summary>
    /// Protected, so instances come only from subclasses; Parse is how callers obtain one from a
    /// PDF object.
    /// </summary>
    protected PdfFunction()
    {
    }

    /// <summary>Input domain, stored as [min1, max1, min2, max2, ...].</summary>
    public double[] Domain { get; protected set; } = [0.0, 1.0];

    /// <summary>
    /// Optional output range, stored as [min1, max1, ...]. Typically output clamping is
    /// applied, so providing inappropriate values might produce incorrect results
    /// (see ISO 32000 §7.10). Null = unbounded.
    /// </summary>
    public double[]? Range { get; protected set; }

    /// <summary>Number of input dimensions (m).</summary>
    public int InputCount => Domain.Length / 2;

    /// <summary>Number of output dimensions (n); -1 when the function has no Range.</summary>
    public virtual int OutputCount => Range?.Length / 2 ?? -1;

    /// <summary>Evaluate with inputs clamped to Domain and outputs clamped to Range.</summary>
    public double[] Evaluate(params double[] inputs)
    {
        // The result is sized by Domain, not by the caller's array: extra inputs are dropped,
        // missing ones become 0 before clamping. Min/Max accept reversed pairs, so Domain [1, 0]
        // with input 1.5 still clamps to 1.
        var clampedInputs = new double[InputCount];
        for (var i = 0; i < clampedInputs.Length; i++)
        {
            var x = i < inputs.Length ? inputs[i] : 0.0;
            clampedInputs[i] = Math.Clamp(x,
                Math.Min(Domain[2 * i], Domain[2 * i + 1]),
                Math.Max(Domain[2 * i], Domain[2 * i + 1]));
        }

        // PDF functions from real-world files can hit unusual edges (empty stacks,
        // degenerate sample tables); prefer a zero result over aborting rendering.
        double[] outputs;
        // Anything EvaluateCore throws, such as an index error from a short Encode or Decode
        // array, is caught here.
        try
        {
            outputs = EvaluateCore(clampedInputs);
        }
        catch
        {
            // OutputCount is -1 when there is no Range, so Max keeps the fallback at least one
            // element long.
            outputs = new double[Math.Max(1, OutputCount)];
        }

        if (Range != null)
        {
            // Only pairs present in both the output and Range are clamped; outputs beyond Range's
            // pairs pass through unchanged.
            var outs = Math.Min(outputs.Length, Range.Length / 2);
            for (var i = 0; i < outs; i++)
            {
                outputs[i] = Math.Clamp(outputs[i],
                    Math.Min(Range[2 * i], Range[2 * i + 1]),
                    Math.Max(Range[2 * i], Range[2 * i + 1]));
            }
        }

        // Math.Clamp returns NaN unchanged, and without a Range infinities are never clamped, so
        // this last pass is what guarantees finite results.
        for (var i = 0; i < outputs.Length; i++)
        {
            if (double.IsNaN(outputs[i]) || double.IsInfinity(outputs[i])) outputs[i] = 0.0;
        }

        return outputs;
    }

    /// <summary>Raw evaluation; the caller has already clamped the inputs to Domain.</summary>
    public abstract double[] EvaluateCore(double[] inputs);

    /// <summary>
    /// Parse a function from a dictionary or stream, returning null for malformed or
    /// unsupported definitions (captured in diagnostics).
    /// </summary>
    public static PdfFunction? Parse(PdfObject obj, IPdfResolver resolver, PdfDiagnostics? diagnostics = null)
    {
        // The check comes before the increment, so at most 16 Parse frames can be active on one
        // thread; the 17th nested call returns null.
        if (_parseDepth >= MaxParseDepth)
        {
            diagnostics?.Warn("Function nesting too deep");
            return null;
        }

        // The counter covers recursion through arrays and through the StitchingFunction
        // constructor, both of which call Parse.
        _parseDepth++;
        try
        {
            return ParseCore(obj, resolver, diagnostics);
        }
        finally
        {
            // Restored in finally so an exception cannot leave the count raised for later parses
            // on the same thread.
            _parseDepth--;
        }
    }

    private static PdfFunction? ParseCore(PdfObject obj, IPdfResolver resolver, PdfDiagnostics? diagnostics)
    {
        // Indirect references must be resolved before the type tests below can match.
        obj = resolver.Resolve(obj);

        // An array of functions, one per output component.
        if (obj is PdfArray array)
        {
            // Entries that fail to parse are skipped rather than padded, so each later part moves
            // down one output slot.
            var parts = new List<PdfFunction>(array.Count);
            for (var i = 0; i < array.Count; i++)
            {
                var part = Parse(array[i], resolver, diagnostics);
                if (part != null) parts.Add(part);
            }

            // A lone surviving part is returned unwrapped, which gives it its own Domain and
            // OutputCount.
            return parts.Count == 0 ? null :
                parts.Count == 1 ? parts[0] : new ArrayFunction(parts);
        }

        // Types 2 and 3 can be plain dictionaries; streams contribute their dictionary.
        var dict = obj as PdfDictionary ?? (obj as PdfStream)?.Dictionary;
        if (dict == null) return null;

        try
        {
            // A missing /FunctionType reads as -1 and ends in the unsupported branch.
            var type = dict.GetInt("FunctionType", -1);
            // Types 0 and 4 need stream data, so a bare dictionary claiming those types falls
            // through to null.
            PdfFunction? fn = type switch
            {
                0 when obj is PdfStream stream => new SampledFunction(stream, diagnostics),
                2 => new ExponentialFunction(dict),
                3 => new StitchingFunction(dict, resolver, diagnostics),
                4 when obj is PdfStream psStream => new PostScriptFunction(psStream, diagnostics),
                _ => null,
            };

            if (fn == null) diagnostics?.Warn($"Unsupported or malformed function type {type}");
            return fn;
        }
        catch (Exception ex)
        {
            // Constructor failures, such as a missing /Range or /Size, surface here as a warning
            // and a null function.
            diagnostics?.Warn("Function unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Arrays with fewer than two entries are ignored, leaving Domain at its default [0, 1] and
    /// Range at null.
    /// </summary>
    protected void ReadDomainRange(PdfDictionary dict)
    {
        if (dict.GetArray("Domain") is { Count: >= 2 } domain)
            Domain = domain.ToDoubleArray();
        if (dict.GetArray("Range") is { Count: >= 2 } range)
            Range = range.ToDoubleArray();
    }

    /// <summary>Linear interpolation of x over [xmin, xmax] onto [ymin, ymax].</summary>
    protected static double Interpolate(double x, double xmin, double xmax, double ymin, double ymax)
        => Math.Abs(xmax - xmin) < 1e-12 ? ymin
            : ymin + (x - xmin) * (ymax - ymin) / (xmax - xmin);
}

/// <summary>
/// An array of functions, each contributing the first value of its result as one output
/// component.
/// </summary>
public sealed class ArrayFunction : PdfFunction
{
    /// <summary>
    /// One single-output function per output component, in output order.
    /// </summary>
    private readonly List<PdfFunction> _parts;

    public ArrayFunction(List<PdfFunction> parts)
    {
        _parts = parts;
        // The array's Domain comes from the first part; each part's own Evaluate then clamps again
        // to its own Domain.
        Domain = parts[0].Domain;
    }

    /// <summary>
    /// Overridden so the zero fallback in Evaluate has one slot per part.
    /// </summary>
    public override int OutputCount => _parts.Count;

    public override double[] EvaluateCore(double[] inputs)
    {
        var outputs = new double[_parts.Count];
        for (var i = 0; i < _parts.Count; i++)
        {
            // Each part runs through the full Evaluate path with its own clamping and error
            // handling; only its first value is kept.
            var r = _parts[i].Evaluate(inputs);
            outputs[i] = r.Length > 0 ? r[0] : 0.0;
        }

        return outputs;
    }
}

/// <summary>
/// Function type 0: a multi-dimensional table of samples, optionally interpolated
/// (§7.10.2).
/// </summary>
public sealed class SampledFunction : PdfFunction
{
    /// <summary>
    /// Sample count per input dimension, truncated to an integer and raised to at least 1.
    /// </summary>
    private readonly int[] _size;
    private readonly int _bps;
    private readonly double[] _encode;
    private readonly double[] _decode;
    private readonly byte[] _samples;
    /// <summary>
    /// Components stored per sample point, one per Range pair.
    /// </summary>
    private readonly int _outputs;
    /// <summary>
    /// Largest raw sample value, for example 255 at 8 bits; raw values are decoded from [0,
    /// _maxSample].
    /// </summary>
    private readonly double _maxSample;

    public SampledFunction(PdfStream stream, PdfDiagnostics? diagnostics)
    {
        var dict = stream.Dictionary;
        ReadDomainRange(dict);
        // Range is required because it fixes the output count; this exception becomes a null
        // function in ParseCore.
        if (Range == null) throw new PdfException("Sampled function without /Range");
        _outputs = Range.Length / 2;

        _size = (dict.GetArray("Size")
                 ?? throw new PdfException("Sampled function without /Size"))
            .ToDoubleArray().Select(v => Math.Max(1, (int)v)).ToArray();

        _bps = dict.GetInt("BitsPerSample", 8);
        // Any other bit depth is rejected before reading the table.
        if (_bps is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32))
            throw new PdfException("Invalid BitsPerSample");
        _maxSample = Math.Pow(2, _bps) - 1;

        var inputs = _size.Length;
        var encode = dict.GetArray("Encode");
        // Default Encode maps each input onto [0, Size - 1], for example Size [5] gives [0, 4]; an
        // Encode shorter than two values per input is replaced as a whole.
        _encode = encode is not null && encode.Count >= 2 * inputs ? encode.ToDoubleArray()
            : Enumerable.Range(0, inputs).SelectMany(i => new[] { 0.0, _size[i] - 1.0 }).ToArray();

        var decode = dict.GetArray("Decode");
        // A missing or short Decode falls back to Range.
        _decode = decode is not null && decode.Count >= 2 * _outputs ? decode.ToDoubleArray() : Range;

        // The table is decoded once here and read by bit offset on every evaluation.
        _samples = stream.GetDecodedData(diagnostics);
    }

    public override int OutputCount => _outputs;

    /// <summary>
    /// Read one sample component at the given flat sample index with the table's bit depth.
    /// </summary>
    private double Sample(int index, int output)
    {
        // Components are packed MSB-first without padding, so odd bit depths may span bytes.
        var bit = ((long)index * _outputs + output) * _bps;
        // Bit offset = (index × outputs + component) × bits. With 4-bit samples, 3 outputs, index
        // 2 and component 1 that is 28, so byte 3. Offsets past the data read as 0 instead of
        // throwing.
        var byteIndex = bit >> 3;
        if (byteIndex >= _samples.Length) return 0;

        // At 8, 16, 24 and 32 bits every offset is a multiple of 8, so whole bytes can be read; 1,
        // 2, 4 and 12 bits use the bit loop.
        switch (_bps)
        {
            case 8:
                return _samples[byteIndex];
            case 16:
                // Big-endian, high byte first.
                return byteIndex + 1 < _samples.Length
                    ? (_samples[byteIndex] << 8) | _samples[byteIndex + 1] : 0;
            case 32:
                // The uint cast keeps values at or above 2^31 positive.
                return byteIndex + 3 < _samples.Length
                    ? unchecked((uint)(_samples[byteIndex] << 24 | _samples[byteIndex + 1] << 16
                        | _samples[byteIndex + 2] << 8 | _samples[byteIndex + 3]))
                    : 0;
            case 24:
                return byteIndex + 2 < _samples.Length
                    ? (uint)(_samples[byteIndex] << 16 | _samples[byteIndex + 1] << 8 | _samples[byteIndex + 2])
                    : 0;
            default:
                // Collects bits most significant first and may cross byte boundaries; a 12-bit
                // sample at bit 12 takes the low nibble of byte 1 and all of byte 2. Bits past the
                // end count as 0.
                long value = 0;
                for (var i = 0; i < _bps; i++)
                {
                    var bitIndex = bit + i;
                    var source = (int)(bitIndex >> 3);
                    // 7 - (bit & 7) selects bits from the high end of each byte down.
                    var b = source < _samples.Length ? _samples[source] >> (7 - (int)(bitIndex & 7)) & 1 : 0;
                    value = (value << 1) | (uint)b;
                }

                return value;
        }
    }

    public override double[] EvaluateCore(double[] inputs)
    {
        // The dimension count comes from Size, while inputs are sized by Domain; an index error
        // from a mismatch is turned into zeros by Evaluate.
        var m = _size.Length;
        var coords = new double[m];
        for (var i = 0; i < m; i++)
        {
            // Maps Domain to Encode, then clamps to the table: with Domain [0, 1], Encode [0, 4]
            // and x = 0.3 the coordinate is 1.2.
            var e = Interpolate(inputs[i], Domain[2 * i], Domain[2 * i + 1], _encode[2 * i], _encode[2 * i + 1]);
            coords[i] = Math.Clamp(e, 0, _size[i] - 1);
        }

        var outputs = new double[_outputs];
        if (m == 1)
        {
            // Fast path: linear interpolation between the two neighbouring samples (§7.10.2).
            var i0 = (int)Math.Floor(coords[0]);
            // Clamped so that at the last sample both neighbours coincide and f is 0. For 1.2, i0
            // = 1, i1 = 2, f = 0.2, giving 0.8·S1 + 0.2·S2.
            var i1 = Math.Min(i0 + 1, _size[0] - 1);
            var f = coords[0] - i0;
            for (var o = 0; o < _outputs; o++)
                outputs[o] = Sample(i0, o) * (1 - f) + Sample(i1, o) * f;
        }
        else
        {
            // General multi-linear interpolation over the 2^m hypercube corners.
            var corners = 1 << Math.Min(m, 8);
            // Lower corner index and fractional offset per dimension, shared by every corner
            // below.
            var lower = new int[m];
            var frac = new double[m];
            for (var i = 0; i < m; i++)
            {
                lower[i] = (int)Math.Floor(coords[i]);
                frac[i] = coords[i] - lower[i];
            }

            // Bit i of corner picks the lower or upper sample in dimension i. Corners stop at 256,
            // so dimensions past the eighth always take their lower sample. The flat index is
            // row-major with the first dimension varying fastest: Size [3, 4], corner (2, 3) gives
            // 2 + 3·3 = 11.
            for (var corner = 0; corner < corners; corner++)
            {
                double weight = 1;
                var index = 0;
                var stride = 1;
                for (var i = 0; i < m; i++)
                {
                    var high = (corner >> i) & 1;
                    // At the table's upper edge the upper neighbour is clamped back onto the last
                    // sample.
                    var sample = Math.Min(lower[i] + high, _size[i] - 1);
                    weight *= high == 1 ? frac[i] : 1 - frac[i];
                    index += sample * stride;
                    stride *= _size[i];
                }

                // Corners with zero weight add nothing, so their samples are not read.
                if (weight == 0) continue;
                for (var o = 0; o < _outputs; o++)
                    outputs[o] += weight * Sample(index, o);
            }
        }

        // Raw values go from [0, _maxSample] to the Decode pair: an 8-bit 128 with Decode [0, 1]
        // gives about 0.502.
        for (var o = 0; o < _outputs; o++)
            outputs[o] = Interpolate(outputs[o], 0, _maxSample, _decode[2 * o], _decode[2 * o + 1]);

        return outputs;
    }
}

/// <summary>Function type 2: C0 + x^N × (C1 − C0) over a single input (§7.10.3).</summary>
public sealed class ExponentialFunction : PdfFunction
{
    private readonly double[] _c0;
    private readonly double[] _c1;
    private readonly double _n;

    public ExponentialFunction(PdfDictionary dict)
    {
        ReadDomainRange(dict);
        // C0 defaults to [0] and C1 to [1], so the default form is x^N.
        _c0 = dict.GetArray("C0")?.ToDoubleArray() ?? [0.0];
        _c1 = dict.GetArray("C1")?.ToDoubleArray() ?? [1.0];
        _n = dict.GetNumber("N", 1.0);
        // Empty coefficient arrays are reset to the same defaults, so OutputCount is at least 1.
        if (_c0.Length == 0) _c0 = [0.0];
        if (_c1.Length == 0) _c1 = [1.0];
    }

    /// <summary>
    /// The longer of C0 and C1 sets the output count; the shorter array's missing entries count as
    /// 0.
    /// </summary>
    public override int OutputCount => Math.Max(_c0.Length, _c1.Length);

    public override double[] EvaluateCore(double[] inputs)
    {
        // Only the first input is used, whatever Domain declares.
        var x = inputs[0];
        // Skips Math.Pow for the common N = 1. A negative x with fractional N gives NaN, which
        // Evaluate turns into 0. With N = 2 and x = 0.5, C0 [0] and C1 [1] give 0.25.
        var pow = _n == 1 ? x : Math.Pow(x, _n);
        var outputs = OutputCount;
        var result = new double[outputs];
        for (var i = 0; i < outputs; i++)
        {
            var c0 = i < _c0.Length ? _c0[i] : 0.0;
            var c1 = i < _c1.Length ? _c1[i] : 0.0;
            result[i] = c0 + pow * (c1 - c0);
        }

        return result;
    }
}

/// <summary>
/// Function type 3: a single input dispatched to one of several sub-functions by /Bounds,
/// with each sub-domain linearly remapped through /Encode (§7.10.4).
/// </summary>
public sealed class StitchingFunction : PdfFunction
{
    private readonly List<PdfFunction> _functions = [];
    private readonly double[] _bounds;
    private readonly double[] _encode;

    /// <summary>
    /// Sub-functions are parsed through Parse, so they share the per-thread nesting limit.
    /// </summary>
    public StitchingFunction(PdfDictionary dict, IPdfResolver resolver, PdfDiagnostics? diagnostics)
    {
        ReadDomainRange(dict);
        var functions = dict.GetArray("Functions")
                        ?? throw new PdfException("Stitching function without /Functions");
        for (var i = 0; i < functions.Count; i++)
        {
            var fn = Parse(functions[i], resolver, diagnostics);
            if (fn != null) _functions.Add(fn);
        }

        // Failed sub-functions are dropped; if none remain the whole function fails and ParseCore
        // returns null.
        if (_functions.Count == 0) throw new PdfException("Stitching function with no usable sub-functions");

        // With no /Bounds the selection loop never advances, so only the first sub-function is
        // used, over the full Domain.
        _bounds = dict.GetArray("Bounds")?.ToDoubleArray() ?? [];
        var encode = dict.GetArray("Encode")?.ToDoubleArray();
        // Encode must supply a pair per sub-function, otherwise every sub-function gets [0, 1].
        _encode = encode is { Length: >= 2 } && encode.Length >= 2 * _functions.Count
            ? encode
            : Enumerable.Repeat(new[] { 0.0, 1.0 }, _functions.Count).SelectMany(a => a).ToArray();
    }

    /// <summary>
    /// With no Range, the first sub-function's output count is used.
    /// </summary>
    public override int OutputCount => Range?.Length / 2 ?? _functions[0].OutputCount;

    public override double[] EvaluateCore(double[] inputs)
    {
        var x = inputs[0];
        var d0 = Domain[0];
        var d1 = Domain[1];

        // Find the sub-function whose bounded slice of the domain contains x.
        var k = 0;
        while (k < _bounds.Length && k < _functions.Count - 1 && x >= _bounds[k]) k++;

        // The chosen slice runs from the previous bound, or Domain's start, to the next bound, or
        // Domain's end. An x exactly on a bound selects the later sub-function.
        var lo = k == 0 ? d0 : _bounds[k - 1];
        var hi = k >= _bounds.Length ? d1 : _bounds[k];
        // Domain [0, 1], Bounds [0.5], Encode [0, 1, 0, 1], x = 0.75: k = 1, slice [0.5, 1],
        // mapped input 0.5.
        var mapped = Interpolate(x, lo, hi, _encode[2 * k], _encode[2 * k + 1]);
        // The sub-function's own Evaluate clamps again to its Domain and Range.
        return _functions[k].Evaluate(mapped);
    }
}

/// <summary>
/// Function type 4: the PDF PostScript calculator — a stack program over reals with
/// conditionals but no loops (§7.10.5).
/// </summary>
public sealed class PostScriptFunction : PdfFunction
{
    /// <summary>
    /// Push and Block exist only inside the interpreter; the other member names match operator
    /// keywords case-insensitively through Enum.TryParse, and If and IfElse are produced by folding
    /// preceding blocks.
    /// </summary>
    private enum Op
    {
        Push,
        Abs, Add, And, Atan, Bitshift, Ceiling, Copy, Cos, Cvi, Cvr, Div, Dup, Eq, Exch,
        Exp, False, Floor, Ge, Gt, Idiv, Index, Le, Ln, Log, Lt, Mod, Mul, Ne, Neg, Not,
        Or, Pop, Roll, Round, Sin, Sqrt, Sub, True, Truncate, Xor, If, IfElse, Block
    }

    /// <summary>
    /// Block holds the procedure for If, IfElse or a bare Block; Block2 holds the else branch of
    /// IfElse.
    /// </summary>
    private sealed class Instr
    {
        public Op Op;
        public double Value;
        public List<Instr>? Block;
        public List<Instr>? Block2;
    }

    /// <summary>Maximum nesting of braced procedures in a program.</summary>
    private const int MaxBlockDepth = 100;

    private readonly List<Instr> _program;
    private readonly int _outputs;

    public PostScriptFunction(PdfStream stream, PdfDiagnostics? diagnostics)
    {
        ReadDomainRange(stream.Dictionary);
        // Range is required because it sets how many values are popped as results.
        if (Range == null) throw new PdfException("PostScript function without /Range");
        _outputs = Range.Length / 2;

        // The program is a single braced procedure wrapping all the operators.
        var lexer = new Lexer(stream.GetDecodedData(diagnostics));
        // Anything after the brace that closes this first procedure is never read.
        if (lexer.Next().Kind != TokenKind.BraceOpen)
            throw new PdfException("PostScript function must start with {");
        _program = ParseBlock(lexer);
    }

    public override int OutputCount => _outputs;

    /// <summary>Parse a braced procedure body into instructions, resolving if/ifelse.</summary>
    private static List<Instr> ParseBlock(Lexer lexer) => ParseBlock(lexer, 0);

    private static List<Instr> ParseBlock(Lexer lexer, int depth)
    {
        // The limit stops a deeply nested program from exhausting the parser's call stack.
        if (depth > MaxBlockDepth)
            throw new PdfException("PostScript function nesting too deep");

        var program = new List<Instr>();
        while (true)
        {
            var token = lexer.Next();
            switch (token.Kind)
            {
                // End of input also closes a block, so missing closing braces do not stop parsing.
                case TokenKind.EndOfInput:
                case TokenKind.BraceClose:
                    return program;
                case TokenKind.Number:
                    program.Add(new Instr { Op = Op.Push, Value = token.Number });
                    break;
                case TokenKind.BraceOpen:
                    // A nested procedure becomes a Block until a later if or ifelse folds it.
                    program.Add(new Instr { Op = Op.Block, Block = ParseBlock(lexer, depth + 1) });
                    break;
                case TokenKind.Keyword:
                    // Lower-cased so the comparisons and the enum lookup ignore case.
                    var name = token.Text.ToLowerInvariant();
                    // An if with no preceding procedure is dropped, and so is the condition it
                    // would have used.
                    if (name == "if")
                    {
                        // `{ proc } if` — fold the preceding Block into an If instruction.
                        if (program.Count > 0 && program[^1].Op == Op.Block)
                            program[^1].Op = Op.If;
                    }
                    else if (name == "ifelse")
                    {
                        // `{ a } { b } ifelse` — merge the two preceding Blocks into one IfElse.
                        if (program.Count > 1 && program[^1].Op == Op.Block && program[^2].Op == Op.Block)
                        {
                            // The second procedure becomes the else branch of the first, leaving
                            // one IfElse that pops its condition at run time.
                            var second = program[^1];
                            program.RemoveAt(program.Count - 1);
                            program[^1].Op = Op.IfElse;
                            program[^1].Block2 = second.Block;
                        }
                    }
                    else if (Enum.TryParse<Op>(name, ignoreCase: true, out var op) && op != Op.Push && op != Op.Block)
                    {
                        // Unknown keywords are dropped silently; Push and Block are excluded so
                        // program text cannot name the internal operations.
                        program.Add(new Instr { Op = op });
                    }

                    break;
            }
        }
    }

    public override double[] EvaluateCore(double[] inputs)
    {
        // Inputs are pushed in order, so the last input ends up on top.
        var stack = new Stack<double>(100);
        foreach (var input in inputs) stack.Push(input);

        // The step counter is passed by reference so nested blocks draw on one budget per
        // evaluation.
        var steps = 0;
        Execute(_program, stack, ref steps);

        // Extract outputs; the top of the stack holds the last output.
        var outputs = new double[_outputs];
        // Results are taken from the top downward into the last slot first: stack bottom-to-top a
        // b with two outputs gives [a, b]. Missing values become 0.
        for (var i = _outputs - 1; i >= 0; i--)
            outputs[i] = stack.Count > 0 ? stack.Pop() : 0.0;

        return outputs;
    }

    private static void Execute(List<Instr> program, Stack<double> s, ref int steps)
    {
        foreach (var instr in program)
        {
            // Total-operation and stack-depth limits so malformed programs cannot hang rendering.
            if (++steps > 100_000) return;
            // Stopping leaves the rest of the program unrun, and the stack as it stands gives the
            // results; enclosing blocks also stop at their next instruction check.
            if (s.Count > 1000) return;

            switch (instr.Op)
            {
                case Op.Push:
                    s.Push(instr.Value);
                    break;
                case Op.If:
                    // Any non-zero condition counts as true; an empty stack reads as 0, which is
                    // false.
                    if (Pop(s) != 0) Execute(instr.Block!, s, ref steps);
                    break;
                case Op.IfElse:
                    if (Pop(s) != 0) Execute(instr.Block!, s, ref steps);
                    else Execute(instr.Block2!, s, ref steps);
                    break;
                case Op.Abs: s.Push(Math.Abs(Pop(s))); break;
                case Op.Add: { var b = Pop(s); var a = Pop(s); s.Push(a + b); } break;
                case Op.Sub: { var b = Pop(s); var a = Pop(s); s.Push(a - b); } break;
                case Op.Mul: { var b = Pop(s); var a = Pop(s); s.Push(a * b); } break;
                // Division by zero yields 0 instead of infinity.
                case Op.Div: { var b = Pop(s); var a = Pop(s); s.Push(b == 0 ? 0 : a / b); } break;
                // Both operands are truncated to int first, so the quotient truncates toward zero.
                case Op.Idiv: { var b = Pop(s); var a = Pop(s); s.Push(b == 0 ? 0 : (int)a / (int)b); } break;
                // The remainder takes the sign of the dividend, as C#'s % does.
                case Op.Mod: { var b = Pop(s); var a = Pop(s); s.Push((int)b == 0 ? 0 : (int)a % (int)b); } break;
                case Op.Neg: s.Push(-Pop(s)); break;
                // Negative arguments are raised to 0, so the result is never NaN.
                case Op.Sqrt: s.Push(Math.Sqrt(Math.Max(0, Pop(s)))); break;
                // Angles are in degrees, as PostScript defines them.
                case Op.Sin: s.Push(Math.Sin(Pop(s) * Math.PI / 180)); break;
                case Op.Cos: s.Push(Math.Cos(Pop(s) * Math.PI / 180)); break;
                case Op.Atan:
                {
                    // `num den atan`: result in degrees, normalised into [0, 360).
                    var den = Pop(s);
                    var num = Pop(s);
                    var angle = Math.Atan2(num, den) * 180 / Math.PI;
                    // num -1, den 0 gives -90, which becomes 270.
                    if (angle < 0) angle += 360;
                    s.Push(angle);
                    break;
                }
                case Op.Exp: { var b = Pop(s); var a = Pop(s); s.Push(Math.Pow(a, b)); } break;
                // Non-positive arguments give 0 instead of NaN or negative infinity.
                case Op.Ln: { var a = Pop(s); s.Push(a > 0 ? Math.Log(a) : 0); } break;
                case Op.Log: { var a = Pop(s); s.Push(a > 0 ? Math.Log10(a) : 0); } break;
                case Op.Cvi: s.Push((int)Pop(s)); break;
                case Op.Floor: s.Push(Math.Floor(Pop(s))); break;
                case Op.Ceiling: s.Push(Math.Ceiling(Pop(s))); break;
                // Halves round away from zero: 2.5 gives 3 and -2.5 gives -3.
                case Op.Round: s.Push(Math.Round(Pop(s), MidpointRounding.AwayFromZero)); break;
                case Op.Truncate: s.Push(Math.Truncate(Pop(s))); break;
                case Op.Dup:
                {
                    // On an empty stack this pushes two zeros.
                    var a = Pop(s);
                    s.Push(a);
                    s.Push(a);
                    break;
                }
                case Op.Pop: Pop(s); break;
                case Op.Exch:
                {
                    var b = Pop(s);
                    var a = Pop(s);
                    s.Push(b);
                    s.Push(a);
                    break;
                }
                case Op.Copy:
                {
                    var n = (int)Pop(s);
                    if (n > 0 && n <= s.Count)
                    {
                        // ToArray lists the top first, so pushing from index n-1 down to 0 repeats
                        // the top n items in their order. Stack 1 2 3 with n = 2 becomes 1 2 3 2
                        // 3.
                        var top = s.ToArray();
                        for (var i = n - 1; i >= 0; i--) s.Push(top[i]);
                    }

                    break;
                }
                case Op.Index:
                {
                    // Index 0 copies the top; an index outside the stack pushes 0.
                    var n = (int)Pop(s);
                    var top = s.ToArray();
                    s.Push(n >= 0 && n < top.Length ? top[n] : 0.0);
                    break;
                }
                case Op.Roll:
                {
                    // Stack a b c with n = 3, j = 1 becomes c a b. A negative j turns into the
                    // matching positive rotation: -1 with n = 3 acts as 2.
                    var j = (int)Pop(s);
                    var n = (int)Pop(s);
                    if (n > 0 && n <= s.Count)
                    {
                        var items = new double[n];
                        for (var i = n - 1; i >= 0; i--) items[i] = s.Pop();
                        j %= n;
                        if (j < 0) j += n;
                        for (var i = 0; i < n; i++) s.Push(items[(i - j + n) % n]);
                    }

                    break;
                }
                // Comparisons push 1 for true and 0 for false, the values If and IfElse test
                // against zero.
                case Op.Eq: { var b = Pop(s); var a = Pop(s); s.Push(a == b ? 1 : 0); } break;
                case Op.Ne: { var b = Pop(s); var a = Pop(s); s.Push(a != b ? 1 : 0); } break;
                case Op.Gt: { var b = Pop(s); var a = Pop(s); s.Push(a > b ? 1 : 0); } break;
                case Op.Ge: { var b = Pop(s); var a = Pop(s); s.Push(a >= b ? 1 : 0); } break;
                case Op.Lt: { var b = Pop(s); var a = Pop(s); s.Push(a < b ? 1 : 0); } break;
                case Op.Le: { var b = Pop(s); var a = Pop(s); s.Push(a <= b ? 1 : 0); } break;
                // Works on truncated integers, so 1/0 booleans combine correctly and other values
                // combine bitwise.
                case Op.And: { var b = Pop(s); var a = Pop(s); s.Push((int)a & (int)b); } break;
                case Op.Or: { var b = Pop(s); var a = Pop(s); s.Push((int)a | (int)b); } break;
                case Op.Xor: { var b = Pop(s); var a = Pop(s); s.Push((int)a ^ (int)b); } break;
                case Op.Not:
                {
                    var a = Pop(s);
                    // 0 and 1 are flipped as booleans; any other value gets a bitwise complement,
                    // so 5 becomes -6.
                    s.Push(a == 0 ? 1.0 : a == 1 ? 0.0 : ~(int)a);
                    break;
                }
                case Op.Bitshift:
                {
                    var shift = (int)Pop(s);
                    var a = (int)Pop(s);
                    // Positive shifts go left and negative ones right with sign extension, capped
                    // at 31: 1 3 bitshift gives 8, -8 -1 bitshift gives -4.
                    s.Push(shift >= 0 ? a << Math.Min(shift, 31) : a >> Math.Min(-shift, 31));
                    break;
                }
                case Op.True: s.Push(1.0); break;
                case Op.False: s.Push(0.0); break;
                // A procedure not consumed by if or ifelse does nothing when reached.
                case Op.Block:
                    break;
            }
        }
    }

    /// <summary>
    /// Underflow reads as 0 instead of throwing, so short stacks yield zeros instead of aborting
    /// evaluation.
    /// </summary>
    private static double Pop(Stack<double> s) => s.Count > 0 ? s.Pop() : 0.0;
}
