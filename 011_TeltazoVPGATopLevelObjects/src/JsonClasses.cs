/*
 * Data classes serialized with System.Text.Json into glTF texture, sampler and material-extension
 * objects, with JSON member names fixed by attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltazo.VPGATopLevelObjects
{
    public sealed class GltfTexture
    {
        [JsonPropertyName("source")]
        public int Source { get; set; }

        /// <summary>
        /// Left out of the JSON when null, so the texture uses the glTF default sampler.
        /// </summary>
        [JsonPropertyName("sampler")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Sampler { get; set; }
    }

    public sealed class GltfSampler
    {
        /// <summary>
        /// Defaults are glTF's LINEAR magnification, LINEAR_MIPMAP_LINEAR minification and REPEAT
        /// wrapping on both axes.
        /// </summary>
        [JsonPropertyName("magFilter")]
        public int MagFilter { get; set; } = 9729;

        [JsonPropertyName("minFilter")]
        public int MinFilter { get; set; } = 9987;

        [JsonPropertyName("wrapS")]
        public int WrapS { get; set; } = 10497;

        [JsonPropertyName("wrapT")]
        public int WrapT { get; set; } = 10497;
    }

    public sealed class KhrMaterialsEmissiveStrength
    {
        [JsonPropertyName("emissiveStrength")]
        public double EmissiveStrength { get; set; } = 1.0;
    }

    public sealed class KhrMaterialsIor
    {
        /// <summary>
        /// 1.5 is the extension's own default index of refraction.
        /// </summary>
        [JsonPropertyName("ior")]
        public double Ior { get; set; } = 1.5;
    }

    public sealed class KhrMaterialsDispersion
    {
        [JsonPropertyName("dispersion")]
        public double Dispersion { get; set; }
    }
}
