using System.Text;

namespace PBRTextures;

/*
    Resolves a texture file name such as "BrickWall01_Base_Color_4k.png" into a
    TextureMapType. The convention is data: callers start from Default and add
    aliases or ignored tokens, so a studio with its own suffix scheme never
    edits code.
*/

/// <summary>
///     Maps a texture file name onto a <see cref="TextureMapType"/> using a configurable convention, so callers
///     never reimplement suffix conventions and never need to hardcode conventions from specific vendors.
/// </summary>
/// <remarks>
///     The tables can be extended without editing code, for example:
///     <code language="csharp">
/// TextureNamingConvention convention = TextureNamingConvention.Default
///     .WithAlias("surfaceinterface", TextureMapType.Specular)
///     .WithPackedAlias("metalsmoothao", ChannelLayout.Mra)
///     .WithIgnoredToken("lod0");
/// </code>
/// </remarks>
public sealed class TextureNamingConvention
{
    /// <summary>
    ///     Characters that separate tokens. Camel-case boundaries inside a token are handled separately.
    /// </summary>
    private static readonly char[] Separators = ['_', '-', '.', ' ', '+', '#'];


    /// <summary>
    ///     The largest number of trailing tokens joined into one composite alias, such as <c>base_color</c> or
    ///     <c>ambient_occlusion</c>.
    /// </summary>
    private const int MaxTokensPerAlias = 3;


    /// <summary>
    /// Keys are always stored after Normalize and looked up with the ordinal comparer, so every
    /// entry must already be lowercase letters and digits or it can never match.
    /// </summary>
    private readonly Dictionary<string, Alias> _aliases;
    /// <summary>
    /// Maps a normalized modifier token to its kind; each With method copies both tables, so the
    /// instances never share one.
    /// </summary>
    private readonly Dictionary<string, ModifierKind> _modifiers;


    /// <summary>
    ///     Initializes a convention with the default alias and modifier tables.
    /// </summary>
    public TextureNamingConvention() : this(BuildDefaultAliases(), BuildDefaultModifiers())
    {
    }

    /// <summary>
    /// Takes ownership of both dictionaries without copying, so callers must pass fresh tables that
    /// nothing else keeps or mutates.
    /// </summary>
    private TextureNamingConvention(Dictionary<string, Alias> aliases, Dictionary<string, ModifierKind> modifiers)
    {
        _aliases = aliases;
        _modifiers = modifiers;
    }


    /// <summary>
    ///     Gets the shared convention built from the default tables. Clone it with <see cref="WithAlias"/> rather than mutating.
    /// </summary>
    public static TextureNamingConvention Default { get; } = new();

    /// <summary>
    ///     Gets every token recognized as a map alias, after normalization, in no particular order.
    /// </summary>
    public IReadOnlyCollection<string> Tokens
    {
        get => _aliases.Keys;
    }


    /// <summary>
    ///     Adds or replaces an alias and returns a new convention, so the shared tables are never mutated after creation.
    /// </summary>
    /// <param name="token">The file name suffix, matched case-insensitively and ignoring punctuation such as "_" and "-".</param>
    /// <param name="type">The map type the suffix represents.</param>
    /// <returns>A new convention containing the alias.</returns>
    public TextureNamingConvention WithAlias(string token, TextureMapType type)
    {
        // Copies the current table before the indexer write, so Default and every earlier
        // convention keep their aliases unchanged.
        Dictionary<string, Alias> aliases = new(_aliases, StringComparer.Ordinal)
        {
            [Normalize(token)] = new Alias(type)
        };
        return new TextureNamingConvention(aliases, new Dictionary<string, ModifierKind>(_modifiers, StringComparer.Ordinal));
    }

