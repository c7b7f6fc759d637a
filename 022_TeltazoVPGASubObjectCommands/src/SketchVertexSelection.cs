using Teltazo.SolidsSharp.Attributes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Tracks a set of vertices picked on a sketch node
    /// </summary>
    [System.Serializable]
    public class SketchVertexSelection : AbstractSketchSelection
    {
        internal SketchVertexSelection(SketchExecutive pExecutive)
            : base(pExecutive, TopologyType.Vertices)
        {

        }

        public override int GetMaxUniqueId()
        {
            return Sketch.VertexIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Sketch.GetVertexFromID(id);
        }

        //Use this method to type cast a vertices to the appropriate class
        public IwTArray<IwSketchVertex> GetSelectedVertices()
        {
            return GetSelected<IwSketchVertex>(); ;
        }

        /// <summary>
        /// used to add SketchVertices to the selection set (based on user selection)
        /// </summary>
        public void AddReference(IwSketchVertex vertex)
        {
            Add(vertex as IIdentifiable);
        }

        /// <summary>
        /// GetSelectionTransform - gets a location (transform) where the selected topology objects "starts" 
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d normal = IwVector3d.Zero;
            // With nothing selected a default placement is returned.
            if (GetSelectedVertices().Size == 0)
            {
                return new IwAxis2Placement(false);
            }
            IwTArray<IwFace> faces = new IwTArray<IwFace>();

            normal = new IwVector3d(0, 0, 0);

            // normal is zero at this point, so world Z is always used, which gives
            // MakeUnitOrthoVectors a defined direction.
            if (normal.LengthSquared() < 1e-24)
            {
                normal = new IwVector3d(0, 0, 1);
            }
            IwVector3d vv = default(IwVector3d), uu = default(IwVector3d);
            // vv and uu become the in-plane axes of the placement.
            normal.MakeUnitOrthoVectors(null, ref normal, ref vv, ref uu);

            // Make a transform from the center with a normal pointing in z
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), vv, uu);
        }

        /// <summary>
        /// Element level - Getting the vertices from the selected items
        /// </summary>
        public override IwTArray<IwSketchVertex> GetVertices()
        {
            // For a vertex selection, the element-level vertices are the selected vertices.
            return GetSelectedVertices();
        }

        /// <summary>
        /// GetEdgesSurroundingSelection
        /// </summary>
        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
            IwAssert.Fails();
            return edges;
        }

        /// <summary>
        /// Center of the local bounding box of the selection, transformed by the node transform
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // Uses the middle of the local box of the vertex points, mapped into node space.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(.5, .5, .5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            IwTArray<IwSketchVertex> sketchVertices = GetSelectedVertices();
            IwExtent3d box = new IwExtent3d();
            // The box starts empty so the first point sets it; with no vertices it stays in that
            // state.
            box.Init();
            foreach (var vertex in sketchVertices)
            {
                box.AddPoint3d(vertex.Point);

            }
            return box;
        }

        /// <summary>
        /// GetTopologyForSelectionGrow
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            var theReturn = new IwTArray<IIdentifiable>();
            new IwHashArray<IIdentifiable>(theReturn, 20);
            Dictionary<IwSketchVertex, int> visitedVertices = new Dictionary<IwSketchVertex, int>();
            IwAssert.Fails();
            return theReturn;
        }

        /// <summary>
        /// GetTopologyForSelectionShrink
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> theReturn = new IwTArray<IIdentifiable>();
            new IwHashArray<IIdentifiable>(theReturn, 20);
            Dictionary<IwSketchVertex, int> visitedVertices = new Dictionary<IwSketchVertex, int>();
            IwAssert.Fails();
            return theReturn;

        }

    }
}
