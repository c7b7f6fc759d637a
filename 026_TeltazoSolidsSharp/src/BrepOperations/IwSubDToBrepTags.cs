/*
 * Keeps a list of brep faces and a parallel list of tags, where the tag at index i belongs to the
 * face at index i. The lists are used to decide whether two faces may merge and to carry tags over
 * when they do. Only the tags are persisted, as a count followed by each tag object, so the face
 * pairing does not survive a write and read. SortTagsToFaces reorders the tags to follow a brep's
 * own face order. CanCombine and MoveFacesTo find faces by lookup in Faces and use the same index
 * into BackFaceTags.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.BrepOperations
{
    [Serializable]
    [PersistedValueContract("psiw.solidsharp.brepoperations.iwsubdtobreptags", 1)]
    public class IwSubDToBrepTags : IDisposable, IPersistedDatabaseValue
    {
        /// <summary>
        /// Not serialized. Faces and BackFaceTags must keep the same length and order.
        /// </summary>
        [NonSerialized]
        public IwTArray<IwFace> Faces;
        public IwTArray<FaceToSubDFaceTag> BackFaceTags;

        public IwSubDToBrepTags()
        {
            this.Faces = new IwTArray<IwFace>();
            this.BackFaceTags = new IwTArray<FaceToSubDFaceTag>();
        }

        public void WriteToDB(IwDatabaseIO db)
        {
            // Null and empty both write a count of 0, which reads back as an empty list.
            if (this.BackFaceTags == null || this.BackFaceTags.Size == 0)
            {
                db.WriteInt(0);
                return;
            }
            db.WriteInt(this.BackFaceTags.Size);
            for (int i = 0; i < this.BackFaceTags.Size; ++i)
                this.BackFaceTags[i].WriteToDB(db);
        }

        /// <summary>
        /// Writes the same layout ReadSchemaValue reads: the count, then each tag.
        /// </summary>
        void IPersistedDatabaseValue.WriteSchemaValue(IwDatabaseIO db) => WriteToDB(db);

        /// <summary>
        /// Reads the tags WriteToDB wrote; the brep faces they pair with are not stored.
        /// </summary>
        void IPersistedDatabaseValue.ReadSchemaValue(IwDatabaseIO db)
        {
            db.ReadInt(out int count);
            // Replaces the tag list and leaves Faces untouched.
            this.BackFaceTags = new IwTArray<FaceToSubDFaceTag>();
            for (int i = 0; i < count; ++i)
                this.BackFaceTags.Add((FaceToSubDFaceTag)IwAObject.ReadObjectFromDB(db));
        }

        public virtual void Dispose()
        {
            this.Faces.Clear();
            this.Faces = null;
            if (this.BackFaceTags == null)
                return;
            // Tags are disposed before the list is cleared and dropped, while Faces are only
            // cleared.
            this.BackFaceTags.DisposeContents<FaceToSubDFaceTag>();
            this.BackFaceTags.Clear();
            this.BackFaceTags = null;
        }

        public void SortTagsToFaces(IwBrep brep)
        {
            IwTArray<IwFace> faces = brep.GetFaces();
            // Stamps each brep face with its position, overwriting any UserIndex1 it held.
            for (int index = 0; index < faces.Size; ++index)
                faces[index].UserIndex1 = index;
            IwTArray<FaceToSubDFaceTag> iwTarray = new IwTArray<FaceToSubDFaceTag>();
            iwTarray.SetSizeExact(faces.Size);
            // One tag per brep face is required. On a mismatch it asserts and leaves both lists as
            // they were.
            if (this.BackFaceTags.Size != iwTarray.Size)
            {
                IwAssert.Fails();
            }
            else
            {
                // Each tag moves to its face's brep position: with Faces [B, A] and brep order [A,
                // B], the tag at 0 lands in slot 1. Every face in Faces is expected to belong to
                // this brep, since only those have a fresh UserIndex1.
                for (int index = 0; index < this.Faces.Size; ++index)
                    iwTarray[this.Faces[index].UserIndex1] = this.BackFaceTags[index];
                // Afterwards Faces is the brep's own face list and the tags follow its order.
                this.Faces.Dispose();
                this.Faces = faces;
                this.BackFaceTags.Dispose();
                this.BackFaceTags = iwTarray;
            }
        }

        public bool CanCombine(
          IwFace face1,
          IwFace face2,
          IwPolyBrep polyBrep,
          Dictionary<int, IwPolyFace> idMaps)
        {
            int lCount;
            if (this.Faces.FindElement(face1, out lCount))
            {
                FaceToSubDFaceTag backFaceTag1 = this.BackFaceTags[lCount];
                if (backFaceTag1 == null)
                {
                    IwAssert.Fails();
                    return false;
                }
                // Stays 0 when none of the face's control IDs is in idMaps.
                int materialId = 0;
                // For each face the loop runs until it finds a control ID that is mapped, and
                // HashSet order is not defined.
                foreach (int controlId in backFaceTag1.ControlIDs)
                {
                    IwPolyFace iwPolyFace = null;
                    if (idMaps.ContainsKey(controlId))
                        iwPolyFace = idMaps[controlId];
                    if (iwPolyFace != null)
                    {
                        materialId = iwPolyFace.MaterialID;
                        break;
                    }
                }
                int lCount1;
                if (this.Faces.FindElement(face2, out lCount1))
                {
                    FaceToSubDFaceTag backFaceTag2 = this.BackFaceTags[lCount1];
                    if (backFaceTag2 == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                    int num = 0;
                    foreach (int controlId in backFaceTag2.ControlIDs)
                    {
                        IwPolyFace iwPolyFace = null;
                        if (idMaps.ContainsKey(controlId))
                            iwPolyFace = idMaps[controlId];
                        if (iwPolyFace != null)
                        {
                            num = iwPolyFace.MaterialID;
                            break;
                        }
                    }
                    // Faces combine when both resolve to the same material ID. If face1 has {4,7}
                    // with 7 mapped to a face of material 3, and face2 also resolves to 3, the
                    // result is true. Two faces with no mapped IDs both give 0 and so also
                    // combine. polyBrep is not read.
                    if (num == materialId)
                        return true;
                }
                else
                    IwAssert.Fails();
            }
            else
                IwAssert.Fails();
            return false;
        }

        public void MoveFacesTo(IwFace delFace, IwFace survFace)
        {
            int lCount;
            // delFace is found first, and its tag's control IDs are merged into survFace's tag
            // before delFace leaves the lists.
            if (this.Faces.FindElement(delFace, out lCount))
            {
                FaceToSubDFaceTag backFaceTag1 = this.BackFaceTags[lCount];
                if (backFaceTag1 == null)
                {
                    IwAssert.Fails("Tagging problem in MoveFacesTo");
                }
                else
                {
                    int lCount1;
                    if (this.Faces.FindElement(survFace, out lCount1))
                    {
                        FaceToSubDFaceTag backFaceTag2 = this.BackFaceTags[lCount1];
                        foreach (int controlId in backFaceTag1.ControlIDs)
                        {
                            if (!backFaceTag2.ControlIDs.Contains(controlId))
                                backFaceTag2.ControlIDs.Add(controlId);
                        }
                        // Face and tag are removed at the same index so the two lists stay paired.
                        this.Faces.RemoveAt(lCount);
                        this.BackFaceTags.RemoveAt(lCount);
                    }
                    else
                        IwAssert.Fails();
                }
            }
            else
                IwAssert.Fails();
        }
    }
}
