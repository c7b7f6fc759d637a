using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// Provides an enhanced <see cref="IwNurbsCurve"/> functionality with methods designed to 
    /// save and store curves more efficiently.
    /// </summary>
    public partial class IwBSplineCurve : IwCurve
    {
        // Thread-static scratch arrays of the constructor below, made on first use.
        [ThreadStatic] private static IwTArray<double> s_controlPointsAndKnots, bco;
        /// <summary>
        /// Creates an arc supported by the three points.
        /// </summary>
        /// <param name="lDimensionOfResult">The dimension of the arc.</param>
        /// <param name="crCenter">The center of the arc.</param>
        /// <param name="crPoint1">The starting point of the arc.</param>
        /// <param name="crPoint2">The ending point of the arc.</param>
        /// <param name="eParameterization">Whether the Rational Quadratic NURBS arc parameterization is a quadratic form or slightly modified to be cyclically parameterized that provides some nicer properties but has a puckered control polygon.</param>
        /// <param name="rpNewBSplineCurve">The new created curve.</param>
        public static void CreateArcFromPoints(int lDimensionOfResult, IwVector3d crCenter, IwVector3d crPoint1, IwVector3d crPoint2, IwNurbCircleParam eParameterization, out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            IwVector3d uVec1 = crPoint1 - crCenter;
            IwVector3d uVec2 = crPoint2 - crCenter;

            // The radius comes from point 1 only; the distance of point 2 from the center is not
            // used.
            double dRadius = uVec1.Length();
            double dPt1Size = crPoint1.MaxDimension;
            double dCenterSize = crCenter.MaxDimension;

            double dAngle;
            IwVector3d rotAxisVec;

            // The product of the two radius vectors is normal to the plane of the arc; nearly
            // parallel radii give a near-zero length and no usable plane.
            rotAxisVec = uVec1 * uVec2;

            if (rotAxisVec.LengthSquared() < (1.0e-12 * 1.0e-12))
            {
                // Warning: Arc is only one point or is really a straight line.
                IwAssert.Fails();
            }
            rotAxisVec.Unitize();

            rotAxisVec.CCWAngleBetweenInRadians(uVec1, uVec2, out dAngle);

            if (Math.Abs(dAngle) < 1.0e-6)
            {
                IwAssert.Fails();
                //Warning: Arc is either only one point or a doubling back straight line.
            }

            // rotation axis
            // positive angle if the rotation is anti-clockwise about an axis of rotation.
            if (Math.Abs(dAngle) > 3.141591653589793)
            {
                IwAssert.Fails();// Warning: dAngle should always be < 180 degrees for ccw calculation
            }

            // Flipping the axis makes the turn from point 1 to point 2 counterclockwise about it,
            // so the angle recomputed below is expected to be positive.
            if (dAngle < 0.0)
            {
                rotAxisVec = (-1.0) * rotAxisVec;
            }

            rotAxisVec.CCWAngleBetweenInRadians(uVec1, uVec2, out dAngle);

            if (dAngle < 1.0e-12)
            {
                IwAssert.Fails();
            }

            IwAxis2Placement apxArc = new IwAxis2Placement(false);

            IwVector3d normalVec;
            IwVector3d xDirVec;

            // The axis crossed with uVec1 lies in the plane at a right angle to uVec1, and
            // crossing it back with the axis points along uVec1, so the arc starts at point 1.
            normalVec = rotAxisVec * uVec1;
            xDirVec = normalVec * rotAxisVec;
            xDirVec.Unitize();
            normalVec.Unitize();
            apxArc.SetCanonical(crCenter, xDirVec, normalVec);

            // The sweep runs from 0 to the angle in degrees. Example: an angle of PI/2 radians
            // gives a 0 to 90 degree segment.
            CreateCircleSegment(3, apxArc, dRadius, 0.0, dAngle * 180.0 / Math.PI, eParameterization, out rpNewBSplineCurve);
        }



        /// <summary>
        /// Creates a new BSplineCurve by joining together a set of segments in order.
        /// </summary>
        /// <param name="crSegments">The array of input curves to be joined.</param>
        /// <param name="cpOptSenses">An optional array of boolean values indicating whether the 
        /// curve should be joined by its forward (true) or reversed (false) parameterization.</param>
        /// <param name="rpNewBSplineCurve">The newly created, joined curve.</param>
        public static void CreateByJoining(
                         IwTArray<IwBSplineCurve> crSegments,
                         IwTArray<bool> cpOptSenses,
                         out IwBSplineCurve rpNewBSplineCurve)
        {
            int i;

            // Check input arguments

            if (cpOptSenses != null)
            {
                // When senses are given, there must be exactly one per segment.
                IwAssert.IsTrue(cpOptSenses.Size == crSegments.Size);
            }

            // Dynamic arrays for accumulating the joined data
            IwTArray<IwVector3d> cumPtList = new IwTArray<IwVector3d>(64);
            IwTArray<double> cumWeights = new IwTArray<double>(64);
            IwTArray<int> cumKnotMults = new IwTArray<int>(64);
            IwTArray<double> cumKnotValues = new IwTArray<double>(64);

            int lCumDim = 0;
            int lCumDegree = 0;
            IwVector3d uLastPoint = new IwVector3d();
            double dLastWeight = 0.0;
            bool isRational = false;

            int lMaxDegree = 0; // Max degree out of all segments
            int lMaxDim = 0; // Max dimension out of all segments
            int lMinDim = 5; // Min dimension out of all segments

            // Work on copies of the segments
            IwTArray<IwBSplineCurve> curves = new IwTArray<IwBSplineCurve>(crSegments.Size);
            for (i = 0; i < crSegments.Size; i++)
            {
                IwCurve obj;
                // Works on copies, so the degree elevation, reversal and conversion below never
                // modify the caller's segments.
                crSegments[i].Copy(out obj);
                curves.Add(obj as IwBSplineCurve);

                if (obj.IsRational)
                    isRational = true;

                if (obj.Degree > lMaxDegree)
                    lMaxDegree = obj.Degree;

                if (obj.Dimension > lMaxDim)
                    lMaxDim = obj.Dimension;

                if (obj.Dimension < lMinDim)
                    lMinDim = obj.Dimension;
            }

            // When the segments have mixed dimensions, the 3D copies are reduced to 2D so every
            // segment has the same dimension.
            if (lMaxDim != lMinDim)
            {
                for (int j = 0; j < curves.Size; j++)
                {
                    IwBSplineCurve curve = curves[j];
                    if (curve.Dimension == 3)
                        curve.ConvertTo2D();
                }
            }

            // Temporary arrays for individual segments

            IwTArray<IwVector3d> tPtList = new IwTArray<IwVector3d>(64);
            IwTArray<int> tKnotMults = new IwTArray<int>(64);
            IwTArray<double> tKnotValues = new IwTArray<double>(64);
            IwTArray<double> tWeights = new IwTArray<double>(64);

            for (i = 0; i < curves.Size; i++)
            {
                IwBSplineCurve crSegment = curves[i];
                int lSegDegree = crSegment.Degree;

                // When a NurbsCurve is present, its degree decides whether elevation is needed.
                if (crSegment.NurbsCurve != null)
                    lSegDegree = crSegment.NurbsCurve.Degree;

                if (lSegDegree < lMaxDegree)
                    crSegment.DegreeElevate(lMaxDegree);

                int lCurDim;
                int lCurDegree;
                IwBSplineCurveForm eBSForm;
                IwKnotType eKType;

                if (cpOptSenses != null && !cpOptSenses[i])
                {
                    IwExtent1d trimmedInterval = crSegment.NaturalInterval;
                    crSegment.ReverseParameterization(trimmedInterval, ref trimmedInterval);
                }

                crSegment.GetCanonical(out lCurDim, out lCurDegree, tPtList, out eBSForm, tKnotMults, tKnotValues, out eKType, tWeights);

                if (isRational && !crSegment.IsRational)
                {
                    // Create unit weights if the joined curve is rational
                    tWeights.ReSet();
                    // Unit weights let a non-rational segment join a rational curve without
                    // changing its shape.
                    tWeights.InsertAt(0, 1.0, tPtList.Size);
                }

                /////////////////////////////////////////////
                // copy data into the cumulative lists
                if (i == 0)
                {
                    lCumDim = lCurDim;
                    lCumDegree = lCurDegree;
                    uLastPoint = tPtList[0];

                    if (isRational)
                    {
                        dLastWeight = tWeights[0];
                        cumWeights.Add(tWeights[0]);
                    }

                    cumPtList.Add(uLastPoint);
                    cumKnotValues.Add(tKnotValues[0]);
                    cumKnotMults.Add(tKnotMults[0]);
                }
                else
                {
                    uLastPoint = cumPtList.LastElement;
                    if (isRational)
                    {
                        dLastWeight = cumWeights.LastElement;
                    }
                }

                // Error checks
                if (lCumDim != lCurDim)
                {
                    IwAssert.Fails();
                }

                // Raise linear segments to the degree of the joined curve
                if (lCumDegree != lCurDegree)
                {
                    if (lCurDegree == 1)
                    {
                        if (lCumDegree == 2)
                        {
                            // Writes a straight line as a quadratic: interior knots doubled, end
                            // knots tripled, and the midpoint inserted as the middle control
                            // point. Example: knots 0,1 with multiplicities 3,3 and points P0,
                            // (P0+P1)/2, P1.
                            for (int q = 0; q < tKnotMults.Size; q++)
                                tKnotMults[q] = 2;

                            tKnotMults[0] = 3;
                            tKnotMults[tKnotMults.Size - 1] = 3;

                            IwVector3d newPoint = (tPtList[0] + tPtList[1]) / 2.0;
                            tPtList.InsertAt(1, newPoint, 1);
                        }
                        else if (lCumDegree == 3)
                        {
                            for (int q = 0; q < tKnotMults.Size; q++)
                                tKnotMults[q] = 3;

                            tKnotMults[0] = 4;
                            tKnotMults[tKnotMults.Size - 1] = 4;

                            // The cubic form of a line places its two inner control points at one
                            // and two thirds of the way from P0 to P1; end multiplicities become
                            // 4.
                            IwVector3d newPoint1 = tPtList[0] + (tPtList[1] - tPtList[0]) / 3.0;
                            IwVector3d newPoint2 = tPtList[0] + 2.0 * (tPtList[1] - tPtList[0]) / 3.0;
                            tPtList.InsertAt(1, newPoint1, 1);
                            tPtList.InsertAt(2, newPoint2, 1);
                        }
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                /////////////////////
                // MATCHING POINTS

                double dPointTolerance = 1.0e-06 * (1.0 + uLastPoint.MaxDimension) * 1000.0;
                if (uLastPoint.DistanceBetween(tPtList[0]) > dPointTolerance)
                {
                    IwAssert.Fails();
                }

                /////////////////////
                // MATCHING WEIGHTS

                if (isRational)
                {
                    if (!IwMath.IsZero(dLastWeight - tWeights[0]))
                    {
                        if (Math.Abs(dLastWeight) < 1.0e-12 || Math.Abs(tWeights[0]) < 1.0e-12)
                        {
                            IwAssert.Fails();
                        }

                        // A rational curve keeps its shape when all of its weights are scaled by
                        // one factor, so the whole segment is rescaled until its first weight
                        // equals the previous last weight. Example: last weight 2.0 and first
                        // weight 0.5 give a scale of 4.
                        double scale = dLastWeight / tWeights[0];
                        for (int q = 0; q < tPtList.Size; q++)
                        {
                            tWeights[q] = tWeights[q] * scale;
                        }
                    }
                }

                // knots offset

                double dKDiff = cumKnotValues.LastElement - tKnotValues[0];

                // Offsets under 1e-6 are treated as zero, so knots that already meet are not
                // nudged by rounding differences.
                if (Math.Abs(dKDiff) < 1e-6)
                    dKDiff = 0.0;

                // Add data to the cumulative list
                for (int j = 1; j < tKnotValues.Size; j++)
                {
                    // Shifts this segment's knots so its first knot lands on the last accumulated
                    // knot, keeping the parameter range continuous. Example: the cumulative range
                    // ends at 2.0 and the segment runs 0..1, so its knots are appended as
                    // 2.0..3.0.
                    cumKnotValues.Add(tKnotValues[j] + dKDiff);

                    // The shared end knot loses one multiplicity
                    if (j == tKnotValues.Size - 1)
                        cumKnotMults.Add(tKnotMults[j] - 1);
                    else
                        cumKnotMults.Add(tKnotMults[j]);
                }

                // Add points and weights, except for the first one
                for (int j = 1; j < tPtList.Size; j++)
                {
                    // The first point of every later segment coincides with the previous last
                    // point, so it is skipped and only shared once.
                    if (isRational)
                        cumWeights.Add(tWeights[j]);

                    cumPtList.Add(tPtList[j]);
                }
            }

            // The last knot multiplicity must satisfy (Degree + 1).
            cumKnotMults[cumKnotMults.Size - 1] = cumKnotMults.LastElement + 1;

            IwTArray<double> rWeights = null;

            if (isRational)
            {
                rWeights = cumWeights;
            }

            IwExtent1d ExGlobalNaturalInterval = new IwExtent1d(cumKnotValues[0], cumKnotValues.LastElement);

            if (isRational)
            {
                // The points are multiplied by their weights before being passed to
                // CreateCanonical together with the weights.
                for (int q = 0; q < cumPtList.Size; q++)
                {
                    IwVector3d tmp = cumPtList[q];
                    double weight = cumWeights[q];
                    cumPtList[q] = tmp * weight;
                }
            }

            CreateCanonical(
                    lCumDim,
                    lCumDegree,
                    cumPtList,
                    IwBSplineCurveForm.Unspecified,
                    cumKnotMults,
                    cumKnotValues,
                    IwKnotType.UnspecifiedKnots,
                    rWeights,
                    ExGlobalNaturalInterval,
                    out rpNewBSplineCurve);
        } // end IwBSplineCurve::CreateByJoining



        /// <summary>
        /// Creates a new curve by joining a curve with a next curve. Joining occurs only 
        /// if the two input curves connect at their end points.
        /// </summary>
        /// <param name="cpCurve">A curve belonging to the collection to be joined.</param>
        /// <param name="cpNextCurve">A next curve to join to <b>cpCurve</b>.</param>
        /// <param name="rpJoinedNurb">The new curve.</param>
        public static void CreateByJoiningTwoCurves(
                         IwBSplineCurve cpCurve,
                         IwBSplineCurve cpNextCurve,
                         out IwBSplineCurve rpJoinedNurb)
        {
            // Initialize output pointer
            rpJoinedNurb = null;


            IwAssert.Fails();

            IwBSplineCurve pcNurb1;
            IwBSplineCurve pcNurb2;

            pcNurb1 = new IwBSplineCurve(cpCurve);
            pcNurb2 = new IwBSplineCurve(cpNextCurve);

            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();

            curves.Add(pcNurb1);
            curves.Add(pcNurb2);
            IwExtent3d box1 = new IwExtent3d();
            cpCurve.CalculateBoundingBox(cpCurve.NaturalInterval, ref box1);

            double size1 = (box1.DiagonalVector.Length());

            double dTol = 1.0e-6 * (1.0 + size1);

            IwTArray<IwCompositeCurve> crCompCurves = new IwTArray<IwCompositeCurve>();


            IwCompositeCurve.BuildCompositesFromCurves(
                        curves,
                        true,
                        dTol * 100,
                        dTol * 100,
                        0.0,
                        0.0,
                        0.0,
                        0.0,
                        crCompCurves);

            if (crCompCurves.Size > 1)
            {
                return;
            }

            IwBSplineCurve pCompNURB;

            crCompCurves[0].MakeCompositeNurb(out pCompNURB);

            if (pCompNURB == null)
                return;

            rpJoinedNurb = pCompNURB;
        } // end CreateByJoining


        /// <summary>
        /// Generates a new curve whose  control points are a weighted average of the control
        /// points of the two other curves.
        /// </summary>
        /// <param name="crOther">The curve to blend with this curve.</param>
        /// <param name="dWeight">The ratio of the two curves to blend. For example, 0.75 indicates 75% 
        /// of the curve will come from this curve and 25% from the other curve.
        /// </param>
        /// <param name="rpNewCurve">The newly created blended curve.</param>
        public void CreateByWeightedAverage(
                         IwBSplineCurve crOther,
                         double dWeight,
                         out IwBSplineCurve rpNewCurve)
        {
            rpNewCurve = null;

            double fact1 = dWeight;
            double fact2 = 1.0 - dWeight;

            IwControlPointFormType eCPType = IwControlPointFormType.NonRational;

            // DEEP COPY OF BSPLINE
            IwBSplineCurve globalResult1 = new IwBSplineCurve(this);
            IwBSplineCurve globalResult2 = new IwBSplineCurve(crOther);// DEEP COPY OF BSPLINE


            // SYNC KNOTS
            SyncronizeKnotsOfCurves(
                               new IwTArray<IwBSplineCurve>(4) { globalResult1, globalResult2 },
                               1.0e-10,
                               0.0);

            // The control point form is rational when either curve is; a first curve without
            // weights then gets unit weights so the blended weights can be stored.
            if (globalResult1.IsRational || globalResult2.IsRational)
            {
                eCPType = IwControlPointFormType.EuclidianRational;
                if (globalResult1.NurbsCurve.Weights == null)
                {
                    double[] unitWeights = new double[globalResult1.NumberControlPoints];
                    Array.Fill(unitWeights, 1.0);
                    globalResult1.NurbsCurve.Weights = unitWeights;
                }
            }


            for (int lC = 0; lC < globalResult1.NumberControlPoints; lC++)
            {
                double dWeight1;
                double dWeight2;
                IwVector3d uCP1 = new IwVector3d();
                IwVector3d uCP2 = new IwVector3d();

                globalResult1.GetControlPoint(eCPType, lC, ref uCP1, out dWeight1);
                globalResult2.GetControlPoint(eCPType, lC, ref uCP2, out dWeight2);

                // Example: dWeight 0.75 gives 0.75 of this curve's point and weight plus 0.25 of
                // the other's.
                double dNewWeight = (dWeight1 * fact1) + (dWeight2 * fact2);
                IwVector3d uNewPnt = (uCP1 * fact1) + (uCP2 * fact2);

                globalResult1.SetControlPoint(eCPType, lC, uNewPnt, dNewWeight);
            }

            rpNewCurve = globalResult1;
        }


        /// <summary>
        /// Creates a new curve whose control points are based on the scaling, translating and rotating of the 
        /// control points of an existing curve.
        /// </summary>
        /// <param name="crStartPointVec">The translation vector applied to the first point of the curve.</param>
        /// <param name="crEndPointVec">The translation vector applied to the last point of the curve.</param>
        /// <param name="crRotAxisPoint">The rotation axis origin.</param>
        /// <param name="crRotAxis">The rotation axis direction.</param>
        /// <param name="dRotationDeg">The amount of rotation in degrees about the axis provided.</param>
        /// <param name="bUniformScaling">Whether to scale the curve uniformly in the X, Y, and Z directions.</param>
        /// <param name="rpNewBSplineCurve">The newly created curve.</param>
        public void CreateByScaleTransRot(
                         IwVector3d crStartPointVec,
                         IwVector3d crEndPointVec,
                         IwVector3d crRotAxisPoint,
                         IwVector3d crRotAxis,
                         double dRotationDeg,
                         bool bUniformScaling,
                         out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            IwVector3d uCurveStart = new IwVector3d();
            IwVector3d uCurveEnd = new IwVector3d();
            IwVector3d uCurveVec;

            // Calculate the current start, end and vector of this curve
            IwExtent1d crNaturalRange = NaturalInterval;

            EvaluatePoint(crNaturalRange.Min, out uCurveStart);
            EvaluatePoint(crNaturalRange.Max, out uCurveEnd);

            uCurveVec = uCurveEnd - uCurveStart;

            // A closed curve has equal ends, so the midpoint is used to get a direction. If the
            // midpoint also coincides, the curve is treated as a single point.
            if (uCurveVec.LengthSquared() < (1.0e-12 * 1.0e-12))
            {
                EvaluatePoint(crNaturalRange.Evaluate(0.5), out uCurveEnd);
                uCurveVec = uCurveEnd - uCurveStart;

                if (uCurveVec.LengthSquared() < (1.0e-12 * 1.0e-12))
                {
                    int Numcp = this.NumberControlPoints;

                    CreatePointCurve(uCurveStart, Numcp, out rpNewBSplineCurve);

                    return;
                }
            }

            IwBSplineCurve globalResult = new IwBSplineCurve(this);

            IwVector3d startPtOffset = crStartPointVec;
            IwVector3d endPtOffset = crEndPointVec;

            IwVector3d movedStart = uCurveStart + startPtOffset;
            IwVector3d movedEnd = uCurveEnd + endPtOffset;
            double xAVG = 1.0e-6 * ((1.0 + movedStart.MaxDimension + uCurveEnd.MaxDimension));

            // When the moved ends nearly coincide, every control point is collapsed onto the moved
            // start.
            if (movedStart.DistanceBetween(movedEnd) < xAVG) // tolerance
            {
                IwControlPointFormType eCPType = IwControlPointFormType.EuclidianRational;

                if (globalResult.IsRational == false)
                    eCPType = IwControlPointFormType.NonRational;

                // Move all points to the new start, when the new ends are close together
                for (int lControlCount = 0; lControlCount < globalResult.NumberControlPoints; lControlCount++)
                {
                    IwVector3d uControlPt = new IwVector3d();
                    double dPtWeights;
                    globalResult.GetControlPoint(eCPType, lControlCount, ref uControlPt, out dPtWeights);
                    {
                        uControlPt = movedStart;
                    }
                    globalResult.SetControlPoint(eCPType, lControlCount, uControlPt, dPtWeights);
                }
                rpNewBSplineCurve = globalResult;

                return;
            }

            if (bUniformScaling)
            {
                double dOldDist = uCurveVec.Length();
                double dNewDist = movedStart.DistanceBetween(movedEnd); // tolerance

                // scale uniformly, then move the curve start back to the moved start point
                if (dOldDist > 0.0)
                {
                    // Example: an old chord of 2 and a new chord of 4 give a scale of 2. The
                    // scaled curve is then translated so its start lands on movedStart.
                    double dScale = dNewDist / dOldDist;
                    IwVector3d uScale = new IwVector3d(dScale, dScale, dScale);

                    IwAxis2Placement apxUnit = new IwAxis2Placement(false);
                    globalResult.Transform(apxUnit, uScale);

                    globalResult.EvaluatePoint(crNaturalRange.Min, out uCurveStart);

                    IwVector3d scalingDifferenceOffset = movedStart - uCurveStart;

                    IwAxis2Placement apxOffset = new IwAxis2Placement(false);
                    apxOffset.Translate(scalingDifferenceOffset);
                    globalResult.Transform(apxOffset, null);
                    globalResult.EvaluatePoint(crNaturalRange.Min, out uCurveStart);

                    // CHECK 
                    globalResult.EvaluatePoint(crNaturalRange.Min, out uCurveStart);
                    globalResult.EvaluatePoint(crNaturalRange.Max, out uCurveEnd);
                    double tolr = 1.0e-6 * (1.0 + uCurveEnd.MaxDimension);
                    double dCheckTrg = (tolr) / 100.0; // tolerance
                    if (uCurveStart.DistanceBetweenSquared(uCurveEnd) < dCheckTrg) // tolerance
                    {
                        globalResult.EvaluatePoint(crNaturalRange.Evaluate(0.5), out uCurveEnd);
                    }

                    // NEED TO UPDATE VECTORS AGAIN!!
                    startPtOffset = movedStart - uCurveStart;
                    endPtOffset = movedEnd - uCurveEnd;
                    uCurveVec = uCurveEnd - uCurveStart;
                }
            }


            IwVector3d uRotationAxis = crRotAxis;
            {
                // UNIT AXES
                if (uRotationAxis.LengthSquared() > (1.0e-12 * 1.0e-12))
                    uRotationAxis.Unitize();

                IwAxis2Placement apxRot = new IwAxis2Placement(false);
                {
                    if (Math.Abs(dRotationDeg) > 1.0e-12)
                    {
                        if (uRotationAxis.LengthSquared() > (1.0e-12 * 1.0e-12))
                        {
                            apxRot.RotateAboutAxisAtPointDegrees(dRotationDeg, crRotAxisPoint, uRotationAxis);
                        }
                    }
                }

                IwControlPointFormType eCPType = IwControlPointFormType.EuclidianRational;

                if (globalResult.IsRational == false)
                    eCPType = IwControlPointFormType.NonRational;

                // Offset to move/scale the control point from the start point back 
                // onto the line from initial curve start to initial curve end.


                for (int lControlCount = 0; lControlCount < globalResult.NumberControlPoints; lControlCount++)
                {
                    IwVector3d uControlPt = new IwVector3d();
                    double dPtWeights;
                    globalResult.GetControlPoint(eCPType, lControlCount, ref uControlPt, out dPtWeights);
                    {
                        // Now we want to shift this point to distance
                        double dDist;
                        // dDist is used as the fraction along uCurveVec. A point at the start gets
                        // startPtOffset, a point at the end gets endPtOffset, and points between
                        // get a linear mix.
                        IwGeometryUtilities.LineClosestPoint(uCurveStart, uCurveVec, uControlPt, out dDist);

                        IwVector3d uOffsetOnCurveVec = startPtOffset + (dDist * (endPtOffset - startPtOffset));

                        uControlPt = uControlPt + uOffsetOnCurveVec;

                        // APPLY ROTATION
                        if (Math.Abs(dRotationDeg) > 1.0e-12)
                        {
                            if (uRotationAxis.LengthSquared() > (1.0e-12 * 1.0e-12))
                            {
                                uControlPt = apxRot.TransformPoint(uControlPt);
                            }
                        }
                    }
                    globalResult.SetControlPoint(eCPType, lControlCount, uControlPt, dPtWeights);
                }
            }

            rpNewBSplineCurve = globalResult;
            return;
        }


        /// <summary>
        /// Creates a new splitted closed <see cref="IwCurve"/> with a given split parameter and joins the curve from its new ends.
        /// </summary>
        /// <param name="dSplitParam">Split parameter in the natural parameter range of the curve.</param>
        /// <param name="rpNewCurve">A new splitted and joined curve.</param>
        public void CreateBySplitAndJoinClosed(double dSplitParam, out IwCurve rpNewCurve)
        {
            rpNewCurve = null;

            double dTol = 1.0e-6 * NaturalInterval.Length;
            IwBSplineCurve pNewCurve4;

            // A split at either end of the range leaves the curve as it is, so a copy is returned.
            if (NaturalInterval.IsValueOnBoundary(dSplitParam, dTol))
            {
                IwBSplineCurve copiedCurve = new IwBSplineCurve(this);
                rpNewCurve = copiedCurve;
                return;
            }
            IwBSplineCurve pNewCurve3 = new IwBSplineCurve(this);

            pNewCurve3.CreateBySplitCurve(dSplitParam, out IwCurve pNewCurve1);
            IwTArray<IwBSplineCurve> curves = new IwTArray<IwBSplineCurve>(4);

            IwBSplineCurve pNewCurve2 = (IwBSplineCurve)pNewCurve1;
            IwAssert.NotNull(pNewCurve2);
            curves.Add(pNewCurve2);

            // The order of the two pieces in this list decides which piece starts the joined
            // curve.
            curves.Add(pNewCurve3);

            CreateByJoining(curves, null, out pNewCurve4);

            IwAssert.NotNull(pNewCurve4);
            rpNewCurve = pNewCurve4;

            return;
        }

        /// <summary>
        /// Creates a <see cref="IwBSplineCurve"/> form input arguments.
        /// </summary>
        /// <param name="lDimension">The dimension of the result curve. 2 means it is planar. 3 means non planar.</param>
        /// <param name="lDegree">The degree of the result curve.</param>
        /// <param name="crControlPointsList">The control points of the curve.</param>
        /// <param name="eBSplineCurveForm">A BSplineCurve form that represents the intended use of the BSplineCurve.</param>
        /// <param name="crKnotMultiplicities">The multiplicities of the knot values.</param>
        /// <param name="crKnots">The distinct knot values.</param>
        /// <param name="eKnotType">Whether the knots are uniform, quasi-uniform, piecewise Bezier, or natural.</param>
        /// <param name="cpOptWeights">An array of optional weights.</param>
        /// <param name="cpOptTrimInterval">Optional value of curve's trim domain.</param>
        /// <param name="rpNewBSplineCurve">The newly created curve.</param>
        public static void CreateCanonical(
                         int lDimension,
                         int lDegree,
                         IwTArray<IwVector3d> crControlPointsList,
                         IwBSplineCurveForm eBSplineCurveForm,
                         IwTArray<int> crKnotMultiplicities,
                         IwTArray<double> crKnots,
                         IwKnotType eKnotType,
                         IwTArray<double> cpOptWeights,
                         IwExtent1d? cpOptTrimInterval,
                         out IwBSplineCurve rpNewBSplineCurve)
        {

            // Thread static BSplineCurve creation controlCP_and Knots arrays for performance
            if (s_controlPointsAndKnots == null)
                s_controlPointsAndKnots = new IwTArray<double>(256);

            if (bco == null)
                bco = new IwTArray<double>(256);

            rpNewBSplineCurve = null;

            // The dimension must be 2 or 3, and the degree must be from 1 to 32.
            IwAssert.RangeCheck(2, lDimension, 3);

            IwAssert.RangeCheck(1, lDegree, 32);


            if (cpOptWeights != null)
            {
                if (cpOptWeights.Size > 0)
                {
                    // Non-empty weights must have exactly one entry per control point.
                    if (cpOptWeights.Size != crControlPointsList.Size)
                    {
                        IwAssert.Fails();
                    }
                }
            }

            IwTArray<double> controlCP_and_Knots = s_controlPointsAndKnots;

            int nknots = crKnots.Size;
            double[] knotv = crKnots.DataArray;
            int[] multp = crKnotMultiplicities.DataArray;
            double[] data = controlCP_and_Knots.DataArray;
            int carray_size = controlCP_and_Knots.DataSize;
            controlCP_and_Knots.SetSize(carray_size);
            int off = 0;

            // Unroll the multiplicities into full length knot list
            for (int j = 0; j < nknots; j++)
            {
                double value = knotv[j];
                int mult_j = multp[j];

                // Append this knot 'mult_j' times
                for (int k = 0; k < mult_j; k++)
                {
                    // Existing storage is filled first. After that, Add grows the array, and the
                    // data reference and size are read again because the storage may have been
                    // replaced.
                    if (off < carray_size)
                    {
                        data[off++] = value;
                    }
                    else
                    {
                        controlCP_and_Knots.Add(value);
                        off++;
                        data = controlCP_and_Knots.DataArray;
                        carray_size = controlCP_and_Knots.DataSize;
                        controlCP_and_Knots.SetSize(carray_size);
                    }
                }
            }
            controlCP_and_Knots.SetSize(off);// Reset logical size

            // Test any weights for magnitude
            if (cpOptWeights != null)
            {
                if (cpOptWeights.Size > 0)
                {
                    int num_weights = cpOptWeights.Size;
                    for (int j = 0; j < num_weights; j++)
                    {
                        double tmp = cpOptWeights[j];
                        // Every weight must lie between 0.01 and 10.0.
                        if (tmp > 10.0)
                        {
                            IwAssert.Fails();
                            //Warning: All weights must be less than 10.0.
                        }

                        if (tmp < 0.01)
                        {
                            IwAssert.Fails();
                            //Warning: All weights must be greater than 0.01.
                        }
                    }
                }
            }

            // Undo any trimmed endpoints
            double cmin;
            double cmax;
            if (cpOptTrimInterval != null) // has value
            {
                cmin = cpOptTrimInterval.Value.Min;
                cmax = cpOptTrimInterval.Value.Max;
            }
            else
            {
                // Without a trim interval, the domain runs from the knot at index degree to the
                // knot at index size - degree - 1. Example: degree 2 with 0,0,0,1,1,1 gives the
                // domain 0..1.
                cmin = controlCP_and_Knots[lDegree];
                cmax = controlCP_and_Knots[controlCP_and_Knots.Size - lDegree - 1];
            }

            // Create the new NurbsCurve
            IwVector3d[] pnts = crControlPointsList.CreateArrayCopy();
            double[] wgts = null;

            if (cpOptWeights != null)
            {
                if (cpOptWeights.Size > 0)
                {
                    wgts = cpOptWeights.CreateArrayCopy();
                }
            }
            double[] knts = controlCP_and_Knots.CreateArrayCopy();

            IwNurbsCurve result = new IwNurbsCurve(lDegree, knts, pnts, wgts);

            // Make sure trimming is not taking the result outside the bounds
            // of the underlying NurbsCurve
            IwExtent1d uExResult = result.NaturalInterval;
            // Trimming is applied only when a limit differs from a natural end. A nonzero status
            // leaves the result null.
            if (!uExResult.IsValueOnBoundary(cmin) || !uExResult.IsValueOnBoundary(cmax))
            {
                uExResult.SetMinMax(cmin, cmax);
                int retstat = (int)result.Clamp(uExResult);
                if (retstat != 0)
                {
                    rpNewBSplineCurve = null;
                    return;
                }
            }

            rpNewBSplineCurve = new IwBSplineCurve(lDimension, result);

            rpNewBSplineCurve.m_eKnotType = eKnotType;
            rpNewBSplineCurve.m_eBSplineCurveForm = eBSplineCurveForm;

            return;
        } // end IwBSplineCurve::CreateCanonical()


        /// <summary>
        /// Creates a NURBS curve from the knots and control points of this curve and sets it to the 'NurbsCurve' member
        /// </summary>
        public void MakeNewNurbsFromOld()
        {
            int lCpCount = NumberControlPoints;
            int lknotCount = NumberNaturalKnots;
            double[] rKnots = new double[lknotCount];
            double[] rWeights;

            IwVector3d[] ControlPoints = new IwVector3d[lCpCount];

            GetKnotsExpert(0, lknotCount - 1, rKnots);

            rWeights = null;
            if (IsRational)
            {
                rWeights = new double[lCpCount];
            }

            IwVector3d vec = new IwVector3d();

            for (int zi = 0; zi < lCpCount; zi++)
            {
                if (IsRational)
                {
                    // Rational curves are read in homogeneous form, together with their weights.
                    GetControlPoint(IwControlPointFormType.HomogeneousRational, zi, ref vec, out double weight);
                    ControlPoints[zi] = vec;
                    rWeights[zi] = weight;

                }
                else
                {
                    GetControlPoint(IwControlPointFormType.NonRational, zi, ref vec, out double weight);
                    ControlPoints[zi] = vec;
                }
            }

            IwNurbsCurve NewNurb = new IwNurbsCurve(Degree, rKnots, ControlPoints, rWeights);
            NurbsCurve = NewNurb;
        }

        public static void CreateCardinalSpline(
                             IwTArray<IwVector3d> rPoints,
                             IwTArray<double> rTensionParams,
                             bool bIsPeriodic,
                             out IwBSplineCurve rpNewBSP)
        {
            rpNewBSP = null;

            int numCtrlPts = rPoints.Size;
            IwAssert.IsTrue(numCtrlPts >= 3);

            IwAssert.IsTrue(rTensionParams.Size == numCtrlPts);

            // Appending the first point and its tension to the end closes the loop. This grows the
            // caller's arrays.
            if (bIsPeriodic)
            {
                rPoints.Add(rPoints[0]);
                rTensionParams.Add(rTensionParams[0]);
                numCtrlPts++;
            }

            IwTArray<double> obKnots = new IwTArray<double>(numCtrlPts);
            for (int lK = 0; lK < numCtrlPts; lK++)
            {
                obKnots.Add(1.0 * lK);
            }

            int dim = 3;
            int degree = 3;
            IwTArray<int> obMults = new IwTArray<int>(numCtrlPts);
            obMults.SetSize(numCtrlPts);

            // -- simple cardinal splines
            if (Math.Abs(rTensionParams[0] - 1.0) <= 1e-12)
            {
                for (int lV = 1; lV < numCtrlPts; lV++)
                {
                    if (Math.Abs(rTensionParams[lV] - 1.0) > 1e-12)
                    {
                        IwAssert.Fails();
                    }
                }

                obMults[0] = 2;
                for (int lV = 1; lV < numCtrlPts - 1; lV++)
                {
                    obMults[lV] = 1;
                }
                obMults[numCtrlPts - 1] = 2;
                degree = 1;

                CreateCanonical(
                                dim,
                                degree,
                                rPoints,
                                IwBSplineCurveForm.Unspecified,
                                obMults,
                                obKnots,
                                IwKnotType.UnspecifiedKnots,
                                null,
                                null,
                                out rpNewBSP);

                return;
            } // end simple case

            // general tensioned cardinal splines
            IwTArray<IwVector3d> obBPoints = new IwTArray<IwVector3d>(numCtrlPts);

            for (int lV = 1; lV < numCtrlPts; lV++)
            {
                IwVector3d uPVec0 = rPoints[lV - 1];
                IwVector3d uPVec1 = rPoints[lV];

                IwVector3d uPointPrior = new IwVector3d();
                if (lV == 1)
                {
                    if (bIsPeriodic)
                    {
                        // The last entry is the appended copy of the first point, so the point
                        // before it is at numCtrlPts - 2.
                        uPointPrior = rPoints[numCtrlPts - 2];
                    }
                    else
                    {
                        uPointPrior = uPVec0;
                    }
                }
                else
                {
                    uPointPrior = rPoints[lV - 2];
                }

                IwVector3d uPointAfter = new IwVector3d();
                if (lV == (numCtrlPts - 1))
                {
                    // At the closing span, the next point wraps around to rPoints[1].
                    if (bIsPeriodic)
                        uPointAfter = rPoints[1];
                    else
                        uPointAfter = uPVec1;
                }
                else
                {
                    uPointAfter = rPoints[lV + 1];
                }

                // The tangent scale is 0.5 * (1 - tension) times the knot span, and each span is
                // 1. Example: tension 0 gives 0.5 * (next - previous).
                double dTension0 = 0.5 * (1.0 - rTensionParams[lV - 1]);
                dTension0 = dTension0 * (obKnots[lV] - obKnots[lV - 1]);

                double dTension1 = 0.5 * (1.0 - rTensionParams[lV]) * (obKnots[lV] - obKnots[lV - 1]);

                IwVector3d uTan0 = dTension0 * (uPVec1 - uPointPrior);
                IwVector3d uTan1 = dTension1 * (uPointAfter - uPVec0);

                IwHermiteCurve aux = new IwHermiteCurve(uPVec0, uTan0, uPVec1, uTan1, 3);

                IwVector3d rP0 = new IwVector3d();
                IwVector3d rP1 = new IwVector3d();
                IwVector3d rP2 = new IwVector3d();
                IwVector3d rP3 = new IwVector3d();
                aux.GetBezierPoints(out rP0, out rP1, out rP2, out rP3);

                // Each span adds four Bezier points, but the start point is shared with the
                // previous span, so n points give 3(n-1)+1 control points. This matches end
                // multiplicities of 4 and interior multiplicities of 3.
                if (obBPoints.Size == 0) // first span add all control points
                {
                    obBPoints.Add(rP0);
                }
                obBPoints.Add(rP1);
                obBPoints.Add(rP2);
                obBPoints.Add(rP3);
            }// end lV loop

            obMults[0] = 4;
            for (int lV = 1; lV < (numCtrlPts - 1); lV++)
            {
                obMults[lV] = 3;
            }
            obMults[numCtrlPts - 1] = 4;

            CreateCanonical(
                            dim,
                            degree,
                            obBPoints,
                            IwBSplineCurveForm.Unspecified,
                            obMults,
                            obKnots,
                            IwKnotType.UnspecifiedKnots,
                            null,
                            null,
                            out rpNewBSP);

            return;
        }
        public static void Create2DArcWithCenterXReferenceRadiusAngle(IwVector3d origin, IwVector3d referenceXPoint, double radius, double angleToSpan, IwNurbCircleParam parameterization, out IwBSplineCurve result)
        {
            int degree = 2;
            IwBSplineCurve circleCurve;

            IwVector3d equatorVector = (referenceXPoint - origin);
            IwVector3d majorEquatorVector = (IwVector3d.UnitZ * equatorVector);


            IwVector3d xVec;
            IwVector3d yVec;
            IwVector3d zVec;
            equatorVector.MakeUnitOrthoVectors(majorEquatorVector, out xVec, out yVec, out zVec);

            IwAxis2Placement centerAxis = new IwAxis2Placement(origin, xVec, yVec);
            CreateCircleSegment(degree, centerAxis, radius, 0.0, angleToSpan, parameterization, out circleCurve);

            result = circleCurve;
        }
    }
}
