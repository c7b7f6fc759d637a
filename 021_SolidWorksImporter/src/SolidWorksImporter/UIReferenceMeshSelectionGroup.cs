/*
 * Provides the selection panel used while a reference mesh is being edited. The constructor first
 * serializes the current editing mesh with BinaryFormatter, so that a later
 * RestoreMeshStateOnCancel can swap it back in, or ClearSavedMeshState can drop it. UpdateUI
 * copies the selection command mode's state into the controls while m_suppressCommand is raised,
 * which keeps the handlers from writing those programmatic changes back. When the user acts, the
 * handlers either set properties on the mode or run add-in commands by label, and then repaint the
 * main window. While the control is shown it listens to the mode's PropertyChanged event and
 * rebuilds the controls each time it fires.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Geom;
using Teltazo.SolidsSharp.Granular;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphicInterfaces;
using Teltazo.VPGAGraphManager;
using Teltazo.WPF;
using Resources = Teltazo.VPGASubObjectCommands.Resources;

namespace SolidWorksImporter
{
    public partial class UIReferenceMeshSelectionGroup : SwUserControl
    {
        /// <summary>
        /// Holds the serialized snapshot of the mesh, positioned at 0. It is null when there was no
        /// mesh, when serialization threw, or after RestoreMeshStateOnCancel or ClearSavedMeshState
        /// has used it up, so it can be restored at most once.
        /// </summary>
        ChunkedMemoryStream m_savedMeshStream = null;
        /// <summary>
        /// Set to true only while UpdateUI or UpdateControls is pushing mode state into the
        /// controls. Every handler except the expand and shrink clicks checks it, so those Checked
        /// and Value changes neither change the mode nor run commands.
        /// </summary>
        bool m_suppressCommand = false;

        // for making sure the control doesn't get too small
        int m_minSize = 0;

        /// <summary>
        /// Casts the global editing object to VPGAMeshObject. The result is null when the object
        /// being edited is of another type, and every member here that dereferences it would then
        /// throw.
        /// </summary>
        private Teltazo.VPGATopLevelObjects.VPGAMeshObject MeshObj
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject as Teltazo.VPGATopLevelObjects.VPGAMeshObject;
            }
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription, even when this and
        /// OnVisibleChanged both subscribe, because removing a handler that is not attached does
        /// nothing.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            VPGASubObjectSelectionCmdMode mode = Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode();
            if (mode != null)
            {
                mode.PropertyChanged -= OnCommandPropChange;
                mode.PropertyChanged += OnCommandPropChange;
            }
        }

        /// <summary>
        /// Subscribes while the control is visible and unsubscribes when it is hidden, so a hidden
        /// panel stops rebuilding itself on mode changes. It uses the same remove-then-add pattern
        /// as OnHandleCreated.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (this.Visible)
            {
                VPGASubObjectSelectionCmdMode mode = Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode();
                if (mode != null)
                {
                    mode.PropertyChanged -= OnCommandPropChange;
                    mode.PropertyChanged += OnCommandPropChange;
                }
            }
            else
            {
                VPGASubObjectSelectionCmdMode mode = Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode();
                if (mode != null)
                {
                    mode.PropertyChanged -= OnCommandPropChange;
                }
            }
        }

        /// <summary>
        /// Ignores which property changed and reruns InitControls for every change. That rechecks
        /// the feature manager width and refreshes every control through UpdateUI.
        /// </summary>
        private void OnCommandPropChange(Object sender, PropertyChangedEventArgs propChangeArg)
        {
            InitControls();
        }

        /// <summary>
        /// Fetched anew on each access instead of being cached, so a handler always sees the mode
        /// that is current when it fires. It can be null, and UpdateUI and UpdateControls then do
        /// nothing.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode();
            }
        }

        public UIReferenceMeshSelectionGroup()
        {
            // save the state of the reference mesh
            SaveMeshState();
            
            // Must run before the steps below, because they configure and fill the controls that
            // it creates. SaveMeshState touches no controls, so it can run first.
            InitializeComponent();

            BackColor = SubdivisionEditor.Addin.backColor;

            // Ranges and units are set here, before InitControls lets UpdateUI assign the mode's
            // values to the boxes.
            InitParsedNumberBoxes();

            InitControls();

            SetToolTips();
        }

        void SaveMeshState()
        {
            // Dereferences MeshObj without a check, so building this control expects the current
            // editing object to be a mesh object. A null mesh leaves m_savedMeshStream null, and a
            // later restore then takes the error branch.
            IwMesh mesh = MeshObj.meshExecutive.Mesh;
            if (mesh != null)
            {
                try
                {
                    m_savedMeshStream = new ChunkedMemoryStream();

                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // Serializes the whole mesh graph into memory. The restore later reads it back
                    // from position 0.
                    bf.Serialize(m_savedMeshStream, mesh);
                    m_savedMeshStream.Flush();

                    // reset the position so the reader can start from the start.
                    m_savedMeshStream.Position = 0;
                }
                catch (Exception)
                {
                    // When serialization fails, the partly written stream is closed and dropped,
                    // so a restore reports an error rather than reading incomplete data.
                    m_savedMeshStream.Close();
                    m_savedMeshStream = null;
                }
            }
        }

        /// <summary>
        /// Deserializes the snapshot into a new mesh, disposes the current mesh, and installs the
        /// new one on the mesh executive. It then passes the new mesh to the reference geometry
        /// container of the first SubD object that references this mesh object. Finally it disposes
        /// the stream and clears the field, so calling it again only raises the error message.
        /// </summary>
        public void RestoreMeshStateOnCancel()
        {
            // restore the state of the mesh
            if (m_savedMeshStream != null)
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // Reads from the start because SaveMeshState reset Position to 0. The as cast
                // yields null if the stream holds some other type.
                IwMesh mesh = bf.Deserialize(m_savedMeshStream) as IwMesh;

                // dispose of the current mesh for memory saving
                MeshObj.meshExecutive.Mesh.Dispose();

                // The old mesh was disposed just before this line, while it could still be reached
                // through the executive. After this assignment nothing here refers to it any more.
                MeshObj.meshExecutive.Mesh = mesh;
                // Only the SubD object whose reference geometry is this mesh object gets the
                // restored mesh. Other objects keep whatever mesh they held.
                foreach (VPGASubDObject subdObj in Teltazo.VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer.Children)
                {
                    // Casting both sides to object forces a reference identity comparison, which
                    // bypasses any overloaded == on these types.
                    if ((object)subdObj.ReferenceGeometry == (object)MeshObj)
                    {
                        (subdObj.SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer).SetMesh(mesh);
                        // Only the first matching SubD object is updated.
                        break;
                    }
                }

                // Disposing and nulling the stream makes later restore or clear calls see that no
                // snapshot exists.
                m_savedMeshStream.Dispose();
                m_savedMeshStream = null;
            }
            else
            {
                IwAssert.Message("Error accessing reference mesh stream.");
            }
        }

        /// <summary>
        /// Throws away the snapshot and leaves the live mesh untouched. The finally block clears
        /// the field even if Dispose throws, and repeated calls do nothing once the field is null.
        /// </summary>
        public void ClearSavedMeshState()
        {
            if (m_savedMeshStream != null)
            {
                try
                {
                    m_savedMeshStream.Dispose();
                }
                finally
                {
                    m_savedMeshStream = null;
                }
            }
        }

        /// <summary>
        /// Gives all three boxes sliders and disallows functions. The paint brush box takes 0 to
        /// 100 with one decimal, the ring box takes whole numbers from 1 to 100, and the angle box
        /// takes 0 to 360 with one decimal in angle units. Each box starts disabled: UpdateUI and
        /// the advanced-expand handler enable the ring and angle boxes, and only the paint checkbox
        /// handler enables the brush box.
        /// </summary>
        void InitParsedNumberBoxes()
        {
            paintSelBox.HasSlider = true;
            paintSelBox.AllowFunctions = false;

            advRingBox.HasSlider = true;
            advAngleBox.HasSlider = true;
            advRingBox.AllowFunctions = false;
            advAngleBox.AllowFunctions = false;

            VPGASubObjectSelectionCmdMode mode = SelectionMode;
            if (mode != null)
            {
                // Sets the initial layout: the advanced boxes are expanded or collapsed to match
                // the mode's flag, while the paint box always starts collapsed. With no mode, both
                // keep their designer layout.
                SwUICallback.ExpandOrCollapseNumberBox(advancedExpandCheck, advRingBox, advAngleBox, ringLabel, angleLabel, mode.AdvancedExpansionEnabled);
                SwUICallback.ExpandOrCollapseNumberBox(paintSelectionCheck, paintSelBox, false);
            }

            paintSelBox.Minimum = 0;
            paintSelBox.Maximum = 100;
            paintSelBox.Increment = 1;
            paintSelBox.DecimalPlaces = 1;
            paintSelBox.Enabled = false;
            paintSelBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;

            advRingBox.Minimum = 1;
            advRingBox.Maximum = 100;
            advRingBox.Increment = 1;
            advRingBox.DecimalPlaces = 0;
            advRingBox.Enabled = false;
            advRingBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;

            advAngleBox.Minimum = 0;
            advAngleBox.Maximum = 360;
            advAngleBox.Increment = 1;
            advAngleBox.DecimalPlaces = 1;
            advAngleBox.Enabled = false;
            advAngleBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
        }

        /// <summary>
        /// Labels one to three get their text only here, from localized strings, and the same
        /// string table supplies all the tooltips except the literal one for lockButton.
        /// </summary>
        void SetToolTips()
        {
            IwToolTip toolTipProvider = new IwToolTip();

            label1.Text = Resources.Strings.CommandStrings.UISelectGrp_SelectionFilters;
            label2.Text = Resources.Strings.CommandStrings.UISelectGrp_SelectionTools;
            label3.Text = Resources.Strings.CommandStrings.UISelectGrp_TriadOrientation;

            toolTipProvider.SetToolTip(expandSelectionButton, Resources.Strings.CommandStrings.UISubDMod_Tip_ExpandSelection);
            toolTipProvider.SetToolTip(shrinkSelectionButton, Resources.Strings.CommandStrings.UISubDMod_Tip_ShrinkSelection);
            toolTipProvider.SetToolTip(backCullRadio,         Resources.Strings.CommandStrings.UISubDMod_Tip_BackCull);
            toolTipProvider.SetToolTip(elementRadio,          Resources.Strings.CommandStrings.UISubDApp_Tip_SelectConnectedGroup);
            toolTipProvider.SetToolTip(faceRadio,             Resources.Strings.CommandStrings.UISubDApp_Tip_Faces);
            toolTipProvider.SetToolTip(clusterRadio,          Resources.Strings.CommandStrings.UISubDApp_Tip_FaceCluster);
            toolTipProvider.SetToolTip(selectAllButton,       Resources.Strings.CommandStrings.UISubDApp_Tip_SelAll);
            toolTipProvider.SetToolTip(invertButton,          Resources.Strings.CommandStrings.UISubDApp_Tip_InvertSel);
            toolTipProvider.SetToolTip(hideButton,            Resources.Strings.CommandStrings.UISubDMod_Tip_Hide);
            toolTipProvider.SetToolTip(unhideButton,          Resources.Strings.CommandStrings.UISubDMod_Tip_UnHide);

            toolTipProvider.SetToolTip(geomRadio,            Resources.Strings.CommandStrings.UISelection_TriadGeom);
            toolTipProvider.SetToolTip(screenRadio,          Resources.Strings.CommandStrings.UISelection_TriadScreen);
            toolTipProvider.SetToolTip(worldRadio,           Resources.Strings.CommandStrings.UISelection_TriadWorld);
            toolTipProvider.SetToolTip(lockButton,           "Lock the gizmo placement to help with moving geometry.");

            toolTipProvider.SetToolTip(paintSelectionCheck, Resources.Strings.CommandStrings.UIAdvGrp_PaintSelectionCheck);
        }

        /// <summary>
        /// Stores the current width as the floor that the resize handler compares against. It then
        /// widens the feature manager pane when the pane is narrower than clusterRadio's X plus 2.1
        /// of its widths. At the designer sizes that is 87 + (int)(2.1 × 35) = 87 + 73 = 160
        /// pixels.
        /// </summary>
        private void InitControls()
        {
            // for making sure the control doesn't get too small
            m_minSize = Width;
            if (SubdivisionEditor.Addin != null && SubdivisionEditor.Addin.ActiveModDoc != null)
            {
                // The int cast truncates the product, so 73.5 becomes 73.
                int minWidthToDisplay = clusterRadio.Location.X + (int)(2.1 * clusterRadio.Width);
                if (SubdivisionEditor.Addin.ActiveModDoc.GetFeatureManagerWidth() < minWidthToDisplay)
                {
                    SubdivisionEditor.Addin.ActiveModDoc.SetFeatureManagerWidth(minWidthToDisplay);
                }
            }

            UpdateUI();
        }

        /// <summary>
        /// Copies every mode value into its control with suppression on, so no handler writes back.
        /// For the orientation radios, eLockedOrientation clears all three and leaves lockButton
        /// unchanged.
        /// </summary>
        public void UpdateUI()
        {
            VPGASubObjectSelectionCmdMode mode = SelectionMode;
            if (SelectionMode != null)
            {
                m_suppressCommand = true;

                geomRadio.Checked     = mode.Orientation == GizmoOrientation.eGeometry;
                screenRadio.Checked   = mode.Orientation == GizmoOrientation.eScreen;
                worldRadio.Checked    = mode.Orientation == GizmoOrientation.eWorld;

                // The brush size is assigned even though the brush box stays disabled, so the
                // slider always shows the mode's value.
                paintSelBox.Value = mode.BrushSize;

                // check to see which radio should be checked (mode here references the selection mode (AKA face selection vs face cluster selection))
                faceRadio.Checked = mode.SubObjectSelectionModeType == SubObjectType.eFace &&
                    mode.CurrentSubObjectOptions == SubObjectOptions.eSubDFaceElem && // this also applies to mesh face element
                    !mode.ConnectedMode;
                // The three face radios split the cases so that at most one of them matches: face
                // is element mode without ConnectedMode, element is element mode with
                // ConnectedMode, and cluster is the cluster option. Any other sub-object type
                // clears all three.
                clusterRadio.Checked = mode.SubObjectSelectionModeType == SubObjectType.eFace &&
                    mode.CurrentSubObjectOptions == SubObjectOptions.eSubDFaceCluster; // this also applies to mesh by-normal and smoothing group selection
                elementRadio.Checked = mode.SubObjectSelectionModeType == SubObjectType.eFace &&
                    mode.CurrentSubObjectOptions == SubObjectOptions.eSubDFaceElem &&
                    mode.ConnectedMode;

                paintSelectionCheck.Checked = mode.UsePaintSelection;
                backCullRadio.Checked = mode.FrontFacingSelection;

                advancedExpandCheck.Checked = mode.AdvancedExpansionEnabled;
                advRingBox.Value = mode.AdvancedExpansionRings;
                advAngleBox.Value = (decimal)mode.AdvancedExpansionAngle;
                ringLabel.Visible = mode.AdvancedExpansionEnabled;
                angleLabel.Visible = mode.AdvancedExpansionEnabled;
                advRingBox.Enabled = mode.AdvancedExpansionEnabled;
                advAngleBox.Enabled = mode.AdvancedExpansionEnabled;

                // Gizmo editing is forced off in both the mode and the checkbox. This method runs
                // on every PropertyChanged while the control is subscribed, so any change to the
                // mode switches gizmo editing off again.
                mode.EnableGizmoEditing = false;
                enableGizmoEditing.Checked = false;

                m_suppressCommand = false;
            }
        }

        /// <summary>
        /// Refreshes only the radio that belongs to the given ribbon command label, and any other
        /// label changes nothing. Unlike UpdateUI, the face radio here does not look at
        /// ConnectedMode.
        /// </summary>
        public void UpdateControls(string commandName)
        {
            VPGASubObjectSelectionCmdMode mode = SelectionMode;
            if (mode != null)
            {
                m_suppressCommand = true;

                if (commandName == Teltazo.WPFSubD.UISubDModelingCommands.FaceSelectionRibbonCmd.Label)
                {
                    faceRadio.Checked = mode.SubObjectSelectionModeType == SubObjectType.eFace &&
                        mode.CurrentSubObjectOptions == SubObjectOptions.eSubDFaceElem; // this also applies to mesh face element
                }
                else if (commandName == Teltazo.WPFSubD.UISubDModelingCommands.FaceClusterSelectionRibbonCmd.Label)
                {
                    clusterRadio.Checked = mode.SubObjectSelectionModeType == SubObjectType.eFace &&
                        mode.CurrentSubObjectOptions == SubObjectOptions.eSubDFaceCluster; // this also applies to mesh by-normal and smoothing group selection
                }

                m_suppressCommand = false;
            }
        }

        /// <summary>
        /// The four orientation buttons sit directly on this control and form one auto-check group,
        /// so each change fires CheckedChanged on both the button being unchecked and the one being
        /// checked. The Checked test makes only the newly checked button write the orientation.
        /// </summary>
        private void geomRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button != null && button.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.eGeometry;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void screenRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button != null && button.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.eScreen;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void worldRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button != null && button.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.eWorld;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Selects the locked orientation. UpdateUI never checks this button, so the button keeps
        /// whatever state it had.
        /// </summary>
        void lockButton_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button != null && button.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.eLockedOrientation;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// The face, element and cluster radios sit in panel1, so they form a group apart from the
        /// orientation buttons. The sender must be this exact radio and be checked before the
        /// add-in runs the command by its label.
        /// </summary>
        private void faceRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button == faceRadio && button.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.FaceSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Cannot be reached during UpdateUI because of suppression. The value is stored as an int,
        /// within the box's range of 1 to 100.
        /// </summary>
        private void advRingBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox box = sender as ParsedNumberBox;
                if (box == advRingBox)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.AdvancedExpansionRings = (int)box.Value;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// The int cast truncates toward zero, so an entry of 45.7 is stored as 45.
        /// </summary>
        private void advAngleBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox box = sender as ParsedNumberBox;
                if (box == advAngleBox)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.AdvancedExpansionAngle = (int)box.Value;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// The cluster radio is hidden and disabled in the designer, so only code can check it,
        /// through UpdateUI or UpdateControls, and suppression blocks this handler during both.
        /// </summary>
        private void clusterRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button == clusterRadio && button.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.FaceClusterSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void elementRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton button = sender as RadioButton;
                if (button == elementRadio && button.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.SelectGroup);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// After the command runs, the status text is rebuilt from the new selection.
        /// </summary>
        private void selectAllButton_Click(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                Button button = sender as Button;
                if (button == selectAllButton)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.SelectAll);

                    SetSelectionCount();

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void invertButton_Click(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                Button button = sender as Button;
                if (button == invertButton)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.InvertSelection);

                    SetSelectionCount();

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Builds text such as "3 Faces Selected". When the mode is eAll, a null or face selection
        /// counts as faces and a vertex selection as vertices. Edge mode halves the id count, so 8
        /// ids give 4. Vertices read "1 Vertex" or "2 Vertices". Any other mode, edges included,
        /// gets the word All, with an s added when the count is not 1.
        /// </summary>
        private void SetSelectionCount()
        {
            // Debug.Assert runs only in debug builds, so release builds go on even when the object
            // is not a mesh.
            System.Diagnostics.Debug.Assert(Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject is Teltazo.VPGATopLevelObjects.VPGAMeshObject,
                "This command (face selection mode) only operates on meshes.");

            int iSelCount = 0;

            SubObjectType selMode = SelectionMode.SubObjectSelectionModeType;

            // if selection is uninitialized, this will display a face count, which is inaccurate
            if (selMode == SubObjectType.eAll)
            {
                if (MeshObj.AbsExecutive.CurrentSelection == null ||
                    MeshObj.AbsExecutive.CurrentSelection as MeshFaceSelection != null)
                {
                    selMode = SubObjectType.eFace;
                }
                else if (MeshObj.AbsExecutive.CurrentSelection as MeshVertexSelection != null)
                {
                    selMode = SubObjectType.eVertex;
                }
            }

            // A missing selection counts as zero, which produces "0 Faces Selected".
            iSelCount = MeshObj.AbsExecutive.CurrentSelection == null ? 0 : MeshObj.AbsExecutive.CurrentSelection.GetSelectedIds().Size;

            if (selMode == SubObjectType.eEdge)
            {
                iSelCount /= 2;
            }

            StringBuilder statusString = new StringBuilder();

            statusString.Append(iSelCount);

            if (selMode == SubObjectType.eFace)
            {
                statusString.Append(" Face");
            }
            else if (selMode == SubObjectType.eVertex)
            {
                statusString.Append(" Vert");
                if (iSelCount != 1)
                {
                    statusString.Append("ice");
                }
                else
                {
                    statusString.Append("ex");
                }
            }
            else
            {
                statusString.Append(" All");
            }

            if (iSelCount != 1)
            {
                statusString.Append("s");
            }

            statusString.Append(" Selected");

            GlobalFramework.UICallback.SetSelectionViewerStatus(statusString.ToString());
        }

        private void hideButton_Click(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                Button button = sender as Button;
                if (button == hideButton)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.HideMeshFaces);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void unhideButton_Click(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                Button button = sender as Button;
                if (button == unhideButton)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.UnHideAllMeshFaces);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Only children whose exact runtime type is GroupBox are resized, because the GetType
        /// comparison skips subclasses. For a reported width of 300, the check compares 320 with
        /// m_minSize, and if 320 is larger the box becomes 280 wide.
        /// </summary>
        private void UISelectionGroup_Resize(object sender, EventArgs e)
        {
            ControlCollection controls = (sender as UIReferenceMeshSelectionGroup).Controls;
            for (int i = 0; i < controls.Count; i++)
            {
                Control ctrl = controls[i];
                if (ctrl.GetType() == typeof(GroupBox))
                {
                    GroupBox groupBox = (ctrl as GroupBox);
                    int featureManagerDocRegionWidth = SwUtilities.GetFeatureManagerWidth();
                    const int kExpectedVerticalScrollbarWidth = 20;
                    int actualTaskPaneWidthWithoutVerticalScrollbar = featureManagerDocRegionWidth + kExpectedVerticalScrollbarWidth;

                    // the reported feature manager width can be unreliably small, so only resize
                    // the groupboxes when a positive width is reported and the pane is wider than the
                    // control's minimum size.
                    if (featureManagerDocRegionWidth > 0 &&
                        actualTaskPaneWidthWithoutVerticalScrollbar > m_minSize)
                    {
                        groupBox.Width = featureManagerDocRegionWidth - kExpectedVerticalScrollbarWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the brush size truncated to an int, so 12.5 becomes 12. It then flags all meshes
        /// of the editing object and invalidates them with eGfxCurveUpdateNeeded before repainting.
        /// </summary>
        private void paintSelBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox box = sender as ParsedNumberBox;
                if (box == paintSelBox)
                {
                    SelectionMode.BrushSize = (int)box.Value;
                    AbstractGeomObject editingObj = Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject;
                    if (editingObj != null)
                    {
                        editingObj.SetAllMeshesAttributes(true);
                        editingObj.Invalidate(ValidationTypes.eGfxCurveUpdateNeeded);
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Painting and the transform gizmo exclude each other: turning paint selection on hides
        /// the gizmo and enables the brush box, and turning it off does the opposite. The box is
        /// also expanded or collapsed to match.
        /// </summary>
        private void paintSelectionCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox box = sender as CheckBox;
                if (box == paintSelectionCheck)
                {
                    SelectionMode.UsePaintSelection = box.Checked;
                    SelectionMode.XFormGizmo.IsVisible = !box.Checked;
                    paintSelBox.Enabled = box.Checked;
                    SwUICallback.ExpandOrCollapseNumberBox(paintSelectionCheck, paintSelBox, box.Checked);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Unlike the other handlers, expand and shrink do not check m_suppressCommand or the
        /// sender. They change the selection through the mode and then invalidate the mesh's
        /// display graphics so the change is redrawn.
        /// </summary>
        void expandSelectionButton_Click(object sender, EventArgs e)
        {
            SelectionMode.ExpandSelection();

            MeshObj.Invalidate(ValidationTypes.eDisplayGraphics);

            GlobalFramework.UICallback.RepaintMainWindow();
        }

        void shrinkSelectionButton_Click(object sender, EventArgs e)
        {
            SelectionMode.ShrinkSelection();

            MeshObj.Invalidate(ValidationTypes.eDisplayGraphics);

            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Only a user action reaches the mode here, because UpdateUI sets the checkbox to false
        /// with suppression on.
        /// </summary>
        void enableGizmoEditing_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox box = sender as CheckBox;
                if (box == enableGizmoEditing)
                {
                    SelectionMode.EnableGizmoEditing = enableGizmoEditing.Checked;
                }
            }
        }

        /// <summary>
        /// Keeps the mode flag, the enabled state of both boxes, the visibility of both labels, and
        /// the expanded layout in step, in the same way UpdateUI does for the mode's current value.
        /// </summary>
        private void advancedExpandCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox box = sender as CheckBox;
                if (box == advancedExpandCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.AdvancedExpansionEnabled = box.Checked;
                    }
                    advRingBox.Enabled = box.Checked;
                    advAngleBox.Enabled = box.Checked;
                    ringLabel.Visible = box.Checked;
                    angleLabel.Visible = box.Checked;
                    SwUICallback.ExpandOrCollapseNumberBox(advancedExpandCheck, advRingBox, advAngleBox, ringLabel, angleLabel, box.Checked);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Returns the first SubD object in the open context whose reference geometry is this mesh
        /// object, compared by reference identity as in RestoreMeshStateOnCancel, or null when
        /// there is no match.
        /// </summary>
        VPGASubDObject GetRefMeshParent()
        {
            VPGASubDObject parentObj = null;

            VPGAMeshObject currentObj = MeshObj;
            foreach (VPGASubDObject obj in Teltazo.VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer.Children)
            {
                if ((object)obj.ReferenceGeometry == (object)currentObj)
                {
                    parentObj = obj;
                    break;
                }
            }

            return parentObj;
        }

        /// <summary>
        /// backCullRadio is a CheckBox, so it toggles on its own outside the radio groups, and its
        /// Checked state is copied straight into FrontFacingSelection.
        /// </summary>
        void backCullRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox box = sender as CheckBox;
                if (box == backCullRadio)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.FrontFacingSelection = box.Checked;
                    }
                }
            }
        }
    }
}
