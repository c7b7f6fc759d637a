/*
 * Decides when subdivision-surface editing commands may run in WPF command routing, and lazily
 * builds the Actipro ribbon commands those handlers serve. Every CanExecute handler here first
 * sets Handled and CanExecute to false and returns unless InSubDSelectionMode holds. The handlers
 * then read SubdExecutive.CurrentSelection, split the selected edges or faces into laminar
 * adjacency groups through IwPolyModelerFunctions, and enable the command only for particular
 * group counts. Some handlers chain other CanExecute handlers of the class in a fixed order, and a
 * later check runs only while an earlier one left the flags unset. The mode queries read
 * SubdObject, SubdExecutive or MeshObject and the type of the current command mode. Each ribbon
 * property stores its command in a private static field on the first get and returns that same
 * instance on every later get.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphics.Interfaces;
using Teltazo.VPGAGraphics.Objects;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.WPFCommon;
using Teltazo.VPGASubObjectCommands.Exceptions;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.SubObject;




namespace Teltazo.WPFSubD
{
    /// <summary>
    /// Acts as a proxy between UI commands and Core modeling commands for Subd.
    /// </summary>
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Determines whether or not an edge, face or vertex command can execute.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteSubDEdgeOrFaceOrVertexCommand(Object sender, CanExecuteRoutedEventArgs e)
        {
            // Resetting both flags first means every early return below leaves the command
            // disabled and unhandled, so routing can go on to other handlers.
            e.Handled = false;
            e.CanExecute = false;

            #region Boilerplate check
            // The exact-type selection test is used, so a derived selection mode or any other
            // command mode disables the command here.
            if (!InSubDSelectionMode())
            {
                return;
            }
            #endregion

            // The checks run in the order edge, face, vertex on the same event args. Each later
            // check runs only while CanExecute is still false, so the first check that enables the
            // command ends the chain.
            CanExecuteSubDEdgeCommand(sender, e);

            if (e.CanExecute)
            {
                return;
            }

            CanExecuteSubDFaceCommand(sender, e);

            if (e.CanExecute)
            {
                return;
            }

            // No test follows this call, so whatever the vertex check leaves in the args is the
            // final result.
            CanExecuteSubDVertexCommand(sender, e);
        }

        #region SewSurfaceGroupsCommand

        /// <summary>
        /// Determines whether or not a command needing two equally sized edge groups can execute.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteSelected2EdgeGroupCommand(Object sender, CanExecuteRoutedEventArgs e)
        {
            // Both flags start false, so any selection that fails a test below leaves the command
            // disabled and unhandled.
            e.Handled = false;
            e.CanExecute = false;

            #region Boilerplate check
            if (!InSubDSelectionMode())
            {
                return;
            }
            #endregion

            #region Extended subd mode edge selection check
            //Extended subd mode check for polyedge selection
            PolyEdgeSelection p = SubdExecutive.CurrentSelection as PolyEdgeSelection;
            // Only a polyedge selection can enable this command. A face selection, a vertex
            // selection or no selection makes the as-cast yield null and leaves the flags false.
            if (p != null)
            {
                // This empty instance is replaced on the next line by the groups that
                // GetAdjacentEdgeGroups returns.
                IwTGroups<IwPolyEdge> iwpolyedge1 = new IwTGroups<IwPolyEdge>();
                // Splits the selected edges into laminar adjacency groups, so connected runs of
                // selected edges end up in the same group. The false argument is passed to
                // GetSelectedEdges as it stands.
                iwpolyedge1 = IwPolyModelerFunctions.GetAdjacentEdgeGroups(p.GetSelectedEdges(false), IwPolyEdgeGroupingType.IwPolyEdgeGroupingTypeLaminar);
                // Exactly two groups are required. For example, three separate selected edge runs
                // give Size 3, and one connected run gives Size 1; both leave the command
                // disabled.
                if (iwpolyedge1.Size == 2)
                {
                    IwTArray<IwPolyEdge> iwpolyedgearray1 = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> iwpolyedgearray2 = new IwTArray<IwPolyEdge>();
                    // The two groups are copied out by index into separate arrays so their edge
                    // counts can be compared.
                    iwpolyedge1.GetObjectsInGroup(0, iwpolyedgearray1);
                    iwpolyedge1.GetObjectsInGroup(1, iwpolyedgearray2);
                    // The two groups must hold the same number of edges: groups of 4 and 4 edges
                    // enable the command, while 4 and 5 do not. Setting Handled as well stops
                    // routing at this handler.
                    if (iwpolyedgearray1.Size == iwpolyedgearray2.Size)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }
            }
            #endregion
        }

        #endregion

        #region SelectedSurface2FaceGroupCommand

        /// <summary>
        /// Determines whether or not the SelectedSurface2FaceGroupCommand can execute.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteSelected2FaceGroupOr2EdgeGroupCommand(Object sender, CanExecuteRoutedEventArgs e)
        {
            // Both flags start false; the face check and the edge check below can only switch them
            // to true.
            e.Handled = false;
            e.CanExecute = false;

            #region Boilerplate check
            if (!InSubDSelectionMode())
            {
                return;
            }
            #endregion

            // The container is passed to GetAdjacentFaceGroups rather than assigned from it, and
            // its Size is read after that call.
            IwTGroups<IwPolyFace> facegroups = new IwTGroups<IwPolyFace>();

            #region Polyface selection check
            PolyFaceSelection faceSelection = SubdExecutive.CurrentSelection as PolyFaceSelection;
            // Face selections of 1000 faces or more skip the grouping entirely and stay disabled.
            // A selection of 999 faces is grouped, and one of 1000 is not.
            if (faceSelection != null && faceSelection.GetSelectionCount() < 1000)
            {
                IwPolyModelerFunctions.GetAdjacentFaceGroups(faceSelection.GetSelectedFaces(), IwPolyFaceGroupingType.IwPolyFaceGroupingTypeLaminar, facegroups);
                // Exactly two laminar face groups enable the command. A single connected patch
                // gives Size 1 and stays disabled.
                if (facegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            #endregion

            #region EXTENDED SUBD MODE. polyedge selection check.

            //looking for an extended subd selection
            PolyEdgeSelection polyedgeSelection = SubdExecutive.CurrentSelection as PolyEdgeSelection;
            // This block does not reset the flags, so it can only enable the command and never
            // undo what the face check set.
            if (polyedgeSelection != null)
            {
                IwTGroups<IwPolyEdge> edgegroups = new IwTGroups<IwPolyEdge>();

                edgegroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(polyedgeSelection.GetSelectedEdges(false), IwPolyEdgeGroupingType.IwPolyEdgeGroupingTypeLaminar);

                // Unlike CanExecuteSelected2EdgeGroupCommand, the two edge groups need not hold
                // the same number of edges here. Groups of 3 and 7 edges enable the command.
                if (edgegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            #endregion
        }

        /// <summary>
        /// Determines whether or not the SelectedSurface2FaceGroupCommand can execute for bridging purposes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteSelected2FaceGroupOr2EdgeGroupForBridgeCommand(Object sender, CanExecuteRoutedEventArgs e)
        {
            // Both flags start false, so each early return below, including the one inside the
            // manifold scan, leaves the command disabled.
            e.Handled = false;
            e.CanExecute = false;

            #region Boilerplate check
            if (!InSubDSelectionMode())
            {
                return;
            }
            #endregion

            IwTGroups<IwPolyFace> facegroups = new IwTGroups<IwPolyFace>();

            PolyFaceSelection faceSelection = SubdExecutive.CurrentSelection as PolyFaceSelection;
            // The same 1000-face limit applies: larger face selections skip the grouping and the
            // manifold scan.
            if (faceSelection != null && faceSelection.GetSelectionCount() < 1000)
            {

                IwPolyModelerFunctions.GetAdjacentFaceGroups(faceSelection.GetSelectedFaces(), IwPolyFaceGroupingType.IwPolyFaceGroupingTypeLaminar, facegroups);

                // A single array is reused for every group, and GetObjectsInGroup is called with
                // it on each pass of the loop.
                IwTArray<IwPolyFace> laminaFaces = new IwTArray<IwPolyFace>();
                // Every group is scanned before the group count is checked, even when the count is
                // not two.
                for (int i = 0; i < facegroups.Size; i++)
                {
                    facegroups.GetObjectsInGroup(i, laminaFaces);
                    foreach (IwPolyFace face in laminaFaces)
                    {
                        foreach (IwPolyEdge edge in face.GetPolyEdges())
                        {

                            // A single non-manifold edge on any face of any group returns at once
                            // with the command disabled. That return also skips the polyedge check
                            // below.
                            if (!edge.IsManifold())
                            {
                                return; //group is adjacent to another so can't bridge
                            }
                        }
                    }
                }
                // The count is reached only when no edge of any grouped face was non-manifold. Two
                // groups then enable the command.
                if (facegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }

            }

            // This is the same two-group edge test as in
            // CanExecuteSelected2FaceGroupOr2EdgeGroupCommand. It has no manifold scan and no size
            // match, and it can only set the flags to true.
            PolyEdgeSelection polyedgeSelection = SubdExecutive.CurrentSelection as PolyEdgeSelection;
            if (polyedgeSelection != null)
            {
                IwTGroups<IwPolyEdge> edgegroups = new IwTGroups<IwPolyEdge>();

                edgegroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(polyedgeSelection.GetSelectedEdges(false), IwPolyEdgeGroupingType.IwPolyEdgeGroupingTypeLaminar);

                if (edgegroups.Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion

        #region Misc Determine whether or not we are in the subd Object

        /// <summary>
        /// Is the subd in any selection mode?
        /// </summary>
        /// <returns></returns>
        public static bool InAnySubDSelectionMode()
        {
            // Without both a SubD object and its executive there is no mode to query, so the
            // answer is false.
            if (SubdObject == null || SubdExecutive == null)
            {
                return false;
            }

            if (SubdObject.CommandModeManager.CurrentCommandMode == null)
            {
                return false;
            }

            // The as-test accepts VPGASubObjectSelectionCmdMode and any type derived from it. That
            // makes this check looser than InSubDSelectionMode, which demands the exact type.
            if (SubdObject.CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the SubD object and executive exist and the current command
        /// mode's runtime type is exactly VPGALevelOfDetailCmdMode.
        /// </summary>
        public static bool InSubDLevelOfDetailMode()
        {
            if (SubdObject == null || SubdExecutive == null)
            {
                return false;
            }
            // GetType is compared with typeof, so a mode derived from VPGALevelOfDetailCmdMode
            // gives false. A null mode is tested first, so GetType is never called on null.
            if (SubdObject.CommandModeManager.CurrentCommandMode == null
                || (SubdObject.CommandModeManager.CurrentCommandMode).GetType() != typeof(VPGALevelOfDetailCmdMode))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Determines if we are in a SelectionMode
        /// </summary>
        /// <returns></returns>
        public static bool InSubDSelectionMode()
        {
            if (SubdObject == null || SubdExecutive == null)
            {
                return false;
            }
            // This is an exact runtime-type match, so derived selection modes give false here even
            // though InAnySubDSelectionMode accepts them. Every CanExecute handler in this class
            // gates on this stricter test.
            if (SubdObject.CommandModeManager.CurrentCommandMode == null
                || (SubdObject.CommandModeManager.CurrentCommandMode).GetType() != typeof(VPGASubObjectSelectionCmdMode))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Determine whether or not we are in a Mesh Object

        /// <summary>
        /// Determines if we are in a mesh SelectionMode
        /// </summary>
        /// <returns></returns>
        public static bool InMeshSelectionMode()
        {
            // Only MeshObject is checked for null here, with no executive test. The same
            // exact-type match on VPGASubObjectSelectionCmdMode follows.
            if (MeshObject == null)
            {
                return false;
            }
            if (MeshObject.CommandModeManager.CurrentCommandMode == null
                || (MeshObject.CommandModeManager.CurrentCommandMode).GetType() != typeof(VPGASubObjectSelectionCmdMode))
            {
                return false;
            }

            return true;
        }




        #endregion

        #region MirrorPlaneCommand

        /// <summary>
        /// Picks which selection test applies from the executive's UsingSymmetry flag, after the
        /// usual reset and the selection-mode gate.
        /// </summary>
        public static void CanExecuteSelectedGeomFace2ConsiderSymmetry(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            // Outside the exact SubD selection mode the command stays disabled, because the reset
            // above already set both flags to false.
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdExecutive.UsingSymmetry)
            {
                // With symmetry on, the outcome of CanExecuteSelectedGeomFaceCommand alone decides
                // the result.
                CanExecuteSelectedGeomFaceCommand(sender, e);
            }
            else
            {
                // With symmetry off, the face test runs first.
                CanExecuteSelectedSubDFace2PlusCommand(sender, e);
                if (!e.Handled)
                {
                    // The edge-or-face test runs only when the face test left Handled false, so a
                    // handled face result is never overwritten.
                    CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand(sender, e);
                }
            }
        }

        #endregion

        #region End Editing commands

        #region EndEditingCommand
        /// <summary>
        /// Stays null until EndEditingCommand is first read, and holds that instance afterwards.
        /// </summary>
        private static RibbonCommand endEditingCommand;

        /// <summary>
        /// Ribbon Command for Ending Subd Modelling
        /// </summary>
        public static RibbonCommand EndEditingCommand
        {
            get
            {
                // The first get builds the command and later gets return the same cached object,
                // so any bindings made to it keep referring to that one instance.
                if (endEditingCommand == null)
                {
                    // The arguments are the command name, the owner type Ribbon, a label from
                    // CommandLabels, the 32-pixel then the 24-pixel image as pack URIs into the
                    // Cyborg3D assembly, and a tooltip from CommandStrings.
                    endEditingCommand = new RibbonCommand("EndEditingCommand", typeof(Ribbon),
                        CommandLabels.EndEditing, "pack://application:,,,/Cyborg3D;component/Resources/S_EndEditing_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_EndEditing_24.png", CommandStrings.UISubDMod_Tip_EndEditing);
                }
                return endEditingCommand;
            }
        }
        #endregion

        #endregion
        #region Face Group Commands

        #region FaceGroupCommand
        /// <summary>
        /// This field backs the FaceGroupCommand property, and the command it holds takes its label
        /// from CommandLabels.SurfaceBoundary.
        /// </summary>
        private static RibbonCommand surfaceBoundaryCommand;

        /// <summary>
        /// Ribbon Command for Defining a Surface Group
        /// </summary>
        public static RibbonCommand FaceGroupCommand
        {
            get
            {
                if (surfaceBoundaryCommand == null)
                {
                    surfaceBoundaryCommand = new RibbonCommand("FaceGroupCommand", typeof(Ribbon),
                        CommandLabels.SurfaceBoundary, "pack://application:,,,/Cyborg3D;component/Resources/S_DefineFaceGroup_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DefineFaceGroup_24.png", CommandStrings.UISubDMod_Tip_Boundary);
                }
                return surfaceBoundaryCommand;
            }
        }
        #endregion

        #region ClearFaceGroupsCommand
        /// <summary>
        /// Holds the ClearFaceGroupsCommand instance after its first get; it is null before that.
        /// </summary>
        private static RibbonCommand clearFaceGroupsCommand;

        /// <summary>
        /// Ribbon Command for Clearing the currently selected Face Groups
        /// </summary>
        public static RibbonCommand ClearFaceGroupsCommand
        {
            get
            {
                if (clearFaceGroupsCommand == null)
                {
                    clearFaceGroupsCommand = new RibbonCommand("ClearFaceGroupsCommand", typeof(Ribbon),
                        CommandLabels.ClearSurfaceBoundary, "pack://application:,,,/Cyborg3D;component/Resources/S_ClearSelectedFaceGroup_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ClearSelectedFaceGroup_24.png", CommandStrings.UISubDMod_Tip_BoundaryClear);
                }
                return clearFaceGroupsCommand;
            }
        }
        #endregion

        #region ClearAllFaceGroupsCommand

        /// <summary>
        /// Holds the ClearAllFaceGroupsCommand instance after its first get; it is null before
        /// that.
        /// </summary>
        private static RibbonCommand clearAllFaceGroupsCommand;

        /// <summary>
        /// Ribbon Command for Clearing all Face Groups
        /// </summary>
        public static RibbonCommand ClearAllFaceGroupsCommand
        {
            get
            {
                if (clearAllFaceGroupsCommand == null)
                {
                    // The command is created under the name string "ClearFaceGroupsCommand", the
                    // same name string that ClearFaceGroupsCommand passes. Its label, images and
                    // tooltip are the ones for clearing all face groups.
                    clearAllFaceGroupsCommand = new RibbonCommand("ClearFaceGroupsCommand", typeof(Ribbon),
                        CommandLabels.ClearAllFaceGroups, "pack://application:,,,/Cyborg3D;component/Resources/S_ClearAllFaceGroups_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ClearAllFaceGroups_24.png", CommandStrings.UISubDMod_Tip_CleraAllBoundary);
                }
                return clearAllFaceGroupsCommand;
            }
        }
        #endregion

        #endregion
        #region RepositionObject

        #region RepositionObjectCommand

        /// <summary>
        /// Holds the RepositionObjectCommand instance after its first get; it is null before that.
        /// </summary>
        private static RibbonCommand repositionObjectCommand;

        /// <summary>
        /// Ribbon Command for Repositioning Subd
        /// </summary>
        public static RibbonCommand RepositionObjectCommand
        {

            get
            {
                if (repositionObjectCommand == null)
                {
                    // Both image arguments point at the same 24-pixel image.
                    repositionObjectCommand = new RibbonCommand("RepositionObjectCommand", typeof(Ribbon),
                        CommandLabels.RepositionObject, "pack://application:,,,/Cyborg3D;component/Resources/S_Reposition_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Reposition_24.png", CommandStrings.UISubDMod_Tip_RepositionObject);
                }
                return repositionObjectCommand;
            }
        }

        #endregion
        #endregion

        #region Selection Mode Command

        #region GeomRemoveCommand
        /// <summary>
        /// This field backs GeomRemoveCommand.
        /// </summary>
        private static RibbonCommand geomRemoveCommand;

        /// <summary>
        /// Ribbon Command for Erasing Edges or Faces
        /// </summary>
        public static RibbonCommand GeomRemoveCommand
        {
            get
            {
                if (geomRemoveCommand == null)
                {
                    // The command is created under the name "GeomEraseCommand", which differs from
                    // the property name, and it uses the Erase label.
                    geomRemoveCommand = new RibbonCommand("GeomEraseCommand", typeof(Ribbon),
                        CommandLabels.Erase, "pack://application:,,,/Cyborg3D;component/Resources/S_Erase_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Erase_24.png", CommandStrings.UISubDMod_Tip_Erase);
                }
                return geomRemoveCommand;
            }
        }
        #endregion

        #endregion

        #region Sew Commands

        #region SubDSewGroupCommand

        /// <summary>
        /// Holds the SubDSewGroupCommand instance after its first get; it is null before that.
        /// </summary>
        private static RibbonCommand subDSewGroupCommand;

        /// <summary>
        /// Ribbon Command for Sewing Together all Edges
        /// </summary>
        public static RibbonCommand SubDSewGroupCommand
        {
            get
            {
                if (subDSewGroupCommand == null)
                {
                    // This command shares its label, image and tooltip with SubDSewCommand. Only
                    // the name string and the cached instance tell the two apart.
                    subDSewGroupCommand = new RibbonCommand("SubDSewGroupCommand", typeof(Ribbon),
                        CommandLabels.SewAll, "pack://application:,,,/Cyborg3D;component/Resources/S_SewAll_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SewAll_24.png", CommandStrings.UISubDMod_Tip_SewAll);
                }
                return subDSewGroupCommand;
            }
        }
        #endregion

        #region SubDSewCommand

        /// <summary>
        /// Holds SubDSewCommand, a separate instance from subDSewGroupCommand even though the two
        /// are configured alike.
        /// </summary>
        private static RibbonCommand subDSewCommand;

        /// <summary>
        /// Ribbon Command for Sewing Together all Edges
        /// </summary>
        public static RibbonCommand SubDSewCommand
        {
            get
            {
                if (subDSewCommand == null)
                {
                    subDSewCommand = new RibbonCommand("SubDSewCommand", typeof(Ribbon),
                        CommandLabels.SewAll, "pack://application:,,,/Cyborg3D;component/Resources/S_SewAll_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SewAll_24.png", CommandStrings.UISubDMod_Tip_SewAll);
                }
                return subDSewCommand;
            }
        }
        #endregion

        #region SubDSewSelectedCommand
        private static RibbonCommand subDSewSelectedCommand;

        /// <summary>
        /// Ribbon Command for Sewing All Selected Edges Together
        /// </summary>
        public static RibbonCommand SubDSewSelectedCommand
        {
            get
            {
                if (subDSewSelectedCommand == null)
                {
                    // Both image arguments use the 24-pixel sew image, and the label and tooltip
                    // are those for sewing the selection.
                    subDSewSelectedCommand = new RibbonCommand("SubDSewSelectedCommand", typeof(Ribbon),
                        CommandLabels.SewSelected, "pack://application:,,,/Cyborg3D;component/Resources/S_Sew_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Sew_24.png", CommandStrings.UISubDMod_Tip_Sew);
                }
                return subDSewSelectedCommand;
            }
        }
        #endregion

        #region SubDUnSewSelectedCommand
        private static RibbonCommand subDUnSewSelectedCommand;

        /// <summary>
        /// Ribbon Command for Unsewing the Selected Edges
        /// </summary>
        public static RibbonCommand SubDUnSewSelectedCommand
        {
            get
            {
                if (subDUnSewSelectedCommand == null)
                {
                    // Both image arguments use the 24-pixel unsew image.
                    subDUnSewSelectedCommand = new RibbonCommand("SubDUnSewSelectedCommand", typeof(Ribbon),
                        CommandLabels.Unsew, "pack://application:,,,/Cyborg3D;component/Resources/S_UnSew_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_UnSew_24.png", CommandStrings.UISubDMod_Tip_UnSew);
                }
                return subDUnSewSelectedCommand;
            }
        }
        #endregion

        #region SubDIsolateOpenEdges
        private static RibbonCommand subDIsolateOpenEdgesCommand;

        /// <summary>
        /// Ribbon Command for isolating Polygons whose edges aren't sewn together.
        /// </summary>
        public static RibbonCommand SubDIsolateOpenEdgesCommand
        {
            get
            {
                if (subDIsolateOpenEdgesCommand == null)
                {
                    // Both image arguments use the same 32-pixel image.
                    subDIsolateOpenEdgesCommand = new RibbonCommand("SubDIsolateOpenEdgesCommand", typeof(Ribbon),
                        CommandLabels.IsolateOpenEdges, "pack://application:,,,/Cyborg3D;component/Resources/IsolateOpenEdgesSolidworks_32.png", "pack://application:,,,/Cyborg3D;component/Resources/IsolateOpenEdgesSolidworks_32.png", CommandStrings.UISubDMod_Tip_IsolateOpenEdges);
                }
                return subDIsolateOpenEdgesCommand;
            }
        }
        #endregion

        #region SubDIsolateSelfIntersections
        private static RibbonCommand subDIsolateSelfIntersectionsCommand;

        /// <summary>
        /// Ribbon Command for isolating self-intersecting Polygons.
        /// </summary>
        public static RibbonCommand SubDIsolateSelfIntersectionsCommand
        {
            get
            {
                if (subDIsolateSelfIntersectionsCommand == null)
                {
                    // Both image arguments use the same 32-pixel image.
                    subDIsolateSelfIntersectionsCommand = new RibbonCommand("SubDIsolateSelfIntersectionsCommand", typeof(Ribbon),
                     CommandLabels.IsolateSelfIntersections, "pack://application:,,,/Cyborg3D;component/Resources/isolateIntersecting_32.png", "pack://application:,,,/Cyborg3D;component/Resources/isolateIntersecting_32.png", CommandStrings.UISubDMod_Tip_IsolateSelfIntersections);
                }
                return subDIsolateSelfIntersectionsCommand;
            }
        }
        #endregion

        #endregion

        #region Visibility Commands

        #region SubDHideFacesCommand
        /// <summary>
        /// This field backs the GeomObjHideFacesCommand property, and its command is created under
        /// the name "SubDHideFacesCommand".
        /// </summary>
        private static RibbonCommand subDHideFacesCommand;

        /// <summary>
        /// Ribbon Command for Hiding Selected Edges Or Faces
        /// </summary>
        public static RibbonCommand GeomObjHideFacesCommand
        {
            get
            {
                if (subDHideFacesCommand == null)
                {
                    subDHideFacesCommand = new RibbonCommand("SubDHideFacesCommand", typeof(Ribbon),
                        CommandLabels.Hide, "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_HideSelection_24.png", CommandStrings.UISubDMod_Tip_Hide);
                }
                return subDHideFacesCommand;
            }
        }
        #endregion

        #region SubDUnHideSelectedFacesCommand
        private static RibbonCommand subDUnHideSelectedFacesCommand;

        /// <summary>
        /// Ribbon Command for Unhiding the Selected Faces
        /// </summary>
        public static RibbonCommand SubDUnHideSelectedFacesCommand
        {
            get
            {
                if (subDUnHideSelectedFacesCommand == null)
                {
                    // The tooltip UISubDMod_Tip_UnHide is shared with
                    // GeomObjUnHideAllFacesCommand, while the label and images are its own.
                    subDUnHideSelectedFacesCommand = new RibbonCommand("SubDUnHideSelectedFacesCommand", typeof(Ribbon),
                        CommandLabels.UnhideSelected, "pack://application:,,,/Cyborg3D;component/Resources/S_HideUnSelected_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_HideUnSelected_24.png", CommandStrings.UISubDMod_Tip_UnHide);
                }
                return subDUnHideSelectedFacesCommand;
            }
        }
        #endregion

        #region SubDUnHideAllFacesCommand
        /// <summary>
        /// This field backs the GeomObjUnHideAllFacesCommand property, and its command is created
        /// under the name "SubDUnHideAllFacesCommand".
        /// </summary>
        private static RibbonCommand subDUnHideAllFacesCommand;

        /// <summary>
        /// Ribbon Command for Unhiding all Faces
        /// </summary>
        public static RibbonCommand GeomObjUnHideAllFacesCommand
        {
            get
            {
                if (subDUnHideAllFacesCommand == null)
                {
                    subDUnHideAllFacesCommand = new RibbonCommand("SubDUnHideAllFacesCommand", typeof(Ribbon),
                        CommandLabels.Unhide, "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_UnhideAll_24.png", CommandStrings.UISubDMod_Tip_UnHide);
                }
                return subDUnHideAllFacesCommand;
            }
        }
        #endregion
        #endregion

        #region Manipulation Commands
        #region Fill commands
        #region SubDQuadFillLaminaLoopsCommand
        private static RibbonCommand subDQuadFillLaminaLoopsCommand;

        /// <summary>
        /// Ribbon Command for Quad Filling Boundary Edge Loops
        /// </summary>
        public static RibbonCommand SubDQuadFillLaminaLoopsCommand
        {
            get
            {
                if (subDQuadFillLaminaLoopsCommand == null)
                {
                    // Shares the S_Fill images with SubDFillLaminaLoopsCommand and differs from it
                    // in name, label and tooltip.
                    subDQuadFillLaminaLoopsCommand = new RibbonCommand("SubDQuadFillLaminaLoopsCommand", typeof(Ribbon),
                        CommandLabels.QuadFill, "pack://application:,,,/Cyborg3D;component/Resources/S_Fill_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Fill_24.png", CommandStrings.UISubDMod_Tip_QuadFill);
                }
                return subDQuadFillLaminaLoopsCommand;
            }
        }
        #endregion

        #region SubDFillLaminaLoopsCommand
        private static RibbonCommand subDFillLaminaLoopsCommand;

        /// <summary>
        /// Ribbon Command for Filling Boundary Edge Loops
        /// </summary>
        public static RibbonCommand SubDFillLaminaLoopsCommand
        {
            get
            {
                if (subDFillLaminaLoopsCommand == null)
                {
                    // Uses the same S_Fill images as the quad-fill command, with the FaceFill
                    // label and tooltip.
                    subDFillLaminaLoopsCommand = new RibbonCommand("SubDFillLaminaLoopsCommand", typeof(Ribbon),
                        CommandLabels.FaceFill, "pack://application:,,,/Cyborg3D;component/Resources/S_Fill_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Fill_24.png", CommandStrings.UISubDMod_Tip_FaceFill);
                }
                return subDFillLaminaLoopsCommand;
            }
        }
        #endregion

        #endregion


        #endregion

        #region Symmetry Commands

        #region SubDOnToSymmetryPlaneCommand
        /// <summary>
        /// This field backs the SubDOnToSymmetryPlaneCommand property.
        /// </summary>
        private static RibbonCommand subDAddToSymmetryCommand;

        /// <summary>
        /// Ribbon Command for mirroring Selected Faces.
        /// </summary>
        public static RibbonCommand SubDOnToSymmetryPlaneCommand
        {
            get
            {
                if (subDAddToSymmetryCommand == null)
                {
                    subDAddToSymmetryCommand = new RibbonCommand("SubDOnToSymmetryPlaneCommand", typeof(Ribbon),
                       CommandLabels.OnMirror, "pack://application:,,,/Cyborg3D;component/Resources/S_OnMirror_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_OnMirror_24.png", CommandStrings.UISubDMod_Tip_MirrorAddTo);
                }
                return subDAddToSymmetryCommand;
            }
        }
        #endregion

        #region SubDOffSymmetryPlaneCommand
        private static RibbonCommand subDOffSymmetryPlaneCommand;

        /// <summary>
        /// Ribbon Command for moving Selected Faces off the Symmetry Plane
        /// </summary>
        public static RibbonCommand SubDOffSymmetryPlaneCommand
        {
            get
            {
                if (subDOffSymmetryPlaneCommand == null)
                {
                    // The tooltip UISubDMod_Tip_MirrorAddTo is the same one
                    // SubDOnToSymmetryPlaneCommand uses, while the label and images are OffMirror
                    // ones.
                    subDOffSymmetryPlaneCommand = new RibbonCommand("SubDOffSymmetryPlaneCommand", typeof(Ribbon),
                        CommandLabels.OffMirror, "pack://application:,,,/Cyborg3D;component/Resources/S_OffMirror_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_OffMirror_24.png", CommandStrings.UISubDMod_Tip_MirrorAddTo);
                }
                return subDOffSymmetryPlaneCommand;
            }
        }
        #endregion

        #region RemoveSymmetryCommand
        private static RibbonCommand removeSymmetryCommand;

        /// <summary>
        /// Ribbon Command for Removing Symmetry
        /// </summary>
        public static RibbonCommand RemoveSymmetryCommand
        {
            get
            {
                if (removeSymmetryCommand == null)
                {
                    // The command name string begins in lower case, matching the field rather than
                    // the property. The unify and toggle commands below follow the same pattern.
                    removeSymmetryCommand = new RibbonCommand("removeSymmetryCommand", typeof(Ribbon),
                        CommandLabels.RemoveMirror, "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveMirror_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveMirror_24.png", CommandStrings.UISubDMod_Tip_MirrorRemove);
                }
                return removeSymmetryCommand;
            }
        }
        #endregion

        #region UnifySymmetryCommand

        private static RibbonCommand unifySymmetryCommand;

        /// <summary>
        /// Ribbon Command for Unifying Symmetry
        /// </summary>
        public static RibbonCommand UnifySymmetryCommand
        {
            get
            {
                if (unifySymmetryCommand == null)
                {
                    // Created under the lower-case name "unifySymmetryCommand", with the
                    // UnifyMirror label and images.
                    unifySymmetryCommand = new RibbonCommand("unifySymmetryCommand", typeof(Ribbon),
                        CommandLabels.UnifyMirror, "pack://application:,,,/Cyborg3D;component/Resources/S_UnifyMirror_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_UnifyMirror_24.png", CommandStrings.UISubDMod_Tip_MirrorUnify);
                }
                return unifySymmetryCommand;
            }
        }
        #endregion

        #region EditSymmetryPlaneCommand
        private static RibbonCommand editSymmetryPlaneCommand;

        /// <summary>
        /// Ribbon Command for Editing the Symmetry Plane
        /// </summary>
        public static RibbonCommand EditSymmetryPlaneCommand
        {
            get
            {
                if (editSymmetryPlaneCommand == null)
                {
                    // Created under a name that matches its property, with the EditMirrorPlane
                    // label, images and tooltip.
                    editSymmetryPlaneCommand = new RibbonCommand("EditSymmetryPlaneCommand", typeof(Ribbon),
                        CommandLabels.EditMirrorPlane, "pack://application:,,,/Cyborg3D;component/Resources/S_EditMirrorPlane_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_EditMirrorPlane_24.png", CommandStrings.UISubDMod_Tip_EditMirrorPlane);
                }
                return editSymmetryPlaneCommand;
            }
        }
        #endregion

        #region ToggleSymmetryDisplayCommand
        private static RibbonCommand toggleSymmetryDisplayCommand;

        /// <summary>
        /// Ribbon Command for Toggling display and computation of Mirror
        /// </summary>
        public static RibbonCommand ToggleSymmetryDisplayCommand
        {
            get
            {
                if (toggleSymmetryDisplayCommand == null)
                {
                    // Created under the lower-case name "toggleSymmetryDisplayCommand", with the
                    // ToggleMirror label, images and tooltip.
                    toggleSymmetryDisplayCommand = new RibbonCommand("toggleSymmetryDisplayCommand", typeof(Ribbon),
                        CommandLabels.ToggleMirror, "pack://application:,,,/Cyborg3D;component/Resources/S_ToggleMirror_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ToggleMirror_24.png", CommandStrings.UISubDMod_Tip_MirrorToggle);
                }
                return toggleSymmetryDisplayCommand;
            }
        }



        #endregion

        #region SubDCreateSymmetryCommand
        private static RibbonCommand subDCreateSymmetryCommand;

        /// <summary>
        /// Ribbon Command for Creating Symmetry
        /// </summary>
        public static RibbonCommand SubDCreateSymmetryCommand
        {
            get
            {
                if (subDCreateSymmetryCommand == null)
                {
                    // Created under a name that matches its property, with the Mirror label,
                    // images and tooltip.
                    subDCreateSymmetryCommand = new RibbonCommand("SubDCreateSymmetryCommand", typeof(Ribbon),
                        CommandLabels.Mirror, "pack://application:,,,/Cyborg3D;component/Resources/S_Mirror_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Mirror_24.png", CommandStrings.UISubDMod_Tip_Mirror);
                }
                return subDCreateSymmetryCommand;
            }
        }
        #endregion

        #endregion


    }
}
