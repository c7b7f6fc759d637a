using System;
using System.Linq;
using Teltazo.PromptableGeometry.Factory;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.ModelData;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The concrete implementation of user command CreateSketchPolygonCmd.
    /// </summary>
    [Serializable]
    public class CreateSketchPolygonCmd : AbstractSketchingCmd
    {
        #region Private Fields
        /// <summary>
        /// -1 is kept until a caller supplies the center vertex ID, through the constructor or
        /// CenterVertexID.
        /// </summary>
        private int m_centerVertexID = -1;
        private int m_startVertexID = -1;
        /// <summary>
        /// Starts at 6 sides, the same as the default registered for NumberOfSidesTemplate; the
        /// field and the template hold their values separately.
        /// </summary>
        private int numberOfSides = 6;
        private IwVector3d m_centerPoint;
        private IwVector3d m_radiusPoint;
        private IwCreateSketchPolygonSKO m_createSketchPolygonCmd;
        #endregion

        #region Properties

        /// <summary>
        /// ID of center vertex of sketch polygon
        /// </summary>
        public int CenterVertexID
        {
            get { return m_centerVertexID; }
            set
            {
                m_centerVertexID = value;
            }
        }

        /// <summary>
        /// ID of start vertex of sketch polygon
        /// </summary>
        public int StartVertexID
        {
            get
            {
                return m_startVertexID;
            }
            set
            {
                m_startVertexID = value;
            }
        }

        /// <summary>
        /// IWVector3d Center point
        /// </summary>
        public IwVector3d CenterPoint
        {
            get
            {
                return m_centerPoint;
            }
            set
            {
                m_centerPoint = value;
            }
        }

        /// <summary>
        /// IWVector3d radius point
        /// </summary>
        public IwVector3d RadiusPoint
        {
            get
            {
                return m_radiusPoint;
            }
            set
            {
                m_radiusPoint = value;
            }
        }

        /// <summary>
        /// Integer between 3 and x to determine the number of sides/segments in the sketch
        /// </summary>
        public int NumberOfSides
        {
            get
            {
                return numberOfSides;
            }
            set
            {
                numberOfSides = value;
            }
        }


        /// <summary> Gets the number of sides for the polygon.
        /// </summary>        
        public static readonly ParameterTemplate<int> NumberOfSidesTemplate =
                    ParameterTemplate.Register("NumberOfSides",
                                             typeof(CreateSketchPolygonCmd),
                                             6, 3);

        /// <summary>
        /// Gets or sets the number of sides for the polygon.
        /// </summary>
        [DialogDefaultable]
        public int NumSides
        {
            get { return GetValue(NumberOfSidesTemplate); }
            set
            {
                SetValue(NumberOfSidesTemplate, value);
            }
        }


        /// <summary> Gets the radius of the polygon.
        /// </summary>        
        public static readonly ParameterTemplate<Distance> RadiusTemplate =
                    ParameterTemplate.Register("PolyRadius",
                                             typeof(CreateSketchPolygonCmd),
                                             DistanceExtensions.Inches(1),
                                             DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets the radius of the construction polygon.
        /// </summary>
        [DialogDefaultable]
        public Distance PolyRadius
        {
            get { return GetValue(RadiusTemplate); }
            set
            {
                // The value is snapped and truncated before it is stored, so reading PolyRadius
                // back can give a different value from the one assigned.
                SetValue(RadiusTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
            }
        }

        /// <summary> Gets the polyAngle of the polygon.
        /// angle between the 0 x-axis and the first vertex of the polygon
        /// </summary>        
        public static readonly ParameterTemplate<double> AngleTemplate =
                    ParameterTemplate.Register("PolyAngle",
                                             typeof(CreateSketchPolygonCmd),
                                             1.0, 0, 360);

        /// <summary>
        /// Gets or sets the angle of the polygon in degrees.
        /// </summary>
        [DialogDefaultable]
        public double PolyAngle
        {
            get { return GetValue(AngleTemplate); }
            set
            {
                SetValue(AngleTemplate, value);
            }
        }


        /// <summary>
        /// Gets or sets the type of the edge to be created.
        /// </summary>
        public IwSKCClassType EdgeClassType { get; set; }
        #endregion

        #region Constructor

        ///<summary>
        ///Constructor for CreateSketchPolygonCmd
        ///</summary>
        public CreateSketchPolygonCmd(SketchExecutive executive, int centerVertexID, int startVertexID, int numSides, IwVector3d centerPoint, IwVector3d startPoint) : base(executive)
        {
            // The IDs, side count and points given here are the values ExecuteInternal passes to
            // the SKO.
            this.m_centerVertexID = centerVertexID;
            this.m_startVertexID = startVertexID;
            this.numberOfSides = numSides;
            m_centerPoint = centerPoint;
            m_radiusPoint = startPoint;

            // Polygon creation turns on axis snapping, which the point command does not.
            AxisSnapping = true;
            ViewportVertexAlignmentSnapping = true;
            VertexSnapping = true;
            EdgeSnapping = true;
            FaceSnapping = true;
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>
        /// <returns>A copy of the current command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // The constructor copies the ID, side-count and point fields; CopyTo then handles the
            // rest of the command's state.
            CreateSketchPolygonCmd command = new CreateSketchPolygonCmd(SketchExec, this.m_centerVertexID, this.m_startVertexID, this.numberOfSides, this.m_centerPoint, this.m_radiusPoint);
            CopyTo(command);
            return command;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Performs the selection and creation of edges.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // A new SKO is built on every execute, so a redo after undo starts from a fresh
            // object. It reads the fields, not the NumSides, PolyRadius or PolyAngle parameters.
            this.m_createSketchPolygonCmd = new IwCreateSketchPolygonSKO(m_centerVertexID, m_startVertexID, numberOfSides, m_centerPoint, m_radiusPoint);
            this.m_createSketchPolygonCmd.ExecuteCommand(sketch);

            // Returning All makes every kind of dependent data refresh after the polygon is added.
            return new GeomCommandExecutionResult(GeomOperationTypes.All); //returns the type of operation performed during the execution of the command.
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo must follow a successful ExecuteInternal, because the SKO is created only
            // there.
            this.m_createSketchPolygonCmd.Undo(SketchExec.Sketch);
            // The SKO reference is released so the next execute builds its own.
            this.m_createSketchPolygonCmd = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
