/*
 * Builds and queries a per-surface spatial cache for tessellation and trimming. The cache is a
 * binary tree of UV sub-domains. Each tree node points by index into a parallel array of aux
 * records (m_auxMgr), and each aux record points into patch records (m_patchMgr) that carry
 * boundary continuity and boxes. The Tree property builds the tree lazily: analytic surfaces get a
 * uniform UV grid of leaves that BuildTreeTop pairs upward into head nodes, while B-spline and
 * offset surfaces start from one root that is split in half until chord height, angle and size
 * tolerances hold. Split children are appended as a consecutive pair at the end of the node array,
 * so existing indices stay valid as the tree grows. Queries walk the tree with explicit stacks,
 * pruning on UV overlap or marks, and the class also keeps small caches of boundary iso curves and
 * of alternative curve sets.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Faces;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BRep;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// The cache is basically the uv grid and auxiliary data
    /// </summary>
    public class IwSurfaceCacheRef : IwCacheObj
    {
        /// <summary>
        /// Capacity of the alternative curve cache; once this many entries are held,
        /// AddCurvesToCache overwrites the oldest one.
        /// </summary>
        private static int IW_MAX_ALT_CACHES = 5;
        /// <summary>
        /// Alternative curve caches ordered newest first: slot 0 holds the latest AddCurvesToCache
        /// entry, and only the first m_numAltCaches slots are in use.
        /// </summary>
        private IwAltSrfCache[] m_apAltSrfCaches = new IwAltSrfCache[IW_MAX_ALT_CACHES];
        private int m_numAltCaches;
        private IwTessPerformanceType m_tessellationPerformance = IwTessPerformanceType.FasterTessellation;

        /// <summary>
        /// Tolerance set fixed at construction. TestAgainstTolerances reads chord height, angle,
        /// side lengths, aspect ratio and the minimum UV side ratio from it.
        /// </summary>
        internal IwCacheTolerances Tolerances { get; private set; }

        /// <summary>
        /// Binary tree over UV sub-domains; each node's m_data is an index into m_auxMgr. It is
        /// null until the Tree property builds it, and it is set back to null if that build throws.
        /// </summary>
        protected IwTreeRef<int> m_tree;
        /// <summary>
        /// Surface the cache describes; for an offset surface whose distance is zero, this holds
        /// the base surface instead (see the constructor).
        /// </summary>
        protected IwSurface m_surface;
        /// <summary>
        /// Full UV domain of the cache. The analytic grid spans it, GetIsoBoundaryCurves compares
        /// requests against it, and TestAgainstTolerances measures the smallest allowed node size
        /// relative to it.
        /// </summary>
        protected IwExtent2d m_UVDomain;
        /// <summary>
        /// Smallest width and height seen among the aux domains added through AddAux, per UV
        /// direction; it starts at a huge value so the first aux record always replaces it.
        /// </summary>
        public IwVector2d m_minDomainSize = new IwVector2d(1.7976931348623158e+307, 1.7976931348623158e+307);

        // Continuity Classification
        protected IwTArray<IwContinuityType> m_UContinuities;
        /// <summary>
        /// Together with m_UContinuities, holds per-knot continuity classes for each direction,
        /// filled by BuildTreeBaseAnalytic. GetSurfaceContinuity pairs entry i with knot i of the
        /// surface in that direction.
        /// </summary>
        protected IwTArray<IwContinuityType> m_VContinuities;

        // Edit management
        protected IwTArray<IwPatchRef> m_patchMgr;
        /// <summary>
        /// One record per tree node, indexed by the node's m_data. It holds the node's UV domain,
        /// split direction, class, mark, optional surface piece, patch index and the heads of its
        /// vertex and curve lists.
        /// </summary>
        public IwTArray<IwAuxDataRef> m_auxMgr;

        public int m_numSurfaces;
        public int m_numNodes;

        /// <summary>
        /// Storage for per-node vertex lists. Each node's list is a singly linked chain through
        /// m_next, with the head index kept in the node's aux record; the array is created on the
        /// first AddVertexListToNode.
        /// </summary>
        public IwTArray<IwVertexListRef> m_vertexLists;
        /// <summary>
        /// Storage for per-node curve lists, chained the same way as m_vertexLists and created on
        /// the first AddCurveListToNode.
        /// </summary>
        public IwTArray<IwCurveListRef> m_curveLists;

        protected IwTArray<IwVector4d> m_controlPoints;
        protected IwTArray<double> m_knots;
        protected int m_bezierSize;
        protected int m_totalBezSize;
        /// <summary>
        /// Grid size of the analytic base level, set by ComputeNumSpans in BuildTreeBaseAnalytic
        /// and used by BuildTreeTop and the u-major patch index in GetPatchAt.
        /// </summary>
        protected int m_numUSpans;
        protected int m_numVSpans;
        /// <summary>
        /// Tolerance the cached iso boundary curves were made with; a request with a smaller
        /// tolerance rebuilds them. It starts at zero.
        /// </summary>
        protected double m_isoCurveTolerance;
        /// <summary>
        /// Cached boundary iso curves of the full domain, in the order U iso at min u, V iso at min
        /// v, U iso at max u, V iso at max v; curves the surface did not create are skipped, and
        /// the later ones move down to close the gap.
        /// </summary>
        private IwCurve[] m_apIsoBoundaryCurves = new IwCurve[4];
        /// <summary>
        /// Angle threshold against which TestAgainstTolerances may set m_switchToFastSubdivision.
        /// It is 30 by default and is replaced by ComputeNetConstants when the control net has
        /// zero-length edges.
        /// </summary>
        public double m_startFastSubdivisionAngleDeg;

        /// <summary>
        /// SubdivideToTolerances clears this flag before each recursive call, so a value set while
        /// testing one subtree does not carry into its siblings.
        /// </summary>
        public bool m_switchToFastSubdivision;
        /// <summary>
        /// Kept within [10, 100] by SetTrimSubdivisionFactor; the constructor sets it to 20.
        /// </summary>
        protected double m_trimSubdivisionFactor;

        // Owned surfaces for caching - for Off Surfaces, this is done during subdivision
        protected HashSet<IwSurface> m_subdivisionSurfaces;
        /// <summary>
        /// Bounding planes of the patch boundaries, built from the surface passed to the
        /// constructor and returned by GetPatchBoundaryBoundingPlanes.
        /// </summary>
        private IwPatchBoundaryBoundingPlanes m_boundingPlanes;

        public bool m_haveTrimmedSurfaceCache;
        public bool m_faceWasModified;
        public bool m_processBoundaryCurves;

        public bool m_pointTestEnabled;
        public bool m_faceContainmentDone;

        /// <summary>
        /// Reusable traversal stack for FindUVNodes and FindUVNodesMinSize. ThreadStatic gives each
        /// thread its own instance, and because a field initializer would run on one thread only,
        /// each traversal creates the stack on its first use on a thread. Both traversals pop the
        /// stack back to empty before returning.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<int> sStack_FindUVNodes;

        public IwSurface Surface
        {
            get { return m_surface; }
        }

        public bool PointTestEnabled
        {
            get { return m_pointTestEnabled; }
            set { m_pointTestEnabled = value; }
        }

        public bool FaceWasModified
        {
            get { return m_faceWasModified; }
            set { m_faceWasModified = value; }
        }

        public bool HaveTrimmedSurfaceCache
        {
            get { return m_haveTrimmedSurfaceCache; }
            set { m_haveTrimmedSurfaceCache = value; }
        }

        public IwTessPerformanceType TessellationPerformance
        {
            get { return m_tessellationPerformance; }
            set { m_tessellationPerformance = value; }
        }

        /// <summary>
        /// Only stores the surface, tolerances and domain and allocates empty containers; no tree
        /// is built here, because the first read of Tree does that. m_subdivisionSurfaces stays
        /// null, so IsUsingSubdivisionTree reports false until a B-spline or offset tree is built.
        /// </summary>
        public IwSurfaceCacheRef(
            IwSurface surface,
            IwExtent2d uvDomain,
            double chordHeightTolerance,
            double angleToleranceDeg,
            double aspectRatio3D,
            double maxSideLength3D,
            double minSideLength3D,
            double minSideLengthRatioUV)
        {
            m_tree = null;

            m_tessellationPerformance = IwTessPerformanceType.FasterTessellation;
            // check if this is an offset surface with zero offset
            IwOffsetSurface offsetSurface = surface as IwOffsetSurface;
            // An offset surface whose distance is below 1e-12 in magnitude is treated as its base
            // surface. The cache then evaluates the base directly, and BuildTree takes the
            // B-spline or analytic path instead of the offset one. The extended base surface is
            // used when it exists, and the plain base otherwise.
            if (offsetSurface != null && Math.Abs(offsetSurface.OffsetDistance) < 1e-12)
            {
                m_surface = offsetSurface.GetExtendedBaseSurface();
                if (m_surface == null)
                    m_surface = offsetSurface.BaseSurface;

                // An offset of an offset only raises a message; the inner offset surface is still
                // kept as m_surface.
                if (m_surface is IwOffsetSurface)
                {
                    IwAssert.Message("Offset Of Offset - maybe we need to handle this here");
                }
            }
            else
            {
                m_surface = surface;
            }

            // The argument order here differs from the constructor's own parameter order: chord
            // height, angle, max side, min side, UV side ratio, aspect ratio.
            Tolerances = new IwCacheTolerances(chordHeightTolerance, angleToleranceDeg, maxSideLength3D, minSideLength3D, minSideLengthRatioUV, aspectRatio3D);

            m_UVDomain = uvDomain;

            FaceWasModified = false;

            ProcessBoundaryCurvesFlag = true;

            PointTestEnabled = false;

            HaveTrimmedSurfaceCache = false;

            m_faceContainmentDone = false;

            m_trimSubdivisionFactor = 20.0;

            m_numAltCaches = 0;
            m_startFastSubdivisionAngleDeg = 30.0;
            m_switchToFastSubdivision = false;

            // Built from the surface argument as given, so for a zero-distance offset it sees the
            // offset surface rather than m_surface.
            m_boundingPlanes = new IwPatchBoundaryBoundingPlanes(surface, uvDomain);
            m_UContinuities = new IwTArray<IwContinuityType>();
            m_VContinuities = new IwTArray<IwContinuityType>();

            m_apIsoBoundaryCurves[0] = null;
            m_apIsoBoundaryCurves[1] = null;
            m_apIsoBoundaryCurves[2] = null;
            m_apIsoBoundaryCurves[3] = null;

            for (int i = 0; i < IW_MAX_ALT_CACHES; i++)
                m_apAltSrfCaches[i] = null;


            // Edit management
            m_auxMgr = new IwTArray<IwAuxDataRef>();
            // These start empty. BuildTree resets them, and the analytic build replaces m_auxMgr
            // and m_patchMgr with presized arrays.
            m_patchMgr = new IwTArray<IwPatchRef>();
            m_controlPoints = new IwTArray<IwVector4d>();
            m_knots = new IwTArray<double>();
        }

        /// <summary>
        /// Releases the owned containers, the cached iso curves, the bounding planes, the tree and
        /// every surface in m_subdivisionSurfaces. The IsDisposed guard makes a second call do
        /// nothing. Managed members are touched only when disposing is true, but the base class is
        /// disposed in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_apAltSrfCaches = null;
                    m_surface = null;

                    for (int i = 0; i < m_apIsoBoundaryCurves.Length; i++)
                    {
                        if (m_apIsoBoundaryCurves[i] != null)
                        {
                            m_apIsoBoundaryCurves[i].Dispose();
                            m_apIsoBoundaryCurves[i] = null;
                        }
                    }
                    m_apIsoBoundaryCurves = null;

                    if (m_boundingPlanes != null)
                    {
                        m_boundingPlanes.Dispose();
                        m_boundingPlanes = null;
                    }

                    if (m_UContinuities != null)
                    {
                        m_UContinuities.Dispose();
                        m_UContinuities = null;
                    }

                    if (m_VContinuities != null)
                    {
                        m_VContinuities.Dispose();
                        m_VContinuities = null;
                    }

                    if (m_patchMgr != null)
                    {
                        m_patchMgr.Dispose();
                        m_patchMgr = null;
                    }

                    if (m_auxMgr != null)
                    {
                        m_auxMgr.Dispose();
                        m_auxMgr = null;
                    }

                    if (m_tree != null)
                    {
                        m_tree.Dispose();
                        m_tree = null;
                    }

                    if (m_vertexLists != null)
                    {
                        m_vertexLists.Dispose();
                        m_vertexLists = null;
                    }

                    if (m_curveLists != null)
                    {
                        m_curveLists.Dispose();
                        m_curveLists = null;
                    }

                    if (m_controlPoints != null)
                    {
                        m_controlPoints.Dispose();
                        m_controlPoints = null;
                    }

                    if (m_knots != null)
                    {
                        m_knots.Dispose();
                        m_knots = null;
                    }

                    // this will all be cached items, so we just need to destroy them
                    if (m_subdivisionSurfaces != null)
                    {
                        // Surfaces in this set are owned by the cache: the split pieces made by
                        // SubdivideNode and the copy made in BuildTreeWithSubdivision.
                        foreach (var surface in m_subdivisionSurfaces)
                        {
                            surface.Dispose();
                        }

                        m_subdivisionSurfaces.Clear();
                        m_subdivisionSurfaces = null;
                    }
                }

                base.Dispose(disposing);
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Returns true when the cache surface is an offset surface, which BuildTreeBase refines
        /// with Bezier approximations of the leaves rather than with exact split pieces. A
        /// zero-distance offset was already replaced by its base in the constructor, so for it this
        /// returns false.
        /// </summary>
        public bool UsingApproximatedSubdivision()
        {
            if (Surface is IwOffsetSurface)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The aux accessors that follow take an index into m_auxMgr (a node's m_data), not a node
        /// index. They read and write straight through DataArray, so changes land in the stored
        /// record.
        /// </summary>
        public IwExtent2d GetAuxUVDomain(int auxIndex)
        {
            return m_auxMgr.DataArray[auxIndex].m_UVDomain;
        }

        public bool GetAuxIsMarked(int auxIndex)
        {
            return m_auxMgr.DataArray[auxIndex].m_isMarked;
        }

        public void SetAuxIsMarked(int auxIndex, bool marked)
        {
            m_auxMgr.DataArray[auxIndex].m_isMarked = marked;
        }

        /// <summary>
        /// Prepends curveList to the node's chain: the new entry's m_next takes the old head, and
        /// the aux head becomes the new entry's index. Example: adding A and then B to a fresh node
        /// leaves head = index of B, B.m_next = index of A and A.m_next = NullIndex, so
        /// GetCurveListOfNode returns the entries newest first.
        /// </summary>
        public void AddCurveListToNode(int nodeIndex, IwCurveListRef/*pointer*/ curveList)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;

            if (m_curveLists == null)
                m_curveLists = new IwTArray<IwCurveListRef>();

            // Setup link lists
            curveList.m_next = m_auxMgr.DataArray[auxIndex].m_curveList;
            // The array size before Add is the index the new entry will get.
            m_auxMgr.DataArray[auxIndex].m_curveList = m_curveLists.Size;
            m_curveLists.Add(curveList);
        }

        /// <summary>
        /// Uses the same prepend scheme as AddCurveListToNode, over m_vertexLists and the aux
        /// vertex-list head.
        /// </summary>
        public void AddVertexListToNode(int nodeIndex, IwVertexListRef/*pointer*/ vertexList)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;

            if (m_vertexLists == null)
                m_vertexLists = new IwTArray<IwVertexListRef>();

            // Setup link lists
            vertexList.m_next = m_auxMgr.DataArray[auxIndex].m_vertexList;
            m_auxMgr.DataArray[auxIndex].m_vertexList = m_vertexLists.Size;
            m_vertexLists.Add(vertexList);
        }

        /// <summary>
        /// Clears sCurveListIndices and fills it with the indices of the node's curve-list entries.
        /// It follows m_next from the head until NullIndex, so the entries come out newest first.
        /// </summary>
        public void GetCurveListOfNode(int nodeIndex, IwTArray<int>/*reference*/ sCurveListIndices)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;

            int listIndex = m_auxMgr.DataArray[auxIndex].m_curveList;

            sCurveListIndices.ReSet();
            while (listIndex != IwMath.NullIndex)
            {
                sCurveListIndices.Add(listIndex);
                listIndex = m_curveLists.DataArray[listIndex].m_next;
            }
        }

        /// <summary>
        /// Clears sVertexListIndices and fills it by walking the node's vertex chain from the head
        /// to NullIndex, newest entry first.
        /// </summary>
        public void GetVertexListOfNode(int nodeIndex, IwTArray<int>/*reference*/ sVertexListIndices)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;

            int listIndex = m_auxMgr.DataArray[auxIndex].m_vertexList;

            sVertexListIndices.ReSet();
            while (listIndex != IwMath.NullIndex)
            {
                sVertexListIndices.Add(listIndex);
                listIndex = m_vertexLists.DataArray[listIndex].m_next;
            }
        }

        public IwSurface GetAuxSurface(int auxIndex)
        {
            return m_auxMgr.DataArray[auxIndex].m_surface;
        }

        private void SetAuxSurface(int auxIndex, IwSurface surface)
        {
            m_auxMgr.DataArray[auxIndex].m_surface = surface;
        }

        private void SetAuxSplitDir(int auxIndex, IwSrfParamType splitDir)
        {
            m_auxMgr.DataArray[auxIndex].m_eSplitDir = splitDir;
        }

        public void SetAuxNodeClass(int auxIndex, IwNodeClassType nodeClassification)
        {
            m_auxMgr.DataArray[auxIndex].m_eNodeClass = nodeClassification;
        }

        public int GetAuxPatchIndex(int auxIndex)
        {
            return m_auxMgr.DataArray[auxIndex].m_patchIndex;
        }

        public IwNodeClassType GetAuxNodeClass(int auxIndex)
        {
            return m_auxMgr.DataArray[auxIndex].m_eNodeClass;
        }

        public IwAObject GetAuxFace(int auxIndex)
        {
            return m_auxMgr.DataArray[auxIndex].m_face;
        }

        public void SetAuxFace(int auxIndex, IwAObject face)
        {
            m_auxMgr.DataArray[auxIndex].m_face = face;
        }

        /// <summary>
        /// The patch array can hold different kinds of patches. This cast succeeds only for
        /// analytic patches; otherwise the method asserts and returns null, so a caller on a
        /// subdivided tree gets null back.
        /// </summary>
        public IwAnalyticPatchRef GetAnalyticPatch(int anIndex)
        {
            IwAnalyticPatchRef pAP = m_patchMgr.DataArray[anIndex] as IwAnalyticPatchRef;
            if (pAP == null)
            {
                IwAssert.Message("GetAnalyticPatch used inappropriately: this is not an analytic patch");
                IwAssert.Fails();
                return null;
            }

            return pAP;
        }

        /// <summary>
        /// Resolves the node to its aux record and then to its patch index, and lets that patch
        /// produce the box, passing the node index and this cache.
        /// </summary>
        public IwPseudoBox GetNodePseudoBox(int nodeIndex)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;
            IwAssert.IsTrue(m_tree.m_nodes[nodeIndex].HasPatchRef());
            int patchIndex = GetAuxPatchIndex(auxIndex);
            return m_patchMgr.DataArray[patchIndex].GetPseudoBox(nodeIndex, this);
        }

        /// <summary>
        /// Accepts the same four node kinds that the tree traversals allow, and reaches the patch
        /// through the node's aux record.
        /// </summary>
        public IwPolarBox GetNodePolarBox(int nodeIndex)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;
            IwAuxDataType eADT = m_tree.m_nodes[nodeIndex].m_eAuxDataType;
            IwAssert.IsTrue((eADT == IwAuxDataType.AnalyticSurface ||
                         eADT == IwAuxDataType.BezierSurface ||
                         eADT == IwAuxDataType.BezierSurfaceHead ||
                         eADT == IwAuxDataType.AuxData));

            int patchIndex = GetAuxPatchIndex(auxIndex);
            return m_patchMgr[patchIndex].GetPolarBox(nodeIndex, this);
        }

        /// <summary>
        /// Asserts inside GetAnalyticPatch when the node's patch is not an analytic patch.
        /// </summary>
        public IwAnalyticPatchRef GetNodeAnalyticPatch(int nodeIndex)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;
            int patchIndex = GetAuxPatchIndex(auxIndex);
            return GetAnalyticPatch(patchIndex);
        }

        public IwPatchRef GetNodePatch(int nodeIndex)
        {
            int auxIndex = m_tree.m_nodes[nodeIndex].m_data;
            int patchIndex = GetAuxPatchIndex(auxIndex);
            return m_patchMgr.DataArray[patchIndex];
        }

        /// <summary>
        /// Stores the box on the patch record reached through the node's aux record, not on the
        /// node itself.
        /// </summary>
        public void SetNodePolarBox(int nodeIndex, IwPolarBox polarBox)
        {
            IwPatchRef pPatch = GetNodePatch(nodeIndex);
            pPatch.SetPolarBox(polarBox);
        }

        public void SetNodePseudoBox(int nodeIndex, IwPseudoBox pseudoBox)
        {
            IwPatchRef pPatch = GetNodePatch(nodeIndex);
            pPatch.SetPseudoBox(pseudoBox);
        }

        /// <summary>
        /// Clamps the factor to [10, 100]: 150 becomes 100, 5 becomes 10, and 42 is kept.
        /// </summary>
        public void SetTrimSubdivisionFactor(double subdivisionFactor)
        {
            if (subdivisionFactor > 100.0)
            {
                m_trimSubdivisionFactor = 100.0;
            }
            else if (subdivisionFactor < 10.0)
            {
                m_trimSubdivisionFactor = 10.0;
            }
            else
            {
                m_trimSubdivisionFactor = subdivisionFactor;
            }
        }

        /// <summary>
        /// Forwards to compute_net_constants for the given surface, domain and control net, and
        /// returns its U and V chord heights and angles. When that call reports zero-length net
        /// edges, the fast-subdivision start angle is replaced by the value of
        /// Tolerances.AngleInRadians.
        /// </summary>
        public void ComputeNetConstants(
            IwSurface surface, IwExtent2d pUVDomain, IwNurbsSurface cpSur,
            bool doChordHeight, bool doAngle, out double pdUChordHeight,
            out double pdVChordHeight, out double pdUAngleDeg, out double pdVAngleDeg)
        {
            bool hasZeroLengthEdges = false;
            IwNURBSRef.compute_net_constants(surface, pUVDomain, cpSur, doChordHeight, doAngle, out pdUChordHeight,
                                    out pdVChordHeight, out pdUAngleDeg, out pdVAngleDeg, out hasZeroLengthEdges);
            if (hasZeroLengthEdges)
            {
                m_startFastSubdivisionAngleDeg = Tolerances.AngleInRadians;
            }
        }

        /// <summary>
        /// Walks depth first from the top node, skipping every subtree whose UV domain is disjoint
        /// from uvDomain, and takes the per-component minimum width and height of the overlapping
        /// leaves. If no leaf overlaps, both components keep the huge start value. Reading Tree
        /// here builds the tree if it has not been built yet.
        /// </summary>
        public virtual void FindUVNodesMinSize(IwExtent2d uvDomain, out IwVector2d minSize)
        {
            IwSurfaceCacheRef pSurfaceCache = this;
            minSize.x = 1.7976931348623158e+307;
            minSize.y = 1.7976931348623158e+307;

            if (sStack_FindUVNodes == null)
                sStack_FindUVNodes = new IwTArray<int>(20);

            IwTreeRef<int> pTree = pSurfaceCache.Tree;
            int topNode = pTree.TopNode;
            IwTArray<int>/*reference*/ sStack = sStack_FindUVNodes;
            // The shared per-thread stack is empty on entry because every traversal pops it to
            // empty; the top node seeds it.
            sStack.Add(topNode);

            while (sStack.Size > 0)
            {
                int currentNodeIndex = sStack.LastElement;
                sStack.RemoveLast();
                IwAuxDataType eADT = pTree.GetNodeAuxDataType(currentNodeIndex);
                IwAssert.IsTrue(eADT == IwAuxDataType.AuxData ||
                            eADT == IwAuxDataType.BezierSurface ||
                            eADT == IwAuxDataType.BezierSurfaceHead ||
                            eADT == IwAuxDataType.AnalyticSurface);

                int nodeData = pTree.GetNodeData(currentNodeIndex);
                IwExtent2d nodeUVDomain = GetAuxUVDomain(nodeData);

                // A node's children lie inside its domain, so a disjoint node prunes its whole
                // subtree.
                if (nodeUVDomain.AreDisjoint(uvDomain))
                {
                    continue;
                }

                // Interior nodes have both children. child2 is pushed last and is therefore
                // visited first.
                int child1 = pTree.GetChild1OfNode(currentNodeIndex);
                if (child1 != IwMath.NullIndex)
                {
                    int child2 = pTree.GetChild2OfNode(currentNodeIndex);
                    sStack.Add(child1);
                    IwAssert.IsTrue(child2 != IwMath.NullIndex);
                    sStack.Add(child2);
                }
                else
                {
                    // Only leaves count, since an interior domain covers its children and can't be
                    // smaller than them.
                    IwVector2d diag = nodeUVDomain.DiagonalVector;
                    if (diag.x < minSize.x)
                        minSize.x = diag.x;
                    if (diag.y < minSize.y)
                        minSize.y = diag.y;
                }
            }
        }

        /// <summary>
        /// Uses the same pruned depth-first walk as FindUVNodesMinSize, but collects every
        /// overlapping node, interior ones included, into rNodes, which is cleared first. A parent
        /// is added before its children, and the second child's subtree is explored before the
        /// first child's.
        /// </summary>
        public virtual void FindUVNodes(IwExtent2d uvDomain, IwTArray<int>/*reference*/ rNodes)
        {
            IwSurfaceCacheRef pSurfaceCache = this;
            rNodes.ReSet();
            if (sStack_FindUVNodes == null)
                sStack_FindUVNodes = new IwTArray<int>(20);

            IwTreeRef<int> pTree = pSurfaceCache.Tree;
            int topNode = pTree.TopNode;
            IwTArray<int>/*reference*/ sStack = sStack_FindUVNodes;
            sStack.Add(topNode);

            while (sStack.Size > 0)
            {
                int currentNodeIndex = sStack.LastElement;
                sStack.RemoveLast();
                IwAuxDataType eADT = pTree.GetNodeAuxDataType(currentNodeIndex);
                IwAssert.IsTrue(eADT == IwAuxDataType.AuxData ||
                            eADT == IwAuxDataType.BezierSurface ||
                            eADT == IwAuxDataType.BezierSurfaceHead ||
                            eADT == IwAuxDataType.AnalyticSurface);

                int nodeData = pTree.GetNodeData(currentNodeIndex);
                IwExtent2d nodeUVDomain = GetAuxUVDomain(nodeData);

                int child1;
                if (nodeUVDomain.AreDisjoint(uvDomain))
                {
                    continue;
                }

                rNodes.Add(currentNodeIndex);
                child1 = pTree.GetChild1OfNode(currentNodeIndex);
                if (child1 != IwMath.NullIndex)
                {
                    int child2 = pTree.GetChild2OfNode(currentNodeIndex);
                    sStack.Add(child1);
                    IwAssert.IsTrue(child2 != IwMath.NullIndex);
                    sStack.Add(child2);
                }
            }
        }

        /// <summary>
        /// Resumable search. The caller seeds rStack, and each call pops nodes until it finds an
        /// unmarked leaf whose class equals eNodeClassToFind. It returns that leaf while the stack
        /// still holds the unvisited rest, so calling again continues the walk. A marked node
        /// prunes its subtree, and NullIndex is returned once the stack is empty.
        /// </summary>
        public int FindUnmarkedLeafNode(IwNodeClassType eNodeClassToFind, IwTArray<int>/*reference*/ rStack)
        {
            IwTreeRef<int> pTree = Tree;

            while (rStack.Size > 0)
            {
                int currentNodeIndex = rStack.LastElement;
                rStack.RemoveLast();
                IwAuxDataType eADT = pTree.GetNodeAuxDataType(currentNodeIndex);
                IwAssert.IsTrue(eADT == IwAuxDataType.AuxData ||
                            eADT == IwAuxDataType.BezierSurface ||
                            eADT == IwAuxDataType.BezierSurfaceHead ||
                            eADT == IwAuxDataType.AnalyticSurface);

                int nodeData = pTree.GetNodeData(currentNodeIndex);

                if (GetAuxIsMarked(nodeData))
                    continue;

                int child1 = pTree.GetChild1OfNode(currentNodeIndex);
                if (child1 != IwMath.NullIndex)
                {
                    int child2 = pTree.GetChild2OfNode(currentNodeIndex);
                    rStack.Add(child1);
                    IwAssert.IsTrue(child2 != IwMath.NullIndex);
                    rStack.Add(child2);
                }
                else
                {
                    if (GetAuxNodeClass(nodeData) == eNodeClassToFind)
                    {
                        return currentNodeIndex;
                    }
                }
            }

            return IwMath.NullIndex;
        }

        // Point Test
        public virtual void PointTest(IwVector2d UVPoint, out bool rbPointIsOk)
        {
            rbPointIsOk = true;
        }

        /// <summary>
        /// The default has no classification: it asserts, reports Unknown and a null object, so
        /// point classification needs a subclass that overrides it.
        /// </summary>
        public virtual void PointClassify(IwVector2d UVPoint, out IwPointClassType eClassification, out object/*pointer*/rpObjectInOrOn)
        {
            eClassification = IwPointClassType.Unknown;
            rpObjectInOrOn = null;
            IwAssert.Fails();
        }


        public bool ProcessBoundaryCurvesFlag
        {
            get
            {
                return m_processBoundaryCurves;
            }
            set
            {
                m_processBoundaryCurves = value;
            }
        }

        public int PatchCount
        {
            get { return m_patchMgr.Size; }
        }

        public int NumberUSpans
        {
            get { return m_numUSpans; }
        }

        public int NumberVSpans
        {
            get { return m_numVSpans; }
        }


        /// <summary>
        /// The bound is only asserted; an out-of-range index still reaches the array indexer.
        /// </summary>
        private IwPatchRef GetAt(int lIndex)
        {
            IwAssert.IsTrue((lIndex < PatchCount));
            return m_patchMgr[lIndex];
        }

        /// <summary>
        /// Patches of the analytic grid are stored u-major, with index = u * numVSpans + v, which
        /// matches the order BuildTreeBaseAnalytic creates them in. Example: with 3 V spans, (2, 1)
        /// maps to 7.
        /// </summary>
        private IwPatchRef GetPatchAt(int lUIndex, int lVIndex)
        {
            IwAssert.IsTrue(lUIndex < m_numUSpans && lVIndex < m_numVSpans);
            int lIndex = lUIndex * m_numVSpans + lVIndex;
            IwAssert.IsTrue((lIndex < PatchCount));
            return m_patchMgr[lIndex];
        }

        /// <summary>
        /// Uses the same u-major index as GetPatchAt and replaces the patch in place.
        /// </summary>
        private void SetPatchAt(int lUIndex, int lVIndex, IwPatchRef pPatch)
        {
            IwAssert.IsTrue(lUIndex < m_numUSpans && lVIndex < m_numVSpans);
            int lIndex = lUIndex * m_numVSpans + lVIndex;
            IwAssert.IsTrue((lIndex < PatchCount));
            m_patchMgr[lIndex] = pPatch;
        }

        /// <summary>
        /// Builds the tree on first access. Any exception during the build drops the partial tree
        /// and is passed on, and the build is tried again on the next access.
        /// </summary>
        public IwTreeRef<int> Tree
        {
            get
            {
                if (m_tree == null)
                {
                    try
                    {
                        BuildTree();
                    }
                    catch
                    {
                        m_tree = null;
                        throw;
                    }
                }
                return m_tree;
            }
        }

        /// <summary>
        /// Reads the four corner control points of the net in the order (0,0), (last u, 0), (last
        /// u, last v), (0, last v), and returns the net's natural domain. The corners come from
        /// control points, not from surface evaluation.
        /// </summary>
        public void GetCorners(IwNurbsSurface surface, IwExtent2d uvDomain, out IwVector3d rU0V0Point, out IwVector3d rU1V0Point,
            out IwVector3d rU1V1Point, out IwVector3d rU0V1Point, out IwExtent2d rUVDomain)
        {
            rU0V0Point = surface.GetEuclidianCtrlPt(0, 0);
            rU1V0Point = surface.GetEuclidianCtrlPt(surface.NumUCtrlPts - 1, 0);
            rU1V1Point = surface.GetEuclidianCtrlPt(surface.NumUCtrlPts - 1, surface.NumVCtrlPts - 1);
            rU0V1Point = surface.GetEuclidianCtrlPt(0, surface.NumVCtrlPts - 1);
            rUVDomain = surface.NaturalUVDomain;
        }

        /// <summary>
        /// Acts only for a B-spline cache surface, and only when uvDomain matches the net's natural
        /// domain within 1e-12 at both corners. Each corner control point closer to testPoint than
        /// distanceTolerance is added to the solver as a two-variable solution that starts at that
        /// corner's UV and is sorted by distance. Other surfaces and partial domains add nothing.
        /// </summary>
        public void SolveCorners(IwGlobalSolverRef globalSolver, IwExtent2d uvDomain, IwSolverOperationType solverOperation,
            IwVector3d testPoint, double distanceTolerance)
        {
            IwVector3d uV0Point, u1V0Point, uV1Point, u0V1Point;
            IwExtent2d uvDomainNurb;
            if (this.Surface is IwBSplineSurface)
            {
                IwBSplineSurface bsplineSurface = this.Surface as IwBSplineSurface;
                GetCorners(bsplineSurface.NurbPointer, uvDomain, out uV0Point, out u1V0Point, out uV1Point, out u0V1Point, out uvDomainNurb);
                // Any domain that is not the net's natural domain does not have the net corners as
                // its corners, so the method stops.
                if (uvDomain.Min.DistanceBetween(uvDomainNurb.Min) > 1e-12)
                {
                    return;
                }
                if (uvDomain.Max.DistanceBetween(uvDomainNurb.Max) > 1e-12)
                {
                    return;
                }
                // The corners are tried in the order (umin,vmin), (umax,vmin), (umax,vmax),
                // (umin,vmax). Each match gets its own solution object, so several corners can be
                // reported for one point.
                double distance = testPoint.DistanceBetween(uV0Point);
                if (distance < distanceTolerance)
                {
                    IwSolution pSolution = new IwSolution();
                    pSolution.Objects[0] = bsplineSurface;
                    pSolution.NumObjects = 1;
                    pSolution.NumVariables = 2;
                    pSolution.SolutionType = Core.IwSolutionType.SingleValue;
                    pSolution.StartValues[0] = uvDomainNurb.Min.x;
                    pSolution.StartValues[1] = uvDomainNurb.Min.y;
                    pSolution.StartValues.SolutionValue = distance;
                    globalSolver.AddSortedSolution(pSolution, IwSortKeyType.BySolutionValue);
                }
                distance = testPoint.DistanceBetween(u1V0Point);
                if (distance < distanceTolerance)
                {
                    IwSolution pSolution = new IwSolution();
                    pSolution.Objects[0] = bsplineSurface;
                    pSolution.NumObjects = 1;
                    pSolution.NumVariables = 2;
                    pSolution.SolutionType = Core.IwSolutionType.SingleValue;
                    pSolution.StartValues[0] = uvDomainNurb.Max.x;
                    pSolution.StartValues[1] = uvDomainNurb.Min.y;
                    pSolution.StartValues.SolutionValue = distance;
                    globalSolver.AddSortedSolution(pSolution, IwSortKeyType.BySolutionValue);
                }
                distance = testPoint.DistanceBetween(uV1Point);
                if (distance < distanceTolerance)
                {
                    IwSolution pSolution = new IwSolution();
                    pSolution.Objects[0] = bsplineSurface;
                    pSolution.NumObjects = 1;
                    pSolution.NumVariables = 2;
                    pSolution.SolutionType = Core.IwSolutionType.SingleValue;
                    pSolution.StartValues[0] = uvDomainNurb.Max.x;
                    pSolution.StartValues[1] = uvDomainNurb.Max.y;
                    pSolution.StartValues.SolutionValue = distance;
                    globalSolver.AddSortedSolution(pSolution, IwSortKeyType.BySolutionValue);
                }
                distance = testPoint.DistanceBetween(u0V1Point);
                if (distance < distanceTolerance)
                {
                    IwSolution pSolution = new IwSolution();
                    pSolution.Objects[0] = bsplineSurface;
                    pSolution.NumObjects = 1;
                    pSolution.NumVariables = 2;
                    pSolution.SolutionType = Core.IwSolutionType.SingleValue;
                    pSolution.StartValues[0] = uvDomainNurb.Min.x;
                    pSolution.StartValues[1] = uvDomainNurb.Max.y;
                    pSolution.StartValues.SolutionValue = distance;
                    globalSolver.AddSortedSolution(pSolution, IwSortKeyType.BySolutionValue);
                }
            }
        }

        /// <summary>
        /// Finds the lowest continuity class among the interior knot lines that cross uvDomain,
        /// starting from MathContinuity1And2. Entry i of each continuity array is paired with knot
        /// i of that direction, and only entries 1 to Size-2 are checked, so the end knots never
        /// count. A U knot counts when the point (knot, v centre) lies in uvDomain. Example: U
        /// knots 0, 0.5, 1 with a lower class at entry 1 and a domain with u in [0.25, 0.75] yields
        /// that lower class.
        /// </summary>
        public IwContinuityType GetSurfaceContinuity(IwExtent2d uvDomain)
        {
            IwContinuityType eMinContinuity = IwContinuityType.MathContinuity1And2;
            IwTArray<double> knots = new IwTArray<double>(100);
            m_surface.GetKnots(IwSrfParamType.UDirection, knots);
            IwVector2d testUV = uvDomain.Evaluate(.5, .5);
            IwTArray<IwContinuityType> UContinuity = GetUContinuitiesArray();
            if (UContinuity.Size > 0)
            {
                for (int i = 1; i < UContinuity.Size - 1; i++)
                {
                    // Only entries not above the current minimum are tested, so the result can
                    // only go down.
                    if (UContinuity[i] <= eMinContinuity)
                    {
                        testUV.x = knots[i];
                        if (uvDomain.ContainsPoint2d(testUV))
                        {
                            eMinContinuity = UContinuity[i];
                        }
                    }
                }
            }

            // The same array is refilled with the V knots, and testUV is reset to the centre so
            // the U knot set above does not affect the V test.
            m_surface.GetKnots(IwSrfParamType.VDirection, knots);
            testUV = uvDomain.Evaluate(.5, .5);
            IwTArray<IwContinuityType> VContinuity = GetVContinuitiesArray();
            if (VContinuity.Size > 0)
            {
                for (int i = 1; i < VContinuity.Size - 1; i++)
                {
                    if (VContinuity[i] <= eMinContinuity)
                    {
                        testUV.y = knots[i];
                        if (uvDomain.ContainsPoint2d(testUV))
                        {
                            eMinContinuity = VContinuity[i];
                        }
                    }
                }
            }

            return eMinContinuity;
        }

        public IwTArray<IwContinuityType> GetUContinuitiesArray()
        {
            return m_UContinuities;
        }

        public IwTArray<IwContinuityType> GetVContinuitiesArray()
        {
            return m_VContinuities;
        }

        /// <summary>
        /// Returns the boundary iso curves of uvDomain: U iso at min u, V iso at min v, U iso at
        /// max u and V iso at max v, skipping any the surface doesn't create. Curves are reused
        /// only for the full cache domain at a tolerance no finer than the one they were made with.
        /// rbCurvesAreCached tells the caller the curves are held by the cache, which disposes
        /// them.
        /// </summary>
        public void GetIsoBoundaryCurves(IwExtent2d uvDomain, double tolerance3D,
            out bool rbCurvesAreCached, IwTArray<IwCurve> rIsoCurves)
        {
            rbCurvesAreCached = false;
            rIsoCurves.ReSet();


            IwVector2d u0V0Diff = uvDomain.Min - m_UVDomain.Min;
            IwVector2d u1V1Diff = uvDomain.Max - m_UVDomain.Max;

            bool useCache = true;
            // Both corners must match m_UVDomain within 1e-12, which is 1e-24 when squared.
            if (u0V0Diff.LengthSquared() > 1e-24)
                useCache = false;

            if (u1V1Diff.LengthSquared() > 1e-24)
                useCache = false;

            // A tighter request can't reuse curves made with a looser tolerance. On the first call
            // m_isoCurveTolerance is zero, so any non-negative tolerance passes.
            if (tolerance3D < m_isoCurveTolerance)
                useCache = false;

            // Reuse needs a first curve; if an earlier build produced no curves, they are rebuilt
            // on each call.
            if (useCache && m_apIsoBoundaryCurves[0] != null)
            {
                rbCurvesAreCached = true;
                if (m_apIsoBoundaryCurves[0] != null)
                    rIsoCurves.Add(m_apIsoBoundaryCurves[0]);
                if (m_apIsoBoundaryCurves[1] != null)
                    rIsoCurves.Add(m_apIsoBoundaryCurves[1]);
                if (m_apIsoBoundaryCurves[2] != null)
                    rIsoCurves.Add(m_apIsoBoundaryCurves[2]);
                if (m_apIsoBoundaryCurves[3] != null)
                    rIsoCurves.Add(m_apIsoBoundaryCurves[3]);

                return;
            }

            m_surface.CreateIsoParametricCurve(IwSrfParamType.UDirection, uvDomain.Min.x, tolerance3D, out IwCurve pIsoCurve);
            if (pIsoCurve != null)
                rIsoCurves.Add(pIsoCurve);
            m_surface.CreateIsoParametricCurve(IwSrfParamType.VDirection, uvDomain.Min.y, tolerance3D, out pIsoCurve);
            if (pIsoCurve != null)
                rIsoCurves.Add(pIsoCurve);
            m_surface.CreateIsoParametricCurve(IwSrfParamType.UDirection, uvDomain.Max.x, tolerance3D, out pIsoCurve);
            if (pIsoCurve != null)
                rIsoCurves.Add(pIsoCurve);
            m_surface.CreateIsoParametricCurve(IwSrfParamType.VDirection, uvDomain.Max.y, tolerance3D, out pIsoCurve);
            if (pIsoCurve != null)
                rIsoCurves.Add(pIsoCurve);

            // Replaces the cached set with the new curves and remembers their tolerance. Skipped
            // curves are not added, so the slots fill from 0 and can hold fewer than four entries.
            if (useCache)
            {
                rbCurvesAreCached = true;
                m_isoCurveTolerance = tolerance3D;
                m_apIsoBoundaryCurves[0] = null;
                m_apIsoBoundaryCurves[1] = null;
                m_apIsoBoundaryCurves[2] = null;
                m_apIsoBoundaryCurves[3] = null;

                for (int i = 0; i < rIsoCurves.Size; i++)
                {
                    m_apIsoBoundaryCurves[i] = rIsoCurves[i];
                }
            }
        }

        public IwExtent2d GetUVDomain()
        {
            return m_UVDomain;
        }

        /// <summary>
        /// Appends an aux record and keeps m_minDomainSize as the smallest width and height seen.
        /// Example: adding domains 2×1 and then 0.5×3 leaves (0.5, 1).
        /// </summary>
        public void AddAux(IwAuxDataRef aux)
        {
            IwVector2d diag = aux.m_UVDomain.DiagonalVector;
            if (diag.x < m_minDomainSize.x)
                m_minDomainSize.x = diag.x;
            if (diag.y < m_minDomainSize.y)
                m_minDomainSize.y = diag.y;
            m_auxMgr.Add(aux);
        }

        /// <summary>
        /// Splits a leaf in two along the given direction, appending two aux records and two tree
        /// nodes at the next free indices; analytic nodes go to SubdivideNodeAnalytic. A node
        /// holding a B-spline piece is split at its midpoint after SnapToInteriorKnots, and the
        /// piece is cut into two owned surfaces and disposed. Any other node is split at the exact
        /// midpoint, and only its UV domain is divided.
        /// </summary>
        public void SubdivideNode(int pNode, IwSrfParamType eSubdivideDirection,
            bool onlySubdivideAuxData, bool isSubDOffsetSurface = false)
        {
            IwAuxDataType eADT = Tree.GetNodeAuxDataType(pNode);
            if (eADT == IwAuxDataType.AnalyticSurface)
            {
                SubdivideNodeAnalytic(pNode, eSubdivideDirection, onlySubdivideAuxData);
                return;
            }

            // should not exist
            IwAssert.IsTrue((eADT == IwAuxDataType.BezierSurface ||
                         eADT == IwAuxDataType.AuxData), "eADT == IwAuxDataType.BezierSurface ||\r\n" + "                         eADT == IwAuxDataType.AuxData");
            // Only leaves may be split, because the child indices below are written over the
            // parent's child links.
            IwAssert.IsTrue(Tree.GetChild1OfNode(pNode) == IwMath.NullIndex, "Tree.GetChild1OfNode(pNode) == IwMath.NullIndex");

            // don't overwrite aux data - it could be used pretty far up in the
            // hierarchy for edges
            if (eADT == IwAuxDataType.AuxData)
            {
                onlySubdivideAuxData = true;
            }

            IwBSplineSurface bss = null;
            IwTreeRef<int> pTree = Tree;
            IwTreeNodeRef<int> child1 = default(IwTreeNodeRef<int>);
            child1.m_tree = pTree;
            child1.m_child1 = child1.m_child2 = IwMath.NullIndex;
            child1.m_parent = pNode;
            // The children are appended as a pair at the end of the node array, so child1 gets the
            // current Size and child2 gets Size + 1; nothing may be appended between these steps
            // and the two Adds at the end.
            int currentNode = pTree.m_nodes.Size;
            pTree.SetChild1OfNode(pNode, currentNode);

            IwTreeNodeRef<int> child2 = default(IwTreeNodeRef<int>);
            child2.m_tree = pTree;
            child2.m_child1 = child2.m_child2 = IwMath.NullIndex;
            child2.m_parent = pNode;

            // Aux records are also appended as a pair, so the children's data indices are the next
            // two aux slots.
            int index1 = m_auxMgr.Size;
            int index2 = index1 + 1;

            child1.m_data = index1;
            child2.m_data = index2;

            currentNode = pTree.m_nodes.Size;
            pTree.SetChild2OfNode(pNode, currentNode + 1);

            // Pointer data
            int nodeData = pTree.GetNodeData(pNode);
            int nodePatch = GetAuxPatchIndex(nodeData);
            // IwAuxDataRef is a value type, so parentAuxData is a copy; its split direction
            // reaches the stored record only through SetAuxSplitDir at the end of the method.
            IwAuxDataRef parentAuxData = m_auxMgr[nodeData];

            IwAuxDataRef child1AuxData = default(IwAuxDataRef);
            IwAuxDataRef child2AuxData = default(IwAuxDataRef);
            // In this method, only nodes whose aux record carries a B-spline piece set bss; all
            // other nodes split by domain alone.
            if (GetAuxSurface(nodeData) != null)
            {
                bss = GetAuxSurface(nodeData) as IwBSplineSurface;
            }

            // Aux Data for kids
            child1AuxData.m_vertexList = IwMath.NullIndex;
            child2AuxData.m_vertexList = IwMath.NullIndex;

            child1AuxData.m_curveList = IwMath.NullIndex;
            child2AuxData.m_curveList = IwMath.NullIndex;

            child1AuxData.m_isMarked = false;
            child2AuxData.m_isMarked = false;

            // Children inherit the parent's class and satisfied flags, and start unmarked with
            // empty vertex and curve lists.
            child1AuxData.m_eNodeClass = parentAuxData.m_eNodeClass;
            child2AuxData.m_eNodeClass = parentAuxData.m_eNodeClass;

            child1AuxData.m_surface = null;
            child2AuxData.m_surface = null;

            child1AuxData.m_face = null;
            child2AuxData.m_face = null;

            child1AuxData.m_chordHeightSatisfied = parentAuxData.m_chordHeightSatisfied;
            child2AuxData.m_chordHeightSatisfied = parentAuxData.m_chordHeightSatisfied;

            child1AuxData.m_angleTolSatisfied = parentAuxData.m_angleTolSatisfied;
            child2AuxData.m_angleTolSatisfied = parentAuxData.m_angleTolSatisfied;

            IwVector2d min = parentAuxData.m_UVDomain.Min;
            IwVector2d max = parentAuxData.m_UVDomain.Max;
            double param;
            if (eSubdivideDirection == IwSrfParamType.UDirection)
            {
                parentAuxData.m_eSplitDir = IwSrfParamType.UDirection;
                param = (max.x + min.x) / 2.0;
                if (bss != null)
                {
                    // The snap limit is a quarter of the node's u width. Example: u in [0, 1]
                    // gives a midpoint of 0.5 and a limit of 0.25. The returned parameter is used
                    // both for the surface split and for the child domains, so the pieces and
                    // domains agree.
                    double umin = (max.x - min.x) / 4.0;
                    param = bss.NurbPointer.SnapToInteriorKnots(IwSrfParamType.UDirection, param, umin);
                    bss.SplitAt(param, IwSrfParamType.UDirection,
                            out IwSurface ceilingSurface, out IwSurface floorSurface);
                    // Both pieces are owned by the cache and disposed with it. The parent piece is
                    // unlinked from its aux record, removed from the owned set and disposed, so
                    // only leaves hold surfaces.
                    m_subdivisionSurfaces.Add(ceilingSurface);
                    m_subdivisionSurfaces.Add(floorSurface);
                    child1AuxData.m_surface = ceilingSurface;
                    child2AuxData.m_surface = floorSurface;

                    child1.m_boundingBox = ceilingSurface.CalculateBoundingBox();
                    child2.m_boundingBox = floorSurface.CalculateBoundingBox();

                    SetAuxSurface(nodeData, null);
                    m_subdivisionSurfaces.Remove(bss);
                    bss.Dispose();
                }

                // child1 takes the low-u half and child2 the high-u half; both contain the split
                // line.
                child1AuxData.m_UVDomain.SetMinMax(min, new IwVector2d(param, max.y));
                child2AuxData.m_UVDomain.SetMinMax(new IwVector2d(param, min.y), max);
            }
            else // VDirection
            {
                // This branch mirrors the U branch along v: child1 is the low-v half, and the snap
                // limit is a quarter of the v height.
                parentAuxData.m_eSplitDir = IwSrfParamType.VDirection;
                param = (max.y + min.y) / 2.0;

                if (bss != null)
                {
                    double vmin = (max.y - min.y) / 4.0;
                    param = bss.NurbPointer.SnapToInteriorKnots(IwSrfParamType.VDirection, param, vmin);
                    bss.SplitAt(param, IwSrfParamType.VDirection,
                            out IwSurface bottomSurface, out IwSurface topSurface);
                    m_subdivisionSurfaces.Add(bottomSurface);
                    m_subdivisionSurfaces.Add(topSurface);
                    child1AuxData.m_surface = bottomSurface;
                    child2AuxData.m_surface = topSurface;
                    child1.m_boundingBox = bottomSurface.CalculateBoundingBox();
                    child2.m_boundingBox = topSurface.CalculateBoundingBox();

                    SetAuxSurface(nodeData, null);
                    m_subdivisionSurfaces.Remove(bss);
                    bss.Dispose();
                }
                child1AuxData.m_UVDomain.SetMinMax(min, new IwVector2d(max.x, param));
                child2AuxData.m_UVDomain.SetMinMax(new IwVector2d(min.x, param), max);
            }

            // Split pieces, and splits of offset-surface nodes, get one new patch record each. The
            // sides the children share along the split line are set to MathContinuity1And2, while
            // the outer sides keep the parent's continuity.
            if (bss != null || isSubDOffsetSurface)
            {
                // The parent's patch is read as a subdivided patch, the kind created by
                // BuildTreeWithSubdivision and the offset build.
                IwSubDividedPatchRef/*pointer*/ pOldPatch = m_patchMgr[nodePatch] as IwSubDividedPatchRef;
                IwSubDividedPatchRef/*pointer*/ child1PatchRef = new IwSubDividedPatchRef(this,
                    currentNode, index1);
                IwSubDividedPatchRef/*pointer*/ child2PatchRef = new IwSubDividedPatchRef(this,
                    currentNode + 1, index2);

                child1PatchRef.m_eUCurveConts0 = pOldPatch.m_eUCurveConts0;
                child1PatchRef.m_eUCurveConts1 = pOldPatch.m_eUCurveConts1;
                child1PatchRef.m_eVCurveConts0 = pOldPatch.m_eVCurveConts0;
                child1PatchRef.m_eVCurveConts1 = pOldPatch.m_eVCurveConts1;

                child2PatchRef.m_eUCurveConts0 = pOldPatch.m_eUCurveConts0;
                child2PatchRef.m_eUCurveConts1 = pOldPatch.m_eUCurveConts1;
                child2PatchRef.m_eVCurveConts0 = pOldPatch.m_eVCurveConts0;
                child2PatchRef.m_eVCurveConts1 = pOldPatch.m_eVCurveConts1;

                if (eSubdivideDirection == IwSrfParamType.UDirection)
                {
                    child1PatchRef.m_eUCurveConts1 = IwContinuityType.MathContinuity1And2;
                    child2PatchRef.m_eUCurveConts0 = IwContinuityType.MathContinuity1And2;
                }
                else
                {
                    child1PatchRef.m_eVCurveConts1 = IwContinuityType.MathContinuity1And2;
                    child2PatchRef.m_eVCurveConts0 = IwContinuityType.MathContinuity1And2;
                }

                // Separate Patch For Each
                child1AuxData.m_patchIndex = m_patchMgr.Size;
                child2AuxData.m_patchIndex = m_patchMgr.Size + 1;
                m_patchMgr.Add(child1PatchRef);
                m_patchMgr.Add(child2PatchRef);
                child1.m_eAuxDataType = IwAuxDataType.AuxData;
                child2.m_eAuxDataType = IwAuxDataType.AuxData;
            }
            else
            {
                // Shared patch
                child1AuxData.m_patchIndex = IwMath.NullIndex;
                child2AuxData.m_patchIndex = IwMath.NullIndex;
                child1.m_eAuxDataType = IwAuxDataType.AuxData;
                child2.m_eAuxDataType = IwAuxDataType.AuxData;
            }

            // AddAux runs after the children are filled, so m_minDomainSize sees their final
            // domains. The aux indices equal index1 and index2 because no aux record was added
            // after those were computed.
            AddAux(child1AuxData);
            AddAux(child2AuxData);
            SetAuxSplitDir(nodeData, parentAuxData.m_eSplitDir);

            // Appending in this order puts child1 at the index stored as the parent's first child
            // and child2 at the next one.
            pTree.m_nodes.Add(child1);
            pTree.m_nodes.Add(child2);
        }

        /// <summary>
        /// Splits an analytic node exactly at its midpoint and gives each half a new analytic
        /// patch. Each child patch keeps the parent's boundary continuity, except
        /// MathContinuity1And2 along the shared split line. Each child's 3D box is computed from
        /// the cache surface over its half.
        /// </summary>
        public void SubdivideNodeAnalytic(int pNode, IwSrfParamType eSubdivideDirection, bool onlySubdivideAuxData)
        {
            IwTreeRef<int> pTree = Tree;
            IwTreeNodeRef<int> child1 = default(IwTreeNodeRef<int>);
            child1.m_tree = pTree;
            child1.m_child1 = child1.m_child2 = IwMath.NullIndex;
            child1.m_parent = pNode;
            child1.m_data = m_auxMgr.Size;
            int currentNode = pTree.m_nodes.Size;
            pTree.SetChild1OfNode(pNode, currentNode);

            IwTreeNodeRef<int> child2 = default(IwTreeNodeRef<int>);
            child2.m_tree = pTree;
            child2.m_child1 = child2.m_child2 = IwMath.NullIndex;
            child2.m_parent = pNode;
            // Data indices and node indices follow the same append-as-a-pair rule as in
            // SubdivideNode.
            child2.m_data = m_auxMgr.Size + 1;
            currentNode = pTree.m_nodes.Size;
            pTree.SetChild2OfNode(pNode, currentNode + 1);

            // Pointer data
            int nodeData = pTree.GetNodeData(pNode);
            int nodePatch = GetAuxPatchIndex(nodeData);
            // This is a value copy of the parent record; only its split direction is written back,
            // through SetAuxSplitDir.
            IwAuxDataRef parentAuxData = m_auxMgr[nodeData];
            IwAuxDataRef child1AuxData = default(IwAuxDataRef);
            IwAuxDataRef child2AuxData = default(IwAuxDataRef);

            // Aux Data for kids
            child1AuxData.m_vertexList = IwMath.NullIndex;
            child2AuxData.m_vertexList = IwMath.NullIndex;

            child1AuxData.m_curveList = IwMath.NullIndex;
            child2AuxData.m_curveList = IwMath.NullIndex;

            child1AuxData.m_isMarked = false;
            child2AuxData.m_isMarked = false;

            child1AuxData.m_eNodeClass = parentAuxData.m_eNodeClass;
            child2AuxData.m_eNodeClass = parentAuxData.m_eNodeClass;

            child1AuxData.m_surface = null;
            child2AuxData.m_surface = null;

            child1AuxData.m_face = null;
            child2AuxData.m_face = null;

            child1AuxData.m_chordHeightSatisfied = parentAuxData.m_chordHeightSatisfied;
            child2AuxData.m_chordHeightSatisfied = parentAuxData.m_chordHeightSatisfied;

            child1AuxData.m_angleTolSatisfied = parentAuxData.m_angleTolSatisfied;
            child2AuxData.m_angleTolSatisfied = parentAuxData.m_angleTolSatisfied;

            IwVector2d min = parentAuxData.m_UVDomain.Min;
            IwVector2d max = parentAuxData.m_UVDomain.Max;
            double param;
            if (eSubdivideDirection == IwSrfParamType.UDirection)
            {
                parentAuxData.m_eSplitDir = IwSrfParamType.UDirection;
                // Example: u in [2, 6] splits at 4 into [2, 4] and [4, 6].
                param = (max.x + min.x) / 2.0;
                child1AuxData.m_UVDomain.SetMinMax(min, new IwVector2d(param, max.y));
                child2AuxData.m_UVDomain.SetMinMax(new IwVector2d(param, min.y), max);
            }
            else // VDirection
            {
                parentAuxData.m_eSplitDir = IwSrfParamType.VDirection;
                param = (max.y + min.y) / 2.0;
                child1AuxData.m_UVDomain.SetMinMax(min, new IwVector2d(max.x, param));
                child2AuxData.m_UVDomain.SetMinMax(new IwVector2d(min.x, param), max);
            }

            // Separate Patch For Each
            child1.m_eAuxDataType = IwAuxDataType.AnalyticSurface;
            child1AuxData.m_patchIndex = m_patchMgr.Size;
            child2.m_eAuxDataType = IwAuxDataType.AnalyticSurface;
            child2AuxData.m_patchIndex = m_patchMgr.Size + 1;

            // The parent patch must be analytic here; its four side continuities seed both
            // children.
            IwAnalyticPatchRef/*pointer*/ pOldPatch = m_patchMgr[nodePatch] as IwAnalyticPatchRef;
            IwAnalyticPatchRef/*pointer*/ child1PatchRef = new IwAnalyticPatchRef();
            child1PatchRef.m_eUCurveConts0 = pOldPatch.m_eUCurveConts0;
            child1PatchRef.m_eUCurveConts1 = pOldPatch.m_eUCurveConts1;
            child1PatchRef.m_eVCurveConts0 = pOldPatch.m_eVCurveConts0;
            child1PatchRef.m_eVCurveConts1 = pOldPatch.m_eVCurveConts1;

            IwAnalyticPatchRef/*pointer*/ child2PatchRef = new IwAnalyticPatchRef();
            child2PatchRef.m_eUCurveConts0 = pOldPatch.m_eUCurveConts0;
            child2PatchRef.m_eUCurveConts1 = pOldPatch.m_eUCurveConts1;
            child2PatchRef.m_eVCurveConts0 = pOldPatch.m_eVCurveConts0;
            child2PatchRef.m_eVCurveConts1 = pOldPatch.m_eVCurveConts1;

            if (eSubdivideDirection == IwSrfParamType.UDirection)
            {
                child1PatchRef.m_eUCurveConts1 = IwContinuityType.MathContinuity1And2;
                child2PatchRef.m_eUCurveConts0 = IwContinuityType.MathContinuity1And2;
            }
            else
            {
                child1PatchRef.m_eVCurveConts1 = IwContinuityType.MathContinuity1And2;
                child2PatchRef.m_eVCurveConts0 = IwContinuityType.MathContinuity1And2;
            }

            // Analytic nodes have no surface pieces, so the boxes come from the cache surface
            // evaluated over each half domain.
            m_surface.CalculateBoundingBox(child1AuxData.m_UVDomain, ref child1.m_boundingBox);

            m_surface.CalculateBoundingBox(child2AuxData.m_UVDomain, ref child2.m_boundingBox);

            // Separate Patch For Each
            m_patchMgr.Add(child1PatchRef);
            m_patchMgr.Add(child2PatchRef);

            AddAux(child1AuxData);
            AddAux(child2AuxData);
            SetAuxSplitDir(nodeData, parentAuxData.m_eSplitDir);

            pTree.m_nodes.Add(child1);
            pTree.m_nodes.Add(child2);
        }

        /// <summary>
        /// Recursively splits pNode until TestAgainstTolerances reports no direction, then rebuilds
        /// boxes bottom-up so each interior box is the union of its children's boxes. A
        /// both-directions result splits in U and then each half in V, giving four grandchildren
        /// that are each refined on their own. m_subdivisionSurfaces must exist, as it does inside
        /// BuildTreeWithSubdivision.
        /// </summary>
        public virtual void SubdivideToTolerances(IwTreeRef<int> pTree, int pNode,
            bool chordHeightSatisfied, bool angleTolSatisfied)
        {
            int numShared = m_subdivisionSurfaces.Count;
            IwSurfaceSubdivisionType reSubDir;
            // hasNodeSurface is true because subdivision-tree leaves carry a surface piece. On a
            // None result, TestAgainstTolerances has already set the leaf's box from its piece.
            TestAgainstTolerances(pTree, pNode, ref chordHeightSatisfied, ref angleTolSatisfied, out reSubDir, true);
            if (reSubDir == IwSurfaceSubdivisionType.None)
                return;

            IwSrfParamType eSubdivDir = IwSrfParamType.UDirection;
            if (reSubDir == IwSurfaceSubdivisionType.VDirection)
                eSubdivDir = IwSrfParamType.VDirection;

            SubdivideNode(pNode, eSubdivDir, false);
            int child1 = pTree.GetChild1OfNode(pNode);
            int child2 = pTree.GetChild2OfNode(pNode);

            int child11 = child1;
            int child12 = 0;
            int child21 = child2;
            int child22 = 0;

            IwExtent3d bb1, bb2, bb3, bb4;
            // Example: a root split both ways gets child1 and child2 split in U, and each of those
            // split in V. So child11 is (low u, low v), child12 is (low u, high v), child21 is
            // (high u, low v) and child22 is (high u, high v).
            if (reSubDir == IwSurfaceSubdivisionType.BothDirections)
            {
                SubdivideNode(child1, IwSrfParamType.VDirection, false);
                SubdivideNode(child2, IwSrfParamType.VDirection, false);
                child12 = pTree.GetChild2OfNode(child1);
                child11 = pTree.GetChild1OfNode(child1);
                child22 = pTree.GetChild2OfNode(child2);
                child21 = pTree.GetChild1OfNode(child2);
                // The flag is cleared before each recursive call, so a fast-subdivision decision
                // made in one subtree does not carry into the next.
                m_switchToFastSubdivision = false;
                SubdivideToTolerances(pTree, child11, chordHeightSatisfied, angleTolSatisfied);
                m_switchToFastSubdivision = false;
                SubdivideToTolerances(pTree, child12, chordHeightSatisfied, angleTolSatisfied);
                m_switchToFastSubdivision = false;
                SubdivideToTolerances(pTree, child21, chordHeightSatisfied, angleTolSatisfied);
                m_switchToFastSubdivision = false;
                SubdivideToTolerances(pTree, child22, chordHeightSatisfied, angleTolSatisfied);
                // The boxes are unioned only after all four subtrees are refined: child1 from
                // child11 and child12, child2 from child21 and child22, and pNode from both.
                bb1 = new IwExtent3d();
                bb2 = new IwExtent3d();
                bb3 = new IwExtent3d();
                bb4 = pTree.GetNodeBBox(child11);
                bb4.Union(pTree.GetNodeBBox(child12), ref bb1);
                pTree.SetNodeBBox(child1, bb1);
                bb4 = pTree.GetNodeBBox(child21);
                bb4.Union(pTree.GetNodeBBox(child22), ref bb2);
                pTree.SetNodeBBox(child2, bb2);
                bb1.Union(bb2, ref bb3);
                pTree.SetNodeBBox(pNode, bb3);
            }
            else
            {
                m_switchToFastSubdivision = false;
                SubdivideToTolerances(pTree, child1, chordHeightSatisfied, angleTolSatisfied);
                m_switchToFastSubdivision = false;
                SubdivideToTolerances(pTree, child2, chordHeightSatisfied, angleTolSatisfied);
                // In the single-direction case, pNode's box is the union of its two refined
                // children.
                IwExtent3d bb5 = new IwExtent3d();
                bb4 = pTree.GetNodeBBox(child1);
                bb4.Union(pTree.GetNodeBBox(child2), ref bb5);
                pTree.SetNodeBBox(pNode, bb5);
            }
        }

        /// <summary>
        /// Decides whether a leaf needs splitting and in which direction. The checks run in order:
        /// chord height, then angle, then 3D side length and aspect ratio, then a floor on UV size
        /// that can cancel any split. The ref flags carry conditions already met down the recursion
        /// so they are not measured again. When no split is chosen and hasNodeSurface is true, the
        /// node's box is set from its surface piece.
        /// </summary>
        public virtual void TestAgainstTolerances(IwTreeRef<int> pTree, int pNode,
            ref bool chordHeightSatisfied, ref bool angleTolSatisfied,
            out IwSurfaceSubdivisionType reSubdivisionDirection, bool hasNodeSurface = true)
        {
            reSubdivisionDirection = IwSurfaceSubdivisionType.None;

            IwAuxDataType eADT = Tree.GetNodeAuxDataType(pNode);
            if (!(eADT == IwAuxDataType.BezierSurface ||
                       eADT == IwAuxDataType.AuxData))
            {
                IwAssert.Fails();
            }

            if (pTree.GetChild1OfNode(pNode) != IwMath.NullIndex)
            {
                // Either leaf node, or should NOT be coming in untested;
                IwAssert.Fails();
            }

            IwSurface pSur = null;
            IwNurbsSurface pNurbSur = null;
            IwSurface pNaturalSurf = null;
            bool haveFastAngleSubdivision = false;
            pNaturalSurf = m_surface;
            // ctol is the squared chord tolerance, compared below with squared heights. atol is
            // the angle tolerance times 180/π, the scale of the u and v angles compared against
            // it.
            double ctol = Tolerances.ChordHeight * Tolerances.ChordHeight;
            double atol = Tolerances.AngleInRadians * 180.0 / Math.PI;
            IwExtent2d surfaceUVDomain = new IwExtent2d();
            int nodeData = pTree.GetNodeData(pNode);
            // For AuxData nodes, the node's own piece is measured, together with its control net
            // when the piece is a B-spline.
            if (eADT == IwAuxDataType.AuxData)
            {
                if (hasNodeSurface)
                {
                    pSur = GetAuxSurface(nodeData);
                    IwAssert.NotNull(pSur);
                }

                if (pSur is IwBSplineSurface)
                    pNurbSur = (pSur as IwBSplineSurface).NurbPointer;
            }

            // For a B-spline cache surface, the node's piece is measured directly; for any other
            // surface, m_surface is measured over the node's UV domain.
            if (m_surface is IwBSplineSurface)
            {
                pNaturalSurf = pSur;
            }
            else
            {
                surfaceUVDomain = GetAuxUVDomain(nodeData);
            }

            bool callToLower = false;
            bool uChordHeightSatisfied = false;
            bool vChordHeightSatisfied = false;
            bool uAngleTolSatisfied = false;
            bool vAngleTolSatisfied = false;

            // A direction meets the chord tolerance when its height squared is below ctol.
            // Example: with tolerance 1, uCH 0.5 and vCH 2, u is satisfied and v is not, and since
            // uCH < vCH the result is a V split. With both directions over tolerance, the result
            // is both directions.
            if (!chordHeightSatisfied)
            {
                // A chord tolerance of 1e-12 or less turns this test off.
                if (ctol > 1e-12)
                {
                    bool bef = false;
                    double b = 0.0;
                    double uCH;
                    double vCH;

                    IwNURBSRef.compute_net_constants(pNaturalSurf, surfaceUVDomain, pNurbSur, true, false, out uCH, out vCH, out b, out b, out bef);
                    if (vCH * vCH < ctol)
                        vChordHeightSatisfied = true;
                    if (uCH * uCH < ctol)
                        uChordHeightSatisfied = true;

                    if (!uChordHeightSatisfied && !vChordHeightSatisfied)
                    {
                        callToLower = true;
                        reSubdivisionDirection = IwSurfaceSubdivisionType.BothDirections;
                    }
                    else if (uCH < vCH && !vChordHeightSatisfied)
                    {
                        callToLower = true;
                        reSubdivisionDirection = IwSurfaceSubdivisionType.VDirection;
                    }
                    else if (!uChordHeightSatisfied)
                    {
                        callToLower = true;
                        reSubdivisionDirection = IwSurfaceSubdivisionType.UDirection;
                    }
                }
            }

            // When no chord-height split is chosen, the chord condition counts as met for this
            // node and is passed on as met.
            if (!callToLower)
            {
                chordHeightSatisfied = true;
            }

            // Angles are measured only when no chord-height split was chosen and the angle
            // tolerance is above 1e-12.
            if (!angleTolSatisfied)
            {
                if (haveFastAngleSubdivision || (atol > 1e-12 && !callToLower))
                {
                    bool bef = false;
                    double b;

                    double uAngleDeg;
                    double vAngleDeg;
                    IwNURBSRef.compute_net_constants(pNaturalSurf, surfaceUVDomain, pNurbSur, false, true, out b, out b, out uAngleDeg, out vAngleDeg, out bef);
                    if (haveFastAngleSubdivision && uAngleDeg < m_startFastSubdivisionAngleDeg && vAngleDeg < m_startFastSubdivisionAngleDeg)
                        m_switchToFastSubdivision = true;

                    if (!callToLower)
                    {
                        // Both directions unsatisfied gives a split both ways, an unsatisfied v
                        // alone gives V, and otherwise U is chosen. With both directions
                        // satisfied, the angle condition is marked met and no split is chosen.
                        if (uAngleDeg < atol)
                            uAngleTolSatisfied = true;
                        if (vAngleDeg < atol)
                            vAngleTolSatisfied = true;
                        if (!uAngleTolSatisfied || !vAngleTolSatisfied)
                        {
                            callToLower = true;
                            if (!uAngleTolSatisfied && !vAngleTolSatisfied)
                            {
                                reSubdivisionDirection = IwSurfaceSubdivisionType.BothDirections;
                            }
                            else if (!vAngleTolSatisfied)
                            {
                                reSubdivisionDirection = IwSurfaceSubdivisionType.VDirection;
                            }
                            else
                            {
                                reSubdivisionDirection = IwSurfaceSubdivisionType.UDirection;
                            }
                        }
                        else
                        {
                            reSubdivisionDirection = IwSurfaceSubdivisionType.None;
                            angleTolSatisfied = true;
                        }
                    }
                }
            }

            // Size checks run only when no tolerance asked for a split and at least one of max
            // aspect ratio, max side and min side is non-zero.
            if (!callToLower)
            {
                if (!(Tolerances.MaximumAspectRatio == 0.0 &&
                    Tolerances.MaximumSideLength3D == 0.0 &&
                    Tolerances.MinimumSideLength3D == 0.0))
                {
                    IwVector3d u0V0Point = new IwVector3d();
                    IwVector3d u1V0Point = new IwVector3d();
                    IwVector3d u1V1Point = new IwVector3d();
                    IwVector3d u0V1Point = new IwVector3d();
                    IwExtent2d nurbDomain;
                    // The corners come from the node's control net; without a net they keep their
                    // default values.
                    if (pNurbSur != null)
                    {
                        GetCorners(pNurbSur, GetAuxUVDomain(nodeData),
                            out u0V0Point, out u1V0Point, out u1V1Point, out u0V1Point, out nurbDomain);
                    }
                    IwVector2d minSideLength = new IwVector2d();
                    IwVector2d maxSideLength = new IwVector2d();
                    IwVector2d aspectRatio = new IwVector2d();
                    ComputeSizeTolerances(u0V0Point, u1V0Point, u1V1Point, u0V1Point,
                        ref aspectRatio, ref maxSideLength, ref minSideLength);

                    // Any side longer than the maximum, or either aspect ratio above the maximum,
                    // asks for a split.
                    if (Tolerances.MaximumSideLength3D != 0.0)
                    {
                        if (maxSideLength.x > Tolerances.MaximumSideLength3D ||
                            maxSideLength.y > Tolerances.MaximumSideLength3D)
                        {
                            callToLower = true;
                        }
                    }

                    if (Tolerances.MaximumAspectRatio != 0.0)
                    {
                        if (aspectRatio.x > Tolerances.MaximumAspectRatio ||
                            aspectRatio.y > Tolerances.MaximumAspectRatio)
                        {
                            callToLower = true;
                        }
                    }

                    // When both minimum sides are already below the minimum length, no size split
                    // is made, even if the maximum side or the aspect ratio asked for one.
                    if (Tolerances.MinimumSideLength3D != 0.0)
                    {
                        if (minSideLength.x < Tolerances.MinimumSideLength3D &&
                            minSideLength.y < Tolerances.MinimumSideLength3D)
                        {
                            callToLower = false;
                        }
                    }

                    // A size split divides the longer direction: a longer u side gives a U split,
                    // and a tie gives V.
                    if (callToLower)
                    {
                        if (maxSideLength.x > maxSideLength.y)
                        {
                            reSubdivisionDirection = IwSurfaceSubdivisionType.UDirection;
                        }
                        else
                        {
                            reSubdivisionDirection = IwSurfaceSubdivisionType.VDirection;
                        }
                    }
                    else
                    {
                        reSubdivisionDirection = IwSurfaceSubdivisionType.None;
                    }
                }
            }

            // A floor on node size: a split is cancelled when the node's UV width or height falls
            // below the given fraction of the whole domain's, which is 0.001 unless set. Example:
            // with a domain width of 10 and a ratio of 0.001, splits stop once a node is narrower
            // than 0.01.
            if (callToLower)
            {
                IwVector2d surfaceDiag = m_UVDomain.DiagonalVector;
                IwVector2d nodeDiag = GetAuxUVDomain(nodeData).DiagonalVector;
                double tol = 0.001;
                if (Tolerances.MinimumSideLengthRatioUV != 0.0)
                {
                    tol = Tolerances.MinimumSideLengthRatioUV;
                }
                if (nodeDiag.x < surfaceDiag.x * tol)
                {
                    reSubdivisionDirection = IwSurfaceSubdivisionType.None;
                    callToLower = false;
                }
                if (nodeDiag.y < surfaceDiag.y * tol)
                {
                    reSubdivisionDirection = IwSurfaceSubdivisionType.None;
                    callToLower = false;
                }
            }

            // Unsplit leaves with a surface piece get their box from that piece;
            // SubdivideToTolerances unions these boxes upward.
            if (hasNodeSurface)
            {
                if (!callToLower)
                {
                    IwExtent3d nodeExtent = new IwExtent3d();
                    pSur.CalculateBoundingBox(ref nodeExtent);
                    pTree.SetNodeBBox(pNode, nodeExtent);
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// Measures a quad from its corners: two u edges (U0V0 to U1V0 and U0V1 to U1V1) and two v
        /// edges. A minimum edge shorter than a tolerance scaled by the corner coordinates is
        /// replaced by the longer edge, so a collapsed edge at a pole doesn't count as short.
        /// Example: u edges 4 and 2 with v edges 1 and 1 give aspect (4, 0.25), max (4, 1) and min
        /// (2, 1).
        /// </summary>
        public void ComputeSizeTolerances(IwVector3d U0V0Point, IwVector3d U1V0Point, IwVector3d U1V1Point, IwVector3d U0V1Point,
            ref IwVector2d rAspectRatio, ref IwVector2d rMaxSideLength3D, ref IwVector2d rMinSideLength3D)
        {
            double lengthTol = IwMath.ZeroTolerance * (1 + U0V0Point.MaxDimension + U1V1Point.MaxDimension);

            double uLength1 = U0V0Point.DistanceBetween(U1V0Point);
            double uLength2 = U0V1Point.DistanceBetween(U1V1Point);
            double vLength1 = U0V0Point.DistanceBetween(U0V1Point);
            double vLength2 = U1V0Point.DistanceBetween(U1V1Point);

            double uMax = Math.Max(uLength1, uLength2);
            double vMax = Math.Max(vLength1, vLength2);
            double uMin = Math.Min(uLength1, uLength2);
            if (uMin < lengthTol)
                uMin = uMax;
            double vMin = Math.Min(vLength1, vLength2);
            if (vMin < lengthTol)
                vMin = vMax;

            rAspectRatio.x = (uMax / vMax);
            rAspectRatio.y = vMax / uMax;

            rMaxSideLength3D.x = uMax;
            rMaxSideLength3D.y = vMax;

            rMinSideLength3D.x = uMin;
            rMinSideLength3D.y = vMin;
        }

        /// <summary>
        /// Rebuilds the tree from scratch. The arrays are emptied first so aux and patch indices
        /// start at zero, which the subdivision root relies on for patch 0. Analytic surfaces get a
        /// grid of leaves that BuildTreeTop pairs upward; other surfaces go to BuildTreeBase, whose
        /// subdivision builds all levels itself.
        /// </summary>
        public virtual void BuildTree()
        {
            IwTArray<int>/*pointer*/ rNodes = new IwTArray<int>(1000);

            m_controlPoints.ReSet();
            m_knots.ReSet();
            m_auxMgr.ReSet();
            m_patchMgr.ReSet();

            if (m_surface is IwAnalyticSurface)
            {
                BuildTreeBaseAnalytic(rNodes);
                BuildTreeTop(rNodes);
            }
            else
            {
                BuildTreeBase(rNodes);
            }
        }

        /// <summary>
        /// Creates one leaf per cell of a numUSpans × numVSpans grid over m_UVDomain, each with its
        /// own analytic patch. Cells are appended u-major, so node, aux and patch index all equal u
        /// * numVSpans + v. Leaves start with both tolerance flags met and no parent, because
        /// BuildTreeTop links them; their boxes are filled at the end by
        /// CalculateCacheBoundingBoxes.
        /// </summary>
        public virtual void BuildTreeBaseAnalytic(IwTArray<int>/*reference*/ rNodes)
        {
            m_tree = new IwTreeRef<int>(this);

            IwAnalyticSurface pAS = m_surface as IwAnalyticSurface;
            // The continuity arrays are filled here, so GetSurfaceContinuity has data for analytic
            // surfaces.
            m_surface.CalculateContinuities(IwSrfParamType.UDirection, out _, m_UContinuities);
            m_surface.CalculateContinuities(IwSrfParamType.VDirection, out _, m_VContinuities);
            pAS.ComputeNumSpans(Tolerances, out m_numUSpans, out m_numVSpans);

            rNodes.ReSet();
            rNodes.SetDataSize(m_numUSpans * m_numVSpans);
            m_auxMgr = new IwTArray<IwAuxDataRef>(m_numUSpans * m_numVSpans);
            m_patchMgr = new IwTArray<IwPatchRef>(m_numUSpans * m_numVSpans);

            // Example: u in [0, 1] with 4 spans gives deltaU 0.25 and cells starting at 0, 0.25,
            // 0.5 and 0.75. The ZeroTolerance margin keeps a start value that lands just under the
            // max from making an extra cell.
            double deltaV = (m_UVDomain.Max.y - m_UVDomain.Min.y) / m_numVSpans;
            double deltaU = (m_UVDomain.Max.x - m_UVDomain.Min.x) / m_numUSpans;

            double u_min = m_UVDomain.Min.x;
            while (u_min + IwMath.ZeroTolerance < m_UVDomain.Max.x)
            {
                int vCount = 0;
                double v_min = m_UVDomain.Min.y;
                while (v_min + IwMath.ZeroTolerance < m_UVDomain.Max.y)
                {
                    ++vCount;
                    IwTreeNodeRef<int> nodeRef = default(IwTreeNodeRef<int>);
                    nodeRef.m_tree = m_tree;
                    nodeRef.m_child1 = nodeRef.m_child2 = IwMath.NullIndex;
                    nodeRef.m_parent = IwMath.NullIndex;
                    nodeRef.m_data = m_auxMgr.Size;
                    nodeRef.m_eAuxDataType = IwAuxDataType.AnalyticSurface;

                    IwAuxDataRef auxRef = default(IwAuxDataRef);
                    auxRef.m_vertexList = IwMath.NullIndex;
                    auxRef.m_curveList = IwMath.NullIndex;
                    auxRef.m_isMarked = false;
                    auxRef.m_eNodeClass = IwNodeClassType.Unknown;
                    auxRef.m_surface = null;
                    auxRef.m_face = null;

                    auxRef.m_chordHeightSatisfied = true;
                    auxRef.m_angleTolSatisfied = true;

                    auxRef.m_UVDomain.SetMinMax(new IwVector2d(u_min, v_min),
                        new IwVector2d(u_min + deltaU, v_min + deltaV));
                    auxRef.m_patchIndex = m_patchMgr.Size;
                    IwAnalyticPatchRef/*pointer*/ pPatch = new IwAnalyticPatchRef();
                    m_patchMgr.Add(pPatch);
                    m_auxMgr.Add(auxRef);
                    m_tree.m_nodes.Add(nodeRef);
                    rNodes.Add(m_tree.m_nodes.Size - 1);

                    v_min += deltaV;
                }

                // Each u column must produce exactly numVSpans cells, or the u-major index rule no
                // longer holds.
                IwAssert.IsTrue(vCount == m_numVSpans);

                u_min += deltaU;
            }

            pAS.CalculateCacheBoundingBoxes(this, true, false, false);
        }

        /// <summary>
        /// Only the B-spline and offset builds create m_subdivisionSurfaces, so this tells a
        /// subdivision tree apart from an analytic grid.
        /// </summary>
        public bool IsUsingSubdivisionTree()
        {
            if (m_subdivisionSurfaces != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a subdivision tree for a B-spline surface: a single root covering the natural
        /// domain, holding a copy of the surface and patch 0, is refined by SubdivideToTolerances.
        /// The copy is needed because SubdivideNode disposes the piece it splits, and that piece
        /// must not be the cache's own surface.
        /// </summary>
        public void BuildTreeWithSubdivision(IwBSplineSurface pBSS)
        {
            // Create root node with all input knots
            IwTreeRef<int> pTree = new IwTreeRef<int>(this);

            IwTreeNodeRef<int> pRootNode = default(IwTreeNodeRef<int>);
            // The top node is 0, the first node added to the new tree.
            pTree.TopNode = pTree.m_nodes.Size;

            pRootNode.m_parent = IwMath.NullIndex;
            pRootNode.m_child1 = pRootNode.m_child2 = IwMath.NullIndex;

            IwAuxDataRef auxData = default(IwAuxDataRef);
            // The root's aux index is m_auxMgr.Size, which is zero after BuildTree's reset; its
            // default patch index of 0 matches the patch added below.
            pRootNode.m_data = m_auxMgr.Size;
            pRootNode.m_eAuxDataType = IwAuxDataType.AuxData;
            auxData.m_vertexList = IwMath.NullIndex;
            auxData.m_curveList = IwMath.NullIndex;
            auxData.m_isMarked = false;
            auxData.m_eNodeClass = IwNodeClassType.Unknown;
            auxData.m_chordHeightSatisfied = false;
            auxData.m_angleTolSatisfied = false;
            auxData.m_UVDomain = pBSS.NaturalUVDomain;

            IwBSplineSurface pCacheBSS = new IwBSplineSurface(pBSS);
            if (m_subdivisionSurfaces == null)
                m_subdivisionSurfaces = new HashSet<IwSurface>();
            m_subdivisionSurfaces.Add(pCacheBSS);
            auxData.m_surface = pCacheBSS;
            auxData.m_face = null;

            AddAux(auxData);
            pRootNode.m_tree = pTree;
            pTree.m_nodes.Add(pRootNode);
            // m_tree is assigned before refining because SubdivideNode and TestAgainstTolerances
            // go through the Tree property, which would start another build while m_tree is null.
            m_tree = pTree;
            IwSubDividedPatchRef/*pointer*/ pPatch = new IwSubDividedPatchRef(this, 0, 0);
            m_patchMgr.Add(pPatch);

            SubdivideToTolerances(pTree, pTree.TopNode, false, false);

            // A root that was never split still gets a box, computed from pBSS.
            if (pTree.m_nodes.Size == 1)
            {
                IwExtent3d newExtent = new IwExtent3d();
                pBSS.CalculateBoundingBox(ref newExtent);
                pTree.SetNodeBBox(0, newExtent);
            }
        }

        /// <summary>
        /// Moves a set of nodes up one level. For each node whose sibling is also in curNodes, the
        /// parent's box becomes the union of both children's boxes and the parent is added to
        /// rUpNodes once. A node whose sibling is missing is carried over unchanged. Example: {4,
        /// 5, 6}, where 4 and 5 share parent 8 and 6's sibling is absent, gives {8, 6}.
        /// </summary>
        private IwStatus FindUpLevelNodesAndBuildBoxes(
            IwTreeRef<int> pTree,
            IwTArray<int>/*reference*/ curNodes,
            IwTArray<int>/*reference*/ rUpNodes)
        {
            rUpNodes.ReSet();
            HashSet<int/*IwTreeNodeRef* */> curNodeRefs = new HashSet<int>();
            for (int i = 0; i < curNodes.Size; i++)
            {
                curNodeRefs.Add(curNodes[i]);
            }

            // Records children already merged, so the second sibling does not add the parent a
            // second time.
            HashSet<int/*IwTreeNodeRef* */> added = new HashSet<int/*IwTreeNodeRef* */>();
            for (int i = 0; i < curNodes.Size; i++)
            {
                int curNode = curNodes[i];
                if (!added.Contains(curNode))
                {
                    int parentId = pTree.GetParentOfNode(curNode);
                    int child1 = pTree.GetChild1OfNode(parentId);
                    int child2 = pTree.GetChild2OfNode(parentId);
                    if (!curNodeRefs.Contains(child1) || !curNodeRefs.Contains(child2))
                    {
                        // parent not completed set yet
                        // leave in in current list
                        rUpNodes.Add(curNode);
                    }
                    else
                    {
                        IwExtent3d newBox = new IwExtent3d();
                        newBox.Init();
                        if (child1 != IwMath.NullIndex)
                        {
                            if (!added.Contains(child1))
                            {
                                added.Add(child1);
                            }
                            newBox.Union(pTree.GetChild1BBox(parentId), ref newBox);
                        }
                        if (child2 != IwMath.NullIndex)
                        {
                            if (!added.Contains(child2))
                            {
                                added.Add(child2);
                            }
                            newBox.Union(pTree.GetChild2BBox(parentId), ref newBox);
                        }

                        pTree.SetNodeBBox(parentId, newBox);
                        rUpNodes.Add(parentId);
                    }
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Refines an offset-surface tree in three passes: nodes are split from a stack until the
        /// tolerances hold, every leaf then gets a bicubic Bezier approximation and its box, and
        /// finally the interior boxes are filled bottom-up. Nodes carry no surface pieces while
        /// splitting, so they are tested with hasNodeSurface false and measured on m_surface over
        /// their UV domain.
        /// </summary>
        private IwStatus SubdivideSurfaceToTolerances(IwTreeRef<int> pTree, int pNode)
        {
            HashSet<int> treePairs = new HashSet<int>();

            IwTArray<int> queueUp = new IwTArray<int>();
            bool markedLeaf = false;
            queueUp.Add(pNode);
            treePairs.Add(pNode);
            int count = 0;

            // The loop ends when the stack is empty. Each popped node that fails chord height or
            // angle and gets a direction is split, and both children are pushed.
            while (!markedLeaf)
            {
                if (queueUp.Size == 0)
                {
                    break;
                }
                ++count;
                int currentNode = queueUp.LastElement;
                queueUp.RemoveLast();
                bool chordHeightSatisfied = false;
                bool angleTolSatisfied = false;
                IwSurfaceSubdivisionType reSubDir;
                // Fresh flags per node: nothing is inherited, so every node is measured against
                // both tolerances.
                TestAgainstTolerances(pTree, currentNode,
                    ref chordHeightSatisfied, ref angleTolSatisfied,
                    out reSubDir, false);
                if (!chordHeightSatisfied || !angleTolSatisfied)
                {
                    if (reSubDir != IwSurfaceSubdivisionType.None)
                    {
                        IwSrfParamType direction = IwSrfParamType.UDirection;
                        if (reSubDir == IwSurfaceSubdivisionType.VDirection)
                        {
                            direction = IwSrfParamType.VDirection;
                        }
                        // does not copy curves
                        SubdivideNode(currentNode, direction, false, true);
                        int child1 = pTree.GetChild1OfNode(currentNode);
                        int child2 = pTree.GetChild2OfNode(currentNode);
                        if (treePairs.Contains(child1))
                        {
                            return IwStatus.Error;
                        }
                        queueUp.Add(child1);
                        if (treePairs.Contains(child2))
                        {
                            return IwStatus.Error;
                        }
                        queueUp.Add(child2);
                    }

                }
            }

            // Each leaf's aux record is read, given a new Bezier surface and written back, because
            // IwAuxDataRef is copied by value.
            IwTArray<int> leaves = new IwTArray<int>();
            pTree.GetLeafNodes(leaves);
            for (int i = 0; i < leaves.Size; i++)
            {
                int leaf = leaves[i];
                int auxIndex = pTree.GetNodeData(leaf);
                IwAuxDataRef auxData = m_auxMgr[auxIndex];
                IwExtent2d nodeDomain = auxData.m_UVDomain;
                IwNurbsSurface bezSur = null;
                my_compute_bezier_approximation_ref(Surface, nodeDomain, out bezSur);

                IwBSplineSurface bezierSurface = new IwBSplineSurface(bezSur);
                auxData.m_surface = bezierSurface;
                m_auxMgr[auxIndex] = auxData;
                IwExtent3d newExtent = new IwExtent3d();
                bezierSurface.CalculateBoundingBox(ref newExtent);
                pTree.SetNodeBBox(leaf, newExtent);
            }

            queueUp.ReSet();
            int startNode = pTree.TopNode;

            queueUp.Add(startNode);

            // Bottom-up box pass using a stack that keeps a node until both children have boxes. A
            // child whose box diagonal is at most ZeroTolerance is treated as not yet filled and
            // is pushed; once both children are filled, their union becomes the node's box and the
            // node is popped. Leaves are popped at once, since their boxes came from the Bezier
            // pieces.
            markedLeaf = false;
            while (!markedLeaf)
            {
                if (queueUp.Size == 0)
                {
                    break;
                }
                int currentNode = queueUp.LastElement;
                int child1 = pTree.GetChild1OfNode(currentNode);
                int child2 = pTree.GetChild2OfNode(currentNode);
                if (child1 == IwMath.NullIndex && child2 == IwMath.NullIndex)
                {
                    queueUp.RemoveLast();
                    continue;
                }
                IwExtent3d node1Box = pTree.GetChild1BBox(currentNode);
                IwExtent3d node2Box = pTree.GetChild2BBox(currentNode);
                double node1Diag = node1Box.DiagonalVector.Length();
                double node2Diag = node2Box.DiagonalVector.Length();
                if (node1Diag <= IwMath.ZeroTolerance || node2Diag <= IwMath.ZeroTolerance)
                {
                    if (node1Diag <= IwMath.ZeroTolerance)
                    {
                        queueUp.Add(child1);
                    }
                    if (node2Diag <= IwMath.ZeroTolerance)
                    {
                        queueUp.Add(child2);
                    }
                    continue;
                }
                IwExtent3d parentBox = new IwExtent3d();
                parentBox.Init();
                parentBox.Union(node1Box, ref parentBox);
                parentBox.Union(node2Box, ref parentBox);
                pTree.SetNodeBBox(currentNode, parentBox);
                queueUp.RemoveLast();
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Uses the same root setup as BuildTreeWithSubdivision, but the root has no surface piece.
        /// Creating m_subdivisionSurfaces marks the tree as a subdivision tree for
        /// IsUsingSubdivisionTree. Refinement and boxes come from SubdivideSurfaceToTolerances.
        /// </summary>
        public void BuildTreeWithSubdivisionForOffsetSurface(IwSurface pOffSrf)
        {
            // Create root node with all input knots
            IwTreeRef<int> pTree = new IwTreeRef<int>(this);
            if (!(pOffSrf is IwOffsetSurface))
            {
                IwAssert.Fails();
            }
            IwTreeNodeRef<int> pRootNode = default(IwTreeNodeRef<int>);
            pTree.TopNode = pTree.m_nodes.Size;

            pRootNode.m_parent = IwMath.NullIndex;
            pRootNode.m_child1 = pRootNode.m_child2 = IwMath.NullIndex;

            IwAuxDataRef auxData = default(IwAuxDataRef);
            pRootNode.m_data = m_auxMgr.Size;
            pRootNode.m_eAuxDataType = IwAuxDataType.AuxData;
            auxData.m_vertexList = IwMath.NullIndex;
            auxData.m_curveList = IwMath.NullIndex;
            auxData.m_isMarked = false;
            auxData.m_eNodeClass = IwNodeClassType.Unknown;
            auxData.m_chordHeightSatisfied = false;
            auxData.m_angleTolSatisfied = false;
            auxData.m_UVDomain = pOffSrf.NaturalUVDomain;

            if (m_subdivisionSurfaces == null)
                m_subdivisionSurfaces = new HashSet<IwSurface>();
            auxData.m_surface = null;
            auxData.m_face = null;
            AddAux(auxData);
            pRootNode.m_tree = pTree;
            pTree.m_nodes.Add(pRootNode);
            m_tree = pTree;
            IwSubDividedPatchRef/*pointer*/ pPatch = new IwSubDividedPatchRef(this, 0, 0);
            m_patchMgr.Add(pPatch);

            SubdivideSurfaceToTolerances(pTree, pTree.TopNode);
        }

        /// <summary>
        /// Chooses the subdivision build by surface kind, and each build replaces the tree created
        /// here with its own. For a surface that is neither kind, the tree is left as created, with
        /// no nodes added here.
        /// </summary>
        public virtual void BuildTreeBase(IwTArray<int>/*reference*/ rNodes)
        {
            m_tree = new IwTreeRef<int>(this);
            IwSurfaceCacheRef pSurfaceCache = this;
            IwTreeRef<int> pTree = pSurfaceCache.m_tree;
            IwAssert.IsTrue(pSurfaceCache != null);
            if (m_surface is IwBSplineSurface)
            {
                IwBSplineSurface bss = m_surface as IwBSplineSurface;
                BuildTreeWithSubdivision(bss);
            }
            else if (m_surface is IwOffsetSurface)
            {
                IwOffsetSurface off = m_surface as IwOffsetSurface;
                BuildTreeWithSubdivisionForOffsetSurface(off);
            }
        }

        /// <summary>
        /// Pairs the analytic grid level by level until one node is left. Each pass joins
        /// neighbours along one direction into new BezierSurfaceHead nodes whose box and UV domain
        /// are unions of their two children, and halves that grid size, rounding up; an odd last
        /// row or column is carried over. Example: a 3 × 2 grid joined in V gives 3 × 1, then 2 × 1
        /// with the third entry carried, then 1 × 1, which becomes TopNode.
        /// </summary>
        public virtual void BuildTreeTop(IwTArray<int>/*reference*/ rNodes)
        {
            IwSurfaceCacheRef pSurfaceCache = this;
            IwTreeRef<int> pTree = pSurfaceCache.m_tree;
            IwAssert.IsTrue(pSurfaceCache != null);
            int u_size = pSurfaceCache.m_numUSpans;
            int v_size = pSurfaceCache.m_numVSpans;
            IwTArray<int> nodes = new IwTArray<int>();
            nodes.Append(rNodes);
            IwTArray<int> temp = new IwTArray<int>();

            IwTArray<int> pToFill = nodes;
            IwTArray<int> pToRead = temp;

            while (u_size > 1 || v_size > 1)
            {
                IwSrfParamType eDir = IwSrfParamType.UDirection;
                if (u_size == 1)
                {
                    //
                    // odd lines
                    // - combine along Vdirection 1 at a time
                    // - eCombinedDomain = JustV
                    //
                    eDir = IwSrfParamType.VDirection;
                }
                else if (v_size == 1)
                {
                    //
                    // odd lines
                    // - combine along Udirection 1 at a time
                    // - eCombinedDomain = JustU
                    //
                    eDir = IwSrfParamType.UDirection;
                }
                else
                {
                    //
                    // even case
                    // - combine along the U line pair (U lines by V lines)
                    // - eCombinedDomain = BothUV
                    // - figure out which dir produces smaller node
                    //
                    int firstU0Node = pToFill[0];
                    // With both sizes above one, the first node joined with its v neighbour (index
                    // 1) is compared against the first node joined with its u neighbour (index
                    // v_size). The pass joins along V only when that gives the smaller box
                    // diagonal.
                    int secondU0Node = pToFill[1];
                    int nextV0Node = pToFill[v_size];
                    IwExtent3d candidateUBox = new IwExtent3d();
                    IwExtent3d candidateVBox = new IwExtent3d();
                    pTree.GetNodeBBox(firstU0Node).Union(pTree.GetNodeBBox(secondU0Node), ref candidateVBox);
                    pTree.GetNodeBBox(firstU0Node).Union(pTree.GetNodeBBox(nextV0Node), ref candidateUBox);

                    IwVector3d candidateUSize = candidateUBox.Max - candidateUBox.Min;
                    IwVector3d candidateVSize = candidateVBox.Max - candidateVBox.Min;

                    if (candidateVSize.LengthSquared() < candidateUSize.LengthSquared())
                        eDir = IwSrfParamType.VDirection;
                }

                // Entries are laid out u-major, so within column u_iter the v neighbours sit at
                // u_iter * v_size + v_iter - 1 and u_iter * v_size + v_iter.
                if (eDir == IwSrfParamType.VDirection)
                {
                    // combine along V line pairs
                    for (int u_iter = 0; u_iter < u_size; ++u_iter)
                    {
                        for (int v_iter = 1; v_iter < v_size; v_iter += 2)
                        {
                            int nodeData1 = pToFill[(u_iter) * (v_size) + v_iter - 1];
                            int nodeData2 = pToFill[(u_iter) * (v_size) + v_iter];
                            IwTreeNodeRef<int> headRef = default(IwTreeNodeRef<int>);
                            // The head's index is the node count before it is appended, and both
                            // children's parent links are set to that same value.
                            pToRead.Add(pTree.m_nodes.Size);
                            pTree.GetNodeBBox(nodeData1).Union(pTree.GetNodeBBox(nodeData2), ref headRef.m_boundingBox);
                            headRef.m_tree = pTree;
                            headRef.m_child1 = nodeData1;
                            headRef.m_child2 = nodeData2;
                            pTree.SetParentOfNode(nodeData1, pTree.m_nodes.Size);
                            pTree.SetParentOfNode(nodeData2, pTree.m_nodes.Size);
                            headRef.m_parent = IwMath.NullIndex;

                            IwAuxDataRef headData = default(IwAuxDataRef);
                            headRef.m_data = m_auxMgr.Size;
                            headRef.m_eAuxDataType = IwAuxDataType.BezierSurfaceHead;
                            int child1AuxData = pTree.GetNodeData(nodeData1);
                            int child2AuxData = pTree.GetNodeData(nodeData2);
                            // Heads record the direction they join, hold no surface piece, and
                            // start unmarked with class Unknown and with their tolerance flags
                            // unmet.
                            headData.m_eSplitDir = IwSrfParamType.VDirection;
                            GetAuxUVDomain(child1AuxData).Union(GetAuxUVDomain(child2AuxData), ref headData.m_UVDomain);
                            headData.m_isMarked = false;
                            headData.m_face = null;
                            headData.m_surface = null;
                            headData.m_eNodeClass = IwNodeClassType.Unknown;
                            headData.m_chordHeightSatisfied = false;
                            headData.m_angleTolSatisfied = false;
                            headData.m_vertexList = IwMath.NullIndex;
                            headData.m_curveList = IwMath.NullIndex;
                            AddAux(headData);
                            pTree.m_nodes.Add(headRef);
                        }

                        // An odd v count leaves the last node of each column without a partner,
                        // and that node moves up unchanged.
                        if (v_size % 2 == 1)
                            pToRead.Add(pToFill[(u_iter) * (v_size) + v_size - 1]);
                    }


                    // Example: a v_size of 5 becomes 3, made of two heads plus the carried node in
                    // each column.
                    v_size = (v_size + 1) / 2;
                    //
                    // combine v lines in pairs
                }
                else
                {
                    //
                    // combine u lines in pairs
                    for (int u_iter = 1; u_iter < u_size; u_iter += 2)
                    {
                        for (int v_iter = 0; v_iter < v_size; ++v_iter)
                        {
                            // U neighbours sit v_size apart: the entry at column u_iter - 1 and
                            // the entry at column u_iter with the same v.
                            int nodeData1 = pToFill[(u_iter - 1) * (v_size) + v_iter];
                            int nodeData2 = pToFill[(u_iter) * (v_size) + v_iter];
                            IwTreeNodeRef<int> headRef = default(IwTreeNodeRef<int>);

                            pToRead.Add(pTree.m_nodes.Size);
                            pTree.GetNodeBBox(nodeData1).Union(pTree.GetNodeBBox(nodeData2), ref headRef.m_boundingBox);
                            headRef.m_tree = pTree;
                            headRef.m_child1 = nodeData1;
                            headRef.m_child2 = nodeData2;
                            pTree.SetParentOfNode(nodeData1, pTree.m_nodes.Size);
                            pTree.SetParentOfNode(nodeData2, pTree.m_nodes.Size);
                            headRef.m_parent = IwMath.NullIndex;

                            IwAuxDataRef headData = default(IwAuxDataRef);
                            headRef.m_data = m_auxMgr.Size;
                            headRef.m_eAuxDataType = IwAuxDataType.BezierSurfaceHead;
                            int child1AuxData = pTree.GetNodeData(nodeData1);
                            int child2AuxData = pTree.GetNodeData(nodeData2);
                            headData.m_eSplitDir = IwSrfParamType.UDirection;
                            GetAuxUVDomain(child1AuxData).Union(GetAuxUVDomain(child2AuxData), ref headData.m_UVDomain);
                            headData.m_isMarked = false;
                            headData.m_face = null;
                            headData.m_surface = null;
                            headData.m_eNodeClass = IwNodeClassType.Unknown;
                            headData.m_chordHeightSatisfied = false;
                            headData.m_angleTolSatisfied = false;
                            headData.m_vertexList = IwMath.NullIndex;
                            headData.m_curveList = IwMath.NullIndex;
                            AddAux(headData);
                            pTree.m_nodes.Add(headRef);
                        }
                    }


                    // With an odd u count, the whole last column is carried over in v order, which
                    // keeps the next level u-major.
                    if (u_size % 2 == 1)
                    {
                        for (int v_iter = 0; v_iter < v_size; ++v_iter)
                        {
                            int index = (u_size - 1) * (v_size) + v_iter;
                            pToRead.Add(pToFill[index]);
                        }
                    }

                    u_size = (u_size + 1) / 2;
                    // construct new lines for v - pair already up
                }

                // pToRead now holds the new level and becomes pToFill for the next pass; the old
                // level's array is emptied and reused to receive the level after that.
                IwTArray<int> pTemp = pToFill;
                pToFill = pToRead;
                pToRead = pTemp;
                pToRead.ReSet();
            }

            // The single remaining node is the root; for a 1 × 1 grid the loop never runs and the
            // only leaf becomes the root.
            pTree.TopNode = pToFill[0];
        }

        /// <summary>
        /// Searches the alternative caches newest first. The first entry whose type, tolerances and
        /// user values match copies its curves into the given arrays, and the method returns true.
        /// </summary>
        public bool HasCachedCurves(IwAltSrfCacheType eSrfCacheType, double approxTol, double angleTol,
            IwVector3d? cpUserVec, bool? cpUserBool, int? cpUserLong,
            double? cpUserDouble, object cpUserPointer, IwTArray<IwCurve>/*pointer*/ pCopyOf3DCurvesInCache, IwTArray<IwCurve>/*pointer*/ pCopyOfUVCurvesInCache)
        {
            for (int iCache = 0; iCache < m_numAltCaches; iCache++)
            {
                if (m_apAltSrfCaches[iCache].MatchCache(eSrfCacheType, approxTol, angleTol,
                                                       cpUserVec, cpUserBool, cpUserLong,
                                                       cpUserDouble, cpUserPointer))
                {
                    m_apAltSrfCaches[iCache].GetCopyOfCurves(pCopyOf3DCurvesInCache, pCopyOfUVCurvesInCache);
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Inserts the new entry at slot 0 and shifts the others up one. When all slots are in use,
        /// the count is lowered first so the oldest entry in the last slot is overwritten. Example:
        /// with 5 entries, slots 3..0 move to 4..1 and the new entry takes slot 0.
        /// </summary>
        public void AddCurvesToCache(IwAltSrfCacheType eSrfCacheType, double approxTol, double angleTol,
                                           IwVector3d? cpUserVec, bool? cpUserBool, int? cpUserLong,
                                           double? cpUserDouble, object cpUserPointer, IwTArray<IwCurve>/*pointer*/ cp3DCurvesToCache, IwTArray<IwCurve>/*pointer*/ cpUVCurvesToCache)
        {

            if (m_numAltCaches > IwSurfaceCacheRef.IW_MAX_ALT_CACHES)
            {
                IwAssert.Fails();
            }

            if (m_numAltCaches == IwSurfaceCacheRef.IW_MAX_ALT_CACHES)
            {
                m_numAltCaches--;
            }

            // The shift runs from the top down, so no entry is overwritten before it has moved.
            for (int i = 0; i < m_numAltCaches; i++)
            {
                int iruc = m_numAltCaches - i - 1;
                m_apAltSrfCaches[iruc + 1] = m_apAltSrfCaches[iruc];
            }
            IwAltSrfCache pAltCache = new IwAltSrfCache(cp3DCurvesToCache, cpUVCurvesToCache,
                                                    eSrfCacheType, approxTol,
                                                    angleTol, cpUserVec,
                                                    cpUserBool, cpUserLong, cpUserDouble, cpUserPointer);
            m_apAltSrfCaches[0] = pAltCache;
            m_numAltCaches++;
        }

        public IwPatchBoundaryBoundingPlanes GetPatchBoundaryBoundingPlanes()
        {
            return m_boundingPlanes;
        }

        /// <summary>
        /// Builds a bicubic Bezier patch over uvDomain that matches the surface's position, first
        /// derivatives and twist at the four corners. Derivatives are multiplied by the domain
        /// width and height to rescale them to a unit parameter. Each corner's neighbouring control
        /// points then lie a third of the derivative away, and the inner point is completed from
        /// the twist divided by nine. The first index of the net steps along u.
        /// </summary>
        static private void my_compute_bezier_approximation_ref(IwSurface surface, IwExtent2d uvDomain,
                                                               out IwNurbsSurface bezierNurb)
        {
            IwVector3d[,] derivatives = new IwVector3d[2, 2];
            IwVector3d[,] netPoints = new IwVector3d[4, 4];
            IwVector2d diag = uvDomain.DiagonalVector;
            double unidimTol = 1e-6;

            surface.Evaluate(uvDomain.Min, 1, 1, true, true, false, derivatives);
            IwVector3d uOrigin = derivatives[0, 0];
            IwVector3d ddu;
            IwVector3d ddv;
            IwVector3d dduv;

            // At a singular corner, the derivatives there are not used. Instead they are sampled a
            // millionth of the domain inward along u and along v, and the two twist samples are
            // averaged.
            if (surface.IsSingularity(uvDomain.Min, out _))
            {
                IwVector2d uOriginUV = uvDomain.Min;
                IwVector2d uvPlusOffsetU = new IwVector2d(uOriginUV.x + diag.x * unidimTol, uOriginUV.y);
                IwVector2d uvPlusOffsetV = new IwVector2d(uOriginUV.x, uOriginUV.y + diag.y * unidimTol);

                surface.Evaluate(uvPlusOffsetU, 1, 1, true, true, false, derivatives);
                ddu = derivatives[1, 0] * diag.x;
                dduv = derivatives[1, 1] * diag.x * diag.y;

                surface.Evaluate(uvPlusOffsetV, 1, 1, true, true, false, derivatives);
                ddv = derivatives[0, 1] * diag.y;
                dduv = (dduv + derivatives[1, 1] * diag.x * diag.y) / 2.0;
            }
            else
            {
                ddu = derivatives[1, 0] * diag.x;
                ddv = derivatives[0, 1] * diag.y;
                dduv = derivatives[1, 1] * diag.x * diag.y;
            }

            // Corner (umin, vmin): P10 = P00 + Du/3, P01 = P00 + Dv/3, and P11 = P10 + P01 - P00 +
            // Duv/9.
            netPoints[0, 0] = uOrigin;
            IwVector3d cp0u = uOrigin + ddu / 3.0;
            netPoints[1, 0] = cp0u;
            IwVector3d cp0v = uOrigin + ddv / 3.0;
            netPoints[0, 1] = cp0v;
            IwVector3d cp1u1v = cp0u + cp0v - uOrigin + dduv / 9.0;
            netPoints[1, 1] = cp1u1v;

            surface.Evaluate(uvDomain.Max, 1, 1, true, true, false, derivatives);
            IwVector3d uUornMaxV = derivatives[0, 0];

            IwVector3d del_1_1;
            IwVector3d del_1_2;
            IwVector3d cpuMax_v;

            if (surface.IsSingularity(uvDomain.Max, out _))
            {
                IwVector2d uMax = uvDomain.Max;
                IwVector2d uvMinOffsetU = new IwVector2d(uMax.x - diag.x * unidimTol, uMax.y);
                IwVector2d uvMinOffsetV = new IwVector2d(uMax.x, uMax.y - diag.y * unidimTol);

                surface.Evaluate(uvMinOffsetU, 1, 1, true, true, false, derivatives);
                ddu = derivatives[1, 0] * diag.x;
                dduv = derivatives[1, 1] * diag.x * diag.y;

                surface.Evaluate(uvMinOffsetV, 1, 1, true, true, false, derivatives);

                ddv = derivatives[0, 1] * diag.y;
                dduv = (dduv + derivatives[1, 1] * diag.x * diag.y) / 2.0;
            }
            else
            {
                ddu = derivatives[1, 0] * diag.x;
                ddv = derivatives[0, 1] * diag.y;
                dduv = derivatives[1, 1] * diag.x * diag.y;
            }
            // Corner (umax, vmax): the neighbours lie a third of a derivative backwards, and P22 =
            // P23 + P32 - P33 + Duv/9.
            netPoints[3, 3] = uUornMaxV;
            del_1_1 = uUornMaxV - ddu / 3.0;
            netPoints[2, 3] = del_1_1;
            del_1_2 = uUornMaxV - ddv / 3.0;
            netPoints[3, 2] = del_1_2;
            cpuMax_v = del_1_1 + del_1_2 - uUornMaxV + dduv / 9.0;
            netPoints[2, 2] = cpuMax_v;

            // Corner (umax, vmin): u steps backwards and v forwards, so the twist term enters P21
            // with a minus sign.
            surface.Evaluate(uvDomain.Evaluate(1.0, 0.0), 1, 1, true, true, false, derivatives);
            IwVector3d origV = derivatives[0, 0];
            IwVector3d cpV_p2u_m1v;
            IwVector3d cpV_m1u_p2v;

            if (surface.IsSingularity(uvDomain.Evaluate(1.0, 0.0), out _))
            {
                IwVector2d uvSingularity = uvDomain.Evaluate(1.0, 0.0);
                IwVector2d uvMinOffsetU = new IwVector2d(uvSingularity.x - diag.x * unidimTol, uvSingularity.y);
                IwVector2d uvPlusOffsetV = new IwVector2d(uvSingularity.x, uvSingularity.y + diag.y * unidimTol);

                surface.Evaluate(uvMinOffsetU, 1, 1, true, true, false, derivatives);
                ddu = derivatives[1, 0] * diag.x;
                dduv = derivatives[1, 1] * diag.x * diag.y;

                surface.Evaluate(uvPlusOffsetV, 1, 1, true, true, false, derivatives);

                ddv = derivatives[0, 1] * diag.y;
                dduv = (dduv + derivatives[1, 1] * diag.x * diag.y) / 2.0;
            }
            else
            {
                ddu = derivatives[1, 0] * diag.x;
                ddv = derivatives[0, 1] * diag.y;
                dduv = derivatives[1, 1] * diag.x * diag.y;
            }
            netPoints[3, 0] = origV;
            cpV_p2u_m1v = origV - ddu / 3.0;
            netPoints[2, 0] = cpV_p2u_m1v;
            cpV_m1u_p2v = origV + ddv / 3.0;
            netPoints[3, 1] = cpV_m1u_p2v;
            IwVector3d cpV_m1u_m1v = cpV_p2u_m1v + cpV_m1u_p2v - origV - dduv / 9.0;
            netPoints[2, 1] = cpV_m1u_m1v;

            // Corner (umin, vmax): u steps forwards and v backwards, so the twist term again
            // enters with a minus sign.
            surface.Evaluate(uvDomain.Evaluate(0.0, 1.0), 1, 1, true, true, false, derivatives);
            IwVector3d origU = derivatives[0, 0];
            IwVector3d cpU_p1u_m2v;
            IwVector3d cpU_m1u_p1v;

            if (surface.IsSingularity(uvDomain.Evaluate(0.0, 1.0), out _))
            {
                IwVector2d uvSingularity = uvDomain.Evaluate(0.0, 1.0);
                IwVector2d uvPlusOffsetU = new IwVector2d(uvSingularity.x + diag.x * unidimTol, uvSingularity.y);
                IwVector2d uvMinOffsetV = new IwVector2d(uvSingularity.x, uvSingularity.y - diag.y * unidimTol);

                surface.Evaluate(uvPlusOffsetU, 1, 1, true, true, false, derivatives);
                ddu = derivatives[1, 0] * diag.x;
                dduv = derivatives[1, 1] * diag.x * diag.y;

                surface.Evaluate(uvMinOffsetV, 1, 1, true, true, false, derivatives);

                ddv = derivatives[0, 1] * diag.y;
                dduv = (dduv + derivatives[1, 1] * diag.x * diag.y) / 2.0;
            }
            else
            {
                ddu = derivatives[1, 0] * diag.x;
                ddv = derivatives[0, 1] * diag.y;
                dduv = derivatives[1, 1] * diag.x * diag.y;
            }
            netPoints[0, 3] = origU;
            cpU_p1u_m2v = origU + ddu / 3.0;
            netPoints[1, 3] = cpU_p1u_m2v;
            cpU_m1u_p1v = origU - ddv / 3.0;
            netPoints[0, 2] = cpU_m1u_p1v;
            IwVector3d cpU_m1u_m1v = cpU_p1u_m2v + cpU_m1u_p1v - origU - dduv / 9.0;
            netPoints[1, 2] = cpU_m1u_m1v;

            IwNurbsSurface bezierPatch;
            IwNurbsSurface.CreateControlPointSurface(4, 4, netPoints, out bezierPatch);
            // Reparameterizes the patch onto uvDomain, so it is evaluated with the same parameters
            // as the surface region it approximates.
            bezierPatch.EditParameterization(uvDomain);
            bezierNurb = bezierPatch;
        }

        /// <summary>
        /// Debug drawing of one node. For analytic, head and aux nodes it marks boundary midpoints
        /// according to the patch's side continuity, then draws the four iso lines of the domain
        /// shrunk by iShrinkPercent percent on each side. For other kinds except Bezier surfaces it
        /// draws the UV rectangle and a second rectangle in the node's class colour. In every case
        /// it then draws the surface point at the domain centre in the class colour.
        /// </summary>
        public void DrawNode(int iNodeIndex, int iShrinkPercent)
        {
            IwSurfaceCacheRef pSurfaceCache = this;
            IwTreeRef<int> pTree = pSurfaceCache.Tree;
            int nodeData = pTree.GetNodeData(iNodeIndex);
            IwAuxDataRef auxData;
            IwVector3d pt;

            if (pTree.GetNodeAuxDataType(iNodeIndex) == IwAuxDataType.AnalyticSurface ||
                pTree.GetNodeAuxDataType(iNodeIndex) == IwAuxDataType.BezierSurfaceHead ||
                pTree.GetNodeAuxDataType(iNodeIndex) == IwAuxDataType.AuxData)
            {
                // Example: 1 percent on a domain 2 wide moves each u edge inward by 0.02.
                double factor = iShrinkPercent / 100.0;

                IwExtent2d uvDomain = new IwExtent2d(pSurfaceCache.GetAuxUVDomain(nodeData));

                int patchData = pSurfaceCache.GetAuxPatchIndex(nodeData);
                IwPatchRef pPatch = pSurfaceCache.m_patchMgr[patchData];
                if (pPatch != null)
                {
                    IwVector3d iso_pt;
                    if ((int)pPatch.m_eUCurveConts0 < 8)
                    {
                        m_surface.EvaluatePoint(uvDomain.Evaluate(0.0, 0.5), out iso_pt);
                        Gfx.Red();
                        iso_pt.Draw();
                        Gfx.Blue();
                    }
                    if ((int)pPatch.m_eUCurveConts1 < 8)
                    {
                        m_surface.EvaluatePoint(uvDomain.Evaluate(1.0, 0.5), out iso_pt);
                        Gfx.Red();
                        iso_pt.Draw();
                        Gfx.Blue();
                    }
                    if ((int)pPatch.m_eVCurveConts0 < 8)
                    {
                        m_surface.EvaluatePoint(uvDomain.Evaluate(0.5, 0.0), out iso_pt);
                        Gfx.Red();
                        iso_pt.Draw();
                        Gfx.Blue();
                    }
                    if ((int)pPatch.m_eVCurveConts1 < 8)
                    {
                        m_surface.EvaluatePoint(uvDomain.Evaluate(0.5, 1.0), out iso_pt);
                        Gfx.Red();
                        iso_pt.Draw();
                        Gfx.Blue();
                    }
                }

                double uExternalHeight = uvDomain.DiagonalVector.y;
                double uExternalWidth = uvDomain.DiagonalVector.x;

                IwVector2d uMin = uvDomain.Min;
                IwVector2d uMax = uvDomain.Max;
                uMin.x += factor * uExternalWidth;
                uMax.x -= factor * uExternalWidth;

                uMin.y += factor * uExternalHeight;
                uMax.y -= factor * uExternalHeight;
                IwExtent1d uInterval = new IwExtent1d(uMin.x, uMax.x);

                // Iso lines at the shrunk v limits are drawn over the shrunk u interval, then iso
                // lines at the shrunk u limits over the shrunk v interval; degenerate iso lines
                // are skipped.
                IwIsoCurve pIsoCurve = new IwIsoCurve(this.m_surface, IwSrfParamType.VDirection, uMin.y, true);
                if (!pIsoCurve.IsDegenerate())
                    pIsoCurve.DrawInterval(uInterval);
                pIsoCurve = new IwIsoCurve(this.m_surface, IwSrfParamType.VDirection, uMax.y, true);
                if (!pIsoCurve.IsDegenerate())
                    pIsoCurve.DrawInterval(uInterval);

                uInterval.SetMinMax(uMin.y, uMax.y);
                pIsoCurve = new IwIsoCurve(this.m_surface, IwSrfParamType.UDirection, uMin.x, true);
                if (!pIsoCurve.IsDegenerate())
                    pIsoCurve.DrawInterval(uInterval);
                pIsoCurve = new IwIsoCurve(this.m_surface, IwSrfParamType.UDirection, uMax.x, true);
                if (!pIsoCurve.IsDegenerate())
                    pIsoCurve.DrawInterval(uInterval);
            }
            else if (pTree.GetNodeAuxDataType(iNodeIndex) != IwAuxDataType.BezierSurface)
            {
                IwExtent2d uvDomain = pSurfaceCache.GetAuxUVDomain(nodeData);

                Gfx.Cyan();
                uvDomain.Draw();

                if (pSurfaceCache.GetAuxNodeClass(nodeData) == IwNodeClassType.Inside)
                {
                    Gfx.Green();
                }
                else if (pSurfaceCache.GetAuxNodeClass(nodeData) == IwNodeClassType.OnBoundary)
                {
                    Gfx.Red();
                }
                else
                {
                    Gfx.Blue();
                }

                uvDomain.ExpandRelative(-0.2);
                uvDomain.Draw();
            }

            // The class colour of the centre point comes from the node's aux record: red for
            // OnBoundary, green for Inside, cyan for Outside, and nothing is drawn for any other
            // class.
            auxData = m_auxMgr[nodeData];
            IwVector2d mid_UV = auxData.m_UVDomain.Evaluate(0.5, 0.5);
            m_surface.EvaluatePoint(mid_UV, out pt);

            if (auxData.m_eNodeClass == IwNodeClassType.OnBoundary)
            {
                GfxShortcuts.Red();
                pt.Draw();
                GfxShortcuts.Black();
            }
            else if (auxData.m_eNodeClass == IwNodeClassType.Inside)
            {
                Gfx.Green();
                pt.Draw();
                GfxShortcuts.Black();
            }
            else if (auxData.m_eNodeClass == IwNodeClassType.Outside)
            {
                Gfx.Cyan();
                pt.Draw();
                GfxShortcuts.Black();
            }
        }

        /// <summary>
        /// Draws every leaf in the tree's leaf order with a 1 percent shrink, changing the colour
        /// for each leaf; reading Tree builds the tree first if needed.
        /// </summary>
        public void Draw()
        {
            IwSurfaceCacheRef pSurfaceCache = this;
            IwTreeRef<int> pTree = pSurfaceCache.Tree;
            int iNodeIndex = pTree.GetFirstLeafNode();
            while (iNodeIndex != IwMath.NullIndex)
            {
                Gfx.ChangeCurrentColor();
                DrawNode(iNodeIndex, 1);
                iNodeIndex = pTree.GetNextLeafNode(iNodeIndex);
            }
        }

        /// <summary>
        /// Draws each leaf's UV rectangle in parameter space, in a new colour for each leaf.
        /// </summary>
        public void Draw2D()
        {
            IwSurfaceCacheRef pSurfaceCache = this;
            IwTreeRef<int> pTree = pSurfaceCache.Tree;
            int iNodeIndex = pTree.GetFirstLeafNode();
            while (iNodeIndex != IwMath.NullIndex)
            {
                Gfx.ChangeCurrentColor();
                int nodeData = pTree.GetNodeData(iNodeIndex);
                IwAuxDataRef auxData = m_auxMgr[nodeData];

                auxData.m_UVDomain.Draw();
                iNodeIndex = pTree.GetNextLeafNode(iNodeIndex);
            }
        }
    }
}
