namespace Teltazo.SolidsSharp.Curve
{
    using System;
    using Core;

    /// <summary>
    /// IwCurve is a base class for all curve types.
    /// </summary>
    [PersistedContract("psiw.solidsharp.curve.iwcurve", 1)]
    public abstract partial class IwCurve : IwAObject, ITreeObject, IDisposable
    {
        /// <summary>
        /// Creates a straight line segment given the dimension to be used
        /// for the result curve and the desired start and end points.
        /// </summary>
        /// <param name="lDimensionOfResult">The dimension of the resulting curve, must be 2 or 3.</param>
        /// <param name="bCreateAnalyticLine">If true, the internal representation will be a line, otherwise an explicit b-spline description is built.</param>
        /// <param name="crStartPoint">The start point of the resulting curve.</param>
        /// <param name="crEndPoint">The end point of the resulting curve.</param>
        /// <param name="rpNewCurve">The resulting curve, likely cast as a curve in this class.</param>
        static public void CreateLineSegment(int lDimensionOfResult, bool bCreateAnalyticLine, IwVector3d crStartPoint, IwVector3d crEndPoint, out IwCurve rpNewCurve)
        {
            rpNewCurve = null;

            IwAssert.RangeCheck(2, lDimensionOfResult, 3);

            // Endpoints closer than 1e-12, since 1e-24 is that distance squared, make a point
            // curve rather than a zero-length line. This avoids dividing by a zero length below.
            if (crStartPoint.DistanceBetweenSquared(crEndPoint) < 1.0e-24)
            {
                IwBSplineCurve.CreatePointCurve(crStartPoint, 1, out var pointCurve);
                rpNewCurve = pointCurve;
            }
            else
            {
                var lineVector = crEndPoint - crStartPoint;
                if (bCreateAnalyticLine)
                {
                    var lineLength = lineVector.Length();
                    // The direction is normalised and the length is passed separately, over the
                    // parameter interval [0, 1].
                    lineVector /= lineLength;
                    var interval = new IwExtent1d(0, 1);
                    rpNewCurve = new IwLine(crStartPoint, lineVector, interval, lineLength, lDimensionOfResult);
                }
                else
                {
                    IwBSplineCurve.CreateLineSegment(lDimensionOfResult, crStartPoint, crEndPoint, out var nurbsLine);
                    rpNewCurve = nurbsLine;
                }
            }
        }

        /// <summary>
        /// Creates a copy of the curve mirrored with respect to a plane.
        /// </summary>
        /// <param name="crMirrorPlane">The plane about which to create a mirror copy of the curve.</param>
        /// <param name="rpMirrorCurve">The mirror copy of the curve.</param>
        public virtual void CreateMirrorCurve(IwAxis2Placement crMirrorPlane, out IwCurve rpMirrorCurve) { rpMirrorCurve = null; }

        /// <summary>
        /// Creates a projection of the curve onto a plane. Not supported by the base class.
        /// </summary>
        /// <param name="eProjectionType">The type of projection.</param>
        /// <param name="rProjectionPlanePoint">The location of the projection plane.</param>
        /// <param name="rProjectionPlaneNormal">The normal of the projection plane.</param>
        /// <param name="rProjDirOrCenterOfProj">The projection direction or the center of projection.</param>
        /// <param name="rpProjectedCurve">The projected curve.</param>
        public virtual void CreatePlaneProjection(IwProjectionType eProjectionType, IwVector3d rProjectionPlanePoint, IwVector3d rProjectionPlaneNormal, IwVector3d rProjDirOrCenterOfProj, out IwCurve rpProjectedCurve)
        {
            rpProjectedCurve = null;
            IwAssert.Fails();
        }

        /// <summary>
        /// Given a parametric value, split this curve(C) into two new curves (A and B). 
        /// The current curve is unchanged.The new curves are reparameterized to have the same 
        /// natural domains as the parent C. That is if C has parameter range [0, 1] then
        /// A and B will have that same parameter range.
        /// </summary>
        /// <param name="dSplitParam">The parameter of the parent curve at which to split the curve.</param>
        /// <param name="rpNewCurve">Remainder curve beyond knot value.</param>
        public void CreateBySplitCurve(double dSplitParam, out IwCurve rpNewCurve)
        {
            rpNewCurve = null;

            // The copy becomes the part after the split, and this curve itself is trimmed to the
            // part before it. Unlike what the summary says, this curve is changed.
            Copy(out var newCurve); // allocate side B

            // set the portion of the curve to be returned by trimming
            var myNaturalInterval = NaturalInterval;
            if (!myNaturalInterval.ContainsValue(dSplitParam)) IwAssert.Fails();

            var newCurveInterval = myNaturalInterval;
            // The copy keeps [dSplitParam, Max], and this curve keeps [Min, dSplitParam].
            newCurveInterval.SetMinMax(dSplitParam, newCurveInterval.Max);

            myNaturalInterval.SetMinMax(myNaturalInterval.Min, dSplitParam);
            Trim(ref myNaturalInterval);
            newCurve.Trim(ref newCurveInterval);

            rpNewCurve = newCurve;
        }

