/*
 * Defines the bevel variant of the shared face extrude/bevel/inset command. It re-declares the
 * shared parameters with bevel-specific dialog metadata and defaults, sets the movement type to
 * Bevel, and can clone itself. Every property reads and writes a named value through
 * GetValue/SetValue, so the string key, not a backing field, is what Copy and the dialog work
 * with. The geometry work is inherited from FaceExtrudeBevelInsetCommon.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class FaceBevelCmd : FaceExtrudeBevelInsetCommon
    {
        /// <summary>
        /// Defaults to 0 mm here, while the extrude command defaults to 100 mm.
        /// </summary>
        [DistanceParam(DistanceUnits.MilliMeters, Title = "Extrude Distance", Default = 0.0, Inc = 1.0), DialogDefaultable]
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
        /// The dialog caps this at 49.9999 mm with a 10 mm default. The cap is attribute metadata
        /// only, because the setter stores any value unchecked.
        /// </summary>
        [DistanceParam(DistanceUnits.MilliMeters, Title = "Bevel Distance", Default = 10.0, Max = 49.9999, Inc = 1.0), DialogDefaultable]
        public override Distance BevelDistance
        {
            get
            {
                return GetValue<Distance>("BevelDistance");
            }

            set
            {
                SetValue("BevelDistance", value);
            }
        }

        /// <summary>
        /// Defaults to an absolute distance, whereas the extrude and inset commands default to a
        /// multiplier.
        /// </summary>
        [Param(Title = "Magnitude Type", Default = IwMagnitudeType.MagnitudeDistance), DialogDefaultable]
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

        [Param(Title = "Number of sections", Default = 1, Min = 1, Inc = 1.0), DialogDefaultable]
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
        /// Runs after the base constructor, so Bevel replaces whatever movement type the base class
        /// set.
        /// </summary>
        public FaceBevelCmd(SubDExecutive executive) : base(executive)
        {
            m_movementType = IwMovementType.Bevel;
        }

        /// <summary>
        /// Copies the parameters declared here plus the inherited ScaleFactor. RotationAngle is not
        /// carried over to the clone.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new FaceBevelCmd(SubDExec)
            {
                ScaleFactor = ScaleFactor,
                GroupingType = GroupingType,
                NormalComputationType = NormalComputationType,
                MagnitudeType = MagnitudeType,
                ExtrudeDistance = ExtrudeDistance,
                BevelDistance = BevelDistance,
                NumberSections = NumberSections
            };
        }

        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.Inset;
        }
    }
}
