/*
 * Reorients a mesh object by selecting all of its vertices and sending a vertex-transform
 * sub-command built from the node's current placement and a default-constructed placement. It then
 * disposes every face group object under the mesh's container. The dialog offers three selection
 * lists (origin, primary axis, secondary axis) that import only mesh face group objects filtered
 * to region faces, and two axis choices. The mesh is held as the command's single input, and
 * Evaluate re-executes only when the command is invalid.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes;

/// <summary>
///  Allow the user to orient a mesh object.
///
///  The user selects items for the origin and for the primary and secondary
///  axes of the oriented object.
/// </summary>

public class OrientMeshCmd : AbstractTopLevelCommand
{
    #region static methods

    public static new string GetToolTip()
    {
        return "Orient a scanned mesh to a desired location and direction.";
    }

    public static new string GetCommandName()
    {
        return "Orient Mesh";
    }

    public static new string GetURI24Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Mesh/Oreint_Mesh_24.png";
    }

    public static new string GetURI32Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Mesh/Oreint_Mesh_32.png";
    }

    #endregion

    #region virtual methods

    public override Uri GetURI()
    {
        return new Uri(GetURI24Resource());
    }

    public override string GetTypeName()
    {
        return GetCommandName();
    }

    #endregion

    #region Command Parameters

    /// <summary>
    /// The three SelectionList flags place the selection controls in the dialog, in the same order
    /// as the labels from GetSelectionListNames. Unlike the axis parameters, they are plain
    /// auto-properties and are not stored through SetValue.
    /// </summary>
    [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
    [DialogDefaultable]
    public bool SelectionList0 { get; set; }

    [Param(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.SelectionList1)]
    [DialogDefaultable]
    public bool SelectionList1 { get; set; }

    /// <summary>
    /// This is the axis that the primary selection defines, Z by default; the secondary selection
    /// defaults to X.
    /// </summary>
    [Param(Title = "Primary Axis:", Default = IwOrientationAxisDirectionType.ZAxis)]
    [DialogDefaultable]
    public IwOrientationAxisDirectionType PrimaryOrientationDirection
    {
        get => GetValue<IwOrientationAxisDirectionType>(nameof(PrimaryOrientationDirection));
        set => SetValue(nameof(PrimaryOrientationDirection), value);
    }

    [Param(Title = "SelectionList2", Default = false, ControlFlags = ParameterControlTypes.SelectionList2)]
    [DialogDefaultable]
    public bool SelectionList2 { get; set; }

    [Param(Title = "Secondary Axis:", Default = IwOrientationAxisDirectionType.XAxis)]
    [DialogDefaultable]
    public IwOrientationAxisDirectionType SecondaryOrientationDirection
    {
        get => GetValue<IwOrientationAxisDirectionType>(nameof(SecondaryOrientationDirection));
        set => SetValue(nameof(SecondaryOrientationDirection), value);
    }

    #endregion

    #region constructors

    /// <summary>
    /// This is null when no mesh has been added as input, which ExecuteInternal checks before doing
    /// any work.
    /// </summary>
    public VPGAMeshObject MeshObject => GetSingleInput<VPGAMeshObject>();

    /// <summary>
    /// Construct an OrientMesh command.
    /// </summary>
    /// <param name="meshObj">The objects of interest.</param>
    public OrientMeshCmd(VPGAMeshObject meshObj)
        : base(null!) //needed here, because we are using this for a completely different purpose
    {
        // The ??= keeps any list that already exists and creates only the missing ones, so all
        // three selection lists are non-null after construction.
        ExternalSelection ??= new ExternalSelectionsList();
        ExternalSelection2 ??= new ExternalSelectionsList();
        ExternalSelection3 ??= new ExternalSelectionsList();
        AddInput(meshObj);

        PropertyChanged += OnPropertyChange;
    }

    #endregion

    #region methods

    /// <summary>
    /// Only mesh face group objects can be imported, and the out filter limits picking to mesh
    /// region faces.
    /// </summary>
    public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
    {
        IwTArray<Type> objectTypes =
        [
            typeof(VPGAMeshFaceGroupObject)
        ];

        subObjectFilterTypes = [IwSubObjectFilterType.MeshRegionFaces];
        return objectTypes;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (MeshObject is not null)
        {
            var originalPlacement = new IwAxis2Placement();
            var origSel = MeshObject.MeshExec.CurrentSelection;
            // The selection is replaced with a fresh vertex selection of every vertex, because
            // TransformSelectedMeshCmd moves whatever MeshExec.CurrentSelection holds, and this
            // makes the move cover the whole mesh.
            MeshObject.MeshExec.CurrentSelection = AbstractTopologySelection.CreateSelection(MeshObject.MeshExec, TopologyType.Vertex);
            MeshObject.MeshExec.CurrentSelection.SelectAll();

            // The sub-command computes each vertex's movement from these two placements: the
            // node's current placement and a default-constructed one.
            var mtcmd = new TransformSelectedMeshCmd(MeshObject.MeshExec)
            {
                NodeTransformWithScale = MeshObject.NodePlacement,
                Transform = originalPlacement,
            };
            mtcmd.Send();

            // The mesh's parent must be a MeshContainerCmd. The as cast gives null otherwise, and
            // the next line dereferences it.
            var newParent = MeshObject.Parent as MeshContainerCmd;
            var faceGroups = newParent.GetAllMeshFaceGroupObjects();
            // Every face group object under the container is disposed after the mesh has been
            // moved.
            foreach (var vfg in faceGroups)
            {
                vfg.Dispose();
            }
        }
        MeshObject?.Invalidate(ValidationTypes.None); //setting invalid doesn;t cascade up, necessarily, to parents
        return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    /// <summary>
    /// These are the labels of the three selection lists, in dialog order: origin, primary axis,
    /// secondary axis.
    /// </summary>
    public override IwTArray<string> GetSelectionListNames()
    {
        return
        [
            "Origin Definition Selection:", "Primary Axis Selection:", "Secondary Axis Selection:"
        ];
    }

    public override void Evaluate() => UpdateCommandIfInvalid();
    #endregion
}
