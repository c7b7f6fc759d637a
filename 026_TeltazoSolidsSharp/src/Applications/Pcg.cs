using System;

namespace Teltazo.SolidsSharp.Applications
{
	/// <summary>
	/// A small fast random generator (PCG32: 64-bit linear congruential state, permuted 32-bit output),
	/// seeded by <see cref="PcgSeed.GuidBasedSeed"/> so instances made at the same moment differ.
	/// An instance is not shared between threads.
	/// </summary>
	public class Pcg
	{
		private const ulong Multiplier = 6364136223846793005UL;

		private const ulong Increment = 0xda3e39cb94b95bdbUL;

		private ulong m_lState;

		public Pcg()
		{
			m_lState = 0;
			NextUInt();
			m_lState += PcgSeed.GuidBasedSeed();
			NextUInt();
		}

		/// <summary>
		/// The next 32 random bits.
		/// </summary>
		public uint NextUInt()
		{
			ulong lOld = m_lState;
			m_lState = lOld * Multiplier + Increment;
			uint lXorShifted = (uint)(((lOld >> 18) ^ lOld) >> 27);
			int lRotation = (int)(lOld >> 59);
			return (lXorShifted >> lRotation) | (lXorShifted << ((-lRotation) & 31));
		}

		/// <summary>
		/// A random value in [0, 1).
		/// </summary>
		public double NextDouble()
		{
			return NextUInt() * (1.0 / 4294967296.0);
		}
	}
}
