/*
 * Draws a line from two clicks, with an optional typed length. SendTemporaryCommand sets the
 * preview's start and end from the selected points and sets LineLength to their distance while
 * notifications are off. Typed numbers and LineLength property changes go through AdjustLength.
 * AdjustLength moves the end point along the current direction to the requested length. Before any
 * permanent command exists, it also copies the new end back into the second selected point and
 * asks SendPermanentCommandIfNecessary to commit. LineLength depends on CurrentCommand, which
 * BeginMode creates on TempSketchExec.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;

using SolidsSharpVector3f = Teltazo.SolidsSharp.Core.IwVector3f;
using SolidsSharpVector3d = Teltazo.SolidsSharp.Core.IwVector3d;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// Summary description for VPGACreateSketchLineCmdMode.
	/// </summary>
	public class VPGACreateSketchLineCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchLineCmd>
	{
		public VPGACreateSketchLineCmdMode()
			: base()
		{
			zeroSelectedPointsPrompt = "Create Line:\nClick Start Point of Line";
			oneSelectedPointsPrompt = "Create Line:\nClick EndIndex Point of Line";
			numPointsNeeded = 2;
			KeyboardInput = null;
		}

		public override IwStatus SendKeyboardString(string keyboardString)
		{
			double length = 0;
			// Text that does not parse as a number returns Error and leaves the line unchanged.
			if (ConvertStringToDoubleValue(keyboardString, out length) != IwParameterStatus.Success)
			{
				return IwStatus.Error;
			}
			LineLength = new Distance(length);
			// CreateDimension is true only for the duration of AdjustLength, so only a command
			// built during that call gets a length dimension.
			CreateDimension = true;
			AdjustLength(true);
			CreateDimension = false;

			return IwStatus.Success;
		}

		public override void Render(Viewport viewport)
		{
			base.Render(viewport);
			// The length label is drawn once both points exist, or after a line has been
			// committed.
			if (SelectedPoints.Size == 2 || ActivePermanentCommand != null)
			{
				DrawKeyboardNearCursor(LineLength.ToString(), "Length=");
			}
		}

		public Distance LineLength
		{
			get => CurrentCommand.LineLength;
			set => CurrentCommand.LineLength = value;
		}

		public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			if (PropertyChangeNotificationTurnedOff == true)
			{
				return;
			}
			if (CurrentCommand == null)
			{
				return;
			}

			// When only the start point is placed and nothing is committed yet, the start point is
			// copied to give the selection an end point.
			if (SelectedPoints.Size == 1 && ActivePermanentCommand == null)
			{
				// make a duplicate of point
				m_selectedPoints.Add(new SubCommands.IwSelectedPoint(m_selectedPoints[0]));
			}

			// Only a LineLength change moves the end point; other property changes just refresh
			// the command.
			if (propChangeArg.PropertyName == "LineLength")
			{
				CreateDimension = true;
				AdjustLength(false);
				CreateDimension = false;
			}
			CurrentCommand.UpdateCommandIfInvalid();
		}

		public void AdjustLength(Boolean skipExecUndo)
		{
			SolidsSharpVector3d start = CurrentCommand.StartInfo.Point;
			SolidsSharpVector3d direction = CurrentCommand.EndInfo.Point - start;
			// The direction is unitized only when it is non-degenerate; a zero direction stays
			// zero, so the end point collapses onto the start.
			if (direction.Length() > 1e-12)
			{
				direction.Unitize();
			}

			// Adjust endpoint to achieve proper length
			SolidsSharpVector3d endPointInfoPoint = start + LineLength.DistanceInUnits * direction;
			CurrentCommand.EndInfo.Point = endPointInfoPoint;

			SavingPreviousKeyboardString = true;
			CurrentCommand.UpdateCommandIfInvalid();

			SketchObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();

			// update selected point for perm cmd
			if (ActivePermanentCommand == null)
			{
				// Index 1 is the end point; keeping the selection in step lets the commit build
				// from the adjusted point.
				UpdateSelectedPointFromInfoPoint(1, CurrentCommand.EndInfo);

				// Need to update the command
				SendPermanentCommandIfNecessary();
			}
		}

		public override String ToString()
		{
			return String.Format("Create Line:\n    Click to place endpoints.\n    Press Backspace to remove last vertex\n    Right Click to end");
		}

		public override void SendTemporaryCommand()
		{
			if (m_selectedPoints.Size < 2)
			{
				return;
			}

			if (FirstTwoPointsAreTooClose())
			{
				return;
			}

			MakeTemporaryCommandActive();

			var infoPoints = CreateInfoPointsFromSelectedPoints(true);
			CurrentCommand.StartInfo = infoPoints[0];
			CurrentCommand.EndInfo = infoPoints[1];
			// Setting LineLength would otherwise reach OnCommandPropChange and then AdjustLength;
			// the finally block restores notifications even if computing the distance throws.
			PropertyChangeNotificationTurnedOff = true;
			Distance distance;
			try
			{
				distance = new Distance(infoPoints[0].Point.DistanceBetween(infoPoints[1].Point));
				LineLength = distance;
			}
			finally
			{
				PropertyChangeNotificationTurnedOff = false;
			}

			base.SendTemporaryCommand();
		}

		public override CreateSketchLineCmd CreateNewCommand()
		{
			var infoPoints = CreateInfoPointsFromSelectedPoints(false);

			return new CreateSketchLineCmd(SketchExec, infoPoints)
			{
				CreateLengthDimension = CreateDimension,
				LineLength = CurrentCommand.LineLength,
			};
		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			base.BeginMode(null);
			if (CurrentCommand == null)
			{
				// The vertex list is null; start and end are filled in later by
				// SendTemporaryCommand.
				CurrentCommand = new CreateSketchLineCmd(TempSketchExec, null);
			}
		}
	}
}
