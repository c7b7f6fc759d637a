/*
 * Keeps computed preview bitmaps for materials in one shared cache keyed by material object, with
 * Get and Set forwarding straight to it.
 */
using Teltazo.Imaging;
using SkiaSharp;
using IwMaterial = Teltazo.SolidsSharp.Core.IwMaterial;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaPixelFormat = Avalonia.Platform.PixelFormat;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Stores computed material images beside their owning model objects.
    /// </summary>
    internal static class MaterialPreviewImages
    {
        /// <summary>
        /// A single cache serves the whole process, and its lookup and lifetime behaviour is
        /// whatever ModelBitmapCache provides.
        /// </summary>
        private static readonly ModelBitmapCache<IwMaterial> Images = new ModelBitmapCache<IwMaterial>();

        public static SKBitmap Get(IwMaterial material)
        {
            return Images.Get(material);
        }

        public static void Set(IwMaterial material, SKBitmap bitmap)
        {
            Images.Set(material, bitmap);
        }
    }
}