        /// <summary>
        /// Breaks curves into pieces at the given parameters. 
        /// Calculations are similar to CreateNewCurveBySplitCurve only many new curves are calculated.
        /// </summary>
        /// <param name="crBreakParameters">The array of parameters at which to split the curve. Array must be sorted in ascending order.</param>
        /// <param name="rCutCurves">The resulting array of curves broken from this curve at the specified break parameters.</param>
        public void CreateByBreakingCurve(IwTArray<double> crBreakParameters, IwTArray<IwCurve> rCutCurves)
        {
            rCutCurves.ReSet();

            Copy(out var newCurve); // allocate first curve

            var int_Knots = new IwTArray<double>(32);
            GetKnots(int_Knots);

            for (var break_index = 0; break_index < crBreakParameters.Size; ++break_index)
            {
                double fBrkParam = crBreakParameters[break_index];
                // Break parameters on the current piece's ends, within 1e-12, are skipped, so no
                // zero-length pieces are made. Duplicate parameters are skipped too, because after
                // the first split the value becomes the boundary.
                if (!newCurve.NaturalInterval.IsValueOnBoundary(fBrkParam, 1e-12))
                {
                    IwCurve piece;

                    // A break parameter within 1e-6 of a knot snaps to that knot exactly, so the
                    // split falls on the knot and does not leave a tiny sliver next to it.
                    for (var knot = 0; knot < int_Knots.Size; ++knot)
                    {
                        if (Math.Abs(int_Knots[knot] - fBrkParam) < 1e-6)
                            fBrkParam = int_Knots[knot];
                    }

                    newCurve.CreateBySplitCurve(fBrkParam, out piece);
                    // The piece before the split goes into the result, and the remainder is split
                    // again by later parameters. This is why the parameters must be ascending.
                    rCutCurves.Add(newCurve);
                    newCurve = piece;
                }
            }
            // The last remainder is always added, so an empty or all-boundary parameter list
            // returns one copy of the whole curve.
            rCutCurves.Add(newCurve);
        }

        /// <summary>
        /// It breaks curve at the internal knots on the curve where the continuity of the NURB curve 
        /// (at the knot) is below the specified level. Non NURB curves are returned without change.
        /// </summary>
        /// <param name="eMinContinuity">The minimum continuity for which to create cut curves. Cut curves will be created at all parameters where continuity of the curve is lower than specified.</param> 
        /// <param name="rCutCurves">The resulting array of cut curves.</param>
        public void CreateByBreakingAtContinuity(IwContinuityType eMinContinuity, IwTArray<IwCurve> rCutCurves)
        {
            rCutCurves.ReSet();

            var int_Knots = new IwTArray<double>(64);
            GetKnots(int_Knots);

            var breakings = new IwTArray<double>(16);
            for (var knot = 0; knot < int_Knots.Size; ++knot)
            {
                ContinuityAtParameter(int_Knots[knot], out var iContinuity);
                if (iContinuity < eMinContinuity)
                    breakings.Add(int_Knots[knot]);
            }

            CreateByBreakingCurve(breakings, rCutCurves);
        }

        /// <summary>
        /// Creates a Cubic Hermite interpolation of this curve over a set of uniformly spaced parameters.
        /// The position and first derivative of this curve at each parameter are used to build the new curve.
        /// The number of samples is 1 plus the rounded length of the interval multiplied by 2 to the power
        /// of the number of extra divisions.
        /// NOTE: we are always evaluating the straight derivative and not the derivative squared. So it will
        /// always be the first derivative that you are seeing in the calculation
        /// </summary>
        /// <param name="intervalToUse">The interval in which the interpolation is to be made.</param>
        /// <param name="numExtraDivisions">The number of times the number of samples per unit of parameter length is doubled.</param>
        /// <returns>The resulting b-spline curve.</returns>
        public IwBSplineCurve CreateHermiteWithUniformKnots(IwExtent1d intervalToUse, int numExtraDivisions = 0)
        {
            var curveEvalT = new IwTArray<double>();
            int baseMult = 1;

            for (int i = 0; i < numExtraDivisions; i++)
                baseMult *= 2;

            var intInves = intervalToUse;
            // The sample count is 1 + 2^numExtraDivisions × the rounded interval length. For
            // example, length 3 with 2 extra divisions gives 1 + 4·3 = 13 samples. A length under
            // 0.5 rounds to 0 and gives a single sample.
            int numCurveEvalT = 1 + baseMult * (int)Math.Round(intInves.Length);
            curveEvalT.Add(intInves.Min);
            // The interior samples are spaced evenly. The ends are added exactly, so rounding in
            // Evaluate cannot move Min or Max.
            for (int i = 0; i < numCurveEvalT - 2; i++)
            {
                double t = (i + 1) / (numCurveEvalT - 1.0);
                curveEvalT.Add(intInves.Evaluate(t));
            }
            curveEvalT.Add(intInves.Max);

            var dXvectors = new IwTArray<IwVector3d>();
            var dltArray = new IwTArray<double>();

            double t1 = curveEvalT[0];
            Evaluate1st(t1, true, out var curveXA, out var curveDXA);
            // Each span is built from the values at its two ends, and the end values are carried
            // over to the next span so each parameter is evaluated only once.
            for (int i = 1; i < curveEvalT.Size; i++)
            {
                double t2 = curveEvalT[i];
                Evaluate1st(t2, true, out var curveXB, out var curveDXB);
                update(curveXA, curveDXA, curveXB, curveDXB, t1, t2, dXvectors, dltArray);
                t1 = t2;
                curveXA = curveXB;
                curveDXA = curveDXB;
            }

            CreateHermiteCurve(1e-6, dXvectors, dltArray, out var hermiteCurve, false);

            if (hermiteCurve == null)
                IwAssert.Fails();

            return hermiteCurve;
        }

