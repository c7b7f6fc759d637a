/*
 * A plain holder of selection-mode settings with public fields only and no behaviour of its own.
 * It groups gizmo and paint-brush options, additive, copy and constrained-move flags,
 * advanced-expansion angle and ring values, selection-box rules and the sub-object topology type.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    public class SavedSelectionModeValues
    {
        public bool m_enableGizmoEditing;
        public bool m_usePaintSelection;
        public int m_brushSize;
        public bool m_naturalGizmoOrientation;
        public bool ContinuousSelectionMode;
        public bool AdditiveMode;
        public bool CopyMode;
        public bool m_constrainedMove;
        public bool m_scaleByGroups;
        public bool m_connectedConstrainedSelection;

        public bool AdvancedExpansionEnabled;
        public double AdvancedExpansionAngle;
        public int AdvancedExpansionRings;

        public bool QuickMoveEnabled;
        public bool MustBeCompletelyInsideSelectionBox;
        public bool FrontFacingSelection;
        public TopologyType SubObjectSelectionModeType;
    }
}
