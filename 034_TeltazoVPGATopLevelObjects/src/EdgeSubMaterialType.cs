/*
 * Integer codes for edge display sub-materials. Values 0 through 8 are consecutive, so Count (9)
 * can size an array with one slot per type, while Hidden sits far outside that range.
 */
namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A collection of sub-material type values.
    /// </summary>
    public class EdgeSubMaterialType
    {
        public const int Standard          = 0;
        public const int HighLighted       = 1;
        public const int Hovered           = 2;
        public const int HighLightHovered  = 3;
        public const int Lamina            = 4;
        public const int PartialCrease     = 5;
        public const int Crease            = 6;
        public const int Boundary          = 7;
        public const int Mirror            = 8;
        public const int Count             = 9;
        public const int Hidden            = int.MaxValue;
    };
}
