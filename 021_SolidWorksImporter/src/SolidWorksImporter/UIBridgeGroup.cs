/*
 * A WinForms panel for editing a topology bridge command: segment count, start and end weights,
 * and extended and linear flags. Each access finds the command again through the global command
 * mode controller, via a distributor's current mode of type VPGABridgeCmdMode. Edits in the number
 * boxes are written into the command and the main window is repainted. PropertyChanged events from
 * the command push new values back into the boxes. The constructor builds the controls first, then
 * loads ranges and values from the command, and only then subscribes to its change events.
 */
using System;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics.Mesh;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.Mesh;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGASubObjectCommands.Mesh.MeshUI;
using Teltazo.VPGASubObjectCommands.Attachments;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.VPGAGraphics.Retopo;

namespace SolidWorksImporter
{
    public class UIBridgeGroup : SwUserControl
    {
        private System.ComponentModel.IContainer components;
        private Label segmentsLabel;
        ParsedNumberBox segmentsNumberBox;
        ParsedNumberBox endWtNumberBox;
        private Label endWtLabel;
        ParsedNumberBox startWtNumberBox;
        private Label startWtLabel;
        private CheckBox extendedBridgeCheckBox;
        private CheckBox linearBridgeCheck;

        /// <summary>
        /// The object being edited, or null when it is not a subdivision object.
        /// </summary>
        private VPGASubDObject Subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        /// <summary>
        /// Returns the active bridge command mode, or null when there is no distributor or its mode
        /// is another type.
        /// </summary>
        private VPGABridgeCmdMode bridgeCmdMode
        {
            get
            {
                VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distributor != null)
                {
                    AbstractCommandMode mode = distributor.CommandModeMgr.CurrentCommandMode;
                    // An exact type comparison, so a subclass of VPGABridgeCmdMode does not match
                    // here.
                    if (mode.GetType() == typeof(VPGABridgeCmdMode))
                    {
                        return mode as VPGABridgeCmdMode;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The bridge command held by the active mode. Returns null without a distributor, but
        /// throws when the distributor's current mode is of any other type.
        /// </summary>
        private TopoBridgeCmd BridgeMode
        {
            get
            {
                VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distributor != null)
                {
                    AbstractCommandMode mode = distributor.CommandModeMgr.CurrentCommandMode;
                    if (mode.GetType() == typeof(VPGABridgeCmdMode))
                    {
                        return (mode as VPGABridgeCmdMode).WorkingCommand;
                    }
                    else
                        throw new Exception();

                }
                return null;
            }
        }

        public UIBridgeGroup()
        {
            InitializeComponent();
            InitParsedNumberBoxes();
            this.BackColor = SubdivisionEditor.Addin.backColor;
            InitRetopoTools();
            InitControls();
            // This subscription lets changes made on the command side update the boxes through
            // BridgeMode_PropertyChanged.
            BridgeMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(BridgeMode_PropertyChanged);
        }

        private void InitParsedNumberBoxes()
        {
        }

        private void InitRetopoTools()
        {
        }

        private void InitControls()
        {
            TopoBridgeCmd cmd = BridgeMode;
            // Without a bridge command the boxes keep their designer defaults and tooltips are not
            // set.
            if (cmd != null)
            {
                // Segments are whole numbers from 1 to 1000, stepped by one.
                segmentsNumberBox.Increment = 1;
                segmentsNumberBox.Minimum = 1;
                segmentsNumberBox.Maximum = 1000;
                segmentsNumberBox.Value = cmd.NumberSegments;
                // Weights show two decimals and step by 0.5 within -1000 to 1000, so negative
                // weights are accepted.
                startWtNumberBox.DecimalPlaces = 2;
                startWtNumberBox.Increment = (decimal)0.5;
                startWtNumberBox.Minimum = -1000;
                startWtNumberBox.Maximum = 1000;
                startWtNumberBox.Value = (decimal)cmd.StartWeight;
                endWtNumberBox.DecimalPlaces = 2;
                endWtNumberBox.Increment = (decimal)0.5;
                endWtNumberBox.Minimum = -1000;
                endWtNumberBox.Maximum = 1000;
                endWtNumberBox.Value = (decimal)cmd.EndWeight;
                // Each tooltip is attached to both the icon label and its box, so hovering over
                // either shows the same text.
                IwToolTip tip = new IwToolTip();
                tip.SetToolTip(this.segmentsLabel, CommandStrings.UIBridge_Segments);
                tip.SetToolTip(this.segmentsNumberBox, CommandStrings.UIBridge_Segments);
                tip.SetToolTip(this.startWtLabel, CommandStrings.UIBridge_StartWeight);
                tip.SetToolTip(this.startWtNumberBox, CommandStrings.UIBridge_StartWeight);
                tip.SetToolTip(this.endWtLabel, CommandStrings.UIBridge_EndWeight);
                tip.SetToolTip(this.endWtNumberBox, CommandStrings.UIBridge_EndWeight);
                UpdateUI();
            }
        }

        public void UpdateUI()
        {
            // Does nothing when the edited object is not a subdivision object or has no executive.
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null)
            {
                SubDExecutive sdExec = subd.SubDExec;
                if (sdExec != null)
                {
                    // Editing is allowed with no symmetry, or with more than one item selected.
                    // For example, with symmetry on and one item selected, all three boxes are
                    // disabled.
                    bool enable = (sdExec.SymmetryType == IwSymmetryType.kSymNone || sdExec.CurrentSelection.GetSelectionCount() > 1);
                    startWtNumberBox.Enabled = enable;
                    segmentsNumberBox.Enabled = enable;
                    endWtNumberBox.Enabled = enable;
                }
            }
        }

        void BridgeMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events whose sender is not a TopoBridgeCmd are ignored.
            TopoBridgeCmd bridgeMode = sender as TopoBridgeCmd;
            IwPropertyChangedEventArgs iwe = e as IwPropertyChangedEventArgs;
            if (bridgeMode != null)
            {
                if (e.PropertyName == "NumberSegments")
                {
                    // When the event args say the command should not be updated, the segment
                    // minimum is raised from 1 to 2 before the new value is shown.
                    if (iwe != null && !iwe.UpdateCommand)
                    {
                        segmentsNumberBox.Minimum = 2;
                    }
                    segmentsNumberBox.Value = bridgeMode.NumberSegments;
                    return;

                }
                if (e.PropertyName == "StartWeight")
                {
                    startWtNumberBox.Value = (decimal)bridgeMode.StartWeight;
                    return;
                }
                if (e.PropertyName == "EndWeight")
                {
                    endWtNumberBox.Value = (decimal)bridgeMode.EndWeight;
                }
            }
        }

