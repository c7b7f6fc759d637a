namespace Teltazo.VPGASubObjectCommands
{
    using System;

    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.VPGAGraphManager;

    /// <summary>
    /// A command to create a torus.
    /// </summary>
    [Serializable]
    public class CreateTorusCmd : InteractiveCommand
    {
        /// <summary>
        /// The create torus operation.
        /// </summary>
        private IwCreateTorusPMO m_createTorusOperation;

        /// <summary>
        /// The radius of the torus.
        /// </summary>
        [DialogDefaultable]
        public Distance MajorRadius
        {
            get
            {
                return GetValue<Distance>(Radius1Template);
            }

            set
            {
                SetValue(Radius1Template, value);
            }
        }

        /// <summary>
        /// The radius of the torus.
        /// </summary>
        [DialogDefaultable]
        public Distance MinorRadius
        {
            get
            {
                return GetValue<Distance>(Radius2Template);
            }

            set
            {
                SetValue(Radius2Template, value);
            }
        }

        /// <summary>
        /// The number of smaller arc segments in the torus.
        /// </summary>
        [DialogDefaultable]
        public int SmallRadiusSegments
        {
            get
            {
                return GetValue<int>(SmallRadiusSegmentsTemplate);
            }

            set
            {
                SetValue(SmallRadiusSegmentsTemplate, value);
            }
        }

        /// <summary>
        /// The number of larger arc segments in the torus.
        /// </summary>
        [DialogDefaultable]
        public int LargeRadiusSegments
        {
            get
            {
                return GetValue<int>(LargeRadiusSegmentsTemplate);
            }

            set
            {
                SetValue(LargeRadiusSegmentsTemplate, value);
            }
        }

        /// <summary>
        /// The number of concentric segments in the torus.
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
        /// The start angle of the torus in the larger arc.
        /// </summary>
        [DialogDefaultable]
        public double MajorStartAngle
        {
            get
            {
                return GetValue<double>(MajorStartAngleTemplate);
            }

            set
            {
                SetValue(MajorStartAngleTemplate, value);
            }
        }

        /// <summary>
        /// The stop angle of the torus in the larger arc.
        /// </summary>
        [DialogDefaultable]
        public double MajorEndAngle
        {
            get
            {
                return GetValue<double>(MajorEndAngleTemplate);
            }

            set
            {
                SetValue(MajorEndAngleTemplate, value);
            }
        }

        /// <summary>
        /// The start angle of the torus in the smaller arc.
        /// </summary>
        [DialogDefaultable]
        public double MinorStartAngle
        {
            get
            {
                return GetValue<double>(MinorStartAngleTemplate);
            }

            set
            {
                SetValue(MinorStartAngleTemplate, value);
            }
        }

        /// <summary>
        /// The stop angle of the torus in the smaller arc.
        /// </summary>
        [DialogDefaultable]
        public double MinorEndAngle
        {
            get
            {
                return GetValue<double>(MinorEndAngleTemplate);
            }

            set
            {
                SetValue(MinorEndAngleTemplate, value);
            }
        }

        /// <summary>
        /// Specifies the position of the new torus, whether the position is relative or not.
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
        /// The x position of the center of the torus.
        /// </summary>
        [DialogDefaultable]
        public Distance XPosition
        {
            get
            {
                return GetValue<Distance>(XPositionTemplate);
            }

            set
            {
                // Snapping and truncation happen on assignment, so the stored coordinate can
                // differ from the value passed in.
                SetValue(XPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
            }
        }

        /// <summary>
        /// The y position of the center of the torus.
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
        /// The z position of the center of the torus.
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
        /// Gets or sets the placement of the new torus object.
        /// </summary>
        public IwAxis2Placement Placement
        {
            get; set;
        }

        /// <summary>
        /// Create an instance of the CreateTorusCmd class.
        /// </summary>
        /// <param name="executive">The subd executive.</param>
        public CreateTorusCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// Disposes the command.
        /// </summary>
        /// <param name="disposing">Whether it is disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // The guard lets Dispose be called more than once while the operation and base
            // resources are released only the first time.
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_createTorusOperation != null)
                    {
                        m_createTorusOperation.Dispose();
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
            // Every registered parameter and the Placement are carried over, so the copy rebuilds
            // the same torus at the same origin.
            CreateTorusCmd createTorusCmd = new CreateTorusCmd(SubDExec)
            { MajorRadius = MajorRadius, MinorRadius = MinorRadius, SmallRadiusSegments = SmallRadiusSegments, LargeRadiusSegments = LargeRadiusSegments, ConcentricSegments = ConcentricSegments, MajorStartAngle = MajorStartAngle, MajorEndAngle = MajorEndAngle, MinorStartAngle = MinorStartAngle, MinorEndAngle = MinorEndAngle, RelativePosition = RelativePosition, XPosition = XPosition, YPosition = YPosition, ZPosition = ZPosition, Placement = Placement };

            return createTorusCmd;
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
            double majorRad, minorRad;
            // If the scene has no mesh yet, an empty one is created with unique IDs so the torus
            // has somewhere to be added.
            if (SubDExec.ControlMesh == null)
            {
                var mesh = new IwPolyBrep(1e-12);
                mesh.IDMappersGenerateUniqueIDs();
                SubDExec.ControlMesh = mesh;
            }

            // The radii are read once in universal units. The same values go to the operation.
            majorRad = MajorRadius.InUniversal();
            minorRad = MinorRadius.InUniversal();

            // The origin is placed directly at the given point; the axes come from the existing
            // Placement, which must therefore be set beforehand.
            if (RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
            {
                // create a new placement that is defined in absolute coordinates
                var position = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
                // Placement is overwritten here, so a copy taken afterwards reuses this absolute
                // origin.
                Placement = new IwAxis2Placement(position, Placement.XAxis, Placement.YAxis);
            }

            // The origin is raised by the minor radius. For example, with YPosition 0 and a minor
            // radius of 1, the origin Y becomes 1.
            if (RelativePosition == IwRelativePrimitivePosition.CenterOfBottom)
            {
                // create a new placement that is defined in absolute coordinates
                var position = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits + MinorRadius.DistanceInUnits, ZPosition.DistanceInUnits);
                // Only the origin changes. XAxis and YAxis carry over from the placement that was
                // set before execution.
                Placement = new IwAxis2Placement(position, Placement.XAxis, Placement.YAxis);
            }

            // The operation is created even when a radius is zero, so the field is set before the
            // early return below.
            m_createTorusOperation = new IwCreateTorusPMO(majorRad, minorRad, SmallRadiusSegments, LargeRadiusSegments, ConcentricSegments, MajorStartAngle, MajorEndAngle, MinorStartAngle, MinorEndAngle, Placement);

            // If either radius is zero, the mesh is left untouched and None is returned to show
            // that no geometry changed.
            if (MajorRadius.InUniversal() == 0 || MinorRadius.InUniversal() == 0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }


            m_createTorusOperation.ExecuteCommand(SubDExec.ControlMesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Undoes the execution of this command.
        /// </summary>
        /// <param name="change">The type of stack change, either redo or undo.</param>
        /// <returns>A GeomOperationTypes instance.</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // This can only run after ExecuteInternal has set the operation; after an undo the
            // field is null again until the command runs once more.
            m_createTorusOperation.Undo(SubDExec.ControlMesh);

            // Clearing the field means a redo rebuilds the torus from the current parameter values
            // instead of reusing the old operation.
            m_createTorusOperation = null;

            return GeomOperationTypes.All;
        }

        /// <summary>
        /// See if the command can merge with the previous command.
        /// </summary>
        /// <param name="previousCmd">The previous command.</param>
        /// <returns>A bool telling whether the command can merge or not.</returns>
        public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
        {
            // Merging is always allowed, and the merge method takes nothing from the previous
            // command.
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
        /// The property is MajorRadius, but the template field is Radius1Template; the registered
        /// name "MajorRadius" is the storage key.
        /// </summary>
        public static readonly ParameterTemplate<Distance> Radius1Template = ParameterTemplate.Register<Distance>("MajorRadius", typeof(CreateTorusCmd), 2.Inches()); 
        /// <summary>
        /// The MinorRadius property reads and writes through Radius2Template, registered as
        /// "MinorRadius".
        /// </summary>
        public static readonly ParameterTemplate<Distance> Radius2Template = ParameterTemplate.Register<Distance>("MinorRadius", typeof(CreateTorusCmd), 1.Inches()); 
        /// <summary>
        /// The segment counts are registered with a default followed by three zero values.
        /// </summary>
        public static readonly ParameterTemplate<int> SmallRadiusSegmentsTemplate = ParameterTemplate.Register<int>("SmallRadiusSegments", typeof(CreateTorusCmd), 4, 0, 0, 0); 
        public static readonly ParameterTemplate<int> LargeRadiusSegmentsTemplate = ParameterTemplate.Register<int>("LargeRadiusSegments", typeof(CreateTorusCmd), 8, 0, 0, 0); 
        public static readonly ParameterTemplate<int> ConcentricSegmentsTemplate = ParameterTemplate.Register<int>("ConcentricSegments", typeof(CreateTorusCmd), 1, 0, 0, 0); 
        /// <summary>
        /// The angle templates are registered with a default followed by the bounds 0 and 360.
        /// </summary>
        public static readonly ParameterTemplate<double> MajorStartAngleTemplate = ParameterTemplate.Register<double>("MajorStartAngle", typeof(CreateTorusCmd), 0, 0, 360); 
        public static readonly ParameterTemplate<double> MajorEndAngleTemplate = ParameterTemplate.Register<double>("MajorEndAngle", typeof(CreateTorusCmd), 360, 0, 360); 
        public static readonly ParameterTemplate<double> MinorStartAngleTemplate = ParameterTemplate.Register<double>("MinorStartAngle", typeof(CreateTorusCmd), 0, 0, 360); 
        public static readonly ParameterTemplate<double> MinorEndAngleTemplate = ParameterTemplate.Register<double>("MinorEndAngle", typeof(CreateTorusCmd), 360, 0, 360); 
        public static readonly ParameterTemplate<IwRelativePrimitivePosition> RelativePositionTemplate = ParameterTemplate.Register<IwRelativePrimitivePosition>("RelativeRectanglePosition", typeof(CreateTorusCmd), IwRelativePrimitivePosition.CenterOfBottom); 
        public static readonly ParameterTemplate<Distance> XPositionTemplate = ParameterTemplate.Register<Distance>("XPosition", typeof(CreateTorusCmd), 0.Inches(), .00001.Inches()); 
        public static readonly ParameterTemplate<Distance> YPositionTemplate = ParameterTemplate.Register<Distance>("YPosition", typeof(CreateTorusCmd), 0.Inches(), .00001.Inches()); 
        public static readonly ParameterTemplate<Distance> ZPositionTemplate = ParameterTemplate.Register<Distance>("ZPosition", typeof(CreateTorusCmd), 0.Inches(), .00001.Inches()); 
    }
}
