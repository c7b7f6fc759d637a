using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;
/// <summary>
/// Valid types of loops in the patterns
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.typeofloop")]
enum TypeOfLoop
{
    /// <summary>
    /// None
    /// </summary>
    None,
    /// <summary>
    /// A star-shaped loop
    /// </summary>
    StarShaped
};