        private void ExtendedBridgeMode_CheckBoxChecked(object sender, EventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The flag is stored on both the mode and its working command, and the mode then
            // resends the command so the bridge is rebuilt with it.
            bridgeCmdMode.ExtendedBridgeMode = cb.Checked;
            BridgeMode.extendedBridge = cb.Checked;
            bridgeCmdMode.SendCurrentCommand();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        private void LinearBridge_CheckBoxChecked(object sender, EventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // Same sequence as the extended flag: set on the mode and the command, resend, then
            // repaint.
            bridgeCmdMode.LinearBridge = cb.Checked;
            BridgeMode.linearBridge = cb.Checked;
            bridgeCmdMode.SendCurrentCommand();
            GlobalFramework.UICallback.RepaintMainWindow();
        }
        
        private void segmentsNumberBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox sb = sender as ParsedNumberBox;
            // Acts only when this box raised the event, so a handler attached to another control
            // writes nothing.
            if (sb == this.segmentsNumberBox)
            {
                // Casting the decimal to int truncates, so 2.7 becomes 2. The box is set to
                // integer units, which normally keeps the value whole.
                BridgeMode.NumberSegments = (int)sb.Value;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void startWtNumberBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox sb = sender as ParsedNumberBox;
            if (sb == this.startWtNumberBox)
            {
                // Decimal is converted to double for the command. The box limits the value to
                // ±1000 with two decimals.
                BridgeMode.StartWeight = (double)sb.Value;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void endWtNumberBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox sb = sender as ParsedNumberBox;
            if (sb == this.endWtNumberBox)
            {
                BridgeMode.EndWeight = (double)sb.Value;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Designer-style disposal: owned components are released only on explicit disposal,
            // then the base control cleans up.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out three icon labels (24x24 images from resources) beside three slider-and-spinner
        /// boxes at heights 3, 32 and 61 for segments, start weight and end weight, with the two
        /// checkboxes below at 95 and 125. Handlers are attached here, before InitControls assigns
        /// values.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIBridgeGroup));
            this.segmentsLabel = new Label();
            this.endWtLabel = new Label();
            this.startWtLabel = new Label();
            this.segmentsNumberBox = new ParsedNumberBox();
            this.linearBridgeCheck = new CheckBox();
            this.extendedBridgeCheckBox = new CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.segmentsNumberBox)).BeginInit();
            this.endWtNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.endWtNumberBox)).BeginInit();
            this.startWtNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.startWtNumberBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            
            this.segmentsNumberBox.Location = new System.Drawing.Point(36, 3);
            this.segmentsNumberBox.Name = "segmentsNumberBox";
            this.segmentsNumberBox.Size = new System.Drawing.Size(130, 20);
            this.segmentsNumberBox.TabIndex = 0;
            this.segmentsNumberBox.ValueChanged += new System.EventHandler(this.segmentsNumberBox_ValueChanged);
            this.segmentsNumberBox.HasSlider = true;
            this.segmentsNumberBox.HasSpinner = true;
            this.segmentsNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Integer;

