using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Identifies the type of operation that is being performed on the object. Operations are logically OR'ed together corresponding to the update operations
    /// involved in the operation. Each command is responsible for determining in real-time the most appropriate mesh update strategy; however an application
    /// command manager may enforce use of certain operations in certain situations
    /// </summary>
    [Flags, Serializable]
    public enum GeomOperationTypes
    {
        /// <summary>
        /// Indicates that no method update operations are needed
        /// </summary>
        None = 0,
        /// <summary>
        /// Command only affects limit surface opitions
        /// </summary>
        SubD = 1,
        /// <summary>
        /// The operation includes edits to both the limit surface and the control mesh
        /// </summary>
        ControlAndSubD = 1 | 2,
        /// <summary>
        /// Indicates that editing of geometry only occurred (geometry is created, deleted or modified); topology remained the same
        /// </summary>
        Geometry = 4,
        /// <summary>
        /// Indicates that editing of topology only occurred (topology is created, deleted, or modified); geometry remained the same
        /// </summary>
        Topology = 8,
        /// <summary>
        /// Indicates that changes to both geometry and topology was perfomed in the operation
        /// </summary>
        All = 1 | 2 | Geometry | Topology,
        /// <summary>
        /// Forces the entire mesh to be updated. This can be an expensive operation especially for limit surface models, and is a good operation to ignore in favor of various degrees of mesh.
        /// Partial updating when possible
        /// </summary>
        ForceFullUpdate = 31,
        /// <summary>
        /// Used internally by VPGA systems to incrementally update displays
        /// </summary>
        IncrementalMeshUpdate = 63,
        /// <summary>
        /// [Experimental]
        /// </summary>
        SelectionChange = 1 << 6, //used when selection changed
        /// <summary>
        /// [Experimental]
        /// </summary>
        Error = 65,
        /// <summary>
        /// [Experimental]
        /// </summary>
        GraphicalChangeOnly = 128, //used when only graphics is changed
    }

    /// <summary>
    /// Allows the application developer to influence the amount by which vertices influenced by sub object selections move (apply forces to) various weights
    /// </summary>
    public interface IMeshVertexWeightingFunctor
    {
        /// <summary>
        /// Returns a weight for each mesh vertex that the selection affects.
        /// </summary>
        System.Collections.Generic.Dictionary<SolidsSharp.Mesh.IwMeshVertex, double> ComputeVertexWeights(AbstractMeshSelection selection);
    }

    /// <summary>
    /// Tells whether a parameter change affects only geometry or also topology.
    /// </summary>
    public enum CommandParamChangeType
    {
        Geometric,
        Topological
    }
}
