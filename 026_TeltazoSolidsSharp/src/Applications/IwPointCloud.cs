/*
 * Builds neighbour graphs over a set of 3D points and coarsens the set by merging nearby points.
 * Each point goes into a bounding-volume tree as a zero-size box that carries its index. The tree
 * is built on first use and reused afterwards. CreateAdjacencyMatrixAddaptive gives each vertex a
 * neighbourhood sized to a target count. CreateAdjacencyMatrixUniform links pairs within a radius,
 * merges short edges through disjoint sets, and returns collapsed points, weights, offset lists
 * and renumbered neighbour lists. CreateAdjacencyMatrixProgressive and ReduceToBelowCount feed
 * that output into new clouds and run the uniform pass again at growing radii.
 */
namespace Teltazo.SolidsSharp.Applications
{
    using Teltazo.SolidsSharp.Performance;
    using Teltazo.SolidsSharp.Core;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Holds one integer index in a reference object whose Value can be changed after construction.
    /// </summary>
    internal class IwPointIndex
    {
        internal int Value { get; set; }

        internal IwPointIndex(int val)
        {
            this.Value = val;
        }
    }

    /// <summary>
    /// Holds a point set together with its bounding box, optional per-vertex offset lists and
    /// strengths, and a spatial tree. The tree is built once, on the first adjacency query.
    /// </summary>
    internal class IwPointCloud : IwAObject
    {
        /// <summary>
        /// Covers the points given to the constructor. The adaptive search scales its starting
        /// radius from this box's diagonal.
        /// </summary>
        internal IwExtent3d BoundingBox;
        /// <summary>
        /// Stays null until CreateBVHTree runs. Each leaf carries the index of its vertex, which
        /// queries read back through m_meshFace.
        /// </summary>
        private IwBVHTree m_boundingVolumeHierarchyTree;

        /// <summary>
        /// Holds one list of vectors per vertex. CreateAdjacencyMatrixUniform reads the entry of
        /// every vertex and joins the lists of merged vertices, so this must have an entry for each
        /// vertex before that call.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> VectorsToOriginal { get; set; }

        internal IwTArray<IwVector3d> VertexPoints { get; set; }

        /// <summary>
        /// Optional per-vertex weights, passed to the disjoint sets during collapse and used by
        /// Draw to pick colours. It may be null.
        /// </summary>
        private IwTArray<double> VertexStrength { get; set; }
        /// <summary>
        /// Set only by the second constructor. The progressive loop compares it with the requested
        /// radius to decide whether another coarsening stage is needed.
        /// </summary>
        internal double AverageEdgeLength { get; set; }

        /// <summary>
        /// Keeps the given array itself, and Dispose disposes it, so the cloud owns it.
        /// AverageEdgeLength stays 0 and VectorsToOriginal stays null here.
        /// </summary>
        internal IwPointCloud(IwTArray<IwVector3d> points)
        {
            this.BoundingBox = new IwExtent3d();
            this.BoundingBox.Init();
            foreach (IwVector3d point in points)
            {
                this.BoundingBox.AddPoint3d(point);
            }

            this.VertexPoints = points;
        }

        /// <summary>
        /// Takes ownership of points and vectorsToOriginal, which Dispose releases. The strength
        /// array is stored but never disposed by this class.
        /// </summary>
        internal IwPointCloud(IwTArray<IwVector3d> points, IwTArray<IwTArray<IwVector3d>> vectorsToOriginal, double averageEdgeLength, IwTArray<double> optVertexStrength = null)
        {
            this.AverageEdgeLength = averageEdgeLength;
            this.VertexPoints = points;
            this.VectorsToOriginal = vectorsToOriginal;
            this.BoundingBox = new IwExtent3d();
            this.BoundingBox.Init();
            foreach (IwVector3d point in points)
            {
                this.BoundingBox.AddPoint3d(point);
            }

            this.VertexStrength = optVertexStrength;
        }

        public override string ToString()
        {
            return "Point Cloud Points = " + this.VertexPoints.Size.ToString() + " Average Edge Length " + this.AverageEdgeLength.ToString();
        }

        internal int NumberOfVertices => this.VertexPoints.Size;

