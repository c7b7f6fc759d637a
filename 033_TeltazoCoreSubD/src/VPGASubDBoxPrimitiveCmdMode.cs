/*
 * Runs the interactive mode that creates a box primitive on a SubD object. BeginMode fills a
 * CreateBoxCmd with a size and position and sends it. The values come from the saved bounding box
 * when it has positive extent on every axis, and from a nominal cube otherwise. A translate-only
 * gizmo lets the user drag the box. Mouse events go to the gizmo container, whose callback writes
 * the dragged origin into the command's X/Y/Z position, and MouseUp then recomputes the object's
 * local bounding box. EndMode unhooks the command, pops the mode, then keeps the result or
 * disposes it on cancel, and finally deletes the gizmo.
 */
using System;
using System.ComponentModel;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Hoops;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.CoreSubD
{
    public class VPGASubDBoxPrimitiveCmdMode : VPGAAbstractPointCollectionCmdMode
    {
        #region File-level Variables

        /// <summary>
        /// Saved bounding box captured in BeginMode and used only there to seed the box's size and
        /// position.
        /// </summary>
        IwExtent3d selectionBox;
        /// <summary>
        /// Set true by CreateGizmos and false by DeleteGizmos; the mouse handlers check it before
        /// driving the gizmo container.
        /// </summary>
        public bool gizmosInit = false;

        #endregion

        #region Public Properties

        /// <summary>
        /// Indicates whether to disable handling of PropertyChange events on the command
        /// object. When true it indicates that property changes are being due to internal
        /// changes and should not trigger command execute and caching.
        /// </summary>
        protected bool PropertyChangeDisabled { get; set; }

        /// <summary>
        /// Primitive creation command.
        /// </summary>
        public CreateBoxCmd CreateBoxCommand { get; set; }

        /// <summary>
        /// Null until CreateGizmos runs and again after DeleteGizmos, so every use is guarded.
        /// </summary>
        private TransformGizmo MoveBoxGizmo { get; set; }

        #endregion

        public VPGASubDBoxPrimitiveCmdMode()
        {

        }

        public override string ToString()
        {
            return "Box Creation:";
        }

        public override bool HasGizmos()
        {
            return true;
        }

        /// <summary>
        /// Set by the first gizmo callback of a drag and cleared on MouseUp, so BeginTransform runs
        /// once per drag unless the callback passes executeTransform.
        /// </summary>
        bool MouseButtonHeldOnGizmo { get; set; }

        /// <summary>
        /// Moves the gizmo to the command's current position and keeps its orientation: it reads
        /// the placement, replaces only the origin, and assigns the placement back.
        /// </summary>
        public void SnapGizmoToMoveBox() 
        {
            if (MoveBoxGizmo != null) {
                IwAxis2Placement localPlacement = MoveBoxGizmo.LocalPlacement;
                IwVector3d gizmoCenter = new IwVector3d(CreateBoxCommand.XPosition.DistanceInUnits,
                                                        CreateBoxCommand.YPosition.DistanceInUnits,
                                                        CreateBoxCommand.ZPosition.DistanceInUnits);
                localPlacement.Origin = gizmoCenter;
                MoveBoxGizmo.LocalPlacement = localPlacement;
            }
        }

        public void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement gizmoNodePlacement)
        {
            // Copies deltaTransform here and writes the result into a separate placement, so the
            // caller's delta and node placements are not changed.
            IwAxis2Placement transItemWorldTransform = new IwAxis2Placement(deltaTransform);            // should be a copy... don't destroy deltaTransform
            IwAxis2Placement worldPlacement = new IwAxis2Placement(false);

            // Transforms the gizmo node placement by the delta. The origin of the result becomes
            // the new box position; for example, a delta translating by (5, 0, 2) applied at the
            // origin gives position (5, 0, 2).
            deltaTransform.TransformAxis2Placement(gizmoNodePlacement, ref worldPlacement);

            // update box position
            CreateBoxCommand.XPosition = new Distance(worldPlacement.Origin.x);
            CreateBoxCommand.YPosition = new Distance(worldPlacement.Origin.y);
            CreateBoxCommand.ZPosition = new Distance(worldPlacement.Origin.z);

            SubDObject.Invalidate(ValidationTypes.ALLBUTSELECTION);
            Global.RepaintAllViews();
        }

        public override void CreateGizmos()
        {
            gizmosInit = true;
            // Registers UpdateMoveBoxGizmo as the drag callback. Scale and rotation handles are
            // hidden just below, so the gizmo only translates the box.
            MoveBoxGizmo = new TransformGizmo("MoveBox", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateMoveBoxGizmo, null);
            MoveBoxGizmo.displayScale = false;
            MoveBoxGizmo.displayRotation = false;
            MoveBoxGizmo.AngleLockDivide = 1;
            // Places the new gizmo at the box's current position rather than at its default
            // origin.
            SnapGizmoToMoveBox();
        }

        /// <summary>
        /// Gizmo drag callback: the gizmo's local placement serves as the delta and its node
        /// placement as the base for UpdateTransform.
        /// </summary>
        public void UpdateMoveBoxGizmo(IwObjectInWorld node, TransformGizmo gizmo, bool executeTransform)
        {
            if (!MouseButtonHeldOnGizmo | executeTransform) {
                BeginTransform();
                MouseButtonHeldOnGizmo = true;
            }
            UpdateTransform(gizmo.LocalPlacement, gizmo.NodePlacement);
            SubDObject.Invalidate(ValidationTypes.ALLBUTSELECTION);
        }

        public void BeginTransform()
        {

        }

        public void EndTransform()
        {
            IwExtent3d ext;
            ext = new IwExtent3d();
            // Rebuilds the object's local bounding box from the control mesh, so its extent
            // follows the moved box once a drag ends.
            SubDObject.SubDExec.ControlMesh.CalculateBoundingBox(ref ext);
            SubDObject.LocalBoundingBox = ext;
        }

        public override void HideGizmos()
        {
            if (MoveBoxGizmo != null) {
                MoveBoxGizmo.IsVisible = false;
            }

        }

        public override void ShowGizmos()
        {
            if (MoveBoxGizmo != null) {
                MoveBoxGizmo.IsVisible = true;
            }

        }

        public override void DeleteGizmos()
        {
            gizmosInit = false;
            if (MoveBoxGizmo != null) {
                MoveBoxGizmo.Dispose();
                MoveBoxGizmo = null;
            }
        }

        public override void SendCommand()
        {
            double changeX = Math.Abs(CreateBoxCommand.XLength.InUniversal());
            double changeY = Math.Abs(CreateBoxCommand.YWidth.InUniversal());
            double changeZ = Math.Abs(CreateBoxCommand.ZHeight.InUniversal());
            // Sends the command with its current length, width, height, segment and position
            // values.
            CreateBoxCommand.Send();
        }

        public override void Render(Viewport viewport)
        {
            // Help text is drawn only in the active viewport, 5 by 30 pixels in, in the platform
            // text colour.
            if (viewport == Global.ActiveViewport) {
                string[] helpStrings = { "Adjust Box Parameters", "Right Click to Accept" };
                Viewport.DrawHelpStringsOnScreen(helpStrings, 5, 30, Global.PlatformSettings.TextColor);
            }

            double tol = 1e-06 * (1 + Math.Abs(CreateBoxCommand.XLength.InUniversal()) +
                                    Math.Abs(CreateBoxCommand.YWidth.InUniversal()) +
                                    Math.Abs(CreateBoxCommand.ZHeight.InUniversal()));
        }

        /// <summary>
        /// Accepts the box: it sends the final parameters, gives the mesh unique IDs, restores the
        /// edge, vertex and highlight display, and re-enables property-change handling.
        /// </summary>
        public void FinishCommand()
        {
            SendCommand();
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            SubDObject.HideEdges = false;
            SubDObject.HideVertices = false;
            SubDObject.HighlightSubDMesh = false;
            SubDObject.ObjectOffset = ObjectOffsetType.RESTORE;
            SubDObject.Invalidate(ValidationTypes.ALLBUTSELECTION);
            PropertyChangeDisabled = false;
            Global.RepaintAllViews();
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Each property change on the command re-evaluates the box and repaints. Changes are
            // skipped while PropertyChangeDisabled is set or when there is no SubDObject.
            bool shouldUseCommand = (!PropertyChangeDisabled);
            if (shouldUseCommand && (SubDObject != null)) {
                SubDObject.Invalidate(ValidationTypes.ALLBUTSELECTION);
                CreateBoxCommand.Update();
                Global.RepaintAllViews();
            }
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Default cube edge is 10, or 100 when the model units are IwUnits.UNITS.
            double nomSize = 10.0;
            if (Global.OpenContext.ModelUnits == IwUnits.UNITS) {
                nomSize = 100.0;
            }
            selectionBox = Global.SavedBoundingBox;

            CreateBoxCommand = new CreateBoxCmd(SubDExec);
            IwVector3d size = new IwVector3d(nomSize, nomSize, nomSize);
            IwVector3d position = new IwVector3d(0.0, 0.0, 0.0);
            IwRelativeBoxPosition posType = IwRelativeBoxPosition.BOTTOM;// Default
            IwVector3d sboxSize = selectionBox.DiagonalVector;
            // A flat or empty saved box fails this test and leaves the nominal cube at the origin.
            // A 4×6×2 box instead gives a 4×6×2 primitive placed at the box's (0.5, 0.5, 0.0)
            // parameter point.
            if (sboxSize.x > 0 && sboxSize.y > 0 && sboxSize.z > 0) {         // need valid sboxSize
                size.x = sboxSize.x;
                size.y = sboxSize.y;
                size.z = sboxSize.z;
                position = selectionBox.Evaluate(0.5, 0.5, 0.0);
            }

            // start position intelligently:
            CreateBoxCommand.XLength = new Distance(DistanceUnits.INTERNAL, size.x);
            CreateBoxCommand.YWidth = new Distance(DistanceUnits.INTERNAL, size.y);
            CreateBoxCommand.ZHeight = new Distance(DistanceUnits.INTERNAL, size.z);
            CreateBoxCommand.XSegments = 1;
            CreateBoxCommand.YSegments = 1;
            CreateBoxCommand.ZSegments = 1;
            CreateBoxCommand.XPosition= new Distance(DistanceUnits.INTERNAL, position.x); 
            CreateBoxCommand.YPosition = new Distance(DistanceUnits.INTERNAL, position.y);
            CreateBoxCommand.ZPosition = new Distance(DistanceUnits.INTERNAL, position.z);
            CreateBoxCommand.RelativeBoxPosition = posType;
            CreateBoxCommand.Placement = new IwAxis2Placement(false);


            // Subscribed before base.BeginMode and the first Send, so later edits to the command
            // re-run it; EndMode removes this handler.
            CreateBoxCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
            base.BeginMode(CreateBoxCommand);
            CreateBoxCommand.Send();
            SubDObject.Invalidate(ValidationTypes.ALLBUTSELECTION);
            SubDExec.OnMeshModified(GeomOperationTypes.ALLBUTMIRROR);
            Global.RepaintAllViews();

            // Zooms the active viewport so the new box is in view.
            Global.ActiveViewport.Zoom(false, false);
        }

        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData mouseEventArgs = mData;
            MouseIsDown = true;
            // Only the left button starts a gizmo drag, and only once the gizmos exist; the screen
            // coordinates go to the container's OnBegin.
            if (mouseEventArgs.LeftButton && gizmosInit) {
                Global.OpenContext.GizmoObjContainer.OnBegin(mouseEventArgs.X, mouseEventArgs.Y);
                MoveBoxGizmo.AnythingSelected();
            }

        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwMouseData mouseEventArgs = mData;
            if (gizmosInit) {
                double pixelSize = 1.0;
                pixelSize = 1.0 - IwMath.ComputeBlend(pixelSize, 2, 1.0, 1.0);
                if (MoveBoxGizmo != null) {
                    // Makes the box gizmo the container's active child on every move, so the drag
                    // is routed to it.
                    Global.OpenContext.GizmoObjContainer.ActiveChild = MoveBoxGizmo;
                    Global.OpenContext.GizmoObjContainer.OnMove(mouseEventArgs.X, mouseEventArgs.Y, pixelSize);
                    MoveBoxGizmo.AnythingSelected();
                }
            }

        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseButtonHeldOnGizmo = false;
            // Ends the container's drag, then refreshes the bounding box for the box's new
            // position.
            if (gizmosInit) {
                Global.OpenContext.GizmoObjContainer.OnEnd();
                EndTransform();
            }
            Gizmo selGizmo = Global.OpenContext.GizmoObjContainer.ActiveGizmo;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Unhooks the handler before dropping the command, so no further property changes
            // reach this mode.
            if (CreateBoxCommand != null)
                CreateBoxCommand.PropertyChanged -= OnCommandPropChange;
            CreateBoxCommand = null;
            Global.CommandModeController.PopCommandMode(false, false);
            if (SubDObject != null) {
                // Accepting returns the object to editing; cancelling disposes its first input and
                // turns editing off. The gizmo is deleted in both cases.
                if (cancelCommand == false) {
                    SubDObject.Edit();
                } else {
                    SubDObject.GetInputs()[0].Dispose();
                    GlobalFramework.UICallback.DisableEditing();
                }
            }
            DeleteGizmos();
        }

        public override void PauseMode()
        {
            // Pausing only repaints; the command and the gizmo stay as they are.
            Global.RepaintAllViews();
        }
    }
}
