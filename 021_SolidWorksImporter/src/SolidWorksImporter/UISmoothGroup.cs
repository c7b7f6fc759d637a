/*
 * Builds a panel with two slider boxes that edit the radius and strength of the smooth command
 * reached through the current command mode distributor. Both lookup properties find that command
 * again on every access. The constructor copies the command's radius onto the mode's brush and
 * then builds the controls, seeding them from the command. Later edits in the boxes are written
 * straight back to the command.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.WPFCommon;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using CoreSubD = Teltazo.CoreSubD;

namespace SolidWorksImporter
{
  public class UISmoothGroup : SwUserControl
  {
    private IContainer components = null;

    public ParsedNumberBox radiusBox;
    public ParsedNumberBox strengthBox;
    Label radiusLabel;
    Label strengthLabel;

    VPGASubDObject Subd
    {
      get { return Global.CurrentEditingObject as VPGASubDObject; }
    }

    /// <summary>
    /// Returns null when the current mode is not a distributor, and throws when the distributor's
    /// active mode is not exactly the smooth mode type, since the check compares types rather than
    /// using is.
    /// </summary>
    CoreSubD.VPGASubDSmoothCmdMode smoothCmdMode
    {
      get
      {
        if (Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor)
        {
          var distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
          AbstractCommandMode mode = distributor.CommandModeMgr.CurrentCommandMode;
          if (mode.GetType() == typeof(CoreSubD.VPGASubDSmoothCmdMode))
            return mode as CoreSubD.VPGASubDSmoothCmdMode;
          else
            throw new Exception();
        }
        return null;
      }
    }

    /// <summary>
    /// Follows the same lookup as smoothCmdMode and returns that mode's smooth command.
    /// </summary>
    FaceSmoothCmd smoothCmd
    {
      get
      {
        if (Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor)
        {
          var distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
          AbstractCommandMode mode = distributor.CommandModeMgr.CurrentCommandMode;
          if (mode.GetType() == typeof(CoreSubD.VPGASubDSmoothCmdMode))
            return (mode as CoreSubD.VPGASubDSmoothCmdMode).m_SmoothCmd;
          else
            throw new Exception();
        }
        return null;
      }
    }

    /// <summary>
    /// The current editing object must be a subdivision object and the smooth mode must be active,
    /// because both are dereferenced before any control exists. The command is read here, before
    /// InitializeComponent seeds the boxes from it.
    /// </summary>
    public UISmoothGroup()
    {
      IwExtent3d ext = new IwExtent3d();

      Subd.SubDExec.ControlMesh.CalculateBoundingBox(ref ext);

      double radius = this.smoothCmd.RadiusInPixels;
      this.smoothCmdMode.brush.Radius = radius;

      this.InitControls();

      InitializeComponent();

      this.BackColor = SubdivisionEditor.Addin.backColor;

      this.AddToolTips();
      GlobalFramework.UICallback.RepaintMainWindow();
    }

    void InitControls()
    {
    }

    private void AddToolTips()
    {
      IwToolTip toolTip = new IwToolTip();

      toolTip.SetToolTip(this.radiusBox, CommandStrings.UISmoothing_Tip_Radius);
      toolTip.SetToolTip(this.radiusLabel, CommandStrings.UISmoothing_Tip_Radius);
      toolTip.SetToolTip(this.strengthBox, CommandStrings.UISmoothing_Tip_Strength);
      toolTip.SetToolTip(this.strengthLabel, CommandStrings.UISmoothing_Tip_Strength);
    }

    /// <summary>
    /// Repaints after a radius change so the new brush size shows at once; strength changes below
    /// trigger no repaint.
    /// </summary>
    private void RadiusBox_ValueChanged(object sender, EventArgs e)
    {
      ParsedNumberBox paramBox = sender as ParsedNumberBox;
      if (paramBox == this.radiusBox)
      {
        this.smoothCmd.RadiusInPixels = (double)paramBox.Value;
        GlobalFramework.UICallback.RepaintMainWindow();
      }
    }

    private void StrengthBox_ValueChanged(object sender, EventArgs e)
    {
      ParsedNumberBox paramBox = sender as ParsedNumberBox;
      if (paramBox == this.strengthBox)
      {
        this.smoothCmd.Strength = (double)paramBox.Value;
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
    /// Each box's Value is set before its ValueChanged handler is attached, so seeding from the
    /// command writes nothing back. Strength is kept between 0.005 and 1.0, while radius has only a
    /// lower bound of 0.
    /// </summary>
    void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UISmoothGroup));
      this.radiusLabel = new System.Windows.Forms.Label();
      this.strengthLabel = new System.Windows.Forms.Label();
      this.radiusBox = new ParsedNumberBox();
      this.radiusBox.HasSlider = true;
      this.strengthBox = new ParsedNumberBox();
      this.strengthBox.HasSlider = true;
      ((System.ComponentModel.ISupportInitialize)(this.radiusBox)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.strengthBox)).BeginInit();
      this.SuspendLayout();
      // 
      // control settings
      // 
      this.Font = SwUtilities.GetDialogFont();
      // 
      // radiusBox
      // 
      this.radiusBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
      this.radiusBox.DecimalPlaces = 2;
      this.radiusBox.Location = new System.Drawing.Point(36, 3);
      this.radiusBox.Name = "radiusBox";
      this.radiusBox.Size = new System.Drawing.Size(130, 20);
      this.radiusBox.TabIndex = 0;
      this.radiusBox.Increment = 5;
      this.radiusBox.Value = (decimal)(this.smoothCmd.RadiusInPixels);
      this.radiusBox.ValueChanged += new System.EventHandler(this.RadiusBox_ValueChanged);
      this.radiusBox.Minimum = 0;
      // 
      // strengthBox
      // 
      this.strengthBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
      this.strengthBox.DecimalPlaces = 4;
      this.strengthBox.Location = new System.Drawing.Point(36, 35);
      this.strengthBox.Name = "strengthBox";
      this.strengthBox.Size = new System.Drawing.Size(130, 20);
      this.strengthBox.TabIndex = 0;
      this.strengthBox.Increment = (decimal)0.1;
      this.strengthBox.Value = (decimal)(this.smoothCmd.Strength);
      this.strengthBox.ValueChanged += new System.EventHandler(this.StrengthBox_ValueChanged);
      this.strengthBox.Minimum = (decimal).005;
      this.strengthBox.Maximum = (decimal)1.0;
      // 
      // radiusLabel
      // 
      this.radiusLabel.Font = this.Font;
      this.radiusLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("radiusLabel.Image")));
      this.radiusLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
      this.radiusLabel.BackColor = System.Drawing.Color.Transparent;
      this.radiusLabel.Location = new System.Drawing.Point(-1, -2);
      this.radiusLabel.Name = "radiusLabel";
      this.radiusLabel.Size = new System.Drawing.Size(24, 24);
      this.radiusLabel.TabIndex = 4;
      // 
      // strengthLabel
      // 
      this.strengthLabel.Font = this.Font;
      this.strengthLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("strengthLabel.Image")));
      this.strengthLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
      this.strengthLabel.BackColor = System.Drawing.Color.Transparent;
      this.strengthLabel.Location = new System.Drawing.Point(0, 30);
      this.strengthLabel.Name = "strengthLabel";
      this.strengthLabel.Size = new System.Drawing.Size(24, 24);
      this.strengthLabel.TabIndex = 5;
      // 
      // UISmoothGroup
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.strengthLabel);
      this.Controls.Add(this.radiusLabel);
      this.Controls.Add(this.radiusBox);
      this.Controls.Add(this.strengthBox);
      ((System.ComponentModel.ISupportInitialize)(this.radiusBox)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.strengthBox)).EndInit();
      this.Name = "UISmoothGroup";
      this.Size = new System.Drawing.Size(272, 273);
      this.ResumeLayout(false);
    }
  }
}
