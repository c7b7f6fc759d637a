/*
 * Builds a hierarchy of face clusters over a mesh by greedy merging. LoadMeshIntoClusters must run
 * first: it makes one cluster per face, computes per-face areas and normals and per-vertex areas,
 * and links each pair of adjacent clusters with two mated dual edges. Each primary edge is given a
 * merge cost, the lowest of plane, sphere and cylinder fitting errors, and is put into
 * IwBigSorter. CombineClusters then repeatedly takes the first edge from the sorter and merges its
 * two clusters into a parent, re-costing the new cluster's edges. GetClustersAtLevel walks the
 * resulting tree by cluster age to recover a coarser or finer partition.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Sorting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.IwGeometry.Mesh
{


    /// <summary>
    /// Sorts dual edges by their merge cost. Edges with a near zero cost are kept apart and handed out first,
	/// ties in the sorted tree are broken by nudging the merge cost up a little.
    /// </summary>
    internal class IwBigSorter : IwAObject
    {
        /// <summary>
        /// Stores one dual edge per adjacent cluster pair; only the primary edge of a mated pair is
        /// added, and its mate's cost is set to -1 to mark it as the side that is not sorted.
        /// </summary>
        internal void Add(DualEdge de)
        {
			// Costs below 1e-6, negative ones included, skip the tree entirely, so ties among
			// near-zero costs never reach the nudging loop.
			if (de.mergeCost < 0.000001)
            {
				m_zeroLengthEdges.Add(de);
				return;
            }

            de.mate.mergeCost = -1;
            // Raises the cost by a relative 1e-12 until the tree no longer reports a match, so the
            // bag ends up holding distinct keys; a cost of 2.0 becomes 2.000000000002 after one
            // pass. Because near-zero costs were diverted above, each nudge is a real positive
            // step.
            while (m_treeSort.Contains(de))
            {
                de.mergeCost += de.mergeCost * .000000000001;
            }
            m_treeSort.Add(de);
        }

        /// <summary>
        /// Looks in the zero-cost set first, because an edge lives in exactly one of the two
        /// containers depending on the cost it had when it was added.
        /// </summary>
        internal void Remove(DualEdge de)
        {
			if(m_zeroLengthEdges.Contains(de))
            {
				m_zeroLengthEdges.Remove(de);
				return;
            }

			m_treeSort.Remove(de);
        }

        internal int Count
        {
            get { return m_treeSort.Count + m_zeroLengthEdges.Count; }
        }

        /// <summary>
        /// Zero-cost edges always come before any edge in the tree, so the cheapest merges happen
        /// first.
        /// </summary>
        internal DualEdge First()
        {
			if (m_zeroLengthEdges.Count > 0)
			{
				// Returns whichever element the HashSet enumerates first, so the order among
				// zero-cost edges is not defined.
				foreach (DualEdge de in m_zeroLengthEdges)
                {
					return de;
                }
			}

            return (m_treeSort.First());
        }

        /// <summary>
        /// Holds edges with a cost of at least 1e-6, in the tree's order.
        /// </summary>
        internal TreeBag<DualEdge> m_treeSort = new TreeBag<DualEdge>();

        /// <summary>
        /// Holds edges whose cost was below 1e-6 when they were added.
        /// </summary>
        internal HashSet<DualEdge> m_zeroLengthEdges = new HashSet<DualEdge>();
    }
    internal class IwMeshSegmentationHFC
    {
		/// <summary>
		/// Cluster state shared with FaceCluster: m_activeClusters holds only the current roots of
		/// the merge tree. Each merge removes two roots and adds one, so the count drops by exactly
		/// one per merge.
		/// </summary>
		internal IwMesh m_mesh;
		internal IwBigSorter m_sortedDualEdges = new IwBigSorter();
		internal HashSet<FaceCluster> m_activeClusters = new HashSet<FaceCluster>();


		/// <summary>
		/// Edge topology is built here because the cylinder cost and the dual-edge setup both query
		/// mesh edges and face adjacency.
		/// </summary>
		internal IwMeshSegmentationHFC(IwMesh mesh)
        {
			m_mesh = mesh;
			mesh.CreateEdgeTopology();
        }


        /// <summary>
        /// Each array is indexed by mesh vertex or face index and filled in LoadMeshIntoClusters.
        /// During cost computation they are only read, which is what lets the cost calls run in
        /// parallel.
        /// </summary>
        internal IwTArray<double> m_allVertexAreas = new IwTArray<double>();
        internal IwTArray<double> m_allFaceAreas = new IwTArray<double>();
		internal IwTArray<IwVector3d> m_allFaceNormals = new IwTArray<IwVector3d>();

        /// <summary>
        /// Gathers the points, weights and faces of both clusters into single arrays, fits all
        /// three surface types and returns the smallest error.
        /// </summary>
        internal double CalculateMergeCost(FaceCluster cluster1, FaceCluster cluster2)
        {
            IwTArray<int> m_allFaces = new IwTArray<int>();
            IwTArray<int> cluster2Faces = new IwTArray<int>();
            cluster1.GetFaces(m_allFaces);
            cluster2.GetFaces(cluster2Faces);
            // The same addedPtIndices set is passed to both GetPoints calls, so indices recorded
            // while collecting cluster1 are visible while collecting cluster2.
            HashSet<int> addedPtIndices = new HashSet<int>();
            IwTArray<IwVector3d> clusterPoints = new IwTArray<IwVector3d>();
            IwTArray<double> areas = new IwTArray<double>();
            cluster1.GetPoints(m_allFaces, clusterPoints, areas, addedPtIndices, m_allVertexAreas);
            IwTArray<IwVector3d> cluster2Points = new IwTArray<IwVector3d>();
            IwTArray<double> cluster2Areas = new IwTArray<double>();
            cluster2.GetPoints(cluster2Faces, cluster2Points, cluster2Areas, addedPtIndices, m_allVertexAreas);
            clusterPoints.Append(cluster2Points);
            areas.Append(cluster2Areas);
            m_allFaces.Append(cluster2Faces);

            IwTArray<IwVector3d> faceNormals = new IwTArray<IwVector3d>();
            // The plane fit gets only the normals of these faces. The cylinder fit gets the whole
            // mesh normal array, because it looks normals up by mesh face index.
            foreach (int index in m_allFaces)
            {
				faceNormals.Add(m_allFaceNormals[index]);
            }

            double planeCost = 0;
            double sphereMergeCost = 0;
            double cylinderMergeCost = 0;
            planeCost  = CalculateMergeCostPlane(clusterPoints, areas, faceNormals, out IwVector3d doubleMergePlanePoint, out IwVector3d doubleMergeNormal);
            sphereMergeCost = CalculateMergeCostSphere(clusterPoints, areas, out IwVector3d sphereCenter, out double sphereRadius);
            cylinderMergeCost = CalculateMergeCostCylinder(clusterPoints, areas, m_allFaces, m_allFaceNormals, out IwVector3d cylinderCenter, out IwVector3d cylinderAxis, out double cylinderRadius);
            // The sphere wins only when it is strictly cheaper than both other fits, and ties fall
            // to the plane. For example, plane 5, sphere 5 and cylinder 3 return 3 from the
            // cylinder.
            if (sphereMergeCost < planeCost && sphereMergeCost < cylinderMergeCost)
            {
                return sphereMergeCost;
            }
            if (cylinderMergeCost < planeCost)
            {
                return cylinderMergeCost;
            }

            return planeCost;
        }

        /// <summary>
        /// Error is the area-weighted sum of squared signed distances to the best-fit plane. A
        /// point 0.1 off the plane with area 2 adds 2 × 0.01 = 0.02.
        /// </summary>
        internal static double CalculateMergeCostPlane(IwTArray<IwVector3d> points, IwTArray<double> areas, IwTArray<IwVector3d> faceNormals, 
														out IwVector3d planePoint, out IwVector3d planeNormal)
        {
			planePoint = IwVector3d.Zero;
			planeNormal = IwVector3d.Zero;

            ImplicitPlane plane = IwGeometryUtilities.BestFitPlane(points,areas);

            if(plane != null)
            {
                planePoint = plane.Origin;
                planeNormal = plane.Axis;
                IwVector3d faceNormal = new IwVector3d(0,0,0);
                foreach (var item in faceNormals)
                {
                    faceNormal += item;
                }
                // Face normals that cancel, such as (0,0,1) and (0,0,-1), give a near-zero sum,
                // and the pair is priced with a very large sentinel so this fit loses the
                // comparison.
                if (faceNormal.LengthSquared() < .000000000000000000000001)
                {
                    return 1.7976931348623158e+307;
                }
                faceNormal.Unitize();

                IwVector3d averageCentroidPos = new IwVector3d(0,0,0);
                foreach (var item in points)
                {
					averageCentroidPos += item;
                }
                averageCentroidPos /= points.Size;
            }
            double squaredError = 0;
            for (int i = 0; i < points.Size; i++)
            {
				IwVector3d pointVec = points[i];
                double dot = planeNormal.Dot(pointVec - planePoint);
                squaredError += areas[i] * dot * dot;
			}

            return squaredError;
        }

        /// <summary>
        /// The sentinel is returned for fewer than 20 points, so small clusters are never priced as
        /// spheres.
        /// </summary>
        internal static double CalculateMergeCostSphere(IwTArray<IwVector3d> points, IwTArray<double> areas,
                                                        out IwVector3d center, out double radius)
        {
            center = new IwVector3d(0,0,0);
            radius = 0;
            if (points.Size < 20)
            {
                return 1.7976931348623158e+307;
            }
            IwGeometryUtilities.BestFitSphere(points, areas, out _, out _);
			double squaredError = 0;
            foreach (var item in points)
            {
				double distance = item.DistanceBetween(center);
                squaredError += (distance - radius)*(distance - radius);
            }
            return squaredError;
        }

        /// <summary>
        /// The sentinel is returned below 200 points, so only large clusters can be priced as
        /// cylinders. The faceNormals argument here is indexed by mesh face index, not by position
        /// in the faces array.
        /// </summary>
        internal double CalculateMergeCostCylinder(IwTArray<IwVector3d> points, IwTArray<double> areas, 
													IwTArray<int> faces, IwTArray<IwVector3d> faceNormals,
													out IwVector3d centerPoint, 
													out IwVector3d cylinderAxis, out double radius)
        {
			centerPoint = IwVector3d.Zero;
			cylinderAxis = IwVector3d.Zero;
			radius = 0;
			if(points.Size<200)
            {
				return 1.7976931348623158e+307;
            }

			//1) Accumulate a matrix from the edges shared by faces of the cluster, weighted by the angle between their faces and the edge length.
			//2) Use the largest eigen vector of that matrix as the cylinder axis.
			//3) Compute the center and radius.
			//4) Compute the area weighted least squares distance.

			//Compute the accumulation matrix of the shared edges
			IwHashArray<int> clusterFaces = new IwHashArray<int>(faces, 20);
            int numFaces = faces.Size;
            IwTArray<int> edgeIndices = new IwTArray<int>();
            IwMatrix facenormalPrimDiagMat= new IwMatrix(3,3);
            for (int faceCount = 0; faceCount < numFaces; faceCount++)
            {
                m_mesh.GetEdgeIndicesOfFaceIndex(faces[faceCount], edgeIndices);
                int edgeCount = edgeIndices.Size;
                for (int edgeInFaceCount = 0; edgeInFaceCount < edgeCount; edgeInFaceCount++)
                {
                    IwMeshEdge edge = m_mesh.MeshEdges[edgeIndices[edgeInFaceCount]];
                    if (edge.radialEdgeIndex != -1)
                    {
                        // Each shared edge is seen from both of its faces. Taking only the side
                        // whose radial index is not smaller handles each pair once.
                        if (edge.radialEdgeIndex >= edgeIndices[edgeInFaceCount])
                        {
                            IwMeshEdge radialEdge = m_mesh.MeshEdges[edge.radialEdgeIndex];
                            int radialFaceIndex = radialEdge.faceIndex;
                            // Only edges between two faces of this cluster contribute. Boundary
                            // edges and edges that border other clusters are skipped.
                            if(clusterFaces.Contains(radialFaceIndex))
                            {
                                IwVector3d point = m_mesh.VertexPoints[edge.startVertex];
                                IwVector3d vector = (m_mesh.VertexPoints[edge.endVertex] - point);
                                double vectorLength = vector.Length();
                                vector.Unitize();
                                IwVector3d firstNormal = faceNormals[edge.faceIndex];
                                IwVector3d secondNormal = faceNormals[radialFaceIndex];

                                // The weight is the angle between the two face normals in radians
                                // times the edge length. A 30° fold on an edge of length 2 weighs
                                // about 0.5236 × 2 ≈ 1.047. Coplanar neighbours, whose normals
                                // make no angle, add nothing.
                                double angleRadians = IwMath.DegreesToRadians(vector.CCWAngleBetweenInDegrees(firstNormal, secondNormal)) * vectorLength;

                                // Adds weight × v·vᵀ term by term, so the accumulated matrix stays
                                // symmetric.
                                facenormalPrimDiagMat[0][0] += (angleRadians* vector.x * vector.x);
                                facenormalPrimDiagMat[1][0] += (angleRadians * vector.x * vector.y);
                                facenormalPrimDiagMat[2][0] += (angleRadians * vector.x * vector.z);

                                facenormalPrimDiagMat[0][1] += (angleRadians * vector.y * vector.x);
                                facenormalPrimDiagMat[1][1] += (angleRadians * vector.y * vector.y);
                                facenormalPrimDiagMat[2][1] += (angleRadians * vector.y * vector.z);

                                facenormalPrimDiagMat[0][2] += (angleRadians * vector.z * vector.x);
                                facenormalPrimDiagMat[1][2] += (angleRadians * vector.z * vector.y);
                                facenormalPrimDiagMat[2][2] += (angleRadians * vector.z * vector.z);
                            }
                        }
                    }
                }
            }

			IwVector3d avCenterPoint = IwVector3d.Zero;
			int numClusterPoints = points.Size;
            for (int pointInClusterCount = 0; pointInClusterCount < numClusterPoints; pointInClusterCount++)
            {
                avCenterPoint += points[pointInClusterCount];
            }
            // Dividing is safe here, since the early return guarantees at least 200 points.
            avCenterPoint /= numClusterPoints;

            double[] eigenValues = new double[3];
            IwVector3d[] eigenVectors = new IwVector3d[3];
            // With no eigenvectors there is no axis to fit, so the sentinel is returned.
            facenormalPrimDiagMat.Compute3x3EigenVectors(out int count, eigenValues, eigenVectors);
            if(count==0)
            {
                return 1.7976931348623158e+307;

            }
			// The first eigenvector returned is taken as the axis and normalised before the circle
			// fit.
			IwVector3d biggestEigenVector = eigenVectors[0];
            biggestEigenVector.Unitize();

            // A true result means the circle fit failed, and then the cylinder is priced with the
            // sentinel.
            bool bestFitFails = IwGeometryUtilities.BestFitCircle(points, areas, avCenterPoint, biggestEigenVector, out centerPoint, out radius);
            if(bestFitFails)
            {
                return 1.7976931348623158e+307;
            }

            double squaredError = 0;
			cylinderAxis = biggestEigenVector;

			//Compute the error
			for (int pointInClusterCount = 0; pointInClusterCount < numClusterPoints; pointInClusterCount++)
			{
				// The offset from the fitted center is combined with the unit axis by the vector *
				// operator. Its length is compared with the radius, weighted by the point's area.
				IwVector3d vector3D = (points[pointInClusterCount] - centerPoint) * cylinderAxis;
				double lengthToAxis = vector3D.Length();
                squaredError += areas[pointInClusterCount] * (lengthToAxis - radius) * (lengthToAxis - radius);
			}
            return squaredError;
        }

        /// <summary>
        /// Must run before CombineClusters. The progress tracker reports 0–10 % for this step, with
        /// fractions of that range reported along the way.
        /// </summary>
        internal void LoadMeshIntoClusters(IwProgressTracker tracker)
        {
            tracker.SetCurrentTask("Initialization", 0, 10);
            Dictionary<int, FaceCluster> childClusterMap = new Dictionary<int, FaceCluster>();
			int numFaces = m_mesh.FaceVertexCounts.Size;
			
			//Compute the area of each face.
			m_allFaceAreas.ReSet();
            // Each face starts as its own leaf cluster of age 0. childClusterMap lets the
            // adjacency loop find a face's cluster by its index.
            for (int faceCount = 0; faceCount < numFaces; faceCount++)
            {
				//Compute the face area and normal and save them.
				m_allFaceAreas.Add(m_mesh.ComputeFaceArea(faceCount));
				m_allFaceNormals.Add(m_mesh.ComputeFaceNormal(faceCount));

                FaceCluster cluster = new FaceCluster(this);

				m_activeClusters.Add(cluster);

				childClusterMap.Add(faceCount, cluster);
                cluster.meshFaceIndex = faceCount;

				//Age of all of the inital clusters is zero.
				cluster.age = 0;
            }
			tracker.UpdateCurrentTaskPercentage(.1);

			//Compute the area of each vertex by dividing each face area evenly among its vertices.
			int numVerts = m_mesh.VertexPoints.Size;
            for (int vertCount = 0; vertCount < numVerts; vertCount++)
            {
				m_allVertexAreas.Add(0);
            }
            IwTArray<int> faces = new IwTArray<int>();
            for (int faceCount = 0; faceCount < numFaces; faceCount++)
            {
				// The array named faces holds vertex indices here. Each vertex gets an equal share
				// of the face area: a triangle of area 3 gives each corner 1, and a quad of area 3
				// gives each corner 0.75.
				m_mesh.GetVertexIndicesOfFaceIndex(faceCount,  faces);

				//Share the face area evenly among the vertices of the face.
				double faceArea = m_allFaceAreas[faceCount] / faces.Size;
                foreach (int vertInd in faces)
                {
					m_allVertexAreas[vertInd] += faceArea;

                }

            }
            tracker.UpdateCurrentTaskPercentage(.2);
			IwTArray<int> adjacentFaceIndices = new IwTArray<int>();

			//We will create the dual edges here.
            IwTArray<DualEdge> primaryDualEdges = new IwTArray<DualEdge>();

            foreach (FaceCluster cluster in m_activeClusters)
            {
                //Store the dual edges of all of the children here.
                m_mesh.GetAdjacentFaceIndices(cluster.meshFaceIndex, adjacentFaceIndices);
                foreach (int adjacentFaceIndex in adjacentFaceIndices)
                {
					//Get the adjacnetChildCluster
					FaceCluster adjacentCluster = childClusterMap[adjacentFaceIndex];
                    //Since we want to store the dual edges on each cluster but each pair of adjacnet clusters has two dual edges we
                    //only create the dual edge once. So only one of the original adjancent clusters will create the dual edge.
                    //It doesn't matter which.
                    if (adjacentCluster.meshFaceIndex >= cluster.meshFaceIndex)
                    {
						// Each cluster's list holds the edge that points at the neighbour, so an
						// edge's faceCluster is the cluster on the far side. Only
						// adjacentClusterEdge is kept as the pair's primary.
						DualEdge adjacentClusterEdge = new DualEdge(adjacentCluster);
                        DualEdge selfToAdjClusterEdge = new DualEdge(cluster, adjacentClusterEdge);
                        cluster.AddDualEdge(adjacentClusterEdge);
                        adjacentCluster.AddDualEdge(selfToAdjClusterEdge);
                        primaryDualEdges.Add(adjacentClusterEdge);
                    }

                }

            }
			tracker.UpdateCurrentTaskPercentage(.3);

			//Compute the costs of each dual edge;
			int numDualEdges = primaryDualEdges.Size;

            // Each iteration writes only its own edge's mergeCost and reads shared data that
            // nothing else writes during the loop.
            System.Threading.Tasks.Parallel.For(0, numDualEdges,
                 i =>
                 {
                     DualEdge de = primaryDualEdges[i];
                     de.mergeCost = CalculateMergeCost(de.faceCluster, de.mate.faceCluster);
                 });
            tracker.UpdateCurrentTaskPercentage(.9);

            //Sort the dual edges so we know which one to use first. We do this after the mergeCost is 
            //computed to make multi-threading easier.
            foreach (DualEdge de in primaryDualEdges)
            {
                // Adding to the sorter is kept single-threaded because Add can change the cost and
                // touches the mate.
                m_sortedDualEdges.Add(de);
            }
            tracker.ItterateToTaskEnd();
        }

        /// <summary>
		/// This function will merge together the two clusters associated with the passed in dual edge. The result will be a new cluster and the 
		/// two old clusters be removed from the m_activeCluster set
        /// </summary>
        /// <param name="de"></param>
        internal void MergeDualEdgeClusters(DualEdge de)
        {
            // Both edges of the pair are marked collapsed before the clusters are detached.
            de.collapsed = true;
            DualEdge mate = de.mate;
            mate.collapsed = true;

            //Get the two clusters. One of these is the 'self' in the dual edge
            FaceCluster cluster1 = de.faceCluster;

			//The other cluster
			FaceCluster cluster2 = mate.faceCluster;

            //Remove both clusters from the active clusters so we don't accidently handle them when we remove
            //this dual edge pair from the m_sortedDualEdges
            if (!m_activeClusters.Contains(cluster1))
            {
                // Merging a cluster that is no longer a root would corrupt the tree, so the merge
                // stops here.
                IwAssert.Fails();
                return;
            }

            if (!m_activeClusters.Contains(cluster2))
            {
                IwAssert.Fails();
                return;
            }
            // Removing two roots and adding one keeps the count at one less than before the merge.
            m_activeClusters.Remove(cluster1);
            m_activeClusters.Remove(cluster2);

            //Create a new cluster whose children are the two merged clusters.
            FaceCluster newCluster = new FaceCluster(this);
            newCluster.child1 = cluster1;
            newCluster.child2 = cluster2;

            m_activeClusters.Add(newCluster);

			// Age is the active count after the merge, so later merges get smaller ages. With 10
			// active clusters, the two are removed and the parent is added, leaving 9, so the
			// parent's age is 9.
			newCluster.age = m_activeClusters.Count;

			//The HashSet will contain all of the clusters on the other side of the dual edges. We will use this to make sure there
			//are no duplicated dual edges and collapse all duplicates. 
			HashSet<FaceCluster> unCollapsedClusters = new HashSet<FaceCluster>();


            cluster1.GetDualEdges();
            cluster2.GetDualEdges();

            //Combine the two edgelists.
            for (int listCount = 0; listCount < 2; listCount++)
            {
                // Both child lists are emptied and their edges re-homed onto the new cluster.
                // nextEdge is saved before the links are rewired.
                FaceCluster oldCluster = listCount == 0 ? cluster1 : cluster2;
                DualEdge curEdge = oldCluster.edgeList;
                oldCluster.edgeList = null;
                while (curEdge != null)
                {
                    // The merged pair is dropped because its two clusters are now one.
                    if (curEdge == mate || curEdge == de)
                    {
                        curEdge = curEdge.next;
                        continue;
                    }
                    // A null mate marks an edge already dropped as a duplicate by an earlier
                    // merge, so it is skipped.
                    if (curEdge.mate == null)
                    {
                        //This is an edge that has been removed already because it should be.
                        curEdge = curEdge.next;
                        continue;
                    }
                    // Only the primary side of a pair sits in the sorter, so that side is removed.
                    // It is re-added below with a fresh cost.
                    if(curEdge.primaryEdge)
                    {
                        m_sortedDualEdges.Remove(curEdge);
                    }
                    else
                    {
                        m_sortedDualEdges.Remove(curEdge.mate);
                    }
                    DualEdge nextEdge = curEdge.next;
                    // If both children border the same neighbour C, the second edge to C is
                    // dropped. Its mate is taken off C's list and both are unlinked, so the new
                    // cluster keeps one edge to C.
                    if (unCollapsedClusters.Contains(curEdge.faceCluster))
                    {

                        //We've added this cluster already. Time to collapse the edges into a single one. We'll do that lazily by just removing the mate and edge.
                        DualEdge temp = curEdge;
                        curEdge = curEdge.next;

                        DualEdge mateEdge = temp.mate;
                        temp.faceCluster.RemoveDualEdge(temp.mate);
                        temp.next = null;
                        temp.faceCluster = null;
                        temp.mate = null;
                        mateEdge.mate = null;
                        mateEdge.faceCluster = null;
                    }
                    else
                    {
                        // The surviving edge's mate now points back at the new cluster, so the
                        // neighbour sees the merged cluster.
                        unCollapsedClusters.Add(curEdge.faceCluster);
                        curEdge.mate.faceCluster = newCluster;
                        curEdge.next = newCluster.edgeList;
                        newCluster.edgeList = curEdge;
                    }
                    curEdge = nextEdge;
                }
            }


            // Every edge of the new cluster needs a new cost, because its own side changed.
            IwTArray<DualEdge> deArray = newCluster.GetDualEdges();
			int totalNumEdges = deArray.Size;
            ParallelOptions po = new()
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };

            System.Threading.Tasks.Parallel.For(0, totalNumEdges, po,
                 i =>
                 {
                     DualEdge newEdge = deArray[i];
                     newEdge.mergeCost = CalculateMergeCost(newEdge.faceCluster, newEdge.mate.faceCluster);
                     // The new cluster's side becomes primary and its mate gets -1. This keeps
                     // Remove, which goes by primaryEdge, finding the entry that is actually in
                     // the sorter.
                     newEdge.primaryEdge = true;
                     newEdge.mate.primaryEdge = false;
                     newEdge.mate.mergeCost = -1;
                });

            // Insertion stays serial, as in LoadMeshIntoClusters.
            foreach (DualEdge newEdge in deArray)
            {
                m_sortedDualEdges.Add(newEdge);
            }
        }

        /// <summary>
        /// Merges the cheapest pair until at most minActiveClusters roots remain or no dual edges
        /// are left. Progress goes to 10–80 % until 1000 clusters remain, then to 80–99 %.
        /// </summary>
        internal void CombineClusters(int minActiveClusters, IwProgressTracker tracker)
        {
			tracker.SetCurrentTask("First Level Reduction", 10, 80);
			int numClustersOne = m_activeClusters.Count;
            // Each merge lowers the count by exactly one, so a count that starts above 1000 passes
            // through 1000 exactly and the phase switch fires once.
            while (m_activeClusters.Count > minActiveClusters)
            {
                if (m_sortedDualEdges.Count == 0)
                {
                    break;
                }

				DualEdge de = m_sortedDualEdges.First();
                m_sortedDualEdges.Remove(de);

                // Reports progress at every multiple of 1000 clusters. Starting at 50,000, the
                // report at 25,000 clusters shows 0.5.
                if(m_activeClusters.Count % 1000 == 0 && m_activeClusters.Count > 1000)
                {
					tracker.UpdateCurrentTaskPercentage ((numClustersOne - m_activeClusters.Count) / (1.0 * numClustersOne));
                }
                if (m_activeClusters.Count == 1000 )
                {
					tracker.SetCurrentTask("Second Level Reduction", 80, 99);
                }
				// Below 1000 clusters, progress is measured against 1000. At 250 clusters it reads
				// 0.75.
				if (m_activeClusters.Count <= 1000)
                {
                    tracker.UpdateCurrentTaskPercentage ((1000- m_activeClusters.Count) / 1000.0);

                }

                MergeDualEdgeClusters(de);
            }
        }

        /// <summary>
        /// Walks each root down to the clusters that existed around clusterCount. Because ages
        /// shrink as merging proceeds, the walk stops at the first cluster whose age is at least
        /// clusterCount, or at a leaf.
        /// </summary>
        internal IwTArray<FaceCluster> GetClustersAtLevel(int clusterCount)
        {
            IwTArray<FaceCluster> clustersToPaint = new IwTArray<FaceCluster>();
            IwTArray<FaceCluster> descendCluster = new IwTArray<FaceCluster>();
            foreach (FaceCluster cluster in m_activeClusters)
            {
                descendCluster.ReSet();
                descendCluster.Add(cluster);
                while (descendCluster.Size > 0)
                {
					descendCluster.Pop(out FaceCluster curcluster);
                    // A parent of age 5 is split when clusterCount is 8. Its children, built
                    // earlier when more clusters were active, have larger ages and are kept unless
                    // they too are below 8.
                    if (curcluster.age < clusterCount && (curcluster.child1 != null || curcluster.child2 != null))
                    {
                        if (curcluster.child1 != null)
                        {
							descendCluster.Add(curcluster.child1);
                        }
                        if (curcluster.child2 != null)
                        {
							descendCluster.Add(curcluster.child2);
						}
					}
					else
					{
						clustersToPaint.Add(curcluster);
                    }
				}
			}
			return clustersToPaint;
        }

        /// <summary>
        /// Draws the clusters of the partition chosen by GetClustersAtLevel, calling
        /// Gfx.ChangeCurrentColor once before each cluster.
        /// </summary>
        internal void DrawLevel(int clusterCount)
        {
			IwTArray<FaceCluster> clustersToPaint = GetClustersAtLevel(clusterCount);
            foreach (FaceCluster cluster in clustersToPaint)
            {
                Gfx.ChangeCurrentColor();
                cluster.Draw();
            }
        }

		/// <summary>
		/// Draws only the current root clusters, calling Gfx.ChangeCurrentColor once before each.
		/// </summary>
		internal void Draw()
		{
            foreach (FaceCluster cluster in m_activeClusters)
            {
                Gfx.ChangeCurrentColor();
                cluster.Draw();
            }
        }
    }
}
