/*
 * Builds a Vulkan graphics pipeline for Oren-Nayar shading with per-material data, in an opaque or
 * a transparent variant fixed at construction. The flag chooses the effect name given to the base,
 * the argument passed to CreateSolidSectionDepthStencil, and whether alpha blending is on.
 * EnsurePipelineResources pairs the Oren-Nayar vertex shader with a fragment shader whose file
 * depends on bindless material texture support. It builds once and caches the handle in
 * MyPipeline. No singleton is kept, so each variant lives in its own instance.
 */
using Silk.NET.Vulkan;
using System;
using System.IO;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Pipeline for Oren-Nayar rendering with per-material properties.
    /// Used when rendering section objects with different materials.
    /// </summary>
    internal sealed class OrenNayerMaterialsPipeline : VulkanPipeline
    {
        /// <summary>
        /// Set once in the constructor; since the pipeline is built only once per instance, an
        /// opaque and a transparent pipeline need two separate instances.
        /// </summary>
        private readonly bool _transparent;
        /// <summary>
        /// true selects the OrenNayerMaterialsTransparent effect name, false selects
        /// OrenNayerMaterials; the name is the enum member's name.
        /// </summary>
        public OrenNayerMaterialsPipeline(bool transparent) : base(transparent ? nameof(BuiltInVulkanEffects.OrenNayerMaterialsTransparent) : nameof(BuiltInVulkanEffects.OrenNayerMaterials))
        {
            _transparent = transparent;
        }

        /// <summary>
        /// Gets Oren-Nayar vertex shader SPIR-V.
        /// Compile with: C:\VulkanSDK\1.4.341.0\Bin\glslangValidator.exe -V -S vert GlslToSpirv/VulkanShaders/Shaders/OrenNayer.vert -o Shaders/OrenNayer.vert.spv
        /// </summary>
        private byte[] GetOrenNayerVertexShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from OrenNayer.vert
            string shaderFolder = Path.Combine("Shaders", "OrenNayer.vert.spv");
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        private byte[] GetOrenNayerMaterialsFragmentShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from OrenNayerMaterials.frag with GLSLang
            string shaderName = Graphics.Vulkan.SupportsBindlessMaterialTextures ? "OrenNayerMaterials.bindless.frag.spv" : "OrenNayerMaterials.frag.spv";
            string shaderFolder = Path.Combine("Shaders", shaderName);
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        public override unsafe void EnsurePipelineResources()
        {
            // With no Vulkan API yet, the method returns and leaves MyPipeline unset.
            if (_vk == null)
                return;
            // A cached non-zero handle means the pipeline is built, so repeated calls do nothing.
            if (MyPipeline is { Handle: not 0 })
                return;

            ShaderModule vert = CreateShaderModule(GetOrenNayerVertexShaderSPIRV());
            ShaderModule frag = CreateShaderModule(GetOrenNayerMaterialsFragmentShaderSPIRV());

            // Declared inline on the stack so the pointer stored in PStages stays valid until the
            // method returns.
            var pStages = stackalloc PipelineShaderStageCreateInfo[]
            {
                CreateStandardVertexStage(vert),
                CreateStandardFragmentStage(frag)
            };

            var attrs = stackalloc VertexInputAttributeDescription[3];
            var bind = stackalloc VertexInputBindingDescription[1];
            // The attribute count is left as the helper set it, so every attribute it describes is
            // fed to the vertex shader.
            var vi = CreatePointNormalUVVertexInputCreateInfo(attrs, bind);

            var ia = CreateStandardInputAssembly();

            // No dynamic state is declared, so this extent is fixed into the pipeline and a
            // resized swapchain needs a rebuild.
            Viewport viewport = new Viewport { X = 0, Y = 0, Width = Graphics.Vulkan._swapchainExtent.Width, Height = Graphics.Vulkan._swapchainExtent.Height, MinDepth = 0f, MaxDepth = 1f };
            Rect2D scissor = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = Graphics.Vulkan._swapchainExtent };
            var vp = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            var rs = CreateStandardRasterizer();
            var ms = CreateStandardMultiSampling();
            // Depth setup follows the flag: the opaque variant passes true and the transparent one
            // false.
            var ds = CreateSolidSectionDepthStencil(!_transparent);

            // With blending off, the factors below are ignored and fragments overwrite the target;
            // with it on, color = src*a + dst*(1-a), so a fragment with a = 0.25 keeps 75% of the
            // color already there.
            var cba = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = _transparent,
                SrcColorBlendFactor = BlendFactor.SrcAlpha,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.One,
                DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add
            };

            var cb = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                LogicOpEnable = false,
                AttachmentCount = 1,
                PAttachments = &cba
            };

            // All P* fields point at locals of this method, so the struct must be consumed before
            // it returns.
            var gp = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = pStages,
                PVertexInputState = &vi,
                PInputAssemblyState = &ia,
                PViewportState = &vp,
                PRasterizationState = &rs,
                PMultisampleState = &ms,
                PDepthStencilState = &ds,
                PColorBlendState = &cb,
                Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
                RenderPass = Graphics.Vulkan._renderPass,
                Subpass = 0
            };

            // The result is checked only after the modules are destroyed, so both the success and
            // the failure paths release them.
            var result = CreateGraphicsPipeline(in gp, out Pipeline pipeline);
            _vk.DestroyShaderModule(_device, vert, null);
            _vk.DestroyShaderModule(_device, frag, null);
            if (result != Result.Success)
                throw new Exception($"Failed to create material Oren-Nayar graphics pipeline: {result}");
            // Assigned only on success, so a failed build leaves the handle unset and a later call
            // retries.
            MyPipeline = pipeline;
        }
    }
}
