/*
 * Runs a NetworkSemaphore search for an open seat while showing progress, and closes with
 * DialogResult OK if a seat was opened or Cancel otherwise. When the form loads it subscribes to
 * the semaphore's progress and completion events and starts the search. The callbacks may arrive
 * on other threads, so each one re-enters itself on the UI thread through Invoke. Every close,
 * whether from completion, the Cancel button or Esc, passes through FormClosing, which cancels the
 * search.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using com.softwarekey.Client.Licensing.Network;

namespace Teltazo.LicenseInterface
{
    public class NetworkLicenseSearchForm : System.Windows.Forms.Form
    {
        // --------------------------------------------------------------------------
        // Member variables
        // --------------------------------------------------------------------------
        private NetworkSemaphore semaphore;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnCancel;


        // --------------------------------------------------------------------------
        // Construction
        // --------------------------------------------------------------------------
        public NetworkLicenseSearchForm(NetworkSemaphore semaphore)
        {
            // The semaphore belongs to the caller, who creates and configures it; this form only
            // subscribes to it, starts it and cancels it.
            this.semaphore = semaphore;

            this.InitializeComponent();
        }


        // --------------------------------------------------------------------------
        // Event handlers
        // --------------------------------------------------------------------------
        private void This_Shown(object sender, System.EventArgs e)
        {
            // Register an event handler for "Search" progress
            this.semaphore.SearchProgress += this.It_SearchProgress;
            // Both handlers are attached before Search is called, so no early progress or
            // completion event is missed.
            this.semaphore.SearchCompleted += this.It_SearchCompleted;

            // Starts the search; results come back only through the two handlers.
            semaphore.Search(); // Begin semaphore search
        }
        
        void It_SearchCompleted(object sender, SearchCompletedEventArgs e)
        {
            // Invoke blocks the calling thread until the UI thread has run the handler, so the
            // completion result is applied in order with earlier progress updates.
            if (this.InvokeRequired){
                object ia = this.Invoke(new It_SearchCompleted_Delegate(this.It_SearchCompleted), new object[] { sender, e });
                return;
            }
            
            // SeatOpened decides the dialog result. In both cases Close raises FormClosing, so
            // CancelSearch is also called after a search that has already finished.
            if (e.SeatOpened)
            {
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                this.Close();
            }
            else
            {
                this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                this.Close();
            }
        }
        
        void It_SearchProgress(object sender, SearchProgressEventArgs e)
        {
            // Same marshalling as completion: progress from a worker thread is re-run on the UI
            // thread.
            if (this.InvokeRequired){
                object ia = this.Invoke(new It_SearchProgress_Delegate(this.It_SearchProgress), new object[] { sender, e });
                return;
            }
            
            // The bar stays hidden until the first report arrives. ProgressPercentage must stay
            // within the bar's default 0–100 range, or setting Value throws.
            this.progressBar.Visible = true;
            this.progressBar.Value = e.ProgressPercentage;
        }
        
        private void This_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Runs on every close, including the Cancel button and Esc, which both set
            // DialogResult Cancel through the button.
            this.semaphore.CancelSearch();  // Cancel semaphore search
        }


        /// <summary>
        /// Delegate types that let each callback pass itself to Invoke with the same arguments.
        /// </summary>
        private delegate void It_SearchCompleted_Delegate(object sender, SearchCompletedEventArgs e);
        private delegate void It_SearchProgress_Delegate(object sender, SearchProgressEventArgs e);


        // --------------------------------------------------------------------------
        // Deprecated managed component methods
        // --------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Disposes the container's components when disposing managed resources, then lets the
            // base form dispose its controls.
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
        /// Builds a hidden progress bar and a Cancel button, and wires Load to start the search and
        /// FormClosing to cancel it. ControlBox is false, so the window has no close box and the
        /// Cancel button or Esc are the user's only ways to close it.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(46, 35);
            this.progressBar.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(506, 35);
            this.progressBar.TabIndex = 0;
            this.progressBar.Visible = false;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(243, 108);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(112, 35);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // NetworkLicenseSearchForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(598, 194);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkLicenseSearchForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Searching for an opened seat.   Cancelling this process will close the applicat" +
                "ion.";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.This_FormClosing);
            this.Load += new System.EventHandler(this.This_Shown);
            this.ResumeLayout(false);

        }
    }
}
