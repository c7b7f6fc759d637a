/*
 * Asks the user for a network license directory and returns the choice through SelectedPath when
 * the dialog result is OK. The constructor preloads the last stored path from
 * NodeLockedLicenseSettings.StoredLicenseData. OK either clears that stored value when the box is
 * empty, or checks that the directory exists and then stores it. The text box uses the
 * two-backslash text in gray as a placeholder: the Enter and Click handlers clear it, and a
 * handler restores it when the box is left empty. Every settings access sits in an empty catch, so
 * a failure there never stops the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Licensing;

namespace Teltazo.LicenseInterface
{
    public class NetworkLicenseBrowseForm : System.Windows.Forms.Form
    {
        // --------------------------------------------------------------------------
        // Member variables
        // --------------------------------------------------------------------------
        private string selectedPath;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox pathTextbox;
        private System.Windows.Forms.Button browseBtn;
        private System.Windows.Forms.Button okBtn;
        private System.Windows.Forms.ErrorProvider errProvider;
        private System.Windows.Forms.Button btnCncl;
        private System.Windows.Forms.Label errMessageLbl;

        // --------------------------------------------------------------------------
        // Construction
        // --------------------------------------------------------------------------
        public NetworkLicenseBrowseForm()
        {
            // Starts empty, so a dialog cancelled before OK leaves SelectedPath as "".
            selectedPath = "";

            this.InitializeComponent();

            // Any exception while reading the stored setting is ignored, leaving the gray
            // placeholder in place.
            try
            {
                //Retrieve last shared directory path, if exist use it as default
                string strPath = NodeLockedLicenseSettings.StoredLicenseData;

                // Null keeps the placeholder. A non-empty stored path is shown in black with focus
                // moved to OK, so Enter accepts it at once.
                if (strPath != null)
                {
                    this.pathTextbox.Text = strPath;

                    if (!String.IsNullOrEmpty(this.pathTextbox.Text))
                    {
                        this.pathTextbox.ForeColor = System.Drawing.Color.Black;
                        this.okBtn.Focus();
                    }
                }
            }
            catch
            {
            }
        }


        // --------------------------------------------------------------------------
        // Methods
        // --------------------------------------------------------------------------
		public string SelectedPath
		{
			// Holds the path accepted by OK, or "" when the box was emptied; the setter lets a
			// caller seed it.
			get { return selectedPath; }
			set { selectedPath = value; }
		}

        // --------------------------------------------------------------------------
        // Event handlers
        // --------------------------------------------------------------------------
        private void OkBtn_Clicked(object sender, System.EventArgs e)
        {
            // An empty box is accepted as a choice: SelectedPath becomes "" and the stored path is
            // cleared to null. The gray placeholder text is not empty, so it falls through to the
            // directory check below.
            if (this.pathTextbox.Text != null)
            {
                if (this.pathTextbox.Text.Length == 0)
                {
                    this.selectedPath = this.pathTextbox.Text;

                    try
                    {
                        // Clearing the stored setting is best effort; a failure still returns OK.
                        NodeLockedLicenseSettings.StoredLicenseData = null;
                    }
                    catch
                    {
                    }

                    this.DialogResult = System.Windows.Forms.DialogResult.OK;
                    this.Close();
                    return;
                }
            }

            // Otherwise, first check to see that it does contain a valid directory.
            if (!System.IO.Directory.Exists(this.pathTextbox.Text))
            {
                // Directory.Exists is false for a missing path and also for a path the process may
                // not read. The error icon and label are shown, and the dialog stays open.
                errProvider.SetError(this.pathTextbox, "Invalid network license directory specified");
                this.errMessageLbl.Visible = true;
                return;
            }

            // Only a path that exists reaches here; it is kept for SelectedPath and stored as the
            // default for the next time the dialog opens.
            selectedPath = this.pathTextbox.Text;

            try
            {
                NodeLockedLicenseSettings.StoredLicenseData = this.selectedPath;
            }
            catch
            {
            }

            // Otherwise return with valid directory selection
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();

        }

        /// <summary>
        /// Clears any error display, then shows a folder picker. Only an OK result replaces the box
        /// text, which is shown in black with focus on OK; cancelling the picker leaves the text as
        /// it was.
        /// </summary>
        private void browseBtn_Clicked(object sender, System.EventArgs e)
        {
            errProvider.Clear();

            this.errMessageLbl.Visible = false;

            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
 
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.pathTextbox.Text = dlg.SelectedPath;
                this.pathTextbox.ForeColor = System.Drawing.Color.Black;
                this.okBtn.Focus();
            }

        }

        /// <summary>
        /// A click on the box hides the error marks and clears the placeholder so typing starts
        /// from an empty box.
        /// </summary>
        private void pathTextbox_Click(object sender, System.EventArgs e)
        {

            errProvider.Clear();

            this.errMessageLbl.Visible = false;


            if (this.pathTextbox.Text == "\\\\")
            {
                this.pathTextbox.Text = "";
                this.pathTextbox.ForeColor = System.Drawing.Color.Black;
            }
        }


        /// <summary>
        /// Hooked to the form's Click event, not to the text box. It puts the gray placeholder back
        /// when the box is empty, and moves focus to the browse button if the box still has it.
        /// </summary>
        private void pathTextbox_LostFocus(object sender, System.EventArgs e)
        {
            if (this.pathTextbox.Text == "")
            {
                this.pathTextbox.Text = "\\\\";
                this.pathTextbox.ForeColor = Color.DarkGray;

                if (pathTextbox.Focused)
                    browseBtn.Focus();
            }
        }

        /// <summary>
        /// Clears the placeholder when the box gets focus by keyboard, matching the Click handler.
        /// </summary>
        private void pathTextbox_Enter(object sender, System.EventArgs e)
        {
            if (this.pathTextbox.Text == "\\\\")
            {
                this.pathTextbox.Text = "";
                this.pathTextbox.ForeColor = System.Drawing.Color.Black;
            }
        }
        
        /// <summary>
        /// Disposes the container, which holds the ErrorProvider, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        // --------------------------------------------------------------------------
        // Deprecated managed component methods
        // --------------------------------------------------------------------------
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pathTextbox = new System.Windows.Forms.TextBox();
            this.browseBtn = new System.Windows.Forms.Button();
            this.okBtn = new System.Windows.Forms.Button();
            this.errProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.btnCncl = new System.Windows.Forms.Button();
            this.errMessageLbl = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.errProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // PathTextbox
            // 
            this.pathTextbox.ForeColor = System.Drawing.Color.DarkGray;
            this.pathTextbox.Location = new System.Drawing.Point(46, 35);
            this.pathTextbox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.pathTextbox.Name = "PathTextbox";
            this.pathTextbox.Size = new System.Drawing.Size(457, 26);
            this.pathTextbox.TabIndex = 1;
            this.pathTextbox.Text = "\\\\";
            this.pathTextbox.Click += new System.EventHandler(this.pathTextbox_Click);
            this.pathTextbox.Enter += new System.EventHandler(this.pathTextbox_Enter);
            // 
            // BrowseBtn
            // 
            this.browseBtn.Location = new System.Drawing.Point(544, 34);
            this.browseBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.browseBtn.Name = "BrowseBtn";
            this.browseBtn.Size = new System.Drawing.Size(36, 31);
            this.browseBtn.TabIndex = 0;
            this.browseBtn.Text = "...";
            this.browseBtn.UseVisualStyleBackColor = true;
            this.browseBtn.Click += new System.EventHandler(this.browseBtn_Clicked);
            // 
            // OkBtn
            // 
            this.okBtn.Location = new System.Drawing.Point(183, 108);
            this.okBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.okBtn.Name = "OkBtn";
            this.okBtn.Size = new System.Drawing.Size(112, 35);
            this.okBtn.TabIndex = 2;
            this.okBtn.Text = "&OK";
            this.okBtn.UseVisualStyleBackColor = true;
            this.okBtn.Click += new System.EventHandler(this.OkBtn_Clicked);
            // 
            // errProvider
            // 
            this.errProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.AlwaysBlink;
            this.errProvider.ContainerControl = this;
            // 
            // BtnCncl
            // 
            this.btnCncl.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCncl.Location = new System.Drawing.Point(304, 108);
            this.btnCncl.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnCncl.Name = "btnCncl";
            this.btnCncl.Size = new System.Drawing.Size(112, 35);
            this.btnCncl.TabIndex = 3;
            this.btnCncl.Text = "&Cancel";
            this.btnCncl.UseVisualStyleBackColor = true;
            // 
            // errMessageLbl
            // 
            this.errMessageLbl.AutoSize = true;
            this.errMessageLbl.Location = new System.Drawing.Point(190, 71);
            this.errMessageLbl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.errMessageLbl.Name = "errMessageLbl";
            this.errMessageLbl.Size = new System.Drawing.Size(306, 20);
            this.errMessageLbl.TabIndex = 4;
            this.errMessageLbl.Text = "Invalid network license directory specified";
            this.errMessageLbl.Visible = false;
            // 
            // NetworkLicenseBrowseForm
            // 
            this.AcceptButton = this.okBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCncl;
            this.ClientSize = new System.Drawing.Size(618, 194);
            this.ControlBox = false;
            this.Controls.Add(this.errMessageLbl);
            this.Controls.Add(this.btnCncl);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.browseBtn);
            this.Controls.Add(this.pathTextbox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkLicenseBrowseForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Where is this license?";
            this.Click += new System.EventHandler(this.pathTextbox_LostFocus);
            ((System.ComponentModel.ISupportInitialize)(this.errProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
