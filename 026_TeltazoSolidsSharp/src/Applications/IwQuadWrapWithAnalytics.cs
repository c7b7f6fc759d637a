/*
 * Runs a quad-wrapping pass on a prepared mesh, then reworks the resulting polygonal brep against
 * reference brep geometry. The constructor builds the IwPrepareMeshOnBreps object that supplies
 * the mesh and the closest-point queries against model edges and faces. QuadWrapWithCurvature
 * produces the quad result and sets SubDEdgeLength and SubdividedMesh, which most later thresholds
 * and the face-paving step read. ComputeSubDBrepClassifications snaps each result vertex lying
 * near a model edge or face onto it and stores the outcome in SubDVertexClassifications; the
 * crease, edge-crossing, drawing and smoothing steps read that map, so it must be built before
 * them. The other methods edit topology in place: merging or cutting faces near open boundaries,
 * attaching curve and vertex constraint attributes, marking SubD creases and snapping crease
 * vertices to mesh strings, and several end by calling DeleteIsthmasAndStrutEdges.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Applications
{
    // This class wraps the function QuadWrapWithCurvature for the purposes of logging, debugging and analytics.
    internal class IwQuadWrapWithAnalytics
    {
        /// <summary>
        /// Owns the prepared mesh and the closest-point queries against model edges and faces; it
        /// is created once in the constructor, SetupBrepConstraints later reloads its shapes from a
        /// single reference brep, and Mesh reads through it on every access.
        /// </summary>
        internal IwPrepareMeshOnBreps MeshPrep { get; set; }
        /// <summary>
        /// Returns MeshPrep.ResultMeshWithStrings on each access, so it follows whatever mesh
        /// MeshPrep holds; it is the target of projections, smoothing and string lookups below.
        /// </summary>
        internal IwMesh Mesh { get { return MeshPrep.ResultMeshWithStrings; } }
        /// <summary>
        /// Set only by QuadWrapWithCurvature, which takes it over from the wrapping object, and
        /// passed to the paving call in FillInNSidedFaces; it is null until QuadWrapWithCurvature
        /// has run.
        /// </summary>
        internal IwMesh SubdividedMesh { get; set; }
        /// <summary>
        /// Absolute quad size from the last QuadWrapWithCurvature run and 0 before it; most
        /// distance thresholds below are fractions or multiples of it, for example SubDEdgeLength /
        /// 20 as the snap radius and SubDEdgeLength / 3 as a minimum side length.
        /// </summary>
        internal double SubDEdgeLength { get; set; }
        /// <summary>
        /// Maps result vertices to the model entity they were snapped to, or to null when none was
        /// in range. The Dictionary indexer throws KeyNotFoundException for a missing vertex, so
        /// readers need each vertex they touch to have existed when ComputeSubDBrepClassifications
        /// last ran, apart from split vertices that FixEdgeCrossingFaces adds.
        /// </summary>
        Dictionary<IwPolyVertex, LTClassification> SubDVertexClassifications { get; set; }

        internal IwQuadWrapWithAnalytics(
            IwMesh mesh,
            IwTArray<IwBrep> breps,
            double toleranceScale,
            double edgeCoincidenceSnappingDistanceScale,
            double subDEdgeLengthPercent,
            double maxFaceRemovalPercent,
            double edgeSmoothingFactor)
        {
            // Only MeshPrep is set here; SubDEdgeLength, SubdividedMesh and the classification map
            // keep their defaults until later steps fill them.
            MeshPrep = new IwPrepareMeshOnBreps(mesh, breps, toleranceScale, edgeCoincidenceSnappingDistanceScale, subDEdgeLengthPercent,
                maxFaceRemovalPercent, edgeSmoothingFactor);
        }

        /// <summary>
        /// Debug drawing; it needs SubDVertexClassifications to have been computed, since a null
        /// dictionary makes the foreach throw.
        /// </summary>
        internal void DrawSubDClass()
        {
            foreach (var pair in SubDVertexClassifications)
            {
                if (pair.Value != null)
                {
                    // Vertices on a model edge are drawn red; face and vertex classifications both
                    // fall to blue, and unclassified vertices are not drawn.
                    if (pair.Value.EntityType == IwBrepEntityType.Edge) { Gfx.Red(); }
                    else { Gfx.Blue(); }
                    pair.Key.Point.Draw();
                }
            }
            Gfx.Show(false);
        }


        /// <summary>
        /// Vertex points are moved in place as they are classified, so each call can move vertices
        /// again from where an earlier call left them.
        /// </summary>
        internal Dictionary<IwPolyVertex, LTClassification> ComputeSubDBrepClassifications(IwPolyBrep poly)
        {
            var allVerts = poly.GetPolyVertices();
            // An empty result is reported through IwAssert before any partitioning is set up.
            if (allVerts.Size == 0)
            {
                IwAssert.Fails();
            }

            IwTArray<LTClassification> classifications = new();
            // The array is sized up front so each worker writes its own slots by index, and the
            // sequential loop later reads them back in vertex order.
            classifications.SetSize(allVerts.Size);
            int totalSize = allVerts.Size;
            int threadCount = Environment.ProcessorCount;

            // Parallelize over index ranges
            Parallel.ForEach(Partitioner.Create(0, Math.Max(1, totalSize), Math.Max(1, totalSize / threadCount)), (range, loopState) =>
            {
                // Partitioner.Create yields half-open ranges [start, end). With 1000 vertices on 8
                // processors the range size is 1000 / 8 = 125, giving eight ranges; with fewer
                // vertices than processors the integer division gives 0, which Math.Max raises to
                // 1.
                int start = range.Item1;
                int end = range.Item2;
                for (int i = start; i < end; i++)
                {
                    var vert = allVerts[i];
                    IwVector3d pnt = vert.Point;
                    // The search radius is a twentieth of the quad size, for example 0.1 when
                    // SubDEdgeLength is 2.0; while SubDEdgeLength is still 0 the radius is 0.
                    double distanceFlowMeasure = SubDEdgeLength / 20.0;
                    // Model edges are tried before faces, so a vertex within range of both is
                    // classified and snapped as lying on the edge.
                    LTClassification closestInfo = MeshPrep.ClosestPointWithShapeEdges(pnt, distanceFlowMeasure);
                    if (closestInfo != null)
                    {
                        classifications[i] = closestInfo; // Each index is written by one thread only.
                        // The vertex is moved onto the classified point, so later steps see a
                        // position that agrees with its classification.
                        vert.Point = closestInfo.EvaluatePoint();
                        continue;
                    }
                    closestInfo = MeshPrep.ClosestPointWithShapeFaces(pnt, distanceFlowMeasure);
                    if (closestInfo != null)
                    {
                        classifications[i] = closestInfo;
                        vert.Point = closestInfo.EvaluatePoint();
                        continue;
                    }
                    // Vertices with nothing in range keep an explicit null, which later readers
                    // treat as unclassified.
                    classifications[i] = null;
                }
            });
            // The dictionary is filled on one thread after Parallel.ForEach has returned; Add
            // throws if the same vertex object appears twice in the vertex list.
            Dictionary<IwPolyVertex, LTClassification> dictionary = new();
            for (int i = 0; i < allVerts.Size; i++)
            {
                dictionary.Add(allVerts[i], classifications[i]);
            }

            return dictionary;
        }

        /// <summary>
        /// Must run before any step that reads SubDEdgeLength or SubdividedMesh.
        /// </summary>
        internal IwPolyBrep QuadWrapWithCurvature()
        {
            double edgeLength = MeshPrep.SubDEdgeLength;
            // The wrapper works on Mesh with MeshPrep's SubDEdgeLength as the requested size, two
            // false flags and 60.0.
            var quadWrap = new IwQuadWrapWithCurvature(this.Mesh, edgeLength, false, false, 60.0);
            var wrapMeshResult1 = quadWrap.QuadWrapMesh(null, null);
            // The absolute quad size reported by the wrapper replaces the requested one for the
            // thresholds in this class; MeshPrep.SubDEdgeLength keeps its value and is still read
            // by FillInNSidedFaces.
            this.SubDEdgeLength = quadWrap.QuadSizeAbsolute;
            this.SubdividedMesh = quadWrap.SubdividedMesh;
            // The subdivided mesh reference is taken out of the wrapper before Dispose, so the
            // wrapper no longer holds it when released while this object keeps it for paving.
            quadWrap.SubdividedMesh = null;
            quadWrap.Dispose();

            return wrapMeshResult1;
        }

        /// <summary>
        /// Returns, for each five-sided face with exactly one corner of valence 3, the face edge
        /// that starts at that corner; SmoothSubDResult uses these to hold nearby vertices still.
        /// </summary>
        internal IwTArray<IwPolyEdge> GetTEdges(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> appliedEdgePowers = new();
            IwTArray<IwPolyEdge> polyEdges = new();
            foreach (var polyFace in poly.GetPolyFaces())
            {
                if (polyFace.GetNumberOfPolyEdges() == 5)
                {
                    // The same edge buffer is refilled for each pentagon.
                    polyFace.GetPolyEdges(polyEdges);
                    int valence3 = 0;
                    int valence4 = 0;
                    IwPolyEdge valence3edge = null;
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        // Valence is read at the start vertex, so each corner of the pentagon is
                        // examined once, as the start of one of its five edges.
                        var count1 =  polyEdge.StartVertex.ComputeValence();
                        if (count1 == 3)
                        {
                            valence3++;
                            valence3edge = polyEdge;
                        }
                        if (count1 == 4)
                        {
                            valence4++;

                        }
                    }
                    // Only add faces with exactly one valence 3 vertex
                    if (valence3 == 1)
                    {
                        // Example: a pentagon whose corners have valences 3, 4, 4, 5, 4
                        // contributes the edge leaving the valence-3 corner; one with two
                        // valence-3 corners contributes nothing, because valence3 reaches 2.
                        appliedEdgePowers.Add(valence3edge);
                    }
                }
            }
            return appliedEdgePowers;
        }

        /// <summary>
        /// PutCreasesOnResult marks creases from the same dictionary that FixEdgeCrossingFaces
        /// extended, and the flat-vertex clean-up runs last; vertices it deletes remain as keys in
        /// SubDVertexClassifications until the map is rebuilt.
        /// </summary>
        internal void FixOpenBoundariesAndCreaseEdges(IwPolyBrep result)
        {
            RemoveTrianglesFromBoundary(result);
            // Now rechoose points as they should be using the data of where they can be projected.
            // This is critical to the next function FixEdgeCrossingFaces(result)
            SubDVertexClassifications = ComputeSubDBrepClassifications(result);
            FixEdgeCrossingFaces(result); // Depends on the vertex classification data (curve or face).
            PutCreasesOnResult(result);
            FixValence2and3VerticesThatAreFlat(result);
        }

        /// <summary>
        /// Works on open boundary (lamina) edges. Boundary triangles are paired with a neighbouring
        /// triangle, or a neighbour is cut to make one, and the edge between each pair is removed
        /// at the end so the two faces become one.
        /// </summary>
        internal void RemoveTrianglesFromBoundary(IwPolyBrep result)
        {
            // Remove triangles at boundary of laminas
            IwTArray<IwPolyEdge> tempArr = new();
            // The boundary edge list is read once, before any edit in this method.
            IwTArray<IwPolyEdge> laminaEdges = result.GetPolyEdges();
            var edgesToCombine = new HashSet<IwPolyEdge>();
            foreach (var lamina in laminaEdges)
            {
                if (lamina.IsLamina() == false)
                {
                    continue;
                }
                // Non-triangle boundary faces only get the valence-3 corner treatment below, after
                // which the loop moves on.
                if (lamina.PolyFace.GetNumberOfPolyEdges() != 3)
                {
                    // Handle the case where the end vertex is valence 3.
                    lamina.EndVertex.GetStartingPolyEdges(tempArr);
                    // Only an end vertex with exactly three starting edges is considered; the test
                    // further down also requires two boundary quads with a triangle across from
                    // the other lamina's preceding edge.
                    if (tempArr.Size == 3)
                    {
                        IwPolyEdge otherLamina = null;
                        // If several boundary edges start at the vertex, the last one found is
                        // used.
                        foreach (var edge1 in tempArr)
                        {
                            if (edge1.IsLamina())
                            {
                                otherLamina = edge1;
                            }
                        }
                        if (otherLamina != null)
                        {
                            var radial = otherLamina.CWPolyEdge.Radial;
                            if (radial != null && lamina.PolyFace.GetNumberOfPolyEdges() == 4
                                && otherLamina.PolyFace.GetNumberOfPolyEdges() == 4
                                && radial.PolyFace.GetNumberOfPolyEdges() == 3)
                            {
                                // The two boundary lengths are shared out in proportion to the
                                // three inner lengths. Example: laminas of 1 and 1 give
                                // originalLengths 2; inner edges of 1, 1 and 2 sum to 4, so each
                                // lamina side gets 1 / 4 * 2 = 0.5.
                                double originalLengths = lamina.Length() + otherLamina.Length();
                                var otherLaminaCCW = lamina.CCWPolyEdge.CCWPolyEdge;
                                var otherLaminaCW = otherLamina.CCWPolyEdge.CCWPolyEdge;
                                double otherLaminasLengths = otherLaminaCCW.Length() + otherLaminaCW.Length() + radial.CCWPolyEdge.Length();
                                double desiredLengthForCCW = otherLaminaCCW.Length() / otherLaminasLengths * originalLengths;
                                double desiredLengthForCW = otherLaminaCW.Length() / otherLaminasLengths * originalLengths;
                                IwVector3d unitCCW = lamina.CCWVector;
                                unitCCW.Unitize();
                                // The shared end vertex slides along this lamina's CCWVector to
                                // the new length measured from the lamina's start.
                                lamina.EndVertex.Point = lamina.StartPoint + desiredLengthForCCW * unitCCW;
                                IwVector3d unitCW = otherLamina.CCWVector;
                                unitCW.Unitize();
                                // The split point sits desiredLengthForCW back from the other
                                // lamina's end; the new vertex is joined across that face by a new
                                // manifold edge, and the edge bordering the triangle is scheduled
                                // so the triangle merges afterwards.
                                IwVector3d newCWPoint = otherLamina.EndPoint - desiredLengthForCW * unitCW;
                                IwPolyEdge newEdge;
                                IwPolyVertex newCWVertex;
                                result.MakeVertexSplitPolyEdge(otherLamina, newCWPoint, out newEdge, out newCWVertex);
                                IwPolyLoop newLoop; IwPolyFace newFace;
                                otherLamina.PolyFace.MakeManifoldEdge(otherLamina.CWPolyEdge, newEdge, false, out newEdge, out newLoop, out newFace, false);
                                edgesToCombine.Add(radial);
                            }
                        }
                    }
                    continue;
                }
                // For a boundary triangle, smallEdge and next are its two other sides, and radial1
                // and radial2 are their neighbours across.
                IwPolyEdge smallEdge = lamina.CCWPolyEdge;
                IwPolyEdge radial1 = smallEdge.Radial;
                IwPolyEdge next = smallEdge.CCWPolyEdge;
                IwPolyEdge radial2 = next.Radial;
                // A triangle across either side is paired with this one by scheduling the shared
                // side, so the two triangles merge into one face when it is removed.
                if (radial1 != null && radial1.PolyFace != null && radial1.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    edgesToCombine.Add(smallEdge);
                }
                else if (radial2 != null && radial2.PolyFace != null && radial2.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    edgesToCombine.Add(next);
                }
                else
                {
                    // With no triangle neighbour, the corner angles at the lamina and at
                    // smallEdge, measured about the face normal, decide which neighbour is cut to
                    // make a triangle.
                    var normalOfFace = lamina.PolyFace.GetNormal(true);
                    double lnCCW = lamina.CalculatePositiveCCWAngleDeg(normalOfFace);
                    double snCCW = smallEdge.CalculatePositiveCCWAngleDeg(normalOfFace);
                    if (lnCCW < snCCW)
                    {
                        // The Contains checks keep a side from being claimed from both of its
                        // faces, so each shared side is scheduled at most once.
                        if (radial2 != null && !edgesToCombine.Contains(next) && !edgesToCombine.Contains(radial2))
                        {
                            var newEdgePiece1 = radial2.CCWPolyEdge;
                            IwPolyEdge junk21;
                            IwPolyVertex junkVert;
                            // The neighbour's edge is split at its midpoint and the new vertex
                            // marked IsConstrainedToReference; the neighbour face is then cut by a
                            // new edge from the split, and the side shared with the boundary
                            // triangle is scheduled.
                            result.MakeVertexSplitPolyEdge(newEdgePiece1, newEdgePiece1.Evaluate(.5), out junk21, out junkVert);
                            junkVert.IsConstrainedToReference = true;
                            IwPolyLoop junkLoop; IwPolyFace squishedFilledFace;
                            newEdgePiece1.PolyFace.MakeManifoldEdge(junk21, junk21.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out junk21, out junkLoop, out squishedFilledFace, false);
                            edgesToCombine.Add(next);
                        }
                    }
                    else
                    {
                        // Mirror of the branch above, working in the face across smallEdge.
                        if (radial1 != null && !edgesToCombine.Contains(smallEdge) && !edgesToCombine.Contains(radial1))
                        {
                            IwPolyEdge smallEdgePiece = radial1;
                            var newEdgePiece1 = smallEdgePiece.CWPolyEdge;
                            IwPolyEdge junk21;
                            IwPolyVertex junkVert;
                            result.MakeVertexSplitPolyEdge(newEdgePiece1, newEdgePiece1.Evaluate(.5), out junk21, out junkVert);
                            junkVert.IsConstrainedToReference = true;
                            IwPolyLoop junkLoop; IwPolyFace squishedFilledFace;
                            newEdgePiece1.PolyFace.MakeManifoldEdge(newEdgePiece1.CCWPolyEdge, newEdgePiece1.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out junk21, out junkLoop, out squishedFilledFace, false);
                            edgesToCombine.Add(smallEdge);
                        }
                    }


                }
            }
            // Removal waits until the scan ends, so the edge links the scan follows stay as they
            // were while it runs; edges disposed by an earlier removal, and wire edges, are
            // skipped.
            foreach (var edge in edgesToCombine)
            {
                if (edge.IsDisposed == false && edge.IsWire() == false)
                {
                    result.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
                }
            }
        }

        /// <summary>
        /// Two clean-ups of interior vertices in nearly flat areas: valence-2 vertices between
        /// faces whose normals differ by under 30 degrees are deleted, then valence-3 vertices
        /// ringed by three triangles, or two triangles and a quad, within 20 degrees of their mean
        /// normal lose their three edges.
        /// </summary>
        internal void FixValence2and3VerticesThatAreFlat(IwPolyBrep result)
        {
            var resultPolyVerts = result.GetPolyVertices();
            foreach (var polyVert in resultPolyVerts)
            {
                // Boundary vertices are left alone; an interior valence-2 vertex sits between the
                // two faces read from its two starting edges.
                if (!polyVert.IsLaminaVertex() && polyVert.ComputeValence() == 2)
                {
                    IwTArray<IwPolyEdge> neighborEdges = new();
                    polyVert.GetStartingPolyEdges(neighborEdges);
                    var ln1 = neighborEdges[0].PolyFace;
                    var ln2 = neighborEdges[1].PolyFace;
                    var normal1 = ln1.ComputeFaceNormal(true, true);
                    var normal2 = ln2.ComputeFaceNormal(true, true);
                    var angle = normal1.AngleBetweenInDegrees(normal2);
                    // Example: normals 10 degrees apart delete the vertex through
                    // DeleteTopologicalVertex; 45 degrees apart keep it.
                    if (angle < 30)
                    {
                        IwTArray<IwPolyEdge> resultPolyEdge = new();
                        result.DeleteTopologicalVertex(polyVert, resultPolyEdge);
                    }
                }
            }

            // Next:  Look for valence 3 vertices whose surrounding faces are nearly flat.
            bool done = false;
            // Passes repeat until one makes no removal; the vertex list is re-read at the start of
            // each pass.
            while (done == false)
            {
                done = true;
                IwTArray<IwVector3d> faceNormals = new();
                IwTArray<IwPolyEdge> neighborEdges = new();
                var polyVertices = result.GetPolyVertices();
                // Vertices around an already removed vertex are not checked again in this pass.
                HashSet<IwPolyVertex> dontCheckAggregates = new();
                foreach (var polyVert in polyVertices)
                {
                    if (dontCheckAggregates.Contains(polyVert) || polyVert.IsLaminaVertex() || polyVert.ComputeValence() != 3)
                    {
                        continue;
                    }
                    polyVert.GetStartingPolyEdges(neighborEdges);
                    // The counter named valence3 counts triangles among the faces around the
                    // vertex, and sixFaces counts quads.
                    int valence3 = 0;
                    int sixFaces = 0;
                    faceNormals.ReSet();
                    foreach (var edge1 in neighborEdges)
                    {
                        var size = edge1.PolyFace.GetNumberOfPolyEdges();
                        if (size == 3)
                        {
                            valence3++;
                        }
                        if (size == 4)
                        {
                            sixFaces++;
                        }
                    }
                    // Accepted patterns are three triangles, or two triangles and one quad.
                    if (valence3 == 3 || (valence3 == 2 && sixFaces == 1))
                    {
                        var faceNormalAggregate = IwVector3d.Zero;
                        foreach (var edge1 in neighborEdges)
                        {
                            var size = edge1.PolyFace.GetNumberOfPolyEdges();
                            if (size == 3)
                            {
                                valence3++;
                            }
                            if (size == 4)
                            {
                                sixFaces++;
                            }
                            var faceNormal = edge1.PolyFace.GetNormal(true);
                            faceNormalAggregate += faceNormal;
                            faceNormals.Add(faceNormal);
                        }
                        // Normals that cancel leave no mean direction, so such a vertex is skipped
                        // rather than unitizing a near-zero vector; 1e-24 on the squared length is
                        // a length of 1e-12.
                        if (faceNormalAggregate.LengthSquared() < 1e-24)
                        {
                            continue;
                        }
                        faceNormalAggregate.Unitize();
                        // The largest angle between any face normal and the mean decides flatness;
                        // for three identical normals it is 0 and the vertex's faces are merged.
                        var maxAngle = 0.0;
                        foreach (var normalAngle in faceNormals)
                        {
                            maxAngle = Math.Max(normalAngle.AngleBetweenInDegrees(faceNormalAggregate), maxAngle);
                        }
                        // Not flat enough.
                        if (maxAngle > 20)
                        {
                            continue;
                        }
                        // Any merge requests another pass.
                        done = false;
                        foreach (var edge1 in neighborEdges)
                        {
                            dontCheckAggregates.Add(edge1.EndVertex); // Mark all outer vertices as do not use in later operations again.
                            // The far corner of each face, reached through the edge's CCW
                            // neighbour, is marked as well.
                            dontCheckAggregates.Add(edge1.CCWPolyEdge.EndVertex);
                        }
                        foreach (var edge1 in neighborEdges)
                        {
                            // Removing all three edges at the vertex merges the faces around it.
                            result.RemoveEdgeBetweenCoplanarFaces(edge1, true, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses SubDVertexClassifications per face. Where exactly one edge runs between two
        /// different model faces and exactly one corner lies on a model edge or vertex, a nearby
        /// model-edge point splits that edge or moves one of its ends; faces with two recorded
        /// corners are then cut between them.
        /// </summary>
        internal void FixEdgeCrossingFaces(IwPolyBrep result)
        {
            IwTArray<IwPolyFace> polyFaces = result.GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new();
            IwTArray<IwPolyEdge> edgeCrossing = new();
            IwTArray<IwPolyEdge> usedPolyEdges = new();
            foreach (var polyFace in polyFaces)
            {
                polyFace.GetPolyEdges(polyEdges);
                usedPolyEdges.ReSet();
                edgeCrossing.ReSet();
                foreach (var polyEdge in polyEdges)
                {
                    var polyVertex = polyEdge.StartVertex;
                    // Vertices are read through the dictionary indexer, so each corner needs an
                    // entry.
                    if (SubDVertexClassifications[polyVertex] == null)
                    {
                        continue;
                    }
                    var polyEndVertex = polyEdge.EndVertex;
                    // The end classification may be null; the start is non-null past the check
                    // above.
                    var edgeEndVertexClassification = SubDVertexClassifications[polyEndVertex];
                    var edgeStartVertexClassification = SubDVertexClassifications[polyVertex];
                    if (edgeStartVertexClassification.EntityType == IwBrepEntityType.Edge
                        || edgeStartVertexClassification.EntityType == IwBrepEntityType.Vertex)
                    {
                        edgeCrossing.Add(polyEdge); // Record that the start vertex lies on an edge or vertex of the brep.
                    }
                    // Both ends on model faces, but different ones, means the edge crosses a model
                    // boundary between them.
                    if (edgeEndVertexClassification != null
                        && edgeStartVertexClassification.EntityType == IwBrepEntityType.Face
                        && edgeEndVertexClassification.EntityType == IwBrepEntityType.Face
                        && edgeStartVertexClassification.Entity != edgeEndVertexClassification.Entity
                        )
                    {
                        usedPolyEdges.Add(polyEdge);
                    }
                }
                // If this face has only one edge it crosses and the other vertex is on an edge of the BREP
                if (usedPolyEdges.Size == 1 && edgeCrossing.Size == 1)
                {
                    var stratTween = usedPolyEdges[0];
                    // The midpoint of the crossing edge is where the model-edge search starts.
                    var intr = stratTween.Evaluate(0.5);
                    // The midpoint is searched for model edges within twice the edge length, wide
                    // enough to reach an edge lying anywhere along the crossing edge.
                    LTClassification snapInfo = MeshPrep.ClosestPointWithShapeEdges(intr, stratTween.Length() * 2.0);
                    if (snapInfo != null)
                    {
                        IwVector3d pointCrossingEdge = snapInfo.EvaluatePoint();
                        double distToStart = pointCrossingEdge.DistanceBetween(stratTween.StartPoint);
                        double distToEnd = pointCrossingEdge.DistanceBetween(stratTween.EndPoint);
                        // distToLamina is measured from the model-edge point to the edge midpoint.
                        double distToLamina = pointCrossingEdge.DistanceBetween(intr);
                        // If the snap point is nearer the edge midpoint than either vertex, the edge is
                        // split there. Otherwise the closer vertex is moved onto the model edge
                        // and reclassified.
                        if (distToLamina < distToStart && distToLamina < distToEnd)
                        {
                            // Example: an edge of length 2 with the model-edge point 0.2 from the
                            // midpoint, 0.8 from the start and 1.2 from the end is split there; at
                            // 0.9 from the midpoint and 0.1 from the start, the start vertex moves
                            // instead.
                            IwPolyEdge newTArrayEdge;
                            IwPolyVertex newVert;
                            result.MakeVertexSplitPolyEdge(stratTween, pointCrossingEdge, out newTArrayEdge, out newVert);
                            // The new vertex gets the same snap result, and its edge is recorded
                            // so the face has two model-edge corners and is cut in the block
                            // below.
                            SubDVertexClassifications.Add(newVert, snapInfo);
                            edgeCrossing.Add(newTArrayEdge);
                        }
                        else if (distToStart < distToEnd)
                        {
                            stratTween.StartVertex.Point = pointCrossingEdge;
                            // Remove then Add replaces the entry; Add alone would throw because
                            // the key is already present.
                            SubDVertexClassifications.Remove(stratTween.StartVertex);
                            SubDVertexClassifications.Add(stratTween.StartVertex, snapInfo);
                        }
                        else
                        {
                            stratTween.EndVertex.Point = pointCrossingEdge;
                            SubDVertexClassifications.Remove(stratTween.EndVertex);
                            SubDVertexClassifications.Add(stratTween.EndVertex, snapInfo);
                        }
                    }
                }
                // Connect the two vertices that lie on brep edges.
                if (edgeCrossing.Size == 2)
                {
                    // Only exactly two recorded corners are joined; with three or more nothing is
                    // cut.
                    IwPolyVertex key = edgeCrossing[0].StartVertex;
                    IwPolyVertex key2 = edgeCrossing[1].StartVertex;
                    // An existing edge between the two vertices means the face is already divided
                    // there.
                    key.FindPolyEdgeBetween(key2, out IwPolyEdge outEdge);
                    if (outEdge == null)
                    {
                        IwPolyEdge newPolyEdge;
                        IwPolyLoop newPolyLoop; IwPolyFace newPolyFace;
                        // MakeManifoldEdge is given the two recorded edges and joins their start
                        // vertices, cutting the face in two.
                        edgeCrossing[0].PolyFace.MakeManifoldEdge(edgeCrossing[0], edgeCrossing[1], false, out newPolyEdge, out newPolyLoop, out newPolyFace, false);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the classification, which also re-snaps vertices near model geometry, then
        /// smooths only vertices that are neither near a pentagon corner from GetTEdges nor on a
        /// model edge or vertex.
        /// </summary>
        internal void SmoothSubDResult(IwPolyBrep result, double edgeSize)
        {
            SubDVertexClassifications = ComputeSubDBrepClassifications(result);
            var creases = GetTEdges(result);
            HashSet<IwPolyVertex> vertsTouchingSubDCreases = new();
            foreach (var crease in creases)
            {
                // For each such edge its two ends and the start of the preceding edge are held:
                // three corners of the pentagon around the valence-3 vertex.
                vertsTouchingSubDCreases.Add(crease.StartVertex);
                vertsTouchingSubDCreases.Add(crease.EndVertex);
                vertsTouchingSubDCreases.Add(crease.CWPolyEdge.StartVertex);
            }
            IwTArray<IwPolyVertex> regularSmoothedVerts = new();
            var resultVerts = result.GetPolyVertices();
            foreach (var v in resultVerts)
            {
                if (vertsTouchingSubDCreases.Contains(v))
                    continue;
                // Every vertex has an entry here, because the dictionary was rebuilt at the top of
                // this method.
                var cl = SubDVertexClassifications[v];
                if (cl != null && (cl.EntityType == IwBrepEntityType.Edge || cl.EntityType == IwBrepEntityType.Vertex))
                {
                    continue;
                }
                regularSmoothedVerts.Add(v);
            }
            var refMesh = new IwMeshClassReferenceGeometryContainer(this.Mesh);
            // Example: edgeSize 5.0 gives 0.05 as the length passed to the smoother; 10 and the
            // reference wrapper around Mesh are passed as they stand.
            double lengthToSmoothTowards = edgeSize / 100.0;
            IwMeshSmoother.SmoothVerticesAveraging(regularSmoothedVerts, lengthToSmoothTowards, 10, null, refMesh);
        }

        /// <summary>
        /// Clears all SubD attributes on vertices and edges, rebuilds creases from
        /// SubDVertexClassifications, then removes the longest edge of each triangle whose three
        /// sides are all creased.
        /// </summary>
        internal void PutCreasesOnResult(IwPolyBrep result)
        {
            IwTArray<IwPolyVertex> resultVerts = result.GetPolyVertices();
            IwTArray<IwPolyEdge> resultEdges = result.GetPolyEdges();
            // Clear out existing crease attributes on both the verts and edges first..
            foreach (var edge in resultEdges)
            {
                edge.RemoveSubDAttribute();
            }
            foreach (var vert in resultVerts)
            {
                vert.RemoveSubDAttribute();
            }
            // One attribute instance is shared by every creased edge.
            var creaseAttribute = new EdgeSubDAttr();
            creaseAttribute.CreaseStrength = 100;
            creaseAttribute.Style = EdgeSubDStyle.Crease;
            foreach (var edge in resultEdges)
            {
                var start = edge.StartVertex;
                var end = edge.EndVertex;
                var startClassification = SubDVertexClassifications[start];
                // An edge is creased only when both ends lie on a model edge or vertex; a null or
                // face classification at either end skips it.
                if (startClassification == null || startClassification.EntityType == IwBrepEntityType.Face)
                {
                    continue;
                }
                var endClassification = SubDVertexClassifications[end];
                if (endClassification == null || endClassification.EntityType == IwBrepEntityType.Face)
                {
                    continue;
                }
                // Ends on two different model edges only raise a message; the crease is added in
                // both branches.
                if (startClassification.EntityType == IwBrepEntityType.Edge && endClassification.EntityType == IwBrepEntityType.Edge)
                {
                    if (startClassification.Entity != endClassification.Entity)
                    {
                        IwAssert.Message("Possible problem in PutCreasesOnResult");
                    }
                    edge.AddSubDAttribute(creaseAttribute);
                }
                else
                {
                    edge.AddSubDAttribute(creaseAttribute);
                }
                // Ends classified on a model vertex also get a vertex crease of strength 100,
                // added each time one of that vertex's edges passes the tests above.
                if (startClassification.EntityType == IwBrepEntityType.Vertex)
                {
                    VertexSubDAttr subDVertexCreaseAttribute = new VertexSubDAttr();
                    subDVertexCreaseAttribute.CreaseStrength = 100;
                    start.AddSubDAttribute(subDVertexCreaseAttribute);
                }
                if (endClassification.EntityType == IwBrepEntityType.Vertex)
                {
                    VertexSubDAttr subDVertexCreaseAttribute = new VertexSubDAttr();
                    subDVertexCreaseAttribute.CreaseStrength = 100;
                    end.AddSubDAttribute(subDVertexCreaseAttribute);
                }
            }
            var polyFaces = result.GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new();
            foreach (var polyFace in polyFaces)
            {
                // Only triangles are examined; faces with more edges are skipped.
                if (polyFace.GetNumberOfPolyEdges() > 3)
                    continue;
                polyFace.GetPolyEdges(polyEdges);
                int creaseCount = 0;
                foreach (var polyEdge in polyEdges)
                {
                    if (polyEdge.IsSubDCrease(out double junk))
                    {
                        creaseCount++;
                    }
                }
                // Example: a fully creased triangle with sides 1, 1 and 1.4 loses the 1.4 side and
                // merges with the face across it; a triangle with only two creased sides is left
                // as is.
                if (creaseCount != 3)
                    continue;
                double longestEdgeLength = 0.0;
                IwPolyEdge longestEdge = null;
                foreach (var polyEdge in polyEdges)
                {
                    double edgeiCheckLength = polyEdge.Length();
                    if (edgeiCheckLength > longestEdgeLength)
                    {
                        longestEdgeLength = edgeiCheckLength;
                        longestEdge = polyEdge;
                    }
                }
                if (longestEdge != null)
                {
                    result.RemoveEdgeBetweenCoplanarFaces(longestEdge, true, null);
                }
            }
        }

        /// <summary>
        /// First mapping wins: a vertex already present keeps its brep vertex and later calls are
        /// ignored.
        /// </summary>
        internal void AddVertexRelationship(Dictionary<IwPolyVertex, IwVertex> vertexMap, IwPolyVertex vert, IwVertex brepVert)
        {
            if (vertexMap.ContainsKey(vert))
            {
                return;
            }
            vertexMap.Add(vert, brepVert);
        }

        /// <summary>
        /// Moves the vertex shared with the preceding boundary edge back onto their common model
        /// curve when the two lengths differ by more than a factor of 1.2, using attribute 325 read
        /// as BrepConstraintAttribute.
        /// </summary>
        internal void FixPreviousLaminaEdgeOnSameCurve(IwPolyEdge currentLamina, IwBrep referenceGeometry)
        {
            // A creased start vertex stays where it is.
            if (currentLamina.StartVertex.IsSubDCrease(out double junk))
                return;
            IwPolyEdge lamina2 = currentLamina.PreviousLaminaEdge();
            if (lamina2 == null)
            {
                return;
            }
            double l1 = currentLamina.Length();
            double l2 = lamina2.Length();
            // Ratios strictly between 0.9 and 1.1 return here; ratios between 1.1 and 1.2 pass
            // this test but fail the 1.2 test below, so they cause no move either.
            double clengthVer = l1 / l2;
            const double ignorableDiff = 0.1;
            if (clengthVer > 1 - ignorableDiff && clengthVer < 1 + ignorableDiff)
                return;
            BrepConstraintAttribute brepAttribute1 = currentLamina.FindAttribute(325) as BrepConstraintAttribute;
            BrepConstraintAttribute brepAttribute2 = lamina2.FindAttribute(325) as BrepConstraintAttribute;
            BrepConstraintAttribute brepAttribute1Start = currentLamina.StartVertex.FindAttribute(325) as BrepConstraintAttribute;
            // A start vertex constrained to a model vertex stays on it.
            if (brepAttribute1Start != null && brepAttribute1Start.PointVertexID != 0)
                return;
            if (brepAttribute1 == null || brepAttribute2 == null)
            {
                return;
            }
            // Both edges must be constrained to the same model curve edge.
            if (brepAttribute1.CurveEdgeID != brepAttribute2.CurveEdgeID)
                return;
            var edge1 = referenceGeometry.GetEdgeFromID(brepAttribute2.CurveEdgeID);
            if (l1 > 1.2 * l2 || l2 > 1.2 * l1)
            {
                // Worked example on a line: previous edge from 0 to 1, current from 1 to 4. (4 +
                // 0) / 2 = 2, then (2 + 1) / 2 = 1.5, so the shared vertex moves to the curve
                // point nearest 1.5 and the lengths become 1.5 and 2.5.
                IwVector3d searchPoint = ((currentLamina.EndPoint + lamina2.StartPoint) / 2.0 + currentLamina.StartPoint) / 2.0;
                edge1.ClosestPoint(searchPoint, out bool success1, out double edge1Param, out double tolerance);
                // When the projection fails the vertex keeps its place.
                if (success1 == true)
                {
                    IwVector3d edgeMovedToPoint;
                    edge1.Curve.EvaluatePoint(edge1Param, out edgeMovedToPoint);
                    currentLamina.StartVertex.Point = edgeMovedToPoint;
                }
            }
        }

        /// <summary>
        /// Mirror of FixPreviousLaminaEdgeOnSameCurve for the end vertex shared with the following
        /// boundary edge, with the same ratio tests and constraint checks.
        /// </summary>
        internal void FixNextLaminaEdgeOnSameCurve(IwPolyEdge currentLamina, IwBrep referenceGeometry)
        {
            if (currentLamina.EndVertex.IsSubDCrease(out double junk))
                return;
            IwPolyEdge lamina2 = currentLamina.NextLaminaEdge();
            if (lamina2 == null)
            {
                return;
            }
            double l1 = currentLamina.Length();
            double l2 = lamina2.Length();
            double clengthVer = l1 / l2;
            const double ignorableDiff = 0.1;
            if (clengthVer > 1 - ignorableDiff && clengthVer < 1 + ignorableDiff)
                return;
            BrepConstraintAttribute brepAttribute1 = currentLamina.FindAttribute(325) as BrepConstraintAttribute;
            BrepConstraintAttribute brepAttribute2 = lamina2.FindAttribute(325) as BrepConstraintAttribute;
            BrepConstraintAttribute brepAttribute1Start = currentLamina.EndVertex.FindAttribute(325) as BrepConstraintAttribute;
            if (brepAttribute1Start != null && brepAttribute1Start.PointVertexID != 0)
                return;
            if (brepAttribute1 == null || brepAttribute2 == null)
            {
                return;
            }
            if (brepAttribute1.CurveEdgeID != brepAttribute2.CurveEdgeID)
                return;
            var edge1 = referenceGeometry.GetEdgeFromID(brepAttribute2.CurveEdgeID);
            if (l1 > 1.2 * l2 || l2 > 1.2 * l1)
            {
                // Example: outer ends at 0 and 4 with the shared vertex at 3 give ((0 + 4) / 2 +
                // 3) / 2 = 2.5 as the search point.
                IwVector3d searchPoint = ((currentLamina.StartPoint + lamina2.EndPoint) / 2.0 + currentLamina.EndPoint) / 2.0;
                edge1.ClosestPoint(searchPoint, out bool success1, out double edge1Param, out double tolerance);
                if (success1 == true)
                {
                    IwVector3d edgeMovedToPoint;
                    edge1.Curve.EvaluatePoint(edge1Param, out edgeMovedToPoint);
                    currentLamina.EndVertex.Point = edgeMovedToPoint;
                }
            }
        }

        /// <summary>
        /// Collapses short two-edge steps next to constrained boundary edges.
        /// </summary>
        internal void RemoveValence2VerticesAdjacentToLaminaBoundary(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            // Remove T vertices on the lamina boundary
            IwTArray<IwPolyEdge> allLaminates = new();
            poly.GetLaminaEdges(allLaminates);
            foreach (var lamina in allLaminates)
            {
                if ((lamina.FindAttribute(325) as BrepConstraintAttribute == null))
                {
                    continue;
                }
                // polyEdgeStart is the next edge of the lamina's face, starting at the lamina's
                // end vertex.
                var polyEdgeStart = lamina.CCWPolyEdge;
                if (!polyEdgeStart.IsManifold())
                    continue;
                // A valence-2 end vertex joins only this edge and the one after it.
                if (polyEdgeStart.EndVertex.ComputeValence() == 2)
                {
                    var polyEdgeStartSecond = polyEdgeStart.CCWPolyEdge;
                    double dist = polyEdgeStart.StartPoint.DistanceBetween(polyEdgeStartSecond.EndPoint);
                    // Example: with SubDEdgeLength 1.0 and two collinear edges of 0.5, the span is
                    // 1.0 < 1.1, so polyEdgeStart is squeezed into its start vertex.
                    if (dist < SubDEdgeLength * 1.1)
                    {
                        poly.SqueezeEdge(polyEdgeStart, polyEdgeStart.StartVertex);
                    }
                }

            }
        }

        /// <summary>
        /// At boundary vertices joining curve-constrained boundary edges, clears interior edges
        /// when the local pattern is irregular, then removes struts.
        /// </summary>
        internal void RemoveProblematicEdgesAroundLaminaBoundary(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> allEdgesScheduledForRemoval = new();
            IwTArray<IwPolyEdge> allLaminaVertexEdges = new();
            IwTArray<IwPolyEdge> allLaminates = new();
            poly.GetLaminaEdges(allLaminates);
            foreach (var lamina in allLaminates)
            {
                // The lamina must be constrained to a curve edge, its previous boundary edge must
                // carry a constraint, and its start vertex must be constrained to a curve or a
                // model vertex.
                if (!((lamina.FindAttribute(325) as BrepConstraintAttribute) is BrepConstraintAttribute constraint && constraint.CurveEdgeID != 0))
                    continue;
                var lamina2 = lamina.PreviousLaminaEdge();
                if (lamina2 == null)
                    continue;
                if (!((lamina2.FindAttribute(325) as BrepConstraintAttribute) is BrepConstraintAttribute))
                    continue;
                var constraint2 = lamina.StartVertex.FindAttribute(325) as BrepConstraintAttribute;
                if (constraint2 == null)
                    continue;
                if (constraint2.CurveEdgeID == 0 && constraint2.PointVertexID == 0)
                    continue;
                bool removeCandidate = false;
                // A vertex is a candidate when its lamina face is not a quad, when it has other
                // than one manifold starting edge, or when its left and right corner angles differ
                // by more than 20 percent.
                if (lamina.PolyFace.GetNumberOfPolyEdges() != 4)
                {
                    removeCandidate = true;
                }
                lamina.StartVertex.GetStartingPolyEdges(allLaminaVertexEdges);
                int manifoldCount = 0;
                foreach (var edgeiii in allLaminaVertexEdges)
                {
                    if (edgeiii.IsManifold())
                    {
                        manifoldCount++;
                    }
                }
                if (manifoldCount != 1)
                {
                    removeCandidate = true;
                }
                double angleOnLeft = lamina.CalculatePositiveCCWAngleDeg();
                IwPolyEdge oppositeGuys = lamina.CWPolyEdge.Radial;
                if (oppositeGuys != null && oppositeGuys.IsManifold())
                {
                    double angleOnRight = oppositeGuys.CalculatePositiveCCWAngleDeg();
                    var quotinet = angleOnLeft / angleOnRight;
                    // Example: 90 degrees on the left and 120 on the right give 0.75, below 0.8,
                    // so the vertex is a candidate; 100 against 110 gives about 0.91 and passes.
                    if (quotinet < .8 || quotinet > 1.2)
                    {
                        removeCandidate = true;
                    }
                }
                if (removeCandidate)
                {
                    // Every manifold edge leaving a candidate vertex is scheduled.
                    foreach (var edge3 in allLaminaVertexEdges)
                    {
                        if (edge3.IsManifold())
                        {
                            allEdgesScheduledForRemoval.Add(edge3);
                        }
                    }
                }
            }
            // The set then grows by one ring: manifold edges leaving the far end of each scheduled
            // edge are added, skipping any whose radial is already present.
            HashSet<IwPolyEdge> removeIsthmas = new();
            foreach (var removalCand in allEdgesScheduledForRemoval)
            {
                removeIsthmas.Add(removalCand);
                removalCand.EndVertex.GetStartingPolyEdges(allLaminaVertexEdges);
                foreach (var topEdge in allLaminaVertexEdges)
                {
                    if (topEdge.IsManifold() && !removeIsthmas.Contains(topEdge.Radial)) // Skip adding the radial of an edge already scheduled.
                    {
                        removeIsthmas.Add(topEdge);
                    }
                }
            }
            // Edges disposed as a side effect of an earlier removal are skipped.
            foreach (IwPolyEdge isthma in removeIsthmas)
            {
                if (isthma.IsDisposed)
                    continue;
                poly.RemoveEdgeBetweenCoplanarFaces(isthma, true, null);
            }
            // Removal can leave edges with the same face on both sides; these are cleared next.
            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Removes struts: manifold edges between two interior vertices whose two halves belong to
        /// the same face.
        /// </summary>
        internal void DeleteIsthmasAndStrutEdges(IwPolyBrep poly)
        {
            var strutEdgesScheduledForRemoval = new HashSet<IwPolyEdge>();
            var polyEdges = poly.GetPolyEdges();
            strutEdgesScheduledForRemoval.Clear();
            // Remove Struts
            foreach (var polyEdge in polyEdges)
            {
                if (!polyEdge.IsManifold())
                    continue;
                if (polyEdge.StartVertex.IsLaminaVertex()
                   || polyEdge.EndVertex.IsLaminaVertex())
                    continue;
                // Both halves on the same face means the edge lies inside a single face rather
                // than between two.
                if (polyEdge.PolyFace != polyEdge.Radial.PolyFace)
                    continue;
                // Only one half of each radial pair is scheduled.
                if (!strutEdgesScheduledForRemoval.Contains(polyEdge.Radial))
                    strutEdgesScheduledForRemoval.Add(polyEdge);
            }
            // Remove the edges scheduled for deletion.
            foreach (IwPolyEdge isthma in strutEdgesScheduledForRemoval)
            {
                if (isthma.IsDisposed)
                    continue;
                poly.RemoveEdgeBetweenCoplanarFaces(isthma, true, null);
            }
        }

        /// <summary>
        /// Three passes along the open boundary: grow an inward strut at corners between two
        /// boundary edges on the same model curve, remove interior edges that a strut tip nearly
        /// touches, then slide the vertices beside each boundary edge until its opposite side
        /// roughly matches it. laminaEdgeBinormals must contain each boundary edge used in the
        /// first pass.
        /// </summary>
        internal void MakeStrutEdgesOnEmptyLaminaEdges(IwPolyBrep poly, Dictionary<IwPolyEdge, IwVector3d> laminaEdgeBinormals)
        {
            IwTArray<IwPolyEdge> allLaminaVertexEdges = new();
            IwTArray<IwPolyEdge> allLaminates = new();
            poly.GetLaminaEdges(allLaminates);
            foreach (var lamina in allLaminates)
            {
                IwPolyVertex startPoint = lamina.StartVertex;
                IwPolyEdge edgeCW = lamina.CWPolyEdge;
                // Only corners where the previous edge in the face is also a boundary edge are
                // handled.
                if (edgeCW.IsLamina())
                {
                    // lamina2 and lamina2CCW are the boundary neighbours one step further on, or
                    // null when those edges are not boundary edges.
                    IwPolyEdge lamina2 = edgeCW.CWPolyEdge;
                    if (!lamina2.IsLamina())
                        lamina2 = null;
                    IwPolyEdge lamina2CCW = lamina.CCWPolyEdge;
                    if (!lamina2CCW.IsLamina())
                        lamina2CCW = null;
                    if ((lamina.FindAttribute(325) is BrepConstraintAttribute constraint1) && (constraint1.CurveEdgeID != 0))
                    {
                        BrepConstraintAttribute constraint2 = startPoint.FindAttribute(325) as BrepConstraintAttribute;
                        // The corner vertex must lie on the same curve or on a model vertex.
                        if (constraint2.CurveEdgeID == constraint1.CurveEdgeID || constraint2.PointVertexID != 0)
                        {
                            double minTriangleEdge = Math.Min(lamina.Length(), edgeCW.Length());
                            if (lamina2 != null)
                            {
                                minTriangleEdge = Math.Min(minTriangleEdge, 1.5 * lamina2.Length());
                            }
                            if (lamina2CCW != null)
                            {
                                minTriangleEdge = Math.Min(minTriangleEdge, 1.5 * lamina2CCW.Length());
                            }
                            // The strut length used from here on is SubDEdgeLength.
                            minTriangleEdge = SubDEdgeLength;

                            // The two edges' unit binormals are averaged and re-unitized for the
                            // inward direction; an edge missing from the map makes the lookup
                            // throw KeyNotFoundException.
                            var edgeEdgeAvgBinormal = (laminaEdgeBinormals[lamina] + laminaEdgeBinormals[edgeCW]) / 2.0;
                            edgeEdgeAvgBinormal.Unitize();
                            IwVector3d searchPoint = startPoint.Point + minTriangleEdge * edgeEdgeAvgBinormal;
                            // The raw point is projected onto Mesh; on failure the unprojected
                            // point is kept.
                            this.Mesh.ClosestPoint(searchPoint, poly.Tolerance, out bool mprojSuccess2, out IwVector3d result);
                            if (mprojSuccess2)
                                searchPoint = result;
                            double distRemaining = searchPoint.DistanceBetween(startPoint.Point);
                            int attempts = 0;
                            // Projection can pull the point back toward the corner, so each retry
                            // aims from the corner through the projected point, steps out
                            // SubDEdgeLength again and re-projects, stopping at 90 percent or
                            // after 10 attempts. Example: length 1.0 projected to 0.7 triggers a
                            // retry.
                            while (distRemaining < .9 * minTriangleEdge)
                            {
                                attempts++;
                                if (attempts > 10)
                                {
                                    break;
                                }
                                var improvementFinder = searchPoint - startPoint.Point;
                                improvementFinder.Unitize();
                                searchPoint = startPoint.Point + minTriangleEdge * improvementFinder;
                                this.Mesh.ClosestPoint(searchPoint, poly.Tolerance, out mprojSuccess2, out result);
                                if (mprojSuccess2)
                                    searchPoint = result;
                                distRemaining = searchPoint.DistanceBetween(startPoint.Point);
                                if (distRemaining < .9 * minTriangleEdge)
                                {
                                    IwAssert.Message("Possible issue");
                                }
                            }
                            // A new vertex is placed as a single-vertex loop inside the lamina
                            // face and then joined to the corner, which forms the strut.
                            lamina.PolyFace.MakeSingleVertexLoop(searchPoint, poly.Tolerance, out IwPolyVertex newPolyVertex, out IwPolyEdge newPolyEdge, out IwPolyLoop newIwPolyLoop);
                            lamina.PolyFace.MakeEdgeToSingleVertexLoop(startPoint, newPolyVertex, true, out IwPolyEdge _);
                        }
                    }
                }
            }
            // Second pass: a strut tip is an interior valence-1 vertex at the end of the edge
            // following a boundary edge.
            HashSet<IwPolyEdge> failedIsthmasAndSneakyEdgesToDelete = new();
            poly.GetLaminaEdges(allLaminates);
            foreach (var lamina in allLaminates)
            {
                var lamina2 = lamina.CCWPolyEdge;
                if (lamina2.EndVertex.IsLaminaVertex() == false
                    && lamina2.EndVertex.ComputeValence() == 1)
                {
                    var dist2 = lamina2.Length();
                    var evalPoint = lamina2.EndPoint;
                    lamina.PolyFace.GetPolyEdges(allLaminaVertexEdges);
                    foreach (var mEdge in allLaminaVertexEdges)
                    {
                        if (mEdge.IsManifold()
                            && mEdge.PolyFace != mEdge.Radial.PolyFace
                            && !mEdge.StartVertex.IsLaminaVertex()
                            && !mEdge.EndVertex.IsLaminaVertex()
                            )
                        {
                            // SegmentPointDistance gives the tip's distance to each non-strut edge
                            // between interior vertices in the same face.
                            IwGeometryUtilities.SegmentPointDistance(mEdge.StartPoint, mEdge.EndPoint, evalPoint, out double paramDistOnTargetLinish, out double paramDistOnTargetLine);
                            // Edges nearer the tip than half the strut's length are scheduled, one
                            // half per radial pair; example: with a strut of 1.0, an edge 0.3 away
                            // is scheduled.
                            if (paramDistOnTargetLinish < dist2 / 2 && !failedIsthmasAndSneakyEdgesToDelete.Contains(mEdge.Radial))
                            {
                                failedIsthmasAndSneakyEdgesToDelete.Add(mEdge);
                            }
                        }
                    }
                }
            }
            foreach (var edge in failedIsthmasAndSneakyEdgesToDelete)
            {
                poly.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
            }
            // The struts themselves are then removed.
            DeleteIsthmasAndStrutEdges(poly);

            // Move vertices next to lamina edges to nicer spots
            allLaminaVertexEdges = new();
            poly.GetLaminaEdges(allLaminaVertexEdges);
            foreach (var lameEdge in allLaminaVertexEdges)
            {
                // Third pass, at most 20 rounds per boundary edge.
                int l = 0;
                while (true)
                {
                    ++l;
                    if (l > 20)
                        break;
                    IwVector3d desiredResults = lameEdge.CCWVector;
                    IwVector3d totalSoFar = lameEdge.CWPolyEdge.StartPoint;
                    // currentSoFar is the side opposite the boundary edge, from the previous
                    // edge's start to the next edge's end, compared with the boundary edge's
                    // CCWVector.
                    IwVector3d currentSoFar = lameEdge.CCWPolyEdge.EndPoint - totalSoFar;
                    bool d1 = false;
                    // d1 flags an opposite side pointing backward; d2 flags one longer than 1.5
                    // times, or shorter than two thirds of, the boundary edge.
                    if (currentSoFar.Dot(desiredResults) < 0.0)
                    {
                        d1 = true;
                    }
                    bool d2 = false;
                    if (currentSoFar.Length() > 1.5 * desiredResults.Length() || 1.5 * currentSoFar.Length() < desiredResults.Length())
                    {
                        d2 = true;
                    }

                    if (d1 == true || d2 == true)
                    {
                        double s = lameEdge.CWPolyEdge.Length();
                        double t = lameEdge.CCWPolyEdge.Length();
                        // Example: sides s = 2 and t = 1 give subt 0.5, so the previous edge's
                        // start moves to its midpoint and both sides measure 1.
                        if (s > t * 1.1)
                        {
                            double subt = t / s;
                            double subtSuface = 1 - subt;
                            lameEdge.CWPolyEdge.StartVertex.Point = lameEdge.CWPolyEdge.Evaluate(subtSuface);
                        }
                        else if (t > s * 1.1)
                        {
                            double subt = s / t;
                            lameEdge.CCWPolyEdge.EndVertex.Point = lameEdge.CCWPolyEdge.Evaluate(subt);
                        }
                        // Both side vertices are then pulled 20 percent toward the boundary edge,
                        // so sides of 1 become 0.8 in that round.
                        lameEdge.CWPolyEdge.StartVertex.Point = lameEdge.CWPolyEdge.Evaluate(0.2);
                        lameEdge.CCWPolyEdge.EndVertex.Point = lameEdge.CCWPolyEdge.Evaluate(0.8);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        internal void RemoveTrianglesInsideLargeFaces(IwPolyBrep poly)
        {
            // From each large face get its polyedges.  From each polyedge get the radial face.  If it is a triangle, remove the edge between the triangle 
            //  and the face.
            IwTArray<IwPolyFace> polyFaces = poly.GetPolyFaces();
            IwTArray<IwPolyEdge> stContainerOne = new();
            IwTArray<IwPolyEdge> stContainerTwo = new();
            HashSet<IwPolyEdge> removeTheseEdges = new();
            foreach (var polyFace in polyFaces)
            {
                // Faces with fewer than six edges are skipped; the triangle across an edge must
                // touch no boundary edge or boundary vertex, and DeleteIsthmasAndStrutEdges runs
                // after the removals.
                if (polyFace.GetNumberOfPolyEdges() < 6)
                    continue;
                polyFace.GetPolyEdges(stContainerOne);
                foreach (var polyEdge4 in stContainerOne)
                {
                    if (polyEdge4.IsLamina())
                        continue;
                    var radial = polyEdge4.Radial;
                    if (radial.PolyFace.GetNumberOfPolyEdges() != 3)
                        continue;
                    radial.PolyFace.GetPolyEdges(stContainerTwo);
                    bool s2 = false;
                    foreach (var poly2Edge in stContainerTwo)
                    {
                        // Any boundary edge, or any boundary start vertex, on the triangle
                        // excludes it.
                        if (poly2Edge.IsLamina() || poly2Edge.StartVertex.IsLaminaVertex())
                        {
                            s2 = true;
                        }
                    }
                    // The radial check keeps only one half of a pair in the set.
                    if (!s2 && !removeTheseEdges.Contains(radial))
                        removeTheseEdges.Add(polyEdge4);
                }
            }
            IwTArray<IwPolyEdge> resultingEdgesLeftover = new();
            foreach (var edge in removeTheseEdges)
            {
                poly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(edge, true, resultingEdgesLeftover);
            }
            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Merges a face of six or more edges with a neighbour of five or more when they share at
        /// least two edges, unless both faces have a boundary edge.
        /// </summary>
        internal void CombineAdjacentLargeFaces(IwPolyBrep poly)
        {
            IwTArray<IwPolyFace> polyFaces = poly.GetPolyFaces();
            IwTArray<IwPolyEdge> stContainerOne = new();
            IwTArray<IwPolyEdge> stContainerTwo = new();
            HashSet<IwPolyEdge> remainingEdge = new();
            foreach (var polyFace in polyFaces)
            {
                if (polyFace.GetNumberOfPolyEdges() < 6)
                    continue;
                polyFace.GetPolyEdges(stContainerOne);
                // junk3 records whether the large face has any boundary edge.
                bool junk3 = false;
                foreach (var polyEdge4 in stContainerOne)
                {
                    if (polyEdge4.IsLamina())
                    {
                        junk3 = true;
                    }
                }
                foreach (var polyEdge4 in stContainerOne)
                {
                    if (polyEdge4.IsManifold() == false || polyEdge4.Radial.PolyFace.GetNumberOfPolyEdges() < 5)
                        continue;
                    bool b1 = false;
                    polyEdge4.Radial.PolyFace.GetPolyEdges(stContainerTwo);
                    int size = 0;
                    // size counts the neighbour's edges whose other side is this face; two or more
                    // make the pair a merge candidate.
                    foreach (var poly2Edge in stContainerTwo)
                    {
                        if (poly2Edge.IsLamina())
                        {
                            b1 = true;
                        }
                        else if (poly2Edge.Radial.PolyFace == polyFace)
                        {
                            size = size + 1;
                        }
                    }
                    // Pairs where both faces have a boundary edge stay separate.
                    if (!(b1 && junk3))
                    {
                        if (size >= 2)
                        {
                            if (!remainingEdge.Contains(polyEdge4.Radial))
                                remainingEdge.Add(polyEdge4);
                        }
                    }
                }
            }
            IwTArray<IwPolyEdge> resultingEdgesLeftover = new();
            foreach (var polyEdge in remainingEdge)
            {
                poly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(polyEdge, true, resultingEdgesLeftover);
            }
            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Reports problems through IwAssert.Message only; the poly is not changed.
        /// </summary>
        internal void ValidatePoly(IwPolyBrep poly)
        {
            IwAssert.Message("Validate Poly");
            if (poly.GetNonManifoldEdges().Size > 0)
            {
                IwAssert.Message("Non-Manifold Edges");
            }
            if (poly.FindZeroLengthEdges().Size > 0)
            {
                IwAssert.Message("Zero Length Edges");
            }
            if (poly.FindDegenerateFaces().Size > 0)
            {
                IwAssert.Message("Degenerate Faces");
            }
        }

        /// <summary>
        /// Binormals are captured before any edit, so MakeStrutEdgesOnEmptyLaminaEdges reads
        /// directions of the boundary edges as they were before the steps below.
        /// </summary>
        internal void MakeLaminaBoundariesNiceQuads(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            Dictionary<IwPolyEdge, IwVector3d> lameEdgeBinormals = new();
            IwTArray<IwPolyEdge> lameEdges = new();
            poly.GetLaminaEdges(lameEdges);
            foreach (var lameEdge in lameEdges)
            {
                var laminaFaceNormal = lameEdge.PolyFace.GetNormal(true);
                var edgeEdgeBinormal = lameEdge.ComputeBinormal();
                edgeEdgeBinormal.Unitize();
                lameEdgeBinormals.Add(lameEdge, edgeEdgeBinormal);
            }
            Gfx.Show(false);
            // Order: clear irregular edges at constrained corners, collapse valence-2 steps, merge
            // large neighbours, drop inner triangles, grow and connect struts, drop inner
            // triangles again, pave what stays large, then remove degenerate faces with 360.0.
            RemoveProblematicEdgesAroundLaminaBoundary(poly, referenceGeometry);
            RemoveValence2VerticesAdjacentToLaminaBoundary(poly, referenceGeometry);
            CombineAdjacentLargeFaces(poly);
            RemoveTrianglesInsideLargeFaces(poly);
            MakeStrutEdgesOnEmptyLaminaEdges(poly, lameEdgeBinormals);
            ConnectStrutEdgesOnBoundaries(poly);
            RemoveTrianglesInsideLargeFaces(poly);
            FillInNSidedFaces(poly);
            poly.RemoveDegenerateFaces(360.0);
        }

        /// <summary>
        /// Repeatedly cuts a triangle off faces with five or more edges where an edge meets its
        /// predecessor at an angle below maxCornerAngle, rescanning until a pass makes no cut.
        /// </summary>
        internal void FillInNSidedCornersWithTriangles(IwPolyBrep poly, double maxCornerAngle)
        {
            IwTArray<IwPolyEdge> stContainerOne = new();
            var done = false;
            while (!done)
            {
                done = true;
                var polyFaces = poly.GetPolyFaces();
                int count = 0;
                foreach (var polyFace in polyFaces)
                {
                    if (polyFace.GetNumberOfPolyEdges() < 5)
                        continue;
                    polyFace.GetPolyEdges(stContainerOne);
                    foreach (var polyEdge in stContainerOne)
                    {
                        // Example with maxCornerAngle 40: a corner measuring 30 degrees is cut,
                        // one at 50 degrees is skipped.
                        if (polyEdge.CCWVector.AngleBetweenInDegrees(polyEdge.CWPolyEdge.CWVector) >= maxCornerAngle)
                            continue;
                        // An exception from the vertex test, the cut or the zero-length check is
                        // caught and the scan moves to the next edge.
                        try
                        {
                            // When the previous and next edges start at the same vertex, the cut
                            // would join a vertex to itself, so it is skipped.
                            if (polyEdge.CWPolyEdge.StartVertex == polyEdge.CCWPolyEdge.StartVertex)
                                continue;
                            count++;
                            // The cut joins the start of the previous edge to the start of the
                            // next one, leaving the previous edge and this edge in a triangle.
                            polyFace.MakeManifoldEdge(polyEdge.CWPolyEdge, polyEdge.CCWPolyEdge, false, out IwPolyEdge polyV2, out IwPolyLoop _, out IwPolyFace _, false);
                            if (poly.FindZeroLengthEdges().Size > 0)
                            {
                                IwAssert.Fails();
                            }
                            // One cut per face per pass: the inner loop stops after a cut and
                            // another pass is requested.
                            done = false;
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paves regions of faces with six or more edges. Corners under 40 degrees are cut first,
        /// the large faces' vertices are projected onto Mesh, then each large face grows into a
        /// cluster of touching large faces that is repaved with quads from SubdividedMesh, or
        /// requadized in place when paving raises a flag.
        /// </summary>
        internal void FillInNSidedFaces(IwPolyBrep poly)
        {
            FillInNSidedCornersWithTriangles(poly, 40.0);
            IwTArray<IwPolyFace> polyFaces = poly.GetPolyFaces();
            IwTArray<IwPolyFace> largePolyFaces = new();
            HashSet<IwPolyVertex> concavePolyVertices = new();
            IwTArray<IwPolyEdge> concaveEdgeVertexPolyFaces = new();
            // Now find any large faces remaining after these fixes of low-angle cornered faces.
            foreach (var face in polyFaces)
            {
                var faceEdgeCount = face.GetNumberOfPolyEdges();
                if (faceEdgeCount < 6)
                    continue;
                largePolyFaces.Add(face);
                face.GetPolyEdges(concaveEdgeVertexPolyFaces);
                foreach (var edge in concaveEdgeVertexPolyFaces)
                {
                    concavePolyVertices.Add(edge.StartVertex);
                }
            }

            foreach (var vert in concavePolyVertices)
            {
                // Projection onto Mesh at its tolerance; a miss, or a move longer than
                // SubDEdgeLength / 2, is reported and the vertex stays. Example: with
                // SubDEdgeLength 2, a projection 0.8 away snaps and one 1.2 away is reported.
                this.Mesh.ClosestPoint(vert.Point, this.Mesh.Tolerance, out bool mProjSuccess, out IwVector3d mResult);
                if (mProjSuccess == false)
                {
                    IwAssert.Fails("Point Drop Failure in FillInNSidedFaces");
                }
                else
                {
                    double tresh = SubDEdgeLength / 2.0;
                    if (vert.Point.DistanceBetween(mResult) > tresh)
                    {
                        IwAssert.Fails("Point Drop Failure in FillInNSidedFaces");
                    }
                    else
                    {
                        vert.Point = mResult;
                    }
                }
            }

            polyFaces.Dispose();
            polyFaces = poly.GetPolyFaces();
            poly.GetNumberLaminaEdges();
            IwTArray<IwPolyFace> faceIntersectMe = new();
            IwTArray<IwPolyFace> vertexPolyFaces = new();

            // largePolyFaces was collected before any paving; a face that earlier iterations left
            // with fewer than six edges is skipped.
            for (int i = 0; i < largePolyFaces.Size; i++)
            {
                var face = largePolyFaces[i];
                if (face.GetNumberOfPolyEdges() < 6)
                    continue;
                faceIntersectMe.ReSet();
                faceIntersectMe.Add(face);
                var finishedExpanding = false;
                // Any face with more than five edges sharing a vertex with a cluster face joins
                // the cluster, repeated until a round adds none.
                while (!finishedExpanding)
                {
                    finishedExpanding = true;
                    foreach (var face4 in faceIntersectMe)
                    {
                        face4.GetPolyEdges(concaveEdgeVertexPolyFaces);
                        foreach (var edge in concaveEdgeVertexPolyFaces)
                        {
                            edge.StartVertex.GetPolyFaces(vertexPolyFaces);
                            foreach (var potentialInteractor in vertexPolyFaces)
                            {
                                if (potentialInteractor.GetNumberOfPolyEdges() > 5 && !faceIntersectMe.DoesContainElement(potentialInteractor))
                                {
                                    finishedExpanding = false;
                                    faceIntersectMe.Add(potentialInteractor);
                                }
                            }
                        }
                    }
                }
                IwTArray<IwPolyFace> facesToDelete = new();
                double maxEdge = 0.0;
                int originalAndNeighborEdgeCount = 0;
                IwTArray<double> edgeIndex = new();
                foreach (var face2 in faceIntersectMe)
                {
                    var faceEdges = face2.GetPolyEdges();
                    foreach (var edgeiii in faceEdges)
                    {
                        var length = edgeiii.Length();
                        edgeIndex.Add(length);
                        maxEdge = maxEdge + length;
                    }
                    originalAndNeighborEdgeCount = originalAndNeighborEdgeCount + faceEdges.Size;
                    IwTArray<IwPolyFace> outFaces = new();
                    // The cluster faces and their adjacent faces are collected for deletion if the
                    // paving result is used.
                    face2.GetAdjacentPolyFaces(true, 0.0, outFaces, null);
                    facesToDelete.AddUnique(face2);
                    foreach (var face3 in outFaces)
                    {
                        facesToDelete.AddUnique(face3);
                    }
                }
                var opendPoly = true;
                // Paving works from SubdividedMesh; stripPoly holds the new faces, and either n1
                // or n2 being set sends the cluster to RequadizeFaces instead.
                IwQuadPaving.QuadFillFacesWithPaving(poly, SubdividedMesh, 0, 1.0, faceIntersectMe, true, false,
                    out bool n1, out bool n2, out IwPolyBrep stripPoly, out IwTArray<IwPolyFace> pavedFaces, opendPoly, false);
                IwTArray<IwPolyEdge> napPolyEdges = new();
                foreach (var napEdges in stripPoly.GetPolyEdges())
                {
                    // Checks only: edges shorter than a tenth of MeshPrep.SubDEdgeLength, and
                    // boundary edges whose end vertex has no starting boundary edge, are reported
                    // without changing anything.
                    if (napEdges.Length() < .10 * MeshPrep.SubDEdgeLength)
                    {
                        IwAssert.Message("Short Edges in QuadFillFacesWithPaving");
                    }
                    if (napEdges.IsLamina())
                    {
                        napEdges.EndVertex.GetStartingPolyEdges(napPolyEdges);
                        var cn = 0;
                        foreach (var oooo in napPolyEdges)
                        {
                            if (oooo.IsLamina())
                                cn++;
                        }
                        if (cn == 0)
                        {
                            IwAssert.Fails();
                        }
                    }
                }

                // Smoothing and replacement happen only when both flags are false.
                if (!n1 && !n2)
                {
                    this.Mesh.PlanarDepthVertexSmoothing(stripPoly, 10);
                }
                if (n1 || n2)
                {
                    poly.RequadizeFaces(faceIntersectMe, 0);
                }
                else
                {
                    // Replacement deletes the cluster and its neighbours, copies stripPoly's faces
                    // in, then sews at poly.Tolerance to join them to the surrounding faces.
                    poly.DeletePolyFaces(facesToDelete, false, true, true);
                    facesToDelete = stripPoly.GetPolyFaces();
                    Dictionary<object, object> copyMap = new();
                    poly.CopyFacesFrom(stripPoly, facesToDelete, true, true, null, copyMap, true, false);
                    poly.Sew(poly.Tolerance, true, false, false, out int _, out int _, false, false, null, true);
                }
            }
        }

        /// <summary>
        /// For boundary faces of five or more edges, evens out the two side edges next to the
        /// boundary edge and then cuts the face between their far ends, leaving a four-sided face
        /// along the boundary edge. The new edges get the same evening of their own sides, and
        /// nearby interior edges are then removed.
        /// </summary>
        internal void ConnectStrutEdgesOnBoundaries(IwPolyBrep poly)
        {
            HashSet<IwPolyEdge> junk333 = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> stContainerOne = new();
            poly.GetLaminaEdges(stContainerOne);
            foreach (var aLaminate in stContainerOne)
            {
                if (aLaminate.PolyFace.GetNumberOfPolyEdges() >= 5)
                {
                    var aLaminateCW = aLaminate.CWPolyEdge;
                    var aLaminateCCW = aLaminate.CCWPolyEdge;
                    // Each step moves the previous edge's start 10 percent along it, until it is
                    // within 1.5 times the next edge or no longer than SubDEdgeLength / 3.
                    // Example: lengths 3 and 1 with SubDEdgeLength 3 go 3, 2.7, 2.43, 2.19, 1.97,
                    // 1.77, 1.59, 1.43 and stop at 1.43.
                    while (aLaminateCW.Length() > 1.5 * aLaminateCCW.Length())
                    {
                        if (aLaminateCW.Length() <= SubDEdgeLength / 3.0)
                        {
                            break;
                        }
                        aLaminateCW.StartVertex.Point = aLaminateCW.Evaluate(0.1);
                        continue;
                    }
                    // The next edge is shortened the same way from its end vertex, 10 percent per
                    // step.
                    while (aLaminateCCW.Length() > 1.5 * aLaminateCW.Length() && aLaminateCCW.Length() > SubDEdgeLength / 3.0)
                    {
                        aLaminateCCW.EndVertex.Point = aLaminateCCW.Evaluate(0.9);
                    }
                    // The check also supplies the two edges that MakeManifoldEdgeAdvanced joins;
                    // when it says no, IwAssert.Fails is raised and the face is left uncut.
                    if (aLaminate.PolyFace.CanMakeManifoldEdgeNonPlanar(aLaminateCCW.EndVertex, aLaminateCW.StartVertex, out IwPolyEdge AU, out IwPolyEdge Au))
                    {
                        aLaminate.PolyFace.MakeManifoldEdgeAdvanced(poly, AU, Au, false, false, false, out IwPolyEdge newPolyEdge, out IwPolyLoop _, out IwPolyFace _, false);
                        junk333.Add(newPolyEdge);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }
            foreach (var polyEdge in junk333)
            {
                // vertA and vertB are the edges before and after the new edge in its face; the
                // same 1.5 ratio and SubDEdgeLength / 3 floor apply while moving the new edge's
                // own ends.
                var vertA = polyEdge.CWPolyEdge;
                var vertB = polyEdge.CCWPolyEdge;
                while (vertA.Length() > 1.5 * vertB.Length())
                {
                    if (vertA.Length() <= SubDEdgeLength / 3.0)
                    {
                        break;
                    }
                    polyEdge.StartVertex.Point = vertA.Evaluate(0.9);
                    continue;
                }
                while (vertB.Length() > 1.5 * vertA.Length() && vertB.Length() > SubDEdgeLength / 3.0)
                {
                    polyEdge.EndVertex.Point = vertB.Evaluate(0.1);
                }
            }

            RemoveFacesTooCloseToNewEdgesOnLargeFaces(poly, junk333);
        }

        /// <summary>
        /// For each new edge in a face of six or more edges, removes other edges of that face that
        /// border an inner quad sharing more than two edges with it, or that start within half the
        /// face's average edge length of the new edge.
        /// </summary>
        internal void RemoveFacesTooCloseToNewEdgesOnLargeFaces(IwPolyBrep poly, HashSet<IwPolyEdge> newEdges)
        {
            HashSet<IwPolyEdge> edgesTooClose = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> stContainerOne = new();
            IwTArray<IwPolyEdge> stContainerTwo = new();
            foreach (var newP in newEdges)
            {
                var face1 = newP.PolyFace;
                // The face with six or more edges is taken from either side of the new edge.
                if (face1.GetNumberOfPolyEdges() < 6 && newP.IsManifold())
                {
                    face1 = newP.Radial.PolyFace;
                }
                if (face1.GetNumberOfPolyEdges() < 6)
                    continue;
                double avg = 0d;
                face1.GetPolyEdges(stContainerTwo);
                foreach (var p in stContainerTwo)
                {
                    avg = avg + p.Length();
                }
                // The average edge length of that face is the scale for closeness below.
                double averageEdge = avg / stContainerTwo.Size;
                foreach (var m in stContainerTwo)
                {
                    if (newEdges.Contains(m))
                        continue;
                    if (m == newP)
                        continue;
                    if (m == newP.CCWPolyEdge)
                        continue;
                    if (m == newP.CWPolyEdge)
                        continue;
                    if (!m.IsManifold())
                        continue;
                    var face2 = m.Radial.PolyFace;
                    // A quad across m is checked first: its edges shared with face1 are counted,
                    // and any boundary edge on it excludes it.
                    if (face2.GetNumberOfPolyEdges() == 4)
                    {
                        face2.GetPolyEdges(stContainerOne);
                        var count = 0;
                        var boundaryEdgeCount = 0;
                        foreach (var r in stContainerOne)
                        {
                            if (r.IsManifold())
                            {
                                if (r.Radial.PolyFace == face1)
                                {
                                    count++;
                                }
                                continue;
                            }
                            if (r.IsLamina())
                            {
                                boundaryEdgeCount++;
                            }
                        }
                        if (boundaryEdgeCount > 0)
                            continue;
                        // More than two shared sides schedules m, unless the new edge's radial is
                        // already in the set.
                        if (count > 2)
                        {
                            if (newP.IsManifold() && edgesTooClose.Contains(newP.Radial))
                                continue;
                            edgesTooClose.Add(m);
                            continue;
                        }
                    }
                    // Otherwise m is scheduled when its start point lies within averageEdge / 2 of
                    // the new edge and projects strictly inside it; example: with average 2, a
                    // distance of 0.8 at t 0.4 is scheduled, while 1.2, or t of 1.0, is not.
                    IwGeometryUtilities.SegmentPointDistance(newP.StartPoint, newP.EndPoint, m.StartPoint, out double dist, out double t);
                    if (!(dist < averageEdge / 2d && t > 0d && t < 1d))
                        continue;
                    if (newP.IsManifold() && edgesTooClose.Contains(newP.Radial))
                        continue;
                    edgesTooClose.Add(m);
                }
            }
            foreach (var edge in edgesTooClose)
            {
                if (edge.IsDisposed)
                    continue;
                // Removal goes through the polybrep that owns the edge's face.
                edge.PolyFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
            }
            // Remove struts
            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// For each boundary edge, the vertex shared with the following edge is adjusted first,
        /// then the one shared with the preceding edge.
        /// </summary>
        internal void EqualizeLaminaEdgeLengthsOnCurve(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new();
            poly.GetLaminaEdges(laminaEdges);
            foreach (var lamina in laminaEdges)
            {
                FixNextLaminaEdgeOnSameCurve(lamina, referenceGeometry);
                FixPreviousLaminaEdgeOnSameCurve(lamina, referenceGeometry);
            }
        }

        /// <summary>
        /// Diagnostic: boundary edges without a constraint attribute but with a constrained end are
        /// reported through IwAssert.Message; nothing is changed.
        /// </summary>
        internal void FixLaminaOffEdge(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new();
            poly.GetLaminaEdges(laminaEdges);
            foreach (var lamina in laminaEdges)
            {
                if (lamina.FindAttribute(325) is BrepConstraintAttribute)
                    continue;
                var startConstraint = lamina.StartVertex.FindAttribute(325) as BrepConstraintAttribute;
                var endConstraint = lamina.EndVertex.FindAttribute(325) as BrepConstraintAttribute;
                if (startConstraint != null)
                {
                    IwAssert.Message("----");
                }
                if (endConstraint != null)
                {
                    IwAssert.Message("----");
                }
            }
        }

        /// <summary>
        /// Curve-constrained boundary edges whose CCW angle exceeds 135 degrees get an interior
        /// edge at their start from MakeEdgeAtStartOfLamina.
        /// </summary>
        internal void InsertEdgesInLargeAngleCorners(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new();
            poly.GetLaminaEdges(laminaEdges);
            foreach (var lamina in laminaEdges)
            {
                var constraint = lamina.FindAttribute(325) as BrepConstraintAttribute;
                if (constraint != null && constraint.CurveEdgeID != 0 && lamina.CalculatePositiveCCWAngleDeg() > 135.0)
                {
                    MakeEdgeAtStartOfLamina(lamina);
                }
            }
        }

        /// <summary>
        /// Splits curve-constrained boundary edges where the curve turns more than 30 degrees in
        /// total between the edge's ends, placing the new vertex at the curve midpoint.
        /// </summary>
        internal void SplitLaminaEdgesWithLargeCurveAngle(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new();
            poly.GetLaminaEdges(laminaEdges);
            foreach (var lamina in laminaEdges)
            {
                var constraint = lamina.FindAttribute(325) as BrepConstraintAttribute;
                if (constraint == null || constraint.CurveEdgeID == 0)
                    continue;
                // The end parameters come from projecting the edge's two ends onto the model
                // curve.
                IwEdge brepEdge = referenceGeometry.GetEdgeFromID(constraint.CurveEdgeID);
                brepEdge.ClosestPoint(lamina.StartPoint, out bool found, out double startParam, out double tolerance);
                if (!found)
                {
                    IwAssert.Fails();
                    continue;
                }
                brepEdge.ClosestPoint(lamina.EndPoint, out found, out double endParam, out tolerance);
                if (!found)
                {
                    IwAssert.Fails();
                    continue;
                }
                IwCurve curve = brepEdge.Curve;
                curve.Evaluate1st(startParam, true, out IwVector3d startPoint, out IwVector3d startTangent);
                curve.Evaluate1st(endParam, true, out IwVector3d endPoint, out IwVector3d endTangent);
                double midParam = (startParam + endParam) / 2.0;
                // On a closed curve the two end parameters can lie on either side of the seam,
                // where their average falls on the far side, so the edge midpoint is projected
                // instead.
                if (curve.IsClosed())
                {
                    brepEdge.ClosestPoint(lamina.Evaluate(0.5), out found, out midParam, out tolerance);
                    if (!found)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                }
                curve.Evaluate1st(midParam, true, out IwVector3d midPoint, out IwVector3d midTangent);
                double startAngle = startTangent.AngleBetweenInDegrees(midTangent);
                double endAngle = midTangent.AngleBetweenInDegrees(endTangent);
                double chordLength = startPoint.DistanceBetween(endPoint);
                // Example: 20 degrees from start to middle tangent and 15 from middle to end sum
                // to 35, above 30, so the edge is split if its chord exceeds SubDEdgeLength / 4.
                if (startAngle + endAngle > 30.0 && chordLength > SubDEdgeLength / 4.0)
                {
                    // The new boundary edge carries the same constraint instance, and its start
                    // vertex is placed at the curve midpoint and constrained too.
                    poly.SplitLaminaFace(lamina, true, out IwPolyEdge newLamina);
                    newLamina.AddAttribute(constraint);
                    newLamina.StartVertex.Point = midPoint;
                    newLamina.StartVertex.AddAttribute(constraint);
                }
            }
        }

        /// <summary>
        /// Finds the boundary edge nearest pnt within maxDist, then returns its nearer endpoint as
        /// foundVert when within vertexTol, otherwise the edge itself; both outputs stay null when
        /// no edge is in range.
        /// </summary>
        internal void FindClosestLamina(
            IwTArray<IwPolyEdge> laminas,
            IwVector3d pnt,
            double maxDist,
            double vertexTol,
            out IwPolyVertex foundVert,
            out IwPolyEdge foundEdge)
        {
            foundVert = null;
            foundEdge = null;
            // A very large starting distance lets the first in-range edge take the lead.
            double bestDist = 1.7976931348623158e+307;
            IwPolyEdge closestEdge = null;

            foreach (var laminaEdge in laminas)
            {
                laminaEdge.DropPoint(pnt, out double t, out double d);
                // Equal distances keep the earlier edge.
                if (d < bestDist && d < maxDist)
                {
                    bestDist = d;
                    closestEdge = laminaEdge;
                }
            }

            if (closestEdge == null)
                return;

            double d1 = closestEdge.StartPoint.DistanceBetween(pnt);
            double d2 = closestEdge.EndPoint.DistanceBetween(pnt);

            // Example with vertexTol 0.01: a point 0.005 from the start returns the start vertex,
            // one 0.2 from it returns the edge. When d1 equals d2, only the end vertex is tested.
            if (d1 < d2)
            {
                if (d1 < vertexTol)
                {
                    foundVert = closestEdge.StartVertex;
                    return;
                }
            }
            else if (d2 < vertexTol)
            {
                foundVert = closestEdge.EndVertex;
                return;
            }

            foundEdge = closestEdge;
        }

        /// <summary>
        /// Attaches BrepConstraintAttributes to boundary edges and vertices from referenceGeometry,
        /// in stages: snap model vertices onto the boundary, snap boundary vertices onto model
        /// edges or bridge outliers with triangles, constrain boundary edges whose midpoints lie on
        /// model edges, crease high-valence and model-vertex corners, and give lone spoke vertices
        /// an interior edge.
        /// </summary>
        internal void SetupBrepConstraints(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwBrep> srfToIwBreps = new();
            srfToIwBreps.Add(referenceGeometry);
            // MeshPrep's shapes are reset to this one brep, so the ClosestPointWithShapeEdges
            // calls below search it.
            this.MeshPrep.SetupShapes(srfToIwBreps);

            var extent = new IwExtent3d();
            poly.CalculateBoundingBox(ref extent);

            IwTArray<IwPolyEdge> allLaminaEdges = new();
            Dictionary<IwPolyVertex, IwVertex> polyVertsToBrepVerts = new();

            poly.GetLaminaEdges(allLaminaEdges);
            IwTArray<IwVertex> vertices = referenceGeometry.GetVertices();
            polyVertsToBrepVerts = new();

            foreach (var vert in vertices)
            {
                IwVector3d pnt = vert.Point;

                // The search reaches SubDEdgeLength with a vertex tolerance of SubDEdgeLength /
                // 100, for example 2.0 and 0.02.
                FindClosestLamina(allLaminaEdges, pnt, SubDEdgeLength, SubDEdgeLength / 100.0, out IwPolyVertex foundVert, out IwPolyEdge foundEdge);

                if (foundVert == null && foundEdge == null)
                    continue;

                if (foundVert != null)
                {
                    // A boundary vertex already mapped to a model vertex keeps its first mapping.
                    if (polyVertsToBrepVerts.ContainsKey(foundVert))
                        continue;
                    foundVert.Point = pnt;
                    polyVertsToBrepVerts.Add(foundVert, vert);
                }

                if (foundEdge != null)
                {
                    foundEdge.DropPoint(pnt, out double t1, out double dist);
                    // A model vertex in the first third of the found edge moves the start vertex,
                    // one in the last third the end vertex, as long as that vertex is unmapped;
                    // otherwise the edge is split. Example: t1 = 0.2 moves the start, t1 = 0.5
                    // splits.
                    if (t1 < 1.0 / 3.0 && polyVertsToBrepVerts.ContainsKey(foundEdge.StartVertex) == false)
                    {
                        foundEdge.StartVertex.Point = pnt;
                        polyVertsToBrepVerts.Add(foundEdge.StartVertex, vert);
                    }
                    else if (t1 > 2.0 / 3.0 && polyVertsToBrepVerts.ContainsKey(foundEdge.EndVertex) == false)
                    {
                        foundEdge.EndVertex.Point = pnt;
                        polyVertsToBrepVerts.Add(foundEdge.EndVertex, vert);
                    }
                    else
                    {
                        // Split the edge at this point
                        poly.SplitLaminaFace(foundEdge, true, out IwPolyEdge newPolyEdge);
                        // The new edge joins the search list for later model vertices, and
                        // foundEdge's end vertex is the one moved and mapped after the split.
                        allLaminaEdges.Add(newPolyEdge);
                        foundEdge.EndVertex.Point = pnt;
                        polyVertsToBrepVerts.Add(foundEdge.EndVertex, vert);
                    }
                }
            }

            HashSet<IwPolyVertex> spokeVertices = new();
            HashSet<IwPolyVertex> laminaEdgeVertices = new();
            IwTArray<IwPolyEdge> newLaminateEdges = new();

            poly.GetLaminaEdges(newLaminateEdges);
            IwDictionary<IwPolyEdge, LTClassification> edgeCalssifications = new();

            for (int i = 0; i < newLaminateEdges.Size; i++)
            {
                var edge = newLaminateEdges[i];
                var vert = edge.StartVertex;

                if (edgeCalssifications.ContainsKey(edge))
                    continue;
                // Each boundary edge's start vertex is classified against model edges within 3 *
                // SubDEdgeLength; vertices with nothing in range get no entry.
                LTClassification classification = MeshPrep.ClosestPointWithShapeEdges(vert.Point, SubDEdgeLength * 3.0);
                if (classification != null)
                {
                    edgeCalssifications.Add(edge, classification);
                }
            }
            foreach (var pair in edgeCalssifications)
            {
                IwPolyEdge edge = pair.Key;
                LTClassification info = pair.Value;
                // Vertices under a third of SubDEdgeLength away are snapped, and their distance
                // set to 0 so the next loop treats them as on the curve.
                if (info != null && info.Distance < SubDEdgeLength / 3.0)
                {
                    edge.StartVertex.Point = info.EvaluatePoint();
                    info.Distance = 0.0;
                }
            }
            foreach (var pair in edgeCalssifications)
            {
                IwPolyEdge edge = pair.Key;
                if (!edge.IsLamina())
                    continue;
                LTClassification info = pair.Value;
                if (info == null)
                    continue;
                // Example with SubDEdgeLength 3: a start vertex 0.15 or more off, between
                // neighbours under 0.15 off, is snapped when it is under 1.5 away and not a face
                // classification, and otherwise bridged by a triangle.
                if (info.Distance >= SubDEdgeLength / 20.0)
                {
                    var polyEdgeForm1 = edge.PreviousLaminaEdge();
                    var polyEdgeForm2 = edge.NextLaminaEdge();

                    if (polyEdgeForm1 == null || polyEdgeForm2 == null)
                        continue;
                    // The neighbours' classifications are read from the same dictionary.
                    var polyEdgeForm1Info = edgeCalssifications[polyEdgeForm1];
                    var polyEdgeForm2Info = edgeCalssifications[polyEdgeForm2];
                    if (polyEdgeForm1Info == null || polyEdgeForm2Info == null)
                        continue;
                    if (!(polyEdgeForm1Info.Distance < SubDEdgeLength / 20.0))
                        continue;
                    if (!(polyEdgeForm2Info.Distance < SubDEdgeLength / 20.0))
                        continue;
                    if (info.Distance < SubDEdgeLength / 2.0 && info.EntityType != IwBrepEntityType.Face)
                    {
                        edge.StartVertex.Point = info.EvaluatePoint();
                    }
                    else
                    {
                        var fk = new IwTArray<IwVector3d>();
                        var fkv = new IwTArray<IwPolyVertex>();
                        fkv.Add(edge.EndVertex); fkv.Add(edge.StartVertex); fkv.Add(polyEdgeForm1.StartVertex);
                        fk.Add(fkv[0].Point); fk.Add(fkv[1].Point); fk.Add(fkv[2].Point);
                        // The triangle joins the edge's end, its start and the previous boundary
                        // edge's start, glued to the existing edges.
                        poly.CreateFaceAndGlueEdges(fk, fkv, out IwTArray<IwPolyEdge> newFaceEdges);
                    }
                }
            }
            // Boundary edges are re-read after the splits and triangles above.
            poly.GetLaminaEdges(newLaminateEdges);
            for (int i = 0; i < newLaminateEdges.Size; i++)
            {
                var polyEdge = newLaminateEdges[i];
                var polyVertex = polyEdge.StartVertex;
                // Start vertices of valence above 3 are crease candidates; below 3 they are spoke
                // candidates.
                int v = polyVertex.ComputeValence();
                if (v > 3)
                {
                    laminaEdgeVertices.Add(polyVertex);
                }

                if (v < 3)
                {
                    spokeVertices.Add(polyVertex);
                }
                IwVector3d start = polyEdge.StartPoint;
                IwVector3d end = polyEdge.EndPoint;
                // The constraint is decided from the edge midpoint: only a model-edge
                // classification within SubDEdgeLength gives one, with that edge's UniqueId as
                // CurveEdgeID.
                LTClassification newClassification = MeshPrep.ClosestPointWithShapeEdges((start + end) / 2.0, SubDEdgeLength);
                if (newClassification == null)
                    continue;
                if (newClassification.EntityType != IwBrepEntityType.Edge)
                    continue;
                BrepConstraintAttribute bca = new BrepConstraintAttribute(ConstraintType.Perpendicular, OneOffConstraintType.Nothing);
                IwEdge entityIwEdge = newClassification.Entity as IwEdge;
                bca.CurveEdgeID = entityIwEdge.UniqueId;
                bca.SurfaceFaceID = 0;

                // A start vertex not mapped to a model vertex is snapped to its nearest model
                // entity and given the same constraint; if either end finds nothing, continue also
                // skips the edge's own attribute.
                if (!polyVertsToBrepVerts.ContainsKey(polyEdge.StartVertex))
                {
                    LTClassification setPointClassification = MeshPrep.ClosestPointWithShapeEdges(start, SubDEdgeLength);
                    LTClassification setPointClassification2 = MeshPrep.ClosestPointWithShapeEdges(end, SubDEdgeLength);
                    if (setPointClassification == null)
                    {
                        continue;
                    }
                    if (setPointClassification2 == null)
                    {
                        continue;
                    }
                    polyEdge.StartVertex.Point = setPointClassification.EvaluatePoint();
                    AddAttributeToVertex(polyEdge.StartVertex, bca);
                }
                // The edge and its radial both get the constraint.
                AddAttributeToEdge(polyEdge, bca);
            }

            foreach (var vert in laminaEdgeVertices)
            {
                // Only high-valence vertices that carry a constraint get the crease of strength
                // 100.
                if (!(vert.FindAttribute(325) is BrepConstraintAttribute))
                    continue;
                var crease = new VertexSubDAttr();
                crease.CreaseStrength = 100;
                vert.AddSubDAttribute(crease);
            }
            foreach (var vertPair in polyVertsToBrepVerts)
            {
                var polyVertex = vertPair.Key;
                var brepVert = vertPair.Value;
                // Vertices already constrained keep their attribute; others get one naming the
                // model vertex through PointVertexID, plus a crease.
                if (polyVertex.FindAttribute(325) is BrepConstraintAttribute)
                    continue;
                var bca = new BrepConstraintAttribute(ConstraintType.Perpendicular, OneOffConstraintType.Nothing);
                bca.PointVertexID = brepVert.UniqueId;
                AddAttributeToVertex(polyVertex, bca);
                VertexSubDAttr crease = new VertexSubDAttr();
                crease.CreaseStrength = 100;
                polyVertex.AddSubDAttribute(crease);
            }
            foreach (var spokeVert in spokeVertices)
            {
                // Below finds only verticies that have only one edge connected to them
                spokeVert.GetStartingPolyEdges(allLaminaEdges);
                // allLaminaEdges is reused as a scratch buffer; when the single starting edge is a
                // boundary edge, MakeEdgeAtStartOfLamina adds an interior edge at it.
                if (allLaminaEdges.Size != 1)
                {
                    continue;
                }
                if ((allLaminaEdges[0].IsLamina()))
                {
                    var vp = allLaminaEdges[0];
                    MakeEdgeAtStartOfLamina(vp);
                }
            }
        }

        /// <summary>
        /// Marks every vertex IsConstrainedToReference, then frees boundary vertices and some of
        /// their interior neighbours.
        /// </summary>
        internal void RemoveMeshConstraintsNearBrepConstraints(IwPolyBrep poly)
        {
            var allVertices = poly.GetPolyVertices();
            IwTArray<IwPolyEdge> allLaminaEdges = new();
            foreach (var polyVert in allVertices)
            {
                polyVert.IsConstrainedToReference = true;
            }
            poly.GetLaminaEdges(allLaminaEdges);
            IwTArray<IwPolyEdge> allStartEdges = new();
            for (int i = 0; i < allLaminaEdges.Size; i++)
            {
                var polyEdge = allLaminaEdges[i];
                polyEdge.StartVertex.IsConstrainedToReference = false;
                polyEdge.EndVertex.IsConstrainedToReference = false;
                // If there are more than two edges connected to the start vertex, remove the constraint on their end vertices
                polyEdge.StartVertex.GetStartingPolyEdges(allStartEdges);
                // The flag named manifoldCount is set when the boundary vertex has more than two
                // starting edges, which frees each interior neighbour.
                bool manifoldCount = false;
                if (allStartEdges.Size > 2)
                {
                    manifoldCount = true;
                }
                foreach (var startEdge in allStartEdges)
                {
                    if (startEdge.IsLamina())
                        continue;
                    // A neighbour of valence other than 4 is freed here; a valence-4 neighbour
                    // stays constrained unless the flag is set or another boundary vertex frees
                    // it.
                    if (startEdge.EndVertex.ComputeValence() != 4)
                    {
                        startEdge.EndVertex.IsConstrainedToReference = false;
                    }
                    if (manifoldCount)
                    {
                        startEdge.EndVertex.IsConstrainedToReference = false;
                    }
                }
            }
        }

        /// <summary>
        /// Cuts the lamina's face from the lamina's start vertex to the start of the edge two steps
        /// further round, returning the new edge; a triangle face first gets a fourth corner by
        /// splitting the edge after the lamina at its midpoint.
        /// </summary>
        internal IwPolyEdge MakeEdgeAtStartOfLamina(IwPolyEdge laminaEdge)
        {
            var polyFace = laminaEdge.PolyFace;
            if (polyFace.GetNumberOfPolyEdges() == 3)
            {
                var edgee = laminaEdge.CCWPolyEdge;
                // A null new edge from the split is reported and null is returned without cutting.
                polyFace.MakeVertexSplitPolyEdge(edgee, edgee.Evaluate(0.50), out IwPolyEdge rabbitHop, out IwPolyVertex junkVert);
                if (rabbitHop == null)
                {
                    IwAssert.Fails();
                    return null;
                }
            }

            var endEgde = laminaEdge.CCWPolyEdge.CCWPolyEdge;
            polyFace.MakeManifoldEdge(laminaEdge, endEgde, false, out IwPolyEdge manEdge1, out IwPolyLoop junkLoop, out IwPolyFace junkFace, false);
            return manEdge1;
        }

        /// <summary>
        /// Replaces any attribute with the same AttributeId, so these helpers leave at most one
        /// such constraint on the vertex.
        /// </summary>
        internal void AddAttributeToVertex(IwPolyVertex vert, BrepConstraintAttribute bca)
        {
            IwAttribute oldBca = vert.FindAttribute(bca.AttributeId);
            if (oldBca != null)
            {
                vert.RemoveAttribute(oldBca);
            }
            vert.AddAttribute(bca);
        }

        internal void AddAttributeToEdge(IwPolyEdge edge, BrepConstraintAttribute bca)
        {
            IwAttribute oldBca = edge.FindAttribute(bca.AttributeId);
            if (oldBca != null)
            {
                edge.RemoveAttribute(oldBca);
            }


            // The radial half gets the same treatment, so both halves of a manifold edge carry the
            // same attribute instance.
            if (edge.Radial != null)
            {
                IwAttribute oldRadialBca = edge.Radial.FindAttribute(bca.AttributeId);
                if (oldRadialBca != null)
                {
                    edge.Radial.RemoveAttribute(oldRadialBca);
                }
            }

            edge.AddAttribute(bca);

            if (edge.Radial != null)
            {
                edge.Radial.AddAttribute(bca);
            }
        }

        /// <summary>
        /// Aligns creases with the mesh's string edges: crease start vertices are snapped to nearby
        /// strings, a crease ending at such a vertex is extended by creasing or cutting
        /// neighbouring edges near a string, and vertices left at the end of one crease get a
        /// vertex crease. Returns at once when the mesh has no string edges.
        /// </summary>
        internal void SnapAndCleanEdgesAroundStrings(IwPolyBrep poly)
        {
            if (this.Mesh.StringEdges == null)
            {
                return;
            }

            // The string search tree is rebuilt so lookups see Mesh's current strings.
            this.Mesh.ClearStringTree();
            this.Mesh.SetupStringTree();

            HashSet<IwPolyVertex> stringVsnapped = new();
            // For crease edges, snap the start vertex to nearby strings (if found)
            IwTArray<IwPolyEdge> polyEdges = poly.GetPolyEdges();
            foreach (var edge in polyEdges)
            {
                double t;
                // Each crease edge's start vertex is snapped at most once, to the nearest string
                // within 2 * SubDEdgeLength; the set records these vertices for the passes below.
                if (edge.IsSubDCrease(out t))
                {
                    IwPolyVertex vertAdjToCrease = edge.StartVertex;
                    if (stringVsnapped.Contains(vertAdjToCrease))
                        continue;
                    stringVsnapped.Add(vertAdjToCrease);
                    IwVector3d p = vertAdjToCrease.Point;
                    IwStringEdge closestString = this.Mesh.FindClosestString(p, this.SubDEdgeLength * 2.0, out _, out double paramClosestString);
                    if (closestString != null)
                    {
                        IwVector3d p2 = closestString.EvaluatePoint(paramClosestString, this.Mesh);
                        vertAdjToCrease.Point = p2;
                    }
                }
            }

            IwTArray<IwPolyEdge> polyEdges2 = new();
            IwTArray<IwPolyEdge> allVertexPolyEdges = new();
            foreach (var stringV in stringVsnapped)
            {
                stringV.GetStartingPolyEdges(polyEdges2);
                int namedCreaseCount = 0;
                IwPolyEdge namedCrease = null;
                foreach (var edge in polyEdges2)
                {
                    double t;
                    if (edge.IsSubDCrease(out t))
                    {
                        if (namedCrease == null)
                        {
                            namedCrease = edge;
                        }
                        namedCreaseCount++;
                    }
                }
                // Exactly one creased starting edge, and that one manifold, marks the vertex as
                // the open end of a crease line.
                if (namedCreaseCount == 1 && namedCrease.IsManifold())
                {
                    bool manifoldTooClose = false;
                    foreach (var edge in polyEdges2)
                    {
                        if (edge != namedCrease)
                        {
                            IwPolyVertex edgeVert = edge.EndVertex;
                            IwVector3d p = edgeVert.Point;
                            // Each other neighbour within SubDEdgeLength / 3 of a string is
                            // snapped onto it and its edge creased on both halves; example with
                            // SubDEdgeLength 3: a neighbour 0.8 from a string is snapped, one 1.2
                            // away is not.
                            IwStringEdge closestString = this.Mesh.FindClosestString(
                                p,
                                this.SubDEdgeLength / 3.0,
                                out _,
                                out double d
                                );
                            if (closestString != null)
                            {
                                IwVector3d q = closestString.EvaluatePoint(d, this.Mesh);
                                edgeVert.Point = q;
                                EdgeSubDAttr edgeSubDAttrAttribute = new EdgeSubDAttr();
                                edgeSubDAttrAttribute.CreaseStrength = 100;
                                edgeSubDAttrAttribute.Style = EdgeSubDStyle.Crease;
                                edge.AddSubDAttribute(edgeSubDAttrAttribute);
                                if (edge.Radial != null)
                                {
                                    edge.Radial.AddSubDAttribute(edgeSubDAttrAttribute);
                                    // Once any creased edge has a radial, the face cutting below
                                    // is skipped for this vertex.
                                    manifoldTooClose = true;
                                }
                            }
                        }
                    }
                    if (!manifoldTooClose && namedCrease.Radial != null && namedCrease.Radial.PolyFace != null)
                    {
                        IwTArray<IwPolyFace> leftRightFaces = new();
                        leftRightFaces.Add(namedCrease.PolyFace);
                        leftRightFaces.Add(namedCrease.Radial.PolyFace);

                        foreach (var edge in polyEdges2)
                        {
                            // Only faces around the vertex other than the two beside the crease
                            // are searched.
                            if (edge.IsManifold() && !leftRightFaces.DoesContainElement(edge.PolyFace))
                            {
                                edge.PolyFace.GetPolyEdges(allVertexPolyEdges);
                                foreach (var edge2 in allVertexPolyEdges)
                                {
                                    // Edges touching the vertex are skipped.
                                    if (edge2.StartVertex == stringV || edge2.EndVertex == stringV)
                                    {
                                        continue;
                                    }
                                    IwVector3d p = edge2.StartPoint;
                                    IwStringEdge closestString = this.Mesh.FindClosestString(
                                        p,
                                        this.SubDEdgeLength / 3.0,
                                        out _,
                                        out double d
                                        );
                                    if (closestString != null)
                                    {
                                        // The face is cut from the vertex to edge2's start, and
                                        // both halves of the new edge are creased.
                                        edge.PolyFace.MakeManifoldEdge(edge, edge2, false, out IwPolyEdge newEdge, out IwPolyLoop _, out IwPolyFace _, false);
                                        EdgeSubDAttr edgeSubDAttrAttribute = new EdgeSubDAttr();
                                        edgeSubDAttrAttribute.CreaseStrength = 100;
                                        edgeSubDAttrAttribute.Style = EdgeSubDStyle.Crease;
                                        newEdge.AddSubDAttribute(edgeSubDAttrAttribute);
                                        newEdge.Radial.AddSubDAttribute(edgeSubDAttrAttribute);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Add crease Vertex attribute to nonlaminar crease ends.
            foreach (var iwPolyVertex in stringVsnapped)
            {
                // Starting edges are recounted after the creases added above.
                iwPolyVertex.GetStartingPolyEdges(polyEdges2);
                int namedCreaseCount = 0;
                IwPolyEdge namedCrease = null;
                foreach (var edge in polyEdges2)
                {
                    double t;
                    if (edge.IsSubDCrease(out t))
                    {
                        if (namedCrease == null)
                        {
                            namedCrease = edge;
                        }
                        namedCreaseCount++;
                    }
                }

                // Exactly one creased starting edge is the test for a crease end; vertices with
                // two or more get no vertex crease here.
                if (namedCreaseCount == 1)
                {
                    VertexSubDAttr vertexSubDAttrAttribute = new VertexSubDAttr();
                    vertexSubDAttrAttribute.CreaseStrength = 100;
                    iwPolyVertex.AddSubDAttribute(vertexSubDAttrAttribute);
                }
            }
        }
    }
}
