/*
 * Makes B-spline faces built from a quad mesh meet their neighbours tangentially, and derives the
 * tangents and twist vectors used to build those faces from the mesh. The tangency path runs from
 * MakeOneSurfaceTangentToAdjacentSurfaces, once per corner of each boundary edgeuse, into
 * MakeOneSurfaceTangentAtKnots. That method inserts knots, rebuilds the surface as a Hermite grid,
 * projects one grid derivative onto the neighbour's tangent plane with MakeOneGridPointTangent,
 * and swaps the rebuilt geometry back into the face's surface. The mesh helpers walk edge chains
 * through regular valence-4 vertices so that CalculateCurveTangent can fit a curve and
 * CalculateSurroundingDerivatives can scale its tangents. AdjustInteriorCornerVertex separately
 * nudges one corner control point, scored by ComputeTotalNormalDistance.
 */
using Teltazo.SolidsSharp.Polygon;
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

using Teltazo.SolidsSharp.Construction;

using static System.Math;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
        /// <summary>
        /// Walks counter-clockwise while the next edge has the same baseCurve attribute, meaning it
        /// lies on the same quad side, and returns the first edge whose baseCurve differs. The loop
        /// ends only when such an edge is reached.
        /// </summary>
        internal IwPolyEdge GetFirstEdgeOnOtherCCWQuadSide(IwPolyEdge startEdge)
        {
            while (startEdge.Attr().baseCurve == startEdge.CCWPolyEdge.Attr().baseCurve)
            {
                startEdge = startEdge.CCWPolyEdge;
            }
            return startEdge.CCWPolyEdge;
        }

        /// <summary>
        /// Returns the normal held by the first incident edge whose auxiliary data is an
        /// IwPolyVertAuxData, skipping edges that carry other data or none.
        /// </summary>
        internal IwVector3d GetVertexNormal(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                var edgeData = edge.AuxillaryEdgeData as IwPolyVertAuxData;
                if (edgeData != null)
                {
                    return edgeData.m_vNormal;
                }
            }
            // No incident edge carried vertex data, so the zero vector returned below has no
            // usable direction.
            IwAssert.Fails();
            return new IwVector3d(0, 0, 0);
        }

        /// <summary>
        /// Removes the normal component of one grid point's partial derivative relative to the
        /// other surface, so that derivative lies in the neighbour's tangent plane. Nothing changes
        /// unless the grid point is within ten times BrepGeometryTolerance of the other surface's
        /// point at the given uv; for a tolerance of 0.001, a gap of 0.01 still qualifies.
        /// </summary>
        internal void MakeOneGridPointTangent(IwHermiteSurfaceGrid grid1, IwIntVector2d point1,
            IwSrfParamType direction1, IwVector2d uvPointOnOtherSurface, IwBSplineSurface otherSurface)
        {
            // The edited point data only reaches the grid through the SetGridPoint call at the
            // end.
            IwSurfacePointData data = grid1.GetGridPoint(point1);
            IwVector3d partialDeriv = data.GetVectorInDirection(direction1);

            IwVector3d pointOnOtherSurface;
            otherSurface.EvaluatePoint(uvPointOnOtherSurface, out pointOnOtherSurface);
            double dist = pointOnOtherSurface.DistanceBetween(data.m_vP);
            double sizeRef = data.m_vP.MaxDimension;
            if (dist > BrepGeometryTolerance * 10)
            {
                // Points are too far apart to be considered tangent
                return;
            }

            // Compute the normal to the other surface at the UV point
            IwVector3d normalOnOtherSurface;
            otherSurface.EvaluateNormal(uvPointOnOtherSurface, true, true, out normalOnOtherSurface);

            // Project the partial derivative to the plane of the other surface
            partialDeriv = partialDeriv.ProjectToPlane(normalOnOtherSurface);

            // Set the partial derivative of the grid point to the projected vector
            data.SetVectorInDirection(direction1, partialDeriv);
            // Stores the projected derivative back; the caller must still recompute twists and
            // rebuild the surface for it to take effect.
            grid1.SetGridPoint(point1, data);
        }

        /// <summary>
        /// Visits every edgeuse of the face's upward faceuse and treats both of its ends, so each
        /// face corner is reached from both edges that meet there. For each end it builds an iso
        /// segment starting at that corner and, when the mesh edge has a radial partner that maps
        /// to an edgeuse, pulls this surface towards tangency with the neighbouring face's surface.
        /// </summary>
        internal void MakeOneSurfaceTangentToAdjacentSurfaces(
            IwFace face,
            double knotStepOff)
        {
            // The surface object is edited in place, so the face keeps referring to the same
            // instance after each correction.
            IwBSplineSurface surface = face.Surface as IwBSplineSurface;

            IwTArray<IwEdgeuse> topEdgeusesOfFace = new IwTArray<IwEdgeuse>();
            face.UpwardFaceuse.GetEdgeuses(topEdgeusesOfFace);
            foreach (IwEdgeuse edgeuse in topEdgeusesOfFace)
            {
                IwPolyEdge polyEdge = GetRelatedStartingPolyEdge(edgeuse);
                bool degenerated;
                // A degenerated segment cannot give the iso direction, so that corner is skipped.
                IwSurfaceIsoSegment isoSegment = new IwSurfaceIsoSegment(surface, polyEdge.StartPoint, polyEdge.EndPoint, BrepGeometryTolerance, out degenerated);
                if (!degenerated)
                {
                    // Radial is the same mesh edge seen from the adjacent polygon; it is null
                    // where the mesh has no neighbour, so no tangency is enforced there.
                    IwPolyEdge adjPolyEdge = polyEdge.Radial;
                    if (adjPolyEdge != null)
                    {
                        IwEdgeuse adjEdgeuse = GetEdgeuseOfOrigPolyEdge(adjPolyEdge);
                        if (adjEdgeuse != null)
                        {
                            IwBSplineSurface otherSurface = adjEdgeuse.Faceuse.Face.Surface as IwBSplineSurface;
                            MakeOneSurfaceTangentAtKnots(isoSegment, knotStepOff, surface, otherSurface, out bool modified);
                        }
                    }
                }

                // Treats the far end of the same edgeuse with the related ending poly edge.
                polyEdge = GetRelatedEndingPolyEdge(edgeuse);

                // The points are swapped so the segment starts at this corner;
                // MakeOneSurfaceTangentAtKnots locates its grid corner from the segment start.
                isoSegment = new IwSurfaceIsoSegment(surface, polyEdge.EndPoint, polyEdge.StartPoint, BrepGeometryTolerance, out degenerated);
                if (!degenerated)
                {
                    IwPolyEdge adjPolyEdge = polyEdge.Radial;
                    if (adjPolyEdge != null)
                    {
                        IwEdgeuse adjEdgeuse = GetEdgeuseOfOrigPolyEdge(adjPolyEdge);
                        if (adjEdgeuse != null)
                        {
                            IwBSplineSurface otherSurface = adjEdgeuse.Faceuse.Face.Surface as IwBSplineSurface;
                            MakeOneSurfaceTangentAtKnots(isoSegment, knotStepOff, surface, otherSurface, out bool modified);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Samples this surface at knotStepOff along the segment, projects that point onto the
        /// other surface and compares normals; if they already agree within
        /// TangentSurfaceAngleToleranceDeg the surface is left alone. Otherwise knots are inserted,
        /// the surface is turned into a Hermite grid, the grid point one step off the corner along
        /// the iso direction gets its cross-boundary derivative projected onto the other surface's
        /// tangent plane, twists are recomputed and the rebuilt surface replaces the old one.
        /// </summary>
        internal void MakeOneSurfaceTangentAtKnots(IwSurfaceIsoSegment isoSegment, double knotStepOff,
            IwBSplineSurface surfaceToModify, IwBSplineSurface otherSurface, out bool surfaceModified)
        {
            surfaceModified = false;

            // Same offset at which InsertKnotsIfNeeded places knots, so the checked point matches
            // the grid row edited below.
            IwVector2d uvPointOnSurfaceToModify = isoSegment.Evaluate(knotStepOff);

            IwVector3d onSurfaceToModifyPoint;
            surfaceToModify.EvaluatePoint(uvPointOnSurfaceToModify, out onSurfaceToModifyPoint);

            IwVector3d onSurfaceToModifyNormal;
            surfaceToModify.EvaluateNormal(uvPointOnSurfaceToModify, true, true, out onSurfaceToModifyNormal);

            // Drop from 2 to evaluate point that should be on another surface
            IwVector2d uvPointOnOtherSurface;
            // The uv obtained here feeds both the normal comparison and MakeOneGridPointTangent's
            // distance check and projection.
            otherSurface.DropPoint(onSurfaceToModifyPoint, out uvPointOnOtherSurface);

            IwVector3d pointOnOtherSRF;
            otherSurface.EvaluatePoint(uvPointOnOtherSurface, out pointOnOtherSRF);
            double distBetweenPointOnBlendAndSrf = onSurfaceToModifyPoint.DistanceBetween(pointOnOtherSRF);

            IwVector3d normalOnOtherSRF;
            otherSurface.EvaluateNormal(uvPointOnOtherSurface, true, true, out normalOnOtherSRF);
            // Angles are compared in degrees.
            if (normalOnOtherSRF.AngleBetweenInDegrees(onSurfaceToModifyNormal) < TangentSurfaceAngleToleranceDeg)
            {
                //2 faces are already tangent
                return;
            }

            bool newKnots;
            // Runs before the grid is constructed so the grid is built from the refined surface.
            InsertKnotsIfNeeded(knotStepOff, surfaceToModify, out newKnots);


            IwHermiteSurfaceGrid grid = new IwHermiteSurfaceGrid(surfaceToModify);

            IwVector2d startUV = isoSegment.GetStartUV();
            // Maps the segment's start uv, its corner, to a grid index.
            IwIntVector2d cornerPoint = grid.FindCorner(startUV);


            // One grid step along the iso curve from the corner gives the grid point that sits at
            // the step-off knot.
            IwIntVector2d pointOffCorner = grid.MoveOffCornerByOne(cornerPoint, isoSegment.IsoCurveDirection);

            // Only the derivative in the non-iso parameter, the one crossing the shared boundary,
            // is projected.
            MakeOneGridPointTangent(grid, pointOffCorner,
                isoSegment.NonIsoParameter, uvPointOnOtherSurface, otherSurface);

            // Twist vectors are recomputed because the derivative edited above changes what they
            // are derived from.
            grid.ComputeBesselTwistVectors();

            IwBSplineSurface nurbs = grid.CreateSurfaceFromGrid();

            // After the swap surfaceToModify, still held by the face, carries the rebuilt shape,
            // and the temporary nurbs object is disposed.
            nurbs.SwapNurbs(surfaceToModify);
            nurbs.Dispose();
        }

        /// <summary>
        /// Compares normals of the two surfaces at matching parameters on both segments, so the
        /// segments must run in corresponding directions. Any normal shorter than 1e-12 (squared
        /// length below 1e-24) or any pair more than a tenth of TangentSurfaceAngleToleranceDeg
        /// apart returns false; with a 1 degree tolerance the limit is 0.1 degree.
        /// </summary>
        internal bool AreSurfacesTangentAlongIsoSegs(
            IwBSplineSurface surface1,
            IwBSplineSurface surface2,
            IwSurfaceIsoSegment isoSeg1,
            IwSurfaceIsoSegment isoSeg2
            )
        {
            int numCheckPoints = 5;
            // The midpoint is tested first, then the quarter points, then points closer to the
            // start.
            double[] stepOffPositions = new double[] { .5, .25, .75, .125, .0625};
            for (int i = 0; i < numCheckPoints; ++i)
            {
                double stepOff = stepOffPositions[i];
                IwVector2d uv1 = isoSeg1.Evaluate(stepOff);
                IwVector2d uv2 = isoSeg2.Evaluate(stepOff);
                IwVector3d normal1, normal2;
                surface1.EvaluateNormal(uv1, true, true, out normal1);
                surface2.EvaluateNormal(uv2, true, true, out normal2);
                if (normal1.LengthSquared() < 1.0e-24)
                {
                    return false;
                }
                if (normal2.LengthSquared() < 1.0e-24)
                {
                    return false;
                }
                if (normal1.AngleBetweenInDegrees(normal2) > TangentSurfaceAngleToleranceDeg / 10.0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ensures that each parameter direction has a triple knot knotStepOff inside each end of
        /// the knot vector, inserting one only where the end span is wider than knotStepOff plus
        /// 1e-6. Example for U knots {0, 1} and knotStepOff 0.25: the first span 1 exceeds
        /// 0.250001, so 0.25 is inserted; the list is refetched as {0, 0.25, 1}, its last span 0.75
        /// also exceeds it, so 0.75 is inserted.
        /// </summary>
        internal void InsertKnotsIfNeeded(double knotStepOff, IwBSplineSurface surface, out bool newKnotsOnSurface)
        {
            newKnotsOnSurface = false;
            IwTArray<double> uniqueUKnots = new IwTArray<double>();
            surface.GetKnots(IwSrfParamType.UDirection, uniqueUKnots);

            // The near-end knot goes at the absolute value knotStepOff, while the far-end knot
            // below is offset from the last knot.
            if (uniqueUKnots[1] - uniqueUKnots[0] > knotStepOff + 1e-6)
            {
                surface.InsertOneKnot(knotStepOff, 3, IwSrfParamType.UDirection);
                newKnotsOnSurface = true;
            }
            // With only two knots, an insertion changes the next-to-last knot, so the list is
            // refetched; with more knots, a knot inserted in the first span leaves the last span
            // as read.
            if (uniqueUKnots.Size == 2)  //was updated now refresh
            {
                surface.GetKnots(IwSrfParamType.UDirection, uniqueUKnots);
            }
            if (uniqueUKnots.LastElement - uniqueUKnots.NextToLastElement > knotStepOff + 1e-6)
            {
                surface.InsertOneKnot(uniqueUKnots.LastElement - knotStepOff, 3, IwSrfParamType.UDirection);
                newKnotsOnSurface = true;
            }

            IwTArray<double> uniqueVKnots = new IwTArray<double>();
            surface.GetKnots(IwSrfParamType.VDirection, uniqueVKnots);

            if (uniqueVKnots[1] - uniqueVKnots[0] > knotStepOff + 1e-6)
            {
                surface.InsertOneKnot(knotStepOff, 3, IwSrfParamType.VDirection);
                newKnotsOnSurface = true;
            }
            if (uniqueVKnots.Size == 2)  //was updated now refresh
            {
                surface.GetKnots(IwSrfParamType.VDirection, uniqueVKnots);
            }
            if (uniqueVKnots.LastElement - uniqueVKnots.NextToLastElement > knotStepOff + 1e-6)
            {
                surface.InsertOneKnot(uniqueVKnots.LastElement - knotStepOff, 3, IwSrfParamType.VDirection);
                newKnotsOnSurface = true;
            }
        }

        /// <summary>
        /// Returns true only when every unique knot in both U and V has multiplicity two or more;
        /// any single knot gives false.
        /// </summary>
        internal static bool IsHermiteSurface(IwBSplineSurface surface)
        {
            IwTArray<double> uniqueUKnots = new IwTArray<double>();
            IwTArray<int> multiplicities = new IwTArray<int>();
            surface.GetKnots(IwSrfParamType.UDirection, uniqueUKnots, multiplicities);
            int uDegree = surface.GetDegree(IwSrfParamType.UDirection);
            foreach (int multiplicity in multiplicities)
            {
                if (multiplicity < 2)
                {
                    return false;
                }
            }
            IwTArray<double> uniqueVKnots = new IwTArray<double>();
            surface.GetKnots(IwSrfParamType.VDirection, uniqueVKnots, multiplicities);
            int vDegree = surface.GetDegree(IwSrfParamType.VDirection);
            foreach (int multiplicity in multiplicities)
            {
                if (multiplicity < 2)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks, among the edges leaving the vertex, the one whose CCWVector makes the smallest
        /// angle with the direction, and reports that angle. Ties keep the earlier edge because the
        /// comparison is strict; with no edges it asserts, returns null and leaves the angle at the
        /// large initial value.
        /// </summary>
        internal IwPolyEdge FindEdgeInDirection(IwPolyVertex finerVertex,
            IwVector3d direction, out double rFindEdgeAngle)
        {
            rFindEdgeAngle = 1.7976931348623158e+307;
            IwTArray<IwPolyEdge> finerEdges = new IwTArray<IwPolyEdge>();
            finerVertex.GetStartingPolyEdges(finerEdges);
            IwPolyEdge outEdge = null;
            double bestAngleDeg = 1.7976931348623158e+307;
            foreach (IwPolyEdge edge in finerEdges)
            {
                double angleDeg = direction.AngleBetweenInDegrees(edge.CCWVector);

                if (angleDeg < bestAngleDeg)
                {
                    bestAngleDeg = angleDeg;
                    outEdge = edge;
                }
            }
            if (outEdge == null)
            {
                IwAssert.Fails();
            }
            rFindEdgeAngle = bestAngleDeg;
            return outEdge;
        }

        /// <summary>
        /// Maps a fraction of a coarse edge onto a finer-mesh edge by following GetCCWConnector a
        /// number of times set by FinerSubdivisionLevel. Level 1: 0.5 gives the edge itself. Level
        /// 2: 0.5 takes one step, 0.25 the edge. Level 3: 0.5 takes three steps, 0.25 one, 0.125
        /// the edge. Parameters are matched exactly; unsupported pairs assert and give null, and
        /// other values or levels give null.
        /// </summary>
        internal IwPolyEdge StepAlongEdge(IwPolyEdge edge, double parameter)
        {
            if (edge == null)
            {
                IwAssert.Fails();
            }
            if (parameter == .5)
            {
                if (FinerSubdivisionLevel == 1)
                {
                    return edge;
                }
                else if (FinerSubdivisionLevel == 2)
                {
                    IwPolyEdge ccw2 = IwMeshToNurbs.GetCCWConnector(edge);
                    if (ccw2 == null)
                    {
                        IwAssert.Fails();
                    }
                    return ccw2;
                }
                else if (FinerSubdivisionLevel == 3)
                {
                    IwPolyEdge ccw2 = IwMeshToNurbs.GetCCWConnector(edge);
                    if (ccw2 == null)
                    {
                        IwAssert.Fails();
                    }
                    IwPolyEdge ccw3 = IwMeshToNurbs.GetCCWConnector(ccw2);
                    if (ccw3 == null)
                    {
                        IwAssert.Fails();
                    }
                    IwPolyEdge ccw4 = IwMeshToNurbs.GetCCWConnector(ccw3);
                    if (ccw4 == null)
                    {
                        IwAssert.Fails();
                    }
                    return ccw4;
                }
            }
            else if (parameter == .25)
            {
                if (FinerSubdivisionLevel == 1)
                {
                    IwAssert.Fails();
                    return null;
                }
                else if (FinerSubdivisionLevel == 2)
                {
                    return edge;
                }
                else if (FinerSubdivisionLevel == 3)
                {
                    IwPolyEdge ccw2 = IwMeshToNurbs.GetCCWConnector(edge);
                    if (ccw2 == null)
                    {
                        IwAssert.Fails();
                    }
                    return ccw2;
                }
            }
            else if (parameter == .125)
            {
                if (FinerSubdivisionLevel == 1)
                {
                    IwAssert.Fails();
                    return null;
                }
                else if (FinerSubdivisionLevel == 2)
                {
                    IwAssert.Fails();
                    return null;
                }
                else if (FinerSubdivisionLevel == 3)
                {
                    return edge;
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers up to numberToTrace edges ahead of the given edge, excluding it, by repeated
        /// GetCCWConnector calls, so the list is ordered by distance from the edge. It stops early
        /// at a null connector, or when the connector's start vertex lacks exactly four starting
        /// edges, or when any of them is non-manifold or a SubD crease sharper than 99.9 degrees.
        /// </summary>
        internal void TraverseCCWThroughValence4Vertices(IwPolyEdge edge, int numberToTrace, IwTArray<IwPolyEdge> edgesFound)
        {
            // Clears the output so a reused array does not keep edges from a previous call.
            edgesFound.ReSet();
            IwPolyEdge ccwConnector = IwMeshToNurbs.GetCCWConnector(edge);
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            while (edgesFound.Size < numberToTrace)
            {
                if (ccwConnector == null)
                {
                    return;
                }
                ccwConnector.StartVertex.GetStartingPolyEdges(startingEdges);
                if (startingEdges.Size != 4)
                {
                    return;
                }
                foreach (IwPolyEdge otherEdge in startingEdges)
                {
                    if (!otherEdge.IsManifold())
                    {
                        return;
                    }
                    double creaseAngle = 0.0;
                    if (otherEdge.IsSubDCrease(out creaseAngle))
                    {
                        if (creaseAngle > 99.9)
                        {
                            return;
                        }
                    }
                }
                edgesFound.Add(ccwConnector);
                ccwConnector = GetCCWConnector(ccwConnector);
            }
        }

        /// <summary>
        /// Gathers up to numberToTrace edges behind the given edge by GetCWConnector, inserting
        /// each at the front so the list runs in chain order and ends next to the edge. Unlike the
        /// counter-clockwise walk, it checks the current edge's start vertex, beginning with the
        /// given edge's own, before stepping, with the same valence-4, manifold and crease rules.
        /// </summary>
        internal void TraverseCWThroughValence4Vertices(IwPolyEdge edge, int numberToTrace, IwTArray<IwPolyEdge> edgesFound)
        {
            edgesFound.ReSet();
            IwPolyEdge cwConnector = edge;
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            while (edgesFound.Size < numberToTrace)
            {
                cwConnector.StartVertex.GetStartingPolyEdges(startingEdges);
                if (startingEdges.Size != 4)
                {
                    return;
                }
                foreach (IwPolyEdge otherEdge in startingEdges)
                {
                    if (!otherEdge.IsManifold())
                    {
                        return;
                    }
                    double creaseAngle = 0.0;
                    if (otherEdge.IsSubDCrease(out creaseAngle))
                    {
                        if (creaseAngle > 99.9)
                        {
                            return;
                        }
                    }
                }
                cwConnector = GetCWConnector(cwConnector);
                if (cwConnector == null)
                {
                    return;
                }
                edgesFound.InsertAt(0, cwConnector);
            }
        }

        /// <summary>
        /// Fits a curve through a chain of up to 8 edges behind, the edge itself, and up to 8
        /// ahead, parameterized one unit per edge, and returns the first derivative where the edge
        /// starts. Example: 3 edges behind and 2 ahead give 6 edges, 7 points and parameters 0 to
        /// 6; the edge starts at point 3, so the tangent is taken at 3.0.
        /// </summary>
        internal void CalculateCurveTangent(IwPolyEdge edge, out IwVector3d tangent)
        {
            IwTArray<IwPolyEdge> cwEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>();
            TraverseCCWThroughValence4Vertices(edge, 8, ccwEdges);
            TraverseCWThroughValence4Vertices(edge, 8, cwEdges);
            // The count of edges behind is the index of the edge's start point in the point list.
            int limit = cwEdges.Size;
            cwEdges.Add(edge);
            cwEdges.Append(ccwEdges);
            IwTArray<double> edgeLengths = new IwTArray<double>();
            // Starts the cumulative parameters at 0; one more entry per edge makes the list as
            // long as the point list.
            edgeLengths.Add(0);
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> d1s = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> d2s = new IwTArray<IwVector3d>();
            foreach (IwPolyEdge connector in cwEdges)
            {
                points.Add(connector.StartPoint);
                edgeLengths.Add(edgeLengths.LastElement + 1);
            }
            points.Add(cwEdges.LastElement.EndPoint);
            IwCurve orig = null;
            // The finer mesh uses its own curve builder; any other poly brep uses the regular one.
            if (edge.PolyBrep == FinerPolyBrep)
                orig = CreateVBCurveFiner(cwEdges, points, d1s, d2s, edgeLengths, BrepGeometryTolerance);
            else
                orig = CreateVBCurve(cwEdges, points, d1s, d2s, edgeLengths, BrepGeometryTolerance);
            double parameter = limit * 1.0;
            // The curve is only needed for this derivative and is disposed afterwards.
            orig.Evaluate1st(parameter, true, out var pnt, out tangent);
            orig.Dispose();
        }

        /// <summary>
        /// du comes from the chain through the edge and dv from the chain through the radial of its
        /// clockwise neighbour, the other direction at the same corner; duv is the mesh twist. Both
        /// tangents are divided by 3 and the twist by 9, each times scaleFactor once per derivative
        /// order. Example at level 3 with knotStepOff 0.25: scaleFactor 2, so du becomes du·2/3 and
        /// duv becomes duv·4/9.
        /// </summary>
        internal void CalculateSurroundingDerivatives(IwPolyEdge edge, double knotStepOff,
            out IwVector3d du, out IwVector3d dv, out IwVector3d duv)
        {
            CalculateCurveTangent(edge, out du);
            CalculateCurveTangent(edge.CWPolyEdge.Radial, out dv);
            duv = ComputeEdgeTwistFromMesh(edge);

            // Combinations not listed below keep a factor of 1.
            double scaleFactor = 1.0;
            if (this.FinerSubdivisionLevel == 2)
            {
                if (knotStepOff == 0.5)
                {
                    scaleFactor = 2.0;
                }
            }
            else if (this.FinerSubdivisionLevel == 3)
            {
                if (knotStepOff == 0.5)
                {
                    scaleFactor = 4.0;
                }
                if (knotStepOff == 0.25)
                {
                    scaleFactor = 2.0;
                }
            }

            du = du / 3 * scaleFactor;
            dv = dv / 3 * scaleFactor;
            duv = scaleFactor * scaleFactor * duv / 9;
        }

        /// <summary>
        /// Returns, in degrees, how far the surface near the corner has turned away from two
        /// reference curves. Points a third of knotStepOff from the corner in each direction are
        /// lifted one unit along the unit normal. The angle between surface-to-closest-curve-point
        /// and surface-to-lifted-point is measured for each, and the absolute values are summed. An
        /// angle stays 0 when either vector has squared length 1e-24 or less, or when the angle
        /// call reports a nonzero status.
        /// </summary>
        private double ComputeTotalNormalDistance(IwSurfaceIsoSegment isoSeg, IwBSplineCurve curve,
            IwBSplineCurve curveOther, double knotStepOff, double tolerance, out double curve1Angle1, out double curve2Angle1)
        {
            curve1Angle1 = curve2Angle1 = 0;
            IwVector2d uvPoint0 = isoSeg.GetStartUV();
            IwVector3d pnt0;
            isoSeg.NurbSurface.EvaluatePoint(uvPoint0, out pnt0);

            // Example: knotStepOff 0.25 samples at about 0.0833 from the start, in the segment
            // direction and in the other direction.
            IwVector2d uvPoint1 = isoSeg.GetUVPoint(knotStepOff / 3.0);
            IwVector2d uvPoint2 = isoSeg.GetUVPointOtherDirection(knotStepOff / 3.0);

            IwVector3d pntOnSurface1;
            isoSeg.NurbSurface.EvaluatePoint(uvPoint1, out pntOnSurface1);
            IwVector3d normal1;
            isoSeg.NurbSurface.EvaluateNormal(uvPoint1, true, true, out normal1);
            IwVector3d pntOnSurface2;
            isoSeg.NurbSurface.EvaluatePoint(uvPoint2, out pntOnSurface2);
            IwVector3d normal2;
            isoSeg.NurbSurface.EvaluateNormal(uvPoint2, true, true, out normal2);
            new IwSolutionArray(5);

            normal1.Unitize();
            normal2.Unitize();

            // The lift of one unit matches the height used to build the reference curves, so the
            // angle measures drift from the offsets taken before any control point moved.
            IwVector3d checkPoint1 = pntOnSurface1 + normal1;
            double a1 = curve.ClosestPoint(checkPoint1);
            IwVector3d pntOnCurve1;
            curve.EvaluatePoint(a1, out pntOnCurve1);
            IwVector3d checkPoint1_1 = checkPoint1;
            IwVector3d vector1_1 = pntOnCurve1 - checkPoint1_1;
            IwVector3d vector1_2 = pntOnCurve1 - pntOnSurface1;
            IwVector3d vector1_3 = checkPoint1_1 - pntOnSurface1;
            IwVector3d surface1ToPnt0 = pnt0 - pntOnSurface1;

            double angle1;
            if (vector1_2.LengthSquared() > 1.0e-24 && vector1_3.LengthSquared() > 1.0e-24 &&
                surface1ToPnt0.CCWAngleBetweenInDegrees(vector1_2, vector1_3, out angle1) == 0)
                {
                curve1Angle1 = surface1ToPnt0.CCWAngleBetweenInDegrees(vector1_2, vector1_3);
            }

            IwVector3d checkPoint2 = pntOnSurface2 + normal2;
            double a2 = curveOther.ClosestPoint(checkPoint2);
            IwVector3d pntOnCurve2;
            curveOther.EvaluatePoint(a2, out pntOnCurve2);
            IwVector3d checkPoint2_1 = checkPoint2;
            IwVector3d vector2_1 = pntOnCurve2 - checkPoint2_1;
            IwVector3d vector2_2 = pntOnCurve2 - pntOnSurface2;
            IwVector3d vector2_3 = checkPoint2_1 - pntOnSurface2;
            IwVector3d pnt0ToSurface2 = pntOnSurface2 - pnt0;
            double angle2;
            if (vector2_2.LengthSquared() > 1.0e-24 && vector2_3.LengthSquared() > 1.0e-24 &&
                pnt0ToSurface2.CCWAngleBetweenInDegrees(vector2_2, vector2_3, out angle2) == 0)
                {
                curve2Angle1 = angle2;
            }

            // Only magnitudes count, so opposite tilts on the two sides do not cancel.
            return Abs(curve1Angle1) + Abs(curve2Angle1);
        }

        /// <summary>
        /// This correction is intended to align the corner control point with the quad's corner vertex.  It
        /// adjusts in the normal direction relative to the iso segments produced by the quad's boundary edges
        /// to see if that reduces the normal distance between the mesh quad patch and the nurbs surface.  This
        /// will help keep the target edges tangent.  Only applies to quad 4x4 that 
        /// have a tweaked 4x4 or greater transition on one edge and a control point mesh patch on the other.
        /// </summary>
        /// <param name="edge">Specific polyedge, which is a quad side</param>
        /// <param name="knotStepOff">Delta parameter to travel along iso segment</param>
        /// <param name="surface">The NURBS surface in question</param>
        internal void AdjustInteriorCornerVertex(IwPolyEdge edge, double knotStepOff, IwBSplineSurface surface)
        {
            // The corner-point correction is only applied to bicubic surfaces.
            if (surface.GetDegree(IwSrfParamType.UDirection) != 3)
            {
                return;
            }
            if (surface.GetDegree(IwSrfParamType.VDirection) != 3)
            {
                return;
            }


            bool degenerated = true;
            IwSurfaceIsoSegment isoSegment = null;
            
            // Only quad-patch composite faces get an iso segment; for others degenerated stays
            // true and the method returns.
            if (edge.GetMTNCompositeEdge().GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
            {
                isoSegment = new IwSurfaceIsoSegment(surface, edge.StartPoint, edge.EndPoint, BrepGeometryTolerance, out degenerated);
            }


            if (degenerated)
            {
                return;
            }
            // Shortens the segment to knotStepOff from its start in its own direction; a start of
            // 1 and an end of 0 with a step of 0.25 gives an end of 0.75.
            if (isoSegment.StartParameter < isoSegment.EndParameter)
                isoSegment.EndParameter = isoSegment.StartParameter + knotStepOff;
            else
                isoSegment.EndParameter = isoSegment.StartParameter - knotStepOff;

            IwTArray<IwVector3d> pntsAtAndAboveIsoSeg1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pntsAtAndAboveIsoSeg2 = new IwTArray<IwVector3d>();
            IwExtent2d extent = isoSegment.NurbSurface.NaturalUVDomain;
            // Samples at offsets 0, knotStepOff, up to 9·knotStepOff from the start in both
            // directions, keeps only points inside the natural uv domain, and lifts each one unit
            // along its normal.
            for (int index = 0; index < 10; ++index)
            {
                IwVector2d uvPoint2 = isoSegment.GetUVPoint(index * knotStepOff);
                if (extent.ContainsPoint2d(uvPoint2))
                {
                    IwVector3d normal;
                    IwVector3d point1;
                    isoSegment.NurbSurface.EvaluatePoint(uvPoint2, out point1);
                    isoSegment.NurbSurface.EvaluateNormal(uvPoint2, true, true, out normal);
                    normal.Unitize();
                    pntsAtAndAboveIsoSeg1.Add(point1 + normal);
                }
                IwVector2d uvPointOtherDirection2 = isoSegment.GetUVPointOtherDirection(index * knotStepOff);
                if (extent.ContainsPoint2d(uvPointOtherDirection2))
                {
                    IwVector3d normal;
                    IwVector3d point2;
                    isoSegment.NurbSurface.EvaluatePoint(uvPointOtherDirection2, out point2);
                    isoSegment.NurbSurface.EvaluateNormal(uvPointOtherDirection2, true, true, out normal);
                    normal.Unitize();
                    pntsAtAndAboveIsoSeg2.Add(point2 + normal);
                }
            }

            // Stops when either list holds exactly one point.
            if (pntsAtAndAboveIsoSeg1.Size == 1 || pntsAtAndAboveIsoSeg2.Size == 1)
            {
                return;
            }

            // These cubic, uniformly parameterized curves are fixed references captured from the
            // unmodified surface.
            IwBSplineCurve.InterpolatePoints(pntsAtAndAboveIsoSeg1, null, 3, null, null, false, IwCurveParameterizationType.Uniform, out IwBSplineCurve bSplineCurve1);
            IwBSplineCurve.InterpolatePoints(pntsAtAndAboveIsoSeg2, null, 3, null, null, false, IwCurveParameterizationType.Uniform, out IwBSplineCurve bSplineCurve2);
            IwVector2d startUV = isoSegment.GetStartUV();
            IwVector3d onSurfacePoint;
            isoSegment.NurbSurface.EvaluatePoint(startUV, out onSurfacePoint);
            IwVector3d onSurfaceNormal;
            isoSegment.NurbSurface.EvaluateNormal(startUV, true, true, out onSurfaceNormal);
            onSurfaceNormal.Unitize();
            // surfaceSize, the distance from the corner control point to the interior one beside
            // it, bounds the final move.
            IwVector3d currentCornerPoint = isoSegment.GetCtrlPnt(1, 1);
            IwVector3d cornerPnt = isoSegment.GetCtrlPnt(0, 0);
            double surfaceSize = currentCornerPoint.DistanceBetween(cornerPnt);
            // Fraction of a full step taken on each pass, damping the slope-based update.
            double alphaDeg = 0.2;
            // Each pass measures the angle sum, takes a finite-difference slope from a 1e-6 nudge
            // along the fixed corner normal, restores the point, and moves it by the damped step.
            for (int index = 0; index < 10; ++index)
            {
                double angle1;
                double angle2;
                double tnd1 = ComputeTotalNormalDistance(isoSegment, bSplineCurve1, bSplineCurve2, knotStepOff, edge.Tolerance, out angle1, out angle2);
                IwVector3d controlPoint = isoSegment.GetCtrlPnt(1, 1);
                isoSegment.MoveCtrlPnt(1, 1, onSurfaceNormal * 1.0e-6);
                ComputeTotalNormalDistance(isoSegment, bSplineCurve1, bSplineCurve2, knotStepOff, edge.Tolerance, out double curveAngle11, out double curveAngle21);
                isoSegment.SetCtrlPnt(1, 1, controlPoint);
                // This is the change in angle per unit of normal movement. For example, if angle1
                // falls from 2.0 to 1.9999 after the 1e-6 nudge, angle1Slope is 100, and angle1Step becomes 0.2
                // * 2.0 / 100 = 0.004.
                double angle1Slope = (angle1 - curveAngle11) / 1E-06;
                double angle2Slope = (angle2 - curveAngle21) / 1E-06;
                double angle1Step = 0.0;
                double angle2Step = 0.0;
                if (Abs(angle1Slope) > 1.0E-12)
                {
                    angle1Step = alphaDeg * angle1 / angle1Slope;
                }
                if (Abs(angle2Slope) > 1.0E-12)
                {
                    angle2Step = alphaDeg * angle2 / angle2Slope;
                }
                isoSegment.MoveCtrlPnt(1, 1, onSurfaceNormal * (angle1Step + angle2Step));
                double tndAfterStep = ComputeTotalNormalDistance(isoSegment, bSplineCurve1, bSplineCurve2, knotStepOff, edge.Tolerance, out double curveAngle12, out double curveAngle22);
                // If the step made the sum worse, the opposite step, a zeroAngleDeg multiple, and
                // a -0.1 multiple are tried in turn from the saved point; if none beats tnd1, the
                // point is restored and the first step applied again.
                if (tndAfterStep > tnd1)
                {
                    isoSegment.SetCtrlPnt(1, 1, controlPoint);
                    isoSegment.MoveCtrlPnt(1, 1, -onSurfaceNormal * (angle1Step + angle2Step));
                    if (ComputeTotalNormalDistance(isoSegment, bSplineCurve1, bSplineCurve2, knotStepOff, edge.Tolerance, out curveAngle12, out curveAngle22) > tnd1)
                    {
                        isoSegment.SetCtrlPnt(1, 1, controlPoint);
                        isoSegment.MoveCtrlPnt(1, 1, zeroAngleDeg * onSurfaceNormal * (angle1Step + angle2Step));
                        if (ComputeTotalNormalDistance(isoSegment, bSplineCurve1, bSplineCurve2, knotStepOff, edge.Tolerance, out curveAngle12, out curveAngle22) > tnd1)
                        {
                            isoSegment.SetCtrlPnt(1, 1, controlPoint);
                            isoSegment.MoveCtrlPnt(1, 1, -0.1 * onSurfaceNormal * (angle1Step + angle2Step));
                            if (ComputeTotalNormalDistance(isoSegment, bSplineCurve1, bSplineCurve2, knotStepOff, edge.Tolerance, out curveAngle12, out curveAngle22) > tnd1)
                            {
                                isoSegment.SetCtrlPnt(1, 1, controlPoint);
                                if (index > 20)
                                {
                                    break;
                                }
                                isoSegment.MoveCtrlPnt(1, 1, onSurfaceNormal * (angle1Step + angle2Step));
                            }
                        }
                    }
                }
                if (tndAfterStep > tnd1 && index > 20)
                {
                    break;
                }
            }
            IwVector3d ctrlPnt = isoSegment.GetCtrlPnt(1, 1);
            // A control point that ended more than ten times surfaceSize from the corner is put
            // back; with surfaceSize 2 the limit is 20.
            if (ctrlPnt.DistanceBetween(cornerPnt) > 10.0 * surfaceSize)
            {
                isoSegment.SetCtrlPnt(1, 1, currentCornerPoint);
            }
        }
    }
}
