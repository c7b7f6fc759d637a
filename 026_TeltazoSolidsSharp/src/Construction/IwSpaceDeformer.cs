/*
 * Base for deformations of space: subclasses supply DeformPoint, and DeformPointAndSetMaxDeform
 * wraps it to keep the largest displacement seen on each axis since the last ResetMaxDeform.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Construction
{
    [Serializable]
    public abstract class IwSpaceDeformer
    {
        
        protected IwVector3d m_sMaxDeform;
        public abstract IwVector3d DeformPoint(IwVector3d originalPoint);

        public IwSpaceDeformer()
        { 
        }

        public IwVector3d DeformPointAndSetMaxDeform(IwVector3d originalPoint)
        {
            IwVector3d pv = this.DeformPoint(originalPoint);

            // Each axis keeps its own running maximum of absolute displacement; for example, moves
            // of (0.2, -0.5, 0) and then (-0.3, 0.1, 0) leave (0.3, 0.5, 0).
            m_sMaxDeform.x = Math.Max(m_sMaxDeform.x, Math.Abs(pv.x - originalPoint.x));
            m_sMaxDeform.y = Math.Max(m_sMaxDeform.y, Math.Abs(pv.y - originalPoint.y));
            m_sMaxDeform.z = Math.Max(m_sMaxDeform.z, Math.Abs(pv.z - originalPoint.z));

            return pv;
        }

        public void ResetMaxDeform()
        {
            m_sMaxDeform = new IwVector3d(0.0, 0.0, 0.0);
        }

        public IwVector3d GetMaxDeform()
        {
            return m_sMaxDeform;
        }
    }
}
