/*
 * Reads the active viewport's camera, display flags, rendering effects and HDRI settings as plain
 * objects, and applies validated parameter sets back onto them. Each getter returns its values
 * together with the McpParameter descriptors it accepts and usage notes. Each setter validates the
 * JSON against the same descriptors and routes the name/value pairs to the object that owns them:
 * the camera pose, the viewport, the application effects, the render settings store or the HDRI
 * image. It then marks the open context modified, repaints all views and returns the matching
 * getter's result, so the caller sees the state after the change.
 */
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SolidsSharp.Core;
using Teltazo.OpenGL;
using Teltazo.Imaging;
using Avalonia;

namespace Teltazo.AvaloniaUI;

internal static class McpViewService
{
    /// <summary>
    /// GetViewport reports this list as fields, and SetViewport validates its input against it; the
    /// UpLock choices map to axes through LockAxis.
    /// </summary>
    static readonly McpParameter[] ViewFields =
    [
        McpParameter.Vector("Eye"), McpParameter.Vector("Target"), McpParameter.Vector("Up"),
        McpParameter.Number("ViewAngle", .01, 179), McpParameter.Number("ViewSize", 1e-6, 1e10),
        McpParameter.Boolean("Perspective"),
        McpParameter.Enum<PredefinedViews>("PredefinedView"), McpParameter.Boolean("Fit"),
        McpParameter.Boolean("ShowGrid"), McpParameter.Boolean("ShowOrigin"),
        McpParameter.Boolean("ShowXYZAxes"), McpParameter.Boolean("ShowBuildVolume"),
        McpParameter.Choice("UpLock", "Free", "+X", "+Y", "+Z", "-X", "-Y", "-Z"),
        McpParameter.Boolean("LockHeight"), McpParameter.Boolean("LockDistance")
    ];

    /// <summary>
    /// These flags are read from and applied to the active Viewport object itself, unlike Effects.
    /// </summary>
    static readonly McpParameter[] ViewDisplay =
    [
        McpParameter.Boolean("TextureEnabled"), McpParameter.Boolean("PreciseRenderer"),
        McpParameter.Boolean("DisplayWireframe"), McpParameter.Boolean("DisplayInteriorEdges")
    ];

    /// <summary>
    /// ShaderStyle is kept apart from the other lists because SetVulkan applies it to each visible
    /// geometric object, parsing the chosen string as ShaderDisplayStyle.
    /// </summary>
    static readonly McpParameter Style =
        McpParameter.Choice("ShaderStyle", "Default", "Phong", "HDRI", "Occlusion",
            "TransparentOcclusion", "OrenNayerOcclusionShader", "OrenNayerMaterials", "Clay",
            "Chrome", "Normal", "Cavity", "VertexNormalLines");

    /// <summary>
    /// These are applied to Global.PlatformSettings.ViewportEffects, an application-wide settings
    /// object rather than the active viewport.
    /// </summary>
    static readonly McpParameter[] Effects =
    [
        McpParameter.Boolean("GroundEnabled"), McpParameter.Boolean("GroundShadowsEnabled"),
        McpParameter.Boolean("SurfaceShadowsEnabled"), McpParameter.Boolean("GroundReflectionsEnabled"),
        McpParameter.Enum<ViewportGroundPlacement>("GroundPlacement"),
        McpParameter.Choice("AmbientOcclusionMode", "Off", "RayTraced"),
        McpParameter.Number("GroundOffsetPercent", 0, 100),
        McpParameter.Number("SurfaceShadowAmount", 0, 1), McpParameter.Number("ShadowAmount", 0, 1),
        McpParameter.Number("ReflectionAmount", 0, 1), McpParameter.Number("ReflectionRoughness", 0, 1),
        McpParameter.Number("ReflectionFadePercent", 1, 100),
        McpParameter.Number("AoStrength", 0, 1), McpParameter.Number("AoRadiusPercent", 0, 5),
        McpParameter.Integer("SampleLimit", 1, 4096), McpParameter.Integer("IdleDelayMilliseconds", 0, 10000),
        McpParameter.Number("ShadowLightHeightPercent", 25, 1000),
        McpParameter.Number("ShadowLightOutwardPercent", 0, 300),
        McpParameter.Number("ShadowLightRotationDegrees", -180, 180)
    ];

    /// <summary>
    /// These are applied to the open context's HDRI image, and SetHdri rejects them when no image
    /// is loaded.
    /// </summary>
    static readonly McpParameter[] Hdri =
    [
            McpParameter.Number("MapRotation", -360, 360), McpParameter.Number("MapTilt", -180, 180),
            McpParameter.Number("DiffuseStrength", 0, 100), McpParameter.Number("DiffuseGamma", .01, 10),
            McpParameter.Number("SpecularExposure", 0, 100), McpParameter.Number("SpecularGamma", .01, 10),
            McpParameter.Integer("DiffuseSpread", 0, 10), McpParameter.Integer("Quality", 0, 8)
        ];

