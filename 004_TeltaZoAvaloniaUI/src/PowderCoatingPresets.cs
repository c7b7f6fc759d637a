using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Powder coating for library paint colours: a coating (smooth or one of the textured powders)
/// and, for the coatings whose sheen can be chosen, a gloss level. Variants are written
/// "Powder:&lt;coating&gt;" or "Powder:&lt;coating&gt;/&lt;gloss&gt;".
/// </summary>
internal static class PowderCoatingPresets
{
    private const string VariantPrefix = "Powder:";

    /// <summary>
    /// One powder coating. Textured powders carry a bundled normal map; their sheen is part of the
    /// texture, so they take no gloss level.
    /// </summary>
    internal sealed class CoatingPreset
    {
        internal CoatingPreset(string id, string name, double roughness, string? normalTexture, double normalScale)
        {
            Id = id;
            Name = name;
            Roughness = roughness;
            NormalTexture = normalTexture;
            NormalScale = normalScale;
        }

        public string Id { get; }
        public string Name { get; }
        public double Roughness { get; }
        public string? NormalTexture { get; }
        public double NormalScale { get; }
    }

    /// <summary>
    /// A gloss level: the finish, roughness and clear coat it writes. MatchGloss reads a level
    /// back from the same four values.
    /// </summary>
    internal sealed class FinishPreset
    {
        internal FinishPreset(string id, string name, IwMaterialFinish finish, double roughness, double clearcoat, double? clearcoatRoughness)
        {
            Id = id;
            Name = name;
            Finish = finish;
            Roughness = roughness;
            Clearcoat = clearcoat;
            ClearcoatRoughness = clearcoatRoughness;
        }

        public string Id { get; }
        public string Name { get; }
        public IwMaterialFinish Finish { get; }
        public double Roughness { get; }
        public double Clearcoat { get; }
        public double? ClearcoatRoughness { get; }
    }

    internal static IReadOnlyList<CoatingPreset> Finishes { get; } =
    [
        new("Smooth", "Smooth Powder Coat", 0.30, null, 0.0),
        new("FineTexture", "Fine Texture Powder Coat", 0.45, "PowderCoat_FineTexture_Normal.png", 0.35),
        new("Sand", "Sand Texture Powder Coat", 0.62, "PowderCoat_Sand_Normal.png", 0.6),
        new("Wrinkle", "Wrinkle Powder Coat", 0.58, "PowderCoat_Wrinkle_Normal.png", 0.8),
        new("Hammertone", "Hammertone Powder Coat", 0.40, "PowderCoat_Hammertone_Normal.png", 0.7)
    ];

    /// <summary>From high gloss to flat, after the usual gloss-unit bands of coating data sheets.</summary>
    internal static IReadOnlyList<FinishPreset> GlossFinishes { get; } =
    [
        new("HighGloss", "High Gloss", IwMaterialFinish.Glossy, 0.08, 0.50, 0.04),
        new("Gloss", "Gloss", IwMaterialFinish.Glossy, 0.16, 0.35, 0.08),
        new("SemiGloss", "Semi-gloss", IwMaterialFinish.SemiGloss, 0.30, 0.15, 0.20),
        new("Satin", "Satin", IwMaterialFinish.SemiGloss, 0.42, 0.05, 0.35),
        new("Matte", "Matte", IwMaterialFinish.Flat, 0.60, 0.0, null),
        new("Flat", "Flat", IwMaterialFinish.Flat, 0.78, 0.0, null)
    ];

    private static IEnumerable<string> BundledTextures =>
        Finishes.Where(coating => coating.NormalTexture != null).Select(coating => coating.NormalTexture!);

    /// <summary>Only the smooth and fine-textured powders take a gloss level.</summary>
    internal static bool SupportsGloss(CoatingPreset coating) =>
        coating is { Id: "Smooth" or "FineTexture" };

