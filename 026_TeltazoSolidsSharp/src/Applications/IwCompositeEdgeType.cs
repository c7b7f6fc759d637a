using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumerations for editing potential sharp edges that may be composite (not tangency)
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwcompositeedgetype")]
enum IwCompositeEdgeType
{
    /// <summary>
    /// tangency curve between two surfaces
    /// </summary>
    Tangent,
    /// <summary>
    /// intersection curves between two surfaces
    /// </summary>
    Intersection,
    /// <summary>
    /// edge on the border of the mesh
    /// </summary>
    Border,
    /// <summary>
    /// edge taken from a brep edge
    /// </summary>
    Brep,
};
