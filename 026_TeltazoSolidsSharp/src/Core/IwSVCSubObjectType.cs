/*
 * Sub-object kinds: none, sketch vertex, edge, face and primitive, then brep vertex, edge and
 * face.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwsvcsubobjecttype")]
public enum IwSVCSubObjectType
{
    None,
    SketchVertex,
    SketchEdge,
    SketchFace,
    SketchPrimitive,
    BrepVertex,
    BrepEdge,
    BrepFace
}
