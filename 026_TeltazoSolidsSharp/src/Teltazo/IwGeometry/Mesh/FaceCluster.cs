/*
 * Represents one node of a binary tree of mesh faces: a leaf holds a single mesh face index, while
 * an inner node's faces are the leaves below its two children. Each cluster also heads a singly
 * linked list of dual edges chained through their next fields, which the add and remove methods
 * edit in place. To fit a surface, the tree walk collects face indices, the point step turns them
 * into distinct vertices with area weights, and the owning segmentation scores plane, sphere and
 * cylinder fits. The lowest-cost shape is built and then trimmed to the UV box of the cluster's
 * points.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.IwGeometry.Mesh
{
    class FaceCluster
    {
        /// <summary>
        /// Shared by every cluster. The nodeNumber initializer reads it before the constructor
        /// increments it, so the first cluster gets number 0 and the second gets 1.
        /// </summary>
        static int totalCount = 0;
        IwMeshSegmentationHFC owner;

        /// <summary>
        /// A null child1 marks a leaf. GetFaces checks only child1, so an inner node must set both
        /// children.
        /// </summary>
        internal FaceCluster child1 = null;
        internal FaceCluster child2 = null;
        internal int nodeNumber = totalCount;

        // Only used for a leaf cluster:
        internal int meshFaceIndex = -1;

        // Dual edge helpers.
        internal DualEdge edgeList = null;

        /// <summary>
        /// Starts at -1. Within this class only ToString reads it.
        /// </summary>
        internal int age = -1;

        internal FaceCluster(IwMeshSegmentationHFC segmentation)
        {
            totalCount++;
            owner = segmentation;
        }

        /// <summary>
        /// Walks the list with a trailing prev pointer. Removing the head moves edgeList itself;
        /// removing any other edge relinks its predecessor.
        /// </summary>
        internal void RemoveDualEdge(DualEdge de)
        {
            DualEdge prev = null;
            for (DualEdge curr = edgeList; curr != null; curr = curr.next)
            {
                if (de == curr)
                {
                    if (prev == null)
                    {
                        edgeList = curr.next;
                    }
                    else
                    {
                        prev.next = curr.next;
                    }

                    return;
                }
                prev = curr;
            }
            // Reached only when de was not in this cluster's list.
            IwAssert.Fails();
        }

        // We know that "de" is not in this node's list.
        internal void AddDualEdge(DualEdge de)
        {
            // Pushes onto the head in constant time, so GetDualEdges and ToString see the newest
            // edge first.
            de.next = edgeList;
            edgeList = de;
        }

        internal void GetFaces(IwTArray<int> faces)
        {
            // Cleared first so the caller's array ends up holding only this cluster's faces.
            faces.ReSet();

            if (child1 == null)
            {
                faces.Add(meshFaceIndex);
                return;
            }

            // Tree walker

            IwTArray<FaceCluster> stack = new IwTArray<FaceCluster>();
            
            stack.Add(this);
            
            // Iterative depth-first walk, so a deep tree cannot overflow the call stack. Each
            // inner node is replaced by its two children and each leaf emits its face. A cluster
            // of three leaves has two inner nodes, so the loop pops five nodes.
            while (stack.Size > 0)
            {
                stack.Pop(out FaceCluster node);
                if (node.child1 == null)
                {
                    faces.Add(node.meshFaceIndex);
                }
                else
                {
                    stack.Push(node.child1);
                    stack.Push(node.child2);
                }
            }
        }

        /// <summary>
        /// Copies the linked list into an array, so callers can iterate without following next
        /// pointers.
        /// </summary>
        internal IwTArray<DualEdge> GetDualEdges()
        {
            IwTArray<DualEdge> edges = new IwTArray<DualEdge>();
            for (DualEdge de = edgeList; de != null; de = de.next)
            {
                edges.Add(de);
            }
            return edges;
        }

        /// <summary>
        /// pointsUsed skips vertices already taken, so a vertex shared by several faces appears
        /// once. Two triangles sharing an edge give six vertex references but only four points.
        /// vertexAreas is appended in step with pointsInCluster, so area i weights point i.
        /// </summary>
        internal void GetPoints( IwTArray<int> faces,
                                 IwTArray<IwVector3d> pointsInCluster,
                                 IwTArray<double> vertexAreas,
                                 HashSet<int> pointsUsed,
                                 IwTArray<double> allVertexAreas )
        {
            pointsInCluster.ReSet();

            IwTArray<int> vertices = new IwTArray<int>();

            foreach (int faceIndex in faces)
            {
                owner.m_mesh.GetVertexIndicesOfFaceIndex(faceIndex, vertices);
                foreach (int vertex in vertices)
                {
                    if (!pointsUsed.Contains(vertex))
                    {
                        vertexAreas.Add(allVertexAreas[vertex]);

                        pointsUsed.Add(vertex);
                        pointsInCluster.Add(owner.m_mesh.VertexPoints[vertex]);
                    }
                }
            }
        }

        internal IwSurface CreateBestFitSurface(IwMeshSegmentationHFC meshSegmenter)
        {
            IwTArray<int> faces = new IwTArray<int>();
            GetFaces(faces);

            HashSet<int> pointsUsed = new HashSet<int>();
            IwTArray<IwVector3d> pointsInCluster = new IwTArray<IwVector3d>();
            IwTArray<double> vertexAreas = new IwTArray<double>();

            GetPoints( faces,
                       pointsInCluster,
                       vertexAreas,
                       pointsUsed,
                       meshSegmenter.m_allVertexAreas );

            // Holds one normal per face, not per vertex, so its count matches faces rather than
            // pointsInCluster.
            IwTArray<IwVector3d> normalsInCluster = new IwTArray<IwVector3d>();
            foreach (int fi in faces)
                normalsInCluster.Add(meshSegmenter.m_allFaceNormals[fi]);

            IwVector3d planeNormal, planeBasePoint;
            double planeMergeCost = IwMeshSegmentationHFC.CalculateMergeCostPlane( pointsInCluster,
                                                                                   vertexAreas,
                                                                                   normalsInCluster,
                                                                                   out planeBasePoint,
                                                                                   out planeNormal );

            IwVector3d sphereCenter;
            double sphereMergeCost, sphereRadius;
            sphereMergeCost = IwMeshSegmentationHFC.CalculateMergeCostSphere( pointsInCluster,
                                                                              vertexAreas,
                                                                              out sphereCenter,
                                                                              out sphereRadius );

            IwVector3d cylinderAxis, cylinderBasePoint;
            double cylinderMergeCost, cylinderRadius;
            cylinderMergeCost = meshSegmenter.CalculateMergeCostCylinder( pointsInCluster,
                                                                          vertexAreas,
                                                                          faces,
                                                                          meshSegmenter.m_allFaceNormals,
                                                                          out cylinderBasePoint,
                                                                          out cylinderAxis,
                                                                          out cylinderRadius );

            // On a tie the sphere loses to the cylinder, and both lose to the plane, because only
            // strict less-than comparisons pick them.
            IwSurface bestfit = null;
            if (sphereMergeCost < planeMergeCost && sphereMergeCost < cylinderMergeCost)
            {
                IwPeriodicUVDomain domain = new IwPeriodicUVDomain(new IwVector2d(0.0, -90.0), new IwVector2d(360.0, 90.0));
                bestfit = new IwSphere(sphereCenter, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0), domain, sphereRadius);
            }
            else if (cylinderMergeCost < planeMergeCost)
            {
                // The axis parameters of all points set the cylinder's length. The base point is
                // shifted by the minimum parameter, and the length is the spread: parameters from
                // 1 to 4 give length 3.
                IwExtent1d extent = new IwExtent1d();
                extent.Init();
                foreach (IwVector3d point in pointsInCluster)
                {
                    IwGeometryUtilities.LineClosestPoint(cylinderBasePoint, cylinderAxis, point, out double t);
                    extent.AddValue(t);
                }
                IwVector3d basePoint = cylinderBasePoint - extent.Min * cylinderAxis;
                cylinderAxis.MakeUnitOrthoVectors(null, out IwVector3d UDir, out IwVector3d VDir, out IwVector3d WDir);
                // WDir and VDir come from the unit frame built around the fitted axis; UDir is not
                // used.
                bestfit = new IwCylinder(basePoint, WDir, VDir, cylinderRadius, 0.0, 360.0, extent.Length, false, false);
            }
            else
            {
                bestfit = new IwBSPlane(planeBasePoint, planeNormal);
            }

            // UV bounds of the closest-point parameters of the cluster's points. Points whose
            // projection fails are left out of the box.
            IwExtent2d uvExtent = new IwExtent2d();

            uvExtent.Init();
            foreach (IwVector3d pt in pointsInCluster)
            {
                Boolean success;
                IwVector2d UVBox;
                double cp_dist;

                bestfit.ClosestPoint(pt, out success, out cp_dist, out UVBox);
                if (success)
                    uvExtent.AddPoint2d(UVBox);
            }

            // The surface is trimmed only when this box fits inside its natural UV domain;
            // otherwise it stays untrimmed, unless the cylinder branch below finds a fit.
            if (uvExtent.IsContainedBy(bestfit.NaturalUVDomain))
            {
                bestfit.TrimWithDomain(uvExtent);
            }
            else if (bestfit is IwCylinder)
            {
                // Re-orient the cylinder.  We want the one that can trim to its periodic box.
                // This may be overly expensive.
                IwAxis2Placement rot90AboutX = new(false);
                // cyl and bestfit are the same object, so each Transform moves the surface that is
                // returned. The rotation turns 90 degrees about the cylinder's own axis at its
                // origin and is tried up to three times. The first turn whose recomputed box fits
                // is trimmed; if none fits, the cylinder comes back untrimmed and turned three
                // quarters of a turn.
                IwCylinder cyl = bestfit as IwCylinder;
                IwAxis2Placement axis = new(false);
                double cylRadius;
                cyl.GetCanonical(ref axis, out cylRadius);
                rot90AboutX.RotateAboutAxisAtPointDegrees(90.0, axis.Origin, axis.ZAxis);
                for (int i = 0; i < 3; ++i)
                {
                    cyl.Transform(rot90AboutX, null);
                    uvExtent.Init();
                    foreach (IwVector3d pt in pointsInCluster)
                    {
                        Boolean success;
                        IwVector2d UVBox;
                        double cp_dist;

                        bestfit.ClosestPoint(pt, out success, out cp_dist, out UVBox);
                        if (success)
                            uvExtent.AddPoint2d(UVBox);
                    }

                    if (uvExtent.IsContainedBy(bestfit.NaturalUVDomain))
                    {
                        bestfit.TrimWithDomain(uvExtent);
                        break;
                    }
                }
            }

            return bestfit;
        }

        /// <summary>
        /// Wraps this cluster's faces in a face group of the owning mesh's container.
        /// </summary>
        internal MeshFaceGroup ToFaceCluster(IwMeshSegmentationHFC meshSegmenter)
        {
            IwTArray<int> faces = new IwTArray<int>();
            GetFaces(faces);

            CreateBestFitSurface(meshSegmenter);

            IwAssert.Fails();
            return new MeshFaceGroup(owner.m_mesh.FaceGroupContainer, faces, null);
        }

        /// <summary>
        /// Draws every leaf face under this cluster through the owning mesh.
        /// </summary>
        internal void Draw()
        {
            IwTArray<int> faces = new IwTArray<int>();
            GetFaces(faces);
            foreach (int faceIndex in faces)
                owner.m_mesh.DrawFace(faceIndex);
        }

        public override string ToString()
        {
            // Counts the dual edges by walking the linked list, so the cost grows with the list
            // length.
            int numEdges = 0;
            for (DualEdge de = edgeList; de != null; de = de.next)
            {
                numEdges++;
            }

            return String.Format("Face Cluster #{0}  Age={1}, #Dual Edges = {2}", nodeNumber, age, numEdges);
        }
    }
}
