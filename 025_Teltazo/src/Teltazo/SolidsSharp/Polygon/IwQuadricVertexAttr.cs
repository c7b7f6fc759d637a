/*
 * Accumulates a quadric error metric for a vertex from planes, one AccumulatePlane call per plane.
 * It keeps the 3x3 matrix M = sum of n·nᵀ, the vector b = sum of d·n and the scalar c = sum of d².
 * AddTo merges two such metrics. Solve then finds the point that minimises the summed squared
 * plane distances, and EvaluateError gives that minimum error.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public class IwQuadricVertexAttr : IwAttribute
    {
        public IwQuadricVertexAttr(int lAttributeID, IwAttributeBehaviorType eBehavior = IwAttributeBehaviorType.Copied)
            : base(lAttributeID, eBehavior)
        {
            // Resets the three matrix rows, b and c so that accumulation starts from an empty
            // metric.
            m_vecB[0] = m_vecB[1] = m_vecB[2] = m_vecP = Core.IwVector3d.Zero;
            m_scalarP = 0;
        }
        /// <summary>
        /// ------------------------------------------------------------------------
        /// Initialize Quadratic Error metric attribute values to zero.
        /// ------------------------------------------------------------------------
        /// </summary>

        internal void ClearAccumulators()
        {
            m_vecB[0] = m_vecB[1] = m_vecB[2] = m_vecP = Core.IwVector3d.Zero;
            m_scalarP = 0;
        }


        /// <summary>
        ///         mtx.x   += weight*n.x*n.x;    xy += weight*n.x*n.y;  xz += weight*n.x*n.z; 
        ///         xy += weight*n.x*n.y;   mtx.y += weight*n.y*n.y;  yz += weight*n.y*n.z; 
        ///         xz += weight*n.x*n.z;   yz += weight*n.y*n.z;  mtx.z += weight*n.z*n.z;
        ///         vec += weight*d*n;
        ///         c += weight*(double)d*(double)d;
        ///         d is distance associated from the origin
        ///         n is the normal of the plane
        ///         c = d^2
        /// </summary>

        internal Core.IwStatus AccumulatePlane(IwVector3d vNormal, Core.IwVector3d vPoint, double dArea)
        {
            double dDivide = dArea / 3.0;
            dDivide = 1;

            // The plane is written as n·x + d = 0. For example, the normal (0,0,1) through the
            // point (0,0,3) gives d = -3.
            double d = -vNormal.Dot(vPoint);//  a = n_.x(), b = n_.y(), c = n_.z(), d = -n_ * v_;
            double x = vNormal.x;
            double y = vNormal.y;
            double z = vNormal.z;

            m_vecB[0].x += dDivide * x * x;
            m_vecB[0].y += dDivide * x * y;
            m_vecB[0].z += dDivide * x * z;

            m_vecB[1].x += dDivide * y * x;
            m_vecB[1].y += dDivide * y * y;
            m_vecB[1].z += dDivide * y * z;

            m_vecB[2].x += dDivide * z * x;
            m_vecB[2].y += dDivide * z * y;
            m_vecB[2].z += dDivide * z * z;

            m_vecP += dDivide * d * vNormal;
            m_scalarP += dDivide * d * d;

            return Core.IwStatus.SUCCESS;
        }

        /// <summary>
        /// Add given extended quadric metric
        /// </summary>

        internal Core.IwStatus AddTo(IwQuadricVertexAttr pAttributeSrc, IwQuadricVertexAttr pAttributeDst)
        {
            // Each field is read from this and from the source before the matching destination
            // field is written, so the destination may be either operand.
            pAttributeDst.m_vecB[0] = m_vecB[0] + pAttributeSrc.m_vecB[0];
            pAttributeDst.m_vecB[1] = m_vecB[1] + pAttributeSrc.m_vecB[1];
            pAttributeDst.m_vecB[2] = m_vecB[2] + pAttributeSrc.m_vecB[2];
            pAttributeDst.m_vecP = m_vecP + pAttributeSrc.m_vecP;
            pAttributeDst.m_scalarP = m_scalarP + pAttributeSrc.m_scalarP;
            return Core.IwStatus.SUCCESS;
        }

        internal Core.IwStatus Solve(out Core.IwVector3d vPosition, out bool bError)
        {
            vPosition = Core.IwVector3d.Zero;
            bError = true;

            // Solves M·p = -b. For the planes x=1, y=2 and z=3, M is the identity and b is
            // (-1,-2,-3), so p is (1,2,3).
            Core.IwMatrix vX = new Core.IwMatrix(m_vecB[0], m_vecB[1], m_vecB[2]);

            // A singular M, such as one built from a single plane or from parallel planes, leaves
            // the position at zero. The method still returns SUCCESS, so callers must check
            // bError.
            if (vX.Invert() == false)
            {
                bError = true;
                return Core.IwStatus.SUCCESS;
            }
            vPosition.x = vX[0][0] * m_vecP.x + vX[0][1] * m_vecP.y + vX[0][2] * m_vecP.z;
            vPosition.y = vX[1][0] * m_vecP.x + vX[1][1] * m_vecP.y + vX[1][2] * m_vecP.z;
            vPosition.z = vX[2][0] * m_vecP.x + vX[2][1] * m_vecP.y + vX[2][2] * m_vecP.z;
            vPosition = -vPosition;

            bError = false;
            return Core.IwStatus.SUCCESS;
        }

        internal Core.IwStatus EvaluateError(Core.IwVector3d vPosition, out double dError)
        {
            // This is bᵀp + c, which equals the full quadric error pᵀMp + 2bᵀp + c only when p is
            // the position from Solve. In the three-plane example it gives -14 + 14 = 0.
            dError = vPosition.Dot(m_vecP) + m_scalarP;
            return Core.IwStatus.SUCCESS;
        }


        // The M matrix
        Core.IwVector3d[] m_vecB = new Core.IwVector3d[3];

        /// <summary>
        /// The sum of d·n over all accumulated planes.
        /// </summary>
        Core.IwVector3d m_vecP;
        /// <summary>
        /// The sum of d² over all accumulated planes.
        /// </summary>
        double m_scalarP;
    };
}
