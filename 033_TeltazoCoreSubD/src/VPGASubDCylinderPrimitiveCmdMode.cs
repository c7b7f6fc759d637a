using System;
using System.ComponentModel;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SkeletonAndSkin;
using Teltazo.SolidsSharp.Brep.Geometry;

namespace Teltazo.CoreSubD
{
/// <summary>
/// Command Mode for creating a cylinder
/// </summary>
  public class VPGASubDCylinderPrimitiveCmdMode : VPGAAbstractPointCollectionCmdMode
  {
  /// <summary>
  /// returns the last transform performed
  /// </summary>
  private IwAxis2Placement LastTransform { get; set; }
  /// <summary>
  /// CreateCylinderCmd
  /// </summary>
  public CreateCylinderCmd CreateCylinderCommand { get; set; } 
  /// <summary>
  /// current mouseXpos
  /// </summary>
  private int mouseX;
  /// <summary>
  /// current mouseYpos
  /// </summary>
  private int mouseY;
  /// <summary>
  /// display text at cursor logic
  /// </summary>
  public bool textOn;
  /// <summary>
  /// gizmosInit
  /// </summary>
  private bool gizmosInit;
  /// <summary>
  /// flag used prior to sendCommand execution to indicate that the property change semantics should be shut down - particularly 
  /// in respect to snapping gizmos.
  /// </summary>
  /// 
  protected bool PropertyChangeDisabled { get; set; }
  /// <summary>
  /// returns the command mode name
  /// </summary>
  public override string ToString()
  {
   return "Cylinder Creation";
  } //ToString()

  /// <summary>
  /// Sends the current parameters; dist1 and dist2 hold only the absolute radius and height in
  /// universal units and are read nowhere else here.
  /// </summary>
  public override void SendCommand()
  {
   double dist1 = Math.Abs(CreateCylinderCommand.Radius.InUniversal());
   double dist2 = Math.Abs(CreateCylinderCommand.ZHeight.InUniversal());
   CreateCylinderCommand.Send();
  }//SendCommand( ) 
  IwVector3d zHeight;
  IwAxis2Placement place;
  /// <summary>
  /// Render Modes. Renders command text on screen
  /// </summary>
  public override void Render(Viewport viewport)
  {
            
   // Help strings are drawn only in the active viewport, so other views of the same model stay
   // uncluttered.
   if (viewport == Global.ActiveViewport)
   {
    String[] strings = { "Adjust Cylinder Parameters", "Right Click to Accept" };
    Viewport.DrawHelpStringsOnScreen(strings, 5, 30, Global.PlatformSettings.TextColor);
   }

   // The live value readout needs the gizmos, so it is skipped until CreateGizmos has set
   // gizmosInit.
   if (Global.PlatformSettings.DisplayCommandModeHelp)
   {
    String undoString = "";
    if(gizmosInit) { 
     // Re-snapping on every render keeps the gizmos attached to the cylinder after changes that
     // raise no property event.
     SnapGizmoPlacementToSelection();
     //disp coordinated code
      
     if( ChangeRadiusGizmo.radiusSelected )
     {
      // Radius wins when both gizmos report selected; only one value is drawn at a time.
      undoString = "Radius: " + CreateCylinderCommand.Radius;
     }
     else if( ChangeZHeightGizmo.zTransformSelected )
     {
      undoString = "Height: " + CreateCylinderCommand.ZHeight;
     }

     // textOn tracks whether a readout was drawn this frame; an empty string means no gizmo is
     // selected.
     if (undoString.Length > 0)
     {
      textOn = true;
      // Offsets of 15 and 30 pixels put the value and the typed keyboard text in two rows just
      // below and right of the cursor.
      Viewport.DrawStringOnScreen(undoString, mouseX + 15, mouseY + 15, Global.PlatformSettings.TextColor);
      Viewport.DrawStringOnScreen("Kbd: " + GetCurrentKeyboardString(), mouseX + 15, mouseY + 30, Global.PlatformSettings.TextColor);
     }
     else
      textOn = false;
    }
   }
  }//END Render


