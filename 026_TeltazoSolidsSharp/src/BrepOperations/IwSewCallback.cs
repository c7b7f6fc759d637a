/*
 * Decides, while sewing, which of two matched topology elements survives and what tolerance the
 * match needs, through one virtual method that subclasses may override. For two vertices it either
 * compares their edge counts or, when they are more than ten times the brep tolerance apart,
 * counts for each vertex the edges worth keeping, calling itself on pairs of lamina edges that
 * reach the same far vertex. For two edges it drops each edge's 3D curve on the other edge's faces
 * and keeps the edge whose largest distance is smaller. When that measure is skipped or fails, it
 * falls back to face counts and then to knot counts.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.BrepOperations
{
  /*! @ingroup Brep
   * @brief Class used to set callback to sew the mesh.
   * 
   * This class is used to set IwSewCallback to sew the Brep's faces/edges.*/
  public class IwSewCallBack
  {
    /*! @brief Constructor for IwSewCallBack*/
    public IwSewCallBack() { }

    /*! @brief Tells sew to keep the thinnest edge
 * @param cpTopologyElement1[in]  The first topology element
 * @param cpTopologyElement2[in]  Another topology element
 * @param dDistBetween[in] Distance between the element
 * @param rdMaxDistance[in][out]   Tolerance used in sewing
 * @param rbKeepElement1[in][out]  If kept at true else false */
    public virtual void SelectTopologyToKeep(
      IwTopology cpTopologyElement1,
      IwTopology cpTopologyElement2,
      double dDistBetween,
      out double rdMaxDistance,
      out bool rbKeepElement1)
    {
      // Defaults: keep the first element and use the given distance as tolerance; any path below
      // that does not reassign these returns them unchanged.
      rbKeepElement1 = true;
      rdMaxDistance = dDistBetween;

      // The vertex case is picked by a safe cast; if the first element is not a vertex, control
      // falls through to the edge case.
      IwVertex vertex = cpTopologyElement1 as IwVertex;

      IwVertex vertex3;

      if (vertex != null)
      {
        vertex3 = cpTopologyElement2 as IwVertex;
        // Both elements must be vertices in this branch.
        IwAssert.NotNull(vertex3);

        IwTArray<IwEdge> aEdges1 = new IwTArray<IwEdge>();
        IwTArray<IwEdge> aEdges2 = new IwTArray<IwEdge>();

        try
        {
          vertex.GetEdges(aEdges1);

          vertex3.GetEdges(aEdges2);

          IwBrep pBrep = vertex.Brep;

          int iKeepCount1 = 0;
          int iKeepCount2 = 0;
          // Example: with brep tolerance 0.001 the threshold is 0.01; vertices 0.005 apart skip
          // the counting, so the vertex with more edges wins and a tie keeps the first.
          if (dDistBetween > pBrep.Tolerance * 10)
          {
            // For each edge of vertex 1, a lamina edge counts once for each different edge of
            // vertex 2 that reaches the same far vertex, lies within tolerance and is kept by the
            // recursive call. A non-lamina, non-wire edge always counts once, and a wire edge
            // never counts.
            for (int i = 0; i < aEdges1.Size; i++)
            {
              IwEdge edge = aEdges1[i];
              if (edge.IsLamina())
              {
                for (int j = 0; j < aEdges2.Size; j++)
                {
                  IwEdge pMatchCurveEdge = aEdges2[j];
                  // A matching pair ends at the same other vertex, so both edges span the same
                  // pair of vertices.
                  if (pMatchCurveEdge != edge && pMatchCurveEdge.GetOtherVertex(vertex3) ==
                      edge.GetOtherVertex(vertex))
                  {
                    double otherEdgeMinParam = pMatchCurveEdge.Interval.Min;
                    double otherEdgeMaxParam = pMatchCurveEdge.Interval.Max;

                    double dSearchTol = edge.Tolerance;
                    double lastEdgeToOtherEdgeDistance;

                    edge.Curve.CurveMaxDistanceBetween(edge.Interval,
                      pMatchCurveEdge.Curve, otherEdgeMinParam,
                      otherEdgeMaxParam, 10, dSearchTol, out lastEdgeToOtherEdgeDistance);

                    // The band drops near-coincident curves and curves beyond the edge tolerance;
                    // with tolerance 0.01, distances from 0.00001 to 0.01 count.
                    if (lastEdgeToOtherEdgeDistance >= dSearchTol / 1000.0 &&
                        lastEdgeToOtherEdgeDistance <= dSearchTol)
                    {
                      bool bKeep;
                      double dMaxDistance;
                      // The arguments are edges, so the recursive call runs the edge branch; only
                      // its keep flag is used.
                      SelectTopologyToKeep(edge, pMatchCurveEdge, lastEdgeToOtherEdgeDistance,
                        out dMaxDistance, out bKeep);
                      if (bKeep)
                        iKeepCount1++;
                    }
                  }
                }
              }
              else if (!edge.IsWire())
                iKeepCount1++;
            }
            // This loop mirrors the first for vertex 2, but the recursive call puts vertex 1's
            // edge first, passes twice the vertex distance, and counts when that first edge is not
            // kept, meaning vertex 2's edge wins.
            for (int n = 0; n < aEdges2.Size; n++)
            {
              IwEdge edge2 = aEdges2[n];
              if (edge2.IsLamina())
              {
                for (int k = 0; k < aEdges1.Size; k++)
                {
                  IwEdge pMatchCurveEdge2 = aEdges1[k];

                  if ((pMatchCurveEdge2 != edge2) &&
                      (edge2.GetOtherVertex(vertex3) == pMatchCurveEdge2.GetOtherVertex(vertex)))
                  {
                    double otherEdgeMinParam = edge2.Interval.Min;
                    double otherEdgeMaxParam = edge2.Interval.Max;

                    double dSearchTol = pMatchCurveEdge2.Tolerance;
                    double lastEdgeToOtherEdgeDistance;

                    pMatchCurveEdge2.Curve.CurveMaxDistanceBetween(pMatchCurveEdge2.Interval,
                      edge2.Curve, otherEdgeMinParam,
                      otherEdgeMaxParam, 10, dSearchTol, out lastEdgeToOtherEdgeDistance);

                    if (lastEdgeToOtherEdgeDistance >= dSearchTol / 1000.0 &&
                        lastEdgeToOtherEdgeDistance <= dSearchTol)
                    {

                      bool bKeep;
                      double dMaxDistance;
                      SelectTopologyToKeep(pMatchCurveEdge2, edge2,
                        dDistBetween * 2.0, out dMaxDistance, out bKeep);
                      if (!bKeep)
                        iKeepCount2++;
                    }
                  }
                }
              }
              else if (!edge2.IsWire())
                iKeepCount2++;
            }

            // A tie in kept edges keeps vertex 1.
            if (iKeepCount2 > iKeepCount1)
            {
              rbKeepElement1 = false;
            }
          }
          else
          {
            if (aEdges2.Size > aEdges1.Size)
            {
              rbKeepElement1 = false;
            }
          }
        }
        finally
        {
          // The edge arrays are disposed even if a query throws.
          aEdges1.Dispose();
          aEdges2.Dispose();
        }

        return;
      }

      // A null first element gets here from the failed vertex cast and skips the edge branch,
      // returning the defaults.
      IwEdge pElement1 = (IwEdge)cpTopologyElement1;

      if (pElement1 != null)
      {
        IwEdge pElement2 = (IwEdge)cpTopologyElement2;
        IwAssert.NotNull(pElement2);

        IwTArray<IwFace> awpFace0List = new IwTArray<IwFace>();
        IwTArray<IwFace> awpFace1List = new IwTArray<IwFace>();
        IwTArray<IwCurve> apPCurves = new IwTArray<IwCurve>();

        try
        {
          pElement1.GetFaces(awpFace0List);
          pElement2.GetFaces(awpFace1List);

          // Curves are measured only when the gap exceeds a third of the summed edge tolerances;
          // tolerances 0.003 and 0.006 give a threshold of 0.003.
          if (dDistBetween > (pElement1.Tolerance + pElement2.Tolerance) / 3.0)
          {
            // see how far away we got.
            // the threshold might be too high but still below the point where we find an equally
            // far point on the other pcurve
            double lastEdgeToOtherCurvePcurveDistance = 0.0;
            double lastOtherCurveToEdgePcurveDistance = 0.0;

            // Edge 1's curve is dropped on each face of edge 2 and the largest distance over those
            // faces is kept; a missing 3D curve ends the loop early.
            for (int fi = 0; fi < awpFace1List.Size; fi++)
            {
              IwFace pFace0 = awpFace1List[fi];
              IwSurface surf = pFace0.Surface;
              IwCurve curve3D = pElement1.Curve;

              if (curve3D == null)
              {
                break;
              }

              IwStatus status;
              double distance;

              // On failure the search tolerance is widened tenfold and then a hundredfold; if
              // every attempt fails, the distance becomes a large sentinel that marks the measure
              // as failed.
              status = (IwStatus)surf.DropCurve(pFace0.UVDomain, curve3D, pElement1.Interval, dDistBetween,
                out distance, out double tmin, apPCurves);
              if (status != IwStatus.IW_SS_OK)
              {
                status = (IwStatus)surf.DropCurve(pFace0.UVDomain, curve3D, pElement1.Interval,
                  dDistBetween * 10, out distance, out tmin, apPCurves);
                if (status != IwStatus.IW_SS_OK)
                {
                  status = (IwStatus)surf.DropCurve(pFace0.UVDomain, curve3D, pElement1.Interval,
                    dDistBetween * 100, out distance, out tmin, apPCurves);
                  if (status != IwStatus.IW_SS_OK)
                  {
                    IwAssert.Message("Failed to find max distance for pcurves.");
                    distance = 1.7976931348623158e+307;
                  }
                }
              }
              if (distance > lastEdgeToOtherCurvePcurveDistance)
                lastEdgeToOtherCurvePcurveDistance = distance;
            }

            // Same measure the other way round: edge 2's curve dropped on each face of edge 1.
            for (int fi = 0; fi < awpFace0List.Size; fi++)
            {
              IwFace pFace0 = awpFace0List[fi];
              IwSurface surf = pFace0.Surface;
              IwCurve curve3D2 = pElement2.Curve;

              if (curve3D2 == null)
              {
                break;
              }
              IwStatus status2;
              status2 = (IwStatus)surf.DropCurve(pFace0.UVDomain, curve3D2, pElement2.Interval, dDistBetween,
                out double distance2, out double tmin2, apPCurves);
              if (status2 != IwStatus.IW_SS_OK)
              {
                status2 = (IwStatus)surf.DropCurve(pFace0.UVDomain, curve3D2, pElement2.Interval,
                  dDistBetween * 10, out distance2, out tmin2, apPCurves);
                if (status2 != IwStatus.IW_SS_OK)
                {
                  status2 = (IwStatus)surf.DropCurve(pFace0.UVDomain, curve3D2, pElement2.Interval,
                    dDistBetween * 100, out distance2, out tmin2, apPCurves);
                  if (status2 != IwStatus.IW_SS_OK)
                  {
                    IwAssert.Message("Failed to find max distance for pcurves.");
                    distance2 = 1.7976931348623158e+307;
                  }
                }
              }
              if (distance2 > lastOtherCurveToEdgePcurveDistance)
                lastOtherCurveToEdgePcurveDistance = distance2;
            }

            // Edge 2 wins when its curve lies closer to edge 1's faces than the reverse and its
            // measure did not fail; its distance becomes the tolerance.
            if ((lastOtherCurveToEdgePcurveDistance < lastEdgeToOtherCurvePcurveDistance) &&
                (lastOtherCurveToEdgePcurveDistance != 1.7976931348623158e+307))
            {
              rdMaxDistance = lastOtherCurveToEdgePcurveDistance;
              rbKeepElement1 = false;
              return;
            }
            // Otherwise edge 1 is kept with its own distance, unless that measure failed, in which
            // case the topological tie-breaks below decide.
            if (lastEdgeToOtherCurvePcurveDistance != 1.7976931348623158e+307)
            {
              rdMaxDistance = lastEdgeToOtherCurvePcurveDistance;
              return;
            }
          }

          // The edge bounding more faces wins.
          if (awpFace1List.Size > awpFace0List.Size)
          {
            rbKeepElement1 = false;
            return;
          }
          if (awpFace0List.Size > awpFace1List.Size)
          {
            return;
          }

          // With equal face counts, the curve with more knots wins and a tie keeps the first edge.
          IwCurve edgeCurve = pElement1.Curve;
          IwCurve otherEdgeCurve = pElement2.Curve;

          IwTArray<double> edgeCurveKnots = new IwTArray<double>();
          IwTArray<double> otherEdgeCurveKnots = new IwTArray<double>();
          try
          {
            edgeCurve.GetKnots(edgeCurveKnots);
            otherEdgeCurve.GetKnots(otherEdgeCurveKnots);
            if (otherEdgeCurveKnots.Size > edgeCurveKnots.Size)
            {
              rbKeepElement1 = false;
            }
          }
          finally
          {
            edgeCurveKnots.Dispose();
            otherEdgeCurveKnots.Dispose();
          }
        }
        finally
        {
          awpFace0List.Dispose();
          awpFace1List.Dispose();
          // The face lists and the pcurve array that the drop calls fill are disposed on every
          // exit from the edge branch.
          apPCurves.Dispose();
        }

        return;
      }
    }
  }


}
