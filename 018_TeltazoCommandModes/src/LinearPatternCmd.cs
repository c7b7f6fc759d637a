/*
 * Builds a linear pattern of one B-rep operand. Copies are laid out on a grid of CountDirection1
 * by CountDirection2 positions along two axes, can be mirrored to the negative side of either
 * axis, and are gathered into one result B-rep. Spacing, counts and the reverse, mirror and
 * intersect options are parameter-backed properties read through GetValue/SetValue, while the two
 * axes and the suppression list are persisted fields. ExecuteInternal reads the axes from the two
 * selection lists, moves each unsuppressed copy by its offset, tags it with its grid indices, and
 * either combines it into the result or unions it. The result goes through the post-creation
 * operations and is written into ResultingPartBrep, after which the operand is hidden and the
 * result shown.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.linearpatterncmd", 1)]
public class LinearPatternCmd : PatternCmd
{
   /// <summary>
   /// Creates the command with only its history parent; no operand is given and no second selection
   /// list is created here.
   /// </summary>
   public LinearPatternCmd(PartHistoryContainer parent) : base(parent)
   {
   }

   public LinearPatternCmd(PartHistoryContainer parent, AbsGeometricObject brepObj) : base(parent, brepObj)
   {
      // The second axis is picked into its own list.
      ExternalSelection2 = new ExternalSelectionsList();
   }

   #region Public Members
   #region Type Properties    (C# Properties for the IW Command Type)
   [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
   [DialogDefaultable]
   [field: PersistedField(1)]
   public bool SelectionList0 { get; set; }
   [Param(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
   [DialogDefaultable]
   [field: PersistedField(2)]
   public bool SelectionList1 { get; set; }

   /// <summary>
   /// Spacing between neighbouring copies along Axis1, read through DistanceInUnits. The copy at
   /// index ii is offset by ii times this value, so a spacing of 10 with three copies gives offsets
   /// 0, 10 and 20.
   /// </summary>
   [DistanceParam(DistanceUnits.Relative, TabOrder = 1, Title = "Distance Axis 1", Default = 10d, Inc = 1d)]
   [DialogDefaultable]
   public Distance DistanceAxis1
   {
      get => GetValue<Distance>("DistanceAxis1");
      set => SetValue("DistanceAxis1", value, true);
   }

   /// <summary>
   /// Spacing along Axis2; the copy at index jj is offset by jj times this value.
   /// </summary>
   [DistanceParam(DistanceUnits.Relative, TabOrder = 2, Title = "Distance Axis 2", Default = 10d, Inc = 1d)]
   [DialogDefaultable]
   public Distance DistanceAxis2
   {
      get => GetValue<Distance>("DistanceAxis2");
      set => SetValue("DistanceAxis2", value, true);
   }

   /// <summary>
   /// Number of positions along Axis1, counting the operand's own position at index 0, so the
   /// default of 2 gives the operand plus one copy. A value of 0 or less leaves the grid empty,
   /// because both the main loop and the mirror loop use it as their bound.
   /// </summary>
   [Param(Title = "Count Axis 1", TabOrder = 3, Default = 2, Inc = 1)]
   [DialogDefaultable]
   public int CountDirection1
   {
      get => GetValue<int>("CountDirection1");
      set => SetValue("CountDirection1", value, true);
   }

   /// <summary>
   /// Number of positions along Axis2, counting index 0; the default of 1 keeps the pattern a
   /// single row along Axis1.
   /// </summary>
   [Param(Title = "Count Axis 2", TabOrder = 4, Default = 1, Inc = 1)]
   [DialogDefaultable]
   public int CountDirection2
   {
      get => GetValue<int>("CountDirection2");
      set => SetValue("CountDirection2", value, true);
   }

   /// <summary>
   /// When set, every Axis1 offset is negated, so the copies run the other way. Mirrored copies
   /// negate the reversed offset, so they also change sides.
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
   /// When set, ExecuteInternal adds copies at minus ii times the Axis1 spacing for ii from 1 up.
   /// These copies are tagged with a negative first index.
   /// </summary>
   [Param(Title = "Mirror Axis 1 (X)", Default = false)]
   [DialogDefaultable]
   public bool MirrorAxis1
   {
      get => GetValue<bool>("MirrorAxis1");
      set => SetValue("MirrorAxis1", value, true);
   }

   /// <summary>
   /// When set, adds copies at minus jj times the Axis2 spacing for jj above 0, tagged with a
   /// negative second index. This also applies to the Axis1 mirror copies when MirrorAxis1 is on.
   /// </summary>
   [Param(Title = "Mirror Axis 2 (Y)", Default = false)]
   [DialogDefaultable]
   public bool MirrorAxis2
   {
      get => GetValue<bool>("MirrorAxis2");
      set => SetValue("MirrorAxis2", value, true);
   }

   /// <summary>
   /// Chooses how copies join the result. When set, every copy after the first is unioned with a
   /// manifold boolean, so overlapping copies fuse. Otherwise the copies are only combined into one
   /// B-rep, with no intersection computed.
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

   [Param(Title = "Operation:", Default = IwPostCreationOperation.NoOperations)]
   [DialogDefaultable]
   public override IwPostCreationOperation PostCreationOperation
   {
      get => GetValue<IwPostCreationOperation>("PostCreationOperation");
      // Stores the value, then asks the UI to refresh the object viewer so the chosen operation
      // shows there.
      set { SetValue("PostCreationOperation", value, true); GlobalCore.UICallback.RefreshObjectViewer(); }
   }
   /// <summary>
   /// Created on first read because the persisted backing field starts as null. Entry k pairs with
   /// entry k of SuppressionIndices2, and together they name one suppressed grid position.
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
   /// Appends to both arrays together so they stay the same length. Duplicates are not checked, and
   /// a duplicate does not change the lookup. Negative indices address mirrored copies: (2, -1) is
   /// the Axis2 mirror of (2, 1).
   /// </summary>
   public void AddSuppressionIndices(int index1, int index2)
   {
      SuppressionIndices1.Add(index1);
      SuppressionIndices2.Add(index2);
   }
   /// <summary>
   /// Linear scan for a matching pair at the same position in both arrays. The loop bound comes
   /// from the first array only, so both arrays must be filled together, as AddSuppressionIndices
   /// does.
   /// </summary>
   public bool IsPatternObjectSuppressed(int index1, int index2)
   {
      for (int ii = 0; ii < SuppressionIndices1.Size; ii++)
      {
         if (SuppressionIndices1[ii] == index1 && SuppressionIndices2[ii] == index2)
         {
            return true;
         }
      }
      return false;
   }
   #endregion

   #region Type Static Members
   public static string GetToolTip()
   {
      return "Create a new Brep linear pattern of the selected Breps.";
   }
   public static string GetCommandName()
   {
      return "Linear Pattern";
   }
   public static string GetURI24Resource()
   {
      return "avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png";
   }
   public static string GetURI32Resource()
   {
      return ("avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png");
   }
   #endregion

   #region CommandWithParameters Methods
   /// <summary>
   /// One name for each of the two axis selection lists that ExecuteInternal reads.
   /// </summary>
   public override IwTArray<string> GetSelectionListNames()
   {
      return new IwTArray<string> { "Pattern Axis 1", "Pattern Axis 2" };
   }
   public override Uri GetURI()
   {
      return new Uri(LinearPatternCmd.GetURI24Resource());
   }
   public override String GetTypeName()
   {
      return GetCommandName();
   }
   public override void Evaluate()
   {
      UpdateCommandIfInvalid();
   }
   #endregion
   #endregion
   #region Protected Static Members
   #endregion

   #region Protected & Private Members
   #region Protected & Private Type Members
   /// <summary>
   /// Persisted so that the axes found in an earlier run stay in use when a selection list is empty
   /// or yields no axis.
   /// </summary>
   [PersistedField(3)]
   protected IwVector3d Axis1 = default;
   [PersistedField(4)]
   protected IwVector3d Axis2 = default;
   /// <summary>
   /// Parallel to m_suppressionIndices2. It stays null until first read through
   /// SuppressionIndices1.
   /// </summary>
   [PersistedField(5)]
   IwTArray<int> m_suppressionIndices1 = null;
   [PersistedField(6)]
   IwTArray<int> m_suppressionIndices2 = null;
   #endregion

   #region Protected and Private Instance Methods
   /// <summary>
   /// Returns an error result when there is no operand or the operand cannot be copied. Otherwise
   /// the pattern is built from a private copy of the operand, which the using declaration disposes
   /// when the method returns.
   /// </summary>
   protected override GeomCommandExecutionResult ExecuteInternal()
   {
      AbsGeometricObject brepOperand = OriginalBrepOperand;

      if (brepOperand == null)
      {
         return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.Error);
      }

      using IwBrep unitBrep = AssemblyTransforms.CopyBrep(brepOperand, null);

      if (unitBrep == null)
      {
         return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.Error);
      }
      // The result starts empty and takes the operand's tolerance, so all merged copies share one
      // tolerance.
      IwBrep result = new IwBrep();
      result.SetTolerance(unitBrep.Tolerance, false);

      IwAxis2Placement selectionAxis = new IwAxis2Placement();
      IwAxis2Placement selectionAxis2 = new IwAxis2Placement();
      // A single pick on the first list sets both axes: its Z axis becomes Axis1 and its X axis
      // becomes Axis2. This lets a two-direction pattern work from one pick.
      if (ExternalSelection.SelectionGroups.Size > 0)
      {
         IwSelectionGroup firstSelectionGroup = ExternalSelection.SelectionGroups.FirstElement;

         if (ExternalSelectionTools.CanGetAxisFromSelectionGoup(this, firstSelectionGroup, out selectionAxis))
         {
            Axis1 = selectionAxis.ZAxis;
            Axis2 = selectionAxis.XAxis;
         }
      }

      // A pick on the second list replaces Axis2 with that placement's Z axis.
      if (ExternalSelection2.SelectionGroups.Size > 0)
      {
         IwSelectionGroup secondSelectionGroup = ExternalSelection2.SelectionGroups.FirstElement;

         if (ExternalSelectionTools.CanGetAxisFromSelectionGoup(this, secondSelectionGroup, out selectionAxis2))
         {
            Axis2 = selectionAxis2.ZAxis;
         }
      }

      IwExtent3d newExtents = new IwExtent3d();
      unitBrep.CalculateBoundingBox(ref newExtents);
      newExtents.Center();

      // Main grid. Both ii and jj start at 0, so the (0, 0) copy sits on the operand itself.
      // Example: counts 3 and 2 with spacings 10 and 5 give offsets ii*10 along Axis1 plus jj*5
      // along Axis2, for six copies.
      for (int ii = 0; ii < CountDirection1; ii++)
      {
         IwVector3d newVector = ii * DistanceAxis1.DistanceInUnits * Axis1;
         if (ReverseAxis1)
         {
            newVector = -newVector;
         }

         for (int jj = 0; jj < CountDirection2; jj++)
         {
            IwVector3d newVector2 = jj * DistanceAxis2.DistanceInUnits * Axis2;

            if (ReverseAxis2)
            {
               newVector2 = -newVector2;
            }

            // Kept for the Axis2 mirror copy below, which uses the opposite Axis2 offset.
            IwVector3d negZVector2 = -newVector2;

            // A suppressed position is skipped, but the mirror check below still runs because it
            // has its own index pair.
            if (!IsPatternObjectSuppressed(ii, jj))
            {
               IwBrep newBrep = new IwBrep(unitBrep);

               // Tags the copy with this command's GUID and the same index pair that the
               // suppression lookup uses.
               newBrep.NestTagGuids(UniqueGUID, ii, jj);

               IwVector3d newVector3 = newVector + newVector2;
               // The placement is built from the summed offset alone.
               IwAxis2Placement newPlacement = new IwAxis2Placement(newVector3);

               newBrep.Transform(newPlacement);
               if (ObjectsMayIntersect)
               {
                  // The (0, 0) copy is appended without a boolean. Every other copy is unioned
                  // into the running result, which ManifoldBoolean replaces through its out
                  // parameter.
                  if (ii == 0 && jj == 0)
                  {
                     result.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                     newBrep.Dispose();
                  }
                  else
                  {
                     // Angular tolerance for the merge: 20 degrees in radians, about 0.349. The
                     // distance tolerance is the operand's.
                     double mergeTolerance = (20d / 180d) * Math.PI;
                     using (IwMerge newMergeObject = new IwMerge(result, newBrep, unitBrep.Tolerance, mergeTolerance))
                     {
                        newMergeObject.ManifoldBoolean(IwBooleanOperationType.Union, out result);
                     }
                  }
               }
               else
               {
                  result.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                  newBrep.Dispose();
               }
            }

            // Axis2 mirror copy at newVector minus the Axis2 offset. It is placed only for jj
            // above 0, so row 0 is not placed twice. Example: jj = 2 with spacing 5 gives -10
            // along Axis2, tagged (ii, -2).
            if (!IsPatternObjectSuppressed(ii, -jj) && MirrorAxis2 && jj > 0)
            {
               IwBrep newBrep2 = new IwBrep(unitBrep);
               newBrep2.NestTagGuids(UniqueGUID, ii, -jj);

               IwVector3d newVector4 = newVector + negZVector2;
               IwAxis2Placement newPlacement2 = new IwAxis2Placement(newVector4);

               newBrep2.Transform(newPlacement2);
               if (ObjectsMayIntersect)
               {
                  if (ii == 0 && jj == 0)
                  {
                     result.MergeBrep(newBrep2, IwMergeOperationType.CombineOnly, 0, false);
                     newBrep2.Dispose();
                  }
                  else
                  {
                     double mergeTolerance = (20d / 180d) * Math.PI;
                     using (IwMerge newMergeObject = new IwMerge(result, newBrep2, unitBrep.Tolerance, mergeTolerance))
                     {
                        newMergeObject.ManifoldBoolean(IwBooleanOperationType.Union, out result);
                     }
                  }
               }
               else
               {
                  result.MergeBrep(newBrep2, IwMergeOperationType.CombineOnly, 0, false);
                  newBrep2.Dispose();
               }
            }
         }
      }

      // Axis1 mirror pass. ii starts at 1 so column 0 is not repeated, and each copy sits at minus
      // the Axis1 offset and is tagged with -ii.
      if (MirrorAxis1)
      {
         for (int ii = 1; ii < CountDirection1; ii++)
         {
            IwVector3d newVector = ii * DistanceAxis1.DistanceInUnits * Axis1;
            if (ReverseAxis1)
            {
               newVector = -newVector;
            }

            IwVector3d negZVector = -newVector;

            for (int jj = 0; jj < CountDirection2; jj++)
            {
               IwVector3d newVector2 = jj * DistanceAxis2.DistanceInUnits * Axis2;

               if (ReverseAxis2)
               {
                  newVector2 = -newVector2;
               }
               IwVector3d negZVector2 = -newVector2;
               // Mirrored copies are looked up with a negative Axis1 index, so suppressing (2, 0)
               // does not hide its mirror (-2, 0).
               if (!IsPatternObjectSuppressed(-ii, jj))
               {
                  IwBrep newBrep = new IwBrep(unitBrep);
                  newBrep.NestTagGuids(UniqueGUID, -ii, jj);

                  IwVector3d newVector3 = negZVector + newVector2;
                  IwAxis2Placement newPlacement = new IwAxis2Placement(newVector3);

                  newBrep.Transform(newPlacement);
                  if (ObjectsMayIntersect)
                  {
                     if (ii == 0)
                     {
                        result.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                        newBrep.Dispose();
                     }
                     else
                     {
                        double mergeTolerance = (20d / 180d) * Math.PI;
                        using (IwMerge newMergeObject = new IwMerge(result, newBrep, unitBrep.Tolerance, mergeTolerance))
                        {
                           newMergeObject.ManifoldBoolean(IwBooleanOperationType.Union, out result);
                        }
                     }
                  }
                  else
                  {
                     result.MergeBrep(newBrep, IwMergeOperationType.CombineOnly, 0, false);
                     newBrep.Dispose();
                  }
               }
               // With both mirrors on, this fills the quadrant opposite the main grid: both
               // offsets are negated and the copy is tagged (-ii, -jj).
               if (!IsPatternObjectSuppressed(-ii, -jj) && MirrorAxis2 && jj > 0)
               {
                  IwBrep newBrep2 = new IwBrep(unitBrep);
                  newBrep2.NestTagGuids(UniqueGUID, -ii, -jj);
                  IwVector3d newVector4 = negZVector + negZVector2;
                  IwAxis2Placement newPlacement2 = new IwAxis2Placement(newVector4);

                  newBrep2.Transform(newPlacement2);
                  if (ObjectsMayIntersect)
                  {
                     if (ii == 0)
                     {
                        result.MergeBrep(newBrep2, IwMergeOperationType.CombineOnly, 0, false);
                        newBrep2.Dispose();
                     }
                     else
                     {
                        double mergeTolerance = (20d / 180d) * Math.PI;
                        using (IwMerge newMergeObject = new IwMerge(result, newBrep2, unitBrep.Tolerance, mergeTolerance))
                        {
                           newMergeObject.ManifoldBoolean(IwBooleanOperationType.Union, out result);
                        }
                     }
                  }
                  else
                  {
                     result.MergeBrep(newBrep2, IwMergeOperationType.CombineOnly, 0, false);
                     newBrep2.Dispose();
                  }
               }
            }
         }
      }

      // Applies the post-creation operation to the gathered copies. The returned B-rep then
      // replaces the part's B-rep while its materials are kept, after its appearance is copied
      // from the operand.
      IwBrep newPattern = DoPostCreationAndBooleanOperations(result, out VPGABrepObject newPatternObject);
      VPGARealBrepObject newResultingPartBrep = ResultingPartBrep;
      newResultingPartBrep.CopyBooleanAppearanceFrom(brepOperand);
      newResultingPartBrep.SetBrepPreservingMaterials(newPattern);

      // The world transform is reset to identity, so the stored B-rep geometry is used as it
      // stands.
      newResultingPartBrep.SetWorldTransformMatrix(AssemblyTransforms.Identity);

      // Marks the part's geometry and sub-object selection invalid so both are rebuilt from the
      // new B-rep.
      newResultingPartBrep.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
      newResultingPartBrep.Invalidate(ValidationTypes.SubObjectSelection);

      // The operand is hidden and the pattern is shown in its place. The viewer refresh then shows
      // the new state.
      brepOperand.IsNodeVisible = false;
      if (ResultingGraphicObject != null)
      {
         ResultingGraphicObject.IsNodeVisible = true;
      }

      IsNodeVisible = true;
      GlobalCore.UICallback.RefreshObjectViewer();

      // Success result, carrying no operation type.
      return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.None);
   }
   #endregion
   #region Protected and Private Static Methods
   #endregion
   #endregion
}
