/*
 * Provides a base tool-window form that floats above the SolidWorks model view, optionally paired
 * with a checkbox that mirrors whether it is shown. Both constructors apply the common styling
 * through Init, and one of them also fixes a starting position. ShowForm places the window beside
 * the FeatureManager on its first show, makes the model view window its owner, then runs the
 * InitializeOnShow hook. HideForm resets the window's entry in the editor's location map to
 * (-1,-1), redraws the editor and unchecks the linked checkbox. A user close is cancelled and
 * turned into a hide, so the same instance can be shown again.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using SolidWorks.Interop.sldworks;
using SolidWorksTools;
using SolidWorksTools.File;

namespace SolidWorksImporter
{
    public class FloatingWindow : Form
    {
        private const int GWL_STYLE = -16;
        private const uint WS_POPUP = 0x80000000u;
        private const uint WS_CHILD = 0x40000000;

        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);

        /// <summary>
        /// Set to true by ShowForm and false by HideForm; it starts from the linked checkbox's
        /// Checked state, or false when there is no checkbox.
        /// </summary>
        public bool IsShown { get; private set; }

        /// <summary>
        /// May be null; when present it is unchecked on every hide or close so the UI toggle stays
        /// in step with the window.
        /// </summary>
        private CheckBox m_toggleCheck;

        /// <summary>
        /// While false, ShowForm computes a default position from the SolidWorks frame and then
        /// sets this to true, so later shows keep the current location.
        /// </summary>
        private bool m_positionSet;

        /// <summary>
        /// Important for Changing Window On Resize -- creates FW in default top-left position
        /// </summary>
        public FloatingWindow(CheckBox linkedUIToggle)
        {
            // The position is left unset, so the first ShowForm computes it.
            Init(linkedUIToggle);
            m_positionSet = false;
        }

        /// <summary>
        /// Creates Floating Window With Initial User-Specified Position 
        /// </summary>
        public FloatingWindow(CheckBox linkedUIToggle, int left, int top)
        {
            Init(linkedUIToggle);
            // These coordinates are kept because Init sets StartPosition to Manual, and marking
            // the position as set stops ShowForm from replacing them.
            Left = left;
            Top = top;
            m_positionSet = true;
        }

        private void Init(CheckBox checkbox)
        {            
            m_toggleCheck = checkbox;
            // Without a linked checkbox the window starts out as not shown.
            if (checkbox != null)
            {
                IsShown = checkbox.Checked;
            }
            else
            {
                IsShown = false;
            }

            Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            // Font autoscaling uses a 6x13 base, which fits the Tahoma 8.25pt font set above.
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = SubdivisionEditor.Addin.backColor;

            // A fixed tool window that stays on top, with no icon, placed only by the Left/Top
            // values.
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
        }


        public void ShowDialogAsSWChild()
        {
            // Stays false unless an add-in, an active document and a model view all exist;
            // otherwise an unowned modal dialog is shown instead.
            bool showedSomething = false;

            if (SubdivisionEditor.Addin != null)
            {
                var modelDoc = SubdivisionEditor.Addin.ActiveModDoc;
                if (modelDoc != null)
                {
                    ModelView modelView = modelDoc.GetFirstModelView();
                    if (modelView != null)
                    {
                        IntPtr modelViewHWND = (IntPtr)modelView.GetViewHWndx64();
                        showedSomething = true;
                        ShowDialog(Control.FromHandle(modelViewHWND));
                    }
                }
            }

            if (!showedSomething)
            {
                ShowDialog();
            }
        }

        public void ShowForm()
        {            
            if (SubdivisionEditor.Addin != null)
            {
                try
                {
                    var modelDoc = SubdivisionEditor.Addin.ActiveModDoc;

                    // An active assembly, when one casts to ModelDoc2, takes precedence over the
                    // add-in's active document.
                    var assemblyDoc = SwUtilities.GetActiveAssembly();
                    if (assemblyDoc != null)
                    {
                        modelDoc = assemblyDoc as ModelDoc2;
                    }

                    if (modelDoc != null)
                    {
                        if (!m_positionSet)
                        {
                            Frame frameObject = SubdivisionEditor.Addin.SwApp.Frame();
                            if (frameObject != null)
                            {
                                var mainSwAppHandle = (IntPtr)frameObject.GetHWndx64();

                                SwUICallback.RECT mainSwRect;
                                SwUICallback.GetWindowRect(new HandleRef(SubdivisionEditor.Addin.SubDEditor, mainSwAppHandle), out mainSwRect);

                                //Position relative to SW FeatureManager
                                int leftFM = mainSwRect.Left;   //left-boundary of SW Window
                                int topFM = mainSwRect.Top;     //top-boundary of SW Window (includes Command Manager)
                                // Example: frame at left 100, top 50 with a FeatureManager width
                                // of 250 gives x = 100 + 250 + 15 = 365 and y = 50 + 250 = 300;
                                // the vertical offset also uses the width.
                                int widthFM = modelDoc.GetFeatureManagerWidth();//important for custom top level manager to exclude width                                                            
                                int x = leftFM + widthFM + 15;
                                int y = topFM + widthFM;

                                Left = x;
                                Top = y;
                                m_positionSet = true;
                            }
                        }

                        ModelView modelView = modelDoc.GetFirstModelView();
                        if (modelView != null)
                        {                       
                            // The model view window, looked up through Control.FromHandle, is
                            // passed as the owner of this modeless window.
                            Show(Control.FromHandle((IntPtr)modelView.GetViewHWndx64()));
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // Reached whether or not the form was actually shown above.
            InitializeOnShow();
            IsShown = true;
        }

        /// <summary>
        /// Override point for subclasses to refresh their content; ShowForm calls it after showing
        /// the window.
        /// </summary>
        public virtual void InitializeOnShow()
        {

        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Writes the (-1,-1) location without first checking for the key, unlike HideForm.
            SubdivisionEditor.Addin.SubDEditor.FloatingWindowToLocationMap[this] = new System.Drawing.Point(-1, -1);

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Passing false keeps the window's remembered location in the editor's map.
        /// </summary>
        public virtual void HideForm(bool setLocationDefault=true)
        {
            Hide();
            IsShown = false;

            if (setLocationDefault)
            {
                if(SubdivisionEditor.Addin.SubDEditor != null && SubdivisionEditor.Addin.SubDEditor.FloatingWindowToLocationMap.ContainsKey(this))
                    SubdivisionEditor.Addin.SubDEditor.FloatingWindowToLocationMap[this] = new System.Drawing.Point(-1, -1);
            }

            if (SubdivisionEditor.Addin.SubDEditor != null)
            {
                // Redraws the editor after the tool window goes away.
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }

            //inform form that it got closed
            if (m_toggleCheck != null)
            {
                m_toggleCheck.Checked = false;
            }
        }

        public void OnClose()
        {

        }

        /// <summary>
        /// Toggle Form Visibility
        /// </summary>
        /// <param name="showForm"></param>
        public void ChangeFormVisibility(bool showForm)
        {
            // Routes a checkbox-style toggle to ShowForm or HideForm, so IsShown and the
            // positioning logic are applied.
            if (showForm)
            {
                ShowForm();
            }
            else
            {
                HideForm();
            }
        }

        /// <summary>
        /// Enables Buttons / Radios 
        /// </summary>
        /// <param name="enable"></param>
        public virtual void EnableControls(bool enable)
        {
            // Only direct child controls are changed; controls nested in a container are disabled
            // along with that container.
            Control.ControlCollection _controlCollection = Controls;
            int _numCtrls = _controlCollection.Count;
            for (int i = 0; i < _numCtrls; i++)
            {
                _controlCollection[i].Enabled = enable;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            //inform form that it got closed
            if (m_toggleCheck != null)
            {
                m_toggleCheck.Checked = false;
            }


            // HideForm also unchecks the toggle and resets the location, and cancelling the close
            // afterwards keeps the form alive so it can be reshown.
            HideForm(true);

            //user hit close from form

            e.Cancel = true;//hide insteaad of closing since it permenantly disposes of the form
        }


    }
}
