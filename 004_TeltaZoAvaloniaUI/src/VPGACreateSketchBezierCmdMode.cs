/*
 * Lets the user draw a Bezier curve by clicking a series of points. While points are collected,
 * SendTemporaryCommand fills a preview command on the temporary sketch executive from the selected
 * points. SendPermanentCommand builds a fresh command on the real sketch executive from the same
 * points, sends it, and undoes the preview. BeginMode seeds CurrentCommand with a one-vertex
 * placeholder and default parameters while property-change handling is off.
 * StartCommandModeWithSubObject instead wraps an existing Bezier edge and pushes this mode.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// Summary description for VPGACreateSketchBezierCmdMode.
	/// </summary>
	public class VPGACreateSketchBezierCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<CreateSketchBezierCmd>
	{
		/// <summary>
		/// Alias for CurrentCommand that is read each time, so it always refers to whichever
		/// command is current.
		/// </summary>
		CreateSketchBezierCmd createSketchInterpolatingNurbsCommand { get => CurrentCommand; }

		public VPGACreateSketchBezierCmdMode()
			: base()
		{
			// Two is the minimum point count here; SendTemporaryCommand and SendPermanentCommand
			// both do nothing with fewer than two selected points.
			numPointsNeeded = 2;
		}

		public override String ToString()
		{
			return String.Format("Create Bezier Curve:\n      Click to draw a series of points that define a BezierCurve curve\n      Press Backspace to remove last vertex\n      Double Click to finish\n       Right Click to cancel");
		}

		public override void StartCommandModeWithSubObject(IwListNode sketchEdge)
		{
			// Only Bezier edges are accepted; any other node asserts and returns without setting
			// CurrentCommand.
			var bezierEdge = sketchEdge as IwSketchBezierEdge;
			if (bezierEdge == null)
			{
				IwAssert.Fails();
				return;
			}
			CurrentCommand = new CreateSketchBezierCmd (SketchExec, bezierEdge);
			SketchObject.CommandModeManager.PushCommandModeType(typeof(VPGACreateSketchBezierCmdMode), CurrentCommand);
		}

		public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			if (PropertyChangeNotificationTurnedOff == true)
			{
				return;
			}
			if (CurrentCommand != null )
			{
				// Undo followed by execute re-applies the command with its changed properties; a
				// command built over a pre-existing edge is not re-run here.
				if (CurrentCommand.PreExistingEdge == null)
				{
					CurrentCommand.PublicUndoInternal(new SubCommands.CommandStack.StackChangeType());
					CurrentCommand.PublicExecuteInternal();
				}
			}
			SketchExec.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
			Global.RepaintAllViews();
		}

		public override void SendTemporaryCommand()
		{
			if (m_selectedPoints.Size < 2)
			{
				return;
			}

			// No preview is sent while the first two points are too close together.
			if (FirstTwoPointsAreTooClose())
			{
				return;
			}

			MakeTemporaryCommandActive();
			// Passing true builds the vertex infos for the preview; the permanent path passes
			// false.
			createSketchInterpolatingNurbsCommand.VertexInfos = CreateInfoPointsFromSelectedPoints(true) ;

			base.SendTemporaryCommand();
		}

		public override void SendPermanentCommand(bool closingCurve)
		{
			if (m_selectedPoints.Size > 1)
			{
				var infoPoints = CreateInfoPointsFromSelectedPoints(false);

				var command = new CreateSketchBezierCmd(SketchExec, infoPoints)
				{
					Periodic = createSketchInterpolatingNurbsCommand.Periodic,
				};
				command.Send();
				CurrentCommand = command;
				// The preview lives on TempSketchExec, so it is undone only after the real curve
				// has been sent.
				TempSketchExec.Undo(new SubCommands.CommandStack.StackChangeType());

				SketchExec.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
				SketchObject.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
			}
		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			// With notifications off, OnCommandPropChange returns at once and does not re-execute
			// the command while defaults are loaded.
			PropertyChangeNotificationTurnedOff = true;
			base.BeginMode(null);
			if (CurrentCommand == null)
			{
				// A single placeholder vertex at the origin gives the command valid input before
				// any click; building it on TempSketchExec keeps the real sketch untouched.
				IwSketchVertexCreationInfo creationInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
				var vertexInfo = new IwTArray<IwSketchVertexCreationInfo>();
				vertexInfo.Add(creationInfo);

				CurrentCommand = new CreateSketchBezierCmd (TempSketchExec, vertexInfo);
				GlobalCore.LoadAllParametersFromDefaultTable(CurrentCommand);
			}
			PropertyChangeNotificationTurnedOff = false;
		}

		public override void EndMode(Boolean cancelCommand = false)
		{
			// The point is removed before committing so it is not part of the final curve; both
			// branches below then commit whatever points remain.
			SelectedPoints.RemoveLast(); //remove eyedropper point
			if (cancelCommand)
			{
				SendPermanentCommand(false);
			}
			if (!cancelCommand)
			{
				SendPermanentCommand(false);
			}
			base.EndMode(cancelCommand);
		}
	}
}
