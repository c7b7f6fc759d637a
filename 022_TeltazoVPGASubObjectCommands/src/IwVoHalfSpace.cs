using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The IwVoHalfSpace class defines a Voronoi HalfSpace. A voronoi halfspace 
    /// is the plane equidistant from its corner points.
    /// </summary>
    public class IwVoHalfSpace : IwAObject
    {
        /// <summary>
        /// The plane normal of the voronoi plane.
        /// </summary>
        public IwVector3d m_vPlaneNormal;
        /// <summary>
        /// The origin/center of the voronoi plane.
        /// </summary>
        public IwVector3d m_vPlaneOrigin;
        /// <summary>
        /// The distance from the origin to the plane along the normal.
        /// </summary>
        public double m_dD;
        ///<summary>
        /// Pointer info of the inside
        ///</summary>
        public object m_pInsideNode;
        ///<summary>
        ///Pointer info of the outside.
        ///</summary>
        public object m_pOutsideNode;

        ///<summary>
        ///Dispose of, or prepare for disposal of, the object.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            // Edges are disposed and their slots cleared. An edge's own Dispose also disposes its
            // half spaces, so both objects can be reached from each other during disposal.
            if (disposing)
            {
                // Setting each slot to null stops an element from being disposed twice through
                // this array.
                for (int i = 0; i < m_vEdges.Size; i++)
                    if (m_vEdges[i] != null) { IwVoEdge pEdge = m_vEdges[i]; m_vEdges[i] = null; pEdge.Dispose(); }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The loops associated with this half space.
        /// </summary>
        public IwTArray<IwVoEdge> m_vEdges = new IwTArray<IwVoEdge>();
    };
}
