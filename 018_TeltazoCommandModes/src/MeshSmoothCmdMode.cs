/*
 * Two persisted history commands that replace a mesh with a smoothed or a retriangulated version.
 * When mesh graphics are not valid, each ExecuteInternal runs its work on a BackgroundWorker
 * through UICallback.RunJobWithProgress, with UI actions turned off. It then swaps the result into
 * MeshObject.MeshExec and marks the graphics. Smoothing goes through temporary files and
 * FileBasedCommands.SmoothMesh, while retriangulation works in memory with IwReTriangulateMesh.
 * Results travel back from the worker in a mutable argument object, which the caller reads after
 * the job returns.
 */
using Avalonia.Media.TextFormatting;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;


namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.meshsmoothcmd", 1)]
    public class MeshSmoothCmd : MeshContainerCmd
    {
        /// <summary>
        /// Passed to the worker as e.Argument. The worker fills m_resultMesh, and DoSmoothing reads
        /// it afterwards, so it stays null if the worker never reaches its last step.
        /// </summary>
        public class SmoothMeshArguments
        {
            public double m_centroidStandardDeviation;
            public double m_normalStandardDeviation;
            public int m_subdivisionsAndSmoothingLevels;
            public IwMesh m_origMesh;
            public IwMesh m_resultMesh;
        };

        /// <summary>
        /// The range is 0.5 to 10 in steps of 0.25, with a default of 1. It is passed to SmoothMesh
        /// as the centroid standard deviation.
        /// </summary>
        [Param(Title = "Smooth Area", Default = 1.0, Min = 0.5, Max = 10.0, Inc=0.25, ToolTip="The Smooth Area defines how large an area to use around each point for smoothing.")]
        [DialogDefaultable]
        public double CentroidSTDDev
        {
            get { return GetValue<double>("CentroidSTDDev"); }
            set { SetValue("CentroidSTDDev", value); }
        }

        /// <summary>
        /// The range is 0 to 6. It is passed as the subdivisions-and-smoothing-levels argument of
        /// SmoothMesh.
        /// </summary>
        [Param(Title = "Subdivisions", Default = 0, Min = 0, Max = 6, Inc=1, ToolTip = "If greater than 0 it will also subdivide the mesh prior to smoothing")]
        [DialogDefaultable]
        public int NumberSubdivisions
        {
            get { return GetValue<int>("NumberSubdivisions"); }
            set { SetValue("NumberSubdivisions", value); }
        }

        /// <summary>
        /// Same range and default as CentroidSTDDev. It is passed as the normal standard deviation.
        /// </summary>
        [Param(Title = "Normal Area", Default = 1.0, Min = 0.5, Max = 10.0, Inc=0.25, ToolTip = "How large of an area should we use to compute the normals on each point.")]
        [DialogDefaultable]
        public double NormalSTDDev
        {
            get { return GetValue<double>("NormalSTDDev"); }
            set { SetValue("NormalSTDDev", value); }
        }

        [Param(Title = "Preview Command", Default = false)]
        [DialogDefaultable]
        public override bool PreviewCommand
        {
            get { return GetValue<bool>("PreviewCommand"); }
            set
            {
                // As in the other commands, the value is stored before PreviewCommandOn or
                // PreviewCommandOff runs, and an unchanged value triggers neither.
                if (PreviewCommand != value)
                {
                    SetValue("PreviewCommand", value, true);
                    if (PreviewCommand)
                        PreviewCommandOn();
                    else
                        PreviewCommandOff();
                }
            }
        }

        #region Public Methods
        public static string GetToolTip()
        {
            return "Smooth out a mesh using algroithm to keep the basic shape.";
        }

        public static string GetCommandName()
        {
            return "Smooth Mesh";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Mesh_Smooth_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Mesh_Smooth_32.png";

        }

        public override Uri GetURI() { return new Uri(GetURI24Resource()); }

        public override string GetTypeName() { return GetCommandName(); }
        #endregion

        public MeshSmoothCmd(PartHistoryContainer container) : base(container, null)
        {
        }

        public MeshSmoothCmd(PartHistoryContainer container, VPGAMeshObject originalMesh) : base(container, originalMesh)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Runs on the worker thread and touches only its argument object. Progress is split into
        /// bands: 2–10 for writing the input, 10–90 for smoothing and 90–100 for reading the
        /// result.
        /// </summary>
        private static void bw_DoSmoothMesh(object sender, DoWorkEventArgs e)
        {
            SmoothMeshArguments args = e.Argument as SmoothMeshArguments;
            BackgroundWorker bw = sender as BackgroundWorker;
            IwProgressPrinter progress = new IwProgressPrinter(bw);
            progress.SetCurrentOuterTask("Smoothing Mesh", 0, 100);
            progress.SetCurrentTask("Initializing", 2, 10);
            bw.ReportProgress(2, "Writing Original Mesh File");
            string temp = GlobalCore.UICallback.GetTemporaryFilePath();
            String origMeshFile = temp + "OrigSmoothMesh.IwMesh";
            String resultMeshFile = temp + "ResultSmoothMesh.IwMesh";
            // The temporary file names are fixed, so files left by an earlier run are deleted
            // first. That way ReadFromFile only sees what SmoothMesh wrote this time.
            if (File.Exists(origMeshFile))
                File.Delete(origMeshFile);
            if (File.Exists(resultMeshFile))
                File.Delete(resultMeshFile);

            // Written in binary form, and the result is read back as binary as well, so both sides
            // of the exchange use the same file type.
            args.m_origMesh.WriteToFile(origMeshFile, IwFileType.BinaryFileType);
            bw.ReportProgress(10, "Writing Original Mesh File");

            progress.SetCurrentTask("Smoothing Mesh", 10, 90);
            bw.ReportProgress(11, "Smoothing Mesh");
            FileBasedCommands.SmoothMesh(progress, origMeshFile, resultMeshFile, args.m_centroidStandardDeviation, args.m_normalStandardDeviation, args.m_subdivisionsAndSmoothingLevels);
            bw.ReportProgress(90, "Smoothing Mesh");

            progress.SetCurrentTask("Reading Result Mesh File", 90, 100);
            IwMesh resultMesh = IwMesh.ReadFromFile(resultMeshFile, IwFileType.BinaryFileType);
            args.m_resultMesh = resultMesh;
            bw.ReportProgress(100, "Reading Result Mesh File");

        }

        /// <summary>
        /// Returns null when there is no original mesh object. Otherwise it copies the parameters
        /// into the argument object and runs the job. Reading args.m_resultMesh right afterwards
        /// relies on RunJobWithProgress returning only after the worker has finished.
        /// </summary>
        public IwMesh DoSmoothing()
        {

            // Disable UI
            VPGAMeshObject origMesh = OriginalMeshObject;
            if (origMesh == null) return null;

            SmoothMeshArguments args = new SmoothMeshArguments();
            args.m_centroidStandardDeviation = CentroidSTDDev;
            args.m_normalStandardDeviation = NormalSTDDev;
            args.m_subdivisionsAndSmoothingLevels = NumberSubdivisions;
            args.m_origMesh = origMesh.Mesh;
            args.m_resultMesh = null;

            // UI actions stay turned off for the whole job and are turned back on once it returns.
            Global.CommandModeController.UIActionsTurnedOff = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoSmoothMesh);
            GlobalCore.UICallback.RunJobWithProgress(bw, args, "Smooth Mesh Operation", false);
            Global.CommandModeController.UIActionsTurnedOff = false;

            return args.m_resultMesh;
        }

        /// <summary>
        /// Work runs only while MeshGraphics is not valid. Validate then marks it valid, so later
        /// calls return GeomOperationTypes.None until something invalidates it again. A null result
        /// shows an error but still validates and returns a topology result.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (!IsValid(ValidationTypes.MeshGraphics))
            {

                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    IwMesh result = DoSmoothing();
                    if (result != null)
                    {
                        MeshObject.MeshExec.Mesh = result;
                        // The selection is cleared because it refers to the mesh that was just
                        // replaced.
                        MeshObject.MeshExec.ClearSelection();
                    }
                    else
                        GlobalCore.UICallback.DisplayError("Failure in Offset of Mesh.");
                }
                finally
                {
                    // Running this in finally restores the cursor even if DoSmoothing throws.
                    GlobalCore.UICallback.SetDefaultCursor();
                }

                Validate(ValidationTypes.MeshGraphics);
                MeshObject.Invalidate(ValidationTypes.AllGraphics);
                return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology);
            }
            else
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
    }



    [Serializable]
    [PersistedContract("psiw.commandmodes.meshretriangulatecmd", 1)]
    public class MeshReTriangulateCmd : MeshContainerCmd
    {
        /// <summary>
        /// EdgeLengthPercent holds the PercentValue of EdgeLengthPercentage, copied in by
        /// DoRegriangulate.
        /// </summary>
        public class RetriangulateMeshArguments
        {
            public double EdgeLengthPercent;
            public IwMesh m_origMesh;
            public IwMesh m_resultMesh;
        };

        /// <summary>
        /// The range is 0.01 to 50 in steps of 0.25, with a default of 1. It is passed to
        /// IwReTriangulateMesh as the edge length percent.
        /// </summary>
        [PercentParam(Title = "Edge Length", Default = 1.0, Min = .01, Max = 50, Inc=.25)]
        [DialogDefaultable]
        public Percent EdgeLengthPercentage
        {
            get { return GetValue<Percent>("EdgeLengthPercentage"); }
            set { SetValue("EdgeLengthPercentage", value); }
        }

        [Param(Title = "Preview Command", Default = false)]
        [DialogDefaultable]
        public override bool PreviewCommand
        {
            get { return GetValue<bool>("PreviewCommand"); }
            set
            {
                if (PreviewCommand != value)
                {
                    SetValue("PreviewCommand", value, true);
                    if (PreviewCommand)
                        PreviewCommandOn();
                    else
                        PreviewCommandOff();
                }
            }
        }

        #region Public Methods

        public static string GetToolTip()
        {
            return "Create a new mesh with new face topology and vertices but maintinaing the same basic shape.";
        }

        public static string GetCommandName()
        {
            return "Retriangulate Mesh";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Retriangulate_Mesh_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Retriangulate_Mesh_32.png";

        }

        public override Uri GetURI() { return new Uri(GetURI24Resource()); }

        public override string GetTypeName() { return GetCommandName(); }
        #endregion

        [field: PersistedField(1)]
        public double InputMeshSize { get; set; }

        public MeshReTriangulateCmd(PartHistoryContainer container) : base(container, null)
        {
        }

        public MeshReTriangulateCmd(PartHistoryContainer container, VPGAMeshObject originalMesh) : base(container, originalMesh)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Uses the same progress bands as the smoothing worker, but builds the result in memory
        /// from args.m_origMesh instead of through files.
        /// </summary>
        private static void bw_DoRetriangulateMesh(object sender, DoWorkEventArgs e)
        {
            RetriangulateMeshArguments args = e.Argument as RetriangulateMeshArguments;
            BackgroundWorker bw = sender as BackgroundWorker;
            IwProgressPrinter progress = new IwProgressPrinter(bw);
            progress.SetCurrentOuterTask("Smoothing Mesh", 0, 100);
            progress.SetCurrentTask("Initializing", 2, 10);
            bw.ReportProgress(2, "Writing Original Mesh File");
            bw.ReportProgress(10, "Writing Original Mesh File");

            progress.SetCurrentTask("Retriangulate Mesh", 10, 90);
            bw.ReportProgress(11, "Retriangulate Mesh");
            // Flat normals are checked on the input before retriangulating. If every face of the
            // input has flat normals, the result gets many-to-one flat normals; otherwise it gets
            // a one-to-one point-to-normal mapping, so it keeps the input's shading style.
            bool resultHasFlatNormals = args.m_origMesh.DoesMeshHaveAllFlatFaceNormals();
            IwReTriangulateMesh retri = new IwReTriangulateMesh(args.m_origMesh, args.EdgeLengthPercent);
            retri.TrianglePointCloudOffsetCreation();
            bw.ReportProgress(90, "Retriangulate Mesh");

            progress.SetCurrentTask("Reading Result Mesh File", 90, 100);
            if (resultHasFlatNormals)
                retri.ResultingMesh.CreateManyToOneFlatNormals();
            else
                retri.ResultingMesh.CreateOneToOneNormalPointMapping();
            args.m_resultMesh = retri.ResultingMesh;
            bw.ReportProgress(100, "Reading Result Mesh File");

        }

        /// <summary>
        /// Follows the DoSmoothing pattern. It returns null with no original mesh object, otherwise
        /// it copies the parameters, runs the job with UI actions off and returns whatever the
        /// worker stored.
        /// </summary>
        public IwMesh DoRegriangulate()
        {

            // Disable UI
            VPGAMeshObject origMesh = OriginalMeshObject;
            if (origMesh == null) return null;

            RetriangulateMeshArguments args = new RetriangulateMeshArguments();
            args.EdgeLengthPercent = EdgeLengthPercentage.PercentValue;
            
            args.m_origMesh = origMesh.Mesh;
            args.m_resultMesh = null;

            Global.CommandModeController.UIActionsTurnedOff = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoRetriangulateMesh);
            GlobalCore.UICallback.RunJobWithProgress(bw, args, "Smooth Mesh Operation", false);
            Global.CommandModeController.UIActionsTurnedOff = false;

            return args.m_resultMesh;

        }

        /// <summary>
        /// Same flow as MeshSmoothCmd.ExecuteInternal: it recomputes only while MeshGraphics is
        /// invalid, clears the selection on success and shows an error on a null result.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (!IsValid(ValidationTypes.MeshGraphics))
            {
                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    IwMesh result = DoRegriangulate();
                    if (result != null)
                    {
                        MeshObject.MeshExec.Mesh = result;
                        MeshObject.MeshExec.ClearSelection();
                    }
                    else
                        GlobalCore.UICallback.DisplayError("Failure in Retriangulate of Mesh.");
                }
                finally
                {
                    // Running this in finally restores the cursor even if retriangulation throws.
                    GlobalCore.UICallback.SetDefaultCursor();
                }

                Validate(ValidationTypes.MeshGraphics);
                MeshObject.Invalidate(ValidationTypes.AllGraphics);
                return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology);
            }
            else
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
    }
}
