namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A file stream that objects load themselves from.
	/// </summary>
	public interface IIwFileInputStream
	{
	}
}
