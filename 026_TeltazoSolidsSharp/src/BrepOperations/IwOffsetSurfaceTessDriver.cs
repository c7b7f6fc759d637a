using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public class IwOffsetSurfaceTessDriver : IwSurfaceTessDriver
	{
		public IwOffsetSurfaceTessDriver(double dChordHeight, double dAngleToleranceDegrees, double dMaxEdgeLength3D, double dMinEdgeLength3D, double dMinEdgeLengthRatioUV, double dMaxAspectRatio) :
			base(dChordHeight, dAngleToleranceDegrees, dMaxEdgeLength3D, dMinEdgeLength3D, dMinEdgeLengthRatioUV, dMaxAspectRatio) { }

		private IwOffsetTess m_OffsetTess;

		public IwOffsetTess OffsetTess {
			get { return m_OffsetTess;  }
			set { m_OffsetTess = value; } 
		}

		/// <summary>
		/// Test against tolerances.
		/// </summary>
		public override void TestAgainstTolerances(IwTessSrfCache pSurfaceCache, IwTreeLightRef<int> pTree, int pNode, out bool rbNeedsSubdivision, out IwSrfParamType reSubdivisionDirection)
		{
			// Base tolerances win; this driver only adds checks once the base accepts the node.
			base.TestAgainstTolerances(pSurfaceCache, pTree, pNode, out rbNeedsSubdivision, out reSubdivisionDirection);
			if (rbNeedsSubdivision) {
				return;
			}

			rbNeedsSubdivision = false;
			reSubdivisionDirection = IwSrfParamType.UDirection;

			// If the node is subdivided then the custom data type is nothing.
			IwAuxDataType eChildType = pTree.GetNodeAuxDataType(pNode);
			// The node must be a leaf here.
			if (pTree.GetChild1OfNode(pNode) != -1)
			{
				IwAssert.Fails();
			}

			// Determine how much surface subdivision we need. This is based upon the
			// chord height tolerance.
			double dCH2 = m_dChordHeight * m_dChordHeight;
			// Despite the name, this holds degrees and is unused below.
			double dAngleTolRadians = m_dAngleToleranceDegrees;

			// miu, miv are the biggest angular turns across the face
			// that represent the highest second order difference possible
			double miu = 0.0;
			double miv = 0.0;
			// This box is never filled, so the intervals read from it are not taken from the node.
			IwPseudoBox sVert = new IwPseudoBox();
			IwNurbsSurface pNurbsH = null;

			// Look at the aux data. This is taken from the auxiliary data of the
			// IwSrfTessCache so it doesn't have to be recomputed.
			IwAuxDataRef pAuxData = pSurfaceCache.m_sAuxMgr[pTree.GetNodeData(pNode)];

			// If the domain of the surface is disjoint from this leaf node then we don't have to continue
			// because there nothing outside the quadtree leaf node domain
			if (pSurfaceCache.GetFace().UVDomain.AreDisjoint(pAuxData.m_sUVDomain))
				return;

			// Look at the auxiliary data for what this leaf node deals with.
			IwSurface pSurface = null;
			IwExtent2d vDomain = new IwExtent2d();
			
			IwSurface trueSurface = pSurfaceCache.Surface;

			// The lookup uses the face's own surface as the key and throws if it is absent; the
			// offset surface replaces it for all tests.
			pSurface = OffsetTess.OffsetSurfaces[trueSurface];

			if (pSurface == null)
				return;

			vDomain = pAuxData.m_sUVDomain;
			
			// Check to see that the surface looks correct
			bool grabThisBox = false;
			IwSrfParamType testSubdivisionDirection = IwSrfParamType.UDirection;

			if (dCH2 > 1e-12)
			{
				IwExtent1d u_box, v_box, t_box;
				sVert.GetIntervals(out u_box, out v_box, out t_box);
				double dTHI = t_box.Max, dTLO = t_box.Min;

				// We have a box, so use it to compute the angle
				double uts1, vts1;
				pSurfaceCache.ComputeNetConstants(pSurface, vDomain, pNurbsH,
					true, false, out miu, out miv, out uts1, out vts1);

				// Miu and miv are compared squared against the squared chord height, subdividing
				// across the larger turn.
				if ((miu * miu > dCH2) | (miv * miv > dCH2))
				{
					grabThisBox = true;
					if (miu < miv)
		                testSubdivisionDirection = IwSrfParamType.VDirection;
				}
			}

			if (!grabThisBox)
			{
				// need to consider the cases where we choose this tessellation node and its
				// not good for the overall MAXSIZEEDGE constraints
				// need to consider the case where we choose to divide along the long direction
				// of the box.  Does it make the situation worse?

				IwVector2d npc = new IwVector2d();

				if ((m_dMaxAspectRatio != 0) || (m_dMaxEdgeLength3D != 0) || (m_dMinEdgeLength3D != 0))
				{
					IwVector3d p3dC0 = new IwVector3d();
					IwVector3d p3dC1 = new IwVector3d();
					IwVector3d p3dC2 = new IwVector3d();
					IwVector3d p3dC3 = new IwVector3d();
					IwExtent2d sNodeUVDomain = new IwExtent2d();

					IwVector2d SizeUV = new IwVector2d();
					IwVector2d vNodeSizeTols_min = new IwVector2d();

					// controls aspect ratios and edge lengths
					pSurfaceCache.GetCorners(pSurface, pAuxData.m_sUVDomain, out p3dC0, out p3dC1, out p3dC2, out p3dC3,
						out sNodeUVDomain);
					pSurfaceCache.ComputeSizeTolerances(p3dC0, p3dC1, p3dC2, p3dC3,
						ref npc, ref SizeUV, ref vNodeSizeTols_min);

					// SizeUV gets set by ComputeSizeTolerances above and gives the max distance
					// while vNodeSizeTols_min gives the minimum distance of each leaf node

					// this prevents us from dividing another time when the edge length already falls beneath the
					// MAXSIZEEDGE constraint.
					if (m_dMaxEdgeLength3D != 0)
						if ((SizeUV.x > m_dMaxEdgeLength3D) || (SizeUV.y > m_dMaxEdgeLength3D))
							grabThisBox = true;
						 
					// Convert the NPC sizes to U or V direction in aspect ratio was exceeded.
					if (m_dMaxAspectRatio != 0)
						if ((npc.x > m_dMaxAspectRatio) || (npc.y > m_dMaxAspectRatio))
							grabThisBox = true;

					// This picks the longer 3D size even when no size or aspect limit fired.
					if (SizeUV.x > SizeUV.y)
						 testSubdivisionDirection = IwSrfParamType.UDirection;
					else
						testSubdivisionDirection = IwSrfParamType.VDirection;

					// this prevents us from dividing when the MINSIZEEDGE constraint
					// has already been met
					if (m_dMinEdgeLength3D != 0)
						if ((vNodeSizeTols_min.x < m_dMinEdgeLength3D) && (vNodeSizeTols_min.y < m_dMinEdgeLength3D))
							grabThisBox = false;
				}
			}

			// Before we commit to grabbing this node because we like the difference between
			// the channels, we need to see if the uv area of this child node is enough to
			// be worth pursuing
			if (grabThisBox)
			{
				// If only one direction is too small, then divide in the other direction only.
				// This helps reduce the total triangle count so that it closer approximates what the option
				// "FEWPOLYGONS" wants to do
				
				IwVector2d uvParentSize = pSurfaceCache.GetUVDomain().DiagonalVector;
				IwVector2d uvChildSize = pAuxData.m_sUVDomain.DiagonalVector;
                // Default ratio of 0.1% of the parent UV size when no ratio is configured.
                double dMinEdgeLengthRatio = 0.001;

                if (m_dMinEdgeLengthRatioUV != 0)
                    dMinEdgeLengthRatio = m_dMinEdgeLengthRatioUV;

                // need to consider the idea of this child node being so similar to its parents size
                // that a subdivision is no target... if its X size is less than 0.1% of the parent
				if (uvChildSize.x < uvParentSize.x * dMinEdgeLengthRatio) {
					// but we consider this subdivision good if this child containment is long in the y direction
					// and its not too small in the V direction
					if (uvChildSize.y > uvParentSize.y / 10.0)
						testSubdivisionDirection = IwSrfParamType.VDirection;
					else
						return;
				}
				// do the same determination for the y direction
				if (uvChildSize.y < uvParentSize.y * dMinEdgeLengthRatio) {
					// A child thin in both directions returns without subdividing.
					if (uvChildSize.x > uvParentSize.x / 10.0)
						testSubdivisionDirection = IwSrfParamType.UDirection;
					else
						return;
				}

				rbNeedsSubdivision = true;
				reSubdivisionDirection = testSubdivisionDirection;
			}
		}
	}
}
