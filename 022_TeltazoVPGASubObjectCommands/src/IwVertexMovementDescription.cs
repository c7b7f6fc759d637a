using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands {
    /// <summary>
    /// must track what kind of movement we need to make during latter passes and branching
    /// global passes receive an instance of this class, created as needed with values emanating from the GUI user switches
    /// </summary>
    public class IwVertexMovementDescription {
        /// <summary>
        /// Defaults to 'magnitude specified' so that we can move an exact distance in one specified direction
        /// </summary>
        IwMagnitudeType m_magnitudeType = IwMagnitudeType.MagnitudeSpecified;
        IwMovementType m_movementType;
        IwNormalComputationType m_normalType;

        /// <summary>
        /// A new description moves 100 units by default, matching the MagnitudeSpecified default
        /// above.
        /// </summary>
        double m_firstMovementDistance = 100;
        /// <summary>
        /// Starts at 0, so a second movement that is never set moves nothing.
        /// </summary>
        double m_optionalSecondMovementDistance;
        /// <summary>
        /// Starts at 0, so no rotation unless set.
        /// </summary>
        double m_rotationAngle;
        /// <summary>
        /// Starts at 1.0 so a description that never sets Scale leaves sizes as they are; 0 would
        /// collapse them.
        /// </summary>
        double m_scale = 1.0;
        bool m_edgeLengthProportionalInsetAngle;
        /// <summary>
        /// Stays null after the type-only constructor until Transformation is set; only the copy
        /// constructor fills it.
        /// </summary>
        IwAxis2Placement m_transformation;

        /// <summary>
        /// Constructs a new instance with the specified movement type
        /// </summary>
        public IwVertexMovementDescription(IwMovementType typeOfMovementToDescribe) {
            // Only the movement type is given here; the normal type stays at the enum's zero
            // value, and the magnitude type and the distance, angle and scale fields keep their
            // initial values.
            this.m_movementType = typeOfMovementToDescribe;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public IwVertexMovementDescription(IwVertexMovementDescription source) {
            // UsePreviousMovements, PreviousFirstMovement and PreviousSecondMovement are not
            // copied here, so a copy starts with false and 0 for them whatever the source holds.
            this.m_movementType = source.m_movementType;
            this.m_normalType = source.m_normalType;
            this.m_magnitudeType = source.m_magnitudeType;
            this.m_firstMovementDistance = source.m_firstMovementDistance;
            this.m_optionalSecondMovementDistance = source.m_optionalSecondMovementDistance;
            this.m_rotationAngle = source.m_rotationAngle;
            this.m_scale = source.m_scale;
            this.m_edgeLengthProportionalInsetAngle = source.m_edgeLengthProportionalInsetAngle;
            this.SymmetryCrossing = source.SymmetryCrossing;
            // The copy always gets a fresh IwAxis2Placement built with false, not the source's
            // Transformation, so a placement set on the source does not carry over and the two
            // copies never share one placement object.
            this.m_transformation = new IwAxis2Placement(false);
        }

        #region Properties
        /// <summary>
        /// Sets or gets the movement type
        /// </summary>
        public IwMovementType MovementType {
            get { return m_movementType; }
            set { m_movementType = value; }
        }

        /// <summary>
        /// Sets or gets the normal type
        /// </summary>
        public IwNormalComputationType NormalType {
            get { return m_normalType; }
            set { m_normalType = value; }
        }

        /// <summary>
        /// Sets or gets the magnitude type
        /// </summary>
        public IwMagnitudeType MagnitudeType {
            get { return m_magnitudeType; }
            set { m_magnitudeType = value; }
        }

        /// <summary>
        /// Sets or gets the Primary distance
        /// </summary>
        /// <remarks>
        /// This distance can be for primary movements (inward) or secondary (outward) or both, depending on usage
        /// </remarks>
        public double FirstMovementDistance {
            get { return m_firstMovementDistance; }
            set { m_firstMovementDistance = value; }
        }

        /// <summary>
        /// Sets or gets the Secondary distance
        /// </summary>
        public double OptionalSecondMovementDistance {
            get { return m_optionalSecondMovementDistance; }
            set { m_optionalSecondMovementDistance = value; }
        }

        /// <summary>
        /// Sets or gets the Rotation angle
        /// </summary>
        public double RotationAngle {
            get { return m_rotationAngle; }
            set { m_rotationAngle = value; }
        }

        /// <summary>
        /// Sets or gets the scale
        /// </summary>
        public double Scale {
            get { return m_scale; }
            set { m_scale = value; }
        }

        /// <summary>
        /// Sets or gets the value indicating whether or not to use an edge-length-proportional inset angle
        /// </summary>
        public bool EdgeLengthProportionalInsetAngle {
            get { return m_edgeLengthProportionalInsetAngle; }
            set { m_edgeLengthProportionalInsetAngle = value; }
        }

        /// <summary>
        /// Gets or sets the value indicating whether or not to use previous vertex movement(s)
        /// </summary>
        public bool UsePreviousMovements { get; set; }

        /// <summary>
        /// Defaults to 0 and is not carried over by the copy constructor.
        /// </summary>
        public double PreviousFirstMovement { get; set; }

        public double PreviousSecondMovement { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether or not symmetry is crossed in the movement specified by this description
        /// </summary>
        public bool SymmetryCrossing { get; set; }

        /// <summary>
        /// Gets or sets the transformation that can be applied to this movement description
        /// </summary>
        public IwAxis2Placement Transformation {
            get { return m_transformation; }
            set { m_transformation = value; }
        }
        #endregion Properties
    }
}
