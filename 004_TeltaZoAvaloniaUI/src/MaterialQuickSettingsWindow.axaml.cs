/*
 * Opens a dialog that edits one or more material definitions at once: base color, material type,
 * reflectiveness (held as an index of refraction) and roughness. The constructor gathers distinct
 * definitions and fills three list boxes with preset options, each carrying a procedurally shaded
 * 64x64 sphere preview. It preselects an option only when every definition agrees. The handlers
 * keep the IOR box, the reflectiveness list and the type-dependent enablement in step, and the
 * initializingOptionSelections and updatingIor flags stop them reacting to the code's own changes.
 * Apply writes only what the user touched, tracked by applyBaseColor, applyIor and applyRoughness,
 * then repaints all views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI;

public partial class MaterialQuickSettingsWindow : ApplicationWindow
{
    /// <summary>
    /// Chooses the shading branch in CreateSpherePreview. Chrome and Roughness have their own
    /// branches. The other styles share a general branch with per-style adjustments, and Standard
    /// falls into its default case.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.materialquicksettingswindow.spherepreviewstyle")]
    private enum SpherePreviewStyle
    {
        Standard,
        Plastic,
        Paint,
        CarPaint,
        FlakedCarPaint,
        Glass,
        Chrome,
        Roughness
    }

    /// <summary>
    /// Payload of every list box item. SelectOption and SelectCommonOption match on Value, so each
    /// Value appears once per list.
    /// </summary>
    private sealed class PresetOption<T>
    {
        public string Name { get; init; } = string.Empty;
        public T Value { get; init; } = default!;
        public IImage Preview { get; init; } = null!;
    }

    /// <summary>
    /// Distinct, non-disposed definitions being edited. It may be empty, in which case Apply and
    /// the IOR box are disabled.
    /// </summary>
    private readonly List<IwMaterialDefinition> materialDefinitions;
    /// <summary>
    /// Null means the definitions have different display colors, and the button then shows
    /// "Mixed...".
    /// </summary>
    private IwVector3d? selectedBaseColor;
    /// <summary>
    /// Becomes true only after a color is accepted in the picker, so merely showing a common color
    /// never rewrites it.
    /// </summary>
    private bool applyBaseColor;
    /// <summary>
    /// True only while the constructor preselects options, so the selection and value handlers
    /// return early.
    /// </summary>
    private bool initializingOptionSelections;
    /// <summary>
    /// Re-entrancy guard between SetIor, the IOR box handler and the reflectiveness list handler.
    /// </summary>
    private bool updatingIor;
    private bool applyIor;
    /// <summary>
    /// Roughness item shown at the end of construction. ApplyMaterialChanges compares against it by
    /// reference to detect a different choice.
    /// </summary>
    private object? initialRoughnessSelection;
    private bool applyRoughness;

    public MaterialQuickSettingsWindow(IEnumerable<IwMaterial> materials)
    {
        InitializeComponent();

        // A null collection yields an empty list. Distinct ensures that materials sharing one
        // definition cause it to be written only once.
        materialDefinitions = materials?
            .Where(material => material?.MaterialDef is not null && !material.IsDisposed)
            .Select(material => material.MaterialDef)
            .Distinct()
            .ToList() ?? new List<IwMaterialDefinition>();

        var first = materialDefinitions.FirstOrDefault();
        // The first definition's display color, or mid gray when there are none, tints the metal,
        // color and roughness previews. Its opacity becomes the preview alpha component.
        var firstDisplayColor = first is null ? new IwVector3d(0.65, 0.65, 0.65) : ResolveDisplayBaseColor(first);
        var firstDisplayColorValue = new IwVector4d(firstDisplayColor.x, firstDisplayColor.y, firstDisplayColor.z, first?.ResolveValues().Opacity ?? 1);

        var baseColors = materialDefinitions
            .Select(ResolveDisplayBaseColor)
            .ToList();
        // Colors count as common only if all lie within 1E-12 of the first. Two identical reds
        // select red, but adding one blue leaves null and shows "Mixed...".
        if (baseColors.Count > 0 && baseColors.Skip(1).All(color => color.DistanceBetween(baseColors[0]) < 1E-12))
            selectedBaseColor = baseColors[0];
        UpdateBaseColorButton();

        // With no definitions the roughness previews fall back to Metal at IOR 1.0.
        var materialType = first?.MaterialType ?? IwMaterialType.Metal;
        var currentIor = first?.IndexOfRefraction ?? 1.0;
        foreach (var option in IwMaterialPresets.MaterialTypesInDisplayOrder)
        {
            // Type previews use fixed representative values per type rather than the material's
            // own values, so every row is comparable.
            GetMaterialTypePreviewValues(option, out var previewReflectiveness, out var previewRoughness);
            materialTypeListBox.Items.Add(new PresetOption<IwMaterialType>
            {
                Name = IwMaterialPresets.GetDisplayName(option),
                Value = option,
                Preview = CreateMaterialTypePreview(
                    firstDisplayColorValue,
                    option,
                    previewReflectiveness,
                    previewRoughness)
            });
        }
        // Reflectiveness previews depend only on the level, not on any selected material.
        foreach (var option in Enum.GetValues<IwMaterialReflectiveness>())
            reflectivenessListBox.Items.Add(new PresetOption<IwMaterialReflectiveness>
            {
                Name = IwMaterialPresets.GetDisplayName(option),
                Value = option,
                Preview = CreateReflectivenessPreview(option)
            });
        // Roughness previews reuse the first material's color, type and IOR, so each row shows
        // that material at a different roughness.
        foreach (var option in Enum.GetValues<IwMaterialRoughness>())
            roughnessListBox.Items.Add(new PresetOption<IwMaterialRoughness>
            {
                Name = IwMaterialPresets.GetDisplayName(option),
                Value = option,
                Preview = CreateRoughnessPreview(
                    firstDisplayColorValue,
                    materialType,
                    currentIor,
                    IwMaterialPresets.GetValue(option))
            });

        // Set before any selection change so the SelectionChanged handlers skip. The finally block
        // clears it even if a preselection throws.
        initializingOptionSelections = true;
        try
        {
            SelectCommonOption(materialTypeListBox, materialDefinitions.Select(definition => definition.MaterialType));
            // The list is inferred from IOR through the closest preset, with an unset IOR treated
            // as 1. Definitions therefore agree when their IORs round to the same level.
            SelectCommonOption(
                reflectivenessListBox,
                materialDefinitions.Select(definition =>
                    IwMaterialPresets.GetClosestReflectiveness(definition.IndexOfRefraction ?? 1)));
            // An explicit RoughnessFactor wins; otherwise the resolved roughness is used.
            SelectCommonOption(
                roughnessListBox,
                materialDefinitions.Select(definition =>
                    IwMaterialPresets.GetClosestRoughness(
                        definition.RoughnessFactor ?? definition.ResolveValues().Roughness)));
        }
        finally
        {
            initializingOptionSelections = false;
        }

        // An unset IOR takes the type's starting value: 1.52 for car paints, 1.5 for glass, 1 for
        // all others. For example, an unset glass and an unset plastic give [1.5, 1], which is
        // mixed.
        var iors = materialDefinitions
            .Select(definition => definition.IndexOfRefraction ?? (
                definition.MaterialType == IwMaterialType.CarPaint || definition.MaterialType == IwMaterialType.FlakedCarPaint
                    ? 1.52
                    : definition.MaterialType == IwMaterialType.Glass || definition.MaterialType == IwMaterialType.SolidGlass
                        ? 1.5
                        : 1))
            .ToList();
        // Uses exact equality, unlike the color tolerance above. A null result leaves the box
        // empty with "Mixed / unchanged".
        double? uniformIor = iors.Count > 0 && iors.All(value => value == iors[0]) ? iors[0] : null;
        // apply is false so that displaying the existing IOR does not mark it to be written.
        SetIor(uniformIor, apply: false);
        // Only sets enablement and tooltips for the inferred type, keeping the inferred
        // selections. It may still clear lists that are locked or not applicable.
        UpdateMaterialTypeDependentSelections(selectDefaults: false);
        // Captured after the previous step, which can clear the roughness selection.
        initialRoughnessSelection = roughnessListBox.SelectedItem;

        if (materialDefinitions.Count > 1)
            Title = $"Quick Material Settings ({materialDefinitions.Count} Materials)";
        applyButton.IsEnabled = materialDefinitions.Count > 0;
    }

    /// <summary>
    /// Gives per-type representative values, used both for type previews and as the defaults
    /// applied when the user picks a type. The reflectiveness value is IOR-scaled, since it is
    /// passed to SetIor; Paint, for example, yields 2.0.
    /// </summary>
    private static void GetMaterialTypePreviewValues(
        IwMaterialType materialType,
        out double reflectiveness,
        out double roughness)
    {
        reflectiveness = materialType switch
        {
            IwMaterialType.Metal => 1.0,
            IwMaterialType.Glass => 1.5,
            IwMaterialType.SolidGlass => 1.5,
            IwMaterialType.Plastic => 1.0,
            IwMaterialType.Paint => 2.0,
            IwMaterialType.CarPaint => 1.52,
            IwMaterialType.FlakedCarPaint => 1.52,
            IwMaterialType.Color => 0.0,
            _ => 1.0
        };
        roughness = materialType switch
        {
            IwMaterialType.Metal => 0.50,
            IwMaterialType.Glass => 0.20,
            IwMaterialType.SolidGlass => 0.0,
            IwMaterialType.Plastic => 0.0,
            IwMaterialType.Paint => 0.20,
            IwMaterialType.CarPaint => 0.0,
            IwMaterialType.FlakedCarPaint => 0.0,
            IwMaterialType.Color => 0.50,
            _ => 0.50
        };
    }

    /// <summary>
    /// Plastic, paint, car paint and glass previews use fixed colors. Metal, Color and other types
    /// use the material's color. Only Metal gets a fixed visual reflectivity of 0.90, overriding
    /// the IOR-derived specular.
    /// </summary>
    private static IImage CreateMaterialTypePreview(
        IwVector4d selectedColor,
        IwMaterialType materialType,
        double reflectiveness,
        double roughness)
    {
        var sphereColor = materialType switch
        {
            IwMaterialType.Plastic => new IwVector4d(0.06, 0.28, 0.86, 1.0),
            IwMaterialType.Paint => new IwVector4d(0.05, 0.62, 0.22, 1.0),
            IwMaterialType.CarPaint or IwMaterialType.FlakedCarPaint => new IwVector4d(0.68, 0.72, 0.78, 1.0),
            IwMaterialType.Glass or IwMaterialType.SolidGlass => new IwVector4d(0.78, 0.81, 0.84, 1.0),
            _ => selectedColor
        };
        var previewStyle = materialType switch
        {
            IwMaterialType.Plastic => SpherePreviewStyle.Plastic,
            IwMaterialType.Paint => SpherePreviewStyle.Paint,
            IwMaterialType.CarPaint => SpherePreviewStyle.CarPaint,
            IwMaterialType.FlakedCarPaint => SpherePreviewStyle.FlakedCarPaint,
            IwMaterialType.Glass or IwMaterialType.SolidGlass => SpherePreviewStyle.Glass,
            IwMaterialType.Metal => SpherePreviewStyle.Chrome,
            _ => SpherePreviewStyle.Standard
        };
        double? visualReflectivity = materialType == IwMaterialType.Metal ? 0.90 : null;
        return CreateSpherePreview(
            sphereColor,
            materialType,
            reflectiveness,
            roughness,
            previewStyle,
            visualReflectivity);
    }

    /// <summary>
    /// Every level uses the Chrome style. The tuple gives the tint, the roughness of the studio
    /// reflection, and a visual reflectivity that overrides the IOR-derived specular.
    /// </summary>
    private static IImage CreateReflectivenessPreview(IwMaterialReflectiveness reflectiveness)
    {
        var (tintedColor, chromeRoughness, visualReflectivity) = reflectiveness switch
        {
            IwMaterialReflectiveness.NotReflective => (new IwVector4d(0.80, 0.82, 0.85, 1.0), 0.02, 1.00),
            IwMaterialReflectiveness.Low => (new IwVector4d(0.74, 0.76, 0.79, 1.0), 0.20, 0.82),
            IwMaterialReflectiveness.MediumReflective => (new IwVector4d(0.68, 0.70, 0.73, 1.0), 0.42, 0.56),
            IwMaterialReflectiveness.HighlyReflective => (new IwVector4d(0.63, 0.65, 0.68, 1.0), 0.68, 0.28),
            _ => (new IwVector4d(0.58, 0.60, 0.63, 1.0), 0.92, 0.0)
        };
        return CreateSpherePreview(
            tintedColor,
            IwMaterialType.Metal,
            IwMaterialPresets.GetValue(reflectiveness),
            chromeRoughness,
            SpherePreviewStyle.Chrome,
            visualReflectivity);
    }

    private static IImage CreateRoughnessPreview(
        IwVector4d color,
        IwMaterialType materialType,
        double reflectiveness,
        double roughness)
    {
        return CreateSpherePreview(
            color,
            materialType,
            reflectiveness,
            roughness,
            SpherePreviewStyle.Roughness);
    }

    /// <summary>
    /// Renders a premultiplied BGRA sphere of radius 27.5 pixels centred in 64x64. Unless
    /// visualReflectivity is given, specular is reflectiveness / 5 clamped to 0..1, so an IOR of
    /// 1.5 gives 0.3.
    /// </summary>
    private static IImage CreateSpherePreview(
        IwVector4d color,
        IwMaterialType materialType,
        double reflectiveness,
        double roughness,
        SpherePreviewStyle style = SpherePreviewStyle.Standard,
        double? visualReflectivity = null)
    {
        // Four bytes per pixel start at zero, so pixels skipped outside the sphere stay fully
        // transparent.
        var pixels = new byte[64 * 64 * 4];
        var red = Math.Clamp(color.x, 0.0, 1.0);
        var green = Math.Clamp(color.y, 0.0, 1.0);
        var blue = Math.Clamp(color.z, 0.0, 1.0);
        var specular = visualReflectivity ?? Math.Clamp(reflectiveness / 5.0, 0.0, 1.0);
        var specularRoughness = Math.Clamp(roughness, 0.0, 1.0);

        const double lightX = -0.48;
        const double lightY = 0.58;
        const double lightZ = 0.66;
        // Adding the view direction (0, 0, 1) to the normalized light and normalizing again gives
        // the Blinn half vector used by highlightDot.
        Normalize(lightX, lightY, lightZ, out var normalizedLightX, out var normalizedLightY, out var normalizedLightZ);
        Normalize(
            normalizedLightX,
            normalizedLightY,
            normalizedLightZ + 1.0,
            out var halfX,
            out var halfY,
            out var halfZ);

        for (var pixelY = 0; pixelY < 64; pixelY++)
        {
            for (var pixelX = 0; pixelX < 64; pixelX++)
            {
                // Maps pixel centres to sphere coordinates with Y flipped so up is positive. Pixel
                // 59 gives (59 - 31.5) / 27.5 = 1.0, the rim.
                var sphereX = (pixelX - 31.5) / 27.5;
                var sphereY = (31.5 - pixelY) / 27.5;
                var radiusSquared = sphereX * sphereX + sphereY * sphereY;
                // 1.04 slightly exceeds the unit disk, leaving a thin ring for the antialiased
                // edge.
                if (radiusSquared > 1.04)
                    continue;

                // Alpha is 1 up to r² = 0.96 and falls to 0 at 1.04. At r² = 1.0 it is 0.04 * 12.5
                // = 0.5.
                var alpha = Math.Clamp((1.04 - radiusSquared) * 12.5, 0.0, 1.0);
                // For pixels in the edge ring, where r² exceeds 1, the Min clamps so normalZ
                // becomes 0 instead of NaN.
                var normalZ = Math.Sqrt(Math.Max(0.0, 1.0 - Math.Min(1.0, radiusSquared)));
                // On a unit sphere the point (x, y, normalZ) is also its normal, so this dot
                // product is Lambert diffuse.
                var diffuse = Math.Max(0.0, sphereX * normalizedLightX + sphereY * normalizedLightY + normalZ * normalizedLightZ);
                var highlightDot = Math.Max(0.0, sphereX * halfX + sphereY * halfY + normalZ * halfZ);
                double pixelRed;
                double pixelGreen;
                double pixelBlue;
                if (style == SpherePreviewStyle.Chrome)
                {
                    // Chrome blends a dim tinted diffuse toward the studio environment by
                    // reflection strength. The highlight exponent runs from 158 when smooth to 18
                    // when fully rough.
                    GetStudioReflection(sphereX, sphereY, specularRoughness, out var reflectionRed, out var reflectionGreen, out var reflectionBlue);
                    var chromeTint = 0.24 + diffuse * 0.55;
                    var reflectionStrength = Math.Clamp(specular, 0.0, 1.0);
                    pixelRed = Lerp(red * chromeTint, reflectionRed, reflectionStrength);
                    pixelGreen = Lerp(green * chromeTint, reflectionGreen, reflectionStrength);
                    pixelBlue = Lerp(blue * chromeTint, reflectionBlue, reflectionStrength);
                    var reflectedHighlight = Math.Pow(highlightDot, 18.0 + 140.0 * (1.0 - specularRoughness))
                        * (0.18 + reflectionStrength * 0.42) * (1.0 - specularRoughness * 0.6);
                    pixelRed += reflectedHighlight;
                    pixelGreen += reflectedHighlight;
                    pixelBlue += reflectedHighlight;
                }
                else if (style == SpherePreviewStyle.Roughness)
                {
                    GetRoughnessPreviewColor(sphereX, sphereY, normalZ, diffuse, red, green, blue, specularRoughness, out pixelRed, out pixelGreen, out pixelBlue);
                }
                else
                {
                    // The exponent falls quadratically from 180 to 4. Roughness 0.5 gives 4 + 176
                    // * 0.25 = 48.
                    var exponent = 4.0 + 176.0 * (1.0 - specularRoughness) * (1.0 - specularRoughness);
                    var highlight = Math.Pow(highlightDot, exponent) * specular * (1.0 - 0.55 * specularRoughness);
                    // The rim term grows toward the silhouette, where normalZ approaches 0.
                    var rim = Math.Pow(1.0 - normalZ, 2.0) * (0.04 + specular * 0.18);
                    var diffuseWeight = 0.16 + diffuse * 0.74;
                    double studioReflection = 0;
                    switch (style)
                    {
                        case SpherePreviewStyle.Plastic:
                            diffuseWeight = 0.18 + diffuse * 0.70;
                            highlight *= 1.4;
                            break;
                        case SpherePreviewStyle.Paint:
                            diffuseWeight = 0.18 + diffuse * 0.72;
                            // Paint replaces the specular highlight with a fixed soft Gaussian
                            // glow at upper left, so its look ignores roughness.
                            highlight = Math.Exp(-((sphereX + 0.33) * (sphereX + 0.33) / 0.11 + (sphereY - 0.34) * (sphereY - 0.34) / 0.16)) * 0.48;
                            break;
                        case SpherePreviewStyle.CarPaint:
                        case SpherePreviewStyle.FlakedCarPaint:
                            diffuseWeight = 0.17 + diffuse * 0.58;
                            // Two narrow vertical Gaussian bars, left and right, imitate studio
                            // strip-light reflections.
                            var topLeftBar = Math.Exp(-((sphereX + 0.72) * (sphereX + 0.72) / 0.025 + sphereY * sphereY / 0.72));
                            var lowerRightBar = Math.Exp(-((sphereX - 0.72) * (sphereX - 0.72) / 0.035 + (sphereY + 0.04) * (sphereY + 0.04) / 0.8));
                            studioReflection = topLeftBar * 0.78 + lowerRightBar * 0.62;
                            if (style == SpherePreviewStyle.FlakedCarPaint)
                            {
                                // Flakes appear where the noise exceeds 0.78 and reach full
                                // strength at 0.94. The normalZ factor dims them toward the rim.
                                var flake = Math.Clamp((ValueNoise(sphereX, sphereY, 38.0) - 0.78) / 0.16, 0.0, 1.0)
                                    * (0.35 + normalZ * 0.65);
                                studioReflection += flake * 0.72;
                            }
                            highlight *= 0.65;
                            rim *= 0.45;
                            break;
                        default:
                            // Standard and Glass reach this case. The glass check also triggers
                            // for glass material types whatever style they are drawn with.
                            if (style == SpherePreviewStyle.Glass
                                || materialType == IwMaterialType.Glass
                                || materialType == IwMaterialType.SolidGlass)
                            {
                                diffuseWeight = 0.28 + diffuse * 0.22 + normalZ * 0.28;
                                rim += Math.Pow(1.0 - normalZ, 1.45) * 0.42;
                                highlight *= 1.55;
                            }
                            else if (materialType == IwMaterialType.Metal)
                            {
                                diffuseWeight = 0.08 + diffuse * 0.48;
                                highlight *= 1.25;
                            }
                            else if (materialType == IwMaterialType.Color)
                            {
                                diffuseWeight = 0.92 + diffuse * 0.16;
                                highlight = 0.05;
                                rim += 0.08;
                            }
                            else if (materialType == IwMaterialType.Color)
                            {
                                diffuseWeight = 0.82 + normalZ * 0.12;
                                highlight = 0.0;
                                rim = 0.0;
                            }
                            break;
                    }
                    // The terms add freely and may exceed 1; the clamp below limits each channel.
                    pixelRed = red * diffuseWeight + highlight + rim + studioReflection;
                    pixelGreen = green * diffuseWeight + highlight + rim + studioReflection;
                    pixelBlue = blue * diffuseWeight + highlight + rim + studioReflection;
                    if (style == SpherePreviewStyle.Plastic)
                    {
                        // Plastic overlays two small crisp white circles as a glossy reflection,
                        // taking the brighter where they overlap.
                        var softGloss = Math.Max(
                            SoftCircle(sphereX, sphereY, -0.34, 0.38, 0.062),
                            SoftCircle(sphereX, sphereY, -0.18, 0.25, 0.046));
                        pixelRed = Lerp(pixelRed, 1.0, softGloss);
                        pixelGreen = Lerp(pixelGreen, 1.0, softGloss);
                        pixelBlue = Lerp(pixelBlue, 1.0, softGloss);
                    }
                }
                pixelRed = Math.Clamp(pixelRed, 0.0, 1.0);
                pixelGreen = Math.Clamp(pixelGreen, 0.0, 1.0);
                pixelBlue = Math.Clamp(pixelBlue, 0.0, 1.0);
                var offset = (pixelY * 64 + pixelX) * 4;
                // Bytes are written blue, green, red, alpha, with colour multiplied by alpha as
                // the premultiplied Pbgra32 format expects.
                pixels[offset + 0] = (byte)Math.Round(pixelBlue * alpha * 255.0);
                pixels[offset + 1] = (byte)Math.Round(pixelGreen * alpha * 255.0);
                pixels[offset + 2] = (byte)Math.Round(pixelRed * alpha * 255.0);
                pixels[offset + 3] = (byte)Math.Round(alpha * 255.0);
            }
        }

        // 96 DPI with a stride of 64 * 4 bytes per row, matching the buffer layout.
        var source = BitmapSource.Create(
            64,
            64,
            96,
            96,
            PixelFormat.Pbgra32,
            null,
            pixels,
            64 * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Picks one of five looks by roughness: below 0.10, 0.35, 0.63, 0.90, and above. The two
    /// roughest bands ignore the base colour and draw a fixed blue with noise speckles.
    /// </summary>
    private static void GetRoughnessPreviewColor(
        double sphereX,
        double sphereY,
        double normalZ,
        double diffuse,
        double baseRed,
        double baseGreen,
        double baseBlue,
        double roughness,
        out double red,
        out double green,
        out double blue)
    {
        // The smoothest band shows two tiny tight clearcoat spots over dimmed diffuse.
        if (roughness < 0.10)
        {
            var lighting = 0.17 + diffuse * 0.67;
            red = baseRed * lighting;
            green = baseGreen * lighting;
            blue = baseBlue * lighting;

            var clearcoatPrimary = GaussianSpot(sphereX, sphereY, -0.35, 0.38, 0.0026, 0.0032);
            var clearcoatSecondary = GaussianSpot(sphereX, sphereY, -0.20, 0.26, 0.0011, 0.0014);
            var clearcoat = Math.Max(clearcoatPrimary, clearcoatSecondary);
            red = Lerp(red, 1.0, clearcoat);
            green = Lerp(green, 1.0, clearcoat);
            blue = Lerp(blue, 1.0, clearcoat);
            return;
        }
        if (roughness < 0.35)
        {
            var lighting = 0.20 + diffuse * 0.66;
            red = baseRed * lighting;
            green = baseGreen * lighting;
            blue = baseBlue * lighting;

            // Wider glints than the clearcoat band, with the smaller one at reduced strength.
            var glint = GaussianSpot(sphereX, sphereY, -0.33, 0.35, 0.046, 0.066) * 0.92;
            var secondaryGlint = GaussianSpot(sphereX, sphereY, -0.02, 0.18, 0.007, 0.010) * 0.72;
            var visibleGlint = Math.Max(glint, secondaryGlint);
            red = Lerp(red, 1.0, visibleGlint);
            green = Lerp(green, 1.0, visibleGlint);
            blue = Lerp(blue, 1.0, visibleGlint);
            return;
        }
        if (roughness < 0.63)
        {
            var lighting = 0.20 + diffuse * 0.66;
            red = baseRed * lighting;
            green = baseGreen * lighting;
            blue = baseBlue * lighting;

            // A single broad glint stands for a soft, blurred highlight.
            var softenedGlint = GaussianSpot(sphereX, sphereY, -0.18, 0.23, 0.23, 0.31) * 0.96;
            red = Lerp(red, 1.0, softenedGlint);
            green = Lerp(green, 1.0, softenedGlint);
            blue = Lerp(blue, 1.0, softenedGlint);
            return;
        }
        if (roughness < 0.90)
        {
            var lighting = 0.17 + diffuse * 0.65;
            red = 0.06 * lighting;
            green = 0.28 * lighting;
            blue = 0.86 * lighting;

            // Only noise above 0.83 shows, reaching white at 0.94, which gives sparse bright
            // speckles.
            var broadenedBands = Math.Clamp((ValueNoise(sphereX, sphereY, 34.0) - 0.83) / 0.11, 0.0, 1.0);
            red = Lerp(red, 1.0, broadenedBands);
            green = Lerp(green, 1.0, broadenedBands);
            blue = Lerp(blue, 1.0, broadenedBands);
            return;
        }
        {
            var lighting = 0.17 + diffuse * 0.65;
            red = 0.06 * lighting;
            green = 0.28 * lighting;
            blue = 0.86 * lighting;

            // A coarser scale and a lower threshold of 0.70 over a 0.16 ramp give more, softer
            // speckles than the band above.
            var subtleBands = Math.Clamp((ValueNoise(sphereX, sphereY, 21.0) - 0.70) / 0.16, 0.0, 1.0);
            red = Lerp(red, 1.0, subtleBands);
            green = Lerp(green, 1.0, subtleBands);
            blue = Lerp(blue, 1.0, subtleBands);
        }
    }

    /// <summary>
    /// An unnormalized Gaussian peaking at 1 at the centre. Each variance divides the squared
    /// offset directly, so smaller values give tighter spots.
    /// </summary>
    private static double GaussianSpot(
        double x,
        double y,
        double centerX,
        double centerY,
        double horizontalVariance,
        double verticalVariance)
    {
        return Math.Exp(-((x - centerX) * (x - centerX) / horizontalVariance + (y - centerY) * (y - centerY) / verticalVariance));
    }

    private static double ValueNoise(double x, double y, double scale)
    {
        // Small deterministic value noise gives clustered flake gleam without animation or randomness.
        var sample_x = (x + 1.37) * scale;
        // The scale sets the cell density: 38 gives finer flakes than 21.
        var sample_y = (y + 1.91) * scale;
        var cell_x = (int)Math.Floor(sample_x);
        var cell_y = (int)Math.Floor(sample_y);
        var fraction_x = sample_x - cell_x;
        var fraction_y = sample_y - cell_y;
        // Smoothstep, 3f² - 2f³, hides the cell boundaries of the interpolation.
        fraction_x = fraction_x * fraction_x * (3.0 - 2.0 * fraction_x);
        fraction_y = fraction_y * fraction_y * (3.0 - 2.0 * fraction_y);

        // Bilinear blend of the hash values at the four cell corners.
        var top = Lerp(HashNoise(cell_x, cell_y), HashNoise(cell_x + 1, cell_y), fraction_x);
        var bottom = Lerp(HashNoise(cell_x, cell_y + 1), HashNoise(cell_x + 1, cell_y + 1), fraction_x);
        return Lerp(top, bottom, fraction_y);
    }

    /// <summary>
    /// Maps an integer cell to a repeatable value in 0..1. unchecked lets the multiplications wrap,
    /// and &gt;&gt;&gt; shifts without sign extension. The low 16 bits are divided by 65535.
    /// </summary>
    private static double HashNoise(int x, int y)
    {
        unchecked
        {
            var hash = x * 374761393 + y * 668265263;
            return (((hash ^ (hash >>> 13)) * 1274126177) & 0xffff) / 65535.0;
        }
    }

    private static void GetStudioReflection(
        double sphereX,
        double sphereY,
        double roughness,
        out double red,
        out double green,
        out double blue)
    {
        // The surface normal's screen coordinates correspond to X and Y.
        // This builds bright studio bands and cooler side reflections.
        var horizontalSpread = 0.018 + roughness * 0.22;
        // Both spreads widen with roughness, so the light bands blur and flatten on rougher
        // chrome.
        var verticalSpread = 0.12 + roughness * 0.42;
        var upperLightBand = Math.Exp(
            -((sphereX + 0.56) * (sphereX + 0.56) / horizontalSpread
            + (sphereY - 0.14) * (sphereY - 0.14) / verticalSpread));
        var reflectedLightBand = Math.Exp(
            -((sphereX - 0.62) * (sphereX - 0.62) / (horizontalSpread * 1.35)
            + (sphereY + 0.02) * (sphereY + 0.02) / (verticalSpread * 1.15)));
        var equatorBias = Math.Exp(-((sphereY + 0.10) * (sphereY + 0.10) / (0.010 + roughness * 0.11)));
        var lowerBounce = Math.Exp(-((sphereY - 0.70) * (sphereY - 0.70) / (0.055 + roughness * 0.24)));
        // Brightens the lower half. It is 0 above y = -0.08 and capped at 0.38.
        var groundBounce = Math.Clamp((-sphereY - 0.08) * 0.75, 0.0, 0.38);

        var luminance = 0.28 + (sphereY + 1.0) * 0.11
            + upperLightBand * 0.72 + reflectedLightBand * 0.52 + lowerBounce * 0.30 + groundBounce
            - equatorBias * 0.31;
        var clarity = 1.0 - roughness * 0.7;
        // Pulls luminance toward 0.52. At roughness 1 only 30% of the contrast remains.
        luminance = 0.52 + (luminance - 0.52) * clarity;
        luminance = Math.Clamp(luminance, 0.06, 1.0);

        // The channel weights give the reflection a slightly cool tint.
        red = luminance * 0.96;
        green = luminance * 0.98;
        blue = Math.Min(1.0, luminance * 1.04 + 0.015);
    }

    private static double SoftCircle(
        double x,
        double y,
        double centerX,
        double centerY,
        double radius)
    {
        // Returns 1 inside the radius and falls linearly to 0 over the next 0.028 units.
        var distance = Math.Sqrt((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY));
        return Math.Clamp((radius + 0.028 - distance) / 0.028, 0.0, 1.0);
    }

    private static double Lerp(double from, double to, double amount)
    {
        // Clamping the amount means the result always lies between from and to.
        amount = Math.Clamp(amount, 0.0, 1.0);
        return from + (to - from) * amount;
    }

    private static void Normalize(double x, double y, double z, out double normalizedX, out double normalizedY, out double normalizedZ)
    {
        // Callers here pass fixed nonzero vectors, so length is never zero.
        var length = Math.Sqrt(x * x + y * y + z * z);
        normalizedX = x / length;
        normalizedY = y / length;
        normalizedZ = z / length;
    }

    private void BaseColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Mixed colours start the picker at white.
        var initial = selectedBaseColor ?? new IwVector3d(1, 1, 1);
        // Places the picker 30 units right of and below this window's top-left corner.
        using var dialog = new ColorDialogExtension(
            (int)Left + 30,
            (int)Top + 30,
            "Material Color")
        {
            AllowFullOpen = true,
            AnyColor = true,
            SolidColorOnly = false,
            Color = ExtensionMethodsTopLevel.ToSystemDrawing(IwColor.FromIwVector3dNormalized(initial)),
            FullOpen = true,
            CustomColors = new int[256]
        };

        // Cancelling leaves the colour state and applyBaseColor untouched.
        if (dialog.ShowDialog(this) != Teltazo.AvaloniaUI.DialogResult.OK)
            return;

        // The only place that enables writing the base colour.
        selectedBaseColor = ExtensionMethodsTopLevel.ToIwColor(dialog.Color).ToVector3d();
        applyBaseColor = true;
        UpdateBaseColorButton();
    }

    private void UpdateBaseColorButton()
    {
        // Returns without changes if either named control is unavailable.
        if (baseColorSwatch is null || baseColorText is null)
            return;
        if (!selectedBaseColor.HasValue)
        {
            baseColorSwatch.Background = Brushes.Transparent;
            baseColorText.Text = "Mixed...";
            return;
        }

        var color = ExtensionMethodsTopLevel.ToSystemDrawing(IwColor.FromIwVector3dNormalized(selectedBaseColor.Value));
        // The hex text shows the same 8-bit RGB values as the swatch.
        baseColorSwatch.Background = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
        baseColorText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private void MaterialTypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the constructor preselects, or while the dependent lists are not yet
        // available.
        if (initializingOptionSelections || reflectivenessListBox is null || roughnessListBox is null)
            return;

        UpdateMaterialTypeDependentSelections(selectDefaults: true);
    }

    /// <summary>
    /// Changing iorNumberBox.Value raises its handler, which updatingIor makes return. A null value
    /// never sets applyIor and shows "Mixed / unchanged".
    /// </summary>
    private void SetIor(double? value, bool apply)
    {
        updatingIor = true;
        try
        {
            iorNumberBox.Value = value;
            applyIor = apply && value.HasValue;
            iorStateText.Text = value.HasValue ? string.Empty : "Mixed / unchanged";
        }
        finally
        {
            updatingIor = false;
        }
    }

    private void IorNumberBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        if (updatingIor || initializingOptionSelections || iorStateText is null)
            return;

        // An empty or non-finite entry becomes null. Other values are clamped to 1..100, so 0.5
        // becomes 1.0.
        double? value = e.NewValue is { } iorValue && double.IsFinite(iorValue)
            ? Math.Clamp(iorValue, 1.0, 100.0)
            : null;
        // Re-setting the box stores the clamped value and marks it to be applied.
        SetIor(value, apply: true);

        updatingIor = true;
        try
        {
            // Selects a reflectiveness preset only on an exact value match, otherwise clears the
            // list. The flag stops ReflectivenessListBox_SelectionChanged from writing the IOR
            // back.
            reflectivenessListBox.SelectedItem = reflectivenessListBox.IsEnabled && value.HasValue
                ? reflectivenessListBox.Items
                    .OfType<PresetOption<IwMaterialReflectiveness>>()
                    .FirstOrDefault(option => IwMaterialPresets.GetValue(option.Value) == value.Value)
                : null;
        }
        finally
        {
            updatingIor = false;
        }
    }

    private void ReflectivenessListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A locked list, or a selection made by the IOR handler, must not overwrite the IOR.
        if (initializingOptionSelections || updatingIor || !reflectivenessListBox.IsEnabled)
            return;

        if (reflectivenessListBox.SelectedItem is PresetOption<IwMaterialReflectiveness> option)
            SetIor(IwMaterialPresets.GetValue(option.Value), apply: true);
    }

    /// <summary>
    /// With no type selected, as for mixed types, every control is enabled. Otherwise enablement,
    /// tooltips and optionally default values follow the chosen type.
    /// </summary>
    private void UpdateMaterialTypeDependentSelections(bool selectDefaults)
    {
        if (materialTypeListBox.SelectedItem is not PresetOption<IwMaterialType> option)
        {
            reflectivenessListBox.IsEnabled = true;
            roughnessListBox.IsEnabled = true;
            iorNumberBox.IsEnabled = materialDefinitions.Count > 0;
            return;
        }

        // The Color type uses none of reflectiveness, roughness or IOR.
        var applicable = option.Value != IwMaterialType.Color && option.Value != IwMaterialType.Color;
        var glassMaterialType = option.Value == IwMaterialType.Glass || option.Value == IwMaterialType.SolidGlass;
        var floorReflectivenessMaterialType = option.Value == IwMaterialType.CarPaint || option.Value == IwMaterialType.FlakedCarPaint;
        var floorReflectivenessLocked = glassMaterialType || floorReflectivenessMaterialType;
        reflectivenessListBox.IsEnabled = applicable && !floorReflectivenessLocked;
        roughnessListBox.IsEnabled = applicable;
        iorNumberBox.IsEnabled = applicable && materialDefinitions.Count > 0;
        // Glass and car paints lock the reflectiveness list while the IOR box stays editable, and
        // the tooltip points the user there.
        if (floorReflectivenessLocked)
        {
            reflectivenessListBox.SelectedIndex = -1;
            ToolTip.SetTip(
                reflectivenessListBox,
                floorReflectivenessMaterialType
                    ? "Car-paint clearcoat starts at physical IOR 1.52. Adjust the IOR field above; Cycles and LuxCore use it directly."
                    : "Glass starts at IOR 1.5. Adjust the IOR field above.");
        }

        if (!applicable)
        {
            reflectivenessListBox.SelectedIndex = -1;
            roughnessListBox.SelectedIndex = -1;
            ToolTip.SetTip(reflectivenessListBox, "Reflectiveness is not used by this material type.");
            ToolTip.SetTip(roughnessListBox, "Roughness is not used by this material type.");
            return;
        }

        // The constructor stops here, keeping the selections inferred from the materials.
        if (!selectDefaults)
            return;

        if (!floorReflectivenessLocked)
            ToolTip.SetTip(reflectivenessListBox, null);
        ToolTip.SetTip(roughnessListBox, null);
        // Picking a type resets the IOR and roughness to that type's representative values. Paint,
        // for example, sets IOR 2.0 and the roughness preset closest to 0.20.
        GetMaterialTypePreviewValues(option.Value, out var reflectiveness, out var roughness);
        SetIor(reflectiveness, apply: true);
        if (!floorReflectivenessLocked)
            SelectOption(reflectivenessListBox, IwMaterialPresets.GetClosestReflectiveness(reflectiveness));
        SelectOption(roughnessListBox, IwMaterialPresets.GetClosestRoughness(roughness));
        // Forces roughness to be written even if the chosen preset is the one shown at startup.
        applyRoughness = true;
    }

    /// <summary>
    /// If no item has the value, SelectedItem becomes null and the list shows no selection.
    /// </summary>
    private static void SelectOption<T>(ListBox listBox, T value)
    {
        listBox.SelectedItem = listBox.Items
            .OfType<PresetOption<T>>()
            .FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.Value, value));
    }

    /// <summary>
    /// Empty input clears the selection without a tooltip. Differing values clear it and explain
    /// why. Agreeing values select the shared option and leave any tooltip in place.
    /// </summary>
    private static void SelectCommonOption<T>(ListBox listBox, IEnumerable<T> values)
    {
        var valueList = values.ToList();
        if (valueList.Count == 0 || valueList.Skip(1).Any(value => !EqualityComparer<T>.Default.Equals(valueList[0], value)))
        {
            listBox.SelectedIndex = -1;
            ToolTip.SetTip(listBox, valueList.Count > 0 ? "The selected materials have different values. Choose an option to change all of them." : null);
            return;
        }
        SelectOption(listBox, valueList[0]);
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyMaterialChanges();
        Global.RepaintAllViews();
        DialogResult = true;
    }

    private void ApplyMaterialChanges()
    {
        // Groups all edits under one journal entry. Complete runs only after every definition is
        // written, and mutation may be null.
        using var mutation = DiagnosticMaterialJournal.Begin(materialDefinitions, "Material quick settings");
        var selectedType = materialTypeListBox.SelectedItem as PresetOption<IwMaterialType>;
        var selectedRoughness = roughnessListBox.SelectedItem as PresetOption<IwMaterialRoughness>;
        foreach (var definition in materialDefinitions)
        {
            // Notifications are deferred during each definition's edits, and NotifyChanged at the
            // end signals the change once.
            using var _ = definition.DeferChangeNotifications();
            if (applyBaseColor && selectedBaseColor.HasValue)
            {
                var displayColor = selectedBaseColor.Value;
                // DiffuseColor stores the display (sRGB) colour directly, while BaseColorFactor
                // gets the linearized copy.
                definition.DiffuseColor = displayColor;
                if (definition.BaseColorFactor is { } baseColor)
                {
                    // glTF baseColorFactor is scene-linear, so the picked sRGB color is linearized
                    // while the existing alpha is kept.
                    var linearBaseColor = SrgbToLinear(displayColor);
                    definition.BaseColorFactor = new IwVector4d(
                        linearBaseColor.x,
                        linearBaseColor.y,
                        linearBaseColor.z,
                        baseColor.w);
                }
            }
            // The preset applies only when the type actually changes. It runs before the IOR and
            // roughness writes, so the user's explicit values override the preset's.
            if (selectedType is not null && definition.MaterialType != selectedType.Value)
                IwMaterialPresets.Apply(
                    definition,
                    selectedType.Value,
                    IwMaterialPresets.GetDefaultFinish(selectedType.Value));
            // Because the IOR box is disabled for the Color type, no IOR is written for it.
            if (applyIor && iorNumberBox.IsEnabled && iorNumberBox.Value.HasValue)
                definition.IndexOfRefraction = iorNumberBox.Value.Value;
            // No selection means mixed or not chosen, and roughness stays as it is. The preset
            // shown at startup is written only after a type pick or a different choice.
            if (selectedRoughness is not null
                && (applyRoughness || !ReferenceEquals(selectedRoughness, initialRoughnessSelection)))
                definition.RoughnessFactor = IwMaterialPresets.GetValue(selectedRoughness.Value);
            definition.NotifyChanged();
        }
        mutation?.Complete();
    }

    /// <summary>
    /// Returns the colour in display sRGB space. BaseColorFactor is stored linear and is converted;
    /// otherwise the diffuse colour or white is used.
    /// </summary>
    private static IwVector3d ResolveDisplayBaseColor(IwMaterialDefinition definition)
    {
        if (definition.BaseColorFactor is { } baseColor)
            return LinearToSrgb(new IwVector3d(baseColor.x, baseColor.y, baseColor.z));
        return definition.DiffuseColor ?? new IwVector3d(1, 1, 1);
    }

    private static IwVector3d SrgbToLinear(IwVector3d color)
    {
        // glTF visual base color is linear.
        return new IwVector3d(
            SrgbToLinear(color.x),
            SrgbToLinear(color.y),
            SrgbToLinear(color.z));
    }

    private static IwVector3d LinearToSrgb(IwVector3d color)
    {
        return new IwVector3d(
            LinearToSrgb(color.x),
            LinearToSrgb(color.y),
            LinearToSrgb(color.z));
    }

    /// <summary>
    /// sRGB decoding with a linear toe below 0.04045. For example, 0.5 gives ((0.5 + 0.055) /
    /// 1.055)^2.4 ≈ 0.214.
    /// </summary>
    private static double SrgbToLinear(double value)
    {
        value = Math.Clamp(value, 0.0, 1.0);
        return value <= 0.04045
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// The inverse of the function above: 0.214 maps back to about 0.5. Clamping keeps out-of-range
    /// input inside 0..1.
    /// </summary>
    private static double LinearToSrgb(double value)
    {
        value = Math.Clamp(value, 0.0, 1.0);
        return value <= 0.0031308
            ? value * 12.92
            : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;
    }
}
