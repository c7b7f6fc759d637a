/*
 * Holds two offset surface slots, each paired by index with an orientation value that the
 * constructor starts at 1.0 while the surface stays null.
 */
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet {
    public class IwFilletSolverOffsetsData {
        public IwOffsetSurface[] m_pSurfaces = new IwOffsetSurface[2];
        /// <summary>
        /// Entry i applies to m_pSurfaces[i].
        /// </summary>
        public double[] m_dOrientations = new double[2];
        public IwFilletSolverOffsetsData() {
            for (int i = 0; i < 2; i++) {
                m_pSurfaces[i] = null;
                m_dOrientations[i] = 1.0;
            }
        }
    }
}
