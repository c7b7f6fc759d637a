using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of MTN conversion types
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnconversiontype")]
enum IwMTNConversionType
{
    /// <summary>
    /// Organic subD mesh
    /// </summary>
    OrganicSubDMesh,
    /// <summary>
    /// Mechanical subd mesh
    /// </summary>
    MechanicalSubDMesh,
    /// <summary>
    /// Mechanical triangle mesh
    /// </summary>
    MechanicalTriangleMesh
};
