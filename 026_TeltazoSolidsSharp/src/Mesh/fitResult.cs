/*
 * Holds the working state of a surface fit: constant, linear and quadratic coefficients, a center
 * and radius, a status, a cached query point with its validity flag, and cached weighted sums with
 * matching three-entry gradient arrays. ReSet returns every value to zero, sets the status to
 * ASS_INDETERMINED and marks the query point invalid, reusing the existing arrays so one instance
 * can serve repeated fits.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Mesh
{
    public class FitResult
    {
        public IwVector3d mCachedQueryPoint;
        public bool mCachedQueryPointIsOk;

        public double uConstant;

        //linear
        public IwVector3d uLinear;

        //quadratic
        public double uQuad;

        //center
        public IwVector3d mCenter;
        public double mRadius;

        public FitStatus mStatus;
        public IwVector3d mCachedSumP;
        public IwVector3d mCachedSumN;
        public double mCachedSumDotPP;
        public double mCachedSumDotPN;
        public double mCachedSumW;

        /// <summary>
        /// Every gradient array is allocated once with exactly three entries, and ReSet's
        /// three-step loop relies on that length.
        /// </summary>
        public IwVector3d[] mCachedGradSumP = new IwVector3d[3];
        public IwVector3d[] mCachedGradSumN = new IwVector3d[3];
        public double[] mCachedGradSumDotPN = new double[3];
        public double[] mCachedGradSumDotPP = new double[3];
        public double[] mCachedGradSumW = new double[3];
        public double[] mCachedGradNume = new double[3];
        public double[] mCachedGradDeno = new double[3];
        public double[] mCachedGradUConstant = new double[3];
        public IwVector3d[] mCachedGradULinear = new IwVector3d[3];
        public double[] mCachedGradUQuad = new double[3];

        public void ReSet()
        {

            mCachedQueryPoint = IwVector3d.Zero;
            mCachedQueryPointIsOk = false;
            uConstant = 0;
            uLinear = IwVector3d.Zero;
            uQuad = 0;
            mCenter = IwVector3d.Zero;
            mRadius = 0;
            mStatus = FitStatus.ASS_INDETERMINED;
            mCachedSumP = IwVector3d.Zero;
            mCachedSumN = IwVector3d.Zero;
            mCachedSumDotPP = 0;
            mCachedSumDotPN = 0;
            mCachedSumW = 0;

            for (var i = 0; i < 3; i++)
            {
                mCachedGradSumP[i] = IwVector3d.Zero;
                mCachedGradSumN[i] = IwVector3d.Zero;
                mCachedGradSumDotPN[i] = 0;
                mCachedGradSumDotPP[i] = 0;
                mCachedGradSumW[i] = 0;
                mCachedGradNume[i] = 0;
                mCachedGradDeno[i] = 0;
                mCachedGradUConstant[i] = 0;
                mCachedGradULinear[i] = IwVector3d.Zero;
                mCachedGradUQuad[i] = 0;
            }
        }
    }
}
