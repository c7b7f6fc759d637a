/*
 * Cleans up a polybrep after faces are created on its wires. It makes the poly non-manifold, fills
 * holes with faces in a fixed sequence of passes, then removes faces that form small shells,
 * laminas or crossing diagonals, and passes the result to IwNonManifoldToSolid for interior and
 * exterior cleanup. NonManifoldProcessingForTriangles drives this pipeline and calls the removal
 * methods below. It rebuilds the EdgeTree and FaceTree, or the non-manifold regions and shells,
 * after earlier steps have changed the topology. Most removal helpers gather faces in a set during
 * a scan and delete them in one call at the end. Several use the Mesh, when it is set, to judge
 * which side of a non-manifold split lies closer to the original surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp;

namespace Teltazo.SolidsSharp.Applications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        // When closing a non-manfiold polybrep there are some times when the wires end near a laminar edge and actually
        // much cleaner geometry would be to start spanning the hole from there instead of waiting until
        // they are parallel to the lamina edges.  This usually happens relative to channel bottoms where the bottoom
        // is much narrower than the outside top at the beginning of the channel.
        internal void NonManifoldProcessingForTriangles()
        {
            Poly.MakeNonManifold();
            // this needs to come before building the PolyEdgeTree because this change the structure of the edges and faces

            this.EdgeTree = this.Poly.CreatePolyEdgeTree();
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            // The first pass uses 3 and 30.0. Later passes raise the first argument to 4 and 5 and
            // drop the angle to 0, and each setting is tried at 30 before 0.
            CreateNonManifoldFaces(3, 30.0, true, true, false, false, newFaces);
            IwShellingExec.ReportDiagnosticStage("nonmanifold-initial-triangles", this.Poly);
            // The loop runs right after the first pass, so only faces from that pass are flagged
            // exterior here; newFaces keeps growing through every later pass.
            foreach (var item in newFaces)
            {
                item.IsExteriorFace = true;  //  These are certain to be good exterior faces.
            }
            // Built after the first pass and before the lamina passes, so the face tree is made
            // from the poly that already holds the new faces.
            this.FaceTree = this.Poly.CreatePolyFaceTree();

            // fill lamina that are close to parallel
            // measured from chain from laminar to the first triangel.
            CreateNonManifoldFacesOnLaminas(4, 30.0, newFaces, false);
            CreateNonManifoldFacesOnLaminas(4, 0, newFaces, false);
            CreateNonManifoldFacesOnLaminas(5, 30.0, newFaces, false);
            CreateNonManifoldFacesOnLaminas(5, 0, newFaces, true);   // last fill loose lamina to see if they form a closed loop, cleup non-manifolds inside and out

            // Run here between the lamina passes and the next face passes, and once more before
            // the final passes below.
            RemoveInteriorWiresBetweenClosedVertices();

            // Every pass in this group except the first passes true as its last flag, and all of
            // them append to the same newFaces list.
            CreateNonManifoldFaces(4, 30.0, true, true, false, false, newFaces);
            CreateNonManifoldFaces(5, 30.0, true, true, false, true, newFaces);
            CreateNonManifoldFaces(4, 0, true, true, false, true, newFaces);
            CreateNonManifoldFaces(5, 0, true, true, false, true, newFaces);

            MarkGoodExteriorFaces(60.0);
            IwShellingExec.ReportDiagnosticStage("nonmanifold-lamina-filling", this.Poly);
            // Next to last pass clean up faces left in shells that might cause problems
            RemoveInteriorWiresBetweenClosedVertices();
            CreateNonManifoldFaces(3, 0, false, false, true, false, newFaces); // Created faces are tested to create closed divisions
            CreateNonManifoldFaces(4, 0, false, false, false, true, newFaces);

            // lastly one might have holes that are easily filled without more complicated region creation
            CreateNonManifoldFacesToFillTrangleHoles(newFaces);

            // tghe next sections deal with self -intersections as much as possible fixing the the most obvious.
            if (NotClosedSolid)
            {
                // Open results treat shells under 300 faces as small and then prune by mesh
                // distance. Closed results use a 30-face limit, first picking a side by distance,
                // then removing faces between small shells and lamina regions of up to 200 faces.
                RemoveFacesBetweenSmallShells(300);
                RemoveEdgesAroundNonManifoldByDistance();
            }
            else
            {
                RemoveSmallShellsUsingDistance(30);
                RemoveFacesBetweenSmallShells(30);

                RemoveLaminasSurroundedByNonManifolds(200);

                /// One last processing step
                this.Poly.BuildNonManifoldRegionsAndShells();
                // Regions, shells and both trees are rebuilt because the removals above deleted
                // faces.
                this.EdgeTree = this.Poly.CreatePolyEdgeTree();
                this.FaceTree = this.Poly.CreatePolyFaceTree();
                this.Poly.DeleteStandaloneWireEdges();    // as loose ends may have been created byt the above preceesing, so 
                // find and remove them if they exist
            }


            // next clean up the mess
            IwNonManifoldToSolid conversionClass = new IwNonManifoldToSolid(this, NotClosedSolid);
            conversionClass.InteriorExteriorCleanup();
            // there is a couple of small parts of the polybrep still laying around so remove them by cleaning based on size of face set
            DeleteSmallFaceSets(this.Poly, 1000);     // 1000 to 3->1 face ratio, face sets this size or less will be deleted
        }

        internal void FixXShapedNonManifolds()
        {
            // Find and fix the X shapes
            // find the longest non-manifold edge and look at the edges connected to it
            // to find another longest to expose the X shape
            // then decide which diagonal to take by testing mesh distances
            IwTArray<IwPolyFace> faces = this.Poly.GetPolyFaces();
            // edges receives the oriented edges found between two vertices, and edges2 the edges
            // of the face being tested; both are refilled on each use.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edges2 = new IwTArray<IwPolyEdge>();
            // Faces are only collected during the scan and deleted in one call after it.
            // touchedTriangles keeps the four faces of an X already found from starting another
            // test.
            System.Collections.Generic.HashSet<IwPolyFace> trianglesToDelete = new System.Collections.Generic.HashSet<IwPolyFace>();
            System.Collections.Generic.HashSet<IwPolyFace> touchedTriangles = new System.Collections.Generic.HashSet<IwPolyFace>();
            IwTArray<IwPolyVertex> xVertices = new IwTArray<IwPolyVertex>();
            foreach (var face in faces)
            {
                if (touchedTriangles.Contains(face))
                    continue;
                face.GetPolyEdges(edges2);
                IwPolyEdge longestEdge = null;
                // Starts very high so the first edge replaces it; it is tracked, but the test
                // below uses only the longest edge.
                double shortestEdge = 1.7976931348623158e+307;
                double longestEdgeLength = 0.0;
                foreach (var item in edges2)
                {
                    double edgeLength = item.Length();
                    if (edgeLength < shortestEdge)
                    {
                        shortestEdge = edgeLength;
                    }
                    if (edgeLength > longestEdgeLength)
                    {
                        longestEdgeLength = edgeLength;
                        longestEdge = item;
                    }
                }
                // Candidate diagonal: the longest edge is manifold, shared by this face and one
                // radial face, while its CCW and CW neighbours in this face are non-manifold.
                if (longestEdge != null && longestEdge.IsManifold() && longestEdge.CCWPolyEdge.IsNonManifold() && longestEdge.CWPolyEdge.IsNonManifold())
                {
                    // if here we are near a potential X
                    IwPolyEdge radialLongestEdge = longestEdge.Radial;
                    // The face across the diagonal must show the same pattern, so the diagonal
                    // sits between non-manifold edges on both sides.
                    if (radialLongestEdge.CCWPolyEdge.IsNonManifold() && radialLongestEdge.CWPolyEdge.IsNonManifold())
                    {
                        // For triangles, the end vertex of each CCW edge is the corner opposite
                        // the diagonal. An oriented edge joining the two opposite corners would be
                        // the crossing diagonal of the X.
                        longestEdge.CCWPolyEdge.EndVertex.FindOrientedPolyEdgesBetween(radialLongestEdge.CCWPolyEdge.EndVertex, edges);
                        xVertices.ReSet();
                        xVertices.Add(longestEdge.StartVertex);
                        xVertices.Add(longestEdge.EndVertex);
                        if (edges.Size > 0)
                        {
                            IwPolyEdge otherEdge = edges[0];
                            if (otherEdge.IsManifold() && otherEdge.CCWPolyEdge.IsNonManifold() && otherEdge.CWPolyEdge.IsNonManifold())
                            {
                                IwPolyEdge otherRadialEdge = otherEdge.Radial;
                                // The crossing diagonal passes only when the opposite corners of
                                // its own two faces are the two ends of the longest edge. That
                                // closes the X: four faces over four vertices, with two diagonals.
                                if (otherRadialEdge.CWPolyEdge.IsNonManifold() && otherEdge.CCWPolyEdge.IsNonManifold() && xVertices.DoesContainElement(otherRadialEdge.CCWPolyEdge.EndVertex) && xVertices.DoesContainElement(otherEdge.CCWPolyEdge.EndVertex))
                                {
                                    // All four faces are marked so none of them starts the same X
                                    // test again later in the scan.
                                    touchedTriangles.Add(longestEdge.PolyFace);
                                    touchedTriangles.Add(radialLongestEdge.PolyFace);
                                    touchedTriangles.Add(otherEdge.PolyFace);
                                    touchedTriangles.Add(otherRadialEdge.PolyFace);
                                    // now find dstance to the mesh for this pair of edges and the othe pair.
                                    IwVector3d pointLong = longestEdge.Evaluate(0.5);
                                    IwVector3d pointOther = otherEdge.Evaluate(0.5);
                                    // With no Mesh, the longest edge is removed. Otherwise both
                                    // midpoints are projected to the mesh and the diagonal whose
                                    // midpoint lies closer is removed. For example, distances of
                                    // 0.4 for the longest edge and 0.1 for the other remove the
                                    // other edge.
                                    IwPolyEdge edgeToRemove = longestEdge;
                                    if (Mesh != null)
                                    {
                                        Mesh.ClosestPoint(pointLong, Poly.Tolerance, out bool ok1, out IwVector3d closePointmesh1);
                                        Mesh.ClosestPoint(pointOther, Poly.Tolerance, out bool ok2, out IwVector3d closePointmesh2);
                                        double diffOne = pointLong.DistanceBetween(closePointmesh1);
                                        double diffTwo = pointOther.DistanceBetween(closePointmesh2);
                                        if (diffTwo < diffOne)
                                            edgeToRemove = otherEdge;
                                    }
                                    // Removing a diagonal means deleting both faces that share it.
                                    trianglesToDelete.Add(edgeToRemove.PolyFace);
                                    trianglesToDelete.Add(edgeToRemove.Radial.PolyFace);
                                }
                            }
                        }
                    }
                }
            }
            Poly.DeletePolyFaces(trianglesToDelete, false, true, true);

        }

        /// <summary>
        /// For each face, finds its longest edge. When that edge is non-manifold and more than 1.3
        /// times the face's shortest edge, every face around it is deleted. Example: edges 2.0, 1.6
        /// and 1.5 give 2.0 &gt; 1.95, so the faces go; with a shortest edge of 1.6 the limit is
        /// 2.08 and they stay.
        /// </summary>
        internal void RemoveLongNonManfioldEdges()
        {
            Poly.WriteToFile("C:/Temp/BeforeRemoveLongEdges.IwPoly", IwFileType.BinaryFileType, true, 50);

            IwTArray<IwPolyFace> faces = this.Poly.GetPolyFaces();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> xFaces = new IwTArray<IwPolyFace>();
            System.Collections.Generic.HashSet<IwPolyFace> trianglesToDelete = new System.Collections.Generic.HashSet<IwPolyFace>();
            foreach (var face in faces)
            {
                face.GetPolyEdges(edges);
                IwPolyEdge longestEdge = null;
                double shortestEdge = 1.7976931348623158e+307;
                double longestEdgeLength = 0.0;
                foreach (var item in edges)
                {
                    double edgeLength = item.Length();
                    if (edgeLength < shortestEdge)
                    {
                        shortestEdge = edgeLength;
                    }
                    if (edgeLength > longestEdgeLength)
                    {
                        longestEdgeLength = edgeLength;
                        longestEdge = item;
                    }
                }
                if (longestEdge != null && longestEdge.IsNonManifold() && longestEdgeLength > 1.3 * shortestEdge)
                {
                    // xFaces is filled with the faces around the edge. The HashSet collapses faces
                    // reached from several edges, so each face is passed to the delete call once.
                    longestEdge.GetAllRadialFacesNonManifold(xFaces);
                    foreach (var item in xFaces)
                    {
                        trianglesToDelete.Add(item);
                    }

                }
            }
            Poly.DeletePolyFaces(trianglesToDelete, false, true, true);
        }

        /// <summary>
        /// Deletes every connected face set smaller than the largest set's size divided by ratio,
        /// using integer division. With 5,000 faces in the largest set and ratio 1000, the limit is
        /// 5, so sets of 1 to 4 faces go. If the largest set has fewer faces than ratio, the limit
        /// is 0 and nothing is deleted.
        /// </summary>
        internal void DeleteSmallFaceSets(IwPolyBrep poly, int ratio)
        {
            IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>();

            // remove connected sets of faces that fall below a certain face ratio to largest
            IwTArray<IwTArray<IwPolyFace>> faceSets = poly.GetConnectedFaceSets();
            int maxNumberFaces = 0;

            foreach (var faceSet in faceSets)
            {
                if (faceSet.Size > maxNumberFaces)
                    maxNumberFaces = faceSet.Size;
            }

            facesToDelete.ReSet();

            foreach (var faceSet in faceSets)
            {
                if (faceSet.Size < maxNumberFaces / ratio)
                    facesToDelete.Append(faceSet);
            }


            // The delete call is skipped when no set falls under the limit.
            if (facesToDelete.Size > 0)
                poly.DeletePolyFaces(facesToDelete, false, true, true);
        }

        /// <summary>
        /// Splits facesToTest into groups joined across manifold edges whose binormal angle is at
        /// least angle. touchedFaces is shared by every flood fill, so a face already reached is
        /// never used as a new start; the fill is capped at twice the input count.
        /// </summary>
        internal IwTArray<IwTArray<IwPolyFace>> GetConnectedManifoldFaces(IwTArray<IwPolyFace> facesToTest, double angle)
        {
            IwTArray<IwTArray<IwPolyFace>> faceSets = new IwTArray<IwTArray<IwPolyFace>>();
            System.Collections.Generic.HashSet<IwPolyFace> touchedFaces = new System.Collections.Generic.HashSet<IwPolyFace>();

            foreach (var face in facesToTest)
            {
                if (!touchedFaces.Contains(face))
                {
                    IwTArray<IwPolyFace> faces = TraverseToNonManifoldEdges(face, facesToTest.Size * 2, angle, touchedFaces);
                    faceSets.Add(faces);
                }
            }

            return faceSets;
        }

        /// <summary>
        /// Rebuilds regions and shells and handles one small shell per pass. It loops for as long
        /// as the last pass deleted faces, so each later pass sees shells rebuilt from the changed
        /// poly.
        /// </summary>
        internal void RemoveEdgesAroundNonManifoldByDistance()
        {

            // This doesn't work unless used for solids that don't close

            bool continueOnOuter;
            do
            {
                this.Poly.BuildNonManifoldRegionsAndShells();

                IwTArray<IwPolyShell> shells = Poly.GetPolyShells();
                // Only shells with at most a tenth of the poly's faces are handled: with 2,000
                // faces, shells of up to 200 faces.
                int maxFaces = this.Poly.GetPolyFaces().Size / 10;
                continueOnOuter = false;
                foreach (var shell in shells)
                {
                    IwTArray<IwPolyFace>? shellFaces = shell.GetPolyFaces();
                    if (shellFaces.Size <= maxFaces)
                    {
                        // Groups are split where manifold edges bend by less than 90 degrees. If
                        // that finds one group, 135 degrees is tried. If that still gives one
                        // group, the whole shell is deleted and the outer loop restarts.
                        IwTArray<IwTArray<IwPolyFace>>? faceSets = GetConnectedManifoldFaces(shellFaces, 90.0);
                        if (faceSets.Size == 1)  // no real groupings so check a little more radically
                        {
                            faceSets = GetConnectedManifoldFaces(shellFaces, 135.0);
                            if (faceSets.Size == 1)
                            {
                                Poly.DeleteNonManifoldPolyFaces(faceSets[0]);
                                continueOnOuter = true;
                                break;
                            }
                        }
                        // Without a Mesh no group can be chosen, so this shell is passed over and
                        // the scan moves to the next one.
                        if (Mesh == null)
                            continue;
                        // Each group scores the gap between the magnitude of ShellDistance and the
                        // average distance from its face points to the mesh. Points with no
                        // closest point found are left out of that average.
                        IwTArray<double> diffToShell = new IwTArray<double>();
                        foreach (var faceSet in faceSets)
                        {
                            double sumDist = 0.0;
                            int numPoints = 0;
                            foreach (var face in faceSet)
                            {
                                IwVector3d facePoint = face.GetPoint(true);
                                Mesh.ClosestPoint(facePoint, this.Poly.Tolerance, out bool found, out IwVector3d closePointmesh);
                                if (found)
                                {
                                    ++numPoints;
                                    sumDist += closePointmesh.DistanceBetween(facePoint);

                                }
                            }
                            double avDist = sumDist / numPoints;
                            diffToShell.Add(Math.Abs(Math.Abs(ShellDistance) - avDist));
                        }
                        // One pass moves the lowest score and its group to index 0 by swapping in
                        // each later entry that is below the current first. Example: scores 0.5,
                        // 0.2, 0.3 become 0.2, 0.5, 0.3 at i=1, and 0.3 is not below 0.2, so the
                        // group scored 0.2 is kept.
                        for (int i = 1; i < diffToShell.Size; ++i)
                        {
                            if (diffToShell[i] < diffToShell[0])
                            {
                                double temp1 = diffToShell[0];
                                diffToShell[0] = diffToShell[i];
                                diffToShell[i] = temp1;
                                IwTArray<IwPolyFace> temp2 = faceSets[0];
                                faceSets[0] = faceSets[i];
                                faceSets[i] = temp2;
                            }
                        }
                        // Every group but the best is deleted. The scan then stops so the next
                        // pass works on rebuilt shells, and the loop repeats only if faces were
                        // deleted.
                        continueOnOuter = faceSets.Size > 1;
                        for (int i = 1; i < faceSets.Size; ++i)
                        {
                            Poly.DeleteNonManifoldPolyFaces(faceSets[i]);
                        }
                        break;
                    }
                }
            } while (continueOnOuter);
        }

        /// <summary>
        /// Returns the border edges of the given faces: lamina edges, and edges whose radial face
        /// is outside the set. An edge between two faces of the set is left out.
        /// </summary>
        System.Collections.Generic.HashSet<IwPolyEdge> FindBoundingEdges(System.Collections.Generic.HashSet<IwPolyFace> faces)
        {
            System.Collections.Generic.HashSet<IwPolyEdge> edges = new System.Collections.Generic.HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> edges2 = IwPolyEdge.CreateArray();
            foreach (var face in faces)
            {
                face.GetPolyEdges(edges2);

                foreach (var item in edges2)
                {
                    if (item.IsLamina())
                        edges.Add(item);
                    else
                    {
                        IwPolyEdge radialEdge = item.Radial;
                        if (!faces.Contains(radialEdge.PolyFace))
                        {
                            edges.Add(item);
                        }
                    }
                }
            }
            return edges;
        }

        /// <summary>
        /// Depth-first flood fill from startFace across manifold edges whose binormal angle is at
        /// least minAngleToTraverseDeg; edges that are not manifold stop it. Returns
        /// polyFacesConsidered, or null once its size passes maxNumber. Every face reached is added
        /// to the caller's touchedFaces, even when null is returned.
        /// </summary>
        internal IwTArray<IwPolyFace> TraverseToNonManifoldEdges(IwPolyFace startFace, int maxNumber, double minAngleToTraverseDeg, System.Collections.Generic.HashSet<IwPolyFace> touchedFaces)
        {


            IwTArray<IwPolyFace> polyFacesConsidered = IwPolyFace.CreateArray();    // count any faces queuedup
            // as they eventually could be added to the returned connectedFaces or cause an early out
            // on size considerations
            IwHashArray<IwPolyFace> connectedFaces = new IwHashArray<IwPolyFace>(polyFacesConsidered, 20);
            IwTArray<IwPolyFace> facesToTraverse = IwPolyFace.CreateArray();

            facesToTraverse.Add(startFace);
            touchedFaces.Add(startFace);
            polyFacesConsidered.Add(startFace);

            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

            while (facesToTraverse.Size > 0)
            {
                // The last queued face is taken next, so the fill runs depth-first.
                IwPolyFace polyFace = facesToTraverse.PopLastElement();

                polyFace.GetPolyEdges(polyEdges);
                foreach (var edge in polyEdges)
                {
                    if (!edge.IsManifold())
                        continue;
                    double angle = edge.CalculateBinormalAngleInDegrees();
                    if (angle < minAngleToTraverseDeg)
                        continue;
                    IwPolyFace facet = edge.Radial.PolyFace;
                    if (connectedFaces.Contains(facet))
                        continue;
                    touchedFaces.Add(facet);
                    connectedFaces.AddUnique(facet);
                    // The cap is checked after each face is queued, inside the edge loop, rather
                    // than after the whole region is filled.
                    facesToTraverse.Add(facet);
                    // counted here so that most things get cut off right way.
                    if (polyFacesConsidered.Size > maxNumber)
                        return null;        // too complicated early out
                }
            }
            return polyFacesConsidered;
        }

        /// <summary>
        /// Starts a flood fill at each lamina edge whose face has not been reached yet and deletes
        /// every region the fill returns. Regions over maxToRemove faces come back as null and are
        /// kept. An edge and its mate are marked together, so each pair is looked at once.
        /// </summary>
        internal void RemoveLaminasSurroundedByNonManifolds(int maxToRemove)
        {
            System.Collections.Generic.HashSet<IwPolyFace> polyFacesToDelete = new System.Collections.Generic.HashSet<IwPolyFace>();
            System.Collections.Generic.HashSet<IwPolyFace> touchedFaces = new System.Collections.Generic.HashSet<IwPolyFace>();
            System.Collections.Generic.HashSet<IwPolyEdge> touchedEdges = new System.Collections.Generic.HashSet<IwPolyEdge>();

            foreach (var edge in Poly.GetPolyEdges() )
            {
                // loop through all laminas because thos are where the bad faces would be.
                if (touchedEdges.Contains(edge) || touchedEdges.Contains(edge.Mate))
                    continue;
                touchedEdges.Add(edge);
                touchedEdges.Add(edge.Mate);
                // touchedFaces is shared with the fills, so a region is not started again from
                // another of its lamina edges.
                if (!edge.IsLamina() || touchedFaces.Contains(edge.PolyFace))
                    continue;
                IwTArray<IwPolyFace> faces = TraverseToNonManifoldEdges(edge.PolyFace, maxToRemove, 0, touchedFaces);
                if (faces == null)
                    continue;
                foreach (var item in faces)
                {
                    polyFacesToDelete.Add(item);
                }
            }
            Poly.DeleteNonManifoldPolyFaces(polyFacesToDelete);
        }

        /// <summary>
        /// Rebuilds shells, takes those with fewer than maxFaceNumber faces (299 or fewer for 300),
        /// and deletes a face when its Mate also lies in a small shell.
        /// </summary>
        internal void RemoveFacesBetweenSmallShells(int maxFaceNumber)
        {
            // RemoveFacesWithAllNonManifoldEdgesBetweenSmallShells
            Poly.BuildNonManifoldRegionsAndShells();

            HashSet<IwPolyShell> smallShells = new();
            foreach (var shell in Poly.GetPolyShells())
            {
                if (shell.GetNumberPolyFaces() < maxFaceNumber)
                    smallShells.Add(shell);
            }
            HashSet<IwPolyFace> facesToDelete = new();
            foreach (var shell in smallShells)
            {
                IwTArray<IwPolyFace> faces = shell.GetPolyFaces();
                for (int sf = 0; sf < faces.Size; ++sf)
                {
                    IwPolyFace face1 = faces[sf];
                    IwPolyFace face2 = faces[sf].Mate;
                    // Checking both faces means a pair whose faces mate each other adds only one
                    // face, even though the scan meets it from both shells.
                    if (facesToDelete.Contains(face1) || facesToDelete.Contains(face2))
                        continue;
                    IwPolyShell shell2 = face2.PolyShell;
                    if (smallShells.Contains(shell2))
                    {
                        facesToDelete.Add(face1);
                    }
                }
            }
            Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        }

        /// <summary>
        /// Returns at once without a Mesh. Each unique edge is measured against the mesh after
        /// normals are smoothed on the poly. A negative ShellDistance expects edges outside; any
        /// other value expects them inside.
        /// </summary>
        internal void RemoveFarAwayEdges()
        {
            if (Mesh == null)
                return;
            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();
            IwDictionary<object, IwOffsetDistanceSlider> distances = new IwDictionary<object, IwOffsetDistanceSlider>();
            IwTrianglePolygonSmoothing imoothing = new IwTrianglePolygonSmoothing(Poly);
            imoothing.SimpleSmoothComputeNormals(1.0);
            imoothing.MeasureEdgesToTessellated(uniqueEdges, Mesh, ShellDistance, false, distances);

            // Edges on the wrong side lose every face around them. Example: ShellDistance -2 with
            // an edge at +0.5 removes it, while -0.5 keeps it. A signed distance of exactly 0
            // keeps the edge in both cases.
            bool outside = ShellDistance < 0;

            System.Collections.Generic.HashSet<IwPolyEdge> edgesToRemove = new System.Collections.Generic.HashSet<IwPolyEdge>();
            foreach (var item in distances)
            {
                // distances is keyed by the edge object, so the key is cast back to an edge here.
                IwPolyEdge edge = item.Key as IwPolyEdge;
                double signedDist = item.Value.DistanceToOriginal;
                if (outside && signedDist > 0.0)
                    edgesToRemove.Add(edge);
                if (!outside && signedDist < 0.0)
                    edgesToRemove.Add(edge);
            }
            IwTArray<IwPolyFace> radialFaces = new IwTArray<IwPolyFace>();
            // A HashSet collects the radial faces because removed edges of one face share them.
            System.Collections.Generic.HashSet<IwPolyFace> radialFacesUnique = new System.Collections.Generic.HashSet<IwPolyFace>();
            foreach (var edgeToRemove in edgesToRemove)
            {
                edgeToRemove.GetAllRadialFacesNonManifold(radialFaces);
                foreach (var radialFace in radialFaces)
                {
                    radialFacesUnique.Add(radialFace);
                }
            }
            Poly.DeletePolyFaces(radialFacesUnique, false, true, true);
        }

        /// <summary>
        /// For shells under maxFaceNumber faces, splits the faces into sides with
        /// TraverseShellSide, starting at each unmarked face's first non-manifold edge. When two or
        /// more sides exist, only the first two are compared by the largest mesh distance of their
        /// manifold edge midpoints. Nothing happens without a Mesh.
        /// </summary>
        internal void RemoveSmallShellsUsingDistance(int maxFaceNumber)
        {
            if (Mesh == null)
                return;
            Poly.BuildNonManifoldRegionsAndShells();

            IwTArray<IwPolyShell> smallShells = IwPolyShell.CreateArray();
            foreach (var shell in Poly.GetPolyShells())
            {
                if (shell.GetNumberPolyFaces() < maxFaceNumber)
                    smallShells.Add(shell);
            }
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            // touchedFaces spans all shells and also receives the faces chosen for deletion.
            HashSet<IwPolyFace> touchedFaces = new HashSet<IwPolyFace>();
            IwTGroups<IwPolyFace> groups = new IwTGroups<IwPolyFace>();
            IwTArray<IwPolyFace> traversalFaces = new IwTArray<IwPolyFace>();
            foreach (var shell in smallShells)
            {
                IwTArray<IwPolyFace> faces = shell.GetPolyFaces();
                groups.ReSet();
                foreach (var face in faces)
                {
                    if (touchedFaces.Contains(face))
                        continue;
                    face.GetPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        // The first non-manifold edge starts a new group from the side of its own face.
                        // Faces put into a group are marked, so later faces of the same side are
                        // skipped.
                        if (edge.IsNonManifold())
                        {
                            IwTArray<IwPolyFace>? sideFaces = IwPolyFace.CreateArray();
                            TraverseShellSide(edge.PolyFace, sideFaces);
                            groups.NewGroup();
                            foreach (var sideFace in sideFaces)
                            {
                                touchedFaces.Add(sideFace);
                                groups.AddObjectToCurrentGroup(sideFace);
                            }
                            break;
                        }
                    }
                }
                // A shell with only one side found is left alone.
                if (groups.Size > 1)  // get distances and find the shortest one, delete faces in other group
                {
                    double maxDistanceGroupZero = 0.0;
                    double maxDistanceGroupOne = 0.0;
                    for (int g = 0; g < 2; g++)
                    {
                        groups.GetObjectsInGroup(g, traversalFaces);
                        for (int gf = 0; gf < traversalFaces.Size; gf++)
                        {
                            traversalFaces[gf].GetPolyEdges(edges);
                            foreach (var edge in edges)
                            {
                                if (!edge.IsManifold())
                                    continue;  // vertex edge
                                IwVector3d pointOnEdge = edge.Evaluate(0.5);
                                Mesh.ClosestPoint(pointOnEdge, Poly.Tolerance, out bool found, out IwVector3d closePointmesh);
                                double distance = closePointmesh.DistanceBetween(pointOnEdge);
                                if (g == 0)
                                {
                                    if (distance > maxDistanceGroupZero)
                                        maxDistanceGroupZero = distance;

                                }
                                else
                                {
                                    if (distance > maxDistanceGroupOne)
                                        maxDistanceGroupOne = distance;
                                }
                            }
                        }
                    }

                    // The side with the smaller largest distance is deleted. For example, 0.3
                    // against 0.8 deletes side 0, and equal values delete side 1.
                    if (maxDistanceGroupZero < maxDistanceGroupOne)   // kill group with max < max of the two
                        groups.GetObjectsInGroup(0, traversalFaces);
                    else
                        groups.GetObjectsInGroup(1, traversalFaces);
                    foreach (var faceToKill in traversalFaces)
                    {
                        touchedFaces.Add(faceToKill);
                        facesToDelete.Add(faceToKill);
                    }
                }
            }
            Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        }

        /// <summary>
        /// Scores each face in small shells by votes. At a non-manifold edge, the angle between the
        /// normals of the two faces on the Mate side is compared with the same angle at the radial
        /// edge's mate. If one is smaller by more than 30 degrees, every face on the matching side
        /// gets a vote. Example: 20 against 70 degrees votes the edge's own side, while 50 against
        /// 70 votes nothing.
        /// </summary>
        internal void RemoveSmallShellsUsingTangency(int maxFaceNumber)
        {
            Poly.BuildNonManifoldRegionsAndShells();

            IwTArray<IwPolyShell> smallShells = IwPolyShell.CreateArray();
            foreach (var shell in Poly.GetPolyShells())
            {
                if (shell.GetNumberPolyFaces() < maxFaceNumber)
                    smallShells.Add(shell);
            }
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            Dictionary<IwPolyFace, int> faceVotes = new Dictionary<IwPolyFace, int>();
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyFace> traversalFaces = IwPolyFace.CreateArray();
            foreach (var shell in smallShells)
            {
                IwTArray<IwPolyFace> faces = shell.GetPolyFaces();
                // Votes restart for each shell and every face starts at zero, so every face of the
                // shell has an entry.
                faceVotes.Clear();
                for (int i = 0; i < faces.Size; i++)
                {
                    faceVotes.Add(faces[i], 0);
                }
                foreach (var face in faces)
                {
                    face.GetPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        if (edge.IsNonManifold())
                        {
                            IwVector3d normalFirst = edge.Mate.PolyFace.GetNormal(true);
                            IwVector3d normalSecond = edge.Mate.Radial.PolyFace.GetNormal(true);
                            double angleFirst = normalFirst.AngleBetweenInDegrees(normalSecond);
                            IwPolyEdge radialDualEdge = edge.Radial.Mate;

                            IwVector3d normalFirstRadial = radialDualEdge.PolyFace.GetNormal(true);
                            IwVector3d normalSecondRadial = radialDualEdge.Radial.PolyFace.GetNormal(true);
                            double angleSecond = normalFirstRadial.AngleBetweenInDegrees(normalSecondRadial);

                            // Only do whan difference is 30 degrees on new measurement, too complicated to deal with few differences
                            if (angleFirst < angleSecond - 30.0)
                                TraverseShellSide(edge.PolyFace, traversalFaces);
                            else if (angleSecond < angleFirst - 30.0)
                                TraverseShellSide(edge.Radial.PolyFace, traversalFaces);
                            else
                                traversalFaces.ReSet();
                            foreach (var traversalFace in traversalFaces)
                            {
                                // Each voted face must belong to the shell being scored; the
                                // assert fires on a side that reaches outside it.
                                if (!faceVotes.ContainsKey(traversalFace))
                                    IwAssert.Fails();
                                ++faceVotes[traversalFace];
                            }
                        }
                    }
                }
                // just in case they don't share an edge or whatever
                int countVores = 0;
                // Voted faces are deleted only when more than half the face count minus one got no
                // vote, using integer division. For 10 faces the limit is 4, so at least 5 unvoted
                // faces are needed. For 3 faces the limit is 0, so one unvoted face is enough.
                foreach (var faceVote in faceVotes)
                {
                    if (faceVote.Value == 0)
                        ++countVores;
                }
                if (countVores > faceVotes.Count / 2 - 1)
                {
                    foreach (var faceVote in faceVotes)
                    {
                        if (faceVote.Value > 0)
                            facesToDelete.Add(faceVote.Key);
                    }
                }
            }
            Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        }
    }
}
