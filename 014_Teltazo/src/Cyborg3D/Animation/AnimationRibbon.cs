/*
 * Builds the animation controls of a ribbon: a launch button added to an existing creation tab,
 * and a separate Animate tab holding operation, tool, selector and grouped command buttons. Each
 * button hands its work to a constructor callback or to whatever editor the supplier returns at
 * that moment, and its enabled predicate re-reads that editor, so
 * CommandManager.InvalidateRequerySuggested refreshes availability. Selecting the Animate tab
 * queues Show, which runs the open callback and then keeps the tab or falls back to the creation
 * tab. RefreshAnimations keeps the selector in step with the sequence list and the editor's
 * current sequence. Dispose detaches the handler and removes the added tab and group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class AnimationRibbon : IDisposable
{
    /// <summary>
    /// Queried again on every refresh and every user selection; only the projected Choice array is
    /// kept.
    /// </summary>
    private readonly Func<IReadOnlyList<IwAnimationSequence>> animations;
    /// <summary>
    /// May return null; every command lambda calls it at run time, so buttons follow whichever
    /// editor is current.
    /// </summary>
    private readonly Func<AnimationEditor?> editor;
    /// <summary>
    /// Re-entrancy guard: true while RefreshAnimations writes ItemsSource and SelectedItem, so the
    /// SelectionChanged handler ignores those programmatic changes instead of looping.
    /// </summary>
    private bool updating;
    /// <summary>
    /// True during Show, so a nested Show returns at once and RibbonSelectionChanged does not queue
    /// another entry when Show itself selects the tab.
    /// </summary>
    private bool opening;
    /// <summary>
    /// Keeps at most one dispatcher post pending at a time.
    /// </summary>
    private bool entryQueued;
    /// <summary>
    /// Mode result seen by the previous RefreshAnimations, used to detect a change from active to
    /// inactive.
    /// </summary>
    private bool editingModeWasActive;
    private bool disposed;
    private readonly Ribbon ribbon;
    private readonly RibbonTabItem creation;
    private readonly RibbonGroup createGroup;
    private readonly Action open;
    /// <summary>
    /// Optional; when null, OperationsAvailable counts the mode as active, RibbonSelectionChanged
    /// as inactive, and Show takes the tab path.
    /// </summary>
    private readonly Func<bool>? modeActive;
    internal RibbonTabItem Tab { get; }
    internal BarButton CreateButton { get; }
    internal ComboBox AnimationSelector { get; }
    /// <summary>
    /// Last list pushed to the selector; record equality lets RefreshAnimations skip replacing
    /// ItemsSource when nothing changed.
    /// </summary>
    private Choice[] listed = Array.Empty<Choice>();

    internal AnimationRibbon(Ribbon ribbon, RibbonTabItem creation, Action open, Action close,
        Func<AnimationEditor?> editor,
        Action preview, Action save, Action load, Action createCamera, Func<IReadOnlyList<IwAnimationSequence>> animations,
        Action newAnimation, Action<IwAnimationSequence> selectAnimation,
        Action? previewVideo = null, Action? renderAnimation = null, Func<bool>? modeActive = null)
    {
        this.ribbon = ribbon; this.creation = creation;
        this.open = open;
        this.modeActive = modeActive;
        this.animations = animations; this.editor = editor;
        createGroup = new RibbonGroup { Label = "Animation" };
        // The launch button on the creation tab calls Show.
        CreateButton = AnimationCommandUI.RibbonButton(UIAnimationCommands.OpenAnimations, Show, "CreateAnimationButton");
        RibbonControlGroup createGroups = new() { ItemVariantBehavior = ItemVariantBehavior.AlwaysLarge };
        createGroups.Items.Add(CreateButton);
        createGroup.Items.Add(createGroups);
        creation.Items.Add(createGroup);
        Tab = new RibbonTabItem { Name = "AnimationTab", Label = "Animate" };
        RibbonGroup operations = new() { Name = "AnimationOperations", Label = "Operations" };
        RibbonControlGroup primarys = new() { ItemVariantBehavior = ItemVariantBehavior.AlwaysMedium };
        // The callback given to EndEditingAnimationCmd.Execute closes, returns the ribbon to the
        // creation tab and forces a requery.
        primarys.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.EndEditing, () => EndEditingAnimationCmd.Execute(editor(), () => { close(); ribbon.SelectedItem = creation; CommandManager.InvalidateRequerySuggested(); }), "EndAnimationEditingButton", () => OperationsAvailable && EndEditingAnimationCmd.CanExecute(editor())));
        RibbonControlGroup actionList = new() { ItemVariantBehavior = ItemVariantBehavior.AlwaysSmall };
        actionList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.Undo, () => UndoAnimationCmd.Execute(editor()), "UndoAnimationButton", () => OperationsAvailable && UndoAnimationCmd.CanExecute(editor())));
        actionList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.Redo, () => RedoAnimationCmd.Execute(editor()), "RedoAnimationButton", () => OperationsAvailable && RedoAnimationCmd.CanExecute(editor())));
        actionList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.DeleteSelection, () => DeleteSelectionAnimationCmd.Execute(editor()), "DeleteAnimationButton", () => OperationsAvailable && DeleteSelectionAnimationCmd.CanExecute(editor())));
        operations.Items.Add(primarys); operations.Items.Add(actionList); Tab.Items.Add(operations);
        RibbonGroup tools = new() { Name = "AnimationPrimaryTools", Label = "Animation tools" };
        RibbonControlGroup ribbonList = new() { ItemVariantBehavior = ItemVariantBehavior.AlwaysMedium, CanArrangeVertically = false };
        ribbonList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.CreateCamera, createCamera, "AnimationCreateCamera", () => OperationsAvailable && AnimationEditCommand.CanEdit(editor())));
        ribbonList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.AnimateObjects, () => editor()?.RequestObjectAnimation(), "AnimationAnimateObjects", () => OperationsAvailable && ObjectAnimationCommand.CanExecute(editor())));
        // Render and preview are only enabled when their optional callbacks were supplied,
        // matching the null-conditional invoke.
        ribbonList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.RenderAnimation, () => renderAnimation?.Invoke(), "RenderAnimationButton", () => OperationsAvailable && AnimationEditCommand.CanEdit(editor()) && renderAnimation is not null));
        ribbonList.Items.Add(AnimationCommandUI.RibbonButton(UIAnimationCommands.PreviewAnimation, () => previewVideo?.Invoke(), "ViewportAnimationPreviewButton", () => OperationsAvailable && AnimationEditCommand.CanEdit(editor()) && previewVideo is not null));
        tools.Items.Add(ribbonList); Tab.Items.Add(tools);
        RibbonGroup selectors = new() { Label = "Active animation" };
        RibbonControlGroup activeRibbonGroup = new() { ItemVariantBehavior = ItemVariantBehavior.AlwaysLarge, CanArrangeVertically = true };
        ComboBox selector = new() { Name = "RibbonAnimationSelector", Width = 165, MinHeight = 24, PlaceholderText = "Select animation" };
        AnimationSelector = selector;
        ToolTip.SetTip(AnimationSelector, "Choose the animation shown in the timeline and Animate tools.");
        // Only user selections pass the updating guard. The sequence is looked up by GUID in a
        // fresh list; if it is gone, selectAnimation is skipped. The refresh always runs,
        // resetting the selector to the editor's actual sequence.
        AnimationSelector.SelectionChanged += (_, _) =>
        {
            if (updating || AnimationSelector.SelectedItem is not Choice choice) return;
            Choice selectedChoice = choice;
            IwAnimationSequence? selection = animations().FirstOrDefault(a => a.UniqueGUID.Equals(selectedChoice.Id));
            if (selection is not null) selectAnimation(selection);
            RefreshAnimations();
        };
        activeRibbonGroup.Items.Add(AnimationSelector);
        // Refreshes after the callback so the new sequence appears in the selector.
        BarButton newAnimationButton = AnimationCommandUI.RibbonButton(UIAnimationCommands.NewAnimation, () => { newAnimation(); RefreshAnimations(); }, "NewAnimationButton");
        activeRibbonGroup.Items.Add(newAnimationButton);
        selectors.Items.Add(activeRibbonGroup); Tab.Items.Add(selectors);
        // Each Group call appends its group to the tab in call order, after the selector group.
        Group("Camera", (UIAnimationCommands.SetInitialCamera, () => editor()?.RequestCameraCapture(CameraCaptureKind.Initial)), (UIAnimationCommands.WalkAround, () => editor()?.RequestWalkAround()), (UIAnimationCommands.SetCameraKeyframe, () => editor()?.RequestCameraCapture(CameraCaptureKind.AtPlayhead)));
        Group("Motion", (UIAnimationCommands.RotateObject, () => editor()?.RequestRotateObject()), (UIAnimationCommands.Explode, () => editor()?.RequestExplode()), (UIAnimationCommands.StringObjectMovement, () => editor()?.RequestStringObjectMovement()), (UIAnimationCommands.Turntable, () => TurntableTrackAnimationCmd.Execute(editor())), (UIAnimationCommands.MirrorTrack, () => editor()?.MirrorSelectedTrackAtPlayhead()), (UIAnimationCommands.SpatialMirror, () => editor()?.RequestSpatialMirror()), (UIAnimationCommands.MirrorExplode, () => editor()?.RequestMirrorExplode()), (UIAnimationCommands.CopyMotion, () => editor()?.RequestCopyMotion()), (UIAnimationCommands.AddToTrack, () => editor()?.RequestAddObjectsToTrack()), (UIAnimationCommands.AddSelectedObjects, () => editor()?.RequestMembership(true)), (UIAnimationCommands.RemoveFromTrack, () => editor()?.RequestMembership(false)), (UIAnimationCommands.EnableAllTracks, () => editor()?.SetAllTracksEnabled(true)), (UIAnimationCommands.DisableAllTracks, () => editor()?.SetAllTracksEnabled(false)), (UIAnimationCommands.HideAllTracks, () => editor()?.SetAllTracksVisible(false)), (UIAnimationCommands.ShowAllTracks, () => editor()?.SetAllTracksVisible(true)));
        // Pauses before seeking to time 0.
        Group("Timing", (UIAnimationCommands.PlayPause, preview), (UIAnimationCommands.GoToStart, () => { editor()?.RequestPause(); editor()?.Seek(0, true); }));
        // Timeline and OpenAnimations both run Show; Group keeps them enabled whenever not
        // disposed.
        Group("Animation", (UIAnimationCommands.ExportAnimation, save), (UIAnimationCommands.ImportAnimation, load), (UIAnimationCommands.Timeline, Show), (UIAnimationCommands.OpenAnimations, Show));
        ribbon.Items.Add(Tab);
        ribbon.PropertyChanged += RibbonSelectionChanged;
    }

    /// <summary>
    /// False once disposed, when the scene has no objects, or when a supplied mode check returns
    /// false.
    /// </summary>
    private bool OperationsAvailable => !disposed && (modeActive?.Invoke() ?? true) && AnimationCommandUI.SceneHasObjects;

    private void RibbonSelectionChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Fires on any ribbon property change; proceeds only when the Animate tab has just become
        // selected and no Show, queued entry or active mode is under way.
        if (e.Property != SelectingItemsControl.SelectedItemProperty || ribbon.SelectedItem != Tab || disposed || opening || entryQueued || (modeActive?.Invoke() ?? false)) return;
        entryQueued = true;
        // Show is posted at Input priority so it runs after the current selection change; the
        // conditions are checked again then. Example: a click on Animate queues one post, and the
        // Show it runs selects the tab while opening is true, so no second post follows.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { entryQueued = false; if (!disposed && ribbon.SelectedItem == Tab && modeActive?.Invoke() != true) Show(); }, Avalonia.Threading.DispatcherPriority.Input);
    }
    internal void Show()
    {
        // Does nothing once disposed, while already opening, or when the scene has no objects.
        if (disposed || opening || !AnimationCommandUI.SceneHasObjects) return;
        opening = true;
        try
        {
            open();
            // An explicit false means entering the mode did not take, so the tab is left; null or
            // true falls through to selecting it.
            if (modeActive?.Invoke() == false)
            {
                if (ribbon.SelectedItem == Tab) ribbon.SelectedItem = creation;
                return;
            }
            ribbon.SelectedItem = Tab; RefreshAnimations();
        }
        finally { opening = false; }
    }
    internal void RefreshAnimations()
    {
        // Skips nested calls and calls after disposal.
        if (updating || disposed) return;
        updating = true;
        try
        {
            Choice[] choices = animations().Select(a => new Choice(a.UniqueGUID, a.Name)).ToArray();
            AnimationEditor? current = editor();
            IwAnimationSequence? selected = current?.Sequence;
            // Record elements compare Id and Name by value, so an unchanged list keeps the same
            // ItemsSource instance.
            if (!choices.AsSpan().SequenceEqual(listed)) { listed = choices; AnimationSelector.ItemsSource = listed; }
            // Becomes null, showing the placeholder, when there is no editor, no sequence or no
            // matching entry.
            AnimationSelector.SelectedItem = listed.FirstOrDefault(c => selected?.UniqueGUID is Guid id && c.Id == id);
            // Disabled when the scene is empty or there are no animations.
            AnimationSelector.IsEnabled = AnimationCommandUI.SceneHasObjects && listed.Length > 0;
        }
        finally { updating = false; }
        // Runs outside the updating guard. Example: previous call active, this call inactive, tab
        // selected and not inside Show, so the ribbon moves to the creation tab.
        bool active = modeActive?.Invoke() == true;
        bool leftEditing = editingModeWasActive && !active;
        editingModeWasActive = active;
        // Show calls this right after open, so the opening check keeps it from undoing Show's own
        // tab choice.
        if (!opening && leftEditing && ribbon.SelectedItem == Tab) ribbon.SelectedItem = creation;
        CommandManager.InvalidateRequerySuggested();
    }
    public void Dispose()
    {
        // Set first so a queued post and every button predicate see it.
        disposed = true;
        ribbon.PropertyChanged -= RibbonSelectionChanged;
        ribbon.Items.Remove(Tab);
        creation.Items.Remove(createGroup);
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Builds a labelled group of large buttons, appends it to the Animate tab and returns it; the
    /// callers ignore the result.
    /// </summary>
    private RibbonGroup Group(string label, params (UiCommand Command, Action Handler)[] actions)
    {
        RibbonGroup group = new() { Label = label };
        RibbonControlGroup menus = new() { ItemVariantBehavior = ItemVariantBehavior.AlwaysLarge, CanArrangeVertically = true };
        foreach ((UiCommand command, Action handler) in actions)
        {
            // The icon key is the command name except for six remapped track and mirror commands.
            string icon = command.Name switch
            {
                "AnimationMirrorTrack" => "MirrorTrack",
                "AnimationSpatialMirror" => "SpatialMirrorTracks",
                "AnimationEnableAllTracks" => "TurnAllAnimationTracksOn",
                "AnimationDisableAllTracks" => "TurnAllAnimationTracksOff",
                "AnimationHideAllTracks" => "HideAllAnimationTracks",
                "AnimationShowAllTracks" => "UnhideAllAnimationTracks",
                _ => command.Name
            };
            // Per-command availability check; null makes the button fall back to
            // AnimationEditCommand.CanEdit.
            Func<bool>? eligibility = command.Name switch
            {
                "AnimationExplode" or "AnimationStringObjectMovement" or "AnimationWalkAround" => () => OperationsAvailable && AnimationEditCommand.CanEdit(editor()),
                "AnimationTurntable" => () => OperationsAvailable && TurntableTrackAnimationCmd.CanExecute(editor()),
                "AnimationSpatialMirror" => () => OperationsAvailable && (editor()?.CanSpatialMirror ?? false),
                "AnimationMirrorExplode" => () => OperationsAvailable && MirrorExplodeCommand.CanExecute(editor()),
                "AnimationSetInitialCamera" => () => CaptureCameraAnimationCmd.CanExecute(editor(), CameraCaptureKind.Initial),
                "AnimationSetCameraKeyframe" => () => CaptureCameraAnimationCmd.CanExecute(editor(), CameraCaptureKind.AtPlayhead),
                "AnimationEnableAllTracks" => () => EnableAllTracksAnimationCmd.CanExecute(editor()),
                "AnimationDisableAllTracks" => () => DisableAllTracksAnimationCmd.CanExecute(editor()),
                "AnimationHideAllTracks" => () => HideAllTracksAnimationCmd.CanExecute(editor()),
                "AnimationShowAllTracks" => () => ShowAllTracksAnimationCmd.CanExecute(editor()),
                "AnimationCopyMotion" => () => CopyMotionAnimationCmd.CanExecute(editor(), editor()?.Selected),
                "AnimationAddToTrack" or "AnimationAddSelectedObjects" => () => MembershipAnimationCommand.CanTarget(editor(), editor()?.Selected),
                "AnimationRemoveFromTrack" => () => MembershipAnimationCommand.CanTarget(editor(), editor()?.Selected) && editor()!.Selected.ObjectIds.Count > 0,
                _ => null
            };
            // Workspace-opening commands skip every editor check.
            bool opensWorkspace = command.Name is "AnimationTimeline" or "AnimationOpenAnimations";
            // OperationsAvailable is ANDed here for all others, including entries whose own check
            // omits it. Example: Turntable needs not disposed, operations available and
            // TurntableTrackAnimationCmd.CanExecute; PlayPause, absent from the switch, needs
            // CanEdit.
            BarButton button = AnimationCommandUI.RibbonButton(command, handler, icon, () => !disposed && (opensWorkspace || (OperationsAvailable && (eligibility?.Invoke() ?? AnimationEditCommand.CanEdit(editor())))));
            menus.Items.Add(button);
        }
        group.Items.Add(menus); Tab.Items.Add(group); return group;
    }
    /// <summary>
    /// ToString gives the ComboBox its display text; record equality supports the list comparison
    /// and Id matching.
    /// </summary>
    private record Choice(Guid Id, string Name) { public override string ToString() => Name; }
}
