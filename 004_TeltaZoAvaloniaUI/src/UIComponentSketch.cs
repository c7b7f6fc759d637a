/*
 * Supplies the sketch UI: a ribbon tab whose buttons are bound to sketching and modeling commands,
 * right-click command lists and a context menu for sketch objects, and tab visibility when editing
 * starts or stops. CreateTab stores the tab in the static SKTab. SetEditingObject reads SKTab
 * afterwards and does nothing while it is still null, so editing changes have no effect until the
 * tab exists. InitializeCommandBindings tags the bindings the sketching commands add and, when the
 * WPF UI is being set up, maps command types to their panel groups.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Bars.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Windows.Input;

namespace Teltazo.AvaloniaUI
{
    public class UIComponentSketch : AbstractUIComponent
	{
		/// <summary>
		/// Static, so every instance shares the tab built by the latest CreateTab call. It stays
		/// null until that call.
		/// </summary>
		public static WPFTabSketching SKTab;

		public UIComponentSketch()
		{
		}

		/// <summary>
		/// Returns one group of six command names for sketch objects and null for any other node.
		/// The names are plain strings, so a renamed command is not caught at compile time.
		/// </summary>
		public override IwTArray<IwTArray<string>> GetObjectLevelRightClickCommands(GraphNode go)
		{
			if (go is VPGASketchObject)
			{
				IwTArray<IwTArray<string>> nestedCommands = new IwTArray<IwTArray<string>>();
				IwTArray<string> currentGroup = new IwTArray<string>();
				currentGroup.Add("EditSelectedObjectRibbonCmd");
				currentGroup.Add("ExtrudeSketchCommand");
				currentGroup.Add("RevolveSketchCommand");
				currentGroup.Add("ExtrudeCutCommand");
				currentGroup.Add("LoftCurvesCommand");
				currentGroup.Add("RollBackToCommand");
				nestedCommands.Add(currentGroup);

				return nestedCommands;
			}
			else
			{
				return null;
			}
		}


		/// <summary>
		/// Enables the button, sets its size and copies the tooltip and screen-tip texts from the
		/// UiCommand. Medium-sized buttons have their label cleared, while other sizes keep
		/// whatever label they had.
		/// </summary>
		private void InitButton(BarButton button, UiCommand command, VariantSize varSize)
		{
			button.IsEnabled = true;
			button.VariantSize = varSize;
			ToolTip.SetTip(button, command.ScreenTipDescription);
			button.ScreenTipHeader = command.ScreenTipHeader;
			button.ScreenTipFooter = command.ScreenTipFooter;
			if (varSize == VariantSize.Medium)
			{
				button.Label = "";
			}
		}

		/// <summary>
		/// Repaints every view when the spinner's source updates.
		/// </summary>
		void contextMenu_subdLevelSpinner_SourceUpdated(object sender, EventArgs e)
		{
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Builds the menu in layers. The base call supplies the menu customized for the resolved
		/// context. Then an icon row with extrude, revolve and extrude-cut is appended, followed by
		/// a separator and End Editing. Non-sketch objects get null.
		/// </summary>
		public override BarMenuFlyout LoadContextMenu(object obj)
		{
			if (!(obj is VPGASketchObject))
			{
				return null;
			}

			VPGASketchObject subd = obj as VPGASketchObject;

			// 
			// We will first determine which context we are working with so
			// that wee can set up the proper command lists
			//
			CustomizationUIContextType contextType = CustomizeUI.ResolveContextForObject(subd);

			// This one calls the base to load any custom user controls into the UI
			BarMenuFlyout contextMenu = LoadSpecificContextMenu(subd, contextType, true);

			// Add some quick command fly-out buttons specific to this UI that are different than the custimized ones via the base call
			IwTArray<string> currentGroup = new IwTArray<string>();
			currentGroup.Add("ExtrudeSketchCommand");
			currentGroup.Add("RevolveSketchCommand");
			currentGroup.Add("ExtrudeCutCommand");
			AppendContextMenuIconRow(contextMenu, currentGroup);

			//
			// Add Common Right-Click Commands Here
			//
			contextMenu.Items.Add(new BarMenuSeparator());
			// End Editing reuses the SubD modeling command rather than a sketch-specific one.
			contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISubDModelingCommands.EndEditingCommand));

			return contextMenu;
		}

		/// <summary>
		/// Creates a new tab that stays hidden until SetEditingObject shows it for a sketch, and
		/// binds each named button to its command. Calling it again replaces the shared SKTab.
		/// </summary>
		public override RibbonTabItem CreateTab()
		{
			SKTab = new WPFTabSketching();
			SKTab.IsVisible = false;

			SKTab.InteractiveFitButton.Command = UISketchingCommands.InteractiveCreateFromSectionCommand;
			SKTab.FitCircleButton.Command = UISketchingCommands.SketchFitCircleCommand;
			SKTab.FitLineButton.Command = UISketchingCommands.SketchFitLineCommand;
			SKTab.FitArcButton.Command = UISketchingCommands.SketchFitArcCommand;
			SKTab.FitNurbButton.Command = UISketchingCommands.SketchFitNurbCommand;
			SKTab.AutoFitButton.Command = UISketchingCommands.SketchAutoFitCurvesCommand;
			SKTab.FitArcsToCircleButton.Command = UISketchingCommands.SketchFitArcsToCircleCommand;
			SKTab.FitSingleCircleButton.Command = UISketchingCommands.SketchFitSingleCircleCommand;

			// Delete, End Editing, undo and redo are shared with the SubD modeling commands. The
			// two More entries bind to command groups rather than single commands.
			SKTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
			SKTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
			SKTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
			SKTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
			SKTab.MoreSketchingCommands.Command = UISketchingCommands.MoreSketchingCommandsGroup;
			SKTab.MoreDimensionCommands.Command = UISketchingCommands.MoreDimensionsCommandsGroup;

			SKTab.CenterCircle.Command = UISketchingCommands.SketchCenterPointCircleCommand;
			SKTab.CenterRectangle.Command = UISketchingCommands.SketchCenterRectangleCommand;
			SKTab.CornerRectangle.Command = UISketchingCommands.SketchCornerRectangleCommand;		
			SKTab.Line.Command = UISketchingCommands.SketchLineCommand;
			SKTab.CenterPointArc.Command = UISketchingCommands.SketchCenterPointArcCommand;
			SKTab.ThreePointArc.Command = UISketchingCommands.SketchThreePointArcCommand;
			SKTab.StraightSlot.Command = UISketchingCommands.SketchStraightSlotCommand;
			SKTab.Polygon.Command = UISketchingCommands.SketchPolygonCommand;
			SKTab.Point.Command = UISketchingCommands.SketchPointCommand;
			SKTab.PolyLine.Command = UISketchingCommands.SketchPolyLineCommand;
			SKTab.Ellipse.Command = UISketchingCommands.SketchEllipseCommand;
			SKTab.Parabola.Command = UISketchingCommands.SketchParabolaCommand;
			SKTab.ConicCurve.Command = UISketchingCommands.SketchConicCommand;
			SKTab.ConstructionLine.Command = UISketchingCommands.SketchConstructionLineCommand;
			SKTab.StyleSpline.Command = UISketchingCommands.SketchControlNurbsCommand;
			SKTab.SplineCurve.Command = UISketchingCommands.SketchInterpolatingNurbsCommand;
			SKTab.MeshInterpolate.Command = UISketchingCommands.MeshInterpolatingNurbsCommand;
			SKTab.BezierCurve.Command = UISketchingCommands.SketchBezierCommand;
			SKTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
			SKTab.FilletButton.Command = UISketchingCommands.SketchFilletCommand;
			SKTab.FilletToArcsButton.Command = UISketchingCommands.SketchFilletToArcsCommand;
			SKTab.TrimEdgesButton.Command = UISketchingCommands.SketchTrimEdgesCommand;
			SKTab.Length.Command = UISketchingCommands.SketchLengthConstraintCommand;
			SKTab.Equal.Command = UISketchingCommands.SketchEqualConstraintCommand;
			SKTab.Dimension.Command = UISketchingCommands.SketchDimensionConstraintCommand;
			SKTab.EqualValue.Command = UISketchingCommands.SketchEqualValueConstraintCommand;
			SKTab.Radius.Command = UISketchingCommands.SketchRadiusConstraintCommand;
			SKTab.Diameter.Command = UISketchingCommands.SketchDiameterConstraintCommand;
			SKTab.MirrorEdgesButton.Command = UISketchingCommands.SketchMirrorEdgesCommand;
			SKTab.InsertVerticesButton.Command = UISketchingCommands.InsertVerticesIntoEdgeCommand;
			SKTab.TextButton.Command = UISketchingCommands.SketchTextCommand;
			SKTab.LinearPatternButton.Command = UISketchingCommands.SketchLinearPatternCommand;
			SKTab.CircularPatternButton.Command = UISketchingCommands.SketchCircularPatternCommand;
			SKTab.CurvePatternButton.Command = UISketchingCommands.SketchCurvePatternCommand;
			SKTab.OffsetCurvesButton.Command = UISketchingCommands.SketchOffsetCurveCommand;
			SKTab.MirrorVerticesButton.Command = UISketchingCommands.SketchMirrorVerticesCommand;
			SKTab.EdgeMidPointsButton.Command = UISketchingCommands.SketchMidPointsOnEdgesCommand;
			SKTab.FixPoint.Command = UISketchingCommands.SketchFixPointConstraintCommand;
			SKTab.Perpendicular.Command = UISketchingCommands.SketchPerpendicularConstraintCommand;
			SKTab.Parallel.Command = UISketchingCommands.SketchParallelConstraintCommand;
			SKTab.LineAngle.Command = UISketchingCommands.SketchLineAngleConstraintCommand;
			SKTab.Vertical.Command = UISketchingCommands.SketchVerticalConstraintCommand;
			SKTab.Horizontal.Command = UISketchingCommands.SketchHorizontalConstraintCommand;
			SKTab.LockCurve.Command = UISketchingCommands.SketchLockDownCurveConstraintCommand;
			SKTab.UnLockCurve.Command = UISketchingCommands.SketchUnLockCurveConstraintCommand;
			SKTab.TwinLines.Command = UISketchingCommands.SketchTwinLinesCommand;
			SKTab.MergeVerticesButton.Command = UISketchingCommands.SketchMergeVerticesCommand;
			SKTab.MakeConcentricButton.Command = UISketchingCommands.SketchMakeConcentricCommand;
			SKTab.ExtendEdgesButton.Command = UISketchingCommands.SketchExtendEdgesCommand;
			SKTab.ArcAngle.Command = UISketchingCommands.SketchArcAngleConstraintCommand;
			SKTab.PointCoincidence.Command = UISketchingCommands.SketchPointCoincidenceConstraintCommand;
			SKTab.PointOnEdge.Command = UISketchingCommands.SketchPointsOnToEdgeConstraintCommand;
			SKTab.RemoveOnEdgeButton.Command = UISketchingCommands.SketchVertexRemoveOnEdgeConstraintCommand;
			SKTab.Tangent.Command = UISketchingCommands.SketchTangentConstraintCommand;
			SKTab.MidPoint.Command = UISketchingCommands.SketchMidPointConstraintCommand;
			SKTab.HorizontalDimension.Command = UISketchingCommands.SketchHorizontalDimensionCommand;
			SKTab.VerticalDimension.Command = UISketchingCommands.SketchVerticalDimensionCommand;
			SKTab.MakeConstructionEdgeButton.Command = UISketchingCommands.MakeConstructionEdgeCommand;
			SKTab.MakeNonConstructionEdgeButton.Command = UISketchingCommands.MakeNonConstructionEdgeCommand;
			SKTab.ImportReferenceButton.Command = UISketchingCommands.ImportReferenceGeometryCommand;
			SKTab.ImportSectionButton.Command = UISketchingCommands.ImportSectionGeometryCommand;
			return SKTab;
		}

		/// <summary>
		/// Shows and selects the tab when a sketch is being edited, and hides it for any other
		/// object, including null.
		/// </summary>
		public override void SetEditingObject(Object editObject)
		{
			if (SKTab == null)
			{
				return;
			}

			if (editObject is VPGASketchObject)
			{
				VPGASketchObject editingSketch = editObject as VPGASketchObject;

				SKTab.IsVisible = true;
				// When the sketch has a SectionPoly, three things are shown: the section tools,
				// the mesh section panel of the sketch's selection group, and the section
				// visibility control of the viewing group. Otherwise all three are hidden, so
				// moving from a sketch with a section to one without does not leave them visible.
				if (editingSketch.Sketch.SectionPoly != null)
				{
					SKTab.SectionTools.IsVisible = true;
					(GlobalCore.UICallback.GetUIGroup(editingSketch) as WpfSketchSelectionGroup).MeshSectionPanel.IsVisible = true;
					SKTab.SectionTools.IsVisible = true;
					(GlobalCore.UICallback.GetSketchViewingGroup() as WpfSketchViewingGroup).SectionVisibility.IsVisible = true;
				}
				else
				{
					SKTab.SectionTools.IsVisible = false;
					(GlobalCore.UICallback.GetUIGroup(editingSketch) as WpfSketchSelectionGroup).MeshSectionPanel.IsVisible = false;
					SKTab.SectionTools.IsVisible = false;
					(GlobalCore.UICallback.GetSketchViewingGroup() as WpfSketchViewingGroup).SectionVisibility.IsVisible = false;
				}
				// The tab is selected only after the section controls have been set.
				BarsRibbonFactory.SelectTab(SKTab);
			}
			else
			{
				// Only the tab is hidden; the section panels keep the state they were last given.
				SKTab.IsVisible = false;
			}
		}

		public override void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI)
		{
			// The count is taken before UISketchingCommands adds its bindings and is passed with
			// CommandSubsystem.Sketch, so RegisterAddedBindings can tell the new bindings from
			// those already present. For example, 40 before and 70 after leaves 30 added by the
			// sketch commands.
			int countBefore = commandBindings.Count;
			UISketchingCommands.InitializeCommandBindings(commandBindings);
			CommandSubsystemCatalog.RegisterAddedBindings(commandBindings, countBefore, CommandSubsystem.Sketch);
			// Without the WPF UI, only the bindings are set up and no command type is mapped to a
			// group.
			if (!initWPFUI)
				return;

			// The create and edit text modes map to the same group object. The fixed-point group
			// is keyed by the command type CreateSketchFixPointConstraintCmd rather than by a
			// command mode.
			WpfGroup pointOnGroup = new WpfFixedPointGroup();
			WpfGroup textGroup = new WpfCreateSketchTextGroup();

			CommandTypeToWpfGroupMap.Add(typeof(Teltazo.SolidsSharp.Sketch.CreateSketchFixPointConstraintCmd), pointOnGroup);
			CommandTypeToWpfGroupMap.Add(typeof(VPGACreateTextCmdMode), textGroup);
			CommandTypeToWpfGroupMap.Add(typeof(VPGAEditTextCmdMode), textGroup);
		}

		/// <summary>
		/// Allows a command only while the current mode is ObjectSelectionCommandMode. In any other
		/// mode it reports CanExecute false but leaves Handled false, so the routed event is not
		/// marked handled and later handlers along the route may still decide.
		/// </summary>
		public static void CanExecuteInObjectSelectionMode(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
			{ // SubD Modeling Commands may execute in Object Selection Mode
				e.Handled = true;
				e.CanExecute = true;
				return;
			}
		}
	}
}
