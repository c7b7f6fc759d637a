/*
 * Runs the property manager page used for subdivision editing inside SolidWorks, and decides on OK
 * or Cancel whether the page may close and what happens to the edited model. OnClose runs first.
 * It resets the three private flags, ends any pending plane, constraint or curve picking, and
 * cancels or ends running command modes. For a plain SubD it asks ShouldConvertMesh whether
 * conversion may go ahead, and it throws a COMException whenever blockClose ends up true. When it
 * lets the page close it leaves m_greenCheck (convert) or m_redX (discard) set, and AfterClose
 * acts on those flags, rebuilds the page when m_refreshUI or BruteForceUI asks for it, then clears
 * all three flags. Viewport repainting is switched off during both callbacks and switched back on
 * in their finally blocks; undo, redo, help and constraint list changes are forwarded to the
 * subdivision editor.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Resources = Teltazo.VPGASubObjectCommands.Resources;

namespace SolidWorksImporter
{
    /// <summary>
    /// Serves as the page handler SolidWorks calls back for the edit page, and also implements
    /// ISwComFeature. One instance carries the close decision from OnClose to AfterClose in the
    /// flags below, so the two callbacks must run in that order for a close to take effect.
    /// </summary>
    public class PMPHandler : IPropertyManagerPage2Handler9, ISwComFeature
    {
        private ISldWorks iSwApp;
        private SwAddin userAddin;

        /// <summary>
        /// Set by OnClose only when OK passes every check in the plain SubD branch and
        /// ShouldConvertMesh returns true. AfterClose then converts the SubD and clears the flag.
        /// </summary>
        private bool m_greenCheck = false;
        /// <summary>
        /// Set by OnClose when Cancel on a plain SubD is confirmed, or when the cancel warning is
        /// switched off. AfterClose then clears any temporary context, disables editing with
        /// discard, and clears the flag.
        /// </summary>
        private bool m_redX = false;
        /// <summary>
        /// Asks AfterClose to drop and rebuild the page. OnClose sets it on most blocked cancels
        /// and on non-OK exits from picking. AfterClose sets it itself when ConvertCommand returns
        /// false, and SetBruteForceUI sets it from outside.
        /// </summary>
        private bool m_refreshUI = false;
        public bool disableUndo;

        /// <summary>
        /// Keeps the add-in and its SolidWorks application object for use by later callbacks.
        /// </summary>
        public PMPHandler(SwAddin addin)
        {
            userAddin = addin;
            iSwApp = userAddin.SwApp;
        }

        /// <summary>
        /// Carries out the decision OnClose recorded: convert on a confirmed OK, tear editing down
        /// on a confirmed Cancel, then either rebuild the page or roll SolidWorks forward. When
        /// neither result flag is set, only the refresh branch can act, driven by m_refreshUI or
        /// BruteForceUI. The flags are reset at the end so the next close starts from false;
        /// OnClose also clears them at its start.
        /// </summary>
        public void AfterClose()
        {
            try
            {
                // Disable viewport updates while changing the UI
                Global.RepaintAllViewsDisabled = true;

                // must updates before doing any Undo action
                VPGASubDObject subdObj = Global.CurrentEditingObject as VPGASubDObject;
                // Graphics caches are dropped before any conversion or undo runs, so those steps
                // start from current data. A non-SubD edit object skips this step.
                if (subdObj != null)
                {
                    Global.RepaintAllViewsDisabled = true;
                    subdObj.ClearAllGraphicsCaches();
                }

                // A confirmed close converts the model unless constraint picking is still active.
                // SkipUpdateRefOnThisSubD is set only for the DisableEditing step, after the convert, and
                // is always cleared afterwards, even if they throw.
                if (m_greenCheck == true && DocumentEventHandler.SelectionFilter != CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
                {
                    // The pre-editing and temporary-context flags are cleared and the object is
                    // marked as edited before ConvertCommand runs, so conversion sees a committed
                    // edit rather than a temporary one.
                    SubdivisionEditor.IsInPreEditing = false;
                    Global.OpenContext.IsTempContext = false;
                    subdObj.WasEdited = true;

                    try
                    {
                        // ConvertCommand returns true on success. A false result sets m_refreshUI,
                        // so the page is rebuilt below instead of only rolled forward.
                        // SkipUpdateRefOnThisSubD is assigned only after the convert and is
                        // cleared by the finally, even if DisableEditing throws.
                        m_refreshUI = !SubdivisionEditor.Addin.SubDEditor.ConvertCommand(subdObj, false, false);
                        SwAddin.SkipUpdateRefOnThisSubD = subdObj;

                        SubdivisionEditor.Addin.SubDEditor.DisableEditing(false);
                    }
                    finally
                    {
                        SwAddin.SkipUpdateRefOnThisSubD = null;
                    }
                }
                else if (m_redX == true)
                {
                    // On a discard, a context still in pre-editing or flagged as temporary is
                    // cleared first. Editing is then disabled with true, the opposite argument to
                    // the one the OK path passes.
                    if (SubdivisionEditor.IsInPreEditing || (Global.OpenContext != null && Global.OpenContext.IsTempContext == true))
                        SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.ClearCurrentContext();

                    SubdivisionEditor.Addin.SubDEditor.DisableEditing(true);
                    SubdivisionEditor.IsInPreEditing = false;
                }

                if (m_refreshUI || SubdivisionEditor.Addin.SubDEditor.BruteForceUI) // forces the page to be closed and re-opened
                {
                    // Both refresh requests are cleared before the rebuild, so the next close does
                    // not rebuild again unless something sets them anew. The old page reference is
                    // dropped and a fresh EditSubdPMPage is filled from the current context.
                    m_refreshUI = false;
                    SubdivisionEditor.Addin.SubDEditor.BruteForceUI = false;

                    Global.OpenContext.UserPage = null;
                    Global.OpenContext.UserPage = new EditSubdPMPage();
                    (Global.OpenContext.UserPage as EditSubdPMPage).UpdateUI(false); // add new values from context to UI

                    // force tree refresh
                    GlobalFramework.UICallback.SetPropertyGridObject(Global.CurrentEditingObject);
                    // Repainting is switched back on before the explicit repaint, so the main
                    // window redraw is not suppressed. The finally block below repeats both steps
                    // on every path.
                    Global.RepaintAllViewsDisabled = false;
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
                else if (m_redX == true || m_greenCheck == true) // these cases don't have a brute force update
                {
                    // clear Green Check in PropManager UI
                    SwUtilities.RollForward();
                }
            }
            finally
            {
                // Runs even when conversion, discard or rebuild throws, so the viewports are not
                // left with repainting disabled.
                Global.RepaintAllViewsDisabled = false;
                GlobalFramework.UICallback.RepaintMainWindow();
            }

            // Resets the result for the next close. Because this comes after the finally block,
            // the reset is skipped when the try body throws, and OnClose's own reset covers that
            // case.
            m_greenCheck = false;
            m_redX = false;
            m_refreshUI = false;
        }

        /// <summary>
        /// The callback method for when the page is closed with OK or Cancel.
        /// 
        /// Throws a COMException to keep the page open when the close has to be blocked.
        /// </summary>
        /// <param name="reason"></param>
        public void OnClose(int reason)
        {
            try
            {
                // Disable viewport updates while changing the UI
                Global.RepaintAllViewsDisabled = true;

                // blockClose gathers every reason to keep the page open. A single throw at the end
                // acts on it, so each branch below only sets the flag.
                bool blockClose = false; // as part of DT 1327, added a flag that decides whether to block a page close

                // Clearing the result flags first means a blocked or picking-only close leaves
                // AfterClose nothing to convert or discard.
                m_redX = false;
                m_greenCheck = false;
                m_refreshUI = false;

                // While the user is picking a plane for snapping, OK or Cancel only ends the
                // picking: the filter is reset, the page message is cleared and the page stays
                // open. A non-OK reason also asks for a rebuild. Each handled filter is reset to
                // None, so at most one of these picking blocks runs per call.
                if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingSubdGeometry)
                {
                    if (reason != (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay)
                        m_refreshUI = true;

                    DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
                    (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage(true);
                    blockClose = true;
                }

                // The other plane-picking filters exit the same way, and they also lift the
                // command update block that was held during picking.
                if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection ||
                    DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient ||
                    DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry)
                {
                    if (reason != (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay)
                        m_refreshUI = true;

                    DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
                    DocViewHandler.BlockCommandUpdates = false;
                    (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage(true);
                    blockClose = true;
                }

                // In constraint picking, only the OK close reason counts as OK. Cancel
                // sets AllowPageClose, so the check further down returns without throwing and the
                // page closes. OK leaves the page open. In both cases BruteForceUI rebuilds the
                // page in AfterClose.
                if(DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
                {
                    DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
                    DocViewHandler.BlockCommandUpdates = false;
                    SubdivisionEditor.Addin.SubDEditor.BlockRightClick = false;
                    bool isOkPressed = reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
                    (Global.OpenContext.UserPage as EditSubdPMPage).TurnOffSurfaceOrPlaneOrSketchContraintPicking(!isOkPressed);
                    SwUtilities.ClearSelection();
                    AbstractExecutive.IconsNeedUpdate = true;
                    blockClose = true;
                    if (isOkPressed)
                    {
                       SubdivisionEditor.Addin.SubDEditor.BruteForceUI = true;
                    }
                    else
                    {
                        DocumentEventHandler.AllowPageClose = true;
                        SubdivisionEditor.Addin.SubDEditor.BruteForceUI = true;
                    }
                }

                // For curve constraint picking, a selected curve becomes a curve constraint if
                // that command can run now. Picking then ends and the page stays open; a non-OK
                // reason also asks for a rebuild.
                if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.CurvesForConstraint)
                {
                    if (reason != (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay)
                        m_refreshUI = true;

                    DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
                    if (SwUtilities.HasCurveSelected() && GlobalFramework.UICallback.CanExecuteUICommand(Resources.Strings.CommandLabels.AddCurveConstraint))
                        SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.AddCurveConstraint);

                    (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage(true);
                    blockClose = true;
                }

                // AllowPageClose is a one-shot pass, set outside this method or by the constraint
                // Cancel above. It is consumed here, and the method returns before the throw even
                // if blockClose was set. The page therefore closes with no result flag set, and
                // the finally block still runs.
                if (DocumentEventHandler.AllowPageClose == true)
                {
                    DocumentEventHandler.AllowPageClose = false;
                    return;
                }

                // The real OK or Cancel handling runs only when no picking mode used up the click.
                // It splits on the edit object: a SubD that edits a reference mesh, the reference
                // mesh itself, or any other object, which is treated as a plain SubD.
                if (blockClose == false)
                {
                    if (reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay)
                    {
                        // OK while a SubD edits a reference mesh always keeps the page open. If a
                        // running command reports that it was ended, that is all that happens.
                        // Otherwise the saved reference mesh is cleared, any command is ended, and
                        // the SubD is pushed back into the reference mesh.
                        if (EditObjectSubDEditOfRefMesh())
                        {
                            if (SubdivisionEditor.Addin.IsSelectionMode() == false) // editing SubDEdit of reference mesh
                            {
                                if (SubdivisionEditor.Addin.SubDEditor.EndCurrentCommand(false))
                                    blockClose = true;
                            }

                            if (blockClose == false)
                            {
                                (Global.OpenContext.UserPage as EditSubdPMPage).ClearSavedReferenceMesh();
                                SubdivisionEditor.Addin.SubDEditor.EndCurrentCommand(false);
                                SubdivisionEditor.Addin.SubDEditor.PushSubDBackIntoReferenceMesh();
                                blockClose = true;
                            }
                        }
                        else if (EditObjectIsRefMesh())
                        {
                            // OK on the reference mesh itself: outside selection mode, the page
                            // stays open only if EndCurrentCommand returns true, and closes with
                            // no result flag otherwise. In selection mode the saved mesh is
                            // cleared and editing returns to the SubD built on this mesh.
                            // SetSubdAsEditObject matches that SubD by reference geometry, so the
                            // -1 id is not used.
                            if (SubdivisionEditor.Addin.IsSelectionMode() == false)
                            {
                                if (SubdivisionEditor.Addin.SubDEditor.EndCurrentCommand(false))
                                    blockClose = true;
                            }
                            else
                            {
                                (Global.OpenContext.UserPage as EditSubdPMPage).ClearSavedReferenceMesh();
                                blockClose = true;
                                SetSubdAsEditObject(-1);
                            }
                        }
                        else
                        {
                            // OK on a plain SubD outside selection mode: a command that
                            // EndCurrentCommand reports as ended keeps the page open. When it
                            // returns false, the conversion check below still runs.
                            if (SubdivisionEditor.Addin.IsSelectionMode() == false)
                            {
                                if (SubdivisionEditor.Addin.SubDEditor.EndCurrentCommand(false))
                                {
                                    blockClose = true;
                                }

                            }
                            else
                            {
                                VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
                                // While open edges or self-intersections are still isolated,
                                // conversion is refused with an error and CancelCommand tries to
                                // back out. The page stays open and is rebuilt only if
                                // CancelCommand reports that it acted; otherwise the conversion
                                // check below still runs.
                                if (subD.SubDExec.IsolatedOpenEdges == true)
                                {
                                    GlobalFramework.UICallback.DisplayError("Unable to convert because open edges are isolated.  Click Isolate Open Edges to finish command.");
                                    if (CancelCommand())
                                    {
                                        blockClose = true;
                                        m_refreshUI = true;
                                    }
                                }
                                else if (subD.SubDExec.IsolatedSelfIntersections == true)
                                {
                                    GlobalFramework.UICallback.DisplayError("Unable to convert because self-intersections are isolated.  Click Isolate Self Intersections to finish command.");
                                    if (CancelCommand())
                                    {
                                        blockClose = true;
                                        m_refreshUI = true;
                                    }
                                }
                            }// end if mode is selection mode

                            if (blockClose == false)
                            {
                                // ShouldConvertMesh decides the outcome. If it returns true,
                                // m_greenCheck is set and the context's edit object id is set to
                                // -1 before the page closes. If it returns false, the page stays
                                // open so the reported problems can be fixed.
                                if (ShouldConvertMesh())
                                {
                                    m_greenCheck = true;
                                    Global.OpenContext.CurrentEditObjectID = -1;
                                }
                                else
                                {
                                    blockClose = true;
                                }
                            }
                        }
                    }
                    else // Cancel Command
                    {
                        if (EditObjectSubDEditOfRefMesh())
                        {
                            // Cancel while a SubD edits a reference mesh and a command is running:
                            // the current multi-command mode is undone first, and CancelCommand
                            // then decides whether the page stays open and is rebuilt.
                            if (SubdivisionEditor.Addin.IsSelectionMode() == false) // editing SubDEdit of reference mesh
                            {
                                AbstractGeomObject geomObj = Global.CurrentEditingObject;
                                if (geomObj != null)
                                {
                                    AbstractCommandMode curCommandMode = geomObj.CommandModeManager.CurrentCommandMode;
                                    if (curCommandMode != null)
                                        curCommandMode.UndoMultiCommandCommandMode();
                                }

                                if (CancelCommand())
                                {
                                    blockClose = true;
                                    m_refreshUI = true;
                                }
                            }
                            else
                            {
                                // In selection mode, Cancel ends any command and undoes the
                                // reference-mesh edit, then keeps the page open and rebuilds it.
                                SubdivisionEditor.Addin.SubDEditor.EndCurrentCommand(false);
                                SubdivisionEditor.Addin.SubDEditor.UndoEditOfReferenceMesh();
                                blockClose = true;
                                m_refreshUI = true;
                            }
                        }
                        else if (EditObjectIsRefMesh())
                        {
                            // Cancel on the reference mesh with a command running keeps the page
                            // open only when CancelCommand reports that it acted.
                            if (SubdivisionEditor.Addin.IsSelectionMode() == false)
                            {
                                if (CancelCommand())
                                {
                                    blockClose = true;
                                    m_refreshUI = true;
                                }
                            }
                            else
                            {
                                // The SubD id is read before the saved mesh is reset, and
                                // SetSubdAsEditObject(id) then returns editing to that SubD. If
                                // the edit object is still a mesh when that call runs, it matches
                                // by reference geometry and the id is ignored.
                                int id = SwUtilities.GetSubDIdFromEditObjectMesh();
                                (Global.OpenContext.UserPage as EditSubdPMPage).ResetSavedReferenceMesh();
                                blockClose = true;

                                SetSubdAsEditObject(id);
                                m_refreshUI = true;
                            }
                        }
                        else
                        {
                            // Cancel on a plain edit object with a command running: a SubD goes
                            // straight to CancelCommand, while any other object first undoes its
                            // current multi-command mode. A cancel that acted only leaves the
                            // command; the page stays open and is rebuilt.
                            if (SubdivisionEditor.Addin.IsSelectionMode() == false)
                            {
                                AbstractGeomObject geomObj = Global.CurrentEditingObject;
                                if (geomObj as VPGASubDObject != null)
                                {
                                    if (CancelCommand())
                                    {
                                        blockClose = true;
                                        m_refreshUI = true;
                                    }
                                }
                                else
                                {
                                    if (geomObj != null)
                                    {
                                        AbstractCommandMode curCommandMode = geomObj.CommandModeManager.CurrentCommandMode;
                                        if (curCommandMode != null)
                                            curCommandMode.UndoMultiCommandCommandMode();
                                    }

                                    if (CancelCommand())
                                    {
                                        blockClose = true;
                                        m_refreshUI = true;
                                    }
                                }
                            } // end if the mode is selection mode

                            // Reached only when nothing was cancelled. The discard warning is
                            // asked unless ShowCancelWarningMessage is off. In that case the
                            // answer counts as Yes and the warning is switched back on for the
                            // next cancel.
                            if (blockClose == false)
                            {
                                MessageBoxResult result = MessageBoxResult.No;
                                if (DocumentEventHandler.ShowCancelWarningMessage == true)
                                    result = MessageBox.Show(Resources.Strings.CommandStrings.PMPHandler_Cancel_Msg,
                                        Resources.Strings.CommandStrings.PMPHandler_Cancel_Title, MessageBoxButton.YesNo);
                                else
                                {
                                    DocumentEventHandler.ShowCancelWarningMessage = true;
                                    result = MessageBoxResult.Yes;
                                }

                                // Yes records the discard for AfterClose. No keeps the page open
                                // and rebuilds it, so editing continues unchanged.
                                if (result == MessageBoxResult.Yes)
                                    m_redX = true;
                                else
                                {
                                    blockClose = true;
                                    m_refreshUI = true;
                                }
                            }

                        } // end if the mode is editing SubD of a reference mesh
                    } // end if (reason == okay)
                } // end if (blockClose == false)

                // Thrown inside the try, so the finally below still restores repainting and snaps
                // the gizmo before the exception leaves this method.
                if (blockClose == true)
                    throw new COMException("Property Close Block", 1);
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
                // Snaps the selection gizmo to the current selection after whatever the close did
                // to the selection or the model, whether or not the page stays open.
                VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();
                if (selMode != null)
                    selMode.SnapGizmoPlacementToSelection(false, false);

                // do this here to force the change immediatly
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// Backs out of the command running on the active distributor and returns true only when
        /// its command mode stack held at least one mode. With no controller, or a current mode
        /// that is not a distributor, it returns false and touches nothing. With an empty stack it
        /// still flags icons for update and repaints, but returns false.
        /// </summary>
        private bool CancelCommand()
        {
            bool retVal = false;

            if (Global.CommandModeController == null)
                return retVal;

            VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distributor != null)
            {
                VPGASubDObject subD = distributor.GeomObject as VPGASubDObject;

                if (distributor.CommandModeMgr.CommandModeStack.Count > 0)
                {
                    // A level-of-detail mode on top of the edited object's modes is popped first,
                    // so the cancel reaches the mode below it.
                    if (distributor.GeomObject.CommandModeManager.CurrentCommandMode.GetType() == typeof(VPGALevelOfDetailCmdMode))
                        distributor.GeomObject.CommandModeManager.PopCommandMode(false);
                    AbstractCommandMode selectionCmdMode = distributor.CommandModeMgr.CommandModeStack.ElementAt(0);
                    selectionCmdMode.CancelMode();
                    int commandExecutionCount = selectionCmdMode.GetCommandExecuteCount();
                    // A mode that executed nothing is simply removed. Otherwise every executed
                    // command is undone on the SubD and the redo list is cleared after each undo.
                    // Example: a count of 3 gives three Undo calls, and none of the three commands
                    // can be redone; the mode itself stays in place.
                    if (commandExecutionCount == 0)
                    {
                        distributor.RemoveCurrentMode(true);
                    }
                    else
                    {
                        // undo all commands executed here.
                        for (int i = 0; i < commandExecutionCount; i++)
                        {
                            subD.Undo();
                            subD.AbsExecutive.CommandStack.RemoveAllRedoCommands();
                        }
                    }
                    retVal = true;
                }
                AbstractExecutive.IconsNeedUpdate = true;

                Global.RepaintAllViews();
            }

            return retVal;
        }

        /// <summary>
        /// Makes a SubD the current edit object again. If the current edit object is a mesh, the
        /// first child SubD whose ReferenceGeometry is that mesh is chosen and in_uniqueId is
        /// ignored; otherwise the first child SubD whose UniqueId equals in_uniqueId is chosen.
        /// With no match, only an assertion message is raised and the edit object does not change.
        /// </summary>
        private void SetSubdAsEditObject ( int in_uniqueId )
        {
            VPGAMeshObject meshEditObject = Global.CurrentEditingObject as VPGAMeshObject;
            VPGASubDObject editObject = null;

            foreach ( Node child in Global.OpenContext.GraphicObjContainer.Children )
            {
                VPGASubDObject subDObj = child as VPGASubDObject;

                if ( subDObj != null )
                {
                    if ( meshEditObject == null && subDObj.UniqueId == in_uniqueId )
                    {
                        editObject = subDObj;
                        break;
                    }
                    else if ( meshEditObject != null && subDObj.ReferenceGeometry == meshEditObject )
                    {
                        editObject = subDObj;
                        break;
                    }
                }
            }

            if ( editObject != null )
            {
                // The mesh's selection mode is ended and the mesh is invalidated before the
                // switch, because GetSelectionCmdMode is called again after EditSubDObject to
                // obtain the SubD's mode.
                if ( meshEditObject != null )
                {
                    VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode ();

                    if ( cmdMode != null )
                    {
                        cmdMode.EndMode ( false );
                        meshEditObject.Invalidate ( ValidationTypes.TopologyChange );
                    }
                }

                GlobalFramework.UICallback.ClearContextMenu ( true );

                // Set the subd object as the current editing object.
                SubdivisionEditor.Addin.SubDEditor.EditSubDObject ( editObject, true );

                // If the SubD already has a selection mode, its gizmos are deleted and the mode is
                // restarted; otherwise a new one is pushed. In both cases the saved selection
                // values are then restored onto whichever mode is found afterwards.
                VPGASubObjectSelectionCmdMode cmdModeSubD = Global.GetSelectionCmdMode ();

                if ( cmdModeSubD != null )
                {
                    cmdModeSubD.DeleteGizmos();
                    cmdModeSubD.BeginMode ( null );
                }
                else
                    editObject.CommandModeManager.PushCommandMode<VPGASubObjectSelectionCmdMode>();

                VPGASubObjectSelectionCmdMode tmpCmdMode = Global.GetSelectionCmdMode();
                if (tmpCmdMode != null)
                    tmpCmdMode.PopSelectionModeValues();
            }
            else
            {
                Teltazo.SolidsSharp.Core.IwAssert.Message("Error resetting Subd as current edit object");
            }
        }

        /// <summary>
        /// True only when the edit object's runtime type is exactly VPGAMeshObject. The check
        /// compares types instead of using is, so a subclass of VPGAMeshObject returns false.
        /// </summary>
        private bool EditObjectIsRefMesh()
        {
            AbstractGeomObject editObj = Global.CurrentEditingObject;
            if (editObj != null && editObj.GetType() == typeof(VPGAMeshObject))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for a VPGASubDObject, or a subclass of it, flagged IsEditOfReferenceMesh. OnClose
        /// tests this before EditObjectIsRefMesh, so this case takes priority.
        /// </summary>
        private bool EditObjectSubDEditOfRefMesh()
        {
            AbstractGeomObject editObj = Global.CurrentEditingObject;
            if (editObj != null && editObj is VPGASubDObject && (editObj as VPGASubDObject).IsEditOfReferenceMesh)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the edited SubD may be converted, and returns true to go ahead. A
        /// control mesh with no faces, or a Mesh_Is_Empty problem, shows a notice and returns
        /// false. Otherwise the result stays true unless the Yes/No dialog shown for problem faces
        /// is answered No.
        /// </summary>
        private bool ShouldConvertMesh()
        {
            VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
            IwTArray<SubDCageProblem> probArr;
            IwTArray<IwTArray<IwPolyFace>> probFaceArr;

            MessageBoxResult res = MessageBoxResult.Yes;
            StringBuilder msg = new StringBuilder();

            // check for number of faces in model. We need at lease one face in model for creating
            // face set.
            if (subDObj.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            {
                msg.AppendLine("No faces in SubD model - unable to convert. Please add faces.");
                res = MessageBox.Show(msg.ToString(), Resources.Strings.CommandStrings.SubDNurbs_Err_ControlPoly);
                SubdivisionEditor.Addin.SubDEditor.Redraw();
                (Global.OpenContext.UserPage as EditSubdPMPage).UpdateUI(false);
                return false;
            }
            
            Boolean isValid = IwQuadMeshToNurbs.IsValidSubDForConversion(subDObj.SubDExec.ControlMesh, out probArr, out probFaceArr);

            // these are fine
            Boolean hasInterRef = false;
            // Drops every Crease_and_Reference_Edge and Control_Face_on_Cage entry, one per pass,
            // removing the same index from probFaceArr so the two arrays stay aligned. Example:
            // [Control_Face_on_Cage, _4_N_vertex, Crease_and_Reference_Edge] loses index 0, then
            // index 1, leaving [_4_N_vertex]. A pass that finds nothing ends the loop.
            while (hasInterRef == false)
            {
                hasInterRef = true;
                int index = -1;
                for (int i = 0; i < probArr.Size; i++)
                {
                    if (probArr[i] == SubDCageProblem.Crease_and_Reference_Edge)
                    {
                        index = i;
                        break;
                    }
                    if (probArr[i] == SubDCageProblem.Control_Face_on_Cage)
                    {
                        index = i;
                        break;
                    }
                }

                if (index >= 0)
                {
                    probArr.RemoveAt(index);
                    probFaceArr.RemoveAt(index);
                    hasInterRef = false;
                }
            }

            // now check whether the model is too large to convert.
            if (probArr.Size == 0)
                isValid = true;
            // If only the tolerated problems were reported, the emptied array overrides the
            // validator's result and the mesh counts as valid. Any remaining problem keeps
            // whatever IsValidSubDForConversion returned.
            if (isValid == true)
            {
                IwExtent3d bbox;
                bbox = new IwExtent3d();
                bbox.Init();
                subDObj.SubDExec.ControlMesh.CalculateBoundingBox(ref bbox);
                // size is the larger of the MaxDimension values of the box's Min and Max corners.
                // Above 500, the large-mesh text is appended and isValid becomes false. That text
                // reaches the user only through the problem-faces dialog below, so a large mesh
                // without face problems still returns true.
                double size = bbox.Min.MaxDimension < bbox.Max.MaxDimension ?
                    bbox.Max.MaxDimension : bbox.Min.MaxDimension;
                if (size > 500)
                {
                    msg.Append(Resources.Strings.CommandStrings.SubDNurbs_Err_LargeMesh);
                    isValid = false;
                }
            }

            if(isValid == false)
            {
                IwTArray<IwPolyFace> probFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> probEdges = new IwTArray<IwPolyEdge>();

                if (probArr != null)
                {
                    // Only the first face-related problem contributes faces. After its faces and
                    // the problem-faces line are appended, the loop breaks, so later entries add
                    // no text. Zero_Length_Edges adds text but no faces, and the loop goes on past
                    // it.
                    for (int i = 0; i < probArr.Size; i++)
                    {
                        SubDCageProblem cp = probArr[i];
                        bool appendFaces = false;

                        if(cp == SubDCageProblem.Mesh_Is_Empty)
                        {
                            System.Windows.Forms.MessageBox.Show("Please draw some geometry on reference mesh before converting.", "quadaTro");
                            // No dialog has been shown yet, so res is still Yes here and this
                            // returns false after the notice.
                            return res == MessageBoxResult.No;
                        }
                        else if (cp == SubDCageProblem._4_N_vertex)
                        {
                            msg.AppendLine(Resources.Strings.CommandStrings.SubDNurbs_Err_6Sided);
                            appendFaces = true;
                        }
                        else if (cp == SubDCageProblem.Has_Concave_Faces)
                        {
                            msg.AppendLine(Resources.Strings.CommandStrings.SubDNurbs_Err_Overlap);
                            appendFaces = true;
                        }
                        else if (cp == SubDCageProblem.Zero_Length_Edges)
                        {
                            msg.AppendLine(Resources.Strings.CommandStrings.SubDNurbs_Err_ZeroLengthEdges);
                        }

                        if (appendFaces)
                        {
                            for (int j = 0; j < probFaceArr[i].Size; j++)
                            {
                                probFaces.Add(probFaceArr[i][j]);
                            }

                            msg.AppendLine(Resources.Strings.CommandStrings.SubDNurbs_Err_ProbFaces);
                            break;
                        }
                    }

                    // The Yes/No dialog appears only when problem faces were gathered, and its
                    // answer becomes the method's result. The faces are then made the current
                    // selection and a selection change is signalled, so they show on the model
                    // while the page stays open.
                    if (probFaces.Size > 0)
                    {
                        msg.AppendLine("\n");
                        msg.AppendLine(Resources.Strings.CommandStrings.SubDNurbs_Err_Continue);
                        res = MessageBox.Show(Resources.Strings.CommandStrings.SubDNurbs_Err_RunSubDChecker + msg.ToString(),
                                Resources.Strings.CommandStrings.SubDNurbs_Err_ControlPoly, MessageBoxButton.YesNo);

                        if (probFaces.Size > 0)
                        {
                            // show the prob faces
                            PolyFaceSelection fselection = new PolyFaceSelection(subDObj.SubDExec);
                            foreach (IwPolyFace face in probFaces)
                            {
                                // select it
                                fselection.Add(face);
                            }
                            subDObj.SubDExec.CurrentSelection = fselection;
                            subDObj.Invalidate(ValidationTypes.SelectionChange);
                        }
                        else if (probEdges.Size > 0)
                        {
                            // show the prob edges
                            PolyVertexSelection selection = new PolyVertexSelection(subDObj.SubDExec);
                            foreach (IwPolyEdge edge in probEdges)
                            {
                                selection.Add(edge.StartVertex.UniqueId);
                                selection.Add(edge.EndVertex.UniqueId);
                            }
                            subDObj.SubDExec.CurrentSelection = selection;
                            subDObj.Invalidate(ValidationTypes.SelectionChange);
                        }

                        SubdivisionEditor.Addin.SubDEditor.Redraw();
                        (Global.OpenContext.UserPage as EditSubdPMPage).UpdateUI(false);
                    }
                }
            }

            return res == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Sets a flag to brute force the UI on close of the editor command.
        /// </summary>
        public void SetBruteForceUI()
        {
            // OnClose clears m_refreshUI at its start, so a value set here before a close survives
            // to AfterClose only if OnClose sets it again.
            m_refreshUI = true;
        }

        public void OnCheckboxCheck(int id, bool status)
        {
        }

        public void OnComboboxEditChanged(int id, string text)
        {
        }

        public int OnActiveXControlCreated(int id, bool status)
        {
            return -1;
        }

        public void OnButtonPress(int id)
        {
        }

        public void OnComboboxSelectionChanged(int id, int item)
        {
        }

        public void OnGroupCheck(int id, bool status)
        {
        }

        public void OnGroupExpand(int id, bool status)
        {
        }

        public bool OnHelp()
        {
            SubdivisionEditor.Addin.LaunchHelp();
            return true;
        }

        public void OnListboxSelectionChanged(int id, int item)
        {
        }

        public bool OnNextPage()
        {
            return true;
        }

        public void OnNumberboxChanged(int id, double val)
        {
        }

        public void OnNumberBoxTrackingCompleted(int id, double val)
        {
        }

        

        public void OnOptionCheck(int id)
        {
        }

        public bool OnPreviousPage()
        {
            return true;
        }

        public void OnSelectionboxCalloutCreated(int id)
        {
        }

        public void OnSelectionboxCalloutDestroyed(int id)
        {
        }

        public void OnSelectionboxFocusChanged(int id)
        {
        }

        public void OnSelectionboxListChanged(int id, int item)
        {
            // A change to the constraint selection list during surface, plane or sketch constraint
            // picking runs the add surface constraint command. The command update block is lifted
            // for that command and then set again, so picking continues.
            if (id == (Global.OpenContext.UserPage as EditSubdPMPage).constraintSelectionListID && DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
            {
                DocViewHandler.BlockCommandUpdates = false;
                SubdivisionEditor.Addin.ExecuteCommand(Resources.Strings.CommandLabels.AddSurfaceConstraint);
                DocViewHandler.BlockCommandUpdates = true;
            }
        }

        public void OnTextboxChanged(int id, string text)
        {
        }

        public void AfterActivation()
        {
        }

        public bool OnKeystroke(int Wparam, int Message, int Lparam, int Id)
        {
            return true;
        }

        public void OnPopupMenuItem(int Id)
        {
        }

        public void OnPopupMenuItemUpdate(int Id, ref int retval)
        {
        }

        public bool OnPreview()
        {
            return true;
        }

        public void OnSliderPositionChanged(int Id, double Value)
        {
        }

        public void OnSliderTrackingCompleted(int Id, double Value)
        {
        }

        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText)
        {
            return true;
        }

        public bool OnTabClicked(int Id)
        {
            return true;
        }

        public void OnUndo()
        {
            // Page undo is forwarded to the subdivision editor's command undo.
            SubdivisionEditor.Addin.SubDEditor.UndoCommand(false);
        }

        public void OnWhatsNew()
        {
        }

        public void OnGainedFocus(int Id)
        {
        }

        public void OnListboxRMBUp(int Id, int PosX, int PosY)
        {

        }

        public void OnLostFocus(int Id)
        {

        }

        public void OnRedo()
        {
            // Page redo is forwarded to the subdivision editor's command redo.
            SubdivisionEditor.Addin.SubDEditor.RedoCommand();
        }

        public int OnWindowFromHandleControlCreated(int Id, bool Status)
        {
            return 0;
        }
        
        // Methods from ISwComFeature
        object ISwComFeature.Edit(object app, object modelDoc, object feature)
        {
            System.Windows.Forms.MessageBox.Show("MF Edit");
            return null;
        }

        object ISwComFeature.Regenerate(object app, object modelDoc, object feature)
        {
            System.Windows.Forms.MessageBox.Show("MF Regenerate");
            return null;
        }

        object ISwComFeature.Security(object app, object modelDoc, object feature)
        {
            System.Windows.Forms.MessageBox.Show("MF Security");
            return null;
        }

    } // end class 
} // end namespace
