/*
 * Advances a quad paving front across a parametric surface, or in a plane when Surface is null,
 * with front points held as UV coordinates in the x and y of 3D vectors. Node angles are measured
 * in the surface tangent plane. ComputeVertexDir turns a node's edge by its angle about the
 * normal, steps the result over the surface, shortens it against boundary edges with LimitAdvance,
 * and unwraps any jump across a periodic seam. AddUniqueConnection uses that direction to close
 * the corner against a nearby edge or face, or else places a new vertex that
 * ComputeEndpointUsingCurvature has shortened by curvature. Surface, UVDomainTrimmed,
 * MaximumAngleDeg and PolyBrep are shared by all of these steps.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp
{
    namespace BrepOperations
    {
        public partial class IwQuadTessellator : IwQuadTessellatorCommon
        {
            /// <summary>
            /// Turns a UV direction at a vertex into a UV step of the vertex advance distance along
            /// the surface, then writes that step back through pDirection. With no Surface,
            /// pDirection is left unchanged.
            /// </summary>
            private void AdvanceDirectionOnSurface(IwPolyVertex pPolyVertex, ref IwVector3d pDirection)
            {
                if (Surface != null)
                {
                    IwVector3d curSrfNormal, uDeriv, vDeriv, temp;
                    // The vertex point is read as UV; temp receives the 3D surface point, and
                    // uDeriv and vDeriv receive the partial derivatives used for the tangent
                    // frame.
                    Surface.Evaluate1stDerivatives(new IwVector2d(pPolyVertex.Point), false, false, out temp, out uDeriv, out vDeriv);

                    // The vector product of the two derivatives serves as the surface normal here;
                    // it is computed and unitized but plays no part in the step below.
                    curSrfNormal = uDeriv * vDeriv;
                    curSrfNormal.Unitize();

                    // Maps the UV direction into 3D as a combination of the derivatives, so a UV
                    // direction (1,0) becomes the unit vector along uDeriv.
                    IwVector3d target = pDirection.x * uDeriv + pDirection.y * vDeriv;
                    target.Unitize();

                    //Move along tangent direction by the advance distance.
                    target = target * this.GetVertexAdvanceDistance(pPolyVertex);

                    //drop point back onto the surface.
                    IwVector2d newPoint;
                    // Projects the moved 3D point back onto the surface to get its UV, so the step
                    // follows the surface instead of leaving it along the tangent.
                    Surface.DropPoint(temp + target, out newPoint);
                    // The step is taken in UV space, as the dropped UV minus the vertex UV.
                    IwVector3d udpate = (IwVector3d)newPoint - pPolyVertex.Point;


                    IwExtent2d curExtent = this.UVDomainTrimmed;
                    // Despite its name, oneHalf holds two thirds of the trimmed domain's diagonal;
                    // a UV step longer than this on an axis is taken as a jump across a periodic
                    // seam.
                    IwVector2d oneHalf = curExtent.DiagonalVector * 2.0 / 3.0;
                    // An angle over 35 degrees between the new step and the requested direction
                    // means the dropped point may have landed on the far side of a seam.
                    if (udpate.AngleBetweenInDegrees(pDirection) > 35.0)
                    {
                        bool updateX = false;
                        bool updateY = false;
                        if (Math.Abs(udpate.x) > oneHalf.x)
                        {
                            updateX = true;
                        }

                        if (Math.Abs(udpate.y) > oneHalf.y)
                        {
                            updateY = true;
                        }

                        // Unwraps the seam jump by one domain width. With a diagonal of (1,1), a
                        // step x of 0.9 becomes -0.1 and a step x of -0.8 becomes 0.2; a component
                        // of exactly zero is left alone.
                        if (updateX)
                        {
                            if (udpate.x < 0.0)
                            {
                                udpate.x += curExtent.DiagonalVector.x;
                            }
                            else if (udpate.x > 0.0)
                            {
                                udpate.x -= curExtent.DiagonalVector.x;
                            }
                        }

                        if (updateY)
                        {
                            if (udpate.y < 0.0)
                            {
                                udpate.y += curExtent.DiagonalVector.y;
                            }
                            else if (udpate.y > 0.0)
                            {
                                udpate.y -= curExtent.DiagonalVector.y;
                            }
                        }
                    }

                    // The caller's direction is replaced in place by the UV step, not by a unit
                    // vector.
                    pDirection = udpate;
                }
            }

            /// <summary>
            /// Gets the interior corner angle at a node.
            /// </summary>
            public override double ComputeNodeAngle(IwPavingNode node)
            {
                // In the plane case, the angle is measured directly on the poly edges.
                if (Surface == null)
                {
                    return node.PolyEdge.CalculatePositiveCCWAngleDeg();
                }
                IwVector2d uv = new IwVector2d(node.PolyEdge.StartPoint);
                IwVector3d normal;
                IwVector3d approachSrfPt;
                Surface.EvaluateNormal(uv, false, false, out approachSrfPt, out normal);

                // A near-zero normal occurs where the surface degenerates, for example at a pole;
                // the UV is clamped to the natural domain and the normal is evaluated again there.
                if (normal.Length() <= 1e-12)
                {
                    IwVector2d clampedUv = Surface.NaturalUVDomain.ClampPoint2d(uv);
                    Surface.EvaluateNormal(clampedUv, false, false, out approachSrfPt, out normal);
                }

                // Gets the 3D points at the far end of this edge and at the start of the clockwise
                // neighbour, and makes both relative to the corner's surface point.
                IwVector3d dir;
                Surface.EvaluatePoint(new IwVector2d(node.PolyEdge.EndPoint), out dir);
                IwVector3d dirCW;
                Surface.EvaluatePoint(new IwVector2d(node.PolyEdge.CWPolyEdge.StartPoint), out dirCW);
                dir -= approachSrfPt;
                dirCW -= approachSrfPt;

                // Both arms are projected onto the tangent plane, so the angle is measured as seen
                // on the surface and not through its curvature.
                IwVector3d start = dir.ProjectToPlane(normal);
                IwVector3d end = dirCW.ProjectToPlane(normal);
                // A zero arm after projection leaves no angle to measure; 180 degrees, a straight
                // corner, is returned.
                if (start.IsZeroVector() || end.IsZeroVector())
                {
                    IwAssert.Message("Face is too small or zero sized.");
                    return 180.0;
                }

                // The angle is measured counter-clockwise about the normal from the outgoing edge
                // to the clockwise neighbour's start.
                return normal.CCWPositiveAngleBetweenInDegrees(start, end);
            }

            /// <summary>
            /// Determines if the left hand coordinate system around the node is flipped or not. Normally the system should be right handed.
            /// </summary>
            public override bool IsFaceFlippedAtEdge(IwPolyEdge edge)
            {
                IwTArray<IwPolyEdge> allPolyEdges = new IwTArray<IwPolyEdge>();
                // Casts a ray from a point just inside the edge along its binormal and counts how
                // many loop edges it crosses, an even-odd inside test.
                IwVector3d normal = edge.ComputeBinormal();

                // Parameter 0.001 places the ray origin very close to the edge start but off the
                // shared vertex, so the ray does not pass exactly through edge endpoints.
                IwVector3d midPt; edge.EvaluatePoint(0.001, out midPt);
                edge.PolyLoop.GetPolyEdges(allPolyEdges);
                IwTArray<double> hitLocations = new IwTArray<double>();
                foreach (var e in allPolyEdges)
                {
                    double t1, t2;
                    bool result = IwGeometryUtilities.LineLineClosestPoint(midPt, normal, e.StartPoint, e.CCWVector, out t1, out t2);

                    // A hit counts only in front of the ray origin (t1 > 1e-12) and within the
                    // other edge's span (t2 between 0 and 1). The boolean result of the
                    // closest-point call is not checked.
                    if (t1 > 1e-12 && t2.IsBetween(0, 1))
                    {
                        hitLocations.Add(t1);
                    }
                }

                // An odd count means the binormal points into the loop. Odd gives false (not
                // flipped) and even gives true, and OppositeOrientation reverses both answers; for
                // example, 3 hits on a normal loop returns false.
                bool returnVal = hitLocations.Size % 2 == 1;
                if (edge.PolyLoop.m_eOrientation == IwOrientationType.OppositeOrientation) returnVal = !returnVal;
                return !returnVal;
            }

            private IwVector3d SmoothTangent(IwVector3d start, IwVector3d end, IwVector3d direction, IwVector3d CWDirection, IwVector3d CCWDirection)
            {
                return direction;
            }

            /// <summary>
            /// Returns the advance vector for a paving node. In the plane case it is a 3D vector of
            /// the advance distance; with a surface it is a UV step. The multiplier scales the node
            /// angle, so 0.5 bisects the corner.
            /// </summary>
            private IwVector3d ComputeVertexDir(IwPavingNode node, double multiplier)
            {
                IwVector3d result = default(IwVector3d);
                // The step length is the advance distance at the node's start vertex, even though
                // the variable is named tolerance.
                double tolerance = GetVertexAdvanceDistance(node.PolyEdge.StartVertex);

                IwVector3d normal;
                // PlaneNormal, or +Z when it is unset, gives the rotation axis in the plane case;
                // with a surface it is replaced below.
                if (PlaneNormal != null)
                {
                    normal = PlaneNormal.GetValueOrDefault();
                }
                else
                {
                    normal = IwVector3d.UnitZ;
                }

                if (Surface != null)
                {
                    IwVector2d uv = new IwVector2d(node.PolyEdge.StartPoint);

                    IwVector3d du, dv, pt;
                    Surface.Evaluate1stDerivatives(uv, false, false, out pt, out du, out dv);
                    normal = du * dv;
                    // A near-zero derivative product is treated as a degenerate point, and the
                    // surface's own normal evaluation is used instead.
                    if (normal.Length() <= 1e-12)
                    {
                        Surface.EvaluateNormal(uv, false, false, out normal);
                    }
                    normal.Unitize();
                }

                //Get edge direction
                result = GetPoint(node.PolyEdge.EndVertex) - GetPoint(node.PolyEdge.StartVertex);

                if (Surface != null)
                {
                    result = result.ProjectToPlane(normal);
                }

                //Rotate into the face by the node angle
                IwAxis2Placement matrixLocal = new IwAxis2Placement(false);
                // Rotates the edge direction by multiplier times the node angle about the normal.
                // For a 90 degree corner and multiplier 0.5, the direction is turned 45 degrees
                // into the face.
                matrixLocal.RotateAboutAxisDegrees(multiplier * node.AngleAtStartDeg, normal);
                IwVector3d rotated = matrixLocal.TransformVector(result);
                rotated.Unitize();

                if (Surface != null)
                {
                    IwVector2d start = new IwVector2d(node.PolyEdge.StartPoint);
                    // rotated is a 3D tangent direction: it is stepped along the surface by
                    // tolerance to a UV point, and LimitAdvance shortens that UV step so it stops
                    // short of any boundary edge.
                    IwVector2d end = start + LimitAdvance(start, StepAlongSurface(start, rotated, tolerance) - start, null);
                    // The UV step from start to the limited end, stored in x and y of a 3D vector.
                    result = (IwVector3d)(end - start);
                    // A step with squared length under 1e-24 is scaled up by a million; if it is
                    // still that small, the assertion below reports it.
                    if (result.LengthSquared() < 1e-24)
                    {
                        result *= 1e6;
                    }
                    if (result.LengthSquared() < 1e-24)
                    {
                        IwAssert.Fails();
                    }
                    IwExtent2d extents = this.UVDomainTrimmed;


                    // Seam unwrapping is needed only when the surface is periodic in U or V over
                    // the trimmed domain.
                    bool isPeriodicU = Surface.IsPeriodic(extents, IwSrfParamType.UDirection);
                    bool isPeriodicV = Surface.IsPeriodic(extents, IwSrfParamType.VDirection);
                    if (isPeriodicU || isPeriodicV)
                    {
                        IwVector3d du, dv, temp;
                        Surface.Evaluate1stDerivatives(start, false, false, out temp, out du, out dv);

                        // Maps the UV step back to 3D with the start's derivatives so it can be
                        // compared with the intended 3D direction rotated.
                        IwVector3d newDir = result.x * du + result.y * dv;
                        IwAssert.IsTrue(!newDir.IsZeroVector());
                        IwVector2d oneHalf = extents.DiagonalVector * 2.0 / 3.0;
                        // Same seam test as in AdvanceDirectionOnSurface: a turn of more than 35
                        // degrees, together with a component over two thirds of the domain, is
                        // unwrapped by one domain width.
                        if (rotated.AngleBetweenInDegrees(newDir) > 35.0)
                        {
                            bool updateX = false;
                            bool updateY = false;
                            if (Math.Abs(result.x) > oneHalf.x)
                            {
                                updateX = true;
                            }

                            if (Math.Abs(result.y) > oneHalf.y)
                            {
                                updateY = true;
                            }

                            if (updateX)
                            {
                                if (result.x < 0.0)
                                {
                                    result.x += extents.DiagonalVector.x;
                                }
                                else if (result.x > 0.0)
                                {
                                    result.x -= extents.DiagonalVector.x;
                                }
                            }

                            if (updateY)
                            {
                                if (result.y < 0.0)
                                {
                                    result.y += extents.DiagonalVector.y;
                                }
                                else if (result.y > 0.0)
                                {
                                    result.y -= extents.DiagonalVector.y;
                                }
                            }
                        }
                    }

                    // If unwrapping cancelled the step, falls back to a tiny step of length 1e-6
                    // pointing from the domain centre toward end.
                    if (result.IsZeroVector())
                    {
                        IwVector2d center = extents.Evaluate(.5, .5);
                        result = (IwVector3d)(end - center);
                        result *= 1e-6 / result.Length();
                    }
                }
                else
                {
                    // The plane case returns the rotated unit direction scaled to the advance
                    // distance, with no boundary limiting.
                    return rotated * tolerance;
                }
                IwAssert.NotZeroVector(result);
                return result;
            }


            /// <summary>
            /// Shortens a UV step so it stops before the first poly edge it would cross. It returns
            /// the scaled step, not an end point. Edges listed in pDoNotOverlap are ignored, and a
            /// null list ignores none.
            /// </summary>
            private IwVector2d LimitAdvance(IwVector2d start, IwVector2d direction, IwTArray<IwPolyEdge> pDoNotOverlap)
            {
                IwVector2d endPt = direction;
                //Don't know direction
                if (direction.IsZeroVector())
                {
                    // A zero step is returned as it is; there is no direction to limit.
                    return endPt;
                }

                IwTArray<IwVector3d> allPt = new IwTArray<IwVector3d>();
                IwTArray<IwPolyEdge> allCurves = new IwTArray<IwPolyEdge>();
                // Every poly edge of the brep is loaded into a spatial tree over the trimmed UV
                // domain on each call, so only edges near the step are tested.
                PolyBrep.GetPolyEdges(allCurves);
                IwExtent2d uvDomain = this.UVDomainTrimmed;

                IwExtent3d boundingBox = new IwExtent3d((IwVector3d)uvDomain.Min);
                boundingBox.AddPoint3d((IwVector3d)uvDomain.Max);
                // The tolerance is relative to the domain size: a domain with diagonal (2,10)
                // gives 1e-11.
                double tolerance = uvDomain.DiagonalVector.MaxDimension * 1e-12;
                IwTree<IwPolyEdge> uvTree = new IwTree<IwPolyEdge>(boundingBox);
                uvTree.MaxElementsPerNode = 10;
                foreach (var edge in allCurves)
                {
                    IwExtent3d extents = new IwExtent3d();
                    edge.CalculateBoundingBox(ref extents);
                    extents.ExpandAbsolute(tolerance);
                    uvTree.AddToSpatialTree(extents, edge);
                }

                // The query box spans the step from start to start plus direction, grown by the
                // tolerance.
                IwExtent3d activeExtents = new IwExtent3d((IwVector3d)start);
                activeExtents.AddPoint3d((IwVector3d)(start + direction));
                activeExtents.ExpandAbsolute(tolerance);


                IwTArray<IwPolyEdge> closeObjects = new IwTArray<IwPolyEdge>();
                uvTree.GetObjectsInBox(activeExtents, closeObjects);
                double scale = 1.0;
                double[] lineSeg0Parameter = new double[4];
                double[] lineSeg1Parameter = new double[4];
                double[] segmentDistance = new double[4];
                foreach (var currentEdge in closeObjects)
                {
                    // Edges of near-zero length are skipped because they have no segment to
                    // intersect.
                    if (currentEdge.Length() < 1e-12) continue;
                    int pSegIndex;
                    if (pDoNotOverlap == null || !pDoNotOverlap.FindElement(currentEdge, out pSegIndex))
                    {
                        int pNumIntersections;
                        IwGeometryUtilities.SegmentSegmentClosestPoint(currentEdge.StartPoint, currentEdge.EndPoint, (IwVector3d)start, (IwVector3d)(start + direction), tolerance, out pNumIntersections, lineSeg0Parameter, lineSeg1Parameter, segmentDistance);

                        // Only a single crossing point shortens the step; overlapping results are
                        // not handled by this code.
                        if (pNumIntersections <= 1)
                        {
                            if (pNumIntersections == 1)
                            {
                                //always stay a little short of exactly touching the other boundary
                                double scale0 = lineSeg1Parameter[0] * 0.9;
                                IwVector3d startUVWithScale = (IwVector3d)(start + scale0 * direction);
                                // Each candidate must shorten the current scale, so the nearest
                                // crossing wins. For example, crossings at 0.5 and 0.8 give 0.45
                                // and 0.72, and 0.45 is kept.
                                if (scale0 < scale)
                                {
                                    // The shortened end must lie more than the tolerance away from
                                    // both the start and the full end, and the two segments must
                                    // actually meet within tolerance.
                                    if (startUVWithScale.DistanceBetweenSquared((IwVector3d)start) > (tolerance * tolerance))
                                    {
                                        if (startUVWithScale.DistanceBetweenSquared((IwVector3d)(start + direction)) > (tolerance * tolerance))
                                        {
                                            if (segmentDistance[0] < tolerance)
                                            {
                                                scale = scale0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // With no qualifying crossing, scale stays 1 and the full step is returned.
                endPt = direction * scale;

                return endPt;
            }

            /// <summary>
            /// Returns the turn in degrees between the surface normals at two UV points given as x
            /// and y.
            /// </summary>
            private double CalculateAngle(IwVector3d start, IwVector3d end)
            {
                IwVector3d startnormal;
                Surface.EvaluateNormal(new IwVector2d(start), true, true, out startnormal);
                IwVector3d endnormal;
                Surface.EvaluateNormal(new IwVector2d(end), true, true, out endnormal);
                return startnormal.AngleBetweenInDegrees(endnormal);
            }


            /// <summary>
            /// Clips the segment to the trimmed domain and shortens it until the surface normal turns by no more than the maximum angle along it.
            /// </summary>
            private IwVector3d ComputeEndpointUsingCurvature(IwVector3d startUV, IwVector3d endUV, IwPolyVertex vertex = null)
            {
                IwVector3d end = endUV;
                IwVector3d newDirection = endUV - startUV;

                double totalAngle = 0.0;

                IwExtent2d domain = this.UVDomainTrimmed;

                // ClipLine2d returns the fraction of the segment that lies inside the trimmed
                // domain, starting from 1, so a segment half outside ends at its midpoint.
                double somethingNew = 1;
                somethingNew = domain.ClipLine2d(new IwVector2d(startUV), new IwVector2d(newDirection), somethingNew);
                end = startUV + somethingNew * newDirection;
                newDirection = end - startUV;
                IwVector2d domainDiagVec = domain.DiagonalVector;

                bool startEndDelta = false;
                // A segment longer than a fifth of the domain on either axis is measured through
                // its midpoint, so a normal that turns and turns back is not missed. With a
                // diagonal (2,4), an x span of 0.5 triggers this.
                if ((Math.Abs(newDirection.x) > (domainDiagVec.x / 5.0)) || (Math.Abs(newDirection.y) > (domainDiagVec.y / 5.0)))
                {
                    startEndDelta = true;
                    IwVector3d avg = (startUV + end) * .5;
                    totalAngle = CalculateAngle(startUV, avg) + CalculateAngle(avg, end);
                }
                else
                {
                    totalAngle = CalculateAngle(startUV, end);
                }
                double curMag = 100.0;
                bool changed = false;
                // A MaximumAngleDeg of zero or below turns off the curvature limit.
                if (MaximumAngleDeg > 1e-12)
                {
                    // curMag is the kept percentage of the segment. It steps 90, 80, … 20, 10 and
                    // then 9, 8, … 1, and stops at 1% even if the angle is still too large.
                    while (totalAngle > MaximumAngleDeg && curMag > 1.0)//1% allowance
                    {
                        changed = true;
                        if (curMag > 10.1) { curMag -= 10.0; }
                        else { curMag -= 1.0; }
                        end = startUV + curMag * newDirection / 100.0;
                        if (startEndDelta)
                        {
                            IwVector3d avg = (startUV + end) * .5;
                            totalAngle = CalculateAngle(startUV, avg) + CalculateAngle(avg, end);
                        }
                        else
                        {
                            totalAngle = CalculateAngle(startUV, end);
                        }
                    }
                }

                // When the segment was shortened, its 3D length is passed to PropagateSize3D at
                // the vertex.
                if (vertex != null && changed)
                {
                    IwVector3d startP; Surface.EvaluatePoint(new IwVector2d(startUV), out startP);
                    IwVector3d endP; Surface.EvaluatePoint(new IwVector2d(end), out endP);
                    double dist = startP.DistanceBetween(endP);
                    PropagateSize3D(vertex, dist);
                }
                return end;
            }

            /// <summary>
            /// Returns true only when the 3D path through the UV midpoint is no longer than
            /// Maximum3DEdgeLength and the normal turn from start to end is within the angle limit.
            /// </summary>
            private bool ActiveTimingPointsTooFar(IwVector3d start, IwVector3d end)
            {
                IwVector3d startP;
                Surface.EvaluatePoint(new IwVector2d(start), out startP);
                IwVector3d endP;
                Surface.EvaluatePoint(new IwVector2d(end), out endP);

                //Mid should be computed with UV here, the spline should be converted to UV space and then midpoint taken in order to be accurate
                IwVector3d midpoint = (start + end) / 2.0;
                IwVector3d midP;
                Surface.EvaluatePoint(new IwVector2d(midpoint), out midP);
                // The sum of the two 3D distances through the midpoint approximates the curve
                // length on the surface between the points.
                if (startP.DistanceBetween(midP) + endP.DistanceBetween(midP) > Maximum3DEdgeLength)
                {
                    return false;
                }
                if (!testSurfaceAngleAcrossSpline(start, end))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns false when the normals at start and end differ by more than MaximumAngleDeg,
            /// and true otherwise, including when the limit is switched off.
            /// </summary>
            private bool testSurfaceAngleAcrossSpline(IwVector3d start, IwVector3d end)
            {
                IwVector3d newDirection = end;
                IwVector3d actualDirection = end - start;

                double totalAngle = CalculateAngle(start, newDirection);

                if (MaximumAngleDeg > 1e-12)
                {
                    if (totalAngle > MaximumAngleDeg)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Walks up to count edges from edge, counter-clockwise when cwNext is true and
            /// clockwise otherwise, and reports whether optEdge is met. A match on the first step
            /// is ignored, so with count 4 only the edges two to four steps away can match.
            /// </summary>
            private bool FindAdjacentTri(IwPolyEdge edge, IwPolyEdge optEdge, int count, bool cwNext)
            {
                bool found = false;
                IwPolyEdge cur = edge;
                // look for an adjacent triangle near the point where this edge would extend to 
                if (cwNext)
                {
                    for (int ii = 0; ii < count; ii++)
                    {
                        cur = cur.CCWPolyEdge;
                        if ((ii != 0) && (cur == (optEdge)))
                        {
                            found = true;
                            break;
                        }
                    }
                }
                else
                {
                    for (int ii = 0; ii < count; ii++)
                    {
                        cur = cur.CWPolyEdge;
                        if ((ii != 0) && (cur == (optEdge)))
                        {
                            found = true;
                            break;
                        }
                    }
                }
                return found;
            }

            /// <summary>
            /// Tries to close the front at one node. It first looks for an edge that the advance
            /// would hit and connects to it, then looks for a crossing inside the current face, and
            /// only then creates a new vertex and edge. adjacentFace is set only by the face-split
            /// branch.
            /// </summary>
            private IwStatus AddUniqueConnection(IwPavingNode wrapper, double RelaxationLimit, bool connectToTri, out IwPolyFace adjacentFace)
            {
                adjacentFace = null;

                IwPolyEdge priorEdge = wrapper.PolyEdge;
                IwPolyEdge nextEdge = priorEdge.CWPolyEdge;
                IwVector3d priorLoc = priorEdge.StartPoint;
                IwVector3d nextLoc = nextEdge.StartPoint;
                IwVector3d priorEdgeEnd = priorEdge.EndPoint;

                // prevVertex is the start of the edge two steps clockwise from priorEdge.
                IwPolyVertex prevVertex = nextEdge.CWPolyEdge.StartVertex;

                // RelaxationLimit is used as the multiplier on the node angle.
                IwVector3d advancePoint = this.ComputeVertexDir(wrapper, RelaxationLimit);

                IwPolyEdge twoEdgesNext = nextEdge.CWPolyEdge;

                double elen = twoEdgesNext.Length();
                // The advance is capped at 1.5 times the length of the edge two steps along; for
                // example, an edge of length 2 caps it at 3.
                double maxAllowableDistance = 1.5 * elen;
                if (advancePoint.Length() > maxAllowableDistance)
                {
                    advancePoint.Unitize();
                    advancePoint = advancePoint * maxAllowableDistance;
                }

                IwVector3d localAdvancePoint = priorLoc + advancePoint;

                IwPolyEdge twoEdges = nextEdge.CWPolyEdge;

                // The intersection tolerance is relative: edges of length 2 and an advance of 3
                // give 2e-4.
                double tolerance = Math.Min(twoEdges.Length(), advancePoint.Length()) * 1.0E-4;

                IwTArray<IwVector3d> hold = new IwTArray<IwVector3d>();
                // Tests whether the advance segment crosses the edge two steps along; if not, the
                // edge after that is tested.
                IwGeometryUtilities.SegmentSegmentIntersect(twoEdges.StartPoint, twoEdges.EndPoint, priorLoc, localAdvancePoint, tolerance, hold);

                if (hold.Size == 0)
                {
                    IwPolyEdge edgeToCheck = twoEdges.CWPolyEdge;
                    IwGeometryUtilities.SegmentSegmentIntersect(edgeToCheck.StartPoint, edgeToCheck.EndPoint, priorLoc, localAdvancePoint, tolerance, hold);
                }

                // Two or more hits mean the advance runs along an edge, which is reported as an
                // error.
                if (hold.Size >= 2)
                {
                    IwAssert.Fails();
                    return IwStatus.Error;
                }
                else if (hold.Size == 1)
                {
                    IwVector3d thisNormal = priorEdge.PolyFace.GetNormal();

                    IwVector3d twoOutDirectionU = nextEdge.CCWVector;
                    IwVector3d nextDirection = twoEdgesNext.CWVector;

                    double angleOne = thisNormal.CCWPositiveAngleBetweenInDegrees(twoOutDirectionU, nextDirection);
                    // The connection is made only when the corner between the two neighbouring
                    // edges is between 10 and 170 degrees; near-straight or folded corners give an
                    // error.
                    if (angleOne < 170.0 && angleOne > 10.0)
                    {
                        IwPolyEdge toConnectFrom = null;
                        IwPolyFace tempAdjFace = null;
                        // Connects prevVertex to priorEdge's start inside the face, then takes the
                        // resulting edge on the side away from the new face.
                        if (AddUniqueConnection(priorEdge.PolyFace, prevVertex, priorEdge.StartVertex, out toConnectFrom, out tempAdjFace))
                        {
                            if (toConnectFrom.PolyFace == tempAdjFace)
                            {
                                // connectFromEdge is "me", so make it the radial
                                toConnectFrom = toConnectFrom.Radial;
                            }
                        }

                        // Any failed connection is reported as an error before the front is
                        // changed.
                        if (toConnectFrom == null || tempAdjFace == null)
                        {
                            return IwStatus.Error;
                        }

                        // The new connection becomes a top edge facing nextEdge, and the split-off
                        // face is recorded as a quad.
                        AddTopEdge(toConnectFrom, nextEdge);
                        AddQuad(tempAdjFace);

                        return IwStatus.Success;
                    }
                    else
                    {
                        return IwStatus.Error;
                    }
                }

                IwPolyFace currentPolyFace = priorEdge.PolyFace;

                IwTArray<IwVector3d> currentPoints = IwVector3d.Bin.RecycleArray();
                IwTArray<IwPolyEdge> currentEdges = IwPolyEdge.Bin.RecycleArray();

                // The segment starts a millionth of the advance away from priorLoc, so priorEdge's
                // own start vertex is not reported as a hit.
                currentPolyFace.IntersectSegment(priorLoc + (1.0E-6) * advancePoint, localAdvancePoint, priorEdge.Tolerance, currentPoints, currentEdges);
                if (currentPoints.Size > 0)
                {
                    IwPolyEdge use1 = currentEdges.FirstElement;
                    // The hit edge counts only if it lies within four steps of priorEdge around
                    // the loop, trying counter-clockwise first and then clockwise.
                    bool found = FindAdjacentTri(priorEdge, use1, 4, true);
                    if (!found)
                    {
                        found = FindAdjacentTri(priorEdge, use1, 4, false);
                    }

                    if (found)
                    {
                        // Chooses which end of the hit edge to connect to, starting with its start
                        // vertex.
                        IwPolyVertex extraPolyVertex = use1.StartVertex;

                        IwVector3d adjUse1StartPt = use1.StartPoint - priorLoc;
                        IwVector3d adjUse1EndPt = use1.EndPoint - priorLoc;
                        IwVector3d tryAdjFaceNormal = currentPolyFace.GetNormal();

                        IwVector3d checkVec1 = priorEdge.CCWVector;
                        IwVector3d checkVec2 = priorEdge.CWPolyEdge.CWVector;

                        // baseline is the full corner angle at priorLoc; angle1 and angle2 are the
                        // angles of the two candidate vertices measured from the same arm.
                        double baseline = tryAdjFaceNormal.CCWPositiveAngleBetweenInDegrees(checkVec1, checkVec2);
                        double angle1 = tryAdjFaceNormal.CCWPositiveAngleBetweenInDegrees(checkVec1, adjUse1StartPt);
                        double angle2 = tryAdjFaceNormal.CCWPositiveAngleBetweenInDegrees(checkVec1, adjUse1EndPt);

                        // Both candidates must lie inside the corner.
                        if (baseline > angle1 && baseline > angle2)
                        {
                            double ratio1 = angle1 / (baseline - angle1);
                            double ratio2 = angle2 / (baseline - angle2);

                            // A ratio near 1 means the vertex splits the corner evenly. With
                            // baseline 90, angle1 30 (ratio 0.5) and angle2 45 (ratio 1.0), the
                            // end vertex is chosen.
                            if ((System.Math.Abs(1.0 - ratio1)) > (System.Math.Abs(1.0 - ratio2)))
                            {
                                extraPolyVertex = use1.EndVertex;
                            }

                            IwPolyEdge newCCWPolyEdge;
                            IwPolyFace adjFace;
                            bool isFound = AddUniqueConnection(currentPolyFace, priorEdge.StartVertex, extraPolyVertex, out newCCWPolyEdge, out adjFace);

                            if (adjFace != null)
                            {
                                // When both faces still have 10 or more edges and either has more
                                // than one loop, the new edge is removed by merging the faces, and
                                // the connection is retried in the opposite direction.
                                if (currentPolyFace.GetNumberOfPolyEdges() >= 10 && adjFace.GetNumberOfPolyEdges() >= 10)
                                {
                                    if (currentPolyFace.GetNumberOfLoops() > 1 || adjFace.GetNumberOfLoops() > 1)
                                    {
                                        IwPolyFace saveTempFace;
                                        bool found3 = currentPolyFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(newCCWPolyEdge, true, currentPolyFace.GetNormal(), null, out saveTempFace);
                                        currentPolyFace = saveTempFace;
                                        isFound = AddUniqueConnection(currentPolyFace, extraPolyVertex, priorEdge.StartVertex, out newCCWPolyEdge, out adjFace);
                                        if (currentPolyFace.GetNumberOfPolyEdges() >= 10 && adjFace.GetNumberOfPolyEdges() >= 10)
                                        {
                                            if (currentPolyFace.GetNumberOfLoops() > 1 || adjFace.GetNumberOfLoops() > 1)
                                            {
                                                IwPolyFace secondTempFace;
                                                bool found4 = currentPolyFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(newCCWPolyEdge, true, currentPolyFace.GetNormal(), null, out secondTempFace);
                                                currentPolyFace = saveTempFace;
                                                adjFace = null;
                                            }
                                        }
                                    }
                                }
                            }

                            // Of the two faces from the split, the one with fewer edges is
                            // recorded as the quad, and the larger is returned through
                            // adjacentFace; on equal counts adjFace is the quad.
                            IwPolyFace retFace = adjFace;

                            if (adjFace != null)
                            {
                                int adjCount = adjFace.GetNumberOfPolyEdges();
                                int currCount = currentPolyFace.GetNumberOfPolyEdges();

                                if (adjCount > currCount)
                                {
                                    adjacentFace = adjFace;
                                    retFace = currentPolyFace;
                                }
                                else
                                {
                                    adjacentFace = currentPolyFace;
                                    retFace = adjFace;
                                }

                                AddQuad(retFace);

                                return IwStatus.Success;
                            }
                        }
                    }
                }

                // No connection was possible, so the advance end point is shortened for curvature
                // and becomes a new vertex.
                IwVector3d extendedPos = this.ComputeEndpointUsingCurvature(priorLoc, localAdvancePoint, wrapper.PolyEdge.StartVertex);

                IwPolyVertex newVertex;
                IwPolyEdge newEdge;
                IwPolyLoop tempLoop;

                // The new vertex starts as its own loop, and MakeManifoldMeshEdge then ties it to
                // priorEdge's start.
                priorEdge.PolyFace.MakeSingleVertexLoop(extendedPos, priorEdge.Tolerance, out newVertex, out newEdge, out tempLoop);
                
                IwPolyEdge newRadialEdge;
                MakeManifoldMeshEdge(newVertex, priorEdge, out newRadialEdge);

                newEdge = newRadialEdge;

                // A new vertex that lands on prevVertex is nudged along the advance by 1e-11 of
                // its length, so the two stay distinct.
                if (prevVertex.Point.DistanceBetween(extendedPos) < 1.0E-12)
                {
                    extendedPos = extendedPos + advancePoint * 1.0E-12 * 10.0;
                    newVertex.Point = extendedPos;
                }

                IwPolyEdge connectFromEdge = null;
                IwPolyFace tempConnectFace = null;

                // With connectToTri, the new vertex is also joined to prevVertex, closing the quad
                // from priorEdge's start, the new vertex and prevVertex.
                if (connectToTri)
                {
                    if (AddUniqueConnection(priorEdge.PolyFace, prevVertex, newVertex, out connectFromEdge, out tempConnectFace))
                    {
                        if (connectFromEdge.PolyFace == tempConnectFace)
                        {
                            // connectFromEdge is "me", so make it the radial
                            connectFromEdge = connectFromEdge.Radial;
                        }
                    }
                }

                // The node records the new radial edge as its connection, and the vertex joins the
                // front at the current pave level.
                wrapper.ConnectingPolyEdge = newEdge;
                AddVertex(newVertex, CurrentPaveLevel, null);

                // The top edge and quad are recorded only after the vertex is added, and only if
                // the connection succeeded.
                if (connectToTri && (connectFromEdge != null))
                {
                    AddTopEdge(connectFromEdge, nextEdge);
                    AddQuad(tempConnectFace);
                }

                // Success is returned even when connectToTri was set and no connection could be
                // made; in that case only the new vertex and edge were added.
                return IwStatus.Success;
            }
        }
    }
}
