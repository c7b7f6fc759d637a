/*
 * Builds a face selection from groups of seed faces handled by FaceGroupWithAngleCmd. BeginMode
 * seeds the first group with the faces already selected and their averaged normal, then sends. A
 * plain left click clears all groups before adding one for the clicked face, Shift adds a group,
 * and Ctrl adds one whose flag is true. Each SendCommand sets the selection mode from the modifier
 * keys last captured by SetSelectionFilters, sends, and reports a selection change to the mesh.
 * Backspace drops the newest group, and any property change on the command resends it.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
    public class VPGAFaceGroupWithAngleCmdMode : VPGASubDPointCollectionCmdMode
    {
        public FaceGroupWithAngleCmd faceGAObject;
        /// <summary>
        /// Modifier state captured by the last SetSelectionFilters call and read by SendCommand and
        /// MouseDown.
        /// </summary>
        bool shiftDown;
        bool ctrlDown;
        IwTArray<IwPolyFace> alreadySelectedFaces;
        public VPGAFaceGroupWithAngleCmdMode()
        {
        }
        /// <summary>
        /// Shift wins over Ctrl, so holding both gives Add. The mesh notification and invalidation
        /// run even when faceGAObject is null.
        /// </summary>
        public override void SendCommand()
        {
            if (faceGAObject != null)
            {
                if (shiftDown)
                    faceGAObject.selMode = FaceGroupWithAngleCmd.SelectionMode.Add;
                else if (ctrlDown)
                    faceGAObject.selMode = FaceGroupWithAngleCmd.SelectionMode.Remove;
                else
                    faceGAObject.selMode = FaceGroupWithAngleCmd.SelectionMode.Replace;
                faceGAObject.Send();
            }

            SubDExec.OnMeshModified(GeomOperationTypes.Set_Current_Selection);
            SubDObject.Invalidate(ValidationTypes.Geometry_Changes_SubD);
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Every key press refreshes the modifiers. Backspace is read from the native key state
        /// rather than the event, and removes the newest group only if one exists before resending.
        /// </summary>
        public override void KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            SetSelectionFilters();
            if (NativeMethods.IsKeyDown(WindowsKey.BackSpace))
            {
                if(faceGAObject.selGroups.Size > 0)
                    faceGAObject.selGroups.RemoveLast();
                SendCommand();
            }
        }

        public void SetSelectionFilters()
        {
            ctrlDown = NativeMethods.IsKeyDown(WindowsKey.Ctrl);
            shiftDown = NativeMethods.IsKeyDown(WindowsKey.Shift);
        }

        /// <summary>
        /// Attached in BeginMode, so any property edit resends the command using the current
        /// modifier keys.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            SendCommand();
        }
        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;
            IwSubObjectFilterType currentFilter = IwSubObjectFilterType.PolyFace;
            IwSelectionType selType = IwSelectionType.Drawing;
            Global.ClearSelectionHits();
            // Hover picking always targets faces in the drawing and keeps a single entry at index
            // 0.
            IwSelectedPoint pickPnt = Selection.PickPoint(mouseData.X, mouseData.Y, currentFilter, selType, Global.ActiveViewport);

            if (SelectedPoints.Size == 0)
                SelectedPoints.Add(pickPnt);
            else
                SelectedPoints[0] = pickPnt;
            Global.RepaintAllViews();
        }
        
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;
            IwSubObjectFilterType currentFilter = IwSubObjectFilterType.PolyFace;
            SetSelectionFilters();
            if (mouseData.RightButton)//commit
            {
                Accept();
                return;
            }
            else if(!shiftDown && !ctrlDown)
                faceGAObject.selGroups.ReSet();
            MouseIsDown = true;
            // MouseMove in this class keeps at most one point, so this check normally passes.
            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;
                IwSelectionType selType = IwSelectionType.Drawing;
                if (SubDObject.ReferenceGeometry != null)
                {
                    selType = IwSelectionType.Reference_Geometry;
                }
                var subObjSelPnt = Selection.PickPoint(mouseData.X, mouseData.Y, currentFilter, selType, Global.ActiveViewport);
                var hitElem = subObjSelPnt.subObjectHit as IwPolyFace;
                if (hitElem != null)
                {
                    // The new group is seeded with the clicked face's normal, and its flag is true
                    // when Ctrl is held. The face's ID is also added to the current selection
                    // before sending.
                    var norm = hitElem.GetNormal();
                    if(ctrlDown)
                        faceGAObject.selGroups.Add(new FaceGroupWithAngleCmd.SelectionGroup(norm, hitElem, true));
                    else
                        faceGAObject.selGroups.Add(new FaceGroupWithAngleCmd.SelectionGroup(norm, hitElem, false));
                    SubDObject.SubDExec.CurrentSelection.Add(hitElem.UniqueId);
                    (SubDObject.SubDExec.CurrentSelection as PolyFaceSelection).GetSelectedFaces();
                    SendCommand();
                }
                
                SubDExec.Invalidate(ValidationTypes.Geometry_Changes_SubD);
                Global.RepaintAllViews();
            }
        }
        
        /// <summary>
        /// Adds the face to a copy of the current selection and sends it as a SelectionCmd instead
        /// of changing the live selection in place.
        /// </summary>
        public void AddToSelection(Teltazo.SolidsSharp.Polygon.IwPolyFace face)
        {
            int id = face.UniqueId;
            AbstractTopologySelection currentSel = SubDObject.SubDExec.CurrentSelection.Copy();
            currentSel.Add(id);
            SendSelection(currentSel);
        }

        protected void SendSelection(AbstractTopologySelection selection)
        {
            new SelectionCmd(SubDObject.SubDExec, selection).Send();
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            alreadySelectedFaces = new IwTArray<IwPolyFace>();
            var facesSel = (SubDObject.SubDExec.CurrentSelection as PolyFaceSelection).GetSelectedFaces();
            faceGAObject = new FaceGroupWithAngleCmd(SubDExec);
            faceGAObject.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
            var norm = new IwVector3d(0, 0, 0);
            // Averages the selected faces' normals by summing them and dividing by the count. For
            // example, (0,0,1) and (1,0,0) give (0.5,0,0.5), which is not unit length.
            foreach (var alreadyFace in facesSel)
                norm += alreadyFace.GetNormal();
            norm /= facesSel.Size;
            faceGAObject.selGroups.Add(new FaceGroupWithAngleCmd.SelectionGroup(norm, facesSel, false));
            SendCommand();
            GlobalFramework.UICallback.SetPropertyGridObject(faceGAObject);
            // Besides the selection change, the mesh is notified of the expand-edge, angle-limit
            // and stop-at-sharp-edge settings.
            SubDExec.OnMeshModified(GeomOperationTypes.Set_Current_Selection | GeomOperationTypes.Set_Expand_Edge | GeomOperationTypes.Set_Expand_Edge_Angle_Limit | GeomOperationTypes.Set_Stop_At_Sharp_Edge);
            SubDObject.Invalidate(ValidationTypes.Geometry_Changes_SubD);
            GlobalFramework.UICallback.RepaintMainWindow();
        }
    }
}
