using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.BrepOperations.IwQuadMeshTopoCleanup;
namespace Teltazo.SolidsSharp.BrepOperations
{
    // This class will clean up the Topology of a Brep that is supposed to be composed of Quadrilateral polygons generated previously
    // The reference Surface must be supplied in order to reevaluate the new positions of the irregular nodes 
    // Assumptions: 
    //  1)	This is an extension of some class that builds a quadrilateral tessellation of an Iw_Surface and there is no error checking for whether the arrays are null.
    //      Therefore, you must have completed some tessellation on polymesh before using this class.
    public class IwQuadMeshTopoCleaner
    {
        #region Members

        private IwQuadTessellator quadTessellator;
        private IwPolyBrep polyBrep;
        private IwSurface refSurface;
        private IwTArray<IwPolyVertex> processedVertices;

        private VertexInformationDictionary topoData = new VertexInformationDictionary();

        #endregion

        #region Constructors

        // optQuadTess - optional parameter to allow the user control without just deriving the class
        public IwQuadMeshTopoCleaner(IwPolyBrep mesh, IwSurface referenceSurface, IwQuadTessellator optQuadTess)
        {
            // The tessellator is stored before the surface check and may be null; nothing in this
            // class reads it.
            this.QuadTessellator = optQuadTess;
            // The check throws before the mesh is stored, so a failed construction leaves no
            // half-built cleaner.
            if (referenceSurface == null) throw new ArgumentNullException(Q.j(46820), Q.j(46853).ToString()); // can't have no reference surface

            this.Mesh = mesh;
            this.ReferenceSurface = referenceSurface;
            this.ProcessedVertices = new IwTArray<IwPolyVertex>();
        }

        #endregion

        #region Properties

        public IwQuadTessellator QuadTessellator
        {
            get { return quadTessellator; }
            set { quadTessellator = value; }
        }
        public IwPolyBrep Mesh
        {
            get { return polyBrep; }
            private set { polyBrep = value; }
        }
        public IwSurface ReferenceSurface
        {
            get { return refSurface; }
            private set { refSurface = value; }
        }
        public IwTArray<IwPolyVertex> ProcessedVertices
        {
            get { return processedVertices; }
            private set { processedVertices = value; }
        }

        #endregion

        #region Internal Methods

        // valence of the node as recorded in the topology data
        internal int GetValence(IwPolyVertex vertex)
        {
            return topoData[vertex].Valence;
        }

        // distance of the node from the boundary as recorded in the topology data
        internal int GetDistanceFromBoundary(IwPolyVertex vertex)
        {
            return topoData[vertex].DistanceFromBoundary;
        }

        // boundary nodes are irregular above valence 3, interior nodes whenever their valence is not 4
        internal bool IsIrregular(IwPolyVertex vertex)
        {
            // A boundary node counts as irregular only above valence 3. An interior node counts as
            // irregular whenever its valence is anything other than 4.
            if (GetDistanceFromBoundary(vertex) == 0)
                return GetValence(vertex) > 3;

            return !(GetValence(vertex) == 4);
        }

        #endregion

        #region Public Methods

