/*
 * Selects sketch constraints by unique id and resolves them through the sketch's constraint
 * mapper. The local bounding box is computed on the first call and cached. It is the union of each
 * constraint's graphic curves and text points. The selection center is the middle of that box
 * mapped through the node transform, and GetSelectionTransform refines it when only one constraint
 * is selected. Grow and shrink are not supported and assert.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.sketchconstraintselection", 1)]
    [System.Serializable]
    public class SketchConstraintSelection : AbstractSketchSelection
    {
        public SketchConstraintSelection(SketchExecutive pExecutive) : base(pExecutive)
        {
        }

        public override TopologyType SelectionType => TopologyType.Constraint;

        /// <summary>
        /// The upper bound on ids comes from the constraint mapper specifically, matching the ids
        /// that GetObjectFromID resolves.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            return Sketch.ConstraintGuidMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Sketch.GetConstraintFromID(id);
        }

        public IwTArray<IwSketchConstraint> GetSelectedConstraints()
        {
            return GetSelected<IwSketchConstraint>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension,out IwVector3d dimensionVector)
        {
            // Starts from the box center with dimension 3 and vector (1,1,1); the branch below may
            // replace the center and the dimension.
            IwVector3d newCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            var constraintSelected = GetSelectedConstraints();
            // Only a single selected constraint moves the center. If it has graphic curves, the
            // center becomes its first curve's point at normalized parameter 0.5, mapped into node
            // space. A constraint that cannot be moved reports dimension 0.
            if (constraintSelected.Size == 1)
            {
                var constraint = constraintSelected.FirstElement;

                if (constraint.GraphicCurves.Size > 0)
                {
                    constraint.GraphicCurves.FirstElement.EvaluatePointNormalized(0.5, out newCenter);
                    newCenter = nodeTransform.TransformPoint(newCenter);
                }

                if (constraint.IsConstraintMoveable == false)
                {
                    dimension = 0;
                }


            }

            IwAxis2Placement returnValue = new(false);

            // The placement keeps the X and Y axes fixed at (1,0,0) and (0,1,0), so only its
            // origin depends on the selection.
            returnValue.SetCanonical(newCenter, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            return returnValue;
        }


        public void Add(IwSketchConstraint constraintToAdd)
        {
            base.Add(constraintToAdd.UniqueId);
        }

        public override IwTArray<IwSketchVertex> GetVertices()
        {
            return null;
        }

        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            return null;
        }


        /// <summary>
        /// Evaluates the local box at 0.5 on each axis and maps that point through nodeTransform;
        /// all three axes are reported as free.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);

            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(0.5, 0.5, 0.5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // Later calls return the cached box without walking the constraints again.
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            var constraints = GetSelectedConstraints();


            IwExtent3d returnValue = new();
            returnValue.Init();

            // A scratch box is reused for each curve, and its result is merged into returnValue.
            IwExtent3d constraintBox = new();
            foreach (var constraint in constraints)
            {
                foreach (var curve in constraint.GraphicCurves)
                {
                    curve.CalculateBoundingBox(curve.NaturalInterval, ref constraintBox);
                    returnValue.Union(constraintBox, ref returnValue);
                }

                // Text outlines contribute their points one by one, so labels lie inside the box
                // as well as curves.
                foreach (var textShape in constraint.GraphicTextPolyLines)
                {
                    foreach (var point in textShape)
                    {
                        returnValue.AddPoint3d(point);
                    }
                }
            }
            BoundingBoxIsComputed = true;
            SelectionBoundingBox = returnValue;
            return returnValue;

        }

        /// <summary>
        /// Not supported for constraints: asserts, then returns null.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings,double maximumAngle)
        {
            IwAssert.Fails();
            return null;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwAssert.Fails();
            return null;
        }

    }
}
