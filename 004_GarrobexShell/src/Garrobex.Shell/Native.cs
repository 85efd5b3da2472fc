/*
 * Exposes PDF loading, page sizing and page rasterizing to unmanaged callers through exported
 * static entry points that return ShellStatus codes. Open copies the caller's bytes, loads the
 * document, builds a render context and hands back a GCHandle as an opaque handle; PageSize and
 * Render resolve that handle back to the document and its context. Render allocates native pixel
 * memory that the caller releases through Free, and Close releases the handle. The expected order
 * is Open, then any number of PageSize, Render and Free calls, then Close.
 */
using System;
using System.Runtime.InteropServices;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Shell;

// UnmanagedCallersOnly statics, no GetDelegateForFunctionPointer, no
// DynamicallyAccessedMembers anywhere — NativeAOT-safe by construction.

public static class Native
{
    /// <summary>
    /// Milliseconds handed to each document's RenderOptions when Open builds its render context.
    /// </summary>
    private const int TimeBudgetMs = 5000;

    [UnmanagedCallersOnly]
    public static unsafe int Open(byte* data, int length, nint* handle, int* pageCount)
    {
        if (data is null || length <= 0 || handle is null || pageCount is null)
            return ShellStatus.InvalidArgument;
        // Password failures map to Password, other PdfException failures to Unsupported, and
        // anything else to Failure.
        try
        {
            // Copy out of the caller's buffer immediately: the shell is not
            // obliged to keep it alive after Open returns.
            var bytes = new byte[length];
            Marshal.Copy((nint)data, bytes, 0, length);
            var doc = PdfDocument.Load(bytes, null);
            // One context is built per document and reused by every Render call on that handle;
            // Background has every bit set.
            var context = new RenderContext(doc, new RenderOptions { TimeBudgetMs = TimeBudgetMs, Background = uint.MaxValue });
            *pageCount = doc.PageCount;
            *handle = GCHandle.ToIntPtr(GCHandle.Alloc(new OpenDocument { Document = doc, Context = context }));
            // The normal GCHandle keeps the OpenDocument reachable until Close frees it, so a
            // handle that is never closed keeps its document in memory.
            return ShellStatus.Ok;
        }
        catch (PdfPasswordException) { return ShellStatus.Password; }
        catch (PdfException) { return ShellStatus.Unsupported; }
        catch (Exception) { return ShellStatus.Failure; }
    }

    [UnmanagedCallersOnly]
    public static unsafe int PageSize(nint handle, int page, double* width, double* height)
    {
        if (width is null || height is null) return ShellStatus.InvalidArgument;
        try
        {
            var doc = Resolve(handle);
            // Pages are zero-based; a zero, freed or foreign handle resolves to null and also
            // yields InvalidArgument.
            if (doc is null || page < 0 || page >= doc.Document.PageCount) return ShellStatus.InvalidArgument;
            var (w, h) = doc.Document.Pages[page].DisplaySize;
            // For example, a page reporting 0 x 0 is returned as 612 x 792, and Render applies the
            // same rule so the two calls agree.
            if (w <= 1 || h <= 1) { w = 612; h = 792; }   // Letter fallback.
            *width = w; *height = h;
            return ShellStatus.Ok;
        }
        catch (Exception) { return ShellStatus.Failure; }
    }

    [UnmanagedCallersOnly]
    public static unsafe int Render(nint handle, int page, int maxWidth, int maxHeight, uint** pixels, int* outWidth, int* outHeight)
    {
        if (pixels is null || outWidth is null || outHeight is null || maxWidth <= 0 || maxHeight <= 0)
            return ShellStatus.InvalidArgument;
        try
        {
            var doc = Resolve(handle);
            if (doc is null || page < 0 || page >= doc.Document.PageCount) return ShellStatus.InvalidArgument;
            var pdfPage = doc.Document.Pages[page];
            var (pageW, pageH) = pdfPage.DisplaySize;
            if (pageW <= 1 || pageH <= 1) { pageW = 612; pageH = 792; }
            // Fit the whole page into the caller's box, then report the bitmap
            // actually produced rather than assume maxWidth x maxHeight:
            // rounding can shave a few pixels, and the shell draws by these
            // dimensions, so a lie here stretches the image.
            var scale = Math.Min(maxWidth / pageW, maxHeight / pageH);
            if (scale <= 0) return ShellStatus.InvalidArgument;
            // With an 800 x 800 box and a 612 x 792 page, scale is min(1.307, 1.010) = 1.010,
            // giving a bitmap near 618 x 800.
            var bitmap = PageRenderer.Render(pdfPage, scale, doc.Context);
            var w = Math.Min(bitmap.Width, maxWidth);
            var h = Math.Min(bitmap.Height, maxHeight);
            // Widening to nuint before multiplying keeps large boxes from overflowing int; the
            // caller owns this buffer and must hand it back to Free.
            var buffer = (uint*)NativeMemory.Alloc((nuint)w * (nuint)h * sizeof(uint));
            fixed (uint* source = bitmap.Pixels)
            {
                // Rows are copied one at a time because the source stride is bitmap.Width, which
                // can exceed the clamped w.
                for (var row = 0; row < h; row++)
                    System.Runtime.CompilerServices.Unsafe.CopyBlockUnaligned(
                        buffer + (long)row * w, source + (long)row * bitmap.Width, (uint)(w * sizeof(uint)));
            }
            *pixels = buffer;
            *outWidth = w;
            *outHeight = h;
            return ShellStatus.Ok;
        }
        catch (OutOfMemoryException) { return ShellStatus.Failure; }
        catch (Exception) { return ShellStatus.Failure; }
    }

    [UnmanagedCallersOnly]
    public static unsafe void Free(void* pixels)
    {
        // A null pointer is ignored, so callers may pass the result of a failed Render.
        if (pixels is not null) NativeMemory.Free(pixels);
    }

    [UnmanagedCallersOnly]
    public static void Close(nint handle)
    {
        try
        {
            // A zero handle is a no-op; once freed, a handle must not be passed to PageSize or
            // Render again.
            if (handle == 0) return;
            var h = GCHandle.FromIntPtr(handle);
            if (h.IsAllocated) h.Free();
        }
        catch (Exception)
        {
            // Close has no status to return; swallowing is the only option here.
        }
    }

    /// <summary>
    /// Returns null for a zero handle, an unallocated handle, or a target that is not an
    /// OpenDocument.
    /// </summary>
    private static OpenDocument? Resolve(nint handle)
    {
        if (handle == 0) return null;
        var h = GCHandle.FromIntPtr(handle);
        if (!h.IsAllocated) return null;
        return h.Target as OpenDocument;
    }

    private sealed class OpenDocument
    {
        public required PdfDocument Document;
        public required RenderContext Context;
    }
}
