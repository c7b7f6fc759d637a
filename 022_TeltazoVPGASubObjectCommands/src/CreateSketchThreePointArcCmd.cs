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
    /// Class for creating a sketch arc through three sketch vertices
    /// </summary>
    [Serializable]
    public class CreateSketchThreePointArcCmd : AbstractSketchingCmd
    {
        /// <summary> The middle point for the creation of the sketch arc </summary>
        private IwVector3d m_middlePoint;

        /// <summary> The start point for the creation of the sketch arc </summary>
        private IwVector3d m_startPoint;

        /// <summary> The end point of the created sketch arc </summary>
        private IwVector3d m_endPoint;

        /// <summary> The command to create the arc sketch line </summary>
        private IwCreateSketchThreePointArcSKO m_createSketchThreePointArcSKO;

        #region Public Properties

        /// <summary>
        /// Gets or sets the middle point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the middle sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int MiddleVertexID
        {
            get { return m_middleVertexID; }
            set { m_middleVertexID = value; }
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
        /// Gets or sets the middle point. This is used for replay purposes.
        /// </summary>
        public IwVector3d MiddlePoint
        {
            get { return m_middlePoint; }
            set { m_middlePoint = value; }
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
        public static readonly ParameterTemplate<Distance> AngleDegreeTemplate = ParameterTemplate.Register<Distance>("AngleDegree",
            typeof(CreateSketchThreePointArcCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the angle of the arc
        /// </summary>
        [DialogDefaultable]
        public Distance AngleDegree
        {
            get { return GetValue<Distance>(AngleDegreeTemplate); }
            set { SetValue(AngleDegreeTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary> Template for the radius of the arc </summary>
        public static readonly ParameterTemplate<Distance> RadiusTemplate = ParameterTemplate.Register<Distance>("Radius",
            typeof(CreateSketchThreePointArcCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the radius of the arc
        /// </summary>
        [DialogDefaultable]
        public Distance Radius
        {
            get { return GetValue<Distance>(RadiusTemplate); }
            set { SetValue(RadiusTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary>
        /// Gets or Sets the sketch geometry class type
        /// </summary>
        public IwSKCClassType EdgeClassType { get; set; }
        #endregion

        #region Member Variables
        /// <summary> Private variable for m_middleVertexID</summary>
        private int m_middleVertexID = -1;

        /// <summary> Private variable for m_startVertexID </summary>
        private int m_startVertexID = -1;

        /// <summary> Private variable for m_endVertexID </summary>
        private int m_endVertexID = -1;
        #endregion

        /// <summary>
        /// Constructor for CreateSketchThreePointArcCmd
        /// </summary>
        public CreateSketchThreePointArcCmd(SketchExecutive executive, int middleVertexID, int startVertexID, int endVertexID, 
                                                                       IwVector3d middlePoint, IwVector3d startPoint, IwVector3d endPoint)
        : base(executive)
        {
            // The middle vertex is the first argument, ahead of start and end, and the SKO
            // constructor and Copy use that same order.
            m_middleVertexID = middleVertexID;
            m_startVertexID = startVertexID;
            m_endVertexID = endVertexID;

            m_middlePoint = middlePoint;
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
            // The copy keeps the order middle, start, end; CopyTo moves the base state, but the
            // copy has no operation object until it executes.
            CreateSketchThreePointArcCmd bdwArc = new CreateSketchThreePointArcCmd(SketchExec,
                m_middleVertexID, m_startVertexID, m_endVertexID,
                m_middlePoint, m_startPoint, m_endPoint);
            CopyTo(bdwArc);
            return (bdwArc);
        }

        /// <summary>
        /// Performs the execute part of the command
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch skch = SketchExec.Sketch;

            // The arc is fixed by the three points alone; AngleDegree and Radius are not passed
            // into the operation.
            m_createSketchThreePointArcSKO = new IwCreateSketchThreePointArcSKO(m_middleVertexID, m_startVertexID, m_endVertexID,
                                                                                m_middlePoint, m_startPoint, m_endPoint);

            m_createSketchThreePointArcSKO.ExecuteCommand(skch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }


        /// <summary>
        /// for command re-execution, returns all VPs to their previous state
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo needs the operation from the last execution and throws if none has run; the
            // field is cleared so the operation cannot be undone twice.
            m_createSketchThreePointArcSKO.Undo(this.SketchExec.Sketch);
            m_createSketchThreePointArcSKO = null;

            return GeomOperationTypes.All;
        }
    }
}
