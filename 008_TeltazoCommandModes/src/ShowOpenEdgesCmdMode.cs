/*
 * Draws short normal-direction markers at the midpoint of each open (lamina) edge of the selected
 * Brep, and at each edge that is neither lamina nor manifold, so those edges can be spotted in the
 * active viewport. UpdatePointLists rebuilds the paired start and end lists from the Brep and its
 * placement. BeginMode and property changes call it, and Render only draws whatever the lists hold
 * at that moment. Lamina markers are blue with red points. The other edges get longer, thicker
 * green markers with yellow points.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Drawing;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
	public class ShowOpenEdgesCmdMode : AbstractSubObjectCommandMode
	{
		public override void Accept()
		{
		}

		/// <summary>
		/// Length of the world bounding-box diagonal, refreshed by each UpdatePointLists and used
		/// to scale marker length to the model.
		/// </summary>
		private double modelSize = 1;
		/// <summary>
		/// Paired by index: Render draws a line from starts1[i] to ends1[i], one entry per lamina
		/// edge.
		/// </summary>
		IwTArray<IwVector3d> starts1 = new IwTArray<IwVector3d>();
		IwTArray<IwVector3d> ends1 = new IwTArray<IwVector3d>();
		/// <summary>
		/// Same pairing for edges that are neither lamina nor manifold.
		/// </summary>
		IwTArray<IwVector3d> starts2 = new IwTArray<IwVector3d>();
		IwTArray<IwVector3d> ends2 = new IwTArray<IwVector3d>();
		IwTArray<AbsGeometricObject> hiddenObjects = new IwTArray<AbsGeometricObject>();

		public ShowOpenEdgesCmdMode() : base()
		{
		}

		/// <summary>
		/// Signature matches a PropertyChanged handler; any property change recomputes the markers
		/// and repaints.
		/// </summary>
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
			// Markers and help text go only to the active viewport, so other views stay
			// unannotated.
			if(viewport != Global.ActiveViewport)
				return;

			if(Global.PlatformSettings.DisplayCommandModeName) {
				// h is incremented before each draw, so the help lines land at y = 23, 41, 59, 77
				// and 95.
				int h = 5;
				int line = 18;
				Viewport.DrawStringOnScreen("Select All: Ctrl-A", 5, h += line, Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", 5, h += line, Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Modify CircleRadius: Mouse Wheel", 5, h += line, Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB", 5, h += line, Global.PlatformSettings.TextColor);
				Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key", 5, h += line, Global.PlatformSettings.TextColor);
			}

			// Lines are drawn before points so the vertex dots sit on top. The second group is
			// drawn last and thicker (+4 instead of +2), so it stays visible where both overlap.
			Global.ActiveViewport.DrawScreenSpaceLines(starts1, ends1, Global.PlatformSettings.EdgeThicknessPixels + 2, Color.Blue.ToIwColor());
			Global.ActiveViewport.DrawScreenSpacePoints(starts1, Global.PlatformSettings.VertexSize + 2, Color.Red.ToIwColor());

			Global.ActiveViewport.DrawScreenSpaceLines(starts2, ends2, Global.PlatformSettings.EdgeThicknessPixels + 4, Color.Green.ToIwColor());
			Global.ActiveViewport.DrawScreenSpacePoints(starts2, Global.PlatformSettings.VertexSize + 4, Color.Yellow.ToIwColor());
		}

		public override void PauseMode()
		{
			IwAssert.Message("Pause Mode");
		}

		public void UpdatePointLists()
		{
			// Lists are cleared first so repeated calls replace the markers instead of piling up
			// duplicates.
			starts1.ReSet();
			ends1.ReSet();
			starts2.ReSet();
			ends2.ReSet();

			IwExtent3d box = this.BrepObject.WorldSpaceBoundingBox;
			// A diagonal of length 5 gives lamina markers of 5 × 0.02 = 0.1 and other markers of 5
			// × 0.04 = 0.2.
			this.modelSize = box.DiagonalVector.Length();

			IwTArray<IwEdge> laminaEdges = new IwTArray<IwEdge>();
			this.BrepObject.Brep.GetLaminaEdges(laminaEdges);
			foreach(IwEdge edge in laminaEdges) {
				IwSurface surface = edge.PrimaryEdgeuse.Face.Surface;

				IwExtent1d span = edge.Interval;
				// Evaluating the interval at 0.5 picks the parameter halfway along the edge, so
				// each marker sits mid-edge.
				double u = 0.5;

				IwVector3d start = new IwVector3d();
				edge.Curve.EvaluatePoint(span.Evaluate(u), ref start);

				IwVector2d uv = new IwVector2d();
				// Projects the curve point onto the face surface to get the uv needed for the
				// normal evaluation.
				surface.DropPoint(start, ref uv);

				IwVector3d normal = new IwVector3d();
				surface.EvaluateNormal(uv, true, true, ref normal);
				// Unitizing first makes marker length depend only on modelSize, not on surface
				// parametrization.
				normal.Unitize();
				normal = normal * this.modelSize * 0.02;

				IwVector3d end = start + normal;

				// Both ends are computed in Brep space and then mapped through NodePlacement, so
				// the markers follow the object's placement.
				start = this.BrepObject.NodePlacement.TransformPoint(start);
				end = this.BrepObject.NodePlacement.TransformPoint(end);

				starts1.Add(start);
				ends1.Add(end);
			}

			foreach(IwEdge edge in this.BrepObject.Brep.GetEdges()) {
				// Lamina edges are already in the first list and manifold edges are not marked, so
				// only the remaining edges reach starts2.
				if(edge.IsLamina() || edge.IsManifold()) continue;

				IwSurface surface = edge.PrimaryEdgeuse.Face.Surface;

				IwExtent1d span = edge.Interval;
				double u = 0.5;

				IwVector3d start = new IwVector3d();
				edge.Curve.EvaluatePoint(span.Evaluate(u), ref start);

				IwVector2d uv = new IwVector2d();
				surface.DropPoint(start, ref uv);

				IwVector3d normal = new IwVector3d();
				surface.EvaluateNormal(uv, true, true, ref normal);
				normal.Unitize();
				// Twice the lamina length, so these markers stand out from the open-edge ones.
				normal = normal * this.modelSize * 0.04;

				IwVector3d end = start + normal;

				start = this.BrepObject.NodePlacement.TransformPoint(start);
				end = this.BrepObject.NodePlacement.TransformPoint(end);

				starts2.Add(start);
				ends2.Add(end);
			}


		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			// Lists are filled before the first Render. Otherwise nothing would be drawn until a
			// property change.
			UpdatePointLists();

			GlobalCore.UICallback.SetPropertyGridObject(this);
		}

		public override void EndMode(bool cancelCommand = false)
		{
			// Only repaints; the point lists are left as they are.
			Global.RepaintAllViews();
		}

		public override string ToString() 
		{
			return "Show Open Edges Command Mode";
		}
	}

}
