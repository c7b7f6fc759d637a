using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// One end condition of a blend curve: a point and up to three derivatives pointing along the blend,
    /// given directly or taken from a surface along a UV direction.
    /// </summary>
    public class IwBlendPoint
    {
        public IwVector3d m_vPoint;
        /// <summary>First, second and third derivatives; only the first m_lOrder are matched.</summary>
        public IwTArray<IwVector3d> m_vDerivatives = new IwTArray<IwVector3d>();
        /// <summary>How many derivatives are matched: 0 position (G0) up to 3 (G3).</summary>
        public int m_lOrder;
        public double m_dTwoSidedBlendExtension;

        /// <summary>A point with no derivative to match.</summary>
        public IwBlendPoint(IwVector3d crPoint)
        {
            m_vPoint = crPoint;
        }

        /// <summary>A point matching the first lOrder of crDerivatives (first, second, third).</summary>
        public IwBlendPoint(IwVector3d crPoint, IwTArray<IwVector3d> crDerivatives, int lOrder)
            : this(crPoint, crDerivatives, lOrder, null, 1.0, 0.0, 0.0)
        {
        }

        /// <summary>As above; the k-th derivative is scaled by dBlendScale to the power k.</summary>
        public IwBlendPoint(IwVector3d crPoint, IwTArray<IwVector3d> crDerivatives, int lOrder, IwVector3d? pOptNormal,
            double dBlendScale, double dParam2, double dParam3)
        {
            m_vPoint = crPoint;
            m_lOrder = Math.Min(lOrder, crDerivatives.Size);
            double dScale = 1.0;
            for (int k = 0; k < m_lOrder; k++)
            {
                dScale *= dBlendScale;
                m_vDerivatives.Add(crDerivatives[k] * dScale);
            }
        }

        /// <summary>
        /// A point on pSurface at crUV whose derivatives are the surface's directional derivatives along
        /// crUVDirection, scaled by dBlendScale to the power of their order. lContinuity is an
        /// IwCrossBoundaryType value: G1 to G3 match one to three derivatives (G4 three), others none.
        /// </summary>
        public IwBlendPoint(IwSurface pSurface, IwVector2d crUV, IwVector2d crUVDirection, int lContinuity,
            double dBlendScale, double dParam2, double dParam3)
        {
            IwCrossBoundaryType eType = (IwCrossBoundaryType)lContinuity;
            m_lOrder = eType == IwCrossBoundaryType.GeometricContinuity1 ? 1
                : eType == IwCrossBoundaryType.GeometricContinuity2 ? 2
                : eType == IwCrossBoundaryType.GeometricContinuity3 || eType == IwCrossBoundaryType.GeometricContinuity4 ? 3 : 0;
            IwVector3d[,] aDerivatives = new IwVector3d[m_lOrder + 1, m_lOrder + 1];
            pSurface.Evaluate(crUV, m_lOrder, m_lOrder, true, true, true, aDerivatives);
            m_vPoint = aDerivatives[0, 0];
            double dScale = 1.0;
            for (int k = 1; k <= m_lOrder; k++)
            {
                // d^k/ds^k S(uv + s g) = sum over i of C(k,i) gx^i gy^(k-i) S_(u^i v^(k-i)).
                IwVector3d vDerivative = new IwVector3d(0.0, 0.0, 0.0);
                for (int i = 0; i <= k; i++)
                {
                    double dWeight = IwMath.Binomial(k, i) * Math.Pow(crUVDirection.x, i) * Math.Pow(crUVDirection.y, k - i);
                    if (dWeight != 0.0)
                        vDerivative = vDerivative + aDerivatives[i, k - i] * dWeight;
                }
                dScale *= dBlendScale;
                m_vDerivatives.Add(vDerivative * dScale);
            }
        }

        public void SetPoint(IwVector3d crPoint)
        {
            m_vPoint = crPoint;
        }

        public void SetTwoSidedBlendExtension(double dExtension)
        {
            m_dTwoSidedBlendExtension = dExtension;
        }
    }
}
