// Stand-in for the bundled LuxCore render runtime: the folder of the LuxCore controller with its Python
// interpreter (python/bin/python3) and, beside it, the RenderPostProcess scripts. 004 runs that
// interpreter as "python3 -B <script> ..." (LuxCoreHeadlessRenderer, RenderPostProcessor,
// RenderPostProcessorSession, RenderCryptomatte, RenderCaptureExporter); this program is that
// interpreter and does what each script is asked, chosen by the script's file name:
//   luxcore_controller.py --port N   a LuxCore controller on 127.0.0.1:N. It reads the length-prefixed
//                                    JSON commands (and the mesh buffers after "upload_mesh") and
//                                    answers each; "render" writes a plain lit disc of the requested
//                                    size to "output"; "shutdown" ends it.
//   postprocess.py <request> | --server
//                                    composites a cached render as the Blender stand-in's compositor
//                                    does, plus the strengths of adjustable render passes.
//   cryptomatte_selection.py <req>   has no Cryptomatte decoder: the catalog is empty, a pick finds
//                                    nothing and a mask is black.
//   capture_io.py <request>          writes the layered EXR of a cache (its foreground) and marks trial
//                                    copies.
// The .py files in the runtime folder only name these entry points.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenderHostStandIn;

namespace LuxCoreController;

internal static class Program
{
    private static int Main(string[] args)
    {
        string[] rest = args.SkipWhile(arg => arg.StartsWith('-') && !arg.EndsWith(".py", StringComparison.Ordinal)).ToArray();
        if (rest.Length == 0)
        {
            Console.Error.WriteLine("usage: python3 -B <script.py> [arguments]");
            return 2;
        }
        string script = Path.GetFileName(rest[0]);
        string[] scriptArgs = rest[1..];
        try
        {
            switch (script)
            {
                case "luxcore_controller.py":
                    return Controller.Run(int.Parse(scriptArgs[Array.IndexOf(scriptArgs, "--port") + 1]));
                case "postprocess.py":
                    return scriptArgs.Contains("--server") ? PostProcessServer() : PostProcessOnce(scriptArgs[0]);
                case "cryptomatte_selection.py":
                    return Cryptomatte(scriptArgs[0]);
                case "capture_io.py":
                    return CaptureIo(scriptArgs[0]);
                default:
                    Console.Error.WriteLine($"The LuxCore runtime stand-in does not run {script}.");
                    return 2;
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Request (camelCase, as RenderPostProcessor writes it): manifestPath, settings, outputPath,
    /// outputOverride and backgroundPath for a scene-linear export.
    /// </summary>
    private static int PostProcessOnce(string requestPath)
    {
        JsonObject request = JsonNode.Parse(File.ReadAllText(requestPath))!.AsObject();
        Compose(request);
        return 0;
    }

    /// <summary>One JSON request per stdin line; one {"Success":...} reply per line.</summary>
    private static int PostProcessServer()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length == 0)
                continue;
            JsonObject reply;
            try
            {
                Compose(JsonNode.Parse(line)!.AsObject());
                reply = new JsonObject { ["Success"] = true };
            }
            catch (Exception exception)
            {
                reply = new JsonObject { ["Success"] = false, ["Error"] = exception.Message };
            }
            Console.WriteLine(reply.ToJsonString());
            Console.Out.Flush();
        }
        return 0;
    }

    private static void Compose(JsonObject request)
    {
        JsonObject manifest = JsonNode.Parse(File.ReadAllText(request["manifestPath"]!.GetValue<string>()))!.AsObject();
        int version = manifest["Version"]?.GetValue<int>() ?? 0;
        if (version is not (1 or 2))
            throw new InvalidOperationException("Unsupported render-layer cache.");
        string? export = request["outputOverride"]?.GetValue<string>();
        Compositor.Compose(manifest, request["settings"]?.AsObject() ?? new JsonObject(),
            request["outputPath"]!.GetValue<string>(), export, export == null ? null : request["backgroundPath"]?.GetValue<string>());
    }

    private static int Cryptomatte(string requestPath)
    {
        JsonObject request = JsonNode.Parse(File.ReadAllText(requestPath))!.AsObject();
        switch (request["Mode"]?.GetValue<string>())
        {
            case "Catalog":
                Console.WriteLine("[]");
                break;
            case "Pick":
                Console.WriteLine("null");
                break;
            case "Mask":
                string source = request["Sources"]?.AsArray().FirstOrDefault()?["Path"]?.GetValue<string>()
                    ?? throw new InvalidOperationException("No Cryptomatte source.");
                (int width, int height) = Size(source);
                Layer mask = new(width, height);
                for (int index = 3; index < mask.Pixels.Length; index += 4)
                    mask.Pixels[index] = 1;
                mask.WritePng(request["Output"]!.GetValue<string>());
                Console.WriteLine("{}");
                break;
            default:
                throw new InvalidOperationException("Unknown Cryptomatte mode.");
        }
        return 0;
    }

    private static (int Width, int Height) Size(string path)
    {
        if (TinyEXR.Exr.LoadEXR(path, out _, out int width, out int height) != TinyEXR.ResultCode.Success)
            throw new InvalidDataException("Unable to read " + path);
        return (width, height);
    }

