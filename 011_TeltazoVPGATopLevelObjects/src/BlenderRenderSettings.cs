/*
 * Holds the options for an offline render and turns them into a consistent set. ValidatedCopy
 * builds a new instance with the engine id, enums, sizes, colors and ratios forced into range.
 * ResolvedCopy or GetResolvedResolution then fixes the output size from the resolution mode,
 * reading the live framebuffer for the viewport-relative modes. Beauty and per-pass layer sample
 * counts are derived from Quality. FreezeHdriGroundProjection captures the ground pose once and
 * keeps it while the viewport camera moves. The watermark flag, ground anchor, turntable angle and
 * axis, and the computed sample counts are left out of JSON.
 */
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Teltazo.VPGATopLevelObjects;

public sealed class BlenderRenderSettings
{
    /// <summary>
    /// Engine ids are compared after trimming and ignoring case. CYCLES_DIRECT is both the default
    /// and the value ValidatedCopy uses for a blank or KeyShot engine id.
    /// </summary>
    public const string DefaultRenderEngineId = "CYCLES_DIRECT";
    public const string BlenderCyclesRenderEngineId = "CYCLES";
    public const string LuxCoreHeadlessRenderEngineId = "LUXCORE_HEADLESS";
    public const string KeyShotRenderEngineId = "KEYSHOT";
    public const double DefaultHdriDiffusePercentile = 0.0;
    public const int DefaultDiffuseBounces = 4;
    public const double DefaultContactOcclusionStrength = 1.0;
    public const double DefaultContactOcclusionDistancePercent = 2.0;

    /// <summary>
    /// Ignored by both the JSON and the XML serializer, so the watermark flag is not saved, but
    /// ValidatedCopy still carries it across.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [XmlIgnore]
    public bool? TrialWatermark { get; set; }

    /// <summary>
    /// Returns true for the default, Cycles and LuxCore headless ids with any case and surrounding
    /// spaces, so " cycles " passes. A null id stays null and returns false. ValidatedCopy uses
    /// this to drop the Production capture preset for other engines.
    /// </summary>
    public static bool SupportsProductionCapture(string engineId)
    {
        string normalized = engineId?.Trim().ToUpperInvariant();
        return normalized == DefaultRenderEngineId
            || normalized == BlenderCyclesRenderEngineId
            || normalized == LuxCoreHeadlessRenderEngineId;
    }

    public static bool IsLuxCoreHeadlessEngine(string engineId) =>
        string.Equals(engineId?.Trim(), LuxCoreHeadlessRenderEngineId, StringComparison.OrdinalIgnoreCase);

    public static bool IsKeyShotEngine(string engineId) =>
        string.Equals(engineId?.Trim(), KeyShotRenderEngineId, StringComparison.OrdinalIgnoreCase);

    public string RenderEngineId { get; set; } = DefaultRenderEngineId;
    /// <summary>
    /// Defaults to CPU on macOS and CUDA elsewhere. ValidatedCopy keeps only the exact upper-case
    /// names CUDA, OPTIX, CPU or METAL and turns anything else into CUDA.
    /// </summary>
    public string CyclesDirectDevice { get; set; } = OperatingSystem.IsMacOS() ? "CPU" : "CUDA";
    public RenderCapturePreset CapturePreset { get; set; }
    public BlenderRenderQuality Quality { get; set; } = BlenderRenderQuality.High;
    /// <summary>
    /// These percentages feed GetLayerSampleCount. Only 0, 25, 50 and 100 are kept; any other value
    /// becomes 25.
    /// </summary>
    public int AmbientOcclusionSamplesPercent { get; set; } = 25;
    public int GroundShadowSamplesPercent { get; set; } = 25;
    public int GroundReflectionSamplesPercent { get; set; } = 25;
    public BlenderResolutionMode ResolutionMode { get; set; } = BlenderResolutionMode.FullHd1080;
    /// <summary>
    /// Width and Height apply only when ResolutionMode matches none of the named modes.
    /// ValidatedCopy first clamps both to 64..16384.
    /// </summary>
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public BlenderBackgroundMode BackgroundMode { get; set; } = BlenderBackgroundMode.Hdri;
    public double HdriBackgroundZoomPercent { get; set; } = 100.0;
    public double HdriDiffusePercentile { get; set; } = DefaultHdriDiffusePercentile;
    public bool ViewportHdriBackground { get; set; } = true;
    public bool AmbientOcclusionOnly { get; set; }
    public ViewportHdriGroundSettings ViewportHdriGround { get; set; } = new ViewportHdriGroundSettings();
    public bool OpenEachRenderInNewWindow { get; set; }

