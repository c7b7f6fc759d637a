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
    public class CreateSketchCornerRectangleCmd : AbstractSketchingCmd
    {
        /// <summary> The start point for the creation of the sketch rectangle </summary>
        private IwVector3d m_startPoint;

        /// <summary> The end point of the created sketch rectangle </summary>
        private IwVector3d m_endPoint;

        /// <summary> The command to create the sketch rectangle </summary>
        private IwCreateSketchCornerRectangleSKO m_createSketchCornerRectangleSKO;

        #region Public Properties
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

        /// <summary> Template for the height of the rectangle </summary>
        public static readonly ParameterTemplate<Distance> BoxHeightTemplate = ParameterTemplate.Register<Distance>("BoxHeight",
            typeof(CreateSketchCornerRectangleCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the height of the rectangle
        /// </summary>
        [DialogDefaultable]
        public Distance BoxHeight
        {
            get { return GetValue<Distance>(BoxHeightTemplate); }
            // The value is snapped and truncated through the UI callback before it is stored, so a
            // read can return a slightly different number from the one that was set.
            set { SetValue(BoxHeightTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary> Template for the width of the rectangle </summary>
        public static readonly ParameterTemplate<Distance> BoxWidthTemplate = ParameterTemplate.Register<Distance>("BoxWidth",
            typeof(CreateSketchCornerRectangleCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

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
        /// <summary> Private variable for m_startVertexID</summary>
        private int m_startVertexID = -1;

        /// <summary> Private variable for m_endVertexID </summary>
        private int m_endVertexID = -1;
        #endregion

        /// <summary>
        /// Constructor for CreateSketchCornerRectangleCmd
        /// </summary>
        public CreateSketchCornerRectangleCmd(SketchExecutive executive, int startVertexID, int endVertexID, IwVector3d startPoint, IwVector3d endPoint)
            : base(executive)
        {
            // The start and end vertices are opposite corners, and their order is kept for replay.
            m_startVertexID = startVertexID;
            m_endVertexID = endVertexID;

            m_startPoint = startPoint;
            m_endPoint = endPoint;

            // Snapping is on for axes, alignment, vertices, edges and faces, and the sketch goes
            // to the construction plane, not the view plane.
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
            // The arguments go in the constructor's order, start then end; CopyTo then copies the
            // base state, but the copy has no operation object until it executes.
            CreateSketchCornerRectangleCmd cmd = new CreateSketchCornerRectangleCmd(SketchExec,
                m_startVertexID, m_endVertexID,
                m_startPoint, m_endPoint);
            CopyTo(cmd);
            return (cmd);
        }

        /// <summary>
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch skch = SketchExec.Sketch;
            // The rectangle comes from the two stored corners only, so BoxHeight and BoxWidth have
            // no effect on the result here.
            m_createSketchCornerRectangleSKO = new IwCreateSketchCornerRectangleSKO(m_startVertexID, m_endVertexID, m_startPoint, m_endPoint);

            m_createSketchCornerRectangleSKO.ExecuteCommand(skch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// for command re-execution, returns all VPs to their previous state
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo needs the operation from the last execution and throws if none has run; the
            // field is cleared so the same operation cannot be undone again.
            m_createSketchCornerRectangleSKO.Undo(this.SketchExec.Sketch);
                
            m_createSketchCornerRectangleSKO = null;

            return GeomOperationTypes.All;
        }
    }
}
