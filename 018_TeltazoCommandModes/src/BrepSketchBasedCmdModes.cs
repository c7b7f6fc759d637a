/*
 * Drives the interactive editing session of a sketch-based solid command: it turns mouse picks on
 * a sketch into the command's external selection, lets the user choose boolean target bodies, and
 * maps keys to the post-creation operation. BeginMode records the sketch container's visibility,
 * shows it, and seeds the selection from the sketch. The mouse handlers then feed picks into that
 * selection and re-run the command. EndMode puts the visibility back. The retried assembly target
 * and the list of hidden history nodes are shared state that lives from BeginMode or a property
 * change until EndMode clears it. When external selection slot 3 is active, boolean target picking
 * takes over both the mouse-move and the mouse-up handling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

namespace Teltazo.CommandModes;

/// <summary>
/// Interactive mode for commands whose single input is a sketch object, layered on the generic
/// interactive solid-command mode.
/// </summary>
public class BrepSketchBasedCmdModes : AbsInteractiveBrepCmdModes
{
    /// <summary>
    /// Placement whose origin BeginMode sets to the sketch's bounding box evaluated at 0.5, 0.5,
    /// 0.5, with identity orientation; it is reset on each BeginMode that has a sketch.
    /// </summary>
    protected IwAxis2Placement SketchPlacement;
    /// <summary>
    /// Target returned by the one-time retry of a missing assembly post-creation target; set at
    /// most once per session and cleared in EndMode, which re-shows it and removes its relations on
    /// cancel.
    /// </summary>
    private AbstractTopLevelCommand? retriedAssemblyTarget;
    /// <summary>
    /// Sketch container visibility captured in BeginMode, so EndMode can put it back after the mode
    /// forced the container visible.
    /// </summary>
    private bool wasSketchVisibleBeforeEdit;
    public VPGASketchObject SketchObj => CurrentCommand.GetSingleInput<VPGASketchObject>();
    /// <summary>
    /// True only when the mode was built without an existing command, which is how the code tells a
    /// new command from an edit.
    /// </summary>
    public bool FirstTimeCommandCreated = true;
    /// <summary>
    /// History nodes found hidden when BeginMode starts; EndMode hides them again after the base
    /// mode ends.
    /// </summary>
    private readonly List<GraphNode> hiddenUnrelatedHistory = [];

    /// <summary>
    /// The base constructor receives the same command; a null command marks the session as a
    /// first-time creation.
    /// </summary>
    public BrepSketchBasedCmdModes(AbstractTopLevelCommand existingCommand) : base(existingCommand)
    {
        CurrentCommand = existingCommand;
        FirstTimeCommandCreated = false;
        if (CurrentCommand == null)
        {
            FirstTimeCommandCreated = true;
        }
    }

    /// <summary>
    /// Boolean target picking is active only while the command's active external selection index is
    /// 3.
    /// </summary>
    private bool SelectingBooleanTargets =>
        CurrentCommand is CommandWithParameters command &&
        command.GetActiveExternalSelectionIndex() == 3;

    /// <summary>
    /// Routes a picked node to the command's boolean target selector; returns false so callers fall
    /// back to normal handling when not in boolean mode or the command is not a solid command.
    /// </summary>
    public override bool SelectExternalObject(GraphNode node, SelectAction action)
    {
        if (!SelectingBooleanTargets ||
            CurrentCommand is not AbstractTopLevelBrepCommand brepCommand)
        {
            return false;
        }

        brepCommand.BooleanTargetSelector.Select(node, action);
        return true;
    }

    /// <summary>
    /// Hover handling for boolean mode, returning true so MouseMoveXY skips sketch and
    /// construction-line picking.
    /// </summary>
    protected bool PickBooleanTarget(int x, int y)
    {
        if (!SelectingBooleanTargets)
        {
            return false;
        }

        Global.ClearSelectionHits();
        // Only visible objects whose solid definition has an actual body are candidates;
        // construction planes, graphical and temporary bodies are excluded.
        foreach (var m in from g in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree()
                          let brep = AssemblyTransforms.BrepDefinition(g)
                          where brep != null && brep.Brep is not null &&
                                brep is not VPGAConstructionPlane and
                                    not VPGAGraphicalBrepObject and
                                    not VPGATemporaryBrepObject
                          select g)
        {
            m.Pick(x, y, (IwSubObjectFilterType)6);
        }

        // After every candidate has registered its hits, the closest one becomes the hovered hit.
        Global.HitUnderMouse = Global.GetClosestSelectionHit();
        Global.RepaintAllViews();
        return true;
    }

    /// <summary>
    /// Returns true in boolean mode even when nothing was clicked, so MouseUp never falls through
    /// to sketch picking while boolean targets are being chosen.
    /// </summary>
    protected bool SelectBooleanTarget(IwMouseData data)
    {
        if (!SelectingBooleanTargets)
        {
            return false;
        }

        if (data.LeftButton && Global.ObjectUnderMouse != null)
        {
            SelectExternalObject(
                Global.ObjectUnderMouse,
                ToggleSelectionOption ? SelectAction.ToggleSelection : SelectAction.AddToSelectionList);
        }

        return true;
    }

    /// <summary>
    /// Reacts to every property change, not only the post-creation operation; the last three steps
    /// run for any property name.
    /// </summary>
    public void OnPropertyChange(object? sender, PropertyChangedEventArgs propChangeArg)
    {
        // Switching to any real boolean operation retries the missing assembly target once; the
        // null check keeps later switches from retrying again.
        if (propChangeArg.PropertyName == "PostCreationOperation" &&
            CurrentCommand is AbstractTopLevelBrepCommand brepCommand &&
            brepCommand.PostCreationOperation != IwPostCreationOperation.NoOperations &&
            retriedAssemblyTarget == null)
        {
            retriedAssemblyTarget = brepCommand.RetryMissingAssemblyPostCreationTarget();
        }

        // Switching back to no operation re-shows the previous body in the part that had been
        // captured as the operand, since nothing will consume it now.
        if (propChangeArg.PropertyName == "PostCreationOperation" &&
            CurrentCommand is AbstractTopLevelBrepCommand captured &&
            captured.PostCreationTargetCaptured &&
            captured.PostCreationOperation == IwPostCreationOperation.NoOperations)
        {
            AbstractTopLevelCommand? target =
                captured.FindPreviousBrepOperandInPart(captured.OwningPart);
            if (target != null)
            {
                target.IsNodeVisible = true;
            }
        }

        // Gizmos are re-snapped, then the command is invalidated and updated so the preview
        // follows the new parameters.
        SnapGizmoPlacements();
        CurrentCommand.Invalidate(ValidationTypes.None);
        UpdateMyCommandByForce();
    }

    /// <summary>
    /// Restores visibility and selection state changed during the session, then hands off to the
    /// base mode and re-applies hidden history.
    /// </summary>
    public override void EndMode(bool cancelCommand)
    {
        // Cancelling undoes the retry: post-creation boolean target relations are disposed and the
        // retried target is shown again if it still exists.
        if (cancelCommand && retriedAssemblyTarget != null)
        {
            foreach (IwRelationHalf relation in
                     CurrentCommand.GetNamedInputsRelationships("PostCreationBooleanTarget"))
            {
                relation.Dispose();
            }

            CurrentCommand.Invalidate(ValidationTypes.None);
            if (!retriedAssemblyTarget.IsDisposed)
            {
                retriedAssemblyTarget.IsNodeVisible = true;
            }
        }

        retriedAssemblyTarget = null;

        // The container is captured now so the cancel restore at the end does not depend on the
        // sketch input still resolving after base.EndMode.
        SketchContainerCmd? sketchContainerToRestore = SketchObj?.Parent as SketchContainerCmd;
        if (SketchObj != null)
        {
            ((SketchObj.Parent as SketchContainerCmd)!).IsNodeVisible = wasSketchVisibleBeforeEdit;

            // An accepted new command gets a unique name from its type name, unless boolean
            // targets were selected; its own child sketch container, if any, is hidden.
            if (FirstTimeCommandCreated && !cancelCommand)
            {
                if (CurrentCommand is not AbstractTopLevelBrepCommand brepCommand ||
                    !brepCommand.HasSelectedBooleanTargets)
                {
                    CurrentCommand.Name =
                        Global.OpenContext.GetUniqueName(CurrentCommand.GetTypeName() + " ");
                }

                SketchContainerCmd? preCreationSketchContainer =
                    CurrentCommand.GetSingleChild<SketchContainerCmd>();
                if (preCreationSketchContainer != null)
                {
                    preCreationSketchContainer.IsNodeVisible = false;
                }
            }
        }

        // Hidden history is re-hidden after the base mode ends; disposed nodes are skipped.
        base.EndMode(cancelCommand);
        foreach (GraphNode node in hiddenUnrelatedHistory)
        {
            if (!node.IsDisposed)
            {
                node.IsNodeVisible = false;
            }
        }

        hiddenUnrelatedHistory.Clear();

        // On cancelling a new command the container visibility is applied a second time, after
        // base.EndMode has run.
        if (cancelCommand && FirstTimeCommandCreated && sketchContainerToRestore != null &&
            !sketchContainerToRestore.IsDisposed)
        {
            sketchContainerToRestore.IsNodeVisible = wasSketchVisibleBeforeEdit;
        }

        Global.RepaintAllViews();
    }

    /// <summary>
    /// Keys set the post-creation operation or toggle sketch visibility; the base handler always
    /// runs afterwards, even when a key was handled here.
    /// </summary>
    public override void KeyDownTopLevel(object? sender, KeyEventArgs e)
    {
        e.Handled = false;
        SketchBasedCommands? sketchCommand = CurrentCommand as SketchBasedCommands;

        // C and W both select cutting, and N and V both select no operation.
        if (e.Key == Key.C)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.Cutting;
            e.Handled = true;
        }
        else if (e.Key == Key.A)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.Combine;
            e.Handled = true;
        }
        else if (e.Key == Key.W)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.Cutting;
            e.Handled = true;
        }
        else if (e.Key == Key.M)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.Merge;
            e.Handled = true;
        }
        else if (e.Key == Key.N)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.NoOperations;
            e.Handled = true;
        }
        else if (e.Key == Key.I)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.Intersection;
            e.Handled = true;
        }
        else if (e.Key == Key.V)
        {
            sketchCommand!.PostCreationOperation = IwPostCreationOperation.NoOperations;
            e.Handled = true;
        }
        else if (e.Key == Key.S)
        {
            // S flips the sketch's visibility rather than changing the operation.
            sketchCommand!.SketchIsVisible = !sketchCommand.SketchIsVisible;
            e.Handled = true;
        }

        base.KeyDownTopLevel(sender, e);
    }

    /// <summary>
    /// Prepares hidden history and the initial selection from the sketch, then enters the base mode
    /// and activates the command.
    /// </summary>
    public override void BeginMode()
    {
        // With a captured post-creation target, every other command in the part is scanned, except
        // this command, the captured operand, the sketch's container and the selected boolean
        // targets; those found hidden, and their hidden body children, are recorded.
        if (CurrentCommand is AbstractTopLevelBrepCommand brepCommand &&
            brepCommand.PostCreationTargetCaptured)
        {
            AbstractTopLevelCommand? captured =
                brepCommand.FindPreviousBrepOperandInPart(brepCommand.OwningPart);
            foreach (AbstractTopLevelCommand prior in
                     brepCommand.OwningPart.GetOrderedCommands())
            {
                if (prior == brepCommand ||
                    prior == captured ||
                    prior == SketchObj?.Parent ||
                    brepCommand.SelectedBooleanTargets.Contains(prior))
                {
                    continue;
                }

                if (!prior.IsNodeVisible)
                {
                    hiddenUnrelatedHistory.Add(prior);
                }

                foreach (VPGABrepObject child in prior.GetChildren<VPGABrepObject>())
                {
                    if (!child.IsNodeVisible)
                    {
                        hiddenUnrelatedHistory.Add(child);
                    }
                }
            }
        }

        // A missing sketch input is reported through the assertion, and the sketch-specific setup
        // below is skipped.
        if (SketchObj == null)
        {
            IwAssert.Fails();
        }

        IwExtent3d box = default;
        // A fresh external selection is seeded with one group built from the sketch's current
        // sub-object selection, so an edit starts with what the sketch already had selected.
        if (CurrentTopLevelCommand!.ExternalSelection == null)
        {
            CurrentTopLevelCommand.ExternalSelection = new ExternalSelectionsList();
            if (SketchObj is not null)
            {
                IwSelectionGroup? selGroup = SketchObj.CreateSelectionGroupFromSubObjectSelection();
                if (selGroup is not null)
                {
                    CurrentTopLevelCommand.ExternalSelection.SelectionGroups.Add(selGroup);
                }
            }
        }

        if (SketchObj != null)
        {
            SketchContainerCmd? sketchContainer = SketchObj.Parent as SketchContainerCmd;
            // The previous visibility is stored before the container is forced visible, so EndMode
            // can restore it.
            wasSketchVisibleBeforeEdit = sketchContainer!.IsNodeVisible;
            sketchContainer.IsNodeVisible = true;
            // Face selection is set before the first selection group is re-applied to the sketch,
            // and the command selection lists are then refreshed from it.
            SketchObj.SketchExec.CurrentSelectionType = TopologyType.Face;
            SketchObj.SelectSubObjectsUsingSelectionGroup(
                CurrentCommand.ExternalSelection.SelectionGroups.FirstElement
            );
            CurrentCommand.UpdateAllCommandSelectionLists();
            SketchObj.Invalidate(ValidationTypes.SubObjectSelection);
            SketchObj.Sketch!.CalculateBoundingBox(ref box);
            SketchPlacement = IwAxis2Placement.Identity;
            SketchPlacement.Origin = box.Evaluate(0.5, 0.5, 0.5);
        }
        // The external selection must exist before the base mode begins, since it is set up above.
        base.BeginMode(CurrentCommand);

        // For a new command, anything the base mode stored as pre-edit parameter values is
        // discarded.
        if (FirstTimeCommandCreated)
        {
            m_preEditParameterValues = null;
        }

        CurrentTopLevelCommand!.IsNodeVisible = true;
        // Index -1 leaves no external selection slot active, so boolean target mode is off at the
        // start.
        CurrentTopLevelCommand.SetActiveExternalSelection(-1);
        CurrentTopLevelCommand.TurnOffBelowMeInCommandStack(true);

        Global.RepaintAllViews();
    }

    /// <summary>
    /// A right click accepts and leaves the mode; a left click picks sketch sub-objects or
    /// construction lines into the active external selection; errors are reported and swallowed.
    /// </summary>
    public override void MouseUp(object? sender, IwMouseData mData)
    {
        if (mData.RightButton)
        {
            AcceptAndPopCommandMode();
            return;
        }

        // Boolean target selection consumes the click when that mode is active.
        if (SelectBooleanTarget(mData))
        {
            return;
        }

        try
        {
            SetSelectionFilters();
            var x = mData.X;
            var y = mData.Y;

            // A selected gizmo means this release ends a gizmo drag, so no picking happens.
            if (IsAnyGizmoSelected())
            {
                Global.OpenContext.GizmoObjContainer.OnEnd();
            }
            // if no gizmo selected pick something
            else
            {
                var mouseUpPt = new IwVector2d(x, y);
                double dragLimit = mouseUpPt.DistanceBetween(MouseDownPt);
                if (mData.LeftButton)
                {
                    if (Global.ObjectUnderMouse != null)
                    {
                        //if we picked a construction line
                        bool sketchObjPicked = false;
                        // A construction line adds the current hit straight to the active
                        // selection group, then the command is fully invalidated and rebuilt.
                        if (Global.ObjectUnderMouse is VPGAConstructionLine)
                        {
                            ExternalSelectionsList? activeSelection = CurrentCommand.GetActiveExternalSelection();
                            if (activeSelection != null)
                            {
                                if (mData.LeftButton)
                                {
                                    ExternalSelectionTools.AddHitUnderMouseToSelectionGroup(
                                        activeSelection, CurrentCommand, out bool groupAdded);

                                    CurrentCommand.Invalidate(ValidationTypes.All);

                                    CurrentCommand.UpdateCommandIfInvalid();
                                }
                            }
                        }
                        else
                        {
                            // Faces, edges and vertices under the cursor are each applied with
                            // toggle or add; each non-null set switches the selection type, so the
                            // last kind processed (vertex, then edge, then face) decides the final
                            // type.
                            Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);

                            // get the sub-objects under the cursor, such as sketch faces, edges and vertices.
                            HashSet<IwSketchFace>? sketchFaces = SketchObj.GetSubObjectsUnderCursor<IwSketchFace>();
                            HashSet<IwSketchEdge>? sketchEdges = SketchObj.GetSubObjectsUnderCursor<IwSketchEdge>();
                            HashSet<IwSketchVertex>? sketchVertices = SketchObj.GetSubObjectsUnderCursor<IwSketchVertex>();
                            if (sketchFaces != null)
                            {
                                SketchObj.SketchExec.CurrentSelectionType = TopologyType.Face;
                                IwTArray<int> sketchFaceIds = new();
                                foreach (IwSketchFace f in sketchFaces)
                                {
                                    if (f != null)
                                    {
                                        sketchFaceIds.Add(f.UniqueId);
                                    }
                                }

                                if (ToggleSelectionOption)
                                {
                                    SketchObj.SketchExec.ToggleSelection(sketchFaceIds);
                                    sketchObjPicked = true;
                                }
                                else
                                {
                                    SketchObj.SketchExec.AddToSelection(sketchFaceIds);
                                    sketchObjPicked = true;
                                }
                            }

                            if (sketchEdges != null)
                            {
                                SketchObj.SketchExec.CurrentSelectionType = TopologyType.Edge;
                                IwTArray<int> sketchEdgeIds = new();
                                foreach (IwSketchEdge e in sketchEdges)
                                {
                                    if (e != null)
                                    {
                                        sketchEdgeIds.Add(e.UniqueId);
                                    }
                                }

                                if (ToggleSelectionOption)
                                {
                                    SketchObj.SketchExec.ToggleSelection(sketchEdgeIds);
                                    sketchObjPicked = true;
                                }
                                else
                                {
                                    SketchObj.SketchExec.AddToSelection(sketchEdgeIds);
                                    sketchObjPicked = true;
                                }
                            }

                            if (sketchVertices != null)
                            {
                                SketchObj.SketchExec.CurrentSelectionType = TopologyType.Vertex;
                                IwTArray<int> sketchVertexIds = new();
                                foreach (IwSketchVertex v in sketchVertices)
                                {
                                    if (v != null)
                                    {
                                        sketchVertexIds.Add(v.UniqueId);
                                    }
                                }

                                if (ToggleSelectionOption)
                                {
                                    SketchObj.SketchExec.ToggleSelection(sketchVertexIds);
                                    sketchObjPicked = true;
                                }
                                else
                                {
                                    SketchObj.SketchExec.AddToSelection(sketchVertexIds);
                                    sketchObjPicked = true;
                                }
                            }

                            if (sketchObjPicked)
                            {
                                // The sketch keeps the accumulated selection, so the active
                                // selection is rebuilt as one group from it instead of appending,
                                // then the command is re-run.
                                ExternalSelectionsList? activeSelection = CurrentCommand.GetActiveExternalSelection();
                                if (activeSelection != null)
                                {
                                    // Make sure no duplicate selection exists to begin with
                                    activeSelection.Clear();
                                    IwSelectionGroup? newGroup = SketchObj.CreateSelectionGroupFromSubObjectSelection();
                                    activeSelection.SelectionGroups.Add(newGroup);
                                    CurrentCommand.UpdateAllCommandSelectionLists();

                                    CurrentCommand.Invalidate(ValidationTypes.All);

                                    CurrentCommand.UpdateCommandIfInvalid();
                                }
                            }
                        }
                    }
                }
            }

            // Mesh attributes are refreshed on every release that reaches this point, whether or
            // not anything was picked.
            if (SketchObj is not null)
            {
                SketchObj.SetAllMeshesAttributes(true);
            }

            Global.RepaintAllViews();
        }
        catch
        {
            // Any exception during picking is reported as a message and not rethrown.
            IwAssert.Message("PickingTriangle Exception");
        }
    }

    /// <summary>
    /// Hover picking: boolean mode first, then the sketch, then construction lines only if the
    /// sketch was not hit.
    /// </summary>
    public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
    {
        // Boolean hover returns early and skips the hit clearing below, which PickBooleanTarget
        // does itself.
        if (Global.OpenContext != null && PickBooleanTarget(screenX, screenY))
        {
            return;
        }

        if (Global.OpenContext == null)
        {
            return;
        }

        Global.ClearSelectionHits();

        bool somethingHit = false;
        if (SketchObj is not null && SketchObj.Pick(screenX, screenY))
        {
            somethingHit = true;
        }

        bool picked = false;
        // Every visible, selectable construction line is tested without stopping at the first hit,
        // so the closest hit can be chosen afterwards.
        if (!somethingHit)
        {
            foreach (AbsGeometricObject geom in Global.OpenContext.GraphicObjContainer
                         .GetVisibleGeomObjectsInTree())
            {
                if (geom is VPGAConstructionLine constructionLine &&
                    constructionLine.IsNodeVisible &&
                    constructionLine.IsNodeSelectable &&
                    constructionLine.Pick(screenX, screenY, constructionLine))
                {
                    somethingHit = true;
                }
            }
        }

        // A hit sets the hovered hit to the closest one; with no hit the hover is cleared.
        if (somethingHit)
        {
            Global.HitUnderMouse = Global.GetClosestSelectionHit();
            picked = true;
        }
        else
        {
            Global.HitUnderMouse = null;
        }

        // The views repaint only when something was hit; clearing the hover does not repaint here.
        if (picked)
        {
            Global.RepaintAllViews();
        }
    }
}
