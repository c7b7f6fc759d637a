/*
 * Turns a horizontal left-button drag into stepwise changes of an attached UnitsTextBox's value,
 * and draws a shaded dial with tick lines. A press records the pointer X and sets the step width
 * in pixels to the control's height. Each mouse move while the button is held converts the
 * distance travelled into whole steps and calls IncreaseValue or DecreaseValue with DialIncrement
 * times that count. Releasing the button or leaving the control ends the drag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolidWorksImporter
{
    public class Slider : UserControl
    {
        /// <summary>
        /// Changes by one per qualifying mouse-move event, however many steps that event applies;
        /// only OnPaint reads it, to slide the tick lines.
        /// </summary>
        int m_dialPos = 0;
        int m_dialTickSpacing = 7;
        bool m_leftDown = false;
        /// <summary>
        /// The value 5 holds only until the first left press, which replaces it with the current
        /// Height.
        /// </summary>
        int m_pixelsToIncrement = 5;
        int m_lastMouseX;
        UnitsTextBox m_textBox;
        private System.ComponentModel.IContainer components;
        public int DialIncrement { get; set; }

        public Slider(UnitsTextBox textBox)
        {
            this.DialIncrement = 1;
            this.InitializeComponent();
            m_textBox = textBox;
            MouseMove += new MouseEventHandler(this.Slider_MouseMove);
            MouseDown += new MouseEventHandler(this.Slider_MouseDown);
            MouseUp += new MouseEventHandler(this.Slider_MouseUp);
            MouseLeave += new EventHandler(this.Slider_MouseLeave);
            AutoScaleMode = AutoScaleMode.Font;
            Font = SwUtilities.GetDialogFont();

            // Sized to a quarter of the text box width and 4 pixels shorter than it, then placed 2
            // pixels down from its parent's top.
            var ratio = textBox.Height - 4;
            Size = new Size(textBox.Width / 4, (int)ratio);
            Location = new Point(0, 2);
        }

        void Slider_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                m_leftDown = false;
            }
        }

        void Slider_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                m_pixelsToIncrement = this.Height;
                m_lastMouseX = e.X;
                m_leftDown = true;
            }
        }

        void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_leftDown)
            {

                // Example with Height 20 and m_lastMouseX 10: e.X 55 passes 30, pixelsMoved is 45
                // / 20 = 2, the value rises by 2 × DialIncrement, and m_lastMouseX becomes 50.
                if (e.X > (m_lastMouseX + m_pixelsToIncrement))
                {
                    ++m_dialPos;
                    int pixelsMoved = (int)((e.X - m_lastMouseX) / m_pixelsToIncrement);
                    m_textBox.IncreaseValue(DialIncrement * pixelsMoved);
                    // Advancing by whole steps only keeps the leftover 5 pixels counting toward
                    // the next step.
                    m_lastMouseX += pixelsMoved * m_pixelsToIncrement;
                }
                if (e.X < (m_lastMouseX - m_pixelsToIncrement))
                {
                    --m_dialPos;
                    int pixelsMoved = (int)((m_lastMouseX - e.X) / m_pixelsToIncrement);
                    m_textBox.DecreaseValue(DialIncrement * pixelsMoved);
                    m_lastMouseX -= pixelsMoved * m_pixelsToIncrement;
                }
                Invalidate();
            }
        }

        void Slider_MouseLeave(object sender, System.EventArgs e)
        {
            if (m_leftDown)
            {
                m_leftDown = false;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (e.Graphics != null)
            {
                e.Graphics.Clear(BackColor);
            }


            Pen blackPen = new Pen(Color.Black, 1);
            Rectangle rec = new Rectangle(0, 0, Width - 1, Height);
            LinearGradientBrush brush = new LinearGradientBrush(rec, Color.DarkGray, Color.White, 0.0f);
            brush.SetBlendTriangularShape(0.5f, 1.0f);
            e.Graphics.FillRectangle(brush, rec);
            e.Graphics.DrawRectangle(blackPen, 0, 0, Width - 1, Height - 1);
            // C# remainder keeps the sign, so a negative m_dialPos shifts the ticks left.
            int tickRulesRemainder = m_dialPos % m_dialTickSpacing;
            for (int x = 0; x < Width - 1; x += m_dialTickSpacing)
            {
                int drawXPos = x + tickRulesRemainder;
                e.Graphics.DrawLine(blackPen, new Point(drawXPos, 0), new Point(drawXPos, Height));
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
