/*
 * Renders line overlays by first rasterizing every qualifying surface triangle into a per-pixel
 * depth buffer, then stamping edge segments as antialiased round strokes that are kept or dropped
 * by comparing their depth against that buffer. Save drives this: surfaces must be drawn before
 * any layer is saved, because the depth buffer persists across layers while the pixel buffer is
 * cleared for each one. Layers are written as image files in a directory, and CompositePreview
 * later blends each existing layer onto the rendered image using the alpha over operator in linear
 * light.
 */
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;
using System.Numerics;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Rasterizes curve geometry into depth-tested RGBA layers and composites them with rendered pixels.</summary>
public static class RenderHiddenEdgeOverlay
{
    public const string FileName = "HiddenEdges.png";
    public const string VisibleEdgesFileName = "VisibleEdges.png"; public const string SilhouettesFileName = "Silhouettes.png"; public const string CrossHatchFileName = "CrossHatch.png";
    /// <summary>
    /// Returns null rather than a path when the layer file does not exist, so callers can tell
    /// missing layers apart.
    /// </summary>
    public static string? LayerPath(string directory, string name) { string path = Path.Combine(directory, name); return File.Exists(path) ? path : null; }
    public static void CompositePreview(string imagePath, string? overlayPath)
    {
        // Layer files are looked up in the overlay's folder, not the image's, and this order puts
        // the hidden-edge layer on top; each CompositeOne rereads the image from disk, so every
        // pass builds on the previous pass's saved result.
        if (string.IsNullOrEmpty(overlayPath)) return; string? folder = Path.GetDirectoryName(overlayPath);
        foreach (string name in new[] { VisibleEdgesFileName, SilhouettesFileName, CrossHatchFileName, FileName }) CompositeOne(imagePath, Path.Combine(folder!, name));
    }
    private static void CompositeOne(string imagePath, string? overlayPath)
    {
        // Missing layers are skipped silently, which is the normal case when separate layers or
        // hidden edges were turned off.
        if (string.IsNullOrEmpty(overlayPath) || !File.Exists(overlayPath)) return;
        PortableBitmap image = Read(imagePath), overlay = Read(overlayPath);
        if (image.PixelWidth != overlay.PixelWidth || image.PixelHeight != overlay.PixelHeight)
            throw new InvalidDataException("The hidden-edge overlay does not match the render dimensions.");
        // Both buffers hold four bytes per pixel with no row padding.
        int stride = image.PixelWidth * 4; byte[] source = new byte[stride * image.PixelHeight], edges = new byte[source.Length];
        image.CopyPixels(source, stride, 0); overlay.CopyPixels(edges, stride, 0);
        // sRGB decode and encode curves, so blending happens on linear intensities rather than on
        // gamma-encoded bytes.
        static double Linear(double x) => x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        static byte Srgb(double x) => (byte)Math.Round(Math.Clamp(x <= 0.0031308 ? x * 12.92 : 1.055 * Math.Pow(x, 1 / 2.4) - 0.055, 0, 1) * 255);
        for (int i = 0; i < source.Length; i += 4)
        {
            double sourceAlpha = edges[i + 3] / 255.0;
            // Fully transparent overlay pixels leave the render untouched; skipping them also
            // keeps the combined alpha above zero for the division below.
            if (sourceAlpha == 0) continue;
            double destinationAlpha = source[i + 3] / 255.0;
            // Porter-Duff over: an overlay alpha of 0.5 on an opaque pixel gives 0.5 + 1 * 0.5 =
            // 1, and each channel becomes half the linear overlay colour plus half the linear
            // render colour.
            double alpha = sourceAlpha + destinationAlpha * (1 - sourceAlpha);
            for (int channel = 0; channel < 3; channel++) source[i + channel] = Srgb((Linear(edges[i + channel] / 255.0) * sourceAlpha + Linear(source[i + channel] / 255.0) * destinationAlpha * (1 - sourceAlpha)) / alpha);
            source[i + 3] = (byte)Math.Round(alpha * 255);
        }
        PortableBitmap.Save(imagePath, image.PixelWidth, image.PixelHeight, source);
    }
    public static string? Save(BlenderRenderSettings settings, string directory)
    {
        RenderPrimitiveOptions options = settings.PrimitiveOptions;
        // An empty string signals that nothing was rendered; CompositePreview treats it the same
        // as null.
        if (!settings.RenderLinesAsTubes || options.EdgeOpacity <= 0 || (!options.SeparateEdgeLayers && options.HiddenEdgeMode == RenderHiddenEdgeMode.Off)) return "";
        RenderPrimitiveCamera camera = RenderPrimitiveCamera.Capture(settings);
        Raster raster = new(camera);
        List<AbsGeometricObject> objects = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false).ToList();
        // kind -1 accepts every curve class, 0 plain edges, 1 silhouettes and 2 cross-hatch;
        // hiddenOnly selects whether fragments behind surfaces or those in front of them are
        // drawn.
        string? SaveLayer(string fileName, int kind = -1, bool hiddenOnly = true)
        {
            // Only colour is reset here; the depth buffer filled by the surface pass must survive
            // between layers.
            Array.Clear(raster.Pixels);
            foreach (AbsGeometricObject item in objects)
            {
                if (!item.IsNodeVisible || item.GraphicCache.DisplayType == GraphicsCacheDisplayType.MeshOnly) continue;
                RenderPrimitiveContext context = RenderPrimitiveContext.Capture(item, settings);
                foreach (AbsGraphicsCacheMesh cache in item.GraphicCache.MeshCaches)
                {
                    if (!RenderGeometryVisibility.ShouldExportCurveCache(cache, item.HideEdges, item.GraphicCache.DisplayType)) continue;
                    ScreenSpaceEdgeGCM screen = (ScreenSpaceEdgeGCM)cache; bool hatch = screen.CacheType == GraphicsCacheObjType.CrossHatch, vector = RenderLineTubes.IsSketchCurveType(screen.CacheType);
                    int layer = hatch ? 2 : screen.IsSilhouetteCurve ? 1 : 0;
                    if (kind >= 0 && layer != kind) continue;
                    var vertices = screen.Mesh?.VBMesh?.Vertices; if (vertices is null) continue;
                    IwColor baseColor = settings.LineAppearance.ResolveColor(screen.BaseColor); RenderTopologyMaterialSource? materials = RenderTopologyMaterialSource.ForEdges(screen); uint[]? attributes = screen.GetAttributes();
                    // Vertices form independent segments in pairs; a trailing unpaired vertex is
                    // ignored.
                    for (int pair = 0; pair + 1 < vertices.Size; pair += 2)
                    {
                        Vector3 worldA = RenderPrimitiveContext.World(vertices[pair], screen.Mesh!.ObjectToWorldTransform), worldB = RenderPrimitiveContext.World(vertices[pair + 1], screen.Mesh.ObjectToWorldTransform);
                        if (!RenderPrimitiveContext.Finite(worldA) || !RenderPrimitiveContext.Finite(worldB)) continue;
                        // Attributes are indexed per segment, and a segment with no entry falls
                        // back to 0.
                        uint rebased = attributes is not null && pair / 2 < attributes.Length ? attributes[pair / 2] : 0;
                        if (!context.AcceptEdge(worldA, worldB, rebased, hatch, vector)) continue;
                        if (!camera.Clip(ref worldA, ref worldB)) continue;
                        // Silhouettes are drawn at twice the tube radius.
                        float radiusMultiplier = screen.IsSilhouetteCurve ? 2.0f : 1.0f; uint topologyColor = materials?.ViewportColor(pair / 2, true) ?? 0;
                        // A topology colour of 0 means none, so the resolved base colour is used;
                        // otherwise the low three bytes are unpacked, low byte first, after a
                        // fixed 255.
                        IwColor color = topologyColor == 0 ? baseColor : new(255, (byte)(topologyColor & 255), (byte)((topologyColor >> 8) & 255), (byte)((topologyColor >> 16) & 255));
                        // Only the hidden-edge layer in TransparentOverlay mode is further scaled
                        // by HiddenEdgeOpacity; the separate visible-edge layers use full edge
                        // opacity.
                        raster.Edge(worldA, worldB, radiusMultiplier * context.EdgeRadius(worldA, settings.LineTubeRadius, hatch), radiusMultiplier * context.EdgeRadius(worldB, settings.LineTubeRadius, hatch),
                        color, item.EffectiveOpacity * options.EdgeOpacity * (hiddenOnly && options.HiddenEdgeMode == RenderHiddenEdgeMode.TransparentOverlay ? options.HiddenEdgeOpacity : 1.0), hiddenOnly);
                    }
                }
            }
            string path = Path.Combine(directory, fileName); PortableBitmap.Save(path, camera.Width, camera.Height, raster.Pixels); return path;
        }
        foreach (AbsGeometricObject item in objects)
        {
            // The depth buffer excludes hidden faces and curve-only objects, so edges behind them
            // are not treated as hidden.
            if (!item.IsNodeVisible || item.HideFaces || item.GraphicCache.DisplayType == GraphicsCacheDisplayType.CurveOnly) continue;
            foreach (RenderSurfaceTriangle triangle in RenderSurfaceTriangle.Capture(item.GraphicCache.MeshCaches)) raster.Surface(triangle);
        }
        if (options.SeparateEdgeLayers) { SaveLayer(VisibleEdgesFileName, 0, false); SaveLayer(SilhouettesFileName, 1, false); SaveLayer(CrossHatchFileName, 2, false); }
        // When hidden mode is Off, the returned path names a file this call did not write;
        // LayerPath and CompositeOne check whether a file exists before using it.
        return options.HiddenEdgeMode != RenderHiddenEdgeMode.Off ? SaveLayer(FileName) : Path.Combine(directory, FileName);
    }
    internal static PortableBitmap Read(string path) => PortableBitmap.Read(path);
    /// <summary>
    /// Holds a float depth per pixel, initialised to positive infinity so pixels with no surface
    /// never hide an edge, and a four-byte-per-pixel colour buffer with straight alpha.
    /// </summary>
    internal sealed class Raster
    {
        private readonly float[] depth;
        private readonly RenderPrimitiveCamera camera;
        internal byte[] Pixels { get; }
        internal Raster(RenderPrimitiveCamera camera)
        {
            this.camera = camera;
            long count = (long)camera.Width * camera.Height;
            // The 64-million cap keeps the pixel byte count, four bytes per pixel, within int
            // range.
            if (count < 1 || count > 64_000_000) throw new InvalidOperationException("Hidden-edge overlays support up to 64 million output pixels.");
            depth = new float[(int)count]; Array.Fill(depth, float.PositiveInfinity);
            Pixels = new byte[checked((int)count * 4)];
        }
        internal void Surface(RenderSurfaceTriangle triangle)
        {
            List<Vector3> points = [triangle.A, triangle.B, triangle.C];
            // In perspective, the triangle is first clipped against a plane just in front of the
            // camera, so no vertex is projected from behind or at the eye.
            if (camera.Perspective)
            {
                List<Vector3> inside = [];
                const float near = 0.00001f;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = points[i], b = points[(i + 1) % 3];
                    float depthA = camera.Depth(a), depthB = camera.Depth(b);
                    if (depthA >= near) inside.Add(a);
                    // Where an edge crosses the near plane, the crossing point is inserted: one
                    // vertex behind yields four points and two fan triangles, while all three
                    // behind yields none.
                    if ((depthA >= near) != (depthB >= near)) inside.Add(Vector3.Lerp(a, b, (near - depthA) / (depthB - depthA)));
                }
                points = inside;
            }
            for (int i = 1; i + 1 < points.Count; i++) Triangle(camera.Project(points[0]), camera.Project(points[i]), camera.Project(points[i + 1]));
        }
        private static float Cross(Vector3 a, Vector3 b, Vector3 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        private void Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // Degenerate or non-finite projected triangles are skipped; dividing the edge
            // functions by the signed area makes the weights positive inside the triangle for
            // either winding.
            float area = Cross(a, b, c); if (!float.IsFinite(area) || Math.Abs(area) < 1e-10f) return;
            int minX = (int)Math.Clamp(Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))), 0, camera.Width - 1), maxX = (int)Math.Clamp(Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))), 0, camera.Width - 1);
            int minY = (int)Math.Clamp(Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))), 0, camera.Height - 1), maxY = (int)Math.Clamp(Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))), 0, camera.Height - 1);
            for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
                {
                    // ba, ca and ab are the barycentric weights of a, b and c at the pixel centre.
                    Vector3 p = new(x + 0.5f, y + 0.5f, 0); float ba = Cross(b, c, p) / area, ca = Cross(c, a, p) / area, ab = 1 - ba - ca;
                    if (ba < 0 || ca < 0 || ab < 0) continue;
                    // Perspective depth is the reciprocal of the interpolated reciprocals, since
                    // 1/z rather than z varies linearly in screen space; the buffer keeps the
                    // nearest surface.
                    float value = camera.Perspective ? 1 / (ba / a.Z + ca / b.Z + ab / c.Z) : ba * a.Z + ca * b.Z + ab * c.Z;
                    int index = y * camera.Width + x; depth[index] = Math.Min(depth[index], value);
                }
        }
        internal void Edge(Vector3 worldA, Vector3 worldB, float radiusA, float radiusB, IwColor color, double opacity, bool hiddenOnly = true)
        {
            Vector3 a = camera.Project(worldA), b = camera.Project(worldB);
            // Converts the world radius to a pixel radius: radius 0.01, width 1000, depth 5 and
            // tangent 0.5 give 0.01 * 1000 / (2 * 5 * 0.5) = 2 pixels.
            float radiusScaleA = (float)(radiusA * camera.Width / (2 * (camera.Perspective ? a.Z * camera.TanHalfAngle : camera.HalfWidth)));
            float radiusScaleB = (float)(radiusB * camera.Width / (2 * (camera.Perspective ? b.Z * camera.TanHalfAngle : camera.HalfWidth)));
            if (!RenderPrimitiveContext.Finite(a) || !RenderPrimitiveContext.Finite(b) || !float.IsFinite(radiusScaleA + radiusScaleB)) return;
            float margin = Math.Max(radiusScaleA, radiusScaleB) + 1;
            // Liang-Barsky clipping narrows the parameter range [low, high] to the screen
            // rectangle widened by the stroke margin; a segment parallel to a boundary survives
            // only if it lies inside it.
            float low = 0, high = 1; bool Clip(float numerator, float denominator) { if (Math.Abs(numerator) < 1e-12f) return denominator >= 0; float ratio = denominator / numerator; if (numerator < 0) low = Math.Max(low, ratio); else high = Math.Min(high, ratio); return low <= high; }
            Vector3 delta = b - a;
            if (!Clip(-delta.X, a.X + margin) || !Clip(delta.X, camera.Width + margin - a.X) || !Clip(-delta.Y, a.Y + margin) || !Clip(delta.Y, camera.Height + margin - a.Y)) return;
            float curvePixels = new Vector2(delta.X, delta.Y).Length();
            // Stamps are spaced no further apart than the smaller pixel radius, with a minimum of
            // one pixel: 100 visible pixels at radius 2 give 50 steps and 51 stamps.
            int steps = Math.Max(1, (int)Math.Ceiling((high - low) * curvePixels / Math.Max(1, Math.Min(radiusScaleA, radiusScaleB))));
            for (int step = 0; step <= steps; step++)
            {
                float t = low + (high - low) * step / steps; Vector3 center = Vector3.Lerp(a, b, t); float radiusScale = radiusScaleA + (radiusScaleB - radiusScaleA) * t;
                int minX = (int)Math.Clamp(Math.Floor(center.X - radiusScale - 1), 0, camera.Width - 1), maxX = (int)Math.Clamp(Math.Ceiling(center.X + radiusScale + 1), 0, camera.Width - 1);
                int minY = (int)Math.Clamp(Math.Floor(center.Y - radiusScale - 1), 0, camera.Height - 1), maxY = (int)Math.Clamp(Math.Ceiling(center.Y + radiusScale + 1), 0, camera.Height - 1);
                for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
                    {
                        // Coverage is measured to the whole projected segment, not to this stamp,
                        // so overlapping stamps give identical values and the max-alpha write
                        // below makes repeats harmless.
                        float s = curvePixels > 1e-8f ? Math.Clamp(((x + 0.5f - a.X) * delta.X + (y + 0.5f - a.Y) * delta.Y) / (curvePixels * curvePixels), 0, 1) : 0;
                        float dx = x + 0.5f - a.X - s * delta.X, dy = y + 0.5f - a.Y - s * delta.Y;
                        // Adding 0.5 gives a one-pixel antialiased rim: a pixel centre exactly at
                        // the radius gets coverage 0.5.
                        float coverage = Math.Clamp(radiusScaleA + (radiusScaleB - radiusScaleA) * s + 0.5f - MathF.Sqrt(dx * dx + dy * dy), 0, 1); if (coverage <= 0) continue;
                        float pathDepth = camera.Perspective ? 1 / ((1 - s) / a.Z + s / b.Z) : a.Z + s * delta.Z; float pathRadius = radiusA + (radiusB - radiusA) * s;
                        int index = y * camera.Width + x;
                        // The tolerance is the larger of the world tube radius and 1e-5 of the
                        // depth, so edges lying on a surface are not counted as hidden by it.
                        bool hidden = pathDepth > depth[index] + Math.Max(pathRadius, Math.Abs(pathDepth) * 1e-5f);
                        if (hidden != hiddenOnly) continue;
                        byte alpha = (byte)Math.Round(255 * opacity * coverage);
                        // Overlapping strokes keep the most opaque fragment, colour included;
                        // bytes are written in B, G, R, A order.
                        if (alpha > Pixels[index * 4 + 3]) { Pixels[index * 4] = color.B; Pixels[index * 4 + 1] = color.G; Pixels[index * 4 + 2] = color.R; Pixels[index * 4 + 3] = alpha; }
                    }
            }
        }
    }
}
