/*
 * Lets the user put an angle dimension on a single sketch arc. The first mouse-up on an arc edge
 * creates a CreateSketchAngleDimensionCmd and stores the arc's GUID in EdgeIDs[0], leaving
 * EdgeIDs[1] empty. It then computes the angle from the arc's vertices and calls Accept. While the
 * angle is written into the command, PropertyChangeNotificationTurnedOff stays set so
 * MyOnCommandPropChange ignores that write. MouseMove picks under the cursor with repaints held
 * off and repaints once afterwards.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using System.ComponentModel;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
	public class VPGACreateSketchArcAngleDimensionCmdMode : AbstractCreateDimensionCmdMode
	{
		/// <summary>
		/// Typed view of CurrentCommand; null when no command is current or it is of another type.
		/// </summary>
		private CreateSketchAngleDimensionCmd CreateSketchAngleDimensionCmd
		{
			get 
			{
				return CurrentCommand as CreateSketchAngleDimensionCmd;
			}
		}

		public override IwSubObjectFilterType SubObjectPickingFilter
		{ 
			get 
			{
				return IwSubObjectFilterType.Edge;
			} 
		}
		public VPGACreateSketchArcAngleDimensionCmdMode()
		{
			zeroSelectedPointsPrompt = "Arc Angle Constraint:\nClick an arc and click to position dimension.";
			RequirePickEdges = true;
			FirstPoint = true;
		}

		/// <summary>
		/// Computes the angle and updates the command only when it is above zero. Otherwise it
		/// shows an error. In both cases it invalidates Geometry, AllGraphics and
		/// SubObjectSelection on the sketch and repaints, and it returns IW_SUCCESS either way.
		/// </summary>
		public override IwStatus SendPointCollectionCommand()
		{
			CalculateValue();
			if(CreateSketchAngleDimensionCmd.AngleDegree.InDegrees() > 0.0)
			{
				CurrentCommand.UpdateCommandIfInvalid();
			}
			else
			{
				GlobalCore.UICallback.DisplayError("Invalid Zero Angle Dimension.  Aborting Command.");
			}		
	
			SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.SubObjectSelection | ValidationTypes.None);
			SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.SubObjectSelection | ValidationTypes.None);
			Global.RepaintAllViews();

			MouseIsDown = false;

			return IwStatus.IW_SUCCESS;
		}

		public override string GetTypeName()
		{
			return "Sketch Dimension";
		}
		/// <summary>
		/// Subscribed to each command created in MouseUp; reacts only to AngleDegree changes made
		/// from outside CalculateValue, since that method sets the suppression flag while writing.
		/// </summary>
		public void MyOnCommandPropChange(Object sender, PropertyChangedEventArgs propChangeArg)
		{
			if(CurrentCommand == null)
			{
				return;
			}

			if(PropertyChangeNotificationTurnedOff)
				return;

			if(propChangeArg.PropertyName == "AngleDegree")
			{
				CreateSketchAngleDimensionCmd.UpdateCommandIfInvalid();
				SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.SubObjectSelection | ValidationTypes.None);
				Global.RepaintAllViews();
			}
		}

		public override string ToString()
		{
			return $"Angle Constraint:\n    Click an arc to specify its angle.\n    Click again to specify position of dimension.\n    Right Click to end.";
		}

		public override void MouseUp(object sender, IwMouseData mData)
		{
			MouseIsDown = false;
			// Acts only when exactly one point is selected; a pick that hit no object clears the
			// selection so the next click starts over.
			if(SelectedPoints.Size == 1)
			{
				IwSelectedPoint selPnt = SelectedPoints.FirstElement;
				if(selPnt.ObjectHit != null)
				{
					IwSketchEdge edg = selPnt.SubObjectHit as IwSketchEdge;
					if(edg != null)
					{
						if(edg.IsArc)
						{
							// Each qualifying click replaces CurrentCommand with a new command,
							// and the handler is attached to that new instance.
							CurrentCommand = new CreateSketchAngleDimensionCmd(SketchExec,Guid.Empty,Guid.Empty,1.0);
							CurrentCommand.PropertyChanged += MyOnCommandPropChange;

							// An empty slot 1 is what CalculateValue checks to take the arc path.
							EdgeIDs.SetSize(2);
							EdgeIDs[0] = edg.UniqueGUID;
							EdgeIDs[1] = Guid.Empty;

							if(edg.IsArc)
							{
								EdgeIDs[1] = Guid.Empty;
								// The angle is computed while the arc pick is still
								// SelectedPoints.FirstElement; only afterwards is the pick
								// appended and Accept called.
								SendPointCollectionCommand();  

								SelectedPoints.Add(selPnt);	
								Accept();
							}
						}
					}
				}
				else
				{
					SelectedPoints.ReSet();
				}
			}
		}

		/// <summary>
		/// A sub-object is valid only when one point is already selected and the hit is an arc
		/// edge.
		/// </summary>
		public override bool IsValidSelectionSubObjectForCommand(IwSelectedPoint selPnt)
		{
			if(SelectedPoints.Size == 1)
			{
				IwSketchEdge edg = selPnt.SubObjectHit as IwSketchEdge;
				if(edg != null)
				{
					if(edg.IsArc)
					{
						return true;
					}
				}	
				return false;
			}
			return false;
		}

		public override void MouseMove(object sender, IwMouseData mData)
		{
			// The finally block re-enables repainting and repaints once, even if picking throws.
			GlobalCore.RepaintAllViewsDisabled = true;
			try
			{
				PickPointAndAdd(mData.X, mData.Y);
			}
			finally
			{
				GlobalCore.RepaintAllViewsDisabled = false;
				Global.RepaintAllViews();
			}
		}

		public override void CalculateValue()
		{
			if(EdgeIDs[1] == Guid.Empty)
			{

				// Example: first vertex (1,0), next-to-last (0,0), last (0,1) give vec1 = (1,0)
				// and vec2 = (0,1), so the angle is 90 degrees.
				IwTArray<IwSketchVertex> verts = (SelectedPoints.FirstElement.SubObjectHit as IwSketchEdge).Vertices;

				IwVector3d vec1 = verts.FirstElement.Point - verts.NextToLastElement.Point;
				IwVector3d vec2 = verts.LastElement.Point - verts.NextToLastElement.Point;
				// The flag makes MyOnCommandPropChange return early for this write; finally clears
				// it even if the assignment throws.
				PropertyChangeNotificationTurnedOff = true;
				try
				{
					CreateSketchAngleDimensionCmd.AngleDegree = new Angle(AngleUnits.Degrees,vec1.AngleBetweenInDegrees(vec2));
				}
				finally
				{
					PropertyChangeNotificationTurnedOff = false;
				}
					
			}
		}
	}
}
