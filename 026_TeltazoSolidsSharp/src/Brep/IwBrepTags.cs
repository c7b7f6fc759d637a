/*
 * Tracks tags for brep faces and edges as parallel arrays: Faces[i] is tagged by BackFaceTags[i]
 * and Edges[i] by BackEdgeTags[i], so every insert or removal must touch both arrays at the same
 * index. WriteToDB and ReadFromDB persist only the tag arrays, edges before faces; the face and
 * edge arrays are not serialized and start empty after a read. SortTagsToFaces realigns face tags
 * to a brep's current face order, CanCombine compares the materials reached through two faces'
 * control IDs, and MoveFacesTo folds one face's tags into another. BackwardsFaceTagging and
 * BackwardsEdgeTagging hold control ID sets plus an ID and reference points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    #region IwBrepTags

    /// <summary>
    /// IwBrepTags class is used to contain model tags.
    /// 
    /// IwBrepTags holds BackwardsFaceTagging and BackwardsEdgeTagging objects
    /// that represent faces and edges tag data.
    /// </summary>
    [Serializable]
    public class IwBrepTags : IDisposable
    {
        #region Constructors

        public IwBrepTags()
        {
            // Each pair of arrays starts empty and at equal length, as the parallel indexing
            // requires.
            Faces = new IwTArray<IwFace>();
            BackFaceTags = new IwTArray<BackwardsFaceTagging>();

            Edges = new IwTArray<IwEdge>();
            BackEdgeTags = new IwTArray<BackwardsEdgeTagging>();
        }

        #endregion


        #region Data

        // Face Data

        public Dictionary<IwFace, BackwardsFaceTagging> FaceTags;
        /// <summary>
        /// Not serialized, so it is null after deserialization until OnDeserializedMethod recreates
        /// it empty.
        /// </summary>
        [NonSerialized]
        public IwTArray<IwFace> Faces;
        /// <summary>
        /// Same length and order as Faces; entry i tags Faces[i].
        /// </summary>
        public IwTArray<BackwardsFaceTagging> BackFaceTags;
        public int NextAvailableFaceID = 1;

        // Edge Data

        public Dictionary<IwEdge, BackwardsEdgeTagging> EdgeTags;
        [NonSerialized]
        public IwTArray<IwEdge> Edges;
        public IwTArray<BackwardsEdgeTagging> BackEdgeTags;
        public int NextAvailableEdgeID = 1;

        #endregion


        #region DB IO Routines

        public void WriteToDB(IwDatabaseIO db)
        {
            // to write the Backward objects we do not
            // need the Faces array
            if (BackEdgeTags == null || BackEdgeTags.Size == 0)
            {
                // An absent or empty list writes a zero count, which ReadFromDB reads back as an
                // empty list.
                db.WriteInt(0);
            }
            else
            {
                db.WriteInt(BackEdgeTags.Size);
                for (int i = 0; i < BackEdgeTags.Size; i++)
                {
                    BackEdgeTags[i].WriteToDB(db);
                }
            }

            if (BackFaceTags == null || BackFaceTags.Size == 0)
            {
                db.WriteInt(0);
            }
            else
            {
                db.WriteInt(BackFaceTags.Size);
                for (int i = 0; i < BackFaceTags.Size; i++)
                {
                    BackFaceTags[i].WriteToDB(db);
                }
            }
        }

        public static IwBrepTags ReadFromDB(IwDatabaseIO db)
        {
            // Reads must follow the order WriteToDB uses: edge tags first, then face tags, each as
            // a count followed by its items. Faces and Edges stay empty here.
            IwBrepTags brepTags = new IwBrepTags();

            int size;
            db.ReadInt(out size);
            for (int i = 0; i < size; i++)
            {
                BackwardsEdgeTagging edgeTagging =
                    BackwardsEdgeTagging.ReadFromDB(db);
                brepTags.BackEdgeTags.Add(edgeTagging);
            }

            db.ReadInt(out size);
            for (int i = 0; i < size; i++)
            {
                BackwardsFaceTagging faceTagging =
                    BackwardsFaceTagging.ReadFromDB(db);
                brepTags.BackFaceTags.Add(faceTagging);
            }

            return brepTags;
        }

        #endregion

        #region IDisposable Members

        public virtual void Dispose()
        {
            // The four arrays are cleared; no tag object is disposed.
            Faces.Clear();
            BackFaceTags.Clear();

            Edges.Clear();
            BackEdgeTags.Clear();
        }

        #endregion


        #region Methods

        /// <summary>
        /// The face tags are indexed by faces. The faces are sorted
        /// by UserIndex1 so we need to re sort the tags to match.
        /// </summary>
        /// <param name="brep"></param>
        public void SortTagsToFaces(IwBrep brep)
        {
            // Each face's UserIndex1 becomes its position in the brep's face list, which the loop
            // below uses as the target slot.
            IwTArray<IwFace> faces = brep.GetFaces();
            for (int i = 0; i < faces.Size; i++)
            {
                // all TSM face functions should use UserIndex1
                faces[i].UserIndex1 = i;
            }

            IwTArray<BackwardsFaceTagging> newFaceTags = new IwTArray<BackwardsFaceTagging>();
            newFaceTags.SetSizeExact(faces.Size);
            // On a count mismatch the method stops here, leaving Faces and BackFaceTags as they
            // were, although the UserIndex1 values have already been reassigned.
            if (BackFaceTags.Size != newFaceTags.Size)
            {
                IwAssert.Fails();
                return;
            }

            // Each old tag moves to its face's new position. Example: Faces B, A with tags tB, tA
            // and brep order A, B give A index 0 and B index 1, so the new tags are tA, tB.
            for (int i = 0; i < Faces.Size; i++)
            {
                newFaceTags[Faces[i].UserIndex1] = BackFaceTags[i];
            }

            // The brep's list replaces Faces, so both arrays share the same order again.
            Faces.Dispose();
            Faces = faces;

            BackFaceTags.Dispose();
            BackFaceTags = newFaceTags;
        }

        /// <summary>
        /// Finds both faces in Faces. For each face it takes the material of the first control ID,
        /// in set enumeration order, that maps to a poly face, and it returns whether the two
        /// materials match. A face with no mapped ID counts as material 0, so two such faces
        /// compare equal. Example: IDs {3, 8} with only 8 mapped to material 2, against {5} mapped
        /// to material 2, give true. A face missing from Faces, or one with a null tag, asserts and
        /// returns false.
        /// </summary>
        public bool CanCombine(IwFace face1, IwFace face2,
            IwPolyBrep polyBrep, Dictionary<int, IwPolyFace> idMaps)
        {
            int index1;
            if (Faces.FindElement(face1, out index1))
            {
                BackwardsFaceTagging tagging1 = BackFaceTags[index1];
                if (tagging1 == null)
                {
                    IwAssert.Fails();
                    return false;
                }

                int material1 = 0;
                foreach (int id in tagging1.ControlIDs)
                {
                    IwPolyFace pf = null;
                    // ContainsKey guards the lookup, because the dictionary indexer throws for an
                    // absent key.
                    if (idMaps.ContainsKey(id))
                        pf = idMaps[id];
                    // Like the loop for face2 below, this loop skips an ID that is not mapped
                    // and tries the next one.
                    if (pf == null)
                        continue;

                    material1 = pf.MaterialID;
                    break;
                }

                int index2;
                if (Faces.FindElement(face2, out index2))
                {
                    BackwardsFaceTagging tagging2 = BackFaceTags[index2];
                    if (tagging2 == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    int material2 = 0;
                    foreach (int id in tagging2.ControlIDs)
                    {
                        IwPolyFace pf = null;
                        if (idMaps.ContainsKey(id))
                            pf = idMaps[id];
                        if (pf == null)
                            continue;

                        material2 = pf.MaterialID;
                        break;
                    }

                    if (material2 == material1)
                        return true;
                    else
                        return false;
                }
                else
                    IwAssert.Fails();
            }
            else
                IwAssert.Fails();

            return false;
        }

        /// <summary>
        /// when faces are merged we need to tag the surviving face with the
        /// deleted face controID tags. The deleted face is removed from the
        /// face tags.
        /// </summary>
        /// <param name="delFace"></param>
        /// <param name="survFace"></param>
        public void MoveFacesTo(IwFace delFace, IwFace survFace)
        {
            int delIndex;
            if (Faces.FindElement(delFace, out delIndex))
            {
                BackwardsFaceTagging delTagging = BackFaceTags[delIndex];
                if (delTagging == null)
                {
                    IwAssert.Fails("This method should only be called for tagged faces.");
                    return;
                }

                int survIndex;
                if (Faces.FindElement(survFace, out survIndex))
                {
                    BackwardsFaceTagging survTagging = BackFaceTags[survIndex];

                    // The survivor gains every control ID of the deleted face that it does not
                    // already hold.
                    foreach (int controlID in delTagging.ControlIDs)
                    {
                        if (!survTagging.ControlIDs.Contains(controlID))
                            survTagging.ControlIDs.Add(controlID);
                    }

                    // Removed from both arrays at the same index so Faces and BackFaceTags stay
                    // aligned; this only happens when both faces were found.
                    Faces.RemoveAt(delIndex);
                    BackFaceTags.RemoveAt(delIndex);
                }
                else
                    IwAssert.Fails();
            }
            else
                IwAssert.Fails();
        }

        #endregion


        #region Serialization Utilities

        /// <summary>
        /// Appends the non-null values of the FaceTags and EdgeTags dictionaries to the tag arrays,
        /// then drops the dictionaries. Only the values are kept, not the face or edge keys, and
        /// nulling the dictionaries makes a second call add nothing.
        /// </summary>
        public void InitAfterDeserialization()
        {
            if (FaceTags != null)
            {
                foreach (BackwardsFaceTagging faceTag in FaceTags.Values)
                {
                    if (faceTag != null)
                        BackFaceTags.Add(faceTag);
                }
                FaceTags = null;
            }

            if (EdgeTags != null)
            {
                foreach (BackwardsEdgeTagging edgeTag in EdgeTags.Values)
                {
                    if (edgeTag != null)
                        BackEdgeTags.Add(edgeTag);
                }
                EdgeTags = null;
            }
        }

        [OnDeserialized]
        void OnDeserializedMethod(StreamingContext context)
        {
            // Due to legacy deserialization Faces and Edges may not be initialized
            if (Faces == null)
                Faces = new IwTArray<IwFace>();
            if (Edges == null)
                Edges = new IwTArray<IwEdge>();
            if (BackFaceTags == null)
                BackFaceTags = new IwTArray<BackwardsFaceTagging>();
            if (BackEdgeTags == null)
                BackEdgeTags = new IwTArray<BackwardsEdgeTagging>();

            // Runs after the arrays exist, because InitAfterDeserialization appends to them.
            this.InitAfterDeserialization();
        }

        #endregion
    }
    #endregion

    #region BackwardsFaceTagging

    /// <summary>
    /// The BackwardsFaceTagging class is used to reference face tags back to controlID tags.
    /// </summary>
    [Serializable]
    public class BackwardsFaceTagging
    {
        #region Constructors

        public BackwardsFaceTagging() { }

        public BackwardsFaceTagging(BackwardsFaceTagging orig)
        {
            this.swID = orig.swID;
            this.FaceCenter = orig.FaceCenter;
            // IDs are added to this instance's own set, so later changes to either tagging leave
            // the other's IDs alone.
            foreach (int controlID in orig.ControlIDs)
            {
                ControlIDs.Add(controlID);
            }
        }

        #endregion

        #region DB IO Routines

        public void WriteToDB(IwDatabaseIO db)
        {
            // The ID set is written as an int array in its enumeration order, followed by swID and
            // FaceCenter; ReadFromDB reads the values back in this order.
            IwTArray<int> map = new IwTArray<int>(ControlIDs);
            db.WriteIntArray(map);
            db.WriteInt(swID);
            db.ABWriteVector3d(FaceCenter);
        }

        public static BackwardsFaceTagging ReadFromDB(IwDatabaseIO db)
        {
            BackwardsFaceTagging faceTag = new BackwardsFaceTagging();

            IwTArray<int> map = db.ReadIntArray(false);
            faceTag.ControlIDs = map.CreateHashSet();
            int id;
            db.ReadInt(out id);
            faceTag.swID = id;
            IwVector3d center;
            db.ABReadVector3d(out center);
            faceTag.FaceCenter = center;

            return faceTag;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the smallest control ID.
        /// </summary>
        /// <returns></returns>
        public int GetMinControlID()
        {
            // With an empty ControlIDs set this starting value, 99999999, is returned; any ID not
            // below it leaves it unchanged.
            int small = 99999999;
            foreach (int id in ControlIDs)
            {
                if (id < small)
                    small = id;

            }
            return small;
        }

        #endregion

        #region Properties

        public HashSet<int> ControlIDs = new HashSet<int>();
        public int swID;
        public IwVector3d FaceCenter;

        /// <summary>
        /// Two face taggings are equal when they share at least one control ID; swID and FaceCenter
        /// are ignored. Example: {1, 4} and {4, 9} are equal, while two empty sets are not.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is BackwardsFaceTagging))
                return false;

            BackwardsFaceTagging other = (BackwardsFaceTagging)obj;
            foreach (int otherCID in other.ControlIDs)
            {
                if (ControlIDs.Contains(otherCID))
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return ControlIDs.GetHashCode() + swID.GetHashCode();
        }

        public override string ToString()
        {
            // Gives text such as "swID: 7, 1,4," with a comma after every ID.
            StringBuilder c = new StringBuilder();

            c.Append("swID: ");
            c.Append(swID);
            c.Append(", ");

            foreach (int id in ControlIDs)
            {
                c.Append(id);
                c.Append(",");
            }

            return c.ToString();
        }

        #endregion
    }

    #endregion

    #region BackwardsEdgeTagging

    /// <summary>
    /// Edge version of BackwardsFaceTagging.
    /// </summary>
    [Serializable]
    public class BackwardsEdgeTagging
    {
        #region DB IO Routines

        /// <summary>
        /// Written as the ID array, swID, then Center, StartPoint and EndPoint; ReadFromDB must
        /// read them in this same order.
        /// </summary>
        public void WriteToDB(IwDatabaseIO db)
        {
            IwTArray<int> map = new IwTArray<int>(ControlIDs);
            db.WriteIntArray(map);
            db.WriteInt(swID);
            db.ABWriteVector3d(Center);
            db.ABWriteVector3d(StartPoint);
            db.ABWriteVector3d(EndPoint);
        }

        public static BackwardsEdgeTagging ReadFromDB(IwDatabaseIO db)
        {
            BackwardsEdgeTagging edgeTagging = new BackwardsEdgeTagging();

            IwTArray<int> map = db.ReadIntArray(false);
            edgeTagging.ControlIDs = map.CreateHashSet();
            int id;
            db.ReadInt(out id);
            edgeTagging.swID = id;
            // One local is reused for all three points, read in the order Center, StartPoint,
            // EndPoint.
            IwVector3d point;
            db.ABReadVector3d(out point);
            edgeTagging.Center = point;
            db.ABReadVector3d(out point);
            edgeTagging.StartPoint = point;
            db.ABReadVector3d(out point);
            edgeTagging.EndPoint = point;

            return edgeTagging;
        }

        #endregion

        #region Properties

        public int swID;
        public HashSet<int> ControlIDs = new HashSet<int>();
        public IwVector3d Center;
        public IwVector3d StartPoint;
        public IwVector3d EndPoint;

        /// <summary>
        /// Equal when both control ID sets hold the same IDs; otherwise still equal if the centers
        /// match or the end points match in either direction. Example: different IDs but swapped
        /// start and end points give true.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is BackwardsEdgeTagging))
                return false;

            BackwardsEdgeTagging other = (BackwardsEdgeTagging)obj;

            bool matched = true;
            // Equal counts, plus every ID of this set found in the other, mean that both sets hold
            // the same IDs.
            if (other.ControlIDs.Count != ControlIDs.Count)
                matched = false;
            else
            {
                foreach (int id in ControlIDs)
                {
                    if (!other.ControlIDs.Contains(id))
                    {
                        matched = false;
                        break;
                    }

                }
            }

            if (!matched)
            {
                if ((Center == other.Center) ||
                    (other.StartPoint == StartPoint && other.EndPoint == EndPoint) ||
                    (other.StartPoint == EndPoint && other.EndPoint == StartPoint))
                    matched = true;
            }

            return matched;
        }

        public override int GetHashCode()
        {
            return ControlIDs.GetHashCode() + Center.GetHashCode() +
                StartPoint.GetHashCode() + EndPoint.GetHashCode() + swID.GetHashCode();
        }

        /// <summary>
        /// Lists swID and the three points, then each ID followed by a comma.
        /// </summary>
        public override string ToString()
        {
            StringBuilder c = new StringBuilder();

            c.Append("swID: ");
            c.Append(swID);
            c.Append(", center: ");
            c.Append(Center.ToString());
            c.Append(", start: ");
            c.Append(StartPoint.ToString());
            c.Append(", end: ");
            c.Append(EndPoint.ToString());
            c.Append(", ");
            foreach (int id in ControlIDs)
            {
                c.Append(id);
                c.Append(",");
            }

            return c.ToString();
        }

        #endregion
    }

    #endregion
}
