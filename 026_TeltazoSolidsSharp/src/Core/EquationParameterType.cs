/*
 * Value type of an equation parameter: double, integer or Boolean.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.equationparametertype")]
public enum EquationParameterType
{
    Double,
    Integer,
    Boolean
}
