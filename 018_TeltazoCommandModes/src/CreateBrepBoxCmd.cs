/*
 * Defines a parametric box command that stores its length, width, height, flip flag and
 * relative-position choice through the base GetValue/SetValue store. Each setter passes
 * updateCommand: true. GetPrimitiveBrep builds the box with its minimum corner at the local
 * origin. It then moves the chosen reference point to that origin, optionally turns the box 180°
 * about X, orients it with the placement's axes, and finally moves it to GetOrigin(). The static
 * members supply the name, tooltip and icon URIs that GetTypeName and GetURI return.
 */
using System;
using Teltazo.SubCommands;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;


namespace Teltazo.CommandModes {

  [Serializable]
  [PersistedContract("psiw.commandmodes.createbrepboxcmd", 1)]
  public class CreateBrepBoxCmd : AbstractPrimitiveCmd {
    /// <summary>
    /// The setter stores IwMath.SnapAndTruncate of the raw unit value rather than the value given,
    /// so reading the property back may not return exactly what was assigned.
    /// </summary>
    [DistanceParam(DistanceUnits.Inches, TabOrder = 1, Title = "Length (X)", Default = 100, Inc = 1), DialogDefaultable]
    public Distance XLength {
      get { return GetValue<Distance>(nameof(XLength)); }
      set {
        SetValue(nameof(XLength), new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), updateCommand: true);
      }
    }

