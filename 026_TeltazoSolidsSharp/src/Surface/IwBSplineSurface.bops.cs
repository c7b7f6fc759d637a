using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface : IwSurface
    {
        /// <summary>
        /// For a surface closed in eSeamDirection: a new surface with the seam moved to the given
        /// fraction of that direction's interval. The surface is split there and the piece after the
        /// split is joined with the piece before it across the old seam. A fraction at either end
        /// gives an unchanged copy.
        /// </summary>
        public void CreateBySplitAndJoinClosed(IwSrfParamType eSeamDirection, double dFraction, out IwBSplineSurface rpNewSurface)
        {
            IwExtent2d sDomain = NaturalUVDomain;
            IwExtent1d sInterval = eSeamDirection == IwSrfParamType.UDirection ? sDomain.GetXInterval() : sDomain.GetYInterval();
            double dSplit = sInterval.Evaluate(dFraction);
            if (sInterval.IsValueOnBoundary(dSplit, 1.0e-6 * sInterval.Length))
            {
                Copy(out IwSurface pCopy);
                rpNewSurface = (IwBSplineSurface)pCopy;
                return;
            }
            SplitAt(dSplit, eSeamDirection, out IwSurface pBefore, out IwSurface pAfter);
            IwAssert.NotNull(pBefore);
            IwAssert.NotNull(pAfter);
            IwBSplineSurface pJoined = (IwBSplineSurface)pAfter;
            double dTolerance = 1.0e-6 * (1.0 + CalculateBoundingBox().DiagonalVector.Length());
            pJoined.JoinWith(eSeamDirection, false, (IwBSplineSurface)pBefore, eSeamDirection, true, dTolerance);
            pBefore.Dispose();
            rpNewSurface = pJoined;
        }
    }
}
