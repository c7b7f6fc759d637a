/*
 * Declares the enumerations for brep operations, polygon output, quad-mesh classification and
 * translation jobs. None of them assigns numbers except through an alias, so each member's integer
 * is its position counting from 0. The first member is therefore what default yields, and
 * inserting a member anywhere but the end shifts every later value.
 */
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Tessellation;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Tagged with a persistence key string; since values are positional, reordering members
    /// changes the integer behind each name.
    /// </summary>
    [PersistedEnum("psiw.solidsharp.brepoperations.iwbooleanoperationtype")]
    public enum IwBooleanOperationType
    {
        Union,
        Intersection,
        Difference,
        Merge,
        PartialMerge,
        ExtractSeparate,
        InverseDifference,
        Sectioning
    }

    public enum IwFaceDescriptorType
    {
        StandardFace,
        CornerBlendFace,
        FilletOrBlendFace
    }

    public enum IwFeatureOperationType
    {
        CutHoles,
        TrimAway,
        PushPull,
        MakeFeatureOnly,
        TrimOffsetFill
    }

    public enum IwFillType
    {
        Linear,
        Blend,
        FillCurves
    }

    public enum IwIntersectionPointType
    {
        IW_IP_UNKNOWN,
        IW_IP_CLIPPED_POINT,
        IW_IP_CROSSING,
        IW_IP_TANGENT_POINT,
        IW_IP_TANGENT_CURVE,
        IW_IP_SINGULARITY,
        IW_IP_COINCIDENCE
    }

    public enum IwIntervalPosition
    {
        Start,
        Inside,
        End,
        Outside
    }

    public enum IwOffsetOperationType
    {
        SolidOffset,
        NonManifoldOffset,
        ShellOffset,
        LocalOperationOffset,
        MachineOffset
    }

    /// <summary>
    /// Members follow the same order as IwIntervalPosition, so an integer cast between the two maps
    /// Start to OnStart, Inside to InsideInterval, End to OnEnd and Outside to OutsideInterval.
    /// </summary>
    public enum IwPolyIntervalPosition
    {
        OnStart,
        InsideInterval,
        OnEnd,
        OutsideInterval
    }

    /// <summary>
    /// Unclassified is the same value as Unknown (0), so a switch cannot list both as cases and
    /// ToString on 0 may give either name.
    /// </summary>
    public enum IwPolyPointClassType
    {
        Unknown,
        InRegion,
        OnFace,
        OnEdge,
        OnVertex,
        OnPoint,
        // Other spellings of the values above, used by callers.
        Unclassified = Unknown
    }

    public enum IwPolygonOutputType
    {
        CreateAPolyBrep,
        Triangles,
        Quadralaterals,
        TriangleStrips,
        TriangleFans,
        StripsOrFans,
        TriangleMesh,
        AllPolygonEdges,
        AllNonPlanarEdges,
        BoundaryEdges,
        BoundaryAndSilhouetteEdges,
        QuadTriMesh
    }

    public enum IwShapeSweepType
    {
        Parallel,
        Projected,
        AlongCurve,
        Scaled
    }

    public enum IwTrimmingType
    {
        Split,
        RemoveLeft,
        RemoveRight
    }

    public enum ExportType
    {
        SAT,
        STEP,
        IGES,
        RHINO
    }

    public enum NodeClassification
    {
        Undefined,
        RowEnd,
        RowEndOrSide,
        RowSide,
        RowSideOrCorner,
        RowCorner,
        RowCornerOrReversal,
        RowReversal
    }

    public enum QuadSizes
    {
        CurvatureBased,
        BoundaryBased,
        Constant,
        Custom
    }

    public enum RowClassification
    {
        Undefined,
        Simple,
        Split,
        Complex
    }

    public enum ShapeClassification
    {
        Undefined,
        SemiCircle,
        Triangle,
        Rectangle
    }

    public enum TessellationTrimType
    {
        Standard,
        Centroid,
        NaturallyBounded
    }

    /// <summary>
    /// Not_Started is 0, so a status field that was never assigned reads as not started; Unknown
    /// sits between Error and Done, at 4.
    /// </summary>
    public enum TranslationJobStatus
    {
        Not_Started,
        Translating,
        Success,
        Error,
        Unknown,
        Done
    }
}
