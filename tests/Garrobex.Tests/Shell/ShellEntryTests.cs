/*
 * Calls the library's unmanaged exports through function pointers taken with &, the same calling
 * path a native host uses. Checks the status codes, page size, rendered pixels and argument checks
 * they give.
 */
using System.Text;
using Garrobex.Shell;
using Garrobex.Tests.Pdf.Rendering;

namespace Garrobex.Tests.Shell;

/// <summary>Explorer's preview: the native entry points called through unmanaged function pointers, as the host calls them.</summary>
public unsafe class ShellEntryTests
{
    private static readonly byte[] RedPage = TestPdf.Page("1 0 0 rg 0 0 200 100 re f");

    /// <summary>
    /// The array is pinned so its address holds while the export reads it. Handle and count go
    /// through locals, because out parameters cannot have their address taken without fixing.
    /// </summary>
    private static int Open(byte[] data, out nint handle, out int pages)
    {
        delegate* unmanaged<byte*, int, nint*, int*, int> open = &Native.Open;
        nint h = 0;
        int n = 0;
        int status;
        // With an empty array p is null, which the second test expects to come back as
        // InvalidArgument.
        fixed (byte* p = data) status = open(p, data.Length, &h, &n);
        (handle, pages) = (h, n);
        return status;
    }

    [Fact]
    public void Preview_renders_page_one_through_the_entry_points()
    {
        delegate* unmanaged<nint, int, double*, double*, int> pageSize = &Native.PageSize;
        delegate* unmanaged<nint, int, int, int, uint**, int*, int*, int> render = &Native.Render;
        delegate* unmanaged<void*, void> free = &Native.Free;
        delegate* unmanaged<nint, void> close = &Native.Close;

        Assert.Equal(ShellStatus.Ok, Open(RedPage, out var handle, out int pages));
        Assert.Equal(1, pages);
        double w, h;
        Assert.Equal(ShellStatus.Ok, pageSize(handle, 0, &w, &h));
        Assert.Equal((200.0, 100.0), (w, h));

        uint* pixels;
        int pw, ph;
        // Asking for 100 by 100 on a 200 by 100 page gives 100 by 50: the page is scaled to fit
        // and keeps its 2:1 shape.
        Assert.Equal(ShellStatus.Ok, render(handle, 0, 100, 100, &pixels, &pw, &ph));
        Assert.Equal((100, 50), (pw, ph));
        // Row 25, column 50 is the image's centre; 0xFFFF0000 is opaque red, the fill that covers
        // the whole page.
        Assert.Equal(0xFFFF0000u, pixels[25 * pw + 50]);
        // The export allocates the pixel buffer, and it must be returned through Free.
        free(pixels);

        // Index 1 is past the only page and -1 is negative; both are refused.
        Assert.Equal(ShellStatus.InvalidArgument, render(handle, 1, 100, 100, &pixels, &pw, &ph));
        Assert.Equal(ShellStatus.InvalidArgument, pageSize(handle, -1, &w, &h));
        close(handle);
    }

    [Fact]
    public void Bytes_that_are_not_a_pdf_are_refused()
    {
        Assert.Equal(ShellStatus.Unsupported, Open(Encoding.ASCII.GetBytes("GIF89a, not a PDF at all"), out _, out _));
        Assert.Equal(ShellStatus.InvalidArgument, Open([], out _, out _));
    }
}
