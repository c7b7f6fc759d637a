using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Face and edge tags that track faces and edges through Boolean operations. 
    /// </summary>
  [Serializable]

    public class IwBrepTags : IDisposable
    {
        /// <summary>
        /// Store the face pointer information for forwards retagging of the objects.
        /// </summary>
        [NonSerialized]
        public IwTArray<IwFace> Faces;

        /// <summary>
        /// Store the IDs for Backwards Tagging and store them in backwards retaggin arrays.
        /// </summary>
        public IwTArray<BackwardsFaceTagging> BackFaceTags;

        /// <summary>
        /// Store the edge pointer information for forwards retagging of the objects.
        /// </summary>
        [NonSerialized]
        public IwTArray<IwEdge> Edges;

        /// <summary>
        /// Store the IDs for Backwards Tagging and store them in backwards retaggin arrays.
        /// </summary>
        public IwTArray<BackwardsEdgeTagging> BackEdgeTags;

        /// <summary>
        /// IDs start at 1.
        /// </summary>
        public int NextAvailableFaceID = 1;
        public int NextAvailableEdgeID = 1;
        public IwBrepTags()
        {
            Faces = new IwTArray<IwFace>();
            BackFaceTags = new IwTArray<BackwardsFaceTagging>();
            Edges = new IwTArray<IwEdge>();
            BackEdgeTags = new IwTArray<BackwardsEdgeTagging>();
        }

        /// <summary>
        /// Write the non-face/edge pointer based tags to the database.
        /// </summary>
        /// <param name="db">Database to write into.</param>
        public void WriteToDB(IwDatabaseIO db)
        {
            // Write out the edges.
            if (BackEdgeTags == null || BackEdgeTags.Size == 0)
                db.WriteInt(0);
            else
            {
                db.WriteInt(BackEdgeTags.Size);
                for (int i = 0; i < BackEdgeTags.Size; i++)
                {
                    BackEdgeTags[i].WriteToDB(db);
                }
            }

            // Write out the faces.
            if (BackFaceTags == null || BackFaceTags.Size == 0)
                db.WriteInt(0);
            else
            {
                db.WriteInt(BackFaceTags.Size);
                for (int i = 0; i < BackFaceTags.Size; i++)
                {
                    BackFaceTags[i].WriteToDB(db);
                }
            }
        }

        /// <summary>
        /// Read in the non-face/edge pointer based tags from the database
        /// </summary>
        /// <param name="db">The database to read from.</param>
        /// <returns>An IwBrepTags Object to use in a boolean operation.</returns>
        public static IwBrepTags ReadFromDB(IwDatabaseIO db)
        {
            IwBrepTags tags = new IwBrepTags();

            int count;
            // Read in the back edge tags
            db.ReadInt(out count);
            for (int i = 0; i < count; i++)
            {
                BackwardsEdgeTagging newTag = BackwardsEdgeTagging.ReadFromDB(db);
                tags.BackEdgeTags.Add(newTag);
            }

            // Read in the back face tags
            db.ReadInt(out count);
            for (int i = 0; i < count; i++)
            {
                BackwardsFaceTagging newTag = BackwardsFaceTagging.ReadFromDB(db);
                tags.BackFaceTags.Add(newTag);
            }

            return tags;
        }

        /// <summary>
        /// Standard dispose, clears the memory of the containers.
        /// </summary>
        public virtual void Dispose()
        {
            Faces.Clear();
            BackFaceTags.Clear();
            Edges.Clear();
            BackEdgeTags.Clear();
        }

        /// <summary>
        /// This is used to sort objects after the Boolean is performed to collect
        /// the correct objects and store them.
        /// </summary>
        /// <param name="brep">Brep to sort backwards tags to.</param>
        public void SortTagsToFaces(IwBrep brep)
        {
            // UserIndex1 on each new face is overwritten with its position, so earlier values
            // there are lost.
            IwTArray<IwFace> newFaces = brep.GetFaces();

            for (int i = 0; i < newFaces.Size; i++)
            {
                newFaces[i].UserIndex1 = i;
            }

            IwTArray<BackwardsFaceTagging> newBackFaceTags = new IwTArray<BackwardsFaceTagging>();
            newBackFaceTags.SetSizeExact(newFaces.Size);

            // The face count must match the tag count, or nothing is changed.
            if (BackFaceTags.Size != newBackFaceTags.Size)
            {
                IwAssert.Fails();
                return;
            }
            else
            {
                for (int i = 0; i < Faces.Size; i++)
                {
                    // Each old face must appear among the brep faces with UserIndex1 set above; a
                    // stale value would place the tag at the wrong slot.
                    newBackFaceTags[Faces[i].UserIndex1] = BackFaceTags[i];
                }
            }

            Faces.Dispose();
            Faces = newFaces;
            BackFaceTags.Dispose();
            BackFaceTags = newBackFaceTags;
        }
        /// <summary>
        /// A function used to find whether two faces are from the same or different
        /// materials so we can know when we can remove grid lines on the solid.
        /// </summary>
        /// <param name="face1">Face 1 to test.</param>
        /// <param name="face2">Face 2 to test.</param>
        /// <param name="polyBrep">The polygon Brep to gain information from.</param>
        /// <param name="idMaps">Mapping between IDs and PolyFaces for speed.</param>
        /// <returns></returns>
        public bool CanCombine(IwFace face1, IwFace face2,
            IwPolyBrep polyBrep, Dictionary<int, IwPolyFace> idMaps)
        {
            int face1Index;
            if (Faces.FindElement(face1, out face1Index))
            {
                BackwardsFaceTagging tag = BackFaceTags[face1Index];
                if (tag == null)
                {
                    IwAssert.Fails();
                    return false;
                }

                //Get Material for the first face!!
                int material1 = 0;

                // IDs without a poly face are skipped until one maps, with 0 kept when none does.
                foreach (int id in tag.ControlIDs)
                {
                    IwPolyFace polyFace = null;
                    if (idMaps.ContainsKey(id))
                        polyFace = idMaps[id];
                    if (polyFace == null) continue;

                    material1 = polyFace.MaterialID;
                    break;
                }

                //Now get Material for face 2!!
                int face2Index;
                if (Faces.FindElement(face2, out face2Index))
                {
                    BackwardsFaceTagging tag2 = BackFaceTags[face2Index];
                    if (tag2 == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    int material2 = 0;

                    // As for face 1, IDs without a poly face are skipped until one maps, with 0
                    // kept when none does.
                    foreach (int id in tag2.ControlIDs)
                    {
                        IwPolyFace polyFace = null;
                        if (idMaps.ContainsKey(id))
                            polyFace = idMaps[id];
                        if (polyFace == null) continue;

                        material2 = polyFace.MaterialID;
                        break;
                    }

                    // Two faces with no material found both give 0 and so count as combinable.
                    if (material2 == material1)
                    {
                        return true;
                    }
                }
                else IwAssert.Fails();

            }
            else
                IwAssert.Fails();

            return false;
        }

        /// <summary>
        /// Function to move tags from a deleted face to the surviving face.
        /// </summary>
        /// <param name="delFace">Face to delete.</param>
        /// <param name="survFace">Face to move the tags to.</param>
        public void MoveFacesTo(IwFace delFace, IwFace survFace)
        {
            int delIndex;
            if (Faces.FindElement(delFace, out delIndex))
            {
                BackwardsFaceTagging delTag = BackFaceTags[delIndex];
                if (delTag == null)
                {
                    IwAssert.Fails("Tagging problem in MoveFacesTo");
                    return;
                }

                int survIndex;
                if (Faces.FindElement(survFace, out survIndex))
                {
                    BackwardsFaceTagging survTag = BackFaceTags[survIndex];
                    // Control IDs are merged without duplicates before the deleted face's entry
                    // goes.
                    foreach (int survId in delTag.ControlIDs)
                    {
                        if (!survTag.ControlIDs.Contains(survId))
                            survTag.ControlIDs.Add(survId);
                    }

                    // Remove the tags and the face in the original array.
                    // We have already added the new tag to the proper faces.
                    Faces.RemoveAt(delIndex);
                    // Faces and BackFaceTags are removed at the same index so the two arrays stay
                    // parallel.
                    BackFaceTags.RemoveAt(delIndex);
                }
                else
                    IwAssert.Fails();
            }
            else
                IwAssert.Fails();
        }

    }
}
