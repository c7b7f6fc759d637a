using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// Edits one track's repeat settings (repeat on or off, the number of extra plays and the delay
/// between cycles) as one undoable animation edit.
/// </summary>
internal sealed class RepeatTrackWindow : ApplicationWindow
{
    private readonly AnimationEditor editor;
    private readonly Guid trackId;
    internal CheckBox Repeat { get; }
    internal NumericUpDown Count { get; }
    internal TextBox Delay { get; }
    internal TextBlock Message { get; } = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.OrangeRed };

    /// <summary>
    /// Opens the window for a track of the editor's sequence; nothing opens while another
    /// animation edit is running or when the track has left the sequence.
    /// </summary>
    internal static RepeatTrackWindow? Open(AnimationEditor? editor, IwAnimationTrack? track)
    {
        if (!AnimationEditCommand.CanEdit(editor) || track is null || track.IsDisposed || track.Parent != editor!.Sequence)
            return null;
        editor.RequestPause();
        var window = new RepeatTrackWindow(editor, track);
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { } owner)
            window.Show(owner);
        else
            window.Show();
        return window;
    }

    private RepeatTrackWindow(AnimationEditor editor, IwAnimationTrack track)
    {
        this.editor = editor;
        trackId = track.Id;
        Title = $"Repeat {track.Name}";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Repeat = new CheckBox { Content = "Repeat", IsChecked = track.RepeatPlayback };
        Count = new NumericUpDown { Minimum = 0, Maximum = 100000, Increment = 1, FormatString = "0", Value = track.RepeatCount, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        ToolTip.SetTip(Count, "Additional plays after the original. 3 means four plays total. 0 repeats until the animation ends.");
        Delay = new TextBox { Text = AnimationTime.Duration(track.RepeatDelay), Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        ToolTip.SetTip(Delay, "Hold after each complete cycle before the next one begins, for example 0.5s.");
        var apply = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        apply.Click += (_, _) => { if (Apply()) Close(); };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { apply, cancel } };
        Content = new StackPanel
        {
            Margin = new Thickness(12),
            Spacing = 7,
            Children =
            {
                Repeat,
                new TextBlock { Text = "Repeat count" }, Count,
                new TextBlock { Text = "Repeat delay" }, Delay,
                Message, buttons
            }
        };
    }

    /// <summary>
    /// Checks the settings against the track before the edit, so rejected settings leave the
    /// track unchanged and the reason shows in the window. The sequence grows to hold the
    /// repeated playback; it is never shortened here.
    /// </summary>
    internal bool Apply()
    {
        var track = editor.Sequence.Tracks.FirstOrDefault(t => t.Id == trackId);
        if (track is null || !AnimationEditCommand.CanEdit(editor))
        {
            Message.Text = "The track is no longer available, or another animation edit is running.";
            return false;
        }
        if (!AnimationTime.TryParseDuration(Delay.Text ?? "", out double delay, allowZero: true))
        {
            Message.Text = "Enter the delay in seconds, minutes, hours or hh:mm:ss.";
            return false;
        }
        bool enabled = Repeat.IsChecked == true;
        int count = (int)(Count.Value ?? 0);
        try
        {
            track.ValidateRepeatSettings(enabled, count, delay);
            editor.Change(() =>
            {
                track.SetRepeat(enabled, count, delay);
                editor.Sequence.Length = Math.Max(editor.Sequence.Length, track.PlaybackEnd);
            });
            return true;
        }
        catch (InvalidDataException ex)
        {
            Message.Text = ex.Message;
            return false;
        }
    }
}
