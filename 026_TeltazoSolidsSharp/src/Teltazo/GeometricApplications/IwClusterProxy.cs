/*
 * Models one cluster of mesh faces (a proxy) owned by an IwPolygonClustering parent: its faces, a
 * representative normal and center, and its boundary as a list of IwProxyBoundaryEdge pieces. The
 * constructor with UpdateProxy reduces a new proxy to its single best-scoring face, and
 * AddTriangle adds faces while recording each face's distortion against the proxy normal. Once
 * boundary pieces exist, a piece shared with one neighbour can be replaced by a weighted shortest
 * edge path, after which both proxies are flood-filled from the new boundary and pieces are handed
 * to whichever proxy owns their faces. Other methods chain pieces into closed loops, mark loops
 * inner or outer, and re-cluster or merge proxies that are not flat enough or that enclose others,
 * keeping a caller-owned face-to-proxy dictionary in step. The pieces finally become composite
 * edges and a composite face built on an IwMeshToNurbs object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.GeometricApplications
{
    /// <summary>
    /// Holds one cluster of mesh faces. Many methods take a Dictionary from face to proxy owned by
    /// the caller; they read it to find neighbours, and some rewrite entries when faces change
    /// hands, so it must stay in step with every proxy's facesInProxy.
    /// </summary>
    class IwClusterProxy
    {
        /// <summary>
        /// Owning clustering object; the constructor appends this proxy to its proxies list, and
        /// face scoring, face marking and proxy merging go through it.
        /// </summary>
        internal IwPolygonClustering parent;
        /// <summary>
        /// Position this proxy took in parent.proxies when it was constructed; also handed to local
        /// re-clustering as LocalClusterLongValue.
        /// </summary>
        internal int proxyIndex;
        /// <summary>
        /// Representative normal. Under the L12 metric UpdateProxy first averages vertex normals
        /// but ends by taking the seed face's normal; ComputeDistortionError and the pseudo box
        /// measure against it.
        /// </summary>
        internal IwVector3d normal;
        /// <summary>
        /// Reference point; after UpdateProxy it is the seed face's point. AddTriangle measures
        /// MaximumDistanceToCenter from it, and plane projections and the pseudo box are centred on
        /// it.
        /// </summary>
        internal IwVector3d baryCenter;
        /// <summary>
        /// Largest distortion passed to AddTriangle or recomputed by
        /// ReComputeAngleDistortionWithFacesInProxy; under the L12 metric it is a squared normal
        /// difference, which GetMaxDistortionAngle turns into degrees.
        /// </summary>
        internal double MaximumDistortion { get; set; }
        internal bool SmoothNormalField { get; set; }
        /// <summary>
        /// Faces owned by this proxy; the first element stands for the whole proxy in IsSubDProxy
        /// and IsSingleFaceProxySurroundedByOneProxy.
        /// </summary>
        internal IwTArray<IwPolyFace> facesInProxy = new IwTArray<IwPolyFace>();
        internal double MaximumDistanceToCenter { get; set; }
        internal double proxyRadius { get; set; }
        /// <summary>
        /// Boundary split into pieces, each an ordered run of half-edges; pieces chain end vertex
        /// to start vertex to form loops, and after ProxyBoundaryEdgesExchange each piece sits on
        /// the proxy that owns its faces.
        /// </summary>
        internal IwTArray<IwProxyBoundaryEdge> proxyBDEdges { get; set; }
        /// <summary>
        /// Loop flags set outside this class; ReClusterProxyWithInnerLoop does nothing unless
        /// isOuterLoop is set and only gathers enclosed proxies when hasInnerLoop is set.
        /// </summary>
        internal bool isOuterLoop { get; set; }
        internal bool hasInnerLoop { get; set; }

        internal ParallelOptions ParallelOptions { get; set; }

        /// <summary>
        /// Stored distortion; the constructor sets -1 to mean nothing stored, and
        /// FindAngleDistortionInFacesGroup returns any non-negative value as is.
        /// </summary>
        internal double MaxFaceVertexNormalDistortion { get; set; }

        /// <summary>
        /// When true, crease vertices are left out of the border vertex-normal check and the flag
        /// is passed on to local re-clustering.
        /// </summary>
        internal bool skipCreaseVertex { get; set; }

        /// <summary>
        /// Adds a face with its distortion against this proxy. The distortion is stored on the face
        /// in m_dSphereRadius, where GetWorstFaceInProxy reads it later, and raises
        /// MaximumDistortion when larger. The face is not checked against facesInProxy, so adding
        /// it twice lists it twice.
        /// </summary>
        internal void AddTriangle(IwPolyFace face, double distortion)
        {
            MaximumDistortion = Math.Max(MaximumDistortion, distortion);
            parent.SetFaceProxy(face, 99999999);
            face.m_dSphereRadius = distortion;
            facesInProxy.Add(face);
            // Distance from the current baryCenter to the face point; MaximumDistanceToCenter only
            // grows here and is set back to 0 by the constructor.
            double dis = baryCenter.DistanceBetween(face.GetPoint());
            if (dis > MaximumDistanceToCenter)
                MaximumDistanceToCenter = dis;
        }

        /// <summary>
        /// Clears faces first and then appends this proxy's faces, so anything the caller held in
        /// that array is lost.
        /// </summary>
        internal void GetFacesInProxy(IwTArray<IwPolyFace> faces)
        {
            faces.ReSet();
            faces.Append(facesInProxy);
        }

        internal int GetFacesNumberInProxy()
        {
            return facesInProxy.Size;
        }

        /// <summary>
        /// Reduces the proxy to its best seed face. It first sets baryCenter to the mean of the
        /// faces' vertex centroids and, under the L12 metric, normal to the mean start-vertex
        /// normal over all face edges; with these in place each face is scored by
        /// parent.ComputeDistortionOfFaceWithProxy and the lowest scoring face is kept. The list is
        /// then reset to that face alone, and normal, baryCenter and MaximumDistortion are taken
        /// from it. The list must hold at least one face.
        /// </summary>
        internal void UpdateProxy()
        {
            ThreadLocal<IwTArray<IwPolyVertex>> threadLocalPolys = new ThreadLocal<IwTArray<IwPolyVertex>>(() => new IwTArray<IwPolyVertex>());
            IwVector3d midPoint = new IwVector3d(0, 0, 0);

            int numTriangles = facesInProxy.Size;
            // Each face adds its vertex centroid once, so a large face weighs the same as a small
            // one. Example: centroids (0,0,0) and (2,0,0) give baryCenter (1,0,0).
            for (int i = 0; i < numTriangles; i++)
            {
                IwPolyFace face = facesInProxy[i];
                IwVector3d facePnt = new IwVector3d(0, 0, 0);
                face.GetPolyVertices(threadLocalPolys.Value);
                foreach (IwPolyVertex polg in threadLocalPolys.Value)
                {
                    facePnt += polg.Point;
                }
                facePnt /= threadLocalPolys.Value.Size;

                lock (this)
                {
                    midPoint += facePnt;
                }

            }
            baryCenter = midPoint / facesInProxy.Size;

            if (parent.culsteringMetric == IwClusteringMetric.L12Metric)
            {
                // A one-face proxy takes that face's normal directly.
                if (facesInProxy.Size == 1)
                {
                    normal = facesInProxy[0].GetNormal();
                }
                else
                {
                    IwVector3d normalSum = new IwVector3d(0, 0, 0);

                    int count = 0;
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyFace face in facesInProxy)
                    {
                        face.GetPolyEdges(edges);
                        foreach (IwPolyEdge edge in edges)
                        {
                            // Edge auxiliary data, when present, supplies a stored vertex normal;
                            // otherwise the start vertex normal is computed from the mesh.
                            IwPolyVertAuxData auxData = (IwPolyVertAuxData)edge.AuxillaryEdgeData;
                            if (auxData == null)
                            {
                                normalSum += edge.ComputeEdgeStartVertexNormal(true);
                            }
                            else
                            { 
                                normalSum += auxData.m_vNormal;
                            }
                            // One normal per face edge, so a vertex shared by several faces is
                            // added once for every face edge that starts at it.
                            count++;
                        }
                    }

                    normal = normalSum / count;
                    // The threshold is the square of 1e-12, so a sum that nearly cancels, such as
                    // two opposite normals, falls back to the first face's normal instead of being
                    // unitized.
                    if(normal.LengthSquared() > 1e-12 * 1e-12)
                        normal.Unitize();
                    else
                        normal = facesInProxy[0].GetNormal();
                }
            }

            if (facesInProxy.Size > 1)
            {
                // Very large start value so any ordinary distortion replaces it on the first face.
                double minDis = 1.7976931348623158e+307;
                IwPolyFace FaceWithMinDis = null;
                int numFacesInProxy = facesInProxy.Size;
                for (int iFace = 0; iFace < numFacesInProxy; iFace++)
                {
                    IwPolyFace face = facesInProxy[iFace];
                    double distortion = parent.ComputeDistortionOfFaceWithProxy(face, this);
                    lock (this)
                    {
                        if (distortion < minDis)
                        {
                            minDis = distortion;
                            FaceWithMinDis = face;
                        }
                    }

                }

                // Only the best face survives; AddTriangle re-adds it with distortion 0 and
                // records 0 on the face.
                facesInProxy.ReSet();
                AddTriangle(FaceWithMinDis, 0);
            }
            else if(facesInProxy.Size == 1)
            {
                IwPolyFace FaceWithMinDis = facesInProxy[0];
                facesInProxy.ReSet();
                AddTriangle(FaceWithMinDis, 0);
            }
            

            // Whatever was averaged above is replaced here, so after UpdateProxy the proxy's
            // normal and center are exactly those of its single face.
            normal = facesInProxy.FirstElement.GetNormal();
            baryCenter = facesInProxy.FirstElement.GetPoint();
            MaximumDistortion = 0;
        }

        /// <summary>
        /// Registers the proxy with the parent first, adds the initial face and lets UpdateProxy
        /// leave it as the only face with its normal and center. Distance, radius, boundary list
        /// and inner-loop flag are reset afterwards, and MaxFaceVertexNormalDistortion is set to -1
        /// to mark it as not stored.
        /// </summary>
        internal IwClusterProxy(IwPolygonClustering parentArg, IwPolyFace initialFace, bool smoothNormalField, ParallelOptions paralOpt)
        {
            this.ParallelOptions = paralOpt;
            this.SmoothNormalField = smoothNormalField;
            parent = parentArg;
            // Read before the Add below, so the index is the slot this proxy is about to take.
            proxyIndex = parentArg.proxies.Size;
            parentArg.proxies.Add(this);
            AddTriangle(initialFace, 0);

            UpdateProxy();
            MaximumDistanceToCenter = 0;
            proxyRadius = 0;

            proxyBDEdges = new IwTArray<IwProxyBoundaryEdge>();

            hasInnerLoop = false;

            MaxFaceVertexNormalDistortion = -1;

            this.skipCreaseVertex = false;

        }

        /// <summary>
        /// Returns the face with the largest stored m_dSphereRadius. Ties keep the earlier face,
        /// and when every value is 0 or less, as right after UpdateProxy, it returns null.
        /// </summary>
        internal IwPolyFace GetWorstFaceInProxy()
        {
            double worstFaceRadius = 0;
            IwPolyFace worstFace = null;

            foreach (IwPolyFace f in facesInProxy)
            {
                if (f.m_dSphereRadius > worstFaceRadius)
                {
                    worstFaceRadius = f.m_dSphereRadius;
                    worstFace = f;
                }
            }
            return worstFace;
        }

        /// <summary>
        /// Only the L12 metric yields a non-zero error: the squared length of the difference
        /// between the face normal and the proxy normal. Example: normals (0,0,1) and (1,0,0) give
        /// 2. Both other branches return 0.
        /// </summary>
        internal double ComputeDistortionError(IwPolyFace face)
        {
            if (parent.culsteringMetric == IwClusteringMetric.L12Metric)
            {
                return (face.GetNormal() - normal).LengthSquared();
            }
            else if (parent.culsteringMetric == IwClusteringMetric.IcosahedronNormal)
            {
                return 0;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Inverts the squared-difference measure for unit normals: |a-b|^2 = 4 sin^2(θ/2), so θ =
        /// 2 asin(sqrt(d)/2). Example: d = 2 gives sqrt(2)/2, whose asin is 45 degrees, doubled to
        /// 90; d = 0 gives 0. Values above 4 leave the asin domain and give NaN.
        /// </summary>
        internal double GetMaxDistortionAngle()
        {
            return IwMath.RadiansToDegrees(Math.Asin(Math.Sqrt(MaximumDistortion) / 2)) * 2;
        }

        /// <summary>
        /// Draws the faces with argument 6, then a red arrow ten times the normal starting at
        /// baryCenter.
        /// </summary>
        internal void Draw()
        {
            foreach (IwPolyFace f in facesInProxy)
            {
                f.Draw(6);
            }
            Gfx.Red();
            IwVector3d n = normal * 10;
            n.Draw(baryCenter);
        }

        /// <summary>
        /// With ChangeColor set, the current color is advanced before each piece is drawn.
        /// </summary>
        internal void DrawBoundaryEdges(bool ChangeColor = false)
        {
            foreach (IwProxyBoundaryEdge bdEdge in proxyBDEdges)
            {
                if (ChangeColor)
                {
                    Gfx.ChangeCurrentColor();
                }
                bdEdge.Draw();
            }
        }

        #region Static Function
        /// <summary>
        /// A face counts as SubD only when its UserLong1 holds the marker value SetSubDFace writes.
        /// </summary>
        internal static bool IsSubDFace(IwPolyFace pF)
        {
            bool isSubD = false;
            if (pF.UserLong1 == 99999999)
                isSubD = true;
            return isSubD;
        }

        internal static void SetSubDFace(IwPolyFace pF)
        {
            pF.UserLong1 = 99999999;
        }

        /// <summary>
        /// Decided by the first face alone; the other faces are not checked.
        /// </summary>
        internal bool IsSubDProxy()
        {
            bool isSubD = false;
            if (IsSubDFace(facesInProxy.FirstElement))
                isSubD = true;
            return isSubD;
        }

        private static int findMinimalCount = 0;

        /// <summary>
        /// Initializes the extent, then unions each face's box into it; with no faces the extent
        /// stays as Init left it.
        /// </summary>
        internal void CalculateBoundingBox(ref IwExtent3d proxyBBox)
        {
            proxyBBox.Init();
            for (int i = 0; i < facesInProxy.Size; i++)
            {
                IwPolyFace pF = facesInProxy[i];
                IwExtent3d lBBox = default(IwExtent3d);
                pF.CalculateBoundingBox(ref lBBox);
                proxyBBox.Union(lBBox, ref proxyBBox);
            }
        }

        /// <summary>
        /// Radius is a third of the bounding-box diagonal. Example: a box 3 by 4 by 0 has diagonal
        /// 5, so proxyRadius becomes about 1.667.
        /// </summary>
        internal void ReComputeProxyRadius()
        {
            IwExtent3d lBox = default(IwExtent3d);
            CalculateBoundingBox(ref lBox);
            double rad = lBox.DiagonalVector.Length() / 3;
            this.proxyRadius = rad;
        }

        /// <summary>
        /// Weights vertices for the minimal path search in breadth-first rings around verts. Seed
        /// vertices get a very large weight; the first ring of new neighbours gets 1000 times
        /// scaleWeightValue and each further ring a tenth of the one before, up to lLayerNum rings.
        /// A neighbour reached through an edge whose face is not a key of facesProxiesDic gets an
        /// even larger weight. Vertices already in vertexWeightDic keep their value. Example: scale
        /// 2 and 3 rings give 2000, 200 and 20.
        /// </summary>
        internal void AssignWeightLayerVertices(IwTArray<IwPolyVertex> verts, double scaleWeightValue, int lLayerNum,
                                                        Dictionary<IwPolyFace, IwPolyFace> facesProxiesDic, Dictionary<IwPolyVertex, double> vertexWeightDic)
        {
            IwTArray<IwPolyEdge> lEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> lVertices = new IwTArray<IwPolyVertex>();

            IwTArray<IwPolyVertex> lcurrentLayerVerts = new IwTArray<IwPolyVertex>(verts);

            double layerWeightValue = 1.7976931348623158e+304;

            double prelayerWeightValue = layerWeightValue;
            foreach (IwPolyVertex v in lcurrentLayerVerts)
            {
                if(!vertexWeightDic.ContainsKey(v))
                    vertexWeightDic.Add(v, layerWeightValue);
            }

            for (int currLayer = 0; currLayer < lLayerNum; currLayer++)
            {
                // True only in the first pass, where layerWeightValue still equals its start
                // value; later passes divide by 10.
                if (layerWeightValue == prelayerWeightValue)
                {
                    layerWeightValue = 1000 * scaleWeightValue;
                }
                else
                {
                    layerWeightValue = layerWeightValue / 10;
                }
                foreach (IwPolyVertex v in lcurrentLayerVerts)
                {

                    v.GetStartingPolyEdges(lEdges);
                    foreach (IwPolyEdge e in lEdges)
                    {
                        IwPolyVertex neiVert = e.EndVertex;
                        // A vertex is weighted once, by the first ring that reaches it, and only
                        // newly weighted vertices form the next ring.
                        if (!vertexWeightDic.ContainsKey(neiVert))
                        {
                            IwPolyFace face = e.PolyFace;
                            if (!facesProxiesDic.ContainsKey(face))
                            {
                                vertexWeightDic.Add(neiVert, 1.7976931348623158e+307);
                            }
                            else
                            {
                                vertexWeightDic.Add(neiVert, layerWeightValue);
                            }
                            lVertices.Add(neiVert);
                        }
                    }
                }

                // Stops early once a ring adds no vertex, so lLayerNum is an upper bound.
                if (lVertices.Size == 0)
                {
                    break;
                }

                lcurrentLayerVerts.ReSet();
                lcurrentLayerVerts.Append(lVertices);
                lVertices.ReSet();
            }
        }

        /// <summary>
        /// Collects each edge's start vertex in edge order; a vertex starting two listed edges
        /// appears twice.
        /// </summary>
        private void FindVerticesFromEdges(IwTArray<IwPolyEdge> edges, IwTArray<IwPolyVertex> rVerts)
        {
            rVerts.ReSet();
            foreach (IwPolyEdge edge in edges)
            {
                rVerts.Add(edge.StartVertex);
            }
        }

        /// <summary>
        /// Builds the boundary of the union of this proxy and otherProxy. A piece of this proxy
        /// whose first edge's radial lies in a piece of otherProxy is taken as shared, and it and
        /// the matching piece are left out; every other piece of both proxies is appended. Only the
        /// first edge of each piece is tested, and lamina pieces on this side are never treated as
        /// shared.
        /// </summary>
        internal void FindBoundaryEdgesFrom2Proxies(IwClusterProxy otherProxy, IwTArray<IwPolyEdge> boundaryEdges)
        {
            boundaryEdges.ReSet();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            Dictionary<IwProxyBoundaryEdge, IwProxyBoundaryEdge> pxyBDEHash = new Dictionary<IwProxyBoundaryEdge, IwProxyBoundaryEdge>();

            foreach (IwProxyBoundaryEdge bdEdgeThis in proxyBDEdges)
            {
                IwPolyEdge edgeThis = bdEdgeThis.GetFirstBDEdge();
                if (edgeThis.IsLamina())
                    continue;
                IwPolyEdge edgeThisMate = edgeThis.Radial;
                foreach (IwProxyBoundaryEdge bdEdgeOther in otherProxy.proxyBDEdges)
                {
                    bdEdgeOther.GetBDEdges(edges);

                    int index = 0;
                    // Finding the radial means the two pieces run along the same mesh edge from
                    // opposite sides.
                    if (edges.FindElement(edgeThisMate, out index))
                    {
                        pxyBDEHash.Add(bdEdgeThis, bdEdgeThis);
                        pxyBDEHash.Add(bdEdgeOther, bdEdgeOther);
                    }
                }
            }

            foreach (IwProxyBoundaryEdge bdEdge in proxyBDEdges)
            {
                if (pxyBDEHash.ContainsKey(bdEdge))
                    continue;
                bdEdge.GetBDEdges(edges);
                boundaryEdges.Append(edges);
            }

            foreach (IwProxyBoundaryEdge bdEdge in otherProxy.proxyBDEdges)
            {
                if (pxyBDEHash.ContainsKey(bdEdge))
                    continue;
                bdEdge.GetBDEdges(edges);
                boundaryEdges.Append(edges);
            }
        }

        /// <summary>
        /// Finds the proxy across a boundary piece from the radial of its first edge and, through
        /// mateBDEdge, the piece of that proxy containing the radial. Returns null with a null
        /// mateBDEdge when the first edge is lamina, the mate face has no dictionary entry, the
        /// mate face belongs to this proxy, or no piece of the mate proxy contains the radial edge.
        /// </summary>
        internal IwClusterProxy FindMateProxyByBoundaryEdge(IwProxyBoundaryEdge DBEdge, Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic, out IwProxyBoundaryEdge mateBDEdge)
        {
            mateBDEdge = null;
            IwClusterProxy mateBDEdgePxy = null;
            IwPolyEdge BDEdge= DBEdge.GetFirstBDEdge();
            if (BDEdge.IsLamina())
            {
                return mateBDEdgePxy;
            }

            IwPolyEdge BDEdgeMate = BDEdge.Radial;
            if (BDEdgeMate != null)
            {
                IwPolyFace BDEdgeMateFace = BDEdgeMate.PolyFace; 
                if (facesProxiesDic.ContainsKey(BDEdgeMateFace))
                {
                    mateBDEdgePxy = facesProxiesDic[BDEdgeMateFace];
                    if (mateBDEdgePxy == null)
                    {
                        IwAssert.Fails();
                    }
                    if (mateBDEdgePxy == this)
                    {
                        mateBDEdgePxy = null;
                        return mateBDEdgePxy;
                    }
                }
                else
                {
                    return mateBDEdgePxy;
                }
            }

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // One hash set per piece of the mate proxy, indexed like its proxyBDEdges, so the
            // search below can report which piece holds the radial.
            IwTArray<HashSet<IwPolyEdge>> edgesHashArr = new IwTArray<HashSet<IwPolyEdge>>();
            for (int i = 0; i < mateBDEdgePxy.proxyBDEdges.Size; i++)
            {
                IwProxyBoundaryEdge bdEdge = mateBDEdgePxy.proxyBDEdges[i];
                bdEdge.GetBDEdges(edges);
                HashSet<IwPolyEdge> edgesHashSet = new HashSet<IwPolyEdge>();
                foreach (IwPolyEdge edge in edges)
                {
                    edgesHashSet.Add(edge);
                }
                edgesHashArr.Add(edgesHashSet);
            }

            for (int i = 0; i < mateBDEdgePxy.proxyBDEdges.Size; i++)
            {
                // The first piece in list order wins if more than one contains the edge.
                if (edgesHashArr[i].Contains(BDEdgeMate))
                {
                    mateBDEdge = mateBDEdgePxy.proxyBDEdges[i];
                    break;
                }
            }

            if (mateBDEdge == null)
            {
                mateBDEdgePxy = null;
                return mateBDEdgePxy;
            }

            return mateBDEdgePxy;
        }

        /// <summary>
        /// Lists the proxy across each piece that has a matching piece on the other side. One entry
        /// is added per piece, so a neighbour bordering several pieces appears several times.
        /// </summary>
        internal void FindAdjacentProxies(Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic, IwTArray<IwClusterProxy> rAdjProxies)
        {
            rAdjProxies.ReSet();
            foreach (IwProxyBoundaryEdge bdEdge in proxyBDEdges)
            {
                IwProxyBoundaryEdge mateProxyBDEdge = null;
                IwClusterProxy adjacentPxy = FindMateProxyByBoundaryEdge(bdEdge, facesProxiesDic, out mateProxyBDEdge);
                if (mateProxyBDEdge != null)
                {
                    rAdjProxies.Add(adjacentPxy);
                }
            }
        }

        /// <summary>
        /// Lists the face of each half-edge in order, keeping repeats.
        /// </summary>
        internal static void FindAttachFacesOnEdges( IwTArray<IwPolyEdge> edges, IwTArray<IwPolyFace> faces )
        {
            faces.ReSet();
            foreach( IwPolyEdge edge in edges )
            {
                faces.Add( edge.PolyFace );
            }
        }

        internal static void DrawEdgesOnFaces( IwPolyFace pf )
        {
            Gfx.Yellow();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            pf.GetPolyEdges( edges );
            foreach( IwPolyEdge e in edges )
            {
                e.Draw();
            }
        }

        /// <summary>
        /// Flood-fills faces from a start face, crossing any non-lamina edge to its radial face
        /// unless that half-edge is a key of the boundary set. Only the half-edge seen from the
        /// face being expanded is tested, so a boundary that must block both sides has to list both
        /// halves. The start face is optInitF, or the face of the first boundary edge when it is
        /// null, in which case bdEdges must be non-empty.
        /// </summary>
        internal static void FindFacesInsideBoundaryEdges(IwTArray<IwPolyEdge> bdEdges, IwTArray<IwPolyFace> rBDFaces,
                                                            IwPolyFace optInitF)
        {
            rBDFaces.ReSet();

            Dictionary<IwPolyFace, IwPolyFace> hashFaces = new Dictionary<IwPolyFace, IwPolyFace>();

            Dictionary<IwPolyEdge, IwPolyEdge> bdEHash = new Dictionary<IwPolyEdge, IwPolyEdge>();

            foreach (IwPolyEdge bde in bdEdges)
            {
                bdEHash.Add(bde, bde);
            }

            IwTArray<IwPolyFace> stack = new IwTArray<IwPolyFace>();
            IwPolyFace startF = null;

            if (optInitF == null)
            {
                startF = bdEdges.FirstElement.PolyFace;
            }
            else
            {
                startF = optInitF;
            }

            stack.Add(startF);
            hashFaces.Add(startF, startF);
            rBDFaces.Add(startF);

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            bool done = false;
            while (!done)
            {
                if (stack.Size == 0)
                {
                    break;
                }

                // Taken from the end, so the fill is depth first; hashFaces marks a face when it
                // is pushed, so each face is pushed and reported once.
                IwPolyFace pF = stack.LastElement;
                stack.RemoveLast();

                pF.GetPolyEdges(edges);
                foreach (IwPolyEdge e in edges)
                {
                    if (!e.IsLamina()
                        && !bdEHash.ContainsKey(e))
                    {
                        IwPolyFace radF = e.Radial.PolyFace;
                        if (!hashFaces.ContainsKey(radF))
                        {
                            stack.Add(radF);
                            hashFaces.Add(radF, radF);
                            rBDFaces.Add(radF);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces facesInProxy with the faces flood-filled from optInitFace inside the given
        /// edges, or inside this proxy's own pieces when optBDEdges is null. When a dictionary is
        /// given, every filled face is reassigned to this proxy, and a filled face missing from it
        /// triggers an assert.
        /// </summary>
        internal void UpdateFacesInProxyByNewBoundaryEdges(Dictionary<IwPolyFace, IwClusterProxy> optFaceProxyDic,
                                                            IwPolyFace optInitFace, IwTArray<IwPolyEdge> optBDEdges)
        {
            IwTArray<IwPolyEdge> tmpBDEs = new IwTArray<IwPolyEdge>();
            if (optBDEdges == null)
            {
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                foreach (IwProxyBoundaryEdge bdEdge in proxyBDEdges)
                {
                    bdEdge.GetBDEdges(edges);
                    tmpBDEs.Append(edges);
                }
            }
            else
            {
                tmpBDEs.Append(optBDEdges);
            }

            IwTArray<IwPolyFace> rBDFaces = new IwTArray<IwPolyFace>();
            FindFacesInsideBoundaryEdges(tmpBDEs, rBDFaces, optInitFace);

            int orgFaceNum = facesInProxy.Size;
            int newFaceNum = rBDFaces.Size;

            facesInProxy.ReSet();
            facesInProxy.Append(rBDFaces);

            if (optFaceProxyDic != null)
            {
                foreach (IwPolyFace face in rBDFaces)
                {
                    if (optFaceProxyDic.ContainsKey(face))
                    {
                        optFaceProxyDic[face] = this;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }
        }

        /// <summary>
        /// Moves each boundary piece to the proxy that owns its faces. All faces along one piece
        /// must map to one proxy, otherwise an assert fires, and the first edge's face decides the
        /// target. Every face must be a dictionary key, since the indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        internal void ProxyBoundaryEdgesExchange(Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic)
        {
            foreach (IwProxyBoundaryEdge bdEdge in proxyBDEdges)
            {
                bool sameProxy = true;
                IwPolyFace firF = bdEdge.edges.FirstElement.PolyFace;
                IwClusterProxy pxy = facesProxiesDic[firF];
                for (int j = 1; j < bdEdge.edges.Size; j++)
                {
                    IwPolyFace currF = bdEdge.edges[j].PolyFace;
                    if (facesProxiesDic[currF] != pxy)
                    {
                        sameProxy = false;
                        break;
                    }
                }

                if (!sameProxy)
                {
                    IwAssert.Fails();
                }

                if (pxy != this)
                {
                    proxyBDEdges.RemoveElement(bdEdge);
                    pxy.proxyBDEdges.Add(bdEdge);
                }
            }
        }

        /// <summary>
        /// Replaces a boundary piece shared with exactly one neighbouring proxy by a weighted
        /// shortest edge path between the same end vertices, then re-derives the faces of both
        /// proxies. Pieces handled or rejected go into usedpxyBDEHash, which the caller shares
        /// across proxies so a mate piece is not processed again from the other side. A proxy with
        /// a single piece or with a lamina piece only marks pieces and returns.
        /// </summary>
        internal void FindMinimalEdgesForProxyBDEdges(HashSet<IwProxyBoundaryEdge> usedpxyBDEHash, Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic)
        {
            if (proxyBDEdges.Size == 1)
            {
                if (!usedpxyBDEHash.Contains(proxyBDEdges[0]))
                {
                    usedpxyBDEHash.Add(proxyBDEdges[0]);
                }
                return;
            }

            IwTArray<int> laminaBDEIndices = new IwTArray<int>();
            // HasLaminaEdgeInBoundaryEdge stops at the first lamina piece, so only that one piece
            // is marked before returning.
            if (HasLaminaEdgeInBoundaryEdge(laminaBDEIndices))
            {
                foreach (int lIndex in laminaBDEIndices)
                {
                    IwProxyBoundaryEdge bdEdge = this.proxyBDEdges[lIndex];
                    if (!usedpxyBDEHash.Contains(bdEdge))
                    {
                        usedpxyBDEHash.Add(bdEdge);
                    }
                }
                
                return;
            }

            IwTArray<IwProxyBoundaryEdge> adjacentBDEdges = new IwTArray<IwProxyBoundaryEdge>();

            Dictionary<IwProxyBoundaryEdge, IwClusterProxy> pBDEAndMateProxyHash = new Dictionary<IwProxyBoundaryEdge, IwClusterProxy>();
            // Maps each piece to the proxy across it; pieces already used map to null and are
            // skipped below.
            foreach (IwProxyBoundaryEdge pBDE1 in proxyBDEdges)
            {
                IwClusterProxy matePxy1 = null;
                if (usedpxyBDEHash.Contains(pBDE1))
                {
                    pBDEAndMateProxyHash.Add(pBDE1, matePxy1);
                    continue;
                }
                IwProxyBoundaryEdge dummyPBDEdge = null;        
                matePxy1 = FindMateProxyByBoundaryEdge(pBDE1, facesProxiesDic, out dummyPBDEdge);
                pBDEAndMateProxyHash.Add(pBDE1, matePxy1);
            }
            // Keeps pieces whose neighbour no other piece of this proxy also borders. Example:
            // pieces A, B, C with mates P, P, Q; A and B share P, so only C is kept.
            for (int i = 0; i < proxyBDEdges.Size; i++)
            {
                IwProxyBoundaryEdge pBDE1 = this.proxyBDEdges[i];
                IwClusterProxy matePxy1 = pBDEAndMateProxyHash[pBDE1];
                if (matePxy1 == null)
                {
                    continue;
                }

                bool hasAdj = false;
                for (int j = 0; j < proxyBDEdges.Size; j++)
                {
                    IwProxyBoundaryEdge pBDE2 = this.proxyBDEdges[j];
                    if (pBDE1 == pBDE2)
                        continue;
                    IwClusterProxy matePxy2 = pBDEAndMateProxyHash[pBDE2];

                    if (matePxy1 == matePxy2)
                    {
                        hasAdj = true;
                        break;
                    }
                }
                if (!hasAdj)
                {
                    adjacentBDEdges.Add(pBDE1);
                }

            }

            IwTArray<IwPolyEdge> bothChanedBDEdges = new IwTArray<IwPolyEdge>(); //boundary edges of this proxy and all its mate proxies, combined together

            IwTArray<IwPolyVertex> vertArrays = new IwTArray<IwPolyVertex>();

            for (int i = 0; i < adjacentBDEdges.Size; i++)
            {
                IwProxyBoundaryEdge bdEdge =  adjacentBDEdges[i];
                if (usedpxyBDEHash.Contains(bdEdge))
                {
                    continue;
                }

                // Passed below as scaleWeightValue, so the ring weights are 1000, 100 and 10 times
                // this average length.
                double avrEdgeLength = bdEdge.GetAverageEdgesLength();

                IwProxyBoundaryEdge mateProxyBDEdge = null;
                IwClusterProxy mateProxy = FindMateProxyByBoundaryEdge(bdEdge, facesProxiesDic, out mateProxyBDEdge);
                if (mateProxy == null)
                {
                    if (!usedpxyBDEHash.Contains(bdEdge))
                    {
                        usedpxyBDEHash.Add(bdEdge);
                    }
                    continue;
                }

                int bdEN = bdEdge.GetEdgeSetNumber();
                IwPolyVertex firV = bdEdge.GetFirstBDEdge().StartVertex;
                IwPolyVertex lasV = bdEdge.GetLastBDEdge().EndVertex;
                // Pieces of three edges or fewer, closed pieces whose ends meet, and inner-loop
                // pieces are left unchanged with both sides marked used.
                if (bdEN <= 3 || firV == lasV || bdEdge.IsInnerLoop)
                {
                    if (!usedpxyBDEHash.Contains(bdEdge))
                    {
                        usedpxyBDEHash.Add(bdEdge);
                    }
                    if (!usedpxyBDEHash.Contains(mateProxyBDEdge))
                    {
                        usedpxyBDEHash.Add(mateProxyBDEdge);
                    }

                    continue;
                }

                // If the mate proxy has a lamina piece, only that mate piece is marked; this piece
                // stays unchanged and is marked by the final loop.
                if (mateProxy.HasLaminaEdgeInBoundaryEdge(laminaBDEIndices))
                {
                    foreach (int lIndex in laminaBDEIndices)
                    {
                        IwProxyBoundaryEdge bdEdge2 = mateProxy.proxyBDEdges[lIndex];
                        if (!usedpxyBDEHash.Contains(bdEdge2))
                        {
                            usedpxyBDEHash.Add(bdEdge2);
                        }
                    }
                    continue;
                }


                findMinimalCount++;
                // Combined boundary of both proxies without the shared piece; its start vertices
                // get the highest weight, with falling weights on the next three rings.
                FindBoundaryEdgesFrom2Proxies(mateProxy, bothChanedBDEdges);
                FindVerticesFromEdges(bothChanedBDEdges, vertArrays);
                // Faces of both proxies; an edge whose face is outside this set gives its end
                // vertex the largest weight. Dictionary.Add throws if the two proxies share a
                // face.
                Dictionary<IwPolyFace, IwPolyFace> pFaceAndOwnershipHas = new Dictionary<IwPolyFace, IwPolyFace>();
                foreach (IwPolyFace f in facesInProxy)
                {
                    pFaceAndOwnershipHas.Add(f, f);
                }

                foreach (IwPolyFace f in mateProxy.facesInProxy)
                {
                    pFaceAndOwnershipHas.Add(f, f);
                }

                Dictionary<IwPolyVertex, double> pVertexAndWeightHas = new Dictionary<IwPolyVertex, double>();
                AssignWeightLayerVertices(vertArrays, avrEdgeLength, 3, pFaceAndOwnershipHas, pVertexAndWeightHas);

                IwTArray<IwPolyEdge> optimalPolyPath = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> revOPPath = new IwTArray<IwPolyEdge>();
                // Path from the piece's first start vertex to its last end vertex, so the new
                // piece keeps the old end points.
                IwMinimalPathOnMesh.FindMinimalPathBetweenVerticesWithVertexWeightDictionary(firV, lasV, pVertexAndWeightHas, optimalPolyPath);

                IwTArray<IwPolyFace> pProxyFaceGroup = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> pProxyEdgeGroup = new IwTArray<IwPolyEdge>();
                HashSet<IwPolyEdge> pProxyEdgeGroupHash = new HashSet<IwPolyEdge>();

                GetFacesInProxy(pProxyFaceGroup);
                foreach (IwPolyFace pf in pProxyFaceGroup)
                {
                    pf.GetPolyEdges(pProxyEdgeGroup);
                    foreach (IwPolyEdge pe in pProxyEdgeGroup)
                    {
                        if (!pProxyEdgeGroupHash.Contains(pe))
                        {
                            pProxyEdgeGroupHash.Add(pe);
                        }
                    }
                }

                mateProxy.GetFacesInProxy(pProxyFaceGroup);
                foreach (IwPolyFace pf in pProxyFaceGroup)
                {
                    pf.GetPolyEdges(pProxyEdgeGroup);
                    foreach (IwPolyEdge pe in pProxyEdgeGroup)
                    {
                        if (!pProxyEdgeGroupHash.Contains(pe))
                        {
                            pProxyEdgeGroupHash.Add(pe);
                        }
                    }
                }

                // Every path edge must belong to a face of either proxy; otherwise the piece is
                // kept and both sides are marked.
                int EdNumInPProxyGroup = 0;
                for (int j = 0; j < optimalPolyPath.Size; j++)
                {
                    IwPolyEdge optP = optimalPolyPath[j];
                    if (pProxyEdgeGroupHash.Contains(optP))
                    {
                        EdNumInPProxyGroup = EdNumInPProxyGroup + 1;
                    }
                }
                if (EdNumInPProxyGroup != optimalPolyPath.Size)
                {
                    if (!usedpxyBDEHash.Contains(bdEdge))
                    {
                        usedpxyBDEHash.Add(bdEdge);
                    }
                    if (!usedpxyBDEHash.Contains(mateProxyBDEdge))
                    {
                        usedpxyBDEHash.Add(mateProxyBDEdge);
                    }
                    continue;
                }

                int OPPathEdgeNum = optimalPolyPath.Size;

                // A one-edge path is not applied; both pieces are only marked. Pieces of three
                // edges or fewer were skipped above, so bdEN is at least 4 here and the message is
                // printed.
                if(OPPathEdgeNum == 1)
                {
                    if (bdEN >= 3)
                    {
                        Console.WriteLine("new minimal edges {0} is way smaller then old edges {1}", OPPathEdgeNum, bdEN);
                    }
                    usedpxyBDEHash.Add(bdEdge);
                    usedpxyBDEHash.Add(mateProxyBDEdge);
                    continue;
                }

                // The mate side runs the other way: radials in reverse order. Example: path e1,
                // e2, e3 gives e3.Radial, e2.Radial, e1.Radial.
                for (int j = optimalPolyPath.Size - 1; j >= 0; j--)
                {
                    revOPPath.Add(optimalPolyPath[j].Radial);
                }

                // Both halves of the new path go into the blocking set so neither flood fill
                // crosses it; the other pieces of both proxies close off the rest.
                IwTArray<IwPolyEdge> bothProxyBdEdges = new IwTArray<IwPolyEdge>();
                foreach (IwProxyBoundaryEdge otherbdEdge in this.proxyBDEdges)
                {
                    if (otherbdEdge != bdEdge)
                    {
                        bothProxyBdEdges.Append(otherbdEdge.edges);
                    }
                }
                foreach (IwProxyBoundaryEdge otherbdEdge in mateProxy.proxyBDEdges)
                {
                    if (otherbdEdge != mateProxyBDEdge)
                    {
                        bothProxyBdEdges.Append(otherbdEdge.edges);
                    }
                }
                bothProxyBdEdges.Append(optimalPolyPath);
                bothProxyBdEdges.Append(revOPPath);

                // Each fill starts from the face on its own side of the new path.
                IwPolyFace initFace = optimalPolyPath.FirstElement.PolyFace;
                IwPolyFace initFaceOptPath = revOPPath.FirstElement.PolyFace;

                // Edges are replaced before the fills; afterwards each proxy hands off pieces
                // whose faces now belong to the other.
                bdEdge.SetEdges(optimalPolyPath);
                mateProxyBDEdge.SetEdges(revOPPath); 
                usedpxyBDEHash.Add(bdEdge);
                usedpxyBDEHash.Add(mateProxyBDEdge);
                UpdateFacesInProxyByNewBoundaryEdges(facesProxiesDic, initFace, bothProxyBdEdges);
                mateProxy.UpdateFacesInProxyByNewBoundaryEdges(facesProxiesDic, initFaceOptPath, bothProxyBdEdges);

                ProxyBoundaryEdgesExchange(facesProxiesDic);
                mateProxy.ProxyBoundaryEdgesExchange(facesProxiesDic);
            }

            // Every piece of this proxy ends up marked, including ones passed over above.
            foreach (IwProxyBoundaryEdge pxyBDE in proxyBDEdges)
            {
                if (!usedpxyBDEHash.Contains(pxyBDE))
                {
                    usedpxyBDEHash.Add(pxyBDE);
                }
            }
        }

        /// <summary>
        /// Recomputes MaximumDistortion as the largest ComputeDistortionError of the current faces
        /// against the current normal; with no faces it is 0.
        /// </summary>
        internal void ReComputeAngleDistortionWithFacesInProxy()
        {
            double distortion = 0;
            foreach (IwPolyFace f in facesInProxy)
            {
                double lDistortion = ComputeDistortionError(f);
                if (lDistortion > distortion)
                {
                    distortion = lDistortion;
                }
            }
            MaximumDistortion = distortion;
        }

        /// <summary>
        /// Rebuilds facePxyDic from scratch from the given proxies; a face listed in two proxies
        /// makes Dictionary.Add throw.
        /// </summary>
        internal void CreateFaceProxyDictionary(IwTArray<IwClusterProxy> proxies,
                                                Dictionary<IwPolyFace, IwClusterProxy> facePxyDic)
        {
            facePxyDic.Clear();
            foreach(IwClusterProxy pxy in proxies)
            {
                foreach (IwPolyFace pf in pxy.facesInProxy)
                {
                    facePxyDic.Add(pf, pxy);
                }
            }
        }

        /// <summary>
        /// Re-clusters tmpFs locally with a new MyPolyCluster, merges single-face proxies into
        /// their surroundings and builds composite boundary edges for each resulting proxy. tmpFs
        /// must be non-empty since its first face supplies the brep. MergeIntoOneProxy is set only
        /// when merging leaves one proxy and the largest angle measured before merging is below
        /// angleTol; when clustering itself yields one proxy it is returned at once with the flag
        /// false and no boundary built.
        /// </summary>
        internal void ClusterFacesAndRemoveSingleFaceProxy(IwTArray<IwPolyFace> tmpFs, double angleTol, int lIterationNum, int initSeedNum,
                                                            bool skipCreaseEdge, bool considerSubD, double distanceWeighting, bool DoLocalClustering, IwTArray<IwClusterProxy> rNewProxies, out bool MergeIntoOneProxy)
        {

            MergeIntoOneProxy = false;
            rNewProxies.ReSet();

            IwPolyBrep pB = tmpFs[0].PolyBrep;

            // Perform clustering
            MyPolyCluster pC = new MyPolyCluster(ParallelOptions, distanceWeighting);
            pC.SmoothNormalField = true;
            pC.numberProxiesToUse = initSeedNum;
            pC.angleTolerance = angleTol;
            pC.NewExistProxiesRatio = .1;
            pC.useDistortionWeight = true;
            pC.lIteration = lIterationNum;

            pC.skipCreaseVertex = skipCreaseEdge;
            pC.considerSubDFaces = considerSubD;
            pC.DoLocalClustering = DoLocalClustering;
            // Uses this proxy's index to tag the local clustering.
            pC.LocalClusterLongValue = proxyIndex;
            double dummyFinalAngleTol;
            pC.ClusterFaces(pB, tmpFs, null, out dummyFinalAngleTol,false);
            if(pC.proxies.Size == 1)
            {
                rNewProxies.Add(pC.proxies[0]);
                return;
            }

            // Measured before the merge, so the flag reflects the clustered proxies, not the
            // merged result.
            double currentMaxAngle = 0;
            foreach (IwClusterProxy pxy in pC.proxies)
            {
                double angle = pxy.GetMaxDistortionAngle();
                currentMaxAngle = Math.Max(currentMaxAngle, angle);
            }


            Dictionary<IwPolyFace, IwClusterProxy> facePxyDic = new Dictionary<IwPolyFace, IwClusterProxy>();
            CreateFaceProxyDictionary(pC.proxies, facePxyDic);
            pC.MergeSingleFaceProxyToSurroundingProxy(facePxyDic);
            if (pC.proxies.Size == 1)
            {
                if (currentMaxAngle < angleTol)
                {
                    MergeIntoOneProxy = true;
                }
            }

            foreach (IwClusterProxy pxy in pC.proxies)
            {
                // The dictionary covers all returned proxies, so each boundary is built knowing
                // the owner of every neighbouring face.
                IwClusterBoundaryEdge cbdEdge = new IwClusterBoundaryEdge(pxy, facePxyDic);
                cbdEdge.BuildCompositeEdgesWithFullMesh();
     
                rNewProxies.Add(pxy);
            }

        }

        /// <summary>
        /// Use angle tolerance to re-cluster
        /// </summary>
        /// <param name="angleTol"></param>
        /// <param name="rNewProxies"></param>
        internal void ReClusterProxyByAngleTol(double angleTol, int lIterationNum, int initSeedNum, bool considerSubD, double distanceWeighting,
                                                IwTArray<IwClusterProxy> rNewProxies, out bool MergeInnerProxyIntoOneProxy)
        {
            MergeInnerProxyIntoOneProxy = false;

            rNewProxies.ReSet();

            // Refreshes MaximumDistortion from the current faces before the angle is read.
            ReComputeAngleDistortionWithFacesInProxy();
            double currentMaxAngle = GetMaxDistortionAngle();

            IwTArray<IwPolyFace> tmpFs = new IwTArray<IwPolyFace>();
            tmpFs.Append(facesInProxy);

            // Seeds are capped at the face count. Example: 10 seeds for 4 faces becomes 4.
            if (initSeedNum >= tmpFs.Size)
            {
                initSeedNum = tmpFs.Size;
            }


            bool mergeInnerPxyIntoSingleProxy;
            bool doLocalClustering = true;
            // Runs local clustering over a copy of this proxy's faces with this proxy's crease
            // setting.
            ClusterFacesAndRemoveSingleFaceProxy(tmpFs, angleTol, lIterationNum, initSeedNum, skipCreaseVertex, considerSubD, distanceWeighting, doLocalClustering,
                                                rNewProxies, out mergeInnerPxyIntoSingleProxy);

            MergeInnerProxyIntoOneProxy = mergeInnerPxyIntoSingleProxy;
        }
        #endregion

        /// <summary>
        /// Checks whether the proxy's faces form one connected group by a breadth-first walk over
        /// face adjacency, limited to facesInProxy and starting at the first face. If fewer faces
        /// are reached than the proxy holds, the view is erased and all its faces are drawn in
        /// black; nothing is returned or changed.
        /// </summary>
        internal void FindFaceGroup()
        {
            IwTArray<IwPolyFace> tmpFs = new IwTArray<IwPolyFace>();
            tmpFs.Append(this.facesInProxy);
            IwTArray<IwPolyFace> tmpAdjs = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> tmpNewFs = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> rFaces = new IwTArray<IwPolyFace>();
            Dictionary<IwPolyFace, IwPolyFace> faceHash = new Dictionary<IwPolyFace, IwPolyFace>();
            foreach (IwPolyFace f in tmpFs)
            {
                faceHash.Add(f, f);
            }

            Dictionary<IwPolyFace, IwPolyFace> rFacesHash = new Dictionary<IwPolyFace, IwPolyFace>();

            IwPolyFace initF = tmpFs[0];
            tmpAdjs.Add(initF);
            rFacesHash.Add(initF, initF);

            bool done = false;
            while (!done)
            {
                // tmpAdjs is the current frontier and rFaces the next one; the walk ends when a
                // round finds no new face.
                foreach (IwPolyFace pF in tmpAdjs)
                {
                    pF.GetAdjacentPolyFaces(false, 0, tmpNewFs);
                    foreach (IwPolyFace f in tmpNewFs)
                    {
                        if (faceHash.ContainsKey(f) && !rFacesHash.ContainsKey(f))
                        {
                            rFaces.Add(f);
                            rFacesHash.Add(f, f);
                        }
                    }
                }

                if (rFaces.Size == 0)
                {
                    break;
                }
                else
                {
                    tmpAdjs.ReSet();
                    tmpAdjs.Append(rFaces);
                    rFaces.ReSet();
                }
            }

            if (tmpFs.Size != rFacesHash.Count)
            {

               Gfx.Erase();
               Gfx.Black();

                foreach (IwPolyFace f in tmpFs)
                {
                    f.Draw();
                }

               Gfx.Show(false);
            }
        }

        internal bool IsSingleFaceProxy()
        {
            bool singleFaceProxy = false;
            if (this.facesInProxy.Size == 1)
            {
                singleFaceProxy = true;
            }
            return singleFaceProxy;
        }

        /// <summary>
        /// True only for a one-face proxy whose adjacent faces, at least two of them, all map to
        /// one proxy in facePxyDic, which is returned in surroundPxy. A neighbour missing from the
        /// dictionary gives false.
        /// </summary>
        internal bool IsSingleFaceProxySurroundedByOneProxy(Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, out IwClusterProxy surroundPxy)
        {
            surroundPxy = null;
            if (!IsSingleFaceProxy())
            {
                return false;
            }

            IwTArray<IwPolyFace> adjFaces = new IwTArray<IwPolyFace>();

            this.facesInProxy.FirstElement.GetAdjacentPolyFaces(false, 0, adjFaces);

            if (adjFaces.Size == 0)
            {
                Console.WriteLine("no adjacent faces");
                return false;
            }

            if (adjFaces.Size == 1)
            {
                return false;
            }

            bool onlyOneProxy = true;

            IwPolyFace firF = adjFaces.FirstElement;
            if (!facePxyDic.ContainsKey(firF))
            {
                return false;
            }

            IwClusterProxy pxy = facePxyDic[firF];
            for (int i = 1; i < adjFaces.Size; i++)
            {
                IwPolyFace tF = adjFaces[i];
                if (!facePxyDic.ContainsKey(tF))
                {
                    onlyOneProxy = false;
                    break;
                }

                if (facePxyDic[tF] != pxy)
                {
                    onlyOneProxy = false;
                    break;
                }
            }

            if (onlyOneProxy)
            {
                surroundPxy = pxy;
            }

            return onlyOneProxy;
        }

        /// <summary>
        /// Like the single-face test, but for proxies of up to three faces: neighbours are the
        /// radial faces across every edge, excluding the proxy's own faces and counted once each.
        /// Any lamina edge gives false; otherwise all neighbours must map to one proxy, returned in
        /// surroundPxy.
        /// </summary>
        internal bool IsProxySurroundedByOneProxy(Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, out IwClusterProxy surroundPxy)
        {
            surroundPxy = null;
            if (this.facesInProxy.Size > 3)
            {
                return false;
            }

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> adjFaces = new IwTArray<IwPolyFace>();
            // Seeded with the proxy's own faces, so internal edges add nothing and each outside
            // face is listed once.
            HashSet<IwPolyFace> faceHash = new HashSet<IwPolyFace>();
            foreach (IwPolyFace pF in this.facesInProxy)
            {
                faceHash.Add(pF);
            }

            foreach (IwPolyFace pF in this.facesInProxy)
            {
                pF.GetPolyEdges(edges);

                foreach (IwPolyEdge e in edges)
                {
                    if (e.IsLamina())
                    {
                        return false;
                    }
                    IwPolyFace radF = e.Radial.PolyFace;
                    if (!faceHash.Contains(radF))
                    {
                        adjFaces.Add(radF);
                        faceHash.Add(radF);
                    }
                }
            }

            if (adjFaces.Size == 0)
            {
                Console.WriteLine("no adjacent faces");
                return false;
            }

            bool onlyOneProxy = true;

            IwPolyFace firF = adjFaces.FirstElement;
            if (!facePxyDic.ContainsKey(firF))
            {
                return false;
            }

            IwClusterProxy pxy = facePxyDic[firF];
            for (int i = 1; i < adjFaces.Size; i++)
            {
                IwPolyFace tF = adjFaces[i];
                if (!facePxyDic.ContainsKey(tF))
                {
                    onlyOneProxy = false;
                    break;
                }

                if (facePxyDic[tF] != pxy)
                {
                    onlyOneProxy = false;
                    break;
                }
            }

            if (onlyOneProxy)
            {
                surroundPxy = pxy;
            }

            return onlyOneProxy;
        }

        /// <summary>
        /// Squared distance between the unit auxiliary normals at two vertices: 0 for equal and 4
        /// for opposite directions. Each normal is read from an edge starting at the vertex, its
        /// first edge or that edge's radial when the first edge ends there. A near-zero normal,
        /// squared length up to 1e-24, triggers an assert.
        /// </summary>
        internal static double GetVertexNormalsDistortion(IwPolyVertex pV1, IwPolyVertex pV2)
        {
            IwPolyEdge edge1 = pV1.FirstPolyEdge;
            if (edge1.StartVertex != pV1)
            {
                edge1 = edge1.Radial;
            }

            IwPolyEdge edge2 = pV2.FirstPolyEdge;
            if (edge2.StartVertex != pV2)
            {
                edge2 = edge2.Radial;
            }

            IwVector3d Vec1 = edge1.GetAuxNormal();
            IwVector3d Vec2 = edge2.GetAuxNormal();
            if (Vec1.LengthSquared() > 1e-24)
            {
                Vec1.Unitize();
            }
            else 
            {
                IwAssert.Fails();
            }

            if (Vec2.LengthSquared() > 1e-24)
            {
                Vec2.Unitize();
            }
            else
            {
                IwAssert.Fails();
            }

            return (Vec1 - Vec2).LengthSquared();
        }


        /// <summary>
        /// Largest vertex-normal distortion over every pair of one vertex from each face; two
        /// triangles take nine comparisons, and a shared vertex paired with itself gives 0.
        /// </summary>
        internal static double GetMaxVertexNormalDistortionFromFaces(IwPolyFace pF1, IwPolyFace pF2)
        {
            IwTArray<IwPolyVertex> vertArr1 = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> vertArr2 = new IwTArray<IwPolyVertex>();
            pF1.GetPolyVertices(vertArr1);
            pF2.GetPolyVertices(vertArr2);
            double maxNormalDistortion = 0;
            for (int i = 0; i < vertArr1.Size; i++)
            {
                IwPolyVertex v1 = vertArr1[i];
                for (int j = 0; j < vertArr2.Size; j++)
                {
                    IwPolyVertex v2 = vertArr2[j];

                    double dis = GetVertexNormalsDistortion(v1, v2);
                    if (dis > maxNormalDistortion)
                    {
                        maxNormalDistortion = dis;
                    }
                }
            }

            return maxNormalDistortion;
        }

        /// <summary>
        /// Squared length of the difference of the two face normals, the same measure as the L12
        /// distortion.
        /// </summary>
        internal static double GetFaceToFaceDistortion(IwPolyFace pF1, IwPolyFace pF2, bool considerVertex = false)
        {
            IwVector3d aux1;
            IwVector3d aux2;

            aux1 = pF1.GetNormal();
            aux2 = pF2.GetNormal();
            return (aux1 - aux2).LengthSquared();
        }

        /// <summary>
        /// Largest vertex-normal distortion between the start vertices of any two border edges,
        /// found with IwClusterBoundaryEdge on an empty dictionary. With skipCreaseVertex set, a
        /// border edge starting at a crease vertex is nulled in the local copy so later passes skip
        /// it. Cost grows with the square of the border length.
        /// </summary>
        internal double GetMaxVertexNormalDistortionFromBoundaryEdges()
        {
            bool skipCreaseVertices = this.skipCreaseVertex;


            Dictionary<IwPolyFace, IwClusterProxy> facePxyDic = new Dictionary<IwPolyFace, IwClusterProxy>();
            IwClusterBoundaryEdge cbdEdge = new IwClusterBoundaryEdge(this, facePxyDic);
            cbdEdge.FindBorderEdges();
            

            double maxNormalDistortion = 0;
            IwTArray<IwPolyEdge> bdEdges = new IwTArray<IwPolyEdge>();
            bdEdges.Append(cbdEdge.borderEdges);

            // Stops one short of the end since the inner loop pairs i with every later j.
            for (int i = 0; i < bdEdges.Size-1; i++)
            {
                IwPolyEdge bdEdge1 = bdEdges[i];
                if (bdEdge1 == null)
                    continue;
                IwPolyVertex v1 = bdEdge1.StartVertex;
                if (skipCreaseVertices && MyPolyCluster.IsCreaseVertex(v1))
                {
                    bdEdges[i] = null;
                    continue;
                }

                for (int j = i + 1; j < bdEdges.Size; j++)
                {
                    IwPolyEdge bdEdge2 = bdEdges[j];
                    if (bdEdge2 == null)
                        continue;
                    IwPolyVertex v2 = bdEdge2.StartVertex;
                    if (skipCreaseVertices && MyPolyCluster.IsCreaseVertex(v2))
                    {
                        bdEdges[j] = null;
                        continue;
                    }

                    double disError = GetVertexNormalsDistortion(v1, v2);
                    if (disError > maxNormalDistortion)
                    {
                        maxNormalDistortion = disError;
                    }
                }
            }

            return maxNormalDistortion ;
        }

        /// <summary>
        /// Largest face-to-face distortion over all pairs, taken either over every face or only
        /// over the faces along the border edges. A face with several border edges is listed
        /// several times and pairs with itself at 0, which leaves the maximum unchanged.
        /// </summary>
        internal double FindFacesAngleDistortion(bool doBoundaryFacesOnly, bool considerVertex)
        {
            double maxDistortion = 0;
            IwTArray<IwPolyFace> tmpAdjFs = new IwTArray<IwPolyFace>();
            if (doBoundaryFacesOnly)
            {
                IwTArray<IwPolyEdge> tmpPE = new IwTArray<IwPolyEdge>();

                Dictionary<IwPolyFace, IwClusterProxy> facePxyDic = new Dictionary<IwPolyFace, IwClusterProxy>();
                IwClusterBoundaryEdge cbdEdge = new IwClusterBoundaryEdge(this, facePxyDic);
                cbdEdge.FindBorderEdges();
                if (cbdEdge.borderEdges.Size == 0)
                {
                    IwAssert.Fails();
                }

                tmpPE.Append(cbdEdge.borderEdges);

                foreach (IwPolyEdge edge in tmpPE)
                {
                    IwPolyFace pF = edge.PolyFace;
                    // Border edges without a face are skipped.
                    if (pF != null)
                    {
                        tmpAdjFs.Add(pF);
                    }
                }
            }
            else
            {
                tmpAdjFs.Append(facesInProxy);
            }

            for (int i = 0; i < tmpAdjFs.Size - 1; i++)
            {
                IwPolyFace pF1 = tmpAdjFs[i];
                for (int j = i + 1; j < tmpAdjFs.Size; j++)
                {
                    IwPolyFace pF2 = tmpAdjFs[j];
                    double disError = GetFaceToFaceDistortion(pF1, pF2, considerVertex);
                    if (disError > maxDistortion)
                    {
                        maxDistortion = disError;
                    }
                }
            }

            return maxDistortion;
        }

        /// <summary>
        /// Angle distortion in the units given by IwPolygonClustering.ConvertDistortionToDegree: 0
        /// for one face or none, the stored MaxFaceVertexNormalDistortion as is when non-negative,
        /// otherwise the border-face maximum, raised to the border vertex-normal maximum when
        /// considerVertex is set.
        /// </summary>
        internal double FindAngleDistortionInFacesGroup( bool considerVertex = false)
        {
            if (this.facesInProxy.Size <= 1)
            {
                return 0;
            }

            if (MaxFaceVertexNormalDistortion >= 0)
            {
                return MaxFaceVertexNormalDistortion;
            }

            double maxDistortion = 0;

            maxDistortion = FindFacesAngleDistortion(true, considerVertex);
            if (considerVertex)
            {
                double maxNormalDistortion = this.GetMaxVertexNormalDistortionFromBoundaryEdges();
                maxDistortion = Math.Max(maxDistortion, maxNormalDistortion);
            }
            return IwPolygonClustering.ConvertDistortionToDegree(maxDistortion);
        }

        /// <summary>
        /// Follows boundary pieces end to start until it returns to BDE. When a vertex repeats, the
        /// pieces after its first visit are dropped as a side loop and never tried again. Returns
        /// false if no continuation is found.
        /// </summary>
        internal bool FindClosedLoopByBDEdge(IwProxyBoundaryEdge BDE, HashSet<IwProxyBoundaryEdge> BDEHash, IwTArray<IwProxyBoundaryEdge> rLoopBDEs)
        {
            rLoopBDEs.ReSet();
            bool Ok = false;
            bool done = false;

            HashSet<IwProxyBoundaryEdge> DeletedBDEsHash = new HashSet<IwProxyBoundaryEdge>();
            // Maps each end vertex reached to its position in the walk, which is also the index in
            // rLoopBDEs of the piece ending there.
            Dictionary<IwPolyVertex, int> VertexIndexHash = new Dictionary<IwPolyVertex, int>();

            IwProxyBoundaryEdge startBDE = BDE;
            IwProxyBoundaryEdge eBDE = startBDE;

            // BDEHash belongs to the caller, so pieces kept in this loop count as taken for later
            // calls.
            BDEHash.Add(startBDE);
            rLoopBDEs.Add(startBDE);

            while (!done)
            {
                IwPolyVertex eV = eBDE.GetLastBDEdge().EndVertex;
                int index = VertexIndexHash.Count;

                // Example: pieces A, B, C, D end at v1, v2, v3, v2. At D the index is 3 and v2
                // sits at 1, so two pieces, D and C, are dropped; v3 leaves the map while v2
                // stays, and the walk resumes from v2 with C and D barred.
                if (VertexIndexHash.ContainsKey(eV))
                {
                    int startIndex = VertexIndexHash[eV];
                    int removeCount = index - startIndex;

                    for (int i = 0; i < removeCount; i++)
                    {
                        IwProxyBoundaryEdge BDEdge = rLoopBDEs.LastElement;
                        rLoopBDEs.RemoveLast();
                        BDEHash.Remove(BDEdge);
                        DeletedBDEsHash.Add(BDEdge);
                        IwPolyVertex removedV = BDEdge.GetLastBDEdge().EndVertex;
                        if (removedV != eV)
                            VertexIndexHash.Remove(removedV);
                    }
                }
                else
                {
                    VertexIndexHash.Add(eV, index);
                }

                bool found = false;
                // The first candidate starting at eV in proxyBDEdges order wins, so the loop
                // closes only if startBDE comes before any other free piece starting there.
                foreach (IwProxyBoundaryEdge testBDE in proxyBDEdges)
                {
                    if (testBDE.GetFirstBDEdge().StartVertex == eV)
                    {
                        if (testBDE == startBDE)
                        {
                            Ok = true;
                            return Ok;
                        }
                        else if (!BDEHash.Contains(testBDE) && !DeletedBDEsHash.Contains(testBDE))
                        {
                            BDEHash.Add(testBDE);
                            rLoopBDEs.Add(testBDE);
                            eBDE = testBDE;
                            found = true;
                            break;
                        }
                    }
                }
                // Dead end: returns false with the partial loop left in rLoopBDEs.
                if (!found)
                {
                    done = true;
                }
            }

            return Ok;
        }

        /// <summary>
        /// Splits all boundary pieces into closed loops, one group each, in proxyBDEdges order. A
        /// piece dropped as a side loop returns to the pool and can start a later group. A failed
        /// walk asserts but its pieces are still grouped.
        /// </summary>
        internal void FindClosedLoopsOnProxy(IwTGroups<IwProxyBoundaryEdge> BDEGroup)
        {
            BDEGroup.ReSet();

            IwTArray<IwProxyBoundaryEdge> vLoop = new IwTArray<IwProxyBoundaryEdge>();

            HashSet<IwProxyBoundaryEdge> BDEHash = new HashSet<IwProxyBoundaryEdge>();

            foreach (IwProxyBoundaryEdge BDE in proxyBDEdges)
            {
                if (!BDEHash.Contains(BDE))
                {
                    BDEGroup.NewGroup();

                    if (!FindClosedLoopByBDEdge(BDE, BDEHash, vLoop))
                    {
                        IwAssert.Fails();
                    }

                    for (int j = 0; j < vLoop.Size; j++)
                    {
                        BDEGroup.AddObjectToCurrentGroup(vLoop[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Collects either the first start point of each piece or the start point of every edge,
        /// optionally projected onto the plane through baryCenter with the proxy normal.
        /// </summary>
        private void GetStartPointsFromBDEs(IwTArray<IwProxyBoundaryEdge> BDEs, IwTArray<IwVector3d> rPnts, bool DropToProxyNormalPlane, bool getAllPoints = false)
        {
            IwVector3d pNormal = this.normal;
            IwVector3d pBaryCenter = this.baryCenter;
            rPnts.ReSet();

            if (getAllPoints == false)
            {
                for (int j = 0; j < BDEs.Size; j++)
                {
                    IwVector3d startPnt = BDEs[j].GetFirstBDEdge().StartPoint;
                    if (DropToProxyNormalPlane)
                    {
                        IwVector3d pntProject;
                        IwGeometryUtilities.PointProjectToPlane(startPnt, pBaryCenter, pNormal, out pntProject);
                        startPnt = pntProject;
                    }
                    rPnts.Add(startPnt);
                }
            }
            else
            {
                for (int j = 0; j < BDEs.Size; j++)
                {
                    for (int eCount = 0; eCount < BDEs[j].edges.Size; eCount++)
                    {
                        IwVector3d startPnt = BDEs[j].edges[eCount].StartPoint;
                        if (DropToProxyNormalPlane)
                        {
                            IwVector3d pntProject;
                            IwGeometryUtilities.PointProjectToPlane(startPnt, pBaryCenter, pNormal, out pntProject);
                            startPnt = pntProject;
                        }
                        rPnts.Add(startPnt);
                    }
                }
            }
        }


        /// <summary>
        /// Sets IsInnerLoop on every piece: the loop whose projected outline contains a sample
        /// point of every other loop is outer and all other loops become inner. With one loop, or
        /// when no loop contains the others, every piece is marked not inner.
        /// </summary>
        private void GetInnerOuterLoopOnBDELoopGroup(IwTGroups<IwProxyBoundaryEdge> BDEGroup)
        {
            if (BDEGroup.Size == 1)
            {
                IwTArray<IwProxyBoundaryEdge> vLoop = new IwTArray<IwProxyBoundaryEdge>();
                BDEGroup.GetObjectsInGroup(0, vLoop);
                foreach(IwProxyBoundaryEdge BDE in vLoop)
                {
                    BDE.IsInnerLoop = false;
                }
                return;
            }

            // Tolerance for the point-in-polygon test on the projected points.
            double tol = .01;
            int OuterLoopIndex = 99999999;

            // Find out contour that contains another contour
            IwTArray<IwVector3d> points1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> points2 = new IwTArray<IwVector3d>();

            IwTArray<IwProxyBoundaryEdge> Polygon1 = new IwTArray<IwProxyBoundaryEdge>();
            IwTArray<IwProxyBoundaryEdge> Polygon2 = new IwTArray<IwProxyBoundaryEdge>();

            for (int i = 0; i < BDEGroup.Size; i++)
            {
                points1.ReSet();
                BDEGroup.GetObjectsInGroup(i, Polygon1);

                // The candidate outline uses every edge start point, while the other loops are
                // sampled only by each piece's first start point.
                GetStartPointsFromBDEs(Polygon1, points1, true, true);

                bool circleRight = true;

                for (int j = 0; j < BDEGroup.Size; j++)
                {
                    if (i != j)
                    {
                        points2.ReSet();

                        BDEGroup.GetObjectsInGroup(j, Polygon2);

                        GetStartPointsFromBDEs(Polygon2, points2, true);

                        
                        bool ispointsIn = true;
                        // A loop with no sample points counts as contained.
                        if (points2.Size >= 1)
                        {
                            foreach (IwVector3d p in points2)
                            {
                                IwGeometryUtilities.PointInPolygonTest(p, points1, tol, true, true, out ispointsIn);
                                if (!ispointsIn)
                                    break;
                            }
                        }

                        if (!ispointsIn)
                        {
                            circleRight = false;
                            break;
                        }
                    }
                }
                // The first loop in group order that contains all others is taken; later ones are
                // not tested.
                if (circleRight)
                {
                    OuterLoopIndex = i;
                    break;
                }
            }

            // Still the sentinel, so no containing loop was found.
            if (OuterLoopIndex == 99999999)
            {
                for (int i = 0; i < BDEGroup.Size; i++)
                {
                    BDEGroup.GetObjectsInGroup(i, Polygon1);
                    bool isOuterLoop = false;
                    foreach (IwProxyBoundaryEdge edge in Polygon1)
                    {
                        edge.IsInnerLoop = isOuterLoop;
                    }
                }
                return;
            }

            for (int i = 0; i < BDEGroup.Size; i++)
            {
                BDEGroup.GetObjectsInGroup(i, Polygon1);
                bool isOuterLoop = true;
                if (i == OuterLoopIndex)
                {
                    isOuterLoop = false;
                }

                foreach (IwProxyBoundaryEdge edge in Polygon1)
                {
                    edge.IsInnerLoop = isOuterLoop;
                }
            }
        }

        /// <summary>
        /// Groups the pieces into closed loops, then marks each piece inner or outer; the marking
        /// projects onto the plane of normal and baryCenter, so both must be current.
        /// </summary>
        internal void SetInnerOuterLoopOnBDELoop()
        {
            IwTGroups<IwProxyBoundaryEdge> BDEGroup = new IwTGroups<IwProxyBoundaryEdge>();
            FindClosedLoopsOnProxy(BDEGroup);
            GetInnerOuterLoopOnBDELoopGroup(BDEGroup);
        }

        /// <summary>
        /// Collects, once each, the proxies lying across this proxy's inner-loop pieces, found from
        /// the radial face of each piece's first edge, and returns true if any were found. The out
        /// flag is set false and not changed here. A radial face missing from facePxyDic makes the
        /// indexer throw.
        /// </summary>
        internal bool FindInnerLoopProxy(Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, IwTArray<IwClusterProxy> rInnerLPxys, out bool rbHasBadInnerLoop)
        {
            rbHasBadInnerLoop = false;

            bool hasInnerLProy = false;
            rInnerLPxys.ReSet();

            HashSet<IwClusterProxy> innerLPxyHash = new HashSet<IwClusterProxy>();

            foreach (IwProxyBoundaryEdge pxybde1 in proxyBDEdges)
            {
                if (pxybde1.IsInnerLoop)
                {
                    IwPolyEdge pE1 = pxybde1.GetFirstBDEdge();
                    IwPolyEdge peE2 = pE1.Radial;
                    if (peE2 != null)
                    {
                        IwPolyFace pF = peE2.PolyFace;
                        if (pF != null)
                        {
                            IwClusterProxy inP = facePxyDic[pF];
                            if (!innerLPxyHash.Contains(inP))
                            {
                                innerLPxyHash.Add(inP);
                                rInnerLPxys.Add(inP);
                                hasInnerLProy = true;
                            }
                        }
                    }
                }
            }
            return hasInnerLProy;
        }

        /// <summary>
        /// For an outer-loop proxy with inner loops, gathers the nested proxies depth first: each
        /// proxy with inner loops contributes the proxies across them, and each of those pulls in
        /// its neighbours not marked as outer loops. If every gathered proxy has at most five faces
        /// they are merged into this one through the parent and this proxy is returned; otherwise
        /// local clustering replaces them all and facePxyDic is updated. A non-outer proxy returns
        /// nothing, one without inner loops returns itself.
        /// </summary>
        internal void ReClusterProxyWithInnerLoop(double angleTolerance, int iterationNum, int initialSeedNum, bool considerSubD, double distanceWeighting,
                                                Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, IwTArray<IwClusterProxy> rNewProxies, IwTArray<IwClusterProxy> rInnerProxies)
        {
            rNewProxies.ReSet();
            rInnerProxies.ReSet();
            if (!isOuterLoop)
            {
                return;
            }

            if (!hasInnerLoop)
            {
                rNewProxies.Add(this);
                return;
            }
            else
            {
                IwTArray<IwClusterProxy> novisInnProxes = new IwTArray<IwClusterProxy>();
                IwTArray<IwClusterProxy> newTransformed = new IwTArray<IwClusterProxy>();
                IwTArray<IwClusterProxy> pointOn = new IwTArray<IwClusterProxy>();
                HashSet<IwClusterProxy> hashProxy = new HashSet<IwClusterProxy>();

                IwTArray<IwClusterProxy> adjProxies = new IwTArray<IwClusterProxy>();
                hashProxy.Add(this);
                pointOn.Add(this);

                bool findOk = false;
                while (!findOk)
                {
                    if (pointOn.Size == 0)
                    {
                        break;
                    }

                    IwClusterProxy pxy = pointOn.LastElement;
                    pointOn.RemoveLast();
                    // Only proxies flagged with inner loops expand; others are just taken off the
                    // stack.
                    if (pxy.hasInnerLoop)
                    {
                        bool badInnerloop;
                        if (!pxy.FindInnerLoopProxy(facePxyDic, novisInnProxes, out badInnerloop))
                        {
                            if (!badInnerloop)
                            {
                                IwAssert.Fails();
                            }
                        }
                        
                        newTransformed.Append(novisInnProxes);
                        pointOn.Append(novisInnProxes);
                        foreach (IwClusterProxy tpxy in novisInnProxes)
                        {
                            if (!hashProxy.Contains(tpxy))
                            {
                                hashProxy.Add(tpxy);
                            }
                        }
                        foreach (IwClusterProxy tpxy in novisInnProxes)
                        {
                            tpxy.FindAdjacentProxies(facePxyDic, adjProxies);
                            // hashProxy keeps each neighbour from being queued twice, and
                            // outer-loop neighbours are not pulled in.
                            foreach (IwClusterProxy npxy in adjProxies)
                            {
                                if (!hashProxy.Contains(npxy) && !npxy.isOuterLoop)
                                {
                                    hashProxy.Add(npxy);
                                    newTransformed.Add(npxy);
                                    pointOn.Add(npxy);
                                }
                            }
                        }
                        
                    }
                }
                rInnerProxies.Append(newTransformed);

                bool allInnerProxiesSmall = true;
                foreach (IwClusterProxy tpxy in newTransformed)
                {
                    if (tpxy.facesInProxy.Size > 5)
                    {
                        allInnerProxiesSmall = false;
                        break;
                    }
                }

                // Example: inner proxies of 3, 5 and 2 faces are merged; a single one of 6 faces
                // sends everything to re-clustering.
                if (allInnerProxiesSmall)
                {
                    foreach (IwClusterProxy pxyin in newTransformed)
                    {
                        parent.MergeTwoProxies(this, pxyin, facePxyDic);
                    }
                    rNewProxies.Add(this);
                }
                else
                {
                    IwTArray<IwPolyFace> tmpFs = new IwTArray<IwPolyFace>();
                    tmpFs.Append(facesInProxy);
                    foreach (IwClusterProxy pp in newTransformed)
                    {
                        tmpFs.Append(pp.facesInProxy);
                    }
                    

                    bool mergeInnerPxyIntoSingleProxy;
                    bool doLocalClustering = true;
                    ClusterFacesAndRemoveSingleFaceProxy(tmpFs, angleTolerance, iterationNum, initialSeedNum, skipCreaseVertex, considerSubD, distanceWeighting, doLocalClustering,
                                                        rNewProxies, out mergeInnerPxyIntoSingleProxy);

                    // The new proxies own all faces of this proxy and of the gathered ones, so
                    // their dictionary entries are redirected here.
                    foreach (IwClusterProxy pxyin in rNewProxies)
                    {
                        foreach (IwPolyFace face in pxyin.facesInProxy)
                        {
                            facePxyDic[face] = pxyin;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when at most one proxy has more than one face, with that proxy in the out value or
        /// null when all are single-face. Returns false as soon as a second multi-face proxy is
        /// seen.
        /// </summary>
        bool OnlyOneProxyWithMultipleFaces(IwTArray<IwClusterProxy> proxies, out IwClusterProxy multipleFaceProxy)
        {
            multipleFaceProxy = null;
            int conutnmutiplefacepxynum = 0;
            foreach (IwClusterProxy pxy in proxies)
            {
                if (!pxy.IsSingleFaceProxy())
                {
                    multipleFaceProxy = pxy;
                    conutnmutiplefacepxynum = conutnmutiplefacepxynum + 1;
                }

                if (conutnmutiplefacepxynum >= 2)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When exactly one proxy has several faces, merges every other proxy into it through its
        /// parent and returns it; otherwise returns false and merges nothing.
        /// </summary>
        bool MergeOneMultipleFacesProxyWithConnectSingleFaceProxy(IwTArray<IwClusterProxy> proxies, Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, out IwClusterProxy MergeProxy)
        {
            MergeProxy = null;
            bool mergeSucces = false;
            IwClusterProxy hasMutipleFacePxy;

            if (OnlyOneProxyWithMultipleFaces(proxies, out hasMutipleFacePxy))
            {
                if (hasMutipleFacePxy != null)
                {
                    foreach (IwClusterProxy pxy in proxies)
                    {
                        if (pxy == hasMutipleFacePxy)
                            continue;

                        hasMutipleFacePxy.parent.MergeTwoProxies(hasMutipleFacePxy, pxy, facePxyDic);
                    }
                    mergeSucces = true;
                    MergeProxy = hasMutipleFacePxy;
                }
            }
            return mergeSucces;
        }

        int GetNumberOfFaceInProxies(IwTArray<IwClusterProxy> tmpPxys)
        {
            int tmpNum = 0;
            foreach (IwClusterProxy pxy in tmpPxys)
            {
                int addFNum = pxy.facesInProxy.Size;
                tmpNum = tmpNum + addFNum;
            }
            return tmpNum;
        }

        /// <summary>
        /// Repeats ReClusterProxyWithInnerLoop on a work stack. A call yielding one proxy is
        /// accepted. Several proxies are accepted after merging when only one has more than one
        /// face; otherwise they are re-flagged for loops and stacked again. A batch with the same
        /// proxy and face counts as the last stacked batch and no face outside it counts as no
        /// progress and is merged into its first proxy. Inner proxies are reported from the first
        /// call only.
        /// </summary>
        internal void ReClusterProxyWithInnerLoopIteration(double angleTolerance, int iterationNum, int initialSeedNum, bool considerSubD, double distanceWeighting,
                                                Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, IwTArray<IwClusterProxy> rNewProxies, IwTArray<IwClusterProxy> rInnerProxies)
        {
            rNewProxies.ReSet();
            rInnerProxies.ReSet();


            IwTArray<IwClusterProxy> novisInnProxes = new IwTArray<IwClusterProxy>();
            IwTArray<IwClusterProxy> newTransformed = new IwTArray<IwClusterProxy>();
            IwTArray<IwClusterProxy> pointOn = new IwTArray<IwClusterProxy>();
            // Sentinels for no batch stacked yet; restored after a no-progress merge so the next
            // batch is not compared with the old one.
            int nLastAddedProxyNum = 99999999;
            int nLastAddedFaceNum = 99999999;
            HashSet<IwPolyFace> pFaceHash = new HashSet<IwPolyFace>();

            pointOn.Add(this);

            int testFirstRound = 0;

            bool findOk = false;
            while (!findOk)
            {
                if (pointOn.Size == 0)
                {
                    break;
                }

                IwClusterProxy pxy = pointOn.LastElement;
                pointOn.RemoveLast();

                pxy.ReClusterProxyWithInnerLoop(angleTolerance, iterationNum, initialSeedNum, considerSubD, distanceWeighting, facePxyDic, novisInnProxes, newTransformed);
                if (testFirstRound == 0)
                {
                    rInnerProxies.Append(newTransformed);
                }

                testFirstRound = testFirstRound + 1;

                // A call returning nothing, as for a proxy not marked as an outer loop, adds no
                // result.
                if (novisInnProxes.Size == 1)
                {
                    rNewProxies.Add(novisInnProxes.FirstElement);
                }
                else if (novisInnProxes.Size > 1)
                {
                    bool sameNumberFromLastRotation = false;
                    int dealPxyNum = novisInnProxes.Size;
                    int numberOfFacesInProxies = GetNumberOfFaceInProxies(novisInnProxes);
                    // Example: the last stacked batch had 3 proxies and 40 faces; a new batch of 3
                    // proxies and 40 faces using only those faces is taken as a repeat.
                    if (dealPxyNum == nLastAddedProxyNum && numberOfFacesInProxies == nLastAddedFaceNum)
                    {
                        bool hasNewFaceComparedToLastRotation = false;
                        foreach (IwClusterProxy pxy1 in novisInnProxes)
                        {
                            foreach (IwPolyFace pface in pxy1.facesInProxy)
                            {
                                if (!pFaceHash.Contains(pface))
                                {
                                    hasNewFaceComparedToLastRotation = true;
                                    break;
                                }
                            }
                            if (hasNewFaceComparedToLastRotation)
                            {
                                break;
                            }
                        }
                        if (!hasNewFaceComparedToLastRotation)
                        {
                            sameNumberFromLastRotation = true;
                        }
                    }
                    if (!sameNumberFromLastRotation)
                    {
                        IwClusterProxy singleFaceProxy;
                        if (MergeOneMultipleFacesProxyWithConnectSingleFaceProxy(novisInnProxes, facePxyDic, out singleFaceProxy))
                        {
                            rNewProxies.Add(singleFaceProxy);
                        }
                        else
                        {
                            // Loop flags are reset on the new proxies before stacking, since the
                            // next call reads isOuterLoop and hasInnerLoop.
                            IwPolygonClustering.SetInnerOuterLoopFlagForProxies(novisInnProxes, facePxyDic, false);
                            pointOn.Append(novisInnProxes);
                            nLastAddedProxyNum = dealPxyNum;
                            nLastAddedFaceNum = numberOfFacesInProxies;
                            pFaceHash.Clear();
                            foreach (IwClusterProxy pxy1 in novisInnProxes)
                            {
                                foreach (IwPolyFace pface in pxy1.facesInProxy)
                                {
                                    pFaceHash.Add(pface);
                                }
                            }
                        }
                    }
                    else
                    {
                        IwClusterProxy firstPxy = novisInnProxes.FirstElement;
                        for (int m = 1; m < novisInnProxes.Size; m++)
                        {
                            IwClusterProxy lastPxy = novisInnProxes[m];
                            parent.MergeTwoProxies(firstPxy, lastPxy, facePxyDic);
                        }

                        rNewProxies.Add(firstPxy);

                        nLastAddedFaceNum = 99999999;
                        nLastAddedProxyNum = 99999999;
                    }
                }
            }
        }

        /// <summary>
        /// One composite edge per boundary piece, in proxyBDEdges order.
        /// </summary>
        internal void CreateMTNCompositeEdgesFromBoundaryEdges(IwMeshToNurbs meshToNurbs, IwTArray<IwMTNCompositeEdge> newCompositeEdges)
        {
            newCompositeEdges.ReSet();
            foreach (IwProxyBoundaryEdge bdEdge in proxyBDEdges)
            {
                IwMTNCompositeEdge compositeEdge = bdEdge.CreateSingleMTNCompositeEdge(meshToNurbs);
                newCompositeEdges.Add(compositeEdge);
            }
        }

        /// <summary>
        /// Chains composite edges into loops by matching each end vertex to the first unused edge
        /// starting there, in list order. The loop with the most poly edges is emitted first as the
        /// outer loop; other loops follow in group order, except those with a lamina edge among
        /// their original edges, which are dropped. A single edge is passed through unchanged.
        /// </summary>
        private void OrderCompositeEdgesByOrientationAndCleanLaminaInnerLoop(IwTArray<IwMTNCompositeEdge> CEs, IwTArray<IwMTNCompositeEdge> orderCEs)
        {
            orderCEs.ReSet();
            if (CEs.Size == 1)
            {
                orderCEs.Append(CEs);
                return;
            }

            IwTGroups<IwMTNCompositeEdge> CEGroups = new IwTGroups<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeEdge> usedCEs = new IwTArray<IwMTNCompositeEdge>();

            for (int i = 0; i < CEs.Size; i++)
            {
                IwMTNCompositeEdge startCE = CEs[i];
                // Enumerable.Contains scans usedCEs linearly, so chaining cost grows with the
                // square of the edge count.
                if (Enumerable.Contains(usedCEs, startCE))
                    continue;

                CEGroups.NewGroup();
                // Holds at most one edge, so the walk is a simple chain that stops when no unused
                // edge continues it.
                IwTArray<IwMTNCompositeEdge> stack = new IwTArray<IwMTNCompositeEdge>();
                stack.Add(startCE);
                usedCEs.Add(startCE);
                CEGroups.AddObjectToCurrentGroup(startCE);

                bool done = false;
                while (!done)
                {
                    if (stack.Size == 0)
                    {
                        break;
                    }

                    IwMTNCompositeEdge currentCE = stack.LastElement;
                    stack.RemoveLast();
                    IwPolyVertex endV = currentCE.GetLastPolyEdge().EndVertex;

                    IwMTNCompositeEdge nextCE = null;
                    foreach (IwMTNCompositeEdge testCE in CEs)
                    {
                        if (Enumerable.Contains(usedCEs, testCE))
                            continue;

                        IwPolyVertex startV = testCE.GetFirstPolyEdge().StartVertex;
                        if (endV == startV)
                        {
                            nextCE = testCE;
                            break;
                        }
                    }

                    if (nextCE == null)
                    {
                        break;
                    }

                    stack.Add(nextCE);
                    usedCEs.Add(nextCE);
                    CEGroups.AddObjectToCurrentGroup(nextCE);
                }
            }

            // Example: loops of 12, 12 and 5 poly edges pick index 0 as outer, since only a
            // strictly larger count replaces it.
            int outerLoopIndex = 0;
            int maxEdgeCount = 0;
            IwTArray<IwMTNCompositeEdge> loopCEs = new IwTArray<IwMTNCompositeEdge>();
            for (int i = 0; i < CEGroups.Size; i++)
            {
                CEGroups.GetObjectsInGroup(i, loopCEs);
                int edgeCount = 0;
                for (int j = 0; j < loopCEs.Size; j++)
                {
                    edgeCount += loopCEs[j].GetMyPolyEdgeCount();
                }
                if (edgeCount > maxEdgeCount)
                {
                    maxEdgeCount = edgeCount;
                    outerLoopIndex = i;
                }
            }

            CEGroups.GetObjectsInGroup(outerLoopIndex, loopCEs);
            orderCEs.Append(loopCEs);

            for (int i = 0; i < CEGroups.Size; i++)
            {
                if (i == outerLoopIndex)
                    continue;

                bool hasLaminaEdge = false;
                CEGroups.GetObjectsInGroup(i, loopCEs);
                for (int j = 0; j < loopCEs.Size; j++)
                {
                    if (loopCEs[j].HasLaminaEdgeInOrigEdges())
                    {
                        hasLaminaEdge = true;
                        break;
                    }
                }
                if (!hasLaminaEdge)
                {
                    orderCEs.Append(loopCEs);
                }
            }
        }

        /// <summary>
        /// Builds the composite face from the composite edges of the pieces, outer loop first, and
        /// attaches it as an attribute to every face of the proxy.
        /// </summary>
        internal IwMTNCompositeFace CreateMTNCompositeFaceWithCompositeEdges(IwMeshToNurbs meshToNurbs)
        {
            IwTArray<IwMTNCompositeEdge> compositeEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeEdge> orderedCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
            CreateMTNCompositeEdgesFromBoundaryEdges(meshToNurbs, compositeEdges);
            OrderCompositeEdgesByOrientationAndCleanLaminaInnerLoop(compositeEdges, orderedCompositeEdges);

            IwMTNCompositeFace compositeFace = new IwMTNCompositeFace(meshToNurbs);
            foreach (IwMTNCompositeEdge compositeEdge in orderedCompositeEdges)
            {
                compositeFace.AddCompositeEdge(compositeEdge);
            }

            foreach (IwPolyFace face in facesInProxy)
            {
                face.AddAttribute(compositeFace);
            }
            return compositeFace;
        }

        /// <summary>
        /// Clears the list and records only the index of the first piece with a lamina edge, since
        /// the scan stops there; returns whether one was found.
        /// </summary>
        internal bool HasLaminaEdgeInBoundaryEdge(IwTArray<int> laminaBDEIndices)
        {
            laminaBDEIndices.ReSet();
            bool hasLamina = false;
            for (int i = 0; i < proxyBDEdges.Size; i++)
            {
                if (proxyBDEdges[i].HasLaminaEdge())
                {
                    hasLamina = true;
                    laminaBDEIndices.Add(i);
                    break;
                }
            }
            return hasLamina;
        }

        /// <summary>
        /// Builds a box around baryCenter in an orthonormal basis made from the normal:
        /// ±boxThickness on the first axis and a fixed ±100 on the other two. Example: thickness
        /// 0.5 gives the interval -0.5 to 0.5.
        /// </summary>
        internal void CreatePointFilterPseudoBox(double boxThickness, ref IwPseudoBox pseudoBox)
        {
            IwVector3d center = baryCenter;
            IwVector3d proxyNormal = normal;
            IwVector3d xAxis, yAxis, zAxis;
            proxyNormal.MakeUnitOrthoVectors(null, out xAxis, out yAxis, out zAxis);
            pseudoBox.SetBasis(xAxis, yAxis, zAxis);

            IwExtent1d xInterval = new IwExtent1d(-1 * boxThickness, 1 * boxThickness);
            IwExtent1d yInterval = new IwExtent1d(-100, 100);
            IwExtent1d zInterval = new IwExtent1d(-100, 100);
            pseudoBox.SetIntervals(xInterval, yInterval, zInterval);
            pseudoBox.Translate(center);
        }

        /// <summary>
        /// A face counts as outside if any edge start point lies outside the box, tolerance 1e-8.
        /// The proxy is not covered once the outside fraction reaches coverPercentageTol, which
        /// must lie in 0 to 1. Example: 3 of 20 faces outside is 0.15, so a tolerance of 0.1 fails.
        /// A tolerance of 0 fails for any proxy with faces; with no faces 0/0 is NaN, the test is
        /// false and it reports covered.
        /// </summary>
        internal bool AreFacesCoverdByPseudoBox(IwPseudoBox pseudoBox, double coverPercentageTol)
        {
            if (coverPercentageTol < 0 || coverPercentageTol > 1)
            {
                IwAssert.Fails();
            }

            bool covered = true;
            int outsideFaceNum = 0;
            int faceNum = facesInProxy.Size;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in facesInProxy)
            {
                face.GetPolyEdges(edges);
                bool faceInside = true;
                foreach (IwPolyEdge edge in edges)
                {
                    IwVector3d startPnt = edge.StartPoint;
                    if (!pseudoBox.ContainsPoint3d(startPnt, 1e-8))
                    {
                        faceInside = false;
                        break;
                    }
                }
                if (!faceInside)
                {
                    outsideFaceNum++;
                }
            }

            if ((double)outsideFaceNum / faceNum >= coverPercentageTol)
            {
                covered = false;
            }
            return covered;
        }

        /// <summary>
        /// True when enough of the proxy's faces fit in a slab of the given thickness around its
        /// center, as judged by AreFacesCoverdByPseudoBox.
        /// </summary>
        internal bool CheckFlatnessByPointFilterPseudoBox(double pseudoBoxThickness, double coverPercentageTol)
        {
            IwPseudoBox pseudoBox = default(IwPseudoBox);
            CreatePointFilterPseudoBox(pseudoBoxThickness, ref pseudoBox);
            return AreFacesCoverdByPseudoBox(pseudoBox, coverPercentageTol);
        }

        /// <summary>
        /// Keeps the proxy when it passes the flatness check; otherwise re-clusters its faces
        /// locally with 4 iterations and 2 seeds, no crease skipping and no SubD handling, and
        /// asserts that the new proxies hold as many faces as the old one.
        /// </summary>
        internal void ReClusterProxyByPointBoxFilter(double pseudoBoxThickness, double coverPercentageTol, double angleTol, double distanceWeighting, IwTArray<IwClusterProxy> newPxys)
        {
            newPxys.ReSet();
            if (CheckFlatnessByPointFilterPseudoBox(pseudoBoxThickness, coverPercentageTol))
            {
                newPxys.Add(this);
                return;
            }

            int orgFaceNum = facesInProxy.Size;
            bool mergeIntoOneProxy;
            IwTArray<IwClusterProxy> clusteredPxys = new IwTArray<IwClusterProxy>();
            ClusterFacesAndRemoveSingleFaceProxy(facesInProxy, angleTol, 4, 2, false, false, distanceWeighting, true, clusteredPxys, out mergeIntoOneProxy);
            newPxys.Append(clusteredPxys);

            int newFaceNum = 0;
            foreach (IwClusterProxy pxy in newPxys)
            {
                int addFNum = pxy.facesInProxy.Size;
                newFaceNum += addFNum;
            }

            if (orgFaceNum != newFaceNum)
            {
                IwAssert.Fails();
            }
        }
    }
}