        // clean up the irregular nodes of the mesh, rebuilding the topology data after every change; returns whether anything was cleaned
        public bool CleanupMesh(bool smoothResult)
        {
            bool cleaned = false;
            IwTArray<IwPolyVertex> newVertices = new IwTArray<IwPolyVertex>();
            // This set is passed as the already-processed set to GetCleanerGraph. Vertices
            // produced by a cleanup are added here and are never chosen as a starting node again.
            HashSet<IwPolyVertex> startVertices = new HashSet<IwPolyVertex>(); // maintain a list of start vertices so we don't start cleaning from the same place twice
            bool completedCleaning; // whether one iteration completes without cleaning anything
            do
            {
                completedCleaning = false;
                // This reset clears the per-pass record, so a node abandoned in an earlier pass
                // may be tried again in this one.
                ProcessedVertices.ReSet();
                topoData.ComputeMeshVerticesInfo(this.Mesh);
                BoundaryLoop currentGraph;
                // Each successful call adds its start vertex to ProcessedVertices. The loop
                // therefore ends once no unprocessed irregular interior vertex is left.
                while (GetCleanerGraph(out currentGraph, startVertices))
                {
                    bool cleanedGraph = false;
                    try
                    {
                        do
                        {
                            if (currentGraph.IsEligibleForCleanup())
                            {
                                int num5Sided = currentGraph.GetTotalNumberOfSides();
                                bool action_needed = false;

                                // An odd count of 5-sided polys needs a radius above 1 before it
                                // is evaluated.
                                if (num5Sided % 2 == 1)
                                {
                                    #region 5-sided
                                    // for an odd number of 5-sided polys, our system of equation will break down during evaluation
                                    // if the radius is above 1 and there is 1 defect with 1 5-sided poly we want to abort the cleanup of this node
                                    // for all other cases keep going raising the radius if needed

                                    if (currentGraph.Radius > 1 && currentGraph.NumDefects == 1 && currentGraph.Num5SidedPolys == 1)
                                    {
                                        cleanedGraph = false;
                                        break;
                                    }

                                    if (currentGraph.Radius > 1)
                                        action_needed = currentGraph.TryRemeshingWithOneFiveSidedPoly();
                                    #endregion
                                }
                                else
                                {
                                    #region 4-sided
                                    action_needed = currentGraph.TryRemeshingWithNDefects();
                                    if (!action_needed)
                                    {
                                        if (currentGraph.Radius > 2)
                                            action_needed = currentGraph.TryRemeshingWithOneFiveSidedPoly();
                                    }
                                    #endregion
                                }

                                if (action_needed)
                                    cleanedGraph = currentGraph.ResultMesh.ImprovesOriginalMesh();
                            }

                        } while (false == cleanedGraph && currentGraph.TryGrowOneLevel() && currentGraph.IsConvex() && 4 != currentGraph.Radius);
                    }
                    catch
                    {
                        // An exception drops only this graph. Its start vertex is already in
                        // ProcessedVertices, so it is not retried in this pass.
                        continue;
                    }

                    if (cleanedGraph)
                    {
                        // The result must be applied to the mesh before the new nodes are
                        // collected, because they come from the updated graph.
                        currentGraph.ApplyChangesToMesh(smoothResult); // actually update the graph on the surface
                        currentGraph.GetOriginalMeshInteriorVertices(newVertices); // get new irregular nodes for future clean ups
                        foreach (IwPolyVertex node in newVertices)
                        {
                            bool worked = startVertices.Add(node);
                        }
                        cleaned = true;
                        topoData.ComputeMeshVerticesInfo(this.Mesh); // topology is different from when we started getting cleanerGraphs, so re-initialize. This is expensive, but necessary for multiple edits on a mesh
                    }

                } // get next graph

            } while (completedCleaning);

            return cleaned;
        }

        // get all starting edges for a row in the mesh
        // starting edge is defined as the edge which goes from a node one layer away from the boundary
        // to a node on the boundary
        internal HashSet<IwPolyEdge> GetStartingRowEdges()
        {
            HashSet<IwPolyEdge> retEdges = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyVertex> polyRowNodes = new IwTArray<IwPolyVertex>();
            Mesh.GetPolyVertices(polyRowNodes);
            foreach (IwPolyVertex node in polyRowNodes)
            {
                // Only nodes exactly one layer in from the boundary can start a row edge.
                if (1 != GetDistanceFromBoundary(node)) continue;

                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                node.GetStartingPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    IwPolyVertex endVertex = polyEdge.EndVertex;
                    // The edge must end on the boundary. The HashSet keeps each edge once even if
                    // several nodes reach it.
                    if (0 != GetDistanceFromBoundary(endVertex)) continue;

                    bool worked = retEdges.Add(polyEdge);
                }
            }

            return retEdges;
        }

