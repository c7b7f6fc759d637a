/*
 * Replaces each selected chain of section edges with a control-point NURBS edge fitted to that
 * chain's points. For each chain it hides the edges and collects their points, then builds an
 * approximating B-spline with the chosen degree, control vertex count and periodic setting. The
 * spline's control polygon becomes the new edge's sketch vertices, with the two ends snapped to
 * existing vertices near the first and last control points. Each edge is tied to its section
 * edges, and the command finishes with the new edges selected.
 */
using System;
using System.Windows;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Sketch
{
  [PersistedContract("psiw.solidsharp.sketch.createfitnurbcmd", version: 1)]
  [Serializable]
  public class CreateFitNurbCmd : AbstractFittingCmd
  {
    #region clasuse public methods and properties
    public static string GetToolTip() { return "Fit one or more arcs to selected section edges"; }

    public static string GetCommandName() { return "Fit NURB Curve"; }
    public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/fit_nurb_curve_32.png"; }
    public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/fit_nurb_curve_32.png"; }
    public override Uri GetURI()
    {
      return new Uri(GetURI24Resource());
    }
    public override string GetTypeName()
    {
      return GetCommandName();
    }

    /// <summary>
    /// Passed to the approximation as the control vertex count; the parameter attribute sets a
    /// minimum of 3.
    /// </summary>
    [Param(Title = "Number Vertices", Default = 4, Min = 3, Inc = 1,
      ToolTip = "What is the minimum number of control vertices for the Nurbs Curve")]
    [DialogDefaultable]
    public Int32 NumberVertices
    {
      get { return GetValue<Int32>("NumberVertices"); }
      set { SetValue("NumberVertices", value, true); }
    } // NumberVertices

    [Param(Title = "DegreeOfCurve", Default = 3, Min = 2, Max = 15, Inc = 1)]
    [DialogDefaultable]
    public Int32 DegreeOfCurve
    {
      get { return GetValue<Int32>("DegreeOfCurve"); }
      set
      {
        // Writes only on a real change, so assigning the current degree does nothing.
        if (DegreeOfCurve != value)
        {
          SetValue("DegreeOfCurve", value, true);
        }
      }
    } // DegreeOfCurve

    [Param(Title = "Periodic", Default = false)]
    [DialogDefaultable]
    public Boolean Periodic
    {
      get { return (GetValue<Boolean>("Periodic")); }
      set
      {
        // Same change guard as DegreeOfCurve; the flag chooses between periodic and open fitting
        // in ExecuteInternal.
        if (Periodic != value)
        {
          SetValue("Periodic", value, true);
        }
      }
    } // Periodic
    #endregion

    #region clasuse constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public CreateFitNurbCmd(SketchExecutive executive) : base(executive)
    {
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
      var edgeSets = SketchExec.GetOrderedSectionEdges();
      // A null chain list ends the command with Error before anything is hidden or created.
      if (edgeSets == null)
      {
        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
      }
      var newArcs = new IwTArray<IwSketchEdge>();
      var tempPoints = new IwTArray<IwVector3d>();
      foreach (var edgeSet in edgeSets)
      {
        // The method resets tempPoints first, so it holds only this chain's points.
        GetOrderedPointsAndHideEdges(edgeSet, tempPoints);

        var newEdge = new IwSketchControlNurbsEdge(sketch, IwSketchEdgeClassification.StandardCurve);
        // The edge gets the same degree and periodic flag that the fit below uses.
        newEdge.Degree = DegreeOfCurve;
        newEdge.Periodic = Periodic;
        var start_pt = tempPoints[0];
        var end_pt = tempPoints.LastElement;
        // The chain length later sets the radius for snapping to nearby vertices.
        var totalLength = FindTotalEdgesLength(edgeSet);
        IwBSplineCurve nurbSpline = null;
        if (Periodic)
        {
          IwBSplineCurve.CreateApproximatingCurvePeriodic(NumberVertices, IwCurveParameterizationType.ChordLength, 3,
                                                          DegreeOfCurve, tempPoints, out nurbSpline, false);
        }
        else
        {
          IwBSplineCurve.CreateApproximatingCurve(NumberVertices, IwCurveParameterizationType.ChordLength, 3,
                                                      DegreeOfCurve, tempPoints, null,
                                                      null, null,
                                                      out nurbSpline, false);
        }
        // A failed fit on any chain ends the whole command with Error; the edge is disposed
        // because it was never added to newArcs.
        if (nurbSpline == null)
        {
          newEdge.Dispose();
          return new GeomCommandExecutionResult(GeomOperationTypes.Error);
        }
        var newControlPoints = new IwTArray<IwVector3d>();
        nurbSpline.GetControlPolygon(newControlPoints);
        // For example, a chain totalling 90 units searches within 3 units of the first and last
        // control points.
        var searchDist = totalLength / 30;
        IwSketchVertex startVertex = sketch.FindVertexWithinRadius(newControlPoints.FirstElement, searchDist);
        IwSketchVertex endVertex = sketch.FindVertexWithinRadius(newControlPoints.LastElement, searchDist);
        //Create or modify the start and end vertices and add to the new arc
        var startPointInfo = new IwSketchVertexCreationInfo(start_pt, Guid.Empty);
        // The search uses the ends of the control polygon, but with no match the vertex is created
        // at the chain's own start point; a match makes the info take over that vertex's GUID and
        // point.
        if (startVertex != null)
        {
          startPointInfo.SubObjectGuid = startVertex.UniqueGUID;
          startPointInfo.SubObjectType = TopologyType.Vertex;
          startPointInfo.Point = startVertex.Point;
        }
        var startVert = GetOrCreateSketchVertex(sketch, startPointInfo);
        var endPointInfo = new IwSketchVertexCreationInfo(end_pt, Guid.Empty);
        if (endVertex != null)
        {
          endPointInfo.SubObjectGuid = endVertex.UniqueGUID;
          endPointInfo.SubObjectType = TopologyType.Vertex;
          endPointInfo.Point = endVertex.Point;
        }
        var endVert = GetOrCreateSketchVertex(sketch, endPointInfo);
        newEdge.AddSketchVertex(startVert);
        // Interior control points become vertices in order. For example, 6 control points add
        // indices 1 to 4 between the two end vertices, which take the place of the polygon's own
        // ends.
        for (var j = 1; j < (newControlPoints.Size - 1); j++)
        {
          var vertInfo = new IwSketchVertexCreationInfo(newControlPoints[j], Guid.Empty);
          var vert = GetOrCreateSketchVertex(sketch, vertInfo);
          newEdge.AddSketchVertex(vert);
        }
        newEdge.AddSketchVertex(endVert);
        newArcs.Add(newEdge);
        // Only the edge's GUID is recorded here, not the GUIDs of its vertices.
        NewEdgeIDs.Add(newEdge.UniqueGUID);

        //Create section Edges
        newEdge.SetSectionEdgeIds(edgeSet);
      }


      // Reached only when every chain was fitted; the edges are handed on for finishing and
      // selection.
      return FinishCommandAndCreateEdgeSelection(newArcs);
    }
    #endregion
  }
}
