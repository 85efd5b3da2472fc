/*
 * Collects diagnostics in the order they arrive. Info, Warn and Error each wrap a message and an
 * optional byte offset in a record, and all three append through one capped Add. The flag
 * properties scan the stored list on every read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garrobex.Pdf
{
    /// <summary>One problem or notice found while reading, editing, or writing a file.</summary>
    public sealed record PdfDiagnostic(PdfDiagnosticLevel Level, string Message, long? Offset = null)
    {
        /// <summary>
        /// The offset prints in hex, so 4096 shows as "(at 0x1000)".
        /// </summary>
        public override string ToString()
            => Offset is long o ? $"{Level}: {Message} (at 0x{o:X})" : $"{Level}: {Message}";
    }

    /// <summary>A collection of diagnostics.</summary>
    public sealed class PdfDiagnostics
    {
        private readonly List<PdfDiagnostic> _items = [];

        /// <summary>Cap so a grossly corrupt file can't produce thousands of entries.</summary>
        public int MaxItems { get; set; } = 500;

        public IReadOnlyList<PdfDiagnostic> Items => _items;

        public bool HasErrors => _items.Any(i => i.Level == PdfDiagnosticLevel.Error);

        public bool HasWarnings => _items.Any(i => i.Level >= PdfDiagnosticLevel.Warning);

        public void Info(string message, long? offset = null) => Add(PdfDiagnosticLevel.Info, message, offset);

        public void Warn(string message, long? offset = null) => Add(PdfDiagnosticLevel.Warning, message, offset);

        public void Error(string message, long? offset = null) => Add(PdfDiagnosticLevel.Error, message, offset);

        private void Add(PdfDiagnosticLevel level, string message, long? offset)
        {
            // Once the count reaches MaxItems, later entries are dropped silently and the earliest
            // ones are kept. Lowering MaxItems below the current count removes nothing.
            if (_items.Count >= MaxItems)
                return;
            _items.Add(new PdfDiagnostic(level, message, offset));
        }
    }
}
