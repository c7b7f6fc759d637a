/*
 * Runs an interactive face-grouping-by-angle command on a SubD control mesh. BeginMode creates a
 * FaceGroupWithAngleCmd, seeds it with one selection group built from the faces already selected,
 * and sends it. After that, clicks add groups for picked faces, Backspace removes the last group,
 * and property-grid edits resend the command. Every send picks Add, Subtract or Default mode from
 * the Shift and Ctrl state last captured by SetSelectionFilters, then refreshes the mesh and
 * repaints. BeginMode must run before the mouse and key handlers, because they dereference
 * faceGAObject.
 */
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Styling;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CommandModes {
    /// <summary>
    /// CommandModes
    /// </summary>
    public class VPGAFaceGroupWithAngleCmdMode : VPGASubDPointCollectionCmdMode {
        /// <summary>
        /// _command
        /// </summary>
        public FaceGroupWithAngleCmd faceGAObject;
        SolidsSharp.Core.IwTArray<IwPolyFace> alreadySelectedFaces; // This is the entire set of selected faces which is used to reference what the group begins with.
        /// <summary>
        /// Set only by SetSelectionFilters, on key down and mouse down. A send made later uses
        /// these stored values, not the live key state.
        /// </summary>
        bool shiftDown;
        bool ctrlDown;

        /// <summary>
        /// VPGAFaceGroupWithAngleCmdMode
        /// </summary>
        public VPGAFaceGroupWithAngleCmdMode() {
        }

        /// <summary>
        /// SendPointCollectionCommand
        /// </summary>
        /// <returns></returns>
        public override IwStatus SendPointCollectionCommand() {
            // Before BeginMode creates the command, a call here still notifies the mesh,
            // invalidates and repaints.
            if (faceGAObject != null) {
                // Shift is tested first, so holding Shift and Ctrl together gives Add.
                if (shiftDown) {
                    faceGAObject.selMode = FaceGroupWithAngleCmd.SelectionMode.Add;
                } else if (ctrlDown) {
                    faceGAObject.selMode = FaceGroupWithAngleCmd.SelectionMode.Subtract;
                } else {
                    faceGAObject.selMode = FaceGroupWithAngleCmd.SelectionMode.Default;
                }
                faceGAObject.Send();
            }
            SubDExec.OnMeshModified(GeomOperationTypes.Topology);
            SubDObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
            GlobalCore.UICallback.RepaintMainWindow();

            return IwStatus.Success;
        }

        /// <summary>
        /// KeyDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void KeyDown(object sender, KeyEventArgs e) {
            SetSelectionFilters();
            // The key is read through NativeMethods, not from e. With no groups left, this just
            // resends the current command.
            if (NativeMethods.IsKeyDown(WindowsKey.Back)) {
                if (faceGAObject.selGroups.Size > 0) {
                    faceGAObject.selGroups.RemoveLast();
                }
                SendPointCollectionCommand();
            }
        }

        public override void SetSelectionFilters() {
            ctrlDown = NativeMethods.IsKeyDown(WindowsKey.ControlKey);
            shiftDown = NativeMethods.IsKeyDown(WindowsKey.ShiftKey);
        }

        /// <summary>
        /// Subscribed in BeginMode, so any property change rebuilds the whole result from
        /// selGroups.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
            SendPointCollectionCommand();
        }
        /// <summary>
        /// MouseMove
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="mData"></param>
        public override void MouseMove(object sender, IwMouseData mData) {
            IwMouseData thisMouseData = mData;
            Global.ClearSelectionHits();

            // Hovering picks only faces on existing objects. SelectedPoints keeps a single entry:
            // the first move adds it, and later moves overwrite slot 0.
            IwSelectedPoint selPoint = Selection.PickPoint(thisMouseData.X, thisMouseData.Y, IwSubObjectFilterType.Face, IwSelectionType.ExistingObjects, Global.ActiveViewport);
            if (SelectedPoints.Size == 0) {
                SelectedPoints.Add(selPoint);
            } else {
                SelectedPoints[0] = selPoint;
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// MouseDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="mData"></param>
        public override void MouseDown(object sender, IwMouseData mData) {
            IwMouseData mMouseData = mData;
            IwSubObjectFilterType SelectionFilter = IwSubObjectFilterType.Face;
            SetSelectionFilters();
            // A right click accepts, which pops this command mode, before any group is reset.
            if (mMouseData.RightButton) {
                Accept();
                return;
            }

            // A plain click clears every group, including the seed group from BeginMode, so the
            // result restarts from the clicked face alone.
            if (!shiftDown && !ctrlDown) { // Because we use shift-click to multi-select.
                faceGAObject.selGroups.ReSet();
            }

            MouseIsDown = true;

            IwSelectionType selType = IwSelectionType.ExistingObjects;
            // When reference geometry is present, picking targets it instead of the existing
            // objects.
            if (SubDObject.ReferenceGeometry != null) {
                selType = IwSelectionType.ReferenceGeometry;
            }

            // Hover keeps SelectedPoints at one entry, so this test normally passes on every
            // click.
            if (SelectedPoints.Size < 2) {
                FirstPoint = false;

                IwSelectedPoint selPoint = Selection.PickPoint(mMouseData.X, mMouseData.Y, SelectionFilter, selType, Global.ActiveViewport);
                IwPolyFace localFace = selPoint.SubObjectHit as IwPolyFace;
                if (localFace != null) {
                    IwVector3d localNormal = localFace.GetNormal();

                    // The last SelectionGroup argument is true only while Ctrl is held, which
                    // matches the Subtract mode chosen in SendPointCollectionCommand.
                    if (ctrlDown) {
                        // This is required to enable control clicking since it resets the group in this command.
                        faceGAObject.selGroups.Add(new FaceGroupWithAngleCmd.SelectionGroup(localNormal, localFace, true));
                    } else {
                        faceGAObject.selGroups.Add(new FaceGroupWithAngleCmd.SelectionGroup(localNormal, localFace, false));
                    }

                    // The face id goes straight into the live selection, not through a
                    // SelectionCmd as AddToSelection does.
                    SubDObject.SubDExec.CurrentSelection.Add(localFace.UniqueId);
                    (SubDObject.SubDExec.CurrentSelection as PolyFaceSelection).GetSelectedFaces(); // populates the selectedFaces
                    SendPointCollectionCommand();
                }

                SubDExec.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Works on a copy of the current selection, so the live selection changes only when the
        /// SelectionCmd is sent.
        /// </summary>
        public void AddToSelection(IwPolyFace face) {
            int selectionId = face.UniqueId;

            AbstractTopologySelection selection = SubDObject.SubDExec.CurrentSelection.Copy();
            selection.Add(selectionId);
            SendSelection(selection);
        }

        /// <summary>
        /// SendSelection
        /// </summary>
        /// <param name="selection"></param>
        protected void SendSelection(AbstractTopologySelection selection) {
            SelectionCmd selCmd = new SelectionCmd(SubDObject.SubDExec, selection);
            selCmd.Send();
        }

        /// <summary>
        /// BeginMode
        /// </summary>
        /// <param name="workingCommand"></param>
        public override void BeginMode(CommandWithParameters workingCommand) {
            alreadySelectedFaces = new SolidsSharp.Core.IwTArray<IwPolyFace>();

            PolyFaceSelection pfSel = SubDObject.SubDExec.CurrentSelection as PolyFaceSelection;
            IwTArray<IwPolyFace> initialSelectedFaces = pfSel.GetSelectedFaces(); // This is just a ref anyway b/c picking has occurred, so bugs may arise where
            // the nature of face group assumes all selected faces are grouped properly.

            faceGAObject = new FaceGroupWithAngleCmd(SubDExec);
            // Subscribed before the first send, so later property edits resend the command
            // automatically.
            faceGAObject.PropertyChanged += OnCommandPropChange;

            // The group normal is the plain average and is not unitized. For example, normals
            // (0,0,1) and (1,0,0) give (0.5,0,0.5).
            IwVector3d groupNormal = new IwVector3d(0, 0, 0);
            foreach (IwPolyFace face in initialSelectedFaces) {
                groupNormal += face.GetNormal();
            }
            groupNormal /= initialSelectedFaces.Size;
            faceGAObject.selGroups.Add(new FaceGroupWithAngleCmd.SelectionGroup(groupNormal, initialSelectedFaces, false));

            // shiftDown and ctrlDown have not been captured yet, so this first send normally uses
            // Default mode.
            SendPointCollectionCommand();

            // This line ensures that the PropertyGrid uses the active command rather an inactive
            // command that was previously cached.
            GlobalCore.UICallback.SetPropertyGridObject(faceGAObject);
            // Geometry is flagged here along with Topology, unlike a normal send, which flags only
            // Topology.
            SubDExec.OnMeshModified(GeomOperationTypes.Topology | GeomOperationTypes.Geometry);
            SubDObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
            GlobalCore.UICallback.RepaintMainWindow();
        }
    }
}
