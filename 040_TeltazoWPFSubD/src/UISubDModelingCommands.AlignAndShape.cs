/*
 * Connects ribbon commands to edits on the current subdivision object. Each command property
 * builds a RibbonCommand on first access and caches it in a static field; the command carries a
 * name, a label, two icon URIs and usually a tooltip. Most handlers return early when SubdObject
 * is null, then send a Topo or Set command built on SubdExecutive. They then invalidate the
 * object's cached meshes, gizmo, depth, state, visualization and creases, and repaint all views,
 * in that order so the redraw reflects the edit. Two handlers instead push an interactive command
 * mode. The remove path works through GeomObject and AbsExecutive and is gated by a selection
 * check in CanExecuteGeomRemoveCommand.
 */
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.CoreUserGraphics.VPGASel3DCmdModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.GraphModel;
using Teltazo.SolidsSharp.Math;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.SubDCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFSubD
{
	public partial class UISubDModelingCommands
	{
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakePerpendicularAlignCommand
		{
			// Built on first access and stored in subDMakePerpendicularAlignCommand; every later
			// get returns that same instance, so all bindings share one command object.
			get
			{
				if (subDMakePerpendicularAlignCommand == null)
				{
					// Arguments in order: command name, owner type, visible label, the _32 and _24
					// icon pack URIs, then the tooltip string from resources.
					subDMakePerpendicularAlignCommand = new RibbonCommand("SubDMakePerpendicularAlignCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.AlignPerpendicular,
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignPerpendicular_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignPerpendicular_24.png",
						CommandStrings.UISubDMod_Tip_AlignPerp);
				}

				return subDMakePerpendicularAlignCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeEqualLengthAlign(object sender, ExecutedRoutedEventArgs e)
		{
			// Without a current subdivision object there is no executive to act on, so the click
			// does nothing.
			if (SubdObject == null)
				return;

			// Send runs the equal-length alignment through SubdExecutive; until the Invalidate
			// below, the object's cached meshes and overlays still show the old geometry.
			new TopoMakeEqualLengthAlignCmd(SubdExecutive).Send();
			// Marks every cached product of the mesh stale: subdivided and polygon meshes, gizmo,
			// depth, state, the visualization layers and creases. The same flag set recurs in each
			// editing handler here, so a new cached layer must be added to each of them.
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo 
					| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization                    
					| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
					| ValidationTypes.Creases);

			// Repaint runs last so every view draws from the rebuilt caches rather than stale
			// ones.
			Global.RepaintAllViews();			
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeEqualLengthAlignCommand
		{
			get
			{
				// Same lazy pattern: the field stays null until the first get, after which the
				// cached command is returned.
				if (subDMakeEqualLengthAlignCommand == null)
				{
					subDMakeEqualLengthAlignCommand = new RibbonCommand("SubDMakeEqualLengthAlignCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.AlignEqualLength,
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignEqualLength_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignEqualLength_24.png",						
						CommandStrings.UISubDMod_Tip_AlignEqLength);
				}

				return subDMakeEqualLengthAlignCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDSetAngleAlign(object sender, ExecutedRoutedEventArgs e)
		{
			// Leaves the mode stack untouched when no subdivision object exists.
			if (SubdObject == null)
				return;
			
			// Instead of editing at once, this pushes an interactive mode onto the object's mode
			// manager; the angle is applied later by that mode, not by this handler.
			SubdObject.CommandModeManager.PushCommandMode<VPGASetAngleAlignCmdMode>();			
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDSetAngleAlignCommand
		{
			get
			{
				if (subDSetAngleAlignCommand == null)
				{
					subDSetAngleAlignCommand = new RibbonCommand("SubDSetAngleAlignCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.SetAngle,
						"pack://application:,,,/Cyborg3D;component/Resources/S_SetAngle_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_SetAngle_24.png",
						CommandStrings.UISubDMod_Tip_SetAngleAlign);
				}

				return subDSetAngleAlignCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDSetLengthDist(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Pushes the interactive length/distance mode; like the angle handler, no invalidation
			// or repaint happens here because nothing is edited yet.
			SubdObject.CommandModeManager.PushCommandMode<VPGASetLengthDistCmdMode>();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDSetLengthDistCommand
		{
			get
			{
				if (subDSetLengthDistCommand == null)
				{
					subDSetLengthDistCommand = new RibbonCommand("SubDSetLengthDistCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.SetLength,
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignEqualLength_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignEqualLength_32.png",
						CommandStrings.UISubDMod_Tip_SetLength);
				}

				return subDSetLengthDistCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeCoplanarAlign(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Sends the coplanar alignment for the current selection, then refreshes caches and
			// views as in the other align handlers.
			new TopoMakeCoPlanarAlignCmd(SubdExecutive).Send();
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeXAxisAlign(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;
			
			// X-axis alignment goes through its own Topo command; the Y and Z handlers below
			// differ only in the command type sent.
			new TopoMakeXAxisAlignCmd(SubdExecutive).Send();
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeXAxisAlignCommand
		{
			get
			{
				if (subDMakeXAxisAlignCommand == null)
				{
					subDMakeXAxisAlignCommand = new RibbonCommand("SubDMakeXAxisAlignCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.AlignX,
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignXAxis_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignXAxis_24.png",						
						CommandStrings.UISubDMod_Tip_AlignXAxis);
				}

				return subDMakeXAxisAlignCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeYAxisAlign(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Sends the Y-axis alignment; the refresh sequence after it matches the X-axis
			// handler.
			new TopoMakeYAxisAlignCmd(SubdExecutive).Send();
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeYAxisAlignCommand
		{
			get
			{
				if (subDMakeYAxisAlignCommand == null)
				{
					subDMakeYAxisAlignCommand = new RibbonCommand("SubDMakeYAxisAlignCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.AlignY,
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignYAxis_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignYAxis_24.png",						
						CommandStrings.UISubDMod_Tip_AlignYAxis);
				}

				return subDMakeYAxisAlignCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeZAxisAlign(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;			

			// Sends the Z-axis alignment through SubdExecutive before the same
			// invalidate-and-repaint sequence.
			new TopoMakeZAxisAlignCmd(SubdExecutive).Send();
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeZAxisAlignCommand
		{
			get
			{
				if (subDMakeZAxisAlignCommand == null)
				{
					subDMakeZAxisAlignCommand = new RibbonCommand("SubDMakeZPlanarCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.AlignZ,
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignZAxis_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_AlignZAxis_24.png",						
						CommandStrings.UISubDMod_Tip_AlignZAxis);
				}

				return subDMakeZAxisAlignCommand;
			}
		}
		
		//////////////////////////////////////////////////////////////////////////
		public static void CanExecuteGeomRemoveCommand(object sender, CanExecuteRoutedEventArgs e)
		{
			// Starts disabled and unhandled, so every early return below leaves the command
			// unavailable and lets the event keep routing to other handlers.
			e.Handled = false;
			e.CanExecute = false;

			// Requires a geometry object, an executive and a non-empty selection; each is checked
			// before use because the checks below dereference AbsExecutive.
			if (GeomObject == null || AbsExecutive == null || !AbsExecutive.HasAnySelection)
				return;

			// Removal is only offered while a geometry selection mode is active.
			if (!InGeomSelectionMode())
				return;

			// Only counts from 1 to 999 are examined; a count of 0 or of 1000 and up skips the
			// block and CanExecute stays false, which also bounds the per-vertex loop below.
			var selN = AbsExecutive.GetSelectionCount();
			if (selN > 0 && selN < 1000)
			{
				// The as-casts pick the selection kind; for a face selection, an empty result from
				// GetEdgesBetweenSelectedFaces keeps the command disabled.
				var fSel = AbsExecutive.CurrentSelection as PolyFaceSelection;
				if (fSel != null && fSel.GetEdgesBetweenSelectedFaces().Size == 0)
					return;

				// Selections that are neither face nor vertex selections pass both tests and reach
				// the enabling lines.
				var vSel = AbsExecutive.CurrentSelection as PolyVertexSelection;
				if (vSel != null)
				{
					// Every selected vertex is checked and the first failure disables the command:
					// a vertex with 2 starting edges passes, one with 3 returns at once.
					foreach (IwPolyVertex refVert in vSel.GetSelectedVertices())
					{
						// A fresh array per vertex, because GetStartingPolyEdges fills the array
						// passed in.
						IwTArray<IwPolyEdge> spEds = new IwTArray<IwPolyEdge>();
						refVert.GetStartingPolyEdges(spEds);
						if (spEds.Size > 2)
							return;
					}
				}

				// Reached only when every check above passed; marking it handled stops further
				// CanExecute routing.
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		//////////////////////////////////////////////////////////////////////////
		public static void GeomRemove(object sender, ExecutedRoutedEventArgs e)
		{
			// Runs before the null check, so the context menu closes even when there is nothing to
			// remove.
			GlobalFramework.UICallback.ClearContextMenu(false);

			if(GeomObject == null)
				return;
			
			// Uses AbsExecutive, the same executive whose selection CanExecuteGeomRemoveCommand
			// inspected.
			new TopoRemoveCmd(AbsExecutive).Send();

			// Static flag raised so icons are refreshed after the topology change.
			AbstractExecutive.IconsNeedUpdate = true;
			GeomObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
							| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
							| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
							| ValidationTypes.Creases);

			// The selection mode may be absent; when present its gizmo is hidden, since the
			// elements it was placed on were just removed.
			var cmd = Global.GetSelectionCmdMode();
			if (cmd != null)
				cmd.SetGizmoVisibility(false);

			Global.RepaintAllViews();			
		}

		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubdGlueEdgeGroupsCommand
		{
			get
			{
				// Cached in glueEdgesCommand; the tooltip here is a literal string rather than a
				// resource entry.
				if (glueEdgesCommand == null)
				{
					glueEdgesCommand = new RibbonCommand("GlueEdgeGroup", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.GlueEdgeGroups,
						"pack://application:,,,/Cyborg3D;component/Resources/S_GlueEdgeGroups_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/glue_edge_group_24.png",
						"Glue Edges");
				}

				return glueEdgesCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void GlueEdgeGroups(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Glues the selected edge groups via SubdExecutive, followed by the standard refresh.
			new TopoGlueEdgeGroupsCmd(SubdExecutive).Send();
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMergeVerticesCommand
		{
			get
			{
				if (subDMergeVerticesCommand == null)
				{
					subDMergeVerticesCommand = new RibbonCommand("SubDMergeVerticesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.MergeVertices,
						"pack://application:,,,/Cyborg3D;component/Resources/S_MergeVerts_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_MergeVerts_24.png",
						CommandStrings.UISubDMod_Tip_MergeVerts);
				}

				return subDMergeVerticesCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMergeVertices(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Merge runs first so the gizmo snap that follows works on the merged selection.
			new TopoMergeVerticesCmd(SubdExecutive).Send();
			var cmd = Global.GetSelectionCmdMode();
			// Repositions the gizmo to the selection after the merge and before the caches are
			// invalidated.
			if (cmd != null)
				cmd.SnapGizmoPlacementToSelection(false, false);

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}

		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeConicalCommand
		{
			get
			{
				if (subDMakeConicalCommand == null)
				{
					// Created with no icon and an empty tooltip.
					subDMakeConicalCommand = new RibbonCommand("SubDMakeConicalCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.MakeConical,
						null, "");
				}

				return subDMakeConicalCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeConical(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Sends only the conical face-style command; this handler itself performs no
			// invalidation or repaint.
			new SetFacesStyleConicalCmd(SubdExecutive).Send();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeCircularCommand
		{
			get
			{
				if (subDMakeCircularCommand == null)
				{
					// Like the conical command, no icon and an empty tooltip.
					subDMakeCircularCommand = new RibbonCommand("SubDMakeCircularCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.MakeCircular, null, "");
				}

				return subDMakeCircularCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeCircular(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Applies the circular edge style to the selection through SubdExecutive.
			new SetEdgesStyleCircularCmd(SubdExecutive).Send();
		}
		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeLinearCommand
		{
			get
			{
				if (subDMakeLinearCommand == null)
				{
					// The label is a literal rather than a CommandLabels resource.
					subDMakeLinearCommand = new RibbonCommand("SubDMakeLinearCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						"Make Linear", null, "");
				}

				return subDMakeLinearCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeLinear(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// Applies the linear edge style; as with the circular and conical handlers, only the
			// command is sent here.
			new SetEdgesStyleLinearCmd(SubdExecutive).Send();
		}

		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SetMaterialIdsCommand
		{
			get
			{
				if (setMaterialIdsCommand == null)
				{
					// typeof(Ribbon) resolves through the Ribbon namespace import to the same type
					// named in full elsewhere.
					setMaterialIdsCommand = new RibbonCommand("SetMaterialIdsCommand", typeof (Ribbon),
						CommandLabels.SetMaterialIDs,
						"pack://application:,,,/Cyborg3D;component/Resources/planar_24.png",
						"pack://application:,,,/Cyborg3D;component/Resources/planar_24.png",
						null);
				}

				return setMaterialIdsCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SetMaterialIds(object sender, ExecutedRoutedEventArgs e)
		{
			// The edit and invalidation are skipped without an object, but the repaint below still
			// runs in either case.
			if (SubdObject != null)
			{
				new SetMaterialIdsCmd(SubdExecutive)
				{
					// Fixed material ID of 1; ClearShrinkWrap later resets every control-mesh face
					// to 0.
					MaterialId = 1
				}.Send();

				SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
					| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
					| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
					| ValidationTypes.Creases);
			}
			
			Global.RepaintAllViews();
		}

		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeFacePlanarCommand
		{
			get
			{
				if (subDMakeFacePlanarCommand == null)
				{
					subDMakeFacePlanarCommand = new RibbonCommand("SubDMakeFacePlanarCommand", typeof (Ribbon),
						CommandLabels.MakeFacePlanar,
						"pack://application:,,,/Cyborg3D;component/Resources/planar_24.png",
						"pack://application:,,,/Cyborg3D;component/Resources/planar_24.png",
						CommandStrings.UISubDMod_Tip_Planar);
				}

				return subDMakeFacePlanarCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeFacePlanar(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			new SetFacesStyleCmd(SubdExecutive)
			{ 
				// Sets the planar style on the selected faces; Triangular and Quadrilateral below
				// reuse the same command type.
				FaceStyle = FaceSubDStyle.Planar
			}.Send();

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}

		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeCreaseEdge(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			new SetEdgeAttributeCmd(SubdExecutive)
			{
				// A nested initializer without new, so it sets properties on the EdgeAttribute
				// object the command already holds rather than replacing it; a full crease uses
				// strength 100.0.
				EdgeAttribute =
				{
					Style = EdgeSubDStyle.Planar,
					CreaseStrength = 100.0
				}
			}.Send();

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakePartialCreaseEdge(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			new SetEdgeAttributeCmd(SubdExecutive)
			{
				// Same planar style, but the strength comes from Global.EdgeCreaseStrength, read
				// each time the handler runs.
				EdgeAttribute =
				{
					Style = EdgeSubDStyle.Planar,
					CreaseStrength = Global.EdgeCreaseStrength
				}
			}.Send();

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeSmoothEdge(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			new SetEdgeAttributeCmd(SubdExecutive) 
			{
				// Only Style is set to Freeform; CreaseStrength keeps whatever value the command's
				// attribute starts with.
				EdgeAttribute = { Style = EdgeSubDStyle.Freeform }
			}.Send();

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}

		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeTriangularCommand
		{
			get
			{
				if (subDMakeTriangularCommand == null)
				{
					subDMakeTriangularCommand = new RibbonCommand("SubDMakeTriangularCommand", typeof (Ribbon),
						CommandLabels.MakeTriangular,
						"pack://application:,,,/Cyborg3D;component/Resources/Triangular_24.png",
						"pack://application:,,,/Cyborg3D;component/Resources/Triangular_24.png",
						CommandStrings.UISubDMod_Tip_Triangular);
				}

				return subDMakeTriangularCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeTriangular(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			new SetFacesStyleCmd(SubdExecutive)
			{
				// Marks the selected faces triangular via the shared face-style command.
				FaceStyle = FaceSubDStyle.Triangular
			}.Send();

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}

		//////////////////////////////////////////////////////////////////////////
		public static RibbonCommand SubDMakeQuadCommand
		{
			get
			{
				if (subDMakeQuadCommand == null)
				{
					subDMakeQuadCommand = new RibbonCommand("SubDMakeQuadCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.MakeQuad,
						"pack://application:,,,/Cyborg3D;component/Resources/make_quad_24.png",
						"pack://application:,,,/Cyborg3D;component/Resources/make_quad_24.png",
						CommandStrings.UISubDMod_Tip_Quad);
				}

				return subDMakeQuadCommand;
			}
		}
		//////////////////////////////////////////////////////////////////////////
		public static void SubDMakeQuad(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			new SetFacesStyleCmd(SubdExecutive)
			{
				// Marks the selected faces as quadrilaterals, then refreshes caches and views.
				FaceStyle = FaceSubDStyle.Quadrilateral
			}.Send();

			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}

		////////////////////////////////////////////////////////////////////////
		public static RibbonCommand ClearShrinkWrapCommand
		{
			get
			{
				// Backed by the brepTweakRemoveAllCommand field, whose name differs from the
				// property's.
				if (brepTweakRemoveAllCommand == null)
				{
					brepTweakRemoveAllCommand = new RibbonCommand("BrepTweakRemoveAllCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.BrepTweakRemoveAll,
						"pack://application:,,,/Cyborg3D;component/Resources/S_ClearShrinkWrap_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/S_ClearShrinkWrap_24.png",
						CommandStrings.UISubDMod_Tip_BrepTweakRemoveAll);
				}

				return brepTweakRemoveAllCommand;
			}
		}
		////////////////////////////////////////////////////////////////////////
		public static void ClearShrinkWrap(object sender, ExecutedRoutedEventArgs e)
		{
			if (SubdObject == null)
				return;

			// The reset and the face loop run only when a constraint tweaker exists.
			if (SubdObject.SubDExec.RefMeshConstraintTweaker != null)
			{
				SubdObject.SubDExec.RefMeshConstraintTweakerReset();

				// Every face of the control mesh gets material ID 0 after the tweaker reset,
				// undoing IDs such as the 1 assigned by SetMaterialIds.
				foreach (var face in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
				{
					face.MaterialID = 0;
				}
			}
			// Invalidation and repaint happen whether or not a tweaker was present.
			SubdObject.Invalidate(ValidationTypes.SubDMesh | ValidationTypes.PolyMesh | ValidationTypes.Gizmo
				| ValidationTypes.Depth | ValidationTypes.State | ValidationTypes.Visualization
				| ValidationTypes.ExtraViz1 | ValidationTypes.ExtraViz2 | ValidationTypes.ExtraViz3
				| ValidationTypes.Creases);

			Global.RepaintAllViews();
		}
	}
}
