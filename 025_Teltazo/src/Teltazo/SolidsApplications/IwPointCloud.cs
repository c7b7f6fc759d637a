/*
 * Builds neighbour graphs over a set of 3D points and merges nearby points into weighted groups. A
 * bounding volume tree over the points is built on first need and then answers every box query for
 * neighbour searches. CreateAdjacencyMatrixUniform does the core work: it links points within a
 * radius, unions pairs joined by short edges, and renumbers the surviving groups into new point,
 * weight, offset-vector and adjacency arrays. ReduceToBelowCount and
 * CreateAdjacencyMatrixProgressive repeat that step on coarser clouds with growing radii, while
 * CreateAdjacencyMatrixAddaptive links each point to a roughly fixed number of neighbours and
 * merges nothing. The Draw methods render points, links and offset vectors.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.SolidsApplications
{
    class IwPointCloud : IwAObject
    {
        /// <summary>
        /// One list per point of offset vectors; Draw adds each to its point, and
        /// CreateAdjacencyMatrixUniform concatenates the members' lists when points merge.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> VectorsToOriginal { get; set; }
        internal IwExtent3d BoundingBox;
        
        internal IwTArray<IwVector3d> VertexPoints { get; set; }
        /// <summary>
        /// Optional per-point value; it is handed to the disjoint sets and used by Draw to pick
        /// colours, and it stays null when not supplied.
        /// </summary>
        IwTArray<double> VertexStrength { get; set; }

        /// <summary>
        /// Built lazily by CreateBVHTree and reused by every later search; it indexes VertexPoints
        /// as they were when it was built, so replacing VertexPoints afterwards leaves it stale.
        /// </summary>
        IwBVHTree m_boundingVolumeHierarchyTree;

        /// <summary>
        /// Only the second constructor sets this. ReduceToBelowCount and
        /// CreateAdjacencyMatrixProgressive store the adjacency radius they used here, and
        /// CreateAdjacencyMatrixProgressive reads it to choose its next radii.
        /// </summary>
        internal double AverageEdgeLength { get; set; }
        // using constructor with seperate points and AverageEdgeLength allows our logic to presize Arrays in original Points and set AverageEdgeLength after.

        internal IwPointCloud(IwTArray<IwVector3d> points)
        {
            // This constructor leaves AverageEdgeLength at zero and leaves VectorsToOriginal and
            // VertexStrength null, so CreateAdjacencyMatrixUniform, which indexes
            // VectorsToOriginal for every point, needs the other constructor.
            BoundingBox.Init();
            foreach(IwVector3d pnt in points)
            {
                BoundingBox.AddPoint3d(pnt);
            }

            VertexPoints = points;
        }
        /// <summary>
        /// Takes ownership of points and vectorsToOriginal, since Dispose releases both of them.
        /// </summary>
        internal IwPointCloud(IwTArray<IwVector3d> points, IwTArray<IwTArray<IwVector3d>> vectorsToOriginal, double averageEdgeLength, IwTArray<double> optVertexStrength = null)
        {
            AverageEdgeLength = averageEdgeLength;
            VertexPoints = points;
            VectorsToOriginal = vectorsToOriginal;
            BoundingBox.Init();
            foreach (IwVector3d pnt in points)
            {
                BoundingBox.AddPoint3d(pnt);
            }
            VertexStrength = optVertexStrength;
        }

        public override string ToString()
        {
            return "Point Cloud Points = " + VertexPoints.Size + " Average Edge Length " + AverageEdgeLength;
        }

        internal int NumberOfVertices { get { return VertexPoints.Size; } }

        /// <summary>
        /// Releases the point array, the outer vector list along with every inner list, and the
        /// tree; each reference is nulled after release. base.Dispose runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (VertexPoints != null)
                    {
                        VertexPoints.Dispose();
                        VertexPoints = null;
                    }
                    if (VectorsToOriginal != null)
                    {
                        VectorsToOriginal.DisposeContents();
                        VectorsToOriginal.Dispose();
                        VectorsToOriginal = null;
                    }
                    if (m_boundingVolumeHierarchyTree != null)
                    {
                        m_boundingVolumeHierarchyTree.Dispose();
                        m_boundingVolumeHierarchyTree = null;
                    }
                }
            }
            base.Dispose(disposing);
        }

        internal void CreateBVHTree()
        {
            // Returns early when a tree already exists, so every caller that goes through
            // InitializeVertexGrid pays for the build only once.
            if (m_boundingVolumeHierarchyTree != null) return;
            m_boundingVolumeHierarchyTree = new IwBVHTree();
            IwBVHTreeNode topNode = new IwBVHTreeNode();
            m_boundingVolumeHierarchyTree.TopNode = topNode;
            topNode.m_tree = m_boundingVolumeHierarchyTree;
            topNode.m_boundingBox = new IwExtent3d();
            topNode.m_boundingBox.Init();

            int numprims = NumberOfVertices;
            IwVector3d[] quickAccess = VertexPoints.DataArray;
            IwExtent3d quickExtent = new IwExtent3d();
            // Each point goes in as a zero-size box tagged with its index; searches later read
            // that index back from each hit's m_meshFace.
            for (int i = 0; i < numprims; i++)
            {
                IwVector3d p = quickAccess[i];
                quickExtent.SetMinMax(p, p);
                m_boundingVolumeHierarchyTree.AddToSpatialTree(quickExtent, i, IwNodeGeometryType.IW_NODE_GEO_TYPE_DEFAULT);
            }
            // Builds the hierarchy using the surface area heuristic once all boxes have been
            // added.
            m_boundingVolumeHierarchyTree.BuildTreeWithSAH();
        }

        internal void InitializeVertexGrid()
        {
            CreateBVHTree();
        }

        /// <summary>
        /// Links each point to the points found in an axis-aligned box around it, resizing the box
        /// until it holds more than numberOfAdjacencies and fewer than twice that many points. Each
        /// edge is stored in both endpoints' lists, and the result keeps the original point
        /// numbering.
        /// </summary>
        internal IwAdjacencyMatrix CreateAdjacencyMatrixAddaptive(int numberOfAdjacencies)
        {
            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            InitializeVertexGrid();
            tim.ShowAndReStart("CreateAdjacencyMatrixAddaptive - InitializeVertexGrid");

            IwTArray<IwTArray<int>> adj = new IwTArray<IwTArray<int>>();
            adj.SetSize(NumberOfVertices);
            for (int j = 0; j < NumberOfVertices; j++)
            {
                adj[j] = new IwTArray<int>();
            }
            IwTArray<WeightedEdge> allEdges = new IwTArray<WeightedEdge>();

            int sizeOuterLoop = NumberOfVertices;
            int nbOfCores = Environment.ProcessorCount;

            // Splits the indices into contiguous ranges of about n / cores (at least 1), so each
            // task can reuse its own scratch arrays. The adjacency lists are shared, so they are
            // locked while being appended.
            Parallel.ForEach(Partitioner.Create(0, sizeOuterLoop, Math.Max(1, sizeOuterLoop / nbOfCores)), (range) =>
            {
                IwExtent3d quickExtent = new IwExtent3d();
                IwTArray<IwPointIndex> quickProximity = new IwTArray<IwPointIndex>();
                IwTArray<IwPointIndex> depthToGroup = new IwTArray<IwPointIndex>();
                IwTArray<IwBVHObject> fuzzyCloclestPoints = new IwTArray<IwBVHObject>();
                IwTArray<IwBVHObject> querryFullNeighboors = new IwTArray<IwBVHObject>();
                IwTArray<WeightedEdge> curUnion = new IwTArray<WeightedEdge>();
                // The starting radius is a millionth of the box diagonal. Because it is declared
                // per range, the radius that fitted one point becomes the starting radius for the
                // next point in the same range.
                double searchRadius = 1e-6 * BoundingBox.DiagonalVector.Length();

                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwVector3d point = VertexPoints[i];
                    quickProximity.ReSet();
                    fuzzyCloclestPoints.ReSet();

                    // Example with numberOfAdjacencies 6: a hit count of 3 doubles the radius; a
                    // count of 9 is accepted; a count of 15, or exactly 6, shrinks the radius by
                    // 0.9 and keeps those hits as a fallback. If a later shrink drops the count
                    // below 6, the loop ends with the stored fallback.
                    while (true)
                    {
                        quickExtent.SetMinMax(point, point);
                        quickExtent.ExpandAbsolute(searchRadius);
                        m_boundingVolumeHierarchyTree.GetObjectListInBox(quickExtent, querryFullNeighboors);
                        if (querryFullNeighboors.Size < numberOfAdjacencies)
                        {
                            if (fuzzyCloclestPoints.Size > 0) break;
                            // When the box already covers the whole cloud and still holds too few
                            // points, growing it cannot help, so all hits are taken; this ends the
                            // loop for clouds with fewer than numberOfAdjacencies points.
                            if (querryFullNeighboors.Size >= NumberOfVertices)
                            {
                                fuzzyCloclestPoints.Append(querryFullNeighboors);
                                break;
                            }
                            searchRadius *= 2;
                        }
                        else if (querryFullNeighboors.Size > numberOfAdjacencies && querryFullNeighboors.Size < (numberOfAdjacencies * 2))
                        {
                            fuzzyCloclestPoints.ReSet();
                            fuzzyCloclestPoints.Append(querryFullNeighboors);
                            break;
                        }
                        else
                        {
                            searchRadius *= 0.9;
                            fuzzyCloclestPoints.ReSet();
                            fuzzyCloclestPoints.Append(querryFullNeighboors);
                        }
                    }

                    // Only hits with a higher index are linked, so each pair is written once, by
                    // the lower point's task, into both lists. A pair is therefore linked only if
                    // the lower-indexed point's box found the higher one. The point itself is
                    // among the hits and is dropped by the same test.
                    for (int qf = 0; qf < fuzzyCloclestPoints.Size; qf++)
                    {
                        int adjId = fuzzyCloclestPoints[qf].m_meshFace;
                        if (adjId > i)
                        {
                            IwVector3d adjPnt = VertexPoints[adjId];
                            double distBetween = adjPnt.DistanceBetween(point);

                            // Locks are taken per list, because the other endpoint may belong to a
                            // range that another thread is processing.
                            lock (adj[adjId])
                            {
                                adj[adjId].Add(i);
                            }
                            lock (adj[i])
                            {
                                adj[i].Add(adjId);
                            }
                        }
                    }
                }
            });

            tim.ShowAndReStart("CreateAdjacencyMatrixAddaptive - Create Adjacencies");

            IwAdjacencyMatrix orig = new IwAdjacencyMatrix(VertexPoints, adj);

            tim.ShowAndReStart("CreateAdjacencyMatrixAddaptive - Compute Normals");
            return orig;
        }
        /// <summary>
        /// Returns original unchanged when it already has fewer than maximumVertexCount points.
        /// Otherwise it collapses repeatedly, feeding each result back in as a new cloud with radii
        /// grown by 1.5, until the point count is under the limit and twice the collapse radius
        /// exceeds targetEdgeSizeMax.
        /// </summary>
        internal IwAdjacencyMatrix ReduceToBelowCount(IwAdjacencyMatrix original, int maximumVertexCount, double targetEdgeSizeMax)
        {
            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            if (original.Points.Size < maximumVertexCount) return original;

            IwPointCloud PC = this;
            // Example: an average adjacency length of 1.0 gives a collapse radius of 0.6 and an
            // adjacency radius of 1.5, then 0.9 and 2.25, then 1.35 and 3.375. With
            // targetEdgeSizeMax 1.5, the first round fails the size test (1.2) and the second
            // passes it (1.8).
            double collapsingRadius = original.ComputeAverageAdjacencyLength() * 0.6;
            double adjacencyRadius = collapsingRadius * 2.5;
            
            while(true)
            {
                IwTArray<IwTArray<int>> adj = null; IwTArray<IwVector3d> points = null;
                IwTArray<double> weights = null;
                IwTArray<IwTArray<IwVector3d>> vectorsToOrigion = null;
                // The first pass runs on this cloud and later passes run on the collapsed clouds,
                // each of which carries the merged offset vectors and weights forward.
                PC.CreateAdjacencyMatrixUniform(adjacencyRadius, collapsingRadius, out adj, out points, out weights, out vectorsToOrigion);

                if(points.Size<maximumVertexCount && collapsingRadius*2 > targetEdgeSizeMax)
                {
                    IwAdjacencyMatrix newMat = new IwAdjacencyMatrix(points, adj, weights, vectorsToOrigion);
                    newMat.Normals = new IwTArray<IwVector3d>();

                    // Each output point's normal is the sum of the normal vectors gathered for it,
                    // scaled to unit length unless the sum is zero, in which case it stays zero.
                    for(int i=0; i< newMat.NormalVectorsAtPoints.Size; i++)
                    {
                        IwTArray<IwVector3d> norms = newMat.NormalVectorsAtPoints[i];
                        IwVector3d avgNorms = IwVector3d.Zero;
                        foreach(IwVector3d norm in norms)
                        {
                            avgNorms += norm;
                        }
                        avgNorms.UnitizeIfNonZero();
                        newMat.Normals.Add(avgNorms);
                    }
                    newMat.ComputeAverageAdjacencyLength();

                    tim.ShowAndReStart("ReduceToBelowCount total Time");
                    return newMat;
                }
                else
                {
                    // The new cloud records the adjacency radius as its average edge length.
                    PC = new IwPointCloud(points, vectorsToOrigion, adjacencyRadius, weights);
                    adjacencyRadius *= 1.5;
                    collapsingRadius *= 1.5;
                }
            }
        }
        /// <summary>
        /// Reaches the requested radii in stages. While the adjacency radius is over three times
        /// the current cloud's edge length, it collapses at 1.5 times that length on the first
        /// level and 2 times on later levels, links at 1.2 times the collapse radius, and continues
        /// on the result. The last cloud then gets one collapse at the requested radii.
        /// </summary>
        internal IwAdjacencyMatrix CreateAdjacencyMatrixProgressive(double radiusToCreateAdjacency, double radiusToCollapse)
        {
            IwTArray<IwTArray<int>> adj = null;IwTArray<IwVector3d> collapsedPnts = null;
            IwTArray<double> pointWeights = null;
            IwTArray<IwTArray<IwVector3d>> toOffset = null;
            IwTArray<IwPointCloud> iterativeCreation = new IwTArray<IwPointCloud>();
            try
            {
                int lvl = 0;
                IwPointCloud cur = this;
                // Example: edge length 1.0 with radii 10 and 5. Level 0 collapses at 1.5 and links
                // at 1.8, giving edge length 1.8. Since 10 > 5.4, level 1 collapses at 3.6 and
                // links at 4.32. Since 10 is not over 12.96, the loop stops, and the final call
                // uses 10 and 5.
                while (radiusToCreateAdjacency > 3 * cur.AverageEdgeLength)
                {
                    double iterativeMultiple = 2.0;
                    if (lvl == 0) iterativeMultiple = 1.5;
                    lvl++;
                    double adjRad = cur.AverageEdgeLength * iterativeMultiple * 1.2;
                    double collapseIteration = cur.AverageEdgeLength * iterativeMultiple;
                    // Stops staging once a stage would collapse farther than the final collapse
                    // radius.
                    if (collapseIteration > radiusToCollapse) break;
                    IwTArray<IwTArray<int>> lnAdj; IwTArray<IwVector3d> lnPts;
                    IwTArray<double> lnPntWeights;
                    IwTArray<IwTArray<IwVector3d>> lnVectorsToOffset;
                    cur.CreateAdjacencyMatrixUniform(adjRad, collapseIteration, out lnAdj, out lnPts, out lnPntWeights, out lnVectorsToOffset);
                    // Intermediate levels keep only their points, weights and offset vectors, so
                    // their links are released here.
                    lnAdj.DisposeContents();
                    // we don't care about the first radius size, the mapping doesn't need the results from the first one.
                    IwPointCloud curLvl = new IwPointCloud(lnPts, lnVectorsToOffset, adjRad, lnPntWeights);
                    // Only the newest level is held; the previous one is disposed once the next
                    // exists.
                    if (iterativeCreation.Size > 0)
                    {
                        iterativeCreation.DisposeContents();
                        iterativeCreation.ReSet();
                    }
                    iterativeCreation.Add(curLvl);
                    cur = curLvl;
                }
                cur.CreateAdjacencyMatrixUniform(radiusToCreateAdjacency, radiusToCollapse, out adj, out collapsedPnts, out pointWeights, out toOffset);
            }
            finally
            {
                // Runs after the final collapse and also on exceptions, disposing the last staged
                // cloud. This cloud itself is never in the list, so it is not disposed.
                iterativeCreation.DisposeContents();
                iterativeCreation.ReSet();
            }

            return new IwAdjacencyMatrix(collapsedPnts, adj, pointWeights, toOffset);
        }

        /// <summary>
        /// An edge between two point indices, ordered by its weight. CreateAdjacencyMatrixUniform
        /// sets the weight to the distance between the points; the two-argument constructor leaves
        /// it at zero.
        /// </summary>
        class WeightedEdge : IComparable<WeightedEdge>
        {
            internal int V1; internal int V2;
            double weight;
            internal WeightedEdge(int v1, int v2)
            {
                V1 = v1; V2 = v2;
            }
            internal WeightedEdge(int v1, int v2, double _weight)
            {
                V1 = v1; V2 = v2;
                weight = _weight;
            }
            public int CompareTo(WeightedEdge other)
            {
                return weight.CompareTo(other.weight);
            }
        }

        /// <summary>
        /// Links every pair within radiusToCreateAdjacency, then merges points joined by edges no
        /// longer than radiusToCollapse into groups. It returns one averaged point, weight, offset
        /// list and adjacency list per group. The outputs are assigned only at the end, and the
        /// cloud needs VectorsToOriginal set.
        /// </summary>
        internal IwStatus CreateAdjacencyMatrixUniform(double radiusToCreateAdjacency, double radiusToCollapse,
            out IwTArray<IwTArray<int>> collapsedAdjacency, out IwTArray<IwVector3d> collapsedPoints,
            out IwTArray<double> pointWeights, out IwTArray<IwTArray<IwVector3d>> collapsedVectorsToOffset)
        {
            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            collapsedAdjacency = null;
            collapsedPoints = null;
            pointWeights = null;
            collapsedVectorsToOffset = null;
           
            InitializeVertexGrid();

            tim.ShowAndReStart("CreateAdjacencyMatrixUniform - InitializeVertexGrid");

            IwTArray<IwTArray<int>> adj = new IwTArray<IwTArray<int>>();
            adj.SetSize(NumberOfVertices);
            for (int j = 0; j < NumberOfVertices; j++)
            {
                adj[j] = new IwTArray<int>();
            }
            // Collapse candidates are filed by length into 1000 buckets spanning 0 to
            // radiusToCollapse, so each bucket only needs to order the edges within its own slice
            // of lengths.
            IwDoubleBucketSort<WeightedEdge> collapseBucketSort = new IwDoubleBucketSort<WeightedEdge>(new IwExtent1d(0.0, radiusToCollapse), 1000);

            int sizeOuterLoop = NumberOfVertices;
            int nbOfCores = Environment.ProcessorCount;

            Parallel.ForEach(Partitioner.Create(0, sizeOuterLoop, Math.Max(1, sizeOuterLoop / nbOfCores)), (range) =>
            {
                IwExtent3d quickExtent = new IwExtent3d();
                IwTArray<IwPointIndex> quickProximity = new IwTArray<IwPointIndex>();
                IwTArray<IwBVHObject> depthToGroup = new IwTArray<IwBVHObject>();
                IwTArray<WeightedEdge> curUnion = new IwTArray<WeightedEdge>();

                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwVector3d point = VertexPoints[i];
                    quickExtent.SetMinMax(point, point);
                    // The box, expanded by 1.1 times the radius, is only a coarse filter; the
                    // exact distance test below decides which hits become edges.
                    quickExtent.ExpandAbsolute(radiusToCreateAdjacency * 1.1);

                    m_boundingVolumeHierarchyTree.GetObjectListInBox(quickExtent, depthToGroup);
                    for (int j = 0; j < depthToGroup.Size; j++)
                    {
                        int adjId = depthToGroup[j].m_meshFace;
                        // Each pair is handled once, by its lower index, so V1 is less than V2 and
                        // each collapse edge enters the buckets once.
                        if (adjId > i)
                        {
                            IwVector3d adjPnt = VertexPoints[adjId];
                            double distBetween = adjPnt.DistanceBetween(point);
                            if (distBetween > radiusToCreateAdjacency) continue;

                            WeightedEdge cur = new WeightedEdge(i, adjId, distBetween);

                            // Every collapse candidate also stays an ordinary link, so merged
                            // points keep their links to points outside their group.
                            if (distBetween <= radiusToCollapse)
                            {
                                collapseBucketSort.ThreadSafeAdd(cur, distBetween);
                            }
                            lock (adj[adjId])
                            {
                                adj[adjId].Add(i);
                            }
                            lock (adj[i])
                            {
                                adj[i].Add(adjId);
                            }
                        }
                    }
                }

            }
            );
            tim.ShowAndReStart("CreateAdjacencyMatrixUniform - Create Initial Adjacency Relationships");

            // Buckets are independent, so each one is sorted in parallel; empty and single-edge
            // buckets need no sort.
            Parallel.ForEach(collapseBucketSort.Buckets, bucket =>
            {
               if (bucket.Size > 1)
                {
                    bucket.SetSizeExact(bucket.Size);
                    Array.Sort(bucket.DataArray);
                }
            });

            tim.ShowAndReStart("CreateAdjacencyMatrixUniform - Sort BUCKETS Number Collapses= " + collapseBucketSort.Size);
            // Each point starts as its own set. VertexStrength, which may be null, is passed to
            // the sets, and GetAveragePoint and GetPointWeight below read back each set's combined
            // position and weight.
            IwDisjointSets disjoint = new IwDisjointSets(NumberOfVertices, VertexPoints, VertexStrength);

            // Unions run sequentially, walking the buckets and their sorted edges in order.
            // Because each union moves a set's average point, the outcome depends on this order.
            foreach(var bucket in collapseBucketSort.Buckets)
            {
                for (int i = 0; i < bucket.Size; i++)
                {
                    WeightedEdge curEdge = bucket[i];
                    if (curEdge.V1 != curEdge.V2)
                    {
                        if (curEdge.V1 > curEdge.V2) IwMath.Swap(ref curEdge.V1, ref curEdge.V2);
                        int gp1 = disjoint.Find(curEdge.V1);
                        int gp2 = disjoint.Find(curEdge.V2);

                        // Comparing set averages rather than the two points stops chains of short
                        // edges from pulling far-apart points into one group. For example, if
                        // points at 0 and 0.8 have merged with average 0.4, an edge from 0.8 to
                        // 1.6 compares 0.4 with 1.6, a gap of 1.2, and is skipped when
                        // radiusToCollapse is 1.
                        double averageDistance = disjoint.GetAveragePoint(gp1).DistanceBetween(disjoint.GetAveragePoint(gp2));
                        if (averageDistance > radiusToCollapse)
                            continue; //This can get expensive
                        else
                            disjoint.Union(curEdge.V1, curEdge.V2);
                    }
                }
            }
                
            collapseBucketSort.Dispose();
            tim.ShowAndReStart("CreateAdjacencyMatrixUniform - create Disjoint Sets");

            // First pass: rewrites each list in terms of set roots, dropping links inside the
            // point's own set and dropping duplicates.
            IwTArray<int> tmpAdjacency = new IwTArray<int>();
            for (int i = 0; i < NumberOfVertices; i++)
            {
                int index = disjoint.FindPath(i);
                IwTArray<int> curArray = adj[i];

                tmpAdjacency.ReSet();
                for (int j = 0; j < curArray.Size; j++)
                {
                    var adjIndex = disjoint.FindPath(curArray[j]);
                    if (index != adjIndex)
                        tmpAdjacency.AddUnique(disjoint.FindPath(curArray[j]));
                }
                curArray.ReSet();
                curArray.Append(tmpAdjacency);
            }
            // Second pass: folds each non-root member's links into its root's list, skipping the
            // root itself, then frees the member's list, so only roots keep a non-null list.
            for (int i = 0; i < NumberOfVertices; i++)
            {
                int index = disjoint.FindPath(i);
                if (i != index)
                {
                    IwTArray<int> mainVals = adj[index]; IwTArray<int> aiiAdjs = adj[i];
                    for(int j=0; j<aiiAdjs.Size; j++)
                    {
                        int adjVal = aiiAdjs[j];
                        if (adjVal == index) continue;
                        mainVals.AddUnique(adjVal);
                    }
                    adj[i].Dispose();
                    adj[i] = null;
                }
            }

            tim.ShowAndReStart("CreateAdjacencyMatrixUniform - Collapse Adjacency and Find Infinite Ununioned Values");

            // Marks only the lowest-index member of each set with the set's root; all other
            // entries stay -1.
            IwTArray<int> subsetToPointAdj = new IwTArray<int>();
            subsetToPointAdj.SetSize(NumberOfVertices);
            for (int i = 0; i < NumberOfVertices; i++)
            {
                subsetToPointAdj[i] = -1;
            }
            Dictionary<int, int> pntHasBeenAdded = new Dictionary<int, int>();
            for (int i = 0; i < NumberOfVertices; i++)
            {
                int findalValue = disjoint.FindPath(i);
                if (!pntHasBeenAdded.ContainsKey(findalValue))
                {
                    pntHasBeenAdded.Add(findalValue, i);
                    subsetToPointAdj[i] = findalValue;
                }
            }

            // Collects one root per set, in the order of each set's lowest member index; a root's
            // position here becomes its index in every output array.
            IwTArray<int> rootParents = new IwTArray<int>();
            for (int i = 0; i < NumberOfVertices; i++)
            {
                int findalValue = disjoint.FindPath(i);
                if (adj[findalValue] != null && subsetToPointAdj[i] >= 0)
                    rootParents.Add(subsetToPointAdj[i]);
            }

            Dictionary<int, int> pointIndexAdjacency = new Dictionary<int, int>();
            int size = rootParents.Size;
            for (int i = 0; i < rootParents.Size; i++)
            {
                pointIndexAdjacency.Add(rootParents[i], i);
            }

            pointWeights = new IwTArray<double>();
            collapsedPoints = new IwTArray<IwVector3d>();
            collapsedVectorsToOffset = new IwTArray<IwTArray<IwVector3d>>();
            collapsedPoints.SetSize(size);
            collapsedVectorsToOffset.SetSize(size);
            pointWeights.SetSize(size);

            IwTArray<int> allMembers = new IwTArray<int>();
            for (int i = 0; i < rootParents.Size; i++)
            {
                int parentIndex = disjoint.FindPath(rootParents[i]);
                IwVector3d pnt = disjoint.GetAveragePoint(parentIndex);
                collapsedPoints[i] = pnt;
                pointWeights[i] = disjoint.GetPointWeight(parentIndex);
                //Find All Children of Root...
                IwTArray<IwVector3d> accumulatedVectors = new IwTArray<IwVector3d>();
                collapsedVectorsToOffset[i] = null;
                // Gathers every member of the set and concatenates their VectorsToOriginal lists,
                // unchanged, into the group's list.
                disjoint.FindAllInSet(parentIndex, allMembers);
                for (int j = 0; j < allMembers.Size; j++)
                {
                    int membervec = allMembers[j];
                    IwTArray<IwVector3d> curCollapse = VectorsToOriginal[membervec];
                    accumulatedVectors.Append(curCollapse);
                }
                collapsedVectorsToOffset[i] = accumulatedVectors;
            }
            Dictionary<int, int> pointsToCollapsedIndex = new Dictionary<int, int>();
            IwTArray<IwTArray<int>> collapsedAdjacencies = new IwTArray<IwTArray<int>>();
            collapsedAdjacencies.SetSize(size);
            // Each root's list moves into its output slot, and the root maps to that slot. The
            // lists now hold only root indices, so these root entries are the ones the reindex
            // below reads.
            for (int i=0; i<NumberOfVertices; i++)
            {
                int padIndex = disjoint.FindPath(i);
                if(adj[padIndex] == null) // Did not work because it does not exist as a possible connection
                {
                    pointsToCollapsedIndex.Add(i, -1);
                }
                else if (adj[i] != null) //not collapsed
                {
                    pointsToCollapsedIndex.Add(i, pointIndexAdjacency[padIndex]);
                    collapsedAdjacencies[pointIndexAdjacency[padIndex]] = adj[i];
                    adj[i] = null;
                }
            }
            // Replaces every root index in the moved lists with its output index, giving adjacency
            // over collapsedPoints.
            for(int i=0; i<collapsedAdjacencies.Size; i++)
            {
                IwTArray<int> curAdjacency = collapsedAdjacencies[i];
                for(int j=0; j<curAdjacency.Size; j++)
                {
                    int reindexValue = pointsToCollapsedIndex[curAdjacency[j]];
                    curAdjacency[j] = reindexValue;
                }
            }
            collapsedAdjacency = collapsedAdjacencies;
            tim.ShowAndReStart("CreateAdjacencyMatrixUniform - Collapse Adjacency");
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// When normals are given, draws each point's normal as a yellow tick 0.003 long, and draws
        /// a black line from each linked point to each neighbour. pnts and normals are indexed like
        /// adj, and a link stored in both lists is drawn twice.
        /// </summary>
        public static void DrawAdjacency(IwTArray<IwTArray<int>> adj, IwTArray<IwVector3d> pnts, IwTArray<IwVector3d> normals = null)
        {
            Gfx.Black();
            for (int i = 0; i < adj.Size; i++)
            {
                Gfx.Yellow();
                if (normals != null) Gfx.DrawLine(pnts[i], pnts[i] + 0.003 * normals[i]);
                Gfx.Black();
                IwTArray<int> curAdjacency = adj[i];
                if (curAdjacency == null || curAdjacency.Size <= 0) continue;
                IwVector3d pnt = pnts[i];
                pnt.Draw();
                for (int j = 0; j < curAdjacency.Size; j++)
                {
                    int index = curAdjacency[j];
                    IwVector3d adjPnt = pnts[index];
                    Gfx.DrawLine(pnt, adjPnt);
                }
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Works like the other overload, but draws each point's offset vectors in yellow instead
        /// of a normal.
        /// </summary>
        public static void DrawAdjacency(IwTArray<IwTArray<int>> adj, IwTArray<IwVector3d> pnts, IwTArray<IwTArray<IwVector3d>> toCollapsed)
        {
            Gfx.Black();
            for (int i = 0; i < adj.Size; i++)
            {
                Gfx.Yellow();
                if(toCollapsed != null)
                {
                    IwTArray<IwVector3d> curCollapsed = toCollapsed[i];
                    if (curCollapsed != null)
                        foreach (IwVector3d vec in curCollapsed)
                            Gfx.DrawLine(pnts[i], (pnts[i] + vec));
                }
                Gfx.Black();
                IwTArray<int> curAdjacency = adj[i];
                if (curAdjacency == null || curAdjacency.Size <= 0)  continue;
                IwVector3d pnt = pnts[i];
                pnt.Draw();
                for (int j = 0; j < curAdjacency.Size; j++)
                {
                    int index = curAdjacency[j];
                    IwVector3d adjPnt = pnts[index];
                    Gfx.DrawLine(pnt, adjPnt);
                }
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Sorts points into colours by exact strength value: 1.0 (or no strengths at all) is
        /// black, 1000.0 is cyan and 100000.0 is red, and points with any other strength are not
        /// drawn. With type 1 it also draws every offset vector from its point in cyan, which needs
        /// VectorsToOriginal.
        /// </summary>
        public void Draw( int type = 0 )
        {
            IwTArray<IwVector3d> pntsTrue = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pntsTrim = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pntsSpec = new IwTArray<IwVector3d>();
            for (int i=0; i< VertexPoints.Size; i++)
            {
                double strength = VertexStrength != null ? VertexStrength[i] : 1.0;
                if (strength == 1.0)
                {
                    pntsSpec.Add(VertexPoints[i]);
                }
                else if (strength == 1000.0)
                {
                    pntsTrue.Add(VertexPoints[i]);
                }
                else if (strength == 100000.0)
                {
                    pntsTrim.Add(VertexPoints[i]);
                }
            }
            Gfx.Black();
            IwVector3d.DrawPointArray(pntsSpec);
            Gfx.Cyan();
            IwVector3d.DrawPointArray(pntsTrue);
            Gfx.Red();
            IwVector3d.DrawPointArray(pntsTrim);
            if (type == 1)
            {
                Gfx.Cyan();
                double dist = BoundingBox.DiagonalVector.Length() / 200;
                for (int i = 0; i < VertexPoints.Size; i++)
                {
                    foreach (IwVector3d vec in VectorsToOriginal[i])
                    {
                        Gfx.DrawLine(VertexPoints[i], VertexPoints[i] + vec);
                    }
                }
            }
            Gfx.Show(false);
        }
    }
}