    /// <summary>
    ///     Adds or replaces an alias for a packed texture and returns a new convention.
    /// </summary>
    /// <param name="token">The file name suffix, matched case-insensitively and ignoring punctuation.</param>
    /// <param name="layout">The channel layout the packed texture uses, for example a studio's "mro" layout.</param>
    /// <returns>A new convention containing the alias.</returns>
    public TextureNamingConvention WithPackedAlias(string token, ChannelLayout layout)
    {
        // A packed alias without a layout would resolve to Packed with a null ChannelLayout, which
        // the result contract does not allow.
        ArgumentNullException.ThrowIfNull(layout);
        Dictionary<string, Alias> aliases = new(_aliases, StringComparer.Ordinal)
        {
            [Normalize(token)] = new Alias(TextureMapType.Packed, Layout: layout)
        };
        return new TextureNamingConvention(aliases, new Dictionary<string, ModifierKind>(_modifiers, StringComparer.Ordinal));
    }

    /// <summary>
    ///     Marks a token as a recognized modifier so it no longer tips the name into <see cref="TextureMapType.Unknown"/>.
    /// </summary>
    /// <remarks>
    ///     A registered token is stripped from the material name and no longer blocks the alias that precedes it.
    /// </remarks>
    /// <param name="token">A numeric or trailing token that carries no map meaning, for example "v2" or "final".</param>
    /// <returns>A new convention containing the modifier.</returns>
    public TextureNamingConvention WithIgnoredToken(string token)
    {
        Dictionary<string, ModifierKind> modifiers = new(_modifiers, StringComparer.Ordinal)
        {
            [Normalize(token)] = ModifierKind.Other
        };
        return new TextureNamingConvention(new Dictionary<string, Alias>(_aliases, StringComparer.Ordinal), modifiers);
    }


    /// <summary>
    ///     Resolves a file name to a map type and the portion of the name that precedes it.
    /// </summary>
    /// <param name="fileNameOrPath">A file name, path, or bare stem, for example "BrickWall01_Base_Color_4k.png".</param>
    /// <returns>The resolution result; <see cref="TextureNameMatch.IsMatched"/> is <see langword="false"/> when unrecognized.</returns>
    public TextureNameMatch Parse(string fileNameOrPath)
    {
        // Path.GetFileNameWithoutExtension drops the directory and only the last extension, so
        // "Wood_Normal.exr.png" keeps "Wood_Normal.exr" as its stem.
        string stem = Path.GetFileNameWithoutExtension(fileNameOrPath) ?? string.Empty;
        List<Token> tokens = Tokenize(stem);

        List<string> modifiers = [];
        NormalMapConvention convention = NormalMapConvention.Unknown;
        int? udim = null;

        int end = tokens.Count;

        /*
            When the last token is not an alias, recognized trailing modifiers
            such as "4k" are stripped one at a time and the alias is looked up
            again, so "BrickWall01_Base_Color_4k" still resolves.
        */

        Alias? alias = TryMatchAlias(tokens, end, out int matchStart, out string? matchedToken);
        if (alias is null)
        {
            // Stripping stops at the first unrecognized token, so in "Brick_Normal_v2_4k" "4k" is
            // consumed but "v2" blocks the alias unless it is registered with WithIgnoredToken.
            while (end > 0)
            {
                int consumed = TryConsumeTrailingModifier(tokens, end, modifiers, ref convention, ref udim);
                if (consumed == 0)
                {
                    break;
                }

                end -= consumed;
            }

            // The retry runs even when no modifier was stripped; it then repeats the first lookup
            // and returns null again.
            alias = TryMatchAlias(tokens, end, out matchStart, out matchedToken);
        }

        int cutIndex = matchStart;
        // Modifiers just before the alias are also consumed, so in "Brick_4k_Color" the material
        // name is "Brick" and "4k" is recorded.
        while (cutIndex > 0 && TryConsumeModifier(tokens[cutIndex - 1].Text, modifiers, ref convention, ref udim))
        {
            cutIndex--;
        }

        // Offsets come from the unnormalized stem, so the material name keeps its original case
        // and inner separators, for example "BrickWall01".
        int nameLength = cutIndex < tokens.Count
            ? tokens[cutIndex].Start
            : stem.Length;

        string materialName = stem[..nameLength].TrimEnd(Separators);

        // Both loops walk backward, so reversing restores file-name order: "Brick_Color_16bit_4k"
        // yields ["16bit", "4k"].
        modifiers.Reverse();

        if (alias is null)
        {
            /*
                Nothing was recognized: the whole stem is kept as the custom
                name, and also stands in for an empty material name.
            */

            return new TextureNameMatch(
                materialName.Length > 0 ? materialName : stem,
                TextureMapType.Unknown,
                CustomName: stem,
                ChannelLayout: null,
                convention,
                udim,
                modifiers,
                null);
        }

        /*
            An alias that fixes the convention, such as "NormalGL", overrides
            any convention modifier consumed from the trailing tokens.
        */

        if (alias.Convention != NormalMapConvention.Unknown)
        {
            // The alias wins even when a trailing token said the opposite, so "Rock_NormalGL_DX"
            // reports OpenGL.
            convention = alias.Convention;
        }

        return new TextureNameMatch(materialName, alias.Type, null, alias.Layout, convention, udim, modifiers, matchedToken);
    }

