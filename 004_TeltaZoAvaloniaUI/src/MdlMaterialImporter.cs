/*
 * Reads MDL module text with regular expressions rather than a full parser. Comments are stripped,
 * each "export material name(" is found, its parameter list is bounded by MatchingParenthesis, and
 * its body runs to the next semicolon. NamedValues splits both parts into name and value text,
 * which GetModuleInfo merges into MdlMaterialInfo. Convert maps that text onto an
 * IwMaterialDefinition by substring matches on argument names: it picks a preset from metal and
 * transmission hints, sets constant colour and scalar factors, and assigns texture_2d files to
 * slots through SlotOf. ImportAsync runs this on a worker thread and bakes textures through Bake,
 * while CreateMaterialDefinition leaves them where they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>An MDL module that could not be read or holds no usable material.</summary>
internal sealed class MdlException : Exception
{
    internal MdlException(string message) : base(message)
    {
    }
}

/// <summary>
/// One exported material of an MDL module: its name and the arguments its body and parameter
/// defaults give, by argument name, as MDL source text.
/// </summary>
internal sealed class MdlMaterialInfo
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Values are raw MDL source text, such as "color(0.8)" or "c"; nothing is evaluated here.
    /// </summary>
    public IReadOnlyDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();
}

/// <summary>The exported materials of one MDL module file.</summary>
internal sealed class MdlModuleDefinitions
{
    public string ModulePath { get; init; } = string.Empty;
    public IReadOnlyList<MdlMaterialInfo> Materials { get; init; } = [];
}

/// <summary>
/// Reads MDL modules into PBR material definitions. The importer reads the exported materials'
/// parameter defaults and body arguments: colour and scalar literals give base colour,
/// roughness, metallic, index of refraction and opacity, and texture_2d files give the maps,
/// resampled to the chosen bake resolution into the import folder. Procedural functions are not
/// evaluated; the material keeps its constant values and the import reports them.
/// </summary>
internal static class MdlMaterialImporter
{
    /// <summary>Materials made from one module, and what could not be carried over.</summary>
    internal sealed class Result
    {
        /// <summary>
        /// ImportAsync fills both lists; a material that fails with an IO or data error adds a
        /// warning instead of a material, and the remaining materials still run.
        /// </summary>
        public List<IwMaterialDefinition> Materials { get; } = [];
        public List<string> Warnings { get; } = [];
    }

    private static readonly Regex Comments = new(@"//[^\n]*|/\*.*?\*/", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The match ends on the opening parenthesis, whose index GetModuleInfo uses as the start of
    /// the parameter list.
    /// </summary>
    private static readonly Regex ExportedMaterial = new(@"\bexport\s+material\s+([A-Za-z_][A-Za-z0-9_]*)\s*\(", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "name:" as used in named call arguments of a material body; the match ends after the
    /// colon and any spaces, where the value starts.
    /// </summary>
    private static readonly Regex Argument = new(@"([A-Za-z_][A-Za-z0-9_]*)\s*:\s*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an optionally uniform or varying parameter with a type name (which may contain ::,
    /// &lt; or &gt;), a parameter name and "=", so only parameters that have a default are
    /// captured.
    /// </summary>
    private static readonly Regex Parameter = new(@"(?:uniform\s+|varying\s+)?[A-Za-z_][A-Za-z0-9_:<>]*\s+([A-Za-z_][A-Za-z0-9_]*)\s*=\s*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts color(x) with one component or color(r, g, b) with three; two components do not
    /// match.
    /// </summary>
    private static readonly Regex ColorLiteral = new(@"\bcolor\s*\(\s*([-+0-9.eE]+)\s*(?:,\s*([-+0-9.eE]+)\s*,\s*([-+0-9.eE]+)\s*)?\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the first string argument of texture_2d, which is the file path.
    /// </summary>
    private static readonly Regex TextureLiteral = new(@"\btexture_2d\s*\(\s*""([^""]+)""", RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole value must be a single number with an optional f suffix: "0.35f" gives 0.35, but
    /// "0.5 * x" fails and Scalar returns null.
    /// </summary>
    private static readonly Regex Number = new(@"^\s*([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)f?\s*$", RegexOptions.CultureInvariant);

    /// <summary>The names of the materials a module exports, in file order.</summary>
    internal static IEnumerable<string> ReadMaterialNames(string mdlText) =>
        ExportedMaterial.Matches(Comments.Replace(mdlText ?? string.Empty, " ")).Select(match => match.Groups[1].Value);

    /// <summary>Parses a module file; throws MdlException when it cannot be read or exports nothing.</summary>
    internal static MdlModuleDefinitions GetModuleInfo(string modulePath)
    {
        string text;
        try
        {
            text = File.ReadAllText(modulePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new MdlException($"{Path.GetFileName(modulePath)}: {exception.Message}");
        }
        text = Comments.Replace(text, " ");
        // Anchored at the start of the comment-stripped text, so the module has to open with a
        // version line such as "mdl 1.6;".
        if (!Regex.IsMatch(text, @"^\s*mdl\s+[0-9]+\.[0-9]+\s*;", RegexOptions.CultureInvariant))
            throw new MdlException($"{Path.GetFileName(modulePath)} is not an MDL module (no 'mdl <version>;' line).");
        List<MdlMaterialInfo> materials = [];
        foreach (Match match in ExportedMaterial.Matches(text))
        {
            // The index of the "(" that ended the ExportedMaterial match.
            int open = match.Index + match.Length - 1;
            int close = MatchingParenthesis(text, open);
            if (close < 0)
                throw new MdlException($"{Path.GetFileName(modulePath)}: the parameters of material {match.Groups[1].Value} are not closed.");
            // The body runs to the first semicolon after the parameter list, or to the end of the
            // text when there is none.
            int end = text.IndexOf(';', close);
            // For "export material m(color c = color(1)) = df(tint: c);", parameters is "color c =
            // color(1)" and body is " = df(tint: c)", which yields tint → "c" and c → "color(1)".
            string parameters = text[(open + 1)..close];
            string body = end < 0 ? text[(close + 1)..] : text[(close + 1)..end];
            Dictionary<string, string> arguments = new(StringComparer.Ordinal);
            // Body arguments describe the material; parameter defaults fill what the body names by
            // parameter.
            foreach ((string name, string value) in NamedValues(body, Argument))
                arguments.TryAdd(name, value);
            foreach ((string name, string value) in NamedValues(parameters, Parameter))
                arguments[name] = value;
            materials.Add(new MdlMaterialInfo { Name = match.Groups[1].Value, Arguments = arguments });
        }
        // A module with a valid version line but no exported material is rejected.
        if (materials.Count == 0)
            throw new MdlException($"{Path.GetFileName(modulePath)} exports no material.");
        // The full path is stored so that GetDirectoryName later gives the module folder even when
        // the input path was relative.
        return new MdlModuleDefinitions { ModulePath = Path.GetFullPath(modulePath), Materials = materials };
    }

    /// <summary>
    /// A definition for one material of the module, with its texture files referenced where they
    /// are.
    /// </summary>
    internal static IwMaterialDefinition CreateMaterialDefinition(string modulePath, MdlMaterialInfo material)
    {
        List<string> warnings = [];
        // A null texture directory and zero resolution make Convert reference texture files at
        // their resolved source paths without baking them; the warnings gathered here are
        // discarded.
        return Convert(Path.GetDirectoryName(Path.GetFullPath(modulePath))!, material, null, 0, warnings);
    }

    /// <summary>
    /// Imports the module's materials (those requested and passing the filter, or all), copying
    /// their textures into importRoot/&lt;module&gt; at resolution × resolution at most.
    /// </summary>
    internal static Task<Result> ImportAsync(
        string modulePath,
        string importRoot,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        int resolution,
        Func<string, bool>? filter = null,
        IReadOnlyCollection<string>? requestedMaterials = null)
    {
        // Passing the token means an already-cancelled token stops the work from starting; inside,
        // ThrowIfCancellationRequested stops between materials and leaves the task cancelled.
        return Task.Run(() =>
        {
            MdlModuleDefinitions module = GetModuleInfo(modulePath);
            string moduleDirectory = Path.GetDirectoryName(module.ModulePath)!;
            // For a module ".../wood.mdl", textures are written to importRoot/wood.
            string textureDirectory = Path.Combine(importRoot, Path.GetFileNameWithoutExtension(module.ModulePath));
            Result result = new();
            foreach (MdlMaterialInfo material in module.Materials)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null or empty request list places no limit on materials; a material must pass
                // both this check and the filter.
                if (requestedMaterials is { Count: > 0 } && !requestedMaterials.Contains(material.Name))
                    continue;
                if (filter != null && !filter(material.Name))
                    continue;
                progress?.Report($"Converting {material.Name}...");
                try
                {
                    // Only IO, access and InvalidDataException errors become warnings; any other
                    // exception faults the task. An MdlException from GetModuleInfo is raised
                    // before the loop, so it faults the whole import.
                    result.Materials.Add(Convert(moduleDirectory, material, textureDirectory, resolution, result.Warnings));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    result.Warnings.Add($"{material.Name}: {exception.Message}");
                }
            }
            return result;
        }, cancellationToken);
    }

    private static IwMaterialDefinition Convert(string moduleDirectory, MdlMaterialInfo material,
        string? textureDirectory, int resolution, List<string> warnings)
    {
        IReadOnlyDictionary<string, string> arguments = material.Arguments;
        // Matching is by case-insensitive substring, and the key list sets no priority: the first
        // argument in dictionary order whose name contains any key wins, so "color" also matches
        // "tint_color".
        string? Find(params string[] keys) =>
            arguments.FirstOrDefault(pair => keys.Any(key => pair.Key.Contains(key, StringComparison.OrdinalIgnoreCase))).Value;
        double? Scalar(params string[] keys)
        {
            string? value = Find(keys);
            // Null when no argument matches or its text is not a plain number.
            return value != null && Number.Match(value) is { Success: true } number
                ? double.Parse(number.Groups[1].Value, CultureInfo.InvariantCulture)
                : null;
        }

        // A material counts as metal if its metallic scalar is above 0.5, if any value mentions
        // fresnel_factor, or if a value mentions metallic without containing the text "0.0".
        bool metal = Scalar("metallic", "metalness") is > 0.5 ||
                     arguments.Values.Any(value => value.Contains("fresnel_factor", StringComparison.Ordinal) ||
                                                   value.Contains("metallic", StringComparison.OrdinalIgnoreCase) && !value.Contains("0.0", StringComparison.Ordinal));
        // && binds tighter than ||: a value with scatter_transmit, or one with both specular_bsdf
        // and transmit, marks the material transmissive; failing that, a transmission or
        // transparency scalar above 0.5 does.
        bool transmissive = arguments.Values.Any(value =>
            value.Contains("scatter_transmit", StringComparison.Ordinal) ||
            value.Contains("specular_bsdf", StringComparison.Ordinal) && value.Contains("transmit", StringComparison.Ordinal)) ||
            Scalar("transmission", "transparency") is > 0.5;
        IwMaterialDefinition definition = new(material.Name);
        // Transmission takes precedence over metal, and plastic is the fallback. The preset is
        // applied before the factors below, so those factors override the preset values.
        IwMaterialPresets.Apply(definition, transmissive ? IwMaterialType.SolidGlass : metal ? IwMaterialType.Metal : IwMaterialType.Plastic);
        // Notifications are held back during the bulk edits, and NotifyChanged below raises one
        // change.
        using (definition.DeferChangeNotifications())
        {
            // A single-component literal such as color(0.8) fills all three channels, giving (0.8,
            // 0.8, 0.8, 1).
            if (Find("base_color", "diffuse_color", "albedo", "tint", "color") is { } colorText &&
                ColorLiteral.Match(colorText) is { Success: true } color)
            {
                double red = Parse(color.Groups[1].Value);
                double green = color.Groups[2].Success ? Parse(color.Groups[2].Value) : red;
                double blue = color.Groups[3].Success ? Parse(color.Groups[3].Value) : red;
                // MDL colours are linear, as the base colour factor is.
                definition.BaseColorFactor = new IwVector4d(red, green, blue, 1.0);
            }
            // Clamped to the 0 to 1 range, so a roughness of 1.4 becomes 1.0.
            if (Scalar("roughness") is { } roughness)
                definition.RoughnessFactor = Math.Clamp(roughness, 0.0, 1.0);
            if (Scalar("metallic", "metalness") is { } metallic)
                definition.MetallicFactor = Math.Clamp(metallic, 0.0, 1.0);
            // A zero or negative ior is ignored and the preset value stays.
            if (Scalar("ior") is { } ior && ior > 0.0)
                definition.IndexOfRefraction = ior;
            // An opacity of 0.25 gives a transparency of 0.75 with blending; an opacity of 1 or
            // more leaves the preset alone.
            if (Scalar("opacity", "cutout") is { } opacity && opacity < 1.0)
            {
                definition.TransparencyFactor = 1.0 - Math.Clamp(opacity, 0.0, 1.0);
                definition.AlphaMode = IwGltfAlphaMode.Blend;
            }

            foreach ((string key, string value) in arguments)
            {
                Match texture = TextureLiteral.Match(value);
                if (!texture.Success)
                {
                    // Values without a texture that name noise, perlin, worley or tile_bricks
                    // functions only produce a warning; nothing else is done with them.
                    if (Regex.IsMatch(value, @"\b(base|::)?[a-z_]*noise|\bperlin|\bworley|\btile_bricks", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        warnings.Add($"{material.Name}: the procedural {key} is not evaluated; its constant value is used.");
                    continue;
                }
                IwMaterialTextureSlot? slot = SlotOf(key);
                // Texture arguments whose names map to no slot are skipped without a warning.
                if (slot == null)
                    continue;
                string source = ResolveTexture(moduleDirectory, texture.Groups[1].Value);
                if (!File.Exists(source))
                {
                    warnings.Add($"{material.Name}: texture not found: {texture.Groups[1].Value}");
                    continue;
                }
                // The baked file is named from the material and argument names, so each argument
                // of a material gets its own file.
                string file = textureDirectory == null ? source : Bake(source, textureDirectory, material.Name + "_" + key, resolution);
                IwTextureMap map = new(file);
                if (!map.IsValid)
                {
                    map.Dispose();
                    warnings.Add($"{material.Name}: texture could not be read: {Path.GetFileName(source)}");
                    continue;
                }
                definition.SetTexture(slot.Value, map);
                // A diffuse map resets the base colour factor to white so that a colour literal
                // set above does not tint the texture.
                if (slot == IwMaterialTextureSlot.Diffuse)
                    definition.BaseColorFactor = new IwVector4d(1.0, 1.0, 1.0, 1.0);
            }
            definition.NotifyChanged();
        }
        return definition;
    }

    private static IwMaterialTextureSlot? SlotOf(string argument)
    {
        // The checks run in order and the first hit wins: "normal_color" gives NormalMap rather
        // than Diffuse, and "rough_metal" gives Roughness.
        string name = argument.ToLowerInvariant();
        if (name.Contains("normal")) return IwMaterialTextureSlot.NormalMap;
        if (name.Contains("rough")) return IwMaterialTextureSlot.Roughness;
        if (name.Contains("metal")) return IwMaterialTextureSlot.Metalness;
        if (name.Contains("opacity") || name.Contains("cutout")) return IwMaterialTextureSlot.Opacity;
        if (name.Contains("bump") || name.Contains("height")) return IwMaterialTextureSlot.Bump;
        if (name.Contains("emiss")) return IwMaterialTextureSlot.Emissive;
        if (name.Contains("color") || name.Contains("albedo") || name.Contains("diffuse") || name.Contains("tint") || name.Contains("texture"))
            return IwMaterialTextureSlot.Diffuse;
        return null;
    }

    /// <summary>
    /// MDL texture paths are module-relative ("./x.png", "x.png") or rooted at the search path
    /// ("/folder/x.png"), which is taken as the module's folder here.
    /// </summary>
    private static string ResolveTexture(string moduleDirectory, string path)
    {
        // Backslashes become slashes and leading slashes are dropped: "/tex/a.png" becomes
        // "tex/a.png", and "./a.png" then becomes "a.png".
        string relative = path.Replace('\\', '/').TrimStart('/');
        if (relative.StartsWith("./", StringComparison.Ordinal))
            relative = relative[2..];
        // Returns an absolute path under the module folder once separators are converted for the
        // platform.
        return Path.GetFullPath(Path.Combine(moduleDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Writes the texture into the import folder as PNG, scaled down to fit resolution (images no
    /// larger are copied as they are decoded).
    /// </summary>
    private static string Bake(string source, string directory, string name, int resolution)
    {
        Directory.CreateDirectory(directory);
        // Characters other than letters, digits, - and _ become _, so "Oak Wood_tint" becomes
        // "Oak_Wood_tint".
        string safe = string.Concat(name.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_'));
        string target = Path.Combine(directory, safe + ".png");
        using SKBitmap decoded = ViewportBitmapCodec.Decode(source)
            ?? throw new InvalidDataException("Unsupported texture format: " + Path.GetFileName(source));
        // The longer side is fitted to resolution: 4096×2048 at 1024 gives a scale of 0.25 and an
        // output of 1024×512. A resolution of zero or less, or a smaller image, keeps a scale of
        // 1.
        double scale = resolution > 0 ? Math.Min(1.0, resolution / (double)Math.Max(decoded.Width, decoded.Height)) : 1.0;
        using SKBitmap baked = scale < 1.0
            ? ViewportBitmapCodec.Resize(decoded, Math.Max(1, (int)Math.Round(decoded.Width * scale)), Math.Max(1, (int)Math.Round(decoded.Height * scale)))
            : decoded.Copy();
        ViewportBitmapCodec.SavePng(baked, target);
        return target;
    }

    /// <summary>
    /// Culture-invariant, with sign and exponent allowed, so "1e-3" parses the same under any
    /// locale.
    /// </summary>
    private static double Parse(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static int MatchingParenthesis(string text, int open)
    {
        // Depth becomes 1 at the opening parenthesis; a quote not preceded by a backslash toggles
        // string state, and parentheses inside strings are ignored. Returns -1 when the list is
        // never closed.
        int depth = 0;
        bool inString = false;
        for (int index = open; index < text.Length; index++)
        {
            char character = text[index];
            if (character == '"' && (index == 0 || text[index - 1] != '\\'))
                inString = !inString;
            if (inString)
                continue;
            if (character == '(') depth++;
            else if (character == ')' && --depth == 0) return index;
        }
        return -1;
    }

    /// <summary>
    /// "name: value" (or "type name = value") pairs at any depth, each value running to the comma
    /// or closing bracket that ends it at its own depth.
    /// </summary>
    private static IEnumerable<(string Name, string Value)> NamedValues(string text, Regex pattern)
    {
        foreach (Match match in pattern.Matches(text))
        {
            // The value starts right after the colon or "=" and the spaces the pattern consumed.
            int start = match.Index + match.Length;
            int depth = 0;
            bool inString = false;
            int index = start;
            for (; index < text.Length; index++)
            {
                char character = text[index];
                if (character == '"') inString = !inString;
                if (inString) continue;
                // Only parentheses and square brackets count toward depth; braces do not.
                if (character is '(' or '[') depth++;
                else if (character is ')' or ']')
                {
                    // A closer at depth zero belongs to the enclosing call and ends the value: in
                    // "df(tint: c)", the value "c" stops at ")".
                    if (depth == 0) break;
                    depth--;
                }
                else if (character == ',' && depth == 0) break;
            }
            string value = text[start..index].Trim();
            // Empty values are dropped; since the pattern scans the whole text, names inside
            // nested calls are also yielded.
            if (value.Length > 0)
                yield return (match.Groups[1].Value, value);
        }
    }
}
