/*
 * Relation direction filter: all, input, output or same.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwrelationdirection")]
public enum IwRelationDirection
{
    All,
    Input,
    Output,
    Same
}