        /// <summary>
        /// Releases the points, each offset list and then its container, and the tree, setting each
        /// to null. VertexStrength is left alone, and the IsDisposed guard makes a second call do
        /// nothing here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    if (this.VertexPoints != null)
                    {
                        this.VertexPoints.Dispose();
                        this.VertexPoints = null;
                    }

                    if (this.VectorsToOriginal != null)
                    {
                        this.VectorsToOriginal.DisposeContents();
                        this.VectorsToOriginal.Dispose();
                        this.VectorsToOriginal = null;
                    }

                    if (this.m_boundingVolumeHierarchyTree != null)
                    {
                        this.m_boundingVolumeHierarchyTree.Dispose();
                        this.m_boundingVolumeHierarchyTree = null;
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns at once if a tree already exists, so points changed after the first build are
        /// not re-indexed. Each point is added as a box whose min and max both equal the point,
        /// tagged with its index i. The tree is then built over all of them.
        /// </summary>
        internal void CreateBVHTree()
        {
            if (this.m_boundingVolumeHierarchyTree != null)
            {
                return;
            }

            this.m_boundingVolumeHierarchyTree = new IwBVHTree();
            IwBVHTreeNode topNode = new IwBVHTreeNode();
            this.m_boundingVolumeHierarchyTree.TopNode = topNode;
            topNode.m_tree = this.m_boundingVolumeHierarchyTree;
            topNode.m_bBox = new IwExtent3d();
            topNode.m_bBox.Init();

            int numPts = this.NumberOfVertices;
            IwVector3d[] points = this.VertexPoints.DataArray;
            IwExtent3d veBox = new IwExtent3d();
            for (int i = 0; i < numPts; i++)
            {
                IwVector3d pt = points[i];
                veBox.SetMinMax(pt, pt);
                this.m_boundingVolumeHierarchyTree.AddToSpatialTree(veBox, i, IwNodeGeometryType.Unknown);
            }

            this.m_boundingVolumeHierarchyTree.BuildTreeWithSAH();
        }

        /// <summary>
        /// Only builds the spatial tree. Every adjacency method calls this first so the tree exists
        /// before the parallel queries read it.
        /// </summary>
        internal void InitializeVertexGrid()
        {
            this.CreateBVHTree();
        }

        /// <summary>
        /// Each vertex gets neighbours from a box whose radius is tuned until it holds a target
        /// number of hits, and each hit is linked in both directions. The lists then go into an
        /// IwAdjacencyMatrix.
        /// </summary>
        internal IwAdjacencyMatrix CreateAdjacencyMatrixAddaptive(int numberOfAdjacencies)
        {
            HiPerfTimer time;
            time = new HiPerfTimer();
            time.Start();
            this.InitializeVertexGrid();
            time.ShowAndReStart("CreateAdjacencyMatrixAddaptive - InitializeVertexGrid");
            IwTArray<IwTArray<int>> adj;
            adj = new IwTArray<IwTArray<int>>();
            // One list per vertex is allocated before the parallel loop, so worker threads only
            // lock and append and never create list slots.
            adj.SetSize(this.NumberOfVertices);
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                adj[i] = new IwTArray<int>();
            }

            int entities = this.NumberOfVertices;
            int processorCount = Environment.ProcessorCount;
            // Splits the vertex indices into contiguous ranges of about entities / processorCount
            // each. Math.Max keeps the range size at least 1 when there are fewer vertices than
            // processors, since Partitioner.Create rejects a size of zero.
            Parallel.ForEach(Partitioner.Create(0, entities, Math.Max(1, entities / processorCount)), (range) =>
            {
                IwExtent3d veBox;
                veBox = new IwExtent3d();
                // These scratch arrays belong to one range and are reused for each vertex in it,
                // so no two threads share them.
                IwTArray<IwPointIndex> existingAdjacencies = new IwTArray<IwPointIndex>();
                IwTArray<IwBVHObject> allBoxes = new IwTArray<IwBVHObject>();
                IwTArray<IwBVHObject> boxes = new IwTArray<IwBVHObject>();
                // The radius is set once per range, not once per vertex. Each vertex therefore
                // starts from the radius the previous vertex in the same range ended with. For
                // example, with a 10-unit diagonal the first vertex starts at 1e-5, and with a
                // target of 8 it doubles until its box holds at least 2 points, while a later
                // vertex begins at whatever radius that search settled on.
                double TwoEdgeTolerance = 1e-06 * this.BoundingBox.DiagonalVector.Length();
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwVector3d vertex = this.VertexPoints[i];
                    existingAdjacencies.ReSet();
                    allBoxes.ReSet();
                    // Grows or shrinks the query box until it holds more than numberOfAdjacencies
                    // hits and fewer than twice that. A count below target doubles the radius, and
                    // one at or above twice the target scales it by 0.9. Once a too-large result
                    // has been kept, the next too-small result stops the loop and the last kept
                    // list stands. A hit count exactly equal to numberOfAdjacencies takes the
                    // shrink path, except that a box holding only the vertex itself counts as too
                    // small. A box that already holds every vertex is taken as it is.
                    while (true)
                    {
                        // The box is reset to the bare vertex on each pass before expanding, so
                        // the radius sets its size directly instead of adding to the previous
                        // pass.
                        veBox.SetMinMax(vertex, vertex);
                        veBox.ExpandAbsolute(TwoEdgeTolerance);
                        // The vertex's own zero-size box always lies inside its query box, so the
                        // hit count includes the vertex itself. That is why a count of 1 is
                        // treated as too small.
                        this.m_boundingVolumeHierarchyTree.GetObjectListInBox(veBox, boxes);
                        if (boxes.Size < numberOfAdjacencies || boxes.Size <= 1)
                        {
                            if (allBoxes.Size > 0)
                            {
                                break;
                            }

                            if (boxes.Size >= this.NumberOfVertices)
                            {
                                allBoxes.Append(boxes);
                                break;
                            }

                            TwoEdgeTolerance *= 2;
                            continue;
                        }

                        if (boxes.Size > numberOfAdjacencies && boxes.Size < (numberOfAdjacencies * 2))
                        {
                            allBoxes.ReSet();
                            allBoxes.Append(boxes);
                            break;
                        }

                        TwoEdgeTolerance *= 0.9;
                        allBoxes.ReSet();
                        allBoxes.Append(boxes);
                    }

                    // Boxes differ per vertex, so a pair may be seen from only one end; each hit
                    // adds the edge to both lists, and AddUnique drops the repeat when both ends
                    // see it. Each list is locked because another partition may append to it at
                    // the same time.
                    for (int a = 0; a < allBoxes.Size; a++)
                    {
                        // m_meshFace carries the vertex index given to AddToSpatialTree. Self hits
                        // are skipped so no vertex lists itself.
                        int otherIndex = allBoxes[a].m_meshFace;
                        if (otherIndex != i)
                        {
                            lock (adj[otherIndex])
                            {
                                adj[otherIndex].AddUnique(i);
                            }

                            lock (adj[i])
                            {
                                adj[i].AddUnique(otherIndex);
                            }
                        }
                    }
                }
            });
            time.ShowAndReStart("CreateAdjacencyMatrixAddaptive - Create Adjacencies");
            IwAdjacencyMatrix adjacencyMatrix;
            // Wraps the shared point array and the finished lists. The matrix receives the cloud's
            // own VertexPoints, not a copy made here.
            adjacencyMatrix = new IwAdjacencyMatrix(this.VertexPoints, adj);
            time.ShowAndReStart("CreateAdjacencyMatrixAddaptive - Compute Normals");
            return adjacencyMatrix;
        }

