/*
 * Smooths a mesh on a background worker by running an external ShellingAPI.exe process.
 * RunSmoothing marks the selected faces on the input mesh and writes it to a temporary file. It
 * then launches the executable with the SmoothMesh task and the smoothing parameters, and turns
 * each standard-output line into a percentage through ExtractPercent. Finally it reads the output
 * mesh back and deletes both temporary files. The progress counters are static and reset at the
 * start of each RunSmoothing call, so ExtractPercent relies on that call having run first.
 * WorkerWork passes the stored parameters in and publishes the result through ResultMesh.
 */
using System;
using System.Threading;
using System.Windows.Controls;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;
using Teltazo.WPFRevEng;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFMesh;
using System.Diagnostics;
using Teltazo.SolidsSharp.Mesh.Segmentation;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using System.Reflection;
using System.Text;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using Teltazo.VPGASubObjectCommands.Resources.GlobalSettings;
using Teltazo.Cyborg3D;
using Teltazo.WPFMesh.Meshing;
using Teltazo.WPFMeshSubD;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;

using MessageBox = System.Windows.MessageBox;


using Application = System.Windows.Application;

namespace SolidWorksImporter
{
    public class SmoothMeshProgress : ProgressBar
    {
        /// <summary>
        /// Smoothing parameters stored by the constructor and passed to the executable as -c, -q
        /// and -s.
        /// </summary>
        private double m_centroidStandardDeviation;
        private double m_normalStandardDeviation;
        private int m_subdivisionAndSmoothLevels;
        /// <summary>
        /// Null after a failed run; RunSmoothing reports most failures itself and returns without a
        /// mesh.
        /// </summary>
        public Teltazo.SolidsSharp.Mesh.IwMesh ResultMesh { get; set; }
        public Teltazo.SolidsSharp.Mesh.IwMesh InputMesh { get; set; }
        /// <summary>
        /// One-based face indices; null or empty means every face is smoothed.
        /// </summary>
        public IwTArray<int> SelectedFaceIds { get; set; }

        // smoothing progress information
        private static int m_numberOfSmooths;
        /// <summary>
        /// m_totalSmooths is the expected number of smoothing status lines and m_numberOfSmooths
        /// how many have been seen. m_lastTotal is the percentage repeated for lines that match no
        /// stage.
        /// </summary>
        private static int m_totalSmooths;
        private static int m_lastTotal;



        /// <summary>
        /// Maps one status line to a percentage. Fixed stages give 5, 10 and 15. Each smoothing
        /// line advances a shared counter, scaled to 55 or 95 depending on its form and capped at
        /// 100. Any other line repeats the last value. With m_totalSmooths = 5, a third smoothing
        /// line of the second form gives 95 * 3 / 5 = 57.
        /// </summary>
        private static void ExtractPercent(ref String status, out int total)
        {
            total = m_lastTotal;
            if (status.Contains("Normal Deviation ="))
            {
                total = 5;
            }
            else if (status.Contains("Read Mesh"))
                total = 10;
            else if (status.Contains("CreatePolyBrepFromMesh"))
                total = 15;
            else if (status.Contains("SimpleSmoothComputeNormals in IwTrianglePolygonSmoothingStdDevConst ="))
            {
                m_numberOfSmooths++;
                double ourSum = 55 * (1.0 * m_numberOfSmooths / (m_totalSmooths * 1.0));
                if (ourSum > 100)
                    ourSum = 100;
                total = (int)ourSum;
            }
            else if (status.Contains("SimpleSmoothComputeNormals in IwTrianglePolygonSmoothing - "))
            {
                m_numberOfSmooths++;
                double ourSum = 95 * (1.0 * m_numberOfSmooths / (m_totalSmooths * 1.0));
                if (ourSum > 100)
                    ourSum = 100;
                total = (int)ourSum;
            }

            m_lastTotal = total;
        } 

