/*
 * Validation result for a token string: valid, or which parse or name-lookup check failed.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.tokenstringstatus")]
public enum TokenStringStatus
{
    ValidTokenString,
    MismatchedParenthesis,
    InvalidOperandPlacement,
    InvalidTreeStructure,
    VariableNameNotInParameterTables
}
