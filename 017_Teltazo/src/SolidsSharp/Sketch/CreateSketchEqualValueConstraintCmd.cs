/*
 * Forces the selected sketch dimensions to share one value and joins them in a single EqualValue
 * constraint group. The sketch is first saved to the undo stream. The selected dimensions' GUIDs
 * are then recorded in DimensionIds, and each dimension's existing EqualValue constraints are
 * scanned. If none exists, all dimensions take the first one's values and a new EqualValue
 * constraint is built over them. Otherwise they take the first one's values and are linked into
 * the constraint found first. The collected ids go to FinishExecuteInternal with object topology.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchequalvalueconstraintcmd", 1)]
    public class CreateSketchEqualValueConstraintCmd : AbstractNonInteractiveSketchingCmd
    {
        #region Implementation

        /// <summary>
        /// Persisted list of the dimension GUIDs the command works on. It is cleared and refilled
        /// from the selection on every execution, so a replay uses the selection at that moment.
        /// </summary>
        [PersistedField(1)]
        IwTArray<Guid> m_dimensionIds = new IwTArray<Guid>();

        public static string GetToolTip()
        {
            return "Make two angles equal";
        }

        public static string GetCommandName()
        {
            return "Equal Dim";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/equal_dimension_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/equal_dimension_32.png";
        }
        #endregion

        #region Overriden Members

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        #endregion

        #region Properties

        public IwTArray<Guid> DimensionIds
        {
            get { return m_dimensionIds; }
        }


        #endregion

        #region Constructors

        public CreateSketchEqualValueConstraintCmd()
            : base(null)
        {
        }

        public CreateSketchEqualValueConstraintCmd(SketchExecutive executive)
            : base(executive)
        {
        }
        #endregion

        #region Overriden Methods

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sk = SketchExec.Sketch;

            //First save and write to the Undo stream	
            WriteSketchToUndoStream(sk);

            // Clearing first keeps GUIDs from an earlier execution from mixing with the current
            // selection.
            DimensionIds.ReSet();
            var selectedDimensions = SketchExec.GetDimensionsFromSelection();
            foreach (var dimension in selectedDimensions)
            {
                DimensionIds.Add(dimension.UniqueGUID);
            }

            var newConstraintIds = new IwTArray<int>();
            // existing holds the first EqualValue constraint found on any selected dimension,
            // and every selected dimension then joins that group.
            IwConstraintOrDimensionAbstract existing = null;
            var dimensionsToLink = new IwTArray<IwSketchDimension>();
            foreach (var dimensionId in DimensionIds)
            {
                // Each GUID is turned back into the live dimension object of this sketch before
                // its constraints are inspected.
                IwSketchDimension sketchDimension = sk.GetDimensionFromGuid(dimensionId);

                // unlink any existing dimension linear constraints to this sketchdim
                foreach (var constraint in sketchDimension.Constraints)
                {
                    if (constraint.ConstraintType == IwConstraintType.EqualValue)
                    {
                        if (existing == null)
                        {
                            existing = constraint;
                        }
                        else
                        {
                            // Any further EqualValue constraints are detached from this
                            // dimension. A constraint left linking fewer than two objects ties
                            // nothing together, so it is disposed.
                            constraint.UnlinkObjects(sketchDimension);
                            if (constraint.Constraints.Size < 2) constraint.Dispose();
                        }
                    }

                }

                // AddUnique keeps a dimension from being linked or resized twice when it appears
                // more than once in DimensionIds.
                dimensionsToLink.AddUnique(sketchDimension);
            }

            // No selected dimension carried an EqualValue constraint, so a fresh group is made.
            if (existing == null)
            {
                // The first dimension is the value source. With values 10, 25 and 40 all three
                // become 10. Value2 and ValueIsConstant are copied the same way, and the first
                // dimension simply keeps its own values.
                var firstDim = dimensionsToLink.FirstElement;
                // set the size of all dims to first
                for (int i = 0; i < dimensionsToLink.Size; i++)
                {
                    var dim = dimensionsToLink[i];
                    dim.Value = firstDim.Value;
                    dim.Value2 = firstDim.Value2;
                    dim.ValueIsConstant = firstDim.ValueIsConstant;
                }
                IwSketchConstraint newDimConstraint = new IwSketchConstraint(IwConstraintType.EqualValue, sk, dimensionsToLink);

                newConstraintIds.Add(newDimConstraint.UniqueId);
            }
            else
            {
                // Reusing the first EqualValue constraint found keeps the selection in one group
                // instead of starting another.
                IwSketchDimension firstDim = dimensionsToLink.FirstElement;
                // In this branch the id recorded for FinishExecuteInternal is the first
                // dimension's UniqueId, since no constraint is created.
                newConstraintIds.Add(firstDim.UniqueId);
                foreach (var dim in dimensionsToLink)
                {
                    dim.Value = firstDim.Value;
                    dim.Value2 = firstDim.Value2;
                    dim.ValueIsConstant = firstDim.ValueIsConstant;
                    // Values are copied before linking, so every dimension already holds the first
                    // dimension's value when it joins the existing group.
                    existing.LinkToToOtherObject(dim);
                }
            }

            return FinishExecuteInternal(newConstraintIds, TopologyType.Object);

        }

        /// <summary>
        /// Returns false, so this command reports that it cannot be updated in place.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return false;
        }
        #endregion

    }
}
