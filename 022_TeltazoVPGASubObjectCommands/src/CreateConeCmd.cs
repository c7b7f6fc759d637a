/*
 * Builds a cone into a subdivision control mesh as an undoable command, from two radii, a height,
 * side and segment counts, a start and end angle and a placement. The parameters live in
 * registered templates read and written through GetValue and SetValue, so Copy and the script
 * writer carry them as one set. ExecuteInternal makes sure a control mesh exists, moves the
 * Placement origin according to RelativePosition, builds an IwCreateConePMO and runs it on the
 * mesh. UndoInternal reverses that same stored operation object, so an undo must follow an
 * execute, and Dispose releases the operation if one is still held.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Geom;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

using Color = System.Windows.Media.Color;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable] //Important - needed for copy and paste
    public class CreateConeCmd : InteractiveCommand
    {
        /// <summary>
        /// The values after the owner type read as default, lower and upper limit, as NumSides
        /// shows: 24 sides by default, allowed from 3 to 1000. TopRadius alone may go down to 0,
        /// which ExecuteInternal treats as a degenerate cone and leaves the mesh unchanged.
        /// </summary>
        public static readonly ParameterTemplate<Distance> TopRadiusTemplate = ParameterTemplate.Register("TopRadius", typeof(CreateConeCmd), 1.Inches(), 0.Inches(), (1.7976931348623158e+307).Inches(), new Distance());
        public static readonly ParameterTemplate<Distance> BottomRadiusTemplate = ParameterTemplate.Register("BottomRadius", typeof(CreateConeCmd), 1.Inches(),(1E-4).Inches(), (1.7976931348623158e+307).Inches(), new Distance());
        public static readonly ParameterTemplate<Distance> ZHeightTemplate = ParameterTemplate.Register("ZHeight", typeof(CreateConeCmd), 1.Inches(), (1E-4).Inches(), (1.7976931348623158e+307).Inches(), new Distance());
        public static readonly ParameterTemplate<int> NumSidesTemplate = ParameterTemplate.Register("NumSides", typeof(CreateConeCmd), 24, 3, 1000);
        public static readonly ParameterTemplate<int> ConcentricSegmentsTemplate = ParameterTemplate.Register("ConcentricSegments", typeof(CreateConeCmd), 1, 1, 1000);
        public static readonly ParameterTemplate<int> ZSegmentsTemplate = ParameterTemplate.Register("ZSegments", typeof(CreateConeCmd), 1, 1, 1000);
        public static readonly ParameterTemplate<double> StartAngleTemplate = ParameterTemplate.Register("StartAngle", typeof(CreateConeCmd), 0.0, 0.0, 360.0);
        public static readonly ParameterTemplate<double> EndAngleTemplate = ParameterTemplate.Register("EndAngle", typeof(CreateConeCmd), 360.0, 0.0, 360.0);
        public static readonly ParameterTemplate<IwRelativeBoxPosition> RelativeRectanglePositionTemplate = ParameterTemplate.Register("RelativeRectanglePosition", typeof(CreateConeCmd), IwRelativeBoxPosition.MinimumCorner, IwRelativeBoxPosition.CenterOfBox, IwRelativeBoxPosition.CenterOfBox, IwRelativeBoxPosition.CenterOfBox);
        public static readonly ParameterTemplate<Distance> XPositionTemplate = ParameterTemplate.Register("XPosition", typeof(CreateConeCmd), 0.Inches(), (1e-5).Inches());
        public static readonly ParameterTemplate<Distance> YPositionTemplate = ParameterTemplate.Register("YPosition", typeof(CreateConeCmd), 0.Inches(), (1e-5).Inches());
        public static readonly ParameterTemplate<Distance> ZPositionTemplate = ParameterTemplate.Register("ZPosition", typeof(CreateConeCmd), 0.Inches(), (1e-5).Inches());


        /// <summary>
        /// Operation built by the latest ExecuteInternal. UndoInternal undoes it and sets this to
        /// null, and Dispose releases it if it is still held.
        /// </summary>
        private IwCreateConePMO m_createConeOperation;


        [DialogDefaultable]
        public Distance TopRadius
        {
            get { return GetValue(TopRadiusTemplate); }
            set { SetValue(TopRadiusTemplate, value); }
        }

        [DialogDefaultable]
        public Distance BottomRadius
        {
            get { return GetValue(BottomRadiusTemplate); }
            set { SetValue(BottomRadiusTemplate, value); }
        }

        [DialogDefaultable]
        public Distance ZHeight
        {
            get { return GetValue(ZHeightTemplate); }
            set { SetValue(ZHeightTemplate, value); }
        }

        [DialogDefaultable]
        public int NumSides
        {
            get { return GetValue(NumSidesTemplate); }
            set { SetValue(NumSidesTemplate, value); }
        }

        [DialogDefaultable]
        public int ConcentricSegments
        {
            get { return GetValue(ConcentricSegmentsTemplate); }
            set { SetValue(ConcentricSegmentsTemplate, value); }
        }

        [DialogDefaultable]
        public int ZSegments
        {
            get { return GetValue(ZSegmentsTemplate); }
            set { SetValue(ZSegmentsTemplate, value); }
        }

        [DialogDefaultable]
        public double StartAngle
        {
            get { return GetValue(StartAngleTemplate); }
            set { SetValue(StartAngleTemplate, value); }
        }

        [DialogDefaultable]
        public double EndAngle
        {
            get { return GetValue(EndAngleTemplate); }
            set { SetValue(EndAngleTemplate, value); }
        }

        [DialogDefaultable]
        public IwRelativePrimitivePosition RelativePosition
        {
            // The stored value is an IwRelativeBoxPosition, and this property casts it both ways,
            // so the two enums convert by their underlying integer values.
            get { return (IwRelativePrimitivePosition)GetValue(RelativeRectanglePositionTemplate); }
            set { SetValue(RelativeRectanglePositionTemplate, (IwRelativeBoxPosition)value); }
        }

        [DialogDefaultable]
        public Distance XPosition
        {
            get { return GetValue(XPositionTemplate); }
            // All three position setters pass the value through the UI callback's SnapAndTruncate
            // before storing it, so a read may differ from what was assigned. Copy's initializer
            // also goes through these setters.
            set { SetValue(XPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        [DialogDefaultable]
        public Distance YPosition
        {
            get { return GetValue(YPositionTemplate); }
            set { SetValue(YPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }

        [DialogDefaultable]
        public Distance ZPosition
        {
            get { return GetValue(ZPositionTemplate); }
            set { SetValue(ZPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
        }


        /// <summary>
        /// Placement is not a template parameter, so Copy and WriteScript carry it separately. It
        /// is handed to the operation on every execute, and its axes are read when RelativePosition
        /// moves the origin, so it must be set before executing.
        /// </summary>
        public IwAxis2Placement Placement { get; set; }


        public CreateConeCmd(SubDExecutive executive) : base(executive)
        {
        }


        protected override void Dispose(bool disposing)
        {
            // The disposed guard makes a second Dispose a no-op. The operation is released only on
            // an explicit dispose, not from a finalizer.
            if (!disposed)
            {
                if (disposing && m_createConeOperation != null)
                    m_createConeOperation.Dispose();
                base.Dispose(disposing);
            }
        }


        public override AbstractSubObjectCommand Copy()
        {
            // Every parameter is copied through its public setter, so positions are snapped again
            // on the copy.
            return new CreateConeCmd(SubDExec)
            {
                TopRadius = TopRadius,
                BottomRadius = BottomRadius,
                ZHeight = ZHeight,
                NumSides = NumSides,
                ConcentricSegments = ConcentricSegments,
                ZSegments = ZSegments,
                StartAngle = StartAngle,
                EndAngle = EndAngle,
                RelativePosition = RelativePosition,
                XPosition = XPosition,
                YPosition = YPosition,
                ZPosition = ZPosition,
                Placement = Placement
            };
        }


        public override void WriteScript(ScriptBuilder sb)
        {
            // The emitted script creates an empty object, binds a new command to its executive,
            // writes the parameters and placement, and then closes the command with
            // WriteScriptEnd. Only after that does it regenerate mesh IDs and make the object the
            // editing target.
            sb.AppendLine("VPGASubDObject subd = VPGASubDObject.CreateEmptySubDObject();");
            sb.AppendLine("CreateConeCmd newCommand = new CreateConeCmd(subd.SubDExec);");
            WriteCommandParametersToScript(sb);
            sb.AppendFormat("newCommand.Placement = {0};", sb.GetScriptString(Placement));
            WriteScriptEnd(sb);
            sb.AppendLine("subd.SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();");
            sb.AppendLine("GlobalFramework.UICallback.SetEditingObject(subd);");
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The first command on an empty object creates the control mesh with tolerance 1e-12
            // and unique IDs, so the operation always has a mesh to write into.
            if (SubDExec.ControlMesh == null)
            {
                IwPolyBrep mesh = new IwPolyBrep(1e-12);
                mesh.IDMappersGenerateUniqueIDs();
                SubDExec.ControlMesh = mesh;
            }

            // CenterOfSphere treats the position as the cone's mid-height by lowering the origin Z
            // by half of ZHeight. For example, ZPosition 5 and ZHeight 2 give origin (x, y, 4).
            // The existing X and Y axes are kept.
            if (RelativePosition == IwRelativePrimitivePosition.CenterOfSphere)
            {
                IwVector3d vec = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits,
                    ZPosition.DistanceInUnits - 0.5 * ZHeight.DistanceInUnits);
                Placement = new IwAxis2Placement(vec, Placement.XAxis, Placement.YAxis);
            }

            // CenterOfBottom uses the position itself as the origin. Any other RelativePosition
            // leaves Placement exactly as it was set.
            if (RelativePosition == IwRelativePrimitivePosition.CenterOfBottom)
            {
                IwVector3d vec = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
                Placement = new IwAxis2Placement(vec, Placement.XAxis, Placement.YAxis);
            }
      
            // The operation takes radii and height in universal units and is stored before the
            // degenerate check below.
            m_createConeOperation = new IwCreateConePMO(TopRadius.InUniversal(), BottomRadius.InUniversal(), ZHeight.InUniversal(),
                NumSides, ConcentricSegments, ZSegments, StartAngle, EndAngle, Placement);

            // A radius below 1e-12 or a zero height reports GeomOperationTypes.None and leaves the
            // mesh untouched.
            if (TopRadius.InUniversal() < 1e-12 || BottomRadius.InUniversal() < 1e-12 || ZHeight.InUniversal() == 0)
                return new GeomCommandExecutionResult(GeomOperationTypes.None);

            m_createConeOperation.ExecuteCommand(SubDExec.ControlMesh);
            // A successful build reports that all geometry types changed.
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }            

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the stored operation on the same control mesh and then drops it, so a later
            // execute builds a fresh operation from the current parameters.
            m_createConeOperation.Undo(SubDExec.ControlMesh);
            m_createConeOperation = null;
            return GeomOperationTypes.All;
        }


        /// <summary>
        /// Any previous command is accepted for merging, and the merge method below changes neither
        /// command.
        /// </summary>
        public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
        {
            return true;
        }


        public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
        {
        }
    }
}
