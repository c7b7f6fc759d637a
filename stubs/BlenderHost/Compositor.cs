// Part of the render host stand-ins (stubs/BlenderHost, linked into the LuxCore controller stand-in): the
// post-process step of a cached render. It reads the manifest's layers and the request's settings and
// writes the display image, its statistics (".json": 256-bin luminance histogram, clipping
// percentages and the log-average luminance), the clipping view and the optional scene-linear
// export, as the host's own compositor does. Only the settings listed at the top of Program.cs
// are applied; the others pass through.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenderHostStandIn;

internal static class Compositor
{
    /// <summary>
    /// request: ManifestPath, Settings, ImageFilePath, and optionally ExportPath and
    /// ExportBackgroundPath.
    /// </summary>
    internal static void PostProcess(JsonObject request)
    {
        JsonObject manifest = JsonNode.Parse(File.ReadAllText(request["ManifestPath"]!.GetValue<string>()))!.AsObject();
        int version = manifest["Version"]?.GetValue<int>() ?? 0;
        if (version is not (1 or 2))
            throw new InvalidOperationException("This render does not contain a supported post-process cache. Render again.");
        JsonObject settings = request["Settings"]?.AsObject() ?? new JsonObject();
        Compose(manifest, settings,
            request["ImageFilePath"]!.GetValue<string>(),
            request["ExportPath"]?.GetValue<string>(),
            request["ExportBackgroundPath"]?.GetValue<string>());
    }

