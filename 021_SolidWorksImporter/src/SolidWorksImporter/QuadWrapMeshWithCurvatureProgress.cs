/*
 * Runs a quad wrap of a mesh through an external command-line tool on the progress bar's
 * background worker and reads back the quads as a poly brep. WorkerWork hands the stored mesh,
 * shrink wrap percentage and crease angle to QuadizeWithCurvature. That method writes the mesh to
 * a temporary OBJ file and derives a smoothness value from the mesh's bounding box. It then
 * launches the tool and turns each standard output line into a percentage through ExtractPercent.
 * When output ends, the OBJ the tool wrote is read into QuadWrapResult, and both temporary files
 * are removed.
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
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Precision;
using Teltazo.SolidsSharp.Surface.NURBS;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using global::SolidWorksImporter;


namespace SolidWorksImporter
{
    /// <summary>
    /// Holds the inputs for one wrap. The constructor only stores them, and WorkerWork does the
    /// work.
    /// </summary>
    public class QuadWrapMeshWithCurvatureProgress : ProgressBar
    {
        IwMesh m_mesh;
        double m_shrinkWrapPersentage;
        double m_creaseAngle;

        /// <summary>
        /// Set by WorkerWork. It stays null when the wrap is aborted or fails, including the cases
        /// already reported in a message box.
        /// </summary>
        public IwPolyBrep QuadWrapResult;

        public QuadWrapMeshWithCurvatureProgress(SwAddin addin, IwMesh mesh, double shrinkWrapPersentage, double creaseAngle) : base(addin)
        {
            ProgressHeaderText = "Quad Wrap Progress                               lordeDex.com";
            m_mesh = mesh;
            m_shrinkWrapPersentage = shrinkWrapPersentage;
            m_creaseAngle = creaseAngle;
        }

        /// <summary>
        /// Static, so the last percentage persists between calls and runs. Lines without a known
        /// stage text repeat it.
        /// </summary>
        private static int lastPercent;
        /// <summary>
        /// The stage texts are tested in order by substring, and the first match wins.
        /// "Preprocessing is don" matches any line containing that prefix. For example, a line with
        /// both "Extraction is done" and "Writing" gives 75, because the extraction test comes
        /// first.
        /// </summary>
        private static void ExtractPercent( ref string status, out int total)
        {
            if (status.Contains("Running in batch mode"))
            {
                lastPercent = 4;
            }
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

        private static void QuadizeWithCurvature(ProgressBar progressDisplay, IwMesh mesh, double shrinkWrapPercentage, double creaseAngle, out IwPolyBrep resultOfQuadize)
        {
            // en-US is forced so that the doubles in the arguments use a period as the decimal
            // separator. The old culture is restored in the outer finally.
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
                // The same random code from 0 to 99999 pairs the input and output names of this
                // run.
                int randCode = new Random().Next(100000);
                string tempFileName = tempPath + "QuadizeWithCurvatureInput" + randCode.ToString() + ".obj";
                string quadFileName = tempPath + "QuadizeWithCurvatureOutput" + randCode.ToString() + ".obj";
                // Early returns inside this try still reach the finally that deletes both files.
                try
                {

                    IwTArray<IwMaterialDefinition> materialDef = new IwTArray<IwMaterialDefinition>();
                    bool fileExported;
                    progressDisplay.UpdateProgressText("Saving Mesh to File");
                    progressSliderProgressTrackerBar.UpdateCurrentTaskPercentage(1);
                    try
                    {
                        // Any exception during the OBJ export is reported as a permission problem.
                        mesh.WriteToOBJFile(tempFileName, IwFileType.Binary, true, materialDef, out fileExported, null, null);
                    }
                    catch
                    {
                        MessageBox.Show("Unable to write " + tempFileName + " please check permissions");
                        Thread.Sleep(100);
                        return;
                    }
                    IwExtent3d size = mesh.GetOrCalculateBoundingBox(false);
                    // Scales the caller's percentage by the bounding box diagonal. For example, a
                    // diagonal of 300 with a percentage of 50 gives 300 * 50 / 150 = 100, which is
                    // passed as -s.
                    double shrinkWrapCalculated = (size.DiagonalVector.Length() * shrinkWrapPercentage) / 150.0;

                    // Catches an export that threw nothing but left no file behind.
                    if (!File.Exists(tempFileName))
                    {
                        MessageBox.Show("Unable to write " + tempFileName + " please check permissions");
                        Thread.Sleep(100);
                        return;
                    }

                    string currentDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    ProcessStartInfo psi;
                    // Looked up in the directory of this assembly, not the working directory.
                    string fileName = currentDirectory + @"\QuadizeWithCurvature.exe";

                    StringBuilder sbConsole = new StringBuilder();

                    if (File.Exists(fileName))
                    {
                        // The paths are quoted so spaces survive. Only the -s and -c values vary
                        // per call, and every other option is fixed.
                        string quadFile = "\"" + quadFileName + "\"";
                        string meshFile = "\"" + tempFileName + "\"";
                        // -s <smoothness>             # Regularity/smoothness of the cage
                        // -o <output .obj filename>   # Output quad filename
                        //  -t <target faces>           # Target face count
                        // -r <rounds>                 # Rounds of improvement
                        //  -p <patchsize>              # Size of patches used for field optimization (4)
                        //  -c <creaseangle>            # Angle (in degrees) in which edges are marked as creases
                        //  -D                          # Extract only regular quads
                        //  -d                          # disable default element orientation optimization (8)
                        //  -b                          # disable smoothing in border region (16)
                        //  -S <sharpness>              # Sharpness parameter (within 0-100)
                        string arguments = meshFile + " -o " + quadFile + " -t 20 -r 4 -p 4 -s " + shrinkWrapCalculated.ToString() +
                        " -c " + creaseAngle.ToString() +
                        " -b -D -d -S 0 ";    // sharpness
                        sbConsole.AppendLine("Command Line Arguments = " + arguments);
                        psi = new ProcessStartInfo(fileName, arguments);
                    }
                    else
                    {
                        MessageBox.Show("Error finding QuadizeWithCurvature.exe.  Please contact support.");
                        Thread.Sleep(100);
                        return;
                    }
                    Process m_quadizer;
                    m_quadizer = new Process();
                    // UseShellExecute must be false so that standard output can be redirected.
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.CreateNoWindow = true;
                    psi.ErrorDialog = true;
                    m_quadizer.StartInfo = psi;
                    m_quadizer.Start();

                    // A process that has already exited right after it starts is treated as a
                    // failure to launch.
                    if (m_quadizer.HasExited)
                    {
                        MessageBox.Show("Error finding QuadizeWithCurvature.exe.  Please contact support.");
                        Thread.Sleep(10);
                        return;
                    }

                    StreamReader outputStream = m_quadizer.StandardOutput;
                    progressDisplay.UpdateProgressText("Wrapping Quads around Mesh - Starting");

                    string sLine = "";
                    int lastPercent = 0;
                    // ReadLine returns null only after the tool closes its output, so this loop
                    // waits for the whole wrap. Each line is also collected in sbConsole for the
                    // failure message.
                    while ((sLine = outputStream.ReadLine()) != null)
                    {
                        sbConsole.AppendLine(sLine);
                        ExtractPercent(ref sLine, out lastPercent);
                        StringBuilder updateString = new StringBuilder();
                        updateString.AppendFormat("Wrapping Quads around Mesh - {0}%", lastPercent);
                        progressDisplay.UpdateProgressText(updateString.ToString());
                    }

                    // Check if .obj is real. This is the completion check.
                    if (!File.Exists(quadFileName))
                    {
                        // The full console log, with the arguments and all output, is shown when
                        // no result file exists.
                        MessageBox.Show("Unable to find " + quadFileName + " Quad Wrap failure " + sbConsole.ToString());
                        return;
                    }
                    progressDisplay.UpdateProgressText("Reading Sub-D of Wrapped Mesh");

                    IwPolyBrep polyBrep;
                    // Parses the tool's OBJ output into a poly brep, with 0.000001 passed as the
                    // second argument.
                    IwPolyBrep.ReadFromWavefrontObjFile(quadFileName, 0.000001, out polyBrep, null);
                    resultOfQuadize = polyBrep;
                    progressSliderProgressTrackerBar.UpdateCurrentTaskPercentage(100);
                    Thread.Sleep(100);
                    return;

                }
                catch
                {
                    // Any exception inside the inner try ends here instead of reaching WorkerWork.
                    MessageBox.Show(" Unknown Quad Wrap failure");
                    return;
                }
                finally
                {
                    // Both files are removed on success as well, because the brep is already in
                    // memory.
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
        /// Runs on the background worker. The cast of e.Argument sits outside the try, so an
        /// argument of another type throws before any wrapping.
        /// </summary>
        public override void WorkerWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A failure to set the UI culture is ignored.
                Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception)
            {
            }
            // Resetting the flags and the result keeps a reused instance from reporting its
            // previous run.
            Canceled = false;
            Completed = false;
            QuadWrapResult = null;
            UpdateProgressText(CommandStrings.File_Initializing);
            if (fileName != null && fileName.Length > 0)
            {
                // Removes the last two characters of the inherited fileName when it is not empty.
                fileName = fileName.Substring(0, fileName.Length - 2);
            }
            VPGASubDObject vpgaSubD = (VPGASubDObject)e.Argument;
            try
            {
                IwPolyBrep quadWrapResult;
                QuadizeWithCurvature(this, m_mesh, m_shrinkWrapPersentage, m_creaseAngle, out quadWrapResult);
                QuadWrapResult = quadWrapResult;
            }
            catch (Exception)
            {
                // Only exceptions that escape QuadizeWithCurvature set Canceled. Failures it
                // reports itself leave Canceled false and the result null.
                QuadWrapResult = null;
                Canceled = true;
            }
        }

    }
}
