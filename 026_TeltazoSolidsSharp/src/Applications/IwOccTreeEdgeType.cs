using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of all of the edge types ordered by the vertex they emanate from.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwocctreeedgetype")]
enum IwOccTreeEdgeType
{
    /// <summary>
    /// min x, min y
    /// </summary>
    MinXMinY,
    /// <summary>
    /// min x, max y
    /// </summary>
    MinXMaxY,
    /// <summary>
    /// max x, max y
    /// </summary>
    MaxXMaxY,
    /// <summary>
    /// max x, min y
    /// </summary>
    MaxXMinY,
    /// <summary>
    /// min y, min z
    /// </summary>
    MinYMinZ,
    /// <summary>
    /// min y, max z
    /// </summary>
    MinYMaxZ,
    /// <summary>
    /// max y, min z
    /// </summary>
    MaxYMinZ,
    /// <summary>
    /// max y, max z
    /// </summary>
    MaxYMaxZ,
    /// <summary>
    /// min x , max z
    /// </summary>
    MinXMaxZ,
    /// <summary>
    /// min x, min z
    /// </summary>
    MinXMinZ,
    /// <summary>
    /// max x , max z
    /// </summary>
    MaxXMaxZ,
    /// <summary>
    /// max x, min z
    /// </summary>
    MaxXMinZ
};
