using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Specialized version of a vertexuse for fillet operations.
    /// </summary>
    public class IwFilletVertexuse : IwVertexuse
    {
        /// <summary>
        /// Stays unset until the property is assigned.
        /// </summary>
        private IwVector2d pointInUV;
        private IwTsectPnt intersectionPoint = new IwTsectPnt();

        /// <summary>
        /// Default constructor
        /// </summary>
        public IwFilletVertexuse()
        {
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Each of the four surface-coordinate slots starts at a huge negative value,
                    // one tenth of the largest double, as a placeholder that a real coordinate
                    // must replace.
                    intersectionPoint.m_vUVCurvePV[i, j] = new IwVector2d(-1.7976931348623158e+307, -1.7976931348623158e+307);
                }
            }
        }

        /// <summary>
        /// Gets or sets the intersection point
        /// </summary>
        public IwTsectPnt IntersectionPoint
        {
            get { return intersectionPoint; }
            set { intersectionPoint = value; }
        }

        /// <summary>
        /// Gets or sets the point in UV space
        /// </summary>
        public IwVector2d PointInUV
        {
            get { return pointInUV; }
            set { pointInUV = value; }
        }

        /// <summary>
        /// Sets properties for this fillet vertexuse
        /// </summary>
        public void SetProperty(IwTopology pEU)
        {
            // The type is set to an edgeuse tag before the owner is assigned, so this vertexuse is
            // marked as attached to the given edge topology.
            m_eTopologyType = IwTopologyType.IwEdgeuse;
            m_pOwner = pEU;
        }
    }
}
