using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwBSplineCurve : IwCurve
    {
        /// <summary>
        /// An arc that is also a uniform rational B-spline . The circle is assumed to lie on the x-y plane. If the start angle is greater than the end angle, the curve is runs from the end angle to 360 degrees, from 0 degrees to the start angle.
        /// </summary>
        /// <param name="lDimensionOfResult">Dimension of resulting curve.(2 or 3 )</param>
        /// <param name="crReferenceFrame">Defines the x-axis and y-axis of the reference frame </param>
        /// <param name="dRadius">Radius of the circle.</param>
        /// <param name="dStartAngle">Starting angle of arc.</param>
        /// <param name="dEndAngle">Ending angle of arc.</param>
        /// <param name="eParameterization">Type of parameterization.</param>
        /// <param name="rpNewBSplineCurve"> Created curve arc</param>
        /// <param name="optArcNum">n is an optional argument which indicates the number of 90-degree arcs which compose the circle arc. The default is 4 (for a full 360-degree circle). Use this argument when you know what the resulting angle is, to help ensure that the nonuniform spacing of knots is optimal.</param>
        public static void CreateCircleSegment(int lDimensionOfResult,
            IwAxis2Placement crReferenceFrame,
            double dRadius,
            double dStartAngle, double dEndAngle,
            IwNurbCircleParam eParameterization,
            out IwBSplineCurve rpNewBSplineCurve,
            int? optArcNum = null)
        {
            rpNewBSplineCurve = null;

            IwAssert.IsTrue(dRadius > 0.0);
            IwAssert.RangeCheck(2, lDimensionOfResult, 3);

            IwAssert.RangeCheck(0.0, dStartAngle, 360.0);
            IwAssert.RangeCheck(0.0, dEndAngle, 360.0);

            IwNurbsCurve pNewNurbsCurve;

            IwNurbsCurve.CreateCircleSegment(crReferenceFrame, dRadius, dStartAngle,
                                             dEndAngle, eParameterization, out pNewNurbsCurve, optArcNum);

            rpNewBSplineCurve = new IwBSplineCurve(lDimensionOfResult, pNewNurbsCurve);

            IwExtent1d extent = new IwExtent1d(IwMath.DegreesToRadians(dStartAngle),
                                               IwMath.DegreesToRadians(dEndAngle));

            rpNewBSplineCurve.m_eBSplineCurveForm = IwBSplineCurveForm.CircularArc;
            return;
        }
        /// <summary>
        /// BSpline conic segment.
        /// </summary>
        /// <param name="dA">It represent x^2 coefficient of conic equation.</param>
        /// <param name="dB">It represent x*y coefficient of conic equation.</param>
        /// <param name="dC">It represent y^2 coefficient of conic equation.</param>
        /// <param name="dD">It represent x coefficient of conic equation.</param>
        /// <param name="dE">It represent y coefficient of conic equation.</param>
        /// <param name="dF">It represent a constant coefficient of conic equation.</param>
        /// <param name="rpNewBSplineCurve"></param>
        public static void CreateConicSegment(double dA, double dB, double dC,
                                       double dD, double dE, double dF,
                                       out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            IwAssert.IsTrue(Math.Abs(dA) + Math.Abs(dB) + Math.Abs(dC) > 1e-12);

            // declarations and initializations
            double A = dA;
            double C = dC;
            double D = dD;
            double E = dE;
            double F = dF;
            double dTheta = 0.0, cosTheta = 1.0, sinTheta = 0.0;

            // (if necessary) eliminate x*y term
            if (dB != 0.0)
            {
                // When the x^2 and y^2 coefficients are equal, Atan2 would still work, but a fixed
                // 45-degree rotation is used so the result does not depend on tiny differences
                // between dA and dC.
                if (Math.Abs(dA - dC) < 1e-12)
                    dTheta = IwMath.IW_PI / 4.0;
                else
                    dTheta = Math.Atan2(dB, dA - dC) / 2.0;

                cosTheta = Math.Cos(dTheta);
                sinTheta = Math.Sin(dTheta);

                // These are the standard coefficients after rotating the axes by dTheta; after
                // this step the x*y term is zero, so only A, C, D, E and the unchanged F describe
                // the conic.
                A = dA * cosTheta * cosTheta + dB * cosTheta * sinTheta + dC * sinTheta * sinTheta;
                C = dA * sinTheta * sinTheta + -dB * sinTheta * cosTheta + dC * cosTheta * cosTheta;
                D = dD * cosTheta + dE * sinTheta;
                E = -dD * sinTheta + dE * cosTheta;
            }

            // A non-zero value here means the rotated conic is not a degenerate pair of lines or a
            // point; a value near zero is rejected before any radius or vertex is computed.
            double dDiscrim = 4 * A * C * F - C * D * D - A * E * E;
            if (Math.Abs(dDiscrim) < 1e-12)
                IwAssert.Fails();

            double dKox, dKoy;

            // A product of A and C near zero means one squared term has vanished, so the conic is
            // treated as a parabola; the sign of A*C otherwise separates ellipse (positive) from
            // hyperbola (negative).
            if (Math.Abs(A * C) < 1e-12)
            {
                double nf;
                IwVector3d center, xAxis, normal;
                IwAxis2Placement frame;

                // ********* Degenerate Conic Cases *********
                if (Math.Abs(C) < 1e-12)
                {
                    // With C zero the equation reads A*x^2 + D*x + E*y + F = 0, so the vertex lies
                    // at x = -D/(2A); E must be non-zero here, since the discriminant check above
                    // rejects E equal to zero when C is zero.
                    dKox = -D / A / 2.0; // x coordinate for parabola vertex
                    dKoy = D * D / A / E / 4.0 - F / E; // y coordinate for parabola vertex
                    nf = -E / A / 4.0; // 4*p for parabola

                    // The parabola frame's x axis is turned a quarter turn so that it points along
                    // the opening direction; the sign of nf picks which way it opens.
                    if (nf > 0)
                        dTheta += IwMath.IW_PI / 2.0;
                    else
                        dTheta -= IwMath.IW_PI / 2.0;

                    cosTheta = Math.Cos(dTheta);
                    sinTheta = Math.Sin(dTheta);
                }
                else
                {
                    // With A zero the roles of x and y swap: the vertex is at y = -E/(2C) and the
                    // parabola opens along x, so only a half turn is needed when nf is negative.
                    dKox = E * E / C / D / 4.0 - F / D; // x coordinate for parabola vertex
                    dKoy = -E / C / 2.0; // y coordinate for parabola vertex
                    nf = -D / C / 4.0; // 4*p for parabola

                    if (nf < 0)
                    {
                        dTheta += IwMath.IW_PI;
                        cosTheta = Math.Cos(dTheta);
                        sinTheta = Math.Sin(dTheta);
                    }
                }
                center = new IwVector3d(dKox, dKoy, 0);
                xAxis = new IwVector3d(cosTheta, sinTheta, 0);
                normal = new IwVector3d(-sinTheta, cosTheta, 0);
                frame = new IwAxis2Placement(false);
                frame.SetCanonical(center, xAxis, normal);


                IwBSParabola parabola = null;
                // Only the magnitude of nf is passed because the opening direction is already
                // encoded in the frame's rotation.
                IwBSParabola.CreateCanonical(frame, Math.Abs(nf), out parabola);
                rpNewBSplineCurve = parabola;
                return;
            }

            // ********* Ellipse and Hyperbola *********
            else
            {
                double dIntRadius;
                double dDirRadius;
                IwVector3d center, xAxis, normal;
                IwAxis2Placement frame;
                if ((A * C) > 0)  // ellipse
                {
                    // For an ellipse this product must be negative for real points to exist;
                    // otherwise the equation has no real curve and the call fails.
                    if ((dDiscrim * (A + C)) > -1e-12)
                        IwAssert.Fails();

                    // ss is F moved to the right-hand side after completing both squares; for
                    // example A = C = 1, D = E = 0, F = -4 gives ss = 4 and both radii equal 2,
                    // which yields a circle below.
                    double ss = -F + D * D / A / 4 + E * E / C / 4;
                    dIntRadius = IwMath.Sqrt(ss / A);
                    dDirRadius = IwMath.Sqrt(ss / C);

                    center = new IwVector3d(-D / A / 2, -E / C / 2, 0);
                    xAxis = new IwVector3d(cosTheta, sinTheta, 0);
                    normal = new IwVector3d(-sinTheta, cosTheta, 0);
                    frame = new IwAxis2Placement(false);
                    frame.SetCanonical(center, xAxis, normal);

                    // Equal radii within tolerance produce a circle object instead of an ellipse,
                    // so callers may receive either subtype.
                    if (Math.Abs(dIntRadius - dDirRadius) < 1e-12)
                    {
                        IwBSCircle circle = null;
                        IwBSCircle.CreateCanonical(frame, dIntRadius, out circle);
                        rpNewBSplineCurve = circle;
                    }
                    else
                    {
                        IwBSEllipse ellipse = null;
                        IwBSEllipse.CreateCanonical(frame, dIntRadius, dDirRadius, out ellipse);
                        rpNewBSplineCurve = ellipse;
                    }
                    return;
                }
                else  // hyperbola
                {
                    double ss = -F + D * D / A / 4 + E * E / C / 4;

                    // The axis whose coefficient has the opposite sign to ss is the transverse
                    // one; when that is y rather than x, the radii are swapped and the frame is
                    // turned a quarter turn so the hyperbola always opens along the frame's x
                    // axis.
                    if (ss / C < 0.0)
                    {
                        dIntRadius = IwMath.Sqrt(Math.Abs(ss / A));
                        dDirRadius = IwMath.Sqrt(Math.Abs(ss / C));
                    }
                    else
                    {
                        dIntRadius = IwMath.Sqrt(Math.Abs(ss / C));
                        dDirRadius = IwMath.Sqrt(Math.Abs(ss / A));
                        dTheta += IwMath.IW_PI / 2.0;
                        cosTheta = Math.Cos(dTheta);
                        sinTheta = Math.Sin(dTheta);
                    }

                    center = new IwVector3d(-D / A / 2, -E / C / 2, 0);
                    xAxis = new IwVector3d(cosTheta, sinTheta, 0);
                    normal = new IwVector3d(-sinTheta, cosTheta, 0);
                    frame = new IwAxis2Placement(false);
                    frame.SetCanonical(center, xAxis, normal);

                    IwBSHyperbola hyperbola = null;
                    IwBSHyperbola.CreateCanonical(frame, dIntRadius, dDirRadius, out hyperbola);
                    rpNewBSplineCurve = hyperbola;
                }
            }
        }

        /// <summary>
        /// A closed periodic cubic through the points (a repeated closing point is dropped), with
        /// uniform knots; the curve is always cubic with uniform parameterization, whatever
        /// eParameterization and lDegree say. The control points solve the cyclic system
        /// (P[i-1] + 4 P[i] + P[i+1]) / 6 = Q[i] by Gauss-Seidel iteration (the system is
        /// diagonally dominant, so it converges); the curve starts at the first point.
        /// </summary>
        public static void CreateInterpolatingCurvePeriodic(IwCurveParameterizationType eParameterization,
            int lDimension, int lDegree, IwTArray<IwVector3d> crPointsToInterpolate, out IwBSplineCurve rpNewBSplineCurve)
        {
            int n = crPointsToInterpolate.Size;
            if (n > 1 && crPointsToInterpolate[0].DistanceBetween(crPointsToInterpolate[n - 1]) <= 1e-06)
                n--;
            IwVector3d[] p = new IwVector3d[n];
            for (int i = 0; i < n; i++)
                p[i] = crPointsToInterpolate[i];
            for (int iteration = 0; iteration < 200; iteration++)
            {
                for (int i = 0; i < n; i++)
                    p[i] = (crPointsToInterpolate[i] * 6.0 - p[(i + n - 1) % n] - p[(i + 1) % n]) * 0.25;
            }
            // The closed control polygon starts one point early, so the first span begins at the
            // first point to interpolate; the last point repeats the first to close it.
            IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
            for (int i = 0; i <= n; i++)
                controlPoints.Add(p[(i + n - 1) % n]);
            CreateControlPointCurve(lDimension, 3, controlPoints, null, true, out rpNewBSplineCurve);
        }

        public static void CreateControlPointCurve(int lDimension, int lDegree,
                IwTArray<IwVector3d> crControlPointsList,
                IwTArray<double> cpOptWeights,
                bool bClosedPeriodic,
                out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            // A closed periodic curve needs at least degree-many points; the degree is lowered
            // rather than failing when too few are given.
            if (bClosedPeriodic)
            {
                if (crControlPointsList.Size < lDegree)
                    lDegree = crControlPointsList.Size;

                IwVector3d referenceVector;
                referenceVector = crControlPointsList[0];

                // check if the first and last points to interpolate are equal 
                if (referenceVector.DistanceBetween(crControlPointsList.LastElement) > 1e-06)
                {
                    IwAssert.Message("Curve should be closed, but first and last points are different.");
                    crControlPointsList[0] = crControlPointsList.LastElement;
                }

                // Periodic Curve
                int lNumberKnots = crControlPointsList.Size + 2 * lDegree;

                IwTArray<int> multiplicities = new IwTArray<int>(lNumberKnots);
                IwTArray<double> knots = new IwTArray<double>(lNumberKnots);

                for (int i = 0; i < lNumberKnots; i++)
                {
                    knots.Add(i / (double)lNumberKnots);
                    multiplicities.Add(1);
                }

                IwTArray<IwVector3d> pControlPtsClosedPeriodic = new IwTArray<IwVector3d>();
                pControlPtsClosedPeriodic.Append(crControlPointsList);

                IwTArray<double> weights = new IwTArray<double>();
                IwTArray<double> pOptWeights = null;

                if (cpOptWeights != null)
                {
                    if (cpOptWeights.Size > 0)
                    {
                        weights.Append(cpOptWeights);
                        pOptWeights = weights;
                    }
                }
                // Wrapping the first degree-minus-one points (from index 1) onto the end makes the
                // curve join itself smoothly; weights are wrapped in the same order so they stay
                // paired with their points.
                for (int i = 1; i < lDegree; ++i)
                {
                    pControlPtsClosedPeriodic.Add(pControlPtsClosedPeriodic[i]);
                    if (pOptWeights != null)
                        weights.Add(weights[i]);
                }
                IwBSplineCurve curve;
                IwBSplineCurve.CreateCanonical(
                    lDimension,
                    lDegree,
                    pControlPtsClosedPeriodic,
                    IwBSplineCurveForm.Unspecified,
                    multiplicities,
                    knots,
                    IwKnotType.UnspecifiedKnots,
                    pOptWeights,
                    null, out curve);
                rpNewBSplineCurve = curve;

            }
            else
            {
                // Open Curve
                if (crControlPointsList.Size <= lDegree)
                    lDegree = crControlPointsList.Size - 1;

                // Clamped knots: degree+1 at each end and single interior knots evenly spaced; for
                // example 6 points, degree 3 give knots 0, 1/3, 2/3, 1 with multiplicities 4, 1,
                // 1, 4.
                int numSpans = crControlPointsList.Size - lDegree + 1;
                IwTArray<int> knotMultiplicities = new IwTArray<int>(numSpans);
                IwTArray<double> knotParameters = new IwTArray<double>(numSpans);


                knotMultiplicities.Add(lDegree + 1);
                knotParameters.Add(0.0);


                for (int i = 1; i < numSpans - 1; i++)
                {
                    knotParameters.Add(i / (numSpans - 1.0));
                    knotMultiplicities.Add(1);
                }

                knotMultiplicities.Add(lDegree + 1);
                knotParameters.Add(1.0);
                IwBSplineCurve curve;
                IwBSplineCurve.CreateCanonical(
                    lDimension,
                    lDegree,
                    crControlPointsList,
                    IwBSplineCurveForm.Unspecified,
                    knotMultiplicities,
                    knotParameters,
                    IwKnotType.UnspecifiedKnots,
                    cpOptWeights,
                    null, out curve);
                rpNewBSplineCurve = curve;
            }

            return;


        }
        /// <summary>
        /// Create degenerate BSpline curve.
        /// </summary>
        /// <param name="lDimensionOfResult">Dimension of resulting curve.(2 or 3 )</param>
        /// <param name="crPoint">Three dimensional point where curve should degenerate.</param>
        /// <param name="rpNewBSplineCurve">Created curve</param>
        public static void CreateDegenerateCurve(int lDimensionOfResult,
            IwVector3d crPoint,
            out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            IwAssert.RangeCheck(2, lDimensionOfResult, 3);

            IwBSplineCurve pNewICurve;
            // Two identical control points with a linear, doubled-end knot vector give a curve
            // that evaluates to crPoint at every parameter.
            IwTArray<IwVector3d> cpControlPoints = new IwTArray<IwVector3d>(2);
            cpControlPoints.Add(crPoint);
            cpControlPoints.Add(crPoint);
            IwTArray<double> pKnots = new IwTArray<double>(2, 2);
            pKnots[0] = 0.0; pKnots[1] = 1.0;
            IwTArray<int> pMultiplicities = new IwTArray<int>(2, 2);
            pMultiplicities[0] = 2; pMultiplicities[1] = 2;

            // The curve is always built in three dimensions, whatever lDimensionOfResult is.
            CreateCanonical(3, 1, cpControlPoints, IwBSplineCurveForm.Unspecified,
                pMultiplicities, pKnots, IwKnotType.UnspecifiedKnots, null, null, out pNewICurve);

            rpNewBSplineCurve = pNewICurve;
        }
        /// <summary>
        /// NURBS approximation of an ellipse or arc. The ellipse is assumed to lie on the x-y plane. If the start angle is greater than the end angle, the curve runs from the end angle to 360 degrees, from 0 degrees to the start angle.
        /// </summary>
        /// <param name="lDimensionOfResult">Dimension of resulting curve.(2 or 3 )</param>
        /// <param name="crReferenceFrame">Defines the x-axis and y-axis of the reference frame.</param>
        /// <param name="dRadiusAtXAxis">A nonnegative floating-point number specifying the radius for the x axis.</param>
        /// <param name="dRadiusAtYAxis">A nonnegative floatingpoint number specifying the radius for the y axis.</param>
        /// <param name="dStartAngle">Starting angle of arc.</param>
        /// <param name="dEndAngle">Ending angle of arc.</param>
        /// <param name="eParameterization">Type of parameterization.</param>
        /// <param name="rpNewBSplineCurve">Created curve</param>
        public static void CreateEllipseSegment(int lDimensionOfResult,
            IwAxis2Placement crReferenceFrame,
            double dRadiusAtXAxis, double dRadiusAtYAxis,
            double dStartAngle, double dEndAngle,
            IwNurbCircleParam eParameterization,
            out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            IwAssert.RangeCheck(2, lDimensionOfResult, 3);
            IwAssert.RangeCheck(0.0, dStartAngle, 360.0);
            IwAssert.RangeCheck(0.0, dEndAngle, 360.0);
            IwAssert.GreaterThanZero(dRadiusAtXAxis);
            IwAssert.GreaterThanZero(dRadiusAtYAxis);

            IwNurbsCurve pNewNurbsCurve;

            IwNurbsCurve.CreateEllipseSegment(crReferenceFrame, dRadiusAtXAxis, dRadiusAtYAxis, dStartAngle, dEndAngle,
                            eParameterization, out pNewNurbsCurve);

            rpNewBSplineCurve = new IwBSplineCurve(lDimensionOfResult, pNewNurbsCurve);

            rpNewBSplineCurve.m_eBSplineCurveForm = IwBSplineCurveForm.EllipticArc;
            return;
        }
        /// <summary>
        /// Extend a copy of the bspline curve so that it evaluates at the given parameter. 
        /// </summary>
        /// <param name="dParameter">the desired parameter for the extended copy of the curve.</param>
        /// <param name="eExtensionContinuity">the desired continuity of the unmodified portion of the extended </param>
        /// <param name="rpExtended">copy of the curve.</param>
        /// <param name="bPreciseExtension">Flag to indicate whether a precise Extension must be made(bPreciseExtension=true)/or(bPreciseExtension=false) inside the loop parameter range.(used for loop-ended curves only).</param>
        public override void CreateExtendedCurve(double dParameter,
          IwContinuityType eExtensionContinuity,
          out IwBSplineCurve rpExtended,
          bool bPreciseExtension)
        {
            rpExtended = null;
            IwExtent1d range = NaturalInterval;
            // For a loop-ended curve an out-of-range target is pushed a further full period beyond
            // the interval before extending.
            if (!bPreciseExtension)  //for a loop ended curve
            {
                if (dParameter < range.Min)
                    dParameter -= (range.Max - range.Min);
                else if (dParameter > range.Max)
                    dParameter += (range.Max - range.Min);
            }

            IwNurbsCurve pNewNurbsCurve;

            NurbsCurve.CreateExtendedCurve(dParameter, eExtensionContinuity, out pNewNurbsCurve, bPreciseExtension);

            rpExtended = new IwBSplineCurve(Dimension, pNewNurbsCurve);
        }
        /// <summary>
        /// Create fair blend curve.
        /// </summary>
        /// <param name="dScale">Unitless scale factor applied to the tangents to control curve length.</param>
        /// <param name="crStartPoint">Start point.</param>
        /// <param name="crEndPoint">End point. </param>
        /// <param name="crStartTangent">Start tangent</param>
        /// <param name="crEndTangent">End tangent</param>
        /// <param name="pOptHigherOrderDerivs">Optional high order derivatives.</param>
        /// <param name="bPreventInflection">Flag to Prevent inflection.</param>
        /// <param name="rpBlendCurve">Created fair blend curve.</param>
        public static void CreateFairBlendCurve(double dScale,IwVector3d crStartPoint, IwVector3d crEndPoint,
                 IwVector3d crStartTangent, IwVector3d crEndTangent,
                 IwTArray<IwVector3d> pOptHigherOrderDerivs, bool bPreventInflection,
                 out IwBSplineCurve rpBlendCurve)
        {
            IwTArray<IwVector3d> derivs0 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> derivs1 = new IwTArray<IwVector3d>();
            derivs0.Add(crStartPoint);
            derivs0.Add(crEndPoint);
            derivs1.Add(crStartTangent);
            derivs1.Add(crEndTangent);

            // This may adjust the derivative lists, including the optional higher-order ones,
            // before scaling, so scaling must follow it.
            FairBlendCurveDerivatives(derivs0, derivs1, pOptHigherOrderDerivs, bPreventInflection);

            // Derivatives of order k scale by dScale to the power k: tangents once, curvatures
            // squared, third derivatives cubed.
            derivs1[0] = dScale * derivs1[0];
            derivs1[1] = dScale * derivs1[1];
            // The count passed on is the degree of the blend: 3 for tangents only, 5 with second
            // derivatives, 7 with third derivatives; any other optional size fails.
            int iNumParams = 3;
            if (pOptHigherOrderDerivs != null)
            {
                if (pOptHigherOrderDerivs.Size == 2)
                {
                    pOptHigherOrderDerivs[0] = dScale * dScale * pOptHigherOrderDerivs[0];
                    pOptHigherOrderDerivs[1] = dScale * dScale * pOptHigherOrderDerivs[1];
                    iNumParams = 5;
                }
                else if (pOptHigherOrderDerivs.Size == 4)
                {
                    pOptHigherOrderDerivs[0] = dScale * dScale * pOptHigherOrderDerivs[0];
                    pOptHigherOrderDerivs[1] = dScale * dScale * pOptHigherOrderDerivs[1];
                    pOptHigherOrderDerivs[2] = dScale * dScale * dScale * pOptHigherOrderDerivs[2];
                    pOptHigherOrderDerivs[3] = dScale * dScale * dScale * pOptHigherOrderDerivs[3];
                    iNumParams = 7;
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            // Points and tangents go through the interpolating routine with degree as the third
            // argument and the tangent magnitudes ignored.
            CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, iNumParams, derivs0, derivs1, pOptHigherOrderDerivs, true, out rpBlendCurve);
        }
        /// <summary>
        /// Create interpolating curve.
        /// </summary>
        /// <param name="eParameterization">Type of parameterization.</param>
        /// <param name="lDimensionOfResult">Dimension of resulting curve.(2 or 3)</param>
        /// <param name="lDegree">Degree of the desired curve. </param>
        /// <param name="crPointsToInterpolate">Points to interpolate.</param>
        /// <param name="crVectorsToInterpolate"> Optional Vectors to interpolate.</param>
        /// <param name="cpMoreVectorsToInterpolate">Optional TArray of curvature vectors at end points.(if used, size should be 2).To use this parameter, pVectorsToInterpolate must also be used.</param>
        /// <param name="bIgnoreVectorMagnitude">Ignore vector magnitude.</param>
        /// <param name="rpNewBSplineCurve">Created interpolating curve.(Nurbs curve)</param>
        public static void CreateInterpolatingCurve(IwCurveParameterizationType eParameterization, 
        int lDimensionOfResult, int lDegree, IwTArray<IwVector3d>crPointsToInterpolate,
        IwTArray<IwVector3d> crVectorsToInterpolate,
        IwTArray<IwVector3d> cpMoreVectorsToInterpolate,
        bool bIgnoreVectorMagnitude,
        out IwBSplineCurve rpNewBSplineCurve)
        {
            CreateInterpolatingCurve(eParameterization, lDimensionOfResult, lDegree, crPointsToInterpolate, null, crVectorsToInterpolate, cpMoreVectorsToInterpolate, bIgnoreVectorMagnitude, out rpNewBSplineCurve);
        }
        /// <summary>
        /// Create interpolating curve.
        /// </summary>
        /// <param name="eParameterization"> Type of parameterization.</param>
        /// <param name="lDimensionOfResult"> Dimension of resulting curve.(2 or 3)</param>
        /// <param name="lDegree">Degree of the desired curve. </param>
        /// <param name="crPointsToInterpolate">Points to interpolate.</param>
        /// <param name="parametersOfPoints"> Optional parameters of points to interpolate. </param>
        /// <param name="crVectorsToInterpolate"> Optional Vectors to interpolate.</param>
        /// <param name="cpMoreVectorsToInterpolate">Optional TArray of curvature vectors at end points.(if used, size should be 2).To use this parameter, pVectorsToInterpolate must also be used.</param>
        /// <param name="bIgnoreVectorMagnitude">Ignore vector magnitude.</param>
        /// <param name="rpNewBSplineCurve">Created interpolating curve.(Nurbs curve)</param>
        public static void CreateInterpolatingCurve(IwCurveParameterizationType eParameterization, 
            int lDimensionOfResult, int lDegree, IwTArray<IwVector3d> crPointsToInterpolate,
            IwTArray<double> parametersOfPoints,
            IwTArray<IwVector3d> crVectorsToInterpolate, 
            IwTArray<IwVector3d> cpMoreVectorsToInterpolate,
            bool bIgnoreVectorMagnitude, out IwBSplineCurve rpNewBSplineCurve)
        {
            rpNewBSplineCurve = null;

            IwTArray<double> pu;
            int iNumConstraints;

            // a cubic hermite approximation is just fine for some cases.
            if (crPointsToInterpolate.Size == 2)
            {
                if (crVectorsToInterpolate == null || crVectorsToInterpolate.Size == 0)
                {
                    IwCurve pCurve;
                    IwCurve.CreateLineSegment(lDimensionOfResult, false,
                        crPointsToInterpolate[0], crPointsToInterpolate[1], out pCurve);
                    rpNewBSplineCurve = pCurve as IwBSplineCurve;
                    if (lDegree > 1)
                        rpNewBSplineCurve.DegreeElevate(lDegree);
                    return;
                }
            }
            if (crPointsToInterpolate.Size == 2)
            {
                if (crVectorsToInterpolate.Size == 2)
                {
                    IwTArray<IwVector3d> cpControlPoints = new IwTArray<IwVector3d>();
                    IwTArray<IwVector3d> tanDirs = new IwTArray<IwVector3d>();
                    IwTArray<IwVector3d> pd3otherTanDir = new IwTArray<IwVector3d>();
                    cpControlPoints.Append(crPointsToInterpolate);
                    tanDirs.Append(crVectorsToInterpolate);
                    if (cpMoreVectorsToInterpolate != null)
                    {
                        // Extra vectors are used only in start/end pairs; an odd count is dropped
                        // silently.
                        if (cpMoreVectorsToInterpolate.Size % 2 == 0)
                            pd3otherTanDir.Append(cpMoreVectorsToInterpolate);
                    }
                    // N is the number of derivative orders per end: position, tangent, then one
                    // more per extra pair.
                    int N = 2;
                    if (pd3otherTanDir != null)
                        N = N + pd3otherTanDir.Size / 2;
                    IwVector3d[] pArrayStartPoints = new IwVector3d[N];
                    IwVector3d[] pArrayEndPoints = new IwVector3d[N];

                    pArrayStartPoints[0] = cpControlPoints[0];
                    pArrayEndPoints[0] = cpControlPoints[1];
                    pArrayStartPoints[1] = tanDirs[0];
                    pArrayEndPoints[1] = tanDirs[1];

                    if (pd3otherTanDir.Size > 0)
                    {
                        int pnts = pd3otherTanDir.Size;
                        int cnt = 2;
                        for (int i = 0; i < pnts; i += 2)
                        {
                            pArrayStartPoints[cnt] = pd3otherTanDir[i];
                            pArrayEndPoints[cnt] = pd3otherTanDir[i + 1];
                            cnt++;
                        }
                    }
                    IwBSplineCurve pNewNurbsCurve = null;
                    if (CreateInterpolateHermiteCurve(pArrayStartPoints, pArrayEndPoints, out pNewNurbsCurve) != IwStatus.Success)
                    {
                        IwAssert.Fails();
                        return;
                    }
                    if (pNewNurbsCurve == null)
                    {
                        IwAssert.Fails();
                        return;
                    }
                    rpNewBSplineCurve = pNewNurbsCurve;
                    return;
                }
            }
            // Without given parameters, values are computed from the points and then the last one
            // is forced to exactly 1.0 to absorb rounding.
            pu = parametersOfPoints;
            if (parametersOfPoints == null)
            {
                pu = new IwTArray<double>();
                // Uniform spacing divides [0, 1] into equal steps; for example 5 points give 0,
                // 0.25, 0.5, 0.75, 1.
                double dInc = 1.0 / (crPointsToInterpolate.Size - 1);
                IwExtent1d aorRange = new IwExtent1d(0.0, 1.0);
                int i;
                double dValue;

                // uniform
                if (eParameterization == IwCurveParameterizationType.Uniform)
                {
                    for (i = 0; i < crPointsToInterpolate.Size; i++)
                    {
                        dValue = i * dInc;
                        pu.Add(dValue);
                    }
                }
                double dLength;

                // chord length
                if (eParameterization == IwCurveParameterizationType.ChordLength)
                {
                    pu.Add(0.0);
                    dLength = 0.0;

                    for (i = 1; i < crPointsToInterpolate.Size; i++)
                        dLength = dLength + crPointsToInterpolate[i - 1].DistanceBetween(crPointsToInterpolate[i]);

                    double dScale;
                    for (i = 1; i < crPointsToInterpolate.Size; i++)
                    {
                        // Chord length spacing uses each segment's share of the total polyline
                        // length; coincident consecutive points give repeated parameters, and
                        // all-equal points divide by zero.
                        dScale = crPointsToInterpolate[i - 1].DistanceBetween(crPointsToInterpolate[i]) / dLength;
                        pu.Add(pu.LastElement + dScale);
                    }
                }

                // square root of chord length
                if (eParameterization == IwCurveParameterizationType.Centripetal)
                {
                    pu.Add(0.0);
                    double dckSum = 0.0;
                    for (i = 1; i < crPointsToInterpolate.Size; i++)
                        dckSum = dckSum + Math.Sqrt(crPointsToInterpolate[i - 1].DistanceBetween(crPointsToInterpolate[i]));

                    double dSqrScale;
                    for (i = 1; i < crPointsToInterpolate.Size; i++)
                    {
                        // Centripetal spacing uses square roots of segment lengths, which spreads
                        // parameters more evenly around sharp turns.
                        dSqrScale = Math.Sqrt(crPointsToInterpolate[i - 1].DistanceBetween(crPointsToInterpolate[i])) / dckSum;
                        pu.Add(pu.LastElement + dSqrScale);
                    }
                }
                if (pu.Size > 0)
                    pu.RemoveLast();
                pu.Add(1.0);
            }
            iNumConstraints = 0;
            if (crVectorsToInterpolate != null)
                iNumConstraints = crVectorsToInterpolate.Size;
            if (cpMoreVectorsToInterpolate != null)
                iNumConstraints = iNumConstraints + cpMoreVectorsToInterpolate.Size;

            // The constraint count sizes the solver: three extra, two per point, plus one per
            // tangent or curvature vector.
            int thisNumConstraints = 3 + (2 * crPointsToInterpolate.Size) + iNumConstraints;

            using (var variationalCurve = new Construction.IwVariationalCurve(thisNumConstraints, new IwExtent1d(pu[0], pu.LastElement), false))
            {
                variationalCurve.CalculateKMatrix();
                for (int i = 0; i < crPointsToInterpolate.Size; i++)
                    variationalCurve.AddPointConstraint(pu[i], crPointsToInterpolate[i], 1.0);
                if (crVectorsToInterpolate != null)
                {
                    // Vectors matching the point count are applied at every point; otherwise index
                    // 0 goes at the start and index 1 at the end, and any later index also lands
                    // at the start.
                    if (crVectorsToInterpolate.Size == pu.Size)
                    {
                        for (int i = 0; i < crVectorsToInterpolate.Size; i++)
                            variationalCurve.AddTangentConstraint(pu[i], crVectorsToInterpolate[i], 1.0);
                    }
                    else
                    {

                        for (int i = 0; i < crVectorsToInterpolate.Size; i++)
                        {

                            double nParamFirst = i * 1.0;
                            if (pu != null)
                            {
                                if (pu.Size > 0)
                                {
                                    nParamFirst = pu[0];
                                    if (i == 1) nParamFirst = pu.LastElement;
                                }
                            }
                            variationalCurve.AddTangentConstraint(nParamFirst, crVectorsToInterpolate[i], 1.0);
                        }
                    }
                }
                if (cpMoreVectorsToInterpolate != null)
                {
                    if (cpMoreVectorsToInterpolate.Size == pu.Size)
                    {
                        for (int i = 0; i < cpMoreVectorsToInterpolate.Size; i++)
                            variationalCurve.AddCurvatureConstraint(pu[i], cpMoreVectorsToInterpolate[i], 1.0);
                    }
                    else
                    {
                        for (int i = 0; i < cpMoreVectorsToInterpolate.Size; i++)
                        {
                            double nParam = i * 1.0;
                            if (pu != null)
                            {
                                if (pu.Size > 0)
                                {
                                    nParam = pu[0];
                                    if (i == 1) { nParam = pu.LastElement; }
                                }
                            }
                            variationalCurve.AddCurvatureConstraint(nParam, cpMoreVectorsToInterpolate[i], 1.0);
                        }
                    }
                }
                rpNewBSplineCurve = variationalCurve.CreateVariationalCurve();
            }
            // The end control points are reset to the exact first and last input points so the
            // curve ends precisely there despite the solver's tolerance.
            rpNewBSplineCurve.SetControlPoint(IwControlPointFormType.NonRational, 0, crPointsToInterpolate[0], 1.0);

            rpNewBSplineCurve.SetControlPoint(IwControlPointFormType.NonRational,
                rpNewBSplineCurve.NumberControlPoints - 1, crPointsToInterpolate.LastElement, 1.0);
        }
        /// <summary>
        /// Creates the Bezier curve on [0, 1] that has the given position and derivatives at its
        /// ends: with position and first derivative a cubic, with the second derivative too a
        /// quintic, with the third too a septic. Other counts give Error.
        /// </summary>
        private static IwStatus CreateInterpolateHermiteCurve(IwVector3d[] crStart, IwVector3d[] crEnd, out IwBSplineCurve rpNewCurve)
        {
            rpNewCurve = null;
            int lMethod = crStart.Length - 1;
            if (crEnd.Length != crStart.Length || lMethod < 1 || lMethod > 3)
                return IwStatus.Error;
            IwNurbsCurve pNurbsCurve;
            IwNurbsCurve.CreateFromEndConditions(lMethod, crStart, crEnd, out pNurbsCurve);
            rpNewCurve = new IwBSplineCurve(3, pNurbsCurve);
            return IwStatus.Success;
        }

        /// <summary>
        ///  Create G2 blending curve between the points, with the specified tangents at the end points as constraints.
        /// </summary>
        /// <param name="t0">Start parameter.</param>
        /// <param name="t1">End parameter.</param>
        /// <param name="pnt1">Starting point.</param>
        /// <param name="tan1">Derivative at the first end-point. (with respect to range of t0 to t1)</param>
        /// <param name="second1">Second derivative at the first end-point.</param>
        /// <param name="pnt2">Ending point.</param>
        /// <param name="tan2">Derivative at the second end-point (with respect to range of t0 to t1)</param>
        /// <param name="second2">Second derivative at the second end-point</param>
        /// <returns>the G2 curve. This curve has a non-uniform cubic bspline basis for parameter values between t0 and t1. Therefore the parameter of the result curve ranges from t0 to t1.</returns>
        public static IwBSplineCurve CreateG2BlendCurve(double t0, double t1,
                                               IwVector3d pnt1, IwVector3d tan1, IwVector3d second1,
                                               IwVector3d pnt2, IwVector3d tan2, IwVector3d second2)
        {
            //derivatives with respect to t0-t1 aren't unit derivs
            IwVector3d[] pts1 = new IwVector3d[3];
            IwVector3d[] pts2 = new IwVector3d[3];
            // The given derivatives are with respect to t in [t0, t1]; Hermite interpolation works
            // on a unit interval, so first derivatives scale by r and second derivatives by r
            // squared; for example r = 2 doubles tangents and quadruples second derivatives.
            double r = t1 - t0;
            pts1[0] = pnt1;
            pts1[1] = tan1 * r;
            pts1[2] = second1 * r * r;

            pts2[0] = pnt2;
            pts2[1] = tan2 * r;
            pts2[2] = second2 * r * r;

            IwBSplineCurve curve;
            // The returned status is not checked; the curve is reparameterized straight after.
            IwStatus status = CreateInterpolateHermiteCurve(pts1, pts2, out curve);

            // Reparameterizing afterwards maps the unit-interval curve back to [t0, t1], undoing
            // the scaling above.
            curve.EditParameterization(new IwExtent1d(t0, t1));
            return curve;
        }
    }
}
