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
    /// Class for creating a sketch straight slot between two sketch vertices
    /// </summary>
    [Serializable]
    public class CreateSketchStraightSlotCmd : AbstractSketchingCmd
    {
        /// <summary> The height of the created straight slot</summary>
        private double m_height;

        /// <summary> The start point for the creation of the straight slot </summary>
        private IwVector3d m_startPoint;

        /// <summary> The end point of the created sketch straight slot</summary>
        private IwVector3d m_endPoint;

        /// <summary> The command to create the straight slot </summary>
        private IwCreateSketchStraightSlotSKO m_createSketchStraightSlotCmd;
        
        #region Public Properties
        /// <summary>
        /// Gets or sets the start vertex ID. This is used for replay purposes.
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
        /// Gets or sets the end vertex ID. This is used for replay purposes.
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

        /// <summary>
        /// Gets or sets the height of the created straight slot
        /// </summary>
        public double Height
        {
            // Height is a plain field that is set through the constructor and passed to the slot
            // operation; it is separate from the SlotHeight dialog parameter.
            get { return m_height; }
            set { m_height = value; }
        }

        /// <summary> Template for the width of the straight slot </summary>
        public static readonly ParameterTemplate<Distance> WidthTemplate = ParameterTemplate.Register<Distance>("SlotWidth",
            typeof(CreateSketchStraightSlotCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the width of the straight slot 
        /// </summary>
        [DialogDefaultable]
        public Distance SlotWidth
        {
            get { return GetValue<Distance>(WidthTemplate); }
            set { SetValue(WidthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        /// <summary> Template for the height of the straight slot arc </summary>
        public static readonly ParameterTemplate<Distance> HeightTemplate = ParameterTemplate.Register<Distance>("SlotHeight",
            typeof(CreateSketchStraightSlotCmd), DistanceExtensions.Inches(1), DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the height of the slot arc
        /// </summary>
        [DialogDefaultable]
        public Distance SlotHeight
        {
            get { return GetValue<Distance>(HeightTemplate); }
            set { SetValue(HeightTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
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
        /// Constructor for CreateSketchStraightSlotCmd
        /// </summary>
        public CreateSketchStraightSlotCmd(SketchExecutive executive, int startVertexID, int endVertexID, double height, 
                                                                      IwVector3d startPoint, IwVector3d endPoint)
        : base(executive)
        {
            // Only the start and end vertex IDs and points are kept, together with the raw height;
            // the slot shape is built from these.
            m_startVertexID = startVertexID;
            m_endVertexID = endVertexID;
            // The height is passed through as a bare double with no snapping or truncation, unlike
            // the SlotHeight and SlotWidth parameters.
            m_height = height;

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
            // The copy carries m_height across, so a replayed copy keeps the same slot height;
            // CopyTo moves the base state.
            CreateSketchStraightSlotCmd cmd = new CreateSketchStraightSlotCmd(SketchExec,
                m_startVertexID, m_endVertexID, m_height,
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

            // The slot is built from m_height and the two points; SlotWidth and SlotHeight are not
            // used here.
            m_createSketchStraightSlotCmd = new IwCreateSketchStraightSlotSKO(m_startVertexID, m_endVertexID, m_height,
                                                                              m_startPoint, m_endPoint);

            m_createSketchStraightSlotCmd.ExecuteCommand(skch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// for command re-execution, returns all VPs to their previous state
        /// explanation positioned in AbstractCommand.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo needs the operation from the last execution and throws if none has run; the
            // field is cleared to stop a second undo.
            m_createSketchStraightSlotCmd.Undo(this.SketchExec.Sketch);
                
            m_createSketchStraightSlotCmd = null;

            return GeomOperationTypes.All;
        }
    }
}
