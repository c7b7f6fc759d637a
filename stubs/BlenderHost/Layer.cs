// Part of the render host stand-ins (stubs/BlenderHost, linked into the other render stand-ins): a
// scene-linear RGBA image with premultiplied alpha, read from and written to OpenEXR (float) and PNG
// (sRGB, straight alpha).
using SkiaSharp;
using TinyEXR;

namespace RenderHostStandIn;

internal sealed class Layer
{
    internal Layer(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new float[checked(width * height * 4)];
    }

    internal int Width { get; }
    internal int Height { get; }
    internal float[] Pixels { get; }

    internal void Set(int x, int y, double red, double green, double blue, double alpha)
    {
        int offset = (y * Width + x) * 4;
        Pixels[offset] = (float)red;
        Pixels[offset + 1] = (float)green;
        Pixels[offset + 2] = (float)blue;
        Pixels[offset + 3] = (float)alpha;
    }

    internal Layer Copy()
    {
        Layer copy = new(Width, Height);
        Array.Copy(Pixels, copy.Pixels, Pixels.Length);
        return copy;
    }

    /// <summary>Multiplies colour (not alpha) by factor.</summary>
    internal void Scale(double factor)
    {
        for (int index = 0; index < Pixels.Length; index += 4)
            for (int channel = 0; channel < 3; channel++)
                Pixels[index + channel] = (float)(Pixels[index + channel] * factor);
    }

    internal static Layer Sum(Layer first, Layer second)
    {
        Layer result = first.Copy();
        for (int index = 0; index < result.Pixels.Length; index++)
            result.Pixels[index] += second.Pixels[index];
        for (int index = 3; index < result.Pixels.Length; index += 4)
            result.Pixels[index] = Math.Min(1f, result.Pixels[index]);
        return result;
    }

    /// <summary>Premultiplied "over": foreground on top of background.</summary>
    internal static Layer AlphaOver(Layer background, Layer foreground, double strength = 1.0)
    {
        Layer result = background.Copy();
        for (int index = 0; index < result.Pixels.Length; index += 4)
        {
            float alpha = (float)(foreground.Pixels[index + 3] * strength);
            for (int channel = 0; channel < 4; channel++)
            {
                float source = (float)(foreground.Pixels[index + channel] * strength);
                result.Pixels[index + channel] = source + background.Pixels[index + channel] * (1f - alpha);
            }
        }
        return result;
    }

    internal static double SrgbToLinear(double value) =>
        value <= 0.04045 ? value / 12.92 : Math.Pow((Math.Max(0, value) + 0.055) / 1.055, 2.4);

    internal static double LinearToSrgb(double value) =>
        value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(Math.Max(0, value), 1 / 2.4) - 0.055;

    internal static Layer Read(string path, int width, int height)
    {
        if (string.Equals(Path.GetExtension(path), ".exr", StringComparison.OrdinalIgnoreCase))
        {
            if (Exr.LoadEXR(path, out float[] rgba, out int exrWidth, out int exrHeight) != ResultCode.Success)
                throw new InvalidDataException("Unable to read layer: " + path);
            if (exrWidth != width || exrHeight != height)
                throw new InvalidDataException("A cached post-process layer has the wrong dimensions. Render again.");
            Layer layer = new(width, height);
            Array.Copy(rgba, layer.Pixels, layer.Pixels.Length);
            return layer;
        }
        return ReadImage(path, width, height);
    }

    /// <summary>An 8-bit image as linear premultiplied colour, scaled to fill width × height.</summary>
    internal static Layer ReadImage(string path, int width, int height)
    {
        using SKBitmap decoded = SKBitmap.Decode(path) ?? throw new InvalidDataException("Unable to read image: " + path);
        using SKBitmap sized = decoded.Width == width && decoded.Height == height
            ? decoded.Copy()
            : decoded.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear));
        using SKBitmap straight = new(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        sized.CopyTo(straight, SKColorType.Rgba8888);
        Layer layer = new(width, height);
        ReadOnlySpan<byte> bytes = straight.GetPixelSpan();
        for (int index = 0; index < layer.Pixels.Length; index += 4)
        {
            float alpha = bytes[index + 3] / 255f;
            for (int channel = 0; channel < 3; channel++)
                layer.Pixels[index + channel] = (float)SrgbToLinear(bytes[index + channel] / 255.0) * alpha;
            layer.Pixels[index + 3] = alpha;
        }
        return layer;
    }

    internal void WriteExr(string path)
    {
        ExrHeader header = new()
        {
            Compression = CompressionType.ZIP,
            DataWindow = new ExrBox2i(0, 0, Width - 1, Height - 1),
            DisplayWindow = new ExrBox2i(0, 0, Width - 1, Height - 1)
        };
        List<ExrImageChannel> channels = [];
        string[] names = ["R", "G", "B", "A"];
        for (int channel = 0; channel < 4; channel++)
        {
            ExrChannel description = new(names[channel], ExrPixelType.FLOAT, ExrPixelType.FLOAT, 1, 1, 1);
            header.Channels.Add(description);
            byte[] data = new byte[Width * Height * 4];
            for (int pixel = 0; pixel < Width * Height; pixel++)
                BitConverter.TryWriteBytes(data.AsSpan(pixel * 4, 4), Pixels[pixel * 4 + channel]);
            channels.Add(new ExrImageChannel(description, ExrPixelType.FLOAT, data));
        }
        ResultCode result = Exr.SaveEXRImageToFile(new ExrImage(Width, Height, channels), header, path);
        if (result != ResultCode.Success)
            throw new IOException($"Unable to write {path}: {result}");
    }

    /// <summary>Display pixels: colour already encoded, premultiplied, 0..1 per channel.</summary>
    internal void WriteDisplayPng(string path)
    {
        using SKBitmap bitmap = new(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        Span<byte> bytes = bitmap.GetPixelSpan();
        for (int index = 0; index < Pixels.Length; index += 4)
        {
            float alpha = Math.Clamp(Pixels[index + 3], 0f, 1f);
            for (int channel = 0; channel < 3; channel++)
            {
                double straight = alpha > 0 ? Pixels[index + channel] / alpha : 0;
                bytes[index + channel] = (byte)Math.Round(Math.Clamp(straight, 0, 1) * 255);
            }
            bytes[index + 3] = (byte)Math.Round(alpha * 255);
        }
        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using FileStream stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>Linear colour encoded as sRGB into a PNG.</summary>
    internal void WritePng(string path)
    {
        Layer display = new(Width, Height);
        for (int index = 0; index < Pixels.Length; index += 4)
        {
            float alpha = Math.Clamp(Pixels[index + 3], 0f, 1f);
            for (int channel = 0; channel < 3; channel++)
            {
                double straight = alpha > 0 ? Pixels[index + channel] / alpha : 0;
                display.Pixels[index + channel] = (float)(LinearToSrgb(Math.Clamp(straight, 0, 1)) * alpha);
            }
            display.Pixels[index + 3] = alpha;
        }
        display.WriteDisplayPng(path);
    }
}
