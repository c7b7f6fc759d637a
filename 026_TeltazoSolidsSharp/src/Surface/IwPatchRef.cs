using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    // Patch base class
    // A patch may be called upon to return a pseudo bbox (for rough estimates), a polar bbox (for round box child/parent overlap tests)
    // or a uv domain.  Since how one goes about getting this product is sensitive to the type of patch
    public abstract class IwPatchRef
    {
        /// <summary>
        /// The polar box and pseudo box are lazily cached; each has a flag that must be set
        /// whenever the box is written, or a getter will recompute and overwrite it.
        /// </summary>
        protected IwPolarBox            m_sPolarBox;
        private bool                    m_bPolarBoxComputed;
        protected IwPseudoBox           m_sPseudoBox;
        private bool                    m_bPseudoBoxComputed;
        public IwContinuityType         m_eInternalContinuity;
        public IwContinuityType         m_eUCurveConts0;
        public IwContinuityType         m_eUCurveConts1;
        public IwContinuityType         m_eVCurveConts0;
        public IwContinuityType         m_eVCurveConts1;

        /// <summary>
        /// A new patch starts with no cached boxes, smooth interior continuity and discontinuous
        /// edges on all four boundary curves.
        /// </summary>
        public IwPatchRef()
        {
            IsPolarBoxComputed = false;
            IsPseudoBoxComputed = false;
            m_eInternalContinuity = IwContinuityType.MathContinuity1And2;
            m_eUCurveConts0 = IwContinuityType.Discontinuous;
            m_eUCurveConts1 = IwContinuityType.Discontinuous;
            m_eVCurveConts0 = IwContinuityType.Discontinuous;
            m_eVCurveConts1 = IwContinuityType.Discontinuous;
        }

        /// <summary>
        /// iNode is an index into the surface cache's tree, not a patch index.
        /// </summary>
        public abstract IwPseudoBox GetPseudoBox(int iNode, IwSurfaceCacheRef surfaceCache);

        public abstract IwPolarBox GetPolarBox(int iNode, IwSurfaceCacheRef surfaceCache);
        public abstract IwExtent2d GetUVDomain(int iNode, IwSurfaceCacheRef surfaceCache);

        public abstract IwSurface GetSurface(IwSurfaceCacheRef surfaceCache);

        // Because in some patch subclasses, the Polar box and Pseudo Box are computed on demand, this boolean
        // keeps track of whether that polar box has been computed before.
        public bool IsPolarBoxComputed
        {
            get { return m_bPolarBoxComputed; }
            protected set { m_bPolarBoxComputed = value; }
        }


        public bool IsPseudoBoxComputed
        {
            get { return m_bPseudoBoxComputed; }
            protected set { m_bPseudoBoxComputed = value; }
        }

        /// <summary>
        /// Storing a box from outside also marks it computed, so later GetPseudoBox calls return it
        /// instead of recomputing from the surface.
        /// </summary>
        public void SetPseudoBox(IwPseudoBox pPseudoBox)
        {
            IsPseudoBoxComputed = true;
            m_sPseudoBox = pPseudoBox;
        }

        /// <summary>
        /// Same contract as SetPseudoBox: the stored polar box then wins over any on-demand
        /// computation.
        /// </summary>
        public void SetPolarBox(IwPolarBox pPolarBox)
        {
            IsPolarBoxComputed = true;
            m_sPolarBox = pPolarBox;
        }
    }
}