    /// <summary>
    /// These are kept in the render settings store, not the HDRI image, so SetHdri accepts them
    /// even when no HDRI is loaded.
    /// </summary>
    static readonly McpParameter[] Background =
    [
            McpParameter.Number("HdriBackgroundZoomPercent", 10, 500),
            McpParameter.Boolean("ViewportHdriBackground")
        ];

    /// <summary>
    /// These are applied to the store's ViewportHdriGround object and arrive separately, as
    /// groundParameters.
    /// </summary>
    static readonly McpParameter[] Ground =
    [
            McpParameter.Boolean("Enabled"), McpParameter.Number("EnvironmentSizePercent", 1, 10_000),
            McpParameter.Number("CaptureHeightPercent", 1, 1000),
            McpParameter.Number("FloorBoundaryDegrees", 1, 80),
            McpParameter.Number("OffsetXPercent", -10000, 10000),
            McpParameter.Number("OffsetYPercent", -10000, 10000),
            McpParameter.Number("FloorOffsetPercent", -1000, 1000)
        ];

    /// <summary>
    /// The viewport and Vulkan methods go through this, so a missing viewport or camera raises
    /// InvalidOperationException before any change is made.
    /// </summary>
    static Viewport View =>
        Global.ActiveViewport is { Camera: not null } viewport
            ? viewport
            : throw new InvalidOperationException("No active viewport camera is available.");

    static double[] Pack(IwVector3d v) => [v.x, v.y, v.z];
    /// <summary>
    /// Expects a double[] with at least three elements in x, y, z order, matching what Pack
    /// produces.
    /// </summary>
    static IwCameraVector Vector(object value)
    {
        var v = (double[])value;
        return new(v[0], v[1], v[2]);
    }
    /// <summary>
    /// "Free", or any unlisted text, yields null, which SetViewport passes to SetUpLock unchanged.
    /// </summary>
    static IwCameraVector? LockAxis(string value) => value switch
    {
        "+X" => new(1, 0, 0),
        "+Y" => new(0, 1, 0),
        "+Z" => new(0, 0, 1),
        "-X" => new(-1, 0, 0),
        "-Y" => new(0, -1, 0),
        "-Z" => new(0, 0, -1),
        _ => null
    };

    /// <summary>
    /// Vectors are packed as [x, y, z] arrays, the same shape that SetViewport accepts for Eye,
    /// Target and Up.
    /// </summary>
    internal static object GetViewport()
    {
        var view = View; var camera = view.Camera!; var c = camera.NavigationControls;
        return new
        {
            viewportId = view.UniqueGUID,
            modelUnits = Global.OpenContext.ModelUnits.ToString(),
            eye = Pack(camera.EyePoint), target = Pack(camera.LookAtPoint), up = Pack(camera.UpVector),
            viewAngle = camera.CameraDefinition.ViewAngleDeg, viewSize = camera.CameraDefinition.ViewSize,
            perspective = camera.IsPerspectiveProjection,
            viewportWidth = view.Width, viewportHeight = view.Height, showGrid = view.ShowGrid,
            showOrigin = view.ShowOrigin, showXYZAxes = view.ShowXYZAxes,
            showBuildVolume = view.ShowBuildVolume, upLock = c.UpLock, lockHeight = c.LockHeight,
            lockDistance = c.LockDistance, fields = ViewFields,
            notes = "Eye/Target and ViewSize use model units. Explicit poses establish new lock anchors. PredefinedView cannot be combined with Eye/Target/Up. Fit frames visible geometry."
        };
    }

