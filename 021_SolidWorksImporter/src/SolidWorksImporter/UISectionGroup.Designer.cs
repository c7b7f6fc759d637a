using System;
using Teltazo.VPGASubObjectCommands;
using System.Resources;
using Teltazo.VPGASubDCmdModes;

using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public class UISectionGroup : FloatingWindow
    {
        private bool m_inEnable;
        private bool m_shouldShowSections;
        private int minSize;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox cutAwayCheck;
        private System.Windows.Forms.CheckBox showXrayCheck;
        private System.Windows.Forms.CheckBox showSectionsCheck;
        private System.Windows.Forms.GroupBox optionsGroup;
        private System.Windows.Forms.Label sectionLabel;
        private ParsedNumberBox sectionNumberBox;        
        private System.Windows.Forms.CheckBox editSectionGizmoCheck;        
        private System.Windows.Forms.CheckBox flipCutawayCheck;
        private System.Windows.Forms.CheckBox zCheck;
        private System.Windows.Forms.CheckBox yCheck;
        private System.Windows.Forms.CheckBox xCheck;
        private System.Windows.Forms.Label createLabel;
        private System.Windows.Forms.Button resetButton;
        private VPGASubDObject Subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
            
        }
        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get { return Global.GetSelectionCmdMode(); }
        }

        // 
        // ctor
        //
        public UISectionGroup(System.Windows.Forms.CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            InitializeComponent();
            InitControls();

            minSize = this.Width;
        }

        public UISectionGroup(System.Windows.Forms.CheckBox linkedUIToggle, int left, int top)
            : base(linkedUIToggle, left, top)
        {
            InitializeComponent();
            InitControls();

            minSize = this.Width;
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            if (SelectionMode != null)
            {
                SelectionMode.ShowSections = false;
                SelectionMode.ShowSectionCutaway = false;
            }

            base.OnFormClosing(e);
        }

        //Go through all UI items and assign the values associated with them
        public void InitControls()
        {
            if (SelectionMode != null)
            {
                this.m_inEnable = true;

                showSectionsCheck.Checked = SelectionMode.ShowSections;
                showXrayCheck.Checked = SelectionMode.XRaySections;
                cutAwayCheck.Checked = SelectionMode.ShowSectionCutaway;
                editSectionGizmoCheck.Checked = SelectionMode.EditSectionGizmo;
                flipCutawayCheck.Checked = SelectionMode.FlipSectionCutaway;
                xCheck.Checked = SelectionMode.SectionXAxis;
                yCheck.Checked = SelectionMode.SectionYAxis;
                zCheck.Checked = SelectionMode.SectionZAxis;

                sectionNumberBox.Value = (decimal)SelectionMode.NumberSections;

                SetUI(SelectionMode.ShowSections);

                this.m_inEnable = false;
            }
            else
            {
                showSectionsCheck.Checked = false;
                
                SetUI(false);
            }
        }

        //Set the entire panel to active or inactive
        private void SetUI(bool active = true)
        {
            m_inEnable = true;

            showXrayCheck.Enabled = active;
            cutAwayCheck.Enabled = active;
            editSectionGizmoCheck.Enabled = active;
            flipCutawayCheck.Enabled = active;
            xCheck.Enabled = active;
            yCheck.Enabled = active;
            zCheck.Enabled = active;
            sectionNumberBox.Enabled = active;
            createLabel.Enabled = active;
            sectionLabel.Enabled = active;
            optionsGroup.Enabled = active;

            if ((xCheck.Checked == yCheck.Checked) != zCheck.Checked)
                if (SelectionMode != null)
                {
                    zCheck.Checked = true;
                    SelectionMode.SectionZAxis = true;
                }

            this.m_inEnable = false;
        }

        // Enable or disable the controls that are always available on the panel.
        public override void EnableControls(bool enable)
        {
            this.m_inEnable = true;
            
            base.EnableControls(enable);

            showSectionsCheck.Enabled = enable;
            resetButton.Enabled = enable;
            
            this.m_inEnable = false;
        }

        // Change the "ShowSections" property of the selection commandmode
        // This will trigger sections to be visible in the image box.
        private void showSectionsCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == showSectionsCheck)
                {
                    SelectionMode.ShowSections = cb.Checked;

                    m_shouldShowSections = cb.Checked;

                    SetUI(cb.Checked);

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        // Change the "XRaySections" property of the selection commandmode
        // This will trigger sections to be xrayed out in the image box.
        private void showXrayCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == showXrayCheck)
                {
                    SelectionMode.XRaySections = cb.Checked;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        // Change the "ShowSectionCutaway" property of the selection commandmode
        // This will trigger sections to show corresponding cutaway
        // planes in the image box.
        private void cutAwayCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == cutAwayCheck)
                {
                    SelectionMode.ShowSectionCutaway = cb.Checked;
                    
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void editSectionGizmoCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == editSectionGizmoCheck)
                {
                    SelectionMode.EditSectionGizmo = cb.Checked;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void flipCutawayCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == flipCutawayCheck)
                {
                    SelectionMode.FlipSectionCutaway = cb.Checked;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void xCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == xCheck)
                {
                    SelectionMode.SectionXAxis = cb.Checked;
                    
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void yCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == yCheck)
                {
                    SelectionMode.SectionYAxis = cb.Checked;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void zCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                System.Windows.Forms.CheckBox cb = sender as System.Windows.Forms.CheckBox;
                if (cb == zCheck)
                {
                    SelectionMode.SectionZAxis = cb.Checked;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void sectionNumberBox_ValueChanged(object sender, EventArgs e)
        {
            if (!m_inEnable)
            {
                Teltazo.VPGATopLevelObjects.ParsedNumberBox pnb = sender as Teltazo.VPGATopLevelObjects.ParsedNumberBox;
                if (pnb == sectionNumberBox)
                {
                    SelectionMode.NumberSections = (int)pnb.Value;

                    AbstractGeomObject object3D = Global.CurrentEditingObject;
                    if (null != object3D)
                    {
                        object3D.SetAllMeshesAttributes(true);
                        object3D.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.Graphics);
                    }
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        private void resetButton_Click(object sender, EventArgs e)
        {
            if ((sender as System.Windows.Forms.Button) == resetButton)
            {
                SelectionMode.ResetSectionPlacement = true;
                SelectionMode.ShowSectionCutaway = false;
                cutAwayCheck.Checked = SelectionMode.ShowSectionCutaway;

                SelectionMode.FlipSectionCutaway = false;
                flipCutawayCheck.Checked = SelectionMode.FlipSectionCutaway;

                SelectionMode.NumberSections = 1;
                sectionNumberBox.Value = (decimal)SelectionMode.NumberSections;

                SelectionMode.EditSectionGizmo = false;
                editSectionGizmoCheck.Checked = SelectionMode.EditSectionGizmo;

                SelectionMode.XRaySections = false;
                showXrayCheck.Checked = SelectionMode.XRaySections;
                
                
                SelectionMode.SectionXAxis = false;
                SelectionMode.SectionYAxis = false;
                SelectionMode.SectionZAxis = true;
                xCheck.Checked = SelectionMode.SectionXAxis;
                yCheck.Checked = SelectionMode.SectionYAxis;
                zCheck.Checked = SelectionMode.SectionZAxis;

                SetUI(SelectionMode.ShowSections);

                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void UISectionGroup_Resize(object sender, EventArgs e)
        {
            System.Windows.Forms.Control.ControlCollection childcontrols = (sender as UISectionGroup).Controls;
            for (int i = 0; i < childcontrols.Count; i++)
            {
                System.Windows.Forms.Control child = childcontrols[i];
                if (child.GetType() == typeof(System.Windows.Forms.GroupBox))
                {
                    System.Windows.Forms.GroupBox groupBox = child as System.Windows.Forms.GroupBox;
                    int w = SwUtilities.GetFeatureManagerWidth();
                    int offset = 20;
                    int totalWidth = w + offset;
                    if (w > 0 && totalWidth > minSize)
                    {
                        groupBox.Width = w - offset;
                    }
                }
            }
        }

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
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.resetButton = new System.Windows.Forms.Button();
            this.cutAwayCheck = new System.Windows.Forms.CheckBox();
            this.showXrayCheck = new System.Windows.Forms.CheckBox();
            this.showSectionsCheck = new System.Windows.Forms.CheckBox();
            this.optionsGroup = new System.Windows.Forms.GroupBox();
            this.zCheck = new System.Windows.Forms.CheckBox();
            this.yCheck = new System.Windows.Forms.CheckBox();
            this.xCheck = new System.Windows.Forms.CheckBox();
            this.createLabel = new System.Windows.Forms.Label();
            this.sectionLabel = new System.Windows.Forms.Label();
            this.sectionNumberBox = new Teltazo.VPGATopLevelObjects.ParsedNumberBox();
            this.editSectionGizmoCheck = new System.Windows.Forms.CheckBox();
            this.flipCutawayCheck = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.optionsGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.sectionNumberBox)).BeginInit();
            this.SuspendLayout();
    			//
                //Resources
                //
                this.Font = Teltazo.VPGASubObjectCommands.SwUtilities.GetDialogFont();
            // 
            // sectionNumberBox
            // 
            this.sectionNumberBox.TypeOfUnits = Teltazo.VPGATopLevelObjects.UnitsTextBox.UnitType.Integer;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.resetButton);
            this.groupBox1.Controls.Add(this.cutAwayCheck);
            this.groupBox1.Controls.Add(this.showXrayCheck);
            this.groupBox1.Controls.Add(this.showSectionsCheck);
            this.groupBox1.Location = new System.Drawing.Point(0, 1);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(168, 81);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = CommandStrings.UISectionGrp_Display;
            // 
            // resetButton
            // 
            this.resetButton.Location = new System.Drawing.Point(88, 14);
            this.resetButton.Name = "resetButton";
            this.resetButton.Size = new System.Drawing.Size(73, 23);
            this.resetButton.TabIndex = 8;
            this.resetButton.Text = CommandStrings.UISectionGrp_Reset;
            this.resetButton.UseVisualStyleBackColor = true;
            this.resetButton.Click += resetButton_Click;
            // 
            // cutAwayCheck
            // 
            this.cutAwayCheck.AutoSize = true;
            this.cutAwayCheck.Location = new System.Drawing.Point(15, 57);
            this.cutAwayCheck.Name = "cutAwayCheck";
            this.cutAwayCheck.Size = new System.Drawing.Size(67, 17);
            this.cutAwayCheck.TabIndex = 2;
            this.cutAwayCheck.Text = CommandStrings.UISectionGrp_Cutaway;
            this.cutAwayCheck.UseVisualStyleBackColor = true;
            this.cutAwayCheck.CheckedChanged += new System.EventHandler(this.cutAwayCheck_CheckedChanged);
            // 
            // showXrayCheck
            // 
            this.showXrayCheck.AutoSize = true;
            this.showXrayCheck.Location = new System.Drawing.Point(15, 38);
            this.showXrayCheck.Name = "showXrayCheck";
            this.showXrayCheck.Size = new System.Drawing.Size(55, 17);
            this.showXrayCheck.TabIndex = 1;
            this.showXrayCheck.Text = CommandStrings.UISectionGrp_XRay;
            this.showXrayCheck.UseVisualStyleBackColor = true;
            this.showXrayCheck.CheckedChanged += new System.EventHandler(this.showXrayCheck_CheckedChanged);
            // 
            // showSectionsCheck
            // 
            this.showSectionsCheck.AutoSize = true;
            this.showSectionsCheck.Location = new System.Drawing.Point(15, 18);
            this.showSectionsCheck.Name = "showSectionsCheck";
            this.showSectionsCheck.Size = new System.Drawing.Size(67, 17);
            this.showSectionsCheck.TabIndex = 0;
            this.showSectionsCheck.Text = CommandStrings.UISectionGrp_Sections;
            this.showSectionsCheck.UseVisualStyleBackColor = true;
            this.showSectionsCheck.CheckedChanged += new System.EventHandler(this.showSectionsCheck_CheckedChanged);
            // 
            // optionsGroup
            // 
            this.optionsGroup.Controls.Add(this.zCheck);
            this.optionsGroup.Controls.Add(this.yCheck);
            this.optionsGroup.Controls.Add(this.xCheck);
            this.optionsGroup.Controls.Add(this.createLabel);
            this.optionsGroup.Controls.Add(this.sectionLabel);
            this.optionsGroup.Controls.Add(this.sectionNumberBox);
            this.optionsGroup.Controls.Add(this.editSectionGizmoCheck);
            this.optionsGroup.Controls.Add(this.flipCutawayCheck);
            this.optionsGroup.Location = new System.Drawing.Point(0, 86);
            this.optionsGroup.Name = "optionsGroup";
            this.optionsGroup.Size = new System.Drawing.Size(168, 107);
            this.optionsGroup.TabIndex = 1;
            this.optionsGroup.TabStop = false;
            this.optionsGroup.Text = CommandStrings.UISectionGrp_Options;
            // 
            // zCheck
            // 
            this.zCheck.AutoSize = true;
            this.zCheck.Location = new System.Drawing.Point(130, 85);
            this.zCheck.Name = "zCheck";
            this.zCheck.Size = new System.Drawing.Size(33, 17);
            this.zCheck.TabIndex = 7;
            this.zCheck.Text = "Z";
            this.zCheck.UseVisualStyleBackColor = true;
            this.zCheck.CheckedChanged += new System.EventHandler(this.zCheck_CheckedChanged);
            // 
            // yCheck
            // 
            this.yCheck.AutoSize = true;
            this.yCheck.Location = new System.Drawing.Point(96, 85);
            this.yCheck.Name = "yCheck";
            this.yCheck.Size = new System.Drawing.Size(33, 17);
            this.yCheck.TabIndex = 6;
            this.yCheck.Text = "Y";
            this.yCheck.UseVisualStyleBackColor = true;
            this.yCheck.CheckedChanged += new System.EventHandler(this.yCheck_CheckedChanged);
            // 
            // xCheck
            // 
            this.xCheck.AutoSize = true;
            this.xCheck.Location = new System.Drawing.Point(61, 85);
            this.xCheck.Name = "xCheck";
            this.xCheck.Size = new System.Drawing.Size(33, 17);
            this.xCheck.TabIndex = 5;
            this.xCheck.Text = "X";
            this.xCheck.UseVisualStyleBackColor = true;
            this.xCheck.CheckedChanged += new System.EventHandler(this.xCheck_CheckedChanged);
            // 
            // createLabel
            // 
            this.createLabel.AutoSize = true;
            this.createLabel.Location = new System.Drawing.Point(6, 86);
            this.createLabel.Name = "createLabel";
            this.createLabel.Size = new System.Drawing.Size(53, 13);
            this.createLabel.TabIndex = 4;
            this.createLabel.Text = CommandStrings.UISectionGrp_CreateIn;
            // 
            // sectionLabel
            // 
            this.sectionLabel.AutoSize = true;
            this.sectionLabel.Location = new System.Drawing.Point(12, 18);
            this.sectionLabel.Name = "sectionLabel";
            this.sectionLabel.Size = new System.Drawing.Size(48, 13);
            this.sectionLabel.TabIndex = 3;
            this.sectionLabel.Text = CommandStrings.UISectionGrp_Sections;
            // 
            // sectionNumberBox
            // 
            this.sectionNumberBox.Location = new System.Drawing.Point(76, 16);
            this.sectionNumberBox.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.sectionNumberBox.Name = "sectionNumberBox";
            this.sectionNumberBox.Size = new System.Drawing.Size(60, 20);
            this.sectionNumberBox.TabIndex = 2;
            this.sectionNumberBox.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.sectionNumberBox.ValueChanged += new System.EventHandler(this.sectionNumberBox_ValueChanged);
            // 
            // editSectionGizmoCheck
            // 
            this.editSectionGizmoCheck.AutoSize = true;
            this.editSectionGizmoCheck.Location = new System.Drawing.Point(15, 42);
            this.editSectionGizmoCheck.Name = "editSectionGizmoCheck";
            this.editSectionGizmoCheck.Size = new System.Drawing.Size(115, 17);
            this.editSectionGizmoCheck.TabIndex = 1;
            this.editSectionGizmoCheck.Text = CommandStrings.UISectionGrp_EditSectGizmo;
            this.editSectionGizmoCheck.UseVisualStyleBackColor = true;
            this.editSectionGizmoCheck.CheckedChanged += new System.EventHandler(this.editSectionGizmoCheck_CheckedChanged);
            // 
            // flipCutawayCheck
            // 
            this.flipCutawayCheck.AutoSize = true;
            this.flipCutawayCheck.Location = new System.Drawing.Point(15, 63);
            this.flipCutawayCheck.Name = "flipCutawayCheck";
            this.flipCutawayCheck.Size = new System.Drawing.Size(86, 17);
            this.flipCutawayCheck.TabIndex = 0;
            this.flipCutawayCheck.Text = CommandStrings.UISectionGrp_FlipCutaway;
            this.flipCutawayCheck.UseVisualStyleBackColor = true;
            this.flipCutawayCheck.CheckedChanged += new System.EventHandler(this.flipCutawayCheck_CheckedChanged);
            // 
            // UISectionGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(170, 197);
            this.Controls.Add(this.optionsGroup);
            this.Controls.Add(this.groupBox1);
            this.Name = "UISectionGroup";
            this.Text = CommandStrings.UISectionGrp_SectionOptions;
            this.Resize += new System.EventHandler(this.UISectionGroup_Resize);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.optionsGroup.ResumeLayout(false);
            this.optionsGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.sectionNumberBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
