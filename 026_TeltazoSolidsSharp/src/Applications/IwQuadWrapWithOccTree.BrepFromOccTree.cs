using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Provides quadrilateral (quad) mesh wrapping functionality using an occupancy tree spatial structure.
    /// </summary>
    public partial class IwQuadWrapWithOccTree
    {
        /// <summary>
        /// Creates pyramid face(s) to close gaps for inconsistent subdivision states from minimal face divisions.
        /// Handles 1-direction and 2-direction opposite-face-division cases.
        /// </summary>
        /// <param name="pPolyBrep">Polybrep to add faces to.</param>
        /// <param name="bbox">Parent element's bounding box in local coordinates.</param>
        /// <param name="sMarkFaceDirs">Array of face directions with inconsistent division state (1 or 2 elements).</param>
        /// <param name="rbCreateFaces">Flag indicating whether faces were created.</param>
        /// <param name="newFaces">Output array of created polyfaces.</param>
        /// <returns>Success or error if direction count is unexpected.</returns>
        private IwStatus MyCreatePyramidFromBox(IwPolyBrep pPolyBrep, IwExtent3d bbox, IwTArray<BoxFaceDirection> sMarkFaceDirs, out bool rbCreateFaces, IwTArray<IwPolyFace> newFaces)
        {
            // Output is reset first, so on any error return the caller sees only the faces created
            // before the failure, never leftovers from an earlier call.
            newFaces.ReSet();
            rbCreateFaces = false;

            int size = sMarkFaceDirs.Size;
            // One marked direction builds four side triangles from the marked face's edges to the
            // centre of the opposite face. Two marked directions that are not opposite build faces
            // toward the midpoint of the edge that the two opposite faces share.
            if (size == 1)
            {
                BoxFaceDirection dir = sMarkFaceDirs[0];
                BoxFaceDirection oppDir;
                my_GetOppositeDirect(dir, out oppDir);
                var bdy = new IwTArray<IwVector3d>();
                var pyram = new IwTArray<IwVector3d>();
                GetBoxDomainFacePointsFromFaceDirection(oppDir, bdy);
                ConvertBoxDomainPntsTo3DDomain(bbox, bdy, pyram);
                IwVector3d middlePnt;
                // The apex is the average of the first four corners of the opposite face; the
                // fifth point returned for a face closes the loop and repeats the first.
                GetAveragePoint(pyram, 0, 3, out middlePnt);
                GetBoxDomainFacePointsFromFaceDirection(dir, bdy);
                ConvertBoxDomainPntsTo3DDomain(bbox, bdy, pyram);
                var tri = new IwTArray<IwVector3d>();
                tri.SetSize(4);
                // pyram holds five points with the last equal to the first, so i + 1 stays in
                // range for i up to 3. For example, i = 3 pairs corner 3 with the closing point.
                for (int i = 0; i < 4; i++)
                {
                    IwVector3d head = pyram[i];
                    IwVector3d tail = pyram[i + 1];
                    tri[0] = head;
                    tri[1] = middlePnt;
                    tri[2] = tail;
                    // Each triangle is passed as a closed loop of four points whose last point
                    // repeats the head.
                    tri[3] = head;
                    IwPolyFace face;
                    pPolyBrep.CreatePoly(null, tri, null, out face);
                    // Faces already added to the polybrep in earlier iterations stay there when
                    // this returns an error.
                    if (face == null) return IwStatus.Error;
                    newFaces.Add(face);
                }
                rbCreateFaces = true;
            }
            else if (size == 2)
            {
                BoxFaceDirection dir = sMarkFaceDirs[0];
                BoxFaceDirection sec = sMarkFaceDirs[1];

                BoxFaceDirection oppToDir;
                my_GetOppositeDirect(dir, out oppToDir);
                // Dividing two opposite faces leaves no gap that a pyramid could close, so success
                // is returned with rbCreateFaces still false.
                if (oppToDir == sec) return IwStatus.Success; // opposite faces both divided - no pyramid needed

                BoxFaceDirection oppToSec;
                my_GetOppositeDirect(sec, out oppToSec);
                var bdy1 = new IwTArray<IwVector3d>();
                var bdy2 = new IwTArray<IwVector3d>();
                GetBoxDomainFacePointsFromFaceDirection(oppToDir, bdy1);
                GetBoxDomainFacePointsFromFaceDirection(oppToSec, bdy2);
                // The closing point is removed before intersecting, so that a repeated corner does
                // not count twice among the common elements.
                bdy1.RemoveLast();
                bdy2.RemoveLast();
                var comm = new IwTArray<IwVector3d>();
                bdy1.FindCommonElements(bdy2, comm);
                // Two adjacent, non-opposite box faces share exactly one edge, which means exactly
                // two corners; any other count means the directions are inconsistent.
                if (comm.Size != 2) return IwStatus.Error;

                // The shared corners are in box-domain coordinates, and their midpoint is mapped
                // into bbox. For example, corners (1,0,0) and (1,1,0) give (1,0.5,0) before
                // mapping.
                IwVector3d pnt = (comm[0] + comm[1]) / 2.0;
                IwVector3d midPnt = bbox.Evaluate(pnt.x, pnt.y, pnt.z);
                GetBoxDomainFacePointsFromFaceDirection(dir, bdy1);
                GetBoxDomainFacePointsFromFaceDirection(sec, bdy2);
                // The closing points are kept aside so each face loop can be restored after the
                // common-edge search.
                IwVector3d last1 = bdy1.LastElement;
                IwVector3d last2 = bdy2.LastElement;
                bdy1.RemoveLast();
                bdy2.RemoveLast();
                // comm is refilled here with the edge shared by the two marked faces; both pyramid
                // fans are built against that edge.
                bdy1.FindCommonElements(bdy2, comm);
                if (comm.Size != 2) return IwStatus.Error;
                bdy1.Add(last1);
                bdy2.Add(last2);
                var newFaPtr = new IwTArray<IwPolyFace>();
                my_create_pyramid_faces(pPolyBrep, bbox, midPnt, bdy1, comm, newFaPtr);
                newFaces.Append(newFaPtr);
                my_create_pyramid_faces(pPolyBrep, bbox, midPnt, bdy2, comm, newFaPtr);
                newFaces.Append(newFaPtr);
                rbCreateFaces = true;
            }
            else return IwStatus.Error;
            return IwStatus.Success;
        }

        /// <summary>
        /// Creates polyfaces from boundary sides of an occupancy tree node for non-connected faces.
        /// </summary>
        /// <param name="pPolyBrep">Input-output polybrep to add faces to.</param>
        /// <param name="node">Occupancy tree node sourcing the faces to create.</param>
        /// <param name="pVertTree">Spatial tree holding mesh vertices for sharing.</param>
        /// <param name="optDoAirFaceTriangulation">Optional flag for air face triangulation (currently ignored).</param>
        /// <returns>Success or error status from polyface creation.</returns>
        internal IwStatus CreatePolyFacesForNonConnectedOccTreeNodeFaces(IwPolyBrep pPolyBrep, IwOccTreeNode node, IwTree<IwPolyVertex> pVertTree,
            bool optDoAirFaceTriangulation = false)
        {
            IwExtent3d bbox = node.m_bbox;
            // A node without boundary sides contributes no faces, and the null check below never
            // runs for such nodes because of this early return.
            if (node.m_boundarySides == null) return IwStatus.Success;

            var adjNodes = new IwTArray<IwOccTreeAdjacency>();
            node.FindAdjacentNodes(adjNodes);

            foreach (IwOccTreeAdjacency adj in adjNodes)
            {
                if (adj.m_adjacentNode == null || adj.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                {
                    if (node.m_boundarySides == null)
                    {
                        node.m_boundarySides = new bool[6];
                        for (int i = 0; i < 6; i++) node.m_boundarySides[i] = false;
                    }
                    // Each adjacency toward a missing or outside neighbour marks a side that gets
                    // a face. The side used is the opposite of the side the propagation came from.
                    node.m_boundarySides[(int)node.OppositeSide(adj.m_sidePropigationFrom)] = true;
                }
            }

            // Side indices map as 0 yMin, 1 yMax, 2 xMin, 3 xMax, 4 zMin, 5 zMax. This mapping
            // must match how m_boundarySides is filled.
            if (node.m_boundarySides[3])
            {
                IwPolyFace face = null;
                if (CreatePolyFaceFromBox(pPolyBrep, bbox, BoxFaceDirection.xMax, pVertTree, out face) != IwStatus.Success) return IwStatus.Error;
                // m_faceToNodeMap.Add throws if the same face is added twice, so each created face
                // must be new.
                m_faceToNodeMap.Add(face, node);
            }
            if (node.m_boundarySides[2])
            {
                IwPolyFace face = null;
                if (CreatePolyFaceFromBox(pPolyBrep, bbox, BoxFaceDirection.xMin, pVertTree, out face) != IwStatus.Success) return IwStatus.Error;
                m_faceToNodeMap.Add(face, node);
            }
            if (node.m_boundarySides[1])
            {
                IwPolyFace face = null;
                if (CreatePolyFaceFromBox(pPolyBrep, bbox, BoxFaceDirection.yMax, pVertTree, out face) != IwStatus.Success) return IwStatus.Error;
                m_faceToNodeMap.Add(face, node);
            }
            if (node.m_boundarySides[0])
            {
                IwPolyFace face = null;
                if (CreatePolyFaceFromBox(pPolyBrep, bbox, BoxFaceDirection.yMin, pVertTree, out face) != IwStatus.Success) return IwStatus.Error;
                m_faceToNodeMap.Add(face, node);
            }
            if (node.m_boundarySides[5])
            {
                IwPolyFace face = null;
                if (CreatePolyFaceFromBox(pPolyBrep, bbox, BoxFaceDirection.zMax, pVertTree, out face) != IwStatus.Success) return IwStatus.Error;
                m_faceToNodeMap.Add(face, node);
            }
            if (node.m_boundarySides[4])
            {
                IwPolyFace face = null;
                if (CreatePolyFaceFromBox(pPolyBrep, bbox, BoxFaceDirection.zMin, pVertTree, out face) != IwStatus.Success) return IwStatus.Error;
                m_faceToNodeMap.Add(face, node);
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Builds a polybrep from the boundary occupancy tree nodes at the specified level and sews it.
        /// </summary>
        /// <param name="level">Maximum subdivision level for extraction.</param>
        /// <param name="rNewPolyBrep">Output polybrep containing extracted faces.</param>
        /// <param name="progress">Progress tracker for long-running operations (nullable).</param>
        /// <returns>Always success; face creation failures are reported through an assertion message.</returns>
        internal IwStatus CreatePolyBrepFromExternalFacesOfMarkedOccTreeNodes(int level, out IwPolyBrep rNewPolyBrep, IwProgressTracker progress)
        {
            rNewPolyBrep = null;
            // The same tolerance of 1e-5 is used for the brep and for the Sew call below, so
            // vertices merged at creation and edges sewn afterwards agree.
            var brep = new IwPolyBrep(1e-5);
            // The vertex tree covers the mesh bounding box, so vertices created by nodes across
            // the whole mesh are shared through one tree.
            var vertTree = new IwTree<IwPolyVertex>(m_mesh.GetOrCalculateBoundingBox());
            vertTree.MaxElementsPerNode = 40;

            IwTArray<IwOccTreeNode> nodes = m_occTree.FindBoundaryNodes(level);
            // The map is rebuilt for every extraction, so it only ever refers to faces of the brep
            // built here.
            m_faceToNodeMap = new Dictionary<IwPolyFace, IwOccTreeNode>();
            foreach (IwOccTreeNode node in nodes)
            {
                if (CreatePolyFacesForNonConnectedOccTreeNodeFaces(brep, node, vertTree) != IwStatus.Success)
                    IwAssert.Message("Face Creation Fails");
            }
            int count = 0;
            int numLaminaRemaining = 0;
            brep.Sew(1e-5, true, false, true, out count, out numLaminaRemaining);
            rNewPolyBrep = brep;
            m_quadWrapBrep = rNewPolyBrep;
            return IwStatus.Success;
        }

        /// <summary>
        /// Finds the closest polybrep vertex to a test point using voxel grid lookup.
        /// Samples neighboring voxels for robustness.
        /// </summary>
        /// <param name="testPt">Query point in 3D space.</param>
        /// <param name="tolerance">Offset used to sample the neighboring voxels.</param>
        /// <param name="rClosedObj">Output closest object (IwPolyVertex).</param>
        /// <param name="rdClosedDist">Output distance to closest object.</param>
        /// <returns>Success if an object was found; otherwise error status.</returns>
        private IwStatus FindShortestDistObject(IwVector3d testPt, double tolerance, out Object rClosedObj, out double rdClosedDist)
        {
            rClosedObj = null;
            // Used as a "not found" sentinel; the check after the loop compares against the same
            // literal.
            rdClosedDist = 1.7976931348623158e+307;

            var verts = new IwTArray<IwPolyVertex>();

            int[] vxAddress = new int[3];
            double shortestDist = 1.7976931348623158e+307;
            double tMult = tolerance;
            // Sample 0 is the point itself, and samples 1 to 8 are the eight corners of a cube of
            // half-side tolerance around it. This catches vertices in neighbouring voxels when the
            // point lies near a voxel border.
            for (int i = 0; i < 9; i++)
            {
                IwVector3d pnt = testPt;
                switch (i)
                {
                    case 1: pnt += new IwVector3d(-1.0 * tMult, -1.0 * tMult, -1.0 * tMult); break;
                    case 2: pnt += new IwVector3d(-1.0 * tMult, -1.0 * tMult, 1.0 * tMult); break;
                    case 3: pnt += new IwVector3d(-1.0 * tMult, 1.0 * tMult, 1.0 * tMult); break;
                    case 4: pnt += new IwVector3d(-1.0 * tMult, 1.0 * tMult, -1.0 * tMult); break;
                    case 5: pnt += new IwVector3d(1.0 * tMult, -1.0 * tMult, -1.0 * tMult); break;
                    case 6: pnt += new IwVector3d(1.0 * tMult, -1.0 * tMult, 1.0 * tMult); break;
                    case 7: pnt += new IwVector3d(1.0 * tMult, 1.0 * tMult, -1.0 * tMult); break;
                    case 8: pnt += new IwVector3d(1.0 * tMult, 1.0 * tMult, 1.0 * tMult); break;
                }
                bool pbAddressExists = false;
                m_Grid.GetVoxelAddress(pnt, vxAddress, out pbAddressExists);
                // The voxel is read only when the flag is false, so the result of GetVoxelAddress
                // decides whether this sample is skipped.
                if (pbAddressExists) continue;
                var gEs = m_Grid.GetVoxel(vxAddress).m_pElements;
                if (gEs == null) continue;
                int numElements = gEs.Size;
                if (numElements == 0) continue;
                for (int j = 0; j < numElements; j++)
                {
                    Object ob = gEs[j].GetElement();
                    if (ob == null) continue;
                    // No object type configured means the grid contents cannot be interpreted, so
                    // the search fails at once.
                    if (m_containObjectType == IwQuadWrapContainObjectType.IW_SW_NONE) return IwStatus.Error;
                    if (m_containObjectType == IwQuadWrapContainObjectType.IW_SW_POLYBREP)
                    {
                        IwPolyFace face = ob as IwPolyFace;
                        if (face != null)
                        {
                            face.GetPolyVertices(verts);
                            int count = verts.Size;
                            for (int k = 0; k < count; k++)
                            {
                                IwPolyVertex vert = verts[k];
                                // Squared distances are compared to avoid a square root per
                                // vertex, and the root is taken once at the end.
                                double dist = testPt.DistanceBetweenSquared(vert.Point);
                                if (dist < shortestDist)
                                {
                                    shortestDist = dist;
                                    rClosedObj = vert;
                                }
                            }
                        }
                        continue;
                    }
                }
            }
            // Either condition alone means that no vertex was compared against the test point.
            if (shortestDist == 1.7976931348623158e+307 || rClosedObj == null) return IwStatus.Error;
            rdClosedDist = Math.Sqrt(shortestDist);
            return IwStatus.Success;
        }

        /// <summary>
        /// Computes the average outward normal across all polyfaces adjacent to a polyvertex.
        /// </summary>
        /// <param name="vert">Source polyvertex.</param>
        /// <param name="rNormal">Output averaged normal vector.</param>
        /// <returns>Always success.</returns>
        private static IwStatus my_get_vertex_normal(IwPolyVertex vert, out IwVector3d rNormal)
        {
            rNormal = vert.ComputeAverageNormal(true);
            return IwStatus.Success;
        }

        /// <summary>
        /// Casts a ray from a polyvertex in both normal directions to find intersection with the mesh.
        /// </summary>
        /// <param name="vert">Source polyvertex for ray origin.</param>
        /// <param name="edgeDist">Edge length for projection distance (currently unused in implementation).</param>
        /// <param name="tolerance">Distance tolerance for ray-mesh intersection solving.</param>
        /// <param name="projected">Output projected point on mesh, or the vertex point if no hit.</param>
        /// <returns>Always success.</returns>
        private IwStatus RayFireUpDownOnMesh(IwPolyVertex vert, double edgeDist, double tolerance, out IwVector3d projected)
        {
            projected = vert.Point;

            // minLen keeps the smaller solution value of the two shots, so the nearer of the
            // inward and outward hits wins.
            double minLen = 1.7976931348623158e+307;
            var solution = new IwSolutionArray(4);

            double dof = 1.7976931348623158e+307;
            IwVector3d pnt = vert.Point;
            IwVector3d norm;
            my_get_vertex_normal(vert, out norm);
            // The first shot goes inward, opposite to the averaged normal, and the second goes
            // outward.
            IwVector3d dir = -1.0 * norm;

            var minusDir = new IwVector3d[2];
            minusDir[0] = dir;

            for (int i = 0; i < 2; i++)
            {
                IwMeshSolverBVH.MeshPointSolve(m_mesh, pnt, IwSolverOperationType.RayFire, IwSolutionRequestedType.Single, tolerance, dof, minusDir, solution);
                // The direction is switched right after the solve, so the second iteration fires
                // outward whatever the first one found.
                minusDir[0] = norm; // change to outward direction

                // With no hit in either direction, projected keeps the vertex's own point.
                if (solution.Size == 0) continue;

                IwSolution solt = solution[0];
                double ds = solt.StartValues.SolutionValue;
                if (ds < minLen)
                {
                    minLen = ds;
                    IwVector3d closestPnt = default;
                    closestPnt.x = solt.StartValues[0];
                    closestPnt.y = solt.StartValues[1];
                    closestPnt.z = solt.StartValues[2];
                    projected = closestPnt;
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Moves a set of polyvertices toward their closest points on a target mesh, in parallel.
        /// </summary>
        /// <param name="verts">Polyvertices to project.</param>
        /// <param name="projectMesh">Target mesh for projection.</param>
        /// <param name="tolerance">Distance tolerance for closest-point solving.</param>
        /// <param name="mu">Movement factor for partial attraction; 0 = none, 1 = full snap.</param>
        /// <param name="newPnts">Output array of resulting 3D projected points.</param>
        /// <param name="NoMoveVertexs">Optional hash set of vertices marked for no movement (currently unused).</param>
        /// <param name="rbHasNoMoveVertex">Output flag; always false.</param>
        /// <param name="useRayFire">Currently unused; closest-point solving is always applied.</param>
        /// <returns>Always success.</returns>
        private IwStatus my_ProjectPointOnMesh(IwTArray<IwPolyVertex> verts, IwMesh projectMesh, double tolerance, double mu, IwTArray<IwVector3d> newPnts,
            HashSet<IwPolyVertex> NoMoveVertexs, out bool rbHasNoMoveVertex, bool useRayFire = false)
        {
            //
            //  This function Use a thread parallel method to do pointwise closest_point attraction
            //
            rbHasNoMoveVertex = false;
            int numVerts = verts.Size;
            if (numVerts == 0) return IwStatus.Success;

            // Entries whose solve returns no single solution are left unset by the loop.
            newPnts.SetSize(numVerts);

            int processorCount = Environment.ProcessorCount;
            // this is a way to make the partitions smaller so there are more of them than there are cpu cores
            // this way, if one core gets a partition with difficult calculations, it won't delay the entire algorithm
            processorCount *= 4;

            // Partitioner.Create(Int32, Int32, Int32) defines range partitioning with the specified value for range size.
            // range size is the size of each sub-range.
            var theRangePartitioner = Partitioner.Create(0, numVerts, Math.Max(1, numVerts / processorCount));

            var solutionTest = new IwSolutionArray(4);
            // This solve at the origin runs once on one thread before the parallel loop, and its
            // result is not used.
            IwMeshSolverBVH.MeshPointSolve(projectMesh, new IwVector3d(0, 0, 0), IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, tolerance, 1.7976931348623158e+307, null, solutionTest);

            Parallel.ForEach(theRangePartitioner, new Action<Tuple<int, int>>((range) => {
                int rangeStart = range.Item1;
                int rangeEnd = range.Item2;
                // Each range has its own solution array, because sharing one across threads would
                // mix their results.
                var rangeSolution = new IwSolutionArray(4);

                for (int i = rangeStart; i < rangeEnd; i++)
                {
                    IwVector3d tstPnt = verts[i].Point;
                    double ddof = 1.7976931348623158e+307;
                    IwMeshSolverBVH.MeshPointSolve(projectMesh, tstPnt, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, tolerance, ddof, null, rangeSolution);
                    if (rangeSolution.Size == 1)
                    {
                        var solt = rangeSolution[0];
                        double dist = solt.StartValues.SolutionValue;
                        IwVector3d pcp = default;
                        pcp.x = solt.StartValues[0];
                        pcp.y = solt.StartValues[1];
                        pcp.z = solt.StartValues[2];
                        IwVector3d attVec = pcp - tstPnt;
                        // mu scales the move. For example, mu = 0.5 with a closest point 2 units
                        // away moves the vertex 1 unit.
                        IwVector3d npt = tstPnt + mu * attVec; // use only shortest projection of the pnt onto mesh
                        // Each index is written by exactly one range, so these writes do not
                        // overlap.
                        newPnts[i] = npt;
                    }
                }
            }));
            return IwStatus.Success;
        }

        /// <summary>
        /// Finds high-volume edges connecting high-valence vertices (more than 5 adjacent faces) in a polybrep.
        /// Used to detect places where edges cross a vertex without proper connectivity.
        /// </summary>
        /// <param name="brep">Polybrep to analyze.</param>
        /// <param name="rHVEdges">Output array of edges connecting high-volume vertices.</param>
        /// <returns>Always success.</returns>
        private IwStatus FindHighVolumeEdges(IwPolyBrep brep, IwTArray<IwPolyEdge> rHVEdges)
        {
            rHVEdges.ReSet();

            var HighVertHash = new HashSet<IwPolyVertex>();
            var verts = new IwTArray<IwPolyVertex>();
            var faces = new IwTArray<IwPolyFace>();
            brep.GetPolyVertices(verts);
            int nums = verts.Size;
            for (int i = 0; i < nums; i++)
            {
                IwPolyVertex vert = verts[i];
                vert.GetPolyFaces(faces);
                // The threshold is more than five adjacent faces; a vertex with exactly five is
                // not counted.
                if (faces.Size > 5) HighVertHash.Add(vert);
            }

            var edges = new IwTArray<IwPolyEdge>();
            brep.GetPolyEdges(edges);
            int nume = edges.Size;
            for (int i = 0; i < nume; i++)
            {
                IwPolyEdge pE = edges[i];
                IwPolyVertex stv = pE.StartVertex;
                IwPolyVertex endv = pE.EndVertex;
                // An edge is collected only when both of its ends are high-valence vertices.
                if (HighVertHash.Contains(stv) && HighVertHash.Contains(endv)) rHVEdges.Add(pE);
            }

            return IwStatus.Success;
        }


        /// <summary>
        /// Finds all radial edges sharing the same start and end vertices as a given edge.
        /// Used to identify edges that should be reconnected when high volume occurs.
        /// </summary>
        /// <param name="pE">Reference polyvertex edge.</param>
        /// <param name="edgesHash">Hash set of edges to query against for matching.</param>
        /// <param name="rSameVertEs">Output array of edge pairs with same vertices (both radial directions).</param>
        /// <returns>Success if all found edges are valid; error otherwise.</returns>
        private static IwStatus FindEdgesWithSameVertices(IwPolyEdge pE, HashSet<IwPolyEdge> edgesHash, IwTArray<IwPolyEdge> rSameVertEs)
        {
            rSameVertEs.ReSet();
            var edges = new IwTArray<IwPolyEdge>();
            var stV = pE.StartVertex;
            var endV = pE.EndVertex;

            // Only edges that start at stV are scanned, so matches must run in the same direction
            // as pE.
            stV.GetStartingPolyEdges(edges);
            int numEdges = edges.Size;
            for (int i = 0; i < numEdges; i++)
            {
                IwPolyEdge edge = edges[i];
                if (!edgesHash.Contains(edge)) continue;
                IwPolyVertex sv = edge.StartVertex;
                IwPolyVertex ev = edge.EndVertex;
                if (sv == stV && ev == endV) rSameVertEs.Add(edge);
            }
            // The count is taken before appending radials, so the loop visits only the direct
            // matches and not the radials it adds.
            int nums = rSameVertEs.Size;
            for (int i = 0; i < nums; i++)
            {
                IwPolyEdge rE = rSameVertEs[i].Radial;
                // A lamina edge among the matches makes the whole group unusable.
                if (rE == null) return IwStatus.Error;
                rSameVertEs.Add(rE);
            }

            return IwStatus.Success;
        }


        /// <summary>
        /// Swaps radial relationships between two edge pairs to reconnect a modified edge with its neighbors.
        /// </summary>
        /// <param name="stPE1">First edge and its radial counterpart will receive stPE2's old radial.</param>
        /// <param name="stPE2">Second edge and its radial counterpart will receive stPE1's old radial.</param>
        /// <returns>Always success; edge manipulation is straightforward via IwPolyBrep.GlueEdges.</returns>
        private static IwStatus my_ReconnectEdges(IwPolyEdge stPE1, IwPolyEdge stPE2)
        {
            // The radials must be read before MakeLamina detaches them.
            IwPolyEdge pEE1 = stPE1.Radial;
            IwPolyEdge pEE2 = stPE2.Radial;

            stPE1.MakeLamina();
            stPE2.MakeLamina();

            var pPB = stPE1.PolyBrep;
            var orientedEdges = new IwTArray<IwPolyEdge>();
            // Cross-gluing pairs each edge with the other pair's old radial, which exchanges the
            // two connections.
            pPB.GlueEdges(stPE1, pEE2, IwOrientationType.OppositeOrientation, orientedEdges);
            pPB.GlueEdges(stPE2, pEE1, IwOrientationType.OppositeOrientation, orientedEdges);

            return IwStatus.Success;
        }

        /// <summary>
        /// Fixes high-volume vertices in a brep by identifying and reconnecting high-valence vertices.
        /// </summary>
        /// <param name="brep">Input polybrep whose edges are reconnected.</param>
        /// <returns>Success or error status; returns error on invalid state.</returns>
        private IwStatus FixBrepHighVolumeEdges(IwPolyBrep brep)
        {
            var highVolumeEdges = new IwTArray<IwPolyEdge>();
            FindHighVolumeEdges(brep, highVolumeEdges);

            int numHighVolumeEdges = highVolumeEdges.Size;
            var edgeHash = new HashSet<IwPolyEdge>();
            for (int i = 0; i < numHighVolumeEdges; i++)
            {
                IwPolyEdge pE = highVolumeEdges[i];
                edgeHash.Add(pE);
            }

            var edgeToFix = new IwTArray<IwPolyEdge>();
            var seen = new HashSet<IwPolyEdge>();
            var pEE = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < numHighVolumeEdges; i++)
            {
                IwPolyEdge pE = highVolumeEdges[i];
                if (!seen.Contains(pE))
                {
                    if (FindEdgesWithSameVertices(pE, edgeHash, pEE) != IwStatus.Success) return IwStatus.Error;
                    int nume = pEE.Size;
                    // Only groups of exactly two same-direction edges plus their two radials are
                    // repaired; any other group fails the whole fix before anything is
                    // reconnected.
                    if ((nume & 1) != 0 || nume != 4) return IwStatus.Error;
                    for (int j = 0; j < nume; j++)
                    {
                        IwPolyEdge edge = pEE[j];
                        // All four edges are marked as seen, so the same group reached again from
                        // its radials is not processed twice.
                        seen.Add(edge);
                    }
                    // pEE[0] and pEE[1] are the two same-direction edges, and the radials follow
                    // them, so these two form the pair to swap.
                    edgeToFix.Add(pEE[0]);
                    edgeToFix.Add(pEE[1]);
                }
            }

            int numFix = edgeToFix.Size;
            // edgeToFix always holds pairs, so i + 1 is valid. The reconnection runs only after
            // every group is collected, so topology changes cannot disturb the search.
            for (int i = 0; i < numFix; i += 2)
            {
                IwPolyEdge pE1 = edgeToFix[i];
                IwPolyEdge pE2 = edgeToFix[i + 1];
                my_ReconnectEdges(pE1, pE2);
            }

            return IwStatus.Success;

        }

    }
}