        /// <summary>
        /// Returns the input matrix unchanged when it already has fewer points than
        /// maximumVertexCount. Otherwise it collapses repeatedly, growing both radii by 1.5 per
        /// round. A round is accepted only when the point count is under the limit and twice the
        /// collapse radius exceeds targetEdgeSizeMax, so coarsening can continue after the count is
        /// already low enough.
        /// </summary>
        internal IwAdjacencyMatrix ReduceToBelowCount(IwAdjacencyMatrix original, int maximumVertexCount, double targetEdgeSizeMax)
        {
            HiPerfTimer time;
            time = new HiPerfTimer();
            time.Start();
            if (original.Points.Size < maximumVertexCount)
            {
                return original;
            }

            // For an average adjacency length of 1, the collapse radius starts at 0.6 and the link
            // radius at 1.5. The next rounds use 0.9 and 2.25, then 1.35 and 3.375.
            double avgLength = original.ComputeAverageAdjacencyLength() * 0.6;
            double newLength = avgLength * 2.5;
            // The first round runs on this cloud, so its VectorsToOriginal must be set.
            IwPointCloud cloud = this;
            while (true)
            {
                IwTArray<IwTArray<int>> newAdj = null;
                IwTArray<IwVector3d> newPoints = null;
                IwTArray<double> optVertexStrength = null;
                IwTArray<IwTArray<IwVector3d>> toCollapsed = null;
                cloud.CreateAdjacencyMatrixUniform(newLength, avgLength, out newAdj, out newPoints, out optVertexStrength, out toCollapsed);
                if (newPoints.Size < maximumVertexCount && (avgLength * 2) > targetEdgeSizeMax)
                {
                    IwAdjacencyMatrix matrix = new IwAdjacencyMatrix(newPoints, newAdj, optVertexStrength, toCollapsed);
                    matrix.Normals = new IwTArray<IwVector3d>();
                    // Each point's normal is the sum of its normal vectors, made unit length. A
                    // point whose vectors cancel or whose list is empty keeps the zero vector.
                    for (int a = 0; a < matrix.NormalVectorsAtPoints.Size; a++)
                    {
                        IwTArray<IwVector3d> vectors = matrix.NormalVectorsAtPoints[a];
                        IwVector3d om = IwVector3d.Zero;
                        foreach (IwVector3d d in vectors)
                        {
                            om += d;
                        }

                        om.UnitizeIfNonZero();
                        matrix.Normals.Add(om);
                    }

                    matrix.ComputeAverageAdjacencyLength();
                    time.ShowAndReStart("ReduceToBelowCount total Time");
                    return matrix;
                }

                // The next round works on the collapsed output, recording the link radius just
                // used as its average edge length.
                cloud = new IwPointCloud(newPoints, toCollapsed, newLength, optVertexStrength);
                newLength *= 1.5;
                avgLength *= 1.5;
            }
        }

