namespace Teltazo.CommandModes
{
    using System;
    using System.ComponentModel;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// Axis definition type.
    /// </summary>
    [Serializable]
    [PersistedEnum("psiw.commandmodes.iwaxisdefinitiontype")]
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum IwAxisDefinitionType
    {
        /// <summary>
        /// Create the axis perpendicular to the surface at the origin.  This value overrides the SurfaceIdChangedNormal flag in the points in all cases.
        /// </summary>
        PerpendicularToSurface,

        /// <summary>
        /// Align the axis to a topology selection (face)
        /// </summary>
        ParallelToEdge,

        /// <summary>
        /// Axis matches the axis of the surface at the origin.  This value overrides the SurfaceIdChangedNormal flag in the points in all cases.
        /// </summary>
        MatchSurfaceAxis,

        /// <summary>
        /// Make the axis along the Z axis.
        /// </summary>
        ZAxis,

        /// <summary>
        /// Make the axis along the X axis.
        /// </summary>
        XAxis,

        /// <summary>
        /// Make the axis along the Y axis.
        /// </summary>
        YAxis,

        /// <summary>
        /// Make the axis along the negative Z axis.
        /// </summary>
        NegativeZAxis,

        /// <summary>
        /// Make the axis along the negative X axis.
        /// </summary>
        NegativeXAxis,

        /// <summary>
        /// Make the axis along the negative Y axis.
        /// </summary>
        NegativeYAxis
    }
}
