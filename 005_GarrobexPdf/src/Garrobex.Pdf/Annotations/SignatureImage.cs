using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Images;

namespace Garrobex.Pdf.Annotations;

/// <summary>
/// Makes the picture of a handwritten signature.
///
/// <para>
/// A signature can be drawn, typed or taken from a photograph. What a
/// hand-drawn signature is physically made of is a handful of connected
/// polylines, so that is what this draws from.
/// </para>
/// </summary>
public static class SignatureImage
{
	/// <summary>
	/// The target pixel size of the ink before margins are added; see the scale below.
	/// </summary>
	const int DetailHeight = 360;

	/// <summary>
	/// Joins freehand strokes into a transparent picture of handwriting.
	///
	/// <para>
	/// Each stroke is a round polyline. A stroke of a single sample becomes a
	/// dot, which is how the dot over an “i” gets there.
	/// </para>
	/// <para>
	/// Only the ink's own bounding box is kept, so a signature dropped in the
	/// corner of an agreement takes up as much room as the writing does rather
	/// than the whole page.
	/// </para>
	/// </summary>
	public static byte[] FromStrokes(IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes,
		uint argb = 0xFF10233F, double thickness = 3.2)
	{
		// Empty strokes contribute nothing here, so a list made only of empty strokes throws.
		var all = strokes.SelectMany(s => s).ToList();
		if (all.Count == 0)
			throw new ArgumentException("Nothing was drawn.", nameof(strokes));
		double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
		double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
		// A capital I is neither tall nor wide on its own.
		double w = Math.Max(1, maxX - minX), h = Math.Max(1, maxY - minY);

		// Fits the larger of the height and a quarter of the width to DetailHeight. Ink 100 high
		// and 200 wide gives 360/100 = 3.6; ink 100 high and 800 wide gives 360/200 = 1.8.
		double scale = DetailHeight / Math.Max(h, w / 4.0);
		// The margin covers the full pen width in pixels plus 4, so round caps at the edge are not
		// clipped. At scale 3.6 and thickness 3.2 that is ceil(11.52) + 4 = 16.
		int margin = (int)Math.Ceiling(thickness * scale) + 4;
		int pictureW = (int)Math.Ceiling(w * scale) + margin * 2;
		int pictureH = (int)Math.Ceiling(h * scale) + margin * 2;
		// A very wide signature is scaled down rather than drawn as a huge picture.
		if (pictureW > 4000)
		{
			// The margin keeps its value from the larger scale, so it stays wide enough for the
			// thinner pen drawn at the new scale.
			scale *= 4000.0 / pictureW;
			pictureW = 4000;
			pictureH = (int)Math.Ceiling(h * scale) + margin * 2;
		}
		var bitmap = new Bitmap(Math.Max(1, pictureW), Math.Max(1, pictureH));
		var canvas = new Canvas(bitmap);
		var path = new VectorPath();
		foreach (var stroke in strokes)
		{
			// Skipping empty strokes means stroke[0] is never read on one.
			if (stroke.Count == 0) continue;
			path.MoveTo((stroke[0].X - minX) * scale + margin, (stroke[0].Y - minY) * scale + margin);
			// A 0.01-pixel segment gives the round caps something to draw around, which produces
			// the dot.
			if (stroke.Count == 1)
				path.LineTo((stroke[0].X - minX) * scale + margin + 0.01,
					(stroke[0].Y - minY) * scale + margin);
			else
				for (int i = 1; i < stroke.Count; i++)
					path.LineTo((stroke[i].X - minX) * scale + margin, (stroke[i].Y - minY) * scale + margin);
		}
		var style = new StrokeStyle
		{
			Width = thickness * scale,
			Cap = LineCap.Round,
			Join = LineJoin.Round,
		};
		canvas.StrokePath(path, style, thickness * scale, new SolidPaint(argb), CompositeParams.Opaque);
		return bitmap.ToPng();
	}

	/// <summary>
	/// Handwriting fonts tried for a typed signature, in order of preference;
	/// whichever of these is installed is used.
	/// </summary>
	public static IReadOnlyList<string> HandwritingFonts { get; } = new[]
	{
		"Segoe Script", "Ink Free", "Lucida Handwriting", "Brush Script MT",
		"Mistral", "Bradley Hand ITC", "Segoe Print",
	};

