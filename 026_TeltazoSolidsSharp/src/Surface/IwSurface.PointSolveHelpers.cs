using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
  /// <summary> This is the abstract base class for all surface types. 
  /// It provides a common parent class for NURBS surfaces and analytic surfaces so that 
  /// they all share a common set of operations. They are all two parameter surfaces 
  /// (UV surfaces). </summary>
  public abstract partial class IwSurface : IwAObject
  {
    /// <summary>
    /// A node is reported as outside only when the cache is a surface cache with point testing on,
    /// the face unmodified and a trimmed-surface cache present; every other case keeps the node so
    /// it is still searched.
    /// </summary>
    internal static bool IsNodeNotOutside(Performance.IwTreeNodeRef<int> pNode)
    { IwSurfaceCacheRef cache = pNode.m_pTree.OwningTree as IwSurfaceCacheRef; if (cache == null) { return true; }
      if (!cache.PointTestEnabled || cache.FaceWasModified || !cache.HaveTrimmedSurfaceCache) { return true; }
      // Only nodes that carry a patch reference and have a first child are classified; m_pData
      // serves as the aux node index for that lookup.
      if (pNode.HasPatchRef() && pNode.m_lChild1 != -1) 
      { int nodeIndex = pNode.m_pData; if (cache.GetAuxNodeClass(nodeIndex) == Performance.IwNodeClassType.Outside) { return false; } }
      return true;
    }

    /// <summary> The node check the curve/surface solvers make before a local solve (IsNodeNotOutside). </summary>
    internal static bool IsCurveSurfaceSearchNode(Performance.IwTreeNodeRef<int> pNode) { return IsNodeNotOutside(pNode); }

    /// <summary> The node check the surface/surface solver makes before a local solve (IsNodeNotOutside). </summary>
    internal static bool IsLineOrSurfaceSearch(Performance.IwTreeNodeRef<int> pNode) { return IsNodeNotOutside(pNode); }

    /// <summary> The node check the point solver makes before a local solve (IsNodeNotOutside). </summary>
    internal static bool IsBranchExclusiveInUVDomainOfSurface(Performance.IwTreeNodeRef<int> pNode) { return IsNodeNotOutside(pNode); }

    /// <summary> The whole surface of the cache that owns the node. </summary>
    internal static IwSurface GetNodeSurface(Performance.IwTreeNodeRef<int> pNode)
    { return ((IwSurfaceCacheRef)pNode.m_pTree.OwningTree).Surface; }

    /// <summary> Same as GetNodeSurface. </summary>
    internal static IwSurface GetOwningSurface(Performance.IwTreeNodeRef<int> pNode) { return GetNodeSurface(pNode); }

    /// <summary>
    /// True when the UV point belongs to the node's own patch: inside its UV domain, where an upper
    /// edge counts only if it is also the surface's upper edge, so a point shared by neighbouring
    /// patches is reported by one of them.
    /// </summary>
    internal static bool IsPatchInterior(Performance.IwTreeNodeRef<int> pNode, IwVector2d crUV)
    { IwSurfaceCacheRef cache = (IwSurfaceCacheRef)pNode.m_pTree.OwningTree;
      IwExtent2d dom = cache.GetAuxUVDomain(pNode.m_pData); IwExtent2d srfDom = cache.Surface.NaturalUVDomain;
      if (!dom.ContainsPoint2d(crUV)) { return false; }
      if (crUV.x == dom.Max.x && dom.Max.x < srfDom.Max.x) { return false; }
      if (crUV.y == dom.Max.y && dom.Max.y < srfDom.Max.y) { return false; }
      return true;
    }

    /// <summary> Same as IsPatchInterior. </summary>
    internal static bool IsInPatch(Performance.IwTreeNodeRef<int> pNode, IwVector2d crUV) { return IsPatchInterior(pNode, crUV); }

    /// <summary> Same as IsPatchInterior. </summary>
    internal static bool IsInUVDomain(Performance.IwTreeNodeRef<int> pNode, IwVector2d crUV) { return IsPatchInterior(pNode, crUV); }

    /// <summary> Check for exceptions in the surface solution. </summary>
    /// <param name="crBSS"> The surface. </param> 
    /// <param name="crUVDomain"> The surface domain. </param> 
    /// <param name="crCurve"> The 3D curve. </param> 
    /// <param name="crInterval"> The 3D curve domain. </param> 
    /// <param name="aeUConts"> U parameter continuities. </param> 
    /// <param name="aeVConts"> V parameter continuities. </param> 
    /// <param name="aeTConts"> T parameter continutiies. </param> 
    /// <param name="crSolution"> The core solution. </param> 
    /// <param name="rbKeepSolution"> true if keeping the solution. </param>
    public static void my_filter_solution(IwSurface crBSS, IwExtent2d crUVDomain, 
      Curve.IwCurve crCurve, IwExtent1d crInterval, 
      IwContinuityPair aeUConts, IwContinuityPair aeVConts, IwContinuityPair aeTConts, 
      IwSolution crSolution, out bool rbKeepSolution)
    { 
      // Solutions whose value is already below 1e-12 are kept at once, before any evaluation.
      rbKeepSolution = true; if (crSolution.m_vStart.m_dSolutionValue < 1e-12) { return; }
      IwVector3d[] curveDerivs = new IwVector3d[2];
      crCurve.Evaluate(crSolution.m_vStart[0], 1, true, curveDerivs);
      IwVector3d samplePoint = new IwVector3d();
      // The scale mixes the curve point with one fixed interior sample of the surface, so the
      // tolerance grows with model size; e.g. coordinates near 1000 give 1e-11 * 1001, about 1e-8.
      crBSS.EvaluatePoint(crUVDomain.Evaluate(0.456, 0.6789), out samplePoint);
      double scale = Math.Max(curveDerivs[0].MaxDimension, samplePoint.MaxDimension);
      if (crSolution.m_vStart.m_dSolutionValue < 1e-11 * (1 + scale)) { return; }
      IwVector2d uv = new IwVector2d(crSolution.m_vStart[1], crSolution.m_vStart[2]);
      IwVector3d du = new IwVector3d(); IwVector3d dv = new IwVector3d(); IwVector3d surfacePoint = new IwVector3d();
      crBSS.Evaluate1stDerivatives(uv, true, true, out surfacePoint, out du, out dv);
      // The cross product of the partials vanishes at degenerate points such as poles, so the
      // surface's own normal evaluation is used there instead.
      IwVector3d normal = du * dv; if (normal.LengthSquared() < 1e-24) { crBSS.EvaluateNormal(uv, true, true, out normal); }
      normal.Unitize();
      IwVector3d offset = curveDerivs[0] - surfacePoint;
      // A true perpendicular solution is kept: the offset runs along the surface normal and the
      // curve tangent is perpendicular to it, both within the 5 passed to the tests.
      if (normal.IsParallelTo(offset, 5.0)) { if (curveDerivs[1].IsPerpendicularTo(offset, 5.0)) { return; } }
      // At an open curve end (continuity ordinal 2 or less), a solution sitting on the start is
      // kept when the tangent points along the offset; the end uses the opposite sign.
      if ((int)aeTConts[0] <= 2) { if (IwMath.AreSame(crInterval.Min, crSolution.m_vStart[0])) { if (curveDerivs[1].Dot(offset) > 0) { return; } } }
      if ((int)aeTConts[1] <= 2) { if (IwMath.AreSame(crInterval.Max, crSolution.m_vStart[0])) { if (curveDerivs[1].Dot(offset) < 0) { return; } } }
      // The same end rule holds on open surface edges: a solution on a U or V bound is kept when
      // the offset points past that bound along du or dv.
      if ((int)aeUConts[0] <= 2)
      { IwVector2d minUV = crUVDomain.Min;
        if (IwMath.AreSame(minUV.x, crSolution.m_vStart[1])) { if (offset.Dot(du) < 0) { return; } } }
      if ((int)aeUConts[1] <= 2)
      { IwVector2d maxUV = crUVDomain.Max;
        if (IwMath.AreSame(maxUV.x, crSolution.m_vStart[1])) { if (offset.Dot(du) > 0) { return; } } }
      if ((int)aeVConts[0] <= 2)
      { IwVector2d minUV = crUVDomain.Min;
        if (IwMath.AreSame(minUV.y, crSolution.m_vStart[2])) { if (offset.Dot(dv) < 0) { return; } } }
      if ((int)aeVConts[1] <= 2)
      { IwVector2d maxUV = crUVDomain.Max;
        if (IwMath.AreSame(maxUV.y, crSolution.m_vStart[2])) { if (offset.Dot(dv) > 0) { return; } } }
      // Every solution that met none of the rules above is dropped.
      rbKeepSolution = false;
    }

    /// <summary> Returns a point corresponding to a control point. </summary> 
    /// <param name="pSur"> The surface. </param> 
    /// <param name="lUIndex"> The U index. </param> 
    /// <param name="lVIndex"> The V index. </param>
    public static IwVector2d my_get_uv_from_index(IwNurbsSurface pSur, int lUIndex, int lVIndex)
    {
      IwBSplineSurface splineSurface = new IwBSplineSurface(pSur, true);
      IwExtent2d domain = splineSurface.NaturalUVDomain;

      int lMaxU = pSur.NumUCtrlPts - 1;
      int lMaxV = pSur.NumVCtrlPts - 1;
      
      // Index to fraction of the domain; e.g. index 2 of 5 control points gives 2 / 4 = 0.5.
      double dAlphaU = lUIndex / (double)(lMaxU);
      double dAlphaV = lVIndex / (double)(lMaxV);

      // Boundary indices are pulled to 0.01 or 0.99 so a guess never starts exactly on the domain
      // edge.
      if(lUIndex == lMaxU)
      { dAlphaU = 0.99; }
      if(lUIndex == 0)
      { dAlphaU = 0.01; }
      
      if(lVIndex == lMaxV)
      { dAlphaV = 0.99; }
      if(lVIndex == 0)
      { dAlphaV = 0.01; }

      return domain.Evaluate(dAlphaU,dAlphaV);
    }

    /// <summary> Tests whether a control point index lies in the interior of the 
    /// control net, i.e. not on its boundary rows or columns. </summary>
    /// <param name="pSur"> The surface. </param> 
    /// <param name="lUIndex"> The U index. </param> 
    /// <param name="lVIndex"> The V index. </param>
    public static bool my_is_interior_point(IwNurbsSurface pSur, int lUIndex, int lVIndex)
    {
      if(lUIndex == 0)
      { return false; }
      if(lUIndex == (pSur.NumUCtrlPts - 1))
      { return false; }
      if(lVIndex == 0)
      { return false; }
      if(lVIndex == (pSur.NumVCtrlPts - 1))
      { return false; }

      return true;
    }

    /// <summary> This function checks a solution to see if it is an extremum solution or a local 
    /// extremum solution.  </summary> 
    /// <param name="pSur"> The surface. </param> 
    /// <param name="crTestPnt"> The reference point. </param>
    /// <param name="lUIndex"> The U index. </param> 
    /// <param name="lVIndex"> The V index. </param>
    public static bool my_is_local_minimum_point(IwNurbsSurface pSur, IwVector3d crTestPnt, int lUIndex, int lVIndex)
    {
      IwVector3d controlPoint = pSur.GetControlPoint(lUIndex, lVIndex);
      
      IwVector3d startVector = controlPoint - crTestPnt;
      
      // A control point that coincides with the test point is not reported as an extremum.
      if(startVector.LengthSquared() < 1e-12 * 1e-12)
      {
        return false;
      }

      int nearByCPs = 0;
      
      int lMaxU = pSur.NumUCtrlPts - 1;
      int lMaxV = pSur.NumVCtrlPts - 1;

      for(int iUIndex = 0; iUIndex <= lMaxU; iUIndex++)
      {
        for(int iVIndex = 0; iVIndex <= lMaxV; iVIndex++)
        {
          IwVector3d checkPoint = new IwVector3d();

          checkPoint = pSur.GetControlPoint(iUIndex, iVIndex);

          double dRatio;

          // Each control point is projected onto the ray from the test point through the chosen
          // control point; a ratio below 1 - 1e-6 means another control point lies nearer along
          // that ray, so the chosen one cannot be the extremum.
          IwGeometryUtilities.LineClosestPoint(crTestPnt, startVector, checkPoint, out dRatio);

          if(dRatio < (1.0 - 1e-6))
          {
            return false;
          }

          // Ratios within 0.01 of 1 are counted; the chosen point always counts itself, so a count
          // above one means another control point ties with it.
          if(System.Math.Abs(dRatio - 1.0) < 0.01)
          { nearByCPs++; }
        }
      }

      if(nearByCPs > 1)
      {
        return false;
      }

      return true;
    }
    
    /// <summary> Prepare a list of guesses for local solving.  
    /// This tends to be a tad heavy handed in its selection ( can spit one more guess 
    /// that we really need ), however it is much much safer to use the extra guess than 
    /// to reduce the guess number and omit the crucial guess. </summary> 
    /// <param name="pSurfaceNode"> The cached surface node. </param> 
    /// <param name="pPatch"> The cached patch. </param>
    /// <param name="crUVDomain"> The surface domain. </param>
    /// <param name="crTestPnt"> The point to use to generate the guesses. </param>
    /// <param name="eSolverOperation"> The intersect type. </param>
    /// <param name="sGuesses"> The resultant guesses. </param>
    /// <param name="lNumGuesses"> The number of resultant guesses. </param>
    /// <param name="rdBestAnswerSq"> The resultant raw answer. </param>
    public static void my_load_guesses_ref(Performance.IwTreeNodeRef<int> pSurfaceNode, 
      IwPatchRef pPatch, IwExtent2d crUVDomain, IwVector3d crTestPnt, 
      IwSolverOperationType eSolverOperation, 
      IwVector2d[] sGuesses, out int lNumGuesses, out double rdBestAnswerSq)
    {
      // These buffers hold 10 rows, are allocated on first use and are shared by every later call.
      if(s_alMaxUVIndex == null)
      { s_alMinUVIndex = new int[10, 2]; s_alMaxUVIndex = new int[10, 2]; s_adMinDistSq = new double[10]; s_adMaxDistSq = new double[10]; }
      IwSurface surface = GetOwningSurface(pSurfaceNode);
      IwSurfaceCacheRef cache = pSurfaceNode.m_pTree.OwningTree as IwSurfaceCacheRef;
      IwAssert.NotNull(cache);
      IwSurface bgbNurb = pPatch.GetSurface(cache);
      
      lNumGuesses = 0;
      rdBestAnswerSq = 0.0;
      
      // These operations use one guess: the test point is dropped to the tangent plane twice,
      // starting from the domain centre, clamping to the domain after each drop.
      if(eSolverOperation == IwSolverOperationType.Intersect
        || eSolverOperation == IwSolverOperationType.Minimize
        || eSolverOperation == IwSolverOperationType.Normalize)
      {
        IwVector2d cranch = crUVDomain.Evaluate(0.5, 0.5);
        IwVector3d crTestPntNormalized_again = crTestPnt;
        IwVector2d uv100;
        
        bgbNurb.DropPointToTangentPlane(cranch, true, true, crTestPntNormalized_again, out uv100);

        IwVector2d clamp200 = crUVDomain.ClampPoint2d(uv100);
        bgbNurb.DropPointToTangentPlane(clamp200, true, true, crTestPntNormalized_again, out uv100);
        clamp200 = crUVDomain.ClampPoint2d(uv100);

        sGuesses[0] = clamp200;
        IwVector3d solvePnt;
        bgbNurb.EvaluatePoint(clamp200, out solvePnt);
        rdBestAnswerSq = solvePnt.DistanceBetweenSquared(crTestPnt);
        
        lNumGuesses = 1;
        
        return;
      }

      // For analytic patches the four domain corners are sampled and the farthest one becomes the
      // single guess.
      if(pPatch is IwAnalyticPatchRef)
      {
        lNumGuesses = 1;
        for(double i = 0.0; i <= 1.0; i += 1.0)
        {
          for(double j = 0.0; j <= 1.0; j += 1.0)
          {
            IwVector2d vQuickCheck = crUVDomain.Evaluate(i, j);
            IwVector3d solvePntCheck;
            
            bgbNurb.EvaluatePoint(vQuickCheck, out solvePntCheck);
            
            double dMeasureFromCand = solvePntCheck.DistanceBetweenSquared(crTestPnt);
            // We want to find the max distance ( not the closest ).
            if(dMeasureFromCand > rdBestAnswerSq)
            { rdBestAnswerSq = dMeasureFromCand; sGuesses[0] = vQuickCheck; }
          }
        }
        return;
      }
    
      IwNurbsSurface pSur = (bgbNurb as IwBSplineSurface).NurbPointer;
      int ingredienti = 2;
      int waffle, d900;
      IwNURBSRef.find_net_extrema(pSur, crTestPnt,
        ingredienti, ref s_adMinDistSq, ref s_alMinUVIndex, ref s_adMaxDistSq, ref s_alMaxUVIndex, out waffle, out d900);
      IwVector2d uv300;
      
      if(eSolverOperation == IwSolverOperationType.Minimize 
        || eSolverOperation == IwSolverOperationType.Intersect
        || eSolverOperation == IwSolverOperationType.Normalize)
      {
        // Row 0 of s_alMinUVIndex supplies the control-net index pair turned into this guess.
        uv300 = my_get_uv_from_index(pSur, s_alMinUVIndex[0, 0], s_alMinUVIndex[0, 1]);
        sGuesses[lNumGuesses] = crUVDomain.ClampPoint2d(uv300);
        lNumGuesses++;
      }
      
      IwVector2d uv200;
      
      if(eSolverOperation == IwSolverOperationType.Maximize 
        || eSolverOperation == IwSolverOperationType.Normalize)
      {
        uv200 = my_get_uv_from_index(pSur, s_alMaxUVIndex[0, 0], s_alMaxUVIndex[0, 1]);
        sGuesses[lNumGuesses] = crUVDomain.ClampPoint2d(uv200);
        lNumGuesses++;
      }
      
      if(eSolverOperation == IwSolverOperationType.Minimize 
        || eSolverOperation == IwSolverOperationType.Normalize)
      {
        // Removing a count drops the guess added last, so these checks must follow both additions.
        if(!my_is_interior_point(pSur, s_alMinUVIndex[0, 0], s_alMinUVIndex[0, 1]))
        {
          if(my_is_local_minimum_point(pSur, crTestPnt, s_alMinUVIndex[0, 0], s_alMinUVIndex[0, 1]))
          {
            lNumGuesses--;
          }
        }
      }
      
      if(eSolverOperation == IwSolverOperationType.Maximize 
        || eSolverOperation == IwSolverOperationType.Normalize)
      {
        if(!my_is_interior_point(pSur, s_alMaxUVIndex[0, 0], s_alMaxUVIndex[0, 1]))
        {
          lNumGuesses--;
        }
      }
      
      // With no guesses left, rdBestAnswerSq stays at zero.
      if(lNumGuesses == 0)
      { return; }
      
      if(eSolverOperation == IwSolverOperationType.Minimize)
      {
        rdBestAnswerSq = s_adMaxDistSq[0];
      }
      
      if(eSolverOperation == IwSolverOperationType.Maximize)
      {
        rdBestAnswerSq = s_adMinDistSq[0];
      }
      
      // Maximize keeps the control-net guesses; Minimize and Normalize go on and replace them all
      // with one tangent-plane guess on the whole surface.
      if(eSolverOperation != IwSolverOperationType.Intersect
        && eSolverOperation != IwSolverOperationType.Minimize
        && eSolverOperation != IwSolverOperationType.Normalize)
      {
        //Do not process the surface parameter for maxmize solves.
        return;
      }
      
      IwVector2d niceMarker = crUVDomain.Evaluate(0.5,0.5);
      IwVector3d crPnt_again = crTestPnt;
      IwVector2d uv1000;

      surface.DropPointToTangentPlane(niceMarker, true, true, crPnt_again, out uv1000 );
      IwVector2d clamp199 = crUVDomain.ClampPoint2d(uv1000);
      surface.DropPointToTangentPlane(clamp199, true, true, crPnt_again, out uv1000 );
      clamp199 = crUVDomain.ClampPoint2d(uv1000);

      sGuesses[0] = clamp199;
      lNumGuesses = 1;
    }

    /// <summary> Convergence test used on found roots.  This test is a simple 
    /// test to see if these points are close enough to form a zero length connecting line
    /// segment. </summary> 
    /// <param name="crSurface"> The surface. </param> 
    /// <param name="crUV"> The assumed point. </param>
    /// <param name="crSolvedPoint"> The drop solution. </param>
    public static bool my_pass_sp_convergence_test(IwSurface crSurface,
      IwVector2d crUV, IwVector3d crSolvedPoint)
    {
      IwVector3d pnt = new IwVector3d();
      IwVector3d du = new IwVector3d();
      IwVector3d dv = new IwVector3d();
      
      crSurface.Evaluate1stDerivatives(crUV, true, true, out pnt, out du, out dv);
      
      IwVector3d normLine = du * dv;
      
      // A degenerate normal gives no line to test against, so the point is accepted.
      if(normLine.LengthSquared() < 1e-12 * 1e-12)
      { return true; }
      
      double resultingLength;
      IwGeometryUtilities.LineClosestPoint(pnt, normLine, crSolvedPoint, out resultingLength);
      
      // This is the gap between the solved point and the normal line at the uv; the squared limit
      // is 1e-12 * (1 + size), e.g. size 100 gives 1.01e-10, a distance near 1e-5.
      IwVector3d resultant = pnt + resultingLength * normLine - crSolvedPoint;
      
      double dScale = 1.0 + crSolvedPoint.MaxDimension;
      
      if(resultant.LengthSquared() > 1e-12 * dScale)
      {
        return false;
      }
      
      return true;
    }
    
    /// <summary> This is the main function used for local solving of surfaces.  It solves on the 
    /// surface itself and, optionally, on the boundary curves of the surface. </summary> 
    /// <param name="pSurfaceNode"> The cached surface node.</param> 
    /// <param name="pPatch"> The cached patch.</param> 
    /// <param name="crUVDomain"> The surface domain.</param> 
    /// <param name="aeUConts"> The U-direction continuity.</param> 
    /// <param name="aeVConts"> The V-direction continuity.</param> 
    /// <param name="crPoint"> The test point. </param> 
    /// <param name="d3dTolerance"> Used for rejecting intersect solutions that are too far away.</param> 
    /// <param name="eSolverOperation"> The operation type.</param> 
    /// <param name="bSolveForSurface"> Whether or not to solve the surface.</param> 
    /// <param name="bProcessBoundaryCurves"> Whether or not to process boundary curve solving.</param> 
    /// <param name="rSolutions"> The resultant solutions.</param> 
    public static void my_sp_local_solve_ref(Performance.IwTreeNodeRef<int> pSurfaceNode, 
      IwPatchRef pPatch, IwExtent2d crUVDomain, 
      IwContinuityPair aeUConts, IwContinuityPair aeVConts,
      IwVector3d crPoint, double d3dTolerance, IwSolverOperationType eSolverOperation, 
      bool bSolveForSurface, bool bProcessBoundaryCurves, 
      IwSolutionArray rSolutions)
    {
      IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize 
        || eSolverOperation == IwSolverOperationType.Intersect || eSolverOperation == IwSolverOperationType.Normalize);
      rSolutions.ReSet();
      // This guess buffer holds 10 entries and is reused across calls.
      if(s_aGuessUVs == null)
      { s_aGuessUVs = new IwVector2d[10]; }
      IwSurfaceCacheRef cache = pSurfaceNode.m_pTree.OwningTree as IwSurfaceCacheRef;
      IwAssert.NotNull(cache);
      IwSurface surface = cache.Surface;
      IwSurface bgbNurb = pPatch.GetSurface(cache);
      
      bool bIsNurbs = false;
      if( (bgbNurb as IwBSplineSurface) != null )
      { bIsNurbs = true; }
      
      IwSolverOperationType eMyIntersect = eSolverOperation;
      
      if(bSolveForSurface) // Solve for the surface itself...
      {
        IwVector2d[] boo = s_aGuessUVs;
        int belly;
        double ballet;
        my_load_guesses_ref(pSurfaceNode, pPatch, crUVDomain, crPoint,
          eSolverOperation, boo, out belly, out ballet);
        
        for(int i = 0; i < belly; i++)
        {
          IwSolution rgSolutionsUnit = new IwSolution();
          bool bGood;
          // A guess whose local solve throws is skipped; the remaining guesses are still tried.
          try
          {
            if(!cache.UsingApproximatedSubdivision())
            {
              bgbNurb.LocalPointSolve(crUVDomain, eMyIntersect, crPoint, boo[i], out bGood, ref rgSolutionsUnit);
            }
            else
            {
              surface.LocalPointSolve(crUVDomain, eMyIntersect, crPoint, boo[i], out bGood, ref rgSolutionsUnit);
            }
          }
          catch
          {
            continue;
          }
          
          // Intersect solutions whose value exceeds the 3D tolerance are rejected.
          if(bGood && eSolverOperation == IwSolverOperationType.Intersect 
            && (rgSolutionsUnit.m_vStart.m_dSolutionValue > d3dTolerance) )
          {
            bGood = false;
          }
          
          if(bGood)
          {
            // Solutions on the domain boundary must also pass the convergence test.
            if(IwMath.AreSame(rgSolutionsUnit.m_vStart[0], crUVDomain.Min.x)
                || IwMath.AreSame(rgSolutionsUnit.m_vStart[0], crUVDomain.Max.x)
                || IwMath.AreSame(rgSolutionsUnit.m_vStart[1], crUVDomain.Min.y)
                || IwMath.AreSame(rgSolutionsUnit.m_vStart[1], crUVDomain.Max.y))
            {
              IwVector2d crUV = new IwVector2d(rgSolutionsUnit.m_vStart[0], rgSolutionsUnit.m_vStart[1]);
              
              if(!my_pass_sp_convergence_test(bgbNurb, crUV, crPoint))
              {
                continue;
              }
            }
            
            rgSolutionsUnit.m_lNumVariables = 2;
            rSolutions.Add(rgSolutionsUnit);
            
            // Intersect and Minimize stop at the first accepted surface solution; Maximize and
            // Normalize collect every one.
            if(eSolverOperation == IwSolverOperationType.Intersect)
            {
              return;
            }
            
            if(eSolverOperation == IwSolverOperationType.Minimize)
            {
              return;
            }  
            
            // Maximize can collect  all of them to return the max
            // rather than only the first ( an assumed one ) that it returns.
          }
        }
      }
      
      // Side 0 is the minimum bound and side 1 the maximum; the maximum bound is solved only when
      // its continuity is Discontinuous.
      for(int sideIndex = 0; sideIndex < 2; sideIndex++)
      {
        if(bProcessBoundaryCurves)
        {
          if(eSolverOperation != IwSolverOperationType.Normalize)
          {
            // Do Constant Surface Solving
            if( (int)aeUConts[sideIndex] <= 2 )
            {
              // The U-direction iso curve at the bound is solved over the V range, starting from
              // its midpoint.
              if(sideIndex != 1 || aeUConts[sideIndex] == IwContinuityType.Discontinuous)
              {
                double uVal = crUVDomain.Min.x;
                bool bMin = true;
                if(sideIndex == 1)
                {
                  uVal = crUVDomain.Max.x;
                  bMin = false;
                }
                
                Curve.IwCurve bebsNurbCurve_null = null;
                if(bIsNurbs)
                {
                  bgbNurb.CreateIsoParametricCurve(IwSrfParamType.UDirection, uVal, 1e-12, out bebsNurbCurve_null);
                }
                else
                {
                  bebsNurbCurve_null = new Curve.IwIsoCurve(bgbNurb, IwSrfParamType.UDirection, uVal, bMin);
                }
                
                if(!bebsNurbCurve_null.IsDegenerate())
                {
                  IwExtent1d bebsDomain = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
                  
                  bool bSolved;
                  IwSolution solution = new IwSolution();
                  bebsNurbCurve_null.LocalPointSolve(bebsDomain, eMyIntersect, crPoint, 
                    null, null, null, 
                    bebsDomain.Evaluate(0.5), out bSolved, ref solution);
                  
                  if(bSolved && eSolverOperation == IwSolverOperationType.Intersect 
                    && (solution.m_vStart.m_dSolutionValue > d3dTolerance) )
                  {
                    bSolved = false;
                  }
                  
                  if(bSolved)
                  {
                    // The curve parameter becomes V and the fixed U bound is written into the
                    // first slot, giving a two-variable surface solution.
                    solution.m_vStart[1] = solution.m_vStart[0];
                    solution.m_vStart[0] = uVal;
                    solution.m_lNumVariables = 2;

                    rSolutions.Add(solution);
                  }
                }
              }
            }
          
            // Do Constant Surface Solving
            if( (int)aeVConts[sideIndex] <= 2 )
            {
              if(sideIndex == 1)
              {
                // On side 1 this skips the V edge for this side; side 1 is the last pass, so the
                // loop then ends.
                if(aeVConts[sideIndex] != IwContinuityType.Discontinuous)
                { continue; }
              }
              
              double vVal = crUVDomain.Min.y;
              bool bMin = true;
              if(sideIndex == 1)
              {
                vVal = crUVDomain.Max.y;
                bMin = false;
              }
              
              Curve.IwCurve bebsNurbCurve_null;
              if(bIsNurbs)
              {
                bgbNurb.CreateIsoParametricCurve(IwSrfParamType.VDirection, vVal, 1e-12, out bebsNurbCurve_null);
              }
              else
              {
                bebsNurbCurve_null = new Curve.IwIsoCurve(bgbNurb, IwSrfParamType.VDirection, vVal, bMin);
              }
              
              if(!bebsNurbCurve_null.IsDegenerate())
              {
                IwExtent1d bebsDomain = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
                
                bool bSolved;
                IwSolution solution = new IwSolution();
                bebsNurbCurve_null.LocalPointSolve(bebsDomain, eMyIntersect, crPoint,
                  null, null, null,
                  bebsDomain.Evaluate(0.5), out bSolved, ref solution);

                if(bSolved && eSolverOperation == IwSolverOperationType.Intersect 
                  && (solution.m_vStart.m_dSolutionValue > d3dTolerance) )
                {
                  bSolved = false;
                }
                
                if(bSolved)
                {
                  // The curve parameter stays in the first slot as U and the fixed V bound is
                  // written second.
                  solution.m_vStart[1] = vVal;
                  solution.m_lNumVariables = 2;

                  rSolutions.Add( solution );
                }
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Returns true only when the curve node and the Bezier surface node are shown unable to meet
    /// at a perpendicular; false means no decision.
    /// </summary>
    public static bool my_cs_are_perpen_disjoint_ref(Performance.IwTreeNodeRef<int> crCurveNode, 
      int surfaceNodeIndex, 
      Performance.IwTreeNodeRef<int> crSurfaceNode)
    {
      // Only for bezier surface nodes
      if( crSurfaceNode.m_eAuxDataType != IwAuxDataType.BezierSurface
          && crSurfaceNode.m_eAuxDataType != IwAuxDataType.BezierSurfaceHead)
      { return false; }

      IwSurfaceCacheRef crSurfaceCache = (IwSurfaceCacheRef)crSurfaceNode.m_pTree.OwningTree;
      
      Curve.IwCurveCacheRef crCurveCache = (Curve.IwCurveCacheRef)crCurveNode.m_pTree.OwningTree;

      IwVector3d axis;
      double angle;
      crSurfaceNode.m_sBBox.ComputeConeBoundTo(crCurveNode.m_sBBox, out axis, out angle);
      
      // A cone wider than 90 degrees rejects too little to be worth testing.
      if(angle > Math.PI / 2)
      {
        // Can not reject some with a cone angle of > 90 degrees
        // ( it's too conservative )
        return false;
      }

      IwPolarBox testBox;
      testBox = crSurfaceCache.GetNodePolarBox(surfaceNodeIndex);
      
      // If the surface node's polar box misses the cone, the two nodes cannot meet at a
      // perpendicular.
      if(testBox.IsDisjointWithCone(axis, angle))
      {
        return true;
      }

      if( crCurveNode.m_eAuxDataType != IwAuxDataType.BezierCurve
        && crCurveNode.m_eAuxDataType != IwAuxDataType.CurveData)
      { return false; }

      Curve.IwBezierSpanRef bezStruct = crCurveCache.GetBezierStruct(crCurveNode.m_pData);      

      IwVector3d pnt1 = new IwVector3d();
      IwVector3d pnt2 = new IwVector3d();
      IwExtent1d domain = new IwExtent1d();

      bezStruct.GetEnds(crCurveCache, ref pnt1, ref pnt2, ref domain);

      IwVector3d direction2 = pnt2 - pnt1;
      
      // Ends that coincide give no chord direction, so the curve-cone test is skipped.
      if(direction2.LengthSquared() > 1e-12 * 1e-12)
      {
        // m_dTurningAngleDeg is read in degrees; 3 degrees of padding are added, e.g. 10 degrees becomes 13
        // before the test.
        double angleCurveRad = bezStruct.m_dTurningAngleDeg * Math.PI / 180.0;
        double angleCurveRadPad = angleCurveRad + 3.0 * Math.PI / 180.0;

        if(IwGeometryUtilities.ConesAreDisjointPerpen(direction2, angleCurveRadPad, axis, angle))
        {
          return true;
        }
      }
      return false;
    }
  }
}
