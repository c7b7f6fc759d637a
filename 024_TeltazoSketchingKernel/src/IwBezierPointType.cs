/*
 * Names point kinds numbered from zero in declaration order, so Smooth is the default.
 */
namespace Teltazo.SketchingKernel
{
    public enum IwBezierPointType
    {
        Smooth,
        TangentC1,
        TangentG1,
        TangentC2,
        BezierCorner,
        Corner,
        TangentG2,
        ConstructionPoint,
    }
}
