namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A file stream that objects save named values and sub-objects to.
	/// </summary>
	public interface IIwFileOutputStream
	{
		/// <summary>
		/// Writes a whole array under one name.
		/// </summary>
		void PutDoubleArray(string name, double[] data);

		/// <summary>
		/// Writes a sub-object under a name.
		/// </summary>
		void PutSubOject(string name, IIwSerialized subObject);
	}
}
