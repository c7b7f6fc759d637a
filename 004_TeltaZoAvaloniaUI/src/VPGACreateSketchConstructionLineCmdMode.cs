/*
 * Behaves like the line mode, which supplies preview, typed length and dimension handling, but
 * commits construction lines. Once two points are picked, it sends a permanent construction-line
 * command to the real sketch, makes that command current, and trims the selection back to one
 * point.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using System;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// Summary description for VPGACreateSketchConstructionLineCmdMode.
	/// </summary>
	public class VPGACreateSketchConstructionLineCmdMode : VPGACreateSketchLineCmdMode
	{
		public VPGACreateSketchConstructionLineCmdMode()
			: base()
		{

		}

		public override String ToString()
		{
			return String.Format("Create Construction Line:\n    Click to draw a series of connected line segments\n    Press Backspace to remove last vertex\n    Right Click to end");
		}

		public override void SendPermanentCommandIfNecessary()
		{
			// numPointsNeeded is two, set by the line mode's constructor.
			if (m_selectedPoints.Size == numPointsNeeded)
			{
				CreateSketchConstructionLineCmd permCommand = MyCreateNewCommand();
				permCommand.Send();
				// The preview becomes InactiveTemporaryCommand and the sent command becomes both
				// ActivePermanentCommand and CurrentCommand, so LineLength now reads and writes
				// the committed line.
				InactiveTemporaryCommand = CurrentCommand;
				ActivePermanentCommand = permCommand;
				CurrentCommand = permCommand;
				SketchExec.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
				SketchObject.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
				m_selectedPoints.SetSize(1);
				// The preview is undone on the temporary sketch only after the real line exists.
				TempSketchExec.Undo(new SubCommands.CommandStack.StackChangeType());
				Global.RepaintAllViews();

				MouseIsDown = false;
			}
			else
			{
				// With one point, a copy of it is added so the selection has a second point; with
				// no points, nothing is added.
				if (m_selectedPoints.Size > 0)
				{
					// make a duplicate of last point
					m_selectedPoints.Add(new SubCommands.IwSelectedPoint(m_selectedPoints[0]));
				}
				Global.RepaintAllViews();
				MouseIsDown = false;
			}
		}

		CreateSketchConstructionLineCmd MyCreateNewCommand()
		{
			var infoPoints = CreateInfoPointsFromSelectedPoints(false);

			return new CreateSketchConstructionLineCmd(SketchExec, infoPoints)
			{
				CreateLengthDimension = CreateDimension,
				LineLength = CurrentCommand.LineLength,
			};
		}
	}
}
