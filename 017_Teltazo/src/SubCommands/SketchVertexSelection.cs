/*
 * Handles a selection of sketch vertices, resolved through the sketch's vertex lookup. The
 * bounding box spans the vertex points and is cached in the inherited BoundingBoxIsComputed and
 * SelectionBoundingBox state. The center depends on the count: the point itself for one vertex,
 * the midpoint with a direction for two, and the box middle otherwise. GetSelectionTransform
 * returns an identity placement for an empty selection and otherwise builds a frame at that
 * center. The surrounding-edge, grow and shrink queries assert through IwAssert.Fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Sketch;

using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [PersistedContract("syvonia.subcommands.sketchvertexselection", 1)]
    [Serializable]
    public class SketchVertexSelection : AbstractSketchSelection
    {

        public SketchVertexSelection(SketchExecutive pExecutive) : base(pExecutive)
        {

        }

        #region Public Methods

        public override TopologyType SelectionType => TopologyType.Vertex;

        public override int GetMaxUniqueId()
        {
            return Sketch.VertexGuidMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable? GetObjectFromID(int id)
        {
            return Sketch.GetVertexFromID(id);
        }

        public IwTArray<IwSketchVertex> GetSelectedVertices()
        {
            return GetSelected<IwSketchVertex>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);

            IwVector3d selectionCenter = IwVector3d.Zero;
            // An empty selection returns the identity placement with dimension 3 and a (1,1,1)
            // vector.
            if (GetSelectedVertices().Size == 0)
            {
                return new IwAxis2Placement(false);// identity axis2
            }
            IwTArray<IwFace> topLevel_selectedFaces = new IwTArray<IwFace>();

            selectionCenter = new IwVector3d(0.0, 0.0, 0.0);
            // The zero vector always fails this length check, so the normal used for the axes is
            // always (0,0,1).
            if (selectionCenter.LengthSquared() < 1e-24)
            {
                selectionCenter = new IwVector3d(0, 0, 1);
            }

            IwVector3d vtX = default;
            IwVector3d vtY = default;
            // Derives from that normal the two unit vectors that become the frame's X and Y; the
            // exact choice is left to MakeUnitOrthoVectors.
            selectionCenter.MakeUnitOrthoVectors(null, out selectionCenter, out vtX, out vtY);

            // Origin, dimension and dimensionVector all come from GetSelectionCenter, which
            // overwrites the defaults set above.
            IwAxis2Placement transform = new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), vtX, vtY);
            return transform;
        }
        #endregion

        #region Private Members

        public override IwTArray<IwSketchVertex> GetVertices()
        {
            return GetSelectedVertices();
        }

        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwSketchEdge> edgesSurrounding = new IwTArray<IwSketchEdge>();
            IwAssert.Fails();
            return edgesSurrounding;
        }

        /// <summary>
        /// Vertex-count cases are decided here, so for vertices GetSelectionCenter alone reports
        /// the final dimension and direction.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);

            IwTArray<IwSketchVertex> vertices = GetVertices();
            if(vertices.Size == 1)
            {
                dimension = 0;
                return nodeTransform.TransformPoint(vertices[0].Point);
            }
            else if(vertices.Size == 2)
            {
                dimension = 1;
                IwVector3d v0 = vertices[0].Point;
                IwVector3d v1 = vertices[1].Point;
                // Ends are transformed before averaging. Example: local (0,0,0) and (2,0,0) under
                // a shift of (1,1,0) give center (2,1,0) and direction (1,0,0).
                v0 = nodeTransform.TransformPoint(v0);
                v1 = nodeTransform.TransformPoint(v1);

                IwVector3d center = (v0 + v1) / 2.0;
                dimensionVector = v1 - v0;
                dimensionVector.UnitizeIfNonZero();
                return center;
            }
            
            // Three or more vertices use the box middle with dimension 3. Zero vertices also reach
            // this point, with no points added after Init.
            IwExtent3d bbox = GetSelectionLocalBoundingBox();
            return nodeTransform.TransformPoint(bbox.Evaluate(0.5, 0.5, 0.5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            IwTArray<IwSketchVertex> selectedVertices = GetSelectedVertices();
            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();

            // Each vertex point extends the box, so repeated points leave it unchanged.
            foreach (IwSketchVertex vertex in selectedVertices)
            {
                boundingBox.AddPoint3d(vertex.Point);
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = boundingBox;
            return boundingBox;
        }

        /// <summary>
        /// Calls IwAssert.Fails and returns the empty list.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> TopLevelObjects = new IwTArray<IIdentifiable>();
            _ = new IwHashArray<IIdentifiable>(TopLevelObjects, 20);
            _ = new Dictionary<IwSketchVertex, int>();
            IwAssert.Fails();

            return TopLevelObjects;
        }

        /// <summary>
        /// Asserts the same way and returns the empty list.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {

            IwTArray<IIdentifiable> TopLevelObjects = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> hashArray = new IwHashArray<IIdentifiable>(TopLevelObjects, 20);

            _ = new Dictionary<IwSketchVertex, int>();

            IwAssert.Fails();
            return TopLevelObjects;
        }
        #endregion
    }
}
