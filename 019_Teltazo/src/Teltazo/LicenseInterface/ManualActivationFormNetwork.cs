/*
 * Runs a two-step offline activation through the license object passed to the constructor. In the
 * first step the user enters a license number and a code. The Create handler checks both, asks the
 * license object for request text and shows it read-only so it can be copied or opened. In the
 * second step the user pastes the returned code, and OK hands it back to the license object, which
 * processes it and saves a license file. The Copy, Open and Paste buttons and the return-code box
 * start disabled and are enabled only after a request has been created. A successful save resets
 * the session code, tells the owning dialog to reload its license and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.LicenseInterface;
using Licensing;

namespace Teltazo.LicenseInterface
{
    /// <summary>
    /// Modal-style dialog whose handlers all act on the two references stored at construction; the
    /// layout is built in code by InitializeComponents.
    /// </summary>
    public class ManualActivationFormNetwork : System.Windows.Forms.Form
    {
        /// <summary>
        /// Owning dialog; the only call made on it is ReloadLicense, after a license file has been
        /// saved.
        /// </summary>
        private Teltazo.LicenseInterface.MainFormNetworkLicense MainDialog;
        /// <summary>
        /// Every request, response, save and session reset goes through this object, and its
        /// LastError.ErrorString and LicenseID are read for messages and prefilling.
        /// </summary>
        private Teltazo.LicenseInterface.PowerSurfacingNetworkLicense License;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button ReturnCode_btn_OK;
        private System.Windows.Forms.Label ManualActivation_lbl_InstallationID;
        /// <summary>
        /// License number entry; it must parse as an int before a request is created, and its
        /// MaxLength is 10.
        /// </summary>
        private System.Windows.Forms.TextBox ManualActivation_txt_LicenseNumber;
        /// <summary>
        /// Multiline box that receives the returned activation code; its text being non-empty is
        /// what enables OK.
        /// </summary>
        private System.Windows.Forms.TextBox ReturnCode_txt_ReturnCode;
        private System.Windows.Forms.GroupBox ManualActivationRequest_grp;
        private System.Windows.Forms.Button ManualActivationRequest_btn_Create;
        /// <summary>
        /// Masked code entry whose raw text is passed as the pin string; only emptiness is checked.
        /// </summary>
        private System.Windows.Forms.TextBox ManualActivationRequest_txt_Code;
        private System.Windows.Forms.Label ManualActivationRequest_lbl_CreateLicenseRequestCode;
        private System.Windows.Forms.Button ManualActivationRequest_btn_Copy;
        private System.Windows.Forms.GroupBox ManualActivationRequestResponse_grp;
        private System.Windows.Forms.Button ManualActivationRequestResponse_btn_Open;
        /// <summary>
        /// Read-only box filled with the generated request text, and the source for the Copy
        /// button.
        /// </summary>
        private System.Windows.Forms.TextBox ManualActivationRequestResponse_txt_LicenseCode;
        private System.Windows.Forms.Label ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile;
        private System.Windows.Forms.Label ManualActivation_lbl_ActivationCode;
        private System.Windows.Forms.GroupBox ManualActivation_grp;
        private System.Windows.Forms.Button ManualActivationRequestResponse_btn_Paste;
        private System.Windows.Forms.Button ReturnCode_btn_Cancel;

        /// <summary>
        /// Stores both references before the controls are built, because the Shown handler reads
        /// License.LicenseID as soon as the form appears.
        /// </summary>
        public ManualActivationFormNetwork(Teltazo.LicenseInterface.MainFormNetworkLicense mainDialog, Teltazo.LicenseInterface.PowerSurfacingNetworkLicense license)
        {
            this.MainDialog = mainDialog;
            this.License = license;

			// Creates the controls and wires every handler; it runs after the fields are set so no
			// handler can see a null License.
			this.InitializeComponents();
        }

        /// <summary>
        /// Passes the return-code text to ProcessActivateInstallationLicenseFileResponse, which
        /// fills registrationNumber by ref. SaveLicenseFile is called with that number only if
        /// processing succeeded. A failure at either step shows License.LastError.ErrorString and
        /// keeps the form open so the code can be corrected.
        /// </summary>
        private void ReturnCode_btn_OK_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            //Cheap Off-line activation
            string registrationNumber = "";
            // The call is synchronous on the UI thread, so the button is disabled and a wait
            // cursor shown for its duration. Both are restored before any message box appears.
            ReturnCode_btn_OK.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            bool success = this.License.ProcessActivateInstallationLicenseFileResponse(this.ReturnCode_txt_ReturnCode.Text, ref registrationNumber);
            ReturnCode_btn_OK.Enabled = true;
            this.Cursor = Cursors.Default;

            // Processing failed, so nothing is saved and registrationNumber is not used.
            if (!success)
            {
                DialogResult dresult = MessageBox.Show(this, "Activation did not succeed: " + this.License.LastError.ErrorString, "Seat Lock Activation Failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // Saving is the second gate; only a true result finishes activation.
                if (this.License.SaveLicenseFile(registrationNumber))
                {
                    DialogResult dresult = MessageBox.Show(this, "Because of the payment terms, this version was unlocked with minor functionality disabled. To see all of its features, please contact Teltazo.", "Seat Lock Activation Failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Reached only after a successful save: the session code is reset, then the
                    // owning dialog reloads its license, then the form closes.
                    this.License.ResetSessionCode();
                    this.MainDialog.ReloadLicense();
                    this.Close();
                }
                else
                {
                    // Processing succeeded but the save did not, so the form stays open and shows
                    // the license object's last error.
                    DialogResult dresult = MessageBox.Show(this, "Activation did not succeed: " + this.License.LastError.ErrorString, "Seat Lock Activation Failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                
            }

        }

        /// <summary>
        /// Keeps OK enabled only while the return code has text. This handler also runs when the
        /// Paste handler sets Text from code, so typing and pasting are treated the same.
        /// </summary>
        private void ReturnCode_txt_ReturnCode_TextChanged(object sender, System.EventArgs System_EventArgs_e)
        {
            ReturnCode_btn_OK.Enabled = (!(string.IsNullOrEmpty(ReturnCode_txt_ReturnCode.Text)));
        }

        /// <summary>
        /// The only action is HelpLauncher.WLicenseManualLocalFile; nothing on the form is read or
        /// changed.
        /// </summary>
        private void ManualActivationForm_btn_Open_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            HelpLauncher.WLicenseManualLocalFile();
        }

        /// <summary>
        /// Puts the generated request text on the clipboard. Passing false means the data is not
        /// kept after the application exits, and 100 and 10 are the retry count and the retry delay
        /// in milliseconds used if the clipboard is busy.
        /// </summary>
        private void ManualActivationForm_btn_Copy_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            Clipboard.SetDataObject(this.ManualActivationRequestResponse_txt_LicenseCode.Text, false, 100, 10);

        }

        /// <summary>
        /// Closes without activating. The same button is also the form's CancelButton, so Esc
        /// reaches it too.
        /// </summary>
        private void Cancel_btn_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            this.Close();
        }

        /// <summary>
        /// Builds an activation request. It rejects an empty license number, a number that does not
        /// parse as an int and an empty code, showing a warning and focusing the field at fault for
        /// each. Only then does it ask the license object for request text and unlock the second
        /// step.
        /// </summary>
        private void ManualActivationForm_btn_CreateRequest_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            // Filled by int.TryParse; for example "12345" gives 12345, while "12a" or "3000000000"
            // (above int.MaxValue) fail and return early.
            int installationID = 0;
            // Read before any check and passed through as raw text, so surrounding spaces are
            // kept.
            string pinNumber = this.ManualActivationRequest_txt_Code.Text;
            string licenseRequest = "";

            // The session code is reset before validation, so even an attempt that is then
            // rejected has already reset it.
            this.License.ResetSessionCode();

            // An empty license number stops here, before any parse is tried.
            if (string.IsNullOrEmpty(ManualActivation_txt_LicenseNumber.Text))
            {
                DialogResult dressult = MessageBox.Show(this, "Pin Number may not be empty.  Please enter a valid integer.", "Seat Lock Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ManualActivation_txt_LicenseNumber.Focus();
                return;
            }
            else
            {
                if (!int.TryParse(ManualActivation_txt_LicenseNumber.Text, out installationID))
                {
                    DialogResult dresult = MessageBox.Show(this, "Pin Number must be an integer.", "Seat Lock Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ManualActivation_txt_LicenseNumber.Focus();
                    return;
                }
            }

            if (!int.TryParse(ManualActivation_txt_LicenseNumber.Text, out installationID))
            {
                DialogResult dresult = MessageBox.Show(this, "Pin Number must be an integer.", "Seat Lock Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ManualActivation_txt_LicenseNumber.Focus();
                return;
            }

            // The code only has to be non-empty; any text up to the box's 15-character limit is
            // accepted.
            if (string.IsNullOrEmpty(this.ManualActivationRequest_txt_Code.Text))
            {
                DialogResult dresult = MessageBox.Show(this, "Pin Number may not be empty.  Please enter a valid integer.", "Seat Lock Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ManualActivationRequest_txt_Code.Focus();
                return;
            }


            // Same pattern as OK: the button is disabled and a wait cursor shown while the
            // synchronous request call runs.
            ManualActivationRequest_btn_Create.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            licenseRequest = this.License.GetActivationInstallationLicenseFileRequest(installationID, pinNumber);
            // Writing here replaces any earlier request, so creating again shows only the latest
            // text.
            this.ManualActivationRequestResponse_txt_LicenseCode.Text = licenseRequest;
            ManualActivationRequest_btn_Create.Enabled = true;
            this.Cursor = Cursors.Default;

            // These enables open the second step. Nothing disables them again, so they stay
            // available for later requests.
            ManualActivationRequest_btn_Copy.Enabled = true;
            ManualActivationRequestResponse_btn_Open.Enabled = true;
            ManualActivationRequestResponse_btn_Paste.Enabled = true;
            this.ReturnCode_txt_ReturnCode.Enabled = true;
        }

        /// <summary>
        /// Hooked to the form's Shown event. If the license object already has a positive
        /// LicenseID, it is prefilled and focus jumps to the code box; for 0 or a negative value,
        /// focus goes to the empty license number box.
        /// </summary>
        private void ManualActivation_lbl_YourRequestCode_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            if (this.License.LicenseID > 0)
            {
                this.ManualActivation_txt_LicenseNumber.Text = this.License.LicenseID.ToString();
                this.ManualActivationRequest_txt_Code.Focus();
            }
            else
            {
                this.ManualActivation_txt_LicenseNumber.Focus();
            }

        }

        /// <summary>
        /// Clipboard.GetText returns an empty string when the clipboard holds no text, which clears
        /// the box and, through TextChanged, disables OK again.
        /// </summary>
        private void ManualActivationRequestResponse_btn_Paste_Click(object sender, System.EventArgs System_EventArgs_e)
        {
            //Do the paste if possible
            this.ReturnCode_txt_ReturnCode.Text = Clipboard.GetText();

        }

        /// <summary>
        /// Disposes the container's components when disposing managed resources, then lets the base
        /// form dispose its controls.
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

        /// <summary>
        /// Creates every control, sets its position, tab order and anchors, and wires its events.
        /// Layout is suspended on the three group boxes and on the form while they are filled, then
        /// resumed at the end. The Enabled=false settings here fix the order of the two steps.
        /// </summary>
        private void InitializeComponents()
        {
            this.ReturnCode_btn_OK = new System.Windows.Forms.Button();
            this.ManualActivation_lbl_InstallationID = new System.Windows.Forms.Label();
            this.ManualActivation_txt_LicenseNumber = new System.Windows.Forms.TextBox();
            this.ReturnCode_txt_ReturnCode = new System.Windows.Forms.TextBox();
            this.ManualActivationRequest_grp = new System.Windows.Forms.GroupBox();
            this.ManualActivationRequest_btn_Create = new System.Windows.Forms.Button();
            this.ManualActivationRequest_txt_Code = new System.Windows.Forms.TextBox();
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode = new System.Windows.Forms.Label();
            this.ManualActivationRequest_btn_Copy = new System.Windows.Forms.Button();
            this.ManualActivationRequestResponse_grp = new System.Windows.Forms.GroupBox();
            this.ManualActivationRequestResponse_btn_Open = new System.Windows.Forms.Button();
            this.ManualActivationRequestResponse_txt_LicenseCode = new System.Windows.Forms.TextBox();
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile = new System.Windows.Forms.Label();
            this.ManualActivation_lbl_ActivationCode = new System.Windows.Forms.Label();
            this.ManualActivation_grp = new System.Windows.Forms.GroupBox();
            this.ManualActivationRequestResponse_btn_Paste = new System.Windows.Forms.Button();
            this.ReturnCode_btn_Cancel = new System.Windows.Forms.Button();
            this.ManualActivationRequest_grp.SuspendLayout();
            this.ManualActivationRequestResponse_grp.SuspendLayout();
            this.ManualActivation_grp.SuspendLayout();
            this.SuspendLayout();
            // 
            // ReturnCode_btn_OK
            // 
            this.ReturnCode_btn_OK.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
            // OK starts disabled and becomes usable through the TextChanged handler once the
            // return-code box has text.
            this.ReturnCode_btn_OK.Enabled = false;
            this.ReturnCode_btn_OK.Location = new System.Drawing.Point(302, 484);
            this.ReturnCode_btn_OK.Name = "ReturnCode_btn_OK";
            this.ReturnCode_btn_OK.Size = new System.Drawing.Size(75, 23);
            this.ReturnCode_btn_OK.TabIndex = 8;
            this.ReturnCode_btn_OK.Text = "&OK";
            this.ReturnCode_btn_OK.UseVisualStyleBackColor = true;
            this.ReturnCode_btn_OK.Click += new System.EventHandler(this.ReturnCode_btn_OK_Click);
            // 
            // ManualActivation_lbl_InstallationID
            // 
            this.ManualActivation_lbl_InstallationID.AutoSize = true;
            this.ManualActivation_lbl_InstallationID.Location = new System.Drawing.Point(10, 48);
            this.ManualActivation_lbl_InstallationID.Name = "ManualActivation_lbl_InstallationID";
            this.ManualActivation_lbl_InstallationID.Size = new System.Drawing.Size(56, 13);
            this.ManualActivation_lbl_InstallationID.TabIndex = 2;
            this.ManualActivation_lbl_InstallationID.Text = "SL &ID#:";
            // 
            // ManualActivation_txt_LicenseNumber
            // 
            this.ManualActivation_txt_LicenseNumber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivation_txt_LicenseNumber.Location = new System.Drawing.Point(72, 19);
            // Ten characters fit every positive int, but values from 2147483648 to 9999999999
            // still fail the int parse.
            this.ManualActivation_txt_LicenseNumber.MaxLength = 10;
            this.ManualActivation_txt_LicenseNumber.Name = "ManualActivation_txt_LicenseNumber";
            this.ManualActivation_txt_LicenseNumber.Size = new System.Drawing.Size(367, 20);
            this.ManualActivation_txt_LicenseNumber.TabIndex = 1;
            // 
            // ReturnCode_txt_ReturnCode
            // 
            this.ReturnCode_txt_ReturnCode.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            // The return-code box stays disabled until a request has been created.
            this.ReturnCode_txt_ReturnCode.Enabled = false;
            this.ReturnCode_txt_ReturnCode.Location = new System.Drawing.Point(6, 33);
            this.ReturnCode_txt_ReturnCode.Multiline = true;
            this.ReturnCode_txt_ReturnCode.Name = "ReturnCode_txt_ReturnCode";
            this.ReturnCode_txt_ReturnCode.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.ReturnCode_txt_ReturnCode.Size = new System.Drawing.Size(431, 124);
            this.ReturnCode_txt_ReturnCode.TabIndex = 0;
            this.ReturnCode_txt_ReturnCode.TextChanged += new System.EventHandler(this.ReturnCode_txt_ReturnCode_TextChanged);
            // 
            // ManualActivationRequest_grp
            // 
            this.ManualActivationRequest_grp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivationRequest_grp.Controls.Add(this.ManualActivationRequest_txt_Code);
            this.ManualActivationRequest_grp.Controls.Add(this.ManualActivation_lbl_InstallationID);
            this.ManualActivationRequest_grp.Controls.Add(this.ManualActivation_txt_LicenseNumber);
            this.ManualActivationRequest_grp.Controls.Add(this.ManualActivationRequest_lbl_CreateLicenseRequestCode);
            this.ManualActivationRequest_grp.Location = new System.Drawing.Point(11, 11);
            this.ManualActivationRequest_grp.Name = "ManualActivationRequest_grp";
            this.ManualActivationRequest_grp.Size = new System.Drawing.Size(445, 71);
            this.ManualActivationRequest_grp.TabIndex = 0;
            this.ManualActivationRequest_grp.TabStop = false;
            this.ManualActivationRequest_grp.Text = "Activation Reference Text";
            // 
            // ManualActivationRequest_txt_Code
            // 
            this.ManualActivationRequest_txt_Code.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivationRequest_txt_Code.Location = new System.Drawing.Point(72, 45);
            // Fifteen-character limit; PasswordChar hides what is typed.
            this.ManualActivationRequest_txt_Code.MaxLength = 15;
            this.ManualActivationRequest_txt_Code.Name = "ManualActivationRequest_txt_Code";
            this.ManualActivationRequest_txt_Code.PasswordChar = '●';
            this.ManualActivationRequest_txt_Code.Size = new System.Drawing.Size(367, 20);
            this.ManualActivationRequest_txt_Code.TabIndex = 3;
            // 
            // ManualActivationRequest_lbl_CreateLicenseRequestCode
            // 
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode.AutoSize = true;
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode.Location = new System.Drawing.Point(5, 22);
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode.Name = "ManualActivationRequest_lbl_CreateLicenseRequestCode";
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode.Size = new System.Drawing.Size(61, 13);
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode.TabIndex = 0;
            this.ManualActivationRequest_lbl_CreateLicenseRequestCode.Text = "&License #:";
            // 
            // ManualActivationRequest_btn_Create
            // 
            this.ManualActivationRequest_btn_Create.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivationRequest_btn_Create.Location = new System.Drawing.Point(302, 88);
            this.ManualActivationRequest_btn_Create.Name = "ManualActivationRequest_btn_Create";
            this.ManualActivationRequest_btn_Create.Size = new System.Drawing.Size(154, 23);
            this.ManualActivationRequest_btn_Create.TabIndex = 1;
            this.ManualActivationRequest_btn_Create.Text = "&Create Activation Request";
            this.ManualActivationRequest_btn_Create.UseVisualStyleBackColor = true;
            this.ManualActivationRequest_btn_Create.Click += new System.EventHandler(this.ManualActivationForm_btn_CreateRequest_Click);
            // 
            // ManualActivationRequestResponse_btn_Open
            // 
            this.ManualActivationRequestResponse_btn_Open.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            // Open stays disabled until a request exists.
            this.ManualActivationRequestResponse_btn_Open.Enabled = false;
            this.ManualActivationRequestResponse_btn_Open.Location = new System.Drawing.Point(302, 286);
            this.ManualActivationRequestResponse_btn_Open.Name = "ManualActivationRequestResponse_btn_Open";
            this.ManualActivationRequestResponse_btn_Open.Size = new System.Drawing.Size(154, 23);
            this.ManualActivationRequestResponse_btn_Open.TabIndex = 5;
            this.ManualActivationRequestResponse_btn_Open.Text = "&Open Activation Response File";
            this.ManualActivationRequestResponse_btn_Open.UseVisualStyleBackColor = true;
            this.ManualActivationRequestResponse_btn_Open.Click += new System.EventHandler(this.ManualActivationForm_btn_Open_Click);
            // 
            // ManualActivationRequestResponse_grp
            // 
            this.ManualActivationRequestResponse_grp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivationRequestResponse_grp.Controls.Add(this.ManualActivationRequestResponse_txt_LicenseCode);
            this.ManualActivationRequestResponse_grp.Controls.Add(this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile);
            this.ManualActivationRequestResponse_grp.Location = new System.Drawing.Point(11, 126);
            this.ManualActivationRequestResponse_grp.Name = "ManualActivationRequestResponse_grp";
            this.ManualActivationRequestResponse_grp.Size = new System.Drawing.Size(445, 154);
            this.ManualActivationRequestResponse_grp.TabIndex = 3;
            this.ManualActivationRequestResponse_grp.TabStop = false;
            this.ManualActivationRequestResponse_grp.Text = "Activation Response";
            // 
            // ManualActivationRequestResponse_txt_LicenseCode
            // 
            this.ManualActivationRequestResponse_txt_LicenseCode.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivationRequestResponse_txt_LicenseCode.Location = new System.Drawing.Point(6, 37);
            this.ManualActivationRequestResponse_txt_LicenseCode.Multiline = true;
            this.ManualActivationRequestResponse_txt_LicenseCode.Name = "ManualActivationRequestResponse_txt_LicenseCode";
            // The user cannot edit the request text; only the Create handler writes it.
            this.ManualActivationRequestResponse_txt_LicenseCode.ReadOnly = true;
            this.ManualActivationRequestResponse_txt_LicenseCode.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.ManualActivationRequestResponse_txt_LicenseCode.Size = new System.Drawing.Size(433, 111);
            this.ManualActivationRequestResponse_txt_LicenseCode.TabIndex = 0;
            // 
            // ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile
            // 
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile.AutoSize = true;
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile.Location = new System.Drawing.Point(7, 21);
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile.Name = "ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile";
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile.Size = new System.Drawing.Size(100, 13);
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile.TabIndex = 11;
            this.ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile.Text = "Paste in code below:";
            // 
            // ManualActivationRequest_btn_Copy
            // 
            this.ManualActivationRequest_btn_Copy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            // Copy stays disabled until there is request text to copy.
            this.ManualActivationRequest_btn_Copy.Enabled = false;
            this.ManualActivationRequest_btn_Copy.Location = new System.Drawing.Point(223, 286);
            this.ManualActivationRequest_btn_Copy.Name = "ManualActivationRequest_btn_Copy";
            this.ManualActivationRequest_btn_Copy.Size = new System.Drawing.Size(73, 23);
            this.ManualActivationRequest_btn_Copy.TabIndex = 4;
            this.ManualActivationRequest_btn_Copy.Text = "Co&py";
            this.ManualActivationRequest_btn_Copy.UseVisualStyleBackColor = true;
            this.ManualActivationRequest_btn_Copy.Click += new System.EventHandler(this.ManualActivationForm_btn_Copy_Click);
            // 
            // ManualActivation_lbl_ActivationCode
            // 
            this.ManualActivation_lbl_ActivationCode.AutoSize = true;
            this.ManualActivation_lbl_ActivationCode.Location = new System.Drawing.Point(7, 17);
            this.ManualActivation_lbl_ActivationCode.Name = "ManualActivationRequestResponse_lbl_PasteInLicenseResponseFile";
            this.ManualActivation_lbl_ActivationCode.Size = new System.Drawing.Size(85, 13);
            this.ManualActivation_lbl_ActivationCode.TabIndex = 9;
            this.ManualActivation_lbl_ActivationCode.Text = "&Activation Code:";
            // 
            // ManualActivation_grp
            // 
            this.ManualActivation_grp.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ManualActivation_grp.Controls.Add(this.ReturnCode_txt_ReturnCode);
            this.ManualActivation_grp.Controls.Add(this.ManualActivation_lbl_ActivationCode);
            this.ManualActivation_grp.Location = new System.Drawing.Point(13, 315);
            this.ManualActivation_grp.Name = "ManualActivationRequestResponse_grp";
            this.ManualActivation_grp.Size = new System.Drawing.Size(443, 163);
            this.ManualActivation_grp.TabIndex = 6;
            this.ManualActivation_grp.TabStop = false;
            this.ManualActivation_grp.Text = "File Instructions";
            // 
            // ManualActivationRequestResponse_btn_Paste
            // 
            this.ManualActivationRequestResponse_btn_Paste.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            // Paste stays disabled until a request has been created.
            this.ManualActivationRequestResponse_btn_Paste.Enabled = false;
            this.ManualActivationRequestResponse_btn_Paste.Location = new System.Drawing.Point(223, 484);
            this.ManualActivationRequestResponse_btn_Paste.Name = "ManualActivationRequestResponse_btn_Open";
            this.ManualActivationRequestResponse_btn_Paste.Size = new System.Drawing.Size(73, 23);
            this.ManualActivationRequestResponse_btn_Paste.TabIndex = 7;
            this.ManualActivationRequestResponse_btn_Paste.Text = "Past&e";
            this.ManualActivationRequestResponse_btn_Paste.UseVisualStyleBackColor = true;
            this.ManualActivationRequestResponse_btn_Paste.Click += new System.EventHandler(this.ManualActivationRequestResponse_btn_Paste_Click);
            // 
            // ReturnCode_btn_Cancel
            // 
            this.ReturnCode_btn_Cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            // Clicking sets the form's DialogResult to Cancel, which closes a form shown modally
            // even before the Click handler runs its Close.
            this.ReturnCode_btn_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ReturnCode_btn_Cancel.Location = new System.Drawing.Point(383, 484);
            this.ReturnCode_btn_Cancel.Name = "btnCncl";
            this.ReturnCode_btn_Cancel.Size = new System.Drawing.Size(73, 23);
            this.ReturnCode_btn_Cancel.TabIndex = 0;
            this.ReturnCode_btn_Cancel.Text = "&Cancel";
            this.ReturnCode_btn_Cancel.UseVisualStyleBackColor = true;
            this.ReturnCode_btn_Cancel.Click += new System.EventHandler(this.Cancel_btn_Click);
            // 
            // ManualActivationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            // Maps Esc to the Cancel button.
            this.CancelButton = this.ReturnCode_btn_Cancel;
            this.ClientSize = new System.Drawing.Size(468, 519);
            this.Controls.Add(this.ReturnCode_btn_Cancel);
            this.Controls.Add(this.ReturnCode_btn_OK);
            this.Controls.Add(this.ManualActivationRequest_btn_Copy);
            this.Controls.Add(this.ManualActivationRequestResponse_btn_Paste);
            this.Controls.Add(this.ManualActivationRequest_btn_Create);
            this.Controls.Add(this.ManualActivationRequestResponse_btn_Open);
            this.Controls.Add(this.ManualActivationRequest_grp);
            this.Controls.Add(this.ManualActivationRequestResponse_grp);
            this.Controls.Add(this.ManualActivation_grp);
            // A fixed dialog border with no maximize box keeps the anchored layout at its designed
            // size.
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "ManualActivationForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Activate License Manually";
            // Runs the LicenseID prefill each time the form is first shown.
            this.Shown += new System.EventHandler(this.ManualActivation_lbl_YourRequestCode_Click);
            this.ManualActivationRequest_grp.ResumeLayout(false);
            this.ManualActivationRequest_grp.PerformLayout();
            this.ManualActivationRequestResponse_grp.ResumeLayout(false);
            this.ManualActivationRequestResponse_grp.PerformLayout();
            this.ManualActivation_grp.ResumeLayout(false);
            this.ManualActivation_grp.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
