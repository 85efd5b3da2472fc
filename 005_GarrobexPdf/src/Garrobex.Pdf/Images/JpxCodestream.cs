/*
 * Turns a JPEG 2000 codestream held in a byte array into main-header defaults, per-tile parameters
 * and, on request, per-code-block slices of compressed data. Parse runs first. It walks the
 * markers, fills Siz and the Main* defaults, creates tiles through GetTile (each tile copies the
 * main defaults at the moment it is created) and records the byte range that follows each SOD.
 * ReadPackets then calls BuildTile to lay out components, resolutions, subbands, code-blocks and
 * precincts. It walks PacketSequence and lets ReadPacket decode each packet header and attach body
 * bytes. State carried from one packet to the next lives in CodeBlock fields (Included, Lblock,
 * PassesRead) and in each precinct's two tag trees. Structural errors throw PdfException; softer
 * problems go through Warn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garrobex.Pdf.Images;

/// <summary>
/// JPEG 2000 part 1 codestream parser (ISO/IEC 15444-1).
/// 
/// Parses the main and tile-part header markers (SIZ, COD, COC, QCD, QCC, RGN,
/// SOT, SOD, EOC) and builds the tile, resolution, subband, precinct and
/// code-block structure. Tier-2 packet headers are read with tag trees for all
/// five progression orders, over multiple tiles and multiple tile-parts, and
/// the compressed data of each code-block is collected.
///
/// POC progression order changes are ignored with a warning; packed packet
/// header marker segments (PPM/PPT) are rejected.
/// </summary>
internal sealed class JpxCodestream
{
    /// <summary>
    /// Image and tile-grid geometry read from SIZ, with per-component arrays that ParseSiz sizes to
    /// Csiz.
    /// </summary>
    internal sealed class SizInfo
    {
        public int Xsiz, Ysiz, XOsiz, YOsiz, XTsiz, YTsiz, XTOsiz, YTOsiz, Csiz;

        /// <summary>
        /// Counts tile columns with a double division, e.g. Xsiz=1000, XTOsiz=0, XTsiz=256 gives
        /// ceil(1000/256)=4. ParseSiz rejects a zero tile size before tiles are created.
        /// </summary>
        public int NumXTiles => (int)Math.Ceiling((Xsiz - XTOsiz) / (double)XTsiz);
        public int NumYTiles => (int)Math.Ceiling((Ysiz - YTOsiz) / (double)YTsiz);

        /// <summary>
        /// Precision is the bit depth (low 7 bits of Ssiz plus one) and Signed comes from its top
        /// bit. The subsampling factors are clamped to at least 1 so later divisions cannot hit
        /// zero.
        /// </summary>
        public int[] Precision = Array.Empty<int>();
        public bool[] Signed = Array.Empty<bool>();
        public int[] XRsiz = Array.Empty<int>();
        public int[] YRsiz = Array.Empty<int>();
    }

    /// <summary>
    /// Holds coding parameters from COD or COC. Clone is a shallow copy that shares the
    /// PrecinctSizes array, but ParseSpcod only ever assigns a new array and never writes into the
    /// existing one.
    /// </summary>
    internal sealed class CodingStyle
    {
        public bool EntropyPrecincts, Sop, Eph;
        public int Progression, Layers;
        public bool Mct;

        // SPcod
        public int Levels, Xcb = 4, Ycb = 4, CbStyle;
        public bool Reversible;
        public int[] PrecinctSizes = Array.Empty<int>();

        public CodingStyle Clone() => (CodingStyle)MemberwiseClone();

        /// <summary>
        /// Returns log2 precinct width and height for resolution r: the low nibble is PPx and the
        /// high nibble is PPy, so a byte of 0x76 gives (6, 7). With no explicit precincts, or r
        /// past the signalled list, it gives 15 in both directions.
        /// </summary>
        public (int Ppx, int Ppy) Precinct(int r) =>
            !EntropyPrecincts || r >= PrecinctSizes.Length ? (15, 15)
                                                           : (PrecinctSizes[r] & 0xF, PrecinctSizes[r] >> 4);
    }

    /// <summary>
    /// Steps keeps one (exponent, mantissa) pair per signalled subband, in marker order. Clone
    /// copies the list so tiles that alter their copy do not touch the main header's steps.
    /// </summary>
    internal sealed class Quantization
    {
        public int Style;            // 0 = none, 1 = scalar derived, 2 = scalar expounded
        public int GuardBits;
        public List<(int Exp, int Mant)> Steps = new();

        public Quantization Clone()
        {
            var c = (Quantization)MemberwiseClone();
            c.Steps = new List<(int, int)>(Steps);
            return c;
        }
    }

    /// <summary>
    /// Cbx/Cby are indices in the subband's code-block grid, and the Tb* bounds are that block's
    /// rectangle clipped to the band. Included, ZeroBitPlanes, Lblock and PassesRead carry
    /// packet-header state from layer to layer.
    /// </summary>
    internal sealed class CodeBlock
    {
        public int Cbx, Cby;
        public int Tbx0, Tby0, Tbx1, Tby1;
        public int Width => Tbx1 - Tbx0;
        public int Height => Tby1 - Tby0;

        public bool Included;
        public int ZeroBitPlanes;
        public int Lblock = 3;
        public int PassesRead;

        /// <summary>Compressed data chunks: data, offset, length and number of coding passes carried by each chunk.</summary>
        public readonly List<(byte[] Data, int Pos, int Len, int Passes)> Chunks = new();

        public int PrecinctIndexInBand;
    }

    /// <summary>
    /// Inclusive range of code-block indices of one subband inside one precinct. Wide or High is 0
    /// when the max is below the min, and in that case no tag trees are created.
    /// </summary>
    internal sealed class PrecinctBand
    {
        public int CbxMin, CbxMax, CbyMin, CbyMax;
        public int Wide => Math.Max(0, CbxMax - CbxMin + 1);
        public int High => Math.Max(0, CbyMax - CbyMin + 1);
        public TagTree Inclusion = null!, ZeroPlanes = null!;
        public List<CodeBlock> Blocks = new();
    }

    /// <summary>
    /// Band rectangle in the band's own coordinates. Epsilon and Mu are the step exponent and
    /// mantissa, Mb is guard bits plus Epsilon minus one, and Delta is the step size computed in
    /// MakeBand.
    /// </summary>
    internal sealed class Subband
    {
        public int Type;             // 0=LL 1=HL 2=LH 3=HH
        public int Tbx0, Tby0, Tbx1, Tby1;
        public int Width => Tbx1 - Tbx0;
        public int Height => Tby1 - Tby0;
        public int Resolution, Level;
        public float Delta;
        public int Mb;
        public int Epsilon, Mu;
        public List<CodeBlock> Blocks = new();
        public float[]? Coefficients;
    }

    /// <summary>
    /// Ppx/Ppy are log2 precinct sizes in resolution coordinates and XcbP/YcbP are the effective
    /// log2 code-block sizes. Precincts is keyed by (raster precinct index, index of the band in
    /// Bands).
    /// </summary>
    internal sealed class Resolution
    {
        public int R;
        public int Trx0, Try0, Trx1, Try1;
        public int Ppx, Ppy, XcbP, YcbP;
        public int NumPrecincts => NumPx * NumPy;
        public int NumPx, NumPy;
        public int Px0, Py0; // index of the first precinct in the resolution grid
        public List<Subband> Bands = new();
        public Dictionary<(int Precinct, int BandIdx), PrecinctBand> Precincts = new();
    }

    /// <summary>
    /// Component rectangle after dividing tile bounds by the subsampling factors. Cod and Qcd are
    /// already resolved from the component-specific entries or the tile defaults.
    /// </summary>
    internal sealed class TileComponent
    {
        public int Tcx0, Tcy0, Tcx1, Tcy1;
        public int Width => Tcx1 - Tcx0;
        public int Height => Tcy1 - Tcy0;
        public List<Resolution> Resolutions = new();
        public CodingStyle Cod = null!;
        public Quantization Qcd = null!;
        public int RoiShift;
        public float[]? Pixels;
    }

    /// <summary>
    /// A null entry in Coc or Qcc means the component uses the tile's Cod or Qcd. DataParts gets
    /// one byte range per tile-part, in the order the tile-parts appear.
    /// </summary>
    internal sealed class Tile
    {
        public int Index;
        public int Tx0, Ty0, Tx1, Ty1;
        public CodingStyle Cod = null!;
        public Quantization Qcd = null!;
        public CodingStyle[] Coc = Array.Empty<CodingStyle>();
        public Quantization[] Qcc = Array.Empty<Quantization>();
        public int[] Roi = Array.Empty<int>();
        public List<TileComponent> Components = new();
        public bool Built;
        public List<(byte[] Data, int Pos, int End)> DataParts = new();
    }

    /// <summary>
    /// Main-header defaults. The component arrays are reallocated whenever SIZ is parsed, and
    /// GetTile copies all of these into each new tile.
    /// </summary>
    public SizInfo Siz = new();
    public CodingStyle MainCod = new();
    public Quantization MainQcd = new();
    public CodingStyle[] MainCoc = Array.Empty<CodingStyle>();
    public Quantization[] MainQcc = Array.Empty<Quantization>();
    public int[] MainRoi = Array.Empty<int>();
    public readonly List<Tile> Tiles = new();

    /// <summary>
    /// _diag may be null, which Warn handles with a null-conditional call.
    /// </summary>
    private readonly PdfDiagnostics _diag;
    private int _warnings;
    private bool _ppmSeen;

    public JpxCodestream(PdfDiagnostics diag) => _diag = diag;

    private void Warn(string m)
    {
        // Only the first eight warnings are forwarded; the counter keeps counting after that.
        if (_warnings++ < 8) _diag?.Warn("JPX: " + m);
    }

    // --------------------------------------------------------------- markers

    private static int U16(byte[] d, int p) => (d[p] << 8) | d[p + 1];
    /// <summary>
    /// Big-endian read. A first byte of 0x80 or more gives a negative int.
    /// </summary>
    private static int U32(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

    /// <summary>
    /// Parses d[start, end), which must begin with the SOC marker. Every segment length includes
    /// its own two bytes but not the marker, so the next marker sits at p + 2 + len.
    /// </summary>
    public void Parse(byte[] d, int start, int end)
    {
        int p = start;
        if (U16(d, p) != 0xFF4F) throw new PdfException("JPX: missing SOC");
        p += 2;

        bool inMain = true;
        Tile? cur = null;

        // Four bytes are needed to read a marker and its length field.
        while (p + 4 <= end)
        {
            int marker = U16(d, p);
            // EOC stops the walk even if bytes remain before end.
            if (marker == 0xFFD9) break; // EOC
            if (marker == 0xFF93) throw new PdfException("JPX: SOD outside tile-part");

            int len = U16(d, p + 2);
            int data = p + 4;
            // The segment end is clipped to end and handed to the segment parsers as their bound.
            int next = Math.Min(end, p + 2 + len);

            switch (marker)
            {
                case 0xFF51: // SIZ
                    ParseSiz(d, data);
                    // The component arrays only exist once SIZ has been seen, so COC, QCC and RGN
                    // are stored by component index into these fresh arrays.
                    MainCoc = new CodingStyle[Siz.Csiz];
                    MainQcc = new Quantization[Siz.Csiz];
                    MainRoi = new int[Siz.Csiz];
                    break;
                case 0xFF52: // COD
                {
                    var c = ParseCod(d, data, next);
                    if (inMain) MainCod = c; else cur!.Cod = c;
                    break;
                }
                case 0xFF53: // COC
                {
                    (int comp, CodingStyle c) = ParseCoc(d, data, next, inMain ? MainCod : cur!.Cod);
                    if (inMain) MainCoc[comp] = c; else cur!.Coc[comp] = c;
                    break;
                }
                case 0xFF5C: // QCD
                {
                    var q = ParseQuant(d, data, next);
                    if (inMain) MainQcd = q; else cur!.Qcd = q;
                    break;
                }
                case 0xFF5D: // QCC
                {
                    // The component index is one byte below 257 components and two bytes
                    // otherwise. Since ParseSiz caps Csiz at 64, the one-byte form is the one
                    // taken.
                    int comp = Siz.Csiz < 257 ? d[data] : U16(d, data);
                    int cbytes = Siz.Csiz < 257 ? 1 : 2;
                    var q = ParseQuant(d, data + cbytes, next);
                    if (inMain) MainQcc[comp] = q; else cur!.Qcc[comp] = q;
                    break;
                }
                case 0xFF5E: // RGN
                {
                    int comp = Siz.Csiz < 257 ? d[data] : U16(d, data);
                    int cbytes = Siz.Csiz < 257 ? 1 : 2;
                    // Skips the Srgn style byte and keeps SPrgn as the ROI shift.
                    int sshift = d[data + cbytes + 1];
                    if (inMain) MainRoi[comp] = sshift; else cur!.Roi[comp] = sshift;
                    break;
                }
                case 0xFF5F: // POC
                    Warn("POC progression order changes are ignored");
                    break;
                case 0xFF60: // PPM
                case 0xFF61: // PPT
                    // These markers are only noted here; the rejection comes after the whole walk.
                    _ppmSeen = true;
                    break;
                case 0xFF90: // SOT
                {
                    // SOT carries Isot (tile index) and Psot, the tile-part length counted from
                    // the SOT marker itself. For example, p=100 with Psot=5000 gives tpEnd=5100. A
                    // Psot of 0 means the tile-part runs to the end of the data.
                    inMain = false;
                    int tileIndex = U16(d, data);
                    int psot = U32(d, data + 2);
                    cur = GetTile(tileIndex);
                    int tpEnd = psot == 0 ? end : Math.Min(end, p + psot);

                    // tile-part header markers then SOD
                    int q = next;
                    // Reads tile-part header markers up to SOD, applying them only to the current
                    // tile.
                    while (q + 4 <= tpEnd)
                    {
                        int m2 = U16(d, q);
                        // Moving past SOD makes q the first byte of packet data.
                        if (m2 == 0xFF93) { q += 2; break; } // SOD
                        int l2 = U16(d, q + 2);
                        int d2 = q + 4;
                        int e2 = Math.Min(tpEnd, q + 2 + l2);
                        switch (m2)
                        {
                            case 0xFF52:
                                cur.Cod = ParseCod(d, d2, e2);
                                // A tile COD replaces main COC entries still shared with the main
                                // header (detected by reference), so those components fall back to
                                // this tile COD. A COC already read from this tile header is a
                                // separate object and is kept.
                                for (int k = 0; k < cur.Coc.Length; k++)
                                    if (ReferenceEquals(cur.Coc[k], MainCoc[k])) cur.Coc[k] = null!;
                                break;
                            case 0xFF53:
                            {
                                (int comp, CodingStyle c) = ParseCoc(d, d2, e2, cur.Cod);
                                cur.Coc[comp] = c;
                                break;
                            }
                            case 0xFF5C:
                                cur.Qcd = ParseQuant(d, d2, e2);
                                // Same rule for quantization: QCC entries still shared with the
                                // main header yield to the new tile QCD.
                                for (int k = 0; k < cur.Qcc.Length; k++)
                                    if (ReferenceEquals(cur.Qcc[k], MainQcc[k])) cur.Qcc[k] = null!;
                                break;
                            case 0xFF5D:
                            {
                                int comp = Siz.Csiz < 257 ? d[d2] : U16(d, d2);
                                int cb = Siz.Csiz < 257 ? 1 : 2;
                                cur.Qcc[comp] = ParseQuant(d, d2 + cb, e2);
                                break;
                            }
                            case 0xFF5E:
                            {
                                int comp = Siz.Csiz < 257 ? d[d2] : U16(d, d2);
                                int cb = Siz.Csiz < 257 ? 1 : 2;
                                cur.Roi[comp] = d[d2 + cb + 1];
                                break;
                            }
                            case 0xFF61: _ppmSeen = true; break;
                            case 0xFF5F: Warn("POC progression order changes are ignored"); break;
                        }
                        q = q + 2 + l2;
                    }

                    // Records this tile-part's packet bytes. Several tile-parts of one tile are
                    // appended in stream order and concatenated later by ReadPackets.
                    cur.DataParts.Add((d, q, tpEnd));
                    // Resumes at the tile-part end, bypassing the length-based advance at the
                    // bottom of the loop.
                    p = tpEnd;
                    continue;
                }
                default:
                    // unknown/unneeded segments without length semantics we rely on: skip
                    p = p + 2 + len;
                    continue;
            }

            p = p + 2 + len;
        }

        // Both checks run only after the whole marker walk.
        if (_ppmSeen) throw new PdfException("JPX: packed packet headers (PPM/PPT) are not supported");
        if (Siz.Csiz == 0) throw new PdfException("JPX: missing SIZ");
    }

    /// <summary>
    /// Returns the tile with this index, creating it on first use. Its grid position comes from the
    /// index, e.g. 4 tile columns and index 6 give tx=2, ty=1. Bounds are clipped to the image
    /// area. The component arrays are copied shallowly, so their entries stay the same objects as
    /// the main ones, which the ReferenceEquals checks in Parse depend on.
    /// </summary>
    private Tile GetTile(int index)
    {
        var existing = Tiles.FirstOrDefault(t => t.Index == index);
        if (existing != null) return existing;

        int nx = Siz.NumXTiles;
        int tx = index % Math.Max(1, nx), ty = index / Math.Max(1, nx);
        var t = new Tile
        {
            Index = index,
            Tx0 = Math.Max(Siz.XTOsiz + tx * Siz.XTsiz, Siz.XOsiz),
            Ty0 = Math.Max(Siz.YTOsiz + ty * Siz.YTsiz, Siz.YOsiz),
            Tx1 = Math.Min(Siz.XTOsiz + (tx + 1) * Siz.XTsiz, Siz.Xsiz),
            Ty1 = Math.Min(Siz.YTOsiz + (ty + 1) * Siz.YTsiz, Siz.Ysiz),
            Cod = MainCod.Clone(),
            Qcd = MainQcd.Clone(),
            Coc = (CodingStyle[])MainCoc.Clone(),
            Qcc = (Quantization[])MainQcc.Clone(),
            Roi = (int[])MainRoi.Clone()
        };
        Tiles.Add(t);
        return t;
    }

    private void ParseSiz(byte[] d, int p)
    {
        // Offsets start at 2 because the first two bytes of SIZ are Rsiz, which is not kept.
        Siz.Xsiz = U32(d, p + 2);
        Siz.Ysiz = U32(d, p + 6);
        Siz.XOsiz = U32(d, p + 10);
        Siz.YOsiz = U32(d, p + 14);
        Siz.XTsiz = U32(d, p + 18);
        Siz.YTsiz = U32(d, p + 22);
        Siz.XTOsiz = U32(d, p + 26);
        Siz.YTOsiz = U32(d, p + 30);
        Siz.Csiz = U16(d, p + 34);
        if (Siz.Csiz <= 0 || Siz.Csiz > 64) throw new PdfException("JPX: bad component count");
        if (Siz.XTsiz <= 0 || Siz.YTsiz <= 0) throw new PdfException("JPX: bad tile size");

        Siz.Precision = new int[Siz.Csiz];
        Siz.Signed = new bool[Siz.Csiz];
        Siz.XRsiz = new int[Siz.Csiz];
        Siz.YRsiz = new int[Siz.Csiz];
        for (int c = 0; c < Siz.Csiz; c++)
        {
            // Each component takes three bytes from offset 36: Ssiz, XRsiz, YRsiz.
            int ssiz = d[p + 36 + c * 3];
            Siz.Precision[c] = (ssiz & 0x7F) + 1;
            Siz.Signed[c] = (ssiz & 0x80) != 0;
            Siz.XRsiz[c] = Math.Max(1, (int)d[p + 37 + c * 3]);
            Siz.YRsiz[c] = Math.Max(1, (int)d[p + 38 + c * 3]);
        }
    }

    /// <summary>
    /// Scod bit 0 signals explicit precinct sizes, bit 1 SOP and bit 2 EPH. Then come the
    /// progression order, a 16-bit layer count and the MCT flag, followed by SPcod at offset 5.
    /// </summary>
    private static CodingStyle ParseCod(byte[] d, int p, int end)
    {
        var c = new CodingStyle();
        int scod = d[p];
        c.EntropyPrecincts = (scod & 0x01) != 0;
        c.Sop = (scod & 0x02) != 0;
        c.Eph = (scod & 0x04) != 0;
        c.Progression = d[p + 1];
        c.Layers = U16(d, p + 2);
        c.Mct = d[p + 4] != 0;
        ParseSpcod(c, d, p + 5, end);
        return c;
    }

    private static void ParseSpcod(CodingStyle c, byte[] d, int p, int end)
    {
        c.Levels = d[p];
        // The code-block exponent is stored minus 2, so a byte of 4 gives Xcb=6, i.e.
        // 64-sample-wide blocks.
        c.Xcb = (d[p + 1] & 0x0F) + 2;
        c.Ycb = (d[p + 2] & 0x0F) + 2;
        c.CbStyle = d[p + 3];
        // Transform byte value 1 marks the reversible filter; any other value counts as
        // irreversible.
        c.Reversible = d[p + 4] == 1;
        if (c.Levels > 32) throw new PdfException("JPX: too many decomposition levels");
        if (c.EntropyPrecincts)
        {
            var sizes = new List<int>();
            // Reads one precinct-size byte per resolution, at most Levels+1 bytes, stopping at the
            // segment end. Resolutions without a byte fall back to 15 in Precinct.
            for (int i = p + 5; i < end && sizes.Count <= c.Levels; i++) sizes.Add(d[i]);
            c.PrecinctSizes = sizes.ToArray();
        }
    }

    /// <summary>
    /// Starts from a clone of the current COD, so progression, layers, SOP/EPH and MCT are
    /// inherited. Only the precinct flag from Scoc and the SPcoc fields are replaced.
    /// </summary>
    private (int Comp, CodingStyle Style) ParseCoc(byte[] d, int p, int end, CodingStyle baseCod)
    {
        int comp = Siz.Csiz < 257 ? d[p] : U16(d, p);
        int cb = Siz.Csiz < 257 ? 1 : 2;
        var c = baseCod.Clone();
        c.EntropyPrecincts = (d[p + cb] & 1) != 0;
        ParseSpcod(c, d, p + cb + 1, end);
        return (comp, c);
    }

    /// <summary>
    /// The top 3 bits of Sqcd are the guard bits and the low 5 bits the style. Style 0 stores one
    /// byte per band with the exponent in its top 5 bits. Other styles store 16-bit words, a 5-bit
    /// exponent over an 11-bit mantissa; 0x4A20 gives exponent 9 and mantissa 544.
    /// </summary>
    private static Quantization ParseQuant(byte[] d, int p, int end)
    {
        var q = new Quantization();
        int sqcd = d[p];
        q.GuardBits = sqcd >> 5;
        int q23 = sqcd & 0x1F;
        // Any style value other than 0 or 1 is treated as expounded.
        q.Style = q23 == 0 ? 0 : q23 == 1 ? 1 : 2;
        p++;

        if (q.Style == 0)
        {
            while (p < end) { q.Steps.Add((d[p] >> 3, 0)); p++; }
        }
        else
        {
            while (p + 1 < end)
            {
                int v = U16(d, p);
                q.Steps.Add((v >> 11, v & 0x7FF));
                p += 2;
            }
        }
        return q;
    }

    // ------------------------------------------------------------- structure

    private static int CeilDiv(int a, int b) => (int)Math.Ceiling(a / (double)b);
    /// <summary>
    /// Computes ceil(a / 2^n) in 64 bits so the added bias cannot overflow, e.g. a=13, n=2 gives
    /// (13+3)&gt;&gt;2=4. With n=0 it returns a unchanged.
    /// </summary>
    private static int CeilDivPow2(int a, int n) => (int)((a + (1L << n) - 1) >> n);

    /// <summary>
    /// Lays out a tile's structure once; the Built flag is set before any work, so repeat calls
    /// return at once. Each component gets Levels+1 resolutions, where resolution r is reduced by
    /// nb = Levels - r halvings of the component rectangle.
    /// </summary>
    public void BuildTile(Tile t)
    {
        if (t.Built) return;
        t.Built = true;

        for (int c = 0; c < Siz.Csiz; c++)
        {
            // A null component entry falls back to the tile-wide style.
            var cod = t.Coc[c] ?? t.Cod;
            var qcd = t.Qcc[c] ?? t.Qcd;
            var tc = new TileComponent
            {
                Tcx0 = CeilDiv(t.Tx0, Siz.XRsiz[c]),
                Tcx1 = CeilDiv(t.Tx1, Siz.XRsiz[c]),
                Tcy0 = CeilDiv(t.Ty0, Siz.YRsiz[c]),
                Tcy1 = CeilDiv(t.Ty1, Siz.YRsiz[c]),
                Cod = cod,
                Qcd = qcd,
                RoiShift = t.Roi.Length > c ? t.Roi[c] : 0
            };

            int nl = cod.Levels;
            for (int r = 0; r <= nl; r++)
            {
                int nb = nl - r;
                var res = new Resolution
                {
                    R = r,
                    Trx0 = CeilDivPow2(tc.Tcx0, nb),
                    Try0 = CeilDivPow2(tc.Tcy0, nb),
                    Trx1 = CeilDivPow2(tc.Tcx1, nb),
                    Try1 = CeilDivPow2(tc.Tcy1, nb)
                };
                var (ppx, ppy) = cod.Precinct(r);
                res.Ppx = ppx;
                res.Ppy = ppy;
                // Code-blocks cannot exceed the precinct. Above resolution 0 the precinct is
                // halved in band coordinates, e.g. Xcb=6 with ppx=5 gives min(6,4)=4.
                res.XcbP = r == 0 ? Math.Min(cod.Xcb, ppx) : Math.Min(cod.Xcb, ppx - 1);
                res.YcbP = r == 0 ? Math.Min(cod.Ycb, ppy) : Math.Min(cod.Ycb, ppy - 1);

                // An empty resolution keeps NumPx or NumPy at 0, so it has no precincts and
                // PacketSequence emits no packets for it.
                if (res.Trx1 > res.Trx0)
                {
                    // Precinct count is ceil(Trx1/2^ppx) minus floor(Trx0/2^ppx); Trx0=100,
                    // Trx1=300, ppx=7 gives 3-0=3 columns.
                    res.Px0 = res.Trx0 >> ppx;
                    res.NumPx = CeilDivPow2(res.Trx1, ppx) - res.Px0;
                }
                if (res.Try1 > res.Try0)
                {
                    res.Py0 = res.Try0 >> ppy;
                    res.NumPy = CeilDivPow2(res.Try1, ppy) - res.Py0;
                }

                // Resolution 0 holds only LL at level nl. Every higher resolution holds HL, LH and
                // HH at level nl-r+1, e.g. nl=3, r=1 gives level 3.
                if (r == 0)
                {
                    res.Bands.Add(MakeBand(0, tc, nl, nl, r, res, c));
                }
                else
                {
                    int nbLevel = nl - r + 1;
                    res.Bands.Add(MakeBand(1, tc, nbLevel, nl, r, res, c));
                    res.Bands.Add(MakeBand(2, tc, nbLevel, nl, r, res, c));
                    res.Bands.Add(MakeBand(3, tc, nbLevel, nl, r, res, c));
                }

                tc.Resolutions.Add(res);
            }

            t.Components.Add(tc);
        }
    }

    /// <summary>
    /// Builds one subband: its bounds, step size, code-blocks and per-precinct code-block groups.
    /// It must run before the caller adds the band to res.Bands, because Bands.Count is used as
    /// this band's key.
    /// </summary>
    private Subband MakeBand(int type, TileComponent tc, int nb, int nl, int r, Resolution res, int compIndex)
    {
        int a = type == 1 || type == 3 ? 1 : 0;
        int b = type == 2 || type == 3 ? 1 : 0;

        var band = new Subband { Type = type, Resolution = r, Level = nb };

        // High-pass bands are shifted by 2^(nb-1) on the axes where they are high-pass (a for x, b
        // for y) before dividing by 2^nb.
        long n = 1L << nb;
        long ox = (1L << (nb - 1)) * a;
        long oy = (1L << (nb - 1)) * b;
        if (type == 0)
        {
            band.Tbx0 = CeilDivPow2(tc.Tcx0, nb);
            band.Tby0 = CeilDivPow2(tc.Tcy0, nb);
            band.Tbx1 = CeilDivPow2(tc.Tcx1, nb);
            band.Tby1 = CeilDivPow2(tc.Tcy1, nb);
        }
        else
        {
            // For example, Tcx0=0, Tcx1=100, nb=1 in HL gives ox=1, n=2, so ceil(-0.5)=0 and
            // ceil(99/2)=50, a width of 50.
            band.Tbx0 = (int)Math.Ceiling((tc.Tcx0 - ox) / (double)n);
            band.Tby0 = (int)Math.Ceiling((tc.Tcy0 - oy) / (double)n);
            band.Tbx1 = (int)Math.Ceiling((tc.Tcx1 - ox) / (double)n);
            band.Tby1 = (int)Math.Ceiling((tc.Tcy1 - oy) / (double)n);
        }

        // quantization step selection (subband number: LL=0, HL=1, LH=2, HH=3)
        var q = tc.Qcd;
        int gain = type == 0 ? 0 : type == 3 ? 2 : 1;
        // Step entries run LL first, then HL, LH, HH for each level from the coarsest. The
        // coarsest detail level (nb=nl) uses indices 1 to 3, the next level 4 to 6, and so on.
        int stepIndex = type == 0 ? 0 : 3 * (nl - nb) + type;

        int expn, mant;
        // Derived style signals one step only. Detail bands lower its exponent by one per level
        // finer than the coarsest, e.g. e0=10, nl=3, nb=2 gives 9; LL keeps e0.
        if (q.Style == 1)
        {
            var spec = q.Steps.Count > 0 ? q.Steps[0] : (8, 0);
            expn = spec.Item1 - nl + nb;
            mant = spec.Item2;
            if (type == 0) expn = spec.Item1;
        }
        else
        {
            // A missing entry reuses the last signalled step, or (8, 0) when the list is empty.
            var spec = stepIndex < q.Steps.Count ? q.Steps[stepIndex] : (q.Steps.Count > 0 ? q.Steps[^1] : (8, 0));
            expn = spec.Item1;
            mant = spec.Item2;
        }

        band.Epsilon = expn;
        band.Mu = mant;
        // For example, 2 guard bits and exponent 10 give Mb=11.
        band.Mb = q.GuardBits + expn - 1;
        // Reversible coding with no quantization uses a step of 1. Otherwise the step is
        // 2^(precision+gain-exponent)*(1+mantissa/2048); 8-bit HH with exponent 10 and mantissa 0
        // gives 2^0=1.
        band.Delta = tc.Cod.Reversible && q.Style == 0
            ? 1f
            : (float)(Math.Pow(2, Siz.Precision[compIndex] + gain - expn) * (1 + mant / 2048.0));

        // code-blocks of this subband
        int xcbs = 1 << res.XcbP;
        int ycbs = 1 << res.YcbP;
        // Code-block cells are aligned to multiples of the block size from band coordinate 0 and
        // clipped at the band edges. A band spanning 10 to 100 with XcbP=5 gives blocks [10,32),
        // [32,64), [64,96) and [96,100).
        if (band.Tbx1 > band.Tbx0 && band.Tby1 > band.Tby0)
        {
            int cbx0 = band.Tbx0 >> res.XcbP;
            int cbx1 = CeilDivPow2(band.Tbx1, res.XcbP);
            int cby0 = band.Tby0 >> res.YcbP;
            int cby1 = CeilDivPow2(band.Tby1, res.YcbP);

            // Limits the code-block count before any are allocated.
            if ((long)(cbx1 - cbx0) * (cby1 - cby0) > 4000000)
                throw new PdfException("JPX: too many code-blocks");

            for (int cby = cby0; cby < cby1; cby++)
                for (int cbx = cbx0; cbx < cbx1; cbx++)
                {
                    var cb = new CodeBlock
                    {
                        Cbx = cbx,
                        Cby = cby,
                        Tbx0 = Math.Max(cbx * xcbs, band.Tbx0),
                        Tby0 = Math.Max(cby * ycbs, band.Tby0),
                        Tbx1 = Math.Min((cbx + 1) * xcbs, band.Tbx1),
                        Tby1 = Math.Min((cby + 1) * ycbs, band.Tby1)
                    };
                    band.Blocks.Add(cb);
                }
        }

        // precinct code-block groupings per (resolution, band)
        int ppxIdx = r == 0 ? res.Ppx : res.Ppx - 1;
        int ppyIdx = r == 0 ? res.Ppy : res.Ppy - 1;

        // The count before this band is added equals the index the band will get in Bands.
        int bandCount = res.Bands.Count;
        for (int py = 0; py < res.NumPy; py++)
            for (int px = 0; px < res.NumPx; px++)
            {
                int precinct = py * res.NumPx + px;
                // Precinct rectangle in band coordinates, computed in 64 bits because Ppx can be
                // as large as 15.
                long pcx0 = (long)(res.Px0 + px) << ppxIdx;
                long pcx1 = (long)(res.Px0 + px + 1) << ppxIdx;
                long pcy0 = (long)(res.Py0 + py) << ppyIdx;
                long pcy1 = (long)(res.Py0 + py + 1) << ppyIdx;

                var pb = new PrecinctBand();
                // Inclusive code-block index range where the precinct and the band overlap.
                int cbx0 = (int)Math.Max(pcx0 >> res.XcbP, band.Tbx0 >> res.XcbP);
                int cbx1 = (int)Math.Min((pcx1 - 1) >> res.XcbP, (band.Tbx1 - 1) >> res.XcbP);
                int cby0 = (int)Math.Max(pcy0 >> res.YcbP, band.Tby0 >> res.YcbP);
                int cby1 = (int)Math.Min((pcy1 - 1) >> res.YcbP, (band.Tby1 - 1) >> res.YcbP);

                // An empty band, or a precinct that misses the band, gets CbxMax below CbxMin so
                // that Wide becomes 0.
                if (band.Tbx1 <= band.Tbx0 || band.Tby1 <= band.Tby0 ||
                    pcx1 <= band.Tbx0 || pcx0 >= band.Tbx1 || pcy1 <= band.Tby0 || pcy0 >= band.Tby1)
                {
                    cbx1 = cbx0 - 1;
                }

                pb.CbxMin = cbx0;
                pb.CbxMax = cbx1;
                pb.CbyMin = cby0;
                pb.CbyMax = cby1;

                // Tag trees are sized to the block range. Blocks are sorted row by row, then
                // column by column, which is the order ReadPacket reads them and matches their
                // tag-tree coordinates.
                if (pb.Wide > 0 && pb.High > 0)
                {
                    pb.Inclusion = new TagTree(pb.Wide, pb.High);
                    pb.ZeroPlanes = new TagTree(pb.Wide, pb.High);
                    foreach (var cb in band.Blocks)
                        if (cb.Cbx >= cbx0 && cb.Cbx <= cbx1 && cb.Cby >= cby0 && cb.Cby <= cby1)
                            pb.Blocks.Add(cb);
                    pb.Blocks.Sort((x, y) => x.Cby != y.Cby ? x.Cby.CompareTo(y.Cby) : x.Cbx.CompareTo(y.Cbx));
                }
                // Every precinct gets an entry, including empty ones; ReadPacket skips entries
                // without blocks.
                res.Precincts[(precinct, bandCount)] = pb;
            }

        return band;
    }

    // --------------------------------------------------------- tile packets

    /// <summary>Packet sequencing per ITU-T T.800 section B.12 for the five progression orders.</summary>
    private IEnumerable<PacketId> PacketSequence(Tile t)
    {
        // Layers and progression come from the tile COD. maxRes covers the component with the most
        // levels, and components with fewer levels are skipped in the loops below.
        int layers = t.Cod.Layers;
        int maxRes = t.Components.Max(z => z.Cod.Levels) + 1;
        int comps = t.Components.Count;
        int order = t.Cod.Progression;

        switch (order)
        {
            // Layer, then resolution, component and precinct.
            case 0: // LRCP
                for (int l = 0; l < layers; l++)
                    for (int r = 0; r < maxRes; r++)
                        for (int c = 0; c < comps; c++)
                        {
                            var tc = t.Components[c];
                            if (r > tc.Cod.Levels) continue;
                            int np = tc.Resolutions[r].NumPrecincts;
                            for (int p = 0; p < np; p++)
                                yield return new PacketId(l, r, c, p);
                        }
                break;

            // Resolution, then layer, component and precinct.
            case 1: // RLCP
                for (int r = 0; r < maxRes; r++)
                    for (int l = 0; l < layers; l++)
                        for (int c = 0; c < comps; c++)
                        {
                            var tc = t.Components[c];
                            if (r > tc.Cod.Levels) continue;
                            int np = tc.Resolutions[r].NumPrecincts;
                            for (int p = 0; p < np; p++)
                                yield return new PacketId(l, r, c, p);
                        }
                break;

            // Orders 2, 3 and every other value land here. Each precinct gets a position on the
            // reference grid: its index shifted by Ppx plus the remaining levels, times the
            // subsampling factor, e.g. index 3, Ppx=6, s=1, XRsiz=2 gives (3<<7)*2=768. The first
            // row and column are clamped to the tile origin.
            default: // RPCL, PCRL, CPRL: ordered by resolution, position and component keys
            {
                // generate packets grouped by their position key (resolution, component position)
                var keyed = new List<(long Pos, long Pos2, int Comp, int Res, int Precinct)>();
                for (int c = 0; c < comps; c++)
                {
                    var tc = t.Components[c];
                    for (int r = 0; r <= tc.Cod.Levels; r++)
                    {
                        var res = tc.Resolutions[r];
                        int s = tc.Cod.Levels - r;
                        for (int py = 0; py < res.NumPy; py++)
                            for (int px = 0; px < res.NumPx; px++)
                            {
                                long rx = ((long)(res.Px0 + px) << (res.Ppx + s)) * Siz.XRsiz[c];
                                long ry = ((long)(res.Py0 + py) << (res.Ppy + s)) * Siz.YRsiz[c];
                                if (px == 0) rx = Math.Max(rx, t.Tx0);
                                if (py == 0) ry = Math.Max(ry, t.Ty0);
                                keyed.Add((ry, rx, c, r, py * res.NumPx + px));
                            }
                    }
                }

                // Order 2 sorts by resolution, y, x, component; order 3 by y, x, component,
                // resolution; any other value by component, y, x, resolution. LINQ ordering is
                // stable, so ties keep generation order.
                IEnumerable<(long Pos, long Pos2, int Comp, int Res, int Precinct)> ordered = order switch
                {
                    2 => keyed.OrderBy(e => e.Res).ThenBy(e => e.Pos).ThenBy(e => e.Pos2).ThenBy(e => e.Comp),
                    3 => keyed.OrderBy(e => e.Pos).ThenBy(e => e.Pos2).ThenBy(e => e.Comp).ThenBy(e => e.Res),
                    _ => keyed.OrderBy(e => e.Comp).ThenBy(e => e.Pos).ThenBy(e => e.Pos2).ThenBy(e => e.Res)
                };

                // In these orders the layer varies fastest, so all layers of one precinct are
                // emitted back to back.
                foreach (var e in ordered)
                    for (int l = 0; l < layers; l++)
                        yield return new PacketId(l, e.Res, e.Comp, e.Precinct);
                break;
            }
        }
    }

    /// <summary>
    /// Needs Parse to have filled DataParts. With no tile-parts the concatenated array is empty and
    /// no packet is read.
    /// </summary>
    public void ReadPackets(Tile t)
    {
        BuildTile(t);

        // concatenated tile-part data
        byte[] data;
        int pos, end;
        if (t.DataParts.Count == 1)
        {
            data = t.DataParts[0].Data;
            pos = t.DataParts[0].Pos;
            end = t.DataParts[0].End;
        }
        else
        {
            var ms = new MemoryStream();
            // Math.Max keeps an inverted range from producing a negative count.
            foreach (var part in t.DataParts) ms.Write(part.Data, part.Pos, Math.Max(0, part.End - part.Pos));
            data = ms.ToArray();
            pos = 0;
            end = data.Length;
        }

        foreach (var pk in PacketSequence(t))
        {
            // When data runs out, the remaining packets are skipped; chunks already attached stay.
            if (pos >= end) break;
            var tc = t.Components[pk.Comp];
            var res = tc.Resolutions[pk.Res];
            try
            {
                pos = ReadPacket(data, pos, end, t, tc, res, pk);
            }
            catch (Exception ex)
            {
                // Any exception ends packet reading for this tile, keeping everything decoded
                // before it.
                Warn("packet decoding stopped: " + ex.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Reads one packet header bit by bit, then assigns the body bytes that follow it to the
    /// included code-blocks in header order. Returns the position just after the body.
    /// </summary>
    private int ReadPacket(byte[] data, int pos, int end, Tile t, TileComponent tc, Resolution res, PacketId pk)
    {
        var cod = tc.Cod;
        // SOP marker segment (6 bytes) — optional, synchronizes damaged streams
        if (t.Cod.Sop && pos + 6 <= end && data[pos] == 0xFF && data[pos + 1] == 0x91)
            pos += 6;

        var br = new PacketReader(data, pos, end);

        var included = new List<(CodeBlock Block, int PassCount, int DataLen)>();

        // A leading 0 bit marks an empty packet: only alignment and an optional EPH follow.
        bool zeroLen = br.ReadBit() == 0;
        if (!zeroLen)
        {
            for (int bIdx = 0; bIdx < res.Bands.Count; bIdx++)
            {
                // Bands are visited in Bands order; precincts with no blocks in a band contribute
                // no header bits.
                if (!res.Precincts.TryGetValue((pk.Precinct, bIdx), out var pb) || pb.Blocks.Count == 0)
                    continue;

                foreach (var cb in pb.Blocks)
                {
                    int bx = cb.Cbx - pb.CbxMin, by = cb.Cby - pb.CbyMin;
                    // A block seen before needs one bit. A first inclusion goes through the tag
                    // tree with threshold layer+1, so it succeeds once the tree proves the block's
                    // first layer is no later than this one.
                    bool isIncluded = cb.Included ? br.ReadBit() == 1 : pb.Inclusion.Decode(br, bx, by, pk.Layer + 1);

                    if (!isIncluded) continue;

                    if (!cb.Included)
                    {
                        cb.Included = true;
                        // The zero bit-plane count is decoded completely, once, when the block is
                        // first included.
                        cb.ZeroBitPlanes = pb.ZeroPlanes.DecodeValue(br, bx, by);
                    }

                    int passes = ReadCodingPasses(br);

                    while (br.ReadBit() == 1) cb.Lblock++;

                    int dataLen = 0;

                    // Each pass carries its own length field of Lblock bits, since log2 of one
                    // pass is zero.
                    if ((cod.CbStyle & 0x04) != 0) // TERMALL: each pass individually terminated
                    {
                        for (int i = 0; i < passes; i++)
                        {
                            int bits = br.ReadBits(cb.Lblock);
                            dataLen += bits;
                            included.Add((cb, 1, bits));
                        }
                    }
                    else if ((cod.CbStyle & 0x01) != 0) // arithmetic / selective bypass termination
                    {
                        // Splits the new passes into codeword segments. Each length field has
                        // Lblock + floor(log2(segment passes)) bits, and PassesRead + i gives the
                        // absolute pass index that SegmentPasses needs.
                        int i = 0;
                        int passesLeft = passes;
                        while (passesLeft > 0)
                        {
                            int seg = SegmentPasses(cb.PassesRead + i, passesLeft);
                            int bits = br.ReadBits(cb.Lblock + IntLog2(seg));
                            included.Add((cb, seg, bits));
                            dataLen += bits;
                            i += seg;
                            passesLeft -= seg;
                        }
                    }
                    else // single segment for all passes
                    {
                        // One length for all passes, e.g. Lblock 3 and 5 passes gives a 3+2=5-bit
                        // field.
                        int bits = br.ReadBits(cb.Lblock + IntLog2(passes));
                        included.Add((cb, passes, bits));
                    }
                }
            }
        }

        // The header ends at a byte boundary; AlignToByte also skips a stuffed byte after a final
        // 0xFF.
        br.AlignToByte();
        pos = br.Pos;

        // EPH marker segment
        if (t.Cod.Eph && pos + 2 <= end && data[pos] == 0xFF && data[pos + 1] == 0x92)
            pos += 2;

        // body
        foreach (var (cb, passes, len) in included)
        {
            // Body lengths are clipped to the bytes that remain. Each chunk keeps a reference to
            // the shared data array plus an offset, rather than a copy.
            int avail = Math.Max(0, Math.Min(len, end - pos));
            cb.Chunks.Add((data, pos, avail, passes));
            // PassesRead grows with each entry, so later packets continue segment counting from
            // the right pass.
            cb.PassesRead += passes;
            pos += avail;
        }

        return pos;
    }

    private static int SegmentPasses(int passIdx, int remaining)
    {
        // selective arithmetic coding bypass: first segment covers passes 0-9 (after cleanup),
        // subsequent segments alternate 2 raw bypass passes + 1 arithmetic pass.
        if (passIdx < 10) return Math.Min(remaining, 10 - passIdx);
        // within raw region: pairs (significance, magnitude-refinement) are their own segment,
        // the cleanup pass of each subtree is arithmetic coded.
        int inContext = (passIdx - 10) % 3;
        // Worked values: pass index 0 with 15 remaining gives 10; index 10 gives min(remaining,
        // 2); index 11 or 12 gives 1.
        if (inContext != 0) return 1;
        return Math.Min(remaining, 2);
    }

    /// <summary>
    /// Floor of log2, and 0 for any v up to 1, e.g. 5 gives 2.
    /// </summary>
    private static int IntLog2(int v)
    {
        int r = 0;
        while ((1 << (r + 1)) <= v) r++;
        return r;
    }

    /// <summary>Reads the number of coding passes using the codeword table (Table B.4).</summary>
    private static int ReadCodingPasses(PacketReader br)
    {
        // Codewords: 0 means 1 pass; 10 means 2; 11 plus two bits below 3 means 3 to 5; 1111 plus
        // five bits below 31 means 6 to 36; 1111 11111 plus seven bits means 37 to 164.
        if (br.ReadBit() == 0) return 1;
        if (br.ReadBit() == 0) return 2;
        int v = br.ReadBits(2);
        if (v < 3) return 3 + v;
        v = br.ReadBits(5);
        if (v < 31) return 6 + v;
        v = br.ReadBits(7);
        return 37 + v;
    }

    // ------------------------------------------------------------ structs

    internal sealed class TagTree
    {
        /// <summary>
        /// Level 0 holds the leaves and the last level is a single root. _value is the lower bound
        /// known for each node so far, and _state becomes 1 once that value is final.
        /// </summary>
        private readonly int _levels;
        private readonly int[][] _value, _state;
        private readonly int[] _w, _h;

        /// <summary>
        /// Halves both sides, rounding up, until one node is left, e.g. 5x3, 3x2, 2x1, 1x1 gives 4
        /// levels. Each level is kept at least 1x1.
        /// </summary>
        public TagTree(int width, int height)
        {
            int levels = 1;
            int w = width, h = height;
            while (w > 1 || h > 1)
            {
                w = (w + 1) >> 1;
                h = (h + 1) >> 1;
                levels++;
            }
            _levels = levels;
            _value = new int[levels][];
            _state = new int[levels][];
            _w = new int[levels];
            _h = new int[levels];
            w = width;
            h = height;
            for (int l = 0; l < levels; l++)
            {
                _w[l] = Math.Max(1, w);
                _h[l] = Math.Max(1, h);
                _value[l] = new int[_w[l] * _h[l]];
                _state[l] = new int[_w[l] * _h[l]];
                w = (w + 1) >> 1;
                h = (h + 1) >> 1;
            }
        }

        /// <summary>Decode the value of the specified node, requesting more bits while it is below the threshold.</summary>
        public bool Decode(PacketReader br, int x, int y, int threshold)
        {
            // Walks from the root down to the leaf, raising each node to at least its parent's
            // value. A 0 bit adds one to the node and a 1 bit fixes it. It stops reading once the
            // node reaches the threshold, and returns false if the node is still open there. Node
            // state persists, so a later layer resumes where this one stopped.
            int min = 0;
            for (int l = _levels - 1; l >= 0; l--)
            {
                int cx = x >> l;
                int idx = (y >> l) * _w[l] + cx;
                if (_value[l][idx] < min) _value[l][idx] = min;
                while (_state[l][idx] == 0 && _value[l][idx] < threshold)
                {
                    if (br.ReadBit() == 1)
                        _state[l][idx] = 1;
                    else
                        _value[l][idx]++;
                }
                min = _value[l][idx];
                if (_state[l][idx] == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves every node on the path from root to leaf with no threshold and returns the
        /// leaf's final value.
        /// </summary>
        public int DecodeValue(PacketReader br, int x, int y)
        {
            int min = 0;
            for (int l = _levels - 1; l >= 0; l--)
            {
                int cx = x >> l;
                int idx = (y >> l) * _w[l] + cx;
                if (_value[l][idx] < min) _value[l][idx] = min;
                while (_state[l][idx] == 0)
                {
                    // Past the end ReadBit keeps returning 0, so without this check the loop would
                    // never end.
                    if (br.PastEnd) throw new PdfException("JPX: truncated packet header");
                    if (br.ReadBit() == 1)
                        _state[l][idx] = 1;
                    else
                        _value[l][idx]++;
                }
                min = _value[l][idx];
            }
            return min;
        }
    }

    /// <summary>
    /// Reads bits most-significant first. A byte following 0xFF contributes only its low 7 bits.
    /// Reads past the end yield 0 bits and set PastEnd.
    /// </summary>
    internal sealed class PacketReader
    {
        private readonly byte[] _data;
        public int Pos;
        public bool PastEnd;
        private readonly int _end;
        private int _buffer, _bits;
        private bool _prevFF;

        public PacketReader(byte[] data, int pos, int end)
        {
            _data = data;
            Pos = pos;
            _end = end;
        }

        public int ReadBit()
        {
            if (_bits == 0)
            {
                if (Pos >= _end) PastEnd = true;
                int b = Pos < _end ? _data[Pos++] : 0;
                if (_prevFF)
                {
                    _buffer = b & 0x7F;
                    _bits = 7;
                    _prevFF = false;
                }
                else
                {
                    _buffer = b;
                    _bits = 8;
                    _prevFF = b == 0xFF;
                }
            }
            _bits--;
            return (_buffer >> _bits) & 1;
        }

        public int ReadBits(int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++) v = (v << 1) | ReadBit();
            return v;
        }

        /// <summary>
        /// Drops the rest of the current byte. If that byte was 0xFF, the stuffed byte after it is
        /// skipped as well.
        /// </summary>
        public void AlignToByte()
        {
            _bits = 0;
            if (_prevFF)
            {
                if (Pos < _end) Pos++;
                _prevFF = false;
            }
        }

        public bool AtEnd => Pos >= _end;
    }

    /// <summary>
    /// Precinct is the raster index py*NumPx+px within the resolution, matching the keys of
    /// Resolution.Precincts.
    /// </summary>
    private readonly record struct PacketId(int Layer, int Res, int Comp, int Precinct);
}
