using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A pair of integers (a grid address or a cell index).
	/// </summary>
	[Serializable]
	public struct IwIntVector2d
	{
		public int x;
		public int y;

		public IwIntVector2d(int lX, int lY)
		{
			x = lX;
			y = lY;
		}

		/// <summary>
		/// 0 gives x and 1 gives y.
		/// </summary>
		public int this[int lIndex]
		{
			get { return lIndex == 0 ? x : y; }
		}

		/// <summary>
		/// The Euclidean distance between the two integer points.
		/// </summary>
		public double DistanceBetween(IwIntVector2d other)
		{
			double dx = x - other.x;
			double dy = y - other.y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		public override string ToString()
		{
			return "(" + x + ", " + y + ")";
		}
	}
}