    /// <summary>
    ///     Resolves a file name, returning <see langword="false"/> rather than the unmatched result when the type is unknown.
    /// </summary>
    /// <param name="fileNameOrPath">A file name, path, or bare stem.</param>
    /// <param name="match">Receives the resolution result, including <see cref="TextureNameMatch.CustomName"/>.</param>
    /// <returns><see langword="true"/> when a map type was recognized.</returns>
    public bool TryParse(string fileNameOrPath, out TextureNameMatch match)
    {
        match = Parse(fileNameOrPath);
        return match.IsMatched;
    }


    /// <summary>
    ///     Attempts to match the longest suffix of the name, up to <see cref="MaxTokensPerAlias"/> tokens, against
    ///     the alias table.
    /// </summary>
    /// <returns>The matched alias, or <see langword="null"/> when no suffix of up to the length limit is recognized.</returns>
    private Alias? TryMatchAlias(List<Token> tokens, int end, out int matchStart, out string? matchedToken)
    {
        matchStart = end;
        matchedToken = null;

        // Longest first, so "Base_Color" matches "basecolor" before the shorter "color", and
        // "Clearcoat_Roughness" wins over "roughness". Names with fewer tokens than the limit try
        // only what exists.
        for (int length = Math.Min(MaxTokensPerAlias, end); length >= 1; length--)
        {
            int start = end - length;
            string joined = NormalizeRange(tokens, start, end);

            // Tokens that normalize to nothing, such as pure punctuation, can join to an empty
            // key, which is skipped rather than looked up.
            if (joined.Length > 0 && _aliases.TryGetValue(joined, out Alias? alias))
            {
                matchStart = start;
                matchedToken = joined;
                return alias;
            }
        }

        return null;
    }

    /// <summary>
    ///     Splits a file stem into tokens on separators and camel-case boundaries, preserving each token's offset.
    /// </summary>
    private static List<Token> Tokenize(string name)
    {
        List<Token> tokens = [];
        int start = -1;

        for (int index = 0; index < name.Length; index++)
        {
            char character = name[index];

            if (Array.IndexOf(Separators, character) >= 0)
            {
                if (start >= 0)
                {
                    // Each token keeps its start offset in the stem, which is what later lets the
                    // material name be cut out verbatim.
                    tokens.Add(new Token(name[start..index], start));
                    start = -1;
                }

                continue;
            }

            if (start < 0)
            {
                start = index;
                continue;
            }

            /*
                Split "BrickWall" at its capital, but keep "SRGB" as one token so
                a modifier like "_SRGB" does not fragment into "_S_R_G_B".
            */

            if (IsCamelBoundary(name, index))
            {
                tokens.Add(new Token(name[start..index], start));
                start = index;
            }
        }

        if (start >= 0)
        {
            tokens.Add(new Token(name[start..], start));
        }

        return tokens;
    }

