namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An object that can be saved as a named sub-object of a file output stream.
	/// </summary>
	public interface IIwSerialized
	{
	}
}
