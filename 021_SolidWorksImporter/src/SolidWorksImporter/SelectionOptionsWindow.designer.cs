namespace SolidWorksImporter
{
    public partial class SelectionOptionsWindow : FloatingWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox edgeFilterGroupBox;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.GroupBox faceFilterGroupBox;

        #region Constructors
        /// <summary>
        /// Stores off a reference to the toggle that loaded this window.
        /// Associates the toggle and this window.
        /// </summary>
        /// <param name="linkedUIToggle">Checkbox which created this window.</param>
        public SelectionOptionsWindow(System.Windows.Forms.CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores off a reference to the toggle that loaded this window.
        /// Associates the toggle and this window.
        /// Sets the left and top coordinates of the window to the specified values.
        /// </summary>
        /// <param name="linkedUIToggle">Checkbox which created this window.</param>
        /// <param name="left">The intial position of the left edge of the window.</param>
        /// <param name="top">The intial position of the top edge of the window.</param>
        public SelectionOptionsWindow(System.Windows.Forms.CheckBox linkedUIToggle, int left, int top)
            : base(linkedUIToggle, left, top)
        {
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.edgeFilterGroupBox = new System.Windows.Forms.GroupBox();
            this.button7 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.faceFilterGroupBox = new System.Windows.Forms.GroupBox();
            this.edgeFilterGroupBox.SuspendLayout();
            this.faceFilterGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // edgeFilterGroupBox
            // 
            this.Font = SwUtilities.GetDialogFont();
            this.edgeFilterGroupBox.Controls.Add(this.button5);
            this.edgeFilterGroupBox.Controls.Add(this.button4);
            this.edgeFilterGroupBox.Controls.Add(this.button3);
            this.edgeFilterGroupBox.Controls.Add(this.button2);
            this.edgeFilterGroupBox.Controls.Add(this.button1);
            this.edgeFilterGroupBox.Location = new System.Drawing.Point(12, 12);
            this.edgeFilterGroupBox.Name = "edgeFilterGroupBox";
            this.edgeFilterGroupBox.Size = new System.Drawing.Size(164, 196);
            this.edgeFilterGroupBox.TabIndex = 2;
            this.edgeFilterGroupBox.TabStop = false;
            this.edgeFilterGroupBox.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_EdgeSelFilt;
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(6, 54);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(152, 29);
            this.button7.TabIndex = 5;
            this.button7.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_SelectEdgesAroundFaceGroup;
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.button7_Click);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(6, 19);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(152, 29);
            this.button6.TabIndex = 5;
            this.button6.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_SelectBoundaryByFace;
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(6, 159);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(152, 29);
            this.button5.TabIndex = 4;
            this.button5.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_KeepPartWeighted;
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(6, 124);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(152, 29);
            this.button4.TabIndex = 3;
            this.button4.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_Keep100Weighted;
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(6, 89);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(152, 29);
            this.button3.TabIndex = 2;
            this.button3.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_KeepAllWeighted;
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(6, 54);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(152, 29);
            this.button2.TabIndex = 1;
            this.button2.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_RemoveCoplanar;
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(6, 19);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(152, 29);
            this.button1.TabIndex = 0;
            this.button1.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_KeepCoplanar;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // faceFilterGroupBox
            // 
            this.faceFilterGroupBox.Controls.Add(this.button6);
            this.faceFilterGroupBox.Controls.Add(this.button7);
            this.faceFilterGroupBox.Location = new System.Drawing.Point(12, 214);
            this.faceFilterGroupBox.Name = "faceFilterGroupBox";
            this.faceFilterGroupBox.Size = new System.Drawing.Size(164, 92);
            this.faceFilterGroupBox.TabIndex = 3;
            this.faceFilterGroupBox.TabStop = false;
            this.faceFilterGroupBox.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_FaceSelFilt;
            // 
            // SelectionOptionsWindow
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(188, 315);
            this.Controls.Add(this.faceFilterGroupBox);
            this.Controls.Add(this.edgeFilterGroupBox);
            this.MaximizeBox = false;
            this.Name = "SelectionOptionsWindow";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISelOptWindow_SelectionOptions;
            this.TopMost = true;
            this.edgeFilterGroupBox.ResumeLayout(false);
            this.faceFilterGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}

namespace SolidWorksImporter
{
    #region Using Directives
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.VPGAGraphManager;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.VPGATopLevelObjects;
    using System.Collections.Generic;
    using System;
    #endregion
        
    #region Private Methods
    // UI Utilities
    partial class SelectionOptionsWindow
    {
        /// <summary>
        /// Select edges by selection type.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button1_Click(object sender, EventArgs e)
        {
            VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distCmd != null)
            {
                VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                if (ssCmd != null)
                {
                    ssCmd.EdgeFilter = EdgeSelectionFilter.COPLANARONLY;
                }
            }
        }


        /// <summary>
        /// Select edges by selection type.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button2_Click(object sender, EventArgs e)
        {
            VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distCmd != null)
            {
                VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                if (ssCmd != null)
                {
                    ssCmd.EdgeFilter = EdgeSelectionFilter.NONCOPLANARONLY;
                }
            }
        }


        /// <summary>
        /// Select edges by selection type.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button3_Click(object sender, EventArgs e)
        {
            VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distCmd != null)
            {
                VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                if (ssCmd != null)
                {
                    ssCmd.EdgeFilter = EdgeSelectionFilter.ALLWEIGHTED;
                }
            }
        }


        /// <summary>
        /// Select edges by selection type.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button4_Click(object sender, EventArgs e)
        {
            VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distCmd != null)
            {
                VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                if (ssCmd != null)
                {
                    ssCmd.EdgeFilter = EdgeSelectionFilter.ALLWEIGHT100;
                }
            }
        }


        /// <summary>
        /// Select edges by selection type.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button5_Click(object sender, EventArgs e)
        {
            VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distCmd != null)
            {
                VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                if (ssCmd != null)
                {
                    ssCmd.EdgeFilter = EdgeSelectionFilter.ALLWEIGHTSNOCREASE;
                }
            }
        }


        /// <summary>
        /// Select all faces connected to the current face selection.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button6_Click(object sender, EventArgs e)
        {
            VPGASubDObject subdCage = Global.CurrentEditingObject as VPGASubDObject;
            if (subdCage == null)
            {
                return;
            }

            //test on face selection
            PolyFaceSelection currFaceSel = subdCage.SubDExec.CurrentSelection as PolyFaceSelection;
            PolyFaceSelection boundEdgeSel = new PolyFaceSelection(subdCage.SubDExec, 0);

            if ((currFaceSel != null) && (currFaceSel.GetSelectionCount() > 0))
            {
                VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distCmd != null)
                {
                    VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                    if (ssCmd != null)
                    {
                        // get selected faces and every face connected to them.
                        IwTArray<IwPolyFace> selFaces = currFaceSel.GetSelectedFaces();
                        HashSet<int> uniqueIds = new HashSet<int>();
                        var faces = IwPolyBrep.GetAllConnectedFaces(selFaces, true);

                        foreach (IwPolyFace face in faces)
                        {
                            int uniqueId = face.UniqueId;
                            if (!uniqueIds.Contains(uniqueId))
                            {
                                uniqueIds.Add(uniqueId);
                                boundEdgeSel.Add(uniqueId);
                            }
                        }
                        ssCmd.SendSelection(boundEdgeSel);
                        subdCage.Invalidate(ValidationTypes.LOCALGEOMETRY);
                        GlobalFramework.UICallback.RepaintMainWindow();
                    }
                }
            }
        }


        /// <summary>
        /// Select the edges that surround the selected face group and
        /// switch the cage to edge selection mode.
        /// </summary>
        /// <param name="sender">Reference to the object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void button7_Click(object sender, EventArgs e)
        {
            VPGASubDObject subdCage = Global.CurrentEditingObject as VPGASubDObject;
            if (subdCage == null)
            {
                return;
            }

            //test on face selection
            PolyFaceSelection currFaceSel = subdCage.SubDExec.CurrentSelection as PolyFaceSelection;

            if ((currFaceSel != null) && (currFaceSel.GetSelectionCount() > 0))
            {
                VPGACommandModeDistributor distCmd = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distCmd != null)
                {
                    VPGASubObjectSelectionCmdMode ssCmd = distCmd.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                    if (ssCmd != null)
                    {
                        IwTArray<IwPolyFace> selFaces = currFaceSel.GetSelectedFaces();
                        IwTArray<IwPolyEdge> surroundingEdges = new IwTArray<IwPolyEdge>();
                        IwPolyModelerFunctions.GetEdgesSurroundingFaces(selFaces, surroundingEdges);
                        subdCage.SubDExec.ClearSelection();
                        PolyEdgeSelection surroundEdgeSel = new PolyEdgeSelection(subdCage.SubDExec, 0);
                        foreach (IwPolyEdge edge in surroundingEdges)
                        {
                            surroundEdgeSel.Add(edge.UniqueId);
                        }

                        UISelectionGroup selGroup = (Global.OpenContext.UserPage as EditSubdPMPage).selGroup;
                        if(!selGroup.anyRadio.Checked)
                        {
                            selGroup.edgeRadio.Checked = true;
                            ssCmd.SubObjectSelectionModeType = SubObjectType.EDGE;
                        }

                        ssCmd.CurrentSubObjectOptions = SubObjectOptions.NONE;
                        ssCmd.ConnectedMode = false;                        
                        ssCmd.SendSelection(surroundEdgeSel);

                        subdCage.Invalidate(ValidationTypes.LOCALGEOMETRY);
                        GlobalFramework.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        #endregion
    }
}
