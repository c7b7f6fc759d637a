using System;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Both is 3, the union of MemoryStream (1) and Disk (2).
/// </summary>
[Flags]
public enum DiagnosticRecordingMode
{
    None         = 0,
    MemoryStream = 1,
    Disk         = 2,
    Both         = MemoryStream | Disk,
    /// <summary>
    /// Recording off: no automatic recording runs, and the next one starts a fresh script instead
    /// of continuing the model's embedded one.
    /// </summary>
    FreshStart   = None
}
