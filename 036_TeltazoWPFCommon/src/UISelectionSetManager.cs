/*
 * Shows an always-on-top floating window listing the named selection sets of the object being
 * edited. One tab is for a SubD object and one for a mesh, which is either the edited mesh or the
 * SubD's reference geometry. Each item keeps its set's NodeNumber in Tag, and handlers find the
 * set again by that number, since names can be edited. Add copies the current selection, Remove
 * deletes a set, selecting an item makes it the current selection and snaps the gizmo, and
 * checking an item shows or hides its faces.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Application=System.Windows.Application;
using Button=System.Windows.Forms.Button;
using Control=System.Windows.Forms.Control;
using ImageList=System.Windows.Forms.ImageList;
using ListView=System.Windows.Forms.ListView;
using Panel=System.Windows.Forms.Panel;
using Size=System.Drawing.Size;
using UserControl=System.Windows.Forms.UserControl;
using WindowsApplication=System.Windows.Application;


namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Summary description for UISelectionSetManager.
    /// </summary>
    public class UISelectionSetManager : FloatingWindow
    {
        /// <summary>
        /// These values are positions in the ImageList built by InitBitmapHandler, so the order of
        /// its Add calls must stay Face, Edge, Vertex (0, 1, 2).
        /// </summary>
        enum IwImageIndex
        {
            Face = 0,
            Edge,
            Vertex
        };
        /// <summary>
        /// True while the lists are filled or a check box is set back from code, so the
        /// SelectedIndexChanged and ItemChecked handlers return at once instead of acting on
        /// changes the user did not make.
        /// </summary>
        bool m_InUpdateUI = false;
        #region data
        /// <summary>
        /// Pack URIs of images in the application's resources, turned into WinForms bitmaps by
        /// ToWinFormsBitmapFromString.
        /// </summary>
        private const string faceKeyUri = @"pack://application:,,,/Cyborg3D;component/Resources/face_select_24.png";
        private const string edgeKeyUri = @"pack://application:,,,/Cyborg3D;component/Resources/edge_select_24.png";
        private const string vertKeyUri = @"pack://application:,,,/Cyborg3D;component/Resources/select_vertex_24.png";
        #endregion

        #region Accessors
        /// <summary>
        /// Each read goes back to Global.CurrentEditingObject, so these follow the object being
        /// edited instead of holding a copy from construction.
        /// </summary>
        private AbstractGeomObject SubDObject { get { return GetSubDObject(); } }
        /// <summary>
        /// The edited mesh itself, or the reference geometry when a SubD is being edited.
        /// </summary>
        private AbstractGeomObject MeshObject { get { return GetMeshObject(); } }
        private VPGASubObjectSelectionCmdMode SelectionMode { get { return Global.GetSelectionCmdMode(); } }
        #endregion

        #region constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public UISelectionSetManager()
        {
            // A dark application theme gets Gainsboro, any other theme WhiteSmoke.
            if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Dark)
            {
                BackColor = Color.Gainsboro;
            }
            else
            {
                BackColor = Color.WhiteSmoke;
            }

            // Takes its starting position from the UI callback, as the other constructor takes it
            // from its arguments.
            Left = (int)GlobalFramework.UICallback.NewWindowLeft();
            Top = (int)GlobalFramework.UICallback.NewWindowTop();

            // Must run before UpdateSelectionSetList because it creates the lists. It also reads
            // SubDObject and MeshObject to decide which tab pages exist, so the tabs match the
            // object edited when the window is built.
            InitializeComponent();
            UpdateSelectionSetList(false, false);
            InitBitmapHandler();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public UISelectionSetManager(int left, int top)
            : base(left, top)
        {
            // Same steps as the default constructor, with the base class placing the window at
            // left and top.
            if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Dark)
            {
                BackColor = Color.Gainsboro;
            }
            else
            {
                BackColor = Color.WhiteSmoke;
            }

            InitializeComponent();
            UpdateSelectionSetList(false, false);
            InitBitmapHandler();
        }
        #endregion

        #region public methods

        /// <summary>
        /// Rebuilds the lists each time the window is shown. Remove starts disabled because no item
        /// is selected yet.
        /// </summary>
        override public void InitializeOnShow()
        {
            UpdateSelectionSetList(false, false);
            SetTabBasedOnEditObject();
            removeButton.Enabled = false;
        }
        /// <summary>
        /// Does nothing when no object is edited.
        /// </summary>
        private void SetTabBasedOnEditObject()
        {
            AbstractGeomObject obj = Global.CurrentEditingObject;
            if(obj != null)
            {
                // Only an exact VPGASubDObject picks the SubD tab; any other type, subclasses
                // included, picks the mesh tab.
                if(obj.GetType() == typeof(VPGASubDObject))
                {
                    selectionTabControl.SelectedTab = subdTabPage;
                }
                else
                {
                    selectionTabControl.SelectedTab = refMeshTab;
                }
            }
        }

        public static Bitmap ToWinFormsBitmapFromString(string bmpString)
        {
            using (MemoryStream strm = new MemoryStream())
            {
                System.Windows.Media.Imaging.PngBitmapEncoder enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                string uriString;
                if (bmpString.Contains("pack://"))
                {
                    uriString = bmpString;
                }
                else
                {
                    uriString = "pack://application:,,," + bmpString;
                }
                Stream resourceStream = Application.GetResourceStream(new Uri(uriString)).Stream;
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(resourceStream));
                // Writes the single frame as PNG into strm, which the Bitmap below reads from.
                enc.Save(strm);

                // Use the new stream to build the winforms content.
                using (var tempImage = new Bitmap(strm))
                {
                    //Used to force the data into memory instead of waiting
                    //for the graphics to go past the larger wpf object
                    return new Bitmap(tempImage);
                }
            }
        }

        /// <summary>
        /// Builds one 16x16 image list shared by both lists, so each item's ImageIndex refers to
        /// the same three images in either tab.
        /// </summary>
        private void InitBitmapHandler()
        {
            ImageList imageList1 = new ImageList();
            imageList1.ImageSize = new Size(16, 16);

            Bitmap bitmap = ToWinFormsBitmapFromString(faceKeyUri);
            imageList1.Images.Add(bitmap);

            bitmap = ToWinFormsBitmapFromString(edgeKeyUri);
            imageList1.Images.Add(bitmap);

            bitmap = ToWinFormsBitmapFromString(vertKeyUri);
            imageList1.Images.Add(bitmap);

            subdSelectionList.SmallImageList = imageList1;
            refMeshSelectionList.SmallImageList = imageList1;
        }
        /// <summary>
        /// With no edited object, no current selection or an empty selection, nothing is added.
        /// </summary>
        private void addSelectionSetButton_Click(object sender, System.EventArgs e)
        {
            AbstractGeomObject obj = Global.CurrentEditingObject;
            if (obj == null)
            {
                return;
            }
            AbstractTopologySelection selection = obj.AbsExecutive.CurrentSelection;
            if (selection != null)
            {
                if(selection.GetSelectedObjects().Size > 0)
                {
                    // A copy is stored so later changes to the live selection do not alter the
                    // saved set.
                    AbstractTopologySelection newSelectionSet = selection.Copy();

                    // The name search starts at the current set count and counts up until
                    // ValidNewName accepts a name. With three sets named selection_0 to
                    // selection_2 it tries "selection_3". If that name was taken by a rename, it
                    // moves on to "selection_4", and so on.
                    int selNumber = obj.AbsExecutive.SelectionSets.Size;
                    bool validName = true;
                    string newName = "";
                    while (validName)
                    {
                        newName = "selection_" + selNumber;
                        if(ValidNewName(newName))
                        {
                            validName = false;
                        }
                        else
                        {
                            selNumber++;
                        }
                    }
                    newSelectionSet.Name = newName;
                    obj.AbsExecutive.SelectionSets.Add(newSelectionSet);
                    // The rebuild switches no tab, so the tab is then picked from the type of the
                    // edited object.
                    UpdateSelectionSetList();
                    SetTabBasedOnEditObject();
                }
            }
        }
        /// <summary>
        /// Clears and refills both lists from the current objects. If both flags are true, the SubD
        /// tab wins.
        /// </summary>
        public void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false)
        {
            
            m_InUpdateUI = true;

            subdSelectionList.Items.Clear();
            refMeshSelectionList.Items.Clear();
            AddSelectionSetsFromObject(SubDObject);
            AddSelectionSetsFromObject(MeshObject); 
            if (switchTabToSubd)
            {
                selectionTabControl.SelectedTab = subdTabPage;
            }
            else if (switchTabToRefMesh)
            {
                selectionTabControl.SelectedTab = refMeshTab;
            }

            m_InUpdateUI = false;
        }

        /// <summary>
        /// SubD sets go to the SubD list only when geom is exactly a VPGASubDObject; all other
        /// objects fill the mesh list.
        /// </summary>
        private void AddSelectionSetsFromObject(AbstractGeomObject geom)
        {
            // Setting Checked on an item already in a list raises ItemChecked, which this flag
            // turns aside.
            m_InUpdateUI = true;

            if (geom != null)
            {
                for (int i = 0; i < geom.AbsExecutive.SelectionSets.Size; i++)
                {
                    ListViewItem item = new ListViewItem(geom.AbsExecutive.SelectionSets[i].Name);
                    if (geom.GetType() == typeof(VPGASubDObject))
                    {
                        subdSelectionList.Items.Add(item);
                    }
                    else
                    {
                        refMeshSelectionList.Items.Add(item);
                    }
                    // The NodeNumber, not the editable display name, is how handlers match an item
                    // to its set.
                    item.Tag = geom.AbsExecutive.SelectionSets[i].NodeNumber;
                    item.Checked = geom.AbsExecutive.SelectionSets[i].IsVisible;
                    // Exact type checks choose the icon. MeshFaceSelection shares the face icon,
                    // and any other selection type keeps the ListView default index of -1, with no
                    // image.
                    if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(PolyFaceSelection))
                    {
                        item.ImageIndex = (int)IwImageIndex.Face;
                    }
                    else if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(PolyEdgeSelection))
                    {
                        item.ImageIndex = (int) IwImageIndex.Edge;
                    }
                    else if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(PolyVertexSelection))
                    {
                        item.ImageIndex = (int) IwImageIndex.Vertex;
                    }
                    else if (geom.AbsExecutive.SelectionSets[i].GetType() == typeof(MeshFaceSelection))
                    {
                        item.ImageIndex = (int)IwImageIndex.Face;
                    }
                }

            }
            m_InUpdateUI = false;
        }

        /// <summary>
        /// The event also fires when the old item is deselected, so an empty selection only
        /// disables Remove. Otherwise the first selected item becomes the current selection, SubD
        /// node data is invalidated, and the gizmo moves to the selection.
        /// </summary>
        private void subdSelectionList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if(m_InUpdateUI)
            {
                return;
            }
            if(subdSelectionList.SelectedItems.Count == 0)
            {
                removeButton.Enabled = false;
                return;
            }
            removeButton.Enabled = true;
            ListViewItem item = subdSelectionList.SelectedItems[0];
            SetSelectionSet(item);
            if (SubDObject != null)
            {
                SubDObject.Invalidate((ValidationTypes)IwManipModeValidations.NODE_VALID);
            }
            SnapGizmoOnSelection();
        }
        /// <summary>
        /// Mirrors the SubD handler for the mesh list, invalidating node data on the mesh instead.
        /// </summary>
        private void refMeshSelectionList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if(m_InUpdateUI)
            {
                return;
            }
            if(refMeshSelectionList.SelectedItems.Count == 0)
            {
                removeButton.Enabled = false;
                return;
            }
            removeButton.Enabled = true;
            ListViewItem item = refMeshSelectionList.SelectedItems[0];
            SetSelectionSet(item);
            if (MeshObject != null)
            {
                MeshObject.Invalidate((ValidationTypes)IwManipModeValidations.NODE_VALID);
            }
            SnapGizmoOnSelection();
        }

        /// <summary>
        /// Searches the sets of Global.CurrentEditingObject for every set whose NodeNumber equals
        /// the item's Tag. Each match takes the check state as its visibility and is sent as a
        /// SelectionCmd; then selection, topology and node data are invalidated, the selection
        /// window status is updated, and views repaint. Returns true only when a matching set
        /// selects at least one element, so callers can tell an empty or missing set.
        /// </summary>
        private bool SetSelectionSet(ListViewItem item)
        {       
            bool foundMatch = false;
            if (item != null)
            {
                int nodeNumber = (int)item.Tag;
                AbstractGeomObject obj = Global.CurrentEditingObject;
                if (obj == null)
                {
                    return foundMatch;
                }
                for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
                {
                    AbstractTopologySelection curSelection = obj.AbsExecutive.SelectionSets[i];
                    if (curSelection.NodeNumber == nodeNumber)
                    {
                        curSelection.IsVisible = item.Checked;
                        new SelectionCmd(obj.AbsExecutive, curSelection).Send();
                        if (curSelection.GetSelectionCount() > 0)
                        {
                            foundMatch = true;
                        }
                        obj.Invalidate((ValidationTypes)IwGraphicObjectValidations.SEL_VALID | (ValidationTypes)IwGraphicObjectValidations.ALL_TOPO_VALID | (ValidationTypes)IwManipModeValidations.NODE_VALID);
                        GlobalFramework.UICallback.UpdateSubObjectSelectionWindowStatus();
                        Global.RepaintAllViews();
                    }
                }
            }
            return foundMatch;
        }

        /// <summary>
        /// Without an active selection command mode, this only repaints.
        /// </summary>
        private void SnapGizmoOnSelection()
        {
            var selecitonMode = SelectionMode;
            if (selecitonMode != null)
            {
                selecitonMode.SnapGizmoPlacementToSelection(false, false);
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Skips code-driven changes and any change made while the list has no focused item. A
        /// non-empty set runs the unhide or hide command by name to match the new check state.
        /// Otherwise the check is put back, with the flag raised so that change does not come back
        /// into this handler.
        /// </summary>
        private void subdSelectionList_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            if(m_InUpdateUI || subdSelectionList.FocusedItem==null)
            {
                return;
            }
            ListViewItem item = e.Item;
            if(item == null)
            {
                return;
            }
            if(SetSelectionSet(item))
            {
                if(item.Checked)
                {
                    GlobalFramework.UICallback.ExecuteCommand("SubDUnHideSelectedFacesCommand");
                }
                else
                {
                    GlobalFramework.UICallback.ExecuteCommand("SubDHideFacesCommand");
                }
            }
            else
            {
                m_InUpdateUI = true;
                item.Checked = !item.Checked;
                m_InUpdateUI = false;
            }

        }
        /// <summary>
        /// Unlike the SubD list, this hides or shows mesh faces directly by id instead of through
        /// named commands. It stops at the first set whose NodeNumber matches the item, takes its
        /// selected ids and stores the new visibility.
        /// </summary>
        private void refMeshSelectionList_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            if(m_InUpdateUI || refMeshSelectionList.FocusedItem==null)
            {
                return;
            }
            ListViewItem item = e.Item;
            if(item == null)
            {
                return;
            }
            VPGAMeshObject mesh = MeshObject as VPGAMeshObject;
            if(mesh == null)
            {
                return;
            }
            IwTArray<int> selIds = new IwTArray<int>();
            bool foundSelectionSet = false;
            for (int i = 0; i < mesh.AbsExecutive.SelectionSets.Size; i++)
            {
                if (mesh.AbsExecutive.SelectionSets[i].NodeNumber == (int)item.Tag)
                {
                    selIds = mesh.AbsExecutive.SelectionSets[i].GetSelectedIds();
                    mesh.AbsExecutive.SelectionSets[i].IsVisible = item.Checked;
                    foundSelectionSet = true;
                    break;
                }
            }

            if (foundSelectionSet)
            {
                try
                {
                    // The finally block puts the cursor back even if a mesh call throws.
                    Cursor.Current = Cursors.WaitCursor;

                    bool changed = false;
                    if (item.Checked)
                    {
                        mesh.ShowFacesUsingIds(selIds);
                        changed = true;
                    }
                    else
                    {
                        mesh.HideGivenFacesUsingIds(selIds);
                        changed = true;
                    }


                    if (changed)
                    {
                        // The mesh is fully updated and its topology, UV, element and wireframe
                        // and shaded render data invalidated before UpdateMeshes, so the views
                        // draw the new hidden state.
                        mesh.ForceFullUpdate();
                        mesh.Invalidate((ValidationTypes) (IwGraphicObjectValidations.ALL_TOPO_VALID |
                                                           IwGraphicObjectValidations.UV_VALID |
                                                           IwGraphicObjectValidations.ELEMENT_VALID |
                                                           IwGraphicObjectValidations.RENDER_WIREFRAME_VALID |
                                                           IwGraphicObjectValidations.RENDER_SHADED_VALID));
                        mesh.UpdateMeshes();
                        Global.RepaintAllViews();
                    }
                }
                finally
                {
                    Cursor.Current = Cursors.Default;

                }
            }
            else
            {
                // No set has this node number, so the check box is put back without running this
                // handler again.
                m_InUpdateUI = true;
                item.Checked = !item.Checked;
                m_InUpdateUI = false;
            }
        }


        /// <summary>
        /// The selected tab decides which list and object are used. The first set with the item's
        /// NodeNumber is removed and the lists are rebuilt. Nothing happens if no item is selected
        /// or no set matches.
        /// </summary>
        private void removeButton_Click(object sender, System.EventArgs e)
        {
            if (selectionTabControl.SelectedTab == subdTabPage)
            {
                if (subdSelectionList.SelectedItems.Count == 0)
                {
                    return;
                }
                ListViewItem item = subdSelectionList.SelectedItems[0];
                if (item != null)
                {
                    int nodeNumber = (int)item.Tag;
                    AbstractGeomObject obj = SubDObject;
                    if (obj != null)
                    {
                        for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
                        {
                            if (obj.AbsExecutive.SelectionSets[i].NodeNumber == nodeNumber)
                            {
                                obj.AbsExecutive.SelectionSets.RemoveAt(i);
                                UpdateSelectionSetList();
                                return;
                            }
                        }
                    }
                }

            }
            else
            {
                if (refMeshSelectionList.SelectedItems.Count == 0)
                {
                    return;
                }
                ListViewItem item = refMeshSelectionList.SelectedItems[0];
                if (item != null)
                {
                    int nodeNumber = (int)item.Tag;
                    AbstractGeomObject obj = MeshObject;
                    if (obj != null)
                    {
                        for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
                        {
                            if (obj.AbsExecutive.SelectionSets[i].NodeNumber == nodeNumber)
                            {
                                obj.AbsExecutive.SelectionSets.RemoveAt(i);
                                UpdateSelectionSetList();
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null label (edit ended without a new name) is ignored. An empty or duplicate name
        /// cancels the edit, so the list shows the old text again. Otherwise the first SubD set
        /// with the item's NodeNumber is renamed.
        /// </summary>
        private void subdSelectionList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (!ValidNewName(e))
            {
                return;
            }
            ListViewItem item = subdSelectionList.Items[e.Item];
            string newName = e.Label.ToString();
            int nodeNumber = (int)item.Tag;
            AbstractGeomObject obj = SubDObject;
            for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
            {
                if (obj.AbsExecutive.SelectionSets[i].NodeNumber == nodeNumber)
                {
                    obj.AbsExecutive.SelectionSets[i].Name = newName;
                    return;
                }
            }
        }

        /// <summary>
        /// Same rename rules as the SubD list, applied to the mesh object's sets.
        /// </summary>
        private void refMeshSelectionList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (!ValidNewName(e))
            {
                return;
            }
            ListViewItem item = refMeshSelectionList.Items[e.Item];
            string newName = e.Label.ToString();
            int nodeNumber = (int)item.Tag;
            AbstractGeomObject obj = MeshObject;
            for (int i = 0; i < obj.AbsExecutive.SelectionSets.Size; i++)
            {
                if (obj.AbsExecutive.SelectionSets[i].NodeNumber == nodeNumber)
                {
                    obj.AbsExecutive.SelectionSets[i].Name = newName;
                    return;
                }
            }
        }
        /// <summary>
        /// Focus goes back to the list when editing starts so the edit box stays active.
        /// </summary>
        private void refMeshSelectionList_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Keep editing box focused by keeping the parent list item focused as well.
            refMeshSelectionList.Focus();
        }
        private void subdSelectionList_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Keep editing box focused by keeping the parent list item focused as well.
            subdSelectionList.Focus();
        }
        /// <summary>
        /// Returns the edited object when it is a VPGAMeshObject. For a SubD it returns the
        /// reference geometry if that is a VPGAMeshObject, and null in every other case.
        /// </summary>
        private VPGAMeshObject GetMeshObject()
        {
            VPGAMeshObject meshObject = null;
            AbstractGeomObject obj = Global.CurrentEditingObject;
            if (obj == null)
            {
                return null;
            }
            meshObject = obj as VPGAMeshObject;
            if(meshObject != null)
            {
                return meshObject;
            }
            VPGASubDObject subdObj = obj as VPGASubDObject;
            if(subdObj != null)
            {
                meshObject = subdObj.ReferenceGeometry as VPGAMeshObject;
            }
            return meshObject;
        }
        /// <summary>
        /// Null unless the edited object is a VPGASubDObject.
        /// </summary>
        private VPGASubDObject GetSubDObject()
        {
            AbstractGeomObject obj = Global.CurrentEditingObject;
            if (obj == null)
            {
                return null;
            }
            return obj as VPGASubDObject;
        }


        /// <summary>
        /// A null label returns false without cancelling. A rejected name sets CancelEdit so the
        /// old text stays.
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
        /// Rejects the empty string and any name already used by a set of the edited object. The ==
        /// test is ordinal and case-sensitive, so "Selection_1" is allowed next to "selection_1".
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
                if (obj.AbsExecutive.SelectionSets[i].Name == name)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
        

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Frees the designer container's components only on an explicit dispose, then lets the
            // base class release its own resources.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Both lists use the ListViewItem Tag to hold a selection set's NodeNumber as an int, and
        /// the handlers cast it back.
        /// </summary>
        private ListView subdSelectionList;
        private System.Windows.Forms.Button addSelectionSetButton;
        private System.Windows.Forms.Button removeButton;
        private System.Windows.Forms.TabControl selectionTabControl;
        private System.Windows.Forms.TabPage subdTabPage;
        private System.Windows.Forms.TabPage refMeshTab;
        private System.Windows.Forms.ListView refMeshSelectionList;

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.subdSelectionList = new System.Windows.Forms.ListView();
            this.addSelectionSetButton = new System.Windows.Forms.Button();
            this.removeButton = new System.Windows.Forms.Button();
            this.selectionTabControl = new System.Windows.Forms.TabControl();
            this.subdTabPage = new System.Windows.Forms.TabPage();
            this.refMeshTab = new System.Windows.Forms.TabPage();
            this.refMeshSelectionList = new System.Windows.Forms.ListView();
            this.selectionTabControl.SuspendLayout();
            this.subdTabPage.SuspendLayout();
            this.refMeshTab.SuspendLayout();
            this.SuspendLayout();
            // 
            // subdSelectionList
            // 
            this.subdSelectionList.Alignment = System.Windows.Forms.ListViewAlignment.Left;
            this.subdSelectionList.View = System.Windows.Forms.View.Details;
            this.subdSelectionList.CheckBoxes = true;
            this.subdSelectionList.FullRowSelect = true;
            this.subdSelectionList.HideSelection = false;
            this.subdSelectionList.LabelEdit = true;
            this.subdSelectionList.LabelWrap = false;
            this.subdSelectionList.Location = new System.Drawing.Point(0, 0);
            this.subdSelectionList.MultiSelect = false;
            this.subdSelectionList.Name = "subdSelectionList";
            this.subdSelectionList.Size = new System.Drawing.Size(140, 200);
            this.subdSelectionList.TabIndex = 3;
            this.subdSelectionList.UseCompatibleStateImageBehavior = false;
            this.subdSelectionList.View = System.Windows.Forms.View.SmallIcon;
            this.subdSelectionList.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.subdSelectionList_AfterLabelEdit);
            this.subdSelectionList.BeforeLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.subdSelectionList_BeforeLabelEdit);
            this.subdSelectionList.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.subdSelectionList_ItemChecked);
            this.subdSelectionList.SelectedIndexChanged += new System.EventHandler(this.subdSelectionList_SelectedIndexChanged);
            this.subdSelectionList.Scrollable = true;
            // 
            // addSelectionSetButton
            // 
            this.addSelectionSetButton.Location = new System.Drawing.Point(10, 11);
            this.addSelectionSetButton.Name = "addSelectionSetButton";
            this.addSelectionSetButton.Size = new System.Drawing.Size(70, 23);
            this.addSelectionSetButton.TabIndex = 4;
            this.addSelectionSetButton.Text = "Add";
            this.addSelectionSetButton.UseVisualStyleBackColor = true;
            this.addSelectionSetButton.Click += new System.EventHandler(this.addSelectionSetButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Location = new System.Drawing.Point(85, 11);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(70, 23);
            this.removeButton.TabIndex = 5;
            this.removeButton.Text = "Remove";
            this.removeButton.UseVisualStyleBackColor = true;
            this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
            // 
            // selectionTabControl
            // 
            if (SubDObject != null)
            {
                this.selectionTabControl.Controls.Add(this.subdTabPage);
            }
            if (MeshObject != null)
            {
                this.selectionTabControl.Controls.Add(this.refMeshTab);
            }
            this.selectionTabControl.Location = new System.Drawing.Point(12, 39);
            this.selectionTabControl.Name = "selectionTabControl";
            this.selectionTabControl.SelectedIndex = 0;
            this.selectionTabControl.Size = new System.Drawing.Size(145, 200);
            this.selectionTabControl.TabIndex = 6;
            // 
            // subdTabPage
            // 
            this.subdTabPage.Controls.Add(this.subdSelectionList);
            this.subdTabPage.Location = new System.Drawing.Point(4, 22);
            this.subdTabPage.Name = "subdTabPage";
            this.subdTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.subdTabPage.Size = new System.Drawing.Size(140, 200);
            this.subdTabPage.TabIndex = 0;
            this.subdTabPage.Text = "SubD";
            this.subdTabPage.UseVisualStyleBackColor = true;
            // 
            // refMeshTab
            // 
            this.refMeshTab.Controls.Add(this.refMeshSelectionList);
            this.refMeshTab.Location = new System.Drawing.Point(4, 22);
            this.refMeshTab.Name = "refMeshTab";
            this.refMeshTab.Padding = new System.Windows.Forms.Padding(3);
            this.refMeshTab.Size = new System.Drawing.Size(140, 200);
            this.refMeshTab.TabIndex = 1;
            this.refMeshTab.Text = "Reference Mesh";
            if (SubDObject == null)
            {
                this.refMeshTab.Text = "Mesh";
            }
            this.refMeshTab.UseVisualStyleBackColor = true;
            // 
            // refMeshSelectionList
            // 
            this.refMeshSelectionList.Alignment = System.Windows.Forms.ListViewAlignment.Left;
            this.refMeshSelectionList.CheckBoxes = true;
            this.refMeshSelectionList.FullRowSelect = true;
            this.refMeshSelectionList.Location = new System.Drawing.Point(0, 0);
            this.refMeshSelectionList.Name = "refMeshSelectionList";
            this.refMeshSelectionList.Size = new System.Drawing.Size(140, 200);
            this.refMeshSelectionList.LabelEdit = true;
            this.refMeshSelectionList.LabelWrap = false;
            this.refMeshSelectionList.TabIndex = 0;
            this.refMeshSelectionList.UseCompatibleStateImageBehavior = false;
            this.refMeshSelectionList.View = System.Windows.Forms.View.SmallIcon;
            this.refMeshSelectionList.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.refMeshSelectionList_AfterLabelEdit);
            this.refMeshSelectionList.BeforeLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.refMeshSelectionList_BeforeLabelEdit);
            this.refMeshSelectionList.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.refMeshSelectionList_ItemChecked);
            this.refMeshSelectionList.SelectedIndexChanged += new System.EventHandler(this.refMeshSelectionList_SelectedIndexChanged);

            // 
            // UISelectionSetManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(170, 250);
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
        #endregion
    }
}
