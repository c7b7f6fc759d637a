/*
 * Holds the shared state and helpers for commands that build deviation face groups on a mesh. The
 * constructor fills in a face-group GUID and three external selection lists when they are unset.
 * RemoveFacesFromOtherFaceGroups rebuilds, when needed, a face-to-group map kept on the mesh's
 * shared face-group container, then moves selected faces out of plain groups and skips faces held
 * by implicit-surface groups. Copy tests which concrete subtype this is, builds that subtype with
 * a null parent and passes it to CopyValuesTo, which copies the deviation values and then the
 * fields of whichever subtype the target is.
 */
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;


namespace Teltazo.CommandModes
{
    /// <summary>
    /// The contract name and version identify this type in persisted data, and the PersistedField
    /// ids below tag its stored members.
    /// </summary>
    [Serializable]
    [PersistedContract("syvonia.commandmodes.abstractdeviationfacegroupcmd", 1)]

    public class AbstractDeviationFaceGroupCmd : MeshFaceGroupContainerCmd
    {
        /// <summary>
        /// The base getter returns a fixed 100 millimetres and the setter discards its value, so on
        /// this class a read never reflects a write; subclasses may override both, and CopyValuesTo
        /// reaches them through virtual dispatch.
        /// </summary>
        public virtual Distance MaxDeviation
        {
            get
            {
                return new Distance(DistanceUnits.Millimeters, 100.0);
            }
            set
            {

            }
        }
        /// <summary>
        /// Same as MaxDeviation: a fixed 100 millimetres is returned and assigned values are
        /// dropped unless a subclass overrides the property.
        /// </summary>
        public virtual Distance AverageDeviation
        {

            get
            {
                return new Distance(DistanceUnits.Millimeters, 100.0);

            }
            set
            {

            }
        }

      
        /// <summary>
        /// The field target puts persisted id 1 on the compiler-generated backing field of this
        /// auto-property.
        /// </summary>
        [field: PersistedField(0x0001)]
        public bool SurfaceIsFixed { get; set; }
        

        /// <summary>
        /// Override this in derived classes.
        /// </summary>
        public virtual void UpdateImplicitFromCommand()
        {
        }

        public virtual void UpdateCommandFromImplicit()
        {
            
        }

        /// <summary>
        /// Converts one-based selected ids to zero-based face ids and returns the faces the current
        /// group may take. A face is kept when no group owns it or the current group already owns
        /// it. A face owned by another plain group is removed from that group and kept. A face
        /// owned by a group with an implicit surface is dropped. Example: selection {3, 7}, where
        /// face 2 is free and face 6 is in a plain group, returns {2, 6} and takes 6 out of that
        /// group.
        /// </summary>
        public IwTArray<int> RemoveFacesFromOtherFaceGroups(IwTArray<int> selectedFaceIDs)
        {
            MeshFaceGroup currentFaceGroup = GetMeshFaceGroup();
            MeshFaceGroupContainer container = MeshObject.Mesh.FaceGroupContainer;

            // build dictionary if necessary
            if (container.FaceToFaceGroupMap == null || container.FaceToFaceGroupMap.Size != MeshObject.Mesh.NumberOfFaces)
            {
                // The map is rebuilt only when it is missing or its size differs from the mesh
                // face count. A face listed in several groups ends up mapped to the last group
                // enumerated.
                container.FaceToFaceGroupMap = new IwTArray<MeshFaceGroup>();
                container.FaceToFaceGroupMap.SetSize(MeshObject.Mesh.NumberOfFaces);

                var fgs = container.GetFaceGroups();
                foreach (var fg in fgs)
                {
                    foreach (var face in fg.FacesInGroup)
                    {
                        container.FaceToFaceGroupMap[face] = fg;
                    }
                }
            }

            // iterate over the newly selected faces
            var validFaces = new IwTArray<int>();
            for (int i = 0; i < selectedFaceIDs.Size; ++i)
            {
                // selected face ids are one-based
                var faceId = selectedFaceIDs[i] - 1;

                // is the face already in another facegroup?
                var otherFaceGroup = container.FaceToFaceGroupMap[faceId];

                // A null entry means no group claimed the face when the map was built.
                if (otherFaceGroup != null && otherFaceGroup != currentFaceGroup)
                {
                    // it's in another facegroup, but is that facegroup an implicit deviationfacegroup?
                    if (otherFaceGroup.ImplicitSurface == null)
                    {
                        // The map entry is left as it is, so it keeps naming the old group until a
                        // size change causes a rebuild.
                        otherFaceGroup.FacesInGroup.Remove(faceId);
                        validFaces.Add(faceId);
                    }
                    else
                    {
                        // skip this face if it's being used by an implicit facegroup, but no other facegroups claim it either.
                    }
                }
                else
                {
                    validFaces.Add(faceId);
                }
            }

            return validFaces;
        }


