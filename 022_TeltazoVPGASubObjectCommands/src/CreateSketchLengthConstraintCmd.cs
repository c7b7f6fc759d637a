/*
 * Records a constraint that fixes the length of one sketch edge, identified by ID, and applies it
 * to the executive's sketch. The length is held as a Distance parameter that is snapped and
 * truncated through the UI callback on every set. ExecuteInternal builds an
 * IwCreateSketchLengthConstraintSKO from the edge ID and that stored value in units, and runs it.
 * The SKO is kept so that later Length changes reach it and UpdateInPlace re-applies it.
 * UndoInternal reverts and drops it, so it needs a prior execute.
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
    /// Represents a length constraint.
    /// Creating an sketch length constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchLengthConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_id;
        /// <summary>
        /// This is the live SKO from the last execute. It is null before execute and after undo.
        /// </summary>
        private IwCreateSketchLengthConstraintSKO m_createSketchLengtConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// IwSketchEdge id
        /// </summary>
        public int EdgeID
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
            }
        }

        /// <summary> Gets the length
        /// </summary>        
        public static readonly ParameterTemplate<Distance> LengthTemplate =
                    ParameterTemplate.Register("Length",
                    typeof(CreateSketchLengthConstraintCmd),
                    DistanceExtensions.Inches(1),
                    DistanceExtensions.Inches(.00001));

        /// <summary>
        /// Gets or sets length
        /// </summary>
        [DialogDefaultable]
        public Distance Length
        {
            get
            {
                return GetValue(LengthTemplate);
            }
            set
            {
                // The incoming Distance is snapped and truncated before it is stored, so the
                // getter returns the adjusted value, not the raw one.
                SetValue(LengthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
                if (m_createSketchLengtConstraintSKO != null)
                {
                    // The stored value is read back rather than using value, so the SKO gets the
                    // same snapped figure that Length reports.
                    m_createSketchLengtConstraintSKO.Value = GetValue(LengthTemplate).DistanceInUnits;
                }
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for CreateSketchLengthConstraintCmd 
        /// </summary> 
        public CreateSketchLengthConstraintCmd(SketchExecutive executive,
                                               int id,
                                               double value) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_id = id;
            // The raw double is wrapped and passed through the setter, so even the initial length
            // is snapped. The SKO is null here, so nothing is forwarded.
            Length = new Distance(value);
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            // The already snapped length is passed in units, and the constructor snaps it again.
            // The copy starts without an SKO.
            CreateSketchLengthConstraintCmd command = new CreateSketchLengthConstraintCmd(SketchExec, EdgeID, Length.DistanceInUnits);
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
            // A fresh SKO replaces any earlier one, built from the edge ID and the snapped length.
            m_createSketchLengtConstraintSKO = new IwCreateSketchLengthConstraintSKO(EdgeID, Length.DistanceInUnits);
            m_createSketchLengtConstraintSKO.ExecuteCommand(sketch);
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
            // This does nothing to the sketch when no SKO exists, but it still reports the flags.
            m_createSketchLengtConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // After Undo the field is cleared, so Length sets and updates stop reaching the
            // reverted SKO.
            m_createSketchLengtConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchLengtConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
