/*
 * Integer codes for vertex display sub-materials. Codes 0 to 3 match the edge codes, the
 * vertex-specific codes run from 4 to 6, and Hidden is int.MaxValue.
 */
namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A collection of sub-material type values.
    /// </summary>
    public class VertexSubMaterialType
    {
        public const int Standard          = 0;
        public const int HighLighted       = 1;
        public const int Hovered           = 2;
        public const int HighLightHovered  = 3;
        public const int Standalone        = 4;
        public const int Singularity       = 5;
        public const int IsConstrained     = 6;
        public const int Hidden            = int.MaxValue;
    };
}
