using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumerations of containment object types for an IwQuadWrapContainObject.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwquadwrapcontainobjecttype")]
enum IwQuadWrapContainObjectType
{
    /// <summary>
    /// Default for 6 polylines
    /// </summary>
    IW_SW_POLYLINES,
    /// <summary>
    /// BREP of polylines
    /// </summary>
    IW_SW_POLYBREP,
    /// <summary>
    /// mesh data structure.
    /// </summary>
    IW_SW_MESH,
    /// <summary>
    /// no containment object.
    /// </summary>
    IW_SW_NONE
};
