namespace Teltazo.SolidsSharp.Sketch;

// Monostate enumeration types for points in a bezier curve.
[PersistedEnum("psiw.solidsharp.sketch.iwbezierpointtype")]
public enum IwBezierPointType
{
    /// <summary>
    /// Smooth is 0 and the default.
    /// </summary>
    Smooth,
    TangentC1,
    TangentG1,
    TangentC2,
    BezierCorner,
    Corner,
    TangentG2,
    ConstructionPoint,
    /// <summary>
    /// A point with acceleration (second-derivative) handles besides its tangent handles.
    /// </summary>
    Accel
}
