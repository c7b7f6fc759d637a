/*
 * Holds a selection of vertices, edges or faces on the control mesh of a SubD executive, and
 * creates the matching vertex, edge or face subclass through two factory methods. Copy makes a
 * duplicate of the selection. Static flood fills grow a set of vertices or faces outward through
 * neighbours that share their constrained status. The selection's vertices give its center, its
 * dimension (point, line, plane or volume) and a local bounding box. Soft-selection weights live
 * in a cache that ComputeVertexWeights builds and that ClearVertexWeights and serialization drop;
 * without the cache every vertex gets weight 1.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public abstract class AbstractPolySelection : AbstractTopologySelection
    {
        /// <summary>
        /// Cached soft vertex selection.
        /// </summary>
        internal SoftVertexSelection m_softVertexSelection;

        /// <summary>
        /// Gets all the edges that surround the selection. For vertex selections, all edges containing the selected
        /// vertices are returned. For edge selections, all edges adjacent to the selected edges are returned. For
        /// face selections, all edges surrounding the face selection are returned.
        /// </summary>
        public abstract IwTArray<IwPolyEdge> GetEdgesSurroundingSelection();

        /// <summary>
        /// Stores into the base AbsExecutive; the getter uses an "as" cast, so it yields null when
        /// that executive is not a SubDExecutive.
        /// </summary>
        public SubDExecutive SubDExecutive
        {
            get { return AbsExecutive as SubDExecutive; }
            private set { AbsExecutive = value; }
        }

        /// <summary>
        /// Gets the polybrep that owns the topology in this selection.
        /// </summary>
        public IwPolyBrep PolyBrep
        {
            // Dereferences SubDExecutive directly, so it throws a NullReferenceException when the
            // executive is not a SubDExecutive.
            get { return SubDExecutive.ControlMesh; }
        }

        /// <summary>
        /// Called before serialization to minimize footprint required.
        /// </summary>
        /// <param name="sc"></param>
        [System.Runtime.Serialization.OnSerializing]
        void BeforeSerialized(System.Runtime.Serialization.StreamingContext sc)
        {
            // Within this class only ComputeVertexWeights builds the cache again; until then
            // GetWeightedPolyVertices returns every selected vertex with weight 1.
            if (null != m_softVertexSelection)
            {
                // just remove the cache. this will be lazily restored later when needed
                m_softVertexSelection = null;
            }
        }

        /// <summary>
        /// Creates the specific selection type based on the given topology
        /// Decides which selection type to create based on whether the given
        /// topology is an edge, vertex or polyface
        /// </summary>
        public static AbstractPolySelection CreateSelection(SubDExecutive executive, IIdentifiable subObjectSelected)
        {
            // Handle vertices
            if (subObjectSelected is IwPolyVertex)
            {
                // A capacity of 0 is passed, and the single picked id is added right away, so the
                // result holds exactly one element.
                PolyVertexSelection currentSelection = new PolyVertexSelection(executive, 0);
                currentSelection.Add(subObjectSelected.UniqueId);
                return currentSelection;
            }

            // Handle edges
            if (subObjectSelected is IwPolyEdge)
            {
                PolyEdgeSelection currentSelection = new PolyEdgeSelection(executive, 0);
                currentSelection.Add(subObjectSelected.UniqueId);
                return currentSelection;
            }

            // Handle faces
            if (subObjectSelected is IwPolyFace)
            {
                PolyFaceSelection currentSelection = new PolyFaceSelection(executive, 0);
                currentSelection.Add(subObjectSelected.UniqueId);
                return currentSelection;
            }

            // should never get here!
            IwAssert.Fails();
            // Any object that is not a poly vertex, edge or face gets null, so callers must handle
            // a null selection.
            return null;
        }

        /// <summary>
        /// Creates an empty selection of the specified type.
        /// </summary>
        public static AbstractPolySelection CreateSelection(SubDExecutive executive, TopologyType selectionType, int maxUniqueIds = 0)
        {
            // Maps each topology type to its concrete subclass and passes the caller's capacity
            // through.
            switch (selectionType)
            {
                case TopologyType.Edges:
                    return new PolyEdgeSelection(executive, maxUniqueIds);
                case TopologyType.Faces:
                    return new PolyFaceSelection(executive, maxUniqueIds);
                case TopologyType.Vertices:
                    return new PolyVertexSelection(executive, maxUniqueIds);
                default:
                    // Any other TopologyType value falls back to an empty face selection, and the
                    // requested capacity is dropped in favour of 0.
                    return new PolyFaceSelection(executive, 0);
            }
        }

        protected AbstractPolySelection(AbstractExecutive pExecutive, TopologyType selectionType, int maxUniqueId = 0) : base(pExecutive, selectionType, maxUniqueId) { }

        protected AbstractPolySelection(AbstractExecutive pExecutive, TopologyType selectionType, params int[] indices) : base(pExecutive, selectionType, indices) { }

        /// <summary>
        /// Builds a fresh selection of the same type on the same executive, then copies the
        /// soft-selection settings, the mirror state and the ids.
        /// </summary>
        public AbstractPolySelection Copy()
        {
            int upperBoundOfSelection = 0;

            AbstractPolySelection polySel = CreateSelection(this.SubDExecutive, this.SelectionType, upperBoundOfSelection);

            polySel.SoftSelectionEnabled = this.SoftSelectionEnabled;
            polySel.SoftSelectionRings = this.SoftSelectionRings;
            polySel.FirstObjectSelected = this.FirstObjectSelected;
            polySel.FirstObjectTransform = this.FirstObjectTransform;
            polySel.SecondObjectSelected = this.SecondObjectSelected;

            // A new HashSet is built so that later edits to either selection leave the other
            // unchanged; the soft-vertex cache is not carried over, so the copy reports weight 1
            // until its weights are computed again.
            polySel.Selection = new HashSet<int>(this.Selection);

            return polySel;
        }

        /// <summary>
        /// Picks its method from the runtime subclass: vertices give every face around them, edges
        /// give the faces of all their radial edges, and faces give the selected faces themselves;
        /// any other subclass gets an empty array.
        /// </summary>
        public IwTArray<IwPolyFace> GetFacesAdjacentToSelection()
        {
            // Get a list of the adjacent faces (not the ones selected, just the ones attached)
            IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();

            // Handle vertex selections
            PolyVertexSelection polyVertexSelection = this as PolyVertexSelection;
            if (polyVertexSelection != null)
            {
                // The dictionary works as a set, so a face shared by two selected vertices is
                // added once, in the order it is first reached.
                Dictionary<IwPolyFace, IwPolyFace> uniqueFaces = new Dictionary<IwPolyFace, IwPolyFace>();
                IwTArray<IwPolyVertex> selectedVertices = polyVertexSelection.GetSelectedVertices();
                IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
                foreach (IwPolyVertex vertex in selectedVertices)
                {
                    // The same vertexFaces buffer is passed for each selected vertex, which avoids
                    // allocating a new array per vertex.
                    vertex.GetPolyFaces(vertexFaces);
                    foreach (IwPolyFace face in vertexFaces)
                    {
                        // Only add unique faces
                        if (!uniqueFaces.ContainsKey(face))
                        {
                            uniqueFaces.Add(face, face);
                            adjacentFaces.Add(face);
                        }
                    }
                }
            }
            else
            {
                // Handle edge selections
                PolyEdgeSelection polyEdgeSelection = this as PolyEdgeSelection;
                if (polyEdgeSelection != null)
                {
                    Dictionary<IwPolyFace, IwPolyFace> uniqueFaces = new Dictionary<IwPolyFace, IwPolyFace>();
                    IwTArray<IwPolyEdge> selectedEdges = polyEdgeSelection.GetSelectedEdges(false);//no area less filter
                    IwTArray<IwPolyEdge> edgeRadials = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyEdge edge in selectedEdges)
                    {
                        edge.GetAllRadials(edgeRadials);
                        foreach (IwPolyEdge radial in edgeRadials)
                        {
                            IwPolyFace face = radial.PolyFace;
                            // Radials whose PolyFace is null add nothing, so only real faces reach
                            // the result.
                            if (null != face && !uniqueFaces.ContainsKey(face))
                            {
                                uniqueFaces.Add(face, face);
                                adjacentFaces.Add(face);
                            }

                        }
                    }
                }
                else
                {
                    // Handle face selections
                    PolyFaceSelection polyFaceSelection = this as PolyFaceSelection;
                    if (polyFaceSelection != null)
                    {
                        // The face case returns the selected faces rather than their neighbours.
                        adjacentFaces = polyFaceSelection.GetSelectedFaces();
                    }
                }
            }
            return adjacentFaces;
        }

        /// <summary>
        /// Starting with the vertices that are passed in, move out to a list of all the vertices
        /// that are connected and have the same constrained status.
        /// </summary>
        public static IwTArray<IwPolyVertex> GetConnectedConstrainedVertices(IwTArray<IwPolyVertex> verts)
        {
            // The status of the first seed vertex sets the target, and the fill only crosses into
            // vertices whose IsConstrainedToReference matches it.
            bool isConstrained = false;
            IwTArray<IwPolyVertex> returnVertices = new IwTArray<IwPolyVertex>();
            // returnVertices is never appended to directly; it gains entries only through
            // uniqueness, which is built over it, so seeds and reached vertices end up in the
            // returned array.
            IwHashArray<IwPolyVertex> uniqueness = new IwHashArray<IwPolyVertex>(returnVertices, 20);
            IwTArray<IwPolyEdge> actualWorkingList = new IwTArray<IwPolyEdge>();

            if (verts.Size > 0)
            {
                IwTArray<IwPolyVertex> iterateList = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> workingList = new IwTArray<IwPolyVertex>(verts);
                isConstrained = ((IwListNode)verts[0]).IsConstrainedToReference;

                foreach (IwPolyVertex vertex in workingList)
                {
                    uniqueness.AddUnique(vertex);
                }

                // Breadth-first rings: each pass visits the edges of the current frontier, and the
                // loop ends when a pass finds no new matching vertex.
                while (workingList.Size > 0)
                {
                    iterateList.ReSet();
                    foreach (IwPolyVertex vertex in workingList)
                    {
                        vertex.GetPolyEdges(actualWorkingList);
                        foreach (IwPolyEdge edge in actualWorkingList)
                        {
                            IwPolyVertex start = edge.StartVertex;
                            IwPolyVertex end = edge.EndVertex;

                            // Because of the else-if, at most one endpoint per edge is added, and
                            // the start vertex is tested first.
                            if (!uniqueness.Contains(start) && ((IwListNode)start).IsConstrainedToReference == isConstrained)
                            {
                                iterateList.Add(start);
                                uniqueness.AddUnique(start);
                            }
                            else if (!uniqueness.Contains(end) && ((IwListNode)end).IsConstrainedToReference == isConstrained)
                            {
                                iterateList.Add(end);
                                uniqueness.AddUnique(end);
                            }
                        }
                    }
                    // The vertices found in this pass become the next frontier.
                    workingList.ReSet();
                    workingList.Append(iterateList);
                }
            }

            return returnVertices;
        }

        /// <summary>
        /// Starting with the faces that are passed it, move out to a list of all the faces
        /// that are connected and have the same constrained status.
        /// </summary>
        public static IwTArray<IwPolyFace> GetConnectedConstrainedFaces(IwTArray<IwPolyFace> faces)
        {
            // A face counts as constrained only when all of its vertices are constrained; one free
            // vertex on the first face switches the search to unconstrained faces.
            bool isConstrained = true;
            IwTArray<IwPolyFace> returnFaces = new IwTArray<IwPolyFace>();
            IwHashArray<IwPolyFace> uniqueness = new IwHashArray<IwPolyFace>(returnFaces, 20);
            // alreadyVisited records every neighbour that has been tested, matching or not, so a
            // neighbour that failed is not tested again; uniqueness records only the matches.
            IwHashArray<IwPolyFace> alreadyVisited = new IwHashArray<IwPolyFace>(new IwTArray<IwPolyFace>(), 20);
            IwTArray<IwPolyEdge> actualWorkingList = new IwTArray<IwPolyEdge>();

            if (faces.Size > 0)
            {
                IwTArray<IwPolyFace> iterateList = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> workingList = new IwTArray<IwPolyFace>(faces);
                IwPolyFace firstface = faces[0];
                IwTArray<IwPolyVertex> faceVerts = new IwTArray<IwPolyVertex>();
                firstface.GetPolyVerticesFaster(faceVerts);
                foreach (IwPolyVertex vert in faceVerts)
                {
                    if (!((IwListNode)vert).IsConstrainedToReference)
                    {
                        isConstrained = false; // first face is unconstrained set search to look for unconstrained faces
                        break;
                    }
                }

                foreach (IwPolyFace face in workingList)
                {
                    uniqueness.AddUnique(face);
                }

                while (workingList.Size > 0)
                {
                    iterateList.ReSet();
                    foreach (IwPolyFace face in workingList)
                    {
                        IwTArray<IwPolyFace> adjacents = new IwTArray<IwPolyFace>();
                        // A new adjacents array is allocated for each face in the frontier.
                        face.GetAdjacentPolyFaces(false, 0.0, adjacents, (HashSet<IwPolyFace>)null);
                        foreach (IwPolyFace adjface in adjacents)
                        {
                            if (!alreadyVisited.Contains(adjface))
                            {
                                IwTArray<IwPolyVertex> adjFaceverts = new IwTArray<IwPolyVertex>();
                                adjface.GetPolyVerticesFaster(adjFaceverts);
                                bool isAdjConstrained = true;
                                foreach (IwPolyVertex vert in adjFaceverts)
                                {//check all adjacents for  matching constrains
                                    // For example, a neighbour with two constrained vertices and
                                    // one free vertex is unconstrained, and it joins only when the
                                    // search targets unconstrained faces.
                                    if (!((IwListNode)vert).IsConstrainedToReference) isAdjConstrained = false;
                                }
                                if (isAdjConstrained == isConstrained)
                                {
                                    iterateList.Add(adjface);
                                    uniqueness.AddUnique(adjface);
                                    alreadyVisited.AddUnique(adjface);
                                }
                                else
                                {
                                    alreadyVisited.AddUnique(adjface);
                                }
                            }
                        }
                    }
                    workingList.ReSet();
                    // The faces found in this pass become the next frontier, and the loop stops
                    // once no matching neighbour is found.
                    workingList.Append(iterateList);
                }
            }

            return returnFaces;
        }

        /// <summary>
        /// A positive FirstObjectSelected turns on mirroring through FirstObjectTransform;
        /// otherwise the point is returned unchanged.
        /// </summary>
        public IwVector3d GetMirroredPoint(IwVector3d origPnt)
        {
            if (this.FirstObjectSelected > 0)
            {
                return this.FirstObjectTransform.MirrorPoint(origPnt);
            }
            return origPnt;
        }

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // These are the defaults for a volume: they stay in place when the points are not
            // coplanar or their normal comes out degenerate.
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);

            if (this.Selection.Count == 0)
            {
                return IwVector3d.Zero;
            }

            // centerpoint sums the transformed positions of the non-null vertices, and vertcount
            // counts them for the average.
            IwVector3d centerpoint = IwVector3d.Zero;

            IwTArray<IwPolyVertex> vertices = GetPolyVertices();
            int vertcount = 0;

            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex != null)
                {
                    centerpoint += nodeTransform.TransformPoint(vertex.Point);
                    ++vertcount;
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            // With one vertex the center is that mirrored point; with none (ids present but no
            // vertices resolved) the unmirrored origin is returned.
            if (vertices.Size < 2)
            {
                dimension = 0;
                dimensionVector = new IwVector3d(0, 0, 0);

                if (vertices.Size == 1)
                {
                    return this.GetMirroredPoint(nodeTransform.TransformPoint(vertices[0].Point));
                }

                return new IwVector3d(0, 0, 0);
            }

            // Two vertices form a line: for example (0,0,0) and (2,0,0) give dimension 1,
            // direction (1,0,0) and center (1,0,0). A near-zero direction is left as it is rather
            // than unitized.
            if (vertices.Size == 2)
            {
                dimension = 1;
                dimensionVector = nodeTransform.TransformPoint(vertices[1].Point) - nodeTransform.TransformPoint(vertices[0].Point);
                if (dimensionVector.LengthSquared() > 1e-12 * 1e-12)
                {
                    dimensionVector.Unitize();
                }
            }
            else // Traverse the points of the selection and compute the normal using a 3 point normal
            {

                IwVector3d normal = new IwVector3d(0.0, 0.0, 0.0);
                IwVector3d firstPoint = nodeTransform.TransformPoint(vertices[0].Point);
                IwVector3d secondPoint = nodeTransform.TransformPoint(vertices[1].Point);
                IwVector3d thirdPoint = new IwVector3d();
                IwVector3d edge0 = new IwVector3d();
                IwVector3d edge1 = new IwVector3d();
                IwVector3d crossTemp = new IwVector3d();
                int pointCounter;

                // Sums edge0 * edge1 over each consecutive triple around the closed loop; for n =
                // 3 the triples are (0,1,2), then (1,2,0) inside the last iteration, then (2,0,1)
                // after the loop, so every corner counts once.
                for (pointCounter = 2; pointCounter < vertices.Size; pointCounter++)
                {
                    IwVector3d previousPoint = nodeTransform.TransformPoint(vertices[pointCounter - 1].Point);
                    IwVector3d beforePreviousPoint = nodeTransform.TransformPoint(vertices[pointCounter - 2].Point);
                    thirdPoint = nodeTransform.TransformPoint(vertices[pointCounter].Point);
                    edge0 = previousPoint - beforePreviousPoint;
                    edge1 = thirdPoint - previousPoint;
                    crossTemp = edge0 * edge1;
                    normal += crossTemp;

                    // On the case of the last point we want to use the first point with the second to last point so check for a check for it
                    if (pointCounter == vertices.Size - 1)
                    {
                        crossTemp = thirdPoint - previousPoint;
                        edge1 = firstPoint - thirdPoint;
                        crossTemp = crossTemp * edge1;
                        normal += crossTemp;
                    }
                }
                edge0 = firstPoint - nodeTransform.TransformPoint(vertices[vertices.Size - 1].Point);
                edge1 = secondPoint - firstPoint;
                crossTemp = edge0 * edge1;
                normal += crossTemp;

                // The squared length is compared with 1e-24, that is a length of 1e-12; a shorter
                // sum, as for collinear points, leaves dimension 3 and the plain average.
                if (normal.LengthSquared() > 1e-12 * 1e-12)
                {
                    normal.Unitize();

                    // Normal wasn't zero so now check to see if the selection
                    // was a plane, and if so set that.
                    IwVector3d centerPoint = firstPoint;
                    // The tolerance grows with the size of the first point: if its largest
                    // dimension is 1000 the limit is 1e-6 * 1001, about 0.001.
                    double distBetweenResults = 1e-6 * (1 + centerPoint.MaxDimension); // tolerance
                    double dist;

                    for (pointCounter = 1; pointCounter < vertices.Size; pointCounter++)
                    {
                        IwVector3d checkVertex = nodeTransform.TransformPoint(vertices[pointCounter].Point);
                        IwGeometryUtilities.PlanePointDistance(centerPoint, normal, checkVertex, out dist);
                        if (dist > distBetweenResults)
                        {
                            // A single point off the plane makes the selection a volume: the
                            // mirrored average is returned with dimension 3 and vector (1,1,1).
                            return this.GetMirroredPoint(centerpoint / vertcount);
                        }
                    }
                    // All points lie on the plane, so the selection is a plane whose dimension
                    // vector is its unit normal.
                    dimension = 2;
                    dimensionVector = normal;
                }
            }

            // The average uses vertcount, which leaves out null vertices, and is then mirrored
            // when mirroring is active.
            IwVector3d center = centerpoint / vertcount;
            return this.GetMirroredPoint(center);
        }

        /// <summary>
        /// Unlike GetSelectionCenter, no node transform is applied, so the box is in the mesh's
        /// local coordinates.
        /// </summary>
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // If nothing is selected return an empty extent3d
            if (this.Selection.Count == 0)
            {
                return IwExtent3d.Empty;
            }

            IwExtent3d bbox = IwExtent3d.Empty;

            // Add each vertex to the bounding box
            foreach (IwPolyVertex vertex in GetPolyVertices())
            {
                bbox.AddPoint3d(vertex.Point);
            }
            return bbox;
        }

        public override IwTArray<WeightedPolyVertex> GetWeightedPolyVertices()
        {
            // The null cache means no weights have been computed yet, so every vertex gets weight
            // 1 and moves with the selection in full.
            if (null == m_softVertexSelection)
            {
                // If there are no weighting vertices, the weighting functor (computed for the soft selection) will be empty)
                // So we just need to return the PolyVertices in the selection and un-weight them
                IwTArray<WeightedPolyVertex> pts = new IwTArray<WeightedPolyVertex>();

                foreach (IwPolyVertex polyVert in GetPolyVertices())
                {
                    pts.Add(new WeightedPolyVertex(polyVert, 1));
                }

                return pts;
            }
            else
            {
                return m_softVertexSelection.GetWeightedVertices();
            }
        }

        /// <summary>
        /// Computes vertex weightings with respect to initial mouse down location
        /// </summary>
        public override void ComputeVertexWeights(IVertexWeightingFunctor weightingFunctor)
        {
            // Replaces any earlier cache, so the latest weighting functor decides the weights that
            // GetWeightedPolyVertices returns.
            m_softVertexSelection = new SoftVertexSelection(this, weightingFunctor);
        }

        /// <summary>
        /// Clears the vertex weighting function between operations
        /// </summary>
        public override void ClearVertexWeights()
        {
            // Once the cache is cleared, GetWeightedPolyVertices goes back to weight 1 for each
            // selected vertex.
            if (null != m_softVertexSelection)
            {
                m_softVertexSelection = null;
            }
        }
    }
}
