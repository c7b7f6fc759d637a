using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;
/// <summary>
/// Classifies quads in fillet regions by edge or corner and by boundary or interior; values are
/// persisted by ordinal, so new kinds must be appended.
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnquadfillettype")]
enum IwMTNQuadFilletType
{
    /// <summary>
    /// unknown type
    /// </summary>
    Unknown,
    /// <summary>
    /// not a fillet
    /// </summary>
    NotAFillet,
    /// <summary>
    /// fillet-edge boundary
    /// </summary>
    FilletEdgeBoundary,
    /// <summary>
    /// fillet-edge interior
    /// </summary>
    FilletEdgeInterior,
    /// <summary>
    /// fillet-corner interior
    /// </summary>
    FilletCornerInterior,
    /// <summary>
    /// fillet-corner boundary
    /// </summary>
    FilletCornerBoundary,
    /// <summary>
    /// fillet-corner corner
    /// </summary>
    FilletCornerCorner,
    /// <summary>
    /// cylindrical fillet
    /// </summary>
    Cylinder
};
