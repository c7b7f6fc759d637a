/*
 * Panel with one angle box that edits the desired angle of the TopoSetAngleAlignCmd returned by
 * SetAngleMode, kept in step in both directions. InitControls sets the box's format and range from
 * the command: two decimals, step 1, 5 to 355. The command's PropertyChanged event copies
 * DesiredAngle changes into the box. The box's ValueChanged handler writes the entered value back
 * as degrees and repaints the main window.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;

namespace SolidWorksImporter
{
    public partial class UISetAngleGroup : SwUserControl
    {
        private System.ComponentModel.IContainer components;
        private GroupBox groupBox1;
        private Label label1;
        private ParsedNumberBox desiredAngNumBox;

        /// <summary>
        /// Null when the edited object is not a VPGASubDObject.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }

        public UISetAngleGroup()
            : base()
        {
            InitializeComponent();
            InitControls();
            this.BackColor = SubdivisionEditor.Addin.backColor;
            // The handler is attached only if a command exists when the panel is built.
            if (SetAngleMode != null)
            {
                SetAngleMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SetAngleMode_PropertyChanged);
            }
        }

        /// <summary>
        /// Reacts only to DesiredAngle changes raised by a TopoSetAngleAlignCmd; other senders and
        /// properties are ignored.
        /// </summary>
        void SetAngleMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            TopoSetAngleAlignCmd cmd = sender as TopoSetAngleAlignCmd;
            if (cmd != null)
            {
                if (e.PropertyName == "DesiredAngle")
                {
                    this.desiredAngNumBox.Value = (decimal)cmd.DesiredAngle.AngleInUnits;
                }
            }
        }

        private void InitControls()
        {
            // With no command the box keeps its default settings.
            TopoSetAngleAlignCmd cmd = SetAngleMode;
            if (cmd != null)
            {
                desiredAngNumBox.DecimalPlaces = 2;
                desiredAngNumBox.Increment = 1.0M;
                desiredAngNumBox.Maximum = 355;
                desiredAngNumBox.Value = (decimal)cmd.DesiredAngle.AngleInUnits;
                desiredAngNumBox.Minimum = 5;
            }
        }

        private void desiredAngNumBox_ValueChanged(object sender, EventArgs e)
        {

            ParsedNumberBox textBox = sender as ParsedNumberBox;
            if (textBox == this.desiredAngNumBox)
            {
                // The box value is read as degrees and sent as a new Angle, and the main window is
                // repainted to show it.
                SetAngleMode.DesiredAngle = new Angle(AngleUnits.Degrees, (double)textBox.Value);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.desiredAngNumBox = new ParsedNumberBox();
            this.label1 = new Label();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.desiredAngNumBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            this.desiredAngNumBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.desiredAngNumBox);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(7, 9);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(163, 51);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Set Angle Parameters";
            // 
            // desiredAngNumBox
            // 
            this.desiredAngNumBox.Location = new Point(89, 20);
            this.desiredAngNumBox.Name = "desiredAngNumBox";
            this.desiredAngNumBox.Size = new Size(61, 20);
            this.desiredAngNumBox.TabIndex = 1;
            this.desiredAngNumBox.ValueChanged += new EventHandler(this.desiredAngNumBox_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(10, 22);
            this.label1.Name = "label1";
            this.label1.Size = new Size(73, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Desired Angle";
            // 
            // UISetAngleGroup
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "UISetAngleGroup";
            this.Size = new Size(173, 68);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.desiredAngNumBox)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
