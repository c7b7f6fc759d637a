using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.ApplicationsNew;
/// <summary>
/// Persisted under its own key, separate from the ApplicationsNew2 enum of the same name.
/// </summary>
[PersistedEnum("psiw.solidsharp.applicationsnew.optimizationtype")]
enum OptimizationType
{
    /// <summary>
    /// Maximize compatible orientations extrinsic4
    /// </summary>
    CompatOrientationExtrinsic4,

    /// <summary>
    /// Maximize compatible orientations intrinsic4
    /// </summary>
    CompatOrientationIntrinsic4
};
