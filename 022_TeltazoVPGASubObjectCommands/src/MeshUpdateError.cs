using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// This class records a mesh update error.  
	/// </summary>
	public class MeshUpdateError : IwException
	{
		/// <summary>
		/// Constructs a MeshUpdateError.
		/// </summary>
		public MeshUpdateError() : base() { }		
	}
}
