/*
 * Holds the state an XFA event script reads and sets through its event object.
 */
namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>Контекст XFA event-скрипта (event.*).</summary>
internal sealed class XfaEventArgs
{
    public string Name = "";
    public string? NewText, PrevText, Change, FullText;
    public XfaNode? Target;
    public bool CancelAction, Shift, Modifier;
}
