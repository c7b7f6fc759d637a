/*
 * Builds and queries a binary tree of UV patches over one surface, used to split it into pieces
 * that meet chord-height, angle and size tolerances. The Tree getter builds the tree on first use
 * through BuildTree. Analytic surfaces get a regular span grid whose cells are merged pairwise up
 * to one root. B-spline and offset surfaces start from one root node that is split recursively
 * until TestAgainstTolerances asks for no more splits. Each tree node's data value indexes an
 * auxiliary entry (UV domain, class, mark, surface piece, list heads, patch index), which in turn
 * holds an index into the patch array, so these arrays must grow in step. The class also keeps a
 * small newest-first cache of curve sets keyed by tolerances and user values, and a cache of the
 * four boundary iso-curves.
 */
using System;
using System.Collections.Generic;
using A;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Surface
{
	public class IwSurfaceCacheRef : IwCacheObj
	{
		/// <summary>
		/// Defaults to FasterTessellation; the constructor assigns the same value again.
		/// </summary>
		public IwTessPerformanceType TessellationPerformance
		{
			get;
			set;
		} = IwTessPerformanceType.FasterTessellation;

		/// <summary>
		/// Set once in the constructor from its tolerance arguments and read by
		/// TestAgainstTolerances and ComputeNetConstants; the private setter keeps outside code
		/// from replacing it later.
		/// </summary>
		internal TessellationTolerances Tolerances { get; private set; }

		public IwSurface Surface
		{
			get
			{
				return m_crSurface;
			}
		}

		public bool PointTestEnabled
		{
			get
			{
				return m_pointTestEnabled;
			}
			set
			{
				m_pointTestEnabled = value;
			}
		}

		public bool FaceWasModified
		{
			get
			{
				return m_faceWasModified;
			}
			set
			{
				m_faceWasModified = value;
			}
		}

		public bool HaveTrimmedSurfaceCache
		{
			get
			{
				return m_haveTrimmedSurfaceCache;
			}
			set
			{
				m_haveTrimmedSurfaceCache = value;
			}
		}

		/// <summary>
		/// Root of the patch tree. It is null until the Tree getter runs BuildTree, and is reset to
		/// null if building throws. Node data values index m_sAuxMgr.
		/// </summary>
		protected IwTreeRef<int> m_pTree;

		/// <summary>
		/// The surface actually cached may differ from crSurface: an offset surface with a zero
		/// offset is replaced by its base surface, so the tree is built and evaluated on the base.
		/// All tolerance arguments go into Tolerances. The tree itself is not built here but on
		/// first access to Tree.
		/// </summary>
		public IwSurfaceCacheRef(IwSurface crSurface, IwExtent2d crUVDomain, double dChordHeightTolerance, double dAngleTolerance, double dAspectRatio3D, double dMaxSideLength3D, double dMinSideLength3D, double dMinSideLengthRatioUV)
		{
			m_pTree = null;
			TessellationPerformance = IwTessPerformanceType.FasterTessellation;
			IwOffsetSurface offsetSurface = crSurface as IwOffsetSurface;
            if (offsetSurface != null)
            {
                // Offsets whose magnitude is below 1e-12 count as zero. For example, an offset of
                // 1e-13 is cached as its base surface, while 1e-6 keeps the offset surface and
                // later takes the approximated subdivision path.
                if (Math.Abs(offsetSurface.OffsetDistance) < 1e-12)
                {
                    // The extended base is preferred; the plain base surface is the fallback when
                    // no extended base exists.
                    m_crSurface = offsetSurface.GetExtendedBaseSurface();
                    if (m_crSurface == null)
                    {
                        m_crSurface = offsetSurface.BaseSurface;
                    }
                    // A base that is itself an offset surface is only reported through an
                    // assertion message, and construction carries on with it.
                    if (m_crSurface is IwOffsetSurface)
                    {
                        IwAssert.Message(A.ac.ij(10013));
                    }
                }
                else
                {
                    m_crSurface = crSurface;
                }

            }
            else
            {
                m_crSurface = crSurface;
            }
			// Argument order differs from this constructor's: the 3D aspect ratio moves to the
			// last position.
			Tolerances = new TessellationTolerances(dChordHeightTolerance, dAngleTolerance, dMaxSideLength3D, dMinSideLength3D, dMinSideLengthRatioUV, dAspectRatio3D);
			m_sUVDomain = crUVDomain;
			FaceWasModified = false;
			ProcessBoundaryCurvesFlag = true;
			PointTestEnabled = false;
			HaveTrimmedSurfaceCache = false;
			m_bFaceContainmentDone = false;
			// The default of 20 lies inside the 10 to 100 range that SetTrimSubdivisionFactor
			// enforces.
			m_dTrimSubdivisionFactor = 20.0;
			m_lSrfCacheIndex = 0;
			m_dStartFastSubdivisionAngleDeg = 30.0;
			m_bSwitchToFastSubdivision = false;
			m_pPatchBoundaryBoundingPlanes = new IwPatchBoundaryBoundingPlanes(crSurface, crUVDomain);
			m_pUContinuities = new IwTArray<IwContinuityType>();
			m_pVContinuities = new IwTArray<IwContinuityType>();
			// All four iso-curve slots start empty, so the first GetIsoBoundaryCurves call always
			// builds curves.
			m_pIsoBoundaryCurves[0] = null;
			m_pIsoBoundaryCurves[1] = null;
			m_pIsoBoundaryCurves[2] = null;
			m_pIsoBoundaryCurves[3] = null;
			// Every slot of the recent-curve cache starts empty; m_lSrfCacheIndex, at 0, says how
			// many slots are filled.
			for (int i = 0; i < m_lNumberRecentSurfaceCacheObjs; i++)
			{
				m_apRecentSurfaceCacheObjs[i] = null;
			}
			m_sAuxMgr = new IwTArray<IwAuxDataRef>();
			m_sPatchMgr = new IwTArray<IwPatchRef>();
			m_sControlPoints = new IwTArray<IwVector4d>();
			m_sKnots = new IwTArray<double>();
		}

		/// <summary>
		/// Releases owned resources once: IsDisposed is checked first and set last, so repeated
		/// calls return at once. Recent-curve cache entries are dropped without being disposed.
		/// Iso-boundary curves, the arrays, the tree and every subdivision surface piece are
		/// disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed)
			{
				return;
			}
			if (disposing)
			{
				m_apRecentSurfaceCacheObjs = null;
				m_crSurface = null;
				// The iso-boundary curves disposed here are the same objects that
				// GetIsoBoundaryCurves handed to its caller when it filled the cache.
				for (int i = 0; i < m_pIsoBoundaryCurves.Length; i++)
				{
					if (m_pIsoBoundaryCurves[i] != null)
					{
						m_pIsoBoundaryCurves[i].Dispose();
						m_pIsoBoundaryCurves[i] = null;
					}
				}
				m_pIsoBoundaryCurves = null;
				if (m_pPatchBoundaryBoundingPlanes != null)
				{
					m_pPatchBoundaryBoundingPlanes.Dispose();
					m_pPatchBoundaryBoundingPlanes = null;
				}
				if (m_pUContinuities != null)
				{
					m_pUContinuities.Dispose();
					m_pUContinuities = null;
				}
				if (m_pVContinuities != null)
				{
					m_pVContinuities.Dispose();
					m_pVContinuities = null;
				}
				if (m_sPatchMgr != null)
				{
					m_sPatchMgr.Dispose();
					m_sPatchMgr = null;
				}
				if (m_sAuxMgr != null)
				{
					m_sAuxMgr.Dispose();
					m_sAuxMgr = null;
				}
				if (m_pTree != null)
				{
					m_pTree.Dispose();
					m_pTree = null;
				}
				if (m_sVertexLists != null)
				{
					m_sVertexLists.Dispose();
					m_sVertexLists = null;
				}
				if (m_sCurveLists != null)
				{
					m_sCurveLists.Dispose();
					m_sCurveLists = null;
				}
				if (m_sControlPoints != null)
				{
					m_sControlPoints.Dispose();
					m_sControlPoints = null;
				}
				if (m_sKnots != null)
				{
					m_sKnots.Dispose();
					m_sKnots = null;
				}
				// m_sSubdivisionSurfaces holds each split piece created by SubdivideNode plus the
				// top-level B-spline copy, so their lifetime ends together with the cache.
				if (m_sSubdivisionSurfaces != null)
				{
					foreach (IwSurface subdivisionSurface in m_sSubdivisionSurfaces)
					{
						subdivisionSurface.Dispose();
					}
					m_sSubdivisionSurfaces.Clear();
					m_sSubdivisionSurfaces = null;
				}
			}
			base.Dispose(disposing);
			IsDisposed = true;
		}

		/// <summary>
		/// Searches the filled slots from newest (slot 0) to oldest and stops at the first whose
		/// MatchCache accepts the type, tolerances and user values. That entry's curves are copied
		/// into the two output arrays. Returns false and leaves the arrays untouched when no slot
		/// matches or the cache is empty.
		/// </summary>
		public bool HasCachedCurves(IwAltSrfCacheType eSrfCacheType, double dApproxTol, double dAngleTol, Nullable<IwVector3d> cpUserVec, Nullable<bool> cpUserBool, Nullable<int> cpUserLong, Nullable<double> cpUserDouble, object cpUserPointer, IwTArray<IwCurve> pCopyOf3DCurvesInCache, IwTArray<IwCurve> pCopyOfUVCurvesInCache)
		{
			for (int i = 0; i < m_lSrfCacheIndex; i++)
			{
				if (m_apRecentSurfaceCacheObjs[i].MatchCache(eSrfCacheType, dApproxTol, dAngleTol, cpUserVec, cpUserBool, cpUserLong, cpUserDouble, cpUserPointer))
				{
					m_apRecentSurfaceCacheObjs[i].GetCopyOfCurves(pCopyOf3DCurvesInCache, pCopyOfUVCurvesInCache);
					return true;
				}
			}
            return false;
		}

		/// <summary>
		/// Inserts a new entry at slot 0 and shifts older ones down, so the cache stays newest
		/// first and holds at most m_lNumberRecentSurfaceCacheObjs entries.
		/// </summary>
		public void AddCurvesToCache(IwAltSrfCacheType eSrfCacheType, double dApproxTol, double dAngleTol, Nullable<IwVector3d> cpUserVec, Nullable<bool> cpUserBool, Nullable<int> cpUserLong, Nullable<double> cpUserDouble, object cpUserPointer, IwTArray<IwCurve> cp3DCurvesToCache, IwTArray<IwCurve> cpUVCurvesToCache)
		{
			if (m_lSrfCacheIndex > m_lNumberRecentSurfaceCacheObjs)
			{
				IwAssert.Fails();
			}
			// With the cache full (5 of 5), the count drops to 4, so the shift below moves slots
			// 3..0 into 4..1 and overwrites the oldest entry in slot 4. The increment at the end
			// brings the count back to 5.
			if (m_lSrfCacheIndex == m_lNumberRecentSurfaceCacheObjs)
			{
				m_lSrfCacheIndex--;
			}
			// The shift runs from the back towards the front, so no entry is overwritten before it
			// has moved. For example, with 2 entries slot 1 goes to 2 first, then slot 0 goes to
			// 1.
			for (int i = 0; i < m_lSrfCacheIndex; i++)
			{
				int sourceSlot = m_lSrfCacheIndex - i - 1;
				m_apRecentSurfaceCacheObjs[sourceSlot + 1] = m_apRecentSurfaceCacheObjs[sourceSlot];
			}
			IwAltSrfCache iwAltSrfCache = new IwAltSrfCache(cp3DCurvesToCache, cpUVCurvesToCache, eSrfCacheType, dApproxTol, dAngleTol, cpUserVec, cpUserBool, cpUserLong, cpUserDouble, cpUserPointer);
			m_apRecentSurfaceCacheObjs[0] = iwAltSrfCache;
			m_lSrfCacheIndex++;
		}

		public IwPatchBoundaryBoundingPlanes GetPatchBoundaryBoundingPlanes()
		{
			return m_pPatchBoundaryBoundingPlanes;
		}

		/// <summary>
		/// True only when the cached surface is an offset surface. After the constructor's
		/// replacement, that means an offset of at least 1e-12, whose leaves get Bezier
		/// approximations in SubdivideOffsetSurfaceTree.
		/// </summary>
		public bool UsingApproximatedSubdivision()
		{
			if (Surface is IwOffsetSurface)
			{
				return true;
			}
			return false;
		}

		public IwExtent2d GetUVDomain()
		{
			return m_sUVDomain;
		}

		/// <summary>
		/// Appends the auxiliary entry and keeps m_sMinDomainSize as the per-axis minimum of every
		/// added entry's UV extent. For example, extents (0.5, 2) then (1, 0.25) leave (0.5, 0.25).
		/// Callers that build nodes read the new entry's index from m_sAuxMgr.Size before calling
		/// this.
		/// </summary>
		public void AddAux(IwAuxDataRef aux)
		{
			IwVector2d iwVector2d = aux.m_sUVDomain.DiagonalVector;
			if (iwVector2d.x < m_sMinDomainSize.x)
			{
				m_sMinDomainSize.x = iwVector2d.x;
			}
			if (iwVector2d.y < m_sMinDomainSize.y)
			{
				m_sMinDomainSize.y = iwVector2d.y;
			}
			m_sAuxMgr.Add(aux);
		}

		/// <summary>
		/// Indices in these accessors are auxiliary indices, not tree node indices; a node's
		/// auxiliary index is its data value (GetNodeData or m_pData).
		/// </summary>
		public IwExtent2d GetAuxUVDomain(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_sUVDomain;
		}

		public bool GetAuxIsMarked(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_bIsMarked;
		}

		public void SetAuxIsMarked(int auxIndex, bool bMarked)
		{
			m_sAuxMgr.DataArray[auxIndex].m_bIsMarked = bMarked;
		}

		/// <summary>
		/// Prepends curveList to the node's list. The pool forms singly linked chains through
		/// m_lNext, the head index sits in the node's auxiliary entry, and -1 ends a chain. The new
		/// head is the pool size before the Add, which is the index the entry receives. For
		/// example, adding A to an empty node gives A.next=-1 and head=0; adding B next gives
		/// B.next=0 and head=1.
		/// </summary>
		public void AddCurveListToNode(int nodeIndex, IwCurveListRef curveList)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			if (m_sCurveLists == null)
			{
				m_sCurveLists = new IwTArray<IwCurveListRef>();
			}
			curveList.m_lNext = m_sAuxMgr.DataArray[auxDataIndex].m_lCurveList;
			m_sAuxMgr.DataArray[auxDataIndex].m_lCurveList = m_sCurveLists.Size;
			m_sCurveLists.Add(curveList);
		}

		/// <summary>
		/// Same prepend scheme as AddCurveListToNode, using the vertex-list pool and the auxiliary
		/// entry's vertex-list head.
		/// </summary>
		public void AddVertexListToNode(int nodeIndex, IwVertexListRef vertexList)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			if (m_sVertexLists == null)
			{
				m_sVertexLists = new IwTArray<IwVertexListRef>();
			}
			vertexList.m_lNext = m_sAuxMgr.DataArray[auxDataIndex].m_lVertexList;
			m_sAuxMgr.DataArray[auxDataIndex].m_lVertexList = m_sVertexLists.Size;
			m_sVertexLists.Add(vertexList);
		}

		/// <summary>
		/// Walks the node's chain from its head and writes pool indices newest first; continuing
		/// the AddCurveListToNode example, the result is [1, 0]. The output is reset first, so a
		/// node with no lists returns empty.
		/// </summary>
		public void GetCurveListOfNode(int nodeIndex, IwTArray<int> sCurveListIndices)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			int curveListIndex = m_sAuxMgr.DataArray[auxDataIndex].m_lCurveList;
			sCurveListIndices.ReSet();
			while (curveListIndex != -1)
			{
				sCurveListIndices.Add(curveListIndex);
				curveListIndex = m_sCurveLists.DataArray[curveListIndex].m_lNext;
			}
		}

		/// <summary>
		/// Same walk as GetCurveListOfNode, over the vertex-list pool.
		/// </summary>
		public void GetVertexListOfNode(int nodeIndex, IwTArray<int> sVertexListIndices)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			int vertexListIndex = m_sAuxMgr.DataArray[auxDataIndex].m_lVertexList;
			sVertexListIndices.ReSet();
			while (vertexListIndex != -1)
			{
				sVertexListIndices.Add(vertexListIndex);
				vertexListIndex = m_sVertexLists.DataArray[vertexListIndex].m_lNext;
			}
		}

		public IwSurface GetAuxSurface(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_pSurface;
		}

		/// <summary>
		/// Used by SubdivideNode to clear a parent's surface once it has been split into two
		/// pieces.
		/// </summary>
		private void SetAuxSurface(int auxIndex, IwSurface pSurface)
		{
			m_sAuxMgr.DataArray[auxIndex].m_pSurface = pSurface;
		}

		/// <summary>
		/// Writes the split direction back into the stored entry. The subdivision methods set it on
		/// a local copy of the parent's entry, and this call is what makes it persist.
		/// </summary>
		private void SetAuxSplitDir(int auxIndex, IwSrfParamType eSplitDir)
		{
			m_sAuxMgr.DataArray[auxIndex].m_eSplitDir = eSplitDir;
		}

		public void SetAuxNodeClass(int auxIndex, IwNodeClassType nodeClassification)
		{
			m_sAuxMgr.DataArray[auxIndex].m_eNodeClass = nodeClassification;
		}

		public int GetAuxPatchIndex(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_lPatchIndex;
		}

		public IwNodeClassType GetAuxNodeClass(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_eNodeClass;
		}

		public IwAObject GetAuxFace(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_pFace;
		}

		public void SetAuxFace(int auxIndex, IwAObject pFace)
		{
			m_sAuxMgr.DataArray[auxIndex].m_pFace = pFace;
		}

		/// <summary>
		/// The index is a patch index. A patch of any other type fails an assertion and yields
		/// null, so callers must check for null.
		/// </summary>
		public IwAnalyticPatchRef GetAnalyticPatch(int anIndex)
		{
			IwAnalyticPatchRef iwAnalyticPatchRef = m_sPatchMgr.DataArray[anIndex] as IwAnalyticPatchRef;
			if (iwAnalyticPatchRef == null)
			{
				IwAssert.Message(A.ac.ij(9875));
				IwAssert.Fails();
				return null;
			}
			return iwAnalyticPatchRef;
		}

		/// <summary>
		/// Requires the node to carry a patch, which is asserted. The node's patch computes the
		/// pseudo box and receives both the node index and this cache.
		/// </summary>
		public IwPseudoBox GetNodePseudoBox(int nodeIndex)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			IwTreeNodeRef<int> iwTreeNodeRef2 = m_pTree.m_pNodes[nodeIndex];
			IwAssert.IsTrue(iwTreeNodeRef2.HasPatchRef());
			int auxPatchIndex = GetAuxPatchIndex(auxDataIndex);
			return m_sPatchMgr.DataArray[auxPatchIndex].GetPseudoBox(nodeIndex, this);
		}

		/// <summary>
		/// Asserts that the node type is one of the four patch-carrying types before asking the
		/// node's patch for its polar box.
		/// </summary>
		public IwPolarBox GetNodePolarBox(int nodeIndex)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			IwTreeNodeRef<int> iwTreeNodeRef2 = m_pTree.m_pNodes[nodeIndex];
			IwAuxDataType auxDataType = iwTreeNodeRef2.m_eAuxDataType;
			IwAssert.IsTrue(auxDataType == IwAuxDataType.AnalyticSurface || auxDataType == IwAuxDataType.BezierSurface || auxDataType == IwAuxDataType.BezierSurfaceHead || auxDataType == IwAuxDataType.AuxData);
			int auxPatchIndex = GetAuxPatchIndex(auxDataIndex);
			return m_sPatchMgr[auxPatchIndex].GetPolarBox(nodeIndex, this);
		}

		public IwAnalyticPatchRef GetNodeAnalyticPatch(int nodeIndex)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			int auxPatchIndex = GetAuxPatchIndex(auxDataIndex);
			return GetAnalyticPatch(auxPatchIndex);
		}

		/// <summary>
		/// Resolves the node index to its auxiliary entry, then to a patch index, then to the
		/// patch. SetNodePolarBox and SetNodePseudoBox store their boxes on this patch.
		/// </summary>
		public IwPatchRef GetNodePatch(int nodeIndex)
		{
			IwTreeNodeRef<int> iwTreeNodeRef = m_pTree.m_pNodes[nodeIndex];
			int auxDataIndex = iwTreeNodeRef.m_pData;
			int auxPatchIndex = GetAuxPatchIndex(auxDataIndex);
			return m_sPatchMgr.DataArray[auxPatchIndex];
		}

		public void SetNodePolarBox(int nodeIndex, IwPolarBox polarBox)
		{
			IwPatchRef nodePatch = GetNodePatch(nodeIndex);
			nodePatch.SetPolarBox(polarBox);
		}

		public void SetNodePseudoBox(int nodeIndex, IwPseudoBox pseudoBox)
		{
			IwPatchRef nodePatch = GetNodePatch(nodeIndex);
			nodePatch.SetPseudoBox(pseudoBox);
		}

		/// <summary>
		/// Clamps to the range 10..100: 150 becomes 100, 5 becomes 10, and 42 is kept as is.
		/// </summary>
		public void SetTrimSubdivisionFactor(double dSubdivisionFactor)
		{
			if (dSubdivisionFactor > 100.0)
			{
				m_dTrimSubdivisionFactor = 100.0;
				return;
			}
			if (dSubdivisionFactor < 10.0)
			{
				m_dTrimSubdivisionFactor = 10.0;
				return;
			}
			m_dTrimSubdivisionFactor = dSubdivisionFactor;
		}

		/// <summary>
		/// Wraps IwNURBSRef.compute_net_constants with one side effect. When that routine reports
		/// that the angle tolerance is too small to keep subdividing,
		/// m_dStartFastSubdivisionAngleDeg is overwritten with Tolerances.AngleInRadians.
		/// </summary>
		public void ComputeNetConstants(IwSurface pSurface, IwExtent2d pUVDomain, IwNurbsSurface cpSur, bool bDoChordHeight, bool bDoAngle, out double pdUChordHeight, out double pdVChordHeight, out double pdUAngleDeg, out double pdVAngleDeg)
		{
			bool pbStopSubdividingDueToSmallAngleTol = false;
			IwNURBSRef.compute_net_constants(pSurface, pUVDomain, cpSur, bDoChordHeight, bDoAngle, out pdUChordHeight, out pdVChordHeight, out pdUAngleDeg, out pdVAngleDeg, out pbStopSubdividingDueToSmallAngleTol);
			if (pbStopSubdividingDueToSmallAngleTol)
			{
				m_dStartFastSubdivisionAngleDeg = Tolerances.AngleInRadians;
			}
		}

		/// <summary>
		/// Depth-first walk from the top node that skips every subtree whose UV domain is disjoint
		/// from crUVDomain. For each overlapping leaf, it folds the leaf's UV extent into a
		/// per-axis minimum. Both components start at 1.7976931348623158e+307 and keep that value
		/// when no leaf overlaps. An inner node must have both children, which is asserted.
		/// </summary>
		public virtual void FindUVNodesMinSize(IwExtent2d crUVDomain, out IwVector2d minSize)
		{
			IwSurfaceCacheRef iwSurfaceCacheRef = this;
			minSize.x = 1.7976931348623158e+307;
			minSize.y = 1.7976931348623158e+307;
			// The scratch stack is thread-static: it is created once per thread and shared with
			// FindUVNodes. The loop pops until the stack is empty, so it is empty again on normal
			// return.
			if (IwSurfaceCacheRef.m_raFindUVNodes == null)
			{
				IwSurfaceCacheRef.m_raFindUVNodes = new IwTArray<int>(20);
			}
			IwTreeRef<int> tree = iwSurfaceCacheRef.Tree;
			int topNode = tree.TopNode;
			IwTArray<int> pStack = IwSurfaceCacheRef.m_raFindUVNodes;
			pStack.Add(topNode);
			while (pStack.Size > 0)
			{
				int nodeIndex = pStack.LastElement;
				pStack.RemoveLast();
				IwAuxDataType nodeAuxDataType = tree.GetNodeAuxDataType(nodeIndex);
				IwAssert.IsTrue(nodeAuxDataType == IwAuxDataType.AuxData || nodeAuxDataType == IwAuxDataType.BezierSurface || nodeAuxDataType == IwAuxDataType.BezierSurfaceHead || nodeAuxDataType == IwAuxDataType.AnalyticSurface);
				int nodeData = tree.GetNodeData(nodeIndex);
				IwExtent2d auxUVDomain = GetAuxUVDomain(nodeData);
				// Overlap is tested on every node, not only on leaves, so a non-overlapping inner
				// node prunes its whole subtree.
				if (!auxUVDomain.AreDisjoint(crUVDomain))
				{
					int child1OfNode = tree.GetChild1OfNode(nodeIndex);
					if (child1OfNode != -1)
					{
						int child2OfNode = tree.GetChild2OfNode(nodeIndex);
						pStack.Add(child1OfNode);
						IwAssert.IsTrue(child2OfNode != -1);
						pStack.Add(child2OfNode);
					}
					else
					{
						IwVector2d iwVector2d = auxUVDomain.DiagonalVector;
						if (iwVector2d.x < minSize.x)
						{
							minSize.x = iwVector2d.x;
						}
						if (iwVector2d.y < minSize.y)
						{
							minSize.y = iwVector2d.y;
						}
					}
				}
			}
		}

		/// <summary>
		/// Collects every node, inner or leaf, whose UV domain overlaps crUVDomain, in depth-first
		/// order. Each node is listed before its children. Because child1 is pushed before child2,
		/// the second child's subtree comes first. rNodes is reset first, so a domain that misses
		/// the root returns empty.
		/// </summary>
		public virtual void FindUVNodes(IwExtent2d crUVDomain, IwTArray<int> rNodes)
		{
			IwSurfaceCacheRef iwSurfaceCacheRef = this;
			rNodes.ReSet();
			if (IwSurfaceCacheRef.m_raFindUVNodes == null)
			{
				IwSurfaceCacheRef.m_raFindUVNodes = new IwTArray<int>(20);
			}
			IwTreeRef<int> tree = iwSurfaceCacheRef.Tree;
			int topNode = tree.TopNode;
			IwTArray<int> pStack = IwSurfaceCacheRef.m_raFindUVNodes;
			pStack.Add(topNode);
			while (pStack.Size > 0)
			{
				int nodeIndex = pStack.LastElement;
				pStack.RemoveLast();
				IwAuxDataType nodeAuxDataType = tree.GetNodeAuxDataType(nodeIndex);
				IwAssert.IsTrue(nodeAuxDataType == IwAuxDataType.AuxData || nodeAuxDataType == IwAuxDataType.BezierSurface || nodeAuxDataType == IwAuxDataType.BezierSurfaceHead || nodeAuxDataType == IwAuxDataType.AnalyticSurface);
				int nodeData = tree.GetNodeData(nodeIndex);
				if (!GetAuxUVDomain(nodeData).AreDisjoint(crUVDomain))
				{
					rNodes.Add(nodeIndex);
					int child1OfNode = tree.GetChild1OfNode(nodeIndex);
					if (child1OfNode != -1)
					{
						int child2OfNode = tree.GetChild2OfNode(nodeIndex);
						pStack.Add(child1OfNode);
						IwAssert.IsTrue(child2OfNode != -1);
						pStack.Add(child2OfNode);
					}
				}
			}
		}

		/// <summary>
		/// Resumable search over a caller-seeded stack. Each call pops until it finds an unmarked
		/// leaf whose class equals eNodeClassToFind and returns that node index, leaving the rest
		/// of rStack for the next call. A marked node prunes its subtree. Returns -1 once the stack
		/// is drained.
		/// </summary>
		public int FindUnmarkedLeafNode(IwNodeClassType eNodeClassToFind, IwTArray<int> rStack)
		{
			IwTreeRef<int> tree = Tree;
			while (rStack.Size > 0)
			{
				int nodeIndex = rStack.LastElement;
				rStack.RemoveLast();
				IwAuxDataType nodeAuxDataType = tree.GetNodeAuxDataType(nodeIndex);
				IwAssert.IsTrue(nodeAuxDataType == IwAuxDataType.AuxData || nodeAuxDataType == IwAuxDataType.BezierSurface || nodeAuxDataType == IwAuxDataType.BezierSurfaceHead || nodeAuxDataType == IwAuxDataType.AnalyticSurface);
				int nodeData = tree.GetNodeData(nodeIndex);
				if (!GetAuxIsMarked(nodeData))
				{
					int child1OfNode = tree.GetChild1OfNode(nodeIndex);
					if (child1OfNode != -1)
					{
						int child2OfNode = tree.GetChild2OfNode(nodeIndex);
						rStack.Add(child1OfNode);
						IwAssert.IsTrue(child2OfNode != -1);
						rStack.Add(child2OfNode);
					}
					else if (GetAuxNodeClass(nodeData) == eNodeClassToFind)
					{
						return nodeIndex;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// The base version accepts every point; PointTestEnabled is not consulted here.
		/// </summary>
		public virtual void PointTest(IwVector2d crUVPoint, out bool rbPointIsOk)
		{
			rbPointIsOk = true;
		}

		/// <summary>
		/// Not supported in the base class: it reports Unknown with no object and fails an
		/// assertion.
		/// </summary>
		public virtual void PointClassify(IwVector2d crUVPoint, out IwPointClassType eClassification, out object rpObjectInOrOn)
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
			get
			{
				return m_sPatchMgr.Size;
			}
		}

		public int NumberUSpans
		{
			get
			{
				return m_lNumUSpans;
			}
		}

		public int NumberVSpans
		{
			get
			{
				return m_lNumVSpans;
			}
		}

		/// <summary>
		/// The tree is built the first time it is used. Any failure while building gives null.
		/// The build is locked: a cache shared by several threads hands none of them a tree that
		/// another one is still building.
		/// </summary>
		public IwTreeRef<int> Tree
		{
			get
			{
				lock (this)
				{
					// The build runs inside the lock, so other threads locking this instance wait
					// for it. If it throws, m_pTree is reset so the next access retries the build,
					// and the exception propagates to the caller.
					if (m_pTree == null)
					{
						try
						{
							BuildTree();
							return m_pTree;
						}
						catch
						{
							m_pTree = null;
							throw;
						}
					}
					return m_pTree;
				}
			}
		}

		/// <summary>
		/// Takes the first and last control points in each direction as the four corners, ordered
		/// (u0,v0), (u1,v0), (u1,v1), (u0,v1), and returns the surface's natural domain as the
		/// output domain.
		/// </summary>
		public void GetCorners(IwNurbsSurface pSurface, IwExtent2d crUVDomain, out IwVector3d rU0V0Point, out IwVector3d rU1V0Point, out IwVector3d rU1V1Point, out IwVector3d rU0V1Point, out IwExtent2d rUVDomain)
		{
			rU0V0Point = pSurface.GetControlPoint(0, 0);
			rU1V0Point = pSurface.GetControlPoint(pSurface.NumUCtrlPts - 1, 0);
			rU1V1Point = pSurface.GetControlPoint(pSurface.NumUCtrlPts - 1, pSurface.NumVCtrlPts - 1);
			rU0V1Point = pSurface.GetControlPoint(0, pSurface.NumVCtrlPts - 1);
			rUVDomain = pSurface.NaturalUVDomain;
		}

		/// <summary>
		/// Adds a solver start for each corner of a B-spline surface that lies within
		/// dDistanceTolerance of crTestPoint. It applies only when crUVDomain matches the surface's
		/// natural domain within 1e-12 at both min and max. In every other case, including
		/// non-B-spline surfaces, nothing is added.
		/// </summary>
		public void SolveCorners(IwGlobalSolverRef globalSolver, IwExtent2d crUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, double dDistanceTolerance)
		{
			IwVector3d iwVector3d = default(IwVector3d);
			IwVector3d iwVector3d2 = default(IwVector3d);
			IwVector3d iwVector3d3 = default(IwVector3d);
			IwVector3d iwVector3d4 = default(IwVector3d);
			IwExtent2d iwExtent2d = default(IwExtent2d);
			IwBSplineSurface iwBSplineSurface = Surface as IwBSplineSurface;
			if (iwBSplineSurface != null)
			{
				GetCorners(iwBSplineSurface.NurbPointer, crUVDomain, out iwVector3d, out iwVector3d2, out iwVector3d3, out iwVector3d4, out iwExtent2d);
				IwVector2d crOtherPoint = crUVDomain.Min;
				if (crOtherPoint.DistanceBetween(iwExtent2d.Min) > 1e-12)
				{
					return;
				}
				crOtherPoint = crUVDomain.Max;
				if (crOtherPoint.DistanceBetween(iwExtent2d.Max) > 1e-12)
				{
					return;
				}
				// Each solution added carries the corner's UV as its start and the 3D distance as
				// its value, and is inserted ranked by that value. For example, corners at
				// distances 0.2 and 0.05 under a tolerance of 0.5 are both added.
				double distance = crTestPoint.DistanceBetween(iwVector3d);
				if (distance < dDistanceTolerance)
				{
					IwSolution sSolution = default(IwSolution);
					sSolution.m_apObjects[0] = iwBSplineSurface;
					sSolution.m_lNumObjects = 1;
					sSolution.m_lNumVariables = 2;
					sSolution.m_eSolutionType = IwSolutionType.SingleValue;
					sSolution.m_vStart[0] = iwExtent2d.Min.x;
					sSolution.m_vStart[1] = iwExtent2d.Min.y;
					sSolution.m_vStart.m_dSolutionValue = distance;
					globalSolver.AddSortedSolution(sSolution, IwSortKeyType.BySolutionValue);
				}
				distance = crTestPoint.DistanceBetween(iwVector3d2);
				if (distance < dDistanceTolerance)
				{
					IwSolution sSolution2 = default(IwSolution);
					sSolution2.m_apObjects[0] = iwBSplineSurface;
					sSolution2.m_lNumObjects = 1;
					sSolution2.m_lNumVariables = 2;
					sSolution2.m_eSolutionType = IwSolutionType.SingleValue;
					sSolution2.m_vStart[0] = iwExtent2d.Max.x;
					sSolution2.m_vStart[1] = iwExtent2d.Min.y;
					sSolution2.m_vStart.m_dSolutionValue = distance;
					globalSolver.AddSortedSolution(sSolution2, IwSortKeyType.BySolutionValue);
				}
				distance = crTestPoint.DistanceBetween(iwVector3d3);
				if (distance < dDistanceTolerance)
				{
					IwSolution sSolution3 = default(IwSolution);
					sSolution3.m_apObjects[0] = iwBSplineSurface;
					sSolution3.m_lNumObjects = 1;
					sSolution3.m_lNumVariables = 2;
					sSolution3.m_eSolutionType = IwSolutionType.SingleValue;
					sSolution3.m_vStart[0] = iwExtent2d.Max.x;
					sSolution3.m_vStart[1] = iwExtent2d.Max.y;
					sSolution3.m_vStart.m_dSolutionValue = distance;
					globalSolver.AddSortedSolution(sSolution3, IwSortKeyType.BySolutionValue);
				}
				distance = crTestPoint.DistanceBetween(iwVector3d4);
				if (distance < dDistanceTolerance)
				{
					IwSolution sSolution4 = default(IwSolution);
					sSolution4.m_apObjects[0] = iwBSplineSurface;
					sSolution4.m_lNumObjects = 1;
					sSolution4.m_lNumVariables = 2;
					sSolution4.m_eSolutionType = IwSolutionType.SingleValue;
					sSolution4.m_vStart[0] = iwExtent2d.Min.x;
					sSolution4.m_vStart[1] = iwExtent2d.Max.y;
					sSolution4.m_vStart.m_dSolutionValue = distance;
					globalSolver.AddSortedSolution(sSolution4, IwSortKeyType.BySolutionValue);
				}
			}
		}

		/// <summary>
		/// Starts from MathContinuity1And2 and lowers the result to the continuity of each interior
		/// knot, U then V, that falls inside crUVDomain. An entry is taken only when it is &lt;=
		/// the current result, so the result is the smallest value found. The first and last
		/// entries of each array are skipped. Continuity entry i is paired with knot value i from
		/// GetKnots.
		/// </summary>
		public IwContinuityType GetSurfaceContinuity(IwExtent2d crUVDomain)
		{
			IwContinuityType iwContinuityType = IwContinuityType.MathContinuity1And2;
			IwTArray<double> iwTArray = new IwTArray<double>(100);
			m_crSurface.GetKnots(IwSrfParamType.UDirection, iwTArray);
			// The other coordinate stays at the domain centre, so only the knot's own coordinate
			// decides containment. For example, with u in 0..2, a U knot at 1.5 counts and one at
			// 3 does not.
			IwVector2d crOtherPoint = crUVDomain.Evaluate(0.5, 0.5);
			IwTArray<IwContinuityType> uContinuitiesArray = GetUContinuitiesArray();
			if (uContinuitiesArray.Size > 0)
			{
				for (int i = 1; i < uContinuitiesArray.Size - 1; i++)
				{
					if (uContinuitiesArray[i] <= iwContinuityType)
					{
						crOtherPoint.x = iwTArray[i];
						if (crUVDomain.ContainsPoint2d(crOtherPoint))
						{
							iwContinuityType = uContinuitiesArray[i];
						}
					}
				}
			}
			// The same array is refilled with V knots and the test point is reset, so leftover U
			// values do not affect the V pass.
			m_crSurface.GetKnots(IwSrfParamType.VDirection, iwTArray);
			crOtherPoint = crUVDomain.Evaluate(0.5, 0.5);
			IwTArray<IwContinuityType> vContinuitiesArray = GetVContinuitiesArray();
			if (vContinuitiesArray.Size > 0)
			{
				for (int j = 1; j < vContinuitiesArray.Size - 1; j++)
				{
					if (vContinuitiesArray[j] <= iwContinuityType)
					{
						crOtherPoint.y = iwTArray[j];
						if (crUVDomain.ContainsPoint2d(crOtherPoint))
						{
							iwContinuityType = vContinuitiesArray[j];
						}
					}
				}
			}
			return iwContinuityType;
		}

		public IwTArray<IwContinuityType> GetUContinuitiesArray()
		{
			return m_pUContinuities;
		}

		public IwTArray<IwContinuityType> GetVContinuitiesArray()
		{
			return m_pVContinuities;
		}

		/// <summary>
		/// Returns the boundary iso-curves u=min, v=min, u=max and v=max of crUVDomain, skipping
		/// any the surface cannot create. The cached set is reused only when crUVDomain equals the
		/// whole cache domain and d3DTolerance is at least the tolerance the curves were built
		/// with. rbCurvesAreCached tells the caller whether the returned curves are the cache-owned
		/// objects.
		/// </summary>
		public void GetIsoBoundaryCurves(IwExtent2d crUVDomain, double d3DTolerance, out bool rbCurvesAreCached, IwTArray<IwCurve> rIsoCurves)
		{
			rbCurvesAreCached = false;
			rIsoCurves.ReSet();
			IwVector2d iwVector2d = crUVDomain.Min - m_sUVDomain.Min;
			IwVector2d iwVector2d2 = crUVDomain.Max - m_sUVDomain.Max;
			bool cacheUsable = true;
			// A squared length above 1e-24 means that corner lies more than 1e-12 away from the
			// cache domain's matching corner.
			if (iwVector2d.LengthSquared() > 1E-24)
			{
				cacheUsable = false;
			}
			if (iwVector2d2.LengthSquared() > 1E-24)
			{
				cacheUsable = false;
			}
			// A finer request than the cached one cannot reuse the curves; an equal or coarser one
			// can. m_dIsoCurveTolerance starts at 0, but the null check on slot 0 still forces the
			// first build.
			if (d3DTolerance < m_dIsoCurveTolerance)
			{
				cacheUsable = false;
			}
            if (cacheUsable && m_pIsoBoundaryCurves[0] != null)
            {
                rbCurvesAreCached = true;
                if (m_pIsoBoundaryCurves[0] != null)
                {
                    rIsoCurves.Add(m_pIsoBoundaryCurves[0]);
                }
                if (m_pIsoBoundaryCurves[1] != null)
                {
                    rIsoCurves.Add(m_pIsoBoundaryCurves[1]);
                }
                if (m_pIsoBoundaryCurves[2] != null)
                {
                    rIsoCurves.Add(m_pIsoBoundaryCurves[2]);
                }
                if (m_pIsoBoundaryCurves[3] != null)
                {
                    rIsoCurves.Add(m_pIsoBoundaryCurves[3]);
                }
                return;
            }
			IwSurface crSurface = m_crSurface;
			IwSrfParamType iwSrfParamType = IwSrfParamType.UDirection;
			IwVector2d min = crUVDomain.Min;
			IwCurve pCurve;
			// Curves are built in the fixed order u=min.x, v=min.y, u=max.x, v=max.y. A null
			// result is skipped, so later curves move up one position in rIsoCurves and in the
			// cache.
			crSurface.CreateIsoParametricCurve(iwSrfParamType, min.x, d3DTolerance, out pCurve);
			if (pCurve != null)
			{
				rIsoCurves.Add(pCurve);
			}
			IwSurface crSurface2 = m_crSurface;
			IwSrfParamType iwSrfParamType2 = IwSrfParamType.VDirection;
			min = crUVDomain.Min;
			crSurface2.CreateIsoParametricCurve(iwSrfParamType2, min.y, d3DTolerance, out pCurve);
			if (pCurve != null)
			{
				rIsoCurves.Add(pCurve);
			}
			IwSurface crSurface3 = m_crSurface;
			IwSrfParamType iwSrfParamType3 = IwSrfParamType.UDirection;
			IwVector2d max = crUVDomain.Max;
			crSurface3.CreateIsoParametricCurve(iwSrfParamType3, max.x, d3DTolerance, out pCurve);
			if (pCurve != null)
			{
				rIsoCurves.Add(pCurve);
			}
			IwSurface crSurface4 = m_crSurface;
			IwSrfParamType iwSrfParamType4 = IwSrfParamType.VDirection;
			max = crUVDomain.Max;
			crSurface4.CreateIsoParametricCurve(iwSrfParamType4, max.y, d3DTolerance, out pCurve);
			if (pCurve != null)
			{
				rIsoCurves.Add(pCurve);
			}
			// Only a whole-domain request fills the cache. The four slots are cleared and then
			// filled with the same curve objects just returned, so fewer than four curves leave
			// trailing slots null.
			if (cacheUsable)
			{
				rbCurvesAreCached = true;
				m_dIsoCurveTolerance = d3DTolerance;
				m_pIsoBoundaryCurves[0] = null;
				m_pIsoBoundaryCurves[1] = null;
				m_pIsoBoundaryCurves[2] = null;
				m_pIsoBoundaryCurves[3] = null;
				for (int i = 0; i < rIsoCurves.Size; i++)
				{
					m_pIsoBoundaryCurves[i] = rIsoCurves[i];
				}
			}
		}

		/// <summary>
		/// Splits a leaf into two children across eSubdivideDirection. It appends two tree nodes
		/// and two auxiliary entries, plus two patches when there is a surface piece or
		/// bIsSubDOffsetSurface is set. Analytic nodes go to SubdivideNodeAnalytic. New indices are
		/// read from current array sizes before anything is appended, so the arrays must not grow
		/// between those reads and the Adds at the end.
		/// </summary>
		public void SubdivideNode(int pNode, IwSrfParamType eSubdivideDirection, bool bOnlySubdivideAuxData, bool bIsSubDOffsetSurface = false)
		{
			IwAuxDataType nodeAuxDataType = Tree.GetNodeAuxDataType(pNode);
			if (nodeAuxDataType == IwAuxDataType.AnalyticSurface)
			{
				SubdivideNodeAnalytic(pNode, eSubdivideDirection, bOnlySubdivideAuxData);
				return;
			}
			IwAssert.IsTrue(nodeAuxDataType == IwAuxDataType.BezierSurface || nodeAuxDataType == IwAuxDataType.AuxData);
			// Only leaves may be split; a node that already has children fails the assertion.
			IwAssert.IsTrue(Tree.GetChild1OfNode(pNode) == -1);
			IwBSplineSurface nodeSurface = null;
			IwTreeRef<int> tree = Tree;
			IwTreeNodeRef<int> firstChild = default(IwTreeNodeRef<int>);
			firstChild.m_pTree = tree;
			firstChild.m_lChild1 = firstChild.m_lChild2 = -1;
			firstChild.m_lParent = pNode;
			// The children get node indices Size and Size+1 and auxiliary indices Size and Size+1.
			// For example, with 7 nodes and 7 auxiliary entries, the children become nodes 7 and 8
			// with data 7 and 8.
			tree.SetChild1OfNode(pNode, tree.m_pNodes.Size);
			IwTreeNodeRef<int> secondChild = default(IwTreeNodeRef<int>);
			secondChild.m_pTree = tree;
			secondChild.m_lChild1 = secondChild.m_lChild2 = -1;
			secondChild.m_lParent = pNode;
			firstChild.m_pData = m_sAuxMgr.Size;
			secondChild.m_pData = m_sAuxMgr.Size + 1;
			tree.SetChild2OfNode(pNode, tree.m_pNodes.Size + 1);
			int auxIndex = tree.GetNodeData(pNode);
			int patchIndex = GetAuxPatchIndex(auxIndex);
			// parentAux is a copy of the stored entry, since these entries are built with default
			// and written back by index. Its split direction therefore reaches storage only
			// through SetAuxSplitDir below.
			IwAuxDataRef parentAux = m_sAuxMgr[auxIndex];
			IwAuxDataRef firstAux = default(IwAuxDataRef);
			IwAuxDataRef secondAux = default(IwAuxDataRef);
			if (GetAuxSurface(auxIndex) != null)
			{
				nodeSurface = GetAuxSurface(auxIndex) as IwBSplineSurface;
			}
			firstAux.m_lVertexList = -1;
			secondAux.m_lVertexList = -1;
			firstAux.m_lCurveList = -1;
			secondAux.m_lCurveList = -1;
			firstAux.m_bIsMarked = false;
			secondAux.m_bIsMarked = false;
			// Children inherit the parent's class and tolerance flags, so a tolerance already met
			// above is not retested on them. Marks, lists, faces and surfaces start empty.
			firstAux.m_eNodeClass = parentAux.m_eNodeClass;
			secondAux.m_eNodeClass = parentAux.m_eNodeClass;
			firstAux.m_pSurface = null;
			secondAux.m_pSurface = null;
			firstAux.m_pFace = null;
			secondAux.m_pFace = null;
			firstAux.m_bChordHeightSatisfied = parentAux.m_bChordHeightSatisfied;
			secondAux.m_bChordHeightSatisfied = parentAux.m_bChordHeightSatisfied;
			firstAux.m_bAngleTolSatisfied = parentAux.m_bAngleTolSatisfied;
			secondAux.m_bAngleTolSatisfied = parentAux.m_bAngleTolSatisfied;
			IwVector2d domainMin = parentAux.m_sUVDomain.Min;
			IwVector2d domainMax = parentAux.m_sUVDomain.Max;
			double splitParameter;
			if (eSubdivideDirection == IwSrfParamType.UDirection)
			{
				parentAux.m_eSplitDir = IwSrfParamType.UDirection;
				// The midpoint is only a starting guess for surface pieces: FindSplitParameter
				// searches around it within a quarter of the width. For example, u from 0 to 4
				// gives a guess of 2 and a range of 1. Without a surface piece, the exact midpoint
				// is used.
				splitParameter = (domainMax.x + domainMin.x) / 2.0;
				if (nodeSurface != null)
				{
					double searchRange = (domainMax.x - domainMin.x) / 4.0;
					splitParameter = nodeSurface.NurbPointer.FindSplitParameter(IwSrfParamType.UDirection, splitParameter, searchRange);
					IwSurface firstSurface;
					IwSurface secondSurface;
					// The parent's piece is replaced by two pieces registered in
					// m_sSubdivisionSurfaces. The parent entry's surface is cleared, and the old
					// piece is removed and disposed, so only leaves carry surfaces. Child boxes
					// come from the new pieces.
					nodeSurface.SplitAt(splitParameter, IwSrfParamType.UDirection, out firstSurface, out secondSurface);
					m_sSubdivisionSurfaces.Add(firstSurface);
					m_sSubdivisionSurfaces.Add(secondSurface);
					firstAux.m_pSurface = firstSurface;
					secondAux.m_pSurface = secondSurface;
					firstChild.m_sBBox = firstSurface.CalculateBoundingBox();
					secondChild.m_sBBox = secondSurface.CalculateBoundingBox();
					SetAuxSurface(auxIndex, null);
					m_sSubdivisionSurfaces.Remove(nodeSurface);
					nodeSurface.Dispose();
				}
				firstAux.m_sUVDomain.SetMinMax(domainMin, new IwVector2d(splitParameter, domainMax.y));
				secondAux.m_sUVDomain.SetMinMax(new IwVector2d(splitParameter, domainMin.y), domainMax);
			}
			else
			{
				parentAux.m_eSplitDir = IwSrfParamType.VDirection;
				splitParameter = (domainMax.y + domainMin.y) / 2.0;
				if (nodeSurface != null)
				{
					double searchRange = (domainMax.y - domainMin.y) / 4.0;
					splitParameter = nodeSurface.NurbPointer.FindSplitParameter(IwSrfParamType.VDirection, splitParameter, searchRange);
					IwSurface firstSurface;
					IwSurface secondSurface;
					nodeSurface.SplitAt(splitParameter, IwSrfParamType.VDirection, out firstSurface, out secondSurface);
					m_sSubdivisionSurfaces.Add(firstSurface);
					m_sSubdivisionSurfaces.Add(secondSurface);
					firstAux.m_pSurface = firstSurface;
					secondAux.m_pSurface = secondSurface;
					firstChild.m_sBBox = firstSurface.CalculateBoundingBox();
					secondChild.m_sBBox = secondSurface.CalculateBoundingBox();
					SetAuxSurface(auxIndex, null);
					m_sSubdivisionSurfaces.Remove(nodeSurface);
					nodeSurface.Dispose();
				}
				firstAux.m_sUVDomain.SetMinMax(domainMin, new IwVector2d(domainMax.x, splitParameter));
				secondAux.m_sUVDomain.SetMinMax(new IwVector2d(domainMin.x, splitParameter), domainMax);
			}
			// Child patches copy the parent's four edge continuities, then the new shared edge is
			// set to MathContinuity1And2 because it lies inside the parent's patch. For example, a
			// U split sets the first child's far-U edge and the second child's near-U edge.
			if (nodeSurface != null || bIsSubDOffsetSurface)
			{
				IwSubDividedPatchRef parentPatch = m_sPatchMgr[patchIndex] as IwSubDividedPatchRef;
				IwSubDividedPatchRef firstPatch = new IwSubDividedPatchRef(this, tree.m_pNodes.Size, m_sAuxMgr.Size);
				IwSubDividedPatchRef secondPatch = new IwSubDividedPatchRef(this, tree.m_pNodes.Size + 1, m_sAuxMgr.Size + 1);
				firstPatch.m_eUCurveConts0 = parentPatch.m_eUCurveConts0;
				firstPatch.m_eUCurveConts1 = parentPatch.m_eUCurveConts1;
				firstPatch.m_eVCurveConts0 = parentPatch.m_eVCurveConts0;
				firstPatch.m_eVCurveConts1 = parentPatch.m_eVCurveConts1;
				secondPatch.m_eUCurveConts0 = parentPatch.m_eUCurveConts0;
				secondPatch.m_eUCurveConts1 = parentPatch.m_eUCurveConts1;
				secondPatch.m_eVCurveConts0 = parentPatch.m_eVCurveConts0;
				secondPatch.m_eVCurveConts1 = parentPatch.m_eVCurveConts1;
				if (eSubdivideDirection == IwSrfParamType.UDirection)
				{
					firstPatch.m_eUCurveConts1 = IwContinuityType.MathContinuity1And2;
					secondPatch.m_eUCurveConts0 = IwContinuityType.MathContinuity1And2;
				}
				else
				{
					firstPatch.m_eVCurveConts1 = IwContinuityType.MathContinuity1And2;
					secondPatch.m_eVCurveConts0 = IwContinuityType.MathContinuity1And2;
				}
				firstAux.m_lPatchIndex = m_sPatchMgr.Size;
				secondAux.m_lPatchIndex = m_sPatchMgr.Size + 1;
				m_sPatchMgr.Add(firstPatch);
				m_sPatchMgr.Add(secondPatch);
				firstChild.m_eAuxDataType = IwAuxDataType.AuxData;
				secondChild.m_eAuxDataType = IwAuxDataType.AuxData;
			}
			else
			{
				// Without a surface piece, the children get patch index -1, so they have no patch
				// to look up.
				firstAux.m_lPatchIndex = -1;
				secondAux.m_lPatchIndex = -1;
				firstChild.m_eAuxDataType = IwAuxDataType.AuxData;
				secondChild.m_eAuxDataType = IwAuxDataType.AuxData;
			}
			// Appending happens only now, in the order the indices were computed: auxiliary
			// entries first (through AddAux, which also updates m_sMinDomainSize), then tree
			// nodes.
			AddAux(firstAux);
			AddAux(secondAux);
			SetAuxSplitDir(auxIndex, parentAux.m_eSplitDir);
			tree.m_pNodes.Add(firstChild);
			tree.m_pNodes.Add(secondChild);
		}

		/// <summary>
		/// Analytic counterpart of SubdivideNode. It always splits at the exact midpoint and always
		/// creates two new analytic patches with the inherited edge continuities. Analytic nodes
		/// carry no surface piece, so each child's bounding box is taken from the whole cached
		/// surface restricted to the child's UV domain.
		/// </summary>
		public void SubdivideNodeAnalytic(int pNode, IwSrfParamType eSubdivideDirection, bool bOnlySubdivideAuxData)
		{
			IwTreeRef<int> tree = Tree;
			IwTreeNodeRef<int> firstChild = default(IwTreeNodeRef<int>);
			firstChild.m_pTree = tree;
			firstChild.m_lChild1 = firstChild.m_lChild2 = -1;
			firstChild.m_lParent = pNode;
			firstChild.m_pData = m_sAuxMgr.Size;
			tree.SetChild1OfNode(pNode, tree.m_pNodes.Size);
			IwTreeNodeRef<int> secondChild = default(IwTreeNodeRef<int>);
			secondChild.m_pTree = tree;
			secondChild.m_lChild1 = secondChild.m_lChild2 = -1;
			secondChild.m_lParent = pNode;
			secondChild.m_pData = m_sAuxMgr.Size + 1;
			tree.SetChild2OfNode(pNode, tree.m_pNodes.Size + 1);
			int auxIndex = tree.GetNodeData(pNode);
			int patchIndex = GetAuxPatchIndex(auxIndex);
			IwAuxDataRef parentAux = m_sAuxMgr[auxIndex];
			IwAuxDataRef firstAux = default(IwAuxDataRef);
			IwAuxDataRef secondAux = default(IwAuxDataRef);
			firstAux.m_lVertexList = -1;
			secondAux.m_lVertexList = -1;
			firstAux.m_lCurveList = -1;
			secondAux.m_lCurveList = -1;
			firstAux.m_bIsMarked = false;
			secondAux.m_bIsMarked = false;
			firstAux.m_eNodeClass = parentAux.m_eNodeClass;
			secondAux.m_eNodeClass = parentAux.m_eNodeClass;
			firstAux.m_pSurface = null;
			secondAux.m_pSurface = null;
			firstAux.m_pFace = null;
			secondAux.m_pFace = null;
			firstAux.m_bChordHeightSatisfied = parentAux.m_bChordHeightSatisfied;
			secondAux.m_bChordHeightSatisfied = parentAux.m_bChordHeightSatisfied;
			firstAux.m_bAngleTolSatisfied = parentAux.m_bAngleTolSatisfied;
			secondAux.m_bAngleTolSatisfied = parentAux.m_bAngleTolSatisfied;
			IwVector2d domainMin = parentAux.m_sUVDomain.Min;
			IwVector2d domainMax = parentAux.m_sUVDomain.Max;
			double splitParameter;
			if (eSubdivideDirection == IwSrfParamType.UDirection)
			{
				parentAux.m_eSplitDir = IwSrfParamType.UDirection;
				// For example, a parent spanning u 2..6 and v 0..1, split in U, gives children u
				// 2..4 and u 4..6, both keeping v 0..1.
				splitParameter = (domainMax.x + domainMin.x) / 2.0;
				firstAux.m_sUVDomain.SetMinMax(domainMin, new IwVector2d(splitParameter, domainMax.y));
				secondAux.m_sUVDomain.SetMinMax(new IwVector2d(splitParameter, domainMin.y), domainMax);
			}
			else
			{
				parentAux.m_eSplitDir = IwSrfParamType.VDirection;
				splitParameter = (domainMax.y + domainMin.y) / 2.0;
				firstAux.m_sUVDomain.SetMinMax(domainMin, new IwVector2d(domainMax.x, splitParameter));
				secondAux.m_sUVDomain.SetMinMax(new IwVector2d(domainMin.x, splitParameter), domainMax);
			}
			IwAnalyticPatchRef parentPatch = m_sPatchMgr[patchIndex] as IwAnalyticPatchRef;
			IwAnalyticPatchRef firstPatch = new IwAnalyticPatchRef();
			IwAnalyticPatchRef secondPatch = new IwAnalyticPatchRef();
			firstChild.m_eAuxDataType = IwAuxDataType.AnalyticSurface;
			firstAux.m_lPatchIndex = m_sPatchMgr.Size;
			secondChild.m_eAuxDataType = IwAuxDataType.AnalyticSurface;
			secondAux.m_lPatchIndex = m_sPatchMgr.Size + 1;
			firstPatch.m_eUCurveConts0 = parentPatch.m_eUCurveConts0;
			firstPatch.m_eUCurveConts1 = parentPatch.m_eUCurveConts1;
			firstPatch.m_eVCurveConts0 = parentPatch.m_eVCurveConts0;
			firstPatch.m_eVCurveConts1 = parentPatch.m_eVCurveConts1;
			secondPatch.m_eUCurveConts0 = parentPatch.m_eUCurveConts0;
			secondPatch.m_eUCurveConts1 = parentPatch.m_eUCurveConts1;
			secondPatch.m_eVCurveConts0 = parentPatch.m_eVCurveConts0;
			secondPatch.m_eVCurveConts1 = parentPatch.m_eVCurveConts1;
			if (eSubdivideDirection == IwSrfParamType.UDirection)
			{
				firstPatch.m_eUCurveConts1 = IwContinuityType.MathContinuity1And2;
				secondPatch.m_eUCurveConts0 = IwContinuityType.MathContinuity1And2;
			}
			else
			{
				firstPatch.m_eVCurveConts1 = IwContinuityType.MathContinuity1And2;
				secondPatch.m_eVCurveConts0 = IwContinuityType.MathContinuity1And2;
			}
			m_crSurface.CalculateBoundingBox(firstAux.m_sUVDomain, ref firstChild.m_sBBox);
			m_crSurface.CalculateBoundingBox(secondAux.m_sUVDomain, ref secondChild.m_sBBox);
			m_sPatchMgr.Add(firstPatch);
			m_sPatchMgr.Add(secondPatch);
			AddAux(firstAux);
			AddAux(secondAux);
			SetAuxSplitDir(auxIndex, parentAux.m_eSplitDir);
			tree.m_pNodes.Add(firstChild);
			tree.m_pNodes.Add(secondChild);
		}

		/// <summary>
		/// Recursively refines a leaf until TestAgainstTolerances asks for no more splits, then
		/// rebuilds bounding boxes bottom-up. A single-direction request splits once and recurses
		/// into both children. BothDirections splits in U, splits each half in V, and recurses into
		/// the four grandchildren. The satisfied flags are passed on after the test updates them,
		/// so children skip tests their parent already passed.
		/// </summary>
		public virtual void SubdivideToTolerances(IwTreeRef<int> pTree, int pNode, bool chordHeightSatisfied, bool angleTolSatisfied)
		{
			IwSurfaceSubdivisionType subdivisionType;
			TestAgainstTolerances(pTree, pNode, ref chordHeightSatisfied, ref angleTolSatisfied, out subdivisionType, true);
			if (subdivisionType == IwSurfaceSubdivisionType.None)
			{
				return;
			}
			IwSrfParamType splitDirection = IwSrfParamType.UDirection;
			if (subdivisionType == IwSurfaceSubdivisionType.VDirection)
			{
				splitDirection = IwSrfParamType.VDirection;
			}
			SubdivideNode(pNode, splitDirection, false, false);
			int firstChild = pTree.GetChild1OfNode(pNode);
			int secondChild = pTree.GetChild2OfNode(pNode);
			IwExtent3d childBox;
			if (subdivisionType == IwSurfaceSubdivisionType.BothDirections)
			{
				SubdivideNode(firstChild, IwSrfParamType.VDirection, false, false);
				SubdivideNode(secondChild, IwSrfParamType.VDirection, false, false);
				int firstChildHigh = pTree.GetChild2OfNode(firstChild);
				int firstChildLow = pTree.GetChild1OfNode(firstChild);
				int secondChildHigh = pTree.GetChild2OfNode(secondChild);
				int secondChildLow = pTree.GetChild1OfNode(secondChild);
				// m_bSwitchToFastSubdivision is cleared before every recursive call, so a value
				// set while refining one subtree does not carry into the next.
				m_bSwitchToFastSubdivision = false;
				SubdivideToTolerances(pTree, firstChildLow, chordHeightSatisfied, angleTolSatisfied);
				m_bSwitchToFastSubdivision = false;
				SubdivideToTolerances(pTree, firstChildHigh, chordHeightSatisfied, angleTolSatisfied);
				m_bSwitchToFastSubdivision = false;
				SubdivideToTolerances(pTree, secondChildLow, chordHeightSatisfied, angleTolSatisfied);
				m_bSwitchToFastSubdivision = false;
				SubdivideToTolerances(pTree, secondChildHigh, chordHeightSatisfied, angleTolSatisfied);
				// After recursion each grandchild's box is final, set by the test on leaves or by
				// this method on inner nodes. Unions therefore give the two halves' boxes first
				// and then pNode's.
				IwExtent3d firstBox = default(IwExtent3d);
				IwExtent3d secondBox = default(IwExtent3d);
				IwExtent3d nodeBox = default(IwExtent3d);
				childBox = pTree.GetNodeBBox(firstChildLow);
				childBox.Union(pTree.GetNodeBBox(firstChildHigh), ref firstBox);
				pTree.SetNodeBBox(firstChild, firstBox);
				childBox = pTree.GetNodeBBox(secondChildLow);
				childBox.Union(pTree.GetNodeBBox(secondChildHigh), ref secondBox);
				pTree.SetNodeBBox(secondChild, secondBox);
				firstBox.Union(secondBox, ref nodeBox);
				pTree.SetNodeBBox(pNode, nodeBox);
				return;
			}
			m_bSwitchToFastSubdivision = false;
			SubdivideToTolerances(pTree, firstChild, chordHeightSatisfied, angleTolSatisfied);
			m_bSwitchToFastSubdivision = false;
			SubdivideToTolerances(pTree, secondChild, chordHeightSatisfied, angleTolSatisfied);
			IwExtent3d parentBox = default(IwExtent3d);
			childBox = pTree.GetNodeBBox(firstChild);
			childBox.Union(pTree.GetNodeBBox(secondChild), ref parentBox);
			pTree.SetNodeBBox(pNode, parentBox);
		}

		/// <summary>
		/// Decides whether a leaf should be split and in which direction, checking chord height,
		/// angle, 3D size limits and a minimum UV size in turn. Each stage runs only if the earlier
		/// ones did not ask for a split. A flag is set to true when its test passes, so descendants
		/// can skip that test. With no split and bHasNodeSurface set, the node's box is set from
		/// its surface piece.
		/// </summary>
		public virtual void TestAgainstTolerances(IwTreeRef<int> pTree, int pNode, ref bool chordHeightSatisfied, ref bool angleTolSatisfied, out IwSurfaceSubdivisionType reSubdivisionDirection, bool bHasNodeSurface = true)
		{
			reSubdivisionDirection = IwSurfaceSubdivisionType.None;
			IwAuxDataType nodeAuxDataType = Tree.GetNodeAuxDataType(pNode);
			if (nodeAuxDataType != IwAuxDataType.BezierSurface && nodeAuxDataType != IwAuxDataType.AuxData)
			{
				IwAssert.Fails();
			}
			if (pTree.GetChild1OfNode(pNode) != -1)
			{
				IwAssert.Fails();
			}
			IwSurface nodeSurface = null;
			IwNurbsSurface nurbsSurface = null;
			IwSurface netSurface = null;
			if (nodeAuxDataType == IwAuxDataType.AuxData && bHasNodeSurface)
			{
				nodeSurface = GetAuxSurface(pTree.GetNodeData(pNode));
				IwAssert.NotNull(nodeSurface);
				netSurface = nodeSurface;
				IwBSplineSurface bSplineSurface = nodeSurface as IwBSplineSurface;
				if (bSplineSurface != null)
				{
					nurbsSurface = bSplineSurface.NurbPointer;
				}
			}
			double chordHeightSquared = Tolerances.ChordHeight * Tolerances.ChordHeight;
			double angleToleranceDeg = Tolerances.AngleInRadians * 180.0 / Math.PI;
			IwExtent2d netDomain = default(IwExtent2d);
			int auxIndex = pTree.GetNodeData(pNode);
			// For a non-B-spline cached surface, the net is measured on the whole surface over the
			// node's UV domain. For a B-spline, the node's own piece and its NURBS form are
			// measured, with netDomain left at its default.
			if (!(m_crSurface is IwBSplineSurface))
			{
				netSurface = m_crSurface;
				netDomain = GetAuxUVDomain(auxIndex);
			}
			bool bSubdivide = false;
			bool bUChordHeightOk = false;
			bool bVChordHeightOk = false;
			bool bUAngleOk = false;
			bool bVAngleOk = false;
			// A chord tolerance whose square is not above 1e-12 disables the test. For example,
			// 1e-6 squares to 1e-12 and is skipped, while 1e-5 is kept.
			if (!chordHeightSatisfied && chordHeightSquared > 1e-12)
			{
				double uChordHeight;
				double vChordHeight;
				double unusedAngle;
				bool stopSubdividing;
				IwNURBSRef.compute_net_constants(netSurface, netDomain, nurbsSurface, true, false, out uChordHeight, out vChordHeight, out unusedAngle, out unusedAngle, out stopSubdividing);
				if (vChordHeight * vChordHeight < chordHeightSquared)
				{
					bVChordHeightOk = true;
				}
				if (uChordHeight * uChordHeight < chordHeightSquared)
				{
					bUChordHeightOk = true;
				}
				// With a tolerance of 0.1: U 0.3 and V 0.4 both fail, giving BothDirections. U
				// 0.05 and V 0.3 gives VDirection. U 0.3 and V 0.05 gives UDirection, because only
				// U fails.
				if (!bUChordHeightOk && !bVChordHeightOk)
				{
					bSubdivide = true;
					reSubdivisionDirection = IwSurfaceSubdivisionType.BothDirections;
				}
				else if (uChordHeight < vChordHeight && !bVChordHeightOk)
				{
					bSubdivide = true;
					reSubdivisionDirection = IwSurfaceSubdivisionType.VDirection;
				}
				else if (!bUChordHeightOk)
				{
					bSubdivide = true;
					reSubdivisionDirection = IwSurfaceSubdivisionType.UDirection;
				}
			}
			// Chord height counts as satisfied whenever no split was requested here, including
			// when the test was skipped.
			if (!bSubdivide)
			{
				chordHeightSatisfied = true;
			}
			// The angle test compares in degrees, using the tolerance converted from
			// Tolerances.AngleInRadians above; for example, 0.1 rad becomes about 5.73. A failing
			// U angle alone asks for a U split, V alone for a V split, and both together for
			// BothDirections.
			if (!angleTolSatisfied && angleToleranceDeg > 1e-12 && !bSubdivide)
			{
				double unusedChordHeight;
				double uAngleDeg;
				double vAngleDeg;
				bool stopSubdividing;
				IwNURBSRef.compute_net_constants(netSurface, netDomain, nurbsSurface, false, true, out unusedChordHeight, out unusedChordHeight, out uAngleDeg, out vAngleDeg, out stopSubdividing);
				if (uAngleDeg < angleToleranceDeg)
				{
					bUAngleOk = true;
				}
				if (vAngleDeg < angleToleranceDeg)
				{
					bVAngleOk = true;
				}
				if (!bUAngleOk || !bVAngleOk)
				{
					bSubdivide = true;
					if (!bUAngleOk && !bVAngleOk)
					{
						reSubdivisionDirection = IwSurfaceSubdivisionType.BothDirections;
					}
					else if (!bVAngleOk)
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
			// Size checks run only when a size limit is non-zero and nothing has asked for a split
			// yet. Corner points come from the NURBS control net through GetCorners; without a
			// NURBS form they stay at their default values.
			if (!bSubdivide && (Tolerances.MaximumAspectRatio != 0.0 || Tolerances.MaximumSideLength3D != 0.0 || Tolerances.MinimumSideLength3D != 0.0))
			{
				IwVector3d u0v0Point = default(IwVector3d);
				IwVector3d u1v0Point = default(IwVector3d);
				IwVector3d u1v1Point = default(IwVector3d);
				IwVector3d u0v1Point = default(IwVector3d);
				IwExtent2d cornerDomain = default(IwExtent2d);
				IwVector2d aspectRatio = default(IwVector2d);
				IwVector2d maxSideLength = default(IwVector2d);
				IwVector2d minSideLength = default(IwVector2d);
				if (nurbsSurface != null)
				{
					GetCorners(nurbsSurface, GetAuxUVDomain(auxIndex), out u0v0Point, out u1v0Point, out u1v1Point, out u0v1Point, out cornerDomain);
				}
				ComputeSizeTolerances(u0v0Point, u1v0Point, u1v1Point, u0v1Point, ref aspectRatio, ref maxSideLength, ref minSideLength);
				// The maximum side length is checked before the aspect ratio. Both only set the
				// flag; the direction is picked afterwards from whichever maximum side is longer
				// in 3D.
				if (Tolerances.MaximumSideLength3D != 0.0 && (maxSideLength.x > Tolerances.MaximumSideLength3D || maxSideLength.y > Tolerances.MaximumSideLength3D))
				{
					bSubdivide = true;
				}
				else if (Tolerances.MaximumAspectRatio != 0.0 && (aspectRatio.x > Tolerances.MaximumAspectRatio || aspectRatio.y > Tolerances.MaximumAspectRatio))
				{
					bSubdivide = true;
				}
				// A non-zero minimum side length cancels the split when the longer U side and the
				// shorter V side are both below it.
				if (Tolerances.MinimumSideLength3D != 0.0 && maxSideLength.x < Tolerances.MinimumSideLength3D && minSideLength.y < Tolerances.MinimumSideLength3D)
				{
					bSubdivide = false;
				}
				// For example, maximum sides of 5 in U and 2 in V give a U split, while equal
				// lengths give V.
				if (bSubdivide)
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
			// Final floor on UV size: there is no split once the node's extent in either direction
			// falls below the ratio times the whole domain's extent. With the default ratio 0.001
			// and a domain 10 wide in U, a node narrower than 0.01 in U stops splitting in every
			// direction.
			if (bSubdivide)
			{
				IwVector2d surfaceDiagonal = m_sUVDomain.DiagonalVector;
				IwVector2d nodeDiagonal = GetAuxUVDomain(auxIndex).DiagonalVector;
				double minimumRatio = 0.001;
				if (Tolerances.MinimumSideLengthRatioUV != 0.0)
				{
					minimumRatio = Tolerances.MinimumSideLengthRatioUV;
				}
				if (nodeDiagonal.x < surfaceDiagonal.x * minimumRatio)
				{
					reSubdivisionDirection = IwSurfaceSubdivisionType.None;
					bSubdivide = false;
				}
				if (nodeDiagonal.y < surfaceDiagonal.y * minimumRatio)
				{
					reSubdivisionDirection = IwSurfaceSubdivisionType.None;
					bSubdivide = false;
				}
			}
			// With bHasNodeSurface false, as for offset-surface trees, no box is set here;
			// SubdivideOffsetSurfaceTree sets leaf boxes later from the approximations.
			if (bHasNodeSurface && !bSubdivide)
			{
				IwExtent3d nodeBox = default(IwExtent3d);
				nodeSurface.CalculateBoundingBox(ref nodeBox);
				pTree.SetNodeBBox(pNode, nodeBox);
			}
		}

		/// <summary>
		/// Measures the four edges of a quad from its corners: U edges at v0 and v1, V edges at u0
		/// and u1. Per direction it outputs the longer and the shorter edge, plus longer-U over
		/// longer-V (x) and its inverse (y). For example, U edges 4 and 2 with V edges 1 and 1 give
		/// max (4,1), min (2,1) and aspect (4, 0.25).
		/// </summary>
		public void ComputeSizeTolerances(IwVector3d crU0V0Point, IwVector3d crU1V0Point, IwVector3d crU1V1Point, IwVector3d crU0V1Point, ref IwVector2d rAspectRatio, ref IwVector2d rMaxSideLength3D, ref IwVector2d rMinSideLength3D)
		{
			// The length tolerance grows with coordinate size, so a collapsed edge is detected on
			// large models too. A collapsed shorter edge is replaced by the longer one in its
			// direction.
			double lengthTolerance = 1e-12 * (1.0 + crU0V0Point.MaxDimension + crU1V1Point.MaxDimension);
			double uLengthAtV0 = crU0V0Point.DistanceBetween(crU1V0Point);
			double uLengthAtV1 = crU0V1Point.DistanceBetween(crU1V1Point);
			double vLengthAtU0 = crU0V0Point.DistanceBetween(crU0V1Point);
			double vLengthAtU1 = crU1V0Point.DistanceBetween(crU1V1Point);
			double maxULength = Math.Max(uLengthAtV0, uLengthAtV1);
			double maxVLength = Math.Max(vLengthAtU0, vLengthAtU1);
			double minULength = Math.Min(uLengthAtV0, uLengthAtV1);
			if (minULength < lengthTolerance)
			{
				minULength = maxULength;
			}
			double minVLength = Math.Min(vLengthAtU0, vLengthAtU1);
			if (minVLength < lengthTolerance)
			{
				minVLength = maxVLength;
			}
			rAspectRatio.x = maxULength / maxVLength;
			rAspectRatio.y = maxVLength / maxULength;
			rMaxSideLength3D.x = maxULength;
			rMaxSideLength3D.y = maxVLength;
			rMinSideLength3D.x = minULength;
			rMinSideLength3D.y = minVLength;
		}

		/// <summary>
		/// Resets every per-tree array and rebuilds from scratch; it is called by the Tree getter.
		/// Analytic surfaces get a span grid merged upwards by BuildTreeTop. All other surfaces go
		/// to BuildTreeBase. For the analytic path, baseNodes collects the grid's leaf node
		/// indices.
		/// </summary>
		public virtual void BuildTree()
		{
			IwTArray<int> baseNodes = new IwTArray<int>(1000);
			m_sControlPoints.ReSet();
			m_sKnots.ReSet();
			m_sAuxMgr.ReSet();
			m_sPatchMgr.ReSet();
			if (m_crSurface is IwAnalyticSurface)
			{
				BuildTreeBaseAnalytic(baseNodes);
				BuildTreeTop(baseNodes);
				return;
			}
			BuildTreeBase(baseNodes);
		}

		/// <summary>
		/// Creates one leaf, one auxiliary entry and one analytic patch per span cell, with counts
		/// from GetCacheDimensions. All three arrays start empty, so cell k has node k, auxiliary k
		/// and patch k. Cells are created with u outer and v inner, so cell (u, v) sits at rNodes[u
		/// * numVSpans + v], the layout BuildTreeTop relies on. CreateCache runs last, over the
		/// finished leaves.
		/// </summary>
		public virtual void BuildTreeBaseAnalytic(IwTArray<int> rNodes)
		{
			m_pTree = new IwTreeRef<int>(this);
			IwAnalyticSurface analyticSurface = m_crSurface as IwAnalyticSurface;
			IwContinuityType continuity;
			m_crSurface.CalculateContinuities(IwSrfParamType.UDirection, out continuity, m_pUContinuities);
			m_crSurface.CalculateContinuities(IwSrfParamType.VDirection, out continuity, m_pVContinuities);
			analyticSurface.GetCacheDimensions(Tolerances, out m_lNumUSpans, out m_lNumVSpans);
			rNodes.ReSet();
			rNodes.SetDataSize(m_lNumUSpans * m_lNumVSpans);
			m_sAuxMgr = new IwTArray<IwAuxDataRef>(m_lNumUSpans * m_lNumVSpans);
			m_sPatchMgr = new IwTArray<IwPatchRef>(m_lNumUSpans * m_lNumVSpans);
			double vStep = (m_sUVDomain.Max.y - m_sUVDomain.Min.y) / m_lNumVSpans;
			double uStep = (m_sUVDomain.Max.x - m_sUVDomain.Min.x) / m_lNumUSpans;
			// Floating-point steps are guarded by 1e-12. For u in 0..1 with 4 spans the step is
			// 0.25 and u takes 0, 0.25, 0.5 and 0.75; at 1.0 the guard stops the loop, so rounding
			// in the sum cannot add a fifth cell. The assertion checks the V count in each column.
			for (double u = m_sUVDomain.Min.x; u + 1e-12 < m_sUVDomain.Max.x; u += uStep)
			{
				int vSpanCount = 0;
				for (double v = m_sUVDomain.Min.y; v + 1e-12 < m_sUVDomain.Max.y; v += vStep)
				{
					vSpanCount++;
					IwTreeNodeRef<int> node = default(IwTreeNodeRef<int>);
					node.m_pTree = m_pTree;
					node.m_lChild1 = node.m_lChild2 = -1;
					node.m_lParent = -1;
					node.m_pData = m_sAuxMgr.Size;
					node.m_eAuxDataType = IwAuxDataType.AnalyticSurface;
					IwAuxDataRef aux = default(IwAuxDataRef);
					aux.m_lVertexList = -1;
					aux.m_lCurveList = -1;
					aux.m_bIsMarked = false;
					aux.m_eNodeClass = IwNodeClassType.Unknown;
					aux.m_pSurface = null;
					aux.m_pFace = null;
					aux.m_bChordHeightSatisfied = true;
					aux.m_bAngleTolSatisfied = true;
					aux.m_sUVDomain.SetMinMax(new IwVector2d(u, v), new IwVector2d(u + uStep, v + vStep));
					aux.m_lPatchIndex = m_sPatchMgr.Size;
					IwAnalyticPatchRef patch = new IwAnalyticPatchRef();
					m_sPatchMgr.Add(patch);
					m_sAuxMgr.Add(aux);
					m_pTree.m_pNodes.Add(node);
					rNodes.Add(m_pTree.m_pNodes.Size - 1);
				}
				IwAssert.IsTrue(vSpanCount == m_lNumVSpans);
			}
			analyticSurface.CreateCache(this, true, false, false);
		}

		/// <summary>
		/// True once a subdivision tree (B-spline or offset) has created its set of owned surface
		/// pieces; analytic trees never create it.
		/// </summary>
		public bool IsUsingSubdivisionTree()
		{
			if (m_sSubdivisionSurfaces != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Builds a one-node tree whose leaf holds a copy of pBSS, then refines it with
		/// SubdivideToTolerances. The top node, its auxiliary entry and its patch all use index 0,
		/// which holds because BuildTree has just reset those arrays. The entry's patch index stays
		/// at its default of 0 and so points at topPatch.
		/// </summary>
		public void BuildTreeWithSubdivision(IwBSplineSurface pBSS)
		{
			IwTreeRef<int> tree = new IwTreeRef<int>(this);
			IwTreeNodeRef<int> topNode = default(IwTreeNodeRef<int>);
			tree.TopNode = tree.m_pNodes.Size;
			topNode.m_lParent = -1;
			topNode.m_lChild1 = topNode.m_lChild2 = -1;
			IwAuxDataRef topAux = default(IwAuxDataRef);
			topNode.m_pData = m_sAuxMgr.Size;
			topNode.m_eAuxDataType = IwAuxDataType.AuxData;
			topAux.m_lVertexList = -1;
			topAux.m_lCurveList = -1;
			topAux.m_bIsMarked = false;
			topAux.m_eNodeClass = IwNodeClassType.Unknown;
			// Both tolerance flags start false, so the top node is tested for chord height and
			// angle.
			topAux.m_bChordHeightSatisfied = false;
			topAux.m_bAngleTolSatisfied = false;
			topAux.m_sUVDomain = pBSS.NaturalUVDomain;
			IwBSplineSurface surfaceCopy = new IwBSplineSurface(pBSS);
			if (m_sSubdivisionSurfaces == null)
			{
				m_sSubdivisionSurfaces = new HashSet<IwSurface>();
			}
			// The copy, not pBSS, is registered in the set, so SubdivideNode can dispose it when
			// splitting without touching the caller's surface.
			m_sSubdivisionSurfaces.Add(surfaceCopy);
			topAux.m_pSurface = surfaceCopy;
			topAux.m_pFace = null;
			AddAux(topAux);
			topNode.m_pTree = tree;
			tree.m_pNodes.Add(topNode);
			m_pTree = tree;
			IwSubDividedPatchRef topPatch = new IwSubDividedPatchRef(this, 0, 0);
			m_sPatchMgr.Add(topPatch);
			SubdivideToTolerances(tree, tree.TopNode, false, false);
			// When no split happened, the single node's box comes from the whole surface.
			if (tree.m_pNodes.Size == 1)
			{
				IwExtent3d surfaceBox = default(IwExtent3d);
				pBSS.CalculateBoundingBox(ref surfaceBox);
				tree.SetNodeBBox(0, surfaceBox);
			}
		}

		/// <summary>
		/// Refines an offset-surface tree in three passes. First, a depth-first loop tests each
		/// node (without a surface piece) and splits it while TestAgainstTolerances names a
		/// direction. Second, each leaf gets a cubic Bezier approximation of the surface over its
		/// domain, stored in its auxiliary entry, together with a bounding box. Third, inner-node
		/// boxes are built from their children.
		/// </summary>
		private IwStatus SubdivideOffsetSurfaceTree(IwTreeRef<int> tree, int topNode)
		{
			// visitedNodes only ever holds the top node, so the checks below return Error only
			// when a new child's index equals the top node's.
			HashSet<int> visitedNodes = new HashSet<int>();
			IwTArray<int> stack = new IwTArray<int>();
			stack.Add(topNode);
			visitedNodes.Add(topNode);
			while (stack.Size > 0)
			{
				int node = stack.LastElement;
				stack.RemoveLast();
				// Flags start false for every node, so each node is tested for chord height and
				// angle afresh rather than inheriting its parent's result.
				bool chordHeightOk = false;
				bool angleOk = false;
				IwSurfaceSubdivisionType subdivisionType;
				TestAgainstTolerances(tree, node, ref chordHeightOk, ref angleOk, out subdivisionType, false);
				if (!(chordHeightOk & angleOk) && subdivisionType != IwSurfaceSubdivisionType.None)
				{
					IwSrfParamType splitDirection = IwSrfParamType.UDirection;
					if (subdivisionType == IwSurfaceSubdivisionType.VDirection)
					{
						splitDirection = IwSrfParamType.VDirection;
					}
					SubdivideNode(node, splitDirection, false, true);
					int firstChild = tree.GetChild1OfNode(node);
					int secondChild = tree.GetChild2OfNode(node);
					if (visitedNodes.Contains(firstChild))
					{
						return IwStatus.Error;
					}
					stack.Add(firstChild);
					if (visitedNodes.Contains(secondChild))
					{
						return IwStatus.Error;
					}
					stack.Add(secondChild);
				}
			}
			IwTArray<int> leafNodes = new IwTArray<int>();
			tree.GetLeafNodes(leafNodes);
			for (int i = 0; i < leafNodes.Size; i++)
			{
				int leafNode = leafNodes[i];
				int auxIndex = tree.GetNodeData(leafNode);
				IwAuxDataRef aux = m_sAuxMgr[auxIndex];
				IwExtent2d leafDomain = aux.m_sUVDomain;
				IwNurbsSurface bezierNurb = null;
				// aux is a copy of the stored entry, so the approximation is attached by writing
				// the whole entry back.
				my_compute_bezier_approximation_ref(m_crSurface, leafDomain, out bezierNurb);
				IwBSplineSurface approximation = new IwBSplineSurface(bezierNurb);
				aux.m_pSurface = approximation;
				m_sAuxMgr[auxIndex] = aux;
				IwExtent3d leafBox = default(IwExtent3d);
				approximation.CalculateBoundingBox(ref leafBox);
				tree.SetNodeBBox(leafNode, leafBox);
			}
			stack.ReSet();
			stack.Add(tree.TopNode);
			// An inner node stays on the stack until both children have a box whose diagonal is
			// longer than 1e-12. A child below that counts as not yet computed and is pushed
			// first, so boxes fill in from the leaves up. For example, a root whose two children
			// are unfinished heads pushes both and is unioned on a later visit.
			while (stack.Size > 0)
			{
				int node = stack.LastElement;
				int firstChild = tree.GetChild1OfNode(node);
				int secondChild = tree.GetChild2OfNode(node);
				if (firstChild == -1 && secondChild == -1)
				{
					stack.RemoveLast();
					continue;
				}
				IwExtent3d firstBox = tree.GetChild1BBox(node);
				IwExtent3d secondBox = tree.GetChild2BBox(node);
				double firstSize = firstBox.DiagonalVector.Length();
				double secondSize = secondBox.DiagonalVector.Length();
				if (firstSize <= 1e-12 || secondSize <= 1e-12)
				{
					if (firstSize <= 1e-12)
					{
						stack.Add(firstChild);
					}
					if (secondSize <= 1e-12)
					{
						stack.Add(secondChild);
					}
				}
				else
				{
					IwExtent3d nodeBox = default(IwExtent3d);
					// The box is initialised before the unions, so neither child's box is merged
					// with stale contents.
					nodeBox.Init();
					nodeBox.Union(firstBox, ref nodeBox);
					nodeBox.Union(secondBox, ref nodeBox);
					tree.SetNodeBBox(node, nodeBox);
					stack.RemoveLast();
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Offset counterpart of BuildTreeWithSubdivision. It creates one top node with no surface
		/// piece, so tolerances are measured on the offset surface over each node's domain, plus a
		/// top patch at index 0, then runs SubdivideOffsetSurfaceTree. Creating the
		/// subdivision-surface set makes IsUsingSubdivisionTree report true for this tree as well.
		/// </summary>
		public void BuildTreeWithSubdivisionForOffsetSurface(IwSurface pOffSrf)
		{
			IwTreeRef<int> tree = new IwTreeRef<int>(this);
			IwTreeNodeRef<int> topNode = default(IwTreeNodeRef<int>);
			tree.TopNode = tree.m_pNodes.Size;
			topNode.m_lParent = -1;
			topNode.m_lChild1 = topNode.m_lChild2 = -1;
			IwAuxDataRef topAux = default(IwAuxDataRef);
			topNode.m_pData = m_sAuxMgr.Size;
			topNode.m_eAuxDataType = IwAuxDataType.AuxData;
			topAux.m_lVertexList = -1;
			topAux.m_lCurveList = -1;
			topAux.m_bIsMarked = false;
			topAux.m_eNodeClass = IwNodeClassType.Unknown;
			topAux.m_bChordHeightSatisfied = false;
			topAux.m_bAngleTolSatisfied = false;
			topAux.m_sUVDomain = pOffSrf.NaturalUVDomain;
			if (!(pOffSrf is IwOffsetSurface))
			{
				IwAssert.Fails();
			}
			if (m_sSubdivisionSurfaces == null)
			{
				m_sSubdivisionSurfaces = new HashSet<IwSurface>();
			}
			topAux.m_pSurface = null;
			topAux.m_pFace = null;
			AddAux(topAux);
			topNode.m_pTree = tree;
			tree.m_pNodes.Add(topNode);
			m_pTree = tree;
			IwSubDividedPatchRef topPatch = new IwSubDividedPatchRef(this, 0, 0);
			m_sPatchMgr.Add(topPatch);
			SubdivideOffsetSurfaceTree(tree, tree.TopNode);
		}

		/// <summary>
		/// Starts from a new empty tree, which the B-spline and offset builders then replace with
		/// their own; a surface of any other type is left with that empty tree.
		/// </summary>
		public virtual void BuildTreeBase(IwTArray<int> rNodes)
		{
			m_pTree = new IwTreeRef<int>(this);
			if (m_crSurface is IwBSplineSurface)
			{
				BuildTreeWithSubdivision(m_crSurface as IwBSplineSurface);
				return;
			}
			if (m_crSurface is IwOffsetSurface)
			{
				BuildTreeWithSubdivisionForOffsetSurface(m_crSurface as IwOffsetSurface);
			}
		}

		/// <summary>
		/// Merges the span grid in rNodes pairwise into head nodes until one node remains, which
		/// becomes TopNode. Each round merges along one direction and halves that span count,
		/// rounding up; an odd last row or column is carried into the next level unchanged. The
		/// level list keeps the layout index = u * numVSpans + v, so neighbour lookups stay valid
		/// every round.
		/// </summary>
		public virtual void BuildTreeTop(IwTArray<int> rNodes)
		{
			IwTreeRef<int> tree = m_pTree;
			int numUSpans = m_lNumUSpans;
			int numVSpans = m_lNumVSpans;
			IwTArray<int> currentLevel = new IwTArray<int>();
			currentLevel.Append(rNodes);
			IwTArray<int> nextLevel = new IwTArray<int>();
			IwExtent3d childBox;
			IwExtent2d childDomain;
			while (numUSpans > 1 || numVSpans > 1)
			{
				IwSrfParamType mergeDirection = IwSrfParamType.UDirection;
				if (numUSpans == 1)
				{
					mergeDirection = IwSrfParamType.VDirection;
				}
				else if (numVSpans != 1)
				{
					int firstNode = currentLevel[0];
					int vNeighbour = currentLevel[1];
					int uNeighbour = currentLevel[numVSpans];
					IwExtent3d uPairBox = default(IwExtent3d);
					IwExtent3d vPairBox = default(IwExtent3d);
					childBox = tree.GetNodeBBox(firstNode);
					childBox.Union(tree.GetNodeBBox(vNeighbour), ref vPairBox);
					childBox = tree.GetNodeBBox(firstNode);
					childBox.Union(tree.GetNodeBBox(uNeighbour), ref uPairBox);
					IwVector3d uPairDiagonal = uPairBox.Max - uPairBox.Min;
					IwVector3d vPairDiagonal = vPairBox.Max - vPairBox.Min;
					if (vPairDiagonal.LengthSquared() < uPairDiagonal.LengthSquared())
					{
						mergeDirection = IwSrfParamType.VDirection;
					}
				}
				if (mergeDirection == IwSrfParamType.VDirection)
				{
					// For example, 3 U by 5 V spans merged in V: each row pairs v 0-1 and 2-3 and
					// carries v 4, giving 3 by 3.
					for (int u = 0; u < numUSpans; u++)
					{
						for (int v = 1; v < numVSpans; v += 2)
						{
							int firstChild = currentLevel[u * numVSpans + v - 1];
							int secondChild = currentLevel[u * numVSpans + v];
							IwTreeNodeRef<int> headNode = default(IwTreeNodeRef<int>);
							nextLevel.Add(tree.m_pNodes.Size);
							childBox = tree.GetNodeBBox(firstChild);
							childBox.Union(tree.GetNodeBBox(secondChild), ref headNode.m_sBBox);
							headNode.m_pTree = tree;
							headNode.m_lChild1 = firstChild;
							headNode.m_lChild2 = secondChild;
							tree.SetParentOfNode(firstChild, tree.m_pNodes.Size);
							tree.SetParentOfNode(secondChild, tree.m_pNodes.Size);
							headNode.m_lParent = -1;
							IwAuxDataRef headAux = default(IwAuxDataRef);
							headNode.m_pData = m_sAuxMgr.Size;
							headNode.m_eAuxDataType = IwAuxDataType.BezierSurfaceHead;
							int firstAuxIndex = tree.GetNodeData(firstChild);
							int secondAuxIndex = tree.GetNodeData(secondChild);
							headAux.m_eSplitDir = IwSrfParamType.VDirection;
							childDomain = GetAuxUVDomain(firstAuxIndex);
							childDomain.Union(GetAuxUVDomain(secondAuxIndex), ref headAux.m_sUVDomain);
							headAux.m_bIsMarked = false;
							headAux.m_eNodeClass = IwNodeClassType.Unknown;
							headAux.m_bChordHeightSatisfied = false;
							headAux.m_bAngleTolSatisfied = false;
							headAux.m_pFace = null;
							headAux.m_pSurface = null;
							headAux.m_lVertexList = -1;
							headAux.m_lCurveList = -1;
							AddAux(headAux);
							tree.m_pNodes.Add(headNode);
						}
						if (numVSpans % 2 == 1)
						{
							nextLevel.Add(currentLevel[u * numVSpans + numVSpans - 1]);
						}
					}
					numVSpans = (numVSpans + 1) / 2;
				}
				else
				{
					// For example, 3 U by 4 V spans merged in U: rows 0 and 1 are paired cell by
					// cell, and row 2 is appended afterwards unchanged, giving 2 by 4.
					for (int u = 1; u < numUSpans; u += 2)
					{
						for (int v = 0; v < numVSpans; v++)
						{
							int firstChild = currentLevel[(u - 1) * numVSpans + v];
							int secondChild = currentLevel[u * numVSpans + v];
							IwTreeNodeRef<int> headNode = default(IwTreeNodeRef<int>);
							nextLevel.Add(tree.m_pNodes.Size);
							childBox = tree.GetNodeBBox(firstChild);
							childBox.Union(tree.GetNodeBBox(secondChild), ref headNode.m_sBBox);
							headNode.m_pTree = tree;
							headNode.m_lChild1 = firstChild;
							headNode.m_lChild2 = secondChild;
							tree.SetParentOfNode(firstChild, tree.m_pNodes.Size);
							tree.SetParentOfNode(secondChild, tree.m_pNodes.Size);
							headNode.m_lParent = -1;
							IwAuxDataRef headAux = default(IwAuxDataRef);
							headNode.m_pData = m_sAuxMgr.Size;
							headNode.m_eAuxDataType = IwAuxDataType.BezierSurfaceHead;
							int firstAuxIndex = tree.GetNodeData(firstChild);
							int secondAuxIndex = tree.GetNodeData(secondChild);
							headAux.m_eSplitDir = IwSrfParamType.UDirection;
							childDomain = GetAuxUVDomain(firstAuxIndex);
							childDomain.Union(GetAuxUVDomain(secondAuxIndex), ref headAux.m_sUVDomain);
							headAux.m_bIsMarked = false;
							headAux.m_pFace = null;
							headAux.m_pSurface = null;
							headAux.m_eNodeClass = IwNodeClassType.Unknown;
							headAux.m_bChordHeightSatisfied = false;
							headAux.m_bAngleTolSatisfied = false;
							headAux.m_lVertexList = -1;
							headAux.m_lCurveList = -1;
							AddAux(headAux);
							tree.m_pNodes.Add(headNode);
						}
					}
					if (numUSpans % 2 == 1)
					{
						for (int v = 0; v < numVSpans; v++)
						{
							nextLevel.Add(currentLevel[(numUSpans - 1) * numVSpans + v]);
						}
					}
					numUSpans = (numUSpans + 1) / 2;
				}
				// The two level arrays are swapped and the old one cleared, instead of allocating
				// a new array each round.
				IwTArray<int> swap = currentLevel;
				currentLevel = nextLevel;
				nextLevel = swap;
				nextLevel.ReSet();
			}
			// For a 1 by 1 grid the loop never runs, and the single leaf becomes the top node.
			tree.TopNode = currentLevel[0];
		}

		/// <summary>
		/// Builds a bicubic Bezier patch matching the surface at the four corners of crUVDomain in
		/// position, first derivatives and twist. Derivatives are scaled by the domain size to the
		/// patch's 0..1 parameter. Each edge-adjacent control point is the corner plus or minus a
		/// third of a tangent, and each inner point adds or subtracts a ninth of the twist. At
		/// (min, min), for example, P10 = P00 + Su/3 and P11 = P10 + P01 - P00 + Suv/9.
		/// </summary>
		public static void my_compute_bezier_approximation_ref(IwSurface crSurface, IwExtent2d crUVDomain, out IwNurbsSurface bezierNurb)
		{
			IwVector3d[,] derivatives = new IwVector3d[2, 2];
			IwVector3d[,] controlPoints = new IwVector3d[4, 4];
			IwVector2d domainSize = crUVDomain.DiagonalVector;
			IwSrfParamType singularDirection;
			IwVector3d uTangent;
			IwVector3d vTangent;
			IwVector3d twist;

			crSurface.Evaluate(crUVDomain.Min, 1, 1, true, true, false, derivatives);
			IwVector3d corner00 = derivatives[0, 0];
			// At a singular corner, the derivatives there are not used. They are sampled 1e-6 of
			// the domain size inward along U and along V: the U tangent comes from the first
			// sample, the V tangent from the second, and the twist is averaged over both.
			if (crSurface.IsSingularity(crUVDomain.Min, out singularDirection))
			{
				IwVector2d corner = crUVDomain.Min;
				crSurface.Evaluate(new IwVector2d(corner.x + domainSize.x * 1e-06, corner.y), 1, 1, true, true, false, derivatives);
				uTangent = derivatives[1, 0] * domainSize.x;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
				crSurface.Evaluate(new IwVector2d(corner.x, corner.y + domainSize.y * 1e-06), 1, 1, true, true, false, derivatives);
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = (twist + derivatives[1, 1] * domainSize.x * domainSize.y) / 2.0;
			}
			else
			{
				uTangent = derivatives[1, 0] * domainSize.x;
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
			}
			controlPoints[0, 0] = (IwVector3d)corner00.CreateVector4d();
			IwVector3d point10 = corner00 + uTangent / 3.0;
			controlPoints[1, 0] = (IwVector3d)point10.CreateVector4d();
			IwVector3d point01 = corner00 + vTangent / 3.0;
			controlPoints[0, 1] = (IwVector3d)point01.CreateVector4d();
			IwVector3d point11 = point10 + point01 - corner00 + twist / 9.0;
			controlPoints[1, 1] = (IwVector3d)point11.CreateVector4d();

			// At the (max, max) corner the neighbouring control points lie towards smaller
			// parameters, so tangents are subtracted while the inner point again adds the twist.
			crSurface.Evaluate(crUVDomain.Max, 1, 1, true, true, false, derivatives);
			IwVector3d corner11 = derivatives[0, 0];
			if (crSurface.IsSingularity(crUVDomain.Max, out singularDirection))
			{
				IwVector2d corner = crUVDomain.Max;
				crSurface.Evaluate(new IwVector2d(corner.x - domainSize.x * 1e-06, corner.y), 1, 1, true, true, false, derivatives);
				uTangent = derivatives[1, 0] * domainSize.x;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
				crSurface.Evaluate(new IwVector2d(corner.x, corner.y - domainSize.y * 1e-06), 1, 1, true, true, false, derivatives);
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = (twist + derivatives[1, 1] * domainSize.x * domainSize.y) / 2.0;
			}
			else
			{
				uTangent = derivatives[1, 0] * domainSize.x;
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
			}
			controlPoints[3, 3] = (IwVector3d)corner11.CreateVector4d();
			IwVector3d point23 = corner11 - uTangent / 3.0;
			controlPoints[2, 3] = (IwVector3d)point23.CreateVector4d();
			IwVector3d point32 = corner11 - vTangent / 3.0;
			controlPoints[3, 2] = (IwVector3d)point32.CreateVector4d();
			IwVector3d point22 = point23 + point32 - corner11 + twist / 9.0;
			controlPoints[2, 2] = (IwVector3d)point22.CreateVector4d();

			// Mixed corners flip the sign of one tangent and of the twist term. At (max, min), the
			// U tangent is subtracted, the V tangent added, and twist/9 subtracted.
			IwVector2d uvCorner10 = crUVDomain.Evaluate(1.0, 0.0);
			crSurface.Evaluate(uvCorner10, 1, 1, true, true, false, derivatives);
			IwVector3d corner10 = derivatives[0, 0];
			if (crSurface.IsSingularity(uvCorner10, out singularDirection))
			{
				crSurface.Evaluate(new IwVector2d(uvCorner10.x - domainSize.x * 1e-06, uvCorner10.y), 1, 1, true, true, false, derivatives);
				uTangent = derivatives[1, 0] * domainSize.x;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
				crSurface.Evaluate(new IwVector2d(uvCorner10.x, uvCorner10.y + domainSize.y * 1e-06), 1, 1, true, true, false, derivatives);
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = (twist + derivatives[1, 1] * domainSize.x * domainSize.y) / 2.0;
			}
			else
			{
				uTangent = derivatives[1, 0] * domainSize.x;
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
			}
			controlPoints[3, 0] = (IwVector3d)corner10.CreateVector4d();
			IwVector3d point20 = corner10 - uTangent / 3.0;
			controlPoints[2, 0] = (IwVector3d)point20.CreateVector4d();
			IwVector3d point31 = corner10 + vTangent / 3.0;
			controlPoints[3, 1] = (IwVector3d)point31.CreateVector4d();
			IwVector3d point21 = point20 + point31 - corner10 - twist / 9.0;
			controlPoints[2, 1] = (IwVector3d)point21.CreateVector4d();

			// At (min, max), the V tangent is subtracted, the U tangent added, and twist/9
			// subtracted.
			IwVector2d uvCorner01 = crUVDomain.Evaluate(0.0, 1.0);
			crSurface.Evaluate(uvCorner01, 1, 1, true, true, false, derivatives);
			IwVector3d corner01 = derivatives[0, 0];
			if (crSurface.IsSingularity(uvCorner01, out singularDirection))
			{
				crSurface.Evaluate(new IwVector2d(uvCorner01.x + domainSize.x * 1e-06, uvCorner01.y), 1, 1, true, true, false, derivatives);
				uTangent = derivatives[1, 0] * domainSize.x;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
				crSurface.Evaluate(new IwVector2d(uvCorner01.x, uvCorner01.y - domainSize.y * 1e-06), 1, 1, true, true, false, derivatives);
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = (twist + derivatives[1, 1] * domainSize.x * domainSize.y) / 2.0;
			}
			else
			{
				uTangent = derivatives[1, 0] * domainSize.x;
				vTangent = derivatives[0, 1] * domainSize.y;
				twist = derivatives[1, 1] * domainSize.x * domainSize.y;
			}
			controlPoints[0, 3] = (IwVector3d)corner01.CreateVector4d();
			IwVector3d point13 = corner01 + uTangent / 3.0;
			controlPoints[1, 3] = (IwVector3d)point13.CreateVector4d();
			IwVector3d point02 = corner01 - vTangent / 3.0;
			controlPoints[0, 2] = (IwVector3d)point02.CreateVector4d();
			IwVector3d point12 = point13 + point02 - corner01 - twist / 9.0;
			controlPoints[1, 2] = (IwVector3d)point12.CreateVector4d();

			IwNurbsSurface bezierSurface;
			IwNurbsSurface.CreateBezierSurface(4, 4, controlPoints, out bezierSurface);
			// The patch's 0..1 is mapped onto the domain (Reparameterize would cut it to that range).
			IwVector2d domainMin = crUVDomain.Min, domainMax = crUVDomain.Max;
			// Clamped cubic knot vectors with four copies of each end value, so the patch is
			// parameterised over exactly crUVDomain.
			bezierSurface.KnotVectorU = new double[] { domainMin.x, domainMin.x, domainMin.x, domainMin.x, domainMax.x, domainMax.x, domainMax.x, domainMax.x };
			bezierSurface.KnotVectorV = new double[] { domainMin.y, domainMin.y, domainMin.y, domainMin.y, domainMax.y, domainMax.y, domainMax.y, domainMax.y };
			bezierNurb = bezierSurface;
		}

		/// <summary>
		/// Debug drawing of one node. For analytic, head and auxiliary nodes, it marks in red the
		/// midpoint of each patch edge whose continuity is below MathContinuity1And2. It then
		/// traces the domain boundary on the surface with iso-curves inset by iShrinkPercent of the
		/// width on each side. Other non-Bezier types draw the UV rectangle and a 20% inset. Last,
		/// the domain centre is drawn in its class colour.
		/// </summary>
		public void DrawNode(int iNodeIndex, int iShrinkPercent)
		{
			IwTreeRef<int> tree = Tree;
			int auxIndex = tree.GetNodeData(iNodeIndex);
			IwAuxDataType nodeAuxDataType = tree.GetNodeAuxDataType(iNodeIndex);
			if (nodeAuxDataType == IwAuxDataType.AnalyticSurface || nodeAuxDataType == IwAuxDataType.BezierSurfaceHead || nodeAuxDataType == IwAuxDataType.AuxData)
			{
				double shrinkFactor = iShrinkPercent / 100.0;
				IwExtent2d nodeDomain = new IwExtent2d(GetAuxUVDomain(auxIndex));
				int patchIndex = GetAuxPatchIndex(auxIndex);
				IwPatchRef patch = m_sPatchMgr[patchIndex];
				if (patch != null)
				{
					IwVector3d edgePoint;
					if (patch.m_eUCurveConts0 < IwContinuityType.MathContinuity1And2)
					{
						m_crSurface.EvaluatePoint(nodeDomain.Evaluate(0.0, 0.5), out edgePoint);
						Gfx.Red();
						edgePoint.Draw();
						Gfx.Blue();
					}
					if (patch.m_eUCurveConts1 < IwContinuityType.MathContinuity1And2)
					{
						m_crSurface.EvaluatePoint(nodeDomain.Evaluate(1.0, 0.5), out edgePoint);
						Gfx.Red();
						edgePoint.Draw();
						Gfx.Blue();
					}
					if (patch.m_eVCurveConts0 < IwContinuityType.MathContinuity1And2)
					{
						m_crSurface.EvaluatePoint(nodeDomain.Evaluate(0.5, 0.0), out edgePoint);
						Gfx.Red();
						edgePoint.Draw();
						Gfx.Blue();
					}
					if (patch.m_eVCurveConts1 < IwContinuityType.MathContinuity1And2)
					{
						m_crSurface.EvaluatePoint(nodeDomain.Evaluate(0.5, 1.0), out edgePoint);
						Gfx.Red();
						edgePoint.Draw();
						Gfx.Blue();
					}
				}
				double vSize = nodeDomain.DiagonalVector.y;
				double uSize = nodeDomain.DiagonalVector.x;
				IwVector2d shrunkMin = nodeDomain.Min;
				IwVector2d shrunkMax = nodeDomain.Max;
				// For example, with iShrinkPercent 1 and u in 0..10, the traced U range is
				// 0.1..9.9. Degenerate iso-curves are skipped.
				shrunkMin.x += shrinkFactor * uSize;
				shrunkMax.x -= shrinkFactor * uSize;
				shrunkMin.y += shrinkFactor * vSize;
				shrunkMax.y -= shrinkFactor * vSize;
				IwExtent1d interval = new IwExtent1d(shrunkMin.x, shrunkMax.x);
				IwIsoCurve isoCurve = new IwIsoCurve(m_crSurface, IwSrfParamType.VDirection, shrunkMin.y, true);
				if (!isoCurve.IsDegenerate())
				{
					isoCurve.DrawInterval(interval);
				}
				isoCurve = new IwIsoCurve(m_crSurface, IwSrfParamType.VDirection, shrunkMax.y, true);
				if (!isoCurve.IsDegenerate())
				{
					isoCurve.DrawInterval(interval);
				}
				interval.SetMinMax(shrunkMin.y, shrunkMax.y);
				isoCurve = new IwIsoCurve(m_crSurface, IwSrfParamType.UDirection, shrunkMin.x, true);
				if (!isoCurve.IsDegenerate())
				{
					isoCurve.DrawInterval(interval);
				}
				isoCurve = new IwIsoCurve(m_crSurface, IwSrfParamType.UDirection, shrunkMax.x, true);
				if (!isoCurve.IsDegenerate())
				{
					isoCurve.DrawInterval(interval);
				}
			}
			else if (nodeAuxDataType != IwAuxDataType.BezierSurface)
			{
				IwExtent2d nodeDomain = GetAuxUVDomain(auxIndex);
				Gfx.Cyan();
				nodeDomain.Draw();
				if (GetAuxNodeClass(auxIndex) == IwNodeClassType.Inside)
				{
					Gfx.Green();
				}
				else if (GetAuxNodeClass(auxIndex) == IwNodeClassType.OnBoundary)
				{
					Gfx.Red();
				}
				else
				{
					Gfx.Blue();
				}
				nodeDomain.ExpandRelative(-0.2);
				nodeDomain.Draw();
			}
			// Red marks boundary nodes, green inside nodes and cyan outside nodes; a node of
			// unknown class gets no centre point.
			IwAuxDataRef aux = m_sAuxMgr[auxIndex];
			IwVector3d centerPoint;
			m_crSurface.EvaluatePoint(aux.m_sUVDomain.Evaluate(0.5, 0.5), out centerPoint);
			if (aux.m_eNodeClass == IwNodeClassType.OnBoundary)
			{
				GfxShortcuts.Red();
				centerPoint.Draw();
				GfxShortcuts.Black();
				return;
			}
			if (aux.m_eNodeClass == IwNodeClassType.Inside)
			{
				Gfx.Green();
				centerPoint.Draw();
				GfxShortcuts.Black();
				return;
			}
			if (aux.m_eNodeClass == IwNodeClassType.Outside)
			{
				Gfx.Cyan();
				centerPoint.Draw();
				GfxShortcuts.Black();
			}
		}

		/// <summary>
		/// Draws every leaf in tree order with a 1% inset, changing the current colour before each
		/// leaf.
		/// </summary>
		public void Draw()
		{
			IwTreeRef<int> tree = Tree;
			for (int node = tree.GetFirstLeafNode(); node != -1; node = tree.GetNextLeafNode(node))
			{
				Gfx.ChangeCurrentColor();
				DrawNode(node, 1);
			}
		}

		/// <summary>
		/// Draws only the UV rectangles of the leaves, changing colour before each one.
		/// </summary>
		public void Draw2D()
		{
			IwTreeRef<int> tree = Tree;
			for (int node = tree.GetFirstLeafNode(); node != -1; node = tree.GetNextLeafNode(node))
			{
				Gfx.ChangeCurrentColor();
				int auxIndex = tree.GetNodeData(node);
				IwAuxDataRef aux = m_sAuxMgr[auxIndex];
				aux.m_sUVDomain.Draw();
			}
		}

		/// <summary>
		/// Per-axis minimum UV extent over all auxiliary entries added through AddAux; the very
		/// large start value means the first entry's extent replaces it.
		/// </summary>
		public IwVector2d m_sMinDomainSize = new IwVector2d(1.7976931348623158e+307, 1.7976931348623158e+307);

		public int m_lNumSurfaces;

		public int m_lNumNodes;

		/// <summary>
		/// Pools of vertex and curve lists, created on first use. Each entry's m_lNext links to the
		/// next entry of the same node, and -1 ends the chain.
		/// </summary>
		public IwTArray<IwVertexListRef> m_sVertexLists;

		public IwTArray<IwCurveListRef> m_sCurveLists;

		protected IwTArray<IwVector4d> m_sControlPoints;

		protected IwTArray<double> m_sKnots;

		protected IwSurface m_crSurface;

		protected IwExtent2d m_sUVDomain;

		protected IwTArray<IwContinuityType> m_pUContinuities;

		protected IwTArray<IwContinuityType> m_pVContinuities;

		/// <summary>
		/// Patches referenced by auxiliary entries through their patch index; the build and
		/// subdivision methods keep this array in step with the tree.
		/// </summary>
		protected IwTArray<IwPatchRef> m_sPatchMgr;

		/// <summary>
		/// One entry per tree node, reached through the node's data value. It holds the node's UV
		/// domain, class, mark, surface piece, list heads and patch index.
		/// </summary>
		public IwTArray<IwAuxDataRef> m_sAuxMgr;

		protected int m_lBezierSize;

		protected int m_lTotalBezSize;

		protected int m_lNumUSpans;

		protected int m_lNumVSpans;

		/// <summary>
		/// Tolerance of the cached iso-boundary curves; a request must be at least this coarse to
		/// reuse them.
		/// </summary>
		protected double m_dIsoCurveTolerance;

		/// <summary>
		/// Starts at 30. ComputeNetConstants overwrites it when the net routine asks to stop
		/// subdividing because of a small angle tolerance.
		/// </summary>
		public double m_dStartFastSubdivisionAngleDeg;

		public bool m_bSwitchToFastSubdivision;

		/// <summary>
		/// Kept within 10..100 by SetTrimSubdivisionFactor; 20 by default.
		/// </summary>
		protected double m_dTrimSubdivisionFactor;

		private IwPatchBoundaryBoundingPlanes m_pPatchBoundaryBoundingPlanes;

		/// <summary>
		/// Surface pieces owned by a subdivision tree, including the top-level copy, and disposed
		/// with the cache; null for analytic trees.
		/// </summary>
		protected HashSet<IwSurface> m_sSubdivisionSurfaces;

		public bool m_haveTrimmedSurfaceCache;

		public bool m_faceWasModified;

		public bool m_processBoundaryCurves;

		public bool m_pointTestEnabled;

		public bool m_bFaceContainmentDone;

		/// <summary>
		/// Scratch stack for FindUVNodes and FindUVNodesMinSize. There is one per thread, so
		/// queries running on different threads use different stacks.
		/// </summary>
		[ThreadStatic]
		private static IwTArray<int> m_raFindUVNodes;

		/// <summary>
		/// Capacity of the recent-curve cache.
		/// </summary>
		private static int m_lNumberRecentSurfaceCacheObjs = 5;

		/// <summary>
		/// Number of filled slots in m_apRecentSurfaceCacheObjs, from 0 up to the capacity.
		/// </summary>
		private int m_lSrfCacheIndex;

		/// <summary>
		/// Recent curve sets, newest at slot 0.
		/// </summary>
		private IwAltSrfCache[] m_apRecentSurfaceCacheObjs = new IwAltSrfCache[IwSurfaceCacheRef.m_lNumberRecentSurfaceCacheObjs];

		/// <summary>
		/// Cached boundary iso-curves in build order u=min, v=min, u=max, v=max, shifted forward
		/// when one could not be created.
		/// </summary>
		private IwCurve[] m_pIsoBoundaryCurves = new IwCurve[4];
	}
}
