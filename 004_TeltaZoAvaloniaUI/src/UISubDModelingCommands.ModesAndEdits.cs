/*
 * Decides whether sub-object editing commands are enabled, and defines the ribbon commands for
 * ending, cancelling, sewing, hiding, filling and symmetry edits. Each CanExecute handler first
 * sets e.Handled and e.CanExecute to false. It then gates on a mode test (InSubDSelectionMode,
 * InMeshSelectionMode or InGeomSelectionMode) that reads the active object's CommandModeManager,
 * and finally tests the size or shape of the current selection. Several handlers chain narrower
 * handlers on the same event args and stop once one enables, so call order decides which result
 * survives. The command properties each build a UiCommand on first read and cache it in a static
 * field, so every caller shares one instance.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using System.Linq.Expressions;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        #region CanExecute Routines


        /// <summary>
        /// Enables when the SubD executive has a non-empty selection in SubD selection mode, or
        /// when the Brep executive's current selection is a face selection with at least one face.
        /// Both blocks only ever set the flags to true, so a true from the first block is not
        /// cleared by the second.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexOrBrepFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starting from disabled and unhandled means each path only has to set the flags when
            // it enables.
            e.Handled = false;
            e.CanExecute = false;

            if (SubdExecutive != null)
            {
                // Returning here when SubD selection mode is off also skips the Brep face check
                // below, so the handler stays disabled even if Brep faces are selected.
                if (!UISubDModelingCommands.InSubDSelectionMode())
                    return;
                if (SubdExecutive.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }

            if (BrepExecutive != null)
            {
                // The `as` cast gives null for any selection that is not a FaceSelection, so only
                // face selections can enable through this branch.
                FaceSelection selfaces = BrepExecutive.CurrentSelection as FaceSelection;
                if (selfaces != null && selfaces.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// Considers only the SubD selection, with no Brep or mesh fallback.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // InSubDSelectionMode returns false when SubdExecutive is null, so the count call
            // below only runs with an executive present.
            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;

            if (SubdExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks the SubD selection and then the mesh selection. Either one that is non-empty
        /// while its object is in selection mode enables the command.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexOrMeshFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (SubdObject != null)
            {
                // InSubDSelectionMode also requires SubdExecutive, so passing it guarantees an
                // executive for the count call.
                if (!UISubDModelingCommands.InSubDSelectionMode())
                    return;
                if (SubdExecutive.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }

            if (MeshObject != null)
            {
                // A return here stops only the mesh check. It does not undo a true already set by
                // the SubD block above.
                if (!UISubDModelingCommands.InMeshSelectionMode())
                    return;
                if (MeshObject.MeshExec.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }

            }
        }

        /// <summary>
        /// Enables for any non-empty edge or face selection, but a vertex selection needs at least
        /// two vertices. One selected vertex gives totalCount 1 and stays disabled, while two
        /// vertices or a single edge enable the command.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrMultipleVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;

            // The count is read once and used for both the zero test and the type-specific
            // threshold.
            int totalCount = SubdExecutive.GetSelectionCount();
            if (totalCount == 0)
                return;

            // Only the selection's topology type picks the threshold; the count itself is the
            // executive's total.
            if (SubdExecutive.CurrentSelection.SelectionType == TopologyType.Vertex)
            {
                if (totalCount > 1)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    return;
                }
            }
            else if (totalCount > 0)
            {
                // Reached for any non-vertex selection. The zero case has already returned, so any
                // count of one or more enables here.
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Return true if GeomObject exists and CurrentCommandMode is selection mode
        /// </summary>
        public static bool InGeomSelectionMode()
        {
            // Both GeomObject and AbsExecutive must exist. The mode test below alone would not
            // guarantee an executive for callers to query.
            if (GeomObject == null || AbsExecutive == null)
                return false;
            if (GeomObject.CommandModeManager.CurrentCommandMode == null)
                return false;

            // `is` accepts VPGASubObjectSelectionCmdMode and any subclass of it, unlike the exact
            // GetType comparisons in the SubD and mesh mode tests further down.
            if (!(GeomObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return false;
            return true;
        }


        public static void CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // The cheap null and HasAnySelection tests come first, so the mode lookup and count
            // only run when something is selected.
            if (GeomObject == null || AbsExecutive == null || !AbsExecutive.HasAnySelection)
                return;
            if (!UISubDModelingCommands.InGeomSelectionMode())
                return;
            if (AbsExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Runs the geometry edge check and then the face check on the same event args; the first
        /// one that enables decides the result.
        /// </summary>
        public static void CanExecuteSelectedGeomEdgeOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (GeomObject == null || AbsExecutive == null || !AbsExecutive.HasAnySelection)
                return;
            if (!UISubDModelingCommands.InGeomSelectionMode())
                return;

            CanExecuteSelectedGeomEdgeCommand(sender, e);
            // Returning on an enabled edge result keeps the edge outcome final, because the face
            // check never runs.
            if (e.CanExecute)
                return;

            CanExecuteSelectedGeomFaceCommand(sender, e);
        }




        /// <summary>
        /// Uses the same chaining as the geometry variant, for SubD: it tries edge, then face, then
        /// vertex, and stops at the first check that sets CanExecute.
        /// </summary>
        public static void CanExecuteSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;

            CanExecuteSubDEdgeCommand(sender, e);
            if (e.CanExecute)
                return;

            CanExecuteSubDFaceCommand(sender, e);
            if (e.CanExecute)
                return;

            CanExecuteSubDVertexCommand(sender, e);
        }


        /// <summary>
        /// Enables only for an edge selection that splits into exactly two groups of equal edge
        /// count. For example, two loops of 8 edges each enable the command, while loops of 8 and 6
        /// edges do not.
        /// </summary>
        public static void CanExecuteSelected2EdgeGroupCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;

            PolyEdgeSelection selEdges = SubdExecutive.CurrentSelection as PolyEdgeSelection;
            if (selEdges != null)
            {
                IwTGroups<IwPolyEdge> edgegroups = new IwTGroups<IwPolyEdge>();
                // Edges are grouped by vertex adjacency using VertexAdjacencyByTypeGrouping; Size
                // then counts the resulting groups.
                edgegroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selEdges.GetSelectedEdges(false), IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
                if (edgegroups.Size == 2)
                {
                    IwTArray<IwPolyEdge> firstGroup = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> secondGroup = new IwTArray<IwPolyEdge>();

                    // Indices 0 and 1 are valid here because Size was just checked to be 2.
                    edgegroups.GetObjectsInGroup(0, firstGroup);
                    edgegroups.GetObjectsInGroup(1, secondGroup);
                    // Only the group sizes are compared. The order and position of edges within
                    // each group are not examined.
                    if (firstGroup.Size == secondGroup.Size)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }
            }
        }

        /// <summary>
        /// Enables for a face selection forming exactly two edge-grouped face groups, or for an
        /// edge selection forming exactly two vertex-adjacent edge groups. Unlike
        /// CanExecuteSelected2EdgeGroupCommand, the two groups need not be the same size.
        /// </summary>
        public static void CanExecuteSelected2FaceGroupOr2EdgeGroupCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;


            // Filled in place by GetAdjacentFaceGroups with the EdgeGrouping type; its Size is
            // then the number of face groups.
            IwTGroups<IwPolyFace> finalfacegroups = new IwTGroups<IwPolyFace>();
            PolyFaceSelection selFace = SubdExecutive.CurrentSelection as PolyFaceSelection;
            // Grouping is only attempted for fewer than 1000 selected faces. With 1000 or more,
            // the face path leaves the command disabled.
            if (selFace != null && selFace.GetSelectionCount() < 1000)
            {
                IwPolyModelerFunctions.GetAdjacentFaceGroups(selFace.GetSelectedFaces(), IwPolyFaceGroupingType.EdgeGrouping, finalfacegroups);
                if (finalfacegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            // Runs whatever the face block found. It can only add a true and never clears one
            // already set.
            PolyEdgeSelection selEdges = SubdExecutive.CurrentSelection as PolyEdgeSelection;
            if (selEdges != null)
            {
                IwTGroups<IwPolyEdge> edgegroups = new IwTGroups<IwPolyEdge>();
                edgegroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selEdges.GetSelectedEdges(false), IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
                if (edgegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }


        }

        /// <summary>
        /// Applies the same two-group rules as the previous handler, with one extra condition for
        /// face selections: every edge of every face in the groups must be manifold.
        /// </summary>
        public static void CanExecuteSelected2FaceGroupOr2EdgeGroupForBridgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;


            IwTGroups<IwPolyFace> finalfacegroups = new IwTGroups<IwPolyFace>();
            PolyFaceSelection selFace = SubdExecutive.CurrentSelection as PolyFaceSelection;
            if (selFace != null && selFace.GetSelectionCount() < 1000)
            {
                IwPolyModelerFunctions.GetAdjacentFaceGroups(selFace.GetSelectedFaces(), IwPolyFaceGroupingType.EdgeGrouping, finalfacegroups);

                // make sure selected faces are 1 edge deep from the boundary
                // we'll call these faces outerRings
                // get all the outer rings into one group called oRingFaces
                IwTArray<IwPolyFace> oRingFaces = new IwTArray<IwPolyFace>();
                // Each pass loads group i into oRingFaces and tests every edge of those faces.
                for (int i = 0; i < finalfacegroups.Size; i++)
                {
                    finalfacegroups.GetObjectsInGroup(i, oRingFaces);
                    foreach (IwPolyFace polyFace in oRingFaces)
                    {
                        // The first non-manifold edge returns at once. CanExecute stays false, and
                        // the edge-group check below is skipped as well.
                        foreach (IwPolyEdge polyEdge in polyFace.GetPolyEdges())
                            if (!polyEdge.IsManifold())
                                return;
                    }
                }

                // Reached only when every tested edge is manifold, so the two-group rule applies
                // only to such face selections.
                if (finalfacegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }

            // Edge selections are not put through the manifold test; two vertex-adjacent groups
            // are enough.
            PolyEdgeSelection selEdges = SubdExecutive.CurrentSelection as PolyEdgeSelection;
            if (selEdges != null)
            {
                IwTGroups<IwPolyEdge> edgegroups = new IwTGroups<IwPolyEdge>();
                edgegroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selEdges.GetSelectedEdges(false), IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
                if (edgegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }


        }




        /// <summary>
        /// Test if SubdObject exists,  SubdExecutive exists, and CurrentCommandMode is selection mode
        /// </summary>
        public static bool InAnySubDSelectionMode()
        {
            // Both the object and its executive must exist before the command mode is read.
            if (SubdObject == null || SubdExecutive == null)
                return false;
            if (SubdObject.CommandModeManager.CurrentCommandMode == null)
                return false;

            // `is` also accepts subclasses of VPGASubDSubObjectSelectionCmdMode, whereas
            // InSubDSelectionMode requires the exact type.
            if (SubdObject.CommandModeManager.CurrentCommandMode is VPGASubDSubObjectSelectionCmdMode)
                return true;

            return false;
        }

        /// <summary>
        /// Return true if VPGALevelofDetailCmdMode is active
        /// </summary>
        public static bool InSubDLevelOfDetailMode()
        {
            if (SubdObject == null || SubdExecutive == null)
                return false;

            // Exact type comparison, so a mode derived from VPGALevelOfDetailCmdMode does not
            // count. The null test comes first so that GetType is never called on null.
            if (SubdObject.CommandModeManager.CurrentCommandMode == null ||
                SubdObject.CommandModeManager.CurrentCommandMode.GetType() != typeof(VPGALevelOfDetailCmdMode))
                return false;

            return true;
        }


        /// <summary>
        /// Return true if subdObject, subdexec and subobject selection mode exists
        /// </summary>
        public static bool InSubDSelectionMode()
        {
            if (SubdObject == null || SubdExecutive == null)
                return false;

            // Exact type match: a derived selection mode returns false here but true from
            // InAnySubDSelectionMode. Every SubD-gated handler above uses this stricter test.
            if (SubdObject.CommandModeManager.CurrentCommandMode == null ||
                SubdObject.CommandModeManager.CurrentCommandMode.GetType() != typeof(VPGASubDSubObjectSelectionCmdMode))
                return false;

            return true;
        }

        /// <summary>
        /// Mesh objects are tested against the same VPGASubDSubObjectSelectionCmdMode type as SubD
        /// objects. No executive is checked, so callers reach MeshObject.MeshExec without a
        /// separate null test.
        /// </summary>
        public static bool InMeshSelectionMode()
        {
            if (MeshObject == null)
                return false;

            if (MeshObject.CommandModeManager.CurrentCommandMode == null ||
                MeshObject.CommandModeManager.CurrentCommandMode.GetType() != typeof(VPGASubDSubObjectSelectionCmdMode))
                return false;

            return true;
        }

        /// <summary>
        /// With symmetry active, CanExecuteSelectedGeomFaceCommand decides. Otherwise
        /// CanExecuteSelectedSubDFace2PlusCommand runs first, and
        /// CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand runs only if the first left e.Handled
        /// false.
        /// </summary>
        public static void CanExecuteSelectedGeomFace2ConsiderSymmetry(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!UISubDModelingCommands.InSubDSelectionMode())
                return;

            if (SubdExecutive.UsingSymmetry)
                CanExecuteSelectedGeomFaceCommand(sender, e);
            else
            {
                CanExecuteSelectedSubDFace2PlusCommand(sender, e);
                // The fallback tests Handled rather than CanExecute, so a handler that sets
                // Handled without enabling also stops it.
                if (!e.Handled)
                    CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand(sender, e);
            }
        }


        #endregion


        #region Surfacer SubD Edit Commands
        //////////////////////////////////////
        // Surfacer SubD Edit Commands

        public static UiCommand EndEditingCommand
        {
            // Built on first read and stored in endEditingCommand; later reads return that same
            // instance, so ribbon items and bindings share one command object. The _32 and _24
            // resource paths are passed in that order.
            get
            {
                if (endEditingCommand == null)
                    endEditingCommand = new UiCommand("EndEditingCommand", typeof(Ribbon), "End Editing",
                        "avares://PowerSurfacingStudio/Resources/S_EndEditing_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_EndEditing_24.png",
                        "Finish editing this object and return to object level");
                return endEditingCommand;
            }
        }

        public static UiCommand CancelEditingCommand
        {
            // Uses the same lazy pattern, cached in cancelEditingCommand.
            get
            {
                if (cancelEditingCommand == null)
                    cancelEditingCommand = new UiCommand("CancelEditingCommand", typeof(Ribbon), "Cancel Editing",
                        "avares://PowerSurfacingStudio/Resources/delete_32.png",
                        "avares://PowerSurfacingStudio/Resources/delete_24.png",
                        "Cancel Editing and return to previous state of the object");
                return cancelEditingCommand;
            }
        }

        public static UiCommand FaceGroupCommand
        {
            // Cached in surfaceBoundaryCommand, a field named differently from the property and
            // from its command name string.
            get
            {
                if (surfaceBoundaryCommand == null)
                    surfaceBoundaryCommand = new UiCommand("FaceGroupCommand", typeof(Ribbon), "Define Face Group",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_DefineFaceGroup_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_DefineFaceGroup_24.png",
                        "Define a surface boundary with the current selection that will be used during the conversion to Brep objects.");
                return surfaceBoundaryCommand;
            }
        }

        public static UiCommand ClearFaceGroupsCommand
        {
            // Cached in clearFaceGroupsCommand on first read.
            get
            {
                if (clearFaceGroupsCommand == null)
                    clearFaceGroupsCommand = new UiCommand("ClearFaceGroupsCommand", typeof(Ribbon), "Clear Selected Face Group",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ClearSelectedFaceGroup_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ClearSelectedFaceGroup_24.png",
                        "Clear all surface boundaries that were previously defined. [SubD command: no selection required]");
                return clearFaceGroupsCommand;
            }
        }

        public static UiCommand ClearAllFaceGroupsCommand
        {
            // Cached in its own field clearAllFaceGroupsCommand, separate from the cache behind
            // ClearFaceGroupsCommand.
            get
            {
                if (clearAllFaceGroupsCommand == null)
                    clearAllFaceGroupsCommand = new UiCommand("ClearFaceGroupsCommand", typeof(Ribbon), "Clear All Face Groups",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ClearAllFaceGroups_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ClearAllFaceGroups_24.png",
                        "Clear All Boundary");
                return clearAllFaceGroupsCommand;
            }
        }

        public static UiCommand RepositionObjectCommand
        {
            get
            {
                if (repositionObjectCommand == null)
                    repositionObjectCommand = new UiCommand("RepositionObjectCommand", typeof(Ribbon), "Reposition",
                        "avares://PowerSurfacingStudio/Resources/S_Reposition_24.png",
                        "avares://PowerSurfacingStudio/Resources/S_Reposition_24.png",
                        "Reposition the selected object");
                return repositionObjectCommand;
            }
        }

        public static UiCommand GeomRemoveCommand
        {
            // The label, both icons and the tooltip come from TopoRemoveCmd's static getters, so
            // the ribbon text follows that command class. The URIs are turned into strings to
            // match the literal paths used by the other commands.
            get
            {
                if (geomRemoveCommand == null)
                    geomRemoveCommand = new UiCommand("GeomEraseCommand", typeof(Ribbon), TopoRemoveCmd.GetCommandName(),
                        TopoRemoveCmd.GetURI32Resource().ToString(),
                        TopoRemoveCmd.GetURI24Resource().ToString(),
                        TopoRemoveCmd.GetToolTip());
                return geomRemoveCommand;
            }
        }


        // edge editing commands
        public static UiCommand SubDSewGroupCommand
        {
            // Built from the same label, icons and tooltip as SubDSewCommand, but cached in
            // subDSewGroupCommand, so the two properties return distinct objects.
            get
            {
                if (subDSewGroupCommand == null)
                    subDSewGroupCommand = new UiCommand("SubDSewGroupCommand", typeof(Ribbon), "Sew All",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_SewAll_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_SewAll_24.png",
                        "Sew all of the edges in the SubD object. [SubD command: no selection required.]");
                return subDSewGroupCommand;
            }
        }

        public static UiCommand SubDSewCommand
        {
            // Cached in subDSewCommand, independent of SubDSewGroupCommand.
            get
            {
                if (subDSewCommand == null)
                    subDSewCommand = new UiCommand("SubDSewCommand", typeof(Ribbon), "Sew All",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_SewAll_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_SewAll_24.png",
                        "Sew all of the edges in the SubD object. [SubD command: no selection required.]");
                return subDSewCommand;
            }
        }

        public static UiCommand SubDSewSelectedCommand
        {
            // One _24 resource fills both image slots.
            get
            {
                if (subDSewSelectedCommand == null)
                    subDSewSelectedCommand = new UiCommand("SubDSewSelectedCommand", typeof(Ribbon), "Sew",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Sew_24.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Sew_24.png",
                        "Sew the edges of current sub-object selection. [SubD command: requires selected edges or faces]");
                return subDSewSelectedCommand;
            }
        }

        public static UiCommand SubDUnSewSelectedCommand
        {
            get
            {
                if (subDUnSewSelectedCommand == null)
                    subDUnSewSelectedCommand = new UiCommand("SubDUnSewSelectedCommand", typeof(Ribbon), "UnSew",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_UnSew_24.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_UnSew_24.png",
                        "Unsew the current selection. [SubD command: requires selected edges or faces.]");
                return subDUnSewSelectedCommand;
            }
        }

        public static UiCommand SubDIsolateOpenEdgesCommand
        {
            // One _32 resource fills both image slots, and the instance is cached in
            // subDIsolateOpenEdgesCommand.
            get
            {
                if (subDIsolateOpenEdgesCommand == null)
                    subDIsolateOpenEdgesCommand = new UiCommand("SubDIsolateOpenEdgesCommand", typeof(Ribbon), "Isolate Open Edges",
                        "avares://PowerSurfacingStudio/Resources/SubD/IsolateOpenEdges_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/IsolateOpenEdges_32.png",
                        "Toggle isolation of open edges in the Sub-D and Mesh [SubD RE command:]");
                return subDIsolateOpenEdgesCommand;
            }
        }

        public static UiCommand SubDIsolateSelfIntersectionsCommand
        {
            // Follows the same lazy pattern, cached in subDIsolateSelfIntersectionsCommand, with
            // one resource for both image slots.
            get
            {
                if (subDIsolateSelfIntersectionsCommand == null)
                    subDIsolateSelfIntersectionsCommand = new UiCommand("SubDIsolateSelfIntersectionsCommand", typeof(Ribbon), "Isolate Self Intersections",
                        "avares://PowerSurfacingStudio/Resources/SubD/isolateIntersecting_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/isolateIntersecting_32.png",
                        "Toggle isolation of self intersections in the Sub-D and Mesh [SubD RE command:]");
                return subDIsolateSelfIntersectionsCommand;
            }
        }


        // hide commands
        public static UiCommand GeomObjHideFacesCommand
        {
            // The property is named for geometry objects, but its command name string is
            // "SubDHideFacesCommand" and it caches in subDHideFacesCommand.
            get
            {
                if (subDHideFacesCommand == null)
                    subDHideFacesCommand = new UiCommand("SubDHideFacesCommand", typeof(Ribbon), "Hide",
                        "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_HideSelection_24.png",
                        "Hide the current selection");
                return subDHideFacesCommand;
            }
        }

        public static UiCommand SubDUnHideSelectedFacesCommand
        {
            // Reuses the hide-selection icons of GeomObjHideFacesCommand but keeps its own cached
            // instance in subDUnHideSelectedFacesCommand.
            get
            {
                if (subDUnHideSelectedFacesCommand == null)
                    subDUnHideSelectedFacesCommand = new UiCommand("SubDUnHideSelectedFacesCommand", typeof(Ribbon), "Un-hide Selected",
                        "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_HideSelection_24.png",
                        "Unhide all");
                return subDUnHideSelectedFacesCommand;
            }
        }

        public static UiCommand GeomObjUnHideAllFacesCommand
        {
            // Cached in subDUnHideAllFacesCommand and uses the unhide-all icons.
            get
            {
                if (subDUnHideAllFacesCommand == null)
                    subDUnHideAllFacesCommand = new UiCommand("SubDUnHideAllFacesCommand", typeof(Ribbon), "Un-hide",
                        "avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_UnhideAll_24.png",
                        "Unhide all");
                return subDUnHideAllFacesCommand;
            }
        }

        // Face Editing Commands
        public static UiCommand SubDFaceFromLaminaLoopsCommand
        {
            // The three fill commands share the same S_Fill icons and differ only in name, label
            // and tooltip.
            get
            {
                if (subDFaceFromLaminaLoopsCommand == null)
                    subDFaceFromLaminaLoopsCommand = new UiCommand("SubDFaceFromLaminaLoopsCommand", typeof(Ribbon), "Make Face",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Fill_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Fill_24.png",
                        "Fill one or more lamina edge loops with a face. [SubD command: Requires one open edge to be selected.  First edge is outer loop.]");
                return subDFaceFromLaminaLoopsCommand;
            }
        }

        public static UiCommand SubDQuadFillLaminaLoopsCommand
        {
            get
            {
                if (subDQuadFillLaminaLoopsCommand == null)
                    subDQuadFillLaminaLoopsCommand = new UiCommand("SubDQuadFillLaminaLoopsCommand", typeof(Ribbon), "Quad Fill",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Fill_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Fill_24.png",
                        "Fill one or more holes in a SubD with quad faces. [SubD command: Requires one open edge to be selected for each hole to fill.]");
                return subDQuadFillLaminaLoopsCommand;
            }
        }

        public static UiCommand SubDFillLaminaLoopsCommand
        {
            get
            {
                if (subDFillLaminaLoopsCommand == null)
                    subDFillLaminaLoopsCommand = new UiCommand("SubDFillLaminaLoopsCommand", typeof(Ribbon), "Face Fill",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Fill_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Fill_24.png",
                        "Fill one or more holes in a SubD with a single face. [SubD command: Requires one open edge to be selected for each hole to fill.]");
                return subDFillLaminaLoopsCommand;
            }
        }

        // Symmetry Commands
        public static UiCommand SubDOnToSymmetryPlaneCommand
        {
            // Text and icons come from OnToSymmetryPlaneCmd's static getters; the instance is
            // cached in subDAddToSymmetryCommand.
            get
            {
                if (subDAddToSymmetryCommand == null)
                    subDAddToSymmetryCommand = new UiCommand("SubDOnToSymmetryPlaneCommand", typeof(Ribbon), OnToSymmetryPlaneCmd.GetCommandName(),
                        OnToSymmetryPlaneCmd.GetURI32Resource().ToString(),
                        OnToSymmetryPlaneCmd.GetURI24Resource().ToString(),
                        OnToSymmetryPlaneCmd.GetToolTip());
                return subDAddToSymmetryCommand;
            }
        }

        public static UiCommand SubDOffSymmetryPlaneCommand
        {
            // Text and icons come from OffSymmetryPlaneCmd and are cached in
            // subDOffSymmetryPlaneCommand.
            get
            {
                if (subDOffSymmetryPlaneCommand == null)
                    subDOffSymmetryPlaneCommand = new UiCommand("SubDOffSymmetryPlaneCommand", typeof(Ribbon), OffSymmetryPlaneCmd.GetCommandName(),
                        OffSymmetryPlaneCmd.GetURI32Resource().ToString(),
                        OffSymmetryPlaneCmd.GetURI24Resource().ToString(),
                        OffSymmetryPlaneCmd.GetToolTip());
                return subDOffSymmetryPlaneCommand;
            }
        }

        public static UiCommand RemoveSymmetryCommand
        {
            // Text and icons come from RemoveSymmetryCmd; the command name string starts with a
            // lowercase letter, as given.
            get
            {
                if (removeSymmetryCommand == null)
                    removeSymmetryCommand = new UiCommand("removeSymmetryCommand", typeof(Ribbon), RemoveSymmetryCmd.GetCommandName(),
                        RemoveSymmetryCmd.GetURI32Resource().ToString(),
                        RemoveSymmetryCmd.GetURI24Resource().ToString(),
                        RemoveSymmetryCmd.GetToolTip());
                return removeSymmetryCommand;
            }
        }

        public static UiCommand UnifySymmetryCommand
        {
            // Text and icons come from UnifySymmetryCmd and are cached in unifySymmetryCommand.
            get
            {
                if (unifySymmetryCommand == null)
                    unifySymmetryCommand = new UiCommand("unifySymmetryCommand", typeof(Ribbon), UnifySymmetryCmd.GetCommandName(),
                        UnifySymmetryCmd.GetURI32Resource().ToString(),
                        UnifySymmetryCmd.GetURI24Resource().ToString(),
                        UnifySymmetryCmd.GetToolTip());
                return unifySymmetryCommand;
            }
        }

        public static UiCommand EditSymmetryPlaneCommand
        {
            // Built from literal resource paths and cached in editSymmetryPlaneCommand.
            get
            {
                if (editSymmetryPlaneCommand == null)
                    editSymmetryPlaneCommand = new UiCommand("EditSymmetryPlaneCommand", typeof(Ribbon), "Edit Mirror Plane",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_EditMirrorPlane_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_EditMirrorPlane_24.png",
                        "Edit the Mirror Plane position and orientation. [SubD command: requires existing mirror operation.]");
                return editSymmetryPlaneCommand;
            }
        }

        public static UiCommand ToggleSymmetryDisplayCommand
        {
            // Built from literal resource paths and cached in toggleSymmetryDisplayCommand.
            get
            {
                if (toggleSymmetryDisplayCommand == null)
                    toggleSymmetryDisplayCommand = new UiCommand("toggleSymmetryDisplayCommand", typeof(Ribbon), "Toggle Mirror",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ToggleMirror_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ToggleMirror_24.png",
                        "Toggle display of other side of mirror. [SubD command: requires exising mirror operation.]");
                return toggleSymmetryDisplayCommand;
            }
        }

        public static UiCommand SubDCreateSymmetryCommand
        {
            // Built from literal resource paths and cached in subDCreateSymmetryCommand.
            get
            {
                if (subDCreateSymmetryCommand == null)
                    subDCreateSymmetryCommand = new UiCommand("SubDCreateSymmetryCommand", typeof(Ribbon), "Mirror",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Mirror_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_Mirror_24.png",
                        "Start the Mirror command mode which uses selected geometry to define the initial mirror plane. [SubD command: requires objects selected which define a mirror plane.]");
                return subDCreateSymmetryCommand;
            }
        }

        public static UiCommand SubDCreateRotationalSymmetryCommand
        {
            // One _32 resource fills both image slots, and the instance is cached in
            // subDCreateRotationalSymmetryCommand.
            get
            {
                if (subDCreateRotationalSymmetryCommand == null)
                    subDCreateRotationalSymmetryCommand = new UiCommand("SubDCreateRotationalSymmetryCommand", typeof(Ribbon), "Rotational",
                        "avares://PowerSurfacingStudio/Resources/SubD/RotationalSymmetry_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/RotationalSymmetry_32.png",
                        "Start the Rotational Symmetry command mode which uses selected geometry to define the initial rotational axis. [SubD command: requires objects selected which define a rotational axis.]");
                return subDCreateRotationalSymmetryCommand;
            }
        }
        #endregion

    }

}
