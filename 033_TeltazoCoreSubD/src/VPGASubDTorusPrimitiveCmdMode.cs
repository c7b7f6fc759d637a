using System;
using System.ComponentModel;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
/// <summary>
/// Command Mode for creating a torus
/// </summary>
  public class VPGASubDTorusPrimitiveCmdMode : VPGASubDPointCollectionCmdMode
  {
   public CreateTorusCmd CreateTorusCommand { get; set; } 

   public bool textOn;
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
   return "Torus Creation";
  } //ToString()

  public override void SendCommand()
  {
   CreateTorusCommand.Send();
  }//SendCommand( ) 
  
  /// <summary>
  /// Render Modes. Renders command text on screen
  /// </summary>
  public override void Render(Viewport viewport)
  {
            
   if (viewport == Global.ActiveViewport)
   {
    if (Global.PlatformSettings.DisplayCommandModeHelp)
    {
     String[] strings = { "Adjust Torus Parameters", "Right Click to Accept" };
     Viewport.DrawHelpStringsOnScreen(strings, 5, 30, Global.PlatformSettings.TextColor);
    }
   }
  }//END Render


  /// <summary>
  /// Finishes the command.
  /// </summary>
  public void FinishCommand()
  {
   SendCommand();

   // Resets the point selection before mesh IDs are regenerated and again after invalidation, so
   // no stale point selection remains on the new mesh.
   this.SelectedPoints.ReSet();
   SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

   SubDObject.HideEdges = false;
   SubDObject.HighlightSubDMesh = false;
   SubDObject.ObjectOffset = ObjectOffsetType.VPGA_OBJECT_OFFSET_BACKGROUND;
   SubDObject.Invalidate(ValidationTypes.VPGA_SET_DIRTY_FLAG | ValidationTypes.VPGA_INVALIDATE_RENDERING | ValidationTypes.VPGA_INVALIDATE_SELECTION | ValidationTypes.VPGA_INVALIDATE_BOUNDING_BOX | ValidationTypes.VPGA_INVALIDATE_BREP_BOUNDINGBOX);
   SelectedPoints.ReSet();
   PropertyChangeDisabled = false;
   // Repaints here because Torus Render draws no live values that would show the change.
   Global.RepaintAllViews();   
  }//FinishCommand()

  /// <summary>
  /// handles property changes and ends the command
  /// </summary>
  public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
  {
   // Ignored while disabled or before the SubD object exists; the handler is attached before the
   // defaults are set, so those early sets fall here.
   if (!PropertyChangeDisabled && SubDObject != null)
   {
    SubDObject.Invalidate( ValidationTypes.VPGA_INVALIDATE_CONTROL_MESH  |
     ValidationTypes.VPGA_AFFECTED_BY_OP | ValidationTypes.VPGA_INVALIDATE_BREP);
    CreateTorusCommand.Update();
				if (gizmosInit)
					SnapGizmoPlacementToSelection();
    // Unlike the cylinder, only one repaint follows the zoom.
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
   // Only gizmo drags are handled; the torus keeps no cursor position for readouts.
   if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null
    )
   {
    Global.OpenContext.GizmoObjContainer.OnBegin(myMData.X, myMData.Y);
   }

  }//END MouseDown

  /// <summary>
  /// Handles Mouse up events
  /// </summary>
  public override void MouseUp(Object sender, IwMouseData mData)
  {
   if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
   {
    Global.OpenContext.GizmoObjContainer.OnEnd();
				// Point selection made during the drag is cleared once the drag ends.
				this.SelectedPoints.ReSet();
   }
  }//MouseUp()

  /// <summary>
  /// Handles Mouse move events
  /// </summary>
  public override void MouseMove(Object sender, IwMouseData mData)
  {
   IwMouseData myMData = mData;
   HitGizmoOnMove(myMData.X, myMData.Y);
  }//MouseMove()

  //Templated Methods
  /// <summary>
  /// Begins command mode and creates a new command object.
  /// </summary>
  public override void BeginMode(AbstractSubObjectCommand workingCommand)
  {
   CreateTorusCommand = new CreateTorusCmd(SubDExec);
   CreateTorusCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);


   // Defaults: major radius 20 and minor radius 10 universal units, or 200 and 100 for meter
   // models.
   double cmdFactor = 10;
   if (Global.OpenContext.ModelUnits == IwUnits.Meter)
    cmdFactor = 100;

		CreateTorusCommand.MajorRadius = new Distance(DistanceUnits.Universal, cmdFactor*2);
		CreateTorusCommand.MinorRadius = new Distance(DistanceUnits.Universal, cmdFactor);
		CreateTorusCommand.SmallRadiusSegments = 4;
		CreateTorusCommand.LargeRadiusSegments = 8;
		CreateTorusCommand.ConcentricSegments = 4;
		CreateTorusCommand.MajorStartAngle = 0;
		CreateTorusCommand.MajorEndAngle = 360;
		CreateTorusCommand.MinorStartAngle = 0;
		CreateTorusCommand.MinorEndAngle = 360;
		CreateTorusCommand.XPosition = new Distance(DistanceUnits.Universal, 0);
	 CreateTorusCommand.YPosition = new Distance(DistanceUnits.Universal, 0);
	 CreateTorusCommand.ZPosition = new Distance(DistanceUnits.Universal, 0);
		// Centre placement puts the torus centre at the origin of Placement, where both gizmos are
		// anchored.
		CreateTorusCommand.RelativePosition = IwRelativePrimitivePosition.RPPCenter;		
 	CreateTorusCommand.Placement = new IwAxis2Placement(false);


		base.BeginMode(CreateTorusCommand);
  // Builds the default torus right away so gizmos have an object to attach to.
  FinishCommand();
  Global.RepaintAllViews();
	 Global.ActiveViewport.Zoom(false);
  }//BeginMode()

  /// <summary>
  /// Ends command mode. Command finalized and deleted.
  /// </summary>
  public override void EndMode(bool cancelCommand = false)
  {
   //Unbind the property change events for the command mode
   CreateTorusCommand.PropertyChanged -= new PropertyChangedEventHandler(OnCommandPropChange);
   //Delete the command mode object
   CreateTorusCommand = null;

   //Remove the CommandModeClass object from the stack!!!
   Global.CommandModeController.PopCommandMode();

   if (SubDObject != null)
   { 
    if (cancelCommand)
    {
     // Cancel disposes the first input, removing the torus; accepting opens the object for
     // editing.
     SubDObject.GetInputs()[0].Dispose();
     GlobalFramework.UICallback.DisableEditing();
    }
    else
     SubDObject.Edit();
   }
   DeleteGizmos();


  }//END EndMode()
	public override void PauseMode()
	{

	}
   //-----------------------------------Gizmo methods ------------------------------------
   RadiusGizmo ChangeMajorRadiusGizmo { get; set; }
   RadiusGizmo ChangeMinorRadiusGizmo { get; set; }

 public override void CreateGizmos()
 {
  gizmosInit = true;

  ChangeMajorRadiusGizmo =
   new RadiusGizmo("ChangeMajorRadius", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateChangeMajorRadiusGizmo);
  ChangeMinorRadiusGizmo =
   new RadiusGizmo("ChangeMinorRadius", Global.OpenContext.GizmoObjContainer, SubDObject, UpdateChangeMinorRadiusGizmo);

  SnapGizmoPlacementToSelection();
 }//end CreateGizmos

  public int UpdateMouseWheelGizmo(MouseWheelGizmo gizmo, int scopeLimit)
  {
      int returnValue;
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

 public void UpdateChangeMajorRadiusGizmo(IwObjectInWorld node, RadiusGizmo gizmo)
 {
  double dGizDelta = ChangeMajorRadiusGizmo.Radius;

  // The major gizmo handle sits at the outer edge, major plus minor radius, so minor is subtracted
  // back; e.g. a gizmo radius of 30 with minor 10 gives major 20.
  CreateTorusCommand.MajorRadius = new Distance(DistanceUnits.Universal, dGizDelta - CreateTorusCommand.MinorRadius.InUniversal());

 }//end update change major

 public void UpdateChangeMinorRadiusGizmo(IwObjectInWorld node, RadiusGizmo gizmo)
 {
  double dGizDelta = ChangeMinorRadiusGizmo.Radius;

  CreateTorusCommand.MinorRadius = new Distance(DistanceUnits.Universal, dGizDelta);



 }//end interactive update
 /// <summary>
 /// Snaps gizmo placements to the selection
 /// </summary>
 public void SnapGizmoPlacementToSelection()
 {
  SnapMajorRadiusGizmoToSelection();
  SnapMinorRadiusGizmoToSelection();
 }//snap gizmotoselection
 /// <summary>
 /// Snaps the gizmo locations to the model extents
 /// </summary>
 public void SnapMajorRadiusGizmoToSelection()
 {
  IwAxis2Placement gPlace = CreateTorusCommand.Placement;
  ChangeMajorRadiusGizmo.LocalPlacement = gPlace;
  // Outer edge of the torus: 20 + 10 = 30 for the defaults.
  ChangeMajorRadiusGizmo.Radius = CreateTorusCommand.MajorRadius.InUniversal() + CreateTorusCommand.MinorRadius.InUniversal();
  ChangeMajorRadiusGizmo.StartAngleDeg = CreateTorusCommand.MajorStartAngle;
  ChangeMajorRadiusGizmo.EndAngleDeg = CreateTorusCommand.MajorEndAngle;
 }//end snap radius gizmo

 public void SnapMinorRadiusGizmoToSelection()
 {
		IwAxis2Placement gPlace = CreateTorusCommand.Placement;
  // mid is the middle of the major sweep; for 0 to 360 it is 180 degrees, placing the minor gizmo
  // on the tube at the far side along -X.
  double mid = CreateTorusCommand.MajorStartAngle;
  mid += (CreateTorusCommand.MajorEndAngle - CreateTorusCommand.MajorStartAngle) / 2;
  mid = IwMath.DegreesToRadians(mid);
  double minorRadius = CreateTorusCommand.MinorRadius.InUniversal();
  
  // Three 90-degree turns stand the minor gizmo's circle upright across the tube at angle mid; the
  // translations then move it out by the major radius along that angle.
  gPlace.RotateAboutAxisAtPointDegrees(90, gPlace.Origin, gPlace.YAxis);
  gPlace.RotateAboutAxisAtPointDegrees(90 - (CreateTorusCommand.MajorEndAngle + CreateTorusCommand.MajorStartAngle) / 2, gPlace.Origin, gPlace.XAxis);
  gPlace.RotateAboutAxisAtPointDegrees(90, gPlace.Origin, gPlace.ZAxis);
  gPlace.Translate(IwVector3d.UnitX * System.Math.Cos(mid) * CreateTorusCommand.MajorRadius.InUniversal());
  gPlace.Translate(IwVector3d.UnitY * System.Math.Sin(mid) * CreateTorusCommand.MajorRadius.InUniversal());

  ChangeMinorRadiusGizmo.LocalPlacement = gPlace;

  ChangeMinorRadiusGizmo.Radius = CreateTorusCommand.MinorRadius.InUniversal();
  ChangeMinorRadiusGizmo.StartAngleDeg = CreateTorusCommand.MinorStartAngle;
  ChangeMinorRadiusGizmo.EndAngleDeg = CreateTorusCommand.MinorEndAngle;
 }//end snap minor radius gizmo

 /// <summary>
 /// returns true if this mode has gizmos
 /// </summary>
 public override bool HasGizmos()
 {
  // Reports gizmos only after CreateGizmos, unlike the cylinder, which always returns true.
  return gizmosInit;
 }//end has gizmos

 /// <summary>
 /// returns true if any gizmo is selected
 /// </summary>
 public override bool IsAnyGizmoSelected()
 {
  if (gizmosInit)
  {
   if (ChangeMajorRadiusGizmo.radiusSelected ||
    ChangeMinorRadiusGizmo.radiusSelected)
    return true;
   return false;
  }
  else
   return false;
 }//end is any gizmo selected

 /// <summary>
 /// Sets the value for a selected gizmo
 /// </summary>
 public override void SetSelectedGizmoValue(double value)
 {
  if (gizmosInit)
  {
   // A typed value sets MajorRadius directly, not the outer-edge value the drag handle uses.
   if (ChangeMajorRadiusGizmo.radiusSelected)
   {
    CreateTorusCommand.MajorRadius = new Distance(DistanceUnits.Universal, value);
   }
   if (ChangeMinorRadiusGizmo.radiusSelected)
   {
    CreateTorusCommand.MinorRadius = new Distance(DistanceUnits.Universal, value);
   }
  }
 }

 /// <summary>
 /// Hides the gizmos
 /// </summary>
 public override void HideGizmos()
 {
  if (ChangeMajorRadiusGizmo != null) { ChangeMajorRadiusGizmo.IsVisible = false; }
  if (ChangeMinorRadiusGizmo != null) { ChangeMinorRadiusGizmo.IsVisible = false; }

 }//end hide gizmos

 /// <summary>
 /// Shows the gizmos
 /// </summary>
 public override void ShowGizmos()
 {
  if (ChangeMajorRadiusGizmo != null) { ChangeMajorRadiusGizmo.IsVisible = true; }
  if (ChangeMinorRadiusGizmo != null) { ChangeMinorRadiusGizmo.IsVisible = true; }
 }//end show gizmos

 /// <summary>
 /// Deletes the gizmos
 /// </summary>
 public override void DeleteGizmos()
 {
  // Cleared before disposal so rendering and property events stop touching the gizmos.
  gizmosInit = false;

  if (ChangeMajorRadiusGizmo != null)
  {
   ChangeMajorRadiusGizmo.Dispose();
   ChangeMajorRadiusGizmo = null;
  }
  if (ChangeMinorRadiusGizmo != null)
  {
   ChangeMinorRadiusGizmo.Dispose();
   ChangeMinorRadiusGizmo = null;
  }
 }//end gizmo
 }
}//end ns
