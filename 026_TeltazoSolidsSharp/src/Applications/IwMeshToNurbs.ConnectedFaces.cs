/*
 * Analyses and edits the topology of a polygon mesh for mesh-to-NURBS conversion. It classifies
 * half-edge pairs as smooth or hard from per-corner normals, splits and smooths edges whose
 * normals twist too far, and flood-fills face groups across smooth, coplanar or tangent edges. It
 * also walks strips of near-rectangular quads and splits a face group's vertices into boundary and
 * interior sets. The methods share state through per-edge attributes reached with Attr(), such as
 * IsSmooth, isCoplanar and startVertexNormal. EdgeDetectionBySurfaceAngle writes the IsSmooth
 * flags that GetConnectedSmoothFaces and GetFaceGroupVertices later read. Mesh marks (NewMark,
 * Mark, IsMarked) act as per-pass visited flags.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// subdivides an edge if the angle between normals is greater than maxTwistAngle
        /// </summary>
        internal void SubdivideTwistedEdges(IwPolyBrep mesh, double maxTwistAngle)
        {
            // Runs in four stages: find twisted edge pairs, compute moved positions for their
            // endpoints, split the edges repeatedly while spreading to longer neighbouring edges,
            // then move the vertices, triangulate the touched faces and fill in missing edge aux
            // data.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
            mesh.GetPolyEdges(edges);
            IwTArray<IwPolyEdge> edgesToSubdivide = new IwTArray<IwPolyEdge>();
            // A fresh mark pass lets IsMarked mean "already visited in this scan". Because both
            // halves of a pair get marked, each manifold pair is tested once, from whichever half
            // comes first in the edge list.
            mesh.NewMark();
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsMarked())
                    continue;
                edge.Mark();
                // Non-manifold edges are never subdivided; all their radials are marked so none of
                // them is tested later.
                if (edge.IsManifold() == false)
                {
                    edge.GetAllRadials(tempEdges);
                    foreach (var nonManEdge in tempEdges)
                        nonManEdge.Mark();
                    continue;
                }
                // Only edges with a radial partner are tested, so open boundary edges are never
                // subdivided by this first scan.
                IwPolyEdge radial = edge.Radial;
                if (radial != null)
                {
                    radial.Mark();
                    // The code expects each tested half-edge to carry IwPolyVertAuxData. Where
                    // this method creates that data itself, m_vNormal is the sum of the face
                    // normals around the half-edge's start vertex, so the two values here are
                    // normals at the two ends of the edge.
                    IwVector3d vert0Normal = (edge.AuxillaryEdgeData as IwPolyVertAuxData).m_vNormal;
                    IwVector3d vert1Normal = (radial.AuxillaryEdgeData as IwPolyVertAuxData).m_vNormal;
                    bool smoothEdge = true;
                    IwVector3d edgeVector = edge.CCWVector;
                    edgeVector.Unitize();
                    // Projecting both normals onto the plane perpendicular to the edge removes
                    // their components along the edge, so only twist about the edge is measured.
                    // Example: with the edge along x, normals (1,0,1) and (-1,0,1) both project to
                    // (0,0,1), giving 0 degrees of twist.
                    vert0Normal = vert0Normal.ProjectToPlane(edgeVector);
                    vert1Normal = vert1Normal.ProjectToPlane(edgeVector);
                    // A projected length squared below 1e-24, a length under 1e-12, means the
                    // normal lay along the edge and no angle can be measured, so the edge is
                    // treated as twisted.
                    if (vert0Normal.LengthSquared() < 1e-24 || vert1Normal.LengthSquared() < 1e-24)
                        smoothEdge = false;
                    else if (vert0Normal.AngleBetweenInDegrees(vert1Normal) > maxTwistAngle)
                    {
                        smoothEdge = false;
                    }
                    // Independently of the vertex-normal test, a fold between the two faces larger
                    // than maxTwistAngle also marks the edge for subdivision.
                    IwVector3d face0Normal = edge.PolyFace.GetNormal(true);
                    IwVector3d face1Normal = radial.PolyFace.GetNormal(true);
                    if (face0Normal.AngleBetweenInDegrees(face1Normal) > maxTwistAngle)
                    {
                        smoothEdge = false;
                    }

                    if (!smoothEdge)
                    {
                        // Only the visited half is queued; its radial is reached later through
                        // edge.Radial.
                        edgesToSubdivide.Add(edge);
                    }
                }
            }

            // From here on marks have a new meaning. On edges they mean "already split or already
            // queued", which keeps those edges from being chosen as longer neighbours. On faces
            // they mean "already recorded for triangulation".
            IwTArray<IwPolyEdge> subdivEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> subdividedFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edgesToProcess = new IwTArray<IwPolyEdge>();
            edgesToProcess.Append(edgesToSubdivide);
            mesh.NewMark();
            var changedVertices = new IwTArray<IwPolyVertex>();
            var newPoints = new IwTArray<IwVector3d>();
            var vertsAroundVert = new IwTArray<IwPolyVertex>();
            foreach (var edge in edgesToProcess)
            {
                edge.Mark();
                if (edge.Radial != null)
                    edge.Radial.Mark();
                for (int i = 0; i < 2; i++)
                {
                    var vert = edge.GetVertexByIndex(i);
                    // changedVertices and newPoints are parallel arrays filled in the same order.
                    // The new positions are computed from the unsplit geometry and are only
                    // written back after every split is done, so the splits below still see the
                    // original vertex points.
                    if (changedVertices.DoesContainElement(vert) == false)
                    {
                        changedVertices.Add(vert);
                        vert.GetAdjacentVertexRings(1, vertsAroundVert);
                        vertsAroundVert.RemoveAt(0);
                        // These weights follow the Loop subdivision vertex rule, with numVert
                        // taken from the ring list after its first entry is dropped. Example:
                        // numVert = 6 gives cos(pi/3) = 0.5, c = 4 and s = (40 - 16) / 64 = 0.375.
                        // The new point is then 0.625 times the vertex plus 0.0625 times each of
                        // the six neighbours.
                        double numVert = vertsAroundVert.Size;
                        // update the vertex location as a subdivision surface position calculation
                        var c = 2 * Math.Cos(2 * Math.PI / numVert) + 3;
                        double s = 1.0 / 64 * (40 - c * c);
                        IwVector3d newPointLocation = (1 - s) * vert.Point;
                        foreach (var vertAroundVert in vertsAroundVert)
                            newPointLocation += vertAroundVert.Point * s / numVert;
                        newPoints.Add(newPointLocation);
                    }
                }
            }

            // Each round splits every queued edge. For each adjacent face it also queues at most
            // one unmarked edge that is more than 1.2 times as long as the split edge. The loop
            // ends once a round queues nothing, and it ends because marked edges are never queued
            // again.
            while (edgesToProcess.Size > 0)
            {
                foreach (var edge in edgesToProcess)
                {
                    var face = edge.PolyFace;
                    // Faces on both sides of each split edge are collected once for the
                    // triangulation step after the loop.
                    if (face.IsMarked() == false)
                    {
                        face.Mark();
                        subdividedFaces.Add(face);
                    }
                    IwPolyFace face1 = null;
                    if (edge.Radial != null)
                    {
                        face1 = edge.Radial.PolyFace;
                        if (face1.IsMarked() == false)
                        {
                            face1.Mark();
                            subdividedFaces.Add(face1);
                        }
                    }

                    // face1 stays null for an edge without a radial, and both face loops below
                    // skip that slot.
                    IwPolyFace[] faces = { face, face1 };
                    for (int i = 0; i < 2; i++)
                    {
                        if (faces[i] == null)
                            continue;
                        faces[i].GetPolyEdges(tempEdges);
                        // add other edges that are likely also twisted
                        var length = edge.Length();
                        double compLength = 0.0;
                        IwPolyEdge longerEdge = null;
                        foreach (var fEdge in tempEdges)
                        {
                            if (fEdge.IsMarked() == false)
                            {
                                double newLength = fEdge.Length();
                                if (newLength > length * 1.2)
                                {
                                    if (newLength > compLength)
                                    {
                                        compLength = newLength;
                                        longerEdge = fEdge;
                                    }
                                }
                            }
                        }

                        if (longerEdge != null)
                        {
                            // The chosen edge and its radial are marked at once, so the face on
                            // the far side cannot queue the same pair again in this round.
                            subdivEdges.Add(longerEdge);
                            longerEdge.Mark();
                            if (longerEdge.Radial != null)
                                longerEdge.Radial.Mark();
                        }

                    }

                    // The new vertex is 3/4 of the edge midpoint, which is 3/8 of each endpoint,
                    // plus 1/8 of one vertex of each adjacent face off the edge. This is the Loop
                    // edge rule. Example: midpoint (1,0,0) with off-edge vertices (0,1,0) and
                    // (0,-1,0) gives (0.75,0,0).
                    edge.EvaluatePoint(0.5, out var newPoint);
                    newPoint = 3.0 / 4.0 * newPoint;
                    for (int i = 0; i < 2; i++)
                    {
                        if (faces[i] == null)
                            continue;
                        faces[i].GetPolyEdges(tempEdges);
                        foreach (var otherEdge in tempEdges)
                        {
                            // The first start vertex that is neither endpoint of the split edge
                            // nor a topological vertex is taken; in a triangle this is the corner
                            // opposite the edge.
                            if (otherEdge.StartVertex != edge.StartVertex &&
                                otherEdge.StartVertex != edge.EndVertex &&
                                otherEdge.StartVertex.IsTopologicalVertex() == false)
                            {
                                newPoint += otherEdge.StartPoint / 8.0;
                                break;
                            }
                        }
                    }
                    // Splitting creates a new half-edge pair. It is marked so it is not picked as
                    // a longer neighbour in later rounds.
                    face.MakeVertexSplitPolyEdge(edge, newPoint, out var newEdge, out var newVert);
                    newEdge.Mark();
                    if (newEdge.Radial != null)
                        newEdge.Radial.Mark();
                }
                // subdivEdges is filled while edgesToProcess is being enumerated, so the next
                // round's queue never changes during iteration. Here it becomes the only content
                // of edgesToProcess.
                edgesToProcess.ReSet();
                edgesToProcess.Append(subdivEdges);
                subdivEdges.ReSet();
            }

            // update the positions of all the changed vertices
            for (var i = 0; i < changedVertices.Size; i++)
                changedVertices[i].Point = newPoints[i];

            // for each subdivided face, triangulate the face
            IwTArray<IwPolyFace> subdividedFacesTri = new IwTArray<IwPolyFace>();
            // The recorded faces now have extra vertices on their sides, so each one is split into
            // triangles.
            foreach (var face in subdividedFaces)
            {
                face.TriangulateNonPlanar(subdividedFacesTri);
            }
            IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
            // Edges created by splitting and triangulation have no IwPolyVertAuxData yet. Each one
            // gets the plain, unrescaled sum of the normals of the faces around its start vertex,
            // which keeps the first scan's precondition true if this method runs again.
            mesh.GetPolyEdges(tempEdges);
            foreach (var edge in tempEdges)
            {
                var pvad = edge.AuxillaryEdgeData as IwPolyVertAuxData;
                if (pvad == null)
                {
                    pvad = new IwPolyVertAuxData();
                    IwVector3d faceNorm = new IwVector3d();
                    edge.StartVertex.GetPolyFaces(tempFaces);
                    foreach (var fcFace in tempFaces)
                        faceNorm += fcFace.GetNormal(true);

                    pvad.m_vNormal = faceNorm;
                    edge.SetAuxData(pvad);

                }
            }

        }

        /// <summary>
        /// Classifies every edge pair as smooth or hard across several threads. Hard manifold edges
        /// are added to edgesFound, hard edges of every kind get IsSmooth set to false, and with
        /// resetSmoothFlag smooth pairs are set back to true. Without it, smooth pairs keep their
        /// earlier flag.
        /// </summary>
        internal static void EdgeDetectionBySurfaceAngle(IwPolyBrep mesh,
             double angleOfEdgeDeg, IwTArray<IwPolyEdge> edgesFound, bool resetSmoothFlag)
        {
            // Gather all edges
            var edges = new IwTArray<IwPolyEdge>();
            mesh.GetPolyEdges(edges);

            // Set guarded by locks for thread-safe "used" tracking
            var usedEdges = new HashSet<IwPolyEdge>();

            // Partition the edges for parallel processing
            int totalEdges = edges.Size;
            // Besides skipping needless work, this return avoids asking Partitioner.Create for an
            // empty range, which it rejects.
            if (totalEdges == 0)
                return;
            int numThreads = Environment.ProcessorCount;
            // The chunk size aims for about one range per processor but never less than one.
            // Example: 1000 edges on 8 processors gives chunks of 125; 5 edges on 8 processors
            // gives five chunks of one edge.
            Parallel.ForEach(
                Partitioner.Create(0, totalEdges, Math.Max(1, totalEdges / numThreads)),
                (range, loopState) =>
                {
                    // Thread's local storage for broken manifold checks
                    var tempEdges = new IwTArray<IwPolyEdge>();
                    // Loop over each assigned chunk
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        var edge = edges[i];
                        // The check and the add happen under one lock, so only one thread claims a
                        // given half-edge; the radial is claimed separately further down.
                        lock (usedEdges)
                        {
                            if (usedEdges.Contains(edge))
                                continue;
                            usedEdges.Add(edge);
                        }
                        // Non-manifold edges are flagged hard on every radial but are not added to
                        // edgesFound.
                        if (edge.IsManifold() == false)
                        {
                            // Non-manifold => treat as "hard" edge
                            edge.GetAllRadials(tempEdges);
                            foreach (var nonManEdge in tempEdges)
                            {
                                nonManEdge.Attr().IsSmooth = false;
                                lock (usedEdges)
                                {
                                    usedEdges.Add(nonManEdge);
                                }
                            }
                            continue;
                        }

                        // Manifold: check angle with radial neighbor
                        var radial = edge.Radial;
                        // Claiming the radial stops it from being classified again when its own
                        // index comes up, unless another thread already claimed it first.
                        lock (usedEdges)
                        {
                            usedEdges.Add(radial);
                        }

                        var nextEdge = edge.CCWPolyEdge; 
                        var nextEdgeRadial = radial.CCWPolyEdge;

                        // With the radial running opposite the edge, radial.CCWPolyEdge starts at
                        // this edge's start vertex. The first pair therefore compares the two
                        // faces' corner normals at the start vertex, and the second pair
                        // (nextEdge, radial) compares them at the end vertex.
                        var normalA = edge.Attr().startVertexNormal;
                        var normalB = nextEdgeRadial.Attr().startVertexNormal;

                        bool isSmooth = true;
                        // Near-zero corner normals cannot give an angle, so the edge is taken as
                        // hard rather than smooth.
                        if (normalA.LengthSquared() < 1e-24 || normalB.LengthSquared() < 1e-24)
                        {
                            isSmooth = false;
                        }
                        else if (normalA.AngleBetweenInDegrees(normalB) > angleOfEdgeDeg)
                        {
                            isSmooth = false;
                        }
                        else
                        {
                            // Also compare the next pair if needed
                            var nextEdgeNormal = nextEdge.Attr().startVertexNormal;
                            var radialNormal = radial.Attr().startVertexNormal;
                            if (nextEdgeNormal.LengthSquared() < 1e-24 || radialNormal.LengthSquared() < 1e-24)
                            {
                                isSmooth = false;
                            }
                            else if (nextEdgeNormal.AngleBetweenInDegrees(radialNormal) > angleOfEdgeDeg)
                            {
                                isSmooth = false;
                            }
                        }

                        // If it fails the smoothness test, store in a hard-edge list
                        if (!isSmooth)
                        {
                            // edgesFound is shared by all threads, so adds are serialized. Only
                            // the half-edge that claimed the pair is added, so each hard pair
                            // normally appears through one half.
                            lock (edgesFound)
                            {
                                edgesFound.Add(edge);
                            }
                            edge.Attr().IsSmooth = false;
                            radial.Attr().IsSmooth = false;
                        }
                        else if (resetSmoothFlag)
                        {
                            // If we want to ensure it's labeled smooth
                            edge.Attr().IsSmooth = true;
                            radial.Attr().IsSmooth = true;
                        }
                    }
                });
        }

        internal void FaceGroupRingExpansion(IwTArray<IwPolyFace> origFaces, int numRings,
            double maxOffAngleDeg, double maxNormalizedCurvature, IwTArray<IwPolyFace> origPlusRings)
        {
            // The group's average normal is computed once, and every ring is judged against it
            // rather than against the growing set. origFaces must hold at least one face, because
            // origFaces[0] is read below.
            var normElementGroup = IwPolyFace.CalculateAveNormalOfFaces(origFaces);
            origPlusRings.ReSet();
            origFaces[0].PolyBrep.NewMark();
            var currentRings = new IwTArray<IwPolyFace>();
            currentRings.Append(origFaces);
            // HashSet to track which faces have been used or marked
            var foundFaces = new HashSet<IwPolyFace>();

            // Mark all the original faces so we don't re-add them
            foreach (var face in origFaces)
            {
                if (!foundFaces.Contains(face))
                    foundFaces.Add(face);
            }

            // Working arrays
            var currentTangentFaces = new IwTArray<IwPolyFace>();
            currentTangentFaces.Append(origFaces);
            var radials = new IwTArray<IwPolyFace>();
            var facesTemp = new IwTArray<IwPolyEdge>();
            var cornerEdgesOfFace = new IwTArray<IwPolyEdge>();

            // Each pass grows the group by one ring of faces reached across tangent edges of the
            // previous ring, which limits the spread to numRings steps.
            for (int iRing = 0; iRing < numRings; iRing++)
            {
                radials.ReSet();

                // For each face in the current ring...
                foreach (var face in currentTangentFaces)
                {
                    face.GetPolyEdges(facesTemp);
                    foreach (var edge in facesTemp)
                    {
                        // Check if there's a tangent edge and a valid radial face
                        if (ExtensionMethodsMeshToNurbs.IsTangentEdge(edge, TangentEdgeAngleToleranceDeg))
                        {
                            var radial = edge.Radial;
                            var radialFace = radial?.PolyFace;
                            if (radialFace != null)
                            {
                                // Skip if already "seen"
                                if (foundFaces.Contains(radialFace))
                                    continue;

                                IwMTNCompositeFace.ComputeOffAngleOfOrigFace(radialFace, normElementGroup, out var offAngleDeg);
                                // A face is recorded as seen before it is tested. A face rejected
                                // for angle or curvature is therefore never reconsidered in a
                                // later ring, even when reached from another side.
                                foundFaces.Add(radialFace);

                                if (offAngleDeg > maxOffAngleDeg)
                                {
                                    // Exceeds the max allowed offset angle, skip
                                    continue;
                                }

                                // Check face curvature
                                radialFace.GetPolyEdges(cornerEdgesOfFace);
                                double curvature = 0.0;
                                // A face's curvature is the largest normalized cross-curvature
                                // value among its edges. Example: edge values 0.1, 0.4 and 0.2
                                // give 0.4, and the face is rejected if maxNormalizedCurvature is
                                // 0.3.
                                foreach (var innerEdge in cornerEdgesOfFace)
                                {
                                    curvature = Math.Max(curvature,
                                        innerEdge.Attr().averageCrossRadiusOfCurvatureNormalized);
                                }

                                if (curvature > maxNormalizedCurvature)
                                {
                                    // Curvature too high, skip
                                    continue;
                                }

                                // If we pass all checks, add to radials
                                radials.Add(radialFace);
                            }
                        }
                    }
                }

                // If no new faces found, break early
                if (radials.Size == 0)
                    break;

                // Merge radials into the overall result
                currentRings.Append(radials);
                // Only the newest ring seeds the next pass. The result lists the original faces
                // first, then each ring in the order it was found; with numRings of 0 it is just
                // the originals.
                currentTangentFaces.ReSet();
                // Use these newly found faces for the next ring expansion
                currentTangentFaces.Append(radials);
            }
            origPlusRings.Append(currentRings);
        }

        internal static IwPolyEdge FindLargestCornerAngle(
            IwTArray<IwPolyEdge> loopEdges, out double angleDeg)
        {
            // Ties keep the first edge because the test is strict. If the list is empty or no
            // angle is above 0, the result is null with angleDeg set to 0.
            double maxAngle = 0.0;
            IwPolyEdge edgeWithMaxAngle = null;
            foreach (var eAngle in loopEdges)
            {
                var angle = eAngle.CalculatePositiveCCWAngleDeg();
                if (angle > maxAngle)
                {
                    maxAngle = angle;
                    edgeWithMaxAngle = eAngle;
                }
            }

            angleDeg = maxAngle;
            return edgeWithMaxAngle;
        }

        internal void GetConnectedSurfaceAngles(IwTArray<IwPolyEdge> connectedEdges,
           IwTArray<double> anglesInDeg, out double totalAngleDeg)
        {
            // The list starts with a 0 placeholder and then gets one angle per consecutive pair,
            // so it is as long as connectedEdges for any non-empty input. Example: three edges
            // give [0, a01, a12] and a total of a01 + a12; the last-to-first pair is not included.
            totalAngleDeg = 0.0;
            anglesInDeg.ReSet();
            anglesInDeg.Add(0);
            for (int i = 0; i < connectedEdges.Size - 1; i++)
            {
                var eAngle0 = connectedEdges[i];
                var eAngle1 = connectedEdges[i + 1];
                double angleBetweenInto = ComputeEdgesAngleIntoSurface(eAngle0, eAngle1);
                anglesInDeg.Add(angleBetweenInto);
                totalAngleDeg += angleBetweenInto;
            }
        }

        internal void GetConnectedSmoothFaces(IwPolyFace startFace, IwTArray<IwPolyFace> connectedFaces)
        {
            // Depth-first flood fill across edges flagged IsSmooth, using facesToProcess as a
            // stack. Faces are added to the result when first discovered, so the start face always
            // comes first.
            var usedFaces = new Dictionary<IwPolyFace, IwPolyFace>();
            connectedFaces.ReSet();
            var facesToProcess = new IwTArray<IwPolyFace>();
            facesToProcess.Add(startFace);
            usedFaces.Add(startFace, startFace);
            connectedFaces.Add(startFace);
            var edgesTemp = new IwTArray<IwPolyEdge>();
            while (facesToProcess.Size > 0)
            {
                var fEle = facesToProcess.LastElement;
                facesToProcess.RemoveLast();
                fEle.GetPolyEdges(edgesTemp);
                foreach (var edge in edgesTemp)
                {
                    if (edge.Attr().IsSmooth)
                    {
                        var radial = edge.Radial;
                        if (radial != null)
                        {
                            IwPolyFace newFace = radial.PolyFace;
                            if (usedFaces.ContainsKey(newFace) == false)
                            {
                                usedFaces.Add(newFace, newFace);
                                connectedFaces.Add(newFace);
                                facesToProcess.Add(newFace);
                            }
                        }
                    }
                }
            }
        }

        internal void GetConnectedPlanarFaces(IwPolyFace startFace,
            Dictionary<IwPolyFace, IwPolyFace> usedFaces, IwTArray<IwPolyFace> connectedFaces)
        {
            // Same flood fill as GetConnectedSmoothFaces, but it crosses only edges whose
            // attribute isCoplanar is set.
            var foundFaces = new Dictionary<IwPolyFace, IwPolyFace>();
            connectedFaces.ReSet();
            var facesToProcess = new IwTArray<IwPolyFace>();
            facesToProcess.Add(startFace);
            foundFaces.Add(startFace, startFace);
            connectedFaces.Add(startFace);
            var edgesTemp = new IwTArray<IwPolyEdge>();
            while (facesToProcess.Size > 0)
            {
                var fEle = facesToProcess.LastElement;
                facesToProcess.RemoveLast();
                fEle.GetPolyEdges(edgesTemp);
                foreach (var edge in edgesTemp)
                {
                    if (edge.Attr().isCoplanar)
                    {
                        var radial = edge.Radial;
                        if (radial != null)
                        {
                            IwPolyFace newFace = radial.PolyFace;
                            if (foundFaces.ContainsKey(newFace) == false)
                            {
                                foundFaces.Add(newFace, newFace);
                                connectedFaces.Add(newFace);
                                facesToProcess.Add(newFace);
                            }
                        }
                    }
                }
            }
        }

        internal bool IsRectangularQuad(IwPolyFace face)
        {
            var edgesOfFace = new IwTArray<IwPolyEdge>();
            face.GetPolyEdges(edgesOfFace);
            // Only four-sided faces qualify, and each corner must lie within
            // TangentEdgeAngleToleranceDeg of 90 degrees, measured about the face normal. Example:
            // with a tolerance of 1, a corner of 90.5 passes and 91.5 fails.
            if (edgesOfFace.Size != 4)
            {
                return false;
            }

            var normal = face.GetNormal(true);
            foreach (var edge in edgesOfFace)
            {
                var ccwAngle = edge.CalculatePositiveCCWAngleDeg(normal);
                if (Math.Abs(ccwAngle - 90) > TangentEdgeAngleToleranceDeg)
                {
                    return false;
                }
            }
            return true;
        }

        internal void GetConnectedCylindricalFacesFromEdge(IwPolyEdge startEdge,
            Dictionary<IwPolyFace, IwPolyFace> usedFaces,
            Dictionary<IwPolyFace, IwPolyFace> foundFaces, IwTArray<IwPolyEdge> edgesCollected)
        {
            // Walks a strip of rectangular quads through opposite sides. Each collected edge lies
            // on a different strip face, in strip order. A walk stops at a missing radial, a face
            // that is already found or used, or a face that is not a rectangular quad. In a closed
            // ring the walk stops when it comes back to the start face, which is already found.
            edgesCollected.ReSet();
            edgesCollected.Add(startEdge);
            bool fullyConnected = false;
            while (fullyConnected == false)
            {
                var radials = edgesCollected.FirstElement.Radial;
                if (radials != null)
                {
                    var radialFace = radials.PolyFace;
                    if (radialFace != null)
                    {
                        if (foundFaces.ContainsKey(radialFace) == false &&
                            usedFaces.ContainsKey(radialFace) == false)
                        {
                            if (IsRectangularQuad(radialFace))
                            {
                                // going backwards
                                // get two edges ccw from the other edge of same direction
                                foundFaces.Add(radialFace, radialFace);
                                // Two CCW steps from the radial reach the opposite side of the
                                // quad just crossed. That side is inserted at the front, so the
                                // next pass crosses from it further backwards.
                                var newCWEdge = radials.CCWPolyEdge.CCWPolyEdge;
                                edgesCollected.InsertAt(0, newCWEdge);
                                continue;
                            }
                        }
                    }
                }

                break;
            }
            // go forwards for the rest of the edges
            while (true)
            {
                // Two CCW steps from the last collected edge reach the opposite side of its quad.
                // The radial that gets appended lies on the next quad, so the following pass
                // continues from there.
                var startingEdge = edgesCollected.LastElement.CCWPolyEdge.CCWPolyEdge;
                var radials = startingEdge.Radial;
                if (radials != null)
                {
                    var radialFace = radials.PolyFace;
                    if (radialFace != null)
                    {
                        if (foundFaces.ContainsKey(radialFace) == false &&
                            usedFaces.ContainsKey(radialFace) == false)
                        {
                            if (IsRectangularQuad(radialFace))
                            {
                                foundFaces.Add(radialFace, radialFace);
                                edgesCollected.Add(radials);
                                continue;
                            }
                        }
                    }
                }
                break;
            }
        }

        internal void GetConnectedCylindricalFaces(IwPolyFace startFace,
            Dictionary<IwPolyFace, IwPolyFace> usedFaces, IwTArray<IwPolyFace> connectedFaces)
        {
            // The walk through edge 0 crosses sides 0 and 2 of the start quad, and the walk
            // through edge 1 crosses sides 1 and 3. A strip counts only when it has more than five
            // edges, meaning six or more faces including the start face. Otherwise connectedFaces
            // stays empty.
            connectedFaces.ReSet();
            // if the starting face is not a regular rectangular face, then get out of here now
            if (IsRectangularQuad(startFace) == false)
                return;
            var foundFaces = new Dictionary<IwPolyFace, IwPolyFace>();
            foundFaces.Add(startFace, startFace);
            var edgesOfFace = new IwTArray<IwPolyEdge>();
            startFace.GetPolyEdges(edgesOfFace);
            // find each direction to scan (there are two)
            var collectedEdges = new IwTArray<IwPolyEdge>();
            GetConnectedCylindricalFacesFromEdge(edgesOfFace[0], usedFaces, foundFaces, collectedEdges);
            if (collectedEdges.Size > 5)
            {
                foreach (var edge in collectedEdges)
                {
                    IwPolyFace face = edge.PolyFace;
                    connectedFaces.Add(face);
                }
                return;
            }

            // otherwise clear the collector and then do direction two
            collectedEdges.ReSet();
            // Faces found by the failed first walk are forgotten, so the second walk may pass
            // through them again; usedFaces itself is never changed here.
            foundFaces.Clear();
            foundFaces.Add(startFace, startFace);
            GetConnectedCylindricalFacesFromEdge(edgesOfFace[1], usedFaces, foundFaces, collectedEdges);
            if (collectedEdges.Size > 5)
            {
                foreach (var edge in collectedEdges)
                {
                    IwPolyFace face = edge.PolyFace;
                    connectedFaces.Add(face);
                }
                return;
            }
            collectedEdges.ReSet();
        }


        internal void GetFaceGroupVertices(IwTArray<IwPolyFace> faceGroup,
            IwTArray<IwPolyVertex> boundaryVertices, IwTArray<IwPolyVertex> interiorVertices)
        {
            boundaryVertices.ReSet();
            interiorVertices.ReSet();
            var vertHash = new HashSet<IwPolyVertex>();
            var edgesOnFace = new IwTArray<IwPolyEdge>();
            // A vertex counts as boundary when it ends any edge whose IsSmooth flag is false,
            // including hard edges inside the group. Whether the neighbouring face belongs to the
            // group is not checked.
            foreach(var fEach in faceGroup)
            {
                fEach.GetPolyEdges(edgesOnFace);
                foreach(var edge in edgesOnFace)
                { 
                    if (edge.Attr().IsSmooth == false)
                    {
                        if(vertHash.Contains(edge.StartVertex) == false)
                        {
                            vertHash.Add(edge.StartVertex);
                            boundaryVertices.Add(edge.StartVertex);
                        }
                        if (vertHash.Contains(edge.EndVertex) == false)
                        {
                            vertHash.Add(edge.EndVertex);
                            boundaryVertices.Add(edge.EndVertex);
                        }
                    }
                }
            }
            // This pass runs only after every boundary vertex is known, so a vertex touching both
            // kinds of edge lands only in boundaryVertices. Using start vertices is enough because
            // every corner of a face starts one of that face's edges.
            foreach (var f in faceGroup)
            {
                f.GetPolyEdges(edgesOnFace);
                foreach (var e in edgesOnFace)
                {
                    if (vertHash.Contains(e.StartVertex) == false)
                    {
                        vertHash.Add(e.StartVertex);
                        interiorVertices.Add(e.StartVertex);
                    }
                }
            }
        }
    }
}
