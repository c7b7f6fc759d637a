/*
 * Handles the WPF routed commands for sub-object selection, gizmo orientation,
 * edge/face/vertex/polygon visibility and subdivision display modes. Execute handlers change state
 * on Global, the open context's object executive, or the geometry object being edited, and then
 * repaint the views. CanExecute handlers set e.CanExecute and e.Handled. For checkable ribbon
 * buttons they also set ICheckableCommandParameter.IsChecked to show the current state. Several
 * commands share one handler pair and are told apart by comparing e.Command with the lazily
 * created RibbonCommand properties. Most selection changes end by asking the active selection
 * command mode from Global.GetSelectionCmdMode to snap its gizmo to the new selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;

using Teltazo.SolidsSharp.Graphics;
using Teltazo.SolidsSharp.IwGLFramework;
using Teltazo.SolidsSharp.Units;
using Teltazo.SolidsSharp.Systems;
using Teltazo.SolidsSharp.Math;
using Teltazo.SolidsSharp.Grid;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Attributes;
using Teltazo.VPGAGraphics;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.WPFCommon.Dialogs.Approval;

using Teltazo.WPFCommon;
using Teltazo.WPFCommon.Layout;
using Teltazo.WPFCommon.MenuItems;
using Teltazo.WPFCommon.MenuItems.ContextMenuItems;
using Teltazo.WPFCommon.Dialogs;

using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {
	    #region Private Methods

        #region Static Methods
        
        /// <summary>
        /// Selects everything in the current scope. When a geometry object is in edit (GeomObject
        /// non-null), a topology select-all command is sent through AbsExecutive and the object is
        /// invalidated. Otherwise every top-level object is selected through the object executive.
        /// Both paths then reposition the gizmo of the active selection command mode, if there is
        /// one.
        /// </summary>
        public static void SelectAll(object sender, ExecutedRoutedEventArgs e)
        {
            // Repaints are suppressed while the selection changes. The finally block turns them
            // back on even if a step throws, so the flag never stays set.
            Global.RepaintAllViewsDisabled = true;

            try
            {
                // The context menu is cleared before the selection is touched.
                GlobalFramework.UICallback.ClearContextMenu(false);

                if (GeomObject != null)
                {
                    new TopoSelectAllCmd(AbsExecutive).Send();
                    // The RecomputeClassTypes invalidation follows the topology command, after the
                    // selection has changed.
                    GeomObject.Invalidate(ValidationTypes.RecomputeClassTypes);
                }
                else
                {
                    Global.OpenContext.ObjectExec.SelectAll();
                }

                // This runs for both branches. When no selection command mode is active, the gizmo
                // step is skipped.
                var selectionCmdMode = Global.GetSelectionCmdMode();
                
                if (selectionCmdMode != null)
                {
                    selectionCmdMode.SnapGizmoPlacementToSelection(false, false);
                }
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }
            // Runs only after the flag is reset in finally. If a step threw, the exception
            // propagates and this single repaint does not happen.
            Global.RepaintAllViews();
        }



        #region ExecuteHandlers


        #region CanExecuteHandlers
        /**
         * @since 4.08
         */

        private static void selectInvert_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled. Setting Handled ends the CanExecute route here.
            e.Handled = true;
            e.CanExecute = true;
        }

        /**
         * @since 4.08
         */
        private static void hasSelectedObjects_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starts out disabled and unhandled, so with no geometry object in edit the query
            // keeps routing to other handlers.
            e.Handled = false;
            e.CanExecute = false;

            if (GeomObject != null)
            {
                e.CanExecute = GeomObject.AbsExecutive.HasAnySelection;
                // Handled mirrors CanExecute. When nothing is selected the event stays unhandled
                // and other handlers may still answer it.
                e.Handled = e.CanExecute;
            }
        }

        /**
         * @since 4.08
         */
        private static void AlwaysCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Unconditionally enabled and handled, with the same result as
            // selectInvert_CanExecute.
            e.Handled = true;
            e.CanExecute = true;
        }
        #endregion
        
        #region Gizmo Orientation Commands
        #region GizmoUtils
        /// <summary>
        /// Shared CanExecute for the four orientation buttons, which are always enabled. The
        /// current orientation comes from the selection command mode when one is active, and from
        /// the object executive otherwise. A button is checked only if its orientation matches.
        /// Example: if the selection mode reports WORLD, the world button gets IsChecked true and
        /// the object, screen and locked buttons get false.
        /// </summary>
        private static void CanExecuteGizmoOrientCmd(CanExecuteRoutedEventArgs e, GizmoOrientation orientation)
        {
            var subObjCmdMode = Global.GetSelectionCmdMode();
            ObjectExecutive objExec = Global.OpenContext.ObjectExec;
            var currentOrientation = subObjCmdMode != null ? subObjCmdMode.Orientation : objExec.Orientation;
            // The parameter must implement ICheckableCommandParameter. Otherwise the cast yields
            // null and the next line throws a NullReferenceException.
            ICheckableCommandParameter checkableCommandParameter = e.Parameter as ICheckableCommandParameter;

            checkableCommandParameter.Handled = true;
            checkableCommandParameter.IsChecked = (currentOrientation == orientation);

            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Writes the orientation to the object executive every time, and also to the selection
        /// command mode when one is active. This keeps both sources that CanExecuteGizmoOrientCmd
        /// reads in agreement.
        /// </summary>
        private static void OrientGizmos(GizmoOrientation orientation)
        {
            Global.OpenContext.ObjectExec.Orientation = orientation;

            var subObjCmdMode = Global.GetSelectionCmdMode();
            if (subObjCmdMode != null)
            {
                subObjCmdMode.Orientation = orientation;
            }
            Global.RepaintAllViews();
        }
        #endregion

        #region OrientSpecificGizmo
        /// <summary>
        /// Each CanExecute/Execute pair below binds one GizmoOrientation value (OBJECT, SCREEN,
        /// LOCKED, WORLD) to the two shared helpers above.
        /// </summary>
        private static void geomOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.OBJECT);
        }

        private static void geomOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.OBJECT);
        }

        private static void screenOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.SCREEN);
        }

        private static void screenOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.SCREEN);
        }

        private static void lockOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.LOCKED);
        }

        private static void lockOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.LOCKED);
        }

        private static void worldOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.WORLD);
        }

        private static void worldOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.WORLD);
        }
        #endregion
        #endregion

        #region SubDModeling Commands
        #region SubDModelingCommands

        #region Insert Edges

        /// <summary>
        /// Puts the SubD object in edit into edge insertion. It switches to control-mesh display,
        /// unhides edges and vertices, snaps to edges and turns on wireframe in the active
        /// viewport, then pushes the edge-creation command mode. A null editing object returns
        /// early. An editing object of another type makes the explicit cast throw
        /// InvalidCastException.
        /// </summary>
        public static void InsertEdges(object sender, ExecutedRoutedEventArgs e)
        {
            var subd = (VPGASubDObject) Global.CurrentEditingObject;
            if (subd == null)
                return;
            subd.DisplayMode = DisplayMode.CONTROL_MESH;

            // Passes the control-mesh display label to the UI callback right after that display
            // mode is set.
            GlobalFramework.UICallback.ConnectDuplicateUI(CommandLabels.DisplayControlMesh);

            subd.HideEdges = false;
            subd.HideVertices = false;
            
            // New snapping parameters constrained to edges replace whatever parameters the object
            // had before.
            subd.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.EDGE);

            Global.ActiveViewport.DisplayWireframe = true;

            if (subd != null)
            {
                // The command mode is pushed last, once display, snapping and wireframe are
                // already set.
                subd.CommandModeManager.PushCommandMode<VPGACreatePolyEdgesCmdMode>();
            }

        }


        #endregion

        #region Show Edges
        /**
         * @since 25.0
         */
        private static void showEdgesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Shared toggle pattern for the show-edges, show-faces, show-vertices and
            // show-polygons handlers. With a checkable parameter, its IsChecked value is assigned
            // directly to the hide flag of a new GraphicObjectSelection, and a null IsChecked
            // changes nothing. Without a checkable parameter, the flag is inverted.
            var checkableCommandParameter = e.Parameter as ICheckableCommandParameter;

            // For any command other than ShowEdgesRibbonCmd the handler does nothing.
            if (e.Command == ShowEdgesRibbonCmd)
            {
                // A new GraphicObjectSelection is created on every call, and its HideEdges flag is
                // read and written here.
                var objectSelection = new GraphicObjectSelection();

                if (checkableCommandParameter != null)
                {
                    if (checkableCommandParameter.IsChecked != null)
                    {
                        objectSelection.HideEdges = (bool)checkableCommandParameter.IsChecked;
                        Global.RepaintAllViews();
                    }
                }
                else
                {
                    // With no checkable parameter, the current HideEdges value flips: true becomes
                    // false and false becomes true.
                    objectSelection.HideEdges = !objectSelection.HideEdges;
                    Global.RepaintAllViews();
                }
            }
        }



        /**
         * @since 25.0
         */
        private static void showEdgesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when the GraphicObjectSelection holds at least one element, the command
            // is ShowEdgesRibbonCmd, and the object in edit is not a VPGAMeshObject. The checked
            // state is the negation of HideEdges, so the button is checked while edges are shown.
            var objectSelection = new GraphicObjectSelection();
            if (objectSelection.Size > 0)
            {
                var cmdParm = e.Parameter as ICheckableCommandParameter;
                if (e.Command == ShowEdgesRibbonCmd)
                {
                    // A mesh object in edit disables the edges toggle and leaves the event
                    // unhandled.
                    if (Global.CurrentEditingObject != null && Global.CurrentEditingObject is VPGAMeshObject)
                    {
                        e.Handled = false;
                        e.CanExecute = false;
                        return;
                    }

                    e.Handled = true;
                    e.CanExecute = true;
                    if (cmdParm != null)
                    {
                        cmdParm.Handled = true;
                        cmdParm.IsChecked = !objectSelection.HideEdges;
                    }
                    return;   
                }
            }

            // An empty selection or a different command falls through to disabled and unhandled.
            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion

        #region Show Faces
        /**
         * @since 25.0
         */
        private static void showFacesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Same flow as showEdgesRibbonCmd_Execute, applied to HideFaces and
            // ShowFacesRibbonCmd.
            var checkableCommandParameter = e.Parameter as ICheckableCommandParameter;

            if (e.Command == ShowFacesRibbonCmd)
            {
                var objectSelection = new GraphicObjectSelection();

                if (checkableCommandParameter != null)
                {
                    if (checkableCommandParameter.IsChecked != null)
                    {
                        objectSelection.HideFaces = (bool)checkableCommandParameter.IsChecked;
                        Global.RepaintAllViews();
                    }
                }
                else
                {
                    objectSelection.HideFaces = !objectSelection.HideFaces;
                    Global.RepaintAllViews();
                }
            }
        }

        /**
         * @since 25.0
         */
        private static void showFacesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Unlike the edges and vertices toggles, there is no mesh-object exclusion here. The
            // faces toggle is enabled whenever the selection is non-empty.
            var objectSelection = new GraphicObjectSelection();
            if (objectSelection.Size > 0)
            {
                var cmdParm = e.Parameter as ICheckableCommandParameter;
                if (e.Command == ShowFacesRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (cmdParm != null)
                    {
                        cmdParm.Handled = true;
                        cmdParm.IsChecked = !objectSelection.HideFaces;
                    }
                    return;
                }
            }

            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion
        
        #region Show Vertices
        /**
         * @since 25.0
         */
        private static void showVerticesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Same flow as the other show handlers, applied to HideVertices and
            // ShowVerticesRibbonCmd.
            var checkableCommandParameter = e.Parameter as ICheckableCommandParameter;

            if (e.Command == ShowVerticesRibbonCmd)
            {
                var objectSelection = new GraphicObjectSelection();

                if (checkableCommandParameter != null)
                {
                    if (checkableCommandParameter.IsChecked != null)
                    {
                        objectSelection.HideVertices = (bool)checkableCommandParameter.IsChecked;
                        Global.RepaintAllViews();
                    }
                }
                else
                {
                    objectSelection.HideVertices = !objectSelection.HideVertices;
                    Global.RepaintAllViews();
                }
            }
        }



        /**
         * @since 25.0
         */
        private static void showVerticesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var objectSelection = new GraphicObjectSelection();
            if (objectSelection.Size > 0)
            {
                var cmdParm = e.Parameter as ICheckableCommandParameter;
                if (e.Command == ShowVerticesRibbonCmd)
                {
                    // A mesh object in edit disables the vertices toggle, exactly as it does the
                    // edges toggle.
                    if (Global.CurrentEditingObject != null && Global.CurrentEditingObject is VPGAMeshObject)
                    {
                        e.Handled = false;
                        e.CanExecute = false;
                        return;
                    }

                    e.Handled = true;
                    e.CanExecute = true;
                    if (cmdParm != null)
                    {
                        cmdParm.Handled = true;
                        cmdParm.IsChecked = !objectSelection.HideVertices;
                    }
                    return;
                }
            }

            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion

        #region Show Polygons
        /**
         * @since 25.0
         */
        private static void showPolygonsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The polygons command reads and writes the HideTriangles flag.
            var checkableCommandParameter = e.Parameter as ICheckableCommandParameter;

            if (e.Command == ShowPolygonsRibbonCmd)
            {
                var objectSelection = new GraphicObjectSelection();

                if (checkableCommandParameter != null)
                {
                    if (checkableCommandParameter.IsChecked != null)
                    {
                        objectSelection.HideTriangles = (bool)checkableCommandParameter.IsChecked;
                        Global.RepaintAllViews();
                    }
                }
                else
                {
                    objectSelection.HideTriangles = !objectSelection.HideTriangles;
                    Global.RepaintAllViews();
                }
            }
        }

        /**
         * @since 25.0
         */
        private static void showPolygonsRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The button is checked while triangles are not hidden. There is no mesh-object
            // exclusion.
            var objectSelection = new GraphicObjectSelection();
            if (objectSelection.Size > 0)
            {
                var cmdParm = e.Parameter as ICheckableCommandParameter;
                if (e.Command == ShowPolygonsRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (cmdParm != null)
                    {
                        cmdParm.Handled = true;
                        cmdParm.IsChecked = !objectSelection.HideTriangles;
                    }
                    return;
                }
            }

            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion

        #region DisplaySubdModes
        /**
         * @since 4.08
         */
        private static void displayModeRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // With no object executive, the command is disabled and unhandled before any selection
            // is built.
            if (Global.OpenContext.ObjectExec == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            // Any selection with at least one SubD object enables every display-mode command that
            // reaches this handler.
            SubDObjectSelection subdObjectSelection = SubDObjectSelection.Create();

            if (subdObjectSelection.Size > 0)
            {
                var cmdParm = e.Parameter as ICheckableCommandParameter;
                e.Handled = true;
                e.CanExecute = true;
                if (cmdParm != null)
                {
                    cmdParm.Handled = true;
                    // DisplayMode is nullable, and null leaves every mode button unchecked.
                    // Example: if it is CAGE, the cage button is checked and the subdivision and
                    // control buttons are not. DisplaySubdToggleRibbonCmd matches no branch, so
                    // its IsChecked is left unchanged.
                    DisplayMode? displayMode = subdObjectSelection.DisplayMode;
                    if (displayMode != null)
                    {
                        if (e.Command == DisplaySubdRibbonCmd)
                            cmdParm.IsChecked = displayMode == DisplayMode.SUBDIVISION;
                        else if (e.Command == DisplayControlRibbonCmd)
                            cmdParm.IsChecked = displayMode == DisplayMode.CONTROL_MESH;
                        else if (e.Command == DisplaySubdCageRibbonCmd)
                            cmdParm.IsChecked = displayMode == DisplayMode.CAGE;
                    }
                    else
                    {
                        cmdParm.IsChecked = false;
                    }
                }
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
        }

        /**
         * @since 4.08
         * sets display mode of subd selection
         */
        private static void displayModeRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Applies the chosen display mode to every selected SubD object, plus the SubD object
            // in edit if there is one.
            GlobalFramework.UICallback.ClearContextMenu(false);

            // The true argument is passed as is. The edit object is then appended to the list
            // returned here.
            IwTArray<VPGASubDObject> selectedSubDs = Global.OpenContext.ObjectExec.GetSingleTypeSelection<VPGASubDObject>(true);
            VPGASubDObject subDObj = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;

            if (subDObj != null)
                selectedSubDs.Add(subDObj);
            foreach (VPGASubDObject subd in selectedSubDs)
            {
                // Every branch sets DisplayMode, HighlightSubDMesh and the active viewport's
                // wireframe flag. SUBDIVISION is the only mode that turns highlighting on, and
                // CAGE is the only one that turns wireframe off.
                if (e.Command == DisplaySubdRibbonCmd)
                {

                    subd.DisplayMode = DisplayMode.SUBDIVISION;
                    subd.HighlightSubDMesh = true;
                    Global.ActiveViewport.DisplayWireframe = true;
                }
                else if (e.Command == DisplayControlRibbonCmd)
                {
                    subd.DisplayMode = DisplayMode.CONTROL_MESH;
                    subd.HighlightSubDMesh = false;
                    Global.ActiveViewport.DisplayWireframe = true;
                }
                else if (e.Command == DisplaySubdCageRibbonCmd)
                {

                    subd.DisplayMode = DisplayMode.CAGE;
                    subd.HighlightSubDMesh = false;
                    // Cage mode also unhides edges and invalidates the VVECT, DSPMESH, DISPLAY,
                    // UserQueryCnt and UserQueryRotCent data of the object.
                    subd.HideEdges = false;
                    Global.ActiveViewport.DisplayWireframe = false;

                    subd.Invalidate(ValidationTypes.VVECT | ValidationTypes.DSPMESH | ValidationTypes.DISPLAY | ValidationTypes.UserQueryCnt | ValidationTypes.UserQueryRotCent);
                }
                else if (e.Command == DisplaySubdToggleRibbonCmd)
                {
                    // The toggle follows each object's own current mode. SUBDIVISION goes to
                    // CONTROL_MESH, and any other mode, CAGE included, goes to SUBDIVISION.
                    if (subd.DisplayMode == DisplayMode.SUBDIVISION)
                    {
                        subd.DisplayMode = DisplayMode.CONTROL_MESH;
                        subd.HighlightSubDMesh = false;
                        Global.ActiveViewport.DisplayWireframe = true;
                    }
                    else
                    {
                        subd.DisplayMode = DisplayMode.SUBDIVISION;
                        subd.HighlightSubDMesh = true;
                        Global.ActiveViewport.DisplayWireframe = true;
                    }
                }
                // The repaints run inside the loop, so they happen once for each processed object.
                Global.RepaintAllViews();
                Global.RepaintAllViews();
            }
        }
        #endregion

        /// <summary>
        /// Inverts the selection along the same two paths as SelectAll, and likewise snaps the
        /// gizmo. Repaints are not suppressed here, and the final repaint always runs.
        /// </summary>
        public static void SelectInvert(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ClearContextMenu(false);

            if (GeomObject != null)
            {
                new TopoSelectInvertCmd(AbsExecutive).Send();
                GeomObject.Invalidate(ValidationTypes.RecomputeClassTypes);
            }
            else
            {
                Global.OpenContext.ObjectExec.InvertSelection();
            }

            var selectionCmdMode = Global.GetSelectionCmdMode();

            if (selectionCmdMode != null)
            {
                selectionCmdMode.SnapGizmoPlacementToSelection(false, false);
            }

            Global.RepaintAllViews();
        }


        #region Select Crease Edges
        /// <summary>
        /// Only a non-null AbsExecutive guards this call. The crease-selection command mode is then
        /// pushed onto SubdObject's command-mode manager.
        /// </summary>
        public static void SelectCreaseEdges(object sender, ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGASelectCreasesCmdMode>();
            }
        }
        #endregion


        #region Select Partial Loop
        /// <summary>
        /// Needs both a geometry object in edit and an active selection command mode; if either is
        /// missing, it returns without any change. The partial loop is chosen by the selection
        /// mode's SelectPartialSubDLoop.
        /// </summary>
        public static void SelectPartialLoop(object sender, ExecutedRoutedEventArgs e)
        {
            if (GeomObject == null)
                return;

            VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();
            if (selectionCmdMode == null)
                return;

            selectionCmdMode.SelectPartialSubDLoop();
            GeomObject.Invalidate(ValidationTypes.RecomputeClassTypes);

            // As in SelectAll, the gizmo of the selection command mode is snapped to the changed
            // selection.
            var subObjCmdMode = Global.GetSelectionCmdMode();

            if (subObjCmdMode != null)
            {
                subObjCmdMode.SnapGizmoPlacementToSelection(false, false);
            }

            Global.RepaintAllViews();
        }
        #endregion

        #region Expand Selection Node
        /// <summary>
        /// Grows the selection through the active selection command mode. Unlike SelectAll and
        /// SelectPartialLoop, it does not re-snap the gizmo.
        /// </summary>
        public static void ExpandSelectionCmd(object sender, ExecutedRoutedEventArgs e)
        {
            if (GeomObject == null)
                return;

            VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();
            if (selectionCmdMode == null)
                return;

            selectionCmdMode.ExpandSelection();
            GeomObject.Invalidate(ValidationTypes.RecomputeClassTypes);
            Global.RepaintAllViews();
        }
        #endregion


        #region Contract Selection Node
        /// <summary>
        /// Shrinks the selection through the active selection command mode, again without
        /// re-snapping the gizmo.
        /// </summary>
        public static void ContractSelectionCmd(object sender, ExecutedRoutedEventArgs e)
        {
            if (GeomObject == null)
                return;

            VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();
            if (selectionCmdMode == null)
                return;

            selectionCmdMode.ShrinkSelection();
            GeomObject.Invalidate(ValidationTypes.RecomputeClassTypes);
            Global.RepaintAllViews();
        }


        /// <summary>
        /// Enabled only when a geometry object with an executive is in edit and its current command
        /// mode is a VPGASubObjectSelectionCmdMode. With any other current mode, the event stays
        /// disabled and unhandled.
        /// </summary>
        public static void CanExecuteGeomSelectionCommands(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (GeomObject == null || GeomObject.AbsExecutive == null)
                return;


            if (GeomObject != null && (!(GeomObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode)))
                return;

            e.Handled = true;
            e.CanExecute = true;
        }
        #endregion


        #endregion
        #endregion

        #region SubDModeling Commands
        #region SellectionCommands
        /**
         * @since 25.0
         */
        public static RibbonCommand ShowEdgesRibbonCmd
        {
            // Created on first access and cached in its backing field, so every call returns the
            // same instance. The handlers' e.Command == ShowEdgesRibbonCmd comparisons depend on
            // this.
            get
            {
                // The arguments are the command name, the owner type Ribbon, the localized label,
                // two image pack URIs and the localized tooltip.
                if (showEdgesRibbonCmd == null)
                    showEdgesRibbonCmd = new RibbonCommand("ShowEdgesCommand", typeof(Ribbon), CommandLabels.ShowEdges, "pack://application:,,,/Cyborg3D;component/Resources/S_ShowEdges_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShowEdges_24.png", CommandStrings.UISubDApp_Tip_ShowEdges);

                return showEdgesRibbonCmd;
            }
        }

        /**
         * @since 25.0
         */
        public static RibbonCommand ShowVerticesRibbonCmd
        {
            // Same lazy single-instance pattern as ShowEdgesRibbonCmd. The vertices handlers
            // compare against this instance.
            get
            {
                if (showVerticesRibbonCmd == null)
                    showVerticesRibbonCmd = new RibbonCommand("ShowVerticesCommand", typeof(Ribbon), CommandLabels.ShowVertices, "pack://application:,,,/Cyborg3D;component/Resources/S_ShowVertices_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShowVertices_24.png", CommandStrings.UISubDApp_Tip_ShowVerts);

                return showVerticesRibbonCmd;
            }
        }

        /**
         * @since 25.0
         */
        public static RibbonCommand ShowPolygonsRibbonCmd
        {
            // Same lazy single-instance pattern. The polygons handlers compare against this
            // instance, and it controls the HideTriangles flag.
            get
            {
                if (showPolygonsRibbonCmd == null)
                    showPolygonsRibbonCmd = new RibbonCommand("ShowPolygonsCommand", typeof(Ribbon), CommandLabels.ShowPolygons, "pack://application:,,,/Cyborg3D;component/Resources/S_ShowPolys_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShowPolys_24.png", CommandStrings.UISubDApp_Tip_ShowPolygons);

                return showPolygonsRibbonCmd;
            }
        }
        #endregion
        #endregion
        #endregion

        #endregion

        #endregion
    }
}
