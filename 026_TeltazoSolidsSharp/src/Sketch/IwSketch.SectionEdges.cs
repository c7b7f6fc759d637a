/*
 * Builds and analyses the section polyline held in SectionPoly: CreateSectionEdges turns pairs of
 * points into wire edges, joining ends that lie within a small tolerance, merging nearby loose
 * ends and generating the IDs that sketch edges refer to. FindAllSectionLoops then resets edge
 * visibility, hides the section edges that sketch edges already reference, and groups the
 * remaining section edges into chains with FindSectionConnectedEdges. FindSectionArcOfEdge grows a
 * chain only while it stays on a fitted circle, and trims its ends where a visible neighbouring
 * edge starts. CreateLineFromSectionEdges and CreateArcFromSectionEdges fit a line or arc to a
 * chain and report the worst point distance. The remaining methods add tangency or fixed-point
 * constraints at a vertex, build a mirror placement from points, copy dimensions into an equation
 * table, and resolve selection tags to sketch edges.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Sketch;

public partial class IwSketch : IwTopology
{
    /// <summary>
    /// <see cref="IwSketch.FindSectionConnectedEdges"/>
    /// <see cref="IwSketch.FindSectionArcOfEdge"/> Will find all edges connected to startEdge and return    
    /// as many of them as it can until the resulting curved edges are determined to not be a part of the 
    /// edges original created curve.  It's not very smart. Strongly reccomend not using this api. 
    /// </summary>
    public IwTArray<IwPolyEdge> FindSectionArcOfEdge(IwPolyEdge startEdge, double maxDistanceTolerance, HashSet<IwPolyEdge> optUsedEdges, out double deviation)
    {
        deviation = 0;
        IwTArray<IwPolyEdge> resultCurve = new IwTArray<IwPolyEdge>();
        // Declared outside the loop because the trimming stage below refits the circle from the
        // interior points of the last pass.
        IwTArray<IwVector3d> interiorPoints = new IwTArray<IwVector3d>();
        {
            // The chain is kept in order from start to end: edges found before the first edge are
            // inserted at index 0, and edges found after the last edge are appended.
            resultCurve.Add(startEdge);
            
            //used to determine when we have found all the edges.  
            HashSet<IwPolyEdge> usedAlready = new HashSet<IwPolyEdge>();
            // If the chain wraps around a closed loop, the next candidate is already in this set,
            // so growth stops instead of cycling forever.
            usedAlready.Add(startEdge);
            
            //to store points to best fit a circle through.
            IwTArray<IwVector3d> pointsThroughCurve = new IwTArray<IwVector3d>();
            // These two points are only a seed; the list is rebuilt at the top of every pass.
            pointsThroughCurve.Add(startEdge.StartPoint);
            pointsThroughCurve.Add(startEdge.EndPoint);
            
            //stops loop expanding in one direction
            bool prevCompleted = false;
            bool nextCompleted = false;
            
            //candidate circle through points on curve. 
            IwVector3d circleCenter = IwVector3d.Zero;
            double circRadius = 0;

            // Each pass refits a circle to the current chain, then tries to add one edge at each
            // end that is not yet finished. The loop ends once both ends are stopped by a missing
            // neighbour, an excluded edge, an edge already in the chain, or a failed circle check.
            do
            {
                // A chain of n edges yields n+1 points: the first edge's start point followed by
                // the end point of each edge in order.
                pointsThroughCurve.ReSet();    
                pointsThroughCurve.Add(resultCurve.FirstElement.StartPoint);
                foreach (IwPolyEdge edge in resultCurve)
                {
                    pointsThroughCurve.Add(edge.EndPoint);
                }
                //For performance, take the middle 1/2 of points to speed up best fit if over threshold pts.
                interiorPoints.ReSet();
                // Below 20 points every point is used. Otherwise a quarter is dropped from each
                // end. Example: 24 points gives shave 6, so indices 6 to 17 (12 points) are kept.
                if (pointsThroughCurve.Size < 20)
                {
                    interiorPoints.Append(pointsThroughCurve);
                }
                else
                {
                    int shave = pointsThroughCurve.Size / 4;
                    for (int i = shave; i < pointsThroughCurve.Size - shave; i++)
                    {
                        interiorPoints.Add(pointsThroughCurve[i]);
                    }
                }
                bool isCirclePossible = false;
                // A circle needs at least three points, so a chain of one edge (two points) never
                // runs the circle test and grows without a check.
                if (interiorPoints.Size > 2)
                {
                    // The code treats a false return from BestFitCircle as a fitted circle.
                    // circleCenter and circRadius keep their last values when no fit is run.
                    isCirclePossible = 
                        !IwGeometryUtilities.BestFitCircle(interiorPoints, null, IwVector3d.Zero,
                            IwVector3d.UnitZ, out circleCenter, out circRadius);
                }


                // With 20 or more points only the middle half is kept, so interiorPoints exceeds
                // 20 only from 41 curve points on. Example: 41 points gives shave 10, indices 10
                // to 30, which is 21 points.
                if (!isCirclePossible && (interiorPoints.Size > 20))
                {
                    //done if we cant make a circle from, and already have 20 points on the curve
                    break;
                }
                if (!prevCompleted)
                {
                    //try to expand the curve towards the start.
                    IwPolyEdge startCurveEdge = resultCurve.FirstElement;
                    // A previous edge is rejected when there is none, when it is in the caller's
                    // optUsedEdges, or when it is already in this chain; each of these ends growth
                    // at the start.
                    IwPolyEdge candidateEdge = GetPreviousSectionEdge(startCurveEdge, false);
                    if (candidateEdge == null)
                    {
                        prevCompleted = true;
                    }
                    else
                    {
                        if ((optUsedEdges != null) && (optUsedEdges.Contains(candidateEdge)))
                        {
                            prevCompleted = true;
                        }
                        else
                        {
                            if (usedAlready.Contains(candidateEdge))
                            {
                                prevCompleted = true;
                            }
                            else
                            {
                                //determine if we should add the candiate edge to the curve, return edge limit at a time 
                                //as we don't have a circle that the edges are extending
                                if (!isCirclePossible)
                                {
                                    // With no fitted circle there is nothing to test against, so
                                    // the candidate is accepted.
                                    usedAlready.Add(candidateEdge);
                                    resultCurve.InsertAt(0, candidateEdge);
                                }
                                else
                                {
                                    // The candidate's StartPoint is its far end, because its
                                    // EndPoint joins the chain. Example: radius 10 and tolerance
                                    // 0.1; a point 10.05 from the center gives a difference of
                                    // 0.05, so the edge is accepted.
                                    if (Math.Abs(circleCenter.DistanceBetween(candidateEdge.StartPoint) - circRadius) <=
                                        maxDistanceTolerance)
                                    {
                                        //The candiate and the curve agree within deviation so add this edge to the result. 
                                        usedAlready.Add(candidateEdge);
                                        resultCurve.InsertAt(0, candidateEdge);
                                    }
                                    else
                                    {
                                        prevCompleted = true;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!nextCompleted)
                {
                    //try to expand the curve towards the end.
                    IwPolyEdge endCurveEdge = resultCurve.LastElement;
                    // Mirrors the start-side step. Here the candidate's EndPoint is the far end
                    // tested against the circle, because its StartPoint joins the chain.
                    IwPolyEdge candidateEdge = GetNextSectionEdge(endCurveEdge, false);
                    if (candidateEdge == null)
                    {
                        nextCompleted = true;
                    }
                    else
                    {
                        if ((optUsedEdges != null) && (optUsedEdges.Contains(candidateEdge)))
                        {
                            nextCompleted = true;
                        }
                        else
                        {
                            if (usedAlready.Contains(candidateEdge))
                            {
                                nextCompleted = true;
                            }
                            else
                            {
                                //determine if we should add the candiate edge to the curve, return edge limit at a time 
                                //as we don't have a circle that the edges are extending
                                if (!isCirclePossible)
                                {
                                    usedAlready.Add(candidateEdge);
                                    resultCurve.Add(candidateEdge);
                                }
                                else
                                {
                                    if (Math.Abs(circleCenter.DistanceBetween(candidateEdge.EndPoint) - circRadius) <=
                                        maxDistanceTolerance)
                                    {
                                        //The candiate and the curve agree within deviation so add this edge to the result. 
                                        usedAlready.Add(candidateEdge);
                                        resultCurve.Add(candidateEdge);
                                    }
                                    else
                                    {
                                        nextCompleted = true;
                                    }
                                }
                            }
                        }
                    }
                }
            } while (!prevCompleted || !nextCompleted);

            // Fixed from the chain length before either trim, so both ends scan at most this many
            // edges. Example: 9 edges gives 3.
            int shrinkLimit = resultCurve.Size / 3;
            {
                //update the center as we no have 10 points.
                if ((interiorPoints.Size > 10) && !IwGeometryUtilities.BestFitCircle(interiorPoints, null,
                        IwVector3d.Zero,
                        IwVector3d.UnitZ, out IwVector3d tmpCenter, out double tmpRadius))
                {
                    circleCenter = tmpCenter;
                    circRadius = tmpRadius;
                }

                bool isLoopedClosed = false;
                // A chain whose last edge ends on its first edge's start vertex is closed, and its
                // ends are not trimmed.
                if (resultCurve.FirstElement.StartVertex == resultCurve.LastElement.EndVertex)
                {
                    isLoopedClosed = true;
                }
                if (!isLoopedClosed)
                {
                    //1/3 shrink if abutting a new curve
                    {
                        // The start is trimmed only when an edge before it exists and is visible.
                        // Visibility is set by FindAllSectionLoops, which hides section edges that
                        // sketch edges already use.
                        IwPolyEdge edgeBefore = GetPreviousSectionEdge(resultCurve.FirstElement, true);
                        int detCount = 0;
                        if (edgeBefore != null && edgeBefore.IsVisible)
                        {
                            int maxEdge = 0;
                            // Scans from the first edge inward. maxEdge records the index where
                            // the scan stopped, and every edge before that index is removed
                            // afterwards.
                            for (int i = 0; i < shrinkLimit; i++)
                            {
                                maxEdge = i;
                                IwPolyEdge candidateEdge = resultCurve[i];
                                IwVector3d cp1 = candidateEdge.StartPoint;
                                IwVector3d cp2 = candidateEdge.EndPoint;
                                IwGeometryUtilities.CirclePointDistance(circleCenter, circRadius, cp1, out var dist1);
                                IwGeometryUtilities.CirclePointDistance(circleCenter, circRadius, cp2, out var dist2);
                                double lineLength = cp1.DistanceBetween(cp2);
                                // A negative product means CirclePointDistance gave the edge's two
                                // ends opposite signs, so the edge crosses the circle.
                                if (dist1 * dist2 < 0)
                                {
                                    //sign change and point2 is way off circle.
                                    break;
                                }
                                dist1 = Math.Abs(dist1);
                                dist2 = Math.Abs(dist2);
                                
                                //the start is on the circle already.
                                if (dist1 < maxDistanceTolerance/20)
                                {
                                    break;
                                }

                                // An edge counts as off the circle when its far end is closer to
                                // the circle than its start, or its start is more than 1/5 of the
                                // tolerance away. It also needs its end within 1/5 of the
                                // tolerance and either a small change relative to the edge length
                                // or a moving-away end. The scan stops at the third such edge.
                                if ((dist1 > dist2) || (dist1 > (maxDistanceTolerance / 5)))
                                {
                                    double deltaDist = Math.Abs(dist2 - dist1);
                                    if (dist2 < (maxDistanceTolerance / 5)) 
                                    {
                                        if (deltaDist < lineLength / 20 || dist2 > dist1)
                                        {
                                            detCount++;
                                            if (detCount >= 3)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Example: shrinkLimit 3 with no break leaves maxEdge at 2, so edges 0
                            // and 1 are removed. A break at i = 0 removes nothing.
                            if (maxEdge > 0)
                            {
                                resultCurve.RemoveAt(0, maxEdge);
                            }
                        }
                    }
                    {
                        //1/3 shrink if abutting a new curve backwards from the end.
                        IwPolyEdge edgeAfter = GetNextSectionEdge(resultCurve.LastElement, true);
                        // Same scan mirrored from the last edge, testing the end point for
                        // closeness to the circle.
                        if (edgeAfter != null && edgeAfter.IsVisible)
                        {
                            int detCount = 0;
                            int minEdge = 0;
                            for (int i = 0; i < shrinkLimit; i++)
                            {
                                // Example: 9 edges and i = 2 give lastInd 6 and minEdge 7, so
                                // SetSize(7) would drop edges 7 and 8. A break at i = 0 gives
                                // minEdge 9, which leaves the chain unchanged.
                                int lastInd = resultCurve.Size - i - 1;
                                minEdge = lastInd + 1;
                                IwPolyEdge candidateEdge = resultCurve[lastInd];
                                IwVector3d cp1 = candidateEdge.StartPoint;
                                IwVector3d cp2 = candidateEdge.EndPoint;
                                IwGeometryUtilities.CirclePointDistance(circleCenter, circRadius, cp1, out var dist1);
                                IwGeometryUtilities.CirclePointDistance(circleCenter, circRadius, cp2, out var dist2);
                                double lineLength = cp1.DistanceBetween(cp2);
                                if (dist1 * dist2 < 0)
                                {
                                    //sign change and point2 is way off circle.
                                    break;
                                }
                                dist1 = Math.Abs(dist1);
                                dist2 = Math.Abs(dist2);
                                
                                //the end is on the circle already.
                                if (dist2 < maxDistanceTolerance/20)
                                {
                                    break;
                                }

                                if ((dist1 > dist2) || (dist1 > (maxDistanceTolerance / 5)))
                                {
                                    double deltaDist = Math.Abs(dist2 - dist1);
                                    if (dist2 < (maxDistanceTolerance / 5))                                    
                                    {
                                        if (deltaDist < lineLength / 20 || dist2 > dist1)
                                        {
                                            detCount++;
                                            if (detCount >= 3)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // SetSize keeps the edges up to the one where the scan stopped and
                            // drops those after it, as the start-side trim keeps the edge where
                            // its scan stopped.
                            if (minEdge > 0)
                            {
                                resultCurve.SetSize(minEdge);
                            }
                        }
                    }
                }

                //find final distance from center to all points in curve.
                IwGeometryUtilities.CirclePointDistance(circleCenter, circRadius, resultCurve.FirstElement.StartPoint, out double tmpDist);
                // The deviation is the largest CirclePointDistance value over the chain's first
                // start point and every edge's end point. It is measured on the trimmed chain
                // against the final circle.
                foreach (IwPolyEdge edge in resultCurve)
                {
                    IwGeometryUtilities.CirclePointDistance(circleCenter, circRadius, edge.EndPoint, out var endDist);
                    tmpDist = Math.Max(endDist, tmpDist);
                }

                deviation = tmpDist;
            }
        }
        return resultCurve;
    }

    /// <summary>
    /// Hides the section edges already used by sketch edges, then groups all section edges into chains
    /// of connected edges.
    /// </summary>
    public IwTArray<IwTArray<IwPolyEdge>> FindAllSectionLoops()
    {
        // Reads SectionPoly, so CreateSectionEdges must have built it first.
        IwTArray<IwTArray<IwPolyEdge>> result = new IwTArray<IwTArray<IwPolyEdge>>();
        HashSet<IwPolyEdge> usedAlready = new HashSet<IwPolyEdge>();
        {
            IwTArray<IwPolyEdge> sketchEdges = SectionPoly.GetPolyEdges();

            // turn on all edges
            foreach (IwPolyEdge edge in sketchEdges)
            {
                // Every edge, its end vertices and its Radial partner are first made visible, so
                // edges hidden by an earlier call become visible again.
                edge.IsVisible = true;
                edge.StartVertex.IsVisible = true;
                edge.EndVertex.IsVisible = true;
                IwPolyEdge radialEdge = edge.Radial;
                if (radialEdge != null)
                {
                    radialEdge.IsVisible = true;
                }
            }

            // turn off full edges.
            foreach (IwSketchEdge edge in this.GetEdges())
            {
                if (edge.GetSectionEdgeIds() is var edgeIds)
                {
                    foreach (int id in edgeIds)
                    {
                        // Section edge IDs resolve through the ID mapper filled by
                        // IDMappersGenerateUniqueIDs; an ID with no edge returns null and is
                        // skipped.
                        IwPolyEdge polyEdge = SectionPoly.IDMappersGetPolyEdge(id);
                        if (polyEdge is not null)
                        {
                            polyEdge.IsVisible = false;
                            polyEdge.StartVertex.IsVisible = false;
                            polyEdge.EndVertex.IsVisible = false;
                            IwPolyEdge innerEdge = polyEdge.Radial;
                            if (innerEdge != null)
                            {
                                innerEdge.IsVisible = false;
                            }
                        }
                    }
                }
            }

            // Every section edge, hidden or not, may start a chain; an edge already placed in an
            // earlier chain is skipped.
            foreach (IwPolyEdge edge in sketchEdges)
            {
                // group edges not yet used into connected chains.
                if (!usedAlready.Contains(edge))
                {
                    IwTArray<IwPolyEdge> ret = FindSectionConnectedEdges(edge);
                    result.Add(ret);
                    foreach (IwPolyEdge outEdge in ret)
                    {
                        usedAlready.Add(outEdge);
                        // The Radial partner is also marked so that it does not start a second
                        // chain over the same wire.
                        if (outEdge.Radial != null)
                        {
                            usedAlready.Add(outEdge.Radial);
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Checks a vertex joined by exactly two sketch edges and, when two arcs or an arc and a line
    /// meet there nearly tangentially, creates a Tangent constraint at the vertex.
    /// </summary>
    public void TestAndAddTangencyToVertex(IwSketchVertex vertex)
    {
        IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
        IwSketchArcEdge arcEdge1 = null;
        IwSketchArcEdge arcEdge2 = null;
        IwSketchLineEdge lineEdge = null;
        vertex.GetEdges(edges, null);
        // Vertices with any other number of edges are left unchanged.
        if (edges.Size != 2)
        {
            return;
        }
        // The first arc fills arcEdge1 and a second arc fills arcEdge2. With two lines, neither
        // test below runs.
        foreach (IwSketchEdge edge in edges)
        {
            if (edge is IwSketchArcEdge)
            {
                if (arcEdge1 == null)
                {
                    arcEdge1 = edge as IwSketchArcEdge;
                }
                else
                {
                    arcEdge2 = edge as IwSketchArcEdge;
                }
            }

            if (edge is IwSketchLineEdge)
            {
                lineEdge = edge as IwSketchLineEdge;
            }
        }

        if (arcEdge1 != null && arcEdge2 != null)
        {
            //determine if it is tangent.
            double min = arcEdge1.Radius + arcEdge2.Radius;
            // Two circles touch when the distance between their centers equals the sum of the
            // radii (outside) or their difference (inside). Example: radii 3 and 2 give a sum of
            // 5, a difference of 1 and a tolerance of 0.5, so centers 5.3 apart count as tangent.
            double tol = min / 10;
            double max = Math.Max(arcEdge1.Radius, arcEdge2.Radius) - Math.Min(arcEdge1.Radius, arcEdge2.Radius);
            double motionCandidate = arcEdge1.CenterOfCircleOrArc.DistanceBetween(arcEdge2.CenterOfCircleOrArc);
            if (Math.Abs(motionCandidate - min) < tol || Math.Abs(motionCandidate - max) < tol)
            {
                //TANGENCY DETECTED
                _ = new IwSketchConstraint(IwConstraintType.Tangent, this, vertex);
            }
        }

        if (arcEdge1 != null && lineEdge != null)
        {
            IwVector3d arcCenter = arcEdge1.CenterOfCircleOrArc;
            double arcRadius = arcEdge1.RadiusOfCirOrArc;
            IwVector3d linePt = lineEdge.StartPoint;
            IwVector3d lineVec = lineEdge.EndPoint - lineEdge.StartPoint;
            lineVec.Unitize();
            // Measures from the arc center to the infinite line through the line edge, not only to
            // the segment.
            IwGeometryUtilities.LinePointDistance(linePt, lineVec, arcCenter, out double dist);
            //1/5 or the smaller of line and arc.
            double tol = Math.Min(lineEdge.ApproximateLength(), arcRadius) / 5;
            // Example: arc radius 10 and line length 4 give a tolerance of 0.8, so a center 9.5
            // from the line is within 0.5 of the radius and counts as tangent.
            if (Math.Abs(arcRadius - dist) < tol)
            {
                //TANGENCY DETECTED
                _ = new IwSketchConstraint(IwConstraintType.Tangent, this, vertex);
            }
        }
    }
    
    /// <summary>
    /// A vertex with exactly one edge is an open end and gets a fixed-point constraint at its
    /// current point. A vertex with zero or several edges has its FixPoint constraints disposed
    /// instead.
    /// </summary>
    public void AddOrRemoveFixedPointToVertex(IwSketchVertex vertex)
    {
        IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
        vertex.GetEdges(edges, null);
        if (edges.Size == 1)
        {
            //if the vertex has 1 edge, put a fixed point constraint on it.
            _ = new IwSketchConstraint(this, vertex, vertex.Point);
        }
        else
        {
            // Only FixPoint constraints are disposed; other constraints on the vertex stay.
            foreach (IwSketchConstraint constraint in vertex.Constraints)
            {
                if (constraint.ConstraintType == IwConstraintType.FixPoint)
                {
                    constraint.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Finds all section edges that abut the start edge and return the result. 
    /// </summary>
    public IwTArray<IwPolyEdge> FindSectionConnectedEdges(IwPolyEdge startEdge, HashSet<IwPolyEdge> optUsedEdges = null)
    {
        // Same growth as FindSectionArcOfEdge without any circle test: the chain extends in both
        // directions until each end meets no neighbour, an edge in optUsedEdges, or an edge
        // already in the chain.
        IwTArray<IwPolyEdge> resultCurve = new IwTArray<IwPolyEdge>();
        resultCurve.Add(startEdge);

        //used to determine when we have found all the edges.  
        HashSet<IwPolyEdge> usedAlready = new HashSet<IwPolyEdge>();
        usedAlready.Add(startEdge);
        //stops loop expanding in one direction
        bool prevCompleted = false;
        bool nextCompleted = false;

        // Each pass adds at most one edge per end, so the loop runs about as many times as the
        // longer side has edges.
        do
        {
            if (!prevCompleted)
            {
                //try to expand the curve towards the start.
                IwPolyEdge startCurveEdge = resultCurve.FirstElement;
                IwPolyEdge candidateEdge = GetPreviousSectionEdge(startCurveEdge, false);
                if (candidateEdge == null)
                {
                    prevCompleted = true;
                }
                else
                {
                    if ((optUsedEdges != null) && (optUsedEdges.Contains(candidateEdge)))
                    {
                        prevCompleted = true;
                    }
                    else
                    {
                        // On a closed loop the two ends meet, and the next candidate is already in
                        // the chain; this stops growth at the wrap.
                        if (usedAlready.Contains(candidateEdge))
                        {
                            prevCompleted = true;
                        }
                    }

                    // The candidate is added only when none of the checks above ended growth on
                    // this side.
                    if (!prevCompleted)
                    {
                        usedAlready.Add(candidateEdge);
                        resultCurve.InsertAt(0, candidateEdge);
                    }
                }
            }

            if (!nextCompleted)
            {
                //try to expand the curve towards the end.
                IwPolyEdge endCurveEdge = resultCurve.LastElement;
                IwPolyEdge candidateEdge = GetNextSectionEdge(endCurveEdge, false);
                if (candidateEdge == null)
                {
                    nextCompleted = true;
                }
                else
                {
                    if ((optUsedEdges != null) && (optUsedEdges.Contains(candidateEdge)))
                    {
                        nextCompleted = true;
                    }
                    else
                    {
                        if (usedAlready.Contains(candidateEdge))
                        {
                            nextCompleted = true;
                        }
                    }

                    if (!nextCompleted)
                    {
                        usedAlready.Add(candidateEdge);
                        resultCurve.Add(candidateEdge);
                    }
                }
            }
        } while (!prevCompleted || !nextCompleted);

        // The chain is ordered from its first edge to its last. A lone edge with no neighbours
        // comes back as a one-element chain.
        return resultCurve;
    }

    /// <summary>
    /// Attempts to create a iwline from a set of connected section edges. The deviation is the max deviation
    /// of all the points in the line connection from the best fit line connecting all the section points. 
    /// </summary>
    public IwStatus CreateLineFromSectionEdges(IwTArray<IwPolyEdge> edges, IwVector3d planePoint, IwVector3d planeNormal,
        out IwVector3d linePoint, out IwVector3d lineVector, out double deviation)
    {
        // Outputs are zeroed first so that they hold defined values when the fit fails.
        deviation = 0;
        linePoint = IwVector3d.Zero;
        lineVector = IwVector3d.Zero;
        
        
        // n edges give n+1 points: the first start point, then each edge's end point.
        IwTArray<IwVector3d> tempOut = new IwTArray<IwVector3d>();
        tempOut.Add(edges.FirstElement.StartPoint);
        foreach (IwPolyEdge edg in edges)
        {
            tempOut.Add(edg.EndPoint);
        }

        // The code treats a true return from BestFitLine as a failed fit.
        if (IwGeometryUtilities.BestFitLine(tempOut, out lineVector, out linePoint))
        {
            return IwStatus.Error;
        }
        double altMax = 0;
        // The deviation is the largest perpendicular distance of any chain point from the fitted
        // line.
        foreach (IwVector3d pt in tempOut)
        {
            IwGeometryUtilities.LinePointDistance(linePoint, lineVector, pt, out double testDistance);
            altMax = Math.Max(altMax, testDistance);
        }

        deviation = altMax;

        return IwStatus.Success;
    }

    /// <summary>
    /// Fits an arc in the given plane through the chain's points and reports the largest distance
    /// of any point from that arc's circle. Returns Error when the fit fails.
    /// </summary>
    public IwStatus CreateArcFromSectionEdges(IwTArray<IwPolyEdge> edges, IwVector3d planePoint, IwVector3d planeNormal,
        out IwVector3d arcCenter, out double arcRadius, out IwVector3d startVec, out double angleSpanned,
        out double deviation)
    {
        deviation = 0;
        arcRadius = 0;
        startVec = IwVector3d.Zero;
        arcCenter = IwVector3d.Zero;
        angleSpanned = 0;
        IwTArray<IwVector3d> altOutput = new IwTArray<IwVector3d>();
        // Built like the line fit: the first start point followed by every edge's end point.
        altOutput.Add(edges.FirstElement.StartPoint);
        foreach (IwPolyEdge edg in edges)
        {
            altOutput.Add(edg.EndPoint);
        }

        // Unlike BestFitLine above, a false return from BestFitArc is treated as failure here.
        if (!IwGeometryUtilities.BestFitArc(altOutput, planePoint, planeNormal, out arcCenter, out arcRadius,
                out startVec, out angleSpanned))
        {
            return IwStatus.Error;
        }

        double altMax = 0;
        //compute circle max deviation from points on circle as some of the curve points are off circle
        foreach (IwVector3d pt in altOutput)
        {
            // Example: radius 5 and a point 5.2 from the center give a distance of 0.2.
            double dist = Math.Abs(arcRadius - pt.DistanceBetween(arcCenter));
            altMax = Math.Max(altMax, dist);
        }

        deviation = altMax;
        return IwStatus.Success;
    }

    /// <summary>
    /// Treats segments as consecutive pairs, with points 0 and 1 forming the first segment and 2
    /// and 3 the second. Each pair becomes a wire edge in SectionPoly, and ends within the
    /// tolerance share a vertex.
    /// </summary>
    public void CreateSectionEdges(IwTArray<IwVector3d> segments, bool projectToPlane, bool removeOldSection)
    {
        IwTArray<IwVector3d> sPoints = new IwTArray<IwVector3d>(segments);
        //find matching points as we create more. 
        if (projectToPlane)
        {
            _ = SketchPlane.ZAxis;
            _ = SketchPlane.Origin;
            // Each point is mapped into the sketch plane's frame and its z is set to 0, which
            // flattens it onto the plane.
            for (int i = 0; i < sPoints.Size; ++i)
            {
                IwVector3d newPt = SketchPlane.InvertPoint3d(sPoints[i]);
                newPt.z = 0;
                sPoints[i] = newPt;
            }
        }

        IwExtent3d exSketch = new IwExtent3d();
        exSketch.Init();

        foreach (IwVector3d pt in sPoints)
        {
            exSketch.AddPoint3d(pt);
        }

        exSketch.ExpandRelative(.001);
        double distSketchScale = exSketch.DiagonalVector.Length();
        double size = Math.Max(exSketch.Min.MaxDimension, exSketch.Max.MaxDimension);
        // The tolerance scales with the size of the points. Example: a diagonal of 100 that
        // exceeds size gives tol 1e-6 and distSqr 1e-12.
        double tol = Math.Max(distSketchScale, size) * 1e-6 / 100;
        double distSqr = tol * tol;
        // When removeOldSection is false, the new edges are added to the existing SectionPoly,
        // which keeps its old tolerance.
        if (removeOldSection)
        {
            SectionPoly?.Dispose();
            SectionPoly = new IwPolyBrep(tol);
        }

        // The spatial tree holds only vertices created in this call, so ends are matched only
        // against points from this call.
        IwTree<IwPolyVertex> candidatePoints = new IwTree<IwPolyVertex>(exSketch);
        IwExtent3d extentRay = new IwExtent3d();
        IwTArray<IwPolyVertex> inBoxPoints = new IwTArray<IwPolyVertex>();

        // take each pair of points and make a wire from the vertex pair.
        for (int i = 0; i < sPoints.Size; i += 2)
        {
            // An odd trailing point cannot form a segment; the assert fires and that point is
            // dropped.
            if (i + 1 >= sPoints.Size)
            {
                IwAssert.Fails("Odd number of points in section");
                break;
            }

            IwVector3d startPt = sPoints[i];
            IwVector3d endPt = sPoints[i + 1];
            // Segments shorter than the tolerance are skipped and create no vertices.
            if (startPt.DistanceBetween(endPt) < tol)
            {
                continue;
            }

            //find the box of requested vertices so we can match them up.
            extentRay.Init();
            extentRay.AddPoint3d(startPt);
            extentRay.AddPoint3d(endPt);
            //add a little to make sure we keep points at the edge of each element box.
            extentRay.ExpandAbsolute(tol * 2);
            // The box is widened by 2*tol so that vertices registered with tol-sized boxes near
            // the segment's ends are found.
            candidatePoints.GetObjectsInBox(extentRay, inBoxPoints);
            IwPolyVertex startPoint = null;
            IwPolyVertex endVertex = null;

            //find existing vertices matching the start and end points.
            for (int j = 0; j < inBoxPoints.Size; ++j)
            {
                IwPolyVertex candidate = inBoxPoints[j];
                IwVector3d candPoint = candidate.Point;
                // The first vertex within tol of each end is used; any later match is ignored.
                if ((candPoint.DistanceBetweenSquared(startPt) < distSqr) && (startPoint == null))
                {
                    startPoint = candidate;
                }

                if ((candPoint.DistanceBetweenSquared(endPt) < distSqr) && (endVertex == null))
                {
                    endVertex = candidate;
                }
            }

            // Nothing is created when both ends match one and the same existing vertex, since the
            // edge would have zero length.
            if ((startPoint == null) || (startPoint != endVertex))
            {
                if (startPoint == null)
                {
                    // Each new vertex goes into the tree so that later segments ending within tol
                    // reuse it.
                    SectionPoly.MakeStandalonePolyVertex(startPt, SectionPoly.Tolerance, out startPoint);
                    IwExtent3d sptEx = new IwExtent3d(startPt, startPt);
                    sptEx.ExpandAbsolute(tol);
                    candidatePoints.AddToSpatialTree(sptEx, startPoint);
                }

                if (endVertex == null)
                {
                    SectionPoly.MakeStandalonePolyVertex(endPt, SectionPoly.Tolerance, out endVertex);
                    IwExtent3d eptEx = new IwExtent3d(endPt, endPt);
                    eptEx.ExpandAbsolute(tol);
                    candidatePoints.AddToSpatialTree(eptEx, endVertex);
                }

                IwTArray<IwPolyEdge> matchCandidateEdges = new IwTArray<IwPolyEdge>();
                if (startPoint != null && endVertex != null)
                {
                    // Looks for an edge already joining these vertices, so the same segment given
                    // twice is not built twice.
                    startPoint.FindPolyEdgesBetween(endVertex, matchCandidateEdges);
                }

                if (matchCandidateEdges.Size == 0)
                {
                    SectionPoly.CreateWireEdge(startPt, endPt, startPoint, endVertex, out IwPolyEdge _, out IwPolyEdge _);
                }
                else
                {
                    IwAssert.Message("Duplicate Found");
                }
            }
        }

        //merge the dangliing ends that are close together. Help create planar geom as we generally get cut in 2.00001 and0 2.00002 
        IwTArray<IwPolyVertex> sketchedVertices = SectionPoly.GetPolyVertices();
        IwTArray<IwPolyVertex> poolMatchedVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> connectEdges = new IwTArray<IwPolyEdge>();
        {
            // A vertex with exactly one starting edge is a dangling end and goes into the merge
            // pool.
            foreach (IwPolyVertex vertex in sketchedVertices)
            {
                vertex.GetStartingPolyEdges(connectEdges);
                if (connectEdges.Size == 1)
                {
                    poolMatchedVertices.Add(vertex);
                }
            }
            if (poolMatchedVertices.Size > 0)
            {
                bool done = false;
                while (!done)
                {
                    done = true;
                    for (int i = 0; i < (poolMatchedVertices.Size - 1); ++i)
                    {
                        IwVector3d pt1 = poolMatchedVertices[i].Point;
                        for (int j = i + 1; j < poolMatchedVertices.Size; ++j)
                        {
                            IwVector3d pt2 = poolMatchedVertices[j].Point;
                            double dist = pt1.DistanceBetween(pt2);
                            // Only the inner check decides. Ends closer than Tolerance*1000 are
                            // merged; with Tolerance 1e-6 that is 0.001.
                            if (dist < (SectionPoly.Tolerance * 100000))
                            {
                                if (dist < (SectionPoly.Tolerance * 1000))
                                {
                                    // Both ends are replaced by one vertex at their midpoint.
                                    SectionPoly.MergeWireVertices(poolMatchedVertices[i], poolMatchedVertices[j],
                                        (pt1 + pt2) / 2);
                                    // j is removed before i because j > i, so removing i first
                                    // would shift j down by one.
                                    poolMatchedVertices.RemoveAt(j, 1);
                                    poolMatchedVertices.RemoveAt(i, 1);
                                    // After a merge both loops restart from the start of the
                                    // reduced pool, until a full scan merges nothing.
                                    done = false;
                                    break;
                                }
                            }
                        }

                        if (!done)
                        {
                            break;
                        }
                    }
                }
            }
        }
        // IDs are generated after all edges and merges exist; FindAllSectionLoops resolves sketch
        // edges' section IDs through them.
        SectionPoly.IDMappersGenerateUniqueIDs();
    }

    /// <summary>
    /// Asks each sketch edge classified as StandardCurve to build a ruled surface along direction;
    /// edges of other classifications are skipped.
    /// </summary>
    public void CreateRuledDerivativeSurfaces(IwVector3d direction)
    {
        IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
        GetEdges(edges, false);
        foreach (IwSketchEdge edge in edges)
        {
            if (edge.Classification == IwSketchEdgeClassification.StandardCurve)
            {
                edge.CreateRuledDerivativeSurface(direction);
            }
        }
    }
    
    public void AddDimensionToEquationTable(IwEquationTable table, IwTArray<string> optAddedDimensions)
    {
        foreach (IwSketchDimension dim in GetDimensions())
        {
            // Only dimensions whose name is not already in the table are added, so existing
            // variables keep their values and equations.
            if (!table.DoesVairableExist(dim.IDName))
            {
                table.AddOrSetVariable(dim.IDName, dim.Value, dim.Equation, null);
                if (optAddedDimensions != null)
                {
                    // optAddedDimensions lets the caller see which names this call added.
                    optAddedDimensions.Add(dim.IDName);
                }
            }
        }
    }
    
    /// <summary>
    /// Builds a placement from one, two, or three or more points. Its Z scale of -1 makes it a
    /// mirror.
    /// </summary>
    public static IwAxis2Placement CreateMirrorPlaneFromPoints(IwTArray<IwVector3d> sPoints)
    {
        IwAxis2Placement fromPlane = new IwAxis2Placement(false);
        // A single point gives a fixed orientation built from the unit Z and Y directions at that
        // point.
        if (sPoints.Size == 1)
        {
            fromPlane.SetCanonical(sPoints[0], new IwVector3d(0, 0, 1), new IwVector3d(0, 1, 0));
        }
        else
        {
            IwVector3d origin = sPoints[0];
            //create the mirror plane
            IwVector3d toCurveDir = sPoints[1] - origin;
            // Coinciding first points (distance under 1e-12) return the placement unset and
            // without the mirror scale.
            if (toCurveDir.LengthSquared() < 1e-24)
            {
                return fromPlane;
            }

            toCurveDir.Unitize();
            
            // With two points, the second axis is built orthogonal to the point direction with
            // unit Z as the reference.
            if (sPoints.Size == 2)
            {
                IwVector3d tempNorm = new IwVector3d(0, 0, 1);
                toCurveDir.MakeUnitOrthoVectors(tempNorm, out _, out IwVector3d yAxis, out _);
                fromPlane.SetCanonical(origin, toCurveDir, yAxis);
            }
            else
            {
                // With three or more points, only the first three are used; the second direction
                // runs from point 1 to point 2.
                IwVector3d vDir = sPoints[2] - sPoints[1];
                vDir.Unitize();
                // example x along selected point direction, z up in screen space
                IwVector3d normal = vDir * toCurveDir;
                //set normal and x as the normal, xaxis direction as in reverse depth of the sketch. 
                fromPlane.SetCanonical(origin, toCurveDir, normal);
            }
        }
        
        // Negating the Z scale reflects through the plane of the first two axes.
        fromPlane.Scale = new IwVector3d(1, 1, -1);
        return fromPlane;
    }

    
    /// <summary>
    /// Resolves edge tags by unique ID or by GUID, marks each such tag found or not found, and
    /// returns the matched edge-tag pairs. Returns null for a null group or when nothing matched.
    /// </summary>
    public IwTArray<Tuple< IwSketchEdge, IwSelectionTag>> GetSketchEdgesInSelectionGroup(IwSelectionGroup selGroup)
    {
        if (selGroup == null)
        {
            return null;
        }
        IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> result = new IwTArray<Tuple<IwSketchEdge, IwSelectionTag>>();
        foreach (IwSelectionTag tag in selGroup.SelectionTags)
        {
            // Tags of other types are skipped and their status is not changed.
            if (tag.SelectionTagType == IwSelectionTagType.EdgesByEdgeTag)
            {
                IwSketchEdge edge = this.GetEdgeFromID(tag.UniqueID);
                if (edge != null)
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                    result.Add(new Tuple<IwSketchEdge, IwSelectionTag>(edge, tag));
                }
                else
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                }
            }
            // Both checks run for every tag, each on its own tag type.
            if (tag.SelectionTagType == IwSelectionTagType.EdgesByGuid)
            {
                IwSketchEdge edge = this.GetEdgeFromGuid(tag.GuidIdentifier);
                if (edge != null)
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                    result.Add(new Tuple<IwSketchEdge, IwSelectionTag>(edge, tag));
                }
                else
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                }
            }
        }

        // No matches returns null rather than an empty array, so callers must check for null.
        if (result.Size == 0)
        {
            return null;
        }
        return result;
    }
}
