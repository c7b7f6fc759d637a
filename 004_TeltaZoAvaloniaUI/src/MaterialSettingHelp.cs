/*
 * Supplies the help text for each material setting and texture slot, and turns it into hover
 * tooltips and screen-reader help. A static dictionary, filled once by BuildTopics, holds one
 * Topic per setting key. GetTopic and AllTopics read that dictionary, and TextureTopicKey maps a
 * texture slot to the key of the setting that scales that map. Attach looks the topic up at once,
 * sets a tooltip whose body CreateContent builds the first time it loads, and writes a plain-text
 * help string for automation. CreateContent lays out title, explanation, illustration, notes,
 * optional map details and the source reference in a fixed order.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia;
using Avalonia.Automation;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Holds no state apart from the read-only topic table. Every lookup uses exact, case-sensitive
/// keys.
/// </summary>
public static class MaterialSettingHelp
{
    /// <summary>
    /// Default source in Add, so topics that pass no source argument use it. CreateContent shows it
    /// under the glTF reference label because it is neither Legacy nor the
    /// displacement-documentation address.
    /// </summary>
    private const string Core = "https://registry.khronos.org/glTF/specs/2.0/glTF-2.0.html#materials";
    /// <summary>
    /// CreateContent compares a topic's source with this value to choose the Wavefront MTL
    /// reference label. Only topics whose source equals it get that label.
    /// </summary>
    private const string Legacy = "https://www.paulbourke.net/dataformats/mtl/";
    /// <summary>
    /// General PBR source used by the presets, the metal-ageing topics and several core factors. It
    /// lacks the KHR_materials_ marker, so these topics get no extension note in CreateContent.
    /// </summary>
    private const string Pbr = "https://www.khronos.org/gltf/pbr";
    /// <summary>
    /// Builds the per-extension source for a KHR_materials name; for example,
    /// Extension("clearcoat") yields text containing KHR_materials_clearcoat. CreateContent detects
    /// that substring, so every topic sourced through this helper gets the extension note.
    /// </summary>
    private static string Extension(string name) =>
        $"https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_{name}/README.md";
    /// <summary>
    /// Built once when the class is first used. A duplicate key in BuildTopics makes Dictionary.Add
    /// throw during static initialization, and any later access to the class then fails with
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, Topic> Topics = BuildTopics();
    /// <summary>
    /// Exposes the stored topics without building new ones, so callers get the same Topic instances
    /// that GetTopic returns.
    /// </summary>
    public static IEnumerable<Topic> AllTopics => Topics.Values;
    /// <summary>
    /// Uses the indexer, so an unknown or differently cased key throws KeyNotFoundException instead
    /// of returning null. Because Attach calls this first, a bad key fails when the label is wired,
    /// not when the tooltip opens.
    /// </summary>
    public static Topic GetTopic(string key) => Topics[key];
    /// <summary>
    /// Registers every help topic in one pass. Each call supplies key, title, explanation, notes,
    /// illustration name, '|'-separated examples and, optionally, a source.
    /// </summary>
    private static Dictionary<string, Topic> BuildTopics()
    {
        // The ordinal comparer makes keys case-sensitive and culture-independent. Keys must match
        // the exact strings that TextureTopicKey and the callers of Attach pass in.
        var result = new Dictionary<string, Topic>(StringComparer.Ordinal);
        // Splits the examples on '|', so "0 — off|0.5|1 — full film" becomes three entries, with
        // "0.5" kept as a bare value; a string without '|' yields one entry. Source defaults to
        // Core when omitted.
        void Add(string key, string title, string explanation, string notes, string visual, string examples, string source = Core) =>
            result.Add(key, new(key, title, explanation, notes, visual, examples.Split('|'), source));

        // The preset topics describe application recipes rather than one stored factor. Material
        // Type uses "Preset" as its illustration name.
        Add("MaterialType", "Material Type — starting preset", "Chooses a starting recipe. Thin Glass is for sheets/windows. Solid Glass is for closed objects such as lenses, bottles and glass blocks; it enables volume thickness and polished refraction. Adjust IOR, Roughness, Transmission and Volume settings afterward.", "Application preset, not an extra shader layer. It can replace your manually edited values; use Undo to restore them.", "Preset",
            "Plastic|Metal|Glass", Pbr);
        // Finish applies to Paint, Car Paint and Flaked Car Paint according to its note. It shares
        // the "Roughness" illustration name with the Roughness topic.
        Add("MaterialFinish", "Finish — surface sheen preset", "Adjusts the surface recipe from matte to glossy for material types that support a finish.", "Available for Paint, Car Paint, and Flaked Car Paint. This applies a preset, rather than adding another effect. Fine-tune Roughness and Clearcoat afterward.", "Roughness",
            "Glossy|Semi Gloss|Flat", Pbr);
        // Entries that omit the source fall back to Core: this one, Opacity, Roughness, Alpha
        // Mode, Alpha Cutoff and Double Sided.
        Add("BaseColorFactor", "Base Color", "Sets the surface's main color. On metals it also colors the reflections.", "Multiplies the optional Base Color texture. Imported diffuse color is used when no PBR factor is set. Lighting and the render's view transform still change its appearance.", "Color",
            "Blue|Red|White");
        // Its source lacks the KHR_materials_ marker, so no extension note is shown. The examples
        // pair each value with its effect: 0 grayscale, 1 unchanged, 1.7 stronger.
        Add("DiffuseSaturation", "Base Color — Diffuse Saturation", "Changes the colorfulness of the diffuse portion of the material without changing the authored base color or its texture.", "0 produces a neutral gray diffuse response, 1 leaves saturation unchanged, and values above 1 strengthen color. KeyShot stores this control around a zero-neutral origin; Power Surfacing presents the more portable one-neutral form.", "DiffuseSaturation",
            "0 — grayscale|1 — unchanged|1.7 — stronger", "https://manuals.keyshot.com/kss2026/en-us/manual/generic.html");
        // Target topic of the Opacity texture slot. Its examples 0, 0.5 and 1 cover the stated 0–1
        // range.
        Add("Opacity", "Opacity", "Controls coverage: 0 disappears; 1 is fully covered.", "Range 0–1. Multiplies texture alpha. Use Blend for fading, Mask for cutouts, and Transmission for refractive glass. Export can automatically select Blend for transparent materials.", "Opacity",
            "0 — invisible|0.5 — partial|1 — opaque");
        // Worked number for the stated Phong fallback: Ns 98 gives sqrt(2 / 100) ≈ 0.14, and Ns 0
        // gives sqrt(1) = 1, the roughest value.
        Add("RoughnessFactor", "Roughness", "Spreads reflections from crisp to broad as the value increases.", "Range 0–1; multiplies the optional Roughness map. When no factor or map is set, imported Phong shininess supplies sqrt(2 / (Ns + 2)). Clear restores the imported value or default.", "Roughness",
            "0.05 — smooth|0.4 — satin|1 — rough");
        // The three ageing topics share the "Color" illustration name with Base Color and legacy
        // Diffuse. Each states its amount as a 0–100% blend, not as a physical quantity.
        Add("CopperOxidation", "Copper Age / Oxidation", "Blends clean copper through brown tarnish toward a green patina while increasing roughness and reducing metallic reflection.", "Artistic amount from 0 to 100%, not elapsed years. This adjusts the whole surface uniformly; it does not create mottled or localized corrosion. Available on an Aged Copper scene copy. Undo restores all affected settings.", "Color",
            "0% - clean copper|50% - brown tarnish|100% - green patina", Pbr);
        Add("BrassPatina", "Brass Age / Patina", "Darkens bright brass through warm brown toward the muted patina of antique hardware, with softer reflections and a rougher surface.", "Artistic amount from 0 to 100%, not elapsed years. This adjusts the whole surface uniformly; it does not generate wear patterns. Available on an Aged Brass scene copy. Undo restores all affected settings.", "Color",
            "0% - bright brass|50% - time-worn brass|100% - dark antique brass", Pbr);
        Add("SteelRust", "Steel Rust Amount", "Blends bare steel toward a rough brown rust surface while reducing metallic reflection.", "Artistic amount from 0 to 100%. Adjusts the whole surface uniformly, without generating rust patches or pitting. Available on a Rusted Steel scene copy. Undo restores all affected settings.", "Color",
            "0% - bare steel|50% - partially rusted|100% - rust surface", Pbr);
        // Target topic for the Metalness slot. The legacy Illumination Model entry describes illum
        // 3 as the fallback used when this factor is unset.
        Add("MetallicFactor", "Metallic", "Blends between a nonmetal surface and a metal whose reflections inherit Base Color.", "Range 0–1. Usually use 0 for paint/plastic and 1 for bare metal. Intermediate values help mixed or weathered surfaces; multiplies the Metalness map.", "Metallic",
            "0 — nonmetal|0.5 — mixed|1 — metal", Pbr);
        // Target topic of the NormalMap slot. Its "Normal" illustration name is reused by
        // Clearcoat Normal Strength and Bump.
        Add("NormalScale", "Normal Strength", "Amplifies the apparent slopes in a tangent-space normal map, changing how light catches small surface details.", "Requires a Normal map. 0 removes its effect, 1 uses the authored strength; values above 1 exaggerate it. The outline and geometry do not change.", "Normal",
            "0 — smooth|1 — mapped|2 — stronger", Pbr);
        Add("AmbientOcclusionStrength", "Ambient Occlusion Strength", "Controls how strongly the AO texture darkens sheltered areas such as creases and contacts.", "Range 0–1; requires an Ambient Occlusion map. This is not the renderer's global AO, shadow strength, or AO distance setting.", "AO",
            "0 — ignored|0.5 — subtle|1 — full map", Pbr);
        // Emission Color and Emission Strength both take the emissive_strength extension source,
        // so both show the extension note.
        Add("EmissiveFactor", "Emission Color", "Chooses the color of light emitted by the surface, independently of incoming illumination.", "Multiplies the optional Emission texture and Emission Strength. Imported emission supplies the color when no PBR factor is set. Black emits nothing; renderer support varies.", "EmissionColor",
            "Black — off|Orange|Blue", Extension("emissive_strength"));
        // Unlike the 0–1 factors, this topic has no upper bound, and its examples reach 5.
        Add("EmissiveStrength", "Emission Strength", "Multiplies the emission color and map. Increase it for brighter luminous surfaces.", "Minimum 0, no fixed upper limit; 1 leaves emission unchanged. A black emission color stays black. High values may look white after tone mapping; glow is not automatic.", "Emission",
            "0 — off|1 — luminous|5 — brighter", Extension("emissive_strength"));
        // Alpha Mode and Alpha Cutoff go together: the cutoff help only applies in Mask mode.
        Add("AlphaMode", "Alpha Mode", "Opaque ignores alpha; Mask cuts away pixels below Alpha Cutoff; Blend allows partial coverage.", "Mask suits leaves or perforations. Blend suits faded surfaces, not physical glass. This exporter promotes Opaque to Blend when it detects transparency.", "AlphaMode",
            "Opaque|Mask|Blend");
        Add("AlphaCutoff", "Alpha Cutoff", "In Mask mode, pixels with alpha below this threshold disappear.", "Range 0–1. Increasing it removes more of the same alpha map. It has no effect in Blend mode.", "Cutoff",
            "0.2 — more kept|0.5|0.8 — less kept");
        // Double Sided gives two examples, Off and On, so its Examples array has two entries
        // rather than three.
        Add("DoubleSided", "Double Sided", "Allows a thin surface to be seen from its back as well as its front.", "Useful for leaves and sheets. Does not add thickness or close holes. Transmissive volumes need appropriate closed geometry and renderer support.", "Sides",
            "Off — back hidden|On — back visible");
        // The only topic whose source matches the displacement-documentation branch in
        // CreateContent, so it gets that reference label. It is the target of the Displacement
        // slot.
        Add("DisplacementDistance", "Displacement Distance", "Scales the height map's geometric displacement during glTF export, in model units.", "Requires a Displacement map. Zero disables movement; a negative distance reverses it. Clear uses the legacy map multiplier (or 5 model units). Export bakes geometry; the viewport uses parallax. Large values need sufficient mesh detail.", "Displacement",
            "Negative|0 — unchanged|Positive", "https://docs.blender.org/manual/en/latest/render/shader_nodes/vector/displacement.html");
        // The flaked car-paint topics use application ranges of 0–1 rather than physical units.
        // Flake Strength, Flake Color and Metal Coverage share the "MetalCoverage" illustration
        // name.
        Add("CarPaintFlakeSize", "Flaked Car Paint — Flake Size", "Controls the relative size of metallic flakes in Flaked Car Paint, from fine speckles to coarser sparkles. No texture is required.", "Application range 0–1, not millimeters. Clear restores the selected material type's default: 0.20 for Flaked Car Paint and 0 otherwise. Cycles Direct and LuxCore export procedural flakes in the object's UV coordinates, beneath a separate clear coat. Exact patterns differ by renderer.", "FlakeSize",
            "Fine|Medium|Coarse", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");
        // Density and Metal Coverage are documented as independent: density sets how many flakes
        // appear, while coverage weights the metallic response.
        Add("CarPaintFlakeDensity", "Flaked Car Paint — Flake Density", "Controls the population of visible metallic flakes. Zero removes flakes; higher values place more flakes in the same area.", "Range 0–1. This is separate from Metal Coverage: density changes how many flakes are visible, while coverage controls how much of the paint response behaves as metal.", "FlakeDensity",
            "0 — none|0.35 — scattered|1 — dense", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");
        Add("CarPaintFlakeStrength", "Flaked Car Paint — Flake Strength", "Controls how strongly the metallic flakes contribute beneath the clear coat.", "Range 0–1. Zero disables flakes without changing the paint or clear coat. Cycles Direct and LuxCore support this control.", "MetalCoverage",
            "0 — off|0.65 — default|1 — strong", "https://wiki.luxcorerender.org/LuxCoreRender_Materials_Car_Paint");
        Add("CarPaintFlakeColor", "Flaked Car Paint — Flake Color", "Sets the reflected color of the metallic flakes independently of the paint base.", "Stored as linear RGB. Cycles Direct and LuxCore preserve this color beneath the clear coat.", "MetalCoverage",
            "Silver|Gold|Tinted", "https://wiki.luxcorerender.org/LuxCoreRender_Materials_Car_Paint");
        Add("CarPaintMetalCoverage", "Flaked Car Paint — Metal Coverage", "Blends the car-paint layer from ordinary colored paint toward a metallic reflection response.", "Range 0–1. Coverage does not change flake size or the number of flakes. It controls how much of the surface is represented by the metallic component.", "MetalCoverage",
            "0 — base paint|0.5 — mixed|1 — metallic", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");
        Add("CarPaintMetalRoughness", "Flaked Car Paint — Metal Roughness", "Controls the sharpness of reflections from the metallic component independently of the base paint and clearcoat.", "Range 0–1. Low values produce crisp sparkle and reflections; high values broaden and soften only the metal layer.", "MetalRoughness",
            "0.03 — crisp|0.3 — soft|0.9 — broad", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");

        // In the clearcoat group, Amount, Roughness and Normal Strength use the clearcoat
        // extension source and get the extension note. Color and Thickness use a non-extension
        // source and do not.
        Add("ClearcoatFactor", "Clearcoat — Amount", "Adds a transparent protective coating with its own reflection over the base material.", "Range 0–1; multiplies the Clearcoat map. It is a shading layer, not geometric thickness. Requires renderer support for clearcoat.", "Coat",
            "0 — no coat|0.5|1 — coated", Extension("clearcoat"));
        Add("ClearcoatColor", "Clearcoat — Color", "Tints the transparent top coating independently of the base material color.", "Linear RGB range 0–1. White is neutral. The tint is visible only when Clearcoat Amount is greater than zero. KeyShot Metallic Paint supports it directly; glTF's standard clearcoat extension has no clearcoat-color property.", "CoatColor",
            "White — neutral|Warm tint|Blue tint", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");
        Add("ClearcoatRoughnessFactor", "Clearcoat — Roughness", "Controls the spread of the coating's reflection without changing the underlying surface roughness.", "Range 0–1; needs nonzero Clearcoat Amount. Multiplies the Clearcoat Roughness map.", "CoatRoughness",
            "0.05 — polished|0.4|1 — rough coat", Extension("clearcoat"));
        Add("ClearcoatThickness", "Clearcoat — Thickness", "Controls the relative optical thickness of the transparent coating without changing the mesh geometry.", "Minimum 0; 1 is the renderer's normal coating thickness. A thicker tinted coat can absorb or darken more light. KeyShot Metallic Paint supports this as its thickness multiplier; glTF's standard clearcoat extension has no thickness property.", "CoatThickness",
            "0 — minimum|1 — normal|3 — thicker", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");
        Add("ClearcoatNormalScale", "Clearcoat — Normal Strength", "Changes surface detail in the coating's reflection, independently of the base normal map.", "Needs a Clearcoat Normal map and nonzero Clearcoat Amount. 0 ignores the map, 1 uses its authored strength. Does not move geometry.", "Normal",
            "0 — smooth coat|1 — mapped coat|2 — stronger", Extension("clearcoat"));
        // In the specular group, Strength and Color come from the specular extension. Tint From
        // Base uses another source, so only the first two show the extension note.
        Add("SpecularFactor", "Specular — Strength", "Scales the dielectric reflection of a nonmetal surface without changing its roughness.", "Range 0–1; multiplies the Specular Factor map. 1 gives the normal IOR-based reflection, not a perfect mirror. For a mirror, also use low roughness and an appropriate metal or IOR.", "Specular",
            "0 — suppressed|0.5|1 — full", Extension("specular"));
        Add("SpecularColorFactor", "Specular — Color", "Tints the nonmetal specular reflection; it does not recolor the diffuse base.", "RGB 0–1; white is neutral. Multiplies the optional Specular Color map. The editor displays imported specular tint when no PBR factor is set; editing authors the PBR tint. Phong and PBR highlights are not identical.", "SpecularColor",
            "White highlight|Red highlight|Blue highlight", Extension("specular"));
        Add("SpecularTint", "Specular — Tint From Base", "Gradually colors a dielectric highlight with the material's Base Color instead of requiring a separate specular color.", "Range 0–1. At 0 the highlight remains neutral white; at 1 it inherits the base hue. An explicitly authored Specular Color remains the more precise control.", "SpecularTint",
            "0 — neutral|0.5 — partial|1 — base color", "https://manuals.keyshot.com/kss2026/en-us/manual/generic.html");
        // Both plastic topics are stated in percent. Haze maps percent to roughness as
        // sqrt(percent / 100), so 35% gives about 0.59 and 75% about 0.87.
        Add("PlasticTransmission", "Plastic - Light Transmission", "Controls how much light passes through the plastic while retaining its surface reflections.", "Range 0-100%. Initializes from the supplied reference chart (midpoint of ranges). This edits the shader transmission weight, not opacity. The rendered total depends on reflections, color, thickness and lighting; it is not a laboratory transmission prediction.", "Transmission",
            "0% - solid|50% - mixed|100% - transmitting", Extension("transmission"));
        Add("PlasticHazeAppearance", "Plastic - Haze Appearance", "Softens the view through transparent plastic and broadens its surface reflections.", "An artistic approximation initialized from the supplied chart, not a calibrated haze measurement or volume-scattering model. Maps 0-100% to surface roughness using sqrt(percent / 100). Roughness and this control edit the same value; both support undo. Frosted and Translucent are artistic variants beyond the chart ranges.", "TransmissionRoughness",
            "Low - clearer|35% - frosted|75% - translucent", "https://www.byk-instruments.com/support/knowledge/white-papers/appearance/transparency-measurement");
        // TextureTopicKey sends the Transmission slot here, so this topic's notes and source also
        // head that map's help.
        Add("TransmissionFactor", "Transmission", "Lets light pass through the surface while retaining reflections, as in glass.", "Range 0–1; multiplies the Transmission map. Unlike opacity, this represents physical transmission. Refraction, roughness and volume absorption affect the result; support varies by renderer.", "Transmission",
            "0 — solid|0.5 — mixed|1 — glass", Extension("transmission"));
        // Transmission Roughness uses a non-extension source, so, unlike Transmission, it shows no
        // extension note.
        Add("TransmissionRoughness", "Transmission — Roughness", "Blurs what is seen through the material without requiring the reflected highlight to have the same roughness.", "Range 0–1. Zero gives clear refraction; increasing it produces frosted transmission. It needs nonzero Transmission and renderer support for separate reflection and transmission lobes.", "TransmissionRoughness",
            "0 — clear|0.35 — frosted|1 — diffuse", "https://manuals.keyshot.com/kss2026/en-us/manual/glass-solid.html");
        // Minimum 1. The examples 1, 1.5 and 2 step from no bending through a typical glass value
        // to stronger bending.
        Add("IndexOfRefraction", "Index of Refraction (IOR)", "Controls bending of transmitted light and the reflection of a nonmetal interface.", "Minimum 1. A value near 1 matches air; glass is often around 1.5. Higher values usually bend and reflect more. Use Transmission to see the bending.", "IOR",
            "1 — no bend|1.5 — glass|2 — more bend", Extension("ior"));
        // Exterior IOR is kept apart from the interior IOR above. The examples are 1 for air, 1.33
        // for water and 1.5 for a glass-like medium.
        Add("ExteriorIndexOfRefraction", "Transmission — Exterior IOR", "Defines the refractive index of the medium outside the object so the renderer can calculate the ratio across the boundary.", "Minimum 1. Use about 1 for air and roughly 1.33 for water. This matters when glass is submerged or nested; it does not replace the material's interior IOR.", "ExteriorIOR",
            "1 — air|1.33 — water|1.5 — glass-like", "https://manuals.keyshot.com/kss2026/en-us/manual/glass-solid.html");
        Add("ExteriorTransmissionColor", "Transmission — Exterior Color", "Tints light in the medium outside a transmissive object, complementing the object's own transmission or absorption color.", "Linear RGB range 0–1; white is neutral. This is chiefly useful for nested media and KeyShot solid glass. Most exchange formats do not have a direct equivalent.", "ExteriorTransmissionColor",
            "White — neutral|Amber medium|Blue medium", "https://manuals.keyshot.com/kss2026/en-us/manual/glass-solid.html");
        Add("MultipleScattering", "Transmission — Multiple Scattering", "Allows light to scatter through more than one internal interaction, producing a softer and often brighter translucent result.", "Off favors a faster single-scattering approximation. On is more suitable for dense or cloudy volumes. Clear leaves the destination renderer's default unchanged.", "MultipleScattering",
            "Off — single|On — multiple", "https://manuals.keyshot.com/kss2026/en-us/manual/scattering-medium.html");
        Add("VolumeThicknessFactor", "Volume Thickness", "Describes how thick a transmissive volume is. Longer paths can absorb more light.", "0 is a thin surface. Positive values multiply the thickness map (mesh units). Ray tracers may use actual closed geometry instead. Needs Transmission; absorption also needs a nonwhite Attenuation Color.", "Thickness",
            "Thin|Medium|Thick", Extension("volume"));
        // The note says that Clear, or 0, omits the distance. The examples here are qualitative,
        // with no numbers.
        Add("VolumeAttenuationDistance", "Attenuation Distance", "Sets the travel distance at which transmitted white light takes on Attenuation Color.", "Shorter distances mean stronger absorption. Use a positive distance in world units. Clear, or 0 in this exporter, omits the value (no finite-distance absorption). Requires a transmissive volume.", "Attenuation",
            "Short — darker|Medium|Long — clearer", Extension("volume"));
        // Attenuation Color shares the "AbsorptionColor" illustration name with the legacy
        // Transmission Tint.
        Add("VolumeAttenuationColor", "Attenuation Color", "Colors the light that survives travel through a volume, rather than painting its surface.", "White means no absorption. A colored value filters other colors more strongly. Needs Transmission, a volume, and a finite positive Attenuation Distance.", "AbsorptionColor",
            "White — clear|Amber glass|Blue glass", Extension("volume"));
        // The examples 0, 0.5 and 1 run from no separation to a wider split.
        Add("Dispersion", "Dispersion", "Separates colors as light refracts through a volume, producing prism-like color fringes.", "0 disables it; larger values increase the separation. Requires volume transmission and renderer support. This is not iridescence on the surface.", "Dispersion",
            "0 — together|0.5 — separated|1 — wider split", Extension("dispersion"));
        Add("SubsurfaceFactor", "Subsurface — Amount", "Blends from ordinary surface shading toward light transport beneath the surface, useful for wax, skin, marble and cloudy plastic.", "Range 0–1. This is a renderer-neutral amount; physical appearance also depends on object scale, color and renderer-specific scattering distance.", "SubsurfaceFactor",
            "0 — surface|0.5 — mixed|1 — subsurface", "https://manuals.keyshot.com/kss2026/en-us/manual/cloudy-plastic.html");
        Add("SubsurfaceColor", "Subsurface — Color", "Sets the color of light scattered through the body of a translucent material independently of its surface Base Color.", "Linear RGB range 0–1. It does not emit light. Warm colors make thin edges glow warm; cool colors filter the internal scattering toward blue or green.", "SubsurfaceColor",
            "Warm scatter|Neutral scatter|Cool scatter", "https://manuals.keyshot.com/kss2026/en-us/manual/cloudy-plastic.html");
        // Its stated range, -0.99 to 0.99, is symmetric around zero, and its examples include the
        // negative value -0.8 for back-scattering.
        Add("ScatteringAnisotropy", "Subsurface — Scattering Directionality", "Biases volume scattering backward, evenly, or forward relative to the incoming light direction.", "Range -0.99 to 0.99. Negative values favor back-scattering, 0 is directionally neutral, and positive values favor forward-scattering. This is unrelated to brushed-surface anisotropy.", "ScatteringAnisotropy",
            "-0.8 — backward|0 — even|0.8 — forward", "https://manuals.keyshot.com/kss2026/en-us/manual/scattering-medium.html");
        // In the sheen group, Amount and Tint From Base use a non-extension source. Sheen Color
        // and Sheen Roughness use the sheen extension and show the extension note.
        Add("SheenFactor", "Sheen — Amount", "Controls the strength of the soft grazing-angle reflection caused by fine fibers on cloth and velvet.", "Range 0–1. It scales the sheen layer without changing the base material. A separate Sheen Color remains available for an explicitly authored fiber color.", "SheenFactor",
            "0 — off|0.5 — soft|1 — strong", "https://manuals.keyshot.com/kss2026/en-us/manual/generic.html");
        Add("SheenColorFactor", "Sheen — Color", "Adds the soft grazing-angle reflection of tiny fibers, useful for cloth and velvet.", "Black disables sheen. Multiplies the Sheen Color map. Not an emission color or a clear protective coat; requires renderer support.", "Sheen",
            "Black — off|White fibers|Blue fibers", Extension("sheen"));
        Add("SheenTint", "Sheen — Tint From Base", "Gradually colors the sheen layer with Base Color when no explicit Sheen Color is supplied.", "Range 0–1. At 0 the sheen is neutral white; at 1 it inherits the base hue. This tint is applied together with Sheen Amount.", "SheenTint",
            "0 — neutral|0.5 — partial|1 — base color", "https://manuals.keyshot.com/kss2026/en-us/manual/generic.html");
        Add("SheenRoughnessFactor", "Sheen — Roughness", "Controls the angular spread of the fabric-like sheen reflection.", "Range 0–1; needs a nonblack Sheen Color. Multiplies the Sheen Roughness map. Higher values spread the sheen across more of the surface.", "SheenRoughness",
            "0.1 — narrow|0.5|1 — broad", Extension("sheen"));
        // In the iridescence group, Amount, Film IOR and both thickness topics use the iridescence
        // extension source. Film Extinction does not.
        Add("IridescenceFactor", "Iridescence — Amount", "Adds view-dependent interference colors from a thin film, like a soap bubble or oil film.", "Range 0–1; multiplies the Iridescence map's red channel. Film thickness and IOR determine the colors. Supported by Cycles Direct and by LuxCore for Car Paint and Flaked Car Paint. Zero disables color shifting; it does not change the thickness or hue.", "Iridescence",
            "0 — off|0.5|1 — full film", Extension("iridescence"));
        // The examples 1.1, 1.3 and 1.8 bracket the stated default of 1.3.
        Add("IridescenceIndexOfRefraction", "Iridescence — Film IOR", "Changes the refractive index of the thin film, shifting its interference colors.", "Minimum 1; glTF default 1.3. Needs nonzero Iridescence Amount. This is separate from the bulk material's IOR.", "FilmIOR",
            "1.1|1.3|1.8", Extension("iridescence"));
        // TextureTopicKey sends the IridescenceThickness slot to this Minimum topic, while that
        // slot's texture text describes both endpoints.
        Add("IridescenceThicknessMinimum", "Iridescence — Minimum Thickness", "Sets the film thickness represented by black in the thickness map.", "Nanometers, minimum 0. Requires an Iridescence Thickness map; without one, only Maximum Thickness is used. Intermediate texels interpolate between the two endpoints.", "FilmMinimum",
            "Min 0 nm|Min 100 nm|Min 200 nm", Extension("iridescence"));
        Add("IridescenceThicknessMaximum", "Iridescence — Maximum Thickness", "Sets film thickness at white texels, or everywhere when no thickness map exists.", "Nanometers, minimum 0. Thickness shifts interference hues; it is not simply a brightness control. Needs nonzero Iridescence Amount.", "FilmThickness",
            "100 nm|400 nm|700 nm", Extension("iridescence"));
        Add("ThinFilmExtinction", "Iridescence — Film Extinction", "Controls absorption inside the thin film, reducing the brightness and purity of its interference colors.", "Minimum 0. Zero describes a non-absorbing film; larger values damp and darken the colored reflection. It is separate from film thickness and the material volume's attenuation.", "ThinFilmExtinction",
            "0 — clear film|0.5 — damped|2 — absorbing", "https://manuals.keyshot.com/kss2026/en-us/manual/metallic-paint.html");
        // Target of the Anisotropy slot; that slot's texture text encodes direction in red and
        // green and strength in blue.
        Add("AnisotropyStrength", "Anisotropy — Strength", "Stretches reflections in one direction, like brushed metal or satin.", "Range 0–1; 0 is isotropic. Multiplies the Anisotropy map's strength channel. Direction follows the surface tangents, map and Rotation; needs renderer support.", "Anisotropy",
            "0 — round|0.5 — stretched|1 — elongated", Extension("anisotropy"));
        // The examples are in radians: 0.785 ≈ π/4 is an eighth of a turn and 1.571 ≈ π/2 a
        // quarter turn.
        Add("AnisotropyRotation", "Anisotropy — Rotation", "Rotates the directional reflection pattern around the surface normal.", "Radians; about 1.571 is a quarter turn, 6.283 a full turn. Needs nonzero Anisotropy Strength. Rotation is relative to the tangent/map direction, not the camera.", "Rotation",
            "0 radians|0.785 radians|1.571 radians", Extension("anisotropy"));
        // Unlit has two examples, Off and On.
        Add("Unlit", "Unlit", "Displays Base Color without the usual response to lights and shadows.", "Useful for flat graphics. It does not make the object a light source. PBR reflection settings are ignored by a glTF unlit material; support varies by renderer.", "Unlit",
            "Off — shaded|On — flat color", Extension("unlit"));

        // From here the topics cover legacy Phong/MTL fields and application-only settings. Topics
        // passing Legacy get the Wavefront MTL label; Back-Face Color and Ambient Strength pass
        // Pbr and get the glTF label.
        Add("AmbientColor", "Application Ambient Color", "The ambient reflectance color used by traditional Phong-style shading for its constant fill term.", "Not HDRI strength or ambient occlusion. Retained for compatibility; modern glTF PBR has no direct Ka setting.", "AmbientColor",
            "Dark fill|Blue fill|Bright fill", Legacy);
        // Diffuse (Kd) reuses Base Color's "Color" illustration name and examples, pairing the
        // legacy field with its PBR equivalent.
        Add("DiffuseColor", "Diffuse (Kd) — legacy", "The legacy color of diffusely reflected light.", "Legacy field. Prefer the equivalent Essential setting; an explicitly set PBR value overrides the legacy fallback. Kd supplies Base Color when its PBR factor is unset.", "Color",
            "Blue|Red|White", Legacy);
        Add("BackFaceColor", "Back-Face Color — application setting", "Chooses a separate color for the reverse side of a surface in supported application views.", "Needs visible back faces. Standard glTF uses the same material on both sides, so this is not a portable two-sided color control.", "BackColor",
            "Gray back|Red back|Blue back", Pbr);
        Add("SpecularColor", "Specular (Ks) — legacy", "Colors the traditional Phong specular highlight; black suppresses that highlight.", "Imported tint appears in Essential Specular Color when its PBR factor is unset. This is not the metallic reflection color.", "SpecularColor",
            "White highlight|Red highlight|Blue highlight", Legacy);
        // Emissive (Ke) mirrors the illustration name and examples of Emission Color.
        Add("EmissiveColor", "Emissive (Ke) — legacy", "Legacy self-emission color.", "Legacy field. Prefer the equivalent Essential setting; an explicitly set PBR value overrides the legacy fallback. Ke supplies Emission when EmissiveFactor is unset. Bloom is renderer-dependent.", "EmissionColor",
            "Black — off|Orange|Blue", Legacy);
        // Shares the "AbsorptionColor" illustration name with Attenuation Color, while its note
        // keeps the two apart.
        Add("TransmissionFilter", "Transmission Tint", "Filters transmitted light by color in compatible Wavefront renderers.", "White is neutral. This imported surface filter is supported by LuxCore glass; it is not opacity or distance-dependent volume absorption. Standard glTF has no exact equivalent, so Attenuation Color remains separate.", "AbsorptionColor",
            "Neutral|Amber filter|Blue filter", Legacy);
        // The integer codes select shading recipes. The examples show codes 0, 1 and 2 only.
        Add("IlluminationModel", "Illumination Model (illum) — legacy", "Selects a Wavefront shading recipe, not a continuous intensity. For example: 0 color only, 1 diffuse, 2 diffuse plus specular.", "Integer 0–10. Higher numbers select different reflection/refraction/shadow models, not better quality. This app also uses illum 3 as a metallic fallback when Metallic is unset.", "Illumination",
            "0 — flat|1 — diffuse|2 — highlight", Legacy);
        // Uses Pbr rather than Legacy, so CreateContent shows the glTF label for this ambient
        // term.
        Add("AmbientMultiplier", "Application Ambient Strength", "Scales the application's legacy ambient material contribution in consumers that support it.", "Not global HDRI exposure or AO strength. Exported as Power Surfacing metadata, not standard glTF PBR; a renderer may ignore it. Illustration shows the intended fill effect.", "Ambient",
            "0 — no fill|1 — normal|2 — more fill", Pbr);
        // Tr is the inverse of Opacity: Tr 0.25 stands for an opacity of 1 − 0.25 = 0.75.
        Add("TransparencyFactor", "Transparency (Tr) — legacy", "The opposite of Opacity: 0 is opaque and 1 is transparent.", "Legacy field. Prefer the equivalent Essential setting; an explicitly set PBR value overrides the legacy fallback. When Base Color Factor is unset, opacity is 1 minus Tr.", "Transparency",
            "0 — opaque|0.5 — partial|1 — invisible", Legacy);
        // Under the stated formula, the Ns range 0–1000 spans roughness from sqrt(2 / 2) = 1 down
        // to sqrt(2 / 1002) ≈ 0.045.
        Add("SpecularExponent", "Specular Exponent (Ns) — legacy", "Concentrates a Phong highlight: larger exponents give smaller, sharper highlights.", "Range 0–1000. If PBR Roughness and its map are unset, this app derives roughness as sqrt(2 / (Ns + 2)). Otherwise use Roughness.", "Exponent",
            "10 — broad|100|1000 — sharp", Legacy);
        Add("Sharpness", "Sharpness — legacy reflection map", "Historically controls the sharpness of a Wavefront reflection map, not the Phong highlight exponent.", "Retained for compatibility; there is no standard glTF equivalent and this export path does not implement it. Use Roughness for Blender rendering. The diagram shows the historical intent only.", "Sharpness",
            "Low — blurred|Medium|High — crisp", Legacy);
        // Target topic for the Bump slot, and the third topic using the "Normal" illustration
        // name.
        Add("Bump", "Bump / Height Map", "Uses height differences to tilt shading normals, giving the impression of small surface relief.", "Does not change the silhouette. This is a legacy map, not a tangent-space RGB normal map. Prefer Normal for portable PBR, or Displacement for actual geometry changes.", "Normal",
            "No bump|Subtle relief|Strong relief", Legacy);

        // Stored in Topics; this class adds nothing to it after this point.
        return result;
    }
    /// <summary>
    /// Maps a texture slot to the topic of the factor that scales that map; for example, Metalness
    /// → MetallicFactor, ClearcoatNormal → ClearcoatNormalScale and IridescenceThickness →
    /// IridescenceThicknessMinimum. Each returned key exists in BuildTopics, so GetTopic succeeds
    /// on it. A slot with no arm throws ArgumentOutOfRangeException, so a new slot needs an arm
    /// here and in TextureExplanation.
    /// </summary>
    public static string TextureTopicKey(IwMaterialTextureSlot slot) => slot switch
    {
        IwMaterialTextureSlot.Diffuse => "BaseColorFactor",
        IwMaterialTextureSlot.Metalness => "MetallicFactor",
        IwMaterialTextureSlot.Roughness => "RoughnessFactor",
        IwMaterialTextureSlot.AmbientOcclusion => "AmbientOcclusionStrength",
        IwMaterialTextureSlot.NormalMap => "NormalScale",
        IwMaterialTextureSlot.Emissive => "EmissiveFactor",
        IwMaterialTextureSlot.Opacity => "Opacity",
        IwMaterialTextureSlot.Displacement => "DisplacementDistance",
        IwMaterialTextureSlot.Clearcoat => "ClearcoatFactor",
        IwMaterialTextureSlot.ClearcoatRoughness => "ClearcoatRoughnessFactor",
        IwMaterialTextureSlot.ClearcoatNormal => "ClearcoatNormalScale",
        IwMaterialTextureSlot.SpecularFactor => "SpecularFactor",
        IwMaterialTextureSlot.SpecularColor => "SpecularColorFactor",
        IwMaterialTextureSlot.Transmission => "TransmissionFactor",
        IwMaterialTextureSlot.VolumeThickness => "VolumeThicknessFactor",
        IwMaterialTextureSlot.SheenColor => "SheenColorFactor",
        IwMaterialTextureSlot.SheenRoughness => "SheenRoughnessFactor",
        IwMaterialTextureSlot.Iridescence => "IridescenceFactor",
        IwMaterialTextureSlot.IridescenceThickness => "IridescenceThicknessMinimum",
        IwMaterialTextureSlot.Anisotropy => "AnisotropyStrength",
        IwMaterialTextureSlot.Bump => "Bump",
        _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "Add help for this texture slot.")
    };
    /// <summary>
    /// Immutable positional record for one help entry. Examples is an array, so record equality
    /// compares its reference, not its contents.
    /// </summary>
    public sealed record Topic(string Key, string Title, string Explanation, string Notes, string Visual, string[] Examples, string Source);

    /// <summary>
    /// Attaches help to a label. The key selects the topic; an optional texture definition switches
    /// the explanation to the map-specific text and adds channel and support details. Calling it
    /// again on the same control replaces the earlier tooltip through ToolTip.SetTip.
    /// </summary>
    public static void Attach(Control label, string key, IwMaterialTextureSlotDefinition? texture = null)
    {
        // Resolved before any UI objects are built, so an invalid key throws KeyNotFoundException
        // here. The Loaded handler then captures the topic.
        var topic = GetTopic(key);
        // Fixed black-on-white styling. MaxWidth 462 leaves room for the 420-wide content panel
        // plus 14 padding and 1 border on each side (420 + 28 + 2 = 450). Tag carries the topic
        // key on the tooltip object.
        var tip = new ToolTip
        {
            Tag = key,
            Background = Brushes.White,
            Foreground = Brushes.Black,
            BorderBrush = Brushes.SlateGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            MaxWidth = 462
        };
        // Content is built on first load instead of here, so attaching help to many labels does
        // not create every panel and illustration up front.
        tip.Loaded += (_, _) =>
        {
            // The null check makes the build happen once; later loads of the same tooltip reuse
            // the existing panel.
            if (tip.Content is null) tip.Content = CreateContent(topic, texture);
        };
        ToolTip.SetTip(label, tip);
        // The tip waits 450 ms of hovering before it first appears.
        ToolTip.SetShowDelay(label, 450);
        // After a tip has shown, moving to another tipped control brings its tip up after only 100
        // ms.
        ToolTip.SetBetweenShowDelay(label, 100);
        // Disabled labels still show their help, so settings that are unavailable for the current
        // material can still be explained.
        ToolTip.SetShowOnDisabled(label, true);
        // Plain-text equivalent of the tooltip for assistive technology: explanation + " " +
        // notes, plus " " + channel usage + ". " + support description + "." when a texture is
        // given. The illustration, examples and source are not included.
        AutomationProperties.SetHelpText(label, (texture is null ? topic.Explanation : TextureExplanation(texture.Slot)) +
            " " + topic.Notes + (texture is null ? "" : " " + texture.ChannelUsage + ". " + texture.SupportDescription + "."));
    }

    /// <summary>
    /// Map-specific explanation of what dark and bright texels or channels mean; NormalMap and
    /// ClearcoatNormal share one text. Its arms cover the same slots as TextureTopicKey, and any
    /// other slot throws ArgumentOutOfRangeException.
    /// </summary>
    private static string TextureExplanation(IwMaterialTextureSlot slot) => slot switch
    {
        IwMaterialTextureSlot.Diffuse => "The image paints color across the surface; Base Color multiplies it. Alpha can supply opacity.",
        IwMaterialTextureSlot.Metalness => "Black marks nonmetal and white marks metal; gray blends them. Metallic scales the map.",
        IwMaterialTextureSlot.Roughness => "Black gives smooth reflections; white gives rough reflections. Roughness scales the map.",
        IwMaterialTextureSlot.AmbientOcclusion => "White leaves lighting unchanged; darker texels mark occluded areas. AO Strength controls the darkening.",
        IwMaterialTextureSlot.NormalMap or IwMaterialTextureSlot.ClearcoatNormal =>
            "RGB encodes surface directions, not paint colors. Use a tangent-space normal map; its Normal Strength adjusts the effect.",
        IwMaterialTextureSlot.Emissive => "Colored texels select where and what color the surface emits; black emits nothing. Emission Color and Strength multiply the image.",
        IwMaterialTextureSlot.Opacity => "White is opaque, black transparent, and gray partial coverage. Opacity and Alpha Mode determine the final coverage.",
        IwMaterialTextureSlot.Displacement => "Height values move exported vertices along their normals. Displacement Distance sets the scale and sign; map contrast controls relative relief.",
        IwMaterialTextureSlot.Clearcoat => "Dark texels reduce the coat; bright texels retain more of the Clearcoat Amount.",
        IwMaterialTextureSlot.ClearcoatRoughness => "Dark texels keep the coat smooth; bright texels spread its reflection. Clearcoat Roughness scales the map.",
        IwMaterialTextureSlot.SpecularFactor => "Texture alpha controls nonmetal reflection strength: 0 suppresses it, 1 retains the Specular Strength setting. RGB is not used for this slot.",
        IwMaterialTextureSlot.SpecularColor => "RGB tints nonmetal reflections. Specular Color multiplies the image; white is neutral.",
        IwMaterialTextureSlot.Transmission => "Dark texels reduce transmission; bright texels retain more of the Transmission setting. It is not an opacity mask.",
        IwMaterialTextureSlot.VolumeThickness => "Dark texels describe thinner regions; bright texels retain more of Volume Thickness. Ray tracers may derive paths from actual geometry.",
        IwMaterialTextureSlot.SheenColor => "RGB colors the fabric-like sheen; black disables it locally. Sheen Color multiplies the image.",
        IwMaterialTextureSlot.SheenRoughness => "Texture alpha controls sheen roughness, multiplied by Sheen Roughness. RGB is not used for this slot.",
        IwMaterialTextureSlot.Iridescence => "Dark texels suppress thin-film color; bright texels retain more of Iridescence Amount.",
        IwMaterialTextureSlot.IridescenceThickness => "Black selects Minimum Thickness, white selects Maximum Thickness, and gray interpolates. The resulting film colors also depend on view angle and film IOR.",
        IwMaterialTextureSlot.Anisotropy => "Red and green encode a tangent-space direction; blue controls strength. Anisotropy Strength and Rotation modify that pattern.",
        IwMaterialTextureSlot.Bump => "Grayscale height differences create apparent relief. This is not an RGB normal map and does not alter the outline.",
        _ => throw new ArgumentOutOfRangeException(nameof(slot))
    };

    /// <summary>
    /// Builds the help panel from top to bottom. With a texture, the title and explanation become
    /// map-specific, while the illustration, notes and source still come from the topic.
    /// </summary>
    public static StackPanel CreateContent(Topic topic, IwMaterialTextureSlotDefinition? texture = null)
    {
        // Width 420 fixes the wrap width of every text block, so lines break the same way inside
        // the tooltip's 462 MaxWidth.
        var panel = new StackPanel { Width = 420 };
        // Appends a wrapping text block with an 8-unit gap below it. Callers vary size, colour and
        // weight: 16 bold for the title, 13 for body text, 12 for the map line and 11 dim gray for
        // captions.
        void Text(string value, double size = 13, IBrush? brush = null, bool bold = false) =>
            panel.Children.Add(new TextBlock
            {
                Text = value,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = size,
                Foreground = brush ?? Brushes.Black,
                FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
                Margin = new Thickness(0, 0, 0, 8)
            });
        // With a texture, the title becomes the slot's display name followed by " — texture map".
        Text(texture is null ? topic.Title : texture.DisplayName + " — texture map", 16, null, true);
        Text(texture is null ? topic.Explanation : TextureExplanation(texture.Slot));
        // The illustration receives the whole topic and sits between the explanation and its
        // caption.
        panel.Children.Add(new MaterialHelpIllustration(topic));
        // Placed directly under the illustration so the caption marks it as schematic.
        Text("Illustrative comparison · not a render of your scene", 11, Brushes.DimGray);
        Text(topic.Notes);
        // The map line appears only for texture help, joining color space and channel usage with "
        // · " and ending each later part with a period.
        if (texture is not null)
        {
            Text($"Map: {texture.ColorSpace} · {texture.ChannelUsage}. {texture.InterchangeUsage}. {texture.SupportDescription}.", 12);
        }
        // Substring test on the source: any topic sourced through Extension gets this note,
        // whatever its key.
        if (topic.Source.Contains("KHR_materials_"))
        {
            Text("Advanced extension: exported, not previewed in this viewport. Final renderer support varies.", 11, Brushes.DimGray);
        }
        // Picks the label in order: an exact match with Legacy first, then the
        // displacement-documentation address. Every other source, including Core, Pbr, extension
        // addresses and the remaining ones, gets the glTF label.
        Text("Reference: " + (topic.Source == Legacy ? "Wavefront MTL specification" : topic.Source.Contains("blender.org") ? "Blender displacement documentation" : "Khronos glTF documentation"), 11, Brushes.DimGray);
        // A read-only, borderless, transparent TextBox shows the source so it can be selected and
        // copied. IsTabStop false keeps keyboard focus moving past it.
        panel.Children.Add(new TextBox { Text = topic.Source, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 10, Foreground = Brushes.DimGray, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), IsTabStop = false });
        // Attach stores the returned panel as the tooltip's content on first load.
        return panel;
    }
}
