/*
 * Builds the rounded-line picking pipeline from the shared picking base. It supplies its own
 * vertex and fragment shaders and draws one six-vertex quad per segment instance. The base
 * recognizes this type and uses storage-fetch vertex input instead of bound attributes.
 */
using Silk.NET.Vulkan;
using System.IO;

namespace Teltazo.OpenGL
{
    public class PickingRoundedLinePipeline : PickingTrianglePipeline
    {
        public PickingRoundedLinePipeline() : base("Picking Rounded Line") { }

        public override byte[] GetPickingVertexShaderSPIRV() =>
            LoadSpirv(Path.Combine("Shaders", "PickRoundedLineExpanded.vert.spv"));

        public override byte[] GetPickingFragmentShaderSPIRV() =>
            LoadSpirv(Path.Combine("Shaders", "PickRoundedLineExpanded.frag.spv"));

        /// <summary>
        /// Uses the same vertex count as the flat-point picker but passes 2 instead of 1, matching
        /// the cylindrical line picker.
        /// </summary>
        public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
        {
            // Emit a two-triangle quad (6 vertices) per line segment instance.
            DrawInstancedPrimitives(layer, drawable, commandBuffer, 2, 6, 1);
        }
    }
}
