/*
 * Property bags that mirror the glTF 2.0 JSON document, which the exporter fills in and a
 * serializer writes out. Objects refer to each other by their position in GltfRoot's lists, not by
 * reference. A node names a mesh index, and a primitive names accessor and material indices. An
 * accessor names a buffer view, a buffer view names a buffer, and a texture reference names a
 * texture index. The order in which items are appended to each list therefore fixes the numbers
 * that every other object must use. Material extensions are dictionaries keyed by extension name
 * that hold the Khr* objects.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Teltazo.VPGATopLevelObjects
{
    // The glTF 2.0 document model the exporter fills in (glTF 2.0 JSON schema plus the KHR_*
    // material extensions). Names are written in camelCase and null members are left out by
    // GlbBinaryWriter's serializer options.

    public sealed class GltfAsset
    {
        /// <summary>
        /// glTF requires asset.version; it defaults to the only version this model describes.
        /// </summary>
        public string Version { get; set; } = "2.0";
    }

    /// <summary>
    /// Root object. Each list holds the items that the integer indices in the other classes point
    /// into.
    /// </summary>
    public sealed class GltfRoot
    {
        public GltfAsset Asset { get; set; } = new GltfAsset();

        /// <summary>
        /// Names of the extensions used by any material; glTF expects each extension key that
        /// appears in the file to be listed here.
        /// </summary>
        public List<string> ExtensionsUsed { get; set; }

        /// <summary>
        /// Index into Scenes of the scene to show by default.
        /// </summary>
        public int? Scene { get; set; }

        public List<GltfScene> Scenes { get; set; }

        public List<GltfNode> Nodes { get; set; }

        public List<GltfMesh> Meshes { get; set; }

        public List<GltfMaterial> Materials { get; set; }

        public List<GltfTexture> Textures { get; set; }

        public List<GltfImage> Images { get; set; }

        public List<GltfSampler> Samplers { get; set; }

        public List<GltfAccessor> Accessors { get; set; }

        public List<GltfBufferView> BufferViews { get; set; }

        public List<GltfBuffer> Buffers { get; set; }
    }

    public sealed class GltfScene
    {
        /// <summary>
        /// Indices into GltfRoot.Nodes of the scene's root nodes.
        /// </summary>
        public List<int> Nodes { get; set; }
    }

    public sealed class GltfNode
    {
        public string Name { get; set; }

        /// <summary>
        /// Index into GltfRoot.Meshes; null for a node without geometry.
        /// </summary>
        public int? Mesh { get; set; }
    }

    public sealed class GltfMesh
    {
        public string Name { get; set; }

        public List<GltfPrimitive> Primitives { get; set; }
    }

    public sealed class GltfPrimitive
    {
        /// <summary>
        /// Attribute semantic (POSITION, NORMAL, TEXCOORD_0, TANGENT ...) to accessor index.
        /// </summary>
        public Dictionary<string, int> Attributes { get; set; }

        /// <summary>
        /// Accessor index of the triangle indices; null means the vertices are drawn in order.
        /// </summary>
        public int? Indices { get; set; }

        /// <summary>
        /// Index into GltfRoot.Materials; null gives the glTF default material.
        /// </summary>
        public int? Material { get; set; }
    }

    public sealed class GltfAccessor
    {
        /// <summary>
        /// Index into GltfRoot.BufferViews holding this accessor's data.
        /// </summary>
        public int? BufferView { get; set; }

        /// <summary>
        /// glTF numeric component-type code, such as float or unsigned int, for each element's
        /// components.
        /// </summary>
        public int ComponentType { get; set; }

        /// <summary>
        /// Number of elements, for example vertices for a VEC3 position accessor, not bytes or
        /// components.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// SCALAR, VEC2, VEC3 or VEC4.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Per-component minimum, with one entry per component of Type; glTF requires Min and Max
        /// on POSITION accessors.
        /// </summary>
        public double[] Min { get; set; }

        public double[] Max { get; set; }
    }

    public sealed class GltfBufferView
    {
        public int Buffer { get; set; }

        /// <summary>
        /// Start of the view within its buffer, in bytes.
        /// </summary>
        public int ByteOffset { get; set; }

        public int ByteLength { get; set; }

        /// <summary>
        /// glTF buffer target code (vertex or index data); null for views such as embedded images.
        /// </summary>
        public int? Target { get; set; }
    }

    public sealed class GltfBuffer
    {
        /// <summary>
        /// Null for the GLB-stored buffer; the .bin file name for a separate-file glTF.
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Total buffer size in bytes; it must match the binary chunk or the .bin file.
        /// </summary>
        public int ByteLength { get; set; }
    }

    public sealed class GltfImage
    {
        /// <summary>
        /// File name of an external image; null when the image is stored in a buffer view.
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Required by glTF when the image is given through BufferView.
        /// </summary>
        public string MimeType { get; set; }

        public int? BufferView { get; set; }
    }

    /// <summary>
    /// textureInfo, normalTextureInfo (Scale) and occlusionTextureInfo (Strength) in one shape.
    /// </summary>
    public sealed class GltfTextureReference
    {
        /// <summary>
        /// Index into GltfRoot.Textures.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Normal-map strength; used only by NormalTexture.
        /// </summary>
        public double? Scale { get; set; }

        /// <summary>
        /// Occlusion strength; used only by OcclusionTexture.
        /// </summary>
        public double? Strength { get; set; }

        /// <summary>
        /// Per-texture extensions, such as a KHR_texture_transform entry holding a
        /// KhrTextureTransform.
        /// </summary>
        public Dictionary<string, object> Extensions { get; set; }
    }

    public sealed class GltfPbrMetallicRoughness
    {
        /// <summary>
        /// Linear RGBA, four values.
        /// </summary>
        public double[] BaseColorFactor { get; set; }

        public GltfTextureReference BaseColorTexture { get; set; }

        public double? MetallicFactor { get; set; }

        public double? RoughnessFactor { get; set; }

        /// <summary>
        /// Roughness is read from green and metalness from blue, as BuildPackedOrm writes them.
        /// </summary>
        public GltfTextureReference MetallicRoughnessTexture { get; set; }
    }

    public sealed class GltfMaterial
    {
        public string Name { get; set; }

        public GltfPbrMetallicRoughness PbrMetallicRoughness { get; set; }

        public GltfTextureReference NormalTexture { get; set; }

        public GltfTextureReference OcclusionTexture { get; set; }

        public GltfTextureReference EmissiveTexture { get; set; }

        /// <summary>
        /// Linear RGB, three values.
        /// </summary>
        public double[] EmissiveFactor { get; set; }

        /// <summary>
        /// OPAQUE (the default, left out when null), MASK or BLEND.
        /// </summary>
        public string AlphaMode { get; set; }

        /// <summary>
        /// Only meaningful with AlphaMode MASK.
        /// </summary>
        public double? AlphaCutoff { get; set; }

        /// <summary>
        /// false is the glTF default, so it is left out of the output.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool DoubleSided { get; set; }

        /// <summary>
        /// Keyed by extension name, for example KHR_materials_clearcoat with a
        /// KhrMaterialsClearcoat value.
        /// </summary>
        public Dictionary<string, object> Extensions { get; set; }

        /// <summary>
        /// Application data; the "powerSurfacingDisplacement" entry holds a
        /// GltfDisplacementMetadata.
        /// </summary>
        public Dictionary<string, object> Extras { get; set; }
    }

    /// <summary>
    /// The material's "powerSurfacingDisplacement" extras entry.
    /// </summary>
    public sealed class GltfDisplacementMetadata
    {
        public string Source { get; set; }

        public double Distance { get; set; }

        public bool BakedIntoGeometry { get; set; }
    }

    public sealed class KhrTextureTransform
    {
        /// <summary>
        /// UV offset, two values.
        /// </summary>
        public double[] Offset { get; set; }

        /// <summary>
        /// Rotation in radians.
        /// </summary>
        public double? Rotation { get; set; }

        public double[] Scale { get; set; }
    }

    public sealed class KhrMaterialsClearcoat
    {
        public double? ClearcoatFactor { get; set; }

        public GltfTextureReference ClearcoatTexture { get; set; }

        public double? ClearcoatRoughnessFactor { get; set; }

        public GltfTextureReference ClearcoatRoughnessTexture { get; set; }

        public GltfTextureReference ClearcoatNormalTexture { get; set; }
    }

    public sealed class KhrMaterialsSpecular
    {
        public double? SpecularFactor { get; set; }

        public GltfTextureReference SpecularTexture { get; set; }

        public double[] SpecularColorFactor { get; set; }

        public GltfTextureReference SpecularColorTexture { get; set; }
    }

    public sealed class KhrMaterialsTransmission
    {
        public double? TransmissionFactor { get; set; }

        public GltfTextureReference TransmissionTexture { get; set; }
    }

    public sealed class KhrMaterialsVolume
    {
        public double? ThicknessFactor { get; set; }

        public GltfTextureReference ThicknessTexture { get; set; }

        public double? AttenuationDistance { get; set; }

        public double[] AttenuationColor { get; set; }
    }

    public sealed class KhrMaterialsSheen
    {
        public double[] SheenColorFactor { get; set; }

        public GltfTextureReference SheenColorTexture { get; set; }

        public double? SheenRoughnessFactor { get; set; }

        public GltfTextureReference SheenRoughnessTexture { get; set; }
    }

    public sealed class KhrMaterialsIridescence
    {
        public double? IridescenceFactor { get; set; }

        public GltfTextureReference IridescenceTexture { get; set; }

        public double? IridescenceIor { get; set; }

        public double? IridescenceThicknessMinimum { get; set; }

        public double? IridescenceThicknessMaximum { get; set; }

        public GltfTextureReference IridescenceThicknessTexture { get; set; }
    }

    public sealed class KhrMaterialsAnisotropy
    {
        public double? AnisotropyStrength { get; set; }

        public double? AnisotropyRotation { get; set; }

        public GltfTextureReference AnisotropyTexture { get; set; }
    }

    /// <summary>
    /// KHR_materials_unlit has no properties; it is written as an empty object.
    /// </summary>
    public sealed class KhrMaterialsUnlit
    {
    }
}
