/*
 * Defines the cone primitive command. Its dimensions, angles and flags live in the command's value
 * table under string keys, and the attributes set dialog titles, tab order, defaults and angle
 * limits. GetPrimitiveBrep builds the cone in a local frame and shifts it so the point chosen by
 * RelativePosition sits at the local origin. It then optionally flips the cone, turns it to the
 * placement's axes and translates it to GetOrigin(). GetPrimitivePlacementAfterPositioning and
 * GetLocalSpeceDeltaVector derive the same offsets from RelativePosition and Height, so the two
 * must stay in agreement.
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
    [PersistedContract("psiw.commandmodes.createbrepconecmd", 1)]
    public class CreateBrepConeCmd : AbstractPrimitiveCmd
    {
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 1, Title = "Bottom Radius", Default = 50, Inc = 1)]
        [DialogDefaultable]
        public Distance BottomRadius
        {
            get { return GetValue<Distance>("BottomRadius"); }
            // The value is passed through IwMath.SnapAndTruncate before it is stored, so reading
            // the property back may not return exactly the value that was assigned.
            set { SetValue("BottomRadius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 2, Title = "Top Radius", Default = 25, Inc = 1)]
        [DialogDefaultable]
        public Distance TopRadius
        {
            get { return GetValue<Distance>("TopRadius"); }
            set { SetValue("TopRadius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 3, Title = "Height", Default = 100, Inc = 1)]
        [DialogDefaultable]
        public Distance Height
        {
            get { return GetValue<Distance>("Height"); }
            set { SetValue("Height", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        /// <summary>
        /// The dialog limits both cone angles to 0..360. The default pair 0 and 360 is passed
        /// unchanged to CreateCone.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, TabOrder = 5, Title = "Start Angle", Default = 0, Min = 0, Max = 360, Inc = 5)]
        [DialogDefaultable]
        public Angle StartAngleDegrees
        {
            get { return GetValue<Angle>("StartAngleDegrees"); }
            set { SetValue("StartAngleDegrees", value); }
        }
        [AngleParam(AngleUnits.Degrees, TabOrder = 6, Title = "End Angle", Default = 360, Min = 0, Max = 360, Inc = 5)]
        [DialogDefaultable]
        public Angle EndAngleDegrees
        {
            get { return GetValue<Angle>("EndAngleDegrees"); }
            set { SetValue("EndAngleDegrees", value); }
        }
        [DistanceParam(DistanceUnits.Millimeters, TabOrder = 4, Title = "Offset Distance", Default = 0, Inc = 1)]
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
                // SetValue runs only when the flag actually changes, so assigning the current
                // value stores nothing.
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
            return "Create a conical Brep";
        }
        public static string GetCommandName()
        {
            return "Cone";
        }
        public static string GetURI24Resource()
        {
            // GetURI wraps the 24-pixel resource, while the 32-pixel one is reached through this
            // static method.
            return "avares://PowerSurfacingStudio/Resources/Brep/Cone_24.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Cone_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }
        public CreateBrepConeCmd(GraphNode parent)
            : base(parent)
        {
            IsCollapsedInTree = true;
        }
        public override IwAxis2Placement GetPrimitivePlacementAfterPositioning()
        {
            // Starts from the base placement and moves its origin back along its Z axis to the
            // cone's base. With Height 100, CenterOfTop moves it 100 and CenterOfMiddle moves it
            // 50; CenterOfBottom and any other value leave it unchanged.
            IwAxis2Placement Frame = GetPrimitivePlacement();

            switch (RelativePosition)
            {
                case IwRelativeConicPosition.CenterOfTop:
                    //temporarily go to the top of the cone.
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
            // Returns the same offsets as GetPrimitivePlacementAfterPositioning, expressed in the
            // cone's local frame along UnitZ. For example, Height 100 with CenterOfMiddle gives
            // (0,0,50).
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

            // Tags the Brep with UniqueGUID as its creator, and the same GUID is handed to
            // IwPrimitiveCreation.
            IwTagAttribute TagAttribute2 = new IwTagAttribute(IwTagAttribute.TypeTag.CreatedBy, UniqueGUID, 0);
            Brep.AddAttribute(TagAttribute2);

            IwPrimitiveCreation PrimativeCreation = new IwPrimitiveCreation(Brep.InfiniteRegion, UniqueGUID);
            // Only the axes of this placement are used below. Its shifted origin is not, because
            // the final translation comes from GetOrigin().
            IwAxis2Placement PlacementAfterPositioning = GetPrimitivePlacementAfterPositioning();
            IwAxis2Placement InternalFrame;
            IwAxis2Placement DeltaFrame;
            IwAxis2Placement FinalFrame;


            InternalFrame = new IwAxis2Placement(false);

            // The cone is built in the default local frame, and all positioning happens afterwards
            // by transforming the whole Brep.
            PrimativeCreation.CreateCone(Height.DistanceInUnits, BottomRadius.DistanceInUnits, TopRadius.DistanceInUnits, StartAngleDegrees.AngleInUnits, EndAngleDegrees.AngleInUnits, ReverseOrientation, OffsetDistance.DistanceInUnits, InternalFrame, CapEnds);


            // Moving by the negated delta puts the RelativePosition point at the local origin. For
            // example, with CenterOfTop and Height 100 the Brep moves down 100, so its top lies at
            // z = 0.
            DeltaFrame = new IwAxis2Placement(-GetLocalSpeceDeltaVector());
            Brep.Transform(DeltaFrame);

            // The flip runs after the delta shift, so the 180-degree turn about X pivots on the
            // chosen reference point. That point stays in place and the body swings to the other
            // side.
            if (FlipDirection)
            {
                IwAxis2Placement Flip180Frame = new IwAxis2Placement(false);
                Flip180Frame.RotateAboutAxisDegrees(180, IwVector3d.UnitX);
                Brep.Transform(Flip180Frame);
            }

            //we need to undo the YAxis origin shift applied in GetPrimitivePlacement()
            FinalFrame = new IwAxis2Placement(IwVector3d.Zero, PlacementAfterPositioning.XAxis, PlacementAfterPositioning.YAxis);
            // This frame has a zero origin, so it only turns the Brep to the placement's axes.
            // Running it before the translation keeps the rotation about the reference point.
            Brep.Transform(FinalFrame);

            //move to final location
            IwAxis2Placement OriginFrame = new IwAxis2Placement(GetOrigin());
            // The translation comes last so every earlier rotation pivots on the local origin.
            Brep.Transform(OriginFrame);

            return Brep;
        }

    }
}
