using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of the octree box vertex types
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwocctreevertextype")]
enum IwOccTreeVertexType
{
    /// <summary>
    /// min x, min y, min z
    /// </summary>
    MinXMinYMinZ,
    /// <summary>
    /// min x, min y, max z
    /// </summary>
    MinXMinYMaxZ,
    /// <summary>
    /// min x, max y, min z
    /// </summary>
    MinXMaxYMinZ,
    /// <summary>
    /// mix x , max y , max z
    /// </summary>
    MinXMaxYMaxZ,
    /// <summary>
    /// max x, min y, min z
    /// </summary>
    MaxXMinYMinZ,
    /// <summary>
    /// max x, min y, max z
    /// </summary>
    MaxXMinYMaxZ,
    /// <summary>
    /// max x, max y, min z
    /// </summary>
    MaxXMaxYMinZ,
    /// <summary>
    /// max x , max y , max z
    /// </summary>
    MaxXMaxYMaxZ
};