	/// <summary>
	/// Draws a name in a cursive font and returns the picture.
	///
	/// <para>
	/// Filling the glyph outlines directly, rather than asking a graphics API to
	/// draw text, is what keeps the result a picture: no font has to be embedded
	/// and no viewer needs the same font installed.
	/// </para>
	/// </summary>
	public static byte[] FromText(string text, string? preferredFont = null,
		uint argb = 0xFF10233F)
	{
		text = text.Trim();
		if (text.Length == 0) throw new ArgumentException("Type a name first.", nameof(text));
		var candidates = new List<string>();
		// The preferred font is tried first, then the handwriting list, then the upright fallback.
		if (!string.IsNullOrWhiteSpace(preferredFont)) candidates.Add(preferredFont!);
		candidates.AddRange(HandwritingFonts);
		candidates.Add("Segoe UI"); // better an upright signature than none at all

		TrueTypeFont? font = null;
		foreach (var family in candidates)
		{
			// Every family must match an installed entry by name, ignoring case. Only the last
			// candidate is also tried through SystemFonts.Find.
			var entry = SystemFonts.Entries.FirstOrDefault(e =>
				e.Family.Equals(family, StringComparison.OrdinalIgnoreCase))
				?? (family == candidates[^1] ? SystemFonts.Find(family) : null);
			if (entry == null) continue;
			var loaded = SystemFonts.Load(entry);
			// A font without outlines cannot be filled, so the search moves on to the next family.
			if (loaded is { HasOutlines: true }) { font = loaded; break; }
		}
		if (font == null) throw new PdfException("No font is available to write a signature with.");

		// Scale from font units to pixels.
		double size = 223.2 / font.UnitsPerEm;
		var outline = new VectorPath();
		double x = 0;
		foreach (var ch in text)
		{
			// A character the map lacks uses glyph 0, which adds its advance but draws nothing.
			int glyph = font.UnicodeMap is { } map && map.TryGetValue(ch, out int mapped) ? mapped : 0;
			if (glyph > 0)
			{
				var g = font.GetGlyph(glyph);
				if (g != null)
				{
					// Flip y because glyph outlines are y-up and the filler works in
					// y-down device space.
					outline.Append(g.Transform(new Matrix(size, 0, 0, -size, x, 280.8)));
				}
			}
			x += font.GetAdvance(glyph) * size;
		}

		var bounds = outline.Bounds();
		// Text made only of glyphs without contours leaves no bounds to draw.
		if (bounds.Width <= 0 || bounds.Height <= 0)
			throw new PdfException("That name came out empty.");
		int m = 10;
		int w = (int)Math.Ceiling(bounds.Width) + m * 2, h = (int)Math.Ceiling(bounds.Height) + m * 2;
		// Moves the outline's corner to (m, m), so the margin sits evenly on every side.
		outline = outline.Transform(new Matrix(1, 0, 0, 1, -bounds.Left + m, -bounds.Bottom + m));

		// The bitmap is clamped to at most 4000 by 2000 pixels, while the outline keeps its size.
		var bmp = new Bitmap(Math.Clamp(w, 1, 4000), Math.Clamp(h, 1, 2000));
		new Canvas(bmp).FillPath(outline, FillRule.NonZero, new SolidPaint(argb), CompositeParams.Opaque);
		return bmp.ToPng();
	}

	/// <summary>Which of the usual handwriting fonts this machine has.</summary>
	public static List<string> AvailableHandwritingFonts() =>
		HandwritingFonts.Where(f => SystemFonts.Entries.Any(e =>
			e.Family.Equals(f, StringComparison.OrdinalIgnoreCase))).ToList();

