namespace SolidWorksImporter
{
    partial class UIInsertEdgesGroup
    {
        private System.ComponentModel.IContainer components = null;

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
            this.vertexCheck = new System.Windows.Forms.CheckBox();
            this.parallelCheck = new System.Windows.Forms.CheckBox();
            this.perpendicularCheck = new System.Windows.Forms.CheckBox();
            this.angleCheck = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // vertexCheck
            // 
            this.vertexCheck.AutoSize = true;
            this.vertexCheck.Location = new System.Drawing.Point(7, 66);
            this.vertexCheck.Name = "vertexCheck";
            this.vertexCheck.Size = new System.Drawing.Size(138, 17);
            this.vertexCheck.TabIndex = 3;
            this.vertexCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdges_VertAlignSnaps;
            this.vertexCheck.UseVisualStyleBackColor = true;
            this.vertexCheck.CheckedChanged += new System.EventHandler(this.vertexCheck_CheckedChanged);
            // 
            // parallelCheck
            // 
            this.parallelCheck.AutoSize = true;
            this.parallelCheck.Location = new System.Drawing.Point(7, 45);
            this.parallelCheck.Name = "parallelCheck";
            this.parallelCheck.Size = new System.Drawing.Size(108, 17);
            this.parallelCheck.TabIndex = 2;
            this.parallelCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdges_ParallelSnap;
            this.parallelCheck.UseVisualStyleBackColor = true;
            this.parallelCheck.CheckedChanged += new System.EventHandler(this.parallelCheck_CheckedChanged);
            // 
            // perpendicularCheck
            // 
            this.perpendicularCheck.AutoSize = true;
            this.perpendicularCheck.Location = new System.Drawing.Point(7, 24);
            this.perpendicularCheck.Name = "perpendicularCheck";
            this.perpendicularCheck.Size = new System.Drawing.Size(139, 17);
            this.perpendicularCheck.TabIndex = 1;
            this.perpendicularCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdges_PerpSnap;
            this.perpendicularCheck.UseVisualStyleBackColor = true;
            this.perpendicularCheck.CheckedChanged += new System.EventHandler(this.perpendicularCheck_CheckedChanged);
            // 
            // angleCheck
            // 
            this.angleCheck.AutoSize = true;
            this.angleCheck.Location = new System.Drawing.Point(7, 3);
            this.angleCheck.Name = "angleCheck";
            this.angleCheck.Size = new System.Drawing.Size(101, 17);
            this.angleCheck.TabIndex = 0;
            this.angleCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdges_AngleSnap;
            this.angleCheck.UseVisualStyleBackColor = true;
            this.angleCheck.CheckedChanged += new System.EventHandler(this.angleCheck_CheckedChanged);
            // 
            // UIInsertEdgesGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.vertexCheck);
            this.Controls.Add(this.parallelCheck);
            this.Controls.Add(this.angleCheck);
            this.Controls.Add(this.perpendicularCheck);
            this.Name = "UIInsertEdgesGroup";
            this.Size = new System.Drawing.Size(173, 86);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.CheckBox vertexCheck;
        private System.Windows.Forms.CheckBox parallelCheck;
        private System.Windows.Forms.CheckBox perpendicularCheck;
        private System.Windows.Forms.CheckBox angleCheck;
    }
}
