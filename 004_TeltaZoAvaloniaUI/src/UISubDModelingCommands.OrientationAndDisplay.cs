/*
 * Handles the ribbon's routed commands for SubD modeling: gizmo orientation, showing or hiding
 * edges, faces, vertices, polygons, dimensions and constraints, SubD display modes, and a few
 * selection actions. Each command has a CanExecute handler and an Execute handler. The CanExecute
 * handler enables the command and, for checkable ribbon items, sets the checked state from the
 * current selection or mode. The Execute handler applies the change. State lives in shared statics
 * such as Global.OpenContext, the selection command mode and the current editing object, so
 * handlers build a fresh GraphicObjectSelection on each call. Most changes end with
 * Global.RepaintAllViews.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.CommandModes;
using static Teltazo.CommandModes.SubDCommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        #region SubD Commands
        /// <summary>
        /// Enables the command only when the geometry object's executive reports a selection.
        /// Handled mirrors CanExecute, so a false answer leaves the query unhandled for other
        /// handlers to answer. With no GeomObject the command stays disabled and unhandled.
        /// </summary>
        private static void hasSelectedObjects_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (GeomObject != null)
            {
                e.CanExecute = GeomObject.AbsExecutive.HasAnySelection;
                e.Handled = e.CanExecute;
            }
        }


        /// <summary>
        /// Used for commands that never depend on selection or context. It marks the query handled,
        /// so no later handler changes the answer.
        /// </summary>
        private static void AlwaysCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Shared by all four orientation queries. With no open context the command is disabled.
        /// Otherwise it is always enabled, and the item is ticked only if its orientation is the
        /// one in effect. For example, if the selection mode holds World and the object executive
        /// holds Screen, World is ticked and Screen is not.
        /// </summary>
        private static void CanExecuteGizmoOrientCmd(CanExecuteRoutedEventArgs e, GizmoOrientation orientation)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }
            var selectionCmdMode = Global.GetSelectionCmdMode();
            ObjectExecutive objectExec = Global.OpenContext.ObjectExec;

            // The selection command mode wins when one exists; the object executive's orientation
            // is only the fallback.
            GizmoOrientation hasSet = selectionCmdMode != null ? selectionCmdMode.Orientation : objectExec.Orientation;

            // The cast yields null when the source is not a checkable parameter, and that null is
            // passed on to CheckableCommandState unchanged.
            var param = e.Source as ICheckableCommandParameter;
            CheckableCommandState.SetHandled(param);
            CheckableCommandState.SetIsChecked(param, hasSet == orientation);
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Writes the orientation to both the object executive and any active selection command
        /// mode. CanExecuteGizmoOrientCmd therefore reads the same value whichever source it picks.
        /// Global.OpenContext is dereferenced without a check; the paired CanExecute disables the
        /// command when it is null.
        /// </summary>
        private static void OrientGizmos(GizmoOrientation orientation)
        {
            Global.OpenContext.ObjectExec.Orientation = orientation;
            var selectionCmdMode = Global.GetSelectionCmdMode();
            if (selectionCmdMode != null)
                selectionCmdMode.Orientation = orientation;
            //redraw to indicate if selection is gizmo or world oriented.
            Global.RepaintAllViews();
        }

        private static void geomOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.ToGeometry);
        }
        private static void geomOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.ToGeometry);
        }
        private static void screenOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.Screen);
        }
        private static void screenOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.Screen);
        }
        /// <summary>
        /// Lock reuses ToGeometry, so the lock and geometry buttons share one checked state and
        /// have the same effect.
        /// </summary>
        private static void lockOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.ToGeometry);
        }
        private static void lockOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.ToGeometry);
        }
        private static void worldOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.World);
        }
        private static void worldOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.World);
        }


        /// <summary>
        /// Readies the current editing object for drawing new edges. It switches the object to the
        /// cage display, shows edges and vertices, clears snapping constraints and turns on
        /// viewport wireframe. Only then does it push the poly-edge creation mode, so that mode
        /// starts with this display. The direct cast throws if the editing object is not a
        /// VPGASubDObject.
        /// </summary>
        public static void InsertEdges(object sender, ExecutedRoutedEventArgs e)
        {
            var subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            subDObj.DisplayMode = SubDDisplayMode.SubDCage;
            GlobalCore.UICallback.ConnectDuplicateUI("Control");

            subDObj.HideEdges = false;
            subDObj.HideVertices = false;
            subDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);

            Global.ActiveViewport.DisplayWireframe = true;
            subDObj?.CommandModeManager.PushCommandMode<VPGACreatePolyEdgesCmdMode>();
        }

        /// <summary>
        /// Common tail of the edge, face, vertex and polygon toggles. It records the current
        /// editing object through DiagnosticPrimitiveCommands, applies the named visibility
        /// operation to the selection with the opposite of hidden, and repaints.
        /// </summary>
        static void SetRecordedVisibility(GraphicObjectSelection selection, string operation, bool hidden)
        {
            DiagnosticPrimitiveCommands.RecordPendingSubD(Global.CurrentEditingObject);
            selection.SetRecordedVisibility(operation, !hidden);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Acts only when the command is ShowEdgesRibbonCmd. A checkable source passes its
        /// IsChecked value as the hidden argument, and a source whose IsChecked is null does
        /// nothing. Without a checkable source the call toggles the current state.
        /// </summary>
        private static void showEdgesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Source as ICheckableCommandParameter;

            if (e.Command == ShowEdgesRibbonCmd)
            {
                var selection = new GraphicObjectSelection();

                if (param != null)
                {
                    if (param.IsChecked.HasValue)
                    {
                        SetRecordedVisibility(selection, "ShowEdges", param.IsChecked.Value);
                        return;
                    }
                }
                else
                {
                    // Toggle trace: if HideEdges is true, hidden is false, so visibility is set to
                    // true; if HideEdges is false, visibility becomes false.
                    SetRecordedVisibility(selection, "ShowEdges", !selection.HideEdges);
                }
            }
        }
        /// <summary>
        /// Enabled only when the selection is non-empty and the command is ShowEdgesRibbonCmd. The
        /// item is ticked while HideEdges is false. Every other case falls through to the disabled,
        /// unhandled result at the end.
        /// </summary>
        private static void showEdgesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selection = new GraphicObjectSelection();
            if (selection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;

                if (e.Command == ShowEdgesRibbonCmd)
                {
                    // Mesh objects get no edge toggle. The query is left unhandled, so another
                    // handler may still answer it.
                    if (Global.CurrentEditingObject != null && Global.CurrentEditingObject is VPGAMeshObject)
                    {
                        e.Handled = false;
                        e.CanExecute = false;
                        return;
                    }

                    e.Handled = true;
                    e.CanExecute = true;
                    if (param != null)
                    {
                        CheckableCommandState.SetHandled(param);
                        CheckableCommandState.SetIsChecked(param, !selection.HideEdges);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Same pattern as the edge handler, keyed on ShowFacesRibbonCmd, the ShowFaces operation
        /// and HideFaces.
        /// </summary>
        private static void showFacesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Source as ICheckableCommandParameter;

            if (e.Command == ShowFacesRibbonCmd)
            {
                var selection = new GraphicObjectSelection();

                if (param != null)
                {
                    if (param.IsChecked.HasValue)
                    {
                        SetRecordedVisibility(selection, "ShowFaces", param.IsChecked.Value);
                        return;
                    }
                }
                else
                {
                    SetRecordedVisibility(selection, "ShowFaces", !selection.HideFaces);
                }
            }
        }

        /// <summary>
        /// Dimensions do not go through SetRecordedVisibility. The flag is set directly on the
        /// selection, with nothing recorded, and the checked value is written to HideDimensions as
        /// is. Without a checkable source the flag is simply flipped.
        /// </summary>
        private static void showDimensionsCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Source as ICheckableCommandParameter;

            if (e.Command == ShowDimensionsCmd)
            {
                var selection = new GraphicObjectSelection();

                if (param != null)
                {
                    if (param.IsChecked.HasValue)
                    {
                        selection.HideDimensions = param.IsChecked.Value;
                        Global.RepaintAllViews();
                        return;
                    }
                }
                else
                {
                    selection.HideDimensions = !selection.HideDimensions;
                    Global.RepaintAllViews();
                }
            }
        }

        /// <summary>
        /// Same direct-flag pattern as dimensions, applied to HideConstraints.
        /// </summary>
        private static void showConstraintsCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Source as ICheckableCommandParameter;

            if (e.Command == ShowConstraintsCmd)
            {
                var selection = new GraphicObjectSelection();

                if (param != null)
                {
                    if (param.IsChecked.HasValue)
                    {
                        selection.HideConstraints = param.IsChecked.Value;
                        Global.RepaintAllViews();
                        return;
                    }
                }
                else
                {
                    selection.HideConstraints = !selection.HideConstraints;
                    Global.RepaintAllViews();
                }
            }
        }

        /// <summary>
        /// Like the other visibility queries it needs a non-empty selection, but it has no
        /// VPGAMeshObject exclusion. The item is ticked while HideDimensions is false.
        /// </summary>
        private static void showDimensionsCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selection = new GraphicObjectSelection();
            if (selection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;
                if (e.Command == ShowDimensionsCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (param != null)
                    {
                        CheckableCommandState.SetHandled(param);
                        CheckableCommandState.SetIsChecked(param, !selection.HideDimensions);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }
        /// <summary>
        /// Constraint counterpart of the dimension query: ticked while HideConstraints is false,
        /// with no mesh exclusion.
        /// </summary>
        private static void showConstraintsCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selection = new GraphicObjectSelection();
            if (selection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;
                if (e.Command == ShowConstraintsCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (param != null)
                    {
                        CheckableCommandState.SetHandled(param);
                        CheckableCommandState.SetIsChecked(param, !selection.HideConstraints);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Face query: needs a non-empty selection, is ticked while HideFaces is false, and has no
        /// mesh exclusion.
        /// </summary>
        private static void showFacesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selection = new GraphicObjectSelection();
            if (selection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;
                if (e.Command == ShowFacesRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (param != null)
                    {
                        CheckableCommandState.SetHandled(param);
                        CheckableCommandState.SetIsChecked(param, !selection.HideFaces);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Same pattern as the edge handler, keyed on ShowVerticesRibbonCmd, the ShowVertices
        /// operation and HideVertices.
        /// </summary>
        private static void showVerticesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Source as ICheckableCommandParameter;

            if (e.Command == ShowVerticesRibbonCmd)
            {
                var selection = new GraphicObjectSelection();

                if (param != null)
                {
                    if (param.IsChecked.HasValue)
                    {
                        SetRecordedVisibility(selection, "ShowVertices", param.IsChecked.Value);
                        return;
                    }
                }
                else
                {
                    SetRecordedVisibility(selection, "ShowVertices", !selection.HideVertices);
                }
            }
        }
        /// <summary>
        /// Matches the edge query, including disabling the command while the editing object is a
        /// VPGAMeshObject. The item is ticked while HideVertices is false.
        /// </summary>
        private static void showVerticesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selection = new GraphicObjectSelection();
            if (selection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;

                if (e.Command == ShowVerticesRibbonCmd)
                {
                    if (Global.CurrentEditingObject != null && Global.CurrentEditingObject is VPGAMeshObject)
                    {
                        e.Handled = false;
                        e.CanExecute = false;
                        return;
                    }
                    e.Handled = true;
                    e.CanExecute = true;
                    if (param != null)
                    {
                        CheckableCommandState.SetHandled(param);
                        CheckableCommandState.SetIsChecked(param, !selection.HideVertices);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Polygon visibility uses the ShowPolys operation and toggles against HideTriangles, not a
        /// polygon-specific flag.
        /// </summary>
        private static void showPolygonsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Source as ICheckableCommandParameter;

            if (e.Command == ShowPolygonsRibbonCmd)
            {
                var selection = new GraphicObjectSelection();

                if (param != null)
                {
                    if (param.IsChecked.HasValue)
                    {
                        SetRecordedVisibility(selection, "ShowPolys", param.IsChecked.Value);
                        return;
                    }
                }
                else
                {
                    SetRecordedVisibility(selection, "ShowPolys", !selection.HideTriangles);
                }
            }
        }
        /// <summary>
        /// Ticked while HideTriangles is false; no mesh exclusion.
        /// </summary>
        private static void showPolygonsRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selection = new GraphicObjectSelection();
            if (selection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;
                if (e.Command == ShowPolygonsRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (param != null)
                    {
                        CheckableCommandState.SetHandled(param);
                        CheckableCommandState.SetIsChecked(param, !selection.HideTriangles);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Disabled without an open context, without an object executive, or when
        /// SubDObjectSelection.Create finds nothing. Otherwise it is enabled, and items are ticked
        /// using the same pairing Execute applies: DisplaySubdRibbonCmd with SubDMesh,
        /// DisplayControlRibbonCmd with SubDCage, and DisplaySubdCageRibbonCmd with ControlMesh.
        /// </summary>
        private static void displayModeRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            if (Global.OpenContext.ObjectExec == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }
            var subSelection = SubDObjectSelection.Create();
            if (subSelection.Size > 0)
            {
                var param = e.Source as ICheckableCommandParameter;
                e.Handled = true;
                e.CanExecute = true;
                if (param != null)
                {
                    CheckableCommandState.SetHandled(param);
                    // A null mode unticks the item. A non-null mode with a command outside the
                    // three pairs, such as DisplaySubdToggleRibbonCmd, leaves the checked state
                    // untouched.
                    SubDDisplayMode? mode = subSelection.DisplayMode;
                    if (mode != null)
                    {
                        if (e.Command == DisplaySubdRibbonCmd)
                        {
                            CheckableCommandState.SetIsChecked(param, mode == SubDDisplayMode.SubDMesh);
                            return;
                        }
                        else if (e.Command == DisplayControlRibbonCmd)
                        {
                            CheckableCommandState.SetIsChecked(param, mode == SubDDisplayMode.SubDCage ? true : false);
                            return;
                        }
                        else if (e.Command == DisplaySubdCageRibbonCmd)
                        {
                            CheckableCommandState.SetIsChecked(param, mode == SubDDisplayMode.ControlMesh);
                            return;
                        }
                    }
                    else
                    {
                        CheckableCommandState.SetIsChecked(param, false);
                    }
                }
                return;
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Applies the chosen mode to every SubD in the set. The mesh mode highlights the SubD mesh
        /// and the cage mode clears the highlight. The control-mesh mode also unhides edges and is
        /// the only branch that turns viewport wireframe off.
        /// </summary>
        private static void displayModeRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu();

            // The set comes from the object executive's SubD selection; the object being edited is
            // then added, so a command still acts on it when nothing is selected. If it is also
            // selected it is not added again, so the loop runs on it once.
            var results = Global.OpenContext.ObjectExec.GetSingleTypeSelection<VPGASubDObject>(true);
            var subD = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (subD != null && !results.Contains(subD)) { results.Add(subD); }

            foreach (var obj in results)
            {
                if (e.Command == DisplaySubdRibbonCmd)
                {
                    obj.DisplayMode = SubDDisplayMode.SubDMesh;
                    obj.HighlightSubDMesh = true;
                    Global.ActiveViewport.DisplayWireframe = true;
                }
                else if (e.Command == DisplayControlRibbonCmd)
                {
                    obj.DisplayMode = SubDDisplayMode.SubDCage;
                    obj.HighlightSubDMesh = false;
                    Global.ActiveViewport.DisplayWireframe = true;
                }
                else if (e.Command == DisplaySubdCageRibbonCmd)
                {
                    obj.DisplayMode = SubDDisplayMode.ControlMesh;
                    obj.HighlightSubDMesh = false;
                    obj.HideEdges = false;
                    Global.ActiveViewport.DisplayWireframe = false;
                }
                else if (e.Command == DisplaySubdToggleRibbonCmd)
                {
                    // The toggle works per object: SubDMesh goes to SubDCage, and any other mode
                    // goes to SubDMesh. For example, one object in SubDMesh and one in ControlMesh
                    // end in SubDCage and SubDMesh.
                    if (obj.DisplayMode == SubDDisplayMode.SubDMesh)
                    {
                        obj.DisplayMode = SubDDisplayMode.SubDCage;
                        obj.HighlightSubDMesh = false;
                        Global.ActiveViewport.DisplayWireframe = true;
                    }
                    else
                    {
                        obj.DisplayMode = SubDDisplayMode.SubDMesh;
                        obj.HighlightSubDMesh = true;
                        Global.ActiveViewport.DisplayWireframe = true;
                    }
                }
                // Invalidation and repaint run inside the loop, once for each object in the set.
                obj.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None);
                Global.RepaintAllViews();
            }
        }
        #endregion

        /// <summary>
        /// When a geometry object is edited, sends a TopoSelectInvertCmd through its executive and
        /// invalidates the sub-object selection so the result redraws. Otherwise it inverts the
        /// object-level selection. After either path, any selection command mode is asked to snap
        /// gizmo placement to the selection, with false as its argument, and the views are
        /// repainted.
        /// </summary>
        public static void SelectInvert(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu();

            if (GeomObject != null)
            {
                var cmd = new TopoSelectInvertCmd(AbsExecutive);
                cmd.Send();
                GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
            }
            else
            {
                Global.OpenContext.ObjectExec.InvertSelection();
            }


            var selectionCmdMode = Global.GetSelectionCmdMode();
            if (selectionCmdMode != null)
                selectionCmdMode.SnapGizmoPlacementToSelection(false);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Pushes the crease-selection mode onto SubdObject's command-mode manager, and only when
        /// AbsExecutive exists.
        /// </summary>
        public static void SelectCreaseEdges(object sender, ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGASelectCreasesCmdMode>();
            }
        }

        /// <summary>
        /// Returns without change unless a geometry object is edited and the active selection mode
        /// is the SubD sub-object selection mode. After selecting the partial loop it ends like
        /// SelectInvert: invalidate, snap the gizmo, repaint.
        /// </summary>
        public static void SelectPartialLoop(object sender, ExecutedRoutedEventArgs e)
        {
            if (GeomObject == null)
                return;

            var selectionMode = Global.GetSelectionCmdMode() as VPGASubDSubObjectSelectionCmdMode;
            if (selectionMode == null)
                return;

            selectionMode.SelectPartialSubDLoop();
            GeomObject.Invalidate(ValidationTypes.SubObjectSelection);

            var selectionCmdMode = Global.GetSelectionCmdMode();
            if (selectionCmdMode != null)
                selectionCmdMode.SnapGizmoPlacementToSelection(false);

            Global.RepaintAllViews();
        }
    }
}
