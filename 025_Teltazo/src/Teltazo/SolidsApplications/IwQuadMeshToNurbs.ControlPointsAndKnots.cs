/*
 * Builds and tidies bicubic B-spline surfaces made from a quad mesh. SetQuadEdgeControlPoints
 * reads a finer subdivided mesh and writes control points into isoparametric segments of a surface
 * and its radial neighbour along one edge. RemoveSurfaceKnots and TryRemoveKnotKeepingShape reduce
 * knots; the latter keeps a removal only when SurfacesMatchAtParams confirms the shape is
 * unchanged. DeleteCompositeFaces deletes the faces that own composite surfaces and then prepares
 * those surfaces in parallel. SubdivideEdgesByLevel gathers edges for each subdivision fraction
 * and hands them to ProcessHalfCap on worker threads. MatchIsoSegmentKnots walks two knot lists
 * and draws each shared span through DrawIsoSegmentPair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsApplications
{
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
        #region methods

        /// <summary>
        /// sets the control points of the isoparametric segments along an edge from the finer mesh
        /// </summary>
        internal void SetQuadEdgeControlPoints(IwPolyEdge edge,
                                               double fraction,
                                               IwBSplineSurface surface,
                                               IwBSplineSurface radialSurface,
                                               out bool surfaceSet,
                                               out bool radialSurfaceSet)
        {
            // Both flags start false, and every early return leaves them false; they become true
            // only when control reaches the end of the method.
            surfaceSet = false;
            radialSurfaceSet = false;
            // Only bicubic surfaces are handled. A degree other than 3 in U or V, on the surface
            // or on a non-null radial surface, ends the method with nothing changed.
            if (surface.GetDegree(IwSrfParamType.U) != 3)
                return;
            if (surface.GetDegree(IwSrfParamType.V) != 3)
                return;
            if (radialSurface != null)
            {
                if (radialSurface.GetDegree(IwSrfParamType.U) != 3)
                    return;
                if (radialSurface.GetDegree(IwSrfParamType.V) != 3)
                    return;
            }

            // segmentFailed starts true. When the edge's composite face is not a quad patch, no
            // segment is built, the flag stays true and the check below returns.
            bool segmentFailed = true;
            IwSurfaceIsoSegment segment = null;
            if (ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(edge).GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
            {
                // The constructor reports through the ref flag whether a segment could be built
                // between the edge's start and end points on the surface.
                segment = new IwSurfaceIsoSegment(surface, edge.StartPoint, edge.EndPoint, BrepGeometryTolerance, ref segmentFailed);
            }

            IwSurfaceIsoSegment radialSegment = null;
            if (radialSurface != null)
            {
                // The composite face of the radial edge, not of the edge itself, decides whether
                // the radial segment is built. That segment still spans edge.StartPoint to
                // edge.EndPoint.
                IwPolyEdge radialEdge = edge.Radial;
                bool radialSegmentFailed = true;
                if (ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(radialEdge).GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
                {
                    radialSegment = new IwSurfaceIsoSegment(radialSurface, edge.StartPoint, edge.EndPoint, BrepGeometryTolerance, ref radialSegmentFailed);
                }
                // With a radial surface present, failure of either segment returns, so neither
                // surface is changed unless both segments were built.
                if (segmentFailed | radialSegmentFailed)
                    return;
            }
            if (segmentFailed)
                return;

            // Decides whether the finer mesh supplies control points. Level 0 never does, and
            // levels 1 to 3 need a fraction of at least about 1/2, 1/4 and 1/8. For example, at
            // level 2 a fraction of 0.25 passes the 0.24 test while 0.125 does not. Any other
            // level keeps the default of true.
            bool useFinerMesh = true;
            if (FinerSubdivisionLevel == 0)
                useFinerMesh = false;
            if (FinerSubdivisionLevel == 1 && fraction < 0.49)
                useFinerMesh = false;
            if (FinerSubdivisionLevel == 2 && fraction < 0.24)
                useFinerMesh = false;
            if (FinerSubdivisionLevel == 3 && fraction < 0.124)
                useFinerMesh = false;

            // Without finer-mesh data, a true result from AreSurfaceNormalsTangent for the two
            // segments ends the method before any knot or control point is touched.
            if (radialSurface != null && !useFinerMesh)
            {
                if (AreSurfaceNormalsTangent(surface, radialSurface, segment, radialSegment))
                    return;
            }

            bool surfaceKnotsChanged;
            bool radialKnotsChanged;
            // Knot spacing for the given fraction is applied to each surface before the segment
            // end parameters are moved.
            EnsureKnotSpacing(fraction, surface, out surfaceKnotsChanged);
            if (radialSurface != null)
            {
                EnsureKnotSpacing(fraction, radialSurface, out radialKnotsChanged);
            }

            // The end parameter is moved one fraction away from the start, keeping the segment's
            // direction. Start 2, end 3, fraction 0.5 gives end 2.5; start 3, end 2 also gives
            // 2.5.
            if (segment.StartParameter < segment.EndParameter)
                segment.EndParameter = segment.StartParameter + fraction;
            else
                segment.EndParameter = segment.StartParameter - fraction;
            if (radialSurface != null)
            {
                // The radial segment is shortened the same way, using its own direction rather
                // than that of the main segment.
                if (radialSegment.StartParameter < radialSegment.EndParameter)
                    radialSegment.EndParameter = radialSegment.StartParameter + fraction;
                else
                    radialSegment.EndParameter = radialSegment.StartParameter - fraction;
            }

            // Finer-mesh control points are written only when the fraction test passed and a finer
            // brep exists. Otherwise, unless the tangent check returned, the method ends by
            // reporting both surfaces as set.
            if (useFinerMesh && FinerPolyBrep != null)
            {
                IwPolyVertex finerVertex = null;
                // A cached finer vertex from FinerVertexMap is used when present. Otherwise every
                // finer vertex is scanned for the one nearest to the edge's start point.
                if (!FinerVertexMap.ContainsKey(edge.StartVertex))
                {
                    IwTArray<IwPolyVertex> finerVertices = FinerPolyBrep.GetPolyVertices();
                    IwTArray<IwPolyVertex> nearestVertices = new IwTArray<IwPolyVertex>();
                    // Starts near the largest double, so the first vertex measured becomes the
                    // first candidate.
                    double minDistance = 1.7976931348623158e+307;
                    IwVector3d startPoint = edge.StartPoint;
                    foreach (IwPolyVertex vertex in finerVertices)
                    {
                        double distance = vertex.Point.DistanceBetween(startPoint);
                        // A distance within the vertex's own tolerance of the current minimum
                        // counts as a tie and joins the list. A clearly smaller distance resets
                        // the list to that vertex alone.
                        if (System.Math.Abs(distance - minDistance) < vertex.Tolerance)
                        {
                            nearestVertices.Add(vertex);
                        }
                        else if (distance < minDistance)
                        {
                            minDistance = distance;
                            nearestVertices.ReSet();
                            nearestVertices.Add(vertex);
                        }
                    }
                    // An empty finer vertex list leaves nearestVertices empty, so the tie loop
                    // below does nothing and finerVertex stays null; the check after this branch
                    // catches that case.
                    if (nearestVertices.Size == 1)
                    {
                        finerVertex = nearestVertices[0];
                    }
                    else
                    {
                        // When several vertices tie, the one whose closest starting edge gives the
                        // smallest angle is picked.
                        double bestDistance = double.MaxValue;
                        foreach (IwPolyVertex vertex in nearestVertices)
                        {
                            double vertexDistance;
                            // Each tied vertex is scored by the distance
                            // FindClosestStartingPolyEdge returns for the edge's CCW vector, and
                            // the lowest score wins. Because the comparison is strict, the first
                            // of equal scores is kept.
                            FindClosestStartingPolyEdge(vertex, edge.CCWVector, out vertexDistance);
                            if (vertexDistance < bestDistance)
                            {
                                bestDistance = vertexDistance;
                                finerVertex = vertex;
                            }
                        }
                    }
                }
                else
                {
                    finerVertex = FinerVertexMap[edge.StartVertex];
                }

                // Without a finer vertex the edge cannot be matched to the finer mesh, so an
                // assertion fires and the method returns with both flags false.
                if (finerVertex == null)
                {
                    IwAssert.Fails(Text.P2M15065);
                    return;
                }

                double startDistance;
                // The finer edge that FindClosestStartingPolyEdge picks for this edge's CCW vector
                // is passed, with the fraction, to GetSubdivisionPolyEdge. The end point of the
                // returned edge becomes the new corner control point.
                IwPolyEdge startingEdge = FindClosestStartingPolyEdge(finerVertex, edge.CCWVector, out startDistance);
                IwPolyEdge subdivisionEdge = GetSubdivisionPolyEdge(startingEdge, fraction);
                if (subdivisionEdge != null)
                {
                    IwVector3d point = subdivisionEdge.EndPoint;
                    // Control point (3,0) is set to that end point on both segments, and the
                    // writes further down place its neighbours relative to it.
                    segment.SetCtrlPnt(3, 0, point);
                    if (radialSurface != null)
                        radialSegment.SetCtrlPnt(3, 0, point);

                    IwVector3d du, dv, duv;
                    if (subdivisionEdge.Radial != null)
                    {
                        // du, dv and duv come from the radial of the subdivision edge, scaled by
                        // the fraction. They are reused below as offsets around point.
                        ComputeScaledEdgeDerivatives(subdivisionEdge.Radial, fraction, out du, out dv, out duv);
                        double tangentScale = 1.0;
                        // These equality tests on doubles match only the exact values 0.5 and
                        // 0.25. Level 2 with 0.5 doubles the tangent, level 3 with 0.5 or 0.25
                        // quadruples it, and every other case keeps a scale of 1.
                        if (FinerSubdivisionLevel == 2 && fraction == 0.5)
                            tangentScale = 2.0;
                        if (FinerSubdivisionLevel == 3 && fraction == 0.5)
                            tangentScale = 4.0;
                        if (FinerSubdivisionLevel == 3 && fraction == 0.25)
                            tangentScale = 4.0;

                        IwVector3d blendTangent;
                        ComputeVertexBlendTangent(startingEdge, out blendTangent);
                        // Control point (1,0) lies one third of the scaled blend tangent from the
                        // starting edge's start point, following the cubic rule that the first
                        // inner control point sits a third of the end derivative away. With scale
                        // 2 and a blend tangent of length 3, it lies 2 units along.
                        IwVector3d tangentPoint = startingEdge.StartPoint + blendTangent * tangentScale / 3.0;
                        segment.SetCtrlPnt(1, 0, tangentPoint);
                        if (radialSurface != null)
                            radialSegment.SetCtrlPnt(1, 0, tangentPoint);

                        // The twist point (1,1) is aimed along the sum of the cross tangent
                        // towards (0,1) and the along tangent towards (1,0).
                        IwVector3d crossTangent = segment.GetCtrlPnt(0, 1) - startingEdge.StartPoint;
                        IwVector3d alongTangent = blendTangent * tangentScale / 3.0;
                        IwVector3d direction = crossTangent + alongTangent;
                        direction.Unitize();
                        double angle = alongTangent.AngleBetweenInDegrees(crossTangent);
                        // The length is the mean of the two tangent lengths divided by the cosine
                        // of half their angle. For lengths 1 and 1 at 60 degrees, that is 1 / cos
                        // 30° ≈ 1.155.
                        double length = (crossTangent.Length() + alongTangent.Length()) / 2.0 / System.Math.Cos(IwMath.DegreesToRadians(angle / 2.0));
                        direction *= length;
                        IwVector3d twistPoint = finerVertex.Point + direction;
                        // At 10 degrees or more, the computed point is replaced by the average of
                        // control points (0,1), (1,0), (1,2) and (2,1). Below 10 degrees, the
                        // finer vertex plus the scaled direction is used.
                        if (angle >= 10.0)
                        {
                            IwVector3d offset = segment.GetCtrlPnt(3, 0) + segment.GetCtrlPnt(0, 3) - segment.GetCtrlPnt(0, 0) - segment.GetCtrlPnt(3, 3);
                            offset = -offset / 4.5;
                            offset *= 0.0;
                            twistPoint = (segment.GetCtrlPnt(0, 1) + segment.GetCtrlPnt(1, 0) + segment.GetCtrlPnt(1, 2) + segment.GetCtrlPnt(2, 1)) / 4.0;
                            twistPoint += offset;
                            segment.SetCtrlPnt(1, 1, twistPoint);
                        }
                        else if (angle < 10.0)
                        {
                            segment.SetCtrlPnt(1, 1, twistPoint);
                        }

                        if (radialSurface != null)
                        {
                            // The radial segment repeats the twist construction from its own (0,1)
                            // control point, sharing the main segment's blend tangent and scale.
                            crossTangent = radialSegment.GetCtrlPnt(0, 1) - startingEdge.StartPoint;
                            alongTangent = blendTangent * tangentScale / 3.0;
                            direction = alongTangent + crossTangent;
                            direction.Unitize();
                            angle = alongTangent.AngleBetweenInDegrees(crossTangent);
                            length = (crossTangent.Length() + alongTangent.Length()) / 2.0 / System.Math.Cos(IwMath.DegreesToRadians(angle / 2.0));
                            direction *= length;
                            twistPoint = finerVertex.Point + direction;
                            if (angle >= 10.0)
                            {
                                IwVector3d offset = radialSegment.GetCtrlPnt(3, 0) + radialSegment.GetCtrlPnt(0, 3) - radialSegment.GetCtrlPnt(0, 0) - radialSegment.GetCtrlPnt(3, 3);
                                offset = -offset / 4.5;
                                offset *= 0.0;
                                twistPoint = (radialSegment.GetCtrlPnt(0, 1) + radialSegment.GetCtrlPnt(1, 0) + radialSegment.GetCtrlPnt(1, 2) + radialSegment.GetCtrlPnt(2, 1)) / 4.0;
                                twistPoint += offset;
                                radialSegment.SetCtrlPnt(1, 1, twistPoint);
                            }
                            else if (angle < 10.0)
                            {
                                radialSegment.SetCtrlPnt(1, 1, twistPoint);
                            }
                        }

                        // The neighbours of (3,0) along the first index sit at plus and minus du
                        // on both segments.
                        segment.SetCtrlPnt(2, 0, point + du);
                        segment.SetCtrlPnt(4, 0, point - du);
                        if (radialSurface != null)
                        {
                            radialSegment.SetCtrlPnt(2, 0, point + du);
                            radialSegment.SetCtrlPnt(4, 0, point - du);
                        }
                        // dv and duv enter with opposite signs on the radial segment, so its
                        // (3,1), (2,1) and (4,1) mirror those of the main segment across point.
                        segment.SetCtrlPnt(3, 1, point - dv);
                        if (radialSurface != null)
                            radialSegment.SetCtrlPnt(3, 1, point + dv);
                        segment.SetCtrlPnt(2, 1, point + du - dv + duv);
                        segment.SetCtrlPnt(4, 1, point - du - dv - duv);
                        if (radialSurface != null)
                        {
                            radialSegment.SetCtrlPnt(2, 1, point + du + dv - duv);
                            radialSegment.SetCtrlPnt(4, 1, point - du + dv + duv);
                        }
                    }

                    // The far corner (3,3) comes from the CCW poly edge of the subdivision edge,
                    // split again by the fraction. Its eight neighbours are set from that edge's
                    // scaled derivatives.
                    IwPolyEdge nextEdge = subdivisionEdge.CCWPolyEdge;
                    IwPolyEdge nextSubdivisionEdge = GetSubdivisionPolyEdge(nextEdge, fraction);
                    // Missing data here only skips these writes; the method still goes on to
                    // report both surfaces as set.
                    if (nextSubdivisionEdge != null && nextSubdivisionEdge.Radial != null)
                    {
                        ComputeScaledEdgeDerivatives(nextSubdivisionEdge.Radial, fraction, out du, out dv, out duv);
                        point = nextSubdivisionEdge.EndPoint;
                        segment.SetCtrlPnt(3, 3, point);
                        segment.SetCtrlPnt(3, 2, point + du);
                        segment.SetCtrlPnt(3, 4, point - du);
                        segment.SetCtrlPnt(2, 3, point - dv);
                        segment.SetCtrlPnt(4, 3, point + dv);
                        segment.SetCtrlPnt(2, 2, point + du - dv + duv);
                        segment.SetCtrlPnt(4, 4, point - du + dv + duv);
                        segment.SetCtrlPnt(2, 4, point - du - dv - duv);
                        segment.SetCtrlPnt(4, 2, point + du + dv - duv);
                    }

                    if (radialSurface != null)
                    {
                        IwPolyEdge radialEdge = subdivisionEdge.Radial;
                        if (radialEdge != null)
                        {
                            // For the radial segment, the far corner comes from the radial of the
                            // CW neighbour of the subdivision edge's radial. Each missing link on
                            // this path skips the corner writes without ending the method.
                            IwPolyEdge oppositeEdge = radialEdge.CWPolyEdge.Radial;
                            if (oppositeEdge != null)
                            {
                                IwPolyEdge oppositeSubdivisionEdge = GetSubdivisionPolyEdge(oppositeEdge, fraction);
                                if (oppositeSubdivisionEdge != null && oppositeSubdivisionEdge.Radial != null)
                                {
                                    ComputeScaledEdgeDerivatives(oppositeSubdivisionEdge.Radial, fraction, out du, out dv, out duv);
                                    point = oppositeSubdivisionEdge.EndPoint;
                                    radialSegment.SetCtrlPnt(3, 3, point);
                                    radialSegment.SetCtrlPnt(3, 2, point + du);
                                    radialSegment.SetCtrlPnt(3, 4, point - du);
                                    // The dv signs here are the reverse of the main segment's far
                                    // corner: (2,3) gets +dv and (4,3) gets -dv.
                                    radialSegment.SetCtrlPnt(2, 3, point + dv);
                                    radialSegment.SetCtrlPnt(4, 3, point - dv);
                                    radialSegment.SetCtrlPnt(2, 2, point + du + dv - duv);
                                    radialSegment.SetCtrlPnt(4, 4, point - du - dv - duv);
                                    radialSegment.SetCtrlPnt(2, 4, point - du + dv + duv);
                                    radialSegment.SetCtrlPnt(4, 2, point + du - dv + duv);
                                }
                            }
                        }
                    }
                }
            }
            // Both flags become true once this point is reached, even when the finer mesh was not
            // used or no subdivision edge was found.
            surfaceSet = true;
            radialSurfaceSet = true;
        }

        /// <summary>
        /// removes multiple knots
        /// </summary>
        internal void RemoveSurfaceKnots(IwBSplineSurface surface)
        {
            // The tolerance is 1e-12 of the bounding box diagonal, so a surface with a 100-unit
            // diagonal uses 1e-10.
            IwExtent3d bb = surface.CalculateBoundingBox();
            double tol = bb.DiagonalVector.Length() * 0.000000000001;
            // With RemoveMultipleKnots off, general knot removal runs within that tolerance and
            // the midpoint path below is skipped.
            if (RemoveMultipleKnots == false)
            {
                surface.RemoveKnots(tol, true, true);
                return;
            }
            IwTArray<double> uknots = new IwTArray<double>();
            IwTArray<double> vknots = new IwTArray<double>();
            IwTArray<double> uk = surface.GetKnots(IwSrfParamType.U);
            IwTArray<double> vk = surface.GetKnots(IwSrfParamType.V);
            // A midpoint is added for each consecutive knot pair, so n knots give n-1 insertions,
            // and a repeated knot gives a midpoint equal to itself. For knots 0,0,0,0,1,1,1,1 the
            // inserted values are 0,0,0,0.5,1,1,1.
            for (int i = 1; i < uk.Size; i++)
            {
                uknots.Add((uk[i - 1] + uk[i]) * 0.5);
            }
            for (int i = 1; i < vk.Size; i++)
            {
                vknots.Add((vk[i - 1] + vk[i]) * 0.5);
            }
            // Both directions are refined before RemoveMulitpleKnots runs, so it sees the inserted
            // U and V knots together.
            surface.InsertKnots(IwSrfParamType.U, uknots);
            surface.InsertKnots(IwSrfParamType.V, vknots);
            surface.RemoveMulitpleKnots();
        }

        /// <summary>
        /// writes isoparametric curve and polyedge information to graphics window
        /// </summary>
        internal void DrawIsoSegmentPair(IwSurfaceIsoSegment curve1, 
                                            IwExtent1d curve1extent,
                                            double curve1paramStart, 
                                            double curve1paramEnd,
                                            IwSurfaceIsoSegment curve2,
                                            IwExtent1d curve2extent,
                                            double curve2paramStart,
                                            double curve2paramEnd)
        {
            IwVector3d CurvePoint1 = default(IwVector3d);
            IwVector3d CurveDeriv1 = default(IwVector3d);
            IwVector3d CurveDeriv2 = default(IwVector3d);
            IwVector3d CurveDeriv12 = default(IwVector3d);
            // The point, the two first derivatives and the cross term are taken at each curve's
            // start parameter within its extent.
            curve1.GetOrientedPoints(curve1paramStart,
                                           false,
                                           curve1extent,
                                           ref CurvePoint1,
                                           ref CurveDeriv1,
                                           ref CurveDeriv2,
                                           ref CurveDeriv12);
            IwVector3d CurvePointStart2 = default(IwVector3d);
            IwVector3d CurveDeriv3 = default(IwVector3d);
            IwVector3d CurveDeriv4 = default(IwVector3d);
            IwVector3d CurveDeriv34 = default(IwVector3d);
            curve2.GetOrientedPoints(curve2paramStart,
                                           false,
                                            curve2extent,
                                           ref CurvePointStart2,
                                           ref CurveDeriv3,
                                           ref CurveDeriv4,
                                           ref CurveDeriv34);

            // The graphics window is cleared first. Then the control polygons are drawn, the first
            // surface in black and the second in green.
            Gfx.Erase();
            Gfx.Black();
            curve1.NurbSurface.DrawPolygon();
            Gfx.Green();
            curve2.NurbSurface.DrawPolygon();

            // Colours separate the evaluated values of the first curve: a red point, cyan and
            // yellow derivatives, and a blue cross term.
            Gfx.Red();
            CurvePoint1.Draw();
            Gfx.Cyan();
            CurveDeriv1.Draw();
            Gfx.Yellow();
            CurveDeriv2.Draw();
            Gfx.Blue();
            CurveDeriv12.Draw();

            // The second curve's point and both derivatives are drawn in yellow, and its cross
            // term in blue.
            Gfx.Yellow();
            CurvePointStart2.Draw();
            CurveDeriv3.Draw();
            Gfx.Yellow();
            CurveDeriv4.Draw();
            Gfx.Blue();
            CurveDeriv34.Draw();
            Gfx.Draw(false);

        }

        /// <summary>
        /// walks the oriented knots of two isoparametric segments and draws the spans they share
        /// </summary>
        internal void MatchIsoSegmentKnots(IwSurfaceIsoSegment c1, 
                                               IwSurfaceIsoSegment c2)
        {
            IwTArray<double> c1knots = new IwTArray<double>();
            IwTArray<double> c2knots = new IwTArray<double>();

            // Both knot lists are consumed from the front below, so the walk treats them as
            // ascending sequences.
            c1.GetIsoSegOrientedKnots(c1knots);
            c2.GetIsoSegOrientedKnots(c2knots);

            // The extents are taken from the first and last knots before the lists shrink, so both
            // lists need at least one knot at this point.
            IwExtent1d c1extent = new IwExtent1d(c1knots[0], c1knots.LastElement);
            IwExtent1d c2extent = new IwExtent1d(c2knots[0], c2knots.LastElement);

            // A two-pointer walk that stops once either list has a single knot left, since a span
            // needs two knots.
            while (c1knots.Size > 1 && c2knots.Size > 1)
            {
                double k1 = c1knots[0];
                double k2 = c2knots[0];

                // Fronts equal within 1e-12 form a shared span only when the next knots also
                // agree; either way, both fronts are dropped. For c1 0,1,2 and c2 0,1,3, the span
                // 0..1 is drawn. Then 1..2 and 1..3 differ, both fronts are dropped, and the walk
                // stops.
                if(System.Math.Abs(k1-k2)< 1.0e-12)
                {
                    double k3 = c1knots[1];
                    double k4 = c2knots[1];
                    if (System.Math.Abs(k3 - k4) < 1.0e-12)
                    {
                        DrawIsoSegmentPair(c1,c1extent ,k1, k3, c2, c2extent, k2, k4);
                        c1knots.RemoveAt(0);
                        c2knots.RemoveAt(0);
                    }
                    else
                    {
                        c1knots.RemoveAt(0);
                        c2knots.RemoveAt(0);
                    }
                    
                }
                else if (k1 < k2)
                {
                    // The smaller front is dropped, so the lists advance toward the next possible
                    // common knot.
                    c1knots.RemoveAt(0);
                }
                else if (k2 < k1)
                {
                    c2knots.RemoveAt(0);
                }
                else IwAssert.Fails();
            }
        }

        /// <summary>
        /// deletes the faces that own the composite face surfaces, then processes the composite faces in parallel
        /// </summary>
        /// <param name="subdivElement">subdivision level</param>
        internal void DeleteCompositeFaces(int subdivElement)
        {
            IwTArray<IwEdgeuse> parentEdgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwMTNCompositeFace> mtnCompositeFaces = new IwTArray<IwMTNCompositeFace>();
            // The work happens in two passes over the same composite faces. A sequential pass
            // collects and deletes the owning brep faces, and a parallel pass then calls
            // PrepareSurfaces.
            GetCompositeFaces(mtnCompositeFaces);
            int faceCount = mtnCompositeFaces.Size;
            int progressCounter = 0;


            IwTArray<IwFace> oldFaces = new IwTArray<IwFace>();
            foreach (IwMTNCompositeFace face in mtnCompositeFaces)
            {
                // Only quad patch, ruled and blend corner faces that have a surface are handled.
                if (face.ShapeType != IwMTNFaceShapeType.Quadpatch &&
                    face.ShapeType != IwMTNFaceShapeType.Ruled &&
                    face.ShapeType != IwMTNFaceShapeType.Blendcorner)
                    continue;
                if (face.Surface == null)
                    continue;
                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                face.GetOriginalFaces(polyFaces);
                // A face whose first original poly face carries a BrepConstraintAttribute (looked
                // up by id 325) with a nonzero SurfaceFaceID is left alone in both passes.
                if (polyFaces.Size > 0 && polyFaces[0].FindAttribute(325)
                    is BrepConstraintAttribute attr
                    && attr.SurfaceFaceID != 0)
                {
                    continue;
                }

                // Surfaces already owned by an IwCFace are skipped. For an IwFace owner, its edge
                // curves lose their owner, the face is queued for deletion, and its edgeuses are
                // removed from their relations.
                if (face.Surface.SurfaceOwner is IwCFace == false)
                {
                    IwFace oldface = (face.Surface.SurfaceOwner as IwFace);
                    if (oldface != null)
                    {
                        IwTArray<IwEdge> oldFaceEdges = new IwTArray<IwEdge>();
                        oldface.GetEdges(oldFaceEdges);
                        foreach (var edge in oldFaceEdges)
                        {
                            edge.Curve.SetOwner(null);
                        }

                        oldFaces.Add(oldface);

                        // parentEdgeuses is created once outside the loop and passed to
                        // GetEdgeuses for every old face.
                        oldface.UpwardFaceuse.GetEdgeuses(parentEdgeuses);
                        foreach (IwEdgeuse edgeuse in parentEdgeuses)
                        {
                            RemoveEdgeuseFromRelation(edgeuse);
                        }
                    }

                }
            }

            if (oldFaces.Size > 0)
            {
                // All queued faces are deleted in one call, through the brep of the first queued
                // face, after editing is enabled on it.
                IwBrep brep1 = oldFaces[0].Brep;
                brep1.EditingEnabled= true;
                brep1.DeleteFacesAndSurroundingWireEdgesVertices(oldFaces, false, true);
            }

            // The second loop repeats the filters of the first.
            ParallelLoopResult result = Parallel.For(0, faceCount, ParallelOptions, (index) =>
            {
                // PrepareSurfaces runs on worker threads once per qualifying face, only after the
                // sequential deletion above has finished.
                IwMTNCompositeFace face = mtnCompositeFaces[index];
                if (face.ShapeType != IwMTNFaceShapeType.Quadpatch &&
                    face.ShapeType != IwMTNFaceShapeType.Ruled &&
                    face.ShapeType != IwMTNFaceShapeType.Blendcorner)
                    return;
                if (face.Surface == null)
                    return;
                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                face.GetOriginalFaces(polyFaces);
                if (polyFaces.Size > 0 && polyFaces[0].FindAttribute(325)
                is BrepConstraintAttribute attr
                && attr.SurfaceFaceID != 0)
                {
                    return;
                }

                // The IwCFace owner test is made again after the deletion, so it sees ownership as
                // it stands at that point.
                if (face.Surface.SurfaceOwner is IwCFace == false)
                {
                    PrepareSurfaces(face.Surface);
                }
            });
        }

        /// <summary>
        /// removes one knot and keeps the result if the surface is unchanged along sample isoparametric lines
        /// </summary>
        /// <param name="surface">surface to modify</param>
        /// <param name="uv">knot value</param>
        /// <param name="paramDir">parameter direction index</param>
        /// <param name="paramType">parameter direction</param>
        /// <param name="tol">distance tolerance</param>
        internal static void TryRemoveKnotKeepingShape(IwBSplineSurface surface, double uv, int paramDir, IwSrfParamType paramType, double tol)
        {
            // All six sample points start at the corners of the natural UV domain. Only the
            // coordinate in the removal direction is overwritten below, so each pair spans the
            // whole of the other direction.
            IwExtent2d naturalRange = surface.NaturalUVDomain;

            IwVector2d v1 = naturalRange.Min;
            IwVector2d v2 = naturalRange.Max;

            IwVector2d v3 = naturalRange.Min;
            IwVector2d v4 = naturalRange.Max;

            IwVector2d v5 = naturalRange.Min;
            IwVector2d v6 = naturalRange.Max;

            // The knot is removed from a copy, so the original surface stays as it was unless
            // every comparison passes.
            IwBSplineSurface temp = new IwBSplineSurface(surface);
            temp.RemoveOneKnot(uv, paramDir, paramType, -1.0, out int index);

            // For a U knot at 2 on a domain with v from 0 to 1, the samples are (2,0),(2,1),
            // (2.5,0),(2.5,1) and (1.5,0),(1.5,1).
            if (paramType == IwSrfParamType.U)
            {
                // In both directions the isolines are at uv and uv±0.5.
                v1.x = v2.x = uv;
                v3.x = v4.x = uv + 0.5;
                v5.x = v6.x = uv - 0.5;
            }
            else
            {
                v1.y = v2.y = uv;
                v3.y = v4.y = uv + 0.5;
                v5.y = v6.y = uv - 0.5;
            }

            // Each of the three isolines must match at both of its ends; only then does SwapNurbs
            // move the reduced geometry into surface.
            if (SurfacesMatchAtParams(temp,surface,v1,v2,tol))
            {
                if (SurfacesMatchAtParams(temp, surface, v3, v4, tol))
                {
                    if (SurfacesMatchAtParams(temp, surface, v5, v6, tol))
                         surface.SwapNurbs(temp);
                }
            }
            // temp is disposed whether or not the swap happened.
            temp.Dispose();
        }

        /// <summary>
        /// compares points and first derivatives of two surfaces at two parameters
        /// </summary>
        /// <param name="temp">first surface</param>
        /// <param name="surface">second surface</param>
        /// <param name="low">first parameter</param>
        /// <param name="high">second parameter</param>
        /// <param name="tol">distance tolerance</param>
        /// <returns>true if the surfaces match at both parameters</returns>
        internal static bool SurfacesMatchAtParams(IwBSplineSurface temp,
                                        IwBSplineSurface surface,
                                        IwVector2d low, 
                                        IwVector2d high, 
                                        double tol)
        {
            IwVector3d Point = default(IwVector3d);
            IwVector3d Du = default(IwVector3d);
            IwVector3d Dv = default(IwVector3d);
            IwVector3d T_Point = default(IwVector3d);
            IwVector3d T_Du = default(IwVector3d);
            IwVector3d T_Dv = default(IwVector3d);
            // Values of temp go into the unprefixed variables, and values of surface go into the
            // T_ ones.
            temp.Evaluate1stDerivatives(low,
                                      true,
                                      true,
                                      ref Point,
                                      ref Du,
                                      ref Dv);
            surface.Evaluate1stDerivatives(low,
                                        true,
                                        true,
                                        ref T_Point,
                                        ref T_Du,
                                        ref T_Dv);
            // A match needs points within tol and both first derivatives within 0.5 degrees in
            // direction. Derivative lengths are not compared, so a rescaled tangent still matches.
            if (Point.DistanceBetween(T_Point) > tol)
                return false;
            if (Du.AngleBetweenInDegrees(T_Du) > 0.5)
                return false;
            if (Dv.AngleBetweenInDegrees(T_Dv) > 0.5)
                return false;

            // The second parameter is checked the same way, reusing the variables. The first
            // failure at either parameter returns false.
            temp.Evaluate1stDerivatives(high,
                                          true,
                                          true,
                                          ref Point,
                                          ref Du,
                                          ref Dv);
            surface.Evaluate1stDerivatives(high,
                                            true,
                                            true,
                                            ref T_Point,
                                            ref T_Du,
                                            ref T_Dv);
            if (Point.DistanceBetween(T_Point) > tol)
                return false;
            if (Du.AngleBetweenInDegrees(T_Du) > 0.5)
                return false;
            if (Dv.AngleBetweenInDegrees(T_Dv) > 0.5)
                return false;
            return true;
        }

        /// <summary>
        /// refine surface along isoparametric curve
        /// </summary>
        internal void PrepareFaceSubdivision()
        {
            // Four empty collections are created here, passed to BuildQuadPatchNurbs with values
            // 0.5 and 1.0, and then handed to ConvertFacesInParallel, so building finishes before
            // conversion starts.
            IwTArray<IwFace> createdFaces = new IwTArray<IwFace>();
            Dictionary<IwFace, IwBSplineSurface> faceToSurface = new Dictionary<IwFace, IwBSplineSurface>();
            Dictionary<IwFace, IwSurfaceSubdivisionType> m_surfaceTypes = new Dictionary<IwFace, IwSurfaceSubdivisionType>();
            Dictionary<IwFace, IwTArray<IwParameterSide>> m_edgeMap = new Dictionary<IwFace, IwTArray<IwParameterSide>>();
            double tol = 0.5;
            BuildQuadPatchNurbs(tol, 1.0, createdFaces,
                faceToSurface, m_surfaceTypes, m_edgeMap);
            ConvertFacesInParallel(createdFaces, faceToSurface, m_surfaceTypes, m_edgeMap);
        }

        /// <summary>
        /// collects the edges for each subdivision level and processes them in parallel
        /// </summary>
        /// <param name="subdivElement">subdivision level</param>
        internal void SubdivideEdgesByLevel(int subdivElement)
        {
            int level = subdivElement;

            int maxSubdivLevel = -1;
            // A level of 0 or below does nothing. Each higher level adds edges for a finer
            // fraction to the same list: 0.5 at level 1, 0.25 from level 2, 0.125 from level 3,
            // and 0.0625 when FixedTangenciesRefinementLevel is above 3.
            if (level > 0)
            {
           
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                ProgressTracker.SetCurrentTask(Text.P2M15116, 55, 70);
                CollectQuadPatchEdges(maxSubdivLevel, 0.5, edges);

                // focusLevel ends as the finest fraction collected. It is the single fraction
                // given to ProcessHalfCap for every edge, including edges gathered at coarser
                // fractions.
                double focusLevel = 0.5;
                ProgressTracker.UpdateCurrentTaskPercentage(1, null);
                ProgressTracker.ItterateToTaskEnd();

                if (level > 1)
                {
                    ProgressTracker.SetCurrentTask(Text.P2M15157, 70, 85);
                    CollectQuadPatchEdges(maxSubdivLevel, 0.25, edges);
                    ProgressTracker.UpdateCurrentTaskPercentage(1, null);
                    ProgressTracker.ItterateToTaskEnd();

                    focusLevel = 0.25;
                }

                if (level > 2)
                {
                    CollectQuadPatchEdges(maxSubdivLevel, 0.125, edges);
                    focusLevel = 0.125;
                    ProgressTracker.ItterateToTaskEnd();

                    if (FixedTangenciesRefinementLevel > 3)
                    {
                        CollectQuadPatchEdges(maxSubdivLevel, 0.0625, edges);
                        focusLevel = 0.0625;
                    }
                }

                // Edges are processed only when some were collected and the mesh is not a quad
                // wrap mesh.
                if (edges.Size > 0)
                {
                    if (UsingQuadWrapMesh == false)
                    {
                        int count = System.Environment.ProcessorCount;
                        // The chunk size is the edge count divided by the processor count, with a
                        // minimum of 1. For example, 100 edges on 8 processors give ranges of 12:
                        // eight full ranges and one of 4.
                        var rangePartitioner = Partitioner.Create(0, edges.Size,
                            System.Math.Max(1, edges.Size / count));
                        ParallelOptions ops = new ParallelOptions();
                        ParallelLoopResult result = Parallel.ForEach(rangePartitioner,ops, (range) =>
                        {
                            // The tracker is checked once per range, so cancellation skips ranges
                            // that have not started but lets a started range finish.
                            if (ProgressTracker.IsOkToProceed() == false)
                                return;
                            for (int i = range.Item1; i < range.Item2; i++)
                            {
                                ProcessHalfCap(edges[i], focusLevel);
                                ProgressTracker.UpdateCurrentTaskPercentage(++idx, null);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// processes the composite faces in parallel
        /// </summary>
        internal void ProcessCompositeFaces()
        {
            IwTArray<IwMTNCompositeFace> mtnCompositeFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(mtnCompositeFaces);
            int faceCount = mtnCompositeFaces.Size;

            // Faces are filtered by shape type and surface as in DeleteCompositeFaces, but without
            // the constraint attribute test.
            ParallelLoopResult result = Parallel.For(0, faceCount, ParallelOptions, (index) =>
            {
                IwMTNCompositeFace face = mtnCompositeFaces[index];
                if (face.ShapeType != IwMTNFaceShapeType.Quadpatch &&
                    face.ShapeType != IwMTNFaceShapeType.Ruled &&
                    face.ShapeType != IwMTNFaceShapeType.Blendcorner)
                    return;

                if (face.Surface == null)
                    return;

                IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
                face.GetOriginalFaces(originalFaces);
                int originalFaceCountTest = originalFaces.Size;

                // The cast throws InvalidCastException if the face surface is not an
                // IwBSplineSurface.
                IwBSplineSurface n = (IwBSplineSurface)face.Surface;
            });
        }

        /// <summary>
        /// replaces the edge curves of a face with its trim curves lifted onto the face surface
        /// </summary>
        /// <param name="face">face whose edges are rebuilt</param>
        internal void LiftFaceEdgeCurves(IwFace face)
        {
            // Edges shared with other faces are also rebuilt from this face's trim curves, and
            // their vertices move to the ends of the new curves.
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            face.UpwardFaceuse.GetEdgeuses(edgeuses);
            double liftError = 0.0;
            IwCurve liftedCurve = null;
            IwVector3d startPoint = default(IwVector3d);
            IwVector3d endPoint = default(IwVector3d);
            foreach (IwEdgeuse edgeuse in edgeuses)
            {
                // The UV trim curve is lifted onto the face surface within the face tolerance.
                // liftError and liftedCurve are passed by ref and overwritten on every iteration.
                IwCurve uvCurve = edgeuse.UVTrimCurve;
                face.Surface.LiftCurve(uvCurve, face.Tolerance, ref liftError, ref liftedCurve);
                // The old curve is captured before the edge takes the lifted one, so it can be
                // disposed at the end of the iteration.
                IwCurve oldCurve = edgeuse.Edge.Curve;
                edgeuse.Edge.Curve = liftedCurve;
                liftedCurve.SetOwner(edgeuse.Edge);
                // The edge interval is reset to the new curve's natural interval, so it covers the
                // lifted curve rather than the old one.
                edgeuse.Edge.Interval = liftedCurve.NaturalInterval;
                // Normalized parameters 0 and 1 give the curve ends, which become the points of
                // the edge's start and end vertices.
                liftedCurve.EvaluatePointNormalized(0.0, ref startPoint);
                liftedCurve.EvaluatePointNormalized(1.0, ref endPoint);
                edgeuse.Edge.StartVertex.Point = startPoint;
                edgeuse.Edge.EndVertex.Point = endPoint;
                oldCurve.Dispose();
            }
        }

        /// <summary>
        /// retrieves the index of the nearest double in an array
        /// </summary>
        /// <param name="list">array of doubles</param>
        /// <param name="value">value to look for</param>
        /// <returns>index of value</returns>
        private int FindKnotIndexInArray(double[] list, double value)
        {
            // 99999999 is returned when no element lies within 1e-6 of value, including for an
            // empty array.
            int ix = 99999999;
            int ii = 0;
            int jj = list.Length - 1;
            bool loop = false;
            // Binary search over an ascending array. The loop exits only through break: on a
            // match, or when the bounds cross.
            while (loop == false)
            {
                 if (jj < ii)
                    break;

                int i = (ii + jj) / 2;

                double val = list[i];
                // Matching uses a 1e-6 tolerance. For 0, 0.5, 1, 1.5 and value 1.0000005, index 1
                // holds 0.5, so the search moves right, and index 2 matches.
                if(System.Math.Abs(val - value) <= 0.000001)
                {
                    ix = i;
                    break;
                }

                // With repeated knots, the index returned is whichever equal element the search
                // probes first, not necessarily the first occurrence.
                if (val > value)
                {
                    jj = i - 1;
                    continue;
                }

                if (val < value)
                {
                    ii = i + 1;
                    continue;
                }                  
            }

            return ix;
        }

        /// <summary>
        /// Same tolerant binary search as FindKnotIndexInArray, over an IwTArray, returning
        /// 99999999 when nothing matches.
        /// </summary>
        private int FindKnotIndexInList(IwTArray<double> list, double value)
        {
            int ix = 99999999;
            int ii = 0;
            int jj = list.Size - 1;
            bool loop = false;
            while (loop == false)
            {
                if (jj < ii)
                    break;

                int i = (ii + jj) / 2;

                double val = list[i];
                if (System.Math.Abs(val - value) <= 0.000001)
                {
                    ix = i;
                    break;
                }

                if (val > value)
                {
                    jj = i - 1;
                    continue;
                }

                if (val < value)
                {
                    ii = i + 1;
                    continue;
                }
            }

            return ix;
        }
        #endregion methods
    }
}