        /// <summary>
        /// Coarsens in stages while the requested link radius exceeds three times the current
        /// average edge length. The first stage collapses at 1.5 times that length and later stages
        /// at 2 times, each linking at 1.2 times its collapse radius. For example, with an average
        /// of 1, a link radius of 10 and a collapse radius of 5, stage one uses 1.5 and 1.8, stage
        /// two uses 3.6 and 4.32, and since 10 is not above 12.96 the final pass runs on that cloud
        /// with 10 and 5.
        /// </summary>
        internal IwAdjacencyMatrix CreateAdjacencyMatrixProgressive(double radiusToCreateAdjacency, double radiusToCollapse)
        {
            IwTArray<IwTArray<int>> adj = null;
            IwTArray<IwVector3d> points = null;
            IwTArray<double> pointWeights = null;
            IwTArray<IwTArray<IwVector3d>> collapsedVectorsToOffset = null;

            IwTArray<IwPointCloud> intermediate;
            intermediate = new IwTArray<IwPointCloud>();
            try
            {
                int loop = 0;
                IwPointCloud current = this;

                while (radiusToCreateAdjacency > 3 * current.AverageEdgeLength)
                {
                    double factorA;
                    factorA = 2;
                    if (loop == 0)
                    {
                        factorA = 1.5;
                    }

                    loop++;
                    double factorB = current.AverageEdgeLength * factorA * 1.2;
                    double factorC = current.AverageEdgeLength * factorA;
                    // A stage whose collapse radius would pass the final collapse radius is
                    // skipped. The final pass then runs on the current cloud as it is.
                    if (factorC > radiusToCollapse)
                    {
                        break;
                    }

                    IwTArray<IwTArray<int>> intAdjacency;
                    IwTArray<IwVector3d> intPoints;
                    IwTArray<double> intPointWeights;
                    IwTArray<IwTArray<IwVector3d>> intCollapsedVectorsToOffset;
                    current.CreateAdjacencyMatrixUniform(factorB, factorC, out intAdjacency, out intPoints, out intPointWeights, out intCollapsedVectorsToOffset);
                    // Only points, weights and offset lists carry into the next stage. Its
                    // neighbour lists are thrown away because the next stage rebuilds them at a
                    // larger radius.
                    intAdjacency.DisposeContents();
                    IwPointCloud intCloud = new IwPointCloud(intPoints, intCollapsedVectorsToOffset, factorB, intPointWeights);
                    // Only the newest stage cloud is held. The previous stage is disposed once the
                    // new one has been built from it.
                    if (intermediate.Size > 0)
                    {
                        intermediate.DisposeContents();
                        intermediate.ReSet();
                    }

                    intermediate.Add(intCloud);
                    current = intCloud;
                }

                current.CreateAdjacencyMatrixUniform(radiusToCreateAdjacency, radiusToCollapse, out adj, out points, out pointWeights, out collapsedVectorsToOffset);
            }
            finally
            {
                // Disposes the last stage cloud even if a pass throws. This cloud itself never
                // enters the list, so it is never disposed here.
                intermediate.DisposeContents();
                intermediate.ReSet();
            }

            IwAdjacencyMatrix matrix = new IwAdjacencyMatrix(points, adj, pointWeights, collapsedVectorsToOffset);
            return matrix;
        }

