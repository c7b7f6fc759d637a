using System;

namespace Teltazo.SubCommands {
    /// <summary>
    /// Enum used to indicate the type of phyysique SolidWorks feature being added
    /// </summary>
    [Serializable]
    public enum SolidworksFeatureType {
        /// <summary>
        /// PowerBody is 1 by implicit numbering.
        /// </summary>
        PowerFeature = 0,
        PowerBody
    }
}
