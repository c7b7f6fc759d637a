/*
 * Tracks a selection of vertices on a B-rep and derives other geometry from it: IDs resolve to
 * vertices through Brep, and the incident edges, bounding box, centre and placement all come from
 * the selected vertices. GetSelectionTransform takes its origin from GetSelectionCenter, which in
 * turn reads the bounding box cached in the inherited BoundingBoxIsComputed and
 * SelectionBoundingBox state. Grow adds rings of edge-adjacent vertices. Shrink collects the
 * selected vertices that have at least one neighbour outside the selection.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SubCommands
{
    [Serializable, PersistedContract("psiw.subcommands.vertexselection", 1)]
    public class VertexSelection : AbstractBrepSelection
    {
        #region Constructors

        /// ***********************************************************************
        /// <summary>
        /// Initializes a new instance of the <see cref="VertexSelection" /> class.
        /// </summary>
        /// <param name="pExecutive">The p executive.</param>
        /// ***********************************************************************
        public VertexSelection(BrepExecutive pExecutive) : base(pExecutive)
        {
        }

        /// ***********************************************************************
        /// <summary>
        /// Initializes a new instance of the <see cref="VertexSelection" /> class.
        /// </summary>
        /// <param name="pExecutive">The p executive.</param>
        /// ***********************************************************************
        public VertexSelection(RefExecutive pExecutive) : base(pExecutive)
        {
        }

        #endregion

        #region Query

        /// <summary>
        /// Tells the shared selection logic that every ID held here is a vertex ID.
        /// </summary>
        public override TopologyType SelectionType => TopologyType.Vertex;

        public override int GetMaxUniqueId()
        {
            // The ID upper bound comes from the vertex mapper only, so edge and face IDs play no
            // part in this selection's ID range.
            return Brep.VertexIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            // Resolves selection IDs against the brep's vertex table.
            return Brep.GetVertexFromID(id);
        }

        public IwTArray<IwVertex> GetSelectedVertices()
        {
            // Typed view over the generic selection storage.
            return GetSelected<IwVertex>();
        }

        public override bool IsSubObjectHidden(int id)
        {
            IwVertex vertex = Brep.GetVertexFromID(id);
            // An ID that resolves to no vertex is reported as not hidden; only a vertex that
            // exists and is invisible counts as hidden.
            return vertex != null && !vertex.IsVisible;
        }

        public void AddReference(IwVertex vertex)
        {
            // Typed entry point that forwards to the inherited Add.
            Add(vertex);
        }

        #endregion

        #region Transforms

        /// *********************************************************************
        /// <summary>
        /// Gets the selection transform.
        /// </summary>
        /// <param name="nodeTransform">The node transform.</param>
        /// <param name="dimension">The dimension.</param>
        /// <param name="dimensionVector">The dimension vector.</param>
        /// <returns>IwAxis2Placement.</returns>
        /// *********************************************************************
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension,
            out IwVector3d dimensionVector)
        {
            // The out parameters must be assigned before the early return for an empty selection;
            // on the non-empty path GetSelectionCenter sets them again to the same values.
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);

            IwVector3d normal;
            IwVector3d vX = default, vY = default;

            IwTArray<IwVertex> vertices = GetSelectedVertices();

            if (vertices.Size == 0)
                return new IwAxis2Placement(false);
            // The axes come from a fixed world Z normal, not from the vertices, so only the origin
            // depends on the selection while the orientation stays constant.
            normal = new IwVector3d(0, 0, 1);
            normal.MakeUnitOrthoVectors(null, out normal, out vX, out vY);
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), vX, vY);
        }

        #endregion

        #region Get Topology in Selection

        /// <summary>
        /// Gets the vertices of selection.
        /// </summary>
        /// <returns>IwTArray{IwVertex}.</returns>
        public override IwTArray<IwVertex> GetVerticesOfSelection()
        {
            return GetSelectedVertices();
        }

        /// <summary>
        /// Gets the edges of selection.
        /// </summary>
        /// <returns>IwTArray{IwEdge}.</returns>
        public override IwTArray<IwEdge> GetEdgesOfSelection()
        {
            // For a vertex selection, its edges are the edges incident to any selected vertex.
            return GetEdgesSurroundingSelection();
        }

        /// <summary>
        /// Gets the edges surrounding selection.
        /// </summary>
        /// <returns>IwTArray{IwEdge}.</returns>
        public override IwTArray<IwEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            // The hash array is bound to edges, so AddUnique appends into the returned array and
            // skips repeats; two selected vertices joined by one edge yield that edge once.
            IwHashArray<IwEdge> hashArray = new IwHashArray<IwEdge>(edges, 20);
            IwTArray<IwVertex> vertices = GetSelectedVertices();
            IwTArray<IwEdge> children = new IwTArray<IwEdge>();
            foreach (var vertex in vertices)
            {
                vertex.GetEdges(children);
                foreach (var child in children) hashArray.AddUnique(child);
            }

            return edges;
        }

        #endregion

        #region Selection Extents/Center

        /// *********************************************************************
        /// <summary>
        /// Gets the selection center.
        /// </summary>
        /// <param name="nodeTransform">The node transform.</param>
        /// <param name="dimension">The dimension.</param>
        /// <param name="dimensionVector">The dimension vector.</param>
        /// <returns>IwVector3d.</returns>
        /// *********************************************************************
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension,
            out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // Parameters 0.5 on each axis give the midpoint of the local box, and that point is
            // then mapped by nodeTransform; a box from (0,0,0) to (2,4,6) gives (1,2,3) before the
            // transform.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(0.5, 0.5, 0.5));
        }

        /// *********************************************************************
        /// <summary>
        /// Gets the selection local bounding box.
        /// </summary>
        /// <returns>IwExtent3d.</returns>
        /// *********************************************************************
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // Returns the cached box while the flag is set, so the result reflects the vertices
            // present when it was first computed.
            if (BoundingBoxIsComputed) return SelectionBoundingBox;
            IwTArray<IwVertex> vertices = GetSelectedVertices();
            IwExtent3d bBox = new IwExtent3d();
            // Init resets the extent before any points are added; with no selected vertices the
            // box keeps that initial state.
            bBox.Init();
            foreach (var vertex in vertices)
            {
                bBox.AddPoint3d(vertex.Point);
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = bBox;
            return bBox;
        }

        #endregion

        #region Grow (rings-style), Shrink and Transform (settings)

        /// ***********************************************************************
        /// <summary>
        /// Gets the topology for selection grow.
        /// </summary>
        /// <param name="numberRings">The number rings.</param>
        /// <param name="maximumAngle">The maximum angle.</param>
        /// <returns>IwTArray{IIdentifiable}.</returns>
        /// ***********************************************************************
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> modifiedSelection = new IwTArray<IIdentifiable>();
            if (!(this is VertexSelection vertexSelection))
                return modifiedSelection;

            IwTArray<IwVertex> initialVertices = vertexSelection.GetSelectedVertices();
            // Each pass adds one ring: every vertex joined by an edge to a vertex in the current
            // set. On a path a-b-c-d with b selected, one ring gives b, a, c and two rings also
            // add d; zero or negative numberRings returns the selection unchanged.
            for (int i = 0; i < numberRings; i++)
            {
                IwTArray<IwVertex> ring = new IwTArray<IwVertex>();
                // The ring starts as a copy of the current set, so existing vertices are kept and
                // each new neighbour is appended only once through the hash array.
                ring.Append(initialVertices);
                IwHashArray<IwVertex> hashArray = new IwHashArray<IwVertex>(ring, 20);
                IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                foreach (var vertex in initialVertices)
                {
                    vertex.GetEdges(edges);
                    foreach (var edge in edges)
                    {
                        var otherVertex = edge.GetOtherVertex(vertex);
                        // Edges whose other end does not resolve to a vertex are skipped.
                        if (otherVertex != null)
                            hashArray.AddUnique(otherVertex);
                    }
                }

                // The grown ring replaces the working set so the next pass expands outward from
                // it.
                initialVertices.ReSet();
                initialVertices.Append(ring);
            }

            // Copies the final vertex set into the IIdentifiable result, keeping the existing
            // vertices first and each later ring after them.
            foreach (var edge in initialVertices)
                modifiedSelection.Add(edge);
            return modifiedSelection;
        }

        /// ***********************************************************************
        /// <summary>
        /// Gets the topology for selection shrink.
        /// </summary>
        /// <returns>IwTArray{IIdentifiable}.</returns>
        /// ***********************************************************************
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> modifiedSelection = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> hashArray = new IwHashArray<IIdentifiable>(modifiedSelection, 20);
            Dictionary<IwVertex, int> visitList = new Dictionary<IwVertex, int>();
            if (!(this is VertexSelection vertexSelection))
                return modifiedSelection;

            IwTArray<IwVertex> initialVertices = vertexSelection.GetSelectedVertices();
            // A selected vertex counts as on the boundary when any neighbour across one of its
            // edges lies outside the selection.
            foreach (var vertex in initialVertices)
            {
                IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                vertex.GetEdges(edges);
                foreach (var edge in edges)
                {
                    var otherVertex = edge.GetOtherVertex(vertex);
                    if (otherVertex != null)
                        if (!initialVertices.DoesContainElement(otherVertex, visitList))
                        {
                            hashArray.AddUnique(vertex);
                            // One outside neighbour is enough, so the scan stops and each vertex
                            // is added at most once.
                            break;
                        }
                }
            }

            // If every selected vertex lies on the boundary, the result is cleared and returned
            // empty; for example, a single selected vertex with any neighbour gives counts of 1
            // and 1, so nothing is returned.
            if (modifiedSelection.Size == initialVertices.Size)
                modifiedSelection.ReSet();
            return modifiedSelection;
        }

        #endregion
    }
}
