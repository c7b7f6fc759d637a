/*
 * Static WPF routed-command handlers for the SubD modeling ribbon. One Execute handler switches
 * the sub-object selection mode, and many CanExecute handlers decide whether a command is enabled.
 * The selection handler reads the edit object from Global.OpenContext and the selection command
 * mode from Global.GetSelectionCmdMode. It decides whether the current selection survives, sets
 * the mode type, options and connected flag, puts an empty typed selection on the SubD executive,
 * unhides the matching elements and repaints. Its CanExecute partner reads those same three mode
 * fields back to tick the matching ribbon toggle, so the two must keep the same mapping from
 * command to mode. Most other handlers start with Handled and CanExecute false and set both to
 * true only after every guard passes, so any early return leaves the command disabled;
 * CanExecuteAnyCommand works the other way round.
 */
using System.Windows;
using System.Windows.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.CoreSubD;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using ActiproSoftware.Windows.Controls.Ribbon.Input;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// One handler shared by every selection ribbon command: it dispatches on e.Command and
        /// leaves the selection mode in a state that selectionRibbonCmd_CanExecute reads back as
        /// that command's toggle being checked.
        /// </summary>
        private static void selectionRibbonCmd_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            UICallback.ClearContextMenu(false);
            AbstractGeomObject editObject = Global.OpenContext.GraphicObjContainer.EditObject as AbstractGeomObject;
            // subdObject is null when the edit object is not a VPGASubDObject; the mode fields and
            // the Hide flags still change, but no fresh typed selection is installed.
            VPGASubDObject subdObject = editObject as VPGASubDObject;
            // With no edit object nothing changes, not even the repaint.
            if (editObject == null)
            {
                return;
            }
            // Without a selection command mode there is nothing to switch, so the command does
            // nothing.
            VPGASubObjectSelectionCmdMode subObjSelectionCmdMode = Global.GetSelectionCmdMode();
            if (subObjSelectionCmdMode == null)
            {
                return;
            }
            // The current selection is kept only when the command works on the same element type
            // as the active mode. Edge, edge-loop and edge-ring commands keep it while the mode is
            // EdgeDown; face, face-ring, element and face-cluster commands keep it while the mode
            // is PolyFaceDown. Example: mode EdgeDown, user clicks EdgeLoop, so clear is false and
            // the selected edges survive. Clicking Face in that mode leaves clear true. Vertex,
            // Constraint and All always clear, even when already in that mode.
            bool clear = true;
            if (subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.EdgeDown)
            {
                if (e.Command == EdgeSelectionRibbonCmd)
                {
                    clear = false;
                }
                if (e.Command == EdgeLoopSelectionRibbonCmd)
                {
                    clear = false;
                }
                if (e.Command == EdgeRingSelectionRibbonCmd)
                {
                    clear = false;
                }
            }

            if (subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.PolyFaceDown)
            {
                if (e.Command == FaceSelectionRibbonCmd)
                {
                    clear = false;
                }
                if (e.Command == FaceRingSelectionRibbonCmd)
                {
                    clear = false;
                }
                if (e.Command == ElementSelectionRibbonCmd)
                {
                    clear = false;
                }
                if (e.Command == FaceClusterSelectionRibbonCmd)
                {
                    clear = false;
                }
            }
            // The mode's selection is cleared here. The branches below also replace
            // SubDExec.CurrentSelection with an empty selection of the new element type, and only
            // when clear is true.
            if (clear)
                subObjSelectionCmdMode.ClearSelection();

            // These three resets come before the dispatch so each branch only sets what differs
            // from plain Down selection. For example, the Face command ends as PolyFaceDown, Down
            // and not connected, which is exactly what CanExecute needs to tick Face.
            subObjSelectionCmdMode.SetGizmoVisibility(false);
            subObjSelectionCmdMode.CurrentSubObjectOptions = SubObjectOptions.Down;
            subObjSelectionCmdMode.ConnectedMode = false;

            if (e.Command == FaceSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.PolyFaceDown;
                // When the selection is kept (clear false), the existing selection object stays in
                // place instead of being swapped for an empty one.
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyFaceSelection(subdObject.SubDExec, 0);
                }
                // Faces are made visible so the newly selectable elements can be seen and picked.
                if (editObject.HideFaces == true)
                {
                    editObject.HideFaces = false;
                }
            }
            else if (e.Command == EdgeSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.EdgeDown;
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyEdgeSelection(subdObject.SubDExec, 0);
                }
                if (editObject.HideEdges == true)
                {
                    editObject.HideEdges = false;
                }
            }
            else if (e.Command == VertexSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.VertexDown;
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyVertexSelection(subdObject.SubDExec, 0);
                }
                if (editObject.HideVertices == true)
                {
                    editObject.HideVertices = false;
                }
            }
            else if (e.Command == ConstraintSelectionRibbonCmd)
            {
                // Constraint and All only change the mode type; they install no typed selection
                // and change no Hide flag.
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.ConstraintDown;
            }
            else if (e.Command == AllSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.All;
            }
            else if (e.Command == EdgeLoopSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.EdgeDown;
                // Edge loop differs from plain edge selection only by options Edge. CanExecute
                // uses that difference to tell the two toggles apart.
                subObjSelectionCmdMode.CurrentSubObjectOptions = SubObjectOptions.Edge;
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyEdgeSelection(subdObject.SubDExec, 0);
                }
                if (editObject.HideEdges == true)
                {
                    editObject.HideEdges = false;
                }
            }
            else if (e.Command == EdgeRingSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.EdgeDown;
                // Edge ring is EdgeDown with options Face; face ring below uses the same options
                // value with PolyFaceDown.
                subObjSelectionCmdMode.CurrentSubObjectOptions = SubObjectOptions.Face;
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyEdgeSelection(subdObject.SubDExec, 0);
                }
                if (editObject.HideEdges == true)
                {
                    editObject.HideEdges = false;
                }
            }
            else if (e.Command == FaceRingSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.PolyFaceDown;
                subObjSelectionCmdMode.CurrentSubObjectOptions = SubObjectOptions.Face;
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyFaceSelection(subdObject.SubDExec, 0);
                }
                if (editObject.HideFaces == true)
                {
                    editObject.HideFaces = false;
                }
            }
            else if (e.Command == ElementSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.PolyFaceDown;
                // Element selection is plain face selection plus ConnectedMode. CanExecute relies
                // on this flag so that Face and Element are never both ticked.
                subObjSelectionCmdMode.ConnectedMode = true;
                if ((subdObject != null) && clear)
                {
                    subdObject.SubDExec.CurrentSelection = new PolyFaceSelection(subdObject.SubDExec, 0);
                }
                if (editObject.HideFaces == true)
                {
                    editObject.HideFaces = false;
                }
            }
            else if (e.Command == FaceClusterSelectionRibbonCmd)
            {
                subObjSelectionCmdMode.SubObjectSelectionModeType = SubObjectType.PolyFaceDown;
                // Face cluster only switches mode and options and unhides faces; unlike the other
                // face commands it installs no fresh PolyFaceSelection.
                subObjSelectionCmdMode.CurrentSubObjectOptions = SubObjectOptions.FaceCluster;
                if (editObject.HideFaces == true)
                {
                    editObject.HideFaces = false;
                }
            }
            // Mesh attributes are refreshed after the Hide flags may have changed, and the window
            // is then repainted so the new visibility shows.
            editObject.SetAllMeshesAttributes(true);
            UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Enables every selection command whenever both an edit object and a selection command
        /// mode exist. For checkable ribbon controls it sets IsChecked from the mode type, options
        /// and ConnectedMode that selectionRibbonCmd_Execute wrote.
        /// </summary>
        private static void selectionRibbonCmd_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var editObject = Global.OpenContext.GraphicObjContainer.EditObject as AbstractGeomObject;

            if (editObject != null)
            {
                var subObjSelectionCmdMode = Global.GetSelectionCmdMode();
                if (subObjSelectionCmdMode != null)
                {
                    // A parameter that is not an ICheckableCommandParameter still leaves the
                    // command enabled, just with no check state set.
                    var ribbonParam = e.Parameter as ICheckableCommandParameter;
                    e.Handled = true;
                    e.CanExecute = true;
                    if (ribbonParam != null)
                    {
                        ribbonParam.Handled = true;
                        // Face is ticked only in plain Down selection of faces with ConnectedMode
                        // off. Loop, ring, cluster and element states therefore do not also light
                        // it.
                        if (e.Command == FaceSelectionRibbonCmd)
                        {
                            if (subObjSelectionCmdMode.CurrentSubObjectOptions == SubObjectOptions.Down)
                            {
                                ribbonParam.IsChecked = ((subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.PolyFaceDown && !subObjSelectionCmdMode.ConnectedMode));
                            }
                            else
                            {
                                ribbonParam.IsChecked = false;
                            }
                        }
                        else if (e.Command == FaceClusterSelectionRibbonCmd)
                        {
                            // Face cluster selection is disabled for any edit object that is not a
                            // VPGAMeshObject with at least one face cluster. This overrides the
                            // true set above. Example: a mesh with FaceClusters.Size of 0 leaves
                            // the command disabled.
                            var meshObject = editObject as VPGAMeshObject;
                            if (meshObject != null && (meshObject.Mesh.FaceClusters != null && meshObject.Mesh.FaceClusters.Size > 0))
                            {
                                ribbonParam.IsChecked = ((subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.PolyFaceDown) && (subObjSelectionCmdMode.CurrentSubObjectOptions == SubObjectOptions.FaceCluster));
                            }
                            else
                            {
                                e.Handled = false;
                                e.CanExecute = false;
                            }
                        }
                        else if (e.Command == EdgeSelectionRibbonCmd)
                        {
                            // Plain edge selection is ticked only with options Down, so an active
                            // edge loop or ring does not also tick it.
                            if (subObjSelectionCmdMode.CurrentSubObjectOptions == SubObjectOptions.Down)
                            {
                                ribbonParam.IsChecked = (subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.EdgeDown);
                            }
                            else
                            {
                                ribbonParam.IsChecked = false;
                            }
                        }
                        else if (e.Command == EdgeRingSelectionRibbonCmd)
                        {
                            // Ring and loop are told apart only by the options value: Face for
                            // ring, Edge for loop.
                            ribbonParam.IsChecked = ((subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.EdgeDown) && (subObjSelectionCmdMode.CurrentSubObjectOptions == SubObjectOptions.Face));
                        }
                        else if (e.Command == EdgeLoopSelectionRibbonCmd)
                        {
                            ribbonParam.IsChecked = ((subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.EdgeDown) && (subObjSelectionCmdMode.CurrentSubObjectOptions == SubObjectOptions.Edge));
                        }
                        else if (e.Command == FaceRingSelectionRibbonCmd)
                        {
                            ribbonParam.IsChecked = ((subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.PolyFaceDown) && (subObjSelectionCmdMode.CurrentSubObjectOptions == SubObjectOptions.Face));
                        }
                        else if (e.Command == VertexSelectionRibbonCmd)
                        {
                            ribbonParam.IsChecked = (subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.VertexDown);
                        }
                        else if (e.Command == AllSelectionRibbonCmd)
                        {
                            ribbonParam.IsChecked = (subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.All);
                        }
                        else if (e.Command == ElementSelectionRibbonCmd)
                        {
                            // Element is ticked only with ConnectedMode on.
                            // ConstraintSelectionRibbonCmd has no branch here, so it is enabled
                            // but its check state is left untouched.
                            ribbonParam.IsChecked = ((subObjSelectionCmdMode.SubObjectSelectionModeType == SubObjectType.PolyFaceDown) && subObjSelectionCmdMode.ConnectedMode);
                        }
                    }
            
                    return;
                }
            }
            // Reached when there is no edit object or no selection mode; every selection command
            // is then disabled.
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Enabled only when GeomObject and its AbsExecutive exist and the command stack has a
        /// CurrentCommand.
        /// </summary>
        public static void CanExecuteCommandsInStack(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (GeomObject == null || GeomObject.AbsExecutive == null)
            {
                return;
            }
            if (GeomObject.AbsExecutive.CommandStack.CurrentCommand == null)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Disabled whenever MeshObject is set, even if a SubD object is also available. Otherwise
        /// it needs the SubD object in VPGASubObjectSelectionCmdMode and a non-null
        /// ReferenceGeometry.
        /// </summary>
        public static void CanExecuteCreateRetopoFromMeshPoly(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (MeshObject != null)
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if (!(SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
            {
                return;
            }
            if (SubdObject.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Enabled when the command stack has a LastCommand that is not the same object as
        /// CurrentCommand. A null LastCommand, or one equal to CurrentCommand, disables it.
        /// </summary>
        public static void CanExecuteCommandsUndone(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (GeomObject == null || GeomObject.AbsExecutive == null)
            {
                return;
            }
            // Both references are read from the same stack so the identity comparison below looks
            // at a single state.
            var lastCommand = GeomObject.AbsExecutive.CommandStack.LastCommand;
            var currentCommand = GeomObject.AbsExecutive.CommandStack.CurrentCommand;
            if (lastCommand == null || lastCommand == currentCommand)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Unlike the other handlers, this one starts enabled and falls back to disabled only when
        /// Global.CurrentEditingObject is null.
        /// </summary>
        public static void CanExecuteAnyCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            if (Global.CurrentEditingObject != null)
            {
                return;
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Enabled when symmetry is in use, a selection exists, and at least one selected vertex
        /// lies on any symmetry plane.
        /// </summary>
        public static void CanExecuteOffSymmetryComand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null)
            {
                return;
            }
            if (!SubdExecutive.UsingSymmetry)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection == null)
            {
                return;
            }
            IwTArray<IwPolyVertex> polyVertices = SubdExecutive.CurrentSelection.GetPolyVertices();
            bool foundOne = false;
            // The loop does not stop at the first match; the whole list is scanned. Example:
            // vertices whose IsOnAnySymmetryPlane values are false, true, false enable the
            // command. An empty vertex list leaves foundOne false and disables it.
            foreach (IwPolyVertex polyVertex in polyVertices)
            {
                if (polyVertex.IsOnAnySymmetryPlane)
                {
                    foundOne = true;
                }
            }
            if (foundOne == false)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// The mirror of CanExecuteOffSymmetryComand: it needs at least one selected vertex that is
        /// on no symmetry plane.
        /// </summary>
        public static void CanExecuteOnToSymmetryComand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null)
            {
                return;
            }
            if (!SubdExecutive.UsingSymmetry)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection == null)
            {
                return;
            }
            IwTArray<IwPolyVertex> polyVertices = SubdExecutive.CurrentSelection.GetPolyVertices();
            bool foundOne = false;
            // Example: three selected vertices all on a symmetry plane leave foundOne false and
            // disable the command. One vertex off the planes is enough to enable it.
            foreach (IwPolyVertex polyVertex in polyVertices)
            {
                if (polyVertex.IsOnAnySymmetryPlane == false)
                {
                    foundOne = true;
                }
            }
            if (foundOne == false)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enabled in SubD selection mode when the SubD object uses symmetry, except while the
        /// symmetry command mode is already active.
        /// </summary>
        public static void CanExecuteSymmetryComand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null)
            {
                return;
            }
            if (!SubdExecutive.UsingSymmetry)
            {
                return;
            }
            var commandModeDistrubitor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            // The check is an exact type comparison, so a subclass of VPGASymmetryCmdMode does not
            // count. If the controller's current mode is not a VPGACommandModeDistributor, this
            // check is skipped and the command stays enabled.
            if (commandModeDistrubitor != null && commandModeDistrubitor.CommandModeMgr.CurrentCommandMode.GetType() == typeof(VPGASymmetryCmdMode))
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enabled for a SubD object in selection mode unless its SymmetryType is OneSideLocked,
        /// Not or OneSideTopologyLocked; any other symmetry type passes.
        /// </summary>
        public static void CanExecuteStartSymmetryCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null)
            {
                return;
            }
            if (
                (SubdExecutive.SymmetryType == IwSymmetryType.OneSideLocked)
                || (SubdExecutive.SymmetryType == IwSymmetryType.Not)
                || (SubdExecutive.SymmetryType == IwSymmetryType.OneSideTopologyLocked)
                )
            {
                return;
            }
            if (!InSubDSelectionMode())
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Requires SubD selection mode and a control mesh with at least one poly face. An empty
        /// control mesh disables it, unlike CanExecuteSubDCommandRegardlessOfFaceCount.
        /// </summary>
        public static void CanExecuteSubDCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() <= 0)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// The same mode check as CanExecuteSubDCommand without the face-count requirement, so it
        /// also enables commands on an empty control mesh.
        /// </summary>
        public static void CanExecuteSubDCommandRegardlessOfFaceCount(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enabled exactly when InSubDLevelOfDetailMode reports true.
        /// </summary>
        public static void CanExecuteInLevelOfDetailEditing(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDLevelOfDetailMode())
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enabled in SubD selection mode only when a LevelOfDetailTweaker exists and holds at
        /// least one entry; a null tweaker and a Count of 0 both disable it.
        /// </summary>
        public static void CanExecuteLevelOfDetailRemoveAll(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdExecutive.LevelOfDetailTweaker == null || SubdExecutive.LevelOfDetailTweaker.Count == 0)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Same pattern as the level-of-detail removal, applied to RefMeshConstraintTweaker: it
        /// needs at least one entry.
        /// </summary>
        public static void CanExecuteClearShrinkWrap(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdExecutive.RefMeshConstraintTweaker == null || SubdExecutive.RefMeshConstraintTweaker.Count == 0)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Depends only on ObjectExec reporting exactly one selected SubD object, not on the
        /// current edit mode or edit object.
        /// </summary>
        public static void CanExecuteSingleSubDSelectedCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            VPGASubDObject openSubdObj = Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject();
            if (openSubdObj == null)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enabled whenever BrepObject is set, with no check of the selection mode.
        /// </summary>
        public static void CanExecuteBrepCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (BrepObject == null)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Needs at least one selected face. HasAnySelection alone is not enough: an edge or vertex
        /// selection fails the PolyFaceSelection cast below and leaves the command disabled.
        /// </summary>
        public static void CanExecuteSelectedSubDFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            var polyFaceSelection = SubdExecutive.CurrentSelection as PolyFaceSelection;
            if (polyFaceSelection != null && (polyFaceSelection.GetSelectionCount() > 0))
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Needs some selection of any element type plus at least one constraint from
        /// GetAllBrepConstraints. The kind of selection is not inspected; a null or empty
        /// constraint array disables it.
        /// </summary>
        public static void CanExecuteSelectedHasReferenceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
			var constraints = SubdExecutive.GetAllBrepConstraints();
			if (constraints != null && constraints.Size > 0)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
        }

        /// <summary>
        /// Enabled in SubD selection mode whenever the SubD executive has a ConstraintBrep,
        /// regardless of the selection.
        /// </summary>
        public static void CanExecuteHasBrepReferenceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if (SubdObject.SubDExec.ConstraintBrep != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Unlike its neighbours this handler does not check the selection mode. It walks every
        /// edge of every selected face and needs at least one lamina edge, while no lamina edge may
        /// touch a symmetry plane at either end.
        /// </summary>
        public static void CanExecuteSelectedSubDFaceCommandWithLaminasNotOnSymmetry(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            bool haveValidLamina = false;
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            PolyFaceSelection polyFaceSelection = SubdExecutive.CurrentSelection as PolyFaceSelection;
            if (polyFaceSelection != null && (polyFaceSelection.GetSelectionCount() > 0))
            {
                foreach (IwPolyFace face in polyFaceSelection.GetSelectedFaces())
                {
                    foreach (IwPolyEdge edge in face.GetPolyEdges())
                    {
                        if (edge.IsLamina())
                        {
                            haveValidLamina = true;
                            // A single lamina edge with an end on a symmetry plane disables the
                            // command at once, even if valid lamina edges were already found.
                            // Example: the first lamina edge is fine, but the second has its end
                            // vertex on a plane, so the handler returns disabled.
                            if (edge.StartVertex.IsOnAnySymmetryPlane || edge.EndVertex.IsOnAnySymmetryPlane)
                            {
                                return;
                            }
                        }
                    }
                }
            }
            // Reached only if no lamina edge touched a symmetry plane. A non-face selection, or
            // faces with no lamina edges, leave haveValidLamina false and the command disabled.
            if (haveValidLamina == true)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Uses InAnySubDSelectionMode rather than InSubDSelectionMode and needs at least two
        /// selected faces. One selected face disables it, two enable it.
        /// </summary>
        public static void CanExecuteSelectedSubDFace2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InAnySubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            PolyFaceSelection polyFaceSelection = SubdExecutive.CurrentSelection as PolyFaceSelection;
            if (polyFaceSelection != null && (polyFaceSelection.GetSelectionCount() > 1))
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Needs a control mesh with at least one face. GetFirstPolyFace returning non-null is
        /// enough, so the faces are not counted.
        /// </summary>
        public static void CanExecuteSubDFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if (SubdExecutive.ControlMesh.GetFirstPolyFace() != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Disabled only when the SubD object has ReferenceGeometry and inRefMeshMode is true.
        /// Either one missing is enough to enable it.
        /// </summary>
        public static void CanExecuteSubDCommandButNotRetopoCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (!InSubDSelectionMode())
            {
                return;
            }
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if (SubdObject.ReferenceGeometry == null || !SubdObject.inRefMeshMode)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Enabled whenever MeshObject is set, with no further checks.
        /// </summary>
        public static void CanExecuteMeshCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (MeshObject == null)
            {
                return;
            }
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Like CanExecuteCreateRetopoFromMeshPoly it needs VPGASubObjectSelectionCmdMode and
        /// ReferenceGeometry. Unlike it, it ignores MeshObject and requires the control mesh to
        /// have at least one poly face.
        /// </summary>
        public static void CanExecuteRetopoCommandWithSubDGeometry(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if (!(SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
            {
                return;
            }
            if (SubdObject.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            {
                return;
            }
            if (SubdObject.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
    }
}
