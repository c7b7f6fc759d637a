using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Ordered from tightest to loosest tolerance, with FixedKnot last; the ordinal is what is saved,
/// so reordering changes the meaning of saved settings.
/// </summary>
[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnconversionsetting")]
enum IwMTNConversionSetting
{
    /// <summary>
    /// Very tight (all vertices are kept)
    /// </summary>
    VeryTight,
    /// <summary>
    /// Tight
    /// </summary>
    Tight,
    /// <summary>
    /// Medium
    /// </summary>
    Medium,
    /// <summary>
    /// Loose
    /// </summary>
    Loose,
    /// <summary>
    /// Very loose
    /// </summary>
    VeryLoose,
    /// <summary>
    /// Super loose
    /// </summary>
    SuperLoose,
    /// <summary>
    /// Extreme loose
    /// </summary>
    ExtremeLoose,
    /// <summary>
    /// Incredible loose
    /// </summary>
    IncredibleLoose,
    /// <summary>
    /// Fixed knot keep original topology
    /// </summary>
    FixedKnot
};
