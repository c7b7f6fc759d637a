/*
 * Edits the distance value of one sketch dimension, found by its Guid. Values pass through the
 * Distance property, which snaps every assignment with IwMath.SnapAndTruncate. ExecuteInternal
 * saves the old value and equation, writes the new distance, and stores a cleaned equation or
 * none. It then invalidates the sketch constraints. UndoInternal restores the saved value and
 * equation. UpdateCommandIfInvalid reapplies the recorded value, either directly or through
 * SketchCommandDiagnostics.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
  [Serializable]
  [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.editsketchdistancedimensioncmd", 1)]
  public class EditSketchDistanceDimensionCmd : AbstractInteractiveSketchingCmd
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

    [DistanceParam(DistanceUnits.Millimeters, Title = "Distance", Default = 100.0, Inc = 1.0)]
    [DialogDefaultable]
    public Distance Distance
    {
      get { return GetValue<Distance>("Distance"); }
      set
      {
        // Every assigned distance, including ones from SetValue and the constructor, is passed
        // through SnapAndTruncate before it is stored.
        Distance tempDistance = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
        SetValue("Distance", tempDistance, true);
      }
    }

    public string EquationString
    {
      get { return m_equationString; }
      set { m_equationString = value; }
    }
    public override string GetTypeName()
    {
      return "Edit Dimension";
    }
    public override Uri GetURI()
    {
      return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/dimension_constraint_32.png");
    }

    [PersistedFieldAttribute(3)]
    private double m_undoValue;

    [PersistedFieldAttribute(4)]
    private string m_undoEquationString;

    public override void SetValue(double newDimensionDistance)
    {
      // The number is taken as millimeters.
      Distance = new Distance(DistanceUnits.Millimeters, newDimensionDistance);
    }

    public override double GetValue()
    {
      return Distance.DistanceInUnits;
    }

    /// <summary>
    /// Built with a null executive, so SketchExec is null until an executive is supplied some other
    /// way.
    /// </summary>
    public EditSketchDistanceDimensionCmd()
      : base(null)
    {
    }
    /// <summary>
    /// An owner that is not a SketchExecutive becomes a null executive through the as-cast.
    /// </summary>
    public EditSketchDistanceDimensionCmd(object owner)
      :base(owner as  Teltazo.SubCommands.SketchExecutive)
    {
    }
    public EditSketchDistanceDimensionCmd(Teltazo.SubCommands.SketchExecutive executive,
        Guid dimensionID) : base(executive)
    {
      m_dimensionID = dimensionID;
      // The dimension must exist. When it is missing, the assert fires and Distance is not seeded.
      var dim = SketchExec.Sketch.GetDimensionFromGuid(m_dimensionID);
      if (dim == null)
      {
        IwAssert.Fails();
        return;
      }
      Distance = new Distance(dim.Value);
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
      // A missing dimension still returns a normal result after the assert, with no change and no
      // saved undo values.
      if (dim == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange);
      }
      // Captured before any write, so UndoInternal restores both the value and the equation.
      m_undoValue = dim.Value;
      m_undoEquationString = dim.Equation;
      var value = GetValue();
      dim.Value = value;

      var valString = value.ToString();
      // A null EquationString, or one equal to the value's text, leaves the dimension with no
      // equation.
      if (EquationString != null)
      {
        if (valString != EquationString)
        {
          // Text from the first "=" onward is removed, and the trimmed text replaces
          // EquationString itself. For example, "d1=25" is stored as "d1".
          if (EquationString.Contains("="))
          {
            int index = EquationString.IndexOf("=");
            var cleanPath = (index < 0)
              ? EquationString
              : EquationString.Remove(index);
            EquationString = cleanPath;
          }

          dim.Equation = EquationString;
        }
        else
        {
          dim.Equation = null;
        }
      }
      else
      {
        dim.Equation = null;
      }

      // Marks the sketch constraints for validation again after the value change.
      SketchExec.Invalidate(ValidationTypes.SketchConstraints);

      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange);
    }

    protected override bool CanUpdateInPlace()
    {
      return true;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      var dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);
      dim.Value = m_undoValue;
      dim.Equation = m_undoEquationString;
      return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
    }
  }
}
