using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Plastics: coloured (opaque) plastics take the roughness variants, and the transparent
/// plastics of the reference chart take the optical variants "Plastic:Clear", "Plastic:Frosted"
/// and "Plastic:Translucent". Chart values are the midpoints of the published ranges; Frosted and
/// Translucent are artistic variants beyond them.
/// </summary>
internal static class PlasticMaterialPresets
{
    private const string VariantPrefix = "Plastic:";

    /// <summary>
    /// A transparent plastic of the chart: light transmission and haze in percent, index of
    /// refraction, and the reference text shown with it.
    /// </summary>
    internal sealed class OpticalPreset
    {
        internal OpticalPreset(string name, double transmissionPercent, double hazePercent, double indexOfRefraction, string reference)
        {
            Name = name;
            TransmissionPercent = transmissionPercent;
            HazePercent = hazePercent;
            IndexOfRefraction = indexOfRefraction;
            Reference = reference;
        }

        public string Name { get; }
        public double TransmissionPercent { get; }
        public double HazePercent { get; }
        public double IndexOfRefraction { get; }
        public string Reference { get; }
    }

    private static readonly OpticalPreset[] Chart =
    [
        new("Acrylic", 92.0, 1.0, 1.49, "Acrylic (PMMA): 92% light transmission, haze under 2%, n = 1.49."),
        new("Polycarbonate", 88.0, 1.5, 1.586, "Polycarbonate: 86–90% light transmission, haze 1–2%, n = 1.586."),
        new("Polystyrene", 89.0, 2.0, 1.59, "General-purpose polystyrene: 88–90% light transmission, haze 1–3%, n = 1.59."),
        new("PETG", 89.0, 1.0, 1.57, "PETG: 88–90% light transmission, haze about 1%, n = 1.57."),
        new("Polypropylene", 82.0, 15.0, 1.49, "Clarified polypropylene: 80–85% light transmission, haze 10–20%, n = 1.49."),
        new("Polyethylene", 75.0, 40.0, 1.51, "Low-density polyethylene film: 70–80% light transmission, haze 30–50%, n = 1.51.")
    ];

    internal static IReadOnlyList<string> OpticalVariants { get; } =
        [VariantPrefix + "Clear", VariantPrefix + "Frosted", VariantPrefix + "Translucent"];

    /// <summary>Haze appearance in percent of a roughness: 0.5 reads as 25%.</summary>
    internal static double RoughnessToHaze(double roughness)
    {
        double clamped = double.IsFinite(roughness) ? Math.Clamp(roughness, 0.0, 1.0) : 0.0;
        return clamped * clamped * 100.0;
    }

    /// <summary>Roughness of a haze appearance: sqrt(percent / 100), so 25% gives 0.5.</summary>
    internal static double HazeToRoughness(double hazePercent) =>
        Math.Sqrt(Math.Clamp(double.IsFinite(hazePercent) ? hazePercent : 0.0, 0.0, 100.0) / 100.0);

    /// <summary>The chart plastic a library material is, by its name, or null.</summary>
    internal static OpticalPreset? FindOptical(IwMaterial material) =>
        material == null ? null : FindOptical(material.KeyShotLinkedMaterialName) ?? FindOptical(material.Name);

    private static OpticalPreset? FindOptical(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : Chart.FirstOrDefault(preset => name.Contains(preset.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A coloured plastic: a library plastic that lets no light through and is no chart plastic.
    /// </summary>
    internal static bool IsColor(IwMaterial material) =>
        material?.MaterialDef is { MaterialType: IwMaterialType.Plastic } definition &&
        (definition.TransmissionFactor ?? 0.0) <= 0.0 &&
        FindOptical(material) == null;

    /// <summary>
    /// The transmission and haze controls apply to plastics that transmit light.
    /// </summary>
    internal static bool HasOpticalControls(IwMaterialDefinition definition) =>
        definition is { MaterialType: IwMaterialType.Plastic } && (definition.TransmissionFactor ?? 0.0) > 0.0;

    /// <summary>"Clear", "Frosted" or "Translucent" for an optical variant; null otherwise.</summary>
    internal static string? VariantName(string? variant) =>
        variant != null && OpticalVariants.Contains(variant) ? variant[VariantPrefix.Length..] : null;

    /// <summary>
    /// Makes the definition the named chart plastic in the variant's optics and returns the
    /// variant name. Clear uses the chart's transmission and haze; Frosted keeps most of the
    /// light but scatters it (60% haze); Translucent passes about half the light, heavily
    /// diffused. A source that is no chart plastic keeps its index of refraction.
    /// </summary>
    internal static string ApplyVariant(IwMaterialDefinition definition, string variant, string? sourceName)
    {
        ArgumentNullException.ThrowIfNull(definition);
        string name = VariantName(variant) ?? throw new ArgumentException("Not a plastic optics variant.", nameof(variant));
        OpticalPreset? preset = FindOptical(sourceName) ?? FindOptical(definition.MaterialName);
        double transmission = preset?.TransmissionPercent ?? 88.0;
        double haze = preset?.HazePercent ?? 2.0;
        (transmission, haze) = name switch
        {
            "Frosted" => (transmission * 0.95, 60.0),
            "Translucent" => (Math.Min(transmission, 50.0), 85.0),
            _ => (transmission, haze)
        };
        using (definition.DeferChangeNotifications())
        {
            IwMaterialPresets.Apply(definition, IwMaterialType.Plastic);
            definition.IndexOfRefraction = preset?.IndexOfRefraction ?? definition.IndexOfRefraction;
            definition.TransmissionFactor = transmission / 100.0;
            definition.RoughnessFactor = HazeToRoughness(haze);
            definition.SetDoubleSided(true);
            definition.NotifyChanged();
        }
        return name;
    }
}
