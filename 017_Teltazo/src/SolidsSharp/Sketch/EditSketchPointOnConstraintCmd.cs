/*
 * Edits a point-on-curve constraint: its curve parameter value and whether that value is fixed.
 * The constructor that takes an ID finds the constraint, measures the distance from its first
 * vertex to its first edge with ClosestPoint, and writes that distance into the constraint before
 * copying it into CurveParameter and FixedParameter. ExecuteInternal saves the old value and flag,
 * applies the command's values, and invalidates the sketch constraints. UndoInternal writes the
 * saved pair back.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
  [Serializable]
  [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.editsketchpointonconstraintcmd", 1)]
  public class EditSketchPointOnConstraintCmd : AbstractInteractiveSketchingCmd
  {
    [PersistedFieldAttribute(1)]
    private Guid m_constraintID;

    public Guid ConstraintID
    {
      get { return m_constraintID; }
      set { m_constraintID = value; }
    }

    [Param(Title = "Fixed Parameter", Default = false)]
    [DialogDefaultable]
    public bool FixedParameter
    {
      get { return GetValue<Boolean>("FixedParameter"); }
      set { SetValue("FixedParameter", value, true); }
    }

    [Param(Title = "Curve Parameter", Default = 50, Min = -10000, Max = 10000, Inc = 10)]
    [DialogDefaultable]
    public double CurveParameter
    {
      get { return GetValue<Double>("CurveParameter"); }
      set { SetValue("CurveParameter", value, true); }
    }
    public override string GetTypeName()
    {
      return "Edit PointOn";
    }
    public override Uri GetURI()
    {
      return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/dimension_constraint_32.png");
    }

    [PersistedFieldAttribute(2)]
    private double m_undoValue;

    [PersistedFieldAttribute(3)]
    private bool m_undoFixedValue;

    public EditSketchPointOnConstraintCmd()
    : base(null)
    {
    }
    /// <summary>
    /// An owner that is not a SketchExecutive becomes a null executive through the as-cast.
    /// </summary>
    public EditSketchPointOnConstraintCmd(object owner)
      :base(owner as  Teltazo.SubCommands.SketchExecutive)
    {
    }
    public EditSketchPointOnConstraintCmd(
        Teltazo.SubCommands.SketchExecutive executive,
        Guid constratinID) : base(executive)
    {
      m_constraintID = constratinID;
      var pointonCstr = this.SketchExec.Sketch.GetConstraintFromGuid(m_constraintID);
      // A missing constraint triggers the assert and leaves both parameters unseeded.
      if (pointonCstr == null)
      {
        IwAssert.Fails();
        return;
      }
      // Only the first edge and the first vertex of the constraint are used.
      var elemedge = pointonCstr.Edges[0];
      var vtxpoint = pointonCstr.Vertices[0];
      var pt = vtxpoint.Point;
      double dist;
      var closestPt = elemedge.Curve;
      IwVector3d outpt = new IwVector3d();
      // The distance returned by ClosestPoint replaces the constraint's stored value here, before
      // any execute. ExecuteInternal later saves this recomputed value as the undo value.
      dist = elemedge.ClosestPoint(pt, out outpt, false);
      pointonCstr.Value = dist;
      CurveParameter = pointonCstr.Value;
      FixedParameter = pointonCstr.ValueIsConstant;
    }
    public override void UpdateCommandIfInvalid()
    {
      if (SketchCommandDiagnostics.BeginOperation == null)
      {
        UpdateRecordedSketchCommand();
      }
      else
      {
        SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
      }
    }

    private void UpdateRecordedSketchCommand()
    {
      // The lookup goes through GetDimensionFromGuid with the constraint's ID. It then writes both
      // the parameter and the fixed flag.
      var dim = SketchExec.Sketch.GetDimensionFromGuid(ConstraintID);

      double value = CurveParameter;
      dim.Value = value;
      dim.ValueIsConstant = FixedParameter;
    }
    public override void SetValue(double newConstraintValue)
    {
      CurveParameter = newConstraintValue;
    }

    public override double GetValue()
    {
      return CurveParameter;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      var pointonCstr = SketchExec.Sketch.GetConstraintFromGuid(ConstraintID);
      // When the constraint is missing, the method returns a normal result after the assert, with
      // no change and no saved undo values.
      if (pointonCstr == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange);
      }
      // The value and the fixed flag are saved together, so undo restores both.
      m_undoValue = pointonCstr.Value;
      m_undoFixedValue = pointonCstr.ValueIsConstant;
      pointonCstr.Value = CurveParameter;
      pointonCstr.ValueIsConstant = FixedParameter;

      // The constraints are invalidated so that the new parameter is validated again.
      SketchExec.Invalidate(ValidationTypes.SketchConstraints);
      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange);
    }

    protected override bool CanUpdateInPlace()
    {
      return true;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      var pointonCstr = SketchExec.Sketch.GetConstraintFromGuid(ConstraintID);
      pointonCstr.Value = m_undoValue;
      pointonCstr.ValueIsConstant = m_undoFixedValue;
      return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
    }
  }
}
