/*
 * Lets the user put a length dimension on one sketch line. The first mouse-up on a line edge
 * creates a CreateSketchLengthDimensionCmd, makes that edge's GUID the only EdgeIDs entry, and
 * computes the length from the edge's endpoints. The pick is appended, giving two selected points;
 * from then on MouseMove moves the dimension's Position to the last pick's closest point, and the
 * next mouse-up calls Accept. A Distance change coming from the command prompts a sketch rescale
 * when the new value is at least double or at most half the current edge length.
 */
using System;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
	public class VPGACreateSketchLengthConstraintCmdMode : AbstractCreateDimensionCmdMode
	{
		public override IwSubObjectFilterType SubObjectPickingFilter
		{ 
			get 
			{
				return IwSubObjectFilterType.Edge;
			} 
		}

		/// <summary>
		/// Both this property and SketchLengthConstraintCmd cast CurrentCommand the same way and
		/// return null for any other command type.
		/// </summary>
		private CreateSketchLengthDimensionCmd createSketchLengthConstraintCmd
		{
			get 
			{
				return CurrentCommand as CreateSketchLengthDimensionCmd;
			}
		}
		public CreateSketchLengthDimensionCmd SketchLengthConstraintCmd
		{
			get
			{ 
				return CurrentCommand as CreateSketchLengthDimensionCmd;
			}
		}

		public override IwStatus SendPointCollectionCommand()
		{
			CalculateValue();
			// Length reads the command's Distance, so this requires a length command to be
			// current.
			if(Length.DistanceInUnits > 0.0)
			{
				CurrentCommand.UpdateCommandIfInvalid();
			}
			else
			{
				GlobalCore.UICallback.DisplayError("Invalid Zero Length Edge.  Aborting Command.");
			}

			SketchExec.Invalidate(
				ValidationTypes.Geometry |
				ValidationTypes.Geometry |
				ValidationTypes.None |
				ValidationTypes.Geometry |
				ValidationTypes.AllGraphics |
				ValidationTypes.Geometry |
				ValidationTypes.SubObjectSelection |
				ValidationTypes.None);

			SketchObject.Invalidate(
				ValidationTypes.Geometry |
				ValidationTypes.Geometry |
				ValidationTypes.None |
				ValidationTypes.Geometry |
				ValidationTypes.AllGraphics |
				ValidationTypes.Geometry |
				ValidationTypes.SubObjectSelection |
				ValidationTypes.None);


			Global.RepaintAllViews();

			MouseIsDown = false;

			return IwStatus.IW_SUCCESS;
		}
		public VPGACreateSketchLengthConstraintCmdMode()
		{
			zeroSelectedPointsPrompt = "Length Constraint:\nClick a Line or Two PointPrimitives";
			RequirePickEdges = true;
			FirstPoint = true;
		}

		/// <summary>
		/// Forwards to the current command's Distance; with no length command current the cast
		/// yields null and access throws NullReferenceException.
		/// </summary>
		public Distance Length
		{
			get
			{
				return createSketchLengthConstraintCmd.Distance;
			}
			set
			{
				createSketchLengthConstraintCmd.Distance = value;
			}
		}

		public override void CalculateValue()
		{
			// Edge looked up by EdgeIDs[0], which MouseUp fills before calling
			// SendPointCollectionCommand.
			IwSketchEdge edg = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]);
			double dist = edg.StartPoint.DistanceBetween(edg.EndPoint);
			Length = new Distance(dist);
		}

		public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			if(CurrentCommand == null)
			{
				return;
			}

			if(propChangeArg.PropertyName == "Distance")
			{
				IwSketchEdge edg = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]);
				double dist = edg.StartPoint.DistanceBetween(edg.EndPoint);

				// Example: edge length 10 and new Distance 25 give scale 2.5, which prompts; 15
				// gives 1.5, no prompt; 4 gives 0.4, which prompts.
				double scale = Length.DistanceInUnits / dist;
				if(scale >= 2.0 || scale <= 1.0/2.0)
				{
					PromptScaleSketch(scale);
				}

				createSketchLengthConstraintCmd.UpdateCommandIfInvalid();
			
				GeomObject.Invalidate(
					ValidationTypes.Geometry |
					ValidationTypes.Geometry |
					ValidationTypes.None |
					ValidationTypes.Geometry |
					ValidationTypes.AllGraphics |
					ValidationTypes.Geometry |
					ValidationTypes.SubObjectSelection |
					ValidationTypes.None);
				Global.RepaintAllViews();
			}
		}

		public override string ToString()
		{
			return $"Length Constraint:\n   Click a line(s) to specify its length.\n    Right Click to EndIndex\n    Escape to Cancel";
		}

		/// <summary>
		/// Valid only while exactly one point is selected and the hit is a line edge.
		/// </summary>
		public override bool IsValidSelectionSubObjectForCommand(IwSelectedPoint selPnt)
		{
			if(SelectedPoints.Size == 1)
			{
				IwSketchEdge edg = selPnt.SubObjectHit as IwSketchEdge;
				if(edg != null)
				{
					if(edg.IsLine)
					{
						return true;
					}
				}
			}
			return false;
		}

		public override void MouseUp(object sender, IwMouseData mData)
		{
			MouseIsDown = false;
			if(SelectedPoints.Size == 1)
			{
				IwSelectedPoint selPnt = SelectedPoints[0];
				if(selPnt.ObjectHit != null)
				{
					IwSketchEdge edg = selPnt.SubObjectHit as IwSketchEdge;
					if(edg != null)
					{
						// Arcs and other non-line edges leave the selection and command untouched.
						if(!edg.IsLine)
						{
							return;
						}
						CurrentCommand = new CreateSketchLengthDimensionCmd(SketchExec,Guid.Empty,1.0);
						CurrentCommand.PropertyChanged += MyOnCommandPropChange;

						// The pick is appended so the count becomes 2, which both MouseMove and
						// the next MouseUp test for. EdgeIDs is reset before the add so index 0
						// holds this edge.
						SelectedPoints.Add(selPnt);
						EdgeIDs.ReSet();
						EdgeIDs.Add(edg.UniqueGUID);
						SendPointCollectionCommand();  
					}
				}
				else
				{
					SelectedPoints.ReSet();
					
				}
			}
			else if(SelectedPoints.Size == 2)
			{
				Accept();
			}
		}

		public override void MouseMove(object sender, IwMouseData mData)
		{
			GlobalCore.RepaintAllViewsDisabled = true;
			try
			{
				PickPointAndAdd(mData.X, mData.Y);

				// With two points selected, the dimension position follows the cursor's pick. The
				// geometry is validated with the full mask, then marked stale again for Geometry
				// and AllGraphics.
				if(SelectedPoints.Size == 2)
				{
					SkipDrawingLinesBetweenPoints = true;
					SketchLengthConstraintCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
					SketchLengthConstraintCmd.UpdateCommandIfInvalid();

					SketchObject.Validate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.SubObjectSelection | ValidationTypes.None);
					SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
				}

				
			}
			finally
			{
				GlobalCore.RepaintAllViewsDisabled = false;
				Global.RepaintAllViews();
			}
		}
	}
}
