/*
 * Describes texture slots and turns a material type into a full set of physically based parameters
 * on an IwMaterialDefinition. Apply reads the source color and any car-paint values first. Then,
 * inside one deferred-notification scope, it resets every property to a neutral profile and lays
 * the type's preset over it; the paint types also take a finish. The aging helpers interpolate
 * color, roughness and metallic across three stops. The display-name and value tables map enum
 * members to labels and numbers, and the closest-value lookups turn a number back into a member.
 */
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Describes how a material slot can participate in the resource model and renderer support reporting.
    /// </summary>
    public sealed class IwMaterialTextureSlotDefinition
    {
        /// <summary>
        /// Values are stored as given, with no checks; null strings are accepted.
        /// </summary>
        public IwMaterialTextureSlotDefinition(IwMaterialTextureSlot slot,
            string displayName,
            IwMaterialEditorSection editorSection,
            IwMaterialTextureColorSpace colorSpace,
            string channelUsage,
            string interchangeUsage,
            bool viewportSupported)
        {
            this.Slot = slot;
            this.DisplayName = displayName;
            this.EditorSection = editorSection;
            this.ColorSpace = colorSpace;
            this.ChannelUsage = channelUsage;
            this.InterchangeUsage = interchangeUsage;
            this.ViewportSupported = viewportSupported;
        }

        public IwMaterialTextureSlot Slot { get; }
        public string DisplayName { get; }
        public IwMaterialEditorSection EditorSection { get; }
        public IwMaterialTextureColorSpace ColorSpace { get; }
        public string ChannelUsage { get; }
        public string InterchangeUsage { get; }
        public bool ViewportSupported { get; }
        /// <summary>
        /// Derived only from ViewportSupported.
        /// </summary>
        public string SupportDescription => this.ViewportSupported ? "Viewport and export" : "Export only";
    }

    /// <summary>
    /// Built-in editor/runtime presets for authored SolidsSharp materials.
    /// Setting a materialType resets the material to the preset's default profile.
    /// </summary>
    public static class IwMaterialPresets
    {
        /// <summary>
        /// A fixed order for editor lists; Array.AsReadOnly wraps the array, so callers cannot
        /// reorder or replace its entries.
        /// </summary>
        public static IReadOnlyList<IwMaterialType> MaterialTypesInDisplayOrder { get; } = Array.AsReadOnly(new[]
        {
            IwMaterialType.Color,
            IwMaterialType.Plastic,
            IwMaterialType.Paint,
            IwMaterialType.CarPaint,
            IwMaterialType.FlakedCarPaint,
            IwMaterialType.Metal,
            IwMaterialType.Glass,
            IwMaterialType.SolidGlass,
            IwMaterialType.LightEmitting,
            IwMaterialType.Flat
        });

        /// <summary>
        /// Only the three paint types take a finish; NormalizeFinish uses this to force Default on
        /// every other type.
        /// </summary>
        public static bool SupportsFinish(IwMaterialType materialType)
        {
            return materialType == IwMaterialType.Paint ||
                materialType == IwMaterialType.CarPaint ||
                materialType == IwMaterialType.FlakedCarPaint;
        }

        /// <summary>
        /// Car paints default to Glossy, plain paint to SemiGloss and everything else to Default.
        /// NormalizeFinish falls back to this when a paint type is given a finish it does not
        /// accept.
        /// </summary>
        public static IwMaterialFinish GetDefaultFinish(IwMaterialType materialType)
        {
            return materialType == IwMaterialType.CarPaint || materialType == IwMaterialType.FlakedCarPaint
                ? IwMaterialFinish.Glossy
                : materialType == IwMaterialType.Paint
                    ? IwMaterialFinish.SemiGloss
                    : IwMaterialFinish.Default;
        }

        /// <summary>
        /// Labels differ from member names for Glass ("Thin Glass") and LightEmitting ("Emissive");
        /// any other value falls back to its enum name.
        /// </summary>
        public static string GetDisplayName(IwMaterialType materialType)
        {
            switch (materialType)
            {
                case IwMaterialType.Color:
                    return "Color";
                case IwMaterialType.Plastic:
                    return "Plastic";
                case IwMaterialType.Paint:
                    return "Paint";
                case IwMaterialType.CarPaint:
                    return "Car Paint";
                case IwMaterialType.FlakedCarPaint:
                    return "Flaked Car Paint";
                case IwMaterialType.Metal:
                    return "Metal";
                case IwMaterialType.Glass:
                    return "Thin Glass";
                case IwMaterialType.SolidGlass:
                    return "Solid Glass";
                case IwMaterialType.LightEmitting:
                    return "Emissive";
                case IwMaterialType.Flat:
                    return "Flat";
                default:
                    return materialType.ToString();
            }
        }

        public static string GetDisplayName(IwMaterialReflectiveness reflectiveness)
        {
            switch (reflectiveness)
            {
                case IwMaterialReflectiveness.MirrorLike:
                    return "Mirror Like";
                case IwMaterialReflectiveness.HighlyReflective:
                    return "Highly Reflective";
                case IwMaterialReflectiveness.MediumReflective:
                    return "Medium Reflective";
                case IwMaterialReflectiveness.Low:
                    return "Low";
                case IwMaterialReflectiveness.NotReflective:
                    return "Not Reflective";
                default:
                    return reflectiveness.ToString();
            }
        }

        /// <summary>
        /// Reflectiveness runs from 0 to 5 on an uneven scale; an unlisted value reads as 1.0, the
        /// same as MediumReflective.
        /// </summary>
        public static double GetValue(IwMaterialReflectiveness reflectiveness)
        {
            switch (reflectiveness)
            {
                case IwMaterialReflectiveness.MirrorLike:
                    return 5.0;
                case IwMaterialReflectiveness.HighlyReflective:
                    return 2.0;
                case IwMaterialReflectiveness.MediumReflective:
                    return 1.0;
                case IwMaterialReflectiveness.Low:
                    return 0.5;
                case IwMaterialReflectiveness.NotReflective:
                    return 0.0;
                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Walks the enum values and keeps the first candidate whose distance is strictly smaller,
        /// so on a tie the earlier value wins. Example: 0.7 is 0.2 from Low (0.5) and 0.3 from
        /// MediumReflective (1.0), so Low is returned. A NaN input makes every comparison false,
        /// which leaves the starting MediumReflective.
        /// </summary>
        public static IwMaterialReflectiveness GetClosestReflectiveness(double value)
        {
            var closest = IwMaterialReflectiveness.MediumReflective;
            double distance = double.MaxValue;

            foreach (IwMaterialReflectiveness candidate in Enum.GetValues(typeof(IwMaterialReflectiveness)))
            {
                // GetValue is the only source of the numbers, so changing a value there also
                // shifts which level this lookup picks.
                double candidateDistance = Math.Abs(GetValue(candidate) - value);
                if (candidateDistance < distance)
                {
                    closest = candidate;
                    distance = candidateDistance;
                }
            }

            return closest;
        }

        public static string GetDisplayName(IwMaterialRoughness roughness)
        {
            switch (roughness)
            {
                case IwMaterialRoughness.Polished:
                    return "Polished";
                case IwMaterialRoughness.Smooth:
                    return "Smooth";
                case IwMaterialRoughness.Medium:
                    return "Medium";
                case IwMaterialRoughness.Rough:
                    return "Rough";
                case IwMaterialRoughness.VeryRough:
                    return "Very Rough";
                default:
                    return roughness.ToString();
            }
        }

        /// <summary>
        /// Roughness runs from 0 to 1; an unlisted value reads as 0.5, the same as Medium.
        /// </summary>
        public static double GetValue(IwMaterialRoughness roughness)
        {
            switch (roughness)
            {
                case IwMaterialRoughness.Polished:
                    return 0.0;
                case IwMaterialRoughness.Smooth:
                    return 0.2;
                case IwMaterialRoughness.Medium:
                    return 0.5;
                case IwMaterialRoughness.Rough:
                    return 0.75;
                case IwMaterialRoughness.VeryRough:
                    return 1.0;
                default:
                    return 0.5;
            }
        }

        /// <summary>
        /// Works like GetClosestReflectiveness. Example: 0.6 is 0.1 from Medium and 0.15 from
        /// Rough, so Medium is returned; NaN also gives Medium.
        /// </summary>
        public static IwMaterialRoughness GetClosestRoughness(double value)
        {
            var closest = IwMaterialRoughness.Medium;
            double distance = double.MaxValue;

            foreach (IwMaterialRoughness candidate in Enum.GetValues(typeof(IwMaterialRoughness)))
            {
                double candidateDistance = Math.Abs(GetValue(candidate) - value);
                if (candidateDistance < distance)
                {
                    closest = candidate;
                    distance = candidateDistance;
                }
            }

            return closest;
        }

        public static string GetDisplayName(IwMaterialFinish finish)
        {
            switch (finish)
            {
                case IwMaterialFinish.Default:
                    return "Default";
                case IwMaterialFinish.Glossy:
                    return "Glossy";
                case IwMaterialFinish.SemiGloss:
                    return "Semi-gloss";
                case IwMaterialFinish.Flat:
                    return "Flat";
                default:
                    return finish.ToString();
            }
        }

        /// <summary>
        /// Overwrites nearly every authored property, so values set before the call are lost,
        /// except the car-paint ones restored below. Throws at once on a null definition.
        /// </summary>
        public static void Apply(IwMaterialDefinition definition, IwMaterialType materialType, IwMaterialFinish finish = IwMaterialFinish.Default)
        {
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));

            // BaseColorFactor is taken as already linear and wins when present; otherwise
            // DiffuseColor, or white when that is null, is decoded from sRGB. Only the
            // LightEmitting preset reads sourceColor.
            IwVector3d sourceColor = definition.BaseColorFactor.HasValue
                ? new IwVector3d(definition.BaseColorFactor.Value.x, definition.BaseColorFactor.Value.y, definition.BaseColorFactor.Value.z)
                : SrgbToLinear(definition.DiffuseColor ?? new IwVector3d(1.0, 1.0, 1.0));

            // True only when the same car-paint type is applied again, which is what lets existing
            // flake settings survive.
            bool preserveCarPaint = definition.MaterialType == materialType &&
                (materialType == IwMaterialType.CarPaint || materialType == IwMaterialType.FlakedCarPaint);

            // These are read before the reset clears them, so the car-paint branch can restore
            // them from these local copies.
            double? carPaintFlakeSize = definition.CarPaintFlakeSize;
            double? carPaintFlakeDensity = definition.CarPaintFlakeDensity;
            double? carPaintFlakeStrength = definition.CarPaintFlakeStrength;
            IwVector3d? carPaintFlakeColor = definition.CarPaintFlakeColor;
            double? carPaintMetalCoverage = definition.CarPaintMetalCoverage;
            double? carPaintMetalRoughness = definition.CarPaintMetalRoughness;
            // The finish is normalized once, and the same value is stored and passed to
            // ApplyPaintFinish.
            IwMaterialFinish resolvedFinish = NormalizeFinish(materialType, finish);

            // All writes happen inside the definition's deferral scope and end with one
            // NotifyChanged. The using block disposes the scope even if the switch throws.
            using (definition.DeferChangeNotifications())
            {
                definition.MaterialType = materialType;
                definition.MaterialFinish = resolvedFinish;

                // Reset every authored property to the neutral profile before applying the preset.
                definition.MetallicFactor = 0.0;
                // 0.55 and the other neutral values are what Color keeps, since its case changes
                // nothing.
                definition.RoughnessFactor = 0.55;
                definition.SpecularFactor = 0.5;
                definition.SpecularColorFactor = null;
                definition.SpecularTint = null;
                definition.DiffuseSaturation = null;
                definition.IndexOfRefraction = null;
                definition.ClearcoatFactor = 0.0;
                definition.ClearcoatColor = null;
                definition.ClearcoatThickness = null;
                definition.ClearcoatRoughnessFactor = null;
                definition.CarPaintFlakeSize = null;
                definition.CarPaintFlakeDensity = null;
                definition.CarPaintFlakeStrength = null;
                definition.CarPaintFlakeColor = null;
                definition.CarPaintMetalCoverage = null;
                definition.CarPaintMetalRoughness = null;
                definition.TransmissionFactor = 0.0;
                definition.TransmissionRoughness = null;
                definition.ExteriorIndexOfRefraction = null;
                definition.ExteriorTransmissionColor = null;
                definition.MultipleScattering = null;
                definition.VolumeThicknessFactor = null;
                definition.VolumeAttenuationDistance = null;
                definition.VolumeAttenuationColor = null;
                definition.SubsurfaceFactor = null;
                definition.SubsurfaceColor = null;
                definition.ScatteringAnisotropy = null;
                definition.SheenFactor = null;
                definition.SheenTint = null;
                definition.ThinFilmExtinction = null;
                definition.EmissiveFactor = new IwVector3d(0.0, 0.0, 0.0);
                definition.EmissiveStrength = 1.0;
                definition.TransparencyFactor = 0.0;
                definition.AlphaMode = IwGltfAlphaMode.Opaque;
                // Glass, LightEmitting and Flat set this back to true below.
                definition.SetDoubleSided(false);
                definition.Unlit = false;

                switch (materialType)
                {
                    // Color keeps the neutral profile exactly.
                    case IwMaterialType.Color:
                        break;

                    case IwMaterialType.Plastic:
                        definition.RoughnessFactor = 0.28;
                        definition.IndexOfRefraction = 1.46;
                        break;

                    case IwMaterialType.Paint:
                        definition.IndexOfRefraction = 1.50;
                        ApplyPaintFinish(definition, resolvedFinish, false);
                        break;

                    case IwMaterialType.CarPaint:
                    case IwMaterialType.FlakedCarPaint:
                    {
                        // These three values are shared by both car-paint types before flakes and
                        // finish are decided.
                        definition.MetallicFactor = 0.12;
                        definition.SpecularFactor = 0.65;
                        definition.IndexOfRefraction = 1.50;
                        // Flakes are written when the type is FlakedCarPaint, or when the same
                        // car-paint type is applied again and any of the four flake values was
                        // set. Example: applying CarPaint to a CarPaint with only flake size 0.3
                        // gives size 0.3, density 0.35, strength 0.65, flake color (0.9, 0.95,
                        // 1.0), metal coverage 0.35 and metal roughness 0.1. Switching from
                        // FlakedCarPaint to CarPaint leaves the flakes null.
                        bool authoredCarPaintFlakes = materialType == IwMaterialType.FlakedCarPaint ||
                            preserveCarPaint && (carPaintFlakeSize != null || carPaintFlakeDensity != null ||
                                carPaintFlakeStrength != null || carPaintFlakeColor != null);
                        if (authoredCarPaintFlakes)
                        {
                            definition.CarPaintFlakeSize = carPaintFlakeSize ?? 0.2;
                            definition.CarPaintFlakeDensity = carPaintFlakeDensity ?? 0.35;
                            definition.CarPaintFlakeStrength = carPaintFlakeStrength ?? 0.65;
                            definition.CarPaintFlakeColor = carPaintFlakeColor ?? new IwVector3d(0.9, 0.95, 1.0);
                        }
                        // Unlike the flakes, metal coverage and metal roughness come back from the
                        // captured copies whenever those were non-null, whatever the previous
                        // type. They get defaults only when flakes were written.
                        definition.CarPaintMetalCoverage = carPaintMetalCoverage ?? (authoredCarPaintFlakes ? 0.35 : null);
                        definition.CarPaintMetalRoughness = carPaintMetalRoughness ?? (authoredCarPaintFlakes ? 0.1 : null);
                        // Runs last, so the finish overrides the roughness set by the reset and
                        // sets the clearcoat.
                        ApplyPaintFinish(definition, resolvedFinish, true);
                        break;
                    }

                    // The index of refraction stays null from the reset.
                    case IwMaterialType.Metal:
                        definition.MetallicFactor = 1.0;
                        definition.RoughnessFactor = 0.22;
                        definition.SpecularFactor = 1.0;
                        break;

                    // A zero volume thickness is what separates this thin glass from SolidGlass,
                    // which uses 1.0.
                    case IwMaterialType.Glass:
                        definition.RoughnessFactor = 0.04;
                        definition.SpecularFactor = 1.0;
                        definition.IndexOfRefraction = 1.50;
                        definition.TransmissionFactor = 1.0;
                        definition.VolumeThicknessFactor = 0.0;
                        definition.SetDoubleSided(true);
                        break;

                    // Single-sided, unlike thin glass, with a white attenuation color.
                    case IwMaterialType.SolidGlass:
                        definition.RoughnessFactor = 0.0;
                        definition.SpecularFactor = 1.0;
                        definition.IndexOfRefraction = 1.50;
                        definition.TransmissionFactor = 1.0;
                        definition.VolumeThicknessFactor = 1.0;
                        definition.VolumeAttenuationColor = new IwVector3d(1.0, 1.0, 1.0);
                        definition.SetDoubleSided(false);
                        break;

                    // Emission uses the linear source color. Example: a diffuse color of (1, 0.5,
                    // 0) with no BaseColorFactor emits about (1, 0.214, 0) at strength 5.
                    case IwMaterialType.LightEmitting:
                        definition.RoughnessFactor = 0.45;
                        definition.SpecularFactor = 0.2;
                        definition.EmissiveFactor = new IwVector3d(sourceColor.x, sourceColor.y, sourceColor.z);
                        definition.EmissiveStrength = 5.0;
                        definition.SetDoubleSided(true);
                        break;

                    // Unlit, fully rough and with no specular, so the surface shows its color
                    // without shading.
                    case IwMaterialType.Flat:
                        definition.RoughnessFactor = 1.0;
                        definition.SpecularFactor = 0.0;
                        definition.IndexOfRefraction = 0.0;
                        definition.Unlit = true;
                        definition.SetDoubleSided(true);
                        break;

                    // Reached for any value outside the listed types, after MaterialType, the
                    // finish and the neutral reset have already been written.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(materialType), materialType, "Unknown material type.");
                }

                definition.NotifyChanged();
            }
        }

        /// <summary>
        /// Ages copper: 0 is clean copper, 0.5 brown tarnish and 1 green patina. Color, roughness,
        /// metallic and the index of refraction move together; the amount is kept on the
        /// definition so the editor can show it again.
        /// </summary>
        public static void ApplyCopperOxidation(IwMaterialDefinition definition, double amount)
        {
            // Example: amount 0.25 falls in the first segment at t 0.5, giving roughness 0.35,
            // metallic 0.875 and, since that is below 1, index 1.5.
            ApplyAging(definition, amount,
                new[] { new IwVector3d(0.955, 0.637, 0.538), new IwVector3d(0.45, 0.26, 0.17), new IwVector3d(0.34, 0.60, 0.50) },
                new[] { 0.22, 0.48, 0.78 },
                new[] { 1.0, 0.75, 0.05 },
                (d, value) => d.CopperOxidation = value);
        }

        /// <summary>
        /// Ages brass from bright brass (0) toward dark, dull antique hardware (1).
        /// </summary>
        public static void ApplyBrassPatina(IwMaterialDefinition definition, double amount)
        {
            // Example: amount 1 gives the last stop exactly: roughness 0.62, metallic 0.80 and
            // index 1.5. Only amount 0 keeps metallic 1.0 and a null index.
            ApplyAging(definition, amount,
                new[] { new IwVector3d(0.910, 0.778, 0.423), new IwVector3d(0.62, 0.50, 0.27), new IwVector3d(0.33, 0.26, 0.14) },
                new[] { 0.20, 0.38, 0.62 },
                new[] { 1.0, 0.95, 0.80 },
                (d, value) => d.BrassPatina = value);
        }

        /// <summary>
        /// Rusts steel from bare steel (0) toward brown, rough, mostly non-metallic rust (1).
        /// </summary>
        public static void ApplySteelRust(IwMaterialDefinition definition, double amount)
        {
            // Example: amount 0.75 falls in the second segment at t 0.5, giving roughness 0.76 and
            // metallic 0.325.
            ApplyAging(definition, amount,
                new[] { new IwVector3d(0.562, 0.565, 0.578), new IwVector3d(0.50, 0.33, 0.22), new IwVector3d(0.41, 0.19, 0.08) },
                new[] { 0.30, 0.62, 0.90 },
                new[] { 1.0, 0.55, 0.10 },
                (d, value) => d.SteelRust = value);
        }

        /// <summary>
        /// Interpolates between three stops at amounts 0, 0.5 and 1 (clamped). The color goes to
        /// DiffuseColor and the back face, with BaseColorFactor cleared so it takes effect; once
        /// the surface is no longer fully metallic its non-metal part reflects like a mineral
        /// coating (index 1.5).
        /// </summary>
        private static void ApplyAging(IwMaterialDefinition definition, double amount,
            IwVector3d[] colors, double[] roughness, double[] metallic,
            Action<IwMaterialDefinition, double> storeAmount)
        {
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));
            // NaN and infinities become 0, and other values are clamped, so -2 reads as 0 and 3 as
            // 1.
            double clamped = double.IsFinite(amount) ? Math.Clamp(amount, 0.0, 1.0) : 0.0;
            // Amounts in [0, 0.5) use the first pair of stops and [0.5, 1] the second. Each stop
            // array must therefore hold at least three entries, since segment + 1 reaches index 2.
            int segment = clamped < 0.5 ? 0 : 1;
            // t runs from 0 to 1 within a segment. At exactly 0.5, segment 1 with t 0 gives the
            // middle stop, the same point the first segment approaches, so the curve has no jump.
            double t = (clamped - 0.5 * segment) / 0.5;
            IwVector3d from = colors[segment], to = colors[segment + 1];
            using (definition.DeferChangeNotifications())
            {
                // The clamped amount is stored, not the raw argument.
                storeAmount(definition, clamped);
                definition.DiffuseColor = new IwVector3d(
                    from.x + (to.x - from.x) * t,
                    from.y + (to.y - from.y) * t,
                    from.z + (to.z - from.z) * t);
                definition.BackFaceColor = definition.DiffuseColor;
                // Apply reads BaseColorFactor ahead of DiffuseColor, so clearing it makes the aged
                // color the one Apply would use.
                definition.BaseColorFactor = null;
                definition.RoughnessFactor = roughness[segment] + (roughness[segment + 1] - roughness[segment]) * t;
                definition.MetallicFactor = metallic[segment] + (metallic[segment + 1] - metallic[segment]) * t;
                // With the stops used here, metallic reaches 1.0 only at amount 0, so any aging
                // gives index 1.5.
                definition.IndexOfRefraction = definition.MetallicFactor >= 1.0 ? null : 1.5;
                definition.NotifyChanged();
            }
        }

        /// <summary>
        /// Non-paint types always get Default. Paint types keep Glossy, SemiGloss or Flat and
        /// otherwise take the type's default; for example, Paint with Default becomes SemiGloss.
        /// </summary>
        private static IwMaterialFinish NormalizeFinish(IwMaterialType materialType, IwMaterialFinish finish)
        {
            if (!SupportsFinish(materialType))
                return IwMaterialFinish.Default;

            return finish == IwMaterialFinish.Glossy || finish == IwMaterialFinish.SemiGloss || finish == IwMaterialFinish.Flat
                ? finish
                : GetDefaultFinish(materialType);
        }

        /// <summary>
        /// Any finish other than Glossy or SemiGloss, Flat included, takes the last choice of each
        /// expression. Car paint keeps some clearcoat even when flat (0.25), while flat plain paint
        /// gets clearcoat 0 and a null clearcoat roughness. Example: SemiGloss car paint gives
        /// clearcoat 0.85, clearcoat roughness 0.16 and base roughness 0.32.
        /// </summary>
        private static void ApplyPaintFinish(IwMaterialDefinition definition, IwMaterialFinish finish, bool carPaint)
        {
            if (carPaint)
            {
                definition.ClearcoatFactor = finish == IwMaterialFinish.Glossy ? 1.0 : finish == IwMaterialFinish.SemiGloss ? 0.85 : 0.25;
                definition.ClearcoatRoughnessFactor = finish == IwMaterialFinish.Glossy ? 0.04 : finish == IwMaterialFinish.SemiGloss ? 0.16 : 0.55;
                definition.RoughnessFactor = finish == IwMaterialFinish.Glossy ? 0.18 : finish == IwMaterialFinish.SemiGloss ? 0.32 : 0.68;
            }
            else
            {
                definition.ClearcoatFactor = finish == IwMaterialFinish.Glossy ? 0.35 : finish == IwMaterialFinish.SemiGloss ? 0.15 : 0.0;
                definition.ClearcoatRoughnessFactor = finish == IwMaterialFinish.Glossy ? 0.08 : finish == IwMaterialFinish.SemiGloss ? 0.24 : null;
                definition.RoughnessFactor = finish == IwMaterialFinish.Glossy ? 0.16 : finish == IwMaterialFinish.SemiGloss ? 0.36 : 0.72;
            }
        }

        private static IwVector3d SrgbToLinear(IwVector3d color)
        {
            return new IwVector3d(
                SrgbToLinear(color.x),
                SrgbToLinear(color.y),
                SrgbToLinear(color.z));
        }

        /// <summary>
        /// Negative and non-finite values become 0, and values above 1 are not capped. Below
        /// 0.04045 the decoding is linear (0.04 gives about 0.0031); above that it follows the 2.4
        /// power curve, so 1.0 stays 1.0.
        /// </summary>
        private static double SrgbToLinear(double value)
        {
            value = double.IsFinite(value) ? Math.Max(0.0, value) : 0.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
    }
}