    /// <summary>
    /// Captures the ground pose when opening the render editor. HDRI film captures
    /// should not change brightness merely because the interactive viewport camera moved.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public HdriGroundProjection HdriGroundAnchor { get; set; }

    /// <summary>
    /// Pins the ground projection used for HDRI captures. It acts only when the ground is enabled,
    /// the background is HDRI and the render is not ambient-occlusion-only. In that case it seeds
    /// the ground anchor from the scene if none exists and stores its placement. Under any other
    /// combination the stored anchor is cleared.
    /// </summary>
    public void FreezeHdriGroundProjection()
    {
        if (ViewportHdriGround.Enabled
            && BackgroundMode == BlenderBackgroundMode.Hdri
            && !AmbientOcclusionOnly)
        {
            if (ViewportHdriGround.Anchor == null)
                ViewportHdriGround.ResetToScene();
            // The null-coalescing assignment keeps a placement that was already captured, so
            // repeated calls ignore later placement changes until the anchor is cleared.
            HdriGroundAnchor ??= ViewportHdriGround.Placement;
        }
        else
        {
            HdriGroundAnchor = null;
        }
    }
    public string BackgroundImagePath { get; set; } = string.Empty;
    public double BackgroundRed { get; set; } = 0.12;
    public double BackgroundGreen { get; set; } = 0.12;
    public double BackgroundBlue { get; set; } = 0.12;
    public double GradientTopRed { get; set; } = 0.12;
    public double GradientTopGreen { get; set; } = 0.12;
    public double GradientTopBlue { get; set; } = 0.12;
    public double GradientBottomRed { get; set; } = 0.75;
    public double GradientBottomGreen { get; set; } = 0.75;
    public double GradientBottomBlue { get; set; } = 0.75;
    public double ExposurePercent { get; set; } = 100.0;
    public int CyclesDiffuseBounces { get; set; } = DefaultDiffuseBounces;
    public bool ContactOcclusionEnabled { get; set; } = true;
    public double ContactOcclusionStrength { get; set; } = DefaultContactOcclusionStrength;
    public double ContactOcclusionDistancePercent { get; set; } = DefaultContactOcclusionDistancePercent;
    public BlenderViewTransform ViewTransform { get; set; } = BlenderViewTransform.KhronosPbrNeutral;
    public BlenderAgxLook AgxLook { get; set; } = BlenderAgxLook.MediumHighContrast;
    public string PostProcessPresetName { get; set; } = string.Empty;
    public string PostProcessSettingsJson { get; set; } = string.Empty;
    public bool GroundPlaneEnabled { get; set; } = true;

    public bool RenderLinesAsTubes { get; set; }
    public RenderPrimitiveOptions PrimitiveOptions { get; set; } = new RenderPrimitiveOptions();
    public bool IncludeSilhouetteEdges { get; set; }
    public double LineTubeRadius { get; set; } = 0.1;
    public RenderPrimitiveAppearance LineAppearance { get; set; } = new RenderPrimitiveAppearance();
    public bool RenderVerticesAsSpheres { get; set; }
    public double VertexSphereRadius { get; set; } = 0.2;
    public RenderPrimitiveAppearance VertexAppearance { get; set; } = new RenderPrimitiveAppearance();
    public double GroundReflectivity { get; set; } = 1.0;

    /// <summary>
    /// Pure target azimuth source. The render pipeline renders before and after this
    /// absolute angle, then masks/scales/composites film contributions for each settled
    /// spin-turn segment.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double TurntableAngleDegrees { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string TurntableAxis { get; set; } = "Z";