        /// <summary>
        /// This function creates a b-spline curve that interpolates a set of points and vectors with respect 
        /// to assigned knot values. It is important to note that the computed b-spline curve will yield the 
        /// same location and the same derivative at the specified knot value.
        /// </summary>
        /// <param name="lDimensionOfResult">The dimension, 2 or 3, of the resulting curve.</param>
        /// <param name="crPointsToInterpolate">The array of points the curve is to interpolate.</param>
        /// <param name="crVectorsToInterpolate">An array of the derivative directions of the resulting curve
        /// at the corresponding point location. Must be the same size as the PointsToInterpolate argument.</param>
        /// <param name="crKnotValues">An array of knot values. Each knot value must be greater than the first one.
        /// The Size of KnotValues array must be the same as PointsToInterpolate and VectorsToInterpolate.</param>
        /// <param name="rpNewBSplineCurve">The resulting curve.</param>
        public static void CreateByInterpolateWithKnots(int lDimensionOfResult, IwTArray<IwVector3d> crPointsToInterpolate, IwTArray<IwVector3d> crVectorsToInterpolate, IwTArray<double> crKnotValues, out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            var firstKnot = crKnotValues.FirstElement;
            // Every knot must be strictly greater than the first one. Later knots are not checked
            // against each other.
            for (var index = 1; index < crKnotValues.Size; ++index)
            {
                if (crKnotValues[index] <= firstKnot)
                {
                    IwAssert.Fails();
                    return;
                }
            }

            rpNewBSplineCurve = null;

            if (crPointsToInterpolate.Size < 2)
                IwAssert.Fails();

            if (crPointsToInterpolate.Size != crVectorsToInterpolate.Size)
                IwAssert.Fails();

            if (crPointsToInterpolate.Size != crKnotValues.Size)
                IwAssert.Fails();

            var new_knots = new IwTArray<double>(crPointsToInterpolate.Size);
            var Xvectors = new IwTArray<IwVector3d>(crPointsToInterpolate.Size);

            for (var index = 1; index < crPointsToInterpolate.Size; ++index)
            {
                update(crPointsToInterpolate[index - 1], crVectorsToInterpolate[index - 1],
                    crPointsToInterpolate[index], crVectorsToInterpolate[index],
                    crKnotValues[index - 1], crKnotValues[index],
                    Xvectors, new_knots);
            }

            // Multiplicity 4 at the ends and 3 at the inner knots make a clamped cubic that is
            // only C1 at each inner knot. That is the most a Hermite span join guarantees.
            var big_arr = new IwTArray<int>(new_knots.Size, new_knots.Size);
            big_arr[0] = 4;
            for (var index = 1; index < big_arr.Size - 1; ++index)
                big_arr[index] = 3;
            big_arr[big_arr.Size - 1] = 4;

            const int degree = 3;

            // The result is always built in 3 dimensions, whatever lDimensionOfResult is.
            var dimensionOfResult1 = 3;

            var ex = new IwExtent1d(new_knots[0], new_knots.LastElement);

            IwBSplineCurve.CreateCanonical(dimensionOfResult1, degree, Xvectors, IwBSplineCurveForm.Unspecified, big_arr, new_knots, IwKnotType.UnspecifiedKnots, null, ex, out rpNewBSplineCurve);
        }

        /// <summary>
        /// Builds the cubic B-spline of Bezier spans made by update: crControlPoints are the span
        /// control points and crKnots the distinct knots (multiplicity 4 at the ends, 3 inside).
        /// With bRemoveKnots, knots are then removed within dTolerance.
        /// </summary>
        private static void CreateHermiteCurve(double dTolerance, IwTArray<IwVector3d> crControlPoints, IwTArray<double> crKnots, out IwBSplineCurve rpNewBSplineCurve, bool bRemoveKnots)
        {
            var multiplicities = new IwTArray<int>(crKnots.Size, crKnots.Size);
            for (var index = 0; index < crKnots.Size; ++index)
                multiplicities[index] = (index == 0 || index == crKnots.Size - 1) ? 4 : 3;
            var ex = new IwExtent1d(crKnots[0], crKnots.LastElement);
            IwBSplineCurve.CreateCanonical(3, 3, crControlPoints, IwBSplineCurveForm.Unspecified, multiplicities, crKnots, IwKnotType.UnspecifiedKnots, null, ex, out rpNewBSplineCurve);
            if (bRemoveKnots && rpNewBSplineCurve != null)
                rpNewBSplineCurve.RemoveKnots(dTolerance, true, 1);
        }

        /// <summary>
        /// A dropped parameter is valid when it lies in the interval. With a vector to the inside
        /// of the curve, a parameter at an end of the interval is valid only when the curve leaves
        /// that end towards the inside. The tolerance is not used here.
        /// </summary>
        private static void ValidateDroppedParameter(IwCurve crCurve, IwExtent1d crInterval, IwVector3d? cpOptVectorToInsideOfCurve, double dParameter, double dDistanceTolerance, out bool rbValid)
        {
            rbValid = crInterval.ContainsValue(dParameter);
            if (!rbValid || cpOptVectorToInsideOfCurve == null || !crInterval.IsValueOnBoundary(dParameter))
                return;
            bool bAtStart = System.Math.Abs(dParameter - crInterval.Min) <= System.Math.Abs(dParameter - crInterval.Max);
            crCurve.Evaluate1st(dParameter, !bAtStart, out IwVector3d vPoint, out IwVector3d vTangent);
            double dDot = vTangent.Dot(cpOptVectorToInsideOfCurve.Value);
            rbValid = bAtStart ? dDot >= 0.0 : dDot <= 0.0;
        }

        /// <summary>
        /// Appends the cubic Bezier span of the Hermite data (point and derivative at tA and at tB)
        /// to the control points and its end knot to the distinct knots; the first call also adds
        /// the start point and start knot. Inner control points lie (tB - tA)/3 along the derivatives.
        /// </summary>
        private static void update(IwVector3d pA, IwVector3d vA, IwVector3d pB, IwVector3d vB, double tA, double tB, IwTArray<IwVector3d> rControlPoints, IwTArray<double> rKnots)
        {
            double dThird = (tB - tA) / 3.0;
            if (rControlPoints.Size == 0)
                rControlPoints.Add(pA);
            if (rKnots.Size == 0)
                rKnots.Add(tA);
            rControlPoints.Add(pA + dThird * vA);
            rControlPoints.Add(pB - dThird * vB);
            rControlPoints.Add(pB);
            rKnots.Add(tB);
        }

