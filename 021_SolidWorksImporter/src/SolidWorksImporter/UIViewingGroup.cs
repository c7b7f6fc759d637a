/*
 * This control shows and edits how the object currently being edited is displayed: control-mesh,
 * subdivided or cage mode, whether faces, edges and vertices are visible, the subdivision level
 * and transparency. UpdateUI copies the object's settings into the controls, and the event
 * handlers write user changes back, either by setting properties on the object or by running a
 * named display command through the add-in, then repainting. Two flags stop that sync from feeding
 * back into commands: IsInInitControls during the first fill and m_suppressCommand while
 * UpdateControls follows a command run elsewhere. The edited object is looked up again on each
 * access, so it can be null whenever the current editing object is not a subdivision object.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.Rendering;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.WPFSubD;
using Teltazo.VPGASubDCmdModes;
using System.Drawing;
using Teltazo.OpenGL;
using SubObjectCommands = Teltazo.VPGASubObjectCommands;

namespace SolidWorksImporter
{
    public class UIViewingGroup : SwUserControl
    {
        /// <summary>
        /// Re-read on every access rather than cached, so handlers always act on whatever object is
        /// current; the "as" cast yields null for any other object type, which is why several paths
        /// test it first.
        /// </summary>
        private VPGASubDObject Subd { get { return Global.CurrentEditingObject as VPGASubDObject; } }
        /// <summary>
        /// Set only for the length of UpdateControls, so the display-mode and visibility handlers
        /// ignore the Checked changes it makes instead of running the same command again.
        /// </summary>
        private bool m_suppressCommand = false;
        /// <summary>
        /// True only inside InitControls, so the radio and subdivision-level handlers do nothing
        /// while UpdateUI loads the object's current state into the controls.
        /// </summary>
        private bool m_isInInitControls = false;
        public bool IsInInitControls
        {
            get { return m_isInInitControls; }
            set { m_isInInitControls = value; }
        }
        private int minSize;
        /// <summary>
        /// The order matters: the designer code must create the controls before anything touches
        /// them, and InitControls must run after the font is set so the width read next reflects
        /// the final layout.
        /// </summary>
        public UIViewingGroup()
        {
            InitializeComponent();

            this.BackColor = SubdivisionEditor.Addin.backColor;

            InitParsedNumberBoxes();

            InitControls();

            // The width after setup becomes the lower bound used by the resize handler.
            minSize = this.Width;
            SetToolTips();
        }
        

        /// <summary>
        /// Applies the dialog font and starts the transparency box collapsed; UpdateUI later
        /// expands it when transparency turns out to be on.
        /// </summary>
        private void InitParsedNumberBoxes()
        {
            #region resize parsedNumberBoxes code
            var dpi = 0.0f;
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                dpi = g.DpiX;
                var seconds = g.DpiY;
            }

            var magnifier = dpi / 96; //scaling factor (1 = 96, 1.25 = ~120, 1.5 = ~144)

            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();

            // initialize values inside controls.
            SwUICallback.ExpandOrCollapseNumberBox(transCheck, transVal, false);
            #endregion
        }

        private void SetToolTips()
        {
            IwToolTip tt = new IwToolTip();

            tt.SetToolTip(this.controlRadio,
                SubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Control);             

            tt.SetToolTip(this.subdRadio,
                SubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_SubD);

            tt.SetToolTip(this.cageRadio,
                SubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_SubDCage);

            tt.SetToolTip(this.facesCheck,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_Face);

            tt.SetToolTip(this.edgesCheck,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_Edge);

            tt.SetToolTip(this.vertsCheck,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_Vertex);

            tt.SetToolTip(this.transCheck,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_Transparency);

            tt.SetToolTip(this.transVal,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_TransLevel);

            tt.SetToolTip(this.label1,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_SubdLevel);

            tt.SetToolTip(this.subLevels,
                SubObjectCommands.Resources.Strings.CommandStrings.UIViewing_SubdLevel);
        }

        /// <summary>
        /// Populates the UI with the data.
        /// </summary>
        private void InitControls()
        {
            // Reset in the finally block so an exception from UpdateUI cannot leave the radio and
            // level handlers disabled for good.
            IsInInitControls = true;
            try
            {
                this.UpdateUI();

                this.subLevels.AllowAutoFocus = false;
                this.transVal.AllowAutoFocus = false;

                this.label1.Text = SubObjectCommands.Resources.Strings.CommandStrings.UIViewingGrp_SubDLevels;
                this.transCheck.Text = SubObjectCommands.Resources.Strings.CommandStrings.UIViewingGrp_Transparency;

            }
            finally
            {
                IsInInitControls = false;
            }
        }

        /// <summary>
        /// Can run at any time to resync the controls with the current object; when there is no
        /// subdivision object, the display controls keep their previous state.
        /// </summary>
        public void UpdateUI()
        {
            // make sure control visible.
            if (this.transCheck.Visible == false)
            {
                this.transCheck.Visible = true;
            }

            // update this control
            if (Subd != null)
            {
                facesCheck.Checked = (Subd.HideFaces == false);
                edgesCheck.Checked = (Subd.HideEdges == false);
                vertsCheck.Checked = (Subd.HideVertices == false);
                // CageMesh maps to controlRadio, Cage to cageRadio and Mesh to subdRadio; any
                // other mode leaves the radios unchanged.
                if (Subd.DisplayMode == DisplayMode.CageMesh)
                {
                    controlRadio.Checked = true;
                }
                else if (Subd.DisplayMode == DisplayMode.Cage)
                {
                    cageRadio.Checked = true;
                }
                else if (Subd.DisplayMode == DisplayMode.Mesh)
                {
                    subdRadio.Checked = true;
                }
                // Outside InitControls this assignment fires subLevels_ValueChanged, which writes
                // the same level back and repaints.
                subLevels.Value = Subd.SubdivisionLevel;
            }

            // do the following only if we are using shaders..
            if (IwgfxInterface.IsUsingShaders(false))
            {
                if (Subd != null)
                {
                    double transparency = Subd.Transparency;
                    // The object stores transparency while the box shows opacity, so only a
                    // partial value with transparency switched on ticks the box; 0, 100 or
                    // UseTransparency false leave the checkbox as it was.
                    if ((transparency != 100) && (transparency != 0) && (Subd.UseTransparency))
                    {
                        // For example, a stored transparency of 30 is shown as 70. This also
                        // raises transVal_ValueChanged, which calls SetTransparency and gives back
                        // 30.
                        transVal.Value = Convert.ToDecimal((100 - transparency));
                        transCheck.Checked = true;
                    }
                }
            }
            else
            {
                // Without shader support, transparency cannot be edited, so both of its controls
                // are hidden.
                this.transCheck.Visible = false;
                this.transVal.Visible = false;
            }
            // transCheck_CheckedChanged has no guard flag, so a Checked change made above has
            // already run its full path before this collapse or expand.
            SwUICallback.ExpandOrCollapseNumberBox(transCheck, transVal, transCheck.Checked);
        }

        /// <summary>
        /// Updates the controls when any command is executed.
        /// Suppress the command callback, when we're updating the UI controls.
        /// this way when the set the check property, it doesn't execute the command.
        /// </summary>
        /// <param name="commandName"></param>
        public void UpdateControls(string commandName)
        {
            // Raising the flag before changing Checked makes the handlers return at once, so a
            // command that already ran is not started a second time.
            m_suppressCommand = true;
            if (commandName == UISubDModelingCommands.DisplayControlRibbonCmd.Label)
            {
                this.controlRadio.Checked = true;
            }
            else if (commandName == UISubDModelingCommands.DisplaySubdCageRibbonCmd.Label)
            {
                this.cageRadio.Checked = true;
            }
            else if (commandName == UISubDModelingCommands.DisplaySubdRibbonCmd.Label)
            {
                this.subdRadio.Checked = true;
            }
            else if (commandName == "TopoVisibility")
            {
                // Reads the visibility flags afresh after a command named "TopoVisibility",
                // keeping the three toggle buttons in step with the object.
                facesCheck.Checked = (Subd.HideFaces == false);
                edgesCheck.Checked = (Subd.HideEdges == false);
                vertsCheck.Checked = (Subd.HideVertices == false);
            }            
            m_suppressCommand = false;
        }

        public void DisableControlMesh()
        {
            // Only acts when the object is in the mode controlRadio stands for, switching it to
            // the subdivided mesh command; in any other mode nothing happens.
            if (Subd.DisplayMode == DisplayMode.CageMesh)
            {
                SubdivisionEditor.Addin.ExecuteCommand(SubObjectCommands.Resources.Strings.CommandLabels.DisplaySubDMesh);
            }
        }

        public void EnableControlMesh()
        {

        }

        private void facesCheck_CheckedChanged(object sender, EventArgs e)
        {
            // Returns during UpdateControls; otherwise the button state is inverted into the hide
            // flag, so a pressed button means the faces are visible.
            if (m_suppressCommand) { return; }
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == facesCheck)
            {
                Subd.HideFaces = !checkBox.Checked;
                UICallback.RepaintMainWindow();
            }
        }

        private void edgesCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            if (m_suppressCommand) { return; }
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == edgesCheck)
            {
                Subd.HideEdges = !checkBox.Checked;
                UICallback.RepaintMainWindow();
            }
        }

        private void vertsCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            if (m_suppressCommand) { return; }
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == vertsCheck)
            {
                Subd.HideVertices = !checkBox.Checked;
                UICallback.RepaintMainWindow();
            }
        }

        private void subLevels_ValueChanged(object sender, System.EventArgs e)
        {
            // Guarded only by IsInInitControls, not m_suppressCommand, because UpdateControls
            // never changes the level.
            if (IsInInitControls) { return; }
            ParsedNumberBox box = sender as ParsedNumberBox;
            if (box == subLevels)
            {
                if (Subd != null)
                {
                    // The designer limits the box to whole numbers from 0 to 6, so the cast does
                    // not lose anything; geometry is invalidated because a new level changes the
                    // subdivided shape.
                    Subd.SubdivisionLevel = (int)box.Value;
                    Subd.Invalidate(ValidationTypes.Geometry);
                }
                UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// Turns the box's opacity value into the object's transparency: a box value of 70 with the
        /// box ticked stores UseTransparency true and Transparency 30. If the value does not parse,
        /// or the box is unticked, transparency is switched off and reset to 100.
        /// </summary>
        public void SetTransparency()
        {
            float trans = 100.0f;
            bool value = transCheck.Checked;
            if (Subd != null)
            {
                if (value)
                {
                    if (Single.TryParse(this.transVal.Value.ToString(), out trans))
                    {
                        Subd.UseTransparency = true;
                        Subd.Transparency = 100 - trans;
                    }
                    else
                    {
                        Subd.UseTransparency = false;
                        Subd.Transparency = 100;
                    }
                }
                else
                {
                    Subd.UseTransparency = false;
                    Subd.Transparency = 100;
                }
                // Invalidates every validation type, not just geometry, so the whole object is
                // refreshed with its new transparency.
                Subd.Invalidate(ValidationTypes.All);
            }
        }

        private void transCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            bool checkedVal = transCheck.Checked;
            this.transVal.Enabled = checkedVal;
            // The active part context's flag is updated only when there is an open context to hold
            // it.
            if (Global.OpenContext!=null)
            {
                SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.TransparencyEnabled = checkedVal;
            }
            SwUICallback.ExpandOrCollapseNumberBox(transCheck, transVal, checkedVal);
            SetTransparency();
            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        /// <summary>
        /// The designer range 5 to 95 keeps the stored transparency between 5 and 95 whenever this
        /// path applies it.
        /// </summary>
        private void transVal_ValueChanged(object sender, EventArgs e)
        {
            SetTransparency();
            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        /// <summary>
        /// This is used to change the geometry of the subd to Control Mesh.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void controlRadio_CheckedChanged(object sender, System.EventArgs e)
        {
            // The radio also reports being unchecked when a sibling is chosen; the Checked test
            // lets only the newly chosen button run its command.
            if (!m_suppressCommand && !IsInInitControls)
            {
                {
                    RadioButton radioButton = sender as RadioButton;
                    if (radioButton == controlRadio && radioButton.Checked == true)
                    {
                        SubdivisionEditor.Addin.ExecuteCommand(SubObjectCommands.Resources.Strings.CommandLabels.DisplayControlMesh);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        private void subdRadio_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!m_suppressCommand && !IsInInitControls)
            {
                RadioButton radioButton = sender as RadioButton;
                if (radioButton == subdRadio && radioButton.Checked == true)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(SubObjectCommands.Resources.Strings.CommandLabels.DisplaySubDMesh);
                    UICallback.RepaintMainWindow();
                }
            }
        }

        private void cageRadio_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!m_suppressCommand && !IsInInitControls)
            {
                RadioButton radioButton = sender as RadioButton;
                if (radioButton == cageRadio && radioButton.Checked == true)
                {
                    SubdivisionEditor.Addin.ExecuteCommand(SubObjectCommands.Resources.Strings.CommandLabels.DisplaySubDCage);
                    UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Fills the feature manager width: with a width of 200 and offset 20, theWidth is 220, and
        /// if that is more than minSize, each GroupBox child is set to 180. When the width reads as
        /// 0 or less, or the sum is not above minSize, the width is left alone.
        /// </summary>
        private void UIViewingGroup_Resize(object sender, EventArgs e)
        {
            //make sure this:
            //1. take all available space if feature manager is smaller than minsize
            //2. no gap between groupbox and feature manager right side
            //3. no horizontal scroller
            
            Control.ControlCollection controls = (sender as UIViewingGroup).Controls;
            for (int i = 0; i < controls.Count; i++)
            {
                Control c = controls[i];
                if (c.GetType() == typeof(GroupBox))
                {
                    GroupBox g = (c as GroupBox);
                    int widthFillUp = SwUtilities.GetFeatureManagerWidth();
                    int offset = 20;
                    int theWidth = widthFillUp+offset;
                    if (widthFillUp > 0 && theWidth > minSize)
                    {
                        g.Width = widthFillUp-offset;
                    }
                }
            }
        }

        /// <summary>
        /// Holds components owned by the designer, released in Dispose.
        /// </summary>
        private IContainer components = null;
        public ParsedNumberBox subLevels;
        private Label label1;
        private CheckBox vertsCheck;
        private CheckBox edgesCheck;
        private CheckBox facesCheck;
        /// <summary>
        /// Public, like subLevels, so code outside this class can reach it directly.
        /// </summary>
        public CheckBox transCheck;
        private ParsedNumberBox transVal;
        private RadioButton controlRadio;
        private RadioButton subdRadio;
        private RadioButton cageRadio;

        /// <summary>
        /// Releases the designer's components only on an explicit dispose, not during finalization,
        /// and then lets the base control clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the level box allows integers 0 to 6, the transparency box allows 5 to
        /// 95 percent in steps of 5 and starts at 50 disabled, and all three visibility buttons
        /// start checked.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UIViewingGroup));
            this.label1 = new Label();
            this.vertsCheck = new CheckBox();
            this.edgesCheck = new CheckBox();
            this.facesCheck = new CheckBox();
            this.transCheck = new CheckBox();
            this.controlRadio = new RadioButton();
            this.subdRadio = new RadioButton();
            this.cageRadio = new RadioButton();
            this.subLevels = new ParsedNumberBox();
            this.transVal = new ParsedNumberBox();
            ((ISupportInitialize)(this.subLevels)).BeginInit();
            ((ISupportInitialize)(this.transVal)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            this.subLevels.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.subLevels.HasSlider = false;
            this.subLevels.HasSpinner = true;
            this.transVal.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.transVal.AllowFunctions = false;
            this.transVal.HasSlider = true;
            // 
            // subLevels
            // 
            this.subLevels.BackColor = Color.Transparent;
            this.subLevels.Location = new Point(36, 115);
            this.subLevels.Maximum = new decimal(new int[] { 6, 0, 0, 0 });
            this.subLevels.Minimum = decimal.Zero;
            this.subLevels.Name = "subLevels";
            this.subLevels.Size = new Size(130, 20);
            this.subLevels.TabIndex = 1;
            this.subLevels.ValueChanged += new EventHandler(this.subLevels_ValueChanged);
            // 
            // transVal
            // 
            this.transVal.BackColor = Color.Transparent;
            this.transVal.DecimalPlaces = 2;
            this.transVal.Enabled = false;
            this.transVal.Location = new Point(36, 160);
            this.transVal.Increment = new decimal(5);
            this.transVal.Maximum = new decimal(new int[] { 95, 0, 0, 0 });
            this.transVal.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            this.transVal.Name = "transVal";
            this.transVal.Size = new Size(130, 20);
            this.transVal.TabIndex = 12;
            this.transVal.Value = new decimal(new int[] { 50, 0, 0, 0 });
            this.transVal.ValueChanged += new EventHandler(this.transVal_ValueChanged);
            // 
            // label1
            // 
            this.label1.Font = this.Font;
            this.label1.Location = new Point(4, 92);
            this.label1.Name = "label1";
            this.label1.Size = new Size(160, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Sub levels";
            // 
            // vertsCheck
            // 
            this.vertsCheck.Font = this.Font;
            this.vertsCheck.Appearance = Appearance.Button;
            this.vertsCheck.BackColor = Color.Transparent;
            this.vertsCheck.BackgroundImage = ((Image)(resources.GetObject("vertsCheck.BackgroundImage")));
            this.vertsCheck.BackgroundImageLayout = ImageLayout.Zoom;
            this.vertsCheck.BackColor = Color.Transparent;
            this.vertsCheck.Checked = true;
            this.vertsCheck.CheckState = CheckState.Checked;
            this.vertsCheck.Location = new Point(87, 47);
            this.vertsCheck.Name = "vertsCheck";
            this.vertsCheck.Size = new Size(35, 35);
            this.vertsCheck.TabIndex = 5;
            this.vertsCheck.UseVisualStyleBackColor = true;
            this.vertsCheck.CheckedChanged += new EventHandler(this.vertsCheck_CheckedChanged);
            // 
            // edgesCheck
            // 
            this.edgesCheck.Font = this.Font;
            this.edgesCheck.Appearance = Appearance.Button;
            this.edgesCheck.BackgroundImage = ((Image)(resources.GetObject("edgesCheck.BackgroundImage")));
            this.edgesCheck.BackgroundImageLayout = ImageLayout.Zoom;
            this.edgesCheck.BackColor = Color.Transparent;
            this.edgesCheck.Checked = true;
            this.edgesCheck.CheckState = CheckState.Checked;
            this.edgesCheck.Location = new Point(47, 47);
            this.edgesCheck.Name = "edgesCheck";
            this.edgesCheck.Size = new Size(35, 35);
            this.edgesCheck.TabIndex = 4;
            this.edgesCheck.UseVisualStyleBackColor = true;
            this.edgesCheck.CheckedChanged += new EventHandler(this.edgesCheck_CheckedChanged);
            // 
            // facesCheck
            // 
            this.facesCheck.Font = this.Font;
            this.facesCheck.Appearance = Appearance.Button;
            this.facesCheck.BackgroundImage = ((Image)(resources.GetObject("facesCheck.BackgroundImage")));
            this.facesCheck.BackgroundImageLayout = ImageLayout.Zoom;
            this.facesCheck.BackColor = Color.Transparent;
            this.facesCheck.Checked = true;
            this.facesCheck.CheckState = CheckState.Checked;
            this.facesCheck.Location = new Point(7, 47);
            this.facesCheck.Name = "facesCheck";
            this.facesCheck.Size = new Size(35, 35);
            this.facesCheck.TabIndex = 3;
            this.facesCheck.UseVisualStyleBackColor = true;
            this.facesCheck.CheckedChanged += new EventHandler(this.facesCheck_CheckedChanged);
            // 
            // transCheck
            // 
            this.transCheck.Font = this.Font;
            this.transCheck.BackColor = Color.Transparent;
            this.transCheck.Location = new Point(7, 140);
            this.transCheck.Name = "transCheck";
            this.transCheck.Size = new Size(91, 17);
            this.transCheck.TabIndex = 11;
            this.transCheck.Text = "Transparency";
            this.transCheck.TextAlign = ContentAlignment.MiddleCenter;
            this.transCheck.UseVisualStyleBackColor = true;
            this.transCheck.Visible = false;
            this.transCheck.CheckedChanged += new EventHandler(this.transCheck_CheckedChanged);
            // 
            // controlRadio
            // 
            this.controlRadio.Font = this.Font;
            this.controlRadio.Appearance = Appearance.Button;
            this.controlRadio.BackgroundImage = ((Image)(resources.GetObject("controlRadio.BackgroundImage")));
            this.controlRadio.BackgroundImageLayout = ImageLayout.Zoom;
            this.controlRadio.BackColor = Color.Transparent;
            this.controlRadio.Location = new Point(7, 6);
            this.controlRadio.Name = "controlRadio";
            this.controlRadio.Size = new Size(35, 35);
            this.controlRadio.TabIndex = 13;
            this.controlRadio.TabStop = true;
            this.controlRadio.UseVisualStyleBackColor = true;
            this.controlRadio.CheckedChanged += new EventHandler(this.controlRadio_CheckedChanged);
            // 
            // subdRadio
            // 
            this.subdRadio.Font = this.Font;
            this.subdRadio.Appearance = Appearance.Button;
            this.subdRadio.BackgroundImage = ((Image)(resources.GetObject("subdRadio.BackgroundImage")));
            this.subdRadio.BackgroundImageLayout = ImageLayout.Zoom;
            this.subdRadio.BackColor = Color.Transparent;
            this.subdRadio.Location = new Point(47, 6);
            this.subdRadio.Name = "subdRadio";
            this.subdRadio.Size = new Size(35, 35);
            this.subdRadio.TabIndex = 14;
            this.subdRadio.TabStop = true;
            this.subdRadio.UseVisualStyleBackColor = true;
            this.subdRadio.CheckedChanged += new EventHandler(this.subdRadio_CheckedChanged);
            // 
            // cageRadio
            // 
            this.cageRadio.Font = this.Font;
            this.cageRadio.Appearance = Appearance.Button;
            this.cageRadio.BackgroundImage = ((Image)(resources.GetObject("cageRadio.BackgroundImage")));
            this.cageRadio.BackgroundImageLayout = ImageLayout.Zoom;
            this.cageRadio.BackColor = Color.Transparent;
            this.cageRadio.Location = new Point(87, 6);
            this.cageRadio.Name = "cageRadio";
            this.cageRadio.Size = new Size(35, 35);
            this.cageRadio.TabIndex = 15;
            this.cageRadio.TabStop = true;
            this.cageRadio.UseVisualStyleBackColor = true;
            this.cageRadio.CheckedChanged += new EventHandler(this.cageRadio_CheckedChanged);
            // 
            // UIViewingGroup
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.facesCheck);
            this.Controls.Add(this.vertsCheck);
            this.Controls.Add(this.cageRadio);
            this.Controls.Add(this.edgesCheck);
            this.Controls.Add(this.subdRadio);
            this.Controls.Add(this.controlRadio);
            this.Controls.Add(this.transCheck);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.subLevels);
            this.Controls.Add(this.transVal);
            ((ISupportInitialize)(this.subLevels)).EndInit();
            ((ISupportInitialize)(this.transVal)).EndInit();
            this.Name = "UIViewingGroup";
            this.Size = new Size(167, 154);
            this.Resize += new EventHandler(this.UIViewingGroup_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
