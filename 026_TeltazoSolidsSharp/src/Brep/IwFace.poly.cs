using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Brep
{
	public partial class IwFace
	{
		/// <summary>
		/// Brings the trimming up to date after the topology changed (as after a translation):
		/// every edgeuse of the face that has no parameter-space trim curve gets one made by
		/// dropping its edge onto the surface (stored on the edgeuse of the same-oriented faceuse,
		/// as <see cref="IwEdge.IsSeam"/> expects), and the face's UV domain is recomputed from
		/// the trim curves when it has any.
		/// </summary>
		public void UpdateTrimming()
		{
			IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
			bool bHasTrimCurves = false;
			foreach (IwLoop loop in GetLoops())
			{
				loop.GetLoopuses(out IwLoopuse loopuse, out IwLoopuse _);
				loopuse.GetEdgeuses(edgeuses);
				for (int i = 0; i < edgeuses.Size; i++)
				{
					IwEdgeuse edgeuse = edgeuses[i];
					if (edgeuse.Faceuse != null && edgeuse.Faceuse.Orientation != IwOrientationType.SameOrientation)
					{
						edgeuse = edgeuse.Mate;
					}
					if (edgeuse.UVTrimCurve == null
						&& edgeuse.CreateUVTrimCurve(out double dMaxDistance, out IwCurve uvCurve, Surface) == IwStatus.Success)
					{
						edgeuse.SetUVTrimCurve(uvCurve, dMaxDistance);
					}
					bHasTrimCurves |= edgeuse.UVTrimCurve != null;
				}
			}
			// A face without trim curves (naturally trimmed) keeps its domain.
			if (bHasTrimCurves)
			{
				IwExtent2d domain = new IwExtent2d();
				CalculateUVDomainFromTrimCurves(ref domain);
				UVDomain = domain;
			}
		}
	}
}
