/*
 * Implements the vertex flavour of the poly selection, where selected ids are resolved to vertices
 * through the PolyBrep id mappers, and those mappers are regenerated on demand before the maximum
 * id is read. GetSelectionTransform turns the selected vertices into an axis placement: it
 * averages face normals into a Z direction, takes a Y hint from one, two or three vertices, and
 * gets the centre from GetSelectionCenter or the UI callback. The grow and shrink methods each
 * return a candidate list of vertices for the caller to apply, and GetEdgesSurroundingSelection
 * collects the edges that start at the selected vertices.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Polygon = Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Subclass of IwPolySelection used to make it easier to work with a selection
    /// of POLY_VERTEX
    /// </summary>
    [PersistedContract("psiw.subcommands.polyvertexselection", 1)]
    [Serializable]
    public class PolyVertexSelection : AbstractPolySelection
    {
        public PolyVertexSelection(SubDExecutive pExecutive) : base(pExecutive) { }
        public override TopologyType SelectionType
        {
            get { return TopologyType.Vertex; }
        }
        /// <summary>
        /// Builds the id mappers if the vertex mapper is missing, so the first call after they are
        /// cleared still returns a valid upper bound.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            //update the Id Mapper if needed
            if (PolyBrep.VertexIdMapper == null)
            {
                //we need to generate the ids
                PolyBrep.IDMappersRegenerate();
            }

            return PolyBrep.VertexIdMapper.GetMaxUniqueID();
        }
        /// <summary>
        /// An id with no vertex counts as not hidden, so only an existing vertex whose IsVisible is
        /// false returns true.
        /// </summary>
        public override bool IsSubObjectHidden(int id)
        {
            Polygon.IwPolyVertex polyVertex = PolyBrep.IDMappersGetPolyVertex(id);

            if (polyVertex == null || polyVertex.IsVisible)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        protected override IIdentifiable GetObjectFromID(int id)
        {
            return PolyBrep.IDMappersGetPolyVertex(id);
        }
        public IwTArray<IwPolyVertex> GetSelectedVertices()
        {
            return GetSelected<IwPolyVertex>();
        }
        public void AddReference(IwPolyVertex vertex)
        {
            Add(vertex);
        }
        /// <summary>
        /// Counts the selected vertices, since GetPolyVertices returns the selection itself.
        /// </summary>
        public override int GetNumberOfVertices()
        {
            return GetPolyVertices().Size;
        }

        /// <summary>
        /// Returns an empty placement for an empty selection. The Z axis comes from per-vertex
        /// normals, and the Y hint comes from vertex geometry depending on the selection size. The
        /// centre and dimension outputs come from the UI callback or from GetSelectionCenter.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d zAcum = IwVector3d.Zero;

            IwVector3d yVector = IwVector3d.Zero;

            IwTArray<IwPolyVertex> polyVertices = GetSelectedVertices();
            if (polyVertices.Size == 0)
            {
                return new IwAxis2Placement(false);
            }

            double smallAngle = 20;

            //get the normals of the vertices
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            // Normals are gathered only for selections of fewer than 100 vertices. A larger
            // selection leaves zAcum zero, and the check below then replaces it with world Z.
            if (polyVertices.Size < 100)
            {
                foreach (Polygon.IwPolyVertex polyVertex in polyVertices)
                {
                    if (polyVertex != null)
                    {
                        IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                        polyVertex.GetPolyFaces(polyFaces);

                        IwVector3d normal = IwVector3d.Zero;
                        foreach (Polygon.IwPolyFace polyFace in polyFaces)
                        {
                            normal += nodeTransform.TransformVector(polyFace.GetNormal());
                        }
                        // Each vertex normal is the mean of the node-space normals of its adjacent
                        // faces.
                        normal /= polyFaces.Size;
                        normals.Add(normal);
                        zAcum += normal;
                    }
                }
                // zAcum holds the sum of the vertex normals here. If any single normal is more
                // than 20 degrees from that sum, the selection is treated as non-planar and Z
                // falls back to world Z.
                foreach (IwVector3d normal in normals)
                {
                    //if this normal is significantly different from the average, then we have a much more complex
                    //selection and shouldn't be using the rotational frame, which is attempting to lock onto a 2D flat
                    //selection of vertices.
                    if (normal.LengthSquared() > 1e-24 && zAcum.LengthSquared() > 1e-24 && normal.AngleBetweenInDegrees(zAcum) > smallAngle)
                    {
                        zAcum = IwVector3d.UnitZ;
                        break;
                    }
                }
            }

            //set up our tranform
            bool needsPerpendicularPlacement = false;
            IwVector3d xVector = new IwVector3d(0, 0, 0);
            // Covers both the large-selection path and normals that cancel each other out, so Z
            // always has a direction.
            if (zAcum.LengthSquared() < 1e-24)
            {
                //set to world normal
                zAcum = new IwVector3d(0, 0, 1);
            }

            IwVector3d yAcum = IwVector3d.Zero;



            //vertex - use the edge that touches it only, or its normal
            if (polyVertices.Size == 1)
            {
                Polygon.IwPolyVertex vertex = polyVertices[0];
                // For a lamina vertex, Y follows the first lamina edge that starts at it, in node
                // space. If no such edge gives a non-zero vector, the first starting edge is used
                // instead.
                if (vertex.IsLaminaVertex())
                {
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    vertex.GetStartingPolyEdges(edges);
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (edge.IsLamina())
                        {
                            yAcum = nodeTransform.TransformPoint(edge.EndPoint) - nodeTransform.TransformPoint(edge.StartPoint);
                            break;
                        }
                    }
                    if (yAcum.LengthSquared() < 1e-24)
                    {
                        yAcum = nodeTransform.TransformPoint(edges[0].EndPoint) - nodeTransform.TransformPoint(edges[0].StartPoint);
                    }
                }
            }

            //2 equal length points, used for the Y Axis and our default Z?
            if (polyVertices.Size == 2)
            {
                yAcum = nodeTransform.TransformPoint(polyVertices[1].Point) - nodeTransform.TransformPoint(polyVertices[0].Point);
            }

            //3, use them as our default
            if (polyVertices.Size == 3)
            {
                //use the cross product as our Z
                IwVector3d p0 = nodeTransform.TransformPoint(polyVertices[0].Point);
                IwVector3d p1 = nodeTransform.TransformPoint(polyVertices[1].Point);
                yAcum = nodeTransform.TransformPoint(polyVertices[2].Point) - p0;

                IwVector3d p0_p1 = p1 - p0;

                IwVector3d z = yAcum * p0_p1;
                if (z.LengthSquared() > 1e-24)
                {
                    needsPerpendicularPlacement = true;

                    z.Unitize();
                    zAcum = z;
                    yVector = zAcum * yAcum;
                    yVector.Unitize();
                    //it is already perpendicular, because of the previous cross product
                    xVector = yAcum;

                }
            }
            else if (yAcum.LengthSquared() > 1e-24)
            {
                yAcum.Unitize();

                needsPerpendicularPlacement = true;

                zAcum = yAcum * zAcum * yAcum;
                // A near-zero result means Z was parallel to Y. In that case the world X axis is
                // projected the same way, so the frame still has a perpendicular Z.
                if (zAcum.LengthSquared() < 1e-12)
                {
                    zAcum.Set(1, 0, 0);
                    zAcum = yAcum * zAcum * yAcum;
                }
                zAcum.MakeUnitOrthoVectors(yAcum, out zAcum, out xVector, out yVector);
            }

            // Covers selections with no usable Y hint, including degenerate triangles, by deriving
            // X and Y from Z alone.
            if (!needsPerpendicularPlacement)
            {
                zAcum.MakeUnitOrthoVectors(null, out zAcum, out xVector, out yVector);
            }

            IwVector3d sizeCenter = default(IwVector3d);
            int localDimension = 0;
            IwVector3d localDimensionCheck = default(IwVector3d);
            IwVector3d edgeCenter = default(IwVector3d);

            //checking to see if we are not at origin center
            if (polyVertices.Size == 1 && GlobalCore.UICallback.GetSubDSelectionCenter(SubDExecutive.Parent, out sizeCenter, out localDimension, out localDimensionCheck))
            {
                sizeCenter = nodeTransform.TransformPoint(sizeCenter);
                dimension = localDimension;
                dimensionVector = localDimensionCheck;
            }
            else
            {
                sizeCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);
                // Only the dimension outputs of this callback are used, and only when they report
                // fewer than 3 dimensions; edgeCenter itself is discarded.
                if (GlobalCore.UICallback.GetSubDSelectionCenter(SubDExecutive.Parent, out edgeCenter, out localDimension, out localDimensionCheck))
                {
                    sizeCenter = nodeTransform.TransformPoint(sizeCenter);
                    if (localDimension < 3)
                    {
                        dimension = localDimension;
                        dimensionVector = localDimensionCheck;
                    }
                }
            }

            return new IwAxis2Placement(sizeCenter, xVector, yVector);
        }
        /// <summary>
        /// Returns the selected vertices
        /// </summary>
        public override IwTArray<Polygon.IwPolyVertex> GetPolyVertices()
        {
            return GetSelected<IwPolyVertex>();
        }
        /// <summary>
        ///gets the boundary edges of the selection 
        /// </summary>
        public override IwTArray<Polygon.IwPolyEdge> GetEdgesSurroundingSelection()
        {
            var edges = new IwTArray<Polygon.IwPolyEdge>();
            var edgesAdded = new IwHashArray<Polygon.IwPolyEdge>(edges, 20);

            IwTArray<IwPolyVertex> polyVertices = GetSelectedVertices();

            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex polyVertex in polyVertices)
            {
                polyVertex.GetStartingPolyEdges(tempEdges);
                foreach (IwPolyEdge edge in tempEdges)
                {
                    edgesAdded.AddUnique(edge);
                }
            }
            return edges;
        }

        /// <summary>
        /// Each ring replaces the working set with the far ends of all edges touching the previous
        /// set. The result is therefore the neighbours of the last ring, not a union: for a chain
        /// A-B-C-D with B selected, one ring yields {A, C} and two rings yield {B, D}. With zero
        /// rings the current selection is returned unchanged.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> newTopology = new IwTArray<IIdentifiable>();
            PolyVertexSelection vertexSelection = this;
            if (vertexSelection != null)
            {
                IwTArray<IwPolyVertex> previousSelection = vertexSelection.GetSelectedVertices();
                for (int i = 0; i < numberRings; i++)
                {

                    // Each ring gets a fresh list and hash, so duplicates are removed within a
                    // ring but not against earlier rings.
                    IwTArray<IwPolyVertex> newRing = new IwTArray<IwPolyVertex>();
                    IwHashArray<IwPolyVertex> ringVertices = new IwHashArray<IwPolyVertex>(newRing, 20);
                    foreach (IwPolyVertex polyVertex in previousSelection)
                    {
                        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                        polyVertex.GetPolyEdges(polyEdges);
                        foreach (IwPolyEdge edge in polyEdges)
                        {
                            IwPolyVertex otherVertex = edge.GetOtherVertex(polyVertex);
                            if (otherVertex != null)
                            {
                                ringVertices.AddUnique(otherVertex);
                            }
                        }
                    }
                    // Reset and Append overwrite the working list in place, so the next pass
                    // iterates only the ring just built.
                    previousSelection.ReSet();
                    previousSelection.Append(newRing);
                }


                foreach (IwPolyVertex polyVertex in previousSelection)
                {
                    newTopology.Add(polyVertex);
                }
            }

            return newTopology;
        }

        /// <summary>
        /// Returns the boundary vertices of the selection, meaning those with at least one
        /// neighbour outside it, as the vertices to erode. The same dictionary is passed to every
        /// DoesContainElement call as its lookup helper.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> newTopology = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> topologyHash = new IwHashArray<IIdentifiable>(newTopology, 20);


            Dictionary<IwPolyVertex, int> previousHandleDictionary = new Dictionary<IwPolyVertex, int>();
            PolyVertexSelection vertexSelection = this;
            if (vertexSelection != null)
            {
                IwTArray<IwPolyVertex> parentSelection = vertexSelection.GetSelected<IwPolyVertex>();
                foreach (IwPolyVertex vertex in parentSelection)
                {
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    vertex.GetPolyEdges(edges);
                    foreach (IwPolyEdge edge in edges)
                    {
                        IwPolyVertex otherVertex = edge.GetOtherVertex(vertex);
                        if (otherVertex != null && !parentSelection.DoesContainElement(otherVertex, previousHandleDictionary))
                        {
                            //at least one edge with the other vertex not selected
                            //then we consider this an erodible selection
                            topologyHash.AddUnique(vertex);
                            // One unselected neighbour is enough to mark the vertex, so its
                            // remaining edges are skipped.
                            break;
                        }
                    }
                }

                //if none were eroded just consider it selected all
                if (newTopology.Size == parentSelection.Size)
                {

                    newTopology.ReSet();
                }
            }

            return newTopology;
        }
    }
}
