/*
 * Holds four public boolean fields, with no behaviour, that record SubD selection mode settings
 * under the names they carry.
 */
namespace Teltazo.VPGATopLevelObjects
{
    public class SubDSavedSelectionModeValues
    {
        public bool m_partialCreaseEnabled;
        public bool m_partialCreaseGizmoEnabled;
        public bool PartialLoopRingSelectionMode;
        public bool StopLoopAtLaminaEdgeCorner;
    }
}
