/*
 * Defines the bevel variant of the shared face extrude, bevel and inset command. Its constructor
 * sets the movement type to Bevel. It exposes offset distance, extrude distance, section count,
 * face grouping and vertex-normal computation as persisted, dialog-editable parameters. Each
 * parameter reads and writes the command's value store by property name, so the base class's
 * execute and in-place update see these values instead of the base's fixed defaults. The static
 * name, tooltip and icon accessors give the command's display identity without needing an
 * instance.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.facebevelcmd", 1)]
    public class FaceBevelCmd : FaceExtrudeBevelInsetCommon
    {
        #region Accessors

        /// <summary>
        /// Offset is capped at 49.9999 and defaults to 10. The base command divides it by the
        /// section count, so 10 over 2 sections offsets 5 per step.
        /// </summary>
        [DistanceParam(DistanceUnits.Universal,
            Title = "Offset Distance",
            Default = 10,
            Max = 49.9999,
            Inc = 1.0)]
        [DialogDefaultable]
        public override Distance OffsetDistance
        {
            get => GetValue<Distance>(nameof(OffsetDistance));
            set => SetValue(nameof(OffsetDistance), value);
        }

        /// <summary>
        /// Defaults to zero, so a fresh bevel moves by offset alone. If the offset is also zero,
        /// the base command substitutes a distance derived from the mesh bounding box.
        /// </summary>
        [DistanceParam(DistanceUnits.Universal,
            Title = "Extrude Distance",
            Default = 0.0,
            Inc = 1.0)]
        [DialogDefaultable]
        public override Distance ExtrudeDistance
        {
            get => GetValue<Distance>(nameof(ExtrudeDistance));
            set => SetValue(nameof(ExtrudeDistance), value);
        }

        /// <summary>
        /// The minimum of 1 matches the base command's clamp. Changing this value, the grouping or
        /// the normal computation sets the base's flag that forces a full re-execute instead of an
        /// in-place update.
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
            return "Offset Loop";
        }

        public static string GetToolTip()
        {
            return "Bevel current selection. [SubD command: requires one or more selected edges, faces or vertices]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_OffsetLoop_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_OffsetLoop_32.png");
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }
        #endregion

        #region Constructors

        public FaceBevelCmd(SubDExecutive executive) : base(executive)
        {
            // The base passes this movement type both to the modeling operation and to the
            // in-place movement description, which is what separates bevel from the other
            // variants.
            this.m_movementType = IwMovementType.Bevel;
        }
        #endregion

        public override string GetName() => "Inset";
    }
}
