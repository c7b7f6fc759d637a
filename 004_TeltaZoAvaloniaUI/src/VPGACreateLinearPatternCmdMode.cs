using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using VPGATopLevelObjects = global::Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Global = Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Mode for a linear pattern; no preview is sent during point collection, only from parameter
/// changes and commit.
/// </summary>
public class VPGACreateLinearPatternCmdMode : AbstractEditCreatePrimitiveCmdMode<CreateSketchLinearPatternCmd, EditSketchLinearPatternCmd, IwLinearPatternPrimitive>
    {
        /// <summary>
        /// Constructs a CreateSketchLinearPatternCmdMode
        /// which manages a CreateSketchLinearPatternCmd.
        /// </summary>
        public VPGACreateLinearPatternCmdMode()
        {
            numPointsNeeded = 2;
        }

        /// <summary>
        /// Returns a string for the user to see if the Surfacing Mode is told to describe itself.
        /// </summary>
        /// <returns>A string for the user to see.</returns>
        public override string ToString()
        {
            return "Create Sketch Linear Pattern:\n Right Click to exit.";
        }
        
        /// <summary>
        /// Opens an existing linear pattern for editing: the selection is cleared, an edit command
        /// is built and this mode is pushed with it.
        /// </summary>
        public override void StartCommandModeWithSubObject(IwListNode sketchTextDim)
        {
            SketchExec.ClearSelection();
            SketchObject.ClearSubObjectsUnderCursor(false, true);
            
            IwLinearPatternPrimitive linearPattern = sketchTextDim as IwLinearPatternPrimitive;
            // Only a linear pattern primitive can be edited here; any other node fails the assert
            // and nothing is pushed.
            if (linearPattern is null)
            {
                IwAssert.Fails();
                return;
            }
            // The edit command is set with notifications off so assigning it does not start a
            // send.
            PropertyChangeNotificationTurnedOff = true;
            CurrentCommand = new EditSketchLinearPatternCmd(SketchExec, linearPattern);
            PropertyChangeNotificationTurnedOff = false;

            SketchObject.CommandModeManager.PushCommandModeType(typeof(VPGACreateLinearPatternCmdMode), CurrentCommand);
        }

        /// <summary>
        /// This method is called every time a subobject is selected.
        /// Nothing is sent for a linear pattern while points are collected.
        /// </summary>
        /// <returns>An IwStatus. Except for informational status results
        /// The application will always get an IwStatus back rather than an
        /// exception. If all goes well, it's ios, otherwise it could be almost
        /// anything. The application can use the IwStatus object to get
        /// an error or warning number and text to display to the user.</returns>
        public override IwStatus SendPointCollectionCommand()
        {
            // Always succeeds without sending, whatever has been picked.
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Sets the command for the surfacing object.
        /// </summary>
        public override void SendTemporaryCommand()
        {
            if (CreateCommand is null)
            {
                return;
            }

            // Unlike the other pattern modes, no count or topology check is made, so whatever
            // infos exist are sent.
            IwTArray<IwSketchVertexCreationInfo> controlVertexCreationInfoArray =
                CreateInfoPointsFromSelectedPoints(false);
            CreateCommand.VertexInfos = controlVertexCreationInfoArray;

            // A zero PrimitiveID means the first send creates the primitive.
            if (CreateCommand.PrimitiveID == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                // For an existing primitive the permanent step is undone and redone as temporary
                // so the preview uses the new VertexInfos.
                SketchExec.Undo(CommandStack.StackChangeType.Add);
                SketchExec.Redo(CommandStack.StackChangeType.Update);
                SketchExec.Sketch.UpdateCurves();
                SketchExec.OnMeshModified();
            }
            // Geometry, subobjects, transform and topology are invalidated so the rebuilt pattern
            // is drawn.
            SketchObject.Invalidate(
                    ValidationTypes.Geometry |
                    ValidationTypes.SubObjectSelection |
                    ValidationTypes.Geometry |
                    ValidationTypes.MeshGraphics);
            Global.RepaintAllViews();
            // Exploding to curves ends the mode right after the send.
            if (CurrentCommand.ExplodeToCurves)
                EndMode();
        }

        /// <summary>
        /// This method is called when one or more parameters change.
        /// Update the Edit command.
        /// </summary>
        public override void SendEditCommand()
        {
            EditCommand.UpdateCommandIfInvalid();
        }

        /// <summary>
        /// This method is called when one or more parameters change.
        /// If the there is enough data for the command to do something,
        /// and the command hasn't already been sent (meaning a temporary command),
        /// then send it permanently; otherwise, call SendTemporaryCommand().
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            SendTemporaryCommand();
            // The last pick is repeated so collection carries on from it; nothing happens on an
            // empty list.
            int count = m_selectedPoints.Size;
            if (count > 0)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[count - 1]));
            }
            Global.RepaintAllViews();
            MouseIsDown = false; //since the up mouse click is going to be skipped because of this
        }
        
        /// <summary>
        /// This method should be called whenever this CommandmMode is pushed onto the command mode stack.
        /// This method starts a CreateSketchLinearPatternCmd.
        /// Usually, this method might take the selected objects, figure out what to do, and then set currentCommand appropriately.
        /// </summary>
        /// <param name="workingCommand">The CommandWithParameters to be set as the current command.</param>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Faces are hidden while the mode runs; EndMode restores the saved value.
            oldHideFaces = SketchObject.HideFaces;
            SketchObject.HideFaces = true;

            // A command passed in for editing is kept; a new create command is built only when
            // none is set.
            if (CurrentCommand is null)
            {
                // A placeholder origin info with no topology lets the command exist before the
                // first pick.
                IwSketchVertexCreationInfo controlPointInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);

                IwTArray<IwSketchVertexCreationInfo> controlVertexCreationInfoArray = new IwTArray<IwSketchVertexCreationInfo>();
                controlVertexCreationInfoArray.Add(controlPointInfo);
                CreateSketchLinearPatternCmd createSketchLinearPatternCmd = new CreateSketchLinearPatternCmd(SketchExec, controlVertexCreationInfoArray);
                CurrentCommand = createSketchLinearPatternCmd;
                
                // Defaults load with notifications off so loading does not trigger a send.
                PropertyChangeNotificationTurnedOff = true;
                GlobalCore.LoadAllParametersFromDefaultTable(createSketchLinearPatternCmd);
                PropertyChangeNotificationTurnedOff = false;
                SendTemporaryCommand();
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
            SketchObject.HideFaces = oldHideFaces;
            base.EndMode(cancelCommand);
        }
    }
