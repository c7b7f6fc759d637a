// Stand-in for Blender, the host program 004's BlenderHeadlessRenderer launches (set BLENDER_EXECUTABLE to
// this program). It speaks the protocol of BlenderHeadlessRenderer's script: with --python-expr it prints
// the "VPGA_RENDER_ENGINES:" line of the engine discovery script; with --python it is a render session
// that prints "VPGA_RENDER_READY:1", reads one JSON command per line from stdin ("render",
// "postprocess", "shutdown") and answers each with a "VPGA_RENDER_RESULT:" line. It does not run the
// Python script and imports no scene: a render writes a plain lit disc of the requested size (the
// picture, and the post-process layers Foreground, LightingRaw, Diffuse, Specular and Background as
// OpenEXR plus the manifest beside it); "postprocess" recomposes those layers with the request's
// settings: base render, diffuse and specular strengths, background mode, exposure and clipping.
// Trial caches are marked with a visible pattern.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenderHostStandIn;

namespace BlenderHost;

internal static class Program
{
    private static readonly string[] Engines = ["CYCLES", "BLENDER_EEVEE_NEXT", "BLENDER_WORKBENCH"];

    private static int Main(string[] args)
    {
        if (args.Contains("--python-expr"))
        {
            var payload = new JsonObject
            {
                ["Version"] = "Blender (stand-in)",
                ["Engines"] = new JsonArray(
                    new JsonObject { ["Id"] = "CYCLES", ["DisplayName"] = "Cycles" },
                    new JsonObject { ["Id"] = "BLENDER_EEVEE_NEXT", ["DisplayName"] = "EEVEE" },
                    new JsonObject { ["Id"] = "BLENDER_WORKBENCH", ["DisplayName"] = "Workbench" })
            };
            Console.WriteLine("VPGA_RENDER_ENGINES:" + payload.ToJsonString());
            return 0;
        }
        if (!args.Contains("--python"))
        {
            Console.Error.WriteLine("This Blender stand-in runs render sessions (--python) and engine discovery (--python-expr) only.");
            return 2;
        }
        return RunSession();
    }

