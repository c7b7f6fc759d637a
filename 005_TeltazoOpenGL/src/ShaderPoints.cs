/*
 * Provides a shared set of string names that primitive shader classes inherit, and a point shader
 * type that draws spheres by default. It also keeps the effect last used for points, which
 * ShaderIBMesh.AddShaderSubset reads when it adds subsets to vertex meshes.
 */
using Teltazo.SolidsSharp.Core;
namespace Teltazo.OpenGL
{
    public abstract class ShaderPrimitives
    {
        public static readonly string InColorBackStr = "inColorBack";
        public static readonly string InColorStr = "inColor";
        public static readonly string FullDiffuseStr = "FullDiffuse";
        public static readonly string TexUnitLocStr = "TexUnitLoc";
        public static readonly string RadiusStr = "Radius";
        public static readonly string ScaleStr = "Scale";
        public static readonly string NumPrimitivesStr = "NumPrimitives";
        public static readonly string ArrowsStr = "Arrows";
        public static readonly string MapRotationStr = "MapRotation";
        public static readonly string MapTiltStr = "MapTilt";
        public static readonly string QualityStr = "Quality";
        public static readonly string XRotateStr = "XRotate";
        public static readonly string YRotateStr = "YRotate";
        public static readonly string ZRotateStr = "ZRotate";
        public static readonly string EyePosStr = "EyePos";
    }

    public class ShaderPoints : ShaderPrimitives
    {
        public bool DrawAsSphere { get; set; }
        public ShaderPoints()
        {
            DrawAsSphere = true;
        }
        /// <summary>
        /// Static, so one value is shared by every ShaderPoints; new vertex-mesh subsets get
        /// FlatPoint until another effect is assigned here.
        /// </summary>
        public static BuiltInVulkanEffects LastEffectUsed = BuiltInVulkanEffects.FlatPoint;
    } // end of ShaderPoints
} // end of namespace
