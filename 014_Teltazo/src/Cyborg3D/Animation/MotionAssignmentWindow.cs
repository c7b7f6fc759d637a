/*
 * Shows a dialog that either copies an object motion track into the editor's current animation or
 * adds selected scene objects to an existing track of that animation. The copy flag given at
 * construction picks the mode. Copy mode captures the moveable selection once, in the constructor.
 * Add mode reads the live selection again on every summary refresh, including each time the window
 * is activated. Apply checks that the document and animation are still current, may ask a nested
 * confirmation when the captured objects overlap the source track, then calls the editor, stores
 * the result in AppliedTrack and closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.AvaloniaUI;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VPGATO = Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Solids = Teltazo.SolidsSharp.Core;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

internal sealed partial class MotionAssignmentWindow : ApplicationWindow
{
    private readonly AnimationEditor editor;
    private readonly VPGATO.PlatformContext context;
    /// <summary>
    /// Fixes the title, sizes, which controls are built, which tracks are listed and which path
    /// Apply takes.
    /// </summary>
    private readonly bool copy;
    /// <summary>
    /// Checked before selecting objects and before applying to detect that the animation is no
    /// longer the one being edited; defaults to always true.
    /// </summary>
    private readonly Func<bool> stillCurrent;
    private readonly Action? selectObjects;
    /// <summary>
    /// Distinct GUIDs of the non-disposed, moveable objects selected when the dialog opened; only
    /// the copy path uses them, so later selection changes do not affect a copy.
    /// </summary>
    private readonly Guid[] copyObjectIds;
    /// <summary>
    /// Set for the whole of Apply, including while awaiting the confirmation, so a second click
    /// returns at once and RefreshSummary keeps Apply disabled.
    /// </summary>
    private bool applying;
    private readonly Button ApplyButton;
    private readonly Button? SelectObjectsButton;
    /// <summary>
    /// Holds the open overlap confirmation so that closing this window also closes it.
    /// </summary>
    private ApplicationWindow? objectConfirmation;
    private readonly TextBlock summary = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    internal ComboBox Source { get; }
    internal TextBox StartTime { get; }
    internal TextBox CopyName { get; }
    internal CheckBox CenterOnTargets { get; }
    internal TextBlock Message { get; } = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.OrangeRed };
    /// <summary>
    /// Null unless Apply finished: the new copy in copy mode, or the source track when add mode
    /// added at least one object.
    /// </summary>
    internal IwAnimationTrack? AppliedTrack { get; private set; }

    internal MotionAssignmentWindow(AnimationEditor editor, VPGATO.PlatformContext context, bool copy,
        IwAnimationTrack? source = null, Func<bool>? stillCurrent = null, Action? selectObjects = null)
    {
        Source = new ComboBox { Name = "AssignMotionSource", HorizontalAlignment = HorizontalAlignment.Stretch };
        StartTime = new TextBox { Name = "CopyMotionStart", Text = "0s", Width = 120 };
        CopyName = new TextBox { Name = "CopiedMotionName", MaxLength = 480 };
        CenterOnTargets = new CheckBox { Content = "Use new objects' center", IsChecked = true };
        this.editor = editor;
        this.context = context;
        this.copy = copy;
        this.selectObjects = selectObjects;
        this.stillCurrent = stillCurrent ?? (() => true);
        Title = copy ? "Copy Motion" : "Add To Track";
        Width = 570;
        Height = copy ? 370 : 330;
        MinWidth = 430;
        MinHeight = copy ? 350 : 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        VPGATO.AbsGeometricObject[] currentObjects = [.. context.ObjectExec.GetSelectedTransformObjects()
            .Where(o => o is { IsDisposed: false, IsMoveable: true })];
        copyObjectIds = [.. currentObjects.Select(o => o.UniqueGUID).Distinct()];
        // With no captured objects the copy is empty, so recomputing a center from them has no
        // objects to use.
        CenterOnTargets.IsEnabled = copyObjectIds.Length > 0;
        // Copy mode lists tracks from every animation in the container; add mode lists only the
        // destination sequence. A caption reads like "Scene / Walk".
        MotionChoice[] choices = [.. (copy ? context.AnimationContainer.Animations : [editor.Sequence])
            .SelectMany(s => s.ObjectTracks.Select(t => new MotionChoice(t, $"{s.Name} / {t.Name}")))];
        Source.ItemsSource = choices;
        AutomationProperties.SetName(Source, copy ? "Source motion" : "Existing track");
        ToolTip.SetTip(StartTime, "New start time. Use seconds, minutes, hours or hh:mm:ss (for example 5s or 02:00:00). Zero is allowed. Keyframe spacing and duration are preserved.");
        ToolTip.SetTip(CenterOnTargets, "Recompute the center from the new objects using this track's Center choice (first selected object or combined bounding box). Center and Orientation can be changed in Edit Track or Add To Track. An empty copy gets its center when objects are assigned. Uncheck to keep the original pivot when copying onto a selection. Object placements and motion keyframes are not changed.");
        StackPanel dialogBody = new() { Spacing = 7 };
        dialogBody.Children.Add(new TextBlock { Text = copy ? "Source motion" : "Existing track" });
        dialogBody.Children.Add(Source);
        dialogBody.Children.Add(new TextBlock { Text = $"Destination animation: {editor.Sequence.Name}", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (copy)
        {
            dialogBody.Children.Add(new TextBlock { Text = "Copy name" });
            dialogBody.Children.Add(CopyName);
            StackPanel start = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            start.Children.Add(new TextBlock { Text = "Start time", VerticalAlignment = VerticalAlignment.Center });
            start.Children.Add(StartTime);
            dialogBody.Children.Add(start);
            dialogBody.Children.Add(CenterOnTargets);
            // Prefills the editor's current time in the same duration format the parser accepts.
            StartTime.Text = editor.Time == 0 ? "0s" : AnimationTime.Duration(editor.Time);
        }
        else
        {
            SelectObjectsButton = AnimationToolsPanel.Button("Select objects", BeginObjectSelection,
                "Clear the current scene selection and select objects in the viewport or Object Browser, then return here and choose Add To Track.");
            SelectObjectsButton.Name = "SelectTrackObjects";
            dialogBody.Children.Add(SelectObjectsButton);
        }
        StackPanel body = new() { Spacing = 7 };
        body.Children.Add(summary);
        body.Children.Add(Message);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Right };
        ApplyButton = AnimationToolsPanel.Button(copy ? "Create copy" : "Add To Track", Apply,
            copy
                ? "Copy the motion onto the objects selected before opening this dialog, or create an empty track. Use Add To Track later to assign objects. The original remains unchanged."
                : "Append selected objects; keep existing members and all keyframes.");
        ApplyButton.Name = "ApplyMotionAssignment";
        Button cancel = AnimationToolsPanel.Button("Cancel", () => Close(), "Close without changing any animation.");
        cancel.IsCancel = true;
        buttons.Children.Add(ApplyButton);
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);
        Grid content = new() { RowDefinitions = new("Auto,Auto"), RowSpacing = 10, Margin = new Avalonia.Thickness(14) };
        content.Children.Add(dialogBody);
        Grid.SetRow(body, 1);
        content.Children.Add(body);
        Content = content;
        // Setting SelectedItem below raises this handler, so the copy name and summary are filled
        // without an explicit call.
        Source.SelectionChanged += (_, _) => RefreshSource();
        StartTime.TextChanged += (_, _) => RefreshSummary();
        Closed += (_, _) => objectConfirmation?.Close();
        // In add mode the user leaves to select objects in the viewport; on return, activation
        // recounts the selection and re-enables Apply.
        Activated += (_, _) => { if (!copy) RefreshSummary(); };
        // Prefers the passed source, then the editor's selected track, then the first choice. With
        // no choices nothing is selected, so the refresh is run directly to show the empty-list
        // text and disable Apply.
        Source.SelectedItem = choices.FirstOrDefault(c => c.Track == (source ?? editor.Selected)) ?? choices.FirstOrDefault();
        if (Source.SelectedItem is null) RefreshSource();
    }

    private void RefreshSource()
    {
        // Clears any error left from an earlier apply; a track named "Walk" gives the default name
        // "Walk copy".
        Message.Text = "";
        IwAnimationTrack? track = (Source.SelectedItem as MotionChoice)?.Track;
        CopyName.Text = track is null ? "" : $"{track.Name} copy";
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        IwAnimationTrack? track = (Source.SelectedItem as MotionChoice)?.Track;
        // In add mode only objects not yet on the track count: three selected with one already a
        // member gives 2.
        int selected = copy ? copyObjectIds.Length : SelectedObjectIds(track).Length;
        // The start time must also parse, or Apply stays disabled instead of failing on click.
        ApplyButton.IsEnabled = !applying && (copy
            ? CopyMotionAnimationCmd.CanExecute(editor, track) && AnimationTime.TryParseDuration(StartTime.Text, out _, true)
            : AddToTrackAnimationCmd.CanExecute(editor, track, SelectedObjectIds(track)));
        summary.Text = track is null
            ? "There are no object motions to choose from."
            : copy
                ? $"{selected} selected object(s). Motion duration: {AnimationTime.Duration(track.Duration)}."
                : $"{selected} selected object(s) to add. {track.ObjectIds.Count} already on track.";
        ToolTip.SetTip(summary, copy
            ? "With no objects selected, the copy is empty. Required parent motions are also copied. Objects can be selected and added afterward using Add To Track."
            : "Select objects in the viewport or Object Browser. Existing members and keyframes remain unchanged.");
    }

    /// <summary>
    /// Reads the live selection and drops objects that are disposed, not moveable or already on the
    /// track; a null track yields an empty array.
    /// </summary>
    private Guid[] SelectedObjectIds(IwAnimationTrack? source) => source is null
        ? []
        : [.. context.ObjectExec.GetSelectedTransformObjects()
            .Where(item => item is { IsDisposed: false, IsMoveable: true } && !source.ObjectIds.Contains(item.UniqueGUID))
            .Select(item => item.UniqueGUID)
            .Distinct()];

    private void BeginObjectSelection()
    {
        // The context must be undisposed and still the globally open one, and the editor node must
        // be alive, before the selection is changed.
        if (context.IsDisposed || !ReferenceEquals(context, VPGATO.Global.OpenContext) || editor.Node.IsDisposed || !stillCurrent())
        {
            Message.Text = "The active document or animation changed. Close this dialog and try again.";
            return;
        }

        Message.Text = "Select objects, then choose Add To Track.";
        selectObjects?.Invoke();
        RefreshSummary();
    }

    private async void Apply()
    {
        if (applying) return;
        // Both are set before the first await so that clicks during the confirmation are ignored.
        applying = true;
        ApplyButton.IsEnabled = false;
        try
        {
            Message.Text = "";
            if (context.IsDisposed || !ReferenceEquals(context, VPGATO.Global.OpenContext) || editor.Node.IsDisposed || !stillCurrent())
                throw new InvalidDataException("The active document or animation changed. Close this dialog and try again.");
            IwAnimationTrack? source = (Source.SelectedItem as MotionChoice)?.Track;
            // Copy uses the snapshot from construction; add mode re-reads the selection at click
            // time.
            Guid[] objectIds = copy ? copyObjectIds : SelectedObjectIds(source);
            if (copy)
            {
                if (!AnimationTime.TryParseDuration(StartTime.Text, out double start, true))
                    throw new InvalidDataException("Enter a start time from zero to 24 hours, for example 0s, 5s or 02:00:00.");
                // For example a source with objects A and B and a captured A and C gives an
                // overlap of 1, which triggers the confirmation.
                int overlap = source?.ObjectIds.Intersect(objectIds).Count() ?? 0;
                if (overlap > 0)
                {
                    CopyObjectsChoice choice = await ConfirmCopyObjects(source!, overlap);
                    // Also stops if this window was closed while the confirmation was open;
                    // finally still clears applying.
                    if (choice == CopyObjectsChoice.Cancel || !IsVisible) return;
                    // The document or animation may have changed while the confirmation was open,
                    // so the same check is repeated.
                    if (context.IsDisposed || !ReferenceEquals(context, VPGATO.Global.OpenContext) || editor.Node.IsDisposed || !stillCurrent())
                        throw new InvalidDataException("The active document or animation changed. Close this dialog and try again.");
                    // An empty list makes the copy an empty track; objects can be added later
                    // through Add To Track.
                    if (choice == CopyObjectsChoice.MotionOnly) objectIds = [];
                }
                // IsChecked is nullable, so only an explicit true recomputes the center.
                AppliedTrack = editor.CopyObjectMotion(source, objectIds,
                    start, CopyName.Text, CenterOnTargets.IsChecked == true);
            }
            else
            {
                if (objectIds.Length == 0)
                    throw new InvalidDataException("Select at least one object that is not already on this track.");
                // When the editor adds nothing, the dialog stays open and the summary is
                // recounted, with no message shown.
                if (editor.AddObjectsToTrack(source, objectIds) == 0) { RefreshSummary(); return; }
                AppliedTrack = source;
            }
            Close();
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            Message.Text = ex.Message;
        }
        finally
        {
            applying = false;
            // After a successful Close the window is hidden, so the refresh runs only when the
            // dialog stays open.
            if (IsVisible) RefreshSummary();
        }
    }

    /// <summary>
    /// ToString supplies the text the ComboBox shows for each item.
    /// </summary>
    internal sealed record MotionChoice(IwAnimationTrack Track, string Caption)
    {
        public override string ToString() => Caption;
    }

    /// <summary>
    /// Cancel is the first member and so the default value, which is what ShowDialog returns when
    /// the confirmation is closed without a button.
    /// </summary>
    private enum CopyObjectsChoice { Cancel, KeepSelectedObjects, MotionOnly }

    /// <summary>
    /// Builds a nested modal owned by this window, records it in objectConfirmation while shown,
    /// and returns the chosen option.
    /// </summary>
    private async Task<CopyObjectsChoice> ConfirmCopyObjects(IwAnimationTrack source, int overlap)
    {
        ApplicationWindow dialog = new()
        {
            Name = "ConfirmCopyMotionObjects",
            Title = "Copy Motion — Object Assignment",
            Width = 530,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        // Each button closes the dialog with its own choice as the dialog result and is appended
        // to the shared button row.
        Button Action(string name, string label, CopyObjectsChoice choice, string tip)
        {
            Button button = AnimationToolsPanel.Button(label, () => dialog.Close(choice), tip);
            button.Name = name;
            buttons.Children.Add(button);
            return button;
        }

        StackPanel panel = new() { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{overlap} of the {copyObjectIds.Length} selected object(s) already belong to \"{source.Name}\".",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Keep the selected objects assigned to the copied motion, or copy only the motion with no objects assigned? The original motion and scene objects will remain unchanged.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        Action("KeepCopiedMotionObjects", "Keep selected objects", CopyObjectsChoice.KeepSelectedObjects,
            "Assign the captured selection to the copy, including objects already used by the original motion.");
        Action("CopyMotionOnly", "Motion only", CopyObjectsChoice.MotionOnly,
            "Copy the motion and required parent motions with no objects assigned. Use Add To Track to assign objects later.");
        // Marked as the cancel button, so Escape also returns Cancel.
        Action("CancelCopyMotionObjects", "Cancel", CopyObjectsChoice.Cancel,
            "Return to Copy Motion without making a copy.").IsCancel = true;
        panel.Children.Add(buttons);
        dialog.Content = panel;
        objectConfirmation = dialog;
        try
        {
            return await dialog.ShowDialog<CopyObjectsChoice>(this);
        }
        finally
        {
            // Clears the reference only if it still points to this dialog.
            if (ReferenceEquals(objectConfirmation, dialog)) objectConfirmation = null;
        }
    }
}
