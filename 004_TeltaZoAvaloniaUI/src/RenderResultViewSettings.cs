/*
 * Holds a result view's window position, size, zoom and display flags, and converts them to and
 * from text with one value per line. Parse reads each value by its fixed line index and Serialize
 * writes them in that same order, so both must change together.
 */
using System.Globalization;

namespace Teltazo.AvaloniaUI
{
    internal sealed class RenderResultViewSettings
    {
        public double Left { get; set; } = double.NaN;

        public double Top { get; set; } = double.NaN;

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        public double Zoom { get; set; } = 1.0;

        public bool FitToWindow { get; set; } = true;

        public double? WindowScale { get; set; }

        public bool Maximized { get; set; }

        /// <summary>
        /// Both dimensions must be finite and at least 360 by 260; for example, width 800 with
        /// height 200 gives false.
        /// </summary>
        public bool HasSize => double.IsFinite(Width) && Width >= 360 && double.IsFinite(Height) && Height >= 260;

        public static RenderResultViewSettings Parse(string[] lines)
        {
            double Number(int index, double fallback)
            {
                // Missing lines, unparsable text and non-finite values such as a serialized NaN
                // all return the fallback.
                if (index >= lines.Length || !double.TryParse(lines[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
                    return fallback;
                return value;
            }

            bool Flag(int index, bool fallback)
            {
                if (index >= lines.Length || !bool.TryParse(lines[index], out var value))
                    return fallback;
                return value;
            }

            var zoom = Number(4, 1.0);
            // Out-of-range values fall back: a zoom of 50 becomes 1.0, and a scale of 0 or above 1
            // becomes null.
            var scale = Number(6, double.NaN);
            return new RenderResultViewSettings
            {
                Left = Number(0, double.NaN),
                Top = Number(1, double.NaN),
                Width = Number(2, double.NaN),
                Height = Number(3, double.NaN),
                Zoom = zoom is >= 0.02 and <= 32 ? zoom : 1.0,
                FitToWindow = Flag(5, true),
                WindowScale = scale is > 0 and <= 1 ? scale : null,
                Maximized = Flag(7, false),
            };
        }

        /// <summary>
        /// Booleans are written as True or False, which bool.TryParse reads back. A null
        /// WindowScale is written as an empty line, which Parse turns back into null.
        /// </summary>
        public string Serialize() =>
            string.Join("\r\n",
                Left.ToString("R", CultureInfo.InvariantCulture),
                Top.ToString("R", CultureInfo.InvariantCulture),
                Width.ToString("R", CultureInfo.InvariantCulture),
                Height.ToString("R", CultureInfo.InvariantCulture),
                Zoom.ToString("R", CultureInfo.InvariantCulture),
                FitToWindow,
                WindowScale?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
                Maximized) + "\r\n";
    }
}
