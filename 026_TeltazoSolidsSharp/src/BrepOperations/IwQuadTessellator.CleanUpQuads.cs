/*
 * Cleans up and builds quad meshes held in PolyBrep. CleanUpQuads runs a fixed sequence of passes:
 * remove valence-2 vertices, squeeze short edges that touch triangles, drop degenerate faces,
 * optionally merge triangles into neighbours, collapse degenerate quads, re-tessellate faces
 * around valence-3 pairs, then smooth and finish. Most passes rebuild vertex ages with UpdateAges
 * after each change and restart their scan, because the element lists they iterate go stale. The
 * paving methods flatten faces into a surface's UV domain and record the original 3D points. They
 * pave in UV, then restore or evaluate 3D points, so the order of calls in Pave3DFacesWithQuads
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using IwEdge = Teltazo.SolidsSharp.Brep.IwEdge;
using IwFace = Teltazo.SolidsSharp.Brep.IwFace;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// For each quad, finds its longest edge by 3D length and calls FixLongEdge when the face
        /// across that edge is a center face and the edge is more than four times the shortest. For
        /// example, lengths 1, 1, 5, 1 trigger a fix, but 1, 1, 4, 1 do not. Sets
        /// cleanUpBigProblems when at least one fix ran.
        /// </summary>
        private void FindLongEdgesNearCenterFaces(out bool cleanUpBigProblems)
        {
            cleanUpBigProblems = false;

            var polyEdges = new IwTArray<IwPolyEdge>();
            var iwPolyFaces = new IwTArray<IwPolyFace>();
            // Faces are visited from a separate array filled from quadFaces, so FixLongEdge does
            // not iterate the collection it may change. The array is walked in reverse order.
            var appendedCount = iwPolyFaces.Append(this.quadFaces);
            iwPolyFaces.ReverseArray();
            var edgeLengths = new IwTArray<double>();
            foreach (var polyFace in iwPolyFaces)
            {
                IwPolyEdge edgeWithMaxLen = null;
                double maxLen = 0.0;
                // Very large start value, so the first measured length always becomes the minimum.
                double minLen = 1.7976931348623158e+307;

                polyFace.GetPolyEdges(polyEdges);
                if (polyEdges.Size == 0)
                    continue;

                foreach (var polyEdge in polyEdges)
                {
                    var newLen = Get3DLengthOf2DPolyEdge(polyEdge);
                    // An edge with no radial neighbour sets minLen to maxLen. That makes the 4x
                    // test below false for this face, so faces with such an edge are never fixed.
                    if (polyEdge.Radial == null)
                    {
                        minLen = maxLen;
                        break;
                    }
                    edgeLengths.Add(newLen);

                    // Strict comparison keeps the first edge that reaches the maximum length.
                    if (newLen > maxLen)
                    {
                        maxLen = newLen;
                        edgeWithMaxLen = polyEdge;
                    }

                    if (newLen < minLen)
                    {
                        minLen = newLen;
                    }
                }

                if (edgeWithMaxLen == null)
                    continue;

                var radialEdge = edgeWithMaxLen.Radial;

                if (IsFaceCenter(radialEdge.PolyFace) && maxLen > 4.0 * minLen)
                {
                    cleanUpBigProblems = true;
                    FixLongEdge(edgeWithMaxLen);
                }
            }
        }

        /// <summary>
        /// Removes a valence-2 vertex. It takes one of its quads from quadAgeMap, moves the vertex
        /// onto the diagonally opposite corner, and collapses the two edges. Expects at least two
        /// starting edges. Returns false when neither of the first two starting edges belongs to a
        /// tracked quad, or when the opposite corner is the vertex itself.
        /// </summary>
        private bool RemoveVertexWithValence2(IwPolyVertex polyVertex)
        {
            var startingPolyEdges = new IwTArray<IwPolyEdge>();
            var removedFaces = new IwTArray<IwPolyFace>();
            var removedEdges = new IwTArray<IwPolyEdge>();

            polyVertex.GetStartingPolyEdges(startingPolyEdges);
            var polyEdge1 = startingPolyEdges[0];
            var quadFace = polyEdge1.PolyFace;

            if (!quadAgeMap.ContainsKey(quadFace))
            {
                polyEdge1 = startingPolyEdges[1];
                quadFace = polyEdge1.PolyFace;

                if (!quadAgeMap.ContainsKey(quadFace))
                {
                    return false;
                }
            }

            // Two CCW steps from an edge of a quad reach the opposite edge, whose start is the
            // corner diagonal to polyVertex.
            var polyEdge2 = polyEdge1.CCWPolyEdge.CCWPolyEdge;
            var polyVertex2 = polyEdge2.StartVertex;
            if (ReferenceEquals(polyEdge2.StartVertex, polyEdge1.StartVertex))
            {
                return false;
            }

            // The vertex is moved before the collapse so that the merged corner lands on the
            // opposite corner's position.
            polyVertex.Point = polyEdge2.StartPoint;

            CollapseEdges(polyEdge2, polyEdge1, removedFaces, removedEdges);
            polyVertex2.GetStartingPolyEdges(startingPolyEdges);
            // The surviving vertex's age is refreshed from its new count of starting edges.
            UpdateVertexAge(polyVertex2, startingPolyEdges.Size);

            return true;
        }

        /// <summary>
        /// Returns true when every face around the vertex has exactly four edges. This is also true
        /// when the vertex has no faces.
        /// </summary>
        private bool IsOfValence1(IwPolyVertex polyVertex)
        {
            var polyFaces = new IwTArray<IwPolyFace>();
            polyVertex.GetPolyFaces(polyFaces);
            foreach (var polyFace in polyFaces)
            {
                if (polyFace.GetNumberOfPolyEdges() != 4)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the cleanup passes in a fixed order. Each pass restarts its scan after a topology
        /// change because the fetched vertex, edge or face list no longer matches the mesh.
        /// Smoothing runs only when a pass reported a change, and FinishCleanUp always runs last.
        /// </summary>
        private void CleanUpQuads(bool cleanUpLittleProblems)
        {
            var polyBrep = this.PolyBrep;
            var startingPolyEdges = new IwTArray<IwPolyEdge>();
            var polyVertices = new IwTArray<IwPolyVertex>();
            // Ages must be current before the passes below filter on GetAge.
            UpdateAges();
            var changed = false;
            var verticesDone = false;
            // Repeats until a full pass over the vertices removes nothing.
            while (!verticesDone)
            {
                verticesDone = true;
                polyBrep.GetPolyVertices(polyVertices);
                foreach (var polyVertex in polyVertices)
                {
                    // Vertices merged away by an earlier removal in this same pass are still in
                    // the list, so disposed ones are skipped.
                    if (polyVertex.IsDisposed)
                    {
                        continue;
                    }

                    if (GetValence(polyVertex) != 2)
                    {
                        continue;
                    }

                    // Vertices with age zero or less are left in place.
                    if (polyVertex.GetAge() <= 0)
                    {
                        continue;
                    }

                    if (RemoveVertexWithValence2(polyVertex))
                    {
                        verticesDone = false;
                        changed = true;
                        UpdateAges();
                    }
                }
            }

            var polyEdges = new IwTArray<IwPolyEdge>();
            var squeezeDone = false;
            // Squeezes an edge to its midpoint when both ends are valence 3 with age at least 2,
            // and at least one of its two faces has three or fewer edges. Breaks after each
            // squeeze and refetches the edges.
            while (!squeezeDone)
            {
                squeezeDone = true;
                polyBrep.GetPolyEdges(polyEdges);
                foreach (var polyEdge in polyEdges)
                {
                    if (!polyEdge.IsManifold())
                    {
                        continue;
                    }

                    var pVertex = polyEdge.StartVertex;
                    // An edge with neither a start vertex nor a radial is disposed here instead of
                    // being tested.
                    if (polyEdge.StartVertex == null)
                    {
                        if (polyEdge.Radial == null)
                        {
                            polyEdge.Dispose();
                            continue;
                        }
                    }

                    var startVertexAge = pVertex.GetAge();
                    if (startVertexAge < 2)
                    {
                        continue;
                    }

                    var qVertex = polyEdge.EndVertex;
                    var endVertexAge = qVertex.GetAge();
                    if (endVertexAge < 2)
                    {
                        continue;
                    }

                    if (GetValence(pVertex) != 3)
                    {
                        continue;
                    }

                    if (GetValence(qVertex) != 3)
                    {
                        continue;
                    }

                    var startNum = polyEdge.PolyFace.GetNumberOfPolyEdges();

                    var removedEdgeRadial = polyEdge.Radial;
                    var radialNum = removedEdgeRadial.PolyFace.GetNumberOfPolyEdges();
                    // Both faces have more than three edges, so there is no triangle to absorb and
                    // the edge is kept.
                    if (startNum > 3 && radialNum > 3)
                    {
                        continue;
                    }

                    polyBrep.SqueezeEdgeAndFaces(polyEdge, polyEdge.Evaluate(0.5), false, false, false);

                    UpdateAges();
                    squeezeDone = false;
                    break;
                }
            }

            // Degenerate faces left by the squeezes are removed before triangles are examined.
            PolyBrep.RemoveDegenerateFaces(45);

            if (cleanUpLittleProblems)
            {
                var polyFaces = new IwTArray<IwPolyFace>();
                var facesDone = false;
                // The mark lasts across restarts of the loop below, so each face is examined at
                // most once even though the face list is refetched after every merge.
                var mark = polyBrep.NewMark();
                while (!facesDone)
                {
                    facesDone = true;

                    polyBrep.GetPolyFaces(polyFaces);
                    foreach (var polyFace in polyFaces)
                    {
                        if (polyFace.IsMarked())
                        {
                            continue;
                        }

                        polyFace.Mark();
                        if (polyFace.GetNumberOfPolyEdges() != 3)
                        {
                            continue;
                        }

                        var triangleEdges = polyFace.GetPolyEdges();
                        IwPolyEdge shortestEdge = null;
                        // For each triangle, picks the edge whose removal merges it into a
                        // neighbour. An edge shared with another triangle gets length -1, so it
                        // wins over any positive length.
                        var minLen = 1.7976931348623158e+307;
                        foreach (var faceEdge in triangleEdges)
                        {
                            // An edge touching an age-zero vertex is never removed.
                            if (faceEdge.StartVertex.GetAge() == 0)
                            {
                                continue;
                            }

                            if (faceEdge.EndVertex.GetAge() == 0)
                            {
                                continue;
                            }

                            // When both ends have age 1, the edge needs a radial, and the far
                            // corners of both adjacent faces must not have age zero.
                            if (faceEdge.StartVertex.GetAge() == 1)
                            {
                                if (faceEdge.EndVertex.GetAge() == 1)
                                {
                                    var radialEdge = faceEdge.Radial;
                                    if (radialEdge == null || radialEdge.CCWPolyEdge.EndVertex.GetAge() == 0 ||
                                        radialEdge.CWPolyEdge.StartVertex.GetAge() == 0 ||
                                        faceEdge.CWPolyEdge.StartVertex.GetAge() == 0 ||
                                        faceEdge.CCWPolyEdge.EndVertex.GetAge() == 0)
                                    {
                                        continue;
                                    }
                                }
                            }

                            if (!faceEdge.IsManifold())
                            {
                                continue;
                            }

                            var edgeLen = faceEdge.Length();
                            var radialSize = faceEdge.Radial.PolyFace.GetNumberOfPolyEdges();
                            // Example: edges of lengths 2 and 1.5 bordering quads and 3 bordering
                            // a triangle give 2, 1.5 and -1, so the edge of length 3 is chosen.
                            if (radialSize == 3)
                            {
                                edgeLen = -1;
                            }

                            // Both ends need valence above 3, so the removal does not leave a
                            // vertex with valence below 3.
                            if (GetValence(faceEdge.StartVertex) <= 3)
                            {
                                continue;
                            }

                            if (GetValence(faceEdge.EndVertex) <= 3)
                            {
                                continue;
                            }

                            if (!(edgeLen < minLen))
                            {
                                continue;
                            }

                            // A neighbour with more than four edges is not merged, so the merged
                            // face has at most five edges.
                            if (radialSize > 4)
                            {
                                continue;
                            }

                            minLen = edgeLen;
                            shortestEdge = faceEdge;
                        }

                        if (shortestEdge != null)
                        {
                            var removedEdges = new IwTArray<IwPolyEdge>();

                            // The end vertices are released before RemoveEdgeBetweenCoplanarFaces
                            // merges the two faces.
                            ReleaseVertex(shortestEdge.StartVertex);
                            ReleaseVertex(shortestEdge.EndVertex);
                            var result = polyBrep.RemoveEdgeBetweenCoplanarFaces(shortestEdge, true, removedEdges);
                            changed = true;
                            // The face list is stale after a merge, so the loop breaks and
                            // refetches; faces already marked are skipped.
                            facesDone = false;
                            break;
                        }
                    }
                }
            }

            var removedFaces = new IwTArray<IwPolyFace>();
            var quadEdges = new IwTArray<IwPolyEdge>();
            var strutEdges = new IwTArray<IwPolyEdge>();
            var highValenceEdges = new IwTArray<IwPolyEdge>();
            var faceVertices = new IwTArray<IwPolyVertex>();
            var allFaces = new IwTArray<IwPolyFace>();
            // Works on its own array filled from quadFaces, because RemoveQuad and CollapseEdges
            // can change quadFaces during the loop.
            var appendedQuads = allFaces.Append(this.quadFaces);
            foreach (var quadFace in allFaces)
            {
                if (quadFace == null)
                {
                    continue;
                }

                var regularCount = 0;
                var highValenceCount = 0;
                var lowValenceCount = 0;
                quadFace.GetPolyEdges(quadEdges);

                // A face with only two edges is removed from the quad set and squeezed away; a
                // failed squeeze triggers the assertion.
                if (quadEdges.Size == 2)
                {
                    RemoveQuad(quadFace);
                    quadFace.PolyBrep.SqueezeFaceIfDegenerate(quadFace, quadFace.Tolerance, out var squeezed,
                        out var _, out var _, out var _, out var _);
                    if (!squeezed)
                    {
                        IwAssert.Fails();
                    }

                    UpdateAges();
                    changed = true;
                }
                else
                {
                    // Corners are classed by valence: 4 is regular, above 4 is high, and below 4
                    // is low. A low corner's outgoing edge is kept as a strut.
                    strutEdges.ReSet();
                    highValenceEdges.ReSet();
                    faceVertices.ReSet();
                    foreach (var faceEdge in quadEdges)
                    {
                        faceVertices.Add(faceEdge.StartVertex);
                        // An age-zero corner sets lowValenceCount to 20, a value four corners
                        // cannot reach. This tells the code below to leave the face alone.
                        if (faceEdge.StartVertex.GetAge() == 0)
                        {
                            lowValenceCount = 20;
                            break;
                        }

                        if (GetValence(faceEdge.StartVertex) == 4)
                        {
                            regularCount++;
                        }
                        else if (GetValence(faceEdge.StartVertex) > 4)
                        {
                            highValenceCount++;
                            highValenceEdges.Add(faceEdge);
                        }
                        else if (GetValence(faceEdge.StartVertex) < 4)
                        {
                            lowValenceCount++;
                            strutEdges.Add(faceEdge);
                        }
                    }

                    if (lowValenceCount != 20)
                    {
                        if (lowValenceCount == 1 && highValenceCount == 2)
                        {
                            if (quadEdges.Size <= 4)
                            {
                                var oppositeEdge = strutEdges[0].CCWPolyEdge.CCWPolyEdge;
                                if (highValenceCount == 2 &&
                                    highValenceEdges.FindElement(oppositeEdge, out var index))
                                {
                                    continue;
                                }
                            }
                        }

                        // With exactly two low corners, the quad is collapsed only when they are
                        // diagonal. Example: valences 3, 4, 3, 5 put the struts on opposite edges,
                        // so strutEdges[0] is two CW steps from strutEdges[1].
                        if (lowValenceCount == 2)
                        {
                            if (quadEdges.Size <= 4)
                            {
                                if (ReferenceEquals(strutEdges[0], strutEdges[1].CWPolyEdge.CWPolyEdge))
                                {
                                    changed = true;
                                    var collapsedEdges = new IwTArray<IwPolyEdge>();
                                    CollapseEdges(strutEdges[0], strutEdges[1], removedFaces, collapsedEdges);
                                    foreach (var faceVertex in faceVertices)
                                    {
                                        // After the collapse, each former corner's age is reset
                                        // from its new count of starting edges.
                                        faceVertex.GetStartingPolyEdges(startingPolyEdges);
                                        UpdateVertexAge(faceVertex, startingPolyEdges.Size);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (changed)
            {
                SmoothAllInteriorNodes();
            }

            // The flag is reset so the smoothing before FinishCleanUp reflects only the pass
            // below.
            changed = false;
            var edgeRemoved = true;
            // Looks for an edge whose ends are both valence 3, have age at least 2, and are
            // surrounded only by four-edged faces. When one is found, the face opposite it is
            // re-tessellated and the scan restarts.
            while (edgeRemoved)
            {
                edgeRemoved = false;
                polyBrep.GetPolyEdges(polyEdges);
                foreach (var polyEdge in polyEdges)
                {
                    var pVertex = polyEdge.StartVertex;
                    if (polyEdge.StartVertex == null)
                    {
                        if (polyEdge.Radial == null)
                        {
                            polyEdge.Dispose();
                            continue;
                        }
                    }

                    if (pVertex.GetAge() < 2)
                    {
                        continue;
                    }

                    var qVertex = polyEdge.EndVertex;
                    if (qVertex.GetAge() < 2)
                    {
                        continue;
                    }

                    if (GetValence(pVertex) != 3)
                    {
                        continue;
                    }

                    if (GetValence(qVertex) != 3)
                    {
                        continue;
                    }

                    if (!IsOfValence1(pVertex))
                    {
                        continue;
                    }

                    if (!IsOfValence1(qVertex))
                    {
                        continue;
                    }

                    changed = true;
                    edgeRemoved = true;

                    var cwEdge = polyEdge.CWPolyEdge;
                    var ccwEdge = polyEdge.CCWPolyEdge;
                    // Two CCW steps from the edge's CCW neighbour reach the edge opposite polyEdge
                    // in its face; that edge's face is re-tessellated.
                    var oppositeEdge = ccwEdge.CCWPolyEdge;
                    if (polyEdge.Radial != null)
                    {
                        var radialCwEdge = polyEdge.Radial.CWPolyEdge;
                        var radialCcwEdge = polyEdge.Radial.CCWPolyEdge;

                        // Ages are updated along the edges around polyEdge on both sides before
                        // the face is rebuilt.
                        UpdateAges(radialCwEdge);
                        UpdateAges(radialCcwEdge);
                    }

                    UpdateAges(polyEdge);
                    UpdateAges(cwEdge);
                    UpdateAges(ccwEdge);
                    var tempPolyEdges = new IwTArray<IwPolyEdge>();

                    var oppositeFace = oppositeEdge.PolyFace;
                    oppositeEdge.PolyFace.GetPolyEdges(tempPolyEdges);
                    var remainingEdges = tempPolyEdges.Size;
                    foreach (var tempEdge in tempPolyEdges)
                    {
                        if (tempEdge.IsStrut())
                        {
                            UpdateAges(tempEdge);
                            remainingEdges -= 2;
                        }
                    }

                    if (oppositeFace != null)
                    {
                        var singleFace = new IwTArray<IwPolyFace>();
                        var oppositeFaceVertices = new IwTArray<IwPolyVertex>();
                        oppositeFace.GetPolyVertices(oppositeFaceVertices);
                        singleFace.Add(oppositeFace);
                        // A paving boundary is built from this one face so its shape age can be
                        // read.
                        var pavingBoundary = new IwPavingBoundary(this, PolyBrep, singleFace, 99999999);
                        pavingBoundary.BuildRows(singleFace);
                        var age = 0;
                        GetShapeAge(pavingBoundary.shapes[0], out age);

                        // A shape age of 3111 leaves this face untouched. The scan continues with
                        // the next edge and does not restart for this one.
                        if (age == 3111)
                        {
                            edgeRemoved = false;
                            continue;
                        }

                        // The face's former vertices are passed in, so re-tessellation and
                        // smoothing can use them as primary and secondary vertices.
                        QuadTessellateAndCollectPrimaryAndSecondaryVertices(oppositeFaceVertices, SmoothingVertexLevels, false);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                    UpdateAges();
                    // Breaks because the edge list no longer matches the mesh; the outer loop
                    // refetches it.
                    break;
                }
            }

            // PostProcessCleanUp runs after all the passes; smoothing then applies only if the
            // last pass changed something.
            PostProcessCleanUp();

            if (changed)
                SmoothAllInteriorNodes();

            FinishCleanUp();
        }

        /// <summary>
        /// Populates the createdPoints list with the points, including start and end points
        /// </summary>
        public void BuildPointsAroundSingularity(IwVector3d start, IwVector3d end, int numQuads,
            IwTArray<IwVector3d> createdPoints)
        {
            // Builds 2n+1 evenly spaced points from start to end for n quads. For n = 2 there are
            // three interior points at fractions 1/4, 2/4 and 3/4, giving five points; for n = 1
            // only the midpoint is added.
            var quadFaceWithSingularity = numQuads;

            var pointsX = quadFaceWithSingularity + (quadFaceWithSingularity - 1);
            createdPoints.ReSet();

            //  Fill up points
            createdPoints.Add(start);
            var delta = end - start;

            for (var i = 0; i < pointsX; i++)
            {
                // Dividing by pointsX + 1 spaces the interior points evenly, so no interior point
                // lands on the endpoints.
                var fraction = (i + 1) / (pointsX + 1.0);
                createdPoints.Add(start + delta * fraction);
            }

            createdPoints.Add(end);
        }

        /// <summary>
        /// For each face vertex that lies on a singularity of Surface, it puts extra points on the
        /// line between the vertex's neighbours. It chains those points into the face and splits
        /// the piece that results into quads added with AddQuad. Vertex points are read as UV
        /// coordinates, so faces must already be in the surface domain. Does nothing when Surface
        /// is null.
        /// </summary>
        private bool PaveAroundSingularities(IwTArray<IwPolyFace> polyFaces)
        {
            var result = false;

            if (this.Surface == null)
                return result;

            var faceVertices = new IwTArray<IwPolyVertex>();
            foreach (var iwPolyFace in polyFaces)
            {
                iwPolyFace.GetPolyVertices(faceVertices);

                var l = 0;
                // The index advances only here or after a singular vertex is handled. The vertex
                // list was read before the face was split, so new vertices are not revisited.
                while (l < faceVertices.Size)
                {
                    var iwPolyVertex = faceVertices[l];

                    IwSrfParamType borderSingularity;
                    if (!this.Surface.IsSingularity(new IwVector2d(iwPolyVertex.Point), out borderSingularity))
                    {
                        l++;
                        continue;
                    }

                    var polyEdge = iwPolyVertex.FirstPolyEdge;

                    // The neighbours wrap around: the first vertex's previous vertex is the last
                    // one, and the last vertex's next vertex is the first.
                    var previousPolyVertex = faceVertices.LastElement;

                    if (l > 0)
                    {
                        previousPolyVertex = faceVertices[l - 1];
                    }

                    var endingVertex = faceVertices.FirstElement;
                    if (l + 1 < faceVertices.Size)
                    {
                        endingVertex = faceVertices[l + 1];
                    }

                    // create curve and trim it
                    IwCurve isoCurve = null;

                    // For a singularity in U, a V-direction iso curve is made at the neighbours'
                    // average v and trimmed to the u range between them.
                    if (borderSingularity == IwSrfParamType.UDirection)
                    {
                        var average = (previousPolyVertex.Point.y + endingVertex.Point.y) / 2.0;
                        this.Surface.CreateIsoParametricCurve(IwSrfParamType.VDirection, average,
                            1e-06, out isoCurve);
                        var extent1D = new IwExtent1d(previousPolyVertex.Point.x);
                        extent1D.AddValue(endingVertex.Point.x);

                        isoCurve.Trim(ref extent1D);
                    }

                    var evenlySpacedPoints = new IwTArray<IwVector3d>();
                    // Tries 1 to 4 quads and keeps the first spacing where ArePointsValid accepts
                    // every consecutive pair. If none passes, the spacing for 4 quads remains.
                    for (var i = 1; i <= 4; i++)
                    {
                        BuildPointsAroundSingularity(previousPolyVertex.Point, endingVertex.Point, i,
                            evenlySpacedPoints);

                        var pointsValid = true;
                        for (var k = 1; k < evenlySpacedPoints.Size; k++)
                        {
                            if (!ArePointsValid(evenlySpacedPoints[k - 1], evenlySpacedPoints[k]))
                            {
                                pointsValid = false;
                                break;
                            }
                        }

                        if (pointsValid)
                            break;
                    }

                    // Each interior point becomes a single-vertex loop and is joined by an edge to
                    // the previous point. This forms a chain from previousPolyVertex toward
                    // endingVertex.
                    IwPolyVertex previousVert = previousPolyVertex;
                    for (var i = 1; i < evenlySpacedPoints.Size - 1; i++)
                    {
                        iwPolyFace.MakeSingleVertexLoop(evenlySpacedPoints[i],
                            iwPolyFace.Tolerance,
                            out var iwPolyVertex2,
                            out _,
                            out _);

                        MakeManifoldMeshEdge(iwPolyVertex2, previousVert.FirstPolyEdge, out _);
                        previousVert = iwPolyVertex2;
                    }

                    // last face, make sure orientation still consistent with others
                    if (!MakeBoundaryEdge(iwPolyFace, previousVert, endingVertex, out _, out var newFace))
                        IwAssert.Fails();

                    // create as many new quads within the quad
                    while (newFace.GetNumberOfPolyEdges() > 4)
                    {
                        // Three CW steps from the singular vertex's first edge give the vertex at
                        // which the split edge starts, cutting one quad off newFace.
                        var oppositePolyEdge = polyEdge.CWPolyEdge.CWPolyEdge.CWPolyEdge;

                        if (!MakeBoundaryEdge(newFace, oppositePolyEdge.StartVertex, polyEdge.StartVertex,
                            out _, out var splitOffFace))
                        {
                            IwAssert.Fails();
                        }

                        // Each split-off face is registered as a quad; the loop stops once newFace
                        // has four or fewer edges.
                        AddQuad(splitOffFace);
                    }

                    AddQuad(newFace);

                    // Writes the singular vertex's coordinates to the console.
                    Console.WriteLine(@"singularity=[{0}, {1}]", iwPolyVertex.Point.x, iwPolyVertex.Point.y);

                    l++;
                }
            }

            return result;
        }

        /// <summary>
        ///     Moves each of the PolyVertices of the PolyFaces from 3d space into the domain of this surface
        /// </summary>
        public void Turn3DFacesIntoUVFaces(IwTArray<IwPolyFace> facesToPave, IwSurface surface,
            Dictionary<IwPolyVertex, IwVector3d> originalVertexPoints)
        {
            // Projects every vertex of the given faces onto surface and stores the returned UV
            // data as the vertex point. Records each original 3D point in originalVertexPoints. A
            // null surface throws ArgumentNullException.
            if (surface == null)
            {
                throw new ArgumentNullException("Need a valid surface 'Turn3DFacesIntoMeshFaces'");
            }

            var faceVertices = new IwTArray<IwPolyVertex>();
            var visitedVertices = new HashSet<IwPolyVertex>();
            foreach (var polyFace in facesToPave)
            {
                if (PolyBrep == null)
                {
                    // When PolyBrep is unset, it is taken from the first face and a new mark is
                    // started for the vertex marks used below.
                    PolyBrep = polyFace.PolyBrep;
                    var mark = PolyBrep.NewMark();
                }

                polyFace.GetPolyVertices(faceVertices);
                foreach (var iwPolyVertex in faceVertices)
                {
                    var added = visitedVertices.Add(iwPolyVertex);
                    // Vertices shared by several faces are marked after the first projection. This
                    // keeps them from being dropped twice and from being added again to the
                    // dictionary, whose Add throws on a duplicate key.
                    if (iwPolyVertex.IsMarked())
                    {
                        continue;
                    }

                    var point3D = iwPolyVertex.Point;
                    originalVertexPoints.Add(iwPolyVertex, point3D);

                    // DropPoint projects the 3D point onto the surface; its result is cast to a 3D
                    // vector so it can be stored as the vertex point.
                    surface.DropPoint(point3D, out var vData);

                    iwPolyVertex.Point = (IwVector3d)vData;
                    iwPolyVertex.Mark();
                }

                // The faces now lie in the flat UV plane, so their normal is set to +Z.
                polyFace.SetNormal(IwVector3d.UnitZ);
                var facePoint = polyFace.GetPoint(true);
            }
        }

        /// <summary>
        ///     Will move each of the PolyVertices of the PolyFaces from domain space into 3d space
        ///     Dictionary holds lookup for vertex points that are in 3d already to be re-used instead of generating
        ///     new points from possibly inaccurate srf.PointAt
        /// </summary>
        public void TurnUVFacesInto3DFaces(IwPolyBrep polyBrep, IwSurface surface,
            Dictionary<IwPolyVertex, IwVector3d> originalVertexPoints)
        {
            // Every vertex of PolyBrep is handled, including ones added while paving.
            foreach (var iwPolyVertex in PolyBrep.GetPolyVertices())
            {
                // Recorded vertices get their exact original 3D point back, which avoids error
                // from evaluating the surface again.
                if (originalVertexPoints.ContainsKey(iwPolyVertex))
                {
                    iwPolyVertex.Point = originalVertexPoints[iwPolyVertex];
                }
                else
                {
                    // Vertices with no recorded point were created in UV, so their x and y are
                    // read as surface parameters and evaluated to 3D.
                    var uvPoint = new IwVector2d(iwPolyVertex.Point);
                    surface.EvaluatePoint(uvPoint, out var vec);
                    iwPolyVertex.Point = vec;
                }
            }
        }

        public void Pave3DFacesWithQuads(IwTArray<IwPolyFace> facesToPave, QuadSizes sizeComputation, IwSurface surface)
        {
            // find the 3d points, evaluate and replace with UV points
            var originalVertexPoints = new Dictionary<IwPolyVertex, IwVector3d>();
            // Faces must be flattened to UV first, because PaveUVFacesWithQuads works in the
            // surface domain.
            Turn3DFacesIntoUVFaces(facesToPave, surface, originalVertexPoints);
            // Vertices outside the paved faces are still in 3D. Their current points are recorded
            // so they are restored unchanged, not re-evaluated from UV.
            foreach (var iwPolyVertex in PolyBrep.GetPolyVertices())
            {
                if (!originalVertexPoints.ContainsKey(iwPolyVertex))
                    originalVertexPoints.Add(iwPolyVertex, iwPolyVertex.Point);
            }

            // Paving runs in UV, and new vertices are left with UV points.
            PaveUVFacesWithQuads(facesToPave, sizeComputation, surface);

            // Converting back last gives every vertex a 3D point, either the recorded one or one
            // evaluated from the surface.
            TurnUVFacesInto3DFaces(PolyBrep, surface, originalVertexPoints);
        }

        public void SetupForPaveUVFacesWithQuads(IwTArray<IwPolyFace> facesToPave2d,
            QuadSizes sizeComputation, IwSurface optSurface = null)
        {
            // Surface may stay null, and PaveAroundSingularities then does nothing.
            this.Surface = optSurface;
            var wholeExtentOfFaces = new IwExtent3d();
            // The whole extent is initialised before the per-face boxes are merged into it.
            wholeExtentOfFaces.Init();
            var partialFaceExtent = new IwExtent3d();
            var reservedExtent = new IwExtent3d();
            foreach (var iwPolyFace in facesToPave2d)
            {
                iwPolyFace.CalculateBoundingBox(ref partialFaceExtent);
                // Union writes the combined box into reservedExtent, which is then copied back as
                // the running total.
                wholeExtentOfFaces.Union(partialFaceExtent, ref reservedExtent);

                wholeExtentOfFaces = reservedExtent;
            }

            // The UV domain comes from the combined 3D box, since flattened vertices hold UV
            // values in x and y.
            UVDomainTrimmed = new IwExtent2d(wholeExtentOfFaces);

            QuadSizingFunction = sizeComputation;

            // Sizing and domain must be set before the faces are prepared for the initial quads.
            PreparePolyBrepForInitialQuads(facesToPave2d);
        }
    }
}
