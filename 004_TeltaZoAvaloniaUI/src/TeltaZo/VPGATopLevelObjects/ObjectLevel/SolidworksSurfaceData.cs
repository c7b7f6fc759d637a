/*
 * Builds a kernel B-spline surface from control points, optional weights, knots, multiplicities
 * and degrees, reparameterizes it to the given domain, and wraps it with that domain and a
 * face-sense flag. For cones, the surface's U and V are swapped before and after reparameterizing,
 * so the domain's ranges apply to swapped directions. When the surface sense differs, one more
 * swap is left in place. Dispose frees the surface only if nothing else owns it.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

internal sealed class SolidworksSurfaceData : IDisposable
{
	public IwBSplineSurface? Surface { get; set; }

	public IwExtent2d SourceDomain { get; init; }

	public bool FaceSenseOpposite { get; init; }

	public static SolidworksSurfaceData Create(
		IwVector3d[,] points,
		double[,]? weights,
		IwTArray<double> uKnots,
		IwTArray<double> vKnots,
		IwTArray<int> uMultiplicities,
		IwTArray<int> vMultiplicities,
		int uDegree,
		int vDegree,
		IwExtent2d domain,
		bool isCone,
		bool sameSurfaceSense,
		bool oppositeFaceSense)
	{
		IwBSplineSurface? surface = null;
		try
		{
			IwBSplineSurface.CreateCanonical(
				uDegree,
				vDegree,
				points,
				IwBSplineSurfaceForm.Unspecified,
				uMultiplicities,
				vMultiplicities,
				uKnots,
				vKnots,
				IwKnotType.UnspecifiedKnots,
				weights,
				null,
				out surface);
			if (surface == null)
			{
				throw new InvalidOperationException(
					"The kernel could not create the SolidWorks surface.");
			}
			if (isCone)
			{
				surface.SwapUV();
			}
			surface.Reparameterize(domain);
			if (isCone)
			{
				surface.SwapUV();
			}
			if (!sameSurfaceSense)
			{
				surface.SwapUV();
			}
			return new SolidworksSurfaceData
			{
				Surface = surface,
				SourceDomain = domain,
				FaceSenseOpposite = oppositeFaceSense
			};
		}
		catch
		{
			// Frees any surface already built when creation or a later step fails, then rethrows
			// the original exception.
			surface?.Dispose();
			throw;
		}
	}

	public void Dispose()
	{
		// Surfaces owned by another object are left for their owner to free.
		if (Surface != null &&
			!Surface.IsDisposed &&
			Surface.SurfaceOwner == null)
		{
			Surface.Dispose();
		}
		Surface = null;
	}
}
