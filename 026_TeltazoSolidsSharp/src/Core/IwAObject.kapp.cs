namespace Teltazo.SolidsSharp.Core
{
	public partial class IwAObject
	{
		/// <summary>
		/// Returns new flags with the given bit turned on.
		/// </summary>
		/// <param name="flags">The existing flags to alter.</param>
		/// <param name="mask">The mask to use.</param>
		/// <returns>Return the flags with the given bit turned on.</returns>
		public static ListNodeBitFlags SetFlagStatic(ListNodeBitFlags flags, ListNodeBitFlags mask)
		{
			flags |= mask;
			return flags;
		}
		/// <summary>
		/// Returns true if the given bit is on in the given flags input.
		/// </summary>
		/// <param name="flags">The source flags to look at.</param>
		/// <param name="mask">The mask to use for testing.</param>
		/// <returns>Return true if and only if the bit in mask is set in flags.</returns>
		public static bool TestFlagStatic(ListNodeBitFlags flags, ListNodeBitFlags mask)
		{
			// Any overlapping bit counts, so a multi-bit mask is true if one of its bits is set.
			if ((flags & mask) > 0)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns new flags with the given bit turned off.
		/// </summary>
		/// <param name="flags">The bit flags value.</param>
		/// <param name="mask">The mask value.</param>
		/// <returns>Returns the clear flag for the given data.</returns>
		public static ListNodeBitFlags ClearFlagStatic(ListNodeBitFlags flags, ListNodeBitFlags mask)
		{
			flags &= ~mask;
			return flags;
		}
	}
}
