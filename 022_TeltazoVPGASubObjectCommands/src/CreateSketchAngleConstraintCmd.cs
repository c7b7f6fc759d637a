/*
 * Records a constraint that fixes the angle between two sketch edges, identified by ID, and
 * applies it to the executive's sketch. ExecuteInternal builds a fresh
 * IwCreateSketchAngleConstraintSKO from the two edge IDs and AngleDegree and runs it on
 * SketchExec.Sketch. That SKO stays in a field, so later AngleDegree changes reach it and
 * UpdateInPlace re-applies it. UndoInternal reverts it and drops it. UndoInternal therefore needs
 * a prior ExecuteInternal.
 */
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
    /// Represents an angle constraint.
    /// Creating an sketch angle constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchAngleConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_id0;
        private int m_id1;
        /// <summary>
        /// Live SKO from the last ExecuteInternal. It is null before the first execute and after
        /// undo, and while null, AngleDegree and UpdateInPlace leave the sketch alone.
        /// </summary>
        private IwCreateSketchAngleConstraintSKO m_createSketchAngleConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// IwSketchEdge id edge 0
        /// </summary>
        public int Edge0_ID
        {
            get
            {
                return m_id0;
            }
            set
            {
                m_id0 = value;
            }
        }

        /// <summary>
        /// IwSketchEdge id edge 1
        /// </summary>
        public int Edge1_ID
        {
            get
            {
                return m_id1;
            }
            set
            {
                m_id1 = value;
            }
        }

        /// <summary> Gets the angle in degrees
        /// </summary>        
        public static readonly ParameterTemplate<double> AngleTemplate =
                    ParameterTemplate.Register("AngleDegree",
                    typeof(CreateSketchAngleConstraintCmd),
                    default(double), -360, 360, 0.001);

        /// <summary>
        /// Gets or sets value
        /// </summary>
        [DialogDefaultable]
        public double AngleDegree
        {
            get
            {
                return GetValue(AngleTemplate);
            }
            set
            {
                // The template value is stored first. It is also the source for the next
                // ExecuteInternal and for Copy.
                SetValue(AngleTemplate, value);
                // Forwarding happens only after an execute. For example, execute with 30, then set
                // 45: the SKO's Value becomes 45, and the next UpdateInPlace hands the sketch to
                // that SKO.
                if (m_createSketchAngleConstraintSKO != null)
                {
                    m_createSketchAngleConstraintSKO.Value = value;
                }
            }
        }
            
        #endregion

        #region Constructor
    
        /// <summary>
        /// Constructor for CreateSketchAngleConstraintCmd 
        /// </summary> 
        public CreateSketchAngleConstraintCmd(SketchExecutive executive,
                                              int id0,
                                              int id1,
                                              double value) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_id0 = id0;
            m_id1 = id1;
            // This goes through the setter so the angle lands in the template store. The SKO is
            // still null here, so nothing is forwarded.
            AngleDegree = value;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>  
        public override AbstractSubObjectCommand Copy()
        {
            // The copy is rebuilt from the current IDs and angle, and CopyTo carries base-class
            // state. The copy starts with no SKO, so it has to be executed itself before update or
            // undo touch the sketch.
            CreateSketchAngleConstraintCmd command = new CreateSketchAngleConstraintCmd(SketchExec, Edge0_ID, Edge1_ID, AngleDegree);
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
            // A new SKO replaces any earlier one on every execute, so it always reflects the IDs
            // and angle current at that moment.
            m_createSketchAngleConstraintSKO = new IwCreateSketchAngleConstraintSKO(Edge0_ID, Edge1_ID, AngleDegree);
            m_createSketchAngleConstraintSKO.ExecuteCommand(sketch);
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
            // The null-conditional call means an update before execute or after undo changes
            // nothing, yet the flags below are still returned.
            m_createSketchAngleConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Clearing the field after Undo stops later AngleDegree sets and updates from reaching
            // the reverted SKO until ExecuteInternal builds a new one.
            m_createSketchAngleConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchAngleConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
