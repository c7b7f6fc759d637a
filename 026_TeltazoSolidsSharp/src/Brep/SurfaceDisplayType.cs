/*
 * Serializable display modes for a surface, from none or edges only through knots, hatching,
 * normals, gap and curvature views, control polygons and silhouette edges.
 */
namespace Teltazo.SolidsSharp.Brep;

[Serializable]
[PersistedEnum("psiw.solidsharp.brep.surfacedisplaytype")]
public enum SurfaceDisplayType
{
    None,
    EdgesOnly,
    SurfaceKnots,
    SurfaceCrossHatch,
    SurfaceDistanceHatch,
    NormalsAtSurfaceKnots,
    InformationDisplay,
    ParameterSpaceCurves,
    EdgeUseDisplay,
    GapDisplay,
    SurfaceNormalsAlongEdges,
    CurveCurvature,
    ControlPolygon,
    ParameterSpace2DCurves,
    SilhouetteEdges
}
