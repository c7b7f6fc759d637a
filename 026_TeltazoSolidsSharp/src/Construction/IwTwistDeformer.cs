/*
 * Twists points about an axis through an origin, turning each point by an angle that grows with
 * its position along that axis. DeformPoint projects the point onto a line from the origin to get
 * a parameter, clamps the parameter to the boundary extent, scales the full twist angle by it and
 * rotates the point. WriteToDB and ReadFromDB store and restore the five fields in matching order.
 */
namespace Teltazo.SolidsSharp.Construction
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;

    [Serializable]
    public class IwTwistDeformer : IwSpaceDeformer
    {
        public IwVector3d m_vOrigin;
        public IwVector3d m_vTwistZAxis;
        public IwExtent1d m_vTwistZLimits;
        public double m_dTwistAngleDeg;
        public IwExtent1d m_vTwistBoundary;

        /// <summary>
        /// With angle 0 every point is rotated by zero degrees; the other fields keep their
        /// defaults.
        /// </summary>
        public IwTwistDeformer()
        {
            m_dTwistAngleDeg = 0;
        }

        public IwTwistDeformer(IwVector3d twistOrigin, IwVector3d twistZAxis, IwExtent1d twistZLimits, double twistAngleDeg, IwExtent1d twistBoundary)
        {
            m_vOrigin = twistOrigin;
            m_vTwistZAxis = twistZAxis;
            m_vTwistZLimits = twistZLimits;
            m_dTwistAngleDeg = twistAngleDeg;
            m_vTwistBoundary = twistBoundary;
        }

        /// <summary>
        /// Writes the twist (origin, axis, axis limits, angle, boundary) for a command that holds
        /// it; <see cref="ReadFromDB"/> reads it back in the same order.
        /// </summary>
        public void WriteToDB(IwDatabaseIO db)
        {
            db.WriteIwVector3d(m_vOrigin);
            db.WriteIwVector3d(m_vTwistZAxis);
            db.ABWriteExtent1d(m_vTwistZLimits);
            db.WriteDouble(m_dTwistAngleDeg);
            db.ABWriteExtent1d(m_vTwistBoundary);
        }

        public void ReadFromDB(IwDatabaseIO db)
        {
            // Must read in the same order as WriteToDB writes.
            db.ReadIwVector3d(out m_vOrigin);
            db.ReadIwVector3d(out m_vTwistZAxis);
            db.ABReadExtent1d(out m_vTwistZLimits);
            db.ReadDouble(out m_dTwistAngleDeg);
            db.ABReadExtent1d(out m_vTwistBoundary);
        }

        public double GetAngle()
        {
            return m_dTwistAngleDeg;
        }

        public override IwVector3d DeformPoint(IwVector3d originalPoint)
        {
            IwVector3d zAxisPoint1 = m_vOrigin + m_vTwistZLimits.Min * m_vTwistZAxis;
            IwVector3d zAxisPoint2 = m_vTwistZLimits.Max * m_vTwistZAxis;
            double u;

            // The line runs from the origin toward zAxisPoint2, the axis scaled by the upper
            // limit. Take a boundary of 0 to 1 and an angle of 90: u 0.5 gives 45°, and u 2 clamps
            // to 1 and gives 90°.
            IwGeometryUtilities.LineClosestPoint(m_vOrigin, zAxisPoint2, originalPoint, out u);
            u = m_vTwistBoundary.ClampValue(u);

            var thetaDeg = m_dTwistAngleDeg * u;

            // A placement at the world origin with the world X and Y axes; rotating it turns its
            // transform into the twist rotation about the axis through m_vOrigin.
            IwVector3d zVector1 = new IwVector3d(1, 0, 0);
            IwVector3d zVector2 = new IwVector3d(0, 1, 0);
            IwVector3d test = new IwVector3d(0, 0, 0);
            IwAxis2Placement A = new IwAxis2Placement(test, zVector1, zVector2);
            A.RotateAboutAxisAtPointDegrees(thetaDeg, m_vOrigin, m_vTwistZAxis);
            IwVector3d newPoint;
            A.TransformPoint(originalPoint, out newPoint);
            return newPoint;
        }
    }
}
