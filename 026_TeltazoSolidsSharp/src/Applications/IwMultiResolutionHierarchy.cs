/*
 * Builds a coarse-to-fine hierarchy of meshes for a surface field solver and extracts a collapsed
 * graph from the finest-level result. The constructor seeds level 0 with the input mesh, its
 * adjacency, its dual vertex areas and per-vertex quad sizes. Build then calls DownSampleGraph
 * repeatedly, which greedily pairs neighbouring vertices into a coarser mesh and records
 * parent/child index maps between consecutive levels. ResetSolution gives every level random
 * orientation (Q) and position (O) fields and empty constraint arrays, which ClearConstraints
 * sizes before the Add* methods write constraints into level 0. PropagateConstraints and
 * PropagateSolution then push level-0 data to coarser levels through m_toUpper, and ExtractGraph
 * turns the level-0 fields into a vertex graph with points, normals and crease markers.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.ApplicationsNew2;
using Teltazo.SolidsSharp.Core;

using System.Threading.Tasks;
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications
{
    class IwMultiResolutionHierarchy
    {
        /// <summary>
        /// Number of coarse levels: level 0 is the input mesh, so a hierarchy built with two
        /// downsampling passes holds three meshes and reports 2.
        /// </summary>
        internal int Levels
        {
            get
            {
                return m_meshes.Size - 1;
            }
        }

        /// <summary>
        /// Iteration counters and frozen flags are only reset here: Build sets both counters to -1,
        /// and Build and ResetSolution clear both flags.
        /// </summary>
        internal int m_iterationsQ = 0;
        internal int m_iterationsO = 0;
        internal bool m_frozenO = false;
        internal bool m_frozenQ = false;
        /// <summary>
        /// Sum of vertex counts over all levels, accumulated by Build starting from the level-0
        /// count.
        /// </summary>
        internal int m_totalSize = 0;
        /// <summary>
        /// Base target spacing from the constructor; ExtractGraph starts from it and
        /// AddCurvatureDirectionVectors compares curvature against a tenth of it.
        /// </summary>
        internal double m_quadSize = 0;
        /// <summary>
        /// Upper bound on downsampling passes in Build; the loop can stop earlier when no pair is
        /// found or a level shrinks to one vertex.
        /// </summary>
        internal static int MaxDepth = 25;

        /// <summary>
        /// Candidate vertex pair (i, j) with a score in order; DownSampleGraph sorts these to pick
        /// which neighbours merge.
        /// </summary>
        internal class EntryVV : IComparable<EntryVV>
        {
            internal int i, j;
            internal double order;
            internal EntryVV(int iin, int jin, double orderin)
            {
                i = iin;
                j = jin;
                order = orderin;
            }

            public int CompareTo(EntryVV that)
            {
                // Ties on order fall back to i and then j, so the ordering is total and sorted
                // results are the same whatever order the parallel partitions finished in.
                int c = order.CompareTo(that.order);
                if (0 == c)
                {
                    if (i > that.i)
                    {
                        return 1;
                    }
                    else if (i < that.i)
                    {
                        return -1;
                    }
                    if (j > that.j)
                    {
                        return 1;
                    }
                    else if (j < that.j)
                    {
                        return -1;
                    }
                    return 0;
                }
                return c;
            }

            public override string ToString()
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendFormat("EntryVV - {0}, {1} order = {2}", i, j, order);
                return sb.ToString();
            }
        }
        /// <summary>
        /// Per-level arrays below are indexed first by level (0 = finest) and then by vertex of
        /// that level; Build appends one entry per level to each, keeping them aligned.
        /// </summary>
        internal IwTArray<IwMeshAdjacencyMatrix> m_adjs = new IwTArray<IwMeshAdjacencyMatrix>();
        internal IwTArray<IwMesh> m_meshes = new IwTArray<IwMesh>();
        /// <summary>
        /// For each vertex of level t+1, the one or two level-t vertices it came from; y is -1 when
        /// a vertex was carried over unpaired.
        /// </summary>
        internal IwTArray<IwTArray<IwIntVector2d>> m_toUpper = new IwTArray<IwTArray<IwIntVector2d>>();
        /// <summary>
        /// For each vertex of level t, the index of the level-t+1 vertex it maps to.
        /// </summary>
        internal IwTArray<IwTArray<int>> m_toLower = new IwTArray<IwTArray<int>>();
        /// <summary>
        /// Dual vertex area per vertex; a merged vertex takes the sum of its two parents' areas.
        /// </summary>
        internal IwTArray<IwTArray<double>> m_AsDualVertexAreas = new IwTArray<IwTArray<double>>();

        /// <summary>
        /// Target quad size per vertex, set from smoothing groups at level 0 and carried through
        /// merges.
        /// </summary>
        internal IwTArray<IwTArray<double>> m_quadSizes = new IwTArray<IwTArray<double>>();
        /// <summary>
        /// Position field O and orientation field Q per level, filled with random values by
        /// ResetSolution.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> m_O = new IwTArray<IwTArray<IwVector3d>>();
        internal IwTArray<IwTArray<IwVector3d>> m_Q = new IwTArray<IwTArray<IwVector3d>>();

        /// <summary>
        /// Constraint targets for positions (CO) and orientations (CQ) with their weights; a weight
        /// of zero marks the vertex as unconstrained.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> m_CO = new IwTArray<IwTArray<IwVector3d>>();
        internal IwTArray<IwTArray<IwVector3d>> m_CQ = new IwTArray<IwTArray<IwVector3d>>();
        internal IwTArray<IwTArray<double>> m_CQW = new IwTArray<IwTArray<double>>();
        internal IwTArray<IwTArray<double>> m_COW = new IwTArray<IwTArray<double>>();

        /// <summary>
        /// Parallel arrays read by AddCollapsedPointsAndVectors, where entry i of the vector list
        /// belongs to vertex i of the index list.
        /// </summary>
        internal IwTArray<int> m_collapsedVertices = new IwTArray<int>();
        internal IwTArray<IwVector3d> m_collapsedVertexVectors = new IwTArray<IwVector3d>();

        /// <summary>
        /// Seeds level 0 only; coarser levels come from Build.
        /// </summary>
        internal IwMultiResolutionHierarchy(IwMesh origMesh,
             IwMeshAdjacencyMatrix origAdj,
             IwTArray<double> origDualVertexAreas,
             double quadSize)
        {

            m_meshes.Add(origMesh);
            m_adjs.Add(origAdj);
            m_AsDualVertexAreas.Add(origDualVertexAreas);
            m_quadSize = quadSize;

            // Every vertex starts at the global quad size and may be overridden per face below.
            IwTArray<double> origQuadSizes = new IwTArray<double>();
            origQuadSizes.SetSize(origMesh.NumberOfVertices);
            for (int i = 0; i < origQuadSizes.Size; i++)
            {
                origQuadSizes[i] = quadSize;
            }
            IwTArray<int> fvInds = new IwTArray<int>();
            IwTArray<int> fsmoothingGroups = origMesh.FaceSmoothingGroups;
            // Smoothing groups are applied only when there is exactly one per face; otherwise all
            // vertices keep the global size.
            if (fsmoothingGroups.Size == origMesh.NumberOfFaces)
            {
                for (int findex = 0; findex < origMesh.NumberOfFaces; findex++)
                {
                    double qs = quadSize;
                    int fsg = fsmoothingGroups[findex];
                    // Positive group g divides by 2^g and negative g multiplies by 2^-g, e.g.
                    // quadSize 8 gives 2 for g = 2 and 16 for g = -1; group 0 leaves the default.
                    if (fsg > 0)
                    {
                        qs /= Math.Pow(2, fsg);
                    }
                    else if (fsg < 0)
                    {
                        qs *= Math.Pow(2, -fsg);
                    }
                    else
                    {
                        continue;
                    }
                    // A vertex shared by faces of different groups ends with the value from the
                    // highest-indexed such face, since later faces overwrite earlier ones.
                    origMesh.GetVertexIndicesOfFaceIndex(findex, fvInds);
                    foreach (int vi in fvInds)
                    {
                        origQuadSizes[vi] = qs;
                    }
                }
            }

            m_quadSizes.Add(origQuadSizes);
        }

        /// <summary>
        /// Produces two tangent vectors for normal n; t is built perpendicular to n from whichever
        /// pair of components avoids the smaller of |x| and |y|, and s is formed from t and n with
        /// the vector * operator.
        /// </summary>
        internal void CoordinateSystem(IwVector3d n, out IwVector3d s, out IwVector3d t)
        {
            if (Math.Abs(n.x) > Math.Abs(n.y))
            {
                // Uses x and z when |x| > |y| so the normalising length is not built from two
                // small components; e.g. n = (0,0,1) takes the else branch and gives t = (0,1,0).
                double invLen = 1.0 / Math.Sqrt(n.x * n.x + n.z * n.z);
                t = new IwVector3d(n.z * invLen, 0.0, -n.x * invLen);
            }
            else
            {
                double invLen = 1.0 / Math.Sqrt(n.y * n.y + n.z * n.z);
                t = new IwVector3d(0.0, n.z * invLen, -n.y * invLen);
            }
            s = t * n;
        }

        /// <summary>
        /// Collapses level-0 vertices whose extracted lattice positions coincide into single nodes
        /// and returns the graph between surviving nodes, their averaged positions and normals, and
        /// the node indices that carry position constraints.
        /// </summary>
        internal void ExtractGraph(out IwTArray<IwTArray<int>> adjacencyGraph,
            out IwTArray<IwVector3d> points,
            out IwTArray<IwVector3d> normals,
            out IwTArray<int> creaseOut)
        {
            creaseOut = new IwTArray<int>();
            // Works only on level 0, so the fields there must have been solved and the constraint
            // weights sized.
            IwTArray<IwVector3d> Q = m_Q[0];
            IwTArray<IwVector3d> O = m_O[0];
            IwTArray<IwVector3d> N = m_meshes[0].NormalVectors;
            IwTArray<IwVector3d> V = m_meshes[0].VertexPoints;
            IwTArray<double> QS = m_quadSizes[0];

            IwTArray<double> COW = m_COW[0];
            IwMeshAdjacencyMatrix adj = m_adjs[0];

            double scale = m_quadSize;
            double invScale = 1.0 / scale;
            if (adj.HasBadAdjacency())
            {
                IwAssert.Fails();
            }
            int numV = m_meshes[0].NumberOfVertices;
            // New neighbour list per vertex, holding only edges kept by the lattice test below.
            IwTArray<IwTArray<int>> adj_new = new IwTArray<IwTArray<int>>();
            for (int i = 0; i < numV; i++)
            {
                adj_new.Add(new IwTArray<int>());
            }
            IwTArray<WeightedEdge> collapse_edge_vec = new IwTArray<WeightedEdge>();
            collapse_edge_vec.SetDataSize(numV * 3);

            IwTArray<int> op = new IwTArray<int>();
            op.SetSize(numV);

            int numEdges = 0;
            int numProcs = System.Environment.ProcessorCount;

            // Ranges run in parallel; each worker reads shared level-0 arrays and writes to the
            // shared lists only under a lock.
            Parallel.ForEach(Partitioner.Create(0, numV, Math.Max(1, numV / numProcs)), range =>
            {
                {
                    IwTArray<LinkVV> linksVV = new IwTArray<LinkVV>();

                    {
                        for (int vrts1 = range.Item1; vrts1 < (range.Item2); vrts1++)
                        {
                            adj.GetVertexLinksVV(vrts1, linksVV);
                            scale = QS[vrts1];
                            invScale = 1.0 / scale;
                            IwVector3d n1 = N[vrts1];
                            IwVector3d q1 = Q[vrts1];
                            IwVector3d o1 = V[vrts1];
                            IwVector3d O_1 = O[vrts1];
                            double qs1 = QS[vrts1];
                            double iqs1 = 1.0 / qs1;

                            foreach (LinkVV lvv in linksVV)
                            {

                                // Counts every visited link, including those skipped next, and is
                                // only used in the printed total.
                                int neigborIndex = numEdges++;
                                int vrts2 = lvv.vertId;
                                // Each undirected edge is handled once, from its lower-indexed
                                // endpoint.
                                if (vrts2 < vrts1)
                                {
                                    continue;
                                }
                                IwVector3d n2 = N[vrts2];
                                IwVector3d q2 = Q[vrts2];
                                IwVector3d o2 = V[vrts2];
                                IwVector3d O_2 = O[vrts2];
                                double qs2 = QS[vrts2];
                                double iqs2 = 1.0 / qs2;
                                scale = (qs1 + qs2) / 2;
                                invScale = (iqs1 + iqs2) / 2;

                                IwVector3d q2NewRef, q1NewRef;

                                // Orientation pair is brought into agreement before positions are
                                // compared, and the adjusted vectors feed the position test.
                                IwWrapOptimizer.compat_orientation_extrinsic_4(q1, n1, q2, n2, out q2NewRef, out q1NewRef);

                                double posScore;
                                IwIntVector2d q2UVCoord, q1UVCoord;
                                
                                // Returns integer lattice coordinates for each endpoint and a
                                // score posScore for the pair.
                                IwWrapOptimizer.compat_position_extrinsic_index_4(o1, n1, q2NewRef, O_1, qs1,
                                    o2, n2, q1NewRef, O_2, qs2, out posScore, out q2UVCoord, out q1UVCoord);
                                
                                // Offset between the two endpoints' lattice coordinates decides
                                // the edge's fate.
                                IwIntVector2d delta = new IwIntVector2d(q2UVCoord.x - q1UVCoord.x, q2UVCoord.y - q1UVCoord.y);
                               
                                IwIntVector2d absDelta = new IwIntVector2d(Math.Abs(delta.x), Math.Abs(delta.y));
                                // Offsets with both components within 1 are kept unless diagonal:
                                // (0,0) becomes a collapse candidate, (1,0) or (0,-1) stays an
                                // edge, (1,-1) or (2,0) is dropped.
                                if (Math.Max(absDelta.x, absDelta.y) <= 1)
                                    if (absDelta.x != 1 || absDelta.y != 1)
                                    {
                                        if (absDelta.x + absDelta.y == 0)
                                        {
                                            // A coincident pair is both queued for collapse and
                                            // kept as an edge, so the later rewrite can reroute
                                            // its neighbours to the set head.
                                            lock (collapse_edge_vec)
                                            {
                                                //#collapse edges that are at a distance of --uv =(0,0)
                                                //#the posScore
                                                collapse_edge_vec.Add(new WeightedEdge(vrts1, vrts2, posScore));
                                            }
                                            lock (adj_new)
                                            {
                                                adj_new[vrts1].Add(vrts2);
                                                adj_new[vrts2].Add(vrts1);
                                            }
                                            // Skips the ordinary edge insert below so a collapse
                                            // candidate is not added twice.
                                            continue;
                                        }
                                        lock (adj_new)
                                        {
                                            adj_new[vrts1].Add(vrts2);
                                            adj_new[vrts2].Add(vrts1);
                                        }
                                    }

                            }
                        }
                    }
                }
            });

            // Both inserts above add a link at each end, so the lists must be symmetric.
            if (HasBadAdjacency(adj_new))
            {
                IwAssert.Fails();
            }

            //#the disjoint sets for the first collapse
            IwDisjointSets o_f = new IwDisjointSets(numV, O, null);

            // Disjoint sets start with each vertex alone and use O for average points; candidates
            // are visited in the order WeightedEdge's comparison gives after sorting.
            if (collapse_edge_vec.Size > 0)
            {
                collapse_edge_vec.SetSizeExact(collapse_edge_vec.Size);
                Array.Sort(collapse_edge_vec.DataArray);
                int numCollapse = collapse_edge_vec.Size;
                Console.WriteLine("Num Collapsed = {0}  Total Edges={1}", numCollapse, numEdges);
                for (int vrtsOlap = 0; vrtsOlap < numCollapse; vrtsOlap++)
                {
                    WeightedEdge we = collapse_edge_vec[vrtsOlap];
                    if (we.V1 != we.V2)
                    {
                        if (we.V1 > we.V2)
                        {
                            // Orders the pair by index before the set lookups.
                            IwMath.Swap(ref we.V1, ref we.V2);
                        }
                        int a = o_f.Find(we.V1);
                        int b = o_f.Find(we.V2);

                        //#this is not guaranteed to be the actual distance
                        IwVector3d aVec = o_f.GetAveragePoint(a);
                        // Current average positions of the two sets being joined, not of the two
                        // vertices.
                        IwVector3d bVec = o_f.GetAveragePoint(b);
                        double ds = aVec.DistanceBetween(bVec);
                        double r = .5;
                        // Sets merge only if their averages lie within half the larger quad size
                        // of the two endpoints; with sizes 1.0 and 0.5 the cutoff is 0.5, so sets
                        // 0.6 apart stay separate.
                        double cutoff = Math.Max(QS[we.V1], QS[we.V2]) * r;
                        if (ds > cutoff)
                        {
                            continue;
                        }
                        o_f.Union(we.V1, we.V2);
                        //#directions dont matter
                    }

                }
            }

            //#update the unions on collapse
            //#get new adjacency
            HashSet<int> newDeltaSets = o_f.FindAllSets();
            // Set count from newDeltaSets is only printed.
            if (HasBadAdjacency(adj_new))
            {
                IwAssert.Fails();
            }
            //#all paths connect with unique heads
            //#first get the heads of each edge
            Console.WriteLine("Num Terminal Vertices = {0}", newDeltaSets.Count);
            IwTArray<int> nE = new IwTArray<int>();
            // Rewrites each vertex's list in terms of set heads, dropping links inside the same
            // set and duplicate heads.
            for (int unv = 0; unv < numV; unv++)
            {
                int head = o_f.FindPath(unv);
                IwTArray<int> nei = adj_new[unv];
                nE.ReSet();
                for (int i = 0; i < nei.Size; i++)
                {
                    int headNei = o_f.FindPath(nei[i]);
                    if (head != headNei)
                    {
                        nE.AddUnique(o_f.FindPath(nei[i]));
                    }
                }
                nei.ReSet();
                nei.Append(nE);
            }
            // Moves the lists of non-head members onto their head and clears the member entries,
            // so afterwards only heads hold lists.
            for (int fp = 0; fp < numV; fp++)
            {
                int head = o_f.FindPath(fp);
                if (fp != head)
                {
                    IwTArray<int> headList = adj_new[head];
                    IwTArray<int> fpList = adj_new[fp];
                    for (int adjs = 0; adjs < fpList.Size; adjs++)
                    {
                        int neighbor = fpList[adjs];
                        if (neighbor != head)
                        {
                            headList.AddUnique(neighbor);
                        }
                    }
                    adj_new[fp].Dispose();
                    adj_new[fp] = null;
                }
            }
            // notTerminals counts members per head and sizearrio counts heads; their ratio is the
            // average set size, e.g. 100 vertices in 20 sets gives 5.
            IwTArray<int> notTerminals = new IwTArray<int>();
            notTerminals.SetSize(numV);
            int notNulls = 0;
            int sizearrio = 0;
            for (int vrts = 0; vrts < numV; vrts++)
            {
                int find = o_f.FindPath(vrts);
                if (find == vrts)
                {
                    sizearrio++;
                }
                notTerminals[find] = notTerminals[find] + 1;
                notNulls++;
            }
            double sizeAvg = 1.0 * notNulls / sizearrio;
            // Prunes heads with fewer than two neighbours or with sets smaller than a fiftieth of
            // the average, e.g. average 100 gives threshold 2 so single-vertex sets go.
            for (int v = 0; v < numV; v++)
            {
                if (adj_new[v] != null)
                {
                    int tk = o_f.FindNumInSet(v);
                    if (adj_new[v].Size < 2 || tk < (sizeAvg / 50))
                    {
                        // Removing v from each neighbour's list keeps the graph symmetric after
                        // the prune.
                        foreach (int vz in adj_new[v])
                        {
                            IwTArray<int> adjsv = adj_new[vz];
                            if (adjsv != null)
                            {
                                adjsv.RemoveElement(v);
                            }
                        }
                        adj_new[v].Dispose();
                        adj_new[v] = null;
                    }
                }
            }
            if (HasBadAdjacency(adj_new))
            {
                IwAssert.Fails();
            }
            // Marks only the lowest-indexed member of each set with its head; all other vertices
            // stay -1.
            IwTArray<int> headsCorrenspond = new IwTArray<int>();
            headsCorrenspond.SetSize(numV);
            for (int v = 0; v < numV; v++)
            {
                headsCorrenspond[v] = -1;
            }
            Dictionary<int, int> uniqueHeadMap = new Dictionary<int, int>();
            for (int v = 0; v < numV; v++)
            {
                int f = o_f.FindPath(v);
                int hdi = f;
                if (!uniqueHeadMap.ContainsKey(hdi))
                {
                    uniqueHeadMap.Add(hdi, v);
                    headsCorrenspond[v] = f;//#this is the related head for each one
                }
            }

            // Lists the heads of surviving sets in order of each set's lowest-indexed member; this
            // order fixes the compact output numbering.
            IwTArray<int> headMapToArray = new IwTArray<int>();
            for (int vpr = 0; vpr < numV; vpr++)
            {
                int hd = o_f.FindPath(vpr);
                if (adj_new[hd] != null)
                    if (headsCorrenspond[vpr] >= 0)
                    {
                        headMapToArray.Add(headsCorrenspond[vpr]);
                    }
            }
            // Head index to compact index 0..numUnique-1.
            Dictionary<int, int> forwardMapOfUniquePoints = new Dictionary<int, int>();
            int numUnique = headMapToArray.Size;
            for (int i = 0; i < headMapToArray.Size; i++)
            {
                forwardMapOfUniquePoints.Add(headMapToArray[i], i);
            }
            Dictionary<int, int> backRef = new Dictionary<int, int>();
            IwTArray<IwTArray<int>> adj_newSorted = new IwTArray<IwTArray<int>>();
            adj_newSorted.SetSize(numUnique);
            // backRef maps a surviving head to its compact index and any member of a pruned set to
            // -1; members of surviving sets other than the head get no entry.
            for (int v = 0; v < adj_new.Size; v++)
            {
                int pathFind = o_f.FindPath(v);
                if (adj_new[pathFind] == null)
                {
                    backRef.Add(v, -1);
                }
                else if (adj_new[v] != null)
                {
                    backRef.Add(v, forwardMapOfUniquePoints[pathFind]);
                    // Each surviving head's list moves to its compact slot.
                    adj_newSorted[forwardMapOfUniquePoints[pathFind]] = adj_new[v];
                    adj_new[v] = null;
                }
            }


            // Neighbours are always surviving heads after the prune, so every lookup finds a
            // compact index.
            for (int a = 0; a < adj_newSorted.Size; a++)
            {
                IwTArray<int> ints = adj_newSorted[a];
                for (int b = 0; b < ints.Size; b++)
                {
                    ints[b] = backRef[ints[b]];
                }
            }


            if (HasBadAdjacency(adj_newSorted))
            {
                IwAssert.Fails();
            }


            // Per compact node, weighted sums of O and normals plus total weight.
            IwTArray<IwVector3d> transForm = new IwTArray<IwVector3d>();
            transForm.SetSize(numUnique);
            IwTArray<IwVector3d> newTansforms = new IwTArray<IwVector3d>();
            newTansforms.SetSize(numUnique);
            IwTArray<double> tFormsOrient = new IwTArray<double>();
            tFormsOrient.SetSize(numUnique);
            for (int i = 0; i < numV; i++)
            {
                scale = QS[i];
                invScale = 1 / scale;
                int f = o_f.Find(i);
                if (!backRef.ContainsKey(f))
                {
                    continue;
                }
                int bjr = backRef[f];
                if (bjr >= 0)
                {
                    IwVector3d dist = O[i] - V[i];
                    // Weight is exp(-9·|O−V|²/QS²) floored at 1e-6, so an offset of a third of the
                    // quad size gives exp(-1) ≈ 0.37.
                    double weight = Math.Exp(-dist.Dot(dist) * invScale * invScale * 9);
                    if (weight < 1e-6)
                        weight = 1e-6;
                    transForm[bjr] += O[i] * weight;
                    newTansforms[bjr] += N[i] * weight;
                    tFormsOrient[bjr] += weight;
                    // Every constrained member adds its node index, so a node can appear in
                    // creaseOut more than once.
                    if (COW.Size > 0)
                    {
                        if (COW[i] != 0)
                        {
                            creaseOut.Add(bjr);
                        }
                    }
                }
            }

            for (int k = 0; k < numUnique; k++)
            {
                double totalWeight = tFormsOrient[k];
                // Normalises positions by total weight; the floor above keeps each total positive
                // for any node with members.
                transForm[k] /= totalWeight;
                IwVector3d t1 = transForm[k];
                if (t1.Length() < 1e-12)
                {
                    IwAssert.Message("");
                }
                IwVector3d t2 = newTansforms[k];

                // Normal sums that cancel out fall back to the Z axis.
                if (t2.Length() > 1e-12)
                {
                    t2.Unitize();
                    newTansforms[k] = t2;
                }
                else
                {
                    newTansforms[k] = IwVector3d.UnitZ;
                }
            }

            // Recomputes every surviving node's position with the same weights but ten times
            // larger for vertices with string edges, replacing the averages from the loop above.
            HashSet<int> setsi = o_f.FindAllSets();
            IwTArray<int> findSet = new IwTArray<int>();
            foreach (int dp in setsi)
            {
                o_f.FindAllInSet(dp, findSet);
                if (backRef.ContainsKey(dp))
                {
                    int indexVerts = backRef[dp];
                    if (indexVerts >= 0)
                    {
                        double os1 = 0.0;
                        IwVector3d v0 = IwVector3d.Zero;
                        foreach (int v in findSet)
                        {
                            invScale = 1 / QS[v];
                            IwVector3d qp = O[v] - V[v];
                            double exp = Math.Exp(-qp.Dot(qp) * invScale * invScale * 9);
                            if (exp < 1e-6)
                            {
                                exp = 1e-6;
                            }
                            if (m_meshes[0].VertexGetStringEdges(v) != null)
                            {
                                // E.g. two members of weight 0.5 where one lies on a string edge
                                // give 5 against 0.5, pulling the point about 91% toward that
                                // member.
                                exp *= 10;
                            }
                            v0 += O[v] * exp;
                            os1 += exp;
                        }
                        IwVector3d newVec = v0 / os1;
                        transForm[indexVerts] = newVec;
                    }
                }
            }


            adjacencyGraph = adj_newSorted;
            points = transForm;
            normals = newTansforms;
        }

        /// <summary>
        /// Returns true at the first link i→vert whose reverse link is missing; null lists count as
        /// having no links.
        /// </summary>
        internal static bool HasBadAdjacency(IwTArray<IwTArray<int>> adj)
        {
            for (int i = 0; i < adj.Size; i++)
            {
                IwTArray<int> adjacencyList = adj[i];
                if (adjacencyList != null)
                    for (int j = 0; j < adjacencyList.Size; j++)
                    {
                        int vert = adjacencyList[j];
                        if (!adj[vert].DoesContainElement(i))
                        {
                            IwAssert.Fails();
                            return true;
                        }
                    }
            }
            return false;
        }

        /// <summary>
        /// Each edge is drawn from both ends; normals, when given, are drawn three units long.
        /// </summary>
        internal static void DrawAdjacency(IwTArray<IwTArray<int>> adj,
            IwTArray<IwVector3d> O, IwTArray<IwVector3d> N = null)
        {
            Gfx.Black();
            for (int i = 0; i < adj.Size; i++)
            {
                if (N != null)
                {
                    Gfx.DrawLine(O[i], (O[i] + N[i] * 3));
                }
                IwTArray<int> adjacencyList = adj[i];
                if (adjacencyList != null && adjacencyList.Size > 0)
                {
                    IwVector3d firstPoint = O[i];
                    for (int j = 0; j < adjacencyList.Size; j++)
                    {
                        int vert = adjacencyList[j];

                        IwVector3d secondPoint = O[vert];

                        Gfx.DrawLine(firstPoint, secondPoint);
                    }
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// A vertex is terminal when its collapse entry is -1, meaning it maps to itself.
        /// </summary>
        internal bool IsTerminalVertex(int origVertex, IwTArray<int> collapsedTo)
        {
            return (collapsedTo[origVertex] == -1);
        }

        internal int FindTerminalVertex(int origVertex, IwTArray<int> collapsedTo)
        {
            return (collapsedTo[origVertex] == -1) ? origVertex : collapsedTo[origVertex];
        }

        /// <summary>
        /// Draws each level-0 position point with a segment along its orientation vector.
        /// </summary>
        internal void Draw()
        {
            IwTArray<IwVector3d> O = m_O[0];
            IwTArray<IwVector3d> Q = m_Q[0];

            for (int vi = 0; vi < O.Size; vi++)
            {

                IwVector3d o = O[vi];
                IwVector3d r = o + Q[vi];

                Gfx.DrawLine(o, r);
                Gfx.DrawPoint(o);
            }

            Gfx.Show(false);

        }

        /// <summary>
        /// Gives each level's constraint arrays one entry per vertex; needed after ResetSolution,
        /// which leaves them empty, and before any Add* method indexes them by vertex.
        /// </summary>
        internal void ClearConstraints()
        {
            for (int i = 0; i < m_O.Size; i++)
            {
                int vertCount = m_meshes[i].NumberOfVertices;
                m_CQ[i].SetSize(vertCount);
                m_CO[i].SetSize(vertCount);
                m_CQW[i].SetSize(vertCount);
                m_COW[i].SetSize(vertCount);
            }
        }



        /// <summary>
        /// Each entry always sets a unit-weight orientation constraint; a position constraint
        /// pinned to the vertex is added only when curvature is below a tenth of the quad size,
        /// e.g. 0.1 for size 1.
        /// </summary>
        internal void AddCurvatureDirectionVectors(IwTArray<VertWithDirAndCurvature> curvatureVectors)
        {


            IwMesh mesh = m_meshes[0];

            IwTArray<IwVector3d> CO = m_CO[0];
            IwTArray<IwVector3d> CQ = m_CQ[0];
            IwTArray<double> COW = m_COW[0];
            IwTArray<double> CQW = m_CQW[0];

            foreach (VertWithDirAndCurvature vertexVector in curvatureVectors)
            {
                // A vertex listed twice keeps the values from its last entry.
                CQ[vertexVector.Vert] = vertexVector.Direction;
                CQW[vertexVector.Vert] = 1.0;

                if (vertexVector.Curvature < m_quadSize / 10)
                {
                    CO[vertexVector.Vert] = mesh.VertexPoints[vertexVector.Vert];
                    COW[vertexVector.Vert] = 1.0;
                }

            }
        }


        /// <summary>
        /// Pins each listed vertex to its own point and, only for a non-zero vector, adds a
        /// normalised orientation constraint.
        /// </summary>
        internal void AddCollapsedPointsAndVectors()
        {
            IwMesh mesh = m_meshes[0];

            IwTArray<IwVector3d> CO = m_CO[0];
            IwTArray<IwVector3d> CQ = m_CQ[0];
            IwTArray<double> COW = m_COW[0];
            IwTArray<double> CQW = m_CQW[0];

            for (int i = 0; i < m_collapsedVertices.Size; i++)
            {
                int outVertex = m_collapsedVertices[i];
                IwVector3d vertexVector = m_collapsedVertexVectors[i];
                CO[outVertex] = mesh.VertexPoints[outVertex];
                COW[outVertex] = 1.0;
                if (vertexVector.Length() > 1e-12)
                {
                    vertexVector.Unitize();
                    CQ[outVertex] = vertexVector;
                    CQW[outVertex] = 1.0;
                }
            }
        }

        /// <summary>
        /// Turns string edges on level 0 into position and direction constraints and then
        /// recomputes normals at stroke vertices from the faces on one side of the stroke.
        /// </summary>
        internal void AddStrokes()
        {
            IwMesh mesh = m_meshes[0];

            IwTArray<IwVector3d> CO = m_CO[0];
            IwTArray<IwVector3d> CQ = m_CQ[0];
            IwTArray<double> COW = m_COW[0];
            IwTArray<double> CQW = m_CQW[0];

            HashSet<int> vertexInStrokesSet = new HashSet<int>();

            //#first for every string edge point the position and weight
            IwTArray<IwStringEdge> strokes = mesh.StringEdges;
            if (strokes == null)
            {
                return;
            }
            //#now go through each string edge.  Finding BVI next string edge
            HashSet<IwStringEdge> theSet = strokes.CreateHashSet();
            // Groups string edges into chains, walking from one edge through vertices with exactly
            // two incident string edges and flipping edges so each chain runs head to tail; the
            // loop ends when no edge remains.
            while (theSet != null)
            {
                IwStringEdge startElement = null;
                //find an element
                foreach (IwStringEdge theElement in theSet)
                {
                    startElement = theElement;
                    break;
                }

                if (startElement != null)
                {

                    theSet.Remove(startElement);
                    int startStroke = startElement.m_startVertex;
                    int endStroke = startElement.m_endVertex;
                    while (true)
                    {
                        IwTArray<IwStringEdge> incidentStrings = mesh.VertexGetStringEdges(startStroke);
                        if (incidentStrings.Size != 2)
                            break;
                        IwStringEdge otherString = null;
                        foreach (IwStringEdge se in incidentStrings)
                        {
                            if (theSet.Contains(se))
                            {
                                otherString = se;
                            }
                        }
                        if (otherString == null)
                            break;
                        theSet.Remove(otherString);
                        // Backward walk: the next edge must end at startStroke, so one that starts
                        // there has its endpoints swapped before the walk moves to its start.
                        if (otherString.m_startVertex == startStroke)
                        {
                            otherString.m_startVertex = otherString.m_endVertex;
                            otherString.m_endVertex = startStroke;
                        }
                        startStroke = otherString.m_startVertex;
                    }
                    while (true)
                    {
                        IwTArray<IwStringEdge> incidentStrings = mesh.VertexGetStringEdges(endStroke);
                        if (incidentStrings.Size != 2)
                            break;
                        IwStringEdge otherString = null;
                        foreach (IwStringEdge se in incidentStrings)
                        {
                            if (theSet.Contains(se))
                            {
                                otherString = se;
                            }
                        }
                        if (otherString == null)
                            break;
                        theSet.Remove(otherString);
                        // Forward walk mirrors the backward one, making the next edge start at
                        // endStroke.
                        if (otherString.m_endVertex == endStroke)
                        {
                            otherString.m_endVertex = otherString.m_startVertex;
                            otherString.m_startVertex = endStroke;
                        }
                        endStroke = otherString.m_endVertex;
                    }
                }
                else
                {
                    break;
                }
            }

            IwTArray<int> edgeIndices = new IwTArray<int>();

            // Each edge pins both endpoints and sets a direction constraint from the edge vector,
            // which depends on the chain orientation fixed above.
            foreach (IwStringEdge stringEdge in strokes)
            {
                vertexInStrokesSet.Add(stringEdge.m_startVertex);
                vertexInStrokesSet.Add(stringEdge.m_endVertex);


                IwVector3d firstVec = mesh.VertexPoints[stringEdge.m_startVertex];
                IwVector3d secondVec = mesh.VertexPoints[stringEdge.m_endVertex];
                IwVector3d distVec = secondVec - firstVec;
                double distVecSquared = distVec.LengthSquared();
                // Edges shorter than 1e-12 set no constraint.
                if (distVecSquared > 1e-24)
                {

                    distVec.Unitize();
                    IwVector3d endDir = distVec;
                    IwVector3d startDir = distVec;
                    CO[stringEdge.m_startVertex] = firstVec;
                    CO[stringEdge.m_endVertex] = secondVec;
                    // Existing direction is blended in sign-matched: edge (0,1,0) with existing
                    // (1,0,0) gives (1,1,0)/√2, while edge (-1,0,0) with existing (1,0,0)
                    // subtracts to (-2,0,0) and stays (-1,0,0).
                    if (CQ[stringEdge.m_startVertex].Length() > 0.0)
                    {
                        if ((startDir.Dot(CQ[stringEdge.m_startVertex])) < 0)
                            startDir -= CQ[stringEdge.m_startVertex];
                        else
                            startDir += CQ[stringEdge.m_startVertex];
                        startDir.Unitize();
                    }
                    if (startDir.Length() < .5)
                    {
                        IwAssert.Fails();
                    }
                    CQ[stringEdge.m_startVertex] = startDir;
                    if (CQ[stringEdge.m_endVertex].Length() > 0.0)
                    {
                        if ((endDir.Dot(CQ[stringEdge.m_endVertex])) < 0)
                            endDir -= CQ[stringEdge.m_endVertex];
                        else
                            endDir += CQ[stringEdge.m_endVertex];
                        endDir.Unitize();
                    }
                    if (endDir.Length() < .5)
                    {
                        IwAssert.Fails();
                    }
                    CQ[stringEdge.m_endVertex] = endDir;

                    CQW[stringEdge.m_startVertex] = CQW[stringEdge.m_endVertex] = 1.0;
                    COW[stringEdge.m_startVertex] = COW[stringEdge.m_endVertex] = 1.0;
                }
            }

            // Every constrained direction is expected to be roughly unit length after the
            // blending.
            for (int i = 0; i < CQW.Size; i++)
            {
                if (CQW[i] != 0)
                {
                    if (CQ[i].Length() < .5)
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // Only vertices with at least two string edges get a new normal.
            foreach (int v in vertexInStrokesSet)
            {

                IwTArray<IwStringEdge> strEdgesVert = mesh.VertexGetStringEdges(v);

                mesh.GetEdgeIndicesOfVertexIndex(v, edgeIndices);
                if (edgeIndices.Size == 0)
                    continue;
                if (strEdgesVert.Size < 2)
                    continue;

                // Finds the mesh edge leading from v toward the first string-edge neighbour, where
                // the fan walk begins.
                int eistart = -1;
                int strEdgVert = strEdgesVert[0].OtherVertex(v);

                foreach (int index in edgeIndices)
                {
                    IwMeshEdge me = mesh.MeshEdges[index];
                    if (me.endVertex == strEdgVert)
                    {
                        eistart = index;
                        break;
                    }
                }

                if (eistart < 0)
                    continue;
                IwMeshEdge edgeI = mesh.MeshEdges[eistart];
                IwVector3d accum = IwVector3d.Zero;
                // Walks the faces around v, adding each face normal weighted by its corner angle,
                // until the next fan vertex is on a stroke or a lamina edge is reached.
                do
                {
                    IwVector3d normal = mesh.ComputeFaceNormal(edgeI.faceIndex);

                    IwVector3d insideVec = mesh.VertexPoints[edgeI.startVertex];
                    IwVector3d outsideVec = mesh.VertexPoints[edgeI.endVertex];

                    IwMeshEdge ccwEdge = edgeI.GetCWEdge(mesh);

                    IwVector3d insideToOut = mesh.VertexPoints[ccwEdge.startVertex];

                    IwVector3d firstPoint = outsideVec - insideVec;
                    IwVector3d secondPoint = insideToOut - insideVec;
                    double lenFirst = firstPoint.Dot(firstPoint);
                    double lenSecond = secondPoint.Dot(secondPoint);
                    double denom = Math.Sqrt(lenFirst * lenSecond);

                    if (denom > 1e-12)
                    {

                        // Corner angle between the two edges leaving the corner, e.g. (1,0,0) and
                        // (0,1,0) give π/2.
                        double angle_in_radians = Math.Acos(firstPoint.Dot(secondPoint) / denom);
                        accum += normal * angle_in_radians;
                    }
                    if (vertexInStrokesSet.Contains(ccwEdge.startVertex) || ccwEdge.IsLamina())
                        break;

                    edgeI = mesh.MeshEdges[ccwEdge.radialEdgeIndex];
                } while (true);
                if (accum.LengthSquared() > 1e-24)
                {
                    accum.Unitize();
                    // Writes the level-0 mesh normal in place, so later steps that read these
                    // normals see the new value.
                    mesh.NormalVectors[v] = accum;
                }

            }

        }


        /// <summary>
        /// Draws orientation constraints at the vertex in yellow and position constraints in red,
        /// each with the vertex normal.
        /// </summary>
        internal void DrawConstraints(int level)
        {
            IwMesh mesh = m_meshes[level];

            IwTArray<IwVector3d> CO = m_CO[level];
            IwTArray<IwVector3d> CQ = m_CQ[level];
            IwTArray<double> COW = m_COW[level];
            IwTArray<double> CQW = m_CQW[level];

            Gfx.Erase();
            mesh.Draw(0);

            for (int vi = 0; vi < mesh.NumberOfVertices; vi++)
            {
                IwVector3d o = mesh.VertexPoints[vi];
                Gfx.Yellow();
                if (CQW[vi] > 0.0)
                {
                    CQ[vi].Draw(o);
                    mesh.NormalVectors[vi].Draw(o);
                }
                Gfx.Red();
                if (COW[vi] > 0.0)
                {
                    CO[vi].Draw();
                    mesh.NormalVectors[vi].Draw(o);
                }

            }

            Gfx.Show(false);
        }

        /// <summary>
        /// Sizes every per-level field to the number of meshes, so it belongs after Build;
        /// constraint arrays come out empty and need ClearConstraints before use.
        /// </summary>
        internal void ResetSolution()
        {
            m_O.SetSize(m_meshes.Size);
            m_Q.SetSize(m_meshes.Size);
            m_CO.SetSize(m_meshes.Size);
            m_CQ.SetSize(m_meshes.Size);
            m_COW.SetSize(m_meshes.Size);
            m_CQW.SetSize(m_meshes.Size);
            for (int i = 0; i < m_O.Size; i++)
            {

                InitRandomTangent(m_meshes[i], out IwTArray<IwVector3d> Qi);
                m_Q[i] = Qi;

                InitRandomPosition(m_meshes[i], m_quadSizes[i], out IwTArray<IwVector3d> Oi);
                m_O[i] = Oi;

                m_CO[i] = new IwTArray<IwVector3d>();
                m_CQ[i] = new IwTArray<IwVector3d>();
                m_COW[i] = new IwTArray<double>();
                m_CQW[i] = new IwTArray<double>();
            }

            m_frozenO = false;
            m_frozenQ = false;
        }

        /// <summary>
        /// One random unit tangent per vertex at an angle uniform in [0, 2π) in the tangent plane;
        /// each partition owns its generator and writes a disjoint index range.
        /// </summary>
        internal void InitRandomTangent(IwMesh mesh, out IwTArray<IwVector3d> tangents)
        {
            tangents = new IwTArray<IwVector3d>();
            tangents.SetSize(mesh.NormalVectors.Size);
            var tanentsArr = tangents.DataArray;
            int numberTangents = mesh.NormalVectors.Size;
            int numProcs = System.Environment.ProcessorCount;

            Parallel.ForEach(Partitioner.Create(0, numberTangents, Math.Max(1, numberTangents / numProcs)), (range, loopState) =>
            {
                int innerBegin = range.Item1;
                int innerEnd = range.Item2;
                Pcg random = new Pcg();
                {
                    for (int mind = innerBegin; mind < (innerEnd); mind++)
                    {
                        CoordinateSystem(mesh.NormalVectors[mind], out IwVector3d Tang1, out IwVector3d Tang2);

                        double angle = random.NextDouble() * 2 * Math.PI;

                        tanentsArr[mind] = Tang1 * Math.Cos(angle)
                            + Tang2 * Math.Sin(angle);
                    }
                }
            });
        }

        /// <summary>
        /// Offsets each vertex point by u·T1 + v·T2 scaled by its quad size with u, v in [-1, 1);
        /// e.g. size 2, u = 0.5, v = -1 adds T1·1 − T2·2.
        /// </summary>
        internal void InitRandomPosition(
            IwMesh mesh,
            IwTArray<double> quadSizes,
            out IwTArray<IwVector3d> positions)
        {
            positions = new IwTArray<IwVector3d>();
            positions.SetSize(mesh.NumberOfVertices);
            var positionsArr = positions.DataArray;
            int numberPositions = mesh.NumberOfVertices;
            int numProcs = System.Environment.ProcessorCount;
            var partition = Partitioner.Create(0, numberPositions, Math.Max(1, numberPositions / numProcs));
            Parallel.ForEach(partition, (range, loopState) =>
            {
                int innerBegin = range.Item1;
                int innerEnd = range.Item2;
                Pcg random = new Pcg();
                {
                    for (int mind = innerBegin; mind < (innerEnd); mind++)
                    {
                        double quadSize = quadSizes[mind];
                        CoordinateSystem(mesh.NormalVectors[mind], out IwVector3d Tang1, out IwVector3d Tang2);
                        double uOffset = random.NextDouble() * 2 - 1;
                        double vOffset = random.NextDouble() * 2 - 1;

                        IwVector3d tan1 = Tang1 * uOffset;
                        IwVector3d tan2 = Tang2 * vOffset;
                        IwVector3d tanSum = tan1 + tan2;
                        IwVector3d quadAdd = tanSum * quadSize;

                        positionsArr[mind] = mesh.VertexPoints[mind] + quadAdd;
                    }
                }
            });
        }

        /// <summary>
        /// Pushes constraints one level at a time from level t to t+1; levels run in order, so
        /// constraints reach coarser levels through the finer ones.
        /// </summary>
        internal void PropagateConstraints()
        {
            for (int t = 0; t < m_meshes.Size - 1; t++)
            {
                IwVector3d[] faceNormal = m_meshes[t].NormalVectors.DataArray;
                IwVector3d[] faceNormal_next = m_meshes[t + 1].NormalVectors.DataArray;
                IwVector3d[] surfaceVerts = m_meshes[t].VertexPoints.DataArray;
                IwVector3d[] surfaceVerts_next = m_meshes[t + 1].VertexPoints.DataArray;
                IwVector3d[] CQ = m_CQ[t].DataArray;
                IwVector3d[] CQ_next = m_CQ[t + 1].DataArray;
                IwVector3d[] CO = m_CO[t].DataArray;
                IwVector3d[] CO_next = m_CO[t + 1].DataArray;
                double[] CQw = m_CQW[t].DataArray;
                double[] CQw_next = m_CQW[t + 1].DataArray;
                double[] COw = m_COW[t].DataArray;
                double[] COw_next = m_COW[t + 1].DataArray;
                double[] QS = m_quadSizes[t].DataArray;
                IwTArray<IwIntVector2d> U = m_toUpper[t];
                int numProcs = System.Environment.ProcessorCount;
                int numTimes = m_meshes[t + 1].NumberOfVertices;
                // Math.Max(1, …) keeps the range non-empty, since Partitioner.Create rejects an
                // empty range.
                var partition = Partitioner.Create(0, Math.Max(1, numTimes), Math.Max(1, numTimes / numProcs));
                Parallel.ForEach(partition, (range, loopState) =>
                {
                    {
                        int beginPos = range.Item1;
                        int endPos = range.Item2;
                        for (int vInd = beginPos; vInd < (endPos); vInd++)
                        {
                            IwIntVector2d upperIndex = U[vInd];
                            // Each coarse vertex reads only its own parents' data and writes only
                            // its own slot.
                            if (upperIndex.x >= 0)
                            {
                                IwVector3d accumResQ = IwVector3d.Zero;
                                IwVector3d accumResO = IwVector3d.Zero;
                                double orientationNum = 0.0;
                                double denomOC = 0.0;
                                bool xCons = !(CQw[upperIndex.x] == 0);
                                bool yCons = (upperIndex.y >= 0) && !(CQw[upperIndex.y] == 0);
                                bool xOC = !(COw[upperIndex.x] == 0);
                                bool yOG = (upperIndex.y >= 0) && !(COw[upperIndex.y] == 0);
                                // One constrained parent is copied; two are first brought into
                                // agreement and then summed by weight.
                                if (xCons && !yCons)
                                {
                                    accumResQ = CQ[upperIndex.x];
                                    orientationNum = CQw[upperIndex.x];
                                }
                                else if (yCons && !xCons)
                                {
                                    accumResQ = CQ[upperIndex.y];
                                    orientationNum = CQw[upperIndex.y];
                                }
                                else if (xCons & yCons)
                                {
                                    //rotate all into same coord system.
                                    IwVector3d xchange = CQ[upperIndex.x];
                                    IwVector3d xnchange = faceNormal[upperIndex.x];
                                    IwVector3d ychange = CQ[upperIndex.y];
                                    IwVector3d ynchange = faceNormal[upperIndex.y];
                                    IwWrapOptimizer.compat_orientation_extrinsic_4(xchange, xnchange, ychange, ynchange,
                                        out IwVector3d xout, out IwVector3d yout);
                                    accumResQ = xout * CQw[upperIndex.x] + yout * CQw[upperIndex.y];
                                    orientationNum = CQw[upperIndex.x] + CQw[upperIndex.y];
                                }
                                // Direction is projected onto the coarse tangent plane and
                                // normalised; if nothing is left the orientation constraint is
                                // dropped.
                                if (accumResQ.LengthSquared() > 1e-24)
                                {
                                    IwVector3d newVecS1 = faceNormal_next[vInd];
                                    accumResQ = accumResQ - (newVecS1.Dot(accumResQ)) * newVecS1;
                                    if (accumResQ.LengthSquared() > 1e-24)
                                    {
                                        accumResQ.Unitize();
                                    }
                                    else
                                    {
                                        accumResQ = IwVector3d.Zero;
                                        orientationNum = 0.0;
                                    }
                                }
                                else
                                {
                                    accumResQ = IwVector3d.Zero;
                                    orientationNum = 0.0;
                                }


                                // Position constraint follows the same rule: one constrained
                                // parent is copied, two are combined through the position
                                // compatibility call and averaged by weight.
                                if (xOC && !yOG)
                                {
                                    accumResO = CO[upperIndex.x];
                                    denomOC = COw[upperIndex.x];
                                }
                                else if (yOG && !xOC)
                                {

                                    accumResO = CO[upperIndex.y];
                                    denomOC = COw[upperIndex.y];
                                }
                                else if (xOC && yOG)
                                {

                                    IwVector3d x1 = CQ[upperIndex.x];
                                    IwVector3d x2 = faceNormal[upperIndex.x];
                                    IwVector3d y1 = CQ[upperIndex.y];
                                    IwVector3d y2 = faceNormal[upperIndex.y];
                                    IwWrapOptimizer.compat_position_extrinsic_4(
                                        surfaceVerts[upperIndex.x], x2, x1, CO[upperIndex.x], QS[upperIndex.x],
                                        surfaceVerts[upperIndex.y], y2, y1, CO[upperIndex.y], QS[upperIndex.y],
                                        out IwVector3d X0, out IwVector3d X1);
                                    denomOC = COw[upperIndex.x] + COw[upperIndex.y];
                                    accumResO =
                                        (X0 * COw[upperIndex.x] + X1 * COw[upperIndex.y]) / denomOC;
                                }

                                // Removes the normal component of the offset from the coarse
                                // vertex point, leaving the constraint on its tangent plane.
                                if (accumResO.LengthSquared() > 1e-24)
                                {
                                    IwVector3d finalDist1 = faceNormal_next[vInd];
                                    {
                                        IwVector3d vert11 = surfaceVerts_next[vInd];
                                        accumResO -= finalDist1.Dot(accumResO - vert11) * finalDist1;
                                    }
                                }
                                // Any positive weight becomes 1, so weights do not grow as they
                                // move up levels.
                                if (orientationNum > 0)
                                {
                                    orientationNum = 1.0;
                                }
                                if (denomOC > 0)
                                {
                                    denomOC = 1.0;
                                }
                                CQw_next[vInd] = orientationNum;
                                COw_next[vInd] = denomOC;
                                if (orientationNum != 0)
                                    if (accumResQ.Length() < .5)
                                    {
                                        IwAssert.Fails();
                                    }

                                CQ_next[vInd] = accumResQ;
                                CO_next[vInd] = accumResO;

                            }
                        }
                    }
                });
            }
        }


        /// <summary>
        /// Pushes the orientation field one level at a time: each coarse vertex takes its parent's
        /// Q, or the sum of both parents' aligned Q, projected onto its own tangent plane.
        /// </summary>
        internal void PropagateSolution(int rosy)
        {
            for (int t = 0; t < m_meshes.Size - 1; t++)
            {
                IwVector3d[] faceNormal = m_meshes[t].NormalVectors.DataArray;
                IwVector3d[] faceNormal_next = (m_meshes[t + 1].NormalVectors).DataArray;
                IwVector3d[] qt = m_Q[t].DataArray;
                IwVector3d[] qt_next = m_Q[t + 1].DataArray;
                IwTArray<IwIntVector2d> U = m_toUpper[t];

                int numProcs = System.Environment.ProcessorCount;

                int numVertices = m_meshes[t + 1].NumberOfVertices;
                //aggregate the right fields of the previous level
                //merge into the next level
                var final = Partitioner.Create(0, Math.Max(1, numVertices), Math.Max(1, numVertices / numProcs));
                Parallel.ForEach(final, (range, loopState) =>
                {

                    int innerBegin = range.Item1;
                    int innerEnd = range.Item2;
                    {
                        for (int vInd = innerBegin; vInd < (innerEnd); vInd++)
                        {
                            IwIntVector2d upperIndex = U[vInd];
                            if (upperIndex.x >= 0)
                            {
                                IwVector3d accumResQ = qt[upperIndex.x];
                                IwVector3d vecBuff = faceNormal[upperIndex.x];
                                IwVector3d refAccResQ = IwVector3d.Zero;
                                if (upperIndex.y >= 0)
                                {
                                    IwVector3d qt_y = qt[upperIndex.y];
                                    IwVector3d normal_y = faceNormal[upperIndex.y];
                                    IwVector3d X0, X1;


                                    IwWrapOptimizer.compat_orientation_extrinsic_4(accumResQ, vecBuff, qt_y, normal_y, out X0, out X1);
                                    refAccResQ = X0 + X1;
                                }
                                else
                                {
                                    refAccResQ = accumResQ;
                                }
                                IwVector3d newVecS1 = faceNormal_next[vInd];
                                refAccResQ -= (newVecS1.Dot(refAccResQ)) * newVecS1;
                                // Zero vectors stay zero rather than being normalised.
                                refAccResQ.UnitizeIfNonZero();

                                qt_next[vInd] = refAccResQ;


                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Appends coarser levels until DownSampleGraph finds no pair, a level reaches one vertex,
        /// or MaxDepth passes have run.
        /// </summary>
        internal void Build(bool deterministic)
        {
            m_totalSize = m_meshes[0].NumberOfVertices;
            for (int i = 0; i < MaxDepth; i++)
            {
                //#find the indepent set of the same size on this level
                IwTArray<IwIntVector2d> vtoa;
                IwTArray<int> vtl;
                IwTArray<double> dualVertexAreasLower;
                IwTArray<double> quadSizesLower;
                IwMesh result = null;
                IwMeshAdjacencyMatrix Ab = DownSampleGraph(m_adjs[i], m_meshes[i],
                    m_AsDualVertexAreas[i], m_quadSizes[i],
                    out result,
                    out dualVertexAreasLower, out vtoa, out vtl, out quadSizesLower);

                // A null result means no pair was found, so nothing is appended for this pass.
                if (Ab == null)
                {
                    break;
                }
                m_totalSize += result.NumberOfVertices;
                m_AsDualVertexAreas.Add(dualVertexAreasLower);
                m_adjs.Add(Ab);
                m_meshes.Add(result);
                m_toUpper.Add(vtoa);
                m_toLower.Add(vtl);
                m_quadSizes.Add(quadSizesLower);
                if (result.NumberOfVertices == 1)
                {
                    break;
                }
            }
            //#update the iteration numbers
            m_iterationsO = -1;
            // Iteration counters go to -1 and both frozen flags are cleared after a rebuild.
            m_iterationsQ = -1;

            m_frozenO = false;
            m_frozenQ = false;
        }

        /// <summary>
        /// Recursive parallel merge sort: the list of sorted arrays is split in half, each half is
        /// merged on its own task, and the two results are merged with ties taken from the first.
        /// </summary>
        private IwTArray<EntryVV> MergeSortArrays(IwTArray<IwTArray<EntryVV>> arraysToMerge)
        {
            if (arraysToMerge.Size == 1)
            {
                // Base case wraps the single array in a new IwTArray, so disposing the merged
                // results below leaves the callers' arrays alone.
                return new IwTArray<EntryVV>(arraysToMerge[0]);
            }
            IwTArray<IwTArray<EntryVV>> firstMerge = new IwTArray<IwTArray<EntryVV>>();
            IwTArray<IwTArray<EntryVV>> secondMerge = new IwTArray<IwTArray<EntryVV>>();
            int numberToMerge = arraysToMerge.Size / 2;
            for (int i = 0; i < numberToMerge; i++)
            {
                firstMerge.Add(arraysToMerge[i]);
            }
            for (int i = numberToMerge; i < arraysToMerge.Size; i++)
            {
                secondMerge.Add(arraysToMerge[i]);
            }

            IwTArray<IwTArray<EntryVV>>[] both = new IwTArray<IwTArray<EntryVV>>[2];
            both[0] = firstMerge;
            both[1] = secondMerge;
            IwTArray<EntryVV>[] bothResults = new IwTArray<EntryVV>[2];
            Parallel.For(0, 2, (i) =>
            {
                bothResults[i] = MergeSortArrays(both[i]);
            });

            IwTArray<EntryVV> firstResult = bothResults[0];
            IwTArray<EntryVV> secondResult = bothResults[1];
            var first = firstResult.DataArray;
            var second = secondResult.DataArray;

            IwTArray<EntryVV> final = new IwTArray<EntryVV>(firstResult.Size + secondResult.Size);
            final.SetSize(firstResult.Size + secondResult.Size);
            var fin = final.DataArray;

            try
            {
                int j = 0;
                int fi = 0;
                int si = 0;
                int firstf = firstResult.Size;
                int secondf = secondResult.Size;
                while (fi < firstf || si < secondf)
                {
                    if (fi >= firstf)
                    {
                        fin[j++] = second[si++];
                    }
                    else if (si >= secondf)
                    {
                        fin[j++] = first[fi++];
                    }
                    else if (first[fi].CompareTo(second[si]) <= 0)
                    {
                        fin[j++] = first[fi++];
                    }
                    else
                    {
                        fin[j++] = second[si++];
                    }
                }
            }
            finally
            {
                // Intermediate results are disposed once merged into final.
                firstResult.Dispose();
                secondResult.Dispose();
            }
            return final;
        }

        /// <summary>
        /// Same two-way merge as above for two given arrays, disposing both inputs once merged.
        /// </summary>
        private IwTArray<EntryVV> MergeSortTwoArrays(IwTArray<IwMultiResolutionHierarchy.EntryVV> firstArray,
            IwTArray<IwMultiResolutionHierarchy.EntryVV> secondArray)
        {
            var first = firstArray.DataArray;
            var second = secondArray.DataArray;
            IwTArray<IwMultiResolutionHierarchy.EntryVV> final = new IwTArray<IwMultiResolutionHierarchy.EntryVV>
                (firstArray.Size + secondArray.Size);

            final.SetSize(firstArray.Size + secondArray.Size);
            var fin = final.DataArray;

            try
            {
                int j = 0;
                int fi = 0;
                int si = 0;
                int firstf = firstArray.Size;
                int secondf = secondArray.Size;
                while (fi < firstf || si < secondf)
                {
                    if (fi >= firstf)
                    {
                        fin[j++] = second[si++];
                    }
                    else if (si >= secondf)
                    {
                        fin[j++] = first[fi++];
                    }
                    else if (first[fi].CompareTo(second[si]) <= 0)
                    {
                        fin[j++] = first[fi++];
                    }
                    else
                    {
                        fin[j++] = second[si++];
                    }
                }
            }
            finally
            {
                firstArray.Dispose();
                secondArray.Dispose();
            }
            return final;
        }

        //#by for sorting O(n log n) right way to do it
        //#we need another to handle high edge valencies
        private IwMeshAdjacencyMatrix DownSampleGraph(IwMeshAdjacencyMatrix adj,
            IwMesh mesh, IwTArray<double> dualVertexAreas,
            IwTArray<double> quadSizes,
            out IwMesh result,
            out IwTArray<double> dualVertexAreasLower,
            out IwTArray<IwIntVector2d> toUpperOut,
            out IwTArray<int> toLowerOut, out IwTArray<double> quadSizesLower)
        {
            // Builds one coarser level: scores neighbour pairs, greedily picks a matching, merges
            // each pair into one vertex, copies unpaired vertices, remaps string edges, and
            // rebuilds the adjacency. It returns null when nothing pairs up.
            dualVertexAreasLower = new IwTArray<double>();
            quadSizesLower = new IwTArray<double>();
            IwTArray<IwIntVector2d> toUpper = new IwTArray<IwIntVector2d>();
            IwTArray<int> toLower = new IwTArray<int>();
            toLower.SetSize(mesh.NumberOfVertices);
            var toLowerAr = toLower.DataArray;
            toUpperOut = toUpper;
            toLowerOut = toLower;
            result = null;

            int max = adj.StartAdjVerts.LastElement + adj.NumAdjVerts.LastElement;
            IwTArray<IwTArray<EntryVV>> arraysFromParallel = new IwTArray<IwTArray<EntryVV>>();
            int numLocations = adj.StartAdjVerts.Size;
            int numProcs = System.Environment.ProcessorCount;
            OrderablePartitioner<Tuple<int, int>> partitioner =
            Partitioner.Create(0, numLocations, System.Math.Max(1, numLocations / numProcs));
            var _adjVertLinks = adj.AdjVertLinks.DataArray;
            var _normalVectors = mesh.NormalVectors.DataArray;
            var _dualVertexAreas = dualVertexAreas.DataArray;
            var _numAdjVerts = adj.NumAdjVerts.DataArray;
            var _startAdjVerts = adj.StartAdjVerts.DataArray;

            // Each partition collects its candidates in its own list, registered under the lock,
            // and sorts it locally before the merge.
            Parallel.ForEach(partitioner, range =>
            {
                int innerBegin = range.Item1;
                int innerEnd = range.Item2;
                IwTArray<EntryVV> allentries = new IwTArray<EntryVV>();
                lock (arraysFromParallel)
                {
                    arraysFromParallel.Add(allentries);
                }
                for (int pointChoise = innerBegin; pointChoise < (innerEnd); pointChoise++)
                {
                    int numChoices = _numAdjVerts[pointChoise];
                    int start = _startAdjVerts[pointChoise];
                    double quadSize = quadSizes[pointChoise];
                    // A vertex with no neighbours records a self-pair scored 10000 so it still
                    // appears; the i != j test below keeps such pairs from creating a merged
                    // vertex.
                    if (numChoices == 0)
                    {
                        EntryVV entryVV = new EntryVV(pointChoise, pointChoise, 10000);
                        allentries.Add(entryVV);
                        continue;
                    }
                    IwVector3d vectorSelector = _normalVectors[pointChoise];
                    for (int vert = 0; vert < numChoices; vert++)
                    {
                        int newVert = _adjVertLinks[start + vert].vertId;
                        // Each undirected pair is scored once, from the lower index.
                        if (newVert == pointChoise || newVert < pointChoise)
                        {
                            continue;
                        }
                        // Only vertices with equal quad sizes pair up, so regions of different
                        // target scale stay apart.
                        if (quadSizes[newVert] != quadSize)
                        {
                            continue;
                        }
                        IwVector3d nLVert = _normalVectors[newVert];
                        //#base dirs increasing
                        double orientationRank = (vectorSelector.Dot(nLVert));
                        // Score is the normal dot product times the larger-over-smaller area
                        // ratio, e.g. dot 0.9 with areas 2 and 1 gives 1.8; near-zero areas leave
                        // the factor at 1.
                        double areaImportance = 1;
                        if (_dualVertexAreas[pointChoise] > _dualVertexAreas[newVert] && _dualVertexAreas[newVert] > 1e-12)
                        {
                            areaImportance = dualVertexAreas[pointChoise] / dualVertexAreas[newVert];
                        }
                        else if (_dualVertexAreas[newVert] > _dualVertexAreas[pointChoise] && _dualVertexAreas[pointChoise] > 1e-12)
                        {
                            areaImportance = _dualVertexAreas[newVert] / _dualVertexAreas[pointChoise];
                        }
                        EntryVV entryVV = new EntryVV(pointChoise, newVert, orientationRank * areaImportance);
                        allentries.Add(entryVV);
                    }
                }
                if (allentries.Size > 0)
                {
                    allentries.SetSizeExact(allentries.Size);
                    Array.Sort(allentries.DataArray);
                }
            });

            // Merged ascending and then reversed, so the best-scoring pairs are visited first.
            IwTArray<EntryVV> edgeValues = MergeSortArrays(arraysFromParallel);
            edgeValues.ReverseArray();
            //#make a good feild and find an independent set
            bool[] selectedPoints = new bool[mesh.NumberOfVertices];


            // Greedy matching: a pair is taken only if neither endpoint is already used, so every
            // vertex joins at most one pair.
            IwTArray<EntryVV> finalSet = new IwTArray<EntryVV>(10000000);
            foreach (EntryVV current in edgeValues)
            {
                if (!selectedPoints[current.i] && !selectedPoints[current.j])
                {
                    selectedPoints[current.i] = true;
                    selectedPoints[current.j] = true;
                    finalSet.Add(current);
                }
            }
            int finalSetSize = finalSet.Size;
            result = new IwMesh();
            result.Tolerance = mesh.Tolerance;

            result.VertexPoints.ReSet();
            result.NormalVectors.ReSet();
            var finalValues = finalSet.DataArray;
            var qsA = quadSizes.DataArray;
            var vlm = mesh.VertexPoints.DataArray;
            for (int i = 0; i < finalSetSize; i++)
            {
                EntryVV entryVV = finalValues[i];
                // Merged vertex sits at the area-weighted position, e.g. areas 1 and 3 at x = 0
                // and x = 4 give x = 3; zero total area uses the plain midpoint.
                if (entryVV.i != entryVV.j)
                {
                    double area1 = _dualVertexAreas[entryVV.i];
                    double area2 = _dualVertexAreas[entryVV.j];
                    double finalArea = area1 + area2;
                    double thisQS = Math.Min(qsA[entryVV.i], qsA[entryVV.j]);
                    quadSizesLower.Add(thisQS);
                    IwVector3d firstVertexPoint = vlm[entryVV.i];
                    IwVector3d secondVertexPoint = vlm[entryVV.j];
                    IwVector3d midpoint;
                    if (finalArea > 1e-12)
                    {
                        midpoint = (firstVertexPoint*area1 + secondVertexPoint*area2) / finalArea;
                    }
                    else
                    {
                        midpoint = (firstVertexPoint + secondVertexPoint) / 2;
                    }
                    IwVector3d firstN = _normalVectors[entryVV.i];
                    IwVector3d secondN = _normalVectors[entryVV.j];
                    // Normal is the area-weighted sum normalised, falling back to the X axis when
                    // it cancels.
                    IwVector3d ave = firstN * area1 + secondN*area2;

                    double aveLength = ave.Length();
                    if (aveLength > 1e-12)
                    {
                        ave = ave / aveLength;
                    }
                    else
                    {
                        ave = IwVector3d.UnitX;
                    }

                    result.VertexPoints.Add(midpoint);
                    result.NormalVectors.Add(ave);
                    //#do the final area value here
                    dualVertexAreasLower.Add(finalArea);
                    toUpper.Add(new IwIntVector2d(entryVV.i, entryVV.j));
                    // Both parents map down to the new vertex, whose index is its position in the
                    // coarse list.
                    toLowerAr[entryVV.i] = result.VertexPoints.Size - 1;
                    toLowerAr[entryVV.j] = result.VertexPoints.Size - 1;
                }
            }
            if (toUpper.Size == 0)
            {
                return null;
            }
            var numV = mesh.NumberOfVertices;
            // Unpaired vertices follow all merged ones in their original order, each with toUpper
            // y = -1.
            for (int r = 0; r < numV; r++)
            {
                if (!selectedPoints[r])
                {
                    quadSizesLower.Add(quadSizes[r]);
                    result.VertexPoints.Add(mesh.VertexPoints[r]);
                    result.NormalVectors.Add(mesh.NormalVectors[r]);
                    dualVertexAreasLower.Add(dualVertexAreas[r]);
                    toUpper.Add(new IwIntVector2d(r, -1));
                    toLowerAr[r] = result.VertexPoints.Size - 1;
                }
            }
            // String edges are rebuilt on the coarse mesh with remapped ends; an edge whose ends
            // merged into one vertex is dropped.
            if (mesh.StringEdges != null)
            {
                result.InitializeVertToStringEdges();
                result.StringEdges = new IwTArray<IwStringEdge>();
                foreach (IwStringEdge se in mesh.StringEdges)
                {
                    int lowerVertStart = toLowerAr[se.m_startVertex];
                    int lowerVertEnd = toLowerAr[se.m_endVertex];
                    if (lowerVertStart == lowerVertEnd)
                    {
                        continue;
                    }
                    new IwStringEdge(result, se.m_edgeType, lowerVertStart, lowerVertEnd);
                }
            }
            //#go through each vertex and sort its edges
            //#update the adjacency matrix
            IwMeshAdjacencyMatrix newAdj = new IwMeshAdjacencyMatrix();
            // Adjacency is stored compactly: NumAdjVerts per vertex, StartAdjVerts as offsets and
            // AdjVertLinks as the concatenated links.
            newAdj.Mesh = result;
            newAdj.NumAdjVerts = new IwTArray<int>();
            newAdj.NumAdjVerts.SetSize(result.NumberOfVertices);

            newAdj.StartAdjVerts = new IwTArray<int>();
            newAdj.StartAdjVerts.SetSize(result.NumberOfVertices);

            newAdj.AdjVertLinks = new IwTArray<LinkVV>();

            int newSize = result.NumberOfVertices;
            if (newSize == 0)
            {
                return null;
            }
            int numProc = System.Environment.ProcessorCount;
            OrderablePartitioner<Tuple<int, int>> parternering =
                Partitioner.Create(0, Math.Max(1, newSize), Math.Max(1, newSize / numProc));

            IwTArray<int> startIndexOfRange = new IwTArray<int>();
            IwTArray<IwTArray<LinkVV>> linksOfRange = new IwTArray<IwTArray<LinkVV>>();
            var toUpperAr = toUpper.DataArray;
            // For each coarse vertex, the links of both parents are renamed to coarse indices,
            // self links from the merged pair are dropped and weights of repeated neighbours are
            // summed.
            Parallel.ForEach(parternering, (range, loopState) =>
            {
                int innerBegin = range.Item1;
                int innerEnd = range.Item2;
                {
                    IwTArray<int> changeList = new IwTArray<int>();
                    IwTArray<float> weightList = new IwTArray<float>();
                    IwTArray<int> adjs = new IwTArray<int>();
                    IwTArray<float> weights = new IwTArray<float>();
                    IwTArray<LinkVV> inRangeLinks = new IwTArray<LinkVV>();
                    for (int i = innerBegin; i < (innerEnd); i++)
                    {

                        changeList.ReSet();
                        weightList.ReSet();
                        for (int p = 0; p < 2; p++)
                        {
                            IwIntVector2d indVert = toUpperAr[i];
                            int previousGraphIndex = 0;
                            if (p == 0)
                            {
                                previousGraphIndex = indVert.x;
                            }
                            else
                            {
                                previousGraphIndex = indVert.y;
                            }
                            if (previousGraphIndex < 0)
                                continue;
                            adj.GetLinksAndWeights(previousGraphIndex, adjs, weights);
                            //#rename the links
                            for (int link = 0; link < adjs.Size; link++)
                            {
                                adjs[link] = toLowerAr[adjs[link]];
                            }
                            for (int nei = 0; nei < adjs.Size; nei++)
                            {
                                if (adjs[nei] == i)
                                    continue;
                                int valNei = 0;
                                if (changeList.FindElement(adjs[nei], out valNei))
                                {
                                    // E.g. parents both linked to vertices that merged into k
                                    // yield a single link to k carrying the sum of both weights.
                                    weightList[valNei] += weights[nei];
                                }
                                else
                                {
                                    changeList.Add(adjs[nei]);
                                    weightList.Add(weights[nei]);
                                }
                            }
                        }
                        newAdj.NumAdjVerts[i] = changeList.Size;
                        for (int nei = 0; nei < changeList.Size; nei++)
                        {
                            if (changeList[nei] == i)
                            {
                                IwAssert.Fails();
                            }
                            inRangeLinks.Add(new LinkVV(changeList[nei], weightList[nei]));
                        }
                    }
                    // Ranges finish in any order, so each range's links are stored with its start
                    // index for reordering.
                    lock (linksOfRange)
                    {
                        startIndexOfRange.Add(innerBegin);
                        linksOfRange.Add(inRangeLinks);
                    }
                }
            });

            // Offsets are prefix sums of counts, e.g. counts [2,3,1] give starts [0,2,5] and 6
            // links in all.
            newAdj.StartAdjVerts[0] = 0;
            for (int i = 1; i < newAdj.NumAdjVerts.Size; i++)
            {
                newAdj.StartAdjVerts[i] = newAdj.StartAdjVerts[i - 1] + newAdj.NumAdjVerts[i - 1];
            }
            int newMax = newAdj.StartAdjVerts.LastElement + newAdj.NumAdjVerts.LastElement;
            newAdj.AdjVertLinks.SetDataSize(newMax);
            // Appends the range link lists in ascending start order by repeated minimum search,
            // matching StartAdjVerts; a consumed start is set to the search's initial value so it
            // is never picked again, and the loop ends when none remain.
            while (true)
            {
                int min = 99999999;
                int minIndex = -1;
                for (int i = 0; i < startIndexOfRange.Size; i++)
                {
                    if (startIndexOfRange[i] < min)
                    {
                        min = startIndexOfRange[i];
                        minIndex = i;
                    }
                }
                if (minIndex < 0)
                    break;
                startIndexOfRange[minIndex] = 99999999;
                newAdj.AdjVertLinks.Append(linksOfRange[minIndex]);
                linksOfRange[minIndex].Dispose();
                linksOfRange[minIndex] = null;
            }

            return newAdj;
        }
    }
}