  /// <summary>
  /// Finishes the command.
  /// </summary>
  public void FinishCommand()
  {
   // Sends before the mesh IDs are regenerated and the object invalidated, so those steps act on
   // the newly built mesh.
   SendCommand();

   SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

   SubDObject.HideEdges = false;
   SubDObject.HighlightSubDMesh = false;
   SubDObject.ObjectOffset = ObjectOffsetType.VPGA_OBJECT_OFFSET_BACKGROUND;
   SubDObject.Invalidate(ValidationTypes.VPGA_SET_DIRTY_FLAG | ValidationTypes.VPGA_INVALIDATE_RENDERING | ValidationTypes.VPGA_INVALIDATE_SELECTION | ValidationTypes.VPGA_INVALIDATE_BOUNDING_BOX | ValidationTypes.VPGA_INVALIDATE_BREP_BOUNDINGBOX);
   // Re-enables OnCommandPropChange; until this runs, property edits do not rebuild the mesh.
   PropertyChangeDisabled = false;
  }//FinishCommand()

  /// <summary>
  /// handles property changes and ends the command
  /// </summary>
  public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
  {
   // Property events are ignored while disabled or before a SubD object exists, so setting the
   // defaults in BeginMode does not rebuild an object that is not there yet.
   if (!PropertyChangeDisabled && SubDObject != null)
   {
    SubDObject.Invalidate(ValidationTypes.VPGA_INVALIDATE_CONTROL_MESH |
     ValidationTypes.VPGA_AFFECTED_BY_OP | ValidationTypes.VPGA_INVALIDATE_BREP);
    // The control mesh is invalidated first so Update rebuilds from fresh geometry, and the gizmos
    // are then snapped to the new size.
    CreateCylinderCommand.Update();
    if (gizmosInit)
     SnapGizmoPlacementToSelection();
    Global.RepaintAllViews();
    // Zoom(false) runs between two repaints, so views are redrawn both before and after the view
    // changes.
    Global.ActiveViewport.Zoom(false);

    Global.RepaintAllViews();
   }
  }//OnCommandPropChange()

  /// <summary>
  /// Handles Mouse down events
  /// </summary>
  public override void MouseDown(Object sender, IwMouseData mData)
  {
   IwMouseData myMData = mData;
   // A press over a hovered gizmo starts a drag; otherwise only the cursor position for the
   // readout is stored.
   if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null
     )
   {
    Global.OpenContext.GizmoObjContainer.OnBegin(myMData.X, myMData.Y);
   }
   else
   {
   this.mouseX = myMData.X;
   this.mouseY = myMData.Y;
   }
  }//END MouseDown

  /// <summary>
  /// Handles Mouse up events
  /// </summary>
  public override void MouseUp(Object sender, IwMouseData mData)
  {
   // Ending a drag takes priority; the cursor position is stored only when no gizmo was active.
   if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
   {
    Global.OpenContext.GizmoObjContainer.OnEnd();
   }
   else
   {
    IwMouseData myMData = mData;

    this.mouseX = myMData.X;
    this.mouseY = myMData.Y;
   }
  }//MouseUp()

  /// <summary>
  /// Handles Mouse move events
  /// </summary>
  public override void MouseMove(Object sender, IwMouseData mData)
  {
   IwMouseData myMData = mData;

   this.mouseX = myMData.X;
   this.mouseY = myMData.Y;
  
   // Hover testing runs on every move so a gizmo is already set as HoverGizmo when the next press
   // arrives.
   HitGizmoOnMove(myMData.X, myMData.Y);
  }//MouseMove()

    public override bool HasGizmos()
    {
      return true;
    }
  //Templated Methods
  /// <summary>
  /// Begins command mode and creates a new command object.
  /// </summary>
  public override void BeginMode(AbstractSubObjectCommand workingCommand)
  {
   CreateCylinderCommand = new CreateCylinderCmd(SubDExec);
   // Default size is 10 universal units, or 100 for meter models, giving a radius of 10 and height
   // of 20 (or 100 and 200).
   double cmdFactor = 10;
   if (Global.OpenContext.ModelUnits == IwUnits.Meter)
    cmdFactor = 100;

   CreateCylinderCommand.Radius = new Distance(DistanceUnits.Universal, cmdFactor);
   CreateCylinderCommand.InnerRadius = new Distance(DistanceUnits.Universal, 0);
   CreateCylinderCommand.ZHeight = new Distance(DistanceUnits.Universal, cmdFactor * 2);
   CreateCylinderCommand.ConcentricSegments = 2;
   CreateCylinderCommand.ZSegments = 4;
   CreateCylinderCommand.NumSides = 8;
   CreateCylinderCommand.StartAngle = 0;
   CreateCylinderCommand.EndAngle = 360;
   CreateCylinderCommand.XPosition = new Distance(DistanceUnits.Universal, 0);
   CreateCylinderCommand.YPosition = new Distance(DistanceUnits.Universal, 0);
   CreateCylinderCommand.ZPosition = new Distance(DistanceUnits.Universal, 0);
   // Corner placement means ZPosition is the base of the cylinder, not its middle; the height
   // gizmo math depends on this.
   CreateCylinderCommand.RelativePosition = IwRelativePrimitivePosition.RPPCorner;
   CreateCylinderCommand.Placement = new IwAxis2Placement(false);
   // The handler is attached before base.BeginMode, so every later property set rebuilds the mesh
   // and moves the gizmos.
   CreateCylinderCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);

