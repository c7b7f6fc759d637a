/*
 * Holds a set of sketch edges picked by id, resolves each id through the sketch's edge lookup, and
 * hands out typed arrays through GetSelectedEdges. The placement queries build on one another.
 * GetSelectionLocalBoundingBox unions the box of each edge curve in sketch-local coordinates,
 * GetSelectionCenter takes the middle of that box and maps it through the node transform, and
 * GetSelectionTransform starts from that point. GetVertices collects the end vertices of the
 * picked edges, listing each vertex once, and the edges surrounding the selection are simply the
 * picked edges.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Attributes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Tracks a set of edges picked on a sketch node
    /// </summary>
    [System.Serializable]
    public class SketchEdgeSelection : AbstractSketchSelection
    {
        internal SketchEdgeSelection(SketchExecutive pExecutive)
            : base(pExecutive, TopologyType.Edges)
        {
        }

        public override int GetMaxUniqueId()
        {
            // Taken from the sketch's edge id mapper, so the range follows edge ids rather than
            // vertex ids.
            return (Sketch.EdgeIdMapper.GetMaxUniqueID());
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            // Ids are looked up among the sketch's edges only, matching the TopologyType.Edges
            // passed to the base constructor.
            return Sketch.GetEdgeFromID(id);
        }

        //Use this method to type cast a edges to the appropriate class
        public IwTArray<IwSketchEdge> GetSelectedEdges()
        {
            return GetSelected<IwSketchEdge>(); ;
        }

        /// <summary>
        /// GetSelectionTransform - gets a location (transform) where the selected topology objects "starts"
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // Called first for its out values, which it sets to 3 and (1,1,1), and for the
            // fallback point: the middle of the bounding box, already in node space.
            IwVector3d center = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);
            IwTArray<IwSketchEdge> selectedEdges = GetSelectedEdges();
            // With exactly one edge, the point moves to the curve at normalized parameter 0.5,
            // which is still in local coordinates and so is mapped again. For a circular arc
            // parameterized by angle, from (1,0,0) through (0,1,0) to (-1,0,0), this gives (0,1,0)
            // instead of the box middle (0,0.5,0).
            if (selectedEdges.Size == 1)
            {
                selectedEdges[0].Curve.EvaluatePointNormalized(0.5, ref center);
                center = nodeTransform.TransformPoint(center);
            }
            IwAxis2Placement theTransform = new IwAxis2Placement(false);
            // The orientation is fixed to the world X and Y axes; only the origin depends on the
            // selection.
            theTransform.SetCanonical(center, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            return theTransform;
        }

        /// <summary>
        /// used to add SketchEdges to the selection set (based on user selection)
        /// </summary>
        public void Add(IwSketchEdge sketchEdgeToAdd)
        {
            Add(sketchEdgeToAdd as IIdentifiable);
        }

        /// <summary>
        ///  Element level - GetVertices
        /// </summary>
        public override IwTArray<IwSketchVertex> GetVertices()
        {
            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            // vertices is filled through uniqueHashArray, so an endpoint shared by two picked
            // edges is listed once.
            IwHashArray<IwSketchVertex> uniqueHashArray = new IwHashArray<IwSketchVertex>(vertices, 20);
            IwTArray<IwSketchEdge> selectedEdges = GetSelectedEdges();
            IwTArray<IwSketchVertex> sketchVertices = new IwTArray<IwSketchVertex>();
            Dictionary<IwSketchVertex, IwSketchVertex> vertMap = new Dictionary<IwSketchVertex, IwSketchVertex>();
            foreach (var edge in selectedEdges)
            {
                // Null entries in the selection are skipped rather than dereferenced.
                if (edge != null)
                {
                    edge.GetSketchVertices(sketchVertices);
                    foreach (var v in sketchVertices)
                    {
                        uniqueHashArray.AddUnique(v);
                    }
                }
            }
            return vertices;

        }

        /// <summary>
        /// GetEdgesSurroundingSelection
        /// </summary>
        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            return GetSelectedEdges();
        }

        /// <summary>
        /// GetTopologyForSelectionGrow
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            new IwTArray<IwSketchEdge>();
            new IwTArray<IwSketchEdge>();
            var theReturn = new IwTArray<IIdentifiable>();
            new IwHashArray<IIdentifiable>(theReturn, 20);
            Dictionary<IwSketchEdge, int> visitedEdges = new Dictionary<IwSketchEdge, int>();

            SketchEdgeSelection edgeSelection = this;
            edgeSelection.GetSelectedEdges();

            IwAssert.Fails();
            return theReturn;
        }

        /// <summary>
        /// GetTopologyForSelectionShrink
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            new IwTArray<IwSketchEdge>();
            new IwTArray<IwSketchEdge>();
            var theReturn = new IwTArray<IIdentifiable>();
            new IwHashArray<IIdentifiable>(theReturn, 20);
            Dictionary<IwSketchEdge, int> visitedEdges = new Dictionary<IwSketchEdge, int>();
            IwAssert.Fails();
            return theReturn;


        }


        /// <summary>
        /// Center of the local bounding box of the selection, transformed by the node transform
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // Evaluate(.5, .5, .5) gives the middle of the box in each axis: a box from (0,0,0) to
            // (2,4,6) gives (1,2,3), which is then mapped into node space.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(.5, .5, .5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            IwTArray<IwSketchEdge> sketchEdges = GetSelectedEdges();
            IwExtent3d box = new IwExtent3d();
            // Init starts an empty extent, so the first union sets its size. With no edges, or
            // only edges without a curve, that empty extent is returned.
            box.Init();
            IwExtent3d edgeBox = new IwExtent3d();
            foreach (var edge in sketchEdges)
            {
                if (edge.Curve != null)
                {
                    // edgeBox is reused for every edge. Each curve is boxed over its full natural
                    // interval and merged into box.
                    edge.Curve.CalculateBoundingBox(edge.Curve.NaturalInterval, ref edgeBox);
                    box.Union(edgeBox, ref box);
                }
            }
            return box;
        }
    }
}
