/*
 * Builds a linear pattern of one Brep. Copies of the source Brep are moved along one or two
 * pattern axes, optionally reversed and mirrored, and combined into one result Brep. User settings
 * are dialog parameters read through GetValue and written through SetValue. The pattern axes and
 * the suppressed (index1, index2) pairs are persisted fields. ExecuteInternal first refreshes the
 * axes from the two external selections, then walks the grid of copies, skipping suppressed ones,
 * and either merges each copy or unions it when copies may overlap. The combined Brep then goes
 * through the inherited post-creation step and is stored on the resulting part, whose node is
 * shown while the source node is hidden.
 */
namespace Teltazo.CommandModes;

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

/// <summary>
/// Grid indices run from 0 to CountDirection1 - 1 and from 0 to CountDirection2 - 1, and mirrored
/// copies use the negated index, so one signed pair names a copy both in its nested tag GUIDs and
/// in the suppression list.
/// </summary>
[Serializable]
[PersistedContract("psiw.commandmodes.linearpatterncmd", 1)]
public class LinearPatternCmd : PatternCmd
{
  [ParamAttribute(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.XDIRECTION_LIST)]
  [DialogDefaultable]
  [field: PersistedField(1)] public bool SelectionList0 { get; set; }
  [ParamAttribute(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.YDIRECTION_LIST)]
  [DialogDefaultable]
  [field: PersistedField(2)] public bool SelectionList1 { get; set; }

  /// <summary>
  /// Spacing between neighbouring copies along Axis1. ExecuteInternal multiplies DistanceInUnits by
  /// the copy index, so copy i sits i times this distance from the source.
  /// </summary>
  [DistanceParam(DistanceUnits.LIN_INCH, TabOrder = 1, Title = "Distance Axis 1", Default = 10, Inc = 1)]
  [DialogDefaultable]
  public Distance DistanceAxis1
  {
    get => GetValue<Distance>("DistanceAxis1");
    set => SetValue("DistanceAxis1", value, true);
  }

  /// <summary>
  /// Only overwritten when a selection yields an axis, so the stored direction stays in use
  /// otherwise. It is scaled by distance and index, so a non-unit vector also stretches the
  /// spacing.
  /// </summary>
  [PersistedField(3)]
  protected IwVector3d Axis1;

  [DistanceParam(DistanceUnits.LIN_INCH, TabOrder = 2, Title = "Distance Axis 2", Default = 10, Inc = 1)]
  [DialogDefaultable]
  public Distance DistanceAxis2
  {
    get => GetValue<Distance>("DistanceAxis2");
    set => SetValue("DistanceAxis2", value, true);
  }

  /// <summary>
  /// Set from the X axis of the first selection's placement, then replaced by the second
  /// selection's Z axis when that selection yields an axis.
  /// </summary>
  [PersistedField(4)]
  protected IwVector3d Axis2;

  /// <summary>
  /// Counts the copy at index 0, which has zero offset and sits on the source, so the default of 2
  /// gives the source position plus one copy. A value of 0 or less makes the main loop produce
  /// nothing.
  /// </summary>
  [Param(Title = "Count Axis 1", TabOrder = 3, Default = 2, Inc = 1)]
  [DialogDefaultable]
  public int CountDirection1
  {
    get => GetValue<int>("CountDirection1");
    set => SetValue("CountDirection1", value, true);
  }

  /// <summary>
  /// The default of 1 produces only j = 0, whose offset is zero, so the pattern stays
  /// one-dimensional.
  /// </summary>
  [Param(Title = "Count Axis 2", TabOrder = 4, Default = 1, Inc = 1)]
  [DialogDefaultable]
  public int CountDirection2
  {
    get => GetValue<int>("CountDirection2");
    set => SetValue("CountDirection2", value, true);
  }

  /// <summary>
  /// Negates the Axis1 offset of every copy. Mirrored copies negate the already reversed offset, so
  /// they still land on the opposite side.
  /// </summary>
  [Param(Title = "Reverse Axis 1 (R)", Default = false)]
  [DialogDefaultable]
  public bool ReverseAxis1
  {
    get => GetValue<bool>("ReverseAxis1");
    set => SetValue("ReverseAxis1", value, true);
  }

