/*
 * Ways a selection tag identifies its target: edges, faces and vertices by ordinal, tag, GUID or
 * neighbouring face and edge tags, plus curves by tag, ordinals, the whole object and sketch
 * primitives by GUID.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwselectiontagtype")]
public enum IwSelectionTagType
{
    None,
    EdgesByOrdinal,
    EdgesByEdgeTag,
    EdgesByGuid,
    EdgesBySideFacesTags,
    EdgesByNFaceTags,
    FacesByGuid,
    FacesByOrdinal,
    FacesByFaceTag,
    FacesByEdgeTags,
    VertexByFaceTags,
    VertexByEdgeTag,
    VertexByOrdinal,
    VertexByVertexTag,
    VertexByGuid,
    CurvesByTag,
    OrdinalByOrdinal,
    EntireObject,
    SketchPrimitiveByGuid
}
