/*
 * Post-processes a quad-wrap poly brep that follows a triangle mesh: it smooths vertices, relaxes
 * twisted faces, re-quadizes small quads with poor vertex valence, subdivides quads that touch
 * lamina edges, and flags faces whose orientation disagrees with the mesh. It also repairs edges
 * that cut across sharp mesh features by moving their end vertices onto a line built from the two
 * vertex normals. It groups faces into sets joined by intersection, and drives the full
 * reconstruction from a mesh through a voxel grid. Several steps edit vertex positions or topology
 * in place, so face and edge arrays read before an edit are stale after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadWrapWithOccTree
    {
        /// <summary>
        /// Runs in three stages on pavingBrep: ten smoothing passes, then ten relaxation passes for
        /// twisted faces, then a repeated search that re-quadizes bad small quads. A further ten
        /// smoothing passes follow only if the face-based subdivision changed the topology. Every
        /// face visited in the third stage has its MaterialID set to materialID as a side effect.
        /// </summary>
        internal static void PostProcessSmoothingAndCleanup(IwPolyBrep pavingBrep, IwMesh mesh, double maxProjectionScale, double maxLength, int materialID)
        {
            // Reused by every GetPolyEdges call in the subdivision loop, which refills it for each
            // face.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyVertex> processedAlready = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            // The start and end vertices of every lamina edge go into the set that is handed to
            // each smoothing pass.
            pavingBrep.GetLaminaEdges(laminaEdges);
            foreach (IwPolyEdge edge in laminaEdges)
            {
                processedAlready.Add(edge.StartVertex);
                processedAlready.Add(edge.EndVertex);
            }
            // Both scale arguments of PlanarDepthVertexSmoothing receive maxProjectionScale; the
            // last argument is always 1.0.
            for (int n = 0; n < 10; n++)
            {
                mesh.PlanarDepthVertexSmoothing(pavingBrep, maxProjectionScale, maxProjectionScale, processedAlready, 1.0);
            }
            // The twisted faces are found once with a 90.0 threshold and are not searched again,
            // so all ten relaxation passes below work on the same faces.
            IwTArray<IwPolyFace> twistedFaces = pavingBrep.FindTwistedFaces(90.0);
            if (twistedFaces.Size > 0)
            {
                for (int smoothingIt = 0; smoothingIt < 10; ++smoothingIt)
                {
                    IwTArray<IwPolyEdge> arrayEdges = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyVertex> twistedVertices = new IwTArray<IwPolyVertex>();
                    IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();
                    HashSet<IwPolyVertex> alreadyAdjustedVertices = new HashSet<IwPolyVertex>();
                    IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
                    // New positions for all vertices are computed first and applied only in the
                    // loop below, so every computation in one pass reads positions that have not
                    // yet moved in that pass.
                    foreach (IwPolyFace polyFace in twistedFaces)
                    {
                        polyFace.GetPolyEdges(arrayEdges);

                        foreach (IwPolyEdge edge in arrayEdges)
                        {
                            // Lamina vertices are never moved. A vertex shared by several twisted
                            // faces can be queued more than once, and each copy gets the same
                            // computed point.
                            if (!alreadyAdjustedVertices.Contains(edge.StartVertex) && !edge.StartVertex.IsLaminaVertex())
                            {
                                twistedVertices.Add(edge.StartVertex);
                                edge.StartVertex.GetStartingPolyEdges(startingEdges);
                                IwVector3d averageEndPoint = IwVector3d.Zero;
                                foreach (IwPolyEdge arrayEdge in startingEdges)
                                {
                                    averageEndPoint += arrayEdge.EndPoint;
                                }
                                averageEndPoint /= startingEdges.Size;
                                // The vertex moves one fifth of the way toward the mean end point
                                // of its outgoing edges. For example, a point at (0,0,0) whose
                                // neighbours average (5,0,0) goes to (1,0,0).
                                IwVector3d newPoint = (averageEndPoint + (edge.StartVertex.Point * 4)) / 5;

                                newPoints.Add(newPoint);
                            }
                        }
                    }
                    for (int n = 0; n < twistedVertices.Size; ++n)
                    {
                        IwPolyVertex twistedVertex = twistedVertices[n];
                        IwVector3d newPoint = newPoints[n];
                        // Frozen vertices keep their position, but their new point is still
                        // computed so that the indices of twistedVertices and newPoints stay
                        // paired.
                        if (!twistedVertex.IsFrozen)
                        {
                            twistedVertex.Point = newPoint;
                        }
                    }
                }
            }
            //Post processing subdivision of areas where there is a quad with three two degree vertices.
            bool keepGoing = false;
            bool subdividedFaces = false;
            // Caps the loop at 100 passes. keepGoing is false when another pass is needed, because
            // a topology change makes the current face and vertex lists stale.
            int itwhiletiw = 0;
            while (keepGoing == false)
            {
                itwhiletiw++;
                if (itwhiletiw > 100)
                {
                    break;
                }
                keepGoing = true;
                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                foreach (var polyVertex in pavingBrep.GetPolyVertices())
                {
                    // A valence-3 vertex with two or more triangles around it has its faces
                    // re-quadized. This change does not set subdividedFaces, so it alone does not
                    // trigger the final smoothing.
                    if (polyVertex.ComputeValence() == 3)
                    {
                        polyVertex.GetPolyFaces(faces);
                        int count = 0;
                        foreach (var polyFace in faces)
                        {
                            if (polyFace.GetNumberOfPolyEdges() == 3)
                            {
                                count++;
                            }
                        }

                        if (count > 1)
                        {
                            pavingBrep.RequadizeFaces(faces, 0);
                            keepGoing = false;
                            // This leaves only the vertex loop; the face loop below still runs in
                            // the same pass.
                            break;
                        }
                    }
                }
                foreach (var polyFace in pavingBrep.GetPolyFaces())
                {
                    polyFace.MaterialID = materialID;
                    polyFace.GetPolyEdges(edges);
                    // canFix becomes true when any edge of the face, or any of its end vertices,
                    // is frozen. Such faces are left unchanged.
                    bool canFix = false;
                    double polyLength = 0;
                    foreach (var polyEdge in edges)
                    {
                        polyLength += polyEdge.Length();
                        if (polyEdge.IsFrozen)
                        {
                            canFix = true;
                        }

                        if (polyEdge.StartVertex.IsFrozen)
                        {
                            canFix = true;
                        }

                        if (polyEdge.EndVertex.IsFrozen)
                        {
                            canFix = true;
                        }
                    }

                    // Only quads whose perimeter is below 1.3 times maxLength are considered. With
                    // maxLength 10, for example, the perimeter must be under 13.
                    if (polyLength < maxLength * 1.3 && ((!canFix && edges.Size == 4)))
                    {
                        int twoDegree = 0;
                        int fiveDegree = 0;
                        IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
                        tempFaces.Add(polyFace);
                        IwPolyEdge twoDegreeEdge = null;
                        // Each corner is counted once, through the start vertex of its edge.
                        // twoDegree counts the valence-3 corners and fiveDegree the valence-5
                        // corners. twoDegreeEdge keeps the last manifold edge whose two ends both
                        // have valence 3.
                        foreach (var polyEdge in edges)
                        {
                            int deg = polyEdge.StartVertex.ComputeValence();
                            if (deg == 3)
                            {
                                twoDegree++;
                                if (polyEdge.EndVertex.ComputeValence() == 3)
                                {
                                    if (polyEdge.IsManifold())
                                    {
                                        twoDegreeEdge = polyEdge;
                                    }
                                }
                            }

                            if (deg == 5)
                            {
                                fiveDegree++;
                            }
                        }

                        // When three or more corners have valence 3, the face and one ring of its
                        // neighbours are re-quadized. The border faces of that ring are excluded
                        // only when the corners are exactly three of valence 3 and one of valence
                        // 5.
                        if (twoDegree >= 3)
                        {
                            IwTArray<IwPolyFace> bufferFaces = new IwTArray<IwPolyFace>();
                            bufferFaces.Add(polyFace);
                            bool keepBorderFaces = true;
                            if (fiveDegree == 1 && twoDegree == 3)
                            {
                                keepBorderFaces = false;
                            }
                            IwTArray<IwPolyFace> tempNeighbors = IwPolyBrep.RingExpandFaceGroup(pavingBrep, bufferFaces, 1,default, keepBorderFaces);
                            tempNeighbors.Add(polyFace);
                            subdividedFaces = true;
                            pavingBrep.RequadizeFaces(tempNeighbors, 0);
                            keepGoing = false;
                            // Re-quadizing alters the face list being iterated, so the scan stops
                            // and the outer loop starts again.
                            break;
                        }
                        else
                        {
                            // With two adjacent valence-3 corners, the patch is the two faces on
                            // that edge plus the faces across its CCW and CW neighbour edges. It
                            // is re-quadized only when all four faces were found.
                            if (twoDegree == 2 && twoDegreeEdge != null)
                            {
                                IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                                faceArray.Add(twoDegreeEdge.PolyFace);
                                faceArray.Add(twoDegreeEdge.Radial.PolyFace);
                                if (twoDegreeEdge.CCWPolyEdge.IsManifold())
                                {
                                    faceArray.Add(twoDegreeEdge.CCWPolyEdge.Radial.PolyFace);
                                }

                                if (twoDegreeEdge.CWPolyEdge.IsManifold())
                                {
                                    faceArray.Add(twoDegreeEdge.CWPolyEdge.Radial.PolyFace);
                                }

                                if (faceArray.Size == 4)
                                {
                                    subdividedFaces = true;
                                    pavingBrep.RequadizeFaces(faceArray, 0);
                                    keepGoing = false;
                                    break;
                                }


                            }
                        }
                    }
                }

            }

            //Post Smooth because of new vertices.
            if (subdividedFaces)
            {
                for (int n = 0; n < 10; n++)
                {
                    mesh.PlanarDepthVertexSmoothing(pavingBrep, maxProjectionScale, maxProjectionScale, processedAlready, 1.0);
                }
            }
        }
        /// <summary>
        /// First it repeatedly deletes every non-quad face that touches the start vertex of a
        /// lamina edge, refreshing the lamina edges after each deletion, until every face gathered
        /// that way is a quad. Then it cuts those quads along lines from
        /// CreateSingleEdgeFaceCuttingLines, gives the new faces a fresh MaterialID band and
        /// projects only the new vertices onto the mesh.
        /// </summary>
        internal static void SubdivideAroundLaminas(IwPolyBrep polyBrep, IwMesh mesh, double projectionScale, IwTArray<IwPolyEdge> laminaEdges)
        {
            HashSet<IwPolyFace> facesList = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
            int maxMaterialId = 0;
            bool gotItRight = false;
                       
            while (!gotItRight)
            {
                gotItRight = true;
                // Each pass rebuilds the face set, so after a deletion it holds only faces around
                // the current lamina edges. After the loop it holds the final faces to cut.
                facesList.Clear();
                foreach (var laminaEdge in laminaEdges)
                {
                    laminaEdge.StartVertex.GetPolyFaces(tempFaces);
                    foreach (var polyFace in tempFaces)
                    {
                        facesList.Add(polyFace);
                        if (polyFace.MaterialID >= 1000)
                        {
                            // The thousands part of a MaterialID is kept, as in 3042 giving 3, and
                            // is overwritten by each later face with an ID of 1000 or more.
                            maxMaterialId = polyFace.MaterialID / 1000;
                        }
                    }
                }
                IwTArray<IwPolyFace> facesToRemove = new IwTArray<IwPolyFace>();
                foreach (var polyFace in facesList)
                {
                    if (polyFace.GetNumberOfPolyEdges() != 4)
                    {
                        facesToRemove.Add(polyFace);
                    }
                }
                if (facesToRemove.Size > 0)
                {
                    gotItRight = false;
                    // Deleting faces creates new lamina edges, so the list is fetched again and
                    // the faces around it are checked once more.
                    polyBrep.DeletePolyFaces(facesToRemove, false, true, true);
                    laminaEdges = new IwTArray<IwPolyEdge>();
                    polyBrep.GetLaminaEdges(laminaEdges);
                }
            }

            Dictionary<IwPolyFace, IwTArray<IwVector3d>> cutLines = IwPolyBrep.CreateSingleEdgeFaceCuttingLines(facesList);
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            // Moves to the next thousands band. If maxMaterialId is 3, for example, the new faces
            // get MaterialID 4000.
            maxMaterialId++;
            SubdivideWithCutLines(polyBrep,cutLines, maxMaterialId * 1000, newFaces, out HashSet<IwPolyVertex> newVertices);

            // Only the vertices created by the cut are projected; the existing vertices keep their
            // positions.
            mesh.RayBasedProjection(polyBrep, projectionScale, newVertices);
        }
        internal void SubdivideAroundAllLaminaEdges()
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            m_quadWrapBrep.GetLaminaEdges(laminaEdges);
            // Works on the whole quad-wrap brep with twice the stored maximum projection scale.
            SubdivideAroundLaminas(m_quadWrapBrep, m_mesh, m_maxProjectionScale * 2, laminaEdges);
        }
        /// <summary>
        /// Fills alreadyRemoveFaces with faces oriented against the mesh and does not delete
        /// anything itself. Each vertex takes the normal of its nearest mesh face. A face whose
        /// normal agrees with the normals of at most one of its vertices becomes a candidate, and a
        /// candidate is added unless every neighbour across its edges is a manifold non-candidate.
        /// </summary>
        internal void AddFacesOnWrongSideOfMesh(HashSet<IwPolyFace> alreadyRemoveFaces)
        {
            IwTArray<IwPolyFace> testFaces = m_quadWrapBrep.GetPolyFaces();
            IwTArray<IwPolyVertex> testVertices = m_quadWrapBrep.GetPolyVertices();
            // This counts vertices, and the parallel loop below partitions over vertices.
            int numFaces = testVertices.Size;

            if (numFaces == 0)
            {
                return;
            }

            Dictionary<IwPolyVertex, IwVector3d> meshNormals = new Dictionary<IwPolyVertex, IwVector3d>();

            int numThreads = Environment.ProcessorCount;

            // Partitioner.Create yields half-open index ranges. Math.Max keeps the range size at
            // least 1 when there are fewer vertices than processors: 10 vertices on 16 cores gives
            // 10/16 = 0, which becomes 1.
            var rangePartitioner = Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numThreads));

            IwSolutionArray sols = new IwSolutionArray();

            double inputTolerance = m_quadWrapBrep.Tolerance;

            Mesh.IwMeshSolverBVH.MeshPointSolve(m_mesh, new IwVector3d(0.0, 0.0, 0.0), IwSolverOperationType.Minimize,
                IwSolutionRequestedType.Single, inputTolerance, 1.7976931348623158e+307, null, sols);
            Parallel.ForEach(rangePartitioner, range =>
            {
                int i = range.Item1;
                int end = range.Item2;

                // Each range has its own solution array, so threads never share solver output.
                IwSolutionArray passedSolutions = new IwSolutionArray();

                for (; i < end; i++)
                {
                    IwPolyVertex testVertex = testVertices[i];
                    IwVector3d testPoint = testVertex.Point;

                    double passedMaxSolutionValue = 1.7976931348623158e+307;
                    Mesh.IwMeshSolverBVH.MeshPointSolve(m_mesh, testPoint, IwSolverOperationType.Minimize,
                        IwSolutionRequestedType.Single, inputTolerance, passedMaxSolutionValue, null, passedSolutions);

                    // A normal is recorded only when the solver returns exactly one nearest
                    // solution. The shared dictionary is updated under a lock because Dictionary
                    // is not thread-safe.
                    if (passedSolutions.Size == 1)
                    {
                        IwSolution solutionMesh = passedSolutions[0];
                        double solutionLength = solutionMesh.StartValues.SolutionValue;

                        IwBVHObject solMeshFace = solutionMesh.Objects[0] as IwBVHObject;

                        IwVector3d normal = m_mesh.ComputeFaceNormal(solMeshFace.m_meshFace);

                        lock (meshNormals)
                        {
                            meshNormals.Add(testVertex, normal);
                        }
                    }
                }
            });


            HashSet<IwPolyFace> startingFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyVertex> vertArr = new IwTArray<IwPolyVertex>();
            foreach (var polyFace in testFaces)
            {
                int numVertsSameDir = 0;
                polyFace.GetPolyVertices(vertArr);
                IwVector3d polyNormal = polyFace.GetNormal();
                foreach (var polyVert in vertArr)
                {
                    // A positive dot product means the mesh normal at that vertex points to the
                    // same side as the face normal.
                    if (meshNormals[polyVert].Dot(polyNormal) > 0)
                    {
                        numVertsSameDir++;
                    }
                }

                // A quad with one agreeing vertex and three disagreeing ones, for example, is a
                // candidate.
                if (numVertsSameDir <= 1)
                {
                    startingFaces.Add(polyFace);
                }
            }

            IwTArray<IwPolyFace> removedFaces = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            foreach (var badFace in startingFaces)
            {
                if (!alreadyRemoveFaces.Contains(badFace))
                {
                    badFace.GetPolyEdges(polyEdges);
                    int numOkFaces = 0;
                    foreach (var polyEdge in polyEdges)
                    {
                        IwPolyEdge radialEdge = polyEdge.Radial;
                        if (radialEdge != null && radialEdge.IsManifold())
                        {
                            IwPolyFace adjacentFace = radialEdge.PolyFace;
                            if (!startingFaces.Contains(adjacentFace))
                            {
                                numOkFaces++;
                            }
                        }
                    }

                    // A missing or non-manifold radial edge, or a neighbour that is itself a
                    // candidate, keeps the count below the edge count. For example, a quad with
                    // three good neighbours gives 3 < 4, and the face is added.
                    if (numOkFaces < polyEdges.Size)
                    {
                        alreadyRemoveFaces.Add(badFace);
                    }
                }
            }

        }
        /// <summary>
        /// Marks edges whose end normals differ by 30 degrees or more and whose interior sample
        /// points lie farther from the mesh than a tenth of the mean voxel size. It then moves one
        /// or both end vertices of each marked edge toward a control line, projected back onto the
        /// mesh, without moving any vertex twice.
        /// </summary>
        private void EdgeDetectionAndFixing(IwPolyBrep controlPolygon, IwTree<object> meshFaceTree, Dictionary<IwPolyVertex, IwVector3d> meshPoints, Dictionary<IwPolyVertex, IwVector3d> meshNormals)
        {
            IwTArray<IwPolyEdge> testEdges = controlPolygon.GetPolyEdges();
            int numFaces = testEdges.Size;

            int numThreads = Environment.ProcessorCount;

            // Uses the same range partitioning as the vertex pass. The Math.Max keeps the range
            // size at least 1 for small edge counts.
            var rangePartitioner = Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numThreads));

            IwSolutionArray sols = new IwSolutionArray();

            double inputTolerance = controlPolygon.Tolerance;

            Mesh.IwMeshSolver.MeshPointSolve(m_mesh, meshFaceTree, new IwVector3d(0.0, 0.0, 0.0), IwSolverOperationType.Minimize,
                IwSolutionRequestedType.Single, inputTolerance, 1.7976931348623158e+307, null, sols);

            IwTArray<IwPolyEdge> badEdges = new IwTArray<IwPolyEdge>();

            //Edge Detection Step
            double averageDimension = (this.m_Grid.m_sVoxelSize.x + this.m_Grid.m_sVoxelSize.y + this.m_Grid.m_sVoxelSize.z);
            // averageDimension is the sum of the three voxel sizes, so dividing by 3 gives their
            // mean. Voxels of 0.3 in each direction give 0.9/3 = 0.3, and the distance threshold
            // below becomes 0.03.
            double approxEdgeSize = averageDimension / 3.0;
            double[] testParams = { 0.25, 0.50, 0.75 };

            Parallel.ForEach(rangePartitioner, range =>
            {
                int i = range.Item1;
                int end = range.Item2;
                IwSolutionArray passedSolutions = new IwSolutionArray();
                for (; i < end; i++)
                {
                    IwPolyEdge testPolyEdge = testEdges[i];
                    IwVector3d startNormal = meshNormals[testPolyEdge.StartVertex];
                    IwVector3d endNormal = meshNormals[testPolyEdge.EndVertex];

                    // Edges whose end vertices have mesh normals within 30 degrees of each other
                    // are treated as lying on a smooth region and are skipped.
                    if (startNormal.AngleBetweenInDegrees(endNormal) < 30.0)
                    {
                        continue;
                    }

                    // The edge is sampled at a quarter, half and three quarters of its length. The
                    // first sample farther from the mesh than the threshold marks the edge, and
                    // sampling stops.
                    for (int p = 0; p < 3; p++)
                    {
                        IwVector3d testPoint = testPolyEdge.Evaluate(testParams[p]);

                        double passedMaxSolutionValue = 1.7976931348623158e+307;
                        Mesh.IwMeshSolver.MeshPointSolve(m_mesh, meshFaceTree, testPoint, IwSolverOperationType.Minimize,
                            IwSolutionRequestedType.Single, inputTolerance, passedMaxSolutionValue, null, passedSolutions);

                        if (passedSolutions.Size == 1)
                        {
                            IwSolution solutionMesh = passedSolutions[0];
                            double solutionLength = solutionMesh.StartValues.SolutionValue;

                            double valueTest = approxEdgeSize / 10.0;

                            if (solutionLength > valueTest)
                            {
                                // badEdges is filled from several threads, so additions are
                                // locked. The order of the list therefore depends on thread
                                // timing.
                                lock (badEdges)
                                {
                                    badEdges.Add(testPolyEdge);
                                }
                                break;
                            }
                        }
                    }
                }
            });

            HashSet<IwPolyVertex> ajustedVertices = new HashSet<IwPolyVertex>();

            //Bad Edge Smoothing
            foreach (var badEdge in badEdges)
            {
                IwVector3d startNormal = meshNormals[badEdge.StartVertex];
                IwVector3d endNormal = meshNormals[badEdge.EndVertex];

                IwVector3d startPoint = meshPoints[badEdge.StartVertex];
                IwVector3d endPoint = meshPoints[badEdge.EndVertex];

                // The product of the two normals, unitized, gives the direction of the control
                // line. Its origin is where the planes through each end point (with its normal)
                // meet the plane through the edge midpoint that has this direction as its normal.
                IwVector3d controlLineTangent = startNormal * endNormal;
                controlLineTangent.Unitize();

                IwGeometryUtilities.IntersectThreePlanes(badEdge.StartPoint, startNormal, badEdge.EndPoint, endNormal,
                    badEdge.Evaluate(0.5), controlLineTangent, out IwVector3d controlLineOrigin);
                IwGeometryUtilities.LinePointDistance(controlLineOrigin, controlLineTangent, badEdge.StartPoint, out double startDist);
                IwGeometryUtilities.LinePointDistance(controlLineOrigin, controlLineTangent, badEdge.EndPoint, out double endDist);

                // The end nearest the control line is snapped to it when it is under a third of
                // the other end's distance. For example, distances 1 and 4 move only the start
                // vertex. When neither end is clearly nearer, both ends move, using points at
                // about one and two thirds along the edge.
                if (startDist < (endDist / 3.0))
                {
                    IwVector3d closestPointStartControlLine = IwGeometryUtilities.LineClosestPoint(controlLineOrigin, controlLineTangent, badEdge.StartPoint);
                    IwVector3d meshClosestPointStartControlLine = ProjectPointToMesh(closestPointStartControlLine, this.m_mesh, meshFaceTree, inputTolerance);
                    // A move is made only if the vertex has not moved before and the projected
                    // point lies within one edge length of its current position.
                    if (!ajustedVertices.Contains(badEdge.StartVertex) && meshClosestPointStartControlLine.DistanceBetween(badEdge.StartPoint) < badEdge.Length())
                    {
                        ajustedVertices.Add(badEdge.StartVertex);
                        badEdge.StartVertex.Point = meshClosestPointStartControlLine;
                    }
                }
                else if (endDist < startDist / 3.0)
                {
                    IwVector3d closestPointEndControlLine = IwGeometryUtilities.LineClosestPoint(controlLineOrigin, controlLineTangent, badEdge.EndPoint);
                    IwVector3d meshClosestPointEndControlLine = ProjectPointToMesh(closestPointEndControlLine, m_mesh, meshFaceTree, inputTolerance);
                    if (!ajustedVertices.Contains(badEdge.EndVertex) && meshClosestPointEndControlLine.DistanceBetween(badEdge.EndPoint) < badEdge.Length())
                    {
                        ajustedVertices.Add(badEdge.EndVertex);
                        badEdge.EndVertex.Point = meshClosestPointEndControlLine;
                    }
                }
                else
                {
                    IwVector3d closestPointStartControlLine = IwGeometryUtilities.LineClosestPoint(controlLineOrigin, controlLineTangent, badEdge.Evaluate(0.3333));
                    IwVector3d meshClosestPointStartControlLine = ProjectPointToMesh(closestPointStartControlLine, m_mesh, meshFaceTree, inputTolerance);
                    if (!ajustedVertices.Contains(badEdge.StartVertex) && meshClosestPointStartControlLine.DistanceBetween(badEdge.StartPoint) < badEdge.Length())
                    {
                        ajustedVertices.Add(badEdge.StartVertex);
                        badEdge.StartVertex.Point = meshClosestPointStartControlLine;
                    }
                    IwVector3d closestPointEndControlLine = IwGeometryUtilities.LineClosestPoint(controlLineOrigin, controlLineTangent, badEdge.Evaluate(0.6666));
                    IwVector3d meshClosestPointEndControlLine = ProjectPointToMesh(closestPointEndControlLine, m_mesh, meshFaceTree, inputTolerance);
                    if (!ajustedVertices.Contains(badEdge.EndVertex) && meshClosestPointEndControlLine.DistanceBetween(badEdge.EndPoint) < badEdge.Length())
                    {
                        ajustedVertices.Add(badEdge.EndVertex);
                        badEdge.EndVertex.Point = meshClosestPointEndControlLine;
                    }
                }
            }
        }

        /// <summary>
        /// Collects into rConnectFs initF and every face reachable from it through a chain of
        /// pairwise intersecting faces, using a stack for a depth-first flood fill. Each face's box
        /// is looked up by its UserLong1 index, so UserLong1 must already index AllFaceBoxes.
        /// usedFs is shared between calls, so a face claimed here is never claimed by a later
        /// group.
        /// </summary>
        private static IwStatus FindIntersectionPolyFaces(IwPolyFace initF, IwTArray<IwPolyFace> AllFaces, IwTArray<IwExtent3d> AllFaceBoxes,
                                                          HashSet<IwPolyFace> usedFs, IwTArray<IwPolyFace> rConnectFs)
        {
            rConnectFs.ReSet();
            IwTArray<IwPolyFace> pFaceWhoseConnectedAreTofind = new IwTArray<IwPolyFace>();
            int numPolyFaces = AllFaces.Size;

            pFaceWhoseConnectedAreTofind.Add(initF);
            // A start face that is already claimed gives Error with rConnectFs empty.
            if (usedFs.Contains(initF))
            {
                return IwStatus.Error;
            }
            usedFs.Add(initF);
            rConnectFs.Add(initF);

            bool tToquit = false;
            while (!tToquit)
            {
                if (pFaceWhoseConnectedAreTofind.Size == 0)
                {
                    break;
                }
                IwPolyFace TheActiveF = pFaceWhoseConnectedAreTofind.LastElement;
                pFaceWhoseConnectedAreTofind.RemoveLast();
                IwExtent3d TheActiveFBox = AllFaceBoxes[TheActiveF.UserLong1];
                // Every popped face scans all faces, so the worst case costs the square of the
                // face count. The box test rejects far-apart pairs before the exact intersection
                // test.
                for (int i = 0; i < numPolyFaces; i++)
                {
                    IwPolyFace ithPolyFace = AllFaces[i];
                    if (!usedFs.Contains(ithPolyFace))
                    {
                        IwExtent3d ithPolyFaceBox = AllFaceBoxes[ithPolyFace.UserLong1];
                        if (!ithPolyFaceBox.AreDisjoint(TheActiveFBox))
                        {
                            if (TheActiveF.IntersectWithPolyFace(ithPolyFace, false, default(IwExtent3d), out _, out _))
                            {
                                if (!usedFs.Contains(ithPolyFace))
                                {
                                    usedFs.Add(ithPolyFace);
                                    pFaceWhoseConnectedAreTofind.Add(ithPolyFace);
                                    rConnectFs.Add(ithPolyFace);
                                }
                            }
                        }
                    }
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Splits sPolyFaces into groups of mutually connected intersecting faces, one group per
        /// flood fill, and returns Error if a face turns up in two groups.
        /// </summary>
        private static IwStatus DividePolyFacesByConnectionGroup(IwTArray<IwPolyFace> sPolyFaces, IwTGroups<IwPolyFace> rPFGroups)
        {
            rPFGroups.ReSet();

            int faceCount = sPolyFaces.Size;

            IwTArray<IwExtent3d> sAllPolyFaceBoxes = new IwTArray<IwExtent3d>();
            sAllPolyFaceBoxes.SetSize(faceCount);

            for (int i = 0; i < faceCount; i++)
            {
                IwPolyFace ithPolyFace = sPolyFaces[i];
                IwExtent3d ithBox = new IwExtent3d();

                ithPolyFace.CalculateBoundingBox(ref ithBox);

                sAllPolyFaceBoxes[i] = ithBox;
                // Stores the face's index so that FindIntersectionPolyFaces can find its bounding
                // box. This overwrites any earlier UserLong1 value.
                ithPolyFace.UserLong1 = i;
            }

            HashSet<IwPolyFace> alreadyFoundFaces = new HashSet<IwPolyFace>();
            HashSet<IwPolyFace> usedFs = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> connectFs = new IwTArray<IwPolyFace>();
            for (int i = 0; i < faceCount; i++)
            {
                IwPolyFace ithFace = sPolyFaces[i];
                if (!alreadyFoundFaces.Contains(ithFace))
                {
                    // alreadyFoundFaces is the shared claimed set, so each face starts at most one
                    // fill. connectFs is reset inside the call.
                    if (FindIntersectionPolyFaces(ithFace, sPolyFaces, sAllPolyFaceBoxes, alreadyFoundFaces, connectFs) != IwStatus.Success)
                    {
                        return IwStatus.Error;
                    }

                    for (int j = 0; j < connectFs.Size; j++)
                    {
                        IwPolyFace JthPolyFace = connectFs[j];
                        if (usedFs.Contains(JthPolyFace))
                        {
                            return IwStatus.Error;
                        }
                        usedFs.Add(JthPolyFace);
                    }

                    // Each fill opens a new group, and the group receives the faces in the order
                    // they were found.
                    rPFGroups.NewGroup();

                    for (int j = 0, connectFCount = connectFs.Size; j < connectFCount; j++)
                    {
                        IwPolyFace JthPolyFace = connectFs[j];
                        rPFGroups.AddObjectToCurrentGroup(JthPolyFace);
                    }
                }
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Builds a quad-wrap poly brep from a mesh. All the mesh's faces are bucketed into a 100
        /// by 100 by 100 grid over its bounding box, which is then passed to SWCreatePolyBrep.
        /// reconstructBrep stays null when bucketing fails.
        /// </summary>
        public static IwStatus ReconstructSWPolyBrep(IwMesh mesh, bool dropPointsToMesh, double quadWrapSizePercentage,
                             int quadWrapRefinements, bool skipConcaveRepaving, IwProgressTracker progress, out IwPolyBrep reconstructBrep)
        {
            reconstructBrep = null;
            progress.SetCurrentTask("Re-construct Mesh", 0.0, 100.0);
            IwExtent3d meshBox = mesh.GetOrCalculateBoundingBox();
            progress.UpdateCurrentTaskPercentage(0.05, null);

            // The tolerance scales with the model: a bounding-box diagonal of 200 gives 200 ×
            // 1e-12 = 2e-10.
            double inputTolerance = meshBox.DiagonalVector.Length() * 0.000000000001;

            // The quad size is a percentage of the diagonal: 2 percent of a 200 diagonal gives a
            // quad size of 4.
            double quadWrapSize = quadWrapSizePercentage * meshBox.DiagonalVector.Length() / 100.0;

            IwTArray<int> faceIndices = new IwTArray<int>();
            // The list holds every face index from 0 to NumberOfFaces minus 1, so the whole mesh
            // goes into the grid.
            for (int i = 0; i < mesh.NumberOfFaces; i++)
            {
                faceIndices.Add(i);
            }

            int[] defaultDims = [100, 100, 100];
            Performance.IwGrid grid = new Performance.IwGrid(meshBox, defaultDims);
            if (InputMeshFacesIntoGrid(mesh, faceIndices, grid, inputTolerance) != IwStatus.Success)
            {
                return IwStatus.Error;
            }
            progress.UpdateCurrentTaskPercentage(0.10, null);
            int skipDeg = 5;
            // skipDeg and the literal arguments 0.50, 0.2 and 1 are passed through unchanged. Any
            // failure in brep creation comes back as Error.
            if (IwQuadWrapWithOccTree.SWCreatePolyBrep(quadWrapSize, quadWrapRefinements, skipConcaveRepaving, grid, mesh, dropPointsToMesh, skipDeg, 0.50, 0.2, 1,
                                                         progress, out reconstructBrep) != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            return IwStatus.Success;
        }
    }
}
