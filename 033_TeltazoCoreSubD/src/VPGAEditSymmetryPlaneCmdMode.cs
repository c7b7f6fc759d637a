/*
 * Runs an interactive mode that moves and rotates a SubD object's symmetry plane through a
 * transform gizmo, a property-grid command, or vertices picked on the mesh. BeginMode saves the
 * current plane, creates the gizmo, builds an EditSymmetryPlaneCmd seeded with the plane's origin
 * and angles, and shows that command in the property grid. Gizmo drags go through
 * UpdateSymmetryPlaneGizmo and UpdateTransform, grid edits through OnCommandPropChange, and point
 * picks through MouseMove and MouseDown; these write SubDExec.SymmetryPlane, snap vertices flagged
 * as on a symmetry plane, and invalidate the object. The disableUpdate flag keeps writes this
 * class makes to the command from feeding back through OnCommandPropChange. EndMode removes the
 * gizmo and, on cancel, restores the saved plane.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
    public class VPGAEditSymmetryPlaneCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Command whose properties mirror the plane's origin and X/Y/Z rotation; a new one is
        /// built on each BeginMode and handed to the property grid.
        /// </summary>
        EditSymmetryPlaneCmd editSymmetryPlaneCmd;
        /// <summary>
        /// Plane captured by BeginMode before any edit; EndMode writes it back when the mode is
        /// cancelled.
        /// </summary>
        IwAxis2Placement originalSymmetryPlane;

        private VPGATopLevelObjects.TransformGizmo SymmetryPlaneGizmo { get; set; }
        /// <summary>
        /// True from CreateGizmos until DeleteGizmos; the mouse handlers and OnCommandPropChange
        /// use the gizmo only while it is set.
        /// </summary>
        public bool gizmosInit = false;
        private int CommandExecutionCount { get; set; }
        /// <summary>
        /// While true, OnCommandPropChange returns at once, so values this class writes into the
        /// command do not re-apply the plane through the handler.
        /// </summary>
        bool disableUpdate = false;
        SymmetryPlanePickType lastPickType;

        public VPGAEditSymmetryPlaneCmdMode()
        {
        }

        public override void SendCommand()
        {
        }


        public EditSymmetryPlaneCmd GetCommand()
        {
            return this.editSymmetryPlaneCmd;
        }

        /// <summary>
        /// Leaves the mode through the controller and redraws; the plane already holds the edited
        /// value, so nothing is written back here.
        /// </summary>
        public override void Accept()
        {
            Teltazo.VPGATopLevelObjects.Global.CommandModeController.PopCommandMode(false, false);
            SubDObject.Invalidate(ValidationTypes.EVSubDAll);
            VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        public override bool IsStickyCommand()
        {
            return true;
        }



        public override bool HasGizmos()
        {
            return true;
        }





        TransformSelectedCmd SentTransformCommand { get; set; }
        TransformSelectedCmd FirstSentTransformCommand { get; set; }


        /// <summary>
        /// Set on the first gizmo callback of a drag and cleared in MouseUp, so BeginTransform runs
        /// once per press unless the gizmo passes executeTransform.
        /// </summary>
        bool MouseButtonHeldOnGizmo { get; set; }

        /// <summary>
        /// Gizmo callback: releases the reference-geometry constraint when a drag starts, turns the
        /// gizmo's placement into a new plane, then snaps vertices to it.
        /// </summary>
        public void UpdateSymmetryPlaneGizmo(VPGAGraphManager.IwObjectInWorld node, VPGATopLevelObjects.TransformGizmo gizmo, bool executeTransform)
        {
            if (!MouseButtonHeldOnGizmo || executeTransform)
            {
                BeginTransform();
                MouseButtonHeldOnGizmo = true;
            }

            UpdateTransform(gizmo.LocalPlacement, gizmo.NodePlacement);
            SnapVertices();

            SubDObject.Invalidate(ValidationTypes.EVSubDAll);
        }


        /// <summary>
        /// Drops the constraint to reference geometry for the length of a gizmo drag; EndTransform,
        /// called from MouseUp, turns it back on.
        /// </summary>
        public void BeginTransform()
        {
            this.SubDExec.IsConstrainedToReferenceGeometry = false;
        }

        public void EndTransform()
        {
            this.SubDExec.IsConstrainedToReferenceGeometry = true;
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Pairs every control-mesh vertex flagged as on any symmetry plane with a zero vector and
        /// passes the set to SnapVerticesToReferenceOrSymmetryPlane; unflagged vertices are left
        /// out. Called after each plane change in this class.
        /// </summary>
        public void SnapVertices()
        {
            IwTArray<IwPolyVertex> polyVertices = SubDObject.SubDExec.ControlMesh.GetPolyVertices();

            Dictionary<IwPolyVertex, IwVector3d> targets = new Dictionary<IwPolyVertex, IwVector3d>();

            foreach (IwPolyVertex v in polyVertices)
            {
                if (v.IsOnAnySymmetryPlane)
                {
                    targets.Add(v, IwVector3d.Zero);
                }
            }

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(targets);
        }


        /// <summary>
        /// Handles property-grid edits: the command's transform goes straight into
        /// SubDExec.SymmetryPlane, and the gizmo and vertices follow only while the gizmo exists.
        /// </summary>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (disableUpdate)
                return;

            IwAxis2Placement p = editSymmetryPlaneCmd.GetTransform();

            SubDExec.SymmetryPlane = p;

            if (gizmosInit)
            {
                SnapGizmoToSymmetryPlane();
                SnapVertices();
            }

            SubDObject.Invalidate(ValidationTypes.EVSubDAll);
            VPGATopLevelObjects.Global.RepaintAllViews();

            // Collected points are discarded when PickType differs from lastPickType.
            if (lastPickType != editSymmetryPlaneCmd.PickType)
            {
                SelectedPoints.ReSet();
            }


        }

        /// <summary>
        /// Composes the gizmo's delta placement with its node placement to get the new plane in
        /// world terms, shows its origin and angles in the command, then maps it back through the
        /// inverse of the object's node placement, since SnapGizmoToSymmetryPlane treats
        /// SymmetryPlane as relative to the object.
        /// </summary>
        public void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement gizmoNodePlacement)
        {


            IwAxis2Placement currentTransform = new IwAxis2Placement(deltaTransform);

            IwAxis2Placement newP = new IwAxis2Placement(false);

            deltaTransform.TransformAxis2Placement(gizmoNodePlacement, ref newP);

            // Guarded so the six property writes below do not each trigger OnCommandPropChange;
            // the finally block clears the flag even if a setter throws.
            disableUpdate = true;
            try
            {
                this.editSymmetryPlaneCmd.XOrigin = new Distance(newP.Origin.x);
                this.editSymmetryPlaneCmd.YOrigin = new Distance(newP.Origin.y);
                this.editSymmetryPlaneCmd.ZOrigin = new Distance(newP.Origin.z);

                double x, y, z;
                newP.DecomposeToAngles(out x, out y, out z);

                // Angles pass through PlatformContext.Truncate before they reach the grid; the
                // plane itself is set from the untruncated newP below.
                x = PlatformContext.Truncate(x);
                y = PlatformContext.Truncate(y);
                z = PlatformContext.Truncate(z);

                this.editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.RADIAN, x);
                this.editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.RADIAN, y);
                this.editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.RADIAN, z);
            }
            finally
            {
                disableUpdate = false;
            }

            // World-to-object mapping, the inverse of what SnapGizmoToSymmetryPlane applies.
            IwAxis2Placement invertNP = this.SubDObject.NodePlacement.Invert();

            IwAxis2Placement newAbsoluteP = newP.TransformAxis2PlacementWithScale(invertNP);

            this.SubDExec.SymmetryPlane = newAbsoluteP;
            SnapVertices();

            SubDObject.Invalidate(ValidationTypes.EVSubDAll);

            VPGATopLevelObjects.Global.RepaintAllViews();

        }


        /// <summary>
        /// gizmosInit is set before the gizmo exists; the gizmo is parented to the global gizmo
        /// container, tied to the SubD object, and reports drags through UpdateSymmetryPlaneGizmo.
        /// </summary>
        public override void CreateGizmos()
        {
            gizmosInit = true;
            IwObjectInWorld iwObj = (IwObjectInWorld)SubDObject;

            SymmetryPlaneGizmo = new VPGATopLevelObjects.TransformGizmo("SymmetryPlane", (Node)VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer, iwObj,
                new VPGATopLevelObjects.TransformGizmo.UpdateTransformGizmoCallback(UpdateSymmetryPlaneGizmo), null);

            SymmetryPlaneGizmo.displayScale = false;

            SymmetryPlaneGizmo.AngleLockDivide = 1;

            SnapGizmoToSymmetryPlane();
        }

        /// <summary>
        /// Places the gizmo on the plane in world space by transforming the object-relative plane
        /// with the object's node placement; does nothing while no gizmo exists.
        /// </summary>
        public void SnapGizmoToSymmetryPlane()
        {
            if (SymmetryPlaneGizmo != null)
            {
                IwAxis2Placement parentP = ((IwObjectInWorld)SubDObject).NodePlacement;

                IwAxis2Placement absoluteP = SubDObject.SubDExec.SymmetryPlane.TransformAxis2PlacementWithScale(parentP);

                SymmetryPlaneGizmo.LocalPlacement = absoluteP;
            }
        }



        /// <summary>
        /// Left clicks go to the gizmo first; only when no gizmo part is hit does the click act on
        /// the current pick type, and Off makes such clicks do nothing.
        /// </summary>
        public override void MouseDown(object sender, VPGATopLevelObjects.IwMouseData mData)
        {
            IwMouseData mouseData = mData;
            MouseIsDown = true;

            if (mouseData.LeftButton)
            {
                if (gizmosInit)
                {
                    VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
                    if (SymmetryPlaneGizmo.AnythingSelected())
                    {
                        return;
                    }

                }

                // Inverse node placement, used to bring picked world points into the object's
                // frame where SymmetryPlane is kept.
                IwAxis2Placement parentP = this.SubDObject.NodePlacement.Invert();

                if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.Off)
                {
                }
                else if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.Point)
                {
                    // Uses entry 0, which MouseMove keeps under the cursor. The origin is written
                    // with disableUpdate false, so each write goes through OnCommandPropChange,
                    // which applies the new plane.
                    IwVector3d origin = parentP.TransformPoint(this.SelectedPoints[0].point);

                    editSymmetryPlaneCmd.XOrigin = new Distance(origin.x);
                    editSymmetryPlaneCmd.YOrigin = new Distance(origin.y);
                    editSymmetryPlaneCmd.ZOrigin = new Distance(origin.z);

                    SelectedPoints.ReSet();

                }
                else if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.ThreePoints && this.SelectedPoints.Size >= 2)
                {
                    // Needs two entries. Trace: hovering fills entry 0, the first click falls to
                    // the last branch and appends entry 1, moves then overwrite entry 1, and the
                    // second click lands here. vx from point 0 to point 1 is made orthonormal
                    // against the plane's current X axis, and the plane keeps its origin and is
                    // rebuilt from vy and vz.
                    IwAxis2Placement p = this.SubDExec.SymmetryPlane;

                    IwVector3d vx = parentP.TransformPoint(this.SelectedPoints[1].point) - parentP.TransformPoint(this.SelectedPoints[0].point);

                    IwVector3d vy = default(IwVector3d), vz = default(IwVector3d);

                    vx.MakeUnitOrthoVectors(p.XAxis, ref vx, ref vy, ref vz);

                    IwAxis2Placement newOriginP = new IwAxis2Placement(p.Origin, vy, vz);

                    double x, y, z;
                    newOriginP.DecomposeToAngles(out x, out y, out z);

                    // Only rotations go to the command, under disableUpdate, because the plane is
                    // set directly below rather than through the handler.
                    disableUpdate = true;

                    try
                    {
                        this.editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.RADIAN, x);
                        this.editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.RADIAN, y);
                        this.editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.RADIAN, z);
                    }
                    finally
                    {
                        disableUpdate = false;
                    }

                    IwAxis2Placement absoluteP = newOriginP;

                    SubDExec.SymmetryPlane = absoluteP;

                    SnapVertices();

                    SubDObject.Invalidate(ValidationTypes.EVSubDAll);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();

                    SelectedPoints.ReSet();
                }
                else if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.ThreePointsX && this.SelectedPoints.Size >= 3)
                {
                    // Needs three entries, reached after two appending clicks. vx runs from point
                    // 0 to point 1 and temp from point 0 to point 2; after orthonormalising, vx
                    // and vy become the axes at the current origin.
                    IwVector3d vx = parentP.TransformPoint(this.SelectedPoints[1].point) - parentP.TransformPoint(this.SelectedPoints[0].point);

                    IwVector3d temp = parentP.TransformPoint(this.SelectedPoints[2].point) - parentP.TransformPoint(this.SelectedPoints[0].point);

                    IwVector3d vy = temp, vz = default(IwVector3d);

                    vx.MakeUnitOrthoVectors(temp, ref vx, ref vy, ref vz);

                    IwAxis2Placement newOriginP = new IwAxis2Placement(this.SubDExec.SymmetryPlane.Origin, vx, vy);

                    double x, y, z;
                    newOriginP.DecomposeToAngles(out x, out y, out z);

                    disableUpdate = true;

                    try
                    {
                        this.editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.RADIAN, x);
                        this.editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.RADIAN, y);
                        this.editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.RADIAN, z);
                    }
                    finally
                    {
                        disableUpdate = false;
                    }

                    IwAxis2Placement absoluteP = newOriginP;

                    SubDExec.SymmetryPlane = absoluteP;

                    SnapVertices();

                    SubDObject.Invalidate(ValidationTypes.EVSubDAll);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();

                    SelectedPoints.ReSet();
                }
                else
                {
                    // Reached when the pick type needs more points than are held: picks any vertex
                    // under the cursor and appends it, so a later click can reach the branch
                    // above.
                    IwSelectionType sType = IwSelectionType.SketchUp;
                    IwSubObjectFilterType filterType = IwSubObjectFilterType.IW_SO_PF_ANY_VERTEX;
                    IwSelectedPoint p = Selection.PickPoint(mouseData.X, mouseData.Y, filterType, sType, Global.ActiveViewport);
                    SelectedPoints.Add(p);
                }

            }


        }
        /// <summary>
        /// Feeds the cursor to the gizmo container and stops if the gizmo is hit; otherwise, with
        /// picking on, keeps the last entry of SelectedPoints on the vertex under the cursor,
        /// adding an entry only when the list is empty.
        /// </summary>
        public override void MouseMove(object sender, VPGATopLevelObjects.IwMouseData mData)
        {
            IwMouseData mouseData = mData;

            if (gizmosInit)
            {
                double zoom = 1.0;

                zoom = 1.0 - IwMath.ComputeBlend(zoom, 2, 1, 1);

                if (SymmetryPlaneGizmo != null)
                {
                    VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer.ActiveChild = SymmetryPlaneGizmo;
                    VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer.OnMove(mouseData.X, mouseData.Y, zoom);
                    if (SymmetryPlaneGizmo.AnythingSelected())
                    {
                        return;
                    }
                }
            }

            IwSelectionType sType = IwSelectionType.SketchUp;
            IwSubObjectFilterType filterType = IwSubObjectFilterType.IW_SO_PF_ANY_VERTEX;

            VPGATopLevelObjects.Global.ClearSelectionHits();

            if (editSymmetryPlaneCmd.PickType != SymmetryPlanePickType.Off)
            {
                IwSelectedPoint p = Selection.PickPoint(mouseData.X, mouseData.Y, filterType, sType, VPGATopLevelObjects.Global.ActiveViewport);
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(p);
                else
                    SelectedPoints[SelectedPoints.Size - 1] = p;
            }
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }


        /// <summary>
        /// Ends any gizmo drag and restores the reference-geometry constraint through EndTransform;
        /// the held flag is cleared even without a gizmo.
        /// </summary>
        public override void MouseUp(object sender, VPGATopLevelObjects.IwMouseData mData)
        {
            MouseButtonHeldOnGizmo = false;
            if (gizmosInit)
            {
                VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer.OnEnd();
                EndTransform();
            }
            _ = Teltazo.VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer.ActiveGizmo;
        }

        /// <summary>
        /// Order matters: disableUpdate stays true while the new command is seeded, so
        /// OnCommandPropChange, attached before seeding, ignores those writes; the flag is cleared
        /// before Send.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            GlobalFramework.UICallback.CanAcceptCommand(false); ;

            disableUpdate = true;
            originalSymmetryPlane = this.SubDObject.SubDExec.SymmetryPlane;

            SentTransformCommand = null;
            FirstSentTransformCommand = null;
            CommandExecutionCount = 0;

            // A gizmo still alive from an earlier run is reused.
            if (!gizmosInit)
            {
                CreateGizmos();
            }

            editSymmetryPlaneCmd = new EditSymmetryPlaneCmd(SubDExec);
            editSymmetryPlaneCmd.PropertyChanged += OnCommandPropChange;

            editSymmetryPlaneCmd.XOrigin = new Distance(this.originalSymmetryPlane.Origin.x);
            editSymmetryPlaneCmd.YOrigin = new Distance(this.originalSymmetryPlane.Origin.y);
            editSymmetryPlaneCmd.ZOrigin = new Distance(this.originalSymmetryPlane.Origin.z);

            double x, y, z;
            this.originalSymmetryPlane.DecomposeToAngles(out x, out y, out z);

            this.editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.RADIAN, x);
            this.editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.RADIAN, y);
            this.editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.RADIAN, z);

            GlobalFramework.UICallback.SetPropertyGridObject(this.editSymmetryPlaneCmd);

            disableUpdate = false;

            this.editSymmetryPlaneCmd.Send();

            VPGATopLevelObjects.Global.RepaintAllViews();

        }
        /// <summary>
        /// Removes the gizmo first; on cancel the plane saved by BeginMode is put back, and
        /// vertices are snapped to whichever plane remains.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            DeleteGizmos();
            if (cancelCommand)
            {
                SubDObject.SubDExec.SymmetryPlane = originalSymmetryPlane;

            }
            SnapVertices();
            SubDObject.Invalidate(ValidationTypes.EVSubDAll);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void PauseMode()
        {
            base.PauseMode();
        }

        /// <summary>
        /// Help text goes only to the active viewport, while the plane is drawn in every viewport.
        /// </summary>
        public override void Render(VPGATopLevelObjects.Viewport viewport)
        {
            base.Render(viewport);
            if (viewport == Teltazo.VPGATopLevelObjects.Global.ActiveViewport)
                VPGATopLevelObjects.Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, VPGATopLevelObjects.Global.PlatformSettings.TextColor);

            VPGASymmetryCmdMode.DrawSymmetryPlane(this.SubDObject, viewport);

        }




        public override string ToString()
        {
            return "Symmetry Command";
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public override void HideGizmos()
        {
            if (SymmetryPlaneGizmo != null)
            {
                SymmetryPlaneGizmo.IsVisible = false;
            }
        }

        public override void ShowGizmos()
        {
            if (SymmetryPlaneGizmo != null)
            {
                SymmetryPlaneGizmo.IsVisible = true;
            }
        }


        /// <summary>
        /// Clears gizmosInit even when no gizmo exists, so the next BeginMode creates a fresh one.
        /// </summary>
        public override void DeleteGizmos()
        {
            gizmosInit = false;
            if (SymmetryPlaneGizmo != null)
            {
                SymmetryPlaneGizmo.Dispose();
                SymmetryPlaneGizmo = null;
            }

        }


    }
}
