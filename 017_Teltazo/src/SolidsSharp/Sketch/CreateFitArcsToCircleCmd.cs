/*
 * Replaces one or more selected chains of section edges with arcs that all lie on one best-fit
 * circle. A first pass collects every chain's points and hides its edges, and one circle is fitted
 * to all of those points together. A second pass builds an arc for each chain whose ends are the
 * chain ends projected onto that circle, snapped to existing sketch vertices close by. Every arc
 * shares a single centre vertex, and the arcs are tied back to their section edges before the
 * command finishes with them selected.
 */
using System;
using System.Windows;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.SolidsSharp.Sketch
{
  [PersistedContract("psiw.solidsharp.sketch.createfitarcstocirclecmd", version: 1)]
  [Serializable]
  public class CreateFitArcsToCircleCmd : AbstractFittingCmd
  {
    #region clasuse public methods and properties
    public static string GetToolTip() { return "Fit one or more arcs that are all on a single circle"; }

    public static string GetCommandName() { return "Arcs On Circle"; }
    public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/create_arcs_on_circle_32.png"; }
    public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Sketch/create_arcs_on_circle_32.png"; }
    public override Uri GetURI()
    {
      return new Uri(GetURI24Resource());
    }
    public override string GetTypeName()
    {
      return GetCommandName();
    }


    [DistanceParam(DistanceUnits.Centimeters, Title = "Arc Radius", Default = 100.0, Min = 1e-05)]
    [DialogDefaultable]
    public Distance ArcRadius
    {
      get { return (GetValue<Distance>("ArcRadius")); }
      set
      {
        // The setter runs the value through IwMath.SnapAndTruncate in its units before storing it,
        // so reads return the snapped radius.
        var interval = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
        SetValue("ArcRadius", interval, true);
      }
    }
    #endregion

    #region clasuse constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public CreateFitArcsToCircleCmd(SketchExecutive executive) : base(executive)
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
      // A null chain list ends the command with an Error result before any edge is hidden.
      if (edgeSets == null)
      {
        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
      }
      var allPoints = new IwTArray<IwVector3d>();
      var allEdges = new IwTArray<IwPolyEdge>();
      var tempPoints = new IwTArray<IwVector3d>();
      
      // This first pass only pools the points of all chains, so that a single circle is fitted to
      // every chain at once.
      foreach (var edgeSet in edgeSets)
      {
        GetOrderedPointsAndHideEdges(edgeSet, tempPoints);
        allPoints.Append(tempPoints);
        allEdges.Append(edgeSet);
      }

      IwVector3d fitCircleCenter = default;
      double fitCircleRadius = 0;
      // The fitted centre and radius are shared by every arc built in the second pass.
      IwGeometryUtilities.BestFitCircle(allPoints, default, IwVector3d.Zero, IwVector3d.UnitZ, out fitCircleCenter, out fitCircleRadius);

      //Create edge(s)
      var newArcs = new IwTArray<IwSketchEdge>();
      IwSketchVertex circleCenterVertex = null;
      foreach (var edgeSet in edgeSets)
      {
        // Rebuilds the point list for this chain alone, because tempPoints still holds the last
        // chain from the first pass.
        GetOrderedPointsAndHideEdges(edgeSet, tempPoints);

        var newArc = new IwSketchArcEdge(sketch, IwSketchEdgeClassification.StandardCurve);

        IwVector3d startVector = tempPoints[0] - fitCircleCenter;
        IwVector3d endVector = tempPoints.LastElement - fitCircleCenter;
        startVector.Unitize();
        endVector.Unitize();
        // Projects each chain end radially onto the fitted circle. For example, centre (0,0),
        // radius 10 and end (3,4) give the unit vector (0.6,0.8) and the point (6,8).
        var startPointOnCircle = fitCircleCenter + fitCircleRadius * startVector;
        var endPointOnCircle = fitCircleCenter + fitCircleRadius * endVector;

        //Find existing points if close by
        var searchDist = fitCircleRadius / 30;
        // The snap radius scales with the circle: a radius of 60 searches within 2 units of each
        // projected end.
        var startVertex = sketch.FindVertexWithinRadius(startPointOnCircle, searchDist);
        var endVertex = sketch.FindVertexWithinRadius(endPointOnCircle, searchDist);

        //Create or modify start
        var startPointInfo = new IwSketchVertexCreationInfo(startPointOnCircle, Guid.Empty);
        // When a vertex is found nearby, the creation info is pointed at it by GUID and takes its
        // exact point, so the arc joins that vertex instead of the projected point.
        if (startVertex != null)
        {
          startPointInfo.SubObjectGuid = startVertex.UniqueGUID;
          startPointInfo.SubObjectType = TopologyType.Vertex;
          startPointInfo.Point = startVertex.Point;
        }
        var startVert = GetOrCreateSketchVertex(sketch, startPointInfo);
        // Only vertices created here are added to NewEdgeIDs; a found vertex was already in the
        // sketch.
        if (startVertex == null)
        {
          NewEdgeIDs.Add(startVert.UniqueGUID);
        }

        //Create center
        if (circleCenterVertex == null)
        {
          var circleCenterInfo = new IwSketchVertexCreationInfo(fitCircleCenter, Guid.Empty);
          // Created on the first chain only; every later arc reuses it as the common centre.
          circleCenterVertex = GetOrCreateSketchVertex(sketch, circleCenterInfo);
        }
        NewEdgeIDs.Add(circleCenterVertex.UniqueGUID);

        //Create or modify End
        var endPointInfo = new IwSketchVertexCreationInfo(endPointOnCircle, Guid.Empty);
        if (endVertex != null)
        {
          endPointInfo.SubObjectGuid = endVertex.UniqueGUID;
          endPointInfo.SubObjectType = TopologyType.Vertex;
          endPointInfo.Point = endVertex.Point;
        }
        var endVert = GetOrCreateSketchVertex(sketch, endPointInfo);
        if (endVertex == null)
        {
          NewEdgeIDs.Add(endVert.UniqueGUID);
        }
        newArc.Radius = fitCircleRadius;
        newArc.Orientation = IwOrientationType.UnknownOrientation;
        // Picks a sample point inside the chain for the direction test. With more than 5 points it
        // takes the point a quarter of the way along, e.g. 12 points give index 3; otherwise it
        // takes index 1.
        var mid = 1;
        if (tempPoints.Size > 5)
        {
          mid = tempPoints.Size / 4;
        }
        var tempNormal = tempPoints[mid] - fitCircleCenter;
        // The sign of the z component of startVector times the sample's offset from the centre
        // chooses one of two vertex orders, start-centre-end or end-centre-start. Orientation
        // itself is left unknown above.
        if (((startVector * tempNormal).z > 0))
        {
          newArc.AddSketchVertex(startVert);
          newArc.AddSketchVertex(circleCenterVertex);
          newArc.AddSketchVertex(endVert);
        }
        else
        {
          newArc.AddSketchVertex(endVert);
          newArc.AddSketchVertex(circleCenterVertex);
          newArc.AddSketchVertex(startVert);

        }
        // Collected for the final selection, with the arc's GUID recorded as new.
        newArcs.Add(newArc);
        NewEdgeIDs.Add(newArc.UniqueGUID);

        //Create section Edges
        newArc.SetSectionEdgeIds(edgeSet);
      }

      // Every chain has an arc by this point; the shared finishing step receives all of them
      // together.
      return FinishCommandAndCreateEdgeSelection(newArcs);

    }
    #endregion
  }
}
