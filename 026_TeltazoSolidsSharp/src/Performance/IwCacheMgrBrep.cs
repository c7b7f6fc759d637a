using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Sizes the caches that IwCacheMgr keeps for breps and their geometry: at most the given
	/// number of curve, surface, trimmed-surface (face) and brep caches at once; making one more
	/// drops the oldest of its type. A program makes one at start-up and need not keep it: the
	/// limits stay set in IwCacheMgr.
	/// </summary>
	public class IwCacheMgrBrep
	{
		public IwCacheMgrBrep(int lMaxCurveCaches, int lMaxSurfaceCaches, int lMaxTrimmedSurfaceCaches, int lMaxBrepCaches)
		{
			IwCacheMgr.SetMaximumCaches(IwObjectCacheType.Curve, lMaxCurveCaches);
			IwCacheMgr.SetMaximumCaches(IwObjectCacheType.Surface, lMaxSurfaceCaches);
			IwCacheMgr.SetMaximumCaches(IwObjectCacheType.TrimmedSurface, lMaxTrimmedSurfaceCaches);
			IwCacheMgr.SetMaximumCaches(IwObjectCacheType.Brep, lMaxBrepCaches);
		}
	}
}
