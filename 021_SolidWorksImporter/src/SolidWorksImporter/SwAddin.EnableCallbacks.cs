/*
 * Supplies the add-in's command callbacks and document event wiring. The Execute methods run
 * commands on the SubD object being edited. The Enable methods return a state code for a command:
 * 0 means disabled, 1 means enabled, and 3 means the shader style is already active. Most command
 * checks go through EnableFunction, which reads a cached availability table
 * (SubDEditor.CmdDictionary) and rebuilds it first whenever AbstractExecutive.IconsNeedUpdate is
 * set. The event section attaches handlers to open documents, tracked as keys of openDocs, and
 * connects view handlers for the active document or the active assembly.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using SelectionMgr = SolidWorks.Interop.sldworks.SelectionMgr;

namespace SolidWorksImporter;

/// <summary>
///     Summary description for SwAddin.
/// </summary>
public partial class SwAddin : ISwAddin, ISwComFeature
{
    #region Command Callbacks

    /// <summary>
    /// Does nothing unless the current editing object is a VPGASubDObject. Each recognised label
    /// runs its command, and any other label is ignored.
    /// </summary>
    public void ExecuteInterpolation(string cmd)
    {
        var subd = Global.CurrentEditingObject as VPGASubDObject;
        if (subd == null)
            return;

        // Adding interpolation against a reference mesh that has hidden faces first asks the user;
        // answering No cancels the command.
        if (cmd == CommandLabels.AddInterpolation)
        {
            var refMesh = subd.ReferenceGeometry as VPGAMeshObject;
            if (refMesh != null)
            {
                bool hasInvisibleFaces = false;
                // The loop stops at the first face flagged Invisible, because one such face is
                // enough to trigger the warning.
                foreach (ListNodeBitFlags flags in refMesh.Mesh.FaceBitFlags)
                {
                    if (IwListNode.TestFlagStatic(flags, ListNodeBitFlags.Invisible))
                    {
                        hasInvisibleFaces = true;
                        break;
                    }
                }

                // Only the swMbHitNo answer aborts; any other result from the message box lets the
                // command run.
                if (hasInvisibleFaces &&
                    SwUtilities.ShowErrorMessage(CommandStrings.UIRefMeshInterp_Warning_InvisibleFaces, true) ==
                    (int)swMessageBoxResult_e.swMbHitNo)
                    return;
            }

            ExecuteCommand(cmd);
            return;
        }

        // Preview runs only when EnableFunction reports 1 for it. In Smooth display mode it first
        // runs DisplaySubDMesh, so the preview is shown with the SubD mesh display.
        if (cmd == CommandLabels.PreviewSelectedInterpolation && EnableFunction(cmd) == 1)
        {
            if (subd.DisplayMode == DisplayMode.Smooth)
                ExecuteCommand(CommandLabels.DisplaySubDMesh);
            ExecuteCommand(cmd);
            return;
        }

        if (cmd == CommandLabels.BrepTweakRemoveAll)
        {
            ExecuteCommand(cmd);
            return;
        }

        if (cmd == CommandLabels.UpdateShrinkWrap)
            ExecuteCommand(cmd);
    }

    /// <summary>
    /// Returns 1 or 0 and needs both a SubD editing object and the PowerSurfacingRE or
    /// PowerSurfacingNFRReseller product. UpdateShrinkWrap has no case here, so it always gets 0
    /// from this method.
    /// </summary>
    public int EnableInterpolation(string cmd)
    {
        if (!(Global.CurrentEditingObject is VPGASubDObject))
            return 0;
        if (PsVersion != ProductVersion.PowerSurfacingRE && PsVersion != ProductVersion.PowerSurfacingNFRReseller)
            return 0;

        // Preview has no entry of its own and is enabled exactly when AddInterpolation is.
        if (cmd == CommandLabels.AddInterpolation || cmd == CommandLabels.PreviewSelectedInterpolation)
        {
            if (EnableFunction(CommandLabels.AddInterpolation) == 1)
                return 1;
            return 0;
        }

        if (cmd == CommandLabels.BrepTweakRemoveAll && EnableFunction(CommandLabels.BrepTweakRemoveAll) == 1)
            return 1;

        return 0;
    }

    /// <summary>
    /// Returns 1 outside editing mode when a document is active. Inside editing mode it returns 1
    /// only while a SubD object is being edited.
    /// </summary>
    public int EnableExtractReferenceMesh()
    {
        if (IsNotEditingModeAndHasActiveDoc() == 1)
            return 1;
        if (IsEditingMode())
        {
            if (!(Global.CurrentEditingObject is VPGASubDObject))
                return 0;
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// For Zebra, DraftAngle, Curvature and Distance, choosing the style that is already shown acts
    /// as a toggle. That case falls through to the end and restores the default shader. Zebra and
    /// DraftAngle turn the control mesh on, while Curvature and Distance turn it off before
    /// switching.
    /// </summary>
    public void ExecuteShader(string cmd)
    {
        var subd = Global.CurrentEditingObject as VPGASubDObject;
        if (subd == null)
            return;

        if (cmd == CommandLabels.ShaderDisplayZebra)
        {
            if (subd.ShaderDisplay != ShaderDisplayStyle.Zebra)
            {
                EnableControlMesh();
                ExecuteCommand(CommandLabels.ShaderDisplayZebra);
                return;
            }
        }
        else if (cmd == CommandLabels.ShaderDisplayDraftAngle)
        {
            if (subd.ShaderDisplay != ShaderDisplayStyle.DraftAngle)
            {
                EnableControlMesh();
                ExecuteCommand(CommandLabels.ShaderDisplayDraftAngle);
                return;
            }
        }
        else if (cmd == CommandLabels.ShaderDisplayCurvature)
        {
            if (subd.ShaderDisplay != ShaderDisplayStyle.Curvature)
            {
                DisableControlMesh();
                ExecuteCommand(CommandLabels.ShaderDisplayCurvature);
                return;
            }
        }
        else if (cmd == CommandLabels.ShaderDisplayDistance)
        {
            if (subd.ShaderDisplay != ShaderDisplayStyle.Distance)
            {
                DisableControlMesh();
                ExecuteCommand(CommandLabels.ShaderDisplayDistance);
                // After switching to Distance, the edit page's viewing panel is refreshed so its
                // controls match the new style.
                var page = Global.OpenContext.UserPage as EditSubdPMPage;
                if (page != null)
                    page.viewing.UpdateUI();
                return;
            }
        }
        else if (cmd == CommandLabels.ShaderDisplayPhong)
        {
            ExecuteCommand(CommandLabels.ShaderDisplayPhong);
            return;
        }
        else if (cmd == CommandLabels.ShaderDisplayHDRI)
        {
            ExecuteCommand(CommandLabels.ShaderDisplayHDRI);
            return;
        }
        else if (cmd == CommandLabels.ShaderDisplayDefault)
        {
            ExecuteCommand(CommandLabels.ShaderDisplayDefault);
            return;
        }

        // Reached when one of the four analysis styles was already active or when the label is
        // unrecognised. Both cases re-enable the control mesh and run the default shader.
        EnableControlMesh();
        ExecuteCommand(CommandLabels.ShaderDisplayDefault);
    }

    /// <summary>
    /// Has no effect when the open context's user page is not an EditSubdPMPage. EnableControlMesh
    /// below follows the same rule.
    /// </summary>
    private void DisableControlMesh()
    {
        var page = Global.OpenContext.UserPage as EditSubdPMPage;
        if (page != null)
            page.viewing.DisableControlMesh();
    }

    private void EnableControlMesh()
    {
        var page = Global.OpenContext.UserPage as EditSubdPMPage;
        if (page != null)
            page.viewing.EnableControlMesh();
    }

    /// <summary>
    /// Returns 0 outside editing mode, while a sketch is being created, or when there is no SubD
    /// object with a SubDExec. Otherwise each style returns 3 if it is the current ShaderDisplay
    /// and 1 if it is not.
    /// </summary>
    public int EnableShader(string cmd)
    {
        if (!IsEditingMode())
            return 0;
        if (SubdivisionEditor.Addin.SketchPage != null && SubdivisionEditor.Addin.SketchPage.IsCreating)
            return 0;

        var subd = Global.CurrentEditingObject as VPGASubDObject;
        if (subd == null || subd.SubDExec == null)
            return 0;

        if (cmd == CommandLabels.ShaderDisplayZebra)
        {
            if (subd.ShaderDisplay == ShaderDisplayStyle.Zebra)
                return 3;
            return 1;
        }

        if (cmd == CommandLabels.ShaderDisplayDraftAngle)
        {
            if (subd.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                return 3;
            return 1;
        }

        if (cmd == CommandLabels.ShaderDisplayCurvature)
        {
            if (subd.ShaderDisplay == ShaderDisplayStyle.Curvature)
                return 3;
            return 1;
        }

        if (cmd == CommandLabels.ShaderDisplayDistance)
        {
            // Distance additionally needs CanExecuteDistanceDisplay to pass and a control mesh
            // with at least one poly face; an empty control mesh disables it.
            if (CanExecuteDistanceDisplay() == 0)
                return 0;
            if (subd.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
                return 0;
            if (subd.ShaderDisplay == ShaderDisplayStyle.Distance)
                return 3;
            return 1;
        }

        if (cmd == CommandLabels.ShaderDisplayPhong)
        {
            // Phong, HDRI and Default also report 3 while any analysis style (Distance, DraftAngle
            // or Curvature) is current. For example, under Curvature all three return 3. Under
            // Zebra, Phong returns 1 because Zebra is not in the list.
            if (subd.ShaderDisplay == ShaderDisplayStyle.Distance ||
                subd.ShaderDisplay == ShaderDisplayStyle.DraftAngle ||
                subd.ShaderDisplay == ShaderDisplayStyle.Curvature ||
                subd.ShaderDisplay == ShaderDisplayStyle.Phong)
                return 3;
            return 1;
        }

        if (cmd == CommandLabels.ShaderDisplayHDRI)
        {
            if (subd.ShaderDisplay == ShaderDisplayStyle.Distance ||
                subd.ShaderDisplay == ShaderDisplayStyle.DraftAngle ||
                subd.ShaderDisplay == ShaderDisplayStyle.Curvature ||
                subd.ShaderDisplay == ShaderDisplayStyle.HDRI)
                return 3;
            return 1;
        }

        if (cmd == CommandLabels.ShaderDisplayDefault)
        {
            if (subd.ShaderDisplay == ShaderDisplayStyle.Distance ||
                subd.ShaderDisplay == ShaderDisplayStyle.DraftAngle ||
                subd.ShaderDisplay == ShaderDisplayStyle.Curvature ||
                subd.ShaderDisplay == ShaderDisplayStyle.Default)
                return 3;
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Central availability lookup. Creating a sketch blocks every command, "Toggle Blocking" is
    /// otherwise always available, and Undo and CommandStackPlayer need selection mode whenever a
    /// SubDEditor exists. In editing mode the answer for other commands comes from
    /// SubDEditor.CmdDictionary.
    /// </summary>
    public int EnableFunction(string cmd)
    {
        if (SubdivisionEditor.Addin.SketchPage != null && SubdivisionEditor.Addin.SketchPage.IsCreating)
            return 0;
        if (cmd == "Toggle Blocking")
            return 1;
        if ((cmd == "Undo" || cmd == "CommandStackPlayer") && SubDEditor != null)
        {
            if (!IsSelectionMode())
                return 0;
            return 1;
        }

        if (Global.OpenContext != null && Global.OpenContext.IsEditingMode)
        {
            // The cached table is rebuilt lazily. Every key is re-evaluated through
            // CanExecuteUICommand and stored as 1 or 0. The keys are copied into an IwTArray
            // before the loop because the loop writes back into the same dictionary.
            if (AbstractExecutive.IconsNeedUpdate)
            {
                var commands = new IwTArray<string>(SubDEditor.CmdDictionary.Keys);
                int count = commands.Size;
                for (int i = 0; i < count; i++)
                {
                    if (GlobalFramework.UICallback.CanExecuteUICommand(commands[i]))
                        SubDEditor.CmdDictionary[commands[i]] = 1;
                    else
                        SubDEditor.CmdDictionary[commands[i]] = 0;
                }

                // Undo and redo on the edit page are refreshed along with the table, so they stay
                // consistent with the new values.
                if (Global.OpenContext.UserPage != null)
                    (Global.OpenContext.UserPage as EditSubdPMPage).UpdateUndoRedo();
                // Clearing the flag makes later calls read the cached values directly until
                // something sets it again.
                AbstractExecutive.IconsNeedUpdate = false;
            }

            // A command missing from the table, or any command asked outside editing mode, gets 0.
            if (SubDEditor.CmdDictionary.ContainsKey(cmd))
                return SubDEditor.CmdDictionary[cmd];
        }

        return 0;
    }

    /// <summary>
    /// Same as EnableFunction but limited to the PowerSurfacingRE and PowerSurfacingNFRReseller
    /// products.
    /// </summary>
    public int EnableFunctionRetopo(string cmd)
    {
        if (PsVersion != ProductVersion.PowerSurfacingRE && PsVersion != ProductVersion.PowerSurfacingNFRReseller)
            return 0;
        return EnableFunction(cmd);
    }

    /// <summary>
    /// Selection mode means the current command mode is a VPGACommandModeDistributor whose mode
    /// stack holds exactly one entry.
    /// </summary>
    public bool IsSelectionMode()
    {
        if (Global.OpenContext == null || Global.OpenContext.CMController == null)
            return false;

        var distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
        if (distributor != null && distributor.CommandModeMgr != null &&
            distributor.CommandModeMgr.CommandModeStack.Count == 1)
            return true;
        return false;
    }

    /// <summary>
    /// Inverts EnableFunction: returns 0 when that result is 1 and returns 1 for any other value.
    /// </summary>
    public int DisableFunction(string cmd)
    {
        if (EnableFunction(cmd) == 1)
            return 0;
        return 1;
    }

    public int EnablePMP()
    {
        if (SubdivisionEditor.Addin.SavedActiveDoc != null)
            return 1;
        return 0;
    }

    /// <summary>
    /// Returns 0 while a sketch is active in the document, or when pre-editing has started but no
    /// SubDEditor exists yet. It returns 1 once a SubDEditor exists, even in editing mode.
    /// </summary>
    public int IsNotInEditingModeOrEditingSubD()
    {
        if (ActiveModDoc != null)
        {
            ISketchManager sketchMgr = ActiveModDoc.SketchManager;
            if (sketchMgr != null && sketchMgr.ActiveSketch != null)
                return 0;
        }

        if (SubdivisionEditor.Addin != null)
        {
            if (SubdivisionEditor.Addin.SubDEditor != null)
                return 1;
            if (SubdivisionEditor.IsInPreEditing)
                return 0;
        }

        return 1;
    }

    /// <summary>
    /// Returns 0 while a sketch is active, while the SubDEditor is in editing mode, or during
    /// pre-editing; otherwise it returns 1. Many other checks depend on this result.
    /// </summary>
    public int IsNotEditingMode()
    {
        if (ActiveModDoc != null)
        {
            ISketchManager sketchMgr = ActiveModDoc.SketchManager;
            if (sketchMgr != null && sketchMgr.ActiveSketch != null)
                return 0;
        }

        if (SubdivisionEditor.Addin != null)
        {
            if (SubdivisionEditor.Addin.SubDEditor != null)
            {
                if (SubdivisionEditor.Addin.SubDEditor.IsEditingMode || SubdivisionEditor.IsInPreEditing)
                    return 0;
            }
            else if (SubdivisionEditor.IsInPreEditing)
            {
                return 0;
            }
        }

        return 1;
    }

    /// <summary>
    /// Selection indices start at 1, so index count refers to the most recently selected object. A
    /// mark of -1 takes selections regardless of mark.
    /// </summary>
    public int HasSurfaceSelected()
    {
        ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
        if (modDoc != null)
        {
            var selMgr = modDoc.SelectionManager as SelectionMgr;
            int count = selMgr.GetSelectedObjectCount2(-1);
            if (count > 0 && selMgr.GetSelectedObject6(count, -1) != null &&
                selMgr.GetSelectedObjectType3(count, -1) == (int)swSelectType_e.swSelFACES)
                return 1;
        }

        return 0;
    }

    public int NotEditingAndHasPlaneSelected()
    {
        if (IsNotEditingModeAndHasActiveDoc() == 1 && SwUtilities.HasPlaneSelected())
            return 1;
        return 0;
    }

    /// <summary>
    /// Only the first selected object is checked. A face is resolved to its body, and the body must
    /// be a solid body. CanExecutePowerThicken applies the same steps but requires a sheet body.
    /// </summary>
    public int CanExecutePowerShell()
    {
        if (IsNotEditingModeAndHasActiveDoc() == 0)
            return 0;

        ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
        var selMgr = modDoc.SelectionManager as SelectionMgr;
        int count = modDoc.SelectionManager.GetSelectedObjectCount2(-1);
        if (count == 0)
            return 0;

        object selected = selMgr.GetSelectedObject6(1, -1);
        var face = selected as Face2;
        var body = selected as Body2;
        if (face == null && body == null)
            return 0;
        if (body == null)
            body = face.GetBody();
        if (body == null)
            return 0;
        // The cast to IBody2 makes GetType the int-returning body-type query, which is compared
        // against swBodyType_e.
        if (((IBody2)body).GetType() != (int)swBodyType_e.swSolidBody)
            return 0;
        return 1;
    }

    public int CanExecutePowerThicken()
    {
        if (IsNotEditingModeAndHasActiveDoc() == 0)
            return 0;

        ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
        var selMgr = modDoc.SelectionManager as SelectionMgr;
        int count = modDoc.SelectionManager.GetSelectedObjectCount2(-1);
        if (count == 0)
            return 0;

        object selected = selMgr.GetSelectedObject6(1, -1);
        var face = selected as Face2;
        var body = selected as Body2;
        if (face == null && body == null)
            return 0;
        if (body == null)
            body = face.GetBody();
        if (body == null)
            return 0;
        if (((IBody2)body).GetType() != (int)swBodyType_e.swSheetBody)
            return 0;
        return 1;
    }

    /// <summary>
    /// Returns 0 when there is no active document; otherwise it returns the result of
    /// IsNotEditingMode.
    /// </summary>
    public int IsNotEditingModeAndHasActiveDoc()
    {
        ModelDoc2 activeDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc;
        if (activeDoc == null)
            return 0;
        return IsNotEditingMode();
    }

    /// <summary>
    /// Returns 1 only when a document is active, editing mode is on, the product is RE or
    /// NFRReseller, and the SubD object has reference geometry.
    /// </summary>
    public int CanExecuteDistanceDisplay()
    {
        if (ActiveModDoc == null)
            return 0;
        if (IsNotEditingMode() == 1)
            return 0;
        if (PsVersion != ProductVersion.PowerSurfacingRE && PsVersion != ProductVersion.PowerSurfacingNFRReseller)
            return 0;

        var subd = Global.CurrentEditingObject as VPGASubDObject;
        if (subd != null && subd.ReferenceGeometry != null)
            return 1;
        return 0;
    }

    /// <summary>
    /// Same conditions as CanExecuteDistanceDisplay, plus the editor must be in selection mode.
    /// </summary>
    public int IsEditingModeAndHasReferenceMesh()
    {
        if (ActiveModDoc == null)
            return 0;
        if (IsNotEditingMode() == 1)
            return 0;
        if (PsVersion != ProductVersion.PowerSurfacingRE && PsVersion != ProductVersion.PowerSurfacingNFRReseller)
            return 0;
        if (!IsSelectionMode())
            return 0;

        var subd = Global.CurrentEditingObject as VPGASubDObject;
        if (subd != null && subd.ReferenceGeometry != null)
            return 1;
        return 0;
    }

    #endregion

    #region SolidWorks Events Functions

    /// <summary>
    /// Attaches application-level events first and then each open document's events, and returns
    /// true unconditionally.
    /// </summary>
    public bool AttachEventHandlers()
    {
        AttachSwEvents();
        AttachEventsToAllDocuments();
        return true;
    }

    /// <summary>
    ///     イベント ハンドラをすべてのドキュメントに接続する
    /// </summary>
    public void AttachEventsToAllDocuments()
    {
        // Walks the application's document list. Documents that are already keys in openDocs are
        // skipped, so calling this again does not attach handlers twice.
        ModelDoc2 modDoc = iSwApp.GetFirstDocument();
        while (modDoc != null)
        {
            if (!openDocs.Contains(modDoc))
                AttachModelDocEventHandler(modDoc);

            modDoc = modDoc.GetNext();
        }
    }

    /// <summary>
    ///     イベント ハンドラをカレントドキュメントの各ビューに接続する
    /// </summary>
    /// <param name="connectRender">描画にかかわるイベントハンドラを登録するかどうか. true : 登録, false : 登録しない</param>
    /// <param name="connectMouse">マウスイベントハンドラを登録するかどうか. true : 登録, false : 登録しない</param>
    /// <param name="connectKeyboard">キーボードイベントハンドラを登録するかどうか. true : 登録, false : 登録しない</param>
    public void AttachEventsToCurrentDocument(bool connectRender = true, bool connectMouse = true,
        bool connectKeyboard = true)
    {
        // Records the active document in SavedActiveDoc, which EnablePMP later checks.
        SavedActiveDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc;

        ModelDoc2 modDoc = SavedActiveDoc;
        if (modDoc == null)
            if (SwApp != null)
                if (SavedActiveDoc != null)
                {
                    OnDocChange();
                    modDoc = SavedActiveDoc;
                }

        // When an assembly is active, its ModelDoc2 replaces the active document, so view handlers
        // connect to the assembly.
        AssemblyDoc assemblyDoc = SwUtilities.GetActiveAssembly();
        if (assemblyDoc != null)
            modDoc = assemblyDoc as ModelDoc2;
        if (modDoc != null)
        {
            // A document is attached if it is not yet tracked. Its stored DocumentEventHandler
            // then connects the document's views, and the three flags decide whether render, mouse
            // and keyboard handlers are registered.
            if (!openDocs.Contains(modDoc)) AttachModelDocEventHandler(modDoc);
            if (openDocs.Contains(modDoc))
            {
                var modHandler = (DocumentEventHandler)openDocs[modDoc];
                if (modHandler != null) modHandler.ConnectModelViews(connectRender, connectMouse, connectKeyboard);
            }
        }
    }

    #endregion
}
