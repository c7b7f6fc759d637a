/*
 * Builds one Brep from copies of the original Brep, rotated about an axis taken from the first
 * external selection group. Each copy's angle is the start angle plus an even fraction of the end
 * angle, and ReverseDirection negates it. A copy is either rotated in place or only translated by
 * how the rotation moves the bounding-box centre. An optional mirror pass adds copies at the
 * negated angles, tagged with negative indices so they can be suppressed on their own. The copies
 * are merged disjointly or unioned, then the result passes through the shared post-creation step
 * into the resulting part, and the original is hidden.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Brep;


namespace Teltazo.CommandModes;
/// <summary>
/// Rotational pattern command persisted under a versioned contract; most parameters are stored by
/// name through GetValue/SetValue.
/// </summary>
[Serializable]
[PersistedContract("psiw.commandmodes.rotationalpatterncmd", 1)]
public class RotationalPatternCmd : PatternCmd
{
    [field: PersistedField(1)][Param(Title = "SelectionList0",Default= false, ControlFlags = ParameterControlTypes.Selectable)] [DialogDefaultable] public bool SelectionList0 { get; set; }
    /// <summary>
    /// Backing store for SuppressionIndices; it holds copy indices to skip, including negative
    /// indices for mirrored copies.
    /// </summary>
    [PersistedField(2)] protected IwTArray<int> m_suppressionIndices;
    [Param(Title = "Count", TabOrder=1,Default = 6, Inc = 1)][DialogDefaultable] public int Count { get => GetValue<int>("Count"); set => SetValue("Count", value); }
    [AngleParam(AngleUnits.Degrees, TabOrder=2,Title = "Start Angle", Default = 0.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
     [DialogDefaultable] public Angle StartAngleDegrees { get => GetValue<Angle>("StartAngleDegrees"); set => SetValue("StartAngleDegrees", value); }
    [AngleParam(AngleUnits.Degrees, TabOrder=3,Title = "End Angle", Default = 360.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
    [DialogDefaultable] public Angle EndAngleDegrees { get => GetValue<Angle>("EndAngleDegrees"); set => SetValue("EndAngleDegrees", value); }
    [Param(Title = "Reverse Direction (R)",Default =false)] [DialogDefaultable] public bool ReverseDirection { get => GetValue<bool>("ReverseDirection"); set => SetValue("ReverseDirection", value); }
    [Param(Title = "Mirror Pattern (X)",Default =false)] [DialogDefaultable] public bool MirrorPattern { get => GetValue<bool>("MirrorPattern"); set => SetValue("MirrorPattern", value); }
    [Param(Title = "Only Move Object (J)",Default =false)] [DialogDefaultable] public bool OnlyMoveObject { get => GetValue<bool>("OnlyMoveObject"); set => SetValue("OnlyMoveObject", value); }
    [Param(Title = "Objects May Intersect (O)",Default =false)] [DialogDefaultable] public bool ObjectsMayIntersect { get => GetValue<bool>("ObjectsMayIntersect"); set => SetValue("ObjectsMayIntersect", value); }
    [Param(Title = "Supress Objects Mode (P)",Default =false)][DialogDefaultable] 
    public override bool SupressObjectsMode { get => GetValue<bool>("SupressObjectsMode"); set => SetValue("SupressObjectsMode", value); }
    [Param(Title = "Operation:",Default =IwPostCreationOperation.NewPartPlain)][DialogDefaultable]
    public override IwPostCreationOperation PostCreationOperation 
    { get => GetValue<IwPostCreationOperation>("PostCreationOperation"); 
        set
        {
            SetValue("PostCreationOperation", value);
            GlobalCore.UICallback.RefreshObjectViewer();
        }
     }

    public static new string GetToolTip() => "Create a new Brep rotational pattern of the selected Breps.";
    public static string GetCommandName() => "Rotational Pattern";
    public static new string GetURI24Resource()=>"avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png";
    public static new string GetURI32Resource()=>"avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png";
   /// <summary>
   /// Hides the base member and creates the array on first read, so the loops can query suppression
   /// without a null check.
   /// </summary>
   public new IwTArray<int> SuppressionIndices
    {
        get
        {
            if (m_suppressionIndices == null)
            {
                m_suppressionIndices = new IwTArray<int>();
            }
            return m_suppressionIndices;
        }
        set
        {
            m_suppressionIndices = value;
        }
    }

    public override IwTArray<string> GetSelectionListNames()
    {
        // One selection list; its first group supplies the rotation axis.
        return[ "Rotational Axis"];
    }
    public override Uri GetURI() => new (GetURI24Resource());
    public override string GetTypeName() => GetCommandName();

    public override void Evaluate()
    {
        UpdateCommandIfInvalid();
    }
    

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        var tempOriginalBrepObject = OriginalBrepObject;
        if (tempOriginalBrepObject == null) return new(operationTypes: GeomOperationTypes.Finished | GeomOperationTypes.Error);
        var original = tempOriginalBrepObject.Brep;
        if (original == null) return new(operationTypes: GeomOperationTypes.Finished | GeomOperationTypes.Error);
        
        var outBrep = new IwBrep();
        outBrep.SetTolerance(original.Tolerance);

        // Unlike the curve pattern, a missing or unusable selection does not stop the command; the
        // default-constructed placement's Origin and ZAxis are used as the axis.
        var cp = new IwAxis2Placement();
       
        if (ExternalSelection.SelectionGroups.Size > 0)
        {
            var sg = ExternalSelection.SelectionGroups.FirstElement;
            IwAxis2Placement axP;
            if (Teltazo.VPGATopLevelObjects.ObjectLevel.ExternalSelectionTools.CanGetAxisFromSelectionGoup(this, sg, out  axP))
            {
                cp = axP;
            }
        }

        var ext = new IwExtent3d();
        original.CalculateBoundingBox(ref ext);
        // The bounding-box centre is the reference point when OnlyMoveObject translates copies
        // instead of rotating them.
        var center = ext.Center();
        
        for (var i = 0; i < Count; i++)
        {
            if (SuppressionIndices.DoesContainElement(i)) continue;
            var brep = new IwBrep(original);

            brep.NestTagGuids(UniqueGUID, i);
            // Start angle plus i times EndAngle/Count, e.g. Count 6, start 0, end 360 gives 0, 60,
            // 120, 180, 240 and 300, so a full turn does not repeat the first copy.
            var angle = StartAngleDegrees.AngleInUnits + i * EndAngleDegrees.AngleInUnits / Count;
            if (ReverseDirection)
                angle = -angle;
            
            // A fresh placement is rotated about the axis line, through its origin and along its Z
            // direction, by the angle in degrees.
            var axP2 = new IwAxis2Placement();
            axP2.RotateAboutAxisAtPointDegrees( angle, cp.Origin, cp.ZAxis);
           
            // OnlyMoveObject moves the copy by the displacement of its centre under the rotation,
            // so it orbits the axis without turning. Otherwise the copy is rotated, and the
            // transform is skipped when the angle is exactly zero.
            if (OnlyMoveObject)
            {
                var offset = axP2.TransformPoint(center) -center;
                var offP=new IwAxis2Placement(offset);
                brep.Transform(offP);
            }
            else if(angle!=0)
                brep.Transform(axP2);
            
            // When copies may overlap, the first copy is merged into the empty outBrep and each
            // later copy is unioned in, which replaces outBrep. The union uses the Brep tolerance
            // and a 0.2 degree angle tolerance in radians. Otherwise each copy is merged
            // disjointly and disposed.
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

        // The mirror pass adds copies on the other side of the start, each tagged and suppressed
        // by index -i so they stay apart from the forward copies.
        if (MirrorPattern)
        {
            // Starting at 1 leaves out a mirror of copy 0, so mirroring adds Count-1 copies.
            for (var i = 1; i < Count; i++)
            {
                if (SuppressionIndices.DoesContainElement(- i)) continue;
                var brep = new IwBrep(original);

                brep.NestTagGuids(UniqueGUID, -i);
                var angle = StartAngleDegrees.AngleInUnits + i * EndAngleDegrees.AngleInUnits / Count;
                if (ReverseDirection)
                    angle = -angle;
                // The angle is negated after the ReverseDirection step, so mirrored copies always
                // turn opposite to the forward ones, e.g. i 1 of Count 6 over 360 gives -60, or
                // +60 when reversed.
                angle = -angle;
            
                var axP2 = new IwAxis2Placement();
                
                axP2.RotateAboutAxisAtPointDegrees(angle, cp.Origin, cp.ZAxis);
                if (OnlyMoveObject)
                {
                    var offset = axP2.TransformPoint(center) -center;
                    var offP=new IwAxis2Placement(offset);
                    brep.Transform(offP);
                }
                else if(angle!=0)
                    brep.Transform(axP2);
                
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
        }
        // The shared post-creation step turns the combined Brep into the body that is stored on
        // the resulting part, and the placement is reset because the copies already sit at their
        // final positions.
        var outBodyBrep = DoPostCreationAndBooleanOperations(outBrep,out var _);
        
        var iObj = ResultingPartBrep;
        
        iObj.BrepExec.Brep = outBodyBrep;
        iObj.NodePlacement=new IwAxis2Placement();
        
        // Cached transforms, dimensions, properties, evaluations and the box are marked invalid so
        // they are recomputed from the new Brep.
        iObj.Invalidate(ValidationTypes.INVALIDROTATION | ValidationTypes.INVALIDLOCALTRANSFORM | ValidationTypes.INVALIDWORLDTRANSFORM | ValidationTypes.INVALIDLENGTH | ValidationTypes.INVALIDWIDTH | ValidationTypes.INVALIDHEIGHT | ValidationTypes.INVALIDPROPERTIES | ValidationTypes.INVALIDAREEVAL | ValidationTypes.INVALIDVOLUMEEVAL | ValidationTypes.INVALIDBOUNDSEVAL);
        iObj.Invalidate( ValidationTypes.INVALIDBOX);
       
        // The source object is hidden and the result and this command are shown, then the viewer
        // is refreshed to show the change.
        OriginalBrepObject.IsNodeVisible = false;
        if (ResultingGraphicObject != null)
            ResultingGraphicObject.IsNodeVisible = true;
        
        IsNodeVisible = true;
        
        GlobalCore.UICallback.RefreshObjectViewer();
        return new(operationTypes: GeomOperationTypes.Finished );
    }
}
