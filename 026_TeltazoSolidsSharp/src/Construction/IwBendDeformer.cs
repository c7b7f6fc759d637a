/*
 * Bends space around a circular arc: a straight reference segment that starts at a base point is
 * mapped onto an arc fitted through three picked points. Points past the segment's end follow a
 * straight run that is turned by the bend angle. The constructor fits the arc, may snap its sweep
 * angle to a multiple of a step, and derives the arc length, reference vector and extended line
 * that DeformPoint later reads. WriteToDB and ReadFromDB store and restore those properties in one
 * fixed order, so a stored bend is used without fitting the arc again. DeformPoint leaves points
 * behind the base point unchanged, wraps points along the segment onto the arc, and rotates points
 * beyond it.
 */
namespace Teltazo.SolidsSharp.Construction
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;
    using Teltazo.SolidsSharp.Curve;

    [Serializable]
    public class IwBendDeformer : IwSpaceDeformer
    {
        /// <summary>
        /// Leaves m_arc null, so DeformPoint returns every point unchanged until a bend is fitted
        /// or read from a database.
        /// </summary>
        public IwBendDeformer()
            : base()
        {
            m_angleDeg = 0;
        }

        /// <summary>
        /// chosenPoints needs at least three entries, read as base point, tangent point and arc
        /// point, in that order.
        /// </summary>
        public IwBendDeformer(IwTArray<IwVector3d> chosenPoints, double snapAngleDeg, double snapAngleToleranceDeg)
            : base()
        {
            m_basePoint = chosenPoints[0];
            m_tangentPoint = chosenPoints[1];
            m_arcPoint = chosenPoints[2];
            // Starts as the picked segment; once the arc is fitted it is rescaled to the arc
            // length.
            m_refLineVector = m_tangentPoint - m_basePoint;

            int useSnap = 0;
            double angleDeg;
            double radius;
            IwAxis2Placement circlePlace;
            bool bSuccess = false;

            // If no arc can be fitted, the constructor returns with m_arc still null, and the
            // deformer then acts as the identity.
            IwGeometryUtilities.CircleArcFromPointsAndTangent(chosenPoints, out circlePlace, out radius, out angleDeg, out bSuccess);
            if (bSuccess == false)
            {
                return;
            }

            double snapMaxAngleDeg = 360;
            double currentAngleDeg = 0;
            IwTArray<double> snapAngleArray = new IwTArray<double>();
            // Snapping stays off unless both the step and the tolerance exceed one degree. The
            // loop adds multiples until the last one passes 360: a step of 90 yields 90, 180, 270,
            // 360 and 450.
            if (snapAngleToleranceDeg > 1 && snapAngleDeg > 1)
            {
                while (currentAngleDeg <= snapMaxAngleDeg)
                {
                    currentAngleDeg = currentAngleDeg + snapAngleDeg;
                    snapAngleArray.Add(currentAngleDeg);
                }
            }

            foreach (double angle in snapAngleArray)
            {
                // The window is open at both ends. For a fitted 87° with step 90 and tolerance 5,
                // 95 > 87 and 85 < 87, so the angle becomes 90. If several multiples match, the
                // last in the list wins.
                if (angle + snapAngleToleranceDeg > angleDeg && angle - snapAngleToleranceDeg < angleDeg)
                {
                    angleDeg = angle;
                    useSnap = 1;
                }
            }

            m_radius = radius;

            IwVector3d refPoint;
            refPoint = m_arcPoint;
            // An arc point on top of the tangent point stops construction after m_radius is set
            // but before m_arc is, so DeformPoint still returns points unchanged.
            if (refPoint.DistanceBetween(m_tangentPoint) < 1e-12)
            {
                bSuccess = false;
                return;
            }

            double dRefAngle = angleDeg;
            if (bSuccess)
            {
                m_circlePlace = circlePlace;
                // The arc's parameter runs from 0 to the possibly snapped sweep angle, so
                // evaluating at that angle gives the arc's end point.
                m_arc = new IwCircle(circlePlace.Origin, circlePlace.XAxis, circlePlace.YAxis, new IwPeriodicExtent1d(0, angleDeg), radius, 3);

                if (useSnap == 1)
                {
                    IwVector3d refArcPoint = new IwVector3d();
                    dRefAngle = angleDeg;
                    m_arc.EvaluatePoint(dRefAngle, out refArcPoint);
                    m_arcPoint = refArcPoint;
                }

                IwVector3d origRefLineVector = m_refLineVector;
                IwVector3d leftVector, up;
                // The tangent at the arc's end, made unit length and scaled to the original
                // segment length, gives the extended line's offset.
                m_arc.Evaluate1st(m_arc.NaturalInterval.Max, true, out leftVector, out up);
                up.Unitize();

                IwVector3d newExtendedLineVector = m_refLineVector.Length() * up;
                m_extendedLineVector = newExtendedLineVector;
                // Sweep in radians times radius; for example, 90° with radius 10 gives about
                // 15.708.
                m_arcLength = IwMath.DegreesToRadians(angleDeg) * radius;

                origRefLineVector.Unitize();
                m_refLineVector = origRefLineVector;

                // The unit segment direction times the arc length means a line parameter from 0 to
                // 1 covers exactly the length that gets wrapped onto the arc.
                m_refLineVector = m_refLineVector * m_arcLength;

                m_extendedLinePt = m_arcPoint;
                // From here on this property holds a point, the arc point plus the tangent offset,
                // not a direction.
                m_extendedLineVector = m_arcPoint + m_extendedLineVector;
                m_angleDeg = dRefAngle;
            }
        }

        public IwVector3d m_basePoint
        {
            get;
            set;
        }

        public IwVector3d m_tangentPoint
        {
            get;
            set;
        }

        public IwVector3d m_arcPoint
        {
            get;
            set;
        }

        public IwVector3d m_refLineVector
        {
            get;
            set;
        }

        public IwCircle m_arc
        {
            get;
            set;
        }

        public double m_arcLength
        {
            get;
            set;
        }

        public IwVector3d m_extendedLinePt
        {
            get;
            set;
        }

        public IwVector3d m_extendedLineVector
        {
            get;
            set;
        }

        public double m_radius
        {
            get;
            set;
        }

        public IwAxis2Placement m_circlePlace
        {
            get;
            set;
        }

        public double m_angleDeg
        {
            get;
            set;
        }

        public double m_angleDiff
        {
            get;
            set;
        }

        /// <summary>
        /// Writes the bend (its points, vectors, lengths, angles and arc, the arc as a persisted curve
        /// field is) for a command that holds it;
        /// <see cref="ReadFromDB"/> reads it back in the same order.
        /// </summary>
        public void WriteToDB(IwDatabaseIO db)
        {
            db.WriteIwVector3d(m_basePoint);
            db.WriteIwVector3d(m_tangentPoint);
            db.WriteIwVector3d(m_arcPoint);
            db.WriteIwVector3d(m_refLineVector);
            db.WriteDouble(m_arcLength);
            db.WriteIwVector3d(m_extendedLinePt);
            db.WriteIwVector3d(m_extendedLineVector);
            db.WriteDouble(m_radius);
            db.ABWriteAxis2PlacementFull(m_circlePlace);
            db.WriteDouble(m_angleDeg);
            db.WriteDouble(m_angleDiff);
            PersistedCollectionLeaves.ReadWrite(typeof(IwCircle), m_arc, db, true);
        }

        public void ReadFromDB(IwDatabaseIO db)
        {
            db.ReadIwVector3d(out IwVector3d basePoint); m_basePoint = basePoint;
            db.ReadIwVector3d(out IwVector3d tangentPoint); m_tangentPoint = tangentPoint;
            db.ReadIwVector3d(out IwVector3d arcPoint); m_arcPoint = arcPoint;
            db.ReadIwVector3d(out IwVector3d refLineVector); m_refLineVector = refLineVector;
            db.ReadDouble(out double arcLength); m_arcLength = arcLength;
            db.ReadIwVector3d(out IwVector3d extendedLinePt); m_extendedLinePt = extendedLinePt;
            db.ReadIwVector3d(out IwVector3d extendedLineVector); m_extendedLineVector = extendedLineVector;
            db.ReadDouble(out double radius); m_radius = radius;
            db.ABReadAxis2PlacementFull(out IwAxis2Placement circlePlace); m_circlePlace = circlePlace;
            db.ReadDouble(out double angleDeg); m_angleDeg = angleDeg;
            db.ReadDouble(out double angleDiff); m_angleDiff = angleDiff;
            // The same helper is called with no instance and the read flag false; its result is
            // cast back to a circle.
            m_arc = (IwCircle)PersistedCollectionLeaves.ReadWrite(typeof(IwCircle), null, db, false);
        }

        /// <summary>
        /// Projects the point onto the reference line to get a parameter origU. A value at or below
        /// 0 leaves the point unchanged, a value up to 1 places it on the arc, and a larger value
        /// places it past the arc's end; the offset from the line travels with the point.
        /// </summary>
        public override IwVector3d DeformPoint(IwVector3d originalPoint)
        {
            double origU;
            IwVector3d t3d;
            t3d = new IwVector3d();
            bool isLine = false;

            // Without a fitted arc there is no bend, so the point is left as is.
            if (m_arc == null)
            {
                return originalPoint;
            }

            // origU is measured in units of m_refLineVector, which has arc length, so it is 0 at
            // the base point and 1 one arc length along the line.
            IwGeometryUtilities.LineClosestPoint(m_basePoint, m_refLineVector, originalPoint, out origU);
            IwVector3d refPoint = m_basePoint + origU * m_refLineVector;
            IwVector3d vec;
            vec = new IwVector3d();

            vec = originalPoint - refPoint;
            IwExtent1d natInterval = m_arc.NaturalInterval;

            if (origU <= 0)
            {
                return originalPoint;
            }
            else
            {
                if (origU <= 1)
                {
                    double arcRadius;
                    IwAxis2Placement arcPlace;
                    IwVector3d arcNormal;
                    arcNormal = new IwVector3d();
                    if (isLine)
                    {
                        arcPlace = new IwAxis2Placement();
                        m_arc.GetCanonical(ref arcPlace, out arcRadius);
                        arcNormal = arcPlace.YAxis;
                        IwSolutionArray solArr = new IwSolutionArray(6);
                        double arcNormalDot = arcNormal.Dot(originalPoint);
                        m_arc.GlobalPropertyAnalysis(m_arc.NaturalInterval, IwCurvePropertyType.PlaneIntersection, arcNormalDot, arcNormal, 1e-12, solArr);
                        if (solArr.Size > 0)
                        {
                            IwSolution sol = solArr[0];
                            double u = sol.m_vStart[0];
                            IwVector3d calcXYZ = new IwVector3d();
                            m_arc.EvaluatePoint(u, out calcXYZ);

                            t3d = calcXYZ + vec;
                            return t3d;
                        }
                    }
                    else
                    {
                        IwVector3d circPoint;
                        circPoint = new IwVector3d();

                        // With origU 0.5 and an arc parameter range of 0 to 90, the arc is
                        // evaluated at 45, its midpoint. The offset vec is rotated about that
                        // point by the negated parameter, so it turns with the arc.
                        m_arc.EvaluatePoint(natInterval.Evaluate(origU), out circPoint);
                        double circAngle = -natInterval.Evaluate(origU);
                        IwAxis2Placement axisAtCenterOfArc;
                        axisAtCenterOfArc = new IwAxis2Placement(circPoint);
                        var circPlace = m_circlePlace;
                        IwVector3d circXAxis = circPlace.ZAxis;
                        // Only prints a warning; the deformation goes on either way.
                        if (circXAxis.IsUnitizedVector() == false)
                        {
                            Console.WriteLine("WARNING: IwBendDeformer.DeformPoint Z Axis Vector is NOT Normalized! {0}", m_circlePlace.XAxis);
                            Console.WriteLine("WARNING: IwBendDeformer.DeformPoint Z Axis Vector is NOT Normalized! {0}", m_circlePlace.YAxis);
                        }
                        axisAtCenterOfArc.RotateAboutAxisAtPointDegrees(circAngle, circPoint, -m_circlePlace.XAxis * m_circlePlace.YAxis);
                        t3d = axisAtCenterOfArc.TransformVector(vec);
                        t3d = circPoint + t3d;
                        return t3d;
                    }
                }
            }
            // Past the segment, angleU is how far beyond its end the point lies. For origU 1.5 the
            // point lands half an arc length beyond the arc point, along the reference vector
            // turned by the full bend angle.
            double refAngle = IwMath.DegreesToRadians(m_angleDeg);

            IwVector3d refArcMidPoint;
            refArcMidPoint = new IwVector3d();
            double angleU = origU - 1;
            refPoint = m_basePoint + origU * m_refLineVector;
            IwAxis2Placement refXPlace = new IwAxis2Placement(m_refLineVector);

            refXPlace.RotateAboutAxisAtPointDegrees(IwMath.RadiansToDegrees(refAngle), refArcMidPoint, m_circlePlace.XAxis * m_circlePlace.YAxis);
            var vRefX = refXPlace.TransformVector(m_refLineVector);
            refArcMidPoint = m_arcPoint + refXPlace.TransformVector(m_refLineVector) * angleU;

            if (isLine)
            {
                IwAxis2Placement refLineAxis;
                double dot;
                refLineAxis = new IwAxis2Placement();
                m_arc.GetCanonical(ref refLineAxis, out dot);
                double refPointU, otherU;
                IwGeometryUtilities.LineLineClosestPoint(m_arcPoint, vRefX, originalPoint, refLineAxis.XAxis, out refPointU, out otherU);
                t3d = refArcMidPoint + refPointU * vRefX + vec;

                return t3d;
            }

            // The offset is turned by the full bend angle about the mapped point, so every point
            // past the arc gets the same rotation.
            IwAxis2Placement p = new IwAxis2Placement(refArcMidPoint);
            p.RotateAboutAxisAtPointDegrees(IwMath.RadiansToDegrees(refAngle), refArcMidPoint, m_circlePlace.XAxis * m_circlePlace.YAxis);
            t3d = p.TransformVector(vec);
            t3d = refArcMidPoint + t3d;

            return t3d;
        }
    }
}
