namespace Teltazo.SolidsSharp.Sketch;

// Note that these Ids must match the id slot for the dimensions' operator.
[PersistedEnum("psiw.solidsharp.sketch.iwconstrainttype")]
public enum IwConstraintType
{
    /// <summary>
    /// Member values must match the id slot of each dimension operator; never insert or reorder.
    /// </summary>
    AngleDimension,
    CirclesDistanceDimension,
    RadialDimension,
    Equal,

    /// <summary>
    ///     No longer used.
    /// </summary>
    EqualValue,
    HorizontalConstraint,
    VerticalConstraint,
    EdgeLengthDimension,
    LineCircleDistanceDimension,
    Parallel,
    Perpendicular,
    PointCircleDistanceDimension,
    PointLineDistanceDimension,
    PointOn,
    PointsCoincident,
    PointsDistanceDimension,
    Tangent,
    FixPoint,
    HorizontalDimension,
    VerticalDimension,
    FilletVertexOperation,
    MirrorPoints,
    Collinear,
    TwinLines,
    PointOnLine,
    LockDown,
    DiameterDimension
}
