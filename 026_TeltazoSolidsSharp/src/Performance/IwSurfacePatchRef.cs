/*
 * Per-node patch records for a surface cache tree, each computing a pseudo box and a polar box on
 * first use and keeping them. IwAnalyticPatchRef bounds the cache's single surface over the UV
 * domain indexed by the node's data. IwSubDividedPatchRef bounds its own auxiliary surface over
 * that surface's natural domain; for a polar box without one, it unions the boxes of the node's
 * two children. Once a box's flag is set, later calls return the stored box whatever node is
 * passed, so one instance serves one node.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance;

public abstract class IwPatchRef
{
	protected IwPolarBox m_polarBox;
	protected IwPseudoBox m_pseudoBox;

	public bool IsPolarBoxComputed
	{
		get;
		protected set;
	}

	public bool IsPseudoBoxComputed
	{
		get;
		protected set;
	}

	public IwContinuityType m_eInternalContinuity;

	public IwContinuityType m_eUCurveConts0;
	public IwContinuityType m_eUCurveConts1;

	public IwContinuityType m_eVCurveConts0;
	public IwContinuityType m_eVCurveConts1;

	public IwPatchRef()
	{
		IsPolarBoxComputed = false;
		IsPseudoBoxComputed = false;
		// By default the patch interior counts as continuous to first and second order, and all
		// four boundaries as discontinuous until a caller sets them.
		m_eInternalContinuity = IwContinuityType.MathContinuity1And2;
		m_eUCurveConts0 = IwContinuityType.Discontinuous;
		m_eUCurveConts1 = IwContinuityType.Discontinuous;
		m_eVCurveConts0 = IwContinuityType.Discontinuous;
		m_eVCurveConts1 = IwContinuityType.Discontinuous;
	}

	/// <summary>
	/// Presetting a box marks it computed, so the matching Get call returns it without evaluating
	/// the surface.
	/// </summary>
	public void SetPseudoBox(IwPseudoBox pseudoBox)
	{
		IsPseudoBoxComputed = true;
		m_pseudoBox = pseudoBox;
	}

	public void SetPolarBox(IwPolarBox pPolarBox)
	{
		IsPolarBoxComputed = true;
		m_polarBox = pPolarBox;
	}

	public abstract IwPseudoBox GetPseudoBox(int iNode, IwSurfaceCacheRef surfaceCache);
	public abstract IwPolarBox GetPolarBox(int iNode, IwSurfaceCacheRef surfaceCache);
	public abstract IwExtent2d GetUVDomain(int iNode, IwSurfaceCacheRef surfaceCache);
	public abstract IwSurface? GetSurface(IwSurfaceCacheRef surfaceCache);
}

public class IwAnalyticPatchRef : IwPatchRef
{
	/// <summary>
	/// The node must carry analytic-surface aux data; its m_data is the index of the UV sub-domain
	/// that is bounded on first use.
	/// </summary>
	public override IwPseudoBox GetPseudoBox(int pNode, IwSurfaceCacheRef surfaceCache)
	{
		IwTreeRef<int> pTree = surfaceCache.Tree;

		IwAssert.IsTrue(pTree.GetNodeAuxDataType(pNode) == IwAuxDataType.AnalyticSurface, "pTree.GetNodeAuxDataType(pNode) == IwAuxDataType.AnalyticSurface");

		if (IsPseudoBoxComputed)
		{
			return m_pseudoBox;
		}

		int bbData = pTree.m_nodes[pNode].m_data;

		surfaceCache.Surface.CalculateBoundingBox(surfaceCache.GetAuxUVDomain(bbData), ref m_pseudoBox);

		IsPseudoBoxComputed = true;

		return m_pseudoBox;
	}

	public override IwPolarBox GetPolarBox(int pNode, IwSurfaceCacheRef surfaceCache)
	{
		IwTreeRef<int> pTree = surfaceCache.Tree;

		IwAssert.IsTrue(pTree.GetNodeAuxDataType(pNode) == IwAuxDataType.AnalyticSurface, "pTree.GetNodeAuxDataType(pNode) == IwAuxDataType.AnalyticSurface");

		if (IsPolarBoxComputed)
		{
			return m_polarBox;
		}

		int bbData = pTree.m_nodes[pNode].m_data;

		surfaceCache.Surface.CalculateBoundingBox(surfaceCache.GetAuxUVDomain(bbData), ref m_polarBox);

		IsPolarBoxComputed = true;

		return m_polarBox;
	}

	/// <summary>
	/// Not cached: the domain is looked up from the node data on every call.
	/// </summary>
	public override IwExtent2d GetUVDomain(int iNode, IwSurfaceCacheRef surfaceCache)
	{
		int uvDomainIndex = surfaceCache.Tree.GetNodeData(iNode);
		return surfaceCache.GetAuxUVDomain(uvDomainIndex);
	}

	public override IwSurface? GetSurface(IwSurfaceCacheRef surfaceCache)
	{
		return surfaceCache.Surface;
	}
}

public class IwSubDividedPatchRef : IwPatchRef
{
	public int m_treeIndex;
	public int m_auxIndex;
	/// <summary>
	/// The cache holding the aux surface at m_auxIndex that this patch bounds; GetPseudoBox and
	/// GetSurface use it instead of their surfaceCache argument.
	/// </summary>
	public IwSurfaceCacheRef m_surfaceCache;

	public IwSubDividedPatchRef(IwSurfaceCacheRef surfaceCache, int treeNodeIndex, int auxIndex)
	{
		m_surfaceCache = surfaceCache;
		m_treeIndex = treeNodeIndex;
		m_auxIndex = auxIndex;
	}

	/// <summary>
	/// Bounds the whole natural UV domain of the aux surface, not a node's sub-domain.
	/// </summary>
	public void CalculateBoundingBox(ref IwExtent3d sBBox, ref IwPseudoBox sPseudoBox)
	{
		IwSurface pSurf = m_surfaceCache.GetAuxSurface(m_auxIndex);

		//
		// Calling routines catch errors.
		//
		pSurf.CalculateBoundingBox(pSurf.NaturalUVDomain, ref sPseudoBox);
	}

	public void CalculateBoundingBox(ref IwExtent3d sBBox)
	{
		IwSurface pSurf = m_surfaceCache.GetAuxSurface(m_auxIndex);

		//
		// Calling routines catch errors.
		//
		pSurf.CalculateBoundingBox(pSurf.NaturalUVDomain, ref sBBox);
	}

	public override IwPseudoBox GetPseudoBox(int pNode, IwSurfaceCacheRef surfaceCache)
	{
		if (IsPseudoBoxComputed)
		{
			return m_pseudoBox;
		}

		IwSurface pSurf = m_surfaceCache.GetAuxSurface(m_auxIndex);

		//
		// Calling routines catch errors.
		//
		pSurf.CalculateBoundingBox(pSurf.NaturalUVDomain, ref m_pseudoBox);

		IsPseudoBoxComputed = true;

		return m_pseudoBox;
	}

	/// <summary>
	/// Leaf case: an AuxData node with a surface is bounded directly. Interior case: a node with a
	/// first child takes the union of both children's polar boxes, fetched through the cache and so
	/// possibly computed recursively. Otherwise only a message is raised and the flag stays false,
	/// so the next call tries again.
	/// </summary>
	public override IwPolarBox GetPolarBox(int iNode, IwSurfaceCacheRef surfaceCache)
	{
		IwTreeRef<int> pTree = surfaceCache.Tree;

		if (IsPolarBoxComputed)
		{
			return m_polarBox;
		}

		IwAuxDataType eAuxDataType = pTree.GetNodeAuxDataType(iNode);
		_ = pTree.m_nodes[iNode];

		if (eAuxDataType == IwAuxDataType.AuxData && m_surfaceCache.GetAuxSurface(m_auxIndex) is not null)
		{
			IwSurface pSurf = m_surfaceCache.GetAuxSurface(m_auxIndex);
			pSurf.CalculateBoundingBox(pSurf.NaturalUVDomain, ref m_polarBox);
			IsPolarBoxComputed = true;
		}
		else if (pTree.GetChild1OfNode(iNode) != -1)
		{
			int child1 = pTree.GetChild1OfNode(iNode);
			int child2 = pTree.GetChild2OfNode(iNode);

			IwPolarBox pBBoxChild1 = surfaceCache.GetNodePolarBox(child1);
			IwPolarBox pBBoxChild2 = surfaceCache.GetNodePolarBox(child2);

			pBBoxChild1.Union(pBBoxChild2, ref m_polarBox);

			IsPolarBoxComputed = true;
		}
		else
		{
			IwAssert.Message("Possible Problem");
		}
		return m_polarBox;
	}

	/// <summary>
	/// Uses the node's data as the aux index rather than m_auxIndex, so the domain follows
	/// whichever node is passed.
	/// </summary>
	public override IwExtent2d GetUVDomain(int iNode, IwSurfaceCacheRef surfaceCache)
	{
		int auxIndex = surfaceCache.Tree.GetNodeData(iNode);

		int bbData = auxIndex;

		return surfaceCache.GetAuxUVDomain(bbData);
	}

	public override IwSurface? GetSurface(IwSurfaceCacheRef surfaceCache)
	{
		return m_surfaceCache.GetAuxSurface(m_auxIndex);
	}
}
