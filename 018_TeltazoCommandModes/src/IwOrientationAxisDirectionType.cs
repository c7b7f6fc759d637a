namespace Teltazo.CommandModes
{
    using System;
    using System.ComponentModel;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// Provides enumeration for the Orientation Axis Direction Type.
    /// </summary>
    [Serializable]
    [PersistedEnum("psiw.commandmodes.iworientationaxisdirectiontype")]
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum IwOrientationAxisDirectionType
    {
        /// <summary>
        /// Make the axis along the z axis.
        /// </summary>
        ZAxis,

        /// <summary>
        /// Make the axis along the x axis.
        /// </summary>
        XAxis,

        /// <summary>
        /// Make the axis along the y axis.
        /// </summary>
        YAxis,

        /// <summary>
        /// Make the axis along the negative z axis.
        /// </summary>
        NegativeZAxis,

        /// <summary>
        /// Make the axis along the negative x axis.
        /// </summary>
        NegativeXAxis,

        /// <summary>
        /// Make the axis along the negative y axis.
        /// </summary>
        NegativeYAxis
    }
}
