#nullable enable
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// JSON reply returned by the Blender-side service for one command.
/// Properties not modeled here remain available through <see cref="AdditionalData"/>.
/// </summary>
public sealed class LuxCoreReply {
    /// <summary>Whether the Blender-side operation completed without raising an error.</summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    /// <summary>Diagnostic message describing the failure when <see cref="Ok"/> is false.</summary>
    [JsonPropertyName("error")] public string Error { get; set; }

    /// <summary>Material affected by the reply, for example during material synchronization.</summary>
    [JsonPropertyName("material")] public string Material { get; set; }

    /// <summary>Blender object affected by the reply, for example during object synchronization.</summary>
    [JsonPropertyName("object")] public string ObjectName { get; set; }

    /// <summary>Texture whose presence or metadata is being reported.</summary>
    [JsonPropertyName("texture")] public string Texture { get; set; }

    /// <summary>Disk path returned for a saved file, cached texture, or completed render output.</summary>
    [JsonPropertyName("path")] public string Path { get; set; }

    /// <summary>Render passes reported for a render output.</summary>
    [JsonPropertyName("passes")] public int? Passes { get; set; }

    /// <summary>Samples reported for a render output.</summary>
    [JsonPropertyName("samples")] public int? Samples { get; set; }

    /// <summary>Wall-clock duration of the completed render operation.</summary>
    [JsonPropertyName("render_seconds")] public double? RenderSeconds { get; set; }

    /// <summary>
    /// Null when the service omitted the field, so an absent flag stays distinct from an explicit
    /// false.
    /// </summary>
    [JsonPropertyName("render_stopped")] public bool? RenderStopped { get; set; }

    /// <summary>
    /// True while the server is still executing an expensive render, synchronization, or save
    /// command.
    /// </summary>
    [JsonPropertyName("busy")] public bool? Busy { get; set; }

    /// <summary>Path-tracing or training algorithm that produced the representative render.</summary>
    [JsonPropertyName("render_backend")] public string RenderBackend { get; set; }

    /// <summary>
    /// Passed through as the service sends it; no stage names are interpreted here.
    /// </summary>
    [JsonPropertyName("restart_stage")] public string RestartStage { get; set; }

    /// <summary>
    /// Null when the reply carries no restart information.
    /// </summary>
    [JsonPropertyName("restart_samples")] public int? RestartSamples { get; set; }

    /// <summary>
    /// Null when the reply does not report this progress value.
    /// </summary>
    [JsonPropertyName("local_ao_progress")] public double? LocalAoProgress { get; set; }

    /// <summary>
    /// All fields not consumed by typed properties.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> AdditionalData { get; set; } = new();
}
