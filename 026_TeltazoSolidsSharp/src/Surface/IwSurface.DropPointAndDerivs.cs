/*
 * Maps 3D points, vectors and curves into a surface's (u,v) parameter space, and evaluates first
 * and second partial derivatives with fallbacks where a partial vanishes. DropIsoCurve checks
 * whether a 3D curve starts parallel to a u or v direction, finds candidate uv end points with
 * GlobalPointSolve, builds a straight uv line from start to end and accepts it only if sampled
 * surface points stay within tolerance of the curve. DropPoint solves globally, while
 * DropPointLocally polishes a guess and keeps whichever is closer. The tangent-plane and vector
 * drops, LiftVector and DropIsoCurve all read partials through Evaluate1stDerivatives. Several
 * methods fill lazily allocated static scratch arrays and copy their results out right after
 * evaluating.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Drawing;
using System.Linq;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Surfaces use a parametric evaluation i.e. f(u,v) to define points, normals and derivatives.
    /// </summary>
    public abstract partial class IwSurface : IwAObject
    {

        ///***************************************Methods*****************************************///

        #region  Public 

        /// <summary>
        /// Attempt to drop a 2D curve in u,v space onto a surface tracing it along a 3D-space path.
        /// </summary>
        /// <param name="crUVDomain">(In) u,v-domain of surface</param>
        /// <param name="cr3dCurve">(In) 3D-space target curve along which drop is to be made</param>
        /// <param name="crInterval">(In) Parameter interval over which to make the drop</param>
        /// <param name="crStartUVPoint">(In) Starting u,v point for the drop</param>
        /// <param name="dApproximationTolerance">(In) Tolerance to which the drop will be approximated</param>
        /// <param name="rbSuccessfulIsoDrop">(Out) Success or failure of the drop</param>
        /// <param name="rdMaxDistToSurf">(Out) Maximum distance from projected isoparametric curve on surface to input 3D-space curve</param>
        /// <param name="rpIsoCurve">(Out) u,v-space drop of the input curve</param>
        public void DropIsoCurve(IwExtent2d crUVDomain, IwCurve cr3dCurve, IwExtent1d crInterval, IwVector2d crStartUVPoint, double dApproximationTolerance, out bool rbSuccessfulIsoDrop, out double rdMaxDistToSurf, out IwCurve rpIsoCurve)
        {
            // Squared tolerance, so sample errors can be compared against squared lengths without
            // square roots.
            double dApproxTolSq;
            // Side flags passed to the surface derivative evaluation; the loop below sets all four
            // left/right combinations in turn.
            bool bUFromLeft = false;
            bool bVFromLeft = false;
            // Angle between the surface u-tangent and the curve tangent; the next variable holds
            // the same angle for the v-tangent.
            double dStartTangentVectorAngle;
            double dPositionAtWhichTangentsCompared;
            int irow;
            IwVector3d surface3dpoint;
            IwVector3d tie;
            IwLine rlinearGuessCurve;
            // Pooled array, handed back in the finally block on every exit; after each curve
            // Evaluate call, index 1 is read as the curve's first derivative.
            IwVector3d[] evalPoints = IwVector3d.GetLittleVector3dArray();
            try
            {
                // Outputs are set to failure first, so every early return reports a null curve,
                // false and zero distance.
                rpIsoCurve = null;
                rbSuccessfulIsoDrop = false;
                rdMaxDistToSurf = 0.0;
                dApproxTolSq = dApproximationTolerance * dApproximationTolerance;
                // Radians per degree (pi/180); one degree is also the angular tolerance for
                // calling two tangents parallel.
                double radiansPerDegree = 0.01745329251994329577;
                bool bTLeftEval = crInterval.GetTLeftEval(crInterval.Min);
                cr3dCurve.Evaluate(crInterval.Min, 1, bTLeftEval, evalPoints);
                // A tangent with squared length below 1e-24 is degenerate, so the code retries
                // slightly inside the interval, at fractions 1e-6 and then 1e-3 of it, still using
                // the start's left/right flag.
                if (evalPoints[1].LengthSquared() < (1.0e-24))
                {
                    cr3dCurve.Evaluate(crInterval.Evaluate(1.0e-06), 1, bTLeftEval, evalPoints);
                    if (evalPoints[1].LengthSquared() < (1.0e-24))
                    {
                        cr3dCurve.Evaluate(crInterval.Evaluate(1.0e-3), 1, bTLeftEval, evalPoints);
                        if (evalPoints[1].LengthSquared() < (1.0e-24))
                        {
                            // The curve has no usable tangent near its start, so the drop fails.
                            return;
                        }
                    }
                }
                IwVector3d surface3DuTangent = new IwVector3d();
                IwVector3d surface3DvTangent = new IwVector3d();
                IwVector2d startEndPointTangent = new IwVector2d();
                bool bParallelToUOrV = false;
                IwPeriodicUVDomain periodicDomain = PeriodicUVDomain;

                int i;
                // Tries the derivative side combinations left/left, left/right, right/right and
                // right/left, stopping at the first where the curve tangent lies within one degree
                // of plus or minus Su or Sv.
                for (i = 0; i < 4; i++)
                {
                    if (i == 0)
                    {
                        bUFromLeft = true;
                        bVFromLeft = true;
                    }
                    if (i == 1)
                    {
                        bUFromLeft = true;
                        bVFromLeft = false;
                    }
                    if (i == 2)
                    {
                        bUFromLeft = false;
                        bVFromLeft = false;
                    }
                    if (i == 3)
                    {
                        bUFromLeft = false;
                        bVFromLeft = true;
                    }


                    Evaluate1stDerivatives(crStartUVPoint, bUFromLeft, bVFromLeft, out surface3dpoint, out surface3DuTangent, out surface3DvTangent);

                    // Defaults of 90 degrees mean a zero-length surface tangent is never taken as
                    // parallel to the curve.
                    dStartTangentVectorAngle = (90.0 * radiansPerDegree);
                    dPositionAtWhichTangentsCompared = (90.0 * radiansPerDegree);
                    if (evalPoints[1].LengthSquared() < ((1.0e-24))) return;
                    if (surface3DuTangent.LengthSquared() > ((1.0e-24)))
                    {
                        surface3DuTangent.AngleBetweenInRadians(evalPoints[1], out dStartTangentVectorAngle);
                    }
                    if (surface3DvTangent.LengthSquared() > ((1.0e-24)))
                    {
                        surface3DvTangent.AngleBetweenInRadians(evalPoints[1], out dPositionAtWhichTangentsCompared);
                    }
                    // Curve tangent within one degree of Su: the curve runs in the +u direction,
                    // so the uv direction is (1,0).
                    if (dStartTangentVectorAngle < radiansPerDegree)
                    {
                        Evaluate1stDerivatives(crStartUVPoint, true, true, out surface3dpoint, out surface3DuTangent, out surface3DvTangent);
                        startEndPointTangent = new IwVector2d(1.0, 0.0);
                        bParallelToUOrV = true;
                        break;
                    }
                    // Angle within one degree of 180: the curve runs against Su, giving uv
                    // direction (-1,0).
                    if (dStartTangentVectorAngle > Math.PI - radiansPerDegree)
                    {
                        Evaluate1stDerivatives(crStartUVPoint, false, false, out surface3dpoint, out surface3DuTangent, out surface3DvTangent);
                        startEndPointTangent = new IwVector2d(-1, 0);
                        bParallelToUOrV = true;
                        break;
                    }
                    // The same tests against Sv give (0,1) here and (0,-1) below.
                    if (dPositionAtWhichTangentsCompared < radiansPerDegree)
                    {
                        Evaluate1stDerivatives(crStartUVPoint, true, true, out surface3dpoint, out surface3DuTangent, out surface3DvTangent);
                        startEndPointTangent = new IwVector2d(0, 1);
                        bParallelToUOrV = true;
                        break;
                    }
                    if (dPositionAtWhichTangentsCompared > Math.PI - radiansPerDegree)
                    {
                        Evaluate1stDerivatives(crStartUVPoint, false, false, out surface3dpoint, out surface3DuTangent, out surface3DvTangent);
                        startEndPointTangent = new IwVector2d(0, -1.0);
                        bParallelToUOrV = true;
                        break;
                    }
                }
                // No combination was parallel, so the curve is not treated as an isoparametric
                // line and failure is returned.
                if (!bParallelToUOrV) return;
                // The start uv goes into a 3D vector snapped to the domain, so it can be
                // subtracted from each snapped candidate end point below.
                IwVector3d uvStartActual = new IwVector3d(crStartUVPoint);
                SnapPointToIsoParametricDomain(crUVDomain, ref uvStartActual);
                IwVector3d endCurvePoint = new IwVector3d();
                // The curve's end point at crInterval.Max is the target of a global minimization
                // that asks for all nearest uv candidates.
                cr3dCurve.EvaluatePoint(crInterval.Max, out endCurvePoint);

                IwSolutionArray pSolutionArray;
                pSolutionArray = IwSolutionArray.RecycleSolution();

                try
                {

                    // Any exception from the solver is turned into a ComputationError throw.
                    GlobalPointSolve(
                        crUVDomain,
                        IwSolverOperationType.Minimize,
                        endCurvePoint,
                        dApproximationTolerance,
                        null, /* optTargetDistance */
                        IwSolutionRequestedType.All,
                        pSolutionArray);
                }
                catch
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }

                // An empty solution set also throws ComputationError.
                if (pSolutionArray.Size == 0)
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }
                else
                {
                    irow = 0;
                    // Candidates are tried in solver order; the first one that passes the sampling
                    // test is returned.
                    while (irow < pSolutionArray.Size)
                    {
                        IwVector2d endPointVector = new IwVector2d(pSolutionArray[irow].m_vStart[0], pSolutionArray[irow].m_vStart[1]);
                        IwSrfParamType eEndPoleDirection;
                        if (IsSingularity(endPointVector, out eEndPoleDirection))
                        {
                            //At a pole, force u (or v if the singularity
                            //lies in the v-direction).
                            if (eEndPoleDirection == IwSrfParamType.VDirection)
                            {
                                endPointVector.y = uvStartActual.y;
                            }
                            else
                            {
                                endPointVector.x = uvStartActual.x;
                            }
                        }
                        else
                        {
                            // On a closed direction, the coordinate that must not change is copied
                            // from the start. For example, with tangent (0,±1) on a surface closed
                            // in u, start u = 0 and a solved u = 1, x becomes 0, so the tie stays
                            // purely along v.
                            bool bClosedInUHandled = false;
                            if (IsClosed(crUVDomain, IwSrfParamType.UDirection))
                            {
                                if (IwMath.IsZero(Math.Abs(startEndPointTangent.y) - 1.0) == true)
                                {
                                    endPointVector.x = uvStartActual.x;
                                    bClosedInUHandled = true;
                                }

                            }
                            if (!bClosedInUHandled && IsClosed(crUVDomain, IwSrfParamType.VDirection))
                            {
                                if (IwMath.IsZero(Math.Abs(startEndPointTangent.x) - 1.0) == true)
                                {
                                    endPointVector.y = uvStartActual.y;
                                }

                            }
                        }
                        // The end uv is snapped the same way as the start, so the difference below
                        // compares like with like.
                        surface3dpoint = new IwVector3d(endPointVector);
                        SnapPointToIsoParametricDomain(crUVDomain, ref surface3dpoint);

                        // tie is the uv displacement from the start to this candidate end.
                        tie = surface3dpoint - uvStartActual;
                        // A candidate within 1e-6 of the start gives no direction and is skipped.
                        if (tie.Length() < 1.0e-06)
                        {
                            irow++;
                            continue;
                        }
                        // A candidate that moves in both u and v is not on an isoparametric line
                        // from the start; for example, tie (0.3,0) is kept but (0.3,0.01) is
                        // skipped.
                        if ((Math.Abs(tie.x) > 1.0e-06) && (Math.Abs(tie.y) > 1.0e-06))
                        {
                            irow++;
                            continue;
                        }
                        // tie becomes a unit uv direction, and iRatio is the uv distance per unit
                        // of curve parameter. For example, a uv distance of 0.5 over an interval
                        // of length 2 gives 0.25.
                        double dDistPerp = tie.Length();
                        tie /= (dDistPerp);
                        double dInterval = crInterval.Length;
                        double iRatio = dDistPerp / (dInterval);
                        // The origin is moved back by Min*iRatio along tie. For interval [2,4] and
                        // ratio 0.25, the origin is start - 0.5*tie, so origin + t*ratio*tie is
                        // the start at t = 2 and the end at t = 4.
                        rlinearGuessCurve = new IwLine(uvStartActual - (crInterval.Min * tie * iRatio), tie, crInterval, iRatio, 2);
                        IwAssert.NotNull(rlinearGuessCurve);
                        // Six samples at fractions 0, 0.2, ..., 1. The interior ones are shifted
                        // by alternating ∓0.03136 (0.1568*0.2), giving 0, 0.16864, 0.43136,
                        // 0.56864, 0.83136, 1.
                        int numberOfEvenlySpacedEvaluations = 6;
                        double increment = 1.0 / (numberOfEvenlySpacedEvaluations - 1);
                        double dParamDisplacment = ((0.1568) * increment);
                        double dMaxDistance = 0.0;
                        bool bErrToleranceExceeded = false;
                        for (int i2 = 0; i2 < numberOfEvenlySpacedEvaluations; ++i2)
                        {

                            double param = i2 * increment;
                            if ((i2 > 0) && (i2 < (numberOfEvenlySpacedEvaluations - 1)))
                            {
                                dParamDisplacment *= -1;
                                param += dParamDisplacment;
                            }
                            double t;
                            // The same parameter t is fed to the guess line and the 3D curve, so
                            // each sample compares matching points.
                            t = crInterval.Evaluate(param);
                            IwVector3d Pb = new IwVector3d();
                            rlinearGuessCurve.EvaluatePoint(t, out Pb);
                            // The line's x,y are a uv point; the surface point there is compared
                            // with the curve point.
                            IwVector2d testUV = new IwVector2d(Pb.x, Pb.y);
                            IwVector3d PbActual = new IwVector3d();
                            cr3dCurve.EvaluatePoint(t, out PbActual);
                            IwVector3d PbEstimate = new IwVector3d();
                            EvaluatePoint(testUV, out PbEstimate);
                            IwVector3d errorV = PbActual - PbEstimate;
                            // Any one sample beyond the tolerance rejects this candidate.
                            if (errorV.LengthSquared() > dApproxTolSq)
                            {
                                bErrToleranceExceeded = true;
                                break;
                            };
                            // dMaxDistance holds a squared error; the square root is taken only
                            // when the result is reported.
                            if (dMaxDistance < errorV.LengthSquared()) dMaxDistance = errorV.LengthSquared();
                        }

                        // Every sample passed, so the straight uv line is returned as the dropped
                        // curve with its largest error.
                        if (!bErrToleranceExceeded)
                        {
                            rbSuccessfulIsoDrop = true;
                            rdMaxDistToSurf = IwMath.Sqrt(dMaxDistance);
                            rpIsoCurve = rlinearGuessCurve;
                            return;
                        }
                        irow++;
                    }
                }

            }
            finally
            {
                // Returns the pooled array to its pool, including when an exception is thrown.
                IwVector3d.RecycleLittleVector3dArray(evalPoints);
            }
        }



        /// <summary>
        /// Convenience overload that discards the distance.
        /// </summary>
        public void DropPoint(IwVector3d pointToDrop, out IwVector2d parameterSpacePoint)
        {
            double distanceToSurface;
            DropPoint(pointToDrop, out parameterSpacePoint, out distanceToSurface);
        }

        public void DropPoint(IwVector3d pointToDrop, out IwVector2d parameterSpacePoint, out double distanceToSurface)
        {
            double distanceTolerance;
            IwSolutionArray solutions;
            IwExtent2d naturalUVDomain;
            IwSolution solu;
            naturalUVDomain = NaturalUVDomain;
            // The tolerance grows with the point's MaxDimension; a value of 1000 gives 1.0e-6*1001
            // ≈ 1.0e-3.
            distanceTolerance = 1.0e-6 * (1 + pointToDrop.MaxDimension);
            solutions = IwSolutionArray.RecycleSolution();
            // Global minimization over the whole natural domain, requesting a single closest
            // solution.
            GlobalPointSolve(
                naturalUVDomain,
                IwSolverOperationType.Minimize,
                pointToDrop,
                distanceTolerance,
                null, /* optTargetDistance */
                IwSolutionRequestedType.Single,
                solutions);
            // An empty solution set is reported through IwAssert.Fails before solution 0 is read.
            if (solutions.Size == 0)
            {
                IwAssert.Fails();
            }
            solu = solutions[0];
            parameterSpacePoint.x = solu.m_vStart[0];
            parameterSpacePoint.y = solu.m_vStart[1];
            // The minimized solution value is returned as the distance to the surface.
            distanceToSurface = solu.m_vStart.m_dSolutionValue;
        }

        /// <summary>
        /// Polishes guessUV with a local solve and returns whichever uv is strictly closer: the
        /// solved point or the guess. For example, a guess at distance 0.2 beats a solution at
        /// 0.25.
        /// </summary>
        public IwVector2d DropPointLocally(IwVector3d pointToDrop, IwVector2d guessUV, out double distanceToSurface)
        {
            double originalDistance;
            IwVector3d originalSurfacePoint;
            EvaluatePoint(guessUV, out originalSurfacePoint);
            originalDistance = originalSurfacePoint.DistanceBetween(pointToDrop);

            bool bSuccess;
            IwSolution solu = new IwSolution();

            LocalPointSolve(
                NaturalUVDomain,
                IwSolverOperationType.Minimize,
                pointToDrop,
                guessUV,
                out bSuccess,
                ref solu);

            if (bSuccess)
            {
                if (solu.m_vStart.m_dSolutionValue < originalDistance)
                {

                    distanceToSurface = solu.m_vStart.m_dSolutionValue;
                    
                    IwVector2d result = new IwVector2d(solu.m_vStart[0], solu.m_vStart[1]);
                    return result;

                }
                else
                { 
                    distanceToSurface = originalDistance;
                    return guessUV;
                }
            }
            else
            {
                distanceToSurface = originalDistance;
                return guessUV;
            }

        }


        /// <summary>
        /// The base version has no fast path: it returns false and leaves rSolutions untouched, so
        /// callers need another method unless a subclass overrides it.
        /// </summary>
        public virtual bool DropPointFast(
            IwExtent2d crUVDomain,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            IwVector3d? cpOptInteriorPointingVector,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions)
        {
            return false;
        }

        /// <summary>
        /// Projects a point in 3-Space to a surface's Tangent plane.
        /// </summary>
        public virtual void DropPointToTangentPlane(
            IwVector2d crUV,
            bool bUFromLeft,
            bool bVFromLeft,
            IwVector3d caPointToDrop,
            out IwVector2d aResultingUVPoint)
        {

            // These buffers are made once per thread and reused on every call.
            if (s_aDropPoints == null)
            {
                s_aDropPoints = new IwVector3d[1];
                s_aDroppedUVs = new IwVector2d[1];
            }
            s_aDropPoints[0] = caPointToDrop;
            // Wraps the single point into the shared one-element arrays and reads the result back
            // straight away, before any other call can reuse them.
            DropPointsToTangentPlane(crUV, bUFromLeft, bVFromLeft, 1, s_aDropPoints, s_aDroppedUVs);
            aResultingUVPoint = s_aDroppedUVs[0];
        }


        /// <summary>
        /// Writes each point's projection onto the tangent plane at crUV as a uv point, crUV plus
        /// the offset split along Su and Sv.
        /// </summary>
        public virtual void DropPointsToTangentPlane(
            IwVector2d crUV,
            bool bUFromLeft,
            bool bVFromLeft,
            int lNumPointsToDrop,
            IwVector3d[] caPointsToDrop,
            IwVector2d[] aResultingUVPoints)
        {
            IwVector3d aPoint;
            IwVector3d aDU;
            IwVector3d aDV;

            Evaluate1stDerivatives(crUV, bUFromLeft, bVFromLeft, out aPoint, out aDU, out aDV);
            // With a degenerate partial the plane cannot be split into u and v parts, so every
            // point maps to crUV unchanged.
            if (aDU.LengthSquared() < (1.0e-24) || aDV.LengthSquared() < (1.0e-24))
            {
                for (int i = 0; i < lNumPointsToDrop; i++)
                {
                    aResultingUVPoints[i] = crUV;
                }
                return;
            }
            IwVector3d rdUUnit, rdVUnit, rCrossP;
            rdUUnit = aDU;
            rdVUnit = aDV;
            rdUUnit.Unitize();
            rdVUnit.Unitize();
            // The product of the unit tangents serves as the plane normal; if the tangents are
            // nearly parallel, the surface's own normal is used instead.
            rCrossP = rdUUnit * rdVUnit;
            if (rCrossP.LengthSquared() < (1.0e-24))
            {
                EvaluateNormal(crUV, bUFromLeft, bVFromLeft, out rCrossP);
            }
            rCrossP.Unitize();
            IwVector3d rPlanePoint = new IwVector3d(0.0, 0.0, 0.0);
            for (int i = 0; i < lNumPointsToDrop; ++i)
            {
                IwVector3d rOffset = caPointsToDrop[i] - aPoint;
                // Keeps only the offset's component in the tangent plane; a zero result means the
                // point lies on the normal line through aPoint and maps to crUV.
                IwVector3d rNormalOffset = rOffset.ProjectToPlane(rCrossP);
                if (rNormalOffset.LengthSquared() < (1.0e-24))
                {
                    aResultingUVPoints[i] = crUV;
                    continue;
                }
                // Each plane contains the normal and one tangent. Meeting the aDU line with the
                // plane through the offset that contains Sv gives the u step du, and likewise for
                // the v step dv, so that offset = du*Su + dv*Sv.
                IwVector3d rDUTangentPlaneNormal = rCrossP * rdVUnit;
                IwVector3d rDVTangentPlaneNormal = rCrossP * rdUUnit;
                try
                {
                    bool planeEvaluationFailed;
                    // If an intersection fails or throws, the point skips the final addition of
                    // crUV below.
                    if (!IwGeometryUtilities.LinePlaneIntersect(rPlanePoint, aDU, rNormalOffset, rDUTangentPlaneNormal, out aResultingUVPoints[i].x, out planeEvaluationFailed))
                    {
                        continue;
                    }
                    if (planeEvaluationFailed)
                    {
                        continue;
                    }
                    if (!IwGeometryUtilities.LinePlaneIntersect(rPlanePoint, aDV, rNormalOffset, rDVTangentPlaneNormal, out aResultingUVPoints[i].y, out planeEvaluationFailed))
                    {
                        continue;
                    }
                    if (planeEvaluationFailed)
                    {
                        continue;
                    }

                }
                catch
                {
                    continue;

                }
                // The intersections give parameter steps, and adding crUV makes them absolute; for
                // example, (0.5,0.5) plus (0.1,-0.2) gives (0.6,0.3).
                aResultingUVPoints[i] = crUV + aResultingUVPoints[i];

            }
            return;
        }


        /// <summary>
        /// Single-vector form of DropVectors using fresh one-element arrays, returning its status.
        /// </summary>
        public virtual IwStatus DropVector(
            IwVector2d crUV,
            bool bUFromLeft,
            bool bVFromLeft,
            IwVector3d caVectorToDrop,
            out IwVector2d aResultingUVVector)
        {
            IwVector3d[] vectorsToDrop = new IwVector3d[] { caVectorToDrop };
            IwVector2d[] resultingUVVectors = new IwVector2d[1];
            IwStatus status = DropVectors(crUV, bUFromLeft, bVFromLeft, 1, vectorsToDrop, resultingUVVectors);
            aResultingUVVector = resultingUVVectors[0];
            return status;
        }


        public void LiftVector(
            IwVector2d uv,
            bool bUFromLeft,
            bool bVFromLeft,
            IwVector2d vectorToLift,
           out IwVector3d liftedVector)
        {
            IwVector3d rPoint,
                       rDU,
                       rDV;

            Evaluate1stDerivatives(uv,
                                   bUFromLeft,
                                   bVFromLeft,
                                   out rPoint,
                                   out rDU,
                                   out rDV);

            // Maps a uv direction into 3D as a combination of the partials; for example, (2,0)
            // lifts to 2*Su.
            liftedVector = rDU * vectorToLift.x + rDV * vectorToLift.y;
        }

        public virtual IwStatus DropVectors(
            IwVector2d crUV,
            bool bUFromLeft,
            bool bVFromLeft,
            int lNumVectorsToDrop,
            IwVector3d[] caVectorsToDrop,
            IwVector2d[] aResultingUVVectors)
        {
            IwVector3d unusedPoint;
            IwVector3d rDUU;
            IwVector3d rDVV;
            Evaluate1stDerivatives(crUV, bUFromLeft, bVFromLeft, out unusedPoint, out rDUU, out rDVV);
            // Only the partials are needed; the vector decomposition itself is done by
            // iwsurf_DropVectors.
            return iwsurf_DropVectors(rDUU, rDVV, lNumVectorsToDrop, caVectorsToDrop, aResultingUVVectors);
        }

        public void Evaluate1stDerivativesWithPartial(
             IwVector2d crUV,
             bool bUFromLeft,
             bool bVFromLeft,
             out IwVector3d rPoint,
             out IwVector3d rDU,
             out IwVector3d rDV,
             out IwVector3d rDUV)
        {
            // Uses its own scratch array, separate from Evaluate1stDerivatives. Unlike that
            // method, it has no fallback for a vanishing partial.
            if (s_aScratchDerivatives1 == null)
            {
                s_aScratchDerivatives1 = new IwVector3d[2, 2];
            }

            IwVector3d[,] pSurfaceEvaluation = s_aScratchDerivatives1;
            // The [2,2] result is indexed by derivative order: [i,j] is the i-th u and j-th v
            // derivative, so [1,1] is the mixed partial.
            Evaluate(crUV, 1, 1, bUFromLeft, bVFromLeft, false, s_aScratchDerivatives1);
            rPoint = pSurfaceEvaluation[0, 0];
            rDU = pSurfaceEvaluation[1, 0];
            rDV = pSurfaceEvaluation[0, 1];
            rDUV = pSurfaceEvaluation[1, 1];
        }
        

        public void Evaluate1stDerivatives(
              IwVector2d crUV,
              bool bUFromLeft,
              bool bVFromLeft,
              out IwVector3d rPoint,
              out IwVector3d rDU,
              out IwVector3d rDV)
        {
            // Has its own lazily created scratch array; values are copied out immediately after
            // each Evaluate, and later evaluations overwrite the array.
            if (s_aScratchDerivatives2 == null)
            {
                s_aScratchDerivatives2 = new IwVector3d[2, 2];
            }
            IwVector3d[,] pSurfaceEvaluation = s_aScratchDerivatives2;
            Evaluate(crUV, 1, 1, bUFromLeft, bVFromLeft, true, s_aScratchDerivatives2);
            rPoint = pSurfaceEvaluation[0, 0];
            rDU = pSurfaceEvaluation[1, 0];
            rDV = pSurfaceEvaluation[0, 1];
            /*
             * Workaround for unevaluable surfaces.
             */
            if (((Math.Abs(rDU.x) + Math.Abs(rDU.y)) + Math.Abs(rDU.z) <= (1.0e-12)) ||
                        (((Math.Abs(rDV.x) + Math.Abs(rDV.y)) + Math.Abs(rDV.z) <= (1.0e-12))))
            {
                // The point is nudged by 1e-8 of each domain width, away from Min when within 1e-8
                // of it and toward Min otherwise. For example, v range [0,2] at v = 0 gives q.y =
                // 2e-8. Only rDU is taken from the new evaluation; rPoint stays at crUV.
                if (rDU.LengthSquared() < (1.0e-12))
                {
                    IwVector2d q = crUV;

                    IwExtent2d qSrfdomain = NaturalUVDomain;
                    if ((Math.Abs(qSrfdomain.Min.y - crUV.y) < (1.0e-08)))
                    {
                        q.y += (1.0e-08) * (qSrfdomain.Max.y - qSrfdomain.Min.y);
                    }
                    else
                    {
                        q.y -= (1.0e-08) * (qSrfdomain.Max.y - qSrfdomain.Min.y);
                    }
                    if ((Math.Abs(qSrfdomain.Min.x - crUV.x) < (1.0e-08)))
                    {
                        q.x += (1.0e-08) * (qSrfdomain.Max.x - qSrfdomain.Min.x);
                    }
                    else
                    {
                        q.x -= (1.0e-08) * (qSrfdomain.Max.x - qSrfdomain.Min.x);
                    }
                    Evaluate(q, 1, 1, bUFromLeft, bVFromLeft, true, pSurfaceEvaluation);

                    rDU = pSurfaceEvaluation[1, 0];
                }
                // Same nudge for a vanishing v-partial; only rDV is refreshed.
                if (rDV.LengthSquared() < (1.0e-12))
                {
                    IwVector2d q = crUV;
                    IwExtent2d qSrfdomain = NaturalUVDomain;
                    if ((Math.Abs(qSrfdomain.Min.x - crUV.x) < (1.0e-08)))
                    {
                        q.x += (1.0e-08) * (qSrfdomain.Max.x - qSrfdomain.Min.x);
                    }
                    else
                    {
                        q.x -= (1.0e-08) * (qSrfdomain.Max.x - qSrfdomain.Min.x);
                    }
                    if ((Math.Abs(qSrfdomain.Min.y - crUV.y) < (1.0e-08)))
                    {
                        q.y += (1.0e-08) * (qSrfdomain.Max.y - qSrfdomain.Min.y);
                    }
                    else
                    {
                        q.y -= (1.0e-08) * (qSrfdomain.Max.y - qSrfdomain.Min.y);
                    }
                    Evaluate(q, 1, 1, bUFromLeft, bVFromLeft, true, pSurfaceEvaluation);

                    rDV = pSurfaceEvaluation[0, 1];
                }
                // Still degenerate below 1e-24: rDU is built from rDV and the normal evaluated
                // from left/left at the original crUV.
                if (rDU.LengthSquared() < (1.0e-24))
                {

                    IwVector3d rSurNormal;
                    EvaluateNormal(crUV, true, true, out rSurNormal);


                    rDU = rDV * rSurNormal;
                }
                // Likewise rDV is built from the normal and rDU. If both are degenerate, the first
                // product uses a zero rDV.
                if (rDV.LengthSquared() < (1.0e-24))
                {
                    IwVector3d rSurNormal;
                    EvaluateNormal(crUV, true, true, out rSurNormal);

                    rDV = rSurNormal * rDU;
                }
            }
        }



        public virtual void EvaluateApprox1stDerivatives(
             IwVector2d crUV,
             bool bUFromLeft,
             bool bVFromLeft,
             out IwVector3d rPoint,
             out IwVector3d rDU,
             out IwVector3d rDV)
        {
            // The base version returns exact first derivatives; overrides may substitute cheaper
            // approximations.
            Evaluate1stDerivatives(crUV, bUFromLeft, bVFromLeft, out rPoint, out rDU, out rDV);
        }

        
        public void Evaluate2ndDerivatives(
             IwVector2d crUV,
             bool bUFromLeft,
             bool bVFromLeft,
             out IwVector3d rPoint,
             out IwVector3d rDU,
             out IwVector3d rDV,
             out IwVector3d rDUV,
             out IwVector3d rDUU,
             out IwVector3d rDVV)
        {
            // The 3x3 scratch holds derivatives up to second order in each direction, indexed [u
            // order, v order].
            if (s_aScratchDerivatives3 == null)
            {
                s_aScratchDerivatives3 = new IwVector3d[3, 3];
            }
            IwVector3d[,] pSurfaceEvaluation = s_aScratchDerivatives3;
            Evaluate(crUV, 2, 2, bUFromLeft, bVFromLeft, true, s_aScratchDerivatives3);
            rPoint = pSurfaceEvaluation[0, 0];
            rDU = pSurfaceEvaluation[1, 0];
            rDV = pSurfaceEvaluation[0, 1];
            rDUV = pSurfaceEvaluation[1, 1];
            rDUU = pSurfaceEvaluation[2, 0];
            rDVV = pSurfaceEvaluation[0, 2];

            // Unlike the first-derivative version, a vanishing u-partial nudges only v. The nudge
            // also refreshes rDUV and rDUU, and rPoint stays at crUV.
            if (rDU.LengthSquared() < (1.0e-24))
            {
                IwVector2d p = crUV;
                IwExtent2d pNaturalDomain = NaturalUVDomain;

                if ((Math.Abs(pNaturalDomain.Min.y - crUV.y) < (1.0e-08)))
                {
                    p.y += (1.0e-08) * (pNaturalDomain.Max.y - pNaturalDomain.Min.y);

                }
                else
                {
                    p.y -= (1.0e-08) * (pNaturalDomain.Max.y - pNaturalDomain.Min.y);

                }
                Evaluate(p, 2, 2, bUFromLeft, bVFromLeft, true, pSurfaceEvaluation);

                rDU = pSurfaceEvaluation[1, 0];

                rDUV = pSurfaceEvaluation[1, 1];
                rDUU = pSurfaceEvaluation[2, 0];
            }
            // A vanishing v-partial nudges only u and refreshes rDV, rDUV and rDVV.
            if (rDV.LengthSquared() < (1.0e-24))
            {
                IwVector2d p = crUV;
                IwExtent2d pNaturalDomain = NaturalUVDomain;
                if ((Math.Abs(pNaturalDomain.Min.x - crUV.x) < (1.0e-08)))
                {
                    p.x += (1.0e-08) * (pNaturalDomain.Max.x - pNaturalDomain.Min.x);

                }
                else
                {
                    p.x -= (1.0e-08) * (pNaturalDomain.Max.x - pNaturalDomain.Min.x);

                }
                Evaluate(p, 2, 2, bUFromLeft, bVFromLeft, true, pSurfaceEvaluation);

                rDV = pSurfaceEvaluation[0, 1];
                rDUV = pSurfaceEvaluation[1, 1];
                rDVV = pSurfaceEvaluation[0, 2];
            }

            // If the nudge did not help, the partial is built from the other partial and the
            // normal; IwAssert.Fails reports when even that is degenerate.
            if (rDU.LengthSquared() < (1.0e-24))
            {
                IwVector3d rSurNormal;
                EvaluateNormal(crUV, true, true, out rSurNormal);
                rDU = rDV * rSurNormal;
                if (rDU.LengthSquared() < (1.0e-24))
                {
                    IwAssert.Fails();
                }
            }
            if (rDV.LengthSquared() < (1.0e-24))
            {
                IwVector3d rSurNormal;
                EvaluateNormal(crUV, true, true, out rSurNormal);
                rDV = rSurNormal * rDU;
                if (rDV.LengthSquared() < (1.0e-24))
                {
                    IwAssert.Fails();
                }
            }
        }
        /// <summary>
        /// Convenience overload that discards the first out value of the five-argument
        /// EvaluateNormal.
        /// </summary>
        public virtual void EvaluateNormal(
            IwVector2d crUV,
            bool bUFromLeft,
            bool bVFromLeft,
            out IwVector3d rSurfaceNormal)
        {
            IwVector3d temp;
            EvaluateNormal(crUV, bUFromLeft, bVFromLeft, out temp, out rSurfaceNormal);
        }


        #endregion







    }
}
