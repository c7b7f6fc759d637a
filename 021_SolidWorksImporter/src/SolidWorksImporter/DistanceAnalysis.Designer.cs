namespace SolidWorksImporter
{
   partial class DistanceAnalysis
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
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DistanceAnalysis));
         this.maxDistanceTextBox = new SolidWorksImporter.ParsedNumberBox();
         this.minDistanceTextBox = new SolidWorksImporter.ParsedNumberBox();
         this.distanceRangeLabel = new System.Windows.Forms.Label();
         this.imageList1 = new System.Windows.Forms.ImageList(this.components);
         this.button1 = new System.Windows.Forms.Button();
         this.recalculateButton = new System.Windows.Forms.Button();
         ((System.ComponentModel.ISupportInitialize)(this.maxDistanceTextBox)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.minDistanceTextBox)).BeginInit();
         this.SuspendLayout();
         this.Font = SwUtilities.GetDialogFont();
         // 
         // maxDistanceTextBox
         // 
         this.maxDistanceTextBox.Location = new System.Drawing.Point(56, 36);
         this.maxDistanceTextBox.Name = "maxDistanceTextBox";
         this.maxDistanceTextBox.Size = new System.Drawing.Size(90, 20);
         this.maxDistanceTextBox.TabIndex = 5;
         this.maxDistanceTextBox.ValueChanged += new System.EventHandler(this.OnMaximumValueTextBoxChanged);
         this.maxDistanceTextBox.HasSlider = false;
         this.maxDistanceTextBox.HasSpinner = false;
         // 
         // minDistanceTextBox
         // 
         this.minDistanceTextBox.Location = new System.Drawing.Point(56, 111);
         this.minDistanceTextBox.Name = "minDistanceTextBox";
         this.minDistanceTextBox.Size = new System.Drawing.Size(90, 20);
         this.minDistanceTextBox.TabIndex = 6;
         this.minDistanceTextBox.ValueChanged += new System.EventHandler(this.OnMinimumValueTextBoxChanged);
         this.minDistanceTextBox.HasSpinner = false;
         this.minDistanceTextBox.HasSlider = false;
         // 
         // distanceRangeLabel
         // 

         this.distanceRangeLabel.Font = this.Font;   //Font set here

         this.distanceRangeLabel.AutoSize = true;
         this.distanceRangeLabel.Location = new System.Drawing.Point(6, 10);
         this.distanceRangeLabel.Name = "distanceRangeLabel";
         this.distanceRangeLabel.Size = new System.Drawing.Size(84, 13);
         this.distanceRangeLabel.TabIndex = 3;
         this.distanceRangeLabel.Text = "Range";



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
         this.button1.Location = new System.Drawing.Point(9, 33);
         this.button1.Name = "button1";
         this.button1.Size = new System.Drawing.Size(36, 101);
         this.button1.TabIndex = 4;
         this.button1.UseVisualStyleBackColor = false;
         // 
         // recalculateButton
         // 
         this.recalculateButton.Font = this.Font;   //Font set here

         this.recalculateButton.Location = new System.Drawing.Point(9, 140);
         this.recalculateButton.Name = "checkButton";
         this.recalculateButton.Size = new System.Drawing.Size(138, 23);
         this.recalculateButton.TabIndex = 7;
         this.recalculateButton.Text = "Recalculate";
         this.recalculateButton.UseVisualStyleBackColor = true;
         this.recalculateButton.Click += new System.EventHandler(this.recalculateButton_Click);
         // 
         // DistanceAnalysis
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(159, 171);
         this.Controls.Add(this.recalculateButton);
         this.Controls.Add(this.button1);
         this.Controls.Add(this.distanceRangeLabel);
         this.Controls.Add(this.maxDistanceTextBox);
         this.Controls.Add(this.minDistanceTextBox);
         ((System.ComponentModel.ISupportInitialize)(this.maxDistanceTextBox)).EndInit();
         ((System.ComponentModel.ISupportInitialize)(this.minDistanceTextBox)).EndInit();
        this.Enabled = false;
        this.Text = "Distance";
        this.Name = "DistanceAnalysis";
        this.ResumeLayout(false);
        this.PerformLayout();

      }

      private ParsedNumberBox maxDistanceTextBox;
      private ParsedNumberBox minDistanceTextBox;
      private System.Windows.Forms.Label distanceRangeLabel;
      private System.Windows.Forms.ImageList imageList1;
      private System.Windows.Forms.Button button1;
      private System.Windows.Forms.Button recalculateButton; //Recalculate min and max distance button

      double minimumDistanceTolerance = 9.999999999999999e-05;

   }
}
