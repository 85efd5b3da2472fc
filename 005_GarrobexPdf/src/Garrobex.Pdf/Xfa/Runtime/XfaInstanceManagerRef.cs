namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>The handle a repeating subform exposes to form scripts.</summary>
internal sealed record XfaInstanceManagerRef(XfaSubform Parent, XfaSubform Template);