    /// <summary>
    /// Same snapping as XLength; every assignment is stored, even when the snapped value is
    /// unchanged.
    /// </summary>
    [DistanceParam(DistanceUnits.Inches, TabOrder = 2, Title = "Width (Y)", Default = 100, Inc = 1), DialogDefaultable]
    public Distance YWidth {
      get { return GetValue<Distance>(nameof(YWidth)); }
      set {
        SetValue(nameof(YWidth), new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), updateCommand: true);
      }
    }

    /// <summary>
    /// Same snapping as XLength; this is the box extent along the local Z axis.
    /// </summary>
    [DistanceParam(DistanceUnits.Inches, TabOrder = 3, Title = "Height (Z)", Default = 100, Inc = 1), DialogDefaultable]
    public Distance ZHeight {
      get { return GetValue<Distance>(nameof(ZHeight)); }
      set { SetValue(nameof(ZHeight), new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), updateCommand: true); }
    }

    [Param(Title = "Flip Direction (F)", Default = false)]
    [DialogDefaultable]
    public bool FlipDirection {
      get { return GetValue<bool>(nameof(FlipDirection)); }
      set {
        // Unlike the dimension setters, this one skips SetValue, and so the command update, when
        // the value is unchanged.
        if (FlipDirection != value) {
          SetValue(nameof(FlipDirection), value, updateCommand: true);
          }}}

    [Param(Title = "Relative Position", Default = IwRelativeBoxPosition.CenterOfTopFace)]
    [DialogDefaultable]
    public IwRelativeBoxPosition RelativeBoxPosition {
      get { return GetValue<IwRelativeBoxPosition>(nameof(RelativeBoxPosition)); }
      set { SetValue(nameof(RelativeBoxPosition), value, updateCommand: true); }
    }


    public static string GetToolTip() {
      return "Create a box Brep";
      }

    public static string GetCommandName() {
      return "Box";
      }

    public static string GetURI24Resource() {
      return "avares://PowerSurfacingStudio/Resources/Brep/Box_24.png";
    }

    public static string GetURI32Resource() {
      return "avares://PowerSurfacingStudio/Resources/Brep/Box_32.png";
    }

    public override string GetTypeName() {
      return GetCommandName();
    }

    public override Uri GetURI() {
      return new Uri(GetURI24Resource());
    }

    public CreateBrepBoxCmd(GraphNode parent)
      : base(parent) {
        IsCollapsedInTree = true;
     }

    /// <summary>
    /// Subtracts the reference-point offset from the origin without rotating it by the placement
    /// axes. For example, CenterOfBox on a 100×80×60 box moves the origin by (-50,-40,-30).
    /// MinimumCorner and unknown values leave it unchanged.
    /// </summary>
    public override IwAxis2Placement GetPrimitivePlacementAfterPositioning() {
      IwAxis2Placement placement3d = GetPrimitivePlacement();
      //? Transform it
      switch (RelativeBoxPosition) {
        case IwRelativeBoxPosition.MaximumCorner:      placement3d.Origin -= new IwVector3d(XLength.DistanceInUnits, YWidth.DistanceInUnits, ZHeight.DistanceInUnits); break;
        case IwRelativeBoxPosition.CenterOfBox:              placement3d.Origin -= new IwVector3d(XLength.DistanceInUnits/2.0, YWidth.DistanceInUnits / 2.0, ZHeight.DistanceInUnits / 2.0); break;
        case IwRelativeBoxPosition.CenterOfTopFace:              placement3d.Origin -= new IwVector3d(XLength.DistanceInUnits / 2.0, YWidth.DistanceInUnits / 2.0, 0);                        break;
        case IwRelativeBoxPosition.CenterOfBottomFace:                placement3d.Origin -= new IwVector3d(XLength.DistanceInUnits / 2.0, YWidth.DistanceInUnits / 2.0, ZHeight.DistanceInUnits);  break;
        case IwRelativeBoxPosition.MinimumCorner:              break;
        
        default: break;
        }
      
      return placement3d;
      }
    /// <summary>
    /// Gives the chosen reference point's offset from the box's minimum corner in box-local
    /// coordinates. For example, CenterOfTopFace on 100×80×60 gives (50,40,0), and
    /// CenterOfBottomFace gives (50,40,60).
    /// </summary>
    public IwVector3d GetLocalSpeceDeltaVector() {
      //? Transform it
      switch (RelativeBoxPosition) 
        {
        case IwRelativeBoxPosition.MinimumCorner:              return IwVector3d.Zero;
        case IwRelativeBoxPosition.MaximumCorner:      return new IwVector3d(XLength.DistanceInUnits, YWidth.DistanceInUnits, ZHeight.DistanceInUnits);
        case IwRelativeBoxPosition.CenterOfBox:              return new IwVector3d(XLength.DistanceInUnits / 2.0, YWidth.DistanceInUnits / 2.0, ZHeight.DistanceInUnits / 2.0);
        case IwRelativeBoxPosition.CenterOfTopFace:              return new IwVector3d(XLength.DistanceInUnits / 2.0, YWidth.DistanceInUnits / 2.0, 0);
        case IwRelativeBoxPosition.CenterOfBottomFace:                return new IwVector3d(XLength.DistanceInUnits / 2.0, YWidth.DistanceInUnits / 2.0, ZHeight.DistanceInUnits);

        default: break;
        }
      // Any position the switch does not list falls back to the minimum corner, like
      // MinimumCorner.
      return IwVector3d.Zero;
    }


    public override IwBrep GetPrimitiveBrep() {
      IwBrep brep = new IwBrep();

      // The tag carries UniqueGUID and is attached to the empty brep before any geometry is
      // created.
      IwTagAttribute tag = new IwTagAttribute(40 /*TAG_MODEL_ATTRIBUTE_BOX*/, UniqueGUID, 0);
      brep.AddAttribute(tag);

      IwPrimitiveCreation primitiveCreation = new IwPrimitiveCreation(brep.InfiniteRegion, UniqueGUID);
      IwAxis2Placement placement3d = GetPrimitivePlacementAfterPositioning();
   
  
      // The box is first built at this default placement, spanning 0..length, 0..width and
      // 0..height locally.
      IwAxis2Placement placement3dOfBox = new IwAxis2Placement(false);
      primitiveCreation.CreateBox(XLength.DistanceInUnits, YWidth.DistanceInUnits, ZHeight.DistanceInUnits, placement3dOfBox);
      //---->Move the box so it's current along-origin (zero,zero,zero) corner is at the origin
      // This transform is set up such that the final box is placed relative to the world, rotated as given by the placement axis.
      IwAxis2Placement boxTransform = new IwAxis2Placement(-GetLocalSpeceDeltaVector());


      if (FlipDirection) {

        IwAxis2Placement flipTransform = new IwAxis2Placement(false);
        // A 180° turn about X maps local (x,y,z) to (x,-y,-z), so the flipped box extends toward
        // negative Y and Z of its placement.
        flipTransform.RotateAboutAxisDegrees(180, IwVector3d.UnitX);
        boxTransform = boxTransform.TransformAxis2Placement(flipTransform);
      }

      // Only the axes of the positioned placement are used here. Its origin is replaced by zero,
      // so the offset applied in GetPrimitivePlacementAfterPositioning has no effect on the brep.
      IwAxis2Placement placement3dTransform = new IwAxis2Placement(IwVector3d.Zero, placement3d.XAxis, placement3d.YAxis);
      boxTransform = boxTransform.TransformAxis2Placement(placement3dTransform);

      // Position comes from GetOrigin() as the last step, after shifting, flipping and orienting.
      IwAxis2Placement boxOriginTransform = new IwAxis2Placement(GetOrigin());
      boxTransform = boxTransform.TransformAxis2Placement(boxOriginTransform);

      // The composed transforms are applied to the brep in one call.
      brep.Transform(boxTransform);
      return brep;
      }

    }
  }
