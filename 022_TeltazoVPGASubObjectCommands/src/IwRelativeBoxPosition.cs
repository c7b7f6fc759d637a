using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// This enum defines possible relative positions for the setting agent position relative to a box.
    /// </summary>
    [Serializable]
    public enum IwRelativeBoxPosition
    {
        /// <summary>
        /// The initial position is the center of the box
        /// </summary>
        CenterOfBox = 0,

        /// <summary>
        /// The initial position is at the minimum corner of the box
        /// </summary>
        MinimumCorner,

        /// <summary>
        /// The initial position is at the maximum corner of the box
        /// </summary>
        MaximumCorner,

        /// <summary>
        /// The initial position is the center of the bottom face of the box
        /// </summary>
        CenterOfBottomFace
    }
}
