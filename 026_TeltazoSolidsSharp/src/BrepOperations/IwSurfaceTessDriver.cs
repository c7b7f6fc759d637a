using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Decides how IwTess subdivides the UV tree of a face cache: a leaf is split while its
	/// chord height or normal turn exceeds the tolerances, or while its 3D sides break the
	/// length and aspect limits; no leaf is split below the minimum UV ratio of the face domain.
	/// Zero turns a tolerance off. Subclasses add tests (view-based silhouettes, offsets).
	/// </summary>
	public class IwSurfaceTessDriver
	{
		public double m_dChordHeight;
		public double m_dAngleToleranceDegrees;
		public double m_dMaxEdgeLength3D;
		public double m_dMinEdgeLength3D;
		public double m_dMinEdgeLengthRatioUV;
		public double m_dMaxAspectRatio;

		public IwSurfaceTessDriver(double dChordHeight, double dAngleToleranceDegrees, double dMaxEdgeLength3D,
			double dMinEdgeLength3D, double dMinEdgeLengthRatioUV, double dMaxAspectRatio)
		{
			m_dChordHeight = dChordHeight;
			m_dAngleToleranceDegrees = dAngleToleranceDegrees;
			m_dMaxEdgeLength3D = dMaxEdgeLength3D;
			m_dMinEdgeLength3D = dMinEdgeLength3D;
			m_dMinEdgeLengthRatioUV = dMinEdgeLengthRatioUV;
			m_dMaxAspectRatio = dMaxAspectRatio;
		}

		/// <summary>
		/// Tests a leaf against this driver's own chord height and angle tolerance.
		/// </summary>
		public virtual void TestAgainstTolerances(IwTessSrfCache pSurfaceCache, IwTreeLightRef<int> pTree, int pNode,
			out bool rbNeedsSubdivision, out IwSrfParamType reSubdivisionDirection)
		{
			TestAgainstTolerances(pSurfaceCache, pTree, pNode, m_dChordHeight, m_dAngleToleranceDegrees,
				out rbNeedsSubdivision, out reSubdivisionDirection);
		}

		/// <summary>
		/// Chord height first, then the angle, then the 3D sizes; each runs only while the tests
		/// before it pass. A chord height or angle once met is remembered in the node's aux data
		/// (children inherit it), so it is not measured again below that node.
		/// </summary>
		public virtual void TestAgainstTolerances(IwTessSrfCache pSurfaceCache, IwTreeLightRef<int> pTree, int pNode,
			double chordHeightTolerance, double angleToleranceDegrees,
			out bool rbNeedsSubdivision, out IwSrfParamType reSubdivisionDirection)
		{
			rbNeedsSubdivision = false;
			reSubdivisionDirection = IwSrfParamType.UDirection;
			int nAuxIndex = pTree.GetNodeData(pNode);
			IwAuxDataRef sAux = pSurfaceCache.m_sAuxMgr[nAuxIndex];
			IwExtent2d sDomain = sAux.m_sUVDomain;
			IwSurface pSurface = pSurfaceCache.Surface;
			bool bSplit = false;
			IwSrfParamType eDirection = IwSrfParamType.UDirection;

			if (!sAux.m_bChordHeightSatisfied)
			{
				if (chordHeightTolerance > 1e-12)
				{
					pSurfaceCache.ComputeNetConstants(pSurface, sDomain, null, true, false,
						out double dUCH, out double dVCH, out double _, out double _);
					double dCH2 = chordHeightTolerance * chordHeightTolerance;
					if (dUCH * dUCH > dCH2 || dVCH * dVCH > dCH2)
					{
						bSplit = true;
						if (dUCH < dVCH)
							eDirection = IwSrfParamType.VDirection;
					}
				}
				if (!bSplit)
					sAux.m_bChordHeightSatisfied = true;
			}

			if (!bSplit && !sAux.m_bAngleTolSatisfied)
			{
				if (angleToleranceDegrees > 1e-12)
				{
					pSurfaceCache.ComputeNetConstants(pSurface, sDomain, null, false, true,
						out double _, out double _, out double dUAngleDeg, out double dVAngleDeg);
					if (dUAngleDeg > angleToleranceDegrees || dVAngleDeg > angleToleranceDegrees)
					{
						bSplit = true;
						if (dUAngleDeg < dVAngleDeg)
							eDirection = IwSrfParamType.VDirection;
					}
				}
				if (!bSplit)
					sAux.m_bAngleTolSatisfied = true;
			}
			pSurfaceCache.m_sAuxMgr[nAuxIndex] = sAux;

			if (!bSplit && (m_dMaxAspectRatio != 0 || m_dMaxEdgeLength3D != 0 || m_dMinEdgeLength3D != 0))
			{
				IwVector2d vAspect = new IwVector2d();
				IwVector2d vMaxSide = new IwVector2d();
				IwVector2d vMinSide = new IwVector2d();
				pSurfaceCache.GetCorners(pSurface, sDomain, out IwVector3d p0, out IwVector3d p1, out IwVector3d p2,
					out IwVector3d p3, out IwExtent2d _);
				pSurfaceCache.ComputeSizeTolerances(p0, p1, p2, p3, ref vAspect, ref vMaxSide, ref vMinSide);
				if (m_dMaxEdgeLength3D != 0 && (vMaxSide.x > m_dMaxEdgeLength3D || vMaxSide.y > m_dMaxEdgeLength3D))
					bSplit = true;
				if (m_dMaxAspectRatio != 0 && (vAspect.x > m_dMaxAspectRatio || vAspect.y > m_dMaxAspectRatio))
					bSplit = true;
				// A node already under the minimum side in both directions is not split for size.
				if (m_dMinEdgeLength3D != 0 && vMinSide.x < m_dMinEdgeLength3D && vMinSide.y < m_dMinEdgeLength3D)
					bSplit = false;
				// A size-driven split cuts the longer 3D direction.
				eDirection = vMaxSide.x > vMaxSide.y ? IwSrfParamType.UDirection : IwSrfParamType.VDirection;
			}

			if (!bSplit)
				return;

			// A node thinner than the ratio (0.001 unless set) of the face domain is only split
			// the other way, and only when it is long that way; otherwise it stays a leaf.
			IwVector2d vParentSize = pSurfaceCache.GetUVDomain().DiagonalVector;
			IwVector2d vChildSize = sDomain.DiagonalVector;
			double dMinRatio = m_dMinEdgeLengthRatioUV != 0 ? m_dMinEdgeLengthRatioUV : 0.001;
			if (vChildSize.x < vParentSize.x * dMinRatio)
			{
				if (vChildSize.y > vParentSize.y / 10.0)
					eDirection = IwSrfParamType.VDirection;
				else
					return;
			}
			if (vChildSize.y < vParentSize.y * dMinRatio)
			{
				if (vChildSize.x > vParentSize.x / 10.0)
					eDirection = IwSrfParamType.UDirection;
				else
					return;
			}
			rbNeedsSubdivision = true;
			reSubdivisionDirection = eDirection;
		}
	}
}
