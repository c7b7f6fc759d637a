/*
 * Builds two Vulkan graphics pipelines from one pair of Phong shaders: an opaque one cached in
 * MyPipeline, and a blended one without depth writes, kept privately for layer 1.
 * GetPipelineForLayer sends layer 1 to the blended pipeline and every other layer to the base
 * lookup, so draw code picks the variant by layer. EnsurePipelineResources rebuilds both when
 * either is missing, destroying any leftover first. DeletePipelineResources tears both down. The
 * newest instance is published as a static singleton.
 */
using Silk.NET.Vulkan;
using System;
using System.IO;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Pipeline for Phong shader on rectangle beam nodes
    /// </summary>
    internal sealed class PhongPipeline : VulkanPipeline
    {
        /// <summary>
        /// Replaced by each constructor call; Instance yields null if nothing has been constructed
        /// yet.
        /// </summary>
        private static PhongPipeline? _instance;
        public static PhongPipeline Instance => _instance!;
        /// <summary>
        /// Second pipeline used for layer 1, with blending on and depth writes off.
        /// </summary>
        private Pipeline? _transparentPipeline;

        public PhongPipeline(): base(nameof(BuiltInVulkanEffects.Phong))
        {
            _instance = this;
        }

        private byte[] GetVertexShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from phong.vert
            string shaderFolder = Path.Combine("Shaders", "Phong.vert.spv");
            // The vertex shader does not depend on bindless support; only the fragment shader
            // below has two variants.
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        private byte[] GetFragmentShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from phong.frag
            string shaderName = Graphics.Vulkan.SupportsBindlessMaterialTextures ? "Phong.bindless.frag.spv" : "Phong.frag.spv";
            string shaderFolder = Path.Combine("Shaders", shaderName);
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }
        /// <summary>
        /// For layer 1 this can return null before EnsurePipelineResources has succeeded, so
        /// callers must cope with a missing pipeline.
        /// </summary>
        protected override Pipeline? GetPipelineForLayer(int layer)
        {
            return layer switch
            {
                1 => _transparentPipeline,
                _ => base.GetPipelineForLayer(layer)
            };
        }

        private unsafe void DestroyTransparentPipeline()
        {
            // A zero handle is treated as nothing to destroy; the field is nulled either way, so
            // calling this twice does no harm.
            if (_transparentPipeline is { Handle: not 0 } pipeline)
                _vk.DestroyPipeline(_device, pipeline, null);
            _transparentPipeline = null;
        }

        public unsafe override void EnsurePipelineResources()
        {
            if (_vk == null)
                return;
            // Both handles must be live to skip; if only one survives, both are rebuilt so the
            // pair always comes from the same shaders and state.
            if (MyPipeline is { Handle: not 0 } && _transparentPipeline is { Handle: not 0 })
                return;

            // Clearing first prevents a lone surviving pipeline from being lost when the fields
            // are overwritten at the end.
            DestroyTransparentPipeline();
            // The base version is called directly because the transparent pipeline was just
            // destroyed on the line above.
            base.DeletePipelineResources();

            ShaderModule vert = CreateShaderModule(GetVertexShaderSPIRV());
            ShaderModule frag = CreateShaderModule(GetFragmentShaderSPIRV());

            var vs = CreateStandardVertexStage(vert);
            var fs = CreateStandardFragmentStage(frag);
            var stages = stackalloc PipelineShaderStageCreateInfo[] { vs, fs };

            var attrs = stackalloc VertexInputAttributeDescription[3];
            var bind = stackalloc VertexInputBindingDescription[1];
            var vi = CreatePointNormalUVVertexInputCreateInfo(attrs, bind);

            var ia = CreateStandardInputAssembly();

            // Viewport / scissor
            Viewport viewport = new Viewport { X = 0, Y = 0, Width = Graphics.Vulkan._swapchainExtent.Width, Height = Graphics.Vulkan._swapchainExtent.Height, MinDepth = 0f, MaxDepth = 1f };
            Rect2D scissor = new Rect2D { Offset = { X = 0, Y = 0 }, Extent = Graphics.Vulkan._swapchainExtent };
            var vp = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // Match the OpenGL material path: backfaces stay visible and transparent
            // materials must not write depth when combined with floor-plane reflections.
            var rs = CreateStandardRasterizer(cullMode: CullModeFlags.None, polygonMode: PolygonMode.Fill, true);
            var ms = CreateStandardMultiSampling();
            // The opaque variant tests depth; the other settings come from the helper's defaults.
            var opaqueDepthStencil = CreateSolidSectionDepthStencil(depthTestEnable: true);
            // The transparent variant turns depth writes off, so blended surfaces do not hide what
            // is drawn after them.
            var transparentDepthStencil = CreateSolidSectionDepthStencil(depthWriteEnable: false);

            // Opaque and blended color attachments
            var opaqueCba = VulkanPipeline.CreateMaterialColorBlendAttachment(false);
            var transparentCba = VulkanPipeline.CreateMaterialColorBlendAttachment(true);

            var cb = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                LogicOpEnable = false,
                AttachmentCount = 1,
                PAttachments = &opaqueCba
            };

            var transparentColorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                LogicOpEnable = false,
                AttachmentCount = 1,
                PAttachments = &transparentCba
            };

            var gp = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vi,
                PInputAssemblyState = &ia,
                PViewportState = &vp,
                PRasterizationState = &rs,
                PMultisampleState = &ms,
                PDepthStencilState = &opaqueDepthStencil,
                PColorBlendState = &cb,
                Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
                RenderPass = Graphics.Vulkan._renderPass,
                Subpass = 0
            };

            // The first creation uses the opaque depth and blend state; gp is reused for the
            // second pipeline below.
            var result = CreateGraphicsPipeline(in gp, out Pipeline opaquePipeline);
            if (result != Result.Success)
            {
                // Nothing has been stored yet, so only the modules need releasing before the
                // exception leaves the method with both fields cleared.
                _vk.DestroyShaderModule(_device, vert, null);
                _vk.DestroyShaderModule(_device, frag, null);
                throw new Exception($"Failed to create opaque Phong graphics pipeline: {result}");
            }

            // Only depth and blend pointers change, so both pipelines share stages, vertex layout,
            // viewport, rasterizer and layout.
            gp.PDepthStencilState = &transparentDepthStencil;
            gp.PColorBlendState = &transparentColorBlend;

            result = CreateGraphicsPipeline(in gp, out Pipeline transparentPipeline);

            // Clean up modules
            _vk.DestroyShaderModule(_device, vert, null);
            _vk.DestroyShaderModule(_device, frag, null);

            if (result != Result.Success)
            {
                // Destroying the opaque pipeline keeps a failed second creation from leaking it,
                // since it was never assigned to a field.
                _vk.DestroyPipeline(_device, opaquePipeline, null);
                throw new Exception($"Failed to create transparent Phong graphics pipeline: {result}");
            }

            // Both fields are set only after both creations succeed, so afterwards they are either
            // both valid or both cleared.
            MyPipeline = opaquePipeline;
            _transparentPipeline = transparentPipeline;
        }

        /// <summary>
        /// The transparent pipeline is not owned by the base, so it is destroyed here before the
        /// base releases MyPipeline.
        /// </summary>
        public override void DeletePipelineResources()
        {
            DestroyTransparentPipeline();
            base.DeletePipelineResources();
        }
    }
}
