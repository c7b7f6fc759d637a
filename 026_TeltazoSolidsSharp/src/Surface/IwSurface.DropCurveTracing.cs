/*
 * Traces a 3D curve into this surface's UV parameter space one step at a time. For each new curve
 * parameter, a next-point routine predicts a UV point from the previous UV point and its
 * derivative. It refines that guess with local normalize and intersect solves, falls back to a
 * global minimize solve, and then either unwraps periodic parameters or reports a jump across the
 * domain. It then drops the curve's 3D derivative through the offset surface to get the UV
 * derivative. A span test checks the cubic Hermite between two UV samples against the 3D curve, an
 * append routine turns accepted spans into control points and knots, and push, pop and look store
 * (t, UV, UV') records of five doubles on a stack.
 */
namespace Teltazo.SolidsSharp.Surface
{
  using System;
  using Teltazo.SolidsSharp.Curve;
  using Teltazo.SolidsSharp.Core;

  public abstract partial class IwSurface : IwAObject
  {
    ///To find the greatest distance from a point in space to a surface.
    ///The class IwGeometryUtilities provides a good set of generic geometric
    ///computational tools.
    public void my_test_point(IwExtent2d crUVDomain, IwVector2d crUVToTest, IwVector3d cr3DPointToTest,
                              double dApproxTol, out bool rbGoodPoint, out int reReasonIsBad, out double rdDistanceToSurfaceSquared)
    {
      // Both flags start as "bad point, reason 0", so every return path has them assigned.
      rbGoodPoint = false;
      reReasonIsBad = 0;
      IwVector3d surfacePoint = new IwVector3d();
      IwVector3d sVecU = new IwVector3d(); IwVector3d sVecV = new IwVector3d();
      // Evaluates the point and both partial derivatives at the UV clamped into the domain; their
      // product below serves as the normal direction.
      this.Evaluate1stDerivatives(crUVDomain.ClampPoint2d(crUVToTest), true, true, out surfacePoint, out sVecU, out sVecV);
      IwVector3d sNormal = sVecU * sVecV;
      // A squared length under 1.0e-24 means the partials give a normal shorter than 1e-12, as at
      // a degenerate point, so the surface's own normal evaluation is used instead.
      if (sNormal.LengthSquared() < 1.0e-24)
      {
        this.EvaluateNormal(crUVDomain.ClampPoint2d(crUVToTest), true, true, out sNormal);
        this.EvaluateNormal(crUVToTest, true, true, out sNormal);
      }
      // dMag is the parameter along the normal line through the surface point at which the test
      // point projects, and pPoint is that foot of the perpendicular.
      IwGeometryUtilities.LineClosestPoint(surfacePoint, sNormal, cr3DPointToTest, out double dMag);
      IwVector3d pPoint = surfacePoint + dMag * sNormal;
      // dTestVal is how far the test point lies off the normal line. Example: surface point at the
      // origin, normal (0,0,1), test point (0.001,0,5): the foot is (0,0,5) and dTestVal is 0.001,
      // which passes with tolerance 0.01 and reports a squared distance of 25.000001.
      double dTestVal = (pPoint - cr3DPointToTest).Length();
      if (dTestVal < dApproxTol)
      {
        rbGoodPoint = true;
        IwVector3d vec = cr3DPointToTest - surfacePoint;
        rdDistanceToSurfaceSquared = vec.LengthSquared();
        return;
      }
      // On failure the reason reported is 1 whichever branch runs, and the squared distance is
      // reported as 0.
      rbGoodPoint = false;

      if (!crUVDomain.ContainsPoint2d(crUVToTest))
      {
        reReasonIsBad = 1;
      }
      if (crUVDomain.IsPoint2dOnBoundary(crUVToTest, 1.0e-06))
      {
        reReasonIsBad = 1;
      }
      reReasonIsBad = 1;
      rdDistanceToSurfaceSquared = 0.0;
    }

