// Stand-in for the value types of the 3Dconnexion SpaceMouse SDK (TDx.SpaceMouse.Navigation3D), which
// NuGet doesn't serve here: the matrix, point, vector, box, plane and frustum that 014's TDMouseHandler
// exchanges with the driver, with only the members it uses.
namespace TDx.SpaceMouse.Navigation3D
{
	public struct Point
	{
		public Point(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
	}

	public struct Vector
	{
		public Vector(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
	}

	public struct Box
	{
		public Box(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
		{
			Min = new Point(minX, minY, minZ);
			Max = new Point(maxX, maxY, maxZ);
		}

		public Point Min { get; set; }
		public Point Max { get; set; }
	}

	/// <summary>A plane n·x + d = 0.</summary>
	public struct Plane
	{
		public Plane(ref Vector normal, double d)
		{
			Normal = normal;
			D = d;
		}

		public Vector Normal { get; set; }
		public double D { get; set; }
	}

	public struct Frustum
	{
		public Frustum(double left, double right, double bottom, double top, double near, double far)
		{
			Left = left;
			Right = right;
			Bottom = bottom;
			Top = top;
			Near = near;
			Far = far;
		}

		public double Left { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }
		public double Top { get; set; }
		public double Near { get; set; }
		public double Far { get; set; }
	}

	/// <summary>A 4x4 matrix; with row vectors each of the first three rows is an axis and the fourth the position.</summary>
	public struct Matrix
	{
		public Matrix(
			double m11, double m12, double m13, double m14,
			double m21, double m22, double m23, double m24,
			double m31, double m32, double m33, double m34,
			double m41, double m42, double m43, double m44)
		{
			M11 = m11; M12 = m12; M13 = m13; M14 = m14;
			M21 = m21; M22 = m22; M23 = m23; M24 = m24;
			M31 = m31; M32 = m32; M33 = m33; M34 = m34;
			M41 = m41; M42 = m42; M43 = m43; M44 = m44;
		}

		public static Matrix Identity => new Matrix(
			1, 0, 0, 0,
			0, 1, 0, 0,
			0, 0, 1, 0,
			0, 0, 0, 1);

		public double M11 { get; set; }
		public double M12 { get; set; }
		public double M13 { get; set; }
		public double M14 { get; set; }
		public double M21 { get; set; }
		public double M22 { get; set; }
		public double M23 { get; set; }
		public double M24 { get; set; }
		public double M31 { get; set; }
		public double M32 { get; set; }
		public double M33 { get; set; }
		public double M34 { get; set; }
		public double M41 { get; set; }
		public double M42 { get; set; }
		public double M43 { get; set; }
		public double M44 { get; set; }
	}
}
