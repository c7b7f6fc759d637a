using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// The point where the rails of two fillet solvers meet on a surface they share: the unknowns
    /// start with the UV of the shared rail surface (shared by both solvers), then this solver's
    /// other unknowns, then the other solver's; the equations are this solver's fillet equations
    /// followed by the other solver's (IwFilletSolver.LoadJacobian). An answer is found when both
    /// solvers report one.
    /// </summary>
    public class IwRailRailIntersectENFO : IwEvalNFunctionsObject
    {
        private int m_lRailIndex;
        private IwFilletSolver m_pSolver;
        private int m_lOtherRailIndex;
        private IwFilletSolver m_pOtherSolver;

        public IwRailRailIntersectENFO(int lRailIndex, IwFilletSolver pSolver, int lOtherRailIndex, IwFilletSolver pOtherSolver)
        {
            m_lRailIndex = lRailIndex;
            m_pSolver = pSolver;
            m_lOtherRailIndex = lOtherRailIndex;
            m_pOtherSolver = pOtherSolver;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            if (pOptJacobian != null)
            {
                for (int i = 0; i < pOptJacobian.NumberRows; i++)
                    for (int j = 0; j < pOptJacobian.NumberColumns; j++)
                        pOptJacobian[i, j] = 0.0;
            }
            int lNumEquations = 0;
            // The rail surface UV takes the first two unknowns.
            int lNumParameters = 2;
            int lRailOffset = 0;
            int lOtherOffset = 0;
            m_pSolver.LoadJacobian(ref lNumEquations, ref lNumParameters, m_lRailIndex, m_pSolver.GetSurface(m_lRailIndex), ref lRailOffset,
                null, ref lOtherOffset, crX, rF, pOptJacobian, out bool bFound);
            lRailOffset = 0;
            m_pOtherSolver.LoadJacobian(ref lNumEquations, ref lNumParameters, m_lOtherRailIndex, m_pOtherSolver.GetSurface(m_lOtherRailIndex), ref lRailOffset,
                null, ref lOtherOffset, crX, rF, pOptJacobian, out bool bOtherFound);
            rbFoundAnswer = bFound && bOtherFound;
            return false;
        }
    }
}
