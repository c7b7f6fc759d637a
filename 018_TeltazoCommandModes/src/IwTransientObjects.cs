/*
 * Holds a mutable graph of transient points joined by curve segments, each point listing its
 * adjacent segments and an optional polygon vertex. Segments count visits and mark themselves done
 * on the second, so a traversal can track which ones are finished.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Silk.NET.Core;
using Silk.NET.Core.Attributes;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Loader;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;

namespace Teltazo.CommandModes
{
    public class IwTransientPoint
    {
        public bool isDone = false;
        public IwVector3d point;
        /// <summary>
        /// Starts empty; callers add the segments that touch this point.
        /// </summary>
        public IwTArray<IwCurveSegment> adjCurveSegments = new IwTArray<IwCurveSegment>();
        public IwPolyVertex vert;
        public IwTransientPoint(IwVector3d thisPoint)
        {
            point = thisPoint;
        }
        public void Draw()
        {
            point.Draw();
        }
    }
    public class IwCurveSegment
    {
        public bool isDone = false;
        //a segment is done once it has been visited twice.
        public int timesVisited
        {
            get
            {
                return m_timesVisited;
            }
            set
            {
                m_timesVisited = value;
                // Only the exact value 2 sets isDone: counting 0 to 1 leaves it false, 1 to 2 sets
                // it true, and later lowering the count never clears it.
                if (m_timesVisited == 2)
                {
                    isDone = true;
                }

            }
        }
        private int m_timesVisited = 0;
        public IwBSplineCurve bSCurve;
        public IwTransientPoint stPoint;
        public IwTransientPoint edPoint;

        public IwCurveSegment(IwTransientPoint p1,IwTransientPoint p2)
        {
            stPoint = p1; edPoint = p2;
        }
        public IwTransientPoint StartPoint
        {
            get { return stPoint; }
        }
        public IwTransientPoint EndPoint
        {
            get { return edPoint; }
        }
        public void Draw()
        {
            // Only the start point gets a marker here.
            Gfx.DrawLine(StartPoint.point, EndPoint.point);
            Gfx.DrawPoint(StartPoint.point);
        }
    }
}
