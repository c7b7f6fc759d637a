using Teltazo.SolidsSharp.Core;
using System.Linq;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// An IwSSVertexAttr object is an private vertex attribute that informs the 
    /// subdivision evaluator about what to do with this vertex during the 
    /// subdivision process.
    /// </summary>
    public class IwSSVertexAttr : IwSSAttr
    {
        /// <summary>
        /// At this level in the vertex chain, the surface will
        /// cross from one type of patch to another type of patch (e.g. quad to
        /// tri or vice-versa).
        /// </summary>
        protected internal bool m_triQuadBoundary;
        /// <summary>
        /// If this attribute is shared by more than one vertex, this 
        ///		array contains all of the vertices to m_pvertChild, such
        ///		that when IwSSVertexAttr::WillEvaluateAt(Level + 1) is TRUE, 
        ///		all of the pVertChild of this vertex will be accumulated
        ///		and evaluated as a composite.
        /// </summary>
        protected internal IwTArray<IwSSVertex> m_verticesOfComposite;

        private IwSSVertexType m_vertexType;
        /// <summary>
        /// Gets or sets the enum that represents which type(s) of symmetry
        /// planes this vertex lies upon. 
        /// </summary>
        public IwSSVertexType VertexType 
        {
            get { return m_vertexType; }
            set { m_vertexType = value; }
        }
       
        /// <summary>
        /// TRUE => this vertex has an x, y, or z symmetry attribute (or some combination of), 
        /// FALSE => this vertex is not on a symmetry plane.
        /// </summary>
        public bool IsOnAnySymmetryPlane()
        {
        	// The mask covers only the three plane flags, so other bits in VertexType never make
        	// this true; a value with two plane bits set still counts.
        	if (((int)VertexType & ((int)IwSSVertexType.OnSymmetryPlaneX | (int)IwSSVertexType.OnSymmetryPlaneY | (int)IwSSVertexType.OnSymmetryPlaneZ)) > 0)
        		return true;
        	else
        		return false;
        }
        /// <summary>
        /// TRUE => this vertex lies on the symmetry plane specified by planeType, 
        /// else FALSE.
        /// </summary>
        public bool IsOnSymmetryPlane(IwSSVertexType planeType)
        {
        	// True when planeType shares any bit with VertexType, so passing a combined mask of
        	// planes means "on at least one of them", not "on all of them".
        	if (((int)VertexType & (int)planeType) > 0)
            	return true;
            else
                return false;
        }
        /// <summary>
        /// Gets or sets the level-off value for this vertex attribute.
        /// </summary>
        public int LevelOff { get; set; }
        /// <summary>
        /// Gets or sets the strength of a crease that will be formed through 
        /// this vertex during subdivision.
        /// </summary>
        public double CreaseStrength { get; set; }

        /// <summary>
        /// Construct a new vertex attribute.
        /// </summary>
        /// <param name="evaluator">the object that will evaluate the attribute</param>
        /// <param name="creaseStrength">the strength of a crease that will be created at this vertex</param>
        /// <param name="vertexType">the symmetry plane attribute, if any, this vertex has</param>
        /// <param name="levelOff">the minimum subdivision evaluation level. Normally this should be 0.</param>
        public IwSSVertexAttr(IwSSEvaluator evaluator, IwSSVertexType vertexType, double creaseStrength, int levelOff = 0)
            : base(evaluator)
        {
            // No range check is made here; crease strength and level-off are stored exactly as
            // given.
            this.VertexType = vertexType;
            this.LevelOff = levelOff;
            this.CreaseStrength = creaseStrength;
        }
        /// <summary>
        /// Shares this attribute with another evaluation vertex. Vertices
        /// that share the same forming IwSSVertexAttr will be evaluated as
        /// one composite vertex during subdivision.
        /// </summary>
        public void ConnectVertex(IwSSVertex vertexToAddToComposite)
        {
            // The composite list starts as null and is created on the first connection only, so a
            // vertex attribute never shared keeps m_verticesOfComposite as null.
            if (this.m_verticesOfComposite == null)
            {
                this.m_verticesOfComposite = new IwTArray<IwSSVertex>();
            }

            // Duplicates are not checked; connecting the same vertex twice adds it twice to the
            // composite list.
            this.m_verticesOfComposite.Add(vertexToAddToComposite);

            // The vertex is pointed at this attribute so the composite list and each vertex's own
            // attribute agree; a vertex that held another attribute loses that link but stays in
            // the other attribute's list.
            if (vertexToAddToComposite.m_pAttr != this)
            {
                vertexToAddToComposite.m_pAttr = this;
            }
        }
    } // class IwSSVertexAttr
} // namespace Teltazo.SolidsSharp.Polygon