        private static void RunSmoothing(ProgressBar progressDisplay, IwMesh originalMesh, 
            IwTArray<int> selectedFaceIds, double centroidStandardDeviation, double normalStandardDeviation,
            int numberSubdivisions, out IwMesh resultMesh)
        {
            // Two smoothing passes per subdivision level plus one, e.g. 2 levels give 5 expected
            // status lines.
            m_totalSmooths = 2 * numberSubdivisions + 1;
            m_lastTotal = 0;
            m_numberOfSmooths = 0;

            System.Globalization.CultureInfo previousCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // en-US formatting makes the doubles in the command line use a period as the decimal
            // separator whatever the user's culture; the previous culture is restored in the outer
            // finally.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try
            {
                // Assigned first so that every early return below leaves the out parameter null.
                resultMesh = null;
                Teltazo.SolidsSharp.IwProgressTracker tracker = null;
                tracker = new Teltazo.SolidsSharp.IwProgressTrackerBar(progressDisplay);
                


                // write out mesh, including the face id array with the mesh file
                string saveFolder = GlobalUI.GetTemporaryPath();
                if (saveFolder == null)
                {
                    System.Windows.Forms.MessageBox.Show("Unable to find valid temporary path aborting Quad Wrap");
                    Thread.Sleep(100);
                    return;
                }

                Random aRandom = new Random();
                // One random suffix from 0 to 99999 is shared by the input and output file names,
                // so the two files pair up and usually differ between runs.
                int hashPrefix = aRandom.Next(100000);
                string absoluteMeshFilePath = saveFolder +"SmoothInputMesh" + hashPrefix.ToString()+ ".IwMesh";
                string absoluteOutputMeshFilePath = saveFolder + "SmoothOutputMesh" + hashPrefix.ToString() + ".IwMesh";

                

                // The caller's mesh is modified in place: all IsSelected flags are cleared and
                // then set for the chosen faces, so the selection travels with the written file.
                for (int i = 0; i < originalMesh.NumberOfFaces; i++)    // remove any selection in the orginal mesh, and set up face selection array
                {
                    originalMesh.FaceBitFlags[i] &= ~ListNodeBitFlags.IsSelected;
                }

                if ((selectedFaceIds == null) || (selectedFaceIds.Size == 0))   // all selected
                {
                    for (int i = 0; i < originalMesh.NumberOfFaces; i++)    // all came from tag so all selected
                    {
                        originalMesh.FaceBitFlags[i] |= ListNodeBitFlags.IsSelected;
                    }
                }
                else
                {
                    for (int i = 0; i < selectedFaceIds.Size; i++)
                    {
                        // Ids are one-based, so id 1 selects face index 0.
                        originalMesh.FaceBitFlags[selectedFaceIds[i] - 1] |= ListNodeBitFlags.IsSelected;
                    }
                }

                originalMesh.WriteToFile(absoluteMeshFilePath, IwFileType.Arkive, true, IwMesh.CurrentVersion);

                try
                {
                    progressDisplay.UpdateProgressText("Saving Mesh to File");
                    tracker.UpdateCurrentTaskPercentage(1.0, null);

                    ProcessStartInfo start;
                    string exeFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PowerSurfaceExtraFiles\\ShellingAPI.exe";

                    // Passed to the executable with -k and replaced by *** in the logged command
                    // line.
                    string encodeStr = GenerateExternalKeyCode.GenerateCode();
                    StringBuilder statusMessage = new StringBuilder();

                    if (File.Exists(exeFileName))
                    {
                        string inputMeshStr = "\"" + absoluteMeshFilePath + "\"";
                        string outputMeshFilePath = "\"" + absoluteOutputMeshFilePath + "\"";
                        // With shortened paths the result looks like: -t SmoothMesh -i "in" -k
                        // code -m "out" -c 0.5 -q 0.2 -s 2.
                        string cmd_args = "-t SmoothMesh -i " + inputMeshStr +
                            " -k " + encodeStr + " -m " + outputMeshFilePath +
                            " -c " + centroidStandardDeviation.ToString() +
                            " -q " + normalStandardDeviation.ToString() + " -s " + numberSubdivisions.ToString();
                        statusMessage.AppendLine("Command Line Arguments = " + cmd_args.Replace(" -k " + encodeStr + " ", " -k *** "));
                        start = new ProcessStartInfo(exeFileName, cmd_args);
                    }
                    else
                    {
                        UICallback.DisplayError("Error finding <swdir>/PowerSurfaceExtraFiles/ShellingAPI.exe  Please contact support.");
                        Thread.Sleep(100);
                        return;
                    }

                    Process p = new Process();
                    // Redirecting the standard streams requires UseShellExecute to be false.
                    start.UseShellExecute = false;
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;
                    start.CreateNoWindow = true;
                    start.ErrorDialog = true;
                    p.StartInfo = start;
                    p.Start();
                    // Error output is read asynchronously, so a full error pipe cannot stall the
                    // process while standard output is read synchronously below.
                    p.BeginErrorReadLine();
                    p.PriorityClass = ProcessPriorityClass.High;

                    // An immediate exit is treated as a launch failure, and the run ends without a
                    // mesh.
                    if (p.HasExited)
                    {
                        UICallback.DisplayError("Error finding /PowerSurfaceExtraFiles/ShellingAPI.exe.  Please contact support.");
                        Thread.Sleep(10);
                        return;
                    }
                    StreamReader reader = p.StandardOutput;
                    progressDisplay.UpdateProgressText("Mesh Smooth - Starting");
                    String currentLine = "";
                    int total = 0;
                    // Only standard output is parsed. Standard error is read asynchronously and
                    // discarded.
                    while ((currentLine = reader.ReadLine()) != null)
                    {
                        // Every line is kept for a possible failure message, then converted to a
                        // percentage for the progress text.
                        statusMessage.AppendLine(currentLine);
                        ExtractPercent(ref currentLine, out total);

                        System.Text.StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Mesh Smoothing - {0}%", total);
                        progressDisplay.UpdateProgressText(sb.ToString());
                    }

                    // account for case where unable to load mesh
                    if (!File.Exists(absoluteOutputMeshFilePath))
                    {
                        // The collected output is included so that the error shows what the
                        // executable printed.
                        UICallback.DisplayError("Unable to find " + absoluteOutputMeshFilePath + " Mesh Smoothing failure " + statusMessage.ToString());
                        return;
                    }

                    progressDisplay.UpdateProgressText("Reading Reading Smooth Mesh");
                    resultMesh = IwMesh.ReadFromFile(absoluteOutputMeshFilePath, IwFileType.Arkive);
                    // Flat normals are rebuilt on the loaded mesh before it is handed back.
                    resultMesh.CreateManyToOneFlatNormals();
                    tracker.UpdateCurrentTaskPercentage(100.0, null);
                    Thread.Sleep(100);
                }
                catch
                {
                    // Any exception in the launch or read sequence is reported generically; the
                    // finally below still deletes both temporary files.
                    UICallback.DisplayError(" Unknown Mesh Smooth failure");
                }
                finally
                {
                    if (File.Exists(absoluteMeshFilePath))
                        File.Delete(absoluteMeshFilePath);
                    if (File.Exists(absoluteOutputMeshFilePath))
                        File.Delete(absoluteOutputMeshFilePath);
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = previousCulture;
            }
        }

        public SmoothMeshProgress(SwAddin addin, IwMesh originalMesh, IwTArray<int> selectedFaceIds, 
            double centroidStandardDeviation, double normalStandardDeviation, int numberSubdivisionAndSmoothLevels)
            : base(addin)
        {
            ProgressHeaderText = "Mesh Smoothing Progress                                  meshtools.example";
            InputMesh = originalMesh;
            SelectedFaceIds = selectedFaceIds;
            m_centroidStandardDeviation = centroidStandardDeviation;
            m_normalStandardDeviation = normalStandardDeviation;
            m_subdivisionAndSmoothLevels = numberSubdivisionAndSmoothLevels;
        }

        public override void WorkerWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            Canceled = false;
            Completed = false;
            UpdateProgressText(CommandStrings.File_Initializing);
            // Any non-empty file name loses its last two characters; RunSmoothing does not use it.
            if ((fileName != null) && (fileName.Length > 0))
                fileName = fileName.Substring(0, fileName.Length - 2);  // get rid of suffix
            try
            {
                IwMesh smoothedMesh;
                // Runs synchronously on the worker thread, with this worker as the progress
                // display.
                RunSmoothing(this, InputMesh, SelectedFaceIds, m_centroidStandardDeviation, m_normalStandardDeviation, 
            m_subdivisionAndSmoothLevels, out smoothedMesh);
                ResultMesh = smoothedMesh;
            }
            catch
            {
                // Only exceptions escaping RunSmoothing mark the run as canceled. Failures it
                // reports itself leave Canceled false and ResultMesh null.
                ResultMesh = null;
                Canceled = true;
            }
        }
    }
}
