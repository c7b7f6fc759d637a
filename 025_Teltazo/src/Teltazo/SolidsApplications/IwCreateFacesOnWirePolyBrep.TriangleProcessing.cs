/*
 * Builds and prunes triangle faces on a poly brep. NonManifoldProcessingForTriangles makes the
 * model non-manifold and caps open regions over several passes of face creation. It then removes
 * small shells, stray patches and tiny face sets before handing the result to
 * IwNonManifoldToSolid. The helpers share the class's Poly, Mesh, EdgeTree, FaceTree and
 * ShellDistance state, and most gather faces into a set and delete them with a single call at the
 * end. TraverseToNonManifoldEdges is the shared flood fill that forms patches, and the
 * distance-based steps skip or fall back when Mesh is null.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Runs the whole capping and cleanup pipeline in a fixed order. Each later phase relies on
        /// the faces, trees and shells left by the one before it, so steps can't be reordered
        /// freely. allNewFaces gathers every face created by the creation passes across all phases.
        /// </summary>
        internal void NonManifoldProcessingForTriangles()
        {
            // The model must be made non-manifold before the edge tree is built, so that the tree
            // indexes the edges the creation passes will search.
            Poly.MakeNonManifold();
            EdgeTree = Poly.CreatePolyEdgeTree();
            IwTArray<IwPolyFace> allNewFaces = new IwTArray<IwPolyFace>();
            //Phase 1 create the first faces to cap off the non-manifold regions
            CreateNonManifoldFaces(3, 30, true, true, false, false, allNewFaces);
            // Only faces from the first capping pass are flagged exterior here; faces added later
            // are not touched by this loop.
            foreach (IwPolyFace c in allNewFaces)
            {
                c.IsExteriorFace = true;
            }
            // The face tree is built only after phase 1 has added its faces, so the lamina passes
            // below can query them.
            FaceTree = Poly.CreatePolyFaceTree();
            //Phase 2 - increase patches around uncapped non-manifold regions to cap off the regions faces that were really close and try to join things up
            CreateNonManifoldFacesOnLaminas(4, 30, allNewFaces, false);
            // Each size is run first with 30 and then with 0 as the second argument, and only the
            // last lamina call passes true.
            CreateNonManifoldFacesOnLaminas(4, 0, allNewFaces, false);
            CreateNonManifoldFacesOnLaminas(5, 30, allNewFaces, false);
            CreateNonManifoldFacesOnLaminas(5, 0, allNewFaces, true);
            // Interior wires are cleared between the lamina passes and the next round of face
            // creation.
            RemoveInteriorWiresBetweenClosedVertices();
            CreateNonManifoldFaces(4, 30, true, true, false, false, allNewFaces);
            CreateNonManifoldFaces(5, 30, true, true, false, true, allNewFaces);
            CreateNonManifoldFaces(4, 0, true, true, false, true, allNewFaces);
            CreateNonManifoldFaces(5, 0, true, true, false, true, allNewFaces);

            //Phase 3 doesn't do anything but tag the already made faces extrior that were remade faces because they are between a certain angle as a face that should
            //have been made exterior in phase 1 but wasn't because it was tested for non manifoldness, so it wasn't connected to a non-manifold vertex yet.
            MarkGoodExteriorFaces(60);

            //Phase 4 makes the rest of the faces on laminas without vertex connection using no angle limits this phase as all the holes left over must be closed.
            //It just uses the default step in length inside to make faces between.  It runs the same steps as before to do the same thing with less distances.
            RemoveInteriorWiresBetweenClosedVertices();
            // Unlike the earlier calls, these pass false for the first two flags.
            CreateNonManifoldFaces(3, 0, false, false, true, false, allNewFaces);
            CreateNonManifoldFaces(4, 0, false, false, false, true, allNewFaces);
            CreateNonManifoldFacesToFillTrangleHoles(allNewFaces);

            //Phase 5 Mostly done now, remove small shells.
            if (NotClosedSolid)
            {
                // For a model that is not a closed solid, only shells under 300 faces are trimmed,
                // followed by the distance-based pruning of patches around non-manifold regions.
                RemoveFacesBetweenSmallShells(300);
                RemoveEdgesAroundNonManifoldByDistance();
            }
            else
            {
                // The closed case uses a stricter limit of 30 faces for shell removal.
                RemoveSmallShellsUsingDistance(30);
                RemoveFacesBetweenSmallShells(30);

                RemoveLaminasSurroundedByNonManifolds(200);
                // Shells are rebuilt and both spatial trees are recreated because the deletions
                // above have changed the topology they index.
                Poly.BuildNonManifoldRegionsAndShells();
                EdgeTree = Poly.CreatePolyEdgeTree();
                FaceTree = Poly.CreatePolyFaceTree();
                Poly.DeleteStandaloneWireEdges();
            }

            // Interior and exterior cleanup runs after pruning, on whichever branch was taken.
            IwNonManifoldToSolid ns = new IwNonManifoldToSolid(this, NotClosedSolid);
            ns.InteriorExteriorCleanup();

            // Finally drops any connected face set with fewer than a thousandth of the largest
            // set's faces.
            DeleteSmallFaceSets(Poly, 1000);
        }

        /// <summary>
        /// Looks for two manifold triangle pairs whose shared edges are crossing diagonals over the
        /// same four vertices, forming an X. One diagonal's pair of faces is deleted from each X.
        /// facesTouched keeps a face that is already part of a found X from being tested again.
        /// </summary>
        internal void FixXShapedNonManifolds()
        {
            IwTArray<IwPolyFace> allFaces = Poly.GetPolyFaces();

            IwTArray<IwPolyEdge> radialEdges1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyFaceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            HashSet<IwPolyFace> facesTouched = new HashSet<IwPolyFace>();
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace face in allFaces)
            {
                if (facesTouched.Contains(face))
                {
                    continue;
                }
                face.GetPolyEdges(polyFaceEdges);
                IwPolyEdge longEdge = null;
                // Start value for the shortest-length search; any real edge length replaces it.
                double smallestLength = 1.7976931348623158e+307;
                double longestLength = 0;
                foreach (IwPolyEdge edge in polyFaceEdges)
                {
                    double length = edge.Length();
                    if (length < smallestLength)
                    {
                        smallestLength = length;
                    }
                    // Strict comparison means the first of two equally long edges is kept as
                    // longEdge.
                    if (length > longestLength)
                    {
                        longestLength = length;
                        longEdge = edge;
                    }
                }
                if (longEdge == null)
                {
                    continue;
                }

                // The long edge must be shared by exactly two faces, while the other two edges of
                // its face are non-manifold; the face across the long edge is then checked the
                // same way.
                if (longEdge.IsManifold() && longEdge.CCWPolyEdge.IsNonManifold() && longEdge.CWPolyEdge.IsNonManifold())
                {
                    IwPolyEdge radial1 = longEdge.Radial;
                    if (radial1.CCWPolyEdge.IsNonManifold() && radial1.CWPolyEdge.IsNonManifold())
                    {
                        IwPolyVertex endVertex = longEdge.CCWPolyEdge.EndVertex;
                        // Collects edges joining the vertex after longEdge in its face to the
                        // matching vertex of the radial face, which is the other possible
                        // diagonal.
                        endVertex.FindOrientedPolyEdgesBetween(radial1.CCWPolyEdge.EndVertex, radialEdges1);

                        verts.ReSet();
                        verts.Add(longEdge.StartVertex);
                        verts.Add(longEdge.EndVertex);
                        if (radialEdges1.Size > 0)
                        {
                            IwPolyEdge testEdge = radialEdges1[0];
                            if (testEdge.IsManifold() && testEdge.CCWPolyEdge.IsNonManifold() && testEdge.CWPolyEdge.IsNonManifold())
                            {
                                IwPolyEdge radial2 = testEdge.Radial;
                                // The crossing edge qualifies only if its faces' far vertices are
                                // the two endpoints of longEdge, which means both diagonals span
                                // the same four vertices.
                                if (radial2.CWPolyEdge.IsNonManifold() && testEdge.CCWPolyEdge.IsNonManifold() && verts.DoesContainElement(radial2.CCWPolyEdge.EndVertex) && verts.DoesContainElement(testEdge.CCWPolyEdge.EndVertex))
                                {
                                    facesTouched.Add(longEdge.PolyFace);
                                    facesTouched.Add(radial1.PolyFace);
                                    facesTouched.Add(testEdge.PolyFace);
                                    facesTouched.Add(radial2.PolyFace);

                                    IwVector3d pt1 = longEdge.Evaluate(0.5);
                                    IwVector3d pt2 = testEdge.Evaluate(0.5);
                                    // Without a mesh, longEdge is the diagonal deleted.
                                    IwPolyEdge deleteEdge = longEdge;

                                    if (Mesh != null)
                                    {
                                        bool worked = false;
                                        bool worked2 = false;
                                        IwVector3d closestPt = default(IwVector3d);
                                        IwVector3d closestPt2 = default(IwVector3d);
                                        Mesh.ClosestPoint(pt1, Poly.Tolerance, ref worked, ref closestPt);
                                        Mesh.ClosestPoint(pt2, Poly.Tolerance, ref worked2, ref closestPt2);
                                        double dist1 = pt1.DistanceBetween(closestPt);
                                        // Each diagonal's midpoint is projected onto the mesh, and
                                        // testEdge is deleted only if its midpoint is strictly
                                        // nearer. For example, distances of 0.4 for longEdge and
                                        // 0.2 for testEdge delete testEdge, while a tie deletes
                                        // longEdge.
                                        if (pt2.DistanceBetween(closestPt2) < dist1)
                                        {
                                            deleteEdge = testEdge;
                                        }
                                    }

                                    // Both faces on the chosen diagonal are deleted, leaving the
                                    // pair on the other diagonal.
                                    facesToDelete.Add(deleteEdge.PolyFace);
                                    facesToDelete.Add(deleteEdge.Radial.PolyFace);
                                }
                            }
                        }

                    }
                }
            }
            Poly.DeletePolyFaces(facesToDelete, false, true, true);
        }

        /// <summary>
        /// Deletes every face around a face's longest edge when that edge is non-manifold and
        /// noticeably longer than the face's shortest edge.
        /// </summary>
        internal void RemoveLongNonManfioldEdges()
        {
            Poly.WriteToFile("C:/Temp/BeforeRemoveLongEdges.IwPoly", IwFileType.Unicode, true, 49);
            IwTArray<IwPolyFace> allFaces = Poly.GetPolyFaces();
            IwTArray<IwPolyEdge> polyFaceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            foreach (IwPolyFace face in allFaces)
            {
                face.GetPolyEdges(polyFaceEdges);
                IwPolyEdge longEdge = null;
                double smallestLength = 1.7976931348623158e+307;
                double longestLength = 0;
                foreach (IwPolyEdge edge in polyFaceEdges)
                {
                    double length = edge.Length();
                    if (length < smallestLength)
                    {
                        smallestLength = length;
                    }
                    if (length > longestLength)
                    {
                        longestLength = length;
                        longEdge = edge;
                    }
                }
                // The ratio test uses 1.3. Edges of 1.0, 1.1 and 1.4 qualify because 1.4 > 1.3,
                // while 1.0, 1.0 and 1.2 do not.
                if (longEdge != null && longEdge.IsNonManifold() && longestLength > 1.3 * smallestLength)
                {
                    // All faces radial to the edge are collected, not only the current face.
                    longEdge.GetAllRadialFacesNonManifold(faces);
                    foreach (IwPolyFace face2 in faces)
                    {
                        facesToDelete.Add(face2);
                    }
                }
            }
            Poly.DeletePolyFaces(facesToDelete, false, true, true);
        }

        /// <summary>
        /// Removes connected face sets that are tiny compared with the largest one.
        /// </summary>
        internal void DeleteSmallFaceSets(IwPolyBrep poly, int ratio)
        {
            IwTArray<IwPolyFace> toDelete = new IwTArray<IwPolyFace>();
            IwTArray<IwTArray<IwPolyFace>> faceSets = poly.GetConnectedFaceSets();
            int max = 0;
            foreach (IwTArray<IwPolyFace> faceSet in faceSets)
            {
                if (faceSet.Size > max)
                {
                    max = faceSet.Size;
                }
            }
            toDelete.ReSet();
            foreach (IwTArray<IwPolyFace> faceSet in faceSets)
            {
                // max / ratio uses integer division. With max 5000 and ratio 1000 the limit is 5,
                // so sets of 4 or fewer faces go. If max is below ratio the limit is 0 and nothing
                // is deleted.
                if (faceSet.Size < max / ratio)
                {
                    toDelete.Append(faceSet);
                }
            }
            if (toDelete.Size > 0)
            {
                poly.DeletePolyFaces(toDelete, false, true, true);
            }
        }


        /// <summary>
        /// Splits facesToTest into patches by flood fill, starting a new patch at each face not yet
        /// reached. Because the fill can cross into faces outside facesToTest, faces reached that
        /// way are marked and are never used as new starting points.
        /// </summary>
        internal IwTArray<IwTArray<IwPolyFace>> GetConnectedManifoldFaces(IwTArray<IwPolyFace> facesToTest, double angle)
        {
            IwTArray<IwTArray<IwPolyFace>> patches = new IwTArray<IwTArray<IwPolyFace>>();
            HashSet<IwPolyFace> facesTouched = new HashSet<IwPolyFace>();
            foreach (IwPolyFace face in facesToTest)
            {
                if (facesTouched.Contains(face))
                {
                    continue;
                }
                // The cap of twice the input size gives up on a fill that spreads well beyond the
                // tested faces.
                IwTArray<IwPolyFace> patch = TraverseToNonManifoldEdges(face, facesToTest.Size * 2, angle, facesTouched);
                patches.Add(patch);
            }
            return patches;
        }

        /// <summary>
        /// Repeats until a full pass changes nothing. Each pass rebuilds shells and handles at most
        /// one small shell before restarting, since deletions invalidate the shell list.
        /// </summary>
        internal void RemoveEdgesAroundNonManifoldByDistance()
        {
            bool keepGoing;
            do
            {
                Poly.BuildNonManifoldRegionsAndShells();
                IwTArray<IwPolyShell> shells = Poly.GetPolyShells();
                // Integer division: with 95 faces in total, shells of 9 faces or fewer count as
                // small.
                int minSize = Poly.GetPolyFaces().Size / 10;
                keepGoing = false;
                foreach (IwPolyShell shell in shells)
                {
                    IwTArray<IwPolyFace> faces = shell.GetPolyFaces();
                    if (faces.Size <= minSize)
                    {
                        // Traversal stops at edges whose angle is below the threshold. The 135
                        // retry crosses fewer edges, so it can split a shell that stays whole at
                        // 90.
                        IwTArray<IwTArray<IwPolyFace>> patches = GetConnectedManifoldFaces(faces, 90);
                        if (patches.Size == 1)
                        {
                            // If the 90 split yields several patches, those are used. Otherwise
                            // the 135 result replaces them and is used below if it is not a single
                            // patch.
                            patches = GetConnectedManifoldFaces(faces, 135);
                            if (patches.Size == 1)
                            {
                                // A shell that stays one patch at both thresholds is removed
                                // entirely.
                                Poly.DeleteNonManifoldPolyFaces(patches[0]);
                                keepGoing = true;
                                break;
                            }
                        }

                        if (Mesh == null)
                        {
                            continue;
                        }

                        IwTArray<double> avgDistances = new IwTArray<double>();
                        foreach (IwTArray<IwPolyFace> patch in patches)
                        {
                            double total = 0;
                            int count = 0;
                            foreach (IwPolyFace face in patch)
                            {
                                IwVector3d faceCenter = face.GetPoint(true);
                                bool worked = false;
                                IwVector3d footPt = default(IwVector3d);
                                Mesh.ClosestPoint(faceCenter, Poly.Tolerance, ref worked, ref footPt);
                                if (worked)
                                {
                                    count++;
                                    total = total + footPt.DistanceBetween(faceCenter);
                                }
                            }
                            double avgDist = total / count;
                            // Scores how far the patch's mean distance to the mesh is from the
                            // expected offset. For example, ShellDistance -2 with a mean of 1.5
                            // scores 0.5.
                            avgDistances.Add(Math.Abs(Math.Abs(ShellDistance) - avgDist));
                        }

                        // This single pass moves the lowest score and its patch to index 0. For
                        // example, [5,3,4,1] becomes [3,5,4,1] and then [1,5,4,3].
                        for (int i = 1; i < avgDistances.Size; i++)
                        {
                            if (avgDistances[i] < avgDistances[0])
                            {
                                double temp = avgDistances[0];
                                avgDistances[0] = avgDistances[i];
                                avgDistances[i] = temp;
                                IwTArray<IwPolyFace> tempPatch = patches[0];
                                patches[0] = patches[i];
                                patches[i] = tempPatch;
                            }
                        }

                        keepGoing = true;
                        // Only the best-matching patch is kept; every other patch of the shell is
                        // deleted.
                        for (int i = 1; i < patches.Size; i++)
                        {
                            Poly.DeleteNonManifoldPolyFaces(patches[i]);
                        }
                        break;
                    }
                }
            } while (keepGoing);
        }
        /// <summary>
        /// Returns the edges of the face set that are laminas or whose radial face lies outside the
        /// set, which together form the set's boundary.
        /// </summary>
        private HashSet<IwPolyEdge> FindBoundingEdges(HashSet<IwPolyFace> faces)
        {
            HashSet<IwPolyEdge> edgesToMatch = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge edge in polyEdges)
                {
                    if (edge.IsLamina())
                    {
                        edgesToMatch.Add(edge);
                        continue;
                    }

                    IwPolyEdge edge2 = edge.Radial;
                    if (!faces.Contains(edge2.PolyFace))
                    {
                        edgesToMatch.Add(edge);
                    }
                }
            }

            return edgesToMatch;
        }

        /// <summary>
        /// Depth-first flood fill from startFace that crosses only manifold edges whose binormal
        /// angle is at least minAngleToTraverseDeg. Every face reached is added to touchedFaces,
        /// even when the fill gives up. Returns null once the patch grows past maxNumber.
        /// </summary>
        internal IwTArray<IwPolyFace> TraverseToNonManifoldEdges(IwPolyFace startFace, int maxNumber, double minAngleToTraverseDeg, HashSet<IwPolyFace> touchedFaces)
        {
            IwTArray<IwPolyFace> patch = IwPolyFace.CreateArray();
            // The hash array is built over patch so that membership tests on visited faces are
            // fast.
            IwHashArray<IwPolyFace> patchHash = new IwHashArray<IwPolyFace>(patch, 20);
            IwTArray<IwPolyFace> traversalQueue = IwPolyFace.CreateArray();
            traversalQueue.Add(startFace);
            touchedFaces.Add(startFace);
            patch.Add(startFace);
            IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
            while (traversalQueue.Size > 0)
            {
                // Taking the last element makes the queue act as a stack, so the fill runs
                // depth-first.
                IwPolyFace face = traversalQueue.PopLastElement();
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge edge in faceEdges)
                {
                    // Non-manifold edges are never crossed, so each patch is bounded by them.
                    if (!edge.IsManifold())
                    {
                        continue;
                    }
                    double angle = edge.CalculateBinormalAngleInDegrees();
                    if (angle < minAngleToTraverseDeg)
                    {
                        continue;
                    }
                    IwPolyFace faceToTest = edge.Radial.PolyFace;
                    if (patchHash.Contains(faceToTest))
                    {
                        continue;
                    }
                    touchedFaces.Add(faceToTest);
                    patchHash.AddUnique(faceToTest);
                    traversalQueue.Add(faceToTest);
                    if (patch.Size > maxNumber)
                    {
                        return null;
                    }
                }
            }

            return patch;
        }

        /// <summary>
        /// Deletes patches reached from lamina edges by a flood fill with no angle limit, as long
        /// as each patch stays within maxToRemove faces.
        /// </summary>
        internal void RemoveLaminasSurroundedByNonManifolds(int maxToRemove)
        {
            HashSet<IwPolyFace> facesToRemove = new HashSet<IwPolyFace>();
            HashSet<IwPolyFace> facesTouched = new HashSet<IwPolyFace>();
            HashSet<IwPolyEdge> edgesTouched = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
            foreach (IwPolyEdge edge in polyEdges)
            {
                // An edge and its mate are handled once, as a pair.
                if (edgesTouched.Contains(edge) || edgesTouched.Contains(edge.Mate))
                {
                    continue;
                }
                edgesTouched.Add(edge);
                edgesTouched.Add(edge.Mate);

                if (!edge.IsLamina())
                {
                    continue;
                }
                if (facesTouched.Contains(edge.PolyFace))
                {
                    continue;
                }

                // Faces from an oversized fill, which returns null, stay in facesTouched. This
                // means a later lamina edge in the same region does not retry the fill.
                IwTArray<IwPolyFace> toRemove = TraverseToNonManifoldEdges(edge.PolyFace, maxToRemove, 0, facesTouched);
                if (toRemove == null)
                {
                    continue;
                }
                foreach (IwPolyFace face in toRemove)
                {
                    facesToRemove.Add(face);
                }
            }

            Poly.DeleteNonManifoldPolyFaces(facesToRemove);
        }


        /// <summary>
        /// Removes faces that join two small shells: a face is chosen when its own shell and its
        /// mate's shell both have fewer than maxFaceNumber faces.
        /// </summary>
        internal void RemoveFacesBetweenSmallShells(int maxFaceNumber)
        {
            Poly.BuildNonManifoldRegionsAndShells();
            HashSet<IwPolyShell> shellsToRemove = new HashSet<IwPolyShell>();
            IwTArray<IwPolyShell> shells = Poly.GetPolyShells();
            foreach (IwPolyShell shell in shells)
            {
                if (shell.GetNumberPolyFaces() < maxFaceNumber)
                {
                    shellsToRemove.Add(shell);
                }
            }

            HashSet<IwPolyFace> facesToRemove = new HashSet<IwPolyFace>();
            foreach (IwPolyShell shell in shellsToRemove)
            {
                IwTArray<IwPolyFace> faces = shell.GetPolyFaces();
                for (int i = 0; i < faces.Size; i++)
                {
                    IwPolyFace face = faces[i];
                    IwPolyFace face2 = faces[i].Mate;
                    // Once a face or its mate is chosen, the other is skipped, so at most one of
                    // each pair is collected.
                    if (facesToRemove.Contains(face) || facesToRemove.Contains(face2))
                    {
                        continue;
                    }
                    IwPolyShell shell2 = face2.PolyShell;
                    if (!shellsToRemove.Contains(shell2))
                    {
                        continue;
                    }

                    facesToRemove.Add(face);
                }
            }

            Poly.DeleteNonManifoldPolyFaces(facesToRemove);
        }
        /// <summary>
        /// Needs Mesh. Measures each unique edge against the mesh at ShellDistance and deletes all
        /// faces around edges that sit on the wrong side.
        /// </summary>
        internal void RemoveFarAwayEdges()
        {
            if (Mesh == null)
            {
                return;
            }
            IwTArray<IwPolyEdge> polyEdges = Poly.GetUniquePolyEdges();
            IwDictionary<object, IwOffsetDistanceSlider> testResults = new IwDictionary<object, IwOffsetDistanceSlider>();
            IwTrianglePolygonSmoothing smoother = new IwTrianglePolygonSmoothing(Poly);
            // Normals are smoothed once before measuring; the measurement is run on the smoothed
            // result.
            smoother.SimpleSmoothComputeNormals(1);
            smoother.MeasureEdgesToTessellated(polyEdges, Mesh, ShellDistance, false, testResults);

            // A negative ShellDistance means an interior offset, where edges are expected at
            // signed distance zero or below. An exterior offset expects zero or above, and an edge
            // at exactly zero is never flagged.
            bool interior = ShellDistance < 0;

            HashSet<IwPolyEdge> edgesWithError = new HashSet<IwPolyEdge>();
            foreach (KeyValuePair<object, IwOffsetDistanceSlider> result in testResults)
            {
                IwPolyEdge edge = result.Key as IwPolyEdge;
                double dist = result.Value.DistanceToOriginal;
                if (interior && dist > 0)
                {
                    edgesWithError.Add(edge);
                    continue;
                }
                if (!interior && dist < 0)
                {
                    edgesWithError.Add(edge);
                    continue;
                }
            }

            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            foreach (IwPolyEdge edge in edgesWithError)
            {
                edge.GetAllRadialFacesNonManifold(faces);
                foreach (IwPolyFace face in faces)
                {
                    facesToDelete.Add(face);
                }
            }

            Poly.DeletePolyFaces(facesToDelete, false, true, true);
        }
        /// <summary>
        /// Needs Mesh. In each shell under maxFaceNumber faces, faces on either side of the
        /// non-manifold boundary are grouped with TraverseShellSide. Of the first two groups, the
        /// one whose manifold edge midpoints lie less far from the mesh is deleted.
        /// </summary>
        internal void RemoveSmallShellsUsingDistance(int maxFaceNumber)
        {
            if (Mesh == null)
            {
                return;
            }
            Poly.BuildNonManifoldRegionsAndShells();
            IwTArray<IwPolyShell> shellsToRemove = IwPolyShell.CreateArray();
            IwTArray<IwPolyShell> shells = Poly.GetPolyShells();
            foreach (IwPolyShell shell in shells)
            {
                if (shell.GetNumberPolyFaces() < maxFaceNumber)
                {
                    shellsToRemove.Add(shell);
                }
            }

            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
            HashSet<IwPolyFace> facesTouched = new HashSet<IwPolyFace>();
            IwTGroups<IwPolyFace> testGroups = new IwTGroups<IwPolyFace>();
            IwTArray<IwPolyFace> currentGroup = new IwTArray<IwPolyFace>();
            foreach (IwPolyShell shell in shellsToRemove)
            {
                IwTArray<IwPolyFace> faces = shell.GetPolyFaces();
                testGroups.ReSet();
                foreach (IwPolyFace face in faces)
                {
                    // facesTouched is shared across shells, so a face placed in any group is not
                    // used to seed another.
                    if (facesTouched.Contains(face))
                    {
                        continue;
                    }
                    face.GetPolyEdges(polyEdges);
                    foreach (IwPolyEdge edge in polyEdges)
                    {
                        // Only a face with a non-manifold edge seeds a group. Because
                        // edge.PolyFace is this face, the traversal starts from it, and only the
                        // first such edge is used.
                        if (!edge.IsNonManifold())
                        {
                            continue;
                        }
                        IwTArray<IwPolyFace> group = IwPolyFace.CreateArray();
                        TraverseShellSide(edge.PolyFace, group);
                        testGroups.NewGroup();
                        foreach (IwPolyFace face2 in group)
                        {
                            facesTouched.Add(face2);
                            testGroups.AddObjectToCurrentGroup(face2);
                        }
                        break;
                    }
                }

                // Only groups 0 and 1 are compared; any further groups are neither measured nor
                // deleted.
                if (testGroups.Size > 1)
                {
                    double maxGroupOneDistance = 0;
                    double maxGroupTwoDistance = 0;
                    for (int i = 0; i < 2; i++)
                    {
                        testGroups.GetObjectsInGroup(i, currentGroup);
                        for (int j = 0; j < currentGroup.Size; j++)
                        {
                            IwPolyFace face = currentGroup[j];
                            face.GetPolyEdges(polyEdges);
                            foreach (IwPolyEdge edge in polyEdges)
                            {
                                if (!edge.IsManifold())
                                {
                                    continue;
                                }
                                IwVector3d testPt = edge.Evaluate(.5);
                                bool worked = false;
                                IwVector3d footPt = default(IwVector3d);
                                Mesh.ClosestPoint(testPt, Poly.Tolerance, ref worked, ref footPt);
                                // The largest midpoint distance to the mesh is recorded for each
                                // of the two groups.
                                double dist = footPt.DistanceBetween(testPt);
                                if (i == 0)
                                {
                                    if (dist > maxGroupOneDistance)
                                    {
                                        maxGroupOneDistance = dist;
                                    }
                                }
                                else
                                {
                                    if (dist > maxGroupTwoDistance)
                                    {
                                        maxGroupTwoDistance = dist;
                                    }
                                }
                            }
                        }
                    }
                    //switch which group is deleted when changing the direction of the normals
                    if (maxGroupOneDistance < maxGroupTwoDistance)
                    {
                        // The group with the smaller maximum is deleted, and a tie deletes group
                        // 1. For example, maxima of 0.3 and 0.8 delete group 0.
                        testGroups.GetObjectsInGroup(0, currentGroup);
                    }
                    else
                    {
                        testGroups.GetObjectsInGroup(1, currentGroup);
                    }
                    foreach (IwPolyFace face in currentGroup)
                    {
                        facesTouched.Add(face);
                        facesToDelete.Add(face);
                    }
                }
            }

            Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        }
    }
}
