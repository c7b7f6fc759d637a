using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A line segment of the graphics cache (an edge polyline piece), stored in its spatial tree.
    /// </summary>
    public class CacheEdgePrimitive : IwAObject
    {
        private readonly bool m_bVisible;

        public IwVector3d Start { get; }

        public IwVector3d End { get; }

        public CacheEdgePrimitive(IwVector3d sStart, IwVector3d sEnd, bool bVisible)
        {
            Start = sStart;
            End = sEnd;
            m_bVisible = bVisible;
        }

        public bool IsVisible()
        {
            return m_bVisible;
        }
    }
}
