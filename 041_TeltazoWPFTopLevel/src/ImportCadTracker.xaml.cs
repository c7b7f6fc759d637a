/*
 * Runs a CAD import in two background stages and shows its progress in a tracker window.
 * StartTranslation writes a task XML file to the user's local app data folder and starts a worker
 * that runs nPowerTranslator.exe on it, turning each line of its standard output into a progress
 * report that updates the job's status, log and the progress bar. When that stage ends complete
 * and the job is not an export, bw_RunWorkerCompleted chains a second worker that passes the job
 * to UISubdApplicationCommands.OpenWrapper, and bw_RunWorkerCompleted2 then selects the imported
 * objects, refreshes the views and closes the window. The static handlers reach the job through
 * myDict on the window cast from UICallback.TrackerWindow, and a static cancel flag set by the
 * Cancel button is checked at each stage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Data;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphics;
using Teltazo.WPFCommon;
using Microsoft.Win32;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using Teltazo.VPGAGraphManager;
using WpfLibrary;

namespace Teltazo.WPFTopLevel {
    /// <summary>
    /// Interaction logic for ImportCadTracker.xaml
    /// </summary>
    public partial class ImportCadTracker : Window {
        /// <summary>
        /// Maps each running worker to the job it processes. The static handlers look jobs up here
        /// by sender, stage-one entries are removed when they finish, and the whole map is cleared
        /// on each path that closes the window.
        /// </summary>
        public Dictionary<BackgroundWorker, FileTransInfo> myDict = new Dictionary<BackgroundWorker, FileTransInfo>();

        /// <summary>
        /// Static pool, rebuilt with one slot by each constructor. StartTranslation replaces a free
        /// slot with a fresh worker and bw_RunWorkerCompleted appends every second-stage worker, so
        /// the list can grow beyond one.
        /// </summary>
        static List<BackgroundWorker> Workers { get; set; }
        public BindingList<FileTransInfo> Jobs { get; set; }
        public bool ShowWireframeOnlyOn {
            get;
            set;
        }

        /// <summary>
        /// Static, so it is shared by every window; only the constructor resets it to false.
        /// </summary>
        static bool m_canceledTranslation = false;

        /// <summary>
        /// False from the moment a translation starts; true again after a cancel in either stage or
        /// after the second stage completes.
        /// </summary>
        public static bool JobDone {
            set;
            get;
        }

        public ImportCadTracker() {
            m_canceledTranslation = false;
            Jobs = new BindingList<FileTransInfo>();

            int num = 1;
            Workers = new List<BackgroundWorker>(num);
            for (int i = 0; i < num; i++) {
                Workers.Add(new BackgroundWorker());
            }

            InitializeComponent();
            Owner = UICallback.GetMainWindow() as Window;
            // Places the window 200 units right of and below the main window's top-left corner.
            this.Left = UICallback.MainWindowLeft() + 200;
            this.Top = UICallback.MainWindowTop() + 200;
        }

        public void AddJob(FileTransInfo input) {
            // The output path keeps the input's folder and name and swaps the extension, e.g.
            // a.step becomes a.IwProd.
            string fileName = Path.ChangeExtension(input.inputFile, "IwProd").ToString();
            input.outputFile = fileName;
            Jobs.Add(input);
            fileLabel.Content = input.ShortName;

            // Each call rebinds the log list to this job's TransLog, so the list shows only the
            // most recently added job.
            Binding binding = new Binding("TransLog");
            binding.Mode = BindingMode.TwoWay;
            binding.Source = input;
            logListBox.SetBinding(ListBox.ItemsSourceProperty, binding);
        }

        public void BeginTranslation() {
            // Jobs[0] throws if AddJob has not been called first.
            StartTranslation(Jobs[0]);
        }

        private void importButton_Click(object sender, RoutedEventArgs e) {
            //start background worker
            StartTranslation(Jobs[0]);
        }

        private void StartTranslation(FileTransInfo info) {
            string outputPath = UICallback.GetLocalUserAppDataPath();

            string xmlDoc = XmlHelper.GenerateTaskXML(info);

            // Appends the file element with the job's long name and the .IwProd output path, then
            // closes the task element opened by GenerateTaskXML.
            xmlDoc += " <file nameIn=\"" + info.LongName + "\" nameOut=\"" + Path.ChangeExtension(info.inputFile, "IwProd").ToString() + "\" />" + Environment.NewLine;
            xmlDoc += "</task>" + Environment.NewLine;

            string frontXml = "<?xml version=\"1.0\"?><job name=\"" + "Cyborg3DJob" +
                           "\" description=\"nPower Translation\" owner=\"Jordan\" priority=\"1\" group=\"Jordan\">";

            string exportString = xmlDoc;
            // Built by plain concatenation; bw_DoImportWork rebuilds the same string to find and
            // delete this file, so both must stay in step.
            string tempxmlFile = outputPath + "Translation.xml";

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("XML FileName={0}", tempxmlFile);
            info.m_transLog.Add(sb.ToString());

            // Overwrites any earlier task file; the finally block in bw_DoImportWork deletes it
            // whatever the outcome.
            StreamWriter sw = new StreamWriter(tempxmlFile);
            sw.WriteLine(exportString);
            sw.Close();

            JobDone = false;

            // Cursor stays frozen and UI actions stay off until a completion handler restores
            // them.
            UICallback.SetBusyCursor();
            UICallback.FreezeAppCursor();
            Global.CommandModeController.UIActionsTurnedOff = true;

            // Loop through the worker pool and look for a worker that's not busy
            for (int i = 0; i < Workers.Count; i++) {
                // A null or idle slot is used. If every slot is busy the loop ends without
                // starting anything and the job's status is left unchanged.
                if (Workers[i] != null && Workers[i].IsBusy) {
                    continue;
                }

                // Use an available worker.
                BackgroundWorker thisWorker = new BackgroundWorker();
                thisWorker.WorkerReportsProgress = true;
                thisWorker.WorkerSupportsCancellation = true;
                info.m_status = TranslationJobStatus.InProgress;
                thisWorker.DoWork += new DoWorkEventHandler(bw_DoImportWork);
                thisWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                thisWorker.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                thisWorker.RunWorkerAsync();
                Workers[i] = thisWorker;

                myDict.Add(thisWorker, info);

                break;
            }
        }

        public void ProcessPendingJobs() {
            for (int i = 0; i < Jobs.Count; i++) {
                // Starts only the first pending job; later ones wait for another call.
                if (Jobs[i].MyStatus == TranslationJobStatus.Pending) {
                    StartTranslation(Jobs[i]);
                    break;
                }
            }
        }

        /// <summary>
        /// ProgressChanged is raised through the synchronization context captured by
        /// RunWorkerAsync, so when the worker is started from the UI thread this may touch
        /// controls. Only 0 (Failed) and 100 (Complete) change the job status; a report of 45 just
        /// moves the bar and adds a log line.
        /// </summary>
        static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            if (UICallback.TrackerWindow is ImportCadTracker) {
                BackgroundWorker bgw = sender as BackgroundWorker;
                FileTransInfo fileTransInfo = null;
                (UICallback.TrackerWindow as ImportCadTracker).myDict.TryGetValue(bgw, out fileTransInfo);

                if (fileTransInfo != null) {
                    if (e.ProgressPercentage == 0) {
                        fileTransInfo.MyStatus = TranslationJobStatus.Failed;
                    } else if (e.ProgressPercentage == 100) {
                        fileTransInfo.MyStatus = TranslationJobStatus.Complete;
                    }

                    (UICallback.TrackerWindow as ImportCadTracker).myProgressBar.Value = e.ProgressPercentage;
                    (UICallback.TrackerWindow as ImportCadTracker).myProgressBar.Refresh();
                    (UICallback.TrackerWindow as ImportCadTracker).Refresh();

                    fileTransInfo.Percentage = e.ProgressPercentage;
                    // The log line goes into TransLog, which the bound list box displays.
                    fileTransInfo.TransLog.Add(e.UserState.ToString());
                }
            }
        }

        static void bw_DoImportWork(object sender, DoWorkEventArgs e) {
            // Fixes the worker thread's culture so text handling does not depend on the user's
            // regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            string tempxmlFile = UICallback.GetLocalUserAppDataPath() + "Translation.xml";

            BackgroundWorker thisWorker = sender as BackgroundWorker;
            FileTransInfo fileTransInfo = null;
            (UICallback.TrackerWindow as ImportCadTracker).myDict.TryGetValue(thisWorker, out fileTransInfo);

            // Percentages 1 to 3 log the command line without changing the job status.
            thisWorker.ReportProgress(1, "[Reading File]");
            thisWorker.ReportProgress(2, "nPowerTranslator.exe");
            thisWorker.ReportProgress(3, " -f \"" + tempxmlFile + "\"");

            try {
                ProcessStartInfo pStart;
                // Resolved against the process's current directory.
                if (File.Exists("nPowerTranslator.exe")) {
                    pStart = new System.Diagnostics.ProcessStartInfo("nPowerTranslator.exe", " -f \"" + tempxmlFile + "\"");
                } else {
                    // Returning still runs the finally block, so the task XML is removed.
                    thisWorker.ReportProgress(100, "[Failed...No Translator Found]");
                    Thread.Sleep(100);
                    return;
                }

                Process proc = new System.Diagnostics.Process();
                // Redirecting standard output requires UseShellExecute to be false.
                pStart.UseShellExecute = false;
                pStart.RedirectStandardOutput = true;
                pStart.CreateNoWindow = true;
                pStart.ErrorDialog = true;
                proc.StartInfo = pStart;
                proc.Start();

                // A translator that has already exited gives no output to read, so the job is
                // reported at 0, which marks it Failed.
                if (proc.HasExited) {
                    MessageBox.Show("Error finding Translator.  Please contact support.");
                    thisWorker.ReportProgress(0, "[Error finding translator]");
                    Thread.Sleep(10);
                    return;
                }

                StreamReader reader = proc.StandardOutput;
                string input = "";
                int total = 0;

                // ReadLine blocks until the translator writes a line and returns null once its
                // output stream closes.
                while ((input = reader.ReadLine()) != null) {
                    string anotherinput = input;
                    // ExtractPercent rewrites input, so the untouched copy in anotherinput is what
                    // goes to the log.
                    ExtractPercent(ref input, out total);
                    if (thisWorker != null) {
                        thisWorker.ReportProgress(total, anotherinput);

                        // Cancellation is seen only after a line arrives. Close and Dispose
                        // release this component's handle to the process; they do not stop it.
                        if (m_canceledTranslation) {
                            proc.Close();
                            proc.Dispose();
                            e.Cancel = true;
                            return;
                        }

                        // Pauses 100 ms per line, which paces the reports sent to the UI thread.
                        Thread.Sleep(100);
                    }
                }

                // The final 100 report marks the job Complete in the UI handler, and the status is
                // also set here directly.
                thisWorker.ReportProgress(100, "[Done Translation.]");
                if (fileTransInfo != null) {
                    fileTransInfo.MyStatus = TranslationJobStatus.Complete;
                }

                Thread.Sleep(100);

                return;
            } finally {
                // Runs on every exit path: success, missing translator, early exit, cancel or
                // exception.
                if (File.Exists(tempxmlFile)) {
                    File.Delete(tempxmlFile);
                }
            }
        }

        /// <summary>
        /// Reads the two characters at index 1 and 2 as a number whenever the line contains '['
        /// anywhere. For "[45 Reading]" total is 45 and status becomes "[ Reading]"; for
        /// "[Reading]" "Re" fails to parse and total stays 0.
        /// </summary>
        private static void ExtractPercent(ref string status, out int total) {
            total = 0;

            if (status.Contains('[')) {
                string strPer = "";
                strPer += status.ElementAt(1).ToString();
                strPer += status.ElementAt(2).ToString();

                if (Int32.TryParse(strPer, out total)) {
                    status = status.Remove(1, 2);
                }
            }
        }

        static
        void bw_DoImportWork2(object sender, DoWorkEventArgs e) {
            // Cancel is checked once, before the job is handed to OpenWrapper.
            if (!m_canceledTranslation) {
                BackgroundWorker thisWorker = sender as BackgroundWorker;
                FileTransInfo fileTransInfo = null;
                (UICallback.TrackerWindow as ImportCadTracker).myDict.TryGetValue(thisWorker, out fileTransInfo);

                // The worker is stored on the job before the job and these event args are passed
                // on.
                fileTransInfo.m_worker = thisWorker;
                UISubdApplicationCommands.OpenWrapper(fileTransInfo, e);
            } else {
                (UICallback.TrackerWindow as ImportCadTracker).myDict.Clear();

                (UICallback.TrackerWindow as ImportCadTracker).Close();
                UICallback.UnFreezeAppCursor();
                UICallback.SetDefaultCursor();
                ImportCadTracker.JobDone = true;

                e.Cancel = true;
            }
        }

        static
        void bw_RunWorkerCompleted2(object sender, RunWorkerCompletedEventArgs e) {
            BackgroundWorker thisWorker = sender as BackgroundWorker;

            string tempxmlFile = UICallback.GetLocalUserAppDataPath();
            FileTransInfo fileTransInfo = null;
            (UICallback.TrackerWindow as ImportCadTracker).myDict.TryGetValue(thisWorker, out fileTransInfo);
            // outputFile already ends in .IwProd, so ChangeExtension returns the same path. The
            // intermediate file is deleted and any error is swallowed so the cleanup below still
            // runs.
            string outFileName = Path.ChangeExtension(fileTransInfo.outputFile, "IwProd").ToString();

            try {
                if (File.Exists(outFileName)) {
                    File.Delete(outFileName);
                }
            } catch {
            }

            (UICallback.TrackerWindow as ImportCadTracker).myDict.Clear();

            (UICallback.TrackerWindow as ImportCadTracker).Close();

            (UICallback.ObjectViewerWindow as ObjectViewer).ContainerChanged(true);

            Global.ClearEditObject();
            Global.ActiveViewport.Zoom(false, false);

            // On cancel the objects produced by the import command are disposed along with the
            // command; otherwise they become the sole selection.
            if (fileTransInfo.m_importCmd != null) {
                ImportObjectsCmd curImportCmd = fileTransInfo.m_importCmd as ImportObjectsCmd;
                IwTArray<GraphicObject> tempObjectList = curImportCmd.GetOutputGraphicObjects() as IwTArray<GraphicObject>;
                if (m_canceledTranslation) {
                    foreach (GraphicObject go in tempObjectList) {
                        go.Dispose();
                    }
                    curImportCmd.Dispose();
                } else {
                    Global.OpenContext.ObjectExec.Select(tempObjectList, SelectAction.SelectOnly);
                }
            }

            UICallback.RefreshObjectAndHistoryViewer();
            Global.RepaintAllViews();

            UICallback.UnFreezeAppCursor();
            UICallback.SetDefaultCursor();
            // Last step of a completed second stage.
            JobDone = true;
        }

        static void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            BackgroundWorker thisWorker = sender as BackgroundWorker;

            // Cancel during the first stage skips the second stage and closes the window.
            if (m_canceledTranslation) {
                (UICallback.TrackerWindow as ImportCadTracker).myDict.Remove(thisWorker);
                (UICallback.TrackerWindow as ImportCadTracker).myDict.Clear();
                (UICallback.TrackerWindow as ImportCadTracker).Close();
                UICallback.UnFreezeAppCursor();
                UICallback.SetDefaultCursor();
                ImportCadTracker.JobDone = true;

                return;
            }

            FileTransInfo fileTransInfo = null;
            (UICallback.TrackerWindow as ImportCadTracker).myDict.TryGetValue(thisWorker, out fileTransInfo);
            // Only a first stage marked Complete for a non-export job goes on to the second stage.
            if (fileTransInfo != null && fileTransInfo.MyStatus == TranslationJobStatus.Complete && !fileTransInfo.IsExport) {
                fileTransInfo.m_showWireframeOnly = (UICallback.TrackerWindow as ImportCadTracker).ShowWireframeOnlyOn;
                fileTransInfo.m_brepsNeedCleanup = true;
                fileTransInfo.TransLog.Clear();

                // Convert to top level
                BackgroundWorker thisWorker2 = new BackgroundWorker();
                thisWorker2.WorkerReportsProgress = true;
                thisWorker2.WorkerSupportsCancellation = true;
                (UICallback.TrackerWindow as ImportCadTracker).myDict.Add(thisWorker2, fileTransInfo);
                thisWorker2.DoWork += new DoWorkEventHandler(bw_DoImportWork2);
                thisWorker2.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted2);
                thisWorker2.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                // Appended to the static pool, growing it by one per chained job.
                Workers.Add(thisWorker2);

                thisWorker2.RunWorkerAsync();

            }

            (UICallback.TrackerWindow as ImportCadTracker).myDict.Remove(thisWorker);

            // Turns UI actions back on once the first stage has finished and was not cancelled.
            Global.CommandModeController.UIActionsTurnedOff = false;
        }

        /// <summary>
        /// Read-only view of the static cancel flag.
        /// </summary>
        public static bool CanceledTranslation {
            get { return m_canceledTranslation; }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            // Only sets the flag; each stage notices it at its next check.
            m_canceledTranslation = true;
        }

        private void WireframeOnlyCheckBox_Click(object sender, RoutedEventArgs e) {
            // Toggles instead of reading the check box, so it stays in step with the box only
            // while both start unset.
            ShowWireframeOnlyOn = !ShowWireframeOnlyOn;
        }
    }
}
