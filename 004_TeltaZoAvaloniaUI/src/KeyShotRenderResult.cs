/*
 * Carries the output paths and available pass count of a KeyShot render, set only when the object
 * is created.
 */
namespace Teltazo.AvaloniaUI;

internal sealed class KeyShotRenderResult
{
    internal string? ImageFilePath { get; init; }
    internal string? MultilayerExrPath { get; init; }
    internal string? ManifestPath { get; init; }
    internal int AvailablePassCount { get; init; }
}
