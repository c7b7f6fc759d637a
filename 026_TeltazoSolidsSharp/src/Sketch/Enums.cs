/*
 * Declares the integer codes for solver results, tangent and fillet kinds, vertex and edge types,
 * edge classifications, change notifications, primitive types and offset sides. Every enum here
 * except IwSide carries a PersistedEnum key string. All members have explicit values, so the codes
 * do not depend on declaration order.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    /// <summary>
    /// Ok is 0, so a default-initialized SolverResultFlag reads as Ok.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.sketch.solverresultflag")]
    public enum SolverResultFlag
    {
        Ok = 0,
        DidNotConverge = 1,
        Redundant = 2,
        Postponed = 3,
    }

    [PersistedEnum("psiw.solidsharp.sketch.iwsketchtangenttype")]
    public enum IwSketchTangentType
    {
        None = 0,
        TangentType = 1,
        Perpendicular = 2,
    }

    [PersistedEnum("psiw.solidsharp.sketch.iwvertexfillettype")]
    public enum IwVertexFilletType
    {
        None = 0,
        CircularArc = 1,
        LineSegment = 2,
        G1BlendCurve = 3,
        G2BlendCurve = 4,
        G3BlendCurve = 5,
        MixedTypes = 6,
    }

    /// <summary>
    /// Smooth is 0 and so the default, and the three In variants follow their plain counterparts at
    /// 6 to 8.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.sketch.iwsketchvertextype")]
    public enum IwSketchVertexType
    {
        Smooth = 0,
        Corner = 1,
        Derived = 2,
        FirstDeriv = 3,
        SecondDeriv = 4,
        AccelDeriv = 5,
        FirstDerivIn = 6,
        SecondDerivIn = 7,
        AccelDerivIn = 8,
        ConstructionPoint = 9,
        ReferencePoint = 10,
    }

    /// <summary>
    /// Codes run from 1 to 25 with no member for 0, so default(IwSketchEdgeType) holds 0, which
    /// matches no named edge type and for which Enum.IsDefined returns false.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.sketch.iwsketchedgetype")]
    public enum IwSketchEdgeType
    {
        ControlNurbs = 1,
        Line = 2,
        Arc = 3,
        Bezier = 4,
        Blend = 5,
        Fillet = 6,
        Circle = 7,
        Interpolate = 8,
        Approximate = 9,
        Drawing = 10,
        FitNurbs = 11,
        MirrorCurve = 12,
        Point = 13,
        SubsetCurve = 14,
        JoinedCurve = 15,
        NURBSCurve = 16,
        IntersectPoints = 17,
        Imported = 18,
        IntersectionPoint = 19,
        VertexFillet = 20,
        Ellipse = 21,
        Parabola = 22,
        Conic = 23,
        MeshInterpolate = 24,
        PolyLine = 25,
    }

    /// <summary>
    /// Like the edge types, this starts at 1, so the default value 0 names no classification.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.sketch.iwsketchedgeclassification")]
    public enum IwSketchEdgeClassification
    {
        StandardCurve = 1,
        ConstructionCurve = 2,
        GlobalMirror = 3,
        OffsetDirection = 4,
        InvisibleReferenced = 5,
    }

    /// <summary>
    /// Values start at zero, so AddSketchPoint is the default message.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.sketch.iwsketchnotifymessage")]
    public enum IwSketchNotifyMessage
    {
        AddSketchPoint = 0,
        RemoveSketchPoint = 1,
        UpdateSketchPoint = 2,
    }

    /// <summary>
    /// Values 0 to 7 run without gaps, and TextStringPrimitive is the default.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.sketch.iwsketchprimitivetype")]
    public enum IwSketchPrimitiveType
    {
        TextStringPrimitive = 0,
        LinearPatternPrimitive = 1,
        CurvePatternPrimitive = 2,
        CircularPatternPrimitive = 3,
        OffsetCurvePrimitive = 4,
        MirrorPrimitivesPrimitive = 5,
        Rectangle = 6,
        Triangle = 7,
    }

    /// <summary>
    /// The side a curve is offset to, as the integer codes IwCompositeCurve.CreateOffsetsOfManyCurves
    /// reads (1 left, 2 right, 3 both).
    /// </summary>
    public enum IwSide
    {
        kLeft = 1,
        kRight = 2,
        kBoth = 3,
    }
}
