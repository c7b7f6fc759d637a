/*
 * Recorded UI input sessions are loaded from JSON, checked, and replayed against an Avalonia
 * window. UiWorkflow.Read caps the file size before deserializing, and Validate checks the
 * version, completeness, step count and every step's fields. UiWorkflowTargets turns controls into
 * durable identity strings, so each recorded target can be found again in the live visual tree.
 * UiWorkflowReplay.RunAsync runs on the UI thread and, for each step, waits for one visible,
 * enabled match, dispatches the step through IUiWorkflowInput and settles. It then calls the
 * caller's result assertion and reports the outcome in a UiWorkflowResult.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Teltazo.AvaloniaUI.Diagnostics;

/// <summary>
/// One recorded input event; Action selects which of the coordinate, button, key, text and wheel
/// fields the dispatcher uses.
/// </summary>
public sealed class UiWorkflowStep
{
    public int Sequence { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public string Action { get; set; }
    public string Target { get; set; }
    public string ControlType { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public MouseButton Button { get; set; }
    public KeyModifiers Modifiers { get; set; }
    public Key Key { get; set; }
    public PhysicalKey PhysicalKey { get; set; }
    public string? KeySymbol { get; set; }
    public string Text { get; set; }
    public double WheelX { get; set; }
    public double WheelY { get; set; }
    public string? Problem { get; set; }
}

public sealed class UiWorkflow
{
    /// <summary>
    /// Validate rejects any Version other than CurrentVersion and any workflow with more than
    /// MaximumSteps steps.
    /// </summary>
    public const int CurrentVersion = 2, MaximumSteps = 50_000;
    public int Version { get; set; }
    public string Culture { get; set; }
    public string ApplicationBuild { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double RenderScaling { get; set; }
    public bool Completed { get; set; }
    public string? Problem { get; set; }
    public string? StartingModelSha256 { get; set; }
    public string? StartingViewportSha256 { get; set; }
    public List<UiWorkflowStep> Steps { get; set; }

    /// <summary>
    /// False for an unfinished recording, a recorded Problem, null or empty Steps, any null step,
    /// any step with its own Problem, or any Unsupported action.
    /// </summary>
    public bool Replayable
        => Completed && Problem is null && Steps is { Count: > 0 } && Steps.All(s =>
            s is not null && s.Problem is null && s.Action != "Unsupported");

    public void Validate()
    {
        // Replayable is checked before Steps.Count, so Steps is known to be non-null when it is
        // counted.
        if (Version != CurrentVersion || !Replayable || Steps.Count > MaximumSteps)
            throw new InvalidDataException(Problem ?? "Incomplete, unsupported, empty or oversized UI workflow.");
        var expected = 0;
        foreach (var step in Steps)
        {
            // Sequences must run 1, 2, 3 without gaps; steps numbered 1, 2, 4 fail with "step 3".
            // Only the low four modifier bits may be set. A null Text or KeySymbol passes, because
            // a lifted comparison with null is false.
            if (step.Sequence != ++expected || string.IsNullOrWhiteSpace(step.Target) ||
                string.IsNullOrWhiteSpace(step.ControlType) ||
                step.Action is not ("PointerDown" or "PointerMove" or "PointerUp" or
                    "TextInput" or "Wheel" or "KeyUp" or "KeyDown") ||
                !double.IsFinite(step.X) || !double.IsFinite(step.Y) ||
                !double.IsFinite(step.WheelX) || !double.IsFinite(step.WheelY) ||
                !double.IsFinite(step.ElapsedMilliseconds) || step.ElapsedMilliseconds < 0 ||
                !Enum.IsDefined(step.Button) || !Enum.IsDefined(step.Key) ||
                !Enum.IsDefined(step.PhysicalKey) || ((int)step.Modifiers & ~0x0F) != 0 ||
                step.Text?.Length > 32 * 1024 || step.KeySymbol?.Length > 256)
                throw new InvalidDataException("Invalid UI workflow step " + expected + ".");
        }
    }

    public static UiWorkflow Read(string path)
    {
        // The size is checked before anything is read, so an oversized file is never loaded into
        // memory.
        if (new FileInfo(path).Length > 32L * 1024 * 1024)
            throw new InvalidDataException("UI workflow exceeds 32 MiB.");
        // A JSON literal null deserializes to null and is reported as a missing workflow.
        return System.Text.Json.JsonSerializer.Deserialize<UiWorkflow>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Missing UI workflow.");
    }

    public static void WriteNew(string path, object value)
    {
        // CRLF is first collapsed to LF so existing CRLF pairs are not doubled, then every LF
        // becomes CRLF and one trailing CRLF is added.
        var json = System.Text.Json.JsonSerializer.Serialize(value, new
            System.Text.Json.JsonSerializerOptions { WriteIndented = true })
            .Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
        // FileMode.CreateNew throws if the file already exists, so an earlier recording is never
        // overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // UTF8Encoding(false) writes no byte-order mark.
        using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false))
        { NewLine = "\r\n" };
        writer.Write(json);
    }
}

/// Explicit stable target for otherwise anonymous validation controls.
public static class UiWorkflowTargets
{
    public static readonly AttachedProperty<string?> ScopeProperty =
        AvaloniaProperty.RegisterAttached<Control, Control, string?>("UiWorkflowScope");

    public static void SetScope(Control control, string scope) => control.SetValue(ScopeProperty, scope);
    public static string? GetScope(Control control) => control.GetValue(ScopeProperty);

    /// Stable durable identity: explicit scope, unique windows/names, or one
    /// intrinsic control role within the enclosing window. Windows points are
    /// deliberately never used as definitional targets.
    public static string? Identity(Control control)
    {
        // A window always gets this fixed identity, whatever its scope or name.
        if (control is Window) return "main-window";
        // Takes the nearest scope on the control itself or on any visual ancestor.
        var scope = control.GetVisualAncestors().Prepend(control).OfType<Control>()
            .Select(GetScope).FirstOrDefault(s => !string.IsNullOrEmpty(s));
        var automation = AutomationProperties.GetAutomationId(control);
        // Precedence is automation id, then routed command, then name, then type role. PART_ names
        // are skipped because template parts can repeat.
        if (string.IsNullOrEmpty(automation) && control is ICommandSource source &&
            source.Command is RoutedCommand command && !string.IsNullOrEmpty(command.Name))
            automation = "command:" + command.OwnerType.FullName + "/" + command.Name;
        if (string.IsNullOrEmpty(automation) &&
            !string.IsNullOrWhiteSpace(control.Name) &&
            !control.Name.StartsWith("PART_", StringComparison.Ordinal))
            automation = "name:" + control.Name;
        // A bare type role is only used inside a scope. For example, a TextBox with no id or name
        // under scope "search" becomes "search/role:Avalonia.Controls.TextBox". Outside any scope
        // it has no identity and yields null.
        if (string.IsNullOrEmpty(automation) && scope is not null)
            automation = "role:" + control.GetType().FullName;
        if (string.IsNullOrEmpty(automation)) return null;
        return scope is null ? automation : scope + "/" + automation;
    }

    // Only semantic controls are definitional.
    internal static bool IsInputControl(Control control) => control is
        Button or TextBox or ComboBox or Slider or MenuItem or TabItem or Expander ||
        control is ICommandSource || !string.IsNullOrEmpty(AutomationProperties.GetAutomationId(control));

    /// <summary>
    /// Climbs from the hit visual to the nearest input control, so a text block inside a Button
    /// resolves to the Button.
    /// </summary>
    internal static Control? FromSource(object? source)
        => source is Visual visual ? visual.GetVisualAncestors().Prepend(visual).OfType<Control>()
            .FirstOrDefault(IsInputControl) : null;

    public static Control? Resolve(Window window, UiWorkflowStep step)
    {
        // Only effectively visible controls count, so a hidden duplicate does not make a target
        // ambiguous.
        var matches = window.GetVisualDescendants().Prepend(window).OfType<Control>()
            .Where(c => c.GetType().FullName == step.ControlType && Identity(c) == step.Target &&
                        c.IsEffectivelyVisible).ToArray();
        // Two visible matches throw immediately. RunAsync does not retry this, unlike a missing
        // target.
        if (matches.Length > 1)
            throw new InvalidDataException("Ambiguous UI target: " + step.Target);
        return matches.SingleOrDefault();
    }
}

public sealed class UiWorkflowResult
{
    public string Status { get; set; }
    public int StepsReplayed { get; set; }
    public int FailedStep { get; set; }
    public string Detail { get; set; }
}

public static class UiWorkflowReplay
{
    public static async Task<UiWorkflowResult> RunAsync(UiWorkflow workflow, Window window,
        IUiWorkflowInput input, Func<string?> verifyResult, CancellationToken cancellation,
        TimeSpan? targetTimeout = null)
    {
        // Throws outside the UI thread. This happens before the try, so the caller sees an
        // exception, not a result.
        Dispatcher.UIThread.VerifyAccess();
        var result = new UiWorkflowResult { Status = "InvalidInput" };
        try
        {
            workflow.Validate();
            if (workflow.Culture != CultureInfo.CurrentCulture.Name)
                throw new InvalidDataException("UI input culture differs from recording.");
            if (verifyResult is null)
                throw new InvalidDataException("A workflow test requires an independent result assertion.");
            // Defaults to 10 seconds; the allowed range is above zero and at most one minute,
            // applied separately to each step.
            if (targetTimeout is not { } timeout) timeout = TimeSpan.FromSeconds(10);
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
                throw new ArgumentOutOfRangeException(nameof(targetTimeout));
            foreach (var step in workflow.Steps)
            {
                // Set before any work so that a failure reports this step. A full run resets it to
                // 0.
                result.FailedStep = step.Sequence;
                cancellation.ThrowIfCancellationRequested();
                var started = System.Diagnostics.Stopwatch.StartNew();
                Control? control;
                // Polls every 10 ms, letting the input layer settle each time, until the target
                // exists and is enabled. The stopwatch restarts for each step.
                while ((control = UiWorkflowTargets.Resolve(window, step)) is null || !control.IsEffectivelyEnabled)
                {
                    if (started.Elapsed >= timeout)
                        throw new TimeoutException("UI target missing, hidden or disabled: " + step.Target);
                    await Task.Delay(10, cancellation);
                    await input.SettleAsync(cancellation);
                }
                // Keyboard steps require focus to already be on the resolved control; replay never
                // moves focus itself.
                if (step.Action is "KeyDown" or "KeyUp" or "TextInput" &&
                    !ReferenceEquals(window.FocusManager?.GetFocusedElement(), control))
                    throw new InvalidOperationException("Keyboard focus differs at " + step.Target);

                input.Dispatch(window, control, step);
                await input.SettleAsync(cancellation);
                // Counted only after the input has settled.
                result.StepsReplayed++;
            }
            // The assertion returns null on success or a description of the mismatch.
            var mismatch = verifyResult();
            result.Status = mismatch is null ? "Passed" : "CheckpointMismatch";
            result.Detail = mismatch ?? "UI input and independent result assertions passed.";
            result.FailedStep = 0;
        }
        catch (OperationCanceledException)
        {
            // Reached from ThrowIfCancellationRequested, or from Task.Delay, whose
            // TaskCanceledException derives from OperationCanceledException.
            result.Status = "Cancelled";
            result.Detail = "UI workflow cancelled; no passing result.";
        }
        catch (Exception ex)
        {
            // Validation, culture, focus and argument errors all end up here as Failed; only
            // target waits become TimedOut.
            result.Status = ex is TimeoutException ? "TimedOut" : "Failed";
            result.Detail = ex.Message;
        }
        return result;
    }
}
