using System;
using System.Collections.Generic;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations {
    /// <summary>
    /// This class allows us to pave a list of polygons making up a closed polygonal mesh 
    /// with quads. The difference is that we want to preserve the boundary of the mesh.
    /// </summary>
    /// <remarks>
    /// The code for this class was derived from class IwQuadTessOnPolyHedron.
    /// The code has changed considerably in order to allow paving of a closed mesh.
    /// </remarks>
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        public void PaveFacesOnMeshWithQuads(IwTArray<IwPolyFace> facesToPave,
            QuadSizes sizeComputation, out bool problemFound, out bool growingBoundaryProblem ) {
            growingBoundaryProblem = false; // false until proven true in the 'while' loop below (the infinite loop detector).
            problemFound = false; // false until proven true in the 'while' loop below
            IwExtent3d initialExtents = new IwExtent3d();
            // Init leaves the extent empty, so the first Union yields exactly the first face's
            // box; starting from a default box would widen the sum of the face extents.
            initialExtents.Init(); // If it's not uninited, then the initial bbox has
            // an effect on the sum of the passed in faces extents. We must start with
            // a bogus bbox as we don't want any such effect.

            IwExtent3d boundingBboxTemp = new IwExtent3d();
            IwExtent3d boundingBoxComputed = new IwExtent3d();

            foreach (IwPolyFace face in facesToPave) {
                face.CalculateBoundingBox(ref boundingBboxTemp);
                // Union writes into boundingBoxComputed, which is then copied back so that the
                // running extent grows with each face.
                initialExtents.Union(boundingBboxTemp, ref boundingBoxComputed);
                initialExtents = boundingBoxComputed;
            }
            UVDomainTrimmed = new IwExtent2d(initialExtents);
            QuadSizingFunction = sizeComputation;

            // A new heuristic here-- we like to keep number of polygonal edges in
            // our face list as low as possible. We'll use the sum of the edges of the passed-in
            // faces to this effect.
            int initialNoEdgesOnBoundary = 0;
            // The total counts every polygonal edge of every face, so an edge shared by two
            // passed-in faces is counted twice.
            foreach (IwPolyFace face in facesToPave) {
                initialNoEdgesOnBoundary += face.GetNumberOfPolyEdges();

            }
            StartupPaving(facesToPave);

            // at this point, we have assigned an age of 1 to all the vertices of each
            // face. We now have a list of edges of the boundary mesh that we are supposed to
            // tessellate. The idea now is to start paving the mesh with single quad
            // patterns starting with the edges of the boundary mesh.

            bool drawIt = false;

            if (drawIt) {
                Gfx.Erase();
                for (int i = 0; i < facesToPave.Size; i++) {
                    facesToPave[i].Draw();
                }
                Gfx.Show(false);

                // Now print out the ages of the vertices with white lettering. Use a black color
                // for the polyface so that we get the white letters on a black background for
                // demo purposes.
                IwTArray<IwPolyVertex> pTmpVertexArray = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> pPolyVertexArray = new IwTArray<IwPolyVertex>();

                PolyBrep.GetPolyVertices(pTmpVertexArray);
                for (int iX = 0; iX < pTmpVertexArray.Size; iX++) {
                    IwPolyVertex polyVertex = pTmpVertexArray[iX];
                    if (polyVertex.GetAge() != 0) {
                        pPolyVertexArray.Add(polyVertex);
                    }
                }
                Gfx.Black();
                facesToPave[0].Draw();
                Gfx.White();

                for (int iX = 0; iX < pPolyVertexArray.Size; iX++) {
                    pPolyVertexArray[iX].Draw();
                }
                Gfx.Draw(false);
            }

            IwTArray<IwPolyFace> facesToProcess = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            facesToProcess.Append(facesToPave);

            // I'm about to generate some new faces. All the faces that are being passed in
            // will need to be cleaned up (made continuous and the diamond lines removed) because
            // these newly generated faces need to be raster regularized in the end. This
            // is particularly important for the subsequent swapping operation. The
            // swapping operation is better off when this parameterization regularity is 
            // here.
            cleanNoDiamondsEtc(facesToProcess);

            find2FormerDiamondsAndSetAges(facesToProcess);
            int howManyTimesWeLooped = 0;
            // The outer loop runs at most 1000 passes; the post-increment counts the pass that
            // fails the test, so a cutoff leaves howManyTimesWeLooped at 1001, which the check
            // after the loop catches with ">= 1000".
            while (facesToProcess.Size > 0 && howManyTimesWeLooped++ < 1000) {
                int currentPaveLevel = CurrentPaveLevel++;

                // NumberRings > 0 ==> The user has set the number of rings of quads to generate.
                // Stop when you hit this paving level
                if (NumberRings > 0) {
                    // CurrentPaveLevel has already been incremented here, so paving stops after
                    // NumberRings levels and the faces still unpaved are deleted.
                    if (CurrentPaveLevel > NumberRings) {
                        PolyBrep.DeletePolyFaces(facesToProcess, false, true, true);
                        break;
                    }
                }

                int numberOfEdges = 0;
                foreach (var faceToProcess in facesToProcess) {
                    numberOfEdges += faceToProcess.GetNumberOfPolyEdges();
                }

                // heuristic-- An infinite loop is occurring. Handle it
                if (numberOfEdges > initialNoEdgesOnBoundary * 3 && numberOfEdges > 40) {
                    IwAssert.Message("IwQuadTessOnPolyHedron:Boundary is growing. Giving up tessellation..");
                    growingBoundaryProblem = true;
                    PolyBrep.DeletePolyFaces(facesToProcess, false, true, true);
                    return;
                }

                // Update the number of edges on the original boundary if its number has been exceeded
                if (numberOfEdges < initialNoEdgesOnBoundary)
                    initialNoEdgesOnBoundary = Math.Max(20, numberOfEdges);
                bool keepMeshing = true;
                boundaryEdges.ReSet();
                facesToProcess[0].GetPolyEdges(boundaryEdges);
                while (keepMeshing && facesToProcess.Size > 0) {
                    // Notice that we are not using the number of vertices in the computation.
                    // This is because we may destroy this count later by swapping. 
                    IwTArray<IwPolyFace> faces = PolyBrep.GetPolyFaces();

                    swapAndStuff(facesToProcess, newFaces, out keepMeshing, out problemFound);
                    // On a problem the method returns at once, skipping the valence-2,
                    // H-shaped-edge, five-sided and diamond cleanup at the end.
                    if (problemFound) {
                        return;
                    }

                    if (drawIt) {
                        IwTArray<IwPolyVertex> pTmpVertexArray = new IwTArray<IwPolyVertex>();
                        IwTArray<IwPolyVertex> pPolyVertexArray = new IwTArray<IwPolyVertex>();

                        PolyBrep.GetPolyVertices(pTmpVertexArray);
                        for (int iX = 0; iX < pTmpVertexArray.Size; iX++) {
                            IwPolyVertex polyVertex = pTmpVertexArray[iX];
                            if (polyVertex.GetAge() != 0) {
                                pPolyVertexArray.Add(polyVertex);
                            }
                        }
                        Gfx.Black();
                        facesToPave[0].Draw();
                        Gfx.White();

                        for (int iX = 0; iX < pPolyVertexArray.Size; iX++) {
                            pPolyVertexArray[iX].Draw();
                        }
                        Gfx.Draw(false);

                    }
                    IwTArray<IwPolyFace> brepFacesAfterSwap = PolyBrep.GetPolyFaces();
                    facesToProcess.ReSet();
                    facesToProcess.Append(newFaces);
                    // Leave the inner loop when no vertex below the current pave level remains, or
                    // when the brep face count did not change across swapAndStuff; without the
                    // second test a pass that adds and deletes nothing would repeat forever.
                    if (!HaveVerticesUnderCurrentPaveLevel(facesToProcess) || faces.Size == brepFacesAfterSwap.Size) {
                        // though this face still has vertices with age less than the current paveLevel
                        // we did not add or delete anything to the faceList. So we will end up in an
                        // infinite loop if we don't ship out of here
                        break;
                    }
                }
            }

            // if 'howManyTimesWeLooped' >= 1000 then this is a problem
            if (facesToProcess.Size > 0 && howManyTimesWeLooped >= 1000) {
                IwAssert.Message("FATAL..FATAL...FATAL..IwQuadTessOnPolyHedron:Boundary is growing. Giving up tessellation..");
                problemFound = true;
                PolyBrep.DeletePolyFaces(facesToProcess, false, true, true);
            }
            // Removing valence-2 vertices and duplicate faces first means the two-sided face test
            // below sees the reduced vertex lists.
            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();

            IwTArray<IwPolyEdge> pedges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyVertex> pvertices = IwPolyVertex.Bin.RecycleArray();
            IwTArray<IwPolyFace> pAllFaces = new IwTArray<IwPolyFace>();

            // We possibly have some borders left around the mesh. These need to go up. But there may
            // be more than 1 polyedges sharing the same two polyvertices. The way to eliminate this
            // is to scoop up consecutive polyEdges shared by 2 adjacent polygons, build a list of edges 
            // and polyvertices between these. The swap the polyvertices, thereby removing 2-sided and
            // one-sided boundaries. We need to repeat this procedure for all the polygons in the mesh.

            PolyBrep.GetPolyFaces(pAllFaces);
            int nFaces = pAllFaces.Size;
            bool bAtLeastOneFaceHasBeenDeleted = false;

            for (int iFace = 0; iFace < nFaces; iFace++) {
                IwPolyFace face = pAllFaces[iFace];
                int np = face.GetNumberOfPolyEdges();
                face.GetPolyVertices(pvertices);

                // So, have we got a 2-sided polygon on our hands. delete it and Sew it together
                // Note that 2-sided polygons can only be on the ourside of the polyhedron
                // typically when the boundary is not complete.
                if (np > pvertices.Size) {
                    int foundPosition;
                    if (quadFaces.FindElement(face, out foundPosition)) {
                        quadFaces.RemoveAt(foundPosition);
                    }
                    PolyBrep.DeletePolyFace(face, false, true, true);
                    bAtLeastOneFaceHasBeenDeleted = true;
                } else {
                    bool bFixed;
                    FixConsecutiveEdgesSharedBySameAdjacentPolygon2(face, out bFixed);
                }
            }

            // Sewing is only needed after a face deletion opened the mesh; faces handled by
            // FixConsecutiveEdgesSharedBySameAdjacentPolygon2 do not set this flag.
            if (bAtLeastOneFaceHasBeenDeleted) {
                int nEdgesDeleted, nEdgesCreated;
                PolyBrep.Sew(PolyBrep.Tolerance, true, false, true, out nEdgesDeleted, out nEdgesCreated,
                    false, false, null, true);
            }
            PolyBrep.RemoveHShapedEdges();
            PolyBrep.SplitFiveSidedFaces();
            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();
            IwStatus rc = PolyBrep.CleanDiamondPolygons();
        }

        //// This function returns consecutive polylines when the passed in polyedge is a
        //// sharedPolyline of 2 polygons. Otherwise, it adds the polyedge to the list and returns.
        //// This function caters to the case when there are multiple s directional polylines
        //// between 2 faces. This function goes back and forth (in both ways) from the polyedge
        //// to generate a list of polyedges sitting between 2 polygons. The list is in the order of
        //// placement as well.
        public static IwStatus FindConsecutiveEdgesSharedBySameAdjacentPolygon2(IwPolyEdge pEdge,
            IwTArray<IwPolyEdge> rConEdges) {
            rConEdges.ReSet();
            if (pEdge.IsLamina() || pEdge.IsWire())
                return IwStatus.Success;

            // Get the two faces that share this polyedge
            IwPolyFace shadingFace = pEdge.Radial.PolyFace;
            if (pEdge.PolyFace == shadingFace)
                return IwStatus.Success;

            IwTArray<IwPolyEdge> clockwiseEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> counterClockwiseEdges = IwPolyEdge.Bin.RecycleArray();
            int loopCounter = 0;

            // pick up counterclockwisePolyEdge list. 
            IwPolyEdge currentEdge = pEdge;
            bool done = false;
            // The done flag is never set, so only the breaks end this loop; the counter caps it at
            // 101 edges.
            while (!done) {
                // safeGuard for possible infinite loops
                if (loopCounter > 100) {
                    break;
                }
                IwPolyEdge pNextEdge = currentEdge.CCWPolyEdge;
                if (pNextEdge == pEdge) // come back to same place
                    break; // we have gone all around. get out
                // stop if you reach lamina or if the next edge that you were shared by 
                // an entirely different polygon
                if (pNextEdge.IsLamina()
                    || pNextEdge.Radial.PolyFace != shadingFace) {
                    break;
                }
                clockwiseEdges.Add(pNextEdge);
                currentEdge = pNextEdge;
                loopCounter++;
            }
            // pick up clockwise polyEdge list.
            loopCounter = 0;
            currentEdge = pEdge;
            while (!done) {
                // safeGuard for possible infinite loops
                if (loopCounter > 100) {
                    break;
                }
                IwPolyEdge pNextEdge = currentEdge.CWPolyEdge;
                if (pNextEdge == pEdge) // come back to same place
                    break; // we have gone all around. get out

                // stop if you reach lamina or if the next edge that you were shared by 
                // an entirely different polygon
                if (pNextEdge.IsLamina()
                    || pNextEdge.Radial.PolyFace != shadingFace)
                    break;
                counterClockwiseEdges.Add(pNextEdge);
                currentEdge = pNextEdge;
                loopCounter++;
            }

            if ((counterClockwiseEdges.Size == 0) && (clockwiseEdges.Size == 0))
                return IwStatus.Success;

            // Reversing the CW run puts the list in order of placement, ending at pEdge.
            if (counterClockwiseEdges.Size > 0) {
                counterClockwiseEdges.ReverseArray();
                rConEdges.Append(counterClockwiseEdges);
            }
            rConEdges.Add(pEdge);
            if (clockwiseEdges.Size > 0)
                rConEdges.Append(clockwiseEdges);
            return IwStatus.Success;
        }


        //there is 1 instance where you actually want to fix everything: 
        //whenever edges are shared between two polygons in an unparameterized polyBrep
        public static IwStatus FixConsecutiveEdgesSharedBySameAdjacentPolygon2(IwPolyFace pFace, out bool rbFixed) {
            // Initialize state to unaltered
            rbFixed = false;
            IwTArray<IwPolyEdge> bwaPolyEdge = IwPolyEdge.Bin.RecycleArray();
            IwStatus status;
            IwPolyBrep polyBrep = pFace.PolyBrep;
            pFace.GetPolyEdges(bwaPolyEdge);
            int cPolyEdges = bwaPolyEdge.Size;
            IwTArray<IwPolyEdge> consecutiveEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> deleteEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyVertex> deleteVertices = IwPolyVertex.Bin.RecycleArray();

            HashSet<IwPolyEdge> procssedEdges = new HashSet<IwPolyEdge>();
            for (int i = 0; i < cPolyEdges; i++) {
                var pEdge = bwaPolyEdge[i];
                // The edge list of the face is taken before any vertex is deleted, so later
                // entries can be edges removed by an earlier merge; the processed set skips the
                // edges of runs already handled.
                var processed = procssedEdges.Contains(pEdge);
                if (processed) {
                    continue;
                }
                // Find the consecutive polyEdges on this same face
                status = FindConsecutiveEdgesSharedBySameAdjacentPolygon2(pEdge, consecutiveEdges);

                // Get rid of these consecutive polyEdges.
                if (consecutiveEdges.Size > 0) {
                    int sizePolyEdges = consecutiveEdges.Size;
                    for (int j = 0; j < sizePolyEdges; j++) {
                        procssedEdges.Add(consecutiveEdges[j]);
                    }
                    deleteVertices.ReSet();
                    // The polyVertices in between the polyEdges are actually reundant. So, 
                    // arrange to get rid of them
                    for (int j = 0; j < sizePolyEdges - 1; j++) {
                        deleteVertices.Add(consecutiveEdges[j].EndVertex);
                    }
                    int n = deleteVertices.Size;
                    for (int j = 0; j < n; j++) {
                        IwPolyVertex ipv = deleteVertices[j];
                        polyBrep.DeleteTopologicalVertex(ipv, deleteEdges);
                    }
                    rbFixed = true;
                }
                else {
                    procssedEdges.Add(pEdge);
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// flag picks the debug view: 1 shows vertex indices, 2 shows edges, 3 shows edges with
        /// length labels, 4 and 5 show vertex ages, and any other value draws only the mesh with
        /// non-quad faces in yellow. Text height scales with the bounding-box diagonal, so with a
        /// diagonal of 100 the index labels are 1 unit tall.
        /// </summary>
        public override void Draw(int flag) {
            IwExtent3d ibox = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref ibox);
            var diagonal = ibox.DiagonalVector.Length();

            Gfx.Erase();
            // The mesh and the non-quad faces are drawn only for flags other than 2 and 3, so the
            // edge views are shown without the underlying mesh.
            if (2 != flag && 3 != flag) {
                if (flag != 3) {
                    PolyBrep.Draw();
                    IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                    PolyBrep.GetPolyFaces(faces);
                    foreach (var face in faces) {
                        if (!quadAgeMap.ContainsKey(face)) {
                            Gfx.Yellow();
                            face.Draw();
                        }
                    }
                }
            }
            {
                if (1 == flag) {
                    // vertex indices
                    IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                    PolyBrep.GetPolyVertices(vertices);
                    foreach (var iwPolyVertex in vertices) {
                        StringBuilder buf = new StringBuilder();
                        StringBuilder sb = buf.AppendFormat("{0}", iwPolyVertex.UserIndex1);
                        Gfx.DrawString(buf.ToString(), iwPolyVertex.Point, diagonal / 100);
                    }
                }

                if (4 == flag) {
                    // vertex ages
                    IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                    PolyBrep.GetPolyVertices(vertices);
                    foreach (var iwPolyVertex in vertices) {
                        StringBuilder buf = new StringBuilder();
                        StringBuilder sb = buf.AppendFormat("{0}", iwPolyVertex.GetAge());
                        Gfx.DrawString(buf.ToString(), iwPolyVertex.Point, diagonal / 250);
                    }
                }

                // edges or boundaries
                if (2 == flag || 3 == flag) {
                    {
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        PolyBrep.GetPolyEdges(edges);
                        foreach (var iwPolyEdge in edges) {
                            // Cyan marks edges with a recorded boundary length, red marks edges
                            // touching an aged vertex, and blue marks unshared edges or edges
                            // whose radial has no recorded length.
                            if (boundaryEdgeLengthMap.ContainsKey(iwPolyEdge)) {
                                Gfx.Cyan();
                                IwVector3d tmpPoint;
                                iwPolyEdge.EvaluatePoint(0.3, out tmpPoint);
                                StringBuilder buf = new StringBuilder();
                                StringBuilder sb =
                                    buf.AppendFormat("l: {0} ", boundaryEdgeLengthMap[iwPolyEdge]);

                                iwPolyEdge.Draw();
                                if (3 == flag) {
                                    Gfx.DrawString(buf.ToString(), tmpPoint, diagonal / 1000);
                                }
                            }

                            // is this a boundary polyedge
                            else if (iwPolyEdge.StartVertex.GetAge() != 0 || iwPolyEdge.EndVertex.GetAge() != 0) {
                                IwVector3d temp;
                                iwPolyEdge.EvaluatePoint(0.3, out temp);
                                Gfx.Red();
                                StringBuilder buf = new StringBuilder();
                                iwPolyEdge.Draw();
                                if (3 == flag) {
                                    Gfx.DrawString(buf.ToString(), temp, diagonal / 1000);
                                }
                            } else if (iwPolyEdge.Radial == null) {
                                Gfx.Blue();
                                iwPolyEdge.Draw();
                            } else if (!boundaryEdgeLengthMap.ContainsKey(iwPolyEdge.Radial)) {
                                Gfx.Blue();
                                iwPolyEdge.Draw();
                            }
                        }
                    }
                }



                if (5 == flag) {
                    // legal vertices
                    IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                    PolyBrep.GetPolyVertices(vertices);
                    for (int i = vertices.Size, j = 0; j < i; j++) {
                        var vertex = vertices[j];
                        int age = vertex.GetAge();
                        StringBuilder buf = new StringBuilder();
                        StringBuilder sb = buf.AppendFormat("{0}", age);
                        Gfx.DrawString(buf.ToString(), vertex.Point, diagonal / 100);
                    }
                }
            }
        }

        public override void Draw() {
            IwExtent3d ibox = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref ibox);

            var diagonal = ibox.DiagonalVector.Length();
            PolyBrep.Draw();
            Gfx.Show(false);
        }
    }
}
