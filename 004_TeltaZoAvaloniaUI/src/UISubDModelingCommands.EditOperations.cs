/*
 * Builds the ribbon commands for SubD and mesh editing operations, and the static handlers that
 * run them. Each command property creates its UiCommand on first read and caches it in a static
 * field. The label, icons and tooltip come either from the matching command class's static getters
 * or from literal strings. Most handlers read the current SubD object and push an interactive
 * command mode onto its CommandModeManager. A few instead build a command on an executive, Send it
 * at once, then invalidate shader, mesh graphics and geometry and repaint all views. Most handlers
 * do nothing when no SubD object is being edited.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Curve;
using Teltazo.AvaloniaUI;

using Teltazo.SubCommands;
using static Teltazo.CommandModes.SubDCommandModes;
using Teltazo.CommandModes;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        // The command fields, the object/executive accessors and SubDCreateSymmetryCommand are in UISubDModelingCommands.cs and .ModesAndEdits.cs.
        public static UiCommand SubDCreateSymmetryGroupCommand
        {
            get
            {
                // The first read builds the command and stores it in the static field, so every
                // later read returns that same instance. Every command property in this class
                // repeats this check-then-assign pattern. Here the label, icon paths and tooltip
                // are literals rather than values from a command class.
                if (subDCreateSymmetryGroupCommand == null)
                {
                    subDCreateSymmetryGroupCommand =
                        new UiCommand("SubDCreateSymmetryCommand", typeof(Ribbon),
                        "MirrorGroup",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Mirror_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Mirror_24.png",
                        "Start the Mirror command mode which uses selected geometry to define the initial mirror plane. [SubD command: requires objects selected which define a mirror plane.]"
                        );
                }

                return subDCreateSymmetryGroupCommand;
            }
        }

        public static UiCommand SubDExtrudeCommand
        {
            get
            {
                if (subDExtrudeCommand == null)
                {
                    // Label, both icon URIs and tooltip come from FaceExtrudeCmd's static getters,
                    // so editing them there changes this ribbon button too. The URI objects are
                    // converted to strings because the UiCommand constructor is given string paths
                    // here.
                    subDExtrudeCommand = new UiCommand("SubDExtrudeCommand", typeof(Ribbon),
                       FaceExtrudeCmd.GetCommandName(),
                       FaceExtrudeCmd.GetURI32Resource().ToString(),
                       FaceExtrudeCmd.GetURI24Resource().ToString(),
                       FaceExtrudeCmd.GetToolTip()
                       );
                }

                return subDExtrudeCommand;
            }
        }

        public static UiCommand SubDExtendCommand
        {
            get
            {
                if (subDExtendCommand == null)
                {
                    // Same pattern driven by TopoExtendCmd; the handler SubDExtend pushes an
                    // interactive extend mode rather than running TopoExtendCmd directly.
                    subDExtendCommand = new UiCommand("SubDExtendCommand", typeof(Ribbon),
                       TopoExtendCmd.GetCommandName(),
                       TopoExtendCmd.GetURI32Resource().ToString(),
                       TopoExtendCmd.GetURI24Resource().ToString(),
                       TopoExtendCmd.GetToolTip());
                }

                return subDExtendCommand;
            }
        }

        public static UiCommand SubDBridgeCommand
        {
            get
            {
                if (subDBridgeCommand == null)
                {
                    // Built from TopoBridgeCmd's metadata; its handler, SubDBridge, resolves its
                    // target differently from the other handlers in this class.
                    subDBridgeCommand = new UiCommand("SubDBridgeCommand", typeof(Ribbon),
                        TopoBridgeCmd.GetCommandName(),
                        TopoBridgeCmd.GetURI32Resource().ToString(),
                        TopoBridgeCmd.GetURI24Resource().ToString(),
                        TopoBridgeCmd.GetToolTip());
                }

                return subDBridgeCommand;
            }
        }


        public static UiCommand SubDThickenCommand
        {
            get
            {
                if (subDThickenCommand == null)
                {
                    // Metadata comes from FaceThickenCmd; the SubDThicken handler pushes the
                    // thicken mode and then invalidates the object.
                    subDThickenCommand = new UiCommand("SubDThickenCommand", typeof(Ribbon),
                        FaceThickenCmd.GetCommandName(),
                        FaceThickenCmd.GetURI32Resource().ToString(),
                        FaceThickenCmd.GetURI24Resource().ToString(),
                        FaceThickenCmd.GetToolTip());
                }

                return subDThickenCommand;
            }
        }

        public static UiCommand SubDNormalPushCommand
        {
            get
            {
                if (subDNormalPushCommand == null)
                {
                    subDNormalPushCommand = new UiCommand("SubDNormalPushCommand", typeof(Ribbon),
                        NormalPushCmd.GetCommandName(),
                        NormalPushCmd.GetURI32Resource().ToString(),
                        NormalPushCmd.GetURI24Resource().ToString(),
                        NormalPushCmd.GetToolTip());
                }

                return subDNormalPushCommand;
            }
        }

        public static UiCommand SubDConstraintOffsetCommand
        {
            get
            {
                if (subDConstraintOffsetCommand == null)
                {
                    // Constraint Offset is built from literals and reuses the Normal Push icon
                    // pair, so the two ribbon buttons share an image and differ only in label and
                    // tooltip.
                    subDConstraintOffsetCommand = new UiCommand("SubDConstraintOffsetCommand", typeof(Ribbon),
                        "Constraint Offset",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_NormalPush_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_NormalPush_24.png",
                        "Offset the constrained SubD geometry relative to the surface normal of the reference geometry. [SubD command: selection of constrained elements required.]");
                }

                return subDConstraintOffsetCommand;
            }
        }

        public static UiCommand SubDBevelCommand
        {
            get
            {
                if (subDBevelCommand == null)
                {
                    // Metadata comes from FaceBevelCmd; its handler SubDBevel only pushes the
                    // bevel command mode.
                    subDBevelCommand = new UiCommand("SubDBevelCommand", typeof(Ribbon),
                        FaceBevelCmd.GetCommandName(),
                        FaceBevelCmd.GetURI32Resource().ToString(),
                        FaceBevelCmd.GetURI24Resource().ToString(),
                        FaceBevelCmd.GetToolTip());
                }

                return subDBevelCommand;
            }
        }

        public static UiCommand SubDMakeEdgeCornerCommand
        {
            get
            {
                if (subDMakeEdgeCornerCommand == null)
                {
                    // Metadata comes from MakeEdgeCornerCmd; unlike most commands here, its
                    // handler runs the command at once instead of entering a command mode.
                    subDMakeEdgeCornerCommand =
                        new UiCommand("SubDMakeEdgeCornerCommand", typeof(Ribbon),
                        MakeEdgeCornerCmd.GetCommandName(),
                        MakeEdgeCornerCmd.GetURI32Resource().ToString(),
                        MakeEdgeCornerCmd.GetURI24Resource().ToString(),
                        MakeEdgeCornerCmd.GetToolTip());
                }

                return subDMakeEdgeCornerCommand;

            }
        }

        public static UiCommand SubDEdgeChamferCommand
        {

            get
            {
                if (subDEdgeChamferCommand == null)
                {
                    subDEdgeChamferCommand = new UiCommand("SubDEdgeChamferCommand", typeof(Ribbon),
                        EdgeChamferCmd.GetCommandName(),
                        EdgeChamferCmd.GetURI32Resource().ToString(),
                        EdgeChamferCmd.GetURI24Resource().ToString(),
                        EdgeChamferCmd.GetToolTip());
                }

                return subDEdgeChamferCommand;
            }
        }

        public static UiCommand SubDInsertLoopsCommand
        {
            get
            {
                // The instance for Insert Loops is cached in the field subDConnectCommand, and the
                // matching handler is SubDConnect, which pushes the insert-loops command mode.
                if (subDConnectCommand == null)
                {
                    subDConnectCommand = new UiCommand("SubDInsertLoopsCommand", typeof(Ribbon),
                        "Insert Loops",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_InsertLoops_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_InsertLoops_24.png",
                        "Creates loop of new edges on the faces through the selected edges. [SubD command: requires selection of edges in a ring]");
                }

                return subDConnectCommand;
            }
        }

        public static UiCommand SubDQuickConnectCommand
        {
            get
            {
                if(subDQuickConnectCommand == null)
                {
                    // Quick Connect is built from literals and uses the same Insert Loops icons as
                    // SubDInsertLoopsCommand.
                    subDQuickConnectCommand = new UiCommand("SubDQuickConnectCommand", typeof(Ribbon),
                     "Q Connect",
                     "avares://PowerSurfacingStudio/Resources/SubD/S_InsertLoops_32.png",
                     "avares://PowerSurfacingStudio/Resources/SubD/S_InsertLoops_24.png",
                     "Will attempt to connect selected edges. [SubD command: requires hovering over an existing edge loop.]");
                }

                return subDQuickConnectCommand;
            }
        }

        public static UiCommand RelaxSelectedCommand
        {
            get
            {
                if (relaxSelectedCommand == null)
                {
                    // Metadata comes from TopoRelaxCmd; RelaxSelected pushes the relax command
                    // mode.
                    relaxSelectedCommand = new UiCommand("RelaxSelectedCommand", typeof(Ribbon),
                        TopoRelaxCmd.GetCommandName(),
                        TopoRelaxCmd.GetURI32Resource().ToString(),
                        TopoRelaxCmd.GetURI24Resource().ToString(),
                        TopoRelaxCmd.GetToolTip());
                }

                return relaxSelectedCommand;
            }
        }

        public static UiCommand CurveSelectedCommand
        {
            get
            {
                if (curveSelectedCommand == null)
                {
                    curveSelectedCommand = new UiCommand("CurveSelectedCommand", typeof(Ribbon),
                        CurveFacesCmd.GetCommandName(),
                        CurveFacesCmd.GetURI32Resource().ToString(),
                        CurveFacesCmd.GetURI24Resource().ToString(),
                        CurveFacesCmd.GetToolTip());
                }

                return curveSelectedCommand;
            }
        }

        public static UiCommand SubDSubdivideSelectedCommand
        {
            get
            {
                if (subDSubdivideSelectedCommand == null)
                {
                    // The internal command name given here is "SubDSubdivideCommand" while the
                    // property is SubDSubdivideSelectedCommand; its handler is
                    // SubDSubdivideSelected, which sends SubdivideFacesCmd immediately.
                    subDSubdivideSelectedCommand = new UiCommand("SubDSubdivideCommand", typeof(Ribbon),
                        SubdivideFacesCmd.GetCommandName(),
                        SubdivideFacesCmd.GetURI32Resource().ToString(),
                        SubdivideFacesCmd.GetURI24Resource().ToString(),
                        SubdivideFacesCmd.GetToolTip());
                }

                return subDSubdivideSelectedCommand;
            }
        }


        public static UiCommand SubDSubdivideAllCommand
        {
            get
            {

                if (subDSubdivideAllCommand == null)
                {
                    // Metadata comes from SubdivideAllCmd; the SubDSubdivideAll handler rebuilds
                    // the subdivision brep at level 1 before sending that command.
                    subDSubdivideAllCommand = new UiCommand("SubDSubdivideAllCommand", typeof(Ribbon),
                        SubdivideAllCmd.GetCommandName(),
                        SubdivideAllCmd.GetURI32Resource().ToString(),
                        SubdivideAllCmd.GetURI24Resource().ToString(),
                        SubdivideAllCmd.GetToolTip());
                }

                return subDSubdivideAllCommand;
            }
        }

        public static UiCommand GeomTwistCommand
        {
            get
            {
                if (geomTwistCommand == null)
                {
                    geomTwistCommand = new UiCommand("GeomTwistCommand", typeof(Ribbon),
                        TwistSelectedCmd.GetCommandName(),
                        TwistSelectedCmd.GetURI32Resource().ToString(),
                        TwistSelectedCmd.GetURI24Resource().ToString(),
                        TwistSelectedCmd.GetToolTip());
                }

                return geomTwistCommand;
            }
        }

        public static UiCommand GeomBendCommand
        {
            get
            {
                if (geomBendCommand == null)
                {
                    // Bend passes the 24-pixel image in both icon slots, so the large and small
                    // button use the same file.
                    geomBendCommand = new UiCommand("GeomBendCommand", typeof(Ribbon),
                    "Bend",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Bend_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Bend_24.png",
                    "Bends the selected sub-objects using screen space as the defining plane. [SubD command: requires one or more selected edges, faces or vertices]");


                }

                return geomBendCommand;
            }
        }

        public static UiCommand GeomTaperCommand
        {
            get
            {
                if (geomTaperCommand == null)
                {
                    // Taper, like Bend, passes the same 24-pixel image for both icon sizes.
                    geomTaperCommand = new UiCommand("GeomTaperCommand", typeof(Ribbon),
                        "Taper",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Taper_24.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Taper_24.png",
                        "Taper an object along an axis in one or more directions. [SubD command: requires selection of vertices, edges or faces.]");
                }

                return geomTaperCommand;
            }
        }

        public static UiCommand SubDMakeCreaseEdgeCommand
        {
            get
            {
                if (subDMakeCreaseEdgeCommand == null)
                {
                    // Crease and Partial Crease below both pass the 32-pixel image for both icon
                    // sizes; the internal names end without the "Command" suffix used elsewhere.
                    subDMakeCreaseEdgeCommand = new UiCommand("SubDMakeCreaseEdge", typeof(Ribbon),
                    "Crease",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Crease_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Crease_32.png",
                    "Sets the selected edge or edges to the maximum edge weight value of 100. [SubD command: requires selected vertices, edges or faces.]"
                        );
                }

                return subDMakeCreaseEdgeCommand;
            }
        }

        public static UiCommand SubDMakePartialCreaseEdgeCommand
        {
            get
            {
                if (subDMakePartialCreaseEdgeCommand == null)
                {
                    subDMakePartialCreaseEdgeCommand = new UiCommand("SubDMakePartialCreaseEdge", typeof(Ribbon),
                    "Partial Crease Edge",
                    "avares://PowerSurfacingStudio/Resources/SubD/partial_crease_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/partial_crease_32.png",
                    "Assign the current selection to be creased. [SubD command: requires selected vertices, edges or faces.]"
                        );
                }

                return subDMakePartialCreaseEdgeCommand;
            }
        }

        public static UiCommand SubDMakeSmoothEdgeCommand
        {
            get
            {
                if (subDMakeSmoothEdgeCommand == null)
                {
                    // Smooth, the counterpart of Crease, also uses its 32-pixel image for both
                    // icon sizes.
                    subDMakeSmoothEdgeCommand = new UiCommand("SubDMakeSmoothEdgeCommand", typeof(Ribbon),
                    "Smooth",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Smooth_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Smooth_32.png",
                    "Sets the selected edge or edges to the minimum edge weight value of 0, the default value. [SubD command: requires selected vertices, edges or faces.] "

                        );
                }

                return subDMakeSmoothEdgeCommand;
            }
        }

        public static UiCommand SubDMakeCoPlanarAlignCommand
        {
            get
            {
                if (subDMakeCoPlanarAlignCommand == null)
                {
                    // Align Coplanar supplies distinct 32- and 24-pixel images, unlike the edge
                    // weight commands above.
                    subDMakeCoPlanarAlignCommand = new UiCommand("SubDMakeCoplanarAlignCommand",
                        typeof(Ribbon),
                        "Align Coplanar",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_AlignCoplanar_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_AlignCoplanar_24.png",
                        "Align all selected faces coplanar to the first face selected. [SubD command: requires two or more selected faces.]"
                        );
                }

                return subDMakeCoPlanarAlignCommand;
            }
        }

        /// <summary>
        /// Chooses the extrude command mode from the kind of topology currently selected on the
        /// SubD executive, so one ribbon button serves face, vertex and edge extrusion.
        /// </summary>
        public static void SubDExtrude(object sender, ExecutedRoutedEventArgs e)
        {           
            
            // Without a SubD object there is no CommandModeManager to push onto, so the handler
            // exits.
            if (SubdObject == null)
                return;

            // A face selection pushes the face extrude mode and returns at once, so no second mode
            // is pushed for the same click.
            if (SubdExecutive.CurrentSelection.SelectionType ==
                TopologyType.Face)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGAFaceExtrudeCmdMode>();
                return;
            }

            // A vertex selection pushes the vertex extrude mode; the early return keeps the edge
            // check from running.
            if (SubdExecutive.CurrentSelection.SelectionType ==
                TopologyType.Vertex)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGAVertexExtrudeCmdMode>();
                return;
            }

            // An edge selection pushes the edge extrude mode; any other selection type falls
            // through and nothing happens.
            if (SubdExecutive.CurrentSelection.SelectionType ==
                TopologyType.Edge)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGAEdgeExtrudeCmdMode>();
            }


        }

        public static UiCommand SubDEditReferenceCommand
        {
            get
            {
                if (subDEditReferenceCommand == null)
                {
                    subDEditReferenceCommand = new UiCommand("SubDEditReferenceCommand",
                        typeof(Ribbon),
                        "Edit Reference",
                        "avares://PowerSurfacingStudio/Resources/S_Edit_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_Edit_24.png",
                        "Edit the reference of the selected object(s)");
                }

                return subDEditReferenceCommand; 
            }
        }

        /// <summary>
        /// Opens an editing mode for the reference geometry constraining the selection, chosen by
        /// the geometric type of the first constraint found.
        /// </summary>
        public static void SubDEditReference(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // A null or empty array means the selection carries no brep constraint, and the
            // handler returns without pushing a mode.
            IwTArray<BrepConstraintAttribute> constraints = SubdObject.SubDExec.GetBrepConstraintsOfSelection();
            if (constraints == null || constraints.Size == 0)
                return;

            // Only the first constraint is examined; further entries in the array are ignored.
            BrepConstraintAttribute attribute = constraints[0];

            // Only a circle curve constraint opens the circle constraint mode; any other curve
            // type is ignored here.
            if (attribute.CurveConstraint != null)
            {
                if (attribute.CurveConstraint is IwCircle)
                {
                    SubdObject.CommandModeManager.PushCommandMode<VPGACircleConstraintCmdMode>();
                }
            }

            // This check runs even when a circle mode was already pushed, so an attribute holding
            // both a circle curve and a cone surface pushes both modes. Surface types other than
            // cones push nothing.
            if (attribute.SurfaceConstraint != null)
            {
                if (attribute.SurfaceConstraint is IwCone)
                {
                    SubdObject.CommandModeManager.PushCommandMode<VPGAConeConstraintCmdMode>();
                }
            }

        }

        
        public static UiCommand SubDOverrideTangencyCommand
        {
            get
            {
                if (subDOverrideTangencyCommand == null)
                {
                    subDOverrideTangencyCommand = new UiCommand("SubDOverrideTangencyCommand",
                        typeof(Ribbon),
                        OverrideConstraintCmd.GetCommandName(),
                        OverrideConstraintCmd.GetURI32Resource().ToString(),
                        OverrideConstraintCmd.GetURI24Resource().ToString(),
                        OverrideConstraintCmd.GetToolTip()
                        );
                }

                return subDOverrideTangencyCommand;    
            }
        }

        /// <summary>
        /// Pushes the override constraint mode when a SubD object is being edited; the ribbon
        /// command for it takes its metadata from OverrideConstraintCmd.
        /// </summary>
        public static void SubDOverrideTangency(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject != null)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGAOverrideConstraintCmdMode>();
            }
        }

        /// <summary>
        /// Pushes the extend mode; the operation itself happens inside that mode.
        /// </summary>
        public static void SubDExtend(object sender, ExecutedRoutedEventArgs e)
        {

            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGAExtendCmdMode>();

        }

        /// <summary>
        /// Casts Global.CurrentEditingObject directly rather than going through SubdObject. If the
        /// object being edited is not a VPGASubDObject, the cast yields null and no mode is pushed.
        /// </summary>
        public static void SubDBridge(object sender, ExecutedRoutedEventArgs e)
        {
            VPGASubDObject editSubdObject = Global.CurrentEditingObject as VPGASubDObject;

            if (editSubdObject != null)
            {
                editSubdObject.CommandModeManager.PushCommandMode<VPGABridgeCmdMode>();
            }
        }


        /// <summary>
        /// Pushes the face thicken mode and then marks the object for redraw.
        /// </summary>
        public static void SubDThicken(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGAFaceThickenCmdMode>();

            // The invalidation runs right after the push, so shader, mesh graphics and geometry
            // are rebuilt once the new mode is active.
            SubdObject.Invalidate(ValidationTypes.Shader |
                                 ValidationTypes.MeshGraphics |
                   ValidationTypes.Geometry);

        }

        /// <summary>
        /// Pushes the normal push mode and, as in SubDThicken, invalidates the object right
        /// afterwards.
        /// </summary>
        public static void SubDNormalPush(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGANormalPushCmdMode>();

            SubdObject.Invalidate(ValidationTypes.Shader |
                                 ValidationTypes.MeshGraphics |
                   ValidationTypes.Geometry);

        }

        /// <summary>
        /// Pushes the face bevel mode with no invalidation, unlike SubDThicken and SubDNormalPush.
        /// </summary>
        public static void SubDBevel(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGAFaceBevelCmdMode>();



        }

        /// <summary>
        /// Pushes the edge chamfer mode; no invalidation or repaint happens here.
        /// </summary>
        public static void SubDChamfer(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGAEdgeChamferCmdMode>();

        }

        /// <summary>
        /// Runs MakeEdgeCornerCmd immediately on the current selection instead of opening an
        /// interactive mode, then refreshes the display.
        /// </summary>
        public static void SubDMakeEdgeCorner(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // The command is bound to SubdExecutive and acts on it when Send is called, so the
            // invalidation that follows reflects the edited topology.
            MakeEdgeCornerCmd cmd = new MakeEdgeCornerCmd(SubdExecutive);
            cmd.Send();

            SubdObject.Invalidate(ValidationTypes.Shader |
                             ValidationTypes.MeshGraphics |
               ValidationTypes.Geometry);

           // Invalidation only marks the object as stale; repainting all views is what makes the
           // change visible in every viewport.
           Global.RepaintAllViews();
        }

        public static void SubDConnect(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Clears the sub-objects recorded under the cursor, passing false, before the
            // insert-loops mode starts.
            SubdObject.ClearSubObjectsUnderCursor(false);

            SubdObject.CommandModeManager.PushCommandMode<VPGAInsertLoopsCmdMode>();

        }

        public static void SubDQuickConnect(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Pushes the quick connect mode, which works from the edge hovered in the viewport.
            SubdObject.CommandModeManager.PushCommandMode<VPGAEdgeQuickConnectCmdMode>();
        }


        public static void CurveSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Pushes the curve-faces mode for the selected faces.
            SubdObject.CommandModeManager.PushCommandMode<VPGCurveSelectedCmdMode>();
        }

        public static void RelaxSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Pushes the relax mode for the selected topology.
            SubdObject.CommandModeManager.PushCommandMode<VPGARelaxSelectedCmdMode>();
        }

        /// <summary>
        /// Subdivides the selected faces in one step through SubdivideFacesCmd, then invalidates
        /// and repaints like SubDMakeEdgeCorner.
        /// </summary>
        public static void SubDSubdivideSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            SubdivideFacesCmd cmd = new SubdivideFacesCmd(SubdExecutive);
            cmd.Send();

            SubdObject.Invalidate(ValidationTypes.Shader |
                                 ValidationTypes.MeshGraphics |
                   ValidationTypes.Geometry);

             Global.RepaintAllViews();
        }

        /// <summary>
        /// Subdivides the whole object one level while keeping the viewer's subdivision level
        /// unchanged.
        /// </summary>
        public static void SubDSubdivideAll(object sender, ExecutedRoutedEventArgs e)
        {

            if (SubdObject == null)
                return;

            // The view's level is saved first because the steps below rebuild the subdivision brep
            // at level 1. For example, a model shown at level 3 is rebuilt at 1 and the view is
            // set back to 3 afterwards.
            int savedLevel = SubdObject.SubDModelViewManager.SubdivisionLevel;

            // The existing subdivision brep is deleted before a new one is created, so the level 1
            // brep replaces it.
            SubdObject.SubDExec.DeleteSubdivisionBrep();

            // The new brep is built at level 1, with the two flags set to true, before the command
            // runs.
            SubdObject.SubDExec.CreateSubdivisionBrep(1, true, true);

            // The command's level is set to 1 to match the brep just created.
            SubdivideAllCmd cmd = new SubdivideAllCmd(SubdExecutive)
            {
                SubdivisionLevel = 1 
            };

            cmd.Send();

            // Restoring the saved level after Send returns the viewer to the level it showed
            // before the command.
            SubdObject.SubDModelViewManager.SubdivisionLevel = savedLevel;

            SubdObject.Invalidate(ValidationTypes.Shader |
                                 ValidationTypes.MeshGraphics |
                   ValidationTypes.Geometry);

            Global.RepaintAllViews();       
        }

        public static UiCommand GeomDeleteCommand
        {
            get
            {
                if (geomDeleteCommand == null)
                {
                    geomDeleteCommand = new UiCommand("GeomDeleteCommand", typeof(Ribbon),
                        TopoDeleteCmd.GetCommandName(),
                        TopoDeleteCmd.GetURI32Resource().ToString(),
                        TopoDeleteCmd.GetURI24Resource().ToString(),
                        TopoDeleteCmd.GetToolTip());
                }

                return geomDeleteCommand;
            }
        }

        /// <summary>
        /// Deletes the current selection in one of two ways. Selected mesh face groups are deleted
        /// after the user confirms, and the handler returns. Otherwise the current selection is
        /// deleted through TopoDeleteCmd on the abstract executive.
        /// </summary>
        public static void GeomDelete(object sender, ExecutedRoutedEventArgs e)
        {
            VPGAMeshObject mshObj;

            // A null cast means the editing object is not a mesh, and control goes straight to the
            // topology delete below.
            mshObj = Global.CurrentEditingObject as VPGAMeshObject;

            if (mshObj != null)
            {
                // A mesh whose selection is not a face group selection also falls through to the
                // topology delete.
                MeshFaceGroupSelection selection = mshObj.MeshExec.CurrentSelection as MeshFaceGroupSelection;

                if (selection != null)
                {
                    IwTArray<MeshFaceGroup> groups;
                    groups = selection.GetSelectedFaceGroups();

                    // The confirmation is asked only in the face group path; the topology delete
                    // below runs without one.
                    bool continueWithDelete = GlobalCore.UICallback.DisplayQuestionMessage("Are you sure you want to delete the selected face groups?", "Verify Delete");

                    if (continueWithDelete == true)
                    {
                        // Each group is mapped to its face group object, and groups with no such
                        // object are skipped; the others are disposed.
                        foreach (MeshFaceGroup fg in groups)
                        {
                            VPGAMeshFaceGroupObject faceGrouObj;
                            faceGrouObj = mshObj.GetFaceGroupObjectOfFaceGroup(fg);

                            if (faceGrouObj != null)
                            {
                                faceGrouObj.Dispose();
                            }

                        }
                    }

                    // Selection clearing and refresh run whether or not the user confirmed, so
                    // declining the dialog still empties the face group selection.
                    mshObj.MeshExec.ClearSelection();

                    GlobalCore.UICallback.RefreshObjectViewer();
                    Global.RepaintAllViews();

                    // Returning here keeps the topology delete from running on the same mesh after
                    // face groups were handled.
                    return;
                }


            }


            // The context menu is cleared, passing false, before the delete runs.
            GlobalCore.UICallback.ClearContextMenu(false);
            if (Global.CurrentEditingObject != null && AbsExecutive != null)
            {
                TopoDeleteCmd cmd = new TopoDeleteCmd(AbsExecutive);

                // The mesh executive's command stack is cleared, passing false, before sending, so
                // stored commands are dropped before this delete.
                if (MeshExecutive != null)
                    MeshExecutive.CommandStack.Clear(false);
                
                cmd.Send();

                // The flag is set after the delete, and the object is invalidated so its shading,
                // mesh graphics and geometry are rebuilt.
                AbstractExecutive.IconsNeedUpdate = true;
                GeomObject.Invalidate(ValidationTypes.Shader | 
                                      ValidationTypes.MeshGraphics |
                                  ValidationTypes.Geometry);

                // When a selection command mode is active, its gizmo is hidden because the
                // selection it surrounded has been deleted.
                VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();

                if (selMode != null)
                    selMode.SetGizmoVisibility(false);

                // Sub-objects recorded under the cursor are cleared, passing true, before the
                // final repaint.
                GeomObject.ClearSubObjectsUnderCursor(true);

               Global.RepaintAllViews();

            }
        }

        public static UiCommand FaceGroupWithAngleCommand
        {
            get
            {
                if (geomFaceGroupWithAngleCommand == null)
                {
                    geomFaceGroupWithAngleCommand = new UiCommand("GeomFaceGroupWithAngleCommand", typeof(Ribbon),
                        "Face Group With Angle",
                        "avares://PowerSurfacingStudio/Resources/SubD/extract_24.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/extract_24.png",
                        "Click a face and choose an angle tolerance");
                }

                return geomFaceGroupWithAngleCommand;
            }
        }

        /// <summary>
        /// Both AbsExecutive and SubdObject must be non-null before the face-group-by-angle mode is
        /// pushed.
        /// </summary>
        public static void GeomFaceGroupWithAngle(object sender, ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null && SubdObject != null)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGAFaceGroupWithAngleCmdMode>();
            }
        }

        public static UiCommand GeomDetachCommand
        {
            get
            {
                // The detach command is cached in the field geomExtractCommand and takes its
                // metadata from TopoExtractCmd.
                if (geomExtractCommand == null)
                {
                    geomExtractCommand = new UiCommand("GeomDetachCommand", typeof(Ribbon),
                        TopoExtractCmd.GetCommandName(),
                        TopoExtractCmd.GetURI32Resource().ToString(),
                        TopoExtractCmd.GetURI24Resource().ToString(),
                        TopoExtractCmd.GetToolTip()
                        );
                }

                return geomExtractCommand;
            }
        }
    }
}
