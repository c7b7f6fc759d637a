/*
 * Walks a chain of points across a mesh in small steps, snapping each step to the mesh with
 * ClosestPoint and steering the next one. A walk ends when it falls back to its start, gets
 * farther from the start than a set distance, or its summed turning angle grows too large. In
 * point-to-point mode each step is steered halfway between straight on from the start and straight
 * at the end point. CanWalkBetweenPointsOnMesh starts two such walks, one from each end, and
 * reports success when their stepped points meet. CanCircularWalkBetweenPointsOnMeshWithNormal
 * instead fires rays from the midpoint through a half turn to trace an arc over the mesh.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    public class IwStepAlongMesh
    {

        public IwTArray<IwVector3d> m_steppedPoints;
        public double m_maxDistanceToStart;
        public double m_minDistanceToStart;
        /// <summary>
        /// Turning limit in degrees; both constructors replace this default.
        /// </summary>
        public double m_maxTurningAngle = 30;

        public IwMesh m_mesh;
        public bool m_pointToPointStepping;
        public bool m_doneStepping;
        public double m_tolerance;
        public IwVector3d m_startPntOnMesh;
        public IwVector3d m_endPntOnMesh;
        public IwVector3d m_startDirection;
        public double m_currentAngle;
        public double m_currentDistanceToStart;
        /// <summary>
        /// Unit of length for MakeStep: its step size is a fraction of this distance.
        /// </summary>
        public double m_edgeDistance;

        /// <summary>
        /// Point-to-point mode: steps are scaled by the start-to-end distance. m_minDistanceToStart
        /// stays 0, so the turning limit applies from the first step.
        /// </summary>
        public IwStepAlongMesh(IwMesh mesh, IwVector3d startPntOnMesh, IwVector3d endPntOnMesh, double maxTurnAngle, double maxDistance, bool pointStepping)
        {
            this.m_mesh = mesh;
            this.m_tolerance = 1e-12;
            this.m_edgeDistance = startPntOnMesh.DistanceBetween(endPntOnMesh);
            this.m_pointToPointStepping = true;
            this.m_startPntOnMesh = startPntOnMesh;
            this.m_endPntOnMesh = endPntOnMesh;
            this.m_startDirection = this.m_endPntOnMesh - this.m_startPntOnMesh;
            this.m_startDirection.Unitize();
            this.m_maxTurningAngle = maxTurnAngle;
            this.m_maxDistanceToStart = maxDistance;

            this.m_steppedPoints = new IwTArray<IwVector3d>();
            this.m_steppedPoints.Add(this.m_startPntOnMesh);
        }


        /// <summary>
        /// Direction mode: the direction's length, taken before unitizing, scales the steps, so
        /// length 2 and a fraction of 0.25 give steps of 0.5. A zero-length direction gives
        /// zero-length steps.
        /// </summary>
        public IwStepAlongMesh(IwMesh mesh, IwVector3d startPntOnMesh, IwVector3d startDirection, double maxTurnAngle, double maxDistance, double minDistance)
        {
            this.m_pointToPointStepping = false;
            this.m_mesh = mesh;
            this.m_tolerance = 1e-12;
            this.m_startPntOnMesh = startPntOnMesh;
            this.m_startDirection = startDirection;
            this.m_edgeDistance = startDirection.Length();
            this.m_startDirection.Unitize();
            this.m_maxTurningAngle = maxTurnAngle;
            this.m_maxDistanceToStart = maxDistance;
            this.m_minDistanceToStart = minDistance;

            this.m_steppedPoints = new IwTArray<IwVector3d>();
            this.m_steppedPoints.Add(this.m_startPntOnMesh);
        }

        public static bool IntersectBetweenPointsOnMeshWithNormal(IwMesh mesh, double tolerance, IwVector3d startPoint, IwVector3d endPoint, int numberSteps, double maxDistance, IwVector3d normal, IwTArray<IwVector3d> pointsOnMesh)
        {
            return false;
        }

        public static bool CanCircularWalkBetweenPointsOnMeshWithNormal(IwMesh mesh, double tolerance, IwVector3d startPoint, IwVector3d endPoint, int numberSteps, double maxDistance, IwVector3d normal, IwTArray<IwVector3d> pointsOnMesh)
        {
            // This product is the rotation axis for the sweep below; a squared length under 1e-24
            // means the normal is parallel to the chord, or the points coincide, and no sweep
            // exists.
            IwVector3d cross = normal * (endPoint - startPoint);
            if (cross.LengthSquared() < 1e-24)
            {
                // cannot go between points
                return false;
            }

            cross.Unitize();

            IwVector3d middle = (startPoint + endPoint) / 2;

            double betweenPointsDist = startPoint.DistanceBetween(endPoint);
            bool rayFound;
            IwVector3d middleWithNormal;
            // Searches up and down the normal from the midpoint, reaching at most 30 times the
            // point spacing, for the mesh surface.
            mesh.RayFireUpDownOnMesh(middle, normal, tolerance, betweenPointsDist * 30, out rayFound, out middleWithNormal);

            if (!rayFound)
            {
                return false;
            }

            IwVector3d normalDirection = middleWithNormal - middle;
            // If the surface lies against the normal, the axis is reversed so the sweep turns
            // toward the side where the mesh was found.
            if ((normalDirection).Dot(normal) < 0)
            {
                cross = -cross;
            }

            // Going via the hit point is treated as the shortest arc, so if even that exceeds
            // maxDistance no arc can fit.
            if (startPoint.DistanceBetween(middleWithNormal) + endPoint.DistanceBetween(middleWithNormal) > maxDistance)
            {
                return false;
            }

            pointsOnMesh.Add(startPoint);

            // The end-to-start vector is rotated about the axis to give each ray direction.
            IwVector3d oldPoint = startPoint - endPoint;

            double distanceSoFar = 0;
            for (int s = 1; s < numberSteps; ++s)
            {
                // Intermediate angles only, since the ends are added directly; with numberSteps 4
                // the rays are at 45, 90 and 135 degrees.
                double ang = 180.0 * s / numberSteps;
                IwAxis2Placement trans = new IwAxis2Placement(false);
                trans.RotateAboutAxisDegrees(ang, cross);
                IwVector3d newPoint = trans.TransformVector(oldPoint);
                if (newPoint.LengthSquared() < 1e-24)
                {
                    continue;
                }

                newPoint.Unitize();

                bool foundNewPoint;
                IwVector3d newPointOnMesh;
                IwVector3d newPointNormal;
                int newPointFace;
                // Each ray starts at the midpoint and reaches at most maxDistance; the running
                // length adds each hit's distance from the previous point.
                mesh.RayFireOnMesh(middle, newPoint, maxDistance, tolerance, out foundNewPoint, out newPointOnMesh, out newPointNormal, out newPointFace);

                if (foundNewPoint)
                {
                    distanceSoFar += newPointOnMesh.DistanceBetween(pointsOnMesh.LastElement);
                    if (distanceSoFar > maxDistance)
                    {
                        return false;
                    }

                    pointsOnMesh.Add(newPointOnMesh);
                }
                else
                {
                    return false;
                }
            }

            // Earlier false returns leave any points already added in pointsOnMesh.
            pointsOnMesh.Add(endPoint);

            return true;
        }

        public static bool CanWalkBetweenPointsOnMesh(IwMesh mesh, IwVector3d startPoint, IwVector3d endPoint, int numberSteps, double stepSize, double maxDistance, double maxAngleDeg)
        {
            IwVector3d distVec = endPoint - startPoint;
            // Points closer than one hundredth of maxDistance count as connected without walking.
            if (distVec.Length() < (maxDistance / 100))
            {
                return true;
            }

            // Meeting tolerance is 10% of the gap: points 5 apart must come within 0.5.
            double tolerance = distVec.Length() * .1;

            IwStepAlongMesh walkStart = new IwStepAlongMesh(mesh, startPoint, endPoint, maxAngleDeg, maxDistance, true);
            IwStepAlongMesh walkEnd = new IwStepAlongMesh(mesh, endPoint, startPoint, maxAngleDeg, maxDistance, true);

            // MakeStep does not check m_doneStepping, so a finished walker keeps stepping until
            // both are done or numberSteps runs out.
            for (int s = 0; s < numberSteps; ++s)
            {
                walkStart.MakeStep(stepSize);
                walkEnd.MakeStep(stepSize);
                if (walkStart.DoesConnectTo(walkEnd, tolerance))
                {
                    return true;
                }
                if (walkStart.m_doneStepping && walkEnd.m_doneStepping)
                {
                    break;
                }
            }

            return false;
        }

        public void MakeStep(double stepSizePercentageOfEdgeLength, IwVector3d? steppingPlane = null)  // default so not have 2 methods to override
        {
            // A fraction of the edge distance, for example 0.1 of 10 gives a step of 1 along the
            // current direction.
            double stepSize = stepSizePercentageOfEdgeLength * this.m_edgeDistance;
            IwVector3d stepToHere = this.m_steppedPoints.LastElement + (stepSize * this.m_startDirection);
            IwVector3d nextPointOnMesh;
            bool found;
            // If no closest point is found, the raw unsnapped point is kept.
            this.m_mesh.ClosestPoint(stepToHere, this.m_tolerance, out found, out nextPointOnMesh);
            if (!found)
            {
                nextPointOnMesh = stepToHere;
            }

            this.m_steppedPoints.Add(nextPointOnMesh);

            // would rather do this in the choose direction class (override through polymorphism or some other design)
            IwVector3d distToStartVector = this.m_steppedPoints.LastElement - this.m_steppedPoints.FirstElement;
            double distToStart = distToStartVector.Length();
            if (distToStart < this.m_tolerance)
            {
                // back to start so delete this step since made no progress
                this.m_steppedPoints.RemoveLast();
                this.m_doneStepping = true;
                return;
            }

            if (distToStart > this.m_maxDistanceToStart)
            {
                // over max path length so delete this step
                this.m_steppedPoints.RemoveLast();
                this.m_doneStepping = true;
                return;
            }

            double totalAngle = 0;
            // The turning angle is summed over the whole path on every step, and segments shorter
            // than the tolerance are skipped because their direction is undefined.
            for (int i = 2; i < this.m_steppedPoints.Size; ++i)
            {
                IwVector3d v1 = this.m_steppedPoints[i - 1] - this.m_steppedPoints[i - 2];
                IwVector3d v2 = this.m_steppedPoints[i] - this.m_steppedPoints[i - 1];
                if (
                        !(v1.Length() < this.m_tolerance) && !(v2.Length() < this.m_tolerance)
                    )
                {
                    double angle = v1.AngleBetweenInDegrees(v2);
                    totalAngle += angle;
                }
            }

            // The turning limit only applies once the walk is beyond m_minDistanceToStart, so
            // sharp early turns near the start are allowed.
            if (totalAngle > this.m_maxTurningAngle && distToStart > this.m_minDistanceToStart)
            {
                // turned too much; consider this path done by deleting this step
                this.m_steppedPoints.RemoveLast();
                this.m_doneStepping = true;
                return;
            }

            this.m_currentAngle = totalAngle;
            this.m_currentDistanceToStart = distToStart;

            // Adding two unit vectors gives their bisector: away from the start and toward the
            // end, so the walk bends toward the end point.
            if (this.m_pointToPointStepping)
            {
                distToStartVector.Unitize();
                IwVector3d toStepTo = this.m_endPntOnMesh - this.m_steppedPoints.LastElement;
                toStepTo.Unitize();
                distToStartVector += toStepTo;
            }

            // take off the component that is not on the stepping plane
            if (steppingPlane.HasValue)
            {
                IwVector3d proj;
                IwGeometryUtilities.VectorProjectToPlane(distToStartVector, (IwVector3d)steppingPlane, out proj);
                distToStartVector = proj;
            }

            distToStartVector.Unitize();
            this.m_startDirection = distToStartVector;
        }

        /// <summary>
        /// Compares every pair of points, so the cost grows with the product of the two path
        /// lengths.
        /// </summary>
        public bool DoesConnectTo(IwStepAlongMesh other, double tolerance)
        {
            foreach (IwVector3d me in this.m_steppedPoints)
            {
                foreach (IwVector3d them in other.m_steppedPoints)
                {
                    if (me.DistanceBetween(them) < tolerance)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