    /// <summary>
    /// Maps each quality level to a beauty sample count that doubles per step, from 4 for Draft to
    /// 256 for Ultra. An undefined enum value falls back to 64, the same as High.
    /// </summary>
    public int GetSampleCount() => Quality switch
    {
        BlenderRenderQuality.Draft => 4,
        BlenderRenderQuality.BetterDraft => 8,
        BlenderRenderQuality.Standard => 16,
        BlenderRenderQuality.BetterStandard => 32,
        BlenderRenderQuality.High => 64,
        BlenderRenderQuality.VeryHigh => 128,
        BlenderRenderQuality.Ultra => 256,
        _ => 64
    };

    /// <summary>Beauty samples of the selected quality.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Samples => GetSampleCount();

    /// <summary>Samples of the ambient-occlusion pass; zero when that pass is off.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int AmbientOcclusionSamples => GetLayerSampleCount(AmbientOcclusionSamplesPercent);

    /// <summary>Renderer capture passes require 0%, 25%, 50%, or 100%.</summary>
    public static int ValidateLayerSamplesPercent(int percent) =>
        percent is 0 or 25 or 50 or 100 ? percent : 25;

    /// <summary>Per-pass caps keep film-mask progression separate from the beauty pass visual quality.</summary>
    public int GetLayerSampleCount(int percent)
    {
        // Snaps an unsupported percentage to 25 first, so 30 behaves like 25.
        percent = ValidateLayerSamplesPercent(percent);
        // Rounds the share of beauty samples up and never returns fewer than 16 unless the pass is
        // off. High (64) at 25% gives (1600 + 99) / 100 = 16. Draft (4) at 50% gives 2, which is
        // raised to 16. Ultra (256) at 25% gives 64.
        return percent == 0 ? 0 : Math.Max(16, (GetSampleCount() * percent + 99) / 100);
    }

