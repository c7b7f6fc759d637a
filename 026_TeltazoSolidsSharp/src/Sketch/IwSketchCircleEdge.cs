/*
 * Represents a full circle sketch edge defined by a single center vertex, with its radius kept in
 * the edge's double data. It reports no start or end vertex, and ClosestPoint returns an angle in
 * degrees rather than a fraction. UpdateCurve builds a canonical B-spline circle in a fixed frame
 * around the center, keeping the previous curve when the center is missing or the radius is near
 * zero.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketchcircleedge", 1)]
    public class IwSketchCircleEdge : IwSketchEdge
    {
        public IwSketchCircleEdge()
        {
            AllocateDataArrays(10, 10, 10, 0, 0);
        }

        public IwSketchCircleEdge(IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
        {
            Initialize(IwSketchEdgeType.Circle, classType, sketch);
        }

        public override IwSketchEdge Copy()
        {
            IwSketchCircleEdge edge = new IwSketchCircleEdge();
            edge.Initialize(IwSketchEdgeType.Circle, Classification, Sketch);
            edge.CopyDataFrom(this);
            return edge;
        }

        public override bool IsCircle
        {
            get { return true; }
        }

        public override double Radius                                                                                                           
        {
            get { return Doubles[2]; }
            set { Doubles[2] = value; }
        }

        public override IwVector3d CenterOfCircleOrArc
        {
            get
            {
                // The center is the only vertex, so the first element is the whole vertex list.
                return Vertices.FirstElement.Point;
            }
        }

        public override IwSketchVertex CenterVertexOfCircleOrArc
        {
            get
            {
                return Vertices.FirstElement;
            }
        }


        /// <summary>
        /// A full circle has no endpoints, so both StartVertex and EndVertex return null, and
        /// callers must handle that.
        /// </summary>
        public override IwSketchVertex StartVertex
        {
            get
            {
                return null!;
            }
        }

        public override IwSketchVertex EndVertex
        {
            get
            {
                return null!;
            }
        }

        /// <summary>
        /// One center vertex completes the circle.
        /// </summary>
        public override bool NeedsMorePoints()
        {
            if (Vertices.Size >= 1)
                return false;

            return true;
        }

        public override bool CanTakeMorePoints(out bool rbClosedLoop)
        {
            rbClosedLoop = false;
            if (Vertices.Size == 1)
                return false;

            return true;
        }

        /// <summary>
        /// Unlike the arc, the result is in degrees, and clamped is ignored. Example: center
        /// (1,1,0) and pnt (1,-3,0) give direction (0,-1,0), an angle of 270, and pntOnCurve one
        /// radius straight below the center.
        /// </summary>
        public override double ClosestPoint(IwVector3d pnt, out IwVector3d pntOnCurve, bool clamped = false)
        {   // goes around the circle, angle in degrees
            pntOnCurve = IwVector3d.Zero;

            IwVector3d vCenterPoint = CenterOfCircleOrArc;
            double dRadiusOfArc = Radius;

            IwVector3d newDir = (pnt - vCenterPoint);
            if (newDir.Length() < 1.0E-12)
            {
                IwAssert.Fails();   // the point coincides with the center of the circle.
                return 0.0;
            }
            newDir.Unitize();
            IwVector3d startVec = IwVector3d.UnitX;
            IwVector3d normaxis = IwVector3d.UnitZ;
            double dparam = normaxis.CCWPositiveAngleBetweenInDegrees(startVec, newDir);

            pntOnCurve = vCenterPoint + (dRadiusOfArc * newDir);

            return dparam;
        }

        /// <summary>
        /// Uses the same hand-off as the other edges: the old curve is restored on early exit and
        /// disposed after a new circle is built.
        /// </summary>
        public override void UpdateCurve()
        {
            IwCurve? pOldCurve = Curve;
            try
            {
                Curve = null;
                if (Vertices.Size < 1)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }
                IwVector3d vZAxis = new IwVector3d(0.0, 0.0, 1.0);
                IwVector3d vCenterPoint = Vertices[0].Point;
                IwAxis2Placement arcDefinition = new IwAxis2Placement();
                IwVector3d vXAxis = new IwVector3d(1.0, 0.0, 0.0);
                // The radius comes from RadiusOfCirOrArc, not from any vertex distance.
                double dRadius = RadiusOfCirOrArc;
                if (vXAxis.LengthSquared() < 1.0E-24)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }
                // A radius under 1e-12 cannot form a circle, so the old curve stays.
                if (dRadius < 1.0E-12)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }
                vXAxis.Unitize();
                // The frame is fixed to +X and Z × X whatever the vertex data, so the circle's
                // parameter always starts on the +X side of the center.
                IwVector3d vYAxis = vZAxis * vXAxis;
                vYAxis.Unitize();
                arcDefinition.SetCanonical(vCenterPoint, vXAxis, vYAxis);
                IwBSCircle pItrBaseCurve;
                IwBSCircle.CreateCanonical(arcDefinition, dRadius, out pItrBaseCurve);
                Curve = pItrBaseCurve;
                // The trim interval spans the whole natural interval, so the complete circle is
                // used.
                TrimInterval = pItrBaseCurve.NaturalInterval;
            }
            finally
            {
                pOldCurve?.Dispose();
            }
            // Only a freshly built circle gets the GUID attribute, since every early return skips
            // this block.
            if (Curve != null)
            {
                IwGuidAttribute guidAttrib = new IwGuidAttribute(UniqueGUID);
                Curve.AddAttribute(guidAttrib);
            }
        }
    }
}
