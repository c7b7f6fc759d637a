using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PBRTextures;

/// <summary>
/// One material or texture set: a named group of <see cref="TextureMap"/>s that belong
/// together (e.g. all the maps of "rust_on_steel").
/// <para>
/// Channel packing means one image can serve several maps, so lookups return a
/// <see cref="TextureMapReference"/> — "which image, and which channel of it" — rather than
/// assuming one map per image.
/// </para>
/// </summary>
public sealed class PBRTexture
{
    /// <summary>
    /// Keys are the map's Key, compared without regard to case, so two maps with the same key
    /// collapse into one entry.
    /// </summary>
    private readonly Dictionary<string, TextureMap> _maps = new(StringComparer.OrdinalIgnoreCase);

    public PBRTexture(string name, string? sourceDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        // The directory is stored as a full path so later comparisons do not depend on the current
        // directory; null stays null.
        SourceDirectory = sourceDirectory is null ? null : Path.GetFullPath(sourceDirectory);
    }

    /// <summary>Material name, inferred from the files (see <see cref="PBRTextureLoader"/>).</summary>
    public string Name { get; set; }

    /// <summary>The directory the material came from, if it was loaded from disk.</summary>
    public string? SourceDirectory { get; }

    /// <summary>Free-form slot for the host application (library path, asset id, ...).</summary>
    public object? Tag { get; set; }

    /// <summary>All maps, in no particular order.</summary>
    public IReadOnlyCollection<TextureMap> Maps => _maps.Values;

    public int Count => _maps.Count;

    public IEnumerable<TextureMap> PackedMaps => _maps.Values.Where(m => m.MapType == TextureMapType.Packed);
    public IEnumerable<TextureMap> CustomMaps => _maps.Values.Where(m => m.MapType == TextureMapType.Custom);

    // Convenience accessors for the common ones.
    public TextureMap? BaseColor => Get(TextureMapType.BaseColor) ?? Get(TextureMapType.Diffuse);
    public TextureMap? Normal => Get(TextureMapType.Normal);
    public TextureMap? Roughness => Get(TextureMapType.Roughness);
    public TextureMap? Metallic => Get(TextureMapType.Metallic);
    public TextureMap? AmbientOcclusion => Get(TextureMapType.AmbientOcclusion);
    public TextureMap? Height => Get(TextureMapType.Height) ?? Get(TextureMapType.Displacement);
    public TextureMap? Displacement => Get(TextureMapType.Displacement);
    public TextureMap? Emissive => Get(TextureMapType.Emissive);
    public TextureMap? Opacity => Get(TextureMapType.Opacity);
    public TextureMap? Specular => Get(TextureMapType.Specular);
    public TextureMap? Glossiness => Get(TextureMapType.Glossiness);

    public TextureMap? this[TextureMapType type] => Get(type);
    public TextureMap? this[string customName] => GetCustom(customName);

    /// <summary>Which shading model the present maps imply.</summary>
    public PBRWorkflow Workflow
    {
        get
        {
            // A packed map that carries metallic or roughness in its channel layout counts toward
            // metallic/roughness even when no dedicated map exists.
            var hasMetallicRoughness = _maps.Values.Any(m =>
                m.MapType.IsMetallicRoughness() ||
                (m.ChannelLayout?.Contains(TextureMapType.Metallic) ?? false) ||
                (m.ChannelLayout?.Contains(TextureMapType.Roughness) ?? false));

            var hasSpecularGloss = _maps.Values.Any(m => m.MapType.IsSpecularGlossiness());

            // Both workflows present gives Mixed, which Validate reports as a warning.
            return (hasMetallicRoughness, hasSpecularGloss) switch
            {
                (true, true) => PBRWorkflow.Mixed,
                (true, false) => PBRWorkflow.MetallicRoughness,
                (false, true) => PBRWorkflow.SpecularGlossiness,
                _ => PBRWorkflow.Unknown,
            };
        }
    }

    /// <summary>The resolution shared by all measured maps, or null if none are measured or their sizes differ.</summary>
    public (int Width, int Height)? Resolution
    {
        get
        {
            (int Width, int Height)? best = null;
            foreach (var m in _maps.Values)
            {
                var r = m.Resolution;
                if (r is null) continue;
                // Unmeasured maps are skipped, so one measured map alone decides the result.
                if (best is null) { best = r; continue; }
                // Returns on the first difference; any later maps are not examined.
                if (best != r) return null; // differing sizes
            }
            return best;
        }
    }

    // --- Mutation ---

