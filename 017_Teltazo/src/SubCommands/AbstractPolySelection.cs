/*
 * Defines the shared behaviour of vertex, edge and face selections on a SubD control mesh:
 * building the right concrete selection, copying it, and deriving geometry from it. Static
 * factories pick a PolyVertexSelection, PolyEdgeSelection or PolyFaceSelection from an input
 * object, a list or a TopologyType. Instance methods turn the selected indices into faces, a
 * centre point with a dimension and direction, a cached local bounding box, or weighted vertices.
 * Per-vertex weights come from an optional SoftVertexSelection that ComputeVertexWeights builds
 * and ClearVertexWeights drops. Two static flood fills grow a vertex or face set across the mesh
 * while keeping the constraint state of the first element.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.abstractpolyselection", 1)]
    public abstract class AbstractPolySelection : AbstractTopologySelection
    {
        /// <summary>
        /// Only set by ComputeVertexWeights. Because it is not serialized, a deserialized selection
        /// starts with it null and reports uniform weights until the weights are computed again.
        /// </summary>
        [NonSerialized]
        internal SoftVertexSelection m_softVertexSelection = null;

        /// <summary>
        /// This will return the edges surrounding a selection.
        /// Typically used for determining boundary edges surrounding a face selection.
        /// </summary>
        /// <returns></returns>
        public abstract IwTArray<IwPolyEdge> GetEdgesSurroundingSelection();

        #region Properties

        /// <summary>
        /// Gets the subD executive to which this belongs.
        /// </summary>
        /// <value>The subD executive.</value>
        public SubDExecutive SubDExecutive { get { return AbsExecutive as SubDExecutive; } private set { AbsExecutive = value; } }

        /// <summary>
        /// Reads through SubDExecutive, so a selection whose executive is not a SubDExecutive gets
        /// null there and this getter throws a NullReferenceException.
        /// </summary>
        public IwPolyBrep PolyBrep { get { return SubDExecutive.ControlMesh; } }
        #endregion

        #region Static Methods
        /// <summary>
        /// Creates an selection object whose type is dependent on the input objects.
        /// Can be used to create mixed type selections (e.g. selecting vertices, edges and faces all at once).
        /// </summary>
        /// <param name="executive">The executive.</param>
        /// <param name="subObjectSelected">The sub object selected.</param>
        /// <returns></returns>
        public static AbstractPolySelection CreateSelection(SubDExecutive executive, IwTArray<IIdentifiable> subObjectSelected)
        {
            // An empty list cannot pick a selection type: the assertion fires and the caller gets
            // null.
            if (subObjectSelected.Size == 0)
            {
                IwAssert.Fails();
                return null;
            }

            // Only the first element decides the concrete type. Every element, whatever its own
            // type, is then added by UniqueId to that one selection.
            if (subObjectSelected.FirstElement is IwPolyVertex)
            {
                var selection = new PolyVertexSelection(executive);
                foreach (var sub in subObjectSelected)
                    selection.Add(sub.UniqueId);

                return selection;
            }

            if (subObjectSelected.FirstElement is IwPolyEdge)
            {
                var selection = new PolyEdgeSelection(executive);
                foreach (var sub in subObjectSelected)
                    selection.Add(sub.UniqueId);

                return selection;
            }

            if (subObjectSelected.FirstElement is IwPolyFace)
            {
                var selection = new PolyFaceSelection(executive);
                foreach (var sub in subObjectSelected)
                    selection.Add(sub.UniqueId);

                return selection;
            }

            // A first element that is not a vertex, edge or face reaches this assertion and yields
            // null.
            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Creates an selection object whose type is dependent on the input object.
        /// Can be used to create any type of selection (e.g. selecting vertices, edges and faces).
        /// </summary>
        /// <param name="executive">The executive.</param>
        /// <param name="subObjectSelected">The sub object selected.</param>
        /// <returns></returns>
        public static AbstractPolySelection CreateSelection(SubDExecutive executive, IIdentifiable subObjectSelected)
        {
            // Same choice as the list overload, applied to a single object. Anything else asserts
            // and returns null.
            if (subObjectSelected is IwPolyVertex)
            {
                var selection = new PolyVertexSelection(executive);
                selection.Add(subObjectSelected.UniqueId);
                return selection;
            }

            if (subObjectSelected is IwPolyEdge)
            {
                var selection = new PolyEdgeSelection(executive);
                selection.Add(subObjectSelected.UniqueId);
                return selection;
            }

            if (subObjectSelected is IwPolyFace)
            {
                var selection = new PolyFaceSelection(executive);
                selection.Add(subObjectSelected.UniqueId);

                return selection;
            }

            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Creates an appropriate type of selection given a topology type.
        /// This can be used to construct new empty selection (e.g. no sub-objects currently in selection).
        /// </summary>
        /// <param name="executive">The executive.</param>
        /// <param name="selectionType">Type of the selection.</param>
        /// <returns></returns>
        public static AbstractPolySelection CreateSelection(SubDExecutive executive, TopologyType selectionType)
        {
            switch (selectionType)
            {
                case TopologyType.Edge:
                    return new PolyEdgeSelection(executive);
                case TopologyType.Face:
                    return new PolyFaceSelection(executive);
                case TopologyType.Vertex:
                    return new PolyVertexSelection(executive);
                // Any TopologyType other than Edge, Face or Vertex falls back to an empty face
                // selection, not null.
                default:
                    return new PolyFaceSelection(executive);
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractPolySelection"/> class.
        /// </summary>
        /// <param name="pExecutive">The executive.</param>
        protected AbstractPolySelection(AbstractExecutive pExecutive) : base(pExecutive)
        {
        }

        protected AbstractPolySelection(AbstractExecutive pExecutive, params int[] indices) : base(pExecutive, indices)
        {
        }

        #region AbstractSelection Members

        /// <summary>
        /// Copies this instance.
        /// </summary>
        /// <returns></returns>
        public override AbstractTopologySelection Copy()
        {
            // The TopologyType factory gives an empty selection of the same concrete type, and the
            // settings are then copied across. The soft-selection weights and the bounding-box
            // cache are not copied, so the copy reports uniform weights until ComputeVertexWeights
            // runs on it.
            AbstractPolySelection sel = AbstractPolySelection.CreateSelection(SubDExecutive, SelectionType);
            sel.SoftSelectionEnabled = SoftSelectionEnabled;
            sel.SoftSelectionRings = SoftSelectionRings;
            sel.FirstObjectSelected = FirstObjectSelected;
            sel.FirstObjectTransform = FirstObjectTransform;
            sel.SecondObjectSelected = SecondObjectSelected;
            // A new HashSet, so adding to or removing from the copy does not change the indices of
            // the original.
            sel.Selection = new HashSet<int>(Selection);

            return sel;
        }

        #endregion

        /// <summary>
        /// Gets the faces adjacent to this selection.
        /// </summary>
        /// <returns></returns>
        /// This function can form the basis for functions like select shell, face loop and grow selection.
        public IwTArray<IwPolyFace> GetFacesAdjacentToSelection()
        {
            IwTArray<IwPolyFace> ret = new IwTArray<IwPolyFace>();
            // Which faces count as adjacent depends on the concrete type: vertex, edge and face
            // selections each take their own branch below. Any other subclass gets the empty
            // array.
            PolyVertexSelection polyVertexSel = this as PolyVertexSelection;
            if (polyVertexSel != null)
            {
                // Used only as a seen-set, so each face is added once, in the order it is first
                // met. For example, two selected vertices that share a quad give that quad once.
                Dictionary<IwPolyFace, IwPolyFace> usedFaceDict = new Dictionary<IwPolyFace, IwPolyFace>();

                IwTArray<IwPolyVertex> selectedVerts = polyVertexSel.GetSelectedVertices();
                IwTArray<IwPolyFace> localPolyFaces = new IwTArray<IwPolyFace>();

                foreach (IwPolyVertex vert in selectedVerts)
                {
                    vert.GetPolyFaces(localPolyFaces);

                    foreach (IwPolyFace face in localPolyFaces)
                    {
                        if (!usedFaceDict.ContainsKey(face))
                        {
                            usedFaceDict.Add(face, face);
                            ret.Add(face);
                        }
                    }
                }
            }
            else
            {
                PolyEdgeSelection polyEdgeSel = this as PolyEdgeSelection;
                if (polyEdgeSel != null)
                {
                    Dictionary<IwPolyFace, IwPolyFace> usedFaceDict = new Dictionary<IwPolyFace, IwPolyFace>();

                    IwTArray<IwPolyEdge> selectedEdges = polyEdgeSel.GetSelectedEdges(false);
                    IwTArray<IwPolyEdge> localPolyEdges = new IwTArray<IwPolyEdge>();

                    foreach (IwPolyEdge edge in selectedEdges)
                    {
                        // The radials of an edge are the edges sharing its position, one per
                        // incident face. Their faces are therefore all faces that touch the
                        // selected edge.
                        edge.GetAllRadials(localPolyEdges);

                        foreach (IwPolyEdge localEdge in localPolyEdges)
                        {
                            IwPolyFace localFace = localEdge.PolyFace;
                            // A radial with no face is skipped, so an open border contributes only
                            // the faces that exist.
                            if (localFace != null)
                            {
                                if (!usedFaceDict.ContainsKey(localFace))
                                {
                                    usedFaceDict.Add(localFace, localFace);
                                    ret.Add(localFace);
                                }
                            }
                        }
                    }
                }
                else
                {
                    PolyFaceSelection polyFaceSel = this as PolyFaceSelection;
                    if (polyFaceSel != null)
                        ret = polyFaceSel.GetSelectedFaces(); //pass through to the original selection.
                }
            }

            return ret;
        }

        /// <summary>
        /// Grabs all connected constrained vertices.
        /// </summary>
        /// <param name="verts">The verts.</param>
        /// <returns></returns>
        public static IwTArray<IwPolyVertex> GetConnectedConstrainedVertices(IwTArray<IwPolyVertex> verts)
        {
            // The flood fill keeps only vertices whose IsConstrainedToReference matches the first
            // input vertex. With verts[0] unconstrained, only unconstrained neighbours are
            // collected. An empty input returns an empty array without reading this flag.
            bool isConstrainedToComps = false;

            IwTArray<IwPolyVertex> retVerts = new IwTArray<IwPolyVertex>();
            // retVerts is given to the hash array at construction and is what the method returns.
            // Inside this method it is touched only through usedVertsHash.
            IwHashArray<IwPolyVertex> usedVertsHash = new IwHashArray<IwPolyVertex>(retVerts);
            IwTArray<IwPolyEdge> localEdges = new IwTArray<IwPolyEdge>();

            if (verts.Size > 0)
            {
                IwTArray<IwPolyVertex> newFacesAdded = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> currentVertsWorkflow = new IwTArray<IwPolyVertex>(verts);

                isConstrainedToComps = verts[0].IsConstrainedToReference;

                // All seeds are marked first, so they are never queued again as neighbours.
                foreach (IwPolyVertex tempFace in currentVertsWorkflow)
                    usedVertsHash.AddUnique(tempFace);

                // Breadth-first: each pass takes the previous pass's new vertices. The loop ends
                // when a pass adds none, which happens because every vertex can be added to the
                // hash only once.
                while (currentVertsWorkflow.Size > 0)
                {
                    newFacesAdded.ReSet();

                    foreach (IwPolyVertex tempVert in currentVertsWorkflow)
                    {
                        // Neighbours are reached along edges. The start vertex is tested first;
                        // when it is already used or has the wrong state, the end vertex is tried.
                        // Each edge therefore adds at most one vertex per pass.
                        tempVert.GetPolyEdges(localEdges);

                        foreach (IwPolyEdge edge in localEdges)
                        {
                            IwPolyVertex newVert = edge.StartVertex;
                            IwPolyVertex newVert2 = edge.EndVertex;
                            
                            //if the vertex is unused and has the same constraint state, 
                            //flag it as vertex to process next.
                            if (!usedVertsHash.Contains(newVert) && newVert.IsConstrainedToReference == isConstrainedToComps)
                            {
                                newFacesAdded.Add(newVert);
                                usedVertsHash.AddUnique(newVert);
                            }
                            else if (!usedVertsHash.Contains(newVert2) && newVert2.IsConstrainedToReference == isConstrainedToComps)
                            {
                                newFacesAdded.Add(newVert2);
                                usedVertsHash.AddUnique(newVert2);
                            }
                        }
                    }

                    // The next ring replaces the current one. Vertices added in this pass were
                    // already marked, so they are not revisited.
                    currentVertsWorkflow.ReSet();
                    currentVertsWorkflow.Append(newFacesAdded);
                }
            }
            return retVerts;
        }

        /// <summary>
        /// Grabs all connected constrained faces.
        /// </summary>
        /// <param name="faces">The faces.</param>
        /// <returns></returns>
        public static IwTArray<IwPolyFace> GetConnectedConstrainedFaces(IwTArray<IwPolyFace> faces)
        {
            // A face counts as constrained only when every one of its vertices is constrained.
            // This first test applies that rule to faces[0] to fix the state that the fill must
            // match.
            bool isConstrainedToComps = true;

            IwTArray<IwPolyFace> retFaces = new IwTArray<IwPolyFace>();
            IwHashArray<IwPolyFace> usedFacesHash = new IwHashArray<IwPolyFace>(retFaces);
            // Records every neighbour already tested, whether accepted or rejected, so a rejected
            // face is not checked again from another direction. usedFacesHash holds only the seeds
            // and the accepted faces.
            IwHashArray<IwPolyFace> usedAvFacesHash = new IwHashArray<IwPolyFace>(new IwTArray<IwPolyFace>());

            if (faces.Size > 0)
            {
                IwTArray<IwPolyFace> newFacesAdded = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> currentFacesWorkflow = new IwTArray<IwPolyFace>(faces);

                IwPolyFace primaryFace = faces[0];
                IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                primaryFace.GetPolyVertices(verts);

                foreach (IwPolyVertex vert in verts)
                {
                    if (!vert.IsConstrainedToReference)
                    {
                        isConstrainedToComps = false;
                        break;
                    }
                }

                foreach (IwPolyFace tempFace in currentFacesWorkflow)
                    usedFacesHash.AddUnique(tempFace);

                while (currentFacesWorkflow.Size > 0)
                {
                    newFacesAdded.ReSet();

                    foreach (IwPolyFace tempFace in currentFacesWorkflow)
                    {
                        IwTArray<IwPolyFace> outFaces = new IwTArray<IwPolyFace>();
                        // Each face in the current ring is expanded through its adjacent faces.
                        // The whole result is built one ring at a time until a pass finds nothing
                        // new.
                        tempFace.GetAdjacentPolyFaces(false, 0, outFaces);

                        foreach (IwPolyFace newFace in outFaces)
                        {
                            if (!usedAvFacesHash.Contains(newFace))
                            {
                                IwTArray<IwPolyVertex> newFaceVerts = new IwTArray<IwPolyVertex>();
                                newFace.GetPolyVertices(newFaceVerts);
                                // Starts true and turns false at the first unconstrained vertex,
                                // using the same all-vertices rule as the primary face.
                                bool newFaceisFunct = true;

                                foreach (IwPolyVertex vert in newFaceVerts)
                                {
                                    if (!vert.IsConstrainedToReference)
                                    {
                                        newFaceisFunct = false;
                                    }
                                }

                                //if the face is adjacent and has the same constraint state, 
                                //flag as face to process next.
                                if (newFaceisFunct == isConstrainedToComps)
                                {
                                    newFacesAdded.Add(newFace);
                                    usedFacesHash.AddUnique(newFace);
                                    usedAvFacesHash.AddUnique(newFace);
                                }
                                else
                                    usedAvFacesHash.AddUnique(newFace);
                            }
                        }
                    }

                    currentFacesWorkflow.ReSet();
                    currentFacesWorkflow.Append(newFacesAdded);
                }
            }

            return retFaces;
        }
        /// <summary>
        /// If first object selected(selecting a mirror plane), then subtract this point from it,
        /// mirror it across a plane, and add it back. Otherwise, just return the point originally passed in.
        /// </summary>
        /// <param name="origPnt">The original point.</param>
        /// <returns></returns>
        public IwVector3d GetMirroredPoint(IwVector3d origPnt)
        {

            // A positive FirstObjectSelected marks a mirror selection. The point then goes through
            // the stored transform's MirrorPoint; otherwise it is returned unchanged.
            if (FirstObjectSelected > 0)
            {
                return FirstObjectTransform.MirrorPoint(origPnt);
            }
            else
            {
                return origPnt;
            }

        }

        /// <summary>
        /// Got a bunch of vertices in a weird polychord.
        /// Get the true dimension (0,1,2), and the vector associated with it.
        /// </summary>
        /// <param name="dimension">The dimension.</param>
        /// <param name="dimensionVector">The dimension vector</param>
        /// <returns></returns>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // Defaults mean no lower dimension was found: three or more points that are not
            // coplanar, or whose normal sums to nearly zero (for example, all on one line), keep
            // dimension 3 with direction (1,1,1).
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            if (Selection.Count == 0)
            {
                return IwVector3d.Zero;
            }

            IwVector3d retPoint = IwVector3d.Zero;
            // The centroid is the mean of the transformed positions of the non-null vertices. A
            // null entry trips the assertion and is left out of both the sum and cnt.
            IwTArray<IwPolyVertex> tempArray = GetPolyVertices();
            int cnt = 0;
            foreach (IwPolyVertex tempVertex in tempArray)
            {
                if (tempVertex != null)
                {
                    retPoint += nodeTransform.TransformPoint(tempVertex.Point);
                    ++cnt;
                }
                else
                {
                    IwAssert.Fails();
                }
            }
            

            // One vertex is a point (dimension 0, zero direction) whose transformed position,
            // mirrored if needed, is the centre. With no vertices the result is the origin.
            if (tempArray.Size < 2)
            {
                dimension = 0;
                dimensionVector = new IwVector3d(0, 0, 0);

                if (tempArray.Size == 1)
                {
                    return GetMirroredPoint(nodeTransform.TransformPoint(tempArray[0].Point));
                }

                return new IwVector3d(0, 0, 0);
            }

            // Two vertices form a line: dimension 1, and the direction from the first to the
            // second point. That direction is unitized only when its squared length exceeds 1e-24,
            // so coincident points leave a zero vector.
            if (tempArray.Size == 2)
            {
                dimension = 1;
                dimensionVector = nodeTransform.TransformPoint(tempArray[1].Point) - nodeTransform.TransformPoint(tempArray[0].Point);
                if (dimensionVector.LengthSquared() > 1e-24)
                    dimensionVector.Unitize();
            }
            else
            {
                // For three or more points, the cross products of successive edge vectors around
                // the closed loop p0..p(n-1),p0 are summed to give a polygon normal. The loop
                // covers the inner corners, the extra term at the last index covers the corner at
                // p(n-1), and cross2 covers the corner at p0. For a flat square every corner gives
                // a cross in the same direction, so the sum points along the square's normal.
                IwVector3d focalPoint;
                IwVector3d aggregatedCross = new IwVector3d(0, 0, 0);
                IwVector3d point1 = nodeTransform.TransformPoint(tempArray[0].Point);
                IwVector3d point2 = nodeTransform.TransformPoint(tempArray[1].Point);
                for (int i = 2; i < tempArray.Size; i++)
                {
                    IwVector3d point2_5 = nodeTransform.TransformPoint(tempArray[i-1].Point);
                    IwVector3d point2_7 = nodeTransform.TransformPoint(tempArray[i-2].Point);
                    IwVector3d point3 = nodeTransform.TransformPoint(tempArray[i].Point);

                    IwVector3d vector1 = point2_5- point2_7;
                    IwVector3d vector2 = point3 - point2_5;

                    // The result is stored as a cross product, which means the * operator between
                    // IwVector3d values is used here as the cross product.
                    IwVector3d cross = vector1 * vector2;
                    aggregatedCross += cross;

                    if (i == tempArray.Size - 1)
                    {
                        IwVector3d vector31 = point3 - point2_5;
                        IwVector3d vector22 = point1 - point3;
                        IwVector3d cross1 = vector31 * vector22;
                        aggregatedCross += cross1;
                    }
                }

                IwVector3d vector3 = point1 - nodeTransform.TransformPoint(tempArray[tempArray.Size-1].Point);
                IwVector3d vector4 = point2 - point1;

                IwVector3d cross2 = vector3 * vector4;

                aggregatedCross += cross2;

                if (aggregatedCross.LengthSquared() > 1e-24)
                {
                    aggregatedCross.Unitize();
                    focalPoint = point1;
                    // The flatness tolerance grows with point1's MaxDimension. For example, a
                    // MaxDimension of 100 gives 1e-6 * 101 = 1.01e-4.
                    double toleranceScaled = 1e-06 * (1.0 + focalPoint.MaxDimension);
                    double dist = 0;

                    for (int i = 1; i < tempArray.Size; i++)
                    {
                        IwVector3d pointTemp = nodeTransform.TransformPoint(tempArray[i].Point);
                        IwGeometryUtilities.PlanePointDistance(focalPoint, aggregatedCross, pointTemp, out dist);
                        // Any point farther than the tolerance from the plane through point1 makes
                        // the set non-planar. The mirrored centroid is then returned with
                        // dimension 3 and direction (1,1,1).
                        if (dist > toleranceScaled)
                        {
                            return GetMirroredPoint(retPoint / cnt);
                        }
                    }

                    // Every point lies within the tolerance of the plane, so the selection is
                    // treated as planar with the unit normal as its direction.
                    dimension = 2;
                    dimensionVector = aggregatedCross;
                }
            }

            IwVector3d returnVector = retPoint / cnt;
            
            return GetMirroredPoint(returnVector);
        }

        /// <summary>
        /// Gets the selection local bounding box.
        /// </summary>
        /// <returns></returns>
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // An empty selection returns the empty extent before the cache is checked, and it does
            // not set the cache.
            if (Selection.Count == 0)
            {
                return IwExtent3d.Empty;
            }

            IwExtent3d extent = IwExtent3d.Empty;
            // The cached extent is reused while BoundingBoxIsComputed is set. It is built from
            // untransformed vertex positions, so the box is in the mesh's local space.
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            foreach (IwPolyVertex point in GetPolyVertices())
            {
                extent.AddPoint3d(point.Point);
            }
            BoundingBoxIsComputed = true;
            SelectionBoundingBox = extent;
            return extent;
        }

        /// <summary>
        /// Without soft selection every selected vertex has weight 1.0. Once ComputeVertexWeights
        /// has run, the SoftVertexSelection supplies the weighted vertices instead.
        /// </summary>
        public override IwTArray<WeightedPolyVertex> GetWeightedPolyVertices()
        {
            if (m_softVertexSelection == null)
            {
                IwTArray<WeightedPolyVertex> retArray = new IwTArray<WeightedPolyVertex>();
                foreach (IwPolyVertex vertex in GetPolyVertices())
                {
                    retArray.Add(new WeightedPolyVertex(vertex, 1.0));
                }
                return retArray;
            }
            else
            {
                return m_softVertexSelection.GetWeightedVertices();
            }
        }

        public override void ComputeVertexWeights(IVertexWeightingFunctor weightingFunctor)
        {
            // Each call replaces any earlier weights with a new SoftVertexSelection built from
            // this selection and the given functor.
            m_softVertexSelection = new SoftVertexSelection(this, weightingFunctor);
        }

        public override void ClearVertexWeights()
        {
            // Dropping the soft selection makes GetWeightedPolyVertices return uniform 1.0 weights
            // again.
            if (m_softVertexSelection != null)
            {
                m_softVertexSelection = null;
            }
        }
    }
}
