/*
 * Drives interactive placement and editing of a primitive solid through its creation command.
 * While the command is in dynamic placement mode, each mouse move picks and snaps a point. The
 * snapped placement's origin, Z axis and X axis are copied into the command's Origin, Axis and
 * Start fields, and the command is re-executed. The first left mouse down freezes that placement,
 * after which a transform gizmo writes the same fields. Keys choose the post-creation boolean
 * operation, and OnPropertyChange reacts to the command's presets between BeginMode and EndMode.
 * DisableCommandUpdateMethod and GlobalCore.RepaintAllViewsDisabled are raised around batches of
 * work and restored before returning.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;
using Key=Avalonia.Input.Key;

namespace Teltazo.CommandModes;

public class AbstractPrimitiveCommandMode : AbsInteractiveBrepCmdModes
{ 
  /// <summary>
  /// Created in CreateGizmos and positioned by SnapGizmoPlacements; while dynamic placement is on
  /// it is kept hidden.
  /// </summary>
  public TransformGizmo XFormGizmo { get; set; } 
  
  /// <summary>
  /// Typed view of CurrentCommand: the getter yields null when CurrentCommand is not an
  /// AbstractPrimitiveCmd, which is why ShowGizmos, SnapGizmoPlacements, BeginMode and EndMode test
  /// it for null.
  /// </summary>
  public AbstractPrimitiveCmd CreatePrimitiveCommand
  {
    get => CurrentCommand as AbstractPrimitiveCmd;
    set => CurrentCommand = value;
  }
    
 public AbstractPrimitiveCommandMode(AbstractTopLevelCommand existingCommand): base(existingCommand)
  {
    if (existingCommand == null)
    {
      HideGizmos();
      // CreatePrimitiveCommand was already set in the base class so no need to reset it 
    }
    else
    {
      // Editing an existing command starts with placement by cursor switched off, so the gizmo
      // rather than mouse moves positions the primitive.
      CreatePrimitiveCommand.DynamicPlacementMode = false;
    }
  }
 
 public override void MouseUp(object sender, IwMouseData mData)
 {
   MouseIsDown = false; 
   if (mData.LeftButton)
   {
     SetSelectionFilters();
     _ = mData.X;
     _ = mData.Y;
     MouseButtonHeld = false; 


                        // Alert that an OPERAND is being added 
   CurrentCommand?.NotifyForward(Notification.InvalidateAll);
   }

 
   // Right click accepts the command and pops this mode, but the method still runs the drag check
   // below afterwards.
   if (mData.RightButton)
   {
     AcceptAndPopCommandMode();
   }
   

 
   var mouseUpX = mData.X; 
   var mouseUpY = mData.Y; 
   // Drag size is the sum of the horizontal and vertical pixel distances from
   // lastScreenX/lastScreenY. For example, 3 px across and 1 px down gives 4, which is under 5.
   // That counts as a click: FirstPoint is reset, the selected points are cleared, and the method
   // returns without calling base.MouseUp or repainting.
   var xAmount = Math.Abs(mouseUpX - lastScreenX);
   var yAmount = Math.Abs(mouseUpY - lastScreenY);
   var totalAmount = xAmount + yAmount;
   if (totalAmount < 5)
   {
     FirstPoint = true; 
     SelectedPoints.ReSet();
     return;
   }
   else
   {
     if (SelectedPoints.Size > 0)
     {
       var px = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SelectedPoints[0].ClosestPointOnObject); 
     }
   }

   // Commit end 
   base.DraggingMouse = false;
   // Reached only for moves of 5 pixels or more.
   base.MouseUp(sender, mData);


   Global.RepaintAllViews();
 }

 
 public override void MouseDown(object sender, IwMouseData mData)
 {
   // Only the left button reaches the gizmo container's OnBegin; right and middle presses are
   // ignored entirely.
   if (mData.RightButton) return; 
   if ( mData.MiddleButton) return; 
   if (mData.LeftButton) {
     Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
     MouseButtonHeld = true; 
   }
   MouseDownPt = new IwVector2d(mData.X, mData.Y);
   LastMouseMove = new IwVector2d(mData.X, mData.Y); 
   // When a gizmo is hit the press belongs to the gizmo, so the mouse-down coordinates and
   // MouseIsDown are left unchanged.
   if (IsAnyGizmoSelected()) return; 

   mouseDownX = mData.X;
   mouseDownY = mData.Y;
   
   MouseIsDown = true;
   // The first left press during dynamic placement freezes the current placement. It turns the
   // mode off, executes the command, clears the active external selection with -1, then either
   // clears or refreshes the external selection lists depending on CaptureConstraints.
   if (CreatePrimitiveCommand.DynamicPlacementMode)
   {
     CreatePrimitiveCommand.DynamicPlacementMode = false;
     
                 // Execute the primitive to dummy  out the GeometryObject 
     CreatePrimitiveCommand.PublicExecuteInternal(); 
     
                 // When you click OFF the object, then . . .  then set the external selection hits to -1 
     CreatePrimitiveCommand.SetActiveExternalSelection(-1, false);
     
                 // if the user wants to capture this, then 
     if (CreatePrimitiveCommand.CaptureConstraints == false)
     {
       CreatePrimitiveCommand.ClearAllExternalSelectionLists();
     }
     else
     {
       CreatePrimitiveCommand.UpdateAllCommandSelectionLists();
     }

     Global.RepaintAllViews();
   }
   else
   {

     // Outside dynamic placement, a press with fewer than two selected points applies the same
     // selection handling, then re-executes the command.
     if (SelectedPoints.Size < 2 && !CreatePrimitiveCommand.DynamicPlacementMode)
     {
       FirstPoint = false; 

       CreatePrimitiveCommand.SetActiveExternalSelection(-1, false);
       if (CreatePrimitiveCommand.CaptureConstraints == false)
       {
         CreatePrimitiveCommand.ClearAllExternalSelectionLists();
       }
       else
       {
         CreatePrimitiveCommand.UpdateAllCommandSelectionLists();
       }

       CreatePrimitiveCommand.PublicExecuteInternal(); 
       Global.RepaintAllViews();
     }
   }

   
 }

 
 public override void MouseMoveXY(int xPixel, int yPixel, bool leftButtonPressed)
 {
   // Repaints are suppressed during the pick and field writes, re-enabled on every exit path and
   // followed by one explicit repaint.
   GlobalCore.RepaintAllViewsDisabled = true; 
   
   var selType = IwSelectionType.ExistingObjects;
   var projectionType = IwProjectionPlaneType.ViewportPlane;
   Global.ClearSelectionHits();
   
   // Every move picks and snaps against existing objects projected onto the viewport plane,
   // passing SelectedPoints to PickAndSnap.
   var aSP =  new Selection(xPixel, yPixel,  
     projectionType, selType, Global.ActiveViewport).PickAndSnap(default, SelectedPoints);

   if (CreatePrimitiveCommand.DynamicPlacementMode)
   {

     // All three external selection lists are emptied so they end up holding only the point added
     // for this move.
     CreatePrimitiveCommand.ExternalSelection.Clear(); 
     CreatePrimitiveCommand.ExternalSelection2.Clear(); 
     CreatePrimitiveCommand.ExternalSelection3.Clear(); 
     
     // SelectedPoints keeps at most one entry here: the previous snap is replaced by the new one,
     // so Render always draws the latest cursor point.
     if (SelectedPoints.Size == 0)
     {
       SelectedPoints.Add(aSP);
     }
     else
     {
       SelectedPoints.RemoveLast(); // Remove last point and reset 
       SelectedPoints.Add(aSP);
     }
     
     var pl = aSP.Placement; 
     
     // Raised so OnPropertyChange skips its forced update while the Origin, Axis and Start fields
     // are written one by one.
     DisableCommandUpdateMethod = true;
     CreatePrimitiveCommand.OriginX = new Distance(pl.Origin.x);
     CreatePrimitiveCommand.OriginY = new Distance(pl.Origin.y);
     CreatePrimitiveCommand.OriginZ = new Distance(pl.Origin.z);
     
     ExternalSelectionTools.AddSelectedPointForPointVectorToExternalSelections(
       CurrentCommand, aSP, out var success);
     
     // This early return skips the flag resets at the end of the method, so both flags are
     // restored here.
     if (success == false)
     {
       SelectedPoints.ReSet();
       IwAssert.Fails(); 
       DisableCommandUpdateMethod = false;
       GlobalCore.RepaintAllViewsDisabled = false;
       return; 
     }

     // Mapping: the placement's Z axis becomes the primitive's Axis and its X axis becomes Start,
     // the same mapping UpdateTransformGizmo uses for the gizmo.
     CreatePrimitiveCommand.AxisX = new Distance(pl.ZAxis.x);
     CreatePrimitiveCommand.AxisY = new Distance(pl.ZAxis.y);
     CreatePrimitiveCommand.AxisZ = new Distance(pl.ZAxis.z);
     CreatePrimitiveCommand.StartX = new Distance(pl.XAxis.x);
     CreatePrimitiveCommand.StartY = new Distance(pl.XAxis.y);
     CreatePrimitiveCommand.StartZ = new Distance(pl.XAxis.z);
     CreatePrimitiveCommand.PublicExecuteInternal(); // Would be faster if not for min detection 
     DisableCommandUpdateMethod = false;
   }
   else if (CreatePrimitiveCommand.GetActiveExternalSelectionIndex() < 0)
   {
     // A negative active index, such as the -1 set by MouseDown, means no external selection is
     // being captured, so no tracked point is kept.
     SelectedPoints.ReSet(); 
   }
   else
   {
     // Otherwise the latest snap replaces the last selected point, without re-executing the
     // command.
     if (SelectedPoints.Size == 0)
     {
       SelectedPoints.Add(aSP);
     }
     else
     {
       SelectedPoints.RemoveLast(); // Remove last point and reset 
       SelectedPoints.Add(aSP);
     }
   }
   GlobalCore.RepaintAllViewsDisabled = false;
   
   Global.RepaintAllViews();
   
   
 }


 
 public override void KeyDownTopLevel(object sender, KeyEventArgs e)
 {
   // Keys not matched below stay unhandled; base.KeyDownTopLevel is still called for every key,
   // handled or not.
   e.Handled = false; // special case 
   if (e.Key == Key.C)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.Cutting;
     e.Handled = true;
   }
   else if (e.Key == Key.A)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.NoOperations;
     e.Handled = true;
   }
   else if (e.Key == Key.W)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.Intersection;
     e.Handled = true;
   }
   else if (e.Key == Key.M)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.NoOperations; 
     e.Handled = true;
   }
   else if (e.Key == Key.N)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.Combine;
     e.Handled = true;
   }
   else if (e.Key == Key.I)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.NoOperations;
     e.Handled = true;
   }
   else if (e.Key == Key.V)
   {
     CreatePrimitiveCommand.PostCreationOperation = IwPostCreationOperation.NoOperations;
     e.Handled = true;
   }
   else if (e.Key == Key.U)
   {
     // U toggles CaptureConstraints, which MouseDown consults to keep or clear the external
     // selection lists; Handled stays false for it.
     CreatePrimitiveCommand.CaptureConstraints = !CreatePrimitiveCommand.CaptureConstraints;
   }

   base.KeyDownTopLevel(sender, e);
 }
 
 
 /// <summary>
 /// Gizmo callback registered in CreateGizmos. It is ignored during dynamic placement, when mouse
 /// moves own the placement.
 /// </summary>
 public virtual void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTrans)
 {
   if (CreatePrimitiveCommand.DynamicPlacementMode)
   {
     return;
   }

   // Raised so that property changes caused by the writes below skip OnPropertyChange's forced
   // update; the explicit execute at the end does the update once.
   DisableCommandUpdateMethod = true;
   var deltaTransf = gizmo.DeltaLocalPlacement;
   var newTransf = gizmo.LocalPlacement; 
   
   // Uses the gizmo's absolute LocalPlacement: origin to Origin, Z axis to Axis, X axis to Start.
   CreatePrimitiveCommand.OriginX = new Distance(newTransf.Origin.x);
   CreatePrimitiveCommand.OriginY = new Distance(newTransf.Origin.y);
   CreatePrimitiveCommand.OriginZ = new Distance(newTransf.Origin.z);
   CreatePrimitiveCommand.AxisX = new Distance(newTransf.ZAxis.x);
   CreatePrimitiveCommand.AxisY = new Distance(newTransf.ZAxis.y);
   CreatePrimitiveCommand.AxisZ = new Distance(newTransf.ZAxis.z);
   
   CreatePrimitiveCommand.StartX = new Distance(newTransf.XAxis.x);
   CreatePrimitiveCommand.StartY = new Distance(newTransf.XAxis.y);
   CreatePrimitiveCommand.StartZ= new Distance(newTransf.XAxis.z);
   
   
   if (newTransf.ZAxis.x == -1)
   {
     IwAssert.Message("Test"); 
   }
   CreatePrimitiveCommand.PublicExecuteInternal(); // Would be faster if not for min detection 
   DisableCommandUpdateMethod = false;
 }


 

 

 /// <summary>
 /// Makes the move handle: SnapGizmoPlacements puts it on the command's origin and axes, and
 /// dragging it calls UpdateTransformGizmo.
 /// </summary>
 public override void CreateGizmos()
 {
   XFormGizmo = new TransformGizmo("PrimitiveMoveGizmo", Global.OpenContext.GizmoObjContainer,
     CurrentCommand, this, UpdateTransformGizmo);
   XFormGizmo.GizmoOnBeginEvent += BeginTransformEvent;
   XFormGizmo.GizmoOnEndEvent += EndTransformEvent;
 }

 public override void ShowGizmos()
 {
   // Gizmos appear only when a primitive command exists and it is not in dynamic placement mode.
   if (CreatePrimitiveCommand != null)
   {
     if (!CreatePrimitiveCommand.DynamicPlacementMode)
     {
       base.ShowGizmos();
     }
   }
 }
 
 
 public override void SnapGizmoPlacements()
 {
   // During dynamic placement the gizmo is hidden and left where it was.
   if (CreatePrimitiveCommand.DynamicPlacementMode)
   {
      HideGizmos(); 
      return;
   }
   
   ShowGizmos();
   IwVector3d origin = default;
   IwVector3d normal = default;
   IwVector3d yAxis = default;
   IwVector3d xAxis = default;
   IwVector3d dummy = default;

   if (CreatePrimitiveCommand != null)
   {
     origin = CreatePrimitiveCommand.GetOrigin(); 
     // The Y direction is the product normal * xAxis of the unitized axis and the command's X
     // axis, unitized.
     normal = CreatePrimitiveCommand.GetAxis();
     normal.Unitize();
     xAxis = CreatePrimitiveCommand.GetXAxis(); 
     yAxis = normal * xAxis;
     yAxis.Unitize();

     // The X axis is projected onto the plane with the axis as normal, so the placement receives
     // an X direction lying in that plane.
     IwGeometryUtilities.VectorProjectToPlane(xAxis, normal, out dummy);
     dummy.Unitize();
     var placement = new IwAxis2Placement(origin, dummy, yAxis);

     XFormGizmo.LocalPlacement =  placement;
   }

   
 }
 
 public void OnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
 {
   // THe external selction status here has been changed from within the command because we turned it off when the intersect swith was line goes away 
   // Or when the placement was deleted after a successful intersect. 
   if (propChangeArg.PropertyName == "ExternalSelection2Status" || 
       propChangeArg.PropertyName == "ExternalSelection3Status")
   {
     // Returns before the repaint flag is raised, so these two properties cause no invalidation,
     // update or repaint.
     return; 
   }
   
   GlobalCore.RepaintAllViewsDisabled = true; 
   try
   {
     if (propChangeArg.PropertyName == "PostCreationOperation")
     {
       // Combine makes the part's previous BREP operand visible; any other operation hides it. A
       // null result changes nothing.
       if (CreatePrimitiveCommand.PostCreationOperation == IwPostCreationOperation.Combine)
       {
         // Find the previous BREP and set it visible again (because it will be wrong
         // and show UNION (test)    
         var command = CreatePrimitiveCommand.FindPreviousBrepOperandInPart(CreatePrimitiveCommand.OwningPart);
         if (command != null)
         {
           command.IsNodeVisible = true;
         }
       }
       else
       {
         // We need to hide the previous BREP if we find it; We don't need it for SUBTRACT 
         var command = CreatePrimitiveCommand.FindPreviousBrepOperandInPart(CreatePrimitiveCommand.OwningPart);
         if (command != null)
         {
           command.IsNodeVisible = false;
         }
       }
       GlobalCore.UICallback.RefreshObjectViewer();
     }
     
     if (propChangeArg.PropertyName == "AxisDefinition")
     {
       var predef = CreatePrimitiveCommand.AxisDefinition; 
       // The previous value is saved and restored rather than set to false, so a caller that
       // already disabled updates keeps them disabled.
       var storeDisable = DisableCommandUpdateMethod; 
       DisableCommandUpdateMethod = true;
       // Presets write a unit vector into Axis; an AxisDefinition value not listed leaves Axis as
       // it was.
       switch (predef)
       {
         case IwAxisDefinitionType.ZAxis:
           CreatePrimitiveCommand.AxisX = new Distance(0.0);
           CreatePrimitiveCommand.AxisY = new Distance(0.0);
           CreatePrimitiveCommand.AxisZ = new Distance(1.0);
           break;
         case IwAxisDefinitionType.XAxis:
           CreatePrimitiveCommand.AxisX = new Distance(1.0);
           CreatePrimitiveCommand.AxisY = new Distance(0.0);
           CreatePrimitiveCommand.AxisZ = new Distance(0.0);
           break;
         case IwAxisDefinitionType.YAxis:
           CreatePrimitiveCommand.AxisX = new Distance(0.0);
           CreatePrimitiveCommand.AxisY = new Distance(1.0);
           CreatePrimitiveCommand.AxisZ = new Distance(0.0);
           break;
         case IwAxisDefinitionType.NegativeZAxis:
           CreatePrimitiveCommand.AxisX = new Distance(0.0);
           CreatePrimitiveCommand.AxisY = new Distance(0.0);
           CreatePrimitiveCommand.AxisZ = new Distance(-1.0);
           break;
         case IwAxisDefinitionType.NegativeXAxis:
           CreatePrimitiveCommand.AxisX = new Distance(-1.0);
           CreatePrimitiveCommand.AxisY = new Distance(0.0);
           CreatePrimitiveCommand.AxisZ = new Distance(0.0);
           break;
         case IwAxisDefinitionType.NegativeYAxis:
           CreatePrimitiveCommand.AxisX = new Distance(0.0);
           CreatePrimitiveCommand.AxisY = new Distance(-1.0);
           CreatePrimitiveCommand.AxisZ = new Distance(0.0);
           break;
         
       }
       var axis = CreatePrimitiveCommand.GetAxis(); 
       var xAxis = CreatePrimitiveCommand.GetXAxis();
       var dummy = new IwVector3d();
       // The current X axis is projected onto the plane perpendicular to the new axis. It is zero
       // when X lies along the axis: for example, axis (0,0,1) with X (0,0,1) projects to (0,0,0).
       // In that case MakeUnitOrthoVectorsFromZ supplies the start direction instead.
       IwGeometryUtilities.VectorProjectToPlane(xAxis, axis, out dummy); 
       if (dummy.Length() > 0.0)
       {
         dummy.Unitize(); 
         CreatePrimitiveCommand.SetStartDirection(dummy); 
       }
       else
       {
         var x = new IwVector3d();
         var y = new IwVector3d();
         axis.MakeUnitOrthoVectorsFromZ(default, out dummy, out x, out y);
         CreatePrimitiveCommand.SetStartDirection(dummy);
       }

       SnapGizmoPlacements();

       DisableCommandUpdateMethod = storeDisable;
     }
     
     
     if (propChangeArg.PropertyName == "StartDefinition")
     {
       var predef = CreatePrimitiveCommand.StartDefinition;
       var storeDisable = DisableCommandUpdateMethod; 
       DisableCommandUpdateMethod = true;
       // Same steps as the AxisDefinition branch, but the preset is written into Start.
       switch (predef)
       {
         case IwAxisDefinitionType.ZAxis:
           CreatePrimitiveCommand.StartX = new Distance(0.0);
           CreatePrimitiveCommand.StartY = new Distance(0.0);
           CreatePrimitiveCommand.StartZ = new Distance(1.0);
           break;
         case IwAxisDefinitionType.XAxis:
           CreatePrimitiveCommand.StartX = new Distance(1.0);
           CreatePrimitiveCommand.StartY = new Distance(0.0);
           CreatePrimitiveCommand.StartZ = new Distance(0.0);
           break;
         case IwAxisDefinitionType.YAxis:
           CreatePrimitiveCommand.StartX = new Distance(0.0);
           CreatePrimitiveCommand.StartY = new Distance(1.0);
           CreatePrimitiveCommand.StartZ = new Distance(0.0);
           break;
         case IwAxisDefinitionType.NegativeZAxis:
           CreatePrimitiveCommand.StartX = new Distance(0.0);
           CreatePrimitiveCommand.StartY = new Distance(0.0);
           CreatePrimitiveCommand.StartZ = new Distance(-1.0);
           break;
         case IwAxisDefinitionType.NegativeXAxis:
           CreatePrimitiveCommand.StartX = new Distance(-1.0);
           CreatePrimitiveCommand.StartY = new Distance(0.0);
           CreatePrimitiveCommand.StartZ = new Distance(0.0);
           break;
         case IwAxisDefinitionType.NegativeYAxis:
           CreatePrimitiveCommand.StartX = new Distance(0.0);
           CreatePrimitiveCommand.StartY = new Distance(-1.0);
           CreatePrimitiveCommand.StartZ = new Distance(0.0);
           break;
         
       }
       var axis = CreatePrimitiveCommand.GetAxis(); 
       var xAxis = CreatePrimitiveCommand.GetXAxis();
       var dummy = new IwVector3d();
       IwGeometryUtilities.VectorProjectToPlane(xAxis, axis, out dummy); 
       if (dummy.Length() > 0.0)
       {
         dummy.Unitize(); 
         CreatePrimitiveCommand.SetStartDirection(dummy); 
       }
       else
       {
         var x = new IwVector3d();
         var y = new IwVector3d();
         axis.MakeUnitOrthoVectorsFromZ(default, out dummy, out x, out y);
         CreatePrimitiveCommand.SetStartDirection(dummy);
       }
       SnapGizmoPlacements();
       
       DisableCommandUpdateMethod = storeDisable;
     }
     // Every property change that reaches this point invalidates shader and geometry, even when no
     // branch above matched.
     CreatePrimitiveCommand.Invalidate(ValidationTypes.Shader | ValidationTypes.Geometry);
     // The forced update and the update of commands below this one in the stack run only when no
     // caller has disabled command updates.
     if (!DisableCommandUpdateMethod)
     {
       UpdateMyCommandByForce();
       var tCommand = CurrentCommand as AbstractTopLevelCommand; 
       tCommand.UpdateBelowMeInCommandStack();
       tCommand.IsNodeVisible = true; // Need to reset this since the lines may cover the solid 
     }
   }
   finally
   {
     // Repaints are re-enabled even if the handling above throws.
     GlobalCore.RepaintAllViewsDisabled = false; 
     Global.RepaintAllViews();
   }
 }
 
 public override void Render(Viewport viewport)
 {
   var ns = SelectedPoints.Size; 
   
   base.Render(viewport);
   
   if (SelectedPoints.Size > 0)
   {
     var z = 0; 
     foreach (var sp in SelectedPoints)
     {
       // px is the world size of one pixel at the point, so 50 * px along the Z axis gives a red
       // line about 50 pixels long on screen at any zoom.
       var px = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(sp.Placement.Origin); 
       var p1 = sp.Placement.Origin; 
       var p2 = sp.Placement.Origin + 50.0 * px * sp.Placement.ZAxis;
       viewport.DrawScreenSpaceLine(p1, p2, Global.PlatformSettings.EdgeThicknessPixels, 
        ConvertColors.IwColorFromWMColor(Colors.Red), true);

       z++;
       // Only the first selected point is drawn.
       break; // JUst do the first one for now  
     }
   }

   if (Global.PlatformSettings.DisplayCommandModeHelp)
   {
     // The help text is drawn only in the active viewport and only when DisplayCommandModeHelp is
     // on.
     if (viewport == Global.ActiveViewport)
     {
       Viewport.DrawHelpStringsOnScreen(
         new[]
         {
           "Right Click to Accept"
         }, 5, 30, Global.PlatformSettings.TextColor);
       
     }
   }
 }
 
 
 
 public override void BeginMode()
 {

   GlobalCore.RepaintAllViewsDisabled = true; 
   Global.DynamicModeActive = true; 
   try
   {

     if (CreatePrimitiveCommand != null)
     {
       // Executes the command once, then subscribes OnPropertyChange before base.BeginMode;
       // EndMode unsubscribes it.
       CreatePrimitiveCommand.PublicExecuteInternal(); 
       CreatePrimitiveCommand.PropertyChanged += this.OnPropertyChange;
     }

     base.BeginMode(CurrentCommand);

     if (CreatePrimitiveCommand != null)
     {
       // Gizmos shown by base.BeginMode are hidden again while placement follows the cursor.
       if (CreatePrimitiveCommand.DynamicPlacementMode)
       {
         this.HideGizmos(); 
       }
     }

     CurrentCommand.IsNodeVisible = true; //Should have internal method  
     CurrentCommand.UpdateAllCommandSelectionLists();

     if (CurrentTopLevelCommand.GeometryObject != null)
     {
       // The mode's own geometry is made unselectable; EndMode sets it selectable again.
       CurrentTopLevelCommand.GeometryObject.IsNodeSelectable = false;
     }
   }
   finally
   {
     if (CreatePrimitiveCommand != null)
     {
       // DynamicModeActive stays true for as long as dynamic placement is on, and is cleared here
       // otherwise.
       if (CreatePrimitiveCommand.DynamicPlacementMode == false)
       {
        Global.DynamicModeActive = false; 
       }
     }
     GlobalCore.UICallback.RefreshObjectViewer();
     GlobalCore.RepaintAllViewsDisabled = false; 
     Global.RepaintAllViews();
   }
 }
 
 public override void EndMode(bool cancelCommand)
 {
   // Undoes what BeginMode set up, before base.EndMode runs.
   if (CreatePrimitiveCommand != null)
   {
     if (CreatePrimitiveCommand.GeometryObject != null)
     {
       CreatePrimitiveCommand.GeometryObject.IsNodeSelectable = true; 
     }
     CreatePrimitiveCommand.PropertyChanged -= this.OnPropertyChange;
   }


   
   base.EndMode(cancelCommand);
 }
}
