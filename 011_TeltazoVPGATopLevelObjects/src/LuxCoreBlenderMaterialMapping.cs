/*
 * Turns an optional material definition into a LuxCoreBlenderMaterialPlan. Create resolves the
 * base values through IwMaterialEvaluator.Resolve, then derives tint colours, the Disney
 * parameters, the alpha mode and the emission, and asks GetUnsupportedFeatures which authored
 * features the plan cannot express. Both methods share one texture test, so the caller's
 * availability predicate decides everywhere whether a texture map counts; without a predicate, any
 * non-null map counts. A null definition yields the fallback base colour, default scalars and an
 * empty warning list. Clamp01 and NonNegative at the end map non-finite input to zero.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Converts one archive material definition into the exact LuxCore/Blender Disney material
/// parameters. The input values are resolved through the common IwMaterialEvaluator.
/// </summary>
internal static class LuxCoreBlenderMaterialMapping
{
    /// <summary>
    /// Returns a fully populated plan. The fallback colour is used only when definition is null;
    /// otherwise the resolved base colour is used.
    /// </summary>
    internal static LuxCoreBlenderMaterialPlan Create(
        IwMaterialDefinition? definition,
        float[] fallbackLinearColor,
        Func<IwTextureMap?, bool>? isTextureAvailable = null)
    {
        // Checked before anything else, so a bad fallback throws even when a definition is present
        // and the fallback would go unused.
        if (fallbackLinearColor == null || fallbackLinearColor.Length != 3)
            throw new ArgumentException("A linear RGB fallback is required.", nameof(fallbackLinearColor));

        // Resolve is called even for a null definition, and the metallic, roughness, opacity,
        // alpha and normal fields below are read from its result unconditionally.
        IwResolvedMaterialValues resolved = IwMaterialEvaluator.Resolve(definition);
        // Clone keeps the caller's array from being shared with the returned plan's parameter
        // dictionary.
        float[] baseColor = definition == null
            ? (float[])fallbackLinearColor.Clone()
            : LinearColor(resolved.BaseColor.x, resolved.BaseColor.y, resolved.BaseColor.z);

        // Sheen counts as authored when any sheen factor, tint, colour or roughness value is set,
        // or when either sheen texture is available. This flag also raises the default sheen
        // amount from 0 to 1.
        bool usesGltfSheen = definition != null &&
            (definition.SheenFactor.HasValue || definition.SheenTint.HasValue ||
             definition.SheenColorFactor.HasValue || definition.SheenRoughnessFactor.HasValue ||
             IsAvailable(definition.SheenColorTexture) || IsAvailable(definition.SheenRoughnessTexture));
        // Priority is an explicit sheen colour, then a tint mixed from white toward the base
        // colour, then white when only a sheen colour texture is available, else black; with no
        // authored sheen it is white. Example: tint 0.25 with base (0.8, 0.2, 0.2) gives (0.95,
        // 0.8, 0.8).
        float[] sheenTint = usesGltfSheen
            ? (definition!.SheenColorFactor.HasValue
                ? LinearColor(definition.SheenColorFactor.Value)
                : definition.SheenTint.HasValue
                    ? Mix(White(), baseColor, Clamp01(definition.SheenTint.Value))
                    : IsAvailable(definition.SheenColorTexture) ? White() : new float[] { 0f, 0f, 0f })
            : White();
        // Same priority without the texture case: an explicit specular colour, else the tint mixed
        // toward the base colour, else white. A tint of 1.5 is clamped to 1 and yields the base
        // colour itself.
        float[] specularTint = definition?.SpecularColorFactor is { } specularTintColor
            ? LinearColor(specularTintColor)
            : definition?.SpecularTint is { } gltfSpecularTint
                ? Mix(White(), baseColor, Clamp01(gltfSpecularTint))
                : White();

        // Colour entries are float arrays and the clamped scalars are doubles, so consumers must
        // check value types. Specular is halved, so the default factor 1 maps to 0.5. Anisotropy
        // and clearcoat default to 1 when only their texture is available, and to 0 otherwise.
        Dictionary<string, object> disney = new Dictionary<string, object> {
            ["basecolor"] = baseColor,
            ["subsurface"] = Clamp01(definition?.SubsurfaceFactor ?? 0.0),
            ["metallic"] = resolved.Metallic,
            ["roughness"] = resolved.Roughness,
            ["specular"] = 0.5 * Clamp01(definition?.SpecularFactor ?? 1.0),
            ["speculartint"] = specularTint,
            ["anisotropic"] = Clamp01(definition?.AnisotropyStrength ??
                                      (IsAvailable(definition?.AnisotropyTexture) ? 1.0 : 0.0)),
            ["sheen"] = Clamp01(definition?.SheenFactor ?? (usesGltfSheen ? 1.0 : 0.0)),
            ["sheentint"] = sheenTint,
            ["clearcoat"] = Clamp01(definition?.ClearcoatFactor ?? (IsAvailable(definition?.ClearcoatTexture) ? 1.0 : 0.0))
        };

        double alpha = resolved.Opacity;
        IwGltfAlphaMode mode = resolved.AlphaMode;
        // An Opaque mode with opacity below 0.999 is promoted to Blend so that partial opacity is
        // not lost. For example, Opaque at 0.5 becomes Blend with opacity 0.5.
        if (mode == IwGltfAlphaMode.Opaque && alpha < 0.999)
            mode = IwGltfAlphaMode.Blend;
        // Opaque forces opacity 1. Mask collapses it to 1 or 0 against the cutoff, so 0.4 with
        // cutoff 0.5 gives 0. Blend keeps the resolved value.
        if (mode == IwGltfAlphaMode.Opaque) alpha = 1.0;
        else if (mode == IwGltfAlphaMode.Mask) alpha = alpha >= resolved.AlphaCutoff ? 1.0 : 0.0;

        IwVector3d emission = resolved.EmissiveFactor;
        double maximumEmission = Math.Max(emission.x, Math.Max(emission.y, emission.z));
        // An unspecified strength keeps sub-unity factors at strength one; over-unit factors
        // are normalised and their maximum becomes the strength.
        double emissionStrength = NonNegative(definition?.EmissiveStrength ??
            (maximumEmission > 1.0 ? maximumEmission : 1.0));
        // Dividing by max(1, peak) keeps the channels within 0..1 while preserving their ratios.
        // Factor (4, 2, 0) becomes colour (1, 0.5, 0) with strength 4. An explicit strength
        // replaces the derived one, but the colour is still normalised.
        double emissionNormalisation = Math.Max(1.0, maximumEmission);
        float[] emissiveColor = LinearColor(
            emission.x / emissionNormalisation,
            emission.y / emissionNormalisation,
            emission.z / emissionNormalisation);

        // Transmission defaults to 1 only when its texture is available, and IOR defaults to 1.5.
        // Thin glass is set only for the Glass material type, and unlit only when the flag is
        // true.
        return new LuxCoreBlenderMaterialPlan {
            DisneyParameters = disney,
            Transmission = Clamp01(definition?.TransmissionFactor ??
                                   (IsAvailable(definition?.TransmissionTexture) ? 1.0 : 0.0)),
            Ior = ClampIor(definition?.IndexOfRefraction ?? 1.5),
            IsThinGlass = definition?.MaterialType == IwMaterialType.Glass,
            Opacity = alpha,
            AlphaMode = mode,
            AlphaCutoff = resolved.AlphaCutoff,
            NormalScale = resolved.NormalScale,
            IsUnlit = definition?.Unlit == true,
            EmissionColor = emissiveColor,
            EmissionStrength = emissionStrength,
            UnsupportedFeatures = GetUnsupportedFeatures(definition, resolved,
                IsAvailable)
        };

        // Local function shared by the plan fields and GetUnsupportedFeatures. A null map is never
        // available, and a missing predicate treats every non-null map as available.
        bool IsAvailable(IwTextureMap? map)
            => map != null && (isTextureAvailable?.Invoke(map) ?? true);
    }

    /// <summary>
    /// Collects readable names of authored features the Blender plan cannot reproduce, in a fixed
    /// order. Each group is checked once and has its own name, so the list never holds duplicates.
    /// </summary>
    private static IReadOnlyList<string> GetUnsupportedFeatures(IwMaterialDefinition? definition,
        IwResolvedMaterialValues resolved, Func<IwTextureMap?, bool> hasTexture)
    {
        List<string> unsupported = new List<string>();
        // A null definition authors nothing, so there is nothing to report.
        if (definition == null) return unsupported;

        // Any car-paint flake value counts as an explicit car-paint layer, which suppresses the
        // layered metal warning further down.
        bool explicitCarPaintLayer =
            definition.MaterialType == IwMaterialType.CarPaint ||
            definition.CarPaintFlakeSize.HasValue ||
            definition.CarPaintFlakeDensity.HasValue ||
            definition.CarPaintFlakeStrength.HasValue ||
            definition.CarPaintFlakeColor.HasValue;
        // Blender's native Car-paint surface has no clearcoat roughness parameter.  Preserve
        // explicitly authored roughness metadata for ordinary layered materials, but do not
        // have a finished explicit Car-paint material fail commands as unsupported.
        bool nativeCarPaintMaterial = definition.MaterialType == IwMaterialType.CarPaint ||
            definition.MaterialType == IwMaterialType.CarPaint;
        if (!nativeCarPaintMaterial &&
            (definition.ClearcoatRoughnessFactor.HasValue || hasTexture(definition.ClearcoatRoughnessTexture)))
            unsupported.Add("Clearcoat roughness");
        if (!nativeCarPaintMaterial && hasTexture(definition.ClearcoatNormalTexture))
            unsupported.Add("Clearcoat normal");
        if (definition.SheenRoughnessFactor.HasValue || hasTexture(definition.SheenRoughnessTexture))
            unsupported.Add("Sheen roughness");
        // An available anisotropy texture warns here even though Create already used it to set
        // anisotropic to 1, because the plan carries only a strength and no direction.
        if (definition.AnisotropyRotation.HasValue || hasTexture(definition.AnisotropyTexture))
            unsupported.Add("Anisotropy direction");
        if (definition.VolumeThicknessFactor.HasValue || hasTexture(definition.VolumeThicknessTexture) ||
            definition.VolumeAttenuationDistance.HasValue || definition.VolumeAttenuationColor.HasValue)
            unsupported.Add("Volume absorption/thickness");
        if (definition.Dispersion.HasValue) unsupported.Add("Dispersion");
        if (!explicitCarPaintLayer &&
            (definition.CarPaintMetalCoverage.HasValue || definition.CarPaintMetalRoughness.HasValue))
            unsupported.Add("Layered car-paint metal controls");
        if (definition.TransmissionRoughness.HasValue)
            unsupported.Add("Transmission roughness");
        if (definition.ExteriorIndexOfRefraction.HasValue || definition.ExteriorTransmissionColor.HasValue)
            unsupported.Add("Exterior transmission medium");
        if (definition.MultipleScattering.HasValue) unsupported.Add("Multiple scattering mode");
        if (definition.SubsurfaceColor.HasValue || definition.ScatteringAnisotropy.HasValue)
            unsupported.Add("Subsurface color/directionality");
        if (definition.DiffuseSaturation.HasValue) unsupported.Add("Diffuse saturation");
        if (definition.ThinFilmExtinction.HasValue) unsupported.Add("Thin-film extinction");
        if (definition.IridescenceFactor.HasValue || hasTexture(definition.IridescenceTexture) ||
            hasTexture(definition.IridescenceThicknessTexture) || definition.IridescenceIndexOfRefraction.HasValue ||
            definition.IridescenceThicknessMinimum.HasValue || definition.IridescenceThicknessMaximum.HasValue)
            unsupported.Add("Iridescence");
        if (definition.Unlit)
            unsupported.Add("Unlit camera-ray behavior");
        if ((definition.EmissiveFactor.HasValue || definition.EmissiveColor.HasValue ||
             hasTexture(definition.EmissiveTexture)) && resolved.EmissiveStrength > 0.0)
        {
            // The current Blender add-on necessarily constructs a BSDF emission constant and
            // textured emission path for every non-zero emission strength, including a black
            // factor/white texture submission.  Do not treat that conversion artifact as a
            // user-visible surface behavior.
            if (resolved.EmissiveFactor.x > 0.0 || resolved.EmissiveFactor.y > 0.0 ||
                resolved.EmissiveFactor.z > 0.0)
                unsupported.Add("Principled emission color/texture");
        }

        // A diffuse, opacity or occlusion texture is treated as multiplying the base colour, so
        // any non-white resolved base colour alongside one is reported.
        bool textureMultipliesBaseColor = hasTexture(definition.DiffuseTexture) ||
            hasTexture(definition.OpacityTexture) || hasTexture(definition.AmbientOcclusionTexture);
        if (textureMultipliesBaseColor &&
            (resolved.BaseColor.x != 1.0 || resolved.BaseColor.y != 1.0 || resolved.BaseColor.z != 1.0))
            unsupported.Add("Base-color texture factors (BlendLuxCore node conversion)");
        if (hasTexture(definition.SpecularColorTexture) || hasTexture(definition.SheenColorTexture))
            unsupported.Add("Color texture factors (BlendLuxCore node conversion)");

        if (hasTexture(definition.RoughnessTexture) || hasTexture(definition.Metalness) ||
            hasTexture(definition.ClearcoatTexture) || hasTexture(definition.TransmissionTexture))
            unsupported.Add("Packed/scalar texture channels (BlendLuxCore node conversion)");
        // Factors of exactly 1 are accepted with their textures: a roughness texture with resolved
        // roughness 0.7 warns, but with 1.0 it does not. A specular-factor texture always warns,
        // and null clearcoat or transmission factors count as 1.
        if ((hasTexture(definition.RoughnessTexture) && resolved.Roughness != 1.0) ||
            (hasTexture(definition.Metalness) && resolved.Metallic != 1.0) ||
            hasTexture(definition.SpecularFactorTexture) ||
            (hasTexture(definition.ClearcoatTexture) && definition.ClearcoatFactor is not (null or 1.0)) ||
            (hasTexture(definition.TransmissionTexture) && definition.TransmissionFactor is not (null or 1.0)))
            unsupported.Add("Scalar texture factors (BlendLuxCore node conversion)");
        // An opacity texture always warns. A base-colour-multiplying texture warns only when alpha
        // is not plainly opaque, meaning a non-Opaque mode or opacity below 0.999, the same
        // threshold Create uses.
        if (hasTexture(definition.OpacityTexture) ||
            (textureMultipliesBaseColor && (resolved.AlphaMode != IwGltfAlphaMode.Opaque || resolved.Opacity < 0.999)))
            unsupported.Add("Textured alpha/cutout parity");
        return unsupported;
    }

    private static float[] White() => new[] { 1f, 1f, 1f };
    /// <summary>
    /// Per-channel linear interpolation: amount 0 returns a and amount 1 returns b. Callers clamp
    /// the amount to 0..1 first.
    /// </summary>
    private static float[] Mix(float[] a, float[] b, double amount)
        => new float[] { (float)(a[0] * (1 - amount) + b[0] * amount),
                         (float)(a[1] * (1 - amount) + b[1] * amount),
                         (float)(a[2] * (1 - amount) + b[2] * amount) };
    private static float[] LinearColor(IwVector3d value) => LinearColor(value.x, value.y, value.z);
    private static float[] LinearColor(double red, double green, double blue)
        => RenderColorSpace.LinearRgb(red, green, blue);
    /// <summary>
    /// NaN and infinities become 0 instead of propagating into the parameters.
    /// </summary>
    private static double Clamp01(double value) => double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    private static double NonNegative(double value) => double.IsFinite(value) ? Math.Max(0.0, value) : 0.0;

    /// <summary>Real dielectric interior index must be at least air; zero means no transmission.</summary>
    private static double ClampIor(double value)
    {
        // Non-finite input falls back to the 1.5 default. Zero is kept, and anything else below 1
        // is raised to 1, so 0.8 becomes 1.0.
        if (!double.IsFinite(value)) return 1.5;
        return value == 0.0 ? 0.0 : Math.Max(1.0, value);
    }
}
