using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// A grid of points with their normals and UVs, from which IwPolyVertexGrid builds vertices and
	/// faces. The first index runs along the bottom and top sides, the second along the left and
	/// right sides (index 0 is the bottom side and the left side).
	/// </summary>
	public class IwPointGrid
	{
		public IwPointGrid(int numFirst, int numSecond)
		{
			Points = new IwVector3d[numFirst, numSecond];
			Normals = new IwVector3d[numFirst, numSecond];
			UVs = new IwVector2d[numFirst, numSecond];
		}

		public IwVector3d[,] Points { get; set; }
		public IwVector3d[,] Normals { get; set; }
		public IwVector2d[,] UVs { get; set; }

		/// <summary>
		/// The first and last values of the first index lie on the same seam.
		/// </summary>
		public bool LeftRightClosedSeam { get; set; }
		/// <summary>
		/// The first and last values of the second index lie on the same seam.
		/// </summary>
		public bool TopBottomClosedSeam { get; set; }
		public bool TopIsDegenerate { get; set; }
		public bool BottomIsDegenerate { get; set; }
		public bool LeftIsDegenerate { get; set; }
		public bool RightIsDegenerate { get; set; }

		/// <summary>
		/// Spreads the UVs evenly over the extent, the first index along u and the second along v.
		/// </summary>
		public void PopulateUVArray(IwExtent2d uvExtent)
		{
			int n0 = UVs.GetLength(0), n1 = UVs.GetLength(1);
			for (int i = 0; i < n0; i++)
				for (int j = 0; j < n1; j++)
					UVs[i, j] = uvExtent.Evaluate(n0 > 1 ? (double)i / (n0 - 1) : 0.0, n1 > 1 ? (double)j / (n1 - 1) : 0.0);
		}

		/// <summary>
		/// The points of one side, in the order IwPolyVertexGrid.GetSidePolyVertices gives without rotation.
		/// </summary>
		public void GetSidePoints(IwSelectGridSideType eSide, out IwTArray<IwVector3d> rPoints)
		{
			int n0 = Points.GetLength(0), n1 = Points.GetLength(1);
			rPoints = new IwTArray<IwVector3d>();
			switch (eSide)
			{
				case IwSelectGridSideType.TopSide: for (int i = 0; i < n0; i++) rPoints.Add(Points[i, n1 - 1]); break;
				case IwSelectGridSideType.BottomSide: for (int i = 0; i < n0; i++) rPoints.Add(Points[i, 0]); break;
				case IwSelectGridSideType.LeftSide: for (int j = 0; j < n1; j++) rPoints.Add(Points[0, j]); break;
				case IwSelectGridSideType.RightSide: for (int j = 0; j < n1; j++) rPoints.Add(Points[n0 - 1, j]); break;
			}
		}

		/// <summary>
		/// A planar grid of numX by numY points covering xLength along the placement X axis and
		/// yLength along its Y axis from its origin; the normals are the placement Z axis.
		/// </summary>
		public static IwPointGrid CreatePlanarPointGrid(IwAxis2Placement place, double xLength, int numX, double yLength, int numY)
		{
			var grid = new IwPointGrid(numX, numY);
			for (int i = 0; i < numX; i++)
			{
				for (int j = 0; j < numY; j++)
				{
					double u = numX > 1 ? (double)i / (numX - 1) : 0.0;
					double v = numY > 1 ? (double)j / (numY - 1) : 0.0;
					grid.Points[i, j] = place.Origin + (u * xLength) * place.XAxis + (v * yLength) * place.YAxis;
					grid.Normals[i, j] = place.ZAxis;
					grid.UVs[i, j] = new IwVector2d(u, v);
				}
			}
			return grid;
		}

		/// <summary>
		/// A ruled grid between two rows of points: bottomPoints give second index 0, topPoints the
		/// last, with numSecondSegments even steps between. The normals follow the first row and the
		/// first column, reversed when bFlipNormals is set.
		/// </summary>
		public static IwPointGrid CreatePlanarPointGrid2(IwTArray<IwVector3d> topPoints, IwTArray<IwVector3d> bottomPoints,
			int numFirstSegments, int numSecondSegments, bool bFlipNormals)
		{
			var grid = new IwPointGrid(numFirstSegments + 1, numSecondSegments + 1);
			IwVector3d normal = (bottomPoints[numFirstSegments] - bottomPoints[0]) * (topPoints[0] - bottomPoints[0]);
			if (normal.LengthSquared() > 1e-24)
				normal.Unitize();
			if (bFlipNormals)
				normal = -normal;
			for (int i = 0; i <= numFirstSegments; i++)
			{
				for (int j = 0; j <= numSecondSegments; j++)
				{
					double u = (double)i / Math.Max(numFirstSegments, 1);
					double v = (double)j / Math.Max(numSecondSegments, 1);
					grid.Points[i, j] = bottomPoints[i] + v * (topPoints[i] - bottomPoints[i]);
					grid.Normals[i, j] = normal;
					grid.UVs[i, j] = new IwVector2d(u, v);
				}
			}
			return grid;
		}

		/// <summary>
		/// A disk (annulus when innerRadius is not 0) about the placement Z axis: the first index runs
		/// over numSides steps from startAngle to endAngle (degrees, from the placement X axis), the
		/// second over numConcentricSegments steps from innerRadius to radius. The radial lines are
		/// tilted by radialAngle degrees out of the placement plane toward its Z axis. The normals are
		/// the placement Z axis, reversed when bFlipNormals is set.
		/// </summary>
		public static IwPointGrid CreateDiskSurface(double radius, double innerRadius, int numSides, int numConcentricSegments,
			double startAngle, double endAngle, IwAxis2Placement place, bool bFlipNormals, double radialAngle)
		{
			var grid = new IwPointGrid(numSides + 1, numConcentricSegments + 1);
			double tilt = IwMath.DegreesToRadians(radialAngle);
			IwVector3d normal = bFlipNormals ? -place.ZAxis : place.ZAxis;
			for (int i = 0; i <= numSides; i++)
			{
				double u = (double)i / numSides;
				double angle = IwMath.DegreesToRadians(startAngle + u * (endAngle - startAngle));
				IwVector3d radial = Math.Cos(angle) * place.XAxis + Math.Sin(angle) * place.YAxis;
				for (int j = 0; j <= numConcentricSegments; j++)
				{
					double v = (double)j / numConcentricSegments;
					double along = v * (radius - innerRadius);
					grid.Points[i, j] = place.Origin + (innerRadius + along * Math.Cos(tilt)) * radial + (along * Math.Sin(tilt)) * place.ZAxis;
					grid.Normals[i, j] = normal;
					grid.UVs[i, j] = new IwVector2d(u, v);
				}
			}
			grid.LeftRightClosedSeam = Math.Abs(endAngle - startAngle) == 360.0;
			grid.BottomIsDegenerate = innerRadius == 0.0;
			return grid;
		}

		/// <summary>
		/// A cylinder about the placement Z axis: the first index runs over numSides steps from
		/// startAngle to endAngle (degrees, from the placement X axis), the second over
		/// numHeightSegments steps from the placement origin to height along Z. The normals point
		/// away from the axis when bOutwardNormals is set, toward it otherwise.
		/// </summary>
		public static IwPointGrid CreateCylinderSurface(double radius, double height, int numSides, int numHeightSegments,
			double startAngle, double endAngle, IwAxis2Placement place, bool bOutwardNormals)
		{
			var grid = new IwPointGrid(numSides + 1, numHeightSegments + 1);
			for (int i = 0; i <= numSides; i++)
			{
				double u = (double)i / numSides;
				double angle = IwMath.DegreesToRadians(startAngle + u * (endAngle - startAngle));
				IwVector3d radial = Math.Cos(angle) * place.XAxis + Math.Sin(angle) * place.YAxis;
				for (int j = 0; j <= numHeightSegments; j++)
				{
					double v = (double)j / numHeightSegments;
					grid.Points[i, j] = place.Origin + radius * radial + (v * height) * place.ZAxis;
					grid.Normals[i, j] = bOutwardNormals ? radial : -radial;
					grid.UVs[i, j] = new IwVector2d(u, v);
				}
			}
			grid.LeftRightClosedSeam = Math.Abs(endAngle - startAngle) == 360.0;
			return grid;
		}
	}
}
