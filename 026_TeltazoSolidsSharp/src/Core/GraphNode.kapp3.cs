using System;

namespace Teltazo.SolidsSharp.Core
{
    public partial class GraphNode
    {
        [PersistedField(9)]
        private ListNodeBitFlags m_lFlags = ListNodeBitFlags.NoBits; // selection, visibility and SubD bits, as on IwListNode

        /// <summary>
        /// True when any bit of the mask is set.
        /// </summary>
        public bool TestFlag(ListNodeBitFlags mask) => (m_lFlags & mask) != 0;

        /// <summary>
        /// Sets (bValue true) or clears the bits of the mask.
        /// </summary>
        public virtual void SetFlag(ListNodeBitFlags mask, bool bValue)
        {
            if (bValue)
                m_lFlags |= mask;
            else
                m_lFlags &= ~mask;
        }

        /// <summary>
        /// Stored inverted, so a node with no flags is selectable.
        /// </summary>
        public virtual bool IsSelectable
        {
            get => !TestFlag(ListNodeBitFlags.NotSelectableBitFlag);
            set => SetFlag(ListNodeBitFlags.NotSelectableBitFlag, !value);
        }

        public virtual bool IsSubDCorner
        {
            get => TestFlag(ListNodeBitFlags.SubDCornerBitFlag);
            set => SetFlag(ListNodeBitFlags.SubDCornerBitFlag, value);
        }
    }
}
