/*
 * Lets the user put an angle dimension between two sketch lines, using three clicks. The first
 * mouse-up on a line creates a CreateSketchAngleDimensionCmd and stores its GUID in EdgeIDs[0].
 * The second stores the other line in EdgeIDs[1], computes the angle, and appends the pick. The
 * third mouse-up, with three points selected, calls Accept. CalculateValue orients each line
 * relative to the closest points between the two segments and takes a signed angle with atan2.
 * When that angle is negative, it swaps the two EdgeIDs and stores the magnitude.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
	public class VPGACreateSketchLineAngleConstraintCmdMode : AbstractCreateDimensionCmdMode
	{
		public override IwSubObjectFilterType SubObjectPickingFilter
		{ 
			get 
			{
				return IwSubObjectFilterType.Edge;
			} 
		}

		private CreateSketchAngleDimensionCmd CreateSketchAngleDimensionCmd
		{
			get 
			{
				return CurrentCommand as CreateSketchAngleDimensionCmd;
			}
		}

		public VPGACreateSketchLineAngleConstraintCmdMode()
		{
			zeroSelectedPointsPrompt = "Angle Constraint:\nClick two lines.";
			RequirePickEdges = true;
			FirstPoint = true;
		}

		/// <summary>
		/// Forwards to the current command's AngleDegree; this requires an angle command to be
		/// current.
		/// </summary>
		public Angle AngleDegree
		{
			get
			{
				return CreateSketchAngleDimensionCmd.AngleDegree;
			}
			set
			{
				CreateSketchAngleDimensionCmd.AngleDegree = value;
			}
		}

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

		public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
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
				SketchObject.Invalidate( ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.SubObjectSelection | ValidationTypes.None);
				Global.RepaintAllViews();
			}
		}

		public override string ToString()
		{
			return $"Angle Constraint:\n   Click two lines to specify the angle between them.\n    Click a third time to specify dimension position.\n    Right Click to end. Escape to Cancel.\n    Warning: Does not handle multiples of 180 degrees";
		}

		/// <summary>
		/// Valid for a line edge while one or two points are selected; any other count or
		/// sub-object is rejected.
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
				return false;
			}
			else if(SelectedPoints.Size == 2)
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
						if(edg.IsLine)
						{
							CurrentCommand = new CreateSketchAngleDimensionCmd(SketchExec,Guid.Empty,Guid.Empty,1.0);
							CurrentCommand.PropertyChanged += MyOnCommandPropChange;

							EdgeIDs.SetSize(2);
							EdgeIDs[0] = edg.UniqueGUID;
							EdgeIDs[1] = Guid.Empty;

							// Appending the pick raises the count to 2, which routes the next
							// mouse-up to the second-line branch, reading
							// SelectedPoints.LastElement.
							SelectedPoints.Add(selPnt);
						}
					}
				}
				else
				{
					SelectedPoints.ReSet();
				}
			}
			else if(SelectedPoints.Size == 2)
			{
				IwSelectedPoint selPnt = SelectedPoints.LastElement;
				if(selPnt.ObjectHit != null)
				{
					IwSketchEdge edg = selPnt.SubObjectHit as IwSketchEdge;
					if(edg != null)
					{
						if(edg.IsLine)
						{
							EdgeIDs[1] = edg.UniqueGUID;
							SendPointCollectionCommand();  

							// Count 3 sends the next mouse-up to Accept.
							SelectedPoints.Add(selPnt);
							SkipDrawingLinesBetweenPoints = true;
						}
					}
				}
			}
			else if(SelectedPoints.Size == 3)
			{
				Accept();
			}
		}

		public override void CalculateValue()
		{
			// Uses the edges under the first and last selected points, which match EdgeIDs[0] and
			// EdgeIDs[1] as set in MouseUp.
			IwSketchEdge edg1 = SelectedPoints.FirstElement.SubObjectHit as IwSketchEdge;
			IwSketchEdge edg2 = SelectedPoints.LastElement.SubObjectHit as IwSketchEdge;

			double[] param1 = new double[4];
			double[] param2 = new double[4];
			double[] dist = new double[4];
			int stat;
			IwGeometryUtilities.SegmentSegmentClosestPoint(edg1.StartPoint,edg1.EndPoint,edg2.StartPoint,edg2.EndPoint,1.0e-6,out stat,param1,param2,dist);

			IwVector3d vec1 = edg1.EndPoint - edg1.StartPoint;
			IwVector3d vec2 = edg2.EndPoint - edg2.StartPoint;
			IwVector3d ep11 = edg1.StartPoint;
			IwVector3d ep12 = edg1.EndPoint;
			IwVector3d ep21 = edg2.StartPoint;
			IwVector3d ep22 = edg2.EndPoint;

			// Unless the closest-point query reports status 1, the method returns and leaves the
			// command's angle as it was.
			if(stat != 1)
				return;

			if(param1[0] < 0.5)
			{
				vec1 = -vec1;
				ep11 = edg1.EndPoint;
				ep12 = edg1.StartPoint;
				IwAssert.Message("Flip Line 1");
			}
			if(param2[0] > 0.5)
			{
				vec2 = -vec2;
				ep21 = edg2.EndPoint;
				ep22 = edg2.StartPoint;
				IwAssert.Message("Flip Line 2");
			}

			// With a = ep11 - ep12 and b = ep22 - ep21, det is the 2D cross product a.x*b.y -
			// a.y*b.x and dot is a.b. Only x and y are used.
			double det = ((ep21.x - ep22.x) * (ep11.y - ep12.y) - (ep21.y - ep22.y) * (ep11.x - ep12.x));
			double dot = (ep11.x - ep12.x) * (ep22.x - ep21.x) + (ep11.y - ep12.y) * (ep22.y - ep21.y);

			// Signed angle from a to b in (-180, 180] degrees. Example: a = (1,0), b = (0,1) give
			// det 1 and dot 0, so 90 degrees; swapping a and b gives -90.
			double angleRadians = Math.Atan2(det,dot);

			PropertyChangeNotificationTurnedOff = true;
			try
			{
				Angle angle = new Angle(AngleUnits.Degrees,IwMath.RadiansToDegrees(angleRadians));
				// A negative angle is made positive by exchanging the edge order. For example, -90
				// swaps EdgeIDs[0] and EdgeIDs[1] and stores 90.
				if(angle.InDegrees() < 0.0)
				{
					IwAssert.Message("Flip Edge Ordering****************");
					Guid gid = EdgeIDs[0];
					EdgeIDs[0] = EdgeIDs[1];
					EdgeIDs[1] = gid;
					AngleDegree = new Angle(AngleUnits.Degrees,Math.Abs(angle.InDegrees()));
				}
				else
				{		
					AngleDegree = angle;

				}
			}
			finally
			{
				PropertyChangeNotificationTurnedOff = false;
			}
		}
	}
}
