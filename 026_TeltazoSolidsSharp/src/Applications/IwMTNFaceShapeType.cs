using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// enumeration of types of areas on a surface
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnfaceshapetype")]
enum IwMTNFaceShapeType
{
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown,
    /// <summary>
    /// Planar
    /// </summary>
    Planar,
    /// <summary>
    /// Extruded face
    /// </summary>
    Extrude,
    /// <summary>
    /// Members after Extrude carry no summaries but are persisted by position like the rest; append
    /// new shapes only at the end.
    /// </summary>
    Cylindrical,
    Conical,
    Blend,
    Blendcorner,
    Spherical,
    Ruled,
    Quadpatch,
    TriangleInsideQuads,
    FiveSidedpatch,
    General
};
