/*
 * Filters that narrow an edge selection by openness, face count, coplanarity or crease type; None
 * is zero.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.edgeselectionfilter")]
public enum EdgeSelectionFilter {
   None,
   KeepOpenEdges,
   KeepTwoFaceEdges,
   KeepCoplanarEdges,
   RemoveCoplanarEdges,
   KeepAllCreaseEdges,
   KeepFullCreaseEdges,
   KeepPartialCreaseEdges,
}
