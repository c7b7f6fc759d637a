/*
 * Holds the user-editable viewport effect options (ground, shadows, reflections, ambient occlusion
 * and a four-light setup) and raises PropertyChanged whenever one of them changes. Every setter
 * goes through Set, which ignores equal values, bumps a revision counter and notifies. Most
 * numeric setters first pass the value through FiniteRange, which clamps finite input and replaces
 * NaN or infinity with a fallback chosen per property. Snapshot copies the current values into an
 * immutable ViewportEffectsOptions.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL;

/// <summary>Observable viewport effect settings.</summary>
[Serializable]
public sealed class ViewportEffectsSettings : INotifyPropertyChanged
{
public const double DefaultAoRadiusModelPercent = 2.5;
private bool _groundEnabled = true;
private bool _groundShadowsEnabled = true;
private bool _surfaceShadowsEnabled;
private double _surfaceShadowAmount = 0.5;
private IwColor _shadowColor = new IwColor(255, 0x00, 0x00, 0x00);
private bool _groundReflectionsEnabled = true;
private ViewportGroundPlacement _groundPlacement = ViewportGroundPlacement.SceneBottom;
private double _groundOffsetPercent;
private double _shadowLightHeightPercent = 300.0;
private double _shadowLightOutwardPercent;
private double _shadowLightRotationDegrees;
private double _shadowLight1Intensity = 1.0;
private double _shadowLight2Intensity = 1.0;
private double _shadowLight3Intensity = 1.0;
private double _shadowLight4Intensity = 1.0;
private ViewportAmbientOcclusionMode _ambientOcclusionMode = ViewportAmbientOcclusionMode.RayTraced;
private double _shadowAmount = 0.5;
private double _reflectionAmount = 0.6;
private double _reflectionRoughness = 0.1;
private double _reflectionFadePercent = 50.0;
private double _aoStrength = 0.5;
private double _aoRadiusPercent = 2.5;
private double _resolutionScale = 1.0;
private int _sampleLimit = 64;
private int _idleDelayMilliseconds = 50;
/// <summary>
/// Counts accepted changes, so a reader can detect any edit by comparing two readings; it is
/// excluded from serialization.
/// </summary>
[NonSerialized] private long _revision;

/// <summary>
/// The event's backing field is non-serialized, so subscribers are not written out with the
/// settings.
/// </summary>
[field: NonSerialized]
public event PropertyChangedEventHandler? PropertyChanged;

public bool GroundEnabled { get => _groundEnabled; set => Set(ref _groundEnabled, value); }
public bool GroundShadowsEnabled
{
get => _groundShadowsEnabled;
set => Set(ref _groundShadowsEnabled, value);
}
public bool SurfaceShadowsEnabled
{
get => _surfaceShadowsEnabled;
set => Set(ref _surfaceShadowsEnabled, value);
}
public double SurfaceShadowAmount
{
get => _surfaceShadowAmount;
// Clamped to 0–1; a non-finite value becomes 0.3.
set => Set(ref _surfaceShadowAmount, FiniteRange(value, 0.0, 1.0, 0.3));
}
public IwColor ShadowColor
{
get => _shadowColor;
// Only R, G and B of the incoming colour are kept; the leading constructor argument is always 255,
// as in the default.
set => Set(ref _shadowColor, new IwColor(255, value.R, value.G, value.B));
}
public bool GroundReflectionsEnabled
{
get => _groundReflectionsEnabled;
set => Set(ref _groundReflectionsEnabled, value);
}

/// <summary>Where the ground plane is anchored.</summary>
public ViewportGroundPlacement GroundPlacement
{
get => _groundPlacement;
// Undefined enum values, such as an out-of-range cast integer, fall back to SceneBottom.
set => Set(
ref _groundPlacement,
Enum.IsDefined(value) ? value : ViewportGroundPlacement.SceneBottom);
}

/// <summary>
/// Additional downward separation, measured as a percentage of the largest
/// model dimension.
/// </summary>
public double GroundOffsetPercent
{
get => _groundOffsetPercent;
set => Set(
ref _groundOffsetPercent,
NormalizeGroundOffsetPercent(value));
}

/// <summary>Preset key-light height as a percentage of the largest model dimension.</summary>
public double ShadowLightHeightPercent
{
get => _shadowLightHeightPercent;
set => Set(ref _shadowLightHeightPercent, NormalizeShadowLightHeightPercent(value));
}
/// <summary>Radial distance, as a percentage of the largest model dimension.</summary>
public double ShadowLightOutwardPercent
{
get => _shadowLightOutwardPercent;
set => Set(ref _shadowLightOutwardPercent, NormalizeShadowLightOutwardPercent(value));
}
/// <summary>Rotation of the four-light setup around +Y.</summary>
public double ShadowLightRotationDegrees
{
get => _shadowLightRotationDegrees;
set => Set(
ref _shadowLightRotationDegrees,
NormalizeShadowLightRotationDegrees(value));
}

public double ShadowLight1Intensity
{
get => _shadowLight1Intensity;
set => Set(ref _shadowLight1Intensity, NormalizeShadowLightIntensity(value));
}
public double ShadowLight2Intensity
{
get => _shadowLight2Intensity;
set => Set(ref _shadowLight2Intensity, NormalizeShadowLightIntensity(value));
}
public double ShadowLight3Intensity
{
get => _shadowLight3Intensity;
set => Set(ref _shadowLight3Intensity, NormalizeShadowLightIntensity(value));
}
public double ShadowLight4Intensity
{
get => _shadowLight4Intensity;
set => Set(ref _shadowLight4Intensity, NormalizeShadowLightIntensity(value));
}
public ViewportAmbientOcclusionMode AmbientOcclusionMode
{
get => _ambientOcclusionMode;
set
{
bool wasRayTraced = _ambientOcclusionMode == ViewportAmbientOcclusionMode.RayTraced;
// The authored None/RayTraced model intentionally serializes as
// its historical 0/2 representation.
ViewportAmbientOcclusionMode authored = value is ViewportAmbientOcclusionMode.ScreenSpace
or ViewportAmbientOcclusionMode.RayTraced
? ViewportAmbientOcclusionMode.RayTraced
: ViewportAmbientOcclusionMode.Off;
// ScreenSpace is folded into RayTraced, and every other value, including undefined ones, into Off,
// so only these two modes are ever stored.
Set(ref _ambientOcclusionMode, authored);
// This runs after Set has notified listeners and only on a transition into RayTraced; assigning
// RayTraced while it is already active does not reset the interaction.
if (!wasRayTraced && _ambientOcclusionMode == ViewportAmbientOcclusionMode.RayTraced)
{
Graphics.ResetViewportEffectsInteraction("ambient-occlusion-enabled");
}
}
}
public double ShadowAmount { get => _shadowAmount; set => Set(ref _shadowAmount, FiniteRange(value, 0.0, 1.0, 0.5)); }
public double ReflectionAmount { get => _reflectionAmount; set => Set(ref _reflectionAmount, FiniteRange(value, 0.0, 1.0, 0.35)); }
public double ReflectionRoughness { get => _reflectionRoughness; set => Set(ref _reflectionRoughness, FiniteRange(value, 0.0, 1.0, 0.2)); }
public double ReflectionFadePercent
{
get => _reflectionFadePercent;
set => Set(ref _reflectionFadePercent, NormalizeReflectionFadePercent(value));
}
/// <summary>
/// A non-finite strength gives 1.0, not the 0.5 default.
/// </summary>
public double AoStrength { get => _aoStrength; set => Set(ref _aoStrength, FiniteRange(value, 0.0, 1.0, 1.0)); }

/// <summary>
/// Symmetric ray offset around each surface, measured as a
/// percentage of the current model's size.
/// </summary>
public double AoRadiusPercent
{
get => _aoRadiusPercent;
set => Set(ref _aoRadiusPercent, NormalizeAoRadiusPercent(value));
}
/// <summary>Internal ratio retained for the renderer; always kept at 1.</summary>
public double ResolutionScale { get => _resolutionScale; set => Set(ref _resolutionScale, 1.0); }
/// <summary>
/// Clamped to 1–4096, and the idle delay below to 0–10 000 ms; integers need no finite check.
/// </summary>
public int SampleLimit { get => _sampleLimit; set => Set(ref _sampleLimit, Math.Clamp(value, 1, 4096)); }
public int IdleDelayMilliseconds
{
get => _idleDelayMilliseconds;
set => Set(ref _idleDelayMilliseconds, Math.Clamp(value, 0, 10_000));
}
/// <summary>
/// XmlIgnore keeps the counter and the derived AO flags out of XML; the flags are computed from
/// AmbientOcclusionMode.
/// </summary>
[System.Xml.Serialization.XmlIgnore] public long Revision => _revision;
[System.Xml.Serialization.XmlIgnore]
public bool AmbientOcclusionEnabled
{
// This is true only for RayTraced, and assigning false stores Off; RayTracedAoEnabled is a plain
// alias of this flag.
get => AmbientOcclusionMode == ViewportAmbientOcclusionMode.RayTraced;
set => AmbientOcclusionMode = value
? ViewportAmbientOcclusionMode.RayTraced
: ViewportAmbientOcclusionMode.Off;
}
[System.Xml.Serialization.XmlIgnore]
public bool RayTracedAoEnabled
{
get => AmbientOcclusionEnabled;
set => AmbientOcclusionEnabled = value;
}
/// <summary>
/// The arguments are positional, so their order must match the ViewportEffectsOptions constructor;
/// ReflectionFadePercent and the later values come after IdleDelayMilliseconds, not in property
/// order.
/// </summary>
public ViewportEffectsOptions Snapshot() => new(
GroundEnabled,
GroundShadowsEnabled,
GroundReflectionsEnabled,
GroundPlacement,
AmbientOcclusionMode,
ShadowAmount,
ReflectionAmount,
ReflectionRoughness,
AoStrength,
AoRadiusPercent,
ResolutionScale,
SampleLimit,
IdleDelayMilliseconds,
ReflectionFadePercent,
SurfaceShadowsEnabled,
SurfaceShadowAmount,
ShadowColor,
GroundOffsetPercent,
ShadowLightHeightPercent,
ShadowLightOutwardPercent,
ShadowLightRotationDegrees,
ShadowLight1Intensity,
ShadowLight2Intensity,
ShadowLight3Intensity,
ShadowLight4Intensity);

internal static double NormalizeAoRadiusPercent(double value)
=> FiniteRange(value, 0.0, 5.0, DefaultAoRadiusModelPercent);

internal static double NormalizeGroundOffsetPercent(double value)
=> FiniteRange(value, 0.0, 100.0, 0.0);

/// <summary>
/// Fade cannot reach zero: 0 becomes 1, and NaN becomes 20.
/// </summary>
internal static double NormalizeReflectionFadePercent(double value)
=> FiniteRange(value, 1.0, 100.0, 20.0);

/// <summary>
/// Height stays within 25–1000 percent of the model size; 10 becomes 25.
/// </summary>
internal static double NormalizeShadowLightHeightPercent(double value)
=> FiniteRange(value, 25.0, 1000.0, 300.0);

internal static double NormalizeShadowLightOutwardPercent(double value)
=> FiniteRange(value, 0.0, 300.0, 0.0);

/// <summary>
/// Rotation is clamped, not wrapped: 270 becomes 180, and −200 becomes −180.
/// </summary>
internal static double NormalizeShadowLightRotationDegrees(double value)
=> FiniteRange(value, -180.0, 180.0, 0.0);

internal static double NormalizeShadowLightIntensity(double value)
=> FiniteRange(value, 0.0, 4.0, 1.0);

private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
{
// Equal values return early, so reassigning a value neither bumps the revision nor raises events;
// clamping can make distinct inputs equal, for example setting SampleLimit to 5000 when it already
// holds 4096.
if (EqualityComparer<T>.Default.Equals(field, value)) return;
field = value; _revision++; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
// A mode change also notifies the two boolean views, which have no fields of their own and would
// otherwise look unchanged to bindings.
if (propertyName == nameof(AmbientOcclusionMode))
{
PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AmbientOcclusionEnabled)));
PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RayTracedAoEnabled)));
}
}
/// <summary>
/// double.IsFinite rejects NaN, which Math.Clamp would pass through unchanged, and both infinities,
/// which it would pin to a bound instead of using the fallback.
/// </summary>
private static double FiniteRange(double value, double minimum, double maximum, double fallback)
=> double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;
}
