using System;
using System.Threading;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Allows application aggregates to recognize diagnostic replay.</summary>
public static class DiagnosticReplayExecution
{
    /// <summary>
    /// AsyncLocal keeps the depth per logical call flow, so a replay on one async path is not seen
    /// by unrelated work on other threads.
    /// </summary>
    private static readonly AsyncLocal<int> Depth = new();
    /// <summary>Gets whether the current continuation is replaying.</summary>
    public static bool IsActive => Depth.Value > 0;
    /// <summary>Marks the current logical session as replaying.</summary>
    public static IDisposable Enter() { Depth.Value++; return new Scope(); }
    /// <summary>
    /// The flag makes a second Dispose harmless, so nested scopes stay balanced and the depth
    /// cannot drop below what Enter added.
    /// </summary>
    private sealed class Scope : IDisposable { private bool disposed; public void Dispose() { if (!disposed) { disposed = true; Depth.Value--; } } }
}
