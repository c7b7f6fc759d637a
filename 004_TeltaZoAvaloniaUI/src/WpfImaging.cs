/*
 * Provides WPF-style imaging types built on Avalonia and SkiaSharp, all resting on BitmapSource,
 * which holds a pixel buffer with its stride and format and builds an Avalonia bitmap from it on
 * first draw. Pixels come in through Create (raw rows copied and packed), through Skia decoding
 * (converted to straight-alpha BGRA at 96 DPI), or through SetFrom, which shares another image's
 * array. BitmapImage decodes at EndInit, BitmapDecoder and BitmapFrame wrap a single decoded
 * image, PngBitmapEncoder encodes the first frame and FormatConvertedBitmap switches between
 * straight and premultiplied alpha. GetBgra is the shared step that flattens any stored layout to
 * packed four-byte BGRA for drawing, encoding and conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using SkiaSharp;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// WPF-style raster image over an in-memory pixel buffer; drawn by Avalonia through
    /// <see cref="IImage"/>, so it can be assigned to <c>Image.Source</c> directly.
    /// </summary>
    public class BitmapSource : IImage
    {
        /// <summary>
        /// Rows are m_stride bytes apart; after SetFrom the same array may be held by more than one
        /// image.
        /// </summary>
        private byte[] m_pixels;
        private int m_stride;
        /// <summary>
        /// Cached bitmap for drawing; SetPixels clears it so the next ToBitmap rebuilds from the
        /// new pixels.
        /// </summary>
        private Bitmap m_rendered;

        /// <summary>
        /// Until SetPixels runs, the size is 0 and there are no pixels, so instances are made only
        /// through the factories and subclasses.
        /// </summary>
        protected BitmapSource()
        {
        }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        public double DpiX { get; private set; } = 96.0;

        public double DpiY { get; private set; } = 96.0;

        public PixelFormat Format { get; private set; } = PixelFormat.Bgra32;

        /// <summary>
        /// Width in device-independent units (1/96 inch).
        /// </summary>
        public double Width => PixelWidth * 96.0 / DpiX;

        /// <summary>
        /// 300 pixels at 144 DPI give 300 * 96 / 144 = 200 units.
        /// </summary>
        public double Height => PixelHeight * 96.0 / DpiY;

        public bool IsFrozen { get; private set; }

        /// <summary>
        /// The pixels never change after loading, so freezing only records the request.
        /// </summary>
        public void Freeze()
        {
            IsFrozen = true;
        }

        /// <summary>
        /// Freezing only records the request, so every image can be frozen.
        /// </summary>
        public bool CanFreeze => true;

        public PixelSize PixelSize => new PixelSize(PixelWidth, PixelHeight);

        public Size Size => new Size(Width, Height);

        /// <summary>
        /// Each draw reuses the bitmap cached by ToBitmap instead of rebuilding it.
        /// </summary>
        public void Draw(DrawingContext context, Rect sourceRect, Rect destRect)
        {
            context.DrawImage(ToBitmap(), sourceRect, destRect);
        }

        /// <summary>
        /// A null source converts to a null bitmap instead of throwing.
        /// </summary>
        public static implicit operator Bitmap(BitmapSource source)
        {
            return source?.ToBitmap();
        }

        /// <summary>
        /// Creates an image from raw pixels laid out in <paramref name="pixelFormat"/> with
        /// <paramref name="stride"/> bytes per row. The palette is not used by these formats.
        /// </summary>
        public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, object palette, Array pixels, int stride)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            if (pixelWidth <= 0 || pixelHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The image size must be positive.");
            // 10 pixels give 40 bytes in a four-byte format and 60 in Rgb48.
            int rowBytes = pixelWidth * BytesPerPixel(pixelFormat);
            if (stride < rowBytes)
                throw new ArgumentOutOfRangeException(nameof(stride), "The stride is smaller than one row of pixels.");
            // The last row needs only its own bytes, not a full stride: stride 48, height 3 and
            // rowBytes 40 require 48 * 2 + 40 = 136 bytes.
            int total = stride * (pixelHeight - 1) + rowBytes;
            if (Buffer.ByteLength(pixels) < total)
                throw new ArgumentException("The pixel buffer is smaller than the image.", nameof(pixels));
            // The copy drops row padding, so the stored stride equals rowBytes, and later changes
            // to the caller's array do not reach the image.
            var data = new byte[rowBytes * pixelHeight];
            for (int y = 0; y < pixelHeight; y++)
                Buffer.BlockCopy(pixels, y * stride, data, y * rowBytes, rowBytes);
            var source = new BitmapSource();
            source.SetPixels(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, data, rowBytes);
            return source;
        }

        /// <summary>
        /// Copies a Skia bitmap as straight-alpha BGRA.
        /// </summary>
        public static BitmapSource FromBitmap(SKBitmap bitmap)
        {
            ArgumentNullException.ThrowIfNull(bitmap);
            var source = new BitmapSource();
            source.SetFromSkia(bitmap);
            return source;
        }

        /// <summary>
        /// Copies the pixels, in <see cref="Format"/>, to <paramref name="pixels"/> with
        /// <paramref name="stride"/> bytes per row, starting at byte <paramref name="offset"/>.
        /// </summary>
        public void CopyPixels(Array pixels, int stride, int offset)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            int rowBytes = PixelWidth * BytesPerPixel(Format);
            if (stride < rowBytes)
                throw new ArgumentOutOfRangeException(nameof(stride), "The stride is smaller than one row of pixels.");
            // The offset counts towards the required size, and as in Create the last row needs
            // only rowBytes.
            if (Buffer.ByteLength(pixels) < offset + stride * (PixelHeight - 1) + rowBytes)
                throw new ArgumentException("The pixel buffer is smaller than the image.", nameof(pixels));
            // Source rows are read at m_stride, which is the packed width after Create but Skia's
            // row size after decoding.
            for (int y = 0; y < PixelHeight; y++)
                Buffer.BlockCopy(m_pixels, y * m_stride, pixels, offset + y * stride, rowBytes);
        }

        /// <summary>
        /// The Avalonia bitmap drawn for this image, made once on first use.
        /// </summary>
        public Bitmap ToBitmap()
        {
            // Built once; only SetPixels clears the cache.
            if (m_rendered != null)
                return m_rendered;
            byte[] bgra = GetBgra(out bool premultiplied);
            // Pinning keeps the GC from moving the array while its address is passed to Bitmap,
            // and the row size of PixelWidth * 4 matches the packed output of GetBgra.
            var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                m_rendered = new Bitmap(Avalonia.Platform.PixelFormats.Bgra8888, premultiplied ? AlphaFormat.Premul : AlphaFormat.Unpremul,
                    handle.AddrOfPinnedObject(), new PixelSize(PixelWidth, PixelHeight), new Vector(DpiX, DpiY), PixelWidth * 4);
            }
            finally
            {
                handle.Free();
            }
            return m_rendered;
        }

        protected void SetFrom(BitmapSource other)
        {
            SetPixels(other.PixelWidth, other.PixelHeight, other.DpiX, other.DpiY, other.Format, other.m_pixels, other.m_stride);
        }

        /// <summary>
        /// Decodes the first image of <paramref name="stream"/> (PNG, JPEG, BMP, GIF, WebP, ICO)
        /// into straight-alpha BGRA, scaled to the requested decode size where one is given
        /// (a single given side keeps the aspect ratio).
        /// </summary>
        protected void Decode(Stream stream, int decodePixelWidth, int decodePixelHeight)
        {
            // Skia returns null for data it cannot decode, which becomes a NotSupportedException.
            using var decoded = SKBitmap.Decode(stream) ?? throw new NotSupportedException("The image data is not in a supported format.");
            if (decodePixelWidth <= 0 && decodePixelHeight <= 0)
            {
                SetFromSkia(decoded);
                return;
            }
            // For an 800x600 image with only width 400 given, the height is round(600 * 400 / 800)
            // = 300; Math.Max keeps a very wide image, such as 1000x1 scaled to width 10, from
            // getting height 0.
            int width = decodePixelWidth > 0 ? decodePixelWidth : Math.Max(1, (int)Math.Round((double)decoded.Width * decodePixelHeight / decoded.Height));
            int height = decodePixelHeight > 0 ? decodePixelHeight : Math.Max(1, (int)Math.Round((double)decoded.Height * decodePixelWidth / decoded.Width));
            // The resize keeps the source colour and alpha type; SetFromSkia then converts the
            // result to BGRA.
            using var scaled = decoded.Resize(new SKImageInfo(width, height, decoded.ColorType, decoded.AlphaType), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                ?? throw new NotSupportedException("The image could not be scaled.");
            SetFromSkia(scaled);
        }

        internal void Encode(Stream stream, SKEncodedImageFormat format, int quality)
        {
            byte[] bgra = GetBgra(out bool premultiplied);
            var info = new SKImageInfo(PixelWidth, PixelHeight, SKColorType.Bgra8888, premultiplied ? SKAlphaType.Premul : SKAlphaType.Unpremul);
            var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                // FromPixelCopy copies the pixels, so the handle can be freed as soon as encoding
                // ends.
                using var image = SKImage.FromPixelCopy(info, handle.AddrOfPinnedObject(), PixelWidth * 4);
                using var data = image.Encode(format, quality) ?? throw new NotSupportedException("The image could not be encoded.");
                data.SaveTo(stream);
            }
            finally
            {
                handle.Free();
            }
        }

        private void SetFromSkia(SKBitmap bitmap)
        {
            // The target format forces straight-alpha BGRA whatever the source colour type, with
            // ReadPixels doing the conversion.
            var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            var data = new byte[info.BytesSize];
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                using var pixmap = bitmap.PeekPixels();
                // PeekPixels can give null when the pixels are not directly readable, which is
                // reported like a failed read.
                if (pixmap == null || !pixmap.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, 0, 0))
                    throw new NotSupportedException("The image pixels could not be read.");
            }
            finally
            {
                handle.Free();
            }
            // Decoded images always get 96 DPI.
            SetPixels(bitmap.Width, bitmap.Height, 96.0, 96.0, PixelFormat.Bgra32, data, info.RowBytes);
        }

        /// <summary>
        /// Takes the array as given, without copying; a DPI of zero or below becomes 96.
        /// </summary>
        private void SetPixels(int width, int height, double dpiX, double dpiY, PixelFormat format, byte[] pixels, int stride)
        {
            PixelWidth = width;
            PixelHeight = height;
            DpiX = dpiX > 0 ? dpiX : 96.0;
            DpiY = dpiY > 0 ? dpiY : 96.0;
            Format = format;
            m_pixels = pixels;
            m_stride = stride;
            m_rendered = null;
        }

        /// <summary>
        /// The pixels as tightly packed BGRA; 16-bit RGB is reduced to its high bytes and made opaque.
        /// </summary>
        internal byte[] GetBgra(out bool premultiplied)
        {
            // Only Pbgra32 counts as premultiplied; any other four-byte format is treated as
            // straight BGRA.
            premultiplied = Format == PixelFormat.Pbgra32;
            if (Format != PixelFormat.Rgb48)
            {
                // When rows are already packed the stored array itself is returned, so callers
                // that modify the result must copy it first.
                if (m_stride == PixelWidth * 4)
                    return m_pixels;
                var packed = new byte[PixelWidth * PixelHeight * 4];
                for (int y = 0; y < PixelHeight; y++)
                    Buffer.BlockCopy(m_pixels, y * m_stride, packed, y * PixelWidth * 4, PixelWidth * 4);
                return packed;
            }
            var bgra = new byte[PixelWidth * PixelHeight * 4];
            for (int y = 0; y < PixelHeight; y++)
            {
                for (int x = 0; x < PixelWidth; x++)
                {
                    // Rgb48 holds three two-byte channels in six bytes; bytes s+1, s+3 and s+5 are
                    // taken as R, G and B and written in BGRA order.
                    int s = y * m_stride + x * 6;
                    int d = (y * PixelWidth + x) * 4;
                    bgra[d] = m_pixels[s + 5];
                    bgra[d + 1] = m_pixels[s + 3];
                    bgra[d + 2] = m_pixels[s + 1];
                    bgra[d + 3] = 255;
                }
            }
            return bgra;
        }

        /// <summary>
        /// Any format other than Rgb48 is taken as four bytes per pixel.
        /// </summary>
        private static int BytesPerPixel(PixelFormat format)
        {
            return format == PixelFormat.Rgb48 ? 6 : 4;
        }
    }

    /// <summary>
    /// WPF-style image loaded from <see cref="UriSource"/> (a file path or an avares:// resource)
    /// or from <see cref="StreamSource"/>; the whole image is decoded at <see cref="EndInit"/>.
    /// </summary>
    public class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        /// <summary>
        /// Decodes at once, so a missing or unreadable file fails inside the constructor.
        /// </summary>
        public BitmapImage(Uri uriSource)
        {
            BeginInit();
            UriSource = uriSource;
            EndInit();
        }

        public Uri UriSource { get; set; }

        public Stream StreamSource { get; set; }

        public BitmapCacheOption CacheOption { get; set; }

        public BitmapCreateOptions CreateOptions { get; set; }

        public int DecodePixelWidth { get; set; }

        public int DecodePixelHeight { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            // StreamSource takes precedence over UriSource; the caller's stream is left open,
            // while a stream opened from the URI is disposed.
            if (StreamSource != null)
            {
                Decode(StreamSource, DecodePixelWidth, DecodePixelHeight);
                return;
            }
            if (UriSource == null)
                throw new InvalidOperationException("UriSource or StreamSource must be set.");
            using Stream stream = Open(UriSource);
            Decode(stream, DecodePixelWidth, DecodePixelHeight);
        }

        private static Stream Open(Uri uri)
        {
            // avares URIs go to Avalonia's asset loader; other absolute URIs open their local
            // path, and relative ones open the string as written.
            if (uri.IsAbsoluteUri && uri.Scheme == "avares")
                return AssetLoader.Open(uri);
            return File.OpenRead(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);
        }
    }

    /// <summary>
    /// One decoded image of a <see cref="BitmapDecoder"/>, or an image ready for an encoder.
    /// </summary>
    public class BitmapFrame : BitmapSource
    {
        private BitmapFrame()
        {
        }

        public static BitmapFrame Create(BitmapSource source)
        {
            ArgumentNullException.ThrowIfNull(source);
            var frame = new BitmapFrame();
            // The frame shares the source's pixel array through SetFrom.
            frame.SetFrom(source);
            return frame;
        }

        internal static BitmapFrame Decode(Stream stream)
        {
            var frame = new BitmapFrame();
            frame.Decode(stream, 0, 0);
            return frame;
        }
    }

    /// <summary>
    /// WPF-style decoder; reads the first image of the stream.
    /// </summary>
    public class BitmapDecoder
    {
        private BitmapDecoder(IReadOnlyList<BitmapFrame> frames)
        {
            Frames = frames;
        }

        public IReadOnlyList<BitmapFrame> Frames { get; }

        public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            ArgumentNullException.ThrowIfNull(bitmapStream);
            // The stream is decoded at once, so Frames always holds exactly one frame.
            return new BitmapDecoder(new[] { BitmapFrame.Decode(bitmapStream) });
        }
    }

    /// <summary>
    /// WPF-style PNG encoder; writes the first frame.
    /// </summary>
    public class PngBitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        public void Save(Stream stream)
        {
            // Fails instead of writing an empty stream; frames after the first are not written.
            if (Frames.Count == 0)
                throw new InvalidOperationException("The encoder has no frames.");
            Frames[0].Encode(stream, SKEncodedImageFormat.Png, 100);
        }
    }

    /// <summary>
    /// A copy of an image converted to another pixel format.
    /// </summary>
    public class FormatConvertedBitmap : BitmapSource
    {
        public FormatConvertedBitmap(BitmapSource source, PixelFormat destinationFormat, object destinationPalette, double alphaThreshold)
        {
            ArgumentNullException.ThrowIfNull(source);
            if (source.Format == destinationFormat)
            {
                // The same format needs no conversion, so the pixel array is shared.
                SetFrom(source);
                return;
            }
            if (destinationFormat == PixelFormat.Rgb48)
                throw new NotSupportedException("Conversion to 48-bit RGB is not supported.");
            // Every target except Rgb48 is produced from the packed BGRA of the source.
            byte[] bgra = source.GetBgra(out bool premultiplied);
            // GetBgra may return the source's own array, so it is cloned before editing.
            var pixels = (byte[])bgra.Clone();
            bool toPremultiplied = destinationFormat == PixelFormat.Pbgra32;
            // Only the alpha form changes; between two straight formats the bytes are copied
            // unchanged.
            if (premultiplied != toPremultiplied)
            {
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    int a = pixels[i + 3];
                    for (int c = 0; c < 3; c++)
                        pixels[i + c] = (byte)(toPremultiplied ? (pixels[i + c] * a + 127) / 255 : (a == 0 ? 0 : Math.Min(255, (pixels[i + c] * 255 + a / 2) / a)));
                }
            }
            // Create copies the bytes once more into packed rows of PixelWidth * 4 and keeps the
            // source DPI.
            SetFrom(Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, destinationFormat, null, pixels, source.PixelWidth * 4));
        }
    }
}
