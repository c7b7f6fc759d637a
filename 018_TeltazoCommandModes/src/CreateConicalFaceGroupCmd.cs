/*
 * Fits a cone to a set of mesh faces and keeps the editable cone parameters in step with the
 * fitted implicit cone. ExecuteInternal collects faces and runs an IwCreateConicalRegionMO. It
 * then copies the fitted cone's radii, height, origin, axis and deviations into the command's
 * parameters. The parameter handlers write user edits back into the ImplicitCone held by the face
 * group, recompute the deviations and rebuild the explicit surface. UndoInternal hands undo to the
 * same region operation, which is also disposed with the command.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.createconicalfacegroupcmd", version: 1)]
    public class CreateConicalFaceGroupCmd : AbstractCylConeFaceGroupCmd
    {
        #region Parameters

        /// <summary>
        /// Passed to the region operation as its snap angle on every execute, so a changed value
        /// takes effect on the next run.
        /// </summary>
        [DialogDefaultable]
        [AngleParam(AngleUnits.Degrees, Title = "Axis Snap Angle", Default = 1, Min = 0, Max = 30, Inc = 1)]
        public Angle AxisSnapAngle
        {
            get => GetValue<Angle>("AxisSnapAngle");
            set => SetValue("AxisSnapAngle", value);
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Start Radius", Default = 0, Min = 0, Inc = 0.1)]
        public Distance StartRadius
        {
            get => GetValue<Distance>("StartRadius");
            // The value is snapped and truncated before storage, so the stored radius can differ
            // slightly from what was typed; the same holds for EndRadius, ConeHeight and
            // ConeHalfAngle.
            set => SetValue("StartRadius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "End Radius", Default = 0, Min = 0, Inc = 0.1)]
        public Distance EndRadius
        {
            get => GetValue<Distance>("EndRadius");
            set => SetValue("EndRadius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Cone Height", Default = 0, Min = 0, Inc = 0.1)]
        public Distance ConeHeight
        {
            get => GetValue<Distance>("ConeHeight");
            set => SetValue("ConeHeight", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
        }

        [DialogDefaultable]
        [AngleParam(AngleUnits.Degrees, Title = "Cone Half Angle", Default = 0, Min = 0, Max = 360, ControlFlags = ParameterControlTypes.ReadOnly)]
        public Angle ConeHalfAngle
        {
            get => GetValue<Angle>("ConeHalfAngle");
            set => SetValue("ConeHalfAngle", new Angle(AngleUnits.Degrees, IwMath.SnapAndTruncate(value.AngleInUnits)));
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Max Deviation", Default = 0, ControlFlags = ParameterControlTypes.ReadOnly)]
        public override Distance MaxDeviation
        {
            get => GetValue<Distance>("MaxDeviation");
            set => SetValue("MaxDeviation", value);
        }


        [DistanceParam(DistanceUnits.Millimeters, Title = "Average Deviation", Default = 0, ControlFlags = ParameterControlTypes.ReadOnly)]
        public override Distance AverageDeviation
        {
            get => GetValue<Distance>("AverageDeviation");
            set => SetValue("AverageDeviation", value);
        }
        #endregion // Parameters

        /// <summary>
        /// Typed view of the base CreateFaceGroupMO; it reads as null when that field holds nothing
        /// or an operation of another type.
        /// </summary>
        public IwCreateConicalRegionMO CreateConicalRegionCMD
        {
            get
            {
                return this.CreateFaceGroupMO as IwCreateConicalRegionMO;
            }
            set
            {
                this.CreateFaceGroupMO = value;
            }
        }


        public static string GetToolTip()
        {
            return "Create a conical face group using the current selection.";
        }

        public static string GetCommandName()
        {
            return "Conical";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Conical_Region_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Mesh/Conical_Region_32.png";
        }

        public override Uri GetURI()
        {
            // Built from the 24 resource string.
            return new Uri(CreateConicalFaceGroupCmd.GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return CreateConicalFaceGroupCmd.GetCommandName();
        }

        #region Constructors
        public CreateConicalFaceGroupCmd(GraphNode executive) : base(executive)
        {
            // A new command starts with a zero snap angle instead of the attribute default, unless
            // the mesh object is locked down for reverse engineering.
            if( !base.MeshObject.LockedDownForReverseEngineering)
                AxisSnapAngle = new Angle(AngleUnits.Degrees, 0);
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                // Perform any necessary de-allocation operations.
                if (disposing)
                {
                    // Invalidates the mesh object before the region operation is disposed, and
                    // both happen before base disposal.
                    this.MeshObject?.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.None);
                    if (this.CreateConicalRegionCMD != null)
                    {
                        this.CreateConicalRegionCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        #region events from parameters
        public void EndRadiusModified()
        {
            MeshFaceGroup mfg = GetMeshFaceGroup();
            ImplicitCone cone = mfg.ImplicitSurface as ImplicitCone;
            // Only a real change triggers the deviation pass and surface rebuild. Without this
            // check, re-setting the same value would repeat that work.
            if (cone.EndRadius != EndRadius.DistanceInUnits)
            {
                cone.EndRadius = EndRadius.DistanceInUnits;
                // Deviations are measured only over the faces of this group, and both deviation
                // parameters are refreshed from the result.
                base.MeshObject.Mesh.ComputeImplicitSurfaceDeviations(cone, mfg.FacesInGroup);
                this.AverageDeviation = new Distance(cone.AverageDistanceToSurface);
                this.MaxDeviation = new Distance(cone.MaximumDistanceToSurface);
                cone.CreateExplicitSurface();
            }
        }

        public void StartRadiusModified()
        {
            MeshFaceGroup mfg = GetMeshFaceGroup();
            ImplicitCone cone = mfg.ImplicitSurface as ImplicitCone;
            if (cone.StartRadius != StartRadius.DistanceInUnits)
            {
                cone.StartRadius = StartRadius.DistanceInUnits;
                base.MeshObject.Mesh.ComputeImplicitSurfaceDeviations(cone, mfg.FacesInGroup);
                this.AverageDeviation = new Distance(cone.AverageDistanceToSurface);
                this.MaxDeviation = new Distance(cone.MaximumDistanceToSurface);
                cone.CreateExplicitSurface();
            }
        }

        public void HeightModified()
        {
            MeshFaceGroup mfg = GetMeshFaceGroup();
            ImplicitCone cone = mfg.ImplicitSurface as ImplicitCone;
            // Changing the height keeps the start radius and the cone's slope fixed and moves the
            // end radius along with the height.
            if (this.ConeHeight.DistanceInUnits != cone.Height)
            {
                // save current CONE HEIGHT
                double currHeight = cone.Height;
                cone.Height = this.ConeHeight.DistanceInUnits;
                double newHeight = cone.Height;

                // This is the radius change per unit of height, taken from the old height.
                // Example: start 10, end 20, height 10 gives 1; a new height of 15 gives end 10 +
                // 15 × 1 = 25.
                double delta_end_start = (cone.EndRadius - cone.StartRadius) / currHeight;
                double newEnd = cone.StartRadius + newHeight * delta_end_start;
                cone.EndRadius = newEnd;
                // Pushes the derived end radius back into the parameter so the dialog matches the
                // cone.
                this.EndRadius = new Distance(newEnd);

                base.MeshObject.Mesh.ComputeImplicitSurfaceDeviations(cone, mfg.FacesInGroup);
                this.AverageDeviation = new Distance(cone.AverageDistanceToSurface);
                this.MaxDeviation = new Distance(cone.MaximumDistanceToSurface);

                cone.CreateExplicitSurface();
            }
        }

        public void OriginModified()
        {
            using var __diagnosticOwner = DiagnosticTopLevelJournal.Begin(this, "Invoke:OriginModified");
            MeshFaceGroup mfg = this.GetMeshFaceGroup();
            ImplicitCone cone = mfg.ImplicitSurface as ImplicitCone;

            // The new origin is projected onto the axis line through the old origin. The end of
            // the cone stays put and the start is trimmed or extended to meet it.
            IwVector3d o1 = cone.Origin;
            IwVector3d o2 = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            // This is the radius change per unit of height, from start towards end.
            double delta = (cone.StartRadius - cone.EndRadius) / cone.Height;

            double plug = 0;
            
            // The parameter returned in plug is used as the distance the start moves along the
            // axis.
            IwGeometryUtilities.LineClosestPoint(o1, cone.Axis, o2, out plug);
            
            double deltaHeight = cone.Height - plug;
            // This is the radius at the new start. Example: start 10, end 20, height 10, plug 4
            // gives height 6 and start 20 + 6 × (−1) = 14. With plug 0 the cone is unchanged.
            double deltaEndRadius = cone.EndRadius + deltaHeight * delta;

            cone.Height = deltaHeight;
            this.ConeHeight = new Distance(deltaHeight);
            cone.StartRadius = deltaEndRadius;
            this.StartRadius = new Distance(deltaEndRadius);
            cone.Origin = o2;
            base.MeshObject.Mesh.ComputeImplicitSurfaceDeviations(cone, mfg.FacesInGroup);
            this.AverageDeviation = new Distance(cone.AverageDistanceToSurface);
            this.MaxDeviation = new Distance(cone.MaximumDistanceToSurface);
            cone.CreateExplicitSurface();
            // Marks completion in the journal before the scoped owner completes and is disposed.
            DiagnosticTopLevelJournal.CompleteExecution(this);
            __diagnosticOwner?.Complete();
        }
        #endregion

        public override void UpdateFaceGroupGeometry()
        {
            using var __diagnosticOwner = DiagnosticTopLevelJournal.Begin(this, "Invoke:UpdateFaceGroupGeometry");
            MeshFaceGroup mfg = this.GetMeshFaceGroup();
            ImplicitCone cone = mfg.ImplicitSurface as ImplicitCone;
            // The old origin is captured before the related face group can move it, because the
            // trim below measures from it.
            IwVector3d oldOrigin = cone.Origin;

            // Origin first, then axis: both come from the related face group and set the origin
            // parameters and the axis read below.
            this.UpdateOriginFromRelatedFG();
            this.UpdateAxisFromRelatedFG();

            IwVector3d o2 = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            cone.Origin = o2;

            double delta = (cone.StartRadius - cone.EndRadius) / cone.Height;

            double plug = 0;
            
            // Same end-preserving trim as OriginModified, but measured along the axis just updated
            // from the related face group.
            IwGeometryUtilities.LineClosestPoint(oldOrigin, cone.Axis, o2, out plug);
            
            double deltaHeight = cone.Height - plug;
            double deltaEndRadius = cone.EndRadius + deltaHeight * delta;

            cone.Height = deltaHeight;
            this.ConeHeight = new Distance(deltaHeight);
            cone.StartRadius = deltaEndRadius;
            this.StartRadius = new Distance(deltaEndRadius);
            cone.Origin = o2;
            base.MeshObject.Mesh.ComputeImplicitSurfaceDeviations(cone, mfg.FacesInGroup);
            this.AverageDeviation = new Distance(cone.AverageDistanceToSurface);
            this.MaxDeviation = new Distance(cone.MaximumDistanceToSurface);
            cone.CreateExplicitSurface();
            // The base update runs only after the cone, its parameters and its explicit surface
            // are current.
            base.UpdateFaceGroupGeometry();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            __diagnosticOwner?.Complete();

        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A re-run reuses the faces of the group this command made earlier, so the fit does
            // not depend on the current selection.
            IwTArray<int> faceIndexes = null;
            if (this.CreateConicalRegionCMD != null)
            {
                Guid prevGUID = this.CreateConicalRegionCMD.ResultingFaceGroupGuid;
                MeshFaceGroup prevGroup = base.MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(prevGUID);
                if (prevGroup != null)
                    faceIndexes = new IwTArray<int>(prevGroup.FacesInGroup);
            }

            if(faceIndexes == null)
            {
                // On a first run the faces come from the current selection, less any faces already
                // in other face groups.
                IwTArray<int> selection = this.MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
                faceIndexes = this.RemoveFacesFromOtherFaceGroups(selection);
            }

            // With fewer than 10 faces the command fails before any operation is created.
            if (faceIndexes.Size < 10)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }
            
            // Notifications are suppressed on every run, while the many parameters below
            // are filled from the fit, so their modified handlers do not fire against a
            // half-initialised cone.
            this.DisablePropertyChangeNotification = true;
            try
            {
                // The region operation is created once and kept for later runs. The result GUID is
                // fixed to this command's face group so repeated runs target the same group.
                if (this.CreateConicalRegionCMD == null)
                {
                    this.CreateConicalRegionCMD = new IwCreateConicalRegionMO(faceIndexes, null, this.AxisSnapAngle.InDegrees());
                    this.CreateConicalRegionCMD.ResultingFaceGroupGuid = this.FaceGroupGUID;
                }
                this.CreateConicalRegionCMD.SnapAngle = this.AxisSnapAngle.InDegrees();
                // The fit runs on the mesh executive's mesh; afterwards the GUID is read back from
                // the operation.
                this.CreateConicalRegionCMD.ExecuteCommand(this.MeshObject.MeshExec.Mesh);
                FaceGroupGUID = this.CreateConicalRegionCMD.ResultingFaceGroupGuid;
                MeshFaceGroup newFaceGroup = this.MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(this.FaceGroupGUID);
                if (newFaceGroup != null)
                {

                    ImplicitCone ic = newFaceGroup.ImplicitSurface as ImplicitCone;
                    // Returning here still runs the finally block, so notifications are re-enabled
                    // on failure too.
                    if (ic == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }

                    IwVector3d axis = ic.Axis;
                    // The draft and rotation parameters are derived from the fitted axis, before
                    // UpdateFaceGroupGeometry reads the axis back.
                    SetDraftAndRotationFromAxis(axis);
                    StartRadius = new Distance(ic.StartRadius);
                    EndRadius = new Distance(ic.EndRadius);
                    ConeHeight = new Distance(ic.Height);

                    IwVector3d o = ic.Origin;
                    OriginX = new Distance(o.x);
                    OriginY = new Distance(o.y);
                    OriginZ = new Distance(o.z);

                    MaxDeviation = new Distance(ic.MaximumDistanceToSurface);
                    AverageDeviation = new Distance(ic.AverageDistanceToSurface);
                    ConeHalfAngle = new Angle(AngleUnits.Degrees, ic.ConicAngle);
                    // Runs while notifications are still off, so the parameter writes inside it do
                    // not call the modified handlers.
                    UpdateFaceGroupGeometry();
                }
            }
            finally
            {
                this.DisablePropertyChangeNotification = false;
                MaxDeviation = new Distance(MaxDeviation.DistanceInUnits); //remind PSI to refresh Max Deviation, which was probably not calculated correctly due to DisablePropertyChangeNotification
            }

            // Taken from the operation after the try block, so it holds even when no face group
            // was found.
            this.FaceGroupGUID = this.CreateConicalRegionCMD.ResultingFaceGroupGuid;
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        public override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (this.CreateConicalRegionCMD != null)
            {
                // Undo is handed to the region operation on the mesh executive's mesh. The result
                // is None whether or not an operation exists.
                this.CreateConicalRegionCMD.Undo(this.MeshObject.MeshExec.Mesh);
            }
            return GeomOperationTypes.None;
        }

    } // end class CreateConicalFaceGroupCmd
} // end namespace Teltazo.CommandModes
