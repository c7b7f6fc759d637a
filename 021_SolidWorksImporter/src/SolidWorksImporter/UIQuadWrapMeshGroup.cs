/*
 * Settings panel for the quad-wrap mesh command, built on a plain UserControl with its designer
 * code in this same file. InitControls copies the command's percent, crease angle and three flags
 * into the controls and sets ranges and tooltips. The constructor then subscribes to the command's
 * PropertyChanged, which only refreshes the percent box. Each control's change handler writes its
 * value to the matching command property and repaints the main window. The preview checkbox is not
 * loaded from the command; it starts unchecked from the designer.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace SolidWorksImporter
{
	/// <summary>
	/// Summary description for UIQuadWrapMeshGroup.
	/// </summary>
    public partial class UIQuadWrapMeshGroup : System.Windows.Forms.UserControl
	{
        /// <summary>
        /// Null when the object being edited is not a VPGASubDObject.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }

        // Required designer variable.
        private System.ComponentModel.IContainer components = null;
        #region Constructors
        public UIQuadWrapMeshGroup()
        {
            InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;

            InitControls();

            // Subscribed after InitControls, so the values loaded there are not routed through
            // QuadWrapMeshMode_PropertyChanged.
            this.ShrinkWrapMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(QuadWrapMeshMode_PropertyChanged);
        }

        private void QuadWrapMeshMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Teltazo.VPGASubObjectCommands.QuadWrapSubDMeshCmd mode = sender as Teltazo.VPGASubObjectCommands.QuadWrapSubDMeshCmd;
            if (mode != null)
            {
                // Only a notification named ShrinkWrapPercent is handled, and the box is then
                // refilled from QuadWrapPercent. Changes to the angle or the flags leave their
                // controls as they are.
                if (e.PropertyName == "ShrinkWrapPercent")
                {
                    percentNumberBox.Value = ((Decimal)mode.QuadWrapPercent);
                }
            }
        }

        void InitControls()
        {
            Teltazo.VPGASubObjectCommands.QuadWrapSubDMeshCmd mode = this.ShrinkWrapMode;
            if (mode != null)
            {
                // The percent box takes three decimals in steps of 0.1 within 0.05 to 20; the
                // designer sets the same 0.05 minimum.
                percentNumberBox.DecimalPlaces = 3; 
                percentNumberBox.Increment = new Decimal(0.1);
                percentNumberBox.Minimum = new Decimal(0.05);
                percentNumberBox.Maximum = new Decimal(20);
                percentNumberBox.Value = ((Decimal)mode.QuadWrapPercent);

				// Angle is edited in whole degrees, from 0 to 360, in steps of 5.
				angleNumberBox.DecimalPlaces = 0; 
				angleNumberBox.Increment = new Decimal(5.0);
				angleNumberBox.Minimum = new Decimal(0.0);
				angleNumberBox.Maximum = new Decimal(360);
				// Read in degrees to match angleNumberBox_ValueChanged, which builds the angle
				// back with AngleUnits.Degrees.
				angleNumberBox.Value = ((Decimal)mode.CreaseAngle.InDegrees());

                // These overwrite the designer's checked defaults. Where a command flag is false,
                // the box changes from true, so its CheckedChanged handler fires and writes the
                // same false back to the command, followed by a repaint.
                fiveSidedCheck.Checked = ShrinkWrapMode.ConvertTo5Sided;
                leggacyQuadWrapCheck.Checked = ShrinkWrapMode.LegacyQuadWrap;
                meshIsNotSolidCheck.Checked = ShrinkWrapMode.NotAClosedSolid;

                Teltazo.VPGAGraphics.IwToolTip tips = new Teltazo.VPGAGraphics.IwToolTip();
                tips.SetToolTip(percentLabel,
                                        CommandStrings.UIQuadWrap_Tip_Percent);
                tips.SetToolTip(percentNumberBox,
                                        CommandStrings.UIQuadWrap_Tip_Percent);
                
                tips.SetToolTip(angleLabel,
                                                    CommandStrings.UIQuadWrap_Tip_Angle);
                tips.SetToolTip(angleNumberBox,
                                                    CommandStrings.UIQuadWrap_Tip_Angle);
            }
        }

		#endregion Constructors

		#region Callbacks
        private void isNotSolid_CheckedChanged(object sender, System.EventArgs e)
        {
            bool chkState = meshIsNotSolidCheck.Checked;
            ShrinkWrapMode.NotAClosedSolid = chkState;
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

		/// <summary>
		/// Because the box is never loaded from the command, ShowPreview is only set once the user
		/// toggles it.
		/// </summary>
		private void showPreview_CheckedChanged(object sender, System.EventArgs e)
        {
            bool chkState = showPreviewCheck.Checked;
			ShrinkWrapMode.ShowPreview = chkState;
			Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
		}

        /// <summary>
        /// Both branches amount to copying fiveSidedCheck.Checked into ConvertTo5Sided.
        /// </summary>
        private void fiveSided_CheckedChanged(object sender, System.EventArgs e)
        {
            if (fiveSidedCheck.Checked)
            {
                ShrinkWrapMode.ConvertTo5Sided = true;
            }
            else
            {
                ShrinkWrapMode.ConvertTo5Sided = false;
            }
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Both branches amount to copying leggacyQuadWrapCheck.Checked into LegacyQuadWrap.
        /// </summary>
        private void legacyQuadWrap_CheckedChanged(object sender, System.EventArgs e)
        {
            if (leggacyQuadWrapCheck.Checked)
            {
                ShrinkWrapMode.LegacyQuadWrap = true;
            }
            else
            {
                ShrinkWrapMode.LegacyQuadWrap = false;
            }
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

		private void angleNumberBox_ValueChanged(object sender, System.EventArgs e)
		{
			 ParsedNumberBox box = sender as  ParsedNumberBox;
			if (box == angleNumberBox)
			{
				// The box value is taken as degrees, so 45 in the box stores a 45-degree crease
				// angle.
				this.ShrinkWrapMode.CreaseAngle = new Angle(AngleUnits.Degrees,(double)(double)box.Value);
				Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void percentNumberBox_ValueChanged(object sender, System.EventArgs e)
        {
            ParsedNumberBox box = sender as ParsedNumberBox;
			if(box == percentNumberBox)
			{
				 // Stored as shown with no division by 100: 2.5 in the box gives a QuadWrapPercent
				 // of 2.5.
				 this.ShrinkWrapMode.QuadWrapPercent = (double)(double)box.Value;
				Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
			}
		}


		#endregion Callbacks


		#region Code generated by the Forms Designer
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only the components container is disposed here; child controls are left to
			// base.Dispose.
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIQuadWrapMeshGroup));
            this.percentLabel = new System.Windows.Forms.Label();
            this.percentNumberBox = new ParsedNumberBox();
            this.meshIsNotSolidCheck = new System.Windows.Forms.CheckBox();

            this.showPreviewCheck = new System.Windows.Forms.CheckBox();
            this.fiveSidedCheck = new System.Windows.Forms.CheckBox();
            this.leggacyQuadWrapCheck = new System.Windows.Forms.CheckBox();

			this.angleLabel = new System.Windows.Forms.Label();
			this.angleNumberBox = new ParsedNumberBox();
            
            ((System.ComponentModel.ISupportInitialize)(this.percentNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).BeginInit();
            
            this.SuspendLayout();

            this.Font = SwUtilities.GetDialogFont();
			//
			// angleNumberBox
			//
			this.angleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
			this.angleNumberBox.HasSpinner = true; 
            
            //
            // percentNumberBox
            //
            this.percentNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;

            this.percentNumberBox.BackColor = System.Drawing.Color.White;
            this.percentNumberBox.Location = new System.Drawing.Point(40, 6);
            this.percentNumberBox.Name = "percentNumberBox";
            this.percentNumberBox.Size = new System.Drawing.Size(130, 20);
            this.percentNumberBox.TabIndex = 1;
            this.percentNumberBox.ValueChanged += new System.EventHandler(this.percentNumberBox_ValueChanged);
            this.percentNumberBox.Minimum = new Decimal(0.05);

            //
            // percentLabel
            //
            this.percentLabel.Font = this.Font;
            this.percentLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("percentLabel.Image")));
            this.percentLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.percentLabel.BackColor = System.Drawing.Color.Transparent;
            this.percentLabel.Location = new System.Drawing.Point(4, 0);
            this.percentLabel.Name = "percentLabel";
            this.percentLabel.Size = new System.Drawing.Size(24, 24);
            this.percentLabel.TabIndex = 11;

			this.angleNumberBox.BackColor = System.Drawing.Color.White;
			this.angleNumberBox.Location = new System.Drawing.Point(40,36);
			this.angleNumberBox.Name = "taperAmountNumberBox";
			this.angleNumberBox.Size = new System.Drawing.Size(130, 20);
			this.angleNumberBox.TabIndex = 2;
			this.angleNumberBox.ValueChanged += new System.EventHandler(this.angleNumberBox_ValueChanged);
			
            this.angleLabel.Font = this.Font;
			this.angleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("angleLabel.Image")));
			this.angleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.angleLabel.BackColor = System.Drawing.Color.Transparent;
			this.angleLabel.Location = new System.Drawing.Point(4, 30);
			this.angleLabel.Name = "taperAmountLabel";
			this.angleLabel.Size = new System.Drawing.Size(24, 24);
			this.angleLabel.TabIndex = 7;

            //
            // meshIsNotSolidCheck
            //
            this.meshIsNotSolidCheck.Checked = true;
            this.meshIsNotSolidCheck.AutoSize = true;
            this.meshIsNotSolidCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.meshIsNotSolidCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.meshIsNotSolidCheck.Location = new System.Drawing.Point(7, 70);
            this.meshIsNotSolidCheck.Size = new System.Drawing.Size(91, 17);
            this.meshIsNotSolidCheck.TabIndex = 11;
            this.meshIsNotSolidCheck.Text = "Mesh is not Closed";
            this.meshIsNotSolidCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.meshIsNotSolidCheck.UseVisualStyleBackColor = true;
            this.meshIsNotSolidCheck.CheckedChanged += new System.EventHandler(this.isNotSolid_CheckedChanged);

            //
            // fiveSidedCheck
            //
            this.fiveSidedCheck.Checked = true;
            this.fiveSidedCheck.AutoSize = true;
            this.fiveSidedCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.fiveSidedCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.fiveSidedCheck.Location = new System.Drawing.Point(7, 96);
            this.fiveSidedCheck.Size = new System.Drawing.Size(91, 17);
            this.fiveSidedCheck.TabIndex = 11;
            this.fiveSidedCheck.Text = "Five Sided";
            this.fiveSidedCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.fiveSidedCheck.UseVisualStyleBackColor = true;
            this.fiveSidedCheck.CheckedChanged += new System.EventHandler(this.fiveSided_CheckedChanged);

            //
            // leggacyQuadWrapCheck
            //
            this.leggacyQuadWrapCheck.Checked = true;
            this.leggacyQuadWrapCheck.AutoSize = true;
            this.leggacyQuadWrapCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.leggacyQuadWrapCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.leggacyQuadWrapCheck.Location = new System.Drawing.Point(7, 122);
            this.leggacyQuadWrapCheck.Size = new System.Drawing.Size(91, 17);
            this.leggacyQuadWrapCheck.TabIndex = 11;
            this.leggacyQuadWrapCheck.Text = "Legacy Quad Wrap";
            this.leggacyQuadWrapCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.leggacyQuadWrapCheck.UseVisualStyleBackColor = true;
            this.leggacyQuadWrapCheck.CheckedChanged += new System.EventHandler(this.legacyQuadWrap_CheckedChanged);

            //
            // showPreviewCheck
            //
            this.showPreviewCheck.Checked = false;
            this.showPreviewCheck.AutoSize = true;
            this.showPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.showPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.showPreviewCheck.Location = new System.Drawing.Point(7, 148);
            this.showPreviewCheck.Size = new System.Drawing.Size(91, 17);
            this.showPreviewCheck.TabIndex = 11;
            this.showPreviewCheck.Text = "Show Preview";
            this.showPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.showPreviewCheck.UseVisualStyleBackColor = true;
            this.showPreviewCheck.CheckedChanged += new System.EventHandler(this.showPreview_CheckedChanged);

            // 
			// UIShrinkWrapGroup
			// 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.percentLabel);
            this.Controls.Add(this.meshIsNotSolidCheck);
            this.Controls.Add(this.percentNumberBox);

            this.Controls.Add(this.showPreviewCheck);
            this.Controls.Add(this.fiveSidedCheck);
            this.Controls.Add(this.leggacyQuadWrapCheck);

            this.Controls.Add(this.angleLabel);
			this.Controls.Add(this.angleNumberBox);
			
			this.Name = "UIShrinkWrapGroup";
			this.Size = new System.Drawing.Size(215, 260);

            ((System.ComponentModel.ISupportInitialize)(this.percentNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).EndInit();
            
			this.ResumeLayout(false);
		}
		/// <summary>
		/// showPreviewCheck is the only checkbox that InitControls does not fill from the command.
		/// </summary>
		private System.Windows.Forms.CheckBox showPreviewCheck;

		private System.Windows.Forms.CheckBox fiveSidedCheck;
        private System.Windows.Forms.CheckBox meshIsNotSolidCheck;

		private System.Windows.Forms.CheckBox leggacyQuadWrapCheck;

        /// <summary>
        /// percentNumberBox uses the Percent unit type and angleNumberBox uses the Angle unit type,
        /// both set in InitializeComponent.
        /// </summary>
        private ParsedNumberBox percentNumberBox;
        private System.Windows.Forms.Label percentLabel;
		private ParsedNumberBox angleNumberBox;
		private System.Windows.Forms.Label angleLabel;

		#endregion Code generated by the Forms Designer
	}
}
