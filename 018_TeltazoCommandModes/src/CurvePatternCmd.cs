/*
 * Builds one brep from copies of the operand brep, each moved to an evenly spaced point on a
 * selected curve between the start and end percentages. ExecuteInternal copies the operand, takes
 * the curve from the first selection group, and turns the curve so its start is the end nearer the
 * brep's bounding-box center. It then translates each copy that is not suppressed by the offset
 * from the curve start to its point. Copies are combined, or unioned when ObjectsMayIntersect is
 * set. The result goes through the base post-creation step into ResultingPartBrep, and the
 * original is hidden.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.curvepatterncmd", 1)]
public class CurvePatternCmd : PatternCmd
{
    /// <summary>
    /// Both constructors only forward to PatternCmd.
    /// </summary>
    public CurvePatternCmd(PartHistoryContainer parent) : base(parent)
    {
    }

    public CurvePatternCmd(PartHistoryContainer parent, AbsGeometricObject brepObj) : base(parent, brepObj)
    {
    }

    /// <summary>
    /// Indices of pattern instances to leave out, persisted as field 2. When it is null, every
    /// instance is built.
    /// </summary>
    [PersistedField(2)]
    public IwTArray<Int32>? SuppressionIndices;

    /// <summary>
    /// The backing field is persisted as field 1. The SelectionList0 control flag ties this
    /// parameter to the single selection list named in GetSelectionListNames.
    /// </summary>
    [field: PersistedField(1)]
    [ParamAttribute(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
    [DialogDefaultable]
    public bool SelectionList0 { get; set; }

    /// <summary>
    /// Total number of copies, including the one at the start position. EquallySpacedPoints
    /// receives Count - 1 intervals: for example, 6 gives 5 gaps and 6 parameters for indices 0 to
    /// 5.
    /// </summary>
    [ParamAttribute(Title = "Count", TabOrder = 1, Default = 6, Inc = 1)]
    [DialogDefaultable]
    public Int32 Count
    {
        get => GetValue<Int32>(nameof(Count));
        set => SetValue(nameof(Count), value, true);
    }

    /// <summary>
    /// Percent of the curve's natural parameter interval where the first copy goes, from 0 to 100.
    /// </summary>
    [PercentParamAttribute(Title = "Start Position", TabOrder = 2, Default = 0.0, Min = 0, Max = 100, Inc = 1)]
    [DialogDefaultable]
    public Percent StartPosition
    {
        get => GetValue<Percent>(nameof(StartPosition));
        set => SetValue(nameof(StartPosition), value, true);
    }

    [PercentParamAttribute(Title = "End Position", TabOrder = 3, Default = 100.0, Min = 0, Max = 100, Inc = 1)]
    [DialogDefaultable]
    public Percent EndPosition
    {
        get => GetValue<Percent>(nameof(EndPosition));
        set => SetValue(nameof(EndPosition), value, true);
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
        // After storing the value, the setter refreshes the object viewer so the new operation
        // shows at once.
        set
        {
            SetValue(nameof(PostCreationOperation), value, true);
            GlobalCore.UICallback.RefreshObjectViewer();
        }
    }
    /// <summary>
    /// These static members use new to hide the PatternCmd statics of the same name.
    /// </summary>
    public static new string GetToolTip()
    {
        return "Create a pattern of Breps along a curve.";
    }

    public static new string GetCommandName()
    {
        return "Curve Pattern";
    }
    public static new string GetURI24Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png";
    }

    public static new string GetURI32Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png";
    }

    public override IwTArray<String> GetSelectionListNames()
    {
        var names = new IwTArray<string> { "Pattern Curve" };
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
    /// Returns an error result when the operand or its brep copy is missing. It returns without
    /// building anything when there is no selection group or no curve can be read from it.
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

        IwCurve? curves = null;
        if (ExternalSelection.SelectionGroups.Size > 0)
        {
            IwSelectionGroup group = ExternalSelection.SelectionGroups.FirstElement;
            if (ExternalSelectionTools.CanGetCurveFromSelectionGroup(this, group, out curves) == false)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.All
                | GeomOperationTypes.All | GeomOperationTypes.All | GeomOperationTypes.GraphicalChangeOnly);
            }
        }
        else
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.All
            | GeomOperationTypes.All | GeomOperationTypes.All | GeomOperationTypes.GraphicalChangeOnly);
        }

        // The center of the bounding box is used only to decide which curve end the pattern starts
        // from.
        IwExtent3d extents = new();
        originalBrep.CalculateBoundingBox(ref extents);
        extents.Center();
        IwVector3d originalCenter = extents.Center();

        IwVector3d curveStart = new();
        IwVector3d curveEnd = new();
        curves!.GetEnds(out curveStart, out curveEnd);
        var startDifference = curveStart.DistanceBetween(originalCenter);
        // If the end lies nearer to the brep's center than the start, the parameterization is
        // reversed and the ends are read again. The pattern then grows away from the original
        // brep.
        if (curveEnd.DistanceBetween(originalCenter) < startDifference)
        {
            curves.ReverseParameterization();
            curves.GetEnds(out curveStart, out curveEnd);
        }


        // The finally block disposes the curve however this block exits.
        try
        {
            IwExtent1d extents1D = curves.NaturalInterval;
            // Each percentage is divided by 100, so 25% becomes the fraction 0.25, which is mapped
            // into the curve's parameter interval.
            var startParam = extents1D.Evaluate(StartPosition.PercentValue / 100.0);
            var endParam = extents1D.Evaluate(EndPosition.PercentValue / 100.0);

            IwTArray<double> pointParamsReturned = new();
            // The point tolerance is 100 times the brep tolerance. The returned parameters are
            // read by index i below, one for each copy.
            curves.EquallySpacedPoints(startParam, endParam, Count - 1, originalBrep.Tolerance * 100, null, pointParamsReturned);


            for (int i = 0; i < Count; i++)
            {
                // The null-conditional check is true only when the array exists and holds i. A
                // null array or a missing index builds the copy.
                if (SuppressionIndices?.DoesContainElement(i) != true)
                {
                    IwBrep newBrep = new IwBrep(originalBrep);
                    // Tagging with the command GUID and i gives each instance's faces tags of
                    // their own.
                    newBrep.NestTagGuids(UniqueGUID, i);
                    IwVector3d returnedPoint = new();
                    curves.EvaluatePoint(pointParamsReturned[i], out returnedPoint);
                    // The offset is measured from the curve start, so each copy keeps its position
                    // relative to the curve. With StartPosition 0, the first copy lands on the
                    // original.
                    IwVector3d translationVector = returnedPoint - curveStart;
                    IwAxis2Placement translation = new(translationVector);
                    newBrep.Transform(translation);
                    if (ObjectsMayIntersect)
                    {
                        // The first copy is combined into the empty result, because there is
                        // nothing yet to union with.
                        if (i == 0)
                        {
                            resultBrep.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                            newBrep.Dispose();
                            continue;
                        }

                        // The angular tolerance is 20 degrees in radians, about 0.349.
                        // ManifoldBoolean writes the union back into resultBrep.
                        var angularTolerance = 20 * Math.PI / 180.0;
                        using var merge = new IwMerge(resultBrep, newBrep, originalBrep.Tolerance, angularTolerance);
                        merge.ManifoldBoolean(IwBooleanOperationType.Union, out resultBrep);
                    }
                    else
                    {
                        // Without intersections, copies are only combined into one brep, and each
                        // copy is disposed once merged.
                        resultBrep.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                        newBrep.Dispose();
                    }

                }
            }

            IwBrep resultingBrep = DoPostCreationAndBooleanOperations(resultBrep, out VPGABrepObject? booleanResultBrepObject);

            // The null-forgiving operator assumes the base class has already created the result
            // part.
            VPGARealBrepObject resultingPartBrep = ResultingPartBrep!;
            resultingPartBrep.CopyBooleanAppearanceFrom(originalBrepObject);
            resultingPartBrep.SetBrepPreservingMaterials(resultingBrep);
            // The part gets an identity world transform, and its geometry is invalidated so the
            // new brep is shown.
            resultingPartBrep.SetWorldTransformMatrix(AssemblyTransforms.Identity);

            resultingPartBrep.Invalidate(ValidationTypes.Geometry);
            resultingPartBrep.Invalidate(ValidationTypes.Geometry);

            // The source object is hidden and the pattern shown instead, and then the viewer is
            // refreshed.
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
        finally
        {
            curves?.Dispose();
        }

    }
}
