namespace Teltazo.CommandModes
{
    using System;
    using System.ComponentModel;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// Axis origin definition type.
    /// </summary>
    [Serializable]
    [PersistedEnum("psiw.commandmodes.iworigindefinitiontype")]
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum IwOriginDefinitionType
    {
        /// <summary>
        /// The point is at the closests point in the topology.
        /// </summary>
        ClosestPointTo,

        /// <summary>
        /// The intersection of the input axis to the surface, topology is face.
        /// </summary>
        AxisToSurface,

        /// <summary>
        /// The intersection of the input axis to an edge, topology is edge.
        /// </summary>
        AxisToEdge,

        /// <summary>
        /// The intersection of the surface and curve, topology is edge and face.
        /// </summary>
        EdgeSurfaceIntersection
    }
}
