using System;
using System.Collections.Concurrent;
using System.IO;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Turns the material's texture files into the images glTF expects: base color with opacity in
    /// alpha, packed occlusion/roughness/metalness, OpenGL-convention normal maps and single-channel
    /// factor maps. Results are cached by their kind and source files until ClearCache.
    /// </summary>
    public static class GltfTextureBaker
    {
        public enum ScalarChannel
        {
            Red,
            Green,
            Blue,
            Alpha
        }

        /// <summary>
        /// Encoded image bytes ready to embed or write, with their MIME type. HasTransparency is true
        /// when any pixel has alpha below 255.
        /// </summary>
        public sealed class BakedImage
        {
            public BakedImage(byte[] bytes, string mimeType, bool hasTransparency)
            {
                Bytes = bytes;
                MimeType = mimeType;
                HasTransparency = hasTransparency;
            }

            public byte[] Bytes { get; }
            public string MimeType { get; }
            public bool HasTransparency { get; }
        }

        private static readonly ConcurrentDictionary<string, BakedImage> s_cache = new ConcurrentDictionary<string, BakedImage>(StringComparer.OrdinalIgnoreCase);

        public static void ClearCache() => s_cache.Clear();

        /// <summary>
        /// PNG and JPEG files are embedded byte for byte; any other format is decoded and written as
        /// PNG.
        /// </summary>
        public static BakedImage LoadPassthrough(string path) => s_cache.GetOrAdd("passthrough|" + path, _ =>
        {
            var image = BgraImage.Load(path);
            var extension = Path.GetExtension(path).ToLowerInvariant();
            var hasTransparency = HasTransparency(image);
            if (extension == ".png")
            {
                return new BakedImage(File.ReadAllBytes(path), "image/png", hasTransparency);
            }
            if (extension == ".jpg" || extension == ".jpeg")
            {
                return new BakedImage(File.ReadAllBytes(path), "image/jpeg", false);
            }
            return Png(image);
        });

        /// <summary>
        /// RGB from the diffuse map (white without one) and alpha from the opacity map's brightness,
        /// at the diffuse map's size.
        /// </summary>
        public static BakedImage BuildBaseColorWithAlpha(string? diffusePath, string opacityPath) =>
            BuildBaseColorWithAlphaAndOcclusion(diffusePath, opacityPath, null);

        /// <summary>
        /// As BuildBaseColorWithAlpha, with RGB also multiplied by the occlusion map's brightness.
        /// Without an opacity map the diffuse alpha is kept.
        /// </summary>
        public static BakedImage BuildBaseColorWithAlphaAndOcclusion(string? diffusePath, string? opacityPath, string? occlusionPath) =>
            s_cache.GetOrAdd($"basecolor|{diffusePath}|{opacityPath}|{occlusionPath}", _ =>
            {
                var diffuse = diffusePath != null ? BgraImage.Load(diffusePath) : null;
                var opacity = opacityPath != null ? BgraImage.Load(opacityPath) : null;
                var occlusion = occlusionPath != null ? BgraImage.Load(occlusionPath) : null;
                var size = diffuse ?? opacity ?? occlusion ?? throw new ArgumentException("No source map was given.");
                var result = new BgraImage(size.Width, size.Height);
                for (var y = 0; y < result.Height; y++)
                {
                    for (var x = 0; x < result.Width; x++)
                    {
                        var o = y * result.Stride + x * 4;
                        var b = 255; var g = 255; var r = 255; var a = 255;
                        if (diffuse != null)
                        {
                            var d = Sample(diffuse, x, y, result);
                            b = diffuse.Pixels[d]; g = diffuse.Pixels[d + 1]; r = diffuse.Pixels[d + 2]; a = diffuse.Pixels[d + 3];
                        }
                        if (opacity != null)
                        {
                            a = Brightness(opacity, Sample(opacity, x, y, result));
                        }
                        if (occlusion != null)
                        {
                            var ao = Brightness(occlusion, Sample(occlusion, x, y, result));
                            b = b * ao / 255; g = g * ao / 255; r = r * ao / 255;
                        }
                        result.Pixels[o] = (byte)b;
                        result.Pixels[o + 1] = (byte)g;
                        result.Pixels[o + 2] = (byte)r;
                        result.Pixels[o + 3] = (byte)a;
                    }
                }
                return Png(result);
            });

        /// <summary>
        /// glTF's packed texture: occlusion in red, roughness in green, metalness in blue, each from
        /// its map's brightness. A missing map leaves its channel at 255 (the factor applies alone).
        /// </summary>
        public static BakedImage BuildPackedOrm(string? occlusionPath, string? roughnessPath, string? metallicPath) =>
            s_cache.GetOrAdd($"orm|{occlusionPath}|{roughnessPath}|{metallicPath}", _ =>
            {
                var occlusion = occlusionPath != null ? BgraImage.Load(occlusionPath) : null;
                var roughness = roughnessPath != null ? BgraImage.Load(roughnessPath) : null;
                var metallic = metallicPath != null ? BgraImage.Load(metallicPath) : null;
                var size = roughness ?? metallic ?? occlusion ?? throw new ArgumentException("No source map was given.");
                var result = new BgraImage(size.Width, size.Height);
                for (var y = 0; y < result.Height; y++)
                {
                    for (var x = 0; x < result.Width; x++)
                    {
                        var o = y * result.Stride + x * 4;
                        result.Pixels[o + 2] = (byte)(occlusion != null ? Brightness(occlusion, Sample(occlusion, x, y, result)) : 255);
                        result.Pixels[o + 1] = (byte)(roughness != null ? Brightness(roughness, Sample(roughness, x, y, result)) : 255);
                        result.Pixels[o] = (byte)(metallic != null ? Brightness(metallic, Sample(metallic, x, y, result)) : 255);
                        result.Pixels[o + 3] = 255;
                    }
                }
                return Png(result);
            });

        /// <summary>
        /// Occlusion as a grey image, so the red channel glTF reads holds the map's brightness.
        /// </summary>
        public static BakedImage BuildOcclusionTexture(string path) => BuildScalarTexture(path, ScalarChannel.Red, "occlusion");

        /// <summary>
        /// Puts the map's brightness into the channel the glTF extension reads; the other colour
        /// channels stay 0 and alpha 255, except when alpha is the channel.
        /// </summary>
        public static BakedImage BuildScalarTexture(string path, ScalarChannel channel) => BuildScalarTexture(path, channel, "scalar");

        private static BakedImage BuildScalarTexture(string path, ScalarChannel channel, string kind) =>
            s_cache.GetOrAdd($"{kind}-{channel}|{path}", _ =>
            {
                var source = BgraImage.Load(path);
                var result = new BgraImage(source.Width, source.Height);
                // BGRA byte offsets of red, green, blue and alpha.
                var offset = channel switch { ScalarChannel.Red => 2, ScalarChannel.Green => 1, ScalarChannel.Blue => 0, _ => 3 };
                var grey = kind == "occlusion";
                for (var o = 0; o < result.Pixels.Length; o += 4)
                {
                    var value = (byte)Brightness(source, o);
                    if (grey)
                    {
                        result.Pixels[o] = value; result.Pixels[o + 1] = value; result.Pixels[o + 2] = value;
                    }
                    result.Pixels[o + 3] = 255;
                    result.Pixels[o + offset] = value;
                }
                return Png(result);
            });

        /// <summary>
        /// glTF normal maps use the OpenGL convention (green up); a DirectX map (green inverted) has
        /// its green channel flipped.
        /// </summary>
        public static BakedImage BuildNormalMap(string path, bool isGreenInverted)
        {
            if (!isGreenInverted)
            {
                return LoadPassthrough(path);
            }
            return s_cache.GetOrAdd($"normal|{path}|True", _ =>
            {
                var image = BgraImage.Load(path);
                for (var o = 0; o < image.Pixels.Length; o += 4)
                {
                    image.Pixels[o + 1] = (byte)(255 - image.Pixels[o + 1]);
                    image.Pixels[o + 3] = 255;
                }
                return Png(image);
            });
        }

        private static BakedImage Png(BgraImage image) => new BakedImage(image.EncodePng(), "image/png", HasTransparency(image));

        private static bool HasTransparency(BgraImage image)
        {
            for (var o = 3; o < image.Pixels.Length; o += 4)
            {
                if (image.Pixels[o] < 255)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Byte offset of the source pixel at the same relative position as (x, y) in target (nearest
        /// pixel), so maps of different sizes line up.
        /// </summary>
        private static int Sample(BgraImage source, int x, int y, BgraImage target)
        {
            var sx = Math.Min(source.Width - 1, (int)((long)x * source.Width / target.Width));
            var sy = Math.Min(source.Height - 1, (int)((long)y * source.Height / target.Height));
            return sy * source.Stride + sx * 4;
        }

        /// <summary>
        /// Rec. 709 luma of the BGRA pixel at offset o, 0..255.
        /// </summary>
        private static int Brightness(BgraImage image, int o) =>
            (int)Math.Round(0.0722 * image.Pixels[o] + 0.7152 * image.Pixels[o + 1] + 0.2126 * image.Pixels[o + 2]);
    }
}
