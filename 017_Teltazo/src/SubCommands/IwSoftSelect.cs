using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
namespace Teltazo.SubCommands
{
  //-----------------
  /// <summary>
  /// Compute a soft selection of vertices within the selection set.
  /// Soft selection means vertices not in the current selection
  /// are assigned a weight from [0, 1], where weight = 1.0 means the 
  /// vertex will be fully transformed and weight = 0.0 means the vertex
  /// is unmodified.
  /// </summary>
  [Serializable]
  public class IwSoftSelect : IVertexWeightingFunctor
  {

    #region "Functor members"

    public double ExpansionFactor
    {
      get; set;
    }

    /// <param name="sel">The selection to use when computing vertex weights</param>
    public Dictionary<IwPolyVertex, double> ComputeVertexWeights(AbstractPolySelection sel)
    {
      IwExtent3d extents = new IwExtent3d();
      sel.PolyBrep.CalculateBoundingBox(ref extents);
      // ExpansionFactor is a percentage of the bounding-box diagonal, e.g. a diagonal of 200 with
      // ExpansionFactor 5 gives a falloff radius of 10.
      double distLimit = extents.DiagonalVector.Length() * ExpansionFactor / 100;

      // Array MUST be IwTArray for increased speed
      IwTArray<int> updatedIds = new IwTArray<int>();

      IwBrepCache brepCache = new IwBrepCache(sel.PolyBrep);
      // Build caches
      {
        PolyFaceSelection faceSel = sel as PolyFaceSelection;
        if (faceSel != null)
        {
          IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
          faces = faceSel.GetSelectedFaces();
          brepCache.BuildPolyTrees(faces);
        }
        PolyEdgeSelection edgeSel = sel as PolyEdgeSelection;
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        if (edgeSel != null)
        {
          edges = edgeSel.GetSelectedEdges(false);
          brepCache.BuildPolyTrees(edges);
        }

        PolyVertexSelection vertSel = sel as PolyVertexSelection;
        IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
        if (vertSel != null)
        {
          verts = vertSel.GetSelectedVertices();
          brepCache.BuildPolyTrees(verts);
        }
      }

      // The ariticle on soft selection sets distance to a complex expression.  
      // Roughly, this is proportional to the largest dimension of the Brep.
      // 

      // Array of IwPolyVertex which have been processed
      // Dictionary of vertices which have a weight in soft selection set.
      Dictionary<IwPolyVertex, double> vtxWeights = new Dictionary<IwPolyVertex, double>();


      // Stack to do breadth first search
      IwTArray<IwPolyVertex> processedVertices = sel.GetPolyVertices();
      Stack<IwPolyVertex> toProcVertices = new Stack<IwPolyVertex>();
      IwSolutionArray sols = new IwSolutionArray(1);
      // Selected vertices seed the search with full weight 1.0, so they are never re-weighted when
      // met as neighbours.
      foreach (IwPolyVertex vtx in processedVertices)
      {
        toProcVertices.Push(vtx);
        updatedIds.Add(vtx.UniqueId);
        vtxWeights.Add(vtx, 1.0);
      }


      // Process the queue
      while (toProcVertices.Count() > 0)
      {
        // Reversing before and after Pop takes the element that was pushed first, so the stack is
        // drained in first-in order.
        toProcVertices.Reverse();

        IwPolyVertex currentVertex = toProcVertices.Pop();
        toProcVertices.Reverse();

        IwTArray<IwPolyVertex> adjacentVertices = new IwTArray<IwPolyVertex>();
        currentVertex.GetAdjacentVertexRings(1, adjacentVertices);
        // The ring query can include the vertex itself, which would otherwise be weighed as its
        // own neighbour.
        adjacentVertices.RemoveElement(currentVertex);
        foreach (IwPolyVertex avtx in adjacentVertices)
        {
          // A vertex enters the dictionary at most once; this also stops the search revisiting
          // vertices.
          if (!vtxWeights.ContainsKey(avtx))
          {
            {
              // Find distance between points.
              IwPolySolver.CachePointSolve(brepCache,
                avtx.Point,
                IwSolverOperationType.Minimize,
                IwSolutionRequestedType.Any,
                sel.PolyBrep.Tolerance,
                1.7976931348623158e+307,
                null, true, true, true,
                sols);
              // If the solver gives no single answer, dist stays at distLimit, which fails the
              // test below and so gives no weight.
              double dist = distLimit;
              if (sols.Size == 1)
              {
                IwSolution sol = sols[0];
                dist = sol.StartValues.SolutionValue;
              }
              else
              {
                IwAssert.Fails();
              }
              // Only vertices strictly inside the radius get a weight and are searched further, so
              // the spread stops at the falloff edge.
              if (dist < distLimit)
              {
                double weight = ComputeDistanceWeight(dist, distLimit);
                vtxWeights.Add(avtx, weight);
                toProcVertices.Push(avtx);
              }
            }
          }
        }
      }
      return vtxWeights;
    }
    #endregion

    /// <summary>
    /// Smooth ease curve of the normalised closeness d = 1 - dist/expandDist: dist 0 gives 1, dist
    /// = expandDist gives 0, half way gives 0.5. For example d = 0.25 gives 0.125 and d = 0.75
    /// gives 0.875.
    /// </summary>
    public static double ComputeDistanceWeight(double dist, double expandDist)
    {
      double d = 1.0 - (dist / expandDist);
      double mr = 0.0;
      if (d <= 0.5)
      {
        mr = Math.Pow(2*d, 2)/2;
      }
      else
      {
        mr = 1.0 - Math.Pow(2*d - 2, 2)/2;
      }
      return mr;
    }
  }
}
