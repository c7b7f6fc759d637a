/*
 * Tapers points by scaling the coordinates across one chosen axis of a gizmo frame by two factors,
 * both read from law curves at the point's distance along the center axis. The constructor builds
 * a B-spline law whose control values run 1, 1 + curveAmount, 1, and a linear law that runs from 1
 * to 1 + amount. WriteToDB stores only the constructor's inputs, and ReadFromDB passes them back
 * through the constructor, so both laws are rebuilt. DeformPoint finds the distance, evaluates
 * both laws, moves the point into the gizmo frame, scales the selected coordinates by each factor
 * in turn and maps the result back.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Construction
{
    [Serializable]
    public class IwTaperDeformer : IwSpaceDeformer
    {
        public IwVector3d m_centerAxis { get; set; }
        public IwAxis2Placement m_objectOrigin { get; set; }
        public IwAxis2Placement m_gizmoPlacement { get; set; }
        /// <summary>
        /// The law curves are built from m_amount and m_curveAmount only in the constructor, so
        /// changing these properties afterwards does not change what DeformPoint does.
        /// </summary>
        public double m_amount { get; set; }
        public double m_curveAmount { get; set; }
        public IwVector3d m_midPoint { get; set; }
        public IwBSplineLawCurve m_lawCurve { get; set; }
        public IwLinearLawCurve m_linearLawCurve { get; set; }
        public IwTaperAxisToggle m_axisToggle { get; set; }
        public IwTaperCurveType m_curveType { get; set; }

        /// <summary>
        /// Leaves every property at its default, including both law curves, which DeformPoint
        /// dereferences.
        /// </summary>
        public IwTaperDeformer()
        { 
        }

        public IwTaperDeformer(IwAxis2Placement origin, IwVector3d axis, IwAxis2Placement placement, IwVector3d midPoint, double amount, double curveAmount, IwTaperAxisToggle axisToggle, IwTaperCurveType curveType)
        {
            m_curveType = curveType;
            m_axisToggle = axisToggle;

            // Quadratic (the hard taper) passes 1 and Bezier (the smooth taper) passes 0, the law's
            // blending type. Any other curve type also leaves 0.
            int blendType = 0;
            switch (curveType)
            {
                case IwTaperCurveType.Quadratic:
                    blendType = 1;
                    break;

                case IwTaperCurveType.Bezier:
                    blendType = 0;
                    break;
            }

            // Three knots over [0, 1] with control values 1, 1 + curveAmount, 1: with curveAmount
            // 0.4 the middle control value is 1.4 and both ends stay at 1.
            IwTArray<double> pdKnots = new IwTArray<double>();
            pdKnots.Add(0.0);
            pdKnots.Add(0.5);
            pdKnots.Add(1.0);

            IwTArray<double> pdCoefs = new IwTArray<double>();
            pdCoefs.Add(1.0);
            pdCoefs.Add(1.0 + curveAmount);
            pdCoefs.Add(1.0);

            bool bClamped;
            var curveExtent = new IwExtent1d(0.0, 1.0);
            this.m_lawCurve = new IwBSplineLawCurve(pdKnots, pdCoefs, blendType, curveExtent, out bClamped);

            // Runs from 1.0 at the start of [0, 1] to 1.0 + amount at the end; amount 0.25 ends at
            // 1.25.
            this.m_linearLawCurve = new IwLinearLawCurve(1.0, 1.0 + amount, curveExtent);
            this.m_objectOrigin = origin;
            this.m_centerAxis = axis;
            this.m_gizmoPlacement = placement;
            this.m_amount = amount;
            this.m_curveAmount = curveAmount;
            this.m_midPoint = midPoint;
        }

        /// <summary>
        /// Writes what the taper is made from (the arguments of its constructor, which builds the
        /// law curves from the amounts) for a command that holds it; <see cref="ReadFromDB"/>
        /// makes it again from them.
        /// </summary>
        public void WriteToDB(IwDatabaseIO db)
        {
            // The write order must match ReadFromDB exactly: origin, axis, gizmo placement,
            // midpoint, amount, curve amount, then both enums as ints.
            db.ABWriteAxis2PlacementFull(m_objectOrigin);
            db.WriteIwVector3d(m_centerAxis);
            db.ABWriteAxis2PlacementFull(m_gizmoPlacement);
            db.WriteIwVector3d(m_midPoint);
            db.WriteDouble(m_amount);
            db.WriteDouble(m_curveAmount);
            db.WriteInt((int)m_axisToggle);
            db.WriteInt((int)m_curveType);
        }

        /// <summary>
        /// The ints are cast back to the enums without a range check; an unknown curve type falls
        /// to blending type 0, and an unknown axis toggle matches no branch in DeformPoint, so
        /// points come back unscaled.
        /// </summary>
        public static IwTaperDeformer ReadFromDB(IwDatabaseIO db)
        {
            db.ABReadAxis2PlacementFull(out IwAxis2Placement origin);
            db.ReadIwVector3d(out IwVector3d axis);
            db.ABReadAxis2PlacementFull(out IwAxis2Placement placement);
            db.ReadIwVector3d(out IwVector3d midPoint);
            db.ReadDouble(out double amount);
            db.ReadDouble(out double curveAmount);
            db.ReadInt(out int axisToggle);
            db.ReadInt(out int curveType);
            return new IwTaperDeformer(origin, axis, placement, midPoint, amount, curveAmount, (IwTaperAxisToggle)axisToggle, (IwTaperCurveType)curveType);
        }

        public override IwVector3d DeformPoint(IwVector3d originalPoint)
        {
            var lawValues = new double[5];
            var linearValues = new double[5];
            double dist;

            // Find the distance on the gizmo axis from the center to the point
            IwGeometryUtilities.LineClosestPoint(this.m_gizmoPlacement.Origin, this.m_centerAxis, originalPoint, out dist);

            IwExtent1d curveExtent = new IwExtent1d(0.0, 1.0);

            // dist is used as the law parameter without rescaling, so raw distance along the axis
            // is matched against the laws' [0, 1] extent; only the first entry of each result
            // array is read.
            this.m_lawCurve.Evaluate(dist, curveExtent, false, lawValues);
            var curveFactor = lawValues[0];

            this.m_linearLawCurve.Evaluate(dist, curveExtent, false, linearValues);
            var linearFactor = linearValues[0];

            // Transform point into the gizmo's coordinate system
            var pointPlacement = new IwVector3d();
            // Scaling has to happen in gizmo coordinates, so that the toggle's x, y and z are the
            // gizmo's axes rather than world axes.
            pointPlacement = this.m_gizmoPlacement.InvertPoint3d(originalPoint);

            // Each toggle value matches exactly one block, which scales the coordinates that the
            // toggle's name lists after the axis; the other coordinates are left as they are.
            if (this.m_axisToggle == IwTaperAxisToggle.XAxisYZTaper)
            {
                pointPlacement.y = pointPlacement.y * curveFactor;
                pointPlacement.z = pointPlacement.z * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.XAxisYTaper)
            {
                pointPlacement.y = pointPlacement.y * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.XAxisZTaper)
            {
                pointPlacement.z = pointPlacement.z * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.YAxisXZTaper)
            {
                pointPlacement.x = pointPlacement.x * curveFactor;
                pointPlacement.z = pointPlacement.z * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.YAxisXTaper)
            {
                pointPlacement.x = pointPlacement.x * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.YAxisZTaper)
            {
                pointPlacement.z = pointPlacement.z * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.ZAxisXYTaper)
            {
                pointPlacement.x = pointPlacement.x * curveFactor;
                pointPlacement.y = pointPlacement.y * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.ZAxisXTaper)
            {
                pointPlacement.x = pointPlacement.x * curveFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.ZAxisYTaper)
            {
                pointPlacement.y = pointPlacement.y * curveFactor;
            }

            // The second pass applies the linear factor on top of the first, so the net scale is
            // curveFactor * linearFactor. Example: 1.4 * 1.25 = 1.75. Both passes must use the same axis mapping.
            if (this.m_axisToggle == IwTaperAxisToggle.XAxisYZTaper)
            {
                pointPlacement.y = pointPlacement.y * linearFactor;
                pointPlacement.z = pointPlacement.z * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.XAxisYTaper)
            {
                pointPlacement.y = pointPlacement.y * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.XAxisZTaper)
            {
                pointPlacement.z = pointPlacement.z * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.YAxisXZTaper)
            {
                pointPlacement.x = pointPlacement.x * linearFactor;
                pointPlacement.z = pointPlacement.z * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.YAxisXTaper)
            {
                pointPlacement.x = pointPlacement.x * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.YAxisZTaper)
            {
                pointPlacement.z = pointPlacement.z * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.ZAxisXYTaper)
            {
                pointPlacement.x = pointPlacement.x * linearFactor;
                pointPlacement.y = pointPlacement.y * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.ZAxisXTaper)
            {
                pointPlacement.x = pointPlacement.x * linearFactor;
            }
            if (this.m_axisToggle == IwTaperAxisToggle.ZAxisYTaper)
            {
                pointPlacement.y = pointPlacement.y * linearFactor;
            }

            // Transform point back to TWCS
            return this.m_gizmoPlacement.TransformPoint(pointPlacement);
        }
    }
}
