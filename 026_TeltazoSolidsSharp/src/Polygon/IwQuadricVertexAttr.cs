/*
 * Accumulates a quadric error form for a vertex from the planes of nearby triangles. m_Q holds the
 * symmetric 3×3 sum of n·nᵀ as three row vectors, m_b the sum of d·n and m_c the sum of d², for
 * each plane n·x + d = 0. Union adds two such forms, and ComputeOptimalPosition solves for the
 * point that minimizes the form.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    internal class IwQuadricVertexAttr : IwAttribute
    {
        private IwVector3d m_b;
        private double m_c;
        /// <summary>
        /// Row i of the matrix; all three rows start at zero and stay symmetric because each
        /// triangle adds n·nᵀ.
        /// </summary>
        private IwVector3d[] m_Q = new IwVector3d[3];

        internal IwQuadricVertexAttr(int lAttributeID, IwAttributeBehaviorType eBehavior = IwAttributeBehaviorType.Copy)
            : base(lAttributeID, eBehavior)
        {
            m_Q[0] = m_Q[1] = m_Q[2] = m_b = IwVector3d.Zero;
            m_c = 0.0;
        }

        internal void ResetMatrix()
        {
            m_Q[0] = m_Q[1] = m_Q[2] = m_b = IwVector3d.Zero;
            m_c = 0.0;
        }

        /// <summary>
        /// The plane passes through center with normal faceNormal, so its offset d is −n·center.
        /// For a unit normal (0,0,1) and center (0,0,2): d = −2, m_Q[2].z grows by 1, m_b by
        /// (0,0,−2) and m_c by 4.
        /// </summary>
        internal IwStatus AddWeightedTriangle(IwVector3d faceNormal, IwVector3d center, double area)
        {
            double scale = area / 3.0;
            // The area-based weight is replaced, so every triangle adds with weight 1 whatever its
            // area.
            scale = 1.0; // low Q values

            double coefficient = -faceNormal.Dot(center);

            double xfaceX = faceNormal.x;
            double xfaceY = faceNormal.y;
            double xfaceZ = faceNormal.z;

            m_Q[0].x += scale * xfaceX * xfaceX;
            m_Q[0].y += scale * xfaceX * xfaceY;
            m_Q[0].z += scale * xfaceX * xfaceZ;

            m_Q[1].x += scale * xfaceY * xfaceX;
            m_Q[1].y += scale * xfaceY * xfaceY;
            m_Q[1].z += scale * xfaceY * xfaceZ;

            m_Q[2].x += scale * xfaceZ * xfaceX;
            m_Q[2].y += scale * xfaceZ * xfaceY;
            m_Q[2].z += scale * xfaceZ * xfaceZ;

            m_b += scale * coefficient * faceNormal;
            m_c += scale * coefficient * coefficient;

            return IwStatus.Success;
        }

        /// <summary>
        /// Writes the sum of this form and other into result, overwriting its previous contents.
        /// </summary>
        internal IwStatus Union(IwQuadricVertexAttr other, IwQuadricVertexAttr result)
        {
            result.m_Q[0] = m_Q[0] + other.m_Q[0];
            result.m_Q[1] = m_Q[1] + other.m_Q[1];
            result.m_Q[2] = m_Q[2] + other.m_Q[2];
            result.m_b = m_b + other.m_b;
            result.m_c = m_c + other.m_c;
            return IwStatus.Success;
        }

        /// <summary>
        /// The minimum of xᵀQx + 2b·x + c lies where Qx = −b, so the point is −Q⁻¹b.
        /// </summary>
        internal IwStatus ComputeOptimalPosition(out IwVector3d rOptimal, out bool failsToCompute)
        {
            rOptimal = IwVector3d.Zero;
            failsToCompute = true;

            IwMatrix newMatrix = new IwMatrix(m_Q[0], m_Q[1], m_Q[2]);

            // A singular Q, for example from planes that are all parallel, gives no unique point:
            // rOptimal stays zero and failsToCompute stays true, while the status is still
            // Success.
            if (!newMatrix.Invert())
            {
                failsToCompute = true;
                return IwStatus.Success;
            }

            // Multiplies the inverted matrix by m_b row by row; the negation below completes
            // −Q⁻¹b.
            rOptimal.x = newMatrix[0][0] * m_b.x + newMatrix[0][1] * m_b.y + newMatrix[0][2] * m_b.z;
            rOptimal.y = newMatrix[1][0] * m_b.x + newMatrix[1][1] * m_b.y + newMatrix[1][2] * m_b.z;
            rOptimal.z = newMatrix[2][0] * m_b.x + newMatrix[2][1] * m_b.y + newMatrix[2][2] * m_b.z;

            rOptimal = -rOptimal;
            failsToCompute = false;
            return IwStatus.Success;
        }

        internal IwStatus ComputeError(IwVector3d newVertex, out double rdError)
        {
            rdError = newVertex.Dot(m_b) + m_c;
            return IwStatus.Success;
        }
    }
}
