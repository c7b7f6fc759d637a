/*
 * Resolves a material definition into one immutable set of rendering values by applying fallbacks
 * in a fixed priority order and then forcing each value into a usable range. Resolve takes each
 * property from the first source that is present: an explicit factor first, then a legacy field or
 * the presence of a texture, then a constant. The result goes to IwResolvedMaterialValues. The
 * three helpers at the end do all the range work, and each turns NaN or infinity into a fixed
 * value instead of passing it on.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Turns a material definition into the values used for rendering.
    /// </summary>
    public static class IwMaterialEvaluator
    {
        public static IwResolvedMaterialValues Resolve(IwMaterialDefinition definition)
        {
            // A null definition yields the neutral material: opaque white, metallic 0, roughness
            // 1, no emission, Opaque mode with cutoff 0.5, single-sided and no displacement.
            if (definition == null)
            {
                return new IwResolvedMaterialValues(
                    new IwVector4d(1.0, 1.0, 1.0, 1.0),
                    new IwVector3d(1.0, 1.0, 1.0),
                    0.0, 1.0, 1.0, 1.0,
                    new IwVector3d(0.0, 0.0, 0.0),
                    1.0,
                    IwGltfAlphaMode.Opaque,
                    0.5,
                    false,
                    0.0);
            }

            IwVector3d diffuse = definition.DiffuseColor ?? new IwVector3d(1.0, 1.0, 1.0);
            // Transparency maps inversely to alpha. A transparency of 0.25 gives 0.75, and an
            // unset or NaN transparency gives alpha 1.
            double alpha = 1.0 - Clamp01(definition.TransparencyFactor.GetValueOrDefault());
            // A base colour factor replaces both the diffuse colour and the alpha derived from
            // transparency.
            if (definition.BaseColorFactor.HasValue)
            {
                IwVector4d factor = definition.BaseColorFactor.Value;
                diffuse = new IwVector3d(factor.x, factor.y, factor.z);
                alpha = factor.w;
            }

            IwVector4d baseColor = new IwVector4d(Clamp01(diffuse.x), Clamp01(diffuse.y), Clamp01(diffuse.z), Clamp01(alpha));
            // The back face falls back to the unclamped diffuse colour here and is clamped with
            // the other channels in the constructor call below.
            IwVector3d backFace = definition.BackFaceColor ?? diffuse;

            // Without an explicit roughness, derive it from the Phong specular exponent
            double roughness = definition.RoughnessFactor
                ?? (definition.RoughnessTexture != null ? 1.0
                    : definition.SpecularExponent.HasValue
                        ? Math.Sqrt(2.0 / (Math.Max(0.0, definition.SpecularExponent.Value) + 2.0))
                        : 1.0);

            // Metallic is 1 when a metalness texture is set or the illumination model is 3, unless
            // an explicit factor overrides it.
            double metallic = definition.MetallicFactor
                ?? (definition.Metalness != null || definition.IlluminationModel == 3 ? 1.0 : 0.0);

            // Emission prefers the factor, then the colour. A texture on its own gives white, and
            // anything else gives black.
            IwVector3d emissive = definition.EmissiveFactor
                ?? definition.EmissiveColor
                ?? (definition.EmissiveTexture != null ? new IwVector3d(1.0, 1.0, 1.0) : new IwVector3d(0.0, 0.0, 0.0));

            // A specular exponent of 98 gives a roughness of sqrt(2/100) ≈ 0.141, and an exponent
            // of 0 or below gives 1. Colours, metallic, roughness, occlusion and cutoff are
            // clamped to [0,1] and emission is kept non-negative. Normal scale and displacement
            // only lose non-finite values, so they may stay negative.
            return new IwResolvedMaterialValues(
                baseColor,
                new IwVector3d(Clamp01(backFace.x), Clamp01(backFace.y), Clamp01(backFace.z)),
                Clamp01(metallic),
                Clamp01(roughness),
                FiniteOrDefault(definition.NormalScale, 1.0),
                Clamp01(definition.AmbientOcclusionStrength ?? 1.0),
                new IwVector3d(NonNegative(emissive.x), NonNegative(emissive.y), NonNegative(emissive.z)),
                NonNegative(FiniteOrDefault(definition.EmissiveStrength, 1.0)),
                definition.AlphaMode,
                Clamp01(definition.AlphaCutoff ?? 0.5),
                definition.ResolveDoubleSidedForRendering(),
                FiniteOrDefault(definition.DisplacementDistance, 0.0));
        }

        /// <summary>
        /// Non-finite input returns 0, so positive infinity gives 0, not 1.
        /// </summary>
        public static double Clamp01(double value)
        {
            if (!double.IsFinite(value))
                return 0.0;
            return Math.Clamp(value, 0.0, 1.0);
        }

        private static double NonNegative(double value)
        {
            if (!double.IsFinite(value))
                return 0.0;
            return Math.Max(0.0, value);
        }

        /// <summary>
        /// Finite values pass through unchanged, negative ones included.
        /// </summary>
        private static double FiniteOrDefault(double? value, double defaultValue)
        {
            if (!value.HasValue || !double.IsFinite(value.Value))
                return defaultValue;
            return value.Value;
        }
    }
}
