namespace Teltazo.AvaloniaUI;

/// <summary>
/// Paths of a finished render's image, blend file and output folder.
/// </summary>
internal sealed class BlenderRenderResult {
    public string ImageFilePath { get; init; }
    public string BlendFilePath { get; init; }
    public string RenderDirectory { get; init; }
}
