using Avalonia.Input;
using Teltazo.VPGATopLevelObjects.Animation;

using CoreCommon     = Teltazo.SolidsSharp.Core;
using CyborgGraphics = Teltazo.VPGATopLevelObjects;
using TopLevelCore   = Teltazo.VPGATopLevelObjects;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// Object-mode workflow for adding or removing whole scene objects from an
/// animation track. It restores Object mode and object filters on Accept and
/// Cancel, and never creates a keyframe from selection changes.
/// </summary>
internal sealed class AddToTrackCommandMode: TopLevelCore.AbstractTopLevelInteractiveCommandMode
  {
  /// <summary>
  /// True only after the command validated and applied in AcceptAndPopCommandMode; EndMode reads it
  /// to choose the filter and status text.
  /// </summary>
  internal bool Accepted => this.accepted;
  /// <summary>
  /// The command built in BeginMode; it stays null if BeginMode cancels before building one.
  /// </summary>
  internal AddToTrackAnimationCmd? Parameters { get; private set; }
  /// <summary>
  /// Raised at the end of EndMode, after the saved state is restored and the command is disposed.
  /// </summary>
  internal event Action? Ended;

  private readonly TopLevelCore.PlatformContext context;
  private readonly AnimationEditor editor;
  /// <summary>
  /// Set only by the track constructor and looked up again in BeginMode.
  /// </summary>
  private readonly Guid trackId;
  /// <summary>
  /// The rotate constructor sets exactly one of these two flags; the track constructor leaves both
  /// false, which selects membership editing.
  /// </summary>
  private readonly bool exploding;
  private readonly bool rotating;
  private CoreCommon.TopologyType previousObjectFilter;
  private AnimationSelectionFilter previousAnimationFilter;
  /// <summary>
  /// Filled only once BeginMode passes its checks, so EndMode also uses it to decide whether there
  /// is saved state to restore.
  /// </summary>
  private Guid[]? previousSelection;
  /// <summary>
  /// Keeps EndMode from running twice and makes Current false once set.
  /// </summary>
  private bool ended;
  private bool accepted;

  internal AddToTrackCommandMode(TopLevelCore.PlatformContext context, AnimationEditor editor,
                                 IwAnimationTrack track): base(null)
    {
    this.context = context;
    this.editor = editor;
    this.trackId = track.Id;
    }

  /// <summary>
  /// With rotate false this builds an explode command, and with rotate true a rotate command.
  /// </summary>
  internal AddToTrackCommandMode(TopLevelCore.PlatformContext context, AnimationEditor editor,
                                 bool rotate = false): base(null)
    {
    this.context = context;
    this.editor = editor;
    this.rotating = rotate;
    this.exploding = !rotate;
    }

  /// <summary>
  /// Every input handler checks this before touching the scene: the mode is still live, the context
  /// is alive and still the open one, and the editor node exists.
  /// </summary>
  private bool Current => !this.ended && !this.context.IsDisposed
                          && this.context == TopLevelCore.Global.OpenContext && !this.editor.Node.IsDisposed;

  public override void BeginMode()
    {
    var track = this.editor.Sequence.ObjectTracks.FirstOrDefault(t => t.Id == this.trackId);

    // Explode and rotate need only an editable editor, while membership editing also needs a
    // targetable track; the track is null if no object track has the stored id.
    if ((this.exploding || this.rotating) ? !AnimationEditCommand.CanEdit(this.editor) : !MembershipAnimationCommand.CanTarget(this.editor, track))
      {
      this.CancelAndPopCommandMode();
      return;
      }

    // These are saved before being overridden below, so EndMode can put them back.
    this.previousObjectFilter = this.context.ObjectExec.ActiveSelectionFilter;
    this.previousAnimationFilter = this.editor.Selection.Filter;
    this.previousSelection = this.context.ObjectExec.GetSelectedNodes().Select(n => n.UniqueGUID).ToArray();
    this.editor.RequestPause();
    this.editor.Selection.Filter = AnimationSelectionFilter.None;
    this.context.ObjectExec.ActiveSelectionFilter = CoreCommon.TopologyType.Object;

    // Rotate is tested first; the track! branch is reached only in membership mode, after
    // CanTarget accepted the track.
    AddToTrackAnimationCmd command = this.rotating
      ? new RotateObjectAnimationCmd(this.context, this.editor)
      : this.exploding
      ? new ExplodeAnimationCmd(this.context, this.editor)
      : new AddToTrackAnimationCmd(this.context, this.editor, track!);

    this.Parameters = command;
    this.CurrentCommand = command;
    // Each edit of the member list re-syncs the scene selection; EndMode removes this handler.
    command.SelectionEdited += this.RefreshSelection;
    CoreCommon.GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
    CoreCommon.GlobalCore.UICallback.SetPropertyGridObject(this);
    this.FormatBoxSources();
    // Syncs the scene selection with the command's initial member list.
    this.RefreshSelection();
    this.editor.SetStatus(this.rotating ? "Choose objects, axis, center, angle, duration and repetitions, then Accept. Rotation starts at the playhead."
                          : this.exploding ? "Choose the objects and explosion settings, then Accept to create the motion. Cancel creates no tracks."
                          : "Pick whole objects to add them to the list. Ctrl-click toggles membership. Accept applies the list; Cancel leaves the track unchanged.");
    }

  public override bool DoesCommandModifyExistingObjects() => false;

  public override bool CanExecuteCommand()
    {
    if (!this.Current || this.Parameters is null)
      return false;

    // A failed validation puts its reason in the status bar, so a refused Accept tells the user
    // why.
    if (!this.Parameters.ValidateMembers(out var reason))
      {
      this.editor.SetStatus(reason);
      return false;
      }

    return true;
    }

  private void RefreshSelection()
    {
    if (!this.Current || this.Parameters is null)
      return;

    this.context.ObjectExec.ActiveSelectionFilter = CoreCommon.TopologyType.Object;
    var selectedNodes = new CoreCommon.IwTArray<CoreCommon.GraphNode>();

    foreach (var id in this.Parameters.MemberIds)
      {
      var node = this.context.GetChildByGuid(id);

      // Ids that no longer resolve to a live geometric object are skipped.
      if (node is CyborgGraphics.AbsGeometricObject geometry && !node.IsDisposed)
        selectedNodes.Add(geometry);
      }

    // The whole selection is replaced, so the scene shows exactly the members and nothing else.
    this.context.ObjectExec.Select(selectedNodes, CoreCommon.SelectAction.ClearSelectionListFirst);
    CoreCommon.GlobalCore.UICallback.RefreshObjectViewerSelections();
    TopLevelCore.Global.RepaintAllViews();
    }

  public override bool SelectExternalObject(CoreCommon.GraphNode node, CoreCommon.SelectAction action)
    {
    // Acts only while the command's first external selection box is active; the method returns
    // true in every case.
    if (this.Current
        && this.Parameters?.GetActiveExternalSelectionIndex() == 0)
      {
      // A command node is swapped for its geometry object before the checks.
      if (node is TopLevelCore.AbstractTopLevelCommand c)
        node = c.GeometryObject!;

      if (this.Parameters.CanSelect(node))
        this.Parameters.SelectObject(node, action == CoreCommon.SelectAction.ToggleSelection);
      else
        this.editor.SetStatus("Select a movable top-level object, not a face, edge, vertex or animation item.");
      }

    return true;
    }

  /// <summary>
  /// Runs picking at the pixel, lets each visible object the command accepts record a hit, and
  /// returns the closest hit if it is still acceptable, otherwise null.
  /// </summary>
  private CyborgGraphics.AbsGeometricObject? PickObject(int x, int y)
    {
    if (!this.Current || this.Parameters is null || CyborgGraphics.Global.ActiveViewport is null)
      return null;

    this.context.ObjectExec.ActiveSelectionFilter = CoreCommon.TopologyType.Object;
    CyborgGraphics.PickingExecutive.Instance.PerformPickingAt(x, y);
    // Old hits are cleared so only this pass's Pick calls decide the closest hit.
    CyborgGraphics.Global.ClearSelectionHits();
    bool hit = false;

    foreach (var obj in this.context.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
      {
      if (this.Parameters.CanSelect(obj) && obj.IsSelectable)
        hit |= obj.Pick(x, y, obj);
      }

    if (!hit)
      return null;
    var best = CyborgGraphics.Global.GetClosestSelectionHit().hitNode;

    return best is null || !this.Parameters.CanSelect(best) ? null : best;
    }

  /// <summary>
  /// Only the press point is recorded; selection happens on MouseUp.
  /// </summary>
  public override void MouseDown(object? sender, CyborgGraphics.IwMouseData data)
    => this.MouseDownPt = new CoreCommon.IwVector2d(data.X, data.Y);

  public override void MouseMove(object? sender, CyborgGraphics.IwMouseData data)
    {
    // Hover highlighting is skipped while the right or middle button is down.
    if (!this.Current || data.RightButton || data.MiddleButton)
      return;

    var node = this.PickObject(data.X, data.Y);

    // The hover highlight holds the picked object, or is cleared when nothing pickable lies under
    // the cursor.
    CyborgGraphics.Global.SetAnimationHoveredNodes(
      node is null ? Array.Empty<CoreCommon.GraphNode>() : new CoreCommon.GraphNode[] { node });
    CyborgGraphics.Global.RepaintAllViews();
    }

  public override void MouseUp(object? sender, CyborgGraphics.IwMouseData data)
    {
    if (!this.Current)
      return;

    // A right click accepts, like Enter.
    if (data.RightButton)
      {
      this.AcceptAndPopCommandMode();
      return;
      }

    if (!data.LeftButton)
      return;

    this.SetSelectionFilters();
    var node = this.PickObject(data.X, data.Y);

    if (node is not null)
      this.SelectExternalObject(node, this.ToggleSelectionOption ? CoreCommon.SelectAction.ToggleSelection : CoreCommon.SelectAction.AddToSelectionList);
    }

  public override void KeyDownTopLevel(object? sender, KeyEventArgs args)
    {
    if (args.Key == Key.Escape)
      {
      this.CancelAndPopCommandMode();
      args.Handled = true;
      return;
      }

    if (args.Key == Key.Enter)
      {
      this.AcceptAndPopCommandMode();
      args.Handled = true;
      return;
      }

    bool selectAll = this.Current && (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
                     && args.Key is Key.A or Key.I;

    if (selectAll)
      {
      foreach (var obj in this.context.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
        if (obj.IsSelectable)
          this.Parameters!.SelectObject(obj, args.Key == Key.I);

      args.Handled = true;
      return;
      }

    base.KeyDownTopLevel(sender, args);
    }

  /// <summary>
  /// Reports undo as handled while doing nothing itself.
  /// </summary>
  public override void Undo(out bool handled) => handled = true;

  [CoreCommon.UICommand(CoreCommon.UICommandType.Method, "Delete Operation", "Delete", Key.Delete,
                 "Remove entries from the External Selection list instead of deleting scene objects")]
  public void DeleteObjectsOrSubObjects() { }

  public override void AcceptAndPopCommandMode()
    {
    // If validation or Apply fails, the mode stays open and nothing is popped.
    if (!this.CanExecuteCommand() || !this.Parameters!.Apply())
      return;

    // Set before the base call, so any EndMode it leads to sees the accepted state.
    this.accepted = true;
    base.AcceptAndPopCommandMode();
    }

  public override void EndMode(bool cancelCommand = false)
    {
    if (this.ended)
      return;

    this.ended = true;

    if (this.Parameters is not null)
      this.Parameters.SelectionEdited -= this.RefreshSelection;

    // Restores only when BeginMode saved state and the context still exists.
    if (!this.context.IsDisposed && this.previousSelection is not null)
      {
      this.context.ObjectExec.ActiveSelectionFilter = this.previousObjectFilter;

      if (!this.editor.Node.IsDisposed)
        this.editor.Selection.Filter = this.rotating && this.accepted ? AnimationSelectionFilter.Keyframes : this.previousAnimationFilter;

      var selection = new CoreCommon.IwTArray<CoreCommon.GraphNode>();

      foreach (var id in this.previousSelection)
        {
        var node = this.context.GetChildByGuid(id);

        // Previously selected nodes that were deleted meanwhile are dropped.
        if (node is not null && !node.IsDisposed)
          selection.Add(node);
        }

      // Selection is reapplied only when this context is still the open one.
      if (this.context == TopLevelCore.Global.OpenContext)
        this.context.ObjectExec.Select(selection, CoreCommon.SelectAction.ClearSelectionListFirst);
      }

    // The command is disposed on cancel as well as on accept.
    this.Parameters?.Dispose();
    this.CurrentCommand = null;
    TopLevelCore.Global.SetAnimationHoveredNodes(Array.Empty<CoreCommon.GraphNode>());
    CoreCommon.GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
    CoreCommon.GlobalCore.UICallback.SetPropertyGridObject(null);

    if (!this.editor.Node.IsDisposed)
      this.editor.SetStatus(this.rotating ? (this.accepted ? "Rotation created. Play the animation to preview; drag the track to move its start time." : "Rotate Object canceled; no tracks created.")
                              : this.exploding ? (this.accepted ? "Explosion created. The playhead is at the end of the last move." : "Explode canceled; no tracks created.")
                              : (this.accepted ? "Track object list updated. Keyframes are unchanged."
                                            : "Add To Track canceled; membership is unchanged."));

    this.Ended?.Invoke();
    CoreCommon.GlobalCore.UICallback.RefreshObjectViewer();
    TopLevelCore.Global.RepaintAllViews();
    }

  /// <summary>
  /// RestartMode shows the property grid again after this clears it.
  /// </summary>
  public override void PauseMode() => CoreCommon.GlobalCore.UICallback.SetPropertyGridObject(null);

  public override void RestartMode()
    {
    // A mode that already ended but is still on top is popped without running EndMode again.
    if (this.ended)
      {
      if (TopLevelCore.Global.CommandModeController.CurrentCommandMode == this)
        TopLevelCore.Global.CommandModeController.PopCommandMode(false, false);

      return;
      }

    // If the context or editor went away while paused, Close ends the mode.
    if (!this.Current)
      {
      this.Close();
      return;
      }

    this.context.ObjectExec.ActiveSelectionFilter = CoreCommon.TopologyType.Object;
    CoreCommon.GlobalCore.UICallback.SetPropertyGridObject(this);
    this.FormatBoxSources();
    }

  private void FormatBoxSources()
    {
    // Formatting runs only when the command's UI is a group whose content is a StackPanel.
    if (this.Parameters?.AttachedUIComponent is not AvaloniaUI.WpfGroup group
        || group.Content is not Avalonia.Controls.StackPanel stack)
      return;

    // The second argument is true only in membership mode.
    this.Parameters.FormatBoxSourceControls(stack, !this.exploding && !this.rotating);
    }

  internal void Close()
    {
    // The top mode is cancelled through the controller; otherwise EndMode runs directly as a
    // cancel.
    if (TopLevelCore.Global.CommandModeController.CurrentCommandMode == this)
      this.CancelAndPopCommandMode();
    else
      this.EndMode(true);
    }
  }
