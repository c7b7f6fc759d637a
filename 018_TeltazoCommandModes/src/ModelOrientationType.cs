namespace Teltazo.CommandModes
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// Model orientation type defines the orientation of the viewport.
    /// </summary>
    [PersistedEnum("psiw.commandmodes.modelorientationtype")]
    public enum ModelOrientationType
    {
        /// <summary>
        /// X axis up.
        /// </summary>
        XAxisUp,

        /// <summary>
        /// Y axis up.
        /// </summary>
        YAxisUp,

        /// <summary>
        /// Z axis up.
        /// </summary>
        ZAxisUp,

        /// <summary>
        /// X axis down.
        /// </summary>
        XAxisDown,

        /// <summary>
        /// Y axis down.
        /// </summary>
        YAxisDown,

        /// <summary>
        /// Z axis down.
        /// </summary>
        ZAxisDown
    }
}
