/*
 * Builds the flat-point picking pipeline from the shared picking base. It supplies its own
 * expanded vertex and fragment shaders and draws six vertices per point instance. The base treats
 * this type as a storage-fetch picker, so no per-vertex attributes are bound.
 */
using Silk.NET.Vulkan;
using System.IO;

namespace Teltazo.OpenGL
{
    public class PickingFlatPointPipeline : PickingTrianglePipeline
    {
        public PickingFlatPointPipeline() : base("Picking Flat Point") { }

        public override byte[] GetPickingVertexShaderSPIRV() =>
            LoadSpirv(Path.Combine("Shaders", "FlatPointExpanded.vert.spv"));

        public override byte[] GetPickingFragmentShaderSPIRV() =>
            LoadSpirv(Path.Combine("Shaders", "PickFlatPointExpanded.frag.spv"));

        /// <summary>
        /// Passes 1 where the line pickers pass 2. The six vertices give one quad per point.
        /// </summary>
        public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
        {
            // Emit two triangles (6 vertices) per point instance.
            DrawInstancedPrimitives(layer, drawable, commandBuffer, 1, 6, 1);
        }
    }
}
