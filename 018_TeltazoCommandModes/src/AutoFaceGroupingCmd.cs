using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes;

/*
 * The automatic faces creation tool will analyze the mesh and create face regions primarily using Gaussian curvature.
 * There are seven parameters in the dialog box as follows:
<ul>
<li>
<b>Preview Command</b>: Temporarily create the face regions to preview.
</li>
<li>
<b>Smoothing Strength</b>: Larger strength makes the boundaries of the regions smoother.
</li>
<li>
<b>Axis Snap Angle</b>: Angle to snap the rotation axis to +/-X, +/-Y or +/-Z axis (number is in degrees).
</li>
<li>
<b>Small Radius</b>: Faces with opposite principal normal curvatures with both radii smaller than this radius are merged into the surrounding regions.
    The number is in the unit of the model coordinate.
</li>
<li>
<b>Min Group Size</b>: Faces groups smaller than this value (in terms of % of the total area of the model) will be merged into the surrounding groups.
</li> 
<li>
<b>Fill Hole Size</b>: Holes inside the face group smaller than this number of faces are filled.
</li> 
<li>
<b>Step Back Rings</b>: The boundary of each region is stepped back this number of vertex rings. Small positive integers helps with region connectivity.
</li>
</ul>
*/

[Serializable]
[PersistedContract("psiw.commandmodes.autofacegroupingcmd", 1)]
public partial class AutoFaceGroupingCmd : AbstractCreateAnalyticFaceGroupCmd
{
    #region Command static methods

    public static new string GetToolTip()
    {
        return "Automatic grouping of faces into Planar and Cylindrical Regions";
    }

    public static new string GetCommandName()
    {
        return "Automatic Grouping";
    }

