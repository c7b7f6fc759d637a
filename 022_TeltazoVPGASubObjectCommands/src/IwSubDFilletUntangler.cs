/*
 * Pushes apart crossing edges of a polygon mesh around an inside face so that they end up
 * separated by a small gap. The constructor sorts the given edges into floating, side and fixed
 * lists by how many of their endpoints are flexible vertices. UntangleFillets then runs up to 50
 * passes. Each pass builds spatial trees over the three lists, runs the side-vs-side,
 * floating-vs-fixed and side-vs-floating corrections, which move vertex positions in place, and
 * disposes the trees. The trees exist only inside a pass, so the intersection methods must run
 * between BuildTrees and ReleaseTrees.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    public class IwSubDFilletUntangler
    {
        /// <summary>
        /// Only its bounding box is used, to size the root extent of all three spatial trees.
        /// </summary>
        public IwPolyFace m_insideFace;
        /// <summary>
        /// Absolute clearance added or subtracted when a vertex is moved off a crossing; where the
        /// offset is an edge parameter it is divided by the edge length first.
        /// </summary>
        public double TargetGapSize { get;  set; }
        IwTArray<IwPolyEdge> m_sideEdges = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// Receives both an edge and its Radial, so each floating edge is present from both sides.
        /// </summary>
        IwTArray<IwPolyEdge> m_floatingEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> m_fixedEdges = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// These trees are non-null only between BuildTrees and ReleaseTrees.
        /// </summary>
        IwTree<IwPolyEdge> m_sideEdgesTree;
        IwTree<IwPolyEdge> m_floatingEdgesTree;
        IwTree<IwPolyEdge> m_fixedEdgesTree;

        /// <summary>
        /// Classification happens once here, so later vertex moves never move an edge into another
        /// list.
        /// </summary>
        public IwSubDFilletUntangler(IwPolyFace insideFace, HashSet<IwPolyVertex> flexibleVertices, IEnumerable<IwPolyEdge> edges, double targetGapSize = 0.001)
        {
            m_insideFace = insideFace;
            TargetGapSize = targetGapSize;
            ClassifyEdges(edges, flexibleVertices);
        }

        private void ClassifyEdges(IEnumerable<IwPolyEdge> edges, HashSet<IwPolyVertex> flexibleVertices)
        {
            foreach (var edge in edges)
            {
                // For example, an edge with both ends flexible is floating, one flexible end makes
                // it a side edge, and no flexible end makes it fixed.
                if (flexibleVertices.Contains(edge.StartVertex) == true && flexibleVertices.Contains(edge.EndVertex) == true)
                {
                    m_floatingEdges.Add(edge);
                    m_floatingEdges.Add(edge.Radial);
                }
                else if (flexibleVertices.Contains(edge.StartVertex) == true || flexibleVertices.Contains(edge.EndVertex) == true)
                    m_sideEdges.Add(edge);
                else
                    m_fixedEdges.Add(edge);
            }
        }

        public void UntangleFillets()
        {
            bool intersected = true;
            // Because `|=` on bool does not short-circuit, all three corrections run in every pass
            // even after one has reported a change. The loop ends when a whole pass changes
            // nothing or after 50 passes.
            for (int i = 0, max = 50; i < max && intersected == true; i++)
            {
                intersected = false;
                // Trees are rebuilt every pass because the previous pass moved vertices and so
                // changed edge boxes.
                BuildTrees();
                intersected |= IntersectSideEdgeVsSideEdge();
                intersected |= IntersectFloatingVs2Fixed();
                intersected |= IntersectSideVsRest();

                ReleaseTrees();
            }
        }

        /// <summary>
        /// The null checks let this run even if a tree was never built, and nulling the fields
        /// marks the trees as gone.
        /// </summary>
        private void ReleaseTrees()
        {
            if (m_sideEdgesTree != null)
            {
                m_sideEdgesTree.Dispose();
                m_sideEdgesTree = null;
            }

            if (m_floatingEdgesTree != null)
            {
                m_floatingEdgesTree.Dispose();
                m_floatingEdgesTree = null;
            }

            if (m_fixedEdgesTree != null)
            {
                m_fixedEdgesTree.Dispose();
                m_fixedEdgesTree = null;
            }
        }

        private void BuildTrees()
        {
            var bbox = new IwExtent3d();
            m_insideFace.CalculateBoundingBox(ref bbox);
            // All three trees share this root box: the face box grown by a relative 0.01.
            bbox.ExpandRelative(0.01);
            m_sideEdgesTree = new IwTree<IwPolyEdge>(bbox);
            foreach (var se in m_sideEdges)
            {
                // Starting from Empty makes the box cover only this edge rather than accumulating
                // earlier edges.
                var ebbox = IwExtent3d.Empty;
                se.CalculateBoundingBox(ref ebbox);
                m_sideEdgesTree.AddToSpatialTree(ebbox, se);
            }

            m_fixedEdgesTree = new IwTree<IwPolyEdge>(bbox);
            foreach (var fe in m_fixedEdges)
            {
                var ebbox = IwExtent3d.Empty;
                fe.CalculateBoundingBox(ref ebbox);
                m_fixedEdgesTree.AddToSpatialTree(ebbox, fe);
            }

            m_floatingEdgesTree = new IwTree<IwPolyEdge>(bbox);
            foreach (var fe in m_floatingEdges)
            {
                var ebbox = IwExtent3d.Empty;
                fe.CalculateBoundingBox(ref ebbox);
                m_floatingEdgesTree.AddToSpatialTree(ebbox, fe);
            }
        }

        /// <summary>
        /// Reports whether any side-edge pair was moved. A pair counts only if the edges are
        /// distinct, share no vertex, and their segments cross within tolerance.
        /// </summary>
        private bool IntersectSideEdgeVsSideEdge()
        {
            bool intersected = false;
            IwTArray<IwPolyEdge> otherEdges = new IwTArray<IwPolyEdge>();
            m_sideEdgesTree.GetObjectsInBox(m_sideEdgesTree.TopNode.m_sBBox, otherEdges);
            // The first iteration handles only well-placed crossings, as filtered below. The
            // second applies the move to every crossing pair still found.
            for (int i = 0; i < 2; i++)
            {
                bool firstIteration = (i == 0);
                IntersectEdgeTrees(m_sideEdgesTree, m_sideEdgesTree,
                    (IwPolyEdge sideEdge, IwPolyEdge otherSideEdge) =>
                    {
                        if (sideEdge == otherSideEdge)
                            return false;

                        if (sideEdge.SharesVertexWith(otherSideEdge) == true)
                            return false;

                        return true;
                    },
                    (IwPolyEdge sideEdge, IwPolyEdge otherSideEdge, IwTArray<IwVector3d> intersectionPoints) =>
                    {
                        // When the segments overlap and two points come back, their midpoint
                        // stands in for the crossing.
                        var intersectionPoint = intersectionPoints[0];
                        if (intersectionPoints.Size > 1)
                        {
                            intersectionPoint = (intersectionPoints[0] + intersectionPoints[1]) / 2;
                        }

                        sideEdge.DropPoint(intersectionPoint, out double sideDistance, out _);
                        otherSideEdge.DropPoint(intersectionPoint, out double otherSideDistance, out _);
                        // DropPoint's first output is compared against 0.5, so it acts as a
                        // position along the edge. A value of 0.97 gives |0.47| > 0.45, which
                        // counts as too close to an end.
                        var tooCloseToStart = Math.Abs(sideDistance - 0.5) > 0.45 || Math.Abs(otherSideDistance - 0.5) > 0.45;
                        // True when |angle − 180| lies within 20 of 90. For example, 80 degrees
                        // gives |100 − 90| = 10, so it passes.
                        var parallelEnough = Math.Abs(Math.Abs(sideEdge.AngleBetweenInDegrees(otherSideEdge) - 180) - 90) < 20;
                        if ((tooCloseToStart || !parallelEnough) && firstIteration == true)
                            return;

                        IwTArray<IwPolyEdge> neighbors = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyEdge> otherNeighbors = new IwTArray<IwPolyEdge>();
                        var startVertex = sideEdge.StartVertex;
                        // The start vertex is pushed past the crossing by the gap. For length 2,
                        // parameter 0.3 and gap 0.001, distance = 0.3 + 0.0005 = 0.3005 times
                        // CCWVector.
                        var distance = sideDistance + TargetGapSize / sideEdge.Length();
                        var vec = sideEdge.CCWVector * distance;
                        startVertex.Point = startVertex.Point + vec;
                        startVertex.GetStartingPolyEdges(neighbors);

                        var otherStartVertex = otherSideEdge.StartVertex;
                        distance = otherSideDistance + TargetGapSize / otherSideEdge.Length();
                        vec = otherSideEdge.CCWVector * distance;
                        otherStartVertex.Point = otherStartVertex.Point + vec;
                        otherStartVertex.GetStartingPolyEdges(otherNeighbors);
                        neighbors.Append(otherNeighbors);
                        var bbox = IwExtent3d.Empty;
                        for (int j = 0; j < neighbors.Size; j++)
                        {
                            neighbors[j].CalculateBoundingBox(ref bbox);
                        }
                        // Set only when a move happened, and shared across both iterations through
                        // the closure.
                        intersected = true;
                    });
            }

            return intersected;
        }

        /// <summary>
        /// Draws the whole poly brep, then the floating edges in cyan, fixed in yellow and side in
        /// green. First() needs at least one floating edge.
        /// </summary>
        public void Draw()
        {
            m_floatingEdges.First().PolyBrep.Draw();
            Gfx.Cyan();
            foreach (var fe in m_floatingEdges)
            {
                fe.Draw();
            }

            Gfx.Yellow();
            foreach (var fe in m_fixedEdges)
            {
                fe.Draw();
            }

            Gfx.Green();
            foreach (var se in m_sideEdges)
            {
                se.Draw();
            }
        }

        private bool IntersectFloatingVs2Fixed()
        {
            IwTArray<IwPolyEdge> otherEdges = new IwTArray<IwPolyEdge>();
            bool intersected = false;
            IwTArray<IwVector3d> intersectionPoints = new IwTArray<IwVector3d>();
            // Walks every node of the floating tree; each node is a boxed node holding the edge.
            foreach (var node in m_floatingEdgesTree.GetObjectList())
            {
                var edge = ((IwBoxedNode<IwPolyEdge>)node).m_pObject;
                // Steps twice counter-clockwise from the radial, which gives the edge two
                // positions further round that face.
                var innerSide = edge.Radial.CCWPolyEdge.CCWPolyEdge;
                var bbox = IwExtent3d.Empty;
                edge.CalculateBoundingBox(ref bbox);
                // Very large start value so the first Math.Min takes the first measured distance.
                double shortestDistance = 1.7976931348623158e+307;
                m_fixedEdgesTree.GetObjectsInBox(bbox, otherEdges);
                int k = 0;
                bool hasPointsInStart = false;
                foreach (var otherEdge in otherEdges)
                {
                    if (edge.SharesVertexWith(otherEdge) == true) continue;

                    // The tolerance scales with coordinate size. Tolerances of 1e-6 each with a
                    // largest coordinate of 100 give 2e-4.
                    var distanceTolerance = (edge.Tolerance + otherEdge.Tolerance) * Math.Max(edge.StartPoint.MaxDimension, otherEdge.StartPoint.MaxDimension);
                    IwGeometryUtilities.SegmentSegmentIntersect(edge.StartPoint, edge.EndPoint, otherEdge.StartPoint, otherEdge.EndPoint, distanceTolerance, intersectionPoints);
                    // A single crossing at either endpoint of the floating edge, within that
                    // vertex's tolerance, is treated as touching rather than crossing.
                    if (intersectionPoints.Size == 0 || (intersectionPoints.Size == 1 && (intersectionPoints[0].DistanceBetween(edge.StartPoint) < edge.StartVertex.Tolerance
                    || intersectionPoints[0].DistanceBetween(edge.EndPoint) < edge.EndVertex.Tolerance)))
                        continue;

                    // Two points mean the segments overlap, which forces a move even with one
                    // crossing edge.
                    if (intersectionPoints.Size > 1)
                    {
                        hasPointsInStart = true;
                    }

                    // k counts crossing fixed edges. The shortest distance from innerSide to any
                    // endpoint of those edges becomes the room available for the move.
                    k++;
                    IwGeometryUtilities.SegmentPointDistance(innerSide.StartPoint, innerSide.EndPoint, otherEdge.StartPoint, out double distance, out _);
                    shortestDistance = Math.Min(distance, shortestDistance);
                    IwGeometryUtilities.SegmentPointDistance(innerSide.StartPoint, innerSide.EndPoint, otherEdge.EndPoint, out distance, out _);
                    shortestDistance = Math.Min(distance, shortestDistance);
                }

                // A floating edge crossed by at most one fixed edge, with no overlap, is left
                // alone.
                if (k <= 1 && hasPointsInStart == false)
                    continue;

                // Half the room goes to each side, so both side vertices stop short of the fixed
                // geometry.
                shortestDistance = shortestDistance / 2;
                var ccwSide1 = innerSide.CWPolyEdge.Radial;
                var angle = IwMath.DegreesToRadians(innerSide.CalculatePositiveCCWAngleDeg());
                // Dividing by |sin| turns a perpendicular distance into a distance along the
                // slanted side. Half room 0.4 at 30 degrees gives 0.4 / 0.5 − 0.001 = 0.799.
                var dist = shortestDistance / Math.Abs(Math.Sin(angle)) - TargetGapSize;
                var polyVertex = ccwSide1.EndVertex;
                var vec = ccwSide1.CCWVector * dist / ccwSide1.Length();
                // The side's end vertex is placed dist along the side, measured from innerSide's
                // start, so its old position is discarded.
                polyVertex.Point = innerSide.StartPoint + vec;
                var tbbox = IwExtent3d.Empty;
                ccwSide1.CalculateBoundingBox(ref tbbox);
                // The moved edge's box changed, so the tree entry is refreshed for later queries
                // in this pass.
                m_sideEdgesTree.UpdateObject(ccwSide1, tbbox);

                var ccwSide2 = innerSide.CCWPolyEdge;
                angle = IwMath.DegreesToRadians(ccwSide2.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg());
                dist = shortestDistance / Math.Abs(Math.Sin(angle)) - TargetGapSize;
                polyVertex = ccwSide2.EndVertex;
                vec = ccwSide2.CCWVector * dist / ccwSide2.Length();
                polyVertex.Point = innerSide.EndPoint + vec;
                // tbbox is not reset here, so the boxes given for ccwSide2 and for the floating
                // edge also include the earlier edge.
                ccwSide2.CalculateBoundingBox(ref tbbox);
                m_sideEdgesTree.UpdateObject(ccwSide2, tbbox);
                edge.CalculateBoundingBox(ref tbbox);
                m_floatingEdgesTree.UpdateObject(edge, tbbox);

                intersected = true;
            }

            return intersected;
        }

        /// <summary>
        /// Runs a tree-vs-tree intersection in which a pair is accepted only when
        /// additionalCondition holds and the segments cross within a size-scaled tolerance. The
        /// return value is whatever the tree's Intersect returns.
        /// </summary>
        private static bool IntersectEdgeTrees(IwTree<IwPolyEdge> edgeTree1, IwTree<IwPolyEdge> edgeTree2, Func<IwPolyEdge, IwPolyEdge, bool> additionalCondition, Action<IwPolyEdge, IwPolyEdge, IwTArray<IwVector3d>> action)
        {
            // One array is shared by predicate and action. The action sees whatever the most
            // recent predicate call wrote into it.
            var intersectionPoints = new IwTArray<IwVector3d>();
            return edgeTree1.Intersect(edgeTree2, (e1, e2) =>
            {
                if (additionalCondition(e1, e2) == false)
                    return false;

                double distanceTolerance =
                (e1.Tolerance + e2.Tolerance) * Math.Max(e1.StartPoint.MaxDimension, e2.StartPoint.MaxDimension);
                IwGeometryUtilities.SegmentSegmentIntersect(e1.StartPoint, e1.EndPoint, e2.StartPoint, e2.EndPoint, distanceTolerance, intersectionPoints);

                return intersectionPoints.Size > 0;
            }, (e1, e2) => { action(e1, e2, intersectionPoints); });
        }

        /// <summary>
        /// Moves side edges that cross floating edges, first by shrinking the quad sides next to
        /// the floating edge and then, if the crossing remains, by sliding the side edge's start.
        /// </summary>
        private bool IntersectSideVsRest()
        {
            var bbox = IwExtent3d.Empty;

            return IntersectEdgeTrees(m_sideEdgesTree, m_floatingEdgesTree, (sideEdge, floatingEdge) =>
            {
                if (floatingEdge.SharesVertexWith(sideEdge) == true)
                    return false;

                return true;
            }, (sideEdge, floatingEdge, intersectionPoints) =>
            {
                // Crossings at either end vertex of the side edge count as contact and are
                // ignored.
                if (intersectionPoints[0].DistanceBetween(sideEdge.StartPoint) < sideEdge.StartVertex.Tolerance)
                    return;

                if (intersectionPoints[0].DistanceBetween(sideEdge.EndPoint) < sideEdge.EndVertex.Tolerance)
                    return;

                // Two steps counter-clockwise from the floating edge give the edge two positions
                // further round its face, used as the base for both side moves.
                var innerSide = floatingEdge.CCWPolyEdge.CCWPolyEdge;
                IwGeometryUtilities.SegmentPointDistance(innerSide.StartPoint, innerSide.EndPoint, sideEdge.EndPoint, out double distance, out _);
                // Half of the distance from the side edge's end point to innerSide is the room
                // each move may use.
                double halfDistance = distance / 2;
                var ccwSide1 = innerSide.CWPolyEdge.Radial;
                var ccwSide2 = innerSide.CCWPolyEdge;
                var angle = IwMath.DegreesToRadians(ccwSide2.CalculatePositiveCCWAngleDeg());
                // The side length times |sin| of its angle is its height above innerSide. A side
                // of length 1 at 30 degrees has height 0.5.
                var shortestLength = ccwSide2.Length() * Math.Abs(Math.Sin(angle));
                angle = IwMath.DegreesToRadians(ccwSide1.Radial.CalculatePositiveCCWAngleDeg());
                var shortestLength2 = ccwSide1.Length() * Math.Abs(Math.Sin(angle));
                var tbbox = IwExtent3d.Empty;
                // ccwSide1 is shortened only when the half room is below its height. For example,
                // half room 0.3 and height 0.5 move it; half room 0.6 leaves it.
                if (halfDistance < shortestLength2)
                {
                    angle = IwMath.DegreesToRadians(innerSide.CalculatePositiveCCWAngleDeg());
                    var dist = (halfDistance - TargetGapSize) / Math.Abs(Math.Sin(angle));
                    var polyVertex = ccwSide1.EndVertex;
                    var vec = ccwSide1.CCWVector * dist / ccwSide1.Length();
                    polyVertex.Point = innerSide.StartPoint + vec;
                    ccwSide1.CalculateBoundingBox(ref tbbox);
                    m_sideEdgesTree.UpdateObject(ccwSide1, tbbox);
                }

                // The same rule applies to ccwSide2, compared against its own height.
                if (halfDistance < shortestLength)
                {
                    angle = IwMath.DegreesToRadians(ccwSide2.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg());
                    var dist = (halfDistance - TargetGapSize) / Math.Abs(Math.Sin(angle)) - TargetGapSize;
                    var polyVertex = ccwSide2.EndVertex;
                    var vec = ccwSide2.CCWVector * dist / ccwSide2.Length();
                    polyVertex.Point = innerSide.EndPoint + vec;

                    ccwSide2.CalculateBoundingBox(ref tbbox);
                    m_sideEdgesTree.UpdateObject(ccwSide2, tbbox);
                }

                // The floating edge's box is refreshed because both moved vertices may belong to
                // it.
                floatingEdge.CalculateBoundingBox(ref tbbox);
                m_floatingEdgesTree.UpdateObject(floatingEdge, tbbox);

                var distanceTolerance =
                    (sideEdge.Tolerance + floatingEdge.Tolerance) * Math.Max(sideEdge.StartPoint.MaxDimension, floatingEdge.StartPoint.MaxDimension);

                // Tests the pair again after the side moves, reusing the shared intersection
                // array.
                IwGeometryUtilities.SegmentSegmentIntersect(floatingEdge.StartPoint, floatingEdge.EndPoint, sideEdge.StartPoint, sideEdge.EndPoint, distanceTolerance, intersectionPoints);
                // When the moved edges no longer cross, the side edge stays where it is.
                if (intersectionPoints.Size == 0)
                    return;
                // The first output is the crossing's parameter along the side edge. Adding
                // gap/length to it places the start just beyond the crossing.
                sideEdge.DropPoint(intersectionPoints[0], out double distancePointToIntersection, out distance);
                //for now we move the start point of the edge 
                var startVec = sideEdge.CCWVector * (distancePointToIntersection + TargetGapSize / sideEdge.Length());
                sideEdge.StartVertex.Point = sideEdge.StartPoint + startVec;
                sideEdge.CalculateBoundingBox(ref bbox);
                // Uses a box declared outside the lambda and never reset, so it accumulates across
                // calls.
                m_sideEdgesTree.UpdateObject(sideEdge, bbox);
            });
        }
    }
}
