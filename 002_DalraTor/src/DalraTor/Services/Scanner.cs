using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalraTor.Services;

/// <summary>
/// Scanning through Windows Image Acquisition — WIA 2.0, which every scanner on Windows from vendor
/// software to a plain office MFP speaks.
///
/// WIA is a Windows component and its only window into it from a .NET application is COM, so this is
/// late-bound COM with the server types looked up by name. That keeps the project buildable on any
/// machine and makes a computer with no Image Acquisition installed a clean state rather than a
/// failure to start.
///
/// COM calls belong on a thread that has been initialised for COM, so the whole scan runs on its own
/// STA thread and the caller only ever sees a Task.
/// </summary>
public static class Scanner
{
    private const int DeviceDocumentHandlingSelect = 3088;
    private const int DeviceDocumentHandlingStatus = 3087;
    private const int DeviceDocumentHandlingCapabilities = 3086;

    private const int ItemDataType = 4103;               // 0 black and white, 2 grey, 3 colour
    private const int ItemHorizontalResolution = 6147;   // dpi
    private const int ItemVerticalResolution = 6148;
    private const int ItemHorizontalExtent = 6151;       // pixels
    private const int ItemVerticalExtent = 6152;
    private const int DeviceBedWidth = 3074;             // thousandths of an inch, maximum
    private const int DeviceBedHeight = 3075;

    private const int HandlingFeeder = 0x01;             // the sheet goes through the feeder
    private const int HandlingFlatbed = 0x02;            // the bed itself
    private const int HandlingDuplex = 0x04;             // both sides
    private const int FeedReady = 0x01;                  // bit 0 of the status: a sheet is in the feeder

    // WIA's own format identifiers.
    private const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    private const string FormatPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>
    /// This only checks that the ProgID is registered. No device manager is created.
    /// </summary>
    public static bool Available => Type.GetTypeFromProgID("WIA.DeviceManager") is not null;

