using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes 
{
    /// <summary>
    /// An operation to fit a cone surface onto a selection of mesh faces
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwcreateconicalregionmo", 1)]
    [Serializable]
    public class IwCreateConicalRegionMO : AbsCreateFaceGroupMO
    {
        #region Private Fields
        /// <summary>
        /// The Cone surface computed by the commands
        /// </summary>
        [PersistedField(1)]
        private ImplicitCone ImplicitCone;
        #endregion

        #region Constructor(s)
        /// <summary>
        /// Default Constructor used for de-serialization
        /// </summary>
        public IwCreateConicalRegionMO() : base()
        {
            
        }

        /// <summary>
        /// Construct a new IwCreateConicalRegionMO from an array of faces a and precomputed implicit cone surface
        /// </summary>
        /// <param name="faces">The faces selected</param>
        /// <param name="impCone">The implicit cone</param>
        /// <param name="snapAngle">The angular tolerance between faces</param>
        public IwCreateConicalRegionMO(IwTArray<int> faces, ImplicitCone impCone, double snapAngle) : base()
        {
            this.ImplicitCone = impCone;
            this.SnapAngle    = snapAngle;
            this.Faces        = new IwTArray<int>(faces);
        }
        #endregion Constructor(s)

        #region Internal functions
        /// <summary>
        /// Run the Implicit Cone Operation
        /// </summary>
        /// <param name="mesh">The mesh to run the operation on</param>
        /// <returns>The success of the operation</returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // The cone is fitted only when none was supplied at construction, so a precomputed
            // cone is never refitted.
            if (this.ImplicitCone == null)
            {
                this.ImplicitCone = mesh.BestFitConeFromFaces(this.Faces, snapAngle: this.SnapAngle);
            }

            // Looking up the group by its stored GUID first lets a repeated execute reuse the
            // group instead of creating a second one for the same faces.
            MeshFaceGroup fg = mesh.FaceGroupContainer.FindFaceGroup(this.ResultingFaceGroupGuid);
            if (fg == null)
            {
                // A copy of the face list is passed, so later changes to Faces do not alter the
                // group's own list.
                fg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(this.Faces), this.ImplicitCone);
                fg.Name = fg.Name;
                // The new group takes the stored GUID so that Undo and later executes can find it
                // again.
                fg.UniqueGUID = ResultingFaceGroupGuid;
            }
            else
            {
                // An existing group is refitted from its current mesh faces rather than given the
                // stored cone.
                fg.UpdateGeometryFromMeshFaces(mesh, axisSnapAngle: this.SnapAngle);
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Don't implement, not required for an operation
        /// </summary>
        /// <param name="mesh">The mesh</param>
        /// <returns>OK</returns>
        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            // Update has nothing to do for this operation and always reports success.
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Undo the original operation
        /// </summary>
        /// <param name="mesh">The mesh</param>
        /// <returns>OK</returns>
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // If no group with the stored GUID exists, Undo changes nothing and still reports
            // success.
            MeshFaceGroup fg = mesh.FaceGroupContainer.FindFaceGroup(this.ResultingFaceGroupGuid);
            if (fg != null)
            {
                // Each face is unmapped from the group and given material 0; the group object
                // itself is not removed from the container.
                foreach(int faceIndex in fg.FacesInGroup) // First get rid of the the face group from the mesh.
                {
                    mesh.FaceGroupContainer.FaceToFaceGroupMap[faceIndex] = null;

                    // We need to also update the face colors to black
                    mesh.FaceMaterialIDs[faceIndex] = 0;
                }
            }

            return IwModelerErrorCodes.Success;
        }
        #endregion
    }
}
