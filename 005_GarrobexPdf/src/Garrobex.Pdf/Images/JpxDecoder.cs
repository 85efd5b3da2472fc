/*
 * Turns a JPEG 2000 image into interleaved 8-bit samples and an optional alpha plane; the image
 * may be wrapped in JP2/JPX boxes or be a bare codestream. ParseContainer walks the boxes to find
 * the codestream byte range and the colour, palette, component-mapping and channel-definition
 * metadata. JpxCodestream parses that range into tiles. Reconstruct then takes each tile in turn:
 * it reads packets, decodes code-blocks and runs the inverse wavelet transform through
 * DecodeTileComponent, then applies the inverse component transform and the level shift. The
 * code-block passes share per-sample state arrays and pull bits from an MQ decoder or a RawReader;
 * the finished full-size planes are mapped through CDEF, palette and CMAP into the returned
 * JpxImage.
 */
using System.Buffers.Binary;
using System.Linq;

namespace Garrobex.Pdf.Images;

/// <summary>Decoder for <c>/JPXDecode</c> image streams: the JP2/JPX container (or a raw J2K codestream) holding a
/// JPEG 2000 codestream (ISO/IEC 15444-1).</summary>
public static class JpxDecoder
{
    // ISO/IEC 15444-1: MQ-decoder contexts for uniform bits and run-length flags.
    private const int CxUniform = 18, CxRunLength = 17;

    /// <summary>
    /// Box-level facts collected by ParseContainer and read later by Reconstruct; fields stay null,
    /// zero or Unknown when their box is absent.
    /// </summary>
    private sealed class Container
    {
        /// <summary>
        /// CsEnd of -1 means no jp2c box was seen; Decode then parses from CsStart to the end of
        /// the data.
        /// </summary>
        public int CsStart, CsEnd = -1;
        public JpxColorKind Kind;
        public int IccComponents;
        /// <summary>
        /// One byte array per palette entry, with one already-normalised 8-bit value per palette
        /// column.
        /// </summary>
        public List<byte[]>? Palette;
        public int[]? PaletteDepths;
        /// <summary>
        /// One tuple per output channel, in output order, giving the source component, the mapping
        /// type (0 direct, 1 through the palette) and the palette column.
        /// </summary>
        public List<(int Component, int MapType, int PaletteColumn)>? Cmap;
        /// <summary>
        /// Channel definitions: Component is a channel index, Type 0 marks colour and 1 or 2 marks
        /// opacity, and Assoc orders the colour channels.
        /// </summary>
        public List<(int Component, int Type, int Assoc)>? Cdef;
    }

    /// <summary>
    /// Big-endian reads with no bounds checks of their own; the array indexer throws if p runs past
    /// the end.
    /// </summary>
    private static int U16(byte[] d, int p) => (d[p] << 8) | d[p + 1];
    private static uint U32(byte[] d, int p) => ((uint)d[p] << 24) | ((uint)d[p + 1] << 16) | ((uint)d[p + 2] << 8) | d[p + 3];

    /// <summary>Decodes a JPX stream. pdfComponents, when set, is the PDF image dictionary's /ColorSpace
    /// component count: an indexed image's index space must not be palette-expanded.</summary>
    public static JpxImage Decode(byte[] data, PdfDiagnostics? diagnostics, int? pdfComponents = null)
    {
        // The order is fixed: the container must be parsed first, because it supplies the
        // codestream range that the codestream parser needs.
        var box = ParseContainer(data);
        var cs = new JpxCodestream(diagnostics);
        // A negative CsEnd appears only when the data starts with the SOC marker, so the whole
        // buffer is treated as codestream.
        cs.Parse(data, box.CsStart, box.CsEnd < 0 ? data.Length : box.CsEnd);
        return Reconstruct(cs, box, diagnostics, pdfComponents);
    }

    private static Container ParseContainer(byte[] d)
    {
        var c = new Container();
        // Data starting with FF 4F (SOC) is taken as a bare codestream and no boxes are parsed.
        if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0x4F) { c.CsStart = 0; return c; } // raw codestream

