using Garrobex.Pdf.Document;
using Garrobex.Pdf.Export;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Editing;

public sealed partial class TextEditor
{
    /// <summary>
    /// The block's own font as an encoder, drawn under the resource name the page's content
    /// selects it by. When that name does not lead to the font in the page's resources, the
    /// font is registered there under a new name. Null when the caller asks for another
    /// family, weight or slant than the font has; characters the font cannot encode are
    /// left to <see cref="GetFallback"/> through <see cref="Encoder.CanEncode"/>.
    /// </summary>
    private Encoder? GetPrimary(PdfPage page, PdfFont font, string fontResource, TextEditOptions? options)
    {
        // Family names are compared ignoring spaces and case, so "Times New Roman" matches
        // "TimesNewRoman".
        if (options?.FontFamily is { } family &&
            !string.Equals(family.Replace(" ", ""), PageAnalyzer.FamilyName(font).Replace(" ", ""),
                StringComparison.OrdinalIgnoreCase))
            return null;
        if (options?.Bold is { } bold && bold != PageAnalyzer.IsBold(font))
            return null;
        if (options?.Italic is { } italic && italic != PageAnalyzer.IsItalic(font))
            return null;

        PdfDictionary? fonts = page.Resources.GetDictionary((PdfName)"Font");
        // The stream's own name is kept only if it still leads to this very font dictionary.
        // Otherwise any other name the page's fonts give that dictionary is used.
        string? resourceName = !string.IsNullOrEmpty(fontResource) &&
                               ReferenceEquals(fonts?.Get(PdfName.Get(fontResource)), font.Dictionary)
            ? fontResource
            : fonts?.Keys.FirstOrDefault(k => ReferenceEquals(fonts.Get(k), font.Dictionary))?.Value;
        if (resourceName is null)
        {
            // No existing name reaches the font, so one is added to the page's own resources.
            EnsureOwnResources(page);
            fonts = page.Resources.GetDictionary((PdfName)"Font");
            if (fonts is null)
            {
                fonts = new PdfDictionary(_doc);
                page.Resources.Set((PdfName)"Font", fonts);
            }
            // Takes the first unused name: with GarrobexF1 and GarrobexF2 taken, this gives
            // GarrobexF3.
            int n = 1;
            while (fonts.ContainsKey(PdfName.Get($"GarrobexF{n}"))) n++;
            resourceName = $"GarrobexF{n}";
            fonts.Set((PdfName)resourceName, _doc.EnsureIndirect(font.Dictionary));
            // The resources were changed by the added entry, so they are flagged for writing.
            MarkResourcesDirty(page);
        }

        return new Encoder
        {
            ResourceName = resourceName,
            Encode = (s, l) => font.TryEncode(s, l, out _),
            Fallback = false,
            Label = StandardFonts.StripSubsetPrefix(font.BaseFont),
            CanEncode = font.CanEncode,
        };
    }
}
