using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// A point/face solver whose point is taken from a poly vertex, so the vertex is recorded among
    /// the solution objects.
    /// </summary>
    public class IwPLSVertexFace : IwPLSPointFace
    {
        public IwPLSVertexFace(IwPolySolver rPolySolver, bool bSwapOrder)
            : base(rPolySolver, bSwapOrder)
        {
        }

        /// <summary>
        /// Find and add a solution.
        /// </summary>
        internal override void Solve(IwAObject pFirst, IwAObject pSecond)
        {
            // Both objects are required, because the vertex's point is read before the base solver
            // runs.
            IwAssert.IsTrue(pFirst != null && pSecond != null);

            if (!m_bSwapOrder)
            {
                IwAssert.IsTrue(pFirst is IwPolyVertex);
                IwAssert.IsTrue(pSecond is IwPolyFace);

                m_pPointVertex = pFirst as IwPolyVertex;

            }
            else
            {
                IwAssert.IsTrue(pFirst is IwPolyFace);
                IwAssert.IsTrue(pSecond is IwPolyVertex);

                m_pPointVertex = pSecond as IwPolyVertex;
            }

            // The vertex and its point must be set before the base call, which reads both and
            // records the vertex in the solution.
            m_vPoint = m_pPointVertex.Point;

            // add a solution, in the case of a match
            // (e.g. distance zero between polyvertex and polyface.)
            // We just have to jam the relevant pointer variables into the solution struct.
            base.Solve(pFirst, pSecond);
        }
    }
}
