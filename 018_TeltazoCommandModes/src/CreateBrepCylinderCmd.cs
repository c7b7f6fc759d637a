/*
 * Defines the cylinder primitive command, storing radius, height, angle span, offset and option
 * flags as keyed values with attributes that drive the dialog. The solid is made by CreateCone
 * with both radii set to Radius. It is then shifted so the RelativePosition point sits at the
 * local origin, optionally flipped, turned to the placement axes and translated to GetOrigin().
 * RelativePosition and Height set the offsets in both GetPrimitivePlacementAfterPositioning and
 * GetLocalSpeceDeltaVector, and the two must match.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;
namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.createbrepcylindercmd", 1)]
    public class CreateBrepCylinderCmd : AbstractPrimitiveCmd
    {
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 1, Title = "Radius", Default = 50, Inc = 1)]
        [DialogDefaultable]
        public Distance Radius
        {
            get { return GetValue<Distance>("Radius"); }
            // Each distance setter stores the result of IwMath.SnapAndTruncate rather than the raw
            // input.
            set { SetValue("Radius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 2, Title = "Height", Default = 100, Inc = 1)]
        [DialogDefaultable]
        public Distance Height
        {
            get { return GetValue<Distance>("Height"); }
            set { SetValue("Height", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        /// <summary>
        /// The angle limits here are -360..360, so the dialog accepts negative start or end angles.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, TabOrder = 3, Title = "Start Angle", Default = 0, Min = -360, Max = 360, Inc = 5)]
        [DialogDefaultable]
        public Angle StartAngleDegrees
        {
            get { return GetValue<Angle>("StartAngleDegrees"); }
            set { SetValue("StartAngleDegrees", value); }
        }
        [AngleParam(AngleUnits.Degrees, TabOrder = 4, Title = "End Angle", Default = 360, Min = -360, Max = 360, Inc = 5)]
        [DialogDefaultable]
        public Angle EndAngleDegrees
        {
            get { return GetValue<Angle>("EndAngleDegrees"); }
            set { SetValue("EndAngleDegrees", value); }
        }
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 5, Title = "Offset Distance", Default = 0, Inc = 1)]
        [DialogDefaultable]
        public Distance OffsetDistance
        {
            get { return GetValue<Distance>("OffsetDistance"); }
            set { SetValue("OffsetDistance", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [Param(Title = "Cap Ends (E)", Default = true)]
        [DialogDefaultable]
        public bool CapEnds
        {
            get { return GetValue<bool>("CapEnds"); }
            set
            {
                if (CapEnds != value)
                {
                    SetValue("CapEnds", value);
                }
            }
        }
        [Param(Title = "Flip Direction (F)", Default = false)]
        [DialogDefaultable]
        public bool FlipDirection
        {
            get { return GetValue<bool>("FlipDirection"); }
            set
            {
                // The guard means an unchanged flag is never written back through SetValue.
                if (FlipDirection != value)
                {
                    SetValue("FlipDirection", value);
                }
            }
        }
        [Param(Title = "Reverse Orientation (R)", Default = false)]
        [DialogDefaultable]
        public bool ReverseOrientation
        {
            get { return GetValue<bool>("ReverseOrientation"); }
            set
            {
                if (ReverseOrientation != value)
                {
                    SetValue("ReverseOrientation", value);
                }
            }
        }
        [Param(Title = "Relative Position", Default = IwRelativeConicPosition.CenterOfBottom)]
        [DialogDefaultable]
        public IwRelativeConicPosition RelativePosition
        {
            get { return GetValue<IwRelativeConicPosition>("RelativePosition"); }
            set { SetValue("RelativePosition", value); }
        }
        public static string GetToolTip()
        {
            return "Create a cylindrical Brep";
        }
        public static string GetCommandName()
        {
            return "Cylinder";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Cylinder_24.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Cylinder_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }
        public CreateBrepCylinderCmd(GraphNode parent)
            : base(parent)
        {
            IsCollapsedInTree = true;
        }
        public override IwAxis2Placement GetPrimitivePlacementAfterPositioning()
        {
            // With Height 80, CenterOfTop moves the placement origin 80 back along its Z axis and
            // CenterOfMiddle moves it 40, placing it at the cylinder's base. Any other value
            // leaves it as is.
            IwAxis2Placement Frame = GetPrimitivePlacement();

            switch (RelativePosition)
            {
                case IwRelativeConicPosition.CenterOfTop:
                    //temporarily go to the top of the cylinder.
                    Frame.Origin = Frame.Origin - Height.DistanceInUnits * Frame.ZAxis;
                    break;
                case IwRelativeConicPosition.CenterOfMiddle:
                    Frame.Origin = Frame.Origin - Height.DistanceInUnits / 2 * Frame.ZAxis;
                    break;
                case IwRelativeConicPosition.CenterOfBottom:
                default:
                    break;
            }
            return Frame;
        }
        public IwVector3d GetLocalSpeceDeltaVector()
        {
            // This is the local-frame counterpart of the placement shift: the offset from base to
            // reference point along UnitZ. It is zero for CenterOfBottom and for any unlisted
            // value.
            switch (RelativePosition)
            {
                case IwRelativeConicPosition.CenterOfBottom:
                default:
                    return IwVector3d.Zero;
                case IwRelativeConicPosition.CenterOfTop:
                    return Height.DistanceInUnits * IwVector3d.UnitZ;
                case IwRelativeConicPosition.CenterOfMiddle:
                    return Height.DistanceInUnits / 2 * IwVector3d.UnitZ;
            }
        }
        public override IwBrep GetPrimitiveBrep()
        {
            IwBrep Brep = new IwBrep(); ;
            // The CreatedBy tag ties the Brep to this command's UniqueGUID.
            IwTagAttribute TagAttribute2 = new IwTagAttribute(IwTagAttribute.TypeTag.CreatedBy, UniqueGUID, 0);
            Brep.AddAttribute(TagAttribute2);
            IwPrimitiveCreation PrimativeCreation = new IwPrimitiveCreation(Brep.InfiniteRegion, UniqueGUID);
            IwAxis2Placement PlacementAfterPositioning = GetPrimitivePlacementAfterPositioning();
            IwAxis2Placement InternalFrame;
            IwAxis2Placement DeltaFrame;
            IwAxis2Placement FinalFrame;


            InternalFrame = new IwAxis2Placement(false);

            // Passing Radius as both the bottom and the top radius makes the cone a cylinder.
            PrimativeCreation.CreateCone(Height.DistanceInUnits, Radius.DistanceInUnits, Radius.DistanceInUnits, StartAngleDegrees.AngleInUnits, EndAngleDegrees.AngleInUnits, ReverseOrientation, OffsetDistance.DistanceInUnits, InternalFrame, CapEnds);


            // With Height 80 and CenterOfMiddle, the Brep moves 40 down, so its mid-height sits at
            // the local origin; the flip and final translation then treat that point as the
            // anchor.
            DeltaFrame = new IwAxis2Placement(-GetLocalSpeceDeltaVector());
            Brep.Transform(DeltaFrame);

            if (FlipDirection)
            {
                // A 180-degree turn about X through the origin reverses which way the cylinder
                // extends from the anchor point while keeping the anchor fixed.
                IwAxis2Placement Flip180Frame = new IwAxis2Placement(false);
                Flip180Frame.RotateAboutAxisDegrees(180, IwVector3d.UnitX);
                Brep.Transform(Flip180Frame);
            }

            //we need to undo the YAxis origin shift applied in GetPrimitivePlacement()
            FinalFrame = new IwAxis2Placement(IwVector3d.Zero, PlacementAfterPositioning.XAxis, PlacementAfterPositioning.YAxis);
            // Only the placement's X and Y axes are used and the origin is zero, so this step
            // rotates the Brep without moving it.
            Brep.Transform(FinalFrame);

            //move to final location
            IwAxis2Placement OriginFrame = new IwAxis2Placement(GetOrigin());
            // GetOrigin() alone sets the final position, and applying it last keeps the earlier
            // rotations pivoting on the local origin.
            Brep.Transform(OriginFrame);

            return Brep;
        }
    }
}
