using Garrobex.Pdf.Graphics;
using Garrobex.Shell;

namespace ShellHost;

/// <summary>
/// Does Explorer's part of a preview: reads a PDF's bytes, opens it through the shell's entry points, asks for the
/// first page's size, renders it into a box, writes the pixels to a PNG and frees what the entry points handed out.
/// Usage: ShellHost input.pdf output.png [maxWidth maxHeight]
/// </summary>
public static unsafe class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: ShellHost input.pdf output.png [maxWidth maxHeight]");
            return 2;
        }
        int maxWidth = args.Length > 2 ? int.Parse(args[2]) : 256, maxHeight = args.Length > 3 ? int.Parse(args[3]) : 256;

        delegate* unmanaged<byte*, int, nint*, int*, int> open = &Native.Open;
        delegate* unmanaged<nint, int, double*, double*, int> pageSize = &Native.PageSize;
        delegate* unmanaged<nint, int, int, int, uint**, int*, int*, int> render = &Native.Render;
        delegate* unmanaged<void*, void> free = &Native.Free;
        delegate* unmanaged<nint, void> close = &Native.Close;

        byte[] data = File.ReadAllBytes(args[0]);
        nint handle;
        int pages, status;
        fixed (byte* p = data) status = open(p, data.Length, &handle, &pages);
        if (status != ShellStatus.Ok) return Fail("Open", status);
        try
        {
            double width, height;
            status = pageSize(handle, 0, &width, &height);
            if (status != ShellStatus.Ok) return Fail("PageSize", status);
            Console.WriteLine($"{pages} page(s); page 1 is {width} x {height} pt");

            uint* pixels;
            int w, h;
            status = render(handle, 0, maxWidth, maxHeight, &pixels, &w, &h);
            if (status != ShellStatus.Ok) return Fail("Render", status);
            try
            {
                var bitmap = new Bitmap(w, h);
                new ReadOnlySpan<uint>(pixels, w * h).CopyTo(bitmap.Pixels);
                File.WriteAllBytes(args[1], bitmap.ToPng());
                Console.WriteLine($"Wrote {w} x {h} pixels to {args[1]}");
            }
            finally { free(pixels); }
            return 0;
        }
        finally { close(handle); }
    }

    private static int Fail(string call, int status)
    {
        Console.Error.WriteLine($"{call} returned status {status}");
        return 1;
    }
}