    public static List<ScannerDevice> Devices()
    {
        var found = new List<ScannerDevice>();
        try
        {
            dynamic? manager = NewManager();
            if (manager is null) return found;
            var infos = manager.DeviceInfos;
            foreach (var info in infos)
            {
                try
                {
                    if ((int)info.Type != 1) continue;          // 1 is a scanner; 2 is a camera
                    var id = (string)info.DeviceID;
                    // The friendly name is a WIA property and the only place it lives.
                    string name = PropertyString(info.Properties, "Name") ?? id;
                    found.Add(new ScannerDevice(id, name));
                }
                catch { /* one half-known device must not hide the rest */ }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Scanners could not be listed: " + ex.Message);
        }
        return found;
    }

    /// <summary>
    /// Produces the pages as JPEG or PNG images, one per sheet, ready to go into a PDF at the size of
    /// the page.
    /// </summary>
    public static Task<List<byte[]>> ScanAsync(ScannerDevice device, ScanOptions options,
        Action<int>? pageScanned = null, CancellationToken ct = default)
    {
        // Without RunContinuationsAsynchronously, whatever awaits this task would continue inline
        // on the STA scan thread when the result is set, not on its own context.
        var completion = new TaskCompletionSource<List<byte[]>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // Every exception, including OperationCanceledException from the token, faults the
            // task through SetException. Cancellation therefore shows up as a faulted task, not a
            // cancelled one.
            try { completion.SetResult(Scan(device, options, pageScanned, ct)); }
            catch (Exception ex) { completion.SetException(ex); }
        });
        // The apartment has to be chosen before Start. The COM objects created inside Scan belong
        // to this thread's apartment.
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive when the application exits mid-scan.
        thread.IsBackground = true;
        thread.Start();
        return completion.Task;
    }

    private static List<byte[]> Scan(ScannerDevice device, ScanOptions options,
        Action<int>? pageScanned, CancellationToken ct)
    {
        var pages = new List<byte[]>();
        dynamic manager = NewManager() ?? throw new InvalidOperationException("Windows Image Acquisition is not available on this computer.");

        // WIA identifies a device by an id string rather than by an object held between calls, so the
        // connection is made fresh from the entry whose id matches.
        dynamic? info = null;
        foreach (var candidate in manager.DeviceInfos)
        {
            // Ids are compared exactly, with case counting.
            try { if ((string)candidate.DeviceID == device.Id) { info = candidate; break; } }
            catch { /* one half-known entry must not stop the search */ }
        }
        if (info is null) throw new InvalidOperationException(device.Name + " is no longer connected.");

        dynamic dev = info.Connect();

        // The document feeder is a property of the device rather than of the item.
        bool feeder = options.Source == ScanSource.Feeder;
        // A handling value of 0 means the capabilities property is absent or unreadable. In that
        // case neither the feeder check nor the source selection is done, and the driver's default
        // source is used.
        int handling = PropertyInt(dev.Properties, DeviceDocumentHandlingCapabilities) ?? 0;
        if (feeder && handling != 0 && (handling & HandlingFeeder) == 0)
            throw new InvalidOperationException(device.Name + " has no document feeder.");
        if (handling != 0)
        {
            int want = feeder ? HandlingFeeder : HandlingFlatbed;
            // Duplex is requested only when the device lists it. Otherwise the scan goes ahead
            // single-sided without saying so.
            if (feeder && options.Duplex && (handling & HandlingDuplex) != 0) want |= HandlingDuplex;
            SetProperty(dev.Properties, DeviceDocumentHandlingSelect, want);
        }

        // A MaxPages of zero or less still scans one page.
        for (int page = 0; page < Math.Max(1, options.MaxPages); page++)
        {
            // Cancellation is checked only between pages, so a transfer already under way runs to
            // its end.
            ct.ThrowIfCancellationRequested();

            // Topmost = 1, so re-fetching the first item each pass is how the next page is reached.
            dynamic item = dev.Items[1];
            // The item is fetched anew each pass, so its settings have to be applied again each
            // pass.
            Configure(dev, item, options);

            byte[]? data = Transfer(item, options);
            // An empty or missing transfer ends the run and keeps the pages already taken. Only a
            // run that has nothing at all reaches the throw below.
            if (data is null || data.Length == 0) break;
            pages.Add(data);
            pageScanned?.Invoke(pages.Count);

            if (!feeder) break;

            // A feeder keeps producing items until it is empty; the status says whether a sheet is left.
            int status = PropertyInt(dev.Properties, DeviceDocumentHandlingStatus) ?? 0;
            if ((status & FeedReady) == 0) break;
        }

        if (pages.Count == 0)
            throw new InvalidOperationException("The scanner returned nothing. Check that a page is in it.");
        return pages;
    }

    /// <summary>
    /// Sets colour, resolution and extent on the item for the page that is about to be picked.
    /// </summary>
    private static void Configure(dynamic device, dynamic item, ScanOptions options)
    {
        // For example, 2400 becomes 1200 and 0 becomes 50.
        int dpi = Math.Clamp(options.Dpi, 50, 1200);
        int type = options.Colour switch { ScanColour.Grey => 2, ScanColour.BlackAndWhite => 0, _ => 3 };
        SetProperty(item.Properties, ItemDataType, type);
        SetProperty(item.Properties, ItemHorizontalResolution, dpi);
        SetProperty(item.Properties, ItemVerticalResolution, dpi);

        // The extent is taken from the size of the bed.
        int width = PropertyInt(device.Properties, DeviceBedWidth) ?? 0;
        int height = PropertyInt(device.Properties, DeviceBedHeight) ?? 0;
        if (width > 0 && height > 0)
        {
            // Thousandths of an inch to pixels at this resolution.
            SetProperty(item.Properties, ItemHorizontalExtent, (int)Math.Round(width / 1000.0 * dpi));
            SetProperty(item.Properties, ItemVerticalExtent, (int)Math.Round(height / 1000.0 * dpi));
        }
    }

    /// <summary>
    /// Transfers one page, asking for PNG for a black-and-white scan and JPEG otherwise, in a format
    /// the driver lists as supported. Whatever else comes back is converted where possible and kept as
    /// it is where not. Returns null when the run has ended.
    /// </summary>
    private static byte[]? Transfer(dynamic item, ScanOptions options)
    {
        string wanted = options.Colour == ScanColour.BlackAndWhite ? FormatPng : FormatJpeg;
        dynamic image;
        byte[] data;
        try
        {
            image = item.Transfer(PreferredFormat(item, wanted));
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x80210003))
        {
            // WIA_ERROR_PAPER_EMPTY: the feeder went empty between looking and transferring, which is
            // how a multi-page run ends and is not a fault.
            return null;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x80210064))
        {
            // This code ends the run the same way rather than failing it.
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn("Scanner transfer failed: " + ex.Message);
            throw new InvalidOperationException("The scanner would not send the page: " + ex.Message);
        }
        try
        {
            // Unreadable data returns null, which ends the run the same way as an empty feeder
            // instead of failing it.
            data = (byte[])image.FileData.BinaryData;
        }
        catch (Exception ex)
        {
            Log.Warn("Scanner data unreadable: " + ex.Message);
            return null;
        }
        if (data.Length == 0) return null;

        // The bytes themselves say what they are; a PNG or JPEG is used as it is.
        if (IsPngOrJpeg(data)) return data;

        dynamic? converted = ConvertWith(image, wanted);
        if (converted is not null && IsPngOrJpeg(converted))
        {
            Log.Info($"Scanned page converted from {Kind(data)} to {Kind(converted)}: {data.Length / 1024} KB became {converted.Length / 1024} KB.");
            return converted;
        }
        Log.Warn("A scanned page arrived as " + Kind(data) + " and could not be converted; keeping it as it is.");
        return data;
    }

    /// <summary>
    /// Whether the bytes start with a JPEG or PNG signature.
    /// </summary>
    private static bool IsPngOrJpeg(byte[] data)
        => data.Length > 3 && ((data[0] == 0xFF && data[1] == 0xD8)              // JPEG
            || (data[0] == 0x89 && data[1] == 0x50));                            // PNG
    private static string Kind(byte[] data)
        => data.Length < 2 ? "nothing"
            : data[0] == 0xFF && data[1] == 0xD8 ? "JPEG"
            : data[0] == 0x89 && data[1] == 0x50 ? "PNG"
            : data[0] == 0x42 && data[1] == 0x4D ? "BMP"
            : data[0] == 0x49 && data[1] == 0x49 ? "TIFF"
            : "something we do not recognise";

    /// <summary>
    /// The wanted format when the driver lists it or lists nothing, otherwise the first format the
    /// driver does list.
    /// </summary>
    private static string PreferredFormat(dynamic item, string wanted)
    {
        try
        {
            var formats = new List<string>();
            // Both sides are upper-cased because the driver may list the GUIDs in a different
            // case. When the wanted format matches, it is returned in its own spelling.
            foreach (var format in item.Formats) formats.Add(((string)format).ToUpperInvariant());
            if (formats.Count == 0 || formats.Contains(wanted.ToUpperInvariant())) return wanted;
            // Whatever still image the driver will supply is the fallback, converted afterwards.
            return formats[0];
        }
        catch { return wanted; }
    }

    /// <summary>
    /// Converts a scanned image to the given format with WIA's Convert filter. Returns null when there
    /// is no converter to use or it will not do the job, in which case the caller keeps the scan as the
    /// device made it rather than losing it.
    /// </summary>
    private static byte[]? ConvertWith(dynamic image, string format)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WIA.ImageProcess");
            if (type is null) return null;
            dynamic imageProcess = Activator.CreateInstance(type)!;
            // The ImageProcess is newly created, so the Convert filter added here is Item(1) in
            // WIA's 1-based collection.
            imageProcess.Filters.Add(imageProcess.FilterInfos.Item("Convert").FilterID);
            imageProcess.Filters.Item(1).Properties.Item("FormatID").Value = format;
            // Apply produces a new image and leaves the scan untouched, so the caller can still
            // fall back to the original bytes.
            dynamic converted = imageProcess.Apply(image);
            return (byte[])converted.FileData.BinaryData;
        }
        catch (Exception ex)
        {
            Log.Warn("Converting a scanned page failed: " + ex.Message);
            return null;
        }
    }

    private static object? NewManager()
    {
        var type = Type.GetTypeFromProgID("WIA.DeviceManager");
        return type is null ? null : Activator.CreateInstance(type);
    }

    private static string? PropertyString(dynamic properties, string name)
    {
        try
        {
            foreach (var prop in properties)
                if ((string)prop.Name == name) return prop.get_Value()?.ToString();
        }
        catch { }
        return null;
    }

    private static int? PropertyInt(dynamic properties, int id)
    {
        try
        {
            foreach (var prop in properties)
                if ((int)prop.PropertyID == id) return Convert.ToInt32(prop.get_Value());
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Setting a property the device does not have throws, and whether it throws depends on the driver,
    /// so every one goes through here and is allowed to fail on its own.
    /// </summary>
    private static void SetProperty(dynamic properties, int id, int value)
    {
        try
        {
            foreach (var prop in properties)
                if ((int)prop.PropertyID == id) { prop.set_Value(value); return; }
        }
        catch (Exception ex)
        {
            Log.Warn($"Scanner property {id} would not take {value}: {ex.Message}");
        }
    }
}