        /// <summary>
        /// Runs in five phases. First it links every pair within radiusToCreateAdjacency and
        /// collects the pairs that also lie within radiusToCollapse. Then it sorts those candidates
        /// within each bucket, merges them through disjoint sets, and folds each set's neighbour
        /// lists into one. Last it renumbers the surviving sets from 0 and builds the outputs. In
        /// the shown code it only returns Success.
        /// </summary>
        internal IwStatus CreateAdjacencyMatrixUniform(double radiusToCreateAdjacency, double radiusToCollapse, out IwTArray<IwTArray<int>> collapsedAdjacency, out IwTArray<IwVector3d> collapsedPoints, out IwTArray<double> pointWeights, out IwTArray<IwTArray<IwVector3d>> collapsedVectorsToOffset)
        {
            HiPerfTimer time;
            time = new HiPerfTimer();
            time.Start();
            // Out parameters must be assigned before any return, so all four start as null.
            collapsedAdjacency = null;
            collapsedPoints = null;
            pointWeights = null;
            collapsedVectorsToOffset = null;
            this.InitializeVertexGrid();
            time.ShowAndReStart("CreateAdjacencyMatrixUniform - InitializeVertexGrid");
            IwTArray<IwTArray<int>> adj;
            adj = new IwTArray<IwTArray<int>>();
            adj.SetSize(this.NumberOfVertices);
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                adj[i] = new IwTArray<int>();
            }

