using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// A surface seen in the STEP parameterization of another: its domain is the other surface's
    /// STEPUVDomain and it evaluates through EvaluateSTEP/EvaluateSTEPPoint, so the point solvers
    /// work directly in STEP parameters.
    /// </summary>
    public class IwSTEPSurface : IwSurface
    {
        private IwSurface m_pSurface;
        private bool m_bOwnsSurface;

        /// <summary>
        /// An owned surface is disposed with this one.
        /// </summary>
        public IwSTEPSurface(IwSurface pSurface, bool bOwnsSurface)
        {
            m_pSurface = pSurface;
            m_bOwnsSurface = bOwnsSurface;
        }

        public IwSurface Surface => m_pSurface;

        public override IwExtent2d NaturalUVDomain
        {
            get { return m_pSurface.STEPUVDomain; }
        }

        public override void Copy(out IwSurface rpNewSurface)
        {
            IwSurface pCopy;
            m_pSurface.Copy(out pCopy);
            rpNewSurface = new IwSTEPSurface(pCopy, true);
        }

        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            m_pSurface.EvaluateSTEPPoint(crUV, out rPoint);
        }

        public override void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
        {
            m_pSurface.EvaluateSTEP(crUV, lHighestUDeriv, lHighestVDeriv, bUFromLeft, bVFromLeft, bOnlyUpperHalf, aDerivatives);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_bOwnsSurface && m_pSurface != null)
                m_pSurface.Dispose();
            m_pSurface = null;
            base.Dispose(disposing);
        }
    }
}
