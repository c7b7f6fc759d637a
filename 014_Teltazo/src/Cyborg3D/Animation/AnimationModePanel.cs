/*
 * Builds the animation-mode side panel: an optional selector, the animation selection list, the
 * top-level selection tools with a Stretch Track box, and a Display expander holding three toggle
 * icons and three check boxes. Control handlers push their state into the AnimationEditor or the
 * platform context. Refresh pulls that state back whenever the editor raises Changed. While
 * Refresh runs, the updating flag makes handlers ignore the change events it triggers itself.
 * Handlers act only while this panel's context is the open one. Dispose unhooks Changed and
 * disposes the two child panels.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class AnimationModePanel : UserControl, IDisposable
{
    private readonly AnimationEditor editor;
    private readonly PlatformContext context;
    private readonly Action stopPointEditing;
    private readonly WpfTopLevelSelectionGroup selection;
    private readonly AnimationSelectionPanel animationSelection;
    private readonly VPGAToggleButton cameras, paths, inspect;
    private readonly CheckBox followCamera, allPaths, moveObjects, stretchTrack;
    private readonly StackPanel root;
    /// <summary>
    /// True only inside Refresh; every handler checks it so that assigning IsChecked there does not
    /// write values back to the editor or the context.
    /// </summary>
    private bool updating;

    internal AnimationModePanel(PlatformContext context, AnimationEditor editor, Control? selector, Action stopPointEditing)
    {
        Name = "AnimationModePanel";
        this.context = context; this.editor = editor; this.stopPointEditing = stopPointEditing;
        root = new StackPanel { Spacing = 4 };
        // The selector is added first, so it sits above every other control, with its own margin.
        if (selector is not null) { selector.Margin = new Thickness(6, 3, 6, 8); root.Children.Add(selector); }
        selection = new WpfTopLevelSelectionGroup { Name = "AnimationSelectionTools" };
        stretchTrack = new CheckBox
        {
            Name = "AnimationStretchTrack",
            Content = "Stretch Track",
            IsChecked = editor.StretchTrack,
            Margin = new Avalonia.Thickness(12, 3, 2, 5),
        };
        ToolTip.SetTip(stretchTrack, "When checked, dragging the final keyframe stretches or shrinks all keyframe times in the track. When unchecked, only the dragged keyframe moves; interior keys stay at their current times. Keys cannot cross their neighbors.");
        stretchTrack.IsCheckedChanged += (_, _) =>
        {
            // A toggle made while another context is open is ignored; the box keeps its new state
            // until the next Refresh resets it from the editor.
            if (!updating && IsCurrent) editor.StretchTrack = stretchTrack.IsChecked.GetValueOrDefault();
        };
        // The Stretch Track box is hosted inside the selection tools rather than in the Display
        // section.
        selection.UseAnimationLayout(stretchTrack);
        animationSelection = new AnimationSelectionPanel(editor);
        root.Children.Add(animationSelection);
        root.Children.Add(selection);
        // Three buttons use columns 0 to 2 of the four fixed 48-pixel columns.
        Grid icons = new() { ColumnDefinitions = new ColumnDefinitions("48,48,48,48"), Margin = new Thickness(5, 3, 0, 3) };
        cameras = Icon("AnimationShowCameras", UIAnimationCommands.ShowCameras); paths = Icon("AnimationShowPaths", UIAnimationCommands.ShowPaths); inspect = Icon("AnimationInspectPath", UIAnimationCommands.InspectCameraPath);
        icons.Children.Add(cameras);
        Grid.SetColumn(paths, 1); icons.Children.Add(paths);
        Grid.SetColumn(inspect, 2); icons.Children.Add(inspect);
        followCamera = new CheckBox { Name = "AnimationFollowCamera", Content = "Follow camera", Margin = new Thickness(5, 0, 5, 3) };
        AnimationCommandUI.Appearance(followCamera, UIAnimationCommands.FollowCamera);
        followCamera.IsCheckedChanged += (_, _) => { if (!updating && IsCurrent) editor.SetFollowCamera(followCamera.IsChecked.GetValueOrDefault()); };
        moveObjects = new CheckBox { Name = "AnimationMoveObjects", Content = "Move objects", Margin = new Thickness(5, 0, 5, 3) };
        AnimationCommandUI.Appearance(moveObjects, UIAnimationCommands.MoveObjects);
        moveObjects.IsCheckedChanged += (_, _) => { if (!updating && IsCurrent) editor.SetMoveObjects(moveObjects.IsChecked.GetValueOrDefault()); };
        StackPanel display = new() { Spacing = 3 };
        allPaths = new CheckBox { Name = "AnimationShowAllPaths", Content = new TextBlock { Text = "Show all paths and keyframes", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(5, 0, 5, 3) };
        AnimationCommandUI.Appearance(allPaths, UIAnimationCommands.ShowAllPaths);
        allPaths.IsCheckedChanged += (_, _) => { if (!updating && IsCurrent) editor.SetShowAllAnimationPaths(allPaths.IsChecked.GetValueOrDefault()); };
        display.Children.Add(icons); display.Children.Add(allPaths); display.Children.Add(followCamera); display.Children.Add(moveObjects);
        root.Children.Add(new Expander { Name = "AnimationDisplay", Header = "Display", IsExpanded = true, Content = display, HorizontalAlignment = HorizontalAlignment.Stretch });
        this.Content = root;
        AnimationSelectionMenu.Attach(root, () => editor);
        // Camera visibility lives on the context's camera container, not on the editor. The
        // container is marked modified, the object viewer and all views are redrawn, and Refresh
        // then reads the checked state back from the container.
        cameras.Click += (_, _) => { if (updating || !IsCurrent) return; context.CameraContainer.IsNodeVisible = cameras.IsChecked.GetValueOrDefault(); context.CameraContainer.MarkModified(); GlobalCore.UICallback.RefreshObjectViewer(); Global.RepaintAllViews(); Refresh(); };
        // Turning paths off calls stopPointEditing before the editor hides the camera points.
        paths.Click += (_, _) => { if (updating || !IsCurrent) return; if (!paths.IsChecked.GetValueOrDefault()) stopPointEditing(); editor.SetShowCameraPoints(paths.IsChecked.GetValueOrDefault()); };
        // When inspecting starts, the camera track is activated first. Refresh runs even when the
        // click is ignored, so the toggle snaps back to the editor's state.
        inspect.Click += (_, _) => { if (!updating && IsCurrent) { bool v = inspect.IsChecked.GetValueOrDefault(); if (v) editor.Activate(editor.Sequence.CameraTrack); editor.InspectCameraPath(v); } Refresh(); };
        // The first Refresh sets every control from the editor before the user can touch it.
        editor.Changed += Refresh; Refresh();
    }

    /// <summary>
    /// A null context gives null == false, so IsCurrent is false rather than throwing.
    /// </summary>
    private bool IsCurrent => context?.IsDisposed == false && context == Global.OpenContext;

    /// <summary>
    /// Makes a 32-by-32 toggle that shows the command's icon and uses the command's screen-tip
    /// description as its tooltip.
    /// </summary>
    private static VPGAToggleButton Icon(string name, UiCommand command)
    {
        AnimationCommandUI.Icon icon = new(command, true);
        VPGAToggleButton button = new() { Name = name, Content = icon, Width = 32, Height = 32 };
        ToolTip.SetTip(button, command.ScreenTipDescription);
        return button;
    }

    internal void Refresh()
    {
        // Guards against re-entry if a property set below leads back into Refresh.
        if (updating) return;
        updating = true;
        try
        {
            // The selection tools bind to the current command mode only when it is a top-level
            // selection mode. Otherwise the DataContext becomes null and the tools are disabled.
            VPGATopLevelSelectionCmdMode? sel = Global.CommandModeController.CurrentCommandMode as VPGATopLevelSelectionCmdMode;
            selection.DataContext = sel;
            selection.IsEnabled = IsCurrent && sel is not null;
            animationSelection.IsEnabled = IsCurrent;
            animationSelection.Refresh();
            // Scene tools are shown only when the selection filter is Scene.
            selection.ShowSceneSelectionTools(editor.Selection.Filter == AnimationSelectionFilter.Scene);
            cameras.IsEnabled = IsCurrent && context.CameraContainer.Cameras.Count > 0;
            // When the panel is not current, this toggle reads unchecked whatever the container's
            // visibility.
            cameras.IsChecked = IsCurrent && context.CameraContainer.IsNodeVisible;
            // Paths need camera keys or object tracks. Inspect needs at least one camera key.
            paths.IsEnabled = IsCurrent && (editor.Sequence.CameraKeys.Count > 0 || editor.Sequence.ObjectTracks.Count > 0);
            inspect.IsEnabled = IsCurrent && editor.Sequence.CameraKeys.Count > 0;
            // Unlike cameras, these checked states mirror the editor even when the panel is not
            // current.
            paths.IsChecked = editor.ShowCameraPoints;
            inspect.IsChecked = editor.InspectingCameraPath;
            allPaths.IsEnabled = IsCurrent;
            allPaths.IsChecked = editor.ShowAllAnimationPaths;
            followCamera.IsEnabled = IsCurrent;
            followCamera.IsChecked = editor.FollowCamera;
            moveObjects.IsEnabled = IsCurrent;
            moveObjects.IsChecked = editor.MoveObjects;
            stretchTrack.IsChecked = editor.StretchTrack;
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Dispose unhooks Changed so the editor no longer calls Refresh on this panel, then disposes
    /// the two child panels.
    /// </summary>
    public void Dispose() { editor.Changed -= Refresh; animationSelection.Dispose(); selection.Dispose(); }
}
