using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Primitives;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Solids;


using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;


using Teltazo.SkeletonAndSkin;

using VPGASubObjectCommands;
using VPGAGraphManager;
using VPGATopLevelObjects;
using System.Runtime.CompilerServices;


namespace Teltazo.CoreSubD
{
    // this class defines a transient point used in the subd command mode that deals with surface curves
    public class IwTransientPoint
    {
        // for determining if the point has been completed
        public bool isDone;
        // the point in 3d space
        public IwVector3d point;
        // the adjacent curves
        public IwTArray<IwCurveSegment> adjCurveSegments = new IwTArray<IwCurveSegment>();
        // the vertex at this location ( such as it is ) 
        public IwPolyVertex vert;
        

        /// <summary>
        /// vert and adjCurveSegments are left for the caller to fill; vert stays null until then.
        /// </summary>
        public IwTransientPoint(IwVector3d thisPoint)
        {
            point = thisPoint;
        }
        public void Draw()
        {
            point.Draw();
        }
    }
    // a class to handle segments of curves
    // defines a curve segment by a start vertex AND an end vertex 
    public class IwCurveSegment 
    {      
        // flags to check whether this is a done - curve
        public bool isDone;
        // the surface curve
        public IwBSplineCurve bSCurve;
        // keep track whether we have stepped on this curve 
        private int m_timesVisited = 0;
        // references to the start and end points
        public IwTransientPoint stPoint;
        public IwTransientPoint edPoint;

        /// <summary>
        /// Each assignment is checked, so timesVisited++ on a fresh segment marks it done on the
        /// second increment: 0 to 1 leaves isDone false, 1 to 2 sets it.
        /// </summary>
        public int timesVisited
        {
            get
            {
                return m_timesVisited;
            }
            set
            {
                m_timesVisited = value;
                // isDone is set only when the count equals exactly 2; reaching 3 by skipping 2
                // leaves it false, and lowering the count never clears it.
                if (m_timesVisited == 2)
                {
                    isDone = true;// this curve has been stepped on twice now so it has to be completed
                }
            }
        }
        /// <summary>
        /// Start and end are fixed here; StartPoint and EndPoint only read them back.
        /// </summary>
        public IwCurveSegment(IwTransientPoint p1, IwTransientPoint p2)
        {
            stPoint = p1;
            edPoint = p2;
        }
        public IwTransientPoint StartPoint
        {
            get
            {
                return stPoint;
            }
        }
        public IwTransientPoint EndPoint
        {
            get
            {
                return edPoint;
            }
        }
        public  void Draw()
        {
            // Only the start point is drawn, so in a chain of segments each shared point is drawn
            // once by the segment that begins there; the last end point is never drawn.
            Gfx.DrawLine(StartPoint.point, EndPoint.point);
            Gfx.DrawPoint(StartPoint.point);
        }
    }     
}
