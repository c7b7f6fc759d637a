using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A point of the graphics cache (a model vertex), stored in its spatial tree.
    /// </summary>
    public class CacheVertexPrimitive : IwAObject
    {
        private readonly bool m_bVisible;

        public IwVector3d Point { get; }

        public CacheVertexPrimitive(IwVector3d sPoint, bool bVisible)
        {
            Point = sPoint;
            m_bVisible = bVisible;
        }

        public bool IsVisible()
        {
            return m_bVisible;
        }
    }
}
