/*
 * Persisted enumeration of seven box types valued 0 to 6 by declaration order; IW_UNKNOWN_BOX,
 * being 0, is the default.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Different types of box identifiers
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.gridboxtype")]
enum GridBoxType
{
    IW_UNKNOWN_BOX,
    IW_BOUNDARY_BOX,
    IW_OUTSIDE_BOX,
    IW_INSIDE_BOX,
    IW_INNERLOOP_BOX,
    IW_BOUNDARY_INSIDE_SHARE_BOX,
    IW_OBJECT_BOX
};