    /// <summary>
    /// Returns 0 when a UV point for dCurrT is found, otherwise a nonzero reason. Both UV arrays
    /// hold the point in slot 0 and its derivative with respect to the curve parameter in slot 1.
    /// On success aCurrUV gets the solved point and the dropped derivative, and rOffset is left at
    /// the signed distance of the curve point from the surface.
    /// </summary>
    public int my_get_next_point_periodic_clamp(IwOffsetSurface rOffset, IwExtent2d crUVDomain, IwCurve crCurve, double dApproxTol,
                                                double dLastT, IwVector2d[] caLastUV,
                                                double dCurrT, IwVector2d[] aCurrUV,
                                                out double rdDistToSurfSq)
    {
      // Analytic surfaces use their periodic domain, narrowed to crUVDomain's corners normalized
      // into the period; any other surface wraps crUVDomain directly.
      IwPeriodicUVDomain prdUVDmn = new IwPeriodicUVDomain();
      if (this is IwAnalyticSurface)
      {
        prdUVDmn = (this as IwAnalyticSurface).PeriodicUVDomain;
        IwVector2d delta0 = prdUVDmn.NormalizePoint(crUVDomain.Min);
        IwVector2d delta1 = prdUVDmn.NormalizePoint(crUVDomain.Max);
        prdUVDmn.SetMinMax(delta0, delta1);
      }
      else
      {
        prdUVDmn = new IwPeriodicUVDomain(crUVDomain.Min, crUVDomain.Max);
      }
      double dT = dCurrT - dLastT;

      // Linear prediction from the previous step. Example: last UV (0.2,0.5), derivative (1,0) and
      // dT 0.1 give the guess (0.3,0.5), which is then clamped into the periodic domain.
      aCurrUV[0] = caLastUV[0] + dT * caLastUV[1];

      aCurrUV[0] = prdUVDmn.ClampPoint2d(aCurrUV[0]);

      // Pooled scratch storage, handed back in the finally block on every exit path.
      IwVector3d[] waTestPoints = IwVector3d.GetLittleVector3dArray();
      IwSolutionArray iSolutions = IwSolutionArray.RecycleSolution();
      try
      {
        // Fills slot 0 with the curve point and slot 1 with its first derivative; slot 1 is the
        // vector dropped into UV at the end.
        crCurve.Evaluate(dCurrT, 1, true, waTestPoints);
        IwVector3d wTrialPoint;
        EvaluatePoint(aCurrUV[0], out wTrialPoint);

        // How far the predicted UV lands from the curve point in 3D; it bounds the acceptable
        // solver residual below.
        double dMag = wTrialPoint.DistanceBetween(waTestPoints[0]);

        bool bPointOK;
        int nReason;

        //the pure natural point, modified for surface closures if needed
        my_test_point_periodic_clamp(crUVDomain, aCurrUV[0], waTestPoints[0], dApproxTol, out bPointOK, out nReason, out rdDistToSurfSq);

        //need a solution object to hold on to, but lets allow even bad points to be in it
        bool global_solve = false;
        // pSolution holds the local result and is replaced only if a global solve runs and returns
        // solutions.
        bool bPointSolved = false;
        IwSolution pSolution = new IwSolution();

        // Starts from the predicted UV; the intersect solve runs only when the normalize solve
        // fails or leaves a residual above tolerance.
        LocalPointSolve(crUVDomain, IwSolverOperationType.Normalize, waTestPoints[0], aCurrUV[0], out bPointSolved, ref pSolution);

        //if we didn't solve the normalize, or we don't have it exactly right from the initial guess ...
        if (!bPointSolved || pSolution.m_vStart.m_dSolutionValue > dApproxTol)
        {
          //... then do the intersect
          LocalPointSolve(crUVDomain, IwSolverOperationType.Intersect, waTestPoints[0], aCurrUV[0], out bPointSolved, ref pSolution);
        }

        //if the solution is far off the mark, assume its wrong
        if (pSolution.m_vStart.m_dSolutionValue > dMag * 2.0 && pSolution.m_vStart.m_dSolutionValue > dApproxTol)
        {
          // Example: dMag 0.01 and a residual of 0.05 with tolerance 0.001 exceed both bounds, so
          // the local answer is dropped and a global solve runs.
          bPointSolved = false;
        }

        //in the clamp version, there are more opportunities to clamp points, so we need a little loop
        int nNakedCornerReason = 0;
        // At most two passes. The second pass forces a global solve and turns on the closure
        // checks in both directions through jj == 1.
        for (int jj = 0; jj < 2; ++jj)
        {
          if (!bPointSolved)
          {
            // Declared outside the loop, so once a global solve has run, the break test below ends
            // the loop on that pass.
            global_solve = true;
            object hSurfaceOwner = SurfaceOwner;
            // The owner is restored on the exception path before the assertion and again
            // afterwards, so it is reset however the solve ends.
            SetOwner(null);
            try
            {
              GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, waTestPoints[0], 1e-12, null, IwSolutionRequestedType.All, iSolutions);
            }
            catch
            {
              SetOwner(hSurfaceOwner);
              IwAssert.Fails();
            }
            SetOwner(hSurfaceOwner);

            //need to pick the best one
            double dMembraneBest = 0.0;
            // The first global solution is the default. A later one wins only if its residual is
            // below tolerance and its UV L1 distance from the predicted point is smaller. Example:
            // with the guess at (0.3,0.5), a first solution at (0.9,0.5) scores 0.6, and a second
            // at (0.31,0.52) with a residual of 1e-5 scores 0.03 and replaces it.
            for (int ii = 0; ii < iSolutions.Size; ++ii)
            {
              IwSolution pTemp = iSolutions[ii];
              double dMembrane = Math.Abs(pTemp.m_vStart[0] - aCurrUV[0].x) + Math.Abs(pTemp.m_vStart[1] - aCurrUV[0].y);
              if (ii == 0)
              {
                dMembraneBest = dMembrane;
                pSolution = pTemp;
              }
              //the next test is because solution is a bit sloppy, so don't trust it sometimes
              else if (pTemp.m_vStart.m_dSolutionValue < dApproxTol && dMembrane < dMembraneBest)
              {
                dMembraneBest = dMembrane;
                pSolution = pTemp;
              }
            }
          }

          // pDelta measures the jump from the last accepted UV and pDeltaToMe the jump from the
          // prediction; both are taken before aCurrUV[0] is overwritten.
          IwPeriodicUVDomain pSurfaceDomain = PeriodicUVDomain;
          IwVector2d pWinningSrfPoint = new IwVector2d(pSolution.m_vStart[0], pSolution.m_vStart[1]);
          IwVector2d pDelta = pWinningSrfPoint - caLastUV[0];
          IwVector2d pDeltaToMe = pWinningSrfPoint - aCurrUV[0];
          aCurrUV[0] = pWinningSrfPoint;

          double epsilon = 1e-12;

          //if we are currently trying to close off the curve wait for this step (cool approach eh?) to see where to do it!
          if (IsClosed(crUVDomain, IwSrfParamType.UDirection) || jj == 1)
          {
            // For a full-period periodic U, a near-zero U derivative picks the period copy closest
            // to the last U. Otherwise U is shifted by whole periods to the side given by the
            // derivative's sign and to within one period. Example: period 6.283, last u 6.2,
            // positive derivative, solved u 0.1: one period is added, giving 6.383.
            if (pSurfaceDomain.IsPeriodicU && pSurfaceDomain.UInterval.IsFullPeriod)
            {
              double uPeriod = pSurfaceDomain.UPeriod;

              if (Math.Abs(caLastUV[1].x) < epsilon)
              {
                aCurrUV[0].x = pSurfaceDomain.UInterval.FindClosest(caLastUV[0].x, aCurrUV[0].x);
              }
              else
              {
                if (caLastUV[1].x < 0.0)
                {
                  // Negative direction: for example, last u 0.1 and solved u 6.2 become -0.083
                  // after one subtraction, so the traced curve keeps decreasing across the seam.
                  while (aCurrUV[0].x > (caLastUV[0].x + epsilon))
                  {
                    aCurrUV[0].x -= uPeriod;
                  }

                  while (Math.Abs(aCurrUV[0].x - caLastUV[0].x) > uPeriod + epsilon)
                  {
                    aCurrUV[0].x += uPeriod;
                  }
                }
                else
                {
                  while (aCurrUV[0].x < (caLastUV[0].x - epsilon))
                  {
                    aCurrUV[0].x += uPeriod;
                  }

                  while (Math.Abs(aCurrUV[0].x - caLastUV[0].x) > uPeriod + epsilon)
                  {
                    aCurrUV[0].x -= uPeriod;
                  }
                }
              }
            }
            else if ((Math.Abs(pDelta.x) > (crUVDomain.Max.x - crUVDomain.Min.x) / 1.5) &&
                 (Math.Abs(pDeltaToMe.x) > (crUVDomain.Max.x - crUVDomain.Min.x) / 1.5))
            {
              nNakedCornerReason = 1;
            }
          }

          // V is checked the same way, but only if U has not already failed.
          if (nNakedCornerReason == 0 && (IsClosed(crUVDomain, IwSrfParamType.VDirection) || jj == 1))
          {
            if (pSurfaceDomain.IsPeriodicV && pSurfaceDomain.VInterval.IsFullPeriod)
            {
              double vPeriod = pSurfaceDomain.VPeriod;

              if (Math.Abs(caLastUV[1].y) < epsilon)
              {
                aCurrUV[0].y = pSurfaceDomain.VInterval.FindClosest(caLastUV[0].y, aCurrUV[0].y);
              }
              else
              {
                if (caLastUV[1].y < 0.0)
                {
                  while (aCurrUV[0].y > (caLastUV[0].y + epsilon))
                  {
                    aCurrUV[0].y -= vPeriod;
                  }

                  while (Math.Abs(aCurrUV[0].y - caLastUV[0].y) > vPeriod + epsilon)
                  {
                    aCurrUV[0].y += vPeriod;
                  }
                }
                else
                {
                  while (aCurrUV[0].y < (caLastUV[0].y - epsilon))
                  {
                    aCurrUV[0].y += vPeriod;
                  }

                  while (Math.Abs(aCurrUV[0].y - caLastUV[0].y) > vPeriod + epsilon)
                  {
                    aCurrUV[0].y -= vPeriod;
                  }
                }
              }
            }
            else if ((Math.Abs(pDelta.y) > (crUVDomain.Max.y - crUVDomain.Min.y) / 1.5) &&
                 (Math.Abs(pDeltaToMe.y) > (crUVDomain.Max.y - crUVDomain.Min.y) / 1.5))
            {
              nNakedCornerReason = 1;
            }
          }

          if (nNakedCornerReason == 0)
          {
            // Retests the final, unwrapped UV against the curve point; a failing reason becomes
            // the return code.
            my_test_point_periodic_clamp(crUVDomain, aCurrUV[0], waTestPoints[0], dApproxTol, out bPointOK, out nReason, out rdDistToSurfSq);

            if (!bPointOK)
            {
              nNakedCornerReason = nReason;
            }
            //end of naked check...
          }

          // Stops when the point is good or a global solve has already been tried; otherwise the
          // state is reset so the second pass solves globally.
          if (nNakedCornerReason == 0 || global_solve)
          {
            break;
          }

          //the if-xx-need-to-close blocks didn't work, so try the global solve...
          bPointSolved = false;
          nNakedCornerReason = 0;
        }

        //now make sure the parametric solution ends the blasted thing on the curve!
        if (nNakedCornerReason == 0)
        {
          IwVector3d wNewPoint;
          EvaluatePoint(aCurrUV[0], out wNewPoint);
          // Signed distance from the curve point to the surface point, made negative when the
          // surface point lies along the normal from the curve point. For example, a surface point
          // 0.002 above along the normal gives -0.002.
          IwVector3d wDiff = wNewPoint - waTestPoints[0];
          double dDist = wDiff.Length();
          IwVector3d wNormal;      EvaluateNormal(aCurrUV[0], true, true, out wNormal);
          if (wNormal.Dot(wDiff) > 0.0)
          {
            dDist = -dDist;
          }
          rOffset.SetOffsetDistance(dDist);

          IwExtent2d offsetDomainUnbounded = rOffset.PeriodicUVDomainUnbounded;
          // Clamps into the offset surface's unbounded periodic domain before the drop.
          aCurrUV[0] = offsetDomainUnbounded.ClampPoint2d(aCurrUV[0]);

          IwVector2d nomalizedUVGuess = prdUVDmn.NormalizePoint(aCurrUV[0]);
          // Maps the curve derivative at the normalized UV into a UV derivative on the offset
          // surface, written to aCurrUV[1].
          if (rOffset.DropVector(nomalizedUVGuess, true, true, waTestPoints[1], out aCurrUV[1]) == IwStatus.Error)
          {
            bPointSolved = false;
            nNakedCornerReason = 0;
          }
        }

        return nNakedCornerReason;
      }
      finally
      {
        IwVector3d.RecycleLittleVector3dArray(waTestPoints);
        IwSolutionArray.RecycleSolution(iSolutions);
      }
    }

