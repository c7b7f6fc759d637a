/*
 * A WinForms panel for the fill-holes command, with one integer box (0 to 300, step 2, with a
 * slider) and an icon label that share a tooltip. The constructor builds the controls and seeds
 * the box from the active TopoFillHolesCmd's MaxEdgesToFill. It then repaints the main window.
 * After that, each value change writes back into that command and repaints again. It needs a
 * subdivision object under edit and a distributor mode whose inner mode is exactly
 * VPGAFillHolesCmdMode.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.CoreSubD.SubDOperations;
using Teltazo.CoreSubD.Topology;
using Teltazo.CoreSubD.Geometry;
using Teltazo.CoreSubD.Operations;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.Graphics.Interop;

namespace SolidWorksImporter
{
    public class UIFillHolesGroup : SwUserControl
    {
        #region Members
        /// <summary>
        /// A required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Mirrors TopoFillHolesCmd.MaxEdgesToFill.
        /// </summary>
        public ParsedNumberBox maxEdgesForFill;

        private Label maxEdgesLabel;

        /// <summary>
        /// Looked up again on every access, and null when the object under edit is not a
        /// VPGASubDObject.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }


        /// <summary>
        /// Returns null when the current mode is not a distributor. It throws when the
        /// distributor's inner mode is not exactly VPGAFillHolesCmdMode.
        /// </summary>
        private VPGAFillHolesCmdMode fillHolesCmdMode
        {
            get
            {
                VPGACommandModeDistributor distributorMode = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distributorMode != null)
                {
                    var currentObjMode = distributorMode.CommandModeMgr.CurrentCommandMode;
                    // The exact type comparison also rejects subclasses of VPGAFillHolesCmdMode.
                    if(currentObjMode.GetType()==typeof(VPGAFillHolesCmdMode))
                        return currentObjMode as VPGAFillHolesCmdMode;
                    else
                        throw new Exception();

                }
                return null;

            }
        }

        /// <summary>
        /// Uses the same lookup as fillHolesCmdMode but returns the mode's current command. The
        /// result is null if that command is not a TopoFillHolesCmd.
        /// </summary>
        private TopoFillHolesCmd fillHolesCmd
        {
            get
            {
                VPGACommandModeDistributor distributorMode = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distributorMode != null)
                {
                    var currentObjMode = distributorMode.CommandModeMgr.CurrentCommandMode;
                    if(currentObjMode.GetType()==typeof(VPGAFillHolesCmdMode))
                        return currentObjMode.CurrentCommand as TopoFillHolesCmd;
                    else
                        throw new Exception();

                }
                return null;

            }
        }
        #endregion

        public UIFillHolesGroup()
        {
            IwExtent3d boundingBox = new IwExtent3d();
            // Throws NullReferenceException when Subd is null.
            Subd.SubDExec.ControlMesh.CalculateBoundingBox(ref boundingBox);
            InitControls();

            // Must run before AddToolTips, because the tooltips attach to the controls created
            // here.
            InitializeComponent();

            BackColor = SubdivisionEditor.Addin.backColor;

            AddToolTips();

            GlobalFramework.UICallback.RepaintMainWindow();
        }

        #region Private methods
        private void InitControls()
        {
            // Place non-UI things here.
        }

        private void AddToolTips()
        {
            IwToolTip toolTip = new IwToolTip();
            toolTip.SetToolTip(maxEdgesForFill, CommandStrings.UIFillHoles_Tip_MaxEdges);
            toolTip.SetToolTip(maxEdgesLabel, CommandStrings.UIFillHoles_Tip_MaxEdges);
        }

        /// <summary>
        /// The Value is truncated to int, so 12.7 becomes 12. The initial Value is set before this
        /// handler is attached, so seeding the box does not call it.
        /// </summary>
        private void MaxEdges(object sender, EventArgs e)
        {
            ParsedNumberBox udSender = sender as ParsedNumberBox;
            if (udSender == maxEdgesForFill)
            {
                // Resolves the command again at each change, so it throws if the inner mode has
                // changed.
                fillHolesCmd.MaxEdgesToFill = (int)udSender.Value;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are released only when Dispose() is called explicitly, not from a
            // finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIFillHolesGroup));
            this.maxEdgesLabel = new System.Windows.Forms.Label();
            this.maxEdgesForFill = new ParsedNumberBox();
            this.maxEdgesForFill.HasSlider = true;
            ((System.ComponentModel.ISupportInitialize)(this.maxEdgesForFill)).BeginInit();
            this.SuspendLayout();
            // 
            // userControl
            // 
            this.Font = SwUtilities.GetDialogFont(); 
            // 
            // maxEdgesForFill
            // 
            this.maxEdgesForFill.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.maxEdgesForFill.DecimalPlaces = 4;
            this.maxEdgesForFill.Location = new System.Drawing.Point(36, 10);
            this.maxEdgesForFill.Name = "maxEdgesBox";
            this.maxEdgesForFill.Size = new System.Drawing.Size(130, 20);
            this.maxEdgesForFill.TabIndex = 0;
            this.maxEdgesForFill.Value = fillHolesCmd.MaxEdgesToFill;
            this.maxEdgesForFill.ValueChanged += new System.EventHandler(this.MaxEdges);
            this.maxEdgesForFill.Minimum = 0;
            this.maxEdgesForFill.Maximum = 300;
            this.maxEdgesForFill.Increment = 2;

            this.maxEdgesLabel.Font = this.Font;
            this.maxEdgesLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("strengthLabel.Image")));
            this.maxEdgesLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.maxEdgesLabel.BackColor = System.Drawing.Color.Transparent;
            this.maxEdgesLabel.Location = new System.Drawing.Point(0, 2);
            this.maxEdgesLabel.Name = "maxEdgesLable";
            this.maxEdgesLabel.Size = new System.Drawing.Size(24, 24);
            this.maxEdgesLabel.TabIndex = 5;

            // 
            // UIFillHolesGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.maxEdgesLabel);
            this.Controls.Add(this.maxEdgesForFill);
            ((System.ComponentModel.ISupportInitialize)(this.maxEdgesForFill)).EndInit();
            this.Name = "UIFillHolesGroup";
            this.Size = new System.Drawing.Size(272, 273);
            this.ResumeLayout(false);
        }
        #endregion Component Designer generated code
    }
}
