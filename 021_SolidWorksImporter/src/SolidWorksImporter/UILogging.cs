/*
 * A resizable window that keeps error messages in a list and also pops up each message as it is
 * logged.
 */
using System;
using System.Windows.Forms;

namespace SolidWorksImporter
{
	public class UILogging : System.Windows.Forms.Form
	{
		public UILogging()
		{
			this.InitializeComponent();
		}

		private System.ComponentModel.IContainer components;

		#region methods
		public void LogText(String log)
		{
			// The call blocks until the box is closed, and the OK/Cancel result is ignored; the
			// text is appended afterwards.
			MessageBox.Show(log, "Error", MessageBoxButtons.OKCancel);
			logListBox.Items.Add(log);
		}
		#endregion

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
            this.logListBox = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // logListBox
            // 
            this.logListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.logListBox.FormattingEnabled = true;
            this.logListBox.HorizontalScrollbar = true;
            this.logListBox.Location = new System.Drawing.Point(12, 19);
            this.logListBox.Name = "logListBox";
            this.logListBox.Size = new System.Drawing.Size(697, 381);
            this.logListBox.TabIndex = 0;
            // 
            // UILogging
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(721, 413);
            this.Controls.Add(this.logListBox);
            this.Name = "UILogging";
            this.Text = "Power Surfacing Logging";
            this.ResumeLayout(false);

        }

		System.Windows.Forms.ListBox logListBox;
	}
}
