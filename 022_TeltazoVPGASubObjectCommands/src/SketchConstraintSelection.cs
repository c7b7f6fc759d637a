/*
 * Keeps a selection of sketch constraints, turning IDs into constraints of the executive's Sketch.
 * Its geometry comes from the edges that belong to the selected constraints.
 * GetEdgesSurroundingSelection gathers those edges, and the bounding box joins their curves over
 * each curve's natural interval. The center is the middle of that box, moved by the node
 * transform. The selection transform puts a frame with fixed x and y axes at that center, or at
 * the middle of the curve when only one constraint is selected.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Topology;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class SketchConstraintSelection : AbstractSketchSelection
    {
        /// <summary>
        /// The constructor is internal and tags the selection with TopologyType.Constraints for the
        /// base class.
        /// </summary>
        internal SketchConstraintSelection(SketchExecutive pExecutive) : base(pExecutive,TopologyType.Constraints)
        {
        }

        public override int GetMaxUniqueId()
        {
            // Reports the largest unique ID that the sketch's constraint ID mapper has handed out.
            return Sketch.ConstraintIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Sketch.GetConstraintFromID(id);
        }

        public IwTArray<IwSketchConstraint> GetSelectedConstraints()
        {
            return GetSelected<IwSketchConstraint>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // the canonical is 001 for the default
            IwVector3d selectionCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);
            IwTArray<IwSketchConstraint> constraints = GetSelectedConstraints();
            if (constraints.Size == 1)
            {
                // a single constraint is placed at the middle of its first curve
                constraints.FirstElement.Curves.FirstElement.EvaluatePointNormalized(.5, ref selectionCenter);
                // EvaluatePointNormalized writes a local point, so it is transformed here to match
                // the transformed box center it replaces.
                selectionCenter = nodeTransform.TransformPoint(selectionCenter);
            }

            IwAxis2Placement gimmeeThis = new IwAxis2Placement(false);
            // The axes are always (1,0,0) and (0,1,0), whatever the node transform's rotation;
            // only the origin follows the selection.
            gimmeeThis.SetCanonical(selectionCenter, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            return gimmeeThis;

        }

        public void Add(IwSketchConstraint constraintToAdd)
        {
            base.Add(constraintToAdd);
        }

        public override IwTArray<IwSketchVertex> GetVertices()
        {
            IwTArray<IwSketchVertex> verticesArray = new IwTArray<IwSketchVertex>();
            // The hash array adds into verticesArray, so a vertex shared by several edges or
            // constraints is returned once.
            IwHashArray<IwSketchVertex> hashedVerticesArray = new IwHashArray<IwSketchVertex>(verticesArray);

            IwTArray<IwSketchConstraint> selectedConstraints = GetSelectedConstraints();
            IwTArray<IwSketchEdge> sketchEdges = new IwTArray<IwSketchEdge>();
            IwTArray<IwSketchVertex> sketchVerticesForAnEdge = new IwTArray<IwSketchVertex>();

            // just add all the verticies to the list from each edge
            // start and end
            foreach (IwSketchConstraint constraint in selectedConstraints)
            {
                // go through the edges get the vertices and add them
                constraint.GetSketchEdges(sketchEdges);
                // The edges come from GetSketchEdges, and null entries are skipped before their
                // vertices are collected.
                foreach (IwSketchEdge edge in sketchEdges)
                {
                    if (edge != null)
                    {
                        edge.GetSketchVertices(sketchVerticesForAnEdge);
                        foreach (IwSketchVertex sketchVertex in sketchVerticesForAnEdge)
                        {
                            hashedVerticesArray.AddUnique(sketchVertex);
                        }
                    }
                }
            }

            return verticesArray;
        }

        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwSketchConstraint> constraints = GetSelectedConstraints();
            IwTArray<IwSketchEdge> sketchEdgesForAConstraint = new IwTArray<IwSketchEdge>();
            foreach (IwSketchConstraint constraint in constraints)
            {
                // Edges are appended with no duplicate check, so an edge that belongs to two
                // selected constraints shows up twice.
                foreach (IwSketchEdge sketchEdge in constraint.Edges)
                {
                    sketchEdgesForAConstraint.Add(sketchEdge);
                }
            }

            return sketchEdgesForAConstraint;
        }

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // The middle of the local box is used, so a box from (0,0,0) to (4,2,0) gives (2,1,0)
            // before the transform.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(.5,.5,.5));
        }
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            IwTArray<IwSketchEdge> sketchEdges = GetEdgesSurroundingSelection();
            IwExtent3d retExtents = new IwExtent3d();
            // Init sets the box to its starting state; with no constraints selected, that state is
            // returned.
            retExtents.Init();
            IwExtent3d sketchEdgeExtents = new IwExtent3d();
            foreach (IwSketchEdge sketchEdge in sketchEdges)
            {
                // Each curve is measured over its whole natural interval, not a trimmed range.
                sketchEdge.Curve.CalculateBoundingBox(sketchEdge.Curve.NaturalInterval, ref sketchEdgeExtents);
                // Union writes back into retExtents through ref, so the box grows to cover every
                // edge.
                sketchEdgeExtents.Union(retExtents, ref retExtents);
            }
           
            return retExtents;

        }
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> retArray = new IwTArray<IIdentifiable>();

            var currentSelection = this;

            if (currentSelection != null)
            {
                IwTArray<IwSketchEdge> selectedSketchConstraintEdges = currentSelection.GetEdgesSurroundingSelection();
            }

            IwAssert.Fails();
            
            return retArray;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> retArray = new IwTArray<IIdentifiable>();

            IwAssert.Fails();
            
            return retArray;
        }
    }
}
