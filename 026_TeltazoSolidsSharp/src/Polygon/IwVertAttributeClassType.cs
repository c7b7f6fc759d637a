namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// Attribute ids looked up on poly vertices (passed to FindAttribute as int).
	/// </summary>
	public static class IwVertAttributeClassType
	{
		/// <summary>
		/// The apparent edges at a vertex; the attribute is split along with an edge split.
		/// </summary>
		public const int IW_VA_APPARENT_EDGES = 340;
	}
}
