/*
 * Finds intersection points, and overlapping stretches, between spans of two curve caches, or
 * between a curve and other parts of itself. It can work in 3D or on both curves after a parallel
 * projection along m_cpOptVectors[0]. Init writes the two trees, the parameter intervals and the
 * projection flag into a per-thread instance, so it must run before LocalSolve on that thread.
 * LocalSolve handles one pair of tree nodes at a time. It rejects pairs early, clips the span
 * ranges to the intervals, then tries end-to-end matches, coincidence checks, end point
 * projections and finally local intersection searches from seeded start parameters, passing
 * candidates through CheckSolution and seeding extra starts with FindNeighborStart.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
  /// <summary>
  /// A single instance per thread: Init writes the settings and LocalSolve reads them, so threads
  /// never share these fields.
  /// </summary>
  public class IwCCIGlobalSolverRef : IwGlobalSolverRef
  {
    /// <summary>
    /// ThreadStatic gives each thread its own slot, which starts null and is filled lazily by the
    /// Instance getter.
    /// </summary>
    [ThreadStatic]
    static IwCCIGlobalSolverRef s_pInstance;

    /// <summary>
    /// Seed parameter pairs for the local intersection search: index k of this array and of
    /// m_adStartParams2 form one seed. LocalSolve fills one or five entries, and FindNeighborStart
    /// results are appended after them, within the fixed capacity of 10.
    /// </summary>
    double[] m_adStartParams1 = new double[10];
    double[] m_adStartParams2 = new double[10];
    /// <summary>
    /// Allowed parameter intervals for each curve: spans wholly outside are skipped, and spans
    /// crossing a boundary are clipped to it, with that end then treated as discontinuous.
    /// </summary>
    IwExtent1d m_sInterval1;
    IwExtent1d m_sInterval2;
    /// <summary>
    /// True when both trees are the same reference, which turns on the rejection of a span against
    /// itself and of matches at the join of neighbouring spans.
    /// </summary>
    bool m_bSameCurve;
    /// <summary>
    /// When true, both curves are wrapped in a parallel projection along m_cpOptVectors[0], and
    /// pseudo-box rejection replaces the chord distance test.
    /// </summary>
    bool m_bDoProjection;
    double[] m_adScratch1 = new double[4];
    double[] m_adScratch2 = new double[4];
    /// <summary>
    /// Raw, unprojected curves of the current span pair, overwritten on every LocalSolve call; the
    /// end point projections use these rather than the projected curves.
    /// </summary>
    IwCurve m_pCurve1;
    IwCurve m_pCurve2;
    double[] m_adScratch3 = new double[4];

    /// <summary>
    /// Dont allow anyone to create one of these.  Its a singleton
    /// </summary>
    private IwCCIGlobalSolverRef()
    { }

    /// <summary>
    /// Sets up the instance for a two-variable search over two trees. Same-curve mode is chosen
    /// only when both tree arguments compare equal with ==, so two different trees built over one
    /// curve are not detected.
    /// </summary>
    public static void Init(IwTreeRef<Int32> pCurve1Tree, IwTreeRef<Int32> pCurve2Tree, IwExtent1d crInterval1, IwExtent1d crInterval2, bool bDoProjection)
    {
      // Reading Instance first makes sure this thread's instance exists, so the following writes
      // through s_pInstance never see null.
      Instance.m_lNumTrees = 2;
      s_pInstance.m_apTrees[0] = pCurve1Tree;
      s_pInstance.m_apTrees[1] = pCurve2Tree;
      s_pInstance.m_lNumVariables = 2;
      s_pInstance.m_sInterval1 = crInterval1;
      s_pInstance.m_sInterval2 = crInterval2;
      s_pInstance.m_bDoProjection = bDoProjection;
      s_pInstance.m_bSameCurve = false;
      if (pCurve1Tree == pCurve2Tree)
      {
        s_pInstance.m_bSameCurve = true;
      }
    }
    /// <summary>
    /// Creates the instance on first use on each thread; after that it returns the same object, so
    /// settings from an earlier Init stay in place until Init runs again.
    /// </summary>
    public static IwCCIGlobalSolverRef Instance
    {
      get
      {
        if (s_pInstance == null)
        {
          s_pInstance = new IwCCIGlobalSolverRef();
        }
        return s_pInstance;
      }
    }

    /// <summary>
    /// Tests one pair of nodes, tree0Node from the first tree and tree1Node from the second;
    /// tree2Node is not read. rbNeedsMoreSubdivision is only ever set to false here. Results go
    /// into m_pSolutions: through AddSortedSolution for point and range solutions, or as one
    /// running summary record in IntersectionTest mode. Each early return means the pair yields
    /// nothing more.
    /// </summary>
    public override void LocalSolve(Int32 tree0Node, Int32 tree1Node, Int32 tree2Node, out bool rbNeedsMoreSubdivision)
    {
      rbNeedsMoreSubdivision = false;
      // Each node leads to its owning curve cache, then to the span index stored as node data,
      // then to the span itself.
      IwTreeNodeRef<Int32> pNode1 = this.m_apTrees[0].GetTreeNode(tree0Node);
      IwCurveCacheRef pCache1 = (IwCurveCacheRef)pNode1.m_pTree.OwningTree;
      Int32 lSpan1 = pCache1.Tree.GetNodeData(tree0Node);
      IwSpanRef pSpan1 = pCache1.GetSpanRef(lSpan1);
      IwTreeNodeRef<Int32> pNode2 = this.m_apTrees[1].GetTreeNode(tree1Node);
      IwCurveCacheRef pCache2 = (IwCurveCacheRef)pNode2.m_pTree.OwningTree;
      Int32 lSpan2 = pCache2.Tree.GetNodeData(tree1Node);
      IwSpanRef pSpan2 = pCache2.GetSpanRef(lSpan2);
      IwAssert.IsTrue(pNode1.m_eAuxDataType == IwAuxDataType.BezierCurve || pNode1.m_eAuxDataType == IwAuxDataType.AnalyticCurve);
      IwAssert.IsTrue(pNode2.m_eAuxDataType == IwAuxDataType.BezierCurve || pNode2.m_eAuxDataType == IwAuxDataType.AnalyticCurve);
      bool bHaveClosest = false;
      double dClosest1 = 0.0;
      double dClosest2 = 0.0;
      IwVector3d sStart1 = new IwVector3d();
      IwVector3d sEnd1 = new IwVector3d();
      IwVector3d sStart2 = new IwVector3d();
      IwVector3d sEnd2 = new IwVector3d();
      IwExtent1d sRange1 = new IwExtent1d();
      IwExtent1d sRange2 = new IwExtent1d();
      // True while the cached span end points can stand in for evaluated chord ends; it is cleared
      // below as soon as either range is clipped.
      bool bUseSpanEnds = false;
      if (this.m_bDoProjection)
      {
        // Projection path: span 1's pseudo box is grown by the 3D tolerance and tested against
        // span 2's box along the projection direction; if they are disjoint, the spans cannot meet
        // in the projected view.
        IwPseudoBox sPseudoBox = pCache1.GetSpanPseudoBox(lSpan1);
        sPseudoBox.ExpandAbsolute(m_d3dTolerance);
        if (sPseudoBox.AreDisjoint(pCache2.GetSpanPseudoBox(lSpan2), m_cpOptVectors[0]))
        {
          return;
        }
      }
      else
      {
        bUseSpanEnds = true;
        // Fetches the cached end points and parameter ranges of both spans, which are reused below
        // as chord ends while bUseSpanEnds stays true.
        pSpan1.GetEnds(pCache1, ref sStart1, ref sEnd1, ref sRange1);
        pSpan2.GetEnds(pCache2, ref sStart2, ref sEnd2, ref sRange2);
        // The search distance is the sum of the square roots of each span's m_dChordHeightSq plus the 3D
        // tolerance. It is widened by 1.5 before calling SegmentSegmentClosestPoint, so a chord
        // pair that is a little farther apart than the curve bounds allow is not rejected.
        double dSearchDist = Math.Sqrt(pSpan1.m_dChordHeightSq) + Math.Sqrt(pSpan2.m_dChordHeightSq) + m_d3dTolerance;
        // For example, chord heights squared of 0.04 and 0.01 give 0.2 + 0.1 + tolerance, and 1.5
        // times that is passed as the search limit.
        Int32 lNumClosest;
        double[] adParams1 = new double[2];
        double[] adParams2 = new double[2];
        double[] adDistances = new double[2];
        IwGeometryUtilities.SegmentSegmentClosestPoint(sStart1, sEnd1, sStart2, sEnd2, dSearchDist * 1.5, out lNumClosest, adParams1, adParams2, adDistances);
        // No closest pair within the limit means the chords, and so the spans inside their
        // chord-height bounds, are too far apart.
        if (lNumClosest == 0)
        {
          return;
        }
        bHaveClosest = true;
      }
      // 0 for unrelated spans, 1 when span 2 directly follows span 1, and 2 when span 1 directly
      // follows span 2. CheckSolution uses it to drop hits at the shared join.
      Int32 lEndCase = 0;
      if (this.m_bSameCurve)
      { // if we are doing CCI of a curve with other parts of itself, we need to be extra careful to not return solutions that are just topological
        // A span is never intersected with itself in same-curve mode.
        if (pSpan1.m_lIndex == pSpan2.m_lIndex)
        {
          return;
        }
        else if (pSpan1.m_lIndex == pSpan2.m_lIndex - 1)
        {
          lEndCase = 1;
          // For neighbouring spans, when the continuity at the join is above PositionAndDirection
          // and the m_dTurningAngleDeg values sum below 360, the two spans can only meet at the join, so there is
          // nothing to find.
          if (pSpan1.m_eEndContinuity > IwContinuityType.PositionAndDirection && pSpan1.m_dTurningAngleDeg + pSpan2.m_dTurningAngleDeg < 360.0)
          {
            return; //the ends at this parameter can't touch themselves
          }
        }
        else if (pSpan1.m_lIndex == pSpan2.m_lIndex + 1)
        {
          lEndCase = 2;
          // Mirror of the test above for the case where span 1 follows span 2, so it reads span
          // 1's start continuity instead of its end continuity.
          if (pSpan1.m_eStartContinuity > IwContinuityType.PositionAndDirection && pSpan1.m_dTurningAngleDeg + pSpan2.m_dTurningAngleDeg < 360.0)
          {
            return; //the ends at this parameter can't touch themselves
          }
        }
      }
      // On the projection path the ends were not fetched, so the ranges come from the span
      // intervals instead.
      if (!bUseSpanEnds)
      {
        sRange1 = pSpan1.Interval;
        sRange2 = pSpan2.Interval;
      }
      // IntersectionTest mode only records that the curves touch. A single record in
      // m_pSolutions[0] accumulates the union of the overlap boxes in m_vStart[0..5], a count of
      // contributing node pairs in m_vStart[6], and the union of both parameter ranges in
      // m_vEnd[0..3]. For example, after three pairs m_vStart[6] is 3.
      if (this.m_eSolverOperation == IwSolverOperationType.IntersectionTest)
      {
        IwExtent3d sBox1 = pNode1.m_sBBox;
        sBox1.ExpandAbsolute(m_d3dTolerance);
        IwExtent3d sOverlap = new IwExtent3d();
        // The overlap box is built from node 1's tolerance-grown box and node 2's unexpanded box.
        sBox1.Intersect(pNode2.m_sBBox, ref sOverlap);
        // The first pair found creates the record with count 1 and returns.
        if (m_pSolutions.Size == 0)
        {
          IwSolution sSolution = new IwSolution();
          sSolution.m_apNodes[0] = tree0Node;
          sSolution.m_apNodes[1] = tree1Node;
          sSolution.m_lNumVariables = 7;
          sSolution.m_eSolutionType = IwSolutionType.SingleValue;
          sSolution.m_vStart[6] = 1.0;
          sSolution.m_vStart[0] = sOverlap.Min.x;
          sSolution.m_vStart[1] = sOverlap.Min.y;
          sSolution.m_vStart[2] = sOverlap.Min.z;
          sSolution.m_vStart[3] = sOverlap.Max.x;
          sSolution.m_vStart[4] = sOverlap.Max.y;
          sSolution.m_vStart[5] = sOverlap.Max.z;
          sSolution.m_vEnd[0] = sRange1.Min;
          sSolution.m_vEnd[1] = sRange1.Max;
          sSolution.m_vEnd[2] = sRange2.Min;
          sSolution.m_vEnd[3] = sRange2.Max;
          m_pSolutions.Add(sSolution);
          return;
        }
        // Later pairs read the record, bump the count and widen the stored box and ranges.
        IwSolution sTotal;
        sTotal = m_pSolutions[0];
        sTotal.m_vStart[6]++;
        IwExtent3d sOldBox = new IwExtent3d(new IwVector3d(sTotal.m_vStart[0], sTotal.m_vStart[1], sTotal.m_vStart[2]),
                    new IwVector3d(sTotal.m_vStart[3], sTotal.m_vStart[4], sTotal.m_vStart[5]));
        sOverlap.Union(sOldBox, ref sOverlap);
        sTotal.m_vStart[0] = sOverlap.Min.x;
        sTotal.m_vStart[1] = sOverlap.Min.y;
        sTotal.m_vStart[2] = sOverlap.Min.z;
        sTotal.m_vStart[3] = sOverlap.Max.x;
        sTotal.m_vStart[4] = sOverlap.Max.y;
        sTotal.m_vStart[5] = sOverlap.Max.z;
        IwExtent1d sOldRange1 = new IwExtent1d(sTotal.m_vEnd[0], sTotal.m_vEnd[1]);
        IwExtent1d sOldRange2 = new IwExtent1d(sTotal.m_vEnd[2], sTotal.m_vEnd[3]);
        // The unions are written into sRange1 and sRange2, which are not used again because the
        // method returns.
        sOldRange1.Union(sRange1, ref sRange1);
        sOldRange2.Union(sRange2, ref sRange2);
        sTotal.m_vEnd[0] = sRange1.Min;
        sTotal.m_vEnd[1] = sRange1.Max;
        sTotal.m_vEnd[2] = sRange2.Min;
        sTotal.m_vEnd[3] = sRange2.Max;
        // The updated record is stored back at index 0.
        m_pSolutions[0] = sTotal;
        return;
      }
      // Span parameter ranges that miss the allowed intervals cannot produce a reportable
      // solution.
      if (this.m_sInterval1.AreDisjoint(sRange1))
      {
        return;
      }
      if (this.m_sInterval2.AreDisjoint(sRange2))
      {
        return;
      }
      // Start and end continuity of each span. An end is forced to Discontinuous below when the
      // span reaches or passes the interval boundary, so it is handled as a true curve end in the
      // end-to-end and end point tests.
      IwContinuityPair sCont1 = new IwContinuityPair();
      IwContinuityPair sCont2 = new IwContinuityPair();
      sCont1[0] = pSpan1.m_eStartContinuity;
      sCont1[1] = pSpan1.m_eEndContinuity;
      sCont2[0] = pSpan2.m_eStartContinuity;
      sCont2[1] = pSpan2.m_eEndContinuity;
      if (sRange1.Min <= this.m_sInterval1.Min)
      {
        sCont1[0] = IwContinuityType.Discontinuous;
      }
      if (sRange1.Max >= this.m_sInterval1.Max)
      {
        sCont1[1] = IwContinuityType.Discontinuous;
      }
      // Clips the range to the interval; for example, a range of [0.8, 1.2] in an interval of [0,
      // 1] becomes [0.8, 1.0]. Clearing bUseSpanEnds makes both curves' chord ends come from
      // evaluation at the clipped parameters, and a clipped range of zero length is dropped.
      if (!sRange1.IsContainedBy(this.m_sInterval1))
      { 
        bUseSpanEnds = false;
        sRange1.Intersect(this.m_sInterval1, ref sRange1);
        if (IwMath.AreSame(sRange1.Max, sRange1.Min))
        {
          return;
        }
      }
      this.m_pCurve1 = pSpan1.Curve;
      this.m_pCurve2 = pSpan2.Curve;
      IwCurve pEvalCurve1 = null;
      IwCurve pEvalCurve2 = null;
      IwProjectedCurve pProjected2 = null;
      // Both curves are wrapped as parallel projections along m_cpOptVectors[0] through the
      // origin, and all later evaluation through pEvalCurve1 and pEvalCurve2 sees the projected
      // shapes.
      if (this.m_bDoProjection)
      {
        IwVector3d sOrigin = new IwVector3d(0.0, 0.0, 0.0);
        IwProjectedCurve pProjected1 = new IwProjectedCurve();
        pProjected2 = new IwProjectedCurve();
        pProjected1.SetCanonical(this.m_pCurve1, sOrigin, this.m_cpOptVectors[0], IwProjectionType.Parallel);
        pProjected2.SetCanonical(this.m_pCurve2, sOrigin, this.m_cpOptVectors[0], IwProjectionType.Parallel);
        pEvalCurve1 = pProjected1;
        pEvalCurve2 = pProjected2;
      }
      else
      {
        pEvalCurve1 = this.m_pCurve1;
        pEvalCurve2 = this.m_pCurve2;
      }
      // The chord ends come from the cached span ends when nothing was clipped, otherwise from
      // evaluating at the range ends.
      IwVector3d sP1Start;
      IwVector3d sP1End;
      if (bUseSpanEnds)
      {
        sP1Start = sStart1;
        sP1End = sEnd1;
      }
      else
      {
        pEvalCurve1.EvaluatePoint(sRange1.Min, out sP1Start);
        pEvalCurve1.EvaluatePoint(sRange1.Max, out sP1End);
      }
      var sChord1 = sP1End - sP1Start;
      // The same clipping and continuity rules as for curve 1; because bUseSpanEnds may already
      // have been cleared above, curve 2's ends may be re-evaluated even when its own range was
      // not clipped.
      if (sRange2.Min <= this.m_sInterval2.Min)
      {
        sCont2[0] = IwContinuityType.Discontinuous;
      }
      if (sRange2.Max >= this.m_sInterval2.Max)
      {
        sCont2[1] = IwContinuityType.Discontinuous;
      }
      if (!sRange2.IsContainedBy(this.m_sInterval2))
      { 
        bUseSpanEnds = false;
        sRange2.Intersect(this.m_sInterval2, ref sRange2);
        if (IwMath.AreSame(sRange2.Max, sRange2.Min))
        {
          return;
        }
      }
      IwVector3d sP2Start;
      IwVector3d sP2End;
      if (bUseSpanEnds)
      {
        sP2Start = sStart2;
        sP2End = sEnd2;
      }
      else
      {
        pEvalCurve2.EvaluatePoint(sRange2.Min, out sP2Start);
        pEvalCurve2.EvaluatePoint(sRange2.Max, out sP2End);
      }
      var sChord2 = sP2End - sP2Start;

      // firstly, check the angle between the 2 curves
      bool bDegenerateChord = false;
      double dAngleRad;
      // A chord shorter than 1e-12 has no direction. The angle is set to 2π, which becomes 360
      // degrees and then folds to -180 below, so with non-negative turning angles the pair is
      // treated as not having distinct directions.
      if (sChord1.LengthSquared() < 1.0e-12 * 1.0e-12 || sChord2.LengthSquared() < 1.0e-12 * 1.0e-12)
      {
        bDegenerateChord = true;
        dAngleRad = 2.0 * Math.PI;
      }
      else
      {
        sChord1.AngleBetweenInRadians(sChord2, out dAngleRad);
      }
      double dAngleDeg = dAngleRad * 180 / Math.PI; // convert to deg
      // Folds the angle into the range up to 90 degrees, ignoring chord orientation; for example,
      // 120 becomes 60.
      if (dAngleDeg > 90.0)
      { //flip the angle if its over 90
        dAngleDeg = 180.0 - dAngleDeg;
      }

      bool bDistinctDirections = true;
      // If the chord angle is not clearly larger than the two spans' combined turning angles,
      // their tangents may line up somewhere. For example, an angle of 40 with turning angles of
      // 25 and 15 gives 39.6 <= 40, so the directions are not distinct.
      double dConeSum = pSpan1.m_dTurningAngleDeg + pSpan2.m_dTurningAngleDeg;
      if (dAngleDeg * 0.99 <= dConeSum)
      { // allow for some roundoff, we wouldn't want to miss this case so we have to relax the angle a little
        bDistinctDirections = false;
      }

      if (this.m_bSameCurve)
      {
        // we are doing CCI on a curve with itself
        // if its closing at the ends, we cant end up at the same location with the same angle
        if (pSpan1.m_lIndex == pSpan2.m_lIndex - 1 || pSpan1.m_lIndex == pSpan2.m_lIndex + 1)
        {
          if (bDistinctDirections)
          {
            // For neighbouring spans of one curve with distinct directions, chords that point the
            // same way (positive dot product) end the test for this pair.
            if (sChord1.Dot(sChord2) > 0)
            {
              return;
            }
          }
        }
      }

      // if both ends are discontinuous, we need to test just the ends as located solutions (no direct solution possible)
      for (Int32 lEnd1 = 0; lEnd1 < 2; ++lEnd1)
      {
        for (Int32 lEnd2 = 0; lEnd2 < 2; ++lEnd2)
        {
          if (sCont1[lEnd1] == IwContinuityType.Discontinuous)
          {
            if (sCont2[lEnd2] == IwContinuityType.Discontinuous)
            {
              // Picks the end point, its parameter and a direction pointing into the span; at the
              // max end the chord is reversed so the direction still points inward.
              IwVector3d sEndPt1 = sP1Start;
              double dEndParam1 = sRange1.Min;
              IwVector3d sEndDir1 = sChord1;
              // A degenerate chord gives no usable direction, so this end pairing is skipped.
              if (sEndDir1.LengthSquared() < 1.0e-12 * 1.0e-12)
              {
                continue;
              }
              if (lEnd1 == 1)
              {
                sEndPt1 = sP1End;
                dEndParam1 = sRange1.Max;
                sEndDir1 = -sEndDir1;
              }
              IwVector3d sEndPt2 = sP2Start;
              double dEndParam2 = sRange2.Min;
              IwVector3d sEndDir2 = sChord2;
              if (sEndDir2.LengthSquared() < 1.0e-12 * 1.0e-12)
              {
                continue;
              }
              if (lEnd2 == 1)
              {
                sEndDir2 = -sEndDir2;
                sEndPt2 = sP2End;
                dEndParam2 = sRange2.Max;
              }
              IwSolution sEndSolution = new IwSolution();
              // End points at least the 3D tolerance apart are not an end-to-end match.
              sEndSolution.m_vStart.m_dSolutionValue = sEndPt1.DistanceBetween(sEndPt2);
              if (sEndSolution.m_vStart.m_dSolutionValue >= this.m_d3dTolerance)
              {
                continue;
              }
                          
              var lDegree1 = pEvalCurve1.Degree;
              var lDegree2 = pEvalCurve2.Degree;
              bool bAccept = false;
              // Accepted outright when the directions are distinct, or when the inward directions
              // point opposite ways and the cone sum is under 90 degrees.
              if (bDistinctDirections || (sEndDir1.Dot(sEndDir2) < -1.0e-12 && dConeSum < 90.0))
              { // perpendicular
                bAccept = true;
              }
              else if (lDegree1 <= 2 && lDegree2 <= 2 && !bDistinctDirections)
              {
                // The pooled arrays are returned in the finally block even if evaluation throws.
                IwVector3d[] aDerivs1 = IwVector3d.GetLittleVector3dArray();
                IwVector3d[] aDerivs2 = IwVector3d.GetLittleVector3dArray();
                try
                {
                  pEvalCurve1.Evaluate(dEndParam1, 1, true, aDerivs1);
                  pEvalCurve2.Evaluate(dEndParam2, 1, true, aDerivs2);
                  aDerivs1[1].Unitize();
                  aDerivs2[1].Unitize();
                  var sTanCross = aDerivs1[1] * aDerivs2[1];
                  sEndDir1.Unitize();
                  sEndDir2.Unitize();
                  var sDirCross = sEndDir1 * sEndDir2;
                  // perpendicular but tangent
                  if (sTanCross.LengthSquared() < 1.0E-24)
                  {
                    if (sDirCross.LengthSquared() > 1.0E-12)
                    {
                      bAccept = true;
                    }
                  }
                }
                finally
                {
                  IwVector3d.RecycleLittleVector3dArray(aDerivs1);
                  IwVector3d.RecycleLittleVector3dArray(aDerivs2);
                }
              }
              if (bAccept)
              {                
                // Stores the match as a two-parameter point at the two end parameters.
                sEndSolution.m_eSolutionType = IwSolutionType.SingleValue;
                sEndSolution.m_lNumVariables = 2;
                sEndSolution.m_apNodes[0] = tree0Node;
                sEndSolution.m_apNodes[1] = tree1Node;
                sEndSolution.m_vStart[0] = dEndParam1;
                sEndSolution.m_vStart[1] = dEndParam2;
                double dLineParam2;
                try
                { // find if we're near a direct solution (line-line intersection) and if so, dont return this point
                  double dLineParam1;
                  // Closest points between the chord lines are computed with chord-relative
                  // parameters, so 0 is the start and 1 is the end. The end solution is stored and
                  // the call returns only when both parameters lie at or outside the chord ends;
                  // otherwise the later stages handle the pair.
                  IwGeometryUtilities.LineLineClosestPoint(sP1Start, sChord1, sP2Start, sChord2, out dLineParam1, out dLineParam2);
                  if (dLineParam1 < 1.0e-12 || dLineParam1 > 1.0 - 1.0e-12) // if we're not near the end, its an intersection type point instead
                  {
                    if (dLineParam2 < 1.0e-12 || dLineParam2 > 1.0 - 1.0e-12)// if we're not near the end, its an intersection type point instead
                    {
                      AddSortedSolution(sEndSolution, IwSortKeyType.ByAllParameters);
                      return; // no need to keep going here
                    }
                  }
                }
                catch
                {
                  // If the line-line call throws, the fallback projects sEndPt2 onto chord 1, but
                  // only when the end directions' dot product is below 1e-12, and applies the same
                  // at-or-outside-the-ends test.
                  if (sEndDir1.Dot(sEndDir2) < 1.0e-12)
                  { // vectors are not exactly aligned
                    IwGeometryUtilities.LineClosestPoint(sP1Start, sChord1, sEndPt2, out dLineParam2); // dont want to use this one, as above, so just check the curve
                    if (dLineParam2 < 1.0e-12 || dLineParam2 > 1.0 - 1.0e-12)
                    {
                      AddSortedSolution(sEndSolution, IwSortKeyType.ByAllParameters);
                      return; // no need to keep going here
                    }
                  }
                }
              }
            }
          }
        }
      }

      // Tangents may line up, so the spans are checked for coincidence. This fills up to two
      // entries of asCoincident, and pseudo boxes are passed only in 3D mode. Range solutions,
      // meaning overlapping stretches, are always kept and end the call; point results must pass
      // CheckSolution.
      if (!bDistinctDirections)
      {
        var asCoincident = new IwSolution[2];
        Int32 lNumCoincident;
        if (this.m_bDoProjection)
        {
          pEvalCurve1.SimpleCoincidenceChecker(sRange1, pEvalCurve2, sRange2, this.m_d3dTolerance, null, null, out lNumCoincident, asCoincident);
        }
        else
        {
          pEvalCurve1.SimpleCoincidenceChecker(sRange1, pEvalCurve2, sRange2, this.m_d3dTolerance, pSpan1.PseudoBox, pSpan2.PseudoBox, out lNumCoincident, asCoincident);
        }
        bool bFoundRange = false;
        for (Int32 lIdx = 0; lIdx < lNumCoincident; ++lIdx)
        {
          asCoincident[lIdx].m_lNumVariables = 2;
          asCoincident[lIdx].m_apNodes[0] = tree0Node;
          asCoincident[lIdx].m_apNodes[1] = tree1Node;
          if (asCoincident[lIdx].m_eSolutionType == IwSolutionType.RangeOfValues)
          {
            bFoundRange = true;
            AddSortedSolution(asCoincident[lIdx], IwSortKeyType.ByAllParameters);
          }
          else
          {
            bool bKeep;
            CheckSolution(pEvalCurve1, sRange1, pEvalCurve2, sRange2, sCont1, sCont2, lEndCase, this.m_d3dTolerance, asCoincident[lIdx], out bKeep);
            if (bKeep)
            {
              AddSortedSolution(asCoincident[lIdx], IwSortKeyType.ByAllParameters);
            }
          }
        }
        if (bFoundRange)
        {
          return;
        }
      }

      Int32 lNumStarts = 0;
      // In 3D mode, if the two node boxes overlap only in a region thinner than dThinTol on all
      // three axes, the pair is switched to the single-seed search. For example, when the overlap
      // box's max corner has a MaxDimension of 100, the threshold is 1.01e-10.
      if (!bDistinctDirections)
      { 
        if (!this.m_bDoProjection)
        {
          IwExtent3d sOverlapBox = new IwExtent3d();
          if (pNode1.m_sBBox.AreDisjoint(pNode2.m_sBBox))
          {
            bDistinctDirections = false;
          }
          else
          {
            pNode1.m_sBBox.Intersect(pNode2.m_sBBox, ref sOverlapBox);
            Int32 lNumThin = 0;
            double dThinTol = 1.0e-12 * (1.0 + sOverlapBox.Max.MaxDimension);
            if (sOverlapBox.Max.x - sOverlapBox.Min.x < dThinTol) { lNumThin++; }
            if (sOverlapBox.Max.y - sOverlapBox.Min.y < dThinTol) { lNumThin++; }
            if (sOverlapBox.Max.z - sOverlapBox.Min.z < dThinTol) { lNumThin++; }
            if (lNumThin >= 3)
            { // volume tester?  if all 3 are very small, then we cant do CCI here
              bDistinctDirections = true;
            }
          }
        }
      }

      // End point projections: each span end whose continuity is low enough is projected onto the
      // other curve by local minimization. Start ends qualify at PositionAndDirection or below,
      // and max ends only at PositionOnly or below. sEndPointSolution is reused, so each add
      // passes the values current at that moment.
      bool bFoundEndSolution = false;
      bool bPointFound;
      IwSolution sPointSolution = new IwSolution();
      IwSolution sEndPointSolution = new IwSolution();
      sEndPointSolution.m_lNumVariables = 2;
      sEndPointSolution.m_eSolutionType = IwSolutionType.SingleValue;
      sEndPointSolution.m_apNodes[0] = tree0Node;
      sEndPointSolution.m_apNodes[1] = tree1Node;
      if ((Int32)sCont1[0] <= (Int32)IwContinuityType.PositionAndDirection)
      {
        // Minimizes the distance from curve 1's start point to the raw curve 2 over sRange2,
        // starting at mid-range.
        this.m_pCurve2.LocalPointSolve(sRange2, IwSolverOperationType.Minimize, sP1Start, this.m_d3dTolerance, null, this.m_cpOptVectors, sRange2.Evaluate(.5), out bPointFound, ref sPointSolution);
        if (bPointFound && sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance)
        {
          // A foot closer than 1% of the tolerance is always kept; a looser one is kept only if it
          // is not on a boundary of sRange2.
          if (sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance * .01 || !sRange2.IsValueOnBoundary(sPointSolution.m_vStart[0]))
          {
            sEndPointSolution.m_vStart.m_dSolutionValue = sPointSolution.m_vStart.m_dSolutionValue;
            sEndPointSolution.m_vStart[0] = sRange1.Min;
            sEndPointSolution.m_vStart[1] = sPointSolution.m_vStart[0];
            AddSortedSolution(sEndPointSolution, IwSortKeyType.ByAllParameters);
            bFoundEndSolution = true;
            // With distinct directions, the found point is projected onto chord 1. If it falls at
            // or beyond the chord ends, the call returns, which skips the remaining end tests and
            // the local search.
            if (bDistinctDirections)
            { // if we are not allowing normal-based solutions because the normals are aligned (and only the tangents are)
              // then we need to check if its on the correct direction from the point (normal) to the end
              IwVector3d sFoundPoint = new IwVector3d();
              this.m_pCurve2.EvaluatePoint(sPointSolution.m_vStart[0], out sFoundPoint);
              if (sChord1.LengthSquared() < 1.0e-12 * 1.0e-12)
              {
                return;
              }
              IwGeometryUtilities.LineClosestPoint(sP1Start, sChord1, sFoundPoint, out double dLineParam); //simple addition if the check passes
              if (dLineParam < 1.0e-12 || dLineParam > 1.0 - 1.0e-12)
              { // not targeted directly at the end, so skip
                return;
              }
            }
          }
        }
      }

      if ((Int32)sCont1[1] <= (Int32)IwContinuityType.PositionOnly)
      {
        // The same projection for curve 1's max end, recorded at sRange1.Max.
        this.m_pCurve2.LocalPointSolve(sRange2, IwSolverOperationType.Minimize, sP1End, this.m_d3dTolerance, null, this.m_cpOptVectors, sRange2.Evaluate(.5), out bPointFound, ref sPointSolution);
        if (bPointFound && sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance)
        {
          if (sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance * .01 || !sRange2.IsValueOnBoundary(sPointSolution.m_vStart[0]))
          {
            sEndPointSolution.m_vStart.m_dSolutionValue = sPointSolution.m_vStart.m_dSolutionValue;
            sEndPointSolution.m_vStart[0] = sRange1.Max;
            sEndPointSolution.m_vStart[1] = sPointSolution.m_vStart[0];
            AddSortedSolution(sEndPointSolution, IwSortKeyType.ByAllParameters);
            bFoundEndSolution = true;
            if (bDistinctDirections)
            {// if we are not allowing normal-based solutions because the normals are aligned (and only the tangents are)
              // then we need to check if its on the correct direction from the point (normal) to the end
              IwVector3d sFoundPoint = new IwVector3d();
              this.m_pCurve2.EvaluatePoint(sPointSolution.m_vStart[0], out sFoundPoint);
              if (sChord1.LengthSquared() < 1.0e-12 * 1.0e-12)
              {
                return;
              }
              IwGeometryUtilities.LineClosestPoint(sP1Start, sChord1, sFoundPoint, out double dLineParam); //simple addition if the check passes
              if (dLineParam < 1.0e-12 || dLineParam > 1.0 - 1.0e-12)
              { // not targeted directly at the end, so skip
                return;
              }
            }
          }
        }
      }

      // The reverse direction: curve 2's start point is projected onto the raw curve 1 over
      // sRange1, and the chord 2 test is applied to the foot.
      if ((Int32)sCont2[0] <= (Int32)IwContinuityType.PositionAndDirection)
      {
        this.m_pCurve1.LocalPointSolve(sRange1, IwSolverOperationType.Minimize, sP2Start, this.m_d3dTolerance, null, this.m_cpOptVectors, sRange1.Evaluate(.5), out bPointFound, ref sPointSolution);
        if (bPointFound && sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance)
        {
          if (sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance * .01 || !sRange1.IsValueOnBoundary(sPointSolution.m_vStart[0]))
          {
            sEndPointSolution.m_vStart.m_dSolutionValue = sPointSolution.m_vStart.m_dSolutionValue;
            sEndPointSolution.m_vStart[0] = sPointSolution.m_vStart[0];
            sEndPointSolution.m_vStart[1] = sRange2.Min;
            AddSortedSolution(sEndPointSolution, IwSortKeyType.ByAllParameters);
            bFoundEndSolution = true;
            if (bDistinctDirections)
            {// if we are not allowing normal-based solutions because the normals are aligned (and only the tangents are)
              // then we need to check if its on the correct direction from the point (normal) to the end
              IwVector3d sFoundPoint = new IwVector3d();
              this.m_pCurve1.EvaluatePoint(sPointSolution.m_vStart[0], out sFoundPoint);
              if (sChord2.LengthSquared() < 1.0e-12 * 1.0e-12)
              {
                return;
              }
              IwGeometryUtilities.LineClosestPoint(sP2Start, sChord2, sFoundPoint, out double dLineParam); //simple addition if the check passes
              if (dLineParam < 1.0e-12 || dLineParam > 1.0 - 1.0e-12)
              { // not targeted directly at the end, so skip
                return;
              }
            }
          } 
        }
      }

      // Curve 2's max end projected onto curve 1, recorded at sRange2.Max.
      if ((Int32)sCont2[1] <= (Int32)IwContinuityType.PositionOnly)
      {
        this.m_pCurve1.LocalPointSolve(sRange1, IwSolverOperationType.Minimize, sP2End, this.m_d3dTolerance, null, this.m_cpOptVectors, sRange1.Evaluate(.5), out bPointFound, ref sPointSolution);
        if (bPointFound && sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance)
        {
          if (sPointSolution.m_vStart.m_dSolutionValue < this.m_d3dTolerance * .01 || !sRange1.IsValueOnBoundary(sPointSolution.m_vStart[0]))
          {
            sEndPointSolution.m_vStart.m_dSolutionValue = sPointSolution.m_vStart.m_dSolutionValue;
            sEndPointSolution.m_vStart[0] = sPointSolution.m_vStart[0];
            sEndPointSolution.m_vStart[1] = sRange2.Max;
            AddSortedSolution(sEndPointSolution, IwSortKeyType.ByAllParameters);
            bFoundEndSolution = true;
            if (bDistinctDirections)
            {// if we are not allowing normal-based solutions because the normals are aligned (and only the tangents are)
              // then we need to check if its on the correct direction from the point (normal) to the end
              IwVector3d sFoundPoint = new IwVector3d();
              this.m_pCurve1.EvaluatePoint(sPointSolution.m_vStart[0], out sFoundPoint);
              if (sChord2.LengthSquared() < 1.0e-12 * 1.0e-12)
              {
                return;
              }
              IwGeometryUtilities.LineClosestPoint(sP2Start, sChord2, sFoundPoint, out double dLineParam); //simple addition if the check passes
              if (dLineParam < 1.0e-12 || dLineParam > 1.0 - 1.0e-12)
              { // not targeted directly at the end, so skip
                return;
              }
            }
          }
        }
      }

      // Set up the solution options vectors
      if (bDistinctDirections) // If we are not allowing for normal-based solutions, because the normals are aligned
      {
        // The seed comes from dClosest1 and dClosest2 mapped into the ranges with Evaluate, which
        // maps 0 to the start of a range and 1 to its end, as the seeds below use it.
        if (bHaveClosest)
        {
          this.m_adStartParams1[0] = sRange1.Evaluate(dClosest1);
          this.m_adStartParams2[0] = sRange2.Evaluate(dClosest2);
          lNumStarts = 1;
        }
        else
        {
          double dClosestParam1, dClosestParam2;
          try
          {
            // Closest points of the chord lines, clamped to [0, 1] and mapped into the ranges. For
            // example, 1.3 clamps to 1.0, giving the range max. If the call throws, both midpoints
            // are used.
            IwGeometryUtilities.LineLineClosestPoint(sP1Start, sChord1, sP2Start, sChord2, out dClosestParam1, out dClosestParam2);
          }
          catch
          {
            dClosestParam1 = 0.5;
            dClosestParam2 = 0.5;
          }
          var sUnitRange = new IwExtent1d(0.0, 1.0);
          this.m_adStartParams1[0] = sRange1.Evaluate(sUnitRange.ClampValue(dClosestParam1));
          this.m_adStartParams2[0] = sRange2.Evaluate(sUnitRange.ClampValue(dClosestParam2));
          lNumStarts = 1;
        }
      }
      else
      { // no solutions found this far, so test more options
        // Five seeds: both midpoints, then the four pairings of range ends.
        this.m_adStartParams1[0] = sRange1.Evaluate(.5);
        this.m_adStartParams2[0] = sRange2.Evaluate(.5);
        this.m_adStartParams1[1] = sRange1.Evaluate(0.0);
        this.m_adStartParams2[1] = sRange2.Evaluate(0.0);
        this.m_adStartParams1[2] = sRange1.Evaluate(0.0);
        this.m_adStartParams2[2] = sRange2.Evaluate(1.0);
        this.m_adStartParams1[3] = sRange1.Evaluate(1.0);
        this.m_adStartParams2[3] = sRange2.Evaluate(0.0);
        this.m_adStartParams1[4] = sRange1.Evaluate(1.0);
        this.m_adStartParams2[4] = sRange2.Evaluate(1.0);
        lNumStarts = 5;
      }
      // With a degenerate chord, a degenerate curve on either side ends the search before any
      // local intersection is tried.
      if (bDegenerateChord)
      {
        if (pEvalCurve1.IsDegenerate() || pEvalCurve2.IsDegenerate())
        {
          return;
        }
      }
      // lNumStarts is re-read on every pass, so seeds appended by FindNeighborStart during the
      // loop are tried too.
      for (Int32 lStart = 0; lStart < lNumStarts; ++lStart)
      {
        pEvalCurve1.LocalCurveIntersect(sRange1, pEvalCurve2, sRange2, this.m_d3dTolerance, this.m_adStartParams1[lStart], this.m_adStartParams2[lStart], out Boolean bIntersects, out Double dParam1, out Double dParam2, out Double dDistance);
        if (bIntersects)
        {
          IwSolution sCurveSolution = new IwSolution();
          sCurveSolution.m_lNumVariables = 2;
          sCurveSolution.m_vStart[0] = dParam1;
          sCurveSolution.m_vStart[1] = dParam2;
          sCurveSolution.m_vStart.m_dSolutionValue = dDistance;
          sCurveSolution.m_eSolutionType = IwSolutionType.SingleValue;
          sCurveSolution.m_apNodes[0] = tree0Node;
          sCurveSolution.m_apNodes[1] = tree1Node;
          bool bKeepSolution;
          CheckSolution(pEvalCurve1, sRange1, pEvalCurve2, sRange2, sCont1, sCont2, lEndCase, this.m_d3dTolerance, sCurveSolution, out bKeepSolution);
          if (bKeepSolution)
          {
            // A hit on range boundaries of both curves that is farther apart than 1% of the
            // tolerance is skipped once an end point solution has been stored, because it only
            // repeats that end.
            if (sRange1.IsValueOnBoundary(dParam1))
            {
              if (sRange2.IsValueOnBoundary(dParam2))
              {
                if (bFoundEndSolution && dDistance > this.m_d3dTolerance * 0.01)
                { // its just an end point solution, skip it and do more searching
                  continue;
                }
              }
            }
            AddSortedSolution(sCurveSolution, IwSortKeyType.ByAllParameters);
            // Only the first five seeds, and only on the non-distinct path, spawn a neighbour
            // seed; seeds appended later do not spawn further seeds.
            if (lStart < 5 && !bDistinctDirections)
            { // if any of our starting points converge to a point, check the neighborhood around the solution point
              bool bFoundNeighbor;
              Double dNewParam1, dNewParam2;
              this.FindNeighborStart(pEvalCurve1, sRange1, pEvalCurve2, sRange2, dParam1, dParam2, out bFoundNeighbor, out dNewParam1, out dNewParam2);
              if (bFoundNeighbor)
              { // we found a new location to check, so insert it in the list to check as well
                this.m_adStartParams1[lNumStarts] = dNewParam1;
                this.m_adStartParams2[lNumStarts++] = dNewParam2;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Decides whether a candidate point is kept. Very close points are kept. Hits at the join of
    /// neighbouring same-curve spans are dropped. Points whose gap is perpendicular to both
    /// tangents are kept, as are points at a low-continuity end. Interior points are kept when
    /// closer than 1% of the tolerance, and everything else is rejected.
    /// </summary>
    private static void CheckSolution(IwCurve pCurve1, IwExtent1d sInterval1, IwCurve pCurve2, IwExtent1d sInterval2, IwContinuityPair sCont1, IwContinuityPair sCont2, Int32 lEndCase, double dTolerance, IwSolution sSolution, out bool bKeep)
    {
      bKeep = true;
      // A distance below 1e-10 is taken as a true intersection and kept without further tests.
      if (sSolution.m_vStart.m_dSolutionValue < 1.0e-10)
      { // we want to ensure distinct
        return;
      }
      // With lEndCase 1, a hit at sInterval1.Min is dropped; with lEndCase 2, a hit at
      // sInterval1.Max is dropped.
      if (lEndCase == 1)
      { // at the start of the ends
        if (IwMath.AreSame(sInterval1.Min, sSolution.m_vStart[0]))
        {
          bKeep = false;
          return;
        }
      }
      if (lEndCase == 2)
      { // at the end of the ends
        if (IwMath.AreSame(sInterval1.Max, sSolution.m_vStart[0]))
        {
          bKeep = false;
          return;
        }
      }
      IwVector3d[] aDerivs1 = IwVector3d.GetLittleVector3dArray();
      IwVector3d[] aDerivs2 = IwVector3d.GetLittleVector3dArray();
      try
      {
        pCurve1.Evaluate(sSolution.m_vStart[0], 1, true, aDerivs1);
        pCurve2.Evaluate(sSolution.m_vStart[1], 1, true, aDerivs2);
        // The threshold scales with coordinate size; for example, a MaxDimension of 500 on curve
        // 1's point gives 1e-10 * 501 = 5.01e-8.
        var dScale = 1.0 + aDerivs1[0].MaxDimension;
        if (sSolution.m_vStart.m_dSolutionValue < 1.0e-10 * dScale)
        {
          return;
        }
        // The gap runs from curve 2's point to curve 1's point. If it is perpendicular to both
        // first derivatives, under IsPerpendicularTo's tolerance argument of 1.0, the pair is a
        // closest-approach point and is kept.
        IwVector3d sGap = aDerivs1[0] - aDerivs2[0];
        if (sGap.IsPerpendicularTo(aDerivs1[1], 1.0))
        {
          if (sGap.IsPerpendicularTo(aDerivs2[1], 1.0))
          {
            return;
          }
        }
        // Hits at a span end whose continuity is PositionAndDirection or lower are kept.
        if (sCont1[0] <= IwContinuityType.PositionAndDirection)
        {
          if (IwMath.AreSame(sInterval1.Min, sSolution.m_vStart[0]))
          {
            return;
          }
        }
        if (sCont1[1] <= IwContinuityType.PositionAndDirection)
        {
          if (IwMath.AreSame(sInterval1.Max, sSolution.m_vStart[0]))
          {
            return;
          }
        }
        if (sCont2[0] <= IwContinuityType.PositionAndDirection)
        {
          if (IwMath.AreSame(sInterval2.Min, sSolution.m_vStart[1]))
          {
            return;
          }
        }
        if (sCont2[1] <= IwContinuityType.PositionAndDirection)
        {
          if (IwMath.AreSame(sInterval2.Max, sSolution.m_vStart[1]))
          {
            return;
          }
        }
        // A hit strictly inside all four range ends is kept only if its distance is below 1% of
        // the tolerance.
        if (!IwMath.AreSame(sInterval1.Min, sSolution.m_vStart[0]))
        {
          if (!IwMath.AreSame(sInterval1.Max, sSolution.m_vStart[0]))
          {
            if (!IwMath.AreSame(sInterval2.Min, sSolution.m_vStart[1]))
            {
              if (!IwMath.AreSame(sInterval2.Max, sSolution.m_vStart[1]) && sSolution.m_vStart.m_dSolutionValue < (dTolerance * .01))
              {
                return;
              }
            }
          }
        }
        // Every candidate that reaches this point is rejected.
        bKeep = false;
      }
      finally
      {
        IwVector3d.RecycleLittleVector3dArray(aDerivs1);
        IwVector3d.RecycleLittleVector3dArray(aDerivs2);
      }
    }

    /// <summary>
    /// From a found hit where the tangents are nearly parallel, estimates a second nearby crossing.
    /// Each curve is replaced by a circle built from its curvature, or by its tangent line when the
    /// curvature is near zero. The two shapes are intersected, the hit farther from the current
    /// point gives a displacement, and that displacement is converted into new parameters on both
    /// curves. bFound stays false whenever a step fails.
    /// </summary>
    private void FindNeighborStart(IwCurve pCurve1, IwExtent1d sInterval1, IwCurve pCurve2, IwExtent1d sInterval2, double dParam1, double dParam2, out Boolean bFound, out Double dNewParam1, out Double dNewParam2)
    {
      bFound = false;
      dNewParam1 = 0.0;
      dNewParam2 = 0.0;
      IwVector3d[] aDerivs1 = IwVector3d.GetLittleVector3dArray();
      IwVector3d[] aDerivs2 = IwVector3d.GetLittleVector3dArray();
      IwVector3d[] aGeom1 = IwVector3d.GetLittleVector3dArray();
      IwVector3d[] aGeom2 = IwVector3d.GetLittleVector3dArray();
      try
      {
        pCurve1.Evaluate(dParam1, 1, true, aDerivs1);
        pCurve2.Evaluate(dParam2, 1, true, aDerivs2);
        // Only tangents parallel within IsParallelTo's tolerance of 20.0 are handled; other pairs
        // return without a seed.
        if (!aDerivs1[1].IsParallelTo(aDerivs2[1], 20.0))
        { // this one is too complicated, too big of ranges
          return;
        }
        // aGeom[2] from EvaluateGeometric is used as a curvature vector: its length is the
        // curvature, and its unit direction points toward the circle's center at distance 1 over
        // the curvature.
        pCurve1.EvaluateGeometric(dParam1, 2, true, aGeom1);
        var sCurvature1 = aGeom1[2];
        var dCurvature1 = sCurvature1.Length();
        if (dCurvature1 > 1.0e-12)
        {
          sCurvature1.Unitize();
        }
        pCurve2.EvaluateGeometric(dParam2, 2, true, aGeom2);
        var sCurvature2 = aGeom2[2];
        var dCurvature2 = sCurvature2.Length();
        if (dCurvature2 > 1.0e-12)
        {
          sCurvature2.Unitize();
        }
        var bLineCase = false;
        double dRadius;
        var dRadius2 = 0.0;
        var sLinePoint = new IwVector3d();
        IwVector3d sCenter;
        var sCenter2 = new IwVector3d();
        var sLineDir = new IwVector3d();
        IwVector3d sNormal;
        IwVector3d sNormal2;
        var sDelta = new IwVector3d();
        // For example, curvatures of 0 and 0.5 give 0.0001 * 1.5 = 1.5e-4, so curve 1 is treated
        // as a line and curve 2 as a circle of radius 2.
        var dZeroTol = 0.0001 * (1.0 + Math.Abs(dCurvature1) + Math.Abs(dCurvature2));
        // Two near-straight curves have no circle to intersect, so no neighbour seed is made.
        if (Math.Abs(dCurvature1) < dZeroTol)
        {
          if (Math.Abs(dCurvature2) < dZeroTol)
          {
            return;
          }
          dRadius = Math.Abs(1.0 / dCurvature2);
          sCenter = aDerivs2[0] + sCurvature2 * dRadius;
          // The circle's plane normal comes from the * product of aGeom2[1] and aGeom2[2]; a
          // near-zero result means no plane and no seed.
          sNormal = aGeom2[1] * aGeom2[2];
          if (sNormal.LengthSquared() < 1.0e-24)
          {
            return;
          }
          sNormal.Unitize();
          sLinePoint = aDerivs1[0];
          sLineDir = aDerivs1[1];
          sLineDir.Unitize();
          bLineCase = true;
        }
        else
        {
          // If curve 2 is the straight one, its tangent line is used and the circle comes from
          // curve 1 below.
          if (Math.Abs(dCurvature2) < dZeroTol)
          {
            sLinePoint = aDerivs2[0];
            sLineDir = aDerivs2[1];
            sLineDir.Unitize();
            bLineCase = true;
          }
          else
          {
            // Both curves are curved: curve 2 gives the second circle here, and curve 1's circle,
            // computed below, sets the common plane normal.
            dRadius2 = Math.Abs(1.0 / dCurvature2);
            sCenter2 = aDerivs2[0] + sCurvature2 * dRadius2;
            sNormal2 = aGeom2[1] * aGeom2[2];
            if (sNormal2.LengthSquared() < 1.0e-24)
            {
              return;
            }
            sNormal2.Unitize();
          }
          dRadius = Math.Abs(1.0 / dCurvature1);
          sCenter = aDerivs1[0] + sCurvature1 * dRadius;
          sNormal = aGeom1[1] * aGeom1[2];
          if (sNormal.LengthSquared() < 1.0e-24)
          {
            return;
          }
          sNormal.Unitize();
        }
        if (bLineCase)
        {
          Int32 lNumHits;
          double[] adHits = new double[2];
          // Needs exactly two hits. Hits are distances along the unit line direction from
          // sLinePoint, and the one with the larger absolute value, which is farther from the
          // current hit, becomes sDelta.
          IwGeometryUtilities.LineCoPlanarCircleIntersect(sLinePoint, sLineDir, sCenter, sNormal, dRadius, 1.0e-12, out lNumHits, adHits);
          if (lNumHits != 2)
          {
            return;
          }
          var dHit = adHits[0];
          if (Math.Abs(adHits[1]) > Math.Abs(adHits[0]))
          {
            dHit = adHits[1];
          }
          sDelta = dHit * sLineDir;
        }
        else
        {
          Int32 lNumHits;
          IwVector3d[] aHits = IwVector3d.GetLittleVector3dArray();
          try
          {
            // Intersects the two circles in curve 1's plane and takes the hit farther from curve
            // 1's point, measured as an offset from that point.
            IwGeometryUtilities.CircleCoPlanarCircleIntersect(sNormal, sCenter, dRadius, sCenter2, dRadius2, 1.0e-12, out lNumHits, aHits);
            if (lNumHits != 2)
            {
              return;
            }
            sDelta = aHits[0] - aDerivs1[0];
            if (sDelta.Length() < aHits[1].DistanceBetween(aDerivs1[0]))
            {
              sDelta = aHits[1] - aDerivs1[0];
            }
          }
          finally
          {
            IwVector3d.RecycleLittleVector3dArray(aHits);
          }
        }
        bFound = true;
        // Each parameter is offset by IwCSIGlobalSolverRef.my_convert_to_parameter_delta, applied
        // to that curve's first derivative and the shared displacement.
        dNewParam1 = dParam1 + IwCSIGlobalSolverRef.my_convert_to_parameter_delta(aDerivs1[1], sDelta);
        dNewParam2 = dParam2 + IwCSIGlobalSolverRef.my_convert_to_parameter_delta(aDerivs2[1], sDelta);
        // The seed is dropped only when both new parameters fall outside their intervals;
        // otherwise both are clamped. For example, with intervals of [0, 1], values of 1.2 and 0.5
        // are kept and become 1.0 and 0.5.
        if (!sInterval1.ContainsValue(dNewParam1))
        {
          if (!sInterval2.ContainsValue(dNewParam2))
          {
            bFound = false;
            return;
          }
        }
        dNewParam1 = sInterval1.ClampValue(dNewParam1);
        dNewParam2 = sInterval2.ClampValue(dNewParam2);
      }
      finally
      {
        IwVector3d.RecycleLittleVector3dArray(aDerivs1);
        IwVector3d.RecycleLittleVector3dArray(aDerivs2);
        IwVector3d.RecycleLittleVector3dArray(aGeom1);
        IwVector3d.RecycleLittleVector3dArray(aGeom2);
      }
    }
  }
}
