/*
 * Ties the sketching feature into the component framework. The constructor attaches a
 * UIComponentSketch to this component's UIComponents. The CreateCommandModes override hands a
 * fresh instance of each sketch command mode to RegisterCommandMode. The modes fall into three
 * sets: shape-creation modes, constraint-creation modes and one constraint-editing mode. The
 * ribbon buttons and the command-to-group mapping that drive them live in UIComponentSketch.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.CoreSketch;

namespace Teltazo.WPFSketch
{
    public class ComponentSketch : AbstractComponent
    {
        /// <summary>
        /// The UI part is added at construction, so it is already in UIComponents once the
        /// component exists.
        /// </summary>
        public ComponentSketch()
        {
            //  UIComponent Section
            this.UIComponents.Add(new UIComponentSketch());
        }

        /// <summary>
        /// Every mode is created anew here, and the order of the calls is the order in which the
        /// modes reach RegisterCommandMode.
        /// </summary>
        public override void CreateCommandModes()
        {
            // Geometry creation modes: circles, rectangles, fillet, arcs, slot, polygon, lines,
            // NURBS curves, point, ellipse, parabola and conic.
            RegisterCommandMode(new VPGACreateSketchCircleCmdMode());
            RegisterCommandMode(new VPGACreateSketchPerimeterCircleCmdMode());
            RegisterCommandMode(new VPGACreateSketchCenterPointRectangleCmdMode());
            RegisterCommandMode(new VPGACreateSketchCornerRectangleCmdMode());
            RegisterCommandMode(new VPGASketchFilletCmdMode());
            RegisterCommandMode(new VPGACreateSketchCenterpointArcCmdMode());
            RegisterCommandMode(new VPGACreateSketchThreePointArcCmdMode());
            RegisterCommandMode(new VPGACreateSketchStraightSlotCmdMode());
            RegisterCommandMode(new VPGACreateSketchPolygonCmdMode());
            RegisterCommandMode(new VPGACreateSketchPolyLineCmdMode());
            RegisterCommandMode(new VPGACreateSketchLineCmdMode());
            RegisterCommandMode(new VPGACreateSketchConstructionLineCmdMode());
            RegisterCommandMode(new VPGACreateSketchControlNurbsCmdMode());
            RegisterCommandMode(new VPGACreateSketchInterpolatingNurbsCmdMode());
            RegisterCommandMode(new VPGACreateSketchPointCmdMode());
            RegisterCommandMode(new VPGACreateSketchEllipseCmdMode());
            RegisterCommandMode(new VPGACreateSketchParabolaCmdMode());
            RegisterCommandMode(new VPGACreateSketchConicCmdMode());

            // Constraint-creation modes. EqualValue has a mode here but no button of its own in
            // UIComponentSketch.CreateTab.
            RegisterCommandMode(new VPGACreateSketchLengthConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchEqualConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchDimensionConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchEqualValueConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchPerpendicularConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchParallelConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchAngleConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchVerticalConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchHorizontalConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchPointOnConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchTangentConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchMidPointConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchFixPointConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchHorizontalOffsetConstraintCmdMode());
            RegisterCommandMode(new VPGACreateSketchVerticalOffsetConstraintCmdMode());
            // The single editing mode, used to change constraints that already exist rather than
            // add new ones.
            RegisterCommandMode(new VPGAEditSketchConstraintCmdMode());
        }
    }
}