        #region Curve vs Curve queries

        /// <summary>
        /// Finds the maximum perpendicular distance from one portion of this curve to another portion of
        /// this curve or another curve.
        /// </summary>
        /// <param name="crInterval">The interval over which to measure the distance (specified in 'this' curve).</param>
        /// <param name="crOtherCurve">The curve to compare to.</param>
        /// <param name="dOtherCurveParameterAtStartOfThis">The parameter value of the other curve that at which the distance calculating should begin (mapped to crInterval.Min of this curve).</param>
        /// <param name="dOtherCurveParameterAtEndOfThis">The parameter value on the other curve that at which the distance calculating should end (mapped to crInterval.Max of this curve).</param>
        /// <param name="lNumSamples">An approximation to initial number of points to use between two curves; 
        /// if 0 then an appropriate number is automatically determined.</param>
        /// <param name="pdOptMaxDistanceNeeded">If passed, the routine will stop and exit once the maximum distance found exceeds this value.</param>
        /// <param name="rdMaxDistanceFound">The maximum perpendicular distance between the two curves over the specified intervals.</param>
        public virtual void CurveMaxDistanceBetween(IwExtent1d crInterval, IwCurve crOtherCurve, double dOtherCurveParameterAtStartOfThis, double dOtherCurveParameterAtEndOfThis, int lNumSamples, double? pdOptMaxDistanceNeeded, out double rdMaxDistanceFound)
        {
            rdMaxDistanceFound = 0;

            var sense = 1.0;
            // A sense of -1 means the other curve runs backwards relative to this one. It flips
            // the sign of the tangent dot product below, so an opposite parameter direction is not
            // read as the curves heading opposite ways.
            if (dOtherCurveParameterAtStartOfThis > dOtherCurveParameterAtEndOfThis) sense = -1.0;

            IwCurve thisCurve = this;
            IwCurve otherCurve = crOtherCurve;
            double maxT, maxTOther;
            // This extent spans the other curve's parameter range in either order. It is only
            // passed as the other curve's bounds to the final curve-curve solve.
            var maxDistance = new IwExtent1d(dOtherCurveParameterAtStartOfThis);
            maxDistance.AddValue(dOtherCurveParameterAtEndOfThis);

            double currDist = 0.0;
            var estimatedSamples = false;
            // With 0 samples requested, the count is 22 plus the knot count of each curve. For
            // example, 22 + 8 + 8 knots gives 38 samples.
            if (lNumSamples == 0)
            {
                // always estimate if 0 is passed
                estimatedSamples = true;

                // just use constant, as small val may not be good enough
                lNumSamples = 22;

                using (var knotArray = new IwTArray<double>())
                {
                    if (thisCurve != null)
                    {
                        GetKnots(knotArray);
                        lNumSamples += knotArray.Size;
                    }

                    if (otherCurve != null)
                    {
                        crOtherCurve.GetKnots(knotArray);
                        lNumSamples += knotArray.Size;
                    }
                }
            }

            // handle special case
            if (Degree == 1 && NumberNaturalKnots == 4 &&
                crOtherCurve.Degree == 1 && crOtherCurve.NumberNaturalKnots == 4)
            {
                estimatedSamples = false;
                lNumSamples = 2;
            }

            // Until a sample improves the maximum, both stored parameters default to the middle of
            // this curve's interval.
            maxT = crInterval.Evaluate(0.5);
            maxTOther = crInterval.Evaluate(0.5);

            var testPt = new IwVector3d();
            var onePt = new IwVector3d();

            var solut = new IwSolution();
            var results = IwSolutionArray.RecycleSolution();

            var tanArray = IwVector3d.GetLittleVector3dArray();
            var tanArray2 = IwVector3d.GetLittleVector3dArray();

            try
            {
                var deltaT = 1.0 / (lNumSamples - 1.0);

                // Each interior sample is nudged by ±15.68% of the step, alternating sign, so the
                // samples are not evenly spaced. With 22 samples deltaT = 1/21 ≈ 0.0476 and tDelta
                // ≈ 0.00747.
                var tDelta = deltaT * 0.1568;

                for (var c = 0; c < lNumSamples; c++)
                {
                    var tNat = c * deltaT;

                    // don't falloff ends of the curve by default
                    // otherwise you will generally miss points
                    if (c > 0 && c < lNumSamples - 1)
                    {
                        // Flipping the sign on every interior sample alternates the nudge forward
                        // and back, so the offsets never build up. The first and last samples keep
                        // tNat exactly 0 and 1.
                        tDelta = -tDelta;
                        tNat += tDelta;
                    }

                    double prmC = crInterval.Evaluate(tNat);

                    // The other curve is mapped linearly from its start parameter to its end
                    // parameter by the same fraction tNat. If the start is above the end, this
                    // walks the other curve backwards, which is what 'sense' records.
                    var prmOt = dOtherCurveParameterAtStartOfThis + tNat * (dOtherCurveParameterAtEndOfThis - dOtherCurveParameterAtStartOfThis);

                    // drop to other curve, using actual parametric values
                    crOtherCurve.EvaluatePoint(prmOt, out testPt);
                    LocalPointSolve(crInterval, IwSolverOperationType.Normalize, testPt, null, pdOptMaxDistanceNeeded, null, prmC, out var  found1, ref solut);

                    // If the drop fails at the very end of the other curve, retry once slightly
                    // inside it, at 0.1% or 99.9% of its range. The solver can miss a foot point
                    // exactly at an end.
                    if (!found1 && c == 0)
                    {
                        prmOt = dOtherCurveParameterAtStartOfThis + 0.001 * (dOtherCurveParameterAtEndOfThis - dOtherCurveParameterAtStartOfThis);
                        crOtherCurve.EvaluatePoint(prmOt, out testPt);
                        LocalPointSolve(crInterval, IwSolverOperationType.Normalize, testPt, null, pdOptMaxDistanceNeeded, null, prmC, out found1, ref solut);
                    }

                    if (!found1 && c == lNumSamples - 1)
                    {
                        prmOt = dOtherCurveParameterAtStartOfThis + 0.999 * (dOtherCurveParameterAtEndOfThis-dOtherCurveParameterAtStartOfThis);
                        crOtherCurve.EvaluatePoint(prmOt, out testPt);
                        LocalPointSolve(crInterval, IwSolverOperationType.Normalize, testPt, null, pdOptMaxDistanceNeeded, null, prmC, out found1, ref solut);
                    }

                    // Could be more than one solution, nothing to do since we're looking for largest
                    // distance apart, stil expressed, one parameter per solution
                    var dist = 1.7976931348623158e+307;
                    if (found1)
                    {
                        EvaluatePoint(solut.m_vStart[0], out onePt);
                        dist = onePt.DistanceBetween(testPt);
                    }

                    // If closest distance isn't bigger than current max, then no good
                    if (found1 && dist > currDist)
                    {
                        Evaluate(solut.m_vStart[0], 1, true, tanArray);
                        crOtherCurve.Evaluate(prmOt, 1, true, tanArray2);
                        // We need to also check the direction of the curves to make sure that
                        // they are not actually coincidence.  If they are going in the opposite direction then
                        // we want to get out here without the found1 flag set.
                        if (tanArray[1].Dot(tanArray2[1])*sense < 0.0)
                        {
                            found1 = false;
                        }
                        else
                        {
                            // Then this could be candidate for max distance, store t values and
                            // resulting distance for return below
                            maxT = solut.m_vStart[0];
                            maxTOther = prmOt;
                            currDist = dist;
                        }
                    }

                    if (!found1)
                    {
                        // the single drop failed, so fall back to a minimizing solve
                        if (thisCurve != null && !(thisCurve is IwNURBSRefCurve))
                        {
                            GlobalPointSolve(crInterval, IwSolverOperationType.Minimize, testPt, 1e-12, pdOptMaxDistanceNeeded, null, IwSolutionRequestedType.Single, results);

                            if (results.Size > 0)
                            {
                                if (results[0].m_vStart.m_dSolutionValue > currDist)
                                {
                                    maxT = results[0].m_vStart[0];
                                    maxTOther = prmOt;
                                    currDist = results[0].m_vStart.m_dSolutionValue;
                                }
                            }
                            else if (pdOptMaxDistanceNeeded.HasValue)
                            { 
                                // no solution found, if we have a max dist needed, then break out
                                // of function, otherwise not really sure what else to do ...
                                currDist = 2 * pdOptMaxDistanceNeeded.GetValueOrDefault();
                                break;
                            }
                        }
                        else
                        {
                            LocalPointSolve(crInterval, IwSolverOperationType.Minimize, testPt, null, pdOptMaxDistanceNeeded, null, prmC, out found1, ref solut);

                            if (found1 && solut.m_vStart.m_dSolutionValue > currDist)
                            {
                                maxT = solut.m_vStart[0];
                                maxTOther = prmOt;
                                currDist = solut.m_vStart.m_dSolutionValue;
                            }
                        }
                    }

                    // This could end our routine. If user has specified a maximum distance that they
                    // will accept, we'll exit with whatever the max found is right now.
                    if (pdOptMaxDistanceNeeded.HasValue && pdOptMaxDistanceNeeded.GetValueOrDefault() < currDist)
                    {
                        rdMaxDistanceFound = currDist;
                        return;
                    }
                } // for later samples

                EvaluatePoint(maxT, out testPt);

                // if re-solving, use very tight tolerance
                double resolveTol = 1e-12 * (1 + testPt.MaxDimension);

                // The refinement runs only when the samples were estimated and the distance
                // found so far exceeds the re-solve tolerance.
                if (estimatedSamples && currDist > resolveTol)
                {
                    // re-solve closest point with coincidence
                    LocalCurveSolve(crInterval, crOtherCurve, maxDistance, IwSolverOperationType.Normalize, 1e-6, null, null, maxT, maxTOther, out var  found, ref solut);

                    if (found)
                    {
                        double t1 = solut.m_vStart[0];
                        double t2 = solut.m_vStart[1];

                        EvaluatePoint(t1, out onePt);
                        crOtherCurve.EvaluatePoint(t2, out testPt);

                        double resolvedDist = onePt.DistanceBetween(testPt);

                        // The refined pair is kept only when it increases the distance, so the
                        // re-solve can never lower the result.
                        if (resolvedDist > currDist)
                        {
                            maxT = t1;
                            maxTOther = t2;
                            currDist = resolvedDist;
                        }
                    }
                }
            }
            finally
            {
                IwVector3d.RecycleLittleVector3dArray(tanArray);
                IwVector3d.RecycleLittleVector3dArray(tanArray2);
                IwSolutionArray.RecycleSolution(results);
            }

            rdMaxDistanceFound = currDist;
        }

