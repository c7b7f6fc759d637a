/*
 * Holds the adjustable post-process state for a render: exposure in stops, tone mapping names,
 * colour and detail sliders, edge glow, per-layer toggles and strengths, and background colours.
 * FromRenderSettings is the main entry point. It first tries to deserialize saved JSON and
 * backfill keys the JSON lacks. If the JSON is absent, not a settings object or malformed, it
 * derives a fallback from the render settings instead. Every path ends in NormalizeLayerToggles,
 * so callers receive non-null dictionaries and clamped edge-glow values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal sealed class BlenderPostProcessSettings
{
    /// <summary>
    /// FromRenderSettings writes this value into BackgroundMode when the render settings ask for a
    /// transparent background; any other render background becomes mode 0.
    /// </summary>
    public const int TransparentBackgroundMode = 4;
    public double Exposure { get; set; }
    public string ViewTransform { get; set; } = "KhronosPbrNeutral";

    public string AgxLook { get; set; } = "MediumHighContrast";
    public double Highlights { get; set; }
    public double Whites { get; set; }
    public double Shadows { get; set; }
    public double Blacks { get; set; }
    public double Contrast { get; set; }
    public double Temperature { get; set; }
    public double Tint { get; set; }
    public double Vibrance { get; set; }
    public double Saturation { get; set; }
    public double Texture { get; set; }
    public double Clarity { get; set; }
    public double Dehaze { get; set; }
    public double Sharpening { get; set; }
    public bool EdgeGlowEnabled { get; set; }
    public double EdgeGlowDistancePixels { get; set; } = 20.0;
    public double EdgeGlowDensityPercent { get; set; } = 75.0;
    public double[] EdgeGlowColor { get; set; } = [1.0, 1.0, 1.0];
    public double ReflectionSoftness { get; set; }
    public bool BaseRenderEnabled { get; set; } = true;
    public bool DiffuseEnabled { get; set; } = true;
    public bool SpecularEnabled { get; set; } = true;
    public double DiffuseStrengthPercent { get; set; } = 100.0;
    public double SpecularStrengthPercent { get; set; } = 100.0;

    /// <summary>
    /// Pass keys match case-insensitively, so "Diffuse" and "diffuse" refer to the same entry.
    /// </summary>
    public Dictionary<string, bool> RenderPassEnabled { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, double> RenderPassStrengthPercent { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string PreviewRenderPass { get; set; } = string.Empty;
    public bool VisibleEdgesEnabled { get; set; } = true;
    public bool ShadedEdgesEnabled { get; set; } = true;
    public bool ShadedVerticesEnabled { get; set; } = true;
    public bool HiddenEdgesEnabled { get; set; } = true;
    public bool SilhouettesEnabled { get; set; } = true;
    public bool CrossHatchEnabled { get; set; } = true;
    public bool AmbientOcclusionEnabled { get; set; } = true;
    public double AmbientOcclusionStrength { get; set; } = 1.0;
    public bool GroundEnabled { get; set; } = true;
    public bool GroundShadowsEnabled { get; set; } = true;
    public bool GroundReflectionsEnabled { get; set; } = true;
    public double ShadowStrength { get; set; } = 1.0;
    public double ReflectionStrength { get; set; } = 1.0;
    public double ReflectionFadePercent { get; set; } = 20.0;
    public string BackgroundImagePath { get; set; } = "";
    public int BackgroundMode { get; set; }
    public double[] BackgroundTop { get; set; } = [1.0, 1.0, 1.0];
    public double[] BackgroundBottom { get; set; } = [0.12, 0.12, 0.12];
    public bool ShowClipping { get; set; }

    /// <summary>
    /// Repairs the state after construction or deserialization. It disables ground shadows and
    /// reflections when ground is off, and restores null dictionaries and null preview text to
    /// empty values. It also clamps edge glow to 0..200 pixels and 0..100 percent, and rebuilds the
    /// glow colour as three 0..1 channels. Non-finite numbers fall back to the property defaults
    /// (20, 75, or 1.0 per channel).
    /// </summary>
    internal void NormalizeLayerToggles()
    {
        if (!GroundEnabled)
        {
            GroundShadowsEnabled = false;
            GroundReflectionsEnabled = false;
        }
        // JSON can assign null to these properties, and the lookup methods below would throw on a
        // null dictionary.
        RenderPassEnabled ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        RenderPassStrengthPercent ??= new Dictionary<string, double>(
            StringComparer.OrdinalIgnoreCase);
        PreviewRenderPass ??= string.Empty;
        EdgeGlowDistancePixels = double.IsFinite(EdgeGlowDistancePixels)
            ? Math.Clamp(EdgeGlowDistancePixels, 0.0, 200.0)
            : 20.0;
        EdgeGlowDensityPercent = double.IsFinite(EdgeGlowDensityPercent)
            ? Math.Clamp(EdgeGlowDensityPercent, 0.0, 100.0)
            : 75.0;
        // A colour of any length other than three is replaced outright, so the loop below can
        // index 0..2 without bounds trouble.
        if (EdgeGlowColor == null || EdgeGlowColor.Length != 3)
            EdgeGlowColor = [1.0, 1.0, 1.0];
        for (int index = 0; index < 3; ++index)
        {
            EdgeGlowColor[index] = double.IsFinite(EdgeGlowColor[index])
                ? Math.Clamp(EdgeGlowColor[index], 0.0, 1.0) : 1.0;
        }
    }

    /// <summary>
    /// Exposure is stored in stops, so this is the same value under the name the result window
    /// reads.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal double ExposureEv => Exposure;

    /// <summary>
    /// Stores a pass strength clamped to 0..300 percent; a non-finite value resets it to 100.
    /// </summary>
    internal void SetRenderPassStrengthPercent(string key, double strength)
    {
        // A null, empty or whitespace key throws before anything is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        RenderPassStrengthPercent[key] = double.IsFinite(strength) ? Math.Clamp(strength, 0.0, 300.0) : 100.0;
    }

    /// <summary>
    /// A pass with no entry counts as enabled, so only an explicit false turns it off.
    /// </summary>
    internal bool IsRenderPassEnabled(string key) =>
        !RenderPassEnabled.TryGetValue(key, out bool enabled) || enabled;

    /// <summary>
    /// Reads are clamped the same way as writes, because the dictionary can also be filled directly
    /// from JSON. A missing or non-finite entry reads as 100.
    /// </summary>
    internal double GetRenderPassStrengthPercent(string key) =>
        !RenderPassStrengthPercent.TryGetValue(key, out double strength) ||
        !double.IsFinite(strength)
            ? 100.0
            : Math.Clamp(strength, 0.0, 300.0);

    /// <summary>
    /// Builds neutral settings for an already-finished image: zero exposure, the "Standard"
    /// transform with no look, and ambient occlusion, ground and background mode all off.
    /// </summary>
    public static BlenderPostProcessSettings FromFlattenedImage()
    {
        BlenderPostProcessSettings settings = new()
        {
            Exposure = 0.0,
            ViewTransform = "Standard",
            AgxLook = "None",
            AmbientOcclusionEnabled = false,
            GroundEnabled = false,
            BackgroundMode = 0
        };
        settings.NormalizeLayerToggles();
        return settings;
    }

    /// <summary>
    /// Saved JSON wins when it deserializes to an object. A JsonException is swallowed so that the
    /// derived fallback is used instead.
    /// </summary>
    public static BlenderPostProcessSettings FromRenderSettings(BlenderRenderSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.PostProcessSettingsJson))
        {
            try
            {
                if (JsonSerializer.Deserialize<BlenderPostProcessSettings>(
                        settings.PostProcessSettingsJson) is { } decoded)
                {
                    // Absent or null colour arrays would otherwise reach NormalizeLayerToggles,
                    // which does not repair them.
                    decoded.BackgroundTop ??= [1.0, 1.0, 1.0];
                    decoded.BackgroundBottom ??= [0.12, 0.12, 0.12];
                    using JsonDocument document = JsonDocument.Parse(settings.PostProcessSettingsJson);
                    // Older saved PowerSurfacing render presets predate these
                    // dedicated controls. Preserve the user's v351 viewport
                    // choices when those presets become the default again instead
                    // of silently activating screen-space effects. Newer controller
                    // saves always include the keys, their values remain faithful.
                    if (!document.RootElement.TryGetProperty(
                        nameof(AmbientOcclusionEnabled),
                        out _))
                    {
                        decoded.AmbientOcclusionEnabled =
                            settings.ContactOcclusionEnabled || settings.AmbientOcclusionOnly;
                    }
                    if (!document.RootElement.TryGetProperty(
                        nameof(AmbientOcclusionStrength),
                        out _))
                    {
                        decoded.AmbientOcclusionStrength = settings.ContactOcclusionStrength;
                    }
                    if (!document.RootElement.TryGetProperty(
                        nameof(ReflectionFadePercent),
                        out _))
                    {
                        decoded.ReflectionFadePercent =
                            Global.PlatformSettings?.ViewportEffects.ReflectionFadePercent ?? 20.0;
                    }
                    // Normalizing after the backfill means backfilled values pass through the same
                    // ground and edge-glow rules as saved ones.
                    decoded.NormalizeLayerToggles();
                    return decoded;
                }
            }
            catch (JsonException)
            {
                // This compatibility cache is advisory. A stale or foreign
                // viewport-settings payload must not prevent a new image save.
            }
        }
        // Exposure percent becomes stops through log2 of the ratio. For example, 200% gives 1, 50%
        // gives -1, and 100% gives 0. Zero or negative percent maps to -32 stops, because log2 of
        // zero is negative infinity.
        BlenderPostProcessSettings fallback = new()
        {
            Exposure = settings.ExposurePercent <= 0.0
                ? -32.0
                : Math.Log2(settings.ExposurePercent / 100.0),
            ViewTransform = settings.ViewTransform.ToString(),
            AgxLook = settings.AgxLook.ToString(),
            AmbientOcclusionEnabled = settings.ContactOcclusionEnabled || settings.AmbientOcclusionOnly,
            AmbientOcclusionStrength = settings.ContactOcclusionStrength,
            GroundEnabled = settings.GroundPlaneEnabled,
            ReflectionStrength = settings.GroundReflectivity,
            ReflectionSoftness = 1.0 - settings.GroundReflectivity,
            ReflectionFadePercent = Global.PlatformSettings?.ViewportEffects.ReflectionFadePercent ?? 20.0,
            BackgroundMode = settings.BackgroundMode == BlenderBackgroundMode.Transparent
                ? TransparentBackgroundMode
                : 0,
            BackgroundTop =
            [
                settings.BackgroundRed, settings.BackgroundGreen, settings.BackgroundBlue
            ],
            BackgroundBottom =
            [
                settings.GradientBottomRed, settings.GradientBottomGreen,
                settings.GradientBottomBlue
            ]
        };
        fallback.NormalizeLayerToggles();
        return fallback;
    }
}
