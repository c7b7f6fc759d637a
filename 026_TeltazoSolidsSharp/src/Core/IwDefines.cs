using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Numeric constants.
	/// </summary>
	public static class IwDefines
	{
		/// <summary>
		/// Radians per degree (multiply degrees by it to get radians).
		/// </summary>
		public const double RTOG = Math.PI / 180.0;
	}
}
