/*
 * Builds the cylindrical-line picking pipeline by giving the inherited build its own vertex and
 * fragment SPIR-V. The base pipeline checks for this type and switches to storage-fetch vertex
 * input with no bound vertex attributes.
 */
using Silk.NET.Vulkan;
using System.IO;

namespace Teltazo.OpenGL
{
    public class PickingCylindricalLinePipeline : PickingTrianglePipeline
    {
        public PickingCylindricalLinePipeline() : base("Picking Cylindrical Line") { }

        public override byte[] GetPickingVertexShaderSPIRV() =>
            LoadSpirv(Path.Combine("Shaders", "CylindricalLineExpanded.vert.spv"));

        public override byte[] GetPickingFragmentShaderSPIRV() =>
            LoadSpirv(Path.Combine("Shaders", "PickCylindricalLine.frag.spv"));

        /// <summary>
        /// The call matches the other expanded pickers. Only the second and fourth arguments
        /// differ, and those set the count and vertex total per instance.
        /// </summary>
        public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
        {
            // Emit 96 vertices per cylindrical line segment instance.
            DrawInstancedPrimitives(layer, drawable, commandBuffer, 2, 96, 1);
        }
    }
}
