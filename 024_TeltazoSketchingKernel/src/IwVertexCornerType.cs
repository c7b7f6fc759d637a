/*
 * Five corner kinds numbered zero to four, with CircularArc as the default.
 */
namespace Teltazo.SketchingKernel
{
    public enum IwVertexCornerType
    {
        CircularArc,
        LineSegment,
        G1BlendCurve,
        G2BlendCurve,
        G3BlendCurve
    }
}
