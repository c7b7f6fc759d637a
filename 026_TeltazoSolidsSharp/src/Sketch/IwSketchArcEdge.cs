/*
 * Represents a circular arc sketch edge built from three vertices in the order start, center, end,
 * with a radius held in the edge's double data. UpdateCurve turns those vertices into a B-spline
 * circle segment, swapping start and end when the orientation is opposite. ClosestPoint projects a
 * point onto the full circle and reports a fraction of a turn. A rebuild keeps the previous curve
 * whenever the vertices are degenerate, and disposes it once it has been replaced or cleared.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketcharcedge", 1)]
    public class IwSketchArcEdge : IwSketchEdge
    {
        public IwSketchArcEdge()
        {
            AllocateDataArrays(10, 10, 10, 0, 0);
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the data arrays exist before
        /// Initialize tags the edge as an arc.
        /// </summary>
        public IwSketchArcEdge(IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
        {
            Initialize(IwSketchEdgeType.Arc, classType, executive);
        }

        public override IwSketchEdge Copy()
        {
            IwSketchArcEdge edge = new IwSketchArcEdge();
            // Initialize runs before CopyDataFrom, so the copy already has its type,
            // classification and sketch when the data arrives.
            edge.Initialize(IwSketchEdgeType.Arc, Classification, Sketch);
            edge.CopyDataFrom(this);
            return edge;
        }

        public override double Radius
        {
            // UpdateCurve never reads this value; it takes the arc radius from the start-to-center
            // distance instead.
            get { return Doubles[2]; }
            set { Doubles[2] = value; }
        }

        public override IwVector3d CenterOfCircleOrArc 
        {
            get { 
                // With the usual three vertices, the next-to-last one is index 1, the center. The
                // size is not checked here, unlike in CenterPointVertex.
                return Vertices.NextToLastElement.Point;
            }
        }

        public override IwSketchVertex CenterVertexOfCircleOrArc
        {
            get
            {
                return Vertices.NextToLastElement;
            }
        }

        public override bool IsArc
        {
            get { return true; }
        }

        /// <summary>
        /// An arc is complete once start, center and end are all present.
        /// </summary>
        public override bool NeedsMorePoints()
        {
            if (Vertices.Size >= 3)
                return false;

            return true;
        }

        public override bool CanTakeMorePoints(out bool rbClosedLoop)
        {
            rbClosedLoop = false;
            if (Vertices.Size == 3)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the center vertex only when exactly three vertices exist, and null otherwise.
        /// </summary>
        public IwSketchVertex CenterPointVertex()
        {
            IwTArray<IwSketchVertex> aVertices = Vertices;
            int nSize = aVertices.Size;
            if (nSize == 3)
                return aVertices[1];
            else
                return null!;
        }

        /// <summary>
        /// Example: center (0,0,0), radius 2 and pnt (0,5,0) give direction (0,1,0). That is a
        /// counterclockwise angle of 90 degrees from +X about +Z, so the result is 0.25 and
        /// pntOnCurve is (0,2,0).
        /// </summary>
        public override double ClosestPoint(IwVector3d pnt, out IwVector3d pntOnCurve, bool clamped = false)
        {   // goes around the circle 0 to 1
            pntOnCurve = IwVector3d.Zero;

            IwVector3d vCenterPoint = CenterOfCircleOrArc;
            double dRadiusOfArc = Radius;

            IwVector3d newDir = (pnt - vCenterPoint);
            // A point on the center has no direction, so the call asserts and returns 0, leaving
            // pntOnCurve at zero.
            if(newDir.Length() < 1.0E-12)
            {
                IwAssert.Fails();   // the point coincides with the center of the circle.
                return 0.0;
            }
            newDir.Unitize();
            IwVector3d startVec = IwVector3d.UnitX;
            IwVector3d normaxis = IwVector3d.UnitZ;
            double dparam = normaxis.CCWPositiveAngleBetweenInDegrees(startVec, newDir);

            pntOnCurve = vCenterPoint + (dRadiusOfArc * newDir);

            if(clamped == true)
            {   // the parameter must be on the arc, not around the full circle
                // Clamped angles are measured from the start vector, not from +X. A direction
                // inside the counterclockwise sweep from start to end yields its angle over 360;
                // otherwise the value from CCWAngleBetweenInDegrees is used.
                IwVector3d sv = Vertices.FirstElement.Point - Vertices.NextToLastElement.Point;
                IwVector3d ev = Vertices.LastElement.Point - Vertices.NextToLastElement.Point;
                double dbaseAngle = 0.0;
                double dcwSweepAngle = normaxis.CCWPositiveAngleBetweenInDegrees(sv, ev);
                double dparamAngle = normaxis.CCWPositiveAngleBetweenInDegrees(sv, newDir);
                double dFinalSweepAngle = normaxis.CCWAngleBetweenInDegrees(sv, newDir);
                if(dbaseAngle <= dparamAngle && dparamAngle <= dcwSweepAngle)
                {
                    return dparamAngle/360.0;
                }
                return dFinalSweepAngle/360.0;
            }
            return dparam/360.0;
        }

        /// <summary>
        /// Returns the counterclockwise angle in radians from baseVec to angleVec about +Z,
        /// shifting atan2's range up by pi. Example: base (1,0,0) and angle (0,-1,0) give cross
        /// (0,0,-1), detR 1 and detA 0. Then atan2(1,-0) is pi/2, so the result is 3pi/2, or 270
        /// degrees.
        /// </summary>
        double DirectionalAngle(IwVector3d baseVec, IwVector3d angleVec)
        {
            // Used by the B-spline circle arc routine
            double detA = baseVec.Dot(angleVec);
            IwVector3d u = new IwVector3d(0.0, 0.0, 1.0);
            IwVector3d crossV;
            baseVec.CrossProduct(angleVec, out crossV);
            double detR = -u.Dot(crossV);
            return Math.Atan2(detR, -detA) + Math.PI;
        }

        /// <summary>
        /// The previous curve is held in pOldCurve and Curve is cleared. Each early exit puts the
        /// old curve back and nulls the local so the finally block does not dispose it. Reaching
        /// the end of the try disposes the old curve.
        /// </summary>
        public override void UpdateCurve()
        {
            IwCurve? pOldCurve = Curve;
            try
            {
                Curve = null;
                int nSize = Vertices.Size;
                if (nSize < 3)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }
                IwVector3d vStart = Vertices[0].Point;
                IwVector3d vPoint3 = Vertices[1].Point;
                IwVector3d vEnd = Vertices[2].Point;
                // Swapping the ends reverses the direction in which the arc sweeps around the
                // center.
                if (Orientation == IwOrientationType.OppositeOrientation)
                {
                    IwMath.Swap<IwVector3d>(ref vStart, ref vEnd);
                }
                // Start and end within 1e-12 of each other, or a center within 1e-6 of the end,
                // cannot define an arc, so the old curve is kept.
                if (vStart.DistanceBetweenSquared(vEnd) < 1.0E-24
                    || vPoint3.DistanceBetween(vEnd) < 1.0E-06)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }
                double startT;
                double middleT;
                // The first output is compared against a length tolerance, and the second must lie
                // strictly between 0 and 1. When both hold, the center sits on the start-to-end
                // segment and the arc is built as a half circle.
                IwGeometryUtilities.SegmentPointDistance(vStart, vEnd, vPoint3, out startT, out middleT);

                // The tolerance grows with vStart.MaxDimension, so the test stays relative to the
                // size of the coordinates.
                double dLinTol = 1.0E-06 * (1.0 + vStart.MaxDimension);
                if (startT < dLinTol && middleT > 1.0E-12 && middleT < 0.999999999999)
                {
                    IwVector3d vZAxis = new IwVector3d(0.0, 0.0, 1.0);
                    IwAxis2Placement arcDefinition = new IwAxis2Placement();
                    IwVector3d vNorm = (vStart - vPoint3);
                    double d = vNorm.Length();
                    if (vNorm.LengthSquared() < 1.0E-24)
                    {
                        Curve = pOldCurve;
                        pOldCurve = null;
                        return;
                    }
                    vNorm.Unitize();
                    // vCross is perpendicular to both +Z and the start direction, and serves as
                    // the frame's Y axis.
                    IwVector3d vCross = vZAxis * vNorm;
                    vCross.Unitize();
                    // A half circle can bulge to either side, so the old curve's start derivative
                    // (aEval[1]) picks the side, keeping it stable across rebuilds.
                    if (pOldCurve != null)
                    {
                        IwVector3d[] aEval = new IwVector3d[2];
                        pOldCurve.Evaluate(pOldCurve.NaturalInterval.Min, 1, true, aEval);
                        if (aEval[1].Dot(vCross) < 0.0)
                        {
                            vCross = -vCross;
                        }
                    }
                    // The frame origin is the center and its X axis points at the start, so angle
                    // 0 is the start point and 180 degrees lands diametrically opposite.
                    arcDefinition.SetCanonical(vPoint3, vNorm, vCross);
                    IwBSCircle pItrBaseCurve = new IwBSCircle(arcDefinition.Origin, arcDefinition.XAxis, arcDefinition.YAxis,
                        new IwExtent1d(0.0, 180.0), d, 3);
                    if (pItrBaseCurve != null)
                    {
                        Curve = pItrBaseCurve;
                        TrimInterval = pItrBaseCurve.NaturalInterval;
                    }
                    else
                        return;
                }
                else
                {
                    IwAxis2Placement arcDefinition = new IwAxis2Placement();
                    IwVector3d vNorm = (vStart - vPoint3);
                    IwVector3d vZAxis = new IwVector3d(0.0, 0.0, 1.0);
                    double d = vNorm.Length();
                    if (vNorm.LengthSquared() < 1.0E-24)
                    {
                        Curve = pOldCurve;
                        pOldCurve = null;
                        return;
                    }
                    vNorm.Unitize();
                    IwVector3d vCross = vZAxis * vNorm;
                    vCross.Unitize();
                    arcDefinition.SetCanonical(vPoint3, vNorm, vCross);
                    IwVector3d vDir1 = (vStart - vPoint3);
                    IwVector3d vDir2 = (vEnd - vPoint3);
                    vDir1.Unitize();
                    vDir2.Unitize();
                    // Example: start direction (1,0,0) and end direction (0,1,0) give 90 degrees,
                    // a quarter arc counterclockwise from the start; an end direction of (0,-1,0)
                    // would give 270.
                    double cwSum = IwMath.RadiansToDegrees(DirectionalAngle(vDir1, vDir2));
                    // A near-zero sweep returns with Curve still null, and the finally block still
                    // disposes the old curve.
                    if (Math.Abs(cwSum) < 1.0E-12)
                        return;
                    IwBSCircle pItrBaseCurve = new IwBSCircle(arcDefinition.Origin, arcDefinition.XAxis, arcDefinition.YAxis,
                        new IwExtent1d(0.0, cwSum), d, 3);
                    if (pItrBaseCurve != null)
                    {
                        Curve = pItrBaseCurve;
                        TrimInterval = pItrBaseCurve.NaturalInterval;
                    }
                    else
                        return;
                }
            }
            finally
            {
                pOldCurve?.Dispose();
            }
            // Reached only after a curve is built, since every return inside the try skips it; the
            // attribute carries the edge's GUID onto the new curve.
            if (Curve != null)
            {
                IwGuidAttribute guidAttrib = new IwGuidAttribute(UniqueGUID);
                Curve.AddAttribute(guidAttrib);
            }
        }
    }
}
