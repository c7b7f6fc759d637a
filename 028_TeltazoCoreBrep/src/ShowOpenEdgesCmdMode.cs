/*
 * Shows, while this command mode is active, short normal ticks at the edges of the current brep
 * that are not properly shared by faces. UpdatePointLists collects, for each lamina edge and for
 * each edge that is neither lamina nor manifold, a start and end point in world space, kept in two
 * pairs of lists. Render draws those lists in the active viewport as colored lines and points,
 * with optional key hints. BeginMode fills the lists and hands the mode to the property grid. A
 * property change or UpdateCommand refills the lists and repaints every view.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using System.Drawing;

namespace Teltazo.CoreBrep
{
	public class ShowOpenEdgesCmdMode : AbstractCommandMode
	{
		public override void Accept()
		{
		}

		/// <summary>
		/// Diagonal of the brep's world-space bounding box, recomputed on each UpdatePointLists
		/// call and used to scale the ticks.
		/// </summary>
		private double modelSize = 1.0;

		/// <summary>
		/// Tick start and end points for lamina edges; starts1[i] pairs with ends1[i].
		/// </summary>
		private IwTArray<IwVector3d> starts1 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> ends1 = new IwTArray<IwVector3d>();

		/// <summary>
		/// The same pairing, for edges that are neither lamina nor manifold.
		/// </summary>
		private IwTArray<IwVector3d> starts2 = new IwTArray<IwVector3d>();
		private IwTArray<IwVector3d> ends2 = new IwTArray<IwVector3d>();

		private IwTArray<GraphicObject> hiddenObjects = new IwTArray<GraphicObject>();

		public ShowOpenEdgesCmdMode()
		{
		}

		public void OnCommandPropChange(object sender,
			PropertyChangedEventArgs propChangeArg)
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
			if (viewport == Global.ActiveViewport)
			{
				if (Global.PlatformSettings.DisplayCommandModeName)
				{
					// Each hint moves 18 pixels down before it is drawn, so the five lines sit at
					// y = 23, 41, 59, 77 and 95.
					int drawY = 5;
					int drawYStep = 18;
					Viewport.DrawStringOnScreen("Select All: Ctrl-A",
						5, drawY += drawYStep,
						Global.PlatformSettings.TextColor);
					Viewport.DrawStringOnScreen("Select Invert: Ctrl-I",
						5, drawY += drawYStep,
						Global.PlatformSettings.TextColor);
					Viewport.DrawStringOnScreen("Modify Radius: Mouse Wheel",
						5, drawY += drawYStep,
						Global.PlatformSettings.TextColor);
					Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB",
						5, drawY += drawYStep,
						Global.PlatformSettings.TextColor);
					Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key",
						5, drawY += drawYStep,
						Global.PlatformSettings.TextColor);
				}
				// Lamina ticks are blue with red base points. The non-manifold set is drawn
				// thicker (+4 instead of +2) in green and yellow, so it stands out where the two
				// overlap.
				Global.ActiveViewport.DrawScreenSpaceLines(starts1, ends1,
					Global.PlatformSettings.EdgeThicknessPixels + 2,
					new IwColor(Color.Blue), true);
				Global.ActiveViewport.DrawScreenSpacePoints(starts1,
					Global.PlatformSettings.VertexSize + 2.0,
					new IwColor(Color.Red), true);

				Global.ActiveViewport.DrawScreenSpaceLines(starts2, ends2,
					Global.PlatformSettings.EdgeThicknessPixels + 4,
					new IwColor(Color.Green), true);
				Global.ActiveViewport.DrawScreenSpacePoints(starts2,
					Global.PlatformSettings.VertexSize + 4.0,
					new IwColor(Color.Yellow), true);
			}
		}
		public override void PauseMode()
		{
			IwAssert.Message("Pause Mode");
		}
		public void UpdatePointLists()
		{
			// The lists are reset first so repeated updates do not pile up old ticks.
			starts1.ReSet();
			ends1.ReSet();
			starts2.ReSet();
			ends2.ReSet();

			IwExtent3d extent = ((IwObjectInWorld)BrepObject).WorldSpaceBoundingBox;
			this.modelSize = extent.DiagonalVector.Length();

			IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
			BrepObject.Brep.GetLaminaEdges(edges);

			foreach (IwEdge edge in edges)
			{
				IwSurface surface = edge.PrimaryEdgeuse.Face.Surface;
				IwExtent1d interval = edge.Interval;
				double mid = 0.5;
				IwVector3d position = new IwVector3d();
				// The curve is sampled at the interval parameter for 0.5. That point is dropped
				// onto the face surface of the primary edgeuse to get the surface parameters where
				// the normal is evaluated.
				edge.Curve.EvaluatePoint(interval.Evaluate(mid), ref position);

				IwVector2d parameterPoint = new IwVector2d();
				surface.DropPoint(position, ref parameterPoint);

				IwVector3d normal = new IwVector3d();
				surface.EvaluateNormal(parameterPoint, true, true, ref normal);
				normal.Unitize();
				// The tick length is 2% of the model diagonal, so a diagonal of 50 gives a tick of
				// 1.0.
				normal = normal * this.modelSize * 0.02;

				IwVector3d normalEnd = position + normal;

				// Both ends are computed in the brep's own space, then transformed by
				// NodePlacement so they line up with the placed object.
				position = ((IwObjectInWorld)BrepObject).NodePlacement.TransformPoint(position);
				normalEnd = ((IwObjectInWorld)BrepObject).NodePlacement.TransformPoint(normalEnd);

				starts1.Add(position);
				ends1.Add(normalEnd);
			}

			foreach (IwEdge edge in BrepObject.Brep.GetEdges())
			{
				// Lamina edges were handled above and manifold edges are skipped, so only
				// non-manifold edges remain. Their ticks are twice as long, at 4% of the diagonal.
				if (edge.IsLamina())
				{
					continue;
				}
				if (edge.IsManifold())
				{
					continue;
				}

				IwSurface surface = edge.PrimaryEdgeuse.Face.Surface;
				IwExtent1d interval = edge.Interval;
				double mid = 0.5;
				IwVector3d position = new IwVector3d();

				edge.Curve.EvaluatePoint(interval.Evaluate(mid), ref position);

				IwVector2d parameterPoint = new IwVector2d();
				surface.DropPoint(position, ref parameterPoint);

				IwVector3d normal = new IwVector3d();
				surface.EvaluateNormal(parameterPoint, true, true, ref normal);
				normal.Unitize();
				normal = normal * this.modelSize * 0.04;

				IwVector3d normalEnd = position + normal;

				position = ((IwObjectInWorld)BrepObject).NodePlacement.TransformPoint(position);
				normalEnd = ((IwObjectInWorld)BrepObject).NodePlacement.TransformPoint(normalEnd);

				starts2.Add(position);
				ends2.Add(normalEnd);
			}
		}

		public override void BeginMode(AbstractSubObjectCommand workingCommand)
		{
			// The lists are filled before the mode becomes the property grid object, so the first
			// render already has ticks to draw.
			UpdatePointLists();
			GlobalFramework.UICallback.SetPropertyGridObject(this);
		}

		public override void EndMode(bool cancelCommand = false)
		{
			Global.RepaintAllViews();
		}

		public override string ToString()
		{
			return "Show Open Edges Command Mode";
		}
	}
}
