/*
 * Fits vertices of a quad polygon tessellation to the class's Mesh and tidies the quads next to
 * lamina edges and vertices. Candidate positions come from ray casts, closest-point queries or
 * up/down ray casts. GetNormalPointing fires a fan of rays around an edge and keeps the nearest
 * weighted hit. EntityCheckEdgeLengths combines the Minimum3DEdgeLength and Maximum3DEdgeLength
 * limits with a mesh chord-height test to judge edges, and TestMoveToMesh uses it to reject moves
 * that would spoil acceptable edges. Vertex points are shared mutable state that several methods
 * set temporarily and restore, and moves are followed by MaintenaceAllPolyEdges on the affected
 * faces.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Mesh;
namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Quad Tessellation class that knows about a mesh
    /// </summary>
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {

        #region Tracing Helpers

        /// <summary>
        /// 
        /// </summary>
        /// <param name="edge"></param>
        public void DrawMeshAroundEdge(IwPolyEdge edge)
        {
            // All drawing happens between Erase and Show: the nearby mesh in gray first, then the
            // edge over it.
            Gfx.Erase();

            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();
            boundingBox.AddPoint3d(edge.StartPoint);
            boundingBox.AddPoint3d(edge.EndPoint);
            // The edge box is built from only two endpoints, so it gets a relative expansion of
            // 2.0, ten times the 0.2 the face helper uses.
            boundingBox.ExpandRelative(2.0);
            Gfx.Gray();

            // Only mesh inside the expanded box is drawn, which keeps the trace to the edge's
            // neighbourhood.
            Mesh.DrawInside(boundingBox.Min, boundingBox.Max);

            edge.Draw();

            Gfx.Show();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="face"></param>
        public void DrawMeshAroundFace(IwPolyFace face)
        {
            Gfx.Erase();

            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();
            // The face writes its own extent into the freshly initialized box before it is
            // expanded.
            face.CalculateBoundingBox(ref boundingBox);
            boundingBox.ExpandRelative(.2);
            Gfx.Gray();

            Mesh.DrawInside(boundingBox.Min, boundingBox.Max);

            face.Draw();

            Gfx.Show();
        }

        #endregion

        #region Quad Smoothing

        private void VarOnMesh()
        {
        }

        #endregion

        #region Quad Tessellation

        /// <summary>
        /// Smooths lamina edges.
        /// </summary>
        /// <param name="completedFaceSet"></param>
        private void SmoothParallelLamina(IwTArray<IwPolyFace> completedFaceSet)
        {
            // change works as a "nothing moved" flag: each pass sets it true and any applied move
            // clears it, so the loop repeats only while vertices keep moving. count caps it at
            // four passes, because the break fires when count reaches 5, before a fifth pass does
            // any work.
            bool change = false;
            int count = 0;
            while (!change)
            {
                change = true;
                count++;
                if (count == 5)
                    break;

                // Edges are fetched anew each pass because the previous pass moved vertices and
                // ran edge maintenance.
                IwTArray<IwPolyEdge> allEdges = PolyBrep.GetPolyEdges();
                // createdVerts and createdVerstatPos are parallel arrays: index i holds a vertex
                // and its new position. Positions are only recorded during the scan and applied
                // afterwards, so every edge in one pass is judged against the same geometry.
                IwTArray<IwPolyVertex> createdVerts = new IwTArray<IwPolyVertex>();
                IwTArray<IwVector3d> createdVerstatPos = new IwTArray<IwVector3d>();
                foreach (IwPolyEdge anEdge in allEdges)
                {
                    // skip lamina edges
                    if (anEdge.IsLamina())
                        continue;

                    // skip when the opposite edge is lamina
                    if (anEdge.CCWPolyEdge.CCWPolyEdge.IsLamina())
                        continue;

                    // skip when the opposite edge of the radial is lamina
                    if (anEdge.Radial.CCWPolyEdge.CCWPolyEdge.IsLamina())
                        continue;

                    // find lamina corners
                    if (anEdge.StartVertex.IsLaminaVertex() || anEdge.EndVertex.IsLaminaVertex())
                    {
                        // Corner edges that already pass the length and chord checks are left
                        // alone; only failing ones are adjusted.
                        if (EntityCheckEdgeLengths(anEdge))
                            continue;

                        // consider start vertex
                        if (!anEdge.StartVertex.IsLaminaVertex())
                        {
                            // A vertex is queued at most once per pass, and the first qualifying
                            // edge that reaches it decides its position.
                            if (!createdVerts.Contains(anEdge.StartVertex))
                            {
                                // The pointing direction comes from the edge after anEdge in CCW
                                // order; a failure reported through hackException raises a
                                // computation error.
                                IwVector3d paddling = GetNormalPointing(anEdge.CCWPolyEdge, out bool hackException);
                                if (hackException)
                                {
                                    IwAssert.Message(IwExtErrorMessages.SolutionNotFound);
                                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                                }
                                // The start vertex's new point is computed from the end point,
                                // heading toward the start, with half the edge length and 45.0
                                // degrees. Example: for edge length 8, compLength is 4, and a
                                // result within 1 of the end point is replaced by the edge point
                                // at parameter 0.75.
                                IwVector3d compVector = anEdge.StartPoint - anEdge.EndPoint;
                                compVector.Unitize();
                                var compTolerance = anEdge.Tolerance;
                                var compLength = anEdge.Length() / 2.0;
                                IwVector3d toMesh = IwQuadTessellator.MoveToMeshAngle(anEdge.EndPoint, compTolerance, compVector, paddling, compLength, 45.0, false);
                                // fall back to a point on the edge when the move is too small
                                if (toMesh.DistanceBetween(anEdge.EndPoint) < compLength / 4.0)
                                    toMesh = anEdge.Evaluate(0.75);

                                createdVerts.Add(anEdge.StartVertex);
                                createdVerstatPos.Add(toMesh);

                                // Once the start vertex is queued, this edge's end vertex is not
                                // considered in the same pass.
                                continue;
                            }
                        }


                        // Reached when the start vertex is lamina or already queued.
                        if (!anEdge.EndVertex.IsLaminaVertex())
                        {
                            if (!createdVerts.Contains(anEdge.EndVertex))
                            {
                                // Mirrors the start-vertex branch with roles swapped: pointing
                                // comes from anEdge itself, the move runs from the start point
                                // toward the end, and the fallback is parameter 0.5 instead of
                                // 0.75.
                                IwVector3d paddling = GetNormalPointing(anEdge, out bool hackException);
                                if (hackException)
                                {
                                    IwAssert.Message(IwExtErrorMessages.SolutionNotFound);
                                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                                }
                                IwVector3d compVector = anEdge.EndPoint - anEdge.StartPoint;
                                compVector.Unitize();
                                var compTolerance = anEdge.Tolerance;
                                var compLength = anEdge.Length() / 2.0;
                                IwVector3d toMesh = IwQuadTessellator.MoveToMeshAngle(anEdge.StartPoint, compTolerance, compVector, paddling, compLength, 45.0, false);
                                if (toMesh.DistanceBetween(anEdge.StartPoint) < compLength / 4.0)
                                    toMesh = anEdge.Evaluate(0.5);

                                createdVerts.Add(anEdge.EndVertex);
                                createdVerstatPos.Add(toMesh);
                            }
                        }
                    }
                }

                // move them now all at once
                for (int i = 0; i < createdVerts.Size; ++i)
                {
                    // Any applied move marks the pass as changed, which keeps the while loop
                    // going.
                    change = false;
                    createdVerts[i].Point = createdVerstatPos[i];
                }
                // Maintenance for all moved vertices runs once per pass, after every point has
                // been set.
                MaintenaceAllPolyEdges(createdVerts, completedFaceSet);
            }

            #region hack stuff

            // After smoothing, each face edge is checked against its CW neighbour. The radial of
            // anEdge and the radial of that neighbour must both exist, and the first radial's CCW
            // neighbour must be the second radial.
            foreach (IwPolyFace polyFace in completedFaceSet)
            {
                foreach (IwPolyEdge anEdge in polyFace.GetPolyEdges())
                {
                    IwPolyEdge polyFaceCCWEdge = anEdge.Radial;
                    IwPolyEdge polyFaceCWEdge = anEdge.CWPolyEdge.Radial;
                    if (polyFaceCCWEdge != null)
                        if (polyFaceCWEdge != null)
                            if (polyFaceCCWEdge.CCWPolyEdge == polyFaceCWEdge)
                            {
                                IwVector3d polyFaceCCVector = polyFaceCWEdge.CCWVector;
                                // The corner is measured between polyFaceCWEdge's CCW vector and
                                // polyFaceCCWEdge's CW vector; anything below 60.0 degrees is
                                // straightened.
                                double cornerAngle = polyFaceCCVector.AngleBetweenInDegrees(polyFaceCCWEdge.CWVector);
                                if (cornerAngle < 60.0)
                                {
                                    IwAssert.Message("Radial Fix - Cleaning up parallel lamina edges");
                                    // need to maintain this edge
                                    IwTArray<IwPolyVertex> jackIn = new IwTArray<IwPolyVertex>();
                                    jackIn.Add(polyFaceCWEdge.StartVertex);

                                    // find the point where the first edge intersects the second edge
                                    var fireMe = polyFaceCCWEdge.StartPoint;
                                    var shootMe = polyFaceCCWEdge.EndPoint - polyFaceCCWEdge.StartPoint;
                                    // targetMe is the closest point to polyFaceCWEdge's end point
                                    // on the infinite line through polyFaceCCWEdge, built from its
                                    // start point and direction.
                                    var targetMe = IwGeometryUtilities.LineClosestPoint(fireMe, shootMe, polyFaceCWEdge.EndPoint);

                                    // so move the vert and maintain
                                    polyFaceCWEdge.StartVertex.Point = targetMe;
                                    // Maintenance is applied right away for the single moved
                                    // vertex, so later edges in this scan see the new position.
                                    MaintenaceAllPolyEdges(jackIn, completedFaceSet);
                                }

                            }
                }
            }
            #endregion

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="someFaces"></param>
        /// <param name="vertex"></param>
        /// <param name="direction"></param>
        private void MoveToMesh(IwTArray<IwPolyFace> someFaces, IwPolyVertex vertex, IwVector3d direction)
        {
            // The vertex moves only when the trial reports that no acceptable edge becomes
            // unacceptable; otherwise it keeps its point.
            if (TestMoveToMesh(someFaces, vertex, direction, out IwVector3d toMesh))
                vertex.Point = toMesh;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="someFaces"></param>
        /// <param name="vertex"></param>
        /// <param name="direction"></param>
        /// <param name="toMesh"></param>
        /// <returns></returns>
        private bool TestMoveToMesh(IwTArray<IwPolyFace> someFaces, IwPolyVertex vertex, IwVector3d direction, out IwVector3d toMesh)
        {
            toMesh = direction;
            // direction is used as a target position, not an offset. The vertex is placed there,
            // MaintenaceAllPolyEdges may adjust it, and the point it ends with becomes toMesh
            // before the saved point is put back.
            var resetAfter = vertex.Point;
            IwTArray<IwPolyVertex> utile = new IwTArray<IwPolyVertex>();
            utile.Add(vertex);
            vertex.Point = direction;
            MaintenaceAllPolyEdges(utile, someFaces);
            toMesh = vertex.Point;
            vertex.Point = resetAfter;

            // lets get some new edges 
            IwTArray<IwPolyEdge> newTestEdges = new IwTArray<IwPolyEdge>();
            // Edges starting at the vertex are gathered after the restore, so the first length
            // check measures them from the original point.
            vertex.GetStartingPolyEdges(newTestEdges);
            // alright its worth looking at all these
            foreach (IwPolyEdge testEdge in newTestEdges)
            {
                // an edge that is acceptable must stay acceptable after the move
                if (EntityCheckEdgeLengths(testEdge))
                {
                    // Only edges that pass at the original point are re-checked at toMesh. An edge
                    // that already fails is ignored, so a move can leave a failing edge failing.
                    vertex.Point = toMesh;
                    if (!EntityCheckEdgeLengths(testEdge))
                    {
                        // Every exit restores the original point; the method never leaves the
                        // vertex moved, and MoveToMesh does the actual assignment.
                        vertex.Point = resetAfter;
                        return false;
                    }
                    vertex.Point = resetAfter;
                }
            }
            vertex.Point = resetAfter;
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="point"></param>
        /// <param name="checkDistance"></param>
        /// <returns></returns>
        private bool OkayToMove(IwVector3d point, IwVector3d checkDistance)
        {
            double distanceV = point.DistanceBetween(checkDistance);
            // Segments shorter than a fifth of Maximum3DEdgeLength pass without a mesh query.
            if (distanceV < Maximum3DEdgeLength / 5.0)
                return true;

            // The chord tolerance scales with the segment but never drops below a tenth of
            // MaxBoundaryEdgeLength. Example: with MaxBoundaryEdgeLength 5, distance 15 gives
            // max(2, 0.5) = 2, and distance 3 gives max(0.4, 0.5) = 0.5.
            var chordSpacing = Math.Max(distanceV / 7.5, MaxBoundaryEdgeLength / 10.0);

            return Mesh.DoesSegmentSatisfyChordHeight(point, checkDistance, chordSpacing);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        private bool OkayToMove(IwPolyEdge edge) => OkayToMove(edge.StartPoint, edge.EndPoint);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        private bool OkayTooSmallToMove(IwPolyEdge edge) => OkayTooSmallToMove(edge.StartPoint, edge.EndPoint);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="point"></param>
        /// <param name="checkDistance"></param>
        /// <returns></returns>
        private bool OkayTooSmallToMove(IwVector3d point, IwVector3d checkDistance)
        {
            double distanceV = point.DistanceBetween(checkDistance);
            // Strictly shorter than Minimum3DEdgeLength; an edge of exactly that length returns
            // false.
            if (distanceV < Minimum3DEdgeLength)
                return true;

            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        private bool EntityCheckEdgeLengths(IwPolyEdge edge)
        {
            // Order matters: too long fails first, too short passes without a chord test, and only
            // lengths between the limits reach OkayToMove. Example with limits 1 and 10: length 12
            // fails, 0.5 passes, and 6 depends on the mesh chord check.
            double edgeLength = edge.Length();
            if (edgeLength > Maximum3DEdgeLength)
                return false;
            if (edgeLength < Minimum3DEdgeLength)
                return true;

            if (!OkayToMove(edge))
                return false;

            return true;
        }

        private IwVector3d GetNormalPointing(IwPolyEdge edge, bool negativeNormal, out double otherAngle)
        {
            // Zero vectors mean no quad normal was found, and the LengthSquared test later then
            // disables the face-based ray weighting.
            IwVector3d faceEdgenormal = IwVector3d.Zero;
            IwVector3d leftNormal = IwVector3d.Zero;
            // The edge's own face is used if it is a quad, otherwise the radial face if that is a
            // quad. leftNormal combines that face's normal with the corresponding edge's CCW
            // vector.
            if (edge.PolyFace.GetNumberOfPolyEdges() == 4)
            {
                faceEdgenormal = edge.PolyFace.GetNormal();
                leftNormal = faceEdgenormal * edge.CCWVector;
            }
            else
            {
                if (edge.Radial != null)
                {
                    if (edge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        faceEdgenormal = edge.Radial.PolyFace.GetNormal();
                        leftNormal = faceEdgenormal * edge.Radial.CCWVector;
                    }
                }
            }
            IwVector3d edgePoint = edge.Evaluate(.5);
            IwVector3d alongEdge = edge.CCWVector;
            alongEdge.Unitize();
            // Rays are swept around alongEdge, starting from segmentNormal, one of the unit
            // vectors orthogonal to it.
            alongEdge.MakeUnitOrthoVectors(null, out IwVector3d c, out IwVector3d segmentNormal, out IwVector3d outIt);
            IwVector3d refVector = segmentNormal;
            // Starting near the largest double means any hit is nearer. If no ray hits, the zero
            // vector is returned and otherAngle keeps this value.
            double pointingDistance = 1.7976931348623158e+307;
            IwVector3d pointingVect = IwVector3d.Zero;

            // i runs from 1 to 35, giving 35 rays spaced 10 degrees apart, from 10 to 350; no ray
            // is fired at 0 degrees along refVector itself.
            int rayCount = 36;
            // divotTest points from the midpoint of the edge two CCW steps away to this edge's
            // midpoint.
            IwVector3d divotTest = edgePoint - edge.CCWPolyEdge.CCWPolyEdge.Evaluate(.5);
            for (int i = 1; i < rayCount; i++)
            {
                // rayTolerance multiplies the hit distance, so a penalized ray at 3.0 wins only if
                // its hit is much closer than those of unpenalized rays.
                double rayTolerance = 1.0;
                double angleToTry = (360.0 * i) / rayCount;
                IwAxis2Placement axisRotate = new IwAxis2Placement(false);
                axisRotate.RotateAboutAxisDegrees(angleToTry, alongEdge);
                IwVector3d tryVector = axisRotate.TransformVector(refVector);
                tryVector.Unitize();

                if (negativeNormal)
                {
                    var eyeShotAngle = divotTest.AngleBetweenInDegrees(tryVector);
                    // With negativeNormal set, rays that are not within 15 degrees of
                    // perpendicular to divotTest are penalized.
                    if ((eyeShotAngle < 75.0) || (eyeShotAngle > 105.0))
                        rayTolerance = 3.0;
                } // updated for related to face
                else if (faceEdgenormal.LengthSquared() > 1e-24)
                {
                    // Rays within 80 degrees of leftNormal are penalized. So are rays whose line
                    // is more than 33 degrees off the face normal; flipping the ray when it
                    // opposes the normal makes both directions along the normal count as aligned.
                    double missedCrasher = 0.0;
                    if (tryVector.AngleBetweenInDegrees(leftNormal) < 80.0)
                        rayTolerance = 3.0;

                    if (tryVector.Dot(faceEdgenormal) < 0.0)
                    {
                        IwVector3d rayVectorTwo = -tryVector;
                        missedCrasher = faceEdgenormal.AngleBetweenInDegrees(rayVectorTwo);
                    }
                    else
                        missedCrasher = faceEdgenormal.AngleBetweenInDegrees(tryVector);

                    if (missedCrasher > 33.0)
                        rayTolerance = 3.0;
                }
                // The ray has unlimited range and a tolerance of 1e-12; only rays that find a hit
                // are compared.
                Mesh.RayFireOnMesh(edgePoint, tryVector, 1.7976931348623158e+307, 1e-12, out bool found,
                    out IwVector3d pointOnMesh, out IwVector3d normalOnMesh, out int foundIndex);
                if (found)
                {
                    // Example: a hit 2 away with rayTolerance 3.0 scores 6, which loses to an
                    // unpenalized hit 5 away.
                    double pointDist = rayTolerance * pointOnMesh.DistanceBetween(edgePoint);
                    if (pointDist < pointingDistance)
                    {
                        pointingDistance = pointDist;
                        pointingVect = tryVector;
                    }
                }
            }
            // otherAngle receives the best weighted distance, not an angle.
            otherAngle = pointingDistance;
            return pointingVect;
        }

        public void ComputeQuadMinMaxAngles(IwPolyFace quadFace, out double minAngle, out double maxAngle)
        {
            IwExtent1d minMax = new IwExtent1d();
            minMax.Init();
            IwTArray<IwPolyEdge> allEdges = quadFace.GetPolyEdges();
            // Appending the first edge after the last adds the wrap-around corner: a quad's four
            // edges give five entries and four corners.
            allEdges.Add(allEdges.FirstElement); // so it computes all and loops
            double compCorner;
            for (int i = 1; i < allEdges.Size; i++)
            {
                IwPolyEdge exitEdge = allEdges[i - 1];
                IwPolyEdge enterEdge = allEdges[i];
                // minMax keeps the smallest and largest of these corner angles, which become the
                // outputs.
                compCorner = exitEdge.CWVector.AngleBetweenInDegrees(enterEdge.CCWVector);
                minMax.AddValue(compCorner);
            }
            minAngle = minMax.Min;
            maxAngle = minMax.Max;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="point"></param>
        /// <param name="pointOnMesh"></param>
        /// <param name="normalOnMesh"></param>
        /// <returns></returns>
        public bool CanDropPointOnMeshUsingClosestPoint(IwVector3d point, out IwVector3d pointOnMesh, out IwVector3d normalOnMesh)
        {
            // The search radius is twice MaxBoundaryEdgeLength. Without a mesh point within it,
            // false is returned and the out values are whatever the mesh query set.
            if (Mesh.CanGetClosestPointOnMeshWithRadius(point, MaxBoundaryEdgeLength * 2.0,
                1e-12, out pointOnMesh, out normalOnMesh))
                return true;

            return false;
        }

        /// <summary>
        /// dropping an edge to a mesh uses closest point checks, dropping may occur
        /// either at the start or endpoint
        /// </summary>
        /// <param name="edge"></param>
        public void DropEdgeToMeshUsingClosestPoint(IwPolyEdge edge)
        {
            // Each endpoint is dropped on its own, so one end may move while the other stays put.
            if (Mesh.CanGetClosestPointOnMeshWithRadius(edge.StartPoint, MaxBoundaryEdgeLength * 2.0,
                1e-12, out IwVector3d pointOnMesh, out IwVector3d normalOnMesh))
                edge.StartVertex.Point = pointOnMesh;

            if (Mesh.CanGetClosestPointOnMeshWithRadius(edge.EndPoint, MaxBoundaryEdgeLength * 2.0,
                1e-12, out pointOnMesh, out normalOnMesh))
                edge.EndVertex.Point = pointOnMesh;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="normal"></param>
        public void DropEdgeToMeshAlongNormal(IwPolyEdge edge, IwVector3d normal)
        {
            // Length is read before any vertex moves, and the ray range is 30 times it: 15 for an
            // edge of length 0.5.
            var edgeLength = edge.Length();
            var compTolerance = edge.Tolerance;
            Mesh.RayFireUpDownOnMesh(edge.StartPoint, normal, compTolerance, edgeLength * 30, out bool foundFirst, out IwVector3d firstHit);

            Mesh.RayFireUpDownOnMesh(edge.EndPoint, normal, compTolerance, edgeLength * 30, out bool foundLast, out IwVector3d lastHit);

            // if they're still good - realign the vertices by the hit objects, else drop along the pointing
            if (foundFirst && foundLast)
            {
                // A single hit never moves one end alone; without two hits, the edge falls back to
                // DropIntoRoute.
                edge.StartVertex.Point = firstHit;
                edge.EndVertex.Point = lastHit;
            }
            else
                DropIntoRoute(edge);
        }

        #endregion

        #region Quad Card Reflips

        /// <summary>
        /// drops both vertices of the edge to the mesh along the pointing direction
        /// </summary>
        /// <param name="anEdge"></param>
        private void DropIntoRoute(IwPolyEdge anEdge)
        {
            // negativeNormal true selects the divotTest weighting in GetNormalPointing, and the
            // weighted distance returned in otherAngle is not used. Both end vertices are passed
            // together with that single direction.
            var toMesh = this.GetNormalPointing(anEdge, true, out double otherAngle);
            IwTArray<IwPolyVertex> dropVerts = new IwTArray<IwPolyVertex>();
            dropVerts.Add(anEdge.StartVertex);
            dropVerts.Add(anEdge.EndVertex);
            DropLaminaVertsToMesh(dropVerts, toMesh);
        }

        #endregion

    }
}
