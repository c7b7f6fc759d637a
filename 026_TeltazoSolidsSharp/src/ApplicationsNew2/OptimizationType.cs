using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.ApplicationsNew2;
/// <summary>
/// Persisted under its own key, separate from the ApplicationsNew enum of the same name.
/// </summary>
[PersistedEnum("psiw.solidsharp.applicationsnew2.optimizationtype")]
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
