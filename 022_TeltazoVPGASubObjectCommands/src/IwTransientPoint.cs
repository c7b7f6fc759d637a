using System;
using Teltazo.SolidsSharp.Core;
using VPGAContainer.ViewModels.Nodes;
using System.Windows.Controls;

using Teltazo.VPGAGraphManager;

using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Graph;
using Teltazo.SolidsSharp.Geometry;

using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// This class keeps track of a point while an operation is executing:
	/// its location, its polygon vertex and the adjacent curve segments.
	/// </summary>
	[Serializable()]
	public class IwTransientPoint
	{
		#region Fields

		public bool isDone;
		public IwVector3d point;
		/// <summary>
		/// The vertex is not serialized, so it is null after deserialization; only the point and
		/// the segments survive.
		/// </summary>
		[NonSerialized]
        public IwPolyVertex vert;

        /// <summary>
        /// Starts empty. Segments are added by the code that builds the connectivity.
        /// </summary>
        public IwTArray<IwCurveSegment> adjCurveSegments { get; set; }

		#endregion

		#region Functions
		public IwTransientPoint(IwVector3d thisPoint)
		{
			this.adjCurveSegments = new IwTArray<IwCurveSegment>();
			this.point = thisPoint;
		}

        /// <summary>
        /// This method displays the point graphically.
        /// </summary>
		public void Draw()
		{
			this.point.Draw();
		}
		#endregion
	}

    /// <summary>
    /// The point and curve classes are meant to keep track of connectivity
    /// between transient points.
    /// </summary>
    [Serializable()]
    public class IwCurveSegment
    {
        #region Fields

        public bool isDone;

        public IwBSplineCurve bSCurve;

        public IwTransientPoint stPoint;

        public IwTransientPoint edPoint;

        private int m_timesVisited;

        #endregion

        #region Properties

        public int timesVisited
        {
            get
            {
                return m_timesVisited;
            }
            set
            {
                m_timesVisited = value;

                // A segment is marked done when it has been visited exactly twice, once from each
                // end. Values above 2 leave isDone as it was, and lowering the count never clears
                // it.
                if (m_timesVisited == 2)
                    isDone = true;
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// The endpoints are used as given, and the segment is not added to either point's
        /// adjCurveSegments list. bSCurve stays null until it is assigned.
        /// </summary>
        public IwCurveSegment(IwTransientPoint p1, IwTransientPoint p2)
        {
            stPoint = p1;
            edPoint = p2;
        }

        public IwTransientPoint GetStartPoint()
        {
            return stPoint;
        }

        public IwTransientPoint GetEndPoint()
        {
            return edPoint;
        }

        /// <summary>
        /// This method displays the curve segment graphically.
        /// </summary>
        public void Draw()
        {
            // Only the start point is drawn, so when segments share points each point is drawn
            // once per segment it starts.
            Gfx.DrawLine(GetStartPoint().point, GetEndPoint().point);
            Gfx.DrawPoint(GetStartPoint().point);
        }

        #endregion
    }
}
