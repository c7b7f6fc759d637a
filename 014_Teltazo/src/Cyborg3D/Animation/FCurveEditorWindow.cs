/*
 * Builds a window for editing the animation editor's scalar channels: it lists the animated
 * properties, draws the chosen one in an FCurveGraph, and offers controls to add properties, add
 * or delete keys, type a key's value and pick its interpolation. Every edit goes through the
 * AnimationEditor. The window subscribes to editor.Changed so that Refresh rebuilds both lists,
 * while RefreshSelection syncs the key controls with the graph's selected key. Both refresh
 * methods and the event handlers share the refreshing flag, so control values written during a
 * refresh are not sent back to the editor as edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;
/// <summary>
/// Window for editing a property value over animation time.
/// </summary>
internal sealed partial class FCurveEditorWindow : ApplicationWindow
{
    private readonly AnimationEditor editor;
    private readonly ListBox properties;
    private readonly ComboBox propertyToAdd;
    private readonly Button addProperty, addKey, deleteKey;
    private readonly ComboBox interpolation;
    private readonly TextBlock valueLabel;
    private readonly NumericUpDown keyValue;
    private readonly TextBlock status;
    private readonly FCurveGraph graph;
    private readonly AnimationEasingPanel easing;
    /// <summary>
    /// Set while Refresh or RefreshSelection is writing to controls. Handlers check it so that
    /// assigning SelectedItem or Value does not start an edit, and Refresh also uses it to ignore
    /// reentrant calls.
    /// </summary>
    private bool refreshing;

    internal FCurveEditorWindow(AnimationEditor editor)
    {
        this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
        Title = "F-Curve Editor";
        Width = 980; Height = 620; MinWidth = 640; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        properties = new() { Name = "FCurveProperties", MinHeight = 100, HorizontalAlignment = HorizontalAlignment.Stretch };
        propertyToAdd = new() { Name = "FCurvePropertyToAdd", HorizontalAlignment = HorizontalAlignment.Stretch };
        interpolation = new() { Name = "FCurveInterpolation", Width = 145 };
        valueLabel = new() { VerticalAlignment = VerticalAlignment.Center };
        // The format shows at most two decimals; opacity is displayed as a percentage rather than
        // as the stored fraction.
        keyValue = new() { Name = "FCurveKeyValue", Width = 100, Increment = 1, FormatString = "0.##" };
        status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        addProperty = AnimationToolsPanel.Button(UIAnimationCommands.AddFCurve, AddProperty);
        // The graph is assigned only after these buttons exist, so the CanExecute predicates use
        // ?. in case they run before then.
        addKey = AnimationToolsPanel.Button(UIAnimationCommands.AddScalarKey, AddKey, () => AddScalarKeyAnimationCmd.CanExecute(editor, graph?.Channel));
        deleteKey = AnimationToolsPanel.Button(UIAnimationCommands.DeleteScalarKey, DeleteKey, () => DeleteKeyframeAnimationCmd.CanExecute(editor, graph?.SelectedKey));
        graph = new FCurveGraph(editor);
        // The easing panel works on a list of keys: a one-element array when the graph has a
        // selected key, otherwise an empty one.
        easing = new AnimationEasingPanel(editor, () => graph.SelectedKey is { } key ? [key] : [], "FCurve", true);
        AutomationProperties.SetName(graph, "F-curve graph");
        interpolation.ItemsSource = new[] { "Bezier", "Linear", "Constant" };
        ToolTip.SetTip(interpolation, "Interpolation from the selected keyframe to the next keyframe.");
        StackPanel keyTools = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(10, 8, 10, 6) };
        keyTools.Children.Add(addKey); keyTools.Children.Add(deleteKey);
        keyTools.Children.Add(new TextBlock { Text = "Interpolation", VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) });
        keyTools.Children.Add(interpolation); keyTools.Children.Add(valueLabel); keyTools.Children.Add(keyValue);
        ToolTip.SetTip(keyValue, "Opacity: 0% skips the object; 100% retains its normal material appearance.");
        TextBlock propertiesLabel = new() { Text = "Animated Properties", FontWeight = FontWeight.SemiBold, Margin = new(0, 0, 0, 6) };
        StackPanel propertyTools = new() { Spacing = 5, Margin = new(0, 8, 0, 0) };
        propertyTools.Children.Add(new TextBlock { Text = "New property", FontSize = 11 });
        propertyTools.Children.Add(propertyToAdd); propertyTools.Children.Add(addProperty);
        propertyTools.Children.Add(easing);
        DockPanel left = new() { Margin = new(10, 0, 0, 8), MinWidth = 205 };
        DockPanel.SetDock(propertiesLabel, Dock.Top); DockPanel.SetDock(propertyTools, Dock.Bottom);
        left.Children.Add(propertiesLabel); left.Children.Add(propertyTools); left.Children.Add(properties);
        // The left column has a fixed width of 235 and the graph fills the remaining width.
        Grid body = new() { ColumnDefinitions = new("235,*"), ColumnSpacing = 8 };
        body.Children.Add(new ScrollViewer { Content = left, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(graph, 1); body.Children.Add(graph);
        Grid root = new() { RowDefinitions = new("Auto,*,Auto") };
        root.Children.Add(keyTools); Grid.SetRow(body, 1); root.Children.Add(body);
        status.Margin = new(10, 2, 10, 8); Grid.SetRow(status, 2); root.Children.Add(status);
        Content = root;
        AnimationSelectionMenu.Attach(root, () => editor);
        // The graph channel follows the list only for user changes, not while Refresh is assigning
        // the selection; RefreshSelection runs in both cases.
        properties.SelectionChanged += (_, _) => { if (!refreshing) graph.Channel = (properties.SelectedItem as ChannelItem)?.Channel; RefreshSelection(); };
        propertyToAdd.SelectionChanged += (_, _) => addProperty.IsEnabled = propertyToAdd.SelectedItem is PropertyChoice;
        interpolation.SelectionChanged += (_, _) => SetInterpolation();
        keyValue.ValueChanged += (_, _) => {
            // Only the value changes, since the key's own Time is passed back. Opacity is entered
            // in percent, so 40 becomes 0.4; other kinds pass through unchanged.
            if (!refreshing && graph.SelectedKey is { } key && keyValue.Value is { } value)
                editor.ChangeTiming(key.Track, () => editor.MoveScalarKey(key, key.Time, (double)value / (key.Channel.Kind == IwAnimationChannelKind.Opacity ? 100.0 : 1.0)));
        };
        graph.SelectionChanged += RefreshSelection;
        editor.Changed += Refresh;
        // Detaching on close stops the editor from calling Refresh on a closed window.
        Closed += (_, _) => editor.Changed -= Refresh;
        Refresh();
    }

    private void AddProperty()
    {
        if (propertyToAdd.SelectedItem is not PropertyChoice choice) return;
        // The new channel is shown at once, and its first scalar key, if any, is selected so the
        // key controls have a target.
        IwAnimationChannel channel = editor.CreateScalarCurve(choice.Track, choice.Kind);
        graph.Channel = channel;
        graph.SelectKey(channel.Keyframes.OfType<IwAnimationScalarKeyframe>().FirstOrDefault());
        editor.SetStatus(AnimationEditor.ScalarChannelName(choice.Kind) + " F-curve created. Add a second key at another time to define a segment.");
        Refresh();
    }

    private void AddKey()
    {
        if (graph.Channel is null) { status.Text = "Select an animated property first."; return; }
        // The key the editor returns becomes the selection, and the controls are synced to it
        // without rebuilding the lists.
        graph.SelectKey(editor.AddScalarKey(graph.Channel));
        RefreshSelection();
    }

    private void DeleteKey()
    {
        if (graph.SelectedKey is not { } key) return;
        // Nothing changes if the editor refuses the deletion. Otherwise the selection is cleared
        // because the key no longer exists.
        if (!editor.DeleteScalarKey(key)) return;
        graph.SelectKey(null);
        Refresh();
    }

    private void SetInterpolation()
    {
        if (refreshing || graph.SelectedKey is null || interpolation.SelectedItem is not string value) return;
        // Maps the UI labels to the editor's path names. "Bezier" is stored as "3D spline", and
        // any other label falls through to "Constant".
        editor.SetScalarInterpolation(graph.SelectedKey, value switch
        {
            "Bezier" => "3D spline",
            "Linear" => "Linear",
            _ => "Constant"
        });
    }

    private void Refresh()
    {
        // Refresh can be reentered when an assignment below raises events that lead back here; the
        // flag turns such calls into no-ops.
        if (refreshing) return;
        refreshing = true;
        try
        {
            // The list is rebuilt from scratch, so the current channel's Id is remembered so that
            // it can be found again among the new items.
            System.Guid? selectedId = graph.Channel?.Id;
            ChannelItem[] items = editor.ScalarChannels.Select(channel => new ChannelItem(channel)).ToArray();
            properties.ItemsSource = items;
            // Keeps the previous channel selected when it still exists; otherwise the first one is
            // selected, or nothing when the list is empty.
            ChannelItem? selected = items.FirstOrDefault(item => item.Channel.Id == selectedId) ?? items.FirstOrDefault();
            properties.SelectedItem = selected;
            graph.Channel = selected?.Channel;
            var choices = new List<PropertyChoice>();
            // An object track is offered an Opacity curve only while it has no Opacity channel.
            foreach (IwAnimationTrack track in editor.Sequence.ObjectTracks.Where(track => track.Channels.All(channel => channel.Kind != IwAnimationChannelKind.Opacity)))
                choices.Add(new(track, IwAnimationChannelKind.Opacity));
            IwAnimationTrack? cameraTrack = editor.Sequence.CameraTrack;
            // Each camera kind is offered when the camera track lacks that channel; when there is
            // no camera track at all, every kind is offered with a null track, which ToString
            // shows as "Camera".
            foreach (IwAnimationChannelKind kind in new[] { IwAnimationChannelKind.FieldOfView, IwAnimationChannelKind.FieldOfView, IwAnimationChannelKind.CameraView })
                if (cameraTrack is null || cameraTrack.Channels.All(channel => channel.Kind != kind)) choices.Add(new(cameraTrack!, kind));
            propertyToAdd.ItemsSource = choices;
            propertyToAdd.SelectedItem = choices.FirstOrDefault();
            addProperty.IsEnabled = propertyToAdd.SelectedItem is PropertyChoice;
            // The hint depends on whether a channel is shown: with none it explains how to add
            // one, otherwise it explains how to drag keys and handles.
            status.Text = graph.Channel is null ? "Choose a property below and select Add F-Curve. The graph represents a property value over time, not a 3D path." : "Drag a diamond to retime or change its value. Select a Bezier key, then drag its round tangent handles to adjust easing.";
            RefreshSelection();
        }
        finally { refreshing = false; }
    }

    private void RefreshSelection()
    {
        refreshing = true;
        try
        {
            IwAnimationScalarKeyframe? key = graph.SelectedKey;
            bool opacity = graph.Channel?.Kind == IwAnimationChannelKind.Opacity;
            valueLabel.Text = opacity ? "Opacity (%)" : "Value";
            keyValue.IsEnabled = key is not null && AnimationEditCommand.CanEdit(editor);
            keyValue.Minimum = 0;
            // Opacity is limited to 0–100 percent and Transform to 0–1; every other kind only has
            // the lower bound of 0.
            keyValue.Maximum = opacity ? 100 : graph.Channel?.Kind == IwAnimationChannelKind.Transform ? 1 : decimal.MaxValue;
            // Converts the double to a decimal for the control after clamping it to
            // decimal.MaxValue, so a very large value does not fail the cast. For example, an
            // opacity of 0.25 is shown as 25.
            keyValue.Value = key is null ? null : (decimal)Math.Min((double)decimal.MaxValue, key.Value * (opacity ? 100.0 : 1.0));
            addKey.IsEnabled = AddScalarKeyAnimationCmd.CanExecute(editor, graph.Channel);
            deleteKey.IsEnabled = DeleteKeyframeAnimationCmd.CanExecute(editor, key);
            // Interpolation describes the segment after the key, so it is enabled only when the
            // key has an outgoing segment.
            interpolation.IsEnabled = key?.OutgoingSegment is not null && AnimationEditCommand.CanEdit(editor);
            // Reverse of the mapping in SetInterpolation. Any path other than "Linear" or
            // "Constant", including no key, shows as "Bezier".
            interpolation.SelectedItem = key?.PathToNext switch { "Linear" => "Linear", "Constant" => "Constant", _ => "Bezier" };
            easing.Refresh();
        }
        finally { refreshing = false; }
    }

    /// <summary>An animated property within a track that now owns F-curves.</summary>
    private sealed record ChannelItem(IwAnimationChannel Channel)
    { public override string ToString() => $"{Channel.Track?.Name ?? "Camera"} / {AnimationEditor.ScalarChannelName(Channel.Kind)}"; }

    /// <summary>An animatable property that does not yet own an F-curve.</summary>
    private sealed record PropertyChoice(IwAnimationTrack Track, IwAnimationChannelKind Kind)
    { public override string ToString() => $"{Track?.Name ?? "Camera"} / {AnimationEditor.ScalarChannelName(Kind)}"; }
}
