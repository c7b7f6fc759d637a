/*
 * Defines the history command that thickens a Brep into a solid of a given thickness by running a
 * file-based job in the background. DoThicken writes the input Brep and, if any faces are
 * selected, a Brep of those faces to fixed files in the temporary directory. It then runs
 * bw_DoCreateThickenBrep through a progress job and reads the result file back. ExecuteInternal
 * collects the selected faces, calls DoThicken and puts the returned Brep on the result object in
 * place of the original. Dialog parameters are kept in the base class's named value store, and
 * changes in preview mode rerun the whole job.
 */
using System;
using System.ComponentModel;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Applications;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Of the members shown, two backing fields carry PersistedField numbers: SelectionList0 as 1
    /// and LastRunResults as 2; the dialog parameters are kept in the GetValue/SetValue store.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.commandmodes.powerthickencmd", 1)]
    public class PowerThickenCmd : AbstractTopLevelBrepCommand
    {
        public PowerThickenCmd(PartHistoryContainer parent)
            : base(parent)
        {
        }

        /// <summary>
        /// The operand constructor sets up the result object and the face selection group, which
        /// ExecuteInternal needs later through ResultingPartBrep and OriginalBrepObject.
        /// </summary>
        public PowerThickenCmd(PartHistoryContainer parent, AbsGeometricObject brepObj)
            : base(parent)
        {
            BrepOperandTools.InitializeResult(this, brepObj, true);
            ExternalSelection = new ExternalSelectionsList();
            ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(brepObj, true));
            UpdateAllCommandSelectionLists();
        }

        [NonSerialized] private Object m_editingFeature;
        [NonSerialized] private IwBrep m_facesBrep;
        [NonSerialized] private IwBrep m_bodyBrep;
        public static string GetToolTip()
        {
            return "Thicken an open shell Brep to make a solid of a given thickness";
        }
        public static string GetCommandName() { return "Power Thicken"; }
        public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/Power_Thicken_24.png"; }
        public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/Power_Thicken_32.png"; }
        public override Uri GetURI() { return new Uri(PowerThickenCmd.GetURI24Resource()); }
        public override string GetTypeName() { return GetCommandName(); }
        [SolidsSharp.Core.Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
        [DialogDefaultable]
        [field: PersistedField(1)]
        public bool SelectionList0 { get; set; }
        /// <summary>
        /// This is a magnitude; DoThicken makes it negative unless ShellOutward is set, and it is
        /// also the base for the clearance distance.
        /// </summary>
        [DistanceParam(DistanceUnits.Relative, Title = "ShellDistance", Default = 1.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance ShellDistance { get { return GetValue<Distance>("ShellDistance"); } set { SetValue("ShellDistance", value, true); } }
        /// <summary>
        /// The value goes to the job unchanged as quadSizePercentage, kept by the dialog between
        /// 0.125 and 8.0 in steps of 0.25.
        /// </summary>
        [PercentParam(Title = "Quad ScreenSizeInPixels", Default = 1.0, Min = 0.125, Max = 8.0, Inc = 0.25)]
        [DialogDefaultable]
        public Percent QuadSizePercentage { get { return GetValue<Percent>("QuadSizePercentage"); } set { SetValue("QuadSizePercentage", value, true); } }
        /// <summary>
        /// This is a percentage of the shell distance; DoThicken turns it into an absolute
        /// clearance distance.
        /// </summary>
        [PercentParam(Title = "Clearence", Default = 40.0, Min = 1.0, Max = 200.0, Inc = 5.0)]
        [DialogDefaultable]
        public Percent ClearencePercentage { get { return GetValue<Percent>("ClearencePercentage"); } set { SetValue("ClearencePercentage", value, true); } }
        [SolidsSharp.Core.Param(Title = "Shell Outward", Default = false)]
        [DialogDefaultable]
        public bool ShellOutward { get { return GetValue<bool>("ShellOutward"); } set { SetValue("ShellOutward", value, true); } }
        [SolidsSharp.Core.Param(Title = "Make Solid", Default = true)]
        [DialogDefaultable]
        public bool MakeSolid { get { return GetValue<bool>("MakeSolid"); } set { SetValue("MakeSolid", value, true); } }
        [SolidsSharp.Core.Param(Title = "Preview Command", Default = false)]
        [DialogDefaultable]
        public override bool PreviewCommand
        {
            get { return GetValue<bool>("PreviewCommand"); }
            set
            {
                if (PreviewCommand != value)
                {
                    SetValue("PreviewCommand", value, true);
                    if (PreviewCommand == true)
                        this.PreviewCommandOn();
                    else
                        this.PreviewCommandOff();
                }
            }
        }
        /// <summary>
        /// LabelOnly shows this as a label instead of an editable control, and the setter writes
        /// only when the value changes.
        /// </summary>
        [SolidsSharp.Core.Param(Title = "Brep Thicken Result", Default = false, ControlFlags = ParameterControlTypes.LabelOnly)]
        [DialogDefaultable]
        public bool ResultAccuracy
        {
            get { return GetValue<bool>("ResultAccuracy"); }
            set
            {
                if (ResultAccuracy != value)
                {
                    SetValue("ResultAccuracy", value, true);
                }
            }
        }
        /// <summary>
        /// Together with AverageDistance and MaximumDistance, these start at 0.0; ExecuteInternal
        /// and DoThicken neither read nor write them.
        /// </summary>
        [DistanceParam(DistanceUnits.Relative, Title = "Minimum Distance", Default = 0.0)]
        [DialogDefaultable]
        public Distance MinimumDistance { get { return GetValue<Distance>("MinimumDistance"); } set { SetValue("MinimumDistance", value, true); } }
        [DistanceParam(DistanceUnits.Relative, Title = "Average Distance", Default = 0.0)]
        [DialogDefaultable]
        public Distance AverageDistance { get { return GetValue<Distance>("AverageDistance"); } set { SetValue("AverageDistance", value, true); } }
        [DistanceParam(DistanceUnits.Relative, Title = "Maximum Distance", Default = 0.0)]
        [DialogDefaultable]
        public Distance MaximumDistance { get { return GetValue<Distance>("MaximumDistance"); } set { SetValue("MaximumDistance", value, true); } }
        [field: PersistedField(2)]
        private LastShellRunResults LastRunResults { get; set; }
        #region CodeUsedInExecuteInternal
        public Object EditingFeature
        {
            get { return m_editingFeature; }
            set { m_editingFeature = value; }
        }
        /// <summary>
        /// Assigning a new Brep disposes the one held before, so the command owns the Brep it
        /// stores.
        /// </summary>
        public IwBrep FacesBrep
        {
            get { return m_facesBrep; }
            set
            {
                if (m_facesBrep != null) m_facesBrep.Dispose();
                m_facesBrep = value;
            }
        }
        public IwBrep BodyBrep
        {
            get { return m_bodyBrep; }
            set
            {
                if (m_bodyBrep != null) m_bodyBrep.Dispose();
                m_bodyBrep = value;
            }
        }
        #endregion
        #region OverridesNeeded
        public override IwTArray<string> GetSelectionListNames()
        {
            var names = new IwTArray<string>() { "Faces To Shell" };
            return names;
        }
        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
        {
            var objectTypes = new IwTArray<Type>();
            objectTypes.Add(typeof(VPGARealBrepObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            IwSubObjectFilterType faceFilter = IwSubObjectFilterType.Face;
            subObjectFilterTypes.Add(faceFilter);
            return objectTypes;
        }
        /// <summary>
        /// Unlike the shell command, this does not invalidate the geometry; in preview mode each
        /// change reruns the full background job through PublicExecuteInternal before the views are
        /// repainted.
        /// </summary>
        public override void OnPropertyChange(Object sender, PropertyChangedEventArgs e)
        {
            if (PreviewCommand == true)
            {
                PublicExecuteInternal();
                SetPreview(true);
                Global.RepaintAllViews();
            }
            Global.RepaintAllViews();
        }
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                base.Dispose(disposing);
            }
        }
        #endregion
        #region BackgroundThreadCode
        /// <summary>
        /// This carries the file paths and numbers to the worker; it is only passed as the DoWork
        /// argument, and its BackgroundWorker base is not used in that role.
        /// </summary>
        public class PowerShellArguments : BackgroundWorker
        {
            public string originalBrep;
            public string shellFaces;
            public string resultBrep;
            public double shellDistance;
            public double quadSizePercentage;
            public int shrinkWrapLevel;
            public double clearenceDistance;
            public bool thicken;
            public bool followBoundary;
            public double creaseAngle;
        }
        /// <summary>
        /// Runs on the worker thread and takes everything from e.Argument, so it reads no state of
        /// the command object.
        /// </summary>
        private static void bw_DoCreateThickenBrep(Object sender, DoWorkEventArgs e)
        {
            PowerShellArguments args = e.Argument as PowerShellArguments;
            BackgroundWorker worker = sender as BackgroundWorker;
            IwProgressPrinter progressTracker = new IwProgressPrinter(worker);
            // The outer task covers 0 to 100 and the current task covers 2 to 85, and 2 percent is
            // reported before the file-based operation starts.
            progressTracker.SetCurrentOuterTask("Create Shell Brep", 0.0, 100.0);
            progressTracker.SetCurrentTask("Initializing", 2.0, 85.0);
            worker.ReportProgress(2, "Initializing");
            FileBasedCommands.PowerShellBrepWithFiles(progressTracker, "Full", args.originalBrep, args.shellFaces, args.resultBrep,
                args.shellDistance, args.clearenceDistance, args.creaseAngle, args.quadSizePercentage, args.shrinkWrapLevel, args.thicken, args.followBoundary);
        }
        /// <summary>
        /// Returns the Brep read back from the result file, or null when there is no single Brep
        /// input or the job wrote no result file. The selected faces are copied into their own
        /// Brep, using the input tolerance, so the job receives them as a separate file.
        /// </summary>
        public IwBrep DoThicken(IwTArray<IwFace> facesToShell)
        {
            VPGARealBrepObject pInputObject = GetSingleInputObjectOfType<VPGARealBrepObject>();
            if (pInputObject == null)
            {
                IwAssert.Fails();
                return null;
            }
            // The faces Brep is built only when faces are selected, and it takes the input
            // tolerance so the copied faces match the input's accuracy.
            IwBrep pInputBrep = pInputObject.Brep;
            IwBrep pFacesBrep = null;
            if (facesToShell.Size > 0)
            {
                pFacesBrep = new IwBrep();
                pFacesBrep.SetTolerance(pInputBrep.Tolerance, false);
                IwTArray<IwFace> newFaces = new IwTArray<IwFace>();
                pInputBrep.CopyFaces(facesToShell, pFacesBrep, null);
            }
            double shellDistance = ShellDistance.DistanceInUnits;
            if (ShellOutward == false)
                shellDistance = -shellDistance;
            int shrinkWrapLevel = 0;
            // Example: ShellDistance 2.0 with ShellOutward false gives -2.0, and at the default 40
            // percent clearance the result is |-2.0 × 40 / 100| = 0.8.
            double clearenceDistance = Math.Abs(shellDistance * ClearencePercentage.PercentValue / 100.0);
            // Write out the files
            string tempFileDir = GlobalCore.UICallback.GetTemporaryFilePath();
            // The names are fixed, so every run reads and writes the same three paths in the
            // temporary directory.
            String originalBrepFile = tempFileDir + "PowerThickenBrep.IwBrep";
            String otherBrepFile = tempFileDir + "PowerThickenBrepFaces.IwBrep";
            String resultBrepFile = tempFileDir + "PowerThickenResultBrep.IwBrep";
            // Stale files are deleted first so that a result left over from an earlier run cannot
            // be read back as the output of this run.
            if (System.IO.File.Exists(originalBrepFile)) System.IO.File.Delete(originalBrepFile);
            if (System.IO.File.Exists(otherBrepFile)) System.IO.File.Delete(otherBrepFile);
            if (System.IO.File.Exists(resultBrepFile)) System.IO.File.Delete(resultBrepFile);
            pInputBrep.WriteToFile(originalBrepFile, IwFileType.BinaryFileType, true);
            // Thickening reads no faces file; with no face picked none is written.
            pFacesBrep?.WriteToFile(otherBrepFile, IwFileType.BinaryFileType, true);
            PowerShellArguments args = new PowerShellArguments();
            args.originalBrep = originalBrepFile;
            args.shellFaces = otherBrepFile;
            args.resultBrep = resultBrepFile;
            args.shellDistance = shellDistance;
            args.quadSizePercentage = QuadSizePercentage.PercentValue;
            args.shrinkWrapLevel = shrinkWrapLevel;
            args.clearenceDistance = clearenceDistance;
            // Thickening and boundary following are always on for this command, whatever the
            // dialog shows.
            args.thicken = true;
            args.followBoundary = true;
            // Now run the job in the background
            Global.CommandModeController.UIActionsTurnedOff = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoCreateThickenBrep);
            GlobalCore.UICallback.RunJobWithProgress(bw, args, "Power Thicken Brep Operation", false);
            Global.CommandModeController.UIActionsTurnedOff = false;
            // The result file is read right after RunJobWithProgress returns, so this step depends
            // on that call waiting for the job to finish. A job that failed wrote no file.
            if (!System.IO.File.Exists(resultBrepFile))
                return null;
            // The result is read as binary, matching the binary format the job's input files were
            // written in.
            IwBrep pResultBrep = new IwBrep();
            pResultBrep.ReadFromFile(resultBrepFile, IwFileType.BinaryFileType, false);
            return pResultBrep;
        }
        #endregion BackgroundThreadCode
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (IsValid(ValidationTypes.Geometry) == true)
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.Error);
            VPGARealBrepObject pRealBrepObject = GetSingleInputObjectOfType<VPGARealBrepObject>();
            // No copy is made here; the input Brep is only read, when DoThicken writes it to a
            // file and copies the selected faces out of it.
            IwBrep pBrep = pRealBrepObject.Brep;
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            foreach (IwSelectionGroup pGroup in ExternalSelection.SelectionGroups)
            {
                foreach (IwSelectionTag pTag in pGroup.SelectionTags)
                {
                    IwFace pFace = pBrep.FindFaceMatchingSelectionTag(pTag);
                    if (pFace != null)
                        faces.Add(pFace);
                }
            }
            // A null result means there was no single Brep input or no result file was produced,
            // and both cases report an Error.
            IwBrep pResult = DoThicken(faces);
            if (pResult == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.Error);
            VPGARealBrepObject pResultObject = ResultingPartBrep;
            VPGARealBrepObject pOriginalBrepObject = OriginalBrepObject as VPGARealBrepObject;
            if (pResultObject == null || pOriginalBrepObject == null)
            {
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.Error);
            }
            // A copy of the original Brep is made and given unique IDs, but only the catch block
            // below uses it, to dispose it.
            IwBrep pOldBrep = pOriginalBrepObject.Brep;
            IwBrep pNewBrep = new IwBrep(pOriginalBrepObject.Brep);
            pNewBrep.IDMappersGenerateUniqueIDs();
            try
            {
                // The result gets fresh IDs before it replaces the Brep on the result object, and
                // then the original node is hidden and the result node is shown.
                pResult.IDMappersGenerateUniqueIDs();
                OriginalBrepObject.IsNodeVisible = false;
                pResultObject.BrepExec.Brep = pResult;
                pResultObject.IsNodeVisible = true;
                pResultObject.Validate(ValidationTypes.None);
                pResultObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.Geometry);
            }
            catch
            {
                // When installing the result throws, the copied Brep is disposed and the exception
                // is not rethrown.
                pNewBrep.Dispose();
            }
            // This success result is returned even when the catch above ran.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.None);
        }
    }
}
