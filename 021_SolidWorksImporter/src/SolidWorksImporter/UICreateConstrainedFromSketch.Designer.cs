using System.Windows.Forms;
namespace SolidWorksImporter
{
    partial class UICreateConstrainedFromSketch
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private CheckBox previewCheck;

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
            this.previewCheck = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // SWControl
            // 
            this.Font = SwUtilities.GetDialogFont();
            // 
            // previewCheck
            // 
            this.previewCheck.AutoSize = true;
            this.previewCheck.Location = new System.Drawing.Point(9, 12);
            this.previewCheck.Name = "previewCheck";
            this.previewCheck.Size = new System.Drawing.Size(64, 17);
            this.previewCheck.TabIndex = 0;
            this.previewCheck.Text = "Preview";
            this.previewCheck.UseVisualStyleBackColor = true;
            // 
            // UICreateConstrainedFromSketch
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.previewCheck);
            this.Name = "UICreateConstrainedFromSketch";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
