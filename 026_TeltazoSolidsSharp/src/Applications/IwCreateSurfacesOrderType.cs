using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// enumerations inidcating how to create default faces.
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwcreatesurfacesordertype")]
enum IwCreateSurfacesOrderType
{
    /// <summary>
    /// Controls whether default faces are built starting from the smallest or the largest.
    /// </summary>
    CreateSurfacesSmallToBig,
    CreateSurfacesBigToSmall
};