        #endregion

        /// <summary>
        /// This function covers the general case of creating a non-rational NURB curve from a standard or base curve.
        /// Conics can only be approximated and will not give exact results because they are converted into standard NURBS form.
        /// </summary>
        /// <param name="dApproximationTol">The maximum distance allowed between this curve and the approximating curve created. The approximating NURB will be within this tolerance within the natural domain of the curve.</param>
        /// <param name="rpNewNurbCurve">The resulting approximating non-rational nurb curve.</param>
        public virtual void CreateNonRationalNurb(double dApproximationTol, out IwBSplineCurve rpNewNurbCurve)
        {
            rpNewNurbCurve = null;

            IwBSplineCurve pCurve = null;
            var asNurb = this as IwBSplineCurve;
            if (asNurb == null)
            {
                double ret;
                var ex = NaturalInterval;
                // A curve that is not a B-spline is approximated over its whole natural interval,
                // with just its two ends as breakpoints.
                var pts = new IwTArray<double> { ex.Min, ex.Max };
                ApproximateCurve(IwApproxAlgorithmType.Hermite, pts, dApproximationTol, out ret, out pCurve, false);
            }
            else
            {
                if (asNurb.IsRational)
                    asNurb.ApproximateRationalCurve(dApproximationTol, out pCurve);
                else
                    pCurve = new IwBSplineCurve(asNurb);
            }
            rpNewNurbCurve = pCurve;
        }

