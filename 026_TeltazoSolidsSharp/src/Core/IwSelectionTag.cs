/*
 * Records how to find one edge or face of a brep again later. It can do this by the element's tag
 * attribute, by the tag attributes of its side faces, or by the element's position in the brep's
 * edge or face list. GenerateSelectionTag picks the first strategy that resolves back to the given
 * element and stores the type, the attributes and an ambiguity ordinal; SelectEdges and
 * SelectFaces replay that record against a brep. The value 99999999 in AmbiguityOrdinal means no
 * narrowing among matches. The tag owns its TagAttributes and Tessellation arrays and disposes
 * them.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable()]
    [PersistedContract("psiw.solidsharp.core.iwselectiontag", 1)]
    public class IwSelectionTag : IwAObject
    {
        /// <summary>
        /// A fresh GUID for each new tag; the copy constructor overwrites it with the source's
        /// GUID, so a copy keeps the same identity.
        /// </summary>
        [field: PersistedField(1)]
        public Guid SelectionTagGuid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Stays null until AddToCurveArrayWithGuids first fills it.
        /// </summary>
        [field: PersistedField(2)]
        public IwTArray<Guid> MultiObjectGuids { get; set; } = null;

        [field: PersistedField(3)]
        public IwSelectionTagStatus TagStatus { get; set; }

        [field: PersistedField(4)]
        public string SelectedObjectName { get; set; } = null;

        [field: PersistedField(5)]
        public int UniqueID { get; set; } = 0;

        [field: PersistedField(6)]
        public Guid GuidIdentifier { get; set; } = Guid.Empty;

        [field: PersistedField(7)]
        public IwSelectionTagType SelectionTagType { get; set; } = IwSelectionTagType.EdgesByEdgeTag;

        /// <summary>
        /// In the tag-based types, this is the wanted element's position among all matches; in the
        /// ordinal types, it is the element's index in the brep's edge or face list. 99999999 means
        /// unset.
        /// </summary>
        [field: PersistedField(8)]
        public int AmbiguityOrdinal { get; set; } = 0;

        [field: PersistedField(9)]
        public IwSelectionAuxData AuxillaryData { get; set; } = null;

        [field: PersistedField(10)]
        public IwTArray<IwTagAttribute> TagAttributes { get; set; } = null;

        [field: PersistedField(11)]
        public IwTArray<IwTArray<IwVector3d>> Tessellation { get; set; } = null;

        [field: PersistedField(12)]
        public IwVector3d Parameters { get; set; }

        public IwSelectionTag()
        {
        }

        /// <summary>
        /// Assigns the scalar fields and AuxillaryData directly, and rebuilds each attribute
        /// through IwTagAttribute's copy constructor and each tessellation row as a new IwTArray.
        /// MultiObjectGuids and Parameters are not copied.
        /// </summary>
        public IwSelectionTag(IwSelectionTag source)
        {
            SelectionTagGuid = (source.SelectionTagGuid);
            TagStatus = source.TagStatus;
            SelectedObjectName = source.SelectedObjectName;
            UniqueID = source.UniqueID;
            GuidIdentifier = source.GuidIdentifier;
            SelectionTagType = source.SelectionTagType;
            AmbiguityOrdinal = source.AmbiguityOrdinal;
            AuxillaryData = source.AuxillaryData;

            if (source.TagAttributes is not null)
            {
                for (int ii = 0; ii < source.TagAttributes.Size; ii++)
                {
                    AddTagAttribute(new IwTagAttribute(source.TagAttributes[ii]));
                }
            }

            if (source.Tessellation is not null)
            {
                Tessellation = [];
                foreach (var item in source.Tessellation)
                {
                    Tessellation.Add(new IwTArray<IwVector3d>(item));
                }
            }
        }

        public override string ToString()
        {
            // Lists the GUID, the type and each attribute followed by a dash separator; with no
            // attributes the string ends at "Tags= ".
            string rc = SelectionTagGuid.ToString() + "  " + SelectionTagType.ToString() + " Tags= ";

            if (TagAttributes is not null)
            {
                for (int ii = 0; ii < TagAttributes.Size; ii++)
                {
                    rc += TagAttributes[ii].ToString() + " - ";
                }
            }

            return (rc);
        }

        /// <summary>
        /// Pairs each curve with a GUID by position and adds the triples to curvesWithGuids,
        /// keeping the GUIDs stable across calls. The first call makes one new GUID per curve.
        /// Later calls reuse the stored GUIDs by index and append new ones only when there are more
        /// curves than GUIDs. Example: two stored GUIDs and three curves give curves 0 and 1 their
        /// earlier GUIDs and curve 2 a new one; with one curve, the second GUID stays stored but
        /// unused. An empty curve array returns at once without creating MultiObjectGuids.
        /// </summary>
        public void AddToCurveArrayWithGuids(IwTArray<IwCurve> curves, IwSelectionAuxData auxData, IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curvesWithGuids)
        {
            if (curves.Size == 0)
            {
                return;
            }

            if (MultiObjectGuids is null)
            {
                // create a new one if multi object guids does not exist.
                MultiObjectGuids = [];

                foreach (var curve in curves)
                {
                    Guid guid = Guid.NewGuid();

                    MultiObjectGuids.Add(guid);
                    curvesWithGuids.Add(new(curve, auxData, guid));
                }
            }
            else
            {
                while (MultiObjectGuids.Size < curves.Size)
                {
                    MultiObjectGuids.Add(Guid.NewGuid());
                }

                for (int ii = 0; ii < curves.Size; ii++)
                {
                    curvesWithGuids.Add(new(curves[ii], auxData, MultiObjectGuids[ii]));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // This next test is REQURIED to prevent circular references in the object infrastructure.

            if (!IsDisposed)
            {
                System.Diagnostics.Debug.WriteLine("IwSelectionTag::Dispose( " + disposing + " ) " + this.GetType().Name);

                // Each attribute and each tessellation row is disposed before its container.
                if (TagAttributes is not null)
                {
                    for (int ii = 0; ii < TagAttributes.Size; ii++)
                    {
                        TagAttributes[ii].Dispose();
                    }

                    TagAttributes.Dispose();
                }

                if (Tessellation is not null)
                {
                    foreach (var item in Tessellation)
                    {
                        item.Dispose();
                    }

                    Tessellation.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the attribute array on first use, so callers need not check it for null.
        /// </summary>
        public void AddTagAttribute(IwTagAttribute tagAttribute)
        {
            if (TagAttributes is null)
            {
                TagAttributes = [];
            }

            TagAttributes.Add(tagAttribute);
        }

        /// <summary>
        /// Scans every brep edge and collects those that fit SelectionTagType, together with their
        /// indices in the brep's edge order. It then narrows the matches with AmbiguityOrdinal and,
        /// when pickLoop is set, extends the result along a smooth chain of connected edges. The
        /// tag-based types expect TagAttributes to hold at least one attribute. optAuxData is
        /// always this tag's AuxillaryData.
        /// </summary>
        public void SelectEdges(IwBrep cpBrep, IwTArray<IwEdge> edges, IwTArray<int> rEdgeIndices, out IwSelectionAuxData optAuxData, bool pickLoop)
        {
            edges.ReSet();

            rEdgeIndices.ReSet();

            optAuxData = AuxillaryData;

            IwTArray<int> ambiguousindices = new(32);

            IwTArray<IwFace> faces = new(32);

            IwTArray<IwEdge> aedge = new(256);

            cpBrep.GetEdges(aedge);

            for (int ii = 0; ii < aedge.Size; ii++)
            {
                var cpedge = aedge[ii];

                if (SelectionTagType == IwSelectionTagType.EdgesByEdgeTag)
                {
                    // Edge-tag mode compares the edge's tag with the first stored attribute only.
                    IwTagAttribute cpcomptag = (IwTagAttribute)cpedge.FindAttribute(IwTagAttribute.TagEdgeIdentifier);

                    if (cpcomptag is not null)
                    {
                        IwTagAttribute cpMytag = TagAttributes![0];

                        // Edges that share a nonzero FirstOrdinal with the stored tag are
                        // remembered as fallbacks, whether or not the full tags match.
                        if (cpMytag.FirstOrdinal != 0 && cpMytag.FirstOrdinal == cpcomptag.FirstOrdinal)
                        {
                            ambiguousindices.Add(ii);
                        }

                        if (cpcomptag.DoTagsMatch(TagAttributes[0]))
                        {
                            edges.Add(cpedge);
                            rEdgeIndices.Add(ii);
                        }
                    }
                }

                if (SelectionTagType == IwSelectionTagType.EdgesBySideFacesTags)
                {
                    // Side-face mode accepts an edge when every stored attribute matches the tag
                    // of at least one of that edge's faces; a single unmatched attribute rejects
                    // the edge.
                    cpedge.GetFaces(faces);

                    bool found = true;

                    for (int tagidx = 0; tagidx < TagAttributes!.Size; tagidx++)
                    {
                        IwTagAttribute lookingForTag = TagAttributes[tagidx];
                        bool foundInSide = false;

                        for (int faceidx = 0; faceidx < faces.Size; faceidx++)
                        {
                            IwTagAttribute? cpComparableTag = (IwTagAttribute?)faces[faceidx].FindAttribute(IwTagAttribute.TagEdgeIdentifier);

                            if (cpComparableTag is not null && cpComparableTag.DoTagsMatch(lookingForTag))
                            {
                                foundInSide = true;
                                break;
                            }
                        }

                        if (!foundInSide)
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found)
                    {
                        edges.Add(cpedge);
                        rEdgeIndices.Add(ii);
                    }
                }

                // Ordinal mode takes the edge whose position in the brep's list equals
                // AmbiguityOrdinal.
                if (SelectionTagType == IwSelectionTagType.EdgesByOrdinal && AmbiguityOrdinal == ii)
                {
                    edges.Add(cpedge);
                    rEdgeIndices.Add(ii);
                }
            } // found edges

            // The fallbacks from edge-tag mode are used only when no edge matched in full.
            if (edges.Size == 0)
            {
                for (int ii = 0; ii < ambiguousindices.Size; ii++)
                {
                    int idx = ambiguousindices[ii];
                    edges.Add(aedge[idx]);
                    rEdgeIndices.Add(idx);
                }
            }

            if (edges.Size == 0)
            {
                return;
            }

            // When an ordinal is set, exactly one edge is kept: the match at that position, or the
            // last match if the ordinal is past the end. Example: matches [E3, E7, E9] with
            // ordinal 1 keep E7, and ordinal 5 keeps E9. In ordinal mode there is at most one
            // match, so that match stays.
            if (AmbiguityOrdinal != 99999999)
            {
                if (AmbiguityOrdinal < edges.Size)
                {
                    var edgesize = edges[AmbiguityOrdinal];
                    var edgeindexsize = rEdgeIndices[AmbiguityOrdinal];

                    edges.ReSet();
                    edges.Add(edgesize);

                    rEdgeIndices.ReSet();
                    rEdgeIndices.Add(edgeindexsize);
                }
                else if (edges.Size > 0)
                {
                    var edgesize = edges.LastElement;
                    var edgeindexsize = rEdgeIndices.LastElement;

                    edges.ReSet();
                    edges.Add(edgesize);

                    rEdgeIndices.ReSet();
                    rEdgeIndices.Add(edgeindexsize);
                }
            }

            // Loop picking first stores each edge's brep index in UserIndex1, so edges reached by
            // the walk can report their index.
            if (pickLoop)
            {
                IwEdgeuse[] aedgeuses = new IwEdgeuse[2];

                cpBrep.GetEdges(aedge);

                for (int ii = 0; ii < aedge.Size; ii++)
                {
                    IwEdge currentedge = aedge[ii];

                    currentedge.UserIndex1 = ii;
                }

                IwTArray<IwEdge> aadjedge = new(32);

                // The count is taken before walking, so edges appended by the walk are never used
                // as new starting edges.
                int size = edges.Size;

                for (int selectedIndex = 0; selectedIndex < size; selectedIndex++)
                {
                    var cpselectededge = edges[selectedIndex];
                    bool is_lamina_edge = cpselectededge.IsLamina();
                    bool is_wire_edge = cpselectededge.IsWire();

                    aedgeuses[0] = cpselectededge.PrimaryEdgeuse;
                    aedgeuses[1] = cpselectededge.PrimaryEdgeuse.Mate;

                    bool scThreadIsFinished = false;

                    // The primary edgeuse and its mate are followed in turn, one walk per end of
                    // the starting edge.
                    for (int jj = 0; jj < 2; jj++)
                    {
                        IwEdgeuse? cpselecteduse = aedgeuses[jj];

                        bool edgeFound;

                        // Each step looks at the vertex of the current use and gathers that
                        // vertex's edges not yet in the result, keeping only lamina edges when the
                        // start is lamina and only wire edges when it is wire. A candidate use
                        // qualifies if it has that vertex and its direction at parameter 0.0,
                        // negated, lies within the fixed angle threshold of the current use's
                        // direction. The walk moves to the first qualifying candidate and
                        // continues from that use's mate.
                        do
                        {
                            IwVertex cpEnd = cpselecteduse.Vertexuse.Vertex;
                            cpEnd.GetEdges(aedge);
                            aadjedge.ReSet();
                            for (int ii = 0; ii < aedge.Size; ii++)
                            {
                                var edgeWalker = aedge[ii];
                                if (!edges.FindElement(edgeWalker, out int _))
                                {
                                    if (!is_lamina_edge || edgeWalker.IsLamina())
                                    {
                                        if (!is_wire_edge || edgeWalker.IsWire())
                                        {
                                            aadjedge.Add(edgeWalker);
                                        }
                                    }
                                }
                            }

                            // A vertex with no unselected neighbour ends the walk in this
                            // direction.
                            if (aadjedge.Size == 0)
                            {
                                break;
                            }

                            IwVector3d normal = new();
                            IwVector3d tangent = new();
                            cpselecteduse.NormalizedEvaluate(0.0, false, ref normal, ref tangent);

                            edgeFound = false;
                            for (int ii = 0; ii < aadjedge.Size; ii++)
                            {
                                IwEdgeuse cpedgeuse = aadjedge[ii].PrimaryEdgeuse;
                                for (int kk = 0; kk < 2; kk++)
                                {
                                    if (kk == 1)
                                    {
                                        cpedgeuse = cpedgeuse.Mate;
                                    }
                                    if (cpedgeuse.Vertexuse.Vertex == cpEnd)
                                    {
                                        IwVector3d nnormal = new();
                                        cpedgeuse.NormalizedEvaluate(0.0, false, ref normal, ref nnormal);
                                        nnormal = -nnormal;
                                        nnormal.AngleBetweenInRadians(tangent, out double angle);

                                        if (angle < 0.05235987755982988)
                                        {
                                            cpselecteduse = cpedgeuse.Mate;
                                            // Arriving back at the starting edge means the chain
                                            // has closed; the flag ends this walk and skips the
                                            // second direction.
                                            if (cpselecteduse.Edge == cpselectededge)
                                            {
                                                scThreadIsFinished = true;
                                                break;
                                            }
                                            edgeFound = true;
                                            edges.Add(cpselecteduse.Edge);
                                            rEdgeIndices.Add(cpselecteduse.Edge.UserIndex1);
                                            break;
                                        }
                                    }
                                }
                            } // each of the walkers edges
                        }
                        while (scThreadIsFinished == false && edgeFound != false);

                        if (scThreadIsFinished)
                        {
                            break;
                        }
                    } // each of the two ends of the edge
                }
            } // if we are loop picking
        }

        /// <summary>
        /// Face counterpart of SelectEdges for the face-tag and face-ordinal types. It has no
        /// side-face mode, no ambiguity narrowing and no loop walk, so every face whose tag matches
        /// the first stored attribute is returned.
        /// </summary>
        public void SelectFaces(IwBrep cpBrep, IwTArray<IwFace> faces, IwTArray<int> rFaceIndices, out IwSelectionAuxData? optAuxData)
        {
            faces.ReSet();

            rFaceIndices.ReSet();

            optAuxData = AuxillaryData;

            IwTArray<IwFace> tempFaces = new(256);

            cpBrep.GetFaces(tempFaces);

            for (int ii = 0; ii < tempFaces.Size; ii++)
            {
                IwFace cpFace = tempFaces[ii];

                if (SelectionTagType == IwSelectionTagType.FacesByFaceTag)
                {
                    IwTagAttribute? cpcomptag = (IwTagAttribute?)cpFace.FindAttribute(IwTagAttribute.TagEdgeIdentifier);

                    if (cpcomptag is not null && cpcomptag.DoTagsMatch(TagAttributes![0]))
                    {
                        faces.Add(cpFace);
                        rFaceIndices.Add(ii);
                    }
                }

                if (SelectionTagType == IwSelectionTagType.FacesByOrdinal && AmbiguityOrdinal == ii)
                {
                    faces.Add(cpFace);
                    rFaceIndices.Add(ii);
                }
            }
        }

        /// <summary>
        /// Builds this tag so that SelectEdges or SelectFaces will later find cpTopology in cpBrep.
        /// It tries strategies in a fixed order and returns on the first one that resolves. Each
        /// branch begins with ReSet, which leaves AmbiguityOrdinal unset so the trial selection
        /// returns all matches for SetAmbiguityOrdinal to search. Reaching the end of the method
        /// means no strategy resolved the element.
        /// </summary>
        public void GenerateSelectionTag(IwBrep cpBrep, IwTopology cpTopology, IwSelectionAuxData? optAuxData)
        {
            AuxillaryData = optAuxData;

            IwEdge? cpEdge = cpTopology as IwEdge;

            if (cpEdge is not null)
            {
                IwTArray<IwEdge> tempEdges = new(32);
                IwTArray<int> tempEdgeindices = new(32);
                IwTArray<IwFace> tempFaces = new(16);

                ReSet();

                IwTagAttribute? cpTag = (IwTagAttribute?)cpEdge.FindAttribute(IwTagAttribute.TagEdgeIdentifier);

                if (cpTag is not null)
                {
                    SelectionTagType = IwSelectionTagType.EdgesByEdgeTag;
                    // First strategy, the edge's own tag: a copy is stored, the tag replays
                    // itself, and if anything matches, the target's position among the matches is
                    // recorded. On no match or an exception, the attributes are cleared and the
                    // side-face strategy follows.
                    AddTagAttribute(new IwTagAttribute(cpTag));

                    try
                    {
                        IwSelectionAuxData? cpdummy = null;

                        SelectEdges(cpBrep, tempEdges, tempEdgeindices, out cpdummy, false);

                        if (tempEdges.Size > 0)
                        {
                            SetAmbiguityOrdinal(cpEdge, tempEdges);
                            // After the trial run, the stored attribute is replaced with another
                            // fresh copy of the edge's tag.
                            TagAttributes![0] = new IwTagAttribute(cpTag);
                            return;
                        }
                    }
                    catch
                    {
                        TagAttributes!.ReSet();
                    }

                    TagAttributes!.ReSet();
                }

                // Second strategy: the tags of all faces around the edge, every one of which must
                // later be found together.
                cpEdge.GetFaces(tempFaces);

                for (int ii = 0; ii < tempFaces.Size; ii++)
                {
                    IwTagAttribute? cptag = (IwTagAttribute?)tempFaces[ii].FindAttribute(IwTagAttribute.TagEdgeIdentifier);

                    if (cptag is not null)
                    {
                        AddTagAttribute(new IwTagAttribute(cptag));
                    }
                }

                if (TagAttributes!.Size > 0)
                {
                    SelectionTagType = IwSelectionTagType.EdgesBySideFacesTags;
                    try
                    {
                        IwSelectionAuxData? cpdummy = null;

                        SelectEdges(cpBrep, tempEdges, tempEdgeindices, out cpdummy, false);

                        if (tempEdges.Size > 0)
                        {
                            // set the one if we actually found it
                            try
                            {
                                SetAmbiguityOrdinal(cpEdge, tempEdges);
                            }
                            catch
                            {
                                TagAttributes.ReSet();
                                IwAssert.Fails();
                            }

                            SelectionTagType = IwSelectionTagType.EdgesBySideFacesTags;

                            // Each side-face attribute is replaced by a fresh copy of itself.
                            for (int ii = 0; ii < TagAttributes.Size; ii++)
                            {
                                TagAttributes[ii] = new IwTagAttribute(TagAttributes[ii]);
                            }

                            return;
                        }
                    }
                    catch
                    {
                        TagAttributes.ReSet();
                    }
                }
                else
                {
                    // Last resort, used only when no face carried a tag: the edge's index in the
                    // brep's edge list.
                    cpBrep.GetEdges(tempEdges);
                    for (int ii = 0; ii < tempEdges.Size; ii++)
                    {
                        if (tempEdges[ii] == cpEdge)
                        {
                            SelectionTagType = IwSelectionTagType.EdgesByOrdinal;
                            AmbiguityOrdinal = ii;
                            return;
                        }
                    }
                }
            }

            IwFace? cpFace = cpTopology as IwFace;

            if (cpFace is not null)
            {
                IwTArray<int> rtempFaceindices = new(32);
                IwTArray<IwFace> tempFaces = new(16);

                ReSet();

                // Faces try their own tag first, as edges do, then fall back to their index in the
                // brep's face list.
                IwTagAttribute? cpTag = (IwTagAttribute?)cpFace.FindAttribute(IwTagAttribute.TagEdgeIdentifier);

                if (cpTag is not null)
                {
                    SelectionTagType = IwSelectionTagType.FacesByFaceTag;
                    AddTagAttribute(new IwTagAttribute(cpTag));

                    try
                    {
                        IwSelectionAuxData? cpdummy = null;

                        SelectFaces(cpBrep, tempFaces, rtempFaceindices, out cpdummy);

                        if (tempFaces.Size > 0)
                        {
                            SetAmbiguityOrdinal(cpFace, tempFaces);
                            TagAttributes![0] = new IwTagAttribute(cpTag);
                            return;
                        }
                    }
                    catch
                    {
                        TagAttributes!.ReSet();
                    }

                    TagAttributes!.ReSet();
                }

                cpBrep.GetFaces(tempFaces);
                for (int ii = 0; ii < tempFaces.Size; ii++)
                {
                    if (tempFaces[ii] == cpFace)
                    {
                        SelectionTagType = IwSelectionTagType.FacesByOrdinal;
                        AmbiguityOrdinal = ii;
                        return;
                    }
                }
            }

            // This should be Understood
            IwAssert.Message("Possible Problem");
            IwAssert.Fails();
        }

        /// <summary>
        /// Puts the tag back to type None with no ordinal, creating the attribute array if it is
        /// missing and disposing each attribute it drops.
        /// </summary>
        public void ReSet()
        {
            SelectionTagType = IwSelectionTagType.None;
            AmbiguityOrdinal = 99999999;

            TagAttributes ??= [];

            for (int ii = 0; ii < TagAttributes.Size; ii++)
            {
                TagAttributes[ii].Dispose();
            }

            TagAttributes.ReSet();
        }

        /// <summary>
        /// Records where edge sits among the candidates found for this tag. A single candidate
        /// leaves the ordinal unset, because no narrowing is needed, and asserts if that candidate
        /// is not the edge. Otherwise the ordinal is the edge's index: candidates [E5, E9, E2] and
        /// edge E9 give 1, which SelectEdges later uses to keep E9. If the edge is absent, the
        /// value stays 99999999 and the method asserts.
        /// </summary>
        public void SetAmbiguityOrdinal(IwEdge edge, IwTArray<IwEdge> edges)
        {
            AmbiguityOrdinal = 99999999;

            if (edges.Size == 1)
            {
                if (edges[0] != edge)
                {
                    // this is the proper behavior.
                    IwAssert.Fails();
                }

                return;
            }

            for (int ii = 0; ii < edges.Size; ii++)
            {
                if (edges[ii] == edge)
                {
                    AmbiguityOrdinal = ii;
                    break;
                }
            }

            if (AmbiguityOrdinal == 99999999)
            {
                // this is the proper behavior.
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Face form of the edge overload, with the same single-candidate, index and not-found
        /// cases.
        /// </summary>
        public void SetAmbiguityOrdinal(IwFace cpFace, IwTArray<IwFace> faces)
        {
            AmbiguityOrdinal = 99999999;

            if (faces.Size == 1)
            {
                if (faces[0] != cpFace)
                {
                    // this is the proper behavior.
                    IwAssert.Fails();
                }

                return;
            }

            for (int ii = 0; ii < faces.Size; ii++)
            {
                if (faces[ii] == cpFace)
                {
                    AmbiguityOrdinal = ii;
                    break;
                }
            }

            if (AmbiguityOrdinal == 99999999)
            {
                // this is the proper behavior.
                IwAssert.Fails();
            }
        }
    }
}
