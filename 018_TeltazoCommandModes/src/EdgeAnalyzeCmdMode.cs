/*
 * Measures how sharply the two faces meet along each selected manifold edge of a brep, and draws
 * the result. UpdatePointLists samples points along each edge, evaluates both face normals at each
 * point, records the angle between them and builds two world-space normal segments per sample.
 * Render colours those segments by comparing each angle with AngleThreshold, and MouseMove finds
 * the sample nearest the cursor ray to label its angle. The parallel lists starts1, ends1,
 * starts2, ends2 and angleAtPoint share one index per sample; they are rebuilt when BeginMode runs
 * and when either editable property changes.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.OpenGL;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.CommandModes
{
	public class EdgeAnalyzeCmdMode : AbstractSubObjectCommandMode
	{

		#region Properties

		/// <summary>
		/// The threshold is in degrees, like the angles it is compared with in Render. Negative
		/// values are clamped to 0, and every assignment rebuilds the samples, even when the value
		/// is unchanged.
		/// </summary>
		public double AngleThreshold
		{
			get { return m_angleThreshold; }
			set
			{
				m_angleThreshold = value;
				if (m_angleThreshold < 0)
				{ m_angleThreshold = 0; }
				NotifyPropertyChanged("AngleThreshold");
				UpdateCommand();
			}
		}
		private double m_angleThreshold = 1;
		/// <summary>
		/// Length of the world bounding-box diagonal; the drawn normal segments are 5% of it.
		/// </summary>
		private double modelSize = 1;

		/// <summary>
		/// Roughly the number of samples given to the longest selected manifold edge. Shorter edges
		/// get proportionally fewer samples. The samples are rebuilt only when the value actually
		/// changes.
		/// </summary>
		public int NumPointsToTest
		{
			get { return m_numPointsToTest; }
			set
			{
				if (m_numPointsToTest != value)
				{
					m_numPointsToTest = value;
					NotifyPropertyChanged("NumPointsToTest");
					UpdateCommand();
				}
			}
		}
		private int m_numPointsToTest = 40;

		/// <summary>
		/// For index i, starts1/ends1 is the face1 normal segment, starts2/ends2 is the face2
		/// normal segment from the same point, and angleAtPoint holds their angle in degrees.
		/// </summary>
		private IwTArray<IwVector3d> starts1 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> ends1 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> starts2 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> ends2 = new IwTArray<IwVector3d>();
		private IwTArray<double> angleAtPoint = new IwTArray<double>();
		private IwTArray<AbsGeometricObject> hiddenObjects = new IwTArray<AbsGeometricObject>();

		/// <summary>
		/// Override to provide real text for the output window trace message.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{ return "Edge Analyze Command Mode"; }

		/// <summary>
		/// Default constructor of the class.
		/// </summary>
		public EdgeAnalyzeCmdMode()
		{
			m_numPointsToTest = 40;
		}

		public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
		{
			UpdateCommand();
		}

		public void UpdateCommand()
		{
			UpdatePointLists();
			Global.RepaintAllViews();
		}
#endregion

		/// <summary>
		/// Respond to the mode being active.
		/// </summary>
		/// <param name="viewport"></param>
		public override void Render(Viewport viewport)
		{
			if (viewport == Global.ActiveViewport)
			{
				if (Global.PlatformSettings.DisplayCommandModeName)
				{
					// y is incremented before each string is drawn, so the help lines land at y =
					// 23, 41, 59, 77 and 95.
					int y = 5;
					int increment = 18;
					Viewport.DrawStringOnScreen("Select All: Ctrl-A", 5, y += increment,
															Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
					Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", 5, y += increment,
															Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
					Viewport.DrawStringOnScreen("Modify Radius: Mouse Wheel", 5, y += increment,
															Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
					Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB", 5, y += increment,
															Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
					Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key", 5, y += increment,
															Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
				}

				// Thick blue and green outlines are drawn first; the thinner per-sample lines
				// below are drawn over them.
				Global.ActiveViewport.DrawScreenSpaceLines(starts1, ends1, Global.PlatformSettings.EdgeThicknessPixels + 2, System.Drawing.Color.Blue.ToIwColor(), true);
				Global.ActiveViewport.DrawScreenSpaceLines(starts2, ends2, Global.PlatformSettings.EdgeThicknessPixels + 2, System.Drawing.Color.Green.ToIwColor(), true);

				// Colour bands for the face2 segment with AngleThreshold 1: below 1 degree blue,
				// below 2 cyan, below 4 green, otherwise red. The face1 segment is always black.
				// With a threshold of 0, any nonnegative angle falls through to red.
				for (int i = 0; i < starts1.Size; i++)
				{
					if (angleAtPoint[i] < AngleThreshold)
					{
						Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Black.ToIwColor(), false);
						Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Blue.ToIwColor(), false);
					}
					else if (angleAtPoint[i] < AngleThreshold * 2)
					{
						Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Black.ToIwColor(), false);
						Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Cyan.ToIwColor(), false);
					}
					else if (angleAtPoint[i] < AngleThreshold * 4)
					{
						Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Black.ToIwColor(), false);
						Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Green.ToIwColor(), false);
					}
					else
					{
						Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Black.ToIwColor(), false);
						Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Red.ToIwColor(), false);
					}
				}

				// MaximumAngle is positive only if some sample had a positive angle. The tips of
				// both normal segments at that sample are marked and joined in red.
				if (MaximumAngle > 0)
				{
					Global.ActiveViewport.DrawScreenSpacePoint(maxEnd1, Global.PlatformSettings.VertexSizePixels, System.Drawing.Color.Red.ToIwColor(), false);
					Global.ActiveViewport.DrawScreenSpacePoint(maxEnd2, Global.PlatformSettings.VertexSizePixels, System.Drawing.Color.Red.ToIwColor(), false);
					Global.ActiveViewport.DrawScreenSpaceLine(maxEnd1, maxEnd2, Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Red.ToIwColor(), false);
				}

				// angleStr is non-null only while MouseMove has a sample under the cursor; that
				// sample's face1 segment is highlighted in yellow.
				if (angleStr != null)
				{
					Viewport.DrawStringOnScreen(angleStr, mouseX + 10, mouseY + 20, System.Drawing.Color.DarkSlateGray.ToIwColor(), 16, ViewportFontStyle.Regular);
					Global.ActiveViewport.DrawScreenSpaceLine(pickMin, pickMax, Global.PlatformSettings.EdgeThicknessPixels, System.Drawing.Color.Yellow.ToIwColor(), false);
				}
			}
		}
		public override void MouseMove(object sender, IwMouseData mData)
		{
			int x, y;
			IwVector3d rayDirection = default, rayStart = default;

			x = mouseX = mData.X;
			y = mouseY = mData.Y;

			Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out rayStart, out rayDirection);

			// Starts near the largest double, so the first qualifying segment always wins.
			double angleDistThreshold = 1.7976931348623158e+307;
			int SipUnderMouse = -1;
			double dist = 0, low = 0, high = 0;
			for (int i = 0; i < starts1.Size; i++)
			{
				IwVector3d start = starts1[i];
				IwVector3d end = ends1[i];
				IwGeometryUtilities.SegmentLineClosestPoint(start, end, rayStart, rayDirection, out dist, out low, out high);
				// A segment qualifies only if the ray passes within a third of its length, and the
				// closest qualifying one is kept. For example, a segment of length 3 needs a
				// distance below 1.
				if (dist < angleDistThreshold && dist < start.DistanceBetween(end) / 3)
				{
					angleDistThreshold = dist;
					SipUnderMouse = i;
				}
			}

			if (SipUnderMouse > -1)
			{
				double tempAngle = IwMath.SnapAndTruncate(angleAtPoint[SipUnderMouse]);
				pickMin = starts1[SipUnderMouse];
				pickMax = ends1[SipUnderMouse];
				angleStr = tempAngle.ToString() + " deg.";
			}
			else
			{
				angleStr = null;
			}

			Global.RepaintAllViews();
		}

		/// <summary>
		/// Respond to the mode being paused due to view manipulation (like view spin or pan).
		/// </summary>
		public override void PauseMode()
		{
			IwAssert.Message("Pause Mode");
		}


		/// <summary>
		/// A first pass finds the longest manifold edge. A second pass samples each manifold edge
		/// in proportion to that length and tracks the maximum and average angle. Non-manifold
		/// edges are skipped in both passes.
		/// </summary>
		public void UpdatePointLists()
		{
			starts1.ReSet();
			starts2.ReSet();
			ends1.ReSet();
			ends2.ReSet();
			angleAtPoint.ReSet();

			IwExtent3d bb = BrepObject.WorldSpaceBoundingBox;
			modelSize = bb.DiagonalVector.Length();

			// The current selection must be an AbstractBrepSelection; otherwise the as cast gives
			// null and this call throws.
			IwTArray<IwEdge> edgesOfSelection = (BrepObject.BrepExec.CurrentSelection as Teltazo.SubCommands.AbstractBrepSelection).GetEdgesOfSelection();
			double edgesMaxLength = 0;
			foreach (IwEdge edge in edgesOfSelection)
			{
				if (edge.IsManifold())
				{
					edgesMaxLength = Math.Max(edgesMaxLength, edge.Curve.ApproximateLength(edge.Interval, 30));
				}
			}

			// Resets the maximum before sampling. The setter also refreshes MaximumAngleText.
			MaximumAngle = 0;
			maxEnd1 = default;
			maxEnd2 = default;
			double total = 0;
			foreach (IwEdge edge in edgesOfSelection)
			{
				if (edge.IsManifold())
				{
					// On a manifold edge, the primary edgeuse and its radial belong to the two
					// faces that meet there.
					IwEdgeuse primary = edge.PrimaryEdgeuse;
					IwEdgeuse secondary = primary.Radial;
					IwFace face1 = primary.Face;
					IwFace face2 = secondary.Face;

					IwSurface surface1 = face1.Surface;
					IwSurface surface2 = face2.Surface;
					surface1.Copy(out surface1);
					surface2.Copy(out surface2);

					IwExtent1d interval = edge.Interval;
					// Example: if the longest edge is 100, this edge is 25 and NumPointsToTest is
					// 40, the result is 10. The loop then takes 9 samples at 10% through 90%. Edge
					// ends are never sampled, and the minimum of 3 still gives samples at 1/3 and
					// 2/3.
					int NumPointsOnEdge = (int)(edge.Curve.ApproximateLength(interval, 30) * NumPointsToTest / edgesMaxLength);
					NumPointsOnEdge = Math.Max(3, NumPointsOnEdge);
					for (int i = 1; i < NumPointsOnEdge; i++)
					{
						double percent = 1.0 * i / NumPointsOnEdge;

						double paramAlongEdge = interval.Evaluate(percent);
						IwVector3d curve3dPoint = default;
						edge.Curve.EvaluatePoint(paramAlongEdge, out curve3dPoint);

						IwVector2d curve2dPoint = default;
						// The edge point is projected onto each surface to get its parameters
						// there, and each normal is evaluated at those parameters.
						surface1.DropPoint(curve3dPoint, out curve2dPoint);
						IwVector3d normal1 = default;
						surface1.EvaluateNormal(curve2dPoint, true, true, out normal1);

						surface2.DropPoint(curve3dPoint, out curve2dPoint);
						IwVector3d normal2 = default;
						surface2.EvaluateNormal(curve2dPoint, true, true, out normal2);

						// The angle is taken before the normals are unitized and scaled, so the
						// scaling does not affect it. With a diagonal of 200, each drawn segment
						// is 10 long.
						double angle = normal1.AngleBetweenInDegrees(normal2);
						total += angle;

						normal1.Unitize();
						normal2.Unitize();

						normal1 = normal1 * modelSize * 0.05;
						normal2 = normal2 * modelSize * 0.05;

						IwVector3d pos2 = curve3dPoint + normal1;
						IwVector3d pos3 = curve3dPoint + normal2;

						// Points are built in the brep's own space and moved to world space by
						// NodePlacement, matching the world-space ray used in MouseMove.
						curve3dPoint = BrepObject.NodePlacement.TransformPoint(curve3dPoint);
						pos2 = BrepObject.NodePlacement.TransformPoint(pos2);
						pos3 = BrepObject.NodePlacement.TransformPoint(pos3);

						starts1.Add(curve3dPoint);
						ends1.Add(pos2);

						starts2.Add(curve3dPoint);
						ends2.Add(pos3);

						angleAtPoint.Add(angle);

						// Strict comparison keeps the first sample on ties. ends1.LastElement and
						// ends2.LastElement are the segments just added.
						if (angle > MaximumAngle)
						{
							MaximumAngle = angle;
							maxEnd1 = ends1.LastElement;
							maxEnd2 = ends2.LastElement;
						}
					}
				}
			}
			// With no samples this divides 0 by 0, which gives NaN in double arithmetic.
			AverageAngle = total / starts1.Size;
		}

		#region Beginning and ending mode

		/// <param name="workingCommand"></param>
		public override void BeginMode(CommandWithParameters workingCommand)
		{
			// Assigning AngleThreshold already rebuilds the lists through UpdateCommand, so the
			// next call builds them a second time before the property grid is pointed at this
			// mode.
			AngleThreshold = 1;
			UpdatePointLists();

			GlobalCore.UICallback.SetPropertyGridObject(this);
		}

		public override void EndMode(bool cancelCommand = false)
		{
			Global.RepaintAllViews();
		}
		#endregion

		#region Variables

		public string MaximumAngleText { get; set; }
		/// <summary>
		/// Change notification for the value fires only on a real change, but the rounded text is
		/// rebuilt and announced on every assignment.
		/// </summary>
		public double MaximumAngle {
			get { return m_maximumAngle; }
			set
			{
				if(m_maximumAngle != value)
				{
					m_maximumAngle = value;
					NotifyPropertyChanged("MaximumAngle");
				}
				var p = IwMath.SnapAndTruncate(value);
				MaximumAngleText = p.ToString() + " deg.";
				NotifyPropertyChanged("MaximumAngleText");
			}
		}
		private double m_maximumAngle;

		public string AverageAngleText { get; set; }
		public double AverageAngle {
			get { return m_averageAngle; }
			set
			{
				if (m_averageAngle != value)
				{
					m_averageAngle = value;
					NotifyPropertyChanged("AverageAngle");
				}
				var p = IwMath.SnapAndTruncate(value);
				AverageAngleText = p.ToString() + " deg.";
				NotifyPropertyChanged("AverageAngleText");
			}
		}
		private double m_averageAngle;

		/// <summary>
		/// Tips of the two normal segments at the sample with the largest angle, drawn by Render.
		/// </summary>
		IwVector3d maxEnd1;
		IwVector3d maxEnd2;
		/// <summary>
		/// Last cursor position from MouseMove; Render offsets the angle label by (10, 20) from it.
		/// </summary>
		int mouseX;
		int mouseY;
		string angleStr;
		IwVector3d pickMin;
		IwVector3d pickMax;
		#endregion

		public override void Accept()
		{
		}
	}
}