    /// <summary>Add a map. If a map of the same type is already present it is replaced (when <paramref name="overwrite"/>)
    /// or the call is ignored.</summary>
    public bool Add(TextureMap map, bool overwrite = true)
    {
        ArgumentNullException.ThrowIfNull(map);
        // With overwrite false an existing key is kept and false is returned; otherwise the new
        // map silently replaces it.
        if (!overwrite && _maps.ContainsKey(map.Key)) return false;
        _maps[map.Key] = map;
        return true;
    }

    /// <summary>Convenience: build and add a map from a file.</summary>
    public TextureMap Add(string filePath, TextureMapType mapType, bool readImageMetadata = true)
    {
        var map = TextureMap.FromFile(filePath, mapType, readImageMetadata);
        // Uses the overwriting overload, so a file of an existing type replaces the earlier map.
        Add(map);
        return map;
    }

    /// <summary>
    /// Removal by type uses the enum name as key, which finds only maps whose Key equals that name.
    /// </summary>
    public bool Remove(TextureMapType type) => _maps.Remove(type.ToString());
    public bool Remove(TextureMap map)
    {
        ArgumentNullException.ThrowIfNull(map);
        return _maps.Remove(map.Key);
    }

    public void Clear() => _maps.Clear();

    /// <summary>Re-read file stats and (optionally) image headers for every map.</summary>
    public void Refresh(bool readImageMetadata = true)
    {
        foreach (var m in _maps.Values) m.Refresh(readImageMetadata);
    }

    // --- Lookup ---

    public bool Has(TextureMapType type) => Get(type) is not null;

    public TextureMap? Get(TextureMapType type) =>
        _maps.TryGetValue(type.ToString(), out var m) ? m : null;

    public bool TryGet(TextureMapType type, out TextureMap map)
    {
        var m = Get(type);
        // When nothing is found, map is set to null despite the non-nullable signature; callers
        // must check the return value first.
        map = m!;
        return m is not null;
    }

