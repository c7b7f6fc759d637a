using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using Teltazo.CoreBrep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Extensions;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.CoreBrep
{
    /// <summary>
    /// Command mode for shelling one brep: faces picked here are the faces left open, and every
    /// other visible, unsuppressed object is hidden while the mode runs and shown again in EndMode.
    /// </summary>
    public class BrepShellCmdMode : VPGATopLevelSubObjectSelectionCmdMode
    {
        #region Private Properties

        /// <summary>
        /// Holds only the objects BeginMode itself hid, so EndMode makes visible again exactly
        /// those and leaves objects the user had hidden alone.
        /// </summary>
        IwTArray<GraphicObject> hiddenObjects = new IwTArray<GraphicObject>();
        /// <summary>
        /// HideEdges value of the original brep from before BeginMode forced edges on; EndMode puts
        /// it back.
        /// </summary>
        private bool saveHideEdges;

        #endregion

        [DialogDefaultableAttribute()]
        public double ShellDistance
        {
            // Reads through to the command, so the shown value is always the command's current
            // distance in units.
            get { return CurrentCommand.ShellDistance.DistanceInUnits; }
            set
            {
                // We do NOT have to release the pointer to CurrentCommand.ShellDistance before we set this.
                CurrentCommand.ShellDistance = new Distance(value);
            }
        }

        [DialogDefaultableAttribute()]
        public double QuadSizePercentage
        {
            get { return CurrentCommand.QuadSizePercentage; }
            set { CurrentCommand.QuadSizePercentage = value; }
        }

        [DialogDefaultableAttribute()]
        public bool ShellOutward
        {
            get { return CurrentCommand.ShellOutward; }
            set { CurrentCommand.ShellOutward = value; }
        }

        public ObservableCollection<string> ShellFacesSelectionList { get; set; }

        public BrepShellCmd CurrentCommand
        {
            get
            {
                return AbstractCurrentCommand as BrepShellCmd;
            }
            set
            {
                AbstractCurrentCommand = value;
            }
        }

        public override void SetSelectionFilters()
        {
            AddToSelectionOption = false;
            ToggleSelectionOption = true;
            CurrentSubObjectType = SubObjectType.SO_FACE;
        }


        // synchronize the selection of faces with the custom selection list in the command.
        public void UpdateSelection()
        {
            // The selection lives on the original brep's executive, so this mode only works when
            // the original object is a VPGABrepObject.
            var brepObj = CurrentCommand.OriginalGraphicObject as VPGABrepObject;
            if (brepObj == null) { IwAssert.Fails(); }
            var sel = brepObj.BrepExec.CurrentSelection;
            if (sel != null)
            {
                // first select all the faces
                var ordinals = sel.GetSelectedIds();
                var brep = brepObj.Brep;
                // Both lists are rebuilt from scratch on every call, so a face toggled off drops
                // out and no face is listed twice.
                ShellFacesSelectionList.Clear();
                CurrentCommand.ShellFaces.ReSet();
                foreach (var ord in ordinals)
                {
                    CurrentCommand.ShellFaces.Add(ord);
                    // Add to the custom list for the propertyeditor UI.
                    StringBuilder sb = new StringBuilder();
                    // An ordinal of 7, for example, appears in the property editor as "Face_7".
                    sb.AppendFormat("Face_{0}", ord);
                    ShellFacesSelectionList.Add(sb.ToString());
                }
            }
        }



        #region Handling Command Mode Selection

        public BrepShellCmdMode(AbstractGeomObject geomObj, BrepShellCmd optExistingShellCommand)
            : base(geomObj)
        {
            // A non-null command means an existing history step is being edited; null means a new
            // shell is being created.
            CurrentCommand = optExistingShellCommand;
            if (CurrentCommand == null)
            { // No existing command so lets create a new one...

                CurrentCommand = new BrepShellCmd(geomObj as VPGABrepObject);
                Dictionary<string, object> tempDlgDefaults = new Dictionary<string, object>();
                // These entries are added to a local dictionary that nothing below reads; the
                // values actually applied come from Global.GetCommandDialogDefaultValue.
                tempDlgDefaults.Add("BrepShellCmd.ShellPercentage", 1);
                tempDlgDefaults.Add("BrepShellCmd.ShellOutward", false);

                // The distance default is stored under the "ShellPercentage" key, matching
                // SaveParametersAsDefault, so both places must keep the same key.
                object defaultValue = Global.GetCommandDialogDefaultValue("BrepShellCmd.ShellPercentage");
                if (defaultValue != null)
                {
                    // Each cast assumes the saved default has the property's type, as
                    // SaveParametersAsDefault writes it; a value of another type would throw here.
                    ShellDistance = (double)defaultValue;
                }
                defaultValue = Global.GetCommandDialogDefaultValue("BrepShellCmd.QuadSizePercentage");
                if (defaultValue != null)
                {
                    QuadSizePercentage = (double)defaultValue;
                }
                defaultValue = Global.GetCommandDialogDefaultValue("BrepShellCmd.ShellOutward");
                if (defaultValue != null)
                {
                    ShellOutward = (bool)defaultValue;
                }
            }
            else
            {
                // We've got an existing command that we're editing, so we can change history and modify
                // old commands.  Lets set some stuff up, so that everything is consistent when we end command mode.
                CurrentCommand.StartEditing();


                // Assigns the values the command already holds back through the setters; only
                // distance and quad size are handled, and ShellOutward is left as it is.
                ShellDistance = CurrentCommand.ShellDistance.DistanceInUnits;
                QuadSizePercentage = CurrentCommand.QuadSizePercentage;
            }
            // The mode starts without preview, so BeginMode shows the original object rather than
            // the result.
            PreviewCommand = false;

            // Created last, yet before BeginMode calls UpdateSelection, which clears and fills
            // this list.
            ShellFacesSelectionList = new ObservableCollection<string>();
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            UpdateCommand();
        }

        /// <summary>
        /// Re-paints screen
        /// </summary>
        public void UpdateCommand()
        {
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Users will rarely ever use this function.  It's ideal purpose is to capture common values 
        /// used in dialog displays to be carried into the next loaded document.
        /// </summary>
        public override void SaveParametersAsDefault()
        {
            // Key names must match those read in the constructor, or saved defaults are never
            // picked up.
            Global.AddCommandDialogDefault("BrepShellCmd.ShellPercentage", ShellDistance);
            Global.AddCommandDialogDefault("BrepShellCmd.QuadSizePercentage", QuadSizePercentage);
            Global.AddCommandDialogDefault("BrepShellCmd.ShellOutward", ShellOutward);
        }

        public override void Render(Viewport viewport)
        {
            // no need for OpenGL stuff here - the viewport is already instantiated and ready to go.
            if (viewport == Global.ActiveViewport)
            {
                if(Global.PlatformSettings.DisplayCommandModeName)
                {
                    int offsetY = 5;
                    int advanceY = 18;
                    Viewport.DrawStringOnScreen("Select All: Ctrl-A", 5, offsetY += advanceY, Global.PlatformSettings.TextColor);
                    Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", 5, offsetY += advanceY, Global.PlatformSettings.TextColor);
                    Viewport.DrawStringOnScreen("Modify Radius: Mouse Wheel", 5, offsetY += advanceY, Global.PlatformSettings.TextColor);
                    Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB", 5, offsetY += advanceY, Global.PlatformSettings.TextColor);
                    Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key", 5, offsetY += advanceY, Global.PlatformSettings.TextColor);
                }

                // Overdrawing overlay for box selection. Clumsy but it works for now.
                if(DraggingWithLMBDown && BoxSelection)
                {
                    Color color = Color.Red;
                    // The box turns purple when the drag runs from right to left, marking the
                    // other box-selection style.
                    if (MouseDownPt.x > LastMouseDragPoint.x) { color = Color.Purple; }

                    Viewport.DrawScreenSpaceLine(new IwVector2d(MouseDownPt.x, MouseDownPt.y), new IwVector2d(LastMouseDragPoint.x, MouseDownPt.y), color);
                    Viewport.DrawScreenSpaceLine(new IwVector2d(LastMouseDragPoint.x, MouseDownPt.y), new IwVector2d(LastMouseDragPoint.x, LastMouseDragPoint.y), color);
                    Viewport.DrawScreenSpaceLine(new IwVector2d(LastMouseDragPoint.x, LastMouseDragPoint.y), new IwVector2d(MouseDownPt.x, LastMouseDragPoint.y), color);
                    Viewport.DrawScreenSpaceLine(new IwVector2d(MouseDownPt.x, LastMouseDragPoint.y), new IwVector2d(MouseDownPt.x, MouseDownPt.y), color);
                }

                if(m_TemporaryLines.Size > 0)
                {
                    // Draw a preview of the hovered edge
                    IwTArray<IwVector3d> startPts = new IwTArray<IwVector3d>();
                    IwTArray<IwVector3d> endPts = new IwTArray<IwVector3d>();
                    // m_TemporaryLines holds pairs of points, start then end, so an odd count
                    // would read past the last pair.
                    for (int i = 0; i < m_TemporaryLines.Size; i += 2)
                    {
                        // Points are stored in object space and are moved to world space before
                        // drawing.
                        var startPt = GeomObject.PointInWorldSpace(m_TemporaryLines[i]);
                        var endPt = GeomObject.PointInWorldSpace(m_TemporaryLines[i + 1]);

                        // Store the points for drawing later.
                        startPts.Add(startPt);
                        endPts.Add(endPt);
                    }
                    // Drawn two pixels thicker than normal edges so the hovered edge stands out.
                    Global.ActiveViewport.DrawScreenSpaceLines(startPts, endPts, Global.PlatformSettings.EdgeThicknessPixels + 2, Global.PlatformSettings.HoverHighlightColor, true);
                }
            }
        }

        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        #endregion

        #region Entering Command Mode Specific Code

        public override void BeginMode()
        {
            // Every step below dereferences CurrentCommand, so the constructor must have set it.
            if (CurrentCommand == null) { IwAssert.Fails(); }

            // Prepare for preview command
            if (PreviewCommand)
            {
                CurrentCommand.ResultingGraphicObject.IsVisible = true;
                CurrentCommand.ResultingGraphicObject.IsSuppressed = false;
                CurrentCommand.ResultingGraphicObject.UseTransparency = false;
                CurrentCommand.OriginalGraphicObject.IsVisible = false;
            }
            else
            {
                CurrentCommand.ResultingGraphicObject.IsVisible = false;
                CurrentCommand.OriginalGraphicObject.IsVisible = true;
                CurrentCommand.OriginalGraphicObject.IsSuppressed = false;
            }

            // make sure the other stuff doesn't show.
            hiddenObjects.ReSet();
            foreach (GraphicObject gobj in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                // The original and the result stay visible because the mode manages their
                // visibility itself.
                if (gobj != CurrentCommand.ResultingGraphicObject && gobj != CurrentCommand.OriginalGraphicObject)
                {
                    // Only objects that are really visible are hidden, so EndMode does not reveal
                    // objects that started out hidden.
                    if (gobj.IsVisible && !gobj.IsSuppressed)
                    {
                        hiddenObjects.Add(gobj);
                        gobj.IsVisible = false;
                    }
                }
            }

            VPGABrepObject brepObj = CurrentCommand.OriginalGraphicObject as VPGABrepObject;
            if (brepObj == null) { IwAssert.Fails(); }

            saveHideEdges = brepObj.HideEdges;
            // Edges are forced on while the mode runs; the saved value is restored in EndMode.
            brepObj.HideEdges = false;
            GeomObject = brepObj;

            // An object without a parent is not in the scene, so it is added to the container to
            // be drawn and picked.
            if (GeomObject.Parent == null)
            {
                Global.OpenContext.GraphicObjContainer.AddChild(GeomObject);
                GeomObject.IsVisible = true;
            }
            // turn off drawing of the final results
            CurrentCommand.ResultingGraphicObject.IsVisible = false;

            
            // sync the custom property UI for selection with current Selection in the executive.
            UpdateSelection();

            // Clear the selection in the executive once we've modified the original object. We need to be done
            // with the selection so that the above update will save out the information.
            Global.OpenContext.ObjectExec.ClearSelection();

            // Get the UI going for the shell faces list.
            GlobalFramework.UICallback.SetPropertyGridObject(this);

            ((AbstractGeomObject)GeomObject).Invalidate(ValidationTypes.Graph);
            Global.RepaintAllViews();
        }

        #endregion

        #region Exiting From Command Mode Specific Code

        #region Selection related
        /// Notifications
        /// This works the same as a SelectByOrdinals except it assumes that context has been validated
        public override void ToggleSelection(IwTArray<int> ordinals, bool toggleOffOnly = false)
        {
            base.ToggleSelection(ordinals, toggleOffOnly);
            // Keeps the command's ShellFaces and the UI list matching the executive's selection
            // after every toggle.
            UpdateSelection();
        }

        public override void ToggleSelection(int ordinal)
        {
            // The single-ordinal overload does not resync the face list; only the array overload
            // calls UpdateSelection.
            base.ToggleSelection(ordinal);       
        }
        #endregion


        public override void PreviewCommandOn()
        {
            if (CurrentCommand != null)
            {
                // The command is executed before preview is switched on, so the preview shows
                // current parameters.
                CurrentCommand.PublicExecuteInternal();
                CurrentCommand.SetPreview(true);
                Global.RepaintAllViews();
            }
        }

        public override void PreviewCommandOff()
        {
            if (CurrentCommand != null)
            {
                CurrentCommand.SetPreview(false);
            }
        }

        public override bool RightClickExitsCommandMode()
        {
            // Don't exit Command  Mode until we explictly tell it to do so
            return false;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            GlobalFramework.UICallback.SetPropertyGridObject(null);
            // Lets make sure that all the objects that we hid return
            foreach (GraphicObject gobj in hiddenObjects)
            {
                // Restores visibility before the commit or cancel below, whichever path is taken.
                gobj.IsVisible = true;
            }

            // 1. Figure out what original object was, and change it's output to this new CurrentCommand.
            // 2. Disconnect pointers and clear selection list
            // 3. Kick off the re-calculation of all commands
            DisconnectSelectionCallbacks();

           
            VPGABrepObject brepObj = CurrentCommand.OriginalGraphicObject as VPGABrepObject;
            if (brepObj == null) { IwAssert.Fails(); }
            // Restored on every exit path, both cancel and commit.
            brepObj.HideEdges = saveHideEdges;

            brepObj.BrepExec.ClearSelection();

            if (cancelCommand)
            {
                if (CurrentCommand.AreEditingExistingCommand)
                {
                    CurrentCommand.CancelEditing();
                    // An edited command that is cancelled reverts to its saved state and is rolled
                    // forward again so later history stays consistent.
                    CurrentCommand.RollForward();
                }
                else
                {
                    // A new command that is cancelled was never put into history, so it is only
                    // disposed and the original object is selected again.
                    Global.OpenContext.ObjectExec.Select(CurrentCommand.OriginalGraphicObject);
                    CurrentCommand.Dispose(); // Since we're not really executing this guy, no need to go through the whole RollBack code...
                }
            }
            else
            {

                // When preview is on, the command has already been executed in PreviewCommandOn,
                // so it is not run a second time.
                if (!PreviewCommand)
                {
                    // Save out the results of Execute command!
                    CurrentCommand.PublicExecuteInternal();
                }

                if (!CurrentCommand.AreEditingExistingCommand)
                {
                    // Update the graph accordingly...
                    VPGABrepObject parentBrepObject = CurrentCommand.OriginalGraphicObject as VPGABrepObject;
                    if (parentBrepObject == null) { IwAssert.Fails(); }

                    // Order matters: the command is taken off the parent's outputs first so that
                    // TransferOutputsTo moves only the other outputs to the result, and then it is
                    // re-attached to the parent.
                    parentBrepObject.RemoveOutput(CurrentCommand);
                    parentBrepObject.TransferOutputsTo(CurrentCommand.ResultingGraphicObject);
                    parentBrepObject.AddOutput(CurrentCommand);
                    // After the swap the result takes the original's object ID, so references to
                    // that ID now resolve to the shelled brep.
                    Global.OpenContext.GraphicObjContainer.SwapObjectIDS(parentBrepObject, CurrentCommand.ResultingGraphicObject);
                }

                (CurrentCommand.ResultingGraphicObject as VPGABrepObject).Brep.IDMappersGenerateUniqueIDs();

                // Send the command's effects all the way down the history/time-line.  Notifying everyone consequently...
                // We've got to do this outside of our loop checking for state.
                CurrentCommand.RollForward();

                // Have to call this, because the call to Roll forward merely sets 
                //  an invalidation flag.  It doesn't send out notifications...
                CurrentCommand.NotifyForward(Notification.GEOMOBJ_CHANGED);

                // accept any changes to the command
                CurrentCommand.AcceptEditing();

                // Replays the whole history so that every step after this one is recomputed.
                Global.OpenContext.HistoryContainer.RollForwardToEnd();

                Global.RepaintAllViews();
            }
        }

        #endregion

        #region Gizmo code
        // Level I stuff.
        public override void CreateGizmos()
        {
        }
        public override void SetGizmoVisibility(bool areGizmosVisible)
        {
        }
        #endregion
        #region ToString override
        public override string ToString()
        {
            return "Brep Shelling Command Mode";
        }
        #endregion
    }
}