    /// <summary>
    /// Same stepping as the periodic variant on plain, unwrapped UV. A large jump during the first
    /// pass is accepted unless the domain is closed in that direction, and it is reported as reason
    /// 1 only when closed or during the second pass.
    /// </summary>
    public int my_get_next_point(IwOffsetSurface rOffset, IwExtent2d crUVDomain, IwCurve crCurve,
                                 double dApproxTol, double dLastT, IwVector2d[] caLastUV,
                                 double dCurrT, IwVector2d[] aCurrUV,
                                 out double rdDistToSurfSq)
    {
      double dT = dCurrT - dLastT;
      aCurrUV[0] = caLastUV[0] + dT * caLastUV[1];
      aCurrUV[0] = crUVDomain.ClampPoint2d(aCurrUV[0]);

      IwVector3d[] waTestPoints = IwVector3d.GetLittleVector3dArray();
      IwSolutionArray iSolutions = IwSolutionArray.RecycleSolution();
      try
      {
        crCurve.Evaluate(dCurrT, 1, true, waTestPoints);
        IwVector3d wTrialPoint = new IwVector3d();
        EvaluatePoint(aCurrUV[0], out wTrialPoint);

        double dMag = wTrialPoint.DistanceBetween(waTestPoints[0]);

        bool bPointOK;
        int nReason;

        //the pure natural point
        my_test_point(crUVDomain, aCurrUV[0], waTestPoints[0], dApproxTol, out bPointOK, out nReason, out rdDistToSurfSq);

        bool bPointSolved = false;
        IwSolution pSolution = new IwSolution();
        LocalPointSolve(crUVDomain, IwSolverOperationType.Normalize, waTestPoints[0], aCurrUV[0], out bPointSolved, ref pSolution);

        if (!bPointSolved || pSolution.m_vStart.m_dSolutionValue > dApproxTol)
        {
          //gotta do the full newton/raphson solution
          LocalPointSolve(crUVDomain, IwSolverOperationType.Intersect, waTestPoints[0], aCurrUV[0], out bPointSolved, ref pSolution);
        }

        //if the solution is far off the mark, assume its wrong
        if (pSolution.m_vStart.m_dSolutionValue > dMag * 2.0 && pSolution.m_vStart.m_dSolutionValue > dApproxTol)
        {
          bPointSolved = false;
        }

        //for natural UV the need-to-close-off stuff is usefull to try the intersect first
        int nNakedCornerReason = 0;
        for (int jj = 0; jj < 2; ++jj)
        {
          // Declared per pass here; the second pass sets it again because bPointSolved was
          // cleared.
          bool global_solve = false;
          if (!bPointSolved)
          {
            global_solve = true;
            //try the global solve... but do it with owner = NULL for sure otherwise it will loop forever, for example:
            //Curve on (right edge and top edge of polygon sketch with ridge on top within tolerance sampling)
            object hSurfaceOwner = SurfaceOwner;
            SetOwner(null);
            try
            {
              GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, waTestPoints[0], 1e-12, null, IwSolutionRequestedType.All, iSolutions);
            }
            catch
            {
              SetOwner(hSurfaceOwner);
              IwAssert.Fails();
            }
            SetOwner(hSurfaceOwner);

            //need to pick the best one
            double dMembraneBest = 0.0;
            for (int ii = 0; ii < iSolutions.Size; ++ii)
            {
              IwSolution pTemp = iSolutions[ii];
              double dMembrane = Math.Abs(pTemp.m_vStart[0] - aCurrUV[0].x) + Math.Abs(pTemp.m_vStart[1] - aCurrUV[0].y);
              if (ii == 0)
              {
                dMembraneBest = dMembrane;
                pSolution = pTemp;
              }
              //the next test is because solution is a bit sloppy, so don't trust it sometimes
              else if (pTemp.m_vStart.m_dSolutionValue < dApproxTol && dMembrane < dMembraneBest)
              {
                dMembraneBest = dMembrane;
                pSolution = pTemp;
              }
            }
          }

          IwVector2d pWinningSrfPoint = new IwVector2d(pSolution.m_vStart[0], pSolution.m_vStart[1]);
          IwVector2d pDelta = pWinningSrfPoint - caLastUV[0];
          IwVector2d pDeltaToMe = pWinningSrfPoint - aCurrUV[0];
          aCurrUV[0] = pWinningSrfPoint;

          // Uses the same two-thirds-of-width rule as the periodic variant, but without period
          // unwrapping.
          if ((Math.Abs(pDelta.x) > (crUVDomain.Max.x - crUVDomain.Min.x) / 1.5) &&
            (Math.Abs(pDeltaToMe.x) > (crUVDomain.Max.x - crUVDomain.Min.x) / 1.5))
          {
            if (IsClosed(crUVDomain, IwSrfParamType.UDirection) || jj == 1)
            {
              nNakedCornerReason = 1;
            }
          }

          if (nNakedCornerReason == 0 &&(Math.Abs(pDelta.y) > (crUVDomain.Max.y - crUVDomain.Min.y) / 1.5) &&
              (Math.Abs(pDeltaToMe.y) > (crUVDomain.Max.y - crUVDomain.Min.y) / 1.5))
          {
            if (IsClosed(crUVDomain, IwSrfParamType.VDirection) || jj == 1)
            {
              nNakedCornerReason = 1;
            }
          }

          if (nNakedCornerReason == 0)
          {
            my_test_point(crUVDomain, aCurrUV[0], waTestPoints[0], dApproxTol, out bPointOK, out nReason, out rdDistToSurfSq);

            if (!bPointOK)
            {
              nNakedCornerReason = nReason;
            }
            //end of naked check...
          }

          if (nNakedCornerReason == 0 || global_solve)
          {
            break;
          }
          //the if-xx-need-to-close blocks didn't work, so try the global solve...
          bPointSolved = false;
          nNakedCornerReason = 0;
        }

        if (nNakedCornerReason == 0)
        {
          IwVector3d wNewPoint = new IwVector3d();
          EvaluatePoint(aCurrUV[0], out wNewPoint);
          IwVector3d wDiff = wNewPoint - waTestPoints[0];
          double dDist = wDiff.Length();
          IwVector3d wNormal = new IwVector3d();
          EvaluateNormal(aCurrUV[0], true, true, out wNormal);
          if (wNormal.Dot(wDiff) > 0.0)
          {
            dDist = -dDist;
          }
          rOffset.SetOffsetDistance(dDist);

          IwExtent2d offsetDomainUnbounded = rOffset.PeriodicUVDomainUnbounded;
          aCurrUV[0] = offsetDomainUnbounded.ClampPoint2d(aCurrUV[0]);

          // The UV derivative comes from the offset surface at the clamped point, without
          // normalizing.
          rOffset.DropVector(aCurrUV[0], true, true, waTestPoints[1], out aCurrUV[1]);
        }
        return nNakedCornerReason;
      }
      finally
      {
        IwVector3d.RecycleLittleVector3dArray(waTestPoints);
        IwSolutionArray.RecycleSolution(iSolutions);
      }
    }

    /// <summary>
    /// When the last and current points both lie on the same domain edge, the derivative component
    /// across that edge is zeroed in both. Equal end values with zero tangents make the Hermite
    /// span constant in that coordinate, so the span stays on the edge.
    /// </summary>
    public static void my_fix_boundary_curves(IwExtent2d crUVDomain, IwVector2d[] aLastUV, IwVector2d[] aCurrUV)
    {
      if (IwMath.AreSame(aLastUV[0].x, crUVDomain.Min.x) && IwMath.AreSame(aCurrUV[0].x, crUVDomain.Min.x))
      {
        aLastUV[1].x = 0.0;
        aCurrUV[1].x = 0.0;
      }
      if (IwMath.AreSame(aLastUV[0].x, crUVDomain.Max.x) && IwMath.AreSame(aCurrUV[0].x, crUVDomain.Max.x))
      {
        aLastUV[1].x = 0.0;
        aCurrUV[1].x = 0.0;
      }
      if (IwMath.AreSame(aLastUV[0].y, crUVDomain.Min.y) && IwMath.AreSame(aCurrUV[0].y, crUVDomain.Min.y))
      {
        aLastUV[1].y = 0.0;
        aCurrUV[1].y = 0.0;
      }
      if (IwMath.AreSame(aLastUV[0].y, crUVDomain.Max.y) && IwMath.AreSame(aCurrUV[0].y, crUVDomain.Max.y))
      {
        aLastUV[1].y = 0.0;
        aCurrUV[1].y = 0.0;
      }
    }

    /// <summary>
    /// Passes a span when its two end points and three interior points of the UV Hermite lie close
    /// enough to the 3D curve. rdMaxDistToSurfSq reports the largest squared distance seen before
    /// any failure.
    /// </summary>
    public void my_test_span_accuracy(IwExtent2d crUVDomain, IwCurve crCurve,
                                      double dLastT, IwVector2d[] caLastUV,
                                      double dCurrT, IwVector2d[] caCurrUV,
                                      double dApproxTol, out bool rbSpanPassesTest,
                                      out double rdMaxDistToSurfSq)
    {
      rbSpanPassesTest = false;
      rdMaxDistToSurfSq = 0.0;

      IwPeriodicUVDomain prdUVDmn = new IwPeriodicUVDomain();
      if (this is IwAnalyticSurface)
      {
        prdUVDmn = (this as IwAnalyticSurface).PeriodicUVDomain;
        IwVector2d min = prdUVDmn.NormalizePoint(crUVDomain.Min);
        IwVector2d max = prdUVDmn.NormalizePoint(crUVDomain.Max);
        prdUVDmn.SetMinMax(min, max);
      }
      else
      {
        prdUVDmn = new IwPeriodicUVDomain(crUVDomain.Min, crUVDomain.Max);
      }
      double dT = dCurrT - dLastT;

      IwExtent1d natUInterval = crCurve.NaturalInterval;
      // Spans shorter than a thousandth of the curve's natural interval pass unchecked. Example:
      // for an interval of [0,10], any dT under 0.01.
      if (dT < (natUInterval.Max - natUInterval.Min) / 1000.0)
      {
        rbSpanPassesTest = true;
        return;
      }

      // Tangents are scaled by dT, so the cubic runs over 0..1 across the span, matching the
      // fractions evaluated below.
      IwHermiteCurve pCube = new IwHermiteCurve(
          caLastUV[0], caLastUV[1] * dT,
          caCurrUV[0], caCurrUV[1] * dT,
          3);

      IwVector3d wPoint;
      crCurve.EvaluatePoint(dLastT, out wPoint);

      bool bPointOK;
      int nReason;
      double dDistSq;
      // The end points are tested first, and a failure at either end rejects the span before any
      // interior sampling.
      my_test_point_periodic_clamp(crUVDomain, caLastUV[0], wPoint, dApproxTol, out bPointOK, out nReason, out dDistSq);

      rdMaxDistToSurfSq = Math.Max(rdMaxDistToSurfSq, dDistSq);
      if (!bPointOK)
      {
        rbSpanPassesTest = false;
        return;
      }

      crCurve.EvaluatePoint(dCurrT, out wPoint);

      my_test_point_periodic_clamp(crUVDomain, caCurrUV[0], wPoint, dApproxTol, out bPointOK, out nReason, out dDistSq);

      rdMaxDistToSurfSq = Math.Max(rdMaxDistToSurfSq, dDistSq);

      if (!bPointOK)
      {
        rbSpanPassesTest = false;
        return;
      }

      int nFractronSplits = 3;

      IwVector3d wFractronPointUV;
      IwVector3d wFractronPointTest;
      // The interior samples are at fractions 1/4, 1/2 and 3/4 of the span.
      for (int i = 0; i < nFractronSplits; ++i)
      {
        double dFractron = ((double)(i + 1)) / ((double)(nFractronSplits + 1));

        pCube.EvaluatePoint(dFractron, out wFractronPointUV);
        IwVector2d wUV = new IwVector2d(wFractronPointUV.x, wFractronPointUV.y);
        // An interior UV more than 1e-10 outside the domain fails the span; a point only slightly
        // outside is clamped and then tested.
        if (!prdUVDmn.ContainsPoint2d(wUV))
        {
          double value = prdUVDmn.MinimumDistance(wUV);
          if (value > 1e-10)
          {
            rbSpanPassesTest = false;
            return;
          }
          wUV = prdUVDmn.ClampPoint2d(wUV);
        }

        // The curve is sampled at the same fraction of the parameter span, so each UV sample is
        // paired with its own 3D point.
        crCurve.EvaluatePoint(dLastT + dFractron * dT, out wFractronPointTest);

        my_test_point_periodic_clamp(crUVDomain, wUV, wFractronPointTest, dApproxTol, out bPointOK, out nReason, out dDistSq);

        rdMaxDistToSurfSq = Math.Max(rdMaxDistToSurfSq, dDistSq);

        if (!bPointOK)
        {
          rbSpanPassesTest = false;
          return;
        }
      }
      rbSpanPassesTest = true;
    }

    /// <summary>
    /// Pushes one record of five doubles in the order t, u, v, du, dv; the pop and look routines
    /// read it back in reverse.
    /// </summary>
    public static void my_push_point(double dCurrT, IwVector2d[] aCurrUV, IwTArray<double> rStack)
    {
      rStack.Add(dCurrT);
      for (int ii = 0; ii < 2; ++ii)
      {
        rStack.Add(aCurrUV[ii].x);
        rStack.Add(aCurrUV[ii].y);
      }
    }

    public static void my_pop_stack(ref double rdCurrT, IwVector2d[] aCurrUV, IwTArray<double> rStack)
    {
      // A record needs five entries, so a shorter stack asserts.
      if (rStack.Size < 5)
      {
        IwAssert.Fails();
      }

      for (int ii = 0; ii < 2; ++ii)
      {
        // Reads in reverse push order: slot 1 y and x, then slot 0 y and x, then t.
        aCurrUV[1 - ii].y = rStack.LastElement;
        rStack.RemoveLast();
        aCurrUV[1 - ii].x = rStack.LastElement;
        rStack.RemoveLast();
      }

      rdCurrT = rStack.LastElement;
      rStack.RemoveLast();
    }

    /// <summary>
    /// Reads the top record as pop does but leaves the stack unchanged; i ends at Size - 5, the
    /// index of t.
    /// </summary>
    public static void my_stack_look(ref double rdCurrT, IwVector2d[] aCurrUV, IwTArray<double> rStack)
    {
      if (rStack.Size < 5)
      {
        IwAssert.Fails();
      }
      int i = rStack.Size - 1;
      for (int ii = 0; ii < 2; ++ii)
      {
        aCurrUV[1 - ii].y = rStack[i];
        i--;
        aCurrUV[1 - ii].x = rStack[i];
        i--;
      }

      rdCurrT = rStack[i];
    }

    /// <summary>
    /// Appends one span as a cubic Bezier segment: start, start + D0/3, end - D1/3 and end, with
    /// the UV derivatives scaled by dT. Example: start (0,0), derivative (2,0) and dT 0.5 give the
    /// inner point (0.333,0).
    /// </summary>
    public void my_add_to_curve(IwExtent2d crUVDomain,
                                IwVector2d[] caLastUV, IwVector2d[] caCurrUV,
                                double dLastT, double dCurrT,
                                IwTArray<IwVector3d> rCntrlPoly, IwTArray<double> rKnots, double dTolerance, IwTArray<IwCurve> sUVCurves)
    {
      double dT = dCurrT - dLastT;
      IwVector2d wStart = new IwVector2d(caLastUV[0]);
      IwVector2d wEnd = new IwVector2d(caCurrUV[0]);
      IwVector2d wStartDer = new IwVector2d(caLastUV[1] * dT);
      IwVector2d wEndDer = new IwVector2d(caCurrUV[1] * dT);
      IwVector2d wInControlPoint = wStart + wStartDer / 3.0;
      IwVector2d wOutControlPoint = wEnd - wEndDer / 3.0;

      // If the pending chain does not end at dLastT and at this span's start (within 1e-12), it is
      // flushed into sUVCurves and a new chain begins.
      if (rKnots.Size > 0)
      {
        IwVector3d wXend = new IwVector3d(wStart);
        if (Math.Abs(rKnots.LastElement - dLastT) > 1.0e-12 ||
            wXend.DistanceBetween(rCntrlPoly.LastElement) > 1.0e-12)
        {
          my_flush_curve(rCntrlPoly, rKnots, dTolerance, sUVCurves);
        }
      }

      // Only the end points are clamped; the inner control points keep the values computed from
      // the unclamped ends.
      if (this is IwAnalyticSurface)
      {
        IwPeriodicUVDomain prdUVDmn = (this as IwAnalyticSurface).PeriodicUVDomain;
        IwVector2d min = prdUVDmn.NormalizePoint(crUVDomain.Min);
        IwVector2d max = prdUVDmn.NormalizePoint(crUVDomain.Max);
        prdUVDmn.SetMinMax(min, max);
        wStart = prdUVDmn.ClampPoint2d(wStart);
        wEnd = prdUVDmn.ClampPoint2d(wEnd);
      }
      else
      {
        wStart = crUVDomain.ClampPoint2d(wStart);
        wEnd = crUVDomain.ClampPoint2d(wEnd);
      }

      // The first span also adds its start knot and start point, so the polygon holds 3 × (knots -
      // 1) + 1 points; two spans give 3 knots and 7 points.
      if (rKnots.Size == 0)
      {
        rKnots.Add(dLastT);
        rCntrlPoly.Add(new IwVector3d(wStart));
      }
      rKnots.Add(dCurrT);
      rCntrlPoly.Add(new IwVector3d(wInControlPoint));
      rCntrlPoly.Add(new IwVector3d(wOutControlPoint));
      rCntrlPoly.Add(new IwVector3d(wEnd));
      if (rCntrlPoly.Size == 2000)
      {
        IwAssert.Warning(A.ac.ij(10859));
      }
      // A polygon longer than 10000 points makes the assertion fail.
      if (rCntrlPoly.Size > 10000)
      {
        IwAssert.Fails();
      }
    }

    /// <summary>
    /// Drops a 3D curve into a 2D curve and/or splits into sub-curves
    /// </summary>
    public int DropCurve(IwCurve cr3dCurve, double dApproximationTolerance, out IwCurve droppedCurve)
    {
      // Uses the surface's natural UV domain and the curve's natural interval, and discards the
      // two returned values. It returns 1, with droppedCurve null, when the drop reports an error
      // or yields anything other than exactly one curve.
      droppedCurve = null;
      double dVal0;
      double dVal1;
      IwTArray<IwCurve> fUVCurves = new IwTArray<IwCurve>(2);
      if (DropCurve(this.NaturalUVDomain, cr3dCurve, cr3dCurve.NaturalInterval, dApproximationTolerance, out dVal0, out dVal1, fUVCurves) != 0 || fUVCurves.Size != 1)
      {
        return 1;
      }
      droppedCurve = fUVCurves[0];
      return 0;
    }
  }
}
