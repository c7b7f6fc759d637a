/*
 * Decodes texture maps into bitmaps no larger than 2048 pixels per side for viewport rendering,
 * and hands that decoding to a ModelBitmapCache keyed by the map. GetOrCreate and AcquireCopy both
 * pass Decode as the factory, while Invalidate and Dispose forward straight to that cache. Decode
 * prefers the map's in-memory file stream and falls back to reading the file by name.
 */
namespace Teltazo.Imaging;

/// <summary>
/// Owns left/right viewport render copies while the simulation caches retain source textures.
/// </summary>
public sealed class ViewportTextureCache : IDisposable
{
    /// <summary>
    /// Maximum immutable viewport-copy dimension.
    /// </summary>
    public const int MaxViewportTextureDimension = 2048;
    private readonly ModelBitmapCache<Teltazo.SolidsSharp.Core.IwTextureMap> images = new ModelBitmapCache<Teltazo.SolidsSharp.Core.IwTextureMap>();

    public SkiaSharp.SKBitmap GetOrCreate(Teltazo.SolidsSharp.Core.IwTextureMap map)
        => images.GetOrCreate(map, () => Decode(map));

    public SkiaSharp.SKBitmap AcquireCopy(Teltazo.SolidsSharp.Core.IwTextureMap map)
        => images.AcquireCopy(map, () => Decode(map));

    public void Invalidate(Teltazo.SolidsSharp.Core.IwTextureMap map)
        => images.Invalidate(map);

    private static SkiaSharp.SKBitmap Decode(Teltazo.SolidsSharp.Core.IwTextureMap map)
    {
        var source = map.MemStreamOfFile;
        if (source is not null && source.Length > 0)
        {
            // Locking the stream stops other users from moving its position between the rewind and
            // the read. The caller's position is put back in finally, whether decoding succeeds or
            // fails.
            lock (source)
            {
                var position = source.Position;
                try
                {
                    source.Position = 0L;
                    using var decoded = ViewportBitmapCodec.Decode(source);
                    return ViewportBitmapCodec.CopyForViewport(decoded, MaxViewportTextureDimension);
                }
                catch (Exception)
                {
                    // Preserve the file-name fallback below.
                }
                finally
                {
                    source.Position = position;
                }
            }
        }

        // This is reached when there is no stream, the stream is empty, or decoding it threw. A
        // blank or missing path gives null.
        if (string.IsNullOrWhiteSpace(map.FileName) || !File.Exists(map.FileName))
            return null;

        try
        {
            using var decoded = ViewportBitmapCodec.Decode(map.FileName);
            return ViewportBitmapCodec.CopyForViewport(decoded, MaxViewportTextureDimension);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose() => images.Dispose();
}
