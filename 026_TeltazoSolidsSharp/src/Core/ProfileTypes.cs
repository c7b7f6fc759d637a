namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Tag types (IwTagAttribute.FirstTagType) that name the profile a face was made from.
	/// </summary>
	public enum ProfileTypes
	{
		/// <summary>
		/// A face of one copy of a pattern: the tag's first and second ordinals are the copy's
		/// indices in the pattern (see IwBrep.NestTagGuids).
		/// </summary>
		PATTERN_PROFILE = 17
	}
}
