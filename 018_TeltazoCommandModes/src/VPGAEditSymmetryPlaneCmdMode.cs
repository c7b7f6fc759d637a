/*
 * Lets the user move and reorient the symmetry plane of a SubD object in three ways: dragging a
 * transform gizmo, editing the origin and rotation properties of an EditSymmetryPlaneCmd shown in
 * the property grid, or picking vertices in the viewport. The paths meet in
 * SubDExec.SymmetryPlane, followed by snapping vertices that lie on a symmetry plane, invalidating
 * and repainting. The command and the plane are kept in step both ways, and the disableUpdate flag
 * stops the mode's own property writes from echoing back through OnCommandPropChange. BeginMode
 * creates the gizmo and the command the handlers read, so it must run first.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.Collections.Generic;
using System.ComponentModel;
using static Teltazo.SubCommands.AbstractExecutive;

namespace Teltazo.CommandModes
{
    public class VPGAEditSymmetryPlaneCmdMode : VPGASubDPointCollectionCmdMode
    {
        #region Private Fields
        /// <summary>
        /// Created in BeginMode and shown in the property grid; its origin and rotation properties
        /// mirror the plane, and its PropertyChanged event drives OnCommandPropChange.
        /// </summary>
        private EditSymmetryPlaneCmd editSymmetryPlaneCmd;
        /// <summary>
        /// Plane captured at BeginMode; EndMode restores it when the mode is cancelled.
        /// </summary>
        private IwAxis2Placement originalSymmetryPlane;
        #endregion
        #region Public Fields
        /// <summary>
        /// Set by CreateGizmos; gates gizmo hit-testing in the mouse handlers and gizmo and vertex
        /// snapping in OnCommandPropChange. BeginMode creates gizmos only while it is false.
        /// </summary>
        public bool gizmosInit = false;
        #endregion

        #region Gizmos        
        private TransformGizmo SymmetryPlaneGizmo { get; set; }
        #endregion

        #region Private Properties
        private int CommandExecutionCount { get; set; }
        #endregion

        #region Contructor        
        public VPGAEditSymmetryPlaneCmdMode() : base() { }

        public override IwStatus SendPointCollectionCommand()
        {
            return IwStatus.IW_SUCCESS;
        }

        public EditSymmetryPlaneCmd GetCommand()
        {
            return editSymmetryPlaneCmd;
        }

        /// <summary>
        /// While true, OnCommandPropChange ignores property changes, so writes this mode makes to
        /// editSymmetryPlaneCmd itself are not applied a second time.
        /// </summary>
        private bool disableUpdate = false;
        private SymmetryPlanePickType lastPickType = SymmetryPlanePickType.None;
        #endregion

        #region Public Methods

        public override void Accept()
        {
            Global.CommandModeController.PopCommandMode(false, false);
            SubDObject.Invalidate(ValidationTypes.None);
            GlobalCore.UICallback.RepaintMainWindow();
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// True from the first gizmo callback of a drag until MouseUp, so BeginTransform runs once
        /// per drag.
        /// </summary>
        private bool MouseButtonHeldOnGizmo { get; set; }
        /// <summary>
        /// Callback handed to the TransformGizmo in CreateGizmos. The gizmo's LocalPlacement and
        /// NodePlacement go to UpdateTransform; executeTransform forces BeginTransform again even
        /// mid-drag.
        /// </summary>
        public void UpdateSymmetryPlaneGizmo(object node, TransformGizmo gizmo, bool executeTransform)
        {
            if (MouseButtonHeldOnGizmo == false || executeTransform == true)
            {
                BeginTransform();
                MouseButtonHeldOnGizmo = true;
            }
            UpdateTransform(gizmo.LocalPlacement, gizmo.NodePlacement);
            SnapVertices();
            SubDObject.Invalidate(ValidationTypes.None);
        }

        /// <summary>
        /// Lifts the reference-geometry constraint for the duration of a gizmo drag; EndTransform,
        /// called from MouseUp, sets it back.
        /// </summary>
        public void BeginTransform()
        {
            SubDExec.IsConstrainedToReferenceGeometry = false;
        }
        public void EndTransform()
        {
            SubDExec.IsConstrainedToReferenceGeometry = true;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// After new symmetry plane is set - update the polygon vertices
        /// </summary>
        public void SnapVertices()
        {
            // Every control-mesh vertex flagged IsOnAnySymmetryPlane goes into the map with a zero
            // vector, and the map is passed to SnapVerticesToReferenceOrSymmetryPlane; vertices
            // off the planes are left out. With no such vertices the map is empty.
            IwTArray<IwPolyVertex> vertices = SubDObject.SubDExec.ControlMesh.GetPolyVertices();
            Dictionary<IwPolyVertex, IwVector3d> pvDict = new();

            foreach (IwPolyVertex pv in vertices)
            {
                if (pv.IsOnAnySymmetryPlane)
                {
                    pvDict.Add(pv, IwVector3d.Zero);
                }
            }

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(pvDict);
        }

        /// <summary>
        /// Handles property-grid edits: the command's transform becomes SubDExec.SymmetryPlane as
        /// is, and the gizmo and vertices are resnapped only once gizmos exist.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (disableUpdate == false)
            {
                IwAxis2Placement currentTransform = editSymmetryPlaneCmd.GetTransform();
                SubDExec.SymmetryPlane = currentTransform;
                if (gizmosInit == true)
                {
                    SnapGizmoToSymmetryPlane();
                    SnapVertices();
                }
                SubDObject.Invalidate(ValidationTypes.None);
                Global.RepaintAllViews();
                // Compares against lastPickType and clears the picked points when the command's
                // pick type differs from it.
                if (lastPickType != editSymmetryPlaneCmd.PickType)
                {
                    SelectedPoints.ReSet();
                }
            }
        }

        /// <summary>
        /// Applies a gizmo move: deltaTransform applied to gizmoNodePlacement yields transHD, whose
        /// origin and Euler angles are written to the command, each angle passed through
        /// IwMath.SnapAndTruncate first.
        /// </summary>
        public void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement gizmoNodePlacement)
        {
            IwAxis2Placement gizmo2Placement = new(deltaTransform);
            IwAxis2Placement transHD = new(false);
            deltaTransform.TransformAxis2Placement(gizmoNodePlacement, ref transHD);
            // Guards the six property writes so OnCommandPropChange does not apply them; the
            // finally block clears the flag even if a setter throws, otherwise later property-grid
            // edits would be ignored.
            disableUpdate = true;
            try
            {
                editSymmetryPlaneCmd.XOrigin = new Distance(transHD.Origin.x);
                editSymmetryPlaneCmd.YOrigin = new Distance(transHD.Origin.y);
                editSymmetryPlaneCmd.ZOrigin = new Distance(transHD.Origin.z);
                transHD.DecomposeToAngles(out double angleX, out double angleY, out double angleZ);
                angleX = IwMath.SnapAndTruncate(angleX);
                angleY = IwMath.SnapAndTruncate(angleY);
                angleZ = IwMath.SnapAndTruncate(angleZ);
                editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.Radians, angleX);
                editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.Radians, angleY);
                editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.Radians, angleZ);
            }
            finally
            {
                disableUpdate = false;
            }
            // SymmetryPlane gets transHD mapped through the inverse of SubDObject.NodePlacement,
            // undoing the node mapping that SnapGizmoToSymmetryPlane applies when placing the
            // gizmo.
            IwAxis2Placement transformMatrix = SubDObject.NodePlacement.Invert();
            IwAxis2Placement localPlacement = transHD.TransformAxis2PlacementWithScale(transformMatrix);
            SubDExec.SymmetryPlane = localPlacement;
            SnapVertices();
            SubDObject.Invalidate(ValidationTypes.None);
            Global.RepaintAllViews();
        }

        public override void CreateGizmos()
        {
            gizmosInit = true;
            // The gizmo reports drags through UpdateSymmetryPlaneGizmo; scale display is turned
            // off and it starts on the current plane.
            SymmetryPlaneGizmo = new TransformGizmo("SymmetryPlane", Global.OpenContext.GizmoObjContainer, SubDObject, this, UpdateSymmetryPlaneGizmo, null);
            SymmetryPlaneGizmo.displayScale = false;
            SymmetryPlaneGizmo.AngleLockDivide = 1.0;
            SnapGizmoToSymmetryPlane();
        }

        /// <summary>
        /// Does nothing before CreateGizmos. Places the gizmo on SymmetryPlane transformed by the
        /// SubD object's node placement.
        /// </summary>
        public void SnapGizmoToSymmetryPlane()
        {
            if (SymmetryPlaneGizmo != null)
            {
                IwAxis2Placement nodePlacement = SubDObject.NodePlacement;
                IwAxis2Placement globalScaled = SubDObject.SubDExec.SymmetryPlane.TransformAxis2PlacementWithScale(nodePlacement);
                SymmetryPlaneGizmo.LocalPlacement = globalScaled;
            }
        }

        /// <summary>
        /// Left clicks reach the gizmo first and stop there when a gizmo part is hit. Otherwise
        /// PickType decides: Origin moves the origin to the first picked point, ZAxis needs two
        /// points and XYPlane three to build a new orientation, and a click with too few points
        /// adds a vertex pick. Example for ZAxis: a move puts the hover hit in slot 0, a click adds
        /// slot 1, moves overwrite slot 1, and the next click builds the axis from slot 0 to slot
        /// 1.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData eventArgs = mData;
            MouseIsDown = true;
            if (eventArgs.LeftButton)
            {
                if (gizmosInit == true)
                {
                    Global.OpenContext.GizmoObjContainer.OnBegin(eventArgs.X, eventArgs.Y);
                    if (SymmetryPlaneGizmo.IsAnythingInGizmoSelected() == true)
                    {
                        return;
                    }
                }

                IwAxis2Placement transformMatrix = SubDObject.NodePlacement.Invert();
                if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.None)
                {
                }
                else if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.Origin)
                {
                    // The pick is mapped into the SubD object's frame by the inverse node
                    // placement. These writes are not wrapped in disableUpdate, so each one runs
                    // OnCommandPropChange, which moves the plane.
                    IwVector3d newOrigin = transformMatrix.TransformPoint(SelectedPoints[0].ClosestPointOnObject);
                    editSymmetryPlaneCmd.XOrigin = new Distance(newOrigin.x);
                    editSymmetryPlaneCmd.YOrigin = new Distance(newOrigin.y);
                    editSymmetryPlaneCmd.ZOrigin = new Distance(newOrigin.z);
                    SelectedPoints.ReSet();
                }
                else if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.ZAxis && SelectedPoints.Size >= 2)
                {
                    // The direction from the first to the second pick and the current plane X axis
                    // go through MakeUnitOrthoVectors; its second and third outputs become the new
                    // frame's axes and the origin is kept.
                    IwVector3d XVec = transformMatrix.TransformPoint(SelectedPoints[1].ClosestPointOnObject) - transformMatrix.TransformPoint(SelectedPoints[0].ClosestPointOnObject);
                    IwVector3d YVec = default, ZVec = default;
                    XVec.MakeUnitOrthoVectors(SubDExec.SymmetryPlane.XAxis, out XVec, out YVec, out ZVec);
                    IwAxis2Placement newPlacement = new(
                        SubDExec.SymmetryPlane.Origin,
                        YVec,
                        ZVec);
                    newPlacement.DecomposeToAngles(out var angleX, out var angleY, out var angleZ);
                    disableUpdate = true;
                    try
                    {
                        editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.Radians, angleX);
                        editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.Radians, angleY);
                        editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.Radians, angleZ);
                    }
                    finally
                    {
                        disableUpdate = false;
                    }
                    // No inverse node mapping here: the picked points were already mapped when the
                    // vectors were built.
                    IwAxis2Placement localPlacement = newPlacement;
                    SubDExec.SymmetryPlane = localPlacement;
                    SnapVertices();
                    SubDObject.Invalidate(ValidationTypes.None);
                    Global.RepaintAllViews();
                    SelectedPoints.ReSet();
                }
                else if (editSymmetryPlaneCmd.PickType == SymmetryPlanePickType.XYPlane && SelectedPoints.Size >= 3)
                {
                    // XYPlane uses the directions from the first pick to the second and third,
                    // orthogonalised together; the origin is kept as for ZAxis.
                    IwVector3d XVec = transformMatrix.TransformPoint(SelectedPoints[1].ClosestPointOnObject) - transformMatrix.TransformPoint(SelectedPoints[0].ClosestPointOnObject);
                    IwVector3d ZVec = transformMatrix.TransformPoint(SelectedPoints[2].ClosestPointOnObject) - transformMatrix.TransformPoint(SelectedPoints[0].ClosestPointOnObject);
                    IwVector3d YVec = default;
                    XVec.MakeUnitOrthoVectors(ZVec, out XVec, out ZVec, out YVec);
                    IwAxis2Placement newPlacement = new(
                        SubDExec.SymmetryPlane.Origin,
                        XVec,
                        ZVec);
                    newPlacement.DecomposeToAngles(out var angleX, out var angleY, out var angleZ);
                    disableUpdate = true;
                    try
                    {
                        editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.Radians, angleX);
                        editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.Radians, angleY);
                        editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.Radians, angleZ);
                    }
                    finally
                    {
                        disableUpdate = false;
                    }
                    IwAxis2Placement localPlacement = newPlacement;
                    SubDExec.SymmetryPlane = localPlacement;
                    SnapVertices();
                    SubDObject.Invalidate(ValidationTypes.None);
                    Global.RepaintAllViews();
                    SelectedPoints.ReSet();
                }
                else
                {
                    // Reached when a ZAxis or XYPlane pick still lacks points, or for any other
                    // pick type: adds a fresh vertex pick at the cursor, which later MouseMove
                    // calls overwrite as the hover point.
                    IwSelectionType selectionType = IwSelectionType.ExistingObjects;
                    IwSelectedPoint selectedPoint = Selection.PickPoint(eventArgs.X, eventArgs.Y, IwSubObjectFilterType.Vertex, selectionType, Global.ActiveViewport);
                    SelectedPoints.Add(selectedPoint);
                }
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwMouseData eventArgs = mData;

            // An active gizmo gets the move first; while a gizmo part is selected the vertex hover
            // pick is skipped.
            if (gizmosInit)
            {
                double currentScale = 1.0;
                currentScale = 1.0 - IwMath.ComputeBlend(currentScale, 2, 1.0, 1.0);
                if (SymmetryPlaneGizmo != null)
                {
                    Global.OpenContext.GizmoObjContainer.ActiveChild = SymmetryPlaneGizmo;
                    Global.OpenContext.GizmoObjContainer.OnMove(eventArgs.X, eventArgs.Y, currentScale);
                    if (SymmetryPlaneGizmo.IsAnythingInGizmoSelected() == true)
                    {
                        return;
                    }
                }
            }

            IwSelectionType selectionType = IwSelectionType.ExistingObjects;

            // Clear any previous highlight
            Global.ClearSelectionHits();
            if (editSymmetryPlaneCmd.PickType != SymmetryPlanePickType.None)
            {
                IwSelectedPoint hitPoint = Selection.PickPoint(eventArgs.X, eventArgs.Y, IwSubObjectFilterType.Vertex, selectionType, Global.ActiveViewport);

                // The first hover adds an entry; later moves overwrite the last entry, so the
                // newest slot tracks the cursor until MouseDown adds another.
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(hitPoint);
                }
                else
                {
                    SelectedPoints[SelectedPoints.Size - 1] = hitPoint;
                }
            }
            Global.RepaintAllViews();
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Clearing the flag makes the next gizmo callback call BeginTransform again;
            // EndTransform restores the reference constraint.
            MouseButtonHeldOnGizmo = false;
            if (gizmosInit)
            {
                Global.OpenContext.GizmoObjContainer.OnEnd();
                EndTransform();
            }

            _ = Global.OpenContext.GizmoObjContainer.ActiveGizmo;
        }
        #endregion

        #region Mode Stack Management

        /// <summary>
        /// disableUpdate stays true while the command is seeded from the current plane, so the
        /// PropertyChanged handler, already subscribed, ignores those writes. The plane is kept for
        /// cancel, and gizmos are created only once across re-entries.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            GlobalCore.UICallback.CanAcceptCommand(false);
            disableUpdate = true;
            originalSymmetryPlane = SubDObject.SubDExec.SymmetryPlane;
            CommandExecutionCount = 0;

            if (gizmosInit == false)
            {
                CreateGizmos();
            }

            editSymmetryPlaneCmd = new EditSymmetryPlaneCmd(SubDExec);
            editSymmetryPlaneCmd.PropertyChanged += OnCommandPropChange;
            editSymmetryPlaneCmd.XOrigin = new Distance(originalSymmetryPlane.Origin.x);
            editSymmetryPlaneCmd.YOrigin = new Distance(originalSymmetryPlane.Origin.y);
            editSymmetryPlaneCmd.ZOrigin = new Distance(originalSymmetryPlane.Origin.z);
            originalSymmetryPlane.DecomposeToAngles(out var angleX, out var angleY, out var angleZ);
            editSymmetryPlaneCmd.XRotate = new Angle(AngleUnits.Radians, angleX);
            editSymmetryPlaneCmd.YRotate = new Angle(AngleUnits.Radians, angleY);
            editSymmetryPlaneCmd.ZRotate = new Angle(AngleUnits.Radians, angleZ);

            GlobalCore.UICallback.SetPropertyGridObject(editSymmetryPlaneCmd);
            disableUpdate = false;
            editSymmetryPlaneCmd.Send();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Removes gizmos, restores the plane captured at BeginMode if cancelled, then snaps
        /// vertices to whichever plane remains.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            DeleteGizmos();
            if (cancelCommand == true)
            {
                SubDObject.SubDExec.SymmetryPlane = originalSymmetryPlane;
            }

            SnapVertices();
            SubDObject.Invalidate(ValidationTypes.None);
            Global.RepaintAllViews();
        }

        public override void PauseMode()
        {
            base.PauseMode();
        }

        #endregion

        #region Rendering

        /// <summary>
        /// The help text appears only in the active viewport; the plane is drawn in every viewport
        /// rendered.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            base.Render(viewport);

            if (viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(
                                                    new string[] { "Right Click to Accept" },
                                                    5, 30,
                                                    Global.PlatformSettings.TextColor);
            }
            VPGASymmetryCmdMode.DrawSymmetryPlane(SubDObject, viewport);
        }

        #endregion

        #region ToString        
        public override string ToString()
        {
            return "Symmetry Command";
        }
        #endregion

        public override bool HasCommandFocusLocked()
        {
            return true;
        }
    }
}
