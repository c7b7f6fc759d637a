/*
 * Shows the face groups of the subdivision object being edited as a checkable, renamable list in a
 * floating window. Groups are keyed by face material ID, and their names live in the object's
 * boundaryToNameMap, so the list is rebuilt from that map each time. Reading Subd always fetches
 * the current editing object and hooks its selection-changed event, which keeps the define and
 * clear buttons matched to the current face selection. The add, delete and clear methods prune the
 * map against the material IDs found on the control mesh and the reference mesh, then redraw the
 * list. Checking an item hides its faces, and selecting an item selects its faces.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.Images;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace SolidWorksImporter
{
    public class UIBoundarySelection : FloatingWindow
    {
        System.ComponentModel.IContainer components;

        /// <summary>
        /// Every read has a side effect: it calls ManageSelectionChangedCallback, so any member
        /// that reads Subd also makes sure the button-state handler is attached to the current
        /// object.
        /// </summary>
        private Teltazo.VPGATopLevelObjects.VPGASubDObject Subd
        {
            get
            {
                VPGASubDObject subd = Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject
                    as VPGASubDObject;
                ManageSelectionChangedCallback(subd);
                return subd;
            }
        }

        /// <summary>
        /// Node number of the last object whose SelectionChanged event was hooked; -1 means none
        /// has been hooked yet.
        /// </summary>
        int m_lastSubDID = -1;

        public void ManageSelectionChangedCallback(VPGASubDObject subd)
        {
            if (subd == null)
            {
                return;
            }

            // Hooks only when the editing object's node number differs from the last one seen, so
            // repeated reads of Subd don't re-register on every access.
            if (m_lastSubDID == -1 || m_lastSubDID != subd.NodeNumber)
            {
                m_lastSubDID = subd.NodeNumber;
                // Removing before adding keeps EnableBoundaryCommands attached at most once to
                // this SubDExec, even if the same one is seen again after the stored node number
                // changed.
                subd.SubDExec.SelectionChanged -= EnableBoundaryCommands;
                subd.SubDExec.SelectionChanged += EnableBoundaryCommands;
            }
        }

        public override void InitializeOnShow()
        {
            ManageSelectionChangedCallback(
                Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject as VPGASubDObject);
            // The callback is hooked before the list is built, so UpdateForm's call to
            // EnableBoundaryCommands already sees the current selection.
            InitializeWithBoundaries();
        }

        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode();
            }
        }

        /// <summary>
        /// Returns null when there is no subdivision object or it has no map; otherwise it returns
        /// the object's own dictionary, so edits here change the stored names directly.
        /// </summary>
        Dictionary<int, string> BoundaryToIdMap
        {
            get
            {
                if (Subd == null || Subd.boundaryToNameMap == null)
                    return null;
                return Subd.boundaryToNameMap;
            }
        }

        public UIBoundarySelection(CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            InitializeComponent();
            this.Text = CommandStrings.UI_BoundaryTools;
            AddTransparentControlsAndSendControlToBack();
            this.MouseClick += new MouseEventHandler(FormMouseClick);
        }

        /// <summary>
        /// Overlays placed at the same spots and sizes as the define and clear buttons; they carry
        /// the tooltips while those buttons are disabled and sent behind them.
        /// </summary>
        private TransparentControl tp1, tp2;

        void AddTransparentControlsAndSendControlToBack()
        {
            tp1 = new TransparentControl();
            tp2 = new TransparentControl();
            tp1.Location = new Point(7, 6);
            tp1.Size = new Size(35, 35);
            tp2.Location = new Point(47, 6);
            tp2.Size = new Size(35, 35);

            this.Controls.Add(tp1);
            this.Controls.Add(tp2);

            // Sending the buttons back puts the overlays on top, because a disabled WinForms
            // control shows no tooltip of its own.
            DefineBoundaryRButton.SendToBack();
            ClearSelectedBoundaryButton.SendToBack();
            AddToolTips();
        }

        void AddToolTips()
        {
            IwToolTip toolTip = new IwToolTip();
            toolTip.ShowAlways = true;
            toolTip.SetToolTip(tp1, CommandStrings.UISubDApp_Tip_DefineBoundary);
            toolTip.SetToolTip(tp2, CommandStrings.UISubDApp_Tip_ClearSelectedBoundary);
            toolTip.SetToolTip(DefineBoundaryRButton, CommandStrings.UISubDApp_Tip_DefineBoundary);
            toolTip.SetToolTip(ClearSelectedBoundaryButton, CommandStrings.UISubDApp_Tip_ClearSelectedBoundary);
            toolTip.SetToolTip(ClearAllBoundaryButton, CommandStrings.UISubDApp_Tip_CLearAllBoundary);
        }

        void FormMouseClick(object sender, MouseEventArgs e)
        {
            // A click on the form's background takes focus away from any child control, such as
            // the list.
            this.ActiveControl = null;
        }

        /// <summary>
        /// Refreshes button states, then rebuilds the list with one item per map entry in the
        /// dictionary's order; each item's Tag holds the material ID, which the check, select and
        /// rename handlers cast back to int.
        /// </summary>
        void UpdateForm()
        {
            EnableBoundaryCommands();

            BoundaryListView.Items.Clear();
            if (BoundaryToIdMap == null)
                return;

            for (int i = 0; i < BoundaryToIdMap.Count; i++)
            {
                KeyValuePair<int, string> map = BoundaryToIdMap.ElementAt(i);

                ListViewItem item = new ListViewItem(map.Value);
                item.Tag = map.Key;

                BoundaryListView.Items.Add(item);
            }
        }

        public void DeleteBoundaryUpdate(bool deleteAll)
        {
            // Clearing all delegates pruning to ClearLists, which keeps only IDs used by the
            // reference mesh.
            if (deleteAll == true)
            {
                ClearLists();
                UpdateForm();
                return;
            }

            var polyFaces = Subd.SubDExec.ControlMesh.GetPolyFaces();
            IwTArray<int> materialIDs = new IwTArray<int>();
            IwTArray<int> unusedKeys = new IwTArray<int>();

            // Only positive material IDs count as in use here, and the reference mesh is not
            // consulted, so an entry for ID 0 is removed as well.
            for (int i = 0; i < polyFaces.Size; i++)
            {
                IwPolyFace face = polyFaces[i];
                if(face.MaterialID > 0)
                {
                    materialIDs.AddUnique(face.MaterialID);
                }
            }

            // Unused keys are gathered first and removed afterwards, because removing during this
            // index-based walk would shift the later entries.
            for (int i = 0; i < BoundaryToIdMap.Count; i++)
            {
                KeyValuePair<int, string> map = BoundaryToIdMap.ElementAt(i);
                if(!materialIDs.Contains(map.Key))
                {
                    unusedKeys.AddUnique(map.Key);
                }
            }

            for (int i = 0; i < unusedKeys.Size; i++)
            {
                BoundaryToIdMap.Remove(unusedKeys[i]);
            }

            UpdateForm();
        }

        public void AddBoundaryUpdate()
        {
            var polyFaces = Subd.SubDExec.ControlMesh.GetPolyFaces();
            IwTArray<int> materialIDs = new IwTArray<int>();

            // Each non-negative material ID on the control mesh is marked in use and given a
            // default name if it has none yet, e.g. ID 4 becomes the FaceGroup label followed by "
            // 4".
            for (int i = 0; i < polyFaces.Size; i++)
            {
                IwPolyFace face = polyFaces[i];
                if (face.MaterialID >= 0)
                {
                    materialIDs.AddUnique(face.MaterialID);
                    if (!BoundaryToIdMap.ContainsKey(face.MaterialID))
                        BoundaryToIdMap.Add(face.MaterialID, CommandLabels.FaceGroup + " " + face.MaterialID.ToString());
                }
            }

            // IDs on the reference mesh also count as in use, so their entries are kept even when
            // no control face carries them.
            if (Subd != null && Subd.ReferenceGeometry != null)
            {
                IwMesh mesh = (Subd.ReferenceGeometry as VPGAMeshObject).Mesh;
                for (int i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    materialIDs.AddUnique(mesh.FaceMaterialIDs[i]);
                }
            }

            for (int i = 0; i < BoundaryToIdMap.Count; i++)
            {
                int map = BoundaryToIdMap.Keys.ElementAt(i);
                if (!materialIDs.Contains(map))
                {
                    BoundaryToIdMap.Remove(map);
                    // Stepping back after a removal keeps the index on the key that moved into
                    // this slot.
                    i--;
                }
            }

            UpdateForm();
        }

        private void InitializeWithBoundaries()
        {
            VPGASubDObject subd = Subd;

            if (subd != null)
            {
                // An empty map first gets ID 0; Count is 0 at that point, so its label ends in "
                // 0".
                if (BoundaryToIdMap.Count == 0)
                    BoundaryToIdMap.Add(0, CommandLabels.FaceGroup + " " + BoundaryToIdMap.Count.ToString());
                var polyFaces = subd.SubDExec.ControlMesh.GetPolyFaces();
                // Unlike AddBoundaryUpdate, every control-face ID is added here, negative ones
                // included. For example, faces with IDs 0, 0 and 3 on an empty map give entries 0
                // and 3.
                for (int i = 0; i < polyFaces.Size; i++)
                {
                    IwPolyFace face = polyFaces[i];
                    if (!BoundaryToIdMap.ContainsKey(face.MaterialID))
                        BoundaryToIdMap.Add(face.MaterialID, CommandLabels.FaceGroup + " " + face.MaterialID.ToString());
                }
            }

            if (subd != null && subd.ReferenceGeometry != null)
            {
                IwMesh mesh = (subd.ReferenceGeometry as VPGAMeshObject).Mesh;
                for (int i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    // Reference-mesh IDs with no entry yet get default names too, so groups that
                    // exist only on the reference mesh are still listed.
                    if (subd != null && !BoundaryToIdMap.ContainsKey(mesh.FaceMaterialIDs[i]))
                        BoundaryToIdMap.Add(mesh.FaceMaterialIDs[i], CommandLabels.FaceGroup + " " + mesh.FaceMaterialIDs[i].ToString());
                }
            }

            UpdateForm();
        }

        void EnableBoundaryCommands()
        {
            var subd = Subd;

            // When there is no subdivision object or the current selection is not a face
            // selection, both face-group commands are disabled and moved behind their tooltip
            // overlays.
            if (subd == null || !(subd.SubDExec.CurrentSelection is PolyFaceSelection))
            {
                DefineBoundaryRButton.Enabled = false;
                ClearSelectedBoundaryButton.Enabled = false;

                DefineBoundaryRButton.SendToBack();
                ClearSelectedBoundaryButton.SendToBack();
                return;
            }

            // This cast holds because the check above already returned for any other selection
            // type.
            IwTArray<IwPolyFace> seletectedFaces = (subd.SubDExec.CurrentSelection
                as PolyFaceSelection).GetSelectedFaces();

            // With faces selected the buttons are enabled and raised above the overlays so clicks
            // reach them; with none they go disabled and behind.
            if (seletectedFaces.Size != 0)
            {
                DefineBoundaryRButton.Enabled = true;
                ClearSelectedBoundaryButton.Enabled = true;

                DefineBoundaryRButton.BringToFront();
                ClearSelectedBoundaryButton.BringToFront();
            }

            if (seletectedFaces.Size == 0)
            {
                DefineBoundaryRButton.Enabled = false;
                ClearSelectedBoundaryButton.Enabled = false;

                DefineBoundaryRButton.SendToBack();
                ClearSelectedBoundaryButton.SendToBack();
            }
        }

        public void UpdateControls(string command)
        {
            // Each of these three commands only refreshes the button states; any other command is
            // ignored.
            if (command == CommandLabels.SurfaceBoundary)
            {
                EnableBoundaryCommands();
            }
            else if (command == CommandLabels.ClearSurfaceBoundary)
            {
                EnableBoundaryCommands();
            }
            else if (command == CommandLabels.ClearAllFaceGroups)
            {
                EnableBoundaryCommands();
            }
        }

        void DefineBoundaryClicked(object sender, EventArgs e)
        {
            // The command runs through the add-in by its label; the main window is repainted
            // afterwards to show the result.
            SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.SurfaceBoundary);
            UICallback.RepaintMainWindow();
        }

        void ClearSelectedBoundaryClicked(object sender, EventArgs e)
        {
            SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.ClearSurfaceBoundary);
            UICallback.RepaintMainWindow();
        }

        void ClearAllBoundaryClicked(object sender, EventArgs e)
        {
            SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.ClearAllFaceGroups);
            UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// A checked item means its group is hidden: checking hides the group's faces and
        /// unchecking shows them again.
        /// </summary>
        void CheckChanged(object sender, ItemCheckedEventArgs e)
        {
            var item = e.Item;
            if (item == null)
                return;

            var layerID = (int) item.Tag;

            var subd = Subd;

            // The reference mesh is changed only in reference-mesh mode; its faces are addressed
            // by index, so the indices of every face whose material ID equals the group are
            // collected first.
            if (subd.inRefMeshMode && subd.ReferenceGeometry != null)
            {
                VPGAMeshObject refMesh = subd.ReferenceGeometry as VPGAMeshObject;
                IwMesh mesh = refMesh.Mesh;
                IwTArray<int> indices = new IwTArray<int>();
                IwTArray<int> ids = mesh.FaceMaterialIDs;

                if (!item.Checked)
                {
                    for (int i = 0; i < ids.Size; i++)
                    {
                        if (ids[i] == layerID)
                            indices.Add(i);
                    }
                    refMesh.ShowFaces(indices);
                    // After the visibility change the mesh is fully updated, its mesh data
                    // invalidated and then rebuilt, in that order; the hide branch below uses the
                    // same sequence.
                    refMesh.ForceFullUpdate();
                    refMesh.Invalidate(ValidationTypes.MeshDataValidationGroup);
                    refMesh.UpdateMeshes();
                }
                else
                {
                    for (int i = 0; i < ids.Size; i++)
                    {
                        if (ids[i] == layerID)
                            indices.Add(i);
                    }
                    refMesh.HideGivenFaces(indices);
                    refMesh.ForceFullUpdate();
                    refMesh.Invalidate(ValidationTypes.MeshDataValidationGroup);
                    refMesh.UpdateMeshes();
                }
            }

            // needUpdate becomes true only when a face or vertex actually changes state, so the
            // object is rebuilt and repainted only when something changed.
            bool needUpdate = false;
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            var polyFaces = subd.SubDExec.ControlMesh.GetPolyFaces();
            if (!item.Checked)
            {
                for (int i = 0; i < polyFaces.Size; i++)
                {
                    if (polyFaces[i].MaterialID == layerID)
                    {
                        if (!polyFaces[i].IsVisible)
                        {
                            needUpdate = true;
                            polyFaces[i].IsVisible = true;
                        }

                        // The vertices of each matching face are set to the same visibility as the
                        // face itself.
                        polyFaces[i].GetPolyVertices(verts);
                        foreach (IwPolyVertex v in verts)
                        {
                            if (!v.IsVisible)
                            {
                                v.IsVisible = true;
                                needUpdate = true;
                            }
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < polyFaces.Size; i++)
                {
                    if (polyFaces[i].MaterialID == layerID)
                    {
                        if (polyFaces[i].IsVisible)
                        {
                            needUpdate = true;
                            polyFaces[i].IsVisible = false;
                        }

                        polyFaces[i].GetPolyVertices(verts);
                        foreach (IwPolyVertex v in verts)
                        {
                            if (v.IsVisible)
                            {
                                v.IsVisible = false;
                                needUpdate = true;
                            }
                        }
                    }
                }
            }

            if (needUpdate)
            {
                // Subd is read again here, which also rechecks the selection-changed hook.
                Subd.ForceFullUpdate(true);

                Subd.Invalidate(ValidationTypes.MeshDataValidationGroup);
                Subd.UpdateMeshes();
                UICallback.RepaintMainWindow();
            }
        }

        void MouseHoverShowTips(object sender, EventArgs e)
        {
        }

        void ItemMouseSelected(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            var item = e.Item;

            // ItemSelectionChanged fires for deselection as well; only the newly selected item is
            // acted on.
            if (item == null || !item.Selected)
                return;

            var layerID = (int)item.Tag;

            IwTArray<IwPolyFace> faces = Subd.SubDExec.ControlMesh.GetPolyFaces();
            // Builds a new face selection holding every control face of the group and sends it as
            // a selection command, then places the gizmo on it and invalidates the selection
            // geometry so it is redrawn.
            PolyFaceSelection polyFaceSelection = new PolyFaceSelection(Subd.SubDExec, 0);
            foreach (IwPolyFace face in faces)
            {
                if(face.MaterialID == layerID)
                {
                    polyFaceSelection.Add(face);
                }
            }

            SelectionCmd command = new SelectionCmd(Subd.SubDExec, polyFaceSelection);
            command.Send();
            SnapGizmoOnSelection();
            Subd.Invalidate(ValidationTypes.SelectionGeom);
            UICallback.RepaintMainWindow();
        }

        void SnapGizmoOnSelection()
        {
            // Null when no selection command mode is active; in that case the gizmo is left where
            // it is.
            VPGASubObjectSelectionCmdMode selModeHolderWithGizmo = SelectionMode;
            if (selModeHolderWithGizmo != null)
            {
                selModeHolderWithGizmo.SnapGizmoPlacementToSelection(false, false);
            }
        }

        void BoundaryListView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (!ValidNewName(e))
                return;

            // e.Item is the index of the edited item; its Tag gives the material ID whose name is
            // replaced.
            ListViewItem item = BoundaryListView.Items[e.Item];

            string value = e.Label.ToString();
            int key = (int)item.Tag;

            BoundaryToIdMap[key] = value;
        }

        bool ValidNewName(LabelEditEventArgs e)
        {
            // The label is null when the edit ends without a change; the edit is then left as it
            // is.
            if(e.Label == null)
            {
                return false;
            }

            // An empty name or one already used by another group cancels the edit, so the list
            // keeps the old text and group names stay unique.
            if(e.Label == "")
            {
                e.CancelEdit = true;
                return false;
            }

            if(BoundaryToIdMap.Count > 0 && BoundaryToIdMap.Values.Contains(e.Label))
            {
                e.CancelEdit = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only entries whose IDs appear on the reference mesh are kept; with no reference mesh, or
        /// one with no face IDs, the whole map is cleared. For example, reference IDs {1, 2} and
        /// map keys {0, 1, 5} leave only key 1.
        /// </summary>
        public void ClearLists()
        {
            BoundaryListView.Items.Clear();

            IwTArray<int> MaterialID = new IwTArray<int>();
            if (Subd != null && Subd.ReferenceGeometry != null)
            {
                IwMesh mesh = (Subd.ReferenceGeometry as VPGAMeshObject).Mesh;
                for (int i = 0; i < mesh.FaceMaterialIDs.Size; i++)
                {
                    MaterialID.AddUnique(mesh.FaceMaterialIDs[i]);
                }
            }

            // The list items were already cleared above; the caller must call UpdateForm to refill
            // them from the pruned map.
            if (MaterialID.Size > 0)
            {
                for (int i = 0; i < BoundaryToIdMap.Count; i++)
                {
                    int map = BoundaryToIdMap.Keys.ElementAt(i);
                    if (!MaterialID.Contains(map))
                    {
                        BoundaryToIdMap.Remove(map);
                        i--;
                    }
                }
            }
            else if(BoundaryToIdMap != null)
                BoundaryToIdMap.Clear();
        }

        /// <summary>
        /// Part of IDisposable
        /// 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Code

        /// <summary>
        /// Not Part of IDisposable
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIBoundarySelection));
            this.label1 = new System.Windows.Forms.Label();
            this.DefineBoundaryRButton = new System.Windows.Forms.Button();
            this.ClearSelectedBoundaryButton = new System.Windows.Forms.Button();
            this.ClearAllBoundaryButton = new System.Windows.Forms.Button();
            this.BoundaryListView = new System.Windows.Forms.ListView();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();

            this.Font = SwUtilities.GetDialogFont();

            this.label1.AutoSize = true;
            this.label1.Font = this.Font;
            this.label1.Location = new System.Drawing.Point(22, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(96, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "BoundarySelection";

            this.DefineBoundaryRButton.Font = this.Font;
            this.DefineBoundaryRButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("DefineBoundaryRButton.BackgroundImage")));
            this.DefineBoundaryRButton.BackgroundImageLayout = ImageLayout.Zoom;
            this.DefineBoundaryRButton.BackColor = Color.Transparent;
            this.DefineBoundaryRButton.Enabled = false;
            this.DefineBoundaryRButton.Location = new System.Drawing.Point(7, 6);
            this.DefineBoundaryRButton.Name = "DefineBoundaryRButton";
            this.DefineBoundaryRButton.Size = new System.Drawing.Size(35, 35);
            this.DefineBoundaryRButton.TabIndex = 2;
            this.DefineBoundaryRButton.UseVisualStyleBackColor = false;
            this.DefineBoundaryRButton.Click += new System.EventHandler(this.DefineBoundaryClicked);

            // 
            // ClearSelectedBoundaryButton
            // 
            this.ClearSelectedBoundaryButton.Font = this.Font;
            this.ClearSelectedBoundaryButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ClearSelectedBoundaryButton.BackgroundImage")));
            this.ClearSelectedBoundaryButton.BackgroundImageLayout = ImageLayout.Zoom;
            this.ClearSelectedBoundaryButton.BackColor = Color.Transparent;
            this.ClearSelectedBoundaryButton.Enabled = false;
            this.ClearSelectedBoundaryButton.Location = new System.Drawing.Point(47, 6);
            this.ClearSelectedBoundaryButton.Name = "ClearSelectedBoundaryButton";
            this.ClearSelectedBoundaryButton.Size = new System.Drawing.Size(35, 35);
            this.ClearSelectedBoundaryButton.TabIndex = 3;
            this.ClearSelectedBoundaryButton.UseVisualStyleBackColor = false;
            this.ClearSelectedBoundaryButton.Click += new System.EventHandler(this.ClearSelectedBoundaryClicked);

            // 
            // button2
            // 
            this.ClearAllBoundaryButton.Font = this.Font;
            this.ClearAllBoundaryButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("button2.BackgroundImage")));
            this.ClearAllBoundaryButton.BackgroundImageLayout = ImageLayout.Zoom;
            this.ClearAllBoundaryButton.BackColor = Color.Transparent;
            this.ClearAllBoundaryButton.Location = new System.Drawing.Point(87, 6);
            this.ClearAllBoundaryButton.Name = "button2";
            this.ClearAllBoundaryButton.Size = new System.Drawing.Size(35, 35);
            this.ClearAllBoundaryButton.TabIndex = 4;
            this.ClearAllBoundaryButton.UseVisualStyleBackColor = false;
            this.ClearAllBoundaryButton.Click += new System.EventHandler(this.ClearAllBoundaryClicked);

            // 
            // listView1
            // 
            this.BoundaryListView.Font = this.Font;
            this.BoundaryListView.CheckBoxes = true;
            this.BoundaryListView.LabelEdit = true;
            this.BoundaryListView.Location = new System.Drawing.Point(7, 66);
            this.BoundaryListView.Name = "listView1";
            this.BoundaryListView.Size = new System.Drawing.Size(163, 150);
            this.BoundaryListView.TabIndex = 5;
            this.BoundaryListView.UseCompatibleStateImageBehavior = false;
            this.BoundaryListView.View = System.Windows.Forms.View.SmallIcon;
            this.BoundaryListView.AfterLabelEdit += new LabelEditEventHandler(this.BoundaryListView_AfterLabelEdit);
            this.BoundaryListView.ItemChecked += new ItemCheckedEventHandler(this.CheckChanged);
            this.BoundaryListView.ItemSelectionChanged += new ListViewItemSelectionChangedEventHandler(this.ItemMouseSelected);

            this.label2.Font = this.Font;
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(7, 47);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(99, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Boundary Selection";
            // 
            // UIBoundarySelection
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(224, 241);
            this.Controls.Add(label2);
            this.Controls.Add(this.BoundaryListView);
            this.Controls.Add(this.ClearAllBoundaryButton);
            this.Controls.Add(this.ClearSelectedBoundaryButton);
            this.Controls.Add(this.DefineBoundaryRButton);
            this.Name = "UIBoundarySelection";
            this.MouseHover += new System.EventHandler(this.MouseHoverShowTips);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button DefineBoundaryRButton;
        private System.Windows.Forms.Button ClearSelectedBoundaryButton;
        private System.Windows.Forms.Button ClearAllBoundaryButton;
        private System.Windows.Forms.ListView BoundaryListView;
        private System.Windows.Forms.Label label2;
        #endregion Windows Form Code
    }
}
