/*
 * Runs offline license activation as a modal dialog. The user enters a numeric license ID and a
 * masked host ID. The generate step asks the license object for a request string, shows it
 * read-only, and unlocks the copy, paste, manual and content controls. License text pasted into
 * the lower box enables the activate step, which passes the text to the license object. When the
 * processed content reports that it needs server activation, the session code is reset, the main
 * form reloads its license file, and the dialog closes.
 */
using System;
using System.Windows.Forms;
using Teltazo.LicenseInterface;

namespace Teltazo.LicenseInterface
{
    public class ManualActivationForm : System.Windows.Forms.Form
    {

        /// <summary>
        /// Owner form; its license file is reloaded in the activation-required branch so it picks
        /// up the processed content.
        /// </summary>
        private Teltazo.LicenseInterface.MainFormROLicense mainForm;
        /// <summary>
        /// Builds the request string, processes pasted responses and holds LastError, whose text is
        /// appended to the activation warnings.
        /// </summary>
        private Teltazo.LicenseInterface.PowerSurfacingROLicense license;
       private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button activateButton;
        private System.Windows.Forms.Label hostIdLabel;
        private System.Windows.Forms.TextBox licenseIdTextBox;
        private System.Windows.Forms.TextBox licenseContentTextBox;
        private System.Windows.Forms.GroupBox licenseIdsGroupBox;
        private System.Windows.Forms.Button generateButton;
        private System.Windows.Forms.TextBox hostIdTextBox;
        private System.Windows.Forms.Label licenseIdLabel;
        private System.Windows.Forms.Button userManualButton;
        private System.Windows.Forms.GroupBox hardwareIdGroupBox;
        private System.Windows.Forms.Button copyButton;
        private System.Windows.Forms.TextBox hardwareIdTextBox;
        private System.Windows.Forms.Label manualActivationLabel;
        private System.Windows.Forms.Label licenseContentLabel;
        private System.Windows.Forms.GroupBox serverActivationGroupBox;
        private System.Windows.Forms.Button pasteButton;
        private System.Windows.Forms.Button cancelButton;


        /// <summary>
        /// The activate, generate and shown handlers all dereference the license object without a
        /// null check, so both arguments must be set.
        /// </summary>
        public ManualActivationForm(MainFormROLicense mainDialog, PowerSurfacingROLicense license)
        {
            mainForm = mainDialog;

            this.license = license;

            InitializeComponent();
        }

