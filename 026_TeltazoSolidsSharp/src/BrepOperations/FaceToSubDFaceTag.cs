/*
 * Links a face, identified by a GUID, to a set of integer control IDs and a center point, and
 * keeps the three together through construction, copying and persistence. Tags are compared by
 * their ID sets alone.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Collections.Generic;
using System.Text;

namespace Teltazo.SolidsSharp.BrepOperations
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.brepoperations.facetosubdfacetag", 1)]
    public class FaceToSubDFaceTag : IwAObject
    {
        [PersistedField(2)]
        public Guid FaceGuid;

        [PersistedField(1)]
        public HashSet<int> ControlIDs = new HashSet<int>();

        [PersistedField(3)]
        public IwVector3d FaceCenter;

        /// <summary>
        /// A new tag gets a fresh GUID; only the copy constructor carries an existing one over.
        /// </summary>
        public FaceToSubDFaceTag() => this.FaceGuid = Guid.NewGuid();

        public FaceToSubDFaceTag(FaceToSubDFaceTag orig)
        {
            // The copy keeps the same GUID, so original and copy name the same face, while the ID
            // set is rebuilt so later edits to one do not reach the other.
            this.FaceGuid = orig.FaceGuid;
            this.FaceCenter = orig.FaceCenter;
            foreach (int controlId in orig.ControlIDs)
                this.ControlIDs.Add(controlId);
        }

        public int GetMinControlID()
        {
            // This start value is returned unchanged when ControlIDs is empty, and an ID at or
            // above it can never be reported.
            int controlId1 = 99999999;
            foreach (int controlId2 in this.ControlIDs)
            {
                if (controlId2 < controlId1)
                    controlId1 = controlId2;
            }
            return controlId1;
        }

        public bool DoTagsMatch(FaceToSubDFaceTag other)
        {
            // Set equality means equal counts plus every ID of this tag found in the other: {3,5}
            // matches {5,3} but not {3,5,8}. GUID and center are not compared.
            if (this.ControlIDs.Count != other.ControlIDs.Count)
                return false;
            foreach (int controlId in this.ControlIDs)
            {
                if (!other.ControlIDs.Contains(controlId))
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Guid: ");
            stringBuilder.Append(this.FaceGuid);
            stringBuilder.Append(" Control IDS: ");
            // IDs appear in HashSet enumeration order, each followed by a space.
            foreach (int controlId in this.ControlIDs)
            {
                stringBuilder.Append(controlId);
                stringBuilder.Append(" ");
            }
            return stringBuilder.ToString();
        }
    }
}
