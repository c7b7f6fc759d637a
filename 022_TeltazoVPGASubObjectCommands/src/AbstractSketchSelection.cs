/*
 * Sketch counterpart of the selection classes, wrapping vertex, edge or constraint ids of the
 * sketch owned by a SketchExecutive. The factories choose the concrete selection from a picked
 * object or a TopologyType, and Copy uses the type factory before transferring ids and soft
 * settings. GetSketchVertices gathers the vertices from whichever kind is selected.
 * GetWeightedSketchVertices returns those vertices at weight 1.0 whenever no soft selection is
 * held.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public abstract class AbstractSketchSelection : AbstractTopologySelection
    {
        public SketchExecutive SketchExecutive { get { return AbsExecutive as SketchExecutive; } private set { AbsExecutive = value; } }

        public IwSketch Sketch { get { return SketchExecutive.Sketch; } }

        /// <summary>
        /// Checks vertex, then edge, then constraint; anything else trips IwAssert.Fails and
        /// returns null.
        /// </summary>
        public static AbstractSketchSelection CreateSelection(SketchExecutive executive, IIdentifiable subObjectSelected)
        {
            if (subObjectSelected as IwSketchVertex != null)
            {
                AbstractSketchSelection abstractSelected = new SketchVertexSelection(executive);
                abstractSelected.Add(subObjectSelected.UniqueId);
                return abstractSelected;
            }
            if (subObjectSelected as IwSketchEdge != null)
            {
                AbstractSketchSelection abstractSelected = new SketchEdgeSelection(executive);
                abstractSelected.Add(subObjectSelected.UniqueId);
                return abstractSelected;
            }
            if (subObjectSelected as IwSketchConstraint != null)
            {

                AbstractSketchSelection abstractSelected = new SketchConstraintSelection(executive);
                abstractSelected.Add(subObjectSelected.UniqueId);
                return abstractSelected;
            }

            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Null means no soft selection is held; ClearVertexWeights resets it to null.
        /// </summary>
        internal SoftSketchVertexSelection m_softVertexSelection;

        public abstract IwTArray<IwSketchEdge> GetEdgesSurroundingSelection();

        /// <summary>
        /// Branches on the concrete type through casts; only one branch matches, so the list comes
        /// from a single source.
        /// </summary>
        public IwTArray<IwSketchVertex> GetSketchVertices()
        {
            var pntList = new IwTArray<IwSketchVertex>();
            var edgeSelection = this as SketchEdgeSelection;
            if (edgeSelection != null)
            {
                // scratch is refilled for each edge, and the set keeps each end vertex once, so
                // two edges meeting at a vertex contribute it a single time, in first-seen order.
                var scratch = new IwTArray<IwSketchVertex>();
                IwTArray<IwSketchEdge> edgeArray = edgeSelection.GetSelectedEdges();
                HashSet<IwSketchVertex> pntSet = new HashSet<IwSketchVertex>();
                foreach (var edge in edgeArray)
                {
                    edge.GetSketchVertices(scratch);
                    foreach (var pnt in scratch)
                    {
                        if (!pntSet.Contains(pnt))
                        {
                            pntSet.Add(pnt);
                            pntList.Add(pnt);
                        }
                    }
                }
            }

            SketchVertexSelection vertexSelecttion = this as SketchVertexSelection;
            if (vertexSelecttion != null)
            {
                // Selected vertices are added as returned, without the set check used for edges.
                foreach (var pnt in vertexSelecttion.GetSelectedVertices())
                {
                    pntList.Add(pnt);
                }
            }

            SketchConstraintSelection constraintSelection = this as SketchConstraintSelection;
            if (constraintSelection != null)
            {
                var pntsFromConstraint = constraintSelection.GetSelectedConstraints();
                foreach (var constraint in pntsFromConstraint)
                {
                    // No duplicate check here: a vertex used by two selected constraints is listed
                    // twice.
                    foreach (var pnt in constraint.Vertices)
                    {
                        pntList.Add(pnt);
                    }
                }
            }

            return pntList;
        }

        /// <summary>
        /// Faces and any other unlisted type fall back to an edge selection.
        /// </summary>
        public static AbstractSketchSelection CreateSelection(SketchExecutive executive, TopologyType selectionType)
        {
            switch (selectionType)
            {
                case TopologyType.Edges:
                    return new SketchEdgeSelection(executive);

                case TopologyType.Vertices:
                    return new SketchVertexSelection(executive);

                case TopologyType.Constraints:
                    return new SketchConstraintSelection(executive);
                default:
                    return new SketchEdgeSelection(executive);
            }
        }

        public abstract IwTArray<IwSketchVertex> GetVertices();

        protected AbstractSketchSelection(AbstractExecutive pExecutive, TopologyType selectionType)
            : base(pExecutive, selectionType, 0)
        { }

        protected AbstractSketchSelection(AbstractExecutive pExecutive, TopologyType selectionType, params int[] indices)
            : base(pExecutive, selectionType, indices)
        { }

        public AbstractSketchSelection Copy()
        {
            var copy = CreateSelection(SketchExecutive, SelectionType);
            // A new HashSet keeps the copy's ids independent; m_softVertexSelection is not carried
            // over.
            copy.Selection = new HashSet<int>(Selection);
            copy.SoftSelectionEnabled = SoftSelectionEnabled;
            copy.SoftSelectionRings = SoftSelectionRings;
            return copy;
        }

        public override IwTArray<WeightedSketchVertex> GetWeightedSketchVertices()
        {
            // With no soft selection, each vertex from GetSketchVertices is given full weight 1.0.
            if (this.m_softVertexSelection == null)
            {
                var veticesForSoft = new IwTArray<WeightedSketchVertex>();
                var vertices = GetSketchVertices();
                foreach (var vertex in vertices)
                {
                    veticesForSoft.Add(new WeightedSketchVertex(vertex, 1.0));
                }
                return veticesForSoft;
            }

            return m_softVertexSelection.GetWeightedVertices();
        }

        /// <summary>
        /// Unlike the mesh version, this leaves any secondary selection in place.
        /// </summary>
        public override void ClearVertexWeights()
        {
            if (this.m_softVertexSelection != null)
            {
                this.m_softVertexSelection = null;
            }
        }
    }
}
