using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The IwVoEdge class defines a voronoi edge, the edge of the voronoi cell where two voronoi half spaces intersect.
    /// </summary>
    public class IwVoEdge : IwAObject
    {
        /// <summary>
        /// The start point of the edge.
        /// </summary>
        public IwVector3d m_vStart;
        /// <summary>
        /// The end point of the edge.
        /// </summary>
        public IwVector3d m_vEnd;


        ///<summary>
        ///Dispose of, or prepare for disposal of, the object.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                for (int i = 0; i < m_vHalfSpaces.Size; i++)
                    if (m_vHalfSpaces[i] != null) { m_vHalfSpaces[i].Dispose(); m_vHalfSpaces[i] = null; }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The associated half spaces.
        /// </summary>
        public IwTArray<IwVoHalfSpace> m_vHalfSpaces = new IwTArray<IwVoHalfSpace>();
    };
}
