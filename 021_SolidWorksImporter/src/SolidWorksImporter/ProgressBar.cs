/*
 * A modal progress dialog that runs a BackgroundWorker. Showing the form raises Load, which starts
 * the worker with SubD as its argument, and subclasses do their work in the overridable WorkerWork
 * off the UI thread. Work code updates the label and switches between the continuous bar and the
 * marquee bar through public methods, which use Invoke when called from another thread. When the
 * worker finishes, WorkerDone sets Completed and closes the form. Every close, including the
 * Cancel button that also sets Canceled, requests cancellation and empties the bar, and callers
 * read both flags after ShowDialog returns.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public partial class ProgressBar : Form
    {
        /// <summary>
        /// Tracks which of the two stacked bars is visible: false shows the continuous progressBar1
        /// and true shows the marquee progressBar2. The designer places both bars at the same spot.
        /// </summary>
        private bool isMarquee = false;

        private delegate void UpdateProgress(int percent);
        private delegate void UpdateProgressString(string message);
        private delegate void ChangeProgressStyle();
        private delegate void ChangeMarquee(bool isMarquee);

        private delegate void SendWindowBack();
        private delegate void CloseProgress();

        public BackgroundWorker worker { get; set; }
        public SwAddin addIn { get; set; }
        public string fileName { get; set; }
        public bool Completed { get; protected set; }
        public bool Reset { get; set; }
        public bool Canceled { get; protected set; }
        public string ProgressHeaderText {get; set;} = "Power Surfacing                                                 vendor.example";
        public VPGASubDObject SubD { get; set; }

        private System.Drawing.Point m_Location = new System.Drawing.Point(-1, -1);

        /// <summary>
        /// InitializeComponent must run before InitializeWorker and before any update method,
        /// because those use the designer-built controls. The worker is created here but does not
        /// start until Load.
        /// </summary>
        public ProgressBar(SwAddin addin)
        {
            addIn = addin;
            Completed = false;
            Canceled = false;

            this.InitializeComponent();
            this.InitializeWorker();
        }

        private void ProgressBar_Load(object sender, EventArgs e)
        {
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            m_Location = this.Location;

            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = SolidWorksImporter.GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            this.Text = this.ProgressHeaderText;
            // Starting the worker in Load, not in the constructor, means the window handle exists
            // before WorkerWork calls Invoke through the update methods. SubD reaches WorkerWork
            // as e.Argument.
            worker.RunWorkerAsync(this.SubD);
        }

        /// <summary>
        /// Cancellation is enabled so that Closed can call CancelAsync. Stopping still depends on
        /// WorkerWork checking the worker's CancellationPending.
        /// </summary>
        private void InitializeWorker()
        {
            this.worker = new BackgroundWorker();
            this.worker.WorkerReportsProgress = true;
            this.worker.DoWork += new DoWorkEventHandler(this.WorkerWork);
            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerDone);
            this.worker.ProgressChanged += new ProgressChangedEventHandler(this.WorkerProgressChanged);
            this.worker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Empty by default, so a plain ProgressBar closes as soon as its worker starts and
        /// finishes. Subclasses override it to do the real job on the worker thread.
        /// </summary>
        public virtual void WorkerWork(object sender, DoWorkEventArgs e) { }

        private void UpdateProgressStringInternal(string message)
        {
            this.progressText.Text = message;
            this.progressText.Refresh();
        }

        public void UpdateProgressText(string message, int current, int total)
        {
            // Message "Face ", current 3 and total 10 give "Face 3 of 10", so message needs its
            // own trailing space.
            string msg = message + current + " of " + total;
            if (this.progressText.InvokeRequired)
            {
                // Invoke is synchronous: the worker thread waits until the UI thread has set and
                // repainted the label.
                this.progressText.Invoke(new UpdateProgressString(UpdateProgressStringInternal), msg);
            }
            else
            {
                UpdateProgressStringInternal(msg);
            }
        }

        public void UpdateProgressText(string message)
        {
            if (this.progressText.InvokeRequired)
            {
                this.progressText.Invoke(new UpdateProgressString(UpdateProgressStringInternal), message);
            }
            else
            {
                UpdateProgressStringInternal(message);
            }
        }
        private void SendToBackInternal()
        {
            this.SendToBack();
        }

        public void SendBack()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SendWindowBack(SendToBackInternal));
            }
            else
            {
                this.SendToBackInternal();
            }
        }

        /// <summary>
        /// Flips isMarquee and shows whichever bar it now selects, so two calls return to the bar
        /// you started with. SetMarqueeInternal does the same for an explicit state.
        /// </summary>
        private void ToggleMarqueeInternal()
        {
            this.isMarquee = !this.isMarquee;
            this.progressBar1.Visible = !this.isMarquee;
            this.progressBar1.Refresh();
            this.progressBar2.Value = 50;
            this.progressBar2.Visible = this.isMarquee;
            this.progressBar2.Refresh();
            this.Refresh();
        }

        private void SetMarqueeInternal(bool isMarquee)
        {
            this.isMarquee = isMarquee;
            this.progressBar1.Visible = !isMarquee;
            this.progressBar1.Refresh();
            this.progressBar2.Value = 50;
            this.progressBar2.Visible = isMarquee;
            this.progressBar2.Refresh();
            this.Refresh();
        }

        public void ToggleMarquee()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ChangeProgressStyle(ToggleMarqueeInternal));
            }
            else
            {
                this.ToggleMarqueeInternal();
            }
        }

        public void SetMarquee(bool isMarquee)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ChangeMarquee(SetMarqueeInternal), new object[] { isMarquee });
            }
            else
            {
                this.SetMarqueeInternal(isMarquee);
            }
        }

        /// <summary>
        /// Completed is set before the close, so code after ShowDialog can tell a finished run from
        /// a Cancel-button close. Close runs on the UI thread on both paths, and the Closed handler
        /// then resets the bar.
        /// </summary>
        public virtual void WorkerDone(object sender, RunWorkerCompletedEventArgs e)
        {
            CloseProgress d = new CloseProgress(Close);
            this.Completed = true;
            if (this.InvokeRequired)
            {
                this.Invoke(d);
            }
            else
            {
                this.progressBar1.Value = 0;
                this.Close();
            }
        }

        /// <summary>
        /// Updates reach progressBar1 only once the window handle exists; an update that arrives
        /// before that creates the handle and is dropped. Any exception, such as a percentage
        /// outside the bar's range, is swallowed here.
        /// </summary>
        public void WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    if (this.progressBar1.InvokeRequired)
                    {
                        if (!this.IsHandleCreated)
                        {
                            this.CreateHandle();
                        }
                        else
                        {
                            this.progressBar1.Invoke(new UpdateProgress(UpdateProgressBar), new object[] { e.ProgressPercentage });
                        }
                    }
                    else
                    {
                        UpdateProgressBar(e.ProgressPercentage);
                    }
                }
                else
                {
                    this.CreateHandle();
                }
            }
            catch { }
        }

        /// <summary>
        /// Progress only moves forward. With Value 40, a report of 30 is ignored unless Reset is
        /// set; then Value becomes 30 and Reset is cleared, so each Reset allows one backward step.
        /// </summary>
        private void UpdateProgressBar(int percent)
        {
            if (percent > this.progressBar1.Value)
            {
                this.progressBar1.Value = percent;
                this.progressBar1.Refresh();
            }
            else if (this.Reset)
            {
                this.progressBar1.Value = percent;
                this.progressBar1.Refresh();
                this.Reset = false;
            }
        }

        /// <summary>
        /// Runs on every close, whether from WorkerDone or the Cancel button. CancelAsync only
        /// raises the worker's cancellation flag and does not wait for WorkerWork to return.
        /// </summary>
        public void ProgressBar_Closed(object sender, EventArgs e)
        {
            this.worker.CancelAsync();
            this.progressBar1.Value = 0;
            this.progressBar1.Refresh();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Canceled is set before Close so the caller sees it as soon as ShowDialog returns.
            this.Canceled = true;
            this.Close();
        }

        /// <summary>
        /// When the SolidWorks window handle is non-zero, the control found for it is passed as the
        /// dialog's owner. Otherwise the dialog is shown modally with no owner.
        /// </summary>
        public void ShowDialogAsSWChild()
        {
            IntPtr ipWin = SwUtilities.GetHandleForSWWindow();
            if (ipWin != IntPtr.Zero)
            {
                this.ShowDialog(Control.FromHandle(ipWin));
            }
            else
            {
                this.ShowDialog();
            }
        }
    }
}
