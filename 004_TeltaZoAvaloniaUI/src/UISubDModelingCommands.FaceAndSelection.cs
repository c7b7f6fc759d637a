/*
 * Builds the ribbon command descriptors for SubD face editing, selection filters, coordinate-triad
 * orientation and display toggles, and supplies the static handlers that act on the object being
 * edited. Each descriptor property creates its UiCommand on first read, keeps it in a static
 * field, and returns that same instance afterwards. Most handlers first cast
 * Global.CurrentEditingObject to VPGASubDObject and do nothing when the cast fails. After that
 * they either send a one-shot command built on the object's SubDExec and then invalidate and
 * repaint, or they set display and snapping state and push an interactive command mode. SelectAll
 * holds back repaints while it works, then repaints all views once.
 */
using System.Linq;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class UISubDModelingCommands
{
    /// <summary>
    /// The label, both icon URIs and the tooltip come from FlipAllFacesCmd's static getters, so the
    /// ribbon shows the text the command class defines. The URIs are turned into strings because
    /// UiCommand is given string paths everywhere else in this class.
    /// </summary>
    public static UiCommand FlipAllFacesCommand
    {
        get
        {
            // Lazy creation: the first read builds the descriptor and stores it. Every later read
            // skips this block and returns the stored object, so all bindings share one instance.
            if (flipAllFacesCommand == null)
            {
                // The arguments are, in order: the identifier string, the owner type, the label,
                // the 32px icon, the 24px icon and the tooltip. The properties below use the same
                // order.
                flipAllFacesCommand =
                    new UiCommand("FlipAllFacesCommand", typeof(Ribbon), FlipAllFacesCmd.GetCommandName(),
                                  FlipAllFacesCmd.GetURI32Resource().ToString(),
                                  FlipAllFacesCmd.GetURI24Resource().ToString(),
                                  FlipAllFacesCmd.GetToolTip());
            }
            return flipAllFacesCommand;
        }
    }

    /// <summary>
    /// QuickSliceCommand and FaceCutCommand use the same two icons and the same tooltip. Only the
    /// identifier and the label ("Planar Slice" versus "Cut") tell them apart in the ribbon.
    /// </summary>
    public static UiCommand QuickSliceCommand
    {
        get
        {
            if (quickSliceCommand == null)
            {
                quickSliceCommand =
                    new UiCommand("QuickSliceCommand", typeof(Ribbon), "Planar Slice",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_PlanarSlice_32.png",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_PlanarSlice_24.png", "Slice the current selection");
            }
            return quickSliceCommand;
        }
    }

    /// <summary>
    /// Descriptor only. The matching behaviour is in the FaceHinge handler, which pushes the hinge
    /// command mode.
    /// </summary>
    public static UiCommand FaceHingeCommand
    {
        get
        {
            if (faceHingeCommand == null)
            {
                faceHingeCommand =
                    new UiCommand("FaceHingeCommand", typeof(Ribbon), "Hinge",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_32.png",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png", "Apply face hinge to current selection");
            }
            return faceHingeCommand;
        }
    }

    /// <summary>
    /// The label is "Cut", but the icons and tooltip are the planar-slice ones shared with
    /// QuickSliceCommand.
    /// </summary>
    public static UiCommand FaceCutCommand
    {
        get
        {
            if (faceCutCommand == null)
            {
                faceCutCommand =
                    new UiCommand("FaceCutCommand", typeof(Ribbon), "Cut", "avares://PowerSurfacingStudio/Resources/SubD/S_PlanarSlice_32.png",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_PlanarSlice_24.png", "Slice the current selection");
            }
            return faceCutCommand;
        }
    }

    /// <summary>
    /// Starts interactive face slicing on the current SubD object. If the editing object is missing
    /// or is not a VPGASubDObject, the method returns without any change. Otherwise it sets up
    /// display and snapping first and then hands control to VPGAFaceSliceCmdMode.
    /// </summary>
    public static void CutFaces(object sender, ExecutedRoutedEventArgs e)
    {
        var tVPGASubDObject = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
        if (tVPGASubDObject != null)
        {
            // Turns mesh highlighting off and makes sure edges are shown, so the slice has a plain
            // view of the mesh edges to work against.
            tVPGASubDObject.HighlightSubDMesh = false;
            tVPGASubDObject.HideEdges = false;
            // A new snapping object with NoConstraints replaces whatever snapping the object had.
            // Picks during the slice are therefore not held to any constraint, and the earlier
            // setting is not restored here.
            tVPGASubDObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            // This setting belongs to the active viewport, not to the SubD object, so it changes
            // how everything in that viewport is drawn.
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;
            // The mode is pushed on the object's command-mode manager after all the settings above
            // are in place. From this point the slice mode handles further input.
            tVPGASubDObject.CommandModeManager.PushCommandMode<VPGAFaceSliceCmdMode>();
        }
    }

    /// <summary>
    /// Removes coplanar faces in one step. No face list is passed in: the command gets only the
    /// object's SubDExec, so it works from whatever state that executive holds.
    /// </summary>
    public static void RemoveCoplanarSelectedFaces(object sender, ExecutedRoutedEventArgs e)
    {
        var gObj = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
        if (gObj == null)
        {
            return;
        }
        // The command is built on the executive of the object found above. Send then runs it
        // against that executive.
        var removeCoplanarFacesCommand = new RemoveCoplanarFacesCmd(gObj.SubDExec);
        removeCoplanarFacesCommand.Send();
        // Invalidate(All) comes after Send so that every cached form of the now-changed mesh gets
        // rebuilt. Without it the views could keep drawing the geometry from before the removal.
        gObj.Invalidate(ValidationTypes.All);
        // Repaints every view, not just the active one, because the same object may be shown in
        // several viewports.
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Same send, invalidate and repaint sequence as RemoveCoplanarSelectedFaces, with FlipFacesCmd
    /// as the command.
    /// </summary>
    public static void FlipSelectedFaces(object sender, ExecutedRoutedEventArgs e)
    {
        var gObj = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
        if (gObj == null)
        {
            return;
        }
        var flipFacesCommand = new FlipFacesCmd(gObj.SubDExec);
        flipFacesCommand.Send();
        gObj.Invalidate(ValidationTypes.All);
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Uses FlipAllFacesCmd, the same command class whose static getters supply the
    /// FlipAllFacesCommand ribbon text. Apart from that it matches FlipSelectedFaces step for step.
    /// </summary>
    public static void FlipAllFaces(object sender, ExecutedRoutedEventArgs e)
    {
        var gObj = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
        if (gObj == null)
        {
            return;
        }
        var flipAllFacesCommand = new FlipAllFacesCmd(gObj.SubDExec);
        flipAllFacesCommand.Send();
        gObj.Invalidate(ValidationTypes.All);
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Identical setup to CutFaces, including turning wireframe on. The only difference is the mode
    /// it pushes, VPGAQuickSliceCmdMode.
    /// </summary>
    public static void QuickSlice(object sender, ExecutedRoutedEventArgs e)
    {
        var vpgaSubDObject = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
        if ( vpgaSubDObject != null )
        {
            vpgaSubDObject.HighlightSubDMesh = false;
            vpgaSubDObject.HideEdges = false;
            vpgaSubDObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;
            vpgaSubDObject.CommandModeManager.PushCommandMode<VPGAQuickSliceCmdMode>();
        }
    }

    /// <summary>
    /// Follows the same setup as the slice handlers and then pushes VPGAFaceHingeCmdMode.
    /// </summary>
    public static void FaceHinge(object sender, ExecutedRoutedEventArgs e)
    {
        var gObj = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
        if ( gObj != null )
        {
            gObj.HighlightSubDMesh = false;
            gObj.HideEdges = false;
            gObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            // Unlike the two slice handlers, hinge turns wireframe off in the active viewport. Any
            // wireframe left on by an earlier slice is cleared here.
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = false;
            gObj.CommandModeManager.PushCommandMode<VPGAFaceHingeCmdMode>();
        }
    }

    /// <summary>
    /// The identifier string is "SubDInsertEdgesCommand", which does not match the property name.
    /// Any lookup by identifier must use the string passed here.
    /// </summary>
    public static UiCommand InsertEdgesCommand
    {
        get
        {
            if (insertEdgesCommand == null)
            {
                insertEdgesCommand =
                    new UiCommand("SubDInsertEdgesCommand", typeof(Ribbon), "Insert Edges",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_InsertEdges_32.png",
                                  "avares://PowerSurfacingStudio/Resources/SubD/S_InsertEdges_24.png",
                                  "Insert edges in current object");
            }
            return insertEdgesCommand;
        }
    }

    /// <summary>
    /// The four triad descriptors (geometric, screen, lock, world) pass the same 32px image in both
    /// icon slots. The ribbon therefore shows the same picture at either size.
    /// </summary>
    public static UiCommand GeomOrientRibbonCmd
    {
        get
        {
            if (geomOrientRibbonCmd == null)
            {
                geomOrientRibbonCmd =
                    new UiCommand("GeometryOrientation", typeof(Ribbon), "Geometric Triad",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_GeomGizmo_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_GeomGizmo_32.png",
                                  "Orient the coordinate system to the selected geometry");
            }
            return geomOrientRibbonCmd;
        }
    }

    public static UiCommand ScreenOrientRibbonCmd
    {
        get
        {
            if (screenOrientRibbonCmd == null)
            {
                screenOrientRibbonCmd =
                    new UiCommand("ScreenOrientation", typeof(Ribbon), "Screen Triad",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_ScreenGizmo_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_ScreenGizmo_32.png",
                                  "Orient the coordinate system to the screen");
            }
            return screenOrientRibbonCmd;
        }
    }

    /// <summary>
    /// Lock Triad follows the triad pattern: one 32px image is used for both sizes, with the
    /// identifier "LockOrientation".
    /// </summary>
    public static UiCommand LockOrientRibbonCmd
    {
        get
        {
            if (lockOrientRibbonCmd == null)
            {
                lockOrientRibbonCmd =
                    new UiCommand("LockOrientation", typeof(Ribbon), "Lock Triad",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_LockGizmo_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_LockGizmo_32.png",
                                  "Lock the coordinate system orientation");
            }
            return lockOrientRibbonCmd;
        }
    }

    public static UiCommand WorldOrientRibbonCmd
    {
        get
        {
            if (worldOrientRibbonCmd == null)
            {
                worldOrientRibbonCmd =
                    new UiCommand("WorldOrientation", typeof(Ribbon), "World Triad",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_WorldGizmo_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_WorldGizmo_32.png",
                                  "Orient the coordinate system to the world");
            }
            return worldOrientRibbonCmd;
        }
    }

    /// <summary>
    /// Face, edge and vertex selection descriptors switch the selection type. The section and
    /// sketch filters below load their icons from the Sketch resource folder instead of the SubD
    /// one.
    /// </summary>
    public static UiCommand FaceSelectionRibbonCmd
    {
        get
        {
            if (faceSelectionRibbonCmd == null)
            {
                faceSelectionRibbonCmd =
                    new UiCommand("FaceSelectionCommand", typeof(Ribbon), "Faces",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.png", "Switch to face selection");
            }
            return faceSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// The identifier is "SectionLineSelectionCommand". The arc and connected-edge filters below
    /// instead use their property names as identifiers, so the two naming styles are mixed.
    /// </summary>
    public static UiCommand SectionLineSelectionRibbonCmd
    {
        get
        {
            if (sectionLineSelectionRibbonCmd == null)
            {
                sectionLineSelectionRibbonCmd =
                    new UiCommand("SectionLineSelectionCommand", typeof(Ribbon), "Section Line",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_line_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_line_32.png",
                                  "Filter to select a connected set of Linear Edges only");
            }
            return sectionLineSelectionRibbonCmd;
        }
    }

    public static UiCommand SectionArcSelectionRibbonCmd
    {
        get
        {
            if (sectionArcSelectionRibbonCmd == null)
            {
                sectionArcSelectionRibbonCmd =
                    new UiCommand("SectionArcSelectionRibbonCmd", typeof(Ribbon), "Section Arc",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_arc_circle_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_arc_circle_32.png",
                                  "Filter to select a connected set of edges defining an arc");
            }
            return sectionArcSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// The property name uses "Edges", but its backing field is
    /// sectionConnectedEdgeSelectionRibbonCmd, in the singular.
    /// </summary>
    public static UiCommand SectionConnectedEdgesSelectionRibbonCmd
    {
        get
        {
            if (sectionConnectedEdgeSelectionRibbonCmd == null)
            {
                sectionConnectedEdgeSelectionRibbonCmd =
                    new UiCommand("SectionConnectedEdgesSelectionRibbonCmd", typeof(Ribbon), "Connected Section Edges",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_loop_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_loop_32.png",
                                  "Filter to select Select Section Edges that arae connected only");
            }
            return sectionConnectedEdgeSelectionRibbonCmd;
        }
    }
    
    public static UiCommand SectionEdgeSelectionRibbonCmd
    {
        get
        {
            if (sectionEdgeSelectionRibbonCmd == null)
            {
                sectionEdgeSelectionRibbonCmd =
                    new UiCommand("SectionEdgeSelectionCommand", typeof(Ribbon), "Section Edge",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_segment_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_segment_32.png",
                                  "Filter to select Select Section Edges only");
            }
            return sectionEdgeSelectionRibbonCmd;
        }
    }
    
    public static UiCommand SectionVertexSelectionRibbonCmd
    {
        get
        {
            if (sectionVertexSelectionRibbonCmd == null)
            {
                sectionVertexSelectionRibbonCmd =
                    new UiCommand("SectionVertexSelectionCommand", typeof(Ribbon), "Section Vertices",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_vertex_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_section_vertex_32.png",
                                  "Filter to select Select Section Vertices only");
            }
            return sectionVertexSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// Both icon slots point to the ".Dark" variant of the 32px image. The vertex descriptor does
    /// the same.
    /// </summary>
    public static UiCommand EdgeSelectionRibbonCmd
    {
        get
        {
            if (edgeSelectionRibbonCmd == null)
            {
                edgeSelectionRibbonCmd =
                    new UiCommand("EdgeSelectionCommand", typeof(Ribbon), "Edges",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgeSel_32.Dark.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgeSel_32.Dark.png", "Switch to edge selection");
            }
            return edgeSelectionRibbonCmd;
        }
    }


    public static UiCommand VertexSelectionRibbonCmd
    {
        get
        {
            if (vertexSelectionRibbonCmd == null)
            {
                vertexSelectionRibbonCmd =
                    new UiCommand("VertexSelectionCommand", typeof(Ribbon), "Vertices",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_VertexSel_32.Dark.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_VertexSel_32.Dark.png", "Switch to vertex selection mode");
            }
            return vertexSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// Primitive, dimension and constraint selection are sketch-side filters. Each uses one 32px
    /// Sketch image for both sizes.
    /// </summary>
    public static UiCommand PrimitiveSelectionRibbonCmd
    {
        get
        {
            if (primitiveSelectionRibbonCmd == null)
            {
                primitiveSelectionRibbonCmd =
                    new UiCommand("PrimitiveSelectionCommand", typeof(Ribbon), "Primitives",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_primitives_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/select_primitives_32.png",
                                  "Switch to primitive selection mode");
            }
            return primitiveSelectionRibbonCmd;
        }
    }

    public static UiCommand DimensionSelectionRibbonCmd
    {
        get
        {
            if (dimensionSelectionRibbonCmd == null)
            {
                dimensionSelectionRibbonCmd =
                    new UiCommand("DimensionSelectionCommand", typeof(Ribbon), "Dimensions",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/dimension_selection_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/dimension_selection_32.png",
                                  "Switch to dimension selection mode");
            }
            return dimensionSelectionRibbonCmd;
        }
    }

    public static UiCommand ConstraintSelectionRibbonCmd
    {
        get
        {
            if (constraintSelectionRibbonCmd == null)
            {
                constraintSelectionRibbonCmd =
                    new UiCommand("ConstraintSelectionCommand", typeof(Ribbon), "Constraints",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/constraint_selection_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/Sketch/constraint_selection_32.png",
                                  "Switch to constraint selection mode");
            }
            return constraintSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// Edge ring, edge loop, face ring and group selection give separate 32px and 24px images,
    /// unlike the single-image descriptors above.
    /// </summary>
    public static UiCommand EdgeRingSelectionRibbonCmd
    {
        get
        {
            if (edgeRingSelectionRibbonCmd == null)
            {
                edgeRingSelectionRibbonCmd =
                    new UiCommand("EdgeRingSelectionCommand", typeof(Ribbon), "Edge Ring",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgeRingSel_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgeRingSel_24.png",
                                  "Switch to edge ring selection. [SubD command: ]");
            }
            return edgeRingSelectionRibbonCmd;
        }
    }

    public static UiCommand EdgeLoopSelectionRibbonCmd
    {
        get
        {
            if (edgeLoopSelectionRibbonCmd == null)
            {
                edgeLoopSelectionRibbonCmd =
                    new UiCommand("EdgeLoopSelectionCommand", typeof(Ribbon), "Edge Loop",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgeLoopSel_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgeLoopSel_24.png", "Switch to edge loop selection");
            }
            return edgeLoopSelectionRibbonCmd;
        }
    }

    public static UiCommand FaceRingSelectionRibbonCmd
    {
        get
        {
            if (faceRingSelectionRibbonCmd == null)
            {
                faceRingSelectionRibbonCmd =
                    new UiCommand("FaceRingSelectionCommand", typeof(Ribbon), "Face Ring",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_FaceRingSel_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_FaceRingSel_24.png",
                                  "Switch to face ring selection. [SubD command: ]");
            }
            return faceRingSelectionRibbonCmd;
        }
    }

    public static UiCommand ElementSelectionRibbonCmd
    {
        get
        {
            if (elementSelectionRibbonCmd == null)
            {
                elementSelectionRibbonCmd =
                    new UiCommand("ElementSelectionCommand", typeof(Ribbon), "Select Group",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_ElementSel_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_ElementSel_24.png",
                                  "Switch to face group selection");
            }
            return elementSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// The identifier "GeomObjectSelectAnyCommand" differs from the property name. Its 32px slot
    /// uses the ".Dark" image while its 24px slot does not.
    /// </summary>
    public static UiCommand AllSelectionRibbonCmd
    {
        get
        {
            if (allSelectionRibbonCmd == null)
            {
                allSelectionRibbonCmd =
                    new UiCommand("GeomObjectSelectAnyCommand", typeof(Ribbon), "Select Any",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_AnySel_32.Dark.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_AnySel_24.png", "Turns on all selection types");
            }
            return allSelectionRibbonCmd;
        }
    }

    /// <summary>
    /// The label, icons and tooltip come from TopoSelectAllCmd, the same command class that
    /// SelectAll sends when a GeomObject is present. The ribbon text and the action therefore come
    /// from one class.
    /// </summary>
    public static UiCommand GeomObjSelectAllCommand
    {
        get
        {
            if (geomObjectSelectAllCommand == null)
            {
                geomObjectSelectAllCommand =
                    new UiCommand("GeomObjSelectAllCommand", typeof(Ribbon), TopoSelectAllCmd.GetCommandName(),
                                  TopoSelectAllCmd.GetURI32Resource().ToString(),
                                  TopoSelectAllCmd.GetURI24Resource().ToString(), TopoSelectAllCmd.GetToolTip());
            }
            return geomObjectSelectAllCommand;
        }
    }

    /// <summary>
    /// Expand and contract selection each use one 32px image for both sizes and repeat the label as
    /// the tooltip.
    /// </summary>
    public static UiCommand ExpandSelectionCommand
    {
        get
        {
            if (expandSelectionCommand == null)
            {
                expandSelectionCommand =
                    new UiCommand("ExpandSelectionCommand", typeof(Ribbon),
                                  "Expand Selection",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_ExpandSelection_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_ExpandSelection_32.png", "Expand Selection");
            }
            return expandSelectionCommand;
        }
    }

    public static UiCommand ShrinkSelectionCommand
    {
        get
        {
            if (shrinkSelectionCommand == null)
            {
                shrinkSelectionCommand = new UiCommand("ShrinkSelectionCommand",
                                                       typeof(Ribbon), "Contract Selection",
                                                       @"avares://PowerSurfacingStudio/Resources/SubD/A_ShrinkSelection_32.png",
                                                       @"avares://PowerSurfacingStudio/Resources/SubD/A_ShrinkSelection_32.png", "Contract Selection");
            }
            return shrinkSelectionCommand;
        }
    }

    /// <summary>
    /// All display text comes from TopoSelectInvertCmd's static getters, in the same way as
    /// GeomObjSelectAllCommand.
    /// </summary>
    public static UiCommand GeomObjSelectInvertCommand
    {
        get
        {
            if (geomObjSelectInvertCommand == null)
            {
                geomObjSelectInvertCommand = new UiCommand("GeomObjSelectInvertCommand", typeof(Ribbon), TopoSelectInvertCmd.GetCommandName(),
                                                           TopoSelectInvertCmd.GetURI32Resource().ToString(), TopoSelectInvertCmd.GetURI24Resource().ToString(),
                                                           TopoSelectInvertCmd.GetToolTip()
                                                           );
            }
            return geomObjSelectInvertCommand;
        }
    }

    /// <summary>
    /// The tooltip states what the command needs: three selected edges on one edge loop, or three
    /// faces on one face loop. This descriptor only shows that text and checks nothing itself.
    /// </summary>
    public static UiCommand SelectPartialLoopCommand
    {
        get
        {
            if (selectPartialLoopCommand == null)
            {
                selectPartialLoopCommand =
                    new UiCommand("SelectPartialLoopCommand", typeof(Ribbon), "Select Partial Loop",
                                  "avares://PowerSurfacingStudio/Resources/SubD/A_PartialLoop_32.png",
                                  "avares://PowerSurfacingStudio/Resources/SubD/A_PartialLoop_32.png",
                                  "Given three edges or faces which lie on the same face/edge loop, select the part of the loop going from the first to the second and stopping at the third.  [SubD Command: requires either 3 selected edges on the same edge loop or 3 selected faces on the same face loop.]");
            }
            return selectPartialLoopCommand;
        }
    }

    /// <summary>
    /// Text and icons come from SelectCreasesCmd's static getters.
    /// </summary>
    public static UiCommand SelectCreasesCommand
    {
        get
        {
            if (selectCreasesCommand == null)
            {
                selectCreasesCommand =
                    new UiCommand("SelectCreasesCommand", typeof(Ribbon), SelectCreasesCmd.GetCommandName(),
                                  SelectCreasesCmd.GetURI32Resource().ToString(), SelectCreasesCmd.GetURI24Resource().ToString(),
                                  SelectCreasesCmd.GetToolTip());
            }
            return selectCreasesCommand;
        }
    }

    /// <summary>
    /// The toggle and the control-mesh descriptor share the S_CtrlMeshMode image, so they look the
    /// same in the ribbon and differ only by label and identifier.
    /// </summary>
    public static UiCommand DisplaySubdToggleRibbonCmd
    {
        get
        {
            if (displaySubdToggleRibbonCmd == null)
            {
                displaySubdToggleRibbonCmd =
                    new UiCommand("DisplaySubDToggleCommand", typeof(Ribbon), "Display SubD Toggle Command",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_CtrlMeshMode_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_CtrlMeshMode_32.png",
                                  "Toggle display of SubD and control mesh. [SubD command: ]");
            }
            return displaySubdToggleRibbonCmd;
        }
    }

    /// <summary>
    /// SubD, Control and SubD Cage are separate display descriptors. The toggle above is a fourth
    /// descriptor alongside them.
    /// </summary>
    public static UiCommand DisplaySubdRibbonCmd
    {
        get
        {
            if (displaySubdRibbonCmd == null)
            {
                displaySubdRibbonCmd =
                    new UiCommand("DisplaySubdCommand", typeof(Ribbon), "SubD",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_SubDMode_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_SubDMode_32.png", "Displays the SubD mesh");
            }
            return displaySubdRibbonCmd;
        }
    }

    public static UiCommand DisplayControlRibbonCmd
    {
        get
        {
            if (displayControlRibbonCmd == null)
            {
                displayControlRibbonCmd =
                    new UiCommand("DisplayControlCommand", typeof(Ribbon), "Control",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_CtrlMeshMode_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_CtrlMeshMode_32.png",
                                  "Displays the control mesh. [SubD command: ]");
            }
            return displayControlRibbonCmd;
        }
    }

    public static UiCommand DisplaySubdCageRibbonCmd
    {
        get
        {
            if (displaySubdCageRibbonCmd == null)
            {
                displaySubdCageRibbonCmd =
                    new UiCommand("DisplaySubdCageCommand", typeof(Ribbon), "SubD Cage",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_SubDPlusCageMode_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/S_SubDPlusCageMode_32.png",
                                  "Displays the SubD as the base mesh with a control mesh cage around it. [SubD command: no selection required.]");
            }
            return displaySubdCageRibbonCmd;
        }
    }

    /// <summary>
    /// Show Dimensions and Show Constraints load images named hide_…, and their tooltips describe
    /// them as toggles.
    /// </summary>
    public static UiCommand ShowDimensionsCmd
    {
        get
        {
            if (showDimensionsCmd == null)
            {
                showDimensionsCmd =
                    new UiCommand("ShowDimensionsCommand", typeof(Ribbon), "Show Dimensions",
                                  "avares://PowerSurfacingStudio/Resources/Sketch/hide_dimensions_32.png",
                                  "avares://PowerSurfacingStudio/Resources/Sketch/hide_dimensions_32.png", "Toggles Dimension Display");
            }
            return showDimensionsCmd;
        }
    }

    public static UiCommand ShowConstraintsCmd
    {
        get
        {
            if (showConstraintsCmd == null)
            {
                showConstraintsCmd =
                    new UiCommand("ShowConstraintsCommand", typeof(Ribbon), "Show Constraints",
                                  "avares://PowerSurfacingStudio/Resources/Sketch/hide_constraints_32.png",
                                  "avares://PowerSurfacingStudio/Resources/Sketch/hide_constraints_32.png", "Toggles Constraint Display");
            }
            return showConstraintsCmd;
        }
    }

    /// <summary>
    /// The labels are shortened to "Show F", "Show E" and "Show V". The full meaning is given only
    /// in each tooltip.
    /// </summary>
    public static UiCommand ShowFacesRibbonCmd
    {
        get
        {
            if (showFacesRibbonCmd == null)
            {
                showFacesRibbonCmd =
                    new UiCommand("ShowFacesCommand", typeof(Ribbon), "Show F",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_FacesVisible_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_FacesVisible_24.png", "Toggles Face Display");
            }
            return showFacesRibbonCmd;
        }
    }

    public static UiCommand ShowEdgesRibbonCmd
    {
        get
        {
            if (showEdgesRibbonCmd == null)
            {
                showEdgesRibbonCmd =
                    new UiCommand("ShowEdgesCommand", typeof(Ribbon), "Show E",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgesVisible_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_EdgesVisible_24.png", "Toggles Edge Displsy");
            }
            return showEdgesRibbonCmd;
        }
    }

    public static UiCommand ShowVerticesRibbonCmd
    {
        get
        {
            if (showVerticesRibbonCmd == null)
            {
                showVerticesRibbonCmd =
                    new UiCommand("ShowVerticesCommand", typeof(Ribbon), "Show V",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_VertexVisible_32.png",
                                  @"avares://PowerSurfacingStudio/Resources/SubD/A_VertexVisible_24.png", "Toggle Vertex Display");
            }
            return showVerticesRibbonCmd;
        }
    }

    /// <summary>
    /// Its tooltip refers to triangle edges although the label says polygons.
    /// </summary>
    public static UiCommand ShowPolygonsRibbonCmd
    {
        get
        {
            if (showPolygonsRibbonCmd == null)
            {
                showPolygonsRibbonCmd = new UiCommand("ShowPolygonsCommand", typeof(Ribbon),
                                                      "Show Polys",
                                                      @"avares://PowerSurfacingStudio/Resources/SubD/S_ShowPolys_32.png",
                                                      @"avares://PowerSurfacingStudio/Resources/SubD/S_ShowPolys_24.png", "Toggle Triangle Edge Display");
            }
            return showPolygonsRibbonCmd;
        }
    }

    /// <summary>
    /// Selects everything in the current context. It selects topology when a GeomObject is present
    /// and objects otherwise, then snaps the selection gizmo and repaints once.
    /// </summary>
    public static void SelectAll(object sender, ExecutedRoutedEventArgs e)
    {
        // The flag is raised for the whole body and cleared in finally, even if a step throws. If
        // a step does throw, the exception leaves the method and the final repaint below is
        // skipped.
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {
            // The context menu is cleared before the selection changes.
            GlobalCore.UICallback.ClearContextMenu(false);
            // When GeomObject is set, the select-all goes through a TopoSelectAllCmd sent on
            // AbsExecutive. Otherwise the open context's object executive selects whole objects.
            if (GeomObject != null)
            {
                var topoSelectAllCmd = new TopoSelectAllCmd(AbsExecutive);
                topoSelectAllCmd.Send();
                // Only AllGraphics is invalidated here, compared with ValidationTypes.All in the
                // face-editing handlers above.
                GeomObject.Invalidate(ValidationTypes.AllGraphics);
            }
            else
            {
                // Object-level path: this runs on Global.OpenContext.ObjectExec, and no
                // invalidation follows in this branch.
                VPGATopLevelObjects.Global.OpenContext.ObjectExec.SelectAll();
            }
            // Either branch can reach this point. The selection mode may be null, and in that case
            // the gizmo step is skipped.
            var vpgaSubObjectSelectionCmdMode = VPGATopLevelObjects.Global.GetSelectionCmdMode();
            if (vpgaSubObjectSelectionCmdMode != null)
			{
                // Moves the gizmo's placement to match the new selection, with both flags passed
                // as false.
                vpgaSubObjectSelectionCmdMode.SnapGizmoPlacementToSelection(false, false);
            }
        }
        finally
        {
            // Repaints must be turned back on before the call below, so that the single repaint at
            // the end can take effect.
            GlobalCore.RepaintAllViewsDisabled = false;
        }
        // One repaint of every view after all selection work is done, instead of one repaint per
        // step.
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Always reports the command as runnable and marks the query handled, whatever the current
    /// selection or editing object.
    /// </summary>
    private static void selectInvert_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = true;
        e.CanExecute = true;
    }
}
