using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// different types of end-conditions on a branch path
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.branchendcondition")]
enum BranchEndCondition
{
    /// <summary>
    /// Unknown end-condition
    /// </summary>
    Unknown,
    /// <summary>
    /// T-junction
    /// </summary>
    TJunction,
    /// <summary>
    /// I-junction
    /// </summary>
    IJunction,
    /// <summary>
    /// valence junction, no lamina edges
    /// </summary>
    ValenceVertex,
    /// <summary>
    /// lamina junction ( edges terminal )
    /// </summary>
    LaminaVertex
};
