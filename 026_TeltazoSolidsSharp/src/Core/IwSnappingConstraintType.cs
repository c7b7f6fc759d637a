/*
 * Snapping constraint bits: zero means none, and adjacency to the previous point is bit zero.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwsnappingconstrainttype")]
public enum IwSnappingConstraintType
{
    NoConstraints = 0,
    AdjacentToPreviousPoint = 1 << 0
}