    /// <summary>
    /// Pose changes are built on a captured copy and validated before being written, so a rejected
    /// pose leaves the camera untouched. The predefined orientation, locks, flags and Fit are
    /// applied only after that.
    /// </summary>
    internal static object SetViewport(JsonElement parameters)
    {
        var v = McpParameter.Validate(parameters, ViewFields);
        var view = View; var camera = view.Camera!;
        var pose = IwCameraPose.Capture(camera.CameraDefinition);
        if (v.ContainsKey("PredefinedView") && new[]{"Eye","Target","Up"}.Any(v.ContainsKey))
            throw new ArgumentException("PredefinedView cannot be combined with Eye, Target or Up.");
        // If only Target is given, eye stays null and the current eye is kept; if only Eye is
        // given, the current look-at point is kept.
        if (v.TryGetValue("Eye", out var eye) || v.ContainsKey("Target"))
            pose = pose.WithPoints(eye != null ? Vector(eye) : pose.Eye, v.TryGetValue("Target", out var tg) ? Vector(tg) : pose.LookAt);
        // Up is applied after the eye and target change, so it works on the updated pose.
        if (v.TryGetValue("Up", out var up)) pose = pose.WithUpVector(Vector(up));
        if (v.TryGetValue("ViewAngle", out var angle)) pose = pose with { ViewAngle = (double)angle };
        if (v.TryGetValue("ViewSize", out var size)) pose = pose with { ViewSize = (double)size };
        if (v.TryGetValue("Perspective", out var perspective)) pose = pose with { Perspective = (bool)perspective };
        pose.Validate();
        // The camera keeps its current aspect ratio; only the pose values come from the request.
        camera.CameraDefinition = pose.ToCamera(camera.CameraDefinition.AspectRatio);
        // This runs after the new definition is written, so the standard orientation replaces the
        // placement while keeping its origin.
        if (v.TryGetValue("PredefinedView", out var standardView))
            camera.CameraPlacement = StandardViewOrientation.Create(
                Enum.Parse<PredefinedViews>((string)standardView), camera.CameraPlacement.Origin,
                Global.EffectiveUpDirection);
        if (v.TryGetValue("UpLock", out var lockValue))
            camera.NavigationControls.SetUpLock(LockAxis((string)lockValue));
        if (v.TryGetValue("LockHeight", out var lockHeight)) camera.NavigationControls.SetHeightLock((bool)lockHeight);
        if (v.TryGetValue("LockDistance", out var lockDistance)) camera.NavigationControls.SetDistanceLock((bool)lockDistance);
        // Each flag is set by reflection, so every name here must match a public settable property
        // on Viewport.
        foreach (var name in new[]{"ShowGrid","ShowOrigin","ShowXYZAxes","ShowBuildVolume"})
            if (v.TryGetValue(name, out var value)) typeof(Viewport).GetProperty(name)!.SetValue(view, value);
        // Fit runs after every other change, so it frames geometry from the final orientation;
        // when Fit is false or absent, nothing happens here.
        if (v.TryGetValue("Fit", out var fit) && (bool)fit) view.Zoom(false, false);
        camera.CameraChanged(true);
        Global.OpenContext.IsContextModified = true;
        Global.RepaintAllViews();
        return GetViewport();
    }

    /// <summary>
    /// visibleGeometry groups visible geometric objects by shader style name; e.g. three Clay
    /// objects and one Default object give two entries, with counts 3 and 1.
    /// </summary>
    internal static object GetVulkan() => new
    {
        renderEngine = Graphics.ActiveRenderEngine.ToString(), vulkan = Graphics.Vulkan != null,
        rayTracingAvailable = Graphics.Vulkan?.ViewportRayTracingAvailable == true,
        display = McpParameter.Read(View, ViewDisplay),
        effects = McpParameter.Read(Global.PlatformSettings.ViewportEffects, Effects),
        visibleGeometry = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree()
            .OfType<AbsGeometricObject>().GroupBy(g => g.ShaderDisplay.ToString())
            .Select(g => new{shaderStyle=g.Key,count=g.Count()}).ToArray(),
        fields = ViewDisplay.Concat(Effects).Append(Style).ToArray(),
        notes="ShaderStyle changes visible objects. Display flags belong to the active viewport. Effects are application settings; RayTraced AO falls back to SSAO when hardware ray tracing is unavailable."
    };