        // Recursive so that the jp2h superbox's children are read with the same loop, limited to
        // the parent's body range.
        void ParseBoxes(int start, int end)
        {
            long p = start;
            while (p + 8 <= end)
            {
                // LBox counts the whole box including its header; the 4-byte type follows it.
                long len = U32(d, (int)p);
                string type = System.Text.Encoding.ASCII.GetString(d, (int)p + 4, 4);
                int hdr = 8;
                // A length of 1 means a 64-bit XLBox follows, making the header 16 bytes.
                if (len == 1)
                {
                    if (p + 16 > end) break;
                    len = ((long)U32(d, (int)p + 8) << 32) | U32(d, (int)p + 12);
                    hdr = 16;
                }
                else if (len == 0) len = end - p;
                // A length shorter than its own header is malformed and stops the scan of this
                // level.
                if (len < hdr) break;
                int bodyStart = (int)p + hdr;
                // The body is clipped to the enclosing range, so a truncated last box is still
                // parsed as far as the data goes.
                int bodyEnd = (int)Math.Min(end, p + len);
                switch (type)
                {
                    case "jp2h":
                        ParseBoxes(bodyStart, bodyEnd);
                        break;
                    // Method 1 holds an enumerated colour space. Only the first colour box that
                    // sets Kind wins; a later method-1 box falls through to the next case and is
                    // ignored there.
                    case "colr" when d[bodyStart] == 1 && c.Kind == JpxColorKind.Unknown:
                        c.Kind = U32(d, bodyStart + 3) switch
                        {
                            16 => JpxColorKind.Rgb,
                            17 => JpxColorKind.Gray,
                            18 => JpxColorKind.Ycc,
                            12 => JpxColorKind.Cmyk,
                            20 => JpxColorKind.Rgb,   // e-sRGB
                            21 => JpxColorKind.Rgb,   // ROMM-RGB
                            _ => JpxColorKind.Unknown,
                        };
                        break;
                    // Methods 2 and 3 embed an ICC profile starting 3 bytes into the body. The
                    // profile header's colour-space signature at offset 16 gives the component
                    // count, and a later such box overwrites IccComponents.
                    case "colr":
                        // An ICC-profile colour specification: the component count and kind come from the
                        // profile header's colour-space signature.
                        if (d[bodyStart] is 2 or 3 && bodyStart + 3 + 20 <= bodyEnd)
                        {
                            string tag = System.Text.Encoding.ASCII.GetString(d, bodyStart + 3 + 16, 4);
                            c.IccComponents = tag switch { "GRAY" => 1, "RGB " => 3, "CMYK" => 4, _ => 0 };
                            if (c.Kind == JpxColorKind.Unknown) c.Kind = tag switch
                            {
                                "GRAY" => JpxColorKind.Gray, "RGB " => JpxColorKind.Rgb, "CMYK" => JpxColorKind.Cmyk, _ => JpxColorKind.Unknown,
                            };
                        }
                        break;
                    case "pclr":
                    {
                        // Each palette column's depth byte stores depth minus one in its low 7
                        // bits; the top bit is masked off.
                        int entries = U16(d, bodyStart), channels = d[bodyStart + 2];
                        var depths = new int[channels];
                        for (int i = 0; i < channels; i++) depths[i] = (d[bodyStart + 3 + i] & 0x7F) + 1;
                        int p2 = bodyStart + 3 + channels;
                        var palette = new List<byte[]>(entries);
                        // Reading stops early when the body runs out, so the palette may hold
                        // fewer entries than declared.
                        for (int e = 0; e < entries && p2 < bodyEnd; e++)
                        {
                            var color = new byte[channels];
                            for (int i = 0; i < channels; i++)
                            {
                                // Each value takes whole bytes, big-endian. For example, a 12-bit
                                // depth reads 2 bytes.
                                int bytes = (depths[i] + 7) / 8, v = 0;
                                for (int b = 0; b < bytes && p2 < bodyEnd; b++) v = (v << 8) | d[p2++];
                                // Values are normalised to 8 bits. Deeper values are shifted down,
                                // for example 12-bit 4095 becomes 255. Shallower values are
                                // stretched, for example 4-bit 7 gives 7·255/15 = 119.
                                color[i] = (byte)(depths[i] > 8 ? v >> (depths[i] - 8)
                                                 : depths[i] < 8 ? v * 255 / ((1 << depths[i]) - 1) : v);
                            }
                            palette.Add(color);
                        }
                        c.Palette = palette;
                        c.PaletteDepths = depths;
                        break;
                    }
                    case "cmap":
                        c.Cmap = [];
                        // Each CMAP entry is 4 bytes: a 16-bit component index, the mapping type,
                        // and the palette column.
                        for (int q = bodyStart; q + 4 <= bodyEnd; q += 4)
                            c.Cmap.Add((U16(d, q), d[q + 2], d[q + 3]));
                        break;
                    case "cdef":
                    {
                        c.Cdef = [];
                        int n = U16(d, bodyStart);
                        // The declared count is trusted only while a full 6-byte entry still fits
                        // in the body.
                        for (int i = 0; i < n && bodyStart + 2 + i * 6 + 6 <= bodyEnd; i++)
                        {
                            int q = bodyStart + 2 + i * 6;
                            c.Cdef.Add((U16(d, q), U16(d, q + 2), U16(d, q + 4)));
                        }
                        break;
                    }
                    case "jp2c":
                        // Only the first codestream box is used.
                        if (c.CsEnd < 0) { c.CsStart = bodyStart; c.CsEnd = bodyEnd; }
                        break;
                }
                // Advances to the next box. A sum that fails to move forward ends this level
                // instead of looping.
                p = p + len <= p ? end : Math.Min(end, p + len);
            }
        }

