using System.Threading;

namespace Garrobex.Pdf.Rendering;

public sealed class RenderOptions
{
    /// <summary>Whether annotation appearances are drawn on top of the page content.</summary>
    public bool DrawAnnotations { get; set; } = true;
    /// <summary>
    /// ARGB with alpha in the top byte; the default is opaque white.
    /// </summary>
    public uint Background { get; set; } = 0xFFFFFFFF;
    /// <summary>Time budget in milliseconds; 0 = unlimited.</summary>
    public int TimeBudgetMs { get; set; }
    /// <summary>
    /// Observed through RenderContext.OutOfTime together with the time budget.
    /// </summary>
    public CancellationToken Cancellation { get; set; } = CancellationToken.None;
    /// <summary>Additional device rotation (0/90/180/270).</summary>
    public int ExtraRotation { get; set; } = 0;
    /// <summary>Optional device-space viewport (x0, y0, w, h).</summary>
    public (int x0, int y0, int w, int h)? DeviceRegion { get; set; } = null;
    /// <summary>Whether optional content that is switched off is hidden.</summary>
    public bool RespectOptionalContent { get; set; } = true;
}
