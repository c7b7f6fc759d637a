namespace SolidWorksImporter
{
    partial class UISymmetryGroup
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.largerCheck = new System.Windows.Forms.CheckBox();
            this.axisAlignCheck = new System.Windows.Forms.CheckBox();
            this.constrainVerticesCheck = new System.Windows.Forms.CheckBox();
            this.allBodiesCheck = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // generic control settings
            //
            this.Font = SwUtilities.GetDialogFont();
            // 
            // largerCheck
            // 
            this.largerCheck.AutoSize = true;
            this.largerCheck.Checked = true;
            this.largerCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.largerCheck.Location = new System.Drawing.Point(7, 26);
            this.largerCheck.Name = "largerCheck";
            this.largerCheck.Size = new System.Drawing.Size(123, 17);
            this.largerCheck.TabIndex = 1;
            this.largerCheck.Text = "Keep Larger Section";
            this.largerCheck.UseVisualStyleBackColor = true;
            this.largerCheck.CheckedChanged += new System.EventHandler(this.largerCheck_CheckedChanged);
            // 
            // axisAlignCheck
            // 
            this.axisAlignCheck.AutoSize = true;
            this.axisAlignCheck.Checked = true;
            this.axisAlignCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.axisAlignCheck.Location = new System.Drawing.Point(7, 3);
            this.axisAlignCheck.Name = "axisAlignCheck";
            this.axisAlignCheck.Size = new System.Drawing.Size(122, 17);
            this.axisAlignCheck.TabIndex = 2;
            this.axisAlignCheck.Text = "Force axis alignment";
            this.axisAlignCheck.UseVisualStyleBackColor = true;
            this.axisAlignCheck.CheckedChanged += new System.EventHandler(this.axisAlignCheck_CheckedChanged);
            // 
            // constrainVerticesCheck
            // 
            this.constrainVerticesCheck.AutoSize = true;
            this.constrainVerticesCheck.Checked = true;
            this.constrainVerticesCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.constrainVerticesCheck.Location = new System.Drawing.Point(7, 49);
            this.constrainVerticesCheck.Name = "constrainVerticesCheck";
            this.constrainVerticesCheck.Size = new System.Drawing.Size(111, 17);
            this.constrainVerticesCheck.TabIndex = 3;
            this.constrainVerticesCheck.Text = "Constrain Vertices";
            this.constrainVerticesCheck.UseVisualStyleBackColor = true;
            this.constrainVerticesCheck.CheckedChanged += new System.EventHandler(this.constrainVerticesCheck_CheckedChanged);
            // 
            // allBodiesCheck
            // 
            this.allBodiesCheck.AutoSize = true;
            this.allBodiesCheck.Checked = true;
            this.allBodiesCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.allBodiesCheck.Location = new System.Drawing.Point(7, 72);
            this.allBodiesCheck.Name = "constrainVerticesCheck";
            this.allBodiesCheck.Size = new System.Drawing.Size(111, 17);
            this.allBodiesCheck.TabIndex = 3;
            this.allBodiesCheck.Text = "Mirror All Bodies";
            this.allBodiesCheck.UseVisualStyleBackColor = true;
            this.allBodiesCheck.CheckedChanged += new System.EventHandler(this.mirrorAllBodiesCheck_CheckedChanged);
            // 
            // UISymmetryGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.constrainVerticesCheck);
            this.Controls.Add(this.axisAlignCheck);
            this.Controls.Add(this.largerCheck);
            this.Controls.Add(this.allBodiesCheck);
            this.Name = "UISymmetryGroup";
            this.Size = new System.Drawing.Size(200, 300);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox largerCheck;
        private System.Windows.Forms.CheckBox axisAlignCheck;
        private System.Windows.Forms.CheckBox constrainVerticesCheck;
        private bool m_inInit;
        private System.Windows.Forms.CheckBox allBodiesCheck;
    }
}
