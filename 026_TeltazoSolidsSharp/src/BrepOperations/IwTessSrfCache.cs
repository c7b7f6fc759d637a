using System;
using A;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Per-face cache of IwTess: a binary tree over the face's UV domain whose leaves meet the
	/// surface driver's tolerances. Each tree node holds an index into the aux array (UV domain,
	/// satisfied tolerances, node class, owning face). Once the face's UV polygon brep is cached,
	/// BuildTree also classes every node as inside, outside or on the trim boundary. A node may
	/// stand for an implicit block, a regular grid of U and V splits.
	/// </summary>
	public class IwTessSrfCache : IwCacheObj
	{
		private IwFace m_pFace;
		private IwSurface m_pSurface;
		private IwSurfaceTessDriver m_pDriver;
		private IwExtent2d m_sUVDomain;
		private IwTreeLightRef<int> m_pTree;

		[ThreadStatic] private static IwTArray<int> s_aNodeStack;

		internal TessellationTolerances Tolerances { get; private set; }
		public IwTessPerformanceType TessellationPerformance;

		public IwTArray<IwAuxDataRef> m_sAuxMgr;
		public IwTArray<IwImplicitSubdivisionBlock> m_sImplicitBlocks;
		/// <summary>Smallest U and V size of any node.</summary>
		public IwVector2d m_sMinDomainSize = new IwVector2d(1.7976931348623158e+307, 1.7976931348623158e+307);
		/// <summary>Node size IwTess measures edges against; zero until it is set.</summary>
		public IwVector2d m_sMinNodeSize;
		public double m_dStartFastSubdivisionAngleDeg;
		/// <summary>The face's trim loops in UV, set by IwTess.RefineFaceUVSegments.</summary>
		public IwPolyBrep m_pUVPolyBrep;
		/// <summary>U and V values of a rectangular grid tessellation (null when not one).</summary>
		public IwTArray<double> m_pRectUVList;
		public IwTArray<double> m_pRectUVList2;
		/// <summary>U and V sample values of a grid face (null when not one).</summary>
		public IwTArray<double> m_pUPoints;
		public IwTArray<double> m_pVPoints;
		/// <summary>Tessellation splits of the face in U and in V.</summary>
		public IwTArray<double> m_pTessUSplits;
		public IwTArray<double> m_pTessVSplits;
		/// <summary>Grid for the interior rectangles; null gives the default size.</summary>
		public IwPolygonGrid2D m_pInteriorGrid;

		/// <summary>
		/// pOptSurface replaces the face's surface when given.
		/// </summary>
		public IwTessSrfCache(IwFace pFace, IwSurface pOptSurface, IwSurfaceTessDriver pDriver, double dChordHeight,
			double dAngleToleranceRadians, double dMaxEdgeLength3D, double dMinEdgeLength3D, double dMinEdgeLengthRatioUV,
			double dMaxAspectRatio, IwTessPerformanceType eTessPerformance)
		{
			m_pFace = pFace;
			m_pSurface = pOptSurface ?? pFace.Surface;
			m_pDriver = pDriver;
			m_sUVDomain = pFace.UVDomain;
			Tolerances = new TessellationTolerances(dChordHeight, dAngleToleranceRadians, dMaxEdgeLength3D, dMinEdgeLength3D, dMinEdgeLengthRatioUV, dMaxAspectRatio);
			TessellationPerformance = eTessPerformance;
			m_dStartFastSubdivisionAngleDeg = 30.0;
			m_sAuxMgr = new IwTArray<IwAuxDataRef>();
			m_sImplicitBlocks = new IwTArray<IwImplicitSubdivisionBlock>();
		}

		public IwSurface Surface
		{
			get { return m_pSurface; }
		}

		public IwTreeLightRef<int> Tree
		{
			get { return m_pTree; }
		}

		public IwFace GetFace()
		{
			return m_pFace;
		}

		public IwExtent2d GetUVDomain()
		{
			return m_sUVDomain;
		}

		public IwAuxDataRef[] GetAuxArray()
		{
			return m_sAuxMgr.DataArray;
		}

		public IwExtent2d GetAuxUVDomain(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_sUVDomain;
		}

		public void SetAuxFace(int auxIndex, IwFace pFace)
		{
			m_sAuxMgr.DataArray[auxIndex].m_pFace = pFace;
		}

		public void SetAuxUserInt(int auxIndex, int lUserInt)
		{
			m_sAuxMgr.DataArray[auxIndex].m_lUserInt = lUserInt;
		}

		/// <summary>
		/// An implicit block's aux record keeps the block's index as its patch index.
		/// </summary>
		public bool IsAuxImplicitBlock(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_lPatchIndex >= 0;
		}

		public int GetAuxImplicitBlockIndex(int auxIndex)
		{
			return m_sAuxMgr.DataArray[auxIndex].m_lPatchIndex;
		}

		/// <summary>
		/// Adds an aux record and keeps the smallest node size seen.
		/// </summary>
		private int AddAux(IwAuxDataRef sAux)
		{
			IwVector2d vSize = sAux.m_sUVDomain.DiagonalVector;
			m_sMinDomainSize.x = Math.Min(m_sMinDomainSize.x, vSize.x);
			m_sMinDomainSize.y = Math.Min(m_sMinDomainSize.y, vSize.y);
			m_sAuxMgr.Add(sAux);
			return m_sAuxMgr.Size - 1;
		}

		private int AddNode(int lParent, IwAuxDataRef sAux)
		{
			IwTreeLightNodeRef<int> sNode = new IwTreeLightNodeRef<int>();
			sNode.Init();
			sNode.m_lParent = lParent;
			sNode.m_pData = AddAux(sAux);
			m_pTree.m_pNodes.Add(sNode);
			return m_pTree.m_pNodes.Size - 1;
		}

		/// <summary>
		/// Rebuilds the tree from the whole face domain: leaves are split in half, in the
		/// direction the driver asks, until the driver accepts every leaf. Then the nodes are
		/// classed against the UV polygon brep, if one is cached.
		/// </summary>
		public void BuildTree()
		{
			if (m_pTree != null)
				m_pTree.Dispose();
			m_pTree = new IwTreeLightRef<int>(this);
			m_sAuxMgr.ReSet();
			m_sImplicitBlocks.ReSet();
			m_sMinDomainSize = new IwVector2d(1.7976931348623158e+307, 1.7976931348623158e+307);
			IwAuxDataRef sTop = new IwAuxDataRef();
			sTop.m_lPatchIndex = -1;
			sTop.m_sUVDomain = m_sUVDomain;
			sTop.m_pSurface = m_pSurface;
			m_pTree.SetTopNode(AddNode(-1, sTop));
			using (IwTArray<int> aStack = new IwTArray<int>(64))
			{
				aStack.Add(m_pTree.TopNode);
				while (aStack.Size > 0)
				{
					int lNode = aStack.LastElement; aStack.RemoveLast();
					m_pDriver.TestAgainstTolerances(this, m_pTree, lNode, out bool bSplit, out IwSrfParamType eDirection);
					if (!bSplit)
						continue;
					SubdivideNode(lNode, eDirection);
					aStack.Add(m_pTree.GetChild1OfNode(lNode));
					aStack.Add(m_pTree.GetChild2OfNode(lNode));
				}
			}
			if (m_pUVPolyBrep != null)
			{
				IwTArray<IwPolyEdge> aEdges = new IwTArray<IwPolyEdge>(256);
				m_pUVPolyBrep.GetPolyEdges(aEdges);
				ClassifyNode(m_pTree.TopNode, aEdges);
			}
		}

		/// <summary>
		/// Halves a leaf's domain in the given direction; the children copy the parent's aux
		/// record (its met tolerances included).
		/// </summary>
		private void SubdivideNode(int lNode, IwSrfParamType eDirection)
		{
			IwAuxDataRef sAux = m_sAuxMgr[m_pTree.GetNodeData(lNode)];
			IwExtent2d sDomain = sAux.m_sUVDomain;
			IwVector2d vMid = sDomain.Evaluate(0.5, 0.5);
			IwAuxDataRef sAux1 = sAux, sAux2 = sAux;
			sAux1.m_eSplitDir = sAux2.m_eSplitDir = eDirection;
			if (eDirection == IwSrfParamType.UDirection)
			{
				sAux1.m_sUVDomain = new IwExtent2d(sDomain.Min, new IwVector2d(vMid.x, sDomain.Max.y));
				sAux2.m_sUVDomain = new IwExtent2d(new IwVector2d(vMid.x, sDomain.Min.y), sDomain.Max);
			}
			else
			{
				sAux1.m_sUVDomain = new IwExtent2d(sDomain.Min, new IwVector2d(sDomain.Max.x, vMid.y));
				sAux2.m_sUVDomain = new IwExtent2d(new IwVector2d(sDomain.Min.x, vMid.y), sDomain.Max);
			}
			int lChild1 = AddNode(lNode, sAux1);
			int lChild2 = AddNode(lNode, sAux2);
			m_pTree.SetChild1OfNode(lNode, lChild1);
			m_pTree.SetChild2OfNode(lNode, lChild2);
		}

		/// <summary>
		/// A node that a trim edge passes through or touches (within the UV polygon's tolerance)
		/// is on the boundary, and its children are classed with only the edges that reach it;
		/// any other node is inside or outside as its centre is, and so is its whole subtree. An
		/// inside node thus never shares a side with the trim loop, which leaves room between the
		/// loop and the interior rectangles.
		/// </summary>
		private void ClassifyNode(int lNode, IwTArray<IwPolyEdge> aEdges)
		{
			int lAux = m_pTree.GetNodeData(lNode);
			IwExtent2d sDomain = GetAuxUVDomain(lAux);
			// An edge within the UV tolerance of a side touches it.
			IwExtent2d sTouchDomain = sDomain;
			sTouchDomain.ExpandAbsolute(m_pUVPolyBrep.Tolerance, m_pUVPolyBrep.Tolerance);
			IwTArray<IwPolyEdge> aCrossing = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge pEdge in aEdges)
			{
				if (SegmentCrossesBox(pEdge.StartPoint, pEdge.EndPoint, sTouchDomain))
					aCrossing.Add(pEdge);
			}
			IwNodeClassType eClass = IwNodeClassType.OnBoundary;
			if (aCrossing.Size == 0)
			{
				IwVector2d vCentre = sDomain.Evaluate(0.5, 0.5);
				eClass = IwNodeClassType.Outside;
				foreach (IwPolyFace pPolyFace in m_pUVPolyBrep.GetPolyFaces())
				{
					pPolyFace.PointInPolygon(new IwVector3d(vCentre.x, vCentre.y, 0.0), out bool bInside, false);
					if (bInside)
					{
						eClass = IwNodeClassType.Inside;
						break;
					}
				}
			}
			m_sAuxMgr.DataArray[lAux].m_eNodeClass = eClass;
			int lChild1 = m_pTree.GetChild1OfNode(lNode);
			if (lChild1 == -1)
				return;
			if (eClass == IwNodeClassType.OnBoundary)
			{
				ClassifyNode(lChild1, aCrossing);
				ClassifyNode(m_pTree.GetChild2OfNode(lNode), aCrossing);
				return;
			}
			IwTArray<int> aLeaves = new IwTArray<int>();
			GetNodeLeafNodes(lNode, aLeaves);
			foreach (int lLeaf in aLeaves)
				m_sAuxMgr.DataArray[m_pTree.GetNodeData(lLeaf)].m_eNodeClass = eClass;
		}

		/// <summary>
		/// Liang-Barsky clip of the segment (in UV, z ignored) against the box.
		/// </summary>
		private static bool SegmentCrossesBox(IwVector3d vStart, IwVector3d vEnd, IwExtent2d sBox)
		{
			double t0 = 0.0, t1 = 1.0;
			double[] p = { -(vEnd.x - vStart.x), vEnd.x - vStart.x, -(vEnd.y - vStart.y), vEnd.y - vStart.y };
			double[] q = { vStart.x - sBox.Min.x, sBox.Max.x - vStart.x, vStart.y - sBox.Min.y, sBox.Max.y - vStart.y };
			for (int i = 0; i < 4; i++)
			{
				if (p[i] == 0.0)
				{
					if (q[i] < 0.0)
						return false;
					continue;
				}
				double t = q[i] / p[i];
				if (p[i] < 0.0)
					t0 = Math.Max(t0, t);
				else
					t1 = Math.Min(t1, t);
				if (t0 > t1)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Collects the leaves below a node (the node itself when it is a leaf).
		/// </summary>
		public void GetNodeLeafNodes(int lNode, IwTArray<int> rLeafNodes)
		{
			rLeafNodes.ReSet();
			IwTArray<int> aStack = s_aNodeStack ??= new IwTArray<int>(64);
			aStack.ReSet();
			aStack.Add(lNode);
			while (aStack.Size > 0)
			{
				int lCurrent = aStack.LastElement; aStack.RemoveLast();
				int lChild1 = m_pTree.GetChild1OfNode(lCurrent);
				if (lChild1 == -1)
				{
					rLeafNodes.Add(lCurrent);
					continue;
				}
				aStack.Add(lChild1);
				aStack.Add(m_pTree.GetChild2OfNode(lCurrent));
			}
		}

		/// <summary>
		/// Collects every node, inner ones included, whose domain is not disjoint from the given
		/// one.
		/// </summary>
		public void FindUVNodes(IwExtent2d crUVDomain, IwTArray<int> rNodes)
		{
			rNodes.ReSet();
			IwTArray<int> aStack = s_aNodeStack ??= new IwTArray<int>(64);
			aStack.ReSet();
			aStack.Add(m_pTree.TopNode);
			while (aStack.Size > 0)
			{
				int lNode = aStack.LastElement; aStack.RemoveLast();
				if (GetAuxUVDomain(m_pTree.GetNodeData(lNode)).AreDisjoint(crUVDomain))
					continue;
				rNodes.Add(lNode);
				int lChild1 = m_pTree.GetChild1OfNode(lNode);
				if (lChild1 != -1)
				{
					aStack.Add(lChild1);
					aStack.Add(m_pTree.GetChild2OfNode(lNode));
				}
			}
		}

		/// <summary>
		/// Collects the leaves of the given class whose domain is not disjoint from the given one.
		/// </summary>
		public void FindUVNodesOfClass(IwExtent2d crUVDomain, IwNodeClassType eNodeClass, IwTArray<int> rNodes)
		{
			FindUVNodes(crUVDomain, rNodes);
			for (int i = rNodes.Size - 1; i >= 0; i--)
			{
				int lNode = rNodes[i];
				if (m_pTree.GetChild1OfNode(lNode) != -1 || m_sAuxMgr.DataArray[m_pTree.GetNodeData(lNode)].m_eNodeClass != eNodeClass)
					rNodes.RemoveAt(i);
			}
		}

		/// <summary>
		/// The smallest U and V size of the leaves that overlap the domain; both stay at the
		/// largest double when none does.
		/// </summary>
		public void FindUVNodesMinSize(IwExtent2d crUVDomain, out IwVector2d rMinSize)
		{
			rMinSize = new IwVector2d(1.7976931348623158e+307, 1.7976931348623158e+307);
			using (IwTArray<int> aNodes = new IwTArray<int>(64))
			{
				FindUVNodes(crUVDomain, aNodes);
				foreach (int lNode in aNodes)
				{
					if (m_pTree.GetChild1OfNode(lNode) != -1)
						continue;
					IwVector2d vSize = GetAuxUVDomain(m_pTree.GetNodeData(lNode)).DiagonalVector;
					rMinSize.x = Math.Min(rMinSize.x, vSize.x);
					rMinSize.y = Math.Min(rMinSize.y, vSize.y);
				}
			}
		}

		/// <summary>
		/// Chord heights and normal turns of the surface over the domain (see
		/// IwNURBSRef.compute_net_constants). A surface whose angle measure stops the subdivision
		/// sets the fast-subdivision angle to the angle tolerance.
		/// </summary>
		public void ComputeNetConstants(IwSurface pSurface, IwExtent2d sUVDomain, IwNurbsSurface cpSur, bool bDoChordHeight,
			bool bDoAngle, out double rdUChordHeight, out double rdVChordHeight, out double rdUAngleDeg, out double rdVAngleDeg)
		{
			IwNURBSRef.compute_net_constants(pSurface, sUVDomain, cpSur, bDoChordHeight, bDoAngle, out rdUChordHeight,
				out rdVChordHeight, out rdUAngleDeg, out rdVAngleDeg, out bool bStopSubdividing);
			if (bStopSubdividing)
				m_dStartFastSubdivisionAngleDeg = Tolerances.AngleInRadians;
		}

		/// <summary>
		/// The surface points at the four corners of the domain.
		/// </summary>
		public void GetCorners(IwSurface pSurface, IwExtent2d sUVDomain, out IwVector3d rU0V0Point, out IwVector3d rU1V0Point,
			out IwVector3d rU1V1Point, out IwVector3d rU0V1Point, out IwExtent2d rUVDomain)
		{
			pSurface.EvaluatePoint(sUVDomain.Evaluate(0.0, 0.0), out rU0V0Point);
			pSurface.EvaluatePoint(sUVDomain.Evaluate(1.0, 0.0), out rU1V0Point);
			pSurface.EvaluatePoint(sUVDomain.Evaluate(1.0, 1.0), out rU1V1Point);
			pSurface.EvaluatePoint(sUVDomain.Evaluate(0.0, 1.0), out rU0V1Point);
			rUVDomain = sUVDomain;
		}

		/// <summary>
		/// Side lengths from the four corners. When one of two opposite sides is degenerate (as at
		/// a pole), its minimum is the longer side so it does not count as tiny.
		/// </summary>
		public void ComputeSizeTolerances(IwVector3d crU0V0Point, IwVector3d crU1V0Point, IwVector3d crU1V1Point, IwVector3d crU0V1Point,
			ref IwVector2d rAspectRatio, ref IwVector2d rMaxSideLength3D, ref IwVector2d rMinSideLength3D)
		{
			double dLengthTol = IwMath.ZeroTolerance * (1 + crU0V0Point.MaxDimension + crU1V1Point.MaxDimension);
			double dU1 = crU0V0Point.DistanceBetween(crU1V0Point);
			double dU2 = crU0V1Point.DistanceBetween(crU1V1Point);
			double dV1 = crU0V0Point.DistanceBetween(crU0V1Point);
			double dV2 = crU1V0Point.DistanceBetween(crU1V1Point);
			double dUMax = Math.Max(dU1, dU2), dVMax = Math.Max(dV1, dV2);
			double dUMin = Math.Min(dU1, dU2), dVMin = Math.Min(dV1, dV2);
			if (dUMin < dLengthTol)
				dUMin = dUMax;
			if (dVMin < dLengthTol)
				dVMin = dVMax;
			rAspectRatio.x = dUMax / dVMax;
			rAspectRatio.y = dVMax / dUMax;
			rMaxSideLength3D.x = dUMax;
			rMaxSideLength3D.y = dVMax;
			rMinSideLength3D.x = dUMin;
			rMinSideLength3D.y = dVMin;
		}

		protected override void Dispose(bool disposing)
		{
			if (IsDisposed)
				return;
			if (disposing)
			{
				m_pTree?.Dispose();
				m_sAuxMgr.Dispose();
				m_sImplicitBlocks.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
