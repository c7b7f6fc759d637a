using System;
using System.Collections.Generic;

namespace PBRTextures;

/// <summary>Tuning for <see cref="PBRTextureLoader"/>.</summary>
public sealed class PBRTextureLoaderOptions
{
    /// <summary>
    /// Filename tokens to recognise. Defaults to <see cref="TextureNamingConvention.Default"/>.
    /// Replace it to support a naming convention the loader doesn't know about.
    /// </summary>
    public TextureNamingConvention Naming { get; set; } = TextureNamingConvention.Default;

    /// <summary>Extensions treated as candidate texture files.</summary>
    public ISet<string> Extensions { get; set; } = new HashSet<string>(ImageHeaderReader.SupportedExtensions,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Walk subdirectories for each material folder.</summary>
    public bool Recursive { get; set; } = false;

    /// <summary>Group files by name only, ignoring which directory they came from.</summary>
    public bool MergeAcrossDirectories { get; set; } = false;

    /// <summary>Also record each file's dimensions, channel count and bit depth.</summary>
    public bool ReadImageMetadata { get; set; } = true;

    /// <summary>Keep maps whose type the naming convention doesn't recognise, as custom maps
    /// instead of discarding them.</summary>
    public bool IncludeUnmatchedAsCustom { get; set; } = true;

    /// <summary>Use the folder name as the material name when the base name is empty
    /// (e.g. a file literally called "albedo.png").</summary>
    public bool UseFolderNameWhenMissing { get; set; } = true;

    /// <summary>
    /// No summary is given here; going by the name, custom maps are joined to a material chosen by
    /// prefix, and this is on by default.
    /// </summary>
    public bool AttachCustomMapsToPrefixMaterial { get; set; } = true;

    /// <summary>Materials with fewer maps than this are dropped (e.g. avoid empty groups).</summary>
    public int MinimumMapsPerMaterial { get; set; } = 1;

    /// <summary>Tokens that mark a file as auxiliary even if it otherwise looks like a texture
    /// (e.g. "preview", "thumbnail").</summary>
    public IList<string> IgnoredNameFragments { get; } = new List<string>();
}
