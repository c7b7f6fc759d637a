/*
 * Turns the selected sketch edges into a manipulator frame. It builds a bounding box from each
 * edge curve over its natural interval and places the center in the middle of that box. The
 * frame's origin is that center, with fixed X and Y axes. GetSelectionTransform first takes that
 * center, then refines dimension and dimensionVector from how many edges are selected, or, with no
 * edges, how many sketch vertices. The box is cached in the inherited BoundingBoxIsComputed and
 * SelectionBoundingBox state, which GetSelectionLocalBoundingBox fills on its first uncached call.
 * IDs resolve against the sketch's edge lookup through GetObjectFromID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;



using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SubCommands
{
    [PersistedContract("syvonia.subcommands.sketchedgeselection", 1)]
    [Serializable]
    public class SketchEdgeSelection : AbstractSketchSelection
    {
        public SketchEdgeSelection(SketchExecutive pExecutive) : base(pExecutive)
        {

        }

        #region Public Methods

        public override TopologyType SelectionType => TopologyType.Edge;  

        /// <summary>
        /// Upper bound of edge IDs, as given by the sketch's edge ID mapper.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            return Sketch.EdgeGuidMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable? GetObjectFromID(int id)
        {
            return Sketch.GetEdgeFromID(id);
        }

        public IwTArray<IwSketchEdge> GetSelectedEdges()
        {
            return GetSelected<IwSketchEdge>();
        }

        /// <summary>
        /// Starts from GetSelectionCenter, which sets dimension 3 and a (1,1,1) dimensionVector,
        /// then overrides them case by case. One edge gives dimension 1 along its trimmed span,
        /// several edges give dimension 2 with the box center kept, and no edges fall back to
        /// sketch vertices.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            IwVector3d selectionCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            IwTArray<IwSketchEdge> selectedEdges = GetSelectedEdges();


            // The type patterns also reject a null first entry or an edge without a curve. Such a
            // single edge matches no branch, because Size is 1, and keeps the box-center defaults.
            if (selectedEdges.Size == 1 && selectedEdges[0] is IwSketchEdge edge && edge.Curve is IwCurve curve)
            {
                IwExtent1d trimInterval = edge.TrimInterval;
                dimension = 1;
                IwVector3d pt1 = default;
                IwVector3d pt2 = default;
                // End points come from the trim interval, not the natural interval used for the
                // box, so the direction follows the trimmed part of the curve.
                curve.EvaluatePoint(trimInterval.Min, out pt1);
                curve.EvaluatePoint(trimInterval.Max, out pt2);
                pt1 = nodeTransform.TransformPoint(pt1);
                pt2 = nodeTransform.TransformPoint(pt2);
                dimensionVector = pt2 - pt1;
                // A squared length below 1e-24, meaning a length under 1e-12, means the trimmed
                // ends coincide, as on a closed edge. The direction then runs from the box center
                // to the end point instead.
                if(dimensionVector.LengthSquared() < 1e-24)
                {
                    dimensionVector = pt2 - selectionCenter;
                }
                dimensionVector.UnitizeIfNonZero();
            }
            else if(selectedEdges.Size > 1)
            {
                dimension = 2;
            }
            else if (selectedEdges.Size == 0)
            {
                // With no edges, falls back to whatever sketch vertices GetSelected returns: one
                // vertex gives a point and two give a segment.
                IwTArray<IwSketchVertex> vertices = GetSelected<IwSketchVertex>();
                if(vertices.Size == 1)
                {
                    dimension = 0;
                    selectionCenter = vertices[0].Point;
                    selectionCenter = nodeTransform.TransformPoint(selectionCenter);
                }
                else if(vertices.Size == 2)
                {
                    dimension = 1;
                    IwVector3d v0 = vertices[0].Point;
                    IwVector3d v1 = vertices[1].Point;
                    // Midpoint is taken in sketch space and then transformed, and
                    // dimensionVector is taken between the transformed points.
                    selectionCenter = (v0 + v1) / 2.0;
                    selectionCenter = nodeTransform.TransformPoint(selectionCenter);
                    dimensionVector = nodeTransform.TransformPoint(v1) - nodeTransform.TransformPoint(v0);
                    dimensionVector.UnitizeIfNonZero();
                }
                else
                {
                    // Zero vertices, or three or more, keep the box center but report dimension 0.
                    dimension = 0;
                }
            }

            // Orientation is always world X and Y; only the origin depends on the selection.
            IwAxis2Placement placement = new IwAxis2Placement(false);
            placement.SetCanonical(selectionCenter, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            return placement;
        }
        #endregion

        #region Private Members
        /// <summary>
        /// The hash array wraps the same vertices list, so AddUnique appends a vertex only the
        /// first time it is seen. A vertex shared by two connected edges therefore appears once, in
        /// first-seen order.
        /// </summary>
        public override IwTArray<IwSketchVertex> GetVertices()
        {
            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            IwHashArray<IwSketchVertex> hashArray = new IwHashArray<IwSketchVertex>(vertices, 20);
            IwTArray<IwSketchEdge> selectedEdges = GetSelectedEdges();
            Dictionary<IwSketchVertex, IwSketchVertex> objectToAssociate = [];
            foreach (IwSketchEdge? e in selectedEdges)
            {
                if (e is not null)
                {
                    foreach (IwSketchVertex v in e.Vertices)
                    {
                        hashArray.AddUnique(v);
                    }
                }
            }

            return vertices;
        }

        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            return GetSelectedEdges();
        }

        /// <summary>
        /// Dimension 3 and a (1,1,1) vector are the defaults here; GetSelectionTransform narrows
        /// them afterwards.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension        = 3;
            dimensionVector  = new IwVector3d(1.0, 1.0, 1.0);
            IwExtent3d bbox  = GetSelectionLocalBoundingBox();
            IwVector3d center = bbox.Evaluate(0.5, 0.5, 0.5);
            return nodeTransform.TransformPoint(center);
        }

        /// <summary>
        /// Returns the cached box while BoundingBoxIsComputed is set. Otherwise it unions each
        /// curve's box over its full natural interval, so a trimmed edge contributes its untrimmed
        /// extent.
        /// </summary>
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            IwTArray<IwSketchEdge> selectedEdges = GetSelectedEdges();
            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();
            IwExtent3d temp = new IwExtent3d();

            foreach (IwSketchEdge? edge in selectedEdges)
            {
                if (edge.Curve is not null)
                {
                    edge.Curve.CalculateBoundingBox(edge.Curve.NaturalInterval, ref temp);
                    boundingBox.Union(temp, ref boundingBox);
                }
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = boundingBox;
            return boundingBox;
        }

        /// <summary>
        /// Calls IwAssert.Fails and returns the empty TopLevelObjects list, so callers receive no
        /// added topology.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            _ = new IwTArray<IwSketchEdge>();
            _ = new IwTArray<IwSketchEdge>();
            IwTArray<IIdentifiable> TopLevelObjects = new IwTArray<IIdentifiable>();
            _ = new IwHashArray<IIdentifiable>(TopLevelObjects, 20);
            _ = new Dictionary<IwSketchEdge, int>();
            _ = GetSelectedEdges();


            IwAssert.Fails();

            return TopLevelObjects;
        }

        /// <summary>
        /// Like grow, asserts through IwAssert.Fails and returns an empty list.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            _ = new IwTArray<IwSketchEdge>();
            _ = new IwTArray<IwSketchEdge>();

            IwTArray<IIdentifiable> TopLevelObjects = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> hashArray = new IwHashArray<IIdentifiable>(TopLevelObjects, 20);

            _ = new Dictionary<IwSketchEdge, int>();

            IwAssert.Fails();

            return TopLevelObjects;
        }
        #endregion
    }
}
