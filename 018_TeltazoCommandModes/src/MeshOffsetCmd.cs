using System;
using System.ComponentModel;
using System.IO;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Offset Mesh command
    /// </summary>
    [PersistedContract("psiw.commandmodes.meshoffsetcmd", 1)]
    [Serializable]
    public class MeshOffsetCmd : MeshContainerCmd
    {
        #region Public Properties
        /// <summary>
        /// Set or get the MeshOffsetDistance
        /// </summary>
        [DistanceParam(DistanceUnits.Inches, Title = "Offset Distance", ToolTip = "Distance to use when generating the offset", Min = 1e-05, Default = 1.0, 
            Inc = 0.1)]
        [DialogDefaultable]
        public Distance MeshOffsetDistance
        {
            get { return GetValue<Distance>("MeshOffsetDistance"); }
            set { SetValue("MeshOffsetDistance", value); }
        }

        /// <summary>
        /// Set or get OffsetToInside
        /// </summary>
        [ParamAttribute(Title = "Offset To Inside", ToolTip = "If true offset To inside of the mesh otherwise offset to the outside of mesh", Default = true)]
        [DialogDefaultable]
        public bool OffsetToInside
        {
            get { return GetValue<bool>("OffsetToInside"); }
            set { SetValue("OffsetToInside", value); }
        }

        /// <summary>
        /// Set or get QuadSize
        /// </summary>
        [PercentParam(Title = "Quad ScreenSizeInPixels %", ToolTip = "The size of quads to use in reconstructing the point cloud.  Typical Range is 2 to 0.1 percent", Min = 0.125d, Max = 8, Default = 1.0, Inc = 0.25d)]
        [DialogDefaultable]
        public Percent QuadSizePercentage
        {
            get { return GetValue<Percent>("QuadSizePercentage"); }
            set { SetValue("QuadSizePercentage", value); }
        }

        /// <summary>
        /// Set or get number of subdivisions
        /// </summary>
        [Param(Title = "Subdivisions", ToolTip = "Number of subdivision to use for extra smoothness", Min = 0, Max = 5, Default = 0, Inc = 1)]
        [DialogDefaultable]
        public int NumberSubdivisions
        {
            get { return GetValue<int>("NumberSubdivisions"); }
            set { SetValue("NumberSubdivisions", value); }
        }

        /// <summary>
        /// Set or get amount of clearance
        /// </summary>
        [PercentParam(Title = "Clearence %", ToolTip = "Forces extra clearence screenSpaceDistance beyond offset screenSpaceDistance for tight areas.", Min = 0, Max = 1000, Default = 50, Inc = 5)]
        [DialogDefaultable]
        public Percent ClearencePercentage
        {
            get { return GetValue<Percent>("ClearencePercentage"); }
            set { SetValue("ClearencePercentage", value); }
        }

        /// <summary>
        /// Set or get PreviewCommand
        /// </summary>
        [Param(Title = "Preview Command", Default = false)]
        [DialogDefaultable]
        public override bool PreviewCommand
        {
            get { return GetValue<bool>("PreviewCommand"); }
            set
            {
                // Preview is switched on or off only when the value really changes, so setting the
                // same value twice does not re-enter the preview.
                if (PreviewCommand != value)
                {
                    SetValue("PreviewCommand", value);

                    if (PreviewCommand == true)
                    {
                        PreviewCommandOn();
                    }
                    else
                    {
                        PreviewCommandOff();
                    }
                }
            }
        }
        #endregion Public Properties

        #region Static public data
        /// <summary>
        /// Get the tooltip for the command
        /// </summary>
        /// <returns>The tooltip</returns>
        public static string GetToolTip()
        {
            return "Offset the mesh a given screenSpaceDistance using a specified accruacy.";
        }

        /// <summary>
        /// Get the command name - used for undo commands.
        /// </summary>
        /// <returns>The command name</returns>
        public static string GetCommandName()
        {
            return "Offset Mesh";
        }

        /// <summary>
        /// Returns the URI the Icon for the dialog bar
        /// </summary>
        /// <returns>The URI</returns>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Offset_Mesh_32.png";
        }

        /// <summary>
        /// Returns the URI the icon evaluated by the menu
        /// </summary>
        /// <returns>The URI</returns>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Offset_Mesh_32.png";
        }
        #endregion

        #region Public functions
        /// <summary>
        /// Returns the URI of the command icon.
        /// </summary>
        /// <returns>The URI</returns>
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        /// <summary>
        /// Get the name of the command as appears in the menu.
        /// </summary>
        /// <returns>The command name</returns>
        public override string GetTypeName()
        {
            return GetCommandName();
        }
        #endregion

        #region Executive Functions
        /// <summary>
        /// Construct a new command without an executive specified
        /// </summary>
        /// <param name="container">The associated MeshContainer</param>
        public MeshOffsetCmd(PartHistoryContainer container) : base(container, null)
        {
        }

        /// <summary>
        /// Construct a new command with a specific executive
        /// </summary>
        /// <param name="container">The associated MeshContainer</param>
        /// <param name="originalMesh">The original mesh to operate on</param>
        public MeshOffsetCmd(PartHistoryContainer container, VPGAMeshObject originalMesh)
            : base(container, originalMesh)
        {
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">True if called from Dispose</param>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Offsetting
        #region Arguments

        /// <summary>
        /// Arguments to pass to bw_DoOffsetMesh
        /// </summary>
        public class OffsetMeshArguments
        {
            #region Public fields
            /// <summary>
            /// What is the MeshOffsetDistance
            /// </summary>
            public double MeshOffsetDistance;

            /// <summary>
            /// Offset To Inside of Outside?
            /// </summary>
            public bool OffsetToInside;

            /// <summary>
            /// How much clearence between objects - (percentage of size of mesh?)
            /// </summary>
            public double ClearencePercentage;

            /// <summary>
            /// Number of subdivisions to use.
            /// </summary>
            public int NumberSubdivisions;

            /// <summary>
            /// The precent of screenspace rendering of one quad
            /// </summary>
            public double QuadSizePercentage;

            /// <summary>
            /// The original mesh
            /// </summary>
            public IwMesh m_origMesh;

            /// <summary>
            /// The resulting mesh
            /// </summary>
            public IwMesh m_resultMesh;
            #endregion
        }

        #region Offset Mesh
        /// <summary>
        /// Start the actual Use of the command and display BW progress
        /// </summary>
        /// <param name="sender">The Worker Sending the command</param>
        /// <param name="e">The Event Args describing completion</param>
        private static void bw_DoOffsetMesh(object sender, DoWorkEventArgs e)
        {
            OffsetMeshArguments args = e.Argument as OffsetMeshArguments;
            BackgroundWorker worker = sender as BackgroundWorker;

            //Progress printer to track progress of this process.
            IwProgressPrinter progressPrinter = new IwProgressPrinter(worker);
            progressPrinter.SetCurrentOuterTask("Smoothing Mesh", 0, 100);

            progressPrinter.SetCurrentTask("Initializing", 2, 10);
            worker.ReportProgress(2, "Writing Original Mesh File");
            // The fixed file names under the temp path mean two offsets run at once would share
            // the same files.
            string tempPath = GlobalCore.UICallback.GetTemporaryFilePath();
            //Generate the Files
            string origMeshFileName = tempPath + "OrigSmoothMesh.IwMesh";
            string resultMeshFileName = tempPath + "ResultSmoothMesh.IwMesh";

            //Just Incase delete the files in case last operation fails.
            if (File.Exists(origMeshFileName))
            {
                // Leftover files from an earlier run are removed so a failed offset cannot read
                // back an old result.
                File.Delete(origMeshFileName);
            }
            if (File.Exists(resultMeshFileName))
            {
                File.Delete(resultMeshFileName);
            }

            //Compute Clearence in screenSpaceDistance
            IwExtent3d ex = args.m_origMesh.GetOrCalculateBoundingBox();
            double boundingBoxSize = ex.DiagonalVector.Length();
            // Clearance scales with the diagonal of the mesh's bounding box; for example a
            // diagonal of 14 at 50% gives 14 * 50 / 140 = 5.
            double clearence = boundingBoxSize * args.ClearencePercentage / 140.0;

            //Write out the input File
            args.m_origMesh.WriteToFile(origMeshFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);


            // Progress steps follow the task ranges set on the progress printer: 2–10 for writing,
            // 10–90 for offsetting, 90–100 for reading.
            worker.ReportProgress(10, "Writing Original Mesh File");

            //Offset it!
            progressPrinter.SetCurrentTask("Offsetting Mesh", 10, 90);
            worker.ReportProgress(11, "Offsetting Mesh");

            double offsetDist = args.MeshOffsetDistance;
            if (args.OffsetToInside)
            {
                // Offsetting to the inside is sent as a negative distance; the outside uses the
                // positive value unchanged.
                offsetDist = -offsetDist;
            }

            FileBasedCommands.OffsetMesh(progressPrinter, origMeshFileName, resultMeshFileName, offsetDist, clearence,
                                       args.QuadSizePercentage, args.NumberSubdivisions);

            worker.ReportProgress(90, "Offsetting Mesh");

            progressPrinter.SetCurrentTask("Reading Result Mesh File", 90, 100);

            //Read in the MeshResult File;
            IwMesh result = IwMesh.ReadFromFile(resultMeshFileName, IwFileType.BinaryFileType);
            
            args.m_resultMesh = result;

            worker.ReportProgress(100, "Reading Result Mesh File");
        }

        /// <summary>
        /// Run the algorithm to offset the mesh 
        /// </summary>
        /// <returns>The result of the offset mesh</returns>
        public IwMesh DoOffsetting()
        {
            VPGAMeshObject obj = OriginalMeshObject;
            // Without an original mesh object nothing runs, and the caller treats the null result
            // as a failure.
            if (obj == null)
            {
                return null;
            }

            // Values are copied out of the parameter properties on the calling thread, so the
            // worker never reads them itself.
            OffsetMeshArguments args  = new OffsetMeshArguments
                                           {
                                               MeshOffsetDistance = MeshOffsetDistance.DistanceInUnits,
                                               OffsetToInside = OffsetToInside,
                                               ClearencePercentage = ClearencePercentage.PercentValue,
                                               QuadSizePercentage = QuadSizePercentage.PercentValue,
                                               NumberSubdivisions = NumberSubdivisions,
                                               m_origMesh = obj.Mesh,
                                               m_resultMesh = null

                                           };



            // UI actions stay blocked while the job runs; the flag is cleared only after
            // RunJobWithProgress returns.
            Global.CommandModeController.UIActionsTurnedOff = true;
            //Generate the background worker and run with progress
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += bw_DoOffsetMesh;
            GlobalCore.UICallback.RunJobWithProgress(bw, args, "Offset Mesh Operation", false);
            
            Global.CommandModeController.UIActionsTurnedOff = false;
            // This is null if the worker did not reach its last step.
            return args.m_resultMesh;
        }

        #endregion
        #endregion

        #region Private functions
        /// <summary>
        /// Execute the command - start the offsetting of the mesh
        /// </summary>
        /// <returns>The execution result of the command.</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //Since this command was previewed don't execute again.
            if (!IsValid(ValidationTypes.Geometry))
            {
                // The finally block returns the cursor to default even if the offset throws.
                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    //run Offseting
                    IwMesh resultMesh = DoOffsetting();
                    if (resultMesh != null)
                    {

                        // The command's mesh is replaced by the offset result and the selection
                        // cleared, since it refers to faces of the previous mesh.
                        MeshObject.MeshExec.Mesh = resultMesh;
                        MeshObject.MeshExec.ClearSelection();
                    }
                    else
                    {
                        GlobalCore.UICallback.DisplayError("Failure in Offset of Mesh.");
                    }
                }
                finally
                {
                    GlobalCore.UICallback.SetDefaultCursor();
                }
                //Validate to Execute
                Validate(ValidationTypes.Geometry);
                // Marking the command valid stops a later execute from offsetting again; the
                // graphics are then invalidated so the new mesh is drawn.
                MeshObject.Invalidate(ValidationTypes.AllGraphics);
                return new GeomCommandExecutionResult(GeomOperationTypes.Topology |
                                                      GeomOperationTypes.Topology |
                                                      GeomOperationTypes.ControlAndSubD);
            }

            // The command was already valid, so the offset is not run again.
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
        #endregion
        #endregion
    }
}
