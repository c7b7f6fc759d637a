/*
 * Abstract base for fillet solvers that work between two surfaces. It holds the per-surface state
 * in two-element arrays, the solve tolerances, and a list of fillet geometries that starts with
 * one default entry. Subclasses supply the name, type, Jacobian size, Jacobian and residual
 * loading, initial values and offset setup used for the numeric solve. Dispose releases the
 * geometries and any offset surfaces.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;

using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Fillet
{
	public abstract partial class IwFilletSolver : IwAObject
	{
        public IwFilletExecutive m_pExecutive;
        /// <summary>
        /// Each two-element array holds one entry per surface, indexed 0 or 1, matching the surface
        /// pair passed to LoadJacobian.
        /// </summary>
        public IwEdgeuse[] m_pEdgeuses = new IwEdgeuse[2];
        public IwOffsetSurface[] m_pSurfaces = new IwOffsetSurface[2];
        public double[] m_dOrientations = new double[2];
        public double[] m_dSavedOffsets = new double[2];
        public double m_dApproximationTol;
        public double m_dAngleTolerance;
        public double m_dTangencyTolRadians;
        public double m_dEdgeBlendFactor;
        public double m_dSurfaceExtensionFactor;
        public double m_dConversionTol;
        public bool m_bReverseTrim;
        public bool m_bExtendBefore;
        public bool m_bExtendAfter;
        public IwTArray<IwFilletGeom> m_vFilletGeoms = new IwTArray<IwFilletGeom>();
        public IwTArray<double> m_vG1Knots = new IwTArray<double>();
        public IwFilletSurfaceGenerator m_pFSG;
        public IwFilStatus m_eStatus;

        public IwFilletSolver(double d3DApproximationTol, double dAngleTolerance, double dTangencyTolerance)
		{
            // The three tolerances are stored as given with no range check. The extension and
            // blend factors get fixed defaults.
            m_dApproximationTol = d3DApproximationTol;
            m_dAngleTolerance = dAngleTolerance;
            m_dTangencyTolRadians = dTangencyTolerance;
            m_dSurfaceExtensionFactor = .5;
            m_dConversionTol = .0000000000001;
            m_bReverseTrim = false;
            m_pFSG = null;
            m_dEdgeBlendFactor = 1;
            m_eStatus = IwFilStatus.Unprocessed;
            for(int i=0; i<2; i++) { m_pSurfaces[i] = null; }
            // The geometry is given this solver as its owner, so a new solver always starts with
            // exactly one default-type entry.
            IwFilletGeom pOriginalFG = new IwFilletGeom(this, IwFilletGeomType.IW_FG_DEFAULT);
            m_vFilletGeoms.Add(pOriginalFG);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                int i = 0;
                // Every fillet geometry in the list is disposed, while edgeuses and the executive
                // are left alone.
                while(i < m_vFilletGeoms.Size)
                {
                    m_vFilletGeoms[i].Dispose();
                    i++;
                }
                // Both surfaces start as null and may never be set, so each is checked before
                // disposal.
                if(null != m_pSurfaces[0])
                {
                    m_pSurfaces[0].Dispose();
                }
                if(null != m_pSurfaces[1])
                {
                    m_pSurfaces[1].Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public abstract void GetName(string pcMyName);
		public abstract IwFilletSolverType SolverType { get; }

        public abstract int GetJacobianSize();
		/// <summary>
		/// Implementations report their equation and parameter counts and surface offsets through
		/// the ref arguments, write residuals into rF for the point crX, and set rbFoundAnswer.
		/// </summary>
		public abstract void LoadJacobian(
			ref int rlNumEquations,
			ref int rlNumParameters,
			int lRailIndex,
			IwSurface rpSurface1,
			ref int rlSurf1Offset,
			IwSurface rpSurface2,
			ref int rlSurf2Offset,
			IwTArray<double> crX,
			IwTArray<double> rF,
			IwMatrix pOptJacobian,
			out bool rbFoundAnswer);

		public abstract void LoadInitialValues(
			int rlNumVariables,
			int lRailIndex,
			IwSurface crSurface1, int lSurface1Index,
			ref IwSurface pSurface2, ref int rlSurface2Index,
			IwExtentNd rIntervals,
			IwTArray<bool> rPeriodicities,
			IwTArray<double> rGuessT);

		public abstract void SetupOffsetValues(IwTsectPnt rTsectPnt, out double pOffsetDist);

	}
}
