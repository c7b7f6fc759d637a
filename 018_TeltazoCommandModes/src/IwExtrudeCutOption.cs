namespace Teltazo.CommandModes
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;
    using System;

    /// <summary>
    /// An enum for CutType variable. CutType will be one of three values: blind cut, cut through all surfaces, or cut through first surface.
    /// </summary>
    [Serializable]
    [PersistedEnum("psiw.commandmodes.iwextrudecutoption")]
    public enum IwExtrudeCutOption
    {
        /// <summary>
        /// Blind Cut
        /// </summary>
        BlindCut,

        /// <summary>
        /// CutThroughAll
        /// </summary>
        CutThroughAll,

        /// <summary>
        /// CutThroughFirst
        /// </summary>
        CutThroughFirst
    }
}
