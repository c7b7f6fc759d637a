/*
 * Shows a topmost tool window of fixed-size icon buttons laid out in a grid, and each button runs
 * the UI command named by its label. ButtonPlacer tracks the next free cell, filling rows left to
 * right and wrapping. Plain buttons go straight onto the form. Radio buttons go into the
 * RadioPanel made by the latest AddRadioGroup call, so that call must come first. Two forms can be
 * chained through Toolbar as parent and child, and showing, hiding or closing one also acts on the
 * other.
 */
using System;
using System.Windows.Forms;
using SolidWorks.Interop.swconst;
using System.Drawing;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using SolidWorksImporter;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using VariantSize = ActiproSoftware.Windows.Controls.Ribbon.Controls.VariantSize;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace SolidWorksImporter
{
    public class ContextMenuForm : Form
    {
        /// <summary>
        /// Hands out top-left positions for successive buttons: read NextValidX and NextValidY,
        /// place the button, then call UpdatePlacement. Both start at m_iconSpacing, the margin.
        /// </summary>
        public class ButtonPlacer
        {
            public int NextValidX { get; private set; }
            public int NextValidY { get; private set; }
            private int m_row;
            private ContextMenuForm m_form;

            public ButtonPlacer(ContextMenuForm form)
            {
                m_form = form;
                NextValidX = m_form.m_iconSpacing;
                NextValidY = m_form.m_iconSpacing;
            }

            public void UpdatePlacement()
            {
                // Wraps once X has reached the last cell that still fits. Example with 7 columns:
                // the width is 7*(2+38)+2*2 = 284, so the limit is 284-38-4 = 242. X runs 2, 42,
                // ..., 242, and the call made at 242 starts a new row, giving seven buttons per
                // row.
                if (NextValidX >= m_form.Width - m_form.m_iconSize - 2 * m_form.m_iconSpacing)
                {
                    // Set below zero so that the step that follows lands on the left margin: -38 +
                    // 38 + 2 = 2.
                    NextValidX = -m_form.m_iconSize;
                    m_row++;
                }
                NextValidX += m_form.m_iconSize + m_form.m_iconSpacing;

                // Y comes from the row alone, e.g. row 1 gives 1*(38+2)+2 = 42.
                NextValidY = m_row * (m_form.m_iconSize + m_form.m_iconSpacing) + m_form.m_iconSpacing;
            }
        }

        private delegate void CloseMenu();
        private delegate void HideMenu();

        private ButtonPlacer placer;
        private int m_iconSize;
        private int m_numIconsPerRow = 7;
        private int m_numIconsPerColumn = 2;
        private int m_iconSpacing = 2;
        /// <summary>
        /// Starts true, so HideForm on a form that was never shown does nothing. It also stops the
        /// parent and child HideForm calls from bouncing back and forth.
        /// </summary>
        private bool m_hidden = true;
        private RadioPanel m_currentRadioGroup;
        private ContextMenuForm m_parent;
        private ContextMenuForm m_child;
        /// <summary>
        /// The setter points the child's m_parent back here, which ShowForm, HideForm and CloseForm
        /// rely on.
        /// </summary>
        public ContextMenuForm Toolbar
        {
            get { return m_child; }
            set
            {
                m_child = value;
                if (m_child != null)
                    m_child.m_parent = this;
            }
        }

        public ContextMenuForm(VariantSize size, int rows, int columns)
        {
            m_numIconsPerRow = columns;
            m_numIconsPerColumn = rows;

            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;

            BackColor = Color.FromArgb(255, 241, 241, 246);
            // The placer reads m_iconSpacing now but reads m_iconSize only when placing, so
            // creating it before m_iconSize is set does no harm.
            placer = new ButtonPlacer(this);
            m_iconSize = 38;

            // The size follows from the grid: 7 columns and 2 rows give a width of 7*40+4 = 284
            // and a height of 2*40+4 = 84.
            int width = m_numIconsPerRow * (m_iconSpacing + m_iconSize) + m_iconSpacing * 2;
            int height = m_numIconsPerColumn * (m_iconSpacing + m_iconSize) + m_iconSpacing * 2;
            Width = width;
            Height = height;

            TopMost = true;

            // Manual start means the Location set in ShowForm and ShowFormAt is used as given.
            StartPosition = FormStartPosition.Manual;
        }

        public void AddButton(RibbonCommand command, string toolTip = "", ImageSource icon = null)
        {
            InitButton(new Button(),
                command,
                toolTip,
                icon);
        }

        /// <summary>
        /// Each Close is run through Invoke when called off the owning thread. The neighbours get
        /// Close rather than CloseForm, so only one link in each direction is closed.
        /// </summary>
        public void CloseForm()
        {
            if (InvokeRequired)
            {
                CloseMenu closeMenu = new CloseMenu(Close);
                Invoke(closeMenu);
            }
            else
                Close();

            if (m_parent != null)
            {
                if (m_parent.InvokeRequired)
                {
                    CloseMenu closeMenu = new CloseMenu(m_parent.Close);
                    m_parent.Invoke(closeMenu);
                }
                else
                    m_parent.Close();
            }

            if (m_child != null)
            {
                if (m_child.InvokeRequired)
                {
                    CloseMenu closeMenu = new CloseMenu(m_child.Close);
                    m_child.Invoke(closeMenu);
                }
                else
                    m_child.Close();
            }
        }

        public void HideForm()
        {
            if (m_hidden) return;

            // Set before the neighbours are hidden, so that when they call back into this form's
            // HideForm it returns at once.
            m_hidden = true;

            if (InvokeRequired)
            {
                HideMenu hideMenu = new HideMenu(Hide);
                Invoke(hideMenu);
            }
            else
                Hide();

            if (m_parent != null)
            {
                if (m_parent.InvokeRequired)
                {
                    HideMenu hideMenu = new HideMenu(m_parent.HideForm);
                    Invoke(hideMenu);
                }
                else
                    m_parent.HideForm();
            }

            if (m_child != null)
            {
                if (m_child.InvokeRequired)
                {
                    HideMenu hideMenu = new HideMenu(m_child.HideForm);
                    Invoke(hideMenu);
                }
                else
                    m_child.HideForm();
            }
        }

        public void ShowForm(int xOffset, int yOffset)
        {
            SwUICallback.POINT cursorPos;
            SwUICallback.GetCursorPos(out cursorPos);
            int x = cursorPos.X + xOffset;
            int y = cursorPos.Y + yOffset;


            if (SubdivisionEditor.Addin.ActiveModDoc != null)
            {
                var frame = (SolidWorks.Interop.sldworks.Frame)SubdivisionEditor.Addin.SwApp.Frame();
                if (frame != null)
                {
                    int w = Screen.FromHandle((IntPtr)frame.GetHWndx64()).Bounds.Right;

                    // Keeps the form on the screen that holds the SolidWorks frame, e.g. with a
                    // right edge of 1920 and a width of 284, x = 1800 becomes 1636. Nothing is
                    // clamped without an active document or frame.
                    if (x + Width > w)
                        x = w - Width;
                }
            }

            // A top form with a child is lifted by its height plus half an icon, so the child,
            // placed that far below it, starts at the cursor point: 84 + 19 = 103.
            if (m_parent == null && m_child != null)
            {
                y -= (Height + m_iconSize / 2);
                yOffset -= (Height + m_iconSize / 2);
            }

            Location = new Point(x, y);

            this.SuspendLayout();

            Show();

            this.BringToFront();

            m_hidden = false;

            if (m_child != null)
            {
                m_child.ShowFormAt(x, y + Height + m_iconSize / 2);
            }

            this.ResumeLayout();
        }

        /// <summary>
        /// Works like ShowForm but at a given screen point instead of the cursor. ShowForm uses it
        /// to place the chained child.
        /// </summary>
        public void ShowFormAt(int x, int y)
        {
            if (SubdivisionEditor.Addin.ActiveModDoc != null)
            {
                var frame = (SolidWorks.Interop.sldworks.Frame)SubdivisionEditor.Addin.SwApp.Frame();
                if (frame != null)
                {
                    int w = Screen.FromHandle((IntPtr)frame.GetHWndx64()).Bounds.Right;

                    if (x + Width > w)
                        x = w - Width;
                }
            }

            if (m_parent == null && m_child != null)
                y -= Height + m_iconSize / 2;

            Location = new Point(x, y);
            Show();

            m_hidden = false;

            if (m_child != null)
            {
                m_child.ShowFormAt(x, y + Height + m_iconSize / 2);
            }
        }
        private void InitButton(ButtonBase button,
            RibbonCommand command,
            string toolTip = "",
            ImageSource iconSource = null)
        {
            // Hides the whole chain first, then runs the command, connects duplicate UI and
            // redraws the editor.
            button.Click += (sender, e) =>
            {
                HideForm();

                UICallback.ExecuteUICommand(command.Label);
                UICallback.ConnectDuplicateUI(command.Label);
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            };

            // Only BitmapImage sources are converted. Any other source type, or a failed
            // conversion, leaves the button without an image.
            var source = iconSource ?? command.ImageSourceLarge;
            if (source is System.Windows.Media.Imaging.BitmapImage)
            {
                var bitmapSource = source as System.Windows.Media.Imaging.BitmapImage;
                try
                {
                    button.Image = SwUtilities.ToWinFormsBitmapFromBitmapSource(bitmapSource);
                }
                catch (Exception) { }
            }

            button.ImageAlign = ContentAlignment.MiddleCenter;

            // UpdateControls reads this name back as the command label to ask whether the command
            // can run.
            button.Name = command.Label;

            IwToolTip toolTipObj = new IwToolTip();
            // An empty toolTip argument falls back to the tooltip registered for the command.
            if (toolTip == "")
                toolTipObj.SetToolTip(button, UICallback.GetCommandTooltip(command.Label));
            else
                toolTipObj.SetToolTip(button, toolTip);
            button.UseVisualStyleBackColor = true;

            button.Width = m_iconSize;
            button.Height = m_iconSize;

            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            // A zero-alpha, zero-width border keeps the button borderless until MouseEnter draws
            // one black pixel.
            button.FlatAppearance.BorderColor = Color.FromArgb(0, 255, 255, 255);

            button.MouseEnter += (sender, e) =>
            {
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Color.FromArgb(255, 0, 0, 0);
                Focus();
            };

            button.MouseLeave += (sender, e) =>
            {
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.BorderColor = Color.FromArgb(0, 255, 255, 255);
            };
            button.Padding = Padding.Empty;
            button.UseVisualStyleBackColor = false;
            button.TabStop = false;
            button.Enabled = UICallback.CanExecuteUICommand(command.Label);
            if (button is RadioButton)
            {
                // Radio buttons use the panel's own placer, which gives positions relative to the
                // panel. Subtracting the margin puts the first radio button at (0, 0).
                button.Location = new Point(m_currentRadioGroup.Placer.NextValidX - m_iconSpacing, m_currentRadioGroup.Placer.NextValidY - m_iconSpacing);
                m_currentRadioGroup.Placer.UpdatePlacement();
                // The panel is created with zero width and grows by one cell for each radio
                // button.
                m_currentRadioGroup.Width += m_iconSpacing + m_iconSize;
                m_currentRadioGroup.Controls.Add(button);
            }
            else
            {
                button.Location = new Point(placer.NextValidX, placer.NextValidY);
                this.Controls.Add(button);
            }
            // The form's placer advances for radio buttons too, so the next plain button or group
            // starts after the cells the panel covers.
            placer.UpdatePlacement();
        }

        public class RadioPanel : Panel
        {
            public ButtonPlacer Placer { get; private set; }

            public RadioPanel(ContextMenuForm form)
            {
                Placer = new ButtonPlacer(form);
            }
        }



        public void AddRadioGroup()
        {
            m_currentRadioGroup = new RadioPanel(this);
            m_currentRadioGroup.Location = new Point(placer.NextValidX, placer.NextValidY);
            m_currentRadioGroup.Width = 0;
            // One row tall: 84/2 - 2 = 40 with integer division.
            m_currentRadioGroup.Height = Height / m_numIconsPerColumn - m_iconSpacing;
            Controls.Add(m_currentRadioGroup);
        }

        public void AddRadioButton(RibbonCommand command, bool isChecked = false, ImageSource iconSource = null)
        {
            RadioButton button = new RadioButton();
            // Makes the radio button look like an icon toggle. Radio buttons that share the panel
            // uncheck each other, so the group acts as one choice.
            button.Appearance = Appearance.Button;
            button.FlatAppearance.CheckedBackColor = Color.FromArgb(255, 211, 211, 216);
            if (isChecked)
                button.Checked = isChecked;

            InitButton(button, command, "", iconSource);
        }

        /// <summary>
        /// Re-queries each direct child button by its Name, so enabled states can be refreshed
        /// after creation.
        /// </summary>
        public void UpdateControls()
        {
            for (int i = 0; i < Controls.Count; i++)
            {
                var control = Controls[i];
                if (control is ButtonBase)
                {
                    control.Enabled = UICallback.CanExecuteUICommand(control.Name);
                }
            }
        }
    }
}
