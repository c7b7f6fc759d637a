/*
 * Defines a torus primitive command whose radii, sweep angles, offset and flags are stored by name
 * through GetValue and SetValue and exposed to a dialog through the parameter attributes.
 * GetPrimitiveBrep builds the torus at a separate placement and then transforms it in order. It
 * shifts the torus by the negated vector from GetLocalSpeceDeltaVector, optionally turns it half a
 * turn about X, rotates it onto the axes of GetPrimitivePlacementAfterPositioning, and translates
 * it to GetOrigin(). Both positioning methods branch on RelativePosition, and the two methods move
 * along Z by the minor radius or along X by the major radius.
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
    [Serializable, PersistedContract("psiw.commandmodes.createbreptoruscmd", 1)]
    public class CreateBrepTorusCmd : AbstractPrimitiveCmd
    {
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 1, Title = "Minor Radius",
         Default = 25.0d, Inc = 1.0d)]
        [DialogDefaultable]
        public Distance MinorRadius
        {
            get
            {
                return GetValue<Distance>(nameof(MinorRadius));
            }
            set
            {
                // The assigned value passes through IwMath.SnapAndTruncate and is stored as a new
                // Distance, so the value read back may differ from the one assigned; MajorRadius
                // and OffsetDistance are handled the same way.
                double distance = IwMath.SnapAndTruncate(value.DistanceInUnits);
                SetValue(nameof(MinorRadius), new Distance(distance));
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 2, Title = "Major Radius",
         Default = 50.0d, Inc = 1.0d)]
        [DialogDefaultable]
        public Distance MajorRadius
        {
            get
            {
                return GetValue<Distance>(nameof(MajorRadius));
            }
            set
            {
                double distance = IwMath.SnapAndTruncate(value.DistanceInUnits);
                SetValue(nameof(MajorRadius), new Distance(distance));
            }
        }

        [AngleParam(AngleUnits.Degrees, TabOrder = 3, Title = "Start Angle", Default = 0.0d,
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

        [AngleParam(AngleUnits.Degrees, TabOrder = 4, Title = "End Angle", Default = 360.0d,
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

        /// <summary>
        /// The minor sweep is limited to 0 to 360 degrees, while the major sweep above allows -360
        /// to 360.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, TabOrder = 5, Title = "Minor Start Angle", Default = 0.0d,
         Min = 0.0d, Max = 360.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public Angle MinorStartAngleDegrees
        {
            get
            {
                return GetValue<Angle>(nameof(MinorStartAngleDegrees));
            }
            set
            {
                SetValue(nameof(MinorStartAngleDegrees), value);
            }
        }

        [AngleParam(AngleUnits.Degrees, TabOrder = 6, Title = "Minor End Angle", Default = 360.0d,
         Min = 0.0d, Max = 360.0d, Inc = 5.0d)]
        [DialogDefaultable]
        public Angle MinorEndAngleDegrees
        {
            get
            {
                return GetValue<Angle>(nameof(MinorEndAngleDegrees));
            }
            set
            {
                SetValue(nameof(MinorEndAngleDegrees), value);
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 7, Title = "Offset Distance",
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
                // SetValue is skipped when the value is unchanged; FlipDirection and
                // ReverseOrientation below follow the same rule.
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
        /// Unlike the sphere command, the default here is CenterOfMiddle, so a new torus is shifted
        /// by the minor radius unless this is changed.
        /// </summary>
        [Param(Title = "Relative Position", Default = IwRelativeTorusPosition.CenterOfMiddle)]
        [DialogDefaultable]
        public IwRelativeTorusPosition RelativePosition
        {
            get
            {
                return GetValue<IwRelativeTorusPosition>(nameof(RelativePosition));
            }
            set
            {
                SetValue(nameof(RelativePosition), value);
            }
        }

        public static string GetToolTip()
        {
            return "Create a toroidal Brep";
        }

        public static string GetCommandName()
        {
            return "Torus";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Torus_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Torus_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public CreateBrepTorusCmd(GraphNode parent) : base(parent)
        {
            IsCollapsedInTree = true;
        }

        /// <summary>
        /// Moves the base placement's origin according to RelativePosition. With minor radius 25
        /// and major radius 50, CenterOfMiddle adds 25 along Z, CenterOfTop subtracts 25 along Z,
        /// and CenterOfStartFace subtracts 50 along the X axis. CenterOfBottom has no case and
        /// falls to the default, so the origin is left unchanged.
        /// </summary>
        public override IwAxis2Placement GetPrimitivePlacementAfterPositioning()
        {
            IwAxis2Placement ret = base.GetPrimitivePlacement();
            switch (RelativePosition)
            {
                case IwRelativeTorusPosition.CenterOfMiddle:
                    ret.Origin += MinorRadius.DistanceInUnits * ret.ZAxis;
                    break;
                case IwRelativeTorusPosition.CenterOfTop:
                    ret.Origin -= MinorRadius.DistanceInUnits * ret.ZAxis;
                    break;
                case IwRelativeTorusPosition.CenterOfStartFace:
                    ret.Origin -= MajorRadius.DistanceInUnits * ret.XAxis;
                    break;
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Gives the local-space shift for each RelativePosition, with signs opposite to the origin
        /// moves above for the Z cases. With minor 25, CenterOfMiddle returns (0,0,-25) and
        /// CenterOfTop (0,0,25), and CenterOfBottom or any other value returns zero.
        /// </summary>
        public IwVector3d GetLocalSpeceDeltaVector()
        {
            switch (RelativePosition)
            {
                case IwRelativeTorusPosition.CenterOfMiddle:
                    return -MinorRadius.DistanceInUnits * IwVector3d.UnitZ;
                case IwRelativeTorusPosition.CenterOfTop:
                    return MinorRadius.DistanceInUnits * IwVector3d.UnitZ;
                case IwRelativeTorusPosition.CenterOfBottom:
                    return IwVector3d.Zero;
                case IwRelativeTorusPosition.CenterOfStartFace:
                    // XYZ moves along X by the major radius here, matching the placement above.
                    return MajorRadius.DistanceInUnits * IwVector3d.UnitX;
                default:
                    return IwVector3d.Zero;
            }
        }

        public override IwBrep GetPrimitiveBrep()
        {
            IwBrep resultBrep = new IwBrep();
            // The brep is tagged with this command's UniqueGUID, which IwPrimitiveCreation also
            // receives.
            IwTagAttribute tagAttribute = new IwTagAttribute(40, UniqueGUID, 0);
            resultBrep.AddAttribute(tagAttribute);
            IwPrimitiveCreation primitiveCreation = new IwPrimitiveCreation(resultBrep.InfiniteRegion, UniqueGUID);
            // Only this placement's X and Y axes are used below; its moved origin does not affect
            // the brep.
            IwAxis2Placement placement = GetPrimitivePlacementAfterPositioning();

            // The major radius is passed as width and the minor radius as height, in that order,
            // as the first two arguments of CreateTorus.
            double width = MajorRadius.DistanceInUnits;
            double height = MinorRadius.DistanceInUnits;
            double startAngle = StartAngleDegrees.AngleInUnits;
            double endAngle = EndAngleDegrees.AngleInUnits;
            double minorStartAngle = MinorStartAngleDegrees.AngleInUnits;
            double minorEndAngle = MinorEndAngleDegrees.AngleInUnits;
            // The torus is built at this separate placement, and all positioning happens afterward
            // through transforms of resultBrep.
            IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
            // The last argument is the negation of CapEnds, so with CapEnds at its default of true
            // the call receives false.
            primitiveCreation.CreateTorus(width, height, startAngle, endAngle, minorStartAngle,
             minorEndAngle, ReverseOrientation, OffsetDistance.DistanceInUnits, axis2Placement, !CapEnds);
            // Translating by the negated delta moves the torus: with minor 25 and major 50,
            // CenterOfMiddle shifts it +25 in Z, CenterOfTop -25 in Z, CenterOfStartFace -50 in X,
            // and CenterOfBottom not at all. This happens before the flip, so the flip also
            // mirrors that shift.
            IwAxis2Placement offsetPlacement = new IwAxis2Placement(-GetLocalSpeceDeltaVector());
            resultBrep.Transform(offsetPlacement);
            if (FlipDirection)
            {
                IwAxis2Placement rotationPlacement = new IwAxis2Placement(false);
                // A half turn about X reverses the local Y and Z directions about the local
                // origin, before the torus is oriented in the world.
                rotationPlacement.RotateAboutAxisDegrees(180.0d, IwVector3d.UnitX);
                resultBrep.Transform(rotationPlacement);
            }
            // With a zero origin this transform only rotates the torus onto the placement's X and
            // Y axes and leaves positioning to the next step.
            IwAxis2Placement projectedPlacement = new IwAxis2Placement(IwVector3d.Zero, placement.XAxis,
             placement.YAxis);
            resultBrep.Transform(projectedPlacement);
            // The final translation places the torus at GetOrigin(), after every rotation has been
            // applied.
            IwAxis2Placement originPlacement = new IwAxis2Placement(GetOrigin());
            resultBrep.Transform(originPlacement);
            return resultBrep;
        }
    }
}
