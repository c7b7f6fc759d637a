/*
 * Prepares textures for viewport upload, either as decoded bitmaps or as image file paths whose
 * sides are at most 2048 pixels. DecodeForViewport routes through a short-lived
 * ViewportTextureCache. GetViewportTextureFile decodes the source to check its size and returns it
 * unchanged when it is small enough. Otherwise it writes a downscaled PNG into a disk cache named
 * by a hash of the file's identity. A failure during that conversion gives back the source path
 * instead of an error.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace Teltazo.Imaging;

/// <summary>
/// Produces bounded, immutable image copies for renderer upload. The source
/// pixels and lazy full-resolution texture caches remain unchanged.
/// </summary>
public static class ViewportTextureUtility
{
    /// <summary>
    /// Maximum immutable offscreen viewport dimension.
    /// </summary>
    public const int MaxViewportTextureDimension = 2048;

    /// <summary>
    /// Serializes the check-then-write of cache files within this process, so two threads do not
    /// both convert the same image.
    /// </summary>
    private static readonly object CacheLock = new();

    [CLSCompliant(false)]
    public static SKBitmap? DecodeForViewport(Teltazo.SolidsSharp.Core.IwTextureMap texture)
    {
        if (texture is null)
            return null;

        // The cache lives only for this call and is disposed before returning.
        using var cache = new ViewportTextureCache();
        return cache.AcquireCopy(texture);
    }

    public static string? GetViewportTextureFile(string? sourceImageFile, string? cacheDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(sourceImageFile))
            return null;

        string? source;
        try { source = Path.GetFullPath(sourceImageFile); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
        if (!File.Exists(source))
            return null;

        try
        {
            using var original = ViewportBitmapCodec.Decode(source);
            // Both sides must fit. A 2048x2048 image is returned as is, while a 4096x1024 image
            // goes to the cache.
            if (original.Width <= MaxViewportTextureDimension
                && original.Height <= MaxViewportTextureDimension)
            {
                // Preserve original paths and bytes.
                return source;
            }

            var outputPath = GetCachedOutputPath(source, cacheDirectory);
            lock (CacheLock)
            {
                // A file already at the hashed path is reused without re-encoding.
                if (File.Exists(outputPath))
                    return outputPath;

                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // Keep the final extension while making each writer unique.
                var temporaryPath = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using var scaled = DownscaleIfNeeded(original);
                    using (var output = File.Create(temporaryPath))
                    {
                        using var encoded = scaled.Encode(SKEncodedImageFormat.Png, 100)
                            ?? throw new InvalidDataException("The viewport texture could not be encoded.");
                        encoded.SaveTo(output);
                    }
                    // Only a fully written PNG is ever moved onto the cache path.
                    File.Move(temporaryPath, outputPath, overwrite: true);
                    return outputPath;
                }
                finally
                {
                    // A temp file is left behind only by a failure before the move. It is removed
                    // here, and the outer catch then returns the source.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
            }
        }
        catch (Exception)
        {
            // A cache conversion failure falls back to the original file.
            return source;
        }
    }

    private static SKBitmap DownscaleIfNeeded(SKBitmap source)
    {
        return ViewportBitmapCodec.CopyForViewport(source, MaxViewportTextureDimension);
    }

    private static string GetCachedOutputPath(string sourceImageFile, string? cacheDirectory)
    {
        var info = new FileInfo(sourceImageFile);
        // File size and last write time are part of the key, so editing the source produces a new
        // cache name rather than a stale hit. Changing the dimension limit does the same.
        var policy = string.Join(
            "|",
            info.FullName,
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            "SkiaSharp-Bgra-v1",
            MaxViewportTextureDimension);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(policy)));
        cacheDirectory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VPGAGraphics",
            "ViewportTextureCache");
        return Path.Combine(cacheDirectory, hash + ".png");
    }
}
