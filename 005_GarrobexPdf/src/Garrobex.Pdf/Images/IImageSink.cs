/*
 * Callback that takes a bitmap, its matrix, a stencil flag and a 32-bit stencil value.
 */
namespace Garrobex.Pdf.Images;

public interface IImageSink
{
    void OnImage(Graphics.Bitmap bitmap, in Graphics.Matrix ctm, bool isStencil, uint stencilArgb);
}
