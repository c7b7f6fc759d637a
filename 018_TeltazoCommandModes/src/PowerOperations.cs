/*
 * Command modes that run the interactive editing of solid operations such as thicken and shell,
 * from the start of an edit to its accept or cancel. BeginMode snapshots state (pattern
 * parameters, history visibility), sets which of operand and result is shown, and re-selects the
 * command's stored external selections. EndMode either cancels (restore and roll forward an
 * existing command, or roll back and dispose a new one) or accepts (re-execute, reject an empty
 * result, then accept). The axis-selection subclass adds picking: MouseMoveXY stores the hit under
 * the mouse and MouseDown consumes it, either to toggle pattern-profile suppression or to add to
 * the active external selection. Concrete modes set up the command in their constructors, so
 * BeginMode must run before EndMode and laterVisibility only exists once BeginMode has run.
 */
namespace Teltazo.CommandModes {
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGATopLevelObjects.Diagnostics;
    using Teltazo.VPGATopLevelObjects.ObjectLevel;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json.Nodes;

    /// <summary>
    /// Base mode for editing one brep command whose type is CMDTYPE; BeginMode and EndMode bracket
    /// the edit, and EndMode routes to the cancel or accept path in EndModeCore.
    /// </summary>
    public abstract class AbstractBrepOperationCmdMode<CMDTYPE> : AbstractTopLevelCommandMode
                            where CMDTYPE : AbstractTopLevelBrepCommand
    {
        /// <summary>
        /// Created in BeginMode and restored in EndMode's finally block; it stays null if EndMode
        /// runs without a prior BeginMode, hence the null-conditional there.
        /// </summary>
        BrepHistoryVisibility laterVisibility;
        /// <summary>
        /// The as-cast gives null whenever CurrentCommand is not a CMDTYPE; the setter writes the
        /// shared CurrentCommand, so subclass constructors can replace the command the base
        /// received.
        /// </summary>
        public CMDTYPE BrepCommand { get => CurrentCommand as CMDTYPE; set => CurrentCommand = value; }

        /// <summary>
        /// When true, BeginMode skips the pattern snapshot and clears AreEditingExistingCommand,
        /// which sends a later cancel down the rollback-and-dispose branch.
        /// </summary>
        private readonly bool isNewCommand;
        /// <summary>
        /// Filled only when an existing PatternCmd is edited; EndModeCore restores from it on
        /// cancel only when it is non-null.
        /// </summary>
        private Dictionary<string, object> savedPatternParameters;

        public AbstractBrepOperationCmdMode(AbstractTopLevelBrepCommand command, bool isNewCommand = false)
                                                : base(command)
        {
            this.isNewCommand = isNewCommand;
        }

        /// <summary>
        /// Only raises an assert message; no mode state changes on pause.
        /// </summary>
        public override void PauseMode() {
            IwAssert.Message("Pause Mode");
        }

        public override void BeginMode() {
            // If we are editing a PatternCmd (not creating a new one), save
            // parameters so we can restore them on cancel
            if (BrepCommand is PatternCmd && !isNewCommand) {
                // The snapshot is taken before base.BeginMode and before any parameter edits, so a
                // cancel can return the command to its values at entry.
                savedPatternParameters = new Dictionary<string, object>();
                BrepCommand.SaveAllParametersToDictionary(savedPatternParameters);
            }

            // The flag is cleared after the base call, so whatever the base sets it to, a new
            // command ends up not editing an existing one.
            base.BeginMode();

            // this is a very brute force way to let the higher level logic start editing this command...but if we don't do
            // this it won't let us edit commands that have been accepted in the graph....
            if (isNewCommand)
                BrepCommand.AreEditingExistingCommand = false;

            // Enables the graphics toolbar commands for the edit; EndModeCore turns them back off
            // with (false, false).
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);

            // The assert only reports; execution carries on to the lines below.
            if (BrepCommand == null)
                IwAssert.Fails();

            // Captured before the stack below is turned off, so Restore can put back the
            // visibility that existed at this point.
            laterVisibility = new BrepHistoryVisibility(BrepCommand);
            this.BrepCommand.TurnOffBelowMeInCommandStack(true);

            // For PatternCmd editing, explicitly restore history visibility after turning off
            // This ensures ResultingPartBrep shows the history-based result (the old pattern)
            if (BrepCommand is PatternCmd)
                laterVisibility.Restore();

            // set visibility for preview brep...and also deal with command visibility from end mode
            if (this.PreviewCommand)
            {
                // Preview case: the result is shown opaque while the operand and the command node
                // are hidden.
                this.BrepCommand.ResultingPartBrep.IsNodeVisible = true;
                this.BrepCommand.ResultingPartBrep.UseTransparency = false;
                this.BrepCommand.OriginalBrepOperand.IsNodeVisible = false;
                this.BrepCommand.IsNodeVisible = false;
            }
            else
            {
                // Non-preview case: only the original operand is shown. The concrete modes in this
                // file set PreviewCommand to false in their constructors, so this branch runs
                // unless it is changed before BeginMode.
                this.BrepCommand.IsNodeVisible = false;
                this.BrepCommand.ResultingPartBrep.IsNodeVisible = false;
                this.BrepCommand.OriginalBrepOperand.IsNodeVisible = true;
            }

            // Disabling this because there is currently no Draw methods that are executed during DisableCommandUpdateMethod. and, it disables parameter expressions
            this.BrepCommand.DisableCommandUpdateMethod = true;  // we are editing parameters...to get faster performance otherwise we have to wait 
            //                                                      (FYI the command mode paramter packges should not need this feature....)

            // set external selections to something to operate on
            if( this.BrepCommand.ExternalSelection != null)
            {
                // Each stored group is matched by GUID to a top-level object and its sub-objects
                // are selected again; groups whose object is not found are skipped by the
                // null-conditional call.
                foreach ( IwSelectionGroup sg in BrepCommand.ExternalSelection.SelectionGroups) 
                {
                    AbsGeometricObject sgObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(sg.TopLevelObjectUniqueGUID);

                    sgObject?.SelectSubObjectsUsingSelectionGroup(sg);
                }
            }
        }

