/*
 * Selects sketch primitives by unique id through the sketch's primitive mapper. The cached local
 * bounding box merges only each primitive's graphic curves. GetSelectionCenter maps the middle of
 * that box into node space. GetSelectionTransform moves the center to the first curve's midpoint
 * when exactly one primitive is selected. Unlike constraints and dimensions, no movability check
 * lowers the reported dimension from 3. Grow and shrink assert.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.sketchprimitiveselection", 1)]
    [System.Serializable]
    public class SketchPrimitiveSelection : AbstractSketchSelection
    {
        public SketchPrimitiveSelection(SketchExecutive pExecutive) : base(pExecutive)
        {

        }

        public override TopologyType SelectionType => TopologyType.Primitive;


        /// <summary>
        /// Ids are bounded by the primitive mapper, which also backs GetPrimitiveFromID.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            return Sketch.PrimitiveGuidMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Sketch.GetPrimitiveFromID(id);
        }

        public IwTArray<IwSketchPrimitive> GetSelectedPrimitives()
        {
            return GetSelected<IwSketchPrimitive>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // The bounding-box center and dimension 3 are kept unless the single-primitive case
            // below moves the center.
            IwVector3d newCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            var primitiveSelected = GetSelectedPrimitives();
            // Only one selected primitive with at least one graphic curve moves the center, to
            // that curve's point at normalized parameter 0.5 in node space.
            if (primitiveSelected.Size == 1)
            {
                var primitive = primitiveSelected.FirstElement;

                if(primitive.GraphicCurves.Size > 0)
                {
                    primitive.GraphicCurves.FirstElement.EvaluatePointNormalized(0.5, out newCenter);
                    newCenter = nodeTransform.TransformPoint(newCenter);
                }
               

            }

            IwAxis2Placement returnValue = new(false);

            // The axes stay at (1,0,0) and (0,1,0) whatever the primitive's orientation.
            returnValue.SetCanonical(newCenter, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            return returnValue;
        }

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
            // Returns the cached box once it has been computed.
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            var primitives = GetSelectedPrimitives();
            
            IwExtent3d returnValue = new();
            returnValue.Init();

            IwExtent3d constraintBox = new();
            foreach (var primitive in primitives)
            {
                // Only curve geometry sizes the box; text polylines are not considered for
                // primitives.
                foreach (var curve in primitive.GraphicCurves)
                {
                    curve.CalculateBoundingBox(curve.NaturalInterval, ref constraintBox);
                    returnValue.Union(constraintBox, ref returnValue);
                }
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = returnValue;
            return returnValue;

        }

        /// <summary>
        /// Not supported for primitives: asserts, then returns null.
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
