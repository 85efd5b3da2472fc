namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// A form's submit action after resolution: what the session hands to the host.
/// The session builds the body; the host performs the actual send.
/// </summary>
public sealed class XfaSubmitRequest
{
    /// <summary>Resolved submit target URL.</summary>
    public required string Target { get; init; }

    /// <summary>Resolved output format.</summary>
    public required XfaSubmitFormat Format { get; init; }

    /// <summary>
    /// The encoded body. For every format except Pdf, BodyAsText decodes it as UTF-8.
    /// </summary>
    public required byte[] Body { get; init; }

    /// <summary>Content-Type of the body.</summary>
    public required string ContentType { get; init; }

    /// <summary>Suggested file name for the submitted content.</summary>
    public required string FileName { get; init; }

    /// <summary>Name of the submitting form, when known.</summary>
    public string? FormName { get; init; }

    /// <summary>Count of fields with a value included in the body.</summary>
    public int FilledFieldCount { get; init; }

    /// <summary>True when the target is a mailto: address rather than an HTTP target.</summary>
    public bool IsMailTo => Target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Body decoded as UTF-8 text; PDF bodies are summarized by their length.
    /// </summary>
    public string BodyAsText => Format == XfaSubmitFormat.Pdf
        ? $"({Body.Length} bytes)"
        : System.Text.Encoding.UTF8.GetString(Body);
}