    private static int RunSession()
    {
        Console.Out.Flush();
        Console.WriteLine("VPGA_RENDER_READY:1");
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            string requestId = "";
            try
            {
                JsonObject command = JsonNode.Parse(line)!.AsObject();
                requestId = command["RequestId"]?.GetValue<string>() ?? "";
                string name = command["Command"]?.GetValue<string>() ?? "";
                if (name == "shutdown")
                {
                    SendResult(requestId, true);
                    return 0;
                }
                if (name is not ("render" or "postprocess"))
                    throw new InvalidOperationException($"Unknown Blender session command: {name}");
                string jobPath = command["JobFilePath"]?.GetValue<string>() ?? "";
                if (jobPath.Length == 0)
                    throw new InvalidOperationException("The render command did not include a job file.");
                JsonObject job = JsonNode.Parse(File.ReadAllText(jobPath))!.AsObject();
                if (name == "render")
                    Render(job);
                else
                    Compositor.PostProcess(job);
                SendResult(requestId, true);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                SendResult(requestId, false, exception.Message);
            }
        }
        return 0;
    }

    private static void SendResult(string requestId, bool success, string error = "")
    {
        Console.WriteLine("VPGA_RENDER_RESULT:" + new JsonObject
        {
            ["RequestId"] = requestId,
            ["Success"] = success,
            ["Error"] = error
        }.ToJsonString());
    }

    /// <summary>
    /// With CacheProductionPasses the production passes this stand-in can tell apart are written:
    /// alpha, diffuse direct and glossy direct (the disc has no indirect light). They sum to Beauty.
    /// </summary>
    private static JsonArray RenderPasses(JsonObject job, string directory, Layer diffuse, Layer specular, Layer foreground)
    {
        JsonArray passes = [];
        if (job["CacheProductionPasses"]?.GetValue<bool>() != true)
            return passes;
        Layer alpha = new(foreground.Width, foreground.Height);
        for (int index = 0; index < alpha.Pixels.Length; index += 4)
            alpha.Pixels[index] = alpha.Pixels[index + 1] = alpha.Pixels[index + 2] = alpha.Pixels[index + 3] = foreground.Pixels[index + 3];
        foreach ((string name, string layer, string source, string category, int kind, string? key, string native, Layer data) in new[]
                 {
                     ("Alpha", "Alpha", "Pass_Alpha", "Basic", 1, (string?)"Alpha", "Alpha", alpha),
                     ("Diffuse Direct", "Diffuse.Direct", "Pass_DiffuseDirect", "Production", 0, "DiffuseDirect", "Diffuse Direct × Color", diffuse),
                     ("Glossy (Reflection) Direct", "Glossy.Direct", "Pass_GlossyDirect", "Production", 0, "GlossyDirect", "Glossy Direct × Color", specular)
                 })
        {
            string path = Path.Combine(directory, "Post_" + source + ".exr");
            data.WriteExr(path);
            passes.Add(new JsonObject
            {
                ["Name"] = name, ["ExrLayerName"] = layer, ["NativePass"] = native, ["FilePath"] = path,
                ["Available"] = true, ["NativeExactMatch"] = true, ["Storage"] = "Half",
                ["SourceChannels"] = name == "Alpha" ? new JsonArray("A") : null,
                ["PreviewKind"] = kind, ["Supplemental"] = false, ["Category"] = category,
                ["Adjustable"] = true, ["AdjustmentKey"] = key, ["UnavailableReason"] = null
            });
        }
        return passes;
    }

    private static void Progress(int percent, string message) => Console.WriteLine($"VPGA_PROGRESS:{percent}:{message}");

    /// <summary>
    /// Renders the disc: diffuse and specular light of a sphere seen from the front, over the HDRI
    /// stand-in (a sky-to-ground gradient) or the job's background plate.
    /// </summary>
    private static void Render(JsonObject job)
    {
        string engine = job["RenderEngineId"]?.GetValue<string>() ?? "CYCLES";
        if (!Engines.Contains(engine))
            throw new InvalidOperationException($"Render engine {engine} is not available. Available engines: {string.Join(", ", Engines)}");
        int width = job["Width"]!.GetValue<int>();
        int height = job["Height"]!.GetValue<int>();
        int samples = Math.Max(1, job["Samples"]?.GetValue<int>() ?? 1);
        string imagePath = job["ImageFilePath"]!.GetValue<string>();
        bool transparent = job["TransparentBackground"]?.GetValue<bool>() ?? false;
        Progress(20, "Importing glTF scene...");
        if (job["SceneFilePath"]?.GetValue<string>() is { } scene && !File.Exists(scene))
            throw new FileNotFoundException("The scene file is missing.", scene);
        Progress(30, $"Configuring {engine} materials, HDRI, and exposure...");
        Console.WriteLine("VPGA_STAGE:" + new JsonObject
        {
            ["Name"] = "Model", ["Start"] = 44, ["End"] = 95, ["SampleOffset"] = 0, ["SampleTarget"] = samples, ["Outputs"] = 1
        }.ToJsonString());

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
        // A transparent render keeps transparent film; its cache background is the job's plate.
        if (transparent)
            background = job["BackgroundImagePath"]?.GetValue<string>() is { Length: > 0 } plate && File.Exists(plate)
                ? Layer.ReadImage(plate, width, height)
                : new Layer(width, height);
        Layer foreground = Layer.Sum(diffuse, specular);

        string directory = Path.GetDirectoryName(imagePath)!;
        Directory.CreateDirectory(directory);
        double exposure = Math.Log2(Math.Max(1e-6, (job["ExposurePercent"]?.GetValue<double>() ?? 100.0) / 100.0));
        Layer picture = transparent ? foreground.Copy() : Layer.AlphaOver(background, foreground);
        picture.Scale(Math.Pow(2.0, exposure));
        picture.WritePng(imagePath);
        Console.WriteLine($"Sample {samples}/{samples}");

        if (job["CachePostProcess"]?.GetValue<bool>() == true)
        {
            string Path_(string name) => Path.Combine(directory, "Post_" + name + ".exr");
            foreground.WriteExr(Path_("Foreground"));
            foreground.WriteExr(Path_("LightingRaw"));
            diffuse.WriteExr(Path_("Diffuse"));
            specular.WriteExr(Path_("Specular"));
            background.WriteExr(Path_("Background"));
            JsonObject manifest = new()
            {
                ["Foreground"] = Path_("Foreground"), ["LightingRaw"] = Path_("LightingRaw"),
                ["Diffuse"] = Path_("Diffuse"), ["Specular"] = Path_("Specular"), ["Background"] = Path_("Background"),
                ["Version"] = 2, ["Width"] = width, ["Height"] = height,
                ["TrialWatermark"] = job["TrialWatermark"]?.GetValue<bool>() ?? false,
                ["UseDenoising"] = job["UseDenoising"]?.GetValue<bool>() ?? true,
                ["Samples"] = samples, ["HdriBackground"] = !transparent,
                ["BackgroundExposure"] = exposure,
                ["PostProcessBackend"] = "Blender", ["Renderer"] = "Blender",
                ["CapturePreset"] = job["CapturePreset"]?.GetValue<string>(), ["CaptureEngine"] = engine,
                ["CaptureComplete"] = false, ["OutputPreset"] = job["CapturePreset"]?.GetValue<string>(),
                ["RenderPasses"] = RenderPasses(job, directory, diffuse, specular, foreground),
                ["Defaults"] = job["PostProcessDefaults"]?.DeepClone() ?? new JsonObject()
            };
            File.WriteAllText(Path.ChangeExtension(imagePath, ".postprocess.json"),
                manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }).Replace("\n", "\r\n"));
        }
        Console.WriteLine("VPGA_STAGE_DONE");
        Console.WriteLine($"VPGA_PREVIEW:{samples}:{imagePath}");
        Progress(98, "Render and HDR layers saved; preparing result window...");
    }
}
