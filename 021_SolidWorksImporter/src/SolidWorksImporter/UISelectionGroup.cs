/*
 * Two-way binding between this panel's controls and the active sub-object selection mode of the
 * subdivision editor. UpdateUI copies the mode's state into the controls, and the CheckedChanged,
 * ValueChanged and Click handlers send user changes back, either by setting properties on the mode
 * or by running named editor commands, and then repaint the main window. The m_suppressCommand
 * flag is raised while UpdateUI or UpdateControls set controls in code, so the handlers ignore
 * those changes and nothing is echoed back. A SelectionChanged subscription on the SubD object
 * drives SetSelectionCount, which writes the selection-count status text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Cyborg3D;
using Teltazo.WPFSubD;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace SolidWorksImporter
{
    public partial class UISelectionGroup : SwUserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance of this panel. Together with s_lastType it
        /// holds the last count reported by SetSelectionCount, so an unchanged selection does not
        /// rewrite the status text. -1 means the last selection seen was null.
        /// </summary>
        private static int      s_lastNumSelected = 0;
        private static TopologyType s_lastType = TopologyType.NONE;
        /// <summary>
        /// Kept in a field so the SelectionChanged subscription uses one fixed delegate instance.
        /// That same instance could later be passed to -=.
        /// </summary>
        System.Action selectionAction;

        /// <summary>
        /// Read again on each access, so it follows whichever object is being edited now. It is
        /// null when that object is not a VPGASubDObject.
        /// </summary>
        VPGASubDObject Subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        /// <summary>
        /// Also read again on each access. It is null when there is no selection command mode, or
        /// when that mode is not a VPGASubObjectSelectionCmdMode or a subclass of it.
        /// </summary>
        VPGASubObjectSelectionCmdMode SelectionMode
        {
            get { return Global.GetSelectionCmdMode() as VPGASubObjectSelectionCmdMode; }
        }

        /// <summary>
        /// Connected to the selection mode's PropertyChanged in the constructor. Any property
        /// change on the mode refreshes every control.
        /// </summary>
        private void OnPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            UpdateUI();
        }
        /// <summary>
        /// Set to true while code writes control values. Setting Checked or Value raises the same
        /// events a user edit raises, and each handler tests this flag so it does not write back
        /// into the mode or run commands.
        /// </summary>
        bool m_suppressCommand;

        void Redraw()
        {
        }
        /// <summary>
        /// The steps run in a fixed order. The designer builds the controls first, then the number
        /// boxes are expanded or collapsed to match the mode. InitControls then loads values and
        /// tooltips. Event hookups come last, so no notification reaches controls that do not exist
        /// yet.
        /// </summary>
        public UISelectionGroup()
        {
            InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;
            InitParsedNumberBoxes();
            InitControls();

            // The subscription is made only if a selection mode exists when the panel is built. A
            // mode that appears later is still read by UpdateUI, but its property changes will not
            // reach this panel.
            if (SelectionMode != null)
            {
                SelectionMode.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChange);
            }

            // A new instance always starts with a null field, so this branch always runs in the
            // constructor.
            if (selectionAction == null)
            {
                selectionAction = new System.Action(SetSelectionCount);
                
            }

            // Each selection change on the SubD object leads to SetSelectionCount, which updates
            // the status text.
            if (Subd != null)
                Subd.SubDExec.SelectionChanged += selectionAction;
        }

        /// <summary>
        /// Shows or hides each value box to match whether its feature is on in the current mode.
        /// The overload with five controls handles the advanced-expand checkbox with both its boxes
        /// and their icon labels. When there is no mode, the boxes keep their designer layout.
        /// </summary>
        void InitParsedNumberBoxes()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UISelectionGroup));
            VPGASubObjectSelectionCmdMode selectionMode = SelectionMode;

            if (selectionMode != null)
            {
                SwUICallback.ExpandOrCollapseNumberBox(advancedExpandCheck, advRingBox, advAngleBox, ringLabel, angleLabel, selectionMode.AdvancedExpansionEnabled);
                SwUICallback.ExpandOrCollapseNumberBox(paintSelCheck, paintSelBox, selectionMode.UsePaintSelection);
                SwUICallback.ExpandOrCollapseNumberBox(softSelCheck, softSelBox, selectionMode.SoftSelectionEnabled);
            }
        }

        /// <summary>
        /// Set to the panel's starting width. UISelectionGroup_Resize uses it as the lower limit
        /// before it resizes any child group box.
        /// </summary>
        int minSize;

        /// <summary>
        /// Sets the minimum width, widens the host's FeatureManager pane when needed, loads control
        /// values, and then gives every control its caption or tooltip.
        /// </summary>
        void InitControls()
        {
            // Before any autoscaling, this is the designer width, 80 * 2 + 13 = 173.
            minSize = Width;

            if (SubdivisionEditor.Addin != null && null != SubdivisionEditor.Addin.ActiveModDoc)
            {
                // This local hides the field of the same name, so the field keeps the panel width.
                // Worked from the designer values: 127 + (int)(35 * 2.1) = 127 + (int)73.5 = 127 +
                // 73 = 200. The cast drops the fraction.
                int minSize = this.vertRadio.Location.X + (int)(vertRadio.Width * 2.1);
                // The FeatureManager pane is only ever widened here, never narrowed. A pane
                // already 200 or wider is left as it is.
                if (SubdivisionEditor.Addin.ActiveModDoc.GetFeatureManagerWidth() < minSize)
                {
                    SubdivisionEditor.Addin.ActiveModDoc.SetFeatureManagerWidth(minSize);
                }
            }

            // Runs before the tooltips are set, so the controls show the mode's values as soon as
            // the panel appears.
            UpdateUI();

            // The three section labels have empty text in the designer and get their localized
            // captions here. The filter and triad tooltips come from CommandStrings, while the
            // later tooltips are fixed English text.
            IwToolTip toolTip = new IwToolTip();
            label1.Text = CommandStrings.UISelectGrp_SelectionFilters;
            label2.Text = CommandStrings.UISelectGrp_SelectionTools;
            label3.Text = CommandStrings.UISelectGrp_TriadOrientation;
            toolTip.SetToolTip(expandSelectionButton, CommandStrings.UISubDMod_Tip_ExpandSelection);
            toolTip.SetToolTip(shrinkSelectionButton, CommandStrings.UISubDMod_Tip_ShrinkSelection);
            toolTip.SetToolTip(backCullRadio, CommandStrings.UISubDMod_Tip_BackCull);
            toolTip.SetToolTip(anyRadio, CommandStrings.UISubDApp_Tip_SelAny);
            toolTip.SetToolTip(faceRadio, CommandStrings.UISubDApp_Tip_Faces);
            toolTip.SetToolTip(edgeRadio, CommandStrings.UISubDApp_Tip_Edges);
            toolTip.SetToolTip(vertRadio, CommandStrings.UISubDApp_Tip_Verts);
            toolTip.SetToolTip(edgeLoopRadio, CommandStrings.UISubDApp_Tip_ELoop);
            toolTip.SetToolTip(edgeRingRadio, CommandStrings.UISubDApp_Tip_ERing);
            toolTip.SetToolTip(faceRingRadio, CommandStrings.UISubDApp_Tip_FRing);
            toolTip.SetToolTip(elementRadio, CommandStrings.UISubDApp_Tip_SelectElement);
            toolTip.SetToolTip(selectAllButton, CommandStrings.UISubDApp_Tip_SelAll);
            toolTip.SetToolTip(invertButton, CommandStrings.UISubDApp_Tip_InvertSel);
            toolTip.SetToolTip(hideButton, CommandStrings.UISubDMod_Tip_Hide);
            toolTip.SetToolTip(unhideButton, CommandStrings.UISubDMod_Tip_UnHide);
            toolTip.SetToolTip(geomRadio, CommandStrings.UISelection_TriadGeom);
            toolTip.SetToolTip(screenRadio, CommandStrings.UISelection_TriadScreen);
            toolTip.SetToolTip(worldRadio, CommandStrings.UISelection_TriadWorld);
            toolTip.SetToolTip(quickMoveCheck, CommandStrings.UIAdvGrp_QuickMoveCheck);
            toolTip.SetToolTip(constrainedCheck, CommandStrings.UIAdvGrp_ConstrainedCheck);
            toolTip.SetToolTip(softSelCheck, CommandStrings.UIAdvGrp_SoftSelCheck);
            toolTip.SetToolTip(softSelBox, CommandStrings.UIAdvGrp_SoftSelBox);
            toolTip.SetToolTip(creaseBox, CommandStrings.UIAdvGrp_CreaseBox);
            toolTip.SetToolTip(weight, CommandStrings.UIAdvGrp_CreaseBox);
            toolTip.SetToolTip(cornersRadio, "Stop at corners when selecting edge loops.");
            toolTip.SetToolTip(continuousSelectionRadio, "Enable continuous selection by dragging with the left mouse button down.  Holding the control key will toggle.");
            toolTip.SetToolTip(partialLoopButton, "Partial loop selection allows controlling selection of part of a full edge loop.");
            toolTip.SetToolTip(paintSelCheck, "Enable paint selection which allows the user to specify a brush size for faster selection.  Holding the control key removes selected items.");
            toolTip.SetToolTip(sensitiveTransformCheck, "Enable sensitive transforms with gizmo movements.");
            toolTip.SetToolTip(paintSelBox, "Control the brush size when using paint selection.");
            toolTip.SetToolTip(copyMoveRadio, "Allow for the creation of new geometry when transforming sub objects in selection mode.");
            toolTip.SetToolTip(scaleGroupsCheck, "Scale selected sub objects about their own, local origin.");
            toolTip.SetToolTip(lockButton, "Lock the gizmo placement to help with moving geometry.");
        }

        /// <summary>
        /// Pushes every setting of the mode into the controls. It does nothing when there is no
        /// mode. The suppression flag wraps only the assignments that can raise change events.
        /// </summary>
        public void UpdateUI()
        {
            if (SelectionMode != null)
            {
                m_suppressCommand = true;
                // Each triad radio is set from its own comparison. At most one of them comes out
                // true, and lockButton is not set here.
                geomRadio.Checked = SelectionMode.Orientation == GizmoOrientation.Local;
                screenRadio.Checked = SelectionMode.Orientation == GizmoOrientation.Screen;
                worldRadio.Checked = SelectionMode.Orientation == GizmoOrientation.World;
                // The filter radios live in panel1, so they form a radio group separate from the
                // triad radios on the panel itself. Face and element share SubObjectType.FACE and
                // are told apart by ConnectedMode. For example, FACE with ConnectedMode true
                // checks elementRadio and leaves faceRadio clear.
                anyRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.ANY && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                faceRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.FACE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE && SelectionMode.ConnectedMode != true;
                vertRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.VERTEX && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                edgeRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.EDGE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                edgeLoopRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.EDGE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.LOOP;
                edgeRingRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.EDGE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.RING;
                faceRingRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.FACE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.RING;
                elementRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.FACE && SelectionMode.ConnectedMode == true;
                // Each value box is shown and enabled only while its feature is on, and its
                // checkbox mirrors the same flag. The values are converted to decimal because the
                // number boxes take decimals.
                softSelBox.Value = (decimal)SelectionMode.SoftSelectionRings;
                softSelBox.Enabled = SelectionMode.SoftSelectionEnabled;
                softSelBox.Visible = SelectionMode.SoftSelectionEnabled;
                softSelCheck.Checked = SelectionMode.SoftSelectionEnabled;
                paintSelBox.Value = SelectionMode.BrushSize;
                paintSelBox.Enabled = SelectionMode.UsePaintSelection;
                paintSelBox.Visible = SelectionMode.UsePaintSelection;
                paintSelCheck.Checked = SelectionMode.UsePaintSelection;
                sensitiveTransformCheck.Checked = SelectionMode.SensitiveTransformMode;
                constrainedCheck.Checked = SelectionMode.ConstrainedMove;
                quickMoveCheck.Checked = SelectionMode.QuickMoveEnabled;
                creaseBox.Value = (decimal)SelectionMode.CreaseStrength;
                cornersRadio.Checked = SelectionMode.StopLoopAtLaminaEdgeCorner;
                continuousSelectionRadio.Checked = SelectionMode.ContinuousSelectionMode;
                copyMoveRadio.Checked = SelectionMode.CopyMode;
                scaleGroupsCheck.Checked = SelectionMode.ScaleByGroups;
                advancedExpandCheck.Checked = SelectionMode.AdvancedExpansionEnabled;
                advRingBox.Value = (decimal)SelectionMode.AdvancedExpansionRings;
                advAngleBox.Value = (decimal)SelectionMode.AdvancedExpansionAngle;
                ringLabel.Visible = SelectionMode.AdvancedExpansionEnabled;
                angleLabel.Visible = SelectionMode.AdvancedExpansionEnabled;
                advRingBox.Enabled = SelectionMode.AdvancedExpansionEnabled;
                advAngleBox.Enabled = SelectionMode.AdvancedExpansionEnabled;
                // The flag is cleared before the Enabled changes below. Changing Enabled raises no
                // Checked or Value events, so no suppression is needed for them.
                m_suppressCommand = false;

                // An exact type test: any subclass of the selection mode turns off copy-move and
                // crease weight, and only the base type turns them on.
                if (SelectionMode.GetType() != typeof(VPGASubObjectSelectionCmdMode))
                {
                    copyMoveRadio.Enabled = false;
                    creaseBox.Enabled = false;
                }
                else
                {
                    copyMoveRadio.Enabled = true;
                    creaseBox.Enabled = true;
                }

                // Every refresh turns gizmo editing back on, whatever it was before.
                SelectionMode.EnableGizmoEditing = true;
            }
        }

        /// <summary>
        /// A narrower refresh that touches only the soft-selection controls. It does not raise the
        /// suppression flag, so any change events these assignments raise go to the soft-selection
        /// handlers.
        /// </summary>
        public void UpdateSoftSelection()
        {
            if (SelectionMode != null)
            {
                softSelBox.Value = (decimal)SelectionMode.SoftSelectionRings;
                softSelCheck.Checked = SelectionMode.SoftSelectionEnabled;
                softSelBox.Enabled = SelectionMode.SoftSelectionEnabled;
            }
        }

        /// <summary>
        /// Returns false at the first edge whose crease value differs exactly from the mode's
        /// CreaseStrength. Returns true for an empty list, or when there is no mode. For example,
        /// with strength 50 and edges at 50, 50 and 30, the third edge gives false.
        /// </summary>
        bool DoesEdgeSelectionHaveSameCreaseValue(IwTArray<IwPolyEdge> edges)
        {
            if (SelectionMode != null)
            {
                double knownCreaseValue = SelectionMode.CreaseStrength;

                foreach (IwPolyEdge edge in edges)
                {
                    double creaseValue;
                    edge.IsSubDCrease(out creaseValue);

                    if (creaseValue != knownCreaseValue)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same test for vertices, using the ref form of IsSubDCrease. The value starts at zero
        /// before the call fills it in.
        /// </summary>
        bool DoesVertexSelectionHaveSameCreaseValue(IwTArray<IwPolyVertex> verts)
        {
            double knownCreaseValue = SelectionMode.CreaseStrength;

            foreach (IwPolyVertex vert in verts)
            {
                double creaseValue = new double();
                vert.IsSubDCrease(ref creaseValue);

                if (creaseValue != knownCreaseValue)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Treats the selected id list as two entries per edge. Ten ids give 5 edges, which
        /// qualifies, while four ids give 2 edges, which does not. Any selection that is not an
        /// edge selection returns false.
        /// </summary>
        private bool IsValidSelectionForPartialLoop()
        {
            var subD = Subd;
            if (subD != null)
            {
                var polySel = subD.AbsExecutive.CurrentSelection as AbstractPolySelection;
                if (polySel != null)
                {
                    var edgeSel = polySel as PolyEdgeSelection;
                    if (edgeSel != null)
                    {
                        var selectedIds = edgeSel.GetSelectedIds();
                        var edgeCount = selectedIds.Size / 2;
                        return edgeCount >= 3;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether every selected element shares the mode's crease strength. Edges and
        /// vertices are checked directly. For a face selection, the edges on the border of the
        /// selected faces are checked. A poly selection of another kind, or a selection that is not
        /// a poly selection, counts as uniform (true). With no SubD object the result is false.
        /// </summary>
        bool IsValidSelectionForCreaseValueChanged()
        {
            var subD = Subd;
            if (subD != null)
            {
                var polySel = subD.AbsExecutive.CurrentSelection as AbstractPolySelection;
                if (polySel != null)
                {
                    var edgeSel = polySel as PolyEdgeSelection;
                    var vertexSel = polySel as PolyVertexSelection;
                    if (edgeSel != null)
                    {
                        IwTArray<IwPolyEdge> edges = edgeSel.GetSelectedEdges(false);
                        return DoesEdgeSelectionHaveSameCreaseValue(edges);
                    }
                    else if (vertexSel != null)
                    {
                        IwTArray<IwPolyVertex> verts = vertexSel.GetSelectedVertices();
                        return DoesVertexSelectionHaveSameCreaseValue(verts);
                    }
                    else
                    {
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        var faceSel = polySel as PolyFaceSelection;
                        if (faceSel != null)
                        {
                            edges = faceSel.GetEdgesSurroundingSelection();
                            return DoesEdgeSelectionHaveSameCreaseValue(edges);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the mode's crease strength first. If the selection holds mixed crease values, the
        /// box text is then replaced with "varies", and Update forces that text to repaint at once.
        /// </summary>
        public void UpdateCreaseStrengthDisplay()
        {
            if (SelectionMode != null && Subd != null)
            {
                creaseBox.Value = (decimal)SelectionMode.CreaseStrength;
                if (!IsValidSelectionForCreaseValueChanged())
                {
                    creaseBox.Text = "varies";
                    creaseBox.Update();
                }
            }
        }

        /// <summary>
        /// Syncs only the one radio that matches the ribbon command just run. When that radio
        /// becomes checked, radio-group behaviour clears the others in panel1. Labels that match no
        /// branch change nothing.
        /// </summary>
        public void UpdateControls(string commandName)
        {
            if (SelectionMode != null)
            {
                m_suppressCommand = true;
                if (commandName == UISubDModelingCommands.AllSelectionRibbonCmd.Label)
                {
                    anyRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.ANY && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                }
                else if (commandName == UISubDModelingCommands.EdgeSelectionRibbonCmd.Label)
                {
                    edgeRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.EDGE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                }
                else if (commandName == UISubDModelingCommands.FaceSelectionRibbonCmd.Label)
                {
                    faceRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.FACE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                }
                else if (commandName == UISubDModelingCommands.VertexSelectionRibbonCmd.Label)
                {
                    vertRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.VERTEX && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.NONE;
                }
                else if (commandName == UISubDModelingCommands.EdgeLoopSelectionRibbonCmd.Label)
                {
                    edgeLoopRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.EDGE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.LOOP;
                }
                else if (commandName == UISubDModelingCommands.EdgeRingSelectionRibbonCmd.Label)
                {
                    edgeRingRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.EDGE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.RING;
                }
                else if (commandName == UISubDModelingCommands.FaceRingSelectionRibbonCmd.Label)
                {
                    faceRingRadio.Checked = SelectionMode.SubObjectSelectionModeType == SubObjectType.FACE && SelectionMode.CurrentSubObjectOptions == SubObjectOptions.RING;
                }
                m_suppressCommand = false;
            }
        }

        #region TRIAD CALLBACKS

        /// <summary>
        /// Each triad handler acts only when its radio becomes checked. The radio being unchecked
        /// raises CheckedChanged too, and that event is ignored, so each switch sets the
        /// orientation exactly once.
        /// </summary>
        void geomRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb != null && rb.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.Local;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        void screenRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb != null && rb.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.Screen;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        void worldRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb != null && rb.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.World;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Chooses GizmoOrientation.Current. It sits in the same container as the other three triad
        /// radios, so checking it clears them.
        /// </summary>
        void lockButton_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb != null && rb.Checked)
                {
                    SelectionMode.Orientation = GizmoOrientation.Current;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// The filter handlers compare sender with their own field, then run the matching named
        /// editor command rather than setting the mode directly. UpdateUI or UpdateControls later
        /// reflect the result back through the suppressed path.
        /// </summary>
        void anyRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == anyRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.SelectAny);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }
        void faceRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == faceRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.FaceSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }
        void edgeRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == edgeRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.EdgeSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        void vertRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == vertRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.VertexSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        void edgeLoopRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == edgeLoopRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.EdgeLoopSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        void edgeRingRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == edgeRingRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.EdgeRingSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        void faceRingRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == faceRingRadio && rb.Checked)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.FaceRingSelection);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Unlike the other filters, this handler also runs when the radio is unchecked. On check
        /// it sets face type and connected mode on the mode before running SelectElement.
        /// </summary>
        private void elementRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                RadioButton rb = sender as RadioButton;
                if (rb == elementRadio)
                {
                    if (rb.Checked)
                    {
                        GlobalFramework.UICallback.RepaintMainWindow();
                        if (SelectionMode != null)
                        {
                            SelectionMode.SubObjectSelectionModeType = SubObjectType.FACE;
                            SelectionMode.ConnectedMode = true;
                        }
                        SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.SelectElement);
                    }
                    // Element selection and paint selection exclude each other. Together with
                    // paintSelCheck_CheckedChanged disabling elementRadio, at most one of the two
                    // can be turned on. Partial loop is also disabled while element mode is on.
                    paintSelCheck.Enabled = !rb.Checked;
                    partialLoopButton.Enabled = !rb.Checked;
                }
            }
        }

        void selectAllButton_Click(object sender, EventArgs e)
        {
            if (sender as Button == selectAllButton)
            {
                SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.SelectAll);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        void invertButton_Click(object sender, EventArgs e)
        {
            if (sender as Button == invertButton)
            {
                SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.InvertSelection);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// Builds the status text, such as "3 Faces Selected". Called on every SelectionChanged of
        /// the SubD object. A null selection, or one of a kind not listed here, is reported as
        /// faces.
        /// </summary>
        void SetSelectionCount()
        {
            if (Subd == null || Subd.SubDExec == null)
            {
                return;
            }

            int selectionCount = 0;

            SubObjectType type = SubObjectType.FACE;
            if (Subd.SubDExec.CurrentSelection == null || Subd.SubDExec.CurrentSelection is PolyFaceSelection)
            {
                type = SubObjectType.FACE;
            }
            else if (Subd.SubDExec.CurrentSelection is PolyEdgeSelection)
            {
                type = SubObjectType.EDGE;
            }
            else if (Subd.SubDExec.CurrentSelection is PolyVertexSelection)
            {
                type = SubObjectType.VERTEX;
            }

            if (Subd.SubDExec.CurrentSelection != null)
            {
                // Edge selections give two ids per edge, so the count is halved. For example, 8
                // ids become 4 edges, which also enables partialLoopButton because 4 >= 3.
                selectionCount = Subd.SubDExec.CurrentSelection.GetSelectedIds().Size;
                if (type == SubObjectType.EDGE)
                {
                    selectionCount /= 2;
                    partialLoopButton.Enabled = selectionCount >= 3;
                }
			    
    			// When both the count and the topology type match the last call, only the advanced
    			// and triad panels are refreshed, and the status text is left as it is.
    			if (selectionCount == s_lastNumSelected && s_lastType == Subd.SubDExec.CurrentSelection.SelectionType)
    			{
    				GlobalFramework.UICallback.UpdateAdvancedAndTriad();
    				return;
    			}
			
    			s_lastNumSelected = selectionCount;
    			s_lastType = Subd.SubDExec.CurrentSelection.SelectionType;
            }
            else
            {
                // -1 cannot match any real count, so the next non-null selection always writes new
                // text, even when it selects 0 items.
                s_lastNumSelected = -1;
                s_lastType = TopologyType.NONE;
            }

            StringBuilder message = new StringBuilder();
            // Worked examples of the text built below: 1 vertex gives "1 Vertex Selected", 3
            // vertices give "3 Vertices Selected" (" Vert" + "ice" + "s"), and 2 edges give "2
            // Edges Selected". A count of 1 drops the plural "s".
            message.Append(selectionCount);
            if (type == SubObjectType.EDGE)
            {
                message.Append(" Edge");
            }
            else if (type == SubObjectType.FACE)
            {
                message.Append(" Face");
            }
            else if (type == SubObjectType.VERTEX)
            {
                message.Append(" Vert");
                if (selectionCount != 1)
                {
                    message.Append("ice");
                }
                else
                {
                    message.Append("ex");
                }
            }
            else
            {
                message.Append(" All");
            }
            if (selectionCount != 1)
            {
                message.Append("s");
            }
            message.Append(" Selected");
            GlobalFramework.UICallback.SetSelectionViewerStatus(message.ToString());
        }

        void hideButton_Click(object sender, EventArgs e)
        {
            if (sender as Button == hideButton)
            {
                SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.Hide);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// Grows the selection through the mode itself, with no named command. The SELECTION
        /// invalidation makes the SubD object refresh its selection display before the repaint.
        /// </summary>
        void expandSelectionButton_Click(object sender, EventArgs e)
        {
            if (SelectionMode != null)
            {
                SelectionMode.ExpandSelection();
                Subd.Invalidate(ValidationTypes.SELECTION);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        void shrinkSelectionButton_Click(object sender, EventArgs e)
        {
            if (SelectionMode != null)
            {
                SelectionMode.ShrinkSelection();
                Subd.Invalidate(ValidationTypes.SELECTION);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        void unhideButton_Click(object sender, EventArgs e)
        {
            if (sender as Button == unhideButton)
            {
                SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.Unhide);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        #endregion

        /// <summary>
        /// The handler is attached to this panel's own Resize, so sender is this panel. Only direct
        /// children whose exact type is GroupBox are resized. For example, a pane width of 300 with
        /// minSize 173 passes the test (320 &gt; 173), and the group box becomes 280 wide. A width
        /// of 0 or less leaves the boxes unchanged.
        /// </summary>
        private void UISelectionGroup_Resize(object sender, EventArgs e)
        {
            UISelectionGroup parent = sender as UISelectionGroup;
            if (parent != null)
            {
                Control.ControlCollection childControls = parent.Controls;
                for (int ii = 0; ii < childControls.Count; ii++)
                {
                    Control control = childControls[ii];
                    if (control.GetType() == typeof(GroupBox))
                    {
                        GroupBox gb = control as GroupBox;
                        int width = SwUtilities.GetFeatureManagerWidth();
                        int margin = 20;
                        int resWidth = width + margin;
                        if(width > 0 && resWidth > minSize)
                            gb.Width = width - margin;
                    }
                }
            }
        }

        private void UISelectionGroup_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Maps the checkbox straight to the mode's FrontFacingSelection. When there is no mode,
        /// nothing happens.
        /// </summary>
        private void backCullRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand && SelectionMode != null)
            {
                CheckBox cb = sender as CheckBox;
                if (cb != null)
                {
                    if (cb.Checked)
                    {
                        SelectionMode.FrontFacingSelection = true;
                    }
                    else
                    {
                        SelectionMode.FrontFacingSelection = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the new crease weight to the mode. Designer range is 0 to 100 in steps of 5. It
        /// then invalidates the meshing of the edited object, so the mesh is rebuilt with the new
        /// crease before the repaint.
        /// </summary>
        private void creaseBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox numberBox = sender as ParsedNumberBox;
                if (numberBox == creaseBox)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.CreaseStrength = (float)(decimal)numberBox.Value;
                    }

                    AbstractGeomObject geomObject = Global.CurrentEditingObject;
                    if (geomObject != null)
                    {
                        geomObject.Invalidate(ValidationTypes.MESHING);
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Sets the soft-selection ring count, with designer range 0 to 100 and one decimal place.
        /// It then re-snaps the gizmo to the selection and refreshes mesh attributes with a DISPLAY
        /// invalidation, so the falloff shading changes on screen.
        /// </summary>
        private void softSelBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox numberBox = sender as ParsedNumberBox;
                if (numberBox == softSelBox)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.SoftSelectionRings = (float)(decimal)numberBox.Value;
                    }

                    if (SelectionMode != null)
                    {
                        SelectionMode.SnapGizmoPlacementToSelection(false, false);
                    }

                    AbstractGeomObject geomObject = Global.CurrentEditingObject;
                    if (geomObject != null)
                    {
                        geomObject.SetAllMeshesAttributes(true);
                        geomObject.Invalidate(ValidationTypes.DISPLAY);
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void paintSelBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox numberBox = sender as ParsedNumberBox;
                if (numberBox == paintSelBox)
                {
                    if (SelectionMode != null)
                    {
                        // The decimal is truncated toward zero when cast to int, so a brush size
                        // of 12.7 becomes 12.
                        SelectionMode.BrushSize = (int)numberBox.Value;
                    }

                    AbstractGeomObject geomObject = Global.CurrentEditingObject;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void advRingBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox numberBox = sender as ParsedNumberBox;
                if (numberBox == advRingBox)
                {
                    if (SelectionMode != null)
                    {
                        // Ring count is whole-numbered, with designer range 1 to 100. Any fraction
                        // is truncated by the int cast.
                        SelectionMode.AdvancedExpansionRings = (int)numberBox.Value;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void advAngleBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                ParsedNumberBox numberBox = sender as ParsedNumberBox;
                if (numberBox == advAngleBox)
                {
                    if (SelectionMode != null)
                    {
                        // Casting to int first drops any fraction, so 45.9 becomes an angle of 45.
                        // Designer range is 0 to 360 in angle units.
                        SelectionMode.AdvancedExpansionAngle = (double)(int)numberBox.Value;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Turns soft selection on or off in the mode and enables the box. It then expands or
        /// collapses the box to match, and refreshes mesh attributes so the falloff display appears
        /// or goes away.
        /// </summary>
        private void softSelCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == softSelCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.SoftSelectionEnabled = checkBox.Checked;
                    }
                    softSelBox.Enabled = checkBox.Checked;

                    SwUICallback.ExpandOrCollapseNumberBox(softSelCheck, softSelBox, checkBox.Checked);

                    AbstractGeomObject geomObject = Global.CurrentEditingObject;
                    if (geomObject != null)
                    {
                        geomObject.SetAllMeshesAttributes(true);
                        geomObject.Invalidate(ValidationTypes.DISPLAY);
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Same pattern for paint selection. The brush-size box follows the checkbox, and
        /// elementRadio is disabled while painting is on.
        /// </summary>
        private void paintSelCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == paintSelCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.UsePaintSelection = checkBox.Checked;
                    }
                    paintSelBox.Enabled = checkBox.Checked;

                    SwUICallback.ExpandOrCollapseNumberBox(paintSelCheck, paintSelBox, checkBox.Checked);

                    // Element mode is disabled if we are in paint mode.
                    elementRadio.Enabled = !checkBox.Checked;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Sets sensitive-transform mode from the sender's state. Unlike the other checkbox
        /// handlers, it does not compare sender with a field and does not repaint.
        /// </summary>
        private void sensitiveCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (SelectionMode != null)
                {
                    SelectionMode.SensitiveTransformMode = checkBox.Checked;
                }
            }
        }

        /// <summary>
        /// The two advanced-expansion boxes and their icon labels follow the checkbox. They are
        /// enabled and shown together, then expanded or collapsed as a group.
        /// </summary>
        private void advancedExpandCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == advancedExpandCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.AdvancedExpansionEnabled = checkBox.Checked;
                    }
                    advRingBox.Enabled = checkBox.Checked;
                    advAngleBox.Enabled = checkBox.Checked;
                    ringLabel.Visible = checkBox.Checked;
                    angleLabel.Visible = checkBox.Checked;

                    SwUICallback.ExpandOrCollapseNumberBox(advancedExpandCheck, advRingBox, advAngleBox, ringLabel, angleLabel, checkBox.Checked);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void quickMoveCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == quickMoveCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.QuickMoveEnabled = checkBox.Checked;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void constrainedCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == constrainedCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.ConstrainedMove = checkBox.Checked;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Writes the field's state rather than the sender's. The two are the same object because
        /// of the identity check just above.
        /// </summary>
        private void cornersRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox cb = sender as CheckBox;
                if (cb == cornersRadio)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.StopLoopAtLaminaEdgeCorner = cornersRadio.Checked;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void continuousSelectionRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox cb = sender as CheckBox;
                if(cb == continuousSelectionRadio)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.ContinuousSelectionMode = continuousSelectionRadio.Checked;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Selects part of an edge loop through the mode. partialLoopButton is enabled by
        /// SetSelectionCount only when at least 3 edges are selected, and disabled while element
        /// mode is on.
        /// </summary>
        private void partialLoopButton_Click(object sender, EventArgs e)
        {
            if (SelectionMode != null)
            {
                if (SelectionMode != null)
                {
                    SelectionMode.SelectPartialSubDLoop();
                }
                Subd.Invalidate(ValidationTypes.SELECTION);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
        /// <summary>
        /// Copy-move is kept only while a SubD selection mode is active. Otherwise the box is
        /// forced back to unchecked and CopyMode on the mode is left unchanged. If it was already
        /// unchecked, that assignment raises no further event.
        /// </summary>
        private void copyMoveRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == copyMoveRadio)
                {
                    if(UISubDModelingCommands.InAnySubDSelectionMode())
                    {
                        if (SelectionMode != null)
                        {
                            SelectionMode.CopyMode = copyMoveRadio.Checked;
                        }
                        GlobalFramework.UICallback.RepaintMainWindow();
                    }
                    else
                    {
                        copyMoveRadio.Checked = false;
                    }
                }
            }
        }
        /// <summary>
        /// Passes the checkbox state to ScaleByGroups on the mode, then repaints.
        /// </summary>
        private void scaleGroupsCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_suppressCommand)
            {
                CheckBox checkBox = sender as CheckBox;
                if (checkBox == scaleGroupsCheck)
                {
                    if (SelectionMode != null)
                    {
                        SelectionMode.ScaleByGroups = scaleGroupsCheck.Checked;
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }
    }
}
