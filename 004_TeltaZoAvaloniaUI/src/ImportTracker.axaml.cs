/*
 * Runs CAD import and export jobs through an external translator program and shows their progress
 * in a job grid and log list. AddJob gives a FileTransInfo an intermediate .IwProd path in the
 * local app-data folder, stores it as Job, and calls StartTranslation. StartTranslation writes a
 * Translation.xml task file there and starts a BackgroundWorker. The worker runs the translator on
 * that file and turns each line it prints into a progress report. The static progress and
 * completion handlers reach the window through GlobalCore.UICallback.TrackerWindow to update Job,
 * and on a finished import hand the result to UISubdApplicationCommands.OpenWrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
    public partial class ImportTracker : ApplicationWindow
    {
        private static BackgroundWorker Worker { get; set; }
        public FileTransInfo Job { get; set; }

        public ImportTracker()
        {
            Worker = new BackgroundWorker();

            // Owner is set to the main window before the XAML is loaded.
            Owner = GlobalCore.UICallback.GetMainWindow() as Window;

            InitializeComponent();
            JobLister.DataContext = Job;
        }

        public void AddJob(FileTransInfo input)
        {
            // The app-data path is concatenated directly, so it must already end with a separator;
            // a ShortName of gear.step gives <appdata>gear.IwProd.
            string outputStreamPath = GlobalCore.GetLocalUserAppDataPath()
                + Path.ChangeExtension(input.ShortName, "IwProd");

            input.outputFile = outputStreamPath;
            Job = input;
            StartTranslation(input);
        }

        private void StartTranslation(FileTransInfo info)
        {
            // Import jobs translate the chosen file into the .IwProd file, and export jobs
            // translate the .IwProd file into the chosen file; the file element below swaps nameIn
            // and nameOut to match.
            var userAppData = GlobalCore.GetLocalUserAppDataPath();
            var taskXML = XmlHelper.GenerateTaskXML(info);

            if (info.IsExport == false)
            {
                // SecurityElement.Escape turns quotes, ampersands and angle brackets in paths into
                // XML entities, so the attribute values stay well formed.
                taskXML += " <file nameIn=\"" + SecurityElement.Escape(info.LongName) + "\" nameOut=\"" + SecurityElement.Escape(userAppData + Path.ChangeExtension(info.ShortName, "IwProd")) +
                    "\" />" + Environment.NewLine;
            }
            else
            {
                taskXML += " <file nameIn=\"" + SecurityElement.Escape(userAppData + Path.ChangeExtension(info.ShortName, "IwProd")) + "\" nameOut=\"" + SecurityElement.Escape(info.LongName) +
                    "\" />" + Environment.NewLine;
            }

            // The task element is opened by GenerateTaskXML and closed here after its single file
            // entry.
            taskXML += "</task>" + Environment.NewLine;

            var tall = taskXML;

            // Every job writes to the same Translation.xml, replacing the previous task; the
            // worker later passes this path to the translator.
            using (var outfile = new StreamWriter(userAppData + "Translation.xml"))
            {
                outfile.WriteLine(tall);
                outfile.Close();
            }

            // A new worker is created for each run and wired to the static handlers below, which
            // find the job through the tracker window rather than through the worker.
            var tempBw = new BackgroundWorker
            {
                WorkerReportsProgress = true, WorkerSupportsCancellation = true
            };

            // The status is set before the worker starts, so the grid shows the job as translating
            // while the task runs.
            info.MyStatus = TranslationJobStatus.Translating;

            if (info.m_isExport == true)
                tempBw.DoWork += new DoWorkEventHandler(bw_DoExportWork);
            else
                tempBw.DoWork += new DoWorkEventHandler(bw_DoImportWork);

            tempBw.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            tempBw.ProgressChanged +=
                new ProgressChangedEventHandler(bw_ProgressChanged);

            tempBw.RunWorkerAsync();
        }

        public void ProcessPendingJobs()
        {
            // Starts the current Job again, which rewrites Translation.xml and launches a new
            // worker for it.
            StartTranslation(Job);
        }

        /// <summary>
        /// Runs on the UI thread for each report. A percentage of 0 sets the job to Error and 100
        /// sets it to Done; any other value only updates Percentage. Every report's text is
        /// appended to TransLog, and the log list scrolls to its last item.
        /// </summary>
        static void bw_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            Console.WriteLine("Percentage: " + e.ProgressPercentage.ToString());
            Console.WriteLine("Log: " + e.UserState.ToString());

            var tracker = GlobalCore.UICallback.TrackerWindow as ImportTracker;

            if (tracker != null)
            {
                var job = tracker.Job;
                if (job != null)
                {
                    if (e.ProgressPercentage == 0)
                        job.MyStatus = TranslationJobStatus.Error;
                    else if (e.ProgressPercentage == 100)
                        job.MyStatus = TranslationJobStatus.Done;

                    job.Percentage = e.ProgressPercentage;
                    job.TransLog.Add(e.UserState.ToString());

                    int count = (GlobalCore.UICallback.TrackerWindow as ImportCadTracker).logListBox.Items.Count;

                    var items = (GlobalCore.UICallback.TrackerWindow as ImportCadTracker).logListBox.Items;

                    (GlobalCore.UICallback.TrackerWindow as ImportCadTracker).logListBox.ScrollIntoView(items[count - 1]);

                    (GlobalCore.UICallback.TrackerWindow as ImportCadTracker).logListBox.Refresh();
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It reports a missing translator without starting a process.
        /// Otherwise it launches the translator on Translation.xml and forwards each line of its
        /// standard output as a progress report, finishing with a report of 100.
        /// </summary>
        static void bw_DoImportWork(object? sender, DoWorkEventArgs e)
        {
            // Only this worker thread's culture is changed, so number and date formatting on it
            // use en-US conventions regardless of the user's locale.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            var bgw = sender as BackgroundWorker;
            var outputStream = GlobalCore.GetLocalUserAppDataPath() + @"Translation.xml";
            var pgmStream = GlobalCore.UICallback.GetApplicationDirectory() + @"\nPowerTranslator.exe";

            ProcessStartInfo processStartInfo;

            if (File.Exists(pgmStream))
            {
                // The task file path is wrapped in quotes in the -f: argument, so paths with
                // spaces reach the translator as a single argument.
                processStartInfo = new ProcessStartInfo(pgmStream, " -f:\"" + outputStream + "\"");
            } 
            else
            {
                bgw.ReportProgress(100, "[Failed...No Translator Found]");
                Thread.Sleep(100);
                return;
            }

            Process process = new Process();

            // Standard output can only be redirected when UseShellExecute is false.
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.ErrorDialog = true;

            process.StartInfo = processStartInfo;
            process.Start();


            // A translator that has already exited right after Start is treated as not found, and
            // the 0 report marks the job as Error.
            if (process.HasExited)
            {
                MessageBox.Show("Error finding Translator.  Please contact support.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
                bgw.ReportProgress(0, "[Error finding translator]");
                Thread.Sleep(10);
                return;
            }
            StreamReader std_out = process.StandardOutput;
            string strLine = "";
            int totalValue = 0;
            // ReadLine returns null once the translator closes its output, which ends the loop.
            while ((strLine = std_out.ReadLine()) != null)
            {
                ExtractPercent(ref strLine, out totalValue);

                if (bgw != null)
                {
                    bgw.ReportProgress(totalValue, strLine);
                    Thread.Sleep(10);
                }
            }

            // This final report carries 100, which bw_ProgressChanged turns into Done.
            bgw.ReportProgress(100, "[Done Translation.]");
            Thread.Sleep(100);
        }
        /// <summary>
        /// Runs the same translator loop as the import worker for an export job. The finally block
        /// always deletes the intermediate .IwProd file, after success, after an exception, and on
        /// the early return when no translator is found.
        /// </summary>
        static void bw_DoExportWork(object? sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            var data = (GlobalCore.UICallback.TrackerWindow as ImportCadTracker);
            var bgw = sender as BackgroundWorker;

            // The job is read before the try block so that the finally block can build the
            // intermediate file name from it.
            FileTransInfo job = data.Job;

            var path = GlobalCore.GetLocalUserAppDataPath();

            try
            {


                var outputStream = path + @"Translation.xml";
                var pgmStream = GlobalCore.UICallback.GetApplicationDirectory() + @"\nPowerTranslator.exe";

                ProcessStartInfo processStartInfo = null;

                if (File.Exists(pgmStream))
                    processStartInfo = new ProcessStartInfo(pgmStream, " -f:\"" + outputStream + "\"");
                else
                {
                    bgw.ReportProgress(100, "[Failed...No Translator Found]");
                    return;
                }

                Process process = new Process();

                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.ErrorDialog = true;

                process.StartInfo = processStartInfo;

                process.Start();
                StreamReader std_out = process.StandardOutput;

                string strLine = "";
                int totalValue = 0;
                while ((strLine = std_out.ReadLine()) != null)
                {
                    ExtractPercent(ref strLine, out totalValue);

                    if (bgw != null)
                    {
                        bgw.ReportProgress(totalValue, strLine);

                        Thread.Sleep(100);
                    }
                }
                bgw.ReportProgress(100, "[Done Translation.]");
                Thread.Sleep(100);
            }
            finally
            {
                var stream = path + Path.ChangeExtension(job.ShortName, "IwProd");
                if (File.Exists(stream))
                    File.Delete(stream);
            }
        }

        /// <summary>
        /// Reads a two-digit percentage from the characters at positions 1 and 2 and removes them
        /// from the line. For example, "[45%] Writing" gives 45 and becomes "[%] Writing". The
        /// check is only that a '[' appears anywhere in the line.
        /// </summary>
        private static void ExtractPercent(ref string status, out int total)
        {
            // total stays 0 when the line has no '[' or when those two characters are not digits;
            // the line is then left unchanged.
            total = 0;

            if (status.Contains('['))
            {
                if (int.TryParse("" + status.ElementAt(1) + status.ElementAt(2), out total))
                {
                    status = status.Remove(1, 2);
                }
            }
        }

        /// <summary>
        /// Opens the translated model only when the job is an import whose status reached Done. The
        /// worker is stored on the job before OpenWrapper is called. ProcessPendingJobs is then
        /// called whether or not a job was present.
        /// </summary>
        static void bw_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            var bgw = sender as BackgroundWorker;
            var Job = (GlobalCore.UICallback.TrackerWindow as ImportCadTracker).Job;

            if (Job != null)
            {
                if (Job.MyStatus == TranslationJobStatus.Done && !Job.IsExport)
                {
                    Job.m_worker = bgw;
                    UISubdApplicationCommands.OpenWrapper(Job, e);
                }
            }

            (GlobalCore.UICallback.TrackerWindow as ImportCadTracker).ProcessPendingJobs();
        }

        /// <summary>
        /// Lets the user pick a single CAD file and queues it as an import job. Cancelling or
        /// closing the dialog shows an error message. A file whose extension is not in the list is
        /// ignored without any message.
        /// </summary>
        private void AddImportButton_Click(object? sender, RoutedEventArgs e)
        {
            string path = "";
            bool? result = false;
            OpenFileDialog? panel = null;

            panel = new OpenFileDialog();
            try
            {
                panel.Multiselect = false;
                panel.ReadOnlyChecked = false;
                panel.DefaultExt = "*.step";
                panel.Filter = "CAD Import | *.sat; *.igs; *.iges; *.stp; *.step; *.3dm";

                result = panel.ShowDialog(null);

                if (result == true)
                    path = panel.FileName;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }

            if (result == true)
            {
                // ToLower makes the extension check case-insensitive, so GEAR.STEP is accepted.
                if (path.ToLower().EndsWith(".sat") ||
                path.ToLower().EndsWith(".stp") ||
                path.ToLower().EndsWith(".step") ||
                path.ToLower().EndsWith(".igs") ||
                path.ToLower().EndsWith(".iges") ||
                path.ToLower().EndsWith(".3dm"))
                {
                    string longFile = path;
                    // The file name is the last piece after splitting on slashes and backslashes;
                    // C:\parts\gear.step gives gear.step.
                    string shortFile = path.Split(new[] { "\\", "//", @"\\", "////" }, StringSplitOptions.None).Last();

                    FileTransInfo data = new FileTransInfo(longFile, shortFile, false);

                    AddJob(data);
                }
            }
            else
            {
                MessageBox.Show("Error: Please select a valid cad file name.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
            }
        }

        /// <summary>
        /// Lets the user choose an export file and queues it as an export job, with the output
        /// format taken from the extension. Both .stp and .step map to STEP, and both .igs and
        /// .iges map to IGES.
        /// </summary>
        private void AddExportButton_Click(object? sender, RoutedEventArgs e)
        {
            string path = "";
            bool? result = false;
            SaveFileDialog? panel = null;

            panel = new SaveFileDialog();
            try
            {
                panel.AddExtension = true;
                panel.ValidateNames = true;
                panel.OverwritePrompt = true;
                panel.DefaultExt = "*.step";
                panel.Filter = "Sat | *.sat; |Step |*.step; |Iges |*.iges ";

                result = panel.ShowDialog(null);

                if (result == true)
                    path = panel.FileName;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }

            if (result == true)
            {
                if (path.ToLower().EndsWith(".sat") ||
                path.ToLower().EndsWith(".stp") ||
                path.ToLower().EndsWith(".step") ||
                path.ToLower().EndsWith(".igs") ||
                path.ToLower().EndsWith(".iges") ||
                path.ToLower().EndsWith(".3dm"))
                {
                    string longFile = path;
                    string shortFile = path.Split(new[] { "\\", "//", @"\\", "////" }, StringSplitOptions.None).Last();

                    FileTransInfo data = new FileTransInfo(longFile, shortFile, true);

                    data.units = 9; //Set to let the translator determine the units.
                    if (path.ToLower().EndsWith(".sat"))
                        data.OutputType = ExportType.SAT;
                    else if (path.ToLower().EndsWith(".stp") || path.ToLower().EndsWith(".step"))
                        data.OutputType = ExportType.STEP;
                    else if (path.ToLower().EndsWith(".igs") || path.ToLower().EndsWith(".iges"))
                        data.OutputType = ExportType.IGES;
                    else if (path.ToLower().EndsWith("3dm"))
                        data.OutputType = ExportType.RHINO;
                    else
                    {
                        MessageBox.Show("Unknown Export type, Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
                        return;
                    }

                    AddJob(data);
                }
            }
            else
            {
                MessageBox.Show("Error: Please select a valid cad file name.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);

            }
        }

        /// <summary>
        /// Builds a context menu with one item for a job row when the clicked control sits in a
        /// DataGridCell bound to a FileTransInfo. Import rows get Add To Scene and export rows get
        /// Test with Re-Import. The item is enabled only for Done jobs, and the menu opens only
        /// when Percentage has reached 100. Right-clicks outside a job cell remove the grid's menu.
        /// </summary>
        private void JobLister_ContextMenuOpening(object? sender, ContextRequestedEventArgs e)
        {
            var source = e.Source as Control;
            if (source != null &&
                source.Parent != null &&
               source.Parent.GetType() == typeof(DataGridCell))
            {
                var dg = source.Parent as DataGridCell;
                var selCtx = dg.DataContext as FileTransInfo;
                if (selCtx != null)
                {
                    var dataGrid = e.Source as DataGrid;
                    if (dataGrid != null)
                    {
                        dataGrid.ContextMenu = new ContextMenu();

                        var item = new MenuItem();

                        if (selCtx.IsExport == false)
                        {
                            item.Header = "Add To Scene";
                            item.Click += import_Click;
                        } else
                        {
                            item.Header = "Test with Re-Import";
                            item.Click += testImport_Click;
                        }

                        if (selCtx.MyStatus == TranslationJobStatus.Done)
                            item.IsEnabled = true;
                        else item.IsEnabled = false;

                        // The clicked item's handler reads the job back from this DataContext.
                        item.DataContext = selCtx;

                        dataGrid.ContextMenu.Items.Add(item);
                        dataGrid.ContextMenu.IsEnabled = true;

                        if (selCtx.Percentage < 100)
                        {
                            dataGrid.ContextMenu.IsEnabled = false;
                        }
                        else
                        {
                            dataGrid.ContextMenu.Open(dataGrid);
                        }
                    }

                }
            }
            else
            {
                var dataGrid = e.Source as DataGrid;
                if (dataGrid != null)
                {
                    dataGrid.ContextMenu = null;
                }

            }
        }

        /// <summary>
        /// Hands the job bound to the menu item straight to OpenWrapper, without translating it
        /// again.
        /// </summary>
        private void import_Click(object? sender, RoutedEventArgs e)
        {
            var source = (sender as MenuItem);
            UISubdApplicationCommands.OpenWrapper(source.DataContext, e);

        }

        /// <summary>
        /// Re-imports an exported file to test it. The new job uses the exported file as its source
        /// and is flagged as an import, so the translator reads that file back into a new .IwProd
        /// file.
        /// </summary>
        private void testImport_Click(object? sender, RoutedEventArgs e)
        {
            var source = (sender as MenuItem);
            FileTransInfo myInfo = source.DataContext as FileTransInfo;

            if (myInfo != null)
            {
                FileTransInfo inputStreamData = new FileTransInfo(myInfo.LongName, myInfo.ShortName, false);

                AddJob(inputStreamData);
            }
        }

        /// <summary>
        /// Points the log view at the selected job's TransLog, so that the log shown follows the
        /// grid selection; other kinds of selection leave the current binding unchanged.
        /// </summary>
        private void JobLister_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (JobLister.SelectedItem is FileTransInfo)
            {
                Avalonia.Data.Binding logBinding = new Avalonia.Data.Binding("TransLog");

                logBinding.Source = JobLister.SelectedItem;

                TextLogger.Bind(ItemsControl.ItemsSourceProperty, logBinding);

            }
        }

    }
}
