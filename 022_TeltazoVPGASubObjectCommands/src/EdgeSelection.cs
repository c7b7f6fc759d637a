/*
 * Keeps a selection of Brep edges, turning integer IDs into edges of the executive's Brep and
 * answering geometry and topology queries about them. Most queries start from GetSelectedEdges,
 * which hands back the selected items through the base class's GetSelected. The bounding box is
 * the union of each edge curve's box over that edge's interval. The center is the midpoint of that
 * box moved by the node transform, and the placement is built from that center. Grow and shrink
 * look at edges that share an end vertex, and use DoesContainElement with a dictionary to test
 * whether an edge is already selected.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Topology;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class EdgeSelection : AbstractBrepSelection
    {
        /// <summary>
        /// The constructor is internal, so only code in this assembly creates these; it tags the
        /// selection with TopologyType.Edges for the base class.
        /// </summary>
        internal EdgeSelection(BrepExecutive pExecutive) : base(pExecutive, TopologyType.Edges)
        {
        }


        // abstract method implementations
        public override int GetMaxUniqueId()
        {
            // Reports the largest unique ID that the Brep's edge ID mapper has handed out.
            return Brep.EdgeIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Brep.GetEdgeFromID(id);
        }

        public override bool IsSubObjectHidden(int id)
        {
            IwEdge edge = Brep.GetEdgeFromID(id);
            // An ID that maps to no edge counts as not hidden; only an edge that exists and is
            // invisible gives true.
            if (edge == null || edge.IsVisible)
                return false;

            return true;
        }

        public IwTArray<IwEdge> GetSelectedEdges()
        {
            return GetSelected<IwEdge>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // The placement gets only the center point, and dimension and dimensionVector come
            // back from GetSelectionCenter as 3 and (1,1,1).
            return new IwAxis2Placement(
                GetSelectionCenter(nodeTransform,
                out dimension,
                out dimensionVector));
        }

        public void Add(IwEdge polyEdgeToAdd)
        {
            base.Add(polyEdgeToAdd);
        }

        public override IwTArray<IwVertex> GetVerticesOfSelection()
        {
            IwTArray<IwVertex> verticesArray = new IwTArray<IwVertex>();
            // The hash array adds into verticesArray, so returning verticesArray gives each shared
            // vertex once, even when two edges meet at it.
            IwHashArray<IwVertex> hashedVerticesArray = new IwHashArray<IwVertex>(verticesArray);

            IwTArray<IwEdge> edges = GetSelectedEdges();

            // just add all the verticies to the list from each edge
            // start and end
            foreach (var edge in edges)
            {
                if (edge != null)
                {
                    IwVertex startVertex = edge.StartVertex;
                    IwVertex endVertex = edge.EndVertex;

                    hashedVerticesArray.AddUnique(startVertex);
                    // The end vertex is added only when it is present, while the start vertex is
                    // added without that check.
                    if (endVertex != null)
                        hashedVerticesArray.AddUnique(endVertex);
                }
            }

            return verticesArray;
        }

        public override IwTArray<IwEdge> GetEdgesOfSelection()
        {
            // For an edge selection, the edges of the selection are just the selected edges.
            return GetSelectedEdges();
        }

        public override IwTArray<IwEdge> GetEdgesSurroundingSelection()
        {
            // The surrounding edges are also the selected edges themselves, so this matches
            // GetEdgesOfSelection.
            return GetSelectedEdges();
        }

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // Evaluate(.5, .5, .5) picks the middle of the local box, so a box from (0,0,0) to
            // (2,4,6) gives (1,2,3) before the node transform is applied.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(.5, .5, .5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            IwTArray<IwEdge> edges = GetSelectedEdges();
            IwExtent3d retExtents = new IwExtent3d();
            // Init sets the box to its starting state before the unions; with no selected edges,
            // this box is returned as it is.
            retExtents.Init();
            IwExtent3d edgeExtents = new IwExtent3d();
            foreach (IwEdge edge in edges)
            {
                edge.Curve.CalculateBoundingBox(edge.Interval, out edgeExtents);
                // Union writes back into retExtents, so the box grows to cover every edge in turn.
                edgeExtents.Union(retExtents, out retExtents);
            }

            return retExtents;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IwEdge> startAdjacentEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> endAdjacentEdges = new IwTArray<IwEdge>();

            IwTArray<IIdentifiable> retArray = new IwTArray<IIdentifiable>();
            // Adjacent edges go through the hash array into retArray, so each one is returned once
            // however many selected edges touch it.
            IwHashArray<IIdentifiable> hashedArray = new IwHashArray<IIdentifiable>(retArray); // makes this thing easy to get unique items out
            Dictionary<IwEdge, int> currentArrayFaceMap = new Dictionary<IwEdge, int>();

            EdgeSelection currentSelection = this;

            if (currentSelection != null)
            {
                IwTArray<IwEdge> currentArray = currentSelection.GetSelectedEdges();

                for (int ring = 0; ring < numberRings; ring++)
                {
                    foreach (IwEdge edge in currentArray)
                    {
                        edge.StartVertex.GetEdges(startAdjacentEdges);
                        edge.EndVertex.GetEdges(endAdjacentEdges);

                        startAdjacentEdges.Append(endAdjacentEdges);
                        foreach (IwEdge adjacentEdge in startAdjacentEdges)
                        {
                            // Edges that are already selected are left out, so the result holds
                            // only neighbours that are not yet selected.
                            if (adjacentEdge != null && !currentArray.DoesContainElement(adjacentEdge, currentArrayFaceMap))
                            {
                                hashedArray.AddUnique(adjacentEdge);
                            }
                        }
                    }
                }
            }

            return retArray;
        }


        /// <summary>
        /// Returns the selected edges that touch an unselected edge at either end vertex.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IwEdge> startAdjacentEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> endAdjacentEdges = new IwTArray<IwEdge>();

            IwTArray<IIdentifiable> retArray = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> hashedArray = new IwHashArray<IIdentifiable>(retArray); // makes this thing easy to get unique items out
            Dictionary<IwEdge, int> currentArrayFaceMap = new Dictionary<IwEdge, int>();

            EdgeSelection currentSelection = this;

            if (currentSelection != null)
            {
                IwTArray<IwEdge> currentArray = currentSelection.GetSelectedEdges();

                foreach (IwEdge edge in currentArray)
                {
                    // Both lists are cleared for each edge, so neighbours of the previous edge
                    // don't carry over into this edge's test.
                    startAdjacentEdges.ReSet();
                    endAdjacentEdges.ReSet();
                    edge.StartVertex.GetEdges(startAdjacentEdges);
                    edge.EndVertex.GetEdges(endAdjacentEdges);

                    startAdjacentEdges.Append(endAdjacentEdges);
                    foreach (IwEdge adjacentEdge in startAdjacentEdges)
                    {
                        if (adjacentEdge != null && !currentArray.DoesContainElement(adjacentEdge, currentArrayFaceMap))
                        {
                            // The selected edge itself is recorded, not its neighbour, and break
                            // stops after the first unselected neighbour; for a selected chain
                            // a-b-c where only a and c touch unselected edges, a and c are
                            // returned and b stays.
                            hashedArray.AddUnique(edge);
                            break;
                        }
                    }
                }

                // If every selected edge is a boundary edge, the result is emptied and
                // nothing is dropped.
                if (retArray.Size == currentArray.Size)
                    retArray.ReSet();
            }

            return retArray;
        }
    }
}
