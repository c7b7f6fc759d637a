/*
 * Builds a fit-surface face group on a mesh from selected faces. It wraps an
 * IwCreateFitSurfaceFaceGroupMO held in the base CreateFaceGroupMO slot. On the first run
 * ExecuteInternal takes the current selection, filtered through RemoveFacesFromOtherFaceGroups. On
 * later runs it reuses the faces of the group the stored operation produced. It needs at least 10
 * faces, creates the operation only once, and sets its subdivisions from Accuracy before each
 * execution. It then copies the fitted surface's deviations into the hidden MaxDeviation and
 * AverageDeviation parameters. Undo and Dispose delegate to the same stored operation.
 */
using Avalonia.Data.Converters;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Concurrent;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.createfitsurfacefacegroupcmd", 1)]
    public class CreateFitSurfaceFaceGroupCmd : AbstractDeviationFaceGroupCmd
    {
        //-------------------------------------------------------------
        #region Command Parameters

        [Param(Title = "Accuracy", Default = 3, Min = 1, Max = 8, Inc = 1), DialogDefaultable]
        public int Accuracy
        {
            // Accuracy (1 to 8, default 3) is passed to the operation's constructor and is also
            // reassigned to Subdivisions on every execution.
            get { return GetValue<int>("Accuracy"); }
            set { SetValue("Accuracy", value); }
        }


        [DistanceParam(DistanceUnits.Relative, Title = "Max Deviation", Default = 0.0, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        public override Distance MaxDeviation
        {
            // Hidden from the UI, MaxDeviation and AverageDeviation are outputs: ExecuteInternal
            // fills them from the fitted surface rather than reading them.
            get { return GetValue<Distance>("MaxDeviation"); }
            set { SetValue("MaxDeviation", value); }
        }
        [DistanceParam(DistanceUnits.Relative, Title = "Average Deviation", Default = 0.0, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        public override Distance AverageDeviation
        {
            get { return GetValue<Distance>("AverageDeviation"); }
            set { SetValue("AverageDeviation", value); }
        }

        public IwCreateFitSurfaceFaceGroupMO CreateFitSurfaceFaceGroupCMD
        {
            // This is a typed view of the base CreateFaceGroupMO slot, returning null when nothing
            // is stored or the stored operation is another type. ExecuteInternal treats null as
            // the first run.
            get { return CreateFaceGroupMO as IwCreateFitSurfaceFaceGroupMO; }
            set { CreateFaceGroupMO = value; }
        }
        #endregion
        //==============================================================
        // command interface
        //--------------------------------------------------------------
        #region Command Interface Methods

        /// <summary>
        /// return tool tip info for the command
        /// </summary>
        public static string  GetToolTip()
        {
            return "Create a fit surface face group using the current selection.";
        }

        /// <summary>
        /// return the full literal name of the command;
        /// </summary>
        public static string GetCommandName()
        {
            return "Fit Surface";
        }

        /// <summary>
        /// The URI of the 24 pixel Image Resource to use
        /// path must be absolute
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Fit_Surface_24.png";
        }
        /// <summary>
        /// The URI of the 32 pixel Image Resource to use
        /// path must be absolute
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Fit_Surface_32.png";
        }
        /// <summary>
        /// returns stored icon resource URI
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }


        #endregion
        //-------------------------------------------------------------
        #region Constructors
       public CreateFitSurfaceFaceGroupCmd(GraphNode executive) : base(executive) { }
        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard turns repeated calls into no-ops at this level. Mesh
            // invalidation and operation disposal happen only when disposing is true, while
            // base.Dispose runs in either case.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    MeshObject?.Invalidate(ValidationTypes.None);

                    CreateFitSurfaceFaceGroupCMD?.Dispose();
                }
                    base.Dispose(disposing);
            }
        }
        #endregion
        //==============================================================
        // CommandInterface Methods

        #region Command Interface Methods

        public override void UpdateFaceGroupGeometry()
        {
            MeshFaceGroup fg = GetMeshFaceGroup();
            // If no face group is found, there is nothing to update and the mesh is left
            // untouched.
            if(fg == null)
            {
                return;
            }
            fg.UpdateGeometryFromMeshFaces(MeshObject.Mesh, 0.0);
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A null fids means no face set has been chosen yet; the reuse branch below fills it
            // only when the earlier group still exists.
            IwTArray<int> fids = null;
            if (CreateFitSurfaceFaceGroupCMD != null)
            {
                Guid fGuid = CreateFitSurfaceFaceGroupCMD.ResultingFaceGroupGuid;
                // If the group made by the first run is no longer in the mesh, the current
                // selection is used.
                MeshFaceGroup mfg = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(fGuid);
                // If the group made by an earlier run has been removed, fids stays null and the
                // code falls back to the selection.
                if (mfg != null)
                    fids = new IwTArray<int>(mfg.FacesInGroup);
            }
            if (fids == null)
            {
                IwTArray<int> fidsTmp = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
                fids = RemoveFacesFromOtherFaceGroups(fidsTmp);
            }

            // This check also applies on reruns: with 9 faces the method returns None|Error before
            // any operation is created or executed, and FaceGroupGUID is unchanged.
            if (fids.Size < 10)
                return new GeomCommandExecutionResult(
                    SolidsSharp.Core.GeomOperationTypes.None |
                    SolidsSharp.Core.GeomOperationTypes.Error);
            // Notifications are suppressed only on the first run, while several parameters are
            // filled at once. The finally block turns them back on for every exit, including the
            // Error return inside try.
            if (CreateFitSurfaceFaceGroupCMD == null)
                DisablePropertyChangeNotification = true;
            try
            {
                if (CreateFitSurfaceFaceGroupCMD == null)
                {
                    CreateFitSurfaceFaceGroupCMD = new IwCreateFitSurfaceFaceGroupMO(fids, null, Accuracy);
                    CreateFitSurfaceFaceGroupCMD.ResultingFaceGroupGuid = FaceGroupGUID;
                }
                // Because this is set before every execution, a changed Accuracy reaches an
                // operation created by an earlier run, not only a new one.
                CreateFitSurfaceFaceGroupCMD.Subdivisions = Accuracy;
                CreateFitSurfaceFaceGroupCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);
                // The operation's guid was seeded from FaceGroupGUID on creation; whatever the
                // operation holds after ExecuteCommand becomes the command's group id.
                FaceGroupGUID = CreateFitSurfaceFaceGroupCMD.ResultingFaceGroupGuid;
                MeshFaceGroup meshFG = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);
                if (meshFG != null)
                {
                    ImplicitFitSurface surface = meshFG.ImplicitSurface as ImplicitFitSurface;
                    // This Error return comes after the mesh has already been changed and
                    // FaceGroupGUID updated, so the new group remains in the mesh.
                    if (surface == null)
                        return new GeomCommandExecutionResult(
                            SolidsSharp.Core.GeomOperationTypes.None |
                            SolidsSharp.Core.GeomOperationTypes.Error);

                    MaxDeviation = new Distance(surface.MaximumDistanceToSurface);
                    AverageDeviation = new Distance(surface.AverageDistanceToSurface);

                }
            }
            finally
            {
                DisablePropertyChangeNotification = false;
                // Storing the same MaxDeviation again after notifications are re-enabled gives one
                // SetValue call outside the suppressed window; the setter has no equality check,
                // so the call always goes through.
                MaxDeviation = new Distance(MaxDeviation.DistanceInUnits);
            }
            // Every path that reaches this line has passed the creation step at 246, so the
            // operation is present here.
            FaceGroupGUID = CreateFitSurfaceFaceGroupCMD.ResultingFaceGroupGuid;
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
        public override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveForward)
        {
            // If ExecuteInternal never created an operation, undo does nothing and still reports
            // None.
            CreateFitSurfaceFaceGroupCMD?.Undo(MeshObject.MeshExec.Mesh);

            return GeomOperationTypes.None;
        }
        #endregion
    }
}
