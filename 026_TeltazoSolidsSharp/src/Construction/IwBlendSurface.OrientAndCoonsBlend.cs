/*
 * Orients a chain of blend sections consistently and builds blend surfaces between two rails and
 * two end sections, in one of three ways: interpolating cross curves, stepping profile curves
 * across the knots of boundary curves, or sampling a Coons patch. AutoOrientCurves reverses
 * sections whose end points line up better when flipped. It also sets tangent-flip flags from
 * sampled surface derivatives. The curve builders append to the shared m_vRailCurves and
 * m_vProfileCurves lists, and the stepping blends build their profile curves before calling
 * CreateSurface. CreateCoonsBlend refines its rail and profile parameter lists until the boundary
 * accuracy holds, a list passes 300 entries, or five passes run out.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
    {
        /// <summary>
        /// Walks the sections in order and compares each one with its predecessor. Only the later
        /// section of a pair is ever reversed, so the first section sets the direction for the
        /// whole chain. With fewer than two sections nothing changes. A reversal changes the 3D
        /// curve parameterization and the surface U direction, each only when that member is
        /// present.
        /// </summary>
        public void AutoOrientCurves(IwTArray<IwBlendSection> crBlendSections, bool bOrientTangentsAlso)
        {
            if (crBlendSections.Size < 2)
                return;
            IwBlendSection crPreviousSection = crBlendSections[0];
            for (int i = 1; i < crBlendSections.Size; i++)
            {
                IwVector3d currentStart;
                currentStart = new IwVector3d();
                IwVector3d currentEnd;
                currentEnd = new IwVector3d();
                IwVector3d previousStart;
                previousStart = new IwVector3d();
                IwVector3d previousEnd;
                previousEnd = new IwVector3d();
                IwTArray<IwVector3d> derivatives;
                derivatives = new IwTArray<IwVector3d>();
                crPreviousSection.Evaluate(0.0, 0, out previousStart, derivatives);
                crPreviousSection.Evaluate(1.0, 0, out previousEnd, derivatives);
                IwBlendSection section = crBlendSections[i];
                section.Evaluate(0.0, 0, out currentStart, derivatives);
                section.Evaluate(1.0, 0, out currentEnd, derivatives);
                // The tolerance grows with currentEnd.MaxDimension. For example, a value of 999
                // gives 1E-06 × 1000 = 0.001.
                double tolerance = 1E-06 * (1.0 + currentEnd.MaxDimension);
                double sameScore = 0.0;
                double flipScore = 0.0;
                // When a section's ends coincide, endpoint distances cannot reveal its direction,
                // so the start tangents of the two sections are compared instead.
                if (previousStart.DistanceBetween(previousEnd) < tolerance || currentStart.DistanceBetween(currentEnd) < tolerance)
                {
                    crPreviousSection.Evaluate(0.0, 1, out previousStart, derivatives);
                    IwTArray<IwVector3d> currentDerivatives;
                    currentDerivatives = new IwTArray<IwVector3d>();
                    section.Evaluate(0.0, 1, out currentStart, currentDerivatives);
                    IwVector3d previousTangent;
                    // derivatives was last filled by the order-1 evaluation of the previous
                    // section. The current section writes into a separate array so this element is
                    // not overwritten.
                    previousTangent = derivatives[0];
                    // Opposing tangents force a flip by setting sameScore to 10 against a
                    // flipScore of 0. Otherwise both scores stay 0 and the section keeps its
                    // direction.
                    if (previousTangent.Dot(currentDerivatives[0]) < -9.9999999999999998E-13)
                    {
                        flipScore = 0.0;
                        sameScore = 10.0;
                    }
                }
                else
                {
                    // Example: previous runs (0,0,0)→(10,0,0) and current runs (10,1,0)→(0,1,0).
                    // Then sameScore ≈ 10.05 + 10.05 = 20.1 and flipScore = 1 + 1 = 2, so the
                    // current section is reversed.
                    sameScore = currentStart.DistanceBetween(previousStart) + currentEnd.DistanceBetween(previousEnd);
                    flipScore = currentEnd.DistanceBetween(previousStart) + currentStart.DistanceBetween(previousEnd);
                }
                // A tie keeps the current orientation.
                if (flipScore < sameScore)
                {
                    if (section.m_p3DCurve != null)
                    {
                        IwExtent1d interval = section.m_p3DCurve.NaturalInterval;
                        IwExtent1d reversedInterval;
                        reversedInterval = new IwExtent1d();
                        section.m_p3DCurve.ReverseParameterization(interval, ref reversedInterval);
                    }
                    if (section.m_pSurface != null)
                    {
                        section.m_pSurface.Reverse(IwSrfParamType.UDirection);
                    }
                }
                // Tangent orientation is decided by votes over five sample parameters: the centre
                // first, then near both ends, then at 0.3 and 0.7.
                if (bOrientTangentsAlso)
                {
                    double angleDegrees = 90.0;
                    double[] samples = new double[] { 0.5, 0.05, 0.95, 0.3000000, 0.7000000 };
                    int previousFlips = 0;
                    int currentFlips = 0;
                    for (int j = 0; j < 5; j++)
                    {
                        double parameter = samples[j];
                        IwVector3d currentPoint;
                        currentPoint = new IwVector3d();
                        IwVector3d previousPoint;
                        previousPoint = new IwVector3d();
                        IwVector3d previousDirection;
                        previousDirection = new IwVector3d();
                        // Without a surface the direction stays zero. Both dot products below are
                        // then 0, so that sample adds no vote.
                        if (crPreviousSection.m_pSurface != null)
                        {
                            crPreviousSection.EvaluateDerivSurface(parameter, 1, out previousPoint, derivatives);
                            previousDirection = derivatives[0];
                        }
                        else
                        {
                            crPreviousSection.Evaluate(parameter, 0, out previousPoint, derivatives);
                        }
                        IwVector3d currentDirection;
                        currentDirection = new IwVector3d(0.0, 0.0, 0.0);
                        if (section.m_pSurface != null)
                        {
                            section.EvaluateDerivSurface(parameter, 1, out currentPoint, derivatives);
                            currentDirection = derivatives[0];
                        }
                        else
                        {
                            section.Evaluate(parameter, 0, out currentPoint, derivatives);
                        }
                        IwVector3d offset;
                        // offset points from the previous section to the current one at the same
                        // parameter. Its dot product with each direction shows whether that
                        // direction heads toward or away from the other section.
                        offset = currentPoint - previousPoint;
                        double radians;
                        double angleTolerance = 2E+01;
                        // A threshold of 1E-24 on the squared length treats vectors shorter than
                        // 1E-12 as zero, which skips the angle test.
                        if (previousDirection.LengthSquared() > 1E-24 && currentDirection.LengthSquared() > 1E-24)
                        {
                            previousDirection.AngleBetweenInRadians(currentDirection, out radians);
                            // Converts radians to degrees; for example, 0.1 rad gives about 5.73°.
                            angleDegrees = 180.0*radians/3.1415926535897931;
                            // The test passes only when the angle is under 20° and the offset is
                            // nonzero and perpendicular to both directions within the tolerance of
                            // 20. The previous section is then flagged and the remaining samples
                            // are skipped.
                            if (offset.LengthSquared() > 1E-24 && offset.IsPerpendicularTo(previousDirection, angleTolerance) && offset.IsPerpendicularTo(currentDirection, angleTolerance) && (angleDegrees < 20.0 || angleDegrees > 170.0) && angleDegrees < 20.0)
                            {
                                crPreviousSection.FlipSurfaceTangentDirectionFlag = true;
                                break;
                            }
                        }
                        double previousDot = previousDirection.Dot(offset);
                        double currentDot = currentDirection.Dot(offset);
                        // When the offset is nearly perpendicular to both directions, the dot
                        // products carry no usable sign. The two directions are compared with each
                        // other instead, and agreement counts as a vote against the previous
                        // section.
                        if (Math.Max(Math.Abs(previousDot), Math.Abs(currentDot)) < 0.001)
                        {
                            if (previousDirection.Dot(currentDirection) > 1E-06)
                                previousFlips++;
                        }
                        else
                        {
                            // A negative dot product means the direction points away from the
                            // other section. Example: previousDot = -0.5 and currentDot = 0.4 add
                            // one vote to previousFlips only.
                            if (previousDot < -9.9999999999999998E-13)
                                previousFlips++;
                            if (currentDot < -9.9999999999999998E-13)
                                currentFlips++;
                        }
                        // More than two votes (three of the five samples) set the flag, possibly
                        // before all samples are taken. This method only ever sets these flags to
                        // true, so a flag set by an earlier pair stays set.
                        if (previousFlips > 2)
                            crPreviousSection.FlipSurfaceTangentDirectionFlag = true;
                        if (currentFlips > 2)
                            section.FlipSurfaceTangentDirectionFlag = true;
                    }
                }
                // The previous section advances after every comparison, so each section is
                // compared against the one before it.
                crPreviousSection = section;
            }
        }

        /// <summary>
        /// Builds the ordered list of cross curves. Each interior curve interpolates the profile
        /// curves at one evenly spaced parameter, with tangents and optional higher derivatives
        /// taken from the two sections. m_vProfileCurves must already be filled, because its curves
        /// supply the interpolation points.
        /// </summary>
        public void CreateCrossCurves()
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> higherDerivatives = new IwTArray<IwVector3d>();
            IwBSplineCurve firstCurve;
            IwBSplineCurve lastCurve;
            // The first and last cross curves come from the boundary approximation; the interior
            // ones are interpolated between them, so m_vRailCurves ends up with m_lNumberProfileSteps + 1
            // curves in order.
            ApproximateBoundaryCurves(m_pRail1, m_pRail2, m_lNumberRailSteps, out firstCurve, out lastCurve);
            m_vRailCurves.Add(firstCurve);
            for (int i = 1; i < m_lNumberProfileSteps; i++)
            {
                // Parameters lie evenly spaced strictly inside (0,1); with 4 steps they are 0.25,
                // 0.5 and 0.75.
                double parameter = i * 1.0 / m_lNumberProfileSteps;
                // The three arrays are reused on every step, so they are cleared before both
                // sections write their constraints into them.
                points.ReSet();
                tangents.ReSet();
                higherDerivatives.ReSet();
                m_pSection.ComputeCrossConstraints(parameter, m_bScaleToMate, points, tangents, higherDerivatives, null, false);
                m_pTopSection.ComputeCrossConstraints(parameter, m_bScaleToMate, points, tangents, higherDerivatives, null, false);
                // The constraint count follows how many higher derivatives came back. None gives 3
                // with no extra array, 2 gives 5 and 4 gives 7; any other count falls back to 3.
                int constraintCount = 3;
                IwTArray<IwVector3d> extraDerivatives = null;
                if (higherDerivatives.Size == 2)
                {
                    constraintCount = 5;
                    extraDerivatives = higherDerivatives;
                }
                if (higherDerivatives.Size == 4)
                {
                    constraintCount = 7;
                    extraDerivatives = higherDerivatives;
                }
                // The points from the section constraints are discarded and replaced by the
                // profile curves evaluated at this parameter, while the section tangents are kept.
                points.ReSet();
                for (int j = 0; j < m_vProfileCurves.Size; j++)
                {
                    IwVector3d point;
                    point = new IwVector3d();
                    m_vProfileCurves[j].EvaluatePoint(parameter, out point);
                    points.Add(point);
                }
                IwBSplineCurve crossCurve;
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, constraintCount, points, tangents, extraDerivatives, false, out crossCurve);
                m_vRailCurves.Add(crossCurve);
            }
            m_vRailCurves.Add(lastCurve);
        }

        /// <summary>
        /// Builds one profile curve per entry of the first boundary curve's knot list, shaped by
        /// the arc type that the fillet test on the first section reports. The second section must
        /// test as arc type 10 and the first as a fillet; otherwise IwAssert.Fails is called.
        /// m_vRailCurves is then read at indices 0 and 1, which hold the two curves appended here
        /// only if the list was empty on entry.
        /// </summary>
        public void CreateIsoSteppingProfileCurves()
        {
            IwBSplineCurve firstProfile = m_pSection.m_p3DCurve;
            IwBSplineCurve secondProfile = m_pTopSection.m_p3DCurve;
            bool isFillet;
            int rlArcType;
            double filletValue1;
            double filletValue2;
            double blendScale = 1.0;
            IwAxis2Placement placement;
            placement = new IwAxis2Placement();
            secondProfile.TestForFilletCrossSection(m_d3DTolerance, out isFillet, out rlArcType, out filletValue1, out filletValue2, out blendScale, ref placement);
            if (rlArcType != 10)
            {
                IwAssert.Fails();
            }
            // This second test overwrites isFillet, rlArcType, the fillet values and blendScale,
            // so the profile shapes below come from the first section's result.
            firstProfile.TestForFilletCrossSection(m_d3DTolerance, out isFillet, out rlArcType, out filletValue1, out filletValue2, out blendScale, ref placement);
            if (!isFillet)
            {
                IwAssert.Fails();
            }
            IwBSplineCurve ipPC = null;
            IwBSplineCurve ipPC2 = null;
            IwBSplineCurve ipSCP = null;
            IwBSplineCurve ipSCP2 = null;
            // Both a null boundary curve and any exception from the approximation end in
            // IwAssert.Fails.
            try
            {
                ApproximateIsoSteppingBoundaryCurves(m_pRail1, m_pRail2, 4, ipPC, ipPC2, ipSCP, ipSCP2);
                if (ipPC == null || ipPC2 == null)
                {
                    IwAssert.Fails();
                }
            }
            catch
            {
                IwAssert.Fails();
            }
            m_vRailCurves.Add(ipPC);
            m_vRailCurves.Add(ipPC2);
            IwTArray<double> knots = new IwTArray<double>();
            IwBSplineCurve firstRail = m_vRailCurves[0];
            IwBSplineCurve secondRail = m_vRailCurves[1];
            firstRail.GetKnots(knots);
            IwTArray<IwVector3d> pntArray = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pntArray2 = new IwTArray<IwVector3d>();
            IwExtent1d naturalInterval = firstRail.NaturalInterval;
            for (int i = 0; i < knots.Size; i++)
            {
                double knot = knots[i];
                double normalizedKnot;
                // The cross-constraint calls receive this normalized knot, mapped through the
                // rail's natural interval, while curve evaluation uses the raw knot.
                naturalInterval.Inversion(knot, out normalizedKnot);
                IwCurve profile = null;
                IwVector3d startPoint;
                startPoint = new IwVector3d();
                IwVector3d endPoint;
                endPoint = new IwVector3d();
                firstRail.EvaluatePoint(knot, out startPoint);
                secondRail.EvaluatePoint(knot, out endPoint);
                // Where the two boundary curves meet within tolerance, the profile would have zero
                // length. It is replaced by a copy of the previous profile with every control
                // point moved onto the meeting point, which requires at least one earlier profile.
                if (startPoint.DistanceBetween(endPoint) < m_d3DTolerance)
                {
                    if (m_vProfileCurves.Size == 0)
                    {
                        IwAssert.Fails();
                    }
                    IwBSplineCurve lastElement = m_vProfileCurves.LastElement;
                    IwBSplineCurve collapsedCurve = new IwBSplineCurve(lastElement);
                    CollapseControlPoints(ref collapsedCurve, ref lastElement, ref startPoint);
                    m_vProfileCurves.Add(collapsedCurve);
                    continue;
                }
                pntArray.ReSet();
                tangents.ReSet();
                pntArray2.ReSet();
                IwVector3d sectionPoint;
                sectionPoint = new IwVector3d();
                // Only x and y of the points on ipSCP and ipSCP2 are used, as the uv values passed
                // to each rail's cross-constraint call.
                ipSCP.EvaluatePoint(knot, out sectionPoint);
                IwVector2d firstUv;
                firstUv = new IwVector2d(sectionPoint.x, sectionPoint.y);
                m_pRail1.ComputeIsoCrossConstraints(normalizedKnot, rlArcType, firstUv, pntArray, tangents, pntArray2);
                ipSCP2.EvaluatePoint(knot, out sectionPoint);
                IwVector2d secondUv;
                secondUv = new IwVector2d(sectionPoint.x, sectionPoint.y);
                m_pRail2.ComputeIsoCrossConstraints(normalizedKnot, rlArcType, secondUv, pntArray, tangents, pntArray2);
                // Arc types 0 and 1 give a circular arc fitted to the two rail points and the
                // tangents from the two rails.
                if (rlArcType == 0 || rlArcType == 1)
                {
                    IwAxis2Placement circlePlacement;
                    circlePlacement = new IwAxis2Placement(bIninitializeCanonical: false);
                    IwGeometryUtilities.BestFitCircleFromPointsTangents(startPoint, tangents[0], endPoint, tangents[1], 2.0, ref circlePlacement, out var radius, out var startAngle, out var swingAngle);
                    IwBSplineCurve.CreateCircleSegment(3, circlePlacement, radius, startAngle, swingAngle, IwNurbCircleParam.Quadric, out var rpNurbsCurve);
                    profile = rpNurbsCurve;
                }
                if (rlArcType == 2)
                {
                    // Arc type 2 gives a straight line between the two rail points.
                    IwCurve.CreateLineSegment(3, bCreateAnalyticLine: true, startPoint, endPoint, out profile);
                }
                if (rlArcType == 3)
                {
                    // Arc type 3 fairs the tangents, scales them by blendScale and interpolates
                    // through the end points with a constraint count of 3.
                    IwBSplineCurve.FairBlendCurveDerivatives(pntArray, tangents, null, bPreventInflection: false);
                    tangents[0] = tangents[0] * blendScale;
                    tangents[1] = tangents[1] * blendScale;
                    IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, pntArray, tangents, null, bIgnoreVectorMagnitude: false, out var rpNurbsCurve2);
                    profile = rpNurbsCurve2;
                }
                if (rlArcType == 4)
                {
                    // Arc type 4 also uses second-order vectors: the array is sized to 2, faired
                    // with the tangents, and interpolated with a constraint count of 5.
                    pntArray2.SetSize(2);
                    IwBSplineCurve.FairBlendCurveDerivatives(pntArray, tangents, pntArray2, bPreventInflection: false);
                    tangents[0] = tangents[0] * blendScale;
                    tangents[1] = tangents[1] * blendScale;
                    // Scaling the k-th derivative by blendScale to the power k matches the chain
                    // rule for a parameter stretched by that factor. With blendScale 2, tangents
                    // double and second derivatives quadruple.
                    pntArray2[0] = pntArray2[0] * blendScale * blendScale;
                    pntArray2[1] = pntArray2[1] * blendScale * blendScale;
                    IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 5, pntArray, tangents, pntArray2, bIgnoreVectorMagnitude: false, out var rpNurbsCurve3);
                    profile = rpNurbsCurve3;
                }
                if (rlArcType == 5)
                {
                    // Arc type 5 uses four higher vectors with no fairing call. Entries 1 and 2
                    // are swapped so that entries 0 and 1 get blendScale² and entries 2 and 3 get
                    // blendScale³; blendScale 2 gives factors 4, 4, 8 and 8. The constraint count
                    // is 7.
                    pntArray2.SetSize(4);
                    IwVector3d swapVector = pntArray2[1];
                    pntArray2[1] = pntArray2[2];
                    pntArray2[2] = swapVector;
                    tangents[0] = tangents[0] * blendScale;
                    tangents[1] = tangents[1] * blendScale;
                    pntArray2[0] = pntArray2[0] * blendScale * blendScale;
                    pntArray2[1] = pntArray2[1] * blendScale * blendScale;
                    pntArray2[2] = pntArray2[2] * blendScale * blendScale * blendScale;
                    pntArray2[3] = pntArray2[3] * blendScale * blendScale * blendScale;
                    IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 7, pntArray, tangents, pntArray2, bIgnoreVectorMagnitude: false, out var rpNurbsCurve4);
                    profile = rpNurbsCurve4;
                }
                // Every profile, including lines and circular arcs, is converted with GetNURBS
                // before it is stored.
                m_vProfileCurves.Add(profile.GetNURBS(bAnalytic: true));
            }
        }

        public void CreateIsoSteppingBlend(IwBSplineSurface rpBlendingSurface)
        {
            // The profile curves are built before CreateSurface is called.
            CreateIsoSteppingProfileCurves();
            CreateSurface(null, out rpBlendingSurface);
        }

        /// <summary>
        /// After the surface is built, a knot is inserted in U at the midpoint of the first two
        /// entries and at the midpoint of the last two entries of the knot list. Control-point
        /// alignment then runs with ten times m_d3DTolerance. Finally the surface is matched with
        /// G1 continuity to each section surface that is a B-spline surface.
        /// </summary>
        public void CreateKnotsSteppingBlend(IwBSplineSurface rpBlendingSurface)
        {
            CreateKnotsSteppingProfileCurves();
            CreateSurface(null, out rpBlendingSurface);
            IwTArray<double> knots;
            knots = new IwTArray<double>();
            rpBlendingSurface.GetKnots(IwSrfParamType.UDirection, knots);
            double firstKnot;
            // Example: a list starting 0, 0.2 gives 0.1; if the first two entries are equal, the
            // midpoint equals them.
            firstKnot = (knots[0] + knots[1]) / 2.0;
            rpBlendingSurface.InsertOneKnot(firstKnot, 3, IwSrfParamType.UDirection);
            int size;
            size = knots.Size;
            double lastKnot;
            // The knot list was read before the first insertion, so size and these indices refer
            // to the original knots.
            lastKnot = (knots[size - 1] + knots[size - 2]) / 2.0;
            rpBlendingSurface.InsertOneKnot(lastKnot, 3, IwSrfParamType.UDirection);
            my_fix_control_points_alignment(rpBlendingSurface, 10.0 * m_d3DTolerance);
            IwBSplineSurface iwBSplineSurface;
            iwBSplineSurface = m_pSection.m_pSurface as IwBSplineSurface;
            if (iwBSplineSurface != null)
            {
                // A section surface that is not an IwBSplineSurface is skipped.
                MatchContinuityBetweenTwoSurfaces(iwBSplineSurface, rpBlendingSurface, IwCrossBoundaryType.GeometricContinuity1, 1E-11);
            }
            iwBSplineSurface = (m_pTopSection.m_pSurface as IwBSplineSurface);
            if (iwBSplineSurface != null)
            {
                MatchContinuityBetweenTwoSurfaces(iwBSplineSurface, rpBlendingSurface, IwCrossBoundaryType.GeometricContinuity1, 1E-11);
            }
        }

        /// <summary>
        /// Samples the Coons evaluation on a grid built from tessellating the boundary curves and
        /// interpolates a surface through it. It then forces tangency along all four boundaries and
        /// measures the boundary error, retrying with refined parameters for up to five passes. The
        /// surface from the last pass is returned even when it is not accurate.
        /// </summary>
        public void CreateCoonsBlend(double d3DTolerance, out IwBSplineSurface rpBlendingSurface)
        {
            int columnCount = 20;
            int rowCount = 20;
            IwVector3d corner00;
            corner00 = new IwVector3d();
            IwVector3d corner10;
            corner10 = new IwVector3d();
            IwVector3d corner01;
            corner01 = new IwVector3d();
            IwVector3d corner11;
            corner11 = new IwVector3d();
            EvaluateCoons(new IwVector2d(0.0, 0.0), bUseDerivatives: false, out corner00);
            EvaluateCoons(new IwVector2d(1.0, 0.0), bUseDerivatives: false, out corner10);
            EvaluateCoons(new IwVector2d(0.0, 1.0), bUseDerivatives: false, out corner01);
            EvaluateCoons(new IwVector2d(1.0, 1.0), bUseDerivatives: false, out corner11);
            double uEdgesLength = corner00.DistanceBetween(corner10) + corner01.DistanceBetween(corner11);
            double vEdgesLength = corner00.DistanceBetween(corner01) + corner10.DistanceBetween(corner11);
            if (uEdgesLength > 2.0 * vEdgesLength)
            {
                rowCount = 15;
                columnCount = 30;
            }
            if (vEdgesLength > 2.0 * uEdgesLength)
            {
                rowCount = 30;
                columnCount = 15;
            }
            if (uEdgesLength > 4.0 * vEdgesLength)
            {
                rowCount = 10;
                columnCount = 40;
            }
            if (vEdgesLength > 4.0 * uEdgesLength)
            {
                rowCount = 40;
                columnCount = 10;
            }
            rpBlendingSurface = null;
            IwTArray<IwVector3d> gridPoints;
            gridPoints = new IwTArray<IwVector3d>(256);
            double firstRailLength;
            double secondRailLength;
            double secondProfileLength;
            double firstProfileLength;
            IwExtent1d railInterval;
            railInterval = m_pRail1.m_p3DCurve.NaturalInterval;
            firstRailLength = m_pRail1.m_p3DCurve.ApproximateLength(railInterval, 5);
            IwExtent1d secondRailInterval;
            secondRailInterval = m_pRail2.m_p3DCurve.NaturalInterval;
            secondRailLength = m_pRail2.m_p3DCurve.ApproximateLength(secondRailInterval, 5);
            IwExtent1d profileInterval;
            profileInterval = m_pSection.m_p3DCurve.NaturalInterval;
            firstProfileLength = m_pSection.m_p3DCurve.ApproximateLength(profileInterval, 5);
            IwExtent1d secondProfileInterval;
            secondProfileInterval = m_pTopSection.m_p3DCurve.NaturalInterval;
            secondProfileLength = m_pTopSection.m_p3DCurve.ApproximateLength(secondProfileInterval, 5);
            // maxError is a thousandth of the four boundary lengths combined; lengths 10, 10, 5
            // and 5 give 0.03.
            double maxError = (firstRailLength + secondRailLength + secondProfileLength + firstProfileLength) / 1000.0;
            double maxMiterAngle = 15.0;
            IwTArray<double> railParams;
            railParams = new IwTArray<double>();
            IwTArray<double> secondRailParams;
            secondRailParams = new IwTArray<double>();
            IwTArray<double> secondProfileParams;
            secondProfileParams = new IwTArray<double>();
            IwTArray<double> profileParams;
            profileParams = new IwTArray<double>();
            IwTArray<double> refinedRailParams;
            refinedRailParams = new IwTArray<double>();
            IwTArray<double> refinedProfileParams;
            refinedProfileParams = new IwTArray<double>();
            // Each boundary curve is tessellated using maxError and maxMiterAngle, and the
            // returned parameters become candidate grid lines.
            m_pRail1.m_p3DCurve.Tessellate(railInterval, maxError, maxMiterAngle, 10, railParams, null);
            m_pRail2.m_p3DCurve.Tessellate(secondRailInterval, maxError, maxMiterAngle, 10, secondRailParams, null);
            m_pSection.m_p3DCurve.Tessellate(profileInterval, maxError, maxMiterAngle, 10, profileParams, null);
            m_pTopSection.m_p3DCurve.Tessellate(secondProfileInterval, maxError, maxMiterAngle, 10, secondProfileParams, null);
            // For each opposite pair, the curve with more samples supplies the parameter list, and
            // its interval is used for normalizing.
            if (secondRailParams.Size > railParams.Size)
            {
                railParams.ReSet();
                railParams.Append(secondRailParams);
                railInterval = secondRailInterval;
            }
            if (secondProfileParams.Size > profileParams.Size)
            {
                profileParams.ReSet();
                profileParams.Append(secondProfileParams);
                profileInterval = secondProfileInterval;
            }
            for (int i = 0; i < 5; i++)
            {
                // The dampened parameters go into the refined arrays. These arrays are also passed
                // to the accuracy measurement and replace the main lists when a boundary fails.
                IwGeometryUtilities.DampenKnots(2.5, 1, railParams, refinedRailParams);
                IwGeometryUtilities.DampenKnots(2.5, 1, profileParams, refinedProfileParams);
                gridPoints.ReSet();
                // Grid points are stored rail-major: the point for rail index j and profile index
                // k sits at j × profileParams.Size + k. u comes from the normalized profile
                // parameter and v from the normalized rail parameter.
                for (int j = 0; j < railParams.Size; j++)
                {
                    railInterval.Inversion(railParams[j], out var valueT);
                    for (int k = 0; k < profileParams.Size; k++)
                    {
                        profileInterval.Inversion(profileParams[k], out var valueT2);
                        IwVector2d uv;
                        uv = new IwVector2d(valueT2, valueT);
                        IwVector3d gridPoint;
                        gridPoint = new IwVector3d();
                        EvaluateCoons(uv, bUseDerivatives: true, out gridPoint);
                        gridPoints.Add(gridPoint);
                    }
                }
                try
                {
                    IwBSplineSurface.InterpolatePoints(gridPoints, railParams.Size, profileParams.Size, 3, 3, null, railParams, profileParams, IwCurveParameterizationType.Centripetal, out rpBlendingSurface);
                }
                catch
                {
                    // If surface interpolation throws, each grid row (one rail parameter) is
                    // interpolated as a curve. The rows are then skinned in V, and SwapUV
                    // exchanges the parameter directions.
                    IwTArray<IwBSplineCurve> rowCurves;
                    rowCurves = new IwTArray<IwBSplineCurve>();
                    IwTArray<IwVector3d> rowPoints;
                    rowPoints = new IwTArray<IwVector3d>(32);
                    int pointIndex;
                    pointIndex = 0;
                    for (int l = 0; l < railParams.Size; l++)
                    {
                        rowPoints.ReSet();
                        for (int m = 0; m < profileParams.Size; m++)
                        {
                            rowPoints.Add(gridPoints[pointIndex++]);
                        }
                        IwBSplineCurve.InterpolatePoints(rowPoints, null, 3, null, null, bIsClosedCurve: false, IwCurveParameterizationType.Centripetal, out var rpCurve);
                        // A row whose interpolation returns null is left out, so the skin can have
                        // fewer rows than railParams has entries.
                        if (rpCurve != null)
                        {
                            rowCurves.Add(rpCurve);
                        }
                    }
                    IwBSplineSurface[] skinnedParts;
                    skinnedParts = new IwBSplineSurface[2];
                    IwBSplineSurface.CreateSkinnedSurface(rowCurves, bSyncronized: true, IwSrfParamType.VDirection, 0.0, null, null, bRail1UsedAsSpineCurve: false, null, skinnedParts, out rpBlendingSurface, null);
                    rpBlendingSurface.SwapUV();
                }
                // Tangency is forced on all four boundaries before accuracy is measured, so the
                // measurement sees the adjusted surface.
                m_pRail1.ForceTangency(rpBlendingSurface, IwSrfParamType.UDirection, bTop: true);
                m_pRail2.ForceTangency(rpBlendingSurface, IwSrfParamType.UDirection, bTop: false);
                m_pSection.ForceTangency(rpBlendingSurface, IwSrfParamType.VDirection, bTop: true);
                m_pTopSection.ForceTangency(rpBlendingSurface, IwSrfParamType.VDirection, bTop: false);
                bool accurate;
                accurate = true;
                rpBlendingSurface.MeasureBoundaryAccuracy(IwSrfParamType.VDirection, railParams, d3DTolerance, m_pRail1.m_p3DCurve, m_pRail2.m_p3DCurve, out var baseMeasurementFlipped, refinedRailParams);
                // A true flag marks this pass as inaccurate and the refined parameters replace the
                // rail list. Past 300 entries the loop stops, keeps the current surface and skips
                // the profile check.
                if (baseMeasurementFlipped)
                {
                    accurate = false;
                    railParams.ReSet();
                    railParams.Append(refinedRailParams);
                    if (railParams.Size > 300)
                    {
                        break;
                    }
                }
                rpBlendingSurface.MeasureBoundaryAccuracy(IwSrfParamType.UDirection, profileParams, d3DTolerance, m_pSection.m_p3DCurve, m_pTopSection.m_p3DCurve, out baseMeasurementFlipped, refinedProfileParams);
                // The profile direction is handled the same way as the rails: refinement on
                // failure, with the same 300-entry limit.
                if (baseMeasurementFlipped)
                {
                    accurate = false;
                    profileParams.ReSet();
                    profileParams.Append(refinedProfileParams);
                    if (profileParams.Size > 300)
                    {
                        break;
                    }
                }
                if (accurate)
                {
                    break;
                }
                // An inaccurate surface is disposed before the next pass, except on the last pass
                // (i = 4), where it is kept as the result.
                if (i < 4)
                {
                    rpBlendingSurface.Dispose();
                    rpBlendingSurface = null;
                }
            }
        }

        /// <summary>
        /// Moves every control point of lastPatch onto pnt with weight 1, collapsing the curve to a
        /// single point. lastCurve only decides whether the rational or the non-rational control
        /// point form is used.
        /// </summary>
        private static void CollapseControlPoints(ref IwBSplineCurve lastPatch, ref IwBSplineCurve lastCurve, ref IwVector3d pnt)
        {
            IwControlPointFormType form = IwControlPointFormType.EuclidianRational;
            if (!lastCurve.IsRational)
            {
                form = IwControlPointFormType.NonRational;
            }
            // The post-decrement visits indices from NumberControlPoints − 1 down to 0; with 4
            // control points that is 3, 2, 1, 0.
            for (int numberControlPoints = lastPatch.NumberControlPoints; numberControlPoints-- > 0;)
            {
                double weight;
                IwVector3d controlPoint;
                controlPoint = new IwVector3d();
                lastPatch.GetControlPoint(form, numberControlPoints, ref controlPoint, out weight);
                weight = 1.0;
                lastPatch.SetControlPoint(form, numberControlPoints, pnt, weight);
            }
        }
    }
}
