/*
 * Creates a mesh face group whose implicit plane sits at an offset from the surface of the face
 * group wired to the "Related FG" input. ExecuteInternal takes face ids from the group built on a
 * previous run, or else from the current selection, and builds an IwCreateOffsetPlanarRegionMO
 * from the related plane's axis and origin. It runs that operation on the mesh and copies back the
 * group GUID, offset and deviations. UpdateFaceGroupGeometry moves the plane to OffsetDistance
 * along the related surface's axis. The operation object lives in the base class's
 * CreateFaceGroupMO, which Dispose and UndoInternal release.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;
using System;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.createoffsetplanarfacegroupcmd", 1)]
public class CreateOffsetPlanarFaceGroupCmd : AbstractDeviationFaceGroupCmd
{
    #region Command Inputs

    /// <summary>
    /// Edited in millimetres with a step of 1; ExecuteInternal overwrites it with the offset the
    /// region operation reports.
    /// </summary>
    [DistanceParam(DistanceUnits.Millimeters, Title = "Offset Distance", Default = 10, Inc = 1)]
    public Distance OffsetDistance
    {
        get => GetValue<Distance>("OffsetDistance");
        // The value goes through IwMath.SnapAndTruncate before storing, so a value read back can
        // differ from the one assigned.
        set => SetValue("OffsetDistance", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
    }

    /// <summary>
    /// Hidden from the user interface but persisted as field 1 and dialog-defaultable.
    /// </summary>
    [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
    [DialogDefaultable]
    [field: PersistedField(1)]
    public bool SelectionList0 { get; set; }

    /// <summary>
    /// Read-only in the dialog; ExecuteInternal and UpdateFaceGroupGeometry fill it from the
    /// plane's fit against the group's faces.
    /// </summary>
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
    /// Typed view of the base class's CreateFaceGroupMO: the getter yields null if the base holds
    /// another kind of operation, and assigning null clears the shared base slot.
    /// </summary>
    public IwCreateOffsetPlanarRegionMO CreateOffsetPlanarRegionCMD
    {
        get => CreateFaceGroupMO as IwCreateOffsetPlanarRegionMO;
        set => CreateFaceGroupMO = value;
    }

    #endregion

    #region Constructor
    public CreateOffsetPlanarFaceGroupCmd(GraphNode meshContainerCmd) : base(meshContainerCmd) { }
    #endregion

    #region Command Creation / Serialization Core Interface methods
    // Return a string which describes the purpose of the command
    public static string GetToolTip()
    {
        return "Create a offset planar region using the current selection.";
    }

    // Return the name of the command.
    public static string GetCommandName()
    {
        return "Offset Plane";
    }

    // Return the 24-pixel PNG resource URI for use as an icon.
    public static string GetURI24Resource()
    {
        return @"avares://PowerSurfacingStudio/Resources/Mesh/Offset_Plane_32.png";
    }

    // Return the 32-pixel PNG resource URI for use as an icon.
    public static string GetURI32Resource()
    {
        return @"avares://PowerSurfacingStudio/Resources/Mesh/Offset_Plane_32.png";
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

    #region Property Modified Event Methods
    public void OffsetDistanceModified()
    {

    }

    #endregion

    #region Application Specific Methods

    /// <summary>
    /// The IsDisposed guard makes repeated calls harmless; the owned region operation is released
    /// only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && CreateOffsetPlanarRegionCMD is not null)
            {
                CreateOffsetPlanarRegionCMD.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    
    /// <summary>
    /// Update the geometric element based upon the currently modified parameters
    /// </summary>
    public override void UpdateFaceGroupGeometry()
    {
        // Works only on the command's own face group; deviations are recomputed after any
        // repositioning so the read-only outputs match the final plane.
        var faceGroup = GetMeshFaceGroup();
        // A missing group or a non-planar implicit surface leaves everything untouched, including
        // the deviation outputs.
        if (faceGroup?.ImplicitSurface is not ImplicitPlane plane)
            return;

        var planeOrigin = plane.Origin;
        var relatedSurface = (GetNamedInput("Related FG") as VPGAMeshFaceGroupObject).GetMeshFaceGroup().ImplicitSurface;
        switch (relatedSurface)
        {
            case ImplicitPlane:
            case ImplicitCylinder:
            case ImplicitCone:
                // Plane, cylinder and cone all expose an axis and origin; the axis is unitized so
                // that distances measured along it are in model units. Any other surface type
                // skips repositioning but still gets deviations recomputed.
                var axis = relatedSurface.Axis;
                axis.Unitize();
                var axisPoint = relatedSurface.Origin;
                // distOut is compared with OffsetDistance as the plane's current position along
                // the related axis; the plane is rebuilt only when they differ.
                IwGeometryUtilities.LineClosestPoint(axisPoint, axis, planeOrigin, out double distOut);
                if (distOut != OffsetDistance.DistanceInUnits)
                {
                    var placement = new IwAxis2Placement(axisPoint, axis);
                    // The plane origin is projected into the plane through axisPoint normal to the
                    // axis, then pushed OffsetDistance along the axis. Example: axisPoint (0,0,0),
                    // axis (0,0,1), origin (5,3,2), offset 10 gives (5,3,0) and then (5,3,10).
                    var origin_uv = IwGeometryUtilities.PlaneDropPoint(placement, planeOrigin);
                    var origin_xyz = IwGeometryUtilities.PlaneEvaluatePoint(placement, origin_uv) + (OffsetDistance.DistanceInUnits * axis);
                    plane.Axis = axis;
                    plane.Origin = origin_xyz;
                    plane.CreateExplicitSurface();
                }

                break;
        }

        // Calculate deviations
        MeshObject.Mesh.ComputePlaneDeviations(plane, faceGroup.FacesInGroup);
        AverageDeviation = new Distance(plane.AverageDistanceToSurface);
        MaxDeviation = new Distance(plane.MaximumDistanceToSurface);

        base.UpdateFaceGroupGeometry();
    }

    public override IwTArray<string> GetSelectionListNames()
    {
        return new IwTArray<string> { "Pick Base Surface" };
    }

    /// <summary>
    /// Only real B-rep objects can be imported, and the one filter entry limits picking to their
    /// faces.
    /// </summary>
    public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
    {
        var retVal = new IwTArray<Type>
        {
            typeof(VPGARealBrepObject)
        };
        subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
        var sofT = IwSubObjectFilterType.None;
        sofT |= IwSubObjectFilterType.Face;
        subObjectFilterTypes.Add(sofT);
        return retVal;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwTArray<int> faceGroupFaceIds = null;

        // On a re-execution the membership comes from the group the earlier run produced, not from
        // whatever is selected now.
        if (CreateOffsetPlanarRegionCMD is not null)
        {
            var faceGroupGuid = CreateOffsetPlanarRegionCMD.ResultingFaceGroupGuid;
            var faceGroup = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(faceGroupGuid);
            if (faceGroup is not null)
                faceGroupFaceIds = new IwTArray<int>(faceGroup.FacesInGroup);
        }

        // First run: the current selection is passed through RemoveFacesFromOtherFaceGroups before
        // use.
        if (faceGroupFaceIds is null)
        {
            var selected_faces = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
            faceGroupFaceIds = RemoveFacesFromOtherFaceGroups(selected_faces);
        }

        // Fewer than 10 faces returns an Error result before any operation object is created.
        if (faceGroupFaceIds.Size < 10)
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);

        // Check if we're re-creating a face group
        _ = CreateOffsetPlanarRegionCMD;
        try
        {
            // Without a face-group object on "Related FG", no region is created, yet the method
            // still invalidates the mesh and reports success.
            if (GetNamedInput("Related FG") is VPGAMeshFaceGroupObject relatedFG)
            {
                var planeSurf = relatedFG.GetMeshFaceGroup().ImplicitSurface as ImplicitPlane;

                // The operation is built once and reused; seeding it with this command's
                // FaceGroupGUID lets later runs find the same group.
                if (CreateOffsetPlanarRegionCMD is null)
                {
                    CreateOffsetPlanarRegionCMD = new IwCreateOffsetPlanarRegionMO(faceGroupFaceIds, null, planeSurf.Axis, planeSurf.Origin);
                    CreateOffsetPlanarRegionCMD.ResultingFaceGroupGuid = FaceGroupGUID;
                }

                CreateOffsetPlanarRegionCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);
                FaceGroupGUID = CreateOffsetPlanarRegionCMD.ResultingFaceGroupGuid;
                // Goes through the snapping setter above.
                OffsetDistance = new Distance(CreateOffsetPlanarRegionCMD.OffsetDistance);

                var faceGroup = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);
                if (faceGroup is not null)
                {
                    if (faceGroup.ImplicitSurface is not ImplicitPlane offsetPlane)
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);

                    MaxDeviation = new Distance(offsetPlane.MaximumDistanceToSurface);
                    AverageDeviation = new Distance(offsetPlane.AverageDistanceToSurface);
                }
            }
        }
        finally
        {
            DisablePropertyChangeNotification = false;
        }

        // Invalidating all validation types makes dependants of the mesh object refresh after the
        // new group appears.
        var execResult = new GeomCommandExecutionResult(GeomOperationTypes.All);
        MeshObject.Invalidate(ValidationTypes.All);
        return execResult;
    }

    /// <summary>
    /// Reverts the mesh change, then disposes the operation and clears it. The next ExecuteInternal
    /// therefore finds no operation and rebuilds from the current selection.
    /// </summary>
    public override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
    {
        if (CreateOffsetPlanarRegionCMD is not null)
        {
            CreateOffsetPlanarRegionCMD.Undo(MeshObject.MeshExec.Mesh);
            CreateOffsetPlanarRegionCMD.Dispose();
            CreateOffsetPlanarRegionCMD = null;
        }

        return GeomOperationTypes.All;
    }
    #endregion
}