  [Param(Title = "Reverse Axis 2 (T)", Default = false)]
  [DialogDefaultable]
  public bool ReverseAxis2
  {
    get => GetValue<bool>("ReverseAxis2");
    set => SetValue("ReverseAxis2", value, true);
  }

  /// <summary>
  /// Adds copies at indices -1 down to -(CountDirection1 - 1) on the opposite side of Axis1. Index
  /// 0 is not repeated.
  /// </summary>
  [Param(Title = "Mirror Axis 1 (X)", Default = false)]
  [DialogDefaultable]
  public bool MirrorAxis1
  {
    get => GetValue<bool>("MirrorAxis1");
    set => SetValue("MirrorAxis1", value, true);
  }

  [Param(Title = "Mirror Axis 2 (Y)", Default = false)]
  [DialogDefaultable]
  public bool MirrorAxis2
  {
    get => GetValue<bool>("MirrorAxis2");
    set => SetValue("MirrorAxis2", value, true);
  }

  /// <summary>
  /// When true, every copy except (0, 0) is joined with a manifold boolean union instead of a plain
  /// merge, so overlapping copies fuse into one body.
  /// </summary>
  [Param(Title = "Objects May Intersect (O)", Default = false)]
  [DialogDefaultable]
  public bool ObjectsMayIntersect
  {
    get => GetValue<bool>("ObjectsMayIntersect");
    set => SetValue("ObjectsMayIntersect", value, true);
  }

  [Param(Title = "Supress Objects Mode (P)", Default = false)]
  [DialogDefaultable]
  public override bool SupressObjectsMode
  {
    get => GetValue<bool>("SupressObjectsMode");
    set => SetValue("SupressObjectsMode", value, true);
  }

  [Param(Title = "Operation:", Default = IwPostCreationOperation.NO_OPERATION)]
  [DialogDefaultable]
  public override IwPostCreationOperation PostCreationOperation
  {
    get => GetValue<IwPostCreationOperation>("PostCreationOperation");
    // Besides storing the value, the setter asks the UI to refresh the object viewer.
    set 
    { 
      SetValue("PostCreationOperation", value, true); 
      GlobalCore.UICallback.RefreshObjectViewer();
    }
  }

  /// <summary>
  /// Parallel arrays: entry k of this array and entry k of m_suppressionIndices2 together name one
  /// suppressed copy. Either index may be negative, which marks a mirrored copy.
  /// </summary>
  [PersistedField(5)]
  private IwTArray<int> m_suppressionIndices1;
  /// <summary>
  /// Created on first access while the field is still null, so callers never receive null.
  /// </summary>
  public IwTArray<int> SuppressionIndices1
  {
    get
    {
      if (m_suppressionIndices1 == null)
      {
        m_suppressionIndices1 = new IwTArray<int>();
      }
      return m_suppressionIndices1;
    }
  }

  [PersistedField(6)]
  private IwTArray<int> m_suppressionIndices2;
  public IwTArray<int> SuppressionIndices2
  {
    get
    {
      if (m_suppressionIndices2 == null)
      {
        m_suppressionIndices2 = new IwTArray<int>();
      }
      return m_suppressionIndices2;
    }
  }

  /// <summary>
  /// Appends to both arrays in one call so they keep the same length. Duplicates are not checked,
  /// and they do no harm because lookup stops at the first match.
  /// </summary>
  public void AddSuppressionIndices(int index1, int index2)
  {
    SuppressionIndices1.Add(index1);
    SuppressionIndices2.Add(index2);
  }

