/*
 * Three severity levels, numbered 0 to 2 from Blocker to Advice.
 */
namespace Garrobex.Pdf.Accessibility;

public enum Severity
{
    Blocker = 0,
    Problem = 1,
    Advice = 2,
}
