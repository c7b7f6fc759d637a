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
    /// Represents an radius/diameter/linear dimension constraint.
    /// Creating an sketch radius/diameter/linear constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchDimensionConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private IwTArray<int> m_edgeIDs;
        private IwTArray<int> m_vertIDs;
        private IwVector3d m_position;
        private IwCreateSketchDimensionConstraintSKO m_createSketchDimensionConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// An IwTArray of all IwSketchEdge IDs 
        /// </summary>
        public IwTArray<int> EdgeIDs
        {
            get
            {
                return m_edgeIDs;
            }
            set
            {
                m_edgeIDs = value;
            }
        }

        /// <summary>
        /// An IwTArray of all IwSketchVertex IDs 
        /// </summary>
        public IwTArray<int> VertIDs
        {
            get
            {
                return m_vertIDs;
            }
            set
            {
                m_vertIDs = value;
            }
        }

        /// <summary>
        /// The position of the constraint 
        /// </summary>
        public IwVector3d Position
        {
            get
            {
                return m_position;
            }
            set
            {
                m_position = value;
            }
        }

        /// <summary>
        /// Gets or sets whether or not the real radius is used for Radial or Diameter dimensions
        /// </summary>
        public bool CalculateRadius { get; set; }

        /// <summary> Gets the angle of 2 lines
        /// </summary>        
        public static readonly ParameterTemplate<double> AngleTemplate =
                    ParameterTemplate.Register("LinesAngle",
                    typeof(CreateSketchDimensionConstraintCmd),
                    default(double), 0, 360, 0.001);

        /// <summary>
        /// Gets or sets value
        /// </summary>
        [DialogDefaultable]
        public double LinesAngle
        {
            get
            {
                return GetValue(AngleTemplate);
            }
            set
            {
                // Once executed, the live SKO gets the angle as its value.
                SetValue(AngleTemplate, value);
                if (m_createSketchDimensionConstraintSKO != null)
                {
                    m_createSketchDimensionConstraintSKO.Value = value;
                }
            }
        }

        /// <summary> Gets the distance
        /// </summary>        
        public static readonly ParameterTemplate<Distance> DistanceTemplate =
                    ParameterTemplate.Register("Dist",
                    typeof(CreateSketchDimensionConstraintCmd),
                    DistanceExtensions.Inches(1),
                    DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets value
        /// </summary>
        [DialogDefaultable]
        public Distance Dist
        {
            get
            {
                return GetValue(DistanceTemplate);
            }
            set
            {
                // Stored snapped and truncated; the live SKO gets the value in document units.
                SetValue(DistanceTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
                if (m_createSketchDimensionConstraintSKO != null)
                {
                    m_createSketchDimensionConstraintSKO.Value = value.DistanceInUnits;
                }
            }
        }
        
        #endregion

    #region Constructor

        /// <summary>
        /// Constructor for CreateSketchDimensionConstraintCmd 
        /// </summary> 
        public CreateSketchDimensionConstraintCmd(SketchExecutive executive,
                                                  IwTArray<int> edges,
                                                  IwTArray<int> verts, 
                                                  IwVector3d position) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_edgeIDs = edges;
            m_vertIDs = verts;
            m_position = position;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary> 
        public override AbstractSubObjectCommand Copy()
        {
            // CalculateRadius and the dialog values are not constructor arguments; they depend on
            // CopyTo.
            CreateSketchDimensionConstraintCmd command = new CreateSketchDimensionConstraintCmd(SketchExec, EdgeIDs, VertIDs, Position);
            CopyTo(command);
            return command;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Performs the constraint creation.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            double val;
            // Exactly two edges that are both lines make this an angle dimension. Any other
            // combination (one edge, arcs, vertices only) uses Dist. The edge lookups run only
            // when Size is 2.
            if (EdgeIDs.Size == 2 &&
                SketchExec.Sketch.GetEdgeFromID(EdgeIDs[0]).CurveType == IwSketchEdgeType.Line &&
                SketchExec.Sketch.GetEdgeFromID(EdgeIDs[1]).CurveType == IwSketchEdgeType.Line)
            {
                val = LinesAngle;
            } else
            {
                val = Dist.DistanceInUnits;
            }
            // The SKO takes a single value, so LinesAngle and Dist share its Value slot. Which one
            // it holds is decided here at execute time.
            m_createSketchDimensionConstraintSKO = new IwCreateSketchDimensionConstraintSKO(EdgeIDs, VertIDs, val, Position);
            // Set before ExecuteCommand so that it affects the radius or diameter measurement when
            // the constraint is created.
            m_createSketchDimensionConstraintSKO.CalculateRadius = CalculateRadius;
            m_createSketchDimensionConstraintSKO.ExecuteCommand(sketch);
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Returns true if this command can update a previous command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return true;
        }

        /// <summary>
        /// Modifies the values of an existing constraint.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // Does nothing before the first execute.
            m_createSketchDimensionConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs the SKO from ExecuteInternal.
            m_createSketchDimensionConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchDimensionConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
