/*
 * Surfacing step built on IwAdvancedSurfacing that holds lists of blend sections, orientation
 * types and per-section flags. Its constructor passes the tolerance and three parameters to the
 * base class, creates the lists empty, and stores the option flag and a minimum step.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Curve;

namespace Rev3DFeat
{
	internal sealed class BlendSectionSurfacing : IwAdvancedSurfacing, System.IDisposable
	{
		private double m_dMinimumStep;

		private IwTArray<IwBlendSection> m_sBlendSections;

		private IwTArray<IwOrientationType> m_sOrientations;

		private IwTArray<bool> m_sSectionFlags;

		private bool m_bOption;

        public BlendSectionSurfacing(double dTolerance, double dParameter1, double dParameter2, double dParameter3, bool bOption, double dMinimumStep) : base(dTolerance, dParameter1, dParameter2, dParameter3)
        {
            this.m_sBlendSections = new IwTArray<IwBlendSection>();
            this.m_sOrientations = new IwTArray<IwOrientationType>();
            this.m_sSectionFlags = new IwTArray<bool>();
            this.m_bOption = true;
            IwAssert.Fails();
            this.m_bOption = bOption;
            this.m_dMinimumStep = dMinimumStep;
            // The minimum step is raised to at least the tolerance; for example, tolerance 0.01
            // with a requested step of 0.001 stores 0.01.
            if (this.m_dMinimumStep < dTolerance)
            {
                this.m_dMinimumStep = dTolerance;
                return;
            }
        }

		public void Dispose()
		{
			// The base class holds no resources to release. No finalizer run is needed after this call.
			System.GC.SuppressFinalize(this);
		}
	}
}
