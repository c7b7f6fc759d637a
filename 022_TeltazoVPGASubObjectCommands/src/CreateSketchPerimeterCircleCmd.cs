using System;
using System.Linq;

using GlobalFramework;

using Teltazo.ManagedDb;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.QueryInterface;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Class for creating a perimeter circle through three sketch vertices
    /// </summary>
    [Serializable]
    public class CreateSketchPerimeterCircleCmd : AbstractSketchingCmd
    {
        /// <summary> First vertex around the circle </summary>
        private IwVector3d m_point1;

        /// <summary> Second vertex around the circle </summary>
        private IwVector3d m_point2;

        /// <summary> Third vertex around the circle </summary>
        private IwVector3d m_point3;

        /// <summary> Command used to add a perimeter circle to the sketch </summary>
        private IwCreateSketchPerimeterCircleSKO m_createSketchPeriCircleSKO;
        #region Public Properties
        /// <summary>
        /// Gets or sets the first point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the first sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int Point1ID
        {
            get { return m_point1ID; }
            set { m_point1ID = value; }
        }

        /// <summary>
        /// Gets or sets the second point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the second sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int Point2ID
        {
            get { return m_point2ID; }
            set { m_point2ID = value; }
        }

        /// <summary>
        /// Gets or sets the third point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the third sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int Point3ID
        {
            get { return m_point3ID; }
            set { m_point3ID = value; }
        }

        /// <summary>
        /// Gets or Sets the first vertex position
        /// </summary>
        public IwVector3d PointOne
        {
            get { return m_point1; }
            set { m_point1 = value; }
        }

        /// <summary>
        /// Gets or Sets the second vertex position
        /// </summary>
        public IwVector3d PointTwo
        {
            get { return m_point2; }
            set { m_point2 = value; }
        }

        /// <summary>
        /// Gets or Sets the third vertex position
        /// </summary>
        public IwVector3d PointThree
        {
            get { return m_point3; }
            set { m_point3 = value; }
        }

        /// <summary>
        /// Gets or Sets the sketch geometry class type
        /// </summary>
        public IwSKCClassType EdgeClassType { get; set; }
        #endregion

        #region Member Variables
        /// <summary> Private variable for m_point1ID </summary>
        private int m_point1ID = -1;

        /// <summary> Private variable for m_point2ID </summary>
        private int m_point2ID = -1;

        /// <summary> Private variable for m_point3ID </summary>
        private int m_point3ID = -1;
        #endregion

        /// <summary>
        /// Constructor for CreateSketchPerimeterCircleCmd
        /// </summary>
        public CreateSketchPerimeterCircleCmd(SketchExecutive executive,
            int point1ID,
            int point2ID,
            int point3ID,
            IwVector3d point1,
            IwVector3d point2,
            IwVector3d point3)
            : base(executive)
        {
            // IDs and positions are stored exactly as given so that a replay rebuilds the same
            // circle; -1 is the value a field keeps when no ID has been assigned.
            m_point1ID = point1ID;
            m_point2ID = point2ID;
            m_point3ID = point3ID;

            m_point1 = point1;
            m_point2 = point2;
            m_point3 = point3;

            // Snapping is switched on for axes, viewport vertex alignment, vertices, edges and
            // faces, and sketching goes to the construction plane rather than the view plane.
            AxisSnapping = true;
            ViewportVertexAlignmentSnapping = true;
            VertexSnapping = true;
            EdgeSnapping = true;
            FaceSnapping = true;
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
        }

        /// <summary>
        /// explanation positioned in AbstractCommand.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy is built from the same IDs and positions, and CopyTo then carries the base
            // command state across; the sketch operation object is not copied, so the copy must
            // run ExecuteInternal before it can be undone.
            CreateSketchPerimeterCircleCmd cmd = new CreateSketchPerimeterCircleCmd(SketchExec,
                m_point1ID, m_point2ID, m_point3ID,
                m_point1, m_point2, m_point3);
            CopyTo(cmd);
            return (cmd);
        }

        /// <summary>
        /// Stub function telling VPGA whether or not the geometry should be updated in place
        /// </summary>
        /// <returns>True if you can update the viewports in place, false otherwise</returns>
        protected override bool CanUpdateInPlace()
        {
            // Returning false means the viewports are never updated in place for this command, so
            // UpdateInPlace is not relied on to redraw the circle.
            return false;
        }

        /// <summary>
        /// Stub function used to update the viewports in place
        /// </summary>
        /// <returns>GeomOperationTypes.Geometry</returns>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // this is called during manipulator time only
            return GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch skch = SketchExec.Sketch;

            // A new sketch operation is created on every execution, so a redo after an undo
            // rebuilds the circle from the stored IDs and positions instead of reusing the
            // discarded object.
            m_createSketchPeriCircleSKO = new IwCreateSketchPerimeterCircleSKO(m_point1ID, m_point2ID, m_point3ID, m_point1, m_point2, m_point3);
            m_createSketchPeriCircleSKO.ExecuteCommand(skch);
            // All is reported because adding the circle changes both the geometry and the topology
            // of the sketch.
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// for command re-execution, returns all VPs to their previous state
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo reports only Geometry and Topology, a narrower set than the All that execution
            // reports.
            GeomOperationTypes sub;
            sub = GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
            // Undo depends on the operation object created by ExecuteInternal; calling it before
            // any execution, or twice in a row, throws because the field is null at that point.
            m_createSketchPeriCircleSKO.Undo(this.SketchExec.Sketch);
            // Clearing the field releases the finished operation and keeps a second undo from
            // replaying it.
            m_createSketchPeriCircleSKO = null;

            return sub;
        }
    }
}