        private void OnActivateClick(object sender, System.EventArgs e)
        {

             string licenseContent = "";
            // The processing call runs synchronously on the UI thread, so the button and cursor
            // guard it and are restored before any message box appears.
            activateButton.Enabled = false;
            Cursor = Cursors.WaitCursor;

            // licenseContent starts empty and is filled through ref; ActivationRequired below
            // inspects this output, not the raw text box.
            bool result = license.ProcessActivateInstallationLicenseFileResponse(licenseContentTextBox.Text, ref licenseContent);

            activateButton.Enabled = true;
            Cursor = Cursors.Default;

            if(!result)
            {
                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(this,
                "There was a problem activating your license file. Please try again or contact your account manager." + Environment.NewLine + Environment.NewLine + license.LastError.ErrorString
                ,
                "WebReporter License",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }

            // Reached only when processing succeeded; the other branch shows the same warning text
            // as a failed call and leaves the form open.
            if (license.ActivationRequired(licenseContent))
            {
                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(this, "Your license requires server activation. Please contact your Application License Contact to activate your license.",
                    "WebReporter License",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

                license.ResetSessionCode();

                mainForm.LoadLicenseFile();

                Close();

            }
            else
            {

                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(this, "There was a problem activating your license file. Please try again or contact your account manager." + Environment.NewLine + Environment.NewLine + license.LastError.ErrorString
                ,
                "WebReporter License", 
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnLicenseContentTextChanged(object sender, System.EventArgs e)
        {
            // Keeps activate disabled whenever the content box is empty, including after pasting
            // from an empty clipboard.
            activateButton.Enabled = !string.IsNullOrEmpty(licenseContentTextBox.Text);
        }

        private void OnUserManualClick(object sender, System.EventArgs e)
        {
            Licensing.HelpLauncher.OpenUserManual();
        }

        private void OnCopyClick(object sender, System.EventArgs e)
        {
            // With copy set to false the data lasts only while the program runs; a busy clipboard
            // is retried up to 100 times, 10 ms apart.
            Clipboard.SetDataObject(hardwareIdTextBox.Text, false, 100, 10);
        }

        private void OnCancelClick(object sender, System.EventArgs e)
        {
            Close();
        }

        private void OnGenerateClick(object sender, System.EventArgs e)
        {
            int licenseid = 0;
            string hostid = hostIdTextBox.Text;
            string host_hash;
            // Runs before any validation, so input rejected below still clears the session code.
            license.ResetSessionCode();

            if (string.IsNullOrEmpty(licenseIdTextBox.Text))
            {
                System.Windows.Forms.DialogResult dialogResult = MessageBox.Show(this, "License id is required.", "License ID Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                licenseIdTextBox.Focus();
                return;
            }

            // The box accepts 10 characters, so "9999999999" exceeds int.MaxValue (2147483647) and
            // fails here with the "numeric" message, like non-digit text; "-5" parses and passes.
            if(!int.TryParse(licenseIdTextBox.Text, out licenseid))
            {
                System.Windows.Forms.DialogResult dialogResult = MessageBox.Show(this, "License id must be numeric.", "License ID Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                licenseIdTextBox.Focus();
                return;
            }
            
            // The host ID box masks its text and holds at most 15 characters.
            if (string.IsNullOrEmpty(hostIdTextBox.Text))
            {
                System.Windows.Forms.DialogResult dialogResult = MessageBox.Show(this, "Host ID is required.", "License ID Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                hostIdTextBox.Focus();
                return;
            }

            generateButton.Enabled = false;
            Cursor = Cursors.WaitCursor;

            host_hash = license.GetActivationInstallationLicenseFileRequest(licenseid, hostid);
            hardwareIdTextBox.Text = host_hash;

            generateButton.Enabled = true;
            Cursor = Cursors.Default;


            // These controls start disabled and are enabled nowhere else, so copying, pasting and
            // activating all require a generated request first.
            copyButton.Enabled = true;
            pasteButton.Enabled = true;
            userManualButton.Enabled = true;
            licenseContentTextBox.Enabled = true;
         }

        private void OnFormShown(object sender, System.EventArgs e)
        {
            // A positive ID already on the license is prefilled, and focus skips to the host ID as
            // the next field to fill.
            if (license.LicenseID > 0)
            {
                licenseIdTextBox.Text = license.LicenseID.ToString();
                hostIdTextBox.Focus();
            }
            else
            {
                licenseIdTextBox.Focus();
            }
        }

        private void OnPasteClick(object sender, System.EventArgs e)
        {
            // GetText yields an empty string when the clipboard holds no text, and the resulting
            // TextChanged keeps activate disabled.
            licenseContentTextBox.Text = Clipboard.GetText();
        }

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




        /// <summary>
        /// Creates and places the controls. Activate, copy, paste, manual and the content box start
        /// disabled, the host ID box masks its input, and cancel both answers the Esc key and sets
        /// a Cancel dialog result.
        /// </summary>
        private void InitializeComponent()
        {
            this.activateButton = new System.Windows.Forms.Button();
            this.hostIdLabel = new System.Windows.Forms.Label();
            this.licenseIdTextBox = new System.Windows.Forms.TextBox();
            this.licenseContentTextBox = new System.Windows.Forms.TextBox();
            this.licenseIdsGroupBox = new System.Windows.Forms.GroupBox();
            this.hostIdTextBox = new System.Windows.Forms.TextBox();
            this.licenseIdLabel = new System.Windows.Forms.Label();
            this.generateButton = new System.Windows.Forms.Button();
            this.userManualButton = new System.Windows.Forms.Button();
            this.hardwareIdGroupBox = new System.Windows.Forms.GroupBox();
            this.hardwareIdTextBox = new System.Windows.Forms.TextBox();
            this.manualActivationLabel = new System.Windows.Forms.Label();
            this.copyButton = new System.Windows.Forms.Button();
            this.licenseContentLabel = new System.Windows.Forms.Label();
            this.serverActivationGroupBox = new System.Windows.Forms.GroupBox();
            this.pasteButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.licenseIdsGroupBox.SuspendLayout();
            this.hardwareIdGroupBox.SuspendLayout();
            this.serverActivationGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // activateButton
            // 
            this.activateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.activateButton.Enabled = false;
            this.activateButton.Location = new System.Drawing.Point(302, 484);
            this.activateButton.Name = "du";
            this.activateButton.Size = new System.Drawing.Size(75, 23);
            this.activateButton.TabIndex = 8;
            this.activateButton.Text = "Activate";
            this.activateButton.UseVisualStyleBackColor = true;
            this.activateButton.Click += new System.EventHandler(this.OnActivateClick);
            // 
            // hostIdLabel
            // 
            this.hostIdLabel.AutoSize = true;
            this.hostIdLabel.Location = new System.Drawing.Point(10, 48);
            this.hostIdLabel.Name = "dv";
            this.hostIdLabel.Size = new System.Drawing.Size(56, 13);
            this.hostIdLabel.TabIndex = 2;
            this.hostIdLabel.Text = "Host ID:";
            // 
            // licenseIdTextBox
            // 
            this.licenseIdTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.licenseIdTextBox.Location = new System.Drawing.Point(72, 19);
            this.licenseIdTextBox.MaxLength = 10;
            this.licenseIdTextBox.Name = "dw";
            this.licenseIdTextBox.Size = new System.Drawing.Size(367, 20);
            this.licenseIdTextBox.TabIndex = 1;
            // 
            // licenseContentTextBox
            // 
            this.licenseContentTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.licenseContentTextBox.Enabled = false;
            this.licenseContentTextBox.Location = new System.Drawing.Point(6, 33);
            this.licenseContentTextBox.Multiline = true;
            this.licenseContentTextBox.Name = "dx";
            this.licenseContentTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.licenseContentTextBox.Size = new System.Drawing.Size(431, 124);
            this.licenseContentTextBox.TabIndex = 0;
            this.licenseContentTextBox.TextChanged += new System.EventHandler(this.OnLicenseContentTextChanged);
            // 
            // licenseIdsGroupBox
            // 
            this.licenseIdsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.licenseIdsGroupBox.Controls.Add(this.hostIdTextBox);
            this.licenseIdsGroupBox.Controls.Add(this.hostIdLabel);
            this.licenseIdsGroupBox.Controls.Add(this.licenseIdTextBox);
            this.licenseIdsGroupBox.Controls.Add(this.licenseIdLabel);
            this.licenseIdsGroupBox.Location = new System.Drawing.Point(11, 11);
            this.licenseIdsGroupBox.Name = "dy";
            this.licenseIdsGroupBox.Size = new System.Drawing.Size(445, 71);
            this.licenseIdsGroupBox.TabIndex = 0;
            this.licenseIdsGroupBox.TabStop = false;
            this.licenseIdsGroupBox.Text = "License IDs for Current Installation";
            // 
            // hostIdTextBox
            // 
            this.hostIdTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.hostIdTextBox.Location = new System.Drawing.Point(72, 45);
            this.hostIdTextBox.MaxLength = 15;
            this.hostIdTextBox.Name = "ea";
            this.hostIdTextBox.PasswordChar = '●';
            this.hostIdTextBox.Size = new System.Drawing.Size(367, 20);
            this.hostIdTextBox.TabIndex = 3;
            // 
            // licenseIdLabel
            // 
            this.licenseIdLabel.AutoSize = true;
            this.licenseIdLabel.Location = new System.Drawing.Point(5, 22);
            this.licenseIdLabel.Name = "eb";
            this.licenseIdLabel.Size = new System.Drawing.Size(61, 13);
            this.licenseIdLabel.TabIndex = 0;
            this.licenseIdLabel.Text = "License ID:";
            // 
            // generateButton
            // 
            this.generateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.generateButton.Location = new System.Drawing.Point(302, 88);
            this.generateButton.Name = "dz";
            this.generateButton.Size = new System.Drawing.Size(154, 23);
            this.generateButton.TabIndex = 1;
            this.generateButton.Text = "Generate Hardware Id";
            this.generateButton.UseVisualStyleBackColor = true;
            this.generateButton.Click += new System.EventHandler(this.OnGenerateClick);
            // 
            // userManualButton
            // 
            this.userManualButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.userManualButton.Enabled = false;
            this.userManualButton.Location = new System.Drawing.Point(302, 286);
            this.userManualButton.Name = "ec";
            this.userManualButton.Size = new System.Drawing.Size(154, 23);
            this.userManualButton.TabIndex = 5;
            this.userManualButton.Text = "User Manual";
            this.userManualButton.UseVisualStyleBackColor = true;
            this.userManualButton.Click += new System.EventHandler(this.OnUserManualClick);
            // 
            // hardwareIdGroupBox
            // 
            this.hardwareIdGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.hardwareIdGroupBox.Controls.Add(this.hardwareIdTextBox);
            this.hardwareIdGroupBox.Controls.Add(this.manualActivationLabel);
            this.hardwareIdGroupBox.Location = new System.Drawing.Point(11, 126);
            this.hardwareIdGroupBox.Name = "ed";
            this.hardwareIdGroupBox.Size = new System.Drawing.Size(445, 154);
            this.hardwareIdGroupBox.TabIndex = 3;
            this.hardwareIdGroupBox.TabStop = false;
            this.hardwareIdGroupBox.Text = "Hardware ID";
            // 
            // hardwareIdTextBox
            // 
            this.hardwareIdTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.hardwareIdTextBox.Location = new System.Drawing.Point(6, 37);
            this.hardwareIdTextBox.Multiline = true;
            this.hardwareIdTextBox.Name = "ef";
            this.hardwareIdTextBox.ReadOnly = true;
            this.hardwareIdTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.hardwareIdTextBox.Size = new System.Drawing.Size(433, 111);
            this.hardwareIdTextBox.TabIndex = 0;
            // 
            // manualActivationLabel
            // 
            this.manualActivationLabel.AutoSize = true;
            this.manualActivationLabel.Location = new System.Drawing.Point(7, 21);
            this.manualActivationLabel.Name = "eg";
            this.manualActivationLabel.Size = new System.Drawing.Size(100, 13);
            this.manualActivationLabel.TabIndex = 11;
            this.manualActivationLabel.Text = "Manual activation:";
            // 
            // copyButton
            // 
            this.copyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.copyButton.Enabled = false;
            this.copyButton.Location = new System.Drawing.Point(223, 286);
            this.copyButton.Name = "ee";
            this.copyButton.Size = new System.Drawing.Size(73, 23);
            this.copyButton.TabIndex = 4;
            this.copyButton.Text = "Copy";
            this.copyButton.UseVisualStyleBackColor = true;
            this.copyButton.Click += new System.EventHandler(this.OnCopyClick);
            // 
            // licenseContentLabel
            // 
            this.licenseContentLabel.AutoSize = true;
            this.licenseContentLabel.Location = new System.Drawing.Point(7, 17);
            this.licenseContentLabel.Name = "eh";
            this.licenseContentLabel.Size = new System.Drawing.Size(85, 13);
            this.licenseContentLabel.TabIndex = 9;
            this.licenseContentLabel.Text = "License Content:";
            // 
            // serverActivationGroupBox
            // 
            this.serverActivationGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.serverActivationGroupBox.Controls.Add(this.licenseContentTextBox);
            this.serverActivationGroupBox.Controls.Add(this.licenseContentLabel);
            this.serverActivationGroupBox.Location = new System.Drawing.Point(13, 315);
            this.serverActivationGroupBox.Name = "ei";
            this.serverActivationGroupBox.Size = new System.Drawing.Size(443, 163);
            this.serverActivationGroupBox.TabIndex = 6;
            this.serverActivationGroupBox.TabStop = false;
            this.serverActivationGroupBox.Text = "For License Server Activation Only:";
            // 
            // pasteButton
            // 
            this.pasteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pasteButton.Enabled = false;
            this.pasteButton.Location = new System.Drawing.Point(223, 484);
            this.pasteButton.Name = "ej";
            this.pasteButton.Size = new System.Drawing.Size(73, 23);
            this.pasteButton.TabIndex = 7;
            this.pasteButton.Text = "Paste";
            this.pasteButton.UseVisualStyleBackColor = true;
            this.pasteButton.Click += new System.EventHandler(this.OnPasteClick);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(383, 484);
            this.cancelButton.Name = "ek";
            this.cancelButton.Size = new System.Drawing.Size(73, 23);
            this.cancelButton.TabIndex = 0;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.OnCancelClick);
            // 
            // ManualActivationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(468, 519);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.activateButton);
            this.Controls.Add(this.copyButton);
            this.Controls.Add(this.pasteButton);
            this.Controls.Add(this.generateButton);
            this.Controls.Add(this.userManualButton);
            this.Controls.Add(this.licenseIdsGroupBox);
            this.Controls.Add(this.hardwareIdGroupBox);
            this.Controls.Add(this.serverActivationGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "ManualActivationForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WebReporter Manual Activation";
            this.Shown += new System.EventHandler(this.OnFormShown);
            this.licenseIdsGroupBox.ResumeLayout(false);
            this.licenseIdsGroupBox.PerformLayout();
            this.hardwareIdGroupBox.ResumeLayout(false);
            this.hardwareIdGroupBox.PerformLayout();
            this.serverActivationGroupBox.ResumeLayout(false);
            this.serverActivationGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