	/// <summary>
	/// Pulls the ink out of a photographed signature.
	///
	/// <para>
	/// Every pixel near enough to white is erased, the rest is kept, in
	/// premultiplied ARGB so the picture blends over the paper rather than over
	/// black, and trimmed to the ink so it does not arrive mostly empty.
	/// </para>
	/// </summary>
	public static byte[] FromPhoto(byte[] imageBytes, int threshold = 186)
	{
		var source = Decode(imageBytes)
			?? throw new PdfException("That file is not a PNG or a JPEG we can read.");
		int width = source.Width, height = source.Height;
		var result = new Bitmap(width, height);
		for (int i = 0; i < width * height; i++)
		{
			int r = source.Rgb[i * 3], gg = source.Rgb[i * 3 + 1], b = source.Rgb[i * 3 + 2];
			// A scanner's paper is off-white and uneven, so the threshold is the
			// point of the tab rather than a detail.
			int luminance = (r * 30 + gg * 59 + b * 11) / 100;
			// Alpha falls linearly from 255 at black to 0 at the threshold. At 186, luminance 93
			// gives 255 − 127 = 128.
			int alpha = luminance >= threshold ? 0 : 255 - (int)(255.0 * luminance / threshold);
			// A source alpha channel scales the ink alpha, so transparent source pixels stay
			// transparent.
			if (source.Alpha is { } a) alpha = alpha * a[i] / 255;
			// A pixel this faint is paper, not ink in the signature.
			if (alpha <= 6) { result.Pixels[i] = 0; continue; }
			// r, g and b are single bytes and alpha is clamped, so no field spills into its
			// neighbour.
			result.Pixels[i] = ColorUtil.Premultiply((uint)(
				(Math.Clamp(alpha, 0, 255) << 24) | (r << 16) | (gg << 8) | b));
		}
		var cropped = Trim(result);
		return (cropped ?? throw new PdfException("There is nothing dark enough in that picture to use as a signature.")).ToPng();
	}

	/// <summary>Reads a PNG, a BMP or a JPEG as an RGB image.</summary>
	static PngReader.Image? Decode(byte[] data)
	{
		if (PngReader.IsPng(data)) return PngReader.Decode(data);
		if (BmpReader.IsBmp(data)) return BmpReader.Decode(data);
		// Anything that is not PNG or BMP must start with the JPEG marker FF D8.
		if (data.Length < 3 || data[0] != 0xFF || data[1] != 0xD8) return null;
		JpegImage j;
		try { j = JpegDecoder.Decode(data); }
		catch { return null; }
		if (j.Width <= 0 || j.Height <= 0 || j.Components < 1) return null;
		// YCbCr samples are converted in place before they are copied.
		if (j.NeedsYccTransform) ImageDecoder.YccToRgb(j.Data, j.Components);
		int count = j.Width * j.Height;
		var rgb = new byte[count * 3];
		for (int i = 0; i < count; i++)
		{
			int s = i * j.Components;
			// A short data buffer stops the copy, and the pixels past it stay black.
			if (s + j.Components > j.Data.Length) break;
			byte r, gg, b;
			if (j.Components >= 3) { r = j.Data[s]; gg = j.Data[s + 1]; b = j.Data[s + 2]; }
			else { r = gg = b = j.Data[s]; }
			rgb[i * 3] = r; rgb[i * 3 + 1] = gg; rgb[i * 3 + 2] = b;
		}
		return new PngReader.Image(j.Width, j.Height, rgb, null);
	}

	/// <summary>The ink's own bounding box, so a signature on a big scan is signature-sized.</summary>
	public static Bitmap? Trim(Bitmap source, int margin = 6)
	{
		int left = source.Width, top = source.Height, right = -1, bottom = -1;
		for (int y = 0; y < source.Height; y++)
			for (int x = 0; x < source.Width; x++)
				if (source.Pixels[y * source.Width + x] >> 24 >= 8)
				{
					if (x < left) left = x;
					if (y < top) top = y;
					if (x > right) right = x;
					if (y > bottom) bottom = y;
				}
		// right stays −1 only when no pixel qualified, so null means there is nothing to keep.
		if (right < 0) return null;
		// The margin is clamped at each edge so the crop never reaches outside the source.
		left = Math.Max(0, left - margin); top = Math.Max(0, top - margin);
		right = Math.Min(source.Width - 1, right + margin);
		bottom = Math.Min(source.Height - 1, bottom + margin);
		var crop = new Bitmap(right - left + 1, bottom - top + 1);
		for (int y = 0; y < crop.Height; y++)
			Array.Copy(source.Pixels, (y + top) * source.Width + left, crop.Pixels, y * crop.Width, crop.Width);
		return crop;
	}

	/// <summary>What a picture would be drawn at, width in points, for placing it by height.</summary>
	public static double WidthFor(byte[] png, double heightPoints)
	{
		var image = Decode(png);
		// An unreadable picture is given a width of three times its height.
		if (image == null || image.Height == 0) return heightPoints * 3;
		return heightPoints * image.Width / image.Height;
	}
}
