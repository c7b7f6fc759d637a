/*
 * A duration text box, with optional Apply and Scale buttons, that edits the sequence length of a
 * bound AnimationEditor. Bind subscribes Refresh to the editor's Changed event, and Refresh writes
 * the length into the box. displayedText keeps the last text written there, so any difference
 * counts as an uncommitted entry. Typing reruns the eligibility check, which parses the text,
 * shows or hides the warning and asks for the buttons to be requeried. Enter or a button calls
 * Commit, which passes the parsed seconds to the editor and, on success, forces the box to be
 * rewritten. Dispose unhooks the editor and clears the box.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed partial class AnimationDurationControl : UserControl, IDisposable
{
    private AnimationEditor editor;
    /// <summary>
    /// NaN is a sentinel: NaN never equals the sequence length, so resetting this field makes the
    /// next Refresh rewrite the text.
    /// </summary>
    private double displayedDuration = double.NaN;
    /// <summary>
    /// Compared ordinally with Input.Text, so even an added space counts as pending input.
    /// </summary>
    private string displayedText = "";

    /// <summary>True after a keystroke not yet committed.</summary>
    private bool HasPendingInput =>
        !string.Equals(Input.Text ?? "", displayedText, StringComparison.Ordinal);

    internal TextBox Input { get; }
    internal TextBlock Warning { get; }
    internal Button? ApplyButton { get; }
    internal Button? ScaleButton { get; }

    /// <summary>
    /// prefix builds the automation names of the child controls. With showActions false, no buttons
    /// are created and ApplyButton and ScaleButton stay null, so Enter is the only way to commit.
    /// </summary>
    internal AnimationDurationControl(string prefix, bool stackActions = false, bool showActions = true)
    {
        Name = prefix + "DurationControl";
        Input = new TextBox
        {
            Width = 110,
            MinHeight = 24,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Input.Name = prefix + "Duration";
        AutomationProperties.SetName(Input, "Animation duration");
        ToolTip.SetTip(Input,
            "Total length of the active animation. Enter seconds, " +
            "minutes, hours or hh:mm:ss, for example 5s, 120s, 2h, 02:00:00. " +
            (showActions
                ? "Enter/Apply keeps keyframe times; Scale animation to fit retimes them. " +
                  "Escape discards your entry."
                : "Enter applies the duration and keeps keyframe times. Escape discards your entry."));

        Warning = new TextBlock
        {
            Foreground = Brushes.OrangeRed,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            FontSize = 11,
            IsVisible = false
        };

        var field = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new TextBlock { Text = "Duration", VerticalAlignment = VerticalAlignment.Center },
                Input
            }
        };
        var actions = new StackPanel
        {
            Orientation = stackActions ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                field
            }
        };

        if (showActions)
        {
            // Apply passes scale false and keeps keyframe times. Scale passes true and retimes
            // them. CanCommit decides whether each button can be used.
            ApplyButton = AnimationCommandUI.Button(UIAnimationCommands.ApplyDuration,
                () => Commit(false), null, false, () => CanCommit(false));
            ApplyButton.Name = prefix + "ApplyDuration";
            ScaleButton = AnimationCommandUI.Button(UIAnimationCommands.ScaleDuration,
                () => Commit(true), null, false, () => CanCommit(true));
            ScaleButton.Name = prefix + "ScaleDuration";
            actions.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { ApplyButton, ScaleButton }
            });
        }

        Content = new StackPanel
        {
            Spacing = 3,
            Children = { actions, Warning }
        };

        Input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit(false);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops the entry by forcing Refresh to rewrite the text from the current
                // sequence length.
                displayedDuration = double.NaN;
                Refresh();
                e.Handled = true;
            }
        };
        Input.TextChanged += (_, _) => RefreshEligibility();
        // Starts unbound, so the control is disabled with empty text until an editor is bound.
        Bind(null);
    }

    /// <summary>
    /// The subscription moves only when a different editor is passed, so rebinding the same editor
    /// never subscribes Refresh twice. A new editor gets the NaN reset so its own length is shown.
    /// </summary>
    internal void Bind(AnimationEditor next)
    {
        if (!ReferenceEquals(editor, next))
        {
            if (editor is not null)
                editor.Changed -= Refresh;
            editor = next;
            displayedDuration = double.NaN;
            if (editor is not null)
                editor.Changed += Refresh;
        }
        Refresh();
    }

    private void Refresh()
    {
        // Enabled only for an editor whose Node is an IwAObject that is not disposed. A null
        // editor or any other node clears the box.
        IsEnabled = editor?.Node is IwAObject { IsDisposed: false };
        if (!IsEnabled)
        {
            displayedText = "";
            Input.Text = displayedText;
            RefreshEligibility();
            return;
        }
        // When the length is unchanged, the text is left alone, so a Changed event that does not
        // alter the length keeps what the user is typing.
        if (displayedDuration != editor.Sequence.Length)
        {
            displayedDuration = editor.Sequence.Length;
            displayedText = AnimationTime.Duration(displayedDuration);
            Input.Text = displayedText;
        }
        RefreshEligibility();
    }

    private bool CanCommit(bool scale) =>
        // Without a new entry, a command must not be activatable merely because the current,
        // valid value can be reapplied. The Enter key path already ignores that case.
        HasPendingInput
        && editor is not null
        && AnimationTime.TryParseDuration(Input.Text, out var seconds, false)
        && (!scale
            ? ApplyDurationAnimationCmd.CanExecute(editor, seconds)
            : ScaleDurationAnimationCmd.CanExecute(editor, seconds));

    private void RefreshEligibility()
    {
        string reason = null;
        // No warning is worked out without pending input or a live node. For parsable text, the
        // reason comes from the Apply command's rule only.
        if (HasPendingInput && editor is { Node.IsDisposed: false })
        {
            if (!AnimationTime.TryParseDuration(Input.Text, out var seconds, false))
                reason = "Enter a duration greater than zero and up to 24 hours, such as 5s, 2h or 02:00:00.";
            else
                ApplyDurationAnimationCmd.CanExecute(editor, seconds, out reason);
        }
        Warning.Text = reason;
        Warning.IsVisible = !string.IsNullOrEmpty(reason);
        // Makes the command buttons re-evaluate CanCommit after each keystroke.
        CommandManager.InvalidateRequerySuggested();
    }

    private void Commit(bool scale)
    {
        // Enter on unchanged text does nothing, which matches CanCommit refusing a mere reapply.
        if (!IsEnabled || editor is null || !HasPendingInput)
            return;
        if (!AnimationTime.TryParseDuration(Input.Text, out var seconds, false))
        {
            var invalid = "Enter a duration greater than zero and up to 24 hours, such as 5s, 2h or 02:00:00.";
            editor.SetStatus(invalid);
            Warning.Text = invalid;
            Warning.IsVisible = true;
        }
        else if (editor.TrySetDuration(seconds, scale, out var reason))
        {
            // After success, the NaN reset rewrites the box from the new length, so the entry is
            // reformatted by AnimationTime.Duration and no longer counts as pending.
            displayedDuration = double.NaN;
            Refresh();
        }
        else
        {
            // On failure the typed text is kept so it can be corrected, and the reason goes to
            // both the status and the warning.
            editor.SetStatus(reason);
            Warning.Text = reason;
            Warning.IsVisible = true;
        }
    }

    public void Dispose()
    {
        if (editor is not null)
            editor.Changed -= Refresh;
        editor = null;
        // With no editor, Refresh disables the control and empties the box.
        Refresh();
    }
}
