/*
 * Builds cross-section curves for a blend between two rails, and a stepped-off blend between two
 * B-spline surfaces that meet along an edge. FindProfileAtKnot reads both rails from the instance
 * fields m_pRail1 and m_pRail2. It pairs a point on rail 2 with a point on rail 1's surface, found
 * by a four-unknown local solve, and turns the pair, with surface normals and derivatives, into a
 * circle arc, a line or an interpolating curve. StepOffBlendTwoSurfaces looks for an edge of one
 * surface that lies on the other and skips smooth joins. It then calls my_stepoff_n_trim_surface
 * once per surface to build a boundary section and trim that surface back, and interpolates the
 * two sections into the blend. set_poor_blend_quality only writes the instance flag
 * m_bPreventInflection.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
    {
        /// <summary>
        /// Runs up to two passes: the first at dKnot and, for interior knots, a second at dKnot
        /// plus 1e-8, so that the shift of the solved point gives a difference-quotient tangent. At
        /// either end of rail 2's interval only one pass runs. lCrossSection picks the profile: 0
        /// or 1 a circle arc, 2 a line, 3 to 5 an interpolating curve matching first, second or
        /// third derivatives. Any other value leaves pProfile null.
        /// </summary>
        public void FindProfileAtKnot(double dKnot, int lCrossSection, double dBlendScale, IwVector3d rRail1Pnt, IwVector3d rRail1Tangent, out IwCurve pProfile)
        {
            pProfile = null;
            // Rail 2 supplies the fixed end of the profile and rail 1's surface is where the
            // matching end is solved, so "rail" below means rail 2 and "other" means rail 1.
            IwBSplineCurve railCurve = m_pRail2.m_p3DCurve;
            IwBSplineCurve otherRailCurve = m_pRail1.m_p3DCurve;
            IwBSplineCurve railUVCurve = m_pRail2.m_pUVCurve as IwBSplineCurve;
            IwBSplineCurve otherRailUVCurve = m_pRail1.m_pUVCurve as IwBSplineCurve;
            IwSurface railSurface = m_pRail2.m_pSurface;
            IwSurface otherSurface = m_pRail1.m_pSurface;
            IwExtent2d naturalUVDomain = otherSurface.NaturalUVDomain;
            IwExtent1d naturalInterval = railCurve.NaturalInterval;
            IwExtent1d otherInterval = otherRailCurve.NaturalInterval;

            IwVector3d point1 = new IwVector3d();
            IwVector3d point2 = new IwVector3d();
            IwVector2d uv1 = new IwVector2d();
            IwVector2d uv2 = new IwVector2d();
            IwVector3d railNormal = new IwVector3d();
            IwVector3d profileNormal = new IwVector3d();
            IwVector3d railTangent = new IwVector3d();

            // Parameter offset for the second pass, and also the divisor of the tangent difference
            // quotient.
            double step = 1E-08;
            bool atStart = false;
            bool atEnd = false;
            // Pass 0 computes the two profile ends. Pass 1 is reached only for interior knots and
            // repeats the solve slightly further along the rail.
            for (int i = 0; i < 2; i++)
            {
                IwVector3d[] insVectors = new IwVector3d[2];

                // Point and first derivative of rail 2 at the current parameter. The derivative
                // also serves as the normal of the cross-section plane.
                railCurve.Evaluate(dKnot, 1, true, insVectors);
                IwVector3d railPoint = insVectors[0];
                IwVector3d railDeriv = insVectors[1];
                IwVector3d pt = new IwVector3d();
                railUVCurve.EvaluatePoint(dKnot, out pt);
                IwVector2d insUV = new IwVector2d(pt.x, pt.y);
                IwVector3d normal = new IwVector3d();
                railSurface.EvaluateNormal(insUV, true, true, out normal);
                // Vector product of rail 2's surface normal and the rail derivative, giving a unit
                // direction across the rail in that surface's tangent plane. Its sign is corrected
                // later against the actual offset to rail 1.
                IwVector3d sideVector = normal * railDeriv;
                sideVector.Unitize();
                IwVector2d insUV2 = new IwVector2d();
                IwVector2d solvedUV = new IwVector2d();
                // Within 1e-12 of an end of rail 2's interval, the matching point is taken
                // straight from the same end of rail 1's UV curve, so the rails are paired end to
                // end and no plane search is done.
                if (Math.Abs((double)(naturalInterval.Min - dKnot)) < 1E-12)
                {
                    otherRailUVCurve.EvaluatePoint(otherInterval.Min, out pt);
                    solvedUV = new IwVector2d(pt.x, pt.y);
                    insUV2 = solvedUV;
                    atStart = true;
                }
                else if (Math.Abs((double)(naturalInterval.Max - dKnot)) < 1E-12)
                {
                    otherRailUVCurve.EvaluatePoint(otherInterval.Max, out pt);
                    solvedUV = new IwVector2d(pt.x, pt.y);
                    insUV2 = solvedUV;
                    atEnd = true;
                }
                if (i == 0)
                {
                    // railTangent keeps rail 2's derivative at the original dKnot. The derivative
                    // branches at the end build their cross tangents from it.
                    railTangent = railDeriv;

                    // Interior knot: find where rail 1 crosses the plane through railPoint normal
                    // to railDeriv. The search is seeded by carrying the knot's position in rail
                    // 2's interval over to rail 1's interval.
                    if (!atStart && !atEnd)
                    {
                        double dClosestParam;
                        naturalInterval.Inversion(dKnot, out dClosestParam);
                        dClosestParam = otherInterval.Evaluate(dClosestParam);

                        // Plane constant for n·x + d = 0 with n = railDeriv, chosen so railPoint
                        // lies on the plane. With railPoint (1,0,0) and railDeriv (2,0,0), d = -2,
                        // and any point with x = 1 gives 2 - 2 = 0.
                        double dDist = -railPoint.Dot(railDeriv);

                        IwSolution solution = new IwSolution();
                        bool bOutside;

                        otherRailCurve.LocalPropertyAnalysis(otherInterval,
                            IwCurvePropertyType.PlaneIntersection,
                            dClosestParam,
                            dDist,
                            railDeriv,
                            out bOutside,
                            ref solution);

                        // When the local analysis sets bOutside, its start value is used directly.
                        // Otherwise a global search runs over all of rail 1.
                        if (bOutside)
                        {
                            dClosestParam = solution.m_vStart[0];
                        }
                        else
                        {
                            IwSolutionArray solutionArray = new IwSolutionArray(16);

                            otherRailCurve.GlobalPropertyAnalysis(otherInterval,
                                IwCurvePropertyType.PlaneIntersection,
                                dDist,
                                railDeriv,
                                base.m_d3DTolerance,
                                solutionArray);

                            // The global search must return exactly one crossing. None or several
                            // throw ComputationError, because the pairing would then not be
                            // unique.
                            if (solutionArray.Size != 1)
                            {
                                IwAssert.Throw(IwThrowExceptions.ComputationError);
                            }

                            IwSolution planeSolution = solutionArray[0];
                            dClosestParam = planeSolution.m_vStart[0];
                        }

                        // The crossing parameter becomes a UV on rail 1's surface, which seeds the
                        // solve below.
                        otherRailUVCurve.EvaluatePoint(dClosestParam, out pt);
                        insUV2.x = pt.x;
                        insUV2.y = pt.y;
                    }
                }
                else
                {
                    if ((atStart == true) || (atEnd == true))
                    {
                        otherRailUVCurve.EvaluatePoint(dKnot, out pt);
                        insUV2.x = pt.x;
                        insUV2.y = pt.y;
                    }
                    else
                    {
                        // The second pass starts from the UV solved in the first pass, which is
                        // only a tiny step away from the new answer.
                        insUV2 = uv1;
                    }
                }

                IwVector3d surfacePoint = new IwVector3d();
                IwVector3d du = new IwVector3d();
                IwVector3d dv = new IwVector3d();
                otherSurface.Evaluate1stDerivatives(insUV2, true, true, out surfacePoint, out du, out dv);

                // Unnormalised normal of rail 1's surface at the guess. Its length feeds
                // planeLength and therefore lateralScale.
                IwVector3d surfaceNormal = du * dv;

                IwVector3d offsetVector = surfacePoint - railPoint;

                // Orient sideVector toward the guessed point, so that it runs from rail 2 across
                // to rail 1's surface.
                if (offsetVector.Dot(sideVector) < -1E-12)
                {
                    sideVector = -sideVector;
                }

                // Initial radius is the chord between the rails divided by √2, which is the radius
                // of a quarter circle spanning that chord. A chord of length 2 gives about 1.414.
                double radius = offsetVector.Length() / IwMath.Sqrt(2.0);

                // Direction in rail 1's tangent plane perpendicular to the rail. A near-zero
                // length means the surface normal is parallel to railDeriv, and IwAssert.Fails is
                // called.
                IwVector3d planeVector = surfaceNormal * railDeriv;

                double planeLength = planeVector.Length();

                if (planeLength < 1E-12)
                {
                    IwAssert.Fails();
                }

                // Seed for the fourth unknown, sized so that lateralScale times planeVector has
                // length radius. For example, radius 1.414 and planeLength 0.5 give 2.828. The
                // sign is negated when the offset runs along planeVector, and flipped records this
                // so railNormal is oriented the same way.
                double lateralScale = radius / planeLength;

                bool flipped = false;

                if (offsetVector.Dot(planeVector) > 1E-12)
                {
                    flipped = true;
                    lateralScale = -lateralScale;
                }

                // The solve runs for interior knots on pass 0 and on every pass 1. At rail ends,
                // solvedUV already holds rail 1's end UV.
                if (((i == 0) && !atStart) && !atEnd || (i == 1))
                {
                    // Bounds for the four unknowns (u, v, radius, lateral scale). u and v stay
                    // inside rail 1's natural UV domain, and the other two are left practically
                    // unbounded.
                    IwExtentNd laterals = new IwExtentNd(4);

                    laterals[0] = new IwExtent1d(naturalUVDomain.Min.x, naturalUVDomain.Max.x);
                    laterals[1] = new IwExtent1d(naturalUVDomain.Min.y, naturalUVDomain.Max.y);
                    laterals[2] = new IwExtent1d(-1.7976931348623158E+307, 1.7976931348623158E+307);
                    laterals[3] = new IwExtent1d(-1.7976931348623158E+307, 1.7976931348623158E+307);

                    IwTArray<bool> lclampArray = new IwTArray<bool>(4, 4);

                    lclampArray[0] = false;
                    lclampArray[1] = false;
                    lclampArray[2] = false;
                    lclampArray[3] = false;

                    // The starting guess orders the unknowns as the bounds do: u, v, radius,
                    // lateral scale.
                    IwTArray<double> initialGuess = new IwTArray<double>(4, 4);

                    initialGuess[0] = insUV2.x;
                    initialGuess[1] = insUV2.y;
                    initialGuess[2] = radius;
                    initialGuess[3] = lateralScale;

                    IwTArray<double> sol = new IwTArray<double>(4);
                    bool complete = false;

                    // SurfaceOffsetLineFunctions ties the unknowns to rail 1's surface, railPoint,
                    // sideVector and railDeriv. The solver allows 20 iterations and three boundary
                    // hits, and an incomplete solve throws ComputationError.
                    IwLocalSolveNd solver = new IwLocalSolveNd(
                        new SurfaceOffsetLineFunctions(otherSurface, railPoint, sideVector, railDeriv, 1E-12),
                        laterals,
                        lclampArray);

                    solver.SetDesiredAccuracy(1E-24);

                    solver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 3);
                    solver.SetMaximumItterations(20);
                    solver.SolveIt(initialGuess, m_d3DTolerance, out complete, sol);

                    if (!complete)
                    {
                        IwAssert.Throw(IwThrowExceptions.ComputationError);
                    }

                    // Only the UV part of the solution is kept; the solved radius and lateral
                    // scale are dropped.
                    solvedUV = new IwVector2d(sol[0], sol[1]);
                }

                IwVector3d point = new IwVector3d();
                otherSurface.EvaluatePoint(solvedUV, out point);

                // Pass 0 fixes the profile data: point1 on rail 1's surface with direction
                // railNormal, point2 on rail 2 with direction profileNormal (the reverse of
                // sideVector), and uv1 and uv2 on each surface for the derivative branches.
                if (i == 0)
                {
                    IwVector3d normalAtUV = new IwVector3d();
                    otherSurface.EvaluateNormal(solvedUV, true, true, out normalAtUV);

                    IwVector3d sideNormal = normalAtUV * railDeriv;

                    if (flipped)
                    {
                        sideNormal = -sideNormal;
                    }

                    railNormal = sideNormal;

                    profileNormal = -sideVector;
                    point1 = point;
                    point2 = railPoint;
                    uv1 = solvedUV;
                    uv2 = insUV;
                    rRail1Pnt = point1;

                    if (atEnd == true)
                    {
                        step = -step;
                    }

                    // Moves the parameter for pass 1. At an end the loop breaks first, so the
                    // moved value is not used.
                    dKnot += step;
                }
                else
                {
                    // Difference quotient: the solved point's displacement over the parameter
                    // step. A shift of 3e-8 over a step of 1e-8 gives a tangent of length 3.
                    rRail1Tangent = (point - rRail1Pnt);

                    if (atEnd == true)
                    {
                        rRail1Tangent = (-rRail1Tangent);
                    }

                    rRail1Tangent /= step;
                }

                // At a rail end the loop stops after pass 0, so no tangent pass runs.
                if ((atStart == true) || (atEnd == true))
                {
                    break;
                }
            }
            // Best-fit circle through point1 and point2 with the given directions, built as a
            // degree-3 quadric-parameterised circle segment.
            if ((lCrossSection == 0) || (lCrossSection == 1))
            {
                IwAxis2Placement placement = new IwAxis2Placement(false);
                double dRadius;
                double dStartAngle;
                double dEndAngle;
                IwGeometryUtilities.BestFitCircleFromPointsTangents(point1, railNormal, point2, profileNormal, 2.0, ref placement, out dRadius, out dStartAngle, out dEndAngle);
                IwBSplineCurve circle;
                IwBSplineCurve.CreateCircleSegment(3, placement, dRadius, dStartAngle, dEndAngle, IwNurbCircleParam.Quadric, out circle, null);
                pProfile = circle;
                return;
            }
            if (lCrossSection == 2)
            {
                // Straight profile from the point on rail 1's surface to the point on rail 2.
                IwCurve.CreateLineSegment(3, true, point1, point2, out pProfile);
                return;
            }
            // Interpolation data for branches 3 to 5: point1 then point2, with cross tangents
            // built on each surface.
            IwTArray<IwVector3d> vertices = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> derivs = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> higherOrderDerivs = new IwTArray<IwVector3d>();
            vertices.Add(point1);
            vertices.Add(point2);
            IwVector3d chord = point2 - point1;
            IwVector3d basePoint = new IwVector3d();
            IwVector3d baseDu = new IwVector3d();
            IwVector3d baseDv = new IwVector3d();
            otherSurface.Evaluate1stDerivatives(uv1, true, true, out basePoint, out baseDu, out baseDv);
            IwVector3d baseNormal = baseDu * baseDv;
            baseNormal.Unitize();
            // tangent1 lies in rail 1's tangent plane across the rail, and is flipped to point
            // along the chord from point1 to point2. tangent2 is built the same way on rail 2's
            // surface at uv2.
            IwVector3d tangent1 = baseNormal * railTangent;
            if (tangent1.Dot(chord) < -1E-12)
            {
                tangent1 = -tangent1;
            }
            IwVector2d uvDeriv1;
            // The UV form of each tangent is what ComputeHigherOrderDerivs receives in branches 4
            // and 5.
            IwStatus ret = otherSurface.DropVector(uv1, true, true, tangent1, out uvDeriv1);
            IwVector3d normal2 = new IwVector3d();
            railSurface.EvaluateNormal(uv2, true, true, out normal2);
            IwVector3d tangent2 = normal2 * railTangent;
            if (tangent2.Dot(chord) < -1E-12)
            {
                tangent2 = -tangent2;
            }
            IwVector2d uvDeriv2;
            IwStatus status2 = railSurface.DropVector(uv2, true, true, tangent2, out uvDeriv2);
            derivs.Add(tangent1);
            derivs.Add(tangent2);
            // Cubic with end tangents only. The tangents are faired first and then scaled by
            // dBlendScale.
            if (lCrossSection == 3)
            {
                IwBSplineCurve.FairBlendCurveDerivatives(vertices, derivs, null, false);
                derivs[0] = derivs[0] * dBlendScale;
                derivs[1] = derivs[1] * dBlendScale;
                IwBSplineCurve crv;
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, vertices, derivs, null, false, out crv);
                pProfile = crv;
                return;
            }
            // Adds second derivatives at both ends. Scaling them by dBlendScale squared matches
            // stretching the parameter by that factor, so dBlendScale 2 gives tangents ×2 and
            // second derivatives ×4.
            if (lCrossSection == 4)
            {
                IwVector3d secondDeriv1 = new IwVector3d();
                IwVector3d secondDeriv2 = new IwVector3d();
                otherSurface.ComputeHigherOrderDerivs(uv1, uvDeriv1, out secondDeriv1);
                railSurface.ComputeHigherOrderDerivs(uv2, uvDeriv2, out secondDeriv2);
                higherOrderDerivs.Add(secondDeriv1);
                higherOrderDerivs.Add(secondDeriv2);
                IwBSplineCurve.FairBlendCurveDerivatives(vertices, derivs, higherOrderDerivs, false);
                derivs[0] = derivs[0] * dBlendScale;
                derivs[1] = derivs[1] * dBlendScale;
                higherOrderDerivs[0] = (higherOrderDerivs[0] * dBlendScale) * dBlendScale;
                higherOrderDerivs[1] = (higherOrderDerivs[1] * dBlendScale) * dBlendScale;
                IwBSplineCurve crv;
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 5, vertices, derivs, higherOrderDerivs, false, out crv);
                pProfile = crv;
                return;
            }
            // Adds third derivatives, scaled by the cube of dBlendScale: a scale of 2 gives ×2, ×4
            // and ×8 for the first, second and third derivatives.
            if (lCrossSection == 5)
            {
                IwVector3d secondDeriv1 = new IwVector3d();
                IwVector3d secondDeriv2 = new IwVector3d();
                IwVector3d thirdDeriv1 = new IwVector3d();
                IwVector3d thirdDeriv2 = new IwVector3d();
                otherSurface.ComputeHigherOrderDerivs(uv1, uvDeriv1, out secondDeriv1, out thirdDeriv1);
                railSurface.ComputeHigherOrderDerivs(uv2, uvDeriv2, out secondDeriv2, out thirdDeriv2);
                // The order of entries is the second derivatives at point1 and point2, then the
                // third derivatives at point1 and point2. The interpolation expects this layout.
                higherOrderDerivs.Add(secondDeriv1);
                higherOrderDerivs.Add(secondDeriv2);
                higherOrderDerivs.Add(thirdDeriv1);
                higherOrderDerivs.Add(thirdDeriv2);
                IwBSplineCurve.FairBlendCurveDerivatives(vertices, derivs, higherOrderDerivs, false);
                derivs[0] = derivs[0] * dBlendScale;
                derivs[1] = derivs[1] * dBlendScale;
                higherOrderDerivs[0] = (higherOrderDerivs[0] * dBlendScale) * dBlendScale;
                higherOrderDerivs[1] = (higherOrderDerivs[1] * dBlendScale) * dBlendScale;
                higherOrderDerivs[2] = ((higherOrderDerivs[2] * dBlendScale) * dBlendScale) * dBlendScale;
                higherOrderDerivs[3] = ((higherOrderDerivs[3] * dBlendScale) * dBlendScale) * dBlendScale;
                IwBSplineCurve crv;
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 7, vertices, derivs, higherOrderDerivs, false, out crv);
                pProfile = crv;
            }
        }

        /// <summary>
        /// Only writes m_bPreventInflection; nothing else changes.
        /// </summary>
        internal void set_poor_blend_quality(bool value)
        {
            m_bPreventInflection = value;
        }

        /// <summary>
        /// Tries pSurface's four edges in order. The first edge whose midpoint lies on pOtherSurf
        /// within dTolerance, near one of pOtherSurf's sides, decides the result. A smooth join
        /// along it, or a null blend, returns false, and a built blend returns true.
        /// </summary>
        public bool StepOffBlendTwoSurfaces(
            IwBSplineSurface pSurface,
            IwBSplineSurface pOtherSurf,
            IwCrossBoundaryType eCrossBoundaryType,
            double dStepOffDist,
            double dBlendStrength,
            double dTolerance,
            IwBSplineSurface rpBlend)
        {
            IwExtent2d naturalUVDomain = pSurface.NaturalUVDomain;
            IwExtent2d otherDomain = pOtherSurf.NaturalUVDomain;
            IwVector2d min = naturalUVDomain.Min;
            IwVector2d max = naturalUVDomain.Max;
            IwVector2d otherMin = otherDomain.Min;
            IwVector2d otherMax = otherDomain.Max;
            IwVector2d diagonalVector = naturalUVDomain.DiagonalVector;
            // Side-matching tolerance is 0.1% of the larger extent of pSurface's domain, so a 10
            // by 4 domain gives 0.01.
            double sideTolerance = 0.001 * diagonalVector.MaxDimension;
            IwSideType side = IwSideType.Unknown;
            for (int i = 0; i < 4; i++)
            {
                // side moves one enum value per iteration from Unknown, so it follows i and names
                // the edge passed to the step-off call.
                side = side + 1;
                IwSideType eBSurfOtherUOrVSide = IwSideType.Unknown;
                IwVector2d evalUV = new IwVector2d();
                // i = 0 and 1 fix u at min.x and at min.x plus the domain width; i = 2 and 3 fix v
                // the same way. The other coordinate is set to the midpoint just below.
                if (i < 2)
                {
                    evalUV.x = min.x + (i * diagonalVector.x);
                }
                else
                {
                    evalUV.y = min.y + ((i - 2) * diagonalVector.y);
                }
                eBSurfOtherUOrVSide = IwSideType.Unknown;
                if (i < 2)
                {
                    evalUV.y = (min.y + max.y) * 0.5;
                }
                else
                {
                    evalUV.x = (min.x + max.x) * 0.5;
                }
                IwVector3d evalPoint = new IwVector3d();
                pSurface.EvaluatePoint(evalUV, out evalPoint);
                IwSolutionArray outSols = new IwSolutionArray(0x10);
                // Closest point on pOtherSurf to the edge midpoint. A distance above dTolerance
                // means this edge is not shared, and the next edge is tried.
                pOtherSurf.GlobalPointSolve(otherDomain, IwSolverOperationType.Minimize, evalPoint, dTolerance, null, IwSolutionRequestedType.Single, outSols);
                if (outSols.Size != 0)
                {
                    IwSolution solution = outSols[0];
                    if (!(solution.m_vStart.m_dSolutionValue > dTolerance))
                    {
                        IwVector2d insUV = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                        // Finds which side of pOtherSurf the match lies near, testing u min, u
                        // max, v min and v max in that order. A match near none of them skips this
                        // edge.
                        if (Math.Abs((double)(insUV.x - otherMin.x)) < sideTolerance)
                        {
                            eBSurfOtherUOrVSide = IwSideType.UMinSide;
                        }
                        else if (Math.Abs((double)(insUV.x - otherMax.x)) < sideTolerance)
                        {
                            eBSurfOtherUOrVSide = IwSideType.UMaxSide;
                        }
                        else if (Math.Abs((double)(insUV.y - otherMin.y)) < sideTolerance)
                        {
                            eBSurfOtherUOrVSide = IwSideType.VMinSide;
                        }
                        else if (!(Math.Abs((double)(insUV.y - otherMax.y)) < sideTolerance))
                        {
                            continue;
                        }
                        else
                        {
                            eBSurfOtherUOrVSide = IwSideType.VMaxSide;
                        }
                        // bSmoothJoin stays true only if every knot sample has normals parallel within 2
                        // degrees. That is a smooth join, so no blend is built.
                        bool bSmoothJoin = true;
                        IwSrfParamType type = IwSrfParamType.UDirection;
                        if (i < 2)
                        {
                            type = IwSrfParamType.VDirection;
                        }
                        // Samples along the edge use v knots for u-edges and u knots for v-edges.
                        IwTArray<double> knots = new IwTArray<double>();
                        pSurface.GetKnots(type, knots);
                        for (int j = 0; j < knots.Size; j++)
                        {
                            if (i < 2)
                            {
                                evalUV.y = knots[j];
                            }
                            else
                            {
                                evalUV.x = knots[j];
                            }
                            IwVector3d pEvalPoint = new IwVector3d();
                            pSurface.EvaluatePoint(evalUV, out pEvalPoint);
                            IwSolutionArray knotSols = new IwSolutionArray(0x10);
                            pOtherSurf.GlobalPointSolve(otherDomain, IwSolverOperationType.Minimize, pEvalPoint, dTolerance, null, IwSolutionRequestedType.Single, knotSols);
                            // A sample that has no projection, or lies farther than dTolerance,
                            // ends the sweep without clearing bSmoothJoin.
                            if (knotSols.Size == 0)
                            {
                                break;
                            }
                            if (knotSols[0].m_vStart.m_dSolutionValue > dTolerance)
                            {
                                break;
                            }
                            IwVector2d pUV = new IwVector2d(knotSols[0].m_vStart[0], knotSols[0].m_vStart[1]);
                            IwVector3d pNormal = new IwVector3d();
                            pSurface.EvaluateNormal(evalUV, true, true, out pNormal);
                            IwVector3d pOtherNormal = new IwVector3d();
                            pOtherSurf.EvaluateNormal(pUV, true, true, out pOtherNormal);
                            // Normals more than 2 degrees apart mark a crease, which needs a
                            // blend.
                            if (!pNormal.IsParallelTo(pOtherNormal, 2.0))
                            {
                                bSmoothJoin = false;
                                break;
                            }
                        }
                        if (bSmoothJoin)
                        {
                            break;
                        }
                        if (eBSurfOtherUOrVSide != IwSideType.Unknown)
                        {
                            // Each surface is stepped back from the shared edge and trimmed,
                            // giving one boundary section. pSurface steps into its side, and
                            // pOtherSurf uses the reversed lateral direction.
                            IwTArray<IwBlendSection> profiles = new IwTArray<IwBlendSection>();
                            IwBlendSection lefty = null;
                            my_stepoff_n_trim_surface(pSurface, side, true, dStepOffDist, dTolerance, lefty);
                            lefty.CrossBoundaryType = eCrossBoundaryType;
                            IwBlendSection right = null;
                            my_stepoff_n_trim_surface(pOtherSurf, eBSurfOtherUOrVSide, false, dStepOffDist, dTolerance, right);
                            right.CrossBoundaryType = eCrossBoundaryType;
                            profiles.Add(lefty);
                            profiles.Add(right);
                            // Sections are joined at degree 1 in both directions, with
                            // dBlendStrength passed on to InterpolateCurves.
                            int lDegreeU = 1;
                            int lDegreeV = 1;
                            bool newProfileCurve = true;
                            InterpolateCurves(profiles, lDegreeU, lDegreeV, newProfileCurve, dBlendStrength, out rpBlend);
                            if (rpBlend != null)
                            {
                                return true;
                            }
                            break;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Steps dStepOffDist inward from side lSide at its midpoint and finds the surface
        /// parameter there. It builds the iso curve at that parameter with a derivative surface
        /// beside it, wraps both as a blend section, and trims pSurface so the stepped-off strip is
        /// removed.
        /// </summary>
        public static void my_stepoff_n_trim_surface(
            IwBSplineSurface pSurface,
            IwSideType lSide,
            bool bIntoSide,
            double dStepOffDist,
            double dTolerance,
            IwBlendSection rpSection)
        {
            IwExtent2d naturalUVDomain = pSurface.NaturalUVDomain;
            IwVector2d min = naturalUVDomain.Min;
            IwVector2d max = naturalUVDomain.Max;
            IwVector3d evalPoint = new IwVector3d();
            IwVector3d uDeriv = new IwVector3d();
            IwVector3d vDeriv = new IwVector3d();
            IwVector3d stepPoint = new IwVector3d();
            IwSrfParamType type = IwSrfParamType.UDirection;
            // Mid-edge point and unit derivative across the edge. Min sides move along +u or +v
            // and max sides along −u or −v, so the step heads into the surface: UMinSide with
            // dStepOffDist 5 moves 5 units along the unit u derivative. A side outside these four
            // cases leaves stepPoint as constructed.
            switch (lSide)
            {
                case IwSideType.UMinSide:
                    type = IwSrfParamType.UDirection;
                    pSurface.Evaluate1stDerivatives(naturalUVDomain.Evaluate(0.0, 0.5), true, true, out evalPoint, out uDeriv, out vDeriv);
                    uDeriv.Unitize();
                    stepPoint = evalPoint + (uDeriv * dStepOffDist);
                    break;

                case IwSideType.UMaxSide:
                    type = IwSrfParamType.UDirection;
                    pSurface.Evaluate1stDerivatives(naturalUVDomain.Evaluate(1.0, 0.5), true, true, out evalPoint, out uDeriv, out vDeriv);
                    uDeriv.Unitize();
                    stepPoint = evalPoint - (uDeriv * dStepOffDist);
                    break;

                case IwSideType.VMinSide:
                    type = IwSrfParamType.VDirection;
                    pSurface.Evaluate1stDerivatives(naturalUVDomain.Evaluate(0.5, 0.0), true, true, out evalPoint, out uDeriv, out vDeriv);
                    vDeriv.Unitize();
                    stepPoint = evalPoint + (vDeriv * dStepOffDist);
                    break;

                case IwSideType.VMaxSide:
                    type = IwSrfParamType.VDirection;
                    pSurface.Evaluate1stDerivatives(naturalUVDomain.Evaluate(0.5, 1.0), true, true, out evalPoint, out uDeriv, out vDeriv);
                    vDeriv.Unitize();
                    stepPoint = evalPoint - (vDeriv * dStepOffDist);
                    break;
            }
            IwSolutionArray outSols = new IwSolutionArray(16);
            // Projecting the stepped point back onto pSurface gives the step-off parameter. An
            // empty result calls IwAssert.Fails.
            pSurface.GlobalPointSolve(naturalUVDomain, IwSolverOperationType.Minimize, stepPoint, dTolerance, null, IwSolutionRequestedType.Single, outSols);
            if (outSols.Size == 0)
            {
                IwAssert.Fails();
            }
            IwSolution solution = outSols[0];
            double param;
            // The parameter replaces the bound of the stepped side in min or max, which sets the
            // domain kept by the trim at the end.
            if (type == IwSrfParamType.UDirection)
            {
                param = solution.m_vStart[0];
                if (lSide == IwSideType.UMinSide)
                {
                    min.x = param;
                }
                else
                {
                    max.x = param;
                }
            }
            else
            {
                param = solution.m_vStart[1];
                if (lSide == IwSideType.VMinSide)
                {
                    min.y = param;
                }
                else
                {
                    max.y = param;
                }
            }
            IwCurve rpCurve = null;
            // Iso curve at the step-off parameter, taken from the untrimmed surface, with 0.01
            // passed through to the curve builder.
            pSurface.CreateIsoParametricCurve(type, param, 0.01, out rpCurve);
            IwVector2d insLateralVectorForCurve = new IwVector2d();
            // The lateral UV direction points out of the surface across the stepped side, so
            // UMinSide gives (-1, 0). bIntoSide false reverses it.
            if (lSide == IwSideType.UMinSide)
            {
                insLateralVectorForCurve = new IwVector2d(-1.0, 0.0);
            }
            else if (lSide == IwSideType.UMaxSide)
            {
                insLateralVectorForCurve = new IwVector2d(1.0, 0.0);
            }
            else if (lSide == IwSideType.VMinSide)
            {
                insLateralVectorForCurve = new IwVector2d(0.0, -1.0);
            }
            else
            {
                insLateralVectorForCurve = new IwVector2d(0.0, 1.0);
            }
            if (!bIntoSide)
            {
                insLateralVectorForCurve = -insLateralVectorForCurve;
            }
            double curveLength = rpCurve.ApproximateLength(rpCurve.NaturalInterval, 5);
            // Tangent length grows with the curve: a curve of length 20 gives 1 + 20/5 = 5.
            double lTangentLength = 1.0 + (curveLength / 5.0);
            IwDerivSurfDefinition rpDef = new IwDerivSurfDefinition();
            IwDerivMorph pStartMorph = new IwDerivMorph();
            // A single morph at the curve start, with zero rotations and zero radius of curvature,
            // so only its tangent length carries information.
            pStartMorph.m_dParameter = 0.0;
            pStartMorph.m_dTanLength = lTangentLength;
            pStartMorph.m_dRotationAroundCurveDeg = 0.0;
            pStartMorph.m_dRotationAlongCurveDeg = 0.0;
            pStartMorph.m_dRadiusOfCurvature = 0.0;
            rpDef.m_vMorphs.Add(pStartMorph);
            rpDef.m_lNumSamples = 100;
            rpDef.m_eCurvatureType = IwCurvatureType.G3FromSurface;
            IwBSplineSurface rpBSurface = null;
            // The derivative surface is sampled 100 times along rpCurve against pSurface, using
            // G3FromSurface curvature, and extends in insLateralVectorForCurve.
            rpDef.CreateIsoDerivativeSurface(rpCurve, null, pSurface, insLateralVectorForCurve, dTolerance, rpBSurface);
            rpSection = new IwBlendSection(rpCurve, rpBSurface, IwSrfParamType.VDirection, true);
            IwExtent2d insNaturalUVDomainForSurface = new IwExtent2d(min, max);
            // The trim comes last, after the iso curve and derivative surface have been built from
            // the full surface.
            pSurface.TrimWithDomain(insNaturalUVDomainForSurface);
        }
    }
}
