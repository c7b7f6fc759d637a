using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using VPGATopLevelObjects = global::Teltazo.VPGATopLevelObjects;
using Global = Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Mode for a circular pattern; it needs one collected point and hides faces until it ends.
/// </summary>
public class VPGACreateCircularPatternCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchCircularPatternCmd>
    {
        protected bool oldHideFaces;

        private CreateSketchCircularPatternCmd CreateCommand { get => CurrentCommand; }
        
        public VPGACreateCircularPatternCmdMode()
        {
            // A single point is enough here, unlike the two-point curve and linear modes.
            numPointsNeeded = 1;
        }

        /// <summary>
        /// Returns a string for the user to see if the Surfacing Mode is told to describe itself.
        /// </summary>
        /// <returns>A string for the user to see.</returns>
        public override string ToString()
        {
            return "Create Sketch Circular Pattern:\n Right Click to exit.";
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
            // Previews only after a second point when the first pick is a sketch vertex and
            // nothing is created yet.
            if (m_selectedPoints.Size > 1 &&
                m_selectedPoints[0].SubObjectHit is IwSketchVertex &&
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

            // An empty info list gives the command nothing to work on, so it is left unsent.
            if (controlVertexCreationInfoArray.Size < 1)
            {
                return;
            }

            CreateCommand.VertexInfos = controlVertexCreationInfoArray;

            // A zero PrimitiveID means the first send creates the primitive; later sends replay it
            // as temporary.
            if (CreateCommand.PrimitiveID == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                // Undo then redo as temporary swaps the committed result for a preview built from
                // the new VertexInfos.
                SketchExec.Undo(CommandStack.StackChangeType.Add);
                SketchExec.Redo(CommandStack.StackChangeType.Update);
                SketchExec.Sketch.UpdateCurves();
                SketchExec.OnMeshModified();
            }
            SketchObject.Invalidate(
                    ValidationTypes.Geometry |
                    ValidationTypes.SubObjectSelection |
                    ValidationTypes.Geometry |
                    ValidationTypes.MeshGraphics);
            Global.RepaintAllViews();
            // Exploding to curves ends the mode at once.
            if (CurrentCommand.ExplodeToCurves)
                EndMode();
        }

        /// <summary>
        /// This method is called when one or more parameters change.
        /// If the there is enough data for the command to do something,
        /// and the command hasn't already been sent (meaning a temporary command),
        /// then send it permanently; otherwise, call SendTemporaryCommand().
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            // Only the latest pick is kept, so the next pattern starts from one point again; with
            // zero or one point the list is left as it is.
            if (m_selectedPoints.Size > 1)
            {
                IwSelectedPoint selectedPoint = m_selectedPoints.LastElement;
                m_selectedPoints.ReSet();
                m_selectedPoints.Add(selectedPoint);
            }
            SendTemporaryCommand();
            Global.RepaintAllViews();
            MouseIsDown = false; //since the up mouse click is going to be skipped because of this
        }

        /// <summary>
        /// This method should be called whenever this CommandmMode is pushed onto the command mode stack.
        /// This method starts a CreateSketchCircularPatternCmd.
        /// Usually, this method might take the selected objects, figure out what to do, and then set currentCommand appropriately.
        /// </summary>
        /// <param name="workingCommand">The CommandWithParameters to be set as the current command.</param>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            oldHideFaces = SketchObject.HideFaces;
            SketchObject.HideFaces = true;

            if (CurrentCommand is null)
            {
                // A placeholder info at the origin with no topology lets the command exist before
                // the first pick.
                IwSketchVertexCreationInfo controlPointInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);

                IwTArray<IwSketchVertexCreationInfo> controlVertexCreationInfoArray = new IwTArray<IwSketchVertexCreationInfo>();
                controlVertexCreationInfoArray.Add(controlPointInfo);
                CreateSketchCircularPatternCmd createSketchCircularPatternCmd = new CreateSketchCircularPatternCmd(SketchExec, controlVertexCreationInfoArray);
                CurrentCommand = createSketchCircularPatternCmd;
                
                // Silences property notifications while defaults load so they cause no send.
                PropertyChangeNotificationTurnedOff = true;
                GlobalCore.LoadAllParametersFromDefaultTable(createSketchCircularPatternCmd);
                PropertyChangeNotificationTurnedOff = false;
                SendTemporaryCommand();
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // On cancel the command's effect is undone and the command disposed before faces are
            // restored and the base ends the mode.
            if (cancelCommand)
            {
                CurrentCommand?.PublicUndoInternal();
                CurrentCommand?.Dispose();
            }
            SketchObject.HideFaces = oldHideFaces;
            base.EndMode(cancelCommand);
        }
    }
