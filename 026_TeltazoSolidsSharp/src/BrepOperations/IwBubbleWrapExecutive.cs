/*
 * Covers a face's surface with circular nodes whose neighbours are meant to touch, and records
 * which nodes are adjacent as edges of a rectangle poly-brep face built over the surface's UV
 * domain. The constructor copies the surface and builds that rectangle. DoBubbleWrapping then
 * places a node at FirstPoint, grows a second one toward SecondPoint, and hands off to
 * GrowBubbleEdges, which keeps choosing the edge of OuterFace with the smallest CCW angle and
 * tries to fit a new node tangent to the two or three nodes around it. Each candidate centre comes
 * from a circle–circle tangency solve in a local plane, is projected back onto Surface, and is
 * also checked against OffsetSurface when one is set. VertexToNodeMap ties poly vertices to nodes
 * and is read throughout, and new nodes are linked to close neighbours with manifold edges on
 * OuterFace.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// State builds up in Poly and VertexToNodeMap across calls, so each growth step works from
    /// every node placed before it.
    /// </summary>
    public class IwBubbleWrapExecutive
    {
        public IwFace FaceToWrap { get; set; }
        /// <summary>
        /// Box of the face's surface over the face's UV domain; it sizes the cutting planes made in
        /// CreateCurveBetweenTwoUVPoints.
        /// </summary>
        private IwExtent3d FaceToWrapBoundingBox { get; set; }
        /// <summary>
        /// Copy of the face's surface made in the constructor; every drop, evaluation and normal
        /// query in the growth code goes through it.
        /// </summary>
        public IwSurface Surface { get; set; }
        /// <summary>
        /// Optional second surface; where it is non-null, distances and projections are computed on
        /// it too and the more favourable result is kept, and where it is null those branches are
        /// skipped.
        /// </summary>
        public IwSurface OffsetSurface { get; set; }
        public IwPolyBrep Poly { get; set; }
        /// <summary>
        /// Set in the constructor to the first edge of the rectangle face; OuterFace is read from
        /// it on each access, and only edges of that face are grown.
        /// </summary>
        public IwPolyEdge OuterEdge { get; set; }
        public IwPolyFace OuterFace => OuterEdge.PolyFace;

        private IwVector3d FirstPoint { get; set; }
        private IwVector3d SecondPoint { get; set; }
        public double CentroidDistance { get; set; }
        /// <summary>
        /// Lower clamp on a top node's radius in CanMakeThreeNodeTangency; hitting it after the
        /// sixth inner pass of any outer pass but the first sets radiusHasShrunk.
        /// </summary>
        public double MinNodeRadius { get; set; }
        /// <summary>
        /// Upper clamp on a top node's radius in CanMakeThreeNodeTangency; hitting it after the
        /// sixth inner pass of any outer pass but the first sets radiusHasGrown.
        /// </summary>
        public double MaxNodeRadius { get; set; }
        /// <summary>
        /// Base tolerance for tangency and convergence tests, 1% of the spacing: with
        /// CentroidDistance 10 it is 0.1, and the callers use fractions of it such as 0.001 or
        /// 0.00001.
        /// </summary>
        public double MaxErrorDistance => CentroidDistance * 0.01;

        /// <summary>
        /// Extra slack beyond the sum of two radii within which nodes still get linked; with
        /// CentroidDistance 10 this is 4, so two radius-5 nodes link when their centres are under
        /// 14 apart.
        /// </summary>
        public double MaxGapBetweenConnectwedNodes => CentroidDistance / 2.5;
        /// <summary>
        /// Maps poly vertices to their nodes; callers test lookups for null before use, and a
        /// vertex without a node is passed over in those places.
        /// </summary>
        public IwDictionary<IwPolyVertex, IwBubbleNode> VertexToNodeMap = new IwDictionary<IwPolyVertex, IwBubbleNode>();

        public IwBubbleWrapExecutive(
            IwFace faceToWrap,
            double centroidDistance,
            IwVector3d point1,
            IwVector3d point2)
        {
            FaceToWrap = faceToWrap;
            CentroidDistance = centroidDistance;
            FirstPoint = point1;
            SecondPoint = point2;

            // Work is done on the copy, so FaceToWrap's own surface is only read for its bounding
            // box.
            faceToWrap.Surface.Copy(out var s);
            Surface = s;
            var bbox = new IwExtent3d();
            faceToWrap.Surface.CalculateBoundingBox(faceToWrap.UVDomain, ref bbox);
            FaceToWrapBoundingBox = bbox;
            // Tolerance scales with the face size: a diagonal of 100 gives 1e-4 for the poly-brep.
            var tol = bbox.DiagonalVector.Length() * 1e-6;

            var domain = Surface.NaturalUVDomain;
            // The rectangle extends past the natural UV domain, so nodes whose UV falls a little
            // outside it still sit inside the outer face.
            domain.ExpandRelative(.5);
            var axisPlacement = new IwAxis2Placement(domain.Min, IwVector3d.UnitX, IwVector3d.UnitY);
            Poly = new IwPolyBrep(tol);
            // The rectangle's corner is at the expanded domain's minimum and its sides follow the
            // UV axes, with width and height taken from the domain diagonal.
            Poly.CreateRectangle(tol, domain.DiagonalVector.x, domain.DiagonalVector.y, axisPlacement, false, out var polyFace, null, null);
            OuterEdge = polyFace.GetFirstPolyEdge();
        }

        /// <summary>
        /// Places a second node a geodesic-like distance of CentroidDistance from node, measured
        /// along the surface section that runs in the uvVec direction, and links the two vertices
        /// with an edge on OuterFace. With radius CentroidDistance/2 for both, the two nodes end up
        /// touching. The method returns silently when no section curve or no distance solution is
        /// found.
        /// </summary>
        public void GrowBubbleNode(
            IwBubbleNode node,
            double nodeRadius,
            IwVector2d uvVec)
        {
            // The section curve comes back oriented from the node toward the target, with
            // interval.Min at the node's parameter.
            var curve = CreateCurveBetweenTwoUVPoints(Surface, node.UVPoint, node.UVPoint + uvVec, out var interval);
            if (curve == null)
            {
                return;
            }
            // Only the curve's start is cut back to the node's parameter, so the distance search
            // can run past the target point to the natural end.
            var trimInterval = curve.NaturalInterval;
            trimInterval.Min = interval.Min;
            curve.Trim(ref trimInterval);

            var startPoint = curve.StartPoint;
            var solutions = new IwSolutionArray(4);
            var pointArray = new IwVector3d[]{startPoint};
            // Looks for the point on the trimmed curve that lies CentroidDistance from its start
            // point, using the face tolerance.
            curve.GlobalPropertyAnalysis(
                trimInterval,
                IwCurvePropertyType.AtGivenDistance,
                CentroidDistance,
                pointArray,
                FaceToWrap.Tolerance,
                solutions);

            double param = 0;
            // Only the first solution is used; with none, no node is created.
            if (solutions.Size > 0)
            {
                var solution = solutions[0];
                param = solution.StartValues[0];
            }
            else
            {
                //we have failed
                return;
            }

            curve.EvaluatePoint(param, out IwVector3d pnt);
            // The 3D hit is taken back into the copied surface's UV, which is where nodes keep
            // their positions.
            Surface.DropPoint(pnt, out var projectedUV);
            // When an offset surface exists and a curve can be cut on it, the same step is measured
            // along it, and the projection that lands farther from the start node in UV wins.
            var intervalOffset = default(IwExtent1d);
            var curveOffset = OffsetSurface != null ? CreateCurveBetweenTwoUVPoints(OffsetSurface, node.UVPoint, node.UVPoint + uvVec, out intervalOffset) : null;
            if (curveOffset != null)
            {
                var trimIntervalOffset = curveOffset.NaturalInterval;
                trimIntervalOffset.Min = intervalOffset.Min;
                curveOffset.Trim(ref trimIntervalOffset);

                var startPointOffset = curveOffset.StartPoint;
                var solutionsOffset = new IwSolutionArray(4);
                var pointArrayOffset = new IwVector3d[]{startPointOffset};
                curveOffset.GlobalPropertyAnalysis(
                    trimIntervalOffset,
                    IwCurvePropertyType.AtGivenDistance,
                    CentroidDistance,
                    pointArrayOffset,
                    FaceToWrap.Tolerance,
                    solutionsOffset);

                if (solutionsOffset.Size > 0)
                {
                    var solution = solutionsOffset[0];
                    var paramOffset = solution.StartValues[0];

                    curveOffset.EvaluatePoint(paramOffset, out IwVector3d pntOffset);
                    Surface.DropPoint(pntOffset, out var projectedUVOffset);

                    // Both candidates are compared by UV distance from the start node, not by 3D
                    // distance.
                    var dist = projectedUVOffset.DistanceBetween(node.UVPoint);
                    var distOriginal = projectedUV.DistanceBetween(node.UVPoint);

                    if (dist > distOriginal)
                    {
                        projectedUV = projectedUVOffset;
                    }
                }
            }

            // The node's 3D point is re-evaluated from the chosen UV, so it sits on Surface even
            // if the offset result won.
            Surface.EvaluatePoint(projectedUV, out var pnt3d);

            var newBubbleNode = new IwBubbleNode(this, nodeRadius, pnt3d, projectedUV);

            // The edge is made only if OuterFace allows a manifold edge between the two vertices;
            // otherwise the new node stays unconnected.
            if (OuterFace.CanMakeManifoldEdge(node.Vertex, newBubbleNode.Vertex, out var edge1, out var edge2))
            {
                OuterFace.MakeManifoldEdge(
                    edge1,
                    edge2,
                    true,
                    out _,
                    out _,
                    out _);
            }
        }

        /// <summary>
        /// Finds a centre for a node of desiredRadius that touches the two nodes at the ends of
        /// edge and lies on Surface. It starts from a point in the gap between the two nodes, steps
        /// sideways, then alternates a planar tangency solve with a drop onto the surface for up to
        /// 10 passes. Returns false if the edge is not on OuterFace, a node is missing, a planar
        /// solve fails or no pass converges.
        /// </summary>
        public bool CanComputeEdgeBubblePointWithTwoNodes(
            IwPolyEdge edge,
            double desiredRadius,
            out IwVector3d point3d,
            out IwVector2d uvPoint)
        {
            uvPoint = IwVector2d.Zero;
            point3d = IwVector3d.Zero;
            if (edge.PolyFace != OuterFace)
            {
                return false;
            }
            var leftNode = VertexToNodeMap[edge.StartVertex];
            var rightNode = VertexToNodeMap[edge.EndVertex];
            if (leftNode == null || rightNode == null)
            {
                return false;
            }

            // The seed sits in the middle of the gap between the two circles: centres 10 apart
            // with radii 3 and 4 leave a gap of 3, so the seed lies 3 + 1.5 = 4.5 from the left
            // centre toward the right one.
            var diff = rightNode.Point3D - leftNode.Point3D;
            var nodeRadius1 = leftNode.NodeRadius;
            var nodeRadius2 = rightNode.NodeRadius;
            var dist = diff.Length() - nodeRadius1 - nodeRadius2;
            diff.Unitize();
            var distCorr = nodeRadius1 + 0.5 * dist;
            var pnt3dUVMustBeProjectedTo = leftNode.Point3D + distCorr * diff;

            //new projected uv
            var projectedUV = this.Surface.DropPointLocally(pnt3dUVMustBeProjectedTo, (leftNode.UVPoint + rightNode.UVPoint) / 2, out var dist1);

            // The seed's projection is evaluated back to 3D so the sideways step starts on the
            // surface.
            this.Surface.EvaluatePoint(projectedUV, out var projectedPoint);

            // The plane normal for the solve starts as the average of the two nodes' surface
            // normals; that unscaled average is also kept to be blended in later.
            this.Surface.EvaluateNormal(leftNode.UVPoint, true, true, out var leftNormal);
            this.Surface.EvaluateNormal(rightNode.UVPoint, true, true, out var rightNormal);

            // The edge's binormal, cut down to x and y, is treated as a UV direction and lifted
            // into a 3D tangent at the projected seed.
            var doubleSidedTangentVec = edge.ComputeBinormal();
            var doubleSidedTangentVec2d = new IwVector2d(doubleSidedTangentVec.x, doubleSidedTangentVec.y);
            this.Surface.LiftVector(projectedUV, true, true, doubleSidedTangentVec2d, out var liftedVector);

            var newLocalNormal = (leftNormal + rightNormal)/2;
            var originalNormal = newLocalNormal;
            newLocalNormal.Unitize();
            liftedVector.Unitize();

            // The first guess is 1.5 × desiredRadius along that tangent, for example 7.5 from the
            // seed for a radius of 5.
            var nextGuess = projectedPoint + desiredRadius * 1.5*liftedVector;

            // Each pass solves the tangency in the plane through the current guess, then drops the
            // answer onto Surface.
            for (int i = 0; i < 10; i++)
            {
                if (FindTwoNodeProjectedTangentPoint(
                    nextGuess,
                    newLocalNormal,
                    leftNode,
                    rightNode,
                    nextGuess,
                    desiredRadius,
                    out var tanPoint))
                {
                    //converge us to exact face 
                    this.Surface.DropPoint(tanPoint, out var uvNewPoint);
                    this.Surface.EvaluatePoint(uvNewPoint, out var point3DOnFace);
                    this.Surface.EvaluateNormal(uvNewPoint, true, true, out var normal3DOnSurface);

                    // Converged when the surface point lands within MaxErrorDistance/100 of the
                    // current guess, which is 0.001 for CentroidDistance 10.
                    if (point3DOnFace.DistanceBetween(nextGuess) < MaxErrorDistance/100)
                    {
                        uvPoint = uvNewPoint;
                        point3d = point3DOnFace;
                        return true;
                    }
                    else
                    {
                        // Otherwise the surface point becomes the next guess, and the plane normal
                        // leans 2:1 toward the original average over the local surface normal.
                        nextGuess = point3DOnFace;
                        newLocalNormal = (2*originalNormal + normal3DOnSurface) /3;
                        newLocalNormal.Unitize();
                    }
                }
                else
                {
                    // A failed planar solve ends the search at once, with the out values still
                    // zero.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Solves for the centre of a circle of newCircleRadius that touches both nodes' circles in
        /// the plane through planePoint with normal planeNormal. Each node centre is projected into
        /// that plane first. When OffsetSurface exists, the node's point on the offset is also
        /// projected, and whichever projection is nearer planePoint is used as that node's centre.
        /// </summary>
        public bool FindTwoNodeProjectedTangentPoint(
            IwVector3d planePoint,
            IwVector3d planeNormal,
            IwBubbleNode node1,
            IwBubbleNode node2,
            IwVector3d guessPoint,
            double newCircleRadius,
            out IwVector3d newCircleCenter)
        {
            IwGeometryUtilities.PointProjectToPlane(node1.Point3D, planePoint, planeNormal, out var center1);
            IwGeometryUtilities.PointProjectToPlane(node2.Point3D, planePoint, planeNormal, out var center2);
            if (OffsetSurface != null)
            {
                OffsetSurface.EvaluatePoint(node1.UVPoint, out var pnt1);
                OffsetSurface.EvaluatePoint(node2.UVPoint, out var pnt2);
                IwGeometryUtilities.PointProjectToPlane(pnt1, planePoint, planeNormal, out pnt1);
                IwGeometryUtilities.PointProjectToPlane(pnt2, planePoint, planeNormal, out pnt2);

                var dist1 = center1.DistanceBetween(planePoint);
                var dist2 = center2.DistanceBetween(planePoint);
                var dist1Off = pnt1.DistanceBetween(planePoint);
                var dist2Off = pnt2.DistanceBetween(planePoint);

                // Each node picks independently between its surface and offset projection, so one
                // centre may come from each surface.
                if (dist1Off < dist1)
                {
                    center1 = pnt1;
                }
                if (dist2Off < dist2)
                {
                    center2 = pnt2;
                }
            }
            return FindTwoCircleProjectedTangentPoint(planePoint, planeNormal, center1, node1.NodeRadius, center2, node2.NodeRadius, guessPoint, newCircleRadius, out newCircleCenter);
        }


        /// <summary>
        /// Finds the centre of a circle of newCircleRadius that touches two circles externally in
        /// the given plane. A tangent circle's centre lies radius1 + newCircleRadius from center1
        /// and radius2 + newCircleRadius from center2, so the answer is where those two enlarged
        /// circles cross. Of the two crossings, the one nearer guessPoint is returned.
        /// </summary>
        public bool FindTwoCircleProjectedTangentPoint(
            IwVector3d planePoint,
            IwVector3d planeNormal,
            IwVector3d center1,
            double radius1,
            IwVector3d center2,
            double radius2,
            IwVector3d guessPoint,
            double newCircleRadius,
            out IwVector3d newCircleCenter)
        {
            newCircleCenter = default;
            var array = new IwVector3d[2];
            // Projecting again keeps the method usable with centres that are not already in the
            // plane.
            IwGeometryUtilities.PointProjectToPlane(center1, planePoint, planeNormal, out center1);
            IwGeometryUtilities.PointProjectToPlane(center2, planePoint, planeNormal, out center2);

            // Example: centres 10 apart with radii 3 and 3 and a new radius of 5 give two circles
            // of radius 8, which cross on the perpendicular bisector about 6.24 either side of the
            // centre line.
            IwGeometryUtilities.CircleCoPlanarCircleIntersect(
                planeNormal,
                center1, radius1+newCircleRadius, center2, radius2+newCircleRadius, 1e-12, out var size, array);

            // Any crossing count other than two, such as circles too far apart, leaves
            // newCircleCenter at default and returns false.
            if (size != 2)
            {
                return false;
            }
            var dist2 = guessPoint.DistanceBetween(array[0]);
            var dist1 = guessPoint.DistanceBetween(array[1]);

            if (dist2 < dist1)
            {
                newCircleCenter = array[0];
            }
            else
            {
                newCircleCenter = array[1];
            }

            return true;
        }

        /// <summary>
        /// Fits a node that touches three consecutive nodes: the start of the previous edge (left),
        /// the start of edge (bottom) and the end of edge (right). It first solves a planar
        /// tangency against left and right, drops that onto Surface, then hands off to
        /// CanMakeThreeNodeTangency, which may change the radius. newNodeRadius starts as
        /// desiredRadius and is replaced only on success.
        /// </summary>
        public bool CanComputeEdgeBubblePointWithThreeNodes(
            IwPolyEdge edge,
            double desiredRadius,
            out IwVector3d point3d,
            out IwVector2d uvPoint,
            out double newNodeRadius)
        {
            uvPoint = IwVector2d.Zero;
            point3d = IwVector3d.Zero;
            newNodeRadius = desiredRadius;
            if (edge.PolyFace != OuterFace)
            {
                return false;
            }

            // The clockwise neighbour's start vertex supplies the third node, so the edge must
            // have a neighbour whose start vertex has a node.
            var leftEdge = edge.CWPolyEdge;
            var leftNode = VertexToNodeMap[leftEdge.StartVertex];
            var bottomNode = VertexToNodeMap[edge.StartVertex];
            var rightNode = VertexToNodeMap[edge.EndVertex];

            if (leftNode == null || rightNode == null || bottomNode == null)
            {
                return false;
            }

            var lToR = leftNode.Point3D - rightNode.Point3D;
            var lToP = leftNode.Point3D - bottomNode.Point3D;
            // The direction from the bottom node toward the midpoint of left and right sets where
            // the first centre guess is placed.
            var vecToUse = (leftNode.Point3D + rightNode.Point3D) / 2 - bottomNode.Point3D;
            vecToUse.Unitize();

            // The product of the two vectors from the bottom node, unitized, is used as the plane
            // normal for the first planar solve.
            var normal = lToR * lToP;
            normal.Unitize();

            // The guess starts just touching the bottom node: with bottom radius 5 and
            // desiredRadius 5, it lies 10 along the chosen direction.
            var centerGuess = bottomNode.Point3D + (bottomNode.NodeRadius + desiredRadius) * vecToUse;

            // The solve works in the plane through the bottom node and keeps the crossing nearer
            // the guess.
            if (FindTwoCircleProjectedTangentPoint(
                bottomNode.Point3D,
                normal,
                leftNode.Point3D,
                leftNode.NodeRadius,
                rightNode.Point3D,
                rightNode.NodeRadius,
                centerGuess,
                desiredRadius,
                out var newCenterPointGuess) == false)
            {
                return false;
            }


            // The planar answer is moved onto Surface before the three-node refinement begins.
            this.Surface.DropPoint(newCenterPointGuess, out var newCenterUV);
            this.Surface.EvaluatePoint(newCenterUV, out var newCenter3D);


            if (CanMakeThreeNodeTangency(
                leftNode,
                bottomNode,
                rightNode,
                newCenter3D,
                desiredRadius,
                out var topCircleCenter3D,
                out var topCircleCenterUV,
                out var topNodeCreatedRadius))
            {
                point3d = topCircleCenter3D;
                newNodeRadius = topNodeCreatedRadius;
                uvPoint = topCircleCenterUV;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries to add one node covering edge at about newNodeRadius and returns it, or null when
        /// no position is found or the found one overlaps a valid node on OuterFace. For corner
        /// angles strictly between 70 and 145 degrees the three-node fit is tried first and the
        /// two-node fit next; outside that range only the two-node fit is used.
        /// </summary>
        public IwBubbleNode GrowBubbleEdge(IwPolyEdge edge, double newNodeRadius)
        {
            IwVector3d point3D = IwVector3d.Zero;
            IwVector2d pointUV = IwVector2d.Zero;

            var outSideFacePolyEdgesOfThisEdge = new IwTArray<IwPolyEdge>();
            edge.StartVertex.GetStartingPolyEdges(outSideFacePolyEdgesOfThisEdge);

            var nodeRadiusToUse = newNodeRadius;
            var solutionFound = false;

            // The angle is measured at the edge's start node, between the edge and the previous
            // edge, around that node's surface normal.
            var angle = CalculatePositiveCCWAngleDegOf3DEdge(edge);

            if (angle > 70 && angle < 145)
            {
                if (CanComputeEdgeBubblePointWithThreeNodes(
                    edge,
                    nodeRadiusToUse,
                    out point3D,
                    out pointUV,
                    out nodeRadiusToUse))
                {
                    solutionFound = true;
                }
                else if (CanComputeEdgeBubblePointWithTwoNodes(
                    edge,
                    nodeRadiusToUse,
                    out point3D,
                    out pointUV))
                {
                    solutionFound = true;
                }
            }
            // This two-node attempt is how edges outside the 70–145 range are handled.
            if (!solutionFound &&
                 CanComputeEdgeBubblePointWithTwoNodes(
                        edge,
                        nodeRadiusToUse,
                        out point3D,
                        out pointUV))
            {
                solutionFound = true;
            }

            if (solutionFound)
            {
                // A candidate that cuts into a valid node by more than MaxErrorDistance is
                // dropped, so nothing is added to the poly-brep.
                if (AreNodesLessThanBubbleRadius(point3D, nodeRadiusToUse))
                {
                    return null;
                }

                return MakeNodeCoveringEdge(edge, nodeRadiusToUse, point3D, pointUV);

            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the counter-clockwise angle in degrees, about the surface normal at the edge's
        /// start node, from the direction to the end node to the direction to the start of the
        /// clockwise neighbour. All three vertices must have nodes, since the lookups are used
        /// without null checks.
        /// </summary>
        public double CalculatePositiveCCWAngleDegOf3DEdge(IwPolyEdge edge)
        {
            IwBubbleNode currentBubbleNode = VertexToNodeMap[edge.StartVertex];

            var otherBubbleNode = VertexToNodeMap[edge.EndVertex];
            var testPolyNode = VertexToNodeMap[edge.CWPolyEdge.StartVertex];
            Surface.EvaluateNormal(currentBubbleNode.UVPoint, true, true, out var normal);

            var toTestPolyNode = testPolyNode.Point3D - currentBubbleNode.Point3D;
            var toOtherBubble = otherBubbleNode.Point3D - currentBubbleNode.Point3D;

            return normal.CCWPositiveAngleBetweenInDegrees(toOtherBubble, toTestPolyNode);
        }

        /// <summary>
        /// Creates the node at the given position, marks it invalid if it overlaps a valid node,
        /// and links it to the edge's end nodes and to any other node that is close enough. Invalid
        /// nodes are still added and linked; they are only skipped by the overlap test and coloured
        /// differently in Draw.
        /// </summary>
        public IwBubbleNode MakeNodeCoveringEdge(IwPolyEdge edge, double nodeRadius, IwVector3d point3D, IwVector2d pointUV)
        {
            bool badNode = false;
            if (AreNodesLessThanBubbleRadius(point3D, nodeRadius))
            {
                badNode = true;
            }

            var newBubbleNode = new IwBubbleNode(this, nodeRadius, point3D, pointUV);
            if (badNode)
            {
                newBubbleNode.InvalidNode = true;
            }

            var startNode = VertexToNodeMap[edge.StartVertex];
            var endNode = VertexToNodeMap[edge.EndVertex];

            // Both end nodes use the same linking rule as elsewhere: centre distance below the
            // radius sum plus MaxGapBetweenConnectwedNodes.
            var startNodeDist = newBubbleNode.Point3D.DistanceBetween(startNode.Point3D);
            var endNodeDist = newBubbleNode.Point3D.DistanceBetween(endNode.Point3D);

            //connect it too adjacent bubble nodes
            if (startNodeDist < startNode.NodeRadius + newBubbleNode.NodeRadius + MaxGapBetweenConnectwedNodes)
            {
                if (OuterFace.CanMakeManifoldEdge(startNode.Vertex, newBubbleNode.Vertex, out var e1, out var e2))
                {
                    OuterFace.MakeManifoldEdge(e1, e2, true, out _, out _, out _);
                }
            }

            if (endNodeDist < endNode.NodeRadius + newBubbleNode.NodeRadius + MaxGapBetweenConnectwedNodes)
            {
                if (OuterFace.CanMakeManifoldEdge(endNode.Vertex, newBubbleNode.Vertex, out var e1, out var e2))
                {
                    OuterFace.MakeManifoldEdge(e1, e2, true, out _, out _, out _);
                }
            }

            //connect it to all other near bubble nodes
            ConnectCloseNodes(newBubbleNode, edge);

            return newBubbleNode;
        }

        /// <summary>
        /// Returns true when the point, as the centre of a circle of newNodeRadius, overlaps any
        /// valid node on OuterFace by more than MaxErrorDistance. Vertices with no node and nodes
        /// flagged invalid are skipped.
        /// </summary>
        public bool AreNodesLessThanBubbleRadius(
            IwVector3d potentialNewNodePoint,
            double newNodeRadius)
        {
            foreach (var pv in OuterFace.GetPolyVertices())
            {
                var containedNode = this.VertexToNodeMap[pv];
                if (containedNode != null)
                {
                    if (containedNode.InvalidNode == false)
                    {
                        // Example: radii 5 and 5 with MaxErrorDistance 0.1 count as overlapping
                        // only below 9.9, so touching nodes with a small error still pass.
                        if (containedNode.Point3D.DistanceBetween(potentialNewNodePoint) <
                            newNodeRadius + containedNode.NodeRadius - this.MaxErrorDistance)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Closes gaps around vert: for each edge leaving it, the vertex before vert and the vertex
        /// after it along that edge's loop are linked if they have no edge yet and their nodes are
        /// within the link distance. Both vertices must have nodes, since the lookups are not
        /// null-checked.
        /// </summary>
        public void ConnectAroundVertex(IwPolyVertex vert)
        {
            IwTArray<IwPolyEdge> pvArray = new IwTArray<IwPolyEdge>();
            vert.GetStartingPolyEdges(pvArray);
            foreach (var pe in pvArray)
            {
                var start = pe.CWPolyEdge.StartVertex;
                var end = pe.EndVertex;
                // An existing edge between the pair leaves it untouched, which keeps repeated
                // calls from adding the same link twice.
                start.FindPolyEdgeBetween(end, out var newEdge); 

                if (newEdge == null)
                {
                    var node1 = this.VertexToNodeMap[start];
                    var node2 = this.VertexToNodeMap[end];
                    var nodeGap = node1.Point3D.DistanceBetween(node2.Point3D);
                    var magicNodeDist = node1.NodeRadius + node2.NodeRadius;

                    // Same link test as for new nodes: with radii 5 and 5 and CentroidDistance 10,
                    // the pair is linked below 14.
                    if (nodeGap < magicNodeDist + MaxGapBetweenConnectwedNodes)
                    {
                        if (OuterFace.CanMakeManifoldEdge(start, end, out var e1, out var e2))
                        {
                            OuterFace.MakeManifoldEdge(e1, e2, true, out _, out _, out _);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links a newly placed node into the mesh. It first tidies the neighbourhoods of the
        /// covered edge's two vertices, then checks every poly vertex with a node against the new
        /// node and adds a manifold edge where the nodes are close, no edge exists yet, and
        /// OuterFace allows it.
        /// </summary>
        public void ConnectCloseNodes(IwBubbleNode testNode, IwPolyEdge edgeNodeCovers)
        {
            var polyVerts = Poly.GetPolyVertices();
            var p1 = testNode.Point3D;
            var vert1 = edgeNodeCovers.StartVertex;
            var vert2 = edgeNodeCovers.EndVertex;

            // Running these first lets links that close around the edge ends form before the wider
            // search.
            ConnectAroundVertex(vert1);
            ConnectAroundVertex(vert2);

            foreach (var pv in polyVerts)
            {
                if (pv != testNode.Vertex)
                {
                    var containedNode = this.VertexToNodeMap[pv];
                    if (containedNode != null)
                    {
                        var nodeGap = containedNode.Point3D.DistanceBetween(p1);
                        var magicNodeDist = testNode.NodeRadius + containedNode.NodeRadius;

                        // The slack is the same MaxGapBetweenConnectwedNodes used by the other
                        // link steps.
                        if (nodeGap < magicNodeDist + MaxGapBetweenConnectwedNodes)
                        {
                            testNode.Vertex.FindPolyEdgeBetween(pv, out var newEdge);
                            if (newEdge == null && OuterFace.CanMakeManifoldEdge(pv, testNode.Vertex, out var e1, out var e2))
                            {
                                OuterFace.MakeManifoldEdge(e1, e2, true, out _, out _, out _);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole wrapping: a first node at FirstPoint, a second grown toward SecondPoint,
        /// then edge growth until no edge can be chosen, and finally a redraw.
        /// </summary>
        public void DoBubbleWrapping()
        {
            Surface.DropPoint(FirstPoint, out var uv);
            Surface.DropPoint(SecondPoint, out var uv2);
            // The first node uses FirstPoint as given for its 3D position and its dropped UV; both
            // starting nodes get radius CentroidDistance/2.
            var startBubbleNode = new IwBubbleNode(this, CentroidDistance / 2, FirstPoint, uv);
            // The growth direction is the UV difference from the first point to the second, so the
            // second node lies along the surface section toward SecondPoint.
            var uvvec = uv2 - uv;
            GrowBubbleNode(startBubbleNode, CentroidDistance / 2, uvvec);
            GrowBubbleEdges();

            Gfx.Erase();
            Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Repeatedly grows the non-lamina edge of OuterFace with the smallest CCW angle. Edges
        /// that fail once go into invalidEdges and are not chosen again; the loop ends only through
        /// the break when no edge is left to choose. Afterwards everything is redrawn with the
        /// failed edges in red.
        /// </summary>
        public void GrowBubbleEdges()
        {
            var done = false;
            HashSet<IwPolyEdge> invalidEdges = new HashSet<IwPolyEdge>();
            while (!done)
            {
                done = true;
                // The edge list is read again each pass because growth changes OuterFace.
                var testPolyVertices = OuterFace.GetPolyEdges();


                // The starting minimum is far above any angle in degrees, so the first eligible
                // edge always becomes the candidate.
                var minAngle = 1.7976931348623158e+307;
                IwPolyEdge edgeToGrow = null;

                foreach (var testEdge in testPolyVertices)
                {
                    // Lamina edges are never candidates for growth.
                    if (testEdge.IsLamina() == false)
                    {
                        var polyEdgeToGrow = testEdge;
                        var angle = CalculatePositiveCCWAngleDegOf3DEdge(polyEdgeToGrow);
                        if (angle < minAngle)
                        {
                            // When the smallest-angle edge already failed, its clockwise neighbour
                            // is taken in its place, keeping the original edge's angle as the new
                            // minimum; if that neighbour failed too, the edge is skipped.
                            if (invalidEdges.Contains(polyEdgeToGrow))
                            {
                                polyEdgeToGrow = polyEdgeToGrow.CWPolyEdge;
                                if (invalidEdges.Contains(polyEdgeToGrow))
                                {
                                    continue;
                                }
                            }
                            minAngle = angle;
                            edgeToGrow = polyEdgeToGrow;
                        }
                    }
                }

                if (edgeToGrow == null)
                {
                    break;
                }

                // A success changes the face, and a failure adds to invalidEdges, so the next pass
                // sees a different state.
                if (GrowBubbleEdge(edgeToGrow, CentroidDistance / 2) != null)
                {
                    done = false;
                }
                else
                {
                    invalidEdges.Add(edgeToGrow);
                    done = false;
                }
            }

            Gfx.Erase();
            Draw();
            foreach (var e in invalidEdges)
            {
                Gfx.Red();
                Draw3d(e);
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Refines a top node that touches left, bottom and right nodes, adjusting both its centre
        /// and its radius. Up to 10 outer passes each run up to 10 inner steps that solve pairwise
        /// tangencies in a plane, move the centre to their average, and grow or shrink the radius
        /// by how far the pairwise answers disagree. Once the radius is clamped late in the run, or
        /// an overlap cannot be cleared, it switches to fixed-radius fitting. Returns true with the
        /// centre, UV and radius when the fit is close enough or a fallback path ends, and false
        /// when a planar solve fails or no pass converges.
        /// </summary>
        public bool CanMakeThreeNodeTangency(
            IwBubbleNode leftNode,
            IwBubbleNode bottomNode,
            IwBubbleNode rightNode,
            IwVector3d topNodePointInput,
            double topNodeRadiusInput,
            out IwVector3d topNodePoint,
            out IwVector2d topNodeUV,
            out double topNodeRadius)
        {
            topNodePoint = topNodePointInput;
            topNodeRadius = topNodeRadiusInput;

            topNodeUV = IwVector2d.Zero;
            var radiusHasGrown = false;
            var radiusHasShrunk = false;


            Surface.EvaluateNormal(leftNode.UVPoint, true, true, out var normalLeft);
            Surface.EvaluateNormal(rightNode.UVPoint, true, true, out var normalRight);
            Surface.EvaluateNormal(bottomNode.UVPoint, true, true, out var normalBottom);

            // The starting plane normal is the unitized average of the three nodes' surface
            // normals; it is kept as a reference for blending later.
            var normalTopAvg = (normalLeft + normalRight + normalBottom) / 3;

            normalTopAvg.Unitize();

            var originalNormalTopAvgUnitized = normalTopAvg;

            for (int j = 0; j < 10; j++)
            {
                IwVector3d topNodeSolution;
                for (int i = 0; i < 10; i++)
                {
                    // Grown radius: the centre is held at bottom radius + top radius from the
                    // bottom node and walked onto Surface, for up to 20 steps.
                    if (radiusHasGrown)
                    {
                        var tanNodePoint = topNodePoint;
                        for (int k = 0; k < 20; k++)
                        {

                            var toRadius = tanNodePoint - bottomNode.Point3D;
                            toRadius.Unitize();
                            tanNodePoint = bottomNode.Point3D + (bottomNode.NodeRadius + topNodeRadius) * toRadius;

                            //slight improvement projecting it to the offset
                            if (OffsetSurface != null)
                            {
                                // With an offset, the same step is taken from the bottom node's
                                // offset point toward the dropped UV on the offset, brought back
                                // to Surface, and kept only if it ends farther from the bottom
                                // node.
                                OffsetSurface.EvaluatePoint(bottomNode.UVPoint, out var pntOff1);
                                this.Surface.DropPoint(tanNodePoint, out var uvDrop);
                                OffsetSurface.EvaluatePoint(uvDrop, out var pntOff2);
                                var tangentDir = pntOff2 - pntOff1;
                                tangentDir.Unitize();
                                var tanNodePointOffsetTemp = pntOff1 + (bottomNode.NodeRadius + topNodeRadius) * tangentDir;
                                OffsetSurface.DropPoint(tanNodePointOffsetTemp, out var uvTempOff);
                                this.Surface.EvaluatePoint(uvTempOff, out var newPointOnSurface);

                                var distOriginal = tanNodePoint.DistanceBetween(bottomNode.Point3D);
                                if(newPointOnSurface.DistanceBetween(bottomNode.Point3D) > distOriginal)
                                {
                                    tanNodePoint = newPointOnSurface;
                                }
                            }

                            // Each step drops the point onto Surface and blends the local normal
                            // 1:3 with the reference normal.
                            this.Surface.DropPoint(tanNodePoint, out var uvNewPoint);
                            this.Surface.EvaluatePoint(uvNewPoint, out var point3DOnFace);
                            this.Surface.EvaluateNormal(uvNewPoint, true, true, out var normal3DOnSurface);

                            normalTopAvg = (normal3DOnSurface + 3 * originalNormalTopAvgUnitized) / 4;
                            normalTopAvg.Unitize();

                            // Once the surface point is within MaxErrorDistance/100 of the step
                            // point, the largest signed gap to the three nodes is checked; a
                            // negative value means overlap.
                            if (point3DOnFace.DistanceBetween(tanNodePoint) < MaxErrorDistance/100)
                            {
                                var delta = ComputeThreeNodeDeltaDistance(point3DOnFace, normalTopAvg, topNodeRadius, leftNode, bottomNode, rightNode);
                                if (delta < 0)
                                {
                                    //this means it blew past everything, making it smaller, and still it isnt tangent, there aint much we can do
                                    var temp = ComputeThreeNodeDeltaDistance(point3DOnFace, normalTopAvg, CentroidDistance / 2, leftNode, bottomNode, rightNode);
                                    if (temp < 0)
                                    {
                                        topNodeRadius = CentroidDistance / 2;
                                        radiusHasShrunk = true;
                                        break;
                                    }
                                    // The overlap clears at radius CentroidDistance/2, so that
                                    // radius is used and the grown result is kept.
                                    topNodeRadius = CentroidDistance / 2;
                                }

                                tanNodePoint = point3DOnFace;
                                break; 
                            }

                            tanNodePoint = point3DOnFace;
                        }
                        // The grown branch ends the inner loop here; if it shrank instead, the
                        // shrunken branch below runs in the same step.
                        if (!radiusHasShrunk)
                        {
                            topNodePoint = tanNodePoint;
                            break; 
                        }
                    }
                    // Shrunken radius: the radius stays fixed and the centre is fitted to touch
                    // only left and right, in a plane whose normal averages their normals with the
                    // latest surface normal, for up to 20 steps.
                    if (radiusHasShrunk) 
                    {
                        normalTopAvg = (normalLeft + normalRight) / 2;
                        normalTopAvg.Unitize();
                        var shrunkenTanNodePoint = topNodePoint;
                        for (int k = 0; k < 20; k++)
                        {
                            if (FindTwoNodeProjectedTangentPoint(
                                shrunkenTanNodePoint,
                                normalTopAvg,
                                leftNode,
                                rightNode,
                                shrunkenTanNodePoint,
                                topNodeRadius,
                                out var newPnt) == false)
                            {
                                return false;
                            }

                            // Converged when consecutive planar answers move less than
                            // MaxErrorDistance/100; otherwise the answer is dropped onto Surface
                            // and the next step starts there.
                            if (shrunkenTanNodePoint.DistanceBetween(newPnt) < MaxErrorDistance / 100)
                            {
                                shrunkenTanNodePoint = newPnt;
                                break;
                            }
                            else
                            {
                                shrunkenTanNodePoint = newPnt;
                                this.Surface.DropPoint(shrunkenTanNodePoint, out var rePntUV);
                                this.Surface.EvaluateNormal(rePntUV, true, true, out var rPntNorm);

                                normalTopAvg = (normalLeft + normalRight + rPntNorm) / 3;
                                normalTopAvg.Unitize();
                                this.Surface.EvaluatePoint(rePntUV, out var newPoint3d);
                                shrunkenTanNodePoint = newPoint3d;
                            }
                        }
                        topNodePoint = shrunkenTanNodePoint;
                        break;
                    }

                    // The normal path solves three tangencies in the plane through the current
                    // centre: left with bottom, right with bottom, and left with right.
                    var testLeft = FindTwoNodeProjectedTangentPoint(
                        topNodePoint,
                        normalTopAvg,
                        leftNode,
                        bottomNode,
                        topNodePoint,
                        topNodeRadius,
                        out var leftNodeSolution);
                    if (!testLeft) { return false; }
                    var testRight = FindTwoNodeProjectedTangentPoint(
                        topNodePoint,
                        normalTopAvg,
                        rightNode,
                        bottomNode,
                        topNodePoint,
                        topNodeRadius,
                        out var rightNodeSolution);
                    if (!testRight) { return false; }
                    var testTop = FindTwoNodeProjectedTangentPoint(
                        topNodePoint,
                        normalTopAvg,
                        leftNode,
                        rightNode,
                        topNodePoint,
                        topNodeRadius,
                        out var topNodeSolutionInput);
                    if (!testTop) { return false; }

                    // The direction from the bottom node to the current centre sets which way the
                    // radius should change.
                    var normalBottomTop = topNodePoint - bottomNode.Point3D;

                    // The new centre estimate is the plain average of the three pairwise answers.
                    topNodeSolution = (leftNodeSolution + rightNodeSolution + topNodeSolutionInput) / 3;

                    var topNodeSmallErrorSolution = topNodeSolution - topNodeSolutionInput;
                    // Half the distance between the left–bottom and right–bottom answers measures
                    // the mismatch, and the radius change is scaled by it.
                    var distForPotentialChange = leftNodeSolution.DistanceBetween(rightNodeSolution);
                    distForPotentialChange /= 2;

                    // A mismatch under MaxErrorDistance/10000 (0.00001 for CentroidDistance 10)
                    // ends the inner loop with the averaged centre.
                    if (distForPotentialChange < MaxErrorDistance / 10000)
                    {
                        topNodePoint = topNodeSolution;
                        break;
                    }

                    var newRadiusChange = 0.0;
                    // If the average lies beyond the left–right answer as seen from the bottom
                    // node, the radius grows; otherwise it shrinks.
                    if (topNodeSmallErrorSolution.Dot(normalBottomTop) > 0)
                    {
                        newRadiusChange = 1.2;
                    }
                    else
                    {
                        newRadiusChange = -1.2;
                    }

                    // The early steps are damped: the factor is 1.2/2/1.5/1.2 ≈ 0.33 at i = 0,
                    // 1.2/1.5/1.2 ≈ 0.67 at i = 1, 1.0 at i = 2 and 1.2 from then on; a mismatch
                    // of 0.3 at i = 0 changes the radius by about 0.1.
                    if (i < 1)
                    {
                        newRadiusChange /= 2;
                    }
                    if (i < 2)
                    {
                        newRadiusChange /= 1.5;
                    }
                    if (i < 3)
                    {
                        newRadiusChange /= 1.2;
                    }

                    if (newRadiusChange != 0)
                    {
                        topNodePoint = topNodeSolution;
                        topNodeRadius += newRadiusChange * distForPotentialChange ;
                    }
                    else
                    {
                        topNodePoint = (leftNodeSolution + rightNodeSolution + topNodeSolutionInput) / 3;
                    }

                    // Clamping alone does not switch paths; only a clamp after the sixth inner
                    // step of the second or a later outer pass does.
                    if (topNodeRadius < MinNodeRadius)
                    {
                        topNodeRadius = MinNodeRadius;
                        if (i > 5 && j > 0)
                        {
                            radiusHasShrunk = true;
                        }
                    }
                    if (topNodeRadius > MaxNodeRadius)
                    {
                        topNodeRadius = MaxNodeRadius;
                        if (i > 5 && j > 0)
                        {
                            radiusHasGrown = true;
                        }
                    }
                }
                // At the end of each outer pass the centre is snapped onto Surface and its UV
                // recorded, so every return sends back a point on the surface.
                this.Surface.DropPoint(topNodePoint, out var uv);
                this.Surface.EvaluatePoint(uv, out var point3D);
                var distCorrection = point3D.DistanceBetween(topNodePoint);
                if (distCorrection > 0)
                {
                    topNodePoint = point3D;
                }
                topNodeUV = uv;

                // Once a clamp path was taken, its result is accepted without the delta check.
                if (radiusHasGrown || radiusHasShrunk)
                {
                    return true;
                }

                // The first outer pass is never accepted; later ones pass when the largest gap
                // magnitude is under MaxErrorDistance/10, and after the sixth outer pass under
                // MaxErrorDistance.
                if (j > 0)
                {
                    var delta = ComputeThreeNodeDeltaDistance(topNodePoint, normalTopAvg, topNodeRadius, bottomNode, leftNode, rightNode);

                    if (Math.Abs(delta) < MaxErrorDistance/10)
                    {
                        return true;
                    }

                    if (j > 5 && Math.Abs(delta) < MaxErrorDistance)
                    {
                        return true;
                    }
                }
                // The next outer pass uses the surface normal at the snapped UV as its plane
                // normal.
                this.Surface.EvaluateNormal(uv, true, true, out var normalTopUV);

                normalTopAvg = normalTopUV;
                normalTopAvg.Unitize();
            }

            return false;
        }

        /// <summary>
        /// Returns the signed gap with the largest magnitude among the three node pairs, keeping
        /// its sign: gaps 0.02, -0.05 and 0.01 give -0.05, which the callers read as overlap.
        /// </summary>
        public double ComputeThreeNodeDeltaDistance(
            IwVector3d nodeCenter,
            IwVector3d planeNormal,
            double nodeRadius,
            IwBubbleNode node1,
            IwBubbleNode node2,
            IwBubbleNode node3)
        {
            double d = ComputeTwoNodeDeltaDistance(nodeCenter,  planeNormal,  nodeRadius, node1);
            double d2 = ComputeTwoNodeDeltaDistance(nodeCenter, planeNormal, nodeRadius, node2);
            double d3 = ComputeTwoNodeDeltaDistance(nodeCenter, planeNormal, nodeRadius, node3);

            var d4 = d;
            if (Math.Abs(d2) > Math.Abs(d4))
            {
                d4 = d2;
            }

            if (Math.Abs(d3) > Math.Abs(d4))
            {
                d4 = d3;
            }
            return d4;
        }

        /// <summary>
        /// Returns the signed gap between a circle of nodeRadius at nodePoint and node2's circle,
        /// measured in the plane through nodePoint: positive for a gap, negative for overlap.
        /// Example: projected distance 9.8 with radii 5 and 5 gives -0.2.
        /// </summary>
        public double ComputeTwoNodeDeltaDistance(
            IwVector3d nodePoint,
            IwVector3d planeNormal,
            double nodeRadius,
            IwBubbleNode node2)
        {
            IwGeometryUtilities.PointProjectToPlane(node2.Point3D, nodePoint, planeNormal, out var pnt2);

            var dist = nodePoint.DistanceBetween(pnt2);

            // The offset point, projected into the same plane, is used when it is nearer, so a
            // node counts as closer if either surface brings it closer.
            if (OffsetSurface != null)
            {
                OffsetSurface.EvaluatePoint(node2.UVPoint, out var pntOffset);
                IwGeometryUtilities.PointProjectToPlane(pntOffset, nodePoint, planeNormal, out var newPntOffset);
                var distOffset = nodePoint.DistanceBetween(newPntOffset);

                if (distOffset < dist)
                {
                    dist = distOffset;
                }
            }


            var distCorrect = nodeRadius + node2.NodeRadius;
            return dist - distCorrect;
        }

        /// <summary>
        /// Draws one edge as a line between its two node centres, with a point at the start; edges
        /// lacking a node at either end are skipped.
        /// </summary>
        public void Draw3d(IwPolyEdge edge)
        {
            var node1 = VertexToNodeMap[edge.StartVertex];
            var node2 = VertexToNodeMap[edge.EndVertex];
            if (node1 == null || node2 == null)
            {
                return;
            }
            node1.Point3D.Draw();
            Gfx.DrawLine(node1.Point3D, node2.Point3D);
            Gfx.Show(false);
        }

        /// <summary>
        /// Renders the surfaces, each node as a circle around its centre, and each edge between two
        /// nodes coloured by its tangency error. Node circles are blue, the last vertex in the list
        /// red and invalid nodes cyan, with the cyan overriding the red; offset circles are yellow.
        /// </summary>
        public void Draw()
        {
            var verts = Poly.GetPolyVertices();
            Gfx.Black();
            Surface.Draw();
            Gfx.Blue();
            if (OffsetSurface != null)
            {
                OffsetSurface.Draw();
            }

            foreach (var vert in verts)
            {
                var node = VertexToNodeMap[vert];
                if (node != null)
                {
                    // The poly vertex's x and y are read as a UV point for the normal that orients
                    // the circle.
                    var uvPoint = new IwVector2d(vert.Point.x, vert.Point.y);

                    Surface.EvaluateNormal(uvPoint, true, true, out var normal);
                    var axisPlacement = new IwAxis2Placement(node.Point3D, normal);
                    IwBSplineCurve circleCurve;
                    IwBSplineCurve.CreateCircleSegment(3, axisPlacement, node.NodeRadius, 0, 360, IwNurbCircleParam.Quadric, out circleCurve);
                    Gfx.Blue();

                    if(vert == verts.LastElement)
                    {
                        Gfx.Red();
                    }

                    if (node.InvalidNode)
                    {
                        Gfx.Cyan();
                    }
                    circleCurve.Draw();

                    if(OffsetSurface != null)
                    {
                        OffsetSurface.EvaluateNormal(uvPoint, true, true, out var normalOffset);
                        OffsetSurface.EvaluatePoint(uvPoint, out var pntOffset);
                        var axisPlacementOffset = new IwAxis2Placement(pntOffset, normalOffset);
                        IwBSplineCurve circleCurveOffset;
                        IwBSplineCurve.CreateCircleSegment(3, axisPlacementOffset, node.NodeRadius, 0, 360, IwNurbCircleParam.Quadric, out circleCurveOffset);
                        Gfx.Yellow();
                        circleCurveOffset.Draw();
                    }
                }
            }

            Gfx.Green();
            foreach (var edge in Poly.GetPolyEdges())
            {
                var startNode = VertexToNodeMap[edge.StartVertex];
                var endNode = VertexToNodeMap[edge.EndVertex];

                if (startNode != null && endNode != null)
                {
                    Gfx.Green();
                    // Edges are green when the centre distance is within MaxErrorDistance of the
                    // radius sum, cyan when the nodes overlap by more and black when the gap is
                    // larger; the offset distance is used when it is shorter.
                    var magicNodeRadius = startNode.NodeRadius + endNode.NodeRadius;
                    var dist = startNode.Point3D.DistanceBetween(endNode.Point3D);

                    if (OffsetSurface != null)
                    {
                        OffsetSurface.EvaluatePoint(startNode.UVPoint, out var pntOffset1);
                        OffsetSurface.EvaluatePoint(endNode.UVPoint, out var pntOffset2);

                        var distOffset = pntOffset2.DistanceBetween(pntOffset1);
                        
                        if(distOffset < dist)
                        {
                            dist = distOffset;
                        }
                    }

                    if (dist < magicNodeRadius - MaxErrorDistance)
                    {
                        Gfx.Cyan();
                    }
                    if (dist > magicNodeRadius + MaxErrorDistance)
                    {
                        Gfx.Black();
                    }

                    Gfx.DrawLine(startNode.Point3D, endNode.Point3D);
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Averages the surface normals at 11 evenly spaced points along the straight UV segment
        /// between the two points' projections, from j = 0 to j = 10 inclusive, then unitizes the
        /// sum.
        /// </summary>
        public IwVector3d ComputeAverageNormalBetweenTwoPoints(
            IwVector3d point1,
            IwVector3d point2)
        {
            Surface.DropPoint(point1, out var uv1);
            Surface.DropPoint(point2, out var uv2);
            IwVector3d avgNormal = IwVector3d.Zero;
            for (int j = 0; j <= 10; j++)
            {
                var param = 1.0 * j / 10;
                var paramUV = uv1 + param * (uv2 - uv1);
                Surface.EvaluatePoint(paramUV, out var _);
                Surface.EvaluateNormal(paramUV, true, true, out var normal);
                avgNormal = avgNormal + normal;
            }

            avgNormal.Unitize();
            return avgNormal;
        }

        /// <summary>
        /// Cuts surface with plane over both natural domains and returns a single section curve.
        /// With several curves, the first one on which pointOnOriginOfPlane projects within 100 ×
        /// the face tolerance wins; failing that, the first curve. No curves triggers
        /// IwAssert.Fails and a null return.
        /// </summary>
        public IwBSplineCurve IntersectWithPlane(IwSurface surface, IwBSPlane plane, IwVector3d pointOnOriginOfPlane)
        {
            var toler = FaceToWrap.Tolerance;
            var bArray = new bool[2];
            bArray[0] = true;
            bArray[1] = true;
            var tArray = new IwTArray<IwTsectCurveType>();
            var curveLeft3d = new IwTArray<IwCurve>();
            var curveLeft2d = new IwTArray<IwCurve>();
            var curveRight2d = new IwTArray<IwCurve>();
            var paramArray = new IwTArray<double>();
            // The 20-degree angle is passed to the intersector in radians.
            var degrees = IwMath.DegreesToRadians(20d);
            surface.GlobalSurfaceIntersect(surface.NaturalUVDomain, plane, plane.NaturalUVDomain, bArray, toler, degrees, curveLeft3d,
                curveLeft2d, curveRight2d, tArray, paramArray);

            if (curveLeft3d.Size == 0)
            {
                IwAssert.Fails();
                return null;
            }

            if (curveLeft3d.Size == 1)
            {
                // The as cast yields null for a curve that is not a B-spline, and callers treat
                // null as failure.
                return curveLeft3d.FirstElement as IwBSplineCurve;
            }

            if (curveLeft3d.Size > 1)
            {
                foreach (var c in curveLeft3d)
                {
                    c.DropPoint(pointOnOriginOfPlane, toler * 100, out var isOut, out var u,
                        out var v);
                    if (isOut)
                    {
                        return c as IwBSplineCurve;
                    }
                }
            }
            return curveLeft3d.FirstElement as IwBSplineCurve;
        }

        /// <summary>
        /// Builds the surface section through two UV points: both are evaluated to 3D, and a plane
        /// through the first point is set to contain the chord and the average normal along the
        /// way, then cut with the surface. The curve is oriented so the first point's parameter
        /// comes before the second's, and interval spans the two parameters. Returns null when
        /// either point does not lie on the chosen curve.
        /// </summary>
        public IwBSplineCurve CreateCurveBetweenTwoUVPoints(IwSurface surfaceToUse, IwVector2d uvPnt1, IwVector2d uvPnt2, out IwExtent1d interval)
        {
            interval = default;
            interval.Init();
            surfaceToUse.EvaluatePoint(uvPnt1, out var p1);
            surfaceToUse.EvaluatePoint(uvPnt2, out var p2);
            surfaceToUse.DropPoint(p1, out var uv1);
            surfaceToUse.DropPoint(p2, out var uv2);

            var toler = FaceToWrap.Tolerance;
            var avgNormal = ComputeAverageNormalBetweenTwoPoints(p1, p2);
            var vec1 = p1 - p2;
            vec1.Unitize();
            // The average normal's product with the chord direction is normal to both, so the
            // plane stands across the surface along the chord.
            var planeNormal = avgNormal * vec1;
            planeNormal.Unitize();
            // The plane is bounded by the face's box, which limits how far the section can reach.
            var plane = new IwBSPlane(p1, planeNormal, FaceToWrapBoundingBox);
            var curve = IntersectWithPlane(surfaceToUse, plane, p1);

            if (curve == null)
            {
                interval = default;
                IwAssert.Fails();
                return null;
            }
            
            // Both endpoints must lie within 100 × the face tolerance of the curve; otherwise null
            // is returned.
            curve.DropPoint(p1, toler * 100, out var isOut1, out var utParam1, out var _);
            curve.DropPoint(p2, toler * 100, out var isOut2, out var utParam2, out var _);
            if (!isOut1 || !isOut2)
            {
                IwAssert.Fails();
                return null;
            }

            // After reversing, both points are projected again because their parameters change.
            if (utParam1 > utParam2)
            {
                curve.ReverseParameterization();
                curve.DropPoint(p1, toler * 100, out isOut1, out utParam1, out var _);
                curve.DropPoint(p2, toler * 100, out isOut2, out utParam2, out var _);
                if (!isOut1 || !isOut2)
                {
                    IwAssert.Fails();
                    return null;
                }
            }

            // Since utParam1 ≤ utParam2 here, interval.Min is the first point's parameter, which
            // GrowBubbleNode uses as the trim start.
            interval.AddValue(utParam1);
            interval.AddValue(utParam2);
            return curve;
        }
    }
}
