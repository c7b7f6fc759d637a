using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of all of the octree side types
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwoccsidetype")]
enum IwOccSideType
{
    /// <summary>
    /// side type min y
    /// </summary>
    MinYSide,
    /// <summary>
    /// side type max y
    /// </summary>
    MaxYSide,
    /// <summary>
    /// side type min x
    /// </summary>
    MinXSide,
    /// <summary>
    /// side type max x
    /// </summary>
    MaxXSide,
    /// <summary>
    /// side type min z
    /// </summary>
    MinZSide,
    /// <summary>
    /// side type max z
    /// </summary>
    MaxZSide
};