    /// <summary>
    /// Library paint colours (and library materials named as powder coats) can be powder coated.
    /// </summary>
    internal static bool IsLibraryMaterial(IwMaterial material)
    {
        if (material?.MaterialDef == null)
            return false;
        string name = (material.KeyShotLinkedMaterialName ?? "") + " " + (material.Name ?? "");
        return material.MaterialDef.MaterialType == IwMaterialType.Paint ||
               name.Contains("Powder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads "Powder:&lt;coating&gt;[/&lt;gloss&gt;]". A gloss on a coating without gloss levels,
    /// or an unknown id, is rejected.
    /// </summary>
    internal static bool TryResolveVariant(string? variant, out CoatingPreset coating, out FinishPreset? gloss)
    {
        coating = null!;
        gloss = null;
        if (variant?.StartsWith(VariantPrefix, StringComparison.Ordinal) != true)
            return false;
        string[] parts = variant[VariantPrefix.Length..].Split('/');
        if (parts.Length > 2)
            return false;
        CoatingPreset? found = Finishes.FirstOrDefault(candidate => candidate.Id == parts[0]);
        if (found == null)
            return false;
        if (parts.Length == 2)
        {
            gloss = GlossFinishes.FirstOrDefault(candidate => candidate.Id == parts[1]);
            if (gloss == null || !SupportsGloss(found))
            {
                gloss = null;
                return false;
            }
        }
        coating = found;
        return true;
    }

    /// <summary>
    /// Makes the definition a powder-coated paint in its current colour: paint with a flat finish
    /// and the coating's roughness, plus the coating's surface map when includeTexture is set and
    /// the map ships with this installation.
    /// </summary>
    internal static void Apply(IwMaterialDefinition definition, CoatingPreset coating, bool includeTexture)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(coating);
        using (definition.DeferChangeNotifications())
        {
            IwMaterialPresets.Apply(definition, IwMaterialType.Paint, IwMaterialFinish.Flat);
            definition.RoughnessFactor = coating.Roughness;
            foreach (string texture in BundledTextures)
                BundledMaterialTextures.Remove(definition, IwMaterialTextureSlot.NormalMap, texture);
            if (includeTexture && coating.NormalTexture != null &&
                BundledMaterialTextures.Assign(definition, IwMaterialTextureSlot.NormalMap, coating.NormalTexture))
                definition.NormalScale = coating.NormalScale;
            definition.NotifyChanged();
        }
    }

    /// <summary>
    /// Writes the gloss level's finish, roughness and clear coat; colour and texture stay.
    /// </summary>
    internal static void ApplyGloss(IwMaterialDefinition definition, FinishPreset gloss)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(gloss);
        using (definition.DeferChangeNotifications())
        {
            definition.MaterialFinish = gloss.Finish;
            definition.RoughnessFactor = gloss.Roughness;
            definition.ClearcoatFactor = gloss.Clearcoat;
            definition.ClearcoatRoughnessFactor = gloss.ClearcoatRoughness;
            definition.NotifyChanged();
        }
    }

    /// <summary>The gloss level the definition's values match, or null for custom values.</summary>
    internal static FinishPreset? MatchGloss(IwMaterialDefinition definition)
    {
        if (definition == null)
            return null;
        static bool Same(double? value, double? expected) =>
            value.HasValue == expected.HasValue && (!value.HasValue || Math.Abs(value.Value - expected!.Value) < 1e-6);
        return GlossFinishes.FirstOrDefault(gloss =>
            definition.MaterialFinish == gloss.Finish &&
            Same(definition.RoughnessFactor, gloss.Roughness) &&
            Same(definition.ClearcoatFactor ?? 0.0, gloss.Clearcoat) &&
            Same(definition.ClearcoatRoughnessFactor, gloss.ClearcoatRoughness));
    }

    internal static void RestoreBundledTextures(IwMaterialDefinition definition) =>
        BundledMaterialTextures.Restore(definition, BundledTextures);
}