        public override bool ShouldEditOnSelection() { return false; }


        /// <summary>
        /// Persisted under id 2 through its backing field, like SurfaceIsFixed.
        /// </summary>
        [field: PersistedField(0x0002)]
        public AbsCreateFaceGroupMO CreateFaceGroupMO { get; set; }

        /// <summary>
        /// Defaults are applied only where the base left a value unset: a new GUID replaces an
        /// empty one, and each of the three external selection lists is created if null, so all
        /// three are non-null after construction.
        /// </summary>
        public AbstractDeviationFaceGroupCmd(GraphNode parent)
            : base(parent)
        {
            if (FaceGroupGUID == System.Guid.Empty)
                FaceGroupGUID = System.Guid.NewGuid();

            IsNodeNameEditable = true;

            if (ExternalSelection == null)
                ExternalSelection = new ExternalSelectionsList();

            if (ExternalSelection2 == null)
                ExternalSelection2 = new ExternalSelectionsList();

            if (ExternalSelection3 == null)
                ExternalSelection3 = new ExternalSelectionsList();
        }

        /// <summary>
        /// This base implementation calls IwAssert.Fails; the result it returns is flagged Topology
        /// and GraphicalChangeOnly.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwAssert.Fails();
            return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.GraphicalChangeOnly);
        }

        /// <summary>
        /// Copies both deviation values, then, for each subtype the target is, that subtype's
        /// fields. The casts of this assume the source has the same concrete type as the target, as
        /// Copy arranges. Offset planar is tested before planar and cylindrical. Conical, spherical
        /// and fit-surface are checked only when none of those three match.
        /// </summary>
        public void CopyValuesTo(AbstractDeviationFaceGroupCmd cmd)
        {
            cmd.MaxDeviation = this.MaxDeviation;
            cmd.AverageDeviation = this.AverageDeviation;

            if (cmd is AbstractCreateAnalyticFaceGroupCmd)
            {
                ((AbstractCreateAnalyticFaceGroupCmd)cmd).OriginX = ((AbstractCreateAnalyticFaceGroupCmd)this).OriginX;
                ((AbstractCreateAnalyticFaceGroupCmd)cmd).OriginY = ((AbstractCreateAnalyticFaceGroupCmd)this).OriginY;
                ((AbstractCreateAnalyticFaceGroupCmd)cmd).OriginZ = ((AbstractCreateAnalyticFaceGroupCmd)this).OriginZ;
                ((AbstractCreateAnalyticFaceGroupCmd)cmd).DraftAngle = ((AbstractCreateAnalyticFaceGroupCmd)this).DraftAngle;
                ((AbstractCreateAnalyticFaceGroupCmd)cmd).RotationAngle = ((AbstractCreateAnalyticFaceGroupCmd)this).RotationAngle;
            }

            if (cmd is CreateOffsetPlanarFaceGroupCmd)
            {
                ((CreateOffsetPlanarFaceGroupCmd)cmd).OffsetDistance = ((CreateOffsetPlanarFaceGroupCmd)this).OffsetDistance;
            }
            else if (cmd is CreatePlanarFaceGroupCmd)
            {
                //This needs to be here to make sure that the memento saves the value of axisSnap angle.
                ((CreatePlanarFaceGroupCmd)cmd).AxisSnapAngle = ((CreatePlanarFaceGroupCmd)this).AxisSnapAngle;

            }
            else if (cmd is CreateCylindricalFaceGroupCmd)
            {

                ((CreateCylindricalFaceGroupCmd)cmd).AxisSnapAngle = ((CreateCylindricalFaceGroupCmd)this).AxisSnapAngle;
                ((CreateCylindricalFaceGroupCmd)cmd).CylinderLength = ((CreateCylindricalFaceGroupCmd)this).CylinderLength;
                ((CreateCylindricalFaceGroupCmd)cmd).CylinderRadius = ((CreateCylindricalFaceGroupCmd)this).CylinderRadius;
            }
            else
            {
                if (cmd is CreateConicalFaceGroupCmd)
                {
                    ((CreateConicalFaceGroupCmd)cmd).AxisSnapAngle = ((CreateConicalFaceGroupCmd)this).AxisSnapAngle;
                    ((CreateConicalFaceGroupCmd)cmd).StartRadius = ((CreateConicalFaceGroupCmd)this).StartRadius;
                    ((CreateConicalFaceGroupCmd)cmd).EndRadius = ((CreateConicalFaceGroupCmd)this).EndRadius;
                    ((CreateConicalFaceGroupCmd)cmd).ConeHeight = ((CreateConicalFaceGroupCmd)this).ConeHeight;
                    ((CreateConicalFaceGroupCmd)cmd).ConeHalfAngle = ((CreateConicalFaceGroupCmd)this).ConeHalfAngle;
                }
                if (cmd is CreateSphericalFaceGroupCmd)
                {
                    ((CreateSphericalFaceGroupCmd)cmd).SphereRadius = ((CreateSphericalFaceGroupCmd)this).SphereRadius;
                }
                if (cmd is CreateFitSurfaceFaceGroupCmd)
                {
                    ((CreateFitSurfaceFaceGroupCmd)cmd).Accuracy = ((CreateFitSurfaceFaceGroupCmd)this).Accuracy;
                }
            }
        }

        /// <summary>
        /// Creates an instance of the same concrete type with a null parent and fills it through
        /// CopyValuesTo. Only the fields copied there carry over; the GUID, selections and
        /// SurfaceIsFixed are whatever the new instance's constructor sets. Planar is tested before
        /// offset planar here, the reverse of CopyValuesTo. A type not listed calls IwAssert.Fails
        /// and returns null.
        /// </summary>
        public AbstractDeviationFaceGroupCmd Copy()
        {
            if (this is CreatePlanarFaceGroupCmd)
            {
                var cmd = new CreatePlanarFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else if (this is CreateOffsetPlanarFaceGroupCmd)
            {
                var cmd = new CreateOffsetPlanarFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else if (this is CreateCylindricalFaceGroupCmd)
            {
                var cmd = new CreateCylindricalFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else if (this is CreateUnknownFaceGroupCmd)
            {
                var cmd = new CreateUnknownFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else if (this is CreateSphericalFaceGroupCmd)
            {
                var cmd = new CreateSphericalFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else if (this is CreateConicalFaceGroupCmd)
            {
                var cmd = new CreateConicalFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else if (this is CreateFitSurfaceFaceGroupCmd)
            {
                var cmd = new CreateFitSurfaceFaceGroupCmd(null);
                CopyValuesTo(cmd);
                return cmd;
            }
            else
            {
                IwAssert.Fails();
                return null;
            }
        }

        /// <summary>
        /// Disposes the face group this command refers to, if one is found, and reports no geometry
        /// change.
        /// </summary>
        public virtual GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            var fg = GetMeshFaceGroup();

            if (fg != null)
            {
                fg.Dispose();
            }
           
            return GeomOperationTypes.None;
        }
    }
}
