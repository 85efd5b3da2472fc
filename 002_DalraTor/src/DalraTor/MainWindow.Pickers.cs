using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalraTor;

public sealed partial class MainWindow
{
    /// <summary>Asks for PDF files; several at once when <paramref name="multi"/> is set. Empty when cancelled.</summary>
    private async Task<IReadOnlyList<StorageFile>> PickPdfsAsync(bool multi)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(".pdf");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        if (multi) return await picker.PickMultipleFilesAsync();
        var file = await picker.PickSingleFileAsync();
        return file is null ? Array.Empty<StorageFile>() : new[] { file };
    }

    /// <summary>Asks where to save a new PDF; null when cancelled.</summary>
    private async Task<StorageFile?> PickSavePdfAsync()
    {
        var picker = new FileSavePicker { SuggestedFileName = "Combined", SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeChoices.Add("PDF document", new List<string> { ".pdf" });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    /// <summary>Opens a file in a tab without waiting for it.</summary>
    private void Open(string path) => _ = OpenFileAsync(path);
}
