using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Rubbers of the library and their surfaces: "Rubber:Original" keeps the library look,
/// "Rubber:Smooth" removes the surface grain and "Rubber:Dimples" adds a dimpled grip. Surface maps
/// ship with the application.
/// </summary>
internal static class RubberMaterialPresets
{
    private const string VariantPrefix = "Rubber:";
    private const string DimplesTexture = "Rubber_Dimples_Normal.png";

    /// <summary>A rubber: its roughness, sheen and the grain map its library surface has.</summary>
    internal sealed class RubberPreset
    {
        internal RubberPreset(string name, double roughness, double sheen, string grainTexture)
        {
            Name = name;
            Roughness = roughness;
            Sheen = sheen;
            GrainTexture = grainTexture;
        }

        public string Name { get; }
        public double Roughness { get; }
        public double Sheen { get; }
        public string GrainTexture { get; }
    }

    private static readonly RubberPreset[] Presets =
    [
        new("Tire", 0.85, 0.10, "Rubber_Tire_Grain_Normal.png"),
        new("Silicone", 0.45, 0.25, "Rubber_Silicone_Grain_Normal.png"),
        new("Neoprene", 0.70, 0.15, "Rubber_Neoprene_Grain_Normal.png"),
        new("Rubber", 0.65, 0.20, "Rubber_Grain_Normal.png")
    ];

    private static IEnumerable<string> BundledTextures =>
        Presets.Select(preset => preset.GrainTexture).Append(DimplesTexture);

    /// <summary>
    /// The rubber a library material is, by name; the more specific names come before plain
    /// "Rubber".
    /// </summary>
    internal static RubberPreset? Find(IwMaterial material)
    {
        if (material == null)
            return null;
        string name = (material.KeyShotLinkedMaterialName ?? "") + " " + (material.Name ?? "");
        return Presets.FirstOrDefault(preset => name.Contains(preset.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"Original", "Smooth" or "Dimples" for a rubber variant; null otherwise.</summary>
    internal static string? SurfaceName(string? variant) => variant switch
    {
        VariantPrefix + "Original" => "Original",
        VariantPrefix + "Smooth" => "Smooth",
        VariantPrefix + "Dimples" => "Dimples",
        _ => null
    };

    /// <summary>
    /// Adds the rubber's own grain map and sheen, the library surface of a dragged copy.
    /// </summary>
    internal static void AddSurfaceTextures(IwMaterialDefinition definition, RubberPreset preset)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(preset);
        using (definition.DeferChangeNotifications())
        {
            if (BundledMaterialTextures.Assign(definition, IwMaterialTextureSlot.NormalMap, preset.GrainTexture))
                definition.NormalScale = 0.4;
            definition.SheenFactor = preset.Sheen;
            definition.NotifyChanged();
        }
    }

    /// <summary>
    /// Original keeps the surface; Smooth drops the grain and halves the roughness toward a
    /// moulded finish; Dimples replaces the grain with the dimple map (when includeTexture is set
    /// and the map ships here) and roughens the surface.
    /// </summary>
    internal static void ApplySurface(IwMaterialDefinition definition, string variant, bool includeTexture)
    {
        ArgumentNullException.ThrowIfNull(definition);
        string surface = SurfaceName(variant) ?? throw new ArgumentException("Not a rubber surface variant.", nameof(variant));
        if (surface == "Original")
            return;
        using (definition.DeferChangeNotifications())
        {
            foreach (string texture in BundledTextures)
                BundledMaterialTextures.Remove(definition, IwMaterialTextureSlot.NormalMap, texture);
            double roughness = definition.RoughnessFactor ?? 0.65;
            if (surface == "Smooth")
            {
                definition.RoughnessFactor = Math.Max(0.2, roughness * 0.5);
            }
            else
            {
                definition.RoughnessFactor = Math.Min(1.0, roughness + 0.1);
                if (includeTexture && BundledMaterialTextures.Assign(definition, IwMaterialTextureSlot.NormalMap, DimplesTexture))
                    definition.NormalScale = 0.8;
            }
            definition.NotifyChanged();
        }
    }

    internal static void RestoreBundledTextures(IwMaterialDefinition definition) =>
        BundledMaterialTextures.Restore(definition, BundledTextures);
}
