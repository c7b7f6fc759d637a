/*
 * Computes soft-selection weights for a mesh face selection. Vertices of the selected faces get
 * weight 1, and nearby vertices get a falloff weight based on their distance to the selected
 * faces; any other selection kind yields an empty result. The selected faces are split into
 * triangles and held in a spatial tree over a point cache. A flood fill then walks vertex
 * adjacency outward from the seeds, measures each new neighbour against that tree, and keeps
 * growing only through neighbours that are within range. Faces reached by the grown region that
 * were not originally selected become the selection's SecondarySelection.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Teltazo.VPGASubObjectCommands
{
    //-----------------------------------------------------------------------------------------------------------------
    [Serializable]
    public class IwMeshSoftSelect : IMeshVertexWeightingFunctor
    //-----------------------------------------------------------------------------------------------------------------
    {
        #region Properties

        /// <summary>
        /// The percent increase of the bounding box that should be selected around the initial selection.
        /// </summary>
        public float ExpansionFactor { get; set; }

        #endregion Properties

        #region Methods

        //-------------------------------------------------------------------------------------------------------------
        public Dictionary<IwMeshVertex, double> ComputeVertexWeights(AbstractMeshSelection selection)
        //-------------------------------------------------------------------------------------------------------------
        {
            Dictionary<IwMeshVertex, double> newSelectionVertices = new Dictionary<IwMeshVertex, double>();
            //Used to compute the distance of the other vertices from the selection.
            var meshExtent = selection.Mesh.GetOrCalculateBoundingBox();
            var diagLength = meshExtent.DiagonalVector.Length();
            // The range is half of the ExpansionFactor percentage of the whole mesh diagonal. For
            // example, a diagonal of 10 and a factor of 20 give 10 * 20 / 200 = 1.
            var maxDist = diagLength * ExpansionFactor / 200;

            IwTArray<IwMeshVertex> initialVertices = new IwTArray<IwMeshVertex>();

            // Only a face selection is handled. For anything else the empty dictionary is returned
            // and SecondarySelection is left untouched.
            if (!(selection is MeshFaceSelection mfs))
            {
                return newSelectionVertices;
            }

            SolverCacheBase cache = new SolverCacheBase(null);
            int numMeshVertices = selection.Mesh.VertexPoints.Size;
            // The point cache holds every mesh vertex at the same index as VertexPoints, so
            // triangle primitives can refer to their points by index.
            cache.points = new IwVector3f[numMeshVertices];
            for (int i = 0; i < numMeshVertices; i++)
            {
                cache.points[i] = new IwVector3f(selection.Mesh.VertexPoints[i]);
            }

            HashSet<int> initialFacesIds = new HashSet<int>();
            IwTArray<CacheFacePrimitive> cachedFacePrimitives = new IwTArray<CacheFacePrimitive>();
            IwTArray<IwMeshFace> selectedFaces = mfs.GetMeshFaces();
            IwTArray<IwMeshVertex> faceVertices = new IwTArray<IwMeshVertex>();
            IwExtent3d vertexExtent = new IwExtent3d();

            int numSelectedFaces = selectedFaces.Size;
            for (int s = 0; s < numSelectedFaces; s++)
            {
                IwMeshFace face = selectedFaces[s];
                initialFacesIds.Add(face.UniqueId);

                face.GetVertices(faceVertices);
                int numFaceVertices = faceVertices.Size;

                // Faces with fewer than three vertices are skipped entirely and add neither
                // triangles nor seed vertices.
                if (numFaceVertices > 2)
                {
                    // Fan triangulation from vertex 0 turns n vertices into n - 2 triangles. A
                    // quad gives (0,1,2) and (0,2,3).
                    for (int v = 0; v < numFaceVertices - 2; v++)
                    {
                        int[] vertIndices = new int[3];
                        // Cache indices are derived from UniqueId, so vertex ID k must correspond
                        // to VertexPoints[k - 1].
                        IwMeshVertex vert0 = faceVertices[0];
                        IwMeshVertex vert1 = faceVertices[v + 1];
                        IwMeshVertex vert2 = faceVertices[v + 2];

                        //Zero based indices are what the cache expects.
                        vertIndices[0] = vert0.UniqueId - 1;
                        vertIndices[1] = vert1.UniqueId - 1;
                        vertIndices[2] = vert2.UniqueId - 1;

                        CacheFacePrimitive cachePrimitive =
                            new CacheFacePrimitive(cache, vertIndices, face.UniqueId, null);

                        cachedFacePrimitives.Add(cachePrimitive);
                    }

                    for (int v = 0; v < numFaceVertices; v++)
                    {
                        IwMeshVertex vert = faceVertices[v];

                        vertexExtent.AddPoint3d(vert.Point);

                        // A vertex shared by several selected faces is seeded once with weight 1.
                        if (!newSelectionVertices.ContainsKey(vert))
                        {
                            newSelectionVertices.Add(vert, 1.0);
                            initialVertices.Add(vert);
                        }
                    }
                }
            }

            int numMeshFaces = selection.Mesh.NumberOfFaces;

            cache.attributes = new int[numMeshFaces];
            for (int i = 0; i < numMeshFaces; i++)
                cache.attributes[i] = 10;

            var vertexDiagLength = vertexExtent.DiagonalVector.Length();
            // This tolerance scales with the selection's own extent and pads each triangle's box
            // in the tree. The tree bounds themselves are padded by 10% of the same diagonal.
            var tol = vertexDiagLength * 1e-12;

            vertexExtent.ExpandAbsolute(vertexDiagLength * 0.1);

            cache.tree = new IwTree<IwAObject>(vertexExtent);
            cache.tree.MaxElementsPerNode = 30;
            IwTreeNode<IwAObject> tNode = null;

            IwExtent3d elementExtent = new IwExtent3d();
            //Fill the spatial tree with all of the triangular faces from the selection
            int numPrimitives = cachedFacePrimitives.Size;
            for (int t = 0; t < numPrimitives; t++)
            {
                CacheFacePrimitive cachePrimitive = cachedFacePrimitives[t];
                cachePrimitive.CalculateBoundingBox(ref elementExtent);
                elementExtent.ExpandAbsolute(tol);

                cache.tree.AddToSpatialTree(elementExtent, cachePrimitive, IwNodeGeometryType.NodeGeomGraphicsKey, ref tNode);
            }

            HashSet<int> faceIds = new HashSet<int>();
            IwTArray<int> resultFaceIds = new IwTArray<int>();

            IwTArray<IwMeshVertex> adjVerts = new IwTArray<IwMeshVertex>();
            IwTArray<IwMeshVertex> vertsToProcess = new IwTArray<IwMeshVertex>();
            vertsToProcess.Append(initialVertices);

            bool abortFlag = false;
            while (!abortFlag)
            {
                if (vertsToProcess.Size == 0)
                    break;

                // Taking the last element makes the fill depth-first. The final set does not
                // depend on this order, because acceptance depends only on a vertex's distance to
                // the selected faces and not on the path to it.
                IwMeshVertex currentVertex = vertsToProcess.LastElement;
                vertsToProcess.RemoveLast();

                currentVertex.GetAdjacentVertices(adjVerts);

                int adjVertexCount = adjVerts.Size;
                for (int i = 0; i < adjVertexCount; i++)
                {
                    IwMeshVertex adjVert = adjVerts[i];

                    // Only accepted vertices are recorded, so a neighbour that was out of range is
                    // tested again from every accepted neighbour it has.
                    if (newSelectionVertices.ContainsKey(adjVert))
                    {
                        continue;
                    }

                    IwSolutionArray result = new IwSolutionArray(1);
                    // The solver tolerance is a millionth of the mesh diagonal. The result array
                    // is sized for the single solution that AnySolutionOfAny asks for.
                    var solutionTol = diagLength * 1e-6;
                    IwGraphicsCacheSolver gcSolver = new IwGraphicsCacheSolver(
                                                            IwSolverOperationType.OperationVertVert,
                                                            IwSolutionRequestedType.AnySolutionOfAny,
                                                            solutionTol, 1.7976931348623158e+307, null, result);

                    var adjVertPrimitive = new CacheVertexPrimitive(null, adjVert.Point, 0);

                    // The query tree holds only the neighbour's point. The distance solved is
                    // therefore to the nearest selected triangle, not to the vertex it was reached
                    // from.
                    IwTree<IwAObject> tp1Tree = new IwTree<IwAObject>(adjVert.Point, solutionTol, adjVertPrimitive);
                    IwGCLSPointFace gclsPoint = new IwGCLSPointFace(gcSolver, false);

                    gclsPoint.SetPoint(adjVert.Point);

                    gcSolver.SolveTrees(tp1Tree, cache.tree, gclsPoint);

                    // If no solution comes back, the neighbour is neither weighted nor expanded.
                    if (result.Size == 1)
                    {
                        double distVal = result[0].m_vStart.m_dSolutionValue;

                        // The comparison is strict, so a vertex exactly at maxDist, where the
                        // weight would be 0, is excluded.
                        if (distVal < maxDist)
                        {
                            double weightVal = IwSoftSelect.ComputeDistanceWeight(distVal, maxDist);
                            newSelectionVertices.Add(adjVert, weightVal);
                            vertsToProcess.Add(adjVert);

                            IwTArray<IwMeshFace> adjFaces = new IwTArray<IwMeshFace>();
                            adjVert.GetFaces(adjFaces);

                            int faceCount = adjFaces.Size;
                            for (int f = 0; f < faceCount; f++)
                            {
                                IwMeshFace face = adjFaces[f];

                                // Each face around an accepted vertex is collected once, and
                                // originally selected faces are left out.
                                if (!initialFacesIds.Contains(face.UniqueId) && !faceIds.Contains(face.UniqueId))
                                {
                                    faceIds.Add(face.UniqueId);
                                    resultFaceIds.Add(face.UniqueId);
                                }
                            }
                        }
                    }
                }
            }

            // SecondarySelection is assigned only when new faces were found. Otherwise it keeps
            // its previous value.
            if (faceIds.Count > 0)
            {
                selection.SecondarySelection = resultFaceIds;
            }

            return newSelectionVertices;
        }

        #endregion // Methods
    }
}