        // find a face that is not a quad and has not been processed, and build a graph from it
        private bool GetCleanerGraph(out BoundaryLoop cleanerGraph, HashSet<IwPolyFace> processedFaces)
        {
            cleanerGraph = null;

            IwTArray<IwPolyFace> allPolyFaces = new IwTArray<IwPolyFace>();
            Mesh.GetPolyFaces(allPolyFaces);

            IwTArray<IwPolyFace> candidateFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace polyFace in allPolyFaces)
            {
                if (processedFaces.Contains(polyFace)) continue; // we do not consider faces that have already been considered

                // A face is marked before any test, so even quads and odd faces that fail are each
                // visited only once across calls.
                bool worked = processedFaces.Add(polyFace);

                int polyEdges = polyFace.GetNumberOfPolyEdges();
                if (4 == polyEdges) continue; // graphs defined on already valid quads are not considered

                candidateFaces.ReSet();
                candidateFaces.Add(polyFace);

                // An even-sided face is returned whatever FaceCorrect reports.
                if (polyEdges % 2 == 0)
                {
                    cleanerGraph = new BoundaryLoop(this, candidateFaces);
                    bool faceCorrect = cleanerGraph.TryBuildLoopFromFacesInsideLoop(false);

                    return true;
                }

                // odd-sided: we want to go to the adjacent odd-sided faces until we find something that yields a valid correct face
                polyFace.GetAdjacentPolyFaces(false, 0.0, adjacentFaces, null);
                foreach (IwPolyFace adjacentFace in adjacentFaces)
                {
                    if (adjacentFace.GetNumberOfPolyEdges() % 2 == 0) continue;

                    // candidateFaces keeps growing. Each odd neighbour is added to the earlier
                    // ones, so every new graph covers all faces collected so far.
                    candidateFaces.Add(adjacentFace);
                    cleanerGraph = new BoundaryLoop(this, candidateFaces);
                    if(cleanerGraph.TryBuildLoopFromFacesInsideLoop(false)) return true;
                }

                // this fact means that we aren't going to be able to clean polyFace, move to next one
            }

