/*
 * Edits the angle value of one sketch dimension, found by its Guid. The constructor that takes an
 * ID seeds AngleDegree from the dimension's current value. ExecuteInternal saves the old value and
 * equation, writes the new angle in degrees, and keeps an equation only when it differs from the
 * value's plain text. UndoInternal writes the saved pair back. UpdateCommandIfInvalid reapplies
 * the recorded angle, either directly or through SketchCommandDiagnostics when a BeginOperation
 * hook is set.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
  [Serializable]
  [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.editsketchangledimensioncmd", 1)]
  public class EditSketchAngleDimensionCmd : AbstractInteractiveSketchingCmd
  {
    [PersistedFieldAttribute(1)]
    private Guid m_dimensionID;

    [PersistedFieldAttribute(2)]
    private string m_equationString;

    public Guid DimensionID
    {
      get { return m_dimensionID; }
      set { m_dimensionID = value; }
    }

    [AngleParam(AngleUnits.Degrees, Title = "AngleDegree", Default = 0.0, Min = 0, Max = 360, Inc = 1.0)]
    [DialogDefaultable]
    public Angle AngleDegree
    {
      get { return GetValue<Angle>("AngleDegree"); }
      set
      {
        SetValue("AngleDegree", value, true);
      }
    }

    public string EquationString
    {
      get { return m_equationString; }
      set { m_equationString = value; }
    }

    public override string GetTypeName()
    {
      return "Edit Angle";
    }
    public override Uri GetURI()
    {
      return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/angle_constraint_32.png");
    }

    [PersistedFieldAttribute(3)]
    private double m_undoValue;

    [PersistedFieldAttribute(4)]
    private string m_undoEquationString;

    /// <summary>
    /// The plain number is read as degrees; for example, 90 becomes a 90-degree Angle through the
    /// AngleDegree setter.
    /// </summary>
    public override void SetValue(double newAngleDeg)
    {
      AngleDegree = new Angle(AngleUnits.Degrees, newAngleDeg);
    }

    public override double GetValue()
    {
      return AngleDegree.InDegrees();
    }

    public EditSketchAngleDimensionCmd(Teltazo.SubCommands.SketchExecutive executive)
      : base(executive)
    {
    }
    public EditSketchAngleDimensionCmd(
        Teltazo.SubCommands.SketchExecutive executive,
        Guid dimensionID) : base(executive)
    {
      m_dimensionID = dimensionID;
      // The dimension must already exist. When it is missing, the assert fires and AngleDegree is
      // left unseeded.
      var dim = SketchExec.Sketch.GetDimensionFromGuid(m_dimensionID);
      if (dim == null)
      {
        IwAssert.Fails();
        return;
      }
      AngleDegree = new Angle(AngleUnits.Degrees, dim.Value);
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
      var dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);

      double value = GetValue();
      dim.Value = value;
      // An equation that is only the value's text is dropped. With value 45, EquationString "45"
      // clears the equation, while any other text is stored as the equation.
      if (value.ToString() != EquationString)
      {
        dim.Equation = EquationString;
      }
      else
      {
        dim.Equation = null;
      }
    }
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      var dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);
      // The old value and equation are captured before the change, so UndoInternal can restore
      // both.
      m_undoValue = dim.Value;
      m_undoEquationString = dim.Equation;
      double val = AngleDegree.InDegrees();
      dim.Value = val;
      if (val.ToString() != EquationString)
      {
        dim.Equation = EquationString;
      }
      else
      {
        dim.Equation = null;
      }
      // The edit is reported as a graphical and selection change only.
      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange);
    }

    protected override bool CanUpdateInPlace()
    {
      return true;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // This assumes the dimension still exists under the same Guid that ExecuteInternal used.
      var dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);
      dim.Value = m_undoValue;
      dim.Equation = m_undoEquationString;
      return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
    }
  }
}
