using System;

namespace Teltazo.VPGASubObjectCommands
{
        /// <summary>
	    /// This enum defines possible relative positions for the setting agent position relative to various pimitives.
		/// </summary>
		[Serializable]
		public enum IwRelativePrimitivePosition
		{
			/// <summary>
			/// The initial position is the center of the primitive
			/// </summary>
			CenterOfPrimitive = 0,

			/// <summary>
			/// The initial position is the center of the mid plane of the primitive
			/// </summary>
			CenterOfPrimitiveMidPlane,

			/// <summary>
			/// The initial position is the center of the bottom of the primitive
			/// </summary>
			CenterOfBottom
		}
}