    private static int CaptureIo(string requestPath)
    {
        JsonObject request = JsonNode.Parse(File.ReadAllText(requestPath))!.AsObject();
        string mode = request["mode"]?.GetValue<string>() ?? "";
        if (mode == "Watermark")
        {
            MarkFile(request["destination"]!.GetValue<string>());
        }
        else if (mode == "TrialLayerCopies")
        {
            foreach (JsonNode? copy in request["copies"]!.AsArray())
            {
                string destination = copy!["Destination"]!.GetValue<string>();
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(copy["Source"]!.GetValue<string>(), destination, true);
                MarkFile(destination);
            }
        }
        else
        {
            JsonObject cache = request["cache"]!.AsObject();
            int width = cache["Width"]!.GetValue<int>(), height = cache["Height"]!.GetValue<int>();
            Layer foreground = Layer.Read(cache["Foreground"]!.GetValue<string>(), width, height);
            if (cache["TrialWatermark"]?.GetValue<bool>() == true)
                Compositor.MarkLayer(foreground);
            foreground.WriteExr(request["destination"]!.GetValue<string>());
        }
        return 0;
    }

    private static void MarkFile(string path)
    {
        bool exr = string.Equals(Path.GetExtension(path), ".exr", StringComparison.OrdinalIgnoreCase);
        (int width, int height) = exr ? Size(path) : ImageSize(path);
        Layer layer = Layer.Read(path, width, height);
        Compositor.MarkLayer(layer);
        if (exr) layer.WriteExr(path); else layer.WritePng(path);
    }

    private static (int Width, int Height) ImageSize(string path)
    {
        using SkiaSharp.SKCodec codec = SkiaSharp.SKCodec.Create(path) ?? throw new InvalidDataException("Unable to read " + path);
        return (codec.Info.Width, codec.Info.Height);
    }
}

/// <summary>The controller: a loopback TCP server speaking LuxCoreSender's framing.</summary>
internal static class Controller
{
    internal static int Run(int port)
    {
        TcpListener listener = new(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            using TcpClient client = listener.AcceptTcpClient();
            using NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    byte[]? header = ReadFrame(stream);
                    if (header == null)
                        break;
                    JsonObject command = JsonNode.Parse(header)!.AsObject();
                    string name = command["cmd"]?.GetValue<string>() ?? command["Command"]?.GetValue<string>() ?? "";
                    if (name == "upload_mesh")
                    {
                        // Vertices, normals, UVs and indices follow the header, in that order.
                        foreach (string buffer in new[] { "Vertices", "Normals", "UVs", "Indices" })
                            Skip(stream, command[buffer]?["ByteLength"]?.GetValue<int>() ?? 0);
                    }
                    JsonObject reply = Handle(name, command);
                    WriteFrame(stream, Encoding.UTF8.GetBytes(reply.ToJsonString()));
                    if (name == "shutdown")
                        return 0;
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static JsonObject Handle(string name, JsonObject command)
    {
        switch (name)
        {
            case "define_material":
                return new JsonObject { ["ok"] = true, ["material"] = command["name"]?.DeepClone(), ["object"] = command["object"]?.DeepClone() };
            case "define_texture":
                return new JsonObject { ["ok"] = true, ["texture"] = command["name"]?.DeepClone() ?? "texture" };
            case "render":
                int width = command["width"]!.GetValue<int>(), height = command["height"]!.GetValue<int>();
                int samples = command["samples"]?.GetValue<int>() ?? 1;
                string output = command["output"]!.GetValue<string>();
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                Layer image = new(width, height);
                double radius = 0.38 * Math.Min(width, height);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        double u = (x + 0.5 - width / 2.0) / radius, v = (y + 0.5 - height / 2.0) / radius;
                        double coverage = Math.Clamp((1.0 - Math.Sqrt(u * u + v * v)) * radius, 0.0, 1.0);
                        double sky = 1.0 - (y + 0.5) / height;
                        double z = Math.Sqrt(Math.Max(0.0, 1.0 - u * u - v * v));
                        double light = Math.Clamp(-0.4 * u - 0.5 * v + 0.77 * z, 0.0, 1.0);
                        image.Set(x, y,
                            0.3 + 0.5 * sky + coverage * (0.2 * light - 0.3 - 0.5 * sky),
                            0.32 + 0.48 * sky + coverage * (0.5 * light - 0.32 - 0.48 * sky),
                            0.36 + 0.54 * sky + coverage * (0.7 * light - 0.36 - 0.54 * sky), 1);
                    }
                }
                image.WritePng(output);
                return new JsonObject { ["ok"] = true, ["path"] = output, ["samples"] = samples, ["render_seconds"] = 0.0 };
            default:
                // Scene, camera, environment and start/apply commands are accepted as given.
                return new JsonObject { ["ok"] = true };
        }
    }

    private static byte[]? ReadFrame(Stream stream)
    {
        byte[] prefix = new byte[4];
        int read = 0;
        while (read < 4)
        {
            int count = stream.Read(prefix, read, 4 - read);
            if (count == 0)
                return read == 0 ? null : throw new IOException("The connection closed inside a frame.");
            read += count;
        }
        byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(prefix)];
        stream.ReadExactly(body);
        return body;
    }

    private static void Skip(Stream stream, int length)
    {
        byte[] buffer = new byte[Math.Min(Math.Max(length, 1), 1 << 16)];
        while (length > 0)
        {
            int count = stream.Read(buffer, 0, Math.Min(buffer.Length, length));
            if (count == 0)
                throw new IOException("The connection closed inside a mesh buffer.");
            length -= count;
        }
    }

    private static void WriteFrame(Stream stream, byte[] body)
    {
        byte[] prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);
        stream.Write(prefix);
        stream.Write(body);
        stream.Flush();
    }
}
