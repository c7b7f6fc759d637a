/*
 * Defines the ribbon commands for sketching and wires each one to a handler that starts an
 * interactive mode on the sketch being edited. The commands cover drawing tools such as lines,
 * arcs, circles, splines and conics, and constraints such as length, angle, parallel and tangent.
 * Each command is a static RibbonCommand that its property getter builds on first read and caches
 * in a matching static field. InitializeComponent adds one CommandBinding per command to a
 * supplied collection, pairing it with an Executed handler and a CanExecute handler. The Executed
 * handlers look up the sketch through SketchObject on every call and push a generic command mode
 * type onto its CommandModeManager.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using System.Windows;
using System.Windows.Input;
using Teltazo.VPGAGraph;
using WPFCommon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASketchCmdModes;
using Teltazo.CoreSketch;
using Microsoft.Win32;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubD;
using System.Security.Policy;
using Teltazo.Cyborg.Subdivision;
using SolidsSharp;
using System.Linq;

namespace Teltazo.WPFSketch
{
    /// <summary>
    /// Every member is static, so the only state is the cached command instances in the fields
    /// below plus whatever Global.CurrentEditingObject refers to at the moment a handler runs.
    /// </summary>
    class UISketchingCommands
    {
        /// <summary>
        /// Backing fields for the command properties. Each is null until its property is first
        /// read, then keeps that one instance, because nothing in this class ever sets a field back
        /// to null.
        /// </summary>
        static RibbonCommand sketchFilletCommand;
        static RibbonCommand sketchEdgesCommand;
        /// <summary>
        /// Cache for MoreSketchingCommandsGroup. Unlike the other commands, this one is bound with
        /// no Executed handler.
        /// </summary>
        static RibbonCommand moreSketchCommandsGroup;
        static RibbonCommand sketchCenterRectangleCommand;
        static RibbonCommand sketchCornerRectangleCommand;
        static RibbonCommand sketchCenterPointCircleCommand;
        static RibbonCommand sketchPeriCircleCommand;
        static RibbonCommand sketchCenterPointArcCommand;
        static RibbonCommand sketchThreePointArcCommand;
        static RibbonCommand sketchStraightSlotCommand;
        static RibbonCommand sketchPolygonCommand;
        static RibbonCommand sketchPolyLineCommand;
        /// <summary>
        /// The line and construction-line commands are separate fields, so each gets its own
        /// instance and binding even though both draw a segment between two endpoints.
        /// </summary>
        static RibbonCommand sketchLineCommand;
        static RibbonCommand sketchConstructionLineCommand;
        static RibbonCommand sketchControlNurbsCommand;
        static RibbonCommand sketchInterpolatingNurbsCommand;
        static RibbonCommand sketchPointCommand;
        static RibbonCommand sketchEllipseCommand;
        static RibbonCommand sketchParabolaCommand;
        static RibbonCommand sketchConicCommand;
        /// <summary>
        /// Fields from here down back the constraint commands. The last field backs the command
        /// that edits an existing constraint rather than creating one.
        /// </summary>
        static RibbonCommand sketchLengthConstraintCommand;
        static RibbonCommand sketchAngleConstraintCommand;
        static RibbonCommand sketchPerpendicularConstraintCommand;
        static RibbonCommand sketchEqualConstraintCommand;
        static RibbonCommand sketchDimensionConstraintCommand;
        static RibbonCommand sketchEqualValueConstraintCommand;
        static RibbonCommand sketchParallelConstraintCommand;
        static RibbonCommand sketchVerticalConstraintCommand;
        static RibbonCommand sketchHorizontalConstraintCommand;
        static RibbonCommand sketchPointOnConstraintCommand;
        static RibbonCommand sketchTangentConstraintCommand;
        static RibbonCommand sketchMidPointConstraintCommand;
        static RibbonCommand sketchFixPointConstraintCommand;
        static RibbonCommand sketchHorizontalOffsetConstraintCommand;
        static RibbonCommand sketchVerticalOffsetConstraintCommand;
        static RibbonCommand editSketchConstraintCommand;

        /// <summary>
        /// Returns the sketch under edit, or null when nothing is being edited or the edited object
        /// is not a VPGASketchObject, because the as cast yields null instead of throwing. The
        /// value is not cached. Each read goes back to Global.CurrentEditingObject, so a handler
        /// sees whichever object is being edited at the moment it runs, not the one current when
        /// the commands were created.
        /// </summary>
        public static VPGASketchObject SketchObject
        {
            get
            {
                VPGASketchObject sketchObject = Global.CurrentEditingObject as VPGASketchObject;
                return sketchObject;
            }
        }

        /// <summary>
        /// Returns the sketch's AbsExecutive when it is a SketchExecutive, and null when there is
        /// no sketch or the executive is of another type. Each read repeats the SketchObject
        /// lookup. The CanExecute handlers read this property several times in one query, so each
        /// read re-resolves the executive rather than reusing a captured value.
        /// </summary>
        static SketchExecutive? SketchExecutive
        {
            get
            {
                if (SketchObject == null) return null;
                SketchExecutive? sketchExec = SketchObject.AbsExecutive as SketchExecutive;
                return sketchExec;
            }
        }


        /// <summary>
        /// Must run before the commands respond to the UI: the bindings added to the given
        /// collection route each command's Executed and CanExecute events to the handlers below.
        /// Reading each command property here also creates that command if it does not exist yet.
        /// All entries use CanExecuteAlways except the fillet command, which uses the
        /// vertex-selection check. The group entry passes null for its Executed handler and so only
        /// reports itself as enabled. Each call adds a fresh set of bindings to the collection it
        /// is given.
        /// </summary>
        public static void InitializeComponent(CommandBindingCollection commandBindings)
        {
            //General Sketching
            commandBindings.Add(new CommandBinding(SketchFilletCommand, SketchFillet, CanExecuteSketchVertexCommand));
            commandBindings.Add(new CommandBinding(SketchEdgesCommand, NewSketchEdges, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(MoreSketchingCommandsGroup, null, CanExecuteAlways));

            //NewSketch Commands
            commandBindings.Add(new CommandBinding(SketchCenterRectangleCommand, SketchCenterRectangle, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchCornerRectangleCommand, SketchCornerRectangle, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchCenterPointCircleCommand, SketchCenterPointCircle, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchPeriCircleCommand, SketchPerimeterCircle, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchCenterPointArcCommand, SketchCenterPointArc, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchThreePointArcCommand, SketchThreePointArc, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchStraightSlotCommand, SketchStraightSlot, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchPolygonCommand, SketchPolygon, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchPolyLineCommand, SketchPolyLine, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchLineCommand, SketchLine, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchConstructionLineCommand, SketchConstructionLine, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchControlNurbsCommand, SketchControlNurbs, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchInterpolatingNurbsCommand, SketchInterpolatingNurbs, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchPointCommand, SketchPoint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchEllipseCommand, SketchEllipse, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchParabolaCommand, SketchParabola, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchConicCommand, SketchConic, CanExecuteAlways));

            // Sketch Constraints
            commandBindings.Add(new CommandBinding(SketchLengthConstraintCommand, SketchLengthConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchEqualConstraintCommand, SketchEqualConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchDimensionConstraintCommand, SketchDimensionConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchEqualValueConstraintCommand, SketchEqualValueConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchPerpendicularConstraintCommand, SketchPerpendicularConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchParallelConstraintCommand, SketchParallelConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchAngleConstraintCommand, SketchAngleConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchVerticalConstraintCommand, SketchVerticalConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchHorizontalConstraintCommand, SketchHorizontalConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchPointOnConstraintCommand, SketchPointOnConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchTangentConstraintCommand, SketchTangentConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchMidPointConstraintCommand, SketchMidPointConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchFixPointConstraintCommand, SketchFixPointConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchHorizontalOffsetConstraintCommand, SketchHorizontalOffsetConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(SketchVerticalOffsetConstraintCommand, SketchVerticalOffsetConstraint, CanExecuteAlways));
            commandBindings.Add(new CommandBinding(EditSketchConstraintCommand, EditSketchConstraint, CanExecuteAlways));
        }
        #region Sketching

        /// <summary>
        /// Enables a command only while a sketch is being edited. It first sets the event to
        /// unhandled and disabled. When SketchObject is null it returns with those values, so the
        /// query stays open for other bindings further up the element tree. Otherwise it marks the
        /// query handled and enabled, which stops the routing at this binding.
        /// </summary>
        public static void CanExecuteSketchCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SketchObject == null) return;
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enables the command unconditionally and marks the query handled, so no outer binding is
        /// consulted. Most commands in InitializeComponent use this handler, so their buttons stay
        /// enabled even when no sketch is being edited.
        /// </summary>
        public static void CanExecuteAlways(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enables a command only when the sketch executive's current selection is a
        /// SketchEdgeSelection with at least one item. The defaults set first, unhandled and
        /// disabled, are what every failing step returns with. The failing cases are: no sketch, no
        /// executive, no selection at all, a selection of another type (the as cast gives null), or
        /// an edge selection whose count is zero. For example, with two vertices selected the cast
        /// fails, so the command stays disabled and the query keeps routing.
        /// </summary>
        public static void CanExecuteSketchEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SketchObject == null) return;
            if (SketchExecutive == null) return;
            if (!SketchExecutive.HasAnySelection) return;
            var sglSel = SketchExecutive.CurrentSelection as SketchEdgeSelection;
            if (sglSel != null && sglSel.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }


        /// <summary>
        /// Runs the same chain of checks as the edge version but requires a SketchVertexSelection.
        /// InitializeComponent uses it for the fillet command, so fillet is enabled only when one
        /// or more sketch vertices are selected. An edge selection fails the cast, and a vertex
        /// selection with a count of zero fails the count test; both leave the command disabled and
        /// the event unhandled.
        /// </summary>
        public static void CanExecuteSketchVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SketchObject == null) return;
            if (SketchExecutive == null) return;
            if (!SketchExecutive.HasAnySelection) return;
            var sglSel = SketchExecutive.CurrentSelection as SketchVertexSelection;
            if (sglSel != null && sglSel.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Builds the fillet command on the first read with ??= and returns the same instance on
        /// every later read. This matters because a CommandBinding matches its command by
        /// reference, so the ribbon control and the binding must hold the same object. The
        /// arguments are a command name, the owner type, a label, two image pack URIs (here the
        /// same bevel icon for both) and a final description string, which is empty for this
        /// command.
        /// </summary>
        public static RibbonCommand SketchFilletCommand
        {
            get
            {
                sketchFilletCommand ??= new RibbonCommand("SketchFilletCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Sketch Fillet",
                              "pack://application:,,,/Cyborg3D;component/Resources/bevel_24.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/bevel_24.png",
                              "");

                return sketchFilletCommand;
            }
        }

        /// <summary>
        /// Returns without effect when no sketch is being edited. Otherwise it pushes
        /// VPGASketchFilletCmdMode onto the sketch's command mode manager, which is how the fillet
        /// tool starts. The type argument alone selects the mode, so switching tools means changing
        /// only that generic parameter.
        /// </summary>
        public static void SketchFillet(object sender, ExecutedRoutedEventArgs e)
        {
            if (SketchObject == null) return;
            SketchObject.CommandModeManager.PushCommandMode<VPGASketchFilletCmdMode>();
        }



        /// <summary>
        /// Cached like the other commands. Its label and icon match those of SketchLineCommand, but
        /// it is a separate instance created under a different name, so the two are bound and
        /// routed independently.
        /// </summary>
        public static RibbonCommand SketchEdgesCommand
        {
            get
            {
                sketchEdgesCommand ??= new RibbonCommand("NewSketchCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Line",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_line_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_line_32.png",
                              "Create a poly selection");

                return sketchEdgesCommand;
            }
        }

        public static void NewSketchEdges(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Built once and cached like the other commands. InitializeComponent binds it with a null
        /// Executed handler and CanExecuteAlways, so the binding only keeps it enabled and gives it
        /// no action of its own. Its icon is the same pack URI that the interpolating spline
        /// command uses.
        /// </summary>
        public static RibbonCommand MoreSketchingCommandsGroup
        {
            get
            {
                moreSketchCommandsGroup ??= new RibbonCommand("MoreSketchingCommandsGroup",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "More Curves",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_spline_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_spline_32.png",
                              "Additional sketching tools");
                return moreSketchCommandsGroup;
            }
        }

        /// <summary>
        /// The first argument is SketchRectangleCommand rather than this property's own name. The
        /// label and description identify it as the rectangle drawn from a center point and a
        /// corner.
        /// </summary>
        public static RibbonCommand SketchCenterRectangleCommand
        {
            get
            {
                sketchCenterRectangleCommand ??= new RibbonCommand("SketchRectangleCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Rectangle",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_center_rectangle.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_center_rectangle.png",
                              "Create a Rectangle with a Center Point and a Corner");
                return sketchCenterRectangleCommand;
            }
        }
        /// <summary>
        /// Pushes the center-point rectangle mode. Unlike SketchFillet, it reads SketchObject
        /// without a null check, and its binding uses CanExecuteAlways, so it expects a sketch to
        /// be under edit whenever the command runs.
        /// </summary>
        public static void SketchCenterRectangle(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchCenterPointRectangleCmdMode>();
        }

        /// <summary>
        /// Corner rectangle variant, built under its own name and icon. The two rectangle commands
        /// share nothing but the owner type, so each can be placed or bound separately.
        /// </summary>
        public static RibbonCommand SketchCornerRectangleCommand
        {
            get
            {
                sketchCornerRectangleCommand ??= new RibbonCommand("SketchCornerRectangleCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Corner Rectangle",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_rectangle_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_rectangle_32.png",
                              "Create a Rectangle from Two Corners");
                return sketchCornerRectangleCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchCornerRectangleCmdMode on the current sketch. Like the center
        /// version, it expects a sketch to be under edit.
        /// </summary>
        public static void SketchCornerRectangle(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchCornerRectangleCmdMode>();
        }

        /// <summary>
        /// Created under the name SketchCircleCommand. Its label is the plain "Circle", which
        /// distinguishes it from the three-point circle command below.
        /// </summary>
        public static RibbonCommand SketchCenterPointCircleCommand
        {
            get
            {
                sketchCenterPointCircleCommand ??= new RibbonCommand("SketchCircleCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Circle",
                              "pack://application:,,,/Cyborg3D;component/Resources/centerpoint_circle_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/centerpoint_circle_32.png",
                              "Create a Circle with the center point and a radial point");
                return sketchCenterPointCircleCommand;
            }
        }
        /// <summary>
        /// Pushes VPGACreateSketchCircleCmdMode, the center-point circle mode, onto the current
        /// sketch's mode manager.
        /// </summary>
        public static void SketchCenterPointCircle(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchCircleCmdMode>();
        }

        /// <summary>
        /// Three-point circle command. The cached field is named sketchPeriCircleCommand, while the
        /// name string says Perimeter, so searches by either spelling find only part of the uses.
        /// </summary>
        public static RibbonCommand SketchPeriCircleCommand
        {
            get
            {
                sketchPeriCircleCommand ??= new RibbonCommand("SketchPerimeterCircleCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Three Point Circle",
                              "pack://application:,,,/Cyborg3D;component/Resources/perimeter_circle_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/perimeter_circle_32.png",
                              "Create a Circle with three points along the perimeter");
                return sketchPeriCircleCommand;
            }
        }
        /// <summary>
        /// Starts the perimeter circle mode. The handler name SketchPerimeterCircle differs from
        /// the property name SketchPeriCircleCommand; InitializeComponent pairs the two explicitly.
        /// </summary>
        public static void SketchPerimeterCircle(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchPerimeterCircleCmdMode>();
        }

        /// <summary>
        /// Center-point arc command. Its description calls for a center point and two endpoints, in
        /// contrast to the three-point arc's two endpoints and a midpoint.
        /// </summary>
        public static RibbonCommand SketchCenterPointArcCommand
        {
            get
            {
                sketchCenterPointArcCommand ??= new RibbonCommand("SketchCenterPointArcCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Center Point Arc",
                              "pack://application:,,,/Cyborg3D;component/Resources/centerpoint_arc_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/centerpoint_arc_32.png",
                              "Create an Arc with a center point and two endpoints");
                return sketchCenterPointArcCommand;
            }
        }
        /// <summary>
        /// Pushes VPGACreateSketchCenterpointArcCmdMode. The type name writes "Centerpoint" with a
        /// lowercase p, unlike the property name.
        /// </summary>
        public static void SketchCenterPointArc(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchCenterpointArcCmdMode>();
        }

        /// <summary>
        /// Three-point arc command, cached in its own field and bound to its own handler in
        /// InitializeComponent.
        /// </summary>
        public static RibbonCommand SketchThreePointArcCommand
        {
            get
            {
                sketchThreePointArcCommand ??= new RibbonCommand("SketchCenterPointArcCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Three Point Arc",
                              "pack://application:,,,/Cyborg3D;component/Resources/three_point_arc_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/three_point_arc_32.png",
                              "Create an Arc with two endpoints and a midpoint");
                return sketchThreePointArcCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchThreePointArcCmdMode on the sketch returned by SketchObject at
        /// the time of the call.
        /// </summary>
        public static void SketchThreePointArc(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchThreePointArcCmdMode>();
        }

        /// <summary>
        /// Straight slot command. It uses its own icon, and the label matches its description.
        /// </summary>
        public static RibbonCommand SketchStraightSlotCommand
        {
            get
            {
                sketchStraightSlotCommand ??= new RibbonCommand("SketchStraightSlotCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Straight Slot",
                              "pack://application:,,,/Cyborg3D;component/Resources/straight_slot_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/straight_slot_32.png",
                              "Create a Straight Slot");
                return sketchStraightSlotCommand;
            }
        }
        /// <summary>
        /// Pushes the straight slot mode onto the current sketch's command mode manager.
        /// </summary>
        public static void SketchStraightSlot(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchStraightSlotCmdMode>();
        }

        /// <summary>
        /// Polygon command labelled "N-sided Polygon". Nothing here sets the side count; the
        /// command carries only its label, icon and description.
        /// </summary>
        public static RibbonCommand SketchPolygonCommand
        {
            get
            {
                sketchPolygonCommand ??= new RibbonCommand("SketchPolygonCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "N-sided Polygon",
                              "pack://application:,,,/Cyborg3D;component/Resources/hexagon_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/hexagon_32.png",
                              "Create an N-sided Polygon");
                return sketchPolygonCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchPolygonCmdMode. As with the other creation handlers, it expects a
        /// sketch to be under edit.
        /// </summary>
        public static void SketchPolygon(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchPolygonCmdMode>();
        }

        /// <summary>
        /// Polyline command, described as a multi-segmented line, as opposed to the two-endpoint
        /// line below.
        /// </summary>
        public static RibbonCommand SketchPolyLineCommand
        {
            get
            {
                sketchPolyLineCommand ??= new RibbonCommand("SketchPolyLineCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "PolyLine",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_polyline_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_polyline_32.png",
                              "Create a multi-segmented line");
                return sketchPolyLineCommand;
            }
        }
        /// <summary>
        /// Pushes the polyline mode. The mode type is the only difference from the single-line
        /// handler.
        /// </summary>
        public static void SketchPolyLine(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchPolyLineCmdMode>();
        }

        /// <summary>
        /// Single line command. It shares its label and icon with SketchEdgesCommand but has its
        /// own name and its own cached instance.
        /// </summary>
        public static RibbonCommand SketchLineCommand
        {
            get
            {
                sketchLineCommand ??= new RibbonCommand("SketchLineCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Line",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_line_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_line_32.png",
                              "Create a Line with two endpoints");
                return sketchLineCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchLineCmdMode on the current sketch.
        /// </summary>
        public static void SketchLine(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchLineCmdMode>();
        }

        /// <summary>
        /// Construction line command, with an icon and name distinct from the plain line command.
        /// </summary>
        public static RibbonCommand SketchConstructionLineCommand
        {
            get
            {
                sketchConstructionLineCommand ??= new RibbonCommand("SketchConstructionLineCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Construction Line",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_construction_line_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/draw_construction_line_32.png",
                              "Create a Construction Line with two endpoints");
                return sketchConstructionLineCommand;
            }
        }
        /// <summary>
        /// Pushes the construction line mode. Choosing between a plain line and a construction line
        /// comes down only to the mode type pushed.
        /// </summary>
        public static void SketchConstructionLine(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchConstructionLineCmdMode>();
        }

        /// <summary>
        /// Control-point spline command, labelled "Style Spline". The NURBS name refers to the
        /// spline kind its description mentions.
        /// </summary>
        public static RibbonCommand SketchControlNurbsCommand
        {
            get
            {
                sketchControlNurbsCommand ??= new RibbonCommand("SketchControlNurbsCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Style Spline",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_style_spline_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_style_spline_32.png",
                              "Create a Spline curve with control points");
                return sketchControlNurbsCommand;
            }
        }
        /// <summary>
        /// Pushes VPGACreateSketchControlNurbsCmdMode, the mode built around control points.
        /// </summary>
        public static void SketchControlNurbs(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchControlNurbsCmdMode>();
        }

        /// <summary>
        /// Interpolating spline command. Its icon is the same pack URI as that of
        /// MoreSketchingCommandsGroup.
        /// </summary>
        public static RibbonCommand SketchInterpolatingNurbsCommand
        {
            get
            {
                sketchInterpolatingNurbsCommand ??= new RibbonCommand("SketchInterpolatingNurbsCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Interpolating Spline",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_spline_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_spline_32.png",
                              "Create an Interpolating Spline curve with points");
                return sketchInterpolatingNurbsCommand;
            }
        }
        /// <summary>
        /// Pushes VPGACreateSketchInterpolatingNurbsCmdMode, the mode whose curve passes through
        /// the entered points, as its description states.
        /// </summary>
        public static void SketchInterpolatingNurbs(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchInterpolatingNurbsCmdMode>();
        }

        /// <summary>
        /// Point command. It is bound with CanExecuteAlways like the other creation tools, so the
        /// button does not depend on any selection.
        /// </summary>
        public static RibbonCommand SketchPointCommand
        {
            get
            {
                sketchPointCommand ??= new RibbonCommand("SketchPointCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Point",
                              "pack://application:,,,/Cyborg3D;component/Resources/point_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/point_32.png",
                              "Create a point");
                return sketchPointCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchPointCmdMode on the current sketch.
        /// </summary>
        public static void SketchPoint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchPointCmdMode>();
        }

        /// <summary>
        /// Ellipse command. Like the parabola and conic commands after it, it has only a short
        /// description.
        /// </summary>
        public static RibbonCommand SketchEllipseCommand
        {
            get
            {
                sketchEllipseCommand ??= new RibbonCommand("SketchEllipseCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Ellipse",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_ellipse_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_ellipse_32.png",
                              "Create an ellipse");
                return sketchEllipseCommand;
            }
        }
        /// <summary>
        /// Pushes the ellipse creation mode onto the current sketch's command mode manager.
        /// </summary>
        public static void SketchEllipse(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchEllipseCmdMode>();
        }

        /// <summary>
        /// Parabola command, built lazily like the rest and cached in sketchParabolaCommand.
        /// </summary>
        public static RibbonCommand SketchParabolaCommand
        {
            get
            {
                sketchParabolaCommand ??= new RibbonCommand("SketchParabolaCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Parabola",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_parabola_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_parabola_32.png",
                              "Create a parabola");
                return sketchParabolaCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchParabolaCmdMode.
        /// </summary>
        public static void SketchParabola(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchParabolaCmdMode>();
        }

        /// <summary>
        /// Conic command, the last of the creation tools in this file. The properties after it
        /// build constraint commands.
        /// </summary>
        public static RibbonCommand SketchConicCommand
        {
            get
            {
                sketchConicCommand ??= new RibbonCommand("SketchConicCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Conic",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_conic_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/create_conic_32.png",
                              "Create a conic");
                return sketchConicCommand;
            }
        }
        /// <summary>
        /// Pushes VPGACreateSketchConicCmdMode onto the current sketch.
        /// </summary>
        public static void SketchConic(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchConicCmdMode>();
        }

        /// <summary>
        /// Length constraint command. Its icon, length_32.png, is also used by the dimension
        /// constraint command.
        /// </summary>
        public static RibbonCommand SketchLengthConstraintCommand
        {
            get
            {
                sketchLengthConstraintCommand ??= new RibbonCommand("SketchLengthConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Length",
                              "pack://application:,,,/Cyborg3D;component/Resources/length_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/length_32.png",
                              "Constrain by length");
                return sketchLengthConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the length constraint mode. Constraint handlers follow the same pattern as the
        /// creation handlers, so the pushed mode decides what gets picked and what constraint
        /// results.
        /// </summary>
        public static void SketchLengthConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchLengthConstraintCmdMode>();
        }

        /// <summary>
        /// Angle constraint command with its own icon.
        /// </summary>
        public static RibbonCommand SketchAngleConstraintCommand
        {
            get
            {
                sketchAngleConstraintCommand ??= new RibbonCommand("SketchAngleConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Angle",
                              "pack://application:,,,/Cyborg3D;component/Resources/angle_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/angle_32.png",
                              "Constrain by angle");
                return sketchAngleConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchAngleConstraintCmdMode.
        /// </summary>
        public static void SketchAngleConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchAngleConstraintCmdMode>();
        }


        /// <summary>
        /// Perpendicular constraint command. Like all constraint commands here, it is enabled
        /// through CanExecuteAlways, not through a selection check.
        /// </summary>
        public static RibbonCommand SketchPerpendicularConstraintCommand
        {
            get
            {
                sketchPerpendicularConstraintCommand ??= new RibbonCommand("SketchPerpendicularConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Perpendicular",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_perpendicular_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_perpendicular_32.png",
                              "Make Perpendicular");
                return sketchPerpendicularConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the perpendicular constraint mode onto the current sketch's mode manager.
        /// </summary>
        public static void SketchPerpendicularConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchPerpendicularConstraintCmdMode>();
        }

        /// <summary>
        /// Equal constraint command. Its icon is shared with the equal value command.
        /// </summary>
        public static RibbonCommand SketchEqualConstraintCommand
        {
            get
            {
                sketchEqualConstraintCommand ??= new RibbonCommand("SketchEqualConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Equal",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_equal_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_equal_32.png",
                              "Make Equal");
                return sketchEqualConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchEqualConstraintCmdMode.
        /// </summary>
        public static void SketchEqualConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchEqualConstraintCmdMode>();
        }

        /// <summary>
        /// Dimension constraint command. Its description covers a circle or arc diameter, a line
        /// length, or a distance between two entities, and it reuses the length icon.
        /// </summary>
        public static RibbonCommand SketchDimensionConstraintCommand
        {
            get
            {
                sketchDimensionConstraintCommand ??= new RibbonCommand("SketchDimensionConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Dimension",
                              "pack://application:,,,/Cyborg3D;component/Resources/length_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/length_32.png",
                              "Constrain the dimensions of the entity - Diameter of a circle/arc, length of a line, or distance between two things");
                return sketchDimensionConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the dimension constraint mode, which its description says covers diameter, length
        /// and distance in one command.
        /// </summary>
        public static void SketchDimensionConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchDimensionConstraintCmdMode>();
        }

        /// <summary>
        /// Equal value constraint command. Its description speaks of making two angles equal, which
        /// sets it apart from the plain equal command with the same icon.
        /// </summary>
        public static RibbonCommand SketchEqualValueConstraintCommand
        {
            get
            {
                sketchEqualValueConstraintCommand ??= new RibbonCommand("SketchEqualValueConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Equal Value",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_equal_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_equal_32.png",
                              "Make two angles equal");
                return sketchEqualValueConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchEqualValueConstraintCmdMode.
        /// </summary>
        public static void SketchEqualValueConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchEqualValueConstraintCmdMode>();
        }

        /// <summary>
        /// Parallel constraint command with its own icon.
        /// </summary>
        public static RibbonCommand SketchParallelConstraintCommand
        {
            get
            {
                sketchParallelConstraintCommand ??= new RibbonCommand("SketchParallelConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Parallel",
                              "pack://application:,,,/Cyborg3D;component/Resources/parallel_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/parallel_32.png",
                              "Make Parallel");
                return sketchParallelConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the parallel constraint mode onto the current sketch.
        /// </summary>
        public static void SketchParallelConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchParallelConstraintCmdMode>();
        }

        /// <summary>
        /// Vertical constraint command. Its icon, make_vertical_32.png, is also used by the
        /// vertical offset and edit constraint commands.
        /// </summary>
        public static RibbonCommand SketchVerticalConstraintCommand
        {
            get
            {
                sketchVerticalConstraintCommand ??= new RibbonCommand("SketchVerticalConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Vertical",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_vertical_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_vertical_32.png",
                              "Make Vertical");
                return sketchVerticalConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchVerticalConstraintCmdMode.
        /// </summary>
        public static void SketchVerticalConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchVerticalConstraintCmdMode>();
        }

        /// <summary>
        /// Horizontal constraint command. Its icon is shared with the horizontal offset command.
        /// </summary>
        public static RibbonCommand SketchHorizontalConstraintCommand
        {
            get
            {
                sketchHorizontalConstraintCommand ??= new RibbonCommand("SketchHorizontalConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Horizontal",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_horizontal_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_horizontal_32.png",
                              "Make Horizontal");
                return sketchHorizontalConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the horizontal constraint mode.
        /// </summary>
        public static void SketchHorizontalConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchHorizontalConstraintCmdMode>();
        }

        /// <summary>
        /// Point-on constraint command. Its description covers a point lying on a line or
        /// coinciding with another point.
        /// </summary>
        public static RibbonCommand SketchPointOnConstraintCommand
        {
            get
            {
                sketchPointOnConstraintCommand ??= new RibbonCommand("SketchPointOnConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "PointOn",
                              "pack://application:,,,/Cyborg3D;component/Resources/coincident_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/coincident_32.png",
                              "Make Point coincident with a Line or Point");
                return sketchPointOnConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchPointOnConstraintCmdMode.
        /// </summary>
        public static void SketchPointOnConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchPointOnConstraintCmdMode>();
        }

        /// <summary>
        /// Tangent constraint command with its own icon.
        /// </summary>
        public static RibbonCommand SketchTangentConstraintCommand
        {
            get
            {
                sketchTangentConstraintCommand ??= new RibbonCommand("SketchTangentConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "Tangent",
                              "pack://application:,,,/Cyborg3D;component/Resources/tangent_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/tangent_32.png",
                              "Make Tangent");
                return sketchTangentConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the tangent constraint mode onto the current sketch.
        /// </summary>
        public static void SketchTangentConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchTangentConstraintCmdMode>();
        }

        /// <summary>
        /// Midpoint constraint command. Its description sets a point as the midpoint of a line.
        /// </summary>
        public static RibbonCommand SketchMidPointConstraintCommand
        {
            get
            {
                sketchMidPointConstraintCommand ??= new RibbonCommand("SketchMidPointConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "MidPoint",
                              "pack://application:,,,/Cyborg3D;component/Resources/midpoint_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/midpoint_32.png",
                              "Set a Point as the MidPoint of a Line");
                return sketchMidPointConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchMidPointConstraintCmdMode.
        /// </summary>
        public static void SketchMidPointConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchMidPointConstraintCmdMode>();
        }

        /// <summary>
        /// Fix point constraint command, described as fixing a point in space.
        /// </summary>
        public static RibbonCommand SketchFixPointConstraintCommand
        {
            get
            {
                sketchFixPointConstraintCommand ??= new RibbonCommand("SketchFixPointConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "FixPoint",
                              "pack://application:,,,/Cyborg3D;component/Resources/fix_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/fix_32.png",
                              "Fix a point in space");
                return sketchFixPointConstraintCommand;
            }
        }
        
        /// <summary>
        /// Pushes the fix point constraint mode.
        /// </summary>
        public static void SketchFixPointConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchFixPointConstraintCmdMode>();
        }

        /// <summary>
        /// Horizontal offset constraint command. Its description applies it to two points, which
        /// distinguishes it from the plain horizontal constraint that shares its icon.
        /// </summary>
        public static RibbonCommand SketchHorizontalOffsetConstraintCommand
        {
            get
            {
                sketchHorizontalOffsetConstraintCommand ??= new RibbonCommand("SketchHorizontalOffsetConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "HorizontalOffset",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_horizontal_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_horizontal_32.png",
                              "Set horizontal offset of two points");
                return sketchHorizontalOffsetConstraintCommand;
            }
        }
        /// <summary>
        /// Starts VPGACreateSketchHorizontalOffsetConstraintCmdMode.
        /// </summary>
        public static void SketchHorizontalOffsetConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchHorizontalOffsetConstraintCmdMode>();
        }

        /// <summary>
        /// Vertical offset constraint command, the vertical counterpart of the horizontal offset
        /// command, also defined for two points.
        /// </summary>
        public static RibbonCommand SketchVerticalOffsetConstraintCommand
        {
            get
            {
                sketchVerticalOffsetConstraintCommand ??= new RibbonCommand("SketchVerticalOffsetConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "VerticalOffset",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_vertical_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_vertical_32.png",
                              "Set Vertical offset of two points");
                return sketchVerticalOffsetConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes the vertical offset constraint mode onto the current sketch.
        /// </summary>
        public static void SketchVerticalOffsetConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGACreateSketchVerticalOffsetConstraintCmdMode>();
        }

        /// <summary>
        /// Command for editing an existing length or dimension. It is created under the name
        /// EditConstraintCommand, which differs from the property name, and it uses the vertical
        /// constraint icon.
        /// </summary>
        public static RibbonCommand EditSketchConstraintCommand
        {
            get
            {
                editSketchConstraintCommand ??= new RibbonCommand("EditConstraintCommand",
                    typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                              "EditConstraint",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_vertical_32.png",
                              "pack://application:,,,/Cyborg3D;component/Resources/make_vertical_32.png",
                              "Edit a length or dimension");
                return editSketchConstraintCommand;
            }
        }
        /// <summary>
        /// Pushes VPGAEditSketchConstraintCmdMode. Unlike the handlers above, it pushes a mode that
        /// edits a constraint instead of creating one. Like them, it reads SketchObject without a
        /// null check, so it expects a sketch to be under edit.
        /// </summary>
        public static void EditSketchConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            SketchObject.CommandModeManager.PushCommandMode<VPGAEditSketchConstraintCmdMode>();
        }



        #endregion
    }
}
