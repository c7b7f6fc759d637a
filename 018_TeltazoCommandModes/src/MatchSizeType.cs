namespace Teltazo.CommandModes
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// Match size type.
    /// </summary>
    [PersistedEnum("psiw.commandmodes.matchsizetype")]
    public enum MatchSizeType
    {
        /// <summary>
        /// Match no dimensions:  No size changes are made.
        /// </summary>
        MatchNone,

        /// <summary>
        /// Match X dimensions:  Resizes and scales each object X size to match other objects.
        /// </summary>
        MatchX,

        /// <summary>
        /// Match Y dimensions:  Resizes and scales each object Y size to match other objects.
        /// </summary>
        MatchY,

        /// <summary>
        /// Match Z dimensions:  Resizes and scales each object Z size to match other objects.
        /// </summary>
        MatchZ,
    }
}
