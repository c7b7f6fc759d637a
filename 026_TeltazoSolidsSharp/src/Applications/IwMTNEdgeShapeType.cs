using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;
/// <summary>
/// enumeration of different types of edges on a surface
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnedgeshapetype")]
enum IwMTNEdgeShapeType
{
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown,
    /// <summary>
    /// Linear
    /// </summary>
    Linear,
    /// <summary>
    /// Circular
    /// </summary>
    Circular,
    /// <summary>
    /// NURBS edge
    /// </summary>
    NURBS
};
