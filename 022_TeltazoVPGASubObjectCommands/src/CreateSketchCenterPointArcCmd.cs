using GlobalFramework;

using Teltazo.ManagedDb;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.QueryInterface;
using Teltazo.VPGAGraphManager;
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Class for creating a sketch arc around a center sketch vertex between two sketch vertices
    /// </summary>
    [Serializable]
    public class CreateSketchCenterPointArcCmd : AbstractSketchingCmd
    {
        /// <summary> The center point for the creation of the sketch arc</summary>
        private IwVector3d m_centerPoint;

        /// <summary> The start point for the creation of the sketch arc</summary>
        private IwVector3d m_startPoint;

        /// <summary> The end point of the created sketch arc</summary>
        private IwVector3d m_endPoint;

        /// <summary> The command to create the arc sketch line </summary>
        private IwCreateSketchCenterPointArcSKO m_createSketchCenterpointArcSKO;

        #region Public Properties

        /// <summary>
        /// Gets or sets the center point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the center sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int CenterVertexID
        {
            get { return m_centerVertexID; }
            set { m_centerVertexID = value; }
        }

        /// <summary>
        /// Gets or sets the start point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the start sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int StartVertexID
        {
            get { return m_startVertexID; }
            set { m_startVertexID = value; }
        }

        /// <summary>
        /// Gets or sets the end point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the end sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int EndVertexID
        {
            get { return m_endVertexID; }
            set { m_endVertexID = value; }
        }

        /// <summary>
        /// Gets or sets the center point. This is used for replay purposes.
        /// </summary>
        public IwVector3d CenterPoint
        {
            get { return m_centerPoint; }
            set { m_centerPoint = value; }
        }

        /// <summary>
        /// Gets or sets the start point. This is used for replay purposes.
        /// </summary>
        public IwVector3d StartPoint
        {
            get { return m_startPoint; }
            set { m_startPoint = value; }
        }

        /// <summary>
        /// Gets or sets the end point. This is used for replay purposes.
        /// </summary>
        public IwVector3d EndPoint
        {
            get { return m_endPoint; }
            set { m_endPoint = value; }
        }

        /// <summary> Template for the angle of the arc </summary>
        public static readonly ParameterTemplate<double> ArcAngleTemplate = ParameterTemplate.Register<double>("ArcAngle",
            typeof(CreateSketchCenterPointArcCmd), 1.0, -360.0, 360.0, 0.0);

        /// <summary>
        /// Gets or sets the angle of the arc
        /// </summary>
        [DialogDefaultable]
        public double ArcAngle
        {
            get { return GetValue<double>(ArcAngleTemplate); }
            set { SetValue(ArcAngleTemplate, value); }
        }

        /// <summary> Template for the radius of the arc </summary>
        public static readonly ParameterTemplate<Distance> ArcRadiusTemplate = ParameterTemplate.Register<Distance>("ArcRadius",
            typeof(CreateSketchCenterPointArcCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the radius of the arc
        /// </summary>
        [DialogDefaultable]
        public Distance ArcRadius
        {
            get { return GetValue<Distance>(ArcRadiusTemplate); }
            set { SetValue(ArcRadiusTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary>
        /// Gets or Sets the sketch geometry class type
        /// </summary>
        public IwSKCClassType EdgeClassType { get; set; }
        #endregion

        #region Member Variables
        /// <summary> Private variable for m_centerVertexID</summary>
        private int m_centerVertexID = -1;

        /// <summary> Private variable for m_startVertexID </summary>
        private int m_startVertexID = -1;

        /// <summary> Private variable for m_endVertexID </summary>
        private int m_endVertexID = -1;
        #endregion

        /// <summary>
        /// Constructor for CreateSketchCenterPointArcCmd
        /// </summary>
        public CreateSketchCenterPointArcCmd(SketchExecutive executive, int centerVertexID, int startVertexID, int endVertexID, 
                                                                       IwVector3d centerPoint, IwVector3d startPoint, IwVector3d endPoint)
        : base(executive)
        {
            // The center, start and end IDs and positions are stored in one order, and Copy and
            // ExecuteInternal must pass them on in that same order, center first.
            m_centerVertexID = centerVertexID;
            m_startVertexID = startVertexID;
            m_endVertexID = endVertexID;

            m_centerPoint = centerPoint;
            m_startPoint = startPoint;
            m_endPoint = endPoint;

            // Snapping is on for axes, alignment, vertices, edges and faces, and the sketch goes
            // to the construction plane.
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
            // The copy passes the same center, start and end data; CopyTo then moves the base
            // state, including ArcAngle and ArcRadius.
            CreateSketchCenterPointArcCmd bdwArc = new CreateSketchCenterPointArcCmd(SketchExec,
                m_centerVertexID, m_startVertexID, m_endVertexID,
                m_centerPoint, m_startPoint, m_endPoint);
            CopyTo(bdwArc);
            return (bdwArc);
        }

        /// <summary>
        /// Performs the execute part of the command
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch skch = SketchExec.Sketch;

            // The arc is defined only by the center and the two end vertices; ArcAngle and
            // ArcRadius are not passed into it.
            m_createSketchCenterpointArcSKO = new IwCreateSketchCenterPointArcSKO(m_centerVertexID, m_startVertexID, m_endVertexID,
                                                                                  m_centerPoint, m_startPoint, m_endPoint);

            // Execution changes the sketch directly, so All is reported to refresh both geometry
            // and topology.
            m_createSketchCenterpointArcSKO.ExecuteCommand(skch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }


        /// <summary>
        /// for command re-execution, returns all VPs to their previous state
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo needs the operation from the last execution and throws if none has run;
            // clearing the field stops a second undo.
            m_createSketchCenterpointArcSKO.Undo(this.SketchExec.Sketch);
            m_createSketchCenterpointArcSKO = null;

            return GeomOperationTypes.All;
        }
    }
}
