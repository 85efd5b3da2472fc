/*
 * Defines exception types: a general one with an optional inner exception, and a sealed subtype
 * that callers can catch on its own.
 */
namespace Garrobex.Pdf
{
    public class PdfException : System.Exception
    {
        public PdfException(string message) : base(message) { }

        public PdfException(string message, System.Exception inner) : base(message, inner) { }
    }

    public sealed class PdfPasswordException : PdfException
    {
        public PdfPasswordException(string message) : base(message) { }
    }
}
