/*
 * Answers geometric queries against a mesh by walking its bounding volume hierarchy. The queries
 * are: the nearest point on the mesh to a given point, the nearest point within a maximum
 * distance, the hits of a ray, and the segments where a plane cuts the faces. Static entry points
 * fill in a solver instance (mesh, operation, tolerance, squared distance bound, caller's solution
 * array) and then call one traversal method. Each traversal pops nodes from an explicit stack,
 * discards nodes whose bounding sphere or box lies beyond the current best distance, and at leaves
 * tests visible faces nearest-first as triangle fans. Every accepted hit goes through
 * AddSortedSolution, which may lower m_dBestAnswerSoFarSq and reorders or trims the caller's
 * array, so the traversal re-reads the bound after each add.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
namespace Teltazo.SolidsSharp.Mesh
{
public partial class IwMeshSolverBVH
    {
        /// <summary>
        /// Stores the query settings but not the mesh, so callers assign m_mesh before calling any
        /// traversal method, as both static entry points do. The assertion limits the operation to
        /// the two minimize kinds and the two ray-fire kinds, the only ones AddSortedSolution
        /// accepts.
        /// </summary>
        public IwMeshSolverBVH(IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize ||
                            eSolverOperation == IwSolverOperationType.RayFire ||
                            eSolverOperation == IwSolverOperationType.MinimizeWithNormal ||
                            eSolverOperation == IwSolverOperationType.RayfireWithNormal);
            m_eSolverOperation = eSolverOperation;
            m_eSolutionRequested = eSolutionRequested;
            m_d3dTolerance = d3dTolerance;
            m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;
            m_pSolutions = rSolutions;
            m_cpOptVectors = cpOptVectors;
        }
        /// <summary>
        /// Mesh being queried; every traversal reads its BVH tree, face flags and vertex arrays
        /// from here.
        /// </summary>
        public IwMesh m_mesh;
        public IwSolverOperationType m_eSolverOperation;
        public IwSolutionRequestedType m_eSolutionRequested;
        public int m_lNumTrees;
        public int m_lNumVariables;
        public IwBVHTree m_apTree;
        public double m_d3dTolerance;
        /// <summary>
        /// Squared upper bound on an acceptable answer; within a query only AddSortedSolution
        /// changes it, and only by lowering it, while traversals work with its square root.
        /// Example: a bound of 25 means nodes and faces clearly farther than 5 are pruned.
        /// </summary>
        public double m_dBestAnswerSoFarSq;
        public double m_dAtDistance;
        public double m_dAtDistanceSq;
        /// <summary>
        /// Extra vectors for the query; MeshPointSolve reads index 0 as the reference normal or ray
        /// direction and, for ray fire with normal, index 1 as the normal.
        /// </summary>
        public IwVector3d[] m_cpOptVectors;
        /// <summary>
        /// Caller-owned result array; AddSortedSolution inserts into it and trims it in place, so
        /// results appear directly in the array the caller passed.
        /// </summary>
        public IwSolutionArray m_pSolutions;
        private IwTArray<FaceIntersectionSegment> m_faceIntersections;
        public IwTArray<FaceIntersectionSegment> FaceIntersections { get { return m_faceIntersections; } set { m_faceIntersections = value; } }
        public bool checkBothSides;
        /// <summary>
        /// Clears faceIntersections and then fills it with the plane cuts of each visible face near
        /// the plane. Nodes are visited depth-first from the tree's top node. A node is skipped
        /// when the plane distance reported for its center exceeds its bounding radius plus the
        /// tolerance. Leaf faces get the same test with their own sphere before the exact face cut
        /// is computed. Segments come out in traversal order, not sorted.
        /// </summary>
        public static void MeshPlaneIntersect(IwMesh mesh, IwVector3d planePoint, IwVector3d planeNormal,
                                              double d3dTolerance, IwTArray<FaceIntersectionSegment> faceIntersections)
        {
            faceIntersections.ReSet();
            IwBVHTreeNode pNode = mesh.BVHTree.TopNode;
            IwTArray<IwBVHTreeNode> traversalNodeList = new IwTArray<IwBVHTreeNode>(64);
            traversalNodeList.Add(pNode);
            IwTArray<double> axDistance = new IwTArray<double>(64);
            IwTArray<IwBVHObject> iwSortedTriangleList = new IwTArray<IwBVHObject>(64);
            while (traversalNodeList.Size > 0)
            {
                traversalNodeList.Pop(out pNode);
                double dCenterToPlaneDist = IwGeometryUtilities.PlanePointDistance(planePoint, planeNormal, pNode.m_center);
                // Written as a negated comparison so a NaN distance keeps the node instead of
                // pruning it. Example: radius 2 and tolerance 0.01 skip the node at a center
                // distance of 2.5 but descend at 2.005.
                if (!(dCenterToPlaneDist > (pNode.m_radius + d3dTolerance)))
                {
                    // Inner nodes carry both children; a null first child marks a leaf holding
                    // face objects.
                    if (pNode.m_child1 != null)
                    {
                        traversalNodeList.Push(pNode.m_child1);
                        traversalNodeList.Push(pNode.m_child2);
                    }
                    else
                    {
                        IwTArray<IwBVHObject> objects = pNode.m_objectsInNode;
                        int lSize = objects.Size;
                        IwBVHObject[] pObjects = objects.DataArray;
                        var triangles = new IwTArray<CacheFaceIntersectionSegment>();
                        for (int i = 0; i < lSize; i++)
                        {
                            IwBVHObject pObject = pObjects[i];
                            // Faces with the hide flag set are left out of every query in this
                            // file.
                            if (IwListNode.TestFlagStatic(mesh.FaceBitFlags[pObject.m_meshFace], ListNodeBitFlags.HideBitFlag))
                                continue;
                            double dFacePlaneDist = IwGeometryUtilities.PlanePointDistance(planePoint, planeNormal, pObject.m_center);
                            if (dFacePlaneDist > (pObject.m_radius + d3dTolerance))
                                continue;
                            // The triangles list is handed to IntersectPlaneWithFace, and its
                            // entries are then copied out as segments tagged with this face.
                            mesh.IntersectPlaneWithFace(pObject.m_meshFace, planePoint, planeNormal, triangles);
                            foreach (CacheFaceIntersectionSegment triangle in triangles)
                            {
                                // Each segment keeps the face index, the mesh and the face's
                                // bounding radius in a MeshFacePrimitive, so callers can tell
                                // which face produced it.
                                var x = new FaceIntersectionSegment
                                {
                                    startPoint = triangle.startPoint,
                                    endPoint = triangle.endPoint,
                                    face = new MeshFacePrimitive(pObject.m_meshFace, mesh, pObject.m_radius)
                                };
                                faceIntersections.Add(x);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds the nearest visible face points no farther than maximumDistance, using one solver
        /// instance kept per thread rather than allocating one per call. The bound passed on is
        /// maximumDistance squared; for example 5 gives 25, so nodes and faces beyond about 5 are
        /// pruned. The output array is cleared first, so an empty array after the call means
        /// nothing was accepted.
        /// </summary>
        public static void MeshPointSolveAtDistance(IwMesh mesh, IwVector3d crPoint, IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double minimumDistance, double maximumDistance, IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            IwAssert.NotNull(mesh);
            var bestAnswerSoFarSq = maximumDistance * maximumDistance;
            // The cached instance is built on this thread's first call, so the constructor's
            // assertion only checks the operation of that first call.
            if (_threadlocalAccumulator == null)
            {
                _threadlocalAccumulator = new IwMeshSolverBVH(eSolverOperation, eSolutionRequested, d3dTolerance, bestAnswerSoFarSq, null, rSolutions);
            }
            var bvhSolver = _threadlocalAccumulator;
            // Every field a query reads is overwritten here, so settings, mesh and results from an
            // earlier call on this thread cannot leak into this one.
            bvhSolver.m_eSolverOperation = eSolverOperation;
            bvhSolver.m_eSolutionRequested = eSolutionRequested;
            bvhSolver.m_d3dTolerance = d3dTolerance;
            bvhSolver.m_dBestAnswerSoFarSq = bestAnswerSoFarSq;
            bvhSolver.m_pSolutions = rSolutions;
            bvhSolver.m_cpOptVectors = null;
            bvhSolver.m_mesh = mesh;
            // No normal is passed, so every visible face within the bound is a candidate.
            bvhSolver.ClosestPointAtDistance(crPoint, null, minimumDistance);
        }
        /// <summary>
        /// One instance per thread, so calls on different threads do not share solver state; the
        /// field starts null on each thread and is filled lazily.
        /// </summary>
        [ThreadStatic]
        private static IwMeshSolverBVH _threadlocalAccumulator;
        /// <summary>
        /// Dispatches one closest-point or ray query to a fresh solver and leaves the answers in
        /// rSolutions, which is cleared first. An unsupported operation trips the assertion and
        /// returns with the array empty. The minimize-with-normal and ray-fire operations read
        /// cpOptVectors[0], and ray fire with normal also reads cpOptVectors[1], so those entries
        /// must be present.
        /// </summary>
        public static void MeshPointSolve(IwMesh mesh, IwVector3d crPoint, IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            
            if (eSolverOperation != IwSolverOperationType.Minimize &&
                eSolverOperation != IwSolverOperationType.RayFire &&
                eSolverOperation != IwSolverOperationType.MinimizeWithNormal &&
                eSolverOperation != IwSolverOperationType.RayfireWithNormal)
            {
                IwAssert.Fails();
                return;
            }
            IwAssert.NotNull(mesh);
            
            // A new instance per call, unlike MeshPointSolveAtDistance, so this path keeps no
            // solver state between calls.
            var bvhSolver = new IwMeshSolverBVH(eSolverOperation, eSolutionRequested,d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            bvhSolver.m_mesh = mesh;
            if (eSolverOperation == IwSolverOperationType.Minimize)
            {

               bvhSolver.ClosestPoint(crPoint, null);
            }
            else if (eSolverOperation == IwSolverOperationType.MinimizeWithNormal) 
            {
                // Faces whose orientation vector has a negative dot product with this normal are
                // rejected inside ClosestPoint.
                bvhSolver.ClosestPoint(crPoint, cpOptVectors[0]);
            }
            else if (eSolverOperation == IwSolverOperationType.RayFire)
            {
                bool hit;
                IwSolution bestAnswerInfo = new IwSolution();
                // FireRay adds each accepted hit to rSolutions through AddSortedSolution, since
                // m_pSolutions is that same array.
                bvhSolver.FireRay(crPoint, cpOptVectors[0], true, null, out hit, ref  bestAnswerInfo);

                if (hit)
                {
                    rSolutions.SetSize(1);
                    rSolutions[0] = bestAnswerInfo;
                }
            }
            else if (eSolverOperation == IwSolverOperationType.RayfireWithNormal)
            {
                 bool hit;
                IwSolution bestAnswerInfo = new IwSolution();
                bvhSolver.FireRay(crPoint, cpOptVectors[0], true, cpOptVectors[1], out hit, ref bestAnswerInfo);

                if (hit)
                {
                    rSolutions.SetSize(1);
                    rSolutions[0] = bestAnswerInfo;
                }
            }
        }
        /// <summary>
        /// Closest point on the mesh to the given point
        /// </summary>
        /// <param name="pointToDrop"></param>
        /// <param name="normal"></param>

        public void ClosestPoint(IwVector3d pointToDrop, IwVector3d? normal)
        {
            // Depth-first search for the nearest point, visiting the nearer child first. Nodes are
            // pruned first by a bounding-sphere bound, then by the gap between the node box and a
            // tolerance-sized box around the point. At a leaf, surviving faces are tested in order
            // of their sphere bound. Each face is split into a fan of triangles, and its smallest
            // squared triangle distance becomes the candidate. The face's summed orientation
            // vector is stored after the point in the solution.
            IwBVHTreeNode node = m_mesh.BVHTree.TopNode;
            if (_stackNodes == null)
                _stackNodes = new IwTArray<IwBVHTreeNode>(64);
            _stackNodes.ReSet();
            _stackNodes.Add(node);
            // Current best distance in plain units; it only shrinks, each time AddSortedSolution
            // accepts a closer face.
            double bestDistance = IwMath.Sqrt(this.m_dBestAnswerSoFarSq);
            // A degenerate box at the point, grown by the tolerance, so the box test below allows
            // the same slack as the sphere test.
            IwExtent3d pointExtent = new IwExtent3d(pointToDrop, pointToDrop);
            pointExtent.ExpandAbsolute(this.m_d3dTolerance);
            
            if(_distanceToPoint == null)
                _distanceToPoint = new IwTArray<double>(64);
            _distanceToPoint.ReSet();
            if(_faceObjectsIntersected == null)
                _faceObjectsIntersected = new IwTArray<IwBVHObject>(64);
            _faceObjectsIntersected.ReSet();
            var vertices = m_mesh.VertexPoints.DataArray;
            var vertindices = m_mesh.FaceVertexIndicies.DataArray;
            // Face vertex starts must be built before FaceVertexStarts is read; vertstart[f] and
            // vertcount[f] then give face f's slice of FaceVertexIndicies.
            m_mesh.SetupFaceVertexStarts();
            var vertstart = m_mesh.FaceVertexStarts.DataArray;
            var vertcount = m_mesh.FaceVertexCounts.DataArray;
            var flags = m_mesh.FaceBitFlags.DataArray;
            while (_stackNodes.Size > 0)
            {
                _stackNodes.Pop(out node);
                // Lower bound on the distance from the point to anything inside the node's sphere,
                // loosened by the tolerance. Example: 10 from the center, radius 3 and tolerance
                // 0.01 give 7.01, which prunes the node when the best is 5.
                double nodeDistance = pointToDrop.DistanceBetween(node.m_center) - node.m_radius + this.m_d3dTolerance;
                if (!(nodeDistance > bestDistance))
                {
                    // Second, box-based bound; a node is opened only if both bounds are within the
                    // best distance.
                    double boxDistance = IwMath.Sqrt(pointExtent.MinimumDistanceSquared(node.m_bBox));
                    if (!(boxDistance > bestDistance))
                    {
                        int objectCount;
                        IwBVHObject[] objectDataArray;
                        
                        double[] distArray;
                        int intersectSize;
                        IwBVHObject[] facearray;
                        bool allDone;
                        if (node.m_child1 != null)
                        {
                            // Squared center distances give the same order as plain distances and
                            // avoid two square roots.
                            double child1DistSq = node.m_child1.m_center.DistanceBetweenSquared(pointToDrop);
                            double child2DistSq = node.m_child2.m_center.DistanceBetweenSquared(pointToDrop);
                            // The stack is last-in first-out, so the nearer child is pushed last
                            // and visited first; on a tie child1 goes first. Finding a close face
                            // early lowers the bound and prunes more of the far subtree.
                            if (child2DistSq < child1DistSq)
                            {
                                _stackNodes.Push(node.m_child1);
                                _stackNodes.Push(node.m_child2);
                            }
                            else
                            {
                                _stackNodes.Push(node.m_child2);
                                _stackNodes.Push(node.m_child1);
                            }
                        }
                        else
                        {
                            IwTArray<IwBVHObject> objs = node.m_objectsInNode;
                            objectCount = objs.Size;
                            objectDataArray = objs.DataArray;
                            // The scratch lists hold only this leaf's candidates and are kept as
                            // parallel arrays: the distance at index i belongs to face object i.
                            _distanceToPoint.ReSet();
                            _faceObjectsIntersected.ReSet();
                            
                            for (int objectIndex = 0; objectIndex < objectCount; ++objectIndex)
                            {
                                IwBVHObject bvhObject = objectDataArray[objectIndex];
                                if (!IwListNode.TestFlagStatic(flags[bvhObject.m_meshFace], ListNodeBitFlags.HideBitFlag))
                                {
                                    // Same sphere lower bound as for nodes, applied to the face's
                                    // own bounding sphere.
                                    double objectDistance = pointToDrop.DistanceBetween(bvhObject.m_center) - bvhObject.m_radius + this.m_d3dTolerance;
                                    if (objectDistance <= bestDistance)
                                    {
                                        _distanceToPoint.Add(objectDistance);
                                        _faceObjectsIntersected.Add(bvhObject);
                                    }
                                }
                            }
                            
                            // The loop below picks the smallest remaining sphere bound that is
                            // still below the current best, marks it used with the sentinel and
                            // stops when none qualifies. Because the best shrinks as faces are
                            // accepted, later candidates drop out without their triangles being
                            // tested.
                            distArray = _distanceToPoint.DataArray;
                            intersectSize = _faceObjectsIntersected.Size;
                            facearray = _faceObjectsIntersected.DataArray;
                            allDone = false;
                            while (!allDone)
                            {
                                int bestIndex = -1;
                                // The sentinel value marks both no candidate yet and an entry
                                // already used.
                                double dist = 1.7976931348623158E+307;

                                //get smallest dist
                                for (int i = 0; i < intersectSize; ++i)
                                {
                                    if ((distArray[i] != 1.7976931348623158E+307))
                                    {
                                        double dx = distArray[i];
                                        if ((dx < dist) && (dx < bestDistance))
                                        {
                                            dist = distArray[i];
                                            bestIndex = i;
                                        }
                                    }
                                }

                                //stop looping program if it's infinity
                                if (bestIndex == -1)
                                    break;
                                //reset to max num so it isn't used twice
                                distArray[bestIndex] = 1.7976931348623158E+307;

                                //get which object bounding box it is
                                IwBVHObject faceObject = facearray[bestIndex];
                                //get which face it's on
                                int facenum = faceObject.m_meshFace;
                                //get num of verts
                                int comp = vertcount[faceObject.m_meshFace];
                                //get vert index
                                int vertnum = vertstart[facenum]; 
                                // The fan triangles are (v0, v(n-1), v(n)) for n from 2 to count
                                // minus 1, so a triangle yields one and a quad two. A face with
                                // fewer than three vertices yields none and is skipped below,
                                // because dist4 stays at the sentinel.
                                IwVector3d v0 = vertices[vertindices[vertnum]];
                                // dist4 holds a squared distance, as the square root taken below
                                // shows.
                                double dist4 = 1.7976931348623158E+307;
                                IwVector3d closest = IwVector3d.Zero;
                                // normal5 sums (v1 - v0) * (v2 - v0) over the fan triangles and
                                // serves as the face's unnormalized orientation vector, both for
                                // the normal test and in the stored solution.
                                IwVector3d normal5 = IwVector3d.Zero;

                                for (int n = 2; n < comp; ++n)
                                {
                                    IwVector3d v1 = vertices[vertindices[vertnum + n - 1]];
                                    IwVector3d v2 = vertices[vertindices[vertnum + n]];
                                    
                                    bool valid;double distfaceall;IwVector3d closestinter;
                                    // Only triangles reported valid can set the face's closest
                                    // point; the smallest squared distance among them wins.
                                    IwGeometryUtilities.ClosestPointToTriangle(faceObject.m_bBox, v0, v1, v2,
                                                                              pointToDrop, out valid, out distfaceall,
                                                                              out closestinter);
                                    if (valid && distfaceall < dist4)
                                    {
                                        dist4 = distfaceall;
                                        closest = closestinter;
                                    }
                                    normal5 += (v1 - v0) * (v2 - v0);
                                }
                                if (dist4 != 1.7976931348623158E+307)
                                {
                                    double faceDistance = IwMath.Sqrt(dist4);
                                    if (!(faceDistance > bestDistance))
                                    {
                                        // A face pointing against the given normal (negative dot)
                                        // is dropped, and the loop moves on to the next candidate;
                                        // a zero dot is kept.
                                        if (normal.HasValue)
                                        {
                                            if (normal5.Dot(normal.Value) < 0.0)
                                                continue;
                                        }
                                        // vStart holds the closest point in 0 to 2 and the
                                        // orientation vector in 3 to 5. Only three variables are
                                        // declared, so duplicate checks and parameter sorts look
                                        // at the point only. The solution value is the plain
                                        // distance, not its square.
                                        var ae = new IwSolution();
                                        ae.m_apObjects[0] = faceObject;
                                        ae.m_apObjects[1] = null;
                                        ae.m_vStart[0] = closest.x;
                                        ae.m_vStart[1] = closest.y;
                                        ae.m_vStart[2] = closest.z;
                                        ae.m_vStart[3] = normal5.x;
                                        ae.m_vStart[4] = normal5.y;
                                        ae.m_vStart[5] = normal5.z;
                                        ae.m_lNumVariables = 3;
                                        ae.m_lNumObjects = 1;
                                        ae.m_vStart.m_dSolutionValue = faceDistance;
                                        AddSortedSolution(ae, IwSortKeyType.BySolutionValue);
                                        // AddSortedSolution may have lowered the squared bound, so
                                        // the local bound is refreshed before the next candidate.
                                        bestDistance = IwMath.Sqrt(m_dBestAnswerSoFarSq);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Per-thread scratch arrays, the first three for ClosestPoint and the rest for
        /// ClosestPointAtDistance. Each starts null on a new thread, is allocated with room for 64
        /// entries on first use and is reset at the start of every query.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwBVHTreeNode> _stackNodes;
        [ThreadStatic]
        private static IwTArray<double> _distanceToPoint;
        [ThreadStatic]
        private static IwTArray<IwBVHObject> _faceObjectsIntersected;
        [ThreadStatic]
        private static IwTArray<IwBVHTreeNode> _stackNodesAtDistance;
        [ThreadStatic]
        private static IwTArray<double> _distanceToPointAtDistance;
        [ThreadStatic]
        private static IwTArray<IwBVHObject> _faceObjectsIntersectedAtDistance;
        /// <summary>
        /// Same nearest-point search as ClosestPoint, with three differences. A child's own sphere
        /// bound must be within the best distance before the pair is pushed. The normal test uses
        /// ComputeFaceNormal for the face. The stored solution holds only the point. The bound
        /// comes from m_dBestAnswerSoFarSq, which MeshPointSolveAtDistance sets to the square of
        /// the maximum distance.
        /// </summary>
        public void ClosestPointAtDistance(IwVector3d pointToDrop, IwVector3d? normal, double minimumDist)
        {

            m_mesh.SetupFaceVertexStarts();
            var vertstart = m_mesh.FaceVertexStarts.DataArray;
            var vertcount = m_mesh.FaceVertexCounts.DataArray;
            var vertindices = m_mesh.FaceVertexIndicies.DataArray;
            var vertices = m_mesh.VertexPoints.DataArray;
            IwBVHTreeNode node = m_mesh.BVHTree.TopNode;
            if (_stackNodesAtDistance == null)
                _stackNodesAtDistance = new IwTArray<IwBVHTreeNode>(64);
            _stackNodesAtDistance.ReSet();
            _stackNodesAtDistance.Add(node);
            double bestDistance = IwMath.Sqrt(this.m_dBestAnswerSoFarSq);
            IwExtent3d pointExtent = new IwExtent3d(pointToDrop, pointToDrop);
            pointExtent.ExpandAbsolute(this.m_d3dTolerance);

            if (_distanceToPointAtDistance == null)
                _distanceToPointAtDistance = new IwTArray<double>(64);
            _distanceToPointAtDistance.ReSet();
            if (_faceObjectsIntersectedAtDistance == null)
                _faceObjectsIntersectedAtDistance = new IwTArray<IwBVHObject>(64);
            _faceObjectsIntersectedAtDistance.ReSet();
            while (_stackNodesAtDistance.Size > 0)
            {
                _stackNodesAtDistance.Pop(out node);
                double nodeDistance = pointToDrop.DistanceBetween(node.m_center) - node.m_radius + this.m_d3dTolerance;
                if (!(nodeDistance > bestDistance))
                {
                    double boxDistance = IwMath.Sqrt(pointExtent.MinimumDistanceSquared(node.m_bBox));
                    if (!(boxDistance > bestDistance))
                    {
                        int objectCount;
                        IwBVHObject[] objectDataArray;
                        
                        double[] distArray;
                        int intersectSize;
                        IwBVHObject[] facearray;
                        bool allDone;
                        if (node.m_child1 != null)
                        {
                            // Sphere lower bounds for each child, computed the same way as for the
                            // node itself.
                            double child1Distance = node.m_child1.m_center.DistanceBetween(pointToDrop) - node.m_child1.m_radius + this.m_d3dTolerance;
                            double child2Distance = node.m_child2.m_center.DistanceBetween(pointToDrop) - node.m_child2.m_radius + this.m_d3dTolerance;
                            // Both children are pushed when the nearer one is within the best
                            // distance, the nearer last so it is popped first; the farther child
                            // is tested again when popped. When neither is within the best,
                            // neither is pushed. Example: with best 4, child bounds 3 and 6 push
                            // both, and the child at 6 then fails the node test.
                            if (child2Distance < child1Distance)
                            {
                                if (child2Distance <= bestDistance)
                                {
                                    _stackNodesAtDistance.Push(node.m_child1);
                                    _stackNodesAtDistance.Push(node.m_child2);
                                }
                            }
                            else 
                            {
                                if (child1Distance <= bestDistance)
                                {
                                    _stackNodesAtDistance.Push(node.m_child2);
                                    _stackNodesAtDistance.Push(node.m_child1);
                                }
                            }
                        }
                        else
                        {
                            IwTArray<IwBVHObject> objs = node.m_objectsInNode;
                            objectCount = objs.Size;
                            objectDataArray = objs.DataArray;
                            _distanceToPointAtDistance.ReSet();
                            _faceObjectsIntersectedAtDistance.ReSet();
                            for (int objectIndex = 0; objectIndex < objectCount; ++objectIndex)
                            {
                                IwBVHObject bvhObject = objectDataArray[objectIndex];
                                // Hidden faces are skipped here as in the other queries, reading
                                // the flag through the mesh's FaceBitFlags rather than a cached
                                // array.
                                if (!IwListNode.TestFlagStatic(m_mesh.FaceBitFlags[bvhObject.m_meshFace], ListNodeBitFlags.HideBitFlag))
                                {
                                    double objectDistance = pointToDrop.DistanceBetween(bvhObject.m_center) - bvhObject.m_radius + this.m_d3dTolerance;
                                    if (objectDistance <= bestDistance)
                                    {
                                        _distanceToPointAtDistance.Add(objectDistance);
                                        _faceObjectsIntersectedAtDistance.Add(bvhObject);
                                    }
                                }
                            }
                          // Parallel arrays again; the selection loop below works as in
                          // ClosestPoint, taking the nearest unused candidate under the current
                          // best.
                          distArray = _distanceToPointAtDistance.DataArray;
                            intersectSize = _faceObjectsIntersectedAtDistance.Size;
                            facearray = _faceObjectsIntersectedAtDistance.DataArray;
                            allDone = false;
                            while (!allDone)
                            {
                                int bestIndex = -1;
                                double dist = 1.7976931348623158E+307;
                                for (int i = 0; i < intersectSize; ++i)
                                {
                                    if ((distArray[i] != 1.7976931348623158E+307))
                                    {
                                        double dx = distArray[i];
                                        if ((dx < dist) && (dx < bestDistance))
                                        {
                                            dist = distArray[i];
                                            bestIndex = i;
                                        }
                                    }
                                }

                                //stop looping program if it's infinity
                                if (bestIndex == -1)
                                    break;
                                //reset to max num so it isn't used twice
                                distArray[bestIndex] = 1.7976931348623158E+307;

                                {
                                    // isFound records that at least one fan triangle was valid,
                                    // which takes the place of the sentinel check used in
                                    // ClosestPoint.
                                    bool isFound = false;
                                    double mind = 1.7976931348623158E+307;
                                    IwVector3d pointy = IwVector3d.Zero;
                                    IwBVHObject faceObject = facearray[bestIndex];
                                    int num2o = faceObject.m_meshFace;
                                    int comp = vertcount[num2o];
                                    int vertnum = vertstart[num2o];
                                    for( int n = 2; n < comp; ++n)
                                    {
                                        // The fan here uses triangles (v0, v(n-1), v(n)), like
                                        // the v0 fan in ClosestPoint.
                                        IwVector3d v1 = vertices[vertindices[vertnum]];
                                        IwVector3d v2 = vertices[vertindices[vertnum+n - 1]];
                                        IwVector3d v3 = vertices[vertindices[vertnum+n]];

                                        bool valid; double distface; IwVector3d closestinter;
                                        IwGeometryUtilities.ClosestPointToTriangle(faceObject.m_bBox, v1, v2, v3, pointToDrop, out valid, out distface,
                                              out closestinter);
                                        
                                        // distface is a squared distance; the square root is taken
                                        // once the face's minimum is known.
                                        if(valid && distface < mind)
                                        {
                                            mind = distface;
                                            pointy = closestinter;
                                            isFound = true;
                                        }

                                    }

                                    if (isFound)
                                    {
                                        double faceDistance = IwMath.Sqrt(mind);
                                        if (!(faceDistance > bestDistance))
                                        {
                                            if (normal.HasValue)
                                            {
                                                // The face normal comes from the mesh here instead
                                                // of being summed from the fan; a negative dot with
                                                // the given normal skips the face.
                                                IwVector3d faceNormal = m_mesh.ComputeFaceNormal(faceObject.m_meshFace);
                                                if (faceNormal.Dot(normal.Value) < 0.0)
                                                    continue;
                                            }
                                            // Only the point is stored, with three variables, and
                                            // the solution value is the plain distance.
                                            var ae = new IwSolution();
                                            ae.m_apObjects[0] = faceObject;
                                            ae.m_apObjects[1] = null;
                                            ae.m_vStart[0] = pointy.x;
                                            ae.m_vStart[1] = pointy.y;
                                            ae.m_vStart[2] = pointy.z;
                                            ae.m_lNumVariables = 3;
                                            ae.m_lNumObjects = 1;
                                            ae.m_vStart.m_dSolutionValue = faceDistance;
                                            AddSortedSolution(ae, IwSortKeyType.BySolutionValue);
                                            // Refresh the bound after a possible tightening in
                                            // AddSortedSolution.
                                            bestDistance = IwMath.Sqrt(m_dBestAnswerSoFarSq);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds faces the ray hits, nearest-first, and records each accepted hit through
        /// AddSortedSolution. A node must pass the ray-box test and a sphere bound against the best
        /// hit distance before its children or objects are considered. At a leaf, every object gets
        /// a key: either the line-to-center distance, or the sentinel when the object is ruled out.
        /// Objects are then tried in order of that key with IntersectRayWithFace.
        /// </summary>
        public void FireRay(IwVector3d crRayPoint, IwVector3d crRayVector, bool saveHitInfo, IwVector3d? normal, out bool rbRayHitsSomething, ref IwSolution rSolution)
        {
            var ray = new IwBVHRay(crRayPoint, crRayVector);
            rbRayHitsSomething = false;
            IwBVHTreeNode pNode = this.m_mesh.BVHTree.TopNode;
            IwTArray<IwBVHTreeNode> stackHelper = new IwTArray<IwBVHTreeNode>(64);
            stackHelper.Add(pNode);
            // Best hit distance so far in plain units; it is refreshed after each accepted hit.
            double bestAnswerFarDist = IwMath.Sqrt(this.m_dBestAnswerSoFarSq);
            var IwSizedarray = new IwTArray<double>();

            while(stackHelper.Size > 0)
            {
                stackHelper.Pop(out pNode);
                if (IwBVHTreeNode.DoesRayIntersectBBox(ray, ref pNode.m_bBox))
                {
                    double rayCenterDist;
                    IwGeometryUtilities.LineClosestPoint(crRayPoint, crRayVector,
                                                        pNode.m_center, out rayCenterDist);

                    //if center of ray point's distance from center test is farther than
                    //bounding sphere radius plus tolerance, go to next item
                    if ((rayCenterDist - pNode.m_radius) > bestAnswerFarDist)
                        continue;
                    int lObjectsInNode;
                    IwBVHObject[] pObjects;
                    double[] dAxDistance;
                    bool bAllDone;

                    if (pNode.IsLeaf() == false)
                    {
                        // Children are ordered by the sign of the ray direction on the node's
                        // m_maxDiffAxis. A negative component swaps the stored first child; a zero
                        // or positive one keeps it. The first child is pushed last so it is popped
                        // first.
                        var boundState = System.Math.Sign(ray.Vector[pNode.m_maxDiffAxis]);
                        int lChildIndex = pNode.m_firstNodeToTraverse;
                        if (boundState < 0)
                            lChildIndex = 1 - lChildIndex;
                        IwBVHTreeNode firstChild = pNode.GetChild(lChildIndex);
                        IwBVHTreeNode NextChild = pNode.GetChild(1 - lChildIndex);
                        stackHelper.Push(NextChild);
                        stackHelper.Push(firstChild);
                    }
                    //find closest point between ray and any of the objects in the node.
                    else
                    {
                        IwTArray<IwBVHObject> bounds = pNode.m_objectsInNode;
                        lObjectsInNode = bounds.Size;
                        pObjects = bounds.DataArray;
                        // One key per object, hidden or not, so key i always matches pObjects[i]
                        // in the selection loop.
                        IwSizedarray.ReSet();
                        for (int i = 0; i < lObjectsInNode; i++)
                        {
                            IwBVHObject pObject = pObjects[i];
                            if (IwListNode.TestFlagStatic(this.m_mesh.FaceBitFlags[pObject.m_meshFace], ListNodeBitFlags.HideBitFlag))
                                IwSizedarray.Add(1.7976931348623158E+307);
                            else
                            {
                                double dPointDist;
                                // Objects whose center lies farther from the ray's line than their
                                // radius plus the tolerance are treated as missed and get the
                                // sentinel.
                                IwGeometryUtilities.LinePointDistance(crRayPoint, crRayVector, pObject.m_center, out dPointDist);
                                if (dPointDist - (pObject.m_radius + this.m_d3dTolerance) > 0.0)
                                    IwSizedarray.Add(1.7976931348623158E+307);
                                else
                                {
                                    double dRayCenterDist2;
                                    IwGeometryUtilities.LineClosestPoint(crRayPoint, crRayVector,
                                                                        pObject.m_center, out dRayCenterDist2);
                                    // An object whose returned center distance minus its radius
                                    // exceeds the best hit distance also gets the sentinel, so it
                                    // is never intersected.
                                    if (dRayCenterDist2 - pObject.m_radius > bestAnswerFarDist)
                                        IwSizedarray.Add(1.7976931348623158E+307);
                                    else
                                        IwSizedarray.Add(dPointDist);
                                }
                            }
                        }
                        if (IwSizedarray.Size == 0)
                            return;
                        dAxDistance = IwSizedarray.DataArray;
                        bAllDone = false;
                        while (!bAllDone)
                        {
                            int lBestIndex = -1;
                            double dBestObjectDist = 1.7976931348623158E+307;
                            // Unlike ClosestPoint, the pick is not compared with the best distance
                            // here; far objects are instead filtered by the hit-distance test
                            // after the intersection.
                            for (int i = 0; i < lObjectsInNode; i++)
                            {
                                if ((dAxDistance[i] != 1.7976931348623158E+307) &&
                                (dAxDistance[i] < dBestObjectDist))
                                {
                                    dBestObjectDist = dAxDistance[i];
                                    lBestIndex = i;
                                }
                            }
                            // Ends when every key is the sentinel, that is when all candidates are
                            // used or rejected.
                            if (lBestIndex == -1)
                                break;
                            dAxDistance[lBestIndex] = 1.7976931348623158E+307;
                            IwBVHObject pObject = pObjects[lBestIndex];
                            if (IwListNode.TestFlagStatic(this.m_mesh.FaceBitFlags[pObject.m_meshFace], ListNodeBitFlags.HideBitFlag))
                                continue;
                            bool lOnTriangle;
                            double dObjectDist;
                            IwVector3d start;
                            // IntersectRayWithFace reports whether the hit lies on the face, the
                            // hit distance and the hit point.
                            this.m_mesh.IntersectRayWithFace(pObject.m_meshFace, crRayPoint, crRayVector,
                                                            out lOnTriangle, out dObjectDist, out start);
                            if (dObjectDist > bestAnswerFarDist)
                                continue;
                            // The tiny negative allowance keeps a hit at the ray origin that
                            // rounds just below zero. Such a distance is clamped to 0 before
                            // storing; for example, -5e-13 is accepted and stored as 0.
                            if (((lOnTriangle) && (dObjectDist > -1e-12)))
                            {
                                var dist = dObjectDist;
                                var normal5 = m_mesh.ComputeFaceNormal(pObject.m_meshFace);
                                if (normal.HasValue)
                                {
                                    var dot = normal5.Dot(normal.Value);
                                    if(dot < 0.0)
                                        continue;
                                }
                                if (dist < 0)
                                    dist = 0;
                                // Point in 0 to 2 and face normal in 3 to 5, with six variables
                                // declared, so duplicate checks compare normals as well as points.
                                var ae = new IwSolution();
                                ae.m_apObjects[0] = pObject;
                                ae.m_apObjects[1] = null;
                                ae.m_vStart[0] = start.x;
                                ae.m_vStart[1] = start.y;
                                ae.m_vStart[2] = start.z;
                                ae.m_vStart[3] = normal5.x;
                                ae.m_vStart[4] = normal5.y;
                                ae.m_vStart[5] = normal5.z;
                                ae.m_lNumVariables = 6;
                                ae.m_lNumObjects = 1;
                                ae.m_vStart.m_dSolutionValue = dist;
                                AddSortedSolution(ae, IwSortKeyType.BySolutionValue);
                                // A closer hit shrinks the bound, so later objects and nodes
                                // beyond it are skipped.
                                bestAnswerFarDist = IwMath.Sqrt(m_dBestAnswerSoFarSq);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// add solutions to sort in correct order
        /// </summary>
        public void AddSortedSolution(IwSolution crSolution, IwSortKeyType eSortKey)
        {
            // Acceptance check before insertion. A value whose square beats the bound lowers the
            // bound; otherwise it is kept only if it is within the tolerance of the current best,
            // or ten times the tolerance for minimize. Example with best 2 and tolerance 0.01: a
            // ray hit at 2.005 is kept and one at 2.02 is dropped, while a minimize result at 2.09
            // is kept and one at 2.11 is dropped. Any other operation adds nothing.
            if ((m_eSolverOperation == IwSolverOperationType.RayFire) || (m_eSolverOperation == IwSolverOperationType.RayfireWithNormal))
            {
                var dist = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
                if (dist < m_dBestAnswerSoFarSq)
                    m_dBestAnswerSoFarSq = dist;
                else if ((IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance) < crSolution.m_vStart.m_dSolutionValue)
                    return;
            }
            else if ((m_eSolverOperation == IwSolverOperationType.Minimize) || (m_eSolverOperation == IwSolverOperationType.MinimizeWithNormal))
            {
                var dist = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
                if (dist < m_dBestAnswerSoFarSq)
                    m_dBestAnswerSoFarSq = dist;
                else if ((IwMath.Sqrt(m_dBestAnswerSoFarSq) + (m_d3dTolerance * 10)) < crSolution.m_vStart.m_dSolutionValue)
                    return;
            }
            else
                return;

            // The scan stops at the first entry that sorts after the new solution. When no entry
            // does, bInsertBefore stays false and the solution is appended at the end.
            bool bInsertBefore = false;
            // The default position is the end. The loop scans entries in order and stops at the
            // first one the new solution should precede. An identical entry met before that point
            // aborts the add, so entries after the insertion point are not checked for duplicates.
            int insertAt = m_pSolutions.Size;
            for (int i = 0; i < m_pSolutions.Size; i++)
            {
                IwSolution s1 = m_pSolutions[i];
                if(IdenticalSolutions(crSolution, s1))
                    return;
                switch (eSortKey)
                {
                    case IwSortKeyType.BySolutionValue:
                        {
                            // Strictly greater, so a new solution whose value equals existing ones
                            // goes after them.
                            if (s1.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                            {
                                insertAt = i;
                                bInsertBefore = true;
                            }
                            break;
                        }
                    case IwSortKeyType.ByFirstTwoParameters:
                        {
                            // Inserts before an entry only when both of that entry's first two
                            // values are larger.
                            if (s1.m_vStart[0] > crSolution.m_vStart[0] && s1.m_vStart[1] > crSolution.m_vStart[1])
                            {
                                insertAt = i;
                                bInsertBefore = true;
                            }
                            break;
                        }
                    case IwSortKeyType.ByFirstParameter:
                        {
                            if (s1.m_vStart[0] > crSolution.m_vStart[0])
                            {
                                insertAt = i;
                                bInsertBefore = true;
                            }
                            // An entry of RangeOfValues type whose first value matches within a
                            // relative 1e-12 also takes the new solution in front of it.
                            double dTol = (1 + s1.m_vStart[0]) * 1E-12;
                            if (System.Math.Abs(s1.m_vStart[0] - crSolution.m_vStart[0]) < dTol &&
                                s1.m_eSolutionType == IwSolutionType.RangeOfValues)
                            {
                                insertAt = i;
                                bInsertBefore = true;
                            }
                            break;
                        }
                    case IwSortKeyType.ByValueWithParameter:
                        {
                            // Equal solution values, judged by IwMath.IsZero of the difference,
                            // fall through to the full parameter comparison; otherwise the value
                            // decides.
                            if ((IwMath.IsZero(s1.m_vStart.m_dSolutionValue - crSolution.m_vStart.m_dSolutionValue)))
                            {
                                goto case IwSortKeyType.ByAllParameters;
                            }
                            if (s1.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                            {
                                insertAt = i;
                                bInsertBefore = true;
                            }
                            break;
                        }
                    case IwSortKeyType.ByAllParameters:
                        {
                            // Compares variable by variable with a relative tolerance of 1e-6
                            // times (1 + value). The first variable that is strictly larger or
                            // smaller in the entry sets the order. The walk stops at a variable
                            // that differs by more than the tolerance, and when the current one
                            // matches it also checks the next. Example: for entry (1, 5) and new
                            // (1, 3), index 0 matches, index 1 differs and the entry is larger, so
                            // the new solution goes before the entry.
                            bool lVariableOrderSatisfiedTest = false;
                            int k = 0;
                            while (k < s1.m_lNumVariables)
                            {
                                if ((!(lVariableOrderSatisfiedTest)))
                                {
                                    if (s1.m_vStart[k] > crSolution.m_vStart[k])
                                    {
                                        lVariableOrderSatisfiedTest = true;
                                        insertAt = i;
                                        bInsertBefore = true;
                                    }
                                    else if (s1.m_vStart[k] < crSolution.m_vStart[k])
                                    {
                                        lVariableOrderSatisfiedTest = true;
                                        bInsertBefore = false;
                                    }
                                }

                                double dParamTol = ((1 + s1.m_vStart[k])*1E-06);
                                if (System.Math.Abs((s1.m_vStart[k] - crSolution.m_vStart[k])) > (dParamTol))
                                {
                                    break;
                                }
                                else if (k + 1 < s1.m_lNumVariables)
                                {
                                    var paramsplustwo = ((1 + s1.m_vStart[k + 1]) * 1E-06);
                                    if (System.Math.Abs(s1.m_vStart[k + 1] - crSolution.m_vStart[k + 1]) > (paramsplustwo))
                                    {
                                        if ((s1.m_vStart[k + 1] > crSolution.m_vStart[k + 1]))
                                        {
                                            insertAt = i;
                                            bInsertBefore = true;
                                            break;
                                        }
                                        else
                                        {
                                            bInsertBefore = false;
                                            break;
                                        }
                                    }
                                }
                                k++;
                            }
                            break;
                        }
                    default:
                        {
                            // An unknown key never sets bInsertBefore, so the scan continues and
                            // the solution ends up appended.
                            IwAssert.Fails();
                            break;
                        }
                }
                if ((bInsertBefore))
                {
                    break;
                }
            }
            // Inserting at the found index keeps the array ordered by the chosen key.
            if ((bInsertBefore))
            {
                this.m_pSolutions.InsertAt(insertAt, crSolution, 1);
            }
            else
            {
                this.m_pSolutions.Add(crSolution);
            }
            switch ((this.m_eSolutionRequested))
            {
                case IwSolutionRequestedType.BestAnswerOnly:
                    {
                        // The first entry is the best under the sort key, so shrinking to one
                        // keeps only the best answer.
                        this.m_pSolutions.SetSize(1);
                        break;
                    }
                default:
                    {
                        if ((eSortKey == IwSortKeyType.BySolutionValue))
                        {
                            // Drops trailing entries more than the tolerance behind the first.
                            // Example: with first 2.0, tolerance 0.01 and values 2.005 and 2.02,
                            // the 2.02 entry is removed and 2.005 stays.
                            while (((this.m_pSolutions.Size > 1) && ((this.m_pSolutions.LastElement.m_vStart.m_dSolutionValue > (this.m_pSolutions.FirstElement.m_vStart.m_dSolutionValue + this.m_d3dTolerance)))))
                            {
                                this.m_pSolutions.RemoveLast();
                            }
                        }
                        break;
                    }
            }

            // Ray queries are trimmed again to entries within ten times the tolerance of the
            // first, whatever the sort key or requested type. Example: with tolerance 0.01, first
            // 2.0 and last 2.15, the gap of 0.15 exceeds 0.1 and the last entry goes.
            if (m_eSolverOperation == IwSolverOperationType.RayFire || m_eSolverOperation == IwSolverOperationType.RayfireWithNormal)
            {
                var firstsol = m_pSolutions.GetAt(0);
                var data = m_pSolutions.DataArray;
                var lastsol = data[m_pSolutions.Size - 1];
                while (m_pSolutions.Size > 1 && System.Math.Abs(firstsol.m_vStart.m_dSolutionValue - lastsol.m_vStart.m_dSolutionValue) > m_d3dTolerance * 10)
                {
                    m_pSolutions.SetSize(m_pSolutions.Size - 1);
                    lastsol = data[m_pSolutions.Size - 1];
                }
            }
        }

        /// <summary>
        /// Two solutions count as the same when several fields agree: object count, solution value
        /// (within 1e-6 absolute), variable count and solution type. Every declared variable must
        /// also match within a relative 1e-12, and so must the end values for ranges. Faces in
        /// m_apObjects are not compared, so two faces with the same closest point and distance
        /// yield a single entry. Example: a coordinate of 1000 gets a tolerance of about 1.0e-9.
        /// </summary>
        public virtual Boolean IdenticalSolutions(IwSolution crSolution, IwSolution crOtherSolution)
        {
            if ((crSolution.m_lNumObjects != crOtherSolution.m_lNumObjects))
            {
                return false;
            }
      
            if (System.Math.Abs((crSolution.m_vStart.m_dSolutionValue - crOtherSolution.m_vStart.m_dSolutionValue)) > 1E-06) // if they have different distances then they are not identical
            {
                return false;
            }
            if ((crSolution.m_lNumVariables != crOtherSolution.m_lNumVariables))
            {
                return false;
            }
            if ((crSolution.m_eSolutionType != crOtherSolution.m_eSolutionType))
            {
                return false;
            }
            for (int i = 0; (i < crSolution.m_lNumVariables); i++)
            {
                // Only m_lNumVariables entries are checked, so closest-point solutions with three
                // variables ignore the orientation vector stored after the point.
                double dTol = System.Math.Abs(1.0 + System.Math.Abs(crSolution.m_vStart[i])) * 1E-12;
                if ((System.Math.Abs((crSolution.m_vStart[i] - crOtherSolution.m_vStart[i])) > (dTol)))
                {
                    return false;
                }
                if ((crSolution.m_eSolutionType == IwSolutionType.RangeOfValues))
                {
                    if ((System.Math.Abs((crSolution.m_vEnd[i] - crOtherSolution.m_vEnd[i])) > (dTol)))
                    {
                        return false;
                    }
                }

            }
            return true;
        }

    }

}