  /// <summary>
  /// Linear scan for a position where both arrays hold the requested pair. For example, (1, -2)
  /// matches only an entry added as AddSuppressionIndices(1, -2), not (1, 2). Returns false when
  /// the list is empty.
  /// </summary>
  public bool IsPatternObjectSuppressed(int index1, int index2)
  {
    for (int i = 0; i < SuppressionIndices1.Size; i++)
    {
      if (SuppressionIndices1[i] == index1 &&
        SuppressionIndices2[i] == index2)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// These static members hide the base versions with new, so the static type used in the call
  /// decides which one runs.
  /// </summary>
  public static new string GetToolTip()
  { return "Create a new Brep linear pattern of the selected Breps."; }

  public static new string GetCommandName()
  { return "Linear Pattern"; }

  /// <summary>
  /// The 24 and 32 resource getters both return the same 32-pixel image path.
  /// </summary>
  public static new string GetURI24Resource()
  {
    return "avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png";
  }

  public static new string GetURI32Resource()
  {
    return "avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png";
  }

  /// <summary>
  /// Captions for the two axis selection lists, with Axis 1 first.
  /// </summary>
  public override IwTArray<string> GetSelectionListNames()
  {
      return new IwTArray<string>()
      {
        "Pattern Axis 1", "Pattern Axis 2"
      };
  }

  public override Uri GetURI()
  {
    return new Uri(GetURI24Resource());
  }

  public override string GetTypeName()
  {
    return GetCommandName();
  }

  /// <summary>
  /// Only delegates to UpdateCommandIfInvalid. The pattern itself is built in ExecuteInternal.
  /// </summary>
  public override void Evaluate()
  {
    UpdateCommandIfInvalid();
  }

  /// <summary>
  /// Returns an error result, leaving the part untouched, when there is no source object or no
  /// source Brep. Otherwise it reports topology, geometry and tag changes.
  /// </summary>
  protected override GeomCommandExecutionResult ExecuteInternal()
  {
    VPGABrepObject brepObject = OriginalBrepObject;
    if (brepObject == null)
    { return new GeomCommandExecutionResult(GeomOperationTypes.NO_TOPOLOGY_CHANGE | GeomOperationTypes.ERROR); }

    //get base Brep
    IwBrep baseBrep = brepObject.Brep;
    if (baseBrep == null)
    { return new GeomCommandExecutionResult(GeomOperationTypes.NO_TOPOLOGY_CHANGE | GeomOperationTypes.ERROR); }

    //create result Brep
    IwBrep resultBrep = new IwBrep();
    // The accumulated Brep takes the source tolerance, so merged copies share the tolerance of the
    // original.
    resultBrep.SetTolerance(baseBrep.Tolerance);

    //get local X and local Y pattern directions
    IwAxis2Placement ax1 = new IwAxis2Placement();
    IwAxis2Placement ax2 = new IwAxis2Placement();

    // Only the first group of each selection is read. A successful read sets both axes, Axis1 from
    // the placement's Z axis and Axis2 from its X axis, so one selection is enough for a two-axis
    // pattern.
    if (ExternalSelection.SelectionGroups.Size > 0)
    {
      IwSelectionGroup sg = ExternalSelection.SelectionGroups.FirstElement;
      if (ExternalSelectionTools.CanGetAxisFromSelectionGoup(this, sg, ref ax1))
      {
        Axis1 = ax1.ZAxis;
        Axis2 = ax1.XAxis;
      }
    }

    // Runs after the first selection, so an axis taken from the second selection replaces the
    // Axis2 set above.
    if (ExternalSelection2.SelectionGroups.Size > 0)
    {
      IwSelectionGroup sg = ExternalSelection2.SelectionGroups.FirstElement;
      if (ExternalSelectionTools.CanGetAxisFromSelectionGoup(this, sg, ref ax2))
      {
        Axis2 = ax2.ZAxis;
      }
    }
    
    IwExtent3d bboxGlobal = new IwExtent3d();
    baseBrep.CalculateBoundingBox(ref bboxGlobal);

    IwPoint3d ptCenter = bboxGlobal.Center();

    // Main grid of copies without mirroring, walked row by row. Example: counts 3 and 2, distances
    // 10 and 5, Axis1 = (1,0,0) and Axis2 = (0,1,0) give offsets (0,0), (0,5), (10,0), (10,5),
    // (20,0) and (20,5). With ReverseAxis1 set, the X parts become 0, -10 and -20.
    for (int i = 0; i < CountDirection1; i++)
    {
      IwVector3d ptTranslationI = i * DistanceAxis1.DistanceInUnits * Axis1;

      if (ReverseAxis1)
      {
        ptTranslationI = -ptTranslationI;
      }

      for (int j = 0; j < CountDirection2; j++)
      {
        IwVector3d ptTranslationJ = j * DistanceAxis2.DistanceInUnits * Axis2;

        if (ReverseAxis2)
        {
          ptTranslationJ = -ptTranslationJ;
        }

        // Negated Axis2 offset for the copy on the opposite side of Axis2. It is used only when
        // MirrorAxis2 is set.
        IwVector3d ptTranslationJRevErsed = -ptTranslationJ;

        if (!IsPatternObjectSuppressed(i,j))
        {
          IwBrep instanceBrep = new IwBrep(baseBrep);
          // Each copy's tag GUIDs are nested under this command's UniqueGUID and its signed grid
          // indices, so each copy's tags come from a different index pair.
          instanceBrep.NestTagGuids(UniqueGUID, i, j);

          IwVector3d ptTranslation = ptTranslationI + ptTranslationJ;

          IwAxis2Placement instanceTransform = new IwAxis2Placement(ptTranslation);
          instanceBrep.Transform(instanceTransform);

          if (ObjectsMayIntersect)
          {
            // The (0,0) copy is merged without a boolean. Every other copy is unioned into the
            // accumulated result, and each union replaces resultBrep with the boolean output.
            if (i == 0 && j == 0)
            {
              resultBrep.MergeBrep(instanceBrep);
              instanceBrep.Dispose();
            }
            else
            {
              const double max_intersect_angle_separation = Math.PI / 9;  //20 deg

              using (IwMerge mBop = new IwMerge(resultBrep, instanceBrep, baseBrep.Tolerance, max_intersect_angle_separation))
              {
                IwBrep newResult;
                mBop.ManifoldBoolean(IwBooleanOperationType.UNION, out newResult);
                resultBrep = newResult;
              }
            }
          }
          else
          {
            resultBrep.MergeBrep(instanceBrep);
            instanceBrep.Dispose();
          }
        }
        
        // The j > 0 test keeps the j = 0 row, whose negated offset is zero, from being added
        // twice. With CountDirection2 = 3, MirrorAxis2 adds rows -1 and -2, giving five rows in
        // all.
        if (!IsPatternObjectSuppressed(i, -j) && MirrorAxis2 && j > 0)
        {
          IwBrep instanceBrep = new IwBrep(baseBrep);
          instanceBrep.NestTagGuids(UniqueGUID, i, -j);

          IwVector3d ptTranslation = ptTranslationI + ptTranslationJRevErsed;

          IwAxis2Placement instanceTransform = new IwAxis2Placement(ptTranslation);
          instanceBrep.Transform(instanceTransform);

          if (ObjectsMayIntersect)
          {
            if (i == 0 && j == 0)
            {
              resultBrep.MergeBrep(instanceBrep);
              instanceBrep.Dispose();
            }
            else
            {
              const double max_intersect_angle_separation = Math.PI / 9;  //20 deg

              using (IwMerge mBop = new IwMerge(resultBrep, instanceBrep, baseBrep.Tolerance, max_intersect_angle_separation))
              {
                IwBrep newResult;
                mBop.ManifoldBoolean(IwBooleanOperationType.UNION, out newResult);
                resultBrep = newResult;
              }
            }
          }
          else
          {
            resultBrep.MergeBrep(instanceBrep);
            instanceBrep.Dispose();
          }
        }
      }
    }

    // Second pass for the negative side of Axis1. It starts at i = 1 because index 0 has zero
    // offset and was already produced above. With both mirrors and counts of 3 and 2, the two
    // passes together give 5 × 3 = 15 copies before suppression.
    if (MirrorAxis1)
    {
      for (int i = 1; i < CountDirection1; i++)
      {
        IwVector3d ptTranslationI = i * DistanceAxis1.DistanceInUnits * Axis1;

        if (ReverseAxis1)
        {
          ptTranslationI = -ptTranslationI;
        }

        // When ReverseAxis1 is set, this negation cancels it, so the mirrored side always lies
        // opposite the main side.
        IwVector3d ptTranslationIRev = -ptTranslationI;

        for (int j = 0; j < CountDirection2; j++)
        {
          IwVector3d ptTranslationJ = j * DistanceAxis2.DistanceInUnits * Axis2;

          if (ReverseAxis2)
          {
            ptTranslationJ = -ptTranslationJ;
          }

          IwVector3d ptTranslationJRevErsed = -ptTranslationJ;

          // Suppression is looked up with the negated i, so a copy here is suppressed apart from
          // its counterpart at +i.
          if (!IsPatternObjectSuppressed(-i, j))
          {
            IwBrep instanceBrep = new IwBrep(baseBrep);
            instanceBrep.NestTagGuids(UniqueGUID, -i, j);

            IwVector3d ptTranslation = ptTranslationIRev + ptTranslationJ;

            IwAxis2Placement instanceTransform = new IwAxis2Placement(ptTranslation);
            instanceBrep.Transform(instanceTransform);

            if (ObjectsMayIntersect)
            {
              if (i == 0)
              {
                resultBrep.MergeBrep(instanceBrep);
                instanceBrep.Dispose();
              }
              else
              {
                const double max_intersect_angle_separation = Math.PI / 9;  //20 deg

                using (IwMerge mBop = new IwMerge(resultBrep, instanceBrep, baseBrep.Tolerance, max_intersect_angle_separation))
                {
                  IwBrep newResult;
                  mBop.ManifoldBoolean(IwBooleanOperationType.UNION, out newResult);
                  resultBrep = newResult;
                }
              }
            }
            else
            {
              resultBrep.MergeBrep(instanceBrep);
              instanceBrep.Dispose();
            }
          }

          if (!IsPatternObjectSuppressed(-i, -j) && MirrorAxis2 && j > 0)
          {
            IwBrep instanceBrep = new IwBrep(baseBrep);
            instanceBrep.NestTagGuids(UniqueGUID, -i, -j);

            IwVector3d ptTranslation = ptTranslationIRev + ptTranslationJRevErsed;

            IwAxis2Placement instanceTransform = new IwAxis2Placement(ptTranslation);
            instanceBrep.Transform(instanceTransform);

            if (ObjectsMayIntersect)
            {
              if (i == 0)
              {
                resultBrep.MergeBrep(instanceBrep);
                instanceBrep.Dispose();
              }
              else
              {
                const double max_intersect_angle_separation = Math.PI / 9;  //20 deg

                using (IwMerge mBop = new IwMerge(resultBrep, instanceBrep, baseBrep.Tolerance, max_intersect_angle_separation))
                {
                  IwBrep newResult;
                  mBop.ManifoldBoolean(IwBooleanOperationType.UNION, out newResult);
                  resultBrep = newResult;
                }
              }
            }
            else
            {
              resultBrep.MergeBrep(instanceBrep);
              instanceBrep.Dispose();
            }
          }

        }
      }
    }

    // The combined Brep passes through the inherited post-creation and boolean step. The part
    // stores the Brep returned here, not resultBrep.
    IwBrep finalResult = DoPostCreationAndBooleanOperations(resultBrep, out VPGABrepObject outObject);

    VPGARealBrepObject brep = ResultingPartBrep;
    // Each run stores a freshly built Brep on the part, so results of earlier runs are not carried
    // over.
    brep.BrepExec.Brep = finalResult;
    brep.NodePlacement = new IwAxis2Placement(false);
    brep.Invalidate(ValidationTypes.INVALIDATE_BODY);
    brep.Invalidate(ValidationTypes.VISIBILITY_FLAGS | ValidationTypes.DATA);

    // The source object is hidden so only the patterned result is shown. The graphic object may be
    // null, and then it is skipped.
    brepObject.IsNodeVisible = false;
    if (ResultingGraphicObject != null)
    {
      ResultingGraphicObject.IsNodeVisible = true;
    }

    IsNodeVisible = true;

    GlobalCore.UICallback.RefreshObjectViewer();

    return new GeomCommandExecutionResult(GeomOperationTypes.TOPOLOGY_CHANGE | GeomOperationTypes.GEOMETRY_CHANGE | GeomOperationTypes.TAG_CHANGE);
  }
}
