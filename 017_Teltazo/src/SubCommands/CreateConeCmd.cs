/*
 * Builds a subdivision cone in the executive's control mesh from dialog-editable parameters, and
 * takes it out again on undo. Each property reads and writes its value by name through
 * GetValue/SetValue. ExecuteInternal creates a control mesh if there is none and works out a local
 * origin from the position fields and RelativePosition. It composes that origin with Placement and
 * builds an IwCreateConePMO from the current values. While InteractiveCreation is true the cone is
 * built into TempPolyBrep and the control mesh is not touched; otherwise the cone is added to the
 * control mesh and only the faces that were not there before become the new selection.
 * UndoInternal reverses the operation kept from the last execute.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.createconecmd", 1)]
    public class CreateConeCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Operation built by the latest ExecuteInternal, persisted so UndoInternal can reverse it
        /// on the control mesh; it is disposed whenever it is replaced and when the command is
        /// disposed.
        /// </summary>
        [PersistedField(2)] private IwCreateConePMO? m_createConeOperation;
        /// <summary>
        /// Preview mesh filled while InteractiveCreation is true; it is disposed and rebuilt on
        /// each valid execute and is not persisted.
        /// </summary>
        [NonSerialized] public IwPolyBrep? TempPolyBrep = null;
        /// <summary>
        /// While this stays true, ExecuteInternal returns before touching the control mesh, so the
        /// cone is committed only after it is set to false.
        /// </summary>
        [NonSerialized] public bool InteractiveCreation = true;

        [DistanceParam(
            unit: DistanceUnits.Centimeters,
            TabOrder = 1,
            Title = "Top Radius",
            Default = 20,
            Inc = 1f)]
        [DialogDefaultable]
        public Distance TopRadius
        {
            get => GetValue<Distance>("TopRadius");
            set
            {
                // The assigned value is passed through IwMath.SnapAndTruncate before it is stored,
                // so the getter can return a different number than was set; every distance
                // property here does the same.
                var val = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("TopRadius", val);
            }
        }

        [DistanceParam(
            unit: DistanceUnits.Centimeters,
            TabOrder = 2,
            Title = "Bottom Radius",
            Default = 50,
            Inc = 1f)]
        [DialogDefaultable]
        public Distance BottomRadius
        {
            get => GetValue<Distance>("BottomRadius");
            set
            {
                var val = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("BottomRadius", val);
            }
        }

        [DistanceParam(
            unit: DistanceUnits.Centimeters,
            TabOrder = 3,
            Title = "Height",
            Default = 100,
            Inc = 1f)]
        [DialogDefaultable]
        public Distance ZHeight
        {
            get => GetValue<Distance>("ZHeight");
            set
            {
                var val = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("ZHeight", val);
            }
        }

        /// <summary>
        /// Min is a dialog bound only; the setter stores any int it is given.
        /// </summary>
        [Param(
            Title = "Side Segments",
            TabOrder = 4,
            Default = 24,
            Min = 1,
            Inc = 1)]
        [DialogDefaultable]
        public int NumSides
        {
            get => GetValue<int>("NumSides");
            set => SetValue("NumSides", value);
        }

        [Param(
            Title = "Cap Segments",
            TabOrder = 5,
            Default = 4,
            Min = 1,
            Inc = 1)]
        [DialogDefaultable]
        public int ConcentricSegments
        {
            get => GetValue<int>("ConcentricSegments");
            set => SetValue("ConcentricSegments", value);
        }

        [Param(
            Title = "Height Segments",
            TabOrder = 6,
            Default = 4,
            Min = 1,
            Inc = 1)]
        [DialogDefaultable]
        public int ZSegments
        {
            get => GetValue<int>("ZSegments");
            set => SetValue("ZSegments", value);
        }

        [AngleParam(
            unit: AngleUnits.Degrees,
            TabOrder = 7,
            Title = "Start Angle",
            Default = 0.0,
            Min = 0.0,
            Max = 360.0,
            Inc = 3.0)]
        [DialogDefaultable]
        public Angle StartAngle
        {
            get => GetValue<Angle>("StartAngle");
            set => SetValue("StartAngle", value);
        }

        [AngleParam(
            unit: AngleUnits.Degrees,
            TabOrder = 8,
            Title = "End Angle",
            Default = 360.0,
            Min = 0.0,
            Max = 360.0,
            Inc = 3.0)]
        [DialogDefaultable]
        public Angle EndAngle
        {
            get => GetValue<Angle>("EndAngle");
            set => SetValue("EndAngle", value);
        }

        /// <summary>
        /// Decides how ZPosition is read in ExecuteInternal: CenterOfBottom puts the origin at
        /// ZPosition, and CenterOfPrimitive puts it half the height lower.
        /// </summary>
        [Param(
            Title = "Relative Position",
            Default = IwRelativePrimitivePosition.CenterOfBottom)]
        [DialogDefaultable]
        public IwRelativePrimitivePosition RelativePosition
        {
            get => GetValue<IwRelativePrimitivePosition>("RelativePosition");
            set => SetValue("RelativePosition", value);
        }

        [DistanceParam(
            unit: DistanceUnits.Centimeters,
            TabOrder = 9,
            Title = "X Position",
            Default = 100,
            Inc = 1f)]
        [DialogDefaultable]
        public Distance XPosition
        {
            get => GetValue<Distance>("XPosition");
            set
            {
                var val = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("XPosition", val);
            }
        }

        [DistanceParam(
            unit: DistanceUnits.Centimeters,
            TabOrder = 10,
            Title = "Y Position",
            Default = 100,
            Inc = 1f)]
        [DialogDefaultable]
        public Distance YPosition
        {
            get => GetValue<Distance>("YPosition");
            set
            {
                var val = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("YPosition", val);
            }
        }

        [DistanceParam(
            unit: DistanceUnits.Centimeters,
            TabOrder = 11,
            Title = "Z Position",
            Default = 100,
            Inc = 1f)]
        [DialogDefaultable]
        public Distance ZPosition
        {
            get => GetValue<Distance>("ZPosition");
            set
            {
                var val = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("ZPosition", val);
            }
        }

        /// <summary>
        /// Frame that the locally computed origin is transformed by, so the X, Y and Z positions
        /// are taken in this frame.
        /// </summary>
        [field: PersistedField(1)] public IwAxis2Placement Placement { get; set; }

        public CreateConeCmd(SubDExecutive executive) : base(executive)
        {
        }

        public override string GetTypeName() => "Sub-D Cone";

        public override Uri GetURI() => new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_CreateCone_32.png");

        /// <summary>
        /// The IsDisposed guard makes a second call do nothing, and the kept operation is released
        /// only on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing && m_createConeOperation != null) m_createConeOperation.Dispose();
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //
            //  Create a control mesh if we don't have one.
            //
            SubDExec.GeometryModifiedDuringEdit = true;
            // Snapshot of the faces before the cone is added, used below to pick out the new ones;
            // it stays null when a mesh is created here, and then every face counts as new.
            IwTArray<IwPolyFace> existingPolyFaces = null;
            if (SubDExec.ControlMesh == null)
            {
                var controlMesh = new IwPolyBrep(1e-12);
                controlMesh.IDMappersGenerateUniqueIDs();
                SubDExec.ControlMesh = controlMesh;
            }
            else
            {
                existingPolyFaces = SubDExec.ControlMesh.GetPolyFaces();
            }

            // Fallback placement, kept only if RelativePosition matches neither case below.
            var tempCommandPlacement = new IwAxis2Placement(false);
            if (RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
            {
                // Example: X=100, Y=100, Z=100, height 100 gives origin (100, 100, 50), half the
                // height below ZPosition.
                var tempCommandOrigin = new IwVector3d(
                    XPosition.DistanceInUnits,
                    YPosition.DistanceInUnits,
                    ZPosition.DistanceInUnits - 0.5 * ZHeight.DistanceInUnits);
                tempCommandPlacement = new IwAxis2Placement(tempCommandOrigin);
            }

            if (RelativePosition == IwRelativePrimitivePosition.CenterOfBottom)
            {
                var tempCommandOrigin = new IwVector3d(
                    XPosition.DistanceInUnits,
                    YPosition.DistanceInUnits,
                    ZPosition.DistanceInUnits);
                tempCommandPlacement = new IwAxis2Placement(tempCommandOrigin);
            }

            IwAxis2Placement transformedCommandPlacement = tempCommandPlacement.TransformAxis2Placement(Placement);

            // Each execute rebuilds the operation from the current values, so the previous one is
            // released first.
            m_createConeOperation?.Dispose();
            m_createConeOperation = new IwCreateConePMO(
                TopRadius.InUniversal(),
                BottomRadius.InUniversal(),
                ZHeight.InUniversal(),
                NumSides,
                ConcentricSegments,
                ZSegments,
                StartAngle.InDegrees(),
                EndAngle.InDegrees(),
                transformedCommandPlacement);

            // This check comes after the operation is built, so an invalid call still replaces
            // m_createConeOperation but adds nothing, and the old preview is kept; a negative
            // height passes.
            if (TopRadius.InUniversal() < 1e-12 ||
                BottomRadius.InUniversal() < 1e-12 ||
                ZHeight.InUniversal() == 0.0)
                // invalid parameters
                return new GeomCommandExecutionResult(GeomOperationTypes.None);

            if (TempPolyBrep != null)
            {
                TempPolyBrep.Dispose();
                TempPolyBrep = null;
            }

            if (InteractiveCreation)
            {
                // The preview uses tolerance 1e-06, not the 1e-12 of a new control mesh, and
                // returns None so nothing is recorded as a mesh change.
                TempPolyBrep = new IwPolyBrep(1e-06);
                m_createConeOperation.ExecuteCommand(TempPolyBrep);

                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }

            m_createConeOperation.ExecuteCommand(SubDExec.ControlMesh);

            //
            //  Update the new selection.
            //
            IwTArray<IwPolyFace> newPolyFaces = null;
            if (existingPolyFaces == null)
            {
                newPolyFaces = SubDExec.ControlMesh.GetPolyFaces();
            }
            else
            {
                // Example: if the mesh held faces A and B and now holds A, B and C1 to Cn, only C1
                // to Cn are kept as new faces.
                var hashSet = existingPolyFaces.CreateHashSet();
                var remainingPolyFaces = SubDExec.ControlMesh.GetPolyFaces();

                newPolyFaces = new IwTArray<IwPolyFace>();
                foreach (var face in remainingPolyFaces)
                {
                    var containsOriginalPolyFace = hashSet.Contains(face);
                    if (!containsOriginalPolyFace) newPolyFaces.Add(face);
                }
            }

            // Reports a topology change and selects the cone's faces by UniqueId.
            var result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
            var polyFaceSelection = new PolyFaceSelection(SubDExec);
            foreach (var polyFace in newPolyFaces) polyFaceSelection.Add(polyFace.UniqueId);

            result.NewSelection = polyFaceSelection;
            return result;
        }

        /// <summary>
        /// Reverses the kept operation on the control mesh and drops it; the null-forgiving access
        /// expects an earlier execute to have built one.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_createConeOperation!.Undo(SubDExec.ControlMesh);
            m_createConeOperation = null;
            return GeomOperationTypes.Topology;
        }
    }
}