    internal static object SetVulkan(JsonElement parameters)
    {
        // All three groups are validated in one pass and then split by name between the viewport,
        // the application effects and the geometry.
        var values = McpParameter.Validate(parameters, ViewDisplay.Concat(Effects).Append(Style).ToArray());
        var view = View;
        var effectValues = values.Where(p => Effects.Any(f => f.Name == p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        // A request that sets any of these three to true fails before anything is applied when
        // there is no Vulkan device or it lacks viewport ray tracing; setting them to false is
        // still allowed.
        if (!(Graphics.Vulkan?.ViewportRayTracingAvailable ?? false) &&
            new[] { "GroundShadowsEnabled", "GroundReflectionsEnabled", "SurfaceShadowsEnabled" }
                .Any(name => values.TryGetValue(name, out var value) && (bool)value))
            throw new InvalidOperationException(
                "The active Vulkan device does not support the requested ray-traced shadows/reflections.");
        McpParameter.Apply(view, values.Where(p => ViewDisplay.Any(f => f.Name == p.Key))
            .ToDictionary(p => p.Key, p => p.Value));
        McpParameter.Apply(
            Global.PlatformSettings.ViewportEffects,
            effectValues);
        // Each visible geometric object gets the style and has its graphics invalidated so it
        // redraws; hidden objects keep their style.
        if (values.TryGetValue("ShaderStyle", out var shader)) {
            var style = Enum.Parse<ShaderDisplayStyle>((string)shader);
            foreach (var g in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree()
                .OfType<AbsGeometricObject>()) { g.ShaderDisplay = style; g.Invalidate(ValidationTypes.AllGraphics); }
        }
        Global.OpenContext.IsContextModified = true;
        Global.RepaintAllViews();
        return GetVulkan();
    }

    internal static object GetHdri()
    {
        // hdri and fileName are null when no image is loaded, but the background and ground
        // settings are still read from the store.
        var hdri = Global.OpenContext?.m_HDRIImage;
        var blender = BlenderRenderSettingsStore.Load();
        return new
        {
            fileName = hdri?.HDRIFIleName, hdri = hdri == null ? null : McpParameter.Read(hdri, Hdri),
            background = McpParameter.Read(blender, Background),
            ground = McpParameter.Read(blender.ViewportHdriGround, Ground),
            fields = Hdri.Concat(Background).ToArray(), groundFields = Ground,
            notes = "Use import_hdri for .hdr/.exr. Ground parameters go in groundProjection. ResetGroundToScene captures fixed placement; BackgroundMode in render settings controls the backdrop."
        };
    }

    /// <summary>
    /// Either parameter object may be empty, so ground settings or a reset can be sent alone; the
    /// call fails only when all three are absent.
    /// </summary>
    internal static object SetHdri(JsonElement parameters, JsonElement groundParameters, bool resetGround)
    {
        var values = parameters.EnumerateObject().Any()
            ? McpParameter.Validate(parameters, Hdri.Concat(Background).ToArray())
            : new Dictionary<string, object?>();
        // A ground argument that is missing or is not an object counts as no ground changes.
        var ground = groundParameters.ValueKind == JsonValueKind.Object && groundParameters.EnumerateObject().Any()
            ? McpParameter.Validate(groundParameters, Ground)
            : new Dictionary<string, object?>();
        if (values.Count + ground.Count == 0 && !resetGround)
            throw new ArgumentException("Supply HDRI settings or ground projection settings.");
        var hdri = Global.OpenContext.m_HDRIImage;
        var hdriValues = values.Where(p => Hdri.Any(f => f.Name == p.Key)).ToDictionary(p => p.Key, p => p.Value);
        // Only the HDRI image values need a loaded image; background and ground values go ahead
        // without one.
        if (hdriValues.Count > 0 && hdri == null) throw new InvalidOperationException("Import an HDRI first.");
        // Changes go to a validated copy that is saved only at the end, so a throw before Save
        // leaves the stored settings unchanged.
        var blender = BlenderRenderSettingsStore.Load().ValidatedCopy();
        McpParameter.Apply(blender, values.Where(p => Background.Any(f => f.Name == p.Key)).ToDictionary(p => p.Key, p => p.Value));
        if (resetGround && !blender.ViewportHdriGround.ResetToScene())
            throw new InvalidOperationException("No visible geometry is available to anchor the HDRI floor.");
        // Enabling the ground with no anchor captures one from the scene, before the given values
        // are applied over it; unlike the explicit reset, a failure here is ignored.
        if (ground.TryGetValue("Enabled", out var enabled) && (bool)enabled &&
            blender.ViewportHdriGround.Anchor == null)
            blender.ViewportHdriGround.ResetToScene();
        // These values are applied after any reset or automatic capture, so they override the
        // captured placement.
        McpParameter.Apply(blender.ViewportHdriGround, ground);
        // Notifications are turned off while several properties change. On failure the earlier
        // values are written back before rethrowing, and the original notification flag is
        // restored in every case.
        if (hdri != null) {
            var before = McpParameter.Read(hdri, Hdri);
            var notifications = hdri.Notifications;
            try {
                hdri.Notifications = false;
                McpParameter.Apply(hdri, hdriValues);
                // The texture is rebuilt only when one of these four settings was supplied;
                // changes to the other HDRI values skip the rebuild.
                if (hdriValues.Keys.Any(k => k is "DiffuseSpread" or "DiffuseGamma" or "SpecularGamma" or "Quality"))
                    GlobalCore.UICallback.AddTextureFromHDRI(hdri, true, true);
            } catch { McpParameter.Apply(hdri, before); throw; }
            finally { hdri.Notifications = notifications; }
        }
        BlenderRenderSettingsStore.Save(blender);
        Global.OpenContext.IsContextModified = true;
        Global.RepaintAllViews();
        return GetHdri();
    }
}
