/*
 * Shows license text in a fixed, read-only tool window that closes on OK. The constructor builds
 * the controls, then fills the text box from a string resource, and then moves the window beside
 * the feature manager in the host's main frame. Manual start position keeps that Left and Top.
 */
using System;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorksImporter
{
    public class LicenseAgreement : Form
    {
        private System.ComponentModel.IContainer  components;
        private Button  okButton;
        private TextBox  licenseText;

        public LicenseAgreement()
        {
            InitializeComponent();
            LoadEULA();

            PlaceWindow();
        }

        /// <summary>
        /// Place the license agreement window inside the main frame, next to the feature manager
        /// </summary>
        void PlaceWindow()
        {
            // Without the add-in instance there is no frame to measure, so the window keeps its
            // default location.
            if (SubdivisionEditor.Addin != null)
            {
                try
                {
                    ModelDoc2 doc = SubdivisionEditor.Addin.ActiveModDoc;
                    Frame frame = SubdivisionEditor.Addin.SwApp.Frame();

                    if (frame != null)
                    {
                        // The numeric frame handle is wrapped so GetWindowRect can read the
                        // frame's screen rectangle.
                        IntPtr ptrWnd = new IntPtr(frame.GetHWndx64());
                        SwUICallback.RECT rect;
                        SwUICallback.GetWindowRect(new System.Runtime.InteropServices.HandleRef(SubdivisionEditor.Addin.SubDEditor, ptrWnd), out rect);

                        int y = rect.Top;
                        int x = rect.Left + 15;
                        int yOffset = y;

                        if (doc != null)
                        {
                            // The pane width shifts both coordinates. With the frame at (100, 50)
                            // and width 250, the window goes to Left 365, Top 300.
                            int width = doc.GetFeatureManagerWidth();
                            x += width;
                            yOffset += width;
                        }
                        else
                        {
                            // With no document there are only fixed offsets, so a frame at (100,
                            // 50) gives Left 130, Top 85.
                            x += 15;
                            yOffset += 35;
                        }

                        Left = x;
                        Top = yOffset;
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Display the license agreement
        /// </summary>
        public void LoadEULA()
        {
            string eulaStr = Resources.Strings.EULA.EULA_String;
            licenseText.Text = eulaStr;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        #region code required to initialize the form
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are released only on explicit disposal, but base.Dispose runs in every
            // case.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.okButton = new System.Windows.Forms.Button();
            this.licenseText = new System.Windows.Forms.TextBox();
            this.SuspendLayout();

            this.Font = SolidWorksImporter.SwUtilities.GetDialogFont();

            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(371, 326);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(93, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);

            // 
            // licenseText
            // 
            this.licenseText.Location = new System.Drawing.Point(12, 12);
            this.licenseText.Multiline = true;
            this.licenseText.Name = "licenseText";
            this.licenseText.ReadOnly = true;
            this.licenseText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.licenseText.Size = new System.Drawing.Size(452, 300);
            this.licenseText.TabIndex = 2;

            //
            // LicenseAgreement
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6, 13);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(476, 361);
            this.Controls.Add(licenseText);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "LicenseAgreement";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "quadaTro License Agreement";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