            return false;
        }

        // this is the most important function in class
        private bool GetCleanerGraph(out BoundaryLoop cleanerGraph, HashSet<IwPolyVertex> previouslyProcessed)
        {
            cleanerGraph = null;
            bool success = false;

            IwTArray<IwPolyVertex> allPolyVertices = new IwTArray<IwPolyVertex>();
            Mesh.GetPolyVertices(allPolyVertices);

            // Vertices are taken from highest valence down. Equal valences keep mesh order,
            // because OrderByDescending is stable.
            foreach (var polyVertex in allPolyVertices
                .OrderByDescending(x => GetValence(x)) // look at them in descending order of valence
                .Select(x => new { v = x, alreadyProcessed = ProcessedVertices.Contains(x) })
                .Select(x => new { hv = x, isIrregular = IsIrregular(x.v) }) // want to know which vertices are irregular
                .Select(x => new { hv = x, onBoundary = GetDistanceFromBoundary(x.hv.v) == 0 })
                .Where(x => !x.hv.hv.alreadyProcessed && x.hv.isIrregular && !x.onBoundary) // don't consider the node if we have already tried to evaluate before, or if it is regular, or on boundary
                .Select(x => x.hv.hv.v)
            )
            {
                if (previouslyProcessed.Contains(polyVertex)) continue;

                BoundaryLoop tmp = new BoundaryLoop(this, polyVertex);
                if (tmp.TryBuildInitialLoop())
                {
                    cleanerGraph = tmp;
                    success = true;
                    ProcessedVertices.Add(polyVertex);
                    // The first vertex whose graph passes cjl wins. Later candidates wait for the
                    // next call.
                    break; // only want to get the first the one that meets both conditions
                }
            }
            
            return success;
        }

        #endregion

        #region Internal Methods

        // ideal radius for a node, computed from the parallel distances around it
        internal int CurveQueryForRadiusOdd4Node(int[] parallelDists, int restYetValence)
        {
            int result = -1;

            // A valence-4 node is split into two 3-way problems along its opposite sides.
            if (4 == restYetValence)
            {
                int n0 = parallelDists[0];
                int n1 = parallelDists[1];
                int n2 = parallelDists[2];
                int n3 = parallelDists[3];

                // Example: with dists {2,3,5,1}, distFrom0 is {2,5,2} and distFrom1 is {3,1,3}.
                // The result is 1 plus the larger of the two recursive answers.
                int[] distFrom0 = { n0, n2, Math.Abs(n3 - n1) };
                int[] distFrom1 = { n1, n3, Math.Abs(n2 - n0) }; // for the sole purpose of getting the ideal radius, take the diagonal as a strict number of elements

                int dim1 = this.CurveQueryForRadiusOdd4Node(distFrom0, 3);
                int dim2 = this.CurveQueryForRadiusOdd4Node(distFrom1, 3);

                result = 1 + Math.Max(dim1, dim2);
            }
            else
            {
                // separate method for odd node
                // get all the subset of lengths from the adjacent parallel dists, return the min length from all these subsets
                int[] sums0, sums1;
                bool worked = this.OddNodeNDecomp(parallelDists, out sums0, out sums1);
                // This is a large starting value for the minimum. If the decomposition returned
                // early, both arrays are all zeros, so the minimum becomes 0.
                int min_dist = 99999999;
                for (int i = 0; i < sums0.Length; i++)
                {
                    min_dist = Math.Min(min_dist, sums0[i]);
                    min_dist = Math.Min(min_dist, sums1[i]); // we could have both sides be 0, and we want to get that
                }

                // The result is clamped so it is never negative.
                result = Math.Max(0, Math.Abs(min_dist));
            }

            return result;
        }

        // split the parallel distances of an odd node into two sets of lengths by solving a linear system; returns whether all are non-negative integers
        internal bool OddNodeNDecomp(int[] parallelDists, out int[] nZero, out int[] nOne)
        {
            bool allIntegers = true;

            // Both output arrays always have length n, even on early return.
            int n = parallelDists.Length; // some number n (n will always be greater than 0)
            nZero = new int[n];
            nOne = new int[n];

            // Only n of 1, 2, 3 or 5 are solved. Any other n returns false with zero-filled
            // arrays.
            if (n % 4 == 0 || n > 5) // won't be used for other cases, return empty arrays
                return false;

            // use a matrix to solve this problem
            IwMatrix10 eqnArgs = new IwMatrix10(2 * n, 2 * n);
            // The system has 2n unknowns: x (the first n) and y (the last n). Rows i<n state x_i -
            // y_((i+2)%n) = 0. Rows i>=n state x_(i-n) + y_(i-n) = parallelDists[i-n], because the
            // diagonal test i%n == j%n marks both halves.
            for (int i = 0; i < eqnArgs.NumberRows; ++i)
            {
                for (int j = 0; j < eqnArgs.NumberColumns; ++j)
                {
                    // top right part of matrix does column sums
                    if (i < n && j >= n)
                    {
                        int newI = (i + 2) % n;
                        int newJ = j - n;
                        if (newI == newJ)
                        {
                            eqnArgs[i, j] = -1;
                        }
                        else eqnArgs[i, j] = 0;
                    }
                    else if (i % n == j % n)
                    {
                        eqnArgs[i, j] = 1;
                    }
                    else eqnArgs[i, j] = 0;
                }
            }

            IwTArray<double> constants = new IwTArray<double>(2 * n), unknowns = new IwTArray<double>(2 * n);
            // The constants match the rows: zeros for the shift equations, then the given
            // distances for the sum equations.
            for (int i = 0; i < 2 * n; ++i) // n is number of args, top half to be 0, bottom half to be n arg i
            {
                if (i < n)
                {
                    constants.Add(0);
                }
                else
                {
                    int arg = parallelDists[i - n];
                    constants.Add(arg);
                }
            }

            // important statement
            int rank = eqnArgs.SolveLinearSystem(constants, unknowns);

            for (int i = 0; i < unknowns.Size; ++i)
            {
                // Any negative or fractional unknown makes the result false. The values are still
                // truncated and stored in the outputs.
                if (unknowns[i] < 0 || (int)unknowns[i] != unknowns[i])
                {
                    allIntegers = false;
                }
                if (i < n)
                {
                    nZero[i] = (int)unknowns[i];
                    nOne[i] = (int)unknowns[i + n];
                }
            }

            return allIntegers;
        }
        #endregion

    }
}
