using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwNurbsSurface
    {
        /// <summary>
        /// Reverses the V parameter direction (<see cref="InterchangeDirections"/>) and maps both
        /// knot vectors linearly onto crNewDomain. The geometry is unchanged; the normal Su x Sv
        /// turns over, as one reversed direction makes it.
        /// </summary>
        internal void ReverseParameterization(IwExtent2d crNewDomain)
        {
            InterchangeDirections(IwSrfParamType.VDirection);
            KnotVectorU = MapKnots(KnotVectorU, crNewDomain.Min.x, crNewDomain.Max.x);
            KnotVectorV = MapKnots(KnotVectorV, crNewDomain.Min.y, crNewDomain.Max.y);
        }

        // The knots scaled linearly from their own range onto [dMin, dMax].
        private static double[] MapKnots(double[] knots, double dMin, double dMax)
        {
            double dOldMin = knots[0];
            double dOldLength = knots[knots.Length - 1] - dOldMin;
            double[] mapped = new double[knots.Length];
            for (int i = 0; i < knots.Length; i++)
            {
                mapped[i] = dOldLength > 0.0 ? dMin + (knots[i] - dOldMin) / dOldLength * (dMax - dMin) : knots[i];
            }
            return mapped;
        }
    }
}
