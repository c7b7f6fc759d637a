using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A triangle (or polygon) of the graphics cache, stored in its spatial tree: indices into
    /// a shared point array, the visibility, and the squared radius around the first point that
    /// holds the whole face.
    /// </summary>
    public class CacheFacePrimitive : IwAObject
    {
        private readonly IwVector3d[] m_aPoints;
        private readonly bool m_bVisible;

        public int[] Indices { get; }

        public double RadiusFromFirstPointSquared { get; }

        public CacheFacePrimitive(IwVector3d[] aPoints, int[] aIndices, bool bVisible)
        {
            m_aPoints = aPoints;
            Indices = aIndices;
            m_bVisible = bVisible;
            for (int i = 1; i < aIndices.Length; i++)
            {
                double dDistSq = GetPoint(0).DistanceBetweenSquared(GetPoint(i));
                if (dDistSq > RadiusFromFirstPointSquared)
                {
                    RadiusFromFirstPointSquared = dDistSq;
                }
            }
        }

        public IwVector3d GetPoint(int lIndex)
        {
            return m_aPoints[Indices[lIndex]];
        }

        public bool IsVisible()
        {
            return m_bVisible;
        }
    }
}
