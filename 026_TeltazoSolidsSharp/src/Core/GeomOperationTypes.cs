namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration to specify GOT_SUBD, GOT_GEOMETRY, GOT_TOPOLOGY,
//   GOT_ALL as receive, send and stored type.
//   GOT_FORCE_FULL_UPDATE is used to invoke full processing of a node at
//   selection time even though no data has been changed.  It is used
//   to speed up the visual selection feedback.
//   GOT_INCREMENTAL_MESH_UPDATE is an all encompassing value for GOT_SUBD, GOT_GEOMETRY,
//   GOT_TOPOLOGY.   It tells the mode to use what it sends as an incremental change
//   if the mode is capable of working in this manner.
//   GOT_SELECTION_CHANGE is self-explanatory.
//   GOT_ERROR_OCCURRED is self-explanatory.
//   GOT_GRAPHICAL_CHANGE_ONLY is self-explanatory.";
[Serializable]
[Flags]
[PersistedEnum("psiw.solidsharp.core.geomoperationtypes")]
public enum GeomOperationTypes
{
    /// <summary>
    /// Bits overlap: ControlAndSubD is 3 and includes SubD, so a SubD test also matches it.
    /// </summary>
    None = 0,

    // Type of change
    SubD = 1 << 0,
    ControlAndSubD = 1 << 0 | 1 << 1,
    Geometry = 1 << 2,
    Topology = 1 << 3,
    /// <summary>
    /// All is 15, the four change kinds together.
    /// </summary>
    All = ControlAndSubD | Geometry | Topology,

    // Control
    ForceFullUpdate = All | 1 << 4,
    /// <summary>
    /// IncrementalMeshUpdate is 63 and contains ForceFullUpdate and All.
    /// </summary>
    IncrementalMeshUpdate = ForceFullUpdate | 1 << 5,
    GraphicalChangeOnly = 1 << 7,

    //Normal Execution
    SelectionChange = 1 << 6,
    /// <summary>
    /// Error is 65 and shares bit 0 with SubD, so a SubD test also matches Error; test Error by
    /// full equality.
    /// </summary>
    Error = 1 << 6 | 1 << 0
}
