using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// This enum defines the type of extension to perform on an edge
    /// </summary>
    [Serializable]
    public enum IwExtensionType
    {
        /// <summary>
        /// The values are explicit and differ from the IwMovementType members of the same name.
        /// </summary>
        ExtendOutward = 0,
        ExtendTangent = 1,
        ExtendCurvature = 2
    }
}
