/*
 * Shows and manages a license's state in a fixed dialog. On load it warns about an error already
 * recorded on m_License, then reads the license file at
 * NetworkFloatingLicenseSettings.LicenseFilePath2 and sets the status text, the ID and key boxes
 * and which buttons are enabled. The click handlers either open modal activation forms that share
 * this form and m_License, or call import or configure on the license, report the result and
 * reload the file. GenerateLicenseErrorString turns m_License.LastError into status text, so it
 * must run after the call that set that error.
 */
namespace Teltazo.LicenseInterface
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.IO;
	using System.Text;
	using com.softwarekey.Client.Licensing;
	using Licensing;

	public class MainFormROLicense : System.Windows.Forms.Form
	{
		/// <summary>
		/// Public so the activation forms and other callers work on the same license object this
		/// form displays.
		/// </summary>
		public PowerSurfacingROLicense m_License;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnDirectActivate;
		private System.Windows.Forms.Button btnIndirectActivate;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.Button btnImportLicense;
		private System.Windows.Forms.Label txtActivationStatus;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label txtCustomerInfo;
		private System.Windows.Forms.Button btnConfigure;
		private System.Windows.Forms.TextBox txtLicenseID;
		private System.Windows.Forms.TextBox txtActivationKey;
		internal System.Windows.Forms.TextBox infoTextBox;
		private System.Windows.Forms.GroupBox clientarea;

		public MainFormROLicense()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Created after InitializeComponent. The Load handler reads its LastError and loads
			// the file later.
			m_License = new PowerSurfacingROLicense();
		}


		/// <summary>
		/// Builds the status text as error number, Err.SOFTWAREKEY_ERROR_MESSAGE, then a message
		/// chosen by LastError.ErrorNumber. Unknown numbers fall back to LastError.ToString().
		/// </summary>
		public string GenerateLicenseErrorString()
		{
			StringBuilder sbString = new StringBuilder();
				
			switch (m_License.LastError.ErrorNumber)
			{
				case 9200:
					sbString.Append(m_License.LastError.ErrorNumber);
					sbString.Append(Err.SOFTWAREKEY_ERROR_MESSAGE);
					sbString.Append("Load failed.");
					break;
				case 9202:
					sbString.Append(m_License.LastError.ErrorNumber);
					sbString.Append(Err.SOFTWAREKEY_ERROR_MESSAGE);
					sbString.Append("License has not started yet.");
					DateTime effectiveStartDate = m_License.EffectiveStartDate.ToLocalTime();
					// The cast truncates toward zero. A start at midnight three days ahead gives
					// 3.0, so "(3 days remaining)" follows the long date. A start at 14:30 today
					// gives 0.6, which becomes 0, so the short time plus "(Starts today)" is
					// shown. Past starts also reach that last branch.
					int daysRemaining = (int)effectiveStartDate.Subtract(DateTime.Now.Date).TotalDays;
					if (daysRemaining > 1)
					{
						sbString.Append(effectiveStartDate.ToLongDateString());
						sbString.Append(" (");
						sbString.Append(daysRemaining);
						sbString.Append(" days remaining)");
					}
					else if (daysRemaining == 1)
					{
						sbString.Append(" (Starts tomorrow)");
					}
					else
					{
						sbString.Append(effectiveStartDate.ToShortTimeString() + " (Starts today)");
					}
					break;
				case 9203:
					sbString.Append(m_License.LastError.ErrorNumber);
					sbString.Append(Err.SOFTWAREKEY_ERROR_MESSAGE);
					sbString.Append("License validation failed.");
					break;
				case 9102:
					// This case reports the extended number and looks up its web-service message
					// instead of using the base error number.
					sbString.Append(m_License.LastError.ExtendedErrorNumber);
					sbString.Append(Err.SOFTWAREKEY_ERROR_MESSAGE);
					sbString.Append(LicenseError.GetWebServiceErrorMessage(m_License.LastError.ExtendedErrorNumber));
					break;
				default:
					sbString.Append(m_License.LastError.ErrorNumber);
					sbString.Append(Err.SOFTWAREKEY_ERROR_MESSAGE);
					sbString.Append(m_License.LastError.ToString());
					break;
			}

			return sbString.ToString();
		}


		/// <summary>
		/// Does nothing when the file is absent, so the controls keep their designer defaults.
		/// </summary>
		internal void LoadLicenseFile()
		{
			// check for license file, get info, etc.
			if (File.Exists(NetworkFloatingLicenseSettings.LicenseFilePath2))
			{
				if (m_License.LoadFile(NetworkFloatingLicenseSettings.LicenseFilePath2) == false)
				{
					btnDirectActivate.Enabled = false;
					btnConfigure.Enabled = false;

					// For this error the raw ErrorString is shown, and import and indirect
					// activation are also disabled, leaving only Exit usable.
					if (m_License.LastError.ErrorNumber == 9020)
					{
						txtActivationStatus.Text = m_License.LastError.ErrorString;
						btnImportLicense.Enabled = false;
						btnIndirectActivate.Enabled = false;
					}
					else
					{
						txtActivationStatus.Text = GenerateLicenseErrorString();
					}
				}
				else
				{
					btnDirectActivate.Enabled = true;
					btnConfigure.Enabled = true;

					// Runs only after a successful load, because it reads the loaded license's
					// fields.
					RefreshLicenseDisplay();
				}
			}
		}


		internal void RefreshLicenseDisplay()
		{
			// Overrides the enable from LoadLicenseFile: direct activation stays off while
			// InstallationID is empty.
			btnDirectActivate.Enabled = (m_License.InstallationID.Length > 0);
			if (m_License.IsActivated() == false)
			{
				// Relies on IsActivated having left its reason in LastError.
				txtActivationStatus.Text = GenerateLicenseErrorString();
			}
			else
			{
				StringBuilder sbInfo = new StringBuilder();
				txtLicenseID.Enabled = true;
				txtActivationKey.Enabled = true;
				txtLicenseID.Text = m_License.LicenseID.ToString();
				txtActivationKey.Text = m_License.ActivationPassword.ToString();
				sbInfo.AppendLine("Product: " + m_License.Product.ProductName);
				sbInfo.AppendLine("");
				sbInfo.AppendLine("Functional Area: " + m_License.ProductOption.OptionName);
				txtCustomerInfo.Text = sbInfo.ToString();
				txtActivationStatus.Text = m_License.GetActivationStatus();
			}
		}

		/// <summary>
		/// The modal dialog gets this form and the shared license. The using block disposes it once
		/// ShowDialog returns.
		/// </summary>
		private void DirectActivateBtn_Click(object sender, System.EventArgs e)
		{
			using (OnlineActivationForm af = new OnlineActivationForm(this, m_License))
			{
				af.ShowDialog();
			}
		}

		private void IndirectActivateBtn_Click(object sender, System.EventArgs e)
		{
			using (ManualActivationForm af = new ManualActivationForm(this, m_License))
			{
				af.ShowDialog();
			}
		}

		private void ImportBtn_Click(object sender, System.EventArgs e)
		{
			if (m_License.ImportLicense())
			{
				// A new TopMost form is passed as owner so the message box is shown above other
				// windows.
				DialogResult dlgResult = MessageBox.Show(new Form()
					{
						TopMost = true
		},
Strings.PSF_LICENSE_IMPORT_SUCCESS,
Strings.PSF_LICENSE_IMPORT_TITLE,
MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				// messages for failures
				DialogResult dlgResult = MessageBox.Show(new Form()
					{
						TopMost = true
		},
Strings.PSF_LICENSE_IMPORT_FAIL_PROLOG +
m_License.LastError.ErrorNumber + Err.SOFTWAREKEY_ERROR_MESSAGE + m_License.LastError.ErrorString,
Strings.PSF_LICENSE_IMPORT_TITLE,
MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			// Reloads after both success and failure, so the display reflects whatever the import
			// left behind.
			LoadLicenseFile();
		}


		private void ExitBtn_Click(object sender, System.EventArgs e)
		{
			Close();
		}


		private void ConfigureBtn_Click(object sender, System.EventArgs e)
		{
			if (m_License.ConfigureLicense())
			{
				DialogResult dlgResult = MessageBox.Show(new Form()
					{
						TopMost = true
		},
Strings.PSF_LICENSE_CONFIGURE_SUCCESS,
Strings.PSF_LICENSE_CONFIGURE_TITLE,
MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				// messages for failures
				DialogResult dlgResult = MessageBox.Show(new Form()
					{
						TopMost = true
		},
Strings.PSF_LICENSE_CONFIGURE_FAIL_PROLOG +
m_License.LastError.ErrorNumber + Err.SOFTWAREKEY_ERROR_MESSAGE + m_License.LastError.ErrorString,
Strings.PSF_LICENSE_CONFIGURE_TITLE,
MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			// Reloads after both success and failure, as the import handler does.
			LoadLicenseFile();
		}

		private void ProductForm_Load(object sender, EventArgs e)
		{
			// Checks an error already recorded on m_License before this form loads any file, so
			// that warning is shown first.
			if (m_License.LastError.ErrorNumber == 9019)
			{
				DialogResult dlgResult = MessageBox.Show(new Form()
					{
						TopMost = true
		},
			Strings.PSF_ACTIVATION_FAILED_INVALID_PROLOG +
				m_License.LastError.ErrorNumber + Err.SOFTWAREKEY_ERROR_MESSAGE + m_License.LastError.ErrorString,
				Strings.PSF_LICENSE_ERROR_TITLE,
				MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			LoadLicenseFile();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Managed components are released only on an explicit Dispose, not from the finalizer
			// path.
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
		/// Places the five buttons in one row at y = 135 + 60 = 195, with each x shifted by -20,
		/// for example Exit at 468 - 20 = 448. It fills the read-only info box from StringResources
		/// and registers ProductForm_Load.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainFormROLicense));
			this.btnDirectActivate = new System.Windows.Forms.Button();
			this.btnIndirectActivate = new System.Windows.Forms.Button();
			this.btnExit = new System.Windows.Forms.Button();
			this.btnImportLicense = new System.Windows.Forms.Button();
			this.txtActivationStatus = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtCustomerInfo = new System.Windows.Forms.Label();
			this.btnConfigure = new System.Windows.Forms.Button();
			this.txtLicenseID = new System.Windows.Forms.TextBox();
			this.txtActivationKey = new System.Windows.Forms.TextBox();
			this.infoTextBox = new System.Windows.Forms.TextBox();
			this.clientarea = new System.Windows.Forms.GroupBox();
			this.clientarea.SuspendLayout();
			this.SuspendLayout();
			int top = 60;
			int leftOffset = -20;
			// 
			// btnDirectActivate
			// 
			this.btnDirectActivate.Enabled = false;
			this.btnDirectActivate.Location = new System.Drawing.Point(43 + leftOffset, 135 + top);
			this.btnDirectActivate.Name = Strings.PSF_ACTIVATE_BUTTON_NAME;
			this.btnDirectActivate.Size = new System.Drawing.Size(105, 23);
			this.btnDirectActivate.TabIndex = 16;
			this.btnDirectActivate.Text = Strings.PSF_ACTIVATE_BUTTON_TEXT;
			this.btnDirectActivate.UseVisualStyleBackColor = true;
			this.btnDirectActivate.Click += new System.EventHandler(this.ConfigureBtn_Click);
			// 
			// btnIndirectActivate
			// 
			this.btnIndirectActivate.Location = new System.Drawing.Point(234 + leftOffset, 135 + top);
			this.btnIndirectActivate.Name = Strings.PSF_E_MAIL_ACTIVATION_BUTTON_NAME;
			this.btnIndirectActivate.Size = new System.Drawing.Size(111, 23);
			this.btnIndirectActivate.TabIndex = 15;
			this.btnIndirectActivate.Text = Strings.PSF_E_MAIL_ACTIVATION_BUTTON_TEXT;
			this.btnIndirectActivate.UseVisualStyleBackColor = true;
			this.btnIndirectActivate.Click += new System.EventHandler(this.IndirectActivateBtn_Click);
			// 
			// btnExit
			// 
			this.btnExit.Location = new System.Drawing.Point(468 + leftOffset, 135 + top);
			this.btnExit.Name = Strings.PSF_EXIT_BUTTON_NAME;
			this.btnExit.Size = new System.Drawing.Size(75, 23);
			this.btnExit.TabIndex = 14;
			this.btnExit.Text = Strings.PSF_EXIT_BUTTON_TEXT;
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.ExitBtn_Click);
			// 
			// btnImportLicense
			// 
			this.btnImportLicense.Location = new System.Drawing.Point(351 + leftOffset, 135 + top);
			this.btnImportLicense.Name = Strings.PSF_IMPORT_LICENSE_BUTTON_NAME;
			this.btnImportLicense.Size = new System.Drawing.Size(111, 23);
			this.btnImportLicense.TabIndex = 13;
			this.btnImportLicense.Text = Strings.PSF_IMPORT_LICENSE_BUTTON_TEXT;
			this.btnImportLicense.UseVisualStyleBackColor = true;
			this.btnImportLicense.Click += new System.EventHandler(this.DirectActivateBtn_Click);
			// 
			// btnConfigure
			// 
			this.btnConfigure.Location = new System.Drawing.Point(154 + leftOffset, 135 + top);
			this.btnConfigure.Name = Strings.PSF_CONFIGURE_BUTTON_NAME;
			this.btnConfigure.Size = new System.Drawing.Size(75, 23);
			this.btnConfigure.TabIndex = 17;
			this.btnConfigure.Text = Strings.PSF_CONFIGURE_BUTTON_TEXT;
			this.btnConfigure.UseVisualStyleBackColor = true;
			this.btnConfigure.Click += new System.EventHandler(this.ImportBtn_Click);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(11, 9);
			this.label3.Name = Strings.PSF_ACTIVATION_STATUS_NAME;
			this.label3.Size = new System.Drawing.Size(40, 20);
			this.label3.Text = Strings.PSF_ACTIVATION_STATUS;
			// 
			// txtActivationStatus
			// 
			this.txtActivationStatus.Location = new System.Drawing.Point(57, 9);
			this.txtActivationStatus.Name = Strings.PSF_ACTIVATION_STATUS_TEXT_NAME;
			this.txtActivationStatus.Size = new System.Drawing.Size(400, 30);
			this.txtActivationStatus.Text = Strings.PSF_ACTIVATION_STATUS_TEXT;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(11, 50);
			this.label1.Name = Strings.PSF_LICENSE_ID_NAME;
			this.label1.Size = new System.Drawing.Size(500, 30);
			this.label1.Text = Strings.PSF_LICENSE_ID;
			// 
			// txtLicenseID
			// 
			this.txtLicenseID.Enabled = false;
			this.txtLicenseID.Location = new System.Drawing.Point(75, 45);
			this.txtLicenseID.Name = Strings.PSF_LICENSE_ID_TEXT_NAME;
			this.txtLicenseID.Size = new System.Drawing.Size(75, 30);
			this.txtLicenseID.Text = Strings.PSF_LICENSE_ID_TEXT;
			this.txtLicenseID.ReadOnly = true;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(11, 80);
			this.label2.Name = Strings.PSF_ACTIVATION_KEY_NAME;
			this.label2.Size = new System.Drawing.Size(40, 13);
			this.label2.TabIndex = 11;
			this.label2.Text = Strings.PSF_ACTIVATION_KEY;
			// 
			// txtActivationKey
			// 
			this.txtActivationKey.Enabled = false;
			this.txtActivationKey.Location = new System.Drawing.Point(75, 75);
			this.txtActivationKey.Name = Strings.PSF_LICENSE_ID_TEXT_NAME;
			this.txtActivationKey.Size = new System.Drawing.Size(75, 30);
			this.txtActivationKey.Text = Strings.PSF_ACTIVATION_KEY_TEXT;
			this.txtActivationKey.ReadOnly = true;
			// 
			// txtCustomerInfo
			// 
			this.txtCustomerInfo.Location = new System.Drawing.Point(11, 110);
			this.txtCustomerInfo.Name = Strings.PSF_CUSTOMER_NAME_NAME;
			this.txtCustomerInfo.Size = new System.Drawing.Size(500, 50);
			this.txtCustomerInfo.TabIndex = 12;
			this.txtCustomerInfo.Text = Strings.PSF_CUSTOMER_NAME;
			// 
			// infoTextBox
			// 
			this.infoTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.infoTextBox.Location = new System.Drawing.Point(0, 0);
			this.infoTextBox.Name = Strings.PSF_LICENSE_INFO_NAME;
			this.infoTextBox.Size = new System.Drawing.Size(500, 315);
			this.infoTextBox.TabIndex = 0;
			this.infoTextBox.TabStop = false;
			this.infoTextBox.Multiline = true;
			this.infoTextBox.ReadOnly = true;
			this.infoTextBox.Font = new System.Drawing.Font(@"Lucida Console", 9F);
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(StringResources.GetString(10719));
			sb.AppendLine("");
			sb.AppendLine(StringResources.GetString(10889));
			sb.AppendLine("");
			sb.AppendLine(StringResources.GetString(11049));
			sb.AppendLine(StringResources.GetString(11227));
			sb.AppendLine("");
			sb.AppendLine(StringResources.GetString(11326));
			sb.AppendLine(StringResources.GetString(10206));
			sb.AppendLine("");
			sb.AppendLine(StringResources.GetString(11470));
			sb.AppendLine("");
			sb.AppendLine(StringResources.GetString(11648));
			sb.AppendLine(StringResources.GetString(11749));
			sb.AppendLine(StringResources.GetString(11891));
			sb.AppendLine(StringResources.GetString(12000));
			sb.AppendLine(StringResources.GetString(12166));
			sb.AppendLine(StringResources.GetString(12257));
			sb.AppendLine(StringResources.GetString(12378));
			sb.AppendLine(StringResources.GetString(12532));
			this.infoTextBox.Text = sb.ToString();
			// 
			// clientarea
			// 
			this.clientarea.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.clientarea.Controls.Add(this.infoTextBox);
			this.clientarea.Location = new System.Drawing.Point(25, 235);
			this.clientarea.Name = Strings.PSF_LICENSE_INFO_GROUP_NAME;
			this.clientarea.Size = new System.Drawing.Size(500, 315);
			this.clientarea.TabIndex = 0;
			this.clientarea.TabStop = false;
			// 
			// ProductForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(550, 570);
			this.Controls.Add(this.btnConfigure);
			this.Controls.Add(this.btnDirectActivate);
			this.Controls.Add(this.btnIndirectActivate);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.btnImportLicense);
			this.Controls.Add(this.txtActivationStatus);
			this.Controls.Add(this.txtCustomerInfo);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtLicenseID);
			this.Controls.Add(this.txtActivationKey);
			this.Controls.Add(this.clientarea);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = Strings.PSF_MAIN_WINDOW_NAME;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = Strings.PSF_MAIN_WINDOW_TEXT;
			this.Load += new System.EventHandler(this.ProductForm_Load);
			this.clientarea.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
