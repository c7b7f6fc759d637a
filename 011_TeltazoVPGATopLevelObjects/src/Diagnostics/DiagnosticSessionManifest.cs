/*
 * Metadata describing a diagnostic journal: its format version, its coverage text, the starting
 * document and the runtime and assemblies that recorded it.
 */
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Same-build diagnostic transaction journal metadata.</summary>
public sealed class DiagnosticSessionManifest
{
    /// <summary>
    /// New manifests default to this version. A deserialized manifest keeps the version it
    /// recorded, because the setter replaces the initializer value.
    /// </summary>
    public const int CurrentVersion = 6;
    public int Version { get; set; } = CurrentVersion;
    /// <summary>
    /// The default text is descriptive only; nothing in this class checks it.
    /// </summary>
    public string Coverage { get; set; }
        = "Semantic modeling inputs: B-rep history, sketch, Sub-D, mesh and reverse-engineering commands; previews, undo/redo and edit lifecycle; imports and their source files; assembly/object/material edits; volume clippers; authored animation; transforms, tessellation, visibility and command-boundary views. Recording stores commands and replay bindings, never geometry checkpoints. Detailed comparison is an explicit regression test against a saved reference model. Rendering, pixel output and inactive product commands are excluded; unregistered modeling commands stop recording explicitly.";
    public Guid DocumentSchemaGeneration { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string? StartingDocumentSha256 { get; set; }
    public string? Runtime { get; set; }
    public string? OperatingSystem { get; set; }
    public int ProcessorCount { get; set; }
    public string? ModelAssembly { get; set; }
    /// <summary>
    /// A module version ID identifies one specific build of an assembly, so these fields tie the
    /// journal to the exact model, kernel and application binaries.
    /// </summary>
    public string? ModelAssemblyMvid { get; set; }
    public string? KernelAssemblyMvid { get; set; }
    public string? ApplicationAssembly { get; set; }
    public string? ApplicationAssemblyMvid { get; set; }
}
