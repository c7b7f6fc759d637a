/*
 * Draws a style spline from clicked control points. Each preview sets VertexInfos on a command
 * that runs on the temporary sketch executive. On commit, a new command on the real executive
 * takes DegreeOfCurve and Periodic from the current command and is sent. OnCommandPropChange is
 * then subscribed to the new command and the preview is undone. BeginMode seeds a placeholder
 * command with default parameters while notifications are off, and StartCommandModeWithSubObject
 * wraps an existing control-point edge. When a property changes, commands with no pre-existing
 * edge are re-executed and all views repainted.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using SolidsSharpVector3f = Teltazo.SolidsSharp.Core.IwVector3f;
using SolidsSharpVector3d = Teltazo.SolidsSharp.Core.IwVector3d;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// Summary description for VPGACreateSketchControlNurbsCmdMode.
	/// </summary>
	public class VPGACreateSketchControlNurbsCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<CreateSketchControlNurbsCmd>
	{
		public VPGACreateSketchControlNurbsCmdMode()
			: base()
		{
			// The prompts are chosen by the number of selected points; the last one, which
			// mentions right click, applies only after more than two points.
			zeroSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw first point";
			oneSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw rest of the points";
			twoSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw rest of the points";
			moreThanTwoSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw rest of the points. Right click to end. ";
			numPointsNeeded = 2;
		}

		public override string GetTypeName()
		{
			return "Style Spline";
		}

		public override Uri GetURI()
		{
			// avares is Avalonia's URI scheme for resources embedded in an assembly.
			return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/create_style_spline_32.png");
		}

		public override String ToString()
		{
			return String.Format("Create Control Spline:\n       Click to draw a series of control points that define a style spline curve\n       Press Backspace to remove last vertex\n       Double Click to finish\n       Right Click to cancel");
		}

		public override void StartCommandModeWithSubObject(IwListNode sketchEdge)
		{
			// Any edge that is not a control-point edge asserts and returns, leaving
			// CurrentCommand unchanged.
			var controlNurbsEdge = sketchEdge as IwSketchControlNurbsEdge;
			if (controlNurbsEdge == null)
			{
				IwAssert.Fails();
				return;
			}
			CurrentCommand = new CreateSketchControlNurbsCmd(SketchExec, controlNurbsEdge);
			SketchObject.CommandModeManager.PushCommandModeType(typeof(VPGACreateSketchControlNurbsCmdMode), CurrentCommand);
		}

		public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			if (PropertyChangeNotificationTurnedOff == true)
			{
				return;
			}
			if (CurrentCommand != null)
			{
				// Undo then execute re-runs the command with its new parameters; edits to a
				// command over a pre-existing edge only trigger a repaint.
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
			// Only the point count is checked here; unlike the Bezier and line modes, there is no
			// test for the first two points being too close.
			if (m_selectedPoints.Size < 2)
			{
				return;
			}

			MakeTemporaryCommandActive();
			var vertexInfo = CreateInfoPointsFromSelectedPoints(true);
			CurrentCommand.VertexInfos = vertexInfo;

			base.SendTemporaryCommand();
		}

		public override void SendPermanentCommand(bool closingCurve)
		{
			if (m_selectedPoints.Size > 1)
			{
				var infoPoints = CreateInfoPointsFromSelectedPoints(false);

				var cmd = new CreateSketchControlNurbsCmd(SketchExec, infoPoints);
				// Degree and periodicity come from the current command, whose values were loaded
				// from the default table or edited by the user.
				cmd.DegreeOfCurve = CurrentCommand.DegreeOfCurve;
				cmd.Periodic = CurrentCommand.Periodic;
				cmd.Send();
				// The subscription routes later property edits on the committed curve through
				// OnCommandPropChange.
				cmd.PropertyChanged += OnCommandPropChange;
				TempSketchExec.Undo(new SubCommands.CommandStack.StackChangeType());
				CurrentCommand = cmd;

				SketchExec.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
				SketchObject.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
			}
		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			PropertyChangeNotificationTurnedOff = true;
			base.BeginMode(null);
			if (CurrentCommand == null)
			{
				// A placeholder vertex at the origin gives the command valid input before any
				// click, on the temporary executive only.
				IwSketchVertexCreationInfo creationInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
				var vertexInfo = new IwTArray<IwSketchVertexCreationInfo>();
				vertexInfo.Add(creationInfo);

				CurrentCommand = new CreateSketchControlNurbsCmd(TempSketchExec, vertexInfo);
				GlobalCore.LoadAllParametersFromDefaultTable(CurrentCommand);
			}
			PropertyChangeNotificationTurnedOff = false;
		}

		public override void EndMode(Boolean cancelCommand = false)
		{
			// Both branches below commit the remaining points once this point has been removed.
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
