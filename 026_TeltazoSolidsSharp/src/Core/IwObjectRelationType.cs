/*
 * Relation kinds between objects, plus an AnyRelationType catch-all member.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwobjectrelationtype")]
public enum IwObjectRelationType
{
    Equal,
    OutputDependent,
    InputReference,
    Child,
    Parent,
    AnyRelationType
}
