/*
 * Holds the outcome of a replay run in settable properties: a status and detail text, counts of
 * replayed operations and restored viewport snapshots, the last operation sequence, elapsed
 * seconds, a warnings list, and optional path and identifier strings.
 */
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects.Diagnostics {
    public sealed class DiagnosticReplayResult {
        public string Status { get; set; } = "";
        public string? Coverage { get; set; }
        public int OperationsReplayed { get; set; }
        public int ViewportSnapshotsRestored { get; set; }
        public long LastOperationSequence { get; set; }
        public double ElapsedSeconds { get; set; }
        public string Detail { get; set; } = "";
        public string? RecoveryModelPath { get; set; }
        public List<string> Warnings { get; set; } = [];
        public string? ReplayModelMvid { get; set; }
        public string? ReplayKernelMvid { get; set; }
        public string? ReplayApplicationMvid { get; set; }
    }
}
