namespace SolidWorksImporter
{
   partial class CurvatureAnalysis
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
         components = new System.ComponentModel.Container();
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CurvatureAnalysis));
         this.maxCurvatureTextBox = new SolidWorksImporter.ParsedNumberBox();
         this.minCurvatureTextBox = new SolidWorksImporter.ParsedNumberBox();
         this.styleLabel = new System.Windows.Forms.Label();
         this.curvatureCombo = new System.Windows.Forms.ComboBox();
         this.curvatureRangeLabel = new System.Windows.Forms.Label();
         this.imageList1 = new System.Windows.Forms.ImageList(this.components);
         this.button1 = new System.Windows.Forms.Button();
         this.recalculateButton = new System.Windows.Forms.Button();
         ((System.ComponentModel.ISupportInitialize)(this.maxCurvatureTextBox)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.minCurvatureTextBox)).BeginInit();
         this.SuspendLayout();
         this.Font = SwUtilities.GetDialogFont();
         // 
         // maxCurvatureTextBox
         // 
         this.maxCurvatureTextBox.Location = new System.Drawing.Point(56, 73);
         this.maxCurvatureTextBox.Name = "maxCurvatureTextBox";
         this.maxCurvatureTextBox.Size = new System.Drawing.Size(90, 20);
         this.maxCurvatureTextBox.TabIndex = 5;
         this.maxCurvatureTextBox.ValueChanged += new System.EventHandler(this.OnMaximumValueTextBoxChanged);
         this.maxCurvatureTextBox.HasSpinner = false;
         this.maxCurvatureTextBox.HasSlider = false;
         // 
         // minCurvatureTextBox
         // 
         this.minCurvatureTextBox.Location = new System.Drawing.Point(56, 150);
         this.minCurvatureTextBox.Name = "minCurvatureTextBox";
         this.minCurvatureTextBox.Size = new System.Drawing.Size(90, 20);
         this.minCurvatureTextBox.TabIndex = 6;
         this.minCurvatureTextBox.ValueChanged += new System.EventHandler(this.OnMinimumValueTextBoxChanged);
         this.minCurvatureTextBox.HasSpinner = false;
         this.minCurvatureTextBox.HasSlider = false;

         this.styleLabel.Font = this.Font;   //Font set here

         // 
         // styleLabel
         // 
         this.styleLabel.AutoSize = true;
         this.styleLabel.Location = new System.Drawing.Point(7, 9);
         this.styleLabel.Name = "styleLabel";
         this.styleLabel.Size = new System.Drawing.Size(30, 13);
         this.styleLabel.TabIndex = 1;
         this.styleLabel.Text = "Style";


         this.curvatureCombo.Font = this.Font;   //Font set here

         // 
         // curvatureCombo
         // 
         this.curvatureCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
         this.curvatureCombo.FormattingEnabled = true;
         this.curvatureCombo.Items.AddRange(new object[] { 
            "Min Radius Of Curvature",
            "Max Radius Of Curvature"
         });
         this.curvatureCombo.Location = new System.Drawing.Point(10, 26);
         this.curvatureCombo.Name = "curvatureCombo";
         this.curvatureCombo.Size = new System.Drawing.Size(146, 21);
         this.curvatureCombo.TabIndex = 2;
         this.curvatureCombo.SelectedIndexChanged += new System.EventHandler(this.curvatureCombo_SelectedIndexChanged);
         // 
         // curvatureRangeLabel
         // 

         this.curvatureRangeLabel.Font = this.Font;   //Font set here

         this.curvatureRangeLabel.AutoSize = true;
         this.curvatureRangeLabel.Location = new System.Drawing.Point(10, 54);
         this.curvatureRangeLabel.Name = "curvatureRangeLabel";
         this.curvatureRangeLabel.Size = new System.Drawing.Size(88, 13);
         this.curvatureRangeLabel.TabIndex = 3;
         this.curvatureRangeLabel.Text = "Curvature Range";
         // 
         // imageList1
         // 
         this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
         this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
         this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
         // 
         // button1
         // 

         this.button1.Font = this.Font;   //Font set here

         this.button1.BackColor = System.Drawing.SystemColors.ActiveBorder;
         this.button1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("button1.BackgroundImage")));
         this.button1.BackColor = System.Drawing.Color.Transparent;
         this.button1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
         this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.button1.ForeColor = System.Drawing.SystemColors.ActiveBorder;
         this.button1.Location = new System.Drawing.Point(13, 70);
         this.button1.Name = "button1";
         this.button1.Size = new System.Drawing.Size(36, 101);
         this.button1.TabIndex = 4;
         this.button1.UseVisualStyleBackColor = false;
         // 
         // recalculateButton
         // 

         this.recalculateButton.Font = this.Font;   //Font set here

         this.recalculateButton.Location = new System.Drawing.Point(13, 177);
         this.recalculateButton.Name = "checkButton";
         this.recalculateButton.Size = new System.Drawing.Size(143, 23);
         this.recalculateButton.TabIndex = 7;
         this.recalculateButton.Text = "Recalculate";
         this.recalculateButton.UseVisualStyleBackColor = true;
         this.recalculateButton.Click += new System.EventHandler(this.recalculateButton_Click);
         // 
         // CurvatureAnalysis
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(170, 213);
         this.Controls.Add(this.recalculateButton);
         this.Controls.Add(this.button1);
         this.Controls.Add(this.curvatureRangeLabel);
         this.Controls.Add(this.curvatureCombo);
         this.Controls.Add(this.styleLabel);
         this.Controls.Add(this.maxCurvatureTextBox);
         this.Controls.Add(this.minCurvatureTextBox);
         ((System.ComponentModel.ISupportInitialize)(this.maxCurvatureTextBox)).EndInit();
         ((System.ComponentModel.ISupportInitialize)(this.minCurvatureTextBox)).EndInit();
        this.Enabled = false;
        this.Name = "CurvatureAnalysis";
        this.Text = "Curvature Analysis";
        this.ResumeLayout(false);
        this.PerformLayout();

      }

      private ParsedNumberBox maxCurvatureTextBox;
      private ParsedNumberBox minCurvatureTextBox;
      private System.Windows.Forms.Label styleLabel;
      private System.Windows.Forms.ComboBox curvatureCombo;
      private System.Windows.Forms.Label curvatureRangeLabel;
      private System.Windows.Forms.ImageList imageList1;
      private System.Windows.Forms.Button button1;
      private System.Windows.Forms.Button recalculateButton; //Recalculates max and min curvature of selected curvature setting

      double minimumCurvatureTolerance = 9.999999999999999e-05;



   }
}
