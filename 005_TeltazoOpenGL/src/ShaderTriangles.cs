/*
 * Triangle drawing settings, with one static last-used effect shared by every instance.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL{
    public class ShaderTriangles : ShaderPrimitives{
        public static BuiltInVulkanEffects LastEffectUsed;
    }
}
