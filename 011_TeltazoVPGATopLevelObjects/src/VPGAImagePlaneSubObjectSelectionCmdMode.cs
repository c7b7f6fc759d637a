/*
 * Drives editing of an image plane in sub-object selection mode. Gizmo drags reach
 * UpdateTransform, which creates and sends one TransformImagePlaneCmd on the first delta and then
 * updates that same command on later deltas. EndTransform ends the object's dynamic mode and
 * clears the command, so the next drag starts a new one. UpdateCurrentTransform stores a delta and
 * pushes it through ForceTransformToObject. When the platform setting asks for it, BeginMode also
 * makes the other visible objects transparent and records their previous settings on the graphic
 * container.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    // Image plane specific version of VPGASubObjectSelectionCmdMode
    public class VPGAImagePlaneSubObjectSelectionCmdMode : VPGASubObjectSelectionCmdMode
    {
        /// <summary>
        /// What moving the image plane makes stale: its geometry and every graphic built from it.
        /// </summary>
        private const ValidationTypes DefaultUpdateValidationFlags = ValidationTypes.Geometry | ValidationTypes.AllGraphics;

        /// <summary>
        /// A null value means no transform command is in progress; it is set on the first
        /// UpdateTransform of a drag and cleared by EndTransform.
        /// </summary>
        public TransformImagePlaneCmd? SendTransformImagePlaneCommand
        {
            get; set;
        }

        /// <summary>
        /// Pending delta consumed by ForceTransformToObject, which resets it to identity once it
        /// has been applied.
        /// </summary>
        private IwAxis2Placement transform = IwAxis2Placement.Identity;

        public VPGAImagePlaneSubObjectSelectionCmdMode()
        {
            
        }

        /// <summary>
        /// Unlike the base mode, this always builds the transform gizmo, wired to
        /// UpdateTransformGizmo.
        /// </summary>
        public override void CreateGizmos()
        {
            // On the Image Plane, we always want the XFormGizmo when selecting objects via a Rubber BandBox
            XFormGizmo = new TransformGizmo("SubObjectMoveGizmo", Global.OpenContext.GizmoObjContainer, Global.OpenContext.ObjectExec, this,
                                                UpdateTransformGizmo);
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(workingCommand);
            // Set after base.BeginMode so that it overrides whatever orientation the base mode
            // chose.
            Orientation = GizmoOrientation.World;  // Image plane gizmo's should use World

            // The object's ID, transparency and use-transparency flag go into three parallel lists
            // on the container, so entry i in each list describes the same object; the edited
            // object, its reference geometry and image planes are never dimmed.
            if (Global.PlatformSettings.TransparencyOnDuringEdit)
            {
                var editingObject = Global.CurrentEditingObject;

                foreach (var graphicChild in Global.OpenContext.GraphicObjContainer.GetAllObjects())
                {
                    if ((graphicChild is AbsGeometricObject localLocalGeomecObject) && (localLocalGeomecObject != editingObject.ReferenceGeometry) 
                                && (localLocalGeomecObject.IsNodeVisible) && (!ReferenceEquals(localLocalGeomecObject, editingObject))
                                && (localLocalGeomecObject is not VPGAImagePlaneObject))
                    {
                        Global.OpenContext.GraphicObjContainer.SOSIdsOfOtherVisibleObjects.Add(localLocalGeomecObject.UniqueGUID);
                        Global.OpenContext.GraphicObjContainer.SOSOriginalTransparencyOfObjects.Add(localLocalGeomecObject.Transparency);
                        Global.OpenContext.GraphicObjContainer.SOSOriginalUseTransparencyOfObjects.Add(localLocalGeomecObject.UseTransparency);
                        localLocalGeomecObject.UseTransparency = true;
                        localLocalGeomecObject.Transparency = 80.0;
                    }
                }
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);

            // Hides the plane's edges and vertices again after editing; ToString sets both back to
            // visible.
            if (GeomObject is VPGAImagePlaneObject imagePlaneObject)
            {
                imagePlaneObject.HideEdges = true;
                imagePlaneObject.HideVertices = true;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void UpdateCurrentTransform(IwAxis2Placement deltaTransform, IwAxis2Placement scalingOrigin)
        {
            // Only image planes take the stored delta, but the ribbon status below is refreshed in
            // every case.
            if (GeomObject is VPGAImagePlaneObject)
            {
                transform = deltaTransform;

                // When scaling, the stored transform becomes the scaling origin carrying the
                // delta's scale, so a delta scale of (2, 2, 2) is applied about scalingOrigin
                // instead of at the delta's own position.
                if (deltaTransform.IsScaling)
                {
                    transform = scalingOrigin;
                    transform.Scale = deltaTransform.Scale;
                }

                ForceTransformToObject();
            }

            UpdateRibbonStatusForSelection();
        }

        public override void UpdateRibbonStatusForSelection()
        {
            // The count is shown only for a MeshFaceSelection; any other non-empty selection sets
            // an empty status string.
            int selectionCount = Executive.GetSelectionCount();
            VPGASubObjectSelectionCmdMode localSelectionCommandMode = Global.GetSelectionCmdMode();

            if (selectionCount > 0)
            {
                var statusString = new System.Text.StringBuilder();

                if (Executive.CurrentSelection is MeshFaceSelection)
                {
                    statusString.AppendFormat("{0} Face(s) Selected", selectionCount);
                }

                GlobalCore.UICallback.SetRibbonWindowStatus(statusString.ToString());

            }
            else
            {
                GlobalCore.UICallback.SetRibbonWindowStatus("No Sub-Objects Selected");
            }
        }

        public override void EndTransform()
        {
            base.EndTransform();

            // Ends dynamic mode only if a drag actually created a command, then clears it so the
            // next UpdateTransform sends a new one.
            if (SendTransformImagePlaneCommand != null)
            {
                GeomObject.EndDynamicMode();
                SendTransformImagePlaneCommand = null;
            }
        }

        public override void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement totalOfDeltaTransforms, 
                                             IwAxis2Placement instanceOrMirrorTransform)
        {
            // Command handling runs only under an ImagePlaneExecutive;
            // UpdateSubObjectTransformEvent is raised in either case.
            if (Executive is ImagePlaneExecutive)
            {
                if (SendTransformImagePlaneCommand == null)
                {
                    // The first delta of a drag is split: its scale goes to the command's Scale,
                    // and a copy with unit scale becomes Transform, before the command is sent
                    // once.
                    var localTransformImagePlaneCommand = new TransformImagePlaneCmd(Executive);
                    var scaledTransformCopy = new IwAxis2Placement(deltaTransform);

                    SendTransformImagePlaneCommand = localTransformImagePlaneCommand;
                    SendTransformImagePlaneCommand.Scale = scaledTransformCopy.Scale;
                    scaledTransformCopy.Scale = new IwVector3d(1.0, 1.0, 1.0);
                    SendTransformImagePlaneCommand.Transform = scaledTransformCopy;
                    SendTransformImagePlaneCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                    SendTransformImagePlaneCommand.Send();

                    if (GeomObject != null)
                    {
                        GeomObject.Invalidate(DefaultUpdateValidationFlags);
                    }
                }
                else
                {
                    // Later deltas compose the command's stored transform with the new delta into
                    // newDelta, but scale is not accumulated: it is the current delta's scale when
                    // scaling and (1, 1, 1) otherwise.
                    var newDelta = new IwAxis2Placement();  // Build basic like old style child commands expected

                    SendTransformImagePlaneCommand.Transform.TransformAxis2Placement(deltaTransform, ref newDelta);

                    if (deltaTransform.IsScaling)
                    {
                        SendTransformImagePlaneCommand.Scale = deltaTransform.Scale;
                    }
                    else
                    {
                        SendTransformImagePlaneCommand.Scale = new IwVector3d(1.0, 1.0, 1.0);
                    }

                    SendTransformImagePlaneCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                    newDelta.Scale = new IwVector3d(1.0, 1.0, 1.0);
                    SendTransformImagePlaneCommand.Transform = newDelta;
                    // Updates the already sent command in place rather than sending another one.
                    SendTransformImagePlaneCommand.UpdateCommandIfInvalid();

                    if (GeomObject != null)
                    {
                        GeomObject.Invalidate(DefaultUpdateValidationFlags);
                    }
                }
            }

            if (UpdateSubObjectTransformEvent != null)
            {
                UpdateSubObjectTransformEvent(GeomObject);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void ForceTransformToObject()
        {
            // Passes the pending transform as both delta and total, then resets it to identity
            // before EndTransform so the same delta cannot be applied twice.
            UpdateTransform(transform, transform, GeomObject.AbsExecutive.CurrentSelection.FirstObjectTransform);
            transform = IwAxis2Placement.Identity;
            EndTransform();
            GeomObject.Invalidate(DefaultUpdateValidationFlags);
        }

        public override string[] GetCommandModeHelp()
        {
            return (new string[] { "", "Left Click: Selection", "Move/Scale Image: Select Face",
                                   "Modify Boundary: Select Edge/Vertex", "Right Click: Context Menu"});
        }

        public override string ToString()
        {
            // Besides returning the label, this makes the plane's edges and vertices visible, and
            // it expects GeomObject to be a VPGAImagePlaneObject.
            var imagePlaneGeomObject = GeomObject as VPGAImagePlaneObject;
            imagePlaneGeomObject.HideEdges = false;
            imagePlaneGeomObject.HideVertices = false;

            return String.Format("Image Plane Editing");
        }
    }
}
