/*
 * Shows conversion settings for the subdivision object being edited and pushes each change both
 * into that object and into the static SwAddin.SubDToSW settings. The settings are quality,
 * conversion type, manual level counts, post-process, vertex adjustment and feature type. InitUI
 * fills the combo lists and numeric ranges while m_Init is set, and SetValues then loads the
 * object's stored settings into the controls and repositions them. Every handler looks up
 * Global.CurrentEditingObject when it runs instead of holding a reference, and skips the object
 * update when no subdivision object is being edited. The quality choice decides whether the level
 * boxes are editable: manual restores saved levels, and any other quality shows levels computed
 * from that quality.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.SolidsApplications;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
namespace SolidWorksImporter
{
    public class UIConversionOptions : UserControl
    {
        /// <summary>
        /// InitUI must run after InitializeComponent because it fills controls that
        /// InitializeComponent creates. minSize records the width left by initialization, which the
        /// resize handler uses as a lower bound.
        /// </summary>
        public UIConversionOptions(Teltazo.VPGATopLevelObjects.VPGASubDObject subd)
        {
            InitializeComponent();
            InitUI();
            minSize = this.Width;
        }

        /// <summary>
        /// Moves the quality, type and level rows as one block while keeping their spacing fixed:
        /// labels at +2, +44, +86 and +128, inputs 17 pixels below each label. For example,
        /// SetValues passes 110 when constraint geometry exists, which puts qualityCombo at y=129;
        /// without it, it passes 30 and qualityCombo lands at y=49.
        /// </summary>
        public void SetPushDownBottom(int pushDown)
        {
            subdivisionLevelsBox.Location = new System.Drawing.Point(36, 103 + pushDown);
            finerSubdivisionLevelsBox.Location = new System.Drawing.Point(36, 145 + pushDown);
            qualityCombo.Location = new System.Drawing.Point(36, 19 + pushDown);
            qualityLabel.Location = new System.Drawing.Point(4, 2 + pushDown);
            typeLabel.Location = new System.Drawing.Point(4, 44 + pushDown);
            typeCombo.Location = new System.Drawing.Point(36, 61 + pushDown);
            subdivisionLabel.Location = new System.Drawing.Point(4, 86 + pushDown);
            finerSubdivisionLabel.Location = new System.Drawing.Point(4, 128 + pushDown);
        }

        /// <summary>
        /// Places the post-process and vertex-adjustment rows below the feature-type row, which
        /// stays fixed at y=2. With pushDown2=30, both post-process controls sit at y=32, the
        /// vertex label at 62 and the vertex combo at 82.
        /// </summary>
        public void SetPushDownTop(int pushDown2)
        {
            postProcessLabel.Location = new System.Drawing.Point(4, 2 + pushDown2);
            postProcessCombo.Location = new System.Drawing.Point(36, 2 + pushDown2);
            vertexAdjustmentLabel.Location = new System.Drawing.Point(4, 32 + pushDown2);
            vertexAdjustmentCombo.Location = new System.Drawing.Point(36, 52 + pushDown2);
        }

        /// <summary>
        /// Combo indices are the object's enum values cast to int, so the item order in InitUI must
        /// match the enum order. Assigning SelectedIndex raises SelectedIndexChanged when the index
        /// changes, so the handlers below also run and write the same values back.
        /// </summary>
        public void SetValues()
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null)
            {
                this.SuspendLayout();
                this.Font = SwUtilities.GetDialogFont();
                // This assignment can run qualityCombo_SelectedIndexChanged, which overwrites the
                // level boxes. The manual branch below therefore reloads the saved levels
                // afterwards.
                qualityCombo.SelectedIndex = (int)subd.SubDExec.SubDConversionQuality;

                if (subd.SubDExec.SubDConversionQuality == IwSSExec.SubDQuality.SQ_Manual)
                {
                    subdivisionLevelsBox.Value = subd.SubDExec.SavedManualSubdivisionLevels;
                    finerSubdivisionLevelsBox.Value = subd.SubDExec.SavedManualFinerSubdivisionLevels;
                }
                typeCombo.SelectedIndex = (int)subd.SubDExec.SubDConversionType;
                postProcessCombo.SelectedIndex = (int)subd.PostProcess;
                vertexAdjustmentCombo.SelectedIndex = (int)subd.VertexAdjustment;
                // The feature-type row is always shown; only the post-process and
                // vertex-adjustment rows depend on constraint geometry.
                featureTypeCombo.SelectedIndex = (int)subd.SubDExec.FeatureType;
                postProcessCombo.Enabled = true;
                postProcessCombo.Visible = true;
                vertexAdjustmentCombo.Enabled = true;
                vertexAdjustmentCombo.Visible = true;
                featureTypeCombo.Enabled = true;
                featureTypeCombo.Visible = true;

                // 30 leaves room for the feature-type row at the top, and the extra 80 leaves room
                // for the post-process and vertex-adjustment rows above the quality block.
                int pushDownTop = 30;
                int pushDownBottom = pushDownTop + 80;

                // Without constraint geometry those two rows are hidden, and the quality block
                // moves up 80 pixels to start right under the feature-type row.
                if (subd.ConstraintGeometry == null)
                {
                    postProcessCombo.Enabled = false;
                    postProcessCombo.Visible = false;
                    vertexAdjustmentCombo.Enabled = false;
                    vertexAdjustmentCombo.Visible = false;
                    vertexAdjustmentLabel.Enabled = false;
                    vertexAdjustmentLabel.Visible = false;
                    pushDownBottom -= 80;
                }
                SetPushDownTop(pushDownTop);
                SetPushDownBottom(pushDownBottom);

                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                // Layout is suspended across all the moves and applied once here.
                this.ResumeLayout(false);
                this.PerformLayout();
            }
            else
            {
                // With no subdivision object, the defaults are the second quality entry and the
                // first entry of every other list.
                qualityCombo.SelectedIndex = 1;
                typeCombo.SelectedIndex = 0;
                postProcessCombo.SelectedIndex = 0;
                vertexAdjustmentCombo.SelectedIndex = 0;
                featureTypeCombo.SelectedIndex= 0;
            }
        }

        /// <summary>
        /// Set only while InitUI sets up the number boxes, so their ValueChanged handlers ignore
        /// the initial zeros and do not store them as saved manual levels. The combo handlers do
        /// not check it.
        /// </summary>
        private bool m_Init;

        private void InitUI()
        {
            m_Init = true;

            // Each list's order must match the enum the handlers cast SelectedIndex to, so index n
            // maps to enum value n.
            postProcessCombo.Items.AddRange(new object[] {
                CommandStrings.UIConversionOpts_None,
                CommandStrings.UIConversionOpts_Create3DSketch, 
                CommandStrings.UIConversionOpts_ExtractAndTrim});
            vertexAdjustmentCombo.Items.AddRange(new object[] {
                CommandStrings.UIConversionOpts_NoAdjustment, 
                CommandStrings.UIConversionOpts_RetainDistance,
                CommandStrings.UIConversionOpts_FallOffDistance});       
            featureTypeCombo.Items.AddRange(new object[] {
                CommandStrings.UIConversionOpts_Power_Feature,
                CommandStrings.UIConversionOpts_Power_Body});

            qualityCombo.Items.AddRange(new object[] {
                CommandStrings.UIConversionOpts_Coarse, 
                CommandStrings.UIConversionOpts_Medium, 
                CommandStrings.UIConversionOpts_Fine, 
                CommandStrings.UIConversionOpts_VeryFine, 
                CommandStrings.UIConversionOpts_Manual});      

            typeCombo.Items.AddRange(new object[] {
                CommandStrings.UIConversionOpts_Normal,
                CommandStrings.UIConversionOpts_1To1Planar,
                CommandStrings.UIConversionOpts_1To1Nurbs,
                CommandStrings.UIConversionOpts_Precise,
                CommandStrings.UIConversionOpts_Proxy});

            // Set the default type value according to the input solid.
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            // This selection goes through typeCombo_SelectedIndexChanged, which also sets
            // SubDToSW.ConversionType, because combo handlers are not blocked by m_Init.
            if(subd != null)
            {
                typeCombo.SelectedIndex = (int)subd.SubDExec.SubDConversionType;
            }

            // Set strings.
            qualityLabel.Text = CommandStrings.UIConversionOpts_Quality;
            typeLabel.Text = CommandStrings.UIConversionOpts_Type;
            postProcessLabel.Text = CommandStrings.UIConversionOpts_PostProcess;
            vertexAdjustmentLabel.Text = CommandStrings.UIConversionOpts_VertexAdjustment;
            featureTypeLabel.Text = CommandStrings.UIConversionOpts_FeatureType;

            // Both level boxes take whole numbers from 0 through 7 and start at 0.
            subdivisionLevelsBox.DecimalPlaces = 0;
            subdivisionLevelsBox.Increment = 1;
            subdivisionLevelsBox.Minimum = 0;
            subdivisionLevelsBox.Maximum = 7;
            subdivisionLevelsBox.Value = 0;

            finerSubdivisionLevelsBox.DecimalPlaces = 0;
            finerSubdivisionLevelsBox.Increment = 1;
            finerSubdivisionLevelsBox.Minimum = 0;
            finerSubdivisionLevelsBox.Maximum = 7;
            finerSubdivisionLevelsBox.Value = 0;

            // From here on, edits in the level boxes reach SubDToSW and the object's saved manual
            // levels.
            m_Init = false;

            this.BackColor = SubdivisionEditor.Addin.backColor;

            // Set Tool Tip and Caption
            IwToolTip toolTip = new IwToolTip();

            //Quality
            toolTip.SetToolTip(qualityLabel, CommandStrings.UIConversion_Quality);
            toolTip.SetToolTip(qualityCombo, CommandStrings.UIConversion_Quality);

            //Type
            toolTip.SetToolTip(typeLabel, CommandStrings.UIConversion_Type);
            toolTip.SetToolTip(typeCombo, CommandStrings.UIConversion_Type);

            // Post-process
            toolTip.SetToolTip(postProcessLabel, CommandStrings.UIConversion_PostProcessToolTip);
            toolTip.SetToolTip(postProcessCombo, CommandStrings.UIConversion_PostProcessToolTip);

            // Vertex adjustment
            toolTip.SetToolTip(vertexAdjustmentLabel, CommandStrings.UIConversion_VertexAdjustmentToolTip);
            toolTip.SetToolTip(vertexAdjustmentCombo, CommandStrings.UIConversion_VertexAdjustmentToolTip);

            // Feature grouping
            toolTip.SetToolTip(featureTypeLabel, CommandStrings.UIConversion_FeatureTypeToolTip);
            toolTip.SetToolTip(featureTypeCombo, CommandStrings.UIConversion_FeatureTypeToolTip);
        }

        /// <summary>
        /// Stores the new quality in SubDToSW and in the edited object, then enables the level
        /// boxes only when the index equals SQ_Manual.
        /// </summary>
        private void qualityCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            SwAddin.SubDToSW.SubdivisionQuality = qualityCombo.SelectedIndex;

            if (Global.CurrentEditingObject is VPGASubDObject)
            {
                VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;

                subD.SubDExec.SubDConversionQuality = (IwSSExec.SubDQuality)qualityCombo.SelectedIndex;
            }

            SetManualOverrideVisibility(qualityCombo.SelectedIndex == (int)IwSSExec.SubDQuality.SQ_Manual);
        }

        /// <summary>
        /// The object is updated only when it is a subdivision object, but SubDToSW.ConversionType
        /// is set in every case.
        /// </summary>
        private void typeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
            if (subD != null)
            {
                subD.SubDExec.SubDConversionType = (IwSSExec.SubDConversionType)typeCombo.SelectedIndex;
            }
            SwAddin.SubDToSW.ConversionType = typeCombo.SelectedIndex;
        }

        /// <summary>
        /// Only Enabled is toggled; the level controls stay visible either way. Non-manual
        /// qualities show computed levels, and manual shows the saved levels.
        /// </summary>
        private void SetManualOverrideVisibility(bool show)
        {
            subdivisionLevelsBox.Enabled = show;
            subdivisionLabel.Enabled = show;
            finerSubdivisionLevelsBox.Enabled = show;
            finerSubdivisionLabel.Enabled = show;

            int subdivisionLevels;
            int finerSubdivisionLevels;
            if(!show)
            {
                // These assignments reach the boxes' ValueChanged handlers when those are raised,
                // and the handlers copy the values into SubDToSW.
                GetSubdLevelsFromQuality(out subdivisionLevels, out finerSubdivisionLevels);
                subdivisionLevelsBox.Value = subdivisionLevels;
                finerSubdivisionLevelsBox.Value = finerSubdivisionLevels;
            }
            else
            {
                VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
                var savedLevels = subD != null ? subD.SubDExec.SavedManualSubdivisionLevels : 0;
                var savedFinerLevels = subD != null ? subD.SubDExec.SavedManualFinerSubdivisionLevels : 0;

                // 2 is the fallback, and a saved value replaces it only when it is above 0. For
                // example, saved levels 3 and finer 0 show as 3 and 2.
                subdivisionLevelsBox.Value = 2;
                finerSubdivisionLevelsBox.Value = 2;

                if(subD != null)
                {
                    if(savedLevels > 0)
                    {
                        subdivisionLevelsBox.Value = savedLevels;
                    }

                    if(savedFinerLevels > 0)
                    {
                        finerSubdivisionLevelsBox.Value = savedFinerLevels;
                    }
                }
            }
        }

        /// <summary>
        /// Both outputs end up 0 when no subdivision object is being edited. Otherwise
        /// ComputeSubdivisionLevels fills them by ref from the control mesh, the level-of-detail
        /// tweaker, the constraint and reference geometry, and the quality currently selected in
        /// the combo.
        /// </summary>
        private void GetSubdLevelsFromQuality(out int subdLevels, out int finerSubdivisionLevels)
        {
            subdLevels = 2;
            finerSubdivisionLevels = 2;

            IwSSExec.SubDQuality quality = (IwSSExec.SubDQuality)qualityCombo.SelectedIndex;

            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;

            // These zeros replace the earlier 2s and are the starting values passed by ref to the
            // computation.
            subdLevels = 0;
            finerSubdivisionLevels = 0;

            if (subD != null)
            {
                IwSubdivisionTweaker levelsOfDetailTweaker = subD.SubDExec.LevelOfDetailTweaker;

                IwSubDConversionInterface.ComputeSubdivisionLevels(subD.SubDExec.ControlMesh, levelsOfDetailTweaker, subD.SubDExec.ConstraintBrep,
                    subD.SubDExec.ReferenceGeometry, quality, ref subdLevels, ref finerSubdivisionLevels);
            }
        }

        /// <summary>
        /// The sender check limits this handler to the coarse level box. The value is copied first
        /// into SubDToSW and then into the object's saved manual levels, so choosing manual quality
        /// later can restore it.
        /// </summary>
        private void subdivisionLevelsBox_ValueChanged(object sender, EventArgs e)
        {
            if (m_Init) return;

            if (sender as ParsedNumberBox == subdivisionLevelsBox)
            {
                SwAddin.SubDToSW.SubdivisionLevels = (int)subdivisionLevelsBox.Value;

                VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;

                if(subD != null)
                {
                    subD.SubDExec.SavedManualSubdivisionLevels = SwAddin.SubDToSW.SubdivisionLevels;
                }
            }
        }

        /// <summary>
        /// Same flow as the coarse box, but for the finer level count and its saved field.
        /// </summary>
        private void finerSubdivisionLevelsBox_ValueChanged(object sender, EventArgs e)
        {
            if (m_Init) return;

            if (sender as ParsedNumberBox == finerSubdivisionLevelsBox)
            {
                SwAddin.SubDToSW.FinerSubdivisionLevels = (int)finerSubdivisionLevelsBox.Value;

                VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;

                if(subD != null)
                {
                    subD.SubDExec.SavedManualFinerSubdivisionLevels = SwAddin.SubDToSW.FinerSubdivisionLevels;
                }
            }
        }

        /// <summary>
        /// The main window is repainted whenever a combo raises this, even if no subdivision object
        /// is being edited.
        /// </summary>
        private void postProcessCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                VPGASubDObject currentEditSubd = Global.CurrentEditingObject as VPGASubDObject;
                if (currentEditSubd != null)
                {
                    currentEditSubd.PostProcess = (ConversionPostProcess)(this.postProcessCombo.SelectedIndex);
                }
                
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void vertexAdjustmentCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                VPGASubDObject currentEditSubd = Global.CurrentEditingObject as VPGASubDObject;
                if (currentEditSubd != null)
                {
                    currentEditSubd.VertexAdjustment = (VertexAdjustmentType)(this.vertexAdjustmentCombo.SelectedIndex);
                }

                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
        /// <summary>
        /// The index is cast to SolidworksFeatureType, so the two entries must stay in that enum's
        /// order.
        /// </summary>
        private void featureTypeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                VPGASubDObject currentEditSubd = Global.CurrentEditingObject as VPGASubDObject;
                if (currentEditSubd != null)
                {
                    currentEditSubd.SubDExec.FeatureType = (SolidworksFeatureType)(this.featureTypeCombo.SelectedIndex);
                }

                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// Widens each GroupBox directly inside this control to follow the host's feature-manager
        /// width, but only if that width is positive and, plus 20, exceeds minSize. For example,
        /// width 300 with minSize 210 gives 320 &gt; 210, so the box becomes 280; width 150 gives
        /// 170 and leaves it unchanged.
        /// </summary>
        private void UIConversionOptions_Resize(object sender, EventArgs e)
        {
            // The sender is cast to this class, so the handler is meant to be attached only to
            // this control's own Resize event.
            Control.ControlCollection controls = (sender as UIConversionOptions).Controls;
            for (int i = 0; i < controls.Count; i++)
            {
                Control thisControl = controls[i];

                if (thisControl.GetType() == typeof(GroupBox))
                {
                    GroupBox gpBox = thisControl as GroupBox;
                    int featureManagerWidth = SwUtilities.GetFeatureManagerWidth();
                    int additionalWidth = 20;
                    int newTotalWidth = featureManagerWidth + additionalWidth;
                    if (featureManagerWidth > 0 && newTotalWidth > minSize)
                    {
                        gpBox.Width = featureManagerWidth - additionalWidth;
                    }
                }
            }

            subdivisionLevelsBox.ReSized();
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.qualityCombo = new System.Windows.Forms.ComboBox();
            this.qualityLabel = new System.Windows.Forms.Label();
            this.typeLabel = new System.Windows.Forms.Label();
            this.typeCombo = new System.Windows.Forms.ComboBox();
            this.subdivisionLabel = new System.Windows.Forms.Label();
            this.finerSubdivisionLabel = new System.Windows.Forms.Label();
            this.subdivisionLevelsBox = new ParsedNumberBox();
            this.finerSubdivisionLevelsBox = new ParsedNumberBox();
            postProcessLabel = new System.Windows.Forms.Label();
            postProcessCombo = new System.Windows.Forms.ComboBox();
            vertexAdjustmentLabel = new System.Windows.Forms.Label();
            vertexAdjustmentCombo = new System.Windows.Forms.ComboBox();
            featureTypeCombo = new ComboBox();
            featureTypeLabel = new Label();

            ((System.ComponentModel.ISupportInitialize)(this.subdivisionLevelsBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.finerSubdivisionLevelsBox)).BeginInit();
            this.SuspendLayout();

            //Font
            this.Font = SwUtilities.GetDialogFont();

            //
            // subdivision levels boxes
            //
            subdivisionLevelsBox.HasSpinner = true;
            subdivisionLevelsBox.TypeOfUnits = UnitsTextBox.UnitType.Integer;

            finerSubdivisionLevelsBox.HasSpinner = true;
            finerSubdivisionLevelsBox.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            int pushDownBottom = 110;
            //
            // subdivisionLevelsBox
            //
            this.subdivisionLevelsBox.BackColor = System.Drawing.Color.White;
            this.subdivisionLevelsBox.Location = new System.Drawing.Point(36, 103 + pushDownBottom);
            this.subdivisionLevelsBox.Name = "subdivisionLevelsBox";
            this.subdivisionLevelsBox.Size = new System.Drawing.Size(125, 20);
            this.subdivisionLevelsBox.TabIndex = 0;
            this.subdivisionLevelsBox.ValueChanged += new System.EventHandler(this.subdivisionLevelsBox_ValueChanged);
            //
            // finerSubdivisionLevelsBox
            //
            this.finerSubdivisionLevelsBox.BackColor = System.Drawing.Color.White;
            this.finerSubdivisionLevelsBox.Location = new System.Drawing.Point(36, 145 + pushDownBottom);
            this.finerSubdivisionLevelsBox.Name = "finerSubdivisionLevelsBox";
            this.finerSubdivisionLevelsBox.Size = new System.Drawing.Size(125, 20);
            this.finerSubdivisionLevelsBox.TabIndex = 0;
            this.finerSubdivisionLevelsBox.ValueChanged += new System.EventHandler(this.finerSubdivisionLevelsBox_ValueChanged);
            //
            // qualityCombo
            //
            this.qualityCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.qualityCombo.FormattingEnabled = true;
            this.qualityCombo.Location = new System.Drawing.Point(36, 19 + pushDownBottom);
            this.qualityCombo.Name = "qualityCombo";
            this.qualityCombo.Size = new System.Drawing.Size(125, 21);
            this.qualityCombo.TabIndex = 0;
            this.qualityCombo.SelectedIndexChanged += new System.EventHandler(this.qualityCombo_SelectedIndexChanged);
            this.qualityCombo.Font = this.Font;
            //
            // qualityLabel
            //
            this.qualityLabel.AutoSize = true;
            this.qualityLabel.Location = new System.Drawing.Point(4, 2 + pushDownBottom);
            this.qualityLabel.Name = "qualityLabel";
            this.qualityLabel.Size = new System.Drawing.Size(42, 13);
            this.qualityLabel.TabIndex = 1;
            this.qualityCombo.Font = this.Font;
            //
            // typeLabel
            //
            this.typeLabel.AutoSize = true;
            this.typeLabel.Location = new System.Drawing.Point(4, 44 + pushDownBottom);
            this.typeLabel.Name = "typeLabel";
            this.typeLabel.Size = new System.Drawing.Size(34, 13);
            this.typeLabel.TabIndex = 3;
            this.typeLabel.Font = this.Font;
            //
            // typeCombo
            //
            this.typeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.typeCombo.FormattingEnabled = true;
            this.typeCombo.Location = new System.Drawing.Point(36, 61 + pushDownBottom);
            this.typeCombo.Name = "typeCombo";
            this.typeCombo.Size = new System.Drawing.Size(125, 21);
            this.typeCombo.TabIndex = 2;
            this.typeCombo.SelectedIndexChanged += new System.EventHandler(this.typeCombo_SelectedIndexChanged);
            this.typeCombo.Font = this.Font;
            //
            // subdivisionLabel
            //
            this.subdivisionLabel.AutoSize = true;
            this.subdivisionLabel.Location = new System.Drawing.Point(4, 86 + pushDownBottom);
            this.subdivisionLabel.Name = "subdivisionLabel";
            this.subdivisionLabel.Size = new System.Drawing.Size(98, 13);
            this.subdivisionLabel.TabIndex = 4;
            this.subdivisionLabel.Text = "Subdivision Levels:";
            this.subdivisionLabel.Font = this.Font;
            //
            // finerSubdivisionLabel
            //
            this.finerSubdivisionLabel.AutoSize = true;
            this.finerSubdivisionLabel.Location = new System.Drawing.Point(4, 128 + pushDownBottom);
            this.finerSubdivisionLabel.Name = "finerSubdivisionLabel";
            this.finerSubdivisionLabel.Size = new System.Drawing.Size(124, 13);
            this.finerSubdivisionLabel.TabIndex = 5;
            this.finerSubdivisionLabel.Text = "Finer Subdivision Levels:";
            this.finerSubdivisionLabel.Font = this.Font;
            int pushDownTop = 30;
            //
            // featureTypeLabel
            //
            featureTypeLabel.AutoSize = true;
            featureTypeLabel.Location = new System.Drawing.Point(4, 2);
            featureTypeLabel.Name = "vertexAdjustmentLabel";
            featureTypeLabel.Size = new System.Drawing.Size(53, 13);
            featureTypeLabel.TabIndex = 11;
            featureTypeLabel.Text = CommandStrings.UIExtrude_Grouping;
            featureTypeLabel.Font = this.Font;
            //
            // featureTypeCombo
            //
            featureTypeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            featureTypeCombo.FormattingEnabled = true;
            featureTypeCombo.Location = new System.Drawing.Point(36, 2);
            featureTypeCombo.Name = "featureTypeCombo";
            featureTypeCombo.Size = new System.Drawing.Size(125, 21);
            featureTypeCombo.TabIndex = 4;
            featureTypeCombo.SelectedIndexChanged += new System.EventHandler(this.featureTypeCombo_SelectedIndexChanged);
            featureTypeCombo.Font = this.Font;
            //
            // postProcessLabel
            //
            postProcessLabel.AutoSize = true;
            postProcessLabel.Location = new System.Drawing.Point(4, 2 + pushDownTop);
            postProcessLabel.Name = "postProcessLabel";
            postProcessLabel.Size = new System.Drawing.Size(53, 13);
            postProcessLabel.TabIndex = 11;
            postProcessLabel.Text = CommandStrings.UIExtrude_Grouping;
            postProcessLabel.Font = this.Font;
            //
            // postProcessCombo
            //
            postProcessCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            postProcessCombo.FormattingEnabled = true;
            postProcessCombo.Location = new System.Drawing.Point(36, 2 + pushDownTop);
            postProcessCombo.Name = "postProcessCombo";
            postProcessCombo.Size = new System.Drawing.Size(125, 21);
            postProcessCombo.TabIndex = 4;
            postProcessCombo.SelectedIndexChanged += new System.EventHandler(this.postProcessCombo_SelectedIndexChanged);
            postProcessCombo.Font = this.Font;
            //
            // vertexAdjustmentLabel
            //
            vertexAdjustmentLabel.AutoSize = true;
            vertexAdjustmentLabel.Location = new System.Drawing.Point(4, 32 + pushDownTop);
            vertexAdjustmentLabel.Name = "vertexAdjustmentLabel";
            vertexAdjustmentLabel.Size = new System.Drawing.Size(53, 13);
            vertexAdjustmentLabel.TabIndex = 11;
            vertexAdjustmentLabel.Text = CommandStrings.UIExtrude_Grouping;
            vertexAdjustmentLabel.Font = this.Font;
            //
            // vertexAdjustmentCombo
            //
            vertexAdjustmentCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            vertexAdjustmentCombo.FormattingEnabled = true;
            vertexAdjustmentCombo.Location = new System.Drawing.Point(36, 52 + pushDownTop);
            vertexAdjustmentCombo.Name = "vertexAdjustmentCombo";
            vertexAdjustmentCombo.Size = new System.Drawing.Size(125, 21);
            vertexAdjustmentCombo.TabIndex = 4;
            vertexAdjustmentCombo.SelectedIndexChanged += new System.EventHandler(this.vertexAdjustmentCombo_SelectedIndexChanged);
            vertexAdjustmentCombo.Font = this.Font;
            //
            // UIConversionOptions
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.finerSubdivisionLabel);
            this.Controls.Add(this.subdivisionLabel);
            this.Controls.Add(this.subdivisionLevelsBox);
            this.Controls.Add(this.finerSubdivisionLevelsBox);
            this.Controls.Add(this.typeLabel);
            this.Controls.Add(this.typeCombo);
            this.Controls.Add(this.qualityLabel);
            this.Controls.Add(this.qualityCombo);
            this.Controls.Add(postProcessCombo);
            this.Controls.Add(vertexAdjustmentLabel);
            this.Controls.Add(vertexAdjustmentCombo);
            this.Controls.Add(featureTypeCombo);

            this.Name = "UIConversionOptions";
            this.Size = new System.Drawing.Size(210, 380);
            ((System.ComponentModel.ISupportInitialize)(this.subdivisionLevelsBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.finerSubdivisionLevelsBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label postProcessLabel;
        private System.Windows.Forms.ComboBox postProcessCombo;
        private System.Windows.Forms.Label vertexAdjustmentLabel;
        private System.Windows.Forms.ComboBox vertexAdjustmentCombo;
        private Label featureTypeLabel;
        private ComboBox featureTypeCombo;
        private ParsedNumberBox subdivisionLevelsBox;
        private ParsedNumberBox finerSubdivisionLevelsBox;
        private System.Windows.Forms.ComboBox qualityCombo;
        private System.Windows.Forms.Label qualityLabel;
        private System.Windows.Forms.Label typeLabel;
        private System.Windows.Forms.ComboBox typeCombo;
        private System.Windows.Forms.Label subdivisionLabel;
        private System.Windows.Forms.Label finerSubdivisionLabel;

        /// <summary>
        /// Width captured in the constructor after InitializeComponent (210 before any
        /// auto-scaling), used as the lower bound in the resize handler.
        /// </summary>
        int minSize;
    }
}
