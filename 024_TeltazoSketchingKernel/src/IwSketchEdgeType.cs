/*
 * Names sketch edge kinds with no explicit values, so ControlNurbs is zero and the default, and
 * each later member counts up by one.
 */
namespace Teltazo.SketchingKernel
{
    public enum IwSketchEdgeType
    {
        ControlNurbs,
        Line,
        Arc,
        Bezier,
        Blend,
        Fillet,
        ArcHull,
        Circle,
        Interpolate,
        Approximate,
        Drawing,
        FitNurbs,
        ThreePointArc,
        MirrorCurve,
        Point,
        SubsetCurve,
        JoinedCurve,
        NURBSCurve,
        IntersectPoints,
        Imported,
        IntersectionPoint,
        VertexFillet,
        ArcWith2PointsAndCenter,
        ThreePointCircle,
        Ellipse,
        Parabola,
        /// <summary>
        /// Conic is 26, the last value; appending after it keeps earlier numbers stable.
        /// </summary>
        Conic
    }
}
