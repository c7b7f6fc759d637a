/*
 * Cleans up and reshapes a quad poly brep that is built against a mesh, as part of a partial class
 * whose instance members PolyBrep, Mesh, Grid and InitialSpanZ supply the working geometry.
 * PostProcessSmoothingAndCleanup smooths vertices, relaxes vertices of twisted faces and then
 * keeps requadizing small faces that have valence-3 corners. SubdivideAroundLaminas deletes
 * non-quad faces next to lamina edges, cuts the remaining faces under a new material band and
 * projects the new vertices onto the mesh. AddFacesOnWrongSideOfMesh compares face normals with
 * closest-point mesh normals to grow a caller-owned removal set.
 * SnapEdgeVerticesToPlaneIntersections moves edge end vertices onto mesh points, using a
 * vertex-disjoint parallel pass followed by a serial remainder, and GroupFacesByConnectivity
 * splits faces into groups linked by pairwise face intersection.
 */
namespace Teltazo.SolidsApplications
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Mesh;
    using Teltazo.SolidsSharp.Performance;
    using Teltazo.SolidsSharp.Polygon;

    public partial class IwQuadWrapWithOccTree
    {
        /// <summary>
        /// Runs three stages that share one set of lamina vertices: ten smoothing passes, ten
        /// relaxation passes over the vertices of twisted faces, and then a loop of up to 100
        /// passes that requadizes small faces around valence-3 corners and stamps materialID onto
        /// faces. If a requadize in the face scan of that last stage happened, ten more smoothing
        /// passes follow. The brep is edited in place.
        /// </summary>
        public static void PostProcessSmoothingAndCleanup(IwPolyBrep pavingBrep, IwMesh mesh, double maxProjectionScale, double maxLength, int materialID)
        {
            // The ends of every lamina edge, with duplicates removed by the set. The set is built
            // once, so the closing smoothing round uses the lamina vertices found before any
            // requadizing.
            HashSet<IwPolyVertex> laminaVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> pPaveLamina = new IwTArray<IwPolyEdge>();
            pavingBrep.GetLaminaEdges(pPaveLamina);
            foreach (IwPolyEdge lamina in pPaveLamina)
            {
                bool bVertexSet = laminaVertices.Add(lamina.StartVertex);
                bool bVertexSet2 = laminaVertices.Add(lamina.EndVertex);
            }
            for (int s = 0; s < 10; ++s)
            {
                mesh.PlanarDepthVertexSmoothing(pavingBrep, maxProjectionScale, maxProjectionScale, laminaVertices, 1);
            }
            // commonly GCD and IVPolarManifoldTet output can be twisted causing corruption of mesh,
            // this section attempts to fixes those to make pointy feet a little better
            IwTArray<IwPolyFace> twistedFaces = pavingBrep.FindTwistedFaces(90);
            if (twistedFaces.Size > 0)
            {
                // Each pass computes every target position first and only then writes them all.
                // Within a pass, a target therefore uses neighbor positions from the start of that
                // pass, whatever order the faces are visited in.
                for (int o = 0; o < 10; ++o)
                {
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                    IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                    HashSet<IwPolyVertex> twistedVertices = new HashSet<IwPolyVertex>();
                    IwTArray<IwPolyEdge> interiorVertexEdges = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyFace twistFace in twistedFaces)
                    {
                        twistFace.GetPolyEdges(polyEdges);
                        foreach (IwPolyEdge polyEdge in polyEdges)
                        {
                            if (twistedVertices.Contains(polyEdge.StartVertex))
                            {
                                continue;
                            }
                            else if (!polyEdge.StartVertex.IsLaminaVertex())
                            {
                                verts.Add(polyEdge.StartVertex);
                                polyEdge.StartVertex.GetStartingPolyEdges(interiorVertexEdges);
                                IwVector3d avgVertex = IwVector3d.Zero;
                                foreach (IwPolyEdge interiorEdge in interiorVertexEdges)
                                {
                                    avgVertex += interiorEdge.EndPoint;
                                }
                                avgVertex /= interiorVertexEdges.Size;
                                // The target lies one fifth of the way from the vertex toward the
                                // mean of the end points of its starting edges. Example: a vertex
                                // at (0,0,0) whose neighbor ends average (5,0,0) gets (5 + 0*4)/5
                                // = (1,0,0). Ten passes compound this pull.
                                IwVector3d newPoint = (avgVertex + polyEdge.StartVertex.Point * 4) / 5;
                                points.Add(newPoint);
                            }
                        }
                    }
                    // verts and points are filled in step, so index i pairs a vertex with its
                    // target. A vertex reached from several twisted faces has one entry per visit
                    // and is written once per entry.
                    for (int i = 0; i < verts.Size; ++i)
                    {
                        IwPolyVertex verRep = verts[i];
                        IwVector3d pointRep = points[i];
                        // A frozen vertex keeps its position even though a target was computed for
                        // it.
                        if (!verRep.IsFrozen)
                        {
                            verRep.Point = pointRep;
                        }
                    }
                }
            }
            bool bDone = false;
            bool bRefreeze = false;
            int iCount = 0;
            // Each pass makes at most one requadize in the vertex scan and one in the face scan,
            // because each scan breaks out after its first change. bDone stays true only for a
            // pass that changes nothing.
            while (!bDone)
            {
                ++iCount;
                // Caps the loop at 100 passes. The check runs at the top, so pass 101 is never
                // started even when pass 100 set bDone to false.
                if (iCount > 100)
                {
                    break;
                }
                bDone = true;
                
                // look for extraordinary points with 3 quads
                /// this fix it trying to connect everything
                IwTArray<IwPolyFace> entireList = new IwTArray<IwPolyFace>();
                // Looks for a valence-3 vertex that has more than one triangle among its faces,
                // e.g. three faces of which two have 3 edges; all of that vertex's faces are
                // requadized together. The break leaves only this vertex scan, so the face scan
                // below still runs in the same pass, on the edited brep.
                foreach (IwPolyVertex polyVertex in pavingBrep.GetPolyVertices())
                {
                    if (polyVertex.ComputeValence() == 3)
                    {
                        polyVertex.GetPolyFaces(entireList);
                        int count = 0;
                        foreach (IwPolyFace item in entireList)
                        {
                            if (item.GetNumberOfPolyEdges() == 3)
                            {
                                count++;
                            }
                        }
                        if (count > 1)
                        {
                            IwStatus stat = pavingBrep.RequadizeFaces(entireList, 1);
                            bDone = false;
                            break;
                        }
                    }
                }

                IwTArray<IwPolyEdge> polyEdgesToRemove = new IwTArray<IwPolyEdge>();
                // Apart from finding small faces, this scan is where materialID is written. A fix
                // breaks out early, so only a pass that fixes nothing stamps every face; if the
                // 100-pass cap ends the loop, faces after the last break keep their previous ID.
                foreach (IwPolyFace polyFace in pavingBrep.GetPolyFaces())
                {
                    polyFace.MaterialID = materialID;
                    polyFace.GetPolyEdges(polyEdgesToRemove);
                    bool badMesh = false;
                    // if this face is SMALLER than a given amount
                    double dLengthTest = 0;
                    foreach (IwPolyEdge polyEdge in polyEdgesToRemove)
                    {
                        dLengthTest += polyEdge.Length();
                        if (polyEdge.IsFrozen)
                        {
                            badMesh = true;
                        }
                        if (polyEdge.StartVertex.IsFrozen)
                        {
                            badMesh = true;
                        }
                        if (polyEdge.EndVertex.IsFrozen)
                        {
                            badMesh = true;
                        }
                    }

                    // Only faces whose perimeter is under 1.3 times maxLength are candidates. With
                    // maxLength 10 the limit is 13, so a quad with sides of 3 (perimeter 12)
                    // qualifies and one with sides of 3.5 (perimeter 14) does not.
                    if (dLengthTest < 1.3 * maxLength && !badMesh)
                    {
                        // assuming all these faces will be converted to 4 poly
                        if (polyEdgesToRemove.Size == 4)
                        {
                            // find the 3-like points

                            int iValences = 0;
                            int iValBad = 0;
                            IwPolyEdge easier = null;
                            // iValences counts edges whose start vertex has valence 3, and iValBad
                            // counts those whose start vertex has valence 5. easier ends up as the
                            // last manifold edge whose two ends both have valence 3.
                            foreach (IwPolyEdge polyEdge in polyEdgesToRemove)
                            {
                                    int iVal = polyEdge.StartVertex.ComputeValence();
                                    if (iVal == 3)
                                    {
                                        iValences++;
                                        if (polyEdge.EndVertex.ComputeValence() == 3)
                                        {
                                            if (polyEdge.IsManifold())
                                            {
                                                easier = polyEdge;
                                            }
                                        }
                                    }
                                    if (iVal == 5)
                                    {
                                        iValBad++;
                                    }
                            }
                            // extend the group a little
                            if (iValences >= 3)
                            {
                                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                                polyFaces.Add(polyFace);
                                bool boolDelVert = true;
                                // The last argument to the ring expansion is false only for the
                                // mix of exactly three valence-3 starts and one valence-5 start.
                                if (iValBad == 1 && iValences == 3)
                                {
                                    boolDelVert = false;
                                }
                                IwTArray<IwPolyFace> expandedFaces = IwPolyBrep.RingExpandFaceGroup(pavingBrep, polyFaces, 1, null, boolDelVert);
                                // The seed face is appended so that it is part of the requadized
                                // group, whatever the expansion returns.
                                expandedFaces.Add(polyFace);
                                bRefreeze = true;
                                IwStatus stat = pavingBrep.RequadizeFaces(expandedFaces, 1);
                                bDone = false;
                                break;
                            }
                            else if (iValences == 2 && easier != null)
                            {
                                IwTArray<IwPolyFace> group = new IwTArray<IwPolyFace>();
                                group.Add(easier.PolyFace);
                                group.Add(easier.Radial.PolyFace);
                                if (easier.CCWPolyEdge.IsManifold())
                                {
                                    group.Add(easier.CCWPolyEdge.Radial.PolyFace);
                                }
                                if (easier.CWPolyEdge.IsManifold())
                                {
                                    group.Add(easier.CWPolyEdge.Radial.PolyFace);
                                }
                                // The group starts with two faces, so it reaches four only when
                                // both side edges are manifold. Otherwise the scan moves on to the
                                // next face without making a change.
                                if (group.Size == 4)
                                {
                                    bRefreeze = true;
                                    IwStatus stat = pavingBrep.RequadizeFaces(group, 1);
                                    bDone = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // The closing smoothing runs only after a fix from the face scan. Fixes from the
            // valence-3 vertex scan alone do not set bRefreeze.
            if (bRefreeze)
            {
                for (int s = 0; s < 10; ++s)
                {
                    mesh.PlanarDepthVertexSmoothing(pavingBrep, maxProjectionScale, maxProjectionScale, laminaVertices, 1);
                }
            }
        }

        /// <summary>
        /// Deletes non-quad faces that touch lamina start vertices until every face gathered around
        /// them is a quad. It then builds cutting lines through those faces, subdivides the brep
        /// along them under a new material band, and ray-projects the vertices reported by the
        /// subdivision onto the mesh. Material IDs of 1000 or more are read as bands of 1000, and
        /// the new faces get the band above the last one seen.
        /// </summary>
        public static void SubdivideAroundLaminas(IwPolyBrep polyBrep, IwMesh mesh, double projectionScale, IwTArray<IwPolyEdge> laminaEdges)
        {
            // get all faces around laminas
            HashSet<IwPolyFace> polyFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> subFaces = new IwTArray<IwPolyFace>();
            // materialID is not reset between cleanup passes, so it keeps the band of the last
            // face with an ID of 1000 or more seen in any pass. If no such face is seen, it stays
            // 0 and the cut faces get 1000.
            int materialID = 0;

            // clean out bad faces that might cause song and dance with side wrapping
            bool bDone = false;
            while (!bDone)
            {
                bDone = true;
                polyFaces.Clear();
                // Only faces on each lamina edge's start vertex are gathered; the set drops faces
                // shared by several of those vertices.
                foreach (IwPolyEdge lamina in laminaEdges)
                {
                    lamina.StartVertex.GetPolyFaces(subFaces);
                    foreach (IwPolyFace filFace in subFaces)
                    {
                        bool addInt = polyFaces.Add(filFace);
                        if (filFace.MaterialID >= 1000)
                        {
                            // Integer division gives the band, e.g. 3045 / 1000 = 3.
                            materialID = filFace.MaterialID / 1000;
                        }
                    }
                }

                IwTArray<IwPolyFace> fixFaces = new IwTArray<IwPolyFace>();
                foreach (IwPolyFace filFace in polyFaces)
                {
                    if (filFace.GetNumberOfPolyEdges() != 4)
                    {
                        fixFaces.Add(filFace);
                    }
                }
                // Deleting faces changes which edges are lamina, so the lamina edges are fetched
                // again from the brep and the scan repeats until every gathered face has four
                // edges. Reassigning laminaEdges rebinds only the local reference; the caller's
                // array stays as it was passed.
                if (fixFaces.Size > 0)
                {
                    bDone = false;
                    polyBrep.DeletePolyFaces(fixFaces, false, true, true);
                    laminaEdges = new IwTArray<IwPolyEdge>();
                    polyBrep.GetLaminaEdges(laminaEdges);
                }
            }

            // create cutlines -  combination of the faces
            Dictionary<IwPolyFace, IwTArray<IwVector3d>> cutLines = IwPolyBrep.CreateSingleEdgeFaceCuttingLines(polyFaces);

            // polyFaces still holds the all-quad set from the final cleanup pass, and the cutting
            // lines above were built from that set.
            IwTArray<IwPolyFace> loopStartFaces = new IwTArray<IwPolyFace>();
            // (++materialID) * 1000 moves to the next band, so band 3 gives 4000. The vertex set
            // returned through out is exactly what the ray projection below moves.
            SubdivideWithCutLines(polyBrep, cutLines, (++materialID) * 1000, loopStartFaces, out HashSet<IwPolyVertex> projectedVertices);

            mesh.RayBasedProjection(polyBrep, projectionScale, projectedVertices);
        }

        public void SubdivideAroundAllLaminaEdges()
        {
            IwTArray<IwPolyEdge> pList = new IwTArray<IwPolyEdge>();
            PolyBrep.GetLaminaEdges(pList);
            // Every current lamina edge of PolyBrep seeds the cleanup, and the projection scale is
            // twice InitialSpanZ.
            SubdivideAroundLaminas(PolyBrep, Mesh, InitialSpanZ * 2, pList);
        }

        /// <summary>
        /// Adds to alreadyRemoveFaces the faces whose normal mostly disagrees with the mesh normals
        /// at their vertices and that also border a missing or non-manifold radial or another such
        /// face. It works in three stages: a parallel closest-point solve that gives each vertex a
        /// mesh normal, a serial vote per face, and a serial neighbor filter. The caller's set is
        /// only added to.
        /// </summary>
        public void AddFacesOnWrongSideOfMesh(HashSet<IwPolyFace> alreadyRemoveFaces)
        {
            IwTArray<IwPolyFace> polyFaces = this.PolyBrep.GetPolyFaces();
            IwTArray<IwPolyVertex> PolyVertices = this.PolyBrep.GetPolyVertices();
            int iSize2 = PolyVertices.Size;
            // An empty brep leaves alreadyRemoveFaces unchanged.
            if (iSize2 == 0)
            {
                return;
            }
            Dictionary<IwPolyVertex, IwVector3d> pDictionary = new Dictionary<IwPolyVertex, IwVector3d>();
            int iProc = Environment.ProcessorCount;
            double dTol = this.PolyBrep.Tolerance;
            // Splits the vertex indices into ranges of max(1, n / processors). For example, 10
            // vertices on 4 processors give ranges of 2, so five ranges; with fewer vertices than
            // processors, the ranges have size 1.
            OrderablePartitioner<Tuple<int, int>> pPartitionerVerts = Partitioner.Create(0, iSize2, Math.Max(1, iSize2 / iProc));
            IwSolutionArray solutionArray = new IwSolutionArray(4);
            // Closest-point results from the whole mesh, solved once before the parallel loop. A
            // vertex falls back to its own closest-point solve on the whole mesh when the grid
            // lookup gives no triangles or no hit.
            IwMeshSolverBVH.MeshPointSolve(this.Mesh, new IwVector3d(0, 0, 0), IwSolverOperationType.IW_CPOS_AndUVNormal, IwSolutionRequestedType.IW_SRT_ClosestPoint, dTol, double.MaxValue / 10, null, solutionArray);
           
            Parallel.ForEach(pPartitionerVerts, (pair) =>
            {
                int iLower2 = pair.Item1;
                int iUpper2 = pair.Item2;
                for (int i2 = iLower2; i2 < iUpper2; ++i2)
                {
                    IwPolyVertex iVRep = PolyVertices.GetAt(i2);
                    CIwSolverSolution solverSol = null;
                    // The Grid node found at the vertex position carries a list of long values in
                    // UserData, and the first nearest-point search is limited to that list.
                    IwTree<object> pData = Grid.FindNodeAtPosition(iVRep.Point);
                    bool gotPoint = false;
                    if (pData != null)
                    {
                        IwTArray<long> occTriangles = pData.UserData as IwTArray<long>;
                        solverSol = IwMeshSolverBVH.NearestPointToMesh(iVRep.Point, Mesh, occTriangles, dTol);
                        if (solverSol != null)
                        {
                            gotPoint = true;
                        }
                    }
                    // When no node is found or the limited search returns nothing, the vertex
                    // falls back to a closest-point solve on the whole mesh. Each call uses its
                    // own solution array, so the workers share no output buffer. An empty result
                    // leaves solverSol null.
                    if (!gotPoint)
                    {
                        IwSolutionArray vertexSolutions = new IwSolutionArray(4);
                        IwMeshSolverBVH.MeshPointSolve(this.Mesh, (IwVector3d)iVRep.Point, IwSolverOperationType.IW_CPOS_AndUVNormal, IwSolutionRequestedType.IW_SRT_ClosestPoint, dTol, double.MaxValue / 10, null, vertexSolutions);
                        solverSol = vertexSolutions.Size > 0 ? vertexSolutions.GetAt(0) as CIwSolverSolution : null;
                    }
                    // Dictionary is not thread-safe, so inserts are serialized here. Each index
                    // range goes to one worker, so a vertex is added once unless the vertex array
                    // repeats it. A vertex without a solution gets no entry.
                    lock (pDictionary)
                    {
                        if (solverSol != null)
                        {
                            pDictionary.Add(iVRep, solverSol.GetNormal());  //can be opposite orientation
                        }
                    }
                }
            });

            HashSet<IwPolyFace> pHashSet = new HashSet<IwPolyFace>();
            IwTArray<IwPolyVertex> pPolyVerts = new IwTArray<IwPolyVertex>();
            // matFail counts the vertices whose mesh normal points the same way as the face
            // normal, i.e. a positive dot product. A face with at most one such vertex is flagged,
            // e.g. a quad with three opposing normals and one agreeing. Vertices without a stored
            // normal are skipped, so a face with none still scores 0 and is flagged.
            foreach (IwPolyFace item in polyFaces)
            {
                int matFail = 0;
                item.GetPolyVertices(pPolyVerts);
                IwVector3d normal = item.GetNormal(true);
                foreach (IwPolyVertex vert in pPolyVerts)
                {
                    if (!pDictionary.TryGetValue(vert, out IwVector3d OccN))
                    {
                        continue;
                    }
                    if (OccN.Dot(normal) > 0)
                    {
                        matFail++;
                    }
                }
                if (matFail <= 1)
                {
                    bool bBad = pHashSet.Add(item);
                }
            }

            IwTArray<IwPolyEdge> neighEdges = new IwTArray<IwPolyEdge>();
            // iPossibles counts edges whose radial exists, is manifold and leads to an unflagged
            // face. A flagged face is added only when some edge fails that test, so a quad whose
            // four neighbors are all unflagged (4 of 4) is left out.
            foreach (IwPolyFace item in pHashSet)
            {
                // Only the flag set pHashSet decides whether a neighbor counts as flagged;
                // membership in alreadyRemoveFaces does not.
                if (alreadyRemoveFaces.Contains(item))
                {
                    continue;
                }
                item.GetPolyEdges(neighEdges);
                int iPossibles = 0;
                foreach (IwPolyEdge neigh in neighEdges)
                {
                    IwPolyEdge radialCheck = neigh.Radial;
                    if (radialCheck != null && radialCheck.IsManifold())
                    {
                        IwPolyFace radFace = radialCheck.PolyFace;
                        if (!pHashSet.Contains(radFace))
                        {
                            ++iPossibles;
                        }
                    }
                }
                if (iPossibles < neighEdges.Size)
                {
                    bool bBadfail = alreadyRemoveFaces.Add(item);
                }
            }
        }

        /// <summary>
        /// Moves the end vertices of edges toward mesh points that are found from three planes.
        /// Those planes are built from the edge ends, the ends' vectors in
        /// OccVertexIWPointDictionary, and a line direction taken from the cross product of those
        /// vectors. Every edge end must be a key of OccVertexIWPointDictionary, and the ends of
        /// edges that fail to claim their vertices must also be keys of finalVectorPosition, or the
        /// indexers throw.
        /// </summary>
        void SnapEdgeVerticesToPlaneIntersections(IwPolyBrep pPavingBrep, IwTree<object> occNode, 
            Dictionary<IwPolyVertex, IwVector3d> finalVectorPosition, Dictionary<IwPolyVertex, IwVector3d> OccVertexIWPointDictionary)
        {
            IwTArray<IwPolyEdge> edges = pPavingBrep.GetPolyEdges();
            int iSize2 = edges.Size;
            int iProc = Environment.ProcessorCount;
            OrderablePartitioner<Tuple<int, int>> pPartitionerVerts = Partitioner.Create(0, iSize2, Math.Max(1, iSize2 / iProc));
            IwSolutionArray solutionArray = new IwSolutionArray(4);
            double dTol = pPavingBrep.Tolerance;
            IwMeshSolver.MeshPointSolve(this.Mesh, occNode, new IwVector3d(0, 0, 0), IwSolverOperationType.IW_CPOS_AndUVNormal, IwSolutionRequestedType.IW_SRT_ClosestPoint, dTol, double.MaxValue / 10, null, solutionArray);
            IwTArray<IwPolyEdge> edgesToCheck = new IwTArray<IwPolyEdge>();
            double dMinDepth = Grid.m_sVoxelSize[0] + Grid.m_sVoxelSize[1] + Grid.m_sVoxelSize[2];
            double dToleranceOccDepth = dMinDepth /3.0; // amount per direction
            double[] dUniformVals = new double[3];
            dUniformVals[0] = .25;
            dUniformVals[1] = .5;
            dUniformVals[2] = .75;
            HashSet<IwPolyVertex> claimedVertices = new HashSet<IwPolyVertex>();
            // Claims are greedy and follow edge order: an edge owns its ends only if neither end
            // was claimed earlier. Owning edges therefore share no vertex, so no two workers write
            // the same vertex. Example: with A(v1,v2), B(v2,v3) and C(v3,v4), A claims v1 and v2,
            // B finds v2 taken and goes to edgesToCheck, and C claims v3 and v4.
            bool[] ownsVertices = new bool[iSize2];
            for (int i = 0; i < iSize2; ++i)
            {
                IwPolyEdge claimEdge = edges.GetAt(i);
                if (!claimedVertices.Contains(claimEdge.StartVertex) && !claimedVertices.Contains(claimEdge.EndVertex))
                {
                    claimedVertices.Add(claimEdge.StartVertex);
                    claimedVertices.Add(claimEdge.EndVertex);
                    ownsVertices[i] = true;
                }
                else
                {
                    edgesToCheck.Add(claimEdge);
                }
            }
            Parallel.ForEach(pPartitionerVerts, (pair) =>
            {
                int iLower2 = pair.Item1;
                int iUpper2 = pair.Item2;
                for (int i2 = iLower2; i2 < iUpper2; ++i2)
                {
                    IwPolyEdge pEdge = edges.GetAt(i2);
                    // Edges that do not own their ends are handled by the serial pass below.
                    if (!ownsVertices[i2])
                    {
                        continue;
                    }
                    IwVector3d fixedPoint = OccVertexIWPointDictionary[pEdge.StartVertex];
                    IwVector3d fixedPoint1 = OccVertexIWPointDictionary[pEdge.EndVertex];

                    // The line direction is the unit cross product of the two ends' stored
                    // vectors. closestPoint comes from three planes through the start point, the
                    // end point and the midpoint, paired with those vectors.
                    IwVector3d lineNormal = fixedPoint.Cross(fixedPoint1);
                    lineNormal.Unitize();
                    IwVector3d closestPoint = IwVector3d.Zero;

                    bool suc = IwGeometryUtilities.IntersectThreePlanes(pEdge.StartPoint, fixedPoint, 
                        pEdge.EndPoint, fixedPoint1, pEdge.Evaluate(.5), lineNormal,  
                        ref closestPoint);

                    double dDepthBet = 0;
                    IwGeometryUtilities.LinePointDistance(closestPoint, lineNormal, (IwVector3d)pEdge.StartPoint, ref dDepthBet);
                    double dDepthBet2 = 0;
                    IwGeometryUtilities.LinePointDistance(closestPoint, lineNormal, (IwVector3d)pEdge.EndPoint, ref dDepthBet2);
                    
                    // The end to move is chosen from the distances of the two ends to the line
                    // through closestPoint. With distances 1 and 6 the start is under a third of
                    // the end (1 < 2), so only the start moves; with 6 and 1 only the end moves;
                    // with 4 and 5 neither is under a third of the other, so both move.
                    if (dDepthBet < (dDepthBet2 / 3))
                    {
                        IwVector3d newClosest = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.StartPoint);
                        IwVector3d newPnt = SolveMeshPoint(newClosest, Mesh, occNode, dTol);
                        if (!edgesToCheck.Contains(pEdge))
                        {
                            // A move is kept only if the new mesh point is closer to the vertex's
                            // current position than the edge's length, which bounds each jump.
                            if (newPnt.DistanceBetween(((IwVector3d)pEdge.StartPoint)) < pEdge.Length())
                            {
                                pEdge.StartVertex.Point = newPnt;
                            }
                        }
                    }
                    else if (dDepthBet2 < (dDepthBet / 3))
                    {
                        IwVector3d newClosest = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.EndPoint);
                        IwVector3d newPnt = SolveMeshPoint(newClosest, Mesh, occNode, dTol);
                        if (!edgesToCheck.Contains(pEdge))
                        {
                            if (newPnt.DistanceBetween(((IwVector3d)pEdge.EndPoint)) < pEdge.Length())
                            {
                                pEdge.EndVertex.Point = newPnt;
                            }
                        }
                    }
                    else
                    {
                        // In the balanced case, the start aims at the line point nearest the
                        // edge's one-third point and the end aims at the one nearest its
                        // two-thirds point. This pair of moves is done twice.
                        for (int i = 0; i < 2; ++i)
                        {
                            IwVector3d newClosest = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.Evaluate(.3333));
                            IwVector3d newPnt = SolveMeshPoint(newClosest, Mesh, occNode, dTol);
                            if (!edgesToCheck.Contains(pEdge))
                            {
                                if (newPnt.DistanceBetween(((IwVector3d)pEdge.StartPoint)) < pEdge.Length())
                                {
                                    pEdge.StartVertex.Point = newPnt;
                                }
                            }
                            IwVector3d newClosest2 = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.Evaluate(.6666));
                            IwVector3d newPnt2 = SolveMeshPoint(newClosest2, Mesh, occNode, dTol);
                            if (!edgesToCheck.Contains(pEdge))
                            {
                                if (newPnt2.DistanceBetween(((IwVector3d)pEdge.EndPoint)) < pEdge.Length())
                                {
                                    pEdge.EndVertex.Point = newPnt2;
                                }
                            }
                        }
                    }
                }
            });
            // Serial pass for edges that lost the claim. moves starts with every claimed vertex,
            // so vertices handled in the parallel pass never move again, and every other vertex
            // moves at most once, by the first edge here that moves it.
            HashSet<IwPolyVertex> moves = new HashSet<IwPolyVertex>(claimedVertices);
            foreach (IwPolyEdge pEdge in edgesToCheck)
            {
                IwVector3d fixedPoint = OccVertexIWPointDictionary[pEdge.StartVertex];
                IwVector3d fixedPoint1 = OccVertexIWPointDictionary[pEdge.EndVertex];
                IwVector3d originalVector = finalVectorPosition[pEdge.StartVertex];
                IwVector3d originalVector2 = finalVectorPosition[pEdge.EndVertex];

                IwVector3d lineNormal = fixedPoint.Cross(fixedPoint1);
                lineNormal.Unitize();
                IwVector3d closestPoint = IwVector3d.Zero;

                bool suc = IwGeometryUtilities.IntersectThreePlanes(pEdge.StartPoint, fixedPoint,
                    pEdge.EndPoint, fixedPoint1, pEdge.Evaluate(.5), lineNormal,
                    ref closestPoint);

                double dDepthBet = 0;
                IwGeometryUtilities.LinePointDistance(closestPoint, lineNormal, (IwVector3d)pEdge.StartPoint, ref dDepthBet);
                double dDepthBet2 = 0;
                IwGeometryUtilities.LinePointDistance(closestPoint, lineNormal, (IwVector3d)pEdge.EndPoint, ref dDepthBet2);
                // Uses the same end-choice rule and length bound as the parallel pass, but the
                // balanced case runs one round instead of two.
                if (dDepthBet < (dDepthBet2 / 3))
                {
                    IwVector3d newClosest = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.StartPoint);
                    IwVector3d newPnt = SolveMeshPoint(newClosest, Mesh, occNode, dTol);

                    if (!moves.Contains(pEdge.StartVertex))
                    {
                        if (newPnt.DistanceBetween(((IwVector3d)pEdge.StartPoint)) < pEdge.Length())
                        {
                            moves.Add(pEdge.StartVertex);
                            pEdge.StartVertex.Point = newPnt;
                        }
                    }
                }
                else if (dDepthBet2 < (dDepthBet / 3))
                {
                    IwVector3d newClosest = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.EndPoint);
                    IwVector3d newPnt = SolveMeshPoint(newClosest, Mesh, occNode, dTol);
                    if (!moves.Contains(pEdge.EndVertex))
                    {
                        if (newPnt.DistanceBetween(((IwVector3d)pEdge.EndPoint)) < pEdge.Length())
                        {
                            moves.Add(pEdge.EndVertex);
                            pEdge.EndVertex.Point = newPnt;
                        }
                    }
                }
                else
                {
                    IwVector3d newClosest = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.Evaluate(.3333));
                    IwVector3d newPnt = SolveMeshPoint(newClosest, Mesh, occNode, dTol);
                    if (!moves.Contains(pEdge.StartVertex))
                    {
                        if (newPnt.DistanceBetween(((IwVector3d)pEdge.StartPoint)) < pEdge.Length())
                        {
                            moves.Add(pEdge.StartVertex);
                            pEdge.StartVertex.Point = newPnt;
                        }
                    }
                    IwVector3d newClosest2 = IwGeometryUtilities.LineClosestPoint(closestPoint, lineNormal, (IwVector3d)pEdge.Evaluate(.6666));
                    IwVector3d newPnt2 = SolveMeshPoint(newClosest2, Mesh, occNode, dTol);
                    if (!moves.Contains(pEdge.EndVertex))
                    {
                        if (newPnt2.DistanceBetween(((IwVector3d)pEdge.EndPoint)) < pEdge.Length())
                        {
                            moves.Add(pEdge.EndVertex);
                            pEdge.EndVertex.Point = newPnt2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first flood from seedFace over allFaces. Two faces are linked when their boxes
        /// overlap and IntersectWithPolyFace reports an intersection. connectedFaces is reset and
        /// then receives the seed followed by every face reached. faceExtents must be indexed by
        /// each face's UserLong1, which GroupFacesByConnectivity sets up. Each popped face is
        /// tested against every face, so the cost grows with the square of the face count.
        /// </summary>
        private static IwStatus CollectConnectedFaces(IwPolyFace seedFace, IwTArray<IwPolyFace> allFaces, IwTArray<IwExtent3d> faceExtents,
            HashSet<IwPolyFace> visitedFaces, IwTArray<IwPolyFace> connectedFaces)
        {
            connectedFaces.ReSet();
            IwTArray<IwPolyFace> faceStack = IwPolyFace.Bin.RecycleArray();
            int iFaceCount = allFaces.Size;
            faceStack.Add(seedFace);
            // A seed that was already visited returns an error and leaves connectedFaces empty.
            if (visitedFaces.Contains(seedFace))
            {
                return IwStatus.IW_ERR_GENERAL;
            }
            visitedFaces.Add(seedFace);
            connectedFaces.Add(seedFace);
            IwVector3d intersectStart = default(IwVector3d);
            IwVector3d intersectEnd = default(IwVector3d);
            while (faceStack.Size > 0)
            {
                IwPolyFace currentFace = faceStack.LastElement;
                faceStack.RemoveLast();
                IwExtent3d currentExtent = faceExtents[currentFace.UserLong1];
                for (int i = 0; i < iFaceCount; ++i)
                {
                    IwPolyFace otherFace = allFaces[i];
                    if (visitedFaces.Contains(otherFace))
                    {
                        continue;
                    }
                    IwExtent3d otherExtent = faceExtents[otherFace.UserLong1];
                    // The disjoint-box test skips the costlier face intersection for pairs whose
                    // boxes cannot touch.
                    if (otherExtent.AreDisjoint(currentExtent))
                    {
                        continue;
                    }
                    // Faces are marked visited when pushed, not when popped, so each face enters
                    // the stack once. Linking is transitive: if A meets B and B meets C, C joins
                    // A's set even when A and C do not intersect.
                    if (currentFace.IntersectWithPolyFace(otherFace, false, default(IwExtent3d), ref intersectStart, ref intersectEnd))
                    {
                        visitedFaces.Add(otherFace);
                        faceStack.Add(otherFace);
                        connectedFaces.Add(otherFace);
                    }
                }
            }
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Partitions polyFaces into groups of faces linked by chains of intersections, one group
        /// per component, in input order. It overwrites UserLong1 on every face with that face's
        /// index in polyFaces, which the helper uses to look up extents. On any error it returns
        /// with faceGroups holding the groups built so far.
        /// </summary>
        private static IwStatus GroupFacesByConnectivity(IwTArray<IwPolyFace> polyFaces, IwTGroups<IwPolyFace> faceGroups)
        {
            faceGroups.ReSet();
            int iSize = polyFaces.Size;
            IwTArray<IwExtent3d> faceExtents = new IwTArray<IwExtent3d>();
            faceExtents.SetSize(iSize);
            for (int i = 0; i < iSize; ++i)
            {
                IwPolyFace polyFace = polyFaces[i];
                IwExtent3d faceExtent = default(IwExtent3d);
                polyFace.CalculateBoundingBox(ref faceExtent);
                faceExtents[i] = faceExtent;
                polyFace.UserLong1 = i;
            }
            HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();
            HashSet<IwPolyFace> groupedFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> connectedFaces = new IwTArray<IwPolyFace>();
            // A face already pulled into an earlier component is skipped, so each face starts at
            // most one search.
            for (int i = 0; i < iSize; ++i)
            {
                IwPolyFace polyFace = polyFaces[i];
                if (visitedFaces.Contains(polyFace))
                {
                    continue;
                }
                if (CollectConnectedFaces(polyFace, polyFaces, faceExtents, visitedFaces, connectedFaces) != IwStatus.IW_SUCCESS)
                {
                    return IwStatus.IW_ERR_GENERAL;
                }
                foreach (IwPolyFace connectedFace in connectedFaces)
                {
                    // A face that appears in two components makes the whole call fail.
                    if (groupedFaces.Contains(connectedFace))
                    {
                        return IwStatus.IW_ERR_GENERAL;
                    }
                    groupedFaces.Add(connectedFace);
                }
                faceGroups.NewGroup();
                for (int j = 0; j < connectedFaces.Size; ++j)
                {
                    faceGroups.AddObjectToCurrentGroup(connectedFaces[j]);
                }
            }
            return IwStatus.IW_SUCCESS;
        }
    }
}