    /// <summary>
    /// Builds a fresh instance instead of changing this one. Each copied value that is out of
    /// range, non-finite or undefined is replaced by a clamp or a default. Nested ground, primitive
    /// and appearance settings are created when null and validated through their own ValidatedCopy.
    /// ResolvedCopy and GetResolvedResolution both start from this copy.
    /// </summary>
    public BlenderRenderSettings ValidatedCopy()
    {
        // A blank id or a KeyShot id becomes CYCLES_DIRECT. Any other id is trimmed but keeps its
        // original case.
        string engine = string.IsNullOrWhiteSpace(RenderEngineId) || IsKeyShotEngine(RenderEngineId)
            ? DefaultRenderEngineId
            : RenderEngineId.Trim();
        // The Production preset survives only for engines accepted by SupportsProductionCapture;
        // otherwise Product is used. AmbientOcclusionOnly survives only for CYCLES or
        // CYCLES_DIRECT, and is dropped for CYCLES_DIRECT when its ambient-occlusion percent
        // validates to 0. An undefined view transform becomes Agx. The turntable axis is
        // upper-cased, and anything other than X or Y becomes Z.
        return new BlenderRenderSettings
        {
            TrialWatermark = TrialWatermark,
            RenderEngineId = engine,
            CyclesDirectDevice = CyclesDirectDevice is "CUDA" or "OPTIX" or "CPU" or "METAL" ? CyclesDirectDevice : "CUDA",
            CapturePreset = Enum.IsDefined(CapturePreset) && (CapturePreset != RenderCapturePreset.Production || SupportsProductionCapture(RenderEngineId))
                ? CapturePreset : RenderCapturePreset.Product,
            Quality = Enum.IsDefined(Quality) ? Quality : BlenderRenderQuality.High,
            AmbientOcclusionSamplesPercent = ValidateLayerSamplesPercent(AmbientOcclusionSamplesPercent),
            GroundShadowSamplesPercent = ValidateLayerSamplesPercent(GroundShadowSamplesPercent),
            GroundReflectionSamplesPercent = ValidateLayerSamplesPercent(GroundReflectionSamplesPercent),
            ResolutionMode = Enum.IsDefined(ResolutionMode) ? ResolutionMode : BlenderResolutionMode.FullHd1080,
            Width = Math.Clamp(Width, 64, 16384),
            Height = Math.Clamp(Height, 64, 16384),
            BackgroundMode = Enum.IsDefined(BackgroundMode) ? BackgroundMode : BlenderBackgroundMode.Hdri,
            HdriBackgroundZoomPercent = double.IsFinite(HdriBackgroundZoomPercent)
                ? Math.Clamp(HdriBackgroundZoomPercent, 10.0, 500.0) : 100.0,
            ViewportHdriBackground = ViewportHdriBackground,
            ViewportHdriGround = (ViewportHdriGround ?? new ViewportHdriGroundSettings()).ValidatedCopy(),
            BackgroundImagePath = BackgroundImagePath ?? string.Empty,
            BackgroundRed = Math.Clamp(BackgroundRed, 0.0, 1.0),
            BackgroundGreen = Math.Clamp(BackgroundGreen, 0.0, 1.0),
            BackgroundBlue = Math.Clamp(BackgroundBlue, 0.0, 1.0),
            GradientTopRed = ValidateGradientColor(GradientTopRed, 0.12),
            GradientTopGreen = ValidateGradientColor(GradientTopGreen, 0.12),
            GradientTopBlue = ValidateGradientColor(GradientTopBlue, 0.12),
            GradientBottomRed = ValidateGradientColor(GradientBottomRed, 0.75),
            GradientBottomGreen = ValidateGradientColor(GradientBottomGreen, 0.75),
            GradientBottomBlue = ValidateGradientColor(GradientBottomBlue, 0.75),
            ExposurePercent = Math.Clamp(ExposurePercent, 0.0, 300.0),
            HdriDiffusePercentile = double.IsFinite(HdriDiffusePercentile)
                ? Math.Clamp(HdriDiffusePercentile, 0.0, 100.0) : DefaultHdriDiffusePercentile,
            CyclesDiffuseBounces = Math.Clamp(CyclesDiffuseBounces, 0, 12),
            ContactOcclusionEnabled = ContactOcclusionEnabled,
            AmbientOcclusionOnly = AmbientOcclusionOnly
                && !(string.Equals(RenderEngineId?.Trim(), DefaultRenderEngineId, StringComparison.OrdinalIgnoreCase)
                    && ValidateLayerSamplesPercent(AmbientOcclusionSamplesPercent) == 0)
                && (string.Equals(RenderEngineId?.Trim(), BlenderCyclesRenderEngineId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(RenderEngineId?.Trim(), DefaultRenderEngineId, StringComparison.OrdinalIgnoreCase)),
            ContactOcclusionStrength = double.IsFinite(ContactOcclusionStrength)
                ? Math.Clamp(ContactOcclusionStrength, 0.0, 3.0) : DefaultContactOcclusionStrength,
            ContactOcclusionDistancePercent = double.IsFinite(ContactOcclusionDistancePercent)
                ? Math.Clamp(ContactOcclusionDistancePercent, 0.1, 25.0) : DefaultContactOcclusionDistancePercent,
            ViewTransform = Enum.IsDefined(ViewTransform) ? ViewTransform : BlenderViewTransform.Agx,
            AgxLook = Enum.IsDefined(AgxLook) ? AgxLook : BlenderAgxLook.MediumHighContrast,
            PostProcessPresetName = PostProcessPresetName?.Trim() ?? string.Empty,
            PostProcessSettingsJson = PostProcessSettingsJson ?? string.Empty,
            OpenEachRenderInNewWindow = OpenEachRenderInNewWindow,
            GroundPlaneEnabled = GroundPlaneEnabled,
            HdriGroundAnchor = HdriGroundAnchor,
            RenderLinesAsTubes = RenderLinesAsTubes,
            PrimitiveOptions = (PrimitiveOptions ?? new RenderPrimitiveOptions()).ValidatedCopy(),
            LineTubeRadius = double.IsFinite(LineTubeRadius) && LineTubeRadius > 0.0 ? LineTubeRadius : 0.1,
            LineAppearance = (LineAppearance ?? new RenderPrimitiveAppearance()).ValidatedCopy(),
            RenderVerticesAsSpheres = RenderVerticesAsSpheres,
            VertexSphereRadius = double.IsFinite(VertexSphereRadius) && VertexSphereRadius > 0.0 ? VertexSphereRadius : 0.2,
            VertexAppearance = (VertexAppearance ?? new RenderPrimitiveAppearance()).ValidatedCopy(),
            GroundReflectivity = double.IsFinite(GroundReflectivity) ? Math.Clamp(GroundReflectivity, 0.0, 1.0) : 1.0,
            TurntableAngleDegrees = NormalizeTurntableAngle(TurntableAngleDegrees),
            TurntableAxis = TurntableAxis?.Trim().ToUpperInvariant() switch
            {
                "X" => "X",
                "Y" => "Y",
                _ => "Z"
            }
        };
    }

    /// <summary>
    /// Infinite or NaN angles become 0. Exactly +360 or -360 is kept as a full turn. Other angles
    /// are reduced with the C# remainder, which keeps the sign, so 450 gives 90 and -370 gives -10.
    /// </summary>
    private static double NormalizeTurntableAngle(double angle) =>
        !double.IsFinite(angle)
            ? 0.0
            : angle == 360.0 || angle == -360.0 ? angle : angle % 360.0;

    /// <summary>
    /// Computes the output size from a temporary validated copy, so this instance's own Width and
    /// Height stay unchanged.
    /// </summary>
    public (int Width, int Height) GetResolvedResolution()
    {
        var settings = ValidatedCopy();
        return settings.ResolveResolution();
    }

    private static double ValidateGradientColor(double value, double fallback)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : fallback;
    }

