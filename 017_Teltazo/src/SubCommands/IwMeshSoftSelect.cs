/*
 * Computes soft-selection weights for mesh vertices around a face selection. Vertices of the
 * selected faces get 1.0, and nearby vertices get a weight from their distance to those faces. The
 * mesh points and the fan-triangulated selected faces are loaded into a solver cache with a
 * spatial tree. A depth-first walk over vertex adjacency then starts from the selected vertices,
 * measures each newly reached vertex against that tree, and keeps spreading only through vertices
 * within range. Selections that are not face selections get an empty result.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SubCommands
{
    [Serializable]
    public class IwMeshSoftSelect : IMeshVertexWeightingFunctor
    {
        public double ExpansionFactor { get; set; }

        /// <summary>
        /// Each vertex appears at most once in the result, because every insertion is guarded by
        /// ContainsKey.
        /// </summary>
        public Dictionary<IwMeshVertex, double> ComputeVertexWeights(AbstractMeshSelection selection)
        {
            Dictionary<IwMeshVertex, double> meshVertices = new Dictionary<IwMeshVertex, double>();
            IwExtent3d bbox = selection.Mesh.GetOrCalculateBoundingBox(false, false);
            double diag = bbox.DiagonalVector.Length();
            // The reach is a share of the whole mesh's bounding-box diagonal, for example diag 10
            // and ExpansionFactor 20 give maxDist 10 * 20 / 200 = 1.0.
            double maxDist = diag * this.ExpansionFactor / 200.0;
            IwTArray<IwMeshVertex> facesVertices = new IwTArray<IwMeshVertex>();

            if (!(selection is MeshFaceSelection meshFaceSelection))
            {
                return meshVertices;
            }

            SolverCacheBase cache = new SolverCacheBase(null);
            int vertexCount = selection.Mesh.VertexPoints.Size;
            // The triangles built below use UniqueId - 1 as their corner indices, so they index
            // this array by position.
            cache.points = new IwVector3f[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                cache.points[i] = new IwVector3f(selection.Mesh.VertexPoints[i]);
            }

            HashSet<int> selectedFaces = new HashSet<int>();
            IwTArray<CacheFacePrimitive> cachedFaces = new IwTArray<CacheFacePrimitive>();
            IwTArray<IwMeshFace> faces = meshFaceSelection.GetMeshFaces();
            IwTArray<IwMeshVertex> faceVertices = new IwTArray<IwMeshVertex>();
            IwExtent3d facesExtent = new IwExtent3d();
            int faceCount = faces.Size;
            for (int i = 0; i < faceCount; i++)
            {
                IwMeshFace face = faces[i];
                selectedFaces.Add(face.UniqueId);

                face.GetVertices(faceVertices);
                int faceVertexCount = faceVertices.Size;
                // Faces with fewer than three vertices add no triangles, and their vertices get no
                // weight.
                if (faceVertexCount > 2)
                {
                    // Fan triangulation from the first vertex: a quad gives t = 0 → (0,1,2) and t
                    // = 1 → (0,2,3).
                    for (int t = 0; t < faceVertexCount - 2; t++)
                    {
                        int[] faceVert = new int[3];
                        IwMeshVertex vertOne = faceVertices[0];
                        IwMeshVertex vertTwo = faceVertices[t + 1];
                        IwMeshVertex vertThree = faceVertices[t + 2];
                        faceVert[0] = vertOne.UniqueId - 1;
                        faceVert[1] = vertTwo.UniqueId - 1;
                        faceVert[2] = vertThree.UniqueId - 1;

                        CacheFacePrimitive cachedFace = new CacheFacePrimitive(cache, faceVert, face.UniqueId, null);
                        cachedFaces.Add(cachedFace);
                    }

                    for (int v = 0; v < faceVertexCount; v++)
                    {
                        IwMeshVertex vertex = faceVertices[v];
                        facesExtent.AddPoint3d(vertex.Point);
                        // A vertex shared by several selected faces is weighted and queued only
                        // once; facesVertices seeds the walk below.
                        if (!meshVertices.ContainsKey(vertex))
                        {
                            meshVertices.Add(vertex, 1.0);
                            facesVertices.Add(vertex);
                        }
                    }
                }
            }

            int faceCount2 = selection.Mesh.NumberOfFaces;
            cache.cacheAttributes = new uint[faceCount2];
            for (int i = 0; i < faceCount2; i++)
            {
                cache.cacheAttributes[i] = 10u;
            }

            double diag1 = facesExtent.DiagonalVector.Length();
            // Both tolerances scale with the selected area rather than the whole mesh, for example
            // diag1 2.0 gives a per-triangle padding of 2e-12 and a tree extent grown by 0.2.
            double zeroTol = diag1 * 1e-12;
            facesExtent.ExpandAbsolute(0.1 * diag1);
            cache.tree = new IwTree<IwAObject>(facesExtent);
            cache.tree.MaxElementsPerNode = 30;
            IwTreeNode<IwAObject> rootNodeAddedTo = null;
            IwExtent3d bBox = default(IwExtent3d);
            for (int i = 0; i < cachedFaces.Size; i++)
            {
                CacheFacePrimitive aCachedFace = cachedFaces[i];
                aCachedFace.CalculateBoundingBox(ref bBox);
                bBox.ExpandAbsolute(zeroTol);
                cache.tree.AddToSpatialTree(bBox, aCachedFace, IwNodeGeometryType.Polygon, ref rootNodeAddedTo);
            }

            HashSet<int> nextFaces = new HashSet<int>();
            IwTArray<int> faceIds = new IwTArray<int>();
            IwTArray<IwMeshVertex> vertices = new IwTArray<IwMeshVertex>();
            IwTArray<IwMeshVertex> toExamine = new IwTArray<IwMeshVertex>();
            // The walk starts from every selected vertex, and each one already holds weight 1.0.
            toExamine.Append(facesVertices);
            bool stop = false;
            while (!stop)
            {
                if (toExamine.Size == 0)
                {
                    break;
                }

                // Taking from the end makes this a depth-first stack, and the loop ends once it is
                // empty.
                IwMeshVertex vertex = toExamine.LastElement;
                toExamine.RemoveLast();
                vertex.GetAdjacentVertices(vertices);

                int vertexCount1 = vertices.Size;
                for (int v = 0; v < vertexCount1; v++)
                {
                    IwMeshVertex vert = vertices[v];
                    // Weighted vertices are skipped, so each vertex is pushed at most once and the
                    // walk terminates.
                    if (!meshVertices.ContainsKey(vert))
                    {
                        IwSolutionArray solutions = new IwSolutionArray(1);
                        // The solver tolerance follows the whole mesh diagonal, for example diag
                        // 10 gives 1e-5.
                        double solutionTol = diag * 1.0E-06;
                        IwGraphicsCacheSolver gcSolver = new IwGraphicsCacheSolver(IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, solutionTol, 1.7976931348623158e+307, null, solutions);
                        CacheVertexPrimitive vertexPrimitive = new CacheVertexPrimitive(null, vert.Point, 0);
                        IwTree<IwAObject> pointTree = new IwTree<IwAObject>(vert.Point, solutionTol, vertexPrimitive);
                        IwGCLSPointFace localSolver = new IwGCLSPointFace(gcSolver, false);
                        localSolver.SetPoint(vert.Point);
                        // Only the selected-face triangles are in cache.tree, so the minimum found
                        // is the distance from this vertex to the nearest selected face, not a
                        // path length along the mesh.
                        gcSolver.SolveTrees(pointTree, cache.tree, localSolver);
                        // Without exactly one solution the vertex stays unweighted and unqueued,
                        // so it can be tried again when reached from another neighbour.
                        if (solutions.Size == 1)
                        {
                            IwSolution solution = solutions[0];
                            double dist = solution.StartValues.SolutionValue;
                            // Vertices at or beyond maxDist are neither weighted nor expanded,
                            // which bounds the region. They are not recorded, so another neighbour
                            // may test them again.
                            if (!(dist >= maxDist))
                            {
                                double weight = IwSoftSelect.ComputeDistanceWeight(dist, maxDist);
                                meshVertices.Add(vert, weight);
                                toExamine.Add(vert);
                                // This reuses the faces array, whose selected-face contents are no
                                // longer needed after the first loop.
                                vert.GetFaces(faces);
                                int facesCount2 = faces.Size;
                                for (int t = 0; t < facesCount2; t++)
                                {
                                    IwMeshFace face = faces[t];
                                    if (!selectedFaces.Contains(face.UniqueId) && !nextFaces.Contains(face.UniqueId))
                                    {
                                        nextFaces.Add(face.UniqueId);
                                        faceIds.Add(face.UniqueId);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return meshVertices;
        }
    }
}
