/*
 * Defines a sphere primitive command whose parameters are stored by name through GetValue and
 * SetValue and shown in a dialog through the parameter attributes. GetPrimitiveBrep reads those
 * values and builds the sphere at a separate placement. It then moves the sphere in four steps: a
 * shift along local Z chosen by RelativePosition, an optional half turn about X, a rotation onto
 * the axes from GetPrimitivePlacementAfterPositioning, and a translation to GetOrigin().
 * GetPrimitivePlacementAfterPositioning and GetLocalSpeceDeltaVector both branch on
 * RelativePosition, with opposite signs for the top and middle cases.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SubCommands;
using System;
using System.Text.Json;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// The contract string and version number are the identity this command type is persisted
    /// under.
    /// </summary>
    [Serializable, PersistedContract("psiw.commandmodes.createbrepspherecmd", 1)]
    public class CreateBrepSphereCmd : AbstractPrimitiveCmd
    {
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 1, Title = "Sphere Radius",
         Default = 50.0d, Inc = 1.0d)]
        [DialogDefaultable]
        public Distance SphereRadius
        {
            get
            {
                return GetValue<Distance>(nameof(SphereRadius));
            }
            set
            {
                // The assigned value goes through IwMath.SnapAndTruncate and is stored as a new
                // Distance built from the result, so reading SphereRadius back may not return
                // exactly what was assigned.
                double distance = IwMath.SnapAndTruncate(value.DistanceInUnits);
                SetValue(nameof(SphereRadius), new Distance(distance));
            }
        }

        [AngleParam(AngleUnits.Degrees, TabOrder = 2, Title = "Start Angle", Default = 0.0d,
         Min = -360.0d, Max = 360.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public Angle StartAngleDegrees
        {
            get
            {
                return GetValue<Angle>(nameof(StartAngleDegrees));
            }
            set
            {
                SetValue(nameof(StartAngleDegrees), value);
            }
        }

        [AngleParam(AngleUnits.Degrees, TabOrder = 3, Title = "End Angle", Default = 360.0d,
         Min = -360.0d, Max = 360.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public Angle EndAngleDegrees
        {
            get
            {
                return GetValue<Angle>(nameof(EndAngleDegrees));
            }
            set
            {
                SetValue(nameof(EndAngleDegrees), value);
            }
        }

        [AngleParam(AngleUnits.Degrees, TabOrder = 4, Title = "Top Angle", Default = 0.0d,
         Min = 0.0d, Max = 180.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public Angle TopAngle
        {
            get
            {
                return GetValue<Angle>(nameof(TopAngle));
            }
            set
            {
                SetValue(nameof(TopAngle), value);
            }
        }

        [AngleParam(AngleUnits.Degrees, TabOrder = 5, Title = "Bottom Angle", Default = 0.0d,
         Min = 0.0d, Max = 180.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public Angle BottomAngle
        {
            get
            {
                return GetValue<Angle>(nameof(BottomAngle));
            }
            set
            {
                SetValue(nameof(BottomAngle), value);
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 6, Title = "Offset Distance",
         Default = 0.0d, Inc = 1.0d)]
        [DialogDefaultable]
        public Distance OffsetDistance
        {
            get
            {
                return GetValue<Distance>(nameof(OffsetDistance));
            }
            set
            {
                // Snapped the same way as SphereRadius before it is stored.
                double distance = IwMath.SnapAndTruncate(value.DistanceInUnits);
                SetValue(nameof(OffsetDistance), new Distance(distance));
            }
        }

        [Param(Title = "Cap Ends (E)", Default = true)]
        [DialogDefaultable]
        public bool CapEnds
        {
            get
            {
                return GetValue<bool>(nameof(CapEnds));
            }
            set
            {
                // SetValue runs only when the value differs from the stored one, so assigning the
                // current value again makes no call; FlipDirection and ReverseOrientation below
                // follow the same rule.
                if (CapEnds != value)
                {
                    SetValue(nameof(CapEnds), value);
                }
            }
        }

        [Param(Title = "Flip Direction (F)", Default = false)]
        [DialogDefaultable]
        public bool FlipDirection
        {
            get
            {
                return GetValue<bool>(nameof(FlipDirection));
            }
            set
            {
                if (FlipDirection != value)
                {
                    SetValue(nameof(FlipDirection), value);
                }
            }
        }

        [Param(Title = "Reverse Orientation (R)", Default = false)]
        [DialogDefaultable]
        public bool ReverseOrientation
        {
            get
            {
                return GetValue<bool>(nameof(ReverseOrientation));
            }
            set
            {
                if (ReverseOrientation != value)
                {
                    SetValue(nameof(ReverseOrientation), value);
                }
            }
        }

        /// <summary>
        /// This choice drives both GetPrimitivePlacementAfterPositioning and
        /// GetLocalSpeceDeltaVector.
        /// </summary>
        [Param(Title = "Relative Position", Default = IwRelativeConicPosition.CenterOfTop)]
        [DialogDefaultable]
        public IwRelativeConicPosition RelativePosition
        {
            get
            {
                return GetValue<IwRelativeConicPosition>(nameof(RelativePosition));
            }
            set
            {
                SetValue(nameof(RelativePosition), value);
            }
        }

        public static string GetToolTip()
        {
            return "Create a spherical Brep";
        }

        public static string GetCommandName()
        {
            return "Sphere";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Sphere_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Sphere_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public CreateBrepSphereCmd(GraphNode parent) : base(parent)
        {
            IsCollapsedInTree = true;
        }

        /// <summary>
        /// Starts from the base placement and moves its origin along that placement's Z axis by the
        /// radius. With radius 50, CenterOfTop adds 50 along Z, CenterOfMiddle subtracts 50, and
        /// CenterOfBottom or any other value leaves the origin unchanged.
        /// </summary>
        public override IwAxis2Placement GetPrimitivePlacementAfterPositioning()
        {
            IwAxis2Placement ret = base.GetPrimitivePlacement();
            switch (RelativePosition)
            {
                case IwRelativeConicPosition.CenterOfTop:
                    ret.Origin += SphereRadius.DistanceInUnits * ret.ZAxis;
                    break;
                case IwRelativeConicPosition.CenterOfMiddle:
                    ret.Origin -= SphereRadius.DistanceInUnits * ret.ZAxis;
                    break;
                case IwRelativeConicPosition.CenterOfBottom:
                    break;
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Expresses the same shift as a local-space vector along UnitZ, with signs opposite to
        /// those applied to the origin above. Radius 50 gives (0,0,-50) for CenterOfTop, (0,0,50)
        /// for CenterOfMiddle and zero otherwise; GetPrimitiveBrep negates it before translating.
        /// </summary>
        public IwVector3d GetLocalSpeceDeltaVector()
        {
            switch (RelativePosition)
            {
                case IwRelativeConicPosition.CenterOfTop:
                    return -SphereRadius.DistanceInUnits * IwVector3d.UnitZ;
                case IwRelativeConicPosition.CenterOfMiddle:
                    return SphereRadius.DistanceInUnits * IwVector3d.UnitZ;
                case IwRelativeConicPosition.CenterOfBottom:
                    return IwVector3d.Zero;
                default:
                    return IwVector3d.Zero;
            }
        }

        public override IwBrep GetPrimitiveBrep()
        {
            IwBrep resultBrep = new IwBrep();
            // The brep is tagged with this command's UniqueGUID, the same id that
            // IwPrimitiveCreation receives below.
            IwTagAttribute tagAttribute = new IwTagAttribute(40, UniqueGUID, 0);
            resultBrep.AddAttribute(tagAttribute);
            IwPrimitiveCreation primitiveCreation = new IwPrimitiveCreation(resultBrep.InfiniteRegion, UniqueGUID);
            // Only the X and Y axes of this placement are used below; its shifted origin does not
            // reach the brep.
            IwAxis2Placement placement = GetPrimitivePlacementAfterPositioning();

            double radius = SphereRadius.DistanceInUnits;
            double startAngle = StartAngleDegrees.AngleInUnits;
            double endAngle = EndAngleDegrees.AngleInUnits;
            double topAngle = TopAngle.AngleInUnits;
            double bottomAngle = BottomAngle.AngleInUnits;
            // The sphere is created at this separate placement, not the positioned one; every
            // positioning step is applied afterward as a transform of resultBrep.
            IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
            primitiveCreation.CreateSphere(radius, startAngle, endAngle, topAngle,
            bottomAngle, ReverseOrientation, OffsetDistance.DistanceInUnits, axis2Placement, CapEnds);
            // Translating by the negated delta shifts the sphere along local Z: with radius 50,
            // CenterOfTop moves it +50, CenterOfMiddle moves it -50, and CenterOfBottom leaves it
            // in place. This runs before the flip, so a flipped CenterOfTop sphere ends up at -50
            // instead.
            IwAxis2Placement offsetPlacement = new IwAxis2Placement(-GetLocalSpeceDeltaVector());
            resultBrep.Transform(offsetPlacement);
            if (FlipDirection)
            {
                IwAxis2Placement rotationPlacement = new IwAxis2Placement(false);
                // A half turn about X reverses the local Z direction, and it is applied about the
                // local origin before the axes are rotated into place.
                rotationPlacement.RotateAboutAxisDegrees(180.0d, IwVector3d.UnitX);
                resultBrep.Transform(rotationPlacement);
            }
            // With a zero origin this step changes only orientation, onto the placement's X and Y
            // axes, and leaves the position to the translation that follows.
            IwAxis2Placement projectedPlacement = new IwAxis2Placement(IwVector3d.Zero, placement.XAxis,
             placement.YAxis);
            resultBrep.Transform(projectedPlacement);
            // The last step moves the result to GetOrigin(), applied after every rotation.
            IwAxis2Placement originPlacement = new IwAxis2Placement(GetOrigin());
            resultBrep.Transform(originPlacement);
            return resultBrep;
        }
    }
}
