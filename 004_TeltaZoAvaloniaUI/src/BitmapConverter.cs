/*
 * Turns an SKBitmap into a BitmapSource that is frozen before it is returned, for display through
 * a binding. Converting back is not supported and throws.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Platform;
using System.Globalization;
using SkiaSharp;

namespace Teltazo.AvaloniaUI
{
    public class BitmapConverter : VPGAValueConverter
    {

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as cast turns any value that is not an SKBitmap into null, so such a binding
            // gets null rather than an exception.
            return Convert(value as SKBitmap);
        }

        public BitmapSource Convert(SKBitmap bitmap)
        {
            if (bitmap == null) return null;
            var image = BitmapSource.FromBitmap(bitmap); //Create bitmap
            image.Freeze();
            return image;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
