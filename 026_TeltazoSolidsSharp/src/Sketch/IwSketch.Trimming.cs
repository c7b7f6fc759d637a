/*
 * Trims one sketch edge at the nearest crossings around a picked point, then keeps the rest of the
 * sketch in step with the result. TrimEdge finds cut parameters from other visible curves and from
 * sketch points lying on the edge, then picks the two cuts around the pick. For lines, circles and
 * arcs a permanent trim rewrites or splits the edge's own vertices. Otherwise the edge is hidden
 * as InvisibleReferenced and subset edges plus intersection-point edges stand in for the kept
 * pieces. UpdateCurves later uses SuppressTrimming to show either the originals or those subset
 * pieces, then reapplies fillet values and rebuilds curves, vertex points and primitives.
 * GetCurvesOfPrimitivesForFaces tags curves with the same TagEdgeIdentifier attribute that
 * TrimEdge reads back to map a curve to its edge.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// A topology containing geometry consisting of curves, surfaces, or points. Also, a sketch
/// can contain wireframe and face topologies but no solid topologies.
/// 
/// Dependencies between sketch objects:
///  A face is dependent on the edges that form its borders.
///  An edge is dependent on the endpoint vertices at either end.
///  A group is dependent on all of its child objects.
/// Sketch objects store the guids of their dependent subentities in this manner. This also
/// applies to vertices (an empty set) and subface edges (the guids of their base edges on
/// the face).
/// 
/// Dependencies are also defined by constraints.  A constraint is dependent on all of the
/// guids of its reference objects.  The reverse guid links for each constraint are also
/// stored by the reference objects.
/// </summary>
public partial class IwSketch : IwTopology
{
    /// <summary>
    /// Trimming or suppressing edges at the intersections to allow for closed shapes during extrusion.
    /// </summary>
    public void TrimEdge(IwSketchEdge edgeToTrim, IwVector3d crTrimAwayPoint,
        bool permanentTrim, bool verticesOntoEdge, bool sharedCenterAndRadii, out bool rbNothingTrimmed)
    {
        // Only the non-permanent path sets this to false, after a span to remove has been found;
        // every other exit, including a finished permanent trim, leaves it true.
        rbNothingTrimmed = true;
        // Tolerances scale with the pick point's coordinate size: with a MaxDimension of 9,
        // lineLength is (9 + 1) * 1e-6 = 1e-5 and lineThreshold is 1e-3. That threshold is reused
        // for intersections, point drops, bounding-box tests, snapping and the degenerate-piece
        // checks further down.
        double lineLength = (crTrimAwayPoint.MaxDimension + 1.0) * 1.0e-6;
        double lineThreshold = 100d * lineLength;
        // Each visible curve carries a TagEdgeIdentifier attribute whose FirstGUID is looked up
        // below to find the sketch edge it came from.
        IwTArray<IwCurve> visibleCurves = GetVisibleCurves();
        IwTArray<IwVector3d> points = [];

        // Sketch points are gathered so that a point lying on the edge counts as a cut position,
        // just like a crossing with another curve.
        GetPoints(points, false);

        // Permanent trimming rewrites vertices and handles only lines, circles and arcs; any other
        // edge type is sent to the subset-edge path at the end of the method.
        if (!edgeToTrim.IsLine && !edgeToTrim.IsCircleOrArc)
            permanentTrim = false;

        // The curve is built on demand so the closest-point, intersection and evaluation calls
        // below always have geometry to work on.
        if (edgeToTrim.Curve == null)
            edgeToTrim.UpdateCurve();
        IwCurve curveToTrim = edgeToTrim.Curve;
        // The trim interval is the part of the curve the edge currently covers, and intersections
        // are searched only inside it.
        IwExtent1d trimInterval = edgeToTrim.TrimInterval;

        IwExtent1d extendedTrimInterval = new(trimInterval);
        // The parameter nearest the pick point decides which span between neighbouring cuts is
        // removed.
        double trimParam = curveToTrim.ClosestPoint(crTrimAwayPoint);

        IwSolutionArray sols = new(12);
        // Holds every cut parameter on curveToTrim; AddSortedParameter keeps it in ascending
        // order, which the bracket search below depends on.
        IwTArray<double> arrayesk;
        arrayesk = [];

        // Put all intersections and points on curve in array
        bool trimAtMinParam = false;
        bool trimAtMaxParam = false;
        IwSketchEdge subsetStartEdge = null;
        IwSketchEdge subsetEndEdge = null;
        for (int i = 0; i < visibleCurves.Size; i++)
        {
            IwCurve curve = visibleCurves[i];
            IwTagAttribute tag = curve.FindAttribute(IwTagAttribute.TagEdgeIdentifier) as IwTagAttribute;
            IwSketchEdge pEdge = GetEdgeFromGuid(tag.FirstGUID);
            // A curve whose tag maps to no edge is always intersected; otherwise the edge being
            // trimmed, hidden referenced edges and construction curves are skipped, so only
            // visible geometry can cut the edge.
            if (pEdge == null || (pEdge != edgeToTrim && pEdge.Classification != IwSketchEdgeClassification.InvisibleReferenced &&
                    pEdge.Classification != IwSketchEdgeClassification.ConstructionCurve))
            {
                if (curve != null)
                {
                    IwExtent1d curveInterval = curve.NaturalInterval;
                    curveToTrim.GlobalCurveIntersect(trimInterval, curve, curveInterval, lineThreshold, sols);
                    for (int j = 0; j < sols.Size; j++)
                    {
                        IwSolution sol = sols[j];
                        // curveToTrim is the first curve passed to GlobalCurveIntersect, so
                        // StartValues[0] is the crossing's parameter on the edge being trimmed.
                        double x = sol.StartValues[0];
                        AddSortedParameter(x, arrayesk);
                    }
                }
            }
        }
        IwExtent3d bbox = new IwExtent3d();
        curveToTrim.CalculateBoundingBox(ref bbox);
        // The box is grown by twice the threshold so that points just off the curve's ends still
        // reach the projection test.
        bbox.ExpandAbsolute(lineThreshold * 2.0);
        for (int j = 0; j < points.Size; j++)
        {
            // The box test is a cheap filter that spares most points from the costlier DropPoint
            // projection.
            if (bbox.ContainsPoint3d(points[j], lineThreshold))
            {
                bool onCurve;
                double dParam, curveDist;
                // DropPoint projects the point onto the curve; only points within lineThreshold of
                // it report onCurve and add a cut parameter.
                curveToTrim.DropPoint(points[j], lineThreshold, out onCurve, out dParam, out curveDist);
                if (onCurve)
                    AddSortedParameter(dParam, arrayesk);
            }
        }

        trimAtMinParam = false;
        trimAtMaxParam = false;

        double trimParamMin = 0.0;
        double trimParamMax = 0.0;
        // With no cuts at all, both flags stay false and the edge is deleted further down instead
        // of being trimmed.
        if (arrayesk.Size > 0)
            {

            // On a periodic curve the removed span can cross the seam. A pick before the first cut
            // or after the last one removes the span from the last cut round to the first, so both
            // ends are flagged with trimParamMin = first and trimParamMax = last.
            if (curveToTrim.IsPeriodic())
            {
                if (trimParam < arrayesk.FirstElement)
                {
                    trimAtMinParam = true;
                    trimParamMin = arrayesk.FirstElement;
                    trimAtMaxParam = true;
                    trimParamMax = arrayesk.LastElement;

                    if (arrayesk.Size == 0)
                    {
                        edgeToTrim.Dispose(); // nothing to trim against, so remove this
                        return;
                    }
                }
                else if (trimParam > arrayesk.LastElement)
                {
                    trimAtMinParam = true;
                    trimParamMin = arrayesk.FirstElement;
                    trimAtMaxParam = true;
                    trimParamMax = arrayesk.LastElement;
                }
                else
                {
                    // The loop finds the first cut above the pick. With cuts {0.2, 0.5, 0.8} and
                    // trimParam 0.6, i = 2 gives trimParamMin = 0.8 and trimParamMax = 0.5, so Min
                    // names the cut after the pick and Max the cut before it.
                    for (int i = 1; i < arrayesk.Size; i++)
                    {
                        if (trimParam < arrayesk[i])
                        {
                            trimAtMinParam = true;
                            trimParamMin = arrayesk[i];
                            trimAtMaxParam = true;
                            trimParamMax = arrayesk[i - 1];
                            break;
                        }
                    }
                }
                }
            else
            {
                // On an open curve, a pick before the first cut or after the last one flags only
                // the min end, at the first cut, and trimParamMax stays 0.0.
                if (trimParam < arrayesk.FirstElement)
                {
                    trimAtMinParam = true;
                    trimParamMin = arrayesk.FirstElement;
                }
                else if (trimParam > arrayesk.LastElement)
                {
                    trimAtMinParam = true;
                    trimParamMin = arrayesk.FirstElement;
                }
                else
                {
                    // Same bracket search as the periodic case. A pick exactly equal to the last
                    // cut matches no i, leaves both flags false and so deletes the edge.
                    for (int i = 1; i < arrayesk.Size; i++)
                    {
                        if (trimParam < arrayesk[i])
                        {
                            trimAtMinParam = true;
                            trimParamMin = arrayesk[i];
                            trimAtMaxParam = true;
                            trimParamMax = arrayesk[i - 1];
                            break;
                        }
                    }
                }
            }
            }
        // When no bracketing cut was found, the whole edge is removed rather than shortened.
        if (!trimAtMaxParam && !trimAtMinParam)
        {
            edgeToTrim.Dispose(); // nothing to trim against, so remove this
            return;
        }

        // The permanent path edits the edge itself: it moves or replaces its end vertices or
        // splits it into two edges, and creates no subset edges.
        if (permanentTrim)
        {
            // Dimensions on the edge are removed because the geometry they measure is about to
            // change.
            foreach (IwSketchDimension dim in edgeToTrim.Dimensions)
            {
                dim.Dispose();
            }


            IwSketchVertex v1 = edgeToTrim.StartVertex;
            IwSketchVertex v2 = edgeToTrim.EndVertex;

            // p1 and p2 are the positions of the two bracketing cuts, and they become the new
            // endpoints of the kept geometry.
            curveToTrim.EvaluatePoint(trimParamMin, out IwVector3d p1);
            curveToTrim.EvaluatePoint(trimParamMax, out IwVector3d p2);

            // A cut sitting on an end of the trim interval is just the edge's existing endpoint,
            // so that side needs no trim. Circles are exempt because their interval bounds are not
            // real endpoints.
            if (trimInterval.IsValueOnBoundary(trimParamMin) && !edgeToTrim.IsCircle)
                trimAtMinParam = false;

            if (trimInterval.IsValueOnBoundary(trimParamMax) && !edgeToTrim.IsCircle)
                trimAtMaxParam = false;

            // When both cuts sit on the edge's own ends, the picked span is the whole edge, so the
            // edge is deleted.
            if (!trimAtMaxParam && !trimAtMinParam)
            {
                edgeToTrim.Dispose(); // nothing to trim against, so remove this
                return;
            }

            // Only the lower cut lies inside the edge, so the end vertex moves to p2 and the edge
            // keeps [start, trimParamMax].
            if (trimAtMaxParam && !trimAtMinParam)
            {
                // The edge is hidden while snapping so that p2 does not snap back onto the edge
                // being trimmed.
                edgeToTrim.IsVisible = false;
                SnapPointToEdgeOrVertex(p2, lineThreshold, out IwSketchVertex snappedVertex2, out IwSketchEdge snappedEdge2, out IwVector3d vec2, out double t2);
                edgeToTrim.IsVisible = true;

                // The snapped vertex is about to become this edge's endpoint, so any PointOn
                // constraint that pins it onto this edge is removed.
                if (verticesOntoEdge && snappedVertex2 != null)
                {
                    foreach (IwSketchConstraint verticesConstr in snappedVertex2.Constraints)
                    {
                        if (verticesConstr.ConstraintType == IwConstraintType.PointOn)
                        {
                            if (verticesConstr.Edges.FirstElement == edgeToTrim)
                            {
                                verticesConstr.Dispose();
                            }
                        }
                    }
                }

                // An end vertex used by this edge alone can be moved or replaced directly. A
                // vertex shared with other edges is detached and replaced instead, which leaves
                // the neighbouring edges untouched.
                if (v2 != null && v2.Edges.Size == 1)
                {
                    // The vertex's dimensions are removed because it is either moved or disposed
                    // just below.
                    foreach (IwSketchDimension dim in v2.Dimensions)
                    {
                        dim.Dispose();
                    }

                    // Reusing the snapped vertex joins the new end to the existing geometry at
                    // that spot.
                    if (snappedVertex2 != null && verticesOntoEdge)
                    {
                        v2.Dispose();
                        edgeToTrim.AddSketchVertex(snappedVertex2);
                    }
                    else
                    {
                        // The vertex is moved onto the cut, and a PointOn constraint keeps it on
                        // whichever edge it landed on.
                        v2.Point = p2;
                        if (verticesOntoEdge && snappedEdge2 != null)
                        {
                            new IwSketchConstraint(IwConstraintType.PointOn, this, v2, snappedEdge2);
                        }
                    }
                }
                else
                {
                    if (snappedVertex2 != null && verticesOntoEdge)
                    {
                        if (v2 != null)
                            v2.RemoveEdge(edgeToTrim);
                        edgeToTrim.AddSketchVertex(snappedVertex2);
                    }
                    else
                    {
                        // The shared vertex stays with the other edges, and a fresh vertex at p2
                        // becomes this edge's end.
                        IwSketchVertex v3 = new(this)
                        {
                            Point = p2
                        };
                        if (v2 != null)
                            v2.RemoveEdge(edgeToTrim);
                        edgeToTrim.AddSketchVertex(v3);

                        if (verticesOntoEdge && snappedEdge2 != null)
                        {
                            new IwSketchConstraint(IwConstraintType.PointOn, this, v3, snappedEdge2);
                        }
                    }
                }

                // The curve is rebuilt from the edge's new vertices.
                edgeToTrim.UpdateCurve();
            }
            else if (trimAtMinParam && !trimAtMaxParam)
            {
                edgeToTrim.IsVisible = false; // don't want to snap to thyself
                SnapPointToEdgeOrVertex(p1, lineThreshold, out IwSketchVertex snappedVertex1, out IwSketchEdge snappedEdge1, out IwVector3d vec1, out double t1);
                edgeToTrim.IsVisible = true;

                if (verticesOntoEdge && snappedVertex1 != null)
                {
                    foreach (IwSketchConstraint verticesConstr in snappedVertex1.Constraints)
                    {
                        if (verticesConstr.ConstraintType == IwConstraintType.PointOn)
                        {
                            if (verticesConstr.Edges.FirstElement == edgeToTrim)
                            {
                                verticesConstr.Dispose();
                            }
                        }
                    }
                }

                // This mirrors the end-vertex case: the start vertex v1 moves to p1, or is swapped
                // for a snapped or new vertex through AddStartSketchVertex so that it stays first,
                // leaving [trimParamMin, end].
                if (v1 != null && v1.Edges.Size == 1)
                {
                    foreach (IwSketchDimension dim in v1.Dimensions)
                    {
                        dim.Dispose();
                    }

                    if (snappedVertex1 != null && verticesOntoEdge)
                    {
                        v1.Dispose();
                        edgeToTrim.AddStartSketchVertex(snappedVertex1);
                    }
                    else
                    {
                        v1.Point = p1;
                        if (verticesOntoEdge && snappedEdge1 != null)
                        {
                            new IwSketchConstraint(IwConstraintType.PointOn, this, v1, snappedEdge1);
                        }
                    }
                }
                else
                {
                    if (snappedVertex1 != null && verticesOntoEdge)
                    {
                        if (v1 != null)
                            v1.RemoveEdge(edgeToTrim);
                        edgeToTrim.AddStartSketchVertex(snappedVertex1);
                    }
                    else
                    {
                        IwSketchVertex v3 = new(this)
                        {
                            Point = p1
                        };
                        if (v1 != null)
                            v1.RemoveEdge(edgeToTrim);
                        edgeToTrim.AddStartSketchVertex(v3);

                        if (verticesOntoEdge && snappedEdge1 != null)
                        {
                            new IwSketchConstraint(IwConstraintType.PointOn, this, v3, snappedEdge1);
                        }
                    }
                }
                edgeToTrim.UpdateCurve();
            }
            else if (trimAtMinParam && trimAtMaxParam)
            {
                edgeToTrim.IsVisible = false; // don't want to snap to thyself

                // Both cut points are snapped while the edge is still hidden, so neither snaps
                // onto the edge itself.
                SnapPointToEdgeOrVertex(p2, lineThreshold, out IwSketchVertex snappedVertex2, out IwSketchEdge snappedEdge2, out IwVector3d vec2, out double t2);
                SnapPointToEdgeOrVertex(p1, lineThreshold, out IwSketchVertex snappedVertex1, out IwSketchEdge snappedEdge1, out IwVector3d vec1, out double t1);
                edgeToTrim.IsVisible = true;

                if (verticesOntoEdge && snappedVertex2 != null)
                {
                    foreach (IwSketchConstraint verticesConstr in snappedVertex2.Constraints)
                    {
                        if (verticesConstr.ConstraintType == IwConstraintType.PointOn)
                        {
                            if (verticesConstr.Edges.FirstElement == edgeToTrim)
                            {
                                verticesConstr.Dispose();
                            }
                        }
                    }
                }
                if (verticesOntoEdge && snappedVertex1 != null)
                {
                    foreach (IwSketchConstraint verticesConstr in snappedVertex1.Constraints)
                    {
                        if (verticesConstr.ConstraintType == IwConstraintType.PointOn)
                        {
                            if (verticesConstr.Edges.FirstElement == edgeToTrim)
                            {
                                verticesConstr.Dispose();
                            }
                        }
                    }
                }

                // upper will hold the piece of the edge that lies past the removed span.
                IwSketchEdge upper = null;


                // Removing one span of a circle leaves an arc from the cut at trimParamMin round
                // to the cut at trimParamMax, which is the part that does not contain the pick.
                if (edgeToTrim.IsCircle)
                {
                    // Both points get trimmed away so the only thing left is an arc
                    curveToTrim.EvaluatePoint(trimParamMin, out IwVector3d sp);
                    curveToTrim.EvaluatePoint(trimParamMax, out IwVector3d ep);
                    IwSketchArcEdge newArc = new IwSketchArcEdge(this, IwSketchEdgeClassification.StandardCurve)
                    {
                        Radius = edgeToTrim.Radius
                    };

                    // The arc is built from the start vertex at sp, the circle's first vertex as
                    // its second vertex, and the end vertex at ep. Snapped vertices are reused
                    // only when verticesOntoEdge is set.
                    IwSketchVertex v3 = snappedVertex1;
                    if (v3 == null || !verticesOntoEdge)
                    {
                        v3 = new IwSketchVertex(this);
                        v3.Point = sp;
                    }
                    newArc.AddSketchVertex(v3);

                    if (snappedEdge1 != null && verticesOntoEdge)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, this, v3, snappedEdge1);
                    }

                    IwSketchVertex v5 = edgeToTrim.Vertices[0];
                    IwSketchVertex v6 = edgeToTrim.Vertices.LastElement;

                    newArc.AddSketchVertex(v5);

                    IwSketchVertex v4 = snappedVertex2;
                    if (v4 == null || !verticesOntoEdge)
                    {
                        v4 = new IwSketchVertex(this);
                        v4.Point = ep;
                    }
                    newArc.AddSketchVertex(v4);

                    if (snappedEdge2 != null && verticesOntoEdge)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, this, v4, snappedEdge2);
                    }




                    newArc.UpdateCurve();
                    // The new arc's trim interval is set to its whole rebuilt curve.
                    newArc.TrimInterval = newArc.Curve.NaturalInterval;

                    // The circle's first vertex is detached, since the new arc now also uses it,
                    // before the circle itself is disposed.
                    edgeToTrim.RemoveFirstVertex();
                    edgeToTrim.Dispose();

                    return;
                }

                // v8 is the old end vertex. It leaves this edge and becomes the end of the upper
                // piece.
                IwSketchVertex v7 = edgeToTrim.Vertices[0];
                IwSketchVertex v8 = edgeToTrim.Vertices.LastElement;

                curveToTrim.EvaluatePoint(trimParamMin, out IwVector3d firstPointt);
                curveToTrim.EvaluatePoint(trimParamMax, out IwVector3d lastPointt);
                IwSketchVertex ppv = null;
                // An arc's second vertex is its middle vertex, and the upper copy needs one too.
                if (edgeToTrim.IsArc)
                {
                    ppv = edgeToTrim.Vertices[1];
                }

                IwSketchVertex v9 = snappedVertex2;
                if (v9 == null || !verticesOntoEdge)
                {
                    v9 = new IwSketchVertex(this);
                    v9.Point = lastPointt;
                }
                // The edge now ends at v9 on the trimParamMax cut, so it keeps [start,
                // trimParamMax].
                v8.RemoveEdge(edgeToTrim);
                edgeToTrim.AddSketchVertex(v9);
                if (snappedEdge2 != null && verticesOntoEdge)
                {
                    new IwSketchConstraint(IwConstraintType.PointOn, this, v9, snappedEdge2);
                }

                // permanentTrim was cleared at the top for edges that are neither lines nor
                // circles or arcs, and circles returned above, so upper is expected to be set here
                // for arcs and lines.
                if (edgeToTrim.IsArc)
                {
                    // We need another arc to add to the map to denote the intersection section of the arc
                    upper = edgeToTrim.Copy();
                    // With sharedCenterAndRadii the two arcs are tied by an Equal constraint.
                    // Otherwise the copy gets its own middle vertex at the same position, so the
                    // two arcs do not share one.
                    if (sharedCenterAndRadii)
                    {
                        new IwSketchConstraint(IwConstraintType.Equal, this, edgeToTrim, upper);
                    }
                    else
                    {
                        IwSketchVertex newVertex = edgeToTrim.Vertices[1];
                        ppv = new(this);
                        ppv.Point = newVertex.Point;
                    }
                }
                else if (edgeToTrim.IsLine)
                {
                    // We need another line to add to the map to denote the intersection section of the line
                    upper = edgeToTrim.Copy();
                }

                // upper is given the trimParamMin cut, the middle vertex for arcs, and then the
                // old end v8, so it spans [trimParamMin, old end].
                IwSketchVertex v10 = snappedVertex1;
                if (v10 == null || !verticesOntoEdge)
                {
                    v10 = new IwSketchVertex(this);
                    v10.Point = firstPointt;
                }
                upper.AddSketchVertex(v10);
                if (edgeToTrim.IsArc)
                {
                    upper.AddSketchVertex(ppv);
                }

                upper.AddSketchVertex(v8);
                if (snappedEdge1 != null && verticesOntoEdge)
                {
                    new IwSketchConstraint(IwConstraintType.PointOn, this, v10, snappedEdge1);
                }

                // Both pieces are rebuilt from their new vertex lists.
                upper.UpdateCurve();
                edgeToTrim.UpdateCurve();
            }
        }
        else
        {
            // save border extents.
            extendedTrimInterval = new(trimParamMin);
            // The extent is built from both parameters, so Min and Max are the sorted cuts: Min
            // 0.8 and Max 0.5 give [0.5, 0.8]. When only the min end is flagged, trimParamMax is
            // still 0.0, so the extent reaches down to 0.0.
            extendedTrimInterval.AddValue(trimParamMax);

            bool isSubset = false;

            // An edge that is already a subset edge is trimmed in place and not wrapped in a
            // further subset.
            if (edgeToTrim is IwSketchSubsetEdge)
                isSubset = true;

            // create new extents that will be used to create a portion
            // of the passed in curve.
            if (!trimAtMinParam && !trimAtMaxParam)
            {
                edgeToTrim.Classification = IwSketchEdgeClassification.InvisibleReferenced;
                rbNothingTrimmed = true;
                IwSketchSubsetEdge sketchEdge = new IwSketchSubsetEdge(this, IwSketchEdgeClassification.StandardCurve)
                {
                    IsFullyConstrained = edgeToTrim.IsFullyConstrained
                };
                sketchEdge.LinkInputReference(edgeToTrim);
                sketchEdge.TrimInterval = new IwExtent1d(0, 0);
                sketchEdge.UpdateCurve();

                return;
            }

            // From here on a real span is being removed, so the caller is told that something was
            // trimmed.
            rbNothingTrimmed = false;

            IwExtent1d intExtent = trimInterval;
            // An end of the removed span that matches an end of the trim interval within an
            // absolute 1e-6 is not a trim on that side.
            if (System.Math.Abs(trimInterval.Max - extendedTrimInterval.Max) < 1e-6)
                trimAtMaxParam = false;
            if (System.Math.Abs(trimInterval.Min - extendedTrimInterval.Min) < 1e-6)
                trimAtMinParam = false;

            // With trimInterval [0, 1] and extended [0.3, 0.6], intExtent becomes [0.6, 1], the
            // piece after the span, and trimInterval becomes [0, 0.3], the piece before it. A
            // min-only trim keeps the piece before; any other case keeps the piece after.
            if (trimAtMinParam && trimAtMaxParam)
            {
                intExtent.SetMinMax(extendedTrimInterval.Max, intExtent.Max);
                trimInterval.SetMinMax(trimInterval.Min, extendedTrimInterval.Min);
            }
            else if (trimAtMinParam)
            {
                trimInterval.SetMinMax(trimInterval.Min, extendedTrimInterval.Min);
            }
            else
            {
                trimInterval.SetMinMax(extendedTrimInterval.Max, trimInterval.Max);
            }

            // firstPoint and lastPoint are the ends of the removed span, while newStartPoint and
            // newEndPoint are the ends of the piece kept in trimInterval.
            curveToTrim.EvaluatePoint(extendedTrimInterval.Min, out IwVector3d firstPoint);
            curveToTrim.EvaluatePoint(extendedTrimInterval.Max, out IwVector3d lastPoint);
            curveToTrim.EvaluatePoint(trimInterval.Min, out IwVector3d newStartPoint);
            curveToTrim.EvaluatePoint(trimInterval.Max, out IwVector3d newEndPoint);

            // The edge is hidden so that both span ends snap to other geometry and not to this
            // edge.
            edgeToTrim.IsVisible = false;

            IwSketchVertex snappedEndPoint;
            IwSketchEdge snappedEndEdge;
            IwVector3d pEndPoint;
            double pEndValue;
            SnapPointToEdgeOrVertex(lastPoint, lineThreshold, out snappedEndPoint, out snappedEndEdge, out pEndPoint, out pEndValue);

            IwSketchVertex snappedStartPoint;
            IwSketchEdge snappedStartEdge;
            IwVector3d pStartPoint;
            double pStartValue;
            SnapPointToEdgeOrVertex(firstPoint, lineThreshold, out snappedStartPoint, out snappedStartEdge, out pStartPoint, out pStartValue);

            edgeToTrim.IsVisible = true;
            // The original edge is hidden but kept as the input reference for the subset edges
            // that now display its pieces.
            edgeToTrim.Classification = IwSketchEdgeClassification.InvisibleReferenced;

            if (isSubset)
            {
                // Modify the points/params of the subset edge itself
                if (trimAtMinParam && trimAtMaxParam)
                {
                    // The subset edge keeps its front part by ending at a vertex on firstPoint. A
                    // new subset edge on the same base edge runs from a vertex at newEndPoint to
                    // the old end vertex.
                    IwSketchVertex oldEndVertex = edgeToTrim.EndVertex;
                    edgeToTrim.RemoveLastVertex();

                    edgeToTrim.IsFullyConstrained = edgeToTrim.IsFullyConstrained;
                    IwSketchVertex v2 = AddOrSnapPoint(firstPoint);
                    // Vertices created by the trim are tagged Derived.
                    v2.VertexType = IwSketchVertexType.Derived;
                    edgeToTrim.AddSketchVertex(v2);
                    if (verticesOntoEdge && snappedStartEdge != null)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, this, v2, snappedStartEdge);
                    }

                    IwSketchSubsetEdge sketchEdge = new IwSketchSubsetEdge(this, IwSketchEdgeClassification.StandardCurve)
                    {
                        IsFullyConstrained = edgeToTrim.IsFullyConstrained
                    };

                    sketchEdge.LinkInputReference(edgeToTrim.BaseEdge);

                    IwSketchVertex v3 = AddOrSnapPoint(newEndPoint);
                    sketchEdge.AddSketchVertex(v3);
                    if (verticesOntoEdge && snappedEndEdge != null)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, this, v3, snappedEndEdge);
                    }

                    sketchEdge.AddSketchVertex(oldEndVertex);
                }
                else if (trimAtMinParam && !trimAtMaxParam)
                {
                    // Only the end side moves: the last vertex is replaced by one at newEndPoint.
                    edgeToTrim.RemoveLastVertex();
                    edgeToTrim.IsFullyConstrained = edgeToTrim.IsFullyConstrained;

                    IwSketchVertex v2 = AddOrSnapPoint(newEndPoint);
                    v2.VertexType = IwSketchVertexType.Derived;
                    edgeToTrim.AddSketchVertex(v2);

                    if (verticesOntoEdge && snappedStartEdge != null)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, this, v2, snappedStartEdge);
                    }
                }
                else if (!trimAtMinParam && trimAtMaxParam)
                {
                    // Only the start side moves: the first vertex is replaced by one at
                    // newStartPoint, added through AddStartSketchVertex so that it stays first.
                    edgeToTrim.RemoveFirstVertex();
                    edgeToTrim.IsFullyConstrained = edgeToTrim.IsFullyConstrained;

                    IwSketchVertex v2 = AddOrSnapPoint(newStartPoint);
                    v2.VertexType = IwSketchVertexType.Derived;
                    edgeToTrim.AddStartSketchVertex(v2);

                    if (verticesOntoEdge && snappedEndEdge != null)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, this, v2, snappedEndEdge);
                    }
                }
                else if (!trimAtMinParam && !trimAtMaxParam)
                {
                    edgeToTrim.Dispose();
                }
            }
            else
            {
                // Create new subset edges that will represent the trimmed away
                // bits of the edges around the intersections. Make sure these
                // edges are distinct or degenerate before creating them.

                if (trimAtMinParam && trimAtMaxParam)
                {
                    // intExtent holds the piece after the removed span. This subset edge
                    // references the original and becomes subsetStartEdge only if that piece is
                    // longer than lineThreshold.
                    IwSketchEdge middleEdge = new IwSketchSubsetEdge(this, IwSketchEdgeClassification.StandardCurve);
                    middleEdge.IsFullyConstrained = edgeToTrim.IsFullyConstrained;
                    IwVector3d pStart = new(), pEnd = new();

                    middleEdge.LinkInputReference(edgeToTrim);

                    curveToTrim.EvaluatePoint(intExtent.Min, out pStart);
                    curveToTrim.EvaluatePoint(intExtent.Max, out pEnd);
                    if (pStart.DistanceBetween(pEnd) > lineThreshold)
                    {
                        IwSketchVertex startVertex = AddOrSnapPoint(pStart);

                        IwSketchVertex endVertex = AddOrSnapPoint(pEnd);
                        startVertex.VertexType = IwSketchVertexType.Derived;
                        endVertex.VertexType = IwSketchVertexType.Derived;
                        middleEdge.AddSketchVertex(startVertex);
                        middleEdge.AddSketchVertex(endVertex);
                        middleEdge.UpdateCurve();

                        subsetStartEdge = middleEdge;
                    }
                }

                // The piece left in trimInterval gets its own subset edge only when its ends are
                // more than lineThreshold apart, which skips degenerate pieces.
                if (newStartPoint.DistanceBetween(newEndPoint) > lineThreshold)
                {
                    IwSketchSubsetEdge leftEdge = new IwSketchSubsetEdge(this, IwSketchEdgeClassification.StandardCurve)
                    {
                        IsFullyConstrained = edgeToTrim.IsFullyConstrained
                    };

                    leftEdge.LinkInputReference(edgeToTrim);

                    IwSketchVertex v4 = AddOrSnapPoint(newStartPoint);
                    IwSketchVertex v5 = AddOrSnapPoint(newEndPoint);
                    v4.VertexType = IwSketchVertexType.Derived;
                    v5.VertexType = IwSketchVertexType.Derived;
                    leftEdge.AddSketchVertex(v4);
                    leftEdge.AddSketchVertex(v5);
                    leftEdge.UpdateCurve();
                    subsetEndEdge = leftEdge;
                }

                // If there is no intersection points on the other side of the subsetEdgeEnd, then it will not be recognizable
                // in the sketch, so add an intersection point edge to fix this
                if (subsetEndEdge != null)
                {
                    // An invisible intersection-point edge records the cut at firstPoint. It is
                    // linked to the base edges of both the original edge and the new subset edge.
                    IwSketchIntersectionPointEdge pointEdge = new IwSketchIntersectionPointEdge(this, IwSketchEdgeClassification.InvisibleReferenced)
                    {
                        IsFullyConstrained = edgeToTrim.IsFullyConstrained
                    };
                    IwSketchEdge p1 = subsetEndEdge.BaseEdge;
                    IwSketchEdge p2 = edgeToTrim.BaseEdge;

                    pointEdge.LinkInputReference(p2);
                    pointEdge.LinkInputReference(p1);

                    IwSketchVertex newVert = AddOrSnapPoint(firstPoint);
                    pointEdge.AddSketchVertex(newVert);
                }

                // If there is no intersection points on the other side of the subsetEdgeStart, then it will not be recognizable
                // in the sketch, so add an intersection point edge to fix this
                if (subsetStartEdge != null)
                {
                    // Same as above for subsetStartEdge, with the cut at lastPoint.
                    IwSketchIntersectionPointEdge pointEdge = new IwSketchIntersectionPointEdge(this, IwSketchEdgeClassification.InvisibleReferenced)
                    {
                        IsFullyConstrained = edgeToTrim.IsFullyConstrained
                    };
                    IwSketchEdge p1 = subsetStartEdge.BaseEdge;
                    IwSketchEdge p2 = edgeToTrim.BaseEdge;

                    pointEdge.LinkInputReference(p2);
                    pointEdge.LinkInputReference(p1);

                    IwSketchVertex newVert = AddOrSnapPoint(lastPoint);
                    pointEdge.AddSketchVertex(newVert);
                }
            }
        }
    }

    /// <summary>Iterates over the sketch edges and recalculates their
    /// underlying curves and the point position of their vertices.</summary>
    /// <remarks>Update Curves is called by the sketch associator and should
    /// not be called directly to avoid unpredictable results.</remarks>
    public void UpdateCurves()
    {
       IDMappersGenerateUniqueIDs(); // ensure that we have the latest mapping schemes

        IwTArray<IwSketchEdge> edges = new(32);
        GetEdges(edges, false);

        // NOTE: If we are not supressing trimming, we remove intersection edge subsets from those maps.

        if (SuppressTrimming)
        {
            // With trimming suppressed the original geometry is shown. Hidden edges that are not
            // subsets return to standard curves, while subset edges and intersection-point edges,
            // together with the latter's vertices, are hidden.
            foreach (IwSketchEdge edge in edges)
            {
                if (edge.Classification == IwSketchEdgeClassification.InvisibleReferenced)
                {
                    if (edge.EdgeType != IwSketchEdgeType.SubsetCurve)
                    {
                        edge.Classification = IwSketchEdgeClassification.StandardCurve;
                    }
                }
                if (edge.EdgeType == IwSketchEdgeType.IntersectionPoint)
                {
                    edge.Classification = IwSketchEdgeClassification.InvisibleReferenced;
                    foreach (IwSketchVertex v in edge.Vertices)
                    {
                        v.IsVisible = false;
                    }
                }
                if (edge.EdgeType == IwSketchEdgeType.SubsetCurve)
                {
                    edge.Classification = IwSketchEdgeClassification.InvisibleReferenced;
                }
            }
        }
        else
        {
            // Otherwise intersection points are shown, and each subset edge hides every edge it
            // takes input from. A subset edge is shown only when no edge depends on it, so in a
            // chain of subsets only the last one stays visible.
            foreach (IwSketchEdge edge in edges)
            {
                if (edge.EdgeType == IwSketchEdgeType.IntersectionPoint)
                {
                    edge.Classification = IwSketchEdgeClassification.StandardCurve;
                    foreach (IwSketchVertex v in edge.Vertices)
                    {
                        v.IsVisible = true;
                    }
                }
                if (edge.EdgeType == IwSketchEdgeType.SubsetCurve)
                {
                    foreach (IwSketchEdge parentInputEdge in edge.InputReferenceEdges)
                    {
                        parentInputEdge.Classification = IwSketchEdgeClassification.InvisibleReferenced;
                    }
                    if (edge.OutputDependentEdges.Size == 0)
                    {
                        edge.Classification = IwSketchEdgeClassification.StandardCurve;
                    }
                }
            }
        }

        IwTArray<IwSketchVertex> vertices = new(32);
        GetVertices(vertices, false);
        // Fillet data is cleared on every vertex first, so a vertex that lost its fillet dimension
        // ends with no corner.
        for (int j = 0; j < vertices.Size; j++)
        {
            IwSketchVertex v = vertices[j];
            v.CornerRadius = 0.0;
            v.CornerType = IwVertexFilletType.None;
        }

        // Each fillet dimension then rewrites its vertices: a Value of 2.5 sets a radius of 2.5,
        // and a Value2 of 1.0 becomes (IwVertexFilletType)1. If a vertex has several such
        // dimensions, the last one wins.
        IwTArray<IwSketchDimension> dims = GetDimensions();
        foreach (IwSketchDimension dim in dims)
        {
            if (dim.ConstraintType == IwConstraintType.FilletVertexOperation)
            {
                foreach (IwSketchVertex v in dim.Vertices)
                {
                    v.CornerRadius = dim.Value;
                    v.CornerType = (IwVertexFilletType)(int)dim.Value2;
                }
            }
        }

        IwTArray<IwSketchEdge> killArray = new(32);
        // First pass: every edge except mirror curves is rebuilt.
        for (int i = 0; i < edges.Size; i++)
        {
            IwSketchEdge edge = edges[i];
            if (edge.EdgeType != IwSketchEdgeType.MirrorCurve)
            {
                edge.UpdateCurve();
            }
        }
        // Vertex points are refreshed after the non-mirror curves have been rebuilt.
        for (int j = 0; j < vertices.Size; j++)
            vertices[j].UpdatePoint();

        // Mirror curves are rebuilt in a second pass, after every other edge and every vertex
        // point has been refreshed in this call.
        for (int i = 0; i < edges.Size; i++)
        {
            IwSketchEdge edge = edges[i];
            if (edge.EdgeType == IwSketchEdgeType.MirrorCurve)
            {
                edge.UpdateCurve();
                // Mirror edges left with no input reference edges after their update are collected
                // here.
                if (edge.EdgeType == IwSketchEdgeType.MirrorCurve &&
                    edge.InputReferenceEdges.Size == 0)
                    killArray.Add(edge);
            }
        }
        // Primitives rebuild their curves last, after all sketch edges and vertices are current.
        IwTArray<IwSketchPrimitive> primitives = GetPrimitives();
        foreach (IwSketchPrimitive primitive in primitives)
        {
            primitive.UpdateCurves();
        }

        for (int i = 0; i < killArray.Size; i++)
        {
            killArray[i] = null;
        }
    }

    /// <summary>Retrieves a lookup dictionary of primitive ids for use in coloring the primitive curves related to a set of selected faces</summary>
    public Dictionary<Guid, IwTArray<IwCurve>> GetCurvesOfPrimitivesForFaces(IwTArray<IwSketchFace> faces)
    {
        // The dictionary is keyed by the face reference GUID, and each key is added only once even
        // when several faces share it.
        Dictionary<Guid, IwTArray<IwCurve>> curveGuidToCopyOfCurvesDictionary = new();
        foreach (IwSketchFace face in faces)
        {
            // ReferenceEdgeIDs and ReferenceEdgePrimitiveIndex are read as parallel arrays that
            // share the index i.
            for (int i = 0; i < face.ReferenceEdgeIDs.Size; i++)
            {
                int primitiveIndex = face.ReferenceEdgePrimitiveIndex[i];
                Guid curveGuid = face.ReferenceEdgeIDs[i];
                // Entries with a primitive index of zero or less are skipped, as are GUIDs already
                // present in the dictionary.
                if (primitiveIndex > 0 && !curveGuidToCopyOfCurvesDictionary.ContainsKey(curveGuid))
                {
                    IwTArray<IwCurve> primitiveCurves = GetPrimitiveFromGuid(curveGuid).GetCopiesOfCurves();
                    for (int j = 0; j < primitiveCurves.Size; j++)
                    {
                        IwCurve primitiveCurve = primitiveCurves[j];
                        // Each returned curve is tagged with TagEdgeIdentifier, the GUID and its
                        // position j, which is the same attribute kind that TrimEdge reads back
                        // through FirstGUID.
                        IwTagAttribute primitiveComponentAttribute = new(
                          IwTagAttribute.TagEdgeIdentifier, curveGuid, j);
                        primitiveCurve.AddAttributeErrorCheck(primitiveComponentAttribute);
                    }
                    curveGuidToCopyOfCurvesDictionary.Add(curveGuid, primitiveCurves);
                }
            }
        }
        // When no face has a qualifying reference, the dictionary comes back empty.
        return curveGuidToCopyOfCurvesDictionary;
    }
}
