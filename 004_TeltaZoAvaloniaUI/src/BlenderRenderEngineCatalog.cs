/*
 * Holds the render engines found for one Blender file, each with an id and a display name,
 * together with the file path and the version label.
 */
using System;
using System.Collections.Generic;

namespace Teltazo.AvaloniaUI;

internal sealed class BlenderRenderEngineInfo {
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Shows "Name (id)" only when the name is non-blank and differs from the id ignoring case; a
    /// blank name or "cycles" with id "CYCLES" gives just the id.
    /// </summary>
    public string DisplayText =>
        !string.IsNullOrWhiteSpace(DisplayName) &&
        !string.Equals(DisplayName, Id, StringComparison.OrdinalIgnoreCase)
            ? DisplayName + " (" + Id + ")"
            : Id;
}

internal sealed class BlenderRenderEngineDiscoveryResult {
    public string BlenderFilePath { get; init; } = string.Empty;
    public string BlenderVersion { get; init; } = "Blender";
    public IReadOnlyList<BlenderRenderEngineInfo> Engines { get; init; } = [];
}
