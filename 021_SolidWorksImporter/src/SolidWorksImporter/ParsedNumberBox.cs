/*
 * A bordered panel that wraps a UnitsTextBox, with an optional SpinControl docked at its right and
 * an optional Slider, and passes its numeric, unit, text and focus properties straight to that
 * text box. The child layout is only finished in EndInit, so HasSpinner, HasSlider and
 * SliderIncrement must be set between BeginInit and EndInit to have any effect. Key presses and
 * mouse wheel turns that reach the panel first make it DocViewHandler.ActiveNumberBox and then go
 * to the text box's own handlers. UpdateValue makes the same registration before it raises
 * ValueChanged.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
    public class ParsedNumberBox : System.Windows.Forms.Panel, System.ComponentModel.ISupportInitialize, IAcceptEnterControl
    {
        #region Data Members
        /// <summary>
        /// Copied to the slider's DialIncrement only when EndInit creates the slider, so later
        /// changes through SliderIncrement don't reach a slider that already exists.
        /// </summary>
        int m_sliderIncrement = 1;
        [DllImport("user32.dll", EntryPoint = "DestroyIcon", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);
        /// <summary>
        /// Created in the constructor and read by every forwarding property, so it is set for the
        /// whole life of the panel.
        /// </summary>
        public UnitsTextBox TextBox;

        SpinControl m_spinner;
        /// <summary>
        /// Stays null unless HasSlider is true when EndInit runs, which is why both resize paths
        /// check it before laying it out.
        /// </summary>
        Slider m_slider;

        /// <summary>
        /// Only stored and returned through SetTransformGizmoSnapping and ShouldSnapTransformGizmo;
        /// nothing in this class acts on it.
        /// </summary>
        private bool m_shouldSnapTransformGizmo;

        #endregion

        #region Properties

        public decimal Increment
        {
            get { return TextBox.Increment; }
            set { TextBox.Increment = value; }
        }

        public int DecimalPlaces
        {
            get { return TextBox.DecimalPlaces; }
            set { TextBox.DecimalPlaces= value; }
        }

        public decimal Minimum
        {
            get { return TextBox.Minimum; }
            set { TextBox.Minimum = value; }
        }

        public decimal Maximum
        {
            get { return TextBox.Maximum; }
            set { TextBox.Maximum = value; }
        }

        public decimal Value
        {
            get { return TextBox.Value; }
            set { TextBox.Value = value; }
        }

        #endregion

        #region Events

        public event System.EventHandler ValueChanged;

        #endregion

        #region Public Properties

        public int SpinnerWidth
        {
            set; get;
        }
        public UnitsTextBox.UnitType TypeOfUnits
        {
            get { return TextBox.TypeOfUnits;  }
            set
            {
                TextBox.TypeOfUnits = value;
                // Any assignment turns the slider on, including the constructor's Distance
                // default. To get a box without a slider, set HasSlider to false after TypeOfUnits
                // and before EndInit.
                HasSlider = true;
            }
        }

        public bool AllowFunctions
        {
            get { return TextBox.AllowFunctions; }
            set { TextBox.AllowFunctions= value; }
        }

        /// <summary>
        /// Overridden so that the panel's Text is the text box's content rather than the panel's
        /// own text.
        /// </summary>
        public override string Text
        {
            get { return TextBox.Text; }
            set { TextBox.Text = value; }
        }

        public bool AllowAutoFocus
        {
            get { return TextBox.AllowAutoFocus;  }
            set { TextBox.AllowAutoFocus = value; }
        }
        public bool HasSlider
        {
            set; get;
        }

        public bool HasSpinner
        {
            set; get;
        }

        public int SliderIncrement
        {
            set { m_sliderIncrement = value;  }
            get { return m_sliderIncrement; }
        }

        public bool ForceUpdateOnLostFocus
        {
            set; get;
        }
        
        #endregion
        
        #region Constructors

        public ParsedNumberBox()
        {
            // Set to false here, but the TypeOfUnits assignment below sets it back to true.
            HasSlider = false;
            ForceUpdateOnLostFocus = true;
            HasSpinner = true;

            SpinnerWidth = 20;
            // The text box is given this panel and fills it without a border of its own. From
            // EndInit on, the panel draws the single border.
            TextBox = new UnitsTextBox(this);
            TextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            TextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.Controls.Add(TextBox);

            // Created now but added to Controls only in EndInit, and only when HasSpinner is true.
            m_spinner = new SpinControl(TextBox);

            TextBox.BringToFront();

            // Wheel and key events that the panel receives itself are passed on to the text box,
            // so input aimed at the panel still changes the value.
            this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.ParsedNumberBox_MouseWheel);

            this.KeyDown += new System.Windows.Forms.KeyEventHandler(ParsedNumberBox_KeyDown);

            this.TypeOfUnits = UnitsTextBox.UnitType.Distance;

            this.BackColor = System.Drawing.SystemColors.Window;

            this.TabStop = true;
        }
        #endregion

        private void ParsedNumberBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            SetAsActive();
            TextBox.UnitsTextBox_KeyDown(sender, e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            throw new Exception();
        }

        private void ParsedNumberBox_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            SetAsActive();
            this.TextBox.UnitsTextBox_MouseWheel(sender, e);
        }

        /// <summary>
        /// Lays out the same way as OnResize, for callers that need it without a size change. The
        /// text box fills the panel, the spinner takes 2/12 of the width, and the slider gets 3/12
        /// at x = 7/12, 4 pixels shorter than the text box. For a 120 by 24 panel that gives a
        /// 20-pixel spinner and a 30 by 20 slider at x 70, with integer division truncating.
        /// </summary>
        public void ReSized()
        {
            TextBox.Height = this.Height;
            TextBox.Width = this.Width;
            m_spinner.Width = 2 * TextBox.Width / 12;
            m_spinner.Height = this.Height;
            if (m_slider != null)
            {
                int height = TextBox.Height - 4;
                m_slider.Size = new System.Drawing.Size(3 * TextBox.Width / 12, height);
                m_slider.Location = new System.Drawing.Point((7 * TextBox.Width / 12), m_slider.Location.Y);
            }
            this.PerformLayout();
        }

        /// <summary>
        /// Repeats the ReSized layout on every size change, with base.OnResize called between the
        /// text box step and the spinner step. The slider keeps its Y position and only moves
        /// horizontally.
        /// </summary>
        protected override void OnResize(System.EventArgs e)
        {
            TextBox.Height = this.Height;
            TextBox.Width = this.Width;

            base.OnResize(e);
            m_spinner.Width = 2 * TextBox.Width / 12;
            m_spinner.Height = this.Height;
            if (m_slider != null)
            {
                int height = TextBox.Height - 4;
                m_slider.Size = new System.Drawing.Size(3 * TextBox.Width / 12, height);
                m_slider.Location = new System.Drawing.Point((7 * TextBox.Width / 12), m_slider.Location.Y);
            }
            this.PerformLayout();
        }

        /// <summary>
        /// Stops the spinner's auto-repeat so that a held arrow button stops stepping the value.
        /// </summary>
        public void NewMouseEvent()
        {
            m_spinner.StopTimer();
        }

        public void ResetErrorNotice() { }

        /// <summary>
        /// Raises ValueChanged with null EventArgs, so handlers must not read the event argument.
        /// </summary>
        public void UpdateValue()
        {

            SetAsActive();
            if (ValueChanged != null)
                ValueChanged(this, null);
        }

        public void SetWarning(string warning) { }

        public void SetError(string error) { }

        private System.Drawing.Icon GetSmallIcon(System.Drawing.Icon icon)
        {
            
            System.Drawing.Size smallIconSize = System.Windows.Forms.SystemInformation.SmallIconSize;
            System.Drawing.Bitmap bm = new System.Drawing.Bitmap(smallIconSize.Width, smallIconSize.Height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bm))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawIcon(icon, new System.Drawing.Rectangle(System.Drawing.Point.Empty, smallIconSize));
            }

            return System.Drawing.Icon.FromHandle(bm.GetHicon());

        }

        /// <summary>
        /// Passes the init bracket on to the text box and the spinner; all layout work waits until
        /// EndInit.
        /// </summary>
        public void BeginInit() {
            this.TextBox.BeginInit();
            m_spinner.BeginInit();
        }

        public void EndInit() {
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;


            this.Padding = new Padding(1, 0, 0, 0);

            this.Margin = new Padding(0);

            TextBox.EndInit();
            m_spinner.EndInit();
            

            // The text box is made one pixel taller than the panel. The spinner first gets 1/12 of
            // the width (120 becomes 10) and sits at the text box's right edge, one pixel above
            // the top.
            TextBox.Width = this.Width;
            TextBox.Height = this.Height + 1;
            m_spinner.Width = TextBox.Width / 12;
            m_spinner.Height = TextBox.Height;
            m_spinner.Location = new System.Drawing.Point(TextBox.Width, -1);

            if (HasSpinner) {
                this.Controls.Add(m_spinner);
                m_spinner.BringToFront();
                // WinForms docks controls from the back of the z-order forward. Bringing the
                // Fill-docked text box in front of the right-docked spinner makes it take only the
                // space the spinner leaves.
                TextBox.BringToFront();
            }

            if (HasSlider) {
                // The slider exists only from this point. It starts at x -10, y 2, and later
                // resizes move it to 7/12 of the width while keeping y 2.
                m_slider= new Slider(TextBox);
                m_slider.DialIncrement = m_sliderIncrement;
                this.Controls.Add(m_slider);
                m_slider.Location = new System.Drawing.Point(-10, 2);
                m_slider.BringToFront();
                // Raised again so the spinner stays in front of the newly added slider.
                if (HasSpinner) 
                    m_spinner.BringToFront();
            }






        }

        public bool ShouldSnapTransformGizmo()
        {
            return m_shouldSnapTransformGizmo;
        }


        public void SetTransformGizmoSnapping(bool shouldSnap)
        {
            m_shouldSnapTransformGizmo = shouldSnap;
        }

        /// <summary>
        /// Stores this box in the static DocViewHandler.ActiveNumberBox. It runs before key, wheel
        /// and value-change handling, so the box touched last is the active one.
        /// </summary>
        public void SetAsActive()
        {
            DocViewHandler.ActiveNumberBox = this;
        }
        
        /// <summary>
        /// Passed straight to the text box, which decides whether and how ValueChanged follows.
        /// </summary>
        public void ForceValueChanged()
        {
            TextBox.ForceValueChanged();
        }
    }
}
