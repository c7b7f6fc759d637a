/*
 * Configures the shared face extrude/bevel/inset command for plain extrusion. It re-declares the
 * shared parameters with extrusion defaults, exposes rotation and scale in the dialog, and
 * supplies a clone and a display label. Each property is a thin wrapper over GetValue/SetValue,
 * keyed by the property's own name, so the dialog and Copy both work from the same stored values.
 * Unlike the bevel and inset commands, the constructor leaves the movement type as the base class
 * sets it, and the geometry work stays in FaceExtrudeBevelInsetCommon.
 */
using Teltazo.VPGAGraphManager;
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Topology;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class FaceExtrudeCmd : FaceExtrudeBevelInsetCommon
    {
        public FaceExtrudeCmd (SubDExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Defaults to 100 mm, while the bevel command defaults to 0 mm.
        /// </summary>
        [DistanceParam(DistanceUnits.MilliMeters, Title = "Extrude Distance", Default = 100.0, Inc = 1.0), DialogDefaultable]
        public override Distance ExtrudeDistance
        {
            get
            {
                return GetValue<Distance>("ExtrudeDistance");
            }

            set
            {
                SetValue("ExtrudeDistance", value);
            }
        }

        /// <summary>
        /// Defaults to a multiplier rather than the absolute distance that the bevel command uses.
        /// </summary>
        [Param(Title = "Magnitude Type", Default = IwMagnitudeType.MagnitudeMultiplier), DialogDefaultable]
        public override IwMagnitudeType MagnitudeType
        {
            get
            {
                return GetValue<IwMagnitudeType>("MagnitudeType");
            }

            set
            {
                SetValue("MagnitudeType", value);
            }
        }

        /// <summary>
        /// The dialog minimum of 1 section matches the bevel, hinge and inset commands. The setter
        /// itself does not enforce it.
        /// </summary>
        [Param(Title = "Number of sections", Default = 1, Min = 1, Inc = 1), DialogDefaultable]
        public override int NumberSections
        {
            get
            {
                return GetValue<int>("NumberSections");
            }

            set
            {
                SetValue("NumberSections", value);
            }
        }

        /// <summary>
        /// The dialog range of ±360000 degrees spans up to 1000 full turns either way, stepping by
        /// 3 degrees. The setter does not clamp the value.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Rotation angle", Default = 0.0, Min = -360000, Max = 360000, Inc = 3.0)]
        [DialogDefaultable]
        public override Angle RotationAngle
        {
            get
            {
                return GetValue<Angle>("RotationAngle");
            }

            set
            {
                SetValue("RotationAngle", value);
            }
        }

        /// <summary>
        /// The dialog minimum of 0.001 keeps it from offering a zero or negative scale. The setter
        /// does not enforce this.
        /// </summary>
        [Param(Title = "Scale Factor", Default = 1.0, Min = .001, Inc = .1), DialogDefaultable]
        public override double ScaleFactor
        {
            get
            {
                return GetValue<double>("ScaleFactor");
            }

            set
            {
                SetValue("ScaleFactor", value);
            }
        }

        /// <summary>
        /// Edge grouping is the default, as in the bevel and inset commands.
        /// </summary>
        [Param(Title = "Grouping Type", Default = IwPolyFaceGroupingType.EdgeGrouping), DialogDefaultable]
        public override IwPolyFaceGroupingType GroupingType
        {
            get
            {
                return GetValue<IwPolyFaceGroupingType>("GroupingType");
            }

            set
            {
                SetValue("GroupingType", value);
            }
        }

        /// <summary>
        /// Area-weighted normals are the default, the same as in the bevel command.
        /// </summary>
        [Param(Title = "Normal Computation", Default = IwNormalComputationType.AreaWeighted), DialogDefaultable]
        public override IwNormalComputationType NormalComputationType
        {
            get
            {
                return GetValue<IwNormalComputationType>("NormalComputationType");
            }

            set
            {
                SetValue("NormalComputationType", value);
            }
        }

        /// <summary>
        /// Copies scale, grouping, normal computation, rotation, distance, magnitude type and
        /// number of sections.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new FaceExtrudeCmd(SubDExec)
            {
                MagnitudeType = MagnitudeType,
                NumberSections = NumberSections,
                ScaleFactor = ScaleFactor,
                GroupingType = GroupingType,
                NormalComputationType = NormalComputationType,
                RotationAngle = RotationAngle,
                ExtrudeDistance = ExtrudeDistance,
            };
        }

        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.Extrude;
        }
    }
}
