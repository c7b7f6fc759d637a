/*
 * Builds a fixed dialog whose controls write the OBJ import settings into SwAddin as soon as they
 * change, not when the dialog closes. The two radio buttons set SwAddin.SubDToSW.ImportType and
 * resize the layout, the quality combo sets SubdivisionQuality, and the check box sets two options
 * at once. On Load the controls are set from the current settings, which fires the same handlers.
 * Closing records the close time and calls SaveConfig.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace SolidWorksImporter
{

    public class ObjImportOptions : Form
    {
      private int               subDHeight;
      private int               scannedMeshHeight;
      private RadioButton surfPerPolyButton;
      private RadioButton subDButton;
      private Button button1;
      private GroupBox groupBox1;
      private GroupBox subDOptionsGrp;
      private Label label1;
      private ComboBox subDQualityCombo;
      private CheckBox importToCurrent;
      private LinkLabel linkLabel1;
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.Container components = null;

      /// <summary>
      /// A position in this list stands for a units index, in the order the constructor adds them,
      /// so index 0 is Kilometers, 4 is Inches and 8 is Unspecified.
      /// </summary>
      private IwTArray<IwUnits> unitsToComboBoxMap = new IwTArray<IwUnits>();

      public bool UpdateUnitsOnPartnerForm = true;

      /// <summary>
      /// True while the constructor builds the controls, and false once InitializeComponent has run
      /// and the FormClosed handler is attached.
      /// </summary>
      public bool initializing = true;

      public ObjImportOptions()
      {
        unitsToComboBoxMap.Add(IwUnits.Kilometers );
        unitsToComboBoxMap.Add(IwUnits.Meters     );
        unitsToComboBoxMap.Add(IwUnits.Centimeters);
        unitsToComboBoxMap.Add(IwUnits.Feet       );
        unitsToComboBoxMap.Add(IwUnits.Inches     );
        unitsToComboBoxMap.Add(IwUnits.Miles      );
        unitsToComboBoxMap.Add(IwUnits.Millimeters);
        unitsToComboBoxMap.Add(IwUnits.Nanometers );
        unitsToComboBoxMap.Add(IwUnits.Unspecified);
        unitsToComboBoxMap.Add(IwUnits.Yards      );
   
        InitializeComponent();

        this.FormClosed += new FormClosedEventHandler(this.ObjImportOptions_FormClosed);

        initializing = false;
      }



      /// <summary>
      /// Runs both on user clicks and when Load sets Checked, so each check overwrites ImportType
      /// with SubD.
      /// </summary>
      private void subDButton_CheckedChanged(object sender, System.EventArgs e)
      {
        if (this.subDButton.Checked)
        {
          SwAddin.SubDToSW.ImportType = SubDObjectToSW.ImportOBJType.SubD;
          this.OpenSubDOptions();
        }
        else
        {
          CloseSubDOptions();
        }
      }


      /// <summary>
      /// Form on closed is a good spot to save the settings.
      /// </summary>
      /// <param name="sender"> The object.</param>
      /// <param name="e"> The arguments.</param>
      private void ObjImportOptions_FormClosed(object sender, FormClosedEventArgs e)
      {
        this.SaveConfig();
      }

      public void SaveConfig()
      {
      }


      private void LoadSettings()
      {
      }




      /// <summary>
      /// Places the planar button below the options group. With the designer sizes, 19 + 17 + 43 +
      /// 7 gives 86, so the group box becomes 86 + 17 + 10 = 113 high and the Okay button moves to
      /// Y 38 + 113 + 10 = 161.
      /// </summary>
      private void OpenSubDOptions()
      {
        this.subDOptionsGrp.Enabled = true;
        this.subDOptionsGrp.Visible = true;
        this.subDHeight = this.subDButton.Location.Y  + this.subDButton.Height 
          + this.subDOptionsGrp.Height + 7;
        this.surfPerPolyButton.Location = new Point(this.subDButton.Location.X, this.subDHeight);
        this.groupBox1.Height = subDHeight + this.surfPerPolyButton.Height + 10;
        this.button1.Location = new Point(button1.Location.X, this.groupBox1.Location.Y + this.groupBox1.Height + 10);
        this.linkLabel1.Location = new Point(0, 159);
      }

      /// <summary>
      /// Moves the planar button back directly under the subdivision button, which is Y 19 + 17 =
      /// 36 with the designer sizes; the group box height and the Okay button position are not
      /// changed here.
      /// </summary>
      private void CloseSubDOptions()
      {
        this.subDOptionsGrp.Enabled = false;
        this.subDOptionsGrp.Visible = false;
        this.surfPerPolyButton.Location = new Point(this.subDButton.Location.X, this.subDButton.Location.Y + this.subDButton.Height);
      }

      private void ObjImportOptions_Load(object sender, System.EventArgs e)
      {
        // Each Checked assignment fires the CheckedChanged handlers, which overwrite ImportType
        // and resize the form, so setting a button true and then false runs its open and close
        // steps as a pair.
        switch (SwAddin.SubDToSW.ImportType)
        {
          case SubDObjectToSW.ImportOBJType.ScannedMesh:
            this.subDButton.Checked = true;
            this.subDButton.Checked = false;

            this.surfPerPolyButton.Checked = true;
            this.surfPerPolyButton.Checked = false;
            // The toggles above leave ImportType as Planar, since the planar handler ran last, so
            // the scanned mesh value is written back.
            SwAddin.SubDToSW.ImportType = SubDObjectToSW.ImportOBJType.ScannedMesh;
            break;

          case SubDObjectToSW.ImportOBJType.SubD:
            this.surfPerPolyButton.Checked = true;
            this.surfPerPolyButton.Checked = false;
            this.subDButton.Checked = true;
            break;
          case SubDObjectToSW.ImportOBJType.Planar:
            this.subDButton.Checked = true;
            this.subDButton.Checked = false;
            this.surfPerPolyButton.Checked = true;
            break;
        }

        this.importToCurrent.Checked = SwAddin.ImportToCurrentDocument;
        // The stored quality must be a valid index, -1 to 3 for the four items, or setting
        // SelectedIndex throws.
        this.subDQualityCombo.SelectedIndex = SwAddin.SubDToSW.SubdivisionQuality;
      }

      protected override void OnFormClosing(FormClosingEventArgs e)
      {
        base.OnFormClosing(e);
        // Recorded even when a FormClosing handler cancels the close, since e.Cancel is not
        // checked.
        SwAddin.OptionsLastClosedTime = DateTime.Now;
      }

      private void surfPerPolyButton_CheckedChanged(object sender, System.EventArgs e)
      {
        if (this.surfPerPolyButton.Checked)
        {
          SwAddin.SubDToSW.ImportType = SubDObjectToSW.ImportOBJType.Planar;
          OpenSurfPerPolyOptions();
        }
        else
        {
          CloseSurfPerPolyOptions();
        }
      }

      /// <summary>
      /// Sets the group box to 60 high, which puts the Okay button at Y 38 + 60 + 10 = 108, and
      /// grows the form by 60; CloseSurfPerPolyOptions takes the same 60 back, so an open and close
      /// pair leaves the form height unchanged.
      /// </summary>
      private void OpenSurfPerPolyOptions()
      {
        this.groupBox1.Height = 60;
        this.button1.Location = new Point(button1.Location.X, this.groupBox1.Location.Y + this.groupBox1.Height + 10);
        this.Height += 60;
      }

      private void CloseSurfPerPolyOptions()
      {
        this.Height -= 60;
      }

      private void button1_Click(object sender, System.EventArgs e)
      {
        // Closing runs OnFormClosing and then FormClosed, which calls SaveConfig.
        this.Close();
      }

      private void scannedMeshButton_CheckedChanged(object sender, System.EventArgs e)
      {

      }

      /// <summary>
      /// Grows the form by scannedMeshHeight + 5, the same amount CloseScannedMeshOptions
      /// subtracts.
      /// </summary>
      private void OpenScannedMeshOptions()
      {
        this.groupBox1.Height = this.scannedMeshHeight + this.surfPerPolyButton.Height + 7;
        this.button1.Location = new Point(button1.Location.X, this.groupBox1.Location.Y + this.groupBox1.Height + 10);
        this.Height += this.scannedMeshHeight + 5;
      }

      private void CloseScannedMeshOptions()
      {
        this.Height -= this.scannedMeshHeight + 5;
      }


      private void subDQualityCombo_SelectedIndexChanged(object sender, System.EventArgs e)
      {
        // The index, 0 to 3 for Coarse, Medium, Fine and Very Fine, is stored directly as the
        // quality value.
        SwAddin.SubDToSW.SubdivisionQuality = this.subDQualityCombo.SelectedIndex;
      }

      private void triangulateInvalidQuads_CheckedChanged(
        object sender, System.EventArgs e)
      {
      }

      private void surfApproxCombo_SelectedIndexChanged(
        object sender, System.EventArgs e)
      {
      }

      private void avgAngleUpDown_ValueChanged(object sender, System.EventArgs e)
      {
      }


      private void knotSpacingUpDown_ValueChanged(
        object sender, System.EventArgs e)
      {
      }

      private void surfaceShapeCombo_SelectedIndexChanged(
        object sender, System.EventArgs e)
      {
      }

      private void meshSmoothCombo_SelectedIndexChanged(
        object sender, System.EventArgs e)
      {
      }

      private void edgeDetectionUpDown_ValueChanged(
        object sender, System.EventArgs e)
      {
      }

      private void unitsCombo_SelectedIndexChanged(object sender, System.EventArgs e)
      {
      }

      private void checkBox1_CheckedChanged(object sender, System.EventArgs e)
      {
      }

      private void importToCurrent_CheckedChanged(object sender, System.EventArgs e)
      {
        // One check box drives both settings, so in this dialog the body's default visibility
        // follows the import-to-current choice.
        SwAddin.ImportToCurrentDocument = this.importToCurrent.Checked;
        GlobalOptionsWindow.SwBodyVisibleByDefault = this.importToCurrent.Checked;
      }

      private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
      {
        // Any exception from starting the browser is caught and dropped, so a failed launch does
        // not propagate out of the click handler.
        try
        {
          System.Diagnostics.Process.Start("http://www.lordedex.com/");
        }
        catch (Exception)
        {
        }
      }

      public void UnitsChanged(int objIndex, int fbxIndex)
      {
      }

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
        // Designer components are released only on an explicit Dispose, not during finalization.
        if( disposing )
        {
          if(components != null)
          {
            components.Dispose();
          }
        }
        base.Dispose( disposing );
      }

      #region Windows generated code
      /// <summary>
      /// Required method for Designer support; do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
        this.surfPerPolyButton = new System.Windows.Forms.RadioButton();
        this.subDButton = new System.Windows.Forms.RadioButton();
        this.button1 = new System.Windows.Forms.Button();
        this.groupBox1 = new System.Windows.Forms.GroupBox();
        this.subDOptionsGrp = new System.Windows.Forms.GroupBox();
        this.label1 = new System.Windows.Forms.Label();
        this.subDQualityCombo = new System.Windows.Forms.ComboBox();
        this.importToCurrent = new System.Windows.Forms.CheckBox();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.groupBox1.SuspendLayout();
        this.subDOptionsGrp.SuspendLayout();
        this.SuspendLayout();
        this.Font = SwUtilities.GetDialogFont();
        // surfPerPolyButton
        this.surfPerPolyButton.AutoSize = true;
        this.surfPerPolyButton.Location = new System.Drawing.Point(6, 82);
        this.surfPerPolyButton.Name = "surfPerPolyButton";
        this.surfPerPolyButton.Size = new System.Drawing.Size(111, 17);
        this.surfPerPolyButton.TabIndex = 0;
        this.surfPerPolyButton.TabStop = true;
        this.surfPerPolyButton.Text = "Planar Conversion";
        this.surfPerPolyButton.UseVisualStyleBackColor = true;
        this.surfPerPolyButton.CheckedChanged += new System.EventHandler(this.surfPerPolyButton_CheckedChanged);
        // subDButton
        this.subDButton.AutoSize = true;
        this.subDButton.Location = new System.Drawing.Point(12, 19);
        this.subDButton.Name = "subDButton";
        this.subDButton.Size = new System.Drawing.Size(119, 17);
        this.subDButton.TabIndex = 2;
        this.subDButton.TabStop = true;
        this.subDButton.Text = "Subdivision Surface";
        this.subDButton.UseVisualStyleBackColor = true;
        this.subDButton.CheckedChanged += new System.EventHandler(this.subDButton_CheckedChanged);
        // button1
        this.button1.Location = new System.Drawing.Point(290, 154);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(75, 23);
        this.button1.TabIndex = 3;
        this.button1.Text = "Okay";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Click += new System.EventHandler(this.button1_Click);
        // groupBox1
        this.groupBox1.Controls.Add(this.subDOptionsGrp);
        this.groupBox1.Controls.Add(this.subDButton);
        this.groupBox1.Controls.Add(this.surfPerPolyButton);
        this.groupBox1.Location = new System.Drawing.Point(12, 38);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new System.Drawing.Size(353, 110);
        this.groupBox1.TabIndex = 5;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Import Type";
        // subDOptionsGrp
        this.subDOptionsGrp.Controls.Add(this.label1);
        this.subDOptionsGrp.Controls.Add(this.subDQualityCombo);
        this.subDOptionsGrp.Location = new System.Drawing.Point(32, 33);
        this.subDOptionsGrp.Name = "subDOptionsGrp";
        this.subDOptionsGrp.Size = new System.Drawing.Size(287, 43);
        this.subDOptionsGrp.TabIndex = 5;
        this.subDOptionsGrp.TabStop = false;
        this.subDOptionsGrp.Visible = false;
        // label1
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(6, 16);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(96, 13);
        this.label1.TabIndex = 7;
        this.label1.Text = "Subdivision Quality";
        // subDQualityCombo
        this.subDQualityCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.subDQualityCombo.FormattingEnabled = true;
        this.subDQualityCombo.Items.AddRange(new object[] {
            "Coarse",
            "Medium",
            "Fine",
            "Very Fine"});
        this.subDQualityCombo.Location = new System.Drawing.Point(138, 13);
        this.subDQualityCombo.Name = "subDQualityCombo";
        this.subDQualityCombo.Size = new System.Drawing.Size(121, 21);
        this.subDQualityCombo.TabIndex = 6;
        this.subDQualityCombo.SelectedIndexChanged += new System.EventHandler(this.subDQualityCombo_SelectedIndexChanged);
        // importToCurrent
        this.importToCurrent.AutoSize = true;
        this.importToCurrent.Location = new System.Drawing.Point(24, 13);
        this.importToCurrent.Name = "importToCurrent";
        this.importToCurrent.Size = new System.Drawing.Size(156, 17);
        this.importToCurrent.TabIndex = 6;
        this.importToCurrent.Text = "Import to Current Document";
        this.importToCurrent.UseVisualStyleBackColor = true;
        this.importToCurrent.CheckedChanged += new System.EventHandler(this.importToCurrent_CheckedChanged);
        // linkLabel1
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new System.Drawing.Point(2, 159);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(203, 13);
        this.linkLabel1.TabIndex = 7;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "lordeDex.com - Help and Updates";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // ObjImportOptions
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(372, 194);
        this.Controls.Add(this.linkLabel1);
        this.Controls.Add(this.importToCurrent);
        this.Controls.Add(this.groupBox1);
        this.Controls.Add(this.button1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Name = "ObjImportOptions";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Power Subdivision Surface Importer";
        this.Load += new System.EventHandler(this.ObjImportOptions_Load);
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        this.subDOptionsGrp.ResumeLayout(false);
        this.subDOptionsGrp.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

      }
      #endregion
    }
}
