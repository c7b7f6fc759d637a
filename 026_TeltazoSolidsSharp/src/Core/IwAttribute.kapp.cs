namespace Teltazo.SolidsSharp.Core
{
	public partial class IwAttribute
	{
		/// <summary>
		/// Attribute ids, for FindAttribute.
		/// </summary>
		public static class Types
		{
			public const int AlignmentPreference = (int)IwAttributeType.AlignmentPreference;
		}
	}
}
