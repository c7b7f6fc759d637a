/*
 * Records how to find edges, faces and curves of a brep again, and resolves those records back to
 * entities. BackwardsFaceTagging and BackwardsEdgeTagging keep sets of control IDs plus reference
 * points, write to and read from an IwDatabaseIO in a fixed field order, and define loose
 * equality. An IwSelectionTag is built by GenerateSelectionTag: for an edge it tries the edge's
 * own tag attribute, then the tags of its side faces, then its index in the brep's edge list, and
 * for a face it tries the face's tag, then its index. SelectEdges and SelectFaces replay whichever
 * strategy was kept. IwSelectionGroup owns a list of such tags, builds one per topology and merges
 * their results using the brep's mark so each entity is reported once. Throughout, 99999999 is the
 * value stored and compared as "no ordinal set".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsSharp.BrepOperations
{

    /// <summary>
    /// Face record made of a number, a set of control IDs and a center point; it is serialized
    /// field by field through IwDatabaseIO and compared by shared control IDs.
    /// </summary>
    [Serializable]
    public class BackwardsFaceTagging
    {
        public int swID;
        /// <summary>
        /// Starts empty so the copy constructor can add to it; ReadFromDB replaces the whole set
        /// with the one it reads.
        /// </summary>
        public HashSet<Int32> ControlIDs = new HashSet<Int32>();

        public Teltazo.SolidsSharp.Core.IwVector3d FaceCenter;

        public BackwardsFaceTagging()
        {            
        }

        /// <summary>
        /// The control IDs are added one by one into this object's own set, so later changes to
        /// either object's ControlIDs do not affect the other.
        /// </summary>
        public BackwardsFaceTagging(BackwardsFaceTagging orig)
        {
            this.swID = orig.swID;
            this.FaceCenter = orig.FaceCenter;
            foreach(int id in orig.ControlIDs)
            {                
                this.ControlIDs.Add(id);
            }
        }

        /// <summary>
        /// The order written here (ID array, swID, FaceCenter) is the order ReadFromDB reads back;
        /// changing one without the other misaligns every later field in the stream.
        /// </summary>
        public void WriteToDB(Teltazo.SolidsSharp.Core.IwDatabaseIO db)
        {
            Teltazo.SolidsSharp.Core.IwTArray<int> idArray = new Core.IwTArray<int>(ControlIDs);
            db.WriteIntArray(idArray);

            db.WriteInt(swID);

            db.ABWriteVector3d(FaceCenter);

        }

        /// <summary>
        /// Reads the fields in the exact order WriteToDB wrote them and builds the control ID set
        /// from the array read first.
        /// </summary>
        public static BackwardsFaceTagging ReadFromDB(Teltazo.SolidsSharp.Core.IwDatabaseIO db)
        {
            BackwardsFaceTagging faceTag = new BackwardsFaceTagging();
            
            Teltazo.SolidsSharp.Core.IwTArray<int> idArray = db.ReadIntArray(false);
            faceTag.ControlIDs = idArray.CreateHashSet();

            int id; db.ReadInt(out id); faceTag.swID = id;

            Teltazo.SolidsSharp.Core.IwVector3d vec;
            db.ABReadVector3d(out vec); faceTag.FaceCenter = vec;

            return faceTag;
        }

        /// <summary>
        /// Linear scan for the smallest control ID; for {7, 3, 12} it returns 3. An empty set
        /// returns the starting value 99999999.
        /// </summary>
        public int GetMinControlID()
        {
            int num = 99999999;
            foreach(int i in this.ControlIDs)
            {
                if (i < num)
                    num = i;
            }
            return num;
        }

        /// <summary>
        /// Two tags are equal as soon as one control ID appears in both sets; swID and FaceCenter
        /// play no part. For example {1, 2} equals {2, 5}. A tag with an empty set never equals
        /// anything, itself included, because the loop finds no shared ID.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is BackwardsFaceTagging))
                return false;

            BackwardsFaceTagging bgf = obj as BackwardsFaceTagging;

            foreach(Int32 i in this.ControlIDs)
            {
                if (bgf.ControlIDs.Contains(i))
                    return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Equals holds for any tags sharing one control ID and is not transitive, so only a
            // constant hash stays consistent with it.
            return 0;
        }

        /// <summary>
        /// Produces text such as "SWID: 5 UIDS: 1 2 ", with a trailing space after each ID and the
        /// IDs in the set's enumeration order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();
            ret.Append("SWID: ");
            ret.Append(this.swID);
            ret.Append(" UIDS: ");

            foreach(Int32 i in this.ControlIDs)
            {
                ret.Append(i);
                ret.Append(" ");
            }

            return ret.ToString();
        }
    }

    /// <summary>
    /// Edge record holding a number, a set of control IDs and three points (center, start, end); it
    /// serializes like the face record and compares by IDs or geometry.
    /// </summary>
    [Serializable]
    public class BackwardsEdgeTagging
    {
        public int swID;
        public HashSet<Int32> ControlIDs = new HashSet<Int32>();

        public Teltazo.SolidsSharp.Core.IwVector3d Center;
        public Teltazo.SolidsSharp.Core.IwVector3d StartPoint;
        public Teltazo.SolidsSharp.Core.IwVector3d EndPoint;



        /// <summary>
        /// Write order is ID array, swID, Center, StartPoint, EndPoint; ReadFromDB relies on the
        /// same sequence.
        /// </summary>
        public void WriteToDB(Teltazo.SolidsSharp.Core.IwDatabaseIO db)
        {
            Teltazo.SolidsSharp.Core.IwTArray<int> idArray = new Core.IwTArray<int>(ControlIDs);
            db.WriteIntArray(idArray);

            db.WriteInt(swID);

            db.ABWriteVector3d(Center);
            db.ABWriteVector3d(StartPoint);
            db.ABWriteVector3d(EndPoint);

        }

        /// <summary>
        /// Reads back in the order WriteToDB wrote; one temporary vector is reused for the three
        /// points.
        /// </summary>
        public static BackwardsEdgeTagging ReadFromDB(Teltazo.SolidsSharp.Core.IwDatabaseIO db)
        {
            BackwardsEdgeTagging etag = new BackwardsEdgeTagging();

            Teltazo.SolidsSharp.Core.IwTArray<int> idArray = db.ReadIntArray(false);
            etag.ControlIDs = idArray.CreateHashSet();

            int id; db.ReadInt(out id); etag.swID = id;

            Teltazo.SolidsSharp.Core.IwVector3d vec;
            db.ABReadVector3d(out vec); etag.Center = vec;
            db.ABReadVector3d(out vec); etag.StartPoint = vec;
            db.ABReadVector3d(out vec); etag.EndPoint = vec;

            return etag;
        }

        /// <summary>
        /// Equality first needs identical control ID sets, meaning the same count and every ID of
        /// this set found in the other. If that fails, geometry decides: the same Center, or the
        /// same end points in either direction. So an edge from A to B equals one from B to A even
        /// with unrelated IDs. swID is never compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is BackwardsEdgeTagging))
                return false;

            BackwardsEdgeTagging bet = obj as BackwardsEdgeTagging;

            bool ret = true;

            // Comparing counts first means the containment loop only has to check one direction to
            // prove the sets identical.
            if (bet.ControlIDs.Count != this.ControlIDs.Count)
                ret = false;
            else
            {
                foreach (Int32 i in this.ControlIDs)
                {
                    if (!bet.ControlIDs.Contains(i))
                    {
                        ret = false;
                        break;
                    }
                }
            }

            // Reached only when the ID sets differ; each geometric test can turn the result back
            // to true.
            if(!ret)
            {
                if(this.Center == bet.Center)
                {
                    ret = true;
                }
                else if (bet.StartPoint == this.StartPoint && bet.EndPoint == this.EndPoint)
                {
                    ret = true;
                }
                else if (bet.StartPoint == this.EndPoint && bet.EndPoint == this.StartPoint)
                {
                    ret = true;
                }

            }

            if (ret == false)
                return false;
            else
                return true;
        }

        public override int GetHashCode()
        {
            return ControlIDs.GetHashCode()
                 + Center.GetHashCode()
                 + StartPoint.GetHashCode()
                 + EndPoint.GetHashCode()
                 + swID.GetHashCode();
        }

        /// <summary>
        /// Produces "SWID: n Center: ... Start: ... End: ... UIDS: " followed by each ID and a
        /// space, using each vector's own ToString.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();
            ret.Append("SWID: ");
            ret.Append(this.swID);
            ret.Append(" Center: ");
            ret.Append(this.Center.ToString());

            ret.Append(" Start: ");
            ret.Append(this.StartPoint.ToString());
            ret.Append(" End: ");
            ret.Append(this.EndPoint.ToString());

            ret.Append(" UIDS: ");

            foreach (Int32 i in this.ControlIDs)
            {
                ret.Append(i);
                ret.Append(" ");
            }

            return ret.ToString();
        }
    }

    /// <summary>
    /// Caller-supplied values carried along with a selection; the selection code here stores,
    /// copies and returns the reference without reading any field.
    /// </summary>
    public class IwSelectionAuxData
    {
        public Int64 m_qualifier;
        public Int64 m_userLong1;
        public Int64 m_userLong2;
        public double m_userDouble1;
        public double m_userDouble2;
        public Teltazo.SolidsSharp.Core.IwVector3d m_point;
    }

    /// <summary>
    /// Recipe for finding one edge, face or curve of a brep again: m_eTagType names the strategy,
    /// m_tagAttrs holds the tag attributes to match and m_ambiguityOrdinal picks one entity when
    /// several match.
    /// </summary>
    public class IwSelectionTag : Teltazo.SolidsSharp.Core.IwAObject
    {
        public int m_identifier;
        /// <summary>
        /// Stays EdgesByEdgeTag for a new tag until GenerateSelectionTag or a caller changes it;
        /// ReSet sets it to None.
        /// </summary>
        public IwSelectionTagType m_eTagType = IwSelectionTagType.EdgesByEdgeTag;
        public int m_numPrimaryTags;
        /// <summary>
        /// EdgesByEdgeTag, FacesByFaceTag and curve selection use only element 0;
        /// EdgesBySideFacesTags holds one attribute per tagged side face. The tag owns these
        /// objects and disposes them in ReSet and the finalizer.
        /// </summary>
        public Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwTagAttribute> m_tagAttrs = new Core.IwTArray<Core.IwTagAttribute>();
        /// <summary>
        /// For tag-based strategies this is a position within the list of matching entities; for
        /// the ordinal strategies it is an index into the brep's full edge or face list. 99999999
        /// means no choice is recorded.
        /// </summary>
        public int m_ambiguityOrdinal;
        public IwSelectionAuxData m_auxData;

        public IwSelectionTag()
        {

        }


        /// <summary>
        /// Tag attributes are rebuilt through the IwTagAttribute copy constructor so each tag owns
        /// its own, while the aux data reference is shared between source and copy.
        /// </summary>
        public IwSelectionTag(IwSelectionTag source)
        {
            this.m_eTagType = source.m_eTagType;
            this.m_numPrimaryTags = source.m_numPrimaryTags;
            this.m_ambiguityOrdinal = source.m_ambiguityOrdinal;
            this.m_identifier = source.m_identifier;
            this.m_auxData = source.m_auxData;
            for (int i = 0; i < source.m_tagAttrs.Size; i++)
            {
                this.m_tagAttrs.Add(new Core.IwTagAttribute(source.m_tagAttrs[i]));
            }
        }

        /// <summary>
        /// Disposes every owned attribute and then the array itself, matching ReSet's disposal of
        /// the same objects.
        /// </summary>
        ~IwSelectionTag()
        {
            for (int i = 0; i < this.m_tagAttrs.Size; i++)
            {
                this.m_tagAttrs[i].Dispose();
            }
            this.m_tagAttrs.Dispose();
        }

        public IwSelectionTagType GetTagType()
        {
            return this.m_eTagType;
        }

        public IwSelectionAuxData GetAuxData()
        {
            return this.m_auxData;
        }

        public int GetID()
        {
            return this.m_identifier;
        }
        public void SetID(int lID)
        {
            this.m_identifier = lID;
        }

        /// <summary>
        /// Clears both outputs, walks every brep edge in GetEdges order and collects those matching
        /// the tag type, with edges and rEdgeIndices kept in step. When nothing matches, edges
        /// sharing the tag's nonzero primary ordinal are used instead. A recorded ambiguity ordinal
        /// then narrows the result to one edge, and with bPickLoop the result is extended along
        /// smoothly joined neighbours. optAuxData simply returns the stored aux data.
        /// </summary>
        public void SelectEdges(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> edges, Teltazo.SolidsSharp.Core.IwTArray<int> rEdgeIndices, out IwSelectionAuxData optAuxData, bool bPickLoop)
        {
            edges.ReSet();
            rEdgeIndices.ReSet();
            optAuxData = this.m_auxData;

            // Collects the indices of edges whose primary ordinal equals that of the stored
            // attribute; these are only used when no edge passes MatchCheck.
            Teltazo.SolidsSharp.Core.IwTArray<int> indexAmbiguities = new Core.IwTArray<int>(32);
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> faces = new Core.IwTArray<Brep.IwFace>(32);
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> allEdges = new Core.IwTArray<Brep.IwEdge>(256);
            cpBrep.GetEdges(allEdges);
            for (int i = 0; i < allEdges.Size; i++)
            {
                Teltazo.SolidsSharp.Brep.IwEdge e = allEdges[i];
                // This branch reads m_tagAttrs[0], so the tag must hold at least one attribute
                // when this type is set.
                if(this.m_eTagType == IwSelectionTagType.EdgesByEdgeTag)
                {
                    Teltazo.SolidsSharp.Core.IwTagAttribute attr = e.FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                    if(attr != null)
                    {
                        // A primary ordinal of 0 never counts as an ambiguity, so attributes with
                        // ordinal 0 can only be found through a full match.
                        if (this.m_tagAttrs[0].m_primaryOrdinal != 0 && this.m_tagAttrs[0].m_primaryOrdinal == attr.m_primaryOrdinal)
                        {
                            indexAmbiguities.Add(i);
                        }

                        bool isMatch;
                        int matchResult;

                        attr.MatchCheck(this.m_tagAttrs[0], out isMatch, out matchResult);
                        if (isMatch)
                        {
                            edges.Add(e);
                            rEdgeIndices.Add(i);
                        }


                    }
                }

                if(this.m_eTagType == IwSelectionTagType.EdgesBySideFacesTags)
                {
                    // (1) Enumerate the faces of the current edge, and
                    // (2) Ensure that each of the |IwTagAttributes| matches at least one face tag.
                    e.GetFaces(faces);
                    // With stored attributes A and B, an edge whose faces carry A and B is
                    // selected, while one whose faces carry A and C is not; one face may satisfy
                    // several attributes.
                    bool allMatched = true;
                    for (int j = 0; j < this.m_tagAttrs.Size; j++)
                    {
                        Core.IwTagAttribute attr1 = this.m_tagAttrs[j];
                        bool faceMatched = false;
                        for (int k = 0; k < faces.Size; k++)
                        {
                            Core.IwTagAttribute attr2 = faces[k].FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                            if (attr2 != null)
                            {

                                bool isMatch;
                                int matchResult;

                                attr2.MatchCheck(attr1, out isMatch, out matchResult);
                                if (isMatch)
                                {
                                    faceMatched = true;
                                    break;
                                }                                
                            }
                        }
                        if (!faceMatched)
                        {
                            allMatched = false;
                            break;
                        }
                    }
                    if (allMatched)
                    {
                        edges.Add(e);
                        rEdgeIndices.Add(i);
                    }
                }


                // Picks the edge whose brep index equals the stored ordinal, so at most one edge
                // is added.
                if(this.m_eTagType == IwSelectionTagType.EdgesByOrdinal && this.m_ambiguityOrdinal == i)
                {
                    edges.Add(e);
                    rEdgeIndices.Add(i);
                    continue;
                }

            }

            // Fallback when no edge passed its match test: the edges that shared only the primary
            // ordinal are returned with their brep indices.
            if (edges.Size == 0)
            {
                for (int i = 0; i < indexAmbiguities.Size; i++)
                {
                    int index = indexAmbiguities[i];
                    edges.Add(allEdges[index]);
                    rEdgeIndices.Add(index);
                }
            }

            if(edges.Size == 0)
            {
                return;
            }

            // Narrows the matches to one edge. With three matches, ordinal 1 keeps the second edge
            // and ordinal 5 keeps the last one. For EdgesByOrdinal the list already holds one
            // edge, and both branches keep that same edge.
            if(this.m_ambiguityOrdinal != 99999999)
            {
                if(this.m_ambiguityOrdinal < edges.Size)
                {
                    Teltazo.SolidsSharp.Brep.IwEdge temp = edges[this.m_ambiguityOrdinal];
                    int index = rEdgeIndices[this.m_ambiguityOrdinal];
                    edges.ReSet();
                    edges.Add(temp);
                    rEdgeIndices.ReSet();
                    rEdgeIndices.Add(index);

                }
                else if (edges.Size > 0)
                {
                    Teltazo.SolidsSharp.Brep.IwEdge edge = edges.LastElement;
                    int lastElement = rEdgeIndices.LastElement;                    
                    edges.ReSet();
                    edges.Add((Teltazo.SolidsSharp.Brep.IwEdge)edge);
                    rEdgeIndices.ReSet();
                    rEdgeIndices.Add((int)lastElement);                   
                }
            }

            if (!bPickLoop)
            {
                return;
            }

            Teltazo.SolidsSharp.Brep.IwEdgeuse[] edgeUses = new Brep.IwEdgeuse[2];

            // Fetches the brep edges again and stores each brep index in UserIndex1, because edges
            // found during the loop walk need their indices without another search.
            cpBrep.GetEdges(allEdges);
            for(int i = 0; i < allEdges.Size; i++)
            {
                allEdges[i].UserIndex1 = i;
            }

            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> coveEdges = new Core.IwTArray<Brep.IwEdge>(32);
            // The count is taken before the walk, so edges appended during it are not used as new
            // starting edges.
            int count = edges.Size;
            for(int i = 0; i < count; i++)
            {
                Teltazo.SolidsSharp.Brep.IwEdge e = edges[i];
                // Lamina and wire edges only extend through edges of the same kind, as enforced by
                // the candidate filter below.
                bool isLamina = e.IsLamina();
                bool isWire = e.IsWire();
                // The walk runs from both uses of the starting edge, each heading out through its
                // own vertex.
                edgeUses[0] = e.PrimaryEdgeuse;
                edgeUses[1] = e.PrimaryEdgeuse.Mate;

                bool pickLoop = false;
                for (int j = 0; j < 2; j++)
                {
                    Teltazo.SolidsSharp.Brep.IwEdgeuse currentUse = edgeUses[j];
                    bool foundNext;
                    // Each pass stands at the vertex of the current use, gathers the candidate
                    // edges there and steps onto the one that continues tangentially; it stops
                    // when no candidate continues, when the next edge is the starting edge, or
                    // when the vertex has no candidates.
                    do
                    {
                        Teltazo.SolidsSharp.Brep.IwVertex v = currentUse.Vertexuse.Vertex;
                        v.GetEdges(allEdges);
                        coveEdges.ReSet();
                        for (int k = 0; k < allEdges.Size; k++)
                        {
                            Teltazo.SolidsSharp.Brep.IwEdge opposite = allEdges[k];
                            int foundIndex;
                            // Since && binds tighter than ||, an edge is skipped when it is
                            // already selected, or when this edge is lamina and it is not, or when
                            // this edge is wire and it is not.
                            if (edges.FindElement(opposite, out foundIndex) || isLamina && !opposite.IsLamina() || isWire && !opposite.IsWire())
                            {
                                continue;
                            }
                            coveEdges.Add(opposite);
                        }
                        if (coveEdges.Size == 0)
                        {
                            break;
                        }
                        Teltazo.SolidsSharp.Core.IwVector3d point = new Core.IwVector3d();
                        Teltazo.SolidsSharp.Core.IwVector3d tangent = new Core.IwVector3d();
                        currentUse.NormalizedEvaluate(0, false, ref point, ref tangent);
                        foundNext = false;
                        for (int k = 0; k < coveEdges.Size; k++)
                        {
                            Teltazo.SolidsSharp.Brep.IwEdgeuse edgeUse = coveEdges[k].PrimaryEdgeuse;
                            // Both uses of the candidate edge are tried, and only the one that
                            // starts at the current vertex is considered.
                            for (int side = 0; side < 2; side++)
                            {
                                if (side == 1)
                                {
                                    edgeUse = edgeUse.Mate;
                                }
                                if (edgeUse.Vertexuse.Vertex != v)
                                {
                                    continue;
                                }
                                Teltazo.SolidsSharp.Core.IwVector3d otherTangent = new Core.IwVector3d();
                                edgeUse.NormalizedEvaluate(0, false, ref point, ref otherTangent);
                                // The candidate's tangent is reversed before comparing it with the
                                // current tangent, and it counts as a continuation only below
                                // PI/60 radians, that is 3 degrees.
                                otherTangent = -otherTangent;
                                double angle;
                                otherTangent.AngleBetweenInRadians(tangent, out angle);
                                if (angle >= (Math.PI / 60))
                                {
                                    continue;
                                }                                    
                                // Moving to the mate puts the walk at the candidate's far vertex;
                                // reaching the starting edge again means the chain closed into a
                                // loop.
                                currentUse = edgeUse.Mate;                                
                                if (currentUse.Edge == e)
                                {
                                    pickLoop = true;
                                }
                                else
                                {
                                    foundNext = true;
                                    edges.Add(currentUse.Edge);
                                    rEdgeIndices.Add(currentUse.Edge.UserIndex1);
                                }
                                break;
                            }
                        }
                    }
                    while (!pickLoop && foundNext);                    
                    // A closed loop is already complete from one side, so the second edge use is
                    // not walked.
                    if (pickLoop)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Asserts the tag holds exactly one attribute, then scans the curves in order and stops at
        /// the first one whose tag attribute matches it.
        /// </summary>
        public void SelectCurve(Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwCurve> curves, bool rbFound, int rlFoundIndex)
        {
            rbFound = false;
            if(this.m_tagAttrs.Size != 1)
            {
                Teltazo.SolidsSharp.Core.IwAssert.Fails();
            }

            for(int i = 0; i < curves.Size; i++)
            {
                Teltazo.SolidsSharp.Core.IwTagAttribute attr = curves[i].FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                if(attr != null)
                {
                    bool isMatch;
                    int matchResult;
                    Teltazo.SolidsSharp.Core.IwTagAttribute attr2 = this.m_tagAttrs[0];
                    attr.MatchCheck(attr2, out isMatch, out matchResult);
                    if (isMatch)
                    {
                        rbFound = true;
                        rlFoundIndex = i;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Clears the outputs and collects the brep faces that match the tag type, with faces and
        /// rFaceIndices in step. Every matching face is returned; m_ambiguityOrdinal is only used
        /// to choose a face for FacesByOrdinal.
        /// </summary>
        public void SelectFaces(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> faces, Teltazo.SolidsSharp.Core.IwTArray<int> rFaceIndices, out IwSelectionAuxData optAuxData)
        {
            faces.ReSet();
            rFaceIndices.ReSet();
            optAuxData = this.m_auxData;

            
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> allFaces = new Core.IwTArray<Brep.IwFace>(256);
            cpBrep.GetFaces(allFaces);
            for (int i = 0; i < allFaces.Size; i++)
            {
                Teltazo.SolidsSharp.Brep.IwFace f = allFaces[i];
                if (this.m_eTagType == IwSelectionTagType.FacesByFaceTag)
                {
                    Teltazo.SolidsSharp.Core.IwTagAttribute attr = f.FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                    if(attr != null)
                    {
                        bool isMatch;
                        int matchResult;
                        attr.MatchCheck(m_tagAttrs[0], out isMatch, out matchResult);
                        if (isMatch)
                        {
                            faces.Add(f);
                            rFaceIndices.Add(i);
                        }
                    }
                }
                if(this.m_eTagType == IwSelectionTagType.FacesByOrdinal && this.m_ambiguityOrdinal == i)
                {
                    faces.Add(f);
                    rFaceIndices.Add(i);
                }
            }
        }

        /// <summary>
        /// Rebuilds this tag so that it later selects cpTopology. For an edge it tries, in order,
        /// the edge's own tag, the tags of its side faces, and its index among the brep edges; for
        /// a face, its own tag and then its index. The first strategy whose trial selection finds
        /// something is kept, with an ambiguity ordinal when several entities match.
        /// </summary>
        public void GenerateSelectionTag(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTopology cpTopology, IwSelectionAuxData optAuxData)
        {

            // Stored first so it is kept whichever strategy succeeds; ReSet below does not clear
            // it.
            this.m_auxData = optAuxData;

            Teltazo.SolidsSharp.Brep.IwEdge edge = cpTopology as Brep.IwEdge;
            if(edge != null)
            {
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> edges = new Core.IwTArray<Brep.IwEdge>(32);
                Teltazo.SolidsSharp.Core.IwTArray<int> indices = new Core.IwTArray<int>(32);
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> faces = new Core.IwTArray<Brep.IwFace>(16);
                // ReSet leaves m_ambiguityOrdinal at 99999999, so the trial SelectEdges below
                // returns every match instead of narrowing to one, which SetAmbiguityOrdinal needs
                // in order to locate the edge.
                this.ReSet();

                Teltazo.SolidsSharp.Core.IwTagAttribute tag = edge.FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                if(tag != null)
                {
                    this.m_eTagType = IwSelectionTagType.EdgesByEdgeTag;
                    // The edge's own attribute is used for the trial and is later replaced by a
                    // new IwTagAttribute built from it, so the finished tag does not keep the
                    // edge's attribute object.
                    this.m_tagAttrs.Add(tag);

                    try
                    {
                        IwSelectionAuxData auxData = null;
                        this.SelectEdges(cpBrep, edges, indices, out auxData, false);
                        if(edges.Size > 0)
                        {
                            // With one match the ordinal stays unset; with several it records this
                            // edge's position in the list of matches.
                            this.SetAmbiguityOrdinal(edge, edges);
                            this.m_tagAttrs[0] = new Teltazo.SolidsSharp.Core.IwTagAttribute(tag);
                            return;
                        }
                    }
                    catch
                    {
                        this.m_tagAttrs.ReSet();
                    }
                    // Reached when the edge tag selected nothing or the trial threw; the attribute
                    // list is emptied without disposal because it still references the edge's
                    // attribute.
                    this.m_tagAttrs.ReSet();
                }


                // Every tagged side face contributes one attribute, so SelectEdges later requires
                // all of them to be found among a candidate edge's faces.
                edge.GetFaces(faces);
                for(int i = 0; i < faces.Size; i++)
                {
                    Teltazo.SolidsSharp.Core.IwTagAttribute faceTag = faces[i].FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                    if (faceTag != null)
                    {
                        this.m_tagAttrs.Add(faceTag);
                    }
                }

                if(this.m_tagAttrs.Size > 0)
                {
                    this.m_eTagType = IwSelectionTagType.EdgesBySideFacesTags;
                    try
                    {
                        IwSelectionAuxData auxData = null;
                        this.SelectEdges(cpBrep, edges, indices, out auxData, false);
                        if (edges.Size > 0)
                        {
                            try
                            {
                                // An edge that cannot be located among the matches clears the
                                // attributes and raises the assertion.
                                this.SetAmbiguityOrdinal(edge, edges);
                            }
                            catch
                            {
                                this.m_tagAttrs.ReSet();
                                Core.IwAssert.Fails();
                            }
                            this.m_eTagType = IwSelectionTagType.EdgesBySideFacesTags;
                            for (int i = 0; i < this.m_tagAttrs.Size; i++)
                            {
                                // Each borrowed face attribute is replaced by a new IwTagAttribute
                                // built from it, so the tag owns what ReSet and the finalizer
                                // later dispose.
                                this.m_tagAttrs[i] = new Core.IwTagAttribute(m_tagAttrs[i]);
                            }
                            return;
                        }
                    }
                    catch
                    {
                        this.m_tagAttrs.ReSet();
                    }
                }
                else
                {                    
                    // Only reached when no side face carries a tag; if face tags exist but select
                    // nothing, control leaves the edge branch and goes on to the face check and
                    // the final assertion.
                    cpBrep.GetEdges(edges);
                    for(int i = 0; i < edges.Size; i++)
                    {
                        if(edges[i] == edge)
                        {
                            this.m_eTagType = IwSelectionTagType.EdgesByOrdinal;
                            this.m_ambiguityOrdinal = i;
                            return;

                        }
                    }
                }

            }

            Teltazo.SolidsSharp.Brep.IwFace face = cpTopology as Brep.IwFace;
            if(face != null)
            {
                Teltazo.SolidsSharp.Core.IwTArray<int> indices = new Core.IwTArray<int>(32);
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> faces = new Core.IwTArray<Brep.IwFace>(16);
                // Same reason as for edges: the unset ordinal lets the trial SelectFaces return
                // every face with a matching tag.
                this.ReSet();

                Teltazo.SolidsSharp.Core.IwTagAttribute tag = face.FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
                if(tag != null)
                {
                    this.m_eTagType = IwSelectionTagType.FacesByFaceTag;
                    this.m_tagAttrs.Add(tag);
                    try
                    {
                        IwSelectionAuxData auxData;
                        this.SelectFaces(cpBrep, faces, indices, out auxData);
                        if(faces.Size > 0)
                        {
                            // Records the face's position among the matching faces, or leaves the
                            // ordinal unset when it matched alone.
                            this.SetAmbiguityOrdinal(face, faces);
                            this.m_tagAttrs[0] = new Teltazo.SolidsSharp.Core.IwTagAttribute(tag);
                            return;
                        }
                    }
                    catch
                    {
                        this.m_tagAttrs.ReSet();
                    }
                    this.m_tagAttrs.ReSet();
                }
                // Index fallback: the tag stores the face's position in GetFaces order, which
                // SelectFaces compares against.
                cpBrep.GetFaces(faces);
                for(int i = 0; i < faces.Size; i++)
                {
                    if (faces[i] == face)
                    {
                        this.m_eTagType = IwSelectionTagType.FacesByOrdinal;
                        this.m_ambiguityOrdinal = i;
                        return;
                    }
                }
            }
            
            // Reached when the topology is neither an edge nor a face, or when no strategy above
            // returned.
            Core.IwAssert.Message("Possible Problem");
            Core.IwAssert.Fails();


        }

        /// <summary>
        /// Disposes and clears the owned attributes and returns type and ordinals to their unset
        /// values; m_identifier and m_auxData are kept.
        /// </summary>
        public void ReSet()
        {
            this.m_eTagType = IwSelectionTagType.None;
            this.m_numPrimaryTags = 99999999;
            this.m_ambiguityOrdinal = 99999999;
            for(int i = 0; i < this.m_tagAttrs.Size; i++)
            {
                this.m_tagAttrs[i].Dispose();
            }
            this.m_tagAttrs.ReSet();
        }

        /// <summary>
        /// Records where edge sits among the matched edges. For [e3, e7, e9] and e7 the ordinal
        /// becomes 1. A single match leaves it at 99999999, and the assertion fires if that match
        /// is not this edge or if the edge is absent from a longer list.
        /// </summary>
        public void SetAmbiguityOrdinal(Teltazo.SolidsSharp.Brep.IwEdge edge, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> edges)
        {
            this.m_ambiguityOrdinal = 99999999;
            if(edges.Size == 1)
            {
                if(edges[0] != edge)
                {
                    Core.IwAssert.Fails();
                }
                return;
            }
            for(int i = 0; i < edges.Size; i++)
            {
                if(edges[i] == edge)
                {
                    this.m_ambiguityOrdinal = i;
                    break;
                }
            }
            if(this.m_ambiguityOrdinal == 99999999)
            {
                Core.IwAssert.Fails();
            }
        }
        /// <summary>
        /// Face counterpart of the edge overload, with the same single-match and not-found rules.
        /// </summary>
        public void SetAmbiguityOrdinal(Teltazo.SolidsSharp.Brep.IwFace cpFace, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> faces)
        {
            this.m_ambiguityOrdinal = 99999999;
            if (faces.Size == 1)
            {

                if(faces[0] != cpFace)
                {
                    Core.IwAssert.Fails();
                }
                return;
            }
            else
            {
                for (int i = 0; i < faces.Size; i++)
                {
                    if (faces[i] == cpFace)
                    {
                        this.m_ambiguityOrdinal = i;
                        break;
                    }
                }
                if (this.m_ambiguityOrdinal == 99999999)
                {
                    Core.IwAssert.Fails();
                }
            }
        }




    }

    /// <summary>
    /// Ordered list of selection tags that is generated from topologies or ordinals and resolved as
    /// a whole against a brep.
    /// </summary>
    [Serializable]
    public class IwSelectionGroup : Teltazo.SolidsSharp.Core.IwAObject
    {
        /// <summary>
        /// The group owns these tags: ReSet and the finalizer dispose each one.
        /// </summary>
        public Teltazo.SolidsSharp.Core.IwTArray<IwSelectionTag> m_selTags = new Core.IwTArray<IwSelectionTag>();

        public IwSelectionGroup()
        {

        }

        /// <summary>
        /// Deep copy: each tag is rebuilt through the IwSelectionTag copy constructor, so the
        /// groups do not share tag objects.
        /// </summary>
        public IwSelectionGroup(IwSelectionGroup source)
        {
            for(int i = 0; i < source.m_selTags.Size; i++)
            {
                this.m_selTags.Add(new IwSelectionTag(source.m_selTags[i]));
            }
        }

        ~IwSelectionGroup()
        {
            for(int i = 0; i < this.m_selTags.Size; i++)
            {
                this.m_selTags[i].Dispose();
            }
            this.m_selTags.Dispose();
        }

        public int GetNumberSelectionTags()
        {
            return this.m_selTags.Size;
        }

        /// <summary>
        /// Stores the reference itself; the group will later dispose this tag.
        /// </summary>
        public void AddSelectionTag(IwSelectionTag pTag)
        {
            this.m_selTags.Add(pTag);
        }

        public void ReSet()
        {
            for(int i = 0; i < this.m_selTags.Size; i++)
            {
                this.m_selTags[i].Dispose();
            }
            this.m_selTags.ReSet();
        }

        /// <summary>
        /// Resolves each tag (or only the tag at optTagIndex) without loop picking and merges the
        /// results. optAuxData, when given, gets one entry per returned edge holding the aux data
        /// of the tag that first produced it.
        /// </summary>
        public void SelectEdges(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> edges, Teltazo.SolidsSharp.Core.IwTArray<int> rEdgeIndices, Teltazo.SolidsSharp.Core.IwTArray<IwSelectionAuxData> optAuxData, int? optTagIndex)
        {
            edges.ReSet();
            rEdgeIndices.ReSet();
            if(optAuxData != null)
            {
                optAuxData.ReSet();
            }

            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwEdge> tagEdges = new Core.IwTArray<Brep.IwEdge>(32);
            Teltazo.SolidsSharp.Core.IwTArray<int> tagEdgeIndices = new Core.IwTArray<int>(32);
            // A new mark is started before the loop, and an edge is then added only while it is
            // unmarked, so an edge matched by several tags appears once, under the first tag.
            cpBrep.NewMark();
            for(int i = 0; i < this.m_selTags.Size; i++)
            {
                IwSelectionTag tag = m_selTags[i];
                if(!optTagIndex.HasValue || optTagIndex.Value == i)
                {
                    IwSelectionAuxData auxData = null;
                    tag.SelectEdges(cpBrep, tagEdges, tagEdgeIndices, out auxData, false);
                    for(int j = 0; j < tagEdges.Size; j++)
                    {
                        Teltazo.SolidsSharp.Brep.IwEdge edge = tagEdges[j];
                        int index = tagEdgeIndices[j];
                        if (!edge.IsMarked())
                        {
                            edge.Mark();
                            edges.Add(edge);
                            rEdgeIndices.Add(index);
                            if(optAuxData != null)
                            {
                                optAuxData.Add(tag.m_auxData);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Face counterpart of SelectEdges that always resolves every tag and uses the same marking
        /// to keep each face once.
        /// </summary>
        public void SelectFaces(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> faces, Teltazo.SolidsSharp.Core.IwTArray<int> rFaceIndices, Teltazo.SolidsSharp.Core.IwTArray<IwSelectionAuxData> optAuxData)
        {
            faces.ReSet();
            rFaceIndices.ReSet();
            if(optAuxData != null)
            {
                optAuxData.ReSet();
            }

            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Brep.IwFace> tagFaces = new Core.IwTArray<Brep.IwFace>(32);
            Teltazo.SolidsSharp.Core.IwTArray<int> tagFaceIndices = new Core.IwTArray<int>(32);
            cpBrep.NewMark();
            for (int i = 0; i < this.m_selTags.Size; i++)
            {
                IwSelectionTag tag = m_selTags[i];
                IwSelectionAuxData auxData = null;
                tag.SelectFaces(cpBrep , tagFaces, tagFaceIndices, out auxData);
                for(int j = 0; j < tagFaces.Size; j++)
                {
                    Teltazo.SolidsSharp.Brep.IwFace face = tagFaces[j];
                    int index = tagFaceIndices[j];
                    if(!face.IsMarked())
                    {
                        face.Mark();
                        faces.Add(face);
                        rFaceIndices.Add(index);
                        if(optAuxData != null)
                        {
                            optAuxData.Add(tag.m_auxData);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Asserts that any aux data list has one entry per topology, clears the group and adds one
        /// tag per topology in order, so tag i corresponds to crTopos[i].
        /// </summary>
        public void GenerateSelectionGroup(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwTopology> crTopos, Teltazo.SolidsSharp.Core.IwTArray<IwSelectionAuxData> optAuxData)
        {
            if(optAuxData != null && optAuxData.Size != crTopos.Size)
            {
                Core.IwAssert.Fails();
            }
            this.ReSet();
            for(int i = 0; i < crTopos.Size; i++)
            {
                Teltazo.SolidsSharp.Core.IwTopology topo = crTopos[i];
                IwSelectionAuxData auxData = null;
                if(optAuxData != null)
                {
                    auxData = optAuxData.DataArray[i];
                }
                this.AddTopoSelection(cpBrep, topo, auxData);
            }
        }

        /// <summary>
        /// Replaces the group with one OrdinalByOrdinal tag per ordinal, in order. IwSelectionTag's
        /// SelectEdges and SelectFaces have no branch for this type; SelectOrdinals reads the
        /// values back.
        /// </summary>
        public void GenerateOrdinalSelectionGroup(Teltazo.SolidsSharp.Core.IwTArray<int> ordinals)
        {
            this.ReSet();
            for(int i = 0; i < ordinals.Size; i++)
            {
                int ord = ordinals[i];
                IwSelectionTag tag = new IwSelectionTag();
                Core.IwAssert.NotNull(tag);
                tag.m_eTagType = IwSelectionTagType.OrdinalByOrdinal;
                tag.m_ambiguityOrdinal = ord;
                this.m_selTags.Add(tag);
            }

        }

        /// <summary>
        /// Asserts the curve carries a tag attribute and stores a new attribute built from it, so
        /// the group never owns the curve's own attribute.
        /// </summary>
        public void AddCurveSelection(Teltazo.SolidsSharp.Curve.IwCurve curve)
        {
            Teltazo.SolidsSharp.Core.IwTagAttribute attr = curve.FindAttribute((long)Teltazo.SolidsSharp.Core.IwTypeIndex.IW_TA_EID_TAG) as Core.IwTagAttribute;
            Core.IwAssert.NotNull(attr);
            IwSelectionTag tag = new IwSelectionTag();
            Core.IwAssert.NotNull(attr);
            tag.m_eTagType = IwSelectionTagType.CurvesByTag;
            tag.m_tagAttrs.Add(new Teltazo.SolidsSharp.Core.IwTagAttribute(attr));
            this.m_selTags.Add(tag);
        }

        /// <summary>
        /// Builds the tag through GenerateSelectionTag before appending it, so even a topology that
        /// ends in the assertion still adds a tag.
        /// </summary>
        public void AddTopoSelection(Teltazo.SolidsSharp.Brep.IwBrep cpBrep, Teltazo.SolidsSharp.Core.IwTopology pTopo, IwSelectionAuxData optAuxData)
        {
            IwSelectionTag tag = new IwSelectionTag();
            Core.IwAssert.NotNull(tag);
            tag.GenerateSelectionTag(cpBrep, pTopo, optAuxData);
            this.m_selTags.Add(tag);
        }

        /// <summary>
        /// Returns one ordinal per tag in group order, including 99999999 for tags that never
        /// recorded one.
        /// </summary>
        public void SelectOrdinals(Teltazo.SolidsSharp.Core.IwTArray<int> rOrdinals)
        {
            rOrdinals.ReSet();
            for(int i =0; i < this.m_selTags.Size; i++)
            {
                IwSelectionTag tag = this.m_selTags[i];
                rOrdinals.Add(tag.m_ambiguityOrdinal);
            }
        }

        /// <summary>
        /// Clears the output and appends the group's tag references; the group still owns them and
        /// disposes them in ReSet.
        /// </summary>
        public void GetSelectionTags(Teltazo.SolidsSharp.Core.IwTArray<IwSelectionTag> rSelTags)
        {
            rSelTags.ReSet();
            rSelTags.Append(this.m_selTags);
        }

    }
}
