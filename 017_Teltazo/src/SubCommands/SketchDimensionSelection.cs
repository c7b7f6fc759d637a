/*
 * Selects sketch dimensions by unique id through the sketch's dimension mapper and computes a
 * placement and a bounding box from their graphics. The box is cached once built. It merges every
 * non-null graphic curve and every text polyline point. GetSelectionCenter maps the middle of the
 * box into node space. GetSelectionTransform moves that center onto the dimension's first curve
 * when exactly one dimension is selected. Grow and shrink assert.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.sketchdimensionselection", 1)]
    [System.Serializable]
    public class SketchDimensionSelection : AbstractSketchSelection
    {
        public SketchDimensionSelection(SketchExecutive pExecutive) : base(pExecutive)
        {

        }

        public override TopologyType SelectionType => TopologyType.Dimension;


        /// <summary>
        /// Ids are bounded by the dimension mapper, the same one behind GetDimensionFromID below.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            return Sketch.DimensionGuidMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Sketch.GetDimensionFromID(id);
        }

        public IwTArray<IwSketchDimension> GetSelectedDimensions()
        {
            return GetSelected<IwSketchDimension>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // Defaults come from the box center: dimension 3 and vector (1,1,1).
            IwVector3d newCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            var constraintSelected = GetSelectedDimensions();
            // With exactly one dimension selected, the center moves to the midpoint (normalized
            // parameter 0.5) of its first graphic curve, mapped into node space; with none or
            // several, the box center stays.
            if (constraintSelected.Size == 1)
            {
                var constraint = constraintSelected.FirstElement;

               if(constraint.GraphicCurves.Size > 0)
                {
                    constraint.GraphicCurves.FirstElement.EvaluatePointNormalized(0.5, out newCenter);
                    newCenter = nodeTransform.TransformPoint(newCenter);
                }
                
                // A dimension that cannot be moved reports dimension 0 in place of 3.
                if(constraint.IsConstraintMoveable == false)
                {
                    dimension = 0;
                }


            }

            IwAxis2Placement returnValue = new(false);

            // The axes are always (1,0,0) and (0,1,0); nodeTransform affects only the origin.
            returnValue.SetCanonical(newCenter, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            return returnValue;
        }

        /// <summary>
        /// Adds the dimension's UniqueId as it stands; unlike the object-based CreateSelection,
        /// nothing generates an id when it is 0.
        /// </summary>
        public void Add(IwSketchDimension constraintToAdd)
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
        /// Evaluates the local box at 0.5 on each axis and maps that point through nodeTransform.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);

            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(0.5, 0.5, 0.5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // Once computed, the box is served from the cache.
            if(BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            var constraints = GetSelectedDimensions();


            IwExtent3d returnValue = new();
            returnValue.Init();

            IwExtent3d constraintBox = new();
            foreach(var constraint in constraints)
            {
                foreach (var curve in constraint.GraphicCurves)
                {
                    // Null entries in GraphicCurves are skipped here.
                    if (curve != null)
                    {
                        curve.CalculateBoundingBox(curve.NaturalInterval, ref constraintBox);
                        returnValue.Union(constraintBox, ref returnValue);
                    }
                }

                // Every text polyline point is added so that the label text lies inside the box.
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
        /// Not supported for dimensions: asserts, then returns null.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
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
