using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of all of the octree child positions
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwoccchildposition")]
enum IwOccChildPosition
{
    /// <summary>
    /// child position min x, min y, min z
    /// </summary>
    MinXMinYMinZ,
    /// <summary>
    /// child position min x, min y , maxz
    /// </summary>
    MinXMinYMaxZ,
    /// <summary>
    /// child position min x , max y , min z
    /// </summary>
    MinXMaxYMinZ, 
    /// <summary>
    /// child position min x , max y max z
    /// </summary>
    MinXMaxYMaxZ,
    /// <summary>
    /// child position max x, min y min z
    /// </summary>
    MaxXMinYMinZ,
    /// <summary>
    /// child position max x, min y, max z
    /// </summary>
    MaxXMinYMaxZ,
    /// <summary>
    /// child position max x max y min z
    /// </summary>
    MaxXMaxYMinZ,
    /// <summary>
    /// child position max x max y max z
    /// </summary>
    MaxXMaxYMaxZ,
    /// <summary>
    /// child position no parent exists
    /// </summary>
    NoParent
};
