/*
 * Floating window that lists the named selection sets of the edited subdivision object and of its
 * reference mesh, in two tabbed check-box lists. UpdateSelectionSetList rebuilds both lists from
 * the objects' executives and stores each set's NodeNumber in its item's Tag, which every handler
 * later uses to find the matching set again. Selecting an item sends its set as the current
 * selection through a SelectionCmd and snaps the gizmo to it, while checking or unchecking an item
 * hides or shows the set's elements. Add copies the current selection under a generated unique
 * name, and Remove and label edits delete or rename the matching set. The m_InUpdateUI flag keeps
 * the list event handlers from acting while the code itself fills the lists or reverts a check.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;

namespace SolidWorksImporter
{
    public class UISelectionSetManager : FloatingWindow
    {
        /// <summary>
        /// Set while the code itself changes list items, so the SelectedIndexChanged and
        /// ItemChecked handlers return at once instead of treating those changes as user actions.
        /// </summary>
        bool m_InUpdateUI = false;

        /// <summary>
        /// Bitmaps for the shared 16x16 image list; InitBitmapHandler adds them in face, edge,
        /// vertex order, which IwImageIndex relies on.
        /// </summary>
        const string faceKeyUri = "/Cyborg3D;component/Resources/face_select_24.png";
        const string edgeKeyUri = "/Cyborg3D;component/Resources/edge_select_24.png";
        const string vertKeyUri = "/Cyborg3D;component/Resources/select_vertex_24.png";

        private System.ComponentModel.IContainer components;
        private ListView subdSelectionList;
        private Button addSelectionSetButton;
        private Button removeButton;
        private TabControl selectionTabControl;
        private TabPage subdTabPage;
        private TabPage refMeshTab;
        private ListView refMeshSelectionList;

        /// <summary>
        /// Indexes into the image list built by InitBitmapHandler: Face = 0, Edge = 1, Vertex = 2,
        /// matching the order in which the bitmaps are added.
        /// </summary>
        enum IwImageIndex
        {
            Face,
            Edge,
            Vertex,
        }

        /// <summary>
        /// Resolved again from Global.CurrentEditingObject on every access, so it follows whichever
        /// object is being edited and may be null.
        /// </summary>
        private AbstractGeomObject SubDObject
        {
            get
            {
                return GetSubDObject();
            }
        }

        private AbstractGeomObject MeshObject
        {
            get
            {
                return GetMeshObject();
            }
        }

        /// <summary>
        /// May be null or a mode other than level-of-detail; ApplyLOD casts it and
        /// SnapGizmoOnSelection null-checks it.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get { return Global.GetSelectionCmdMode(); }
        }

        /// <summary>
        /// InitializeComponent has to run first, since UpdateSelectionSetList and InitBitmapHandler
        /// use the list controls it creates.
        /// </summary>
        public UISelectionSetManager(CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            InitializeComponent();
            UpdateSelectionSetList();
            this.InitBitmapHandler();
        }

        public UISelectionSetManager(CheckBox linkedUIToggle, int left, int top)
            : base(linkedUIToggle, left, top)
        {
            InitializeComponent();
            UpdateSelectionSetList();
            this.InitBitmapHandler();
        }

        /// <summary>
        /// Refreshes both lists, picks the tab for the edited object, and disables Remove until an
        /// item is selected again.
        /// </summary>
        public override void InitializeOnShow()
        {
            this.UpdateSelectionSetList();
            SetTabBasedOnEditObject();

            removeButton.Enabled = false;
        }

        /// <summary>
        /// Compares exact types: only an object whose type is exactly VPGASubDObject selects the
        /// SubD tab, any other non-null object selects Reference Mesh, and null leaves the tab as
        /// it is.
        /// </summary>
        private void SetTabBasedOnEditObject()
        {
            var obj = Global.CurrentEditingObject;
            if (obj != null)
            {
                if (obj.GetType() == typeof(VPGASubDObject))
                {
                    this.selectionTabControl.SelectedTab = this.subdTabPage;
                }
                else
                {
                    this.selectionTabControl.SelectedTab = this.refMeshTab;
                }
            }
        }

        /// <summary>
        /// One image list serves both list views, so an item's ImageIndex means the same icon in
        /// either tab.
        /// </summary>
        private void InitBitmapHandler()
        {
            ImageList imageList1 = new ImageList();
            imageList1.ImageSize = new System.Drawing.Size(16, 16);

            System.Drawing.Bitmap faceBM = SwUtilities.ToWinFormsBitmapFromString(faceKeyUri);
            imageList1.Images.Add(faceBM);
            System.Drawing.Bitmap edgeBM = SwUtilities.ToWinFormsBitmapFromString(edgeKeyUri);
            imageList1.Images.Add(edgeBM);
            System.Drawing.Bitmap vertBM = SwUtilities.ToWinFormsBitmapFromString(vertKeyUri);
            imageList1.Images.Add(vertBM);

            this.subdSelectionList.SmallImageList = imageList1;
            this.refMeshSelectionList.SmallImageList = imageList1;
        }

        private void addSelectionSetButton_Click(object sender, EventArgs e)
        {
            var geom = Global.CurrentEditingObject;
            if (geom == null)
            {
                return;
            }
            var curSel = geom.AbsExecutive.CurrentSelection;

            // Nothing happens when there is no current selection or it holds no elements.
            if (curSel != null && curSel.GetSelectedObjects().Size > 0)
            {
                var newSelSet = curSel.Copy();
                // The name search starts at the current number of sets and counts up until
                // ValidNewName accepts a name; with two sets named selection_0 and selection_2 it
                // tries selection_2 (taken) and then takes selection_3.
                int nameIndex = geom.AbsExecutive.SelectionSets.Size;

                bool needNewName = true;
                string newName = "";

                while (needNewName)
                {
                    newName = "selection_" + nameIndex;
                    // ValidNewName checks against the sets of Global.CurrentEditingObject, which
                    // is geom here.
                    if (ValidNewName(newName))
                    {
                        needNewName = false;
                    }

                    nameIndex++;
                }

                newSelSet.Name = newName;
                // The copy joins the edited object's executive; the lists are then rebuilt from
                // both objects so the new entry appears.
                geom.AbsExecutive.SelectionSets.Add(newSelSet);
                this.UpdateSelectionSetList();

                SetTabBasedOnEditObject();
            }
        }

        /// <summary>
        /// Clears both lists and refills them, SubD object first and then mesh object; if both
        /// flags are true, only the SubD tab is selected.
        /// </summary>
        public void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false)
        {
            m_InUpdateUI = true;

            this.subdSelectionList.Items.Clear();
            this.refMeshSelectionList.Items.Clear();

            AddSelectionSetsFromObject(SubDObject);
            AddSelectionSetsFromObject(MeshObject);

            if (switchTabToSubd)
            {
                this.selectionTabControl.SelectedTab = this.subdTabPage;
            }
            else if (switchTabToRefMesh)
            {
                this.selectionTabControl.SelectedTab = this.refMeshTab;
            }

            // AddSelectionSetsFromObject already clears the flag on return, so the tab switch
            // above runs with it cleared too.
            m_InUpdateUI = false;
        }

        /// <summary>
        /// Which list gets the sets depends on the exact type of geom: VPGASubDObject fills the
        /// SubD list and any other type fills the reference mesh list. Each item's Tag is the set's
        /// NodeNumber and its check state is the set's IsVisible. A set of a type other than the
        /// four tested keeps the item's default image index.
        /// </summary>
        private void AddSelectionSetsFromObject(AbstractGeomObject geom)
        {
            m_InUpdateUI = true;

            if (geom != null)
            {
                for (int i = 0; i < geom.AbsExecutive.SelectionSets.Size; i++)
                {
                    ListViewItem lvi = null;
                    if (geom.GetType() == typeof(VPGASubDObject))
                    {
                        lvi = this.subdSelectionList.Items.Add(geom.AbsExecutive.SelectionSets[i].Name);
                    }
                    else
                    {
                        lvi = this.refMeshSelectionList.Items.Add(geom.AbsExecutive.SelectionSets[i].Name);
                    }

                    lvi.Tag = geom.AbsExecutive.SelectionSets[i].NodeNumber;
                    lvi.Checked = geom.AbsExecutive.SelectionSets[i].IsVisible;

                    if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(PolyFaceSelection))
                    {
                        lvi.ImageIndex = (int)IwImageIndex.Face;
                    }
                    else if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(PolyEdgeSelection))
                    {
                        lvi.ImageIndex = (int)IwImageIndex.Edge;
                    }
                    else if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(PolyVertexSelection))
                    {
                        lvi.ImageIndex = (int)IwImageIndex.Vertex;
                    }
                    else if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(MeshFaceSelection))
                    {
                        lvi.ImageIndex = (int)IwImageIndex.Face;
                    }
                }
            }

            m_InUpdateUI = false;
        }

        /// <summary>
        /// Also wired to the list's Click event, so clicking an item that is already selected
        /// applies its set again. MultiSelect is off, so only the first selected item matters.
        /// </summary>
        private void subdSelectionList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_InUpdateUI)
            {
                return;
            }

            if (this.subdSelectionList.SelectedItems.Count == 0)
            {
                this.removeButton.Enabled = false;
                return;
            }
            else
            {
                this.removeButton.Enabled = true;
            }

            var item = this.subdSelectionList.SelectedItems[0];

            // SetSelectionSet looks the Tag up in the sets of Global.CurrentEditingObject, not in
            // SubDObject.
            SetSelectionSet(item);
            SnapGizmoOnSelection();
        }

        private void refMeshSelectionList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_InUpdateUI)
            {
                return;
            }

            if (this.refMeshSelectionList.SelectedItems.Count == 0)
            {
                this.removeButton.Enabled = false;
                return;
            }
            else
            {
                this.removeButton.Enabled = true;
            }

            var item = this.refMeshSelectionList.SelectedItems[0];

            SetSelectionSet(item);
            SnapGizmoOnSelection();
        }

        /// <summary>
        /// Searches the edited object's sets for every set whose NodeNumber equals the item's Tag,
        /// since the loop does not stop at the first match. For each match it copies the check
        /// state into IsVisible and sends a copy mapped by ApplyLOD as the new selection, so the
        /// stored set keeps its base ids. It returns true when a matched set holds at least one
        /// element, and false for a null item or no match.
        /// </summary>
        private bool SetSelectionSet(ListViewItem item)
        {
            bool hasSelection = false;

            if (item != null)
            {
                int selSetId = (int)item.Tag;
                AbstractGeomObject obj = Global.CurrentEditingObject;

                for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
                {
                    var selSet = obj.AbsExecutive.SelectionSets[i];
                    if (selSet.NodeNumber == selSetId)
                    {
                        selSet.IsVisible = item.Checked;
                        // The copy takes the level-of-detail ids, so the stored set is not
                        // rewritten by ApplyLOD.
                        var lodSel = selSet.Copy();
                        lodSel.IsVisible = item.Checked;
                        ApplyLOD(lodSel);

                        SelectionCmd newCmd = new SelectionCmd(obj.AbsExecutive, lodSel);
                        newCmd.Send();

                        if (selSet.GetSelectionCount() > 0)
                        {
                            hasSelection = true;
                        }

                        // After the new selection is sent, the object is invalidated and the
                        // editor redrawn so the change shows.
                        obj.Invalidate(ValidationTypes.SelectionGraph |
                                        ValidationTypes.BoundingBox |
                                        ValidationTypes.Geometry |
                                        ValidationTypes.Topology |
                                        ValidationTypes.Mesh);

                        SubdivisionEditor.Addin.SubDEditor.Redraw();
                    }
                }
            }

            return hasSelection;
        }

        /// <summary>
        /// In level-of-detail mode, swaps each base face id in a poly face selection for the ids of its
        /// level-of-detail faces. The selection is left unchanged when the mapping yields no ids,
        /// so a set never ends up emptied by this step.
        /// </summary>
        private void ApplyLOD(AbstractTopologySelection sel)
        {
            if (sel is PolyFaceSelection)
            {
                var mode = SelectionMode as VPGALevelOfDetailCmdMode;
                if (mode != null)
                {
                    IwTArray<int> baseFaces = sel.GetSelectedIds();
                    IwTArray<int> newFaceIds = new IwTArray<int>();

                    for (int i = 0; i < baseFaces.Size; i++)
                    {
                        int faceId = baseFaces[i];
                        IwTArray<int> lodFaces = mode.GetLodFaceIdsFromBaseFaceId(faceId);
                        // A base face can map to several level-of-detail faces, and all are
                        // appended in base order; for base faces [3, 7] mapping to [10, 11] and []
                        // the result is [10, 11].
                        newFaceIds.Append(lodFaces);
                    }

                    if (newFaceIds.Size > 0)
                    {
                        sel.Clear();
                        sel.AddIDArray(newFaceIds.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no selection mode is active.
        /// </summary>
        private void SnapGizmoOnSelection()
        {
            var mode = SelectionMode;
            if (mode != null)
            {
                mode.SnapGizmoPlacementToSelection(false, false);
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }
        }

        /// <summary>
        /// Check changes are ignored while no item has focus. When SetSelectionSet finds a
        /// non-empty set, that set has just been sent as the selection, and the Unhide Selected or
        /// Hide command runs next depending on the new check state. Otherwise the check is put
        /// back.
        /// </summary>
        private void subdSelectionList_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (m_InUpdateUI || this.subdSelectionList.FocusedItem == null)
            {
                return;
            }
            var item = e.Item;

            if (item == null)
            {
                return;
            }

            if (SetSelectionSet(item))
            {
                if (item.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.UnhideSelected);
                }
                else
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Hide);
                }
            }
            else
            {
                // Reverting under the flag keeps this handler from running again for its own
                // change.
                m_InUpdateUI = true;
                item.Checked = !item.Checked;
                m_InUpdateUI = false;
            }

            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        /// <summary>
        /// Works on MeshObject's sets rather than the edited object's, and takes only the first set
        /// whose NodeNumber equals the item's Tag. It stores the check state in IsVisible, shows or
        /// hides that set's faces by id, then rebuilds and invalidates the mesh including its
        /// visibility mesh. If no set matches, the check is reverted without touching the mesh.
        /// </summary>
        private void refMeshSelectionList_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (m_InUpdateUI || this.refMeshSelectionList.FocusedItem == null)
            {
                return;
            }

            var item = e.Item;
            if (item == null)
            {
                return;
            }

            var refMesh = MeshObject as VPGAMeshObject;
            if (refMesh == null)
            {
                return;
            }

            var mesh = refMesh.Mesh;
            IwTArray<int> faceIds = new IwTArray<int>();

            bool foundSelSet = false;
            for (int i = 0; i < refMesh.AbsExecutive.SelectionSets.Size; i++)
            {
                if (refMesh.AbsExecutive.SelectionSets[i].NodeNumber == (int)item.Tag)
                {
                    faceIds = refMesh.AbsExecutive.SelectionSets[i].GetSelectedIds();
                    refMesh.AbsExecutive.SelectionSets[i].IsVisible = item.Checked;
                    foundSelSet = true;
                    break;
                }
            }

            if (foundSelSet)
            {
                try
                {
                    // The wait cursor is reset in the finally block even if a mesh call throws.
                    Cursor.Current = Cursors.WaitCursor;

                    // Both branches set doRebuild, so the rebuild runs whenever a set was found.
                    bool doRebuild = false;
                    if (item.Checked)
                    {
                        refMesh.ShowFacesUsingIds(faceIds);
                        doRebuild = true;
                    }
                    else
                    {
                        refMesh.HideGivenFacesUsingIds(faceIds);
                        doRebuild = true;
                    }

                    if (doRebuild)
                    {
                        refMesh.ForceFullUpdate();

                        refMesh.Invalidate(ValidationTypes.SelectionGraph |
                                     ValidationTypes.BoundingBox |
                                     ValidationTypes.Topology |
                                     ValidationTypes.Mesh |
                                     ValidationTypes.VisibilityMesh);
                        refMesh.UpdateMeshes();

                        SubdivisionEditor.Addin.SubDEditor.Redraw();
                    }

                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }

            }
            else
            {
                m_InUpdateUI = true;
                item.Checked = !item.Checked;
                m_InUpdateUI = false;
            }

            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        /// <summary>
        /// Acts on the list of the visible tab and on SubDObject or MeshObject to match. It removes
        /// the first set with the item's NodeNumber and then rebuilds both lists; the break stops
        /// the loop once RemoveAt has shifted the indexes. A null object or no match removes
        /// nothing.
        /// </summary>
        private void removeButton_Click(object sender, EventArgs e)
        {
            if (this.selectionTabControl.SelectedTab == this.subdTabPage)
            {
                if (this.subdSelectionList.SelectedItems.Count == 0)
                {
                    return;
                }
                var item = this.subdSelectionList.SelectedItems[0];

                if (item != null)
                {
                    int selSetId = (int)item.Tag;
                    AbstractGeomObject obj = SubDObject;

                    if (obj != null)
                    {
                        for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
                        {
                            var selSet = obj.AbsExecutive.SelectionSets[i];
                            if (selSet.NodeNumber == selSetId)
                            {
                                obj.AbsExecutive.SelectionSets.RemoveAt(i);
                                UpdateSelectionSetList();
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                if (this.refMeshSelectionList.SelectedItems.Count == 0)
                {
                    return;
                }
                var item = this.refMeshSelectionList.SelectedItems[0];

                if (item != null)
                {
                    int selSetId = (int)item.Tag;
                    AbstractGeomObject obj = MeshObject;

                    if (obj != null)
                    {
                        for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
                        {
                            var selSet = obj.AbsExecutive.SelectionSets[i];
                            if (selSet.NodeNumber == selSetId)
                            {
                                obj.AbsExecutive.SelectionSets.RemoveAt(i);
                                UpdateSelectionSetList();
                                break;
                            }
                        }
                    }
                }
            }

            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        /// <summary>
        /// A null label or an invalid name leaves the set unchanged, and an invalid name also
        /// cancels the edit. Uniqueness is checked against Global.CurrentEditingObject's sets,
        /// while the rename goes to SubDObject's set with the matching NodeNumber.
        /// </summary>
        private void subdSelectionList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (!ValidNewName(e))
            {
                return;
            }

            var item = this.subdSelectionList.Items[e.Item];

            string newName = e.Label.ToString();
            int selSetId = (int)item.Tag;

            AbstractGeomObject obj = SubDObject;

            for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
            {
                var selSet = obj.AbsExecutive.SelectionSets[i];
                if (selSet.NodeNumber == selSetId)
                {
                    selSet.Name = newName;
                    return;
                }
            }
        }

        /// <summary>
        /// Same as the SubD rename, but the set is looked up in MeshObject.
        /// </summary>
        private void refMeshSelectionList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (!ValidNewName(e))
            {
                return;
            }

            var item = this.refMeshSelectionList.Items[e.Item];

            string newName = e.Label.ToString();
            int selSetId = (int)item.Tag;

            AbstractGeomObject obj = MeshObject;

            for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
            {
                var selSet = obj.AbsExecutive.SelectionSets[i];
                if (selSet.NodeNumber == selSetId)
                {
                    selSet.Name = newName;
                    return;
                }
            }
        }

        private void refMeshSelectionList_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            this.refMeshSelectionList.Focus();
        }

        private void subdSelectionList_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            this.subdSelectionList.Focus();
        }

        /// <summary>
        /// An edited object whose type is exactly VPGAMeshObject is returned as it is; otherwise
        /// the result is its ReferenceGeometry if that is a VPGAMeshObject, or null.
        /// </summary>
        private VPGAMeshObject GetMeshObject()
        {
            VPGAMeshObject meshObj = null;
            AbstractGeomObject obj = Global.CurrentEditingObject;

            if (obj == null)
            {
                return null;
            }

            if (obj.GetType() == typeof(VPGAMeshObject))
            {
                meshObj = obj as VPGAMeshObject;
            }
            else
            {
                meshObj = obj.ReferenceGeometry as VPGAMeshObject;
            }

            return meshObj;
        }

        /// <summary>
        /// When a mesh is being edited, the result is the first VPGASubDObject child of the open
        /// context's graphic container whose ReferenceGeometry is that mesh, or null. Any other
        /// edited object is cast directly, giving null if it is not a VPGASubDObject.
        /// </summary>
        private VPGASubDObject GetSubDObject()
        {
            VPGASubDObject subDObj = null;
            VPGAMeshObject meshObj = null;
            AbstractGeomObject obj = Global.CurrentEditingObject;

            if (obj == null)
            {
                return null;
            }

            if (obj.GetType() == typeof(VPGAMeshObject))
            {
                meshObj = obj as VPGAMeshObject;

                // Children that are not VPGASubDObject are skipped.
                foreach (object childObj in Global.OpenContext.GraphicObjContainer.Children)
                {
                    VPGASubDObject child = childObj as VPGASubDObject;
                    if (child != null && child.ReferenceGeometry == meshObj)
                    {
                        subDObj = child;
                        break;
                    }
                }
            }
            else
            {
                subDObj = obj as VPGASubDObject;
            }

            return subDObj;
        }

        /// <summary>
        /// A null label returns false without cancelling. A label rejected by the string overload
        /// cancels the edit, so the item keeps its old text.
        /// </summary>
        private bool ValidNewName(LabelEditEventArgs e)
        {
            if (e.Label == null)
            {
                return false;
            }

            if (!ValidNewName(e.Label))
            {
                e.CancelEdit = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects the empty string and any name already used by a set of
        /// Global.CurrentEditingObject, compared with == so case matters.
        /// </summary>
        private bool ValidNewName(string name)
        {
            if (name == "")
            {
                return false;
            }

            AbstractGeomObject obj = Global.CurrentEditingObject;

            for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
            {
                var selSet = obj.AbsExecutive.SelectionSets[i];
                if (selSet.Name == name)
                {
                    return false;
                }
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both list views use small icons with check boxes, editable labels and single selection,
        /// and each list's Click event also goes to its SelectedIndexChanged handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.subdSelectionList = new ListView();
            this.addSelectionSetButton = new Button();
            this.removeButton = new Button();
            this.selectionTabControl = new TabControl();
            this.subdTabPage = new TabPage();
            this.refMeshTab = new TabPage();
            this.refMeshSelectionList = new ListView();
            this.selectionTabControl.SuspendLayout();
            this.subdTabPage.SuspendLayout();
            this.refMeshTab.SuspendLayout();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // subdSelectionList
            // 
            this.subdSelectionList.CheckBoxes = true;
            this.subdSelectionList.FullRowSelect = true;
            this.subdSelectionList.HideSelection = false;
            this.subdSelectionList.LabelEdit = true;
            this.subdSelectionList.LabelWrap = false;
            this.subdSelectionList.Location = new System.Drawing.Point(0, 0);
            this.subdSelectionList.MultiSelect = false;
            this.subdSelectionList.Name = "subdSelectionList";
            this.subdSelectionList.Size = new System.Drawing.Size(217, 217);
            this.subdSelectionList.TabIndex = 3;
            this.subdSelectionList.UseCompatibleStateImageBehavior = false;
            this.subdSelectionList.View = View.SmallIcon;
            this.subdSelectionList.AfterLabelEdit += new LabelEditEventHandler(this.subdSelectionList_AfterLabelEdit);
            this.subdSelectionList.BeforeLabelEdit += new LabelEditEventHandler(this.subdSelectionList_BeforeLabelEdit);
            this.subdSelectionList.ItemChecked += new ItemCheckedEventHandler(this.subdSelectionList_ItemChecked);
            this.subdSelectionList.SelectedIndexChanged += new EventHandler(this.subdSelectionList_SelectedIndexChanged);
            this.subdSelectionList.Click += new EventHandler(this.subdSelectionList_SelectedIndexChanged);
            // 
            // addSelectionSetButton
            // 
            this.addSelectionSetButton.Location = new System.Drawing.Point(162, 11);
            this.addSelectionSetButton.Name = "addSelectionSetButton";
            this.addSelectionSetButton.Size = new System.Drawing.Size(75, 23);
            this.addSelectionSetButton.TabIndex = 4;
            this.addSelectionSetButton.Text = "Add";
            this.addSelectionSetButton.UseVisualStyleBackColor = true;
            this.addSelectionSetButton.Click += new EventHandler(this.addSelectionSetButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Location = new System.Drawing.Point(162, 40);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(75, 23);
            this.removeButton.TabIndex = 5;
            this.removeButton.Text = "Remove";
            this.removeButton.UseVisualStyleBackColor = true;
            this.removeButton.Click += new EventHandler(this.removeButton_Click);
            // 
            // selectionTabControl
            // 
            this.selectionTabControl.Controls.Add(this.subdTabPage);
            this.selectionTabControl.Controls.Add(this.refMeshTab);
            this.selectionTabControl.Location = new System.Drawing.Point(12, 69);
            this.selectionTabControl.Name = "selectionTabControl";
            this.selectionTabControl.SelectedIndex = 0;
            this.selectionTabControl.Size = new System.Drawing.Size(225, 243);
            this.selectionTabControl.TabIndex = 6;
            // 
            // subdTabPage
            // 
            this.subdTabPage.Controls.Add(this.subdSelectionList);
            this.subdTabPage.Location = new System.Drawing.Point(4, 22);
            this.subdTabPage.Name = "subdTabPage";
            this.subdTabPage.Padding = new Padding(3);
            this.subdTabPage.Size = new System.Drawing.Size(217, 217);
            this.subdTabPage.TabIndex = 0;
            this.subdTabPage.Text = "SubD";
            this.subdTabPage.UseVisualStyleBackColor = true;
            // 
            // refMeshTab
            // 
            this.refMeshTab.Controls.Add(this.refMeshSelectionList);
            this.refMeshTab.Location = new System.Drawing.Point(4, 22);
            this.refMeshTab.Name = "refMeshTab";
            this.refMeshTab.Padding = new Padding(3);
            this.refMeshTab.Size = new System.Drawing.Size(217, 217);
            this.refMeshTab.TabIndex = 1;
            this.refMeshTab.Text = "Reference Mesh";
            this.refMeshTab.UseVisualStyleBackColor = true;
            // 
            // refMeshSelectionList
            // 
            this.refMeshSelectionList.CheckBoxes = true;
            this.refMeshSelectionList.FullRowSelect = true;
            this.refMeshSelectionList.HideSelection = false;
            this.refMeshSelectionList.LabelEdit = true;
            this.refMeshSelectionList.LabelWrap = false;
            this.refMeshSelectionList.Location = new System.Drawing.Point(0, 0);
            this.refMeshSelectionList.MultiSelect = false;
            this.refMeshSelectionList.Name = "refMeshSelectionList";
            this.refMeshSelectionList.Size = new System.Drawing.Size(217, 217);
            this.refMeshSelectionList.TabIndex = 0;
            this.refMeshSelectionList.UseCompatibleStateImageBehavior = false;
            this.refMeshSelectionList.View = View.SmallIcon;
            this.refMeshSelectionList.AfterLabelEdit += new LabelEditEventHandler(this.refMeshSelectionList_AfterLabelEdit);
            this.refMeshSelectionList.BeforeLabelEdit += new LabelEditEventHandler(this.refMeshSelectionList_BeforeLabelEdit);
            this.refMeshSelectionList.ItemChecked += new ItemCheckedEventHandler(this.refMeshSelectionList_ItemChecked);
            this.refMeshSelectionList.SelectedIndexChanged += new EventHandler(this.refMeshSelectionList_SelectedIndexChanged);
            this.refMeshSelectionList.Click += new EventHandler(this.refMeshSelectionList_SelectedIndexChanged);
            // 
            // UISelectionSetManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(248, 322);
            this.Controls.Add(this.selectionTabControl);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.addSelectionSetButton);
            this.Name = "UISelectionSetManager";
            this.Text = "Selection Set Manager";
            this.TopMost = true;
            this.selectionTabControl.ResumeLayout(false);
            this.subdTabPage.ResumeLayout(false);
            this.refMeshTab.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
