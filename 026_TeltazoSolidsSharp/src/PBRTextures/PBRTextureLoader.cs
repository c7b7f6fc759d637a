/*
 * Turns texture file paths into PBRTexture materials. Candidate files are filtered by extension
 * and ignored name fragments, then parsed by the options' Naming parser. Each map is grouped under
 * its material name, and also under its directory unless merging across directories is enabled.
 * Directory entry points enumerate files and hand them to LoadFiles, while LoadMaterial and
 * LoadMap build results without that grouping. After grouping, groups holding only Custom maps can
 * be folded into the longest material whose name prefixes theirs, and the result is sorted by
 * name.
 */
namespace PBRTextures;

/// <summary>
/// Scans directories (and arbitrary file lists) for texture maps and groups them into
/// <see cref="PBRTexture"/> instances by material name.
/// </summary>
public sealed partial class PBRTextureLoader
{
    /// <summary>
    /// Options are shared by every load call and are never null after construction.
    /// </summary>
    private readonly PBRTextureLoaderOptions _options;

    public PBRTextureLoader(PBRTextureLoaderOptions? options = null)
    {
        // A null argument yields default options.
        _options = options ?? new PBRTextureLoaderOptions();
    }

    public PBRTextureLoaderOptions Options => _options;

    /// <summary>Load every texture map found within a directory.</summary>
    public IReadOnlyList<PBRTexture> LoadDirectory(string directory)
    {
        return LoadDirectory(directory, out _);
    }

    /// <summary>Load every texture map within a directory, reporting warnings.</summary>
    public IReadOnlyList<PBRTexture> LoadDirectory(string directory, out IReadOnlyList<string> warnings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("Texture directory not found: " + directory);
        }

