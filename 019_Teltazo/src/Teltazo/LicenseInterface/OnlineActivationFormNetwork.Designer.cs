using System;
using System.Text;
using System.Windows.Forms;

namespace Teltazo.LicenseInterface
{
	using System.ComponentModel;

	public class OnlineActivationFormNetwork : Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OnlineActivationFormNetwork));
			this.activateButton = new Button();
			this.cancelButton = new Button();
			this.licenseIdLabel = new Label();
			this.licenseIdBox = new TextBox();
			this.passwordLabel = new Label();
			this.passwordBox = new MaskedTextBox();
			this.installationNameLabel = new Label();
			this.ssInstallationNotes = new Label();
			this.installationNameBox = new TextBox();
			this.detailsGroup = new GroupBox();
			this.messageLabel = new Label();
			this.gbLicense = new GroupBox();
			this.detailsGroup.SuspendLayout();
			this.gbLicense.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.activateButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.activateButton.Location = new System.Drawing.Point(338, 195);
			this.activateButton.Name = "btnOK";
			this.activateButton.Size = new System.Drawing.Size(75, 23);
			this.activateButton.TabIndex = 3;
			this.activateButton.Text = "&OK";
			this.activateButton.UseVisualStyleBackColor = true;
			this.activateButton.Click += new System.EventHandler(this.bOK_Click);
			// 
			// btnCancel
			// 
			this.cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(257, 195);
			this.cancelButton.Name = "btnCancel";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.bCancel_Click);
			// 
			// LabelLicenseID
			// 
			this.licenseIdLabel.AutoSize = true;
			this.licenseIdLabel.Location = new System.Drawing.Point(35, 22);
			this.licenseIdLabel.Name = "LabelLicenseID";
			this.licenseIdLabel.Size = new System.Drawing.Size(61, 13);
			this.licenseIdLabel.TabIndex = 0;
			this.licenseIdLabel.Text = "License ID:";
			// 
			// txtLicenseID
			// 
			this.licenseIdBox.Location = new System.Drawing.Point(102, 19);
			this.licenseIdBox.MaxLength = 10;
			this.licenseIdBox.Name = "txtLicenseID";
			this.licenseIdBox.Size = new System.Drawing.Size(142, 20);
			this.licenseIdBox.TabIndex = 1;
			// 
			// LabelPassword
			// 
			this.passwordLabel.AutoSize = true;
			this.passwordLabel.Location = new System.Drawing.Point(40, 48);
			this.passwordLabel.Name = "LabelPassword";
			this.passwordLabel.Size = new System.Drawing.Size(56, 13);
			this.passwordLabel.TabIndex = 2;
			this.passwordLabel.Text = "Password:";
			// 
			// txtPassword
			// 
			this.passwordBox.Location = new System.Drawing.Point(102, 45);
			this.passwordBox.Name = "txtPassword";
			this.passwordBox.PasswordChar = '*';
			this.passwordBox.Size = new System.Drawing.Size(142, 20);
			this.passwordBox.TabIndex = 3;
			// 
			// LabelNotes
			// 
			this.installationNameLabel.AutoSize = true;
			this.installationNameLabel.Location = new System.Drawing.Point(5, 74);
			this.installationNameLabel.Name = "LabelNotes";
			this.installationNameLabel.Size = new System.Drawing.Size(91, 13);
			this.installationNameLabel.TabIndex = 4;
			this.installationNameLabel.Text = "Installation Notes:";
			// 
			// LabelInstallationNotes
			// 
			this.ssInstallationNotes.AutoSize = true;
			this.ssInstallationNotes.Location = new System.Drawing.Point(250, 74);
			this.ssInstallationNotes.Name = "LabelInstallationNotes";
			this.ssInstallationNotes.Size = new System.Drawing.Size(145, 13);
			this.ssInstallationNotes.TabIndex = 6;
			this.ssInstallationNotes.Text = "(Max of 50 characters wide)";
			// 
			// txtInstallationID
			// 
			this.installationNameBox.Location = new System.Drawing.Point(102, 71);
			this.installationNameBox.MaxLength = 50;
			this.installationNameBox.Name = "txtInstallationID";
			this.installationNameBox.Size = new System.Drawing.Size(142, 20);
			this.installationNameBox.TabIndex = 5;
			// 
			// GroupBoxLicenseInformation
			// 
			this.detailsGroup.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
						| AnchorStyles.Left) 
						| AnchorStyles.Right)));
			this.detailsGroup.Controls.Add(this.installationNameBox);
			this.detailsGroup.Controls.Add(this.ssInstallationNotes);
			this.detailsGroup.Controls.Add(this.installationNameLabel);
			this.detailsGroup.Controls.Add(this.passwordBox);
			this.detailsGroup.Controls.Add(this.passwordLabel);
			this.detailsGroup.Controls.Add(this.licenseIdBox);
			this.detailsGroup.Controls.Add(this.licenseIdLabel);
			this.detailsGroup.Location = new System.Drawing.Point(12, 92);
			this.detailsGroup.Name = "GroupBoxLicenseInformation";
			this.detailsGroup.Size = new System.Drawing.Size(401, 97);
			this.detailsGroup.TabIndex = 1;
			this.detailsGroup.TabStop = false;
			// 
			// GroupBoxSerial
			// 
			this.messageLabel.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
						| AnchorStyles.Left) 
						| AnchorStyles.Right)));
			this.messageLabel.Location = new System.Drawing.Point(6, 16);
			this.messageLabel.Name = "GroupBoxSerial";
			this.messageLabel.Size = new System.Drawing.Size(389, 55);
			this.messageLabel.TabIndex = 0;
			this.messageLabel.Text = resources.GetString("GroupBoxSerial.Text");
			// 
			// GroupBoxLicense
			// 
			this.gbLicense.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
						| AnchorStyles.Right));
			this.gbLicense.Controls.Add(this.messageLabel);
			this.gbLicense.Location = new System.Drawing.Point(12, 12);
			this.gbLicense.Name = "GroupBoxLicense";
			this.gbLicense.Size = new System.Drawing.Size(401, 74);
			this.gbLicense.TabIndex = 0;
			this.gbLicense.TabStop = false;
			// 
			// ActivationForm
			// 
			this.AcceptButton = this.activateButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(425, 230);
			this.Controls.Add(this.gbLicense);
			this.Controls.Add(this.detailsGroup);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.activateButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "ActivationForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Online Activation";
			this.Shown += new System.EventHandler(this.OnlineLicenseingForm_Shown);
			this.detailsGroup.ResumeLayout(false);
			this.detailsGroup.PerformLayout();
			this.gbLicense.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		private MainFormNetworkLicense parentForm;
		private PowerSurfacingNetworkLicense localLicense;

		public OnlineActivationFormNetwork(MainFormNetworkLicense mainDialog, PowerSurfacingNetworkLicense license)
		{
			parentForm = mainDialog;
			localLicense = license;
			InitializeComponent();
		}

		internal Button activateButton;
		internal Button cancelButton;
		internal Label licenseIdLabel;
		internal TextBox licenseIdBox;
		internal Label passwordLabel;
		internal MaskedTextBox passwordBox;
		internal Label installationNameLabel;
		private Label ssInstallationNotes;
		internal TextBox installationNameBox;
		internal GroupBox detailsGroup;
		internal Label messageLabel;
		private GroupBox gbLicense;

		private void bCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void bOK_Click(object sender, EventArgs e)
		{
			int licenseId = 0;
			string password = passwordBox.Text;

			if (string.IsNullOrEmpty(licenseIdBox.Text))
			{
				DialogResult dr = MessageBox.Show(this, ClsGlobalMessages.LicenseID, ClsGlobalMessages.Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				bool bol = licenseIdBox.Focus();
				return;
			}

			if (!int.TryParse(licenseIdBox.Text, out licenseId))
			{
				DialogResult dr = MessageBox.Show(this, ClsGlobalMessages.LicenseInvalid, ClsGlobalMessages.Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				bool bol = licenseIdBox.Focus();
				return;
			}

			if (!int.TryParse(licenseIdBox.Text, out licenseId))
			{
				DialogResult dr = MessageBox.Show(this, ClsGlobalMessages.LicenseInvalid, ClsGlobalMessages.Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				bool bol = licenseIdBox.Focus();
				return;
			}

			if (string.IsNullOrEmpty(passwordBox.Text))
			{
				DialogResult dr = MessageBox.Show(this, ClsGlobalMessages.Password, ClsGlobalMessages.Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				bool bol = passwordBox.Focus();
				return;
			}

			localLicense.InstallationName = installationNameBox.Text;

			if (localLicense.StandardActivateLicense(licenseId, password))
			{
				DialogResult dr = MessageBox.Show(this, ClsGlobalMessages.OnlineActivateSucceed, ClsGlobalMessages.Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
				parentForm.ReloadLicense();
				this.Close();
			}
			else
			{
				DialogResult dr = MessageBox.Show(this, ClsGlobalMessages.OnlineActivateFailed + Environment.NewLine + Environment.NewLine + localLicense.LastError, ClsGlobalMessages.Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		private void OnlineLicenseingForm_Shown(object sender, EventArgs e)
		{
			if (localLicense.LicenseID > 0)
			{
				licenseIdBox.Text = localLicense.LicenseID.ToString();
				bool bol = passwordBox.Focus();
			}
			else
			{
				bool bol = licenseIdBox.Focus();
			}
		}
	}
}
