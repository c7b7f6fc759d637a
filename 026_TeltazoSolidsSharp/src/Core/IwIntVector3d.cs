using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Three integers (a voxel address).
	/// </summary>
	[Serializable]
	public struct IwIntVector3d
	{
		public int x;
		public int y;
		public int z;

		public IwIntVector3d(int lX, int lY, int lZ)
		{
			x = lX;
			y = lY;
			z = lZ;
		}

		/// <summary>
		/// 0 gives x, 1 y and 2 z.
		/// </summary>
		public int this[int lIndex]
		{
			get { return lIndex == 0 ? x : lIndex == 1 ? y : z; }
		}
	}
}
