namespace Teltazo.VPGASubObjectCommands
{
    using System;

    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.VPGAGraphManager;

    /// <summary>
    /// A command to create a cylinder.
    /// </summary>
    [Serializable]
    public class CreateCylinderCmd : InteractiveCommand
    {
        /// <summary>
        /// The create cylinder operation.
        /// </summary>
        private IwCreateCylinderPMO m_createCylinderOperation;

        /// <summary>
        /// The number of radial sides of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public int NumSides
        {
            get
            {
                return GetValue<int>(NumSidesTemplate);
            }

            set
            {
                SetValue(NumSidesTemplate, value);
            }
        }

        /// <summary>
        /// The radius of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public Distance Radius
        {
            get
            {
                return GetValue<Distance>(RadiusTemplate);
            }

            set
            {
                SetValue(RadiusTemplate, value);
            }
        }

        /// <summary>
        /// The radius of the second cylinder.
        /// </summary>
        [DialogDefaultable]
        public Distance InnerRadius
        {
            get
            {
                return GetValue<Distance>(InnerRadiusTemplate);
            }

            set
            {
                SetValue(InnerRadiusTemplate, value);
            }
        }

        /// <summary>
        /// The height of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public Distance ZHeight
        {
            get
            {
                return GetValue<Distance>(ZHeightTemplate);
            }

            set
            {
                SetValue(ZHeightTemplate, value);
            }
        }

        /// <summary>
        /// The number of concentric segments in the cylinder.
        /// </summary>
        [DialogDefaultable]
        public int ConcentricSegments
        {
            get
            {
                return GetValue<int>(ConcentricSegmentsTemplate);
            }

            set
            {
                SetValue(ConcentricSegmentsTemplate, value);
            }
        }

        /// <summary>
        /// The number of Z segments of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public int ZSegments
        {
            get
            {
                return GetValue<int>(ZSegmentsTemplate);
            }

            set
            {
                SetValue(ZSegmentsTemplate, value);
            }
        }
  
        /// <summary>
        /// The start angle of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public double StartAngle
        {
            get
            {
                return GetValue<double>(StartAngleTemplate);
            }

            set
            {
                SetValue(StartAngleTemplate, value);
            }
        }

        /// <summary>
        /// The end angle of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public double EndAngle
        {
            get
            {
                return GetValue<double>(EndAngleTemplate);
            }

            set
            {
                SetValue(EndAngleTemplate, value);
            }
        }

        /// <summary>
        /// Specifies the position of the new cylinder, whether the position is relative or not.
        /// </summary>
        [DialogDefaultable]
        public IwRelativePrimitivePosition RelativePosition
        {
            get
            {
                return GetValue<IwRelativePrimitivePosition>(RelativePositionTemplate);
            }

            set
            {
                SetValue(RelativePositionTemplate, value);
            }
        }

