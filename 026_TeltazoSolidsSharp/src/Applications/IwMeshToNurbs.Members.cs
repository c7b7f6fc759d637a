/*
 * Holds the persisted state and tuning settings of the mesh-to-NURBS converter. Numbered persisted
 * fields and properties carry the input meshes, the result brep, angles, tolerances, counts and
 * flags through save and load under a versioned contract. Initialize in the companion part assigns
 * defaults to most of them, and Dispose and ReSet release the mesh and attribute data held here.
 * The parallel options and progress tracker have no PersistedField number and are marked
 * NonSerialized, so a loaded object has them only after Initialize or a setter runs. The static
 * Instance property exposes the object most recently set up by Initialize.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

// Member variables and properties for IwMeshToNurbs
[Serializable]
[PersistedContract("psiw.solidsharp.applications.iwmeshtonurbs", 1)]
public partial class IwMeshToNurbs : IwAObject
{
    /// <summary>
    /// Maps each poly face to the composite face it has been grouped into; Initialize, ReSet and
    /// Dispose leave this map untouched.
    /// </summary>
    [PersistedField(1)] internal Dictionary<IwPolyFace, IwMTNCompositeFace> FaceToCompositeMap = new();

    [field: PersistedField(2)]
    internal IwPolyBrep OriginalInputPolyBrep { get; set; }

    /// <summary>
    /// Initialize disposes this mesh and sets it to null before loading defaults, so the object
    /// owns it.
    /// </summary>
    [field: PersistedField(3)]
    internal IwPolyBrep OrigMesh { get; set; }

    /// <summary>
    /// Value 0.1, also used by Initialize as the default for ClusteringDistanceWeighting and
    /// SpecialPenaltyScale.
    /// </summary>
    internal const double zeroAngleDeg = .1;
    [field: PersistedField(4)]
    internal IwBrep FinalBrep { get; set; }

    /// <summary>
    /// Initialize does not assign UsingSymmetry, SymmetryPlane, MaxAngleDeg, MaxDistance, QuadSize,
    /// QuadSizePercentage, the tangent tolerances, ObjectSize, BlendRadius or
    /// BrepGeometryTolerance, so construction leaves them at 0, false or null until a caller sets
    /// them.
    /// </summary>
    [field: PersistedField(5)]
    internal bool UsingSymmetry { get; set; }

    [field: PersistedField(6)]
    internal IwAxis2Placement SymmetryPlane { get; set; }

    [field: PersistedField(7)]
    internal double MaxAngleDeg { get; set; }

    [field: PersistedField(8)]
    internal double MaxEdgeAngleDeg { get; set; }

    [field: PersistedField(9)]
    internal double MaxQuadExtensionAngleDeg { get; set; }

    [field: PersistedField(10)]
    internal double MaxDistance { get; set; }

    [field: PersistedField(11)]
    internal double QuadSize { get; set; }

    [field: PersistedField(12)]
    internal double QuadSizePercentage { get; set; }

    [field: PersistedField(13)]
    internal double TangentEdgeAngleToleranceDeg { get; set; }

    [field: PersistedField(14)]
    internal double TangentSurfaceAngleToleranceDeg { get; set; }

    [field: PersistedField(15)]
    internal double QualityTolerance { get; set; }

    [field: PersistedField(16)]
    internal int LowPolyFaceCount { get; set; }

    [field: PersistedField(17)]
    internal int GoodEnoughFaceCount { get; set; }

    [field: PersistedField(18)]
    internal double ObjectSize { get; set; }

    [field: PersistedField(19)]
    internal double BlendRadius { get; set; }

    [field: PersistedField(20)]
    internal int MinEdgeLengthToStartNewSquare { get; set; }

    [field: PersistedField(21)]
    internal double QualitySquareMaxFaceAngle { get; set; }

    [field: PersistedField(22)]
    internal double QualitySquareMaxSurfaceAngle { get; set; }

    [field: PersistedField(23)]
    internal double QualitySquareMaxEdgeTurningAngle { get; set; }

    [field: PersistedField(24)]
    internal double KnotRemovalDivisor { get; set; }

    [field: PersistedField(25)]
    internal int MinBlendSectionCount { get; set; }

    [field: PersistedField(26)]
    internal double CleanUpAngle { get; set; }

    [field: PersistedField(27)]
    internal bool AlwaysApproximateSurface { get; set; }

    [field: PersistedField(28)]
    internal bool AlwaysApproximateEdges { get; set; }

    [field: PersistedField(29)]
    internal int EdgeApproximationVertexCount { get; set; }

    [field: PersistedField(30)]
    internal int NumFaceExpansionRings { get; set; }

    [field: PersistedField(31)]
    internal bool ProcessingTriangles { get; set; }

    [field: PersistedField(32)]
    internal double BrepGeometryTolerance { get; set; }

    [field: PersistedField(33)]
    internal double TrimStepBack { get; set; }

    /// <summary>
    /// Initialize assigns this twice; the later value, 1.0e-6, is the one that remains.
    /// </summary>
    [field: PersistedField(34)]
    internal double ToleranceScaleFactor { get; set; }

    /// <summary>
    /// Starts at BuildSurfacesForFaces after Initialize.
    /// </summary>
    [field: PersistedField(35)]
    internal IwMTNBuildPhase BuildPhase { get; set; }

    /// <summary>
    /// Not persisted; Initialize builds it with MaxDegreeOfParallelism equal to the smaller of the
    /// processor count and MaximumNumberThreads.
    /// </summary>
    [NonSerialized]
    private System.Threading.Tasks.ParallelOptions m_parallelOptions;

    internal System.Threading.Tasks.ParallelOptions ParallelOptions
    {
        get => m_parallelOptions;
        set => m_parallelOptions = value;
    }

    [field: PersistedField(36)]
    internal bool KnotRemovalForHermite { get; set; }

    [field: PersistedField(37)]
    internal int MinFacesToFreezeQuadPatch { get; set; }

    [field: PersistedField(38)]
    internal int FixedTangenciesRefinementLevel { get; set; }

    [field: PersistedField(39)]
    internal double MaxSubDTransitionEdgeRatio { get; set; }

    [field: PersistedField(40)]
    internal bool FixSecondarySurfaceTangencies { get; set; }

    [field: PersistedField(41)]
    internal int NumberShellsProcessed { get; set; }

    [field: PersistedField(42)]
    internal int NumberHighValenceVertices { get; set; }

    /// <summary>
    /// Read only while Initialize builds ParallelOptions, so a later change does not resize them
    /// unless ParallelOptions is set again.
    /// </summary>
    [field: PersistedField(43)]
    internal int MaximumNumberThreads { get; set; }

    [field: PersistedField(44)]
    internal int HighValenceVertexRemovalMinEdgeCount { get; set; }

    [field: PersistedField(45)]
    internal int HighValenceVertexRemovalExpansionRings { get; set; }

    [field: PersistedField(46)]
    internal bool ShouldFixTangencies { get; set; }

    [field: PersistedField(47)]
    internal bool ShouldDoSewing { get; set; }

    /// <summary>
    /// Not persisted and not set by Initialize, so it is null until a caller assigns it.
    /// </summary>
    [NonSerialized]
    internal IwProgressTracker m_progressTracker;

    internal IwProgressTracker ProgressTracker
    {
        get => m_progressTracker;
        set => m_progressTracker = value;
    }
    [field: PersistedField(48)]
    internal bool SmoothNormalField { get; set; }

    [field: PersistedField(49)]
    internal bool SkipSelfIntersectSurfaceTest { get; set; }

    [field: PersistedField(50)]
    internal bool CheckPointAccuracyWhenCreateSurface { get; set; }

    /// <summary>
    /// Defaults to a tenth of double.MaxValue.
    /// </summary>
    [field: PersistedField(51)]
    internal double MaxSurfaceKnotSpacing { get; set; }

    [field: PersistedField(52)]
    internal bool SmoothSpikyNormalField { get; set; }

    [field: PersistedField(53)]
    internal double SpecialPenaltyScale { get; set; }

    [field: PersistedField(54)]
    internal double AverageResultPathchAngle { get; set; }

    [field: PersistedField(55)]
    internal int SmoothNormalFieldFaceCollectNumber { get; set; }

    [field: PersistedField(56)]
    internal double EdgeDetectionFaceAngle { get; set; }

    [field: PersistedField(57)]
    internal bool ShouldTriangulateInvalidQuads { get; set; }

    [field: PersistedField(58)]
    internal bool ShouldSplitMeshAtHardEdges { get; set; }

    [field: PersistedField(59)]
    internal double ClusteringDistanceWeighting { get; set; }

    [field: PersistedField(60)]
    internal double CurvePenaltyScale { get; set; }

    [field: PersistedField(61)]
    internal double PointPenaltyScale { get; set; }

    [field: PersistedField(62)]
    internal double PointApproximationScaleFactor { get; set; }

    [field: PersistedField(63)]
    internal double PointApproximationTolerance { get; set; }

    [field: PersistedField(64)]
    internal int MaxKnotSubdivisionLevel { get; set; }

    [field: PersistedField(65)]
    internal double MaxCurveDeviation { get; set; }

    [field: PersistedField(66)]
    internal bool UsingQuadWrapMesh { get; set; }

    /// <summary>
    /// One-to-many relation from an edgeuse to poly edges; Initialize clears it, but ReSet does
    /// not.
    /// </summary>
    [PersistedField(67)]
    internal IwRelation<IwEdgeuse, IwPolyEdge> m_edgeuseToOrigPolyEdge = new(IwRelationCardinalityType.OneToMany);

    /// <summary>
    /// Emptied by Initialize and ReSet, then disposed and set to null by Dispose, which is why
    /// ReSet checks for null.
    /// </summary>
    [PersistedField(68)]
    internal IwTArray<IwPolyEdgeMTNAttributes> m_polyEdgeAttributes = new();

    [PersistedField(69)]
    internal IwTArray<IwPolyVertexMTNAttributes> m_polyVertexAttributes = new();

    /// <summary>
    /// Has no initializer, so it stays null until assigned; Dispose disposes each point array it
    /// holds and then empties the map.
    /// </summary>
    [field: PersistedField(70)]
    internal Dictionary<IwPolyEdge, IwTArray<IwVector3d>> EdgePointMap { get; set; }

    [field: PersistedField(71)]
    internal Dictionary<IwPolyVertex, IwPolyVertex> FinerVertexMap { get; set; }

    /// <summary>
    /// Disposed and set to null by both ReSet and Dispose.
    /// </summary>
    [field: PersistedField(72)]
    internal IwPolyBrep FinerPolyBrep { get; set; }

    [field: PersistedField(73)]
    internal int FinerSubdivisionLevel { get; set; }

    [field: PersistedField(74)]
    internal IwSubDToBrepTags BrepTags { get; set; } = null;

    [PersistedField(75)]
    internal int SubdivisionLevel;

    /// <summary>
    /// Backed by one static field shared by all objects; Initialize points it at the current
    /// object, and Dispose clears it only if it still refers to the object being disposed.
    /// </summary>
    internal static IwMeshToNurbs Instance
    {
        get => instance;
        set => instance = value;
    }
}
