/*
 * Three constraint object kinds, tagged with a persisted key: normal, edge and vertex.
 */
namespace Teltazo.SolidsSharp.BrepOperations;

[PersistedEnum("psiw.solidsharp.brepoperations.iwconstraintobjecttype")]
public enum IwConstraintObjectType
{
    IW_NORMAL_CONSTRAINT,
    IW_EDGE_CONSTRAINT,
    IW_VERTEX_CONSTRAINT
}
