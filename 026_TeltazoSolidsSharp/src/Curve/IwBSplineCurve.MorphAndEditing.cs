/*
 * Edits a B-spline curve in place by moving its control points, and swaps or rebuilds the NURBS
 * object that holds its knots, control points and weights. MorphContinuity works out translations
 * and rotations that make one end of the curve meet a target point, tangent or curvature
 * condition. It hands each of these to MorphWithTransform, which walks control points inward from
 * the chosen end and applies the change with an optional cosine falloff. Knot removal,
 * reparameterization, reversal and scaling call into the NurbsCurve object between PreEdit and
 * PostEdit notifications. SetCanonical, SetExpert, SetFromNurb and the pointer swap methods
 * replace that NURBS object. Reads and writes of control points pick the NonRational form when the
 * curve is not rational and EuclidianRational otherwise.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{

    /// Represents a B-Spline curve. 

    /// IwNurbsCurve involves rational and non-rational control points. 

    /// Any coordinate of an IwBSplineCurve control point can also have a value of infinity, representing a point on the Ideal Plane (a projective point).

    /// A B-Spline curve is a specialty form of the NURB Curve. 

    /// Use IwBSplineCurve to access the B-Spline member functions of IW_SPLINE.

    /// An IwNaturalNormalCurve is a special case of an IwBsplineCurve, and can be defined by filleting or blending two base curves. 

    public partial class IwBSplineCurve : IwCurve
    {

        /// Moves the control of the curve either at the beginning or at the end. 

        /// Curve vertices can be affected by this function to smoothly conform to a new START or FINISH point location. 

        /// The falloff of the effect is sinusoidal. 

        /// Note that the first tangent is not guaranteed to remain orthogonal to the first and second derivatives. 

        public void MorphContinuity(int lMorphType,
            IwOrientationType eOrient,
            int lNumberControlPoints,
             bool bFallOff, IwVector3d? pEndPoint, IwTArray<IwVector3d> rVectors, double dContinuityScale)
        {
            // The same form is used for every read and write of control points below, so each
            // point is written back under the convention it was read with; in EuclidianRational
            // form SetControlPoint multiplies by the weight before storing.
            IwControlPointFormType eCtrlPointForm = IwControlPointFormType.EuclidianRational;
            if (IsRational == false)
            {
                eCtrlPointForm = IwControlPointFormType.NonRational;
            }
            IwVector3d rControlPoint, rPrevPoint;
            double dWeight;

            // Check endpoint

            if (pEndPoint != null)
            {
                // Stage one moves the end point itself. Later stages measure the end leg after
                // this move, so it must run first.
                IwExtent1d rNatInt;
                Double dEndParam;

                // The start of the natural interval is the curve's start. With opposite
                // orientation the end of the interval is used, matching the end that
                // MorphWithTransform walks from.
                rNatInt = NaturalInterval;
                dEndParam = rNatInt.Min;
                if (eOrient == IwOrientationType.OppositeOrientation)
                {
                    dEndParam = rNatInt.Max;
                }

                IwVector3d rEvalPoint;
                EvaluatePoint(dEndParam, out rEvalPoint);
                // Translation from the present end point to the target; for example, an end at
                // (0,0,0) and a target at (1,2,0) give (1,2,0).
                IwVector3d lVec = pEndPoint.Value - rEvalPoint;

                // Start index 0 lets the end control point take the full translation. The zero
                // angle turns off rotation, so the (1,1,1) axis has no effect.
                MorphWithTransform(eOrient, 0, lNumberControlPoints,
                    bFallOff,  lVec, rEvalPoint,
                    new IwVector3d(1.0, 1.0, 1.0), 0.0);
            }

            rControlPoint = new IwVector3d();
            rPrevPoint = new IwVector3d();
            // The end leg runs from the end control point to its neighbour: index 0 to 1, or with
            // opposite orientation index n-1 to n-2. This way it always points into the curve.
            Int32 lIndex1 = 1;
            Int32 lIndex2 = 0;
            if (eOrient == IwOrientationType.OppositeOrientation)
            {
                lIndex1 = NumberControlPoints - 2;
                lIndex2 = NumberControlPoints - 1;
            }

            GetControlPoint(eCtrlPointForm, lIndex1, ref rControlPoint, out dWeight);
            GetControlPoint(eCtrlPointForm, lIndex2, ref rPrevPoint, out dWeight);

            // lVector is the inward end leg whose direction the continuity stages rotate.
            IwVector3d lVector;
            lVector = rControlPoint - rPrevPoint;


            // Align the next second vector parallel to the desired continuity
            //
            if (lMorphType == 1)
            {
                // Type 1: the leg is turned about an axis built from the continuity vector and the
                // leg, so that it lines up with a direction at right angles to the continuity
                // vector.
                IwVector3d lContinuityVec = rVectors[0];

                IwVector3d lCrossProd = lContinuityVec * lVector;
                // A squared length below 1e-24 marks a product too small to give an axis. A unit
                // vector orthogonal to the continuity vector is then taken from
                // MakeUnitOrthoVectors.
                if (lCrossProd.LengthSquared() < 0.000000000000000000000001)
                {

                    IwVector3d ignoredV1, ignoredV2;
                    lContinuityVec.MakeUnitOrthoVectors(null, out lCrossProd, out ignoredV1, out ignoredV2);
                }

                lCrossProd.Unitize();
                // Check to see if we must rotate opposite direction
                // For oppsite orientation, the second derivative defines 
                // the origin of the morph which is opposite the origin of the continuity vector
                IwVector3d lCrossProd2;
                // lCrossProd2 is at right angles to both the axis and the continuity vector. It is
                // the direction the leg is rotated onto.
                lCrossProd2 = lCrossProd * lContinuityVec;
                Double dAngleDeg;
                if (lCrossProd2.LengthSquared() > 0.000000000000000000000001)
                {
                    Double dAngle = 0.0;
                    // The counter-clockwise angle about the unit axis, from the current leg to the
                    // target direction, is the rotation that brings the leg onto it.
                    lCrossProd.CCWAngleBetweenInRadians(lVector, lCrossProd2, out dAngle);

                    // MorphWithTransform takes degrees, so the radian result is converted here.
                    dAngleDeg = 180.0 * dAngle / System.Math.PI;

                    // Start index 1 leaves the end control point in place. The rotation is centred
                    // on that end point (rPrevPoint), so the leg pivots about it.
                    MorphWithTransform(eOrient, 1, lNumberControlPoints,
                        bFallOff,  new IwVector3d(0.0, 0.0, 0.0),
                        rPrevPoint, lCrossProd, dAngleDeg);
                }
            }
            // Tangent continuity
            else if (lMorphType == 2 | lMorphType == 3)
            {
                // Types 2 and 3: the leg is rotated onto the negated first continuity vector,
                // about an axis normal to both.
                IwVector3d lNormTangent = -rVectors[0];


                // Rotate the endpoint so Second is vertical
                IwVector3d lAxis = lVector * lNormTangent;
                // A leg parallel or antiparallel to the tangent gives a near-zero axis. In that
                // case any unit vector orthogonal to the tangent is used as the axis.
                if (lAxis.LengthSquared() < 0.000000000000000000000001)
                {
                    IwVector3d ignoredV1, ignoredV2;
                    lNormTangent.MakeUnitOrthoVectors(null, out lAxis, out ignoredV1, out ignoredV2);
                }

                // The axis must be a unit vector before it is passed to CCWAngleBetweenInRadians
                // and to the rotation.
                lAxis.Unitize();
                Double dAngle;
                lAxis.CCWAngleBetweenInRadians(lVector, lNormTangent, out dAngle);

                Double dAngleDeg;
                dAngleDeg = 180.0 * dAngle / System.Math.PI;

                // As in type 1, index 1 onward rotates about the fixed end control point. With
                // falloff, points farther along turn less.
                MorphWithTransform(eOrient, 1, lNumberControlPoints,
                bFallOff, new IwVector3d(0, 0, 0),
                rPrevPoint, lAxis, dAngleDeg);


                // Now we can get new end points
                GetControlPoint(eCtrlPointForm, lIndex1, ref rControlPoint, out dWeight);
                GetControlPoint(eCtrlPointForm, lIndex2, ref rPrevPoint, out dWeight);
                // The leg is read again because the rotation just moved the neighbour point.
                // Lengths for type 3 must come from the rotated position.
                IwVector3d lVecFinal = rControlPoint - rPrevPoint;
                // Type 3 also sets the leg length, not only its direction.
                if (lMorphType == 3)
                {
                    // A leg of near-zero length has no direction to scale, so the length step is
                    // skipped.
                    if (lVecFinal.LengthSquared() > 0.000000000000000000000001)
                    {
                        lVecFinal.Unitize();
                        Double lScale;
                        if (eOrient == IwOrientationType.OppositeOrientation)
                        {
                            // Leg length equals the tangent length times dContinuityScale divided
                            // by 3, in either orientation. For example, a tangent of length 6 and
                            // a scale of 1 give a leg of length 2.
                            lScale = lNormTangent.Length() / (3.0 / (dContinuityScale));
                        }
                        else
                        {
                            lScale = lNormTangent.Length() / (3.0 / (dContinuityScale));

                        }
                        lVecFinal *= lScale;

                        // Translation that moves the neighbour point to the end point plus the
                        // scaled leg. It starts at index 1, so the end point stays where it is.
                        IwVector3d lMorphEnd = rPrevPoint + lVecFinal - rControlPoint;
                        MorphWithTransform(eOrient, 1, lNumberControlPoints,
                        bFallOff,  lMorphEnd, rPrevPoint,
                    lAxis, 0.0);
                    }
                }

            }
            // Curvature continuity either 2, 3 (G), or 4 (G) for normal parameterization
            //
            else if (lMorphType == 4 | lMorphType == 5 | lMorphType == 6)
            {
                /// Parameterization constants
                IwVector3d lNormTangent = -rVectors[0];

                // Types 4 to 6 fit a helper curve with the wanted end derivatives, then move this
                // curve's first control points onto that helper's control points.
                Int32 lOrder;
                lOrder = Degree;

                // Evaluate fills four entries per end. Entry 0 is used as the curve point and
                // entry 1 as the first derivative.
                IwVector3d[] pCrvPoints1 = new IwVector3d[4];
                IwVector3d[] pCrvPoints2 = new IwVector3d[4];
                Double dStartPara, dEndPara;

                IwExtent1d rNaturalInterval = NaturalInterval;
                dStartPara = rNaturalInterval.Min;
                dEndPara = rNaturalInterval.Max;
                Double dMidPara = rNaturalInterval.Evaluate(0.5);


                /// Ok, now generate curve fitting
                Evaluate(dStartPara, (3), (true), pCrvPoints1);
                Evaluate(dEndPara, (3), (true), pCrvPoints2);

                // For type 4, the given derivatives are rescaled to the curve's own parameter
                // speed. For example, a curve derivative of length 10 and a continuity vector of
                // length 5 give a factor of 2. The first vector then scales by 2, the second by 4
                // and the third by 8.
                Double dContinuityScaling = pCrvPoints1[1].Length() / lNormTangent.Length();
                if (eOrient == IwOrientationType.OppositeOrientation)
                {
                    dContinuityScaling = pCrvPoints2[1].Length() / lNormTangent.Length();

                }
                // Types 5 and 6 use the caller's factor in place of the measured ratio.
                if (lMorphType == 5 | lMorphType == 6)
                {

                    dContinuityScaling = dContinuityScale;
                }

                IwVector3d lFirst = lNormTangent * dContinuityScaling;
                IwVector3d lSec = rVectors[1] * dContinuityScaling * dContinuityScaling;
                IwVector3d lThird = rVectors[2] * dContinuityScaling * dContinuityScaling * dContinuityScaling;

                // The helper curve interpolates the two end points. Each derivative list holds one
                // entry per point, and only the morphed end gets a nonzero vector.
                IwTArray<IwVector3d> lPoints = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> lFirstParams = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> lSecondParams = new IwTArray<IwVector3d>();


                IwBSplineCurve pCurve;

                if (eOrient == IwOrientationType.OriginalOrientation)
                {
                    lPoints.Add(pCrvPoints1[0]);
                    lPoints.Add(pCrvPoints2[0]);

                    lFirstParams.Add(lFirst);
                    lFirstParams.Add(new IwVector3d(0.0, 0.0, 0.0));

                    // lSecondParams carries the second-derivative pair followed by the
                    // third-derivative pair.
                    lSecondParams.Add(lSec);
                    lSecondParams.Add(new IwVector3d(0.0, 0.0, 0.0));

                    lSecondParams.Add(lThird);
                    lSecondParams.Add(new IwVector3d(0.0, 0.0, 0.0));

                    // For type 5 the list is cut to its first two entries. This drops the
                    // third-derivative pair, so only the second-derivative condition goes to the
                    // fit.
                    if (lMorphType == 5)
                    {
                        lSecondParams.SetSize(2);
                    }

                    CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, lOrder, lPoints,
                lFirstParams, lSecondParams, false, out pCurve);

                    IwVector3d rTestControlPoint, rTestControlPoint2;
                    rTestControlPoint = new IwVector3d();
                    rTestControlPoint2 = new IwVector3d();

                    Double dTestWeight;

                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, 0, ref rTestControlPoint, out dTestWeight);
                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, 1, ref rTestControlPoint2, out dTestWeight);
                    // dDist is the length of the helper curve's first control leg. Type 4 compares
                    // it with this curve's own first leg.
                    Double dDist = rTestControlPoint.DistanceBetween(rTestControlPoint2);



                    if (lMorphType == 4)
                    {
                        GetControlPoint(eCtrlPointForm, 0, ref rTestControlPoint, out dTestWeight);
                        GetControlPoint(eCtrlPointForm, 1, ref rTestControlPoint2, out dTestWeight);

                        double dNewDist = rTestControlPoint.DistanceBetween(rTestControlPoint2);

                        // The derivatives are scaled so the helper's first leg takes on the length
                        // of this curve's leg. For example, a leg of length 4 here and 2 on the
                        // helper give dDistC = 2, which scales the first derivative by 2, the
                        // second by 4 and the third by 8 before refitting.
                        double dDistC = dNewDist / dDist;
                        lFirstParams[0] = lFirst * dDistC;
                        lSecondParams[0] = lSec * dDistC * dDistC;
                        lSecondParams[2] = lThird * dDistC * dDistC * dDistC;

                        CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, (3), (lOrder), lPoints,
                    lFirstParams, lSecondParams, (false), out pCurve);
                    }
                    /// Move second control vertex
                    IwVector3d rOriginalCV2, rCV2;
                    // Each following block moves one of this curve's control points onto the
                    // control point with the same index on the helper curve.
                    Double dOriginalCV2Weight, dCV2Weight;
                    rOriginalCV2 = new IwVector3d();
                    rCV2 = new IwVector3d();
                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, 1, ref rOriginalCV2, out dOriginalCV2Weight);
                    GetControlPoint(eCtrlPointForm, 1, ref rCV2, out dCV2Weight);

                    IwVector3d lTran = rOriginalCV2 - rCV2;

                    // The translation starts at index 1. pCrvPoints1[1] fills the axis slot, but
                    // the zero angle means it is never used.
                    MorphWithTransform(eOrient, 1, lNumberControlPoints, bFallOff, lTran, rCV2, pCrvPoints1[1], 0.0);



                    // Each deeper point is morphed over one fewer control point, so the falloff
                    // span shrinks as the start index grows. A count of 0 or 1 is left unchanged.
                    Int32 lMorphCount = lNumberControlPoints;
                    if (lNumberControlPoints > 1)
                        lMorphCount = lNumberControlPoints - 1;


                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, 2, ref rOriginalCV2, out dOriginalCV2Weight);
                    // Control point 2 is read after the first morph, because falloff may already
                    // have shifted it. The translation then covers only what remains.
                    GetControlPoint(eCtrlPointForm, 2, ref rCV2, out dCV2Weight);

                    lTran = rOriginalCV2 - rCV2;

                    MorphWithTransform(eOrient, 2, lMorphCount, bFallOff, lTran, rCV2, pCrvPoints1[1], 0.0);

                    // Type 6 also matches control point 3, with a span reduced once more.
                    if (lMorphType == 6)
                    {
                        Int32 lMorphCount3 = lMorphCount;
                        if (lMorphCount3 > 1)
                            lMorphCount3--;
                        pCurve.GetControlPoint(IwControlPointFormType.NonRational, 3, ref rOriginalCV2, out dOriginalCV2Weight);
                        GetControlPoint(eCtrlPointForm, 3, ref rCV2, out dCV2Weight);
                        IwVector3d rTran = rOriginalCV2 - rCV2;

                        MorphWithTransform(eOrient, 3, lMorphCount3, bFallOff, rTran, rCV2, pCrvPoints1[1], 0.0);

                    }
                }

                ///*******************************************************************
                /// Ok, now generate curve fitting
                /// ******************************************************************
                /// 
                if (eOrient == IwOrientationType.OppositeOrientation)
                {
                    // At the far end the first derivative is negated, and the conditions sit in
                    // the second slot of each pair, mirroring the original-orientation block.
                    lFirst = -lFirst;

                    lPoints.Add(pCrvPoints1[0]);
                    lPoints.Add(pCrvPoints2[0]);

                    lFirstParams.Add(new IwVector3d(0.0, 0.0, 0.0));
                    lFirstParams.Add(lFirst);

                    lSecondParams.Add(new IwVector3d(0.0, 0.0, 0.0));
                    lSecondParams.Add(lSec);

                    lSecondParams.Add(new IwVector3d(0.0, 0.0, 0.0));
                    lSecondParams.Add(lThird);
                    if (lMorphType == 5)
                    {
                        lSecondParams.SetSize(2);
                    }
                    CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, lOrder, lPoints,
                        lFirstParams, lSecondParams, false, out pCurve);

                    IwVector3d rTestControlPoint, rTestControlPoint2;
                    rTestControlPoint = new IwVector3d();
                    rTestControlPoint2 = new IwVector3d();
                    Double dTestWeight;
                    // Indices count back from the last control point. The compared leg is the
                    // helper curve's final one.
                    Int32 lCount = pCurve.NumberControlPoints - 1;
                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, lCount, ref rTestControlPoint, out dTestWeight);
                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, lCount - 1, ref rTestControlPoint2, out dTestWeight);
                    Double dDist = rTestControlPoint.DistanceBetween(rTestControlPoint2);

                    // Scale derivative vector length to be equal to existing curve
                    if (lMorphType == 4)
                    {
                        // Type 4 scales the end's first and second derivative entries by the
                        // leg-length ratio, as at the start end, then refits.
                        Int32 lCount2 = NumberControlPoints - 1;
                        GetControlPoint(eCtrlPointForm, lCount2, ref rTestControlPoint, out dTestWeight);
                        GetControlPoint(eCtrlPointForm, lCount2 - 1, ref rTestControlPoint2, out dTestWeight);

                        double dNewDist = rTestControlPoint.DistanceBetween(rTestControlPoint2);

                        double dDistC = dNewDist / dDist;
                        lFirstParams[1] = lFirst * dDistC;
                        lSecondParams[1] = lSec * dDistC * dDistC;

                        CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, lOrder, lPoints,
                            lFirstParams, lSecondParams, false, out pCurve);

                    }


                    /// Move second control vertex
                    IwVector3d rOriginalCV2, rCV2;
                    rOriginalCV2 = new IwVector3d();
                    rCV2 = new IwVector3d();

                    Double dOriginalCV2Weight, dCV2Weight;


                    lCount = pCurve.NumberControlPoints - 1;
                    Int32 lCount3 = NumberControlPoints - 1;

                    // Helper index lCount-1 is matched with this curve's index lCount3-1, the
                    // second-last control point of each.
                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, lCount - 1, ref rOriginalCV2, out dOriginalCV2Weight);
                    GetControlPoint(eCtrlPointForm, lCount3 - 1, ref rCV2, out dCV2Weight);

                    IwVector3d lTran2 = rOriginalCV2 - rCV2;
                    // MorphWithTransform is given start index 1 with opposite orientation. It maps
                    // this to index n-2, the same point read just above.
                    MorphWithTransform(eOrient, 1, lNumberControlPoints, bFallOff, lTran2, rCV2, pCrvPoints1[1], 0.0);

                    // As at the start end, each deeper point gets a span one control point
                    // shorter, down to a minimum of 1.
                    Int32 lMorphCount = lNumberControlPoints;
                    if (lNumberControlPoints > 1)
                        lMorphCount = lNumberControlPoints - 1;

                    pCurve.GetControlPoint(IwControlPointFormType.NonRational, lCount - 2, ref rOriginalCV2, out dOriginalCV2Weight);
                    GetControlPoint(eCtrlPointForm, lCount3 - 2, ref rCV2, out dCV2Weight);

                    IwVector3d lTran = rOriginalCV2 - rCV2;

                    MorphWithTransform(eOrient, 2, lMorphCount, bFallOff, lTran, rCV2, pCrvPoints1[1], 0.0);

                    if (lMorphType == 6)
                    {
                        Int32 lMorphCount2 = lMorphCount;
                        if (lMorphCount2 > 1)
                            lMorphCount2--;

                        pCurve.GetControlPoint(IwControlPointFormType.NonRational, lCount - 3, ref rOriginalCV2, out dOriginalCV2Weight);
                        GetControlPoint(eCtrlPointForm, lCount3 - 3, ref rCV2, out dCV2Weight);

                        IwVector3d rTran = rOriginalCV2 - rCV2;

                        MorphWithTransform(eOrient, 3, lMorphCount2, bFallOff, rTran, rCV2, pCrvPoints1[1], 0.0);


                    }
                }
            }

        }

        /// Transform the underlying geometry of this curve. 

        /// Transform the control vertices of this curve

        public void MorphWithTransform(IwOrientationType eOrient,
            int lStartControlPoint, int lNumberControlPoints, bool bFallOff, IwVector3d rTranslation, IwVector3d rRotationPoint, IwVector3d rRotationAxis, double dCCWAngleDeg)
        {
            // Rotates and translates a run of control points that starts at the chosen end. With
            // falloff, each point gets less of the change the farther along the control polygon it
            // lies.
            IwControlPointFormType eCtrlPointForm = IwControlPointFormType.EuclidianRational;
            if (IsRational == false)
            {
                eCtrlPointForm = IwControlPointFormType.NonRational;
            }

            // A count of 0 means every control point from the start index to the far end.
            if (lNumberControlPoints == 0)
            {
                lNumberControlPoints = NumberControlPoints - lStartControlPoint;
            }

            double dTotalLength = 0.0;

            // Determine total arclength of subset of curve
            if (bFallOff == true)
            {

                // First pass: the total polygon length over the affected points is needed to
                // normalise the falloff distances in the second pass.
                for (int lCount = 1; lCount < lNumberControlPoints; lCount++)
                {
                    Int32 lIndex = (lCount + lStartControlPoint);
                    Int32 lPrevIndex = lIndex - 1;
                    // Opposite orientation mirrors each index, so index 0 is the last control
                    // point. For example, with 6 points, index 1 becomes 4.
                    if (eOrient == IwOrientationType.OppositeOrientation)
                    {
                        lIndex = (NumberControlPoints - 1) - lIndex;
                        lPrevIndex = (NumberControlPoints - 1) - lPrevIndex;
                    }
                    // Indices outside the control point array are skipped rather than read, so an
                    // over-long count adds no length.
                    if (lIndex < 0 || lIndex >= NumberControlPoints || lPrevIndex < 0 || lPrevIndex >= NumberControlPoints)
                        continue;
                    IwVector3d rControlPoint, rPrevControlPoint;
                    rControlPoint = new IwVector3d();
                    rPrevControlPoint = new IwVector3d();
                    Double dWeight;
                    GetControlPoint(eCtrlPointForm, lIndex, ref rControlPoint, out dWeight);
                    GetControlPoint(eCtrlPointForm, lPrevIndex, ref rPrevControlPoint, out dWeight);
                    double segLength = rControlPoint.DistanceBetween(rPrevControlPoint);
                    dTotalLength += segLength;
                }
            }




            // rPrevPoint is a value-type vector that holds the previous point as it was before its
            // transform. Distances are therefore measured on the original polygon, as in the first
            // pass.
            IwVector3d rPrevPoint = new IwVector3d();
            double dLength = 0.0;
            for (int lCount = 0; lCount < lNumberControlPoints; lCount++)
            {
                Int32 lIndex = (lCount + lStartControlPoint);

                if (eOrient == IwOrientationType.OppositeOrientation)
                {
                    lIndex = (NumberControlPoints - 1) - lIndex;
                }

                if (lIndex < 0 || lIndex >= NumberControlPoints)
                    continue;

                IwVector3d rControlPoint;
                rControlPoint = new IwVector3d();
                Double dWeight;
                GetControlPoint(eCtrlPointForm, lIndex, ref rControlPoint, out dWeight);

                Double dScaleFactor = 1.0;

                // The first point always gets the full change. Later ones use (cos(pi*s/L)+1)/2,
                // where s is the distance run so far and L the total. For example, two legs of
                // length 1 give L = 2 and factors of 1, 0.5 and 0.
                if (lCount > 0 & bFallOff == true)
                {
                    dLength += rPrevPoint.DistanceBetween(rControlPoint);
                    dScaleFactor = (System.Math.Cos(dLength / dTotalLength * System.Math.PI) + 1.0) / 2.0;
                }
                rPrevPoint = rControlPoint;

                IwVector3d rMoveVector = dScaleFactor * rTranslation;
                // The angle is scaled by the same factor as the translation and converted to
                // radians. RotateAboutAxisAtPointDegrees later takes it back in degrees.
                Double dRotAngle = System.Math.PI * dScaleFactor * dCCWAngleDeg / 180.0;

                IwAxis2Placement rTran = new IwAxis2Placement(false);
                rTran.Translate(rMoveVector);

                IwAxis2Placement rRotation = new IwAxis2Placement(false);
                // Rotation comes before translation, so each point turns about rRotationPoint from
                // its original place. Near-zero angles skip the rotation entirely.
                if (System.Math.Abs(dRotAngle) > 0.000000000001)
                {

                    rRotation.RotateAboutAxisAtPointDegrees(IwMath.RadiansToDegrees(dRotAngle),
                       rRotationPoint, rRotationAxis);
                    rRotation.TransformPoint(rControlPoint, out rControlPoint);
                }
                // A near-zero move is skipped, so points at the far end with a factor near 0 are
                // written back unchanged.
                if (rMoveVector.Length() > 0.000000000001)
                {
                    rTran.TransformPoint(rControlPoint, out rControlPoint);
                }
                // The weight read for this point is written back with it, so weights are kept.
                SetControlPoint(eCtrlPointForm, lIndex,
                       rControlPoint, dWeight);
            }
        }


        #region Notification Support

        /// Notification of delete/copy/others.
        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1, IwAObject pData2)
        {
            // Does nothing beyond the base class handling.
            base.Notify(eNotifyOperation, pData1, pData2);
        }


        /// Perform validity checks.
        public override bool PassesValidityCheck(IwValidityCheckType eChecks, out IwValidityCheckType reCheckFailed)
        {
            // The failure output is cleared first. The result and any failure type then come from
            // the base class check.
            reCheckFailed = IwValidityCheckType.CheckNone;

            if (eChecks == IwValidityCheckType.CheckAll)
            {
            }
            return base.PassesValidityCheck(eChecks, out reCheckFailed);

        }

        #endregion


        /// Scales this spline radially from a given line. 

        /// Scaling each control point.  The mid section will be scaled the most 

        /// the ends will be scaled the least.  This routine can be used to generate 

        /// biot-gourd type shapes using the lathe command. 

        public void RadialScale(double dScaleFactor, IwVector3d crLinePoint, IwVector3d crLineVector)
        {
            // Pushes every control point away from the line along the radial direction by the same
            // distance.
            IwControlPointFormType eCtrlPointForm = IwControlPointFormType.EuclidianRational;
            if (IsRational == false)
            {
                eCtrlPointForm = IwControlPointFormType.NonRational;
            }

            for (int lCount = 0; lCount < NumberControlPoints; lCount++)
            {
                IwVector3d rControlPoint;
                rControlPoint = new IwVector3d();
                Double dWeight;
                GetControlPoint(eCtrlPointForm, lCount, ref rControlPoint, out dWeight);

                double lParam;

                // The closest point on the line is found by its parameter along crLineVector, and
                // lPoint is that foot point.
                IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, rControlPoint, out lParam);
                IwVector3d lPoint = crLinePoint + lParam * crLineVector;
                IwVector3d lMove = rControlPoint - lPoint;

                // A point lying on the line has no radial direction and is left where it is.
                if (lMove.LengthSquared() > 0.000000000000000000000001)
                {
                    lMove.Unitize();
                    lMove *= dScaleFactor;

                    // The move adds a fixed distance rather than multiplying. For example, a point
                    // 3 units from the line and a factor of 0.5 ends up 3.5 units away, and a
                    // negative factor pulls points in.
                    rControlPoint += lMove;
                    SetControlPoint(eCtrlPointForm, lCount,
                        rControlPoint, dWeight);
                }
            }

        }

        /// Removes the specified number of knots from thisBSplineCurve.

        /// if dApproximationTol < 0, then the approximation tolerance is read from the 

        /// variable rSAOStaticVars::goptTolerances.dApproximation.   Otherwise it is taken as is. 

        /// This function considers all possible knots for removal.  

        public void RemoveKnots(double dApproximationTol, bool bConstrainEndDeriv, int lHighestDerivConstraint)
        {
            // The stored knot type is reset to unspecified, because knot removal changes the knot
            // layout.
            m_eKnotType = IwKnotType.UnspecifiedKnots;

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // Only the tolerance is passed on. The NURBS object decides which knots can be
            // removed.
            NurbsCurve.RemoveRemovableKnots(dApproximationTol);
            Notify(IwNotifyOperation.PostEditNotification, null, null);           
        }

        /// Removes eKnotType number of knot(s) from this curve. 

        /// The knot at whose parameter value is specified is slated for removal.

        public void RemoveOneKnot(double dKnot, int lNumKnotsRemoval, double dApproximationTol, out int rlNumKnotsRemoved)
        {
            m_eKnotType = IwKnotType.UnspecifiedKnots;

            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // The count actually removed comes back from the NURBS object and may differ from the
            // count requested.
            rlNumKnotsRemoved =
                NurbsCurve.RemoveKnot(dKnot, lNumKnotsRemoval, dApproximationTol);

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        ///  Removes extra knots from this curve; i.e., knots where both sides 

        ///  have continuity, and no control vertex moves more than the specified 

        ///  distance. 

        public void RemoveExtraKnots(double d3DRemovabilityTolerance)
        {
            m_eKnotType = IwKnotType.UnspecifiedKnots;

            Notify(IwNotifyOperation.PreEditNotification, null, null);


            // Follows the same path as RemoveKnots, with the value passed as the removal
            // tolerance.
            NurbsCurve.RemoveRemovableKnots(d3DRemovabilityTolerance);

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }




        /// Reparameterizes this curve with respect to its arc length. 

        public void ReparametrizeWithArcLength()
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // The knot values change here, which is why the call is wrapped in edit notifications.
            NurbsCurve.ReparameterizeKnotsByArcLength();

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        ///  Refines this curve by inserting new knots at the specified values. 

        public void RefineCurve(IwTArray<double> crNewKnots)
        {
            // The new knots are copied into a fresh list, so InsertKnots works on that list
            // instead of the caller's array.
            IwTArray<double> rList = new IwTArray<double>();
            rList.Append(crNewKnots);
            InsertKnots(rList);
        }

        /// Reverses the parameterization of this curve. 

        /// The natural interval of this curve is changed so that the minimum 

        /// and maximum values are essentially switched. 

        public override void ReverseParameterization(IwExtent1d crOldInterval, ref IwExtent1d rNewInterval)
        {
            IwExtent1d rOldInterval, rNaturalInterval;
            Double dOldMin, dOldMax;

            rNaturalInterval = NaturalInterval;
            rOldInterval = crOldInterval;
            // Each old bound becomes a fraction of the natural interval measured from its max end.
            // For example, natural [0,10] and old [2,5] give dOldMin = 0.8 and dOldMax = 0.5.
            dOldMin = 1.0 - (rOldInterval.Min - rNaturalInterval.Min) / (rNaturalInterval.Max - rNaturalInterval.Min);
            dOldMax = 1.0 - (rOldInterval.Max - rNaturalInterval.Min) / (rNaturalInterval.Max - rNaturalInterval.Min);


            // The fractions must be taken before reversal, because ReverseCurve may change
            // NaturalInterval.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            NurbsCurve.ReverseCurve();

            Notify(IwNotifyOperation.PostEditNotification, null, null);

            rNaturalInterval = NaturalInterval;
            // The fractions are read against the reversed interval, with the bounds swapped, so
            // the new span is the mirror of the old one. With the example above, [2,5] becomes
            // [5,8] if the interval stays [0,10].
            rNewInterval.SetMinMax(rNaturalInterval.Evaluate(dOldMax), rNaturalInterval.Evaluate(dOldMin));
        }



        /// Scale the control vertices of this curve. 

        public void Scale(double dScaleFactor)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // An identity placement with the same scale on all three axes means the transform
            // applies only the uniform scale.
            IwAxis2Placement rTran = new IwAxis2Placement(false);
            IwVector3d lScaleVector = new IwVector3d(dScaleFactor, dScaleFactor, dScaleFactor);
            NurbsCurve.Transform(rTran, new IwVector3d?(lScaleVector));

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// Sets the B_Spline from the input Nurb . 

        /// The dimension will be set to zero and the last weight will be used 

        /// to generate a rational or non-rational b_spline. 

        public virtual void SetFromNurb(int lDim, IwNurbsCurve cpNurbCurve)
        {
            // This curve's dimension is set to lDim, and its knot type becomes unspecified.
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            Dimension = lDim;
            // A new IwNurbsCurve is built from the input, so this curve does not hold the caller's
            // object itself.
            NurbsCurve = new IwNurbsCurve(cpNurbCurve);

        }

        /// Swaps the pointers of this curve with those of the input curve. 

        public void SwapNurbsCurves(IwBSplineCurve curve)
        {
            IwNurbsCurve rNurb;

            // The other curve's NURBS is saved before it is overwritten. Passing false means
            // neither NURBS is disposed, and each curve ends up holding the other's.
            rNurb = curve.NurbsCurve;
            curve.SetNurbCurvePointer(NurbsCurve, false);
            SetNurbCurvePointer(rNurb, false);

            // Only this curve sends the post-edit notification.
            Notify(IwNotifyOperation.PostEditNotification, null, null);

        }

        /// Set the underlying representation of this curve to that of the input 

        /// Nurbs curve. 

        public virtual void SetNurbCurvePointer(IwNurbsCurve pNurbCurve, bool bOptDeleteOldNurb)
        {
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            if (m_nurbsCurve != null)
            {
                // The old NURBS is disposed only when the caller asks. Otherwise its reference is
                // just dropped, and another owner may still use it.
                if (bOptDeleteOldNurb == true)
                {
                    m_nurbsCurve.Dispose();
                }
                m_nurbsCurve = null;
            }
            m_nurbsCurve = pNurbCurve;
        }

        /// Sets the underlying representation of this curve based on the given parameters.

        public void SetCanonical(int lDimension, int lDegree, IwTArray<IwVector3d> crControlPointsList,
            IwBSplineCurveForm eBSplineCurveForm,
            IwTArray<int> crKnotMultiplicities, IwTArray<double> crKnots, IwKnotType eKnotType,
            IwTArray<double> cpOptWeights, IwExtent1d? cpOptTrimInterval)
        {
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            IwBSplineCurve pNewCurve;
            // A temporary curve is built from the canonical data. Its NURBS is then swapped into
            // this curve.
            CreateCanonical(lDimension, lDegree, crControlPointsList,
                eBSplineCurveForm, crKnotMultiplicities, crKnots, eKnotType,
                cpOptWeights, cpOptTrimInterval, out pNewCurve);

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            int lReTmpKeep = pNewCurve.Dimension;

            // fix for bug 177.  has to happen after new cnurbs2d is created.
            pNewCurve.Dimension = lReTmpKeep;
            // This curve takes on the dimension of the newly built curve.
            Dimension = lReTmpKeep;

            // copy throwaway's flag into current curve
            if (m_bNurbIsBorrowed)
            {
                // The borrowed flag moves to the temporary curve, because after the swap that
                // curve holds the borrowed NURBS.
                pNewCurve.m_bNurbIsBorrowed = true;

                // remove flag from delete list
                m_bNurbIsBorrowed = false;
            }

            // After the swap the temporary curve holds the old NURBS, and it is disposed below.
            SwapNurbsCurves(pNewCurve);
            Notify(IwNotifyOperation.PostEditNotification, null, null);


            // Clean up throwaway
            pNewCurve.Dispose();

        }

        /// Sets the indicated control point to the given control point and weight. 

        /// Note that the modification here does not change the weight of the stored Nurb curve.

        public void SetControlPoint(IwControlPointFormType eCtrlPointForm, int lIndex, IwVector3d crControlPoint, double dWeight)
        {
            IwNurbsCurve pNurb;
            pNurb = NurbsCurve;
            IwVector3d rControlPoint;
            rControlPoint = crControlPoint;


            // In EuclidianRational form the coordinates are multiplied by the weight before
            // storage. For example, (1,2,3) with weight 2 is stored as (2,4,6).
            if (eCtrlPointForm == IwControlPointFormType.EuclidianRational)
            {
                rControlPoint.x *= dWeight;
                rControlPoint.y *= dWeight;
                rControlPoint.z *= dWeight;
            }
            // Non-rational input always stores a weight of 1.
            if (eCtrlPointForm == IwControlPointFormType.NonRational)
            {
                dWeight = 1.0;   // for safety
            }

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            pNurb.ControlPoints[lIndex] = rControlPoint;
            // A NURBS with no weight array only gets the point.
            if (pNurb.Weights != null)
            {
                pNurb.Weights[lIndex] = dWeight;
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);

        }

        /// Sets the indicated control point to the given control point, keeping its weight.
        public void SetControlPoint(IwControlPointFormType eCtrlPointForm, int lIndex, IwVector3d crControlPoint)
        {
            // The current weight is read first so the point can be replaced without changing its
            // weight.
            IwVector3d sOldPoint = new IwVector3d();
            GetControlPoint(eCtrlPointForm, lIndex, ref sOldPoint, out double dWeight);
            SetControlPoint(eCtrlPointForm, lIndex, crControlPoint, dWeight);
        }

        /// Sets the underlying representation of this curve based on the given flat lists. 

        public void SetExpert(int lDimension, int lDegree, IwBSplineCurveForm eBSplineCurveForm,
            IwEndKnotFormType eEndKnotForm, int lNumKnots, double[] cadKnots,
            IwControlPointFormType eCtrlPointForm, int lCtrlPointStride, double[] cadCtrlPoints)
        {
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            // Unclamped input gets two extra knots: a copy of the first knot at the front and a
            // copy of the last at the back.
            if (eEndKnotForm == IwEndKnotFormType.UnClamppedKnots)
            {
                lNumKnots += 2;
            }
            // Control point count equals knot count minus degree minus 1. For example, 8 unclamped
            // knots of degree 3 become 10 knots and 6 control points.
            Int32 lNumCtrl = lNumKnots - lDegree - 1;
            IwVector3d[] pCtrlPoints = new IwVector3d[lNumCtrl];
            double[] pWeights = new double[lNumCtrl];
            double[] pKnots = new double[lNumKnots];

            //  Now create and initialize the NURB Curve
            int lSourceCounter = 0;
            // lNumKnots is set back to the caller's count, so the loop copies every input knot
            // after the copied first one.
            if (eEndKnotForm == IwEndKnotFormType.UnClamppedKnots)
            {
                pKnots[lSourceCounter++] = cadKnots[0];
                lNumKnots -= 2;
            }
            for (Int32 lCount = 0; lCount < lNumKnots; lCount++)
            {
                pKnots[lSourceCounter++] = cadKnots[lCount];
            }
            if (eEndKnotForm == IwEndKnotFormType.UnClamppedKnots)
            {
                pKnots[lNumKnots + 1] = cadKnots[lNumKnots - 1];
            }

            // Get control vertices
            //
            Int32 lCount2;
            for (lCount2 = 0; lCount2 < lNumCtrl; lCount2++)
            {
                // Each control point starts at a multiple of lCtrlPointStride in the flat array.
                // It holds x and y, then z when the dimension is above 2, then a weight when the
                // form is rational.
                double dV1 = cadCtrlPoints[lCount2 * lCtrlPointStride];
                double dV2 = cadCtrlPoints[lCount2 * lCtrlPointStride + 1];
                double dV3 = 0.0;
                double dW = 1.0;

                Int32 lCount = 2;
                if (lDimension > 2)
                {
                    dV3 = cadCtrlPoints[lCount2 * lCtrlPointStride + 2];
                    lCount++;
                }
                else
                {
                    // Two-dimensional input has no z value, and 1.0 is stored in its place.
                    dV3 = 1.0;
                }
                if (eCtrlPointForm != IwControlPointFormType.NonRational)
                {
                    dW = cadCtrlPoints[lCount2 * lCtrlPointStride + lCount];
                }
                else
                {
                    dW = 1.0;
                }
                // Euclidian input is multiplied by its weight, matching SetControlPoint. Other
                // rational forms are stored as read.
                if (eCtrlPointForm == IwControlPointFormType.EuclidianRational)
                {
                    dV1 *= dW;
                    dV2 *= dW;
                    if (lDimension > 2)
                    {
                        dV3 *= dW;
                    }
                }

                pCtrlPoints[lCount2] = new IwVector3d(dV1, dV2, dV3);
                pWeights[lCount2] = dW;
            }
            // Make sure weights are null if input array is non rational
            if (eCtrlPointForm == IwControlPointFormType.NonRational)
            {
                // A null weight array marks the NURBS as non-rational.
                pWeights = null;
            }

            // Populate the Nurb Curve
            //
            if (NurbsCurve == null)
            {
                NurbsCurve = new IwNurbsCurve(lDegree, pKnots, pCtrlPoints, pWeights);
            }
            else
            {
                // An existing NURBS object is updated in place instead of being replaced.
                NurbsCurve.Degree = lDegree;
                NurbsCurve.Weights = pWeights;
                NurbsCurve.KnotVector = pKnots;
                NurbsCurve.ControlPoints = pCtrlPoints;
            }
            // Only a post-edit notification is sent here.
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }



    }
}
