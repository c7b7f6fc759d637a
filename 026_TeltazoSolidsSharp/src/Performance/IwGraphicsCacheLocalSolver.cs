/*
 * Abstract base for solvers that process a pair of child objects, keeping the owning
 * graphics-cache solver and a swap-order flag for subclasses.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public abstract class IwGraphicsCacheLocalSolver
    {
        public IwGraphicsCacheSolver m_rGCSolver;
        public bool m_bSwapOrder;

        public IwGraphicsCacheLocalSolver ( IwGraphicsCacheSolver rGCSolver, bool bSwapOrder)
        {
            m_rGCSolver = rGCSolver;
            m_bSwapOrder = bSwapOrder;
        }
    
        abstract internal void SolveLocal(IwAObject pChild0, IwAObject pChild1);
    }
}
