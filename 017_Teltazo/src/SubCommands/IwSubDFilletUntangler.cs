/*
 * Moves vertices of crossing fillet edges on a polygon face apart, aiming to leave about
 * TargetGapSize between them. The constructor sorts the given edges into floating, side and fixed
 * sets by how many of their endpoints are flexible. UntangleFillets then loops: it builds one
 * spatial tree per set over the inside face's box, runs three passes that find crossings and move
 * vertices, and disposes the trees. The loop repeats while any pass reports a change. The passes
 * edit vertex positions in place on the shared polygon structure, so later passes and later
 * iterations see earlier moves.
 */
using System.Linq;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands;

public class IwSubDFilletUntangler
{
    /// <summary>
    /// Only its bounding box is used, to size the root box of each spatial tree.
    /// </summary>
    public IwPolyFace m_insideFace;

    /// <summary>
    /// Filled once by ClassifyEdges; vertices move later but an edge never changes set.
    /// </summary>
    private IwTArray<IwPolyEdge> m_sideEdges = new IwTArray<IwPolyEdge>();
    /// <summary>
    /// Holds each qualifying edge together with its Radial, so both sides of a floating edge are
    /// queried and updated.
    /// </summary>
    private IwTArray<IwPolyEdge> m_floatingEdges = new IwTArray<IwPolyEdge>();
    private IwTArray<IwPolyEdge> m_fixedEdges = new IwTArray<IwPolyEdge>();

    /// <summary>
    /// These trees exist only between BuildTrees and ReleaseTrees inside one iteration of
    /// UntangleFillets; outside that they are null and the intersection passes cannot run.
    /// </summary>
    private IwTree<IwPolyEdge> m_sideEdgesTree;
    private IwTree<IwPolyEdge> m_floatingEdgesTree;
    private IwTree<IwPolyEdge> m_fixedEdgesTree;

    /// <summary>
    /// A distance in model units. It is also divided by an edge's length to turn it into a fraction
    /// of that edge, as in the side-edge moves.
    /// </summary>
    public double TargetGapSize { get; set; }

    public IwSubDFilletUntangler(IwPolyFace insideFace, HashSet<IwPolyVertex> flexibleVertices, IEnumerable<IwPolyEdge> edges, double targetGapSize = 1.0E-3)
    {
        m_insideFace = insideFace;
        TargetGapSize = targetGapSize;
        ClassifyEdges(edges, flexibleVertices);
    }

    /// <summary>
    /// An edge with both endpoints flexible is floating, one flexible endpoint makes it a side
    /// edge, and none makes it fixed. Duplicates in the input are added again.
    /// </summary>
    private void ClassifyEdges(IEnumerable<IwPolyEdge> edges, HashSet<IwPolyVertex> flexibleVertices)
    {
        foreach (var polyEdge in edges)
        {
            if (flexibleVertices.Contains(polyEdge.StartVertex) && flexibleVertices.Contains(polyEdge.EndVertex))
            {
                m_floatingEdges.Add(polyEdge);
                m_floatingEdges.Add(polyEdge.Radial);
            }
            else if (flexibleVertices.Contains(polyEdge.StartVertex) || flexibleVertices.Contains(polyEdge.EndVertex))
            {
                m_sideEdges.Add(polyEdge);
            }
            else
            {
                m_fixedEdges.Add(polyEdge);
            }
        }
    }

    public void UntangleFillets()
    {
        bool changed = true;
        const int kMaxIterations = 50;
        int iIterationCounter = 0;
        // The post-increment test allows at most 50 iterations. The loop also stops early once a
        // whole iteration reports no change.
        while (changed && iIterationCounter++ < kMaxIterations)
        {
            // Setting to false will cause the loop to exit
            changed = false;

            // Trees are rebuilt every iteration because the previous iteration's vertex moves
            // changed the edge boxes.
            BuildTrees();

            // Find intersections between different fillets
            changed |= IntersectSideEdgeVsSideEdge();

            // Find intersections between floating fillet edges of the same fillet and fixed edges
            changed |= IntersectFloatingVs2Fixed();

            // Find intersections between side edges & the others
            changed |= IntersectSideVsRest();

            ReleaseTrees();
        }
    }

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
        IwExtent3d bbox = new();
        m_insideFace.CalculateBoundingBox(ref bbox);
        // Growing the box by a relative 0.01 keeps edges lying on the face boundary inside the
        // root node.
        bbox.ExpandRelative(0.01);

