/*
 * Builds one conic sketch edge from four picked points held as persisted vertex creation infos:
 * start, end, top vertex and shoulder. The second constructor fills them from a list by position.
 * On execution each point is turned into a sketch vertex, the new edge's GUID is recorded, and the
 * edge is returned as the new selection.
 */
using System;
using System.Windows;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
  [PersistedContract("psiw.solidsharp.sketch.createsketchconiccmd", version: 1)]
  [Serializable]
  public class CreateSketchConicCmd : AbstractPointCollectionSketchingCmd
  {
    #region persisted fields
    /// <summary>
    /// The four picks are persisted as field numbers 1 to 4, matching list positions 0 to 3 in the
    /// constructor.
    /// </summary>
    [PersistedField(1)] public IwSketchVertexCreationInfo StartPoint;
    [PersistedField(2)] public IwSketchVertexCreationInfo EndPoint;
    [PersistedField(3)] public IwSketchVertexCreationInfo TopVertPoint;
    [PersistedField(4)] public IwSketchVertexCreationInfo ShoulderPoint;
    #endregion

    #region clasuse public methods and properties
    public static string GetToolTip() { return "Create a conic"; }
    public static string GetCommandName() { return "Conic"; }
    public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/create_conic_32.png"; }
    public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/create_conic_32.png"; }
    #endregion

    #region closive constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public CreateSketchConicCmd(SketchExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public CreateSketchConicCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos) : base(executive)
    {
      // A null list leaves all four fields unset; a non-null list must hold at least four infos,
      // which are read by position 0 to 3.
      if (infos != null)
      {
        StartPoint = infos[0];
        EndPoint = infos[1];
        TopVertPoint = infos[2];
        ShoulderPoint = infos[3];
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
      // The four picked points go onto an IwSketchConicEdge in the order start, end, top
      // vertex, shoulder, the order it reads them in.
      var parabola = new IwSketchConicEdge(sketch, IwSketchEdgeClassification.StandardCurve);
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, StartPoint));
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, EndPoint));
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, TopVertPoint));
      parabola.AddSketchVertex(GetOrCreateSketchVertex(sketch, ShoulderPoint));
      // Only the edge's GUID is recorded; the GUIDs of its four vertices are not added.
      NewEdgeIDs.Add(parabola.UniqueGUID);

      // The result reports no operation type and carries a selection of just the new conic, built
      // here directly instead of through the fitting commands' finishing step.
      var result = new GeomCommandExecutionResult(GeomOperationTypes.None);
      var selection = AbstractSketchSelection.CreateSelection(SketchExec, parabola);
      result.NewSelection = selection;
      return result;
    }
    #endregion

  }
}
