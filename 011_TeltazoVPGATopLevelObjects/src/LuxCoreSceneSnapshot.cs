/*
 * Records the LuxCore command stream from one render setup pass and writes it out as a movable
 * scene folder, plus per-frame pose files that later relight the scene without resending geometry.
 * The constructor first stores the up axis, the scene pivot, the volume clippers and each visible
 * object's transform and opacity. Capture then installs Record as the command recorder while the
 * renderer uploads meshes. Record rewrites file references to bundle-relative paths and keeps mesh
 * payloads in memory, and WriteRemoteScene writes both to disk. Either WriteRemoteFrame overload
 * can then write a camera, one transform and opacity per captured object, and a volume-clipper
 * frame.
 */
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Captures the exact LuxCore command stream emitted by the VPGA renderer and
/// applies small transform overrides for server-side transform relighting.
/// </summary>
public sealed class LuxCoreSceneSnapshot : IRemoteSceneSnapshot
{
    private readonly List<JsonObject> commands = [];
    private readonly Dictionary<string, byte[]> payloads = [];
    private readonly Dictionary<string, string> assets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Taken once at construction, so every later conversion uses the up direction the scene was
    /// captured with.
    /// </summary>
    private readonly WorldUpAxis upAxis = Global.EffectiveUpDirection;
    /// <summary>
    /// Keyed by object GUID: the transform at capture, the opacity derived from the transparency
    /// percentage, and the animation preview opacity.
    /// </summary>
    private readonly Dictionary<Guid, (AssemblyTransformSnapshot Transform, double BaseOpacity, double AnimationOpacity)> objects = [];
    private readonly double backgroundZoom;
    /// <summary>
    /// Turntable pivot, stored as Z-up x, y, z taken from the scene bounding box.
    /// </summary>
    private readonly double[] pivot;
    /// <summary>
    /// Maps uploaded mesh names of the form Object_ plus 32 hex digits to the GUID parsed from
    /// them, for the volume-clipper frame files.
    /// </summary>
    private readonly Dictionary<string, Guid> clipperTargets = [];
    private readonly RenderVolumeClippers volumeClippers;
    /// <summary>
    /// Last cameraEyeTarget header recorded, or null if none was sent; the turntable frame reuses
    /// it.
    /// </summary>
    private JsonObject? camera;

    private LuxCoreSceneSnapshot(BlenderRenderSettings settings)
    {
        volumeClippers = RenderVolumeClippers.Capture(default);
        backgroundZoom = settings.HdriBackgroundZoomPercent;
        var center = RenderCoordinateSystem.ToZUp(Global.OpenContext.GraphicObjContainer.GetSceneBBox().Evaluate(0.5, 0.5, 0.5), upAxis);
        pivot = [center.x, center.y, center.z];
        // With transparency on, 40 percent gives a base opacity of 0.6, and the clamp keeps the
        // result in 0 to 1; with transparency off the base opacity is 1.
        foreach (var part in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(true).OfType<AbsGeometricObject>())
            objects[part.UniqueGUID] = (AssemblyTransformSnapshot.Capture(part),
                part.UseTransparency ? Math.Clamp(1d - part.Transparency / 100d, 0d, 1d) : 1d,
                part.AnimationPreviewOpacity);
    }

    public static LuxCoreSceneSnapshot Capture(BlenderRenderSettings settings, Action configure)
    {
        var snapshot = new LuxCoreSceneSnapshot(settings);
        using (LuxCoreSender.CaptureCommands(snapshot.Record))
        {
            // configure runs inside the recording scope, so any commands it sends are captured as
            // well.
            configure();
            var upright = settings.ResolvedCopy();
            // Geometry is recorded upright; turntable frames supply the rotation later.
            upright.TurntableAngleDegrees = 0;
            // A zero return from the mesh upload counts as an empty scene and aborts the capture.
            if (LuxCoreInterface.SendMeshesToLuxCore(8765, false, false,
                    upright.RenderLinesAsTubes ? upright.LineTubeRadius : 0,
                    upright.RenderVerticesAsSpheres ? upright.VertexSphereRadius : 0,
                    upright.LineAppearance, upright.VertexAppearance, false, upright) == 0)
                throw new InvalidOperationException("The scene has no renderable geometry for LuxCore.");
        }
        return snapshot;
    }