    public TextureMap? GetCustom(string customName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customName);
        // Custom maps are stored under a "custom:" prefix, which keeps them apart from the
        // type-named keys.
        return _maps.TryGetValue($"custom:{customName}", out var m) ? m : null;
    }

    /// <summary>The packed map carrying a given channel, if any.</summary>
    public TextureMap? GetPacked(TextureMapType type) =>
        PackedMaps.FirstOrDefault(m => m.ChannelLayout?.Contains(type) ?? false);

    /// <summary>
    /// Find where a property actually lives, accounting for packing and the complementary
    /// relationships (glossiness = inverted roughness / smoothness). This is what a renderer
    /// wants when it asks "give me the roughness input".
    /// <para>Resolution order: the dedicated map → the channel of a packed map → an equivalent
    /// map (and channel, and polarity).</para>
    /// </summary>
    public bool TryResolve(TextureMapType type, out TextureMapReference reference)
    {
        // 1. A dedicated map.
        if (Get(type) is { } direct)
        {
            // A dedicated map is read from its own channel, never inverted.
            reference = new TextureMapReference(direct, direct.Channel, false);
            return true;
        }

        // 2. A packed map carrying the channel.
        foreach (var packed in PackedMaps)
        {
            // Packed maps are tried in dictionary order, so when two carry the same channel the
            // first enumerated wins.
            if (packed.ChannelLayout is { } layout && layout.TryGetChannel(type, out var channel))
            {
                reference = new TextureMapReference(packed, channel, false);
                return true;
            }
        }

        // 3. An equivalent map, possibly inverted.
        foreach (var (equivalent, inverted) in EquivalentsFor(type))
        {
            // Equivalents are tried in the order EquivalentsFor yields them, so for roughness a
            // glossiness map beats a smoothness map.
            if (Get(equivalent) is { } eq)
            {
                // The inverted flag comes from the equivalence; for example roughness resolved
                // from glossiness gives Invert true.
                reference = new TextureMapReference(eq, eq.Channel, inverted);
                return true;
            }
            foreach (var packed in PackedMaps)
            {
                if (packed.ChannelLayout is { } layout && layout.TryGetChannel(equivalent, out var channel))
                {
                    reference = new TextureMapReference(packed, channel, inverted);
                    return true;
                }
            }
        }

        // Callers must check the return value; the default reference has a null map.
        reference = default;
        return false;
    }

    /// <summary>Maps that can stand in for <paramref name="type"/> and whether to invert them.</summary>
    private static IEnumerable<(TextureMapType Type, bool Invert)> EquivalentsFor(TextureMapType type)
    {
        // Types with no case yield nothing, so TryResolve stops after the packed lookup for them.
        switch (type)
        {
            case TextureMapType.Roughness:
                yield return (TextureMapType.Glossiness, true);
                yield return (TextureMapType.Smoothness, true);
                break;
            case TextureMapType.Glossiness:
                yield return (TextureMapType.Smoothness, false);
                yield return (TextureMapType.Roughness, true);
                break;
            case TextureMapType.Smoothness:
                yield return (TextureMapType.Glossiness, false);
                yield return (TextureMapType.Roughness, true);
                break;
            case TextureMapType.BaseColor:
                yield return (TextureMapType.Diffuse, false);
                break;
            case TextureMapType.Diffuse:
                yield return (TextureMapType.BaseColor, false);
                break;
            case TextureMapType.Height:
                yield return (TextureMapType.Displacement, false);
                yield return (TextureMapType.Bump, false);
                break;
            case TextureMapType.Displacement:
                yield return (TextureMapType.Height, false);
                break;
        }
    }

    // --- Validation ---

    /// <summary>
    /// Checks the material for problems a human or a render farm would otherwise find the hard way.
    /// Purely advisory — it never modifies the maps.
    /// </summary>
    public IReadOnlyList<TextureValidationIssue> Validate()
    {
        var issues = new List<TextureValidationIssue>();

        if (_maps.Count == 0)
        {
            issues.Add(new TextureValidationIssue(ValidationSeverity.Error, "Material has no maps."));
            // Returns early so an empty material reports only this one error.
            return issues;
        }

        // Per-map checks.
        foreach (var map in _maps.Values)
        {
            if (!map.Exists)
            {
                issues.Add(new TextureValidationIssue(ValidationSeverity.Error, $"File not found: {map.FilePath}", map));
                // A missing file skips the image checks, which would have nothing to read.
                continue;
            }
            // Size and colour-space checks run only when the image header was read and is valid.
            if (map.Image is { IsValid: true } img)
            {
                if (!img.IsPowerOfTwo)
                    issues.Add(new TextureValidationIssue(
                        ValidationSeverity.Info,
                        $"{map.DisplayName} is {img.Width}x{img.Height}, which is not a power of two.",
                        map));

                // Colour maps should be sRGB, data maps should not be.
                if (map.MapType.IsColorData() && map.ColorSpace == ColorSpace.Linear)
                    issues.Add(new TextureValidationIssue(
                        ValidationSeverity.Warning, $"{map.DisplayName} is a color map but is marked linear.", map));
                // Unlike the check before it, this fires for every non-colour type, including
                // packed and custom maps.
                if (!map.MapType.IsColorData() && map.ColorSpace == ColorSpace.Srgb)
                    issues.Add(new TextureValidationIssue(
                        ValidationSeverity.Warning, $"{map.DisplayName} is a data map but is marked sRGB.", map));
            }
        }

        // Material-level checks.
        if (BaseColor is null)
            issues.Add(new TextureValidationIssue(ValidationSeverity.Warning, "No base color or diffuse map."));
        if (Normal is null)
            issues.Add(new TextureValidationIssue(ValidationSeverity.Info, "No normal map."));
        if (Workflow == PBRWorkflow.Mixed)
            issues.Add(new TextureValidationIssue(ValidationSeverity.Warning,
                "Maps from both the metallic/roughness and specular/glossiness workflows are present."));

        // Resolution mismatch.
        var sizes = _maps.Values.Where(m => m.Resolution is not null)
                        .Select(m => m.Resolution!.Value).Distinct().ToList();
        // Reports every distinct measured size, for example "2048x2048, 1024x1024".
        if (sizes.Count > 1)
        {
            var list = string.Join(", ", sizes.Select(r => $"{r.Width}x{r.Height}"));
            issues.Add(new TextureValidationIssue(ValidationSeverity.Info, $"Maps have different resolutions: {list}."));
        }

        // Normal map convention.
        if (Normal is { } n && n.NormalConvention == NormalMapConvention.Unknown)
            issues.Add(new TextureValidationIssue(ValidationSeverity.Info,
                "Normal map orientation (OpenGL vs DirectX) is not stated in the file name.", n));

        return issues;
    }

    /// <summary>
    /// Pluralises the count: "1 map" but "0 maps" and "3 maps".
    /// </summary>
    public override string ToString() => $"{Name} ({_maps.Count} map{(_maps.Count == 1 ? string.Empty : "s")}, {Workflow})";
}
