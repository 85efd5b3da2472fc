/*
 * Holds the fixed choice tables for a document view, pairing display labels with culture tags,
 * stamp positions and ARGB ink colours, plus one shared HTTP client and a helper that toggles
 * field flags. All of them are static, so every instance of the view shares them.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Garrobex.Licensing;
using Garrobex.Pdf;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Xfa.Runtime;
using WinRT.Interop;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, IXfaHost
{
    /// <summary>
    /// Each entry is a display label followed by a culture tag, and the tags mix regional forms
    /// such as en-CA with neutral ones such as es.
    /// </summary>
    private static readonly (string Label, string Culture)[] Languages =
    {
        ("English (Canada)", "en-CA"), ("English (United States)", "en-US"), ("English (United Kingdom)", "en-GB"),
        ("French (Canada)", "fr-CA"), ("French", "fr-FR"), ("Spanish", "es"), ("German", "de"), ("Italian", "it"),
        ("Portuguese", "pt"), ("Dutch", "nl"), ("Polish", "pl"), ("Ukrainian", "uk"), ("Russian", "ru"),
        ("Arabic", "ar"), ("Hebrew", "he"), ("Hindi", "hi"), ("Chinese (Simplified)", "zh-Hans"), ("Chinese (Traditional)", "zh-Hant"),
        ("Japanese", "ja"), ("Korean", "ko"),
    };
    private static readonly (string Label, StampPosition Pos)[] Positions =
    {
        ("Top left", StampPosition.TopLeft), ("Top centre", StampPosition.TopCenter),
        ("Top right", StampPosition.TopRight), ("Centre", StampPosition.Center),
        ("Bottom left", StampPosition.BottomLeft), ("Bottom centre", StampPosition.BottomCenter),
        ("Bottom right", StampPosition.BottomRight),
    };
    /// <summary>
    /// Colours are packed as ARGB with alpha in the top byte, so 0xFFC00000 is opaque with red C0
    /// and zero green and blue.
    /// </summary>
    private static readonly (string Label, uint Argb)[] Inks =
    {
        ("Grey", 0xFF808080u), ("Red", 0xFFC00000u),
        ("Blue", 0xFF1F4E9Cu), ("Green", 0xFF2E7D32u),
        ("Black", 0xFF000000u),
    };

    /// <summary>
    /// A single static client is reused, and a request that runs past 60 seconds is cancelled.
    /// </summary>
    private static readonly HttpClient SubmitHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The state is passed by ref so the assignment reaches the caller's variable.
    /// </summary>
    private static void SetFlag(FieldFlags flag, bool on, ref FieldEdit state)
    {
        // Turning a flag on ORs it in, and turning it off ANDs with its complement, leaving other
        // bits untouched; for example, flags 0110 with flag 0010 turned off give 0100.
        state.flags = on ? state.flags | flag : state.flags & ~flag;
    }
}
