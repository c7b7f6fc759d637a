/*
 * Runs a mesh offset as a background progress task by handing the mesh to an external executable
 * and reading its result back. WorkerWork calls RunOffsetting with the settings stored by the
 * constructor. RunOffsetting writes the input mesh to a temporary file, starts ShellingAPI.exe
 * with command-line arguments, and passes each line of its standard output to ExtractPercent,
 * which turns known status messages into a percentage for the progress text. When the output
 * stream ends, the result mesh is read from the output file and the temporary files are deleted.
 * Progress counters are static, so they are shared by all instances.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAGraphics;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace SolidWorksImporter
{
  public class OffsetMeshProgress : ProgressBar
  {
    private double m_offsetDistance;
    private double m_clearanceDistancePercent;
    private double m_resultEdgeSizePercentPercent;
    private int m_subdivisionAndSmoothLevels;
    IwMesh m_ResultMesh = null;
    public IwMesh ResultMesh
    {
      get { return m_ResultMesh; }
      set { m_ResultMesh = value; }
    }

    IwMesh m_InputMesh = null;
    public IwMesh InputMesh
    {
      get
      {
        return m_InputMesh;
      }
      set
      {
        m_InputMesh = value;
      }
    }
    /// <summary>
    /// These static fields are shared across instances; RunOffsetting zeroes them before reading
    /// output and copies them into its out parameters afterwards.
    /// </summary>
    private static double m_minDistance, m_averageDistance, m_maxDistance;
    private static bool m_failedToCreateSolid;
    public double MinDistance { get; set; }
    public double MaxDistance { get; set; }
    public double AverageDistance { get; set; }

    /// <summary>
    /// This holds the last reported percentage between calls, so a line that matches no marker
    /// reports the previous value unchanged.
    /// </summary>
    private static int lastPercent = 0;

    /// <summary>
    /// The markers are tested in order and the first match wins, so the order of the branches
    /// matters. Most markers set a fixed value; the first one increments and the smoothing ones
    /// scale with the subdivision count. status is not modified.
    /// </summary>
    private static void ExtractPercent(ref string status, out int total)
    {
      if (status.Contains("Extrude Offset Faces"))
      {
        // Each "Extrude Offset Faces" line adds one, so progress creeps upward until
        // BuildTessellatedPoly jumps it to 10.
        lastPercent++;
      }
      else if (status.Contains("BuildTessellatedPoly"))
      {
        lastPercent = 10;
      }
      else if (lastPercent < 18 && status.Contains("FromPolyBrep"))
      {
        lastPercent = 20;
      }
      else if (status.Contains("Time to build Offset Poly"))
      {
        lastPercent = 30;
      }
      else if (status.Contains("Time to find Lamina Edges"))
      {
        lastPercent = 40;
      }
      else if (status.Contains("Set all normals"))
      {
        lastPercent = 45;
      }
      else if (status.Contains("Find Concave Corners"))
      {
        lastPercent = 50;
      }
      else if (status.Contains("BuildOffsetPoly"))
      {
        lastPercent = 55;
      }
      //Offset Point Cloud
      else if (status.Contains("PointCloudOffsetCreation - Subdivided Mesh"))
      {
        lastPercent = 60;
      }
      else if (status.Contains("PointCloudOffsetCreation - Measure Vertices To Tessellated"))
      {
        lastPercent = 65;
      }
      else if (status.Contains("PointCloudOffsetCreation - CreateAdjacencyMatrixUniform"))
      {
        lastPercent = 70;
      }
      else if (status.Contains("PointCloudOffsetCreation - ComputeNormalsFromToVecs"))
      {
        lastPercent = 75;
      }
      else if (status.Contains("PointCloudOffsetCreation - VoronoiTessellation"))
      {
        lastPercent = 80;
      }
      else if (lastPercent < 57 && status.Contains("MeasureVerticesToTessellated Count"))
      {
        lastPercent = 85;
      }
      else if (status.Contains("PointCloudOffsetCreation - BuildPolyBrepFromGraph"))
      {
        lastPercent = 90;
      }
      //Smoothing
      else if (status.Contains("SimpleSmoothComputeNormals in IwTrianglePolygonSmoothingStdDevConst"))
      {
        lastPercent = 91 + (int)((s_currentNumberSubdivisions / s_numberSubdivisions) * 7.0);
        if (lastPercent > 100)
          lastPercent = 100;
      }
      else if (status.Contains("SimpleSmoothComputeNormals in IwTrianglePolygonSmoothing"))
      {
        // With 4 subdivisions and 2 done, 92 + (int)(0.5 * 8) = 96. The counter advances only on
        // this message.
        lastPercent = 92 + (int)((s_currentNumberSubdivisions / s_numberSubdivisions) * 8.0);
        s_currentNumberSubdivisions++;
        if (lastPercent > 100)
          lastPercent = 100;
      }
      total = lastPercent;
    }

    /// <summary>
    /// These are doubles so that the division in ExtractPercent is floating-point rather than
    /// integer.
    /// </summary>
    private static double s_numberSubdivisions = 0, s_currentNumberSubdivisions = 0;
    private static void RunOffsetting(ProgressBar progressDisplay, IwMesh originalMesh, double offsetDistance, double clearenceDistance, double resultEdgeSizePercentage, int numberSubdivisions, out IwMesh resultMesh, out double minDistance, out double maxDistance, out double averageDistance)
    {
      // Per-run state is reset here, because the statics keep their values from any earlier run.
      lastPercent = 0;
      minDistance = 0;
      maxDistance = 0;
      averageDistance = 0;
      s_numberSubdivisions = numberSubdivisions;
      s_currentNumberSubdivisions = 0;
      var  InitialThreadCulture = Thread.CurrentThread.CurrentCulture;
      // en-US culture makes double.ToString write '.' as the decimal separator in the arguments;
      // the outer finally restores the original culture.
      Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
      try
      {
        resultMesh = null;
        IwProgressTrackerBar progress = new IwProgressTrackerBar(progressDisplay);

        string tempDir = GlobalUI.GetTemporaryPath();
        if (tempDir == null)
        {
          MessageBox.Show("Unable to find valid temporary path aborting Quad Wrap");
          Thread.Sleep(100);
          // Returns with resultMesh null and no exception, so WorkerWork does not set Canceled.
          return;
        }
        // A random suffix from 0 to 99999 pairs the input and output temp file names for this run.
        int random = new Random().Next(100000);

        string inputFileName = tempDir + "OffsetInputMesh" + random.ToString() + ".IwMesh";
        string outputFileName = tempDir + "OffsetOutputMesh" + random.ToString() + ".IwMesh";

        // The write happens outside the inner try, so a failure here skips the cleanup and
        // propagates to WorkerWork's catch.
        originalMesh.WriteToFile(inputFileName, IwFileType.BACO, true, IwMesh.CurrentVersion);
        try
        {
          progressDisplay.UpdateProgressText("Saving Mesh to File");
          progress.UpdateCurrentTaskPercentage(1);

          ProcessStartInfo si;

          string exe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PowerSurfaceExtraFiles\\ShellingAPI.exe";
          string licenseString = GenerateExternalKeyCode.GenerateCode();
          StringBuilder argInfo = new StringBuilder();
          if (File.Exists(exe))
          {
            // The paths are quoted so that spaces in the temporary path stay inside one argument.
            string arg_Input = "\"" + inputFileName + "\"";
            string arg_Output = "\"" + outputFileName + "\"";
            string arg = "-t OffsetMesh -i " + arg_Input + " -k " + licenseString + " -m " + arg_Output + " -d " + offsetDistance.ToString()
              + " -c " + clearenceDistance.ToString() + " -s " + numberSubdivisions.ToString() + " -q " + resultEdgeSizePercentage.ToString();
            argInfo.AppendLine("Command Line Arguments = " + arg);
            si = new ProcessStartInfo(exe ?? "", arg);
          }
          else
          {
            GlobalFramework.UICallback.DisplayError("Error finding <swdir>/PowerSurfaceExtraFiles/ShellingAPI.exe  Please contact support.");
            Thread.Sleep(100);
            return;
          }

          Process p = new Process();
          // Redirecting the output and error streams requires UseShellExecute to be false.
          si.UseShellExecute = false;
          si.RedirectStandardOutput = true;
          si.RedirectStandardError = true;
          si.CreateNoWindow = true;
          si.ErrorDialog = true;

          p.StartInfo = si;


          p.Start();
          // Stderr is drained asynchronously so the child does not stall on a full error pipe
          // while stdout is read synchronously below.
          p.BeginErrorReadLine();

          p.PriorityClass = ProcessPriorityClass.High;
          // A process that has already exited right after starting is treated as a failure.
          if (p.HasExited)
          {
            GlobalFramework.UICallback.DisplayError("Error finding /PowerSurfaceExtraFiles/ShellingAPI.exe.  Please contact support.");
            Thread.Sleep(10);
            return;
          }

          StreamReader myOutput = p.StandardOutput;
          progressDisplay.UpdateProgressText("Mesh Offset - Starting");
          m_averageDistance = 0;
          m_minDistance = 0;
          m_maxDistance = 0;
          m_failedToCreateSolid = false;
          string output = "";
          int Total = 0;
          // ReadLine blocks the worker thread and returns null once the child closes stdout. Each
          // line is also added to argInfo for the failure message.
          while ((output = myOutput.ReadLine()) != null)
          {
            argInfo.AppendLine(output);
            ExtractPercent(ref output, out Total);
            StringBuilder sb1 = new StringBuilder();
            sb1.AppendFormat("Mesh Offset: Creating Offset - {0}%", Total);
            progressDisplay.UpdateProgressText(sb1.ToString());
          }

          minDistance = m_minDistance;
          averageDistance = m_averageDistance;
          maxDistance = m_maxDistance;

          if (m_failedToCreateSolid)
          {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Unable to create valid solid.");
            GlobalFramework.UICallback.DisplayError(sb.ToString());
          }

          if (!File.Exists(outputFileName))
          {
            // The error shows the command line plus all captured output, to help diagnose why no
            // mesh was written.
            GlobalFramework.UICallback.DisplayError("Unable to find " + outputFileName + " Offset Mesh failure " + argInfo.ToString());
            return;
          }
          progressDisplay.UpdateProgressText("Reading Reading Offset Mesh");
          resultMesh = IwMesh.ReadFromFile(outputFileName, IwFileType.BACO);
          progress.UpdateCurrentTaskPercentage(100);

          Thread.Sleep(100);
        }
        catch
        {
          // Any exception inside the inner block is reported generically, leaving resultMesh null.
          GlobalFramework.UICallback.DisplayError(" Unknown Offset Mesh failure");
          return;
        }
        finally
        {
          if (File.Exists(inputFileName))
            File.Delete(inputFileName);
          if (File.Exists(outputFileName))
            File.Delete(outputFileName);

          // Removes a failure text file named after the input file, if one exists next to it.
          string dir = Path.GetDirectoryName(inputFileName) ?? "";
          string errorName = Path.GetFileNameWithoutExtension(inputFileName);
          string errorFileName = Path.Combine(dir, errorName + ".ERROR_CONVERSION_FAILS.txt");
          if (File.Exists(errorFileName))
            File.Delete(errorFileName);
        }
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = InitialThreadCulture;
      }
    }

    /// <summary>
    /// Only stores the settings; the offsetting itself happens when WorkerWork runs.
    /// </summary>
    public OffsetMeshProgress(SwAddin addin, IwMesh originalMesh, double offsetDistance, double clearanceDistancePercent, double resultEdgeSizePercent, int numberSubdivisionAndSmoothLevels) : base(addin)
    {
      ProgressHeaderText = "Mesh Offsetting Progress                                  lordeDex.com";
      InputMesh = originalMesh;
      m_offsetDistance = offsetDistance;
      m_clearanceDistancePercent = clearanceDistancePercent;
      m_resultEdgeSizePercentPercent = resultEdgeSizePercent;
      m_subdivisionAndSmoothLevels = numberSubdivisionAndSmoothLevels;

    }

    public override void WorkerWork(object sender, DoWorkEventArgs e)
    {
      // A failure to set the UI culture is ignored so the offset still runs.
      try
      {
        Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
      }
      catch (Exception) { };
      Canceled = false;
      Completed = false;
      UpdateProgressText(CommandStrings.File_Initializing);
      if (fileName != null && fileName.Length > 0)
      {
        // A non-empty fileName loses its last two characters.
        fileName = fileName.Substring(0, fileName.Length - 2);
      }
      try
      {
        IwMesh localResultMesh; double localMinDistance; double localMaxDistance; double localAverageDistance;
        // Results go through locals and reach the properties only if RunOffsetting returns. An
        // exception leaves ResultMesh null and sets Canceled, while an early return leaves
        // ResultMesh null with Canceled false.
        RunOffsetting(this, InputMesh, m_offsetDistance, m_clearanceDistancePercent, m_resultEdgeSizePercentPercent, m_subdivisionAndSmoothLevels, out localResultMesh, out localMinDistance, out localMaxDistance, out localAverageDistance);
        ResultMesh = localResultMesh;
        MinDistance = localMinDistance;
        MaxDistance = localMaxDistance;
        AverageDistance = localAverageDistance;
      }
      catch (Exception)
      {
        ResultMesh = null;
        Canceled = true;
      }
    }
  }
}
