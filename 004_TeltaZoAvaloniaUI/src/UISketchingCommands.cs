using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Markup;

using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// All members are static. The command fields start as null and stay null until their public
	/// property getter is first read. The handlers use only global editing state and the event
	/// arguments, so no instance of this class is needed to route commands.
	/// </summary>
	public class UISketchingCommands
	{

		/// <summary>
		/// Backing fields for the lazily created commands. A null value means the getter has not
		/// run yet. After the first read the same UiCommand is returned every time, so a binding
		/// added in InitializeCommandBindings matches the command the ribbon raises.
		/// </summary>
		private static UiCommand? newSketchCommand;
		private static UiCommand? interactiveCreateFromSectionCommand;
		private static UiCommand? importReferenceGeometryCommand;
		private static UiCommand? importSectionGeometryCommand;

		//
		//Sketch Modification
		//
		private static UiCommand? sketchVertexRemoveOnEdgeConstraintCommand;

		//
		//More sketch commands - 2D
		//
		private static UiCommand? sketchFilletToArcsCommand;
		private static UiCommand? sketchFilletCommand;
		/// <summary>
		/// Backs the SketchTrimEdgesCommand property. The field name and the property name differ,
		/// so search for the property when tracing where the trim command is bound or raised.
		/// </summary>
		private static UiCommand? sketchTrimEdgestCommand;

		//
		// More Dim sketch commands
		//
		private static UiCommand? moreDimensionsCommandsGroup;

		//
		// More sketch commands
		//
		private static UiCommand? moreSketchCommandsGroup;

		//
		//Sketching Construction commands
		//
		private static UiCommand? sketchCenterRectangleCommand;
		private static UiCommand? sketchCornerRectangleCommand;

		private static UiCommand? sketchFitArcCommand;
		private static UiCommand? sketchFitNurbCommand;
		private static UiCommand? sketchFitArcsToCircleCommand;
		private static UiCommand? sketchFitLineCommand;
		/// <summary>
		/// Backs the SketchAutoFitCurvesCommand property, which is bound to the SketchFitCurves
		/// handler. The field and property names differ.
		/// </summary>
		private static UiCommand? sketchFitCurvesCommand;
		private static UiCommand? sketchFitCircleCommand;
		private static UiCommand? sketchFitSingleCircleCommand;
		private static UiCommand? sketchCenterPointCircleCommand;
		private static UiCommand? sketchCenterPointArcCommand;
		private static UiCommand? sketchThreePointArcCommand;
		private static UiCommand? sketchStraightSlotCommand;
		private static UiCommand? sketchPolygonCommand;
		private static UiCommand? sketchPolyLineCommand;
		private static UiCommand? sketchLineCommand;
		private static UiCommand? sketchConstructionLineCommand;

		private static UiCommand? sketchControlNurbsCommand;
		private static UiCommand? sketchBezierCommand;
		private static UiCommand? meshInterpolatingNurbsCommand;
		private static UiCommand? sketchInterpolatingNurbsCommand;
		/// <summary>
		/// Backs the SketchMidPointsOnEdgesCommand property. The property creates it with the
		/// command name "SketchMidPointOnEdgeCommand".
		/// </summary>
		private static UiCommand? sketchMidPointOnEdgeCommand;
		private static UiCommand? insertVerticesIntoEdgeCommand;
		/// <summary>
		/// Backs the SketchLinearPatternCommand property. Search by the property name, because the
		/// field is spelled differently.
		/// </summary>
		private static UiCommand? sketchLinarPatternCommand;
		private static UiCommand? sketchCircularPatternCommand;
		private static UiCommand? sketchCurvePatternCommand;
		private static UiCommand? sketchOffsetCurveCommand;
		private static UiCommand? sketchTextCommand;
		private static UiCommand? sketchMirrorEdgesCommand;

		private static UiCommand? sketchMirrorVerticesCommand;
		/// <summary>
		/// Backs the SketchCollinearCommand property, which is bound to SketchCollinear and enabled
		/// when two or more lines are selected.
		/// </summary>
		private static UiCommand? sketchColinearCommand;
		private static UiCommand? sketchTwinLinesCommand;
		private static UiCommand? sketchMergeVerticesCommand;
		private static UiCommand? sketchMakeConcentricCommand;
		private static UiCommand? sketchExtendEdgesCommand;
		private static UiCommand? sketchPointCommand;
		private static UiCommand? sketchEllipseCommand;
		private static UiCommand? sketchParabolaCommand;
		private static UiCommand? sketchConicCommand;
		private static UiCommand? sketchLengthConstraintCommand;
		private static UiCommand? sketchArcAngleConstraintCommand;
		private static UiCommand? sketchLineAngleConstraintCommand;
		private static UiCommand? sketchPerpendicularConstraintCommand;

		//
		//Sketch Constraint commands
		//
		private static UiCommand? sketchEqualConstraintCommand;
		private static UiCommand? sketchDiameterConstraintCommand;
		private static UiCommand? sketchRadiusConstraintCommand;
		private static UiCommand? sketchDimensionConstraintCommand;
		private static UiCommand? sketchEqualValueConstraintCommand;
		private static UiCommand? sketchParallelConstraintCommand;
		private static UiCommand? sketchVerticalConstraintCommand;
		private static UiCommand? sketchUnLockCurveConstraintCommand;
		private static UiCommand? sketchLockDownCurveConstraintCommand;

		private static UiCommand? sketchHorizontalConstraintCommand;
		/// <summary>
		/// Backs the SketchPointsOnToEdgeConstraintCommand property. That command pushes an
		/// interactive mode and is enabled only when a single sketch edge is selected.
		/// </summary>
		private static UiCommand? sketchPointsOnEdgeConstraintCommand;
		private static UiCommand? sketchPointCoincidenceConstraintCommand;
		private static UiCommand? sketchTangentConstraintCommand;
		private static UiCommand? sketchMidPointConstraintCommand;
		private static UiCommand? sketchFixPointConstraintCommand;

		private static UiCommand? sketchHorizontalDimensionCommand;
		private static UiCommand? sketchVerticalDimensionCommand;
		private static UiCommand? editSketchConstraintCommand;
		private static UiCommand? makeConstructionEdgeCommand;
		private static UiCommand? makeNonConstructionEdgeCommand;

		//
		//Show/Hide Sketch Display Commands
		//
		private static UiCommand? showSectionEdgesCmd;
		/// <summary>
		/// These fields back the display toggles. Each toggle writes one Suppress flag on the
		/// edited sketch, and its can-execute handler reports the flag back to the ribbon control
		/// as a checked state.
		/// </summary>
		private static UiCommand? showSectionVerticesCmd;
		private static UiCommand? showFilletsCmd;
		private static UiCommand? showTrimmingCmd;
		private static UiCommand? showMirrorEdgesCmd;


		/// <summary>
		/// Evaluated again on every read, never cached. It yields null when nothing is being edited
		/// or when the edited object is not a sketch. That is why every can-execute handler tests
		/// it first, and why execute handlers that use the null-forgiving operator depend on their
		/// can-execute check having passed.
		/// </summary>
		public static VPGASketchObject? SketchObject => Global.CurrentEditingObject as VPGASketchObject;

		/// <summary>
		/// Returns null in two cases: no sketch is being edited, or the sketch's AbsExecutive is
		/// not a SketchExecutive. Can-execute handlers test both SketchObject and this property, so
		/// a sketch without a suitable executive keeps most commands disabled.
		/// </summary>
		private static SketchExecutive? SketchExecutive
		{
			get
			{
				// Guards against a missing sketch before AbsExecutive is read. Each read of
				// SketchObject goes back to Global.CurrentEditingObject.
				if (SketchObject == null)
				{
					return null;
				}

				// The as-cast gives null instead of throwing when the executive is some other
				// executive type.
				return SketchObject.AbsExecutive as SketchExecutive;
			}
		}


		/// <summary>
		///   Registers command bindings for all Create and Edit Sketch tasks
		/// </summary>
		public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
		{
			//
			// Interactive Create
			//
			commandBindings.Add
				(new CommandBinding(InteractiveCreateFromSectionCommand,
					new ExecutedRoutedEventHandler(InteractiveCreateFromSection),
					new CanExecuteRoutedEventHandler(CanExecuteHaveSectionEdgesCommand)));

			//
			// Create From Section
			//

			commandBindings.Add(new CommandBinding(SketchFitCircleCommand,
				new ExecutedRoutedEventHandler(SketchFitCircle),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedSectionEdgesCommand)));
			// Fitting a single circle, like fitting a circle, line, arc, NURBS or arcs-to-circle,
			// needs more than one selected section edge. One selected edge leaves the command
			// disabled; two selected edges enable it.
			commandBindings.Add(new CommandBinding(SketchFitSingleCircleCommand,
				new ExecutedRoutedEventHandler(SketchFitSingleCircle),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedSectionEdgesCommand)));
			commandBindings.Add(new CommandBinding(SketchFitLineCommand,
				new ExecutedRoutedEventHandler(SketchFitLine),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedSectionEdgesCommand)));
			commandBindings.Add(new CommandBinding(SketchFitArcCommand,
				new ExecutedRoutedEventHandler(SketchFitArc),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedSectionEdgesCommand)));
			commandBindings.Add(new CommandBinding(SketchFitNurbCommand,
				new ExecutedRoutedEventHandler(SketchFitNurb),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedSectionEdgesCommand)));
			commandBindings.Add(new CommandBinding(SketchFitArcsToCircleCommand,
				new ExecutedRoutedEventHandler(SketchFitArcsToCircle),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedSectionEdgesCommand)));
			// Auto-fit uses the looser section check. Any edge in the sketch's section polygon
			// enables it, even when nothing is selected, because the command mode it pushes does
			// its own picking.
			commandBindings.Add(new CommandBinding(SketchAutoFitCurvesCommand,
				new ExecutedRoutedEventHandler(SketchFitCurves),
				new CanExecuteRoutedEventHandler(CanExecuteHaveSectionEdgesCommand)));

			//
			//  Create Sketch
			//
			commandBindings.Add
				(new CommandBinding(NewSketchCommand,
					new ExecutedRoutedEventHandler(NewSketch),
					new CanExecuteRoutedEventHandler(CanExecuteConstructionPlaneOrPlanarFaceOrPlanarEdge)));


			// Sketch Display Commands
			commandBindings.Add(new CommandBinding(ShowFilletsCmd,
				new ExecutedRoutedEventHandler(showFilletsCmd_Execute),
				new CanExecuteRoutedEventHandler(showFilletsCmd_CanExecute)));
			// Each display toggle pairs two handlers. The execute handler copies the control's
			// checked state into a Suppress flag on the sketch. The can-execute handler enables
			// the toggle whenever a sketch is being edited and pushes the current state back to
			// the control.
			commandBindings.Add(new CommandBinding(ShowTrimmingCmd,
				new ExecutedRoutedEventHandler(showTrimmingCmd_Execute),
				new CanExecuteRoutedEventHandler(showTrimmingCmd_CanExecute)));
			commandBindings.Add(new CommandBinding(ShowSectionEdgesCmd,
				new ExecutedRoutedEventHandler(showSectionEdgesCmd_Execute),
				new CanExecuteRoutedEventHandler(showSectionEdgesCmd_CanExecute)));
			commandBindings.Add(new CommandBinding(ShowSectionVerticesCmd,
				new ExecutedRoutedEventHandler(showSectionVerticesCmd_Execute),
				new CanExecuteRoutedEventHandler(showSectionVerticesCmd_CanExecute)));
			commandBindings.Add(new CommandBinding(ShowMirrorEdgesCmd,
				new ExecutedRoutedEventHandler(showMirrorEdgesCmd_Execute),
				new CanExecuteRoutedEventHandler(showMirrorEdgesCmd_CanExecute)));

			//
			//  Add Sketch Features
			//
			commandBindings.Add(new CommandBinding(SketchTrimEdgesCommand,
				new ExecutedRoutedEventHandler(SketchTrimEdges),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Fillet uses GetSketchVerticesOfAnySelection, so vertices reached through a selection
			// of another kind also enable it. Fillet-to-arcs needs every selected dimension to be
			// radial.
			commandBindings.Add(new CommandBinding(SketchFilletCommand,
				new ExecutedRoutedEventHandler(SketchFillet),
				new CanExecuteRoutedEventHandler(CanExecuteAnySelectedVerticesCommands)));
			// Fillet-to-arcs works on radial dimensions, not on geometry, so its can-execute
			// handler looks at the selected sketch dimensions.
			commandBindings.Add(new CommandBinding(SketchFilletToArcsCommand,
				new ExecutedRoutedEventHandler(SketchFilletToArcs),
				new CanExecuteRoutedEventHandler(CanExecuteSelectedFilletDimensions)));

			//
			// More commands with drop downs
			//
			commandBindings.Add(new CommandBinding(MoreSketchingCommandsGroup,
				null,
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Both group commands have a null executed handler because they only open drop-downs.
			// They are still bound so that their enabled state follows CanExecuteSketchCommand,
			// the same check most of their items use.
			commandBindings.Add(new CommandBinding(MoreDimensionsCommandsGroup,
						null,
						new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));

			//
			//  Sketching Construction Commands
			//
			commandBindings.Add(new CommandBinding(SketchCenterRectangleCommand,
				new ExecutedRoutedEventHandler(SketchCenterRectangle),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// The drawing commands in this block are enabled by an edited sketch with a
			// SketchExecutive alone. The current selection does not matter, because each command
			// pushes a command mode that collects its own input points.
			commandBindings.Add(new CommandBinding(SketchCornerRectangleCommand,
				new ExecutedRoutedEventHandler(SketchCornerRectangle),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchCenterPointCircleCommand,
				new ExecutedRoutedEventHandler(SketchCenterPointCircle),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchCenterPointArcCommand,
				new ExecutedRoutedEventHandler(SketchCenterPointArc),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchThreePointArcCommand,
				new ExecutedRoutedEventHandler(SketchThreePointArc),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchStraightSlotCommand,
				new ExecutedRoutedEventHandler(SketchStraightSlot),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchPolygonCommand,
				new ExecutedRoutedEventHandler(SketchPolygon),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchPolyLineCommand,
				new ExecutedRoutedEventHandler(SketchPolyLine),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchLineCommand,
				new ExecutedRoutedEventHandler(SketchLine),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchConstructionLineCommand,
				new ExecutedRoutedEventHandler(SketchConstructionLine),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchControlNurbsCommand,
				new ExecutedRoutedEventHandler(SketchControlNurbs),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchInterpolatingNurbsCommand,
				new ExecutedRoutedEventHandler(SketchInterpolatingNurbs),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Mesh interpolating NURBS uses the mesh check. That check can pass even without an
			// edited sketch, when any mesh in the active part is locked down for reverse
			// engineering.
			commandBindings.Add(new CommandBinding(MeshInterpolatingNurbsCommand,
				new ExecutedRoutedEventHandler(MeshInterpolatingNurbs),
				new CanExecuteRoutedEventHandler(CanExecuteMeshSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchBezierCommand,
				new ExecutedRoutedEventHandler(SketchBezier),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchPointCommand,
				new ExecutedRoutedEventHandler(SketchPoint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Inserting midpoints needs at least one selected sketch edge. The handler runs a
			// sub-command immediately rather than pushing a mode.
			commandBindings.Add(new CommandBinding(SketchMidPointsOnEdgesCommand,
				new ExecutedRoutedEventHandler(SketchMidPointOnEdge),
				new CanExecuteRoutedEventHandler(CanExecuteEdgesSelectedCommand)));
			commandBindings.Add(new CommandBinding(SketchEllipseCommand,
				new ExecutedRoutedEventHandler(SketchEllipse),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchParabolaCommand,
				new ExecutedRoutedEventHandler(SketchParabola),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchConicCommand,
				new ExecutedRoutedEventHandler(SketchConic),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));

			//
			// Sketching Constraint Commands
			//
			commandBindings.Add(new CommandBinding(SketchLengthConstraintCommand,
				new ExecutedRoutedEventHandler(SketchLengthConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Equal needs two or more selected edges, and each one must be a line, a circle or an
			// arc. One NURBS edge in the selection disables it.
			commandBindings.Add(new CommandBinding(SketchEqualConstraintCommand,
				new ExecutedRoutedEventHandler(SketchEqualConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreSketchLineArcCircleCommands)));
			// The generic dimension, radius and diameter commands need only an edited sketch,
			// because each pushes a mode where the user picks the geometry to dimension.
			commandBindings.Add(new CommandBinding(SketchDimensionConstraintCommand,
				new ExecutedRoutedEventHandler(SketchDimensionConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchRadiusConstraintCommand,
				new ExecutedRoutedEventHandler(SketchRadiusConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchDiameterConstraintCommand,
				new ExecutedRoutedEventHandler(SketchDiameterConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Equal value works on dimensions gathered through GetDimensionsFromSelection and
			// needs at least two of them.
			commandBindings.Add(new CommandBinding(SketchEqualValueConstraintCommand,
				new ExecutedRoutedEventHandler(SketchEqualValueConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreDimensions)));
			// Perpendicular needs exactly two lines from the selection: three lines disable it.
			// Parallel, in the next binding, accepts two or more.
			commandBindings.Add(new CommandBinding(SketchPerpendicularConstraintCommand,
				new ExecutedRoutedEventHandler(SketchPerpendicularConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteTwoSketchLineCommands)));
			commandBindings.Add(new CommandBinding(SketchParallelConstraintCommand,
				new ExecutedRoutedEventHandler(SketchParallelConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreSketchLineCommands)));
			commandBindings.Add(new CommandBinding(SketchLineAngleConstraintCommand,
				new ExecutedRoutedEventHandler(SketchLineAngleConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchArcAngleConstraintCommand,
				new ExecutedRoutedEventHandler(SketchArcAngleConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Vertical and horizontal share one check: at least one line from the selection, or at
			// least two selected vertices.
			commandBindings.Add(new CommandBinding(SketchVerticalConstraintCommand,
				new ExecutedRoutedEventHandler(SketchVerticalConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteOneOrMoreSketchLineOrTwoOrMoreVerticesCommands)));
			// Lock down and unlock share one check: at least one line or at least one circle from
			// the selection.
			commandBindings.Add(new CommandBinding(SketchLockDownCurveConstraintCommand,
				new ExecutedRoutedEventHandler(SketchLockDownCurveConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteOneOrMoreSketchLineOrCircleCommands)));
			commandBindings.Add(new CommandBinding(SketchUnLockCurveConstraintCommand,
				new ExecutedRoutedEventHandler(SketchUnLockCurveConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteOneOrMoreSketchLineOrCircleCommands)));
			commandBindings.Add(new CommandBinding(SketchHorizontalConstraintCommand,
				new ExecutedRoutedEventHandler(SketchHorizontalConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteOneOrMoreSketchLineOrTwoOrMoreVerticesCommands)));
			// Removing a vertex-on-edge constraint needs a vertex selection in which every vertex
			// carries at least one PointOn constraint.
			commandBindings.Add(new CommandBinding(SketchVertexRemoveOnEdgeConstraintCommand,
				new ExecutedRoutedEventHandler(SketchVertexRemoveOnEdgeConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchVerticesOnEdgeCommand)));
			// Placing points onto an edge needs GetSingleEdgeFromSelection to return an edge. The
			// mode pushed by the handler collects the points.
			commandBindings.Add(new CommandBinding(SketchPointsOnToEdgeConstraintCommand,
				new ExecutedRoutedEventHandler(SketchPointOnToEdgeConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSingleSketchEdgeCommand)));
			// Coincidence needs the current selection to be a vertex selection holding more than
			// one vertex.
			commandBindings.Add(new CommandBinding(SketchPointCoincidenceConstraintCommand,
				new ExecutedRoutedEventHandler(SketchPointCoincidenceConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSketchMultipleVerticesCommand)));
			// Tangent accepts either two selected edges, or vertices whose attached edges form
			// pairs. At least one edge of a pair must be a circle or arc, and the rest must be
			// lines.
			commandBindings.Add(new CommandBinding(SketchTangentConstraintCommand,
				new ExecutedRoutedEventHandler(SketchTangentConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteTangentCurveCommands)));
			// Midpoint and fix-point constraints share the single-vertex check.
			commandBindings.Add(new CommandBinding(SketchMidPointConstraintCommand,
				new ExecutedRoutedEventHandler(SketchMidPointConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSingleSketchVertexCommand)));
			commandBindings.Add(new CommandBinding(SketchFixPointConstraintCommand,
				new ExecutedRoutedEventHandler(SketchFixPointConstraint),
				new CanExecuteRoutedEventHandler(CanExecuteSingleSketchVertexCommand)));

			//
			//Sketching Dimension commands
			//
			commandBindings.Add(new CommandBinding(SketchHorizontalDimensionCommand,
				new ExecutedRoutedEventHandler(SketchHorizontalDimension),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchVerticalDimensionCommand,
				new ExecutedRoutedEventHandler(SketchVerticalDimension),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));


			//
			// Sketching Add to Sketch Commands
			//
			commandBindings.Add(new CommandBinding(SketchMirrorVerticesCommand,
				new ExecutedRoutedEventHandler(SketchMirrorVertices),
				new CanExecuteRoutedEventHandler(CanExecuteMirrorVerticesCommands)));
			// Mirroring edges, the three pattern commands and offset share one check: at least one
			// selected sketch edge, face or primitive. Mirroring vertices, bound just above,
			// accepts edges or vertices.
			commandBindings.Add(new CommandBinding(SketchMirrorEdgesCommand,
				new ExecutedRoutedEventHandler(SketchMirrorEdges),
				new CanExecuteRoutedEventHandler(CanExecuteEdgesOrFacesOrPrimitivesSelectedCommands)));
			// Inserting vertices needs a single selected edge that reports, through
			// CanInsertVerticesToThisEdge, that it can take new vertices.
			commandBindings.Add(new CommandBinding(InsertVerticesIntoEdgeCommand,
				new ExecutedRoutedEventHandler(InsertVerticesIntoEdgeCommand_Execute),
				new CanExecuteRoutedEventHandler(CanExecuteInsertVerticesIntoEdgeCommand)));
			commandBindings.Add(new CommandBinding(SketchTextCommand,
				new ExecutedRoutedEventHandler(SketchTextCommand_Execute),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			commandBindings.Add(new CommandBinding(SketchLinearPatternCommand,
				new ExecutedRoutedEventHandler(SketchLinearPatternCommand_Execute),
				new CanExecuteRoutedEventHandler(CanExecuteEdgesOrFacesOrPrimitivesSelectedCommands)));
			commandBindings.Add(new CommandBinding(SketchCircularPatternCommand,
				new ExecutedRoutedEventHandler(SketchCircularPatternCommand_Execute),
				new CanExecuteRoutedEventHandler(CanExecuteEdgesOrFacesOrPrimitivesSelectedCommands)));
			commandBindings.Add(new CommandBinding(SketchCurvePatternCommand,
				new ExecutedRoutedEventHandler(SketchCurvePatternCommand_Execute),
				new CanExecuteRoutedEventHandler(CanExecuteEdgesOrFacesOrPrimitivesSelectedCommands)));
			commandBindings.Add(new CommandBinding(SketchOffsetCurveCommand,
				new ExecutedRoutedEventHandler(SketchOffsetCurveCommand_Execute),
				new CanExecuteRoutedEventHandler(CanExecuteEdgesOrFacesOrPrimitivesSelectedCommands)));
			// Concentric needs two or more selected edges, and every one must be a circle or an
			// arc.
			commandBindings.Add(new CommandBinding(SketchMakeConcentricCommand,
				new ExecutedRoutedEventHandler(SketchMakeConcentric),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreSketchArcsOrCirclesCommands)));
			// Extend accepts two or more selected section edges, two or more lines and arcs, or
			// several vertices that each have exactly one edge.
			commandBindings.Add(new CommandBinding(SketchExtendEdgesCommand,
				new ExecutedRoutedEventHandler(SketchExtendEdges),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreSketchVerticesOrLinesOrArcsOrSectionEdgeCommands)));
			// Collinear and twin lines share the two-or-more-lines check with parallel.
			commandBindings.Add(new CommandBinding(SketchCollinearCommand,
				new ExecutedRoutedEventHandler(SketchCollinear),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreSketchLineCommands)));
			// Merging vertices needs a vertex selection with at least one vertex. The merge
			// sub-command decides what happens with the vertices it is given.
			commandBindings.Add(new CommandBinding(SketchMergeVerticesCommand,
				new ExecutedRoutedEventHandler(SketchMergeVertices),
				new CanExecuteRoutedEventHandler(CanExecuteSketchVerticesCommand)));
			commandBindings.Add(new CommandBinding(SketchTwinLinesCommand,
				new ExecutedRoutedEventHandler(SketchTwinLines),
				new CanExecuteRoutedEventHandler(CanExecuteTwoOrMoreSketchLineCommands)));

			//
			// Construction Geometry Commands
			//
			commandBindings.Add(new CommandBinding(MakeConstructionEdgeCommand,
				new ExecutedRoutedEventHandler(MakeConstructionEdge),
				new CanExecuteRoutedEventHandler(CanExecuteNonConstructionSketchEdgesSelectedCommand)));
			// Making an edge non-construction needs at least one selected construction edge, and
			// the reverse command needs at least one selected non-construction edge. A mixed
			// selection enables both commands.
			commandBindings.Add(new CommandBinding(MakeNonConstructionEdgeCommand,
				new ExecutedRoutedEventHandler(MakeNonConstructionEdge),
				new CanExecuteRoutedEventHandler(CanExecuteConstructionSketchEdgesSelectedCommand)));

			//
			// Import commands
			//
			commandBindings.Add(new CommandBinding(ImportReferenceGeometryCommand,
				new ExecutedRoutedEventHandler(ImportReferenceGeometry),
				new CanExecuteRoutedEventHandler(CanExecuteSketchCommand)));
			// Importing section geometry uses the mesh check. Importing reference geometry, bound
			// just above, needs only an edited sketch.
			commandBindings.Add(new CommandBinding(ImportSectionGeometryCommand,
				new ExecutedRoutedEventHandler(ImportSectionGeometry),
				new CanExecuteRoutedEventHandler(CanExecuteMeshSketchCommand)));
		}



		/// <summary>
		/// Can Execute Command if the sketch has section edges
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteHaveSectionEdgesCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			// Every can-execute handler here starts from disabled and unhandled. Any early exit
			// therefore leaves the command greyed out, and the routed event stays unhandled for
			// other bindings.
			e.Handled = false;
			e.CanExecute = false;
			if (SketchObject != null)
			{
				// SectionPoly is tested before GetPolyEdges is called. A sketch without a section
				// polygon stays disabled instead of failing.
				if (SketchObject.Sketch.SectionPoly != null)
				{
					// Any positive edge count enables the command: a section with one edge is
					// enough. Nothing needs to be selected.
					if (SketchObject.Sketch.SectionPoly.GetPolyEdges().Size > 0)
					{
						e.Handled = true;
						e.CanExecute = true;
					}
				}
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSelectedFilletDimensions(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;
			if (SketchObject != null)
			{
				// This handler reads the executive through SketchObject.SketchExec rather than the
				// SketchExecutive property, so it does not require the AbsExecutive cast to
				// succeed.
				IwTArray<IwSketchDimension> dimensions = SketchObject.SketchExec.GetSelectedSketchDimensions();
				if (dimensions != null)
				{
					// Enabled only when at least one dimension is selected and all of them are
					// radial. Two radial dimensions enable it. One radial dimension plus one
					// length dimension sets ok to false and keeps it disabled.
					if (dimensions.Size >= 1)
					{
						bool ok = true;
						// The loop does not stop at the first non-radial dimension. A single
						// mismatch anywhere in the selection is enough to keep ok false.
						foreach (IwSketchDimension dimension in dimensions)
						{
							if (dimension.ConstraintType != IwConstraintType.RadialDimension)
							{
								ok = false;
							}
						}
						if (ok == true)
						{
							e.Handled = true;
							e.CanExecute = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSelectedSectionEdgesCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;
			if (SketchObject != null)
			{
				if (SketchObject.Sketch.SectionPoly != null)
				{
					// Only selected section edges count. Selected sketch edges do not enable the
					// fit commands.
					IwTArray<IwPolyEdge> edges = SketchObject.SketchExec.GetSelectedSectionEdges();
					if (edges != null)
					{
						// Size > 1 means at least two. One selected section edge disables the fit
						// commands; two or more enable them.
						if (edges.Size > 1)
						{
							e.Handled = true;
							e.CanExecute = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Can Execute the Sketch Command on Planar Face.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteConstructionPlaneOrPlanarFaceOrPlanarEdge(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			// The checks run in a fixed order, and the first match wins: a plane passed as the
			// command parameter, a selected or hovered construction plane, a mesh face group with
			// an implicit surface, a face, an edge whose curve becomes an ellipse, and finally
			// another sketch. NewSketch looks at the parameter and the construction plane in the
			// same order.
			e.Handled = false;
			e.CanExecute = false;

			//check the parameter first.  we may be creating a sketch from the creation of a construction plane.
			VPGAConstructionPlane? constructionPlane = e.Parameter as VPGAConstructionPlane;
			// A plane passed as the parameter decides the result alone. If that plane is disposed,
			// the command is disabled even when the current selection would otherwise qualify.
			if (constructionPlane != null)
			{
				e.Handled = true;
				e.CanExecute = !constructionPlane.IsDisposed;
				return;
			}

			//check for a construction plane
			VPGAConstructionPlane? plane = Global.GetSingleEditingSelectedOrHoveredObject<VPGAConstructionPlane>();
			// A plane found through the selection or hover enables the command without any
			// disposed test, unlike the parameter case above.
			if (plane != null)
			{
				Debug.WriteLine("construction plane selected " + plane.Name);

				e.Handled = true;
				e.CanExecute = true;
				return;
			}

			//then a wire mesh surface
			VPGAMeshFaceGroupObject? mesh = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshFaceGroupObject>();
			if (mesh != null)
			{
				// A mesh face group enables the command only when it has an implicit surface.
				// Otherwise the checks continue with faces and edges.
				if (mesh.GetMeshFaceGroup().ImplicitSurface != null)
				{
					Debug.WriteLine("implicit surface mesh selected " + mesh.Name);

					e.Handled = true;
					e.CanExecute = true;
					return;
				}
			}

			VPGABrepObject? parentBrepObject;

			//check for a face (that's on a surface created by this object)
			IwFace? face = Global.GetSingleSelectedOrHoveredFace(out parentBrepObject);
			// Any selected or hovered face enables the command at this point. Whether its surface
			// is a plane is tested only later, in NewSketch.
			if (face != null)
			{
				Debug.WriteLine("Planar Face Selected on " + parentBrepObject?.Name + " face " + face.UniqueId);


				e.Handled = true;
				e.CanExecute = true;
				return;
			}


			//if we don't have a face, then check for a planar edge (that's on a surface created by this object)

			IwEdge curve = Global.GetSingleSelectedOrHoveredEdge(out parentBrepObject);
			// Only reached when no face was found. parentBrepObject is written again by the edge
			// lookup.
			if (curve != null)
			{
				IwCurve? analyticCurve;
				// The whole curve, over its natural interval, is asked for an analytic form. The
				// out value stays null when no analytic form is produced.
				curve.Curve.CreateAnalyticCurve(curve.Curve.NaturalInterval, out analyticCurve);
				// Only an edge whose analytic form is an IwBSEllipse enables the command. A line
				// edge, or an edge with no analytic form, falls through to the sketch check.
				if (analyticCurve != null && analyticCurve is IwBSEllipse)
				{
					Debug.WriteLine("Planar Edge selected on Brep " + parentBrepObject?.Name + "  Edge " + curve.UniqueId);
					e.Handled = true;
					e.CanExecute = true;
					return;
				}
			}


			//check for another sketch entity for a sketch on a sketch.
			VPGASketchObject? sketch = Global.GetSingleEditingSelectedOrHoveredObject<VPGASketchObject>();
			// A selected or hovered sketch also enables the command, so that a new sketch can be
			// started from another sketch.
			if (sketch != null)
			{
				Debug.WriteLine("Sketch selected " + sketch.Name);

				e.Handled = true;
				e.CanExecute = true;
				return;
			}
		}

		/// <summary>
		/// New Sketch Command
		/// </summary>
		public static UiCommand NewSketchCommand
		{
			get
			{
				// Created on the first read and cached. Every later read returns the same
				// instance, which the binding and the ribbon both use. The UiCommand arguments
				// are, in order: command name, owner type, label, 32-pixel icon URI, 24-pixel icon
				// URI and tooltip.
				if (newSketchCommand == null)
				{
					newSketchCommand = new UiCommand("NewSketchCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"New Sketch",
						"avares://PowerSurfacingStudio/Resources/Sketch/SketchCenter_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/SketchCenter_24.png",
						"Create a sketch on a construction plane");
				}
				// Returns the cached instance. Replacing the field after the bindings were added
				// would break the match between the ribbon and its handlers.
				return newSketchCommand;
			}
		}


		/// <summary>
		/// New Sketch command
		/// This command was written to respond to three scenarios.
		/// 1) The command was fired function some sort of command initiated by the user
		/// 2) A user fires the command without initiate some other command.  The command then performs the necessary dialogs.  Either the
		/// user had a construction plane selected in the tree panel, a construction plane selected in the display, a BrepFace selected in the display
		/// or a BrepEdge selected in the display.
		/// 3)  Regardless of how the user initiated the sketching command, if the object has been asked to create an AbsCurveCommandPair
		/// and create the Sketching object from it.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void NewSketch(System.Object sender, ExecutedRoutedEventArgs e)
		{
			//firstly find out if we already have a construction plane.  If we do, then we don't have to create one.
			//check the parameter first.  we may be creating a sketch from the creation of a construction plane.

			VPGAConstructionPlane? constructionPlane = e.Parameter as VPGAConstructionPlane;

			// The selected or hovered plane is used only when no plane came in the parameter, the
			// same order as the can-execute check.
			if (constructionPlane == null)
			{
				//check for a construction plane
				constructionPlane = Global.GetSingleEditingSelectedOrHoveredObject<VPGAConstructionPlane>();
			}

			// A disposed plane, from either source, ends the command before anything is created or
			// selected.
			if (constructionPlane?.IsDisposed == true)
			{
				return;
			}

			// The part that will own the new sketch. Three paths set it: the plane's container, or
			// the face or edge brep's parent command. It stays null on the mesh face group path.
			PartHistoryContainer? owningPart = null;
			// Becomes true only when this method builds the construction plane itself. Later it
			// causes that plane's container to be hidden and moved under the new sketch command.
			bool createConstructionPlane = false;
			// The placement starts as a default and may be replaced by the face plane, the ellipse
			// position or the chosen plane's NodePlacement. On the mesh path it keeps the default
			// value. It drives both the view orientation and the sketch plane.
			IwAxis2Placement placement = new IwAxis2Placement(false);

			if (constructionPlane == null)
			{
				//
				// We don't have a construction plane, so let's figure out how to create one
				//

				//
				// We may have a selection group already created
				//
				IwTArray<AbsGeometricObject> selectionGroups = new IwTArray<AbsGeometricObject>();

				// An explicit selection takes priority. ObjectUnderMouse is used only when nothing
				// is selected, so the group holds at most one object.
				AbsGeometricObject? selectedObject = Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>();
				if (selectedObject == null)
				{
					if (Global.ObjectUnderMouse != null)
					{
						selectionGroups.Add(Global.ObjectUnderMouse);
					}
				}
				else
				{
					selectionGroups.Add(selectedObject);
				}

				//
				// Check for a mesh face group, otherwise for a BrepFace
				//
				VPGABrepObject? parentBrepObject = null;
				// When the single object is a mesh face group, an EditableConstructionPlaneCmd is
				// built and sent on that group. The new plane is read back from the command
				// afterwards.
				if (selectionGroups.Size > 0 && selectionGroups.FirstElement is VPGAMeshFaceGroupObject)
				{
					EditableConstructionPlaneCmd meshConstructionPlane = new EditableConstructionPlaneCmd(null!, selectionGroups)
					{
						IsNodeVisible = true
					};
					meshConstructionPlane.Send();
					constructionPlane = meshConstructionPlane.ConstructionPlane;

					createConstructionPlane = true;
				}
				else
				{
					// Selecting the brep and setting its executive's CurrentSelection to the face
					// puts the face in place for CreateSelectionGroupFromSubObjectSelection, which
					// runs later when the plane command is built.
					IwFace? face = Global.GetSingleSelectedOrHoveredFace(out parentBrepObject);
					if (face != null)
					{
						Global.OpenContext.ObjectExec.Select(parentBrepObject, SelectAction.AddToSelectionList);
						parentBrepObject.BrepExec.CurrentSelection = AbstractBrepSelection.CreateSelection(parentBrepObject.BrepExec, face);
					}

					// createPlaneOnFace becomes true on both the face path and the edge path, and
					// means "build a plane from brep geometry". createCPlaneOnEdge only changes
					// the names given to the plane and its command.
					bool createPlaneOnFace = false;
					bool createCPlaneOnEdge = false;

					//
					// Check the BrepFace to see if it's a plane
					//
					if (face != null)
					{
						// Only a face whose surface is an IwBSPlane supplies a placement. Any
						// other face leaves createPlaneOnFace false, and the code tries an edge
						// instead.
						IwBSPlane? plane = face.Surface as IwBSPlane;
						if (plane != null)
						{
							placement = plane.Position;

							IwTArray<IwVector3d> EmptyCurveList = new IwTArray<IwVector3d>();
							double EmptyArea = 0.0;
							double EmptyTolerance = 0.0;
							IwVector3d CentroidIn3DSpace = new IwVector3d();
							IwVector3d centroid = new IwVector3d();
							// ComputeProperties is called only for its centroid output. The area,
							// tolerance and 3D centroid outputs, and the empty vector list, are
							// not used afterwards.
							face.ComputeProperties(new IwVector3d(0, 0, 0), out EmptyArea, out EmptyTolerance, out CentroidIn3DSpace, out centroid, EmptyCurveList, 0.0, 10.0);

							IwVector3d projectedCentroid = new IwVector3d();
							// Projecting the centroid onto the face plane keeps the new origin on
							// the plane. For example, with the plane origin at (0,0,0), normal +Z
							// and centroid (5,3,0.01), the origin becomes (5,3,0).
							IwGeometryUtilities.PointProjectToPlane(centroid, placement.Origin, placement.ZAxis, out projectedCentroid);
							placement.Origin = projectedCentroid;

							// When the face's upward faceuse shell belongs to a region other than
							// the brep's infinite region, the Y axis is negated while the origin
							// and X axis are kept. For X (1,0,0) and Y (0,1,0) the new Y is
							// (0,-1,0), which reverses the orientation the placement derives from
							// its axes.
							if (face.UpwardFaceuse!.Shell.Region != face.Brep.InfiniteRegion)
							{
								placement = new IwAxis2Placement(placement.Origin, placement.XAxis, -placement.YAxis);
							}

							createPlaneOnFace = true;
						}
					}

					// The edge is tried only when the face path did not produce a plane: no face
					// was found, or its surface is not an IwBSPlane.
					if (!createPlaneOnFace)
					{
						//
						// Check for BrepEdge
						//
						IwEdge curve = Global.GetSingleSelectedOrHoveredEdge(out parentBrepObject);
						if (curve != null)
						{
							// The same selection set-up as for a face, so the edge becomes the
							// brep's sub-object selection before the selection group is captured.
							Global.OpenContext.ObjectExec.Select(parentBrepObject, SelectAction.AddToSelectionList);
							parentBrepObject.BrepExec.CurrentSelection = AbstractBrepSelection.CreateSelection(parentBrepObject.BrepExec, curve);

							IwCurve? analyticCurve;
							curve.Curve.CreateAnalyticCurve(curve.Curve.NaturalInterval, out analyticCurve);
							if (analyticCurve != null)
							{
								IwBSEllipse? ellipse = analyticCurve as IwBSEllipse;
								if (ellipse != null)
								{
									// The ellipse's own position supplies the origin and both
									// axes, so the sketch plane is the ellipse's plane.
									placement = new IwAxis2Placement(ellipse.Position.Origin, ellipse.Position.XAxis, ellipse.Position.YAxis);
									createCPlaneOnEdge = true;
									createPlaneOnFace = true;
								}
							}
						}
					}

					if (createPlaneOnFace)
					{
						// parentBrepObject holds the brep from whichever lookup ran last. When
						// that brep's parent is not an AbstractTopLevelCommand, the method returns
						// without a sketch, and the brep added to the selection stays selected.
						AbstractTopLevelCommand? parentCommand = parentBrepObject!.Parent as AbstractTopLevelCommand;
						if (parentCommand == null)
						{
							return;
						}
						owningPart = parentCommand.OwningPart;

						
						// The plane command is created without a parent. The construction plane is
						// built around it with the placement derived above, and it is labelled as
						// coming from a face or an edge.
						EditableConstructionPlaneCmd cplaneFromFaceCmd = new EditableConstructionPlaneCmd(null!);
						string constructionPlaneName = "Face Construction Plane";
						if (createCPlaneOnEdge)
						{
							constructionPlaneName = "Edge Construction Plane";
						}

						constructionPlane = new VPGAConstructionPlane(cplaneFromFaceCmd, constructionPlaneName, placement);

						// The brep is added as the command's input, and its current sub-object
						// selection is stored as the external selection. This links the plane to
						// the face or edge it came from.
						cplaneFromFaceCmd.AddInput(parentBrepObject); //outputs from the brepObject.
						IwSelectionGroup selGroup = parentBrepObject.CreateSelectionGroupFromSubObjectSelection();
						cplaneFromFaceCmd.ExternalSelection = new ExternalSelectionsList();
						cplaneFromFaceCmd.ExternalSelection.SelectionGroups.Add(selGroup);

						string cplaneName = "Face CPlane";
						if (createCPlaneOnEdge)
						{
							cplaneName = "Edge CPlane";
						}
						// GetUniqueName gives the command a name distinct from other objects in
						// the context. The construction plane keeps its fixed label.
						cplaneFromFaceCmd.Name = Global.OpenContext.GetUniqueName(cplaneName);

						// A plane derived from brep geometry cannot be moved or deleted on its
						// own.
						constructionPlane.IsMoveable = false;
						constructionPlane.IsDeletable = false;

						cplaneFromFaceCmd.IsNodeVisible = false;
						
						// The selection is cleared only after
						// CreateSelectionGroupFromSubObjectSelection has captured it. Clearing it
						// earlier would leave the plane command with no face or edge to refer to.
						parentBrepObject.BrepExec.ClearSelection();

						// Executes the plane command now, before the sketch that depends on the
						// plane is created.
						cplaneFromFaceCmd.PublicExecuteInternal();

						//construction plane active
						Global.OpenContext.ActiveConstructionPlane = constructionPlane;

						createConstructionPlane = true;
					}
				}
			}
			else
			{
				//the user has selected the construction plane, so get the construction plane's owning part

				ConstructionPlaneContainerCmd? constructionPlaneContainer = constructionPlane.Parent as ConstructionPlaneContainerCmd;
				// The owning part comes from the plane's container when the parent is a
				// ConstructionPlaneContainerCmd. For any other parent it stays null.
				if (constructionPlaneContainer != null)
				{
					owningPart = constructionPlaneContainer.OwningPart;
				}

				// An existing plane supplies its own placement. No face or edge geometry is
				// consulted on this branch.
				placement = constructionPlane.NodePlacement;

				//construction plane active
				Global.OpenContext.ActiveConstructionPlane = constructionPlane;
			}

			// Orients the active viewport to the placement's origin and in-plane axes, so the user
			// looks straight at the new sketch plane.
			Global.ActiveViewport.SetViewCenterAndOrientation(placement.Origin, placement.XAxis, placement.YAxis);

			//
			// Create a new sketch at 0,0,0 as the only item in the sketch.
			//
			IwSketch sketch = new IwSketch();
			// The sketch starts with a single vertex at the local origin. Freezing it and typing
			// it as a construction point give later geometry a fixed reference.
			IwSketchVertex center = sketch.AddOrSnapPoint(new IwVector3d(0, 0, 0));
			center.IsFrozen = true;
			center.VertexType = IwSketchVertexType.ConstructionPoint;
			// Constrains the centre vertex to its own current point, (0,0,0) in sketch space.
			IwSketchConstraint centerPointConstraint = new IwSketchConstraint(sketch, center, center.Point);

			//
			// Create Sketch Representation
			//
			GraphNode geometryCreationOwner = Global.OpenContext.GetPartForGeometryCreation(owningPart!);

			// The sketch command is created without a parent and attached to the part returned by
			// GetPartForGeometryCreation. owningPart is null-forgiven here even on the paths where
			// it stays null.
			SketchContainerCmd sketchCommand = new SketchContainerCmd(null!);
			VPGASketchObject sketchObject = new VPGASketchObject(sketchCommand, sketch, constructionPlane!);
			// Attaching the command to the part places the sketch in the part's history tree.
			geometryCreationOwner.AddChild(sketchCommand);

			// The sketch plane is set after the object is built, using the same placement the
			// viewport was just oriented to.
			sketchObject.SketchExec.Sketch.SketchPlane = placement;

			sketchObject.HideEdges = false;
			sketchObject.HideVertices = false;

			// New sketches start with snapping constraints turned off.
			sketchObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);

			Global.ActiveViewport!.DisplayWireframe = true;

			// A plane built here is hidden and its container is re-parented under the sketch
			// command. The sketch then carries its own construction plane in its subtree. An
			// existing plane is left where it is.
			if (createConstructionPlane)
			{
				constructionPlane.Parent!.IsNodeVisible = false;
				sketchCommand.AddChild(constructionPlane.Parent);
			}
			// Records the new sketch, its plane and whether the plane was created here.
			DiagnosticPrimitiveCommands.RecordSketchCreated(sketchObject, constructionPlane, createConstructionPlane);

			//select it
			Global.OpenContext.ObjectExec.Select(sketchObject, SelectAction.AddToSelectionList);

			//make sketch editable
			sketchObject.BeginCreationEdit();
		}


		public static UiCommand InteractiveCreateFromSectionCommand
		{
			get
			{
				// Created on first read with fixed label, icon and tooltip strings rather than
				// values taken from a sub-command type.
				if (interactiveCreateFromSectionCommand == null)
				{
					interactiveCreateFromSectionCommand = new UiCommand("InteractiveCreateFromSectionCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Creation Mode",
						"avares://PowerSurfacingStudio/Resources/Sketch/creation_mode_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/creation_mode_32.png",
						"Interactive creation mode.  Pick and create lines, arcs and circles.");
				}
				return interactiveCreateFromSectionCommand;
			}
		}

		/// <summary>
		/// InteractiveCreateFromSection Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void InteractiveCreateFromSection(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the mode by Type rather than through the generic overload. The mode works on
			// the section edges checked by CanExecuteHaveSectionEdgesCommand.
			SketchObject!.CommandModeManager.PushCommandModeType(typeof(CreateGeometryFromSectionCmdMode));
		}

		public static UiCommand ImportReferenceGeometryCommand
		{
			get
			{
				if (importReferenceGeometryCommand == null)
				{
					// Label, icons and tooltip come from static members of the import sub-command.
					// The icon URIs are converted to strings with ToString before the UiCommand is
					// built.
					importReferenceGeometryCommand = new UiCommand("ImportReferenceGeometryCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						ImportReferenceGeometryToSketchCmd.GetCommandName(),
						ImportReferenceGeometryToSketchCmd.GetURI32Resource().ToString(),
						ImportReferenceGeometryToSketchCmd.GetURI24Resource().ToString(),
						ImportReferenceGeometryToSketchCmd.GetToolTip());
				}
				return importReferenceGeometryCommand;
			}
		}

		/// <summary>
		/// The import is a two-step process: the sub-command is built first, then a selection mode
		/// wraps it and collects the geometry.
		/// </summary>
		public static void ImportReferenceGeometry(System.Object sender, ExecutedRoutedEventArgs e)
		{
			//
			// create the sub command object
			//
			ImportReferenceGeometryToSketchCmd command = new ImportReferenceGeometryToSketchCmd(SketchObject);

			//
			// begin the command mode on the executive
			//
			SketchExternalSelectionCmdMode mode = new SketchExternalSelectionCmdMode(command);
			// This mode is pushed on the global CommandModeController, not on the sketch's own
			// CommandModeManager. The selection can therefore reach objects outside the sketch.
			Global.CommandModeController.PushCommandMode(mode);

		}


		public static UiCommand ImportSectionGeometryCommand
		{
			get
			{
				if (importSectionGeometryCommand == null)
				{
					importSectionGeometryCommand = new UiCommand("ImportSectionGeometryCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						ImportSectionGeometryToSketchCmd.GetCommandName(),
						ImportSectionGeometryToSketchCmd.GetURI32Resource().ToString(),
						ImportSectionGeometryToSketchCmd.GetURI24Resource().ToString(),
						ImportSectionGeometryToSketchCmd.GetToolTip());
				}
				return importSectionGeometryCommand;
			}
		}

		/// <summary>
		/// Same two-step pattern as the reference import: build the sub-command, wrap it in its
		/// dedicated mode, and push that mode on the global controller.
		/// </summary>
		public static void ImportSectionGeometry(System.Object sender, ExecutedRoutedEventArgs e)
		{
			//
			// create the sub command object
			//
			ImportSectionGeometryToSketchCmd command = new ImportSectionGeometryToSketchCmd(SketchObject);

			//
			// begin the command mode on the executive
			//
			ImportSectionGeometryToSketchCmdMode mode = new ImportSectionGeometryToSketchCmdMode(command);
			// The mode decides when the import sub-command runs. This handler returns right after
			// the push.
			Global.CommandModeController.PushCommandMode(mode);

		}




		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			// Used by most drawing and dimension commands. It enables whenever a sketch with a
			// SketchExecutive is being edited, whatever is selected.
			e.Handled = false;
			e.CanExecute = false;
			if (SketchObject != null && SketchExecutive != null)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// This Meshed sketch command can only execute is one of the meshes in the part have been identified as
		/// lock down for reverse engineering.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteMeshSketchCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			// With no open context there is no active part to search, so the command stays
			// disabled.
			if (Global.OpenContext == null)
			{
				e.Handled = false;
				e.CanExecute = false;
				return;
			}
			e.Handled = false;
			e.CanExecute = false;
			if (SketchObject != null && SketchExecutive != null)
			{
				// Follows the chain sketch, then sketch parent's input plane, then plane parent's
				// input mesh. A mesh at the end of that chain enables the command.
				VPGAConstructionPlane? cplane = SketchObject.Parent!.GetSingleInput<VPGAConstructionPlane>();
				if (cplane == null)
				{
					Debug.WriteLine("Sketch without Cplane");
					// A sketch without an input plane returns here disabled, and the part-wide
					// mesh search below is skipped.
					return;
				}

				//is the constructoin plane config for a mesh
				VPGAMeshObject? mesh = cplane.Parent!.GetSingleInput<VPGAMeshObject>();
				if (mesh != null)
				{
					Debug.WriteLine("cplane is for Mesh");

					e.Handled = true;
					e.CanExecute = true;
					return;
				}
			}

			// Reached when no sketch is being edited, when the sketch has no executive, or when
			// its plane has no mesh input. The part-wide search then decides.
			Debug.WriteLine("Sketch without Mesh config cplane, looking at all mesh objects in the part");

			// Searches the active part recursively. The first mesh locked down for reverse
			// engineering enables the command, and the search stops there.
			foreach (VPGAMeshObject mesh in Global.OpenContext.ActivePart.GetChildrenRecursive<VPGAMeshObject>())
			{
				if (mesh.LockedDownForReverseEngineering)
				{
					e.Handled = true;
					e.CanExecute = true;
					return;
				}
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteConstructionSketchEdgesSelectedCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				Debug.WriteLine("No Sketch or Executive");
				return;
			}

			// Enabled when at least one selected edge is a construction curve. For example, a
			// selection of one normal edge and one construction edge sets ok to true.
			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSelectedSketchEdges();
			if (edges != null && edges.Size > 0)
			{
				bool ok = false;
				// The loop does not stop early. Any single match anywhere in the selection is
				// enough.
				foreach (IwSketchEdge sketchEdge in edges)
				{
					if (sketchEdge.Classification == IwSketchEdgeClassification.ConstructionCurve)
					{
						ok = true;
					}
				}

				if (ok)
				{
					e.Handled = true;
					e.CanExecute = true;
				}
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteNonConstructionSketchEdgesSelectedCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				Debug.WriteLine("No Sketch or Executive");
				return;
			}

			// The mirror of the construction-edge check: one selected edge that is not a
			// construction curve is enough to enable making edges construction.
			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSelectedSketchEdges();
			if (edges != null && edges.Size > 0)
			{
				bool ok = false;
				foreach (IwSketchEdge sketchEdge in edges)
				{
					if (sketchEdge.Classification != IwSketchEdgeClassification.ConstructionCurve)
					{
						ok = true;
					}
				}

				if (ok)
				{
					e.Handled = true;
					e.CanExecute = true;
				}
			}
		}

		/// <summary>
		/// Can Execute Command only if exactly one edge is selected.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteOneEdgeSelectedCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				Debug.WriteLine("No Sketch or Executive");
				return;
			}

			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSelectedSketchEdges();
			// Exactly one edge is needed. Two selected edges leave the command disabled.
			if (edges != null && edges.Size == 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute SketchInsertMidPointCommand
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteEdgesSelectedCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSelectedSketchEdges();
			// Any positive edge count enables it. Vertices alone do not.
			if (edges != null && edges.Size > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteTwoOrMoreDimensions(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Dimensions come from GetDimensionsFromSelection, not from
			// GetSelectedSketchDimensions as in the fillet check. Fewer than two disables the
			// command: one dimension is not enough.
			IwTArray<IwSketchDimension> dimensions = SketchExecutive.GetDimensionsFromSelection();
			if (dimensions == null || dimensions.Size < 2)
			{
				return;
			}

			e.Handled = true;
			e.CanExecute = true;
		}

		public static void CanExecuteTwoSketchLineCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Lines are gathered by GetSketchLinesFromSelection. Exactly two are needed, so
			// selecting three lines disables perpendicular.
			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSketchLinesFromSelection();
			if (edges != null && edges.Size == 2)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		public static void CanExecuteTangentCurveCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Collects candidate pairs of edges. The command is enabled by the first pair that
			// contains an arc or circle and otherwise only lines.
			IwTArray<IwTArray<IwSketchEdge>> edges_array = new IwTArray<IwTArray<IwSketchEdge>>();

			//
			// is this valid only on two curves
			//
			IwTArray<IwSketchEdge>? edges = SketchExecutive.GetSelectedSketchEdges();
			// Vertices are examined only when GetSelectedSketchEdges returns null. An empty but
			// non-null edge list takes the else branch and produces no pairs.
			if (edges == null)
			{
				//what about two curves on a single vertex
				IwTArray<IwSketchVertex>? vertices = SketchExecutive.GetSelectedSketchVertices();
				if (vertices != null)
				{
					foreach (IwSketchVertex sketchVertex in vertices)
					{
						// A vertex joining exactly two edges contributes that pair directly.
						if (sketchVertex.Edges.Size == 2)
						{
							edges_array.Add(sketchVertex.Edges);
						}
						else if (sketchVertex.Edges.Size == 1)
						{
							//In this case, we want to search over the other constraints on the vertex


							foreach (IwSketchConstraint constraint in sketchVertex.Constraints)
							{
								// A vertex with one edge is paired with the first edge of each
								// PointOn constraint it carries. For example, a line end lying on
								// an arc yields the pair (line, arc).
								if (constraint.ConstraintType == IwConstraintType.PointOn || constraint.ConstraintType == IwConstraintType.PointOn)
								{
									IwTArray<IwSketchEdge> edgeArray = new IwTArray<IwSketchEdge>();
									edgeArray.Add(sketchVertex.Edges.FirstElement);
									edgeArray.Add(constraint.Edges.FirstElement);
									edges_array.Add(edgeArray);
								}
							}
						}
					}
				}
			}
			else
			{
				//we have a search for curve types

				if (edges != null)
				{
					// Directly selected edges count only as a pair of exactly two. Three selected
					// edges produce no candidates.
					if (edges.Size == 2)
					{
						edges_array.Add(edges);
					}
				}

			}

			if (edges_array.Size == 0)
			{
				return;
			}

			// Pairs are checked in order. (line, arc) enables the command. (line, line) has no
			// arc, so the check moves to the next pair. A pair containing any edge that is neither
			// a line nor a circle or arc ends the whole check as disabled, even if a later pair
			// would qualify.
			foreach (IwTArray<IwSketchEdge> edges2 in edges_array)
			{
				//at least one must be a circle arc.  the rest of them must be lines as well, but that will be checked in the code.
				bool mustHaveAnArc = false;

				foreach (IwSketchEdge sketchEdge in edges2)
				{
					if (sketchEdge.IsCircleOrArc)
					{
						mustHaveAnArc = true;

					}
					else
					{
						if (!sketchEdge.IsLine)
						{
							// Returns at once: the remaining pairs are never checked.
							return;//no nurbs!
						}
					}
				}
				if (mustHaveAnArc)
				{
					e.Handled = true;
					e.CanExecute = true;
					return;
				}
			}

		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteAnySelectedVerticesCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// GetSketchVerticesOfAnySelection gathers vertices from whatever kind of selection is
			// current, for example the end vertices when edges are selected. At least one is
			// needed.
			IwTArray<IwSketchVertex> vertices = SketchExecutive.GetSketchVerticesOfAnySelection();
			if (vertices == null || vertices.Size == 0)
			{
				return;
			}

			e.Handled = true;
			e.CanExecute = true;

		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteTwoOrMoreSketchArcsOrCirclesCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{

			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// At least two selected edges are needed before their types are looked at.
			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSelectedSketchEdges();
			if (edges == null || edges.Size < 2)
			{
				return;
			}

			// The first edge that is not a circle or arc ends the check as disabled. For example,
			// two arcs and one line keep the command greyed out.
			foreach (IwSketchEdge edge in edges)
			{
				if (!edge.IsCircleOrArc)
				{
					return;
				}
			}
			e.Handled = true;
			e.CanExecute = true;
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteTwoOrMoreSketchVerticesOrLinesOrArcsOrSectionEdgeCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Two or more selected section edges enable the command before any sketch edge or
			// vertex is checked.
			if (SketchObject != null && SketchObject.Sketch.SectionPoly != null)
			{
				IwTArray<IwPolyEdge> edges = SketchObject.SketchExec.GetSelectedSectionEdges();
				if (edges != null && edges.Size > 1)
				{
					e.Handled = true;
					e.CanExecute = true;
					return;
				}
			}

			// With fewer than two selected sketch edges the test switches to vertices, and the
			// edge-type test below is never reached.
			IwTArray<IwSketchEdge>? edges2 = SketchExecutive.GetSelectedSketchEdges();
			if (edges2 == null || edges2.Size < 2)
			{
				IwTArray<IwSketchVertex>? vertices2 = SketchExecutive.GetSelectedSketchVertices();
				if (vertices2 != null && vertices2.Size > 1)
				{
					// Counts selected vertices that have exactly one edge. Three vertices with
					// edge counts 1, 2 and 1 give a count of 2 and enable the command. Counts 1, 2
					// and 2 give 1 and keep it disabled.
					int countVertices_with_0_or_1_edge = 0;

					foreach (IwSketchVertex sketchVertex in vertices2)
					{
						if (sketchVertex.Edges.Size == 1)
						{
							countVertices_with_0_or_1_edge++;
						}
					}

					if (countVertices_with_0_or_1_edge > 1)
					{
						e.Handled = true;
						e.CanExecute = true;
						return;
					}
				}
				// When fewer than two sketch edges are selected and the vertex test fails, the
				// command stays disabled.
				return;
			}

			// With two or more edges selected, each must report IsLine or IsArc. The first edge
			// that reports neither disables the command.
			foreach (IwSketchEdge edge in edges2)
			{
				if (!edge.IsLine && !edge.IsArc)
				{
					return;
				}
			}

			e.Handled = true;
			e.CanExecute = true;
		}


		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteTwoOrMoreSketchLineArcCircleCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Same pattern as the concentric check, but lines are accepted along with circles and
			// arcs. One NURBS edge in the selection disables it.
			IwTArray<IwSketchEdge>? edges = SketchExecutive.GetSelectedSketchEdges();
			if (edges == null || edges.Size < 2)
			{
				return;
			}

			foreach (IwSketchEdge edge in edges)
			{
				if (!edge.IsLine && !edge.IsCircleOrArc)
				{
					return;
				}

			}
			e.Handled = true;
			e.CanExecute = true;
		}



		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteTwoOrMoreSketchLineCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Lines come from GetSketchLinesFromSelection, and two or more enable the command.
			// Collinear, twin lines and parallel share this check.
			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSketchLinesFromSelection();
			if (edges != null && edges.Size >= 2)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteEdgesOrFacesOrPrimitivesSelectedCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Edges, faces and primitives are tested in that order. The first kind with at least
			// one selected item enables the command and ends the check.
			IwTArray<IwSketchEdge>? edges = SketchExecutive.GetSelectedSketchEdges();
			if (edges != null && edges.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
				return;
			}

			IwTArray<IwSketchFace>? faces = SketchExecutive.GetSelectedSketchFaces();
			if (faces != null && faces.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
				return;
			}

			IwTArray<IwSketchPrimitive>? primitives = SketchExecutive.GetSelectedSketchPrimitives();
			if (primitives != null && primitives.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
				return;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteOneOrMoreSketchLineOrTwoOrMoreVerticesCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// The two tests do not return early, and a later test never resets an earlier enable.
			// For example, one line plus one vertex is enabled by the line test alone.
			IwTArray<IwSketchEdge>? edges2 = SketchExecutive.GetSketchLinesFromSelection();
			if (edges2 != null && edges2.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}

			// Two or more selected vertices enable the command even when no line is selected.
			IwTArray<IwSketchVertex>? vertices = SketchExecutive.GetSelectedSketchVertices();
			if (vertices != null && vertices.Size >= 2)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command if any sketch edges or vertices are selected
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteMirrorVerticesCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;
			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Any selected edge or any selected vertex enables mirroring vertices. Each test can
			// only switch the command on.
			IwTArray<IwSketchEdge>? edges2 = SketchExecutive.GetSelectedSketchEdges();
			if (edges2 != null && edges2.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}

			IwTArray<IwSketchVertex>? vertices = SketchExecutive.GetSelectedSketchVertices();
			if (vertices != null && vertices.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteOneOrMoreSketchLineOrCircleCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// One or more lines, or one or more circles from the selection, enable lock and
			// unlock. Each test can only switch the command on.
			IwTArray<IwSketchEdge>? edges2 = SketchExecutive.GetSketchLinesFromSelection();
			if (edges2 != null && edges2.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}

			IwTArray<IwSketchEdge>? edges3 = SketchExecutive.GetSketchCirclesFromSelection();
			if (edges3 != null && edges3.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteOneOrMoreSketchLineCommands(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			IwTArray<IwSketchEdge> edges = SketchExecutive.GetSketchLinesFromSelection();
			if (edges != null && edges.Size >= 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchLineCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Enabled only when GetSingleLineFromSelection returns a line.
			IwSketchEdge? edge = SketchExecutive.GetSingleLineFromSelection();

			if (edge != null)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Vertices
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchVertexCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// With nothing selected this check enables the command. A selection, when there is
			// one, must contain vertices.
			if (SketchExecutive.HasAnySelection == false)
			{
				e.Handled = true;
				e.CanExecute = true;
				return;
			}

			IwTArray<IwSketchVertex> vertices = SketchExecutive.GetSelectedSketchVertices();
			if (vertices != null && vertices.Size > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Vertices
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteInsertVerticesIntoEdgeCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// With no selection at all, the edge lookup is skipped and the command stays disabled.
			if (!SketchExecutive.HasAnySelection)
			{
				return;
			}

			IwSketchEdge? edge = SketchExecutive.GetSingleEdgeFromSelection();
			if (edge != null)
			{
				// The edge itself decides, through CanInsertVerticesToThisEdge, whether new
				// vertices may be inserted into it.
				if (edge.CanInsertVerticesToThisEdge())
				{
					e.Handled = true;
					e.CanExecute = true;
				}
			}
		}

		/// <summary>
		/// Can Execute Command only if a single edge is selected.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSingleSketchEdgeCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// Enabled whenever GetSingleEdgeFromSelection returns an edge. How a multiple
			// selection is handled is decided by that executive method.
			IwSketchEdge? edge = SketchExecutive.GetSingleEdgeFromSelection();

			if (edge != null)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command only if a single vertex is selected.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSingleSketchVertexCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			// The local named edge holds a vertex. Enabled when GetSingleVertexFromSelection
			// returns one.
			IwSketchVertex? edge = SketchExecutive.GetSingleVertexFromSelection();

			if (edge != null)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		public static void CanExecuteSketchEdgeCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			if (!SketchExecutive.HasAnySelection)
			{
				return;
			}

			// The current selection must be a SketchEdgeSelection. A vertex selection gives null
			// from the cast and leaves the command disabled.
			SketchEdgeSelection? sketchEdgeSelection = SketchExecutive.CurrentSelection as SketchEdgeSelection;
			if (sketchEdgeSelection != null && sketchEdgeSelection.GetSelectionCount() > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can execute vertices command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchMultipleVerticesCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			if (!SketchExecutive.HasAnySelection)
			{
				return;
			}

			// More than one vertex is needed: two coincident-point candidates enable it, a single
			// vertex does not.
			SketchVertexSelection? sketchVertexSelection = SketchExecutive.CurrentSelection as SketchVertexSelection;
			if (sketchVertexSelection != null && sketchVertexSelection.GetSelectionCount() > 1)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}


		/// <summary>
		/// Sketch Vertex Remove On Edge Constraint Command
		/// </summary>
		public static UiCommand SketchVertexRemoveOnEdgeConstraintCommand
		{
			get
			{
				// Label, icons and tooltip come from static members of the sub-command. Here the
				// URI values are passed without a ToString call, unlike the import and fit
				// commands.
				if (sketchVertexRemoveOnEdgeConstraintCommand == null)
				{
					sketchVertexRemoveOnEdgeConstraintCommand = new UiCommand("SketchVertexRemoveOnEdgeConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						SketchVertexRemoveOnEdgeConstraintCmd.GetCommandName(),
						SketchVertexRemoveOnEdgeConstraintCmd.GetURI32Resource(),
						SketchVertexRemoveOnEdgeConstraintCmd.GetURI24Resource(),
						SketchVertexRemoveOnEdgeConstraintCmd.GetToolTip());
				}
				return sketchVertexRemoveOnEdgeConstraintCommand;
			}
		}

		/// <summary>
		/// SketchVertexRemoveOnEdgeConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchVertexRemoveOnEdgeConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Runs the removal at once on the executive's current selection. No command mode is
			// pushed, and no user input is collected.
			SketchVertexRemoveOnEdgeConstraintCmd command = new SketchVertexRemoveOnEdgeConstraintCmd(SketchExecutive!);

			// The result of Send is not checked here, so there is no undo path like the one in the
			// constraint handlers below.
			command.Send();

			// Marks the sketch geometry for revalidation, then repaints every view so the change
			// shows at once.
			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchVerticesOnEdgeCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			if (!SketchExecutive.HasAnySelection)
			{
				return;
			}

			// Only a vertex selection is considered. Any other kind of selection leaves the
			// command disabled.
			SketchVertexSelection? vertexSelection = SketchExecutive.CurrentSelection as SketchVertexSelection;
			if (vertexSelection != null && vertexSelection.GetSelectionCount() > 0)
			{
				bool ok = true;

				// Each selected vertex must carry at least one PointOn constraint. The first
				// vertex without one stops the loop and disables the command. For example, vertex
				// A with PointOn and vertex B with only a coincidence constraint disables it.
				foreach (IwSketchVertex sketchVertex in vertexSelection.GetVertices())
				{
					IwTArray<IwSketchConstraint> constraints = sketchVertex.Constraints;
					bool isKnown = false;
					// The inner loop stops at the first PointOn constraint found on the vertex.
					foreach (IwSketchConstraint constraint in constraints)
					{
						if (constraint.ConstraintType == IwConstraintType.PointOn || constraint.ConstraintType == IwConstraintType.PointOn)
						{
							isKnown = true;
							break;
						}
					}
					if (!isKnown)
					{
						ok = false;
						break;
					}
				}

				if (ok)
				{
					e.Handled = true;
					e.CanExecute = true;
				}
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchVerticesCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			if (!SketchExecutive.HasAnySelection)
			{
				return;
			}

			// Any non-empty vertex selection enables merging. An edge selection does not, because
			// the cast yields null.
			SketchVertexSelection? vertexSelection = SketchExecutive.CurrentSelection as SketchVertexSelection;
			if (vertexSelection != null && vertexSelection.GetSelectionCount() > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Can Execute Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CanExecuteSketchVerticesOrEdgesCommand(System.Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null || SketchExecutive == null)
			{
				return;
			}

			if (!SketchExecutive.HasAnySelection)
			{
				return;
			}

			// The current selection is a single object, so at most one of the two casts succeeds.
			// Either a non-empty vertex selection or a non-empty edge selection enables the
			// command.
			SketchVertexSelection? vertexSelection = SketchExecutive.CurrentSelection as SketchVertexSelection;
			if (vertexSelection != null && vertexSelection.GetSelectionCount() > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}

			SketchEdgeSelection? edgeSelection = SketchExecutive.CurrentSelection as SketchEdgeSelection;
			if (edgeSelection != null && edgeSelection.GetSelectionCount() > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}

		}

		/// <summary>
		/// Sketch Fillet To Arcs Command
		/// </summary>
		public static UiCommand SketchFilletToArcsCommand
		{
			get
			{
				if (sketchFilletToArcsCommand == null)
				{
					sketchFilletToArcsCommand = new UiCommand("SketchFilletToArcsCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						SketchFilletToArcsCmd.GetCommandName(),
						SketchFilletToArcsCmd.GetURI32Resource(),
						SketchFilletToArcsCmd.GetURI24Resource(),
						SketchFilletToArcsCmd.GetToolTip());
				}
				return sketchFilletToArcsCommand;
			}
		}

		/// <summary>
		/// SketchFilletToArcs Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFilletToArcs(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// The guard covers a missing sketch only. The executive is null-forgiven when the
			// sub-command is built.
			if (SketchObject == null)
			{
				return;
			}

			//the second argument is not necessary.
			SketchFilletToArcsCmd command = new SketchFilletToArcsCmd(SketchExecutive!, null!);
			// Runs immediately on the selected radial dimensions. The result of Send is not
			// checked.
			command.Send();

			SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}


		/// <summary>
		/// Sketch Fillet Command
		/// </summary>
		public static UiCommand SketchFilletCommand
		{
			get
			{
				if (sketchFilletCommand == null)
				{
					sketchFilletCommand = new UiCommand("SketchFilletCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						SketchFilletCmd.GetCommandName(),
						SketchFilletCmd.GetURI32Resource(),
						SketchFilletCmd.GetURI24Resource(),
						SketchFilletCmd.GetToolTip());
				}
				return sketchFilletCommand;
			}
		}

		/// <summary>
		/// SketchFillet Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFillet(System.Object sender, ExecutedRoutedEventArgs e)
		{
			if (SketchObject == null)
			{
				return;
			}

			// The generic overload pushes the fillet mode, where the user picks the vertices and
			// sets the radius.
			SketchObject.CommandModeManager.PushCommandMode<VPGASketchFilletCmdMode>();
		}

		/// <summary>
		/// Sketch Trim Edges Commands
		/// </summary>
		public static UiCommand SketchTrimEdgesCommand
		{
			get
			{
				if (sketchTrimEdgestCommand == null)
				{
					sketchTrimEdgestCommand = new UiCommand("SketchTrimEdgesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						TrimCurvesCmd.GetCommandName(),
						TrimCurvesCmd.GetURI32Resource(),
						TrimCurvesCmd.GetURI24Resource(),
						TrimCurvesCmd.GetToolTip());
				}
				return sketchTrimEdgestCommand;
			}
		}

		/// <summary>
		/// SketchTrimEdges Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchTrimEdges(System.Object sender, ExecutedRoutedEventArgs e)
		{
			if (SketchObject == null)
			{
				return;
			}

			// Trimming is interactive: the mode collects the edge segments to remove.
			SketchObject.CommandModeManager.PushCommandMode<VPGATrimEdgesCmdMode>();
		}


		/// <summary>
		/// More Dimensions Commands
		/// </summary>
		public static UiCommand MoreDimensionsCommandsGroup
		{
			get
			{
				// Fixed label and icon strings are used because this group has no sub-command of
				// its own to supply them.
				if (moreDimensionsCommandsGroup == null)
				{
					moreDimensionsCommandsGroup = new UiCommand("MoreDimensionsCommandsGroup", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"More Dim",
						"avares://PowerSurfacingStudio/Resources/Sketch/length_constraint_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/length_constraint_32.png",
						"Additional Dimensioning Tools");
				}

				return moreDimensionsCommandsGroup;
			}
		}

		/// <summary>
		/// More Commands
		/// </summary>
		public static UiCommand MoreSketchingCommandsGroup
		{
			get
			{
				if (moreSketchCommandsGroup == null)
				{
					moreSketchCommandsGroup = new UiCommand("MoreSketchingCommandsGroup", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"More Curves",
						"avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png",
						"Additional sketching tools");
				}
				return moreSketchCommandsGroup;
			}
		}


		/// <summary>
		///   Sketch Center Rectangle Command
		/// </summary>
		public static UiCommand SketchCenterRectangleCommand
		{
			get
			{
				if (sketchCenterRectangleCommand == null)
				{
					sketchCenterRectangleCommand = new UiCommand("SketchCenterRectangleCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCenterPointRectangleCmd.GetCommandName(),
						CreateSketchCenterPointRectangleCmd.GetURI32Resource(),
						CreateSketchCenterPointRectangleCmd.GetURI24Resource(),
						CreateSketchCenterPointRectangleCmd.GetToolTip());
				}
				return sketchCenterRectangleCommand;
			}
		}

		/// <summary>
		///   SketchCenterRectangle Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchCenterRectangle(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// The null-forgiving operator depends on CanExecuteSketchCommand having confirmed an
			// edited sketch.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchCenterPointRectangleCmdMode>();
		}

		/// <summary>
		///   Sketch Corner Rectangle Command
		/// </summary>
		public static UiCommand SketchCornerRectangleCommand
		{
			get
			{
				if (sketchCornerRectangleCommand == null)
				{
					sketchCornerRectangleCommand = new UiCommand("SketchCornerRectangleCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCornerRectangleCmd.GetCommandName(),
						CreateSketchCornerRectangleCmd.GetURI32Resource(),
						CreateSketchCornerRectangleCmd.GetURI24Resource(),
						CreateSketchCornerRectangleCmd.GetToolTip());
				}
				return sketchCornerRectangleCommand;
			}
		}

		/// <summary>
		///   SketchCornerRectangle Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchCornerRectangle(System.Object sender, ExecutedRoutedEventArgs e)
		{
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchCornerRectangleCmdMode>();
		}

		/// <summary>
		///   Sketch Toggle Fit Arc/Line Commands
		/// </summary>
		public static UiCommand SketchFitArcCommand
		{
			get
			{
				if (sketchFitArcCommand == null)
				{
					// Icons are taken from the fit sub-command and converted to strings with
					// ToString before the UiCommand is built.
					sketchFitArcCommand = new UiCommand("SketchFitArcCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateFitArcCmd.GetCommandName(),
						CreateFitArcCmd.GetURI32Resource().ToString(),
						CreateFitArcCmd.GetURI24Resource().ToString(),
						CreateFitArcCmd.GetToolTip());
				}
				return sketchFitArcCommand;
			}
		}

		/// <summary>
		///   SketchFitArc Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitArc(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the fit-arc mode and then invalidates and repaints at once, before the user
			// has picked anything in that mode.
			SketchObject!.CommandModeManager.PushCommandMode<CreateFitArcCmdMode>();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Toggle NURBS Commands
		/// </summary>
		public static UiCommand SketchFitNurbCommand
		{
			get
			{
				if (sketchFitNurbCommand == null)
				{
					sketchFitNurbCommand = new UiCommand("SketchFitNurbCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateFitNurbCmd.GetCommandName(),
						CreateFitNurbCmd.GetURI32Resource().ToString(),
						CreateFitNurbCmd.GetURI24Resource().ToString(),
						CreateFitNurbCmd.GetToolTip());
				}
				return sketchFitNurbCommand;
			}
		}

		/// <summary>
		///   SketchFitNurb Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitNurb(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Same pattern as fitting an arc: push the NURBS fit mode, then refresh the display.
			SketchObject!.CommandModeManager.PushCommandMode<VPGASketchFitNurbCmdMode>();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Fit Arcs To Circle Commands
		/// </summary>
		public static UiCommand SketchFitArcsToCircleCommand
		{
			get
			{
				if (sketchFitArcsToCircleCommand == null)
				{
					sketchFitArcsToCircleCommand = new UiCommand("SketchFitArcsToCircleCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateFitArcsToCircleCmd.GetCommandName(),
						CreateFitArcsToCircleCmd.GetURI32Resource().ToString(),
						CreateFitArcsToCircleCmd.GetURI24Resource().ToString(),
						CreateFitArcsToCircleCmd.GetToolTip());
				}
				return sketchFitArcsToCircleCommand;
			}
		}

		/// <summary>
		///   SketchFitArcsToCircle Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitArcsToCircle(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Unlike most fit commands, this one runs immediately: it builds the sub-command from
			// the sketch's SketchExec, which works on the selected section edges, and sends it
			// without pushing a mode.
			CreateFitArcsToCircleCmd command = new CreateFitArcsToCircleCmd(SketchObject!.SketchExec);
			command.Send();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();

		}

		/// <summary>
		///   Sketch fit Line Commands
		/// </summary>
		public static UiCommand SketchFitLineCommand
		{
			get
			{
				if (sketchFitLineCommand == null)
				{
					sketchFitLineCommand = new UiCommand("SketchFitLineCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateFitLineCmd.GetCommandName(),
						CreateFitLineCmd.GetURI32Resource().ToString(),
						CreateFitLineCmd.GetURI24Resource().ToString(),
						CreateFitLineCmd.GetToolTip());
				}
				return sketchFitLineCommand;
			}
		}

		/// <summary>
		///   SketchFitLine Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitLine(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the line fit mode. The enabling check has already required two or more
			// selected section edges.
			SketchObject!.CommandModeManager.PushCommandMode<CreateFitLineCmdMode>();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch fit curves Commands
		/// </summary>
		public static UiCommand SketchAutoFitCurvesCommand
		{
			get
			{
				if (sketchFitCurvesCommand == null)
				{
					sketchFitCurvesCommand = new UiCommand("SketchAutoFitCurvesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateAutoFitCurvesCmd.GetCommandName(),
						CreateAutoFitCurvesCmd.GetURI32Resource().ToString(),
						CreateAutoFitCurvesCmd.GetURI24Resource().ToString(),
						CreateAutoFitCurvesCmd.GetToolTip());
				}
				return sketchFitCurvesCommand;
			}
		}

		/// <summary>
		///   SketchFitCurves Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitCurves(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the auto-fit mode. Any section edges in the sketch are enough for the command
			// to reach this point.
			SketchObject!.CommandModeManager.PushCommandMode<CreateAutoFitCurvesCmdMode>();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch fit circle Commands
		/// </summary>
		public static UiCommand SketchFitCircleCommand
		{
			get
			{
				if (sketchFitCircleCommand == null)
				{
					sketchFitCircleCommand = new UiCommand("SketchFitCircleCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateFitCircleCmd.GetCommandName(),
						CreateFitCircleCmd.GetURI32Resource().ToString(),
						CreateFitCircleCmd.GetURI24Resource().ToString(),
						CreateFitCircleCmd.GetToolTip());
				}
				return sketchFitCircleCommand;
			}
		}

		/// <summary>
		///   SketchFitCircle Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitCircle(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the circle fit mode, the interactive counterpart to fitting a single circle
			// at once.
			SketchObject!.CommandModeManager.PushCommandMode<CreateFitCircleCmdMode>();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Toggle Fit Circle Commands
		/// </summary>
		public static UiCommand SketchFitSingleCircleCommand
		{
			get
			{
				if (sketchFitSingleCircleCommand == null)
				{
					sketchFitSingleCircleCommand = new UiCommand("SketchFitSingleCircleCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateFitSingleCircleCmd.GetCommandName(),
						CreateFitSingleCircleCmd.GetURI32Resource().ToString(),
						CreateFitSingleCircleCmd.GetURI24Resource().ToString(),
						CreateFitSingleCircleCmd.GetToolTip());
				}
				return sketchFitSingleCircleCommand;
			}
		}

		/// <summary>
		///   SketchFitSingleCircle Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFitSingleCircle(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Runs straight away on the selected section edges through SketchExec, with no mode,
			// and then refreshes the display whatever Send returned.
			CreateFitSingleCircleCmd command = new CreateFitSingleCircleCmd(SketchObject!.SketchExec);
			command.Send();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Center Point Circle Commands
		/// </summary>
		public static UiCommand SketchCenterPointCircleCommand
		{
			get
			{
				if (sketchCenterPointCircleCommand == null)
				{
					sketchCenterPointCircleCommand = new UiCommand("SketchCenterPointCircleCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCircleCmd.GetCommandName(),
						CreateSketchCircleCmd.GetURI32Resource(),
						CreateSketchCircleCmd.GetURI24Resource(),
						CreateSketchCircleCmd.GetToolTip());
				}
				return sketchCenterPointCircleCommand;
			}
		}

		/// <summary>
		///   Sketch Center Point Circle Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchCenterPointCircle(System.Object sender, ExecutedRoutedEventArgs e)
		{

			// Pushes the interactive circle mode, in which the user picks the centre and then the
			// radius.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchCircleCmdMode>();
		}

		/// <summary>
		///   Sketch SketchCenterPointArc Commands
		/// </summary>
		public static UiCommand SketchCenterPointArcCommand
		{
			get
			{
				if (sketchCenterPointArcCommand == null)
				{
					sketchCenterPointArcCommand = new UiCommand("SketchCenterPointArcCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCenterPointArcCmd.GetCommandName(),
						CreateSketchCenterPointArcCmd.GetURI32Resource(),
						CreateSketchCenterPointArcCmd.GetURI24Resource(),
						CreateSketchCenterPointArcCmd.GetToolTip());
				}
				return sketchCenterPointArcCommand;
			}
		}

		/// <summary>
		///   Sketch Center Point Arc Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchCenterPointArc(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the centre-point arc mode. The user's picks happen inside that mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchCenterpointArcCmdMode>();
		}

		/// <summary>
		///   Sketch Toggle SketchThreePointArc Commands
		/// </summary>
		public static UiCommand SketchThreePointArcCommand
		{
			get
			{
				if (sketchThreePointArcCommand == null)
				{
					sketchThreePointArcCommand = new UiCommand("SketchThreePointArcCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchThreePointArcCmd.GetCommandName(),
						CreateSketchThreePointArcCmd.GetURI32Resource(),
						CreateSketchThreePointArcCmd.GetURI24Resource(),
						CreateSketchThreePointArcCmd.GetToolTip());
				}
				return sketchThreePointArcCommand;
			}
		}

		/// <summary>
		///   Sketch Three Point Arc Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchThreePointArc(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the three-point arc mode. The enabling check needs only an edited sketch.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchThreePointArcCmdMode>();
		}

		/// <summary>
		/// Sketch Toggle SketchStraightSlot Commands
		/// </summary>
		public static UiCommand SketchStraightSlotCommand
		{
			get
			{
				if (sketchStraightSlotCommand == null)
				{
					sketchStraightSlotCommand = new UiCommand("SketchStraightSlotCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchStraightSlotCmd.GetCommandName(),
						CreateSketchStraightSlotCmd.GetURI32Resource(),
						CreateSketchStraightSlotCmd.GetURI24Resource(),
						CreateSketchStraightSlotCmd.GetToolTip());
				}
				return sketchStraightSlotCommand;
			}
		}

		/// <summary>
		///   Sketch StraightSlot Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchStraightSlot(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the straight slot mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchStraightSlotCmdMode>();
		}

		/// <summary>
		///   Sketch polygon Commands
		/// </summary>
		public static UiCommand SketchPolygonCommand
		{
			get
			{
				if (sketchPolygonCommand == null)
				{
					sketchPolygonCommand = new UiCommand("SketchPolygonCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchPolygonCmd.GetCommandName(),
						CreateSketchPolygonCmd.GetURI32Resource(),
						CreateSketchPolygonCmd.GetURI24Resource(),
						CreateSketchPolygonCmd.GetToolTip());
				}
				return sketchPolygonCommand;
			}
		}

		/// <summary>
		/// SketchPolygon Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchPolygon(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the polygon mode, which collects the polygon's parameters and placement.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchPolygonCmdMode>();
		}

		/// <summary>
		///   Sketch polyLine Commands
		/// </summary>
		public static UiCommand SketchPolyLineCommand
		{
			get
			{
				if (sketchPolyLineCommand == null)
				{
					sketchPolyLineCommand = new UiCommand("SketchPolyLineCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchPolyLineCmd.GetCommandName(),
						CreateSketchPolyLineCmd.GetURI32Resource(),
						CreateSketchPolyLineCmd.GetURI24Resource(),
						CreateSketchPolyLineCmd.GetToolTip());
				}
				return sketchPolyLineCommand;
			}
		}

		/// <summary>
		/// SketchPolyLine Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchPolyLine(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the polyline mode, which keeps adding connected segments until the mode ends.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchPolyLineCmdMode>();
		}

		/// <summary>
		///   Sketch Line Commands
		/// </summary>
		public static UiCommand SketchLineCommand
		{
			get
			{
				if (sketchLineCommand == null)
				{
					sketchLineCommand = new UiCommand("SketchLineCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchLineCmd.GetCommandName(),
						CreateSketchLineCmd.GetURI32Resource(),
						CreateSketchLineCmd.GetURI24Resource(),
						CreateSketchLineCmd.GetToolTip());
				}
				return sketchLineCommand;
			}
		}

		/// <summary>
		///   SketchLine Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchLine(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the line mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchLineCmdMode>();
		}

		/// <summary>
		///   Sketch Construction Line Commands
		/// </summary>
		public static UiCommand SketchConstructionLineCommand
		{
			get
			{
				if (sketchConstructionLineCommand == null)
				{
					sketchConstructionLineCommand = new UiCommand("SketchConstructionLineCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchConstructionLineCmd.GetCommandName(),
						CreateSketchConstructionLineCmd.GetURI32Resource(),
						CreateSketchConstructionLineCmd.GetURI24Resource(),
						CreateSketchConstructionLineCmd.GetToolTip());
				}
				return sketchConstructionLineCommand;
			}
		}

		/// <summary>
		///   SketchConstructionLine Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchConstructionLine(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the construction line mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchConstructionLineCmdMode>();
		}

		/// <summary>
		///   Sketch Spline Commands
		/// </summary>
		public static UiCommand SketchControlNurbsCommand
		{
			get
			{
				if (sketchControlNurbsCommand == null)
				{
					sketchControlNurbsCommand = new UiCommand("SketchControlNurbsCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchControlNurbsCmd.GetCommandName(),
						CreateSketchControlNurbsCmd.GetURI32Resource(),
						CreateSketchControlNurbsCmd.GetURI24Resource(),
						CreateSketchControlNurbsCmd.GetToolTip());
				}
				return sketchControlNurbsCommand;
			}
		}

		/// <summary>
		/// Sketch Control Nurbs Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchControlNurbs(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the control-point NURBS mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchControlNurbsCmdMode>();
		}

		/// <summary>
		///   Sketch Spline Commands
		/// </summary>
		public static UiCommand SketchBezierCommand
		{
			get
			{
				if (sketchBezierCommand == null)
				{
					sketchBezierCommand = new UiCommand("SketchBezierCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchBezierCmd.GetCommandName(),
						CreateSketchBezierCmd.GetURI32Resource(),
						CreateSketchBezierCmd.GetURI24Resource(),
						CreateSketchBezierCmd.GetToolTip());
				}
				return sketchBezierCommand;
			}
		}

		/// <summary>
		/// Sketch Bezier Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchBezier(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the Bezier mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchBezierCmdMode>();
		}

		/// <summary>
		///   Sketch Spline Commands
		/// </summary>
		public static UiCommand MeshInterpolatingNurbsCommand
		{
			get
			{
				if (meshInterpolatingNurbsCommand == null)
				{
					meshInterpolatingNurbsCommand = new UiCommand("MeshInterpolatingNurbsCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateMeshInterpolatingNurbsCmd.GetCommandName(),
						CreateMeshInterpolatingNurbsCmd.GetURI32Resource(),
						CreateMeshInterpolatingNurbsCmd.GetURI24Resource(),
						CreateMeshInterpolatingNurbsCmd.GetToolTip());
				}
				return meshInterpolatingNurbsCommand;
			}
		}
		/// <summary>
		///   Mesh Spline Commands
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void MeshInterpolatingNurbs(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the mesh interpolating NURBS mode. The enabling check is the mesh check, not
			// the plain sketch check.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateMeshInterpolatingNurbsCmdMode>();
		}




		/// <summary>
		///   Sketch Spline Commands
		/// </summary>
		public static UiCommand SketchInterpolatingNurbsCommand
		{
			get
			{
				if (sketchInterpolatingNurbsCommand == null)
				{
					sketchInterpolatingNurbsCommand = new UiCommand("SketchInterpolatingNurbsCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchInterpolatingNurbsCmd.GetCommandName(),
						CreateSketchInterpolatingNurbsCmd.GetURI32Resource(),
						CreateSketchInterpolatingNurbsCmd.GetURI24Resource(),
						CreateSketchInterpolatingNurbsCmd.GetToolTip());
				}
				return sketchInterpolatingNurbsCommand;
			}
		}

		/// <summary>
		/// Sketch Spline Commands
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchInterpolatingNurbs(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the interpolating NURBS mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchInterpolatingNurbsCmdMode>();
		}

		/// <summary>
		///   Sketch Insert MidPoints Commands
		/// </summary>
		public static UiCommand SketchMidPointsOnEdgesCommand
		{
			get
			{
				if (sketchMidPointOnEdgeCommand == null)
				{
					sketchMidPointOnEdgeCommand = new UiCommand("SketchMidPointOnEdgeCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchMidPointsOnEdgesCmd.GetCommandName(),
						CreateSketchMidPointsOnEdgesCmd.GetURI32Resource(),
						CreateSketchMidPointsOnEdgesCmd.GetURI24Resource(),
						CreateSketchMidPointsOnEdgesCmd.GetToolTip());
				}
				return sketchMidPointOnEdgeCommand;
			}
		}

		/// <summary>
		///   SketchMidPointOnEdge Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchMidPointOnEdge(System.Object sender, ExecutedRoutedEventArgs e)
		{
			CreateSketchMidPointsOnEdgesCmd command = new CreateSketchMidPointsOnEdgesCmd(SketchExecutive!);
			// Runs at once on the selected edges. When Send reports Error, a message is shown and
			// the executive's Undo reverts the change. The sketch is invalidated and repainted in
			// both outcomes.
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Mid Point Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}


		/// <summary>
		///   Insert Vertices Into Edge Command
		/// </summary>
		/// 
		public static UiCommand InsertVerticesIntoEdgeCommand
		{
			get
			{
				if (insertVerticesIntoEdgeCommand == null)
				{
					// Fixed label, icon and tooltip strings, because no sub-command supplies them
					// for this command.
					insertVerticesIntoEdgeCommand = new UiCommand("InsertVerticesIntoEdgeCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Insert",
						"avares://PowerSurfacingStudio/Resources/Sketch/insert_vertex_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/insert_vertex_32.png",
						"Split a selected line by inserting one or more vertices.");

				}
				return insertVerticesIntoEdgeCommand;
			}
		}


		/// <summary>
		/// Sketch Linear Pattern Command
		/// </summary>
		public static UiCommand SketchLinearPatternCommand
		{
			get
			{
				if (sketchLinarPatternCommand == null)
				{
					// Label, icons and tooltip come from the linear pattern sub-command's static
					// members.
					sketchLinarPatternCommand = new UiCommand("SketchLinearPatternCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchLinearPatternCmd.GetCommandName(),
						CreateSketchLinearPatternCmd.GetURI32Resource(),
						CreateSketchLinearPatternCmd.GetURI24Resource(),
						CreateSketchLinearPatternCmd.GetToolTip());
				}
				return sketchLinarPatternCommand;
			}
		}


		/// <summary>
		/// Sketch Circular Pattern Command
		/// </summary>
		public static UiCommand SketchCircularPatternCommand
		{
			get
			{
				if (sketchCircularPatternCommand == null)
				{
					sketchCircularPatternCommand = new UiCommand("SketchCircularPatternCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCircularPatternCmd.GetCommandName(),
						CreateSketchCircularPatternCmd.GetURI32Resource(),
						CreateSketchCircularPatternCmd.GetURI24Resource(),
						CreateSketchCircularPatternCmd.GetToolTip());
				}
				return sketchCircularPatternCommand;
			}
		}

		/// <summary>
		/// Sketch Curve Pattern Command
		/// </summary>
		public static UiCommand SketchCurvePatternCommand
		{
			get
			{
				if (sketchCurvePatternCommand == null)
				{
					sketchCurvePatternCommand = new UiCommand("SketchCurvePatternCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCurvePatternCmd.GetCommandName(),
						CreateSketchCurvePatternCmd.GetURI32Resource(),
						CreateSketchCurvePatternCmd.GetURI24Resource(),
						CreateSketchCurvePatternCmd.GetToolTip());
				}
				return sketchCurvePatternCommand;
			}
		}

		/// <summary>
		/// Sketch Offset Curve Command
		/// </summary>
		public static UiCommand SketchOffsetCurveCommand
		{
			get
			{
				if (sketchOffsetCurveCommand == null)
				{
					sketchOffsetCurveCommand = new UiCommand("SketchOffsetCurveCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchOffsetCurveCmd.GetCommandName(),
						CreateSketchOffsetCurveCmd.GetURI32Resource(),
						CreateSketchOffsetCurveCmd.GetURI24Resource(),
						CreateSketchOffsetCurveCmd.GetToolTip());
				}
				return sketchOffsetCurveCommand;
			}
		}

		/// <summary>
		/// Sketch Text Command
		/// </summary>
		public static UiCommand SketchTextCommand
		{
			get
			{
				if (sketchTextCommand == null)
				{
					sketchTextCommand = new UiCommand("SketchTextCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchTextCmd.GetCommandName(),
						CreateSketchTextCmd.GetURI32Resource(),
						CreateSketchTextCmd.GetURI24Resource(),
						CreateSketchTextCmd.GetToolTip());
				}
				return sketchTextCommand;
			}
		}

		/// <summary>
		///   Sketch Mirror Edges Commands
		/// </summary>
		public static UiCommand SketchMirrorEdgesCommand
		{
			get
			{
				if (sketchMirrorEdgesCommand == null)
				{
					sketchMirrorEdgesCommand = new UiCommand("SketchMirrorEdgesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchMirrorEdgesCmd.GetCommandName(),
						CreateSketchMirrorEdgesCmd.GetURI32Resource(),
						CreateSketchMirrorEdgesCmd.GetURI24Resource(),
						CreateSketchMirrorEdgesCmd.GetToolTip());
				}
				return sketchMirrorEdgesCommand;
			}
		}

		/// <summary>
		///   SketchMirrorEdges Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchMirrorEdges(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the mirror mode, in which the user picks the mirror line for the selected
			// geometry.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchMirrorEdgesCmdMode>();
		}



		/// <summary>
		/// InsertVerticesIntoEdgeCommand_Execute
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void InsertVerticesIntoEdgeCommand_Execute(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the insertion mode for the single edge that passed
			// CanInsertVerticesToThisEdge.
			SketchObject!.CommandModeManager.PushCommandMode<VPGAInsertVerticesIntoEdgeCmdMode>();
		}

		/// <summary>
		/// SketchTextCommand_Execute
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchTextCommand_Execute(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the text mode. The command needs only an edited sketch.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateTextCmdMode>();
		}

		/// <summary>
		/// Pattern and offset commands push their own modes. Their shared check has already
		/// required a selected edge, face or primitive.
		/// </summary>
		public static void SketchLinearPatternCommand_Execute(System.Object sender, ExecutedRoutedEventArgs e)
		{
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateLinearPatternCmdMode>();
		}

		public static void SketchCircularPatternCommand_Execute(System.Object sender, ExecutedRoutedEventArgs e)
		{
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateCircularPatternCmdMode>();
		}

		public static void SketchCurvePatternCommand_Execute(System.Object sender, ExecutedRoutedEventArgs e)
		{
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateCurvePatternCmdMode>();
		}

		public static void SketchOffsetCurveCommand_Execute(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the offset mode, which works on the current selection.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateOffsetCurveCmdMode>();
		}

		/// <summary>
		///   Sketch Mirror Vertices Commands
		/// </summary>
		public static UiCommand SketchMirrorVerticesCommand
		{
			get
			{
				if (sketchMirrorVerticesCommand == null)
				{
					sketchMirrorVerticesCommand = new UiCommand("SketchMirrorVerticesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchMirrorVerticesCmd.GetCommandName(),
						CreateSketchMirrorVerticesCmd.GetURI32Resource(),
						CreateSketchMirrorVerticesCmd.GetURI24Resource(),
						CreateSketchMirrorVerticesCmd.GetToolTip());
				}
				return sketchMirrorVerticesCommand;
			}
		}

		/// <summary>
		///   SketchMirrorVertices Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchMirrorVertices(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the vertex mirror mode. Its check requires at least one selected edge or
			// vertex.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchMirrorVerticesCmdMode>();
		}

		/// <summary>
		///   Sketch Colinear Constraint Command
		/// </summary>
		public static UiCommand SketchCollinearCommand
		{
			get
			{
				if (sketchColinearCommand == null)
				{
					sketchColinearCommand = new UiCommand("SketchCollinearCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateCollinearLinesConstraintCmd.GetCommandName(),
						CreateCollinearLinesConstraintCmd.GetURI32Resource(),
						CreateCollinearLinesConstraintCmd.GetURI24Resource(),
						CreateCollinearLinesConstraintCmd.GetToolTip());
				}
				return sketchColinearCommand;
			}
		}

		/// <summary>
		/// SketchCollinear Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchCollinear(System.Object sender, ExecutedRoutedEventArgs e)
		{
			CreateCollinearLinesConstraintCmd command = new CreateCollinearLinesConstraintCmd(SketchExecutive!);
			// Applies the constraint at once. On an Error result it shows a message and calls Undo
			// on the executive, so the sketch is not left with a rejected constraint.
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Value Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();

		}

		/// <summary>
		///   Sketch Twin Lines Constraint Command
		/// </summary>
		public static UiCommand SketchTwinLinesCommand
		{
			get
			{
				if (sketchTwinLinesCommand == null)
				{
					sketchTwinLinesCommand = new UiCommand("SketchTwinLinesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateTwinLinesConstraintCmd.GetCommandName(),
						CreateTwinLinesConstraintCmd.GetURI32Resource(),
						CreateTwinLinesConstraintCmd.GetURI24Resource(),
						CreateTwinLinesConstraintCmd.GetToolTip());
				}
				return sketchTwinLinesCommand;
			}
		}

		/// <summary>
		/// SketchTwinLines Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchTwinLines(System.Object sender, ExecutedRoutedEventArgs e)
		{
			CreateTwinLinesConstraintCmd command = new CreateTwinLinesConstraintCmd(SketchExecutive!);
			// Same send, report and undo sequence as collinear, applied to two or more selected
			// lines.
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Value Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   SketchMergeVertices Constraint Command
		/// </summary>
		public static UiCommand SketchMergeVerticesCommand
		{
			get
			{
				if (sketchMergeVerticesCommand == null)
				{
					sketchMergeVerticesCommand = new UiCommand("SketchMergeVerticesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						MergeSketchVerticesCmd.GetCommandName(),
						MergeSketchVerticesCmd.GetURI32Resource(),
						MergeSketchVerticesCmd.GetURI24Resource(),
						MergeSketchVerticesCmd.GetToolTip());
				}
				return sketchMergeVerticesCommand;
			}
		}

		/// <summary>
		/// SketchMergeVertices Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchMergeVertices(System.Object sender, ExecutedRoutedEventArgs e)
		{
			MergeSketchVerticesCmd command = new MergeSketchVerticesCmd(SketchExecutive!);
			// Merges the selected vertices at once. An Error result is reported and undone through
			// the executive.
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Value Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   SketchMakeConcentric Constraint Command
		/// </summary>
		public static UiCommand SketchMakeConcentricCommand
		{
			get
			{
				if (sketchMakeConcentricCommand == null)
				{
					sketchMakeConcentricCommand = new UiCommand("SketchMakeConcentricCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						MakeConcentricCmd.GetCommandName(),
						MakeConcentricCmd.GetURI32Resource().ToString(),
						MakeConcentricCmd.GetURI24Resource().ToString(),
						MakeConcentricCmd.GetToolTip());
				}
				return sketchMakeConcentricCommand;
			}
		}

		/// <summary>
		/// SketchMakeConcentric Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchMakeConcentric(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Makes the selected circles and arcs concentric. An Error result is reported and
			// undone.
			MakeConcentricCmd command = new MakeConcentricCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Value Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Extend Edges Command
		/// </summary>
		public static UiCommand SketchExtendEdgesCommand
		{
			get
			{
				if (sketchExtendEdgesCommand == null)
				{
					sketchExtendEdgesCommand = new UiCommand("SketchExtendEdgesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						ExtendEdgesCmd.GetCommandName(),
						ExtendEdgesCmd.GetURI32Resource().ToString(),
						ExtendEdgesCmd.GetURI24Resource().ToString(),
						ExtendEdgesCmd.GetToolTip());
				}
				return sketchExtendEdgesCommand;
			}
		}

		/// <summary>
		/// SketchExtendEdges Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchExtendEdges(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Extends the selected edges. An Error result is reported and then undone through the
			// executive.
			ExtendEdgesCmd command = new ExtendEdgesCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Value Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}



		public static UiCommand SketchPointCommand
		{
			get
			{
				// Label, icons and tooltip come from the point sub-command's static members.
				if (sketchPointCommand == null)
				{
					sketchPointCommand = new UiCommand("SketchPointCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchPointCmd.GetCommandName(),
						CreateSketchPointCmd.GetURI32Resource(),
						CreateSketchPointCmd.GetURI24Resource(),
						CreateSketchPointCmd.GetToolTip());
				}
				return sketchPointCommand;
			}
		}

		public static void SketchPoint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the point mode, in which each pick adds a sketch point.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchPointCmdMode>();
		}

		public static UiCommand SketchEllipseCommand
		{
			get
			{
				if (sketchEllipseCommand == null)
				{
					sketchEllipseCommand = new UiCommand("SketchEllipseCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchEllipseCmd.GetCommandName(),
						CreateSketchEllipseCmd.GetURI32Resource(),
						CreateSketchEllipseCmd.GetURI24Resource(),
						CreateSketchEllipseCmd.GetToolTip());
				}
				return sketchEllipseCommand;
			}
		}

		public static void SketchEllipse(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the ellipse mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchEllipseCmdMode>();
		}

		public static UiCommand SketchParabolaCommand
		{
			get
			{
				if (sketchParabolaCommand == null)
				{
					sketchParabolaCommand = new UiCommand("SketchParabolaCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchParabolaCmd.GetCommandName(),
						CreateSketchParabolaCmd.GetURI32Resource(),
						CreateSketchParabolaCmd.GetURI24Resource(),
						CreateSketchParabolaCmd.GetToolTip());
				}
				return sketchParabolaCommand;
			}
		}

		public static void SketchParabola(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the parabola mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchParabolaCmdMode>();
		}

		public static UiCommand SketchConicCommand
		{
			get
			{
				if (sketchConicCommand == null)
				{
					sketchConicCommand = new UiCommand("SketchConicCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchConicCmd.GetCommandName(),
						CreateSketchConicCmd.GetURI32Resource(),
						CreateSketchConicCmd.GetURI24Resource(),
						CreateSketchConicCmd.GetToolTip());
				}
				return sketchConicCommand;
			}
		}

		public static void SketchConic(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the conic mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchConicCmdMode>();
		}

		/// <summary>
		///   Sketch Length Constraint Commands
		/// </summary>
		public static UiCommand SketchLengthConstraintCommand
		{
			get
			{
				if (sketchLengthConstraintCommand == null)
				{
					sketchLengthConstraintCommand = new UiCommand("SketchLengthConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchLengthDimensionCmd.GetCommandName(),
						CreateSketchLengthDimensionCmd.GetURI32Resource(),
						CreateSketchLengthDimensionCmd.GetURI24Resource(),
						CreateSketchLengthDimensionCmd.GetToolTip());
				}
				return sketchLengthConstraintCommand;
			}
		}

		/// <summary>
		/// SketchLengthConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchLengthConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the length dimension mode. The user picks the edge or points to measure
			// there.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchLengthConstraintCmdMode>();
		}

		/// <summary>
		///   Sketch Arc Angle Constraint Commands
		/// </summary>
		public static UiCommand SketchArcAngleConstraintCommand
		{
			get
			{
				if (sketchArcAngleConstraintCommand == null)
				{
					// Fixed label, icon and tooltip strings, because no sub-command supplies them
					// for this command.
					sketchArcAngleConstraintCommand = new UiCommand("SketchArcAngleConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Arc Angle",
						"avares://PowerSurfacingStudio/Resources/Sketch/arc_angle_constraint_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/arc_angle_constraint_32.png",
						"Constrain by angle");
				}
				return sketchArcAngleConstraintCommand;
			}
		}

		/// <summary>
		/// SketchArcAngleConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchArcAngleConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the arc angle dimension mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchArcAngleDimensionCmdMode>();
		}

		/// <summary>
		///   Sketch Line Angle Constraint Commands
		/// </summary>
		public static UiCommand SketchLineAngleConstraintCommand
		{
			get
			{
				if (sketchLineAngleConstraintCommand == null)
				{
					sketchLineAngleConstraintCommand = new UiCommand("SketchLineAngleConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Line Angle",
						"avares://PowerSurfacingStudio/Resources/Sketch/angle_constraint_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/angle_constraint_32.png",
						"Constrain by angle");
				}
				return sketchLineAngleConstraintCommand;
			}
		}

		/// <summary>
		/// SketchLineAngleConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchLineAngleConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the line angle constraint mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchLineAngleConstraintCmdMode>();
		}

		/// <summary>
		///   Sketch Perpendicular Constraint Commands
		/// </summary>
		public static UiCommand SketchPerpendicularConstraintCommand
		{
			get
			{
				if (sketchPerpendicularConstraintCommand == null)
				{
					sketchPerpendicularConstraintCommand = new UiCommand("SketchPerpendicularConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchPerpendicularConstraintCmd.GetCommandName(),
						CreateSketchPerpendicularConstraintCmd.GetURI32Resource(),
						CreateSketchPerpendicularConstraintCmd.GetURI24Resource(),
						CreateSketchPerpendicularConstraintCmd.GetToolTip());
				}
				return sketchPerpendicularConstraintCommand;
			}
		}

		/// <summary>
		/// SketchPerpendicularConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchPerpendicularConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the perpendicular constraint to the two selected lines at once. When Send
			// returns Error, the message is shown and the change is undone.
			CreateSketchPerpendicularConstraintCmd command = new CreateSketchPerpendicularConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Perpendicular Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Equal Constraint Commands
		/// </summary>
		public static UiCommand SketchEqualConstraintCommand
		{
			get
			{
				if (sketchEqualConstraintCommand == null)
				{
					sketchEqualConstraintCommand = new UiCommand("SketchEqualConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchEqualConstraintCmd.GetCommandName(),
						CreateSketchEqualConstraintCmd.GetURI32Resource(),
						CreateSketchEqualConstraintCmd.GetURI24Resource(),
						CreateSketchEqualConstraintCmd.GetToolTip());
				}
				return sketchEqualConstraintCommand;
			}
		}

		/// <summary>
		/// SketchEqualConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchEqualConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the equal constraint to the selected lines, circles or arcs. An Error result
			// is reported and undone.
			CreateSketchEqualConstraintCmd command = new CreateSketchEqualConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Diameter Constraint Commands
		/// </summary>
		public static UiCommand SketchDiameterConstraintCommand
		{
			get
			{
				if (sketchDiameterConstraintCommand == null)
				{
					sketchDiameterConstraintCommand = new UiCommand("SketchDiameterConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchCircleDiameterDimensionCmd.GetCommandName(),
						CreateSketchCircleDiameterDimensionCmd.GetURI32Resource(),
						CreateSketchCircleDiameterDimensionCmd.GetURI24Resource(),
						CreateSketchCircleDiameterDimensionCmd.GetToolTip());
				}
				return sketchDiameterConstraintCommand;
			}
		}

		/// <summary>
		/// SketchDiameterConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchDiameterConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the diameter dimension mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchDiameterConstraintCmdMode>();
		}

		/// <summary>
		///   Sketch Radius Constraint Commands
		/// </summary>
		public static UiCommand SketchRadiusConstraintCommand
		{
			get
			{
				if (sketchRadiusConstraintCommand == null)
				{
					sketchRadiusConstraintCommand = new UiCommand("SketchRadiusConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchArcRadiusDimensionCmd.GetCommandName(),
						CreateSketchArcRadiusDimensionCmd.GetURI32Resource(),
						CreateSketchArcRadiusDimensionCmd.GetURI24Resource(),
						CreateSketchArcRadiusDimensionCmd.GetToolTip());
				}
				return sketchRadiusConstraintCommand;
			}
		}

		/// <summary>
		/// SketchRadiusConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchRadiusConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the radius dimension mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchRadiusConstraintCmdMode>();
		}

		/// <summary>
		///   Sketch Dimension Constraint Commands
		/// </summary>
		public static UiCommand SketchDimensionConstraintCommand
		{
			get
			{
				if (sketchDimensionConstraintCommand == null)
				{
					sketchDimensionConstraintCommand = new UiCommand("SketchDimensionConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchGenericDimensionCmd.GetCommandName(),
						CreateSketchGenericDimensionCmd.GetURI32Resource(),
						CreateSketchGenericDimensionCmd.GetURI24Resource(),
						CreateSketchGenericDimensionCmd.GetToolTip());
				}
				return sketchDimensionConstraintCommand;
			}
		}

		/// <summary>
		/// SketchDimensionConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchDimensionConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the generic dimension mode, which handles the dimension types not covered by
			// the more specific modes.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchDimensionConstraintCmdMode>();
		}

		/// <summary>
		///   Sketch Equal Value Constraint Commands
		/// </summary>
		public static UiCommand SketchEqualValueConstraintCommand
		{
			get
			{
				if (sketchEqualValueConstraintCommand == null)
				{
					sketchEqualValueConstraintCommand = new UiCommand("SketchEqualValueConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchEqualValueConstraintCmd.GetCommandName(),
						CreateSketchEqualValueConstraintCmd.GetURI32Resource(),
						CreateSketchEqualValueConstraintCmd.GetURI24Resource(),
						CreateSketchEqualValueConstraintCmd.GetToolTip());
				}
				return sketchEqualValueConstraintCommand;
			}
		}

		/// <summary>
		/// SketchEqualValueConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchEqualValueConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the equal value constraint to the selected dimensions. An Error result is
			// reported and undone.
			CreateSketchEqualValueConstraintCmd command = new CreateSketchEqualValueConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Equal Value Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Parallel Constraint Commands
		/// </summary>
		public static UiCommand SketchParallelConstraintCommand
		{
			get
			{
				if (sketchParallelConstraintCommand == null)
				{
					sketchParallelConstraintCommand = new UiCommand("SketchParallelConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchParallelConstraintCmd.GetCommandName(),
						CreateSketchParallelConstraintCmd.GetURI32Resource(),
						CreateSketchParallelConstraintCmd.GetURI24Resource(),
						CreateSketchParallelConstraintCmd.GetToolTip());
				}
				return sketchParallelConstraintCommand;
			}
		}

		/// <summary>
		/// SketchParallelConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchParallelConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the parallel constraint to two or more selected lines. An Error result is
			// reported and undone.
			CreateSketchParallelConstraintCmd command = new CreateSketchParallelConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Parallel Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Vertical Constraint Commands
		/// </summary>
		public static UiCommand SketchVerticalConstraintCommand
		{
			get
			{
				if (sketchVerticalConstraintCommand == null)
				{
					sketchVerticalConstraintCommand = new UiCommand("SketchVerticalConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchVerticalConstraintCmd.GetCommandName(),
						CreateSketchVerticalConstraintCmd.GetURI32Resource(),
						CreateSketchVerticalConstraintCmd.GetURI24Resource(),
						CreateSketchVerticalConstraintCmd.GetToolTip());
				}
				return sketchVerticalConstraintCommand;
			}
		}

		/// <summary>
		/// SketchVerticalConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchVerticalConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the vertical constraint to the selected lines or vertices. An Error result
			// is reported and undone.
			CreateSketchVerticalConstraintCmd command = new CreateSketchVerticalConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Vertical Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch unlock curve Constraint Commands
		/// </summary>
		public static UiCommand SketchUnLockCurveConstraintCommand
		{
			get
			{
				if (sketchUnLockCurveConstraintCommand == null)
				{
					// The sub-command type is written with its full namespace, so its static
					// members supply the label, icons and tooltip.
					sketchUnLockCurveConstraintCommand = new UiCommand("SketchUnLockCurveConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						Teltazo.SolidsSharp.Sketch.UnLockCurveConstraintCmd.GetCommandName(),
						Teltazo.SolidsSharp.Sketch.UnLockCurveConstraintCmd.GetURI32Resource().ToString(),
						Teltazo.SolidsSharp.Sketch.UnLockCurveConstraintCmd.GetURI24Resource().ToString(),
						Teltazo.SolidsSharp.Sketch.UnLockCurveConstraintCmd.GetToolTip());
				}
				return sketchUnLockCurveConstraintCommand;
			}
		}

		/// <summary>
		/// SketchUnLockCurveConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchUnLockCurveConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Unlocks the selected lines or circles at once. An Error result triggers the message
			// and an undo through the executive.
			Teltazo.SolidsSharp.Sketch.UnLockCurveConstraintCmd command = new Teltazo.SolidsSharp.Sketch.UnLockCurveConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Horizontal Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch lock down curve Constraint Commands
		/// </summary>
		public static UiCommand SketchLockDownCurveConstraintCommand
		{
			get
			{
				if (sketchLockDownCurveConstraintCommand == null)
				{
					sketchLockDownCurveConstraintCommand = new UiCommand("SketchLockDownCurveConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						Teltazo.SolidsSharp.Sketch.CreateSketchLockDownCurveConstraintCmd.GetCommandName(),
						Teltazo.SolidsSharp.Sketch.CreateSketchLockDownCurveConstraintCmd.GetURI32Resource().ToString(),
						Teltazo.SolidsSharp.Sketch.CreateSketchLockDownCurveConstraintCmd.GetURI24Resource().ToString(),
						Teltazo.SolidsSharp.Sketch.CreateSketchLockDownCurveConstraintCmd.GetToolTip());
				}
				return sketchLockDownCurveConstraintCommand;
			}
		}

		/// <summary>
		/// SketchLockDownCurveConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchLockDownCurveConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Locks down the selected lines or circles at once. An Error result is reported and
			// undone.
			Teltazo.SolidsSharp.Sketch.CreateSketchLockDownCurveConstraintCmd command = new Teltazo.SolidsSharp.Sketch.CreateSketchLockDownCurveConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Horizontal Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Horizontal Constraint Commands
		/// </summary>
		public static UiCommand SketchHorizontalConstraintCommand
		{
			get
			{
				if (sketchHorizontalConstraintCommand == null)
				{
					sketchHorizontalConstraintCommand = new UiCommand("SketchHorizontalConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchHorizontalConstraintCmd.GetCommandName(),
						CreateSketchHorizontalConstraintCmd.GetURI32Resource(),
						CreateSketchHorizontalConstraintCmd.GetURI24Resource(),
						CreateSketchHorizontalConstraintCmd.GetToolTip());
				}
				return sketchHorizontalConstraintCommand;
			}
		}

		/// <summary>
		/// SketchHorizontalConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchHorizontalConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the horizontal constraint to the selected lines or vertices. An Error result
			// is reported and undone.
			CreateSketchHorizontalConstraintCmd command = new CreateSketchHorizontalConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Horizontal Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Points On Edge Constraint Commands
		/// </summary>
		public static UiCommand SketchPointsOnToEdgeConstraintCommand
		{
			get
			{
				if (sketchPointsOnEdgeConstraintCommand == null)
				{
					sketchPointsOnEdgeConstraintCommand = new UiCommand("SketchPointsOnEdgeConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchPointsOnToEdgeConstraintCmd.GetCommandName(),
						CreateSketchPointsOnToEdgeConstraintCmd.GetURI32Resource(),
						CreateSketchPointsOnToEdgeConstraintCmd.GetURI24Resource(),
						CreateSketchPointsOnToEdgeConstraintCmd.GetToolTip());
				}
				return sketchPointsOnEdgeConstraintCommand;
			}
		}

		/// <summary>
		///   SketchPointOnToEdge Constraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchPointOnToEdgeConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the points-onto-edge mode for the single edge that passed the enabling check.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchPointsOntoEdgeConstraintCmdMode>();
		}


		/// <summary>
		///   Sketch Points Coincident Constraint Commands
		/// </summary>
		public static UiCommand SketchPointCoincidenceConstraintCommand
		{
			get
			{
				if (sketchPointCoincidenceConstraintCommand == null)
				{
					sketchPointCoincidenceConstraintCommand = new UiCommand("SketchPointsOnEdgeConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchPointCoincidenceConstraintCmd.GetCommandName(),
						CreateSketchPointCoincidenceConstraintCmd.GetURI32Resource(),
						CreateSketchPointCoincidenceConstraintCmd.GetURI24Resource(),
						CreateSketchPointCoincidenceConstraintCmd.GetToolTip());
				}
				return sketchPointCoincidenceConstraintCommand;
			}
		}

		/// <summary>
		///   SketchPointCoincidence Constraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchPointCoincidenceConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// The command is built from SketchObject.SketchExec. The undo on failure goes through
			// the SketchExecutive property, which is the sketch's AbsExecutive cast to
			// SketchExecutive.
			CreateSketchPointCoincidenceConstraintCmd command = new CreateSketchPointCoincidenceConstraintCmd(SketchObject!.SketchExec);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Point Coincidence Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch Tangent Constraint Commands
		/// </summary>
		public static UiCommand SketchTangentConstraintCommand
		{
			get
			{
				if (sketchTangentConstraintCommand == null)
				{
					sketchTangentConstraintCommand = new UiCommand("SketchTangentConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchTangentConstraintCmd.GetCommandName(),
						CreateSketchTangentConstraintCmd.GetURI32Resource(),
						CreateSketchTangentConstraintCmd.GetURI24Resource(),
						CreateSketchTangentConstraintCmd.GetToolTip());
				}
				return sketchTangentConstraintCommand;
			}
		}

		/// <summary>
		/// SketchTangentConstraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchTangentConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Applies the tangent constraint to the selected curves at once. An Error result is
			// reported and undone.
			CreateSketchTangentConstraintCmd command = new CreateSketchTangentConstraintCmd(SketchExecutive!);
			if (command.Send() == Teltazo.SolidsSharp.Core.GeomOperationTypes.Error)
			{
				GlobalCore.UICallback.DisplayError("Invalid Constraint - Failed to add Tangent Constraint");
				SketchExecutive!.Undo();
			}

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   Sketch MidPoint Constraint Command
		/// </summary>
		public static UiCommand SketchMidPointConstraintCommand
		{
			get
			{
				if (sketchMidPointConstraintCommand == null)
				{
					sketchMidPointConstraintCommand = new UiCommand("SketchMidPointConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchMidPointConstraintCmd.GetCommandName(),
						CreateSketchMidPointConstraintCmd.GetURI32Resource(),
						CreateSketchMidPointConstraintCmd.GetURI24Resource(),
						CreateSketchMidPointConstraintCmd.GetToolTip());
				}
				return sketchMidPointConstraintCommand;
			}
		}

		/// <summary>
		///   SketchMidPoint Constraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchMidPointConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the midpoint constraint mode for the single selected vertex. The user then
			// picks the edge in that mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchMidPointConstraintCmdMode>();
		}

		/// <summary>
		///   Sketch FixPoint Constraint Command
		/// </summary>
		public static UiCommand SketchFixPointConstraintCommand
		{
			get
			{
				if (sketchFixPointConstraintCommand == null)
				{
					sketchFixPointConstraintCommand = new UiCommand("SketchFixPointConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchFixPointConstraintCmd.GetCommandName(),
						CreateSketchFixPointConstraintCmd.GetURI32Resource(),
						CreateSketchFixPointConstraintCmd.GetURI24Resource(),
						CreateSketchFixPointConstraintCmd.GetToolTip());
				}
				return sketchFixPointConstraintCommand;
			}
		}

		/// <summary>
		///   SketchFixPoint Constraint Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchFixPointConstraint(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the fix-point mode for the single selected vertex.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchFixPointConstraintCmdMode>();
		}


		/// <summary>
		/// Sketch Horizontal Dimension Command
		/// </summary>
		public static UiCommand SketchHorizontalDimensionCommand
		{
			get
			{
				if (sketchHorizontalDimensionCommand == null)
				{
					sketchHorizontalDimensionCommand = new UiCommand("SketchHorizontalDimensionCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchHorizontalDimensionCmd.GetCommandName(),
						CreateSketchHorizontalDimensionCmd.GetURI32Resource(),
						CreateSketchHorizontalDimensionCmd.GetURI24Resource(),
						CreateSketchHorizontalDimensionCmd.GetToolTip());
				}
				return sketchHorizontalDimensionCommand;
			}
		}

		/// <summary>
		/// SketchHorizontalDimension Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchHorizontalDimension(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the horizontal dimension mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchHorizontalDimensionCmdMode>();
		}

		/// <summary>
		/// Sketch Vertical Dimension Command
		/// </summary>
		public static UiCommand SketchVerticalDimensionCommand
		{
			get
			{
				if (sketchVerticalDimensionCommand == null)
				{
					sketchVerticalDimensionCommand = new UiCommand("SketchVerticalDimensionCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						CreateSketchVerticalDimensionCmd.GetCommandName(),
						CreateSketchVerticalDimensionCmd.GetURI32Resource(),
						CreateSketchVerticalDimensionCmd.GetURI24Resource(),
						CreateSketchVerticalDimensionCmd.GetToolTip());
				}
				return sketchVerticalDimensionCommand;
			}
		}

		/// <summary>
		/// SketchVerticalDimension Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void SketchVerticalDimension(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Pushes the vertical dimension mode.
			SketchObject!.CommandModeManager.PushCommandMode<VPGACreateSketchVerticalDimensionCmdMode>();
		}

		/// <summary>
		/// Edit Sketch Constraint
		/// </summary>
		public static UiCommand EditSketchConstraintCommand
		{
			get
			{
				if (editSketchConstraintCommand == null)
				{
					// The command name string is "EditConstraintCommand", which is not the same as
					// the property name.
					editSketchConstraintCommand = new UiCommand("EditConstraintCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"EditConstraint",
						"avares://PowerSurfacingStudio/Resources/Sketch/make_vertical_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/make_vertical_32.png",
						"Edit a length or dimension");
				}
				return editSketchConstraintCommand;
			}
		}


		/// <summary>
		/// Make Construction Edge Command
		/// </summary>
		public static UiCommand MakeConstructionEdgeCommand
		{
			get
			{
				if (makeConstructionEdgeCommand == null)
				{
					makeConstructionEdgeCommand = new UiCommand("MakeConstructionEdgeCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						SketchMakeConstructionEdgesCmd.GetCommandName(),
						SketchMakeConstructionEdgesCmd.GetURI32Resource(),
						SketchMakeConstructionEdgesCmd.GetURI24Resource(),
						SketchMakeConstructionEdgesCmd.GetToolTip());
				}
				return makeConstructionEdgeCommand;
			}
		}

		/// <summary>
		/// Make Construction Edge Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void MakeConstructionEdge(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Marks the selected edges as construction edges at once, then refreshes the display.
			// The result of Send is not checked.
			SketchMakeConstructionEdgesCmd command = new SketchMakeConstructionEdgesCmd(SketchExecutive!);
			command.Send();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Make Non Construction Edge Command
		/// </summary>
		public static UiCommand MakeNonConstructionEdgeCommand
		{
			get
			{
				if (makeNonConstructionEdgeCommand == null)
				{
					makeNonConstructionEdgeCommand = new UiCommand("MakeNonConstructionEdgeCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						SketchMakeNonConstructionEdgesCmd.GetCommandName(),
						SketchMakeNonConstructionEdgesCmd.GetURI32Resource(),
						SketchMakeNonConstructionEdgesCmd.GetURI24Resource(),
						SketchMakeNonConstructionEdgesCmd.GetToolTip());
				}
				return makeNonConstructionEdgeCommand;
			}
		}

		/// <summary>
		/// Make Non Construction Edge Command
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void MakeNonConstructionEdge(System.Object sender, ExecutedRoutedEventArgs e)
		{
			// Turns the selected construction edges back into ordinary edges, then refreshes the
			// display.
			SketchMakeNonConstructionEdgesCmd command = new SketchMakeNonConstructionEdgesCmd(SketchExecutive!);
			command.Send();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();

			SketchObject!.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		/// <summary>
		///   ShowSectionEdgesCmd
		/// </summary>
		public static UiCommand ShowSectionEdgesCmd
		{
			get
			{
				if (showSectionEdgesCmd == null)
				{
					// The section toggles share the same pattern: fixed strings, and a Suppress
					// flag on the sketch that the handlers read and write.
					showSectionEdgesCmd = new UiCommand("ShowSectionEdgesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Show Section Edges",
						"avares://PowerSurfacingStudio/Resources/Sketch/section_edges_visible_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/section_edges_visible_32.png",
						"Show the Edges of a Mesh Section");
				}
				return showSectionEdgesCmd;
			}
		}

		/// <summary>
		///   ShowSectionVerticesCmd
		/// </summary>
		public static UiCommand ShowSectionVerticesCmd
		{
			get
			{
				if (showSectionVerticesCmd == null)
				{
					showSectionVerticesCmd = new UiCommand("ShowSectionVerticesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Show Section Vertices",
						"avares://PowerSurfacingStudio/Resources/Sketch/section_vertices_visible_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/section_vertices_visible_32.png",
						"Show the Vertices of a Mesh Section");
				}
				return showSectionVerticesCmd;
			}
		}

		/// <summary>
		///   Toggle fillets visible command
		/// </summary>
		public static UiCommand ShowFilletsCmd
		{
			get
			{
				if (showFilletsCmd == null)
				{
					showFilletsCmd = new UiCommand("ShowFilletsCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Show Fillets",
						"avares://PowerSurfacingStudio/Resources/Sketch/hide_fillets_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/hide_fillets_32.png",
						"Toggles Suppression of Fillets On and Off");
				}
				return showFilletsCmd;
			}
		}

		/// <summary>
		///   Toggle trimming visible command
		/// </summary>
		public static UiCommand ShowTrimmingCmd
		{
			get
			{
				if (showTrimmingCmd == null)
				{
					showTrimmingCmd = new UiCommand("ShowTrimmingCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Show Trimming",
						"avares://PowerSurfacingStudio/Resources/Sketch/hide_trimming_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/hide_trimming_32.png",
						"Toggles Suppression of Trimming Operations On and Off");
				}
				return showTrimmingCmd;
			}
		}

		/// <summary>
		///   Toggle mirrored edges visible command
		/// </summary>
		public static UiCommand ShowMirrorEdgesCmd
		{
			get
			{
				if (showMirrorEdgesCmd == null)
				{
					showMirrorEdgesCmd = new UiCommand("ShowMirroredEdgesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Show Mirrored Edges",
						"avares://PowerSurfacingStudio/Resources/Sketch/hide_mirror_edges_32.png",
						"avares://PowerSurfacingStudio/Resources/Sketch/hide_mirror_edges_32.png",
						"Toggles Suppression of Mirrored Edges On and Off");
				}
				return showMirrorEdgesCmd;
			}
		}

		private static void showFilletsCmd_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			// The checkable state is read from the control that raised the command, which is found
			// through e.Source.
			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			// Each toggle handler compares e.Command with its own command, so it acts only when
			// its own command was raised.
			if (e.Command == ShowFilletsCmd)
			{
				// Stores the control's checked state in SuppressFillets, then invalidates the
				// sketch and repaints all views so the display follows the flag.
				SketchObject!.SuppressFillets = (bool)commandParameter.IsChecked;
				SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
				Global.RepaintAllViews();
			}
		}

		private static void showSectionEdgesCmd_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowSectionEdgesCmd)
			{
				// Stores the checked state in SuppressSectionEdges and redraws.
				SketchObject!.SuppressSectionEdges = (bool)commandParameter.IsChecked;
				SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
				Global.RepaintAllViews();
			}
		}

		private static void showSectionVerticesCmd_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowSectionVerticesCmd)
			{
				// Stores the checked state in SuppressSectionVertices and redraws.
				SketchObject!.SuppressSectionVertices = (bool)commandParameter.IsChecked;
				SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
				Global.RepaintAllViews();
			}
		}

		private static void showTrimmingCmd_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowTrimmingCmd)
			{
				// Stores the checked state in SuppressTrimming and redraws.
				SketchObject!.SuppressTrimming = (bool)commandParameter.IsChecked;
				SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
				Global.RepaintAllViews();
			}
		}

		private static void showMirrorEdgesCmd_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowMirrorEdgesCmd)
			{
				// Stores the checked state in SuppressMirrors and redraws.
				SketchObject!.SuppressMirrors = (bool)commandParameter.IsChecked;
				SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
				Global.RepaintAllViews();
			}
		}

		private static void showFilletsCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			// Without an edited sketch the toggle stays disabled, and the control's checked state
			// is left untouched.
			if (SketchObject == null)
			{
				return;
			}

			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowFilletsCmd)
			{
				e.Handled = true;
				e.CanExecute = true;
				// When the source is a checkable control, SetHandled and SetIsChecked push the
				// state back to it. The control shows checked when SuppressFillets is false, so a
				// cleared flag reads as fillets shown.
				if (commandParameter != null)
				{
					CheckableCommandState.SetHandled(commandParameter);
					CheckableCommandState.SetIsChecked(commandParameter, !SketchObject.SuppressFillets);
				}
				return;
			}
		}

		private static void showSectionEdgesCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null)
			{
				return;
			}

			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowSectionEdgesCmd)
			{
				e.Handled = true;
				e.CanExecute = true;
				if (commandParameter != null)
				{
					CheckableCommandState.SetHandled(commandParameter);
					// Reports checked when SuppressSectionEdges is false.
					CheckableCommandState.SetIsChecked(commandParameter, !SketchObject.SuppressSectionEdges);
				}
				return;
			}
		}

		private static void showSectionVerticesCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null)
			{
				return;
			}

			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowSectionVerticesCmd)
			{
				e.Handled = true;
				e.CanExecute = true;
				if (commandParameter != null)
				{
					CheckableCommandState.SetHandled(commandParameter);
					// Reports checked when SuppressSectionVertices is false.
					CheckableCommandState.SetIsChecked(commandParameter, !SketchObject.SuppressSectionVertices);
				}
				return;
			}
		}

		private static void showTrimmingCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null)
			{
				return;
			}

			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowTrimmingCmd)
			{
				e.Handled = true;
				e.CanExecute = true;
				if (commandParameter != null)
				{
					CheckableCommandState.SetHandled(commandParameter);
					// Reports checked when SuppressTrimming is false.
					CheckableCommandState.SetIsChecked(commandParameter, !SketchObject.SuppressTrimming);
				}
				return;
			}
		}

		private static void showMirrorEdgesCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			if (SketchObject == null)
			{
				return;
			}

			ICheckableCommandParameter commandParameter = e.Source as ICheckableCommandParameter;
			if (e.Command == ShowMirrorEdgesCmd)
			{
				e.Handled = true;
				e.CanExecute = true;
				if (commandParameter != null)
				{
					CheckableCommandState.SetHandled(commandParameter);
					// Reports checked when SuppressMirrors is false.
					CheckableCommandState.SetIsChecked(commandParameter, !SketchObject.SuppressMirrors);
				}
				return;
			}
		}


	}
}