    /// <summary>
    /// Handles each captured command and always answers Ok, so the sender carries on as if a live
    /// server had replied.
    /// </summary>
    private LuxCoreReply Record(object header, Action<Stream>? writePayload)
    {
        var node = JsonSerializer.SerializeToNode(header)!.AsObject();
        var command = node["cmd"]?.GetValue<string>() ?? node["Command"]?.GetValue<string>();
        if (string.Equals(command, "upload_mesh", StringComparison.OrdinalIgnoreCase))
        {
            string? meshName = node["MeshName"]?.GetValue<string>() ?? node["mesh_name"]?.GetValue<string>();
            // The prefix plus 32 characters is 39 characters; those 32 characters must parse as a
            // hyphen-free N-format GUID, or the mesh is not tracked.
            if (meshName?.StartsWith("Object_", StringComparison.Ordinal) == true && meshName.Length >= 39
                && Guid.TryParseExact(meshName.Substring(7, 32), "N", out var volumeClipperOwner))
                clipperTargets[meshName] = volumeClipperOwner;
        }
        if (string.Equals(command, "cameraEyeTarget", StringComparison.OrdinalIgnoreCase))
        {
            // The camera is kept apart and never added to the command list.
            camera = node;
            return new LuxCoreReply { Ok = true };
        }

        // File references under file or path are made absolute, must exist, and are replaced by
        // bundle-relative paths.
        foreach (var key in new[] { "file", "path" })
        {
            var path = node[key]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(path)) continue;
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("Missing LuxCore scene asset.", path);
            // Volume-clipper data is read now into one fixed payload entry, so a later
            // volume_clippers command replaces it.
            if (command == "volume_clippers")
            {
                const string relative = "assets/volume-clippers.bin";
                payloads[relative] = File.ReadAllBytes(path);
                node[key] = relative;
                continue;
            }
            // Assets are deduplicated by full path, ignoring case; the third distinct file,
            // sky.hdr, becomes assets/00002.hdr.
            if (!assets.TryGetValue(path, out var bundlePath))
            {
                bundlePath = "assets/" + assets.Count.ToString("D5") + Path.GetExtension(path);
                assets[path] = bundlePath;
            }
            node[key] = bundlePath;
        }

