/*
 * Plain data record that pairs an arbitrary object with a bounding sphere, a box extent, a mark
 * value and a node index; the constructor sets the defaults through Init.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwDynamicGridElement
    {
        public int m_lMark;
        public IwVector3d m_sSphereCenter;
        public double m_dSphereRadius;
        public IwExtent3d m_sBBox;

        public object m_pElement;
        public int m_nodeIndex;

        public IwDynamicGridElement()
        {
            Init();
        }

        public void Init()
        {
            // Init resets the index, the mark and the sphere, but leaves m_sBBox and m_pElement
            // unchanged, so calling it again keeps the stored element.
            m_nodeIndex = -1;
            m_lMark = 0;
            m_sSphereCenter = new IwVector3d(0.0, 0.0, 0.0);
            m_dSphereRadius = 0.0;
        }

        public object GetElement()
        {
            return m_pElement;
        }
    }
}
