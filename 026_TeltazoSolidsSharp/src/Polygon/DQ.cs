using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// The twisted-face search of <see cref="IwPolyBrep.FindTwistedFaces"/>, run over index ranges
	/// of the faces in parallel. A face is twisted when the normals at two of its corners are more
	/// than testAngle degrees apart; a flat or gently bent face has corner normals close together.
	/// </summary>
	internal class DQ
	{
		/// <summary>
		/// The largest angle in degrees allowed between two corner normals.
		/// </summary>
		public double testAngle;

		/// <summary>
		/// The twisted faces found; ranges add to it under a lock.
		/// </summary>
		public IwTArray<IwPolyFace> twistedFaces;

		public IwTArray<IwPolyFace> polyFaces;

		/// <summary>
		/// Tests the faces with indices from range.Item1 up to (not including) range.Item2.
		/// </summary>
		public void Execute(Tuple<int, int> range)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			for (int i = range.Item1; i < range.Item2; i++)
			{
				IwPolyFace face = polyFaces[i];
				if (!IsTwisted(face, edges))
					continue;
				lock (twistedFaces)
				{
					twistedFaces.Add(face);
				}
			}
		}

		/// <summary>
		/// Compares the corner normals (next - corner) x (previous - corner) of the face, skipping
		/// degenerate corners. A triangle is never twisted.
		/// </summary>
		private bool IsTwisted(IwPolyFace face, IwTArray<IwPolyEdge> edges)
		{
			face.GetPolyEdges(edges);
			int n = edges.Size;
			if (n < 4)
				return false;
			IwVector3d[] normals = new IwVector3d[n];
			int lCount = 0;
			for (int i = 0; i < n; i++)
			{
				IwVector3d corner = edges[i].StartPoint;
				IwVector3d normal = (edges[(i + 1) % n].StartPoint - corner) * (edges[(i + n - 1) % n].StartPoint - corner);
				if (normal.LengthSquared() > 1e-24)
					normals[lCount++] = normal;
			}
			for (int i = 0; i < lCount; i++)
				for (int j = i + 1; j < lCount; j++)
					if (normals[i].AngleBetweenInDegrees(normals[j]) > testAngle)
						return true;
			return false;
		}
	}
}