        /// <summary>
        /// The diagnostic mutation records whether this end is a cancel. Visibility is restored in
        /// the finally block even if EndModeCore throws, while Complete is reached only when no
        /// exception escapes; the using block disposes the mutation in both cases.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticTopLevelJournal.BeginEndEditing(BrepCommand, cancelCommand);

            try
            {
                this.EndModeCore(cancelCommand);
            }
            finally
            {
                this.laterVisibility?.Restore();
            }

            diagnosticMutation?.Complete();
        }

        private void EndModeCore(bool cancelCommand)
        {
            // Reverses the toolbar enabling from BeginMode and clears the property grid before any
            // command state changes.
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
            GlobalCore.UICallback.SetPropertyGridObject(null);
            // clear selection..
            this.BrepCommand.OriginalBrepOperand?.AbsExecutive?.ClearSelection();

            if (cancelCommand)
            {
                // Cancel of an existing command: cancel editing, restore the pattern snapshot if
                // one exists, then roll forward. Cancel of a new command: roll back, select the
                // operand, then dispose.
                if (this.BrepCommand.AreEditingExistingCommand)
                {
                    this.BrepCommand.CancelEditing();

                    // Restore saved PatternCmd parameters before re-validating
                    if (this.savedPatternParameters != null)
                    {
                        // Notifications are off while the saved values are loaded, so each
                        // assignment does not set off change handling; the finally block turns
                        // them back on even if loading fails.
                        this.BrepCommand.DisablePropertyChangeNotification = true;
                        try
                        {
                            this.BrepCommand.LoadAllParametersFromDictionary(this.savedPatternParameters);
                        }
                        finally
                        {
                            this.BrepCommand.DisablePropertyChangeNotification = false;
                        }
                        // Re-execute to restore native AllPieceFaces/AllPieceEdges from the original command state
                        this.BrepCommand.PublicExecuteInternal();
                    }

                    // update the view because we previewed the operation
                    this.BrepCommand.RollForward();
                }
                else
                {
                    // Rollback handles command highlighting, mngr visibility, and removing the command from
                    // the command tree.  We read ResultingPartBrep but no longer touch its visibility here.
                    this.BrepCommand.RollBack();

                    // Leaves the operand as the sole selection after a cancelled new command.
                    Global.OpenContext.ObjectExec.Select(this.BrepCommand.OriginalBrepOperand, SelectAction.ClearSelectionListFirst);

                    // Disposed last, after RollBack and after its OriginalBrepOperand has been
                    // used for the selection.
                    this.BrepCommand.Dispose();
                }
            }
            else  // command was accepted...
            {

                // Only a non-preview command is re-executed here. The OR-ed ValidationTypes.None
                // terms add no bits, so the first call is in effect Invalidate(Geometry), and the
                // next two only carry SketchConstraints.
                if (!this.BrepCommand.PreviewCommand)
                {
                    this.BrepCommand.Invalidate(
                        ValidationTypes.None |
                        ValidationTypes.Geometry |
                        ValidationTypes.None);

                    // Executes after the geometry invalidation so the result is rebuilt from the
                    // current parameters; SetPreview(true) follows the execution.
                    this.BrepCommand.PublicExecuteInternal();
                    this.BrepCommand.SetPreview(true);

                    this.BrepCommand.Invalidate(
                        ValidationTypes.SketchConstraints |
                        ValidationTypes.None |
                        ValidationTypes.None);

                    this.BrepCommand.ResultingPartBrep.Invalidate(
                        ValidationTypes.SketchConstraints |
                        ValidationTypes.None |
                        ValidationTypes.None);

                    this.BrepCommand.ResultingPartBrep.Invalidate(
                     ValidationTypes.None );

                    // Passes the geometry invalidation on to whatever depends on the result.
                    this.BrepCommand.ResultingPartBrep.InvalidateForward(
                        ValidationTypes.None |
                        ValidationTypes.Geometry |
                        ValidationTypes.None);
                }

                VPGABrepObject res = BrepCommand.ResultingPartBrep;

                // A null brep or one with zero faces is treated as a failed operation: the command
                // is rolled back, and an existing one is cancelled and rolled forward to its prior
                // state while a new one is disposed.
                if (res?.Brep == null || res.Brep.GetFaces().Size == 0)
                {
                    this.BrepCommand.RollBack();
                    if (this.BrepCommand.AreEditingExistingCommand)
                    {
                        this.BrepCommand.CancelEditing();
                        this.BrepCommand.RollForward();
                    }
                    else
                        this.BrepCommand.Dispose();
                    // The early return skips the acceptance steps and base.EndMode; EndMode's
                    // finally block still restores laterVisibility.
                    return;
                }

                // IDs are generated before the stack is turned back on and downstream objects are
                // notified.
                res.Brep.IDMappersGenerateUniqueIDs();
                // Reverses TurnOffBelowMeInCommandStack from BeginMode, then invalidates
                // everything forward before acceptance.
                this.BrepCommand.TurnOnBelowMeInCommandStack();
                this.BrepCommand.NotifyForward(Notification.InvalidateAll);
                this.BrepCommand.AcceptEditing();

                // Reached only on the accepted, non-empty path; neither cancel path nor the
                // empty-result path calls the base EndMode.
                base.EndMode(false);

                Global.RepaintAllViews();
            }
        }
    }

    /// <summary>
    /// Adds mouse picking to the brep mode: axes, edges or sketches normally, and pattern-profile
    /// faces when a PatternCmd is in suppress-objects mode.
    /// </summary>
    public abstract class AbstractAxisSelectionOperationCmdMode<CMDTYPE> : AbstractBrepOperationCmdMode<CMDTYPE> 
        where CMDTYPE : AbstractTopLevelBrepCommand
    {
        public AbstractAxisSelectionOperationCmdMode(AbstractTopLevelBrepCommand command, bool isNewCommand = false) : base(command, isNewCommand) {
        }

        /// <summary>
        /// The default only asserts, so subclasses used with PatternCmd must override it. MouseDown
        /// passes the first and second ordinals from the face's BrepTag attribute.
        /// </summary>
        public virtual void AddSuppressionIndices(int index1, int index2) {
            IwAssert.Fails();
        }

        /// <summary>
        /// The left and right button branches are independent, so both can run for the same event;
        /// the base handler and a repaint run every time.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {

            if (mData.LeftButton)
            {
                this.SetSelectionFilters();
                this.MouseButtonHeld = false;           // don't think we need this for axis selection..   
                this.CurrentCommand?.NotifyForward( Notification.InvalidateAll );
            }

            if (mData.RightButton)          // Accept command on right click...
            {
                // A right click accepts the command and leaves this mode.
                this.AcceptAndPopCommandMode();
            }

             base.MouseUp( sender, mData );
             Global.RepaintAllViews();
       }

        public override void MouseDown( object sender, IwMouseData mData )
        {
            // Only a pure left-button press proceeds; any middle or right button in the same event
            // ignores the press.
            if (!mData.LeftButton || mData.MiddleButton || mData.RightButton)
                return;

            this.MouseDownPt = new IwVector2d(mData.X, mData.Y);
            this.LastMouseMove = new IwVector2d(mData.X, mData.Y);

            // If in edit-profiles mode (Suppress Objects on a PatternCmd), hold-and-drag
            // over profiles to toggle their suppressed state — reusing the property-sheet logic.
            PatternCmd pcCmd = this.CurrentCommand as PatternCmd;
            // SupressObjectsMode is true only for a PatternCmd; any other command type takes the
            // normal selection branch.
            bool suppressObjectsMode = pcCmd != null && pcCmd.SupressObjectsMode;

            bool addedSuppression = false;

            if (suppressObjectsMode)
            {
                // Use the last preview-generated hit from MouseMoveXY for suppression toggling
                if (pcCmd.ResultingPartBrep != null)
                {
                    // Reuses the hit stored by the last MouseMoveXY instead of picking again, so a
                    // click with no qualifying hover hit adds nothing.
                    System.Nullable<SelectionHit> savedHit = Global.HitUnderMouse;
                    if (savedHit.HasValue)
                    {
                        IwFace hitFace = savedHit.Value.hitSubObject as IwFace;

                        if (hitFace != null)
                        {
                            IwTagAttribute antAttr = hitFace.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;

                            // Only faces whose BrepTag first tag type is PATTERN_PROFILE toggle
                            // suppression; other faces are ignored.
                            if (antAttr != null && antAttr.FirstTagType == (int)ProfileTypes.PATTERN_PROFILE)
                            {
                                AddSuppressionIndices(antAttr.FirstOrdinal, antAttr.SecondOrdinal);
                                addedSuppression = true;
                            }
                        }
                    }
                }

            }
            else
            {
                // Normal axis/line selection on mouse-down
                ExternalSelectionsList extSel = this.CurrentCommand.GetActiveExternalSelection();

                if (extSel != null && mData.LeftButton) {
                    // The out value reports whether the hit was added, so addedSuppression also
                    // covers ordinary selection additions.
                    ExternalSelectionTools.AddHitUnderMouseToSelectionGroup(extSel, this.CurrentCommand, out addedSuppression);
                }
            }

            // After either a suppression toggle or a selection addition, the command is
            // re-executed if it is a brep command and its selection lists are refreshed.
            if (addedSuppression)
            {
                if(this.CurrentCommand as AbstractTopLevelBrepCommand != null )
                    (this.CurrentCommand as AbstractTopLevelBrepCommand).PublicExecuteInternal();

                // Update command selection lists...
                this.CurrentCommand.UpdateAllCommandSelectionLists();
            }
        }

        /// <summary>
        /// Hover picking is skipped while the left button is held. Repaints are suspended during
        /// picking so only the single repaint at the end is drawn.
        /// </summary>
        public override void MouseMoveXY(int xPixel, int yPixel, bool leftButtonPressed)
        {
            if (leftButtonPressed)
                return;

            GlobalCore.RepaintAllViewsDisabled = true;

            // If in edit-profiles mode (Suppress Objects on a PatternCmd), pick and highlight profile faces
            PatternCmd pcCmd = this.CurrentCommand as PatternCmd;
            bool suppressObjectsMode = pcCmd != null && pcCmd.SupressObjectsMode;

            // Check if there is an axis available to select first
            bool axisPickHappened = false;

            // Old hits are cleared first so GetClosestSelectionHit only sees hits from this move.
            Global.ClearSelectionHits();

            if (suppressObjectsMode)
            {
                // Suppress Objects mode: pick only profile faces with ANT = PATTERN_PROFILE
                if (pcCmd.ResultingPartBrep != null)
                {
                    // Picks faces only, and only on the pattern's result brep.
                    pcCmd.ResultingPartBrep.Pick(xPixel, yPixel, IwSubObjectFilterType.Face);

                    SelectionHit closestHit = Global.GetClosestSelectionHit();
                    IwFace hitFace = closestHit.hitSubObject as IwFace;

                    if (hitFace != null)
                    {
                        axisPickHappened = true;
                        IwTagAttribute antAttr = hitFace.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                        // A face without the PATTERN_PROFILE tag does not count, so HitUnderMouse
                        // is cleared below.
                        if (antAttr == null || antAttr.FirstTagType != (int)ProfileTypes.PATTERN_PROFILE) {
                            axisPickHappened = false; // not a profile face, don't consume hit
                        }
                    }
                }
            }
            else
            {
                // Construction lines are tried first; edges and sketches are picked only if none
                // was hit, which gives axes priority.
                foreach ( AbsGeometricObject av in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false) ) 
                {

                    if ( av is VPGAConstructionLine vcl)
                    {
                        if(vcl.IsNodeVisible && vcl.IsNodeSelectable &&   vcl.Pick( xPixel, yPixel, vcl ) )
                            axisPickHappened = true;
                    }
                }


                if(axisPickHappened == false) 
                {
                    // some visible lines are selectable
                    foreach (AbsGeometricObject av in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
                    {
                        if (!(av  is VPGAConstructionLine))
                        {
                            // Because && binds tighter than ||, sketch objects qualify without a
                            // brep check, while other objects need a brep definition with a
                            // non-null Brep.
                            if (AssemblyTransforms.BrepDefinition(av) is VPGABrepObject v1 && v1.Brep != null || av is VPGASketchObject)
                            {
                                if (av.IsNodeVisible && av.IsNodeSelectable && av.Pick(xPixel, yPixel,
                                     IwSubObjectFilterType.Edge))
                                {
                                    axisPickHappened = true;
                                }
                            }
                                
                        }
                    }
                }
            }

            // HitUnderMouse holds the hit only on a qualifying pick; a move over empty space
            // clears it.
            if (axisPickHappened)
            {
                // The closest hit across all picks made in this move becomes the hover hit that
                // MouseDown reads.
                Global.HitUnderMouse = Global.GetClosestSelectionHit();
            }
            else
            {
                Global.HitUnderMouse = null;
            }

            // Turned back on before the final repaint call so that call takes effect.
            GlobalCore.RepaintAllViewsDisabled = false;

            Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Edit mode for PowerThickenCmd.
    /// </summary>
    public class PowerThickenCmdMode : AbstractBrepOperationCmdMode<PowerThickenCmd> {

        public PowerThickenCmdMode(PartHistoryContainer geomObj, PowerThickenCmd optExistingShellCommand, bool isNewCommand = false)
                                : base(optExistingShellCommand, isNewCommand) {
            // The same command was passed to the base; a null one is replaced by a new command on
            // geomObj, while an existing one enters editing before validation.
            this.BrepCommand = optExistingShellCommand;

            if (this.BrepCommand == null)
                BrepCommand = new PowerThickenCmd(geomObj);
            else
                this.BrepCommand.StartEditing();

            // The None terms add no bits, so only sketch constraints are validated.
            this.BrepCommand.Validate(ValidationTypes.SketchConstraints |
                                      ValidationTypes.None |
                                      ValidationTypes.None);

            // Forces the non-preview visibility branch in BeginMode and the re-execute steps in
            // EndModeCore.
            this.PreviewCommand = false;    //Reset for production
        }

        public override string ToString() {
            return "Power Thicken Command Mode";
        }
    }

    /// <summary>
    /// Edit mode for PowerShellCmd; it is set up the same way as the thicken mode: create or start
    /// editing, validate sketch constraints, clear PreviewCommand.
    /// </summary>
    public class PowerShellCmdMode : AbstractBrepOperationCmdMode<PowerShellCmd> {

        public PowerShellCmdMode(PartHistoryContainer geomObj, PowerShellCmd optExistingShellCommand, bool isNewCommand = false)
                            : base(optExistingShellCommand, isNewCommand) {

            this.BrepCommand = optExistingShellCommand;

            if (this.BrepCommand == null)
                BrepCommand = new PowerShellCmd(geomObj);
            else
                this.BrepCommand.StartEditing();

            this.BrepCommand.Validate(ValidationTypes.SketchConstraints |
                                      ValidationTypes.None |
                                      ValidationTypes.None);


            this.PreviewCommand = false;    //Reset for production
        }


        public override string ToString() {
            return "Power Shell Command Mode";
        }

    }


    /// <summary>
    /// Edit mode for BrepThickenCmd.
    /// </summary>
    public class BrepThickenCmdMode : AbstractBrepOperationCmdMode<BrepThickenCmd> {

        /// <summary>
        /// No isNewCommand is passed, so the base keeps its default false even when a new
        /// BrepThickenCmd is created below.
        /// </summary>
        public BrepThickenCmdMode(PartHistoryContainer geomObj, BrepThickenCmd optExistingShellCommand)
                            : base(optExistingShellCommand) {

            this.BrepCommand = optExistingShellCommand;

            if (this.BrepCommand == null)
                BrepCommand = new BrepThickenCmd(geomObj);
            else
                this.BrepCommand.StartEditing();
         
             this.BrepCommand.Validate( ValidationTypes.SketchConstraints |
                                        ValidationTypes.None |
                                        ValidationTypes.None);


            this.PreviewCommand = false;    //Reset for production
        }


        public override string ToString() {
            return "Brep Thicken Command Mode";
        }
    }


    /// <summary>
    /// Edit mode for BrepShellCmd, set up the same way as the other modes: create or start editing,
    /// validate, clear PreviewCommand.
    /// </summary>
    public class BrepShellCmdMode : AbstractBrepOperationCmdMode<BrepShellCmd> {

        public BrepShellCmdMode(PartHistoryContainer geomObj, BrepShellCmd optExistingShellCommand, bool isNewCommand = false)
                            : base(optExistingShellCommand, isNewCommand) {

            this.BrepCommand = optExistingShellCommand;

            if (this.BrepCommand == null)
                BrepCommand = new BrepShellCmd(geomObj);
            else
                this.BrepCommand.StartEditing();

            this.BrepCommand.Validate(ValidationTypes.SketchConstraints |
                                      ValidationTypes.None |
                                      ValidationTypes.None);


            this.PreviewCommand = false;    //Reset for production
        }


        public override string ToString() {
            return "Power Shell Command Mode";
        }


    }
}
