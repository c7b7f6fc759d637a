using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
	/// This enum defines some possible error codes for returning the success/failure
	/// of model operations
	/// </summary>
	[Serializable]
	public enum IwModelerErrorCodes
	{
		/// <summary>
		/// Zero means success, so a default value reads as success.
		/// </summary>
		Success = 0,
		UnknownError = 1
	}
}
