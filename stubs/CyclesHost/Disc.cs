// Part of the render host stand-ins (stubs/CyclesHost, linked into stubs/KeyShotHost): the picture
// every stand-in renders instead of the scene, a lit disc (a sphere seen from the front) over a
// sky-to-ground gradient, at the requested size.
namespace RenderHostStandIn;

internal static class Disc
{
    /// <summary>The disc's diffuse and specular light (alpha is the disc's coverage) and the backdrop.</summary>
    internal static (Layer Diffuse, Layer Specular, Layer Background) Render(int width, int height)
    {
        Layer diffuse = new(width, height), specular = new(width, height), background = new(width, height);
        double radius = 0.38 * Math.Min(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double u = (x + 0.5 - width / 2.0) / radius, v = (y + 0.5 - height / 2.0) / radius;
                double coverage = Math.Clamp((1.0 - Math.Sqrt(u * u + v * v)) * radius, 0.0, 1.0);
                double skyFraction = 1.0 - (y + 0.5) / height;
                background.Set(x, y, 0.30 + 0.50 * skyFraction, 0.32 + 0.48 * skyFraction, 0.36 + 0.54 * skyFraction, 1.0);
                if (coverage <= 0.0)
                    continue;
                double z = Math.Sqrt(Math.Max(0.0, 1.0 - u * u - v * v));
                double lambert = Math.Clamp(-0.4 * u - 0.5 * v + 0.77 * z, 0.0, 1.0);
                double highlight = Math.Pow(Math.Clamp(-0.3 * u - 0.4 * v + 0.87 * z, 0.0, 1.0), 40.0);
                diffuse.Set(x, y, 0.70 * lambert * coverage, 0.22 * lambert * coverage, 0.10 * lambert * coverage, coverage);
                specular.Set(x, y, 0.9 * highlight * coverage, 0.9 * highlight * coverage, 0.9 * highlight * coverage, 0.0);
            }
        }
        return (diffuse, specular, background);
    }
}
