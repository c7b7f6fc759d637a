/*
 * Abstract base for local solvers whose first operand is a single point; subclasses read m_vPoint
 * in SolveLocal, so SetPoint must be called first.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public abstract class IwGCLSPoint : IwGraphicsCacheLocalSolver
    {
        public IwVector3d m_vPoint;

        public IwGCLSPoint(IwGraphicsCacheSolver rGCSolver, bool bSwapOrder) : base(rGCSolver, bSwapOrder)
        {
        }

        public void SetPoint(IwVector3d crPoint)
        {
            m_vPoint = crPoint;
        }
    }
}
