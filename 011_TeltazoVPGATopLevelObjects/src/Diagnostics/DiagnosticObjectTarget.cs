namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Path and name of one object addressed by a session event.</summary>
public sealed class DiagnosticObjectTarget
{
    /// <summary>
    /// Path and name are both optional.
    /// </summary>
    public string? Path { get; set; }
    public string? Name { get; set; }
}
