/*
 * Builds one parabola sketch edge from four picked points stored as persisted vertex creation
 * infos: focus, vertex, and a left and a right point. The second constructor fills them from a
 * list by position. On execution each point is turned into a sketch vertex and attached to the new
 * edge in that order, then the edge's GUID is recorded and the edge is returned as the new
 * selection.
 */
using System;
using System.Windows;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
  [PersistedContract("psiw.solidsharp.sketch.createsketchparabolacmd", version: 1)]
  [Serializable]
  public class CreateSketchParabolaCmd : AbstractPointCollectionSketchingCmd
  {
    #region persisted fields
    /// <summary>
    /// Field numbers 1 to 4 follow the constructor's list positions 0 to 3.
    /// </summary>
    [PersistedField(1)] public IwSketchVertexCreationInfo FocusPoint;
    [PersistedField(2)] public IwSketchVertexCreationInfo VertexPoint;
    [PersistedField(3)] public IwSketchVertexCreationInfo LeftPoint;
    [PersistedField(4)] public IwSketchVertexCreationInfo RightPoint;
    #endregion

    #region clasuse public methods and properties
    public static string GetToolTip() { return "Create a parabola"; }
    public static string GetCommandName() { return "Parabola"; }
    public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/create_parabola_32.png"; }
    public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/create_parabola_32.png"; }

    [DistanceParam(DistanceUnits.Centimeters, Title = "Focal Length", Default = 1.0, Min = 1e-05)]
    [DialogDefaultable]
    public Distance FocalLength
    {
      get { return (GetValue<Distance>("FocalLength")); }
      set
      {
        // The value is snapped and truncated in its units before storing, so reads return the
        // snapped distance.
        var focalLength = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
        SetValue("FocalLength", focalLength, true);
      }
    }
    #endregion

    #region closive constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public CreateSketchParabolaCmd(SketchExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public CreateSketchParabolaCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos) : base(executive)
    {
      // A null list leaves the fields unset; otherwise at least four entries are read by position.
      if (infos != null)
      {
        FocusPoint = infos[0];
        VertexPoint = infos[1];
        LeftPoint = infos[2];
        RightPoint = infos[3];
      }
    }
    #endregion
   
    #region closive public methods
    public override string GetTypeName()
    {
      return GetCommandName();
    }
    public override Uri GetURI()
    {
      return new Uri(GetURI24Resource());
    }
    #endregion

    #region private and protected methods
    /// <summary>
    /// Execution method
    /// </summary>
    /// <returns></returns>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      //1: get a handle on the sketch
      var sketch = SketchExec.Sketch;
      var parabola = new IwSketchParabolaEdge(sketch, IwSketchEdgeClassification.StandardCurve);
      // The edge receives its vertices in the order focus, vertex, left, right.
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, FocusPoint));
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, VertexPoint));
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, LeftPoint));
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, RightPoint));
      // Only the parabola's GUID is recorded as new, not those of its vertices.
      NewEdgeIDs.Add(parabola.UniqueGUID);

      // The result carries no operation type and selects only the new parabola.
      var result = new GeomCommandExecutionResult(GeomOperationTypes.None);
      var selection = AbstractSketchSelection.CreateSelection(SketchExec, parabola);
      result.NewSelection = selection;
      return result;

    }
    #endregion
  
  }
}
