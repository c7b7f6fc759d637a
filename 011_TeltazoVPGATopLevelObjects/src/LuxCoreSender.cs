/*
 * Sends rendering commands as JSON to a controller on the loopback address and turns its JSON
 * replies into LuxCoreReply objects. Each message is framed as a four-byte little-endian length
 * followed by UTF-8 JSON, in both directions. Two AsyncLocal values shape most calls: a capture
 * sink that, when set, receives the command header instead of a socket, and a scoped port that
 * overrides the default. Image textures are resized through ViewportTextureUtility and then
 * byte-swapped into a hashed PNG cache, which is trimmed by size and age. The classes after
 * LuxCoreSender are JSON shapes for commands and replies.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.Imaging;

namespace Teltazo.VPGATopLevelObjects;

public static class LuxCoreSender
{
    /// <summary>
    /// Only the port varies between connections; the host is always the loopback address.
    /// </summary>
    private const string Host = "127.0.0.1";
    public const int DefaultPort = 8765;
    /// <summary>
    /// A budget of 1 GiB (1,073,741,824 bytes) for the *.png files in the texture cache; trimming
    /// deletes the oldest eligible files until the total fits.
    /// </summary>
    private const long MaximumTextureCacheBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// True only for the current async flow that installed a sink; the senders that check it hand
    /// their header to the sink and open no socket.
    /// </summary>
    public static bool IsCapturing => CaptureSink.Value != null;

    /// <summary>
    /// Invokes the sink without checking it, so callers test IsCapturing first; with no sink the
    /// delegate is null and the call throws NullReferenceException.
    /// </summary>
    internal static LuxCoreReply CaptureCommand(object header, Action<Stream> payload = null) =>
        CaptureSink.Value(header, payload);

    /// <summary>
    /// Returns a scope whose Dispose puts back the sink that was active before, so nested captures
    /// unwind to the outer sink rather than to none.
    /// </summary>
    internal static IDisposable CaptureCommands(
        Func<object, Action<Stream>, LuxCoreReply> sink)
    {
        var previous = CaptureSink.Value;
        CaptureSink.Value = sink;
        return new CaptureScope(() => CaptureSink.Value = previous);
    }

    /// <summary>
    /// The innermost UsePort value wins; with no scope the result is 8765.
    /// </summary>
    internal static int CurrentPort => ScopedPort.Value ?? DefaultPort;

    /// <summary>
    /// The port is validated before any state changes, so a bad value leaves the current scope
    /// untouched. The returned scope restores the earlier value, which may be null.
    /// </summary>
    public static IDisposable UsePort(int port)
    {
        ValidatePort(port, nameof(port));
        var previousPort = ScopedPort.Value;
        ScopedPort.Value = port;
        return new LuxCorePortScope(previousPort);
    }

    /// <summary>
    /// An explicit port beats the scoped one, and the scoped one beats the default. Capture mode
    /// returns before the port is even resolved or validated.
    /// </summary>
    public static LuxCoreReply SendControlCommand(
        Dictionary<string, object> command,
        int? port = null)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (IsCapturing)
            return CaptureCommand(command);

        var requestedPort = port ?? CurrentPort;
        ValidatePort(requestedPort, nameof(port));

        // At most five attempts in total, each on a fresh connection.
        const int maximumAttempts = 5;
        for (var attempt = 1; ; attempt++)
        {
            using var client = new TcpClient();
            client.Connect(Host, requestedPort);
            using var stream = client.GetStream();
            SendHeader(stream, command);
            var reply = ReadReply(stream);
            if (reply.Ok)
                return reply;

            var message = reply.Error ?? "Unknown controller error.";
            // Only the "No stable rendered film" error is retried, matched case-insensitively
            // anywhere in the message. With 250 ms per wait, the worst case is four waits (one
            // second) before the fifth error is thrown. Any other error throws at once.
            if (attempt < maximumAttempts &&
                message.IndexOf(
                    "No stable rendered film",
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Thread.Sleep(250);
                continue;
            }

            throw new InvalidOperationException($"LuxCore command failed: {message}");
        }
    }

    private static void ValidatePort(int port, string parameterName)
    {
        // The range is inclusive, so 1 and 65535 pass while 0 is rejected.
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(parameterName, port, "A TCP port must be between 1 and 65535.");
    }
    /// <summary>
    /// Returns the path of a cached PNG whose name is the SHA-256 of the source path, length, write
    /// time and conversion flags, written as uppercase hex. Equal inputs therefore share one file
    /// across calls and processes.
    /// </summary>
    private static string CreateRgbCorrectedTextureCopy(
        string sourceImageFile,
        bool invertGreenChannel = false,
        bool isNormalMap = false)
    {
        var source = new FileInfo(sourceImageFile);
        // Changing the source file's length or last write time changes the hash, so an edited
        // image is converted again rather than served stale. The fixed suffixes keep differently
        // converted variants of the same file under separate names.
        var identity = string.Join(
            '|',
            source.FullName,
            source.Length,
            source.LastWriteTimeUtc.Ticks,
            invertGreenChannel);
        identity += "|straight-bgra-v2";
        if (isNormalMap)
            identity += "|normal-xyz-v1";
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        var cacheDirectory = GetTextureCacheDirectory();
        var cachedFile = Path.Combine(cacheDirectory, hash + ".png");
        // On a hit the cached file is returned as is; the throttled trim still runs but treats
        // this file as protected.
        if (File.Exists(cachedFile))
        {
            TrimTextureCache(cacheDirectory, cachedFile);
            return cachedFile;
        }
        Directory.CreateDirectory(cacheDirectory);
        // A unique temporary name per call keeps concurrent writers apart. The .tmp extension also
        // keeps half-written files out of the *.png size count used by trimming.
        var temporaryFile = Path.Combine(
            cacheDirectory,
            hash + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var image = BgraImage.Load(sourceImageFile);
            // Pixels are walked in four-byte groups. Ordinary textures swap bytes 0 and 2, while
            // normal maps keep their byte order. Green inversion maps 0 to 255 and 200 to 55.
            for (var offset = 0; offset < image.Pixels.Length; offset += 4)
            {
                if (!isNormalMap)
                    (image.Pixels[offset], image.Pixels[offset + 2]) =
                        (image.Pixels[offset + 2], image.Pixels[offset]);
                if (invertGreenChannel)
                    image.Pixels[offset + 1] =
                        unchecked((byte)(255 - image.Pixels[offset + 1]));
            }

            image.SavePng(temporaryFile);
            // Two render workers may encode an equivalent converted texture
            // concurrently. Promote only one complete file and let the other
            // worker use that completed cache entry.
            try
            {
                // If the move fails and no cached file exists, the IOException propagates to the
                // caller, and the finally block still removes the temporary file.
                File.Move(temporaryFile, cachedFile);
            }
            catch (IOException) when (File.Exists(cachedFile))
            {
            }

            TrimTextureCache(cacheDirectory, cachedFile);
            return cachedFile;
        }
        finally
        {
            // Runs on every path, so a failed load, a failed save or a lost move race leaves no
            // temporary file behind.
            if (File.Exists(temporaryFile))
                File.Delete(temporaryFile);
        }
    }

    /// <summary>
    /// Uses the path from GlobalCore when it is non-blank. Otherwise it falls back to fixed folders
    /// under the user's local application data, and the cache subfolders are appended in both
    /// cases.
    /// </summary>
    private static string GetTextureCacheDirectory()
    {
        var localApplicationData = GlobalCore.GetLocalUserAppDataPath();
        if (string.IsNullOrWhiteSpace(localApplicationData))
            localApplicationData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "lordeDex",
                "Avalonia",
                "1.0.0.0");
        return Path.Combine(localApplicationData, "Cache", "LuxCore", "TextureConversions");
    }

    /// <summary>
    /// Throttled process-wide to one run per five minutes through the lock and a static timestamp.
    /// The first call always runs because the timestamp starts at DateTime.MinValue.
    /// </summary>
    private static void TrimTextureCache(string cacheDirectory, string protectedFile)
    {
        lock (TextureCacheMaintenanceLock)
        {
        var now = DateTime.UtcNow;
        if (now < m_nextTextureCacheTrimUtc)
            return;
        // The next slot is reserved before the scan, so even a scan that throws waits the full
        // five minutes before running again.
        m_nextTextureCacheTrimUtc = now.AddMinutes(5.0);
        // Trimming is best effort: a missing or unreadable directory, or I/O and access errors,
        // end the pass quietly without reaching the caller.
        try
        {
            var files = new List<FileInfo>();
            long totalBytes = 0;
            foreach (var path in Directory.EnumerateFiles(cacheDirectory, "*.png"))
            {
                var file = new FileInfo(path);
                totalBytes += file.Length;
                files.Add(file);
            }

            // Sorted oldest first by last write time, so the least recently written files are
            // deleted first.
            files.Sort((left, right) => left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc));
            // Files written within the last 15 minutes and the protected file are kept even when
            // over budget. With 1.2 GiB of cache that is all recent, for example, nothing is
            // deleted and the total stays above 1 GiB.
            var minimumRetention = now.AddMinutes(-15.0);
            foreach (var file in files)
            {
                // Stops as soon as the running total fits the budget, so files newer than that
                // point are left alone.
                if (totalBytes <= MaximumTextureCacheBytes)
                    break;
                if (file.LastWriteTimeUtc > minimumRetention ||
                    string.Equals(file.FullName, protectedFile, StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // The length is read before deleting and subtracted only after the delete
                    // succeeds; a file that cannot be deleted is skipped and its bytes still
                    // count.
                    var length = file.Length;
                    File.Delete(file.FullName);
                    totalBytes -= length;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Removes temporary files older than one day. Newer ones may belong to a conversion
            // that is still running, so they are kept.
            foreach (var path in Directory.EnumerateFiles(cacheDirectory, "*.tmp"))
            {
                try
                {
                    var file = new FileInfo(path);
                    if (file.LastWriteTimeUtc <= now.AddDays(-1.0))
                        File.Delete(path);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        }
    }

    /// <summary>
    /// The header always carries object, type, parameters and auto_apply. Unlike SendControlCommand
    /// there is a single attempt with no retry, and a reply that is not ok throws.
    /// </summary>
    public static LuxCoreReply SendMaterial(
        string objectName,
        string materialName,
        string materialType,
        Dictionary<string, object> parameters = null,
        string baseMaterial = null,
        bool autoApply = true,
        double? displacementScale = null)
    {
        var header = new Dictionary<string, object>
        {
            ["cmd"] = "define_material",
            ["object"] = objectName,
            ["type"] = materialType,
            ["parameters"] = parameters ?? new Dictionary<string, object>(),
            ["auto_apply"] = autoApply
        };

        // Blank or whitespace values are treated as absent and the key is left out of the header.
        if (!string.IsNullOrWhiteSpace(materialName))
            header["name"] = materialName;
        if (!string.IsNullOrWhiteSpace(baseMaterial))
            header["base_material"] = baseMaterial;
        if (displacementScale.HasValue)
            header["displacement_scale"] = displacementScale.Value;

        if (IsCapturing)
            return CaptureCommand(header);

        using var client = new TcpClient();
        client.Connect(Host, CurrentPort);

        using var stream = client.GetStream();
        SendHeader(stream, header);

        var reply = ReadReply(stream);
        if (!reply.Ok)
            throw new InvalidOperationException($"LuxCore rejected material: {reply.Error}");

        return reply;
    }

    /// <summary>
    /// Wraps an already defined image texture, given by name, in a normalmap texture with the given
    /// strength.
    /// </summary>
    public static LuxCoreReply SendNormalMapTexture(
        string textureName,
        string imageTextureName,
        double scale = 1.0,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "normalmap", new Dictionary<string, object>
        {
            ["texture"] = imageTextureName,
            ["scale"] = scale
        }, autoApply);

    /// <summary>
    /// Uses the "scale" type with a constant first operand and a texture name as the second.
    /// </summary>
    public static LuxCoreReply SendScaledTexture(
        string textureName,
        string imageTextureName,
        double scale,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "scale", new Dictionary<string, object>
        {
            ["texture1"] = scale,
            ["texture2"] = imageTextureName
        }, autoApply);

    public static LuxCoreReply SendMixedTexture(
        string textureName,
        string texture1,
        string texture2,
        double amount = 0.5,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "mix", new Dictionary<string, object>
        {
            ["texture1"] = texture1,
            ["texture2"] = texture2,
            ["amount"] = amount
        }, autoApply);

    /// <summary>
    /// Uses the same "scale" type, but texture1 may be any value the serializer can write, such as
    /// a number or a texture name.
    /// </summary>
    public static LuxCoreReply SendMultipliedTexture(
        string textureName,
        object texture1,
        string texture2,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "scale", new Dictionary<string, object>
        {
            ["texture1"] = texture1,
            ["texture2"] = texture2
        }, autoApply);

    public static LuxCoreReply SendPowerTexture(
        string textureName,
        object value,
        double exponent,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "power", new Dictionary<string, object>
        {
            ["base"] = value,
            ["exponent"] = exponent
        }, autoApply);

    public static LuxCoreReply SendSubtractedTexture(
        string textureName,
        object left,
        object right,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "subtract", new Dictionary<string, object>
        {
            ["texture1"] = left,
            ["texture2"] = right
        }, autoApply);

    public static LuxCoreReply SendLessThanTexture(
        string textureName,
        object left,
        object right,
        bool autoApply = true) =>
        SendProceduralTexture(textureName, "lessthan", new Dictionary<string, object>
        {
            ["texture1"] = left,
            ["texture2"] = right
        }, autoApply);

    /// <summary>
    /// A positive, finite noise size is required. The fixed values give weight 1 to the first
    /// feature only, since w2 through w4 are 0.
    /// </summary>
    public static LuxCoreReply SendVoronoiFlakeTexture(
        string textureName,
        double noiseSize,
        bool autoApply = true)
    {
        if (!double.IsFinite(noiseSize) || noiseSize <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(noiseSize));

        return SendProceduralTexture(textureName, "blender_voronoi", new Dictionary<string, object>
        {
            ["intensity"] = 1.0,
            ["distmetric"] = "actual_distance",
            ["w1"] = 1.0,
            ["w2"] = 0.0,
            ["w3"] = 0.0,
            ["w4"] = 0.0,
            ["noisesize"] = noiseSize,
            ["bright"] = 1.0,
            ["contrast"] = 1.0
        }, autoApply);
    }

    /// <summary>
    /// The header starts with cmd, name, type and auto_apply, and then the parameters are copied on
    /// top. A parameter with one of those keys therefore replaces the base value. A reply must be
    /// ok and name the texture, or this throws.
    /// </summary>
    private static LuxCoreReply SendProceduralTexture(
        string textureName,
        string textureType,
        Dictionary<string, object> parameters,
        bool autoApply)
    {
        if (string.IsNullOrWhiteSpace(textureName))
            throw new ArgumentException("A LuxCore texture name is required.", nameof(textureName));

        var header = new Dictionary<string, object>
        {
            ["cmd"] = "define_texture",
            ["name"] = textureName,
            ["type"] = textureType,
            ["auto_apply"] = autoApply
        };
        // The parameters sit flat at the top level of the header, unlike materials, which nest
        // them under "parameters".
        foreach (var parameter in parameters)
            header[parameter.Key] = parameter.Value;

        if (IsCapturing)
            return CaptureCommand(header);

        using var client = new TcpClient();
        client.Connect(Host, CurrentPort);
        using var stream = client.GetStream();
        SendHeader(stream, header);
        var reply = ReadReply(stream);
        if (!reply.Ok)
            throw new InvalidOperationException($"LuxCore rejected texture: {reply.Error}");
        if (string.IsNullOrWhiteSpace(reply.Texture))
            throw new IOException("LuxCore accepted a texture without returning its identifier.");

        return reply;
    }

    /// <summary>
    /// Outside capture mode, any exception here, argument checks included, becomes a returned reply
    /// with Ok false and a generic Error. In capture mode the same exceptions propagate to the
    /// caller.
    /// </summary>
    public static LuxCoreReply SendImageMapTexture(
        string textureName,
        string imageFile,
        double gamma = 1.0,
        bool invertGreenChannel = false,
        bool autoApply = true,
        bool isNormalMap = false,
        string channel = "default")
    {
        try
        {
        if (string.IsNullOrWhiteSpace(textureName))
            throw new ArgumentException("A LuxCore texture name is required.", nameof(textureName));
        if (string.IsNullOrWhiteSpace(imageFile))
            throw new ArgumentException("A diffuse texture file is required.", nameof(imageFile));
        if (double.IsNaN(gamma) || double.IsInfinity(gamma) || gamma <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(gamma), "Texture gamma must be positive and finite.");
        // The channel is trimmed and lower-cased, so " RGB " becomes "rgb". A null channel falls
        // to the default arm and throws.
        string luxChannel = channel?.Trim().ToLowerInvariant() switch
        {
            "default" => "default",
            "rgb" => "rgb",
            "red" => "red",
            "green" => "green",
            "blue" => "blue",
            "alpha" => "alpha",
            "mean" => "mean",
            "colored_mean" => "colored_mean",
            _ => throw new ArgumentOutOfRangeException(nameof(channel), "Unsupported LuxCore image-map channel.")
        };

        // Relative paths resolve against the current directory before the existence check.
        var fullPath = Path.GetFullPath(imageFile);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Diffuse texture file was not found.", fullPath);

        var viewportTextureFile =
            ViewportTextureUtility.GetViewportTextureFile(fullPath, null);
        if (string.IsNullOrWhiteSpace(viewportTextureFile))
            throw new IOException(
                "Unable to prepare a viewport-sized LuxCore texture image.");

        // The header sends the cached, converted copy, so the controller never reads the source
        // file or the resized file directly.
        var effectiveFile = CreateRgbCorrectedTextureCopy(
            viewportTextureFile,
            invertGreenChannel,
            isNormalMap);
        var header = new Dictionary<string, object>
        {
            ["cmd"] = "define_texture",
            ["name"] = textureName,
            ["file"] = effectiveFile,
            ["filter"] = "linear",
            ["channel"] = luxChannel,
            ["gamma"] = gamma,
            ["auto_apply"] = autoApply
        };

        if (IsCapturing)
            return CaptureCommand(header);

        using var client = new TcpClient();
        client.Connect(Host, CurrentPort);

        using var stream = client.GetStream();
        SendHeader(stream, header);
        var reply = ReadReply(stream);
        if (!reply.Ok)
            throw new InvalidOperationException($"LuxCore rejected texture: {reply.Error}");
        if (string.IsNullOrWhiteSpace(reply.Texture))
            throw new IOException("LuxCore accepted a texture without returning its identifier.");

        return reply;
        }
        catch when (!IsCapturing)
        {
        	return new LuxCoreReply() {Error = "Unknown Error In Loading Texture"};
        }
    }

    /// <summary>
    /// Maps each texture slot to the image channel the controller should read. Values outside the
    /// listed slots throw.
    /// </summary>
    internal static string ImageMapChannel(IwMaterialTextureSlot slot) =>
        slot switch
        {
            IwMaterialTextureSlot.Diffuse => "rgb",
            IwMaterialTextureSlot.Bump => "blue",
            IwMaterialTextureSlot.SpecularFactor => "green",
            IwMaterialTextureSlot.SpecularColor => "red",
            IwMaterialTextureSlot.Opacity => "rgb",
            IwMaterialTextureSlot.Transmission => "mean",
            IwMaterialTextureSlot.Clearcoat => "mean",
            IwMaterialTextureSlot.Metalness => "red",
            IwMaterialTextureSlot.Roughness => "green",
            IwMaterialTextureSlot.Emissive => "rgb",
            IwMaterialTextureSlot.Anisotropy => "rgb",
            IwMaterialTextureSlot.AmbientOcclusion => "green",
            IwMaterialTextureSlot.NormalMap => "rgb",
            IwMaterialTextureSlot.FlakeVisibility => "alpha",
            IwMaterialTextureSlot.FlakeFacing => "red",
            IwMaterialTextureSlot.FlakeSize => "green",
            IwMaterialTextureSlot.FlakeColor => "rgb",
            _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "Unknown material texture slot.")
        };

    /// <summary>
    /// Start and Apply do not check IsCapturing, so they always open a real connection.
    /// </summary>
    public static LuxCoreReply Start()
    {
        using var client = new TcpClient();
        client.Connect(Host, CurrentPort);

        using var stream = client.GetStream();
        SendHeader(stream, new Dictionary<string, object> { ["cmd"] = "start" });

        var reply = ReadReply(stream);
        if (!reply.Ok)
            throw new InvalidOperationException($"LuxCore start failed: {reply.Error}");

        return reply;
    }

    public static LuxCoreReply Apply()
    {
        using var client = new TcpClient();
        client.Connect(Host, CurrentPort);

        using var stream = client.GetStream();
        SendHeader(stream, new Dictionary<string, object> { ["cmd"] = "apply" });

        var reply = ReadReply(stream);
        if (!reply.Ok)
            throw new InvalidOperationException($"LuxCore apply failed: {reply.Error}");

        return reply;
    }

    /// <summary>
    /// In capture mode this returns a made-up ok reply and records nothing. Otherwise start and
    /// apply are sent on one connection, so the controller must accept several framed commands per
    /// connection. If either step fails, IwAssert.Fails is called and null is returned, so callers
    /// must handle null.
    /// </summary>
    public static LuxCoreReply StartAndApply()
    {
        if (IsCapturing)
            return new LuxCoreReply() { Ok = true };

        using var client = new TcpClient();
        client.Connect(Host, CurrentPort);

        using var stream = client.GetStream();

        SendHeader(stream, new Dictionary<string, object> { ["cmd"] = "start" });
        if (!ReadReply(stream).Ok){
            IwAssert.Fails();
            return null;
        }

        SendHeader(stream, new Dictionary<string, object> { ["cmd"] = "apply" });
        var reply = ReadReply(stream);
        if (!reply.Ok)
        {
            IwAssert.Fails();
            return null;
        }

        return reply;
    }

    /// <summary>
    /// For example, {"cmd":"start"} is 15 UTF-8 bytes, so the prefix written is 0F 00 00 00,
    /// followed by the JSON.
    /// </summary>
    private static void SendHeader(NetworkStream stream, Dictionary<string, object> header)
    {
        var json = JsonSerializer.Serialize(header);
        var bytes = Encoding.UTF8.GetBytes(json);

        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)bytes.Length);
        stream.Write(length, 0, length.Length);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    private static LuxCoreReply ReadReply(NetworkStream stream)
    {
        var lengthBytes = ReadExactly(stream, 4);
        // The checked cast throws OverflowException for lengths above int.MaxValue. The next test
        // then accepts only lengths from 1 byte to 1 MiB.
        var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes));

        if (length <= 0 || length > 1024 * 1024)
            throw new IOException("Invalid LuxCore reply length.");

        var replyBytes = ReadExactly(stream, length);
        return JsonSerializer.Deserialize<LuxCoreReply>(replyBytes)
               ?? throw new IOException("LuxCore returned an empty reply.");
    }

    /// <summary>
    /// A single Read may return fewer bytes than asked for, so this loops until the count is met. A
    /// Read of 0 means the peer closed the connection.
    /// </summary>
    private static byte[] ReadExactly(NetworkStream stream, int length)
    {
        var bytes = new byte[length];
        var offset = 0;

        while (offset < length)
        {
            var read = stream.Read(bytes, offset, length - offset);
            if (read == 0)
                throw new IOException("LuxCore control connection closed unexpectedly.");

            offset += read;
        }

        return bytes;
    }

    /// <summary>
    /// A null value means no UsePort scope is active, which selects DefaultPort.
    /// </summary>
    private static readonly AsyncLocal<int?> ScopedPort = new();
    private static readonly AsyncLocal<
        Func<object, Action<Stream>, LuxCoreReply>> CaptureSink = new();
    /// <summary>
    /// Guards the trim timestamp so that concurrent conversions start at most one trim per
    /// interval.
    /// </summary>
    private static readonly object TextureCacheMaintenanceLock = new();
    private static DateTime m_nextTextureCacheTrimUtc = DateTime.MinValue;
    /// <summary>
    /// Dispose invokes the restore action every time it is called, and it has no guard against
    /// repeat calls.
    /// </summary>
    private sealed class CaptureScope : IDisposable
    {
        private Action _restore;
        public CaptureScope(Action restore)
        {
            _restore = restore;
        }

        public void Dispose() => _restore();
    }

    /// <summary>
    /// Restores the saved port once, and later Dispose calls are ignored. The scope does not check
    /// that it is the innermost one, so disposing scopes out of order brings back an older port.
    /// </summary>
    private sealed class LuxCorePortScope : IDisposable
    {
        private readonly int? _previousPort;
        private bool _disposed;

        internal LuxCorePortScope(int? previousPort)
        {
            _previousPort = previousPort;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            ScopedPort.Value = _previousPort;
            _disposed = true;
        }
    }
} 



/// <summary>
/// Describes one raw buffer by its role, element type name and size in bytes, using the lowercase
/// JSON keys shown.
/// </summary>
public sealed class BufferSpec
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("dtype")]
    public string Dtype { get; set; } = "";

    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }
}

/// <summary>
/// Only AutoApply has a JSON name here. With default serializer options, the other properties are
/// written under their C# names, such as "Command" and "MeshName".
/// </summary>
public sealed class MeshHeader
{
    public string Command { get; set; } = "upload_mesh";

    [JsonPropertyName("auto_apply")]
    public bool AutoApply { get; set; } = true;

    public int Version { get; set; } = 1;
    public string MeshName { get; set; } = string.Empty;

    public MeshBufferHeader Vertices { get; set; } = new();
    public MeshBufferHeader Normals { get; set; } = new();
    public MeshBufferHeader UVs { get; set; } = new();
    public MeshBufferHeader Indices { get; set; } = new();
}

/// <summary>
/// Nothing here ties ByteLength to ElementCount times ElementSize; callers keep those consistent.
/// </summary>
public sealed class MeshBufferHeader
{
    public string Format { get; set; } = string.Empty;
    public int ElementCount { get; set; }
    public int ElementSize { get; set; }
    public int ByteLength { get; set; }
}


/// <summary>
/// Eye, target and up start as zeroed three-element arrays. The field of view starts at 45 and the
/// size at 45 by 45 unless set.
/// </summary>
public sealed class CameraUpdate
{

    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = "cameraEyeTarget";

    [JsonPropertyName("eye")]
    public double[] Eye { get; set; } = new double[3];
    [JsonPropertyName("target")]
    public double[] Target { get; set; } = new double[3];

    [JsonPropertyName("up")]
    public double[] Up { get; set; } = new double[3];

    [JsonPropertyName("fov")]
    public double Fov { get; set; } = 45.0;

    [JsonPropertyName("axis")]
    public string Axis { get; set; } = "horizontal";

    [JsonPropertyName("orthographic_width")]
    public double OrthographicWidth { get; set; }

    [JsonPropertyName("background_zoom_percent")]
    public double BackgroundZoomPercent { get; set; } = 100.0;

    [JsonPropertyName("projection")]
    public string Projection { get; set; } = "perspective";

    [JsonPropertyName("width")]
    public int Width { get; set; } = 45;

    [JsonPropertyName("height")]
    public int Height { get; set; } = 45;
}

/// <summary>
/// base_material is left out when null, while the other null strings are written as JSON null.
/// </summary>
public sealed class DefineMaterialCommand
{
    [JsonPropertyName("cmd")]
    public string Command { get; set; } = "define_material";

    [JsonPropertyName("object")]
    public string ObjectName { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "matte";

    [JsonPropertyName("base_material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string BaseMaterial { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, object> Parameters { get; set; } = new();
}

/// <summary>
/// Ok defaults to false, so a reply that lacks "ok" reads as a failure.
/// </summary>
public class ControlReply
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }
}

/// <summary>
/// Adds the material's resolved details. Parameters comes back as a list of names, not the
/// name-to-value map that was sent.
/// </summary>
public sealed class DefineMaterialReply : ControlReply
{
    [JsonPropertyName("material")]
    public string Material { get; set; }

    [JsonPropertyName("object")]
    public string ObjectName { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("base_material")]
    public string BaseMaterial { get; set; }

    [JsonPropertyName("parameters")]
    public List<string> Parameters { get; set; }
}

/// <summary>
/// Lists the meshes reported by an apply, together with a count of scene property blocks.
/// </summary>
public sealed class ApplyReply : ControlReply
{
    [JsonPropertyName("meshes")]
    public List<string> Meshes { get; set; }

    [JsonPropertyName("scene_prop_blocks")]
    public int ScenePropertyBlocks { get; set; }
}
