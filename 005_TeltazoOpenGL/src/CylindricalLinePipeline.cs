/*
 * Builds and draws the cylindrical-line pipeline. DrawIndexed treats every two indices as one
 * source primitive, and the base class generates one instance of 96 triangle-list vertices (32
 * triangles) for each. EnsurePipelineResources loads the two SPIR-V files, builds the pipeline
 * through the shared expanded-pipeline helper, and then frees the shader modules.
 */
using System.IO;
using Silk.NET.Vulkan;
using static Teltazo.OpenGL.VulkanPipeline;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.OpenGL;

internal sealed class CylindricalLinePipeline : VulkanPipeline
{
    public CylindricalLinePipeline()
        : base("CylindricalLine")
    {
    }

    public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
    {
        DrawInstancedPrimitives(
            layer,
            drawable,
            commandBuffer,
            inputPrimitiveArity: 2,
            generatedVerticesPerInstance: 96,
            generatedInstancesPerSource: 1);
    }

    public override unsafe void EnsurePipelineResources()
    {
        // Nothing to do without a Vulkan API object, or when a pipeline with a nonzero handle
        // already exists, so repeated calls cost nothing.
        if (_vk == null || MyPipeline.HasValue && MyPipeline.Value.Handle != 0)
        {
            return;
        }

        var vertShaderModule = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "CylindricalLineExpanded.vert.spv")));
        var fragShaderModule = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "CylindricalLine.frag.spv")));

        MyPipeline = CreateExpandedRenderPipeline(vertShaderModule, fragShaderModule, PrimitiveTopology.TriangleList);

        _vk.DestroyShaderModule(_device, vertShaderModule, null);
        _vk.DestroyShaderModule(_device, fragShaderModule, null);
    }
}
