/*
 * Extends sketch curves and joins them where they meet. After the sketch is snapshotted for undo,
 * it works in one of two modes. When section edges are selected, it walks outward from each
 * visible run to the nearest sketch edge on both sides and extends and intersects that pair.
 * Otherwise it repeatedly picks the closest pair of selected free-end vertices on different edges
 * and extends and intersects their edges. Each vertex the sketch reports as predicted is collected
 * and becomes the new selection. Undo restores the whole sketch from the snapshot.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
  [Serializable]
  [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.extendedgescmd", 1)]
  public class ExtendEdgesCmd : AbstractCreateSketchDimensionCmd
  {
    [PersistedFieldAttribute(1)]
    private IwTArray<IwSketchVertexCreationInfo> m_trimmingPoints
      = new IwTArray<IwSketchVertexCreationInfo>();

    public ExtendEdgesCmd()
      : base(null)
    {
    }
    public ExtendEdgesCmd(Teltazo.SubCommands.SketchExecutive executive)
      : base(executive)
    {
    }

    public static string GetToolTip()
    {
      return "Extend two curves and intersect them then join them with a single vertex";
    }

    public static string GetCommandName()
    {
      return "Extend/Trim";
    }

    public static string GetURI24Resource()
    {
      return "avares://PowerSurfacingStudio/Resources/Sketch/extend_curves_32.png";
    }

    public static string GetURI32Resource()
    {
      return "avares://PowerSurfacingStudio/Resources/Sketch/extend_curves_32.png";
    }

    public override Uri GetURI()
    {
      return new Uri(GetURI24Resource());
    }

    public override string GetTypeName()
    {
      return GetCommandName();
    }

    public override void SetDimensionValue(double newFilletRadius) { }

    public override double GetDimensionValue()
    {
      return 0;
    }
    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          m_trimmingPoints.Dispose();
        }
        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // The whole sketch is snapshotted before any edit, so UndoInternal can restore it fully.
      WriteSketchToUndoStream(SketchExec.Sketch);
      var predictTrimmingPoints = new IwTArray<IwSketchVertex>();

      var selectedVertices = SketchExec.GetSketchVerticesOfAnySelection(); //Gets Vertices of selected edges / vertices 
      var polyEdges = SketchExec.GetSelectedSectionEdges(); //Gets the selected section edges
      if (polyEdges != null && polyEdges.Size > 0)
      {
        // SectionToSketchEdgeMap lookups below depend on this setup. The map is removed once all
        // edges are processed.
        SketchExec.Sketch.SetupSectionToSketchEdgeMap();

        var predicted = false;
        IwSketchVertex predictVertex = null;
        foreach (var polyEdge in polyEdges)
        {
          if (polyEdge.IsVisible)
          {
            var sectionEdges = SketchExec.Sketch.FindSectionConnectedEdges(polyEdge, null);
            var first = sectionEdges.FirstElement;
            var last = sectionEdges.LastElement;

            var firstEndPoint = first.StartPoint; //This is the start point of visible section edge
            var lastEndPoint = last.EndPoint; //This is end point of visible section edge

            var dist = firstEndPoint.DistanceBetween(lastEndPoint);
            var firstSectionEdge = first; //First element of the selected edge
            var preEdge = firstSectionEdge;
  
            IwSketchEdge firstEdge = null;
            // Walks backward from the run's first section edge until a previous section edge maps
            // to a sketch edge. A null from GetPreviousSectionEdge ends the walk with firstEdge
            // still null.
            while (true)
            {
              var prevPolyEdge = SketchExec.Sketch.GetPreviousSectionEdge(preEdge, true);
              if (prevPolyEdge == null)
              {
                break;
              }
              firstEdge = SketchExec.Sketch.SectionToSketchEdgeMap[prevPolyEdge];
              if (firstEdge != null)
              {
                break;
              }

              preEdge = prevPolyEdge;
            }
            IwSketchEdge lastSectionEdge = null;
            var nxtEdge = last;
            // This is the same walk forward from the run's last section edge, using
            // GetNextSectionEdge.
            while (true)
            {
              var nxtPolyEdge = SketchExec.Sketch.GetNextSectionEdge(nxtEdge, true);
              if (nxtPolyEdge == null)
              {
                break;
              }
              lastSectionEdge = SketchExec.Sketch.SectionToSketchEdgeMap[nxtPolyEdge];
              if (lastSectionEdge != null)
              {
                break;
              }

              nxtEdge = nxtPolyEdge;
            }

            // A missing sketch edge on either side makes the whole command return Error at once,
            // skipping any remaining section edges.
            if (firstEdge == null || lastSectionEdge == null)
            {
              return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            // The section run between the two sketch edges is passed along with them.
            SketchExec.Sketch.ExtendAndIntersectEdges(firstEdge, lastSectionEdge, sectionEdges, out predicted,
              out predictVertex);
            if (predicted)
            {
              predictTrimmingPoints.Add(predictVertex);
            }
          }
        }
        SketchExec.Sketch.RemoveSectionToSketchEdgeMap();
      }
      else
      {
        if (selectedVertices.Size > 1) //Extend edges based on connected Vertices.
        {

          // Only vertices with exactly one edge, the free ends of curves, are candidates for
          // joining.
          var v_Degree1 = new IwTArray<IwSketchVertex>();
          foreach (var v in selectedVertices)
          {
            if (v.Edges.Size == 1)
            {
              v_Degree1.Add(v);
            }
          }

          var done = false;
          var stopPredicting = false;
          var predicted = false;
          IwSketchVertex predictVertex = null;
          // Each pass looks for one closest pair. A pass that finds no pair leaves done true and
          // ends the loop.
          while (!done)
          {
            done = true;
            // A very large start value, so the first qualifying pair always becomes the current
            // minimum.
            var minDist = 1.7976931348623158e+307;
            IwSketchVertex bVert = null;
            IwSketchVertex eVert = null;

            for (var i = 0; i < v_Degree1.Size; i++)
            {
              for (var j = 1; j < v_Degree1.Size; j++)
              {
                if (i != j)
                {
                  var v1 = v_Degree1[i];
                  // Edge counts are checked again on every pass, so a vertex whose edge count has
                  // changed since the list was built is skipped.
                  if (v1.Edges.Size == 1)
                  {
                    var v2 = v_Degree1[j];
                    // The two ends of one edge are no pair to join.
                    if (v2.Edges.Size == 1 && v2.Edges[0] != v1.Edges[0])
                    {
                      var d = v1.Point.DistanceBetween(v2.Point);
                      if (d < minDist)
                      {
                        minDist = d;
                        bVert = v1;
                        eVert = v2;
                      }
                    }
                  }
                }
              }
            }

            if (bVert != null && eVert != null)
            {
              var firstEdge = bVert.Edges[0];
              var lastEdge = eVert.Edges[0];
              // This value is the sum of both approximate lengths. For lengths 10 and 30 the
              // cutoff is 40 / 4 = 10.
              var avgEdgeLen = (firstEdge.ApproximateLength() + lastEdge.ApproximateLength());
              // The distance cutoff applies only after one prediction has succeeded. A farther
              // pair then drops bVert from the candidates, and the search runs again.
              if (minDist > avgEdgeLen / 4 && stopPredicting)
              {
                v_Degree1.RemoveElement(bVert);
                done = false;
                continue;
              }
              
              SketchExec.Sketch.ExtendAndIntersectEdges(firstEdge, lastEdge, polyEdges, out predicted,
                out predictVertex);
              // A success records the vertex and turns on the cutoff. A failure removes bVert, so
              // the same pair is not tried forever.
              if (predicted)
              {
                predictTrimmingPoints.Add(predictVertex);
                stopPredicting = true;
                done = false;
              }
              else
              {
                v_Degree1.RemoveElement(bVert);
                done = false;
              }
            }
          }
        }
      }
      // All predicted vertices, possibly none, become the resulting vertex selection.
      return FinishCommandAndCreateVertexSelection(predictTrimmingPoints);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      UpdateSketchFromUndoStream(SketchExec.Sketch);
      return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
    }
  }
}
