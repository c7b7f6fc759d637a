/*
 * Builds a subdivision-surface torus, which can be limited to major and minor angle ranges, and
 * records it as an undoable command. Parameter properties keep named values through GetValue and
 * SetValue. ExecuteInternal reads those values, builds a frame from the position fields and
 * Placement, and passes everything to an IwCreateTorusPMO. Interactive creation sends the result
 * only to a preview mesh. Normal execution writes into the executive's control mesh and selects
 * the faces that were not present before it ran. UndoInternal reverses that stored operation, so
 * it relies on ExecuteInternal having created one.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.subcommands.createsubdtoruscmd", 1)]
public class CreateSubDTorusCmd : InteractiveSubDCommand
{
    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
        TabOrder = 1,
        Title = "Major Radius",
        Default = 50.0, Inc = 1.0)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance MajorRadius
    {
        get { return GetValue<Distance>("MajorRadius"); }
        // Snapped through IwMath.SnapAndTruncate before it is stored, like every distance setter
        // in this class. Negative values are kept; only zero is rejected at execution.
        set {   var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("MajorRadius", d, true); }
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
        TabOrder = 2, 
        Title = "Minor Radius",
        Default = 25.0, Inc = 1.0)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance MinorRadius
    {
        get { return GetValue<Distance>("MinorRadius"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("MinorRadius", d, true); }
    }

    /// <summary>
    /// This is tab order 3, but the operation constructor receives SmallRadiusSegments before this
    /// value, so keep that argument order when editing the call.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Major Segments",
    TabOrder = 3,
        Default = 8, Min = 1, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public int LargeRadiusSegments
    {
        get { return GetValue<int>("LargeRadiusSegments"); }
        set { SetValue("LargeRadiusSegments", value, true); }
    }

    [Teltazo.SolidsSharp.Core.Param(Title = "Minor Segments",
    TabOrder = 4,
        Default = 4, Min = 1, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public int SmallRadiusSegments
    {
        get { return GetValue<int>("SmallRadiusSegments"); }
        set { SetValue("SmallRadiusSegments", value, true); }
    }

    /// <summary>
    /// Forwarded unchanged to the operation. The dialog minimum of 1 is not enforced by the setter.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Cap Segments",
    TabOrder = 5,
        Default = 1, Min = 1, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public int ConcentricSegments
    {
        get { return GetValue<int>("ConcentricSegments"); }
        set { SetValue("ConcentricSegments", value, true); }
    }

    /// <summary>
    /// The four angles reach the operation in degrees, in this order: major start, major end, minor
    /// start, minor end. Their setters store values without snapping.
    /// </summary>
    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees,
    TabOrder = 6,
        Title = "Major Start",
        Default = 0.0, Min = 0, Max = 360, Inc = 3)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Angle MajorStartAngle
    {
        get { return GetValue<Angle>("MajorStartAngle"); }
        set { SetValue("MajorStartAngle", value); }
    }

    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees,
    TabOrder = 7,
        Title = "Major End",
        Default = 360.0, Min = 0, Max = 360, Inc = 3)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Angle MajorEndAngle
    {
        get { return GetValue<Angle>("MajorEndAngle"); }
        set { SetValue("MajorEndAngle", value); }
    }

    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees,
    TabOrder = 8,
        Title = "Minor Start",
        Default = 0.0, Min = 0, Max = 360, Inc = 3)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Angle MinorStartAngle
    {
        get { return GetValue<Angle>("MinorStartAngle"); }
        set { SetValue("MinorStartAngle", value); }
    }

    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees,
    TabOrder = 9,
        Title = "Minor End",
        Default = 360.0, Min = 0, Max = 360, Inc = 3)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Angle MinorEndAngle
    {
        get { return GetValue<Angle>("MinorEndAngle"); }
        set { SetValue("MinorEndAngle", value); }
    }

    /// <summary>
    /// Only CenterOfPrimitive and CenterOfBottom change the frame. Any other value keeps the
    /// default frame and leaves the position fields unused.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Relative Position", Default = IwRelativePrimitivePosition.CenterOfBottom)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public IwRelativePrimitivePosition RelativePosition
    {
        get { return GetValue<IwRelativePrimitivePosition>("RelativePosition"); }
        set { SetValue("RelativePosition", value); }
    }

    /// <summary>
    /// Positions default to 0 and are read in display units when the frame is built.
    /// </summary>
    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    TabOrder = 10,
        Title = "X Position",
        Default = 0.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance XPosition
    {
        get { return GetValue<Distance>("XPosition"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("XPosition",d, true); }
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters, 
    TabOrder = 11,
        Title = "Y Position",
        Default = 0.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance YPosition
    {
        get { return GetValue<Distance>("YPosition"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("YPosition",d, true); }
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    TabOrder = 12,
        Title = "Z Position",
        Default = 0.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance ZPosition
    {
        get { return GetValue<Distance>("ZPosition"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("ZPosition",d, true); }
    }

    /// <summary>
    /// Persisted frame that ExecuteInternal combines with the position frame through
    /// TransformAxis2Placement.
    /// </summary>
    [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
    public IwAxis2Placement Placement { get; set; }

    /// <summary>
    /// True means execution fills only TempPolyBrep and leaves the control mesh alone. The field is
    /// not serialized.
    /// </summary>
    [NonSerialized]
    public bool InteractiveCreation = true;

    /// <summary>
    /// Preview mesh owned by this command. Each execution disposes the old one first, and the
    /// non-interactive path leaves it null.
    /// </summary>
    [NonSerialized]
    public IwPolyBrep TempPolyBrep = null;

    /// <summary>
    /// Operation from the latest execution, persisted so that UndoInternal can reverse exactly what
    /// was applied.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
    IwCreateTorusPMO? m_createTorusOperation;

    public CreateSubDTorusCmd(SubDExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// The IsDisposed check stops repeated disposal. The torus operation is released only on the
    /// disposing path, and base.Dispose runs either way.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (m_createTorusOperation != null)
                    m_createTorusOperation.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public override string GetTypeName()
    {
        return "Sub-D Torus";
    }

    public override Uri GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_32.png");
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // Raised before validation, so it stays set even when an Error result is returned.
        SubDExec.GeometryModifiedDuringEdit = true;
        IwTArray<IwPolyFace>? preexistingChangedFaces = null;

        // A missing control mesh is created with tolerance 1e-12 and unique IDs.
        // preexistingChangedFaces stays null, which later makes every face count as new. An
        // existing mesh has its faces recorded for comparison after the operation runs.
        if (SubDExec.ControlMesh == null)
        {
            var polyBrep = new IwPolyBrep(1e-12);
            polyBrep.IDMappersGenerateUniqueIDs();
            SubDExec.ControlMesh = polyBrep;
        }
        else
        {
            preexistingChangedFaces = SubDExec.ControlMesh.GetPolyFaces();
        }

        // The radii go to the operation in universal units, while the position offsets below use
        // display units.
        var largeRadius = MajorRadius.InUniversal();
        var smallRadius = MinorRadius.InUniversal();
        // This default frame survives when RelativePosition matches neither case below.
        var xform = new IwAxis2Placement(false);

        if (RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
        {
            // The centre sits at the given point with no offset. Only a position is passed, with
            // no axis vectors.
            var pos = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
            xform = new IwAxis2Placement(pos);
        }

        if (RelativePosition == IwRelativePrimitivePosition.CenterOfBottom)
        {
            // For CenterOfBottom the origin is raised by the minor radius along Y, so the tube
            // rests on the given point. Example: Y = 0 and minor radius = 25 put the centre at Y =
            // 25. The raise and the position both use display units.
            var pos = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits+MinorRadius.DistanceInUnits, ZPosition.DistanceInUnits);
            xform = new IwAxis2Placement(pos);
        }

        // The previous operation is disposed before the new one is stored, so one is held at a
        // time.
        var transform = xform.TransformAxis2Placement(Placement);

        m_createTorusOperation?.Dispose();
        m_createTorusOperation = new IwCreateTorusPMO(largeRadius, smallRadius,
        SmallRadiusSegments, LargeRadiusSegments, ConcentricSegments,
        MajorStartAngle.InDegrees(), MajorEndAngle.InDegrees(), MinorStartAngle.InDegrees(),
        MinorEndAngle.InDegrees(), transform);

        // By this point the new operation has already been built and stored, even when this check
        // returns an Error result.
        if (MajorRadius.InUniversal() == 0 || MinorRadius.InUniversal() == 0) //allow negative radii to work properly
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);

        if (TempPolyBrep != null)
        {
            TempPolyBrep.Dispose();
            TempPolyBrep = null;
        }

        // Interactive path: builds into a new preview mesh with tolerance 1e-6 and returns an
        // Error-typed result, which leaves the control mesh and selection unchanged.
        if (InteractiveCreation)
        {
            TempPolyBrep = new IwPolyBrep(1e-6);
            m_createTorusOperation.ExecuteCommand(TempPolyBrep);
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
        }

        m_createTorusOperation.ExecuteCommand(SubDExec.ControlMesh);

        // New faces are those whose objects are absent from a hash set of the earlier list.
        // Example: 6 faces before and 38 after yield the 32 faces the torus added.
        IwTArray<IwPolyFace>? newChangedFaces = null;
        if (preexistingChangedFaces == null)
        {
            newChangedFaces = SubDExec.ControlMesh.GetPolyFaces();
        }
        else
        {
            var preexistingFaceSet = preexistingChangedFaces.CreateHashSet();
            var allFaces = SubDExec.ControlMesh.GetPolyFaces();
            newChangedFaces = new IwTArray<IwPolyFace>();
            foreach (var face in allFaces)
            {
                if (!preexistingFaceSet.Contains(face))
                    newChangedFaces.Add(face);
            }
        }

        // Reports geometry, topology and selection changes, and the new selection lists the
        // UniqueId of each added face.
        var executionResult = new GeomCommandExecutionResult(
                GeomOperationTypes.Geometry | GeomOperationTypes.Topology |
                GeomOperationTypes.Geometry | GeomOperationTypes.Topology |
                GeomOperationTypes.SelectionChange);
        var newSelection = new PolyFaceSelection(SubDExec);
        foreach (var changedFace in newChangedFaces)
            newSelection.Add(changedFace.UniqueId);
        executionResult.NewSelection = newSelection;
        return executionResult;
    }

    /// <summary>
    /// Requires the operation stored by ExecuteInternal. It is undone on the control mesh and then
    /// dropped, so the next execution builds a new one.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        m_createTorusOperation.Undo(SubDExec.ControlMesh);
        m_createTorusOperation = null;
        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology |
               GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
    }
}
