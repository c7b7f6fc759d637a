/*
 * Keeps a set of picked B-rep vertices by id, resolves each id through the brep's vertex lookup,
 * and returns typed arrays through GetSelectedVertices. Placement starts from the box spanned by
 * the vertex points in brep-local coordinates. GetSelectionCenter maps the middle of that box
 * through the node transform, and GetSelectionTransform uses it as the origin of its frame. The
 * edge queries return each edge that touches a selected vertex, listed once. Growing and shrinking
 * both work through edge adjacency: grow adds the far ends of incident edges ring by ring, and
 * shrink picks out the selected vertices that reach an unselected one.
 */
using Teltazo.SolidsSharp.Attributes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    [System.Serializable]
    public class VertexSelection : AbstractBrepSelection
    {

        internal VertexSelection(BrepExecutive pExecutive) : base(pExecutive, TopologyType.Vertices) { }

        public override int GetMaxUniqueId()
        {
            // This is the highest id issued by the brep's vertex mapper, matching the vertex
            // lookup in GetObjectFromID.
            return Brep.VertexIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Brep.GetVertexFromID(id);
        }

        //Use this method to type cast a vertices to the appropriate class
        public IwTArray<IwVertex> GetSelectedVertices()
        {
            return this.GetSelected<IwVertex>(); ;
        }

        public override bool IsSubObjectHidden(int id)
        {
            var v = Brep.GetVertexFromID(id);
            // A vertex that does not resolve from its id counts as not hidden; only a vertex that
            // is found and is invisible reports true.
            if (v == null || v.IsVisible)
            {
                return false;
            }
            return true;
        }

        public void AddReference(IwVertex vertex)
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
            IwTArray<IwVertex> selectedVertices = GetSelectedVertices();
            // An empty selection yields a default placement. This early return skips the center
            // computation and leaves the out values at 3 and (1,1,1).
            if (selectedVertices.Size == 0)
            {
                return new IwAxis2Placement(false);
            }
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            IwVector3d vv = default(IwVector3d), uu = default(IwVector3d);
            foreach (var v in selectedVertices)
            {

                v.GetFaces(faces);
                var n = IwVector3d.Zero;
                foreach (var f in faces)
                {
                    n += nodeTransform.TransformVector(f.GetNormal());

                }
                n = n / faces.Size;
                normal = normal + n;
            }
            // The frame's normal is set to +Z here, so MakeUnitOrthoVectors yields the in-plane
            // pair vv and uu. These become the placement axes around the selection center.
            normal = new IwVector3d(0, 0, 1);

            normal.MakeUnitOrthoVectors(null, ref normal, ref vv, ref uu);

            // Make a transform from the center with a normal pointing in z
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), vv, uu);
        }

        /// <summary>
        /// Element level - Getting the vertices from the selected items
        /// </summary>
        public override IwTArray<IwVertex> GetVerticesOfSelection()
        {
            return GetSelectedVertices();
        }

        /// <summary>
        /// Element level - GetEdges
        /// </summary>
        public override IwTArray<IwEdge> GetEdgesOfSelection()
        {
            // At vertex level, the edges of the selection are the edges that touch any selected
            // vertex.
            return GetEdgesSurroundingSelection();
        }

        /// <summary>
        /// Element level - GetEdgesSurroundingSelection
        /// </summary>
        public override IwTArray<IwEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            // edges is filled through uniqueHashArray, so an edge joining two selected vertices
            // appears once.
            IwHashArray<IwEdge> uniqueHashArray = new IwHashArray<IwEdge>(edges, 20);
            IwTArray<IwVertex> selectedVertices = GetSelectedVertices();

            // buffer is reused to hold each selected vertex's incident edges in turn.
            IwTArray<IwEdge> buffer = new IwTArray<IwEdge>();
            foreach (var v in selectedVertices)
            {
                v.GetEdges(buffer);
                foreach (var e in buffer)
                {
                    uniqueHashArray.AddUnique(e);
                }
            }
            return edges;
        }

        /// <summary>
        /// Center of the local bounding box of the selection, transformed by the node transform
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // This is the middle of the local box in each axis: vertex points (0,0,0) and (2,4,6)
            // give (1,2,3), which is then mapped into node space.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(.5, .5, .5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            IwTArray<IwVertex> vertices = GetSelectedVertices();
            IwExtent3d box = new IwExtent3d();
            // Init starts an empty extent that AddPoint3d widens. With no vertices selected, the
            // empty extent is returned.
            box.Init();
            foreach (var vertex in vertices)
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

            var visitedVertices = new Dictionary<IwVertex, int>();
            VertexSelection vertexSelection = this as VertexSelection;
            if (vertexSelection != null)
            {
                var selectedVertices = vertexSelection.GetSelectedVertices();
                var olderVertices = new IwTArray<IwVertex>();

                // Each pass is one ring: the set is replaced by itself plus the far end of every
                // edge that touches it. On a chain A-B-C-D with B selected, one ring gives A, B, C
                // and two rings add D. A numberRings of 0 returns the selection as it is.
                for (int lev = 0; lev < numberRings; lev++)
                {

                    var nextLocalVertices = new IwTArray<IwVertex>();
                    // The next set starts with the current members, so growing never drops a
                    // vertex. nextHashArray adds only vertices that are not already present.
                    nextLocalVertices.Append(selectedVertices);
                    IwHashArray<IwVertex> nextHashArray = new IwHashArray<IwVertex>(nextLocalVertices, 20);
                    var buffer = new IwTArray<IwEdge>();
                    foreach (var v in selectedVertices)
                    {
                        v.GetEdges(buffer);
                        foreach (var e in buffer)
                        {
                            var of = e.GetOtherVertex(v);
                            // An edge whose other end comes back null adds nothing.
                            if (of != null)
                            {
                                nextHashArray.AddUnique(of);
                            }
                        }

                    }

                    // The set is cleared and refilled only after the pass, so vertices found in
                    // this ring are expanded in the next pass, not in this one.
                    selectedVertices.ReSet();
                    selectedVertices.Append(nextLocalVertices);
                }

                foreach (var v in selectedVertices)
                {
                    theReturn.Add(v);
                }
            }
            return theReturn;
        }


        /// <summary>
        /// GetTopologyForSelectionShrink
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> theReturn = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> unique = new IwHashArray<IIdentifiable>(theReturn, 20);
            Dictionary<IwVertex, int> visitedVertices = new Dictionary<IwVertex, int>();
            VertexSelection vertexSelection = (this as VertexSelection);
            if (vertexSelection != null)
            {
                var s1 = vertexSelection.GetSelectedVertices();
                var vertexBuffer = new IwTArray<IwVertex>();
                foreach (var v in s1)
                {
                    IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                    v.GetEdges(edges);
                    foreach (var e in edges)
                    {
                        var oppoEnd = e.GetOtherVertex(v);
                        if (oppoEnd != null)
                        {
                            // A selected vertex is kept as soon as any neighbor along an edge lies
                            // outside the selection. The break stops scanning that vertex's edges
                            // after the first hit, and unique keeps each vertex once.
                            if (!s1.DoesContainElement(oppoEnd, visitedVertices))
                            {

                                unique.AddUnique(v);
                                break;
                            }
                        }
                    }
                }
                // If every selected vertex reaches outside, the result is cleared. On a chain
                // A-B-C-D-E, selecting B, C, D returns B and D, while selecting only B and C
                // returns nothing.
                if (theReturn.Size == s1.Size)
                {
                    theReturn.ReSet();
                }
            }
            return theReturn;
        }
    }
}
