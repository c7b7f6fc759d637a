/*
 * Same three members and numbers as GraphicsCacheDisplayType, here for picking; the int base is
 * the default anyway.
 */
namespace Teltazo.VPGATopLevelObjects;

using SolidsSharp.Core;

[PersistedEnum("psiw.vpgatoplevelobjects.graphicscachepickingtype")]
public enum GraphicsCachePickingType : int { // for refmesh include chart.
   CurveOnly,
   MeshOnly,
   BothCurveAndMesh,
}
