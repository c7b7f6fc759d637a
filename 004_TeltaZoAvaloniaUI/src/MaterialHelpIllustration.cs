/*
 * Draws a fixed-size strip of help illustrations for a material topic, one cell per example, each
 * showing a small shaded sphere with its caption below. The constructor builds one sphere image
 * per example with CreateSphere, which shades a 224×224 pixel buffer in software. The topic's
 * Visual string selects the colour, roughness, metal, coat, sheen, film, emission and transmission
 * parameters for that shading. Render lays the cells out side by side, and DrawExample places each
 * stored image, adding a checkerboard behind see-through topics. Most parameters come from the
 * example's position in the list, scaled to 0..1, and no randomness is involved, so a topic always
 * gives the same pictures.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using SkiaSharp;
using Color = Avalonia.Media.Color;
using FontStyle = Avalonia.Media.FontStyle;
using Matrix = Avalonia.Matrix;
using Rectangle = System.Drawing.Rectangle;

namespace Teltazo.AvaloniaUI;

/// <summary>Deterministic miniature shaded examples that demonstrate a help topic's visual effect.</summary>
public sealed partial class MaterialHelpIllustration : Control
{
    /// <summary>
    /// Shared palette for base materials, reflection tints and sheen; Gold is also added for the
    /// subsurface and scattering effects.
    /// </summary>
    private static readonly Color Blue = Color.FromRgb(57, 130, 202), Red = Color.FromRgb(193, 72, 48), Gold = Color.FromRgb(210, 150, 62);
    private readonly MaterialSettingHelp.Topic _topic;
    /// <summary>
    /// One image per entry of the topic's Examples, with the same indexes, so Render only draws and
    /// never shades again.
    /// </summary>
    private readonly IImage[] _spheres;
    /// <summary>
    /// Side of the square each sphere occupies on screen; CreateSphere shades at twice this size
    /// (224 pixels), so the image is scaled down when drawn.
    /// </summary>
    private const int Resolution = 112;

    public MaterialHelpIllustration(MaterialSettingHelp.Topic topic)
    {
        _topic = topic;
        Width = 420; Height = 164; ClipToBounds = true;
        // All shading happens here, once per example, and the images last as long as the control.
        _spheres = Enumerable.Range(0, topic.Examples.Length).Select(CreateSphere).ToArray();
        // The accessible name joins title and captions, e.g. a topic "T" with examples A and B
        // reads "T: A; B".
        AutomationProperties.SetName(this, topic.Title + ": " + string.Join("; ", topic.Examples));
    }

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        // The fixed 420 width is split evenly, e.g. three examples give 140-unit cells.
        double cell = Width / _topic.Examples.Length;
        for (int i = 0; i < _topic.Examples.Length; i++)
        {
            using (dc.PushTransform(Matrix.CreateTranslation(i * cell, 0)))
            {
                // Rounded panel inset 3 on each side and 124 tall, leaving space for the caption
                // drawn at y=130 inside the 164 height.
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(238, 241, 245)), null,
                    new Rect(3, 0, cell - 6, 124), 5, 5);
                // Centres the 112 square in the cell, e.g. (140 - 112) / 2 = 14, and 6 below the
                // panel top.
                using (dc.PushTransform(Matrix.CreateTranslation((cell - Resolution) / 2, 6)))
                    DrawExample(dc, i);
                var caption = new FormattedText(_topic.Examples[i], System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11.5, Brushes.Black) { MaxTextWidth = cell - 8, TextAlignment = TextAlignment.Center };
                dc.DrawText(caption, new Point(4, 130));
            }
        }
    }

    /// <summary>
    /// Draws one example into a Resolution-sized square: a checkerboard behind examples that show
    /// see-through surfaces (transmission and opacity), then the cached sphere, faded by the
    /// example's opacity for the opacity topic.
    /// </summary>
    private void DrawExample(DrawingContext dc, int index)
    {
        // Normalised position: with three examples, indices 0, 1, 2 give 0, 0.5 and 1; a single
        // example counts as 1.
        double v = _topic.Examples.Length > 1 ? index / (double)(_topic.Examples.Length - 1) : 1.0;
        // The Preset topic's third example is its transmissive one, the same case CreateSphere
        // treats as transmitted.
        bool seeThrough = _topic.Visual is "Transmission" or "TransmissionRoughness" or "MultipleScattering" or "Opacity"
            || _topic.Visual == "Preset" && index == 2;
        if (seeThrough)
            Checker(dc);
        // Only the Opacity topic fades the image, so its first example is invisible and its last
        // fully opaque.
        using (dc.PushOpacity(_topic.Visual == "Opacity" ? v : 1.0))
            dc.DrawImage(_spheres[index], new Rect(0, 0, Resolution, Resolution));
    }

    private IImage CreateSphere(int index)
    {
        const int size = 224;
        var pixels = new byte[size * size * 4];
        // Position of the example along the topic's range, 0 for the first and 1 for the last.
        double v = index / (double)(_topic.Examples.Length - 1);
        Color material = _topic.Visual switch
        {
            "Color" => index == 0 ? Blue : index == 1 ? Red : Color.FromRgb(245, 245, 245),
            "SubsurfaceColor" => index == 0 ? Gold : index == 1 ? Color.FromRgb(245, 245, 245) : Blue,
            "AmbientColor" => index == 2 ? Color.FromRgb(245, 245, 245) : Blue,
            "Metallic" or "MetalCoverage" or "MetalRoughness" or "Preset" => Gold,
            _ => Blue
        };
        // Some topics use three fixed roughness steps; TransmissionRoughness ramps 0.05 to 0.9,
        // Exponent falls from 1 to 0.05, and all others use 0.3.
        double roughness = _topic.Visual is "Roughness" or "CoatRoughness" ? (index == 0 ? .05 : index == 1 ? .4 : 1) :
            _topic.Visual == "MetalRoughness" ? (index == 0 ? 0.03 : index == 1 ? .3 : .9) :
            _topic.Visual == "TransmissionRoughness" ? 0.05 + 0.85 * v :
            _topic.Visual == "Exponent" ? 1.0 - 0.95 * v : 0.3;
        double metallic = _topic.Visual is "Metallic" or "MetalCoverage" ? v :
            _topic.Visual == "MetalRoughness" || _topic.Visual == "Preset" && index == 1 ? 1 : 0;
        double specular = _topic.Visual == "Specular" ? v : 1, rotation = _topic.Visual == "Rotation" ? v * Math.PI / 2 : 0;
        // The squash divides the x term and multiplies the y term of the highlight, stretching it;
        // Anisotropy ramps it from 1 (round) to 6, and Rotation keeps 6 while turning it by up to
        // a quarter turn.
        double anisotropySquash = _topic.Visual == "Anisotropy" ? 1 + 5 * v : _topic.Visual == "Rotation" ? 6 : 1;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Maps each pixel centre into the 112-unit space, e.g. pixel 0 becomes 0.25.
            double px = (x + .5) * Resolution / size, py = (y + .5) * Resolution / size;
            // The sphere is centred at 56 with radius 47; pixels outside the unit disc are skipped
            // and stay at zero, so they are fully transparent.
            double u = (px - 56) / 47, w = (py - 56) / 47, radial = u * u + w * w;
            if (radial > 1) continue;
            // z is the depth of the surface normal, 1 at the centre and 0 at the rim; the Normal
            // topic adds a ripple scaled by v.
            double z = Math.Sqrt(1 - u * u - w * w), normalWave = _topic.Visual == "Normal" ? v * .22 * Math.Sin(u * 36) * Math.Cos(w * 36) : 0;
            // Diffuse term for a light from the upper left and front; w grows downward, so
            // negative w faces the light.
            double diffuse = Math.Clamp(-.35 * u - .5 * w + .78 * z + normalWave, 0, 1);
            double ambient = _topic.Visual == "Ambient" ? .02 + .32 * v : _topic.Visual == "AmbientColor" ? .06 + .38 * v : .12;
            // Metals keep only 12% of this diffuse light.
            double lighting = Math.Min(1, ambient + diffuse * .75) * (1 - metallic * .88);
            // Moves the highlight centre to about (-0.24, -0.34) on the disc, toward the light.
            double rx = u + .24 + normalWave * .5, ry = w + .34 - normalWave * .5;
            double rotX = rx * Math.Cos(rotation) - ry * Math.Sin(rotation), rotY = rx * Math.Sin(rotation) + ry * Math.Cos(rotation);
            // Highlight width: roughness 0 gives 0.012 (tight), roughness 1 gives 0.282 (broad).
            double exponent = .012 + roughness * roughness * .27;
            // Gaussian highlight, dimmed by up to 65% as roughness rises and scaled by the
            // Specular topic's v.
            double spec = Math.Exp(-((rotX * rotX / anisotropySquash) + (rotY * rotY * anisotropySquash)) / exponent) * (1 - roughness * .65) * specular;
            // The coat topics replace the highlight with a broad lobe plus a sharp one; Coat
            // scales the sharp lobe by v.
            if (_topic.Visual == "Coat") spec = .23 * Math.Exp(-((rx * rx + ry * ry) / .2)) + v * Math.Exp(-((rx * rx + ry * ry) / .012));
            if (_topic.Visual == "CoatColor") spec = .18 * Math.Exp(-((rx * rx + ry * ry) / .18)) + Math.Exp(-((rx * rx + ry * ry) / .012));
            if (_topic.Visual == "CoatRoughness") lighting = .12 + diffuse * .65;
            Color reflected = _topic.Visual == "SpecularColor" ? (index == 0 ? Colors.White : index == 1 ? Red : Blue) :
                _topic.Visual == "SpecularTint" ? Mix(Colors.White, material, v) :
                _topic.Visual == "CoatColor" ? (index == 0 ? Colors.White : index == 1 ? Gold : Blue) : Colors.White;
            // This colour multiplies the specular term in the channel loop; for metals it shifts
            // from white toward the material colour.
            Color diffuseColor = reflected;
            if (metallic > 0) diffuseColor = Mix(Colors.White, material, metallic);
            // Base colour, multiplied by lighting, metal reflection and emission below.
            Color reflectColor = material;
            if (_topic.Visual == "DiffuseSaturation")
            {
                // Luma with Rec. 709 weights; saturation 0 gives grey, 1.7 pushes channels past
                // the original, clamped to 0..255.
                byte luma = (byte)(.2126 * material.R + .7152 * material.G + .0722 * material.B);
                double saturation = index == 0 ? 0.0 : index == 1 ? 1.0 : 1.7;
                reflectColor = Color.FromRgb((byte)Math.Clamp(luma + (material.R - luma) * saturation, 0, 255),
                    (byte)Math.Clamp(luma + (material.G - luma) * saturation, 0, 255),
                    (byte)Math.Clamp(luma + (material.B - luma) * saturation, 0, 255));
            }
            if (_topic.Visual is "Iridescence" or "FilmIOR" or "FilmThickness")
            {
                double phase = _topic.Visual == "FilmThickness" ? (100 + v * 600) * .014 :
                    _topic.Visual == "FilmIOR" ? (1.1 + v * .7) * 5 : 4;
                // The (1 - z) * 6 term shifts the film colour toward the rim; Iridescence blends
                // it in by v, the other film topics fully.
                reflectColor = Mix(material, FilmColor(phase + (1 - z) * 6), _topic.Visual == "Iridescence" ? v : 1);
            }
            double sheen = _topic.Visual is "Sheen" or "SheenRoughness" ? Math.Pow(1 - z, _topic.Visual == "SheenRoughness" ? 6 - v * 5 : 2) * (_topic.Visual == "Sheen" && index == 0 ? 0 : .8) : 0;
            if (_topic.Visual is "SheenFactor" or "SheenTint") sheen = Math.Pow(1 - z, 2) * (_topic.Visual == "SheenFactor" ? v : .85);
            // Unlit's second and Illumination's first example show flat full light with no
            // highlight.
            if (_topic.Visual == "Unlit" && index == 1 || _topic.Visual == "Illumination" && index == 0) { lighting = 1; spec = 0; }
            if (_topic.Visual == "Illumination" && index == 1) spec = 0;
            double emission = _topic.Visual == "Emission" ? v * 1.5 : _topic.Visual == "EmissionColor" && index > 0 ? 1 : 0;
            if (_topic.Visual == "EmissionColor") reflectColor = index == 0 ? Color.FromRgb(0, 0, 0) : index == 1 ? Red : Blue;
            bool transmitted = _topic.Visual is "Transmission" or "TransmissionRoughness" or "MultipleScattering" || (_topic.Visual == "Preset" && index == 2);
            double transmission = _topic.Visual == "Transmission" ? v : transmitted ? 1 : 0;
            // c runs over B, G, R in Bgra32 byte order, which Channel follows.
            for (int c = 0; c < 3; c++)
            {
                double a = Channel(reflectColor, c), b = Channel(diffuseColor, c);
                // Metal reflection brightens downward: (w + 0.2) * 8 reaches 1 at w = -0.075, just
                // above the centre.
                double reflect = metallic * a * (.15 + .6 * Math.Clamp((w + .2) * 8, 0, 1));
                double color = a * lighting + b * spec + reflect + emission * a;
                if (sheen > 0)
                {
                    Color sheenColor = _topic.Visual == "SheenTint" ? Mix(Colors.White, material, v) :
                        _topic.Visual == "Sheen" && index == 2 ? Blue : Colors.White;
                    color += sheen * Channel(sheenColor, c);
                }
                if (_topic.Visual == "SubsurfaceFactor") color += v * Math.Pow(1 - z, 1.7) * Channel(Gold, c) * .8;
                if (_topic.Visual == "SubsurfaceColor") color += Math.Pow(1 - z, 1.7) * Channel(material, c) * .75;
                if (transmitted)
                {
                    // Refracted-looking checker: the same 14-unit squares as Checker, bent by u
                    // and w, with light 0.94 and dark 0.59.
                    double internalBase = ((int)((px + u * 12) / 14) + (int)((py + w * 12) / 14)) % 2 == 0 ? .94 : .59;
                    // Rougher examples blur toward 0.765, the mean of 0.94 and 0.59.
                    if (_topic.Visual == "TransmissionRoughness") internalBase = internalBase * (1 - v) + .765 * v;
                    color = color * (1 - transmission) + transmission * (internalBase * (.88 + .10 * a) + spec * .65);
                    // Darkens the rim to 72% of its value.
                    color *= .72 + .28 * z;
                    if (_topic.Visual == "MultipleScattering" && index == 1) color = color * .72 + .28 * Channel(Gold, c);
                }
                if (_topic.Visual == "ThinFilmExtinction")
                {
                    // Film thickness steps 0, 0.5 and 2 weaken the base colour and the film tint
                    // together as they rise.
                    Color filmed = FilmColor(4 + (1 - z) * 6); double thickness = index == 0 ? 0 : index == 1 ? .5 : 2;
                    color = color * Math.Exp(-.28 * thickness) + Channel(filmed, c) * (1 - Math.Exp(-1.4 / (1 + thickness))) * .5;
                }
                int offset = (y * size + x) * 4;
                // Channel values are clamped to 0..1 before scaling to bytes; every covered pixel
                // gets full alpha.
                pixels[offset + c] = (byte)(255 * Math.Clamp(color, 0, 1));
                pixels[offset + 3] = 255;
            }
        }
        // 96 DPI, with a stride of size * 4 bytes per row.
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormat.Bgra32, null, pixels, size * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Index 0 reads blue, so the loop writes bytes in B, G, R order.
    /// </summary>
    private static double Channel(Color color, int channel) => (channel == 0 ? color.B : channel == 1 ? color.G : color.R) / 255d;
    /// <summary>
    /// Linear blend per channel, truncated to bytes: t = 0 gives a, t = 1 gives b.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb((byte)(a.R * (1 - t) + b.R * t), (byte)(a.G * (1 - t) + b.G * t), (byte)(a.B * (1 - t) + b.B * t));
    /// <summary>
    /// Three sines a third of a turn apart make rainbow bands; each channel stays within 45..245.
    /// </summary>
    private static Color FilmColor(double phase) => Color.FromRgb((byte)(145 + 100 * Math.Sin(phase)), (byte)(145 + 100 * Math.Sin(phase + 2.1)), (byte)(145 + 100 * Math.Sin(phase + 4.2)));
    /// <summary>
    /// Radial gradient from inner at the centre to outer at the edge.
    /// </summary>
    private static RadialGradientBrush Gradient(Color outer, Color inner) => new() { GradientStops = new GradientStops { new GradientStop(inner, 0), new GradientStop(outer, 1) } };
    private static void Line(DrawingContext dc, IBrush brush, double width, Point a, Point b) => dc.DrawLine(new Pen(brush, width, lineJoin: PenLineJoin.Miter), a, b);
    /// <summary>
    /// An 8×8 grid of 14-unit squares covers exactly the 112 square.
    /// </summary>
    private static void Checker(DrawingContext dc)
    {
        for (int row = 0; row < 8; row++)
        for (int col = 0; col < 8; col++)
            dc.DrawRectangle((col + row) % 2 == 0 ? Brushes.White : Brushes.LightGray, null, new Rect(col * 14, row * 14, 14, 14));
    }
    /// <summary>
    /// Builds one closed, filled figure through the points in order; points must contain at least
    /// one element.
    /// </summary>
    private static StreamGeometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        context.BeginFigure(points[0], true);
        foreach (Point point in points.Skip(1)) context.LineTo(point);
        context.EndFigure(true);
        return geometry;
    }
}