   base.BeginMode(CreateCylinderCommand);
   // Builds the default cylinder at once, so there is a shape to show and to attach gizmos to.
   FinishCommand();
   Global.RepaintAllViews();
   Global.ActiveViewport.Zoom(false);
   SnapGizmoPlacementToSelection();
  }//BeginMode()

  /// <summary>
  /// Ends command mode. Command finalized and deleted.
  /// </summary>
  public override void EndMode(bool cancelCommand = false)
  {
   //Unbind the property change events for the command mode
   CreateCylinderCommand.PropertyChanged -= new PropertyChangedEventHandler(OnCommandPropChange);
   //Delete the command mode object
   CreateCylinderCommand = null;

   //Remove the CommandModeClass object from the stack!!!
   Global.CommandModeController.PopCommandMode();

   // On cancel the first input is disposed, removing the shape; otherwise the object stays open
   // for editing.
   if (SubDObject != null)
   {
    if (cancelCommand)
    {
     SubDObject.GetInputs()[0].Dispose();
     GlobalFramework.UICallback.DisableEditing();
    }
    else
     SubDObject.Edit();
   }
   DeleteGizmos();

  }//END EndMode()
   //-----------------------------------Gizmo methods ------------------------------------
  ExtrudeGizmo ChangeZHeightGizmo{ get; set; }
  RadiusGizmo ChangeRadiusGizmo { get; set; }
  /// <summary>
  /// Recalculates the size of the gizmos based on current zoom level.
  /// This is done to keep the gizmos of a constant screen size.
  /// </summary>
  public double RecomputeRadius()
  {
				// The one-pixel world size is taken at the bounding box centre, (0.5, 0.5, 0.5) in
				// box parameters, so gizmos keep a constant screen size.
				IwExtent3d b = SubDObject.LocalBoundingBox;

				double totalOnePixelsize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(b.Evaluate(0.5,0.5,0.5));

				// Example: gizmo size 10 at 0.01 world units per pixel gives 2 * 10 * 0.01 = 0.2.
				double sizeToSet = 2 * Global.PlatformSettings.GizmoSize * totalOnePixelsize;

    return sizeToSet;
  }//end recompute gizmo sizes

  //-----------------------------------End Gizmo------------------------------------
  //-----------------------------------Gizmo methods ------------------------------------

  public override void CreateGizmos()
  { gizmosInit = true;
   ChangeZHeightGizmo = 
    new ExtrudeGizmo("ChangeHeight", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateChangeZHeightGizmo);
   ChangeRadiusGizmo =
    new RadiusGizmo("ChangeRadius", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateChangeRadiusGizmo);
   SnapGizmoPlacementToSelection();
  }//end CreateGizmos

  public int UpdateMouseWheelGizmo(MouseWheelGizmo gizmo, int scopeLimit)
  {
      int returnValue;
      // Clamps the wheel value to at least scopeLimit and writes the clamp back into the gizmo;
      // e.g. 1.7 with limit 3 gives 3, while 4.9 gives 4 through truncation.
      if (gizmo.EditValue >= scopeLimit )
      {
          returnValue = (int) gizmo.EditValue;
      }
      else
      {
          returnValue = scopeLimit;
          gizmo.EditValue = scopeLimit;
      }
      return (returnValue);
  }

 public double UpdateChangeZHeightGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
 {
  // The gizmo sits at the top of the cylinder, so its z minus the base z is the height; with
  // centre placement it sits at half height, hence the doubling.
  double dGizDelta = ChangeZHeightGizmo.LocalPlacement.Origin.z - CreateCylinderCommand.ZPosition.InUniversal();

  if (CreateCylinderCommand.RelativePosition == IwRelativePrimitivePosition.RPPCenter)
   dGizDelta *= 2;

  CreateCylinderCommand.ZHeight = new Distance(DistanceUnits.Universal, dGizDelta);

  return CreateCylinderCommand.ZHeight.InUniversal();
 }//end interactive update

 public void UpdateChangeRadiusGizmo(IwObjectInWorld node, RadiusGizmo gizmo)
 {
  double dGizDelta = ChangeRadiusGizmo.Radius;

  CreateCylinderCommand.Radius = new Distance(DistanceUnits.Universal, dGizDelta);
 }
 /// <summary>
 /// Snaps gizmo placements to the selection
 /// </summary>
 public void SnapGizmoPlacementToSelection()
 {
  // Gizmo z equals base z plus height, or plus half the height with centre placement, matching the
  // mapping in UpdateChangeZHeightGizmo.
  double height = CreateCylinderCommand.ZHeight.InUniversal();

  if (CreateCylinderCommand.RelativePosition == IwRelativePrimitivePosition.RPPCenter)
   height /= 2;
  
  height += CreateCylinderCommand.ZPosition.InUniversal();
  
  zHeight = new IwVector3d(CreateCylinderCommand.XPosition.InUniversal(),
   CreateCylinderCommand.YPosition.InUniversal(),
   height);
  // place is local identity; the translation and node placement below turn it into world space.
  place = new IwAxis2Placement(IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitY);

  SnapZHeightGizmoToSelection();
  SnapRadiusGizmoToSelection();

 }//end snap gizmo
  
 /// <summary>
 /// Snaps the gizmo locations to the model extents
 /// </summary>
 public void SnapRadiusGizmoToSelection()
 {
  // IwAxis2Placement is a class or struct not shown here; place is reset in
  // SnapGizmoPlacementToSelection before these calls run.
  IwAxis2Placement newPlace = place;
  newPlace.Translate(zHeight);
  ChangeRadiusGizmo.LocalPlacement = newPlace.TransformAxis2Placement(SubDObject.NodePlacement);

  ChangeRadiusGizmo.Radius = CreateCylinderCommand.Radius.InUniversal();
  ChangeRadiusGizmo.StartAngleDeg = CreateCylinderCommand.StartAngle;
  ChangeRadiusGizmo.EndAngleDeg = CreateCylinderCommand.EndAngle;
 }//end snap radius gizmo

 public void SnapZHeightGizmoToSelection()
 {
  IwAxis2Placement newPlace = place;
  newPlace.Translate(zHeight);
  ChangeZHeightGizmo.LocalPlacement = newPlace.TransformAxis2Placement(SubDObject.NodePlacement);

 }//end snap zheight gizmo

 /// <summary>
 /// returns true if any gizmo is selected
 /// </summary>
 public override bool IsAnyGizmoSelected()
 {
  if (gizmosInit)
  {
    if (ChangeRadiusGizmo.radiusSelected ||
      ChangeZHeightGizmo.zTransformSelected)
      return true;
    return false;
  }
  else
   return false;
 }

 /// <summary>
 /// Sets the value for a selected gizmo
 /// </summary>
 public override void SetSelectedGizmoValue(double value)
 {
  if (gizmosInit)
  {
   // Both checks run independently, so if both gizmos are selected the same value sets radius and
   // height.
   if (ChangeRadiusGizmo.radiusSelected)
   {
    CreateCylinderCommand.Radius = new Distance(DistanceUnits.Universal, value);
   }
   if (ChangeZHeightGizmo.zTransformSelected)
   {
    CreateCylinderCommand.ZHeight = new Distance(DistanceUnits.Universal, value);
   }
  }
 }

 /// <summary>
 /// Hides the gizmos
 /// </summary>
 public override void HideGizmos()
 {
  if(ChangeZHeightGizmo != null || ChangeRadiusGizmo != null) {
   ChangeZHeightGizmo.IsVisible = false;
   ChangeRadiusGizmo.IsVisible = false;
  }
 }//end hide gizmos

 /// <summary>
 /// Shows the gizmos
 /// </summary>
 public override void ShowGizmos()
 {
  if (ChangeZHeightGizmo != null) { ChangeZHeightGizmo.IsVisible = true; }
  if (ChangeRadiusGizmo != null) { ChangeRadiusGizmo.IsVisible = true;}
 }//end show gizmos

 /// <summary>
 /// Deletes the gizmos
 /// </summary>
 public override void DeleteGizmos()
 {
  // Cleared first so Render and the property handler stop using the gizmos as soon as deletion
  // begins.
  gizmosInit = false;
  if (ChangeZHeightGizmo != null)
  {
   ChangeZHeightGizmo.Dispose();
   ChangeZHeightGizmo = null;
  }
  if (ChangeRadiusGizmo != null)
  {
   ChangeRadiusGizmo.Dispose();
   ChangeRadiusGizmo = null;
  }
 }//end gizmo
 }//end cylinderprimitivecmdmode
}//end ns
