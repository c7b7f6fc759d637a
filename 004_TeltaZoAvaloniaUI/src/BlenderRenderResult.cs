namespace Teltazo.AvaloniaUI;

/// <summary>
/// Paths of a finished render's image, blend file and output folder.
/// </summary>
internal sealed class BlenderRenderResult {
    public BlenderRenderResult() { }

    /// <summary>
    /// A render host's result: the image, with the folder that holds it and the host's console
    /// output for diagnostics.
    /// </summary>
    public BlenderRenderResult(string imageFilePath, string standardOutput, string standardError) {
        ImageFilePath = imageFilePath;
        RenderDirectory = System.IO.Path.GetDirectoryName(imageFilePath);
        StandardOutput = standardOutput;
        StandardError = standardError;
    }

    public string ImageFilePath { get; init; }
    public string BlendFilePath { get; init; }
    public string RenderDirectory { get; init; }
    public string StandardOutput { get; init; }
    public string StandardError { get; init; }
}
