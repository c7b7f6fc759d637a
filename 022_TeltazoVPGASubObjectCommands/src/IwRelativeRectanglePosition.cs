using System;

namespace Teltazo.VPGASubObjectCommands
{
        /// <summary>
	    /// This enum defines possible relative positions for the setting agent position relative to a rectange.
		/// </summary>
		[Serializable]
		public enum IwRelativeRectanglePosition
		{
			/// <summary>
			/// The initial position is the center of the rectangle
			/// </summary>
			CenterOfRectangle = 0,

			/// <summary>
			/// The initial position is at the minimum corner of the rectangle
			/// </summary>
			MinimumCorner
		}
}