        /// <summary>
        /// The x position of the center of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public Distance XPosition
        {
            get
            {
                return GetValue<Distance>(XPositionTemplate);
            }

            // The value is snapped and truncated before it is stored, so reading it back can give
            // a different number from the one assigned.
            set
            {
                SetValue(XPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
            }
        }

        /// <summary>
        /// The y position of the center of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public Distance YPosition
        {
            get
            {
                return GetValue<Distance>(YPositionTemplate);
            }

            set
            {
                SetValue(YPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
            }
        }

        /// <summary>
        /// The z position of the center of the first cylinder.
        /// </summary>
        [DialogDefaultable]
        public Distance ZPosition
        {
            get
            {
                return GetValue<Distance>(ZPositionTemplate);
            }

            set
            {
                SetValue(ZPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
            }
        }

        /// <summary>
        /// Gets or sets the placement of the new cylinder object.
        /// </summary>
        public IwAxis2Placement Placement
        {
            get; set;
        }

        /// <summary>
        /// Create an instance of the CreateCylinderCmd class.
        /// </summary>
        /// <param name="executive">The subd executive.</param>
        public CreateCylinderCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// Disposes the command.
        /// </summary>
        /// <param name="disposing">Whether it is disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes a second Dispose do nothing, so the operation and the base
            // class are each released at most once.
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_createCylinderOperation != null)
                    {
                        m_createCylinderOperation.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Makes a copy of the command.
        /// </summary>
        /// <returns>A copy of this command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // Placement is copied along with every dialog parameter. Without it, the copy would
            // have no axes to build from when it executes.
            CreateCylinderCmd createCylinderCmd = new CreateCylinderCmd(SubDExec)
            { NumSides = NumSides, Radius = Radius, InnerRadius = InnerRadius, ZHeight = ZHeight, ConcentricSegments = ConcentricSegments, ZSegments = ZSegments, StartAngle = StartAngle, EndAngle = EndAngle, RelativePosition = RelativePosition, XPosition = XPosition, YPosition = YPosition, ZPosition = ZPosition, Placement = Placement };

            return createCylinderCmd;
        }

        /// <summary>
        /// Writes the command to generate a macro script.
        /// </summary>
        /// <param name="sb">The ScriptBuilder for the command to be written to.</param>
        public override void WriteScript(ScriptBuilder sb)
        {
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns>A GeomCommandExecutionResult.</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The first primitive in an empty scene needs a mesh to build into. Unique IDs are
            // turned on so the faces, edges and vertices added later get their own identifiers.
            if (SubDExec.ControlMesh == null)
            {
                var mesh = new IwPolyBrep(1e-12);
                mesh.IDMappersGenerateUniqueIDs();
                SubDExec.ControlMesh = mesh;
            }

            // Only the origin is replaced; the axes of the existing Placement are kept, so
            // Placement must already be set before this command runs in either position mode.
            if (RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
            {
                // create a new placement that is defined in absolute coordinates
                var position = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits - (.5) * ZHeight.DistanceInUnits, ZPosition.DistanceInUnits);
                // The result is written back to Placement, so Copy and any later re-execution
                // start from this absolute placement.
                Placement = new IwAxis2Placement(position, Placement.XAxis, Placement.YAxis);
            }

            if (RelativePosition == IwRelativePrimitivePosition.CenterOfBottom)
            {
                // create a new placement that is defined in absolute coordinates
                var position = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
                Placement = new IwAxis2Placement(position, Placement.XAxis, Placement.YAxis);
            }

            // The operation is built and stored before the size check. A degenerate size therefore
            // still leaves an operation for Undo and Dispose to use.
            m_createCylinderOperation = new IwCreateCylinderPMO(NumSides, Radius.InUniversal(), InnerRadius.InUniversal(), ZHeight.InUniversal(), ConcentricSegments, ZSegments, StartAngle, EndAngle, Placement);  

            // A zero radius, a negative inner radius or a zero height builds nothing. Returning
            // None tells the caller that no geometry changed.
            if (Radius.InUniversal() == 0 || InnerRadius.InUniversal() < 0 || ZHeight.InUniversal() == 0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }

            m_createCylinderOperation.ExecuteCommand(SubDExec.ControlMesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Undoes the execution of this command.
        /// </summary>
        /// <param name="change">The type of stack change, either redo or undo.</param>
        /// <returns>A GeomOperationTypes instance.</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // This needs an earlier ExecuteInternal, because the field is null both before it runs
            // and after a previous undo.
            m_createCylinderOperation.Undo(SubDExec.ControlMesh);

            // The field is cleared so that a redo goes through ExecuteInternal and builds a new
            // operation from the current parameters.
            m_createCylinderOperation = null;

            return GeomOperationTypes.All;
        }

        /// <summary>
        /// See if the command can merge with the previous command.
        /// </summary>
        /// <param name="previousCmd">The previous command.</param>
        /// <returns>A bool telling whether the command can merge or not.</returns>
        public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
        {
            // Always reports that the commands can merge, whatever the previous command is.
            return true;
        }

        /// <summary>
        /// Merge the previous command into this one.
        /// </summary>
        /// <param name="previousCmd">The previous command.</param>
        public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
        {
        }

        /// <summary>
        /// Each template's registered name is the key its value is stored under, and the numbers
        /// after the owner type are its registration values.
        /// </summary>
        public static readonly ParameterTemplate<int> NumSidesTemplate = ParameterTemplate.Register<int>("NumSides", typeof(CreateCylinderCmd), 24, 3, 1000, 1); 
        public static readonly ParameterTemplate<Distance> RadiusTemplate = ParameterTemplate.Register<Distance>("Radius", typeof(CreateCylinderCmd), 1.Inches(), .0001.Inches(), 1.7976931348623158E+307.Inches(), 1d.Inches()); 
        public static readonly ParameterTemplate<Distance> InnerRadiusTemplate = ParameterTemplate.Register<Distance>("InnerRadius", typeof(CreateCylinderCmd), 0.Inches(), 0d.Inches(), 1.7976931348623158E+307.Inches(), 1d.Inches()); 
        public static readonly ParameterTemplate<Distance> ZHeightTemplate = ParameterTemplate.Register<Distance>("ZHeight", typeof(CreateCylinderCmd), 1.Inches()); 
        public static readonly ParameterTemplate<int> ConcentricSegmentsTemplate = ParameterTemplate.Register<int>("ConcentricSegments", typeof(CreateCylinderCmd), 1, 1, 1000, 1); 
        public static readonly ParameterTemplate<int> ZSegmentsTemplate = ParameterTemplate.Register<int>("ZSegments", typeof(CreateCylinderCmd), 1, 1, 1000, 1); 
        public static readonly ParameterTemplate<double> StartAngleTemplate = ParameterTemplate.Register<double>("StartAngle", typeof(CreateCylinderCmd), 0d, 0d, 360d); 
        public static readonly ParameterTemplate<double> EndAngleTemplate = ParameterTemplate.Register<double>("EndAngle", typeof(CreateCylinderCmd), 360d, 0d, 360d); 
        public static readonly ParameterTemplate<IwRelativePrimitivePosition> RelativePositionTemplate = ParameterTemplate.Register<IwRelativePrimitivePosition>("RelativeRectanglePosition", typeof(CreateCylinderCmd), IwRelativePrimitivePosition.CenterOfBottom); 
        public static readonly ParameterTemplate<Distance> XPositionTemplate = ParameterTemplate.Register<Distance>("XPosition", typeof(CreateCylinderCmd), 0.Inches(), .00001.Inches()); 
        public static readonly ParameterTemplate<Distance> YPositionTemplate = ParameterTemplate.Register<Distance>("YPosition", typeof(CreateCylinderCmd), 0.Inches(), .00001.Inches()); 
        public static readonly ParameterTemplate<Distance> ZPositionTemplate = ParameterTemplate.Register<Distance>("ZPosition", typeof(CreateCylinderCmd), 0.Inches(), .00001.Inches()); 
    }
}
