/*
 * Shows a borderless, always-on-top window holding one large number that counts down once per
 * second, and exits the whole application when the count runs out. The timer starts when the form
 * loads. Each tick either lowers the count and shows it, or calls Application.Exit. The form
 * background uses the same color as TransparencyKey, so only the digits are visible over whatever
 * lies beneath.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Teltazo.LicenseInterface
{
    public class NetworkLicenseInvalidCountdownDlg : System.Windows.Forms.Form
    {
        // --------------------------------------------------------------------------
        // Member variables
        // --------------------------------------------------------------------------
        private int timeTillExit;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label msgLbl;
        private System.Windows.Forms.Timer countdownTmr;


        // --------------------------------------------------------------------------
        // Construction
        // --------------------------------------------------------------------------
        public NetworkLicenseInvalidCountdownDlg(int timeTillExit)
        {
            // The controls are built first so that the label exists when the starting count is
            // written to it.
            this.InitializeComponent();
            
            // Starting at 3, the label shows 3, then 2 and 1 on the next two ticks, and the third
            // tick exits, so the count in seconds is roughly the time until exit. A start of 1, 0
            // or a negative value exits on the first tick.
            this.timeTillExit = timeTillExit;
            this.msgLbl.Text = this.timeTillExit.ToString();
        }
        
        // --------------------------------------------------------------------------
        // Event handlers
        // --------------------------------------------------------------------------
        void Form_Shown(object sender, System.EventArgs e)
        {
            // Wired to the Load event; starts the 1000 ms timer.
            this.countdownTmr.Start();
        }

        /// <summary>
        /// Counts down while the value is above 1; once it reaches 1, the next tick ends the
        /// application instead of showing 0.
        /// </summary>
        void CountdownTmr_Tick(object sender, System.EventArgs e)
        {
            if (this.timeTillExit > 1)
            {
                this.timeTillExit--;
                Form_Shown(this.timeTillExit.ToString());
            }
            else
            {
                // Application.Exit asks every open form of the application to close, not just this
                // one.
                System.Windows.Forms.Application.Exit();
            }
        }
        
        /// <summary>
        /// Updates the label, using Invoke to move the update onto the UI thread when called from
        /// another thread. A Windows Forms Timer raises Tick on the UI thread, so the direct path
        /// is the one normally taken.
        /// </summary>
        void Form_Shown(string text)
        {
            if (this.InvokeRequired){
                object ia = this.Invoke(new Form_Shown_Delegate(Form_Shown), new object[] { text});
                return;
            }
            
            this.msgLbl.Text = text;
        }
        

        /// <summary>
        /// Delegate type used to marshal the label update through Invoke.
        /// </summary>
        private delegate void Form_Shown_Delegate(string text);


        // --------------------------------------------------------------------------
        // Deprecated managed component methods
        // --------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // The timer was created in the components container, so disposing the container also
            // stops and releases it.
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
            this.components = new System.ComponentModel.Container();
            this.msgLbl = new System.Windows.Forms.Label();
            this.countdownTmr = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // MsgLbl
            // 
            this.msgLbl.AutoSize = true;
            this.msgLbl.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.msgLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 72F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.msgLbl.Location = new System.Drawing.Point(2, -1);
            this.msgLbl.Name = "MsgLbl";
            this.msgLbl.Size = new System.Drawing.Size(153, 108);
            this.msgLbl.TabIndex = 0;
            this.msgLbl.Text = "0";
            this.msgLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // CountdownTmr
            // 
            this.countdownTmr.Interval = 1000;
            this.countdownTmr.Tick += new System.EventHandler(this.CountdownTmr_Tick);
            // 
            // NetworkLicenseInvalidCountdownDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.ClientSize = new System.Drawing.Size(190, 107);
            this.Controls.Add(this.msgLbl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "NetworkLicenseInvalidCountdownDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Error";
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.Load += new System.EventHandler(this.Form_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
