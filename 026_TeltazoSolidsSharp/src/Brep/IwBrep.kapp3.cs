using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep
    {
        /// <summary>
        /// Resolves the face tags of the group (FacesByFaceTag, FacesByOrdinal) against this brep,
        /// setting each tag's status to found or not found. Returns null, not an empty array, when
        /// nothing is found or the group is null.
        /// </summary>
        public IwTArray<Tuple<IwFace, IwSelectionTag>> GetFacesInSelectionGroup(IwSelectionGroup selGroup)
        {
            if (selGroup == null) return null;

            IwTArray<Tuple<IwFace, IwSelectionTag>> retFaces = new();

            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                if (tag.SelectionTagType != IwSelectionTagType.FacesByFaceTag && tag.SelectionTagType != IwSelectionTagType.FacesByOrdinal)
                    continue;

                IwFace face = FindFaceMatchingSelectionTag(tag);
                if (face != null)
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                    retFaces.Add(new Tuple<IwFace, IwSelectionTag>(face, tag));
                }
                else
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                }
            }

            if (retFaces.Size == 0) return null;
            return retFaces;
        }

        /// <summary>
        /// The face a face tag selects. Several faces carrying the same tag are told apart by the
        /// tag's AmbiguityOrdinal (the last one is taken when the ordinal is out of range). Null
        /// when no face matches.
        /// </summary>
        public IwFace FindFaceMatchingSelectionTag(IwSelectionTag tag)
        {
            IwTArray<IwFace> faces = new(16);
            IwTArray<int> faceIndices = new(16);

            tag.SelectFaces(this, faces, faceIndices, out _);

            if (faces.Size == 0) return null;

            if (tag.SelectionTagType == IwSelectionTagType.FacesByFaceTag && faces.Size > 1 && tag.AmbiguityOrdinal != 99999999)
                return tag.AmbiguityOrdinal < faces.Size ? faces[tag.AmbiguityOrdinal] : faces.LastElement;

            return faces[0];
        }

        /// <summary>
        /// Resolves the edge tags of the group (EdgesByEdgeTag, EdgesBySideFacesTags,
        /// EdgesByOrdinal). Same contract as GetFacesInSelectionGroup.
        /// </summary>
        public IwTArray<Tuple<IwEdge, IwSelectionTag>> GetEdgesInSelectionGroup(IwSelectionGroup selGroup)
        {
            if (selGroup == null) return null;

            IwTArray<Tuple<IwEdge, IwSelectionTag>> retEdges = new();
            IwTArray<IwEdge> edges = new(16);
            IwTArray<int> edgeIndices = new(16);

            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                if (tag.SelectionTagType != IwSelectionTagType.EdgesByEdgeTag && tag.SelectionTagType != IwSelectionTagType.EdgesBySideFacesTags
                    && tag.SelectionTagType != IwSelectionTagType.EdgesByOrdinal)
                    continue;

                tag.SelectEdges(this, edges, edgeIndices, out _, false);

                if (edges.Size > 0)
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                    foreach (IwEdge edge in edges)
                        retEdges.Add(new Tuple<IwEdge, IwSelectionTag>(edge, tag));
                }
                else
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                }
            }

            if (retEdges.Size == 0) return null;
            return retEdges;
        }

        /// <summary>
        /// Resolves the vertex tags of the group: VertexByVertexTag by the vertex's tag attribute,
        /// VertexByOrdinal by the index in GetVertices order. Same contract as
        /// GetFacesInSelectionGroup.
        /// </summary>
        public IwTArray<Tuple<IwVertex, IwSelectionTag>> GetVerticesInSelectionGroup(IwSelectionGroup selGroup)
        {
            if (selGroup == null) return null;

            IwTArray<Tuple<IwVertex, IwSelectionTag>> retVerts = new();
            IwTArray<IwVertex> vertices = new(64);
            GetVertices(vertices);

            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                IwVertex found = null;

                if (tag.SelectionTagType == IwSelectionTagType.VertexByVertexTag && tag.TagAttributes != null && tag.TagAttributes.Size > 0)
                {
                    foreach (IwVertex vertex in vertices)
                    {
                        IwTagAttribute vtag = vertex.FindAttribute(IwTagAttribute.TagEdgeIdentifier) as IwTagAttribute;
                        if (vtag != null && vtag.DoTagsMatch(tag.TagAttributes[0]))
                        {
                            found = vertex;
                            break;
                        }
                    }
                }
                else if (tag.SelectionTagType == IwSelectionTagType.VertexByOrdinal)
                {
                    if (tag.AmbiguityOrdinal >= 0 && tag.AmbiguityOrdinal < vertices.Size)
                        found = vertices[tag.AmbiguityOrdinal];
                }
                else
                {
                    continue;
                }

                if (found != null)
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                    retVerts.Add(new Tuple<IwVertex, IwSelectionTag>(found, tag));
                }
                else
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                }
            }

            if (retVerts.Size == 0) return null;
            return retVerts;
        }

        /// <summary>
        /// Adds a tag that finds the face again (by its face tag, else its ordinal). The pick
        /// point, when given, is kept in the tag's Parameters.
        /// </summary>
        public void AddFaceToSelectionGroup(IwSelectionGroup selGroup, IwFace face, IwVector3d? pntSelected, IwSelectionAuxData optAuxData = null)
        {
            IwSelectionTag newSelTag = new IwSelectionTag();
            newSelTag.GenerateSelectionTag(this, face, optAuxData);
            newSelTag.SelectedObjectName = "Brep Face " + face.UniqueId.ToString();
            newSelTag.UniqueID = face.UniqueId;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
            if (pntSelected.HasValue) newSelTag.Parameters = pntSelected.Value;

            selGroup.SelectionTags.Add(newSelTag);
        }

        /// <summary>
        /// Adds a tag that finds the edge again (by its edge tag, its side faces' tags, else its
        /// ordinal). The pick point, when given, is kept in the tag's Parameters.
        /// </summary>
        public void AddEdgeToSelectionGroup(IwSelectionGroup selGroup, IwEdge edge, IwVector3d? pntSelected, IwSelectionAuxData optAuxData = null)
        {
            IwSelectionTag newSelTag = new IwSelectionTag();
            newSelTag.GenerateSelectionTag(this, edge, optAuxData);
            newSelTag.SelectedObjectName = "Brep Edge " + edge.UniqueId.ToString();
            newSelTag.UniqueID = edge.UniqueId;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
            if (pntSelected.HasValue) newSelTag.Parameters = pntSelected.Value;

            selGroup.SelectionTags.Add(newSelTag);
        }

        /// <summary>
        /// Adds a tag that finds the vertex again: by its tag attribute when it has one, else by
        /// its index in GetVertices order.
        /// </summary>
        public void AddVertexToSelectionGroup(IwSelectionGroup selGroup, IwVertex vertex)
        {
            IwSelectionTag newSelTag = new IwSelectionTag();
            newSelTag.SelectedObjectName = "Brep Vertex " + vertex.UniqueId.ToString();
            newSelTag.UniqueID = vertex.UniqueId;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

            IwTagAttribute vtag = vertex.FindAttribute(IwTagAttribute.TagEdgeIdentifier) as IwTagAttribute;
            if (vtag != null)
            {
                newSelTag.SelectionTagType = IwSelectionTagType.VertexByVertexTag;
                newSelTag.AddTagAttribute(new IwTagAttribute(vtag));
            }
            else
            {
                IwTArray<IwVertex> vertices = new(64);
                GetVertices(vertices);
                newSelTag.SelectionTagType = IwSelectionTagType.VertexByOrdinal;
                for (int ii = 0; ii < vertices.Size; ii++)
                {
                    if (vertices[ii] == vertex)
                    {
                        newSelTag.AmbiguityOrdinal = ii;
                        break;
                    }
                }
            }

            selGroup.SelectionTags.Add(newSelTag);
        }

        public void AddFacesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwFace> faces, IwSelectionAuxData optAuxData = null)
        {
            foreach (IwFace face in faces)
                AddFaceToSelectionGroup(selGroup, face, null, optAuxData);
        }

        public void AddEdgesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwEdge> edges, IwSelectionAuxData optAuxData = null)
        {
            foreach (IwEdge edge in edges)
                AddEdgeToSelectionGroup(selGroup, edge, null, optAuxData);
        }

        public void AddVerticesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwVertex> vertices)
        {
            foreach (IwVertex vertex in vertices)
                AddVertexToSelectionGroup(selGroup, vertex);
        }

        /// <summary>
        /// Nests the tag of every face, edge and vertex inside a tag naming the pattern command
        /// (guid) and the copy's grid indices, so each copy of a patterned body gets its own tags.
        /// The tag's type becomes ProfileTypes.PATTERN_PROFILE, its first ordinal firstIndex and
        /// its second ordinal secondIndex (the index pair a picked copy is suppressed by); the
        /// element's own tag moves to the third level.
        /// </summary>
        public void NestTagGuids(Guid guid, int firstIndex, int secondIndex = 0)
        {
            IwTArray<IwAObject> items = new(256);
            IwTArray<IwFace> faces = new(64);
            IwTArray<IwEdge> edges = new(128);
            IwTArray<IwVertex> vertices = new(128);
            GetFaces(faces);
            GetEdges(edges);
            GetVertices(vertices);
            foreach (IwFace face in faces) items.Add(face);
            foreach (IwEdge edge in edges) items.Add(edge);
            foreach (IwVertex vertex in vertices) items.Add(vertex);

            foreach (IwAObject item in items)
            {
                IwTagAttribute tag = item.FindAttribute(IwTagAttribute.TagEdgeIdentifier) as IwTagAttribute;
                tag?.AddNestingToTag(guid, secondIndex, (int)ProfileTypes.PATTERN_PROFILE);
                tag?.AddNestingToTag(guid, firstIndex, (int)ProfileTypes.PATTERN_PROFILE);
            }
        }
    }
}
