/*
 * Holds one set of intersection output: a coincidence flag, three arrays of curves, an array of
 * curve types and an array of deviations. Every array starts as null and is filled by other code.
 * Dispose releases whatever arrays have been set, freeing the curves inside the three curve arrays
 * as well as the arrays themselves.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public class IwIntersectionResults : IwAObject
    {
        /// <summary>
        /// Starts false.
        /// </summary>
        public bool m_bAreCoincident;
        public IwTArray<IwCurve> m_p3DCurves;
        public IwTArray<IwCurve> m_pUVCurves1;
        public IwTArray<IwCurve> m_pUVCurves2;
        public IwTArray<IwTsectCurveType> m_pCurveTypes;
        public IwTArray<double> m_pDeviations;

        /// <summary>
        /// Every array is left null here, so Dispose must check each one before releasing it.
        /// </summary>
        public IwIntersectionResults()
        {
            this.m_bAreCoincident = false;

            this.m_p3DCurves = null;
            this.m_pUVCurves1 = null;
            this.m_pUVCurves2 = null;
            this.m_pCurveTypes = null;
            this.m_pDeviations = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (base.IsDisposed == false)
            {
                if (disposing == true)
                {
                    // The curve arrays own their curves, so DisposeContents frees each curve
                    // before the array itself is disposed; the field is then cleared.
                    if (this.m_p3DCurves != null)
                    {
                        this.m_p3DCurves.DisposeContents();
                        this.m_p3DCurves.Dispose();
                        this.m_p3DCurves = null;
                    }

                    if (this.m_pUVCurves1 != null)
                    {
                        this.m_pUVCurves1.DisposeContents();
                        this.m_pUVCurves1.Dispose();
                        this.m_pUVCurves1 = null;
                    }

                    if (this.m_pUVCurves2 != null)
                    {
                        this.m_pUVCurves2.DisposeContents();
                        this.m_pUVCurves2.Dispose();
                        this.m_pUVCurves2 = null;
                    }

                    // For the type and deviation arrays, only the array is disposed, not its
                    // elements.
                    if (this.m_pCurveTypes != null)
                    {
                        this.m_pCurveTypes.Dispose();
                        this.m_pCurveTypes = null;
                    }

                    if (this.m_pDeviations != null)
                    {
                        this.m_pDeviations.Dispose();
                        this.m_pDeviations = null;
                    }
                }
            }
            // The base call runs even when this object was already disposed or when disposing is
            // false.
            base.Dispose(disposing);
        }
    }
}
