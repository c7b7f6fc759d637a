/*
 * Builds and copies selections of sketch sub-objects and turns them into vertex lists. Two static
 * CreateSelection factories pick the concrete selection subclass. One works from the runtime type
 * of a picked object and the other from a TopologyType, and Copy reuses the second to clone a
 * selection. GetSketchVerticesFromSelection collects vertices from an edge or vertex selection.
 * GetWeightedSketchVertices pairs those vertices with weights, taken from m_softVertexSelection
 * when it is set and 1.0 otherwise. ClearVertexWeights resets that field, so later calls return
 * uniform weights.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.abstractsketchselection", 1)]
    [System.Serializable]
    public abstract class AbstractSketchSelection : AbstractTopologySelection
    {
        /// <summary>
        /// Optional per-vertex weights; null means every vertex from GetSketchVerticesFromSelection
        /// weighs 1.0. It is excluded from serialization and Copy does not carry it over, so a
        /// deserialized or copied selection starts with uniform weights.
        /// </summary>
        [System.NonSerialized]
        internal SoftSketchVertexSelection m_softVertexSelection;
        /// <summary>
        /// Uses an as-cast on AbsExecutive, so it yields null when the executive is of another
        /// type, and Sketch below would then fail when it dereferences it.
        /// </summary>
        public SketchExecutive SketchExecutive
        {
            get
            {
                return AbsExecutive as SketchExecutive;
            }
            private set
            {
                AbsExecutive = value;
            }
        }
        public IwSketch Sketch
        {
            get
            {
                return SketchExecutive.Sketch;
            }
        }

        public static AbstractSketchSelection CreateSelection(SketchExecutive executive, IIdentifiable subObjectSelected)
        {

            // An id of 0 makes the sketch generate ids for its mappers before the object's
            // UniqueId is read again for Add below.
            if (subObjectSelected.UniqueId == 0)
            {
                executive.Sketch.IDMappersGenerateUniqueIDs();
            }

            // The checks run in order and the first matching interface decides the subclass; the
            // new selection holds only this one id.
            if(subObjectSelected is IwSketchVertex)
            {
                SketchVertexSelection newVertexSelection =  new SketchVertexSelection(executive);
                newVertexSelection.Add(subObjectSelected.UniqueId);

                return newVertexSelection;
            }
            
            if(subObjectSelected is IwSketchEdge)
            {
                SketchEdgeSelection newEdgeSelection = new SketchEdgeSelection(executive);
                newEdgeSelection.Add(subObjectSelected.UniqueId);

                return newEdgeSelection;
            }

            if (subObjectSelected is IwSketchConstraint)
            {
                SketchConstraintSelection constraintSelection = new SketchConstraintSelection(executive);
                constraintSelection.Add(subObjectSelected.UniqueId);

                return constraintSelection;
            }

            if (subObjectSelected is IwSketchDimension)
            {
                SketchDimensionSelection dimensionSelection = new SketchDimensionSelection(executive);
                dimensionSelection.Add(subObjectSelected.UniqueId);

                return dimensionSelection;
            }

            if (subObjectSelected is IwSketchPrimitive)
            {
                SketchPrimitiveSelection dimensionSelection = new SketchPrimitiveSelection(executive);
                dimensionSelection.Add(subObjectSelected.UniqueId);
                return dimensionSelection;
            }

            if (subObjectSelected is Teltazo.SolidsSharp.Polygon.IwPolyEdge)
            {
                SketchSectionEdgeSelection dimensionSelection = new SketchSectionEdgeSelection(executive);
                dimensionSelection.Add(subObjectSelected.UniqueId);
                return dimensionSelection;
            }

            if (subObjectSelected is Teltazo.SolidsSharp.Polygon.IwPolyVertex)
            {
                SketchSectionVertexSelection dimensionSelection = new SketchSectionVertexSelection(executive);
                dimensionSelection.Add(subObjectSelected.UniqueId);
                return dimensionSelection;
            }

            // Any other object type reaches the assertion and then a null return; no branch here
            // produces a SketchFaceSelection.
            IwAssert.Fails();
            return null;
        }

        public IwTArray<IwSketchVertex> GetSketchVerticesFromSelection()
        {

            IwTArray<IwSketchVertex> newSelectedVertices = new IwTArray<IwSketchVertex>();
            // Edge case: each edge's vertices are added in order of first appearance and the set
            // drops repeats, so edges A-B and B-C give A, B, C.
            if (this is SketchEdgeSelection edgeSelection)
            {
                IwTArray<IwSketchEdge> selectedEdges = edgeSelection.GetSelectedEdges();

                HashSet<IwSketchVertex> vertexAdded = new();
                foreach(var edge in selectedEdges)
                {
                    foreach (var vertex in edge.Vertices)
                    {
                        if (!vertexAdded.Contains(vertex))
                        {
                            vertexAdded.Add(vertex);
                            newSelectedVertices.Add(vertex);
                        }
                    }
                }
                

            }

            // The vertex case copies the selected vertices as they come; any other selection type
            // gets the empty array back.
            if (this is SketchVertexSelection vertexSelection)
            {
                foreach (var vertex in vertexSelection.GetSelectedVertices())
                {
                    newSelectedVertices.Add(vertex);
                }
            }
            return newSelectedVertices;
        }

        public static AbstractSketchSelection CreateSelection(SketchExecutive executive, TopologyType selectionType)
        {
            
            // Unlike the other factory, this one returns an empty selection; an unlisted
            // TopologyType falls back to an edge selection.
            switch (selectionType)
            {
                case TopologyType.Edge:

                    return new SketchEdgeSelection(executive);

                case TopologyType.Vertex:
                    return new SketchVertexSelection(executive);
                case TopologyType.Constraint:
                    return new SketchConstraintSelection(executive);
                case TopologyType.Dimension:
                    return new SketchDimensionSelection(executive);
                case TopologyType.Face:
                    return new SketchFaceSelection(executive);
                case TopologyType.Primitive:
                    return new SketchPrimitiveSelection(executive);
                case TopologyType.SectionEdge:
                    return new SketchSectionEdgeSelection(executive);
                case TopologyType.SectionVertex:
                    return new SketchSectionVertexSelection(executive);
                default:
                    return new SketchEdgeSelection(executive);

            }
        }

        public AbstractSketchSelection(AbstractExecutive pExecutive) : base(pExecutive)
        {

        }

        public AbstractSketchSelection(AbstractExecutive pExecutive,params int[] indices) : base(pExecutive,indices)
        {

        }

        /// <summary>
        /// Builds an empty selection of the same SelectionType through the factory, then copies
        /// state into it.
        /// </summary>
        public override AbstractTopologySelection Copy()
        {
            AbstractSketchSelection returnValue = CreateSelection(SketchExecutive, SelectionType);

            if (Selection == null)
            {
                IwAssert.Fails("Invalid Selection");
            }
            else
            {
                // Gives the copy its own Selection object built from this one, rather than sharing
                // the reference.
                returnValue.Selection = new(this.Selection);
            }


            // Soft-selection settings and first-object data are assigned as-is;
            // m_softVertexSelection is not carried over.
            returnValue.SoftSelectionEnabled = this.SoftSelectionEnabled;
            returnValue.SoftSelectionRings = this.SoftSelectionRings;

            returnValue.FirstObjectSelected = this.FirstObjectSelected;
            returnValue.FirstObjectTransform = this.FirstObjectTransform;

            return returnValue;
        }

        /// <summary>
        /// Constraint, dimension and primitive selections return null from both of these, so
        /// callers must handle null.
        /// </summary>
        public abstract IwTArray<IwSketchEdge> GetEdgesSurroundingSelection();
        public abstract IwTArray<IwSketchVertex> GetVertices();

        public IwTArray<WeightedSketchVertex> GetWeightedSketchVertices()
        {
            // Without soft weights, each vertex from GetSketchVerticesFromSelection gets weight
            // 1.0; otherwise the soft selection's weights are returned unchanged.
            if(m_softVertexSelection == null)
            {
                IwTArray<WeightedSketchVertex> returnValue = new IwTArray<WeightedSketchVertex>();
                foreach (var sketchVertex in GetSketchVerticesFromSelection())
                {
                    returnValue.Add(new(sketchVertex, 1.0));
                }

                return returnValue;
            }
            else
            {
                return m_softVertexSelection.GetWeightedVertices();
            }
        }

        public override void ClearVertexWeights()
        {
            // Dropping the soft selection makes GetWeightedSketchVertices return uniform 1.0
            // weights again.
            if(m_softVertexSelection != null)
            {
                m_softVertexSelection = null;
            }
        }
    }
}
