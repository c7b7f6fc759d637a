/*
 * Records one Avalonia window's semantic input into a workflow object and an append-only
 * JSON-lines journal. The constructor must run on the UI thread. It creates the evidence directory
 * and journal, snapshots the window size and scaling, and installs tunnel-phase class handlers on
 * every TopLevel that also fire for handled events. Each handler filters through Accept and
 * Target, builds a step whose pointer position is normalized to the target's bounds, and hands it
 * to Add, which numbers, timestamps, stores and journals it. Input that cannot be replayed becomes
 * an Unsupported step. Stop ends capture and closes the journal, and Save works only after Stop.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.AvaloniaUI.Diagnostics;

/// <summary>Captures only semantic input that belongs to a target window.</summary>
public sealed class UiWorkflowRecorder : IDisposable
{
    /// <summary>
    /// The only window whose input is recorded; input from any other TopLevel produces an
    /// Unsupported step.
    /// </summary>
    private readonly Window root;
    /// <summary>
    /// Input from this window is dropped silently, without an Unsupported step.
    /// </summary>
    private readonly Window? ignoredWindow;
    private readonly List<IDisposable> subscriptions = [];
    /// <summary>
    /// Started at construction, so every step's ElapsedMilliseconds counts from recorder creation.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly StreamWriter journal;
    /// <summary>
    /// Set by a press and cleared by a release; while non-null, a gesture is in progress, moves are
    /// recorded, and Stop reports an unfinished gesture.
    /// </summary>
    private Control? dragTarget;
    private MouseButton dragButton;
    private bool stopped;
    public UiWorkflow Workflow { get; } = new();
    public string DirectoryPath { get; }

    /// <param name="root">Target window.</param>
    /// <param name="directory">New evidence directory.</param>
    /// <param name="ignoredWindow">Optional in-process recording UI window.</param>
    public UiWorkflowRecorder(Window root, string directory, Window? ignoredWindow = null)
    {
        // Throws when not on the UI thread, before any file is created.
        Dispatcher.UIThread.VerifyAccess();
        this.root = root ?? throw new ArgumentNullException(nameof(root));
        this.ignoredWindow = ignoredWindow;
        DirectoryPath = Path.GetFullPath(directory);
        Directory.CreateDirectory(DirectoryPath);
        // FileMode.CreateNew throws if ui-events.jsonl already exists. AutoFlush pushes each step
        // line out as it is written.
        journal = new(new FileStream(Path.Combine(DirectoryPath, "ui-events.jsonl"), FileMode.CreateNew, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        // Sampled once here; later window resizes are not captured.
        Workflow.WindowWidth = root.Bounds.Width;
        Workflow.WindowHeight = root.Bounds.Height;
        Workflow.RenderScaling = root.RenderScaling;
        try
        {
            // A class handler on TopLevel sees input from all windows, which is why Accept filters
            // by sender. Tunnel plus handledEventsToo lets it observe events before and even when
            // controls handle them.
            subscriptions.Add(InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(Down, RoutingStrategies.Tunnel, true));
            subscriptions.Add(InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>(Up, RoutingStrategies.Tunnel, true));
            subscriptions.Add(InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(Move, RoutingStrategies.Tunnel, true));
            subscriptions.Add(InputElement.PointerWheelChangedEvent.AddClassHandler<TopLevel>(Wheel, RoutingStrategies.Tunnel, true));
            subscriptions.Add(InputElement.KeyDownEvent.AddClassHandler<TopLevel>((s, e) => Key(s, e, "KeyDown"), RoutingStrategies.Tunnel, true));
            subscriptions.Add(InputElement.KeyUpEvent.AddClassHandler<TopLevel>((s, e) => Key(s, e, "KeyUp"), RoutingStrategies.Tunnel, true));
            subscriptions.Add(InputElement.TextInputEvent.AddClassHandler<TopLevel>(Text, RoutingStrategies.Tunnel, true));
        }
        catch
        {
            // Routes through Stop, which disposes the subscriptions already added and closes the
            // journal before the exception propagates.
            Dispose();
            throw;
        }
    }

    private bool Accept(TopLevel sender)
    {
        // Once Workflow.Problem is set (step limit or journal failure), all further input is
        // ignored.
        if (stopped || Workflow.Problem is not null || ReferenceEquals(sender, ignoredWindow)) return false;
        if (ReferenceEquals(sender, root)) return true;
        Unsupported("Input in another window or popup requires a separate workflow host.");
        return false;
    }

    private Control? Target(object? source)
    {
        var target = UiWorkflowTargets.FromSource(source);
        if (target is null || UiWorkflowTargets.Identity(target) is null)
        {
            Unsupported("Input has no registered control target (native viewport picking and unnamed controls are not replayed).");
            return null;
        }
        if (target is TextBox { PasswordChar: not '\0' })
        {
            Unsupported("Password input is excluded.");
            return null;
        }
        return target;
    }

    private UiWorkflowStep Step(Control target, string action) => new()
    {
        Action = action,
        Target = UiWorkflowTargets.Identity(target),
        ControlType = target.GetType().FullName
    };

    private void Add(UiWorkflowStep step)
    {
        if (stopped || Workflow.Problem is not null) return;
        // Steps 1 to 50000 are kept; the next one sets Workflow.Problem, after which every Add,
        // including Unsupported, is dropped.
        if (Workflow.Steps.Count >= 50000)
        {
            Workflow.Problem = "UI input limit reached; recording is incomplete.";
            return;
        }
        // One-based, so Sequence always equals the step's position in Steps.
        step.Sequence = Workflow.Steps.Count + 1;
        step.ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds;
        Workflow.Steps.Add(step);
        // The step stays in Steps even if the journal write fails; the failure only stops later
        // recording.
        try { journal.WriteLine(JsonSerializer.Serialize(step)); }
        catch (Exception exception) { Workflow.Problem = $"Cannot save UI input: {exception.Message}"; }
    }

    /// <summary>
    /// Goes through Add, so it is numbered, journaled and counted toward the step limit like any
    /// other step.
    /// </summary>
    public void Unsupported(string detail) => Add(new() { Action = "Unsupported", Problem = detail });

    private void Pointer(Control target, PointerEventArgs e, string action, MouseButton button)
    {
        // Guards the divisions below. Positions are fractions of the target size: a point at (50,
        // 10) in a 200×40 control gives X 0.25 and Y 0.25. During a drag they can leave the 0–1
        // range.
        if (target.Bounds.Width <= 0 || target.Bounds.Height <= 0)
        {
            Unsupported("Control has no input bounds.");
            return;
        }
        var p = e.GetPosition(target);
        var step = Step(target, action);
        step.X = p.X / target.Bounds.Width;
        step.Y = p.Y / target.Bounds.Height;
        step.Modifiers = e.KeyModifiers;
        step.Button = button;
        Add(step);
    }

    private void Down(TopLevel sender, PointerPressedEventArgs e)
    {
        if (!Accept(sender) || Target(e.Source) is not { } target) return;
        // The press is still recorded after these reports.
        if (e.ClickCount > 1) Unsupported("Double-click timing requires an explicit workflow adapter.");
        // A second press replaces the current drag target.
        if (dragTarget is not null) Unsupported("Overlapping pointer buttons are not supported.");
        var props = e.GetCurrentPoint(target).Properties;
        // Left takes precedence over right; any other pressed button is recorded as middle.
        dragButton = props.IsLeftButtonPressed ? MouseButton.Left : props.IsRightButtonPressed ? MouseButton.Right : MouseButton.Middle;
        dragTarget = target;
        Pointer(target, e, nameof(UiWorkflowDispatcher.PointerDown), dragButton);
    }

    private void Up(TopLevel sender, PointerReleasedEventArgs e)
    {
        if (!Accept(sender)) return;
        // The gesture ends on release even when recording the release itself fails.
        var target = dragTarget;
        dragTarget = null;
        // The release button comes from the event, not from dragButton.
        if (target is null) Unsupported("Pointer release without a recorded press.");
        else Pointer(target, e, nameof(UiWorkflowDispatcher.PointerUp), e.InitialPressMouseButton);
    }

    private void Move(TopLevel sender, PointerEventArgs e)
    {
        // The drag check comes first, so hovering without a press produces nothing, not even an
        // Unsupported step for other windows.
        if (dragTarget is null || !Accept(sender)) return;
        // Moves are recorded relative to the pressed control, even when the pointer is over
        // another one.
        Pointer(dragTarget, e, nameof(UiWorkflowDispatcher.PointerMove), dragButton);
    }

    private void Wheel(TopLevel sender, PointerWheelEventArgs e)
    {
        if (!Accept(sender) || Target(e.Source) is not { } target) return;
        var step = Step(target, nameof(UiWorkflowDispatcher.Wheel));
        var p = e.GetPosition(target);
        if (target.Bounds.Width <= 0 || target.Bounds.Height <= 0)
        {
            Unsupported("Control has no wheel bounds.");
            return;
        }
        step.X = p.X / target.Bounds.Width;
        step.Y = p.Y / target.Bounds.Height;
        step.Modifiers = e.KeyModifiers;
        step.WheelX = e.Delta.X;
        step.WheelY = e.Delta.Y;
        Add(step);
    }

    private void Key(TopLevel sender, KeyEventArgs e, string action)
    {
        if (!Accept(sender)) return;
        // Blocks Ctrl or Meta plus C, V or X, and Shift+Insert. Only KeyDown is checked, so the
        // matching KeyUp is still recorded. This check runs before Target, so the report appears
        // even for unregistered controls.
        if (action == nameof(UiWorkflowDispatcher.KeyDown) &&
            ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 && e.Key is Avalonia.Input.Key.C or Avalonia.Input.Key.V or Avalonia.Input.Key.X
             || e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Avalonia.Input.Key.Insert))
        { Unsupported("Clipboard operations require explicit fixture data; clipboard contents are not captured."); return; }
        if (Target(e.Source) is not { } target) return;
        var step = Step(target, action);
        step.Key = e.Key;
        step.PhysicalKey = e.PhysicalKey;
        step.KeySymbol = e.KeySymbol;
        step.Modifiers = e.KeyModifiers;
        Add(step);
    }

    private void Text(TopLevel sender, TextInputEventArgs e)
    {
        if (!Accept(sender) || Target(e.Source) is not { } target) return;
        // Null text passes this check.
        if (e.Text?.Length > 32768)
        { Unsupported("Text input exceeds the workflow limit."); return; }
        var step = Step(target, nameof(UiWorkflowDispatcher.TextInput));
        step.Text = e.Text;
        Add(step);
    }

    public void Stop(string? problem = null)
    {
        if (stopped) return;
        // Reported before stopped is set, because Add ignores everything after that.
        if (dragTarget is not null) Unsupported("Recording ended during a pointer gesture.");
        stopped = true;
        foreach (var subscription in subscriptions) subscription.Dispose();
        subscriptions.Clear();
        // An earlier recorded problem wins over the caller's.
        Workflow.Problem ??= problem;
        // Unsupported steps do not affect Completed; only a caller or workflow problem does.
        Workflow.Completed = problem is null && Workflow.Problem is null;
        // A failure while closing overrides any earlier problem.
        try { journal.Dispose(); }
        catch (Exception exception)
        {
            Workflow.Problem = $"Cannot finish UI input journal: {exception.Message}";
            Workflow.Completed = false;
        }
    }

    /// <summary>Writes the stopped recorder's workflow file.</summary>
    public void Save()
    {
        if (!stopped) throw new InvalidOperationException("Stop UI recording before saving its final workflow.");
        UiWorkflow.WriteNew(Path.Combine(DirectoryPath, "ui-workflow.json"), Workflow);
    }
    /// <summary>
    /// After an explicit Stop this does nothing; otherwise it marks the workflow incomplete.
    /// </summary>
    public void Dispose() => Stop("Recorder disposed without a completed workflow.");
}