        ParseBoxes(0, d.Length);
        // Fallback for containers without a jp2c box: the first SOC immediately followed by SIZ
        // (FF 51) marks the codestream, which is taken to run to the end of the data.
        if (c.CsEnd < 0)
        {
            // No codestream box found: scan for the SOC + SIZ marker sequence of a raw codestream.
            for (int i = 0; i + 3 < d.Length; i++)
                if (d[i] == 0xFF && d[i + 1] == 0x4F && d[i + 2] == 0xFF && d[i + 3] == 0x51)
                { c.CsStart = i; c.CsEnd = d.Length; break; }
            if (c.CsEnd < 0) throw new PdfException("JPX: no codestream found");
        }
        return c;
    }

    // --- reconstruction ------------------------------------------------------------------------

    private static JpxImage Reconstruct(JpxCodestream cs, Container box, PdfDiagnostics? diag, int? pdfComponents)
    {
        var siz = cs.Siz;
        // Image size on the reference grid, minus the image offset.
        int width = siz.Xsiz - siz.XOsiz, height = siz.Ysiz - siz.YOsiz;
        // Caps the pixel count at 80 million so the per-component planes below stay bounded.
        if (width <= 0 || height <= 0 || (long)width * height > 80_000_000)
            throw new PdfException("JPX: bad image size");

        int nc = siz.Csiz;
        var planes = new byte[nc][];
        // One full-resolution 8-bit plane per component; tiles are written into these planes piece
        // by piece.
        for (int i = 0; i < nc; i++) planes[i] = new byte[width * height];

        foreach (var tile in cs.Tiles)
        {
            // Packets must be read before the tile's components can be decoded, because they fill
            // the code-block chunks.
            cs.ReadPackets(tile);
            // Each component is tier-1 decoded and inverse-transformed, leaving float samples in
            // Pixels.
            foreach (var tc in tile.Components) DecodeTileComponent(tc, diag);

            // Inverse multiple component transform over the first three component planes.
            if (tile.Cod.Mct && tile.Components.Count >= 3
                && SameSize(tile.Components[0], tile.Components[1]) && SameSize(tile.Components[0], tile.Components[2]))
            {
                // The three planes are overwritten in place, so components 0, 1 and 2 end up
                // holding the first, second and third colour channels.
                var y = tile.Components[0].Pixels!; var a = tile.Components[1].Pixels!; var b = tile.Components[2].Pixels!;
                // Reversible component transform, exact in integers. For example, Y=100, u=10,
                // v=20 gives g = 100 − floor(30/4) = 93, r = 113 and b = 103.
                if (tile.Components[0].Cod.Reversible)
                    for (int i = 0; i < y.Length; i++)
                    {
                        float Y = y[i], u = a[i], v = b[i];
                        float g = Y - MathF.Floor((u + v) / 4);
                        float r = v + g, bb = u + g;
                        y[i] = r; a[i] = g; b[i] = bb;
                    }
                else
                    for (int i = 0; i < y.Length; i++)
                    {
                        // Irreversible component transform using the floating-point coefficients.
                        float Y = y[i], u = a[i], v = b[i];
                        y[i] = Y + 1.402f * v;
                        a[i] = Y - 0.34413f * u - 0.71414f * v;
                        b[i] = Y + 1.772f * u;
                    }
            }

            // DC level shift and store into full-resolution component planes.
            for (int c = 0; c < tile.Components.Count; c++)
            {
                var tc = tile.Components[c];
                int prec = siz.Precision[c];
                // Unsigned samples are centred on zero after decoding, so half the range is added
                // back. Signed samples get no offset.
                float offset = siz.Signed[c] ? 0 : (1 << (prec - 1));
                float maxVal = (1 << prec) - 1;
                // Maps the full sample range onto 0–255. For example, at 12-bit precision a
                // decoded 0 becomes 2048, and 2048·255/4095 rounds to 128.
                float scale = 255f / maxVal;
                // Subsampling factors: each component sample is replicated into an xr × yr block
                // of output pixels.
                int xr = siz.XRsiz[c], yr = siz.YRsiz[c];
                var px = tc.Pixels!;
                var plane = planes[c];
                for (int y = 0; y < tc.Height; y++)
                {
                    int gy = tc.Tcy0 + y;
                    for (int x = 0; x < tc.Width; x++)
                    {
                        int val = (int)MathF.Round(Math.Clamp(px[y * tc.Width + x] + offset, 0, maxVal) * scale);
                        int gx = tc.Tcx0 + x;
                        // Tcx0 and Tcy0 are in component coordinates; multiplying by the factor
                        // and removing the image offset gives the output position.
                        int x0 = gx * xr - siz.XOsiz, y0 = gy * yr - siz.YOsiz;
                        for (int yy = 0; yy < yr; yy++)
                        {
                            int py2 = y0 + yy;
                            // The unsigned compare rejects both negative rows and rows past the
                            // bottom in a single test.
                            if ((uint)py2 >= (uint)height) continue;
                            for (int xx = 0; xx < xr; xx++)
                            {
                                int px2 = x0 + xx;
                                if ((uint)px2 >= (uint)width) continue;
                                plane[py2 * width + px2] = (byte)val;
                            }
                        }
                    }
                }
                // Frees the tile's float samples once they are copied into the plane.
                tc.Pixels = null;
            }
        }

        // Distinguish colour channels from an alpha (SMask) channel using CDEF.
        byte[]? alpha = null;
        // Every component starts out as a colour channel.
        var colorIdx = Enumerable.Range(0, nc).ToList();
        if (box.Cdef != null)
        {
            // FirstOrDefault returns a default tuple with Type 0 when nothing matches, which is
            // why the type is checked again on the next line.
            var alphaEntry = box.Cdef.FirstOrDefault(x => x.Type is 1 or 2);
            if (alphaEntry.Type is 1 or 2 && alphaEntry.Component < nc)
            {
                // Only the first opacity channel becomes alpha.
                alpha = planes[alphaEntry.Component];
                colorIdx.Remove(alphaEntry.Component);
                // The remaining colour channels are reordered by their CDEF association, but only
                // when the CDEF colour entries account for every remaining channel.
                var ordered = box.Cdef.Where(x => x.Type == 0 && x.Component < nc).OrderBy(x => x.Assoc).Select(x => x.Component).ToList();
                if (ordered.Count == colorIdx.Count) colorIdx = ordered;
            }
        }

        // Palette-indexed JPEG 2000: expand the palette into its output channels, unless the PDF image uses a
        // one-component colour space that takes the raw indices.
        bool paletteApplied = false;
        var palette = box.Palette;
        // Expansion happens only for a single colour channel. When the PDF colour space has one
        // component, the raw indices are kept instead.
        if (palette != null && palette.Count > 0 && colorIdx.Count == 1 && pdfComponents != 1)
        {
            int pdepth = palette[0].Length;
            // Without a CMAP, each palette column becomes one output channel, looked up through
            // component 0.
            var cmap = box.Cmap ?? Enumerable.Range(0, pdepth).Select(i => (0, 1, i)).ToList();
            int ncOut = cmap.Count;
            var data = new byte[width * height * ncOut];
            var idxPlane = planes[colorIdx[0]];
            // The index plane was scaled to 0–255, so it is scaled back to the index range. For
            // example, at 4-bit precision a stored 136 becomes round(136·15/255) = 8. Out-of-range
            // rows clamp to the last palette entry.
            float idxMax = (1 << siz.Precision[colorIdx[0]]) - 1;
            for (int px = 0; px < width * height; px++)
            {
                int row = Math.Min((int)MathF.Round(idxPlane[px] * idxMax / 255f), palette.Count - 1);
                for (int i = 0; i < ncOut; i++)
                {
                    var (comp, mapType, col) = cmap[i];
                    // Mapping type 0 copies a component directly, clamped to an existing
                    // component. Any other type looks up the palette column, clamped to the
                    // palette width.
                    data[px * ncOut + i] = mapType == 0 ? planes[Math.Min(comp, nc - 1)][px] : palette[row][Math.Min(col, pdepth - 1)];
                }
            }
            paletteApplied = true;
            // An explicit colour box wins; otherwise the kind is guessed from the channel count.
            var pKind = box.Kind != JpxColorKind.Unknown ? box.Kind :
                ncOut switch { 4 => JpxColorKind.Cmyk, 3 => JpxColorKind.Rgb, _ => JpxColorKind.Gray };
            return new JpxImage { Width = width, Height = height, Components = ncOut, Data = data, Kind = pKind, Alpha = alpha, PaletteApplied = true };
        }

        int outNc = colorIdx.Count;
        // Channel-interleaved output, one byte per channel per pixel, in colorIdx order.
        var interleaved = new byte[width * height * outNc];
        for (int i = 0; i < outNc; i++)
        {
            var src = planes[colorIdx[i]];
            for (int px = 0, o = i; px < src.Length; px++, o += outNc) interleaved[o] = src[px];
        }
        var kind = box.Kind;
        if (kind == JpxColorKind.Unknown)
            kind = outNc switch { 4 => JpxColorKind.Cmyk, 3 => JpxColorKind.Rgb, 1 => JpxColorKind.Gray, _ => JpxColorKind.Unknown };
        return new JpxImage { Width = width, Height = height, Components = outNc, Data = interleaved, Kind = kind, Alpha = alpha, PaletteApplied = paletteApplied };
    }

    private static bool SameSize(JpxCodestream.TileComponent a, JpxCodestream.TileComponent b)
        => a.Width == b.Width && a.Height == b.Height;

    // --- EBCOT tier-1 + inverse DWT ------------------------------------------------------------

    private static void DecodeTileComponent(JpxCodestream.TileComponent tc, PdfDiagnostics? diag)
    {
        // Tier-1 decoding first fills every band of every resolution; the inverse transform below
        // then consumes them from coarsest to finest.
        var cod = tc.Cod;
        // Tier-1 code-block decoding into subband coefficient arrays (res 0 has one band; others LL,HL,LH,HH).
        foreach (var res in tc.Resolutions)
            foreach (var band in res.Bands)
            {
                int bw = band.Width, bh = band.Height;
                // An empty band gets an empty array, so later code sees non-null coefficients.
                if (bw <= 0 || bh <= 0) { band.Coefficients = Array.Empty<float>(); continue; }
                var buf = new float[bw * bh];
                band.Coefficients = buf;
                foreach (var cb in band.Blocks)
                {
                    // Code-blocks without any data keep zero coefficients.
                    if (cb.Chunks.Count == 0) continue;
                    // A failing code-block is reported and skipped, so one bad block does not stop
                    // the rest of the tile.
                    try { DecodeCodeBlock(cb, band, tc, buf); }
                    catch (Exception ex) { diag?.Warn($"JPX: code-block failed: {ex.Message}"); }
                }
            }

        // Inverse DWT from the lowest resolution upward.
        var first = tc.Resolutions[0].Bands[0];
        // Resolution 0 has a single band, which serves as the starting LL image.
        var ll = first.Coefficients ?? [];
        // The LL origin, in its own resolution's coordinates, is needed so Interleave can place
        // its samples on the even grid.
        int p0x = first.Tbx0, p0y = first.Tby0, llw = first.Width, llh = first.Height;
        for (int ri = 1; ri < tc.Resolutions.Count; ri++)
        {
            var res = tc.Resolutions[ri];
            // The bounds of the resolution being rebuilt, in that resolution's coordinates.
            int trx0 = res.Trx0, trx1 = res.Trx1, try0 = res.Try0, try1 = res.Try1;
            int nw = trx1 - trx0, nh = try1 - try0;
            // Clamped to zero so that an empty resolution still yields a valid, empty LL for the
            // next level.
            var next = new float[Math.Max(0, nw) * Math.Max(0, nh)];
            if (nw > 0 && nh > 0)
            {
                // Place LL.
                Interleave(next, nw, trx0, try0, ll, p0x, p0y, llw, llh, 0, 0);
                // Place HL, LH, HH.
                foreach (var band in res.Bands)
                {
                    if (band.Coefficients == null || band.Width <= 0 || band.Height <= 0) continue;
                    // Band type 0 lands on even columns and rows; types 1 and 3 take odd columns,
                    // and types 2 and 3 take odd rows.
                    int ox = band.Type == 1 || band.Type == 3 ? 1 : 0;
                    int oy = band.Type is 2 or 3 ? 1 : 0;
                    Interleave(next, nw, trx0, try0, band.Coefficients, band.Tbx0, band.Tby0, band.Width, band.Height, ox, oy);
                }

                // 2-D inverse transform.
                var row = new float[Math.Max(nw, nh) + 8];
                // The transform is separable: every row is filtered in place first, then every
                // column. Each line is copied into the margin buffer so the extension can write
                // past both ends.
                for (int y = 0; y < nh; y++)
                {
                    Array.Copy(next, y * nw, row, 4, nw);
                    // Row coordinates run from trx0 to trx1, so sample parity follows the absolute
                    // position, not the array index.
                    Sr1D(row, 4, trx0, trx1, cod.Reversible);
                    Array.Copy(row, 4, next, y * nw, nw);
                }
                for (int x = 0; x < nw; x++)
                {
                    for (int yy = 0; yy < nh; yy++) row[4 + yy] = next[yy * nw + x];
                    Sr1D(row, 4, try0, try1, cod.Reversible);
                    for (int yy = 0; yy < nh; yy++) next[yy * nw + x] = row[4 + yy];
                }
            }
            // The rebuilt plane becomes the LL input for the next finer resolution.
            ll = next;
            p0x = trx0; p0y = try0; llw = nw; llh = nh;

            // Releases band data as soon as it has been merged.
            foreach (var band in res.Bands) band.Coefficients = null;
        }

        // After the finest resolution, the LL plane is normally exactly the tile-component.
        if (llw == tc.Width && llh == tc.Height) tc.Pixels = ll;
        else
        {
            // Shouldn't normally happen, but clip defensively.
            var px = new float[tc.Width * tc.Height];
            // Copies the overlapping rectangle; any uncovered pixels stay zero.
            for (int y = 0; y < Math.Min(llh, tc.Height); y++)
                Array.Copy(ll, y * llw, px, y * tc.Width, Math.Min(llw, tc.Width));
            tc.Pixels = px;
        }
    }

    /// <summary>Scatters a subband's coefficients into the resolution plane at the 2·(…)+o interleaving positions.</summary>
    private static void Interleave(float[] dst, int dstW, int u0, int v0, float[] src, int bx0, int by0, int bw, int bh, int ox, int oy)
    {
        // The destination height comes from the array length, because only the width is passed.
        int dstH = dst.Length / Math.Max(1, dstW);
        for (int y = 0; y < bh; y++)
        {
            // Band sample k sits at position 2k + offset in the resolution. For example, band
            // position 5 with ox = 1 and origin 8 gives column 3.
            int dy = 2 * (by0 + y) + oy - v0;
            if ((uint)dy >= (uint)dstH) continue;
            int drow = dy * dstW, srow = y * bw;
            for (int x = 0; x < bw; x++)
            {
                int dx = 2 * (bx0 + x) + ox - u0;
                if ((uint)dx >= (uint)dstW) continue;
                dst[drow + dx] = src[srow + x];
            }
        }
    }

    /// <summary>ISO/IEC 15444-1 §F.3: 1-D inverse DWT with whole-sample symmetric extension. buf[off..off+len) holds i0..i1-1.</summary>
    private static void Sr1D(float[] buf, int off, int i0, int i1, bool reversible)
    {
        // The buffer has at least 4 spare slots on each side of off, which the extension and
        // lifting steps use.
        int len = i1 - i0;
        // A one-sample line needs no filtering: an even position keeps its value, and an odd
        // position is halved. For example, the reversible case turns 7 into 3.
        if (len == 1)
        {
            // A single sample is the LL line at i0 = tbx0 (analysis lowpass); only even origins carry data.
            if ((i0 & 1) != 0)
                buf[off] = reversible ? MathF.Floor(buf[off] / 2f) : buf[off] / 2f;
            return;
        }
        // Mirror-extend by 4 on each side (symmetric).
        for (int k = 1; k <= 4; k++)
        {
            // Fills the left and right margins by whole-sample mirroring around the first and last
            // samples. For example, with len = 5, buf[off−1] = buf[off+1] and buf[off+5] =
            // buf[off+3].
            buf[off - k] = buf[off + Reflect(k, len)];
            buf[off + len - 1 + k] = buf[off + len - 1 - Reflect(k, len)];
        }
        // The range of positions the lifting steps may touch, three beyond each end.
        int start = i0 - 3, end = i1 + 3; // step-2 sample ranges within [start, end)
        // The 5/3 reversible filter: first the even samples are updated from their odd neighbours,
        // then the odd samples from the updated evens. For example, an even 10 between 4 and 6
        // becomes 10 − floor(12/4) = 7.
        if (reversible)
        {
            // Step 1: even samples (s index relative to off).
            for (int i = FirstEven(i0 - 1); i < i1 + 1; i += 2)
            {
                if (i - 1 >= start && i + 1 < end + 1 ? true : false)
                    buf[off + (i - i0)] -= MathF.Floor((buf[off + (i - 1 - i0)] + buf[off + (i + 1 - i0)] + 2f) / 4f);
            }
            // Step 2: odd samples.
            for (int i = FirstOdd(i0); i < i1; i += 2)
                buf[off + (i - i0)] += MathF.Floor((buf[off + (i - 1 - i0)] + buf[off + (i + 1 - i0)]) / 2f);
        }
        else
        {
            // The 9/7 irreversible filter. The scaling comes first, then the four lifting steps in
            // reverse order (d, c, b, a), each over a range one sample narrower per side. The
            // outer steps thus produce the neighbours that the inner steps need.
            float K = 1.230174105f, invK = 0.8128931f;
            const float a = -1.586134342f, b = -0.052980118f, c = 0.882911075f, d = 0.443506852f;
            // Step 1 (K and 1/K scaling): even samples.
            for (int i = FirstEven(i0 - 3); i < i1 + 3; i += 2)
                if (i >= start - 1 && i <= end) buf[off + (i - i0)] *= K;
            for (int i = FirstOdd(i0 - 4); i < i1 + 4; i += 2)
                if (i >= start - 1 && i <= end) buf[off + (i - i0)] *= invK;
            // Steps 2-5.
            for (int i = FirstEven(i0 - 3); i < i1 + 3; i += 2)
                if (i - 1 >= start - 1 && i + 1 <= end) buf[off + (i - i0)] -= d * (buf[off + (i - 1 - i0)] + buf[off + (i + 1 - i0)]);
            for (int i = FirstOdd(i0 - 2); i < i1 + 2; i += 2)
                if (i - 1 >= start - 1 && i + 1 <= end) buf[off + (i - i0)] -= c * (buf[off + (i - 1 - i0)] + buf[off + (i + 1 - i0)]);
            for (int i = FirstEven(i0 - 1); i < i1 + 1; i += 2)
                buf[off + (i - i0)] -= b * (buf[off + (i - 1 - i0)] + buf[off + (i + 1 - i0)]);
            for (int i = FirstOdd(i0); i < i1; i += 2)
                buf[off + (i - i0)] -= a * (buf[off + (i - 1 - i0)] + buf[off + (i + 1 - i0)]);
        }
    }

    /// <summary>
    /// Rounds up to the nearest even or odd value; the bit test is also correct for negative
    /// positions such as −3.
    /// </summary>
    private static int FirstEven(int i) => (i & 1) == 0 ? i : i + 1;
    private static int FirstOdd(int i) => (i & 1) == 1 ? i : i + 1;

    /// <summary>Symmetric (whole-sample) extension index.</summary>
    private static int Reflect(int k, int n)
    {
        // Reflection repeats with period 2n − 2. For example, with n = 3, k = 3 maps to 1. A
        // one-sample line has period 0 and always maps to 0.
        int period = 2 * n - 2;
        if (period <= 0) return 0;
        int m = k % period;
        return m >= n ? period - m : m;
    }

    // --- MQ arithmetic decoder ------------------------------------------------------------------

    private static void ResetContexts(ContextState[] cx)
    {
        // Every context returns to its default state; contexts 0, 17 and 18 then get their own
        // starting indices.
        Array.Clear(cx);
        cx[0] = new() { Index = 4 };           // context 0: significance
        cx[CxRunLength] = new() { Index = 3 }; // run-length context
        cx[CxUniform] = new() { Index = 46 };  // uniform context
    }

    // --- code-block decoding: coding passes (ISO/IEC 15444-1 Annex D) ---------------------------

    private static void DecodeCodeBlock(JpxCodestream.CodeBlock cb, JpxCodestream.Subband band, JpxCodestream.TileComponent tc, float[] coefs)
    {
        int w = cb.Width, h = cb.Height;
        if (w <= 0 || h <= 0) return;
        // Code-block style flags: 0x01 selective bypass, 0x02 context reset after each pass, 0x04
        // termination after each pass, 0x08 vertically causal contexts, 0x20 segmentation symbols.
        int style = tc.Cod.CbStyle;
        bool bypass = (style & 0x01) != 0, resetOnPass = (style & 0x02) != 0, terminateAll = (style & 0x04) != 0;
        bool causal = (style & 0x08) != 0, segsym = (style & 0x20) != 0;
        // The highest magnitude bit-plane present. For example, Mb = 9, no ROI shift and 2 missing
        // planes give plane 6. A negative value means the block holds no bits.
        int topPlane = band.Mb + tc.RoiShift - 1 - cb.ZeroBitPlanes;
        if (topPlane < 0) return;

        // Concatenate all chunks and split them into codeword segments: (end offset, cumulative pass count).
        int totalPasses = cb.Chunks.Sum(c => c.Passes);
        // All chunks are joined into one byte stream; segment boundaries are kept as offsets into
        // it.
        var stream = new MemoryStream();
        var segments = new List<(int End, int Passes)>();
        int passesSeen = 0, pending = 0;
        // Passes per codeword segment: one each with termination after every pass, the first ten
        // under bypass, otherwise a single segment for everything.
        int segPasses = terminateAll ? 1 : bypass ? JpxCodestream_SegmentPasses(0, int.MaxValue) : int.MaxValue;
        foreach (var (bytes, offset, length, passes) in cb.Chunks)
        {
            stream.Write(bytes, offset, length);
            passesSeen += passes;
            pending += passes;
            // A chunk may complete several segments. Each one records End as the stream length
            // after that chunk and Passes as the cumulative pass count where it closes.
            while (pending >= segPasses && segPasses != int.MaxValue)
            {
                segments.Add(((int)stream.Length, passesSeen - (pending - segPasses)));
                pending -= segPasses;
                segPasses = terminateAll ? 1 : JpxCodestream_SegmentPasses(passesSeen - pending, int.MaxValue);
            }
        }
        var raw = stream.ToArray();
        // Passes not covered by a closed segment form a final segment running to the end of the
        // data.
        if (segments.Count == 0 || segments[^1].Passes < totalPasses) segments.Add((raw.Length, totalPasses));

        // Per-sample state shared by all three pass types for the whole block.
        var sigma = new byte[w * h];      // significance
        var mag = new int[w * h];         // decoded magnitude bits
        var sign = new byte[w * h];       // 1 = negative
        var visited = new byte[w * h];    // visited in current bit-plane (significance pass)
        var refined = new byte[w * h];    // refined at least once (refinement context)
        var lastVisit = new byte[w * h];  // plane index of last visit to this sample
        // 0xFF marks a sample never visited, which dequantisation treats as reaching the last
        // decoded plane.
        Array.Fill(lastVisit, (byte)0xFF);

        var cx = new ContextState[19];
        ResetContexts(cx);
        // Pass types: 0 significance, 1 refinement, 2 cleanup. Decoding starts with a cleanup pass
        // on the top plane.
        int passType = 2; // first pass is cleanup on the top plane
        int plane = topPlane, lastPlane = topPlane;
        int segIdx = 0, segStart = 0;
        MqDecoder? mq = null;
        RawReader? rawReader = null;

        // Stops when the coded passes run out or the planes go below zero.
        for (int p = 0; p < totalPasses && plane >= 0; p++)
        {
            // Selective bypass: after the first ten passes, significance and refinement passes are raw-coded.
            bool useRaw = bypass && p >= 10 && passType != 2;
            int segEnd = segments[Math.Min(segIdx, segments.Count - 1)].End;
            // A decoder is created lazily at the start of each segment and covers that segment's
            // bytes only.
            if (useRaw && rawReader == null) rawReader = new RawReader(raw, segStart, segEnd);
            if (!useRaw && mq == null) mq = new MqDecoder(raw, segStart, segEnd - segStart);

            switch (passType)
            {
                // In raw mode the RawReader supplies every bit, including signs, so the MQ decoder
                // is not consulted.
                case 0: SignificancePass(w, h, mag, sign, sigma, visited, lastVisit, cx, mq!, useRaw ? rawReader : null, plane, band.Type, causal); break;
                case 1: RefinementPass(w, h, mag, sign, sigma, visited, refined, lastVisit, cx, mq!, useRaw ? rawReader : null, plane, causal); break;
                default:
                    CleanupPass(w, h, mag, sign, sigma, visited, lastVisit, cx, mq!, plane, band.Type, causal);
                    // The four decoded bits are read and discarded, to keep the decoder in step.
                    if (segsym) // SEGMARK: 4-bit 1010 pattern decoded with context 18
                    { mq!.Decode(ref cx[CxUniform]); mq.Decode(ref cx[CxUniform]); mq.Decode(ref cx[CxUniform]); mq.Decode(ref cx[CxUniform]); }
                    break;
            }
            lastPlane = plane;
            if (resetOnPass) ResetContexts(cx);
            // Once the pass count reaches the current segment's total, the next segment starts at
            // its End and both decoders are dropped so they restart there.
            if (segIdx < segments.Count && p + 1 >= segments[segIdx].Passes)
            {
                segStart = segments[segIdx].End;
                segIdx++;
                mq = null;
                rawReader = null;
            }
            // After a cleanup pass, the plane drops by one. For example, from top plane 6 the
            // order is cleanup@6, significance@5, refinement@5, cleanup@5, and so on.
            passType++; if (passType == 3) { plane--; passType = 0; }
        }

        // Dequantize with a midpoint reconstruction bias; irreversible coefficients are scaled by the step size.
        bool reversible = tc.Cod.Reversible && tc.Qcd.Style == 0;
        float delta = band.Delta;
        int roi = tc.RoiShift;
        for (int y = 0; y < h; y++)
        {
            // Offset of this code-block's row inside the band's coefficient array.
            int rowIdx = (cb.Tby0 - band.Tby0 + y) * band.Width + (cb.Tbx0 - band.Tbx0);
            for (int x = 0; x < w; x++)
            {
                int idx = y * w + x;
                int m = mag[idx];
                if (m == 0) continue;
                // Under the ROI shift, values at or above 2^roi are shifted back down. For
                // example, roi 5 turns 96 into 3.
                if (roi > 0 && m >= (1 << roi)) m >>= roi;
                int bits = lastVisit[idx] == 0xFF ? lastPlane : lastVisit[idx];
                // Adds half of the lowest decoded bit, so the value sits midway in the unknown
                // range. For example, a last visit at plane 3 adds 4. At plane 0, irreversible
                // values get 0.5 and reversible values get nothing.
                float vv = bits > 0 ? (1 << (bits - 1)) : (reversible ? 0f : 0.5f);
                float val = m + vv;
                if (!reversible) val *= delta;
                coefs[rowIdx + x] = sign[idx] != 0 ? -val : val;
            }
        }
    }

    /// <summary>
    /// Only called with int.MaxValue as the remaining count. For example, pass index 10 gives 2, 12
    /// gives 1 and 13 gives 2.
    /// </summary>
    private static int JpxCodestream_SegmentPasses(int passIdx, int remaining)
    {
        // Selective bypass: the first ten passes form one segment; after that each significance+refinement
        // pair forms one segment and each cleanup pass its own.
        if (passIdx < 10) return Math.Min(remaining, 10 - passIdx);
        return (passIdx - 10) % 3 == 0 ? Math.Min(remaining, 2) : 1;
    }


    private static void Neighbours(int x, int y, int w, int h, byte[] sigma, bool causal, out int hh, out int vv, out int dd)
    {
        // Samples outside the code-block count as insignificant.
        int S(int xx, int yy) => (uint)xx < (uint)w && (uint)yy < (uint)h ? sigma[yy * w + xx] : 0;
        // Under causal mode, the last row of each 4-row stripe ignores the three neighbours below
        // it.
        bool keepBelow = !causal || (y & 3) != 3; // causal: ignore neighbours in the next stripe
        // hh, vv and dd are counts of significant horizontal (0–2), vertical (0–2) and diagonal
        // (0–4) neighbours.
        hh = S(x - 1, y) + S(x + 1, y);
        vv = S(x, y - 1) + (keepBelow ? S(x, y + 1) : 0);
        dd = S(x - 1, y - 1) + S(x + 1, y - 1) + (keepBelow ? S(x - 1, y + 1) + S(x + 1, y + 1) : 0);
    }

    private static int ZcContext(int band, int hh, int vv, int dd)
    {
        // Band type 1 swaps the roles of the horizontal and vertical counts before the common
        // table is used.
        if (band == 1) (hh, vv) = (vv, hh); // LH swaps h/v
        // Band type 3 looks at the diagonals first. For example, dd = 1 and hh + vv = 1 gives
        // context 4.
        if (band == 3) // HH uses the dedicated table
        {
            int hv = hh + vv;
            if (dd >= 3) return 8;
            if (dd == 2) return hv >= 1 ? 7 : 6;
            if (dd == 1) return hv >= 2 ? 5 : hv == 1 ? 4 : 3;
            return hv >= 2 ? 2 : hv;
        }
        // Otherwise the horizontal count leads. For example, hh = 1, vv = 0 and dd = 2 give
        // context 6.
        if (hh == 2) return 8;
        if (hh == 1) return vv >= 1 ? 7 : dd >= 1 ? 6 : 5;
        if (vv == 2) return 4;
        if (vv == 1) return 3;
        return dd >= 2 ? 2 : dd;
    }

    /// <summary>Decodes a coefficient sign (Table D.3).</summary>
    private static int DecodeSign(int x, int y, int w, int h, byte[] sigma, byte[] sign, bool causal, ContextState[] cx, MqDecoder mq, RawReader? raw)
    {
        // Each neighbour contributes +1 if it is significant and positive, −1 if significant and
        // negative, and 0 otherwise.
        int C(int xx, int yy) => (uint)xx < (uint)w && (uint)yy < (uint)h && sigma[yy * w + xx] != 0 ? (sign[yy * w + xx] == 0 ? 1 : -1) : 0;
        if (raw != null) return raw.Bit();
        bool keepBelow = !causal || (y & 3) != 3;
        // The horizontal and vertical sums are clamped to −1..1 and select one of contexts 9–13
        // plus an XOR bit. For example, hc = 1 and vc = −1 give context 11 with no flip.
        int hc = Math.Clamp(C(x - 1, y) + C(x + 1, y), -1, 1);
        int vc = Math.Clamp(C(x, y - 1) + (keepBelow ? C(x, y + 1) : 0), -1, 1);
        int ctx, xorBit;
        if (hc == 0) { ctx = vc == 0 ? 9 : 10; xorBit = vc < 0 ? 1 : 0; }
        else if (hc > 0) { ctx = vc == 0 ? 12 : vc > 0 ? 13 : 11; xorBit = 0; }
        else { ctx = vc == 0 ? 12 : vc < 0 ? 13 : 11; xorBit = 1; }
        // Returns 1 for a negative coefficient, matching the sign array's meaning.
        return mq.Decode(ref cx[ctx]) ^ xorBit;
    }

    private static void SignificancePass(int w, int h, int[] mag, byte[] sign, byte[] sigma, byte[] visited, byte[] lastVisit,
                                         ContextState[] cx, MqDecoder mq, RawReader? raw, int plane, int band, bool causal)
    {
        // Scan order for all passes: 4-row stripes, column by column, top to bottom within each
        // stripe.
        for (int sy = 0; sy < h; sy += 4)
            for (int x = 0; x < w; x++)
                for (int y = sy; y < Math.Min(sy + 4, h); y++)
                {
                    int idx = y * w + x;
                    if (sigma[idx] != 0) continue;
                    Neighbours(x, y, w, h, sigma, causal, out int hcn, out int vcn, out int dcn);
                    // Samples with no significant neighbour are left unvisited, so the cleanup
                    // pass codes them.
                    if (hcn + vcn + dcn == 0) continue; // no significant neighbours; visited later
                    int bit = raw != null ? raw.Bit() : mq.Decode(ref cx[ZcContext(band, hcn, vcn, dcn)]);
                    if (bit != 0)
                    {
                        sign[idx] = (byte)DecodeSign(x, y, w, h, sigma, sign, causal, cx, mq, raw);
                        sigma[idx] = 1;
                        // Marks bit `plane` of the magnitude.
                        mag[idx] |= 1 << plane;
                    }
                    // Visited samples are skipped by this plane's refinement and cleanup passes.
                    visited[idx] = 1;
                    lastVisit[idx] = (byte)plane;
                }
    }

    private static void RefinementPass(int w, int h, int[] mag, byte[] sign, byte[] sigma, byte[] visited, byte[] refined, byte[] lastVisit,
                                       ContextState[] cx, MqDecoder mq, RawReader? raw, int plane, bool causal)
    {
        for (int sy = 0; sy < h; sy += 4)
            for (int x = 0; x < w; x++)
                for (int y = sy; y < Math.Min(sy + 4, h); y++)
                {
                    int idx = y * w + x;
                    // Refines only samples that were significant before this plane's significance
                    // pass; samples that pass just made significant are marked visited.
                    if (sigma[idx] == 0 || visited[idx] != 0) continue;
                    int bit;
                    if (raw != null) bit = raw.Bit();
                    else
                    {
                        // ISO/IEC 15444-1 Table D.4: context 16 after the first refinement; on the first,
                        // 15 with any neighbour significant, else 14.
                        int ctx;
                        if (refined[idx] != 0) ctx = 16;
                        else
                        {
                            Neighbours(x, y, w, h, sigma, causal, out int hcn, out int vcn, out int dcn);
                            ctx = hcn + vcn + dcn > 0 ? 15 : 14;
                        }
                        bit = mq.Decode(ref cx[ctx]);
                    }
                    if (bit != 0) mag[idx] |= 1 << plane;
                    // Later refinements of this sample use context 16.
                    refined[idx] = 1;
                    lastVisit[idx] = (byte)plane;
                }
    }

    private static void CleanupPass(int w, int h, int[] mag, byte[] sign, byte[] sigma, byte[] visited, byte[] lastVisit,
                                    ContextState[] cx, MqDecoder mq, int plane, int band, bool causal)
    {
        for (int sy = 0; sy < h; sy += 4)
            for (int x = 0; x < w; x++)
            {
                int y = sy, stop = Math.Min(sy + 4, h);
                while (y < stop)
                {
                    // Run-length mode is only tried at the top of a full 4-row column.
                    if (y == sy && stop - sy == 4)
                    {
                        // Run-length mode: 4-sample column, none significant/visited and no significant neighbours.
                        bool eligible = true;
                        for (int k = 0; k < 4 && eligible; k++)
                        {
                            int i = (sy + k) * w + x;
                            if (sigma[i] != 0 || visited[i] != 0) { eligible = false; break; }
                            Neighbours(x, sy + k, w, h, sigma, causal, out int a, out int b, out int d);
                            if (a + b + d != 0) eligible = false;
                        }
                        if (eligible)
                        {
                            // A zero run-length bit means all four samples stay insignificant in
                            // this plane.
                            if (mq.Decode(ref cx[CxRunLength]) == 0)
                            {
                                // All four remain insignificant this plane.
                                for (int k = 0; k < 4; k++) lastVisit[(sy + k) * w + x] = (byte)plane;
                                y = stop; continue;
                            }
                            // Two uniform-context bits, most significant first, give the row of
                            // the first sample that becomes significant. For example, v = 2 means
                            // the third row.
                            int v = (mq.Decode(ref cx[CxUniform]) << 1) | mq.Decode(ref cx[CxUniform]);
                            int yy = sy + v, j = yy * w + x;
                            // The rows before the hit and the hit itself count as visited in this
                            // plane for dequantisation.
                            for (int k = 0; k <= v; k++) lastVisit[(sy + k) * w + x] = (byte)plane;
                            sign[j] = (byte)DecodeSign(x, yy, w, h, sigma, sign, causal, cx, mq, null);
                            sigma[j] = 1;
                            mag[j] |= 1 << plane;
                            // Decoding resumes after the hit in ordinary mode, because y is no
                            // longer sy.
                            y = yy + 1;
                            continue;
                        }
                    }
                    int idx = y * w + x;
                    // Codes every sample that is still insignificant and was not visited by the
                    // significance pass.
                    if (sigma[idx] == 0 && visited[idx] == 0)
                    {
                        Neighbours(x, y, w, h, sigma, causal, out int hcn, out int vcn, out int dcn);
                        if (mq.Decode(ref cx[ZcContext(band, hcn, vcn, dcn)]) != 0)
                        {
                            sign[idx] = (byte)DecodeSign(x, y, w, h, sigma, sign, causal, cx, mq, null);
                            sigma[idx] = 1;
                            mag[idx] |= 1 << plane;
                        }
                        lastVisit[idx] = (byte)plane;
                    }
                    y++;
                }
            }
        // Clearing the visited flags ends the bit-plane, ready for the next significance pass.
        Array.Clear(visited);
    }

    /// <summary>Reads raw (bypass-coded) bits, skipping the stuffed bit that follows each 0xFF byte.</summary>
    private sealed class RawReader
    {
        private readonly byte[] _d;
        private int _p;
        private readonly int _end;
        /// <summary>
        /// _buf holds the current byte, and _bits is how many of its bits remain.
        /// </summary>
        private int _buf, _bits;
        /// <summary>
        /// Set when the last byte read was 0xFF, so the following byte yields only its low 7 bits.
        /// </summary>
        private bool _prevFF;

        public RawReader(byte[] d, int start, int end)
        {
            _d = d;
            _p = start;
            _end = end;
        }

        public int Bit()
        {
            if (_bits == 0)
            {
                // Past the segment end, 0xFF bytes are supplied, so the reader returns ones.
                int b = _p >= _end ? 0xFF : _d[_p++];
                _buf = b;
                // After 0xFF the top bit is a stuffed bit and is skipped. For example, FF 7F
                // yields 8 bits and then the 7 low bits of 7F.
                if (_prevFF) { _bits = 7; _prevFF = false; }
                else { _bits = 8; _prevFF = b == 0xFF; }
            }
            _bits--;
            // Bits come out most significant first.
            return (_buf >> _bits) & 1;
        }
    }
}
