using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// different types of surface areas
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.areatype")]
enum AreaType
{
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown,
    /// <summary>
    /// Tri-surface patch
    /// </summary>
    ThreeSided,
    /// <summary>
    /// Quad surface patch
    /// </summary>
    FourSided,
    /// <summary>
    /// Five sided surface patch
    /// </summary>
    FiveSided,
    /// <summary>
    /// Four sided units cube quad.
    /// </summary>
    FourSidedNatural,
    /// <summary>
    /// Bounding four sided quadrangle
    /// </summary>
    FourSidedWithCorner,
    /// <summary>
    /// Blending face
    /// </summary>
    BlendingFace,
};
