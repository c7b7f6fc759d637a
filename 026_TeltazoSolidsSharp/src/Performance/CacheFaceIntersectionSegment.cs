/*
 * Holds one segment where a face intersects something, as a face reference plus two endpoints that
 * SwapPoints can exchange.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public struct CacheFaceIntersectionSegment
    {
        public CacheFacePrimitive face;
        public IwVector3d startPoint;
        public IwVector3d endPoint;
        public void SwapPoints()
        {
            IwVector3d tmp = startPoint;
            startPoint = endPoint;
            endPoint = tmp;
        }
    }
}
