/*
 * Configures the shared face extrude/bevel/inset command as an inset. It adds an InsetDistance
 * parameter, routes the inherited ExtrudeDistance to that same stored value, sets the movement
 * type to Inset, and supplies a clone and a label. Because both properties use the "InsetDistance"
 * key, reading or writing either one reads or changes the other.
 */
using Teltazo.VPGAGraphManager;
using System;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class FaceInsetCmd : FaceExtrudeBevelInsetCommon
    {
        [DistanceParam(DistanceUnits.MilliMeters, Title = "Inset Distance", Default = 10.0, Inc = 1.0), DialogDefaultable]
        public virtual Distance InsetDistance
        {
            get
            {
                return GetValue<Distance>("InsetDistance");
            }

            set
            {
                SetValue("InsetDistance", value);
            }
        }

        /// <summary>
        /// This override carries no Param attribute and uses the InsetDistance key. Any caller that
        /// reads or writes ExtrudeDistance therefore gets or sets the inset distance.
        /// </summary>
        public override Distance ExtrudeDistance // hide this property
        {
            get
            {
                return GetValue<Distance>("InsetDistance");
            }

            set
            {
                SetValue("InsetDistance", value);
            }
        }

        /// <summary>
        /// Defaults to a multiplier, as in the extrude command.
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
        /// The dialog minimum of 1 section is metadata only; the setter stores whatever it is
        /// given.
        /// </summary>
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

        public FaceInsetCmd(SubDExecutive executive) : base(executive)
        {
            // Set after the base constructor runs, which replaces the base class's movement type.
            m_movementType = IwMovementType.Inset;
            InsetDistance.Set(DistanceUnits.MilliMeters, 10.0);
        }

        /// <summary>
        /// Copying InsetDistance also restores ExtrudeDistance, since both share one key. Scale,
        /// normal computation and rotation are not copied.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new FaceInsetCmd(SubDExec)
            {
                GroupingType=GroupingType,
                NumberSections = NumberSections,
                MagnitudeType = MagnitudeType,
                InsetDistance = InsetDistance
            };
        }

        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.Inset;
        }

    }
}
