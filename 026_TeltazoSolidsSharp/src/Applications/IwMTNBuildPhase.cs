/*
 * Persisted, serializable enumeration of three build phases, valued 0, 1 and 2 in declaration
 * order.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnbuildphase")]
enum IwMTNBuildPhase
{
    BuildSurfacesForFaces,

    BuildSurfacesFromPoints,

    RebuildSurfacesForFaces
};
