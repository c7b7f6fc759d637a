namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A side of a UV domain.
	/// </summary>
	public enum DomainBoundaryType
	{
		Undefined,
		MinU,
		MaxU,
		MinV,
		MaxV
	}
}
