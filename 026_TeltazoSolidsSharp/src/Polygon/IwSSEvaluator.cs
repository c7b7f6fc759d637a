using System;
using System.Linq;
using System.Threading;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Attributable.
    /// </summary>
    public abstract class IwSSEvaluator : IDisposable
    {
        /// <summary>
        /// Attribute id under which the brep constraint attribute is stored.
        /// </summary>
        private const int BrepConstraintAttributeId = 325;

        /// <summary>
        /// Defaults to false, which selects the Stam algorithm until it is set.
        /// </summary>
        private bool m_usingNurbsEvaluation;

        /// <summary>
        /// Number of evaluators constructed and not yet disposed; the shared tags are released when it reaches zero.
        /// </summary>
        private static int s_liveEvaluatorCount;

        /// <summary>
        /// Whether this instance has already given up its share of the static tags.
        /// </summary>
        private bool m_releasedSharedTags;

        /// <summary>
        /// Registers this evaluator as a user of the shared static tags.
        /// </summary>
        protected IwSSEvaluator()
        {
            Interlocked.Increment(ref s_liveEvaluatorCount);
        }

        /// <summary>
        /// Whether or not to use the old-fashioned Nurbs/Beta limit/evaluation algorithm 
        /// or the new Stam one.
        /// </summary>
        public bool UseNurbsEvaluation
        {
            get
            {
                return m_usingNurbsEvaluation;
            }
            set
            {
                m_usingNurbsEvaluation = value;
            }
        }

        #region Subclasses of IwSSBrepEvaluator should populate the following member

        /// <summary>
        /// IwSSGeomExecutive.
        /// </summary>
        protected internal IwSSExec m_pGeomExecutive;
        #endregion

        #region Const versions of the various vertex tags

        /// <summary>
        /// Every vertex, edge and face tag in this class is a static field, so one set is shared by
        /// all evaluators. It is filled only through these setters and released by Dispose of
        /// whichever live instance is disposed last.
        /// </summary>
        private static IwSSVertexAttr m_cornerVertexAttr;

        /// <summary>
        /// A vertex on a sub-d limit surface at a non-convex corner.
        /// </summary>
        protected static IwSSVertexAttr CornerVertexAttribute
        {
            get
            {
                return m_cornerVertexAttr;
            }
            set
            {
                m_cornerVertexAttr = value;
            }
        }

        private static IwSSVertexAttr m_interiorQuadVertexAttr;

        /// <summary>
        /// An interior vertex connecting only quads.  Strange thing: this tag is non-const.
        /// </summary>
        public static IwSSVertexAttr InteriorQuadVertexAttribute
        {
            get
            {
                return m_interiorQuadVertexAttr;
            }
            set
            {
                m_interiorQuadVertexAttr = value;
            }
        }

        private static IwSSVertexAttr m_interiorTriVertexAttr;

        /// <summary>
        /// An interior vertex connecting any faces where at least one isn't 
        /// a QUAD. In reality, these faces will all be TRIs.
        /// </summary>
        protected static IwSSVertexAttr InteriorTriVertexAttribute
        {
            get
            {
                return m_interiorTriVertexAttr;
            }
            set
            {
                m_interiorTriVertexAttr = value;
            }
        }

        private static IwSSVertexAttr m_dartVertexAttr;

        /// <summary>
        /// A singular vertex on the sub-d limit surface.
        /// </summary>
        protected static IwSSVertexAttr DartVertexAttribute
        {
            get
            {
                return m_dartVertexAttr;
            }
            set
            {
                m_dartVertexAttr = value;
            }
        }

        private static IwSSVertexAttr m_creaseVertexAttr;

        /// <summary>
        /// A vertex on a crease.
        /// </summary>
        protected static IwSSVertexAttr CreaseVertexAttribute
        {
            get
            {
                return m_creaseVertexAttr;
            }
            set
            {
                m_creaseVertexAttr = value;
            }
        }

        private static IwSSVertexAttr m_triQuadBoundaryVertexAttr;

        /// <summary>
        /// A vertex on the boundary of a sub-d surface.
        /// </summary>
        protected static IwSSVertexAttr TriQuadBoundaryVertexAttribute
        {
            get
            {
                return m_triQuadBoundaryVertexAttr;
            }
            set
            {
                m_triQuadBoundaryVertexAttr = value;
            }
        }

        private static IwSSVertexAttr m_planarBoundaryVertexAttr;

        /// <summary>
        /// A vertex on the planar boundary of a sub-d surface.
        /// </summary>
        protected static IwSSVertexAttr PlanarBoundaryVertexAttribute
        {
            get
            {
                return m_planarBoundaryVertexAttr;
            }
            set
            {
                m_planarBoundaryVertexAttr = value;
            }
        }

        //Z MIRROR PLANE--------------------

        private static IwSSVertexAttr m_mirrorPlaneZVertexAttr;

        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (z=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneZVertexAttribute
        {
            get
            {
                return m_mirrorPlaneZVertexAttr;
            }
            set
            {
                m_mirrorPlaneZVertexAttr = value;
            }
        }

        //X MIRROR PLANE-------------------

        private static IwSSVertexAttr m_mirrorPlaneXVertexAttr;

        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (x=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneXVertexAttribute
        {
            get
            {
                return m_mirrorPlaneXVertexAttr;
            }
            set
            {
                m_mirrorPlaneXVertexAttr = value;
            }
        }

        //Y MIRROR PLANE-------------------

        private static IwSSVertexAttr m_mirrorPlaneYVertexAttr;

        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (y=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneYVertexAttribute
        {
            get
            {
                return m_mirrorPlaneYVertexAttr;
            }
            set
            {
                m_mirrorPlaneYVertexAttr = value;
            }
        }

        //XY MIRROR PLANE
        private static IwSSVertexAttr m_mirrorPlaneXYVertexAttr;

        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (xy=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneXYVertexAttribute
        {
            get
            {
                return m_mirrorPlaneXYVertexAttr;
            }
            set
            {
                m_mirrorPlaneXYVertexAttr = value;
            }
        }

        //YZ MIRROR PLANE
        private static IwSSVertexAttr m_mirrorPlaneYZVertexAttr;

        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (yz=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneYZVertexAttribute
        {
            get
            {
                return m_mirrorPlaneYZVertexAttr;
            }
            set
            {
                m_mirrorPlaneYZVertexAttr = value;
            }
        }

        //XZ MIRROR PLANE
        private static IwSSVertexAttr m_mirrorPlaneXZVertexAttr;

        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (xz=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneXZVertexAttribute
        {
            get
            {
                return m_mirrorPlaneXZVertexAttr;
            }
            set
            {
                m_mirrorPlaneXZVertexAttr = value;
            }
        }

        //XYZ MIRROR PLANE
        private static IwSSVertexAttr m_mirrorPlaneXYZVertexAttr;
        /// <summary>
        /// A const vertex tag used to collate all the vertices on a mirror plane (xyz=0) on a sub-d body.
        /// </summary>
        protected static IwSSVertexAttr MirrorPlaneXYZVertexAttribute
        {
            get
            {
                return m_mirrorPlaneXYZVertexAttr;
            }
            set
            {
                m_mirrorPlaneXYZVertexAttr = value;
            }
        }
        #endregion

        #region Const versions of the various edge attribs

        private static IwSSEdgeAttr m_interiorQuadEdgeAttr;

        /// <summary>
        /// An interior edge connecting only quads.
        /// </summary>
        protected static IwSSEdgeAttr InteriorQuadEdgeAttribute
        {
            get
            {
                return m_interiorQuadEdgeAttr;
            }
            set
            {
                m_interiorQuadEdgeAttr = value;
            }
        }

        private static IwSSEdgeAttr m_interiorTriEdgeAttr;

        /// <summary>
        /// An interior edge connecting at least one tri like: tri/tri, tri/quad.
        /// </summary>
        protected static IwSSEdgeAttr InteriorTriEdgeAttribute
        {
            get
            {
                return m_interiorTriEdgeAttr;
            }
            set
            {
                m_interiorTriEdgeAttr = value;
            }
        }

        private static IwSSEdgeAttr m_boundaryEdgeAttr;

        /// <summary>
        /// An edge on the boundary, made up of two TRIs.
        /// </summary>
        public static IwSSEdgeAttr BoundaryEdgeAttribute
        {
            get
            {
                return m_boundaryEdgeAttr;
            }
            set
            {
                m_boundaryEdgeAttr = value;
            }
        }

        private static IwSSEdgeAttr m_triQuadBoundaryEdgeAttr;

        /// <summary>
        /// An edge on the boundary, made up of at least one QUAD conn.
        /// </summary>
        protected static IwSSEdgeAttr TriQuadBoundaryAttribute
        {
            get
            {
                return m_triQuadBoundaryEdgeAttr;
            }
            set
            {
                m_triQuadBoundaryEdgeAttr = value;
            }
        }

        private static IwSSEdgeAttr m_planarBoundaryEdgeAttr;
        /// <summary>
        /// A planar edge on the boundary.
        /// </summary>
        protected static IwSSEdgeAttr PlanarBoundaryAttribute
        {
            get
            {
                return m_planarBoundaryEdgeAttr;
            }
            set
            {
                m_planarBoundaryEdgeAttr = value;
            }
        }

        //Mirror Plane Z-------------------
        private static IwSSEdgeAttr m_mirrorPlaneZEdgeAttr;

        /// <summary>
        /// A const edge tag used to collate all the edges on a mirror plane (z=0) on a sub-d body described with quadrics and cubics.
        /// </summary>
        protected static IwSSEdgeAttr MirrorPlaneZEdgeAttribute
        {
            get
            {
                return m_mirrorPlaneZEdgeAttr;
            }
            set
            {
                m_mirrorPlaneZEdgeAttr = value;
            }
        }

        //Mirror Plane X--------------------
        private static IwSSEdgeAttr m_mirrorPlaneXEdgeAttr;

        /// <summary>
        /// A const edge tag used to collate all the edges on a mirror plane (x=0) on a sub-d body described with quadrics and cubics.
        /// </summary>
        protected static IwSSEdgeAttr MirrorPlaneXEdgeAttribute
        {
            get
            {
                return m_mirrorPlaneXEdgeAttr;
            }
            set
            {
                m_mirrorPlaneXEdgeAttr = value;
            }
        }

        //Mirror Plane Y---------------------
        private static IwSSEdgeAttr m_mirrorPlaneYEdgeAttr;

        /// <summary>
        /// A const edge tag used to collate all the edges on a mirror plane (y=0) on a sub-d body described with quadrics and cubics.
        /// </summary>
        protected static IwSSEdgeAttr MirrorPlaneYEdgeAttribute
        {
            get
            {
                return m_mirrorPlaneYEdgeAttr;
            }
            set
            {
                m_mirrorPlaneYEdgeAttr = value;
            }
        }

        //Mirror Plane XY---------------------
        
        private static IwSSEdgeAttr m_mirrorPlaneXYEdgeAttr;

        /// <summary>
        /// A const edge tag used to collate all the edges on a mirror plane (xy=0) on a sub-d body described with quadrics and cubics.
        /// </summary>
        protected static IwSSEdgeAttr MirrorPlaneXYEdgeAttribute
        {
            get
            {
                return m_mirrorPlaneXYEdgeAttr;
            }
            set
            {
                m_mirrorPlaneXYEdgeAttr = value;
            }
        }

        //Mirror Plane YZ---------------------

        private static IwSSEdgeAttr m_mirrorPlaneYZEdgeAttr;

        /// <summary>
        /// A const edge tag used to collate all the edges on a mirror plane (yz=0) on a sub-d body described with quadrics and cubics.
        /// </summary>
        protected static IwSSEdgeAttr MirrorPlaneYZEdgeAttribute
        {
            get
            {
                return m_mirrorPlaneYZEdgeAttr;
            }
            set
            {
                m_mirrorPlaneYZEdgeAttr = value;
            }
        }

        //Mirror Plane XZ---------------------

        private static IwSSEdgeAttr m_mirrorPlaneXZEdgeAttr;

        /// <summary>
        /// A const edge tag used to collate all the edges on a mirror plane (xz=0) on a sub-d body described with quadrics and cubics.
        /// </summary>
        protected static IwSSEdgeAttr MirrorPlaneXZEdgeAttribute
        {
            get
            {
                return m_mirrorPlaneXZEdgeAttr;
            }
            set
            {
                m_mirrorPlaneXZEdgeAttr = value;
            }
        }

        #endregion

        #region non const versions of the face attribs

        private static IwSSFaceAttr m_quadFaceAttr;
        /// <summary>
        /// A QUAD sub-d face.
        /// </summary>
        public static IwSSFaceAttr QuadFaceAttribute
        {
            get
            {
                return m_quadFaceAttr;
            }
            set
            {
                m_quadFaceAttr = value;
            }
        }

        private static IwSSFaceAttr m_triFaceAttr;
        /// <summary>
        /// A sub-d tri face.
        /// </summary>
        protected static IwSSFaceAttr TriFaceAttribute
        {
            get
            {
                return m_triFaceAttr;
            }
            set
            {
                m_triFaceAttr = value;
            }
        }

        private static IwSSFaceAttr m_triOptimizedFaceAttr;
        /// <summary>
        /// A sub-d tri face wrt to an optimal Ppa optimization.
        /// </summary>
        public static IwSSFaceAttr TriOptimizedFaceAttribute
        {
            get
            {
                return m_triOptimizedFaceAttr;
            }
            set
            {
                m_triOptimizedFaceAttr = value;
            }
        }

        private static IwSSFaceAttr m_planarFaceAttr;
        /// <summary>
        /// A sub-d planar face.
        /// </summary>
        protected static IwSSFaceAttr PlanarFaceAttribute
        {
            get
            {
                return m_planarFaceAttr;
            }
            set
            {
                m_planarFaceAttr = value;
            }
        }

        private static IwSSFaceAttr m_nSidedFaceAttr;

        /// <summary>
        /// A sub-d n-gon.
        /// </summary>
        protected static IwSSFaceAttr NSidedFaceAttribute
        {
            get
            {
                return m_nSidedFaceAttr;
            }
            set
            {
                m_nSidedFaceAttr = value;
            }
        }

        //Computational

        private static IwSSFaceAttr m_quadFaceComputationalAttrib;

        /// <summary>
        /// A QUAD sub-d face for computational purposes only.
        /// </summary>
        public static IwSSFaceAttr QuadFaceComputationalAttribute
        {
            get
            {
                return m_quadFaceComputationalAttrib;
            }
            set
            {
                m_quadFaceComputationalAttrib = value;
            }
        }

        private static IwSSFaceAttr m_triFaceComputationalAttrib;
        /// <summary>
        /// A sub-d tri face for computational purposes only.
        /// </summary>
        protected static IwSSFaceAttr TriFaceComputationalAttribute
        {
            get
            {
                return m_triFaceComputationalAttrib;
            }
            set
            {
                m_triFaceComputationalAttrib = value;
            }
        }

        private static IwSSFaceAttr m_triOptimizedFaceComputationalAttrib;
        /// <summary>
        /// A sub-d tri face wrt to an optimal Ppa optimization.
        /// </summary>
        public static IwSSFaceAttr TriOptimizedFaceComputationalAttribute
        {
            get
            {
                return m_triOptimizedFaceComputationalAttrib;
            }
            set
            {
                m_triOptimizedFaceComputationalAttrib = value;
            }
        }

        private static IwSSFaceAttr m_planarFaceComputationalAttrib;
        /// <summary>
        /// A sub-d planar face for computational purposes only.
        /// </summary>
        protected static IwSSFaceAttr PlanarFaceComputationalAttribute
        {
            get
            {
                return m_planarFaceComputationalAttrib;
            }
            set
            {
                m_planarFaceComputationalAttrib = value;
            }
        }

        private static IwSSFaceAttr m_nSidedFaceComputationalAttrib;

        /// <summary>
        /// A sub-d n-gon for computational purposes only.
        /// </summary>
        protected static IwSSFaceAttr NSidedFaceComputationalAttribute
        {
            get
            {
                return m_nSidedFaceComputationalAttrib;
            }
            set
            {
                m_nSidedFaceComputationalAttrib = value;
            }
        }
        #endregion

        /// <summary>
        /// A special vertex attribute that is currently attached to TVertices
        /// whose structure tags did not pass through the split operation (In case it
        /// makes more sense to simply compute a saddle point than to compute a limit 
        /// point that came from a discontinuous control mesh). 
        /// </summary>
        protected static IwSSVertexAttr TVertexAttribute
        {
            get
            {
                return m_TVertexEdgeAttr;
            }
            set
            {
                m_TVertexEdgeAttr = value;
            }
        }

        /// <summary>
        /// Another special vertex attribute that we decided to create since TVerts
        /// such as the ones found Step 12 on the brep 'the_8_heel' violate the normalization
        /// assumption and therefore finnicky intersection routine will fail if they are not 
        /// considered.
        /// </summary>
        protected static IwSSFaceAttr TVertexFaceAttribute
        {
            get
            {
                return m_TVertexFaceAttribute;
            }
            set
            {
                m_TVertexFaceAttribute = value;
            }
        }

        /// <summary>
        /// Computational version of the above attribute.
        /// </summary>
        protected static IwSSFaceAttr TVertexFaceComputationalAttribute
        {
            get
            {
                return m_TVertexFaceComputationalAttribute;
            }
            set
            {
                m_TVertexFaceComputationalAttribute = value;
            }
        }

        /// <summary>
        /// Collects all other attributes owned by this evaluator; they are disposed with it.
        /// </summary>
        protected IwTArray<IwSSAttr> m_vOtherAttrs = new IwTArray<IwSSAttr>();

        #region POINT COMPUTATION INTERFACE ----------------------------------

        /// <summary>
        /// Computes the updated position of vertex pVertex.  It uses the Catmull-Clark subdivision
        /// rule for computing the vertex position.  
        /// Case 1:  Interior quad vertex:  We use the standard quad rule (see docs for explanation).  If the position
        /// of this vertex has already been computed, we return that computation.
        /// Case 2:  Tri/Quad interior or on boundary vertex:  Update the position on the basis of the quads (see docs).
        /// Case 3:  Update a crease position.
        /// Case 4:  Update a boundary position.
        /// Case 5:  Update the position of all vertices on a corner (only one point on a limit).
        /// Case 6:  Update an dart vertex (i.e. local boundary of the limit, only one point).
        /// </summary>
        /// <param name="pVertex">Vertex whose position we want</param>
        /// <returns>The updated position.</returns>
        public abstract IwVector3d ComputeUpdatedVertexPoint(IwSSVertex pVertex);

        /// <summary>
        /// Optional method to force a pVertex's coordinates to a user-definable constraint (e.g., sym surface).  Needs to be overridden in the derived
        /// class to apply any custom constraint.
        /// </summary>
        /// <param name="pV">this is a vertex of which the coordinates already have been computed and are about to be applied at the returned point.</param>
        /// <param name="vertexPosition">Position to be tested and if failing are to be related to pVertex.</param>
        /// <param name="oneOffConstraints">A persistent relation collective to link producer vertex with the dependent one.</param>
        /// <returns>The position to be applied to the vertex.</returns>
        public IwVector3d ApplyConstraints(IwSSVertex pV, IwVector3d vertexPosition, IwRelation<IwSSVertex, IwSSVertex> oneOffConstraints)
        {
            // The position is always returned unchanged. The only effect of this method is
            // recording the vertex in oneOffConstraints.
            var vertexPositionToBeApplied = vertexPosition;

            var pAO = pV.ControlMeshParent as IwAObject;

            // A vertex without an IwAObject parent is never recorded.
            if (null == pAO)
                return (vertexPositionToBeApplied);

            // An attribute under this id that is not a BrepConstraintAttribute counts as absent.
            if (pAO.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute != null) // Only then is this vertex constrained at all.
                UpdateOneOffConstraintTable(pV, oneOffConstraints);

            return (vertexPositionToBeApplied);
        }

  /// <summary>
        /// Setup the relation between producer and dependent vertex. Adding the tuple to the relation on the way.
        /// </summary>
        /// <param name="pConstrainedVertex">Current offending vertex (it's already got a new position computed)</param>
        /// <param name="oneOffConstraints">A table of producer and dependable vertices.</param>
        public void UpdateOneOffConstraintTable(IwSSVertex pConstrainedVertex, IwRelation<IwSSVertex, IwSSVertex> oneOffConstraints)
        {
            var pAO = pConstrainedVertex.ControlMeshParent as IwAObject;

            if (null == pAO)
                return;

            // Only vertices whose parent is an IwPolyVertex or IwPolyEdge get pairs. Any other
            // parent type is skipped.
            if (pAO is IwPolyVertex || pAO is IwPolyEdge)
            {
                var vEdges = new IwTArray<IwSSEdge>();
                pConstrainedVertex.GetEdges(vEdges);

                foreach (var pEdge in vEdges)
                {
                    IwSSVertex pProducerVertex = null;
                    // An edge that has the vertex at neither end leaves the producer null and is
                    // skipped.
                    if (pEdge.StartVertex == pConstrainedVertex)
                        pProducerVertex = pEdge.EndVertex;
                    else if (pEdge.EndVertex == pConstrainedVertex)
                        pProducerVertex = pEdge.StartVertex;

                    if (pProducerVertex != null)
                    {
                        // A neighbour that is itself constrained is never entered as producer.
                        // Pairs exist only between an unconstrained neighbour and the constrained
                        // vertex.
                        var pConstvarintAO = pProducerVertex.ControlMeshParent as IwAObject;

                        // Don't insert to table if "producer" is actually a constrained point as well. Instead the "Control structure", i.e.
                        // the edge connecting the constrained point with a "hard" producer is what we actually got to consider, not the constrained
                        // control vertex
                        if (null == pConstvarintAO ||
                           null == pConstvarintAO.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute)
                        {
                            // Callers may fill the same relation from several threads. Any other
                            // code that touches it concurrently has to lock the same object.
                            lock (oneOffConstraints)
                            {
                                // Order matters: the producer is the first element of the pair and
                                // the constrained vertex the second.
                                oneOffConstraints.RelatePair(pProducerVertex, pConstrainedVertex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks for and potentially applies constraints from any given producer (pVertex) to its dependable (OneOff) vertices.
        /// </summary>
        /// <param name="constrainedVertex">producer vertex connected to the "real" vertex, or the real vertex itsself, both carrying a constraint.</param>
        /// <param name="oneOffVertices">The vertices depending on the constrained vertex.</param>
        public static void ApplyReverseOneOffConstraints(IwSSVertex constrainedVertex, IwTArray<IwSSVertex> oneOffVertices)
        {
            // The parent of constrainedVertex must be an IwAObject. Unlike the other methods, this
            // line has no null guard before FindAttribute.
            var pVertexBrepConstraintAttr = ((constrainedVertex.ControlMeshParent as IwAObject).FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute);
            if (null == pVertexBrepConstraintAttr)
                return;// Nothing to apply here. Necessary since it's possible that vertices, being matched as one-offs still lack a constraint attribute.

            // Either cast may be null. Each crease check below runs only for the matching kind of
            // parent.
            var pPolyVertex = constrainedVertex.ControlMeshParent as IwPolyVertex;
            var pPolyEdge = constrainedVertex.ControlMeshParent as IwPolyEdge;

            #region Dropping out on crease and curved intersections and "corner" total as well as certain "two onto one connections"

            // "we don't want to modify constraint points which are curvature already somewhat defined/given"
            // use case: tire section profile parametrized and circle cross-section with crease point on it: if we cross modify a crease point
            // of a cirlce we brake the profile because the circle is supposed to be "curved" already.
            if (null != pPolyVertex)
            {
                double crease;
                double corner;
                // Only a crease weight above 99.9 counts as sharp and stops the method. A softer
                // crease goes on to the angle handling.
                if (pPolyVertex.IsSubDCrease(out crease) && crease > 99.9)
                    return;
                // A corner stops the method whatever its value.
                if (pPolyVertex.IsSubDCorner(out corner))
                    return;
            }

            if (null != pPolyEdge)
            {
                double crease;
                if (pPolyEdge.IsSubDCrease(out crease) && crease > 99.9)
                    return;
            }
            #endregion

            var oneOffConstraintType = pVertexBrepConstraintAttr.TypeOfOneOffConstraint;

            // Determine sum of angles at constrained vertex
            var v_edges = new IwTArray<IwSSEdge>();
            // Only edges starting at constrainedVertex are collected. The closing edge of an open
            // fan is added after the loop.
            constrainedVertex.GetEdgesStartingHere(v_edges);
            IwSSEdge boundaryEdge = null;
            foreach (var edge in v_edges)
            {
                var pPolyEdgeDump = edge.ControlMeshParent as IwPolyEdge;
                // m_CWE must be non-null for every edge starting at the vertex, because its parent
                // is read without a check.
                var cwEdge = edge.m_CWE;
                var pPolyEdgeCWEdgeDump = cwEdge.ControlMeshParent as IwPolyEdge;
                // If several clockwise neighbours are lamina edges, only the last one found is
                // kept as boundaryEdge.
                if (null != pPolyEdgeCWEdgeDump && pPolyEdgeCWEdgeDump.IsLamina())
                    boundaryEdge = cwEdge;

                #region discontinuity interkeeper

                if (null != pPolyEdgeDump)
                {
                    double creaseValue;
                    // Here a crease value of exactly 99.9 already stops the method, whereas the
                    // vertex and edge checks above need more than 99.9. A sharp edge anywhere
                    // around the vertex leaves every one-off vertex unmoved.
                    if (pPolyEdgeDump.IsSubDCrease(out creaseValue) && creaseValue >= 99.9)
                        return; // discontinuity in control structure interrupting or somewhat uniterrupting (0.1 tolerance) continuity of the operation.
                }

                #endregion
            }

            // The closing angle of the "open" vertex is also required in 'edge.StartVertex == constrainedVertex'
            if (boundaryEdge != null)
                v_edges.Add(boundaryEdge);

            var v_edgesToBeModified = new IwTArray<IwSSEdge>();

            // Positions are moved only when there are exactly two one-off vertices and more than
            // three edges in v_edges, counting the added boundary edge. Every other case leaves
            // all points unchanged.
            if (oneOffVertices.Size == 2)
            {
                // 3+ edges were required after some testing in case of "inner", not isosceles triangles i.e. corner-like constraints
                // which shift the constrained points onto their "inner surfaces".
                if (v_edges.Size > 3)
                {
                    // Should not be a boundary situation
                    var sumAngles = IwVector3d.Zero;
                    foreach (var pEdge in v_edges)
                    {
                        // Any edge without a mate ends the whole method. This runs before any
                        // point is written, so nothing is ever half updated.
                        if (pEdge.m_mateEdge == null)
                            return;
                        // An edge counts as one to move only if its end vertex is one of the
                        // one-off vertices. Its start is the constrained vertex.
                        if (oneOffVertices.DoesContainElement(pEdge.EndVertex))
                            v_edgesToBeModified.Add(pEdge);

                        var sumAngles_addend = -pEdge.CCWVector * pEdge.m_CWE.CCWVector;
                        sumAngles += sumAngles_addend;
                    }

                    // Exactly two of the edges must end at the one-off vertices. With one or
                    // three, nothing is moved.
                    if (v_edgesToBeModified.Size == 2)
                    {
                        var pEdge1 = v_edgesToBeModified[0];
                        var pEdge2 = v_edgesToBeModified[1];
                        var v1 = pEdge1.CCWVector;
                        var v2 = pEdge2.CCWVector;
                        // Only an opening wider than 90 degrees is straightened. At 90 degrees or
                        // less both vertices stay where they are.
                        if (v1.AngleBetweenInDegrees(v2) > 90.0)
                        {
                            var ccw = pEdge1.CCWVector;
                            var cw = pEdge2.CCWVector;
                            // Since the angle exceeds 90 degrees, ccw and cw cannot be equal, so v
                            // is non-zero before Unitize unless an edge has zero length.
                            var v = ccw - cw;
                            v.Unitize();
                            // Both one-off vertices are put on one line through the start point,
                            // on opposite sides, and each keeps its edge length. Example: ccw
                            // (1,0,0) and cw (-1,1,0) form 135 degrees. v is (2,-1,0)/√5, so the
                            // ends move to about (0.894,-0.447,0) and (-1.265,0.632,0) from the
                            // start point, and the lengths stay 1 and √2.
                            var vCcw = v * ccw.Length();
                            var vCw = -(v * cw.Length());
                            // The new points are written straight into m_point, without going
                            // through the constraint table.
                            pEdge1.EndVertex.m_point = (pEdge1.StartPoint + vCcw);
                            pEdge2.EndVertex.m_point = (pEdge2.StartPoint + vCw);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used in function FindTopGeoFace() only.  It applies the 3 standard one-off constraints to the 
        /// "computational control structure" (see docs), which will very likely change the position 
        /// of top_geo, which in turn would change all the other vertices, which fact has implicitly 
        /// been used.
        ///		1. If the copypaste producer is coplanar with the one-off and in the same plane as the producer, align
        ///		   the one-off with the producer.
        ///		2. If the copypaste producer if coplanar with the one-off and in a perpendicular plane to the producer,
        ///		   align the one-off with the copypaste producer.
        /// 	3. Otherwise, the copypaste producer is in no special arrangement with the one-off:  align the one-off edges 
        ///		   in the same planes as the previous edges.
        /// </summary>
        /// <param name="oneOffVertex">The one-off vertex whose position is recomputed.</param>
        /// <param name="constrainedVertices">The constrained vertices the one-off vertex depends on.</param>
        /// <param name="vectorToOneOff">Vector from VE part to the cutter (found vertex).</param>
        public static void ApplyOneOffConstraints(IwSSVertex oneOffVertex, IwTArray<IwSSVertex> constrainedVertices, IwVector3d vectorToOneOff)
        {
            // The helper return points produced by the constraints.
            var oneOffVertexPosition = new IwVector3d(0.0, 0.0, 0.0);

            // Counts only the constrained vertices that actually contributed a point, not loop
            // passes. It is the divisor of the average below.
            var iterations = 0;
            foreach (var pOneOffConstrainedVertex in constrainedVertices)
            {
                var pAO = pOneOffConstrainedVertex.ControlMeshParent as IwAObject;

                if (null == pAO)
                    continue;

                var pConstraintAttr = pAO.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
                if (pConstraintAttr == null)
                    continue; // OK if not containing constraint attribute.

                // A new attribute is built from the one found on pAO. Only this new instance is
                // disposed at the end of the pass, and the attribute stored on pAO stays attached.
                pConstraintAttr = new BrepConstraintAttribute(pConstraintAttr);
                // May be null when the one-off vertex has no IwAObject parent. It is passed on as
                // is.
                var producerAO = oneOffVertex.ControlMeshParent as IwAObject;

                // implicitly ensures bSurf stored in brepconstraint.
                if (null != pConstraintAttr && pConstraintAttr.SurfaceFaceID > 0)
                {
                    // Attention: Processing order isn't clear
                    var newPosition = pConstraintAttr.ProjectOneOffVector(pAO, producerAO, pOneOffConstrainedVertex.m_point, oneOffVertex.m_point - pOneOffConstrainedVertex.m_point, vectorToOneOff);
                    // ProjectOneOffVector yields an offset from the constrained vertex, so the
                    // absolute point is summed. Example: contributions (1,0,0) and (3,2,0) give a
                    // sum of (4,2,0) and, after division by 2, a final point of (2,1,0).
                    oneOffVertexPosition += pOneOffConstrainedVertex.m_point + newPosition;
                    iterations++;
                }

                // Runs for every constrained vertex that had the attribute, whether or not it
                // contributed a point.
                pConstraintAttr.Dispose();
            }

            // With no contributing constraint the one-off vertex keeps its position, and the
            // division by zero is avoided.
            if (iterations == 0)
                return;

            // Apply the average of all recomputed points
            var tempPoint3d = oneOffVertexPosition / iterations;
            // The one-off vertex is written only after the loop, so every projection above sees
            // the same original position. Writing inside the loop would make the result depend on
            // the order of constrainedVertices.
            oneOffVertex.m_point = tempPoint3d;
        }

        #endregion POINT COMPUTATION INTERFACE ---------------------------------

        /// <summary>
        /// IDisposable Derived Classes.
        /// </summary>
        public void Dispose()
        {
            // No finalizer is declared in this class, so SuppressFinalize only matters for a
            // derived class that declares one.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// IDisposable Derived Classes.
        /// </summary>
        /// <param name="disposing">True when called from Dispose().</param>
        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released. The tags and m_vOtherAttrs are freed only
            // through Dispose().
            if (!disposing)
                return;
            // Owned attributes are released before the shared tags. Null entries are skipped, and
            // each slot is nulled once it is disposed.
            for (int i = 0; i < m_vOtherAttrs.Size; ++i)
            {
                if (null != m_vOtherAttrs[i])
                {
                    m_vOtherAttrs[i].Dispose();
                    m_vOtherAttrs[i] = null;
                }
            }

            // The array is disposed only after all of its entries.
            m_vOtherAttrs.Dispose();
            // The tags from here on are static, so they are shared by every evaluator. Only the
            // last live instance to be disposed disposes and nulls them, and a subclass has to
            // assign them again through the setters before another evaluator can use them. The
            // TVertex and TriOptimized tags are not touched here.
            if (m_releasedSharedTags)
                return;
            m_releasedSharedTags = true;
            if (Interlocked.Decrement(ref s_liveEvaluatorCount) > 0)
                return;
            if (CornerVertexAttribute != null)
            {
                CornerVertexAttribute.Dispose();
                CornerVertexAttribute = null;
            }

            if (InteriorQuadVertexAttribute != null)
            {
                InteriorQuadVertexAttribute.Dispose();
                InteriorQuadVertexAttribute = null;
            }

            if (InteriorTriVertexAttribute != null)
            {
                InteriorTriVertexAttribute.Dispose();
                InteriorTriVertexAttribute = null;
            }

            if (TriQuadBoundaryVertexAttribute != null)
            {
                TriQuadBoundaryVertexAttribute.Dispose();
                TriQuadBoundaryVertexAttribute = null;
            }

            if (PlanarBoundaryVertexAttribute != null)
            {
                PlanarBoundaryVertexAttribute.Dispose();
                PlanarBoundaryVertexAttribute = null;
            }

            if (DartVertexAttribute != null)
            {
                DartVertexAttribute.Dispose();
                DartVertexAttribute = null;
            }

            if (CreaseVertexAttribute != null)
            {
                CreaseVertexAttribute.Dispose();
                CreaseVertexAttribute = null;
            }

            if (InteriorQuadEdgeAttribute != null)
            {
                InteriorQuadEdgeAttribute.Dispose();
                InteriorQuadEdgeAttribute = null;
            }

            if (InteriorTriEdgeAttribute != null)
            {
                InteriorTriEdgeAttribute.Dispose();
                InteriorTriEdgeAttribute = null;
            }

            if (BoundaryEdgeAttribute != null)
            {
                BoundaryEdgeAttribute.Dispose();
                BoundaryEdgeAttribute = null;
            }

            if (PlanarBoundaryAttribute != null)
            {
                PlanarBoundaryAttribute.Dispose();
                PlanarBoundaryAttribute = null;
            }

            if (TriQuadBoundaryAttribute != null)
            {
                TriQuadBoundaryAttribute.Dispose();
                TriQuadBoundaryAttribute = null;
            }

            if (QuadFaceAttribute != null)
            {
                QuadFaceAttribute.Dispose();
                QuadFaceAttribute = null;
            }

            if (TriFaceAttribute != null)
            {
                TriFaceAttribute.Dispose();
                TriFaceAttribute = null;
            }

            if (PlanarFaceAttribute != null)
            {
                PlanarFaceAttribute.Dispose();
                PlanarFaceAttribute = null;
            }

            if (NSidedFaceAttribute != null)
            {
                NSidedFaceAttribute.Dispose();
                NSidedFaceAttribute = null;
            }

            if (QuadFaceComputationalAttribute != null)
            {
                QuadFaceComputationalAttribute.Dispose();
                QuadFaceComputationalAttribute = null;
            }

            if (TriFaceComputationalAttribute != null)
            {
                TriFaceComputationalAttribute.Dispose();
                TriFaceComputationalAttribute = null;
            }

            if (PlanarFaceComputationalAttribute != null)
            {
                PlanarFaceComputationalAttribute.Dispose();
                PlanarFaceComputationalAttribute = null;
            }

            if (NSidedFaceComputationalAttribute != null)
            {
                NSidedFaceComputationalAttribute.Dispose();
                NSidedFaceComputationalAttribute = null;
            }

            if (MirrorPlaneZVertexAttribute != null)
            {
                MirrorPlaneZVertexAttribute.Dispose();
                MirrorPlaneZVertexAttribute = null;
            }

            if (MirrorPlaneXVertexAttribute != null)
            {
                MirrorPlaneXVertexAttribute.Dispose();
                MirrorPlaneXVertexAttribute = null;
            }

            if (MirrorPlaneYVertexAttribute != null)
            {
                MirrorPlaneYVertexAttribute.Dispose();
                MirrorPlaneYVertexAttribute = null;
            }

            if (MirrorPlaneXYVertexAttribute != null)
            {
                MirrorPlaneXYVertexAttribute.Dispose();
                MirrorPlaneXYVertexAttribute = null;
            }

            if (MirrorPlaneYZVertexAttribute != null)
            {
                MirrorPlaneYZVertexAttribute.Dispose();
                MirrorPlaneYZVertexAttribute = null;
            }

            if (MirrorPlaneXZVertexAttribute != null)
            {
                MirrorPlaneXZVertexAttribute.Dispose();
                MirrorPlaneXZVertexAttribute = null;
            }

            if (MirrorPlaneXYZVertexAttribute != null)
            {
                MirrorPlaneXYZVertexAttribute.Dispose();
                MirrorPlaneXYZVertexAttribute = null;
            }

            if (MirrorPlaneXEdgeAttribute != null)
            {
                MirrorPlaneXEdgeAttribute.Dispose();
                MirrorPlaneXEdgeAttribute = null;
            }

            if (MirrorPlaneYEdgeAttribute != null)
            {
                MirrorPlaneYEdgeAttribute.Dispose();
                MirrorPlaneYEdgeAttribute = null;
            }

            if (MirrorPlaneZEdgeAttribute != null)
            {
                MirrorPlaneZEdgeAttribute.Dispose();
                MirrorPlaneZEdgeAttribute = null;
            }

            if (MirrorPlaneXYEdgeAttribute != null)
            {
                MirrorPlaneXYEdgeAttribute.Dispose();
                MirrorPlaneXYEdgeAttribute = null;
            }

            if (MirrorPlaneYZEdgeAttribute != null)
            {
                MirrorPlaneYZEdgeAttribute.Dispose();
                MirrorPlaneYZEdgeAttribute = null;
            }

            if (MirrorPlaneXZEdgeAttribute != null)
            {
                MirrorPlaneXZEdgeAttribute.Dispose();
                MirrorPlaneXZEdgeAttribute = null;
            }
        }

        /// <summary>
        /// For some operations evaluation of limit points is necessary prior subdivision but
        /// must be kept and shared for limit surface metric estimation.
        /// </summary>
        /// <param name="brep">The brep being subdivided.</param>
        /// <param name="currentSubdivisionLevel">The current subdivision level.</param>
        /// <param name="useLimitPoint">Whether limit points are used.</param>
        public virtual void SetupForSmoothingAfterSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint)
        { }

        /// <summary>
        /// In case of thw "analytical brep" some special prerequisites had to be provided to 
        /// assure the evaluation of boundary conditioned singular points. Emanating from
        /// multi-knot providing compositing control data.
        /// </summary>
        /// <param name="subdLevel">The subdivision level.</param>
        public virtual void ComputeSpecialPointsOnLimitSurface(int subdLevel)
        { }

        /// <summary>
        /// Called before the split operation to pre-prepare the geometric information
        /// that split the control structure upon sharp control edge discontinuity.
        /// The base class implementation does nothing.
        /// </summary>
        /// <param name="brep">The brep being subdivided.</param>
        /// <param name="currentSubdivisionLevel">The current subdivision level.</param>
        /// <param name="useLimitPoint">Whether limit points are used.</param>
        public virtual void SetupForSmoothingBeforeSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint) {}

        /// <summary>
        /// Evaluates the point on the limit surface for vertex; the base class implementation
        /// returns the current coordinates of the vertex.
        /// </summary>
        /// <param name="vertex">Vertex to compute coordinates for</param>
        /// <returns>The coordinates.</returns>
        public virtual IwVector3d EvaluatePointOnLimit(IwSSVertex vertex) { return vertex.m_point; }

        /// <summary>
        /// Sets up the default attributes on the given faces of the brep.
        /// </summary>
        /// <param name="brep">The brep whose faces are attributed.</param>
        /// <param name="crFaces">The faces to attribute.</param>
        /// <param name="pOptBrep">Optional optimized brep.</param>
        /// <param name="aOptComputationalFaces">Optional computational faces.</param>
        public abstract void SetupDefaultAttributes(IwSSBrep brep, IwTArray<IwSSFace> crFaces, IwPolyBrep pOptBrep = null, IwTArray<IwPolyFace> aOptComputationalFaces = null);

        /// <summary>
        /// Backing field of TVertexAttribute. It holds a vertex attribute.
        /// </summary>
        private static IwSSVertexAttr m_TVertexEdgeAttr;
        private static IwSSFaceAttr m_TVertexFaceAttribute;
        private static IwSSFaceAttr m_TVertexFaceComputationalAttribute;

        /// <summary>
        /// Optional extra operation, which gives the derived class a chance to perform
        /// extra work to setup special cases (analytical cases ect.) see derived class for impl.
        /// </summary>
        /// <param name="brep">The brep being processed.</param>
        /// <param name="faces">The faces to process.</param>
        public virtual void SetupSpecialCases(IwSSBrep brep, IwTArray<IwSSFace> faces)
        {}
    }
}
