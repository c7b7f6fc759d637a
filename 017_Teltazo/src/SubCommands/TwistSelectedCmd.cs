/*
 * Twists the selected control-mesh vertices interactively by an angle that can be snapped to
 * multiples of a snap angle. Execution computes each vertex's offset from an IwTwistDeformer and
 * applies it through an IwMoveVerticesPMO. While the angle is being adjusted, UpdateInPlace first
 * puts the vertices back and then recomputes the offsets from their original positions, so
 * successive twists don't pile up. Undo reverses the stored move operation.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.twistselectedcmd")]
public class TwistSelectedCmd : InteractiveSubDCommand
{
    /// <summary>
    /// Dialog parameters are read and written through GetValue and SetValue under their property
    /// names.
    /// </summary>
    [AngleParam(AngleUnits.Degrees, Title = "Twist Angle", Default = 0.0d, Min = -360000, Max = 360000.0, Inc = 3.0)]
    [DialogDefaultable]
    public Angle TwistAngle
    {
        get { return GetValue<Angle>(nameof(TwistAngle)); }
        set { SetValue(nameof(TwistAngle), value, true); }
    }

    [AngleParam(AngleUnits.Degrees, Title = "Snap Angle", Default = 10.0d, Min = 0.0, Max = 1000.0, Inc = 3.0)]
    [DialogDefaultable]
    public Angle SnapAngleDeg
    {
        get { return GetValue<Angle>(nameof(SnapAngleDeg)); }
        set { SetValue(nameof(SnapAngleDeg), value, true); }
    }

    [Param(Title = "Twist Axis", Default = IwAxisType.ZAxis)]
    [DialogDefaultable]
    public IwAxisType TwistAxis
    {
        get { return GetValue<IwAxisType>(nameof(TwistAxis)); }
        set { SetValue(nameof(TwistAxis), value, true); }
    }


    [Param(Title = "Switch Pivot", Default = false)]
    [DialogDefaultable]
    public bool SwitchTwistPivot
    {
        get { return GetValue<bool>(nameof(SwitchTwistPivot)); }
        set { SetValue(nameof(SwitchTwistPivot), value, true); }
    }


    /// <summary>
    /// Stays null until the first execution, so UpdateInPlace and undo do nothing to the mesh
    /// before then.
    /// </summary>
    [field: PersistedField(1)]
    protected IwMoveVerticesPMO m_twistOperation { get; set; }
    [field: PersistedField(2)]
    public IwTwistDeformer m_twistDeform { get; set; }

    public static string GetCommandName() { return "Twist"; }
    public static string GetToolTip() { return "Twists the selected geometry. [SubD command: interactive]"; }
    public static Uri GetURI24Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Twist_32.png"); }
    public static Uri GetURI32Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Twist_32.png"); }
    public override string GetTypeName() { return GetCommandName(); }
    public override Uri GetURI() { return GetURI32Resource(); }

    /// <summary>
    /// The offset is 8, given the angle's sign and capped at the snap angle for positive angles.
    /// When the remainder of angle plus offset is under 16 in size, the angle moves to a multiple
    /// of the snap angle. With snap 10, 25 gives (25+8)%10 = 3, and 3 minus 8 is -5, so the result
    /// is 30. With snap 10, 21 gives 29%10 = 9, and 9 minus 8 is 1, so the result is 20. With snap
    /// 90, 100 gives 108%90 = 18 and stays 100, and a snap angle of 0 skips snapping.
    /// </summary>
    public void SetTwistAngleWithSnap(double angle)
    {
        double v;
        if(SnapAngleDeg.AngleInUnits > 0.0d)
        {
            double angleTest = 8.0;
            if(angle < 0)
            {
                angleTest = -angleTest;
            }
            double ang = SnapAngleDeg.AngleInUnits;
            if (angleTest > ang)
                angleTest = ang;
            double v2 = (angle + angleTest) % SnapAngleDeg.AngleInUnits;
            if (Math.Abs(v2) < 16.0)
            {
                v2 -= angleTest;
                angle -= v2;
            }
        }
        v = IwMath.SnapAndTruncate(angle);
        TwistAngle = new Angle(AngleUnits.Degrees, v);
    }

    public TwistSelectedCmd(AbstractExecutive executive) : base(executive)
    {
        // The deformer is created with the command, so executions and in-place updates all reuse
        // one instance and change only its angle.
        m_twistDeform = new IwTwistDeformer();
    }
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                m_twistOperation?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (SubDExec != null)
        {
            SubDExec.ClearSoftSelection();

            // Each vertex offset is the deformed point minus the current point. For example, a
            // vertex at (1,0,0) deformed to (0,1,0) gets (-1,1,0). The map is keyed by the
            // vertex's FirstPolyEdge.
            m_twistDeform.m_dTwistAngleDeg = TwistAngle.AngleInUnits;

            Dictionary<IwPolyEdge, IwVector3d> movements = new Dictionary<IwPolyEdge, IwVector3d>();
            foreach (var v in SubDExec.CurrentSelection.GetPolyVertices())
            {
                IwVector3d movement = m_twistDeform.DeformPoint(v.Point) - v.Point;
                movements.Add(v.FirstPolyEdge, movement);
            }
            m_twistOperation = new IwMoveVerticesPMO(movements, false);
            m_twistOperation.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(movements);
        }

        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
    }


    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        if (m_twistOperation != null)
            m_twistOperation.Undo(SubDExec.ControlMesh);

        return GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
    }

    protected override GeomOperationTypes UpdateInPlace()
    {
        // Runs only after Execute has created the move operation.
        if (m_twistOperation != null)
        {
            ////restore the mesh to its initial state
            m_twistOperation.UndoVertexMovement(SubDExec.ControlMesh);

            ////recompute the soft selection here immediatly
            SubDExec.CurrentSelection.GetWeightedPolyVertices();

            // The stored movements are recomputed with the current angle before Update is called on the mesh.
            m_twistDeform.m_dTwistAngleDeg = TwistAngle.AngleInUnits;
            // Offsets are recomputed from the positions restored by UndoVertexMovement above. Each
            // update therefore applies the full current angle to the original shape instead of
            // adding to the last one.
            Dictionary<IwPolyEdge, IwVector3d> movements = new Dictionary<IwPolyEdge, IwVector3d>();
            foreach (var v in SubDExec.CurrentSelection.GetPolyVertices())
            {
                IwVector3d movement = m_twistDeform.DeformPoint(v.Point) - v.Point;
                movements.Add(v.FirstPolyEdge, movement);
            }
            // The new map replaces the operation's stored movements before Update applies them to
            // the mesh.
            m_twistOperation.m_vertexMovements = movements;
            m_twistOperation.Update(SubDExec.ControlMesh);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(movements);
        }

        return GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
    }
    public override string GetName()
    {
        return "Twist";
    }
}
