using System;
using System.IO;
using TinyEXR;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Checks a renderer's raw output before anything composites it, so a frame the host stopped
/// writing half way fails the render instead of showing a partly black image.
/// </summary>
internal static class BlenderRenderRecovery
{
    /// <summary>
    /// The raw frame must be a readable scanline EXR whose pixels all decode and that carries
    /// colour channels; returns its size.
    /// </summary>
    internal static (int Width, int Height) ValidateCompleteSystemFrame(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || new FileInfo(path).Length == 0)
            throw new InvalidDataException("The renderer did not write its frame: " + path);
        ResultCode result = Exr.ParseEXRVersionFromFile(path, out ExrVersion version);
        ExrHeader header = null;
        if (result == ResultCode.Success)
            result = Exr.ParseEXRHeaderFromFile(path, ref version, ref header);
        if (result != ResultCode.Success || header == null)
            throw new InvalidDataException($"The renderer's frame is not a readable OpenEXR image ({result}): {path}");
        if (!header.Channels.Exists(channel => channel.Name is "R" or "Y"))
            throw new InvalidDataException("The renderer's frame has no colour channels: " + path);
        // Decoding every channel proves that every scanline block was written.
        result = Exr.LoadEXRImageFromFile(path, header, out ExrImage image);
        if (result != ResultCode.Success || image == null)
            throw new InvalidDataException($"The renderer's frame is incomplete ({result}): {path}");
        return (image.Width, image.Height);
    }
}
