using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Different types of BREP entities.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwbrepentitytype")]
enum IwBrepEntityType
{
    /// <summary>
    /// none
    /// </summary>
    None,
    /// <summary>
    /// Face
    /// </summary>
    Face,
    /// <summary>
    /// Edge
    /// </summary>
    Edge,
    /// <summary>
    /// Vertex
    /// </summary>
    Vertex
};
