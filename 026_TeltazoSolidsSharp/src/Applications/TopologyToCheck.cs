using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumerations of the types of topology to check
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.topologytocheck")]
public enum TopologyToCheck
{
    /// <summary>
    /// none, nothing to check.
    /// </summary>
    None = 0x00,
    /// <summary>
    /// Check lamina edges
    /// </summary>
    LaminaEdges = 0x01,
    /// <summary>
    /// Check zero length edges
    /// </summary>
    ZeroLengthEdges = 0x02,
    /// <summary>
    /// Check degenerate faces
    /// </summary>
    DegenerateFaces = 0x04,
    /// <summary>
    /// Check overlapping faces
    /// </summary>
    OverlappingFaces = 0x08,
    /// <summary>
    /// Check self intersecting faces
    /// </summary>
    SelfintersectingFaces = 0x10
};
