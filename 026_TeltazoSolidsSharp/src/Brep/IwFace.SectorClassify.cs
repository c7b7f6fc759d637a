/*
 * Decides which corner of this face at a vertex a curve leaves into, and offers a few face
 * utilities: exchanging U and V, gathering trim data, and tessellating or drawing an
 * iso-parametric curve clipped to the trimming. FindVertexuseSectorOnSurfaceOfUpwardFaceuse hands
 * over to FindVertexSector, which collects the edgeuses of the upward faceuse that start at the
 * vertex and tries them in turn, passing each with its clockwise neighbour to
 * SectorClassifyCurveOn as the two sides of a sector. SectorClassifyCurveOn compares the curve's
 * leaving direction with the two sides, stepping all three farther from the vertex while their
 * directions are too close to tell apart. TessellateUVIsoCurve and DrawIsoParametericCurve follow
 * one pattern: build the iso curve, then keep either the whole domain range or only the classified
 * pieces that lie on the face.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwFace : IwTopology
    {
        /// <summary>
        /// Finds the vertexuse of this face's upward faceuse at cpVertex whose sector (between the
        /// edgeuse leaving the vertex and the one arriving at it) contains the curve as it leaves
        /// the vertex at dParameter in direction eOrientation. A vertex loopuse at the vertex is
        /// taken at once. With bValidateSector false and a single candidate, that candidate is
        /// returned without a geometric test. rpVertexuse is null when no sector holds the curve.
        /// </summary>
        public void FindVertexSector(IwVertex cpVertex, IwCurve pCurve, IwCurve pOptUVCurve, double dParameter,
            IwOrientationType eOrientation, double dTolerance, bool bValidateSector,
            out IwVertexuse rpVertexuse, out bool rbPossibleProblem)
        {
            // Both outputs are set first so that the early returns that find nothing leave a null
            // vertexuse and a false problem flag.
            rpVertexuse = null;
            rbPossibleProblem = false;
            // Only uses belonging to the upward faceuse count; vertexuses of the other faceuse or
            // of other faces at the same vertex are skipped.
            IwFaceuse pFaceuse = UpwardFaceuse;
            IwTArray<IwVertexuse> aVertexuses = new IwTArray<IwVertexuse>();
            cpVertex.GetVertexuses(aVertexuses);
            IwTArray<IwEdgeuse> aCandidates = new IwTArray<IwEdgeuse>();
            for (int i = 0; i < aVertexuses.Size; i++)
            {
                IwVertexuse pVU = aVertexuses[i];
                if (pVU.IsLoopVertexuse())
                {
                    if (pVU.Loopuse.Faceuse == pFaceuse)
                    {
                        rpVertexuse = pVU;
                        return;
                    }
                }
                else if (pVU.IsEdgeVertexuse() && pVU.Edgeuse.IsLoopEdgeuse() && pVU.Edgeuse.Faceuse == pFaceuse)
                {
                    // The edgeuse of a matching vertexuse is kept as the leaving side of one
                    // sector, so each such vertexuse gives one candidate sector.
                    aCandidates.Add(pVU.Edgeuse);
                }
            }
            // No loop of the upward faceuse touches the vertex, so rpVertexuse stays null.
            if (aCandidates.Size == 0)
                return;
            if (aCandidates.Size == 1 && !bValidateSector)
            {
                rpVertexuse = aCandidates[0].Vertexuse;
                return;
            }
            // The 3D curve is preferred and pOptUVCurve is used only when pCurve is null, so at
            // least one of the two must be given.
            IwCurve pTestCurve = pCurve ?? pOptUVCurve;
            // Example: natural interval [0, 10] with dParameter 3 gives [3, 10] for same
            // orientation and [0, 3] for opposite; SectorClassifyCurveOn starts at Max for
            // opposite orientation, so the walk begins at 3 either way and moves away from the
            // vertex.
            IwExtent1d sNatural = pTestCurve.NaturalInterval;
            // The interval runs from the vertex into the curve, so its start under eOrientation is dParameter.
            IwExtent1d sCurveInterval = eOrientation == IwOrientationType.OppositeOrientation
                ? new IwExtent1d(sNatural.Min, dParameter) : new IwExtent1d(dParameter, sNatural.Max);
            // Candidates are tried in the order GetVertexuses returned them, and the first one
            // whose sector holds the curve wins; the rest are not tested.
            for (int i = 0; i < aCandidates.Size; i++)
            {
                IwEdgeuse pOut = aCandidates[i];
                // The clockwise neighbour of the leaving edgeuse serves as the edgeuse arriving at
                // the vertex, so pIn and pOut bound one corner of the loop.
                IwEdgeuse pIn = pOut.CWEdgeuse;
                // At the tip of an edge that ends inside the face the loop turns straight back:
                // the sector goes all the way round.
                if (pIn.Edge == pOut.Edge)
                {
                    // Such a sector holds every direction, so no geometric test is run.
                    rpVertexuse = pOut.Vertexuse;
                    return;
                }
                IwExtent1d sOutInt = pOut.Edge.Interval;
                IwExtent1d sInInt = pIn.Edge.Interval;
                // The leaving edgeuse is walked along itself, the arriving one backwards from its end.
                double dOutPar = pOut.Orientation == IwOrientationType.OppositeOrientation ? sOutInt.Max : sOutInt.Min;
                double dInPar = pIn.Orientation == IwOrientationType.OppositeOrientation ? sInInt.Min : sInInt.Max;
                // The two directions are given relative to the loop, as SectorClassifyCurveOn takes them.
                SectorClassifyCurveOn(pOut, dOutPar, pOut.Edge.Tolerance, IwOrientationType.SameOrientation,
                    pIn, dInPar, pIn.Edge.Tolerance, IwOrientationType.OppositeOrientation, pTestCurve, sCurveInterval, eOrientation,
                    dTolerance, false, new IwVector2d(0.0, 0.0), out bool bInside, out bool bProblem);
                // The flag collects problems from every candidate tested, so it can be true even
                // when a later candidate is accepted or when none is.
                if (bProblem)
                    rbPossibleProblem = true;
                if (bInside)
                {
                    // The vertexuse of the leaving edgeuse names the sector that holds the curve.
                    rpVertexuse = pOut.Vertexuse;
                    return;
                }
            }
        }

        /// <summary>
        /// FindVertexSector for the vertex of cpVertexuse, searched among the vertexuses of this
        /// face's upward faceuse.
        /// </summary>
        public void FindVertexuseSectorOnSurfaceOfUpwardFaceuse(IwVertexuse cpVertexuse, IwCurve pCurve,
            IwCurve pOptUVCurve, double dParameter, IwOrientationType eOrientation, double dTolerance,
            bool bValidateSector, out IwVertexuse rpVertexuse, out bool rbPossibleProblem)
        {
            // Only the vertex of cpVertexuse is used, so the returned vertexuse may be a different
            // use of that same vertex.
            FindVertexSector(cpVertexuse.Vertex, pCurve, pOptUVCurve, dParameter, eOrientation, dTolerance,
                bValidateSector, out rpVertexuse, out rbPossibleProblem);
        }

        /// <summary>
        /// This version works wity only a SINGLE curve on face faceuse
        /// </summary>
        public void SectorClassifyCurveOn(
       IwEdgeuse cpEU1,
       double dEU1Param,
       double dEU1Tol,
       IwOrientationType eEU1Orientation,
       IwEdgeuse cpEU2,
       double dEU2Param,
       double dEU2Tol,
       IwOrientationType eEU2Orientation,
       IwCurve crCurve,
       IwExtent1d crCurveInterval,
       IwOrientationType eCurveOrientation,
       double dCurveTol,
       bool bIsSingularityPoint,
       IwVector2d sUVofSingularity,
       out bool rbIsInsideThisFaceSector,
       out bool rbPossibleProblem)
        {
            // Both edgeuses are required; the curve and its interval are not checked here.
            IwAssert.NotNull(cpEU1);
            IwAssert.NotNull(cpEU2);

            rbPossibleProblem = false;

            // The walk starts at the interval end that touches the vertex: Min for same
            // orientation, Max for opposite.
            double startCurveParameter = crCurveInterval.Min;
            double endCurveParameter = crCurveInterval.Max;

            if (eCurveOrientation == IwOrientationType.OppositeOrientation)
            {
                startCurveParameter = crCurveInterval.Max;
                endCurveParameter = crCurveInterval.Min;
            }

            IwCurve pCurve = crCurve;

            IwSurface pSurface = this.Surface;

            IwCrvOnSurf pCrvOnSrf = new IwCrvOnSurf(crCurve, pSurface);

            // A two-dimensional curve is taken as a UV curve on this face's surface and evaluated
            // through the curve-on-surface wrapper, so every point and tangent below is compared
            // in 3D.
            if (crCurve.Dimension == 2)
            {
                pCurve = pCrvOnSrf;
            }

            // eEU1Orientation is the walking direction relative to the edgeuse; combining it with
            // the edgeuse's own orientation gives the direction along the edge curve's parameter.
            // Example: FindVertexSector passes same orientation for the leaving side, so if that
            // edgeuse runs opposite to its edge, the edge curve is stepped with decreasing
            // parameter.
            IwOrientationType eEU1CurveOrientation = IwOrientationType.SameOrientation;
            if (eEU1Orientation != cpEU1.Orientation)
            {
                eEU1CurveOrientation = IwOrientationType.OppositeOrientation;
            }
            IwOrientationType eEU2CurveOrientation = IwOrientationType.SameOrientation;
            if (eEU2Orientation != cpEU2.Orientation)
            {
                eEU2CurveOrientation = IwOrientationType.OppositeOrientation;
            }

            // Base step length and distance tolerance: the larger edge tolerance plus the curve
            // tolerance, so edge tolerances 0.01 and 0.02 with curve tolerance 0.005 give 0.025.
            // The first pass may enlarge or cap it.
            double dStepTol = Math.Max(dEU1Tol, dEU2Tol) + dCurveTol;

            double dStepEU1Par = dEU1Param;
            double dStepEU2Par = dEU2Param;
            double dStepCurvePar = startCurveParameter;

            IwEdge pEU1Edge = cpEU1.Edge;
            IwEdge pEU2Edge = cpEU2.Edge;
            IwCurve pEU1EdgeCurve = pEU1Edge.Curve;
            IwCurve pEU2EdgeCurve = pEU2Edge.Curve;
            IwExtent1d sEU1Int = pEU1Edge.Interval;
            IwExtent1d sEU2Int = pEU2Edge.Interval;


            bool bCrvIsSameAsEU1and2Edges = false;
            // When all three curves are lines their directions cannot change farther out, so one
            // pass decides; the first pass drops the flag unless all three start points agree
            // within a thousandth of the curve tolerance.
            if (crCurve is IwLine
            && pEU2EdgeCurve is IwLine
            && pEU1EdgeCurve is IwLine)
            {
                bCrvIsSameAsEU1and2Edges = true;
            }

            IwVector3d N = new IwVector3d();
            bool bUsingSingularityNormal = false;
            bool bUseFarFlagVersion = false;
            // Two distinct edges on one shared curve switch on the test at the end of each pass
            // that settles the answer by the curve's dot product with the first side once the two
            // sides point within 120 degrees of each other.
            if (pEU1EdgeCurve == pEU2EdgeCurve && pEU1Edge != pEU2Edge)
                bUseFarFlagVersion = true;

            if (bIsSingularityPoint)
            {
                // Around a singular point, a sector whose two sides are radial uses of the same
                // edge spans the full turn, so the curve is inside.
                if (cpEU1.Radial == cpEU2)
                {
                    rbIsInsideThisFaceSector = true;
                    return;
                }

                bUsingSingularityNormal = true;
                // The surface normal at the singular point is used to recombine every direction
                // below, and the three start parameters are stepped off the vertex by half the
                // step tolerance before the first evaluation.
                pSurface.EvaluateNormalAtSingularity(sUVofSingularity, out N);
                N.Unitize();
                bool bIstermInterval;
                pEU1EdgeCurve.EuclidianStepOff(sEU1Int, dEU1Param, eEU1CurveOrientation, dStepTol / 2.0, dStepTol / 1000.0, out bIstermInterval, out dStepEU1Par);
                pEU2EdgeCurve.EuclidianStepOff(sEU2Int, dEU2Param, eEU2CurveOrientation, dStepTol / 2.0, dStepTol / 1000.0, out bIstermInterval, out dStepEU2Par);
                pCurve.EuclidianStepOff(crCurveInterval, startCurveParameter, eCurveOrientation, dStepTol / 2.0, dStepTol / 1000.0, out bIstermInterval, out dStepCurvePar);
            }

            // walk in the interior
            //
            bool bIntervalTerminated = false;
            bool bTestToLeft = false;
            // Counts passes: pass 0 uses derivative directions at the start points, later passes
            // use chords from EU1's first point, and the loop gives up after 20.
            int iSteps = 0;
            // Distance from the vertex that each edge and the curve are stepped for the next pass.
            double dMinCurveStep = 0.0;
            // Starts far above any step tolerance, so the closeness test below cannot be met
            // before pass 1 measures real distances.
            double dDistToNearestEndpt = 1.7976931348623158e+307;

            // Set when pass 1 disagrees with pass 0; it holds back the single-edgeuse shortcut
            // below until more than 10 passes have run.
            bool bSwapInOut = false;
            // Holds the answer of the later of the first two passes; any later pass that disagrees
            // with it raises the problem flag.
            bool bFirstTestTypeInOut = false;
            IwVector3d sEU1CurvePar3d = new IwVector3d();
            IwVector3d sEU1Tangent = new IwVector3d();
            IwVector3d sEU1Normal = new IwVector3d();
            IwVector3d sEU2CurvePar3d = new IwVector3d();
            IwVector3d sEU2Tangent = new IwVector3d();
            // EU1's point on pass 0, the common origin for the chord directions of later passes.
            IwVector3d sInitialEU1CurvePar3d = new IwVector3d();
            while (!bIntervalTerminated)
            {
                // EvaluateBinormal gives EU1's point, tangent and normal at the current parameter;
                // on pass 0 these, with the normal flipped for an opposite walk, feed the sector
                // test directly, and later passes replace the normal with a chord.
                cpEU1.EvaluateBinormal(dStepEU1Par, false, out sEU1CurvePar3d, out sEU1Tangent, out sEU1Normal);
                if (iSteps == 0)
                    sInitialEU1CurvePar3d = sEU1CurvePar3d;

                if (eEU1Orientation == IwOrientationType.OppositeOrientation)
                    sEU1Normal = -sEU1Normal;

                // The pass's first-side direction is kept before any replacement, for the
                // shared-curve test at the end of the pass.
                IwVector3d sEU1TangentTest = sEU1Normal;

                // EU2 is read from its edge curve and its tangent is flipped when the walk runs
                // against the edgeuse, so it points the way the walk goes along EU2.
                pEU2EdgeCurve.Evaluate1st(dStepEU2Par, true, out sEU2CurvePar3d, out sEU2Tangent);
                if (eEU2Orientation != cpEU2.Orientation)
                    sEU2Tangent = -sEU2Tangent;

                IwVector3d sEU2TangentTest = sEU2Tangent;

                IwVector3d sCrv3dPointV;
                IwVector3d sCurveTangent;
                pCurve.Evaluate1st(dStepCurvePar, true, out sCrv3dPointV, out sCurveTangent);
                // Likewise the curve tangent is turned to point along the walk.
                if (eCurveOrientation == IwOrientationType.OppositeOrientation)
                    sCurveTangent = -sCurveTangent;

                if (iSteps == 0)
                {
                    double dNewTol = dStepTol;

                    // Pass 0 calibrates dStepTol. If the three start points are farther apart than
                    // a tenth of it, it grows to the larger of ten times itself and twice the gap;
                    // it is then capped at a fiftieth of the shortest of the curve and edge
                    // lengths, but never below its first value. Example: 0.025 with gap 0.01 grows
                    // to 0.25; a shortest length of 5 caps it at max(0.02, 0.1) = 0.1, which stays
                    // above 0.025.
                    double dDist1 = sEU1CurvePar3d.DistanceBetween(sEU2CurvePar3d);
                    double dDist2 = sEU1CurvePar3d.DistanceBetween(sCrv3dPointV);
                    double dRelationTol = Math.Max(dDist1, dDist2);
                    if (dRelationTol > (dStepTol / 10.0))
                        dStepTol = Math.Max(dStepTol * 10.0, 2.0 * dRelationTol);

                    double dCurveLen = pCurve.ApproximateLength(crCurveInterval, 10);
                    double dEU1CurveLen = pEU1EdgeCurve.ApproximateLength(pEU1Edge.Interval, 10);
                    dCurveLen = Math.Min(dCurveLen, dEU1CurveLen);
                    // EU2's length joins the minimum only when its curve differs from EU1's.
                    if (pEU1EdgeCurve != pEU2EdgeCurve)
                    {
                        double dEU2CurveLen = pEU2EdgeCurve.ApproximateLength(pEU2Edge.Interval, 10);
                        dCurveLen = Math.Min(dCurveLen, dEU2CurveLen);
                    }

                    if (dStepTol > dCurveLen / 50.0)
                    {
                        dStepTol = Math.Max(2.0 * dRelationTol, dCurveLen / 50.0);
                        if (dStepTol < dNewTol)
                        {
                            dStepTol = dNewTol;
                        }
                    }

                }

                // After pass 0, a sector whose two sides are the same seam edge is checked for the
                // curve running on the other side of the seam.
                if (iSteps > 0
                && pEU1Edge == pEU2Edge)
                {
                    if (pEU1Edge.IsSeam(this.Surface, false))
                    {
                        IwVector3d sCrv3dPointRad;
                        IwVector3d sCrv3dPointRadTest;
                        IwVector3d sCrv3dPointRadNormal;
                        cpEU1.Radial.EvaluateBinormal(dStepEU1Par, false, out sCrv3dPointRad, out sCrv3dPointRadTest, out sCrv3dPointRadNormal);
                        double dAngle;
                        // EU1's tangent is compared with that of its radial use at the same
                        // parameter; only when they are within 120 degrees is the curve point
                        // projected.
                        sEU1Tangent.AngleBetweenInRadians(sCrv3dPointRadTest, out dAngle);
                        if (dAngle < 2.0943951023931953)         //(2.0*IW_PI/3.0)
                        {
                            // The surface cache is checked out and its trimmed-surface cache
                            // switched off for the point solve; the finally block checks it back
                            // in and restores the flag even when the solve throws.
                            IwSurfaceCacheRef pCacheRef = IwSurface.GetSurfaceCacheRef(this.Surface);
                            IwAssert.NotNull(pCacheRef);
                            IwCacheMgr.CheckOutCache(pCacheRef);
                            bool bSavedHaveTrimmedSurfaceCache = pCacheRef.HaveTrimmedSurfaceCache;
                            pCacheRef.HaveTrimmedSurfaceCache = false;
                            try
                            {
                                IwSolutionArray sSolutionArray;
                                sSolutionArray = new IwSolutionArray(4);
                                // Finds the UV of the surface point nearest the curve's current 3D
                                // point, as a single minimizing solution.
                                this.Surface.GlobalPointSolve(this.UVDomain, IwSolverOperationType.Minimize, sCrv3dPointV, this.Tolerance, null, IwSolutionRequestedType.Single, sSolutionArray);
                                if (sSolutionArray.Size > 0)
                                {
                                    IwVector2d sUVxyz = new IwVector2d(sSolutionArray[0].m_vStart[0], sSolutionArray[0].m_vStart[1]);
                                    cpEU1.UVTrimCurve.EvaluatePoint(dStepEU1Par, out sCrv3dPointRad);
                                    IwVector2d sEU1UV = new IwVector2d(sCrv3dPointRad.x, sCrv3dPointRad.y);
                                    IwVector2d sDiagonalVector = this.UVDomain.DiagonalVector;
                                    // If that UV lies farther from EU1's UV than 40% of the
                                    // smaller domain side, the curve is taken to be across the
                                    // seam and outside this sector. Example: a domain 6 by 1 gives
                                    // a limit of 0.4.
                                    double dComp = 0.4 * Math.Min(sDiagonalVector.x, sDiagonalVector.y);
                                    if (sEU1UV.DistanceBetween(sUVxyz) > dComp)
                                    {
                                        rbIsInsideThisFaceSector = false;
                                        return;
                                    }
                                }
                            }
                            finally
                            {
                                IwCacheMgr.CheckInCache(pCacheRef);
                                pCacheRef.HaveTrimmedSurfaceCache = bSavedHaveTrimmedSurfaceCache;
                            }
                        }
                    }
                }

                if (iSteps == 0
                && bCrvIsSameAsEU1and2Edges)
                {
                    // The lines count as coincident only when EU2's and the curve's start points
                    // lie within a thousandth of the curve tolerance of EU1's.
                    double dFocusTol = dCurveTol / 1000.0;
                    double dd1 = sEU1CurvePar3d.DistanceBetween(sEU2CurvePar3d);
                    double dd2 = sEU1CurvePar3d.DistanceBetween(sCrv3dPointV);
                    if (Math.Max(dd1, dd2) > dFocusTol)
                        bCrvIsSameAsEU1and2Edges = false;
                }

                if (bIsSingularityPoint)
                {
                    // At a singular point each direction is recombined with the unit normal N and
                    // unitized before the sector test; the same is done again below after chords
                    // replace them.
                    sEU1Normal = N * sEU1Normal * N;
                    sEU1Normal.Unitize();

                    sEU1Tangent = N * sEU1Tangent * N;
                    sEU1Tangent.Unitize();

                    sEU2Tangent = N * sEU2Tangent * N;
                    sEU2Tangent.Unitize();

                    sCurveTangent = N * sCurveTangent * N;
                    sCurveTangent.Unitize();
                }

                if (iSteps > 0)
                {
                    // From pass 1 on, directions are chords from EU1's first point to each current
                    // point, following where the curves have gone rather than their local slope. A
                    // zero-length chord means that point has not left the origin; the pass is
                    // counted, the step grows as in the stepping block below, and the loop
                    // continues, up to 20 passes.
                    sEU1Normal = sEU1CurvePar3d - sInitialEU1CurvePar3d;
                    if (sEU1Normal.LengthSquared() < 1.0E-24)
                    {
                        bIntervalTerminated = true;
                        ++iSteps;
                        if (iSteps < 20)
                            bIntervalTerminated = false;
                        if (iSteps == 1)
                            dMinCurveStep = dStepTol;
                        if (iSteps == 2)
                            dMinCurveStep = dStepTol * 2.0;
                        if (iSteps > 2)
                            dMinCurveStep = 4.0 * dMinCurveStep;
                        continue;
                    }

                    sEU1Normal.Unitize();
                    // EU2's chord is also taken from EU1's first point, the location of the shared
                    // vertex.
                    sEU2Tangent = sEU2CurvePar3d - sInitialEU1CurvePar3d;
                    if (sEU2Tangent.LengthSquared() < 1.0E-24)
                    {
                        bIntervalTerminated = true;
                        ++iSteps;
                        if (iSteps < 20)
                            bIntervalTerminated = false;
                        if (iSteps == 1)
                            dMinCurveStep = dStepTol;
                        if (iSteps == 2)
                            dMinCurveStep = dStepTol * 2.0;
                        if (iSteps > 2)
                            dMinCurveStep = 4.0 * dMinCurveStep;
                        continue;
                    }

                    sEU2Tangent.Unitize();
                    IwVector3d tCurveCheck = sCrv3dPointV - sInitialEU1CurvePar3d;
                    // The curve's chord replaces its tangent only when it points forward along
                    // that tangent; otherwise the derivative direction is kept.
                    if (tCurveCheck.Dot(sCurveTangent) > 0.0)
                        sCurveTangent = tCurveCheck;
                    if (sCurveTangent.LengthSquared() < 1.0E-24)
                    {
                        bIntervalTerminated = true;
                        ++iSteps;
                        if (iSteps < 20)
                            bIntervalTerminated = false;
                        if (iSteps == 1)
                            dMinCurveStep = dStepTol;
                        if (iSteps == 2)
                            dMinCurveStep = dStepTol * 2.0;
                        if (iSteps > 2)
                            dMinCurveStep = 4.0 * dMinCurveStep;
                        continue;
                    }

                    sCurveTangent.Unitize();
                    if (bIsSingularityPoint)
                    {
                        sEU1Normal = N * sEU1Normal * N;
                        sEU1Normal.Unitize();

                        sEU2Tangent = N * sEU2Tangent * N;
                        sEU2Tangent.Unitize();

                        sCurveTangent = N * sCurveTangent * N;
                        sCurveTangent.Unitize();
                    }

                    double dDist2 = sEU1CurvePar3d.DistanceBetween(sEU2CurvePar3d);
                    double dDist1 = sEU1CurvePar3d.DistanceBetween(sCrv3dPointV);
                    dDist1 = Math.Min(dDist1, dDist2);
                    double dDist3 = sEU2CurvePar3d.DistanceBetween(sCrv3dPointV);
                    // Smallest distance among the three current points; while it stays under twice
                    // dStepTol, another pass is needed.
                    dDistToNearestEndpt = Math.Min(dDist1, dDist3);
                }

                // The sector test gives this pass's answer: true means the curve leaves into the
                // sector.
                if (sCurveTangent.IsInsideSector(sEU1Normal, sEU1Tangent, sEU2Tangent))
                {
                    bTestToLeft = true;
                }
                else
                {
                    bTestToLeft = false;
                }

                // The first two passes fix the reference answer and note whether they disagreed;
                // every later pass is checked against that reference.
                if (iSteps == 0 || iSteps == 1)
                {
                    if (iSteps == 1
                    && bFirstTestTypeInOut != bTestToLeft)
                    {
                        bSwapInOut = true;
                    }

                    bFirstTestTypeInOut = bTestToLeft;
                }
                else
                {
                    if (bFirstTestTypeInOut != bTestToLeft)
                    {
                        rbPossibleProblem = true;
                    }
                }

                // The pass ends the loop unless a check below asks for another pass.
                bIntervalTerminated = true;
                double dAngle1 = 0.0;
                double dAngle2 = 0.0;
                double dAngle3 = 0.0;
                bool bDoAttempt = false;
                // If any direction has zero length the angles stay 0, which sets the answer to
                // outside and forces another pass through the small-angle test below.
                if (sEU2Tangent.LengthSquared() < 1.0E-24)
                    bDoAttempt = true;
                if (sEU1Normal.LengthSquared() < 1.0E-24)
                    bDoAttempt = true;
                if (sCurveTangent.LengthSquared() < 1.0E-24)
                    bDoAttempt = true;
                if (!bDoAttempt)
                {
                    sEU1Normal.AngleBetweenInRadians(sEU2Tangent, out dAngle1);
                    sEU1Normal.AngleBetweenInRadians(sCurveTangent, out dAngle2);
                    sEU2Tangent.AngleBetweenInRadians(sCurveTangent, out dAngle3);
                }

                // When the two sides point almost the same way, this pass's answer is set to
                // outside.
                if (dAngle1 < 0.001)
                {
                    bTestToLeft = false;
                }

                // Another pass is needed on pass 0, when any two of the three directions are
                // closer than the small-angle limit, or when the points lie within twice dStepTol
                // of each other.
                if (iSteps == 0 || dAngle1 < 0.17453292519943295 || dAngle2 < 0.17453292519943295 || dAngle3 < 0.17453292519943295 || dDistToNearestEndpt < (dStepTol * 2.0))
                {
                    // After more than two passes, points more than five step tolerances apart end
                    // the walk with the current answer even if an angle is still small.
                    if (dDistToNearestEndpt > (dStepTol * 5.0)
                    && iSteps > 2)
                    {
                        bIntervalTerminated = true;
                        break;
                    }

                    if (cpEU1 == cpEU2)
                    {
                        // With one edgeuse on both sides at one parameter, once every angle clears
                        // the limit and the first passes agreed (or more than 10 passes ran), the
                        // answer follows the sign of the curve's dot product with EU1's tangent.
                        if (IwMath.AreSame(dEU1Param, dEU2Param) && iSteps > 0)
                        {
                            if (!bSwapInOut || iSteps > 10)
                            {
                                if (dAngle1 > 0.17453292519943295 && dAngle2 > 0.17453292519943295 && dAngle3 > 0.17453292519943295)
                                {
                                    if (sCurveTangent.Dot(sEU1Tangent) > 0.0)
                                    {
                                        bTestToLeft = true;
                                        break;
                                    }
                                    else
                                    {
                                        bTestToLeft = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Coincident lines never separate, so the first pass's answer stands.
                    if (bCrvIsSameAsEU1and2Edges)
                    {
                        bIntervalTerminated = true;
                        break;
                    }

                    // The step distance grows per pass: dStepTol, then twice that, then four times
                    // the previous value. Example with dStepTol 0.1: 0.1, 0.2, 0.8, 3.2. Reaching
                    // 20 passes leaves bIntervalTerminated true and ends the loop.
                    ++iSteps;
                    if (iSteps < 20)
                        bIntervalTerminated = false;
                    if (iSteps == 1)
                    {
                        dMinCurveStep = dStepTol;
                    }
                    if (iSteps == 2)
                    {
                        dMinCurveStep = dStepTol * 2.0;
                    }
                    if (iSteps > 2)
                    {
                        dMinCurveStep = 4.0 * dMinCurveStep;
                    }
                    bool bIsTermInterval1;
                    // Each pass steps from the original vertex parameters rather than from the
                    // last position, so the new parameters lie dMinCurveStep from the vertex. If
                    // EU1 runs out of its interval while still close in angle to EU2 or the curve,
                    // the walk stops with the problem flag.
                    cpEU1.Edge.Curve.EuclidianStepOff(cpEU1.Edge.Interval, dEU1Param, eEU1CurveOrientation, dMinCurveStep, dStepTol / 1000.0, out bIsTermInterval1, out dStepEU1Par);
                    if (bIsTermInterval1)
                    {
                        if (dAngle1 < IwMath.DegreesToRadians(10.0) || dAngle2 < IwMath.DegreesToRadians(10.0))
                        {
                            rbPossibleProblem = true;
                            bIntervalTerminated = true;
                        }
                    }

                    bool bIsTermInterval2;
                    // The same holds for EU2 when it is still close in angle to EU1 or to the
                    // curve.
                    cpEU2.Edge.Curve.EuclidianStepOff(cpEU2.Edge.Interval, dEU2Param, eEU2CurveOrientation, dMinCurveStep, dStepTol / 1000.0, out bIsTermInterval2, out dStepEU2Par);
                    if (bIsTermInterval2)
                    {
                        if (dAngle1 < IwMath.DegreesToRadians(10.0) || dAngle3 < IwMath.DegreesToRadians(10.0))
                        {
                            rbPossibleProblem = true;
                            bIntervalTerminated = true;
                        }
                    }

                    bool bIsTermInterval3;
                    // The curve running out of its interval always ends the walk and raises the
                    // problem flag.
                    pCurve.EuclidianStepOff(crCurveInterval, startCurveParameter, eCurveOrientation, dMinCurveStep, dStepTol / 1000.0, out bIsTermInterval3, out dStepCurvePar);
                    if (bIsTermInterval3)
                    {
                        rbPossibleProblem = true;
                        bIntervalTerminated = true;
                    }
                }
                // For two edges on one curve, the directions saved at the start of the pass
                // decide: when they lie within 120 degrees of each other, the answer follows the
                // sign of the curve's dot product with EU1's tangent and the loop ends.
                if (bUseFarFlagVersion)
                {
                    if (sEU1TangentTest.LengthSquared() > 1.0E-24)
                    {
                        if (sEU2TangentTest.LengthSquared() > 1.0E-24)
                        {
                            double dAngleRad;
                            sEU1TangentTest.AngleBetweenInRadians(sEU2TangentTest, out dAngleRad);
                            if (dAngleRad < 2.0943951023931953)         //(2.0 * IW_PI / 3.0)
                            {
                                if (sCurveTangent.Dot(sEU1Tangent) > 0.0)
                                {
                                    bTestToLeft = true;
                                    break;
                                }

                                bTestToLeft = false;
                                break;
                            }
                        }
                    }
                }

            }

            // The last pass's answer is returned; rbPossibleProblem reports any disagreement or
            // early stop along the way.
            rbIsInsideThisFaceSector = bTestToLeft;
        }

        /// <summary>
        /// Only stores the flag; trim curves and the UV domain are left as they are and no
        /// notification is sent.
        /// </summary>
        public void SetIsNaturallyTrimmed(bool bIsNaturalTrimming)
        {
            m_bNaturalTrimming = bIsNaturalTrimming;
            return;
        }

        /// <summary>
        /// This method exchanges U and V of the face.
        /// Both the underlying surface and the parameter topology are altered
        /// </summary>
        public void SwapUV()
        {
            // The surface's parameters are exchanged first, then the face's domain and trims are
            // brought into line.
            this.Surface.SwapUV();

            // deal with the UV Domain as well
            //

            IwExtent2d topFaceUVDomain = UVDomain;
            // Example: a domain of [0, 2] in U by [5, 9] in V becomes [5, 9] by [0, 2].
            IwVector2d uvMin = topFaceUVDomain.Min;
            double tmp = uvMin.y;
            double tmp2 = uvMin.x;
            IwVector2d newMin = new IwVector2d(tmp, tmp2);

            IwVector2d uvMax = topFaceUVDomain.Max;
            tmp = uvMax.y;
            tmp2 = uvMax.x;

            IwVector2d newMax = new IwVector2d(tmp, tmp2);

            IwExtent2d newTopFaceUVDomain = new IwExtent2d(newMin, newMax);

            UVDomain = newTopFaceUVDomain;

            IwTArray<IwLoopuse> sUpwardLoopuses = new IwTArray<IwLoopuse>(16);
            GetUpwardLoopuses(sUpwardLoopuses);
            IwTArray<IwEdgeuse> sModifiedEdgeUses = new IwTArray<IwEdgeuse>(16);

            // Listeners are told before the faceuses change and again after the trim curves are
            // rebuilt.
            this.Notify(IwNotifyOperation.PreEditNotification, null, null);

            // Exchanging U and V reverses the sign of the surface normal, so the faceuse that was
            // upward becomes the opposite one and the other faceuse takes its place as upward.
            UpwardFaceuse.orientation = IwOrientationType.OppositeOrientation;
            m_pFU = m_pFU.OtherFaceuse;
            m_pFU.orientation = IwOrientationType.SameOrientation;

            // The trim curves are made again for the new upward faceuse.
            IwTrimmingTools.RedropUVTrimCurves(this);

            Notify(IwNotifyOperation.PostEditNotification, null, null);


            return;
        }

        /// <summary>
        /// This method gathers the face and its trimming curves as needed for a single trimmed surface.
        /// The resultant trimmed surface is not "watertight", edges are not welded, vertex is just
        /// an individual vertex etc..
        /// </summary>
        public void WriteAsTrimmedSurface(string cOutputFileName)
        {
            double dTol = this.Brep.Tolerance;

            // Prepare containers for getting the data arranged
            //
            IwTArray<int> sIntCurvesPerLoop = new IwTArray<int>();
            IwTArray<IwCurve> sIwCrvOnSrfCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> sEdgeCurves = new IwTArray<IwCurve>();
            IwTArray<IwVector3d> sVerticesOnEdges = new IwTArray<IwVector3d>();
            IwTArray<IwOrientationType> sEdgeOrientations = new IwTArray<IwOrientationType>();
            // The face is read in its same orientation, and CreateCurvesFromFace fills the
            // prepared arrays.
            CreateCurvesFromFace(IwOrientationType.SameOrientation, sIntCurvesPerLoop, sIwCrvOnSrfCurves, sEdgeCurves, sEdgeOrientations, sVerticesOnEdges);
        }

        /// <summary>
        /// This method tessilates the 2D curve from the 3D surface
        /// iso parametric curve of the face, by going along the indicated
        /// UV direction, while staying within the boundaries of the trimming.
        /// </summary>
        public void TessellateUVIsoCurve(IwSurface pSurface, IwVector2d sUVStart, IwVector2d sUVEnd,
                                         double dChordHeightTolerance, double dAngleToleranceDeg,
                                         IwTArray<int>pointCountPerCurve, IwTArray<IwVector3d> curvePoints)
        {
            // Both outputs are cleared, so they hold only this call's pieces: each entry of
            // pointCountPerCurve is the point count of one piece, and curvePoints holds the pieces
            // one after another. Example: counts 5 and 8 put the second piece at indexes 5 to 12.
            pointCountPerCurve.ReSet();
            curvePoints.ReSet();

            IwTArray<IwVector3d> surfpoints = new IwTArray<IwVector3d>();

            // check for isoline
            //
            IwExtent2d uvDomain = this.UVDomain;
            IwExtent1d conU = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
            IwExtent1d conV = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
            // Equal U at both ends means an iso curve of constant U; every other pair is treated
            // as constant V, using only the start's V.
            if (IwMath.AreSame(sUVStart.x, sUVEnd.x))
            {
                // Outside the face's U range the outputs stay empty.
                if (!conU.ContainsValue(sUVStart.x))
                    return;          // single parameter value can't be on this face

                // along a constant U direction take the IwSurface parametric curve
                //
                IwCurve pSrfCurve;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, sUVStart.x, 0.01, out pSrfCurve);
                // A naturally trimmed face keeps the whole V range of its domain, tessellated as
                // one piece.
                if (IsNaturallyTrimmed())
                {
                    IwExtent1d interval = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
                    pSrfCurve.Tessellate(interval, dChordHeightTolerance, dAngleToleranceDeg, 0, null, surfpoints);
                    // A tessellation of one point or none is not kept as a piece.
                    if (surfpoints.Size > 1)
                    {
                        pointCountPerCurve.Add(surfpoints.Size);
                        int nStart = curvePoints.Append(surfpoints);
                    }
                    return;
                }
                else
                {
                    // A degenerate iso curve is skipped with empty outputs.
                    if (pSrfCurve.IsDegenerate())
                        return;          // don't tessellate singular points

                    // NOT naturally trimmed, need to go across the parameter space to trim
                    //
                    IwCurve pTestCurve;
                    // The UV segment from start to end is classified against the face's trimming;
                    // each resulting interval carries the class of its midpoint.
                    IwCurve.CreateLineSegment(2, true, new IwVector3d(sUVStart), new IwVector3d(sUVEnd), out pTestCurve);
                    IwExtent1d srfInterval = pSrfCurve.NaturalInterval;
                    IwCurveClass pCrvClass = new IwCurveClass(pTestCurve, pTestCurve.NaturalInterval, pTestCurve, 0.0001);
                    pCrvClass.SetDo3DRefinement(true);
                    // An exception during classification or tessellation ends the work quietly,
                    // keeping the pieces added so far.
                    try     // some curvatures don't get classified correctly
                    {
                        this.CurveOnClassify(true, pCrvClass);
                        for (int i = 0; i < pCrvClass.Size; i++)
                        {
                            IwCurveInterval pCIVL = pCrvClass[i];
                            // Each classified interval's ends are mapped through
                            // srfInterval.Evaluate into the iso curve's parameter range before
                            // tessellation.
                            IwExtent1d interval = new IwExtent1d(srfInterval.Evaluate(pCIVL.Interval.Min), srfInterval.Evaluate(pCIVL.Interval.Max));
                            double dUVmax = interval.Max;
                            // Only pieces whose midpoint lies on the face and whose mapped length
                            // exceeds 1e-6 are kept.
                            if (interval.Length > 1.0e-6 && pCIVL.MidPointClass.PointClass == IwPointClassType.Face)
                            {
                                pSrfCurve.Tessellate(interval, dChordHeightTolerance, dAngleToleranceDeg, 0, null, surfpoints);
                                if (surfpoints.Size > 1)
                                {
                                    pointCountPerCurve.Add(surfpoints.Size);
                                    int nStart = curvePoints.Append(surfpoints);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // Mirrors the constant-U branch; the classification tolerance here is a tenth of
                // the face tolerance instead of 0.0001.
                if (!conV.ContainsValue(sUVStart.y))
                    return;          // single parameter value can't be on this face
                // along a constant V direction take the IwSurface parametric curve
                //
                IwCurve pSrfCurve;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, sUVStart.y, 0.01, out pSrfCurve);
                if (IsNaturallyTrimmed())
                {
                    IwExtent1d interval = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
                    pSrfCurve.Tessellate(interval, dChordHeightTolerance, dAngleToleranceDeg, 0, null, surfpoints);
                    if (surfpoints.Size > 1)
                    {
                        pointCountPerCurve.Add(surfpoints.Size);
                        int nStart = curvePoints.Append(surfpoints);
                    }
                    return;
                }
                else
                {
                    if (pSrfCurve.IsDegenerate())
                        return;          // don't tessellate singular points

                    // NOT naturally trimmed, need to go across the parameter space to trim
                    //
                    IwCurve pTestCurve;
                    IwCurve.CreateLineSegment(2, true, new IwVector3d(sUVStart), new IwVector3d(sUVEnd), out pTestCurve);
                    IwExtent1d srfInterval = pSrfCurve.NaturalInterval;
                    IwCurveClass pCrvClass = new IwCurveClass(pTestCurve, pTestCurve.NaturalInterval, pTestCurve, 0.1 * Tolerance);
                    pCrvClass.SetDo3DRefinement(true);
                    try     // some curvatures don't get classified correctly
                    {
                        this.CurveOnClassify(true, pCrvClass);
                        for (int i = 0; i < pCrvClass.Size; i++)
                        {
                            IwCurveInterval pCIVL = pCrvClass[i];
                            IwExtent1d interval = new IwExtent1d(srfInterval.Evaluate(pCIVL.Interval.Min), srfInterval.Evaluate(pCIVL.Interval.Max));
                            double dUVmax = interval.Max;
                            if (interval.Length > 1.0e-6 && pCIVL.MidPointClass.PointClass == IwPointClassType.Face)
                            {
                                pSrfCurve.Tessellate(interval, dChordHeightTolerance, dAngleToleranceDeg, 0, null, surfpoints);
                                if (surfpoints.Size > 1)
                                {
                                    pointCountPerCurve.Add(surfpoints.Size);
                                    int nStart = curvePoints.Append(surfpoints);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // As in the constant-U branch, a failure keeps whatever pieces were
                        // already added.
                        return;
                    }
                }
            }
            return;
        }

        public override string ToString()
        {
            // Example: a face with node number 12 gives its full type name followed by 12.
            return string.Format("{0} {1}", GetType(), this.NodeNumber);
        }

        /// <summary>
        /// Draws the iso parametric curve of the face between the given UV points,
        /// staying within the boundaries of the trimming.
        /// </summary>
        public void DrawIsoParametericCurve(IwSurface pSurface, IwVector2d sUVStart, IwVector2d sUVEnd,
                                            double dChordHeightTolerance, double dAngleToleranceDeg)
        {
            // check for isoline
            //
            IwExtent2d uvDomain = this.UVDomain;
            IwExtent1d conU = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
            IwExtent1d conV = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
            // Same branch choice and clipping as TessellateUVIsoCurve, but each kept piece is
            // drawn directly instead of collected.
            if (IwMath.AreSame(sUVStart.x, sUVEnd.x))
            {
                if (!conU.ContainsValue(sUVStart.x))
                    return;          // single parameter value can't be on this face

                // along a constant U direction take the IwSurface parametric curve
                //
                IwCurve pSrfCurve;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, sUVStart.x, 0.01, out pSrfCurve);
                if (IsNaturallyTrimmed())
                {
                    IwExtent1d interval = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
                    pSrfCurve.Draw(interval, dChordHeightTolerance, dAngleToleranceDeg);
                    return;
                }
                else
                {
                    if (pSrfCurve.IsDegenerate())
                        return;          // don't tessellate singular points

                    // NOT naturally trimmed, need to go across the parameter space to trim
                    //
                    IwCurve pTestCurve;
                    IwCurve.CreateLineSegment(2, true, new IwVector3d(sUVStart), new IwVector3d(sUVEnd), out pTestCurve);
                    IwExtent1d srfInterval = pSrfCurve.NaturalInterval;
                    IwCurveClass pCrvClass = new IwCurveClass(pTestCurve, pTestCurve.NaturalInterval, pTestCurve, 0.0001);
                    pCrvClass.SetDo3DRefinement(true);
                    // Unlike TessellateUVIsoCurve, no exception handling surrounds the
                    // classification, so a failure reaches the caller.
                    this.CurveOnClassify(true, pCrvClass);
                    for (int i = 0; i < pCrvClass.Size; i++)
                    {
                        IwCurveInterval pCIVL = pCrvClass[i];
                        IwExtent1d interval = new IwExtent1d(srfInterval.Evaluate(pCIVL.Interval.Min), srfInterval.Evaluate(pCIVL.Interval.Max));
                        double dUVmax = interval.Max;
                        if (interval.Length > 1.0e-6 && pCIVL.MidPointClass.PointClass == IwPointClassType.Face)
                        {
                            pSrfCurve.Draw(interval, dChordHeightTolerance, dAngleToleranceDeg);
                        }
                    }
                }
            }
            else
            {
                if (!conV.ContainsValue(sUVStart.y))
                    return;          // single parameter value can't be on this face
                // along a constant V direction take the IwSurface parametric curve
                //
                IwCurve pSrfCurve;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, sUVStart.y, 0.01, out pSrfCurve);
                if (IsNaturallyTrimmed())
                {
                    IwExtent1d interval = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
                    pSrfCurve.Draw(interval, dChordHeightTolerance, dAngleToleranceDeg);
                    return;
                }
                else
                {
                    if (pSrfCurve.IsDegenerate())
                        return;          // don't tessellate singular points

                    // NOT naturally trimmed, need to go across the parameter space to trim
                    //
                    IwCurve pTestCurve;
                    IwCurve.CreateLineSegment(2, true, new IwVector3d(sUVStart), new IwVector3d(sUVEnd), out pTestCurve);
                    IwExtent1d srfInterval = pSrfCurve.NaturalInterval;
                    IwCurveClass pCrvClass = new IwCurveClass(pTestCurve, pTestCurve.NaturalInterval, pTestCurve, 0.1 * Tolerance);
                    pCrvClass.SetDo3DRefinement(true);
                    // Classification and drawing here also run without exception handling, with
                    // the tolerance taken as a tenth of the face tolerance.
                    this.CurveOnClassify(true, pCrvClass);
                    for (int i = 0; i < pCrvClass.Size; i++)
                    {
                        IwCurveInterval pCIVL = pCrvClass[i];
                        IwExtent1d interval = new IwExtent1d(srfInterval.Evaluate(pCIVL.Interval.Min), srfInterval.Evaluate(pCIVL.Interval.Max));
                        double dUVmax = interval.Max;
                        if (interval.Length > 1.0e-6 && pCIVL.MidPointClass.PointClass == IwPointClassType.Face)
                        {
                            pSrfCurve.Draw(interval, dChordHeightTolerance, dAngleToleranceDeg);
                        }
                    }
                }
            }
            return;
        }




    }

}
