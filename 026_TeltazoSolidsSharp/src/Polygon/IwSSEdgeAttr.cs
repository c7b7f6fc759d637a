namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// An IwSSEdgeAttr is a private edge attribute indicating what to do with
    /// the vertices along an edge during subdivision.
    /// </summary>
    public class IwSSEdgeAttr : IwSSAttr
    {
        private IwSSEdgeType m_edgeType;
        /// <summary>
        /// Whether, and if so, on what axis, this edge lies upon a symmetry plane.
        /// </summary>
        internal IwSSEdgeType EdgeType
        {
            get { return m_edgeType; }
            set { m_edgeType = value; }
        }
        
        private int m_levelOff;
        /// <summary>
        /// The level of subdivision at or beyond which this edge will begin 
        /// building. In other words, at LevelOff, this edge attribute 
        /// would be evaluated (vertices added) and after LevelOff, the evaluated 
        /// vertices would move following the subdivision scheme (Catmull-Clark).
        /// </summary>
        internal int LevelOff
        {
            get { return m_levelOff; }
            set { m_levelOff = value; }
        }

        private double m_creaseStrength;
        /// <summary>
        /// If this edge forms a crease within the subdivided mesh, what is the strength
        /// of that crease, 1.0 being full sharp and 0.0 being flat (no attribute). 
        /// </summary>
        public double CreaseStrength
        {
            get { return m_creaseStrength; }
            set { m_creaseStrength = value; }
        }

        /// <summary>
        /// The subdivision vertex attribute applied to the new vertex evaluated along this edge.
        /// </summary>
        protected internal IwSSVertexAttr m_pNewVertexAttr;
        /// <summary>
        /// Whether this edge lies on a boundary between quad and tri patches.
        /// </summary>
        protected internal bool m_bTriQuadBoundary;

        /// <summary>
        /// Construct a new edge subdivision attribute that will link a new
        /// evaluation vertex (newVertexAttr) to the center of this edge.
        /// </summary>
        /// <param name="evaluator">the attribute's owner</param>
        /// <param name="edgeType">whether this edge is on a symmetry plane</param>
        /// <param name="newVertexAttr">this subdivision vertex attribute will be applied to the new vertex evaluated along this edge</param>
        /// <param name="creaseStrenth">the crease strength of a crease that will be created along this edge</param>
        /// <param name="lLevelOff">the level at which to start building geometry</param>
        ///
        public IwSSEdgeAttr(IwSSEvaluator evaluator, IwSSEdgeType edgeType, IwSSVertexAttr newVertexAttr, 
            double creaseStrenth, int lLevelOff = 0) : base(evaluator)
        {            
            // Initialize member data
            this.CreaseStrength = creaseStrenth;
            // Edge type and crease strength are stored without validation, so a strength outside
            // 0.0 to 1.0 is kept as given.
            this.EdgeType = edgeType;
            // May be null; the attribute is only linked here, and whichever vertex is built at
            // this edge's centre is given it.
            this.m_pNewVertexAttr = newVertexAttr;
            // Defaults to 0, so unless given, the edge is evaluated from the first subdivision
            // level.
            this.LevelOff = lLevelOff;
        }

        /// <summary>
        /// This function tells whether a given edge is an edge of the symmetry
        /// plane.  If the given edge has an internal IwSSEdgeType of 
        /// OnSymmetryPlaneX or OnSymmetryPlaneY or OnSymmetryPlaneZ, then the 
        /// edge is an edge of a symmetry plane.  Otherwise, the edge is not an 
        /// edge of a symmetry plane.
        /// Return value is TRUE if the edge is an edge of a symmetry plane,
        /// or FALSE if the edge is not an edge of a symmetry plane.
        /// </summary>
        ///
        public bool IsOnSymmetryPlane()
        {
        	// Only the three single-plane values count; any other EdgeType value, including a
        	// combined one, returns false.
        	if (this.EdgeType == IwSSEdgeType.OnSymmetryPlaneX)
        	    return true;
        	else if (this.EdgeType == IwSSEdgeType.OnSymmetryPlaneY)
        	    return true;
        	else if (this.EdgeType == IwSSEdgeType.OnSymmetryPlaneZ)
        	    return true;
        	
			// Reached for every edge type other than the three plane values checked above.
			return false;
        }
    } // class IwSSEdgeAttr
} // namespace Teltazo.SolidsSharp.Polygon
