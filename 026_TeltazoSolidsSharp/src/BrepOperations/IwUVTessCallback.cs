using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Lets IwPolyFace.TessellateWithQuads pave a face's UV polygon: points are mapped to 3D on
	/// the face's surface, an edge is short enough when it meets the surface tolerances of
	/// IwTess, and new points snap to the grid of U and V splits.
	/// </summary>
	public class IwUVTessCallback : IwTessCallback
	{
		public IwTArray<double> m_vUSplits;
		public IwTArray<double> m_vVSplits;

		private IwSurface m_pSurface;
		private IwTessSrfCache m_pCache;
		private IwFace m_pFace;
		private IwTess m_pTess;

		public IwUVTessCallback(IwSurface pSurface, IwTessSrfCache pCache, IwFace pFace, IwTess pTess)
		{
			m_pSurface = pSurface;
			m_pCache = pCache;
			m_pFace = pFace;
			m_pTess = pTess;
		}

		public override IwVector3d Get3DPoint(IwVector3d crInPoint)
		{
			m_pSurface.EvaluatePoint(new IwVector2d(crInPoint), out IwVector3d vPoint);
			return vPoint;
		}

		/// <summary>
		/// UV polygons lie in the z = 0 plane, counter-clockwise about +Z.
		/// </summary>
		public override IwVector3d GetNormal(IwPolyFace pPFace)
		{
			return new IwVector3d(0.0, 0.0, 1.0);
		}

		public override bool IsEdgeShortEnough(IwVector3d crStartPt, IwVector3d crEndPt, double dRatio)
		{
			return m_pTess.CheckAgainstSurfaceTolerances(m_pCache, crStartPt, crEndPt, dRatio);
		}

		/// <summary>
		/// The split grid point nearest to the test point, with its U and V indices (-1 and the
		/// test coordinate where a direction has no splits).
		/// </summary>
		public override IwVector3d FindPointNear(IwVector3d crTest, out int rlUIndex, out int rlVIndex)
		{
			IwVector3d vNear = crTest;
			rlUIndex = NearestSplit(m_vUSplits, crTest.x);
			rlVIndex = NearestSplit(m_vVSplits, crTest.y);
			if (rlUIndex >= 0)
				vNear.x = m_vUSplits[rlUIndex];
			if (rlVIndex >= 0)
				vNear.y = m_vVSplits[rlVIndex];
			return vNear;
		}

		private static int NearestSplit(IwTArray<double> aSplits, double dValue)
		{
			int lBest = -1;
			double dBest = double.MaxValue;
			for (int i = 0; aSplits != null && i < aSplits.Size; i++)
			{
				double d = System.Math.Abs(aSplits[i] - dValue);
				if (d < dBest)
				{
					dBest = d;
					lBest = i;
				}
			}
			return lBest;
		}
	}
}
