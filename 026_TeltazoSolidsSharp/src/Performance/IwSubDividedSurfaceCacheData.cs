/*
 * Plain data holders for surface subdivision caching. IwAuxDataRef records one patch's index,
 * split direction, classification, surface and UV domain. PolygonBlock holds lists of U and V
 * split parameters. IwCacheTolerances bundles the tessellation limits, fixed at construction
 * because its setters are private.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance;

/// <summary>
/// As a struct it is copied on assignment, and the copy shares the m_face and m_surface objects.
/// </summary>
public struct IwAuxDataRef
{
	public int m_patchIndex;

	// Parametric direction along which to split.
	public IwSrfParamType m_eSplitDir;

	public bool m_isMarked;

	public IwNodeClassType m_eNodeClass;
	public IwAObject? m_face;
	public IwSurface? m_surface;
	public bool m_chordHeightSatisfied;
	public bool m_angleTolSatisfied;

	public IwExtent2d m_UVDomain;

	public int m_vertexList;
	public int m_curveList;
	public int m_userInt;

	#region Public methods
	/// <summary>
	/// A newline is appended only when a surface is set, so records without one run together on a
	/// single line.
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		sb.AppendFormat("PatchIndex = {0}  ", m_patchIndex);
		if (m_surface != null)
		{
			string tmp = m_surface.ToString();
			sb.AppendLine(tmp);
		}
		return sb.ToString();
	}

	#endregion
}

internal class PolygonBlock
{
	public PolygonBlock() { }

	internal IwTArray<double> uSplits = new();
	internal IwTArray<double> vSplits = new();

}

internal class IwCacheTolerances
{
	public double ChordHeight { get; private set; }
	public double AngleInRadians { get; private set; }
	public double MaximumSideLength3D { get; private set; }
	public double MinimumSideLength3D { get; private set; }
	public double MinimumSideLengthRatioUV { get; private set; }
	public double MaximumAspectRatio { get; private set; }

	public IwCacheTolerances(double chordHeightTolerance, double angleRadians, double maxSideLength3d,
		double minSideLength3d, double minSideLengthRatioUV, double maxAspectRatio)
	{
		ChordHeight = chordHeightTolerance;
		AngleInRadians = angleRadians;
		MaximumSideLength3D = maxSideLength3d;
		MinimumSideLength3D = minSideLength3d;
		MinimumSideLengthRatioUV = minSideLengthRatioUV;
		MaximumAspectRatio = maxAspectRatio;
	}
}
