/*
 * Enumerates selection tag kinds as plain enum values; None comes first, so it is the default zero
 * value.
 */
namespace Teltazo.SolidsSharp.BrepOperations
{
    public enum IwSelectionTagType
    {
        None,
        EdgesByOrdinal,
        EdgesByEdgeTag,
        EdgesBySideFacesTags,
        EdgesByNFaceTags,
        FacesByOrdinal,
        FacesByFaceTag,
        VertexByFaceTags,
        VertexByEdgeTag,
        CurvesByTag,
        OrdinalByOrdinal
    };
}
