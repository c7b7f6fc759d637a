using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using VPGATopLevelObjects = global::Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Global = Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Mode for placing a pattern along a curve; the first collected point must hit a sketch edge
/// before any preview is built.
/// </summary>
public class VPGACreateCurvePatternCmdMode : AbstractEditCreatePrimitiveCmdMode<CreateSketchCurvePatternCmd, EditSketchCurvePatternCmd, IwCurvePatternPrimitive>
    {
        /// <summary>
        /// Constructs a CreateSketchCurvePatternCmdMode
        /// which manages a CreateSketchCurvePatternCmd.
        /// </summary>
        public VPGACreateCurvePatternCmdMode()
        {
            // Two points are collected: the curve pick plus one more.
            numPointsNeeded = 2;
        }

        /// <summary>
        /// Returns a string for the user to see if the Surfacing Mode is told to describe itself.
        /// </summary>
        /// <returns>A string for the user to see.</returns>
        public override string ToString()
        {
            return "Create Sketch Curve Pattern:\n Right Click to exit.";
        }

        /// <summary>
        /// This method is called every time a subobject is selected.
        /// Depending on the geometry, it may be appropriate to send
        /// a temporary command. In that case this method tests whether
        /// enough information has been collected to do so yet.
        /// If so, it sends the permanent command and calls SendTemporaryCommand
        /// in the SurfacingExecutive to create a temporary command.
        /// Then it falls thru to the code that updates the sketch object.
        /// </summary>
        /// <returns>An IwStatus. Except for informational status results
        /// The application will always get an IwStatus back rather than an
        /// exception. If all goes well, it's ios, otherwise it could be almost
        /// anything. The application can use the IwStatus object to get
        /// an error or warning number and text to display to the user.</returns>
        public override IwStatus SendPointCollectionCommand()
        {
            // Previews only once a second point exists after an edge pick and nothing has been
            // created yet; later changes go through SendTemporaryCommand directly.
            if (m_selectedPoints.Size > 1 &&
                m_selectedPoints[0].SubObjectHit is IwSketchEdge &&
                CreateCommand.PrimitiveID == 0)
            {
                SendTemporaryCommand();
            }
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

            IwTArray<IwSketchVertexCreationInfo> controlVertexCreationInfoArray =
                CreateInfoPointsFromSelectedPoints(false);

            // Fewer than two infos means the curve and the second point are not both known yet, so
            // nothing is sent.
            if (controlVertexCreationInfoArray.Size < 2)
            {
                return;
            }
            
            // The first info must lie on a curve; any other first pick leaves the command unsent.
            if (controlVertexCreationInfoArray[0].SubObjectType != TopologyType.Edge)
            {
                return;
            }

            CreateCommand.VertexInfos = controlVertexCreationInfoArray;

            // A zero PrimitiveID means no primitive exists yet, so the first send creates it.
            if (CreateCommand.PrimitiveID == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                // Once created, the permanent step is undone and the temporary one redone so the
                // preview is rebuilt with the new VertexInfos; UpdateCurves and OnMeshModified
                // follow so the mesh matches.
                SketchExec.Undo(CommandStack.StackChangeType.Add);
                SketchExec.Redo(CommandStack.StackChangeType.Update);
                SketchExec.Sketch.UpdateCurves();
                SketchExec.OnMeshModified();
            }
            // Geometry, subobjects, transform and topology are all invalidated so the sketch is
            // rebuilt before the views repaint.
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
            // Repeats the last pick so collection carries on from it; nothing is added when the
            // list is empty.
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
        /// This method starts a CreateSketchCurvePatternCmd.
        /// Usually, this method might take the selected objects, figure out what to do, and then set currentCommand appropriately.
        /// </summary>
        /// <param name="workingCommand">The CommandWithParameters to be set as the current command.</param>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Faces stay hidden while the mode runs; the old setting is restored in EndMode.
            oldHideFaces = SketchObject.HideFaces;
            SketchObject.HideFaces = true;

            if (CurrentCommand is null)
            {
                // A single placeholder info at the origin with no topology lets the command be
                // built before any pick.
                IwSketchVertexCreationInfo controlPointInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);

                IwTArray<IwSketchVertexCreationInfo> controlVertexCreationInfoArray = new IwTArray<IwSketchVertexCreationInfo>();
                controlVertexCreationInfoArray.Add(controlPointInfo);
                CreateSketchCurvePatternCmd createSketchCurvePatternCmd = new CreateSketchCurvePatternCmd(SketchExec, controlVertexCreationInfoArray);
                CurrentCommand = createSketchCurvePatternCmd;
                
                // Notifications are off while defaults load so loading them does not trigger a
                // send.
                PropertyChangeNotificationTurnedOff = true;
                GlobalCore.LoadAllParametersFromDefaultTable(createSketchCurvePatternCmd);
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
