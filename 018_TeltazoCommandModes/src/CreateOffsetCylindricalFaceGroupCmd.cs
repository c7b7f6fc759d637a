/*
 * Builds an offset cylindrical face group on a mesh and exposes the fitted cylinder's radius,
 * length, origin, axis and deviations as command parameters. ExecuteInternal selects faces and
 * creates or reuses an IwCreateOffsetCylindricalRegionMO stored in the base CreateFaceGroupMO
 * slot. It uses the same rules as the fit-surface command: on reruns it reuses the existing
 * group's faces, and it needs at least 10 faces. After execution it copies the group's
 * ImplicitCylinder values back into the parameters, with notifications suppressed on the first
 * run. RadiusModified and HeightModified then edit that same cylinder in place, recompute
 * deviations over the group's faces, and rebuild the explicit surface. Undo and Dispose delegate
 * to the stored operation.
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
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System;
using System.Collections.Concurrent;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.createoffsetcylindricalfacegroupcmd", 1)]
    public class CreateOffsetCylindricalFaceGroupCmd : AbstractCreateAnalyticFaceGroupCmd
    {
        //-------------------------------------------------------------
        #region Command Parameters

        [DistanceParam(DistanceUnits.Relative, Title = "Cylinder Radius", Default = 0.0, Min = 0.0, Inc = .1)]
        public Distance CylinderRadius
        {
            get { return GetValue<Distance>("CylinderRadius"); }
            // ExecuteInternal writes the fitted radius back through this setter, so the stored
            // radius is the snapped and truncated form of the cylinder's actual radius.
            set { SetValue("CylinderRadius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [DistanceParam(DistanceUnits.Relative, Title = "Offset Distance", Default = 0.0, Min = 0.0, Inc = .1)]
        public Distance OffsetDistance
        {
            get { return GetValue<Distance>("OffsetDistance"); }
            // OffsetDistance is read only when the operation is first created; changing it
            // afterwards does not alter an operation that already exists.
            set { SetValue("OffsetDistance", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }


        [DistanceParam(DistanceUnits.Relative, Title = "Cylinder Length", Default = 0.0, Min = 0.0, Inc = .1)]
        public Distance CylinderLength
        {
            get { return GetValue<Distance>("CylinderLength"); }
            set { SetValue("CylinderLength", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }

        [DistanceParam(DistanceUnits.Relative, Title = "Max Deviation", Default = 0.0, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        public override Distance MaxDeviation
        {
            get { return GetValue<Distance>("MaxDeviation"); }
            // Hidden from the UI, these deviations are filled by ExecuteInternal, RadiusModified
            // and HeightModified from the cylinder's computed distances.
            set { SetValue("MaxDeviation", value); }
        }
        [DistanceParam(DistanceUnits.Relative, Title = "Average Deviation", Default = 0.0, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        public override Distance AverageDeviation
        {
            get { return GetValue<Distance>("AverageDeviation"); }
            set { SetValue("AverageDeviation", value); }
        }

        public IwCreateOffsetCylindricalRegionMO CreateCylindricalRegionCMD
        {
            // This is a typed view of the base CreateFaceGroupMO slot; null means no operation
            // exists yet and makes ExecuteInternal take the first-run path.
            get { return CreateFaceGroupMO as IwCreateOffsetCylindricalRegionMO; }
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
        public static string GetToolTip()
        {
            return "Create a offset cylindrical face group using the current selection.";
        }

        /// <summary>
        /// return the full literal name of the command;
        /// </summary>
        public static string GetCommandName()
        {
            return "Offset Cylinder";
        }

        /// <summary>
        /// The URI of the 24 pixel Image Resource to use
        /// path must be absolute
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Offset_Cylinder_32.png";
        }
        /// <summary>
        /// The URI of the 32 pixel Image Resource to use
        /// path must be absolute
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Offset_Cylinder_32.png";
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
        public CreateOffsetCylindricalFaceGroupCmd(GraphNode executive) : base(executive) { }
        protected override void Dispose(bool disposing)
        {
            // As in the other face-group commands, managed cleanup runs only when disposing is
            // true, and the IsDisposed guard makes repeated calls no-ops at this level.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    MeshObject?.Invalidate(ValidationTypes.None);

                    CreateCylindricalRegionCMD?.Dispose();
                }
                    base.Dispose(disposing);
            }
        }
        #endregion
        //==============================================================
        // CommandInterface Methods

        #region Command Interface Methods
        public void RadiusModified()
        {
            // The journal mutation is disposed by the using block on every exit. CompleteExecution
            // and Complete are reached only when the body finishes without throwing.
            using(DiagnosticSessionRecorder.Mutation _diag = DiagnosticTopLevelJournal.Begin(this, "Invoke:RadiusModified"))
            {
            // This relies on the group existing and carrying an ImplicitCylinder. It is the
            // surface object produced by ExecuteInternal, edited in place.
            MeshFaceGroup meshFG = GetMeshFaceGroup();

            ImplicitCylinder surface = meshFG.ImplicitSurface as ImplicitCylinder;

            surface.Radius = CylinderRadius.DistanceInUnits;
            // Deviations must be recomputed after the radius change and before they are read. The
            // average and maximum read next come from this computation, not from the previous
            // radius.
            MeshObject.Mesh.ComputeImplicitSurfaceDeviations(surface, meshFG.FacesInGroup);
            AverageDeviation = new Distance(surface.AverageDistanceToSurface);
            MaxDeviation = new Distance(surface.MaximumDistanceToSurface);
            // The explicit surface is rebuilt last, so it reflects the new radius.
            surface.CreateExplicitSurface();
                DiagnosticTopLevelJournal.CompleteExecution(this);
                _diag?.Complete();
            }
        }
        /// <summary>
        /// This mirrors RadiusModified for the length: set, recompute deviations over the group's
        /// faces, copy them out, then rebuild the explicit surface. It has no diagnostic journal
        /// scope.
        /// </summary>
        public void HeightModified()
        {
            MeshFaceGroup meshFG = GetMeshFaceGroup();

            ImplicitCylinder surface = meshFG.ImplicitSurface as ImplicitCylinder;


            surface.Length = CylinderLength.DistanceInUnits;
            MeshObject.Mesh.ComputeImplicitSurfaceDeviations(surface, meshFG.FacesInGroup);
            AverageDeviation = new Distance(surface.AverageDistanceToSurface);
            MaxDeviation = new Distance(surface.MaximumDistanceToSurface);
            surface.CreateExplicitSurface();

        }

        public override void UpdateFaceGroupGeometry()
        {
            // The returned group is ignored; unlike the fit-surface command, no geometry is
            // recomputed from the mesh faces here.
            GetMeshFaceGroup();
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<int> fids = null;
            // On a rerun the faces of the group produced earlier are reused, so a changed
            // selection has no effect while that group still exists.
            if (CreateCylindricalRegionCMD != null)
            {
                Guid fGuid = CreateCylindricalRegionCMD.ResultingFaceGroupGuid;
                MeshFaceGroup mfg = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(fGuid);
                if (mfg != null)
                    fids = new IwTArray<int>(mfg.FacesInGroup);
            }
            if (fids == null)
            {
                IwTArray<int> fidsTmp = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
                fids = RemoveFacesFromOtherFaceGroups(fidsTmp);
            }

            // With fewer than 10 faces the method returns None|Error before creating or executing
            // any operation.
            if (fids.Size < 10)
                return new GeomCommandExecutionResult(
                    SolidsSharp.Core.GeomOperationTypes.None |
                    SolidsSharp.Core.GeomOperationTypes.Error);
            // Suppression applies only to the first run, when radius, length, origin, axis and
            // deviations are all filled at once; the finally block re-enables it on every exit.
            if (CreateCylindricalRegionCMD == null)
                DisablePropertyChangeNotification = true;
            try
            {
                if (CreateCylindricalRegionCMD == null)
                {
                    CreateCylindricalRegionCMD = new IwCreateOffsetCylindricalRegionMO(fids, null, OffsetDistance.DistanceInUnits);
                    // The operation's guid is seeded with the command's current FaceGroupGUID, and
                    // the value it holds after execution is read back as the command's id.
                    CreateCylindricalRegionCMD.ResultingFaceGroupGuid = FaceGroupGUID;
                }
                CreateCylindricalRegionCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);
                FaceGroupGUID = CreateCylindricalRegionCMD.ResultingFaceGroupGuid;
                MeshFaceGroup meshFG = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);
                if (meshFG != null)
                {
                    ImplicitCylinder surface = meshFG.ImplicitSurface as ImplicitCylinder;
                    // This Error return comes after the mesh has been changed and FaceGroupGUID
                    // updated, so the group stays in the mesh.
                    if (surface == null)
                        return new GeomCommandExecutionResult(
                            SolidsSharp.Core.GeomOperationTypes.None |
                            SolidsSharp.Core.GeomOperationTypes.Error);

                    // The fitted values are copied from the cylinder into the parameters. The
                    // radius and length go through snapping setters, and the origin goes into the
                    // base OriginX, OriginY and OriginZ one component at a time.
                    SetDraftAndRotationFromAxis(surface.Axis);
                    CylinderRadius = new Distance(surface.Radius);
                    CylinderLength = new Distance(surface.Length);
                    IwVector3d org = surface.Origin;
                    OriginX = new Distance(org.x);
                    OriginY = new Distance(org.y);
                    OriginZ = new Distance(org.z);

                    MaxDeviation = new Distance(surface.MaximumDistanceToSurface);
                    AverageDeviation = new Distance(surface.AverageDistanceToSurface);

                }
            }
            finally
            {
                DisablePropertyChangeNotification = false;
                // Storing the radius again once notifications are back on produces a SetValue call
                // outside the suppressed window. The value passes through the snapping setter a
                // second time.
                CylinderRadius = new Distance(CylinderRadius.DistanceInUnits);
            }
            // Any path reaching this line has passed the creation step at 481, so the operation
            // exists.
            FaceGroupGUID = CreateCylindricalRegionCMD.ResultingFaceGroupGuid;
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
        public override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveForward)
        {
            // If no operation was ever created, undo does nothing and still returns None.
            CreateCylindricalRegionCMD?.Undo(MeshObject.MeshExec.Mesh);

            return GeomOperationTypes.None;
        }
        #endregion
    }
}
