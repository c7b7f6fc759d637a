/*
 * Builds a self-contained Avalonia panel that shows and edits the animation track selected in an
 * AnimationEditor: start and end times, ease-in and ease-out, position path, relative parent and
 * track membership, plus undo, redo, export and import buttons. Each control's change handler
 * writes back through editor methods. The editor's Changed event drives Refresh, which reloads
 * every control from the current selection. The updating flag stays set during Refresh so these
 * programmatic assignments are not treated as user edits. SetLibrary and SetSceneCameras insert
 * extra controls at the top of the panel, and SetAnimationAvailable disables every child except
 * the library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Self-contained animation tools for the active Lite document.</summary>
public sealed partial class AnimationToolsPanel : UserControl, IDisposable {
    private readonly AnimationEditor editor;
    private readonly CameraAnimationTools cameraTools;
    private readonly StackPanel root;
    private SceneCameraTools? sceneCameraTools;
    /// <summary>
    /// True only while Refresh runs; without it, Refresh assigning start.Value would fire EditRange
    /// and record a timing change nobody asked for.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Start and end take 0 to 86400 seconds in 0.1 steps; ease-in and ease-out take 0 to 100 in
    /// steps of 5.
    /// </summary>
    private readonly NumericUpDown start, end, easeIn, easeOut;
    private readonly AnimationEaseDurationRow easeInRow, easeOutRow;
    private readonly ComboBox path, relative;
    private readonly StackPanel fields;
    private readonly Button addMembers, removeMembers, delete, undo, redo;
    private readonly TextBlock memberCount = new(), status = new();
    private readonly EasingPreview curve;
    /// <summary>
    /// Compared by reference in DefinitionChanged, so this one control stays enabled when animation
    /// is unavailable.
    /// </summary>
    private Control? library;
    private bool animationAvailable = true;
    /// <summary>
    /// The list last bound to the relative combo; records compare by Id and Label, so Refresh can
    /// detect an unchanged list and keep ItemsSource.
    /// </summary>
    private List<RelativeChoice> relatives = [];
    private sealed record RelativeChoice(System.Guid? Id, string Label) { public override string ToString() => Label; }
    /// <summary>
    /// Raised by the export and import buttons; the panel does no file work itself.
    /// </summary>
    public event Action? SaveRequested, LoadRequested;

    /// <summary>
    /// Adds children in display order (camera tools, track fields, undo/redo row, export, import,
    /// status, caption), then wires handlers and subscribes to editor.Changed.
    /// </summary>
    public AnimationToolsPanel(AnimationEditor editor) {
        this.editor = editor;
        Name = "AnimationTools";
        root = new StackPanel { Spacing = 7, Margin = new Thickness(6), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        cameraTools = new(editor);
        root.Children.Add(cameraTools);

        fields = new StackPanel { Spacing = 6 };
        start = Number("MotionStart", 0, 86400, .1M); end = Number("MotionEnd", 0, 86400, .1M);
        fields.Children.Add(Field("Start (s)", start)); fields.Children.Add(Field("End (s)", end));
        easeIn = Number("MotionEaseIn", 0, 100, 5M); easeOut = Number("MotionEaseOut", 0, 100, 5M);
        easeInRow = new("Ease-in", easeIn); easeOutRow = new("Ease-out", easeOut);
        fields.Children.Add(easeInRow); fields.Children.Add(easeOutRow);
        curve = new EasingPreview(editor) { Height = 66, Margin = new(2, 2) }; fields.Children.Add(curve);
        path = new ComboBox { Name="MotionPath", ItemsSource=new[] { "Straight", "NURBS" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }; fields.Children.Add(Field("Position path", path));
        ToolTip.SetTip(path, "Choose straight or smooth interpolation between saved object-transform keyframes.");
        relative = new ComboBox { Name="MotionRelativeTo", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        fields.Children.Add(new TextBlock { Text="Relative to" }); fields.Children.Add(relative);
        ToolTip.SetTip(relative, "Combine a group movement with another motion relative to that moving group.");
        // The lambda is a canExecute predicate handed to AnimationCommandUI, which manages the
        // button's disabled state.
        var animate = Button(UIAnimationCommands.AnimateObjects, editor.RequestObjectAnimation,
            () => Animation.ObjectAnimationCommand.CanExecute(editor));
        animate.Name="AnimateObjects"; fields.Children.Add(animate); fields.Children.Add(memberCount);
        fields.Children.Add(Button(UIAnimationCommands.CopyMotion, editor.RequestCopyMotion,
            () => Teltazo.PelsaVia.Animation.CopyMotionAnimationCmd.CanExecute(editor, editor.Selected)));
        addMembers = Button(UIAnimationCommands.AddToTrack, editor.RequestAddObjectsToTrack,
            () => Animation.MembershipAnimationCommand.CanTarget(editor, editor.Selected));
        // Remove is offered only when the track can be targeted and also holds at least one object
        // id; && skips the count when CanTarget is false.
        addMembers.Name="AddMotionMembers"; removeMembers=Button(UIAnimationCommands.RemoveFromTrack, ()=>editor.RequestMembership(false),() => Animation.MembershipAnimationCommand.CanTarget(editor,editor.Selected)&&editor.Selected!.ObjectIds.Count>0);
        fields.Children.Add(addMembers);fields.Children.Add(removeMembers);
        delete = Button(UIAnimationCommands.DeleteMotion, editor.DeleteSelected,
            () => DeleteSelectionAnimationCmd.CanExecute(editor)); fields.Children.Add(delete);
        root.Children.Add(fields);
        var edit = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing=4 };
        // No predicate here; Refresh sets IsEnabled from CanUndo and CanRedo instead.
        undo = Button(UIAnimationCommands.Undo, editor.Undo); redo = Button(UIAnimationCommands.Redo, editor.Redo);
        Grid.SetColumn(redo,1);edit.Children.Add(undo);edit.Children.Add(redo);root.Children.Add(edit);
        root.Children.Add(Button(UIAnimationCommands.ExportAnimation, () => SaveRequested?.Invoke()));
        root.Children.Add(Button(UIAnimationCommands.ImportAnimation, () => LoadRequested?.Invoke()));
        status.TextWrapping = Avalonia.Media.TextWrapping.Wrap;status.FontSize=11;root.Children.Add(status);
        root.Children.Add(new TextBlock { Text = "Camera animation and object motion timing", FontSize = 10, Opacity = .7, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        Content = root;
        // Lambdas let the menu read the editor and the current availability each time instead of a
        // snapshot.
        AnimationSelectionMenu.Attach(root, () => editor, () => animationAvailable);

        start.ValueChanged += (_, _) => EditRange(true);
        end.ValueChanged += (_, _) => EditRange(false);
        // Ease-in edits only the first segment and ease-out only the last; the bool picks which
        // end, and an empty box counts as 0.
        easeIn.ValueChanged += (_, _) => { if (!updating && editor.Selected is { } m) editor.SetIntervalEaseDuration(new[] { m.Segments.First() }, true, (double)(easeIn.Value ?? 0)); };
        easeOut.ValueChanged += (_, _) => { if (!updating && editor.Selected is { } m) editor.SetIntervalEaseDuration(new[] { m.Segments.Last() }, false, (double)(easeOut.Value ?? 0)); };
        path.SelectionChanged += (_, _) => { if (!updating && path.SelectedItem is string value) Change(m => m.PositionPath = value); };
        // SetParent can throw ArgumentException for a rejected parent; the message goes to the
        // status line instead of escaping the event handler.
        relative.SelectionChanged += (_, _) => { if (!updating && relative.SelectedItem is RelativeChoice choice) { try { editor.SetParent(choice.Id); } catch (ArgumentException ex) { editor.SetStatus(ex.Message); } } };
        // The initial Refresh fills the controls before any change event arrives; Dispose removes
        // this subscription.
        editor.Changed += Refresh; Refresh();
    }

    /// <summary>Present the saved-camera catalogue with the camera tools.</summary>
    internal void SetSceneCameras(SceneCameraTools sceneTools) { sceneCameraTools = sceneTools; root.Children.Insert(0,new Expander{Header="Saved scene cameras",IsExpanded=false,Content=sceneTools}); }

    /// <summary>
    /// Inserted at index 0, so if called after SetSceneCameras the library sits above the cameras
    /// expander.
    /// </summary>
    internal void SetLibrary(Control library) { this.library=library; root.Children.Insert(0,library); }

    /// <summary>Enable or disable the animation tools, keeping the library usable.</summary>
    internal void SetAnimationAvailable(bool available, Control library) { animationAvailable = available; this.library = library; DefinitionChanged(); }

    /// <summary>
    /// Children added after this call keep their state until it runs again; with available false
    /// only the library remains usable.
    /// </summary>
    private void DefinitionChanged() { foreach (var child in root.Children) child.IsEnabled=ReferenceEquals(child,library)||animationAvailable; }
    /// <summary>
    /// The double maximum is cast to decimal; "0.##" shows at most two decimals.
    /// </summary>
    private static NumericUpDown Number(string name,decimal low,double high,decimal increment)=>new(){Name=name,Minimum=low,Maximum=(decimal)high,Increment=increment,FormatString="0.##",MinWidth=0,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Stretch};
    /// <summary>
    /// Two-column row: an 88-pixel label on the left, with the control filling the rest.
    /// </summary>
    private static Control Field(string label, Control control) { var grid=new Grid{ColumnDefinitions=new("88,*"),ColumnSpacing=3}; grid.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center,FontSize=11}); Grid.SetColumn(control,1); grid.Children.Add(control); return grid; }
    /// <summary>Create a control with the normalized tooltip and command-disable state.</summary>
    internal static Button Button(UiCommand command, Action action,
        Func<bool>? canExecute = null)
        => AnimationCommandUI.Button(command, action, null, false, canExecute);

    /// <summary>
    /// Plain button with a tooltip and click action, without the command-disable logic of the other
    /// overload.
    /// </summary>
    internal static Button Button(string label,Action action,string tip)
    {
        var b=new Button{Content=label,Padding=new(6,3),MinHeight=24,HorizontalContentAlignment=Avalonia.Layout.HorizontalAlignment.Center,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Stretch};
        ToolTip.SetTip(b,tip);b.Click+=(_,_)=>action();return b;
    }
    /// <summary>
    /// Does nothing while refreshing or with no selection; the lambda re-reads editor.Selected when
    /// the editor runs it.
    /// </summary>
    private void Change(Action<IwAnimationTrack> change) { if (!updating && editor.Selected is { } m) editor.Change(() => change(editor.Selected!)); }
    /// <summary>
    /// Keeps the range at least one frame long. At 25 fps the minimum is 0.04 s: with End 2, typing
    /// start 3 gives start 1.96; with Start 1, typing end 0.5 gives end 1.04.
    /// </summary>
    private void EditRange(bool first) { if (updating || editor.Selected is not { } m) return; var minimum=1/editor.Sequence.FramesPerSecond; if(first) editor.ChangeTiming(m,()=>editor.SetRange(m,Math.Min((double)(start.Value??0),m.End-minimum),m.End)); else editor.ChangeTiming(m,()=>editor.SetRange(m,m.Start,Math.Max((double)(end.Value??0),m.Start+minimum))); }

    private void Refresh() {
        updating = true;
        try {
            // With no selection the fields are hidden; with a selection they are disabled when
            // AnimationEditCommand.CanEdit says editing is not allowed.
            var m = editor.Selected; fields.IsEnabled = m is not null && Teltazo.PelsaVia.Animation.AnimationEditCommand.CanEdit(editor); fields.IsVisible=m is not null;
            // Without a selection the controls show 0 to 2 seconds and eases of 20.
            start.Value = (decimal)(m?.Start??0); end.Value=(decimal)(m?.End??2); easeIn.Value=(decimal)(m?.EaseIn??20); easeOut.Value=(decimal)(m?.EaseOut??20);easeInRow.Refresh(new[]{m?.Segments.FirstOrDefault()},true);easeOutRow.Refresh(new[]{m?.Segments.LastOrDefault()},false);
            path.SelectedItem = m?.PositionPath ?? "Straight";
            var next = new List<RelativeChoice> { new(null, "Model") };
            // "Model" with a null id always comes first, followed by the object tracks the editor
            // accepts as parents.
            next.AddRange(editor.Sequence.ObjectTracks.Where(editor.CanUseParent).Select(item => new RelativeChoice(item.Id, item.Name)));
            if (!relatives.SequenceEqual(next)) { relatives = next; relative.ItemsSource = relatives; }
            // A null RelativeTo matches "Model"; an id missing from the list leaves the combo with
            // no selection.
            relative.SelectedItem = relatives.FirstOrDefault(choice => choice.Id == m?.RelativeTo);
            memberCount.Text = "Objects: " + (m?.ObjectIds.Count ?? 0);
            // InvalidateVisual makes the easing curve redraw with the new ease values.
            status.Text = editor.Status; undo.IsEnabled = editor.CanUndo; redo.IsEnabled = editor.CanRedo; curve.InvalidateVisual();
        } finally { updating = false; }
    }
    /// <summary>
    /// Draws the ease curve inside a box inset 7 pixels, joining 48 samples of
    /// AnimationEditor.Progress from the bottom-left corner. Progress 0 plots at the bottom and 1
    /// at the top. The selected track's eases are used, or 20 each without a selection.
    /// </summary>
    private sealed class EasingPreview : Control { private readonly AnimationEditor editor; public EasingPreview(AnimationEditor editor) => this.editor=editor; public override void Render(DrawingContext context) { var plot=new Rect(7,7,Math.Max(1,Bounds.Width-14),Math.Max(1,Bounds.Height-14)); var stroke=new SolidColorBrush(Color.Parse("#2684FF")); context.DrawRectangle(null,new Pen(new SolidColorBrush(Color.Parse("#40808080")),1),plot); var previous=new Point(plot.Left,plot.Bottom); for(int i=1;i<=48;++i){var x=i/48.0;var y=AnimationEditor.Progress(x,editor.Selected?.EaseIn??20,editor.Selected?.EaseOut??20);var p=new Point(plot.Left+x*plot.Width,plot.Bottom-y*plot.Height);context.DrawLine(new Pen(stroke,1.5),previous,p);previous=p;}}}
    /// <summary>Unregister from the selected document.</summary>
    public void Dispose() { editor.Changed -= Refresh; cameraTools.Dispose(); sceneCameraTools?.Dispose(); }
}
