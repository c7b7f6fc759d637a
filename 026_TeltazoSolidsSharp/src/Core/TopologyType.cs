/*
 * Serializable topology kinds numbered 0 to 10 in declared order, with AllSubObjects set apart at
 * 9999.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.topologytype")]
public enum TopologyType
{
    Unknown,
    Vertex,
    Edge,
    Constraint,
    Dimension,
    Face,
    Object,
    Primitive,
    SectionEdge,
    SectionVertex,
    MeshFaceGroup,
    AllSubObjects = 9999
}
