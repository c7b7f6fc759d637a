/*
 * Serializable classification of an edge as manifold, lamina, wire or non-manifold.
 */
namespace Teltazo.SolidsSharp.BrepOperations;

[Serializable]
[PersistedEnum("psiw.solidsharp.brepoperations.iwedgetype")]
public enum IwEdgeType
{
    Manifold,
    Lamina,
    Wire,
    NonManifold
}
