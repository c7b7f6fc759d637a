/*
 * Shows a single number box that edits the chamfer width parameter of the current edge chamfer
 * command, and keeps the box and the command in step. The constructor builds the controls,
 * configures the box from the command, and subscribes to the command's property changes. User
 * edits flow from scaleNumberBox_ValueChanged into the command and repaint the main window, while
 * changes made on the command flow back into the box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.GNode;
using Teltazo.SolidsSharp.ProcessGraph;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
	public partial class UIChamferGroup : SwUserControl
	{
		public UIChamferGroup()
		{
			InitializeComponent();

			this.BackColor = SubdivisionEditor.Addin.backColor;

			this.InitControls();

			// When there is no chamfer command nothing is subscribed, and InitControls has already
			// left the box at its designer defaults.
			if (ChamferMode != null)
				ChamferMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ChamferMode_PropertyChanged);
		}

		private System.ComponentModel.IContainer components;

		VPGASubDObject Subd
		{
			get { return Global.CurrentEditingObject as VPGASubDObject; }
		}

		#region Callbacks

		void ChamferMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			EdgeChamferCmd cmd = sender as EdgeChamferCmd;
			if (cmd != null)
			{
				// Only the width property is mirrored; every other property name is ignored.
				if (e.PropertyName.Equals("ExtrudeWidthParameter"))
				{
					// Assigning Value raises scaleNumberBox_ValueChanged, which writes the same
					// number back into the command and repaints.
					this.scaleNumberBox.Value = (decimal) cmd.ExtrudeWidthParameter;
				}
			}
		}
		#endregion

		#region Internal methods

		void InitControls()
		{
			EdgeChamferCmd cmd = ChamferMode;
			// Range and precision are set before Value, so the command's width is shown with two
			// decimals inside -1000 to 1000.
			if (cmd != null)
			{
// ReSharper disable DoNotCallOverridableMethodsInConstructor
				this.scaleNumberBox.DecimalPlaces = 2;
// ReSharper restore DoNotCallOverridableMethodsInConstructor
// ReSharper disable DoNotCallOverridableMethodsInConstructor
				this.scaleNumberBox.Increment = 1;
// ReSharper restore DoNotCallOverridableMethodsInConstructor
// ReSharper disable DoNotCallOverridableMethodsInConstructor
				this.scaleNumberBox.Minimum = -1000;
// ReSharper restore DoNotCallOverridableMethodsInConstructor
// ReSharper disable DoNotCallOverridableMethodsInConstructor
				this.scaleNumberBox.Maximum = 1000;
// ReSharper restore DoNotCallOverridableMethodsInConstructor
			    this.scaleNumberBox.Value = (decimal) cmd.ExtrudeWidthParameter;

                IwToolTip toolTip = new IwToolTip();
				toolTip.SetToolTip(this.scaleLabel, CommandStrings.UIChamfer_Scale);
				toolTip.SetToolTip(this.scaleNumberBox, CommandStrings.UIChamfer_Scale);
			}
		}

		#endregion

		private void scaleNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox n = sender as ParsedNumberBox;
			// Reacts only to its own box; the decimal is cast to double and stored on the command
			// directly.
			if (n == this.scaleNumberBox)
			{
				this.ChamferMode.ExtrudeWidthParameter = (double) n.Value;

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

		/// <summary>
		/// Designer layout: a 24×24 icon label on the left, with the unitless number box beside it,
		/// wired to scaleNumberBox_ValueChanged.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIChamferGroup));
			this.scaleLabel = new System.Windows.Forms.Label();
			this.scaleNumberBox = new ParsedNumberBox();
			((System.ComponentModel.ISupportInitialize)(this.scaleNumberBox)).BeginInit();
			this.SuspendLayout();
			this.Font = SwUtilities.GetDialogFont();
			// 
			// scaleLabel
			// 
			this.scaleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("scaleLabel.Image")));
			this.scaleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.scaleLabel.BackColor = System.Drawing.Color.Transparent;
			this.scaleLabel.Font = this.Font;
			this.scaleLabel.Location = new System.Drawing.Point(0, -2);
			this.scaleLabel.Name = "scaleLabel";
			this.scaleLabel.Size = new System.Drawing.Size(24, 24);
			this.scaleLabel.TabIndex = 8;
			// 
			// scaleNumberBox
			// 
			this.scaleNumberBox.BackColor = System.Drawing.Color.White;
			this.scaleNumberBox.Location = new System.Drawing.Point(36, 3);
			this.scaleNumberBox.Name = "scaleNumberBox";
			this.scaleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
			this.scaleNumberBox.Size = new System.Drawing.Size(130, 20);
			this.scaleNumberBox.TabIndex = 3;
			this.scaleNumberBox.ValueChanged += new System.EventHandler(this.scaleNumberBox_ValueChanged);
			// 
			// UIChamferGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.scaleNumberBox);
			this.Controls.Add(this.scaleLabel);
			this.Name = "UIChamferGroup";
			this.Size = new System.Drawing.Size(215, 260);
			((System.ComponentModel.ISupportInitialize)(this.scaleNumberBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private ParsedNumberBox scaleNumberBox;
		private System.Windows.Forms.Label scaleLabel;
	}
}
