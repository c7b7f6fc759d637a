/*
 * Runs a quad wrap of a mesh in an external process on the progress bar's background worker and
 * turns the result into a poly brep. WorkerWork passes the values stored by the constructor to
 * QuadizeWithCurvature. That method writes the mesh to a temporary text file, starts the
 * executable with the input and output paths, and reads its standard output line by line. Each
 * line goes through ExtractPercent, which maps known stage messages to a percentage for the
 * progress text. Once the process closes its output, the output file is read back, selected edges
 * and vertices are weighted, the brep is exposed through QuadWrapResult, and both temporary files
 * are deleted.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using global::SolidWorksImporter;


namespace SolidWorksImporter
{
    /// <summary>
    /// Holds the inputs for one wrap. The constructor only stores them, and no work happens until
    /// WorkerWork runs.
    /// </summary>
    public class QuadWrapMeshNewWithCurvatureProgress : ProgressBar
    {
        IwMesh m_mesh;
        double m_shrinkWrapPersentage;
        /// <summary>
        /// When true, QuadizeWithCurvature appends " -n -b" to the command line.
        /// </summary>
        bool m_notClosedSolid;
        double m_creaseAngle;

        /// <summary>
        /// Set by WorkerWork. It stays null when the wrap is aborted or fails, including the cases
        /// where a message box has already reported the failure.
        /// </summary>
        public IwPolyBrep QuadWrapResult;

        public QuadWrapMeshNewWithCurvatureProgress(SwAddin addin, IwMesh mesh, double shrinkWrapPersentage, bool notClosedSolid, double creaseAngle) : base(addin)
        {
            ProgressHeaderText = "Quad Wrap Progress                                   lordeDex.com";
            m_notClosedSolid = notClosedSolid;
            m_mesh = mesh;
            m_shrinkWrapPersentage = shrinkWrapPersentage;
            m_creaseAngle = creaseAngle;
        }

        /// <summary>
        /// Kept between calls so that an output line with no known stage text repeats the previous
        /// percentage instead of dropping to zero. Because the field is static, it also carries
        /// over between instances and runs.
        /// </summary>
        private static int lastPercent;
        /// <summary>
        /// Searches the line for each stage text in turn, and the first match wins. For example, a
        /// line containing "Optimize Positions" yields 65, and a following line with none of the
        /// texts still yields 65. The status string is only read.
        /// </summary>
        private static void ExtractPercent(ref string status, out int total)
        {
            if (status.Contains("Num Args") )
            {
                lastPercent = 4;
            }
            else if ( status.Contains("Compute Mesh Stats"))
                lastPercent = 10;
            else if ( status.Contains("Create Edge Topology"))
                lastPercent = 15;
            else if ( status.Contains("Create Normals"))
                lastPercent = 20;
            else if ( status.Contains("ComputeDualVertexAreas"))
                lastPercent = 25;
            else if ( status.Contains("Compute Dual OnVertex Areas"))
                lastPercent = 30;
            else if ( status.Contains("Create Adjacency Information"))
                lastPercent = 35;
            else if ( status.Contains("Build Multi Resolution Hierarchy"))
                lastPercent = 40;
            else if ( status.Contains("Reset Solution"))
                lastPercent = 45;
            else if ( status.Contains("Optimize Orientations"))
                lastPercent = 50;
            else if ( status.Contains("Compute Orientation Singularities"))
                lastPercent = 55;
            else if ( status.Contains("Optimize Positions"))
                lastPercent = 65;
            else if ( status.Contains("Extract Graph"))
                lastPercent = 70;
            else if ( status.Contains("Drop Points to Original Mesh"))
                lastPercent = 72;
            else if ( status.Contains("Building Faces On Laminas"))
                lastPercent = 75;
            else if ( status.Contains("Building Non-Manifold Faces"))
                lastPercent = 80;
            else if ( status.Contains("Before InteriorExterior"))
                lastPercent = 83;
            else if ( status.Contains("Finished Creating Faces"))
                lastPercent = 85;
            else if ( status.Contains("polyBrep ="))
                lastPercent = 90;
            else if ( status.Contains("Writing PolyBrep"))
                lastPercent = 95;
            else if ( status.Contains("Quad Mesh File Written"))
                lastPercent = 100;
            total = lastPercent;
        }

        private static void QuadizeWithCurvature(ProgressBar progressDisplay, IwMesh mesh, double shrinkWrapPercentage, bool notClosedSolid, double creaseAngle, out IwPolyBrep resultOfQuadize)
        {
            // The culture is en-US for the whole call so that double.ToString() in the arguments
            // writes a period as the decimal separator (0.5, not 0,5 under a comma culture). The
            // outer finally restores the old culture.
            CultureInfo oldCurrentCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // Assigned first so that every early return leaves the out parameter null.
                resultOfQuadize = null;

                IwProgressTrackerBar progressSliderProgressTrackerBar = new IwProgressTrackerBar(progressDisplay);

                string tempPath = GlobalUI.GetTemporaryPath();
                if (tempPath == null)
                {
                    MessageBox.Show("Unable to find valid temporary path aborting Quad Wrap");
                    Thread.Sleep(100);
                    return;
                }
                // One random code from 0 to 99999 gives the input and output files of this run
                // matching names.
                int randCode = new Random().Next(100000);
                string tempFileName = tempPath + "QuadizeWithCurvatureInput" + randCode.ToString() + ".IwMesh";
                string quadFileName = tempPath + "QuadizeWithCurvatureOutput" + randCode.ToString() + ".IwPoly";
                // Returns inside this try still run the finally below, so the temporary files are
                // removed on every path.
                try
                {
                    progressDisplay.UpdateProgressText("Saving Mesh to File");
                    progressSliderProgressTrackerBar.UpdateCurrentTaskPercentage(1);
                    try
                    {
                        // Written as text in the current mesh version. Any exception here is
                        // reported as a permission problem.
                        mesh.WriteToFile(tempFileName, IwFileType.Text, true, IwMesh.CurrentVersion);
                    }
                    catch
                    {
                        MessageBox.Show("Unable to write " + tempFileName + " please check permissions");
                        Thread.Sleep(100);
                        return;
                    }
                    // Catches a write that threw nothing but left no file behind.
                    if (!File.Exists(tempFileName))
                    {
                        MessageBox.Show("Unable to write " + tempFileName + " please check permissions");
                        Thread.Sleep(100);
                        return;
                    }

                    string currentDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    ProcessStartInfo psi;
                    // The executable is looked up next to this assembly, not in the working
                    // directory.
                    string fileName = currentDirectory + @"\PowerSurfaceExtraFiles\ShellingAPI.exe";

                    StringBuilder sbConsole = new StringBuilder();
                    string generatedKey = GenerateExternalKeyCode.GenerateCode();
                    if (File.Exists(fileName))
                    {
                        string quadFile = "\"" + quadFileName + "\"";
                        string meshFile = "\"" + tempFileName + "\"";
                        // The paths are quoted so spaces survive. The two doubles pass through
                        // unchanged and are formatted under en-US.
                        string myCommandArgs =
                            "-t QuadWrapOnly " +
                            "-m " + meshFile +
                            " -k " + generatedKey +
                            " -w " + quadFile +
                            " -q " + shrinkWrapPercentage.ToString() +
                            " -a " + creaseAngle.ToString();
                        if (notClosedSolid)
                        {
                            myCommandArgs = myCommandArgs + " -n -b";
                        }
                        // The key is masked as **** before the arguments go into the console log,
                        // which a failure message can show. An empty or null key is skipped
                        // because Replace throws on an empty or null search string.
                        string loggedArgs = string.IsNullOrEmpty(generatedKey) ? myCommandArgs : myCommandArgs.Replace(generatedKey, "****");
                        sbConsole.AppendLine("Command Line Arguments = " + loggedArgs);
                        psi = new ProcessStartInfo(fileName, myCommandArgs);
                    }
                    else
                    {
                        MessageBox.Show("Error finding <swdir>/PowerSurfaceExtraFiles/ShellingAPI.exe  Please contact support.");
                        Thread.Sleep(100);
                        return;
                    }
                    Process m_quadizer;
                    m_quadizer = new Process();
                    // UseShellExecute must be false for the output streams to be redirected, and
                    // CreateNoWindow keeps a console window from appearing.
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    // Standard error is redirected and drained asynchronously so that it cannot
                    // fill up while standard output is read to the end.
                    psi.RedirectStandardError = true;
                    psi.CreateNoWindow = true;
                    psi.ErrorDialog = true;
                    m_quadizer.StartInfo = psi;
                    m_quadizer.Start();
                    m_quadizer.BeginErrorReadLine();
                    // Priority is set only after Start because it can only be changed on a running
                    // process.
                    m_quadizer.PriorityClass = ProcessPriorityClass.High;

                    // A process that has already exited right after it starts is treated as a
                    // failure to launch.
                    if (m_quadizer.HasExited)
                    {
                        MessageBox.Show("Error finding /PowerSurfaceExtraFiles/ShellingAPI.exe.  Please contact support.");
                        Thread.Sleep(10);
                        return;
                    }

                    StreamReader outputStream = m_quadizer.StandardOutput;
                    progressDisplay.UpdateProgressText("Wrapping Quads around Mesh - Starting");

                    string sLine = "";
                    // This local shadows the static field. It only receives the value that
                    // ExtractPercent returns.
                    int lastPercent = 0;
                    // ReadLine returns null only once the process closes its output, so this loop
                    // blocks until the wrap ends. Every line is also kept in sbConsole.
                    while ((sLine = outputStream.ReadLine()) != null)
                    {
                        sbConsole.AppendLine(sLine);
                        ExtractPercent(ref sLine, out lastPercent);
                        StringBuilder updateString = new StringBuilder();
                        updateString.AppendFormat("Power Surface RE: Quad Wrapping Mesh - {0}%", lastPercent);
                        progressDisplay.UpdateProgressText(updateString.ToString());
                    }

                    // Check if .iwpoly is real. This is the completion check.
                    if (!File.Exists(quadFileName))
                    {
                        // On failure the whole console log is shown, with the masked arguments and
                        // all of the tool's output.
                        MessageBox.Show("Unable to find " + quadFileName + " Quad Wrap failure " + sbConsole.ToString());
                        return;
                    }
                    progressDisplay.UpdateProgressText("Reading Sub-D of Wrapped Mesh");

                    IwPolyBrep polyBrep;
                    polyBrep = IwPolyBrep.ReadFromFile(quadFileName, IwFileType.Text);
                    IwTArray<IwPolyEdge> arrPolyEdges = polyBrep.GetPolyEdges();
                    IwTArray<IwPolyVertex> arrPolyVertices = polyBrep.GetPolyVertices();

                    // Edges and vertices that carry the Selected flag after reading get weight 10.
                    // Those without the flag are left as read.
                    foreach (IwPolyEdge pe in arrPolyEdges)
                    {
                        if (pe.TestFlag(ListNodeBitFlags.Selected))
                        {
                            // Apply high weighting
                            EdgeSubDAttr.ApplyEdgeWeight(pe, 10);
                        }
                    }
                    foreach (IwPolyVertex pv in arrPolyVertices)
                    {
                        if (pv.TestFlag(ListNodeBitFlags.Selected))
                        {
                            // Apply high weighting
                            VertexSubDAttr.ApplyVertexWeight(pv, 10);
                        }
                    }
                    resultOfQuadize = polyBrep;
                    progressSliderProgressTrackerBar.UpdateCurrentTaskPercentage(100);
                    Thread.Sleep(100);
                    return;
                }
                catch
                {
                    // Any exception inside the inner try ends here, so it does not reach
                    // WorkerWork. Whatever value resultOfQuadize holds at that point stays.
                    MessageBox.Show(" Unknown Quad Wrap failure");
                    return;
                }
                finally
                {
                    // Both files are deleted whether or not the wrap succeeded. On success the
                    // brep has already been read into memory.
                    if (File.Exists(tempFileName))
                        File.Delete(tempFileName);
                    if (File.Exists(quadFileName))
                        File.Delete(quadFileName);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCurrentCulture;
            }
        }

        /// <summary>
        /// Runs on the background worker. e.Argument is cast to VPGASubDObject outside the try, so
        /// an argument of another type throws before the wrap starts.
        /// </summary>
        public override void WorkerWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A failure to apply the UI culture is ignored so the wrap still runs.
                Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception)
            {
            }
            // Flags and result are reset so that a reused instance does not report a previous run.
            Canceled = false;
            Completed = false;
            QuadWrapResult = null;
            UpdateProgressText(CommandStrings.File_Initializing);
            if (fileName != null && fileName.Length > 0)
            {
                // Drops the last two characters of the inherited fileName when it is not empty.
                fileName = fileName.Substring(0, fileName.Length - 2);
            }
            VPGASubDObject vpgaSubD = (VPGASubDObject)e.Argument;
            try
            {
                IwPolyBrep quadWrapResult;
                QuadizeWithCurvature(this, m_mesh, m_shrinkWrapPersentage, m_notClosedSolid, m_creaseAngle, out quadWrapResult);
                QuadWrapResult = quadWrapResult;
            }
            catch (Exception)
            {
                // Only exceptions that escape QuadizeWithCurvature mark the work as canceled.
                // Failures it handles itself leave Canceled false with a null result.
                QuadWrapResult = null;
                Canceled = true;
            }
        }

    }
}