        var searchOption = _options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // The "*" pattern takes every file, and IsCandidate filters by extension afterwards.
        var files = Directory.EnumerateFiles(directory, "*", searchOption);
        return LoadFiles(files, out warnings);
    }

    /// <summary>Load textures from an explicit list of file paths.</summary>
    public IReadOnlyList<PBRTexture> LoadFiles(IEnumerable<string> filePaths)
    {
        return LoadFiles(filePaths, out _);
    }

    /// <summary>Load textures from an explicit list of file paths, reporting warnings.</summary>
    public IReadOnlyList<PBRTexture> LoadFiles(IEnumerable<string> filePaths, out IReadOnlyList<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        var warningList = new List<string>();
        var materials = new Dictionary<string, PBRTexture>(StringComparer.OrdinalIgnoreCase);

        // Sorting makes the outcome deterministic. When two files give the same map type for a
        // material, the path that comes first case-insensitively is kept and later ones produce
        // warnings.
        foreach (var filePath in filePaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            if (!IsCandidate(filePath))
            {
                continue;
            }

            // Using full paths keeps directory grouping consistent whether the inputs were
            // relative or absolute.
            var fullPath = Path.GetFullPath(filePath);
            var directory = Path.GetDirectoryName(fullPath) ?? string.Empty;
            var match = _options.Naming.Parse(fullPath);

            // Unrecognised names are skipped with a warning unless IncludeUnmatchedAsCustom turns
            // them into Custom maps.
            if (!match.IsMatched && !_options.IncludeUnmatchedAsCustom)
            {
                warningList.Add("Skipped (unrecognized map type): " + Path.GetFileName(fullPath));
                continue;
            }

            var materialName = ResolveMaterialName(match, directory);
            // Without merging, the key looks like "C:\tex|Rock", so Rock maps in two folders stay
            // apart. With merging, the key is just "Rock", and the material keeps the directory of
            // its first file.
            var groupingDirectory = _options.MergeAcrossDirectories ? materialName : directory + "|" + materialName;

            if (!materials.TryGetValue(groupingDirectory, out var texture))
            {
                texture = new PBRTexture(materialName, directory);
                materials[groupingDirectory] = texture;
            }

            var map = CreateMap(fullPath, match, materialName);
            // When Add reports false, the map is dropped and only the warning records it.
            if (!texture.Add(map))
            {
                warningList.Add(
                    $"Ignored duplicate {map.DisplayName} map for '{materialName}': {Path.GetFileName(fullPath)}");
            }
        }

        // This runs before the minimum-count filter, so maps folded into a target count toward
        // that target's total.
        if (_options.AttachCustomMapsToPrefixMaterial)
        {
            AttachCustomOnlyGroups(materials);
        }

        warnings = warningList;
        // Groups with fewer maps than MinimumMapsPerMaterial are dropped without a warning.
        return materials.Values
            .Where(m => m.Count >= _options.MinimumMapsPerMaterial)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Load a single material from a directory.</summary>
    public PBRTexture LoadMaterial(string directory, string? materialName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("Texture directory not found: " + directory);
        }

        var fullDirectory = Path.GetFullPath(directory);
        // Every accepted file goes into this one texture, whatever material name the parser finds.
        // The name defaults to the folder name, and rejected duplicates are not reported.
        var resolvedName = materialName ?? new DirectoryInfo(fullDirectory).Name;
        var texture = new PBRTexture(resolvedName, fullDirectory);

        var searchOption = _options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(fullDirectory, "*", searchOption)
                                      .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            if (!IsCandidate(file))
            {
                continue;
            }

            var match = _options.Naming.Parse(file);
            if (!match.IsMatched && !_options.IncludeUnmatchedAsCustom)
            {
                continue;
            }

            texture.Add(CreateMap(Path.GetFullPath(file), match, resolvedName));
        }

        return texture;
    }

    /// <summary>Load a single map from a file path.</summary>
    public TextureMap LoadMap(string filePath)
    {
        // No extension or fragment check is made here, and an unmatched name always becomes a
        // Custom map regardless of IncludeUnmatchedAsCustom.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var fullPath = Path.GetFullPath(filePath);
        var match = _options.Naming.Parse(fullPath);
        var directory = Path.GetDirectoryName(fullPath) ?? string.Empty;
        return CreateMap(fullPath, match, ResolveMaterialName(match, directory));
    }

    /// <summary>Convenience entry point using default options.</summary>
    public static IReadOnlyList<PBRTexture> FromDirectory(string directory, bool recursive = false)
    {
        // Every other option keeps its default, and warnings are discarded.
        var options = new PBRTextureLoaderOptions { Recursive = recursive };
        return new PBRTextureLoader(options).LoadDirectory(directory);
    }

    private void AttachCustomOnlyGroups(Dictionary<string, PBRTexture> materials)
    {
        // Merge material groups that only contain custom-named maps into a prefixable material,
        // e.g. GoldOre/GoldOre_copper.* -> GoldOre with a COPPER custom map.
        foreach (var (key, orphan) in materials.Where(entry => entry.Value.Maps.All(map => map.MapType == TextureMapType.Custom)).ToList())
        {
            // The ToList snapshot lets entries be removed from the dictionary inside the loop.
            // Other orphans still in Values are never chosen, because custom-only candidates are
            // skipped.
            var target = FindPrefixMaterial(materials.Values, orphan);
            if (target is null)
            {
                continue;
            }

            foreach (var map in orphan.Maps.ToList())
            {
                // Each copy carries the target material's name as its CustomName. Add's result is
                // not checked, so a rejected copy leaves no warning.
                target.Add(WithCustomName(map, target.Name));
            }

            // An orphan is removed only when a target was found; otherwise it stays as its own
            // material.
            materials.Remove(key);
        }
    }

    /// <summary>
    /// Returns the longest qualifying name. For example, with "Gold" and "Gold_Ore" and orphan
    /// "Gold_Ore_copper", both qualify and "Gold_Ore" wins. On equal lengths, the first candidate
    /// in enumeration order is kept.
    /// </summary>
    private PBRTexture? FindPrefixMaterial(IEnumerable<PBRTexture> materials, PBRTexture orphan)
    {
        PBRTexture? best = null;
        foreach (var candidate in materials)
        {
            if (ReferenceEquals(candidate, orphan))
            {
                continue;
            }

            if (candidate.Maps.All(map => map.MapType == TextureMapType.Custom))
            {
                continue; // Both are custom-only; nothing canonical to attach to.
            }

            if (!_options.MergeAcrossDirectories &&
                !string.Equals(candidate.SourceDirectory, orphan.SourceDirectory, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!IsNamePrefix(candidate.Name, orphan.Name))
            {
                continue;
            }

            if (best is null || candidate.Name.Length > best.Name.Length)
            {
                best = candidate;
            }
        }

        return best;
    }

    private static bool IsNamePrefix(string prefix, string name)
    {
        // The name must be strictly longer, and a separator must follow the prefix. "Rock"
        // prefixes "Rock_moss" but not "Rocky" or "Rock".
        return name.Length > prefix.Length &&
               name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               NameSeparators.Contains(name[prefix.Length]);
    }

    private bool IsCandidate(string path)
    {
        var extension = Path.GetExtension(path);
        // Path.GetExtension includes the leading dot, so the options' Extensions entries are
        // compared in that form. A file with no extension is never a candidate.
        if (string.IsNullOrEmpty(extension) || !_options.Extensions.Contains(extension))
        {
            return false;
        }

        // When no fragments are configured, no file name needs checking.
        if (_options.IgnoredNameFragments.Count == 0)
        {
            return true;
        }

        var fileName = Path.GetFileName(path);
        // Any fragment appearing anywhere in the file name, in any case, excludes the file.
        return !_options.IgnoredNameFragments.Any(fragment =>
            fileName.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The fallback order is parsed material name, then containing folder name (when enabled), then
    /// the map type's name, then "Unnamed".
    /// </summary>
    private string ResolveMaterialName(TextureNameMatch match, string directory)
    {
        if (!string.IsNullOrWhiteSpace(match.MaterialName))
        {
            return match.MaterialName;
        }

        if (_options.UseFolderNameWhenMissing && !string.IsNullOrEmpty(directory))
        {
            var folderName = new DirectoryInfo(directory).Name;
            if (!string.IsNullOrWhiteSpace(folderName))
            {
                return folderName;
            }
        }

        return match.MapType != TextureMapType.Unknown ? match.MapType.ToString() : "Unnamed";
    }

    private TextureMap CreateMap(string fullPath, TextureNameMatch match, string materialName)
    {
        // Unmatched files become Custom maps named by the parser's CustomName or, failing that, by
        // the file name without its extension.
        var mapType = match.IsMatched ? match.MapType : TextureMapType.Custom;
        var map = new TextureMap(fullPath, mapType)
        {
            CustomName = match.IsMatched ? null : match.CustomName ?? Path.GetFileNameWithoutExtension(fullPath),
            ChannelLayout = match.ChannelLayout,
            NormalConvention = match.NormalConvention,
            MaterialName = materialName,
            UdimTile = match.UdimTile,
            Modifiers = match.Modifiers,
            ColorSpace = ResolveColorSpace(match, mapType),
        };

        // Whether image metadata is read is decided by the ReadImageMetadata option.
        map.Refresh(_options.ReadImageMetadata);
        return map;
    }

    /// <summary>
    /// A copy of map under another custom name; image metadata is read again only when map had it.
    /// </summary>
    private static TextureMap WithCustomName(TextureMap map, string customName)
    {
        var copy = new TextureMap(map.FilePath, map.MapType)
        {
            CustomName = customName,
            ChannelLayout = map.ChannelLayout,
            NormalConvention = map.NormalConvention,
            MaterialName = map.MaterialName,
            UdimTile = map.UdimTile,
            Modifiers = map.Modifiers,
            ColorSpace = map.ColorSpace,
        };
        copy.Refresh(map.Image != null);
        return copy;
    }

    private static ColorSpace ResolveColorSpace(TextureNameMatch match, TextureMapType mapType)
    {
        // Modifiers are checked in order, and the first recognised token wins, so ["raw", "srgb"]
        // gives Linear. With no recognised token, the map type's default colour space applies.
        foreach (var modifier in match.Modifiers)
        {
            if (SrgbTokens.Contains(modifier, StringComparer.OrdinalIgnoreCase))
            {
                return ColorSpace.Srgb;
            }

            if (LinearTokens.Contains(modifier, StringComparer.OrdinalIgnoreCase))
            {
                return ColorSpace.Linear;
            }
        }

        return mapType.DefaultColorSpace();
    }

    private static readonly string[] SrgbTokens = { "srgb" };
    /// <summary>
    /// Tokens are matched case-insensitively against whole modifiers, not substrings.
    /// </summary>
    private static readonly string[] LinearTokens = { "linear", "raw", "acescg", "aces" };
    /// <summary>
    /// These characters may separate a parent material name from the suffix of a custom-only group.
    /// </summary>
    private static readonly char[] NameSeparators = { '_', '-', '.', ' ' };
}
