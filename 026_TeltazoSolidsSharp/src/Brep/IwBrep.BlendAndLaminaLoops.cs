/*
 * Extends the boundary representation with operations on open (lamina) edges, with face-by-face
 * intersection, and with building a body from loose curves. BlendClosestEdges pairs each selected
 * lamina edge with the best-scoring unselected lamina edge and fills the gap with a blend face. It
 * then sews the body, and for selected edges that are still open it adds point blends and sews
 * again. BuildBrepFromCurves derives its tolerance from the curves' extent, drops curves shorter
 * than that tolerance, and makes either one planar face or a set of wire edges. FindLaminaLoops
 * and FindLaminaEdgeLoop group lamina edges that touch through shared vertices, using one visited
 * set across all searches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
namespace Teltazo.SolidsSharp.Brep
{
public partial class IwBrep : IwTopology, System.Runtime.Serialization.ISerializable, IIdentifiableContainer, IDisposable
{
  /// <summary>
  /// Bridges each edge in rEdges to its closest free lamina edge, adds the blend faces, and sews
  /// the body; a blend type of zero leaves the body untouched. Each edge and neighbour used in a
  /// blend goes into edgeSet, so neither is paired again.
  /// </summary>
  public void BlendClosestEdges(IwTArray<IwEdge> rEdges, IwEdgeEdgeBlend crEEBlend) {
    if (crEEBlend.m_lBlendType == 0) {
      return;
    }
    // Candidates come only from the body's lamina edges, gathered once before any blends are
    // added.
    IwTArray<IwEdge> laminaEdges = new IwTArray<IwEdge>();
    GetLaminaEdges(laminaEdges);
    IwBrep rpBrep = this;
    double dSewTol = rpBrep.Tolerance;
    HashSet<IwEdge> edgeSet = new HashSet<IwEdge>();
    // 1. Compute closest neighbour edge for selected edges
    for (int iEdge = 0; iEdge < rEdges.Size; ++iEdge) {
      // Edges already consumed as a neighbour of an earlier selection are skipped here too.
      IwEdge edge = rEdges[iEdge];
      if (!edgeSet.Contains(edge)) {
        IwVector3d point;
        // The midpoint of the selected edge is the first probe for each candidate.
        Core.IwStatus stat = edge.PrimaryEdgeuse.NormalizedEvaluate(0.5, false, out point);
        IwVector3d evaluation = point;
        IwEdge closestNeighbour = null;
        // Starts the best score near the largest double, so the first candidate whose projection
        // succeeds always passes the first distance test.
        double dClosestCloseness = 1.7976931348623158e+307;
        for (int closestIndex = 0; closestIndex < laminaEdges.Size; ++closestIndex) {
          IwEdge pKnownEdge = laminaEdges[closestIndex];
          if (!edgeSet.Contains(pKnownEdge)) {
            int pIndex;
            // Candidates that are themselves selected are excluded, so two selected edges are
            // never blended to each other.
            if (!rEdges.FindElement(pKnownEdge, out pIndex)) {
              double dU, dCloseness;
              bool bSuccess;
              pKnownEdge.ClosestPoint(evaluation, out bSuccess, out dU, out dCloseness);
              // Find distance to closest neighbour
              if (bSuccess && dCloseness < dClosestCloseness) {
                double dU2, dU3;
                IwVector3d pVector0, pVector1;
                IwVector3d pVector;
                stat = edge.PrimaryEdgeuse.NormalizedEvaluate(0, false, out pVector0);
                stat = edge.PrimaryEdgeuse.NormalizedEvaluate(1, false, out pVector1);
                double dOtherMu0 = 0.0, dOtherMu1 = 0.0;
                double dMu0 = 0.0, dMu1 = 0.0;
                // Projects both ends of the selected edge onto the candidate; the distances land
                // in dOtherMu0 and dOtherMu1.
                pKnownEdge.ClosestPoint(pVector0, out bSuccess, out dMu0, out dOtherMu0);
                pKnownEdge.ClosestPoint(pVector1, out bSuccess, out dMu1, out dOtherMu1);
                // A second filter on the three distances from the selected edge to the candidate,
                // before projecting back the other way.
                if (dCloseness + dOtherMu0 + dOtherMu1 < dClosestCloseness) {
                  double dUU0 = 0.0, dUU1 = 0.0;
                  double dUU2 = 0.0;
                  stat = pKnownEdge.PrimaryEdgeuse.NormalizedEvaluate(0.5, false, out pVector);
                  stat = pKnownEdge.PrimaryEdgeuse.NormalizedEvaluate(0, false, out pVector0);
                  stat = pKnownEdge.PrimaryEdgeuse.NormalizedEvaluate(1, false, out pVector1);
                  // Mirrors the test: the candidate's midpoint and ends are projected onto the
                  // selected edge, giving three more distances.
                  edge.ClosestPoint(pVector, out bSuccess, out dU, out dUU0);
                  edge.ClosestPoint(pVector0, out bSuccess, out dU2, out dUU1);
                  edge.ClosestPoint(pVector1, out bSuccess, out dU3, out dUU2);
                  // The spread of the six distances becomes a penalty, so edges that stay evenly
                  // apart beat edges that touch at one end only.
                  double dMin = Math.Min(dCloseness, Math.Min(dOtherMu0, Math.Min(dOtherMu1, Math.Min(dUU0, Math.Min(dUU1, dUU2)))));
                  double dMax = Math.Max(dCloseness, Math.Max(dOtherMu0, Math.Max(dOtherMu1, Math.Max(dUU0, Math.Max(dUU1, dUU2)))));
                  // Example: distances 1,1,1,1,1,4 give 9 + 20×3 = 69, while six distances of 2
                  // give 12 + 0 = 12, so the evenly spaced candidate wins.
                  double dTotal = dCloseness + dOtherMu0 + dOtherMu1 + dUU0 + dUU1 + dUU2 + 20.0 * (dMax - dMin);
                  {
                    double dLength0 = pKnownEdge.Curve.ApproximateLength(pKnownEdge.Interval, 5);
                    double dLength1 = edge.Curve.ApproximateLength(edge.Interval, 5);
                    double dLengthDifference = (dLength0 - dLength1) / (dLength0 + dLength1);
                    double dLengthBias = 0000.0;
                    if (dTotal + dLengthBias < dClosestCloseness) {
                      closestNeighbour = pKnownEdge;
                      dClosestCloseness = dTotal + dLengthBias;
                    }
                  }
                }
              }
            }
          }
        }
        if (closestNeighbour != null) {
          IwExtent1d dInterval = closestNeighbour.Interval;
          // The neighbour is marked as soon as it is chosen, even if the blend below is later
          // skipped.
          closestNeighbour.Mark();
          IwEdgeuse pEdgeUse = edge.PrimaryEdgeuse;
          // Uses the edge use whose face use has SameOrientation, taking the mate otherwise, so
          // both blend inputs are given with a consistent face sense.
          if (pEdgeUse.Faceuse.Orientation != IwOrientationType.SameOrientation) {
            pEdgeUse = pEdgeUse.Mate;
          }

          IwEdgeuse pNeighbourEdgeUse = closestNeighbour.PrimaryEdgeuse;
          if (pNeighbourEdgeUse.Faceuse.Orientation != IwOrientationType.SameOrientation) {
            pNeighbourEdgeUse = pNeighbourEdgeUse.Mate;
          }
          stat = pEdgeUse.NormalizedEvaluate(0.5, false, out point);
          double dProjectedT, dMinimumDistance2;
          bool bProjectionSucceeded;
          // Re-projects the oriented edge use's midpoint to find where it lands along the
          // neighbour's parameter range.
          closestNeighbour.ClosestPoint(point, out bProjectionSucceeded, out dProjectedT, out dMinimumDistance2);
          dInterval = closestNeighbour.Interval;
          // The end tolerance is 1% of the neighbour's interval. Example: for [0,10] it is 0.1, so
          // a projection at 9.95 counts as on the boundary and no blend is made.
          double dEndTolerance = dInterval.Length / 100.0;
          if (!dInterval.IsValueOnBoundary(dProjectedT, dEndTolerance)) {
            IwSurface pBlendSurface;
            // The neighbour's edge use is the first blend argument and the selected edge's the
            // second.
            CreateEdgeEdgeBlend(crEEBlend, pNeighbourEdgeUse, pEdgeUse, out pBlendSurface);
            IwFace pLaminaFace = edge.PrimaryEdgeuse.Face;
            IwFace pOtherLaminaFace = closestNeighbour.PrimaryEdgeuse.Face;
            if (pOtherLaminaFace != null) {
              // When only the selected edge's face has a tag attribute, a copy with its primary
              // ordinal lowered by 100000 is put on the neighbour's face.
              IwTagAttribute pLaminaTagAttribute = (IwTagAttribute)pLaminaFace.FindAttribute(106);
              IwTagAttribute pOtherLaminaTagAttribute = (IwTagAttribute)pOtherLaminaFace.FindAttribute(106);
              if (pLaminaTagAttribute != null && pOtherLaminaTagAttribute == null) {
                pOtherLaminaTagAttribute = new IwTagAttribute(pLaminaTagAttribute);
                pOtherLaminaTagAttribute.m_lPrimaryOrdinal -= 100000;
                pOtherLaminaFace.AddAttribute(pOtherLaminaTagAttribute);
              }
            }
            IwFace pBlendFace;
            // The blend face is made over the surface's full natural UV domain.
            rpBrep.CreateFaceFromSurface(pBlendSurface, pBlendSurface.NaturalUVDomain, out pBlendFace);
            // Both edges are recorded only after a blend face exists, so a pair skipped by the end
            // test can still be chosen later.
            edgeSet.Add(edge);
            edgeSet.Add(closestNeighbour);

            IwTArray<IwFace> laminaFaces = new IwTArray<IwFace>(32);
            // Splits the new blend face wherever it is not C1-continuous.
            rpBrep.SubdivideFaceAtDiscontinuities(pBlendFace, laminaFaces, IwContinuityType.MathContinuity1, null, null);


            // The blend face gets a copy of the selected edge's own tag with the primary ordinal
            // raised by 100000.
            IwTagAttribute pTagAttribute = (IwTagAttribute)edge.FindAttribute(106);
            if (pTagAttribute != null) {
              IwTagAttribute pNewTagAttribute = new IwTagAttribute(pTagAttribute);
              pNewTagAttribute.m_lPrimaryOrdinal += 100000;
              pBlendFace.AddAttribute(pNewTagAttribute);
              }

            }
          }
        }
      }
    // Sewing uses the body's tolerance, read before any blend faces were added.
    IwSew sew = new IwSew(new IwSewCallBack(), dSewTol, true, false);

    sew.m_bFastEdgeCompare = true;
    sew.m_bSplitEdgesWithVertices = false;
    sew.m_bDoRegionNesting = true;
    ParallelOptions poptions = new ParallelOptions();
    poptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
    int iNumNonManifoldEdges, iNumNonManifoldVertices;
    double dMaxSurfaceDistance, dAverageSurfaceDistance;
    // The first sew joins every blend face added above to the lamina edges it spans.
    sew.DoSewing(rpBrep, poptions, null, null, out iNumNonManifoldEdges, out iNumNonManifoldVertices, out dMaxSurfaceDistance, out dAverageSurfaceDistance, false);
    IwTArray<IwEdge> newLaminaEdges = new IwTArray<IwEdge>();
    // Selected edges that stay lamina after sewing get a second pass with point blends.
    foreach (IwEdge laminaEdge in rEdges) {
      if (laminaEdge.IsLamina()) {
        newLaminaEdges.Add(laminaEdge);
      }
    }

    if (newLaminaEdges.Size > 0) {
      IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
      foreach (IwEdge lam in newLaminaEdges) {
        // Looks at the edges meeting at the open edge's start vertex; each non-manifold one that
        // is a different edge gives a point to blend toward.
        lam.StartVertex.GetEdges(edges);
        foreach (IwEdge laminaEdge in edges) {
          if (!laminaEdge.IsManifold() && laminaEdge != lam) {
            IwVertex otherVertex = laminaEdge.GetOtherVertex(lam.StartVertex);
            IwSurface pBlendSurface;
            // The blend runs from the open edge use to the far vertex of that non-manifold edge; a
            // null surface adds no face.
            CreateEdgePointBlend(1, 1.0, lam.PrimaryEdgeuse, otherVertex.Point, out pBlendSurface);
            if (pBlendSurface != null) {
              IwFace pBlendFace;
              rpBrep.CreateFaceFromSurface(pBlendSurface, pBlendSurface.NaturalUVDomain, out pBlendFace);
            }
          }
        }
      }
      // The second sew runs only when point blends may have been added.
      sew.DoSewing(rpBrep, poptions, null, null, out iNumNonManifoldEdges, out iNumNonManifoldVertices, out dMaxSurfaceDistance, out dAverageSurfaceDistance, false);
      }
    
  }
  /// <summary>
  /// Intersects every face of this body with every face of cpOtherBrep, so the cost grows with the
  /// product of the two face counts. Output arrays are cleared first, and pOpt3DPoints is filled
  /// only when it is non-null.
  /// </summary>
  public void BrepIntersect(IwBrep cpOtherBrep, double d3DApproximationTolerance, double dAngleToleranceDeg, IwTArray<IwCurve> r3DCurves, IwTArray<IwVector3d> pOpt3DPoints) {
    r3DCurves.ReSet();
    if (pOpt3DPoints != null)
      pOpt3DPoints.ReSet();
    IwTArray<IwFace> firstBrepFaceList = new IwTArray<IwFace>();
    IwTArray<IwFace> secondIwFaceList = new IwTArray<IwFace>();
    IwTArray<IwCurve> partial3DIwCurveList = new IwTArray<IwCurve>();
    IwTArray<IwVector3d> partial3DPointList = new IwTArray<IwVector3d>();
    GetFaces(firstBrepFaceList);
    cpOtherBrep.GetFaces(secondIwFaceList);
    for (int i1 = 0; i1 < firstBrepFaceList.Size; ++i1) {
      IwFace firstFace = firstBrepFaceList[i1];
      for (int i2 = 0; i2 < secondIwFaceList.Size; ++i2) {
        IwFace secondFace = secondIwFaceList[i2];
        Core.IwAssert.NotNull(firstFace);
        Core.IwAssert.NotNull(secondFace);
        firstFace.FaceIntersect(secondFace, d3DApproximationTolerance, dAngleToleranceDeg, partial3DIwCurveList, null, null, partial3DPointList, null, null);
        // Each face pair's curves are appended to the results in loop order.
        int added = r3DCurves.Append(partial3DIwCurveList);
        if (pOpt3DPoints != null) {
          int added2 = pOpt3DPoints.Append(partial3DPointList);
          }
        }
      }
    }

  /// <summary>
  /// Builds a new body from crCurves: one planar face when buildPlanarFace is set and a face can be
  /// made, and wire edges otherwise. pOrigin and pZAxis default to the world origin and the Z axis
  /// unless bComputeOriginAxis replaces them.
  /// </summary>
  public static void BuildBrepFromCurves(IwTArray<IwCurve> crCurves, bool buildPlanarFace, out IwBrep rpBrep, bool bComputeOriginAxis, out IwVector3d pOrigin, out IwVector3d pZAxis, bool flipSurface = false) {
    pOrigin = new IwVector3d(0, 0, 0);
    bool bIsPlanar = false; /* Set this to true if we already have a unique axis */
    pZAxis = new IwVector3d(0, 0, 1);
    rpBrep = null;
    IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
    IwTArray<IwCurve> curves2 = new IwTArray<IwCurve>();
    IwExtent3d extent = new IwExtent3d();
    extent.Init();
    foreach (IwCurve cp3DCurve in crCurves) {
      IwExtent3d bbox;
      bbox = new IwExtent3d();
      // The combined extent of all input curves sets the body's tolerance below.
      cp3DCurve.CalculateBoundingBox(cp3DCurve.NaturalInterval, ref bbox);
      extent.Union(bbox, ref extent);
      // Each input curve is split at G1 breaks, and the pieces replace it in the working list.
      cp3DCurve.CreateByBreakingAtContinuity(Core.IwContinuityType.GeometricContinuity1, curves2);
      int added = curves.Append(curves2);
      }
    rpBrep = new IwBrep();
    // The tolerance is 1e-5 of the extent's diagonal. Example: a diagonal of 100 gives 0.001.
    double dDiagonalLength = extent.DiagonalVector.Length() * 1e-6 * 10.0;
    rpBrep.SetTolerance(dDiagonalLength);
    /* Filter the curves to remove those that are too small */
    IwTArray<IwCurve> filteredCurves = new IwTArray<IwCurve>();
    for (int i = 0; i < curves.Size; ++i) {
      IwCurve currentCurve = curves[i];
      double length3D = currentCurve.ApproximateLength(currentCurve.NaturalInterval, 10);
      // Pieces shorter than the tolerance are disposed of and not used further.
      if (length3D < dDiagonalLength) {
        currentCurve.Dispose();
        }
      else {
        filteredCurves.Add(currentCurve);
        }
      }
    curves.ReSet();
    int added4 = curves.Append(filteredCurves);
    /* Compute an axis for the planar face */
    if (bComputeOriginAxis) {
      IwSurface pSurface;
      IwTArray<int> planeIndices = new IwTArray<int>();
      IwTArray<IwCurve> planeCurves = new IwTArray<IwCurve>();
      IwTArray<IwOrientationType> planeOrientations = new IwTArray<IwOrientationType>();
      try {
        // Tries to fit a plane through the filtered curves with a fixed 0.001 tolerance; any
        // exception leaves the default origin and axis.
        int planeResult = IwSurface.CreatePlaneWith3DCurves(curves, 0.001, out pSurface, planeIndices, planeCurves, planeOrientations);
        IwBSPlane plane = pSurface as IwBSPlane;
        if (plane != null) {                                 // plane:
          IwAxis2Placement canonical;
          canonical = new IwAxis2Placement();
          plane.GetCanonical(ref canonical);
          IwVector3d pUVector;
          pUVector = new IwVector3d();
          IwVector3d pVVector;
          pVVector = new IwVector3d();
          IwVector3d placementOrigin;
          placementOrigin = new IwVector3d();
          canonical.GetCanonical(out placementOrigin, out pUVector, out pVVector);
          pOrigin = placementOrigin;
          bIsPlanar = true;
          // The normal is the product of the placement's U and V vectors, unitized.
          pZAxis = pUVector * pVVector;
          pZAxis.Unitize();
          }
        }
      catch {
      }
      }
    IwFace planarFace = null;
    if (buildPlanarFace) {
      rpBrep.EditingEnabled = true;
      // Editing is enabled first; the face goes into the infinite region using the body's
      // tolerance, with flipSurface passed through.
      Core.IwStatus faceStatus = rpBrep.CreatePlanarFaceWith3DCurves(rpBrep.InfiniteRegion, curves, rpBrep.Tolerance, out planarFace, flipSurface);
      }
    // Runs when no planar face was requested as well as when the attempt gave no face.
    if (planarFace == null) {
      // In this case the curve did not reconstruct a planar surface, so can't build a face
      // Don't fail, because the wire edges may be useable
      for (int i1 = 0; i1 < curves.Size; ++i1) {
        IwCurve curve = curves[i1];
        IwEdge pEdge;
        rpBrep.CreateWireEdgeFromCurve(curve, curve.NaturalInterval, out pEdge);
        }
      }
    IwExtent3d rBrepBBox;
    rBrepBBox = new IwExtent3d();
    // bounding box from BREP - Boundary plus faces:
    rpBrep.CalculateBoundingBox(ref rBrepBBox);
    IwVector3d diagonalVector = rBrepBBox.DiagonalVector;
    double maxDimension = Math.Max(rBrepBBox.Max.MaxDimension, rBrepBBox.Min.MaxDimension);
    // With no fitted plane, the axis becomes the world axis along which the body's box is
    // thinnest. Example: a diagonal of (5,2,8) gives the Y axis; an X tied with Y falls through to
    // the Y/Z test.
    if (bComputeOriginAxis && !bIsPlanar) {
      if (diagonalVector.x < diagonalVector.y && diagonalVector.x < diagonalVector.z) {
        pZAxis.Set(1.0, 0.0, 0.0);
        }
      else if (diagonalVector.y < diagonalVector.z) {
        pZAxis.Set(0.0, 1.0, 0.0);
        }
      else {
        pZAxis.Set(0.0, 0.0, 1.0);
        }
      }
    // Runs on every path, after faces or wire edges exist.
    rpBrep.FixAllFaceDiscontinuties();
    }

  /// <summary>
  /// Same as the full overload with face extents included.
  /// </summary>
  public void CalculateBoundingBox(ref IwExtent3d rBrepBBox) {
    CalculateBoundingBox(ref rBrepBBox, false);
    }
  /// <summary>
  /// Builds the box in three stages: all vertex points, then edge curve boxes, then face boxes
  /// unless bSkipFaces is set.
  /// </summary>
  public void CalculateBoundingBox(ref IwExtent3d rBrepBBox, bool bSkipFaces) {
    IwExtent3d oOverallBBox = new IwExtent3d();
    oOverallBBox.Init();

    IwTArray<IwVertex> rVertices = new IwTArray<IwVertex>();
    GetVertices(rVertices);
    for (int i = 0; i < rVertices.Size; ++i) {
      IwVertex pVertex = rVertices[i];
      IwExtent3d vertexBbox = new IwExtent3d(pVertex.Point);
      oOverallBBox.Union(vertexBbox, ref oOverallBBox);
      }
    /* Decide the crossover for long and short edges in case they are curled up, 'worms' etc. */
    double dLongEdgeSize = oOverallBBox.DiagonalVector.Length();
          /* Now compute the bounding box of every edge */
    IwTArray<IwEdge> rEdges = new IwTArray<IwEdge>();
    GetEdges(rEdges);
    for (int i = 0; i < rEdges.Size; ++i) {
      IwEdge edge = rEdges[i];
      IwExtent3d edgeExtent = new IwExtent3d();
      edge.Curve.CalculateBoundingBox(edge.Interval, ref edgeExtent);
      double edgeLength = edgeExtent.DiagonalVector.Length();
      // Example: with a vertex diagonal of 2, an edge box whose diagonal is 250 is ignored and one
      // of 150 is included.
      if (dLongEdgeSize <= 1e-12 || edgeLength < dLongEdgeSize * 100) {
        oOverallBBox.Union(edgeExtent, ref oOverallBBox);
        }
      }
    if (!bSkipFaces) {
      IwTArray<IwFace> rFaces = new IwTArray<IwFace>();
      GetFaces(rFaces);
      for (int i = 0; i < rFaces.Size; ++i) {
        IwFace face = rFaces[i];
        IwExtent3d faceExtent;
        faceExtent = new IwExtent3d();
        face.CalculateBoundingBox(ref faceExtent);
        oOverallBBox.Union(faceExtent, ref oOverallBBox);
        }
      }
    // rBrepBBox is replaced, never merged with its incoming value.
    rBrepBBox = oOverallBBox;
    }
  /// <summary>
  /// True only when the deleted-curve list exists and contains pCurve; a null list means nothing
  /// counts as deleted.
  /// </summary>
  public bool CheckDeletedCurve(IwCurve pCurve) {
    if (m_pDeletedCurves != null) {
      int pIndex;
      if (m_pDeletedCurves.FindElement(pCurve, out pIndex)) {
        return true;
        }
      }
    return false;
    }

  public HashSet<IwEdge> GetConnectedLaminaEdges(IwEdge startLamina) {
    return null;
    }
  /// <summary>
  /// Find all edges that are lamina in a loop starting from edge.
  /// </summary>
  /// <param name="edge">A lamina edge</param>
  /// <param name="edgeHash">The edges already visited; the found edges are added to it</param>
  /// <returns>The lamina edges connected to edge</returns>
  public IwTArray<IwEdge> FindLaminaEdgeLoop(IwEdge edge, HashSet<IwEdge> edgeHash) {
    // Depth-first search on an explicit stack. An edge enters edgeHash when it is pushed, so each
    // edge is pushed at most once, and the start edge is added even if it was already there.
    // Because the search crosses both end vertices, the result is every lamina edge reachable
    // through shared vertices, in visit order, not an ordered loop.
    IwTArray<IwEdge> results = new IwTArray<IwEdge>();
    IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
    IwTArray<IwEdge> stack = new IwTArray<IwEdge>();
    bool added = edgeHash.Add(edge);
    stack.Add(edge);
    while (stack.Size > 0) {
      IwEdge top = stack.PopLastElement();
      results.Add(top);
      // Rotate from the Start vertex
      top.StartVertex.GetEdges(edges);
      foreach (IwEdge otherEdge in edges) {
        if (otherEdge.IsLamina()) {
          if (!edgeHash.Contains(otherEdge)) {
            stack.Add(otherEdge);
            bool tmp = edgeHash.Add(otherEdge);
            }
          }
        }
      // Rotate from the End vertex
      top.EndVertex.GetEdges(edges);
      foreach (IwEdge otherEdge in edges) {
        if (otherEdge.IsLamina()) {
          if (!edgeHash.Contains(otherEdge)) {
            stack.Add(otherEdge);
            bool tmp = edgeHash.Add(otherEdge);
            }
          }
        }
      }
    return results;
    }
  /// <summary>
  /// Get all vertices for a set of given edges.
  /// </summary>
  /// <param name="edges">A Tarray of IwEdge</param>
  /// <returns>A Tarray of IwVertex</returns>
  public IwTArray<IwVertex> GetVerticesOfEdges(IwTArray<IwEdge> edges) {
    // Vertices are collected through the hash array's AddUnique, for both ends of each edge, in
    // edge order.
    IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
    IwHashArray<IwVertex> vertexHash = new IwHashArray<IwVertex>(vertices, 20);
    foreach (IwEdge edge in edges) {
      bool tmp = vertexHash.AddUnique(edge.StartVertex);
      tmp = vertexHash.AddUnique(edge.EndVertex);
      }
    return vertices;
    }
  /// <summary>
  /// Creates a 3d line curve and wire edge between two vertices.
  /// </summary>
  /// <param name="vert1">The start vertex</param>
  /// <param name="vert2">The end vertex</param>
  /// <returns>The new wire edge</returns>
  public IwEdge MakeWireLineBetween(IwVertex vert1, IwVertex vert2) {
    IwBSplineCurve lineSegment;
    // Builds a straight B-spline between the two vertex points; the wire edge is then placed in
    // the infinite region, oriented from vert1 to vert2.
    IwBSplineCurve.CreateLineSegment(3, vert1.Point, vert2.Point, out lineSegment);
    IwEdge pEdge;
    MakeWireEdge(InfiniteRegion, vert1, vert2, lineSegment, lineSegment.NaturalInterval, IwOrientationType.SameOrientation, out pEdge);
    return pEdge;
    }
  /// <summary>
  ///   Returns the groups of connected lamina edges
  /// </summary>
  /// <returns>One array of edges per group</returns>
  public IwTArray<IwTArray<IwEdge>> FindLaminaLoops() {
    // Each lamina edge not yet visited seeds one search. The shared edgeHash keeps edges from
    // appearing in two groups, so there is one group per connected set of lamina edges.
    IwTArray<IwTArray<IwEdge>> loops = new IwTArray<IwTArray<IwEdge>>();
    IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
    GetLaminaEdges(edges);
    HashSet<IwEdge> edgeHash = new HashSet<IwEdge>();
    foreach (IwEdge edge in edges) {
      if (!edgeHash.Contains(edge)) {
        IwTArray<IwEdge> foundLoop = FindLaminaEdgeLoop(edge, edgeHash);
        IwTArray<IwVertex> tempVertices = GetVerticesOfEdges(foundLoop);
        loops.Add(foundLoop);
        }
      }
    return loops;
    }
  }
}
