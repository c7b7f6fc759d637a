using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using VPGATopLevelObjects = global::Teltazo.VPGATopLevelObjects;
using Global = Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Mode for a circular pattern with two collected points, built on the shared create/edit base.
/// </summary>
public class VPGAEditCircularPatternCmdMode : AbstractEditCreatePrimitiveCmdMode<CreateSketchCircularPatternCmd, EditSketchCircularPatternCmd, IwCircularPatternPrimitive>
    {
        public VPGAEditCircularPatternCmdMode()
        {
            // Two points are needed before a preview can be built.
            numPointsNeeded = 2;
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

            // Fewer than two infos means the pattern is not fully placed, so nothing is sent.
            if (controlVertexCreationInfoArray.Size < 2)
            {
                return;
            }
            
            // The first info must lie on a face; any other first pick leaves the command unsent.
            if (controlVertexCreationInfoArray[0].SubObjectType != TopologyType.Face)
            {
                return;
            }

            CreateCommand.VertexInfos = controlVertexCreationInfoArray;

            // A zero PrimitiveID means the first send creates the primitive.
            if (CreateCommand.PrimitiveID == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                // For an existing primitive the permanent step is swapped for a temporary replay
                // so the preview follows the new VertexInfos.
                SketchExec.Undo(CommandStack.StackChangeType.Add);
                SketchExec.Redo(CommandStack.StackChangeType.Update);
                SketchExec.Sketch.UpdateCurves();
                SketchExec.OnMeshModified();
            }
            // Every cached part of the sketch is invalidated so the views show the rebuilt
            // pattern.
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
            // The last pick is repeated so collection goes on from it; an empty list gets nothing
            // added.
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
        /// This method starts a CreateSketchCircularPatternCmd.
        /// Usually, this method might take the selected objects, figure out what to do, and then set currentCommand appropriately.
        /// </summary>
        /// <param name="workingCommand">The CommandWithParameters to be set as the current command.</param>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Faces are hidden for the whole mode; EndMode puts back the saved setting.
            oldHideFaces = SketchObject.HideFaces;
            SketchObject.HideFaces = true;

            if (CurrentCommand is null)
            {
                // A placeholder origin info with no topology lets the command be built before any
                // pick.
                IwSketchVertexCreationInfo controlPointInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);

                IwTArray<IwSketchVertexCreationInfo> controlVertexCreationInfoArray = new IwTArray<IwSketchVertexCreationInfo>();
                controlVertexCreationInfoArray.Add(controlPointInfo);
                CreateSketchCircularPatternCmd createSketchCircularPatternCmd = new CreateSketchCircularPatternCmd(SketchExec, controlVertexCreationInfoArray);
                CurrentCommand = createSketchCircularPatternCmd;
                
                // Defaults load with notifications off so no send runs halfway through.
                PropertyChangeNotificationTurnedOff = true;
                GlobalCore.LoadAllParametersFromDefaultTable(createSketchCircularPatternCmd);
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
