/*
 * Provides the rounded-line pipeline. Each edge becomes one instance of six triangle-list
 * vertices, a two-triangle quad, drawn with the RoundedLineExpanded shader pair through the base
 * expanded-pipeline helper. The constructor publishes the object through the static Instance, and
 * EnsurePipelineResources builds the pipeline on first use.
 */
using System;
using System.IO;
using Silk.NET.Vulkan;
using static Teltazo.OpenGL.VulkanPipeline;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.OpenGL;

internal sealed class RoundedLinePipeline : VulkanPipeline
{
    /// <summary>
    /// The last constructed object wins; reading Instance before any construction throws
    /// InvalidOperationException.
    /// </summary>
    private static RoundedLinePipeline _instance;
    public static RoundedLinePipeline Instance =>
        _instance ?? throw new InvalidOperationException("The rounded-line pipeline has not been initialized.");

    public RoundedLinePipeline()
        : base("RoundedLine")
    {
        _instance = this;
    }

    public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
    {
        DrawInstancedPrimitives(
            layer,
            drawable,
            commandBuffer,
            inputPrimitiveArity: 2,   // two indices per edge
            generatedVerticesPerInstance: 6,
            generatedInstancesPerSource: 1);
    }

    public override unsafe void EnsurePipelineResources()
    {
        // Repeated calls do nothing once a pipeline with a nonzero handle exists, or while no
        // Vulkan API object is set.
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