            this.endWtNumberBox.Location = new System.Drawing.Point(36, 61);
            this.endWtNumberBox.Name = "endWtNumberBox";
            this.endWtNumberBox.Size = new System.Drawing.Size(130, 20);
            this.endWtNumberBox.TabIndex = 2;
            this.endWtNumberBox.ValueChanged += new System.EventHandler(this.endWtNumberBox_ValueChanged);
            this.endWtNumberBox.HasSlider = true;
            this.endWtNumberBox.HasSpinner = true;
            this.endWtNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            
            this.startWtNumberBox.Location = new System.Drawing.Point(36, 32);
            this.startWtNumberBox.Name = "startWtNumberBox";
            this.startWtNumberBox.Size = new System.Drawing.Size(130, 20);
            this.startWtNumberBox.TabIndex = 1;
            this.startWtNumberBox.ValueChanged += new System.EventHandler(this.startWtNumberBox_ValueChanged);
            this.startWtNumberBox.HasSlider = true;
            this.startWtNumberBox.HasSpinner = true;
            this.startWtNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
                        
            this.segmentsLabel.Font = this.Font;
            this.segmentsLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("segmentsLabel.Image")));
            this.segmentsLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.segmentsLabel.BackColor = System.Drawing.Color.Transparent;
            this.segmentsLabel.Location = new System.Drawing.Point(0, -2);
            this.segmentsLabel.Name = "segmentsLabel";
            this.segmentsLabel.Size = new System.Drawing.Size(24, 24);
            this.segmentsLabel.TabIndex = 7;
            
            this.endWtLabel.Font = this.Font;
            this.endWtLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("endWtLabel.Image")));
            this.endWtLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.endWtLabel.BackColor = System.Drawing.Color.Transparent;
            this.endWtLabel.Location = new System.Drawing.Point(0, 56);
            this.endWtLabel.Name = "endWtLabel";
            this.endWtLabel.Size = new System.Drawing.Size(24, 24);
            this.endWtLabel.TabIndex = 15;
            
            this.startWtLabel.Font = this.Font;
            this.startWtLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("startWtLabel.Image")));
            this.startWtLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.startWtLabel.BackColor = System.Drawing.Color.Transparent;
            this.startWtLabel.Location = new System.Drawing.Point(0, 27);
            this.startWtLabel.Name = "startWtLabel";
            this.startWtLabel.Size = new System.Drawing.Size(24, 24);
            this.startWtLabel.TabIndex = 13;
            
            this.extendedBridgeCheckBox.Font = this.Font;
            this.extendedBridgeCheckBox = new CheckBox();
            this.extendedBridgeCheckBox.Location = new System.Drawing.Point(4, 95);
            this.extendedBridgeCheckBox.Margin = new System.Windows.Forms.Padding(4);
            this.extendedBridgeCheckBox.Name = "ExtendedBridgeCheck";
            this.extendedBridgeCheckBox.Size = new System.Drawing.Size(160, 17);
            this.extendedBridgeCheckBox.TabIndex = 0;
            this.extendedBridgeCheckBox.Text = "Extended Bridge";
            this.extendedBridgeCheckBox.UseVisualStyleBackColor = true;
            this.extendedBridgeCheckBox.CheckedChanged += new System.EventHandler(this.ExtendedBridgeMode_CheckBoxChecked);
            
            this.linearBridgeCheck.Font = this.Font;
            this.linearBridgeCheck = new CheckBox();
            this.linearBridgeCheck.Location = new System.Drawing.Point(4, 125);
            this.linearBridgeCheck.Margin = new System.Windows.Forms.Padding(4);
            this.linearBridgeCheck.Name = "LinearBridgeCheck";
            this.linearBridgeCheck.Size = new System.Drawing.Size(160, 17);
            this.linearBridgeCheck.TabIndex = 0;
            this.linearBridgeCheck.Text = "Linear Bridge";
            this.linearBridgeCheck.UseVisualStyleBackColor = true;
            this.linearBridgeCheck.CheckedChanged += new System.EventHandler(this.LinearBridge_CheckBoxChecked);
                        
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.endWtLabel);
            this.Controls.Add(this.segmentsLabel);
            this.Controls.Add(this.startWtLabel);
            this.Controls.Add(this.extendedBridgeCheckBox);
            this.Controls.Add(this.linearBridgeCheck);
            this.Controls.Add(this.endWtNumberBox);
            this.Controls.Add(this.startWtNumberBox);
            this.Controls.Add(this.segmentsNumberBox);
            ((System.ComponentModel.ISupportInitialize)(this.segmentsNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.endWtNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.startWtNumberBox)).EndInit();
            this.Name = "UIBridgeGroup";
            this.Size = new System.Drawing.Size(200, 200);
            this.ResumeLayout(false);
        }
    }
}
