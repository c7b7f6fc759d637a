/*
 * Handles a selection of edges of the sketch's section polygon and resolves IDs through
 * SectionPoly's edge ID mapper. Its bounding box is built only from edge end points and cached in
 * the inherited BoundingBoxIsComputed and SelectionBoundingBox state. GetSelectionCenter takes the
 * middle of that box. GetSelectionTransform then refines dimension and direction from the number
 * of selected edges or, with no edges, polygon vertices. GetSelectedObjects walks the raw
 * Selection IDs directly. GetVertices and GetEdgesSurroundingSelection return null.
 */
using System;

using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("syvonia.subcommands.sketchsectionedgeselection", 1)]
    [Serializable]
    public class SketchSectionEdgeSelection : AbstractSketchSelection
    {
        #region Public Methods
        public SketchSectionEdgeSelection(SketchExecutive pExecutive) : base(pExecutive)
        {

        }

        public override TopologyType SelectionType => TopologyType.Unknown;

        public override int GetMaxUniqueId()
        {
            // Upper bound of IDs comes from the section polygon's edge mapper, not from the
            // sketch's edge mapper.
            return Sketch.SectionPoly.EdgeIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable? GetObjectFromID(int id)
        {
            return Sketch.SectionPoly.IDMappersGetPolyEdge(id);
        }

        public IwTArray<IwPolyEdge> GetSelectedEdges()
        {
            return GetSelected<IwPolyEdge>();
        }

        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            return null!;
        }

        /// <summary>
        /// IDs the section polygon does not resolve are skipped, so the result can be shorter than
        /// Selection; order follows Selection.
        /// </summary>
        public override IwTArray<IIdentifiable> GetSelectedObjects()
        {
            IwTArray<IIdentifiable> retval = new IwTArray<IIdentifiable>();
            foreach (int objectId in Selection)
            {
                IIdentifiable? idMapperObject = Sketch.SectionPoly.IDMappersGetPolyEdge(objectId);
                if (idMapperObject is not null)
                {
                    retval.Add(idMapperObject);
                }
            }
            return retval;
        }

        /// <summary>
        /// Uses the same case split as the sketch edge selection, but a polygon edge supplies its
        /// start and end points directly, with no curve or trim interval.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            IwVector3d selectionCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            IwTArray<IwPolyEdge> selectedEdges = GetSelectedEdges();


            if (selectedEdges.Size == 1 && selectedEdges[0] is IwPolyEdge edge)
            {
                dimension = 1;
                IwVector3d pt1 = nodeTransform.TransformPoint(edge.StartPoint);
                IwVector3d pt2 = nodeTransform.TransformPoint(edge.EndPoint);
                dimensionVector = pt2 - pt1;
                // For a single edge whose ends coincide, the box collapses to that point, so pt2
                // minus the center is also zero. UnitizeIfNonZero then receives a zero vector.
                if (dimensionVector.LengthSquared() < 1e-24)
                {
                    dimensionVector = pt2 - selectionCenter;
                }
                dimensionVector.UnitizeIfNonZero();
            }
            else if(selectedEdges.Size > 1)
            {
                // Several edges keep the box center and the (1,1,1) default vector.
                dimension = 2;
            }
            else if (selectedEdges.Size == 0)
            {
                // With no edges, falls back to polygon vertices from GetSelected: one vertex gives
                // a point and two give a midpoint with a direction.
                IwTArray<IwPolyVertex> vertices = GetSelected<IwPolyVertex>();
                if (vertices.Size == 1)
                {
                    dimension = 0;
                    selectionCenter = vertices[0].Point;
                    selectionCenter = nodeTransform.TransformPoint(selectionCenter);
                }
                else if (vertices.Size == 2)
                {
                    dimension = 1;
                    IwVector3d v0 = vertices[0].Point;
                    IwVector3d v1 = vertices[1].Point;
                    selectionCenter = (v0 + v1) / 2.0;
                    selectionCenter = nodeTransform.TransformPoint(selectionCenter);
                    dimensionVector = nodeTransform.TransformPoint(v1) - nodeTransform.TransformPoint(v0);
                    dimensionVector.UnitizeIfNonZero();
                }
                else
                {
                    // Zero vertices, or three or more, keep the box center with dimension 0.
                    dimension = 0;
                }
            }

            // Axes are fixed to world X and Y; only the origin follows the selection.
            IwAxis2Placement placement = new IwAxis2Placement(false);
            placement.SetCanonical(selectionCenter, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));

            return placement;
        }
        #endregion

        #region Private Members
        public override IwTArray<IwSketchVertex> GetVertices()
        {
            return null!;
        }

        /// <summary>
        /// The box midpoint is already a local 3D point and is passed straight to the node
        /// transform.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
            IwExtent3d bbox      = GetSelectionLocalBoundingBox();
            IwVector3d param  = bbox.Evaluate(0.5, 0.5, 0.5);
            IwVector3d local3d   = param;
            return nodeTransform.TransformPoint(local3d);
        }

        /// <summary>
        /// Built only from edge end points, which are local 3D points as
        /// GetSelectionCenter reads them. Cached until BoundingBoxIsComputed is cleared.
        /// </summary>
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            // Edges are taken from GetSelectedEdges, so only entries that resolve as polygon edges
            // count.
            IwTArray<IwPolyEdge> selectedEdges = GetSelectedEdges();
            IwExtent3d boundingBox              = new IwExtent3d();
            boundingBox.Init();

            // Example: edges (0,0,0)-(2,0,0) and (2,0,0)-(2,4,0) give a box from (0,0,0) to
            // (2,4,0), whose middle is (1,2,0).
            foreach (IwPolyEdge edge in selectedEdges)
            {
                boundingBox.AddPoint3d(edge.StartPoint);
                boundingBox.AddPoint3d(edge.EndPoint);
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = boundingBox;

            return boundingBox;
        }

        /// <summary>
        /// Calls IwAssert.Fails and returns an empty list, so polygon selections gain no topology
        /// here.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> TopLevelObjects = new IwTArray<IIdentifiable>();

            IwAssert.Fails();

            return TopLevelObjects;
        }

        /// <summary>
        /// Asserts the same way and returns an empty list.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> TopLevelObjects = new IwTArray<IIdentifiable>();
            
            IwAssert.Fails();
            return TopLevelObjects;
        }
        #endregion
    }
}