    public static new string GetURI24Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Mesh/auto_facegroup_creation_32.png";
    }

    public static new string GetURI32Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Mesh/auto_facegroup_creation_32.png";
    }

    #endregion Command static methods

    #region command virtual methods

    public override Uri GetURI()
    {
        return new Uri(GetURI24Resource());
    }

    public override string GetTypeName()
    {
        return GetCommandName();
    }

    #endregion command virtual methods

    #region Command Parameters
    [Param(Title = "Preview Command", Default = false)]
    [DialogDefaultable]
    public override bool PreviewCommand
    {
        get => GetValue<bool>(nameof(PreviewCommand));
        set
        {
            // Only a real change toggles the preview, so setting the same value again does not
            // rebuild or tear down the groups.
            if (PreviewCommand != value)
            {
                // Notification is suppressed while the value is stored so that listeners are not
                // triggered during the write. The explicit PreviewCommandOn or PreviewCommandOff
                // call below then drives the update.
                DisablePropertyChangeNotification = true;
                SetValue(nameof(PreviewCommand), value, updateCommand: true);
                DisablePropertyChangeNotification = false;
                if (PreviewCommand)
                    PreviewCommandOn();
                else
                    PreviewCommandOff();
            }
        }
    }

    [Param(Title = "Smoothing Strength", Default = 2, Min = 1.0, Max = 10, Inc = 0.5)]
    [DialogDefaultable]
    public new double SmoothingStrength
    {
        get => GetValue<double>(nameof(SmoothingStrength));
        set
        {
            //clean up curvature, if we have any group interactivity because we want to change smoothing in-place
            var mesh = GetSingleInput<VPGAMeshObject>();
            if (mesh is not null)
            {
                var im = mesh.Mesh;
                im.VertexCurvaturesMinK?.Dispose();
                im.VertexCurvaturesMinK = null;
                im.VertexCurvaturesMaxK?.Dispose();
                im.VertexCurvaturesMaxK = null;
            }
            SetValue(nameof(SmoothingStrength), value);
        }
    }

    [AngleParam(AngleUnits.Degrees, Title = "Axis Snap Angle", Default = 1.0, Min = 0.0, Max = 30.0, Inc = 1.0)]
    [DialogDefaultable]
    public Angle AxisSnapAngle
    {
        get => GetValue<Angle>(nameof(AxisSnapAngle));
        set => SetValue(nameof(AxisSnapAngle), value);
    }


    [Param(Title = "Small Radius", Default = 1, Min = 0.1, Max = 5, Inc = 0.5)]
    [DialogDefaultable]
    public double IgnoreSize
    {
        get => GetValue<double>(nameof(IgnoreSize));
        set => SetValue(nameof(IgnoreSize), value);
    }

    [PercentParam(Title = "Min Group Size", Default = 1.0, Min = 0.001, Max = 50.0, Inc = 0.05)]
    [DialogDefaultable]
    public Percent MinGroupSizePercent
    {
        get => GetValue<Percent>(nameof(MinGroupSizePercent));
        set => SetValue(nameof(MinGroupSizePercent), value);
    }

    [Param(Title = "Fill Hole Size", Default = 20, Min = 1, Inc = 5)]
    [DialogDefaultable]
    public int FillHoleSize
    {
        get => GetValue<int>(nameof(FillHoleSize));
        set => SetValue(nameof(FillHoleSize), value);
    }

    [Param(Title = "Step Back Rings", Default = 0, Min = 0, Inc = 1)]
    [DialogDefaultable]
    public int StepBackRings
    {
        get => GetValue<int>(nameof(StepBackRings));
        set => SetValue(nameof(StepBackRings), value);
    }
    #endregion Command Parameters

    private const string AutomaticGroupOwner = "AutomaticFaceGroupOwner";


    #region constructors and initialization

    public AutoFaceGroupingCmd(GraphNode meshContainerCmd)
        : base(meshContainerCmd)
    {
    }

    /// <summary>
    /// Construct an AutoFaceGroupingCmd that takes the given VPGAMeshObject as an input.
    /// </summary>
    /// <param name="meshContainer">an existing VPGAMeshObject container from which we may get an input</param>
    public AutoFaceGroupingCmd(VPGAMeshObject meshContainer)
        : this(meshContainer?.Parent) => AddInput(meshContainer);


    #endregion constructors and initialization

    #region Methods

    /// <summary>
    /// Disposes every output that is tied to this command under AutomaticGroupOwner. ToArray takes
    /// a snapshot first, because disposing a group can change the output list while it is being
    /// walked.
    /// </summary>
    public override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        //get rid of evidence of previous group, if it exists
        foreach (var fg in GetNamedOutputs(AutomaticGroupOwner).ToArray())
            fg.Dispose();
        return GeomOperationTypes.GraphicalChangeOnly;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // With preview off, nothing is created. Groups are built only while PreviewCommand is
        // true.
        if (!PreviewCommand)
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        var obj = GetSingleInput<VPGAMeshObject>();
        if (obj is null)
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        var im = obj.Mesh;

        //clean up previous analytic face group creation
        var succ = GetNamedOutputs(AutomaticGroupOwner);
        // If this command already produced groups, they are removed before the new ones are made.
        // Otherwise, stray MeshFaceGroupContainerCmd children of the mesh's parent are disposed,
        // keeping this command.
        if (succ.Size > 0)
        {
            UndoInternal();
        }
        else
        {
            //if there are old preview face group containers that have not been cleaned up, clean them up. 
            var parentContainer = obj.Parent;
            foreach (var mfgc in parentContainer?.GetChildren<MeshFaceGroupContainerCmd>().ToArray())
            {
                if (mfgc != this)
                    mfgc.Dispose();
            }
        }

        // Curvatures are computed only when no cached values exist. A change to SmoothingStrength
        // clears the cache, which forces a recompute here.
        if (im.VertexCurvaturesMinK is null)
        {
            MeshCurvature mc = new(im)
            {
                FilterRadiusScale = SmoothingStrength,
                NumSurroundingVertices = 20,
            };
            if (im.VertexCurvaturesMinK is null)
            {
                mc.ComputeCurvatures(out IwTArray<double> minK,
                                            out IwTArray<double> maxK,
                                            out _, out _);
                im.VertexCurvaturesMinK = minK;
                im.VertexCurvaturesMaxK = maxK;
            }
        }
        CreateFaceGroupsExec gg = new(im, IgnoreSize, MinGroupSizePercent.PercentValue,
                                              FillHoleSize,
                                              StepBackRings,
                                              AxisSnapAngle.InDegrees());
        var faceGroups = gg.CreateFaceGroupsUsingCurvatures();

        var parent = obj.Parent;
        int ii = 0;
        foreach (var fg in faceGroups)
        {
            // The group GUID is built from the first 16 bytes of a SHA-256 hash of this command's
            // GUID plus the group index. Rerunning the same command therefore gives each group the
            // same GUID again.
            fg.UniqueGUID = new Guid(System.Security.Cryptography.SHA256
                .HashData(System.Text.Encoding.UTF8.GetBytes(UniqueGUID.ToString("N") + ":group:" + ii))
                .AsSpan(0, 16));
            MeshFaceGroupContainerCmd mfgc = new(this)
            {
                FaceGroupGUID = fg.UniqueGUID
            };
            // The named input links the container back to this command under AutomaticGroupOwner.
            // UndoInternal relies on that link to find the container and dispose it.
            mfgc.AddNamedInput(this, AutomaticGroupOwner);
            VPGAMeshFaceGroupObject vfs = new(mfgc)
            {
                HideVertices = false,
                HideEdges = false,
                HideFaces = false,
                ObjectColor = System.Drawing.Color.DarkGreen.ToIwColor(),
                EdgeColor = Global.PlatformSettings.EdgeStandardColor,
                VertexColor = Global.PlatformSettings.VertexStandardColor,
                Transparency = 75,
                UseTransparency = true,
                GuidOfFaceGroup = fg.UniqueGUID,
            };
            mfgc.Name = Global.OpenContext.GetUniqueName(fg.Name + " ");
            vfs.Name = mfgc.Name;
            vfs.HideFaces = true;
            vfs.SurfaceInfoDisplay = SolidsSharp.Brep.SurfaceDisplayType.CurveCurvature;
            // The counter is incremented before UpdateContainer, so the index passed there starts
            // at 1, while the hash above used the 0-based value.
            ii++;
            vfs.UpdateContainer(obj, ii);
            vfs.UpdateBrepFromImplicitSurface();
            vfs.Invalidate(ValidationTypes.All);
            vfs.Invalidate(ValidationTypes.None);
        }
        GlobalCore.UICallback.RefreshObjectViewer();
        obj.Invalidate(ValidationTypes.None);
        return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    #endregion Methods

    public override void Evaluate() => UpdateCommandIfInvalid();
}
