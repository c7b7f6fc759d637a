/*
 * Holds one fixed, ordered table of texture slot metadata and exposes it read-only, with a lookup
 * by slot. The table lists eight Essentials slots, twelve Advanced slots and one Legacy slot. The
 * slot list is projected from it once, so both views share the same order. Base colour, emission,
 * specular colour and sheen colour are declared sRGB, and every other slot is linear. The
 * grayscale metallic, roughness and occlusion slots name the blue, green and red channels they are
 * exported in, which matches the channel layout glTF uses for its metallic-roughness and occlusion
 * images.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Describes every material texture slot: its label, editor section, colour space, channel usage and export target.
    /// </summary>
    public static class IwMaterialSchema
    {
        /// <summary>
        /// Entries appear in table order, which groups the slots by editor section: Essentials,
        /// then Advanced, then Legacy.
        /// </summary>
        public static IReadOnlyList<IwMaterialTextureSlotDefinition> TextureDefinitions => s_textureDefinitions;

        /// <summary>
        /// Has the same order as TextureDefinitions, index for index, so position i in one list
        /// describes position i in the other.
        /// </summary>
        public static IReadOnlyList<IwMaterialTextureSlot> TextureSlots => s_textureSlots;

        /// <summary>
        /// Does a linear scan over the 21 entries. A slot value that is not in the table, such as
        /// an integer cast to the enum, throws instead of returning null.
        /// </summary>
        public static IwMaterialTextureSlotDefinition GetTextureDefinition(IwMaterialTextureSlot slot)
        {
            IwMaterialTextureSlotDefinition found = s_textureDefinitions.FirstOrDefault(definition => definition.Slot == slot);
            if (found == null)
                throw new ArgumentOutOfRangeException(nameof(slot), slot, "Unknown material texture slot.");
            return found;
        }

        /// <summary>
        /// Static initializers run in textual order, so this table must stay declared above
        /// s_textureSlots, which reads it. If it were moved below, s_textureSlots would read a null
        /// field during type initialization and the type would fail to load.
        /// </summary>
        private static readonly IReadOnlyList<IwMaterialTextureSlotDefinition> s_textureDefinitions = Array.AsReadOnly(new[]
        {
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Diffuse, "Base Color", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Srgb, "RGB + alpha", "glTF base color / Wavefront map_Kd", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Metalness, "Metallic", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Linear, "Grayscale; exported in blue", "glTF metallic-roughness", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Roughness, "Roughness", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Linear, "Grayscale; exported in green", "glTF metallic-roughness", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.AmbientOcclusion, "Ambient Occlusion", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Linear, "Grayscale; exported in red", "glTF occlusion", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.NormalMap, "Normal", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Linear, "Tangent-space RGB", "glTF normal", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Emissive, "Emission", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Srgb, "RGB", "glTF emissive", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Opacity, "Opacity", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Linear, "Grayscale", "Base-color alpha / Wavefront map_d", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Displacement, "Displacement", IwMaterialEditorSection.Essentials, IwMaterialTextureColorSpace.Linear, "Grayscale", "Viewport parallax / baked glTF export", true),

            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Clearcoat, "Clearcoat", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Red", "KHR_materials_clearcoat", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.ClearcoatRoughness, "Clearcoat Roughness", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Green", "KHR_materials_clearcoat", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.ClearcoatNormal, "Clearcoat Normal", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Tangent-space RGB", "KHR_materials_clearcoat", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.SpecularFactor, "Specular Strength", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Alpha", "KHR_materials_specular", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.SpecularColor, "Specular Color", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Srgb, "RGB", "KHR_materials_specular", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Transmission, "Transmission", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Red", "KHR_materials_transmission", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.VolumeThickness, "Volume Thickness", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Green", "KHR_materials_volume", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.SheenColor, "Sheen Color", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Srgb, "RGB", "KHR_materials_sheen", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.SheenRoughness, "Sheen Roughness", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Alpha", "KHR_materials_sheen", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Iridescence, "Iridescence", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Red", "KHR_materials_iridescence", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.IridescenceThickness, "Iridescence Thickness", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Green", "KHR_materials_iridescence", true),
            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Anisotropy, "Anisotropy", IwMaterialEditorSection.Advanced, IwMaterialTextureColorSpace.Linear, "Direction RG + strength B", "KHR_materials_anisotropy", true),

            new IwMaterialTextureSlotDefinition(IwMaterialTextureSlot.Bump, "Bump", IwMaterialEditorSection.Legacy, IwMaterialTextureColorSpace.Linear, "Grayscale", "Legacy Wavefront bump", true)
        });

        /// <summary>
        /// Each slot appears in exactly one table row. GetTextureDefinition therefore finds a
        /// definition for every slot listed here, and this list has no duplicates.
        /// </summary>
        private static readonly IReadOnlyList<IwMaterialTextureSlot> s_textureSlots =
            Array.AsReadOnly(s_textureDefinitions.Select(definition => definition.Slot).ToArray());
    }
}
