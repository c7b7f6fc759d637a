using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Polygon
{
  public class IwPolySplitting
  {
    private IwPolyBrep m_polyBrep;

    public IwPolySplitting(IwPolyBrep pPolyBrep)
    {
      m_polyBrep = pPolyBrep;
    }

    public IwStatus DoSplittingAndSmoothing()
    {
      // First compute normals and positions based upon the polygons.
      IwTArray<IwPolyEdge> polyEdges = m_polyBrep.GetPolyEdges();
      IwTArray<IwPolyVertex> polyVertices = m_polyBrep.GetPolyVertices();
      m_polyBrep.UpdateNormalsAndPoints();

      Dictionary<IwPolyVertex, IwVector3d> vertexNormals = new Dictionary<IwPolyVertex, IwVector3d>();
      foreach (IwPolyVertex pVertex in polyVertices)
      {
        IwVector3d avgNormal = pVertex.ComputeAverageNormalNoRecompute();
        vertexNormals.Add(pVertex, avgNormal);
      }

      // Go back based upon the polyEdges
      IwHermiteCurve crHermiteCurve = new IwHermiteCurve(IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitX, IwVector3d.UnitX, 3);

      // Each edge and its radial twin are measured once, so each shared edge gets one split
      // attribute instead of two.
      HashSet<IwPolyEdge> visitedPolyEdges = new HashSet<IwPolyEdge>();
      
      var evaluateSplitEdges = new IwTArray<IwSplitEdgeAttr>();
      foreach (IwPolyEdge pPolyEdge in polyEdges)
      {
        // Check if we've already been here, and if not, declare this as visited.
        if (visitedPolyEdges.Contains(pPolyEdge))
        {
          continue;
        }
        visitedPolyEdges.Add(pPolyEdge);
        if (pPolyEdge.Radial != null)
        {
          visitedPolyEdges.Add(pPolyEdge.Radial);
        }

        IwVector3d start = pPolyEdge.StartPoint;
        IwVector3d startNormal = vertexNormals[pPolyEdge.StartVertex];

        IwVector3d end = pPolyEdge.EndPoint;
        IwVector3d endNormal = vertexNormals[pPolyEdge.EndVertex];

        IwVector3d ccwVector = pPolyEdge.CCWVector;
        // project normals of the edge into the edge.
        IwVector3d ndata;
        IwGeometryUtilities.VectorProjectToPlane(ccwVector, startNormal, out ndata);
        IwVector3d ddata;
        IwGeometryUtilities.VectorProjectToPlane(ccwVector, endNormal, out ddata);

        // The end tangents are the vertex normals projected onto the plane across the edge
        // direction, so the curve bulges the way the averaged surface normals bend.
        crHermiteCurve.Init(start, ndata, end, ddata, knotVectorLength: 3);

        // IF There are big problems, split the edge
        // Test if the normals of the edge are aligned with the edge, and if that is the case, then we're okay.
        // Watch out for the normals being parallel though (nearly parallel). Compute the midpoint normal topologically (which is weighted by the
        // normals, and then compute its distance from the closest point on the edge to that one.  Then if the error is too big, do splits
        IwVector3d mid;
        crHermiteCurve.EvaluatePointNormalized(0.5, out mid);

        IwVector3d mid2 = pPolyEdge.Evaluate(0.5);

        // The error is the gap between the straight-edge midpoint and the curve midpoint. It is
        // also the sort key for choosing which edges to split.
        double error = mid2.DistanceBetween(mid);

        // Attribute id 306 tags these records. The same id is used at the end to find and remove
        // them.
        IwSplitEdgeAttr splitEdgeAttribute = new IwSplitEdgeAttr(306, pPolyEdge, IwAttributeBehaviorType.StandaloneReferenceNoBackpointers);
        splitEdgeAttribute.Error = error;
        splitEdgeAttribute.SetPoint(mid);

        evaluateSplitEdges.Add(splitEdgeAttribute);
      }

      // HERE IS THE SPLITTING PHASE.
      // CALCULATE THE TOLERANCE FOR TOO BIG A TRIANGLE.
      double averageEdgeLength = m_polyBrep.GetAverageEdgeLength();
      
      // The sort runs on the raw backing array, so its capacity is first trimmed to the element
      // count; otherwise unused slots would be sorted in with the real entries.
      evaluateSplitEdges.SetSizeExact(evaluateSplitEdges.Size);
      Array.Sort(evaluateSplitEdges.DataArray);
      // Sorting ascends, and reversing puts the largest midpoint errors first, so the first pass
      // splits the worst edges.
      evaluateSplitEdges.ReverseArray();

      HashSet<IwPolyEdge> alreadyProcessedEdges = new HashSet<IwPolyEdge>();
      // Only the top quarter by error is split here. With 10 entries, integer division gives 2;
      // with fewer than 4 entries this pass does nothing.
      for (int index=0; index < (evaluateSplitEdges.Size / 4); ++index)
      {
        IwSplitEdgeAttr splitEdgeAttr = evaluateSplitEdges[index];
        IwPolyEdge polyEdge = splitEdgeAttr.OwningEdge;
        // An edge split earlier in this pass, or the radial twin of one, is skipped so that one
        // shared edge is not split twice from its two sides.
        if (alreadyProcessedEdges.Contains(polyEdge))
        {
          // Probably means we shouldn't be evaluating it for splitting.
          continue;
        }

        IwVector3d splitPosition = splitEdgeAttr.GetPoint();
        IwPolyEdge outPolyEdge;
        IwPolyVertex outPolyVertex;
        m_polyBrep.MakeVertexSplitPolyEdge(polyEdge, splitPosition, out outPolyEdge, out outPolyVertex);

        // Add this evaluating value
        alreadyProcessedEdges.Add(polyEdge);
        if (polyEdge.Radial != null)
        {
          alreadyProcessedEdges.Add(polyEdge.Radial);
        }
        alreadyProcessedEdges.Add(outPolyEdge);
        if (outPolyEdge.Radial != null)
        {
          alreadyProcessedEdges.Add(outPolyEdge.Radial);
        }
      }

      int numTimesTriggered = 0;
      // The edge list is fetched again because the splits above add edges. The loop below still
      // walks the attributes gathered before those splits.
      m_polyBrep.GetPolyEdges(polyEdges);
      for (int index = 0; index < evaluateSplitEdges.Size; ++index)
      {
        IwSplitEdgeAttr splitEdgeAttr = evaluateSplitEdges[index];
        IwPolyEdge polyEdge = splitEdgeAttr.OwningEdge;
        if (alreadyProcessedEdges.Contains(polyEdge))
        {
          // Probably means we shouldn't be evaluating it for splitting.
          continue;
        }

        // Compute the value of this edge vs. other edges. 
        double polyEdgeLength = polyEdge.Length();
        double ccwPolyEdgeLength = polyEdge.CWPolyEdge.Length();
        double cwPolyEdgeLength = polyEdge.CCWPolyEdge.Length();

        // If this edge has a length that is to long for the neighbors, then we should split that so it doesn't have 
        // to divide in to two. That is skewing the topology
        bool bTriggeredSplit = false;
        // An edge more than three times as long as either neighbouring edge triggers a split. For
        // example, a length of 7 against a neighbour of 2 does, since 7 > 6.
        if (polyEdgeLength > (ccwPolyEdgeLength * 3.0) || polyEdgeLength > (cwPolyEdgeLength * 3.0))
        {
          bTriggeredSplit = true;
        }

        // Determine if there is a split that will accommodate really long thin triangles
        IwVector3d endCW = polyEdge.CCWPolyEdge.EndPoint;
        double closestParameterFound;
        IwGeometryUtilities.LineClosestPoint(polyEdge.StartPoint, polyEdge.CCWVector, endCW, out closestParameterFound);
        IwVector3d projectedPoint = polyEdge.StartPoint + closestParameterFound * polyEdge.CCWVector;


        // The far vertex counts only when its foot falls strictly inside the edge; a foot at an
        // endpoint means no sliver over this edge.
        if (closestParameterFound > 1e-12 && closestParameterFound < 0.999999999999)
        {
          // The triangle counts as long and thin when that vertex lies closer to the edge than a
          // third of the edge's length.
          if (projectedPoint.DistanceBetween(endCW) < (polyEdgeLength / 3.0))
          {
            bTriggeredSplit = true;
          }
        }

        // allow splitting of edges that don't have neighbors but are long. this is a cheat to fix
        // edges without a radial.
        if (!bTriggeredSplit)
        {
          // This fallback splits any edge longer than three times the mesh's average edge length.
          // It also covers edges whose neighbour tests did not fire.
          if (polyEdgeLength > (3.0 * averageEdgeLength))
          {
            bTriggeredSplit = true;
            numTimesTriggered++;
          }
        }

        // IF you are the chosen one, go hard.
        if (bTriggeredSplit)
        {
          IwVector3d splitPosition = splitEdgeAttr.GetPoint();

          IwPolyEdge outPolyEdge;
          IwPolyVertex outPolyVertex;
          m_polyBrep.MakeVertexSplitPolyEdge(polyEdge, splitPosition, out outPolyEdge, out outPolyVertex);

          // Add this evaluating value
          alreadyProcessedEdges.Add(polyEdge);
          if (polyEdge.Radial != null)
          {
            alreadyProcessedEdges.Add(polyEdge.Radial);
          }
          alreadyProcessedEdges.Add(outPolyEdge);
          if (outPolyEdge.Radial != null)
          {
            alreadyProcessedEdges.Add(outPolyEdge.Radial);
          }
        }
      }

      int numTimesFixing;
      // Re-triangulation runs once, after all the splits are done.
      m_polyBrep.FixTriangulationOptimally(out numTimesFixing);

      // Delete all attributes that are Split Edge Attributes.
      m_polyBrep.GetPolyEdges(polyEdges);
      // The split attributes are only used during this pass, so they are removed from every
      // current edge before returning.
      foreach (IwPolyEdge polyEdge in polyEdges)
      {
        IwAttribute attribute = polyEdge.FindAttribute(306);
        if (attribute != null)
        {
          polyEdge.RemoveAttribute(attribute);
        }
      }

      return IwStatus.Success;
    }
  }
}
