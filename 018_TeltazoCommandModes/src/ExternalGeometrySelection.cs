namespace Teltazo.CommandModes
{
    /// <summary>
    /// The external selection lists of the sketch-based commands, by what they hold (the index
    /// handed to SetActiveExternalSelection).
    /// </summary>
    public static class EXTERNAL_GEOMETRY_SELECTION
    {
        /// <summary>
        /// The first list: the closed sketch geometry the profile is made from.
        /// </summary>
        public const int EGS_CLOSED = 0;
    }
}