    public BlenderRenderSettings ResolvedCopy()
    {
        BlenderRenderSettings settings = ValidatedCopy();
        (settings.Width, settings.Height) = settings.ResolveResolution();
        return settings;
    }

    private (int Width, int Height) ResolveResolution()
    {
        // Named fixed modes return their pixel sizes and the viewport modes scale the current
        // framebuffer. Any other mode uses Width and Height, which are already clamped because
        // both callers run this on a validated copy.
        return ResolutionMode switch
        {
            BlenderResolutionMode.ViewportQuarter => GetScaledViewportResolution(0.25),
            BlenderResolutionMode.ViewportThird => GetScaledViewportResolution(1.0 / 3.0),
            BlenderResolutionMode.ViewportHalf => GetScaledViewportResolution(0.5),
            BlenderResolutionMode.Viewport => GetScaledViewportResolution(1.0),
            BlenderResolutionMode.Viewport2x => GetScaledViewportResolution(2.0),
            BlenderResolutionMode.Viewport3x => GetScaledViewportResolution(3.0),
            BlenderResolutionMode.Viewport4x => GetScaledViewportResolution(4.0),
            BlenderResolutionMode.Hd720 => (1280, 720),
            BlenderResolutionMode.FullHd1080 => (1920, 1080),
            BlenderResolutionMode.Qhd1440 => (2560, 1440),
            BlenderResolutionMode.UltraHd4K => (3840, 2160),
            BlenderResolutionMode.Dci4K => (4096, 2160),
            BlenderResolutionMode.UltraHd8K => (7680, 4320),
            _ => (Width, Height)
        };
    }

    /// <summary>
    /// Scales the current render framebuffer size by the multiplier, treating a zero or negative
    /// dimension as 1.
    /// </summary>
    private static (int Width, int Height) GetScaledViewportResolution(double multiplier)
    {
        var (viewportWidth, viewportHeight) = Teltazo.OpenGL.Graphics.GetRenderFramebufferSize();
        double width = Math.Max(1, viewportWidth) * multiplier;
        double height = Math.Max(1, viewportHeight) * multiplier;

        const double maxDimension = 16384.0;
        // When the larger side exceeds 16384, both sides shrink by the same factor, which keeps
        // the aspect ratio. A 10000 x 5000 framebuffer at 4x is 40000 x 20000; the scale is 0.4096
        // and the result is 16384 x 8192.
        double scale = Math.Min(1.0, maxDimension / Math.Max(width, height));

        // The lower clamp to 64 can change the aspect ratio of small sizes. A 100 x 50 framebuffer
        // at a quarter gives 25 x 12.5, which rounds to 25 x 12 and is raised to 64 x 64.
        return (
            Math.Clamp((int)Math.Round(width * scale), 64, 16384),
            Math.Clamp((int)Math.Round(height * scale), 64, 16384));
    }
}
