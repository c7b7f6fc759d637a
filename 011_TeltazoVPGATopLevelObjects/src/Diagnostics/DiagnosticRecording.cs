/*
 * Records animation edits as path-level differences between two JSON checkpoints and replays them
 * onto a document. Checkpoint asks the installed adapter for authored and evaluated state, and
 * Difference turns two checkpoints into a flat list of changes. ApplyChanges checks each change's
 * recorded starting value before writing the new one, and Replay applies the patched authored
 * state through the adapter. Changed forwards to the current session recorder unless a
 * BeginCommand scope is open on the calling thread, which suppresses recording for edits made
 * inside that command.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// One edit at a JSON property path; HadValue and HasValue tell an absent property apart from one
/// holding JSON null, which Before and After alone cannot show.
/// </summary>
public sealed class DiagnosticAnimationChange
{
    public string[] Path { get; set; }
    public bool HadValue { get; set; }
    public JsonElement? Before { get; set; }
    public bool HasValue { get; set; }
    public JsonElement? After { get; set; }
}

public sealed class DiagnosticAnimationData
{
    public Guid DocumentId { get; set; }
    public Guid ObjectRootId { get; set; }
    public string? Command { get; set; }
    public Guid Gesture { get; set; }
    public DiagnosticAnimationChange[] Changes { get; set; }
}

public static class DiagnosticAnimationJournal
{
    public static IDiagnosticAnimationAdapter? Adapter { get; set; }

    /// <summary>Suppresses recording through Changed until the returned scope is disposed.</summary>
    public static IDisposable? BeginCommand()
        => DiagnosticSessionRecorder.Current is null ? null : new CommandScope();

    public static void Changed(PlatformContext context, string command,
        Guid gesture = default)
    {
        // Any open CommandScope on this thread makes the depth nonzero, and the notification is
        // dropped.
        if (commandDepth == 0)
        {
            DiagnosticSessionRecorder.Current?.RecordAnimation(context, command, gesture);
        }
    }

    /// <summary>
    /// Each thread has its own depth, so a scope must be disposed on the thread that created it or
    /// that thread stays suppressed.
    /// </summary>
    [ThreadStatic] static int commandDepth;

    private sealed class CommandScope : IDisposable
    {
        /// <summary>
        /// Disposing the same scope twice decrements the depth only once.
        /// </summary>
        bool disposed;
        public CommandScope() => commandDepth++;
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                commandDepth--;
            }
        }
    }

    /// <summary>
    /// The null-forgiving operator means a missing Adapter fails here with a
    /// NullReferenceException.
    /// </summary>
    internal static JsonObject Checkpoint(PlatformContext context) => new()
    {
        ["Authored"] = Adapter!.Capture(context),
        ["Evaluated"] = Adapter.Evaluate(context)
    };

    internal static DiagnosticAnimationChange[] Difference(JsonObject before, JsonObject after)
    {
        var changes = new List<DiagnosticAnimationChange>();

        void Visit(JsonNode? a, bool hasA, JsonNode? b, bool hasB, string[] path)
        {
            // The hasA == hasB test is needed because an absent node and a JSON null both arrive
            // as null and would otherwise compare equal.
            if (hasA == hasB && JsonNode.DeepEquals(a, b))
            {
                return;
            }
            // Recursion happens only when both sides are objects; a changed array or scalar
            // becomes one change carrying the whole before and after value.
            if (hasA && hasB && a is JsonObject oa && b is JsonObject ob)
            {
                // Keys are unioned and sorted ordinally, so output order does not depend on
                // insertion order: before {a:1,b:2}, after {b:3,c:4} gives a removed, b 2→3, c
                // added.
                foreach (var key in oa.Select(p => p.Key)
                    .Union(ob.Select(p => p.Key), StringComparer.Ordinal).Order(StringComparer.Ordinal))
                {
                    bool ah = oa.TryGetPropertyValue(key, out var av);
                    bool bh = ob.TryGetPropertyValue(key, out var bv);
                    Visit(av, ah, bv, bh, [.. path, key]);
                }
                return;
            }
            changes.Add(new DiagnosticAnimationChange
            {
                Path = path, HadValue = hasA, HasValue = hasB,
                Before = hasA ? JsonSerializer.SerializeToElement(a) : null,
                After = hasB ? JsonSerializer.SerializeToElement(b) : null
            });
        }

        // Both roots are objects, so the root is always recursed and every change gets a non-empty
        // path, as ApplyChanges requires.
        Visit(before, true, after, true, []);
        return [.. changes];
    }

    public static void Replay(PlatformContext context, DiagnosticSessionEvent entry)
    {
        var adapter = Adapter ?? throw new NotSupportedException("Animation replay adapter is not installed.");
        var data = entry.Animation ?? throw new InvalidDataException("Missing animation edits.");
        // Between 1 and 100000 changes are accepted; null or empty lists are rejected.
        if (data.Changes is not { Length: > 0 and <= 100000 })
        {
            throw new InvalidDataException("Invalid animation edit list.");
        }
        // The recorded changes are checked against a fresh capture of the live document. Any
        // mismatch throws before Apply runs, so the document is not touched.
        var state = adapter.Capture(context);
        ApplyChanges(state, data);
        var previousContext = Global.OpenContextContainer;
        var previousOpen = GlobalCore.OpenContext;
        var previousCallback = GlobalLibrary.GlobalCallback;
        var previousRepaint = GlobalCore.RepaintAllViewsDisabled;
        PlatformContextContainer? temporary = null;
        try
        {
            // A detached context gets a temporary container in which it is active and open, with a
            // new global callback. A context that already has a parent must be the currently open
            // one.
            if (context.Parent is null)
            {
                temporary = new PlatformContextContainer("Animation replay");
                temporary.AddChild(context);
                temporary.ActiveChild = context;
                GlobalCore.OpenContext = context;
                GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
            }
            else if (!ReferenceEquals(context, Global.OpenContext))
            {
                throw new InvalidOperationException("The animation replay target is not the active document.");
            }
            GlobalCore.RepaintAllViewsDisabled = true;
            adapter.Apply(context, state);
        }
        finally
        {
            // Saved globals are restored even when Apply throws.
            if (temporary is not null)
            {
                temporary.RemoveChild(context);
                temporary.Dispose();
            }
            Global.OpenContextContainer = previousContext;
            GlobalCore.OpenContext = previousOpen;
            GlobalLibrary.GlobalCallback = previousCallback;
            GlobalCore.RepaintAllViewsDisabled = previousRepaint;
        }
    }

    internal static void ApplyChanges(JsonObject state, DiagnosticAnimationData? data)
    {
        if (data?.Changes is not { Length: > 0 and <= 100000 })
            throw new InvalidDataException("Invalid animation edit list.");
        foreach (var change in data.Changes)
        {
            // Paths must have 1 to 32 segments, none null or empty.
            if (change?.Path is not { Length: > 0 and <= 32 } || change.Path.Any(string.IsNullOrEmpty)) throw new InvalidDataException("Invalid animation property path.");
            var owner = state;
            foreach (var segment in change.Path.SkipLast(1))
            {
                // Every intermediate segment must name an existing object; a missing or non-object
                // owner throws.
                owner = owner[segment] as JsonObject ?? throw new InvalidDataException(
                    "Missing animation owner: " + string.Join("/", change.Path));
            }
            var property = change.Path[^1];
            bool had = owner.TryGetPropertyValue(property, out var current);
            var expected = change.Before is { } before
                ? JsonNode.Parse(before.GetRawText()) : null;
            // With Path ["Track","Speed"], HadValue true and Before 2, a current Speed of 3
            // throws. Changes already applied stay in state.
            if (had != change.HadValue || !JsonNode.DeepEquals(current, expected))
                throw new InvalidDataException("Animation input differs at " + string.Join("/", change.Path)
                    + ". Replay requires the recorded starting animation, not an unrelated track.");
            // HasValue with a null After writes JSON null rather than removing the property.
            if (change.HasValue)
                owner[property] = change.After is { } after
                    ? JsonNode.Parse(after.GetRawText()) : null;
            else
                owner.Remove(property);
        }
    }
}
