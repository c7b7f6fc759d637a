/*
 * Builds one Cycles shader XML element from an optional material definition. The resolved material
 * values fill a principled BSDF node, which is blended with a white transparent BSDF by the object
 * opacity before reaching the output. Texture maps that exist on disk become image nodes; each
 * factor texture is multiplied by its constant value and wired into the matching BSDF socket. The
 * local helpers capture the shader, the name and the caller's warnings list, so nodes and warnings
 * accumulate there, and the asset callback decides the file name written for each texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

internal static class CyclesMaterialTranslator
{
    internal static XElement Create(string name, IwMaterialDefinition? definition, float[] fallback, Func<string, string> asset, List<string> warnings, double objectOpacity = 1.0)
    {
        var shader = CyclesSceneExporter.Node("shader", ("name", name));
        var r = IwMaterialEvaluator.Resolve(definition);
        // The caller's fallback colour is used only when there is no definition at all.
        var color = definition == null ? fallback : RenderColorSpace.LinearRgb(r.BaseColor.x, r.BaseColor.y, r.BaseColor.z);
        // An explicit clearcoat factor wins; without one, the coat is fully on (1) if a clearcoat
        // texture file exists and off (0) otherwise, then clamped to 0..1.
        var coat = Math.Clamp(definition?.ClearcoatFactor ?? (HasTexture(definition?.ClearcoatTexture) ? 1.0 : 0.0), 0.0, 1.0);
        var coatRoughness = Math.Clamp(definition?.ClearcoatRoughnessFactor ?? (HasTexture(definition?.ClearcoatRoughnessTexture) ? 1.0 : 0.0), 0.0, 1.0);
        var transmitter = definition?.MaterialType is IwMaterialType.Glass or IwMaterialType.Glass;
        var ior = definition?.IndexOfRefraction ?? 1.5;
        if (transmitter)
        {
            // Maps a finite index into 1..1.45 linearly, so 100 becomes 1.45 and 1 stays 1; a
            // non-finite value falls back to 1.5.
            ior = double.IsFinite(ior) ? 1.0 + (Math.Clamp(ior, 1.0, 100.0) - 1.0) * (0.45 / 99.0) : 1.5;
        }
        // A missing or non-finite thickness counts as 1, and a negative one is raised to 0.
        var coatThickness = definition?.ClearcoatThickness is { } thickness && double.IsFinite(thickness)
            ? Math.Max(0.0, thickness) : 1.0;
        // Each tint channel is raised to the thickness power, so a channel of 0.5 with thickness 2
        // gives 0.25; with no tint the coat is untinted white.
        var coatTint = definition?.ClearcoatColor is { } tint
            ? new[] { Math.Pow(Math.Max(0.0, tint.x), coatThickness), Math.Pow(Math.Max(0.0, tint.y), coatThickness), Math.Pow(Math.Max(0.0, tint.z), coatThickness) }
            : new[] { 1.0, 1.0, 1.0 };
        var bsdf = CyclesSceneExporter.Node("principled_bsdf",
            ("name", "surface"),
            ("base_color", CyclesSceneExporter.Numbers(color.Select(v => (double)v))),
            ("roughness", r.Roughness),
            ("metallic", r.Metallic),
            ("coat_weight", coat),
            ("coat_roughness", coatRoughness),
            ("coat_ior", ior),
            ("coat_tint", CyclesSceneExporter.Numbers(coatTint)),
            ("ior", ior),
            ("specular_ior_level", 0.5 * (definition?.SpecularFactor ?? 1.0)),
            ("transmission_weight", definition?.TransmissionFactor ?? 0));
        // thin_wall is written only for these two types: 1 for Glass and 0 for Plastic.
        if (definition?.MaterialType is IwMaterialType.Glass or IwMaterialType.Plastic)
            bsdf.Add(new XAttribute("thin_wall", definition.MaterialType == IwMaterialType.Glass ? 1 : 0));
        // In mask mode alpha is binary: opacity 0.4 with cutoff 0.5 gives 0, and 0.6 gives 1;
        // other modes pass the opacity through.
        var cutoutAlpha = r.AlphaMode == IwGltfAlphaMode.Mask ? (r.Opacity >= r.AlphaCutoff ? 1.0 : 0.0) : r.Opacity;
        bsdf.Add(new XAttribute("alpha", CyclesSceneExporter.Numbers(cutoutAlpha)));
        if (definition?.SpecularColorFactor is { } specular)
            bsdf.Add(new XAttribute("specular_tint", CyclesSceneExporter.Numbers(RenderColorSpace.LinearRgb(specular.x, specular.y, specular.z).Select(v => (double)v))));
        var em = r.EmissiveFactor;
        // Emission is normalised by its largest channel, never below 1: (2, 1, 0.5) becomes colour
        // (1, 0.5, 0.25) with strength 2, unless the definition gives its own strength.
        var strength = Math.Max(1.0, Math.Max(em.x, Math.Max(em.y, em.z)));
        bsdf.Add(new XAttribute("emission_color", CyclesSceneExporter.Numbers(RenderColorSpace.LinearRgb(em.x / strength, em.y / strength, em.z / strength).Select(v => (double)v))),
            new XAttribute("emission_strength", CyclesSceneExporter.Numbers(definition?.EmissiveStrength ?? strength)));
        shader.Add(bsdf);
        // Mix closure fac 0 picks closure1 (transparent) and 1 picks closure2 (the surface), so an
        // object opacity of 1 renders the surface unchanged.
        shader.Add(CyclesSceneExporter.Node("transparent_bsdf", ("name", "object_transparent"), ("color", "1 1 1")),
            CyclesSceneExporter.Node("mix_closure", ("name", "object_opacity"), ("fac", Math.Clamp(objectOpacity, 0.0, 1.0))));
        shader.Add(CyclesSceneExporter.Link("object_transparent BSDF", "object_opacity closure1"),
            CyclesSceneExporter.Link("surface BSDF", "object_opacity closure2"),
            CyclesSceneExporter.Link("object_opacity closure", "output surface"));
        if (definition != null)
        {
            Factor(definition.DiffuseTexture, "base", "base_color", color.Select(v => (double)v).ToArray(), false);
            Factor(definition.RoughnessTexture, "rough", "roughness", Enumerable.Repeat(r.Roughness, 3).ToArray(), true);
            Factor(definition.Metalness, "metal", "metallic", Enumerable.Repeat(r.Metallic, 3).ToArray(), true);
            Factor(definition.ClearcoatTexture, "coat", "coat_weight", Enumerable.Repeat(coat, 3).ToArray(), true);
            Factor(definition.ClearcoatRoughnessTexture, "coat_rough", "coat_roughness", Enumerable.Repeat(coatRoughness, 3).ToArray(), true);
            // The normal map node and its links are added only when the texture image was found
            // and added.
            if (Image(definition.NormalMap, "normal_texture", true) != null)
            {
                shader.Add(CyclesSceneExporter.Node("normal_map",
                    ("name", "normal"),
                    ("strength", r.NormalScale),
                    ("convention", definition.NormalMapGreenChannelInverted ? "directx" : "opengl")));
                shader.Add(CyclesSceneExporter.Link("normal_texture color", "normal color"),
                    CyclesSceneExporter.Link("normal normal", "surface normal"));
            }

            var supported = new HashSet<string>
            {
                nameof(definition.DiffuseTexture), nameof(definition.RoughnessTexture),
                nameof(definition.Metalness), nameof(definition.NormalMap),
                nameof(definition.ClearcoatTexture), nameof(definition.ClearcoatRoughnessTexture),
            };
            // Any other public texture field that is set on the definition gets a warning instead
            // of a node.
            foreach (var field in typeof(IwMaterialDefinition).GetFields())
            {
                if (field.FieldType != typeof(IwTextureMap) || supported.Contains(field.Name)) continue;
                if (field.GetValue(definition) != null)
                    warnings.Add($"{name}: {field.Name} is not supported in this direct-Cycles preview.");
            }
            if (definition.Unlit) warnings.Add($"{name}: unlit shading is not supported in this direct-Cycles preview.");
        }
        return shader;

        // Returns the role used as node name, or null when no file is named or the file is
        // missing, the latter also logging a warning. Data maps skip colour conversion.
        string? Image(IwTextureMap? map, string role, bool data)
        {
            if (string.IsNullOrWhiteSpace(map?.FileName)) return null;
            if (!File.Exists(map.FileName))
            {
                warnings.Add($"{name}: missing {role} texture: {map.FileName}");
                return null;
            }
            shader.Add(CyclesSceneExporter.Node("image_texture",
                ("name", role), ("filename", asset(map.FileName)), ("colorspace", data ? "data" : "scene_linear_srgb")));
            return role;
        }

        // The texture feeds color2 of a multiply mix whose color1 is the constant factor, and the
        // product replaces the BSDF socket's constant value.
        void Factor(IwTextureMap? map, string role, string socket, double[] factor, bool data)
        {
            if (Image(map, role, data) == null) return;
            shader.Add(CyclesSceneExporter.Node("mix",
                ("name", $"{role}_factor"), ("mix_type", "multiply"), ("fac", 1), ("color1", CyclesSceneExporter.Numbers(factor))));
            shader.Add(CyclesSceneExporter.Link($"{role} color", $"{role}_factor color2"),
                CyclesSceneExporter.Link($"{role}_factor color", $"surface {socket}"));
        }
    }

    /// <summary>
    /// True only when a file name is given and that file exists on disk.
    /// </summary>
    internal static bool HasTexture(IwTextureMap? map) =>
        !string.IsNullOrWhiteSpace(map?.FileName) && File.Exists(map.FileName);
}
