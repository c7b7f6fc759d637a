/*
 * Builds the solid that an extrude cut removes from a sketch profile and hands it to the shared
 * post-creation boolean. GetCutBrep makes the tool body. A blind cut extrudes the profile by a
 * fixed depth, and every other option sweeps the profile through the combined bounding box of the
 * post-creation target and any boolean reference targets. The fillet and world-space methods add
 * ID mapping and fillet post-processing on top of that body, then call
 * DoPostCreationBooleanInFrame with the Cutting operation. Cutting option, depth and flip are
 * stored through GetValue/SetValue keyed by property name, while SelectionList0 and
 * ExtrudeDirection are persisted fields.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes;

// This command cuts an existing brep with a solid swept from a sketch profile.
[Serializable]
[PersistedContract("psiw.commandmodes.extrudecutcmd", 2, MinimumReaderVersion = 2)]
[PersistedRetiredFields(new[] { 3 })]
public class ExtrudeCutCmd : SketchBasedCommands
{
  public override string BooleanResultOperationName => "Extrude Cut";

  // Always reads false and discards writes, so only its Param attribute carries information,
  // naming a selection-list control for boolean targets.
  [Param(Title = "Boolean targets", Default = false, ControlFlags = ParameterControlTypes.SpecialSelectionListBoolean)]
  public bool BooleanTargetsSelectionList { get => false; set { } }

  // Fixed to Cutting; assignments are ignored, so this command never switches to another
  // post-creation operation.
  public override IwPostCreationOperation PostCreationOperation { get => IwPostCreationOperation.Cutting; set { } }

  [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
  [DialogDefaultable]
  [field: PersistedField(1)]
  public bool SelectionList0 { get; set; }

  [Param(Title = "Cutting Option:", Default = IwExtrudeCutOption.CutThroughAll)]
  [DialogDefaultable]
  public IwExtrudeCutOption CuttingOption
  {
    get => GetValue<IwExtrudeCutOption>("CuttingOption");
    set => SetValue("CuttingOption", value, true);
  }
  [DistanceParam(DistanceUnits.Relative, TabOrder = 1, Title = "Cut Depth", Default = 10d, Inc = 1d)]
  [DialogDefaultable]
  public Distance CutDepth
  {
    get => GetValue<Distance>("CutDepth");
    // The incoming distance is passed through IwMath.SnapAndTruncate before it is stored, so reads
    // may differ from the value assigned.
    set => SetValue("CutDepth", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), true);
  }

  [Param(Title = "Flip Side (F)", Default = false)]
  [DialogDefaultable]
  public bool FlipSide
  {
    get => GetValue<bool>("FlipSide");
    set
    {
      // SetValue runs only on an actual change, so assigning the current value does nothing.
      if (FlipSide != value)
        SetValue("FlipSide", value, true);
    }
  }

  public static string GetToolTip() => "Cut a hole in an existing brep by extruding a sketch.";

  public static string GetCommandName() => "Extrude Cut";

  public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Brep/Extrude_Cut_24.png";

  public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Brep/Extrude_Cut_32.png";

  public override string GetTypeName() => GetCommandName();

  public override Uri GetURI() => new(GetURI24Resource());

  // The profile list is at index 0 and boolean targets at index 3, with the two slots between left
  // unnamed.
  public override IwTArray<string> GetSelectionListNames() => new IwTArray<string> { "Cut Profile", "", "", "Boolean targets" };

  [field: PersistedField(2)]
  public IwVector3d ExtrudeDirection { get; set; }

  public ExtrudeCutCmd(GraphNode parent) : base(parent) => CaptureVisiblePostCreationTarget();

  public ExtrudeCutCmd(GraphNode parent, VPGASketchObject inputSketch) : base(parent, inputSketch) => CaptureVisiblePostCreationTarget();

  public override void Invalidate(ValidationTypes flagsToInvalidate) => base.Invalidate(flagsToInvalidate);

  public override void Validate(ValidationTypes flagsToValidate) => base.Validate(flagsToValidate);

  public override bool IsValid(ValidationTypes flagsToTest) => base.IsValid(flagsToTest);

  public IwBrep GetCutBrep()
  {
    if (GetSingleInputObjectOfType(typeof(VPGASketchObject)) is not VPGASketchObject groupObject)
      return null;

    var iwSketch = groupObject.Sketch;
    var iwBrep = new IwBrep();
    var extent = new IwExtent3d();
    iwSketch.CalculateBoundingBox(ref extent);
    extent.DiagonalVector.Length();
    // Tolerance scales with the sketch size as 1e-5 times the bounding-box diagonal, so a diagonal
    // of 100 gives 0.001.
    iwBrep.SetTolerance(1.0E-06 * extent.DiagonalVector.Length() * 10.0, false);
    var iwTagAttribute = new IwTagAttribute(40, UniqueGUID);
    iwBrep.AddAttribute(iwTagAttribute);
    var num = CutDepth.DistanceInUnits;
    // Only the magnitude of the depth is used, so -5 and 5 cut equally deep; the side is chosen by
    // ExtrudeDirection and FlipSide.
    if (num < 0.0)
      num = -num;
    var profileWithOffsetInset = ProcessProfileWithOffsetInset(0, 0);
    var extrudeDirection = ExtrudeDirection;
    // The flipped direction feeds both the blind extrusion and the through-box sweep.
    if (FlipSide)
      extrudeDirection = -ExtrudeDirection;
    if (CuttingOption == IwExtrudeCutOption.BlindCut)
    {
      // A blind cut extrudes the profile by the cut depth and then strips edges and vertices;
      // editing must be enabled before that removal.
      using (var extrudeSketchNmo = new IwExtrudeSketchNMO(profileWithOffsetInset, extrudeDirection, num, 0.0, true))
        extrudeSketchNmo.ExecuteCommand(iwBrep);
      // Editing has to be enabled before edges and vertices can be removed from the extruded body.
      iwBrep.EditingEnabled = true;
      iwBrep.RemoveTopologicalEdgesAndVertices(false);
    }
    else
    {
      // Non-blind options start from a copy of the post-creation target, which may be null.
      var brepAfterBooleanOperations = CopyPostCreationTarget(out _, out var _, groupObject);
      var extent2 = new IwExtent3d();
      var flag = brepAfterBooleanOperations != null;
      if (flag)
        brepAfterBooleanOperations.CalculateBoundingBox(ref extent2);
      // Each reference target's box is merged into extent2; the first box found seeds extent2 when
      // there was no post-creation target.
      foreach (var booleanReferenceTarget in GetBooleanReferenceTargets())
      {
        using var iwBrep1 = AssemblyTransforms.CopyBrep(booleanReferenceTarget, groupObject);
        if (iwBrep1 == null)
          continue;
        
        var extent3 = new IwExtent3d();
        iwBrep1.CalculateBoundingBox(ref extent3);

        if (flag)
        {
          extent2.Union(extent3, ref extent2);
          continue;
        }
        extent2 = extent3;
        flag = true;
      }
      // With neither a target nor a reference target, the empty brep holding only its tolerance
      // and tag is returned.
      if (!flag)
        return iwBrep;
      // The profile is swept parallel along the chosen direction and marked to cut holes, with the
      // sweep length set by the box instead of CutDepth.
      var iwFeatureShapesComplex = new IwFeatureShapeSet(profileWithOffsetInset, groupObject.Sketch.SketchPlane, IwShapeSweepType.Parallel,
        extrudeDirection, 0.0, 0.0)
      {
        m_eFeatureOperation = IwFeatureOperationType.CutHoles
      };
      IwBrep breptoReturn = null;
      var iwFeatureExecutive = new IwFeatureExecutive(brepAfterBooleanOperations, Guid.NewGuid());
      iwFeatureExecutive.AddShapeSet(iwFeatureShapesComplex);
      // Tolerance comes from the target when there is one, otherwise from the sketch-based value.
      // breptoReturn stays null unless the call sets it.
      iwFeatureExecutive.BuildSweepThroughBox(brepAfterBooleanOperations?.Tolerance ?? iwBrep.Tolerance, extent2,
        iwFeatureShapesComplex, false, true, ref breptoReturn);
      // The placeholder brep is disposed and replaced by the swept result.
      iwBrep.Dispose();
      iwBrep = breptoReturn;
    }
    return iwBrep;
  }

  public IwBrep GetBrepAfterFillets()
  {
    var cutBrep = GetCutBrep();
    if (cutBrep == null)
      return null;
    // ID mappers are populated before the fillet pass runs on the cut body.
    cutBrep.PopulateIDMappers(true, true, true);
    PostProcessSweepFillets(cutBrep);

    return cutBrep;
  }

  public override IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
  {
    var brepAfterFillets = GetBrepAfterFillets();
    brepAfterFillets?.PopulateIDMappers(true, true, true);
    return brepAfterFillets;      
  }


  // Live preview shows the raw cut body without fillet processing.
  public override IwBrep GetDynamicBrepInLocalSpace() => GetCutBrep();

  public override IwBrep GetBrepAfterOperationsInWorldSpace(out VPGABrepObject? prevBrepObj)
  {
    prevBrepObj = null;
    // The tool body is built before the sketch check, and a missing sketch discards it by
    // returning null.
    var breptoReturn = GetBrepAfterMirrorAndFIlletInLocalSpace();
    if (GetSingleInputObjectOfType(typeof(VPGASketchObject)) is not VPGASketchObject groupObject) 
      return null;
    
    var result = DoPostCreationBooleanInFrame(breptoReturn, IwPostCreationOperation.Cutting, groupObject, out prevBrepObj);

    GlobalCore.UICallback.RefreshObjectViewer();
    // Unique IDs are generated on the boolean result after the object viewer refresh; a null
    // result skips this.
    result?.IDMappersGenerateUniqueIDs();

    return result;
  }

  public override IwBrep DoPostCreationAndBooleanOperations(IwBrep brep, out VPGABrepObject? previousBrepObj)
  {
    // Unlike the world-space path, no sketch object is passed for the frame.
    var result = DoPostCreationBooleanInFrame(brep, IwPostCreationOperation.Cutting, null, out previousBrepObj);
    GlobalCore.UICallback.RefreshObjectViewer();
    return result;
  }
}
