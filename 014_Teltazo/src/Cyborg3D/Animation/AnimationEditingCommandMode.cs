/*
 * Runs an interactive viewport mode for animation editing that passes face-level object picking
 * through while steering undo, redo, delete and select-all to the animation editor instead of the
 * model. Create captures the current selection filter, and BeginMode clears the selection and
 * calls RestartMode, which forces the face filter and calls the resumed callback each time the
 * mode is resumed. Mouse events go to an inner object-selection mode. RouteScopedCommand passes
 * only a listed set of file, view and render commands, plus names starting with Animation, to
 * normal routing. EndMode runs once, restores the captured filter and raises Ended.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Avalonia.Input;

namespace Teltazo.Cyborg3D.Animation {
internal sealed class AnimationEditingCommandMode : VPGATopLevelSelectionCmdMode {
  /// <summary>
  /// These names are compared ordinally and case-sensitively, and RouteScopedCommand hands them
  /// back to normal routing. Any other command name not handled in that method is claimed by this
  /// mode with canExecute false.
  /// </summary>
  static readonly HashSet<string> SafeCommands = new(StringComparer.Ordinal) { "SaveFileCommand", "SaveAsFileCommand", "SaveAndIncrementFileCommand", "BackupFileCommand", "OpenFileCommand", "CloseFileCommand", "Open", "Save", "SaveAs", "Exit", "PlatformSettingsCommand", "HelpDisplayCommand", "ViewportUndoCommand", "ViewportRedoCommand", "ZoomAllRibbonCmd", "ZoomSelectedRibbonCmd", "ViewToSelectedRibbonCmd", "FrontViewCommand", "BackViewCommand", "TopViewCommand", "BottomViewCommand", "LeftViewCommand", "RightViewCommand", "IsoViewCommand", "PerspectiveToggleCommand", "ToggleViewModeCommand", "BlenderRenderCommand", "BlenderRenderSettingsCommand", "ZRotate10ViewRibbonCmd", "ZRotateNeg10ViewRibbonCmd", "HorizRotate10ViewRibbonCmd", "HorizRotateNeg10ViewRibbonCmd", "VertRotate10ViewRibbonCmd", "VertRotateNeg10ViewRibbonCmd", "AmbientOffCommand", "UseMaterialsCommand" };
  readonly PlatformContext context;
  readonly CommandModeController controller;
  /// <summary>
  /// Invoked each time an editor is needed, so commands act on whatever editor the delegate returns
  /// at that moment.
  /// </summary>
  readonly Func<AnimationEditor> editor;
  readonly Action resumed;
  /// <summary>
  /// Holds the filter that was active when Create ran. RestartMode, mouse-down and SelectObjects
  /// override it with Face, and EndMode puts this value back.
  /// </summary>
  readonly TopologyType previousFilter;
  /// <summary>
  /// Set once by EndMode. It makes later EndMode calls return at once, makes RestartMode pop
  /// instead of resuming, and turns Active false.
  /// </summary>
  bool ended;
  internal event Action Ended;
  internal bool Active => !ended && !context.IsDisposed;

  internal static AnimationEditingCommandMode Create(PlatformContext context, Func<AnimationEditor> editor, Action resumed) {
    return new(context, editor, resumed, context.ObjectExec.ActiveSelectionFilter);
  }

  AnimationEditingCommandMode(PlatformContext context, Func<AnimationEditor> editor, Action resumed, TopologyType filter) : base(null) {
    this.context = context; controller = context.CMController;
    this.editor = editor; this.resumed = resumed; previousFilter = filter;
  }

  readonly ObjectSelectionCommandMode selection = new(false, null);

  public override bool IsInteractiveCommand => true;
  public override bool OwnsKeyboardShortcuts => true;
  public override bool DoesCommandModifyExistingObjects() => false;
  public override void CreateGizmos() {}

  public override void BeginMode() {
    context.ObjectExec.ClearSelection(); Global.ClearSelectionHits();
    GlobalCore.UICallback.RefreshObjectViewerSelections();
    RestartMode();
    Global.RepaintAllViews();
  }

  public override void RestartMode() {
    if (ended) {
      // An ended mode that is still on the controller stack removes itself rather than
      // reactivating.
      if (ReferenceEquals(controller.CurrentCommandMode, this)) controller.PopCommandMode(false, false);
      return;
    }
    // The mode is bound to the context it was created with. If another context is open or this one
    // is disposed, the mode closes instead of resuming.
    if (!ReferenceEquals(context, Global.OpenContext) || context.IsDisposed) {
      Close(); return;
    }
    context.ObjectExec.ActiveSelectionFilter = TopologyType.Face;
    controller.ClearAuxillaryCommandModes();
    GlobalCore.UICallback.ClearContextMenu(false);
    GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
    resumed();
    CommandManager.InvalidateRequerySuggested();
  }

  public override void PauseMode() => GlobalCore.UICallback.ClearContextMenu(false);

  public override void EndMode(bool cancelCommand = false) {
    // The flag is set first, so a re-entrant call from an Ended handler or a pop returns
    // immediately.
    if (ended) return; ended = true;
    if (!context.IsDisposed) context.ObjectExec.ActiveSelectionFilter = previousFilter;
    Ended?.Invoke(); CommandManager.InvalidateRequerySuggested();
  }

  internal void Close() {
    // If this is the current mode it is popped through the controller; otherwise EndMode is called
    // directly, so the mode still ends.
    if (ReferenceEquals(controller.CurrentCommandMode, this)) controller.PopCommandMode(false, false);
    else EndMode(false);
  }

  public override void MouseDownTopLevel(object sender, IwMouseData data) {
    context.ObjectExec.ActiveSelectionFilter = TopologyType.Face;
    selection.MouseDownTopLevel(sender, data);
  }
  public override void MouseMoveTopLevel(object sender, IwMouseData data) => selection.MouseMoveTopLevel(sender, data);
  /// <summary>
  /// Right-button releases are not forwarded, so they don't change the selection.
  /// </summary>
  public override void MouseUpTopLevel(object sender, IwMouseData data) { if (!data.RightButton) selection.MouseUpTopLevel(sender, data); }
  public override void MouseDoubleClickTopLevel(object sender, IwMouseData data) {}
  public override void Render(Viewport viewport) => selection.Render(viewport);

  public override bool SelectExternalObject(GraphNode node, SelectAction action) {
    // A command node is unwrapped to its geometry object. Non-geometric or disposed nodes are
    // ignored, but true is returned in every case.
    if (node is AbstractTopLevelCommand cmd) node = cmd.GeometryObject;
    if (node is AbsGeometricObject && !node.IsDisposed) context.ObjectExec.Select(node, action);
    return true;
  }

  /// <summary>
  /// Reports the undo as handled and runs the animation editor's undo instead of a model undo.
  /// </summary>
  public override void Undo(out bool handled) { handled = true; UndoAnimationCmd.Execute(editor()); }

  [UICommand(UICommandType.Method, "Animation", "Delete animation selection", Key.Delete,
      "Delete selected animation keys or tracks, not model objects")]
  public void DeleteObjectsOrSubObjects() => DeleteSelectionAnimationCmd.Execute(editor());

  public override void KeyDownTopLevel(object sender, KeyEventArgs args) {
    bool control = (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
    if (args.Key == Key.Escape) Close();
    else if (args.Key == Key.Delete) DeleteObjectsOrSubObjects();
    else if (control && args.Key == Key.Z && !args.KeyModifiers.HasFlag(KeyModifiers.Shift)) UndoAnimationCmd.Execute(editor());
    else if (control && args.Key is Key.Y or Key.Z) RedoAnimationCmd.Execute(editor());
    else if (control && args.Key is Key.A or Key.I) SelectObjects(args.Key == Key.I);
    else return;
    // Only a matched key reaches this line; unmatched keys return earlier and leave Handled
    // unchanged.
    args.Handled = true;
  }

  void SelectObjects(bool invert) {
    // Compared by UniqueGUID. With invert, only visible, selectable objects not yet selected are
    // selected and the earlier selection is cleared first; select all adds to it.
    var selected = context.ObjectExec.GetSelectedNodes().Select(n => n.UniqueGUID).ToHashSet();
    // For example, with A, B and C visible and selectable and A selected, invert clears the list
    // and selects B and C, while select all passes A, B and C with add-to-list.
    var nodes = new IwTArray<GraphNode>(); foreach (AbsGeometricObject obj in context.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
      if (obj.IsSelectable && (!invert || !selected.Contains(obj.UniqueGUID))) nodes.Add(obj);
    context.ObjectExec.ActiveSelectionFilter = TopologyType.Face;
    context.ObjectExec.Select(nodes, invert ? SelectAction.ClearSelectionListFirst : SelectAction.AddToSelectionList);
    GlobalCore.UICallback.RefreshObjectViewerSelections(); Global.RepaintAllViews();
  }

  public override bool RouteScopedCommand(string name, bool execute, out bool canExecute) {
    // Returning false leaves the command to normal routing, which happens while the mode is
    // inactive or another context is open.
    canExecute = false; if (!Active || !ReferenceEquals(context, Global.OpenContext)) return false;
    var editor = this.editor();
    if (name is "GeomObjSelectAllCommand" or "GeomObjSelectInvertCommand") {
      // Select and undo/redo report canExecute true only while this is the current command mode.
      canExecute = controller.CurrentCommandMode == this;
      if (execute && canExecute) SelectObjects(name == "GeomObjSelectInvertCommand");
      return true;
    }
    if (name is "UndoCommand" or "RedoCommand") {
      canExecute = controller.CurrentCommandMode == this && (name == "UndoCommand" ? UndoAnimationCmd.CanExecute(editor) : RedoAnimationCmd.CanExecute(editor));
      if (execute && canExecute) { if (name == "UndoCommand") UndoAnimationCmd.Execute(editor); else RedoAnimationCmd.Execute(editor); }
      return true;
    }
    if (name.StartsWith("Animation", StringComparison.Ordinal) || SafeCommands.Contains(name)) return false;
    return true;
  }
}
}
