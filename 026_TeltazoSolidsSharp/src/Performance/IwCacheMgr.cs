using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Keeps one cache of each IwObjectCacheType per object: a curve cache (span tree) per
	/// curve, a surface cache per surface, a trimmed-surface cache per surface that a face owns
	/// (found through the surface's SurfaceOwner), and a brep cache (spatial trees) per brep or
	/// polygon brep. The table holds its keys weakly, so a cache lives no longer than its object;
	/// objects drop their caches on edit through DeleteObjectsCache.
	/// </summary>
	public static class IwCacheMgr
	{
		/// <summary>
		/// Set while a boolean runs; trimmed-surface caches then treat trim lines exactly.
		/// </summary>
		public static bool m_bDoingBoolean;

		/// <summary>
		/// Tolerances of the caches made on demand for the global solvers: the angle limits the
		/// turning of a span or patch, the chord height is this fraction of the object's box
		/// diagonal, and the ratio bounds the subdivision depth.
		/// </summary>
		private const double m_dSolverAngleToleranceDeg = 20.0;
		private const double m_dSolverChordHeightRatio = 0.01;
		private const double m_dSolverMinimumParametricRatio = 1.0e-4;
		private const double m_dSolverMinSideLengthRatioUV = 0.001;

		private static readonly ConditionalWeakTable<IwAObject, IwCacheObj[]> s_caches = new ConditionalWeakTable<IwAObject, IwCacheObj[]>();
		private static readonly object s_lock = new object();

		/// <summary>
		/// The most caches of each type kept at once (0: no limit, the default), and, for a type
		/// with a limit, its caches in the order they were made with the object each belongs to.
		/// </summary>
		private static readonly int[] s_alMaxCaches = new int[Enum.GetValues(typeof(IwObjectCacheType)).Length];
		private static readonly Queue<(WeakReference<IwAObject> Owner, IwCacheObj Cache)>[] s_aMadeCaches = new Queue<(WeakReference<IwAObject>, IwCacheObj)>[Enum.GetValues(typeof(IwObjectCacheType)).Length];

		/// <summary>
		/// Sets how many caches of the given type are kept at once (IwCacheMgrBrep sets all four).
		/// Making one more drops the oldest of that type, the way DeleteObjectsCache does; 0 means
		/// no limit.
		/// </summary>
		public static void SetMaximumCaches(IwObjectCacheType eType, int lMaxCaches)
		{
			lock (s_lock)
			{
				s_alMaxCaches[(int)eType] = Math.Max(0, lMaxCaches);
				if (s_aMadeCaches[(int)eType] == null)
				{
					s_aMadeCaches[(int)eType] = new Queue<(WeakReference<IwAObject>, IwCacheObj)>();
				}
			}
		}

		/// <summary>
		/// The cache of the given type that the object has, or null.
		/// </summary>
		public static IwCacheObj GetObjectCache(IwObjectCacheType eType, IwAObject pObject)
		{
			if (pObject == null)
			{
				return null;
			}
			lock (s_lock)
			{
				IwCacheObj[] apCaches;
				if (!s_caches.TryGetValue(pObject, out apCaches))
				{
					return null;
				}
				return apCaches[(int)eType];
			}
		}

		/// <summary>
		/// The cache of the given type that the object has, made first when it has none. A
		/// trimmed-surface cache can be made only for a surface owned by a face; for any other
		/// surface null is returned.
		/// </summary>
		public static IwCacheObj GetOrCreateObjectCache(IwObjectCacheType eType, IwAObject pObject)
		{
			if (pObject == null)
			{
				return null;
			}
			List<IwCacheObj> apDropped = null;
			IwCacheObj pResult;
			lock (s_lock)
			{
				IwCacheObj[] apCaches = s_caches.GetValue(pObject, o => new IwCacheObj[Enum.GetValues(typeof(IwObjectCacheType)).Length]);
				if (apCaches[(int)eType] == null)
				{
					apCaches[(int)eType] = CreateCache(eType, pObject);
					if (apCaches[(int)eType] != null && s_alMaxCaches[(int)eType] > 0)
					{
						apDropped = DropOldestCaches(eType, pObject, apCaches[(int)eType]);
					}
				}
				pResult = apCaches[(int)eType];
			}
			if (apDropped != null)
			{
				foreach (IwCacheObj pCache in apDropped)
				{
					pCache.Dispose();
				}
			}
			return pResult;
		}

		/// <summary>
		/// Records a cache just made and takes the oldest ones of its type out of the table until
		/// no more than the limit are left. Entries whose object is gone or whose cache was
		/// already deleted leave without dropping anything. Returns the caches to dispose; a
		/// checked-out one is only marked, and is disposed at its last check-in. Called under
		/// s_lock.
		/// </summary>
		private static List<IwCacheObj> DropOldestCaches(IwObjectCacheType eType, IwAObject pObject, IwCacheObj pNewCache)
		{
			Queue<(WeakReference<IwAObject> Owner, IwCacheObj Cache)> sMade = s_aMadeCaches[(int)eType];
			sMade.Enqueue((new WeakReference<IwAObject>(pObject), pNewCache));
			List<IwCacheObj> apDropped = null;
			while (sMade.Count > s_alMaxCaches[(int)eType])
			{
				(WeakReference<IwAObject> sOwner, IwCacheObj pOldCache) = sMade.Dequeue();
				IwAObject pOwner;
				IwCacheObj[] apCaches;
				if (!sOwner.TryGetTarget(out pOwner) || !s_caches.TryGetValue(pOwner, out apCaches) || apCaches[(int)eType] != pOldCache)
				{
					continue;
				}
				apCaches[(int)eType] = null;
				if (pOldCache.IsCheckedOut)
				{
					pOldCache.m_bDropped = true;
					continue;
				}
				(apDropped ??= new List<IwCacheObj>()).Add(pOldCache);
			}
			return apDropped;
		}

		/// <summary>
		/// Drops the object's cache of the given type. A checked-out cache is disposed at its
		/// last check-in instead.
		/// </summary>
		public static void DeleteObjectsCache(IwObjectCacheType eType, IwAObject pObject)
		{
			if (pObject == null)
			{
				return;
			}
			IwCacheObj pCache;
			lock (s_lock)
			{
				IwCacheObj[] apCaches;
				if (!s_caches.TryGetValue(pObject, out apCaches) || apCaches[(int)eType] == null)
				{
					return;
				}
				pCache = apCaches[(int)eType];
				apCaches[(int)eType] = null;
				if (pCache.IsCheckedOut)
				{
					pCache.m_bDropped = true;
					return;
				}
			}
			pCache.Dispose();
		}

		/// <summary>
		/// Marks the cache as in use, so that dropping it does not dispose it under the caller.
		/// </summary>
		public static void CheckOutCache(IwCacheObj pCache)
		{
			if (pCache == null)
			{
				return;
			}
			lock (s_lock)
			{
				pCache.m_lCheckOutCount++;
			}
		}

		/// <summary>
		/// Ends one CheckOutCache; a cache dropped meanwhile is disposed at the last check-in.
		/// </summary>
		public static void CheckInCache(IwCacheObj pCache)
		{
			if (pCache == null)
			{
				return;
			}
			lock (s_lock)
			{
				IwAssert.IsTrue(pCache.m_lCheckOutCount > 0);
				if (pCache.m_lCheckOutCount > 0)
				{
					pCache.m_lCheckOutCount--;
				}
				if (pCache.m_lCheckOutCount > 0 || !pCache.m_bDropped)
				{
					return;
				}
			}
			pCache.Dispose();
		}

		private static IwCacheObj CreateCache(IwObjectCacheType eType, IwAObject pObject)
		{
			switch (eType)
			{
				case IwObjectCacheType.Curve:
					{
						IwCurve pCurve = pObject as IwCurve;
						if (pCurve == null)
						{
							return null;
						}
						IwExtent1d sInterval = pCurve.NaturalInterval;
						IwExtent3d sBox = new IwExtent3d();
						pCurve.CalculateBoundingBox(sInterval, ref sBox);
						IwCurveCacheRef pCache = new IwCurveCacheRef(pCurve, sInterval, true,
							m_dSolverChordHeightRatio * sBox.DiagonalVector.Length(), m_dSolverAngleToleranceDeg, 0.0, 0, true, 0.0,
							m_dSolverMinimumParametricRatio);
						pCache.Tessellate();
						return pCache;
					}
				case IwObjectCacheType.Surface:
				case IwObjectCacheType.TrimmedSurface:
					{
						IwSurface pSurface = pObject as IwSurface;
						if (pSurface == null)
						{
							return null;
						}
						// The surface's own box is read from this cache, so the size is sampled here.
						IwExtent3d sBox = new IwExtent3d();
						sBox.Init();
						IwExtent2d sDomain = pSurface.NaturalUVDomain;
						for (int i = 0; i <= 8; i++)
						{
							for (int j = 0; j <= 8; j++)
							{
								IwVector3d vPoint;
								pSurface.EvaluatePoint(sDomain.Evaluate(i / 8.0, j / 8.0), out vPoint);
								sBox.AddPoint3d(vPoint);
							}
						}
						double dChordHeight = m_dSolverChordHeightRatio * sBox.DiagonalVector.Length();
						double dAngle = m_dSolverAngleToleranceDeg * Math.PI / 180.0;
						if (eType == IwObjectCacheType.Surface)
						{
							return new IwSurfaceCacheRef(pSurface, pSurface.NaturalUVDomain, dChordHeight, dAngle, 0.0, 0.0, 0.0,
								m_dSolverMinSideLengthRatioUV);
						}
						// Only a face knows its trim; a surface without one has no trimmed cache.
						IwFace pFace = pSurface.SurfaceOwner as IwFace;
						if (pFace == null)
						{
							return null;
						}
						IwTrimSrfCacheRef pTrimCache = new IwTrimSrfCacheRef(pFace, dChordHeight, dAngle, 0.0, 0.0, 0.0,
							m_dSolverMinSideLengthRatioUV);
						// The cache counts as trimmed only once its tree holds the trim implants
						// (IwTrimSrfCacheRef.BuildTree sets the flag; a tree built while the brep is
						// being edited has none). Marked trimmed here, a cache made during a boolean
						// had an empty trim tree, and its face classified every UV point as Unknown.
						return pTrimCache;
					}
				case IwObjectCacheType.Brep:
					{
						IwBrepCache pCache = new IwBrepCache(pObject);
						pCache.BuildTrees();
						return pCache;
					}
			}
			return null;
		}
	}
}