    /// <summary>
    ///     Whether an uppercase letter at <paramref name="index"/> begins a new token rather than continuing an
    ///     acronym or ALLCAPS run already in progress.
    /// </summary>
    /// <remarks>
    ///     "BrickWall" splits into ["Brick", "Wall"] and "BaseColor" into ["Base", "Color"], while an acronym such
    ///     as "ORM" stays whole.
    /// </remarks>
    private static bool IsCamelBoundary(string name, int index)
    {
        char character = name[index];
        char previous = name[index - 1];

        if (!char.IsUpper(character))
        {
            return false;
        }

        if (char.IsLower(previous))
        {
            return true;
        }

        /*
            After a digit, an uppercase letter starts a new token only when
            another letter follows it, so "4K" at the end of a name stays whole
            while "2KDisplacement" splits after the "2".
        */

        if (char.IsAsciiDigit(previous))
        {
            // "4K" at the end stays one token, while "2KDisplacement" splits because a letter
            // follows the "K".
            return index + 1 < name.Length && char.IsLetter(name[index + 1]);
        }

        /*
            An uppercase-to-uppercase transition splits only when the run
            continues past one more character and that character is lowercase:
            "ORMMap" becomes ["ORM", "Map"], while "ORM" and "SRGB" at the end
            of a name stay whole.
        */

        if (char.IsUpper(character) && char.IsUpper(previous) && 
            index + 1 < name.Length && char.IsLower(name[index + 1]))
        {
            // "ORMMap" splits before the final "M" because the next character is lowercase; "SRGB"
            // has no lowercase after it and stays whole.
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Updates resolution, bit-depth, color-space, convention, and UDIM state from a candidate trailing token.
    /// </summary>
    /// <param name="token">The raw token to test.</param>
    /// <param name="modifiers">Collects each recognized modifier token.</param>
    /// <param name="convention">Receives the normal map convention when a convention token is seen.</param>
    /// <param name="udim">Receives the tile when a UDIM token is seen.</param>
    /// <returns><see langword="true"/> when the token was recognized and consumed; otherwise <see langword="false"/>.</returns>
    private bool TryConsumeModifier(string token, List<string> modifiers, ref NormalMapConvention convention, ref int? udim)
    {
        string normalized = Normalize(token);

        if (normalized.Length == 0)
        {
            return false;
        }

        // The UDIM check runs before the table lookup, so a four-digit tile number does not need
        // to be registered as a modifier.
        if (IsUdim(normalized, out int tile))
        {
            udim = tile;
            // The raw token is recorded rather than the normalized one, so callers see "4K" as
            // typed.
            modifiers.Add(token);
            return true;
        }

        if (!_modifiers.TryGetValue(normalized, out ModifierKind kind))
        {
            return false;
        }

        // Resolution, bit-depth, color-space and Other tokens change no state here; they are only
        // recorded and stripped.
        switch (kind)
        {
            case ModifierKind.OpenGLNormal:
                convention = NormalMapConvention.OpenGL;
                break;
            case ModifierKind.DirectXNormal:
                convention = NormalMapConvention.DirectX;
                break;
        }

        modifiers.Add(token);
        return true;
    }


    /// <summary>
    ///     Consumes a modifier ending at <paramref name="end"/>, joining tokens that camel-case splitting separated
    ///     without a separator, such as "sRGB" or "16Bit". Returns the number of tokens consumed, or zero.
    /// </summary>
    private int TryConsumeTrailingModifier(List<Token> tokens, int end, List<string> modifiers, ref NormalMapConvention convention, ref int? udim)
    {
        for (int start = Math.Max(0, end - MaxTokensPerAlias); start < end; start++)
        {
            StringBuilder raw = new(tokens[start].Text);
            bool adjacent = true;
            for (int index = start + 1; index < end && adjacent; index++)
            {
                adjacent = tokens[index - 1].Start + tokens[index - 1].Text.Length == tokens[index].Start;
                raw.Append(tokens[index].Text);
            }

            if (adjacent && TryConsumeModifier(raw.ToString(), modifiers, ref convention, ref udim))
            {
                return end - start;
            }
        }

        return 0;
    }


    /// <summary>
    ///     UDIM tiles are the four-digit numbers "1001" through "1099".
    /// </summary>
    private static bool IsUdim(string normalized, out int tile)
    {
        tile = 0;

        // The length and digit checks run first, so int.Parse never sees anything but four ASCII
        // digits and cannot throw.
        if (normalized.Length != 4 || !normalized.All(char.IsAsciiDigit))
        {
            return false;
        }

        int value = int.Parse(normalized);
        if (value < 1001 || value > 1099)
        {
            return false;
        }

        /*
            A power of two in this range ("1024") is a resolution, not a tile.
        */

        if ((value & (value - 1)) == 0)
        {
            return false;
        }

        tile = value;
        return true;
    }


    /// <summary>
    ///     Joins the normalized text of a token range into one comparison key.
    /// </summary>
    private static string NormalizeRange(List<Token> tokens, int start, int end)
    {
        StringBuilder builder = new();

        for (int index = start; index < end; index++)
        {
            builder.Append(Normalize(tokens[index].Text));
        }

        return builder.ToString();
    }

    /// <summary>
    ///     Lowercases a token and strips punctuation so "Base_Color", "base-color", and "BaseColor" compare equal.
    /// </summary>
    private static string Normalize(string value)
    {
        StringBuilder builder = new(value.Length);
        foreach (char character in value)
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }


    private static Dictionary<string, Alias> BuildDefaultAliases()
    {
        Dictionary<string, Alias> table = new(StringComparer.Ordinal);

        // Both "color" and "base color" normalize to different keys, but "base color" becomes
        // "basecolor" and duplicates the earlier entry; later writes in the table win.
        Add(TextureMapType.BaseColor, "basecolor", "basecolour", "base color", "albedo", "alb", "color", "colour", "col", "basemap", "diffusecolor");
        Add(TextureMapType.Diffuse, "diffuse", "diff", "dif");
        Add(TextureMapType.Normal, "normal", "normalmap", "nrm", "norm", "nor", "nml", "tangentnormal");
        // "NormalGL" must be an alias of its own and not "normal" plus the "gl" modifier, because
        // a modifier after the alias is only stripped when the last token fails to match.
        AddNormal(NormalMapConvention.OpenGL, "normalgl", "normalogl", "normalopengl", "nrmgl");
        AddNormal(NormalMapConvention.DirectX, "normaldx", "normaldirectx", "nrmdx");
        Add(TextureMapType.Roughness, "roughness", "rough", "rgh", "rou");
        Add(TextureMapType.Smoothness, "smoothness", "smooth");
        Add(TextureMapType.Metallic, "metallic", "metalness", "metallness", "metalic", "metal", "met", "mtl");
        Add(TextureMapType.AmbientOcclusion, "ambientocclusion", "occlusion", "ao", "occ", "ambient");
        Add(TextureMapType.Height, "height", "heightmap", "hgt", "hght");
        Add(TextureMapType.Displacement, "displacement", "displace", "disp", "dsp");
        Add(TextureMapType.Bump, "bump");
        Add(TextureMapType.Opacity, "opacity", "alpha", "transparency", "opac", "cutout");
        Add(TextureMapType.Emissive, "emissive", "emission", "emissivecolor", "emit", "emis", "glow");
        Add(TextureMapType.Specular, "specular", "specularity", "specularcolor", "spec");
        Add(TextureMapType.Glossiness, "glossiness", "gloss", "glossy");
        Add(TextureMapType.Subsurface, "subsurface", "sss", "scattering", "translucency");
        Add(TextureMapType.Thickness, "thickness", "thick");
        Add(TextureMapType.Anisotropy, "anisotropy", "anisotropic", "aniso");
        Add(TextureMapType.Clearcoat, "clearcoat", "coat", "clearcoatmask");
        Add(TextureMapType.ClearcoatRoughness, "clearcoatroughness", "coatroughness", "clearcoatrough");
        Add(TextureMapType.Sheen, "sheen");
        Add(TextureMapType.Transmission, "transmission", "transmissive", "refraction", "refract");
        Add(TextureMapType.Ior, "ior");
        Add(TextureMapType.Curvature, "curvature", "curv");
        Add(TextureMapType.Cavity, "cavity", "cav");
        Add(TextureMapType.Position, "position", "worldposition", "objectposition");
        Add(TextureMapType.Id, "idmap", "matid", "materialid", "objectid");

        // Packed aliases go in after the plain ones, so a token present in both tables ends up as
        // Packed.
        AddPacked(ChannelLayout.Orm, "orm", "occlusionroughnessmetallic", "aorm", "ormmap");
        AddPacked(ChannelLayout.Arm, "arm");
        AddPacked(ChannelLayout.Rma, "rma", "rmo", "roughnessmetallicocclusion");
        AddPacked(ChannelLayout.Mra, "mra", "mrao");
        AddPacked(ChannelLayout.Mar, "mar");
        AddPacked(ChannelLayout.GltfMetallicRoughness, "metallicroughness", "metalroughness", "metalrough");
        AddPacked(ChannelLayout.UnityMask, "maskmap");

        return table;

        void Add(TextureMapType type, params string[] tokens)
        {
            foreach (string token in tokens)
            {
                table[Normalize(token)] = new Alias(type);
            }
        }

        void AddPacked(ChannelLayout layout, params string[] tokens)
        {
            foreach (string token in tokens)
            {
                table[Normalize(token)] = new Alias(TextureMapType.Packed, Layout: layout);
            }
        }

        void AddNormal(NormalMapConvention convention, params string[] tokens)
        {
            foreach (string token in tokens)
            {
                table[Normalize(token)] = new Alias(TextureMapType.Normal, Convention: convention);
            }
        }
    }

    private static Dictionary<string, ModifierKind> BuildDefaultModifiers()
    {
        Dictionary<string, ModifierKind> table = new(StringComparer.Ordinal);

        Add(ModifierKind.Resolution, "128", "256", "512", "1024", "2048", "4096", "8192", "16384", "1k", "2k", "4k", "6k", "8k", "12k", "16k");
        Add(ModifierKind.BitDepth, "8bit", "16bit", "32bit", "8bits", "16bits", "32bits");
        Add(ModifierKind.ColorSpace, "srgb", "linear", "raw", "acescg", "aces");
        Add(ModifierKind.OpenGLNormal, "gl", "ogl", "opengl", "yplus", "yup");
        Add(ModifierKind.DirectXNormal, "dx", "directx", "dx11", "yminus", "inverty", "invertedy");
        Add(ModifierKind.Other, "map", "tex", "texture", "tileable", "seamless", "tiling", "preview");

        return table;

        void Add(ModifierKind kind, params string[] tokens)
        {
            foreach (string token in tokens)
            {
                table[Normalize(token)] = kind;
            }
        }
    }


    /// <summary>
    ///     A tokenized segment of a file stem with its offset, so the caller can capture the rest verbatim.
    /// </summary>
    private readonly record struct Token(string Text, int Start);

    /// <summary>
    ///     A normalized suffix mapped to the map type, optional packed layout, and optional normal convention.
    /// </summary>
    private sealed record Alias(
        TextureMapType Type,
        ChannelLayout? Layout = null,
        NormalMapConvention Convention = NormalMapConvention.Unknown);

    /// <summary>
    ///     What kind of meaning a recognized modifier token contributes.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Persistence.PersistedEnum("psiw.pbrtextures.texturenamingconvention.modifierkind")]
    private enum ModifierKind
    {
        /// <summary>
        /// Other is first, so default(ModifierKind) is Other. The enum carries a persisted name, so
        /// renaming or reordering members may affect stored values.
        /// </summary>
        Other,
        Resolution,
        BitDepth,
        ColorSpace,
        OpenGLNormal,
        DirectXNormal
    }
}
