using System.Collections.Generic;

namespace Garrobex.Pdf.Xfa
{
    /// <summary>A laid-out form-tree node: absolute page position (top-left origin).</summary>
    internal sealed class XfaLayoutItem
    {
        public required XfaNode Node { get; init; }
        /// <summary>
        /// Coordinates use a top-left origin, so Y grows downward, unlike PDF user space.
        /// </summary>
        public double X, Y, W, H;
        public bool Invisible; // visible="hidden" - occupies space, not painted
        public XfaLayoutItem? Parent;

        /// <summary>True when this item's remaining height overflows the content area
        /// and continues on the next content area.</summary>
        public bool ContinuesBelow;

        /// <summary>True for the item that opened a continuation page within the same flow.</summary>
        public bool ContinuesAbove;

        /// <summary>Children in document order.</summary>
        public List<XfaLayoutItem> Children { get; } = [];
    }

    internal sealed class XfaLayoutPage
    {
        public required XfaPageArea Area { get; init; }
        public double Width, Height; // page size
        public List<XfaLayoutItem> Items { get; } = [];
    }

    internal sealed class XfaLayoutResult
    {
        public List<XfaLayoutPage> Pages { get; } = [];
    }
}
