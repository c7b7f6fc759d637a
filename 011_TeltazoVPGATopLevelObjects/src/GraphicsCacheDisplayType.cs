/*
 * Whether cached graphics show curves, meshes or both; CurveOnly is zero.
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.graphicscachedisplaytype")]
public enum GraphicsCacheDisplayType { // for refmesh include chart.
   CurveOnly,
   MeshOnly,
   BothCurveAndMesh,
}
