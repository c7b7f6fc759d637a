/*
 * Runs a validity check on the SubD cage being edited and shows the result as a face selection.
 * LoadComboBoxes fills the problem filter. The Check SubD button calls CheckSubD, which switches
 * the editor to face selection and validates the control mesh with
 * IwQuadMeshToNurbs.IsValidSubDForConversion. It then lists each reported problem that passes the
 * filter and selects the faces involved. The SubD is not stored in the window: every access goes
 * through the subd property, which reads Global.CurrentEditingObject again.
 */
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace SolidWorksImporter
{
    public class SubDCheckerWindow : FloatingWindow
    {

        #region Private Data

        bool m_updateUI;

        /// <summary>
        /// Returns null when nothing is being edited or when the edited object is not a
        /// VPGASubDObject, so callers check for null before using it.
        /// </summary>
        public VPGASubDObject subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        #endregion

        #region Constructors and Destructors
        public SubDCheckerWindow( CheckBox linkedUIToggle, int left = 0, int top = 0) : base(linkedUIToggle)
        {
            InitializeComponent();
            if (subd != null)
            {
                // Invalidates every kind of cached validation data before the repaint, so the
                // views are redrawn from current data when the window opens.
                subd.Invalidate(ValidationTypes.SubDData.ALL);
                Global.RepaintAllViews();
            }
            InitUI();
        }

        private void InitUI()
        {
            LoadComboBoxes();
            IwToolTip tooltip = new IwToolTip();
        }

        void LoadComboBoxes()
        {
            problemComboBox.Items.Clear();
            string[] items = {
                "Check Everything",
                "More Than 5-Sided Faces",
                "Concave Faces",
                "Overlapping Faces",
                "Zero Length Edges",
                "Very Short Edges",
                "Twisted Faces",
                "Very Small Faces",
                "Triangles",
                "Open Edges",
                "Sharp Edges",
                "High Valence Vertices",
                "No Geometry"
            };
            // The position of each entry matters: CheckSubD casts the selected index straight to
            // SubDCageProblem, so index i stands for the enum member whose value is i. Reordering
            // this list changes which problem each entry filters on.
            problemComboBox.Items.AddRange(items);
            // Selecting the first entry means SelectedIndex starts at 0 rather than -1. That entry
            // is the one compared against SubDCageProblem.All in CheckSubD.
            problemComboBox.SelectedItem = items[0];

        }

        public override void InitializeOnShow()
        {
            VPGASubDObject subdObject = subd;
            if (subdObject == null)
            {
                return;
            }
        }

        /// <summary>
        /// Checks for Resulting Operation problems.
        /// </summary>
        void CheckSubD()
        {
            VPGASubDObject subdObject = subd;
            if (subdObject == null)
            {
                return;
            }

            // Clears the current selection, switches to face selection and makes the hidden faces
            // visible, so the problem faces selected later can be seen. All of this is skipped
            // when there is no selection command mode.
            VPGASubObjectSelectionCmdMode subobjCmdMode = Global.GetSelectionCmdMode();
            if (subobjCmdMode != null)
            {
                subobjCmdMode.ClearSelection();

                subobjCmdMode.SubObjectSelectionModeType = SubObjectType.PolyFace;

                if (subd != null)
                {
                    subd.SubDExec.CurrentSelection = new PolyFaceSelection(subd.SubDExec);
                }
                if (subdObject.HideFaces)
                    subdObject.HideFaces = false;
                subdObject.SetAllMeshesAttributes(true);
                GlobalFramework.UICallback.RepaintMainWindow();
            }

            IwTArray<string> problemStrings = new IwTArray<string>();

            IwTArray<SubDCageProblem> problems;
            IwTArray<IwTArray<Polygon.IwPolyFace>> originalFaces;
            // problems[i] and originalFaces[i] are parallel arrays: the faces at index i are the
            // ones behind problem i.
            IwQuadMeshToNurbs.IsValidSubDForConversion(subdObject.SubDExec.ControlMesh,
                                        out problems, out originalFaces);

            try
            {

                problemListView.BeginUpdate();

                problemListView.Items.Clear();

                problemListView.Items.Add("Checking SubD:");

                PolyFaceSelection selection = new PolyFaceSelection(subdObject.SubDExec);
                VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();

                HashSet<int> selectionIndices = new HashSet<int>();

                // Example: selecting "Check Everything" gives index 0, which is meant to match
                // SubDCageProblem.All and let every problem through. Any other index keeps only
                // problems equal to that enum value.
                SubDCageProblem problemToShow = (SubDCageProblem)problemComboBox.SelectedIndex;

                bool bProblemsFound = false;
                for (int i = 0; i < problems.Size; i++)
                {
                    SubDCageProblem eProblem = problems[i];

                    if (problemToShow != SubDCageProblem.All && problemToShow != eProblem)
                        continue;

                    problemListView.Items.Add(
                        string.Format( "{0} - {1} problem faces selected", eProblem.ToString(), originalFaces[i].Size));

                    foreach (Polygon.IwPolyFace pFace in originalFaces[i])
                    {
                        // Face ids go into a HashSet, so a face named by several problems is
                        // selected once. Example: Triangles lists 3 faces and Open Edges lists 2,
                        // one shared; the list shows 3 and 2, but 4 faces are selected.
                        selectionIndices.Add(pFace.UniqueId);
                    }
                    bProblemsFound = true;
                }

                // The selection is sent only when at least one problem passed the filter. If the
                // mesh has problems but the filter removes all of them, the list still says "No
                // problems found."
                if( bProblemsFound && selectionIndices.Count > 0 )
                {
                    selection.Selection = selectionIndices;
                    cmdMode.SendSelection( selection );
                    if( subobjCmdMode != null )
                    {
                        // Runs only when a selection command mode was found at the start of the
                        // method.
                        subobjCmdMode.SnapGizmoPlacementToSelection( false, false );
                    }
                    Global.RepaintAllViews();
                }
                else
                {
                 problemListView.Items.Add("No problems found.");
                }
            }
            catch { }
            finally
            {
                problemListView.EndUpdate();
            }
        }

        #endregion

        #region prerequisite converted functions

        #region UI event handling

        private void checkButton_Click(object sender, EventArgs e)
        {
            if (sender is Button)
            {
                CheckSubD();
            }
        }

        private void problemComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!m_updateUI)
            {

            }
        }

        #endregion




        #endregion

        #region Windows Form Designer generated code

        private IContainer components;

        /// <summary>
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkButton = new System.Windows.Forms.Button();
            this.problemComboBox = new System.Windows.Forms.ComboBox();
            this.problemListView = new System.Windows.Forms.ListView();
            this.SuspendLayout();
            // 
            // checkButton
            // 
            this.Font = SwUtilities.GetDialogFont();
            this.checkButton.Location = new System.Drawing.Point( 257, 12 );
            this.checkButton.Name = "checkButton";
            this.checkButton.Size = new System.Drawing.Size( 138, 21 );
            this.checkButton.TabIndex = 7;
            this.checkButton.Text = "Check SubD";
            this.checkButton.UseVisualStyleBackColor = true;
            this.checkButton.Click += new System.EventHandler( this.checkButton_Click );
            // 
            // problemComboBox
            // 
            this.problemComboBox.FormattingEnabled = true;
            this.problemComboBox.Location = new System.Drawing.Point( 12, 12 );
            this.problemComboBox.Name = "problemComboBox";
            this.problemComboBox.Size = new System.Drawing.Size( 225, 21 );
            this.problemComboBox.TabIndex = 8;
            this.problemComboBox.SelectedIndexChanged += new System.EventHandler( this.problemComboBox_SelectedIndexChanged );
            // 
            // problemListView
            // 
            this.problemListView.View = System.Windows.Forms.View.List;
            this.problemListView.Location = new System.Drawing.Point( 12, 45 );
            this.problemListView.Name = "problemListView";
            this.problemListView.Size = new System.Drawing.Size( 383, 238 );
            this.problemListView.TabIndex = 9;
            // 
            // SubDCheckerWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 407, 294 );
            this.Controls.Add( this.problemListView );
            this.Controls.Add( this.problemComboBox );
            this.Controls.Add( this.checkButton );
            this.Enabled = true;
            this.Name = "SubDCheckerWindow";
            this.Text = "SubD Checker";
            this.ResumeLayout( false );
        }

        /// <summary>
        /// These controls are created in InitializeComponent. The list view uses List mode, so each
        /// string added in CheckSubD appears as one line.
        /// </summary>
        Button checkButton;
        ComboBox problemComboBox;
        ListView problemListView;

        #endregion
    }
}
