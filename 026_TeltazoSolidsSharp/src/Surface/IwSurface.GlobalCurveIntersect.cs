/*
 * Intersects this surface with a curve or a line and reduces the solver's raw hits to a compact
 * list of point and range solutions. GlobalCurveIntersect sends straight two-point curves to
 * GlobalLineIntersect. It then tries a cheap coincidence check. Failing both, it runs the
 * tree-based curve/surface solver, merges neighbouring hits that sample as lying on the surface,
 * and collapses tiny ranges. If any range covers a large share of the interval, it rebuilds the
 * answer from the trimmed overlap pieces. GlobalLineIntersect follows the same solve-then-merge
 * pattern for lines. GlobalCurveSolve maps an optional target distance to the squared value the
 * distance solver takes.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
  public abstract partial class IwSurface : IwAObject
  {
    public virtual void GlobalCurveIntersect(IwExtent2d crUVDomain, IwCurve crCurve, IwExtent1d crInterval, double dDistanceTolerance, IwSolutionArray rSolutions, bool justDetectCoincidence=false)
    {
      // The array is cleared first, so every return path below hands back only results from this
      // call.
      rSolutions.ReSet();
      var rCoincidentSolution = new IwSolution();
      var bIsCoincident = false;

      #region special case implementations

      // Only a degree-1, non-rational B-spline with exactly two control points, or an IwLine,
      // takes the line shortcut. Other B-splines fall through to the general path.
      if (crCurve is IwBSplineCurve || crCurve is IwLine)
      {
        var bspl = crCurve as IwBSplineCurve;
        if ((bspl != null && bspl.Degree==1 && bspl.NumberControlPoints==2 && !bspl.IsRational) || crCurve is IwLine)
        {
          // vector is index-1 derivative. (P1-P0)
          var cvec = IwVector3d.GetLittleVector3dArray();
          try
          {
            // With one derivative requested, cvec[0] gets the point at crInterval.Min and cvec[1]
            // gets the constant first derivative of the straight curve.
            crCurve.Evaluate(crInterval.Min, 1, true, cvec);
            // This turns cvec[0] into the point at parameter 0, so base + t * vector reproduces
            // the curve's own parameter t. For example, Min = 2, P(2) = (5,0,0) and derivative
            // (1,0,0) give a base of (3,0,0). Line solutions can then be returned directly in
            // curve parameters.
            cvec[0] = cvec[0] - crInterval.Min * cvec[1]; // Fix the offset so it passes through p0 not just vector P1-P0
            GlobalLineIntersect(crUVDomain, cvec[0], cvec[1], crInterval, false, dDistanceTolerance, rSolutions);
          }
          finally
          {
            // The scratch array is recycled in finally, so it goes back to the pool even if
            // evaluation or the line solve throws.
            IwVector3d.RecycleLittleVector3dArray(cvec);
          }
          return;
        }
      }

      #endregion

      #region special case coincidence implementation

      // A positive result here skips the tree solver entirely. So bIsCoincident is false whenever
      // control reaches the general path below.
      SimpleCoincidenceChecker(crUVDomain, crCurve, crInterval, dDistanceTolerance, out bIsCoincident, ref rCoincidentSolution);
      if (bIsCoincident)
      {
        // For detection only, one RangeOfValues solution with no values filled in is enough to
        // signal the overlap to the caller.
        if(justDetectCoincidence)
        {
          var solnj = new IwSolution();
          solnj.m_eSolutionType = IwSolutionType.RangeOfValues;
          rSolutions.Add(solnj);
          return;
        }
        var acur = new IwTArray<IwCurve>();
        double t0, t1;

        // acur receives the trimmed curve pieces that lie on the surface. t0 is later stored as
        // every piece's solution value.
        DropAndTrimCurve(crUVDomain, crCurve, crInterval, dDistanceTolerance, out t0, out t1, acur, false, false);


        // A lone composite piece may be a seam curve. GetBothSidesIfSeam can then add the matching
        // piece on the other side of the seam, so both get reported.
        if (acur.Size == 1)
        {
          if (acur[0] is IwUVCompositeCurve)
            (acur[0] as IwUVCompositeCurve).GetBothSidesIfSeam(acur);
        }

        var soln = new IwSolution();
        // Each piece becomes a range solution. Index 0 holds its natural-interval end, and indices
        // 1 and 2 hold the x and y of the piece evaluated there. These are the values later read
        // as a surface (u, v) pair.
        for (var i = 0; i < acur.Size; ++i)
        {
          var crvk = acur[i];
          var ivl = crvk.NaturalInterval;
          soln.m_lNumVariables = 3;
          soln.m_eSolutionType = IwSolutionType.RangeOfValues;
          var pt3d = new IwVector3d();
          crvk.EvaluatePoint(ivl.Min, out pt3d);
          soln.m_vStart.m_dSolutionValue = t0;
          soln.m_vStart[0] = ivl.Min;
          soln.m_vStart[1] = pt3d.x;
          soln.m_vStart[2] = pt3d.y;

          crvk.EvaluatePoint(ivl.Max, out pt3d);
          soln.m_vEnd.m_dSolutionValue = t0;
          soln.m_vEnd[0] = ivl.Max;
          soln.m_vEnd[1] = pt3d.x;
          soln.m_vEnd[2] = pt3d.y;

          rSolutions.Add(soln);
        }

        return;
      }

      #endregion

      var pSurfaceCacheRef = GetSurfaceCacheRef(this);
      IwAssert.NotNull(pSurfaceCacheRef);
      // The curve's cache and its tree are created on demand. The surface cache must already
      // exist, or the asserts fire.
      var pCurveCacheRef = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, crCurve);
      IwAssert.NotNull(pCurveCacheRef);
      var pCurveTreeRef = pCurveCacheRef.Tree;
      IwAssert.NotNull(pCurveTreeRef);
      var pSurfaceTreeRef = pSurfaceCacheRef.Tree;
      IwAssert.NotNull(pSurfaceTreeRef);

      var solver = new IwCSIGlobalSolverRef(pCurveTreeRef, pSurfaceTreeRef, bIsCoincident, crInterval, crUVDomain);
      solver.SolveIt(IwSolverOperationType.Intersect, IwSolutionRequestedType.All, dDistanceTolerance, 1.7976931348623158e+307, null, rSolutions);

        // Now compress the solutions regions into a single region, if possible.
        // This is by no means perfect but it does allow for simple spurious overlaps.

      var crUVExtents = crUVDomain.DiagonalVector;
      // is1 is the write index of the last kept solution and ir is the read index, so the merge
      // compacts rSolutions in place. The array is cut to is1 + 1 after the loop.
      var is1 = 0;
      var ir = 1;
      while (ir < rSolutions.Size)
      {
        var bTest = false;
        var bEndCrossed = false;
        var sln0 = rSolutions[is1];
        var v0 = sln0.m_vStart;
        // v0 is the trailing point of the kept solution: its end for a range, otherwise its start.
        if (sln0.m_eSolutionType == IwSolutionType.RangeOfValues)
          v0 = sln0.m_vEnd;

        var jr = ir;
        const double dEps = 1.0e-12;
        const double zEps = 1.0;
        // The match window scales with the parameter value. A start at 3.0 gives 1e-12 * (1 + 3) =
        // 4e-12.
        var dTol = dEps * (zEps + Math.Abs(rSolutions[ir].m_vStart[0]));
        // Only the unbroken run of following solutions whose start parameter lies within dTol of
        // v0 is scanned. Among them, the one nearest v0 in (u, v) by L1 distance is swapped into
        // slot ir, so the merge test below sees the closest continuation.
        for (var MyEnd = ir + 1; MyEnd < rSolutions.Size; ++MyEnd)
        {
          if (Math.Abs(v0[0] - rSolutions[MyEnd].m_vStart[0]) >= dTol) break;
          // Solution is close to the last one, See if the separation is smaller than the current jr.
          if (Math.Abs(rSolutions[jr].m_vStart[1] - v0[1]) + Math.Abs(rSolutions[jr].m_vStart[2] - v0[2])
            > Math.Abs(rSolutions[MyEnd].m_vStart[1] - v0[1]) + Math.Abs(rSolutions[MyEnd].m_vStart[2] - v0[2])) jr = MyEnd;
        }

        if (jr != ir)
        {
          var tempsln = rSolutions[jr];
          rSolutions[jr] = rSolutions[ir];
          rSolutions[ir] = tempsln;
        }

        var v1 = rSolutions[ir].m_vStart;
        var dll = Math.Abs(v1[1] - v0[1]);
        var dlr = Math.Abs(v1[2] - v0[2]);
        var dur = Math.Abs(v1[0] - v0[0]);
        // A jump that spans the whole domain width in u or in v at an unchanged parameter is
        // treated as a seam crossing and never merged.
        if (!(Math.Abs(dll - crUVExtents.x) < 1.0e-6 && dur < 1.0e-6) && !(Math.Abs(dlr - crUVExtents.y) < 1.0e-6 && dur < 1.0e-6))
        {
          // Merging is attempted only if v0 does not lie more than 1e-6 past the next start. A
          // smaller overrun is allowed but flagged by bEndCrossed, so a range end is not moved
          // backwards.
          if (! (v0[0] > v1[0] + 1.0e-6))
          {
            if (v0[0] > v1[0])
            {bEndCrossed = true;}

            var interval1 = new IwExtent1d(v0[0]);
            interval1.AddValue(v1[0]);

            var mid_pt3d = new IwVector3d();
            // The gap between the two parameters is sampled at two off-centre fractions. For a gap
            // of 2.0 to 3.0 these are 2.45678 and 2.65432. Both curve points must hit the surface
            // for the two solutions to be joined.
            crCurve.EvaluatePoint(interval1.Evaluate(0.45678), out mid_pt3d);
            var solveless = IwSolutionArray.RecycleSolution();
            try
            {
              GlobalPointSolve(crUVDomain, IwSolverOperationType.Intersect, mid_pt3d, dDistanceTolerance, null, IwSolutionRequestedType.All, solveless);
              if (solveless.Size > 0)
              {
                crCurve.EvaluatePoint(interval1.Evaluate(0.65432), out mid_pt3d);
                // solveless is reused for the second probe. Only its size after this call decides
                // bTest.
                GlobalPointSolve(crUVDomain, IwSolverOperationType.Intersect, mid_pt3d, dDistanceTolerance, null, IwSolutionRequestedType.All, solveless);
                if (solveless.Size > 0)
                  bTest = true;
              }
            }
            finally
            {
              IwSolutionArray.RecycleSolution(solveless);
            }
          }
        }

        if (bTest)
        {
          var solnZero = rSolutions[is1];
          var solni = rSolutions[ir];
          // The kept solution is widened to a range. A range successor with no overrun donates its
          // end, and a point successor becomes the new end.
          solnZero.m_eSolutionType = IwSolutionType.RangeOfValues;
          if (solni.m_eSolutionType == IwSolutionType.RangeOfValues)
          {
            if (!bEndCrossed)
            {
              solnZero.m_vEnd = solni.m_vEnd;
              if (solnZero.m_vStart[0] > solnZero.m_vEnd[0])
                IwAssert.Fails();
            }
          }
          else if (Math.Abs(solnZero.m_vStart[0] - solni.m_vStart[0]) < 1.0e-12)
          {
            // A point successor at the same parameter within 1e-12 adds nothing new, so the kept
            // entry is marked single-valued again.
            solnZero.m_eSolutionType = IwSolutionType.SingleValue;
          }
          else
          {
            solnZero.m_vEnd = solni.m_vStart;
            if (solnZero.m_vStart[0] > solnZero.m_vEnd[0])
            {
              // Start and end are swapped so that the start parameter never exceeds the end
              // parameter.
              var z = solnZero.m_vEnd;
              solnZero.m_vEnd = solnZero.m_vStart;
              solnZero.m_vStart = z;
            }
          }
          rSolutions[is1] = solnZero;
        }
        else
        {
          ++is1;
          var m = rSolutions[ir];
          // A successor that is not merged is copied into the next write slot.
          rSolutions.SetAt(is1, m);
        }
        ++ir;
      }

      // The guard keeps an empty array empty, since is1 + 1 would otherwise grow it to one entry.
      if (rSolutions.Size > 0)
        rSolutions.SetSize(is1 + 1);


      // OK. Now clean up our exclusion regions.
      {
        for (var k = 0; k < rSolutions.Size; ++k)
        {
          var s = rSolutions[k];
          if (s.m_eSolutionType == IwSolutionType.RangeOfValues)
          {
            // A range longer than 2% of the curve interval flags overlap. For an interval of
            // length 10, anything over 0.2 qualifies. This is the only place bIsCoincident can
            // become true on this path.
            if ((s.m_vEnd[0] - s.m_vStart[0]) > 0.02 * crInterval.Length)
              bIsCoincident = true; // 2% is considered large in this context.
            // A range under 1e-6 in parameter whose two curve points lie within 1% of the
            // tolerance collapses to a single value. It keeps whichever end has the smaller
            // solution value, with ties going to the end, and zeroes the other.
            if ((s.m_vEnd[0] - s.m_vStart[0]) < 1e-6)
            {
              var p0 = new IwVector3d();
              var p1 = new IwVector3d();
              crCurve.EvaluatePoint(s.m_vStart[0], out p0);
              crCurve.EvaluatePoint(s.m_vEnd[0], out p1);
              if (p0.DistanceBetween(p1) < (0.01 * dDistanceTolerance))
              {
                s.m_eSolutionType = IwSolutionType.SingleValue;
                if (s.m_vStart.m_dSolutionValue < s.m_vEnd.m_dSolutionValue)
                {
                  for (var q = 0; q < 3; ++q)
                    s.m_vEnd[q] = 0.0;
                  s.m_vEnd.m_dSolutionValue = 0.0;
                }
                else
                {
                  for (var q = 0; q < 3; ++q)
                  {
                    s.m_vStart[q] = s.m_vEnd[q];
                    s.m_vEnd[q] = 0.0;
                  }

                  s.m_vStart.m_dSolutionValue = s.m_vEnd.m_dSolutionValue;
                  s.m_vEnd.m_dSolutionValue = 0.0;
                }

                // The collapsed parameter is snapped onto a nearby interval end, using 1e-10 as
                // the snapping distance.
                s.m_vStart[0] = crInterval.SnapToEnd(s.m_vStart[0], 1.0e-10);
              }

              rSolutions[k] = s;
            }
          }
        }
      }

      #region Handle the "tangential" cases

      // Once overlap is flagged, the answer is rebuilt from two sources: point hits where the
      // curve truly crosses the surface, and the trimmed on-surface pieces as ranges.
      if (bIsCoincident)
      {
        var tmpSol = IwSolutionArray.RecycleSolution();
        try
        {
          // Let's pull out the curveSegments.
          for (var i = 0; i < rSolutions.Size; ++i)
          {
            var sln = rSolutions[i];
            if (sln.m_eSolutionType != IwSolutionType.RangeOfValues)
            {
              var derivs = IwVector3d.GetLittleVector3dArray();
              try
              {
                crCurve.Evaluate(sln.m_vStart[0], 1, true, derivs);
                var pr = new IwVector2d(sln.m_vStart[1], sln.m_vStart[2]);
                var nrm = new IwVector3d();
                EvaluateNormal(pr, true, true, out nrm);
                // A point is kept only if the curve tangent at it is not perpendicular to the
                // surface normal, with 2.0 passed as the tolerance. Tangential touches are dropped
                // because the range pieces cover them.
                if (!derivs[1].IsPerpendicularTo(nrm, 2.0))
                {
                  tmpSol.Add(sln);
                }
              }
              finally
              {
                IwVector3d.RecycleLittleVector3dArray(derivs);
              }
            }
          }

          var acur = new IwTArray<IwCurve>(2);

          double t0, t1;
          DropAndTrimCurve(crUVDomain, crCurve, crInterval, dDistanceTolerance, out t0, out t1, acur, false, false);

          if (acur.Size == 1)
          {
            if (acur[0] is IwUVCompositeCurve)
              (acur[0] as IwUVCompositeCurve).GetBothSidesIfSeam(acur);
          }

          // If the drop distance t0 exceeds the tolerance, the method returns with the merged list
          // from above left in rSolutions.
          if (t0 > dDistanceTolerance)
            return;
          
          for (var i = 0; i < acur.Size; ++i)
          {
            var crvk = acur[i];
            var ivl = crvk.NaturalInterval;
            var soln = new IwSolution();
            soln.m_lNumVariables = 3;
            soln.m_eSolutionType = IwSolutionType.RangeOfValues;
            var pts = new IwVector3d();
            crvk.EvaluatePoint(ivl.Min, out pts);
            soln.m_vStart.m_dSolutionValue = t0;
            soln.m_vStart[0] = ivl.Min;
            soln.m_vStart[1] = pts.x;
            soln.m_vStart[2] = pts.y;

            crvk.EvaluatePoint(ivl.Max, out pts);
            soln.m_vEnd.m_dSolutionValue = t0;
            soln.m_vEnd[0] = ivl.Max;
            soln.m_vEnd[1] = pts.x;
            soln.m_vEnd[2] = pts.y;

            tmpSol.Add(soln);
          }

          // rSolutions is replaced only if some piece was found. Otherwise the merged list stays
          // as it is.
          if (acur.Size != 0)
          {
            rSolutions.ReSet();
            var ntemp =rSolutions.Append(tmpSol);
          }
        }
        finally
        {
          IwSolutionArray.RecycleSolution(tmpSol);
        }

        return;
      }

      #endregion

    }

    public virtual void GlobalCurveSolve(IwExtent2d crUVDomain,
      IwCurve crCurve, IwExtent1d crInterval,
      IwSolverOperationType eSolverOperation,
      double dDistanceTolerance,
      double? cpdOptTargetDistance,
      IwVector3d[] cpOptVectors,
      IwSolutionRequestedType eSolutionRequested,
      IwSolutionArray rSolutions)
    {

      // Only these four operations are accepted. The branches below turn an optional target
      // distance into the squared value SolveIt takes.
      IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
        || eSolverOperation == IwSolverOperationType.Normalize);

      rSolutions.ReSet();

      var pSurfaceCacheRef = GetSurfaceCacheRef(this);
      IwAssert.NotNull(pSurfaceCacheRef);
      var pCurveCacheRef = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, crCurve);
      IwAssert.NotNull(pCurveCacheRef);
      var pCurveTreeRef = pCurveCacheRef.Tree;
      IwAssert.NotNull(pCurveTreeRef);
      var pSurfaceTreeRef = pSurfaceCacheRef.Tree;
      IwAssert.NotNull(pSurfaceTreeRef);

      var solver = new IwCSGlobalSolverRef(pCurveTreeRef, pSurfaceTreeRef, crInterval, crUVDomain);
      // With no target given, Minimize and the other accepted operations keep this large default
      // as the squared limit.
      var sqrOptTargetDistance = 1.7976931348623158e+307;
      if (eSolverOperation == IwSolverOperationType.AtGivenDistance)
      {
        IwAssert.IsTrue(cpdOptTargetDistance.HasValue);
        solver.SetAtDistance(cpdOptTargetDistance.Value);
      }
      if (eSolverOperation == IwSolverOperationType.Minimize)
      {
        if (cpdOptTargetDistance.HasValue) sqrOptTargetDistance = (cpdOptTargetDistance.Value * cpdOptTargetDistance.Value);
      }
      if (eSolverOperation == IwSolverOperationType.Maximize)
      {
        // Maximize starts from 0 rather than the large default, so without a target any distance
        // can count.
        sqrOptTargetDistance = 0.0;
        if (cpdOptTargetDistance.HasValue) sqrOptTargetDistance = (cpdOptTargetDistance.Value * cpdOptTargetDistance.Value);
      }
      if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
      {
        // The sign of the target is dropped before squaring. For example, -3 becomes 9.
        if (cpdOptTargetDistance.HasValue) sqrOptTargetDistance = Math.Abs(cpdOptTargetDistance.Value) * Math.Abs(cpdOptTargetDistance.Value);
      }

      solver.SolveIt(eSolverOperation, eSolutionRequested, dDistanceTolerance, sqrOptTargetDistance, cpOptVectors, rSolutions);
    }


    public virtual void GlobalLineIntersect(IwExtent2d crUVDomain,
      IwVector3d crLinePoint, IwVector3d crLineVector, IwExtent1d? cpOptLineInterval,
      bool bFireRay, double dDistanceTolerance, IwSolutionArray rSolutions)
    {
      // A zero direction cannot define a line, so it is asserted against before any solving.
      IwAssert.NotZeroVector(crLineVector);

      rSolutions.ReSet();

      var pSurfaceCacheRef = GetSurfaceCacheRef(this);
      IwAssert.NotNull(pSurfaceCacheRef);
      var pSurfaceTreeRef = pSurfaceCacheRef.Tree;
      IwAssert.NotNull(pSurfaceTreeRef);

      var solver = new IwLSIGlobalSolverRef(pSurfaceTreeRef, crUVDomain, crLinePoint, crLineVector, cpOptLineInterval, bFireRay, dDistanceTolerance);
      solver.SolveIt(IwSolverOperationType.Intersect, IwSolutionRequestedType.All, dDistanceTolerance, 1.7976931348623158e+307, null, rSolutions);

      // When firing a ray, only the first solution returned by the solver is kept.
      if (bFireRay)
        if (rSolutions.Size > 0)
          rSolutions.SetSize(1);

      // Now compress the solutions regions into a single region, if possible.
      // This is by no means perfect but it does allow for simple spurious overlaps.
      var ir = 0;
      // Here ir is the write index and is1 is the read index, the reverse of the naming in
      // GlobalCurveIntersect. Unlike there, every later solution within the window is considered,
      // not only an unbroken run.
      for (var is1 = 1; is1 < rSolutions.Size; is1++)
      {
        var bTest = false;
        var bEndCrossed = false;
        var sln0 = rSolutions[ir];
        var v0 = sln0.m_vStart;
        if (sln0.m_eSolutionType == IwSolutionType.RangeOfValues)
          v0 = sln0.m_vEnd;
        var jr = is1;
        var MyEnd = 1e-12 * (1.0 + Math.Abs(rSolutions[is1].m_vStart[0]));
        for (var j = is1 + 1; j < rSolutions.Size; j++)
        {
          // MyEnd is a tolerance, not an index. For a start parameter of 3.0 it is 4e-12.
          if (Math.Abs(v0[0] - rSolutions[j].m_vStart[0]) < MyEnd)
          {
            // Solution is close to the last one, See if the separation is smaller than the current jr.
            if ((Math.Abs(rSolutions[jr].m_vStart[1] - v0[1]) + Math.Abs(rSolutions[jr].m_vStart[2] - v0[2])) >
                (Math.Abs(rSolutions[j].m_vStart[1] - v0[1]) + Math.Abs(rSolutions[j].m_vStart[2] - v0[2]))) jr = j;
          }
        }

        if (jr != is1)
        {
          var tempsln = rSolutions[jr];
          rSolutions[jr] = rSolutions[is1];
          rSolutions[is1] = tempsln;
        }

        var v1 = rSolutions[is1].m_vStart;
        // As in the curve case, merging needs v0 to be no more than 1e-6 past the next start, and
        // any smaller overrun is flagged.
        if (!(v0[0] > v1[0] + 1.0e-6))
        {
          if (v0[0] > v1[0])
          {
            bEndCrossed = true;
          }

          var interval1 = new IwExtent1d(v0[0]);
          interval1.AddValue(v1[0]);

          var pt2d = new IwVector2d(v0[1], v0[2]);

          var ext_2d = new IwExtent2d(pt2d);
          ext_2d.AddPoint2d(new IwVector2d(v1[1], v1[2]));
          // The (u, v) box spanning the two solutions is padded by 1e-12 and then clipped to the
          // domain, so the local solve stays inside the surface domain.
          ext_2d.ExpandAbsolute(1.0e-12, 1.0e-12);
          // The solutions can lie outside of the domain.
          var chck = ext_2d.Intersect(crUVDomain, ref ext_2d);
          var interval = interval1;

          // Midpoint
          var mid_pt3d = crLinePoint + interval.Evaluate(0.5) * crLineVector;
          var mid_pt = ext_2d.Evaluate(0.5, 0.5);
          bool bPointOnSurface;
          var solvmin = new IwSolution();
          // The line point at the parameter midpoint is projected by a local minimize started from
          // the box centre. The two solutions merge only if a surface point is found within the
          // distance tolerance.
          LocalPointSolve(ext_2d, IwSolverOperationType.Minimize, mid_pt3d, mid_pt, out bPointOnSurface, ref solvmin);
          if(bPointOnSurface && solvmin.m_vStart.m_dSolutionValue <= dDistanceTolerance)
          {
            bTest = true;
          }
        }

        if (bTest)
        {
          // Found a neighbor to add!
          var s0 = rSolutions[ir];
          var si = rSolutions[is1];
          s0.m_eSolutionType = IwSolutionType.RangeOfValues;
          if (si.m_eSolutionType == IwSolutionType.RangeOfValues)
          {
            if (!bEndCrossed)
              s0.m_vEnd = si.m_vEnd;
          }
          else
          {
            // A point successor at the same parameter within 1e-12 leaves a single solution rather
            // than a range.
            if (Math.Abs(s0.m_vStart[0] - si.m_vStart[0]) < 1.0e-12)
              s0.m_eSolutionType = IwSolutionType.SingleValue; // Just a single solution 
            else
            {
              s0.m_vEnd = si.m_vStart;
              // Make sure that the extents are oriented correctly.
              if (s0.m_vStart[0] > s0.m_vEnd[0])
              {
                var z = s0.m_vEnd;
                s0.m_vEnd = s0.m_vStart;
                s0.m_vStart = z;
              }
            }
          }
          rSolutions[ir] = s0;
        }
        else
        {
          // Bump result pointer and write the next point.
          ir++;
          var si = rSolutions[is1];
          rSolutions.SetAt(ir, si);
        }
      }

      // rSolutions still has its uncompacted length here, because it is trimmed only at the end.
      // This check therefore runs whenever the solver returned more than one solution.
      if (rSolutions.Size > 1)
      {
        var soln = new IwSolution();
        // Just to be sure that you really don't have a degenerate case that needs trimming
        var bIsCoincidence = false;
        IwCurve c;
        var p1 = crLinePoint;
        var p2 = crLinePoint + crLineVector;
        // With no line interval given, the segment spans parameters 0 to 1, that is, from
        // crLinePoint to crLinePoint + crLineVector.
        var pinterval = new IwExtent1d(0.0, 1.0);
        if (cpOptLineInterval != null)
        {
          p1 = crLinePoint + cpOptLineInterval.Value.Min * crLineVector;
          p2 = crLinePoint + cpOptLineInterval.Value.Max * crLineVector;
          pinterval = cpOptLineInterval.Value;
        }

        try
        {
          IwCurve.CreateLineSegment(3, true /*is_3d*/, p1, p2, out c);
        }
        catch
        {
          // If the segment cannot be created, the method returns at once, before the final trim to
          // ir + 1.
          return;
        }

        // The segment is reparameterised to pinterval, so that coincidence and trimming results
        // come out in line parameters.
        c.EditParameterization(pinterval);
        {
          SimpleCoincidenceChecker(crUVDomain, c, pinterval, dDistanceTolerance, out bIsCoincidence, ref soln); // coincidence check
        }
        
       if(bIsCoincidence)
          {
            rSolutions.ReSet();
            double t0, t1;
            var acur = new IwTArray<IwCurve>(2);

            // On overlap, all point solutions are discarded and replaced by the trimmed on-surface
            // pieces, each reported as a range with t0 as its value.
            DropAndTrimCurve(crUVDomain, c, pinterval, dDistanceTolerance, out t0, out t1, acur, true, true);

            if (acur.Size == 1)
            {
              if (acur[0] is IwUVCompositeCurve)
              {
                (acur[0] as IwUVCompositeCurve).GetBothSidesIfSeam(acur);
              }
            }

            for (var i = 0; i < acur.Size; ++i)
            {
              var crvk = acur[i];
              var ivl = crvk.NaturalInterval;
              soln = new IwSolution();
              soln.m_lNumVariables = 3;
              soln.m_eSolutionType = IwSolutionType.RangeOfValues;
              var pts = new IwVector3d();
              crvk.EvaluatePoint(ivl.Min, out pts);
              soln.m_vStart.m_dSolutionValue = t0;
              soln.m_vStart[0] = ivl.Min;
              soln.m_vStart[1] = pts.x;
              soln.m_vStart[2] = pts.y;

              crvk.EvaluatePoint(ivl.Max, out pts);
              soln.m_vEnd.m_dSolutionValue = t0;
              soln.m_vEnd[0] = ivl.Max;
              soln.m_vEnd[1] = pts.x;
              soln.m_vEnd[2] = pts.y;

              rSolutions.Add(soln);
            }
            return;
          }
      }

      // Cuts the array down to the ir + 1 entries compacted above, and leaves an empty array
      // empty.
      if (rSolutions.Size > 0)
        rSolutions.SetSize(ir + 1);
    }

  }
}
