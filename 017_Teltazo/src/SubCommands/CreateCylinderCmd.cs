/*
 * Builds a subdivision-surface cylinder, or part of one between two angles, from dialog parameters
 * and records it as an undoable command. The parameter properties store named values through
 * GetValue and SetValue. ExecuteInternal reads those values, builds a frame from the position
 * fields and Placement, and hands everything to an IwCreateCylinderPMO. In interactive creation
 * the operation fills only a separate preview mesh. Otherwise it writes into the executive's
 * control mesh, finds the faces that were not there before and returns them as the new selection.
 * UndoInternal reverses that stored operation on the control mesh, so ExecuteInternal must have
 * run first.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.subcommands.createcylindercmd", 1)]
public class CreateCylinderCmd : InteractiveSubDCommand
{
    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    TabOrder = 1,
    Title = "Outer Radius",
    Default = 20.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance Radius
    {
        get { return GetValue<Distance>("Radius"); }
        // Each distance passes through IwMath.SnapAndTruncate before it is stored, so the stored
        // value can differ from the one assigned. The other distance setters in this class do the
        // same.
        set {  var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
               SetValue("Radius", d, true); } 
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    TabOrder = 2,
    Title = "Height",
    Default = 100.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance ZHeight
    {
        get { return GetValue<Distance>("ZHeight"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("ZHeight", d, true); } 
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    TabOrder = 3,
    Title = "Inner Radius",
    Default = 50.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance InnerRadius
    {
        get { return GetValue<Distance>("InnerRadius"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("InnerRadius", d, true); }
    }

    /// <summary>
    /// Segment counts are stored as plain ints with no snapping. The dialog minimum of 1 is not
    /// enforced by the setter.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Param(Title = "Side Segments", Default = 24, Min = 1, Inc = 1)]    
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public int NumSides
    {
        get { return GetValue<int>("NumSides"); }
        set { SetValue("NumSides", value, true); }
    }

    [Teltazo.SolidsSharp.Core.Param(Title = "Cap Segments", Default = 4, Min = 1, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public int ConcentricSegments
    {
        get { return GetValue<int>("ConcentricSegments"); }
        set { SetValue("ConcentricSegments", value, true); }
    }

    [Teltazo.SolidsSharp.Core.Param(Title = "Height Segments", Default = 4, Min = 1, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public int ZSegments
    {
        get { return GetValue<int>("ZSegments"); }
        set { SetValue("ZSegments", value, true); }
    }

    /// <summary>
    /// Angles are in degrees, 0 to 360 in the dialog. Unlike the distances, these setters store the
    /// value without snapping and without the extra true argument to SetValue.
    /// </summary>
    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees,
    Title = "Start Angle",
    Default = 0.0, Min = 0, Max = 360, Inc = 3)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Angle StartAngle
    {
        get { return GetValue<Angle>("StartAngle"); }
        set { SetValue("StartAngle", value); }
    }

    [Teltazo.SolidsSharp.Core.AngleParam(AngleUnits.Degrees,
    Title = "End Angle",
    Default = 360.0, Min = 0, Max = 360, Inc = 3)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Angle EndAngle
    {
        get { return GetValue<Angle>("EndAngle"); }
        set { SetValue("EndAngle", value); }
    }

    [Teltazo.SolidsSharp.Core.Param(Title = "Relative Position", Default = IwRelativePrimitivePosition.CenterOfBottom)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public IwRelativePrimitivePosition RelativePosition
    {
        get { return GetValue<IwRelativePrimitivePosition>("RelativePosition"); }
        set { SetValue("RelativePosition", value); }
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    Title = "X Position",
    Default = 100.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance XPosition
    {
        get { return GetValue<Distance>("XPosition"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("XPosition",d, true);
        }
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    Title = "Y Position",
    Default = 100.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance YPosition
    {
        get { return GetValue<Distance>("YPosition"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("YPosition",d, true);
        }
    }

    [Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Millimeters,
    Title = "Z Position",
    Default = 100.0, Inc = 1)]
    [Teltazo.SolidsSharp.Core.DialogDefaultable()]
    public Distance ZPosition
    {
        get { return GetValue<Distance>("ZPosition"); }
        set { var d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
              SetValue("ZPosition",d, true);
        }
    }

    /// <summary>
    /// Persisted frame that ExecuteInternal combines with the position-based frame through
    /// TransformAxis2Placement.
    /// </summary>
    [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
    public IwAxis2Placement Placement { get; set; }

    /// <summary>
    /// When true, ExecuteInternal builds only the preview mesh and never writes to the control
    /// mesh. The field is not serialized.
    /// </summary>
    [NonSerialized]
    public bool InteractiveCreation = true;

    /// <summary>
    /// Preview mesh held by this command. ExecuteInternal disposes the previous one before each
    /// run, and leaves it null on the non-interactive path.
    /// </summary>
    [NonSerialized]
    public IwPolyBrep TempPolyBrep = null;

    /// <summary>
    /// The operation from the latest execution, persisted and kept so UndoInternal can reverse it
    /// on the control mesh.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
    IwCreateCylinderPMO? m_createCylinderOperation;

    public CreateCylinderCmd(SubDExecutive executive) : base(executive) { }

    public override string GetTypeName()
    {
        return "Sub-D Cylinder";
    }

    public override Uri GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_CreateCylinder_32.png");
    }

    /// <summary>
    /// The IsDisposed guard makes a second call do nothing. The operation is released only when
    /// disposing is true, and base.Dispose runs in either case.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if(m_createCylinderOperation != null)
                    m_createCylinderOperation.Dispose();
            }
            base.Dispose(disposing);
        }
    }


    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // This is set first, so the flag is raised even when validation below returns an error.
        SubDExec.GeometryModifiedDuringEdit = true;
        IwTArray<IwPolyFace>? preexistingChangedFaces = null;

        // With no control mesh yet, a new one with tolerance 1e-12 and unique IDs is created, and
        // preexistingChangedFaces stays null. That null later means every face counts as new.
        // Otherwise the current faces are recorded for the comparison after execution.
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

        // This default frame is kept when RelativePosition matches neither case below; the X, Y
        // and Z positions are then unused.
        var xform = new IwAxis2Placement(false);

        if (RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
        {
            // The point is lowered by half the height along Y. Example: Y = 100 and height 100
            // give Y = 50. Position and height use display units here, while the operation
            // receives universal units.
            var pos = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits - (0.5 * ZHeight.DistanceInUnits), ZPosition.DistanceInUnits);
            xform = new IwAxis2Placement(pos, IwVector3d.UnitX, IwVector3d.UnitY);
        }

        if (RelativePosition == IwRelativePrimitivePosition.CenterOfBottom)
        {
            var pos = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
            xform = new IwAxis2Placement(pos, IwVector3d.UnitX, IwVector3d.UnitY);
        }

        // Any earlier operation is disposed before it is replaced, so only one is held at a time.
        var transform = xform.TransformAxis2Placement(Placement);
        m_createCylinderOperation?.Dispose();
        m_createCylinderOperation = new IwCreateCylinderPMO(
                                        NumSides, Radius.InUniversal(), InnerRadius.InUniversal(),
                                        ZHeight.InUniversal(), ConcentricSegments, ZSegments,
                                        StartAngle.InDegrees(), EndAngle.InDegrees(), transform);

        // Zero radius, negative inner radius or zero height returns an Error result before
        // anything runs. A negative height or outer radius passes this check.
        if (Radius.InUniversal() == 0 || InnerRadius.InUniversal() < 0 || ZHeight.InUniversal() == 0)
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);

        if (TempPolyBrep != null)
        {
            TempPolyBrep.Dispose();
            TempPolyBrep = null;
        }

        // Interactive path: fills a fresh preview mesh with tolerance 1e-6 and returns an
        // Error-typed result, which leaves the control mesh and selection as they were.
        if (InteractiveCreation)
        {
            TempPolyBrep = new IwPolyBrep(1e-6);
            m_createCylinderOperation.ExecuteCommand(TempPolyBrep);
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
        }

        m_createCylinderOperation.ExecuteCommand(SubDExec.ControlMesh);

        // Faces are compared as objects through a hash set of the earlier list. Example: faces A,
        // B and C before, and A, B, C, D and E after, give D and E.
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

        // Reports geometry, topology and selection changes. The selection holds the UniqueId of
        // each face found above.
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
    /// Needs the operation stored by ExecuteInternal. The reference is cleared afterwards, so a
    /// later ExecuteInternal creates a fresh one.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        m_createCylinderOperation.Undo(SubDExec.ControlMesh);
        m_createCylinderOperation = null;
        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology |
               GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
    }
}
