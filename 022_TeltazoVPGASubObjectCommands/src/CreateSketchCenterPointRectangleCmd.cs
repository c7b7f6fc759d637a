using System;
using System.Linq;
using System.Windows;

using GlobalFramework;

using Teltazo.ManagedDb;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.QueryInterface;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Class for creating a sketch rectangle between two sketch vertices
    /// </summary>
    [Serializable]
    public class CreateSketchCenterPointRectangleCmd : AbstractSketchingCmd
    {
        /// <summary> The center point for the creation of the sketch rectangle </summary>
        private IwVector3d m_centerPoint;

        /// <summary> The corner point of the created sketch rectangle </summary>
        private IwVector3d m_cornerPoint;

        /// <summary> The command to create the sketch rectangle </summary>
        private IwCreateSketchCenterPointRectangleSKO m_createSketchRectangleSKO;

        #region Public Properties
        /// <summary>
        /// Gets or sets the start point ID. This is used for replay purposes.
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
        /// Gets or sets the end point ID. This is used for replay purposes.
        /// </summary>
        /// <remarks>
        /// This property returns the end sketch vertex ID for those comfortable with 
        /// the SolidWorks SketchShell components. The ID property can change from session
        /// to session. Only use this ID during a current session.
        /// </remarks>
        public int CornerVertexID
        {
            get { return m_cornerVertexID; }
            set { m_cornerVertexID = value; }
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
        /// Gets or sets the corner point. This is used for replay purposes.
        /// </summary>
        public IwVector3d CornerPoint
        {
            get { return m_cornerPoint; }
            set { m_cornerPoint = value; }
        }

        /// <summary> Template for the height of the rectangle </summary>
        public static readonly ParameterTemplate<Distance> BoxHeightTemplate = ParameterTemplate.Register<Distance>("BoxHeight",
            typeof(CreateSketchCenterPointRectangleCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the height of the rectangle
        /// </summary>
        [DialogDefaultable]
        public Distance BoxHeight
        {
            get { return GetValue<Distance>(BoxHeightTemplate); }
            set { SetValue(BoxHeightTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary> Template for the width of the rectangle </summary>
        public static readonly ParameterTemplate<Distance> BoxWidthTemplate = ParameterTemplate.Register<Distance>("BoxWidth",
            typeof(CreateSketchCenterPointRectangleCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the width of the rectangle 
        /// </summary>
        [DialogDefaultable]
        public Distance BoxWidth
        {
            get { return GetValue<Distance>(BoxWidthTemplate); }
            set { SetValue(BoxWidthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary>
        /// Gets or Sets the sketch geometry class type
        /// </summary>
        public IwSKCClassType EdgeClassType { get; set; }
        #endregion

        #region Member Variables
        /// <summary> Private variable for m_centerVertexID</summary>
        private int m_centerVertexID = -1;

        /// <summary> Private variable for m_cornerVertexID </summary>
        private int m_cornerVertexID = -1;
        #endregion

        /// <summary>
        /// Constructor for CreateSketchCenterPointRectangleCmd
        /// </summary>
        public CreateSketchCenterPointRectangleCmd(SketchExecutive executive, int startVertexID, int endVertexID, IwVector3d startPoint, IwVector3d endPoint)
            : base(executive)
        {
            // The constructor parameters are named start and end, but they fill the center and
            // corner fields, so the first ID and point must be the center.
            m_centerVertexID = startVertexID;
            m_cornerVertexID = endVertexID;

            m_centerPoint = startPoint;
            m_cornerPoint = endPoint;

            // These snapping and plane settings are the same as in the other sketching commands
            // here, so every shape snaps in the same way.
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
            // The copy keeps the center before the corner, which matches the constructor; CopyTo
            // then moves the base state, including the dialog parameters, to the new command.
            CreateSketchCenterPointRectangleCmd cmd = new CreateSketchCenterPointRectangleCmd(SketchExec,
                m_centerVertexID, m_cornerVertexID,
                m_centerPoint, m_cornerPoint);
            CopyTo(cmd);
            return (cmd);
        }

        /// <summary>
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch skch = SketchExec.Sketch;

            // The rectangle is built only from the center and one corner; BoxHeight and BoxWidth
            // are not passed, so changing them does not alter what this execution draws.
            m_createSketchRectangleSKO = new IwCreateSketchCenterPointRectangleSKO( m_centerVertexID, m_cornerVertexID, m_centerPoint, m_cornerPoint);
                
            m_createSketchRectangleSKO.ExecuteCommand(skch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// for command re-execution, returns all VPs to their previous state
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo needs the operation object from the last execution and throws if none has run;
            // the field is cleared afterwards so the operation cannot be undone twice.
            m_createSketchRectangleSKO.Undo(this.SketchExec.Sketch);
            m_createSketchRectangleSKO = null;

            return GeomOperationTypes.All;
        }
    }
}
