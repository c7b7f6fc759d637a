// Stand-in for CSMath, the vector library that ships with ACadSharp (which NuGet doesn't serve here):
// the 2D and 3D points that 011's CadDrawingImporter reads, with the operators it uses.
using System;

namespace CSMath
{
	public struct XY
	{
		public XY(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; set; }
		public double Y { get; set; }
	}

	public struct XYZ
	{
		public XYZ(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }

		public static XYZ Cross(XYZ a, XYZ b) =>
			new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

		internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

		public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
		public static XYZ operator *(double s, XYZ a) => a * s;
		public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

		public override string ToString() => $"{X}, {Y}, {Z}";
	}
}
