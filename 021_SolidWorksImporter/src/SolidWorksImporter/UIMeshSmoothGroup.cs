/*
 * A WinForms panel that edits the settings of the MeshSmoothMode command: a centroid deviation
 * box, a subdivision level box and a preview checkbox. The constructor builds the controls, then
 * loads the command's current values and ranges into the boxes. Each ValueChanged or
 * CheckedChanged handler writes the new value into the command and repaints the main window. The
 * deviation handler switches preview off while it writes, then puts it back.
 */
namespace SolidWorksImporter
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Teltazo.CoreMesh;
    using Teltazo.VPGAGraphManager;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.VPGASubObjectCommands.GlobalFramework;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGASubObjectCommands.Resources.Strings;

    public partial class UIMeshSmoothGroup : UserControl
    {
        #region Constructor

        public UIMeshSmoothGroup()
        {
            InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;
            // Runs after InitializeComponent because it uses the number boxes created there; with
            // no command the boxes keep their designer defaults and get no tooltips.
            InitControls();

            if (MeshSmoothMode != null)
            {
                MeshSmoothMode.PropertyChanged += MeshSmoothMode_PropertyChanged;
            }
        }

        #endregion

        #region Accessor Methods

        VPGASubDObject Subd
        {
            get
            {
                // Null when nothing is being edited or the object is not a VPGASubDObject.
                return (Global.CurrentEditingObject as VPGASubDObject);
            }
        }

        #endregion

        #region Delegate & Event Handler

        #region Initialization

        private void MeshSmoothMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void InitControls()
        {
            MeshSmoothCmd cmd = MeshSmoothMode;

            if (cmd != null)
            {
                // Minimum and Maximum are set before Value is assigned from the command: 0.5 to 10
                // in steps of 0.25, and 0 to 6 levels in steps of 1.
                centroidSTDNumberBox.Minimum = 0.5m;
                centroidSTDNumberBox.Maximum = 10m;
                centroidSTDNumberBox.Increment = 0.25m;
                centroidSTDNumberBox.Value = (decimal)cmd.CentroidSTDDev;
                subdivideSmoothLevelsNumberBox.Minimum = 0m;
                subdivideSmoothLevelsNumberBox.Maximum = 6m;
                subdivideSmoothLevelsNumberBox.Increment = 1m;
                subdivideSmoothLevelsNumberBox.Value = cmd.NumberSubdivisions;

                // One tooltip object serves both the label and the box of each pair, so hovering
                // either shows the same text.
                IwToolTip toolTip = new IwToolTip();
                toolTip.SetToolTip(centroidSTDLabel, CommandStrings.UISmoothMesh_Tip_CentroidSTD);
                toolTip.SetToolTip(centroidSTDNumberBox, CommandStrings.UISmoothMesh_Tip_CentroidSTD);
                toolTip.SetToolTip(subdivideSmoothLevelsNumberBox, CommandStrings.UISmoothMesh_Tip_Subdivisions);
                toolTip.SetToolTip(subdivideSmoothLevelsLabel, CommandStrings.UISmoothMesh_Tip_Subdivisions);
            }
        }

        #endregion

        private void showPreview_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = showPreviewCheck;
            // The checkbox state is read directly rather than through sender.
            bool tempShowPreview = cb.Checked;
            ((InteractiveCommand)MeshSmoothMode).ShowPreview = tempShowPreview;
            UICallback.RepaintMainWindow();
        }

        private void centoridSTDDevNumberBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox box = sender as ParsedNumberBox;

            // Compares with the stored deviation so that setting the same value again, such as 2.0
            // over 2.0, changes nothing and skips the repaint.
            if (box == centroidSTDNumberBox && MeshSmoothMode.CentroidSTDDev != (double)box.Value)
            {
                bool wasPreviewing = MeshSmoothMode.ShowPreview;
                // Preview is switched off around the two writes and restored to its earlier state
                // afterwards.
                MeshSmoothMode.ShowPreview = false;
                MeshSmoothMode.CentroidSTDDev = (double)box.Value;
                // The normal deviation is always given the same value as the centroid deviation.
                MeshSmoothMode.NormalSTDDev = (double)box.Value;
                MeshSmoothMode.ShowPreview = wasPreviewing;

                UICallback.RepaintMainWindow();
            }
        }

        private void subdivisionsNumberBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox box = sender as ParsedNumberBox;

            if (box == subdivideSmoothLevelsNumberBox)
            {
                // The decimal value is truncated to an int; the step of 1 keeps it whole. There is
                // no equality check here, so every event writes and repaints.
                MeshSmoothMode.NumberSubdivisions = (int)box.Value;
                UICallback.RepaintMainWindow();
            }
        }

        #endregion

        #region Clean up

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIMeshOffsetGroup));
            this.showPreviewCheck = new System.Windows.Forms.CheckBox();
            this.centroidSTDNumberBox = new SolidWorksImporter.ParsedNumberBox();
            this.centroidSTDLabel = new System.Windows.Forms.Label();
            this.subdivideSmoothLevelsNumberBox = new SolidWorksImporter.ParsedNumberBox();
            this.subdivideSmoothLevelsLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.centroidSTDNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.subdivideSmoothLevelsNumberBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // centroidSTDLabel
            // 
            this.centroidSTDLabel.BackColor = System.Drawing.Color.Transparent;
            this.centroidSTDLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.centroidSTDLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.centroidSTDLabel.Font = this.Font;
            this.centroidSTDLabel.Location = new System.Drawing.Point(4, 3);
            this.centroidSTDLabel.Name = "centroidSTDLabel";
            this.centroidSTDLabel.Size = new System.Drawing.Size(24, 24);
            this.centroidSTDLabel.TabIndex = 6;
            // 
            // centroidSTDNumberBox
            // 
            this.centroidSTDNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.centroidSTDNumberBox.Location = new System.Drawing.Point(36, 6);
            this.centroidSTDNumberBox.Name = "centroidSTDNumberBox";
            this.centroidSTDNumberBox.Size = new System.Drawing.Size(130, 20);
            this.centroidSTDNumberBox.TabIndex = 0;
            this.centroidSTDNumberBox.ValueChanged += new System.EventHandler(this.centoridSTDDevNumberBox_ValueChanged);
            // 
            // subdivideSmoothLevelsNumberBox
            // 
            this.subdivideSmoothLevelsNumberBox.BackColor = System.Drawing.Color.White;
            this.subdivideSmoothLevelsNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.subdivideSmoothLevelsNumberBox.Location = new System.Drawing.Point(36, 36);
            this.subdivideSmoothLevelsNumberBox.Name = "subdivideSmoothLevelsNumberBox";
            this.subdivideSmoothLevelsNumberBox.Size = new System.Drawing.Size(130, 20);
            this.subdivideSmoothLevelsNumberBox.TabIndex = 1;
            this.subdivideSmoothLevelsNumberBox.ValueChanged += new System.EventHandler(this.subdivisionsNumberBox_ValueChanged);
            // 
            // subdivideSmoothLevelsLabel
            // 
            this.subdivideSmoothLevelsLabel.Font = this.Font;
            this.subdivideSmoothLevelsLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("levelsLabel.Image")));
            this.subdivideSmoothLevelsLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.subdivideSmoothLevelsLabel.BackColor = System.Drawing.Color.Transparent;
            this.subdivideSmoothLevelsLabel.Location = new System.Drawing.Point(4, 33);
            this.subdivideSmoothLevelsLabel.Name = "subdivideSmoothLevelsLabel";
            this.subdivideSmoothLevelsLabel.Size = new System.Drawing.Size(24, 24);
            this.subdivideSmoothLevelsLabel.TabIndex = 11;
            // 
            // showPreviewCheck
            // 
            this.showPreviewCheck.Checked = false;
            this.showPreviewCheck.AutoSize = true;
            this.showPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.showPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.showPreviewCheck.Location = new System.Drawing.Point(7, 66);
            this.showPreviewCheck.Size = new System.Drawing.Size(91, 17);
            this.showPreviewCheck.TabIndex = 11;
            this.showPreviewCheck.Text = "Show Preview";
            this.showPreviewCheck.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
            this.showPreviewCheck.UseVisualStyleBackColor = true;
            this.showPreviewCheck.CheckedChanged += new System.EventHandler(this.showPreview_CheckedChanged);
            // 
            // UIMeshSmoothGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.subdivideSmoothLevelsNumberBox);
            this.Controls.Add(this.showPreviewCheck);
            this.Controls.Add(this.centroidSTDLabel);
            this.Controls.Add(this.subdivideSmoothLevelsLabel);
            this.Controls.Add(this.centroidSTDNumberBox);
            this.Name = "UIMeshOffsetGroup";
            this.Size = new System.Drawing.Size(215, 120);
            ((System.ComponentModel.ISupportInitialize)(this.subdivideSmoothLevelsNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.centroidSTDNumberBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private CheckBox showPreviewCheck;
        private System.Windows.Forms.Label centroidSTDLabel;
        private ParsedNumberBox centroidSTDNumberBox;
        private ParsedNumberBox subdivideSmoothLevelsNumberBox;
        private System.Windows.Forms.Label subdivideSmoothLevelsLabel;
    }
}
