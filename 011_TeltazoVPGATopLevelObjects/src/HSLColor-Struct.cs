/*
 * Holds one HSL color and converts it to and from System.Drawing.Color. Two conventions are used:
 * ToColor reads hue in degrees from 0 to 360, while the implicit Color conversion and the RGB
 * constructors treat hue as a fraction from 0 to 1. Static helpers map scalar values such as
 * curvature, signed distance and deviation to RGB vectors through a smooth ramp, a 25-step ramp, a
 * hue sweep or fixed deviation bands. The static min/max fields hold the shared color ranges that
 * the curvature and distance coloring fill in and reuse.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Numerics;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Point = Teltazo.SolidsSharp.Core.IwVector3d;
using static Teltazo.VPGATopLevelObjects.Global;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    public partial class HSLColor
    {
        public static double percentileToOmit = 0.98;
        /// <summary>
        /// With scale at 1 and CheckRange returning its input, the property stores whatever it is
        /// given; its unit depends on which conversion later reads hue.
        /// </summary>
        public double Hue
        {
            get { return hue * scale; }
            set { hue = CheckRange((double)value / scale); }
        }

        public double Saturation
        {
            get { return saturation * scale; }
            set { saturation = CheckRange((double)value / scale); }
        }

        public double Luminosity
        {
            get { return luminosity * scale; }
            set { luminosity = CheckRange((double)value / scale); }
        }

        /// <summary>
        /// Returns the value unchanged, so no clamping happens on assignment.
        /// </summary>
        private double CheckRange(double value)
        {
            return value;
        }

        private const double scale = 1d;

        /// <summary>
        /// These defaults give a default-constructed color luminosity 1, which ToColor turns into
        /// white because chroma becomes 0 and m becomes 1.
        /// </summary>
        private double hue = 1.0;
        private double saturation = 1.0;
        private double luminosity = 1.0;
        /// <summary>
        /// Casts Global.CurrentEditingObject on each access. A null object comes back as null, and
        /// an object of another type makes the cast throw InvalidCastException.
        /// </summary>
        public static VPGASubDObject subd
        {
            get { return (VPGASubDObject)Global.CurrentEditingObject; }
        }

        public override string ToString()
        {
            return string.Format("H: {0:#0.##} S: {1:#0.##} L: {2:#0.##}", Hue, Saturation, Luminosity);
        }


        public HSLColor()
        {
        }

        /// <summary>
        /// Going through SetRGB stores hue as a 0 to 1 fraction.
        /// </summary>
        public HSLColor(Color color)
        {
            SetRGB(color.R, color.G, color.B);
        }

        public HSLColor(int red, int green, int blue)
        {
            SetRGB(red, green, blue);
        }

        /// <summary>
        /// Stores the values as given. ConvertValueToColorByRangeAndSign passes hue in degrees here
        /// and then calls ToColor, which expects degrees.
        /// </summary>
        public HSLColor(double hue, double saturation, double luminosity)
        {
            Hue = hue;
            Saturation = saturation;
            Luminosity = luminosity;
        }

        /// <summary>
        /// The plus and minus 1.797e+307 values mean unset; the curvature and distance routines
        /// compare against them exactly to decide whether to rebuild the range.
        /// </summary>
        public static double globalCurvatureMin = 1.7976931348623158e+307;
        public static double globalCurvatureMax = -1.7976931348623158e+307;

        public static double globalDistanceMin = 1.7976931348623158e+307;
        public static double globalDistanceMax = -1.7976931348623158e+307;

        public Color ToColor()
        {
            var b = this;
            var (hue, saturation, luminosity) = (b.hue, b.saturation, b.luminosity);
            // With hue 120, saturation 1 and luminosity 0.5, chroma is 1, hPrime is 2 and x is 0,
            // so the third branch gives (0, 255, 0).
            double chroma = (1 - Math.Abs(2 * luminosity - 1)) * saturation;

            double hPrime = hue / 60.0;

            // x is the second-largest RGB component, which rises and falls linearly across each
            // 60-degree sector.
            double x = chroma * (1 - Math.Abs(hPrime % 2 - 1));

            double r, g, b1;
            if (0 <= hPrime && hPrime < 1)
            {
                r = chroma;
                g = x;
                b1 = 0;
            }
            else if (1 <= hPrime && hPrime < 2)
            {
                r = x;
                g = chroma;
                b1 = 0;
            }
            else if (2 <= hPrime && hPrime < 3)
            {
                r = 0;
                g = chroma;
                b1 = x;
            }
            else if (3 <= hPrime && hPrime < 4)
            {
                r = 0;
                g = x;
                b1 = chroma;
            }
            else if (4 <= hPrime && hPrime < 5)
            {
                r = x;
                g = 0;
                b1 = chroma;
            }
            else if (5 <= hPrime && hPrime < 6)
            {
                r = chroma;
                g = 0;
                b1 = x;
            }
            else
            {
                // A hue outside [0, 360) such as 360 or a negative value gets no chroma share,
                // leaving only m, which is 0 for saturation 1 and luminosity 0.5.
                r = 0;
                g = 0;
                b1 = 0;
            }

            double m = luminosity - 0.5 * chroma;
            r += m;
            g += m;
            b1 += m;

            // The casts truncate, so 0.999 becomes 254 rather than 255.
            return Color.FromArgb((int)(r * 255), (int)(255 * g), (int)(255 * b1));
        }

        public string ToRGBString()
        {
            // Goes through the implicit operator, not ToColor, so hue is read as a 0 to 1 fraction
            // here.
            Color color = this;
            return string.Format("R: {0:#0.##} G: {1:#0.##} B: {2:#0.##}", color.R, color.G, color.B);
        }

        /// <summary>
        /// Luminosity 0 gives black and saturation 0 gives grey. Otherwise each channel is read
        /// from hue shifted by plus 1/3, 0 or minus 1/3; luminosity 0.5, saturation 1 and hue 0
        /// give temp2 1 and temp1 0, which makes pure red.
        /// </summary>
        public static implicit operator Color(HSLColor hslColor)
        {
            double r = 0;
            double g = 0;
            double b = 0;
            if (hslColor.luminosity != 0)
            {
                if (hslColor.saturation == 0)
                {
                    r = (g = (b = hslColor.luminosity));
                }
                else
                {
                    double temp2 = GetTemp2(hslColor);
                    double temp1 = 2.0 * hslColor.luminosity - temp2;

                    r = GetColorComponent(temp1, temp2, hslColor.hue + 1.0 / 3.0);
                    g = GetColorComponent(temp1, temp2, hslColor.hue);
                    b = GetColorComponent(temp1, temp2, hslColor.hue - 1.0 / 3.0);
                }
            }

            return Color.FromArgb((int)(255 * r), (int)(255 * g), (int)(255 * b));
        }

        /// <summary>
        /// Piecewise linear in the wrapped hue: it rises from temp1 to temp2 over the first sixth,
        /// holds at temp2 up to one half, falls back to temp1 by two thirds and stays there.
        /// </summary>
        private static double GetColorComponent(double temp1, double temp2, double temp3)
        {
            temp3 = MoveIntoRange(temp3);
            if (temp3 < 1.0 / 6.0)
                return temp1 + (temp2 - temp1) * 6.0 * temp3;
            else if (temp3 < 0.5)
                return temp2;
            else if (temp3 < 2.0 / 3.0)
                return temp1 + ((temp2 - temp1) * ((2.0 / 3.0) - temp3) * 6.0);
            else
                return temp1;
        }

        /// <summary>
        /// Wraps by a single period, which is enough for a 0 to 1 hue shifted by plus or minus 1/3.
        /// </summary>
        private static double MoveIntoRange(double temp3)
        {
            if (temp3 < 0.0)
                temp3 += 1.0;
            else if (temp3 > 1.0)
                temp3 -= 1.0;
            return temp3;
        }

        /// <summary>
        /// With luminosity 0.5 and saturation 1 either branch gives 1; below 0.5 the peak scales
        /// with luminosity.
        /// </summary>
        private static double GetTemp2(HSLColor hslColor)
        {
            double temp2;
            if (hslColor.luminosity < 0.5)
                temp2 = hslColor.luminosity * (1.0 + hslColor.saturation);
            else
                temp2 = hslColor.luminosity + hslColor.saturation - (hslColor.luminosity * hslColor.saturation);
            return temp2;
        }

        public static implicit operator HSLColor(Color color)
        {
            HSLColor hslColor = new HSLColor();
            // GetBrightness and GetSaturation already return values from 0 to 1, so only hue needs
            // rescaling.
            hslColor.hue = color.GetHue() / 360.0; // we store hue as 0-1 as opposed to 0-360 
            hslColor.luminosity = color.GetBrightness();
            hslColor.saturation = color.GetSaturation();
            return hslColor;
        }

        public void SetRGB(int red, int green, int blue)
        {
            // Round-trips through Color, so each component must lie between 0 and 255, as
            // Color.FromArgb rejects others.
            HSLColor hslColor = (HSLColor)Color.FromArgb(red, green, blue);
            this.hue = hslColor.hue;
            this.saturation = hslColor.saturation;
            this.luminosity = hslColor.luminosity;
        }
        
        //Convert Double Curvature to Color
        // Matches kMin (0) → (0,0,1), midpoint (0.5) → (0,1,0), kMax (1) → (1,0,0)
        // Smooth transitions; no banding
        public static IwVector3d CurvatureColor5(double k, double kMin, double kMax)
        {
            // Smoothstep has zero slope at 0 and 1, so adjacent segments meet without a visible
            // kink.
            static double Smooth(double z) => z * z * (3.0 - 2.0 * z); // smoothstep

            double mid = 0.5 * (kMin + kMax);
            double den = 0.5 * (kMax - kMin);
            // With kMin 0 and kMax 10, k = 7.5 gives v 0.5 and s 0.75, which is yellow. Equal
            // bounds give s 0.5, which is green, and values outside the bounds are clamped.
            double v = Math.Abs(den) > 1e-12 ? (k - mid) / den : 0.0; // -1..1
            double s = Math.Clamp(0.5 * (v + 1.0), 0.0, 1.0); // 0..1

            // Stops
            var b = (r: 0, g: 0, bl: 1);   // blue
            var c = (r: 0, g: 1, bl: 1);   // cyan
            var y = (r: 0, g: 1, bl: 0);   // green
            var o = (r: 1, g: 1, bl: 0);   // yellow
            var red = (r: 1, g: 0, bl: 0);   // red

            (double r, double g, double bl) interp((int r, int g, int bl) a, (int r, int g, int bl) b, double u)
            => (a.r + (b.r - a.r) * u, a.g + (b.g - a.g) * u, a.bl + (b.bl - a.bl) * u);
            
            // Each quarter of s covers one pair of stops, and its local parameter is rescaled to 0
            // to 1 before easing.
            if (s < 0.25)          // blue → cyan
            {
                var (r, g, bl) = interp(b, c, Smooth(s / 0.25));
                return new Point(r, g, bl);
            }

            else if (s < 0.5)      // cyan → green
            {
                var (r, g, bl) = interp(c, y, Smooth((s - 0.25) / 0.25));
                return new Point(r, g, bl);
            }
            else if (s < 0.75)     // green → yellow
            {
                var (r, g, bl) = interp(y, o, Smooth((s - 0.50) / 0.25));
                return new Point (r, g, bl);
            }
            else                    // yellow → red
            {
                var (r, g, bl) = interp(o, red, Smooth((s - 0.75) / 0.25));
                return new Point (r, g, bl);
            }         
        }

        // 0–4: blues
        // 5–9: cyans
        // 10–14: greens
        // 15–19: yellows
        // 20–24: reds
        private static readonly (float R, float G, float B)[] Ramp25 = new (float R, float G, float B)[]
        {
            // Blues (0–4)
            (0f, 0f, 0.25f), (0f, 0f, 0.40f), (0f, 0f, 0.55f), (0f, 0f, 0.70f), (0f, 0f, 0.85f),

            // Cyans (5–9)
            (0f, 0.25f, 0.25f), (0f, 0.40f, 0.40f), (0f, 0.55f, 0.55f), (0f, 0.70f, 0.70f), (0f, 0.85f, 0.85f),

            // Greens (10–14)
            (0f, 0.25f, 0f), (0f, 0.40f, 0f), (0f, 0.55f, 0f), (0f, 0.70f, 0f), (0f, 0.85f, 0f),

            // Yellows (15–19)
            (0.25f, 0.25f, 0f), (0.40f, 0.40f, 0f), (0.55f, 0.55f, 0f), (0.70f, 0.70f, 0f), (0.85f, 0.85f, 0f),

            // Reds (20–24)
            (0.25f, 0f, 0f), (0.40f, 0f, 0f), (0.55f, 0f, 0f), (0.70f, 0f, 0f), (0.85f, 0f, 0f),
        };

        /// <summary>
        /// Picks one of 25 fixed steps. With kMin 0 and kMax 10, k = 3 gives t 0.3 and index 7, the
        /// cyan (0, 0.55, 0.55); a zero-width range returns the middle green entry.
        /// </summary>
        public static (float R, float G, float B) CurvatureToRgb25(float k, float kMin, float kMax)
        {
            float range = kMax - kMin;
            if (Math.Abs(range) < 1e-12f)
                return Ramp25[12];

            float t = Math.Clamp((k - kMin) / range, 0f, 1f);
            int index = (int)MathF.Floor(t * Ramp25.Length);
            // t = 1 would give index 25, so it is pulled back to the last entry.
            if (index > Ramp25.Length - 1) index = Ramp25.Length - 1;
            var (r, g, b) = Ramp25[index];
            return (r, g, b);
        }

        /// <summary>
        /// Clamps the value to the boundaries and returns the 25-step ramp color as a vector whose
        /// components run from 0 to 0.85.
        /// </summary>
        public static IwVector3d ConvertValueToColorByMinMaxRange(double value, double dMinBoundary, double dMaxBoundary, bool bShowRedIfClosedToMinBoundary = true)
        {
            double dValue = value;
            if (dValue > dMaxBoundary)
            {
                dValue = dMaxBoundary;
            }
            if (dValue < dMinBoundary)
            {
                dValue = dMinBoundary;
            }

            var (R, G, B) = CurvatureToRgb25((float)dValue, (float)dMinBoundary, (float)dMaxBoundary);

            return new Point(R, G, B);
        }

        public static IwVector3d ConvertValueToColorByRangeAndSign(double value, double dMinBoundary, double dMaxBoundary, bool bShowRedIfClosedToMinBoundary = true)
        {
            double dValue = value;
            if (dValue > dMaxBoundary)
            {
                dValue = dMaxBoundary;
            }
            if (dValue < dMinBoundary)
            {
                dValue = dMinBoundary;
            }

            // The negative side maps the minimum to 0 and zero to 0.5, and the positive side maps
            // zero to 0.5 and the maximum to 1; this scale assumes a negative minimum and a
            // positive maximum.
            double dPercentage = 0.0;
            if (dValue < 0)
            {
                dPercentage = Math.Abs(dMinBoundary - dValue) / Math.Abs(dMinBoundary * 2.0);
            }
            else
            {
                dPercentage = 0.5 + (Math.Abs(dValue) / Math.Abs(dMaxBoundary * 2));
            }

            // After inversion the minimum gets hue 240 (blue), zero gets 120 (green) and the
            // maximum gets 0 (red); with bounds of minus 4 and 4, the value -2 gives 0.75 and hue
            // 180 (cyan).
            dPercentage = 1.0 - dPercentage;
            var vValue = new HSLColor((dPercentage * 240), 1.0, 0.5);

            Color c = vValue.ToColor();
            // ToColor gives components from 0 to 255, and unitizing turns (255, 255, 0) into about
            // (0.707, 0.707, 0), so the result carries direction rather than 0 to 1 intensity.
            var retValue = new IwVector3d(c.R, c.G, c.B);

            retValue.UnitizeIfNonZero();
            return retValue;
        }

        #region Vector Deviation Color
        /// <summary>
        /// Interpolation 0 returns c0 and 1 returns c1, so 0.25 gives 0.75·c0 + 0.25·c1.
        /// </summary>
        public static IwVector3d VectorLinearInterpolate(Point c0, Point c1, double interpolation)
        {
            var tVec = Point.Zero;
            tVec = (c1 * interpolation) + (c0 * (1 - interpolation));
            return tVec;
        }

        /// <summary>
        /// This function converts the distance to a color.
        /// Everything that is greater than or equal to outsideRed will be red. 
        /// Everything from outsideRed to outsideGreen will be shades from red to green, a dirty orange
        /// Everything that is joust slightly outside a distance of zero will be a bright jade and 
        /// everything bigger than insideGreen but smaller than or equal to insideBlue will be shades green to blue.
        /// Everything that is less than or equal to insideBlue will be blue.
        /// </summary>
        /// <param name="value"> The color will be computed based on the type and magnitude of deviance d using the following range
        ///  insideBlue --> deviance <--  insideGreen <--  ..(green)..  --> deviance --> outsideGreen --> deviance <--  outsideRed </param>/// 
        /// <param name="outsideRed">The outside red</param>
        /// <param name="outsideGreen">The outside green</param>
        /// <param name="insideGreen">The inside green</param>
        /// <param name="insideBlue">The inside blue</param>
        public static IwVector3d ConvertDeviationToColor(double value, double outsideRed, double outsideGreen, double insideGreen, double insideBlue)
        {
            // Expects insideBlue < insideGreen <= outsideGreen < outsideRed. The green band is
            // tested first, so it wins wherever the bands overlap.
            var jade = new IwVector3d(1, 1, 0);
            var red = new IwVector3d(1, 0, 0);
            var bright = new IwVector3d(0, 1, 1);
            var blue = new IwVector3d(0, 0, 1);

            //between outsideGreen and insideGreen is green.
            if (value <= outsideGreen && value >= insideGreen)
            {
                return new IwVector3d(0, 1, 0);//green
            }

            else if (value >= outsideRed)
            {
                return red;
            }
            else if (value <= insideBlue)
            {
                return blue;
            }
            else
            {
                if (value > outsideGreen)
                {
                    // t runs from 0 at outsideGreen to 1 at outsideRed, so outsideGreen 1,
                    // outsideRed 3 and value 2 give (1, 0.5, 0).
                    double t = (value - outsideGreen) / (outsideRed - outsideGreen);
                    return ((1.0 - t) * jade) + (t * red);
                }
                else
                {
                    // t runs from 0 at insideGreen to 1 at insideBlue, so insideGreen -1,
                    // insideBlue -3 and value -2 give (0, 0.5, 1).
                    double t = (value - insideGreen) / (insideBlue - insideGreen);
                    return ((1.0 - t) * bright) + (t * blue);
                }
            }
        }
        #endregion

    #region Curvature and Distance Range Window Calculations

    /// <summary>
    /// If users turn on the Colored rendering (default color) from VPGA Setup -> Preferences, our code should ignore all valve settings to curvature and distance ins Fairing, Unfairing modules
    /// </summary>
    public static bool useManualUserCurvatureMinMax = false;
    public static bool useManualUserDistanceMinMax = false;
    #endregion

    }

}
