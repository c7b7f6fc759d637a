/*
 * Runs a quad-remeshing job for a mesh on a background worker, showing progress in a window with a
 * progress bar and a cancel button, while the calling UI thread waits in a loop. A job record is
 * added to Jobs, and BeginQuadize starts the first one: a new BackgroundWorker is wired to the
 * static handlers, mapped to the job in myDict, and run. The work handler takes one of three
 * paths. It either quad-wraps the mesh in process, or writes the mesh to a temporary OBJ file,
 * runs one of two external executables on it and reads the resulting OBJ back into the job's
 * m_quadizedResult. The static handlers reach the window only through
 * GlobalCore.UICallback.QuadizeWithCurvatureWindow, so that reference must point at this instance
 * before work starts. Completion closes the window, restores cursor and UI state, and sets the
 * static flag that ends the wait loop.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.BrepOperations;
using static Teltazo.SolidsSharp.Core.UICallbackClass;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.AvaloniaUI;

using Teltazo.SolidsSharp.Core;


/// <summary>
///     Interaction logic for WpfQuadizeWithCurvature.xaml
/// </summary>
public partial class WpfQuadizeWithCurvature : ApplicationWindow
{
    #region Properties
    /// <summary>
    /// Static pool of worker slots shared by every instance; each constructor disposes the previous
    /// pool and builds a new one.
    /// </summary>
    static List<BackgroundWorker> Workers
    {
        get; set;
    }
    /// <summary>
    /// Job records for this window; BeginQuadize runs only the element at index 0.
    /// </summary>
    public BindingList<QuadizeWithCurvatureInfo> Jobs
    {
        get; set;
    }
    #endregion

    /// <summary>
    /// Lets the static handlers, which receive only the worker as sender, find its job record;
    /// entries are added in StartQuadizeWithCurvature and cleared by the completion handler.
    /// </summary>
    public Dictionary<BackgroundWorker, QuadizeWithCurvatureInfo> myDict;

    public bool ShowWireframeOnlyOn
    {
        get; set;
    }

    /// <summary>
    /// Set to false when a run starts and to true by the completion handler, so it reflects whether
    /// the last run has finished.
    /// </summary>
    public static bool JobDone
    {
        get; set;
    }

    public WpfQuadizeWithCurvature()
    {
        // The cancel flag is static and shared by all instances, and this is the only place it is
        // reset, so each new window starts uncanceled.
        m_canceledTranslation = false;
        Jobs = new BindingList<QuadizeWithCurvatureInfo>();
        myDict = new Dictionary<BackgroundWorker, QuadizeWithCurvatureInfo>();

        // Set the maximum number of concurrent workers
        int numWorkers = 1;

        // Because Workers is static, workers left from an earlier window are disposed before the
        // pool is replaced.
        if (Workers != null)
        {
            foreach (BackgroundWorker bG in Workers)
            {
                bG.Dispose();
            }
        }
        // Create & initialize the background workers
        Workers = new List<BackgroundWorker>(numWorkers);
        // These workers have no handlers; they only fill the slots that StartQuadizeWithCurvature
        // overwrites with a fully wired worker.
        for (int i = 0; i < numWorkers; i++)
        {
            BackgroundWorker bw = new BackgroundWorker();
            // Add to our list of workers
            Workers.Add(bw);
        }

        InitializeComponent();

        if (GlobalCore.UICallback.GetMainWindow() != null)
        {
            Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
        }
    }

    /// <summary>
    /// Appends a job record to Jobs; running it requires BeginQuadize, which only starts the job at
    /// index 0.
    /// </summary>
    public void AddJob(QuadizeWithCurvatureInfo input)
    {
        {
            Jobs.Add(input);
            Binding binding = new Binding("TransLog") { Mode = BindingMode.TwoWay, Source = input };
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when Jobs is empty, and does not return until the job's
    /// worker completes, because the start method blocks.
    /// </summary>
    public void BeginQuadize()
    {
        StartQuadizeWithCurvature(Jobs[0]);
    }

    /// <summary>
    /// Blocks until bw_RunWorkerCompleted sets RunWorkerCompleted; the result comes back through
    /// info.m_quadizedResult, not as a return value.
    /// </summary>
    private void StartQuadizeWithCurvature(QuadizeWithCurvatureInfo info)
    {
        string appDataFolder = GlobalCore.GetLocalUserAppDataPath();

        // The cursor freeze and the UIActionsTurnedOff flag set here are undone only in
        // bw_RunWorkerCompleted.
        JobDone = false;
        GlobalCore.UICallback.SetBusyCursor();
        GlobalCore.UICallback.FreezeAppCursor();
        CommandModeController.UIActionsTurnedOff = true;

        for (int i = 0; i < Workers.Count; i++)
        {
            // Takes the first empty or idle slot; with the single slot idle, index 0 gets the new
            // worker. If every slot is busy, nothing is started and the wait below lasts until a
            // running worker completes.
            if ((Workers[i] == null) || !Workers[i].IsBusy)
            {
                BackgroundWorker bw = new BackgroundWorker();

                // Set up the Background Worker Events
                bw.WorkerReportsProgress = true;
                // The work handler cancels on the static m_canceledTranslation flag, not through
                // CancelAsync.
                bw.WorkerSupportsCancellation = true;

                //OnRun
                bw.DoWork += bw_DoConverToQuadsWork;
                // Notify of progress Change
                bw.ProgressChanged += bw_ProgressChanged;
                // When done
                bw.RunWorkerCompleted += bw_RunWorkerCompleted;


                // Run the background worker
                bw.RunWorkerAsync();


                // save in our list
                Workers[i] = bw;
                // The mapping is added after RunWorkerAsync, which is why the work handler pauses
                // before its lookup. The break assigns only one job per call.
                myDict.Add(bw, info);
                break;
            }
        }


        // Reset just before waiting; the completion handler sets it to true.
        RunWorkerCompleted = false;
        {
            // The temporary Button only supplies a handle to the UI dispatcher.
            Button tempDum = new Button();
            // Each empty Invoke at Background priority lets the dispatcher first run queued work.
            // When the worker was started from the UI thread, that queued work includes its
            // ProgressChanged and RunWorkerCompleted callbacks. Sleep(1) keeps the loop from
            // spinning flat out.
            while (RunWorkerCompleted == false)
            {
                var o = tempDum;
                {
                    o.Dispatcher.Invoke(delegate
                    {
                    }, Avalonia.Threading.DispatcherPriority.Background);
                }
                Thread.Sleep(1);
            }
        }
    }



    /// <summary>
    /// Moves the worker's percentage onto the window's progress bar and the job record; the status
    /// text in e.UserState is not used here.
    /// </summary>
    static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        if (GlobalCore.UICallback.QuadizeWithCurvatureWindow != null)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            QuadizeWithCurvatureInfo info;
            (GlobalCore.UICallback.QuadizeWithCurvatureWindow as WpfQuadizeWithCurvature).myDict.TryGetValue(worker, out info);
            if (info != null)
            {
                (GlobalCore.UICallback.QuadizeWithCurvatureWindow as WpfQuadizeWithCurvature).myProgressBar.Value = e.ProgressPercentage;
                info.Percentage = e.ProgressPercentage;
            }
        }
    }

    /// <summary>
    /// Runs on the worker thread and dispatches on the job's flags. m_useNewQuadWrap takes
    /// precedence, then m_useExosideQuadwrap, otherwise the default executable path. Every path
    /// leaves its result, or null, in info.m_quadizedResult.
    /// </summary>
    static void bw_DoConverToQuadsWork(object sender, DoWorkEventArgs e)
    {
        // Fixes number formatting on this thread so the doubles written into the settings file and
        // command-line arguments below use a period as decimal separator.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

        // Gives StartQuadizeWithCurvature time to add this worker to myDict; if the lookup still
        // misses, the method returns without a result.
        Thread.Sleep(10);
        BackgroundWorker worker = sender as BackgroundWorker;
        QuadizeWithCurvatureInfo info;
        (GlobalCore.UICallback.QuadizeWithCurvatureWindow as WpfQuadizeWithCurvature).myDict.TryGetValue(worker, out info);
        if (info == null)
        {
            return;
        }

        // In-process path: no temporary files, and progress jumps from 1 to 100 unless the wrapper
        // reports through the worker it is given.
        if (info.m_useNewQuadWrap)
        {
            worker.ReportProgress(1, "Starting New Quad Wrap");
            double quadSize = info.m_quadSizeAbsolute;
            double creaseAngle = info.m_creaseAngle;
            bool snapToBoundary = info.m_followBoundary;
            
            IwQuadWrapWithCurvature quadWrap = new IwQuadWrapWithCurvature(info.m_meshToQuadize, quadSize, info.m_notASolid, snapToBoundary, creaseAngle);
            quadWrap.Worker = worker;
            IwPolyBrep quadsCreated = quadWrap.QuadWrapMesh(null, null);
            IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(quadsCreated, info.m_meshToQuadize, info.m_convertToFiveSided, 80, 30, creaseAngle, 0.0);
            worker.ReportProgress(100, "Finished");
            // The job record is shared with the caller, so storing the mesh here is how the result
            // reaches it.
            info.m_quadizedResult = quadsCreated;

            return;
        }
        // External remesher path: the executable receives only a settings file naming the input,
        // output and progress files.
        if (info.m_useExosideQuadwrap)
        {
            worker.ReportProgress(1, "[Reading File]");
            worker.ReportProgress(2, "ExosideQuadize.exe");
            worker.ReportProgress(3, "");

            // The file names are appended directly to this folder, so the folder path is expected
            // to end with a separator.
            string progFolder = GlobalCore.GetLocalUserAppDataPath();

            ProcessStartInfo startInfo;
            Random randomGenerator = new Random();
            // A suffix from 0 to 99999 gives this run its own set of temporary file names.
            int rand = randomGenerator.Next(100000);

            string input = progFolder + "QuadizeWithCurvatureInput" + rand.ToString() + ".obj";
            string output = progFolder + "QuadizeWithCurvatureOutput" + rand.ToString() + ".obj";

            string inputData = "\"" + input + "\"";
            string outputData = "\"" + output + "\"";

            string settingsFile = progFolder + "RetopooSettings" + rand.ToString() + ".txt";
            string settingsFileData = "\"" + settingsFile + "\"";

            string progressFile = progFolder + "Progress" + rand.ToString() + ".txt";
            string progressFileData = "\"" + progressFile + "\"";

            try
            {
                // Deleting the old settings file matters because File.OpenWrite does not truncate,
                // so stale trailing text could otherwise remain.
                if (File.Exists(settingsFile))
                    File.Delete(settingsFile);

                if (File.Exists(output))
                    File.Delete(output);

                if (File.Exists(progressFile))
                    File.Delete(progressFile);

                //need face count
                int targetQuadCount = 1000;

                // The target count works out to area / (quadSize² · 2.25). For example, area 900
                // and quad size 2 give sqrt(900) = 30, 30 / 2 = 15, 15 / 1.5 = 10, and 10² = 100
                // quads.
                double avgEdge = Math.Sqrt(info.m_meshToQuadize.ComputeFacesArea()) / info.m_quadSizeAbsolute / 1.50;
                double f = avgEdge * avgEdge;

                // The cast truncates toward zero, so 99.9 becomes 99.
                targetQuadCount = (int)f;


                double curvatureAdaptiveness = 0.0;


                FileStream FS = File.OpenWrite(settingsFile);
                StringWriter tempWriteStr = new StringWriter();
                tempWriteStr.WriteLine("FileIn=" + inputData);
                tempWriteStr.WriteLine("FileOut=" + outputData);

                tempWriteStr.WriteLine("ProgressFile=" + progressFileData);
                tempWriteStr.WriteLine("TargetQuadCount=" + targetQuadCount.ToString());
                tempWriteStr.WriteLine("ExactQuadCount=" + 0.ToString());

                tempWriteStr.WriteLine("CurvatureAdaptiveness=" + curvatureAdaptiveness.ToString());

                tempWriteStr.WriteLine("UseVertexColorMap=" + 0);
                tempWriteStr.WriteLine("UseMaterialIds=" + 0);
                tempWriteStr.WriteLine("UseHardEdgeFlags=" + 0);
                tempWriteStr.WriteLine("AutoDetectHardEdges=" + 0);

                // Disposing the StreamWriter also closes FS, so the FS.Close call that follows has
                // nothing left to release.
                using (StreamWriter WS = new StreamWriter(FS))
                {
                    WS.Write(tempWriteStr.ToString());
                }
                FS.Close();

                bool isMetric;
                IwTArray<IwMaterialDefinition> materialTable = new IwTArray<IwMaterialDefinition>();
                info.m_meshToQuadize.WriteToOBJFile(input, IwFileType.ASCIIFileType, true, materialTable, out isMetric, null, null);

                worker.ReportProgress(6, input);

                // Missing input is reported, given a three-second pause so the message shows, and
                // the run ends with no result.
                if (!File.Exists(input))
                {
                    MessageBox.Show("Unable to create file: " + input + "  Please contact support.", "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    worker.ReportProgress(100, "[Failed...No input file to Quadize Found]");
                    Thread.Sleep(3000);
                    return;
                }

                string quadExe = AppContext.BaseDirectory;
                // The remesher is looked up under the application's base directory.
                quadExe += "PowerSurfaceExtraFiles\\QuadRemesher\\xremesh.exe";
                if (File.Exists(quadExe))
                {
                    string arguments = "-s " + settingsFileData;
                    startInfo = new ProcessStartInfo(quadExe ?? "", arguments);
                }
                else
                {
                    MessageBox.Show("Unable to find file: " + quadExe + "  Please contact support.", "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    worker.ReportProgress(100, "[Failed...No QuadizeWithCurvature.exe file Found]");
                    Thread.Sleep(3000);
                    return;
                }

                Process myProcess = new Process();
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = false;
                startInfo.CreateNoWindow = true;
                startInfo.ErrorDialog = true;
                myProcess.StartInfo = startInfo;
                myProcess.Start();

                // A process that has already exited right after Start is treated as a failure to
                // launch.
                if (myProcess.HasExited == true)
                {
                    MessageBox.Show("Error finding QuadizeWithCurvature.exe.  Please contact support.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None);
                    worker.ReportProgress(0, "[Error finding quads with curvature]");
                    Thread.Sleep(3000);
                    return;
                }

                // Waits for the process to exit, checking every three seconds. No progress is
                // reported during this wait, so the bar stays put until the 95 below.
                while (!myProcess.HasExited)
                {
                    if (File.Exists(progressFile))
                    {
                        FileStream fs2 = File.OpenRead(progressFile);
                    }
                    Thread.Sleep(3000);
                }

                worker.ReportProgress(95);

                // A missing output file covers both failure and cancellation inside the external
                // tool; the result is set to null.
                if (File.Exists(output) == false)
                {
                    MessageBox.Show("Quad Creation Failed or was Canceled.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None);
                    info.m_quadizedResult = null;
                    return;
                }

                IwPolyBrep.ReadFromWavefrontObjFile(output, 0.000001, out var qMesh);

                info.m_quadizedResult = qMesh;

                worker.ReportProgress(100, "[Done Quadize.]");
                Thread.Sleep(100);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so the temporary
                // files are removed even after a failure. The output is deleted only after it has
                // been read into qMesh.
                if (File.Exists(input))
                    File.Delete(input);

                if (File.Exists(output))
                    File.Delete(output);

                if (File.Exists(settingsFile))
                    File.Delete(settingsFile);
            }

        }
        else
        {


            // Default path: runs QuadizeWithCurvature.exe and turns its console output into
            // progress.
            worker.ReportProgress(1, "[Reading File]");
            worker.ReportProgress(2, "QuadizeWithCurvature.exe");
            worker.ReportProgress(3, "");

            string progFolder = GlobalCore.GetLocalUserAppDataPath();

            ProcessStartInfo startInfo;
            Random randomGenerator = new Random();
            int rand = randomGenerator.Next(100000);

            string input = progFolder + "QuadizeWithCurvatureInput" + rand.ToString() + ".obj";
            string output = progFolder + "QuadizeWithCurvatureOutput" + rand.ToString() + ".obj";

            string inputData = "\"" + input + "\"";
            string outputData = "\"" + output + "\"";

            try
            {
                bool isMetric;
                IwTArray<IwMaterialDefinition> materialTable = new IwTArray<IwMaterialDefinition>();
                info.m_meshToQuadize.WriteToOBJFile(input, IwFileType.ASCIIFileType, true, materialTable, out isMetric, null, null);

                worker.ReportProgress(6, input);

                if (!File.Exists(input))
                {
                    MessageBox.Show("Unable to create file: " + input + "  Please contact support.", "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    worker.ReportProgress(100, "[Failed...No input file to Quadize Found]");
                    Thread.Sleep(3000);
                    return;
                }

                string quadExe = AppContext.BaseDirectory + "QuadizeWithCurvature.exe";
                if (File.Exists(quadExe))
                {
                    // The quad size is formatted under the en-US culture set at the top of this
                    // method.
                    string arguments = inputData + " -o " + outputData + " -t 20 -r 4 -p 4 -s " + info.m_quadSizeAbsolute.ToString() + " -c 20 -b -D -d -S 0 ";
                    startInfo = new ProcessStartInfo(quadExe ?? "", arguments);
                }
                else
                {
                    MessageBox.Show("Unable to find file: " + quadExe + "  Please contact support.", "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    worker.ReportProgress(100, "[Failed...No QuadizeWithCurvature.exe file Found]");
                    Thread.Sleep(3000);
                    return;
                }

                Process myProcess = new Process();
                startInfo.UseShellExecute = false;
                // Redirection is required here because the loop below reads the tool's standard
                // output line by line.
                startInfo.RedirectStandardOutput = true;
                startInfo.CreateNoWindow = true;
                startInfo.ErrorDialog = true;
                myProcess.StartInfo = startInfo;
                myProcess.Start();

                if (myProcess.HasExited == true)
                {
                    MessageBox.Show("Error finding QuadizeWithCurvature.exe.  Please contact support.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None);
                    worker.ReportProgress(0, "[Error finding quads with curvature]");
                    Thread.Sleep(3000);
                    return;
                }

                StreamReader sr = myProcess.StandardOutput;
                string st = "";
                int percent = 0;
                // ReadLine returns null once the process closes its output, which ends the loop.
                while ((st = sr.ReadLine()) != null)
                {
                    // A parse error from the tool ends the run with a null result.
                    if (st.Contains("Error: Could not parse"))
                    {
                        MessageBox.Show("Invalid Language format for obj file. " + st, "QuadWrap Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        info.m_quadizedResult = null;
                        return;
                    }

                    string temp = st;
                    // ExtractPercent maps the line to a milestone percentage; the unmodified line,
                    // kept in temp, is reported as the status text.
                    ExtractPercent(ref st, out percent);
                    if (worker != null)
                    {
                        worker.ReportProgress(percent, temp);
                        // Cancel is only seen after a line arrives, so a silent tool is not
                        // interrupted until its next output line.
                        if (m_canceledTranslation)
                        {
                            IwAssert.WriteDebugString("Canceled Translation");
                            myProcess.Kill();
                            myProcess.WaitForExit();
                            myProcess.Close();
                            myProcess.Dispose();
                            // Marks the run as cancelled, so the completion event reports
                            // Cancelled; the finally block still removes the temporary files.
                            e.Cancel = true;
                            return;
                        }
                        Thread.Sleep(100);
                    }
                }

                worker.ReportProgress(95);

                if (File.Exists(output) == false)
                {
                    MessageBox.Show("Quad Creation Failed or was Canceled.", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None);
                    info.m_quadizedResult = null;
                    return;
                }

                IwPolyBrep.ReadFromWavefrontObjFile(output, 0.000001, out var qMesh);

                info.m_quadizedResult = qMesh;

                worker.ReportProgress(100, "[Done Quadize.]");
                Thread.Sleep(100);
            }
            finally
            {
                if (File.Exists(input))
                    File.Delete(input);

                if (File.Exists(output))
                    File.Delete(output);
            }
        }
    }

    /// <summary>
    /// Maps a status line to a fixed milestone; the first matching phrase in this order wins. A
    /// line containing none of them returns the previous value. For example, "Optimizing position
    /// field" gives 65, and a following unrecognised line also gives 65.
    /// </summary>
    static void ExtractPercent(ref string status, out int total)
    {
        if (status.Contains("Running in batch mode"))
            lastPercent = 4;
        else if (status.Contains("Computing mesh statistics"))
            lastPercent = 10;
        else if (status.Contains("Building multiresolution"))
            lastPercent = 20;
        else if (status.Contains("Hierarchy construction"))
            lastPercent = 40;
        else if (status.Contains("Constructing Bounding Volume"))
            lastPercent = 50;
        else if (status.Contains("Preprocessing is don"))
            lastPercent = 55;
        else if (status.Contains("Optimizing orientation"))
            lastPercent = 60;
        else if (status.Contains("Optimizing position field"))
            lastPercent = 65;
        else if (status.Contains("Intermediate mesh statistics"))
            lastPercent = 70;
        else if (status.Contains("Extraction is done"))
            lastPercent = 75;
        else if (status.Contains("Writing"))
            lastPercent = 80;

        total = lastPercent;
    }

    /// <summary>
    /// Static and not reset in this class, so the value carries from one line to the next and
    /// across jobs until a phrase matches.
    /// </summary>
    static int lastPercent;
    /// <summary>
    /// Polled by StartQuadizeWithCurvature's wait loop; set to true only by the completion handler.
    /// </summary>
    static bool RunWorkerCompleted;
    /// <summary>
    /// Raised on the thread that started the worker once DoWork returns, including after a cancel
    /// or an early return.
    /// </summary>
    static void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // Get the result back
        BackgroundWorker bw = sender as BackgroundWorker;

        // When the window reference is already null, cursor, JobDone and UI-action state are left
        // unchanged; only the reference and the wait flag are updated.
        if (GlobalCore.UICallback.QuadizeWithCurvatureWindow != null)
        {
            (GlobalCore.UICallback.QuadizeWithCurvatureWindow as WpfQuadizeWithCurvature).myDict.Remove(bw);
            (GlobalCore.UICallback.QuadizeWithCurvatureWindow as WpfQuadizeWithCurvature).myDict.Clear();
            (GlobalCore.UICallback.QuadizeWithCurvatureWindow as WpfQuadizeWithCurvature).Close();

            GlobalCore.UICallback.UnFreezeAppCursor();
            GlobalCore.UICallback.SetDefaultCursor();

            JobDone = true;
            CommandModeController.UIActionsTurnedOff = false;
        }
        GlobalCore.UICallback.QuadizeWithCurvatureWindow = null;
        // Setting this last releases the wait loop in StartQuadizeWithCurvature.
        RunWorkerCompleted = true;
    }

    // Flag indicating the Cancel button was clicked
    static bool m_canceledTranslation;
    /// <summary>
    /// Read-only view of the static cancel flag; it stays true until a new window is constructed.
    /// </summary>
    public static bool CanceledTranslation
    {
        get
        {
            return m_canceledTranslation;
        }
    }

    // Button CANCEL_Click - Cancel button was clicked
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Only records the request; the work handler acts on it after the next output line in the
        // default path.
        m_canceledTranslation = true;
    }

    private void WireframeOnlyCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Toggles rather than reading the checkbox, so it stays in step only while each click
        // changes the checkbox state.
        ShowWireframeOnlyOn = !ShowWireframeOnlyOn;
    }


    private void AvaloniaEvent1(object? sender, RoutedEventArgs e)
    {
         // Forwards to Cancel_Click, so this event also sets the cancel flag.
         Cancel_Click(sender, e);
    }
}