        string? payloadPath = null;
        if (writePayload != null)
        {
            // Numbered by the current payload count, which includes any volume-clipper entry: with
            // three entries, the next is meshes/000003.bin.
            payloadPath = "meshes/" + payloads.Count.ToString("D6") + ".bin";
            using var payload = new MemoryStream();
            writePayload(payload);
            payloads.Add(payloadPath, payload.ToArray());
        }
        // Pairs the rewritten header with its payload path, or with null when the command had no
        // payload.
        commands.Add(new JsonObject { ["Header"] = node, ["Payload"] = payloadPath });
        // Echoes the header name, or else object with _mat appended; when both are absent, the
        // string concatenation yields just _mat.
        var material = node["name"]?.GetValue<string>() ?? node["object"]?.GetValue<string>() + "_mat";
        return new LuxCoreReply { Ok = true, Material = material, Texture = material };
    }

    /// <summary>
    /// Writes luxcore.scene.json, then copies each asset and writes each payload under its bundle
    /// path; cancellation is checked before each file, so a cancelled call can leave a partial
    /// folder.
    /// </summary>
    public void WriteRemoteScene(string directory, CancellationToken token)
    {
        Directory.CreateDirectory(directory);
        WriteJson(Path.Combine(directory, "luxcore.scene.json"), new { version = 1, commands });
        foreach (var (source, bundlePath) in assets)
        {
            token.ThrowIfCancellationRequested();
            var destination = Path.Combine(directory, bundlePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
        }
        foreach (var (path, bytes) in payloads)
        {
            token.ThrowIfCancellationRequested();
            var destination = Path.Combine(directory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, bytes);
        }
    }
    /// <summary>
    /// Turntable frame: every object gets the same rotation about the pivot, and the recorded
    /// camera is written unchanged.
    /// </summary>
    public void WriteRemoteFrame(string directory, double angleDegrees = 0, string axis = "Z")
    {
        var pivotVector = new Vector3((float)pivot[0], (float)pivot[1], (float)pivot[2]);
        var axisVector = axis == "X" ? Vector3.UnitX : axis == "Y" ? Vector3.UnitY : Vector3.UnitZ;
        // System.Numerics multiplies row vectors, so a point is shifted to the pivot-relative
        // origin, rotated, then shifted back; 450 degrees reduces to 90 before the conversion to
        // radians.
        var matrix = Matrix4x4.CreateTranslation(-pivotVector)
            * Matrix4x4.CreateFromAxisAngle(axisVector, (float)(angleDegrees % 360d * Math.PI / 180d))
            * Matrix4x4.CreateTranslation(pivotVector);
        // Row-major order, so the translation is in entries 12 to 14.
        var transform = new double[] { matrix.M11, matrix.M12, matrix.M13, matrix.M14, matrix.M21, matrix.M22, matrix.M23, matrix.M24,
            matrix.M31, matrix.M32, matrix.M33, matrix.M34, matrix.M41, matrix.M42, matrix.M43, matrix.M44 };
        WriteFrame(directory, camera, objects.Select(pair => new
        {
            id = pair.Key.ToString("N"), path = pair.Value.Transform.OccurrencePath, transform, opacity = pair.Value.BaseOpacity * pair.Value.AnimationOpacity
        }).ToArray());
        volumeClippers.Write(Path.Combine(directory, "volume-clipper-frame.bin"), clipperTargets, false, null, matrix);
    }

    /// <summary>
    /// Animation frame: the camera comes from the given definition, and each object's transform is
    /// its delta from the pose captured at construction.
    /// </summary>
    public void WriteRemoteFrame(string directory, IwCamera definition, int width, int height,
        IReadOnlyDictionary<Guid, IwAxis2Placement> animationDeltas,
        IReadOnlyDictionary<Guid, double>? animationOpacities = null)
    {
        double[] Vector(IwVector3d vector)
        {
            var g = RenderCoordinateSystem.ToZUp(vector, upAxis); return [g.x, g.y, g.z];
        }
        var camera = new Camera();
        camera.SetCameraDefinition(definition);
        // The orthographic width written is twice the first value from GetWidthAndHeight.
        camera.GetWidthAndHeight(out var orthoWidth, out _);
        var update = JsonSerializer.SerializeToNode(new CameraUpdate {
            Eye = Vector(camera.EyePoint), Target = Vector(camera.LookAtPoint), Up = Vector(camera.UpVector),
            Fov = RenderCoordinateSystem.HorizontalFieldOfViewDegrees(camera), Width = width, Height = height,
            Projection = camera.IsPerspectiveProjection ? "perspective" : "orthographic",
            OrthographicWidth = 2d * orthoWidth, BackgroundZoomPercent = backgroundZoom, Axis = "horizontal"
        })!.AsObject();
        // Opacity here uses only the supplied animation opacities, each defaulting to 1, in place
        // of the animation opacity captured at construction.
        WriteFrame(directory, update, objects.Select(pair => new
        {
            id = pair.Key.ToString("N"),
            path = pair.Value.Transform.OccurrencePath,
            transform = DeltaMatrix(pair.Value.Transform.DeltaFromCapture(animationDeltas)),
            opacity = pair.Value.BaseOpacity * (animationOpacities?.GetValueOrDefault(pair.Key, 1d) ?? 1d)
        }).ToArray());
        volumeClippers.Write(Path.Combine(directory, "volume-clipper-frame.bin"), clipperTargets, false,
            animationDeltas ?? new Dictionary<Guid, IwAxis2Placement>());
    }

    /// <summary>
    /// Maps the origin and the three unit points into editor space, applies the matrix, maps them
    /// back to Z-up and reads the axes as differences from the moved origin. With up axis Y and an
    /// identity matrix, (1,0,0) becomes (1,0,0) again, so the result is the identity in the same
    /// row-major layout as the turntable matrix.
    /// </summary>
    private double[] DeltaMatrix(IwMatrix matrix)
    {
        IwVector3d Point(IwVector3d value)
        {
            var z = RenderCoordinateSystem.FromZUp(value, upAxis);
            // Row vector times matrix, with the translation taken from row 3.
            var transformed = new IwVector3d(
                z.x * matrix[0, 0] + z.y * matrix[1, 0] + z.z * matrix[2, 0] + matrix[3, 0],
                z.x * matrix[0, 1] + z.y * matrix[1, 1] + z.z * matrix[2, 1] + matrix[3, 1],
                z.x * matrix[0, 2] + z.y * matrix[1, 2] + z.z * matrix[2, 2] + matrix[3, 2]);
            return RenderCoordinateSystem.ToZUp(transformed, upAxis);
        }
        var origin = Point(new IwVector3d(0, 0, 0));
        var axisX = Point(new IwVector3d(1, 0, 0)) - origin;
        var axisY = Point(new IwVector3d(0, 1, 0)) - origin;
        var axisZ = Point(new IwVector3d(0, 0, 1)) - origin;
        return [
            axisX.x, axisX.y, axisX.z, 0, axisY.x, axisY.y, axisY.z, 0, axisZ.x, axisZ.y, axisZ.z, 0,
            origin.x, origin.y, origin.z, 1
        ];
    }

    /// <summary>
    /// Writes luxcore.frame.json; view may be null when no camera was recorded.
    /// </summary>
    private static void WriteFrame(string directory, JsonObject? view, object poses)
    {
        Directory.CreateDirectory(directory);
        WriteJson(Path.Combine(directory, "luxcore.frame.json"), new { version = 1, camera = view, poses });
    }

    /// <summary>
    /// Converts every line ending to CRLF, adds a final CRLF and writes UTF-8 without a byte order
    /// mark; collapsing existing CRLF to LF first keeps it from becoming a doubled line break.
    /// </summary>
    private static void WriteJson(string path, object value)
        => File.WriteAllText(path, JsonSerializer.Serialize(value,
            new JsonSerializerOptions { WriteIndented = true }).Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n",
            new System.Text.UTF8Encoding(false));
}
