namespace Teltazo.OpenGL;

/// <summary>Snapshot of user-configurable ray-traced effects for a viewport.</summary>
public readonly record struct ViewportEffectsOptions(
    bool GroundEnabled,
    bool GroundShadowsEnabled,
    bool GroundReflectionsEnabled,
    ViewportGroundPlacement GroundPlacement,
    ViewportAmbientOcclusionMode AmbientOcclusionMode,
    double ShadowAmount,
    double ReflectionAmount,
    double ReflectionRoughness,
    double AoStrength,
    double AoRadiusModelPercent,
    double ResolutionScale,
    int SampleLimit,
    int IdleDelayMilliseconds,
    double ReflectionFadePercent = 20.0,
    bool SurfaceShadowsEnabled = false,
    double SurfaceShadowAmount = 0.3,
    Teltazo.SolidsSharp.Core.IwColor ShadowColor = default,
    double GroundOffsetPercent = 0.0,
    double ShadowLightHeightPercent = 300.0,
    double ShadowLightOutwardPercent = 0.0,
    double ShadowLightRotationDegrees = 0.0,
    double ShadowLight1Intensity = 1.0,
    double ShadowLight2Intensity = 1.0,
    double ShadowLight3Intensity = 1.0,
    double ShadowLight4Intensity = 1.0)
{
    /// <summary>Optional height in model space overriding the bounds-derived ground plane; <see langword="null"/> uses the default placement.</summary>
    public float? FixedGroundHeight { get; init; }

    /// <summary>True when shadows should be traced on the scene ground.</summary>
    public bool TraceGroundShadows => GroundEnabled && GroundShadowsEnabled;

    /// <summary>True when model surfaces should receive traced shadows.</summary>
    public bool TraceSurfaceShadows => SurfaceShadowsEnabled;

    /// <summary>True when the shadow/reflection stage will consume this snapshot.</summary>
    public bool TraceShadowReflectionStage => TraceGroundShadows || TraceGroundReflections || TraceSurfaceShadows;

    /// <summary>
    /// Copy handed to the tracing stage: shadow and surface shadow amounts are forced to full
    /// strength and the shadow colour is reset to default, so the traced result does not depend on
    /// those user values. Snapshots that differ only in them therefore produce equal tracing
    /// options. The user's amounts and colour stay on the original snapshot and are not carried in
    /// this copy.
    /// </summary>
    internal ViewportEffectsOptions TracingOptions =>
        this with { ShadowAmount = 1.0, SurfaceShadowAmount = 1.0, ShadowColor = default };

    /// <summary>True when reflections should be traced on the scene ground.</summary>
    public bool TraceGroundReflections =>
        GroundEnabled && GroundReflectionsEnabled && ReflectionAmount > 0.0;

    /// <summary>True when radius-bounded ambient occlusion should be traced.</summary>
    public bool TraceAmbientOcclusion =>
        AmbientOcclusionMode == ViewportAmbientOcclusionMode.RayTraced &&
        AoStrength > 0.0 &&
        ViewportEffectsSettings.NormalizeAoRadiusPercent(AoRadiusModelPercent) > 0.0;

    /// <summary>True when any ray-traced shadow, reflection, or AO stage is enabled.</summary>
    public bool WantsRayTracing => TraceShadowReflectionStage || TraceAmbientOcclusion;
}