        m_sideEdgesTree = new IwTree<IwPolyEdge>(bbox);
        foreach (IwPolyEdge sideEdge in m_sideEdges)
        {
            // Each edge starts from an empty extent so its tree entry covers only that edge.
            var sideEdgeBBox = IwExtent3d.Empty;
            sideEdge.CalculateBoundingBox(ref sideEdgeBBox);
            m_sideEdgesTree.AddToSpatialTree(sideEdgeBBox, sideEdge);
        }

        m_fixedEdgesTree = new IwTree<IwPolyEdge>(bbox);
        foreach (IwPolyEdge fixedEdge in m_fixedEdges)
        {
            var fixedEdgeBBox = IwExtent3d.Empty;
            fixedEdge.CalculateBoundingBox(ref fixedEdgeBBox);
            m_fixedEdgesTree.AddToSpatialTree(fixedEdgeBBox, fixedEdge);
        }

        m_floatingEdgesTree = new IwTree<IwPolyEdge>(bbox);
        foreach (IwPolyEdge floatingEdge in m_floatingEdges)
        {
            var floatingEdgeBBox = IwExtent3d.Empty;
            floatingEdge.CalculateBoundingBox(ref floatingEdgeBBox);
            m_floatingEdgesTree.AddToSpatialTree(floatingEdgeBBox, floatingEdge);
        }
    }

    /// <summary>
    /// Runs the side-versus-side crossing test twice. The first run only resolves clean crossings:
    /// near the middle of both edges and roughly perpendicular. The second run resolves every
    /// remaining crossing.
    /// </summary>
    private bool IntersectSideEdgeVsSideEdge()
    {
        var bbox = m_sideEdgesTree.TopNode.m_sBBox;

        bool intersected = false;
        var filters = new IwTArray<IwPolyEdge>();
        m_sideEdgesTree.GetObjectsInBox(bbox, filters);
        for (int i = 0; i < 2; i++)
        {
            bool firstIteration = i == 0;
            IntersectEdgeTrees(m_sideEdgesTree, m_sideEdgesTree,
                (sideEdge, otherSideEdge) =>
                {
                    // Pairs that are the same edge or share a vertex are excluded, since edges
                    // meeting at a vertex always touch.
                    if (sideEdge == otherSideEdge)
                    {
                        return false;
                    }
                    if (sideEdge.SharesVertexWith(otherSideEdge))
                    {
                        return false;
                    }
                    return true;
                },
                (sideEdge, otherSideEdge, intersectionPoints) =>
                {
                    // Intersection point
                    var intersectionPoint = intersectionPoints[0];
                    // Two points mean the segments overlap, so the midpoint of the overlap stands
                    // in for the crossing.
                    if (intersectionPoints.Size > 1)
                    {
                        intersectionPoint = (intersectionPoints[0] + intersectionPoints[1]) / 2.0;
                    }

                    // Calculate percentage of distance along side edge
                    double tmp;
                    // tt1 and tt2 are the crossing's parameters along each edge; the second out
                    // value is not used.
                    sideEdge.DropPoint(intersectionPoint, out double tt1, out tmp);
                    otherSideEdge.DropPoint(intersectionPoint, out double tt2, out tmp);

                    // A parameter is accepted only within 0.05..0.95. For example, tt1 = 0.97
                    // gives |0.47| > 0.45 and fails. Edges count as orthogonal when the angle,
                    // taken relative to 180, lies between 70 and 110 degrees.
                    bool t1OutsideTTest = Math.Abs(tt1 - 0.5) > 0.45 || Math.Abs(tt2 - 0.5) > 0.45;
                    double edgesTheta = Math.Abs(sideEdge.AngleBetweenInDegrees(otherSideEdge) - 180.0);
                    bool edgesOrthogonal = Math.Abs(edgesTheta - 90) < 20;

                    if (t1OutsideTTest || !edgesOrthogonal)
                    {
                        // In the second run the same case falls through and is moved anyway.
                        if (firstIteration)
                            return;
                    }

                    var edgesToBeUpdated = new IwTArray<IwPolyEdge>();
                    var edgesToBeUpdated2 = new IwTArray<IwPolyEdge>();
                    {
                        var v = sideEdge.StartVertex;
                        // s is the crossing's parameter plus the gap as a fraction of the edge.
                        // For example, tt1 = 0.4, length 2 and gap 0.001 give s = 0.4005. The
                        // start vertex is shifted by CCWVector scaled by s.
                        var s = tt1 + this.TargetGapSize / sideEdge.Length();
                        var delta = sideEdge.CCWVector * s;
                        v.Point = v.Point + delta;
                        v.GetStartingPolyEdges(edgesToBeUpdated);
                    }
                    {
                        var v = otherSideEdge.StartVertex;
                        var s = tt2 + this.TargetGapSize / otherSideEdge.Length();
                        var delta = otherSideEdge.CCWVector * s;
                        v.Point = v.Point + delta;
                        v.GetStartingPolyEdges(edgesToBeUpdated2);
                    }

                    // The boxes of edges starting at either moved vertex are computed into one
                    // extent. The trees themselves are rebuilt by BuildTrees in the next
                    // iteration.
                    edgesToBeUpdated.Append(edgesToBeUpdated2);
                    var updatedBBox = IwExtent3d.Empty;
                    for (int iTreeClean = 0; iTreeClean < edgesToBeUpdated.Size; iTreeClean++)
                    {
                        var edge = edgesToBeUpdated[iTreeClean];
                        edge.CalculateBoundingBox(ref updatedBBox);
                    }

                    intersected = true;
                });
        }

        return intersected;
    }

    /// <summary>
    /// Debug drawing: the whole body, then floating edges in cyan, fixed in yellow and side in
    /// green. At least one floating edge is needed for First().
    /// </summary>
    public void Draw()
    {
        m_floatingEdges.First().PolyBrep.Draw();
        Gfx.Cyan();
        foreach (var item in m_floatingEdges)
        {
            item.Draw();
        }

        Gfx.Yellow();
        foreach (var item in m_fixedEdges)
        {
            item.Draw();
        }

        Gfx.Green();
        foreach (var item in m_sideEdges)
        {
            item.Draw();
        }
    }

    /// <summary>
    /// For each floating edge, counts crossings with nearby fixed edges. If it crosses more than
    /// one fixed edge, or overlaps one, the fillet is too narrow. The neighbouring side edges are
    /// then re-placed so the fillet fits into half of the measured clearance.
    /// </summary>
    private bool IntersectFloatingVs2Fixed()
    {
        var fixedEdges = new IwTArray<IwPolyEdge>();
        bool hasIntersected = false;
        IwTArray<IwVector3d> intersectionPoints = new IwTArray<IwVector3d>();
        foreach (IwBoxedNode<IwPolyEdge> floatingEdgeNode in m_floatingEdgesTree.GetObjectList())
        {
            var floatingEdge = floatingEdgeNode.m_pObject;
            // The guide edge is reached two CCW steps from the floating edge's Radial. Its start
            // and end are the anchors the side vertices are re-placed from.
            var guideEdge = floatingEdge.Radial.CCWPolyEdge.CCWPolyEdge;
            var floatingEdgeBBox = IwExtent3d.Empty;
            floatingEdge.CalculateBoundingBox(ref floatingEdgeBBox);

            // A very large start value, so the first hit always lowers it through Math.Min.
            double maxGapSize = 1.7976931348623158e+307;
            m_fixedEdgesTree.GetObjectsInBox(floatingEdgeBBox, fixedEdges);
            int intersectionCount = 0;
            bool hasIsectOnEdge = false;
            foreach (var fixedEdge in fixedEdges)
            {
                if (floatingEdge.SharesVertexWith(fixedEdge))
                    continue;

                // The tolerance is the sum of both edge tolerances scaled by the larger coordinate
                // magnitude of the start points, so it grows with model size.
                var tolerance = (floatingEdge.Tolerance + fixedEdge.Tolerance) *
                                Math.Max(floatingEdge.StartPoint.MaxDimension, fixedEdge.StartPoint.MaxDimension);
                IwGeometryUtilities.SegmentSegmentIntersect(floatingEdge.StartPoint, floatingEdge.EndPoint,
                    fixedEdge.StartPoint, fixedEdge.EndPoint, tolerance, intersectionPoints);
                if (intersectionPoints.Size > 0)
                {
                    // A single hit within vertex tolerance of either end of the floating edge is a
                    // corner touch and is not counted.
                    if (intersectionPoints.Size == 1 &&
                        intersectionPoints[0].DistanceBetween(floatingEdge.StartPoint) <
                        floatingEdge.StartVertex.Tolerance)
                    {
                        // Intersection at corner of start vertex
                        continue;
                    }
                    if (intersectionPoints.Size == 1 &&
                        intersectionPoints[0].DistanceBetween(floatingEdge.EndPoint) < floatingEdge.EndVertex.Tolerance)
                    {
                        // Intersection at corner of end vertex
                        continue;
                    }

                    // More than one point means the segments overlap, which alone is enough to
                    // trigger the move below.
                    hasIsectOnEdge |= (intersectionPoints.Size > 1);
                    ++intersectionCount;
                    // The smallest first output of SegmentPointDistance over both fixed-edge
                    // endpoints, measured against the guide edge, becomes the clearance.
                    IwGeometryUtilities.SegmentPointDistance(guideEdge.StartPoint, guideEdge.EndPoint,
                        fixedEdge.StartPoint, out double t, out double d);
                    maxGapSize = Math.Min(t, maxGapSize);
                    IwGeometryUtilities.SegmentPointDistance(guideEdge.StartPoint, guideEdge.EndPoint,
                        fixedEdge.EndPoint, out t, out d);
                    maxGapSize = Math.Min(t, maxGapSize);
                }
            }

            if (intersectionCount > 1 || hasIsectOnEdge)
            {
                // The fillet is too narrow
                // Let's move the fillet edges so they are gapSize/2 from the fixedEdge
                double gapSize = maxGapSize / 2.0;

                // Compute 90 - angle between edgeA & fillet
                var edgeA = guideEdge.CWPolyEdge.Radial;
                var t = IwMath.DegreesToRadians(guideEdge.CalculatePositiveCCWAngleDeg());
                // Dividing by |sin| turns a perpendicular clearance into a distance along the
                // slanted side edge. For example, gapSize 0.01 at 30 degrees gives 0.01 / 0.5 -
                // 0.001 = 0.019. Angles near 0 or 180 degrees make the move very large.
                var distA = gapSize / Math.Abs(Math.Sin(t)) - this.TargetGapSize;
                var v = edgeA.EndVertex;
                var delta = edgeA.CCWVector * distA / edgeA.Length();
                // The end vertex is placed relative to the guide edge's start, not its old
                // position, so repeated runs do not accumulate offsets.
                v.Point = guideEdge.StartPoint + delta;

                // Update edges
                var tmp = IwExtent3d.Empty;
                edgeA.CalculateBoundingBox(ref tmp);
                // The moved side edge gets its new box in the tree so later queries in this pass
                // see it.
                m_sideEdgesTree.UpdateObject(edgeA, tmp);

                // The same placement is repeated on the other side, anchored at the guide edge's
                // end.
                edgeA = guideEdge.CCWPolyEdge;
                t = IwMath.DegreesToRadians(edgeA.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg());
                var distB = gapSize / Math.Abs(Math.Sin(t)) - this.TargetGapSize;

                v = edgeA.EndVertex;
                delta = edgeA.CCWVector * distB / edgeA.Length();
                v.Point = guideEdge.EndPoint + delta;
                edgeA.CalculateBoundingBox(ref tmp);
                m_sideEdgesTree.UpdateObject(edgeA, tmp);

                floatingEdge.CalculateBoundingBox(ref tmp);
                m_floatingEdgesTree.UpdateObject(floatingEdge, tmp);
                hasIntersected = true;
            }
        }

        return hasIntersected;
    }

    /// <summary>
    /// Walks pairs from two trees. The predicate applies the caller's filter, then a
    /// tolerance-scaled segment test that writes into one shared point array. The action reads that
    /// array, so it relies on the tree calling the action for a pair right after that pair's
    /// predicate returned true.
    /// </summary>
    private static bool IntersectEdgeTrees(IwTree<IwPolyEdge> edgeTree1, IwTree<IwPolyEdge> edgeTree2, Func<IwPolyEdge, IwPolyEdge, bool> additionalCondition, Action<IwPolyEdge, IwPolyEdge, IwTArray<IwVector3d>> action)
    {
        IwTArray<IwVector3d> intersectionPoints = new IwTArray<IwVector3d>();

        // Intersect all side edges
        return edgeTree1.Intersect(edgeTree2,
            (e1, e2) =>
            {
                if (!additionalCondition(e1, e2))
                {
                    return false;
                }

                // Same size-scaled tolerance as in the floating-versus-fixed pass.
                double tolerance = (e1.Tolerance + e2.Tolerance) * Math.Max(e1.StartPoint.MaxDimension, e2.StartPoint.MaxDimension);
                IwGeometryUtilities.SegmentSegmentIntersect(e1.StartPoint, e1.EndPoint, e2.StartPoint, e2.EndPoint, tolerance, intersectionPoints);
                return intersectionPoints.Size > 0;
            },
            (e1, e2) =>
            {
                action(e1, e2, intersectionPoints);
            });
    }

    /// <summary>
    /// Tests side edges against floating edges. When a side edge crosses a floating edge away from
    /// its own ends, the neighbouring side vertices are pulled in to half the clearance. If the
    /// crossing remains, the side edge's start is moved past it.
    /// </summary>
    private bool IntersectSideVsRest()
    {
        IwExtent3d bbox = IwExtent3d.Empty;
        return IntersectEdgeTrees(m_sideEdgesTree, m_floatingEdgesTree,
            (sideEdge, otherEdge) =>
            {
                if (otherEdge.SharesVertexWith(sideEdge))
                    return false;
                return true;
            },
            (sideEdge, floatingEdge, intersectionPoints) =>
            {
                // Crossings within vertex tolerance of the side edge's ends are corner contacts
                // and are left alone.
                if (intersectionPoints[0].DistanceBetween(sideEdge.StartPoint) < sideEdge.StartVertex.Tolerance)
                    return;
                if (intersectionPoints[0].DistanceBetween(sideEdge.EndPoint) < sideEdge.EndVertex.Tolerance)
                    return;

                // Here the guide edge is two CCW steps from the floating edge itself, without
                // going through Radial.
                var guideEdge = floatingEdge.CCWPolyEdge.CCWPolyEdge;
                IwGeometryUtilities.SegmentPointDistance(guideEdge.StartPoint, guideEdge.EndPoint,
                    sideEdge.EndPoint, out double dist, out double t);

                // The clearance is the distance from the side edge's end to the guide edge, halved
                // to share it between both sides.
                var fullGapSize = dist / 2.0;
                var sideCLA = guideEdge.CWPolyEdge.Radial;
                var sideCLB = guideEdge.CCWPolyEdge;
                var theta = IwMath.DegreesToRadians(sideCLB.CalculatePositiveCCWAngleDeg());
                // width is how far sideCLB reaches perpendicular to its neighbour, its length
                // times |sin| of the angle. A vertex is only pulled in when that reach exceeds the
                // half clearance.
                var width = sideCLB.Length() * Math.Abs(Math.Sin(theta));

                theta = IwMath.DegreesToRadians(sideCLA.Radial.CalculatePositiveCCWAngleDeg());
                var width2 = sideCLA.Length() * Math.Abs(Math.Sin(theta));
                var edgeBBox = IwExtent3d.Empty;

                if (fullGapSize < width2)
                {
                    theta = IwMath.DegreesToRadians(guideEdge.CalculatePositiveCCWAngleDeg());
                    var distA = (fullGapSize - TargetGapSize) / Math.Abs(Math.Sin(theta));

                    var v = sideCLA.EndVertex;
                    var delta = sideCLA.CCWVector * distA / sideCLA.Length();
                    v.Point = guideEdge.StartPoint + delta;
                    sideCLA.CalculateBoundingBox(ref edgeBBox);
                    this.m_sideEdgesTree.UpdateObject(sideCLA, edgeBBox);
                }

                if (fullGapSize < width)
                {
                    theta = IwMath.DegreesToRadians(sideCLB.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg());
                    // Unlike distA, the target gap is subtracted a second time after the division.
                    var distB = (fullGapSize - TargetGapSize) / Math.Abs(Math.Sin(theta)) - TargetGapSize;

                    var v = sideCLB.EndVertex;
                    var delta = sideCLB.CCWVector * distB / sideCLB.Length();
                    v.Point = guideEdge.EndPoint + delta;
                    sideCLB.CalculateBoundingBox(ref edgeBBox);
                    this.m_sideEdgesTree.UpdateObject(sideCLB, edgeBBox);
                }

                floatingEdge.CalculateBoundingBox(ref edgeBBox);
                this.m_floatingEdgesTree.UpdateObject(floatingEdge, edgeBBox);

                var toleranceSide =
                        (sideEdge.Tolerance + floatingEdge.Tolerance) *
                        Math.Max(sideEdge.StartPoint.MaxDimension, floatingEdge.StartPoint.MaxDimension);
                // The intersection is re-run after the moves. If the side edge no longer crosses
                // the floating edge, nothing more is done.
                IwGeometryUtilities.SegmentSegmentIntersect(floatingEdge.StartPoint, floatingEdge.EndPoint,
                    sideEdge.StartPoint, sideEdge.EndPoint, toleranceSide, intersectionPoints);
                if (intersectionPoints.Size == 0)
                    return;
                sideEdge.DropPoint(intersectionPoints[0], out var t1, out _);
                // The start vertex moves along the side edge to the crossing's parameter plus the
                // gap fraction, leaving the crossing behind it.
                var sideDelta = sideEdge.CCWVector * (t1 + TargetGapSize / sideEdge.Length());
                sideEdge.StartVertex.Point = sideEdge.StartPoint + sideDelta;

                sideEdge.CalculateBoundingBox(ref bbox);
                this.m_sideEdgesTree.UpdateObject(sideEdge, bbox);
            });
    }
}
