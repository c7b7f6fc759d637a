/*
 * Inset variant of the shared face command; it sets the movement type to Inset and exposes inset
 * distance, section count and face grouping. ExtrudeDistance reads and writes the same stored
 * value as InsetDistance. As a result, the base command's per-section split, sentinel handling and
 * in-place update all use the inset amount.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.faceinsetcmd", 1)]
    public class FaceInsetCmd : FaceExtrudeBevelInsetCommon
    {
        [DistanceParam(DistanceUnits.Universal,
            Title = "Inset Distance",
            Default = 10.0,
            Inc = 1.0)]
        [DialogDefaultable]
        public virtual Distance InsetDistance
        {
            get => GetValue<Distance>(nameof(InsetDistance));
            set => SetValue(nameof(InsetDistance), value);
        }

        /// <summary>
        /// Carries no parameter attribute, so only InsetDistance is shown as a setting while both
        /// names share one stored value.
        /// </summary>
        public override Distance ExtrudeDistance
        {
            get => GetValue<Distance>(nameof(InsetDistance));
            set => SetValue(nameof(InsetDistance), value);
        }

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

        [Param(Title = "Face Grouping:",
            Default = IwPolyFaceGroupingType.EdgeGrouping)]
        [DialogDefaultable]
        public override IwPolyFaceGroupingType GroupingType
        {
            get => GetValue<IwPolyFaceGroupingType>(nameof(GroupingType));
            set => SetValue(nameof(GroupingType), value);
        }

        /// <summary>
        /// Rotation, scale, offset and normal computation stay at the base defaults: 0 degrees, 1,
        /// 0 and AreaWeighted.
        /// </summary>
        public FaceInsetCmd(SubDExecutive executive) : base(executive)
        {
            this.m_movementType = IwMovementType.Inset;
            InsetDistance.Set(DistanceUnits.Universal, 10);
        }

        public override string GetTypeName()
        {
            return "Face Inset";
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
        }

        public override string GetName() => "Inset";

    }
}
