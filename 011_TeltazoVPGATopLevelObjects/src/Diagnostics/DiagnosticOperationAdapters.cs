/*
 * Keeps one static table of named operations, each with a replay action and a prepare action,
 * shared by all callers. Session events are dispatched to these actions by their Operation name,
 * matched with ordinal, case-sensitive comparison. Register fills the table, and Supports, Replay
 * and Prepare look names up in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Application hook for adapter-backed diagnostic operations.</summary>
public static class DiagnosticOperationAdapters
{
    /// <summary>
    /// Holds the two callbacks stored for one operation name.
    /// </summary>
    private sealed record Adapter(Action<PlatformContext, DiagnosticSessionEvent> Replay, Action<DiagnosticSessionEvent, DiagnosticReplayMapping> Prepare);
    private static readonly Dictionary<string, Adapter> Adapters = new(StringComparer.Ordinal);

    /// <summary>Gets the registered operation names.</summary>
    public static IReadOnlyCollection<string> RegisteredOperations => Adapters.Keys.ToArray();

    /// <summary>Registers an adapter. Registering an operation twice is a no-op.</summary>
    public static void Register(string operation, Action<PlatformContext, DiagnosticSessionEvent> replay, Action<DiagnosticSessionEvent, DiagnosticReplayMapping> prepare)
    {
        ArgumentNullException.ThrowIfNull(replay); ArgumentNullException.ThrowIfNull(prepare);
        // TryAdd keeps the first registration, so a second one under the same name is silently
        // dropped rather than replacing it.
        Adapters.TryAdd(operation, new Adapter(replay, prepare));
    }

    /// <summary>Tests for an adapter.</summary>
    public static bool Supports(string? operation) => operation is not null && Adapters.ContainsKey(operation);
    /// <summary>Replays an adapter entry.</summary>
    public static void Replay(PlatformContext context, DiagnosticSessionEvent entry)
    {
        // An unknown name throws instead of being skipped, so callers can check Supports first.
        if (!Adapters.TryGetValue(entry.Operation, out var adapter)) throw new NotSupportedException("Unknown script adapter: " + entry.Operation);
        adapter.Replay(context, entry);
    }
    /// <summary>Prepares an adapter entry for replay.</summary>
    public static void Prepare(DiagnosticSessionEvent entry, DiagnosticReplayMapping mapping)
    {
        // Prepare applies the same lookup and failure rule as Replay.
        if (!Adapters.TryGetValue(entry.Operation, out var adapter)) throw new NotSupportedException("Unknown script adapter: " + entry.Operation);
        adapter.Prepare(entry, mapping);
    }
}