    internal static void Compose(JsonObject manifest, JsonObject settings, string imagePath, string? exportPath, string? exportBackgroundPath)
    {
        int width = manifest["Width"]!.GetValue<int>();
        int height = manifest["Height"]!.GetValue<int>();
        bool flattened = manifest["FlattenedImage"]?.GetValue<bool>() ?? false;
        string? Path_(string key) => manifest[key]?.GetValue<string>() is { Length: > 0 } path && File.Exists(path) ? path : null;
        bool Flag(string key, bool fallback = true) => settings[key]?.GetValue<bool>() ?? fallback;
        double Number(string key, double fallback)
        {
            double value = settings[key]?.GetValue<double>() ?? fallback;
            return double.IsFinite(value) ? value : fallback;
        }

        Layer foreground = Layer.Read(Path_("Foreground") ?? throw new FileNotFoundException("The foreground layer is missing."), width, height);
        double diffuseStrength = Flag("DiffuseEnabled") ? Math.Clamp(Number("DiffuseStrengthPercent", 100), 0, 300) / 100 : 0;
        double specularStrength = Flag("SpecularEnabled") ? Math.Clamp(Number("SpecularStrengthPercent", 100), 0, 300) / 100 : 0;
        if (!flattened && Flag("BaseRenderEnabled") && (diffuseStrength != 1 || specularStrength != 1) &&
            Path_("LightingRaw") is { } rawPath && Path_("Diffuse") is { } diffusePath && Path_("Specular") is { } specularPath)
        {
            Layer raw = Layer.Read(rawPath, width, height);
            Layer diffuse = Layer.Read(diffusePath, width, height);
            Layer specular = Layer.Read(specularPath, width, height);
            foreground = raw.Copy();
            for (int index = 0; index < raw.Pixels.Length; index += 4)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    double remainder = raw.Pixels[index + channel] - diffuse.Pixels[index + channel] - specular.Pixels[index + channel];
                    double value = remainder + diffuseStrength * diffuse.Pixels[index + channel] + specularStrength * specular.Pixels[index + channel];
                    foreground.Pixels[index + channel] = raw.Pixels[index + 3] <= 0 ? 0f : (float)Math.Max(0, value);
                }
            }
        }
        // Adjustable colour passes sum into Beauty, so a pass's strength adds (strength - 1) times
        // the pass; a disabled pass is taken out.
        if (!flattened && manifest["RenderPasses"] is JsonArray passes)
        {
            foreach (JsonNode? pass in passes)
            {
                string? key = pass?["AdjustmentKey"]?.GetValue<string>();
                string? file = pass?["FilePath"]?.GetValue<string>();
                if (pass?["Adjustable"]?.GetValue<bool>() != true || pass["Available"]?.GetValue<bool>() != true ||
                    string.IsNullOrEmpty(key) || (pass["PreviewKind"]?.GetValue<int>() ?? 0) != 0 || file == null || !File.Exists(file))
                    continue;
                bool enabled = settings["RenderPassEnabled"]?[key]?.GetValue<bool>() ?? true;
                double strength = Math.Clamp(settings["RenderPassStrengthPercent"]?[key]?.GetValue<double>() ?? 100, 0, 300) / 100;
                double factor = (enabled ? strength : 0) - 1;
                if (factor == 0)
                    continue;
                Layer layer = Layer.Read(file, width, height);
                for (int index = 0; index < layer.Pixels.Length; index += 4)
                    for (int channel = 0; channel < 3; channel++)
                        foreground.Pixels[index + channel] = (float)Math.Max(0, foreground.Pixels[index + channel] + factor * layer.Pixels[index + channel]);
            }
        }
        if (!Flag("BaseRenderEnabled"))
            Array.Clear(foreground.Pixels);

        int mode = settings["BackgroundMode"]?.GetValue<int>() ?? 0;
        Layer background;
        if (mode == 4)
        {
            background = new Layer(width, height);
        }
        else if (mode == 0 && !flattened && Path_("Background") is { } backgroundPath)
        {
            background = Layer.Read(backgroundPath, width, height);
        }
        else if (mode == 1 && settings["BackgroundImagePath"]?.GetValue<string>() is { Length: > 0 } image && File.Exists(image))
        {
            background = Layer.ReadImage(image, width, height);
        }
        else
        {
            double[] top = ReadColor(settings["BackgroundTop"], [1, 1, 1]);
            double[] bottom = mode == 3 ? ReadColor(settings["BackgroundBottom"], [0, 0, 0]) : top;
            background = new Layer(width, height);
            for (int y = 0; y < height; y++)
            {
                double fraction = 1.0 - (y + 0.5) / height;
                for (int x = 0; x < width; x++)
                {
                    background.Set(x, y,
                        Layer.SrgbToLinear(bottom[0] * (1 - fraction) + top[0] * fraction),
                        Layer.SrgbToLinear(bottom[1] * (1 - fraction) + top[1] * fraction),
                        Layer.SrgbToLinear(bottom[2] * (1 - fraction) + top[2] * fraction), 1);
                }
            }
        }
        if (mode != 4)
            for (int index = 3; index < background.Pixels.Length; index += 4)
                background.Pixels[index] = 1;

        Layer composite = Layer.AlphaOver(background, foreground);
        Layer display = composite.Copy();
        display.Scale(Math.Pow(2.0, Math.Clamp(Number("Exposure", 0), -32, 8)));

        // Statistics over the display-encoded colour.
        int[] histogram = new int[256];
        int black = 0, white = 0, count = width * height, covered = 0;
        double logSum = 0;
        bool[] blackPixels = new bool[count], whitePixels = new bool[count];
        for (int pixel = 0; pixel < count; pixel++)
        {
            int index = pixel * 4;
            float alpha = Math.Clamp(display.Pixels[index + 3], 0f, 1f);
            double[] encoded = new double[3];
            for (int channel = 0; channel < 3; channel++)
                encoded[channel] = Layer.LinearToSrgb(Math.Clamp(alpha > 0 ? display.Pixels[index + channel] / alpha : 0, 0, 1));
            // The log-average is taken over the scene-linear luminance of the covered pixels.
            if (alpha > 0)
            {
                double linear = (0.2126 * display.Pixels[index] + 0.7152 * display.Pixels[index + 1] + 0.0722 * display.Pixels[index + 2]) / alpha;
                logSum += Math.Log2(1e-4 + Math.Max(0, linear));
                covered++;
            }
            double luminance = Math.Clamp(0.2126 * encoded[0] + 0.7152 * encoded[1] + 0.0722 * encoded[2], 0, 1);
            histogram[Math.Min(255, (int)(luminance * 256))]++;
            if (encoded.Min() <= 0.001) { black++; blackPixels[pixel] = true; }
            if (encoded.Max() >= 0.999) { white++; whitePixels[pixel] = true; }
        }
        JsonObject statistics = new()
        {
            ["Histogram"] = new JsonArray(histogram.Select(value => (JsonNode)value).ToArray()),
            ["BlackClippingPercent"] = 100.0 * black / count,
            ["WhiteClippingPercent"] = 100.0 * white / count,
            // In stops: one stop more exposure adds 1.
            ["AverageLogIntensity"] = covered > 0 ? logSum / covered : 0
        };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(imagePath))!);
        File.WriteAllText(imagePath + ".json", statistics.ToJsonString());

        bool trial = manifest["TrialWatermark"]?.GetValue<bool>() ?? false;
        if (trial)
            MarkLayer(display);
        display.WritePng(imagePath);
        if (Flag("ShowClipping", false))
        {
            Layer clipping = display.Copy();
            for (int pixel = 0; pixel < count; pixel++)
            {
                if (blackPixels[pixel]) clipping.Set(pixel % width, pixel / width, 0, 0, 1, 1);
                if (whitePixels[pixel]) clipping.Set(pixel % width, pixel / width, 1, 0, 0, 1);
            }
            clipping.WritePng(imagePath + ".clipping.png");
        }
        if (!string.IsNullOrWhiteSpace(exportPath))
        {
            if (trial)
                MarkLayer(composite);
            composite.WriteExr(exportPath);
            if (!string.IsNullOrWhiteSpace(exportBackgroundPath))
                background.WriteExr(exportBackgroundPath);
        }
    }

    private static double[] ReadColor(JsonNode? node, double[] fallback) =>
        node is JsonArray { Count: 3 } array
            ? array.Select(value => Math.Clamp(value!.GetValue<double>(), 0, 1)).ToArray()
            : fallback;

    /// <summary>
    /// The trial mark of these stand-ins: every third diagonal band is blended half way to white.
    /// </summary>
    internal static void MarkLayer(Layer layer)
    {
        int band = Math.Max(8, Math.Min(layer.Width, layer.Height) / 12);
        for (int y = 0; y < layer.Height; y++)
        {
            for (int x = 0; x < layer.Width; x++)
            {
                if ((x + y) / band % 3 != 0)
                    continue;
                int index = (y * layer.Width + x) * 4;
                for (int channel = 0; channel < 3; channel++)
                    layer.Pixels[index + channel] = layer.Pixels[index + channel] * 0.5f + 0.5f;
                layer.Pixels[index + 3] = Math.Max(layer.Pixels[index + 3], 0.5f) * 0.5f + 0.5f;
            }
        }
    }
}
