using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.Applications
{
	/// <summary>
	/// A description of a vertex, the curve direction, and the curvature
	/// </summary>
	internal struct VertWithDirAndCurvature
	{
		internal int Vert;
		internal IwVector3d Direction;
		internal double Curvature;

		internal VertWithDirAndCurvature(int vert, IwVector3d dirVec, double curvature)
		{
			Vert = vert;
			Direction = dirVec;
			Curvature = curvature;
		}

	}

	/// <summary>
	/// A description of a point, surface normal direction, and face index.
	/// </summary>
	internal struct MeshCurvePoint
	{
		/// <summary>
		/// p, n and f are stored exactly as passed to the constructor; nothing here normalizes n or
		/// checks f.
		/// </summary>
		internal IwVector3d p;		// point location
		internal IwVector3d n;		// surface normal
		internal int f;			// face index

		internal MeshCurvePoint(IwVector3d pnt, IwVector3d norm, int faceIndex)
		{
			p = pnt;
			n = norm;
			f = faceIndex;
		}
	}

	/// <summary>
	/// Holds a curve on the mesh as MeshCurvePoint values; m_curveType is stored as given and
	/// nothing in this class reads it.
	/// </summary>
	internal class OnMeshCurve
	{
		/// <summary>
		/// Each AddPoint call appends after the existing points, so list order is the order the
		/// points were added.
		/// </summary>
		internal IwTArray<MeshCurvePoint> m_points = new IwTArray<MeshCurvePoint>();
		internal int m_curveType;

		internal void AddPoint(IwVector3d pnt, IwVector3d norm, int faceIndex) => m_points.Add(new MeshCurvePoint(pnt, norm, faceIndex));
	}
}
