using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.D2;
using Teltazo.SolidsSharp.Coretypes;
using Teltazo.SolidsSharp.GeometryType;
using Teltazo.SolidsSharp.Math;
using Teltazo.SolidsSharp.Shape3D;
using Teltazo.VPGACUtilities;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.WPFCommon.Global;
using Teltazo.WPFSubD;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.VPGASubObjectCommands.SweptSplines;

namespace SolidWorksImporter
{
    /// <summary>
    /// This control provides a user interface interface to perform set length operations for SubD objects 
    /// </summary>
    public partial class UISetLengthGroup : SwUserControl
    {

        #region Fields
        private swLengthUnit_e lengthUnit = swLengthUnit_e.swMM;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox groupBox1;
        private ParsedNumberBox desiredLengthNumBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox unitTextBox;
        #endregion Fields
        
        #region Properties
        private VPGASubDObject Subd
        {
            get
            {
                // Null when the object being edited is not a SubD object.
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }
        #endregion Properties

        #region Init        
        /// <summary>
        /// UISetLengthGroup constructor, the UI Subd control is used to create the control UI layout
        /// On construction of UISetLengthGroup we attach a new PropertyChanged subscription for SetLengthMode.
        /// </summary>
        public UISetLengthGroup()
        {            
            this.InitializeComponent();
            this.InitControls();
            this.BackColor = SubdivisionEditor.Addin.backColor;
            // The handler is attached to a static event and is detached again in Dispose.
            SetLengthMode.PropertyChanged += this.SetLengthMode_PropertyChanged;
        }

        /// <summary>
        /// On a PropertyChanged event for SetLengthMode if the PropertyName is "DesiredLength",
        /// then set the desiredLengthNumBox numberbox to the equivalent SW converted value from the 
        /// SetLengthMode.DesiredLength property
        /// 
        /// We get this initial value because of grip point movement event, which would set the SetLengthMode.DesiredLength
        /// property to a new value.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetLengthMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes raised by a TopoSetLengthDistCmd for DesiredLength are mirrored; other
            // senders or property names are ignored.
            if (sender is TopoSetLengthDistCmd && e.PropertyName == "DesiredLength")
            {
                // Shown with four decimals here while the box itself is set to two places in
                // InitControls, so the stored value may carry more precision than it displays.
                double desiredLength = SwUtilities.IwToSwUnitValConvert(SetLengthMode.DesiredLength.InUniversal(), this.lengthUnit, 4);
                // Setting Value raises ValueChanged, which converts back and writes
                // SetLengthMode.DesiredLength again and repaints; the round trip goes through unit
                // conversion, so the internal length can shift slightly after a grip drag.
                this.desiredLengthNumBox.Value = (decimal)desiredLength;
            }
        }

        /// <summary>
        /// This  InitControls is called during construction of UISetLengthGroup and is used to set up the 
        /// initial set length control layout
        /// </summary>
        private void InitControls()
        {
            // When no set length mode is active the controls keep their designer defaults and the
            // unit label stays empty.
            if (SetLengthMode != null)
            {
                short decimalPlaces = 4;
                this.lengthUnit = swLengthUnit_e.swMM;

                // Gets the length units and the decimal places from the ActiveModDoc
                ModelDoc2 activeModDoc = SubdivisionEditor.Addin.ActiveModDoc;
                short[] vals = activeModDoc.GetUnits();
                if (vals != null)
                {
                    // GetUnits returns the length unit in element 0 and the decimal places in
                    // element 3; when it returns null the panel falls back to millimetres and four
                    // places.
                    this.lengthUnit = (swLengthUnit_e)vals[0];
                    decimalPlaces = vals[3];
                }

                var initDesiredLength = SwUtilities.IwToSwUnitValConvert((double)SetLengthMode.DesiredLength.InUniversal(), this.lengthUnit, decimalPlaces);
            
                // Set the text of the length unit TextBox
                var unitText = SwUtilities.GetUnitLabel(this.lengthUnit);

                this.unitTextBox.Text = unitText;

                // Set desired length numerical box defaults and min/max values.
                this.desiredLengthNumBox.DecimalPlaces = 2;
                this.desiredLengthNumBox.Increment = (decimal)1;
                // Value is assigned before Minimum and Maximum are set, so it is checked against
                // the box's default range at that point.
                this.desiredLengthNumBox.Value = (decimal)initDesiredLength;
                this.desiredLengthNumBox.Minimum = (decimal)0;
                this.desiredLengthNumBox.Maximum = (decimal)1000000000000;
            }                       
        }
        #endregion Init
        
        #region Event Handlers
        /// <summary>
        /// This event handler converts the desiredLengthNumBox.Value to internal units, and sends it to 
        /// SetLengthMode.DesiredLength.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void desiredLengthNumBox_ValueChanged(object sender, EventArgs e)
        {
            var numBox = sender as ParsedNumberBox;
            if (numBox == this.desiredLengthNumBox)
            {
                // Ten decimal places keep the internal value far more precise than the two shown
                // in the box.
                var lengthVal = SwUtilities.SwToIwUnitValConvert((double)numBox.Value, this.lengthUnit, 10);
                SetLengthMode.DesiredLength = new Teltazo.SolidsSharp.Core.Distance(lengthVal);
                // The view is redrawn on every value change so the edge preview follows each typed
                // value.
                UICallback.RepaintMainWindow();                
            }
        } 
        #endregion Event Handlers

        #region Component Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SetLengthMode.PropertyChanged -= this.SetLengthMode_PropertyChanged;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.desiredLengthNumBox = new ParsedNumberBox();
            this.label1 = new System.Windows.Forms.Label();
            this.unitTextBox = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.desiredLengthNumBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.unitTextBox);
            this.groupBox1.Controls.Add(this.desiredLengthNumBox);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(0, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(170, 54);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Set Length Parameters";
            // 
            // desiredLengthNumBox
            // 
            this.desiredLengthNumBox.Location = new System.Drawing.Point(52, 23);
            this.desiredLengthNumBox.Name = "desiredLengthNumBox";
            this.desiredLengthNumBox.Size = new System.Drawing.Size(55, 20);
            this.desiredLengthNumBox.TabIndex = 1;
            this.desiredLengthNumBox.ValueChanged += new System.EventHandler(this.desiredLengthNumBox_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(40, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Length";
            // 
            // unitTextBox
            // 
            this.unitTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.unitTextBox.Location = new System.Drawing.Point(113, 25);
            this.unitTextBox.Name = "unitTextBox";
            this.unitTextBox.ReadOnly = true;
            this.unitTextBox.Size = new System.Drawing.Size(35, 13);
            this.unitTextBox.TabIndex = 2;
            // 
            // UISetLengthGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "UISetLengthGroup";
            this.Size = new System.Drawing.Size(173, 63);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.desiredLengthNumBox)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

    }
}
