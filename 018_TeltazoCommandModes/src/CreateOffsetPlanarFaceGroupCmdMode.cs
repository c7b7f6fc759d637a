using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Edit mode for an offset planar face group. Two translate-only handles drag the max and min
    /// corners of the plane's UV domain.
    /// </summary>
    public class CreateOffsetPlanarFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreateOffsetPlanarFaceGroupCmd>
    {
        private TransformGizmo PlanarRegionMaxGizmo { get; set; }
        private TransformGizmo PlanarRegionMinGizmo { get; set; }

        public CreateOffsetPlanarFaceGroupCmdMode() : base(null)
        {
        }

        public CreateOffsetPlanarFaceGroupCmdMode(CreateOffsetPlanarFaceGroupCmd cmd)
            : base(cmd)
        {
        }
        public override void Accept()
        {
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }
        public override void CreateGizmos()
        {
            // Make the planar max scale gizmo
            PlanarRegionMaxGizmo = new TransformGizmo("ConstructionMaxPlane", Global.OpenContext.GizmoObjContainer,
            MeshObject, this, UpdatePlanarRegionGizmos, null);
            // Orientation updates, rotation and scale are turned off, so only translation can
            // change the domain.
            PlanarRegionMaxGizmo.DisableOrientationUpdate = true;
            PlanarRegionMaxGizmo.RadiusScale = 0.75;
            PlanarRegionMaxGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            PlanarRegionMaxGizmo.GizmoOnEndEvent += EndTransformEvent;
            PlanarRegionMaxGizmo.displayRotation = false;
            PlanarRegionMaxGizmo.displayScale = false;

            //Min face chosen by the user
            PlanarRegionMinGizmo = new TransformGizmo("ConstructionMinPlane", Global.OpenContext.GizmoObjContainer,
            MeshObject, this, UpdatePlanarRegionGizmos, null);
            PlanarRegionMinGizmo.RadiusScale = 0.75;
            PlanarRegionMinGizmo.DisableOrientationUpdate = true;
            PlanarRegionMinGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            PlanarRegionMinGizmo.GizmoOnEndEvent += EndTransformEvent;
            PlanarRegionMinGizmo.displayRotation = false;
            PlanarRegionMinGizmo.displayScale = false;

            // important direction to call
            SnapGizmoPlacements();
        }
        /// <summary>
        /// Moves one corner of the UV domain to the dragged handle, keeping the opposite corner
        /// fixed. Because an extent is built from points, dragging past the fixed corner still
        /// gives a valid, reordered domain.
        /// </summary>
        public virtual void UpdatePlanarRegionGizmos(object node, TransformGizmo gizmo,
        bool executeTransform)
        {
            MeshFaceGroup lFaceGroup = (CurrentCommand as CreateOffsetPlanarFaceGroupCmd).GetMeshFaceGroup();
            IwBSPlane surf = (lFaceGroup.ImplicitSurface.ExplicitSurface as IwBSPlane);
            ImplicitPlane implicitPlane = lFaceGroup.ImplicitSurface as ImplicitPlane;
            IwAxis2Placement localPlacement = surf.Position;

            // The world handle position is mapped into the plane's 2D parameter space, which is
            // where the domain is defined.
            IwVector2d uvPoint = localPlacement.InvertPoint2d(gizmo.LocalPlacement.Origin);
            IwExtent2d uvDomain = implicitPlane.Domain;

            if (gizmo == PlanarRegionMaxGizmo)
            {
                IwExtent2d newDomain;
                newDomain = new IwExtent2d();
                newDomain.AddPoint2d(uvDomain.Min);
                newDomain.AddPoint2d(uvPoint);
                implicitPlane.Domain = newDomain;
            }


            if (gizmo == PlanarRegionMinGizmo)
            {
                IwExtent2d newDomain;
                newDomain = new IwExtent2d();
                newDomain.AddPoint2d(uvDomain.Max);
                newDomain.AddPoint2d(uvPoint);
                implicitPlane.Domain = newDomain;
            }
            // The explicit surface must be rebuilt before snapping, because SnapGizmoPlacements
            // reads the corners from it.
            implicitPlane.CreateExplicitSurface();

            SnapGizmoPlacements();

            // Remember to update the Mesh Face Group
            UpdateVPGAMeshFaceGroup(MeshObject, lFaceGroup, CurrentCommand);
        }

        public override void SnapGizmoPlacements()
        {
            MeshFaceGroup lFaceGroup = (CurrentCommand as CreateOffsetPlanarFaceGroupCmd).GetMeshFaceGroup();
            if (lFaceGroup == null)
                return;

            IwBSPlane surf = (lFaceGroup.ImplicitSurface.ExplicitSurface as IwBSPlane);

            IwExtent2d uvDomain = surf.NaturalUVDomain;

            IwVector3d uvMinPoint = default;
            surf.EvaluatePoint(uvDomain.Min, out uvMinPoint);

            IwVector3d uvMaxPoint = default;
            surf.EvaluatePoint(uvDomain.Max, out uvMaxPoint);

            IwAxis2Placement localPlacement = surf.Position;

            if (PlanarRegionMaxGizmo != null)
            {
                // The max handle sits at the UV max corner and is aligned with the plane's axes.
                PlanarRegionMaxGizmo.LocalPlacement = new IwAxis2Placement(uvMaxPoint, localPlacement.XAxis, localPlacement.YAxis);
                PlanarRegionMaxGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressDualXY | TransformGizmo.SuppressSubGizmoFlags.SuppressDualYZ | TransformGizmo.SuppressSubGizmoFlags.SuppressDualZX;

            }
            if (PlanarRegionMinGizmo != null)
            {
                // The min handle's frame is flipped in X and Y so that its handles point away from
                // the region.
                PlanarRegionMinGizmo.LocalPlacement = new IwAxis2Placement(uvMinPoint, -localPlacement.XAxis, -localPlacement.YAxis);
                PlanarRegionMinGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressDualXY | TransformGizmo.SuppressSubGizmoFlags.SuppressDualYZ | TransformGizmo.SuppressSubGizmoFlags.SuppressDualZX;

            }
        }
        public override string ToString()
        {
            return "Planar Face Group";
        }
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            CreateOffsetPlanarFaceGroupCmd locCommand = CurrentCommand as CreateOffsetPlanarFaceGroupCmd;

            // We want to make sure any updates to the gizmos (such as dragging, etc.) does not pass through here.
            // only panel changes should reach this method.
            if (propChangeArg.PropertyName.Contains("ExternalSelection"))
                return;

            if (propChangeArg.PropertyName.Contains("Deviation"))
            {
                SnapGizmoPlacements();
                Global.RepaintAllViews();
                return;
            }

            // Exact match here, unlike the substring tests above. Offset changes rebuild geometry
            // in place instead of sending the command again.
            if (propChangeArg.PropertyName == "OffsetDistance")
            {
                locCommand?.UpdateFaceGroupGeometry();
                SnapGizmoPlacements();

                if (locCommand != null)
                {
                    VPGAMeshFaceGroupObject? locFaceGroupObject = locCommand.GetSingleChild<VPGAMeshFaceGroupObject>();
                    if (locFaceGroupObject != null)
                        locFaceGroupObject.UpdateBrepFromImplicitSurface();
                }
                Global.RepaintAllViews();
                return;
            }

            // Any other property change sends the whole command again.
            SnapGizmoPlacements();
            SendMeshCommand();
        }
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            #region User Mode Preamble
            CurrentCommand = workingCommand as AbstractDeviationFaceGroupCmd;

            if (CurrentCommand != null)
            {
                //AbstractCreateAnalyticFaceGroup is the ancestor class for both CreateOffsetCylindricalFaceGroup and CreateOffsetPlanarFaceGroup
                // we can still just use the AbstractCreateAnalyticFaceGroup methods to find out things about this particular generic FaceGroup
                // the ToString method is overridden to produce a sensible string, so there are no problems
                EditingExistingFaceGroup = true;

                // Connect the command changes to the Mesh Object change
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
                CurrentCommand.PropertyChanged += OnCommandPropChange;

                // Create copy of command parameters
                SavedCommandValues = CurrentCommand.Copy();
                SavedCommandValues.IsNodeVisible = false;
                SavedCommandValues.DisableCommandUpdateMethod = true;
            }
            else
            {
                EditingExistingFaceGroup = false;

                if (SendMeshCommand() == IwStatus.Error)
                {
                    GlobalCore.UICallback.DisplayError("Unable To Create Offset Planar Group");
                    Global.CommandModeController.PopCommandMode(true, true);
                    return;
                }
            }

            base.BeginMode(CurrentCommand);
            // Cleared after base setup so no leftover selection message from an earlier session is
            // shown.
            CurrentCommand.ExternalSelectionStatus = "";
        }
        #endregion

        #region Misc
        public override void EndMode(bool cancelCommand = false)
        {
            // Important to disallow the command to update when a command gets dropped
            CurrentCommand.PropertyChanged -= OnCommandPropChange;
            // call the virtual method which the Base class also contains to remove gizmos.
            base.EndMode(cancelCommand);
        }
        #endregion

        // Created this method because there are many, many conditions in which things should not get repainted
        // but there also could be conditions in which things should get repainted.
        // The only way to do this work would be to disable these repaint calls and then invoke the SendMeshCommand function
        // and then call repaint, if needed.
        public override IwStatus SendMeshCommand()
        {
            CreateOffsetPlanarFaceGroupCmd locCommand = CurrentCommand as CreateOffsetPlanarFaceGroupCmd;

            #region Instantiate locCommand
            if (locCommand == null)
            {
                locCommand = new CreateOffsetPlanarFaceGroupCmd((Global.CurrentEditingObject as VPGAMeshObject).Parent);
                CurrentCommand = locCommand;
                // have to connect the property changed event for the command to update the underlying face group.
                CurrentCommand.PropertyChanged += OnCommandPropChange;
            }
            #endregion

            MeshFaceGroup lFaceGroup = locCommand.GetMeshFaceGroup();

            #region No Inputs? Return Success.
            // With no input face groups there is nothing to offset, so it returns success without
            // sending. The command still exists, with the handler attached.
            if (GetInputs<VPGAMeshFaceGroupObject>().Size == 0)
                return IwStatus.IW_SUCCESS;
            #endregion

            #region Adding Face Group
            if (lFaceGroup == null)  // FaceGroup Constructor, we use the Send method which updates and adds the mesh face group to the mesh object, using the earlier coordinates info
            {
                if (locCommand.Send() == GeomOperationTypes.Error)
                    return IwStatus.Error;
                lFaceGroup = locCommand.GetMeshFaceGroup();
                // Only a newly created group gets the default name. Updates keep the current name.
                lFaceGroup.Name = "Offset Plane ";
            }
            #endregion
            else
            {
                #region Updating Face Group
                if (locCommand.Send() == GeomOperationTypes.Error)
                    return IwStatus.Error;
                #endregion
            }

            UpdateVPGAMeshFaceGroup(MeshObject, lFaceGroup, CurrentCommand);

            // breaking encapsulation
            locCommand.GetSingleChild<VPGAMeshFaceGroupObject>().GuidOfFaceGroup = locCommand.FaceGroupGUID;

            MeshObject.Invalidate(ValidationTypes.MeshGraphics);
            Global.RepaintAllViews(); // visually updates

            return IwStatus.IW_SUCCESS;
        }
    }
}
