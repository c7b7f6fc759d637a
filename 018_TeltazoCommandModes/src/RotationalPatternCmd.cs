/*
 * Builds one brep from copies of the operand brep, each rotated about an axis taken from the first
 * selection group. Copy i is placed at the start angle plus i times the end angle divided by
 * Count. MirrorPattern adds copies at the negated angles, tagged with negative indices. The
 * suppression list skips instances by those signed indices. OnlyMoveObject moves each copy's
 * center along the rotation without turning it. Copies are combined, or unioned when
 * ObjectsMayIntersect is set, and the result goes through the base post-creation step into
 * ResultingPartBrep, hiding the original.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.rotationalpatterncmd", 1)]
public class RotationalPatternCmd : PatternCmd
{
    /// <summary>
    /// Both constructors only forward to PatternCmd.
    /// </summary>
    public RotationalPatternCmd(PartHistoryContainer parent) : base(parent)
    {
    }

    public RotationalPatternCmd(PartHistoryContainer parent, AbsGeometricObject brepObj) : base(parent, brepObj)
    {
    }

    /// <summary>
    /// The persisted backing store for SuppressionIndices. It may be null after loading and is
    /// filled in lazily by the property.
    /// </summary>
    [PersistedField(2)]
    protected IwTArray<Int32>? m_suppressionIndices;

    /// <summary>
    /// The backing field is persisted as field 1. The flag binds it to the "Rotational Axis"
    /// selection list.
    /// </summary>
    [ParamAttribute(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
    [DialogDefaultable]
    [field: PersistedField(1)]
    public bool SelectionList0 { get; set; }

    /// <summary>
    /// Number of copies on the main side. It is also the divisor of the angle step, so a change
    /// here moves every copy.
    /// </summary>
    [ParamAttribute(Title = "Count", TabOrder = 1, Default = 6, Inc = 1)]
    [DialogDefaultable]
    public Int32 Count
    {
        get => GetValue<Int32>(nameof(Count));
        set => SetValue(nameof(Count), value, true);
    }

    [AngleParamAttribute(AngleUnits.Degrees, TabOrder = 2, Title = "Start Angle", Default = 0.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
    [DialogDefaultable]
    public Angle StartAngleDegrees
    {
        get => GetValue<Angle>(nameof(StartAngleDegrees));
        set => SetValue(nameof(StartAngleDegrees), value, true);
    }

    /// <summary>
    /// This is the total sweep divided over Count, not the angle of the last copy. With Start 0,
    /// End 360 and Count 6, the angles are 0, 60, …, 300, so no copy lands back on 360.
    /// </summary>
    [AngleParamAttribute(AngleUnits.Degrees, TabOrder = 3, Title = "End Angle", Default = 360.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
    [DialogDefaultable]
    public Angle EndAngleDegrees
    {
        get => GetValue<Angle>(nameof(EndAngleDegrees));
        set => SetValue(nameof(EndAngleDegrees), value, true);
    }

    /// <summary>
    /// Negates each computed angle before use. On the mirrored side this flips the mirror as well.
    /// </summary>
    [ParamAttribute(Title = "Reverse Direction (R)", Default = false)]
    [DialogDefaultable]
    public bool ReverseDirection
    {
        get => GetValue<Boolean>(nameof(ReverseDirection));
        set => SetValue(nameof(ReverseDirection), value, true);
    }
    /// <summary>
    /// Adds copies for i from 1 to Count - 1 at the negated angles, tagged with -i.
    /// </summary>
    [ParamAttribute(Title = "Mirror Pattern (X)", Default = false)]
    [DialogDefaultable]
    public bool MirrorPattern
    {
        get => GetValue<Boolean>(nameof(MirrorPattern));
        set => SetValue(nameof(MirrorPattern), value, true);
    }

    /// <summary>
    /// When set, each copy is translated by the distance its center would travel under the
    /// rotation, so it keeps its orientation.
    /// </summary>
    [ParamAttribute(Title = "Only Move Object (J)", Default = false)]
    [DialogDefaultable]
    public bool OnlyMoveObject
    {
        get => GetValue<Boolean>(nameof(OnlyMoveObject));
        set => SetValue(nameof(OnlyMoveObject), value, true);
    }

    [ParamAttribute(Title = "Objects May Intersect (O)", Default = false)]
    [DialogDefaultable]
    public bool ObjectsMayIntersect
    {
        get => GetValue<Boolean>(nameof(ObjectsMayIntersect));
        set => SetValue(nameof(ObjectsMayIntersect), value, true);
    }


    [ParamAttribute(Title = "Supress Objects Mode (P)", Default = false)]
    [DialogDefaultable]
    public override bool SupressObjectsMode
    {
        get => GetValue<Boolean>(nameof(SupressObjectsMode));
        set => SetValue(nameof(SupressObjectsMode), value, true);
    }
    [ParamAttribute(Title = "Operation:", Default = IwPostCreationOperation.Combine)]
    [DialogDefaultable]
    public override IwPostCreationOperation PostCreationOperation
    {
        get => GetValue<IwPostCreationOperation>(nameof(PostCreationOperation));
        set
        {
            SetValue(nameof(PostCreationOperation), value, true);
            GlobalCore.UICallback.RefreshObjectViewer();
        }
    }
    public static new string GetToolTip()
    {
        return "Create a new Brep rotational pattern of the selected Breps.";
    }

    public static new string GetCommandName()
    {
        return "Rotational Pattern";
    }
    public static new string GetURI24Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png";
    }

    public static new string GetURI32Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png";
    }
    /// <summary>
    /// Never returns null: an empty array is created on first read. Negative entries suppress
    /// mirrored copies, and 0 or positive entries suppress main copies.
    /// </summary>
    public IwTArray<Int32> SuppressionIndices
    {
        get
        {
             if (this.m_suppressionIndices == null)
            {
                this.m_suppressionIndices = new IwTArray<Int32>();
            }
            return this.m_suppressionIndices;
        }
        set => this.m_suppressionIndices = value;
    }

    /// <summary>
    /// One selection list, whose first group supplies the rotation axis.
    /// </summary>
    public override IwTArray<String> GetSelectionListNames()
    {
        var names = new IwTArray<string> { "Rotational Axis" };
        return names;
    }

    public override Uri GetURI()
    {
        return new Uri(GetURI24Resource());
    }

    public override string GetTypeName()
    {
        return GetCommandName();
    }

    public override void Evaluate()
    {
        UpdateCommandIfInvalid();
    }
    /// <summary>
    /// Returns an error result only when the operand or its brep copy is missing. A missing or
    /// unusable axis selection leaves the default-constructed placement as the axis.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        AbsGeometricObject? originalBrepObject = OriginalBrepOperand;
        if (originalBrepObject == null)
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.Error);
        }

        using IwBrep? originalBrep = AssemblyTransforms.CopyBrep(originalBrepObject, null);
        if (originalBrep == null)
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.Error);
        }

        var resultBrep = new IwBrep();
        resultBrep.SetTolerance(originalBrep.Tolerance);

        IwAxis2Placement axis = new();
        if (ExternalSelection.SelectionGroups.Size > 0)
        {
            IwSelectionGroup group = ExternalSelection.SelectionGroups.FirstElement;
            IwAxis2Placement axis2Placement = default!;
            if (ExternalSelectionTools.CanGetAxisFromSelectionGoup(this, group, out axis2Placement))
            {
                axis = axis2Placement;
            }
        }

        IwExtent3d extents = new();
        originalBrep.CalculateBoundingBox(ref extents);
        // The bounding-box center is used only in OnlyMoveObject mode.
        IwVector3d originalCenter = extents.Center();

        for (int i = 0; i < Count; i++)
        {
            if (SuppressionIndices.DoesContainElement(i) == false)
            {
                IwBrep newBrep = new IwBrep(originalBrep);
                newBrep.NestTagGuids(UniqueGUID, i);
                // For example, Start 30, End 360 and Count 6 give 30 + i·60, so copy 2 sits at 150
                // degrees.
                var angle = (StartAngleDegrees.AngleInUnits + i * EndAngleDegrees.AngleInUnits / Count);

                if (ReverseDirection)
                {
                    angle = -angle;
                }

                IwAxis2Placement transformation = new();
                // Rotation is about the axis's Z direction through its origin, with the angle in
                // degrees.
                transformation.RotateAboutAxisAtPointDegrees(angle, axis.Origin, axis.ZAxis);
                if (OnlyMoveObject)
                {
                    // The center is rotated and the brep is shifted by the difference. For a
                    // quarter turn, the copy moves a quarter circle around the axis but is not
                    // turned.
                    IwVector3d movedPoint = transformation.TransformPoint(originalCenter);
                    IwVector3d translationVector = movedPoint - originalCenter;
                    IwAxis2Placement translation = new(translationVector);
                    newBrep.Transform(translation);
                }
                else if (angle != 0.0)
                {
                    newBrep.Transform(transformation);
                }

                if (ObjectsMayIntersect)
                {
                    // The first copy seeds the empty result by combining, because a union needs
                    // two breps.
                    if (i == 0)
                    {
                        resultBrep.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                        newBrep.Dispose();
                        continue;
                    }

                    // The 20 degrees are passed as radians. ManifoldBoolean replaces resultBrep
                    // with the union.
                    var angularTolerance = 20 * Math.PI / 180.0;
                    using var merge = new IwMerge(resultBrep, newBrep, originalBrep.Tolerance, angularTolerance);
                    merge.ManifoldBoolean(IwBooleanOperationType.Union, out resultBrep);
                }
                else
                {
                    // Without intersections, copies are combined into one brep, and each is
                    // disposed after merging.
                    resultBrep.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                    newBrep.Dispose();
                }

            }
        }

        if (MirrorPattern == true)
        {
            // Starts at 1, so the copy at the start angle itself is not mirrored a second time.
            for (int i = 1; i < Count; i++)
            {
                if (SuppressionIndices.DoesContainElement(-i) == false)
                {
                    IwBrep newBrep = new IwBrep(originalBrep);
                    newBrep.NestTagGuids(UniqueGUID, -i);
                    var angle = (StartAngleDegrees.AngleInUnits + i * EndAngleDegrees.AngleInUnits / Count);

                    if (ReverseDirection)
                    {
                        angle = -angle;
                    }

                    // Negation runs after the reverse step. With Start 0, End 360, Count 6 and i =
                    // 1, the angle is -60, or +60 when ReverseDirection is set.
                    angle = -angle;             // To mirror.

                    IwAxis2Placement transformation = new();
                    transformation.RotateAboutAxisAtPointDegrees(angle, axis.Origin, axis.ZAxis);
                    if (OnlyMoveObject)
                    {
                        IwVector3d movedPoint = transformation.TransformPoint(originalCenter);
                        IwVector3d translationVector = movedPoint - originalCenter;
                        IwAxis2Placement translation = new(translationVector);
                        newBrep.Transform(translation);
                    }
                    else if (angle != 0.0)
                    {
                        newBrep.Transform(transformation);
                    }

                    if (ObjectsMayIntersect)
                    {
                        if (i == 0)
                        {
                            resultBrep.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                            newBrep.Dispose();
                            continue;
                        }

                        var angularTolerance = 20 * Math.PI / 180.0;
                        using var merge = new IwMerge(resultBrep, newBrep, originalBrep.Tolerance, angularTolerance);
                        merge.ManifoldBoolean(IwBooleanOperationType.Union, out resultBrep);
                    }
                    else
                    {
                        resultBrep.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                        newBrep.Dispose();
                    }

                }
            }
        }


        // Copies from both loops pass through the base post-creation step together.
        IwBrep resultingBrep = DoPostCreationAndBooleanOperations(resultBrep, out VPGABrepObject? booleanResultBrepObject);

        // Assumes the base class has created the result part. The part gets an identity world
        // transform, and its geometry is invalidated so the new brep is displayed.
        VPGARealBrepObject resultingPartBrep = ResultingPartBrep!;
        resultingPartBrep.CopyBooleanAppearanceFrom(originalBrepObject);
        resultingPartBrep.SetBrepPreservingMaterials(resultingBrep);
        resultingPartBrep.SetWorldTransformMatrix(AssemblyTransforms.Identity);

        resultingPartBrep.Invalidate(ValidationTypes.Geometry);
        resultingPartBrep.Invalidate(ValidationTypes.Geometry);

        // The original is hidden and the pattern result and this command shown, and then the
        // viewer is refreshed.
        originalBrepObject.IsNodeVisible = false;

        if (ResultingGraphicObject != null)
        {
            ResultingGraphicObject.IsNodeVisible = true;
        }

        IsNodeVisible = true;
        GlobalCore.UICallback.RefreshObjectViewer();

        return new GeomCommandExecutionResult(GeomOperationTypes.All
        | GeomOperationTypes.All | GeomOperationTypes.All | GeomOperationTypes.GraphicalChangeOnly);
    }
}