        /// <summary>
        /// Given a arbitrary plane this curve to be cut by it and return all of the resulting curves.
        /// </summary>
        /// <param name="crPlanePoint">The location of a plane.</param>
        /// <param name="crPlaneNormal">The normal of a plane.</param>
        /// <param name="rCutCurves">The returned cut curves.</param>
        public void CutWithPlane(IwVector3d crPlanePoint, IwVector3d crPlaneNormal, IwTArray<IwCurve> rCutCurves)
        {
            rCutCurves.ReSet();

            // Adding 1 keeps the on-plane tolerance above zero even for curves of very short
            // length.
            var length = 1.0 + ApproximateLength(NaturalInterval, 5);
            if (IsOnPlane(crPlanePoint, crPlaneNormal, 1e-12 * length, out var etMin))
            {
                Copy(out var copyOfCurve);
                rCutCurves.Add(copyOfCurve);
                return;
            }

            var normal = new[] { crPlaneNormal };
            // The plane is stored as n·x + offset = 0, so offset = -n·p.
            var offset = -crPlaneNormal.Dot(crPlanePoint);

            var results = IwSolutionArray.RecycleSolution();
            try
            {
                GlobalPropertyAnalysis(NaturalInterval, IwCurvePropertyType.PlaneClassify, offset, normal, 1e-12, results);

                for (var i = 0; i < results.Size; ++i)
                {
                    Copy(out var newCut);

                    var solut = results[i];
                    // Each solution gives a start and end parameter, and each becomes one trimmed
                    // copy of the curve.
                    var myInterval = new IwExtent1d(solut.m_vStart[0], solut.m_vEnd[0]);

                    newCut.Trim(ref myInterval);

                    rCutCurves.Add(newCut);
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(results);
            }
        }

        /// <summary>
        /// Samples the topology of a curve by tessellation and fitting to produce a new curve.
        /// </summary>
        /// <param name="eReconstructionType">This is the type of reconstruction to perform.</param>
        /// <param name="lDerivativePreservation">This is the type of derivative preservation that should be done.</param>
        /// <param name="bAddaptiveSample">This option will use adaptive sampling, instead of equally-spaced tessellation 
        /// to sample points in the original curve. Adaptive sampling will typically generate a lot less samples (so a lot less work) 
        /// with the same result.</param>
        /// <param name="lNumberEqualSpacedSamples">This is the number of equally spaced samples to use to sample the 
        /// original curve. If adaptive sampling is being used this can be a smaller number but should not exceed 1/2 
        /// of the number of control points of the new curve.</param> 
        /// <param name="dChordHeight">This is the adaptive sampling parameter.</param>
        /// <param name="dTessAngleTolDeg">This is the adaptive sampling parameter.</param>
        /// <param name="dDefaultTension">When creating a CardinalSpline curve, this is the value that will be used for the 
        /// tension parameter (0.5 value average for a cubic).</param>
        /// <param name="lDegree">When creating an approximated curve, this is the degree of the new curve.</param>
        /// <param name="lNumberControlPoints">When creating an approximated curve, this is the number of control points to use in the new curve.</param>
        /// <param name="eParameterizeType">When creating an approximated curve, this is the parameterization method to use.</param>
        /// <param name="rpNewCurve">The resulting curve.</param>
        public void CurveReconstruction(IwCurveReconstructionType eReconstructionType, int lDerivativePreservation, bool bAddaptiveSample,
            int lNumberEqualSpacedSamples, double dChordHeight, double dTessAngleTolDeg, double dDefaultTension, int lDegree,
            int lNumberControlPoints, IwCurveParameterizationType eParameterizeType, out IwBSplineCurve rpNewCurve)
        {
            rpNewCurve = null;

            var pnts = new IwTArray<IwVector3d>();
            var parms = new IwTArray<double>();
            double length;
            var interval = NaturalInterval;
            var alen = ApproximateLength(interval, 5);
            // The closedness tolerance scales with the curve length: 1e-10 × (1 + length).
            var tol = 1e-10 * (1 + alen);
            var closed = IsClosed(interval, tol);

            if (bAddaptiveSample)
            {
                // The sample count is limited to twice the requested number of control points.
                Tessellate(interval, dChordHeight, dTessAngleTolDeg, 2 * lNumberControlPoints, parms, pnts);
            }
            else
            {
                if (lNumberControlPoints < 4) lNumberControlPoints = 4; // safety
                length = alen;
                tol = length * 1.0e-6;
                EquallySpacedPoints(interval.Min, interval.Max, lNumberEqualSpacedSamples - 1, tol, pnts, parms);
            }

            IwBSplineCurve pCurve = null;

            switch (eReconstructionType)
            {
                case IwCurveReconstructionType.CardinalSpline:
                    // overwrite the tension parameters with the tension parameter supplied
                    for (var i = 0; i < parms.Size; i++)
                        parms[i] = dDefaultTension;
                    IwBSplineCurve.CreateCardinalSpline(pnts, parms, closed, out pCurve);
                    break;
                case IwCurveReconstructionType.HermiteInterpolation:
                    length = alen;
                    tol = length * 1.0e-6;
                    ApproximateCurve(IwApproxAlgorithmType.Hermite, parms, tol, out _, out pCurve, false);
                    break;
                case IwCurveReconstructionType.InterpolatePoints:
                case IwCurveReconstructionType.ApproximatePoints:
                    {
                        var lnrVectorsScaled = new IwTArray<IwVector3d>();
                        var lnrVectorsScaledThirdSet = new IwTArray<IwVector3d>();
                        var end_ders = new IwVector3d[4];
                        var beg_derst = new IwVector3d[4];
                        var big = ApproximateLength(interval, 5);
                        var scale = 1.0;
                        if (lDerivativePreservation > 0)
                        {
                            Evaluate(interval.Min, 3, true, end_ders);
                            Evaluate(interval.Max, 3, true, beg_derst);
                            var endsDist = (end_ders[1].Length() + beg_derst[1].Length()) / 2.0;
                            // The end derivatives are rescaled so their average length equals the
                            // approximate curve length. Second and third derivatives are scaled by
                            // scale² and scale³ to match.
                            scale = big / endsDist;
                            lnrVectorsScaled.Add(end_ders[1] * scale);
                            lnrVectorsScaled.Add(beg_derst[1] * scale);
                        }

                        if (lDerivativePreservation == 2)
                        {
                            lnrVectorsScaledThirdSet.Add(end_ders[2] * scale * scale);
                            lnrVectorsScaledThirdSet.Add(beg_derst[2] * scale * scale);
                            // Keeping second derivatives needs degree 5 or more, and keeping third
                            // derivatives needs degree 7 or more.
                            if (lDegree < 5) lDegree = 5;
                        }
                        else if (lDerivativePreservation == 3)
                        {
                            lnrVectorsScaledThirdSet.Add(end_ders[2] * scale * scale);
                            lnrVectorsScaledThirdSet.Add(beg_derst[2] * scale * scale);
                            lnrVectorsScaledThirdSet.Add(end_ders[3] * scale * scale * scale);
                            lnrVectorsScaledThirdSet.Add(beg_derst[3] * scale * scale * scale);
                            if (lDegree < 7) lDegree = 7;
                        }

                        if (eReconstructionType == IwCurveReconstructionType.InterpolatePoints)
                            IwBSplineCurve.CreateInterpolatingCurve(eParameterizeType, 3, lDegree, pnts, lnrVectorsScaled, lnrVectorsScaledThirdSet, false, out pCurve);
                        else
                            IwBSplineCurve.CreateApproximatingCurve(lNumberControlPoints, eParameterizeType, 3, lDegree, pnts, parms, lnrVectorsScaled, lnrVectorsScaledThirdSet, out pCurve, false);
                        break;
                    }
            }

            if (pCurve == null)
                IwAssert.Fails();

            rpNewCurve = pCurve;
        }

        /// <summary>
        /// Drops a point to the curve using the given distance tolerance to determine the distance
        /// considered to be ON the curve.
        /// </summary>
        /// <param name="crInterval">The bounding interval within which to drop the point.</param>
        /// <param name="crPointToDrop">The point to drop.</param>
        /// <param name="dDistanceTolerance">The maximum distance from the point allowed.</param>
        /// <param name="pdOptGuessParameter">A guess at the location of the point.</param>
        /// <param name="rbSuccess">Flag indicating whether the solution was successful.</param>
        /// <param name="rdDroppedParameter">The parameter of the solution solution.</param>
        /// <param name="rdDistanceToCurve">The distance from the test point to the solution.</param>
        public virtual void DropPointSTEP(IwExtent1d crInterval, IwVector3d crPointToDrop, double dDistanceTolerance, double pdOptGuessParameter, out bool rbSuccess, out double rdDroppedParameter, out double rdDistanceToCurve)
        {
            rbSuccess = false;
            rdDroppedParameter = 0;
            rdDistanceToCurve = 0;
            DropPoint(crInterval, crPointToDrop, null, dDistanceTolerance, pdOptGuessParameter, out rbSuccess, out rdDroppedParameter, out rdDistanceToCurve);
        }

        /// <summary>
        /// Attempts to drop the test point onto this curve by solving for a pointS coincident with the test point.
        /// If this function fails with no solutions found, no assumption can be safely made that the test 
        /// point is outside the distance tolerance away.
        /// </summary>
        /// <param name="crPointToDrop">The point to drop.</param>
        /// <param name="dDistanceTolerance">The distance tolerance to use for acquiring a solution.</param>
        /// <param name="rbSuccess">Returned with TRUE if the test point could be dropped to this curve.</param>
        /// <param name="rdDroppedParameter">Parameter of the point in curve space.</param>
        /// <param name="rdDistanceToCurve">The Euclidean distance between the test point and closest point.</param>
        public void DropPoint(IwVector3d crPointToDrop, double dDistanceTolerance, out bool rbSuccess, out double rdDroppedParameter, out double rdDistanceToCurve)
        {
            DropPoint(NaturalInterval, crPointToDrop, null, dDistanceTolerance, null, out rbSuccess, out rdDroppedParameter, out rdDistanceToCurve);
        }

        /// <summary>
        /// Attempts to drop the test point onto this curve by solving for a point coincident with the test point.
        /// This function also allows you to use interval other than the natural interval.
        /// If this function fails with no solutions found, no assumption can be safely made that the test 
        /// point is outside the distance tolerance away. An optional vector may be passed in to indicate
        /// the inside of the curve if the curve chorded back in on the object. With out this vector, there is
        /// the possibility that a correct solution will not be reported.
        /// </summary>
        /// <param name="crInterval">The bounding interval within which to drop the point.</param>
        /// <param name="crPointToDrop">The point to drop.</param>
        /// <param name="cpOptVectorToInsideOfCurve">An optional argument to specify the inside of the curve.</param>
        /// <param name="dDistanceTolerance">The maximum distance from the point allowed.</param>
        /// <param name="pdOptGuessParameter">An optional guess at the location of the point.</param>
        /// <param name="rbSuccess">Flag indicating whether the solution was successful.</param>
        /// <param name="rdDroppedParameter">The parameter of the solution solution.</param>
        /// <param name="rdDistanceToCurve">The distance from the test point to the solution.</param>
        public virtual void DropPoint(IwExtent1d crInterval, IwVector3d crPointToDrop, IwVector3d? cpOptVectorToInsideOfCurve, double dDistanceTolerance, double? pdOptGuessParameter, out bool rbSuccess, out double rdDroppedParameter, out double rdDistanceToCurve)
        {
            rbSuccess = false;
            rdDroppedParameter = 0;
            rdDistanceToCurve = 0;

            if (pdOptGuessParameter != null)
            {
                var solut = new IwSolution();

                var ok_solut = false;
                LocalPointSolve(crInterval, IwSolverOperationType.Intersect, crPointToDrop, null, null, null, pdOptGuessParameter.GetValueOrDefault(), out ok_solut, ref solut);
                // The guess is accepted only when the local solve lands within the tolerance and
                // the point passes the validation. Otherwise the global solve runs instead.
                if (ok_solut && solut.m_vStart.m_dSolutionValue < dDistanceTolerance)
                {
                    ValidateDroppedParameter(this, crInterval, cpOptVectorToInsideOfCurve, solut.m_vStart[0], dDistanceTolerance, out var ok);

                    if (ok && solut.m_vStart.m_dSolutionValue < dDistanceTolerance)
                    {
                        rbSuccess = true;
                        rdDroppedParameter = solut.m_vStart[0];
                        rdDistanceToCurve = solut.m_vStart.m_dSolutionValue;
                        return;
                    }
                }
            }

            {
                var results = IwSolutionArray.RecycleSolution();

                try
                {
                    GlobalPointSolve(crInterval, IwSolverOperationType.Intersect, crPointToDrop, dDistanceTolerance, dDistanceTolerance, null, IwSolutionRequestedType.All, results);

                    // Of all validated solutions within the tolerance, the closest one is kept.
                    rdDistanceToCurve = 1.7976931348623158e+307;
                    for (var index = 0; index < results.Size; ++index)
                    {
                        var solut = results[index];
                        ValidateDroppedParameter(this, crInterval, cpOptVectorToInsideOfCurve, solut.m_vStart[0], dDistanceTolerance, out var ok);

                        if (ok && solut.m_vStart.m_dSolutionValue < dDistanceTolerance && solut.m_vStart.m_dSolutionValue < rdDistanceToCurve)
                        {
                            rbSuccess = true;
                            rdDroppedParameter = solut.m_vStart[0];
                            rdDistanceToCurve = solut.m_vStart.m_dSolutionValue;
                        }
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(results);
                }
            }
        }

        /// <summary>
        /// Minimizes the distance from a point to a curve.
        /// </summary>
        /// <param name="crPointToMinimize">The point to minimize.</param>
        /// <param name="dDistanceTolerance">The max distance tolerance.</param>
        /// <param name="rbSuccess">Flag indicating whether the operation was successful.</param>
        /// <param name="rdCurveParameter">The resulting closest point on the curve, located on this curve</param>
        /// <param name="rdDistanceToCurve">The distance from the resulting point to the specified point.</param>
        public virtual void MinimizePoint(IwVector3d crPointToMinimize, double dDistanceTolerance, out bool rbSuccess, out double rdCurveParameter, out double rdDistanceToCurve)
        {
            rbSuccess = false;
            rdCurveParameter = 0;
            rdDistanceToCurve = 0;

            var results = IwSolutionArray.RecycleSolution();

            try
            {
                GlobalPointSolve(NaturalInterval, IwSolverOperationType.Minimize, crPointToMinimize, dDistanceTolerance, null, null, IwSolutionRequestedType.All, results);

                // Starts as a huge sentinel, so the first valid solution is always taken. If none
                // are valid, rbSuccess stays false and the distance keeps the sentinel value.
                rdDistanceToCurve = 1.7976931348623158e+307;
                for (var index = 0; index < results.Size; ++index)
                {
                    var solut = results[index];
                    ValidateDroppedParameter(this, NaturalInterval, null, solut.m_vStart[0], dDistanceTolerance, out var ok);

                    if (!ok)
                        continue;

                    // we want to keep the closest point
                    if (!(solut.m_vStart.m_dSolutionValue < rdDistanceToCurve))
                        continue;

                    // we have an improved solution, keep curve parameter and distance
                    rbSuccess = true;
                    rdCurveParameter = solut.m_vStart[0];
                    rdDistanceToCurve = solut.m_vStart.m_dSolutionValue;
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(results);
            }
        }

        /// <summary>
        /// Intersects test point with line, using fast method if available
        /// </summary>
        /// <param name="crInterval">The bounding interval within which to drop the point.</param>
        /// <param name="eSolverOperation">The solver operation desired.</param>
        /// <param name="crTestPoint">The point to drop.</param>
        /// <param name="cpOptInteriorPointingVector">An optional arguement specifying the inside of a curve.</param>
        /// <param name="dDistanceTolerance">The maximum distance from the point allowed.</param>
        /// <param name="cpdOptTargetDistance">An optional target to indicates a maximum distance target.</param>
        /// <param name="eSolutionRequested">Flag indicating whether to look for all solutions or to stop once a solution is found.</param>
        /// <param name="rSolutions">A curve solution array to hold results.</param>
        /// <returns>True if special case used, false if defaulted to base class.</returns>
        public virtual bool DropPointFast(IwExtent1d crInterval, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, IwVector3d? cpOptInteriorPointingVector, double dDistanceTolerance, double? cpdOptTargetDistance, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions) => false;
    }
}
