namespace Teltazo.CommandModes
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// This enum is for the Up/Down/Center dropdown of the x/y/z alignment up/down/center dropdown
    /// </summary>
    [PersistedEnum("psiw.commandmodes.alignmentpositiontype")]
    public enum AlignmentPositionType
    {
        /// <summary>
        /// Position object's center
        /// </summary>
        Center,

        /// <summary>
        /// Position object's minimum
        /// </summary>
        Minimum,

        /// <summary>
        /// Position object's maximum
        /// </summary>
        Maximum,
    }
}
