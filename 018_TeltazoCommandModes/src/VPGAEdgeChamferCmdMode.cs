/*
 * Command mode for edge chamfer that drives the chamfer width percentage through one scale gizmo.
 * BeginMode picks the selected edge closest to the screen center and stores its point at parameter
 * 0.5 as the gizmo center. CreateGizmos builds the gizmo, and SnapGizmoPlacements places it at
 * that center with a fixed normal and a radius sized from on-screen pixel size. During a drag,
 * UpdateExtrudeWidthGizmo turns the change in gizmo radius into a percentage step clamped to 5–95,
 * then invalidates and recomputes the geometry. Typed values, mouse release and command property
 * changes re-snap the gizmo, except while the drag callback is itself writing the parameter.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CommandModes
{
	public partial class SubDCommandModes
	{
		public class VPGAEdgeChamferCmdMode
			: VPGAEditableSubDCommandCmdMode<EdgeChamferCmd>
		{
			private ScaleGizmo ExtrudeWidthGizmo
			{
				get;
				set;
			}
			/// <summary>
			/// Gizmo center, set in BeginMode from the chosen edge; re-snapping reuses it and does
			/// not recompute it.
			/// </summary>
			private IwVector3d m_center;
			/// <summary>
			/// Gizmo normal, fixed to +Z; nothing in this class changes it.
			/// </summary>
			private IwVector3d m_normal = new IwVector3d(0.0, 0.0, 1.0);

			private IwAxis2Placement LastTransform
			{
				get;
				set;
			}

			public VPGAEdgeChamferCmdMode()
			{
			}

			public override string ToString()
			{
				return "Edge Chamfer";
			}

			public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
			{
				base.OnCommandPropChange(sender, propChangeArg);

				// UpdateExtrudeWidthGizmo raises this flag while it writes ExtrudeWidthParameter,
				// so the gizmo is not re-snapped in response to its own drag updates.
				if (!TurnOffGizmoSnapInPropChange)
				{
					this.SnapGizmoPlacements();
				}
			}

			public override void MouseUp(object sender, IwMouseData mData)
			{
				if (Global.PlatformSettings.CommandGizmoEnabled)
				{
					this.SnapGizmoPlacements();
				}

				Global.OpenContext.GizmoObjContainer.OnEnd();

				// Clearing this makes the next gizmo callback treat itself as the start of a new
				// drag.
				MouseButtonHeld = false;
			}

			public override void BeginMode(CommandWithParameters workingCommand)
			{
				// Refreshes AverageEdgeLength, which the drag callback uses to turn radius changes
				// into percent.
				UpdateAverageEdgeLength();

				// If the selection is not an edge selection, an empty array is passed on for the
				// closest-edge search.
				IwTArray<IwPolyEdge> selectedEdges = new IwTArray<IwPolyEdge>();
				if (SubDExec.CurrentSelection is PolyEdgeSelection pes)
				{
					selectedEdges = pes.GetSelectedEdges();
				}

				Viewport.FindPolyEdgeClosestToScreenCenter(selectedEdges, out var poly);
				m_center = poly.Evaluate(0.5);

				base.BeginMode(workingCommand);
				SubDObject.Invalidate(ValidationTypes.SubObjectSelection | ValidationTypes.AllGraphics);
				Global.RepaintAllViews();
			}

			public override void Render(Viewport viewport)
			{
				base.Render(viewport);

				if ((ExtrudeWidthGizmo != null) && (ExtrudeWidthGizmo.zScaleSelected))
				{
					GlobalCore.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.ExtrudeWidthParameter.PercentValue,
						UICallbackClass.UnitType.Percentage);
				}

				if (viewport == Global.ActiveViewport)
				{
					Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
				}
			}

			public override void SetSelectedGizmoValue(double val)
			{
				// A typed value is applied only when some part of the gizmo is selected, but the
				// geometry is invalidated and recomputed either way.
				if (ExtrudeWidthGizmo.IsAnythingInGizmoSelected())
				{
					WorkingCommand.ExtrudeWidthParameter = new Percent(val);
				}

				GeomObject.Invalidate(ValidationTypes.All);
				UpdateCommandIfInvalid();
				this.SnapGizmoPlacements();
			}

			public override void CreateGizmos()
			{
				// With no selection no gizmo is created and ExtrudeWidthGizmo stays null.
				if (SubDExec.CurrentSelection == null)
				{
					return;
				}

				double newRadius = RecomputeGizmoRadius();

				ExtrudeWidthGizmo = new ScaleGizmo("ExtrudeWidth",
				   Global.OpenContext.GizmoObjContainer, GeomObject, this, UpdateExtrudeWidthGizmo);
				ExtrudeWidthGizmo.CircleRadius = newRadius;

				this.SnapGizmoPlacements();
			}

			/// <summary>
			/// Keeps the gizmo a constant size on screen: world size of one pixel at the
			/// selection's bounding-box center, times 2 × GizmoSize. For example, GizmoSize 50 at
			/// 0.01 world units per pixel gives a radius of 1.0.
			/// </summary>
			public double RecomputeGizmoRadius()
			{
				IwExtent3d bbox = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
				double pixelSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(bbox.Evaluate(0.5, 0.5, 0.5));
				double newRadius = 2.0 * Global.PlatformSettings.GizmoSize * pixelSize;
				return newRadius;
			}

			public void SnapExtrudeWidthGizmoToSelection()
			{
				if (SubDExec.CurrentSelection != null)
				{
					ExtrudeWidthGizmo.LocalPlacement = new IwAxis2Placement(m_center, m_normal);
					double newRadius = RecomputeGizmoRadius();
					ExtrudeWidthGizmo.CircleRadius = newRadius;
				}
			}

			public override void SnapGizmoPlacements()
			{
				SnapExtrudeWidthGizmoToSelection();
			}

			public double UpdateExtrudeWidthGizmo(object node, ScaleGizmo gizmo)
			{
				try
				{
					TurnOffGizmoSnapInPropChange = true;

					if (SubDExec.CurrentSelection == null)
					{
						return 0;
					}

					// The first callback of a drag only records the placement and marks the drag
					// as started; the value changes from the next call on.
					if (!MouseButtonHeld)
					{
						LastTransform = gizmo.LocalPlacement;
						MouseButtonHeld = true;
					}
					else
					{
						// A shrinking circle raises the percentage. Worked example:
						// AverageEdgeLength 2 and width 20 give unitHeading 0.1; a RadiusDiff of
						// -0.05 gives val 0.5, so the width becomes 20.5.
						double val = -(gizmo.RadiusDiff);
						double unitHeading = AverageEdgeLength / 1.0;
						unitHeading /= WorkingCommand.ExtrudeWidthParameter.PercentValue;
						val /= unitHeading;
						double percent = (double)WorkingCommand.ExtrudeWidthParameter.PercentValue + val;
						// Results in [5, 95) are taken as they are, below 5 become 5 and above 95
						// become 95; a result of exactly 95 matches no branch and leaves the
						// parameter unchanged.
						if (percent < 95.0 && percent >= 5)
						{
							WorkingCommand.ExtrudeWidthParameter = new Percent(WorkingCommand.ExtrudeWidthParameter.PercentValue + val);
						}
						else if (percent < 5)
						{
							WorkingCommand.ExtrudeWidthParameter = new Percent(5.0);
						}
						else if (percent > 95.0)
						{
							WorkingCommand.ExtrudeWidthParameter = new Percent(95.0);
						}
						GeomObject.Invalidate(ValidationTypes.All);
						GeomObject.Invalidate(ValidationTypes.AllGraphics);
						UpdateCommandIfInvalid();
					}
					return WorkingCommand.ExtrudeWidthParameter.PercentValue;
				}
				finally
				{
					// Runs on every exit, including the early return, so property-change snapping
					// is always turned back on.
					TurnOffGizmoSnapInPropChange = false;
				}
			}
		}
	}
}
