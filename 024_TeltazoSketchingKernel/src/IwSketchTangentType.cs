/*
 * Three tangent options numbered zero to two, with None as the default.
 */
namespace Teltazo.SketchingKernel
{
    public enum IwSketchTangentType
    {
        None,
        TangentType,
        Perpendicular,
    }
}
