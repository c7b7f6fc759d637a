using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyFace
    {
        /// <summary>
        /// The tolerance of the face (see <see cref="SetTolerance"/>).
        /// </summary>
        public double Tolerance
        {
            get { return m_dTolerance; }
        }

        /// <summary>
        /// The largest distance of a vertex from the face plane, as last computed by GetNormal with
        /// tolerance updating.
        /// </summary>
        public double GetMaxDeviation()
        {
            return m_dMaxDeviation;
        }

        /// <summary>
        /// The region of the face's shell.
        /// </summary>
        public IwPolyRegion PolyRegion
        {
            get { return PolyShell?.PolyRegion; }
        }

        /// <summary>
        /// The number of edges in all loops of the face.
        /// </summary>
        public int GetNumberOfPolyEdges()
        {
            int count = 0;
            for (IwPolyLoop pLoop = ListHead as IwPolyLoop; pLoop != null; pLoop = pLoop.NextListNode == ListHead ? null : pLoop.NextListNode as IwPolyLoop)
                count += pLoop.ListCount;
            return count;
        }

        public bool IsTriangle()
        {
            return GetNumberOfPolyEdges() == 3;
        }

        /// <summary>
        /// Fills rVertices with the face's distinct vertices, loop by loop: a vertex that the face
        /// passes twice is listed once, so fewer vertices than edges tell of such a face.
        /// </summary>
        public void GetPolyVertices(IwTArray<IwPolyVertex> rVertices)
        {
            rVertices.ReSet();
            foreach (IwPolyEdge pEdge in GetPolyEdges())
                if (!rVertices.Contains(pEdge.StartVertex))
                    rVertices.Add(pEdge.StartVertex);
        }

        /// <summary>
        /// The start vertex of each edge, as GetPolyVertices gives them for a face that passes no
        /// vertex twice, walking the loops' circular edge lists directly with no repeat test.
        /// </summary>
        public void GetPolyVerticesFaster(IwTArray<IwPolyVertex> rVertices)
        {
            rVertices.ReSet();
            var head = ListHead;
            if (head == null)
                return;
            do
            {
                var pLoop = head as IwPolyLoop;
                var pEdge = pLoop.ListHead;
                if (pEdge != null)
                {
                    do
                    {
                        rVertices.Add(((IwPolyEdge)pEdge).StartVertex);
                        pEdge = pEdge.NextListNode;
                    } while (pEdge != pLoop.ListHead);
                }
                head = head.NextListNode;
            } while (head != ListHead);
        }

        /// <summary>
        /// Intersects the ray with the face, its points taken into the ray's space by the
        /// placement (mirrored when it is a mirror). The ray meets the plane of the outer loop at
        /// rayParameter along rayVec; hitExists tells whether that point lies inside the outer
        /// loop, counted over the fan of triangles from its first vertex (an odd count is inside,
        /// so concave outlines are handled).
        /// </summary>
        public void ComputeFaceRayIntersection(IwVector3d rayStart, IwVector3d rayVec, IwAxis2Placement mirrorOrInstanceTransform, out bool hitExists, out double rayParameter)
        {
            hitExists = false;
            rayParameter = 0.0;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwPolyLoop pLoop = ListHead as IwPolyLoop;
            for (IwListNode pNode = pLoop?.ListHead; pNode != null; pNode = pNode.NextListNode == pLoop.ListHead ? null : pNode.NextListNode)
            {
                IwVector3d point = ((IwPolyEdge)pNode).StartPoint;
                points.Add(mirrorOrInstanceTransform.IsMirror ? mirrorOrInstanceTransform.MirrorPoint(point) : mirrorOrInstanceTransform.TransformPoint(point));
            }
            if (points.Size < 3)
                return;
            IwVector3d normal = IwVector3d.Zero;
            for (int i = 0; i < points.Size; i++)
                normal = normal + (points[i] - points[0]) * (points[(i + 1) % points.Size] - points[0]);
            double denominator = normal.Dot(rayVec);
            if (Math.Abs(denominator) < 1E-24)
                return;
            rayParameter = normal.Dot(points[0] - rayStart) / denominator;
            IwVector3d hit = rayStart + rayParameter * rayVec;
            int count = 0;
            for (int i = 1; i + 1 < points.Size; i++)
            {
                IwVector3d a = points[0], b = points[i], c = points[i + 1];
                double s1 = ((b - a) * (hit - a)).Dot(normal), s2 = ((c - b) * (hit - b)).Dot(normal), s3 = ((a - c) * (hit - c)).Dot(normal);
                if ((s1 >= 0 && s2 >= 0 && s3 >= 0) || (s1 <= 0 && s2 <= 0 && s3 <= 0))
                    count++;
            }
            hitExists = count % 2 == 1;
        }

        public IwTArray<IwPolyVertex> GetPolyVertices()
        {
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertices);
            return vertices;
        }

        /// <summary>
        /// A point on the face plane: the mean of the outer loop's vertices.
        /// </summary>
        public virtual IwVector3d GetPoint(bool bForceRecompute)
        {
            IwVector3d vSum = new IwVector3d(0.0, 0.0, 0.0);
            IwPolyLoop pLoop = OuterLoop;
            if (pLoop == null || pLoop.ListCount == 0)
                return vSum;
            foreach (IwPolyEdge pEdge in pLoop)
                vSum = vSum + pEdge.StartPoint;
            return vSum / pLoop.ListCount;
        }

        public IwVector3d GetPoint()
        {
            return GetPoint(false);
        }

        /// <summary>
        /// Returns the unit normal of the face. A normal cached earlier is returned unless
        /// bForceRecompute is set; otherwise it is computed from the loops (Newell's method) and
        /// cached. A face enclosing an area below its tolerance squared is degenerate: its normal
        /// is not cached and is returned un-unitized.
        /// </summary>
        /// <param name="bForceRecompute">Recompute even if a normal is cached.</param>
        /// <param name="bOptUpdateTolerances">When recomputing, set m_dMaxDeviation to the largest
        /// distance of a vertex from the face plane, and raise m_dTolerance to it if smaller.</param>
        /// <param name="faceNormal">The normal.</param>
        /// <param name="degenerateFace">True when the face has (almost) no area.</param>
        public virtual void GetNormal(bool bForceRecompute, bool bOptUpdateTolerances, out IwVector3d faceNormal, out bool degenerateFace)
        {
            degenerateFace = false;
            if (!bForceRecompute && m_vNormal.LengthSquared() >= 1E-24)
            {
                faceNormal = m_vNormal;
                return;
            }

            IwVector3d vSum = new IwVector3d(0.0, 0.0, 0.0);
            IwTArray<IwPolyEdge> edges = GetPolyEdges();
            foreach (IwPolyEdge pEdge in edges)
            {
                IwVector3d vCross;
                pEdge.StartPoint.CrossProduct(pEdge.CCWPolyEdge.StartPoint, out vCross);
                vSum = vSum + vCross;
            }
            double dArea = 0.5 * vSum.Length();
            if (dArea <= m_dTolerance * m_dTolerance || dArea < 1E-24)
            {
                degenerateFace = true;
                faceNormal = vSum;
                return;
            }
            vSum.Unitize();
            m_vNormal = vSum;
            faceNormal = vSum;

            if (bOptUpdateTolerances)
            {
                IwVector3d vPlanePoint = GetPoint(true);
                double dMaxDeviation = 0.0;
                foreach (IwPolyEdge pEdge in edges)
                    dMaxDeviation = Math.Max(dMaxDeviation, Math.Abs((pEdge.StartPoint - vPlanePoint).Dot(vSum)));
                m_dMaxDeviation = dMaxDeviation;
                if (dMaxDeviation > m_dTolerance)
                    m_dTolerance = dMaxDeviation;
            }
        }

        public void GetNormal(bool bForceRecompute, bool bOptUpdateTolerances, out IwVector3d faceNormal)
        {
            GetNormal(bForceRecompute, bOptUpdateTolerances, out faceNormal, out bool degenerateFace);
        }

        public IwVector3d GetNormal(bool bForceRecompute)
        {
            GetNormal(bForceRecompute, false, out IwVector3d faceNormal, out bool degenerateFace);
            return faceNormal;
        }

        public IwVector3d GetNormal()
        {
            return GetNormal(false);
        }

        /// <summary>
        /// True when the face has (almost) no area (see <see cref="GetNormal(bool, bool, out IwVector3d, out bool)"/>).
        /// </summary>
        public bool IsDegenerate(bool bForceRecompute = false)
        {
            GetNormal(bForceRecompute, false, out IwVector3d faceNormal, out bool degenerateFace);
            return degenerateFace;
        }

        /// <summary>
        /// True when every vertex lies within the face tolerance of the face plane.
        /// </summary>
        public bool IsFlat()
        {
            IwVector3d vNormal = GetNormal(true);
            IwVector3d vPlanePoint = GetPoint(true);
            foreach (IwPolyEdge pEdge in GetPolyEdges())
            {
                if (Math.Abs((pEdge.StartPoint - vPlanePoint).Dot(vNormal)) > m_dTolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fills rAdjacentFaces with the other faces next to this one.
        /// </summary>
        /// <param name="bIncludeVertexNeighbors">True for faces that share a vertex with this one,
        /// false for faces that share an edge.</param>
        /// <param name="dMaxAngleDegrees">Only faces whose normal is within this angle of this
        /// face's normal; 0 or less for no limit.</param>
        /// <param name="rAdjacentFaces">Receives the faces, each once.</param>
        /// <param name="optExcludedFaces">Faces not to return, or null.</param>
        public void GetAdjacentPolyFaces(bool bIncludeVertexNeighbors, double dMaxAngleDegrees, IwTArray<IwPolyFace> rAdjacentFaces, HashSet<IwPolyFace> optExcludedFaces = null)
        {
            rAdjacentFaces.ReSet();
            HashSet<IwPolyFace> found = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> candidates = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> radials = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge pEdge in GetPolyEdges())
            {
                if (bIncludeVertexNeighbors)
                {
                    pEdge.StartVertex.GetPolyFaces(candidates);
                }
                else
                {
                    candidates.ReSet();
                    pEdge.GetAllRadials(radials);
                    foreach (IwPolyEdge pRadial in radials)
                    {
                        if (pRadial.PolyFace != null)
                            candidates.Add(pRadial.PolyFace);
                    }
                }
                foreach (IwPolyFace pFace in candidates)
                {
                    if (pFace == this || (optExcludedFaces != null && optExcludedFaces.Contains(pFace)) || !found.Add(pFace))
                        continue;
                    if (dMaxAngleDegrees > 0.0 && GetNormal().AngleBetweenInDegrees(pFace.GetNormal()) > dMaxAngleDegrees)
                        continue;
                    rAdjacentFaces.Add(pFace);
                }
            }
        }

        /// <summary>
        /// Where the segment crStart-crEnd crosses edges of this face (within dTolerance): each
        /// hit point with the edge hit, in parallel arrays (reset first). With pOptEdgeTree the
        /// edges that tree holds near the segment are tested instead of the face's own.
        /// </summary>
        public void IntersectSegment(IwVector3d crStart, IwVector3d crEnd, double dTolerance,
            IwTArray<IwVector3d> rHitPoints, IwTArray<IwPolyEdge> rHitEdges, IwTree<IwPolyEdge> pOptEdgeTree = null)
        {
            rHitPoints.ReSet();
            rHitEdges.ReSet();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            if (pOptEdgeTree != null)
            {
                IwExtent3d segmentBox = new IwExtent3d(crStart);
                segmentBox.AddPoint3d(crEnd);
                segmentBox.ExpandAbsolute(dTolerance);
                pOptEdgeTree.GetObjectsInBox(segmentBox, edges);
            }
            else
            {
                GetPolyEdges(edges);
            }
            IwTArray<double> edgeParams = new IwTArray<double>();
            IwTArray<double> segmentParams = new IwTArray<double>();
            IwTArray<double> deviations = new IwTArray<double>();
            IwVector3d segmentVector = crEnd - crStart;
            foreach (IwPolyEdge edge in edges)
            {
                edge.IntersectSegment(crStart, crEnd, dTolerance, edgeParams, segmentParams, deviations);
                for (int i = 0; i < segmentParams.Size; i++)
                {
                    rHitPoints.Add(crStart + segmentParams[i] * segmentVector);
                    rHitEdges.Add(edge);
                }
            }
        }

        /// <summary>
        /// Splits edgeToSplit (an edge of this face) at its middle and makes a manifold edge in
        /// this face from the start vertex of cornerEdge to the new vertex, cutting the face in
        /// two. rpEndingEdge is the second half of the split edge, the one starting at the new
        /// vertex.
        /// </summary>
        public void MakeEdgeFromCornerToMidEdge(IwPolyEdge cornerEdge, IwPolyEdge edgeToSplit, bool bIs2DPlanar,
            out IwPolyVertex rpNewVertex, out IwPolyEdge rpNewEdge, out IwPolyEdge rpEndingEdge, out IwPolyLoop rpNewLoop,
            out IwPolyFace rpNewFace, bool skipLoopCollection = false)
        {
            IwVector3d midPoint = (edgeToSplit.StartPoint + edgeToSplit.EndPoint) * 0.5;
            PolyBrep.MakeVertexSplitPolyEdge(edgeToSplit, midPoint, out IwPolyEdge _, out rpNewVertex);
            rpEndingEdge = edgeToSplit.CCWPolyEdge;
            MakeManifoldEdge(cornerEdge, rpEndingEdge, bIs2DPlanar, out rpNewEdge, out rpNewLoop, out rpNewFace, skipLoopCollection);
        }
    }
}
