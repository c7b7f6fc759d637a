/*
 * Stores one alternative-surface tessellation result: copies of the 3D and UV curve lists, plus
 * the cache type, approximation and angle tolerances and optional user values that produced it. A
 * caller builds it once through the constructor. Later it calls MatchCache with the parameters of
 * a new request, and on a match calls GetCopyOfCurves to get its own B-spline copies of the stored
 * curves.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Performance;

// Class that holds a cache of 3D and UV curves produced by a tessellation function for an 
// alternative surface, together with the cache type, tolerances and user data
// that are compared in MatchCache.
public class IwAltSrfCache
{
	/// <summary>
	/// User values passed as null leave the field defaults (zero vector, false, 0, 0.0, no object).
	/// A later query that does specify them is therefore compared against those defaults.
	/// </summary>
	public IwAltSrfCache(IwTArray<IwCurve>? cp3DCurvesToCache, IwTArray<IwCurve>? cpUVCurvesToCache,
		IwAltSrfCacheType eSrfCacheType, double approxTol, double angleTol, IwVector3d? cpUserVec,
		bool? cpUserBool, int? cpUserLong, double? cpUserDouble, object? cpUserPointer)
	{
		// Set up the cache.
		m_eSrfCacheType = eSrfCacheType;
		m_approxTol = approxTol;
		m_angleTol = angleTol;

		if (cpUserVec.HasValue)
		{
			m_userVec = cpUserVec.Value;
		}
		if (cpUserBool.HasValue)
		{
			m_userBool = cpUserBool.Value;
		}
		if (cpUserLong.HasValue)
		{
			m_userLong = cpUserLong.Value;
		}
		if (cpUserDouble.HasValue)
		{
			m_userDouble = cpUserDouble.Value;
		}

		if (cpUserPointer is not null)
		{
			m_cpUserPointer = cpUserPointer;
		}

		// The caller's arrays are not kept; their entries are appended into new arrays. A null
		// argument leaves the matching cache array null, and GetCopyOfCurves then asserts if asked
		// for that list.
		if (cp3DCurvesToCache != null)
		{
			m_cached3DCurves = new IwTArray<IwCurve>();
			m_cached3DCurves.Append(cp3DCurvesToCache);
		}

		if (cpUVCurvesToCache != null)
		{
			m_cachedUVCurves = new IwTArray<IwCurve>();
			m_cachedUVCurves.Append(cpUVCurvesToCache);
		}
	}

	/// <summary>
	/// Null user arguments act as wildcards and skip their test. The cache type and both tolerances
	/// are always checked, and doubles match when they differ by at most 1e-12.
	/// </summary>
	public bool MatchCache(IwAltSrfCacheType eSrfCacheType, double approxTol, double angleTol,
		IwVector3d? cpUserVec, bool? cpUserBool, int? cpUserLong, double? cpUserDouble, object? cpUserPointer)
	{
		if (eSrfCacheType != m_eSrfCacheType)
		{
			return false;
		}

		if (cpUserVec.HasValue)
		{
			// The allowed distance scales with the query vector's MaxDimension. For a MaxDimension
			// of 1000 the limit is 1e-9, compared squared (1e-18) against the squared distance. A
			// zero vector allows only an exact match.
			double dOrder2ResabsSquared = cpUserVec.Value.MaxDimension * 1e-12;
			if (cpUserVec.Value.DistanceBetweenSquared(m_userVec) > dOrder2ResabsSquared * dOrder2ResabsSquared)
			{
				return false;
			}
		}

		if (cpUserBool.HasValue &&
			cpUserBool.Value != m_userBool)
		{
			return false;
		}

		if (cpUserLong.HasValue &&
			cpUserLong.Value != m_userLong)
		{
			return false;
		}

		if (cpUserDouble.HasValue && (Math.Abs(cpUserDouble.Value - m_userDouble) > 1e-12))
		{
			return false;
		}

		if (Math.Abs(approxTol - m_approxTol) > 1e-12)
		{
			return false;
		}

		if (Math.Abs(angleTol - m_angleTol) > 1e-12)
		{
			return false;
		}

		// Compared by reference, since both operands are typed object.
		if (cpUserPointer is not null &&
			cpUserPointer != m_cpUserPointer)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Each non-null output array is cleared and filled with the cached entries. Each entry is then
	/// replaced by a new IwBSplineCurve built from it, so the returned objects are not the cached
	/// instances. Every cached curve must be an IwBSplineCurve.
	/// </summary>
	public void GetCopyOfCurves(IwTArray<IwCurve>? pCopyOf3DCurvesInCache, IwTArray<IwCurve>? pCopyOfUVCurvesInCache)
	{
		if (pCopyOf3DCurvesInCache != null)
		{

			IwAssert.NotNull(m_cached3DCurves);
			pCopyOf3DCurvesInCache.ReSet();

			pCopyOf3DCurvesInCache.Append(m_cached3DCurves);

			for (int i = 0; i < pCopyOf3DCurvesInCache.Size; i++)
			{
				IwBSplineCurve? tmpCurveBS = pCopyOf3DCurvesInCache[i] as IwBSplineCurve;
				IwAssert.NotNull(tmpCurveBS);

				pCopyOf3DCurvesInCache[i] = new IwBSplineCurve(tmpCurveBS!);
				IwAssert.NotNull(pCopyOf3DCurvesInCache[i]);
			}
		}

		if (pCopyOfUVCurvesInCache != null)
		{
			IwAssert.NotNull(m_cachedUVCurves);
			pCopyOfUVCurvesInCache.ReSet();

			pCopyOfUVCurvesInCache.Append(m_cachedUVCurves);

			for (int i = 0; i < pCopyOfUVCurvesInCache.Size; i++)
			{
				IwBSplineCurve? tmpBSCurve = pCopyOfUVCurvesInCache[i] as IwBSplineCurve;
				IwAssert.NotNull(tmpBSCurve);
				pCopyOfUVCurvesInCache[i] = new IwBSplineCurve(tmpBSCurve!);
				IwAssert.NotNull(pCopyOfUVCurvesInCache[i]);
			}
		}
	}

	private IwAltSrfCacheType m_eSrfCacheType;
	private double m_approxTol;

	// User data compared in MatchCache.
	private double m_angleTol = 1.0;
	private bool m_userBool;
	private int m_userLong;
	private double m_userDouble;
	private IwVector3d m_userVec = new IwVector3d(0, 0, 0);
	private object? m_cpUserPointer;

	private IwTArray<IwCurve>? m_cached3DCurves;
	private IwTArray<IwCurve>? m_cachedUVCurves;

}
