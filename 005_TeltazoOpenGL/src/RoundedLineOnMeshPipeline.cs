/*
 * Provides the rounded-line pipeline registered as RoundedLineOnMesh. Two indices per source
 * primitive expand into six triangle-list vertices, one instance each, using the same
 * RoundedLineExpanded shader pair as RoundedLinePipeline. The constructor records itself as the
 * static Instance.
 */
using System;
using System.IO;
using Silk.NET.Vulkan;
using static Teltazo.OpenGL.VulkanPipeline;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.OpenGL;

internal sealed class RoundedLineOnMeshPipeline : VulkanPipeline
{
    /// <summary>
    /// Holds the most recently constructed object; Instance throws until a constructor has run.
    /// </summary>
    private static RoundedLineOnMeshPipeline _instance;
    public static RoundedLineOnMeshPipeline Instance =>
        _instance ?? throw new InvalidOperationException("The rounded-line-on-mesh pipeline has not been initialized.");

    public RoundedLineOnMeshPipeline()
        : base("RoundedLineOnMesh")
    {
        _instance = this;
    }

    public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
    {
        DrawInstancedPrimitives(
            layer,
            drawable,
            commandBuffer,
            inputPrimitiveArity: 2,
            generatedVerticesPerInstance: 6,
            generatedInstancesPerSource: 1);
    }
    public override unsafe void EnsurePipelineResources()
    {
        // Returns early when no Vulkan API object exists or a pipeline with a nonzero handle is
        // already built, so the pipeline is built once.
        if (_vk == null || MyPipeline.HasValue && MyPipeline.Value.Handle != 0)
        {
            return;
        }

        var vertShaderModule = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "RoundedLineExpanded.vert.spv")));
        var fragShaderModule = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "RoundedLineExpanded.frag.spv")));

        MyPipeline = CreateExpandedRenderPipeline(vertShaderModule, fragShaderModule, PrimitiveTopology.TriangleList);

        _vk.DestroyShaderModule(_device, vertShaderModule, null);
        _vk.DestroyShaderModule(_device, fragShaderModule, null);
    }
}
