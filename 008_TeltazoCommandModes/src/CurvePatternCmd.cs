/*
 * Builds one Brep from copies of the original Brep, placed along a selected curve. ExecuteInternal
 * takes the curve from the first external selection group and orients it so that its start is the
 * end nearer the original's bounding-box centre. It samples parameters between the start and end
 * percentages, then translates each copy by how far its sample point lies from the curve start.
 * The copies are combined either disjointly or by successive unions. The combined Brep goes
 * through the shared post-creation step and becomes the resulting part, and the original is
 * hidden.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;


namespace Teltazo.CommandModes;

/// <summary>
/// Pattern command persisted under a versioned contract; most parameters are stored through
/// GetValue/SetValue by name, so the property names double as keys.
/// </summary>
[Serializable]
[PersistedContract("psiw.commandmodes.curvepatterncmd", 1)]
public class CurvePatternCmd : PatternCmd
{
    [field: PersistedField(1)][Param(Title = "SelectionList0",Default= false, ControlFlags = ParameterControlTypes.Selectable)] [DialogDefaultable] public bool SelectionList0 { get; set; }
    /// <summary>
    /// Copy indices listed here are skipped, so that copy gets no Brep while the other copies keep
    /// their positions.
    /// </summary>
    [PersistedField(2)] public IwTArray<int> SuppressionIndices;
    [Param(Title = "Count", TabOrder=1,Default = 6, Inc = 1)][DialogDefaultable] public int Count { get => GetValue<int>("Count"); set => SetValue("Count", value); }
    [PercentParam(Title = "Start Position", TabOrder=2,Default = 0.0, Min=0.0,Max=100.0, Inc=1.0)]
     [DialogDefaultable] public Percent StartPosition { get => GetValue<Percent>("StartPosition"); set => SetValue("StartPosition", value); }
    [PercentParam(Title = "End Position", TabOrder=3,Default = 100.0, Min=0.0,Max=100.0, Inc=1.0)]
     [DialogDefaultable] public Percent EndPosition { get => GetValue<Percent>("EndPosition"); set => SetValue("EndPosition", value); }
    [Param(Title = "Objects May Intersect (O)",Default =false)] [DialogDefaultable] public bool ObjectsMayIntersect { get => GetValue<bool>("ObjectsMayIntersect"); set => SetValue("ObjectsMayIntersect", value); }
    [Param(Title = "Supress Objects Mode (P)",Default =false)][DialogDefaultable] 
    public override bool SupressObjectsMode { get => GetValue<bool>("SupressObjectsMode"); set => SetValue("SupressObjectsMode", value); }
    [Param(Title = "Operation:",Default =IwPostCreationOperation.NewPartPlain)][DialogDefaultable]
    public override IwPostCreationOperation PostCreationOperation 
    { get => GetValue<IwPostCreationOperation>("PostCreationOperation"); 
        set
        {
            SetValue("PostCreationOperation", value);
            // The viewer is refreshed after the value is stored, so it shows the newly chosen
            // operation at once.
            GlobalCore.UICallback.RefreshObjectViewer();
        }
     }

    public static new string GetToolTip() => "Create a pattern of Breps along a curve.";
    public static string GetCommandName() => "Curve Pattern";
    public static new string GetURI24Resource()=>"avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png";
    public static new string GetURI32Resource()=>"avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png";

    public override IwTArray<string> GetSelectionListNames()
    {
        // One selection list; its first group must yield a curve in ExecuteInternal.
        return[ "Pattern Curve"];
    }
    public override Uri GetURI() => new (GetURI24Resource());
    public override string GetTypeName() => GetCommandName();

    public override void Evaluate()
    {
        // Only re-executes when the command is marked invalid, so repeated evaluations do no extra
        // geometry work.
        UpdateCommandIfInvalid();
    }
    

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        var tempOriginalBrepObject = OriginalBrepObject;
        // A missing source object or Brep ends the command with an error flag; nothing is built.
        if (tempOriginalBrepObject == null) return new(operationTypes: GeomOperationTypes.Finished | GeomOperationTypes.Error);
        var original = tempOriginalBrepObject.Brep;
        if (original == null) return new(operationTypes: GeomOperationTypes.Finished | GeomOperationTypes.Error);
        
        var outBrep = new IwBrep();
        outBrep.SetTolerance(original.Tolerance);

        IwCurve? curve = null;
       
        // No selection, or a first group that gives no curve, finishes without the error flag and
        // produces no pattern.
        if (ExternalSelection.SelectionGroups.Size > 0)
        {
            var sg = ExternalSelection.SelectionGroups.FirstElement;
          
            if (!Teltazo.VPGATopLevelObjects.ObjectLevel.ExternalSelectionTools.CanGetCurveFromSelectionGroup(this, sg, out  curve))
            {
                return new(operationTypes: GeomOperationTypes.Finished);
            }
        }
        else
        {
            return new(operationTypes: GeomOperationTypes.Finished );
        }
       
        var ext = new IwExtent3d();
        original.CalculateBoundingBox(ref ext);
        var center = ext.Center();

        // The bounding-box centre decides which curve end counts as the start, so the pattern
        // begins at the end nearest the object.
        var cp = ext.Center();
        
        curve.GetEnds(out var start,out var end);
       
        var dist = start.DistanceBetween(cp);
        if (end.DistanceBetween(cp) < dist)
        {
            // Reversing makes the far end become the end; GetEnds is called again so start and end
            // match the new direction.
            curve.ReverseParameterization();
            curve.GetEnds(out start, out end);
        }

        var extent = curve.NaturalInterval;
        
        // Percentages are turned into fractions before being mapped into the curve's natural
        // interval, e.g. 25% evaluates the interval at 0.25.
        var t1 = extent.Evaluate(StartPosition.PercentValue/100.0);
        var t2 = extent.Evaluate(EndPosition.PercentValue/100.0);
        var ts = new IwTArray<double>();
        // Count-1 is passed with a tolerance of 100 times the Brep tolerance, and the resulting
        // parameters are written into ts.
        curve.EquallySpacedPoints(t1, t2, Count-1,original.Tolerance*100.0, null,ts);

        IwVector3d pt = default;
        for (var i = 0; i < Count; i++)
        {
            if (SuppressionIndices.DoesContainElement(i)) continue;
            var brep = new IwBrep(original);

            // Tags the copy's GUIDs with this command's UniqueGUID and the index i, one tag per
            // copy.
            brep.NestTagGuids(UniqueGUID, i);
            curve.EvaluatePoint(ts[i], out pt);
            
            // Pure translation by point minus start: the copy keeps its orientation and is shifted
            // so the curve start lands on the sample point, e.g. start (0,0,0) and pt (5,2,0) move
            // it by (5,2,0).
            var offset =pt -start;
            var offP=new IwAxis2Placement(offset);
            brep.Transform(offP);
            
            // When copies may overlap, the first copy is merged into the still-empty outBrep and
            // each later copy is unioned in. The union replaces outBrep with the result, using the
            // Brep tolerance and a 0.2 degree angle tolerance in radians. Otherwise each copy is
            // merged disjointly and then disposed.
            if (ObjectsMayIntersect)
            {
                if (i == 0)
                {
                    outBrep.MergeBrep(brep, IwMergeOperationType.MergeDisjoint);
                    brep.Dispose();
                }
                else
                {
                    var angleTol = 0.2 * Math.PI / 180.0;
                    using var iMerge = new IwMerge(outBrep,brep,  original.Tolerance, angleTol);
                    iMerge.ManifoldBoolean(IwBooleanOperationType.Union,  out outBrep);
                }
                
                
                
            }
            else
            {
                outBrep.MergeBrep(brep, IwMergeOperationType.MergeDisjoint);
                brep.Dispose();
            }
                
        }

        // The shared post-creation step turns the combined Brep into the body that is stored on
        // the resulting part.
        var outBodyBrep = DoPostCreationAndBooleanOperations(outBrep,out var _);
        
        var iObj = ResultingPartBrep;
        
        iObj.BrepExec.Brep = outBodyBrep;
        // The placement is reset because the copies already sit at their final positions in the
        // Brep itself.
        iObj.NodePlacement=new IwAxis2Placement();
        
        // Cached transforms, dimensions, properties, evaluations and the box are marked invalid so
        // they are recomputed from the new Brep.
        iObj.Invalidate(ValidationTypes.INVALIDROTATION | ValidationTypes.INVALIDLOCALTRANSFORM | ValidationTypes.INVALIDWORLDTRANSFORM | ValidationTypes.INVALIDLENGTH | ValidationTypes.INVALIDWIDTH | ValidationTypes.INVALIDHEIGHT | ValidationTypes.INVALIDPROPERTIES | ValidationTypes.INVALIDAREEVAL | ValidationTypes.INVALIDVOLUMEEVAL | ValidationTypes.INVALIDBOUNDSEVAL);
        iObj.Invalidate( ValidationTypes.INVALIDBOX);
       
        // The source object is hidden and the result and this command are shown, so only the
        // pattern is visible.
        OriginalBrepObject.IsNodeVisible = false;
        if (ResultingGraphicObject != null)
            ResultingGraphicObject.IsNodeVisible = true;
        
        IsNodeVisible = true;
        
        GlobalCore.UICallback.RefreshObjectViewer();
        return new(operationTypes: GeomOperationTypes.Finished );
        
    }
}