            // Collects collapse candidates by edge length, over the range 0 to radiusToCollapse,
            // in 1000 buckets. The parallel loop adds to it through ThreadSafeAdd.
            IwDoubleBucketSort<WeightedEdge> collapseBucketSort =
new IwDoubleBucketSort<WeightedEdge>(new IwExtent1d(0, radiusToCollapse), 1000);
            int entities = this.NumberOfVertices;
            int processorCount = Environment.ProcessorCount;
            Parallel.ForEach(Partitioner.Create(0, entities, Math.Max(1, entities / processorCount)), (range) =>
            {
                IwExtent3d veBox;
                veBox = new IwExtent3d();
                IwTArray<IwBVHObject> allBoxes = new IwTArray<IwBVHObject>();
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwVector3d vertex = this.VertexPoints[i];
                    veBox.SetMinMax(vertex, vertex);
                    // The box query is axis-aligned and the exact distance is checked below. The
                    // 10% margin only widens the set of candidates that get tested.
                    veBox.ExpandAbsolute(radiusToCreateAdjacency * 1.1);
                    this.m_boundingVolumeHierarchyTree.GetObjectListInBox(veBox, allBoxes);
                    for (int a = 0; a < allBoxes.Size; a++)
                    {
                        int otherIndex = allBoxes[a].m_meshFace;
                        // Only the lower index of a pair handles it, so each unordered pair is
                        // linked once and plain Add creates no repeat from the two ends.
                        if (otherIndex > i)
                        {
                            IwVector3d otherVertex = this.VertexPoints[otherIndex];
                            double distance = otherVertex.DistanceBetween(vertex);
                            if (distance > radiusToCreateAdjacency)
                            {
                                continue;
                            }

                            WeightedEdge edge = new WeightedEdge(i, otherIndex, distance);
                            // A candidate must pass both the link test and the collapse test, so
                            // collapses are limited to the smaller of the two radii.
                            if (distance <= radiusToCollapse)
                            {
                                collapseBucketSort.ThreadSafeAdd(edge, distance);
                            }

                            // Another range may append to the same list at the same time, so each
                            // list is locked on its own.
                            lock (adj[otherIndex])
                            {
                                adj[otherIndex].Add(i);
                            }

                            lock (adj[i])
                            {
                                adj[i].Add(otherIndex);
                            }
                        }
                    }
                }
            });
            time.ShowAndReStart("CreateAdjacencyMatrixUniform - Create Initial Adjacency Relationships");

            // SetSizeExact trims the backing array to the element count first, so Array.Sort over
            // DataArray sees only real edges. The order comes from WeightedEdge's own comparison.
            Parallel.ForEach(collapseBucketSort.Buckets, bucket =>
             {
                 if (bucket.Size > 1)
                 {
                     bucket.SetSizeExact(bucket.Size);
                     System.Array.Sort(bucket.DataArray);
                 }
             });
            time.ShowAndReStart("CreateAdjacencyMatrixUniform - Sort BUCKETS Number Collapses= " + collapseBucketSort.Size.ToString());

            IwDisjointSets mergeDisjointSets;
            // The sets are seeded with positions and strengths, so each set can report an average
            // point and a combined weight as it grows.
            mergeDisjointSets = new IwDisjointSets(this.NumberOfVertices, this.VertexPoints, this.VertexStrength);
            foreach (IwTArray<WeightedEdge> bucket in collapseBucketSort.Buckets)
            {
                for (int i = 0; i < bucket.Size; i++)
                {
                    WeightedEdge wt = bucket[i];
                    if (wt.V1 == wt.V2)
                    {
                        continue;
                    }

                    if (wt.V1 > wt.V2)
                    {
                        IwMath.Swap(ref wt.V1, ref wt.V2);
                    }

                    int v1SetIndex;
                    int v2SetIndex;
                    v1SetIndex = mergeDisjointSets.Find(wt.V1);
                    v2SetIndex = mergeDisjointSets.Find(wt.V2);
                    // Compares set averages rather than the edge's two points, which stops chains
                    // from merging into long strings. For example, with a radius of 0.5, if points
                    // at 0 and 0.4 have merged into a set averaging 0.2, an edge from 0.4 to a
                    // point at 0.8 is skipped because 0.8 is 0.6 away from that average.
                    if (mergeDisjointSets.GetAveragePoint(v1SetIndex).DistanceBetween(mergeDisjointSets.GetAveragePoint(v2SetIndex)) > radiusToCollapse)
                    {
                        continue;
                    }

                    mergeDisjointSets.Union(wt.V1, wt.V2);
                }
            }
            // The candidates are no longer needed once all unions are done.
            collapseBucketSort.Dispose();
            time.ShowAndReStart("CreateAdjacencyMatrixUniform - create Disjoint Sets");
            IwTArray<int> newAdj;
            newAdj = new IwTArray<int>();
            // Rewrites each vertex's list in terms of set representatives, dropping neighbours in
            // its own set and duplicates. For example, if b merges into a and c listed a and b,
            // c's list becomes just a.
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                int setIndex = mergeDisjointSets.FindPath(i);
                IwTArray<int> original = adj[i];
                newAdj.ReSet();
                for (int a = 0; a < original.Size; a++)
                {
                    int collapsedFormIndex = mergeDisjointSets.FindPath(original[a]);
                    if (setIndex != collapsedFormIndex)
                    {
                        newAdj.AddUnique(mergeDisjointSets.FindPath(original[a]));
                    }
                }

                original.ReSet();
                original.Append(newAdj);
            }

            // Moves each non-representative's neighbours into its representative's list, then
            // disposes and nulls its list. After this, a non-null entry marks a representative.
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                int setIndex = mergeDisjointSets.FindPath(i);
                if (i != setIndex)
                {
                    IwTArray<int> setAdj = adj[setIndex];
                    IwTArray<int> pointAdj = adj[i];
                    for (int q = 0; q < pointAdj.Size; q++)
                    {
                        int point = pointAdj[q];
                        if (point != setIndex)
                        {
                            setAdj.AddUnique(point);
                        }
                    }

                    adj[i].Dispose();
                    adj[i] = null;
                }
            }

            // Stays -1 for each vertex except the lowest-index member of each set, which stores
            // the set's representative.
            IwTArray<int> pointToSetRemapping;
            pointToSetRemapping = new IwTArray<int>();
            pointToSetRemapping.SetSize(this.NumberOfVertices);
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                pointToSetRemapping[i] = -1;
            }

            Dictionary<int, int> uniqueMap;
            uniqueMap = new Dictionary<int, int>();
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                int setIndex = mergeDisjointSets.FindPath(i);
                if (!uniqueMap.ContainsKey(setIndex))
                {
                    uniqueMap.Add(setIndex, i);
                    pointToSetRemapping[i] = setIndex;
                }
            }

            // Lists one representative per set, in order of each set's lowest member index. For
            // sets {0,3}, {1} and {2,4} with representatives 3, 1 and 2, this gives 3, 1, 2, and
            // that becomes the output numbering 0, 1, 2.
            IwTArray<int> setIndices;
            setIndices = new IwTArray<int>();
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                int setIndex = mergeDisjointSets.FindPath(i);
                if (adj[setIndex] != null && pointToSetRemapping[i] >= 0)
                {
                    setIndices.Add(pointToSetRemapping[i]);
                }
            }

            Dictionary<int, int> remappingIndex;
            remappingIndex = new Dictionary<int, int>();
            int setCount = setIndices.Size;
            for (int i = 0; i < setIndices.Size; i++)
            {
                remappingIndex.Add(setIndices[i], i);
            }

            pointWeights = new IwTArray<double>();
            collapsedPoints = new IwTArray<IwVector3d>();
            collapsedVectorsToOffset = new IwTArray<IwTArray<IwVector3d>>();
            collapsedPoints.SetSize(setCount);
            collapsedVectorsToOffset.SetSize(setCount);
            pointWeights.SetSize(setCount);
            IwTArray<int> setArray = new IwTArray<int>();
            // Each output point is its set's average point with the set's weight. Its offset list
            // joins the VectorsToOriginal lists of every member, so all source vectors absorbed
            // into it are kept.
            for (int i = 0; i < setIndices.Size; i++)
            {
                int setIndex = mergeDisjointSets.FindPath(setIndices[i]);
                IwVector3d avgPoint = mergeDisjointSets.GetAveragePoint(setIndex);
                collapsedPoints[i] = avgPoint;
                pointWeights[i] = mergeDisjointSets.GetPointWeigtht(setIndex);
                IwTArray<IwVector3d> vectorList = new IwTArray<IwVector3d>();
                collapsedVectorsToOffset[i] = null;
                // setArray is one buffer reused for every set and is filled with the member vertex
                // indices.
                mergeDisjointSets.FindAllInSet(setIndex, setArray);
                for (int k = 0; k < setArray.Size; k++)
                {
                    int setPointIndex = setArray[k];
                    IwTArray<IwVector3d> setList = this.VectorsToOriginal[setPointIndex];
                    vectorList.Append(setList);
                }

                collapsedVectorsToOffset[i] = vectorList;
            }

            Dictionary<int, int> newAdjMap;
            newAdjMap = new Dictionary<int, int>();
            IwTArray<IwTArray<int>> collapsedAdjacenciesLocal;
            collapsedAdjacenciesLocal = new IwTArray<IwTArray<int>>();
            collapsedAdjacenciesLocal.SetSize(setCount);
            // After the rewrite, lists name only representatives, and only representatives reach
            // the mapping and transfer step. So every lookup in the renumbering loop below finds
            // its key. Each representative's list moves into the output array at its new index.
            for (int i = 0; i < this.NumberOfVertices; i++)
            {
                int setIndex = mergeDisjointSets.FindPath(i);
                if (adj[setIndex] == null)
                {
                    newAdjMap.Add(i, -1);
                    continue;
                }

                if (adj[i] != null)
                {
                    newAdjMap.Add(i, remappingIndex[setIndex]);
                    collapsedAdjacenciesLocal[remappingIndex[setIndex]] = adj[i];
                    adj[i] = null;
                }
            }

            // Translates neighbour indices into output numbering and sorts each list in ascending
            // order, limited to Size because DataArray may be longer than the list.
            for (int i = 0; i < collapsedAdjacenciesLocal.Size; i++)
            {
                IwTArray<int> locAdj = collapsedAdjacenciesLocal[i];
                for (int j = 0; j < locAdj.Size; j++)
                {
                    locAdj[j] = newAdjMap[locAdj[j]];
                }

                System.Array.Sort(locAdj.DataArray, 0, locAdj.Size);
            }

            collapsedAdjacency = collapsedAdjacenciesLocal;
            time.ShowAndReStart("CreateAdjacencyMatrixUniform - Collapse Adjacency");
            return IwStatus.Success;
        }

        /// <summary>
        /// Draws each point's normal in yellow at 0.003 times its length, then in black the point
        /// and a line to each neighbour. Points with no neighbours are not drawn. Gfx.Show(false)
        /// is called once at the end.
        /// </summary>
        internal static void DrawAdjacency(IwTArray<IwTArray<int>> adj, IwTArray<IwVector3d> pnts, IwTArray<IwVector3d> normals = null)
        {
            Gfx.Black();
            for (int i = 0; i < adj.Size; i++)
            {
                Gfx.Yellow();
                if (normals != null)
                {
                    Gfx.DrawLine(pnts[i], pnts[i] + (0.003 * normals[i]));
                }

                Gfx.Black();
                IwTArray<int> neighbours = adj[i];
                if (neighbours != null && neighbours.Size > 0)
                {
                    IwVector3d startPoint = pnts[i];
                    startPoint.Draw();
                    for (int j = 0; j < neighbours.Size; j++)
                    {
                        int a = neighbours[j];
                        IwVector3d endPoint = pnts[a];
                        Gfx.DrawLine(startPoint, endPoint);
                    }
                }
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Same as the overload above, except that yellow lines run from each point along every
        /// vector in its toCollapsed list at full length. A null table or entry just skips those
        /// lines.
        /// </summary>
        internal static void DrawAdjacency(IwTArray<IwTArray<int>> adj, IwTArray<IwVector3d> pnts, IwTArray<IwTArray<IwVector3d>> toCollapsed)
        {
            Gfx.Black();
            for (int i = 0; i < adj.Size; i++)
            {
                Gfx.Yellow();
                if (toCollapsed != null)
                {
                    IwTArray<IwVector3d> normals = toCollapsed[i];
                    if (normals != null)
                    {
                        foreach (IwVector3d normal in normals)
                        {
                            Gfx.DrawLine(pnts[i], pnts[i] + normal);
                        }
                    }
                }

                Gfx.Black();
                IwTArray<int> neighbours = adj[i];
                if (neighbours != null && neighbours.Size > 0)
                {
                    IwVector3d startPoint = pnts[i];
                    startPoint.Draw();
                    for (int j = 0; j < neighbours.Size; j++)
                    {
                        int a = neighbours[j];
                        IwVector3d endPoint = pnts[a];
                        Gfx.DrawLine(startPoint, endPoint);
                    }
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws strength-1 points in black, strength-1000 points in cyan and strength-100000
        /// points in red. With type 1 it also draws each offset vector in cyan from its point,
        /// which needs VectorsToOriginal to be set.
        /// </summary>
        internal void Draw(int type = 0)
        {
            IwTArray<IwVector3d> big = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> med = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> small = new IwTArray<IwVector3d>();
            for (int i = 0; i < this.VertexPoints.Size; i++)
            {
                // Only strengths of exactly 1, 1000 and 100000 are drawn; points with any other
                // strength are left out. Without VertexStrength every point counts as strength 1.
                var s = this.VertexStrength != null ? this.VertexStrength[i] : 1;
                if (s == 1)
                {
                    small.Add(this.VertexPoints[i]);
                }
                else if (s == 1000)
                {
                    big.Add(this.VertexPoints[i]);
                }
                else if (s == 100000)
                {
                    med.Add(this.VertexPoints[i]);
                }
            }

            Gfx.Black();
            IwVector3d.DrawPointArray(small);
            Gfx.Cyan();
            IwVector3d.DrawPointArray(big);
            Gfx.Red();
            IwVector3d.DrawPointArray(med);

            if (type == 1)
            {
                Gfx.Cyan();
                for (int i = 0; i < this.VertexPoints.Size; i++)
                {
                    foreach (IwVector3d vec in this.VectorsToOriginal[i])
                    {
                        Gfx.DrawLine(this.VertexPoints[i], this.VertexPoints[i] + vec);
                    }
                }
            }

            Gfx.Show(false);
        }
    }
}
