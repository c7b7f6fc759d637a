/*
 * Turns a System.Drawing bitmap into a frozen WPF BitmapSource, either as a one-way binding
 * converter or through a direct typed call. Both paths do the same steps: get a GDI bitmap handle,
 * copy it into a BitmapSource, freeze the result, then release the handle with DeleteObject.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace Teltazo.WPFCommon
{
    public class BitmapConverter : VPGAValueConverter
    {
        /// <summary>
        /// GetHbitmap returns a GDI handle that the caller must release, and both Convert methods
        /// release it through this import.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is cast directly, so the binding source must supply a
            // System.Drawing.Bitmap.
            Bitmap source = (System.Drawing.Bitmap)value;
            var ip = source.GetHbitmap();
            var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the result read-only, so it can be shared across threads.
            bs.Freeze();

            // The handle is released only after CreateBitmapSourceFromHBitmap has built the
            // source; without this call, each conversion leaks a GDI object.
            DeleteObject(ip);

            return bs;
        }

        public BitmapSource Convert(Bitmap bitmap)
        {
            if (bitmap == null) { return null; }
            
            var ip = bitmap.GetHbitmap();
            // The binding path passes Int32Rect.Empty to take the whole image, but this overload
            // names the full area explicitly: a 640 by 480 bitmap gives 0, 0, 640, 480.
            Int32Rect r = new Int32Rect(0, 0, bitmap.Width, bitmap.Height);
            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, r,BitmapSizeOptions.FromEmptyOptions());
            bs.Freeze();
            DeleteObject(ip);
            return bs;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way conversion is supported.
            throw new NotSupportedException();
        }
    }
}
