using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A 4d vector, mostly a homogeneous point (x w, y w, z w, w) of a rational curve or surface.
	/// Mutable value type like <see cref="IwVector3d"/>.
	/// </summary>
	[Serializable]
	public struct IwVector4d
	{
		public double x;
		public double y;
		public double z;
		public double w;

		public IwVector4d(double dX, double dY, double dZ, double dW)
		{
			x = dX;
			y = dY;
			z = dZ;
			w = dW;
		}

		/// <summary>
		/// The homogeneous form of a point: w = 1.
		/// </summary>
		public IwVector4d(IwVector3d crPoint)
		{
			x = crPoint.x;
			y = crPoint.y;
			z = crPoint.z;
			w = 1.0;
		}

		public IwVector4d(IwVector4d crSource)
		{
			this = crSource;
		}

		/// <summary>
		/// The 4d dot product.
		/// </summary>
		public static double Dot(IwVector4d a, IwVector4d b)
		{
			return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
		}

		/// <summary>
		/// The 4d distance.
		/// </summary>
		public double DistanceBetween(IwVector4d other)
		{
			return Math.Sqrt(DistanceBetweenSquared(other));
		}

		/// <summary>
		/// The 4d length.
		/// </summary>
		public double Length()
		{
			return Math.Sqrt(x * x + y * y + z * z + w * w);
		}

		public double DistanceBetweenSquared(IwVector4d other)
		{
			double dx = x - other.x;
			double dy = y - other.y;
			double dz = z - other.z;
			double dw = w - other.w;
			return dx * dx + dy * dy + dz * dz + dw * dw;
		}

		/// <summary>
		/// The Cartesian point (x, y, z) / w.
		/// </summary>
		public IwVector3d HomMap()
		{
			return new IwVector3d(x / w, y / w, z / w);
		}

		/// <summary>
		/// The Cartesian point with the weight beside it: (x / w, y / w, z / w, w).
		/// </summary>
		public IwVector4d GetEuclidianRationalPoint()
		{
			return new IwVector4d(x / w, y / w, z / w, w);
		}

		public static IwVector4d operator +(IwVector4d a, IwVector4d b)
		{
			return new IwVector4d(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
		}

		public static IwVector4d operator -(IwVector4d a, IwVector4d b)
		{
			return new IwVector4d(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
		}

		public static IwVector4d operator -(IwVector4d a)
		{
			return new IwVector4d(-a.x, -a.y, -a.z, -a.w);
		}

		public static IwVector4d operator *(IwVector4d a, double d)
		{
			return new IwVector4d(a.x * d, a.y * d, a.z * d, a.w * d);
		}

		public static IwVector4d operator *(double d, IwVector4d a)
		{
			return new IwVector4d(a.x * d, a.y * d, a.z * d, a.w * d);
		}

		public static IwVector4d operator /(IwVector4d a, double d)
		{
			return new IwVector4d(a.x / d, a.y / d, a.z / d, a.w / d);
		}

		/// <summary>
		/// Exact equality of all four coordinates.
		/// </summary>
		public static bool operator ==(IwVector4d a, IwVector4d b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
		}

		public static bool operator !=(IwVector4d a, IwVector4d b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is IwVector4d other && this == other;
		}

		public override int GetHashCode()
		{
			return (x + y + z + w).GetHashCode();
		}

		public override string ToString()
		{
			return "(" + x + ", " + y + ", " + z + ", " + w + ")";
		}

		/// <summary>
		/// Draws the Cartesian point.
		/// </summary>
		public void Draw()
		{
			HomMap().Draw();
		}
	}
}
