/*
 * Face selection filters by face shape, open edges or coplanarity; FilteringDone is declared after
 * every filter kind.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.faceselectionfilter")]
public enum FaceSelectionFilter {
   None,
   KeepQuads,
   KeepTriangles,
   KeepNonQuads,
   KeepWithOpenEdges,
   KeepMoreThan5Sided,
   GetCoplanarFaces,
   FilteringDone,
}
