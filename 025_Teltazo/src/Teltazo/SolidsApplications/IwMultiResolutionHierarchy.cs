/*
 * Builds a multiresolution hierarchy of a mesh and the data each level carries. The constructor
 * stores the input as level 0 and grades per-vertex radii from face smoothing groups.
 * BuildHierarchy then repeatedly pairs neighbouring vertices into coarser meshes, each with its
 * own adjacency, weights and radii. InitializeLevels adds jittered sample positions, random
 * tangent directions and empty constraint buffers for every level. Constraint routines write into
 * level 0, the transfer routines run parallel callbacks over each fine/coarse level pair, and
 * BuildClusters groups level-0 vertices into clusters with centroids, normals and a symmetric
 * adjacency. Every per-level array is indexed by level, so the calls depend on order: build,
 * initialize, resize buffers, then constrain and transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// class which takes in a mesh and an adjacency, and produces a multiresolution heirarchy
    /// </summary>
    public partial class IwMultiResolutionHierarchy
    {

        #region localmodel

        /// <summary>
        /// BuildHierarchy resets both this and SelectedLevel to -1.
        /// </summary>
        internal int ActiveLevel;
        internal int SelectedLevel;
        /// <summary>
        /// Cleared by both BuildHierarchy and InitializeLevels.
        /// </summary>
        internal bool NeedsRebuild;
        internal bool NeedsRefresh;
        /// <summary>
        /// Sum of the vertex counts of every level, accumulated in BuildHierarchy.
        /// </summary>
        internal int TotalVertexCount;
        /// <summary>
        /// Base radius: the default per-vertex radius at level 0, the starting scale in
        /// BuildClusters, and the reference for the curvature cutoff in ApplyDirectionConstraints.
        /// </summary>
        internal double Tolerance;

        /// <summary>
        /// Each outer array is indexed by level, with level 0 being the input mesh. BuildHierarchy
        /// adds one entry to AdjacencyMatrices, Meshes, VertexWeights and VertexRadii per
        /// coarsening pass.
        /// </summary>
        internal IwTArray<IwMeshAdjacencyMatrix> AdjacencyMatrices = new IwTArray<IwMeshAdjacencyMatrix>();
        internal IwTArray<IwMesh> Meshes = new IwTArray<IwMesh>();
        /// <summary>
        /// Entry i describes the step from level i to level i+1, so this array and LevelMergeMaps
        /// hold one fewer entry than Meshes. A merged pair is stored as (fine A, fine B) and a
        /// carried-over vertex as (fine, -1).
        /// </summary>
        internal IwTArray<IwTArray<IwIntVector2d>> LevelEdgePairs = new IwTArray<IwTArray<IwIntVector2d>>();
        /// <summary>
        /// Entry i maps every vertex of level i to its vertex index in level i+1.
        /// </summary>
        internal IwTArray<IwTArray<int>> LevelMergeMaps = new IwTArray<IwTArray<int>>();
        internal IwTArray<IwTArray<double>> VertexWeights = new IwTArray<IwTArray<double>>();
        /// <summary>
        /// Per-vertex radius, used as the jitter extent, the merge distance and the Gaussian width;
        /// a coarse vertex takes the smaller radius of its merged pair.
        /// </summary>
        internal IwTArray<IwTArray<double>> VertexRadii = new IwTArray<IwTArray<double>>(); // curvatures
        /// <summary>
        /// Filled by InitializeLevels with positions jittered in each vertex's tangent plane.
        /// Normals, despite its name, receives random unit tangent directions.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> SamplePositions = new IwTArray<IwTArray<IwVector3d>>();
        internal IwTArray<IwTArray<IwVector3d>> Normals = new IwTArray<IwTArray<IwVector3d>>();
        /// <summary>
        /// Constraint buffers per level, sized to the vertex count by ResizeLevelBuffers.
        /// ConstraintFlags marks entries whose direction is set, and PointWeights marks entries
        /// whose point is pinned.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> ConstrainedPoints = new IwTArray<IwTArray<IwVector3d>>();
        internal IwTArray<IwTArray<IwVector3d>> ConstrainedDirections = new IwTArray<IwTArray<IwVector3d>>();
        internal IwTArray<IwTArray<double>> ConstraintFlags = new IwTArray<IwTArray<double>>();
        internal IwTArray<IwTArray<double>> PointWeights = new IwTArray<IwTArray<double>>();
        /// <summary>
        /// Parallel lists read by ApplyVertexConstraints: vertex i in this list pairs with normal i
        /// in ConstrainedNormals.
        /// </summary>
        internal IwTArray<int> ConstrainedVertices = new IwTArray<int>();
        internal IwTArray<IwVector3d> ConstrainedNormals = new IwTArray<IwVector3d>();

        /// <summary>
        /// Records the inputs as level 0 and derives that level's per-vertex radii.
        /// </summary>
        internal IwMultiResolutionHierarchy(IwMesh mesh, IwMeshAdjacencyMatrix adjacency, IwTArray<double> weights, double tolerance)
        {
            // first level
            this.Meshes.Add(mesh);
            this.AdjacencyMatrices.Add(adjacency);
            this.VertexWeights.Add(weights);
            this.Tolerance = tolerance;

            // now sort out multi-resolution gradings
            IwTArray<double> curvatures = new IwTArray<double>();
            // Every vertex starts at the base tolerance; only faces with a non-zero smoothing
            // group change it.
            curvatures.SetSize(mesh.NumberOfVertices);
            int i;
            for (i = 0; i < curvatures.Size; ++i)
            {
                curvatures[i] = tolerance;
            }

            IwTArray<int> face_indices = new IwTArray<int>();
            IwTArray<int> sgroups = mesh.FaceSmoothingGroups;
            // Grading applies only when there is exactly one smoothing group per face; otherwise
            // every radius stays at the tolerance.
            if (sgroups.Size == mesh.NumberOfFaces)
            {
                for (i = 0; i < mesh.NumberOfFaces; ++i)
                {
                    // A group g > 0 divides the radius by 2^g, and g < 0 multiplies it by 2^-g.
                    // With tolerance 1.0, group 2 gives 0.25 and group -1 gives 2.0.
                    double cur = tolerance;
                    int sgval = sgroups[i];
                    if (sgval > 0)
                    {
                        cur /= Math.Pow(2, sgval);
                    }
                    else if (sgval < 0)
                    {
                        cur *= Math.Pow(2, -sgval);
                    }
                    else
                    {
                        continue;
                    }
                    // Every vertex of the face takes this value. A vertex shared by faces with
                    // different non-zero groups keeps the value of the highest-indexed face, since
                    // later faces overwrite.
                    mesh.GetVertexIndicesOfFaceIndex(i, face_indices);
                    foreach (int vind in face_indices)
                    {
                        curvatures[vind] = cur;
                    }
                }
            }

            // Added after grading so that VertexRadii[0] lines up with Meshes[0].
            this.VertexRadii.Add(curvatures);
        }


        #endregion

        #region mlmodel

        #endregion

        #region main

        #endregion

        #region multires

        /// <summary>
        /// Upper bound on coarsening passes, so the hierarchy holds at most MaxLevels + 1 meshes.
        /// </summary>
        internal static int MaxLevels = 25;

        /// <summary>
        /// Gets a value indicating the number of levels in the heirarchy
        /// </summary>
        internal int CoarsestLevelIndex
        {
            get
            {
                // This is 0 while only the input mesh exists.
                return this.Meshes.Size - 1;
            }
        }

        /// <summary>
        /// finds to orthagonal vectors to normal
        /// </summary>
        /// <param name="normal">the source vector to be orthagonalized</param>
        /// <param name="first">the first orthoganal vector</param>
        /// <param name="second">the second orthogonal vector</param>
        internal void ComputeTangentFrame(IwVector3d normal, out IwVector3d first, out IwVector3d second)
        {
            // use the cross section with coordinate axes to avoid coordinate singularities
            if (Math.Abs(normal.x) > Math.Abs(normal.y))
            {
                // Normalizes with the larger of x and y so the square root stays away from zero
                // for a non-zero normal. The result is orthogonal to normal, since the dot product
                // x*z*mag - z*x*mag is 0. For (1,0,0), mag is 1 and second = (0,0,-1). A zero
                // normal gives non-finite components.
                double mag = 1.0 / Math.Sqrt(normal.x * normal.x + normal.z * normal.z);
                second = new IwVector3d(normal.z * mag, 0.0, -normal.x * mag);
            }
            else
            {
                // When y dominates x, y and z are used instead; for (0,0,1), mag is 1 and second =
                // (0,1,0).
                double mag = 1.0 / Math.Sqrt(normal.y * normal.y + normal.z * normal.z);
                second = new IwVector3d(0.0, normal.z * mag, -normal.y * mag);
            }
            // first comes from second and normal through the vector type's * operator. Callers use
            // the pair as a basis of the tangent plane.
            first = second * normal;
        }

        /// <summary>
        /// creates a multiresolution hierarchy
        /// </summary>
        /// <param name="adjacency">the map from vertices on the multiresolution mesh to the resulting mesh</param>
        /// <param name="centroids">the centroids of the vertices in the resulting mesh (start points of final stroke)</param>
        /// <param name="normals">the normals of the vertices in the resulting mesh</param>
        /// <param name="constrainedIndices">constrained indices list</param>
        /// <returns></returns>
        internal void BuildClusters(out IwTArray<IwTArray<int>> adjacency, out IwTArray<IwVector3d> centroids, out IwTArray<IwVector3d> normals, out IwTArray<int> constrainedIndices)
        {
            // Works only on level 0 and needs InitializeLevels (samples and directions) and
            // ResizeLevelBuffers (PointWeights[0]) to have run first. Pipeline: gather candidate
            // edges, union vertices whose set averages are close, turn per-vertex neighbour lists
            // into per-cluster lists, drop weak clusters, renumber the survivors densely, then
            // compute their centroids and normals.
            CoarseningContext context = new CoarseningContext();

            constrainedIndices = new IwTArray<int>();

            context.Directions = Normals[0];
            context.SamplePoints = SamplePositions[0];
            context.Normals = Meshes[0].NormalVectors;
            context.Points = Meshes[0].VertexPoints;
            context.Radii = VertexRadii[0];
            // A non-zero entry here makes the owning cluster's id appear in constrainedIndices.
            IwTArray<double> constraint = PointWeights[0];

            context.Adjacency = AdjacencyMatrices[0];
            // Scale and InverseScale start at the base tolerance; the centroid loops later
            // overwrite them per vertex.
            context.Scale = Tolerance; // base_curvature
            context.InverseScale = 1.0 / context.Scale;

            // kill any diagonals...
            if (context.Adjacency.ValidateSelfAdjacency())
            {
                IwAssert.Fails();
            }

            int num_vertices = Meshes[0].NumberOfVertices;
            // One neighbour list per vertex, filled by CollectEdges. From here on every rewrite
            // keeps the lists symmetric (j in list i exactly when i in list j), which
            // HasInconsistentAdjacency checks.
            context.Clusters = new IwTArray<IwTArray<int>>();
            for (int i = 0; i < num_vertices; ++i)
            {
                context.Clusters.Add(new IwTArray<int>());
            }

            // each vert should compute for itself
            context.EdgeList = new IwTArray<Adjacency.Edge>();
            // Reserves room for about three edges per vertex before the parallel gather.
            context.EdgeList.SetDataSize(num_vertices * 3);
            IwTArray<int> local_faces = new IwTArray<int>();
            local_faces.SetSize(num_vertices);
            context.MergeCount = 0;
            int numuserp = Environment.ProcessorCount;
            // Splits 0..num_vertices into roughly one chunk per processor, and CollectEdges runs
            // once per chunk on the shared context. Partitioner.Create needs at least one vertex
            // here.
            ParallelLoopResult s = Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, num_vertices, Math.Max(1, num_vertices / numuserp)), context.CollectEdges);

            // verify adjacency
            if (HasInconsistentAdjacency(context.Clusters))
            {
                IwAssert.Fails();
            }
            // Disjoint sets over all vertices, built with the jittered sample points that
            // GetAveragePoint below reports per set.
            IwDisjointSets ds = new IwDisjointSets(num_vertices, context.SamplePoints, null);
            if (context.EdgeList.Size > 0)
            {
                // Trims the array to its filled count so Array.Sort on DataArray sees only
                // gathered edges.
                context.EdgeList.SetSizeExact(context.EdgeList.Size);
                Array.Sort(context.EdgeList.DataArray);

                int num_contacts = context.EdgeList.Size;
                Console.WriteLine("number of contacts: {0}, number of edges: {1}", num_contacts, context.MergeCount);

                IwTArray<int> adj_verts = new IwTArray<int>(); // we'll use this for merging group lists
                for (int i = 0; i < num_contacts; ++i)
                {
                    // Self loops are skipped, and endpoints are ordered so the smaller index comes
                    // first.
                    Adjacency.Edge c = context.EdgeList[i];
                    if (c.FirstVertex == c.SecondVertex)
                    {
                        continue;
                    }
                    if (c.FirstVertex > c.SecondVertex)
                    {
                        IwMath.Swap(ref c.FirstVertex, ref c.SecondVertex);
                    }

                    int a = ds.Find(c.FirstVertex),
                        b = ds.Find(c.SecondVertex);
                    IwVector3d v = ds.GetAveragePoint(a);
                    IwVector3d v2 = ds.GetAveragePoint(b);

                    // Merges two sets when their average points lie within half the larger radius
                    // of the edge's endpoints; radii 0.2 and 0.4 give a threshold of 0.2. Because
                    // averages move as sets grow, the sorted edge order decides which merges
                    // happen.
                    if (v.DistanceBetween( v2 ) <= Math.Max(context.Radii[c.FirstVertex], context.Radii[c.SecondVertex]) * 0.5)
                    {
                        ds.Union(c.FirstVertex, c.SecondVertex);
                    }
                }
            }

            // Representatives of all sets, used here only for the printed count.
            HashSet<int> controlverts = ds.FindAllSets();
            // verify adjacency
            if (HasInconsistentAdjacency(context.Clusters))
            {
                IwAssert.Fails();
            }
            Console.WriteLine("number of control vertices: {0}", controlverts.Count);

            // Rewrite pass: each vertex's neighbour list becomes the distinct roots of its
            // neighbours, minus its own root, so edges inside a cluster vanish.
            IwTArray<int> numvertsint = new IwTArray<int>();
            for (int i = 0; i < num_vertices; ++i)
            {
                int par = ds.FindPath(i);
                IwTArray<int> travel = context.Clusters[i];
                numvertsint.ReSet();
                for (int j = 0; j < travel.Size; j++)
                {
                    int that_parent = ds.FindPath(travel[j]);
                    if (par != that_parent)
                    {
                        numvertsint.AddUnique(ds.FindPath(travel[j]));
                    }
                }
                travel.ReSet();
                travel.Append(numvertsint);
            }
                                                        
            // Fold pass: each non-root vertex moves its neighbour roots into its root's list,
            // skipping the root itself, and then its slot is nulled. After this pass only roots
            // hold lists.
            for (int i = 0; i < num_vertices; i++)
            {
                int par = ds.FindPath(i);
                if (i != par)
                {
                    IwTArray<int> add_to = context.Clusters[par];
                    IwTArray<int> to_be_cleared = context.Clusters[i];
                    for (int j = 0; j < to_be_cleared.Size; j++)
                    {
                        int cur_add = to_be_cleared[j];
                        if (cur_add != par)
                        {
                            add_to.AddUnique(cur_add);
                        }
                    }
                    context.Clusters[i].Dispose();
                    context.Clusters[i] = null;
                }
            }

            // compute number of vertices
            IwTArray<int> contained_verts = new IwTArray<int>();
            contained_verts.SetSize(num_vertices);



            // Counts members per set; 1000 vertices in 50 sets give avg_num_verts = 20.
            int total_verts = 0;
            int num_indep_verts = 0;
            for (int i = 0; i < num_vertices; ++i)
            {
                int parent = ds.FindPath(i);
                if (parent == i)
                {
                    num_indep_verts++;
                }
                contained_verts[parent]++;
                total_verts++;
            }
            double avg_num_verts = 1.0 * total_verts / num_indep_verts;

            // kill the insignificant verts
            for (int i = 0; i < num_vertices; ++i)
            {
                if (context.Clusters[i] == null)
                {
                    continue;
                }
                int nc = ds.FindNumInSet(i);
                // Drops a cluster with fewer than two neighbouring clusters or fewer members than
                // avg_num_verts / 50. That threshold is 0.4 in the example above, which no set can
                // fall below. The dropped id is also removed from each neighbour's list to keep
                // symmetry.
                if (context.Clusters[i].Size < 2 || nc < avg_num_verts / 50.0)
                {
                    foreach (int j in context.Clusters[i])
                    {
                        IwTArray<int> am = context.Clusters[j];
                        if (am != null)
                        {
                            am.RemoveElement(i);
                        }
                    }
                    context.Clusters[i].Dispose();
                    context.Clusters[i] = null;
                }
                
            }
            
            // verify adjacency
            if (HasInconsistentAdjacency(context.Clusters))
            {
                IwAssert.Fails();
            }

            // build a mapping from the ids in the range 0 .. num_vertices onto
            // 0 .. num children
            IwTArray<int> pos_in_indep_list = new IwTArray<int>();
            pos_in_indep_list.SetSize(num_vertices);
            for (int i = 0; i < num_vertices; ++i)
            {
                pos_in_indep_list[i] = -1;
            }
            Dictionary<int, int> known_parents = new Dictionary<int, int>();
            for (int i = 0; i < num_vertices; ++i)
            {
                int parent = ds.FindPath(i);
                if (!known_parents.ContainsKey(parent))
                {
                    known_parents.Add(parent, i);
                    pos_in_indep_list[i] = parent;
                }
            }

            // Collects the roots of surviving clusters in that order, and par_id_map inverts it.
            // Sets whose first members are vertices 0, 4 and 9 give their roots the dense ids 0, 1
            // and 2.
            IwTArray<int> id_map = new IwTArray<int>();
            for (int i = 0; i < num_vertices; ++i)
            {
                int parent = ds.FindPath(i);
                if (context.Clusters[parent] != null)
                {
                    if (pos_in_indep_list[i] >= 0)
                    {
                        id_map.Add(pos_in_indep_list[i]);
                    }
                }
            }

            Dictionary<int, int> par_id_map = new Dictionary<int, int>();
            num_indep_verts = id_map.Size;
            for (int i = 0; i < id_map.Size; i++)
            {
                par_id_map.Add(id_map[i], i);
            }

            Dictionary<int, int> move_map = new Dictionary<int, int>();
            IwTArray<IwTArray<int>> adj_without_orphans = new IwTArray<IwTArray<int>>();
            adj_without_orphans.SetSize(num_indep_verts);
            // A vertex whose root slot is already null when reached maps to -1. A vertex that
            // still holds a list (after the fold only roots do) maps to its root's dense id and
            // hands its list to adj_without_orphans, nulling its slot.
            for (int i = 0; i < num_vertices; i++)
            {
                int parent = ds.FindPath(i);
                if (context.Clusters[parent] == null)
                {
                    move_map.Add(i, -1);
                    continue;
                }

                if (context.Clusters[i] != null)
                {
                    move_map.Add(i, par_id_map[parent]);
                    adj_without_orphans[par_id_map[parent]] = context.Clusters[i];
                    context.Clusters[i] = null;
                }
            }

            // Neighbour entries are roots, so each is looked up in move_map and replaced by its
            // dense id.
            for (int i = 0; i < adj_without_orphans.Size; i++)
            {
                IwTArray<int> cur_set = adj_without_orphans[i];
                for (int j = 0; j < cur_set.Size; j++)
                {
                    cur_set[j] = move_map[cur_set[j]];
                }
            }

            if (HasInconsistentAdjacency(adj_without_orphans))
            {
                IwAssert.Fails();
            }

            // set up the means of the child verts for caclulating the extra mass
            IwTArray<IwVector3d> children = new IwTArray<IwVector3d>();
            children.SetSize(num_indep_verts);
            IwTArray<IwVector3d> children_norms = new IwTArray<IwVector3d>();
            children_norms.SetSize(num_indep_verts);
            IwTArray<double> children_masses = new IwTArray<double>();
            children_masses.SetSize(num_indep_verts);

            //////////////////////////////////////////////////////////////
            // update the mass of the independent verts
            // should adjust the mass based on distance to the independent
            // vertex and curvature
            // say...
            // increase the mass by D = exp(-d*d*Dinv*Dinv*9)
            // where d is the distance between the point and independent vertex
            // and D is the curvature
            // thus at a distance D, the mass will have gone up by 1/3 ...etc.
            // find the average mass of this and all child verts weighted by the above
            
            for (int i = 0; i < num_vertices; ++i)
            {
                // The vertex's own radius sets the Gaussian width of its weight.
                context.Scale = context.Radii[i];
                context.InverseScale = 1.0 / context.Scale;

                // Vertices whose root has no move_map entry, or maps to -1, contribute to no
                // cluster.
                int parent = ds.Find(i);
                if (!move_map.ContainsKey(parent))
                {
                    continue;
                }
                int child_id = move_map[parent];
                if (child_id < 0)
                {
                    continue;
                }

                IwVector3d v = context.SamplePoints[i] - context.Points[i];
                // The 1e-6 floor keeps every member's weight positive, so each surviving cluster's
                // mass is non-zero. An offset equal to the radius gives exp(-9), about 1.2e-4; an
                // offset of a third of it gives about 0.37.
                double scale = Math.Exp(-v.Dot(v) * context.InverseScale * context.InverseScale * 9.0);
                if (scale < 1e-6)
                {
                    scale = 1e-6;
                }

                children[child_id] += context.SamplePoints[i] * scale;
                children_norms[child_id] += context.Normals[i] * scale;
                children_masses[child_id] += scale;
                // An empty constraint array disables reporting. Otherwise the cluster id is
                // appended once per flagged member, so an id can appear more than once.
                if (constraint.Size > 0)
                {
                    if (constraint[i] != 0.0)
                    {
                        constrainedIndices.Add(child_id);
                    }
                }
            }

            for (int i = 0; i < num_indep_verts; ++i)
            {
                double mass = children_masses[i];
                // Turns the weighted sum into a weighted mean; a result near the origin only
                // raises an assertion message.
                children[i] = children[i] / mass;
                IwVector3d centroid = children[i];
                if (centroid.Length() < 1e-12)
                {
                    IwAssert.Message("");
                }
                IwVector3d n = children_norms[i];
                // Normals that nearly cancel fall back to +Z instead of being unitized.
                if (n.Length() > 1e-12)
                {
                    n.Unitize();
                    children_norms[i] = n;
                }
                else
                {
                    children_norms[i] = IwVector3d.UnitZ;
                }
            }

            // Second pass over all sets recomputes each surviving cluster's position. It replaces
            // the first-pass centroid but keeps the first-pass normal.
            HashSet<int> singe_parents = ds.FindAllSets();
            IwTArray<int> temp_hold = new IwTArray<int>();
                        //update these positions to some kind of weighted average of the greedy kids
            foreach (int p in singe_parents)
            {
                ds.FindAllInSet(p, temp_hold);

                if (!move_map.ContainsKey(p))
                {
                    continue;
                }
                int child_id = move_map[p];
                if (child_id < 0)
                {
                    continue;
                }
                double denom_sum = 0.0;
                IwVector3d vector_sum = IwVector3d.Zero;
                foreach (int cur_orphan in temp_hold)
                {
                    context.Scale = context.Radii[cur_orphan];
                    context.InverseScale = 1.0 / context.Scale;
                    IwVector3d v = context.SamplePoints[cur_orphan] - context.Points[cur_orphan];
                    double scale = Math.Exp(-v.Dot(v) * context.InverseScale * context.InverseScale * 9.0);
                    if (scale < 1e-6)
                    {
                        scale = 1e-6;
                    }
                    // Members lying on string edges weigh ten times more, pulling the position
                    // towards those curves.
                    if (Meshes[0].VertexGetStringEdges(cur_orphan) != null)
                    {
                        scale *= 10.0;
                    }
                    vector_sum += context.SamplePoints[cur_orphan] * scale;
                    denom_sum += scale;
                }
                // denom_sum is positive because every member adds at least 1e-6.
                IwVector3d final_val = vector_sum / denom_sum;
                children[child_id] = final_val;
            }

            // All three outputs are indexed by dense cluster id.
            adjacency = adj_without_orphans;
            centroids = children;
            normals = children_norms;
        }

        /// <summary>
        /// use to verify consistency in adjacency lists
        /// </summary>
        /// <param name="lists"></param>
        /// <returns></returns>
        internal static bool HasInconsistentAdjacency(IwTArray<IwTArray<int>> lists)
        {
            // Symmetry test: for every non-null list i and each entry id in it, list id must
            // contain i. Asserts and returns true at the first missing back-reference; returns
            // false when every check passes or the input is empty.
            for (int i = 0; i < lists.Size; ++i)
            {
                IwTArray<int> ver = lists[i];
                if (ver != null)
                {
                    for (int j = 0; j < ver.Size; ++j)
                    {
                        int id = ver[j];
                        if (!lists[id].DoesContainElement(i))
                        {
                            IwAssert.Fails();
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// When N is given, draws each point's offset along N scaled by 3, then a black segment to
        /// every neighbour. Symmetric lists therefore draw each edge twice, and null or empty lists
        /// draw nothing.
        /// </summary>
        public static void DrawAdjacency(IwTArray<IwTArray<int>> adj, IwTArray<IwVector3d> O, IwTArray<IwVector3d> N = null)
        {
            Gfx.Black();
            for (int i = 0; i < adj.Size; ++i)
            {
                if (N != null)
                {
                    Gfx.DrawLine(O[i], O[i] + 3.0 * N[i]);
                }
                IwTArray<int> temp = adj[i];
                if (temp != null)
                {
                    if (temp.Size > 0)
                    {
                        IwVector3d v = O[i];
                        for (int j = 0; j < temp.Size; ++j)
                        {
                            int k = temp[j];
                            IwVector3d v2 = O[k];
                            Gfx.DrawLine(v, v2);
                        }
                    }
                }
            }
            Gfx.Show(false);
        }



        /// <summary>
        /// A parent value of -1 marks a root.
        /// </summary>
        internal bool IsRoot(int vertex, IwTArray<int> parents)
        {
            if (parents[vertex] == -1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows only one step: a root returns itself, and any other vertex returns its stored
        /// parent, even if that parent has a parent of its own.
        /// </summary>
        internal int ResolveRoot(int vertex, IwTArray<int> parents)
        {
            if (parents[vertex] == -1)
            {
                return vertex;
            }
            return parents[vertex];
        }
        
        /// <summary>
        /// Draws the level-0 sample positions with a unit-length segment along each random tangent
        /// direction in Normals[0].
        /// </summary>
        public void Draw()
        {
            IwTArray<IwVector3d> points = this.SamplePositions[0];
            IwTArray<IwVector3d> normals = this.Normals[0];

            for (int i = 0; i < points.Size; ++i)
            {
                IwVector3d v2 = points[i];
                IwVector3d vf = v2 + normals[i];

                Gfx.DrawLine(v2, vf);
                Gfx.DrawPoint(v2);
            }
            Gfx.Show(false);
        }



        #region overlay
        /// <summary>
        /// Grows each level's four constraint arrays to that level's vertex count. It must follow
        /// InitializeLevels, which creates them empty, and precede any indexed write into them.
        /// </summary>
        internal void ResizeLevelBuffers()
        {
            for (int j = 0; j < this.SamplePositions.Size; ++j)
            {
                int numverts = this.Meshes[j].NumberOfVertices;
                this.ConstrainedDirections[j].SetSize(numverts);
                this.ConstrainedPoints[j].SetSize(numverts);
                this.ConstraintFlags[j].SetSize(numverts);
                this.PointWeights[j].SetSize(numverts);
            }
        }
                
        /// <summary>
        /// Every entry sets a direction and its ConstraintFlags entry at level 0; only flat enough
        /// entries also pin the vertex position.
        /// </summary>
        internal void ApplyDirectionConstraints(IwTArray<VertWithDirAndCurvature> dors)
        {
            IwMesh him = this.Meshes[0];
            IwTArray<IwVector3d> constrainedpoints = this.ConstrainedPoints[0];
            IwTArray<IwVector3d> constraineddata = this.ConstrainedDirections[0];
            IwTArray<double> constrainedpointflags = this.PointWeights[0];
            // The local names are crossed: constrainedpointflags is PointWeights and
            // constrainedpointstrength is ConstraintFlags.
            IwTArray<double> constrainedpointstrength = this.ConstraintFlags[0];
            foreach (VertWithDirAndCurvature vd in dors)
            {
                constraineddata[vd.Vert] = vd.Direction;
                constrainedpointstrength[vd.Vert] = 1.0;
                // A curvature of at least a tenth of Tolerance skips pinning; with Tolerance 1.0,
                // 0.05 pins and 0.2 does not.
                if (vd.Curvature >= this.Tolerance / 10.0)
                {
                    continue;
                }
                constrainedpoints[vd.Vert] = Meshes[0].VertexPoints[vd.Vert];
                constrainedpointflags[vd.Vert] = 1.0;
            }
        }


        internal void ApplyVertexConstraints()
        {
            IwMesh him = this.Meshes[0];
            IwTArray<IwVector3d> constrainedpoints = this.ConstrainedPoints[0];
            IwTArray<IwVector3d> constraineddata = this.ConstrainedDirections[0];
            IwTArray<double> constrainedpointflags = this.PointWeights[0];
            IwTArray<double> constrainedpointstrength = this.ConstraintFlags[0];

            // Each listed vertex is pinned at its current level-0 position. A non-zero normal also
            // becomes a unit direction constraint, while a zero one leaves the direction as it
            // was.
            for (int i = 0; i < this.ConstrainedVertices.Size; i++)
            {
                int currei = this.ConstrainedVertices[i];
                IwVector3d currentv = this.ConstrainedNormals[i];
                constrainedpoints[currei] = Meshes[0].VertexPoints[currei];
                constrainedpointflags[currei] = 1.0;
                if (currentv.Length() > 1e-12)
                {
                    currentv.Unitize();
                    constraineddata[currei] = currentv;
                    constrainedpointstrength[currei] = 1.0;
                }
            }
        }

        /// <summary>
        /// Works on level 0 in four steps: orient string edges into consistent chains, write edge
        /// directions and pinned endpoints into the constraint buffers, check the flagged
        /// directions, then recompute mesh normals at string vertices from the faces on one side.
        /// </summary>
        internal void ComputeStringEdgeDirections()
        {
            IwMesh him = this.Meshes[0];
            IwTArray<IwVector3d> constrainedpoints = this.ConstrainedPoints[0];
            IwTArray<IwVector3d> constraineddata = this.ConstrainedDirections[0];
            IwTArray<double> constrainedpointflags = this.PointWeights[0];
            IwTArray<double> constrainedpointstrength = this.ConstraintFlags[0];

            // look for all constrained edges
            HashSet<int> done = new HashSet<int>();

            IwTArray<IwStringEdge> strings = him.StringEdges;
            // A mesh without string edges leaves all buffers and normals unchanged.
            if (strings == null)
            {
                return;
            }
            // Working set of edges not yet placed in a chain; each outer pass removes one whole
            // chain.
            HashSet<IwStringEdge> stringofdoom = strings.CreateHashSet();
            if (strings != null)
            {
                // look for each string
                while (true)
                {
                    // Takes an arbitrary remaining edge as the seed; an empty set ends the search.
                    IwStringEdge start = null;
                    foreach (IwStringEdge q in stringofdoom)
                    {
                        start = q;
                        break;
                    }
                    if (start != null)
                    {
                        bool temp = stringofdoom.Remove(start);

                        // found the end of a string
                        int startvert = start.m_startVertex, endvert = start.m_endVertex;
                        while (true)
                        {
                            // Walks backwards from the seed while the current vertex has exactly
                            // two string edges; a vertex with one, or with three or more, ends the
                            // chain.
                            IwTArray<IwStringEdge> ps = him.VertexGetStringEdges(startvert);
                            if (ps.Size != 2)
                            {
                                break;
                            }
                            // we can continue this direction
                            IwStringEdge cont = null;
                            foreach (IwStringEdge q in ps)
                            {
                                if (stringofdoom.Contains(q))
                                {
                                    cont = q;
                                }
                            }
                            if (cont == null)
                            {
                                break;
                            }
                            temp = stringofdoom.Remove(cont);
                            // need to go the right way
                            if (cont.m_startVertex == startvert)
                            {
                                // Flips the next edge in place so it ends at the current vertex,
                                // keeping every edge of the chain pointing the same way.
                                cont.m_startVertex = cont.m_endVertex;
                                cont.m_endVertex = startvert;
                            }
                            startvert = cont.m_startVertex;
                        }
                        while (true)
                        {
                            // The same walk forwards from the seed's end vertex, flipping edges so
                            // each starts where the previous one ended.
                            IwTArray<IwStringEdge> ps = him.VertexGetStringEdges(endvert);
                            if (ps.Size != 2)
                            {
                                break;
                            }
                            // we can continue this direction
                            IwStringEdge cont = null;
                            foreach (IwStringEdge q in ps)
                            {
                                if (stringofdoom.Contains(q))
                                {
                                    cont = q;
                                }
                            }
                            if (cont == null)
                            {
                                break;
                            }
                            temp = stringofdoom.Remove(cont);

                            // need to go the right way
                            if (cont.m_endVertex == endvert)
                            {
                                cont.m_endVertex = cont.m_startVertex;
                                cont.m_startVertex = endvert;
                            }
                            endvert = cont.m_endVertex;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // now we found a string
                // bound it

                IwTArray<int> temparray = new IwTArray<int>();
                // Every string edge's endpoints go into done, even when the edge has zero length.
                foreach (IwStringEdge a in strings)
                {
                    bool tur = done.Add(a.m_startVertex);
                    bool turt = done.Add(a.m_endVertex);

                    IwVector3d v1 = him.VertexPoints[a.m_startVertex];
                    IwVector3d v2 = him.VertexPoints[a.m_endVertex];
                    IwVector3d v_split = v2 - v1;

                    // Edges shorter than 1e-12 set no constraint.
                    if (v_split.LengthSquared() > 1e-24)
                    {
                        v_split.Unitize();
                        IwVector3d pdir = v_split;
                        IwVector3d ndir = v_split;

                        constrainedpoints[a.m_startVertex] = v1;
                        constrainedpoints[a.m_endVertex] = v2;

                        IwVector3d v = constraineddata[a.m_startVertex];
                        // An existing direction at the start vertex is blended in after sign
                        // alignment. With edge (1,0,0) and stored (-1,0,0) the dot is negative, so
                        // pdir becomes (2,0,0), unitized to (1,0,0); a stored (0,1,0) gives
                        // (1,1,0)/sqrt(2).
                        if (v.Length() > 0.0)
                        {
                            if (pdir.Dot(constraineddata[a.m_startVertex]) < 0.0)
                            {
                                pdir -= constraineddata[a.m_startVertex];
                            }
                            else
                            {
                                pdir += constraineddata[a.m_startVertex];
                            }
                            pdir.Unitize();
                        }

                        // After alignment the squared length is 1 + |stored|^2 + 2|dot|, which is
                        // at least 1, so the unitized result has length 1.
                        if (pdir.Length() < 0.5)
                        {
                            IwAssert.Fails();
                        }

                        constraineddata[a.m_startVertex] = pdir;

                        // The same blending for the end vertex, using its own stored direction.
                        v = constraineddata[a.m_endVertex];
                        if (v.Length() > 0.0)
                        {
                            if (ndir.Dot(constraineddata[a.m_endVertex]) < 0.0)
                            {
                                ndir -= constraineddata[a.m_endVertex];
                            }
                            else
                            {
                                ndir += constraineddata[a.m_endVertex];
                            }
                            ndir.Unitize();
                        }

                        if (ndir.Length() < 0.5)
                        {
                            IwAssert.Fails();
                        }
                        
                        constraineddata[a.m_endVertex] = ndir;

                        // Both endpoints are pinned and flagged as directed.
                        constrainedpointflags[a.m_startVertex] = 1.0;
                        constrainedpointflags[a.m_endVertex] = 1.0;
                        constrainedpointstrength[a.m_startVertex] = 1.0;
                        constrainedpointstrength[a.m_endVertex] = 1.0;
                    }
                }

                // ensure directions
                for (int ij = 0; ij < constrainedpointstrength.Size; ++ij)
                {
                    // Every vertex flagged as directed must hold a direction at least half a unit
                    // long.
                    if (constrainedpointstrength[ij] != 0.0)
                    {
                        IwVector3d v1 = constraineddata[ij];
                        if (v1.Length() < 0.5)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }

            // compute normals of vertices adjacent to constraints
            IwTArray<int> edge_indices = new IwTArray<int>();
            // Normal pass: only string vertices that have at least two string edges and at least
            // one mesh edge are recomputed.
            foreach (int r in done)
            {
                IwTArray<IwStringEdge> strings_on_vert = him.VertexGetStringEdges(r);
                him.GetEdgeIndicesOfVertexIndex(r, edge_indices);
                if (edge_indices.Size == 0)
                {
                    continue;
                }
                if (strings_on_vert.Size < 2)
                {
                    continue;
                }

                int edgetouse = -1;
                // Starts from the mesh edge that runs from r to the far end of the first string
                // edge; if no such edge exists, the vertex is skipped.
                int vertouse = strings_on_vert[0].OtherVertex(r);

                foreach (int ei in edge_indices)
                {
                    if (him.MeshEdges[ei].endVertex == vertouse)
                    {
                        edgetouse = ei;
                        break;
                    }
                }
                if (edgetouse < 0)
                {
                    continue;
                }
                // float along cw orbit until we hit a constrained edge
                IwMeshEdge towork = him.MeshEdges[edgetouse];
                IwVector3d sum_normal = IwVector3d.Zero;
                while (true)
                {
                    // Each face met adds its normal, weighted by the angle at the edge's start
                    // vertex between this edge and the next clockwise edge; a 90 degree wedge
                    // weighs pi/2.
                    IwVector3d n = him.ComputeFaceNormal(towork.faceIndex);
                    IwVector3d psn = him.VertexPoints[towork.startVertex];
                    IwVector3d pen = him.VertexPoints[towork.endVertex]; // these should work
                    IwMeshEdge nedge = towork.GetCWEdge(him);
                    IwVector3d nsn = him.VertexPoints[nedge.startVertex];

                    // angle between the open part of the fan
                    IwVector3d nf = pen - psn, nn = nsn - psn;
                    double mag = Math.Sqrt(nf.Dot(nf) * nn.Dot(nn));
                    if (mag > 1e-12)
                    {
                        double ang = Math.Acos(nf.Dot(nn) / mag);
                        sum_normal += n * ang;
                    }

                    // The walk stops when the next edge reaches any string vertex or lies on a
                    // boundary, so only the faces on one side of the string count.
                    if (done.Contains(nedge.startVertex)) // then we should stop
                    {
                        break;
                    }
                    if (nedge.IsLamina())
                    {
                        break;
                    }
                    // Steps to the matching edge of the neighbouring face to continue the
                    // clockwise orbit.
                    towork = him.MeshEdges[nedge.radialEdgeIndex];
                }

                // set the normal appropriately
                    if (sum_normal.LengthSquared() > 1e-24)
                    {
                        // A zero sum leaves the existing normal in place.
                        sum_normal.Unitize();
                        him.NormalVectors[r] = sum_normal;
                    }
            }
        }

                
        #endregion



        /// <summary>
        /// draws the constraints on screen at a given level
        /// </summary>
        /// <param name="level">the level</param>
        public void DrawConstraints(int level)
        {
            // Reads this level's constraint arrays directly, so ResizeLevelBuffers must have sized
            // them. Yellow shows directed vertices and red shows pinned points, each drawn with
            // the vertex normal.
            IwMesh mesh = this.Meshes[level];
            IwTArray<IwVector3d> constrainedpoints = this.ConstrainedPoints[level];
            IwTArray<IwVector3d> constraineddata = this.ConstrainedDirections[level];
            IwTArray<double> constrainedpointflags = this.PointWeights[level];
            IwTArray<double> constrainedpointstrength = this.ConstraintFlags[level];
            
            Gfx.Erase();
            mesh.Draw(0);

            for (int i = 0; i < mesh.NumberOfVertices; ++i)
            {
                IwVector3d o = mesh.VertexPoints[i];
                Gfx.Yellow();
                if (constrainedpointstrength[i] > 0.0)
                {
                    constraineddata[i].Draw(o);
                    mesh.NormalVectors[i].Draw(o);
                }
                Gfx.Red();
                if (constrainedpointflags[i] > 0.0)
                {
                    constrainedpoints[i].Draw();
                    mesh.NormalVectors[i].Draw(o);
                }
            }
            Gfx.Show(false);
        }

        internal void InitializeLevels()
        {
            // Sizes every per-level array to Meshes.Size, so it must run after BuildHierarchy has
            // produced all levels. Calling it again replaces earlier samples and constraints.
            this.SamplePositions.SetSize(this.Meshes.Size);
            this.Normals.SetSize(this.Meshes.Size);
            this.ConstrainedPoints.SetSize(this.Meshes.Size);
            this.ConstrainedDirections.SetSize(this.Meshes.Size);
            this.PointWeights.SetSize(this.Meshes.Size);
            this.ConstraintFlags.SetSize(this.Meshes.Size);
            for (int i = 0; i < SamplePositions.Size; ++i)
            {
                IwTArray<IwVector3d> temp;
                // Each level gets fresh random tangent directions and positions jittered within
                // its radii; its constraint buffers start empty.
                this.SampleNormalDirections(Meshes[i], out temp);
                this.Normals[i] = temp;

                IwTArray<IwVector3d> temp2;
                this.SamplePerturbedPositions(Meshes[i], this.VertexRadii[i], out temp2);
                this.SamplePositions[i] = temp2;

                IwTArray<IwVector3d> cp = new IwTArray<IwVector3d>();
                this.ConstrainedPoints[i] = cp;

                IwTArray<IwVector3d> cd = new IwTArray<IwVector3d>();
                this.ConstrainedDirections[i] = cd;

                IwTArray<double> cf = new IwTArray<double>();
                this.PointWeights[i] = cf;

                IwTArray<double> cs = new IwTArray<double>();
                this.ConstraintFlags[i] = cs;
            }

            this.NeedsRebuild = false;
            this.NeedsRefresh = false;
        }

        internal void SampleNormalDirections(IwMesh mesh, out IwTArray<IwVector3d> directions)
        {
            // Uses a new generator for each call. Each direction is u1 cos(t) + v1 sin(t), with t
            // equal to 2*pi times the generator's value, so it lies in the plane of the tangent
            // frame.
            Pcg gen = new Pcg();
            directions = new IwTArray<IwVector3d>();
            directions.SetSize(mesh.NormalVectors.Size);

            for (int i = 0; i < mesh.NormalVectors.Size; ++i)
            {
                IwVector3d u1, v1;
                this.ComputeTangentFrame(mesh.NormalVectors[i], out u1, out v1);

                // rotate these by a random angle
                double rand = gen.NextDouble() * 2 * Math.PI;
                directions[i] = u1 * Math.Cos(rand) + v1 * Math.Sin(rand);
            }
        }

        internal void SamplePerturbedPositions(IwMesh mesh, IwTArray<double> radii, out IwTArray<IwVector3d> positions)
        {
            Pcg gen = new Pcg();
            positions = new IwTArray<IwVector3d>();

            positions.SetSize(mesh.NumberOfVertices);

            for (int i = 0; i < mesh.NumberOfVertices; ++i)
            {
                double ecur = radii[i]; // constraining xy to +- curv
                IwVector3d u1, v1;
                this.ComputeTangentFrame(mesh.NormalVectors[i], out u1, out v1);
                // a and b map the generator's 0..1 output onto -1..1, so each offset component
                // stays within the radius. Radius 0.5 with a = 0.2 and b = -1 moves the point by
                // 0.1 along u1 and by -0.5 along v1.
                double a = gen.NextDouble() * 2.0 - 1.0, b = gen.NextDouble() * 2.0 - 1.0;
                positions[i] = mesh.VertexPoints[i] + (u1 * a + v1 * b) * ecur;
            }
        }

        #endregion
        #region multimesh

        internal void ComputeLevelTransfers()
        {
            // One parallel pass per adjacent level pair, from finest to coarsest, so pass i sees
            // whatever earlier passes left in level i.
            for (int i = 0; i < this.Meshes.Size - 1; ++i)
            {
                IwMultiResolutionHierarchy.LevelBuffers buffers = new IwMultiResolutionHierarchy.LevelBuffers();
                buffers.FineNormals = this.Meshes[i].NormalVectors.DataArray;
                buffers.CoarseNormals = this.Meshes[i + 1].NormalVectors.DataArray;
                buffers.FineVertexPoints = this.Meshes[i].VertexPoints.DataArray;
                buffers.CoarseVertexPoints = this.Meshes[i + 1].VertexPoints.DataArray;
                buffers.CurrentDirections = this.ConstrainedDirections[i].DataArray;
                buffers.CoarseDirections = this.ConstrainedDirections[i + 1].DataArray;
                buffers.CurrentPoints = this.ConstrainedPoints[i].DataArray;
                buffers.CoarsePoints = this.ConstrainedPoints[i + 1].DataArray;
                buffers.CurrentFlags = this.ConstraintFlags[i].DataArray;
                buffers.CoarseFlags = this.ConstraintFlags[i + 1].DataArray;
                buffers.CurrentWeights = this.PointWeights[i].DataArray;
                buffers.CoarseWeights = this.PointWeights[i + 1].DataArray;
                buffers.FineRadii = this.VertexRadii[i].DataArray;
                double[] fineRadii = this.VertexRadii[i].DataArray;
                // LevelEdgePairs[i] tells which fine vertices formed each coarse vertex at level
                // i+1.
                buffers.EdgePairs = this.LevelEdgePairs[i];

                int numverts = this.Meshes[i + 1].NumberOfVertices;
                int numuserp = Environment.ProcessorCount;
                // Ranges run over coarse-level vertices. Max(1, ...) keeps the range non-empty and
                // the chunk size positive, both of which Partitioner.Create requires.
                ParallelLoopResult b = Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, Math.Max(1, numverts), Math.Max(1, numverts / numuserp)), buffers.TransferConstraints);
            }
        }

        internal void ComputeDirectionTransfers(int level)
        {
            // The same finest-to-coarsest sweep as ComputeLevelTransfers, but for the tangent
            // directions held in Normals, using TransferDirections.
            for (int j = 0; j < this.Meshes.Size - 1; ++j)
            {
                IwMultiResolutionHierarchy.PairBuffers pairs = new IwMultiResolutionHierarchy.PairBuffers();
                pairs.SourceNormals = this.Meshes[j].NormalVectors.DataArray;
                pairs.TargetNormals = this.Meshes[j + 1].NormalVectors.DataArray;
                pairs.SourceDirections = this.Normals[j].DataArray;
                pairs.TargetDirections = this.Normals[j + 1].DataArray;
                pairs.PairEdges = this.LevelEdgePairs[j];

                int numverts = this.Meshes[j + 1].NumberOfVertices;
                int numuserp = Environment.ProcessorCount;
                ParallelLoopResult a = Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, Math.Max(1, numverts), Math.Max(1, numverts / numuserp)), pairs.TransferDirections);
            }
        }

        internal void BuildHierarchy(bool force)
        {
            // Counts level 0 here; each new level's count is added below.
            this.TotalVertexCount = Meshes[0].NumberOfVertices;

            for (int i = 0; i < IwMultiResolutionHierarchy.MaxLevels; ++i)
            {
                IwMesh newMesh;
                IwTArray<IwIntVector2d> matches;
                IwTArray<int> indices;
                IwTArray<double> new_weights, new_curvatures;
                // Each pass coarsens the current coarsest level. A null result means no pair could
                // be matched, and it ends the loop.
                IwMeshAdjacencyMatrix construct = this.CoarsenLevel(AdjacencyMatrices[i], Meshes[i], VertexWeights[i], VertexRadii[i], out newMesh, out new_weights, out matches, out indices, out new_curvatures);
                if (construct == null)
                {
                    break;
                }
                this.TotalVertexCount += newMesh.NumberOfVertices;

                // Appended together so every per-level array stays aligned with Meshes.
                VertexWeights.Add(new_weights);
                AdjacencyMatrices.Add(construct);
                Meshes.Add(newMesh);
                LevelEdgePairs.Add(matches);
                LevelMergeMaps.Add(indices);
                VertexRadii.Add(new_curvatures);
                
                // A single remaining vertex cannot be paired further.
                if (newMesh.NumberOfVertices == 1)
                {
                    break;
                }
            }
            // Resets the view state. The sample and constraint arrays still need InitializeLevels.
            SelectedLevel = -1;
            ActiveLevel = -1;
            NeedsRebuild = false;
            NeedsRefresh = false;
        }

        private IwTArray<VertexPairWeight> MergeSortedLists(IwTArray<IwTArray<VertexPairWeight>> lists)
        {
            // Merges the partition lists, each sorted ascending by CompareTo, into one sorted
            // list. It splits the lists into two halves, has MergeHalf merge each half on its own
            // task into MergedResults, then merges the two results here.
            MergeState state = new MergeState();
            state.Owner = this;
            if (lists.Size == 1)
            {
                // A single list is returned as a new array built from it, and the original is left
                // undisposed.
                return new IwTArray<IwMultiResolutionHierarchy.VertexPairWeight>(lists[0]);
            }
            IwTArray<IwTArray<VertexPairWeight>> arrayone = new IwTArray<IwTArray<VertexPairWeight>>();
            IwTArray<IwTArray<VertexPairWeight>> arraytwo = new IwTArray<IwTArray<VertexPairWeight>>();
            int mid = lists.Size / 2;
            for (int i = 0; i < mid; ++i)
            {
                arrayone.Add(lists[i]);
            }
            for (int i = mid; i < lists.Size; ++i)
            {
                arraytwo.Add(lists[i]);
            }
            state.Halves = new IwTArray<IwTArray<VertexPairWeight>>[2];
            state.Halves[0] = arrayone;
            state.Halves[1] = arraytwo;
            state.MergedResults = new IwTArray<VertexPairWeight>[2];
            Parallel.For(0, 2, state.MergeHalf);
            IwTArray<VertexPairWeight> sortedLeft = state.MergedResults[0];
            IwTArray<VertexPairWeight> sortedRight = state.MergedResults[1];

                IwTArray<VertexPairWeight> final = new IwTArray<VertexPairWeight>(sortedLeft.Size + sortedRight.Size);
                final.SetSize(sortedLeft.Size + sortedRight.Size);
                VertexPairWeight[] leftArray = sortedLeft.DataArray;
                VertexPairWeight[] rightArray = sortedRight.DataArray;
                VertexPairWeight[] finalArray = final.DataArray;
                try
                {
                    int i = 0;
                    int fi = 0, li = 0;
                    int l_size = sortedLeft.Size;
                    int r_size = sortedRight.Size;
                    // Two-way merge: once one side is exhausted the rest of the other is copied.
                    // On equal keys the left element goes first, keeping the order of equal items.
                    while (li < l_size || fi < r_size)
                    {
                        if (li >= l_size)
                        {
                            finalArray[i++] = rightArray[fi++];
                            continue;
                        }
                        else if (fi >= r_size)
                        {
                            finalArray[i++] = leftArray[li++];
                            continue;
                        }

                        {
                            if (leftArray[li].CompareTo(rightArray[fi]) <= 0)
                                finalArray[i++] = leftArray[li++];
                            else
                            {
                                finalArray[i++] = rightArray[fi++];
                            }
                        }
                    }
                }
                finally
                {
                    // The two half results are disposed even if the merge throws.
                    sortedLeft.Dispose();
                    sortedRight.Dispose();
                }
                return final;
        }

        private IwTArray<VertexPairWeight> MergeSorted(IwTArray<VertexPairWeight> v1, IwTArray<VertexPairWeight> v2)
        {
            // Standalone two-way merge of two ascending lists. Both inputs are disposed
            // afterwards, so callers must not use them again.
            VertexPairWeight[] leftArray = v1.DataArray;
            VertexPairWeight[] rightArray = v2.DataArray;
            IwTArray<VertexPairWeight> final = new IwTArray<VertexPairWeight>(v1.Size + v2.Size);
            final.SetSize(v1.Size + v2.Size);
            VertexPairWeight[] finalArray = final.DataArray;
            try
            {
                int i = 0;
                int li = 0, fi = 0;
                int l_size = v1.Size;
                int r_size = v2.Size;
                while (li < l_size || fi < r_size)
                {
                    if (li >= l_size)
                    {
                        finalArray[i++] = rightArray[fi++];
                        continue;
                    }
                    else if (fi >= r_size)
                    {
                        finalArray[i++] = leftArray[li++];
                        continue;
                    }

                    {
                        if (leftArray[li].CompareTo(rightArray[fi]) <= 0)
                            finalArray[i++] = leftArray[li++];
                        else
                        {
                            finalArray[i++] = rightArray[fi++];
                        }
                    }
                }
            }
            finally
            {
                v1.Dispose();
                v2.Dispose();
            }
            return final;
        }

        private IwMeshAdjacencyMatrix CoarsenLevel(IwMeshAdjacencyMatrix source, IwMesh mesh, IwTArray<double> weights, IwTArray<double> radii, out IwMesh coarseMesh, out IwTArray<double> coarseWeights, out IwTArray<IwIntVector2d> matches, out IwTArray<int> indices, out IwTArray<double> coarseRadii)
        {
            // One coarsening pass. CollectCandidatePairs scores vertex pairs in parallel, and the
            // sorted pairs are matched greedily from the highest weight. Each match becomes one
            // coarse vertex, unmatched vertices are copied, string edges are remapped and the
            // coarse adjacency is rebuilt. Returns null when nothing merges.
            CoarsenState state = new CoarsenState();
            state.Radii = radii;
            state.MassSource = weights;
            state.Source = source;
            coarseWeights = new IwTArray<double>();
            coarseRadii = new IwTArray<double>();
            IwTArray<IwIntVector2d> new_matches = new IwTArray<IwIntVector2d>();
            IwTArray<int> new_indices = new IwTArray<int>();
            new_indices.SetSize(mesh.NumberOfVertices);
            // VertexMap comes from new_indices' DataArray and receives below the coarse index of
            // every fine vertex.
            state.VertexMap = new_indices.DataArray;
            matches = new_matches;
            indices = new_indices;

            coarseMesh = null;
            int last = state.Source.StartAdjVerts.LastElement;
            int nlast = state.Source.NumAdjVerts.LastElement;

            state.PartitionLists = new IwTArray<IwTArray<VertexPairWeight>>();

            int cores = state.Source.StartAdjVerts.Size;
            int numuserp = Environment.ProcessorCount;
            // CollectCandidatePairs gets the raw adjacency arrays assigned below and fills
            // PartitionLists, which are merged next.
            OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, cores,Math.Max(1, cores / numuserp));
            state.AdjLinks = state.Source.AdjVertLinks.DataArray;
            state.Normals = mesh.NormalVectors.DataArray;
            state.Masses = state.MassSource.DataArray;
            state.AdjCounts = state.Source.NumAdjVerts.DataArray;
            state.AdjStarts = state.Source.StartAdjVerts.DataArray;
            ParallelLoopResult result = Parallel.ForEach(rangePartitioner, state.CollectCandidatePairs);
            IwTArray<VertexPairWeight> all_vals = MergeSortedLists(state.PartitionLists);

            // Reversing the ascending list puts the heaviest pairs first.
            all_vals.ReverseArray();
            bool[] did_match = new bool[mesh.NumberOfVertices];
            IwTArray<VertexPairWeight> new_matches_fin = new IwTArray<VertexPairWeight>(10000000);
            foreach (VertexPairWeight cur in all_vals)
            {
                // Greedy matching: a pair is taken only if neither vertex is already matched, so
                // each vertex joins at most one pair. From (1,2,w=5), (2,3,w=4) and (3,4,w=3), the
                // pairs (1,2) and (3,4) are kept.
                if (did_match[cur.VertexA])
                {
                    continue;
                }
                if (did_match[cur.VertexB])
                {
                    continue;
                }
                did_match[cur.VertexA] = true;
                did_match[cur.VertexB] = true;
                new_matches_fin.Add(cur);
            }

            int numverts = mesh.NumberOfVertices;
            int new_size = new_matches_fin.Size;
            coarseMesh = new IwMesh();
            coarseMesh.Tolerance = mesh.Tolerance;
            coarseMesh.VertexPoints.ReSet();
            coarseMesh.NormalVectors.ReSet();
            VertexPairWeight[] matchesarray = new_matches_fin.DataArray;
            int numrep = new_matches_fin.Size;
            double[] weightarray = state.Radii.DataArray;

            IwVector3d[] vertpoints = mesh.VertexPoints.DataArray;

            for (int i = 0; i < numrep; i++)
            {

                VertexPairWeight cur_match = matchesarray[i];
                if (cur_match.VertexA != cur_match.VertexB)
                {
                    // The coarse vertex is the mass-weighted mean of the pair; its mass is the sum
                    // of both masses and its radius the smaller radius. Masses 1 and 3 at (0,0,0)
                    // and (4,0,0) give the point (3,0,0) with mass 4.
                    double fi = state.Masses[cur_match.VertexA];
                    double se = state.Masses[cur_match.VertexB];

                    double denom = fi + se;

                    double radius = Math.Min(weightarray[cur_match.VertexA], weightarray[cur_match.VertexB]);
                    coarseRadii.Add(radius);
                    IwVector3d rep;
                    // A near-zero total mass falls back to the midpoint.
                    if (denom > 1e-12)
                    {
                        rep = (vertpoints[cur_match.VertexA] * fi + vertpoints[cur_match.VertexB] * se) / denom;
                    }
                    else
                    {
                        rep = (vertpoints[cur_match.VertexA] + vertpoints[cur_match.VertexB]) / 2.0;
                    }

                    IwVector3d me = state.Normals[cur_match.VertexA] * fi + state.Normals[cur_match.VertexB] * se;
                    double m = me.Length();
                    // Normals are combined with the same masses and normalized; a cancelling sum
                    // falls back to +X.
                    if (m > 1e-12)
                    {
                        me /= m;
                    }
                    else
                    {
                        me = IwVector3d.UnitX;
                    }

                    new_matches.Add(new IwIntVector2d(cur_match.VertexA, cur_match.VertexB));
                    coarseMesh.VertexPoints.Add(rep);
                    coarseMesh.NormalVectors.Add(me);
                    coarseWeights.Add(denom);
                    // Both fine vertices map to the new coarse index, which is the last vertex
                    // added.
                    state.VertexMap[cur_match.VertexA] = coarseMesh.VertexPoints.Size - 1;
                    state.VertexMap[cur_match.VertexB] = coarseMesh.VertexPoints.Size - 1;
                }
            }
            // With no merged pair the level cannot shrink, and the null return tells
            // BuildHierarchy to stop.
            if (new_matches.Size == 0)
            {
                return null;
            }
            // Unmatched vertices are copied unchanged after all merged ones and recorded as (i,
            // -1).
            for (int i = 0; i < mesh.NumberOfVertices; i++)
            {
                if (!did_match[i])
                {
                    coarseRadii.Add(state.Radii[i]);
                    coarseMesh.VertexPoints.Add(mesh.VertexPoints[i]);
                    coarseMesh.NormalVectors.Add(mesh.NormalVectors[i]);
                    coarseWeights.Add(state.MassSource[i]);
                    new_matches.Add(new IwIntVector2d(i, -1));
                    state.VertexMap[i] = coarseMesh.VertexPoints.Size - 1;
                }
            }

            // String edges are carried over through VertexMap, and an edge whose ends fall into
            // the same coarse vertex is dropped. The IwStringEdge constructor receives the coarse
            // mesh, whose string edge storage is prepared first.
            if (mesh.StringEdges != null)
            {
                coarseMesh.InitializeVertToStringEdges();
                coarseMesh.StringEdges = new IwTArray<IwStringEdge>();
                //attempt to recopy all the string edges
                foreach (IwStringEdge cur_edge in mesh.StringEdges)
                {
                    //get start and end
                    int starty = state.VertexMap[cur_edge.m_startVertex];
                    int endy = state.VertexMap[cur_edge.m_endVertex];
                    if (starty != endy)
                    {
                        new IwStringEdge(coarseMesh, cur_edge.m_edgeType, starty, endy);

                    }
                }
            }
            state.Result = new IwMeshAdjacencyMatrix();

            state.Result.Mesh = coarseMesh;

            state.Result.NumAdjVerts = new IwTArray<int>();
            // Per-vertex neighbour counts of the coarse level, filled by BuildAdjacencyLinks.
            state.Result.NumAdjVerts.SetSize(coarseMesh.NumberOfVertices);

            state.Result.StartAdjVerts = new IwTArray<int>();
            state.Result.StartAdjVerts.SetSize(coarseMesh.NumberOfVertices);

            state.Result.AdjVertLinks = new IwTArray<Adjacency.VertexLink>();

            int abht = coarseMesh.NumberOfVertices;
            if (abht == 0)
            {
                return null;
            }
            int numuserrrp = Environment.ProcessorCount;
            OrderablePartitioner<Tuple<int, int>> rangePartitionert = Partitioner.Create(0, Math.Max(1, abht), Math.Max(1, abht / numuserrrp));

            state.LinkKeys = new IwTArray<int>();
            state.ResultLinks = new IwTArray<IwTArray<Adjacency.VertexLink>>();

            state.Edges = new_matches.DataArray;
            // BuildAdjacencyLinks runs over chunks of coarse vertices in parallel, using the fine
            // adjacency, VertexMap and Edges. It fills NumAdjVerts, and ResultLinks holds link
            // blocks with one key per block in LinkKeys.
            ParallelLoopResult d = Parallel.ForEach(rangePartitionert, state.BuildAdjacencyLinks);
            // Exclusive prefix sum of the counts: counts 2, 3, 1 give starts 0, 2, 5 and 6 links
            // in total.
            state.Result.StartAdjVerts[0] = 0;
            for (int i = 1; i < state.Result.NumAdjVerts.Size; i++)
            {
                state.Result.StartAdjVerts[i] = state.Result.StartAdjVerts[i - 1] + state.Result.NumAdjVerts[i - 1];
            }
            int last_idx = state.Result.StartAdjVerts.LastElement + state.Result.NumAdjVerts.LastElement;
            state.Result.AdjVertLinks.SetDataSize(last_idx);

            // Appends the link blocks in ascending key order. Each used key is set to 99999999 so
            // it is not picked again, and the loop ends when no key is below that value.
            while (true)
            {
                int minval = 99999999, minpos = -1;
                for (int m = 0; m < state.LinkKeys.Size; m++)
                {
                    if (state.LinkKeys[m] < minval)
                    {
                        minval = state.LinkKeys[m];
                        minpos = m;
                    }
                }
                if (minpos < 0)
                {
                    break;
                }
                state.LinkKeys[minpos] = 99999999;
                int tempor = state.Result.AdjVertLinks.Append(state.ResultLinks[minpos]);
                state.ResultLinks[minpos].Dispose();
                state.ResultLinks[minpos] = null;
            }

            return state.Result;
        }
        #endregion

        /// <summary>
        /// A scored candidate pair. Ordering is by Weight, then VertexA, then VertexB, so two pairs
        /// compare equal only when all three match, which makes the sort and the greedy matching
        /// repeatable.
        /// </summary>
        internal sealed class VertexPairWeight : System.IComparable<IwMultiResolutionHierarchy.VertexPairWeight>
        {
            internal int VertexA;
            internal int VertexB;
            internal double Weight;
            internal VertexPairWeight(int vertexA, int vertexB, double weight)
            {
                this.VertexA = vertexA;
                this.VertexB = vertexB;
                this.Weight = weight;
            }
            public int CompareTo(IwMultiResolutionHierarchy.VertexPairWeight that)
            {
                int compper = this.Weight.CompareTo(that.Weight);
                if (compper == 0)
                {
                    if (this.VertexA > that.VertexA)
                        return 1;
                    if (this.VertexA < that.VertexA)
                        return -1;
                    if (this.VertexB > that.VertexB)
                        return 1;
                    if (this.VertexB < that.VertexB)
                        return -1;
                    return 0;
                }
                else
                {
                    return compper;
                }
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // Formats the pair as "a:b, w".
                StringBuilder name = sb.AppendFormat("{0}:{1}, {2}", this.VertexA, this.VertexB, this.Weight);
                return sb.ToString();
            }
        }

        private sealed partial class CoarseningContext
        {
            /// <summary>
            /// Shared state that BuildClusters hands to CollectEdges.
            /// </summary>
            public IwMeshAdjacencyMatrix Adjacency;
            public double Scale;
            public IwTArray<double> Radii;
            public double InverseScale;
            public IwTArray<IwVector3d> Normals;
            public IwTArray<IwVector3d> Directions;
            public IwTArray<IwVector3d> Points;
            public IwTArray<IwVector3d> SamplePoints;
            /// <summary>
            /// Printed as the edge count after the gather.
            /// </summary>
            public int MergeCount;
            public IwTArray<Adjacency.Edge> EdgeList;
            public IwTArray<IwTArray<int>> Clusters;
            public CoarseningContext()
            {
            }
        }

        private sealed partial class LevelBuffers
        {
            /// <summary>
            /// Arrays of fine level i and coarse level i+1 for TransferConstraints; the Current*
            /// fields belong to the fine level.
            /// </summary>
            public IwTArray<IwIntVector2d> EdgePairs;
            public double[] CurrentFlags;
            public double[] CurrentWeights;
            public IwVector3d[] CurrentDirections;
            public IwVector3d[] FineNormals;
            public IwVector3d[] CoarseNormals;
            public IwVector3d[] CurrentPoints;
            public IwVector3d[] FineVertexPoints;
            public double[] FineRadii;
            public IwVector3d[] CoarseVertexPoints;
            public double[] CoarseFlags;
            public double[] CoarseWeights;
            public IwVector3d[] CoarseDirections;
            public IwVector3d[] CoarsePoints;
            public LevelBuffers()
            {
            }
        }


        private sealed partial class PairBuffers
        {
            /// <summary>
            /// Source is the fine level and Target the coarse level for TransferDirections;
            /// PairEdges is that step's LevelEdgePairs entry.
            /// </summary>
            public IwTArray<IwIntVector2d> PairEdges;
            public IwVector3d[] SourceDirections;
            public IwVector3d[] SourceNormals;
            public IwVector3d[] TargetNormals;
            public IwVector3d[] TargetDirections;
            public PairBuffers()
            {
            }
        }

        private sealed partial class MergeState
        {
            /// <summary>
            /// MergedResults[k] receives the merged list of Halves[k].
            /// </summary>
            public IwTArray<VertexPairWeight>[] MergedResults;
            public IwMultiResolutionHierarchy Owner;
            public IwTArray<IwTArray<VertexPairWeight>>[] Halves;
            public MergeState()
            {
            }
        }

        private sealed partial class CoarsenState
        {
            /// <summary>
            /// Shared by the parallel callbacks of one CoarsenLevel call.
            /// </summary>
            public IwTArray<IwTArray<VertexPairWeight>> PartitionLists;
            public int[] AdjCounts;
            public int[] AdjStarts;
            public IwTArray<double> Radii;
            public IwVector3d[] Normals;
            public Adjacency.VertexLink[] AdjLinks;
            public double[] Masses;
            public IwTArray<double> MassSource;
            public IwIntVector2d[] Edges;
            public IwMeshAdjacencyMatrix Source;
            /// <summary>
            /// Fine vertex index to coarse vertex index.
            /// </summary>
            public int[] VertexMap;
            public IwMeshAdjacencyMatrix Result;
            public IwTArray<IwTArray<Adjacency.VertexLink>> ResultLinks;
            /// <summary>
            /// One key per ResultLinks block, giving the order in which the blocks are appended.
            /// </summary>
            public IwTArray<int> LinkKeys;
            public CoarsenState()
            {
            }
        }
    }
}
