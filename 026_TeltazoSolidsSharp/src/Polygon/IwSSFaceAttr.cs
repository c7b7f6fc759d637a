namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// An IwSSFaceAttr is a private face attribute that informs the subdivision
    /// freeform evaluator on how to process the face during subdivision.
    /// </summary>
    public class IwSSFaceAttr : IwSSAttr
    {
        /// <summary>
        /// Whether to build a new edge in the subdivision geometry, or to reuse existing ones.
        /// </summary>
        protected internal IwSSEdgeAttr m_pNewEdgeAttr;
        /// <summary>
        /// Whether to build a new vertex in the subdivision geometry, or to reuse existing ones.
        /// </summary>
        protected internal IwSSVertexAttr m_pNewVertexAttr;
        /// <summary>
        /// What is this face's shape?
        /// </summary>
        public IwSSFaceType m_eFaceType;
        /// <summary>
        /// Whether subdivision should use the Catmull-Clark scheme or the Loop scheme.
        /// </summary>
        protected internal IwSSComputationalType m_eComputationalType;

        /// <summary>
        /// Construct a new face attribute.
        /// </summary>
        /// <param name="evaluator">the attribute's owner</param>
        /// <param name="newVertexAttr">whether to build a new vertex during evaluation at this location, or to reuse existing ones.</param>
        /// <param name="newEdgeAttr">whether to build a new edge during evaluation at this location, or to reuse existing ones.</param>
        public IwSSFaceAttr(IwSSEvaluator evaluator, IwSSVertexAttr newVertexAttr, IwSSEdgeAttr newEdgeAttr) : base(evaluator)
        {
	        // Both links are stored as given and may be null; m_eFaceType and m_eComputationalType
	        // are not set here and keep their enum defaults until assigned.
	        m_pNewVertexAttr = newVertexAttr;
	        m_pNewEdgeAttr = newEdgeAttr;
        }
    } // class IwSSFaceAttr
} // namespace Teltazo.SolidsSharp.Polygon
