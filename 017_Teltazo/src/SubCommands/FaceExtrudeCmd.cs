/*
 * Extrude variant of the shared face command; it leaves the movement type at its enum default. It
 * exposes extrude distance, section count, rotation angle, scale factor, face grouping and normal
 * computation as persisted dialog parameters. The distance, angle and scale setters pass the
 * incoming number through IwMath.SnapAndTruncate before storing it, so the value read back can
 * differ from the one assigned. The base command reads these properties when executing or updating
 * in place, and divides distance, angle and scale by the section count.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.faceextrudecmd", 1)]
    public class FaceExtrudeCmd : FaceExtrudeBevelInsetCommon
    {
        public FaceExtrudeCmd(SubDExecutive executive) : base(executive) { }

        #region Accessors
        /// <summary>
        /// Default 100 in one section extrudes 100 at once, or 25 per step with four sections.
        /// </summary>
        [DistanceParam(DistanceUnits.Universal,
            Title = "Extrude Distance",
            Default = 100.0,
            Inc = 1.0)]
        [DialogDefaultable]
        public override Distance ExtrudeDistance
        {
            get => GetValue<Distance>(nameof(ExtrudeDistance));
            set
            {
                var result = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(ExtrudeDistance), result);
            }
        }

        /// <summary>
        /// Any value above 1 makes the base refuse in-place updates, so each edit re-executes.
        /// </summary>
        [Param(Title = "Sections",
            Default = 1,
            Min = 1,
            Inc = 1)]
        [DialogDefaultable]
        public override int NumberSections
        {
            get => GetValue<int>(nameof(NumberSections));
            set => SetValue(nameof(NumberSections), value);
        }

        /// <summary>
        /// Bounds of plus or minus 360000 degrees allow many full turns. The base splits the angle
        /// evenly, so 90 over 3 sections turns 30 per step.
        /// </summary>
        [AngleParam(AngleUnits.Degrees,
            Title = "Rotation Angle",
            Default = 0.0,
            Min = -360000.0,
            Max = 360000.0,
            Inc = 3)]
        [DialogDefaultable]
        public override Angle RotationAngle
        {
            get => GetValue<Angle>(nameof(RotationAngle));
            set
            {
                var result = new Angle(AngleUnits.Degrees, IwMath.SnapAndTruncate(value.AngleInUnits));
                SetValue(nameof(RotationAngle), result);
            }
        }

        /// <summary>
        /// The minimum of 0.001 keeps the scale positive before the base divides it by the section
        /// count.
        /// </summary>
        [Param(Title = "Scale Factor",
            Default = 1.0,
            Min = 0.001,
            Inc = 0.1)]
        [DialogDefaultable]
        public override double ScaleFactor
        {
            get => GetValue<double>(nameof(ScaleFactor));
            set
            {
                var result = IwMath.SnapAndTruncate(value);
                SetValue(nameof(ScaleFactor), result);
            }
        }

        /// <summary>
        /// Changes to grouping or normal computation also force a re-execute through the base's
        /// property-change handler.
        /// </summary>
        [Param(Title = "Face Grouping:",
            Default = IwPolyFaceGroupingType.EdgeGrouping)]
        [DialogDefaultable]
        public override IwPolyFaceGroupingType GroupingType
        {
            get => GetValue<IwPolyFaceGroupingType>(nameof(GroupingType));
            set => SetValue(nameof(GroupingType), value);
        }

        [Param(Title = "Vertex Normal Computation:",
            Default = IwNormalComputationType.AreaWeighted)]
        [DialogDefaultable]
        public override IwNormalComputationType NormalComputationType
        {
            get => GetValue<IwNormalComputationType>(nameof(NormalComputationType));
            set => SetValue(nameof(NormalComputationType), value);
        }

        #endregion

        #region Properties

        public static string GetCommandName()
        {
            return "Extrude";
        }

        public static string GetToolTip()
        {
            return "Extrudes selected vertices, edges or faces. [SubD command: requires one or more selected vertices, edges or faces.]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extrude_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extrude_32.Dark.png");
        }

        public override string GetName() => "Extrude";

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }
        #endregion
    }
}
