/*
 * A pair of arrow buttons that step a UnitsTextBox up or down. A press changes the value by one
 * increment at once and starts a repeating timer, which keeps stepping by one every 250 ms until
 * the left mouse button is released or StopTimer is called. The buttons are drawn with the
 * visual-style scroll bar arrow renderer, using state fields that the mouse enter, leave, down and
 * up handlers keep current. Because the timer is a System.Timers.Timer, its ticks arrive off the
 * UI thread and are marshalled onto the text box's thread before the value changes.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace SolidWorksImporter
{
    public class SpinControl : System.Windows.Forms.UserControl, System.ComponentModel.ISupportInitialize
    {
        private System.Windows.Forms.Button m_upButton;
        private System.Windows.Forms.Button m_downButton;
        /// <summary>
        /// Read only by the paint handlers. The mouse handlers move each field between Normal, Hot
        /// and Pressed.
        /// </summary>
        private System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState m_upStatus;
        private System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState m_downStatus;

        private UnitsTextBox m_textBox;
        private System.Timers.Timer m_timer;
        /// <summary>
        /// Button last pressed, which tells timer ticks which direction to step. Before the first
        /// press it is null, and ticks change nothing.
        /// </summary>
        private System.Windows.Forms.Button m_lastActive;
        private int m_elapsedTicks;
        /// <summary>
        /// Repeat period in milliseconds, restored on every press by StartTimer.
        /// </summary>
        private int m_initialInterval = 250;

        /// <summary>
        /// When false, the paint handlers skip the arrow drawing and leave only the Button's
        /// standard painting.
        /// </summary>
        public bool AllowRedraw = true;

        /// <summary>
        /// m_lockSize makes resizes keep the size captured in EndInit. m_blockSizeEvent stops the
        /// resize handlers from re-entering while the code itself is changing sizes.
        /// </summary>
        private bool m_lockSize, m_blockSizeEvent;
        private System.Drawing.Size m_oldSize;
        /// <summary>
        /// Matches the signature of IncreaseValue and DecreaseValue so they can be passed to
        /// Control.Invoke.
        /// </summary>
        private delegate void ChangeIncrement(int increment);
        /// <summary>
        /// Cleared by StopTimer, so a tick that is already queued when the button is released makes
        /// no further step.
        /// </summary>
        private bool m_runTimer = false;

        /// <summary>
        /// The constructor assigns m_textBox before anything else, because AdjustArrowButtonSize
        /// reads the text box's width.
        /// </summary>
        public SpinControl(UnitsTextBox textBox)
        {

            m_textBox = textBox;
            m_upButton = new System.Windows.Forms.Button();
            m_downButton = new System.Windows.Forms.Button();
            m_upButton.Paint += new System.Windows.Forms.PaintEventHandler(this.UpButton_Paint);
            m_downButton.Paint += new System.Windows.Forms.PaintEventHandler(this.DownButton_Paint);

            m_upButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.UpButton_MouseDown);
            m_upButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this.UpButton_MouseUp);
            m_downButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.DownButton_MouseDown);
            m_downButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this.DownButton_MouseUp);

            m_upButton.MouseEnter += new System.EventHandler(this.UpButton_MouseEnter);
            m_downButton.MouseEnter += new System.EventHandler(this.DownButton_MouseEnter);

            m_upButton.MouseLeave += new System.EventHandler(this.UpButton_MouseLeave);
            m_downButton.MouseLeave += new System.EventHandler(this.DownButton_MouseLeave);

            m_upButton.Resize += new System.EventHandler(m_upButton_Resize);
            m_downButton.Resize += new System.EventHandler(m_downButton_Resize);

            // Layout is suspended while the buttons are sized and added, then resumed once at the
            // end.
            this.SuspendLayout();


            this.Font = SwUtilities.GetDialogFont();
            m_upButton.Font = this.Font;
            m_downButton.Font = this.Font;

            // With Font scaling, a 6 by 13 base means the control scales by the ratio of the
            // dialog font's average character size to that base.
            System.Drawing.SizeF autoScaleDimensions = new System.Drawing.SizeF(6, 13);
            this.AutoScaleDimensions = autoScaleDimensions;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;


            this.AdjustArrowButtonSize();

            this.Controls.Add(m_upButton);
            this.Controls.Add(m_downButton);

            m_downStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.DownNormal;
            m_upStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.UpNormal;

            this.ResumeLayout(false);
            this.PerformLayout();

            m_timer = new System.Timers.Timer();
            // AutoReset makes the timer keep firing until it is stopped; it is created stopped and
            // only StartTimer runs it.
            m_timer.AutoReset = true;
            m_timer.Interval = m_initialInterval;

            m_timer.Elapsed += new System.Timers.ElapsedEventHandler(this.m_timer_Elapsed);

            m_timer.Stop();

            // Tabbing skips the arrows, so focus stays with the text box.
            this.TabStop = false;




        }

        /// <summary>
        /// Checks the global mouse state on every tick. If the left button is no longer down, the
        /// timer stops and this tick makes no step, which covers a release that happens outside the
        /// button where MouseUp may not arrive.
        /// </summary>
        private void m_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // If the left mouse button has been released, stop the timer
            if ((System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) != System.Windows.Forms.MouseButtons.Left)
                StopTimer();

            if (m_runTimer)
            {
                // Each tick steps by exactly one increment; m_elapsedTicks counts the ticks but
                // the step size does not depend on it.
                this.UpdateValue(1);

                m_elapsedTicks++;
            }
        }

        /// <summary>
        /// Direction comes from m_lastActive rather than from a parameter.
        /// </summary>
        private void UpdateValue(int numIncrements)
        {


            if (m_textBox != null)
            {

                // Update the textbox

                if (m_lastActive == m_upButton)
                {
                    // Timer ticks run on a thread-pool thread, so the text box must be changed
                    // through Invoke on its own thread. The same method is called directly when
                    // already on that thread.
                    if (m_textBox.InvokeRequired)
                    {
                        m_textBox.Invoke(new ChangeIncrement(m_textBox.IncreaseValue), new object[] { numIncrements });
                    }
                    else
                    { 
                       m_textBox.IncreaseValue(numIncrements);
                    }
                }
                else if (m_lastActive == m_downButton)
                    if (m_textBox.InvokeRequired)
                    {
                        m_textBox.Invoke(new ChangeIncrement(m_textBox.DecreaseValue), new object[] { numIncrements });
                    }
                    else
                        m_textBox.DecreaseValue(numIncrements);
            }
        }

        private void UpButton_MouseLeave(object sender, System.EventArgs e)
        {
            m_upStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.UpNormal;
        }

        private void UpButton_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {

            m_upStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.UpNormal;

            this.StopTimer();
        }

        /// <summary>
        /// The first step happens here on the UI thread, directly and not through UpdateValue. The
        /// timer's first tick follows only after 250 ms.
        /// </summary>
        private void UpButton_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {

            if (m_textBox != null)
                m_textBox.IncreaseValue(1);

            m_upStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.UpPressed;
            // Records the up button as the direction for the repeats and restarts the timer from
            // the initial interval.
            this.StartTimer(m_upButton);
        }

        private void UpButton_MouseEnter(object sender, System.EventArgs e)
        {
            m_upStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.UpHot;
        }

        private void DownButton_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            m_downStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.DownNormal;

            this.StopTimer();
        }

        private void DownButton_MouseLeave(object sender, System.EventArgs e)
        {
            m_downStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.DownNormal;
        }

        private void DownButton_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {


            if (m_textBox != null)
                m_textBox.DecreaseValue(1);

            m_downStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.DownPressed;
            this.StartTimer(m_downButton);
        }

        private void DownButton_MouseEnter(object sender, System.EventArgs e)
        {
            m_downStatus = System.Windows.Forms.VisualStyles.ScrollBarArrowButtonState.DownHot;
        }

        /// <summary>
        /// Public so that ParsedNumberBox.NewMouseEvent can end an auto-repeat that is running.
        /// </summary>
        public void StopTimer()
        {
            m_runTimer = false;
            m_timer.Stop();
             
        }

        /// <summary>
        /// Each press resets the interval and the tick count, so repeats always begin at the same
        /// 250 ms pace.
        /// </summary>
        private void StartTimer(System.Windows.Forms.Button lastActive)
        {
            m_runTimer = true;
            m_lastActive = lastActive;
            m_timer.Interval = m_initialInterval;
            m_elapsedTicks = 0;
            m_timer.Start();
        }

        /// <summary>
        /// Runs only when no internal resize is in progress. Unlocked, the buttons follow the new
        /// size. Locked, the size saved in EndInit is restored but the new height is kept, so only
        /// the height can change, and base.OnResize is not called.
        /// </summary>
        protected override void OnResize(System.EventArgs e)
        {
            if (!m_blockSizeEvent)
            {
                if (!m_lockSize)
                {
                    AdjustArrowButtonSize();
                    base.OnResize(e);

                }
                else
                {
                    m_blockSizeEvent = true;
                    int current = this.Size.Height;
                    this.Size = m_oldSize;
                    this.Height = current;
                    AdjustArrowButtonSize();
                    m_blockSizeEvent = false;
                }
            }
        }

        /// <summary>
        /// Both buttons take the control's full width. Each is half the height minus one, stacked
        /// with no gap. A 21-pixel-high control gives two 9-pixel buttons at tops 0 and 9.
        /// </summary>
        public void AdjustArrowButtonSize()
        {
            m_upButton.Size = this.Size;
            m_downButton.Size = this.Size;

            m_upButton.Height = m_upButton.Height / 2 - 1;
            m_downButton.Height = m_upButton.Height;

            m_downButton.Top = m_upButton.Bottom;

            // Re-anchors the control just right of the text box, one pixel above it, every time
            // the buttons are laid out.
            this.Location = new System.Drawing.Point(m_textBox.Width, -1);


        }

        private void m_downButton_Resize(object sender, System.EventArgs e)
        {
            // While the size is locked, a button resized from outside is laid out again; the flag
            // stops the resizes this call makes from re-entering.
            if (m_lockSize && !m_blockSizeEvent)
            {
                m_blockSizeEvent = true;
                this.AdjustArrowButtonSize();
                m_blockSizeEvent = false;

            }
        }

        private void m_upButton_Resize(object sender, System.EventArgs e)
        {
            if (m_lockSize && !m_blockSizeEvent)
            {
                m_blockSizeEvent = true;
                this.AdjustArrowButtonSize();
                m_blockSizeEvent = false;

            }
        }

        private void UpButton_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            // Draws the arrow only when visual styles make ScrollBarRenderer available; otherwise
            // the plain Button appearance shows.
            if (AllowRedraw && System.Windows.Forms.ScrollBarRenderer.IsSupported)
                System.Windows.Forms.ScrollBarRenderer.DrawArrowButton(e.Graphics, m_upButton.ClientRectangle, m_upStatus);
        }

        private void DownButton_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            if (AllowRedraw && System.Windows.Forms.ScrollBarRenderer.IsSupported)
                System.Windows.Forms.ScrollBarRenderer.DrawArrowButton(e.Graphics, m_downButton.ClientRectangle, m_downStatus);
        }

        public void BeginInit() { }

        public void EndInit()
        {
            // Docking right takes over placement inside the parent. The size captured next is the
            // one the locked-size mode restores.
            this.Dock = System.Windows.Forms.DockStyle.Right;
            m_oldSize = this.Size;

            this.Margin = new Padding(0);

        }
    }
}
