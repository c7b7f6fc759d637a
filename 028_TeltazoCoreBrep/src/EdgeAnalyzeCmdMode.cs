/*
 * Measures how sharply adjacent faces meet along the edges of the current selection and draws the
 * result in the viewport. UpdatePointLists samples each manifold edge, finds the normal of each of
 * its two faces at every sample, and stores short world-space segments along both normals together
 * with the angle between them. Render colours these segments by angle relative to AngleThreshold
 * and marks the largest angle in red. MouseMove finds the sampled segment nearest the cursor ray
 * and shows its angle next to the cursor. Changing the threshold or the sample count recomputes
 * everything and repaints.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Linq;
using System.ComponentModel;

namespace Teltazo.CoreBrep
{
	public class EdgeAnalyzeCmdMode : VPGATopLevelObjects.AbstractCommandMode
	{
		/// <summary>
		/// Negative values are clamped to 0, and each set recomputes all samples through
		/// UpdateCommand.
		/// </summary>
		public double AngleThreshold
		{
			get { return m_angleThreshold; }
			set
			{
				m_angleThreshold = value;
				if (m_angleThreshold < 0) m_angleThreshold = 0;

				NotifyPropertyChanged("AngleThreshold");

				UpdateCommand();
			}
		}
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

		public string MaximumAngleText { get; set; }
		/// <summary>
		/// The display text is refreshed on every set, even when the value does not change, so
		/// resetting to 0 at the start of a recompute still updates MaximumAngleText.
		/// </summary>
		public double MaximumAngle
		{
			get { return m_maximumAngle; }
			set
			{
				if (m_maximumAngle != value)
				{
					m_maximumAngle = value;

					NotifyPropertyChanged("MaximumAngle");
				}

				double truncated = PlatformContext.Truncate(value);
				MaximumAngleText = truncated.ToString() + " deg.";
				NotifyPropertyChanged("MaximumAngleText");
			}
		}
		public string AverageAngleText { get; set; }
		public double AverageAngle
		{
			get { return m_averageAngle; }
			set
			{
				if (m_averageAngle != value)
				{
					m_averageAngle = value;

					NotifyPropertyChanged("AverageAngle");
				}

				double truncated = PlatformContext.Truncate(value);
				AverageAngleText = truncated.ToString() + " deg.";
				NotifyPropertyChanged("AverageAngleText");
			}
		}

		private double m_angleThreshold = 1;
		private double m_maximumAngle;
		private double m_averageAngle;

		private double modelSize = 1;

		private int m_numPointsToTest = 40;
		/// <summary>
		/// Tip points of the two normal segments at the sample with the largest angle; they keep
		/// their previous values when no sample exceeds zero.
		/// </summary>
		private IwVector3d maxEnd1, maxEnd2;

		private int mouseX, mouseY;
		private String angleStr;
		private IwVector3d pickMin, pickMax;

		//Create a preview of selected faces' edges
		private IwTArray<IwVector3d> starts1 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> ends1 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> starts2 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> ends2 = new IwTArray<IwVector3d>();
		private IwTArray<double> angleAtPoint = new IwTArray<double>();

		private IwTArray<GraphicObject> hiddenObjects = new IwTArray<GraphicObject>();

		public EdgeAnalyzeCmdMode()
		{
			m_numPointsToTest = 40;
		}

		public override void Accept()
		{
		}

		public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			UpdateCommand();
		}
		public void UpdateCommand()
		{
			UpdatePointLists();

			Global.RepaintAllViews();
		}
		public override void Render(Viewport viewport)
		{
			if (viewport != Global.ActiveViewport) return;
			
			if (Global.PlatformSettings.DisplayCommandModeName)
			{
				int x = 5;
				int textRow = 5;
				Viewport.DrawStringOnScreen("Select All: Ctrl-A", x, (textRow += 18), Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", x, (textRow += 18), Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Modify Radius: Mouse Wheel", x, (textRow += 18), Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB", x, (textRow += 18), Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key", x, (textRow += 18), Global.PlatformSettings.TextColor);
			}

			// Wider blue and green underlays are drawn first, then each sample is drawn over them
			// at normal thickness.
			Global.ActiveViewport.DrawScreenSpaceLines(starts1, ends1, Global.PlatformSettings.EdgeThicknessPixels + 2, new IwColor(System.Drawing.Color.Blue), true);
			Global.ActiveViewport.DrawScreenSpaceLines(starts2, ends2, Global.PlatformSettings.EdgeThicknessPixels + 2, new IwColor(System.Drawing.Color.Green), true);

			for (int i = 0; i < starts1.Size; ++i)
			{
				// Bands scale with the threshold; with AngleThreshold 1, angles below 1 colour the
				// second normal blue, below 2 cyan, below 4 green, and anything larger red. The
				// first normal is always black.
				if (this.angleAtPoint[i] < AngleThreshold)
				{
					Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Black), false);
					Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Blue), false);
				}
				else if (this.angleAtPoint[i] < AngleThreshold * 2)
				{
					Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Black), false);
					Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Cyan), false);
				}
				else if (this.angleAtPoint[i] < AngleThreshold * 4)
				{
					Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Black), false);
					Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Green), false);
				}
				else
				{
					Global.ActiveViewport.DrawScreenSpaceLine(starts1[i], ends1[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Black), false);
					Global.ActiveViewport.DrawScreenSpaceLine(starts2[i], ends2[i], Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Red), false);
				}
			}

			Global.ActiveViewport.DrawScreenSpacePoint(maxEnd1, Global.PlatformSettings.VertexSizePixels, new IwColor(System.Drawing.Color.Red), false);
			Global.ActiveViewport.DrawScreenSpacePoint(maxEnd2, Global.PlatformSettings.VertexSizePixels, new IwColor(System.Drawing.Color.Red), false);
			Global.ActiveViewport.DrawScreenSpaceLine(maxEnd1, maxEnd2, Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Red), false);

			if (angleStr != null)
			{
				Viewport.DrawStringOnScreen(angleStr, this.mouseX + 10, this.mouseY + 20, new IwColor(System.Drawing.Color.DarkSlateGray));
				Global.ActiveViewport.DrawScreenSpaceLine(pickMin, pickMax, Global.PlatformSettings.EdgeThicknessPixels, new IwColor(System.Drawing.Color.Yellow), false);
			}
		}
		public override void MouseMove(object sender, IwMouseData mData)
		{
			mouseX = mData.X;
            mouseY = mData.Y;
			IwVector3d pCenter, pDirection;
			Global.ActiveViewport.CreateWorldSpaceRay(this.mouseX, this.mouseY, out pCenter, out pDirection);

			double closeness = double.MaxValue;
			int iClosest = -1;
			for (int i = 0; i < starts1.Size; ++i)
			{
				IwVector3d p1 = starts1[i];
				IwVector3d p2 = ends1[i];

				double dist;
				double t, u;
				IwGeometryUtilities.SegmentLineClosestPoint(p1, p2, pCenter, pDirection, out dist, out t, out u);
				// A segment is a candidate only if the ray passes within a third of its length;
				// with segments 5 units long, the ray must come within about 1.67 units. Only the
				// first-face segments are tested.
				if (dist < closeness && dist < p1.DistanceBetween(p2)/3.0)
				{
					closeness = dist;
					iClosest = i;
				}
			}

			if (iClosest > -1)
			{
				// The nearest segment is remembered so Render can draw it in yellow with its
				// snapped, truncated angle.
				double angle = PlatformContext.SnapAndTruncate(this.angleAtPoint[iClosest]);
				this.pickMin = this.starts1[iClosest];
				this.pickMax = this.ends1[iClosest];
				this.angleStr = angle.ToString() + " deg.";
			}
			else
			{
				this.angleStr = null;
			}

			Global.RepaintAllViews();
		}
		public override void PauseMode()
		{
			IwAssert.Message("Pause Mode");
		}
		/// <summary>
		/// All five arrays are cleared first so they stay the same length after the recompute.
		/// Normal segments are scaled to 5% of the bounding-box diagonal of the whole object, so
		/// their length follows model size rather than edge length.
		/// </summary>
		public void UpdatePointLists()
		{
			starts1.ReSet();
			starts2.ReSet();
			ends1.ReSet();
			ends2.ReSet();
			angleAtPoint.ReSet();

			IwExtent3d toMApply = base.BrepObject.WorldSpaceBoundingBox;
			modelSize = toMApply.DiagonalVector.Length();

			IwTArray<IwEdge> edges = (BrepObject.BrepExec.CurrentSelection as AbstractBrepSelection).GetEdgesOfSelection();

			double maxLength = 0;
			// The longest manifold edge sets the scale for sample counts, so the longest edge gets
			// about NumPointsToTest samples and shorter edges get proportionally fewer.
			foreach (IwEdge e in edges)
			{
				if (e.IsManifold())
					maxLength = Math.Max(maxLength, e.Curve.ApproximateLength(e.Interval, 30));
			}

			MaximumAngle = 0;
			double sum = 0;
			foreach (IwEdge e in edges)
			{
				// Only manifold edges are measured, since each sample needs exactly one face on
				// each side, reached through the primary edgeuse and its radial partner.
				if (e.IsManifold())
				{
					IwEdgeuse eu = e.PrimaryEdgeuse;
					IwEdgeuse euRad = eu.Radial;
					IwSurface s1 = eu.Face.Surface;
					IwSurface s2 = euRad.Face.Surface;
					s1 = s1.Copy();
					s2 = s2.Copy();

					IwExtent1d curveSpace = e.Interval;

					// For example, an edge 5 long with a longest edge of 10 and 40 points to test
					// gives 20, and the loop then samples i = 1 to 19 at t = i/20, leaving out
					// both ends. The minimum of 3 still gives two interior samples.
					int numPoints =
						(int)((e.Curve.ApproximateLength(curveSpace, 30) * NumPointsToTest) / maxLength);
					if (numPoints < 3) numPoints = 3;

					for (int i = 1; i < numPoints; ++i)
					{
						double curveT = (i * 1.0f) / numPoints;
						IwVector3d d;
						e.Curve.EvaluatePoint(curveSpace.Evaluate(curveT), out d);

						IwVector2d p;
						// The edge point is projected onto each surface to get its parameters, and
						// each surface normal is evaluated there.
						s1.DropPoint(d, out p);
						IwVector3d normal1;
						s1.EvaluateNormal(p, true, true, out normal1);

						s2.DropPoint(d, out p);
						IwVector3d normal2;
						s2.EvaluateNormal(p, true, true, out normal2);

						double angleBetween = normal1.AngleBetweenInDegrees(normal2);
						sum += angleBetween;

						normal1.Unitize();
						normal2.Unitize();
						normal1 *= modelSize * .05f;
						normal2 *= modelSize * .05f;

						IwVector3d plus1 = d + normal1;
						IwVector3d plus2 = d + normal2;

						// Sampling uses the object's own coordinates, and the results are moved
						// into world space with NodePlacement after the normal tips are built, so
						// the tips move with the object.
						d = this.BrepObject.NodePlacement.TransformPoint(d);
						plus1 = this.BrepObject.NodePlacement.TransformPoint(plus1);
						plus2 = this.BrepObject.NodePlacement.TransformPoint(plus2);

						this.starts1.Add(d);
						this.ends1.Add(plus1);
						this.starts2.Add(d);
						this.ends2.Add(plus2);
						this.angleAtPoint.Add(angleBetween);

						if (angleBetween > MaximumAngle)
						{
							MaximumAngle = angleBetween;
							maxEnd1 = this.ends1.LastElement;
							maxEnd2 = this.ends2.LastElement;
						}
					}
				}
			}

			// When no manifold samples exist, both sum and Size are zero and the double division
			// gives NaN.
			AverageAngle = sum / starts1.Size;
		}

		public override void BeginMode(AbstractSubObjectCommand workingCommand)
		{
			// The threshold setter already recomputes the samples, and the explicit call that
			// follows recomputes them again before the mode is shown in the property grid.
			AngleThreshold = 1;
			UpdatePointLists();
			GlobalFramework.UICallback.SetPropertyGridObject(this);
		}
		public override void EndMode(bool cancelCommand = false)
		{
			Global.RepaintAllViews();
		}
		public override string ToString()
		{
			return "Edge Analyze Command Mode";
		}
	}
}
