/*
 * Creates a planar mesh face group from selected faces and exposes its plane as editable origin,
 * draft and rotation parameters. ExecuteInternal gathers at least 10 face ids, runs an
 * IwCreatePlanarRegionMO with AxisSnapAngle, and writes the fitted plane back into the origin,
 * angle and deviation parameters. OriginModified, DraftAngleModified and RotationAngleModified
 * edit the implicit plane directly from those parameters. Each recomputes deviations, rebuilds the
 * explicit surface and finishes through UpdateFaceGroupGeometry. Every edit is wrapped in a
 * DiagnosticTopLevelJournal segment. The region operation is shared with the base class through
 * CreateFaceGroupMO and released on undo or dispose.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.createplanarfacegroupcmd", 1)]
public class CreatePlanarFaceGroupCmd : AbstractCreateAnalyticFaceGroupCmd
{
    #region Command Inputs

    /// <summary>
    /// Limited to 0–30 degrees in quarter-degree steps; ExecuteInternal passes it to the region
    /// operation as its snap angle.
    /// </summary>
    [AngleParam(AngleUnits.Degrees, Title = "Axis Snap Angle", Default = 1, Min = 0, Max = 30, Inc = 0.25)]
    [DialogDefaultable]
    public Angle AxisSnapAngle
    {
        get => GetValue<Angle>("AxisSnapAngle");
        set => SetValue("AxisSnapAngle", value);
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

    #endregion

    #region Properties

    /// <summary>
    /// Typed view of the base CreateFaceGroupMO; a null assignment clears the base slot, and the
    /// getter yields null for any other operation type.
    /// </summary>
    public IwCreatePlanarRegionMO CreatePlanarRegionCMD
    {
        get => CreateFaceGroupMO as IwCreatePlanarRegionMO;
        set => CreateFaceGroupMO = value;
    }

    #endregion

    #region Constructor
    public CreatePlanarFaceGroupCmd(GraphNode meshContainerCmd)
        : base(meshContainerCmd)
    {
        // Unless the mesh object is LockedDownForReverseEngineering, the snap angle starts at 0
        // instead of the attribute default of 1 degree.
        if (!MeshObject.LockedDownForReverseEngineering)      //a little confusing but necessary for files migrated across versions
        {
            AxisSnapAngle = new Angle(AngleUnits.Degrees, 0.0);
        }
    }
    #endregion

    #region Command Creation / Serialization Core Interface methods
    // Return a string which describes the purpose of the command
    public static string GetToolTip()
    {
        return "Create a planar region using the current selection.";
    }

    // Return the name of the command.
    public static string GetCommandName()
    {
        return "Planar";
    }

    // Return the 24-pixel PNG resource URI for use as an icon.
    public static string GetURI24Resource()
    {
        return @"avares://PowerSurfacingStudio/Resources/Mesh/Planar_Region_32.png";
    }

    // Return the 32-pixel PNG resource URI for use as an icon.
    public static string GetURI32Resource()
    {
        return @"avares://PowerSurfacingStudio/Resources/Mesh/Planar_Region_32.png";
    }

    // Return the icon URI associated with this command.
    public override Uri GetURI()
    {
        return new Uri(GetURI24Resource());
    }

    // Return the unique name of the derived object class.
    public override string GetTypeName()
    {
        return GetCommandName();
    }

    #endregion

    #region Application Specific Methods

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && CreatePlanarRegionCMD is not null)
            {
                CreatePlanarRegionCMD.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Moves the plane to the point built from OriginX/Y/Z and recomputes deviations for the same
    /// faces. The surface is then rebuilt and UpdateFaceGroupGeometry runs, which can move the
    /// origin again from the related group.
    /// </summary>
    public void OriginModified()
    {
        using (var seg = DiagnosticTopLevelJournal.Begin(this, nameof(OriginModified)))
        {
            var faceGroup = GetMeshFaceGroup();
            var plane = faceGroup.ImplicitSurface as ImplicitPlane;
            var pos = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            plane.Origin = pos;

            MeshObject.Mesh.ComputePlaneDeviations(plane, faceGroup.FacesInGroup);

            AverageDeviation = new Distance(plane.AverageDistanceToSurface);
            MaxDeviation = new Distance(plane.MaximumDistanceToSurface);
            plane.CreateExplicitSurface();
            UpdateFaceGroupGeometry();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            seg?.Complete();
        }
    }

    /// <summary>
    /// Tilts the plane normal toward or away from +Z so that the draft equals DraftAngle, rotating
    /// only by the difference from the current draft.
    /// </summary>
    public void DraftAngleModified()
    {
        using (var seg = DiagnosticTopLevelJournal.Begin(this, nameof(DraftAngleModified)))
        {
            var faceGroup = GetMeshFaceGroup();
            var plane = faceGroup.ImplicitSurface as ImplicitPlane;
            var axis = plane.Axis;
            // Draft is measured from the horizontal: a normal 80 degrees from +Z has a draft of
            // 10, so a requested 15 rotates by 5 degrees.
            var currentAngle = axis.AngleBetweenInDegrees(IwVector3d.UnitZ);
            var currentDraft = 90.0 - currentAngle;
            var angle = DraftAngle.InDegrees() - currentDraft;
            var plane_xAxis = plane.Placement.XAxis;
            // The rotation axis is perpendicular to both the normal and +Z. When the normal is
            // parallel to Z it has no length, so the plane is left as is but still passes through
            // UpdateFaceGroupGeometry.
            var rotAxis = axis * IwVector3d.UnitZ;
            if (rotAxis.Length() > 1.0e-12)
            {
                rotAxis.Unitize();
                var rotate_placement = new IwAxis2Placement(false);
                rotate_placement.RotateAboutAxisDegrees(angle, rotAxis);
                var new_axis = rotate_placement.TransformVector(axis);
                new_axis.Unitize();
                // The second orthogonal vector built from the new normal becomes the plane's X
                // axis, keeping the placement orthonormal.
                new_axis.MakeUnitOrthoVectors(null, out var _, out var yAxis, out var _);
                plane.XAxis = yAxis;
                plane.Axis = new_axis;

                // Calculate deviations using new plane
                MeshObject.Mesh.ComputePlaneDeviations(plane, faceGroup.FacesInGroup);
                AverageDeviation = new Distance(plane.AverageDistanceToSurface);
                MaxDeviation = new Distance(plane.MaximumDistanceToSurface);
                plane.CreateExplicitSurface();
            }

            UpdateFaceGroupGeometry();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            seg?.Complete();
        }
    }

    /// <summary>
    /// Spins the plane normal about world Z so that its horizontal direction points at
    /// RotationAngle, measured counter-clockwise from +X.
    /// </summary>
    public void RotationAngleModified()
    {
        using (var seg = DiagnosticTopLevelJournal.Begin(this, nameof(RotationAngleModified)))
        {
            var faceGroup = GetMeshFaceGroup();
            var plane = faceGroup.ImplicitSurface as ImplicitPlane;
            var axis = plane.Axis;
            // The normal is flattened onto the XY plane; a vertical normal projects to zero
            // length, so the rotation is skipped.
            IwGeometryUtilities.VectorProjectToPlane(axis, IwVector3d.UnitZ, out IwVector3d result);

            if (result.Length() > 1.0e-12)
            {
                // Example: a projected normal at 30 degrees with RotationAngle 45 rotates by 15
                // degrees about Z; the tilt from Z is unchanged.
                var currentAngle = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(IwVector3d.UnitX, result);
                var angle = RotationAngle.InDegrees() - currentAngle;

                var rotate_placement = new IwAxis2Placement(false);
                rotate_placement.RotateAboutAxisDegrees(angle, IwVector3d.UnitZ);
                var new_axis = rotate_placement.TransformVector(axis);
                new_axis.Unitize();
                new_axis.MakeUnitOrthoVectors(null, out var _, out var xAxis, out var _);
                plane.XAxis = xAxis;
                plane.Axis = new_axis;

                // Calculate deviations using new plane
                MeshObject.Mesh.ComputePlaneDeviations(plane, faceGroup.FacesInGroup);
                AverageDeviation = new Distance(plane.AverageDistanceToSurface);
                MaxDeviation = new Distance(plane.MaximumDistanceToSurface);
                plane.CreateExplicitSurface();
            }

            UpdateFaceGroupGeometry();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            seg?.Complete();
        }
    }

    /// <summary>
    /// Update the geometric element based upon the currently modified parameters
    /// </summary>
    public override void UpdateFaceGroupGeometry()
    {
        // Origin and axis are pulled from the related group before the base update. The explicit
        // surface is rebuilt last, so it reflects both.
        using (var seg = DiagnosticTopLevelJournal.Begin(this, nameof(UpdateFaceGroupGeometry)))
        {
            UpdateOriginFromRelatedFG();
            UpdateAxisFromRelatedFG();
            base.UpdateFaceGroupGeometry();
            (GetMeshFaceGroup().ImplicitSurface as ImplicitPlane).CreateExplicitSurface();
            DiagnosticTopLevelJournal.CompleteExecution(this);
            seg?.Complete();
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwTArray<int> faceGroupFaceIds = null;

        // The GUID stored in the existing operation is used to look up the face group.
        if (CreatePlanarRegionCMD is not null)
        {
            // For re-creating a face group, we know the face membership from the 
            // face group that we are replacing.
            var faceGroupGuid = CreatePlanarRegionCMD.ResultingFaceGroupGuid;
            var faceGroup = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(faceGroupGuid);
            if (faceGroup is not null)
                faceGroupFaceIds = new IwTArray<int>(faceGroup.FacesInGroup);
        }

        if (faceGroupFaceIds is null)
        {
            var selected_faces = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
            faceGroupFaceIds = RemoveFacesFromOtherFaceGroups(selected_faces);
        }

        // Fewer than 10 faces returns an Error result before any operation is created.
        if (faceGroupFaceIds.Size < 10)
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);

        // Only on first creation are change notifications turned off while the output parameters
        // are filled; the finally block always turns them back on.
        if (CreatePlanarRegionCMD is null)
        {
            DisablePropertyChangeNotification = true;
        }

        try
        {
            if (CreatePlanarRegionCMD is null)
            {
                CreatePlanarRegionCMD = new IwCreatePlanarRegionMO(faceGroupFaceIds, null, AxisSnapAngle.InDegrees());
                CreatePlanarRegionCMD.ResultingFaceGroupGuid = FaceGroupGUID;
            }

            // Refreshed on every run so a changed AxisSnapAngle reaches an operation built
            // earlier.
            CreatePlanarRegionCMD.SnapAngle = AxisSnapAngle.InDegrees();
            CreatePlanarRegionCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);

            // The operation may report a GUID other than the one it was seeded with, so the
            // command adopts it.
            FaceGroupGUID = CreatePlanarRegionCMD.ResultingFaceGroupGuid;

            var faceGroup = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);
            if (faceGroup is not null)
            {
                var plane = faceGroup.ImplicitSurface as ImplicitPlane;
                // mesh groups created as part of boundary region mesh creation do not have
                // a defined implicit surface
                if (plane is null)
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);

                // The plane's Z axis is its normal and sets the draft and rotation parameters; the
                // origin fills OriginX/Y/Z in model units.
                var placement = plane.Placement;
                var iwAxis = placement.ZAxis;
                SetDraftAndRotationFromAxis(iwAxis);
                var loc = placement.Origin;
                OriginX = new Distance(loc.x);
                OriginY = new Distance(loc.y);
                OriginZ = new Distance(loc.z);
                MaxDeviation = new Distance(plane.MaximumDistanceToSurface);
                AverageDeviation = new Distance(plane.AverageDistanceToSurface);
            }
        }
        finally
        {
            DisablePropertyChangeNotification = false;
        }

        var result = new GeomCommandExecutionResult(GeomOperationTypes.All);
        MeshObject.Invalidate(ValidationTypes.All);
        return result;
    }

    /// <summary>
    /// Reverts the mesh, then disposes and clears the operation. The next ExecuteInternal then
    /// takes faces from the selection and builds a fresh operation.
    /// </summary>
    public override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
    {
        if (CreatePlanarRegionCMD is not null)
        {
            CreatePlanarRegionCMD.Undo(MeshObject.MeshExec.Mesh);
            CreatePlanarRegionCMD.Dispose();
            CreatePlanarRegionCMD = null;
        }

        return GeomOperationTypes.All;
    }
    #endregion
}
