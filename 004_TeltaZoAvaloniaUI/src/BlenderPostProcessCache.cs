/*
 * Holds one post-process capture record as settable properties, ready for JSON use. It stores the
 * capture's engine and preset, per-layer file references as strings, the image size and sample
 * count, flags, a default post-process settings object and a list of render passes.
 * CreateFlattenedImage builds the one shape this code fills in itself: a single image file that
 * stands in for both foreground and background.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Teltazo.AvaloniaUI;

internal sealed class BlenderPostProcessCache
{
    public string? PostProcessBackend { get; set; }
    public bool TrialWatermark { get; set; }
    public string? CapturePreset { get; set; }
    public string? CaptureEngine { get; set; }
    public string? CaptureFile { get; set; }
    public bool CaptureComplete { get; set; }
    public string? Renderer { get; set; }
    public string? OutputPreset { get; set; }
    public string? MultilayerExr { get; set; }
    /// <summary>
    /// CreateFlattenedImage writes 2 here; other values come only from whoever sets or deserializes
    /// the record.
    /// </summary>
    public int Version { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Samples { get; set; }
    public string Foreground { get; set; }
    public string? LightingRaw { get; set; }
    public string? Diffuse { get; set; }
    public string? Specular { get; set; }
    public string Shadows { get; set; }
    public string Reflections { get; set; }
    public string? ReflectionDistance { get; set; }
    public string? ReflectionAmbientOcclusion { get; set; }
    public string? GroundMask { get; set; }
    public bool GroundLayersInScreenSpace { get; set; }
    public string AmbientOcclusion { get; set; }
    public string? LightingNormal { get; set; }
    public string? LightingAlbedo { get; set; }
    public string HiddenEdges { get; set; }
    public string? VisibleEdges { get; set; }
    public string? ShadedEdges { get; set; }
    public string? ShadedVertices { get; set; }
    public string? ShadedEdgesDepth { get; set; }
    public string? ShadedVerticesDepth { get; set; }
    public string Silhouettes { get; set; }
    public string CrossHatch { get; set; }
    public string Background { get; set; }
    public bool HdriBackground { get; set; }
    public double? BackgroundExposure { get; set; }
    /// <summary>
    /// Denoising starts on, so a record that never sets it reports true.
    /// </summary>
    public bool UseDenoising { get; set; } = true;
    public bool FlattenedImage { get; set; }
    public bool FlattenedEffectLayers { get; set; }
    public BlenderPostProcessSettings Defaults { get; set; }

    /// <summary>
    /// A flattened record points both Foreground and Background at the same image path and turns
    /// off the HDRI background. Its defaults come from
    /// BlenderPostProcessSettings.FromFlattenedImage, so exposure and tone mapping stay neutral for
    /// an image that is already final.
    /// </summary>
    public static BlenderPostProcessCache CreateFlattenedImage(
        string imageFilePath,
        int width,
        int height,
        int samples) => new()
        {
            Version = 2,
            Width = width,
            Height = height,
            Samples = samples,
            Foreground = imageFilePath,
            Background = imageFilePath,
            HdriBackground = false,
            FlattenedImage = true,
            Defaults = BlenderPostProcessSettings.FromFlattenedImage()
        };
    /// <summary>
    /// Starts as an empty list, so a new record can be enumerated without a null check.
    /// </summary>
    public List<RenderPassInfo> RenderPasses { get; set; } = [];
}
