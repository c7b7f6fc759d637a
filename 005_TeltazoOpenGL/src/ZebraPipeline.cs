/*
 * Draws zebra-stripe surface analysis with a Vulkan pipeline that reuses the Oren-Nayar vertex
 * shader alongside a Zebra fragment shader. The Zebra constants name the orientation codes read
 * from Graphics.ZebraOrientation. EnsurePipelineResources builds the alpha-blended, depth-tested
 * pipeline once. DrawIndexed binds the layer's pipeline with the mesh's vertex and 32-bit index
 * buffers, then walks the subsets on that layer. For each it clamps the range to the uploaded
 * indices, sets push values through VulkanPipelineMaster and issues one draw, if the subset has a
 * valid mesh-flags descriptor set.
 */
using Teltazo.SolidsSharp.Core;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using System;
using System.IO;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Stripe orientation codes for Graphics.ZebraOrientation, which the zebra pipeline pushes to
    /// its shader (horizontal is the default 0).
    /// </summary>
    public static class Zebra
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;
    }

    /// <summary>
    /// Zebra stripe surface analysis pipeline.
    /// </summary>
    internal sealed class ZebraPipeline : VulkanPipeline
    {
        private static ZebraPipeline? _instance;
        /// <summary>
        /// Unlike a plain null-forgiving accessor, this fails loudly when used before any instance
        /// has been constructed.
        /// </summary>
        public static ZebraPipeline Instance => _instance ?? throw new InvalidOperationException("The Zebra pipeline has not been initialized.");
        public ZebraPipeline() : base(nameof(BuiltInVulkanEffects.Zebra))
        {
            _instance = this;
        }
        /// <summary>
        /// The same vertex shader as the Oren-Nayar pipeline, so the vertex layout built below must
        /// satisfy that shader too.
        /// </summary>
        private byte[] GetVertexShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from OrenNayer.vert
            string shaderFolder = Path.Combine("Shaders", "OrenNayer.vert.spv");
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        private byte[] GetFragmentShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from Zebra.frag
            string shaderFolder = Path.Combine("Shaders", "Zebra.frag.spv");
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        public unsafe override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
        {
            // A drawable without both GPU buffers has nothing uploaded yet, so it is skipped
            // rather than drawn from stale data.
            if (drawable.VBMesh.VulkanVBO == null || drawable.VulkanIBO == null)
                return;

            // A negative count means no upload count was recorded, so the CPU index total is used;
            // for example -1 with 300 indices gives 300.
            var uploadedIndexCount = drawable.UploadedIndexCount >= 0 ? drawable.UploadedIndexCount : drawable.Indices.Size;
            // Framebuffer size is fetched once per drawable and pushed with every subset below.
            var (drawableWidthInPixels, drawableHeightInPixels) = GetFramebufferPixelSize();
            // The model matrix is set once per drawable, and every subset's push includes it.
            VulkanPipelineMaster.SetPushModelMatrix(drawable.ObjectToWorldTransform);
            Silk.NET.Vulkan.Buffer vbo = drawable.VBMesh.VulkanVBO.Buffer;

            // The pipeline is chosen by layer; a missing or zero handle skips the whole drawable
            // before anything is bound.
            Pipeline? currentPipeline = GetPipelineForLayer(layer);
            if (currentPipeline is not { Handle: not 0 })
                return;
            Pipeline boundPipeline = currentPipeline.Value;

            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, boundPipeline);

            ulong voffset = 0;
            // Vertex binding 0 starts at offset 0 of the mesh's buffer.
            _vk.CmdBindVertexBuffers(commandBuffer, 0, 1, &vbo, &voffset);

            Silk.NET.Vulkan.Buffer ibo = drawable.VulkanIBO.Buffer;
            // Uint32 means the index buffer must hold 32-bit indices, starting at offset 0.
            _vk.CmdBindIndexBuffer(commandBuffer, ibo, 0, IndexType.Uint32);

            // A one-slot array, allocated once and reused for every subset, avoiding stackalloc
            // inside the loop.
            var maskDescriptorSetPtr = stackalloc DescriptorSet[1];
            foreach (var mesh_subset in drawable.Subsets)
            {
                // Subsets on other layers, with a negative start or with the end before the start,
                // are not drawn.
                if (mesh_subset.LayerIndexForDrawing != layer || mesh_subset.StartIndex < 0 || mesh_subset.EndIndex < mesh_subset.StartIndex)
                    continue;

                // A subset that begins past the uploaded indices has nothing on the GPU to draw.
                if (mesh_subset.StartIndex >= uploadedIndexCount)
                    continue;

                // Clamps a subset that runs past the upload; for example start 90, end 150 and 120
                // uploaded draws 90 to 120, 30 indices.
                int endIndex = Math.Min(mesh_subset.EndIndex, uploadedIndexCount);

                // Triangles keep a size of 1, while edges and vertices scale their screen size;
                // for example 2 pixels at scale 1.5 passes 3 to ToFramebufferSize.
                float sizeInPixels = 1;
                if (mesh_subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
                    sizeInPixels = ToFramebufferSize(mesh_subset.ScreenSizeInPixels * mesh_subset.ScaleFactor);
                else if (mesh_subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                    sizeInPixels = ToFramebufferSize(mesh_subset.ScreenSizeInPixels * mesh_subset.ScaleFactor);

                // The bool is pushed as a float flag, 1 when the subset overrides its color and 0
                // otherwise.
                float overrideColor = 0;
                if (mesh_subset.OverrideColor)
                    overrideColor = 1;

                // The zebra pass always pushes a fixed black and white color pair, whatever the
                // subset's own colors are.
                var colorBlack = new ColorVector4f(0,0,0, 1);
                var colorWhite = new ColorVector4f(1, 1, 1, 1);
                VulkanPipelineMaster.SetPushColors(colorBlack, colorWhite);
                VulkanPipelineMaster.SetPushPixelSize(drawableWidthInPixels, drawableHeightInPixels, sizeInPixels, overrideColor);
                // The object ID is pushed as an unsigned value for the shader.
                VulkanPipelineMaster.SetPushUniqueID((uint)mesh_subset.ObjectID);
                // Converts the subset's first index into a primitive number by dividing by indices
                // per primitive: edges 2, points 1, triangles 3, so triangles starting at index
                // 300 give base 100; other mesh types set no new base.
                if (mesh_subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
                    VulkanPipelineMaster.SetPushPrimitiveBase((uint)mesh_subset.StartIndex / 2u);
                else if (mesh_subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                    VulkanPipelineMaster.SetPushPrimitiveBase((uint)mesh_subset.StartIndex);
                else if (mesh_subset.IBMesh.MeshType == MeshPrimitiveType.MeshTriangle)
                    VulkanPipelineMaster.SetPushPrimitiveBase((uint)mesh_subset.StartIndex / 3u);
                // Both stripe settings are read for every subset, so a change in Graphics takes
                // effect on the next draw.
                int lineEvery = Graphics.ZebraLineCount;
                int orientation = Graphics.ZebraOrientation;
                // Layers above 1 shift the code by 100, so a vertical orientation of 1 is pushed
                // as 101 there.
                if(layer > 1)
                    orientation += 100; // Normals on the mesh.
                VulkanPipelineMaster.SetPushExtraData(orientation, lineEvery);

                currentPipeline = MyPipeline;
                if (currentPipeline == null)
                {
                    IwAssert.Fails();
                    return;
                }
                if (boundPipeline.Handle == 0)
                    return;

                // Bind mesh flags descriptor set
                var meshFlagsBufferInfo = mesh_subset.IBMesh.VulkanShaderFlagsSSBO;
                // A subset without a flags buffer, or with an invalid descriptor, is skipped
                // entirely, not drawn without flags.
                if (meshFlagsBufferInfo != null)
                {
                    var meshFlagsSSBO = meshFlagsBufferInfo.Value;
                    if (VulkanPipelineMaster.IsMeshFlagsDescriptorValid(in meshFlagsSSBO))
                    {
                        maskDescriptorSetPtr[0] = meshFlagsSSBO.DescriptorSet;

                        // Binds only set 2 of the shared layout and leaves any other bound sets in
                        // place.
                        Graphics.Vulkan._vk!.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, VulkanPipelineMaster.RequireSharedPipelineLayout(), 2, 1, maskDescriptorSetPtr, 0, null);

                        // fixed pins the managed array so the pointer stays valid during the push;
                        // 128 bytes is the first 32 floats.
                        fixed (float* pushData = VulkanPipelineMaster._pushModelColorsID)
                        {
                            _vk.CmdPushConstants(commandBuffer, VulkanPipelineMaster.RequireSharedPipelineLayout(), ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, 128, pushData);
                        }
                        // The clamped end is used, so the count never reaches past the uploaded
                        // indices.
                        int indexCount = endIndex - mesh_subset.StartIndex;
                        // One instance, starting at the subset's first index, with a vertex offset
                        // of 0.
                        _vk.CmdDrawIndexed(commandBuffer, (uint)indexCount, 1, (uint)mesh_subset.StartIndex, 0, 0);
                        // The draw is recorded with the same arguments passed to CmdDrawIndexed,
                        // plus the pipeline handle that was bound.
                        VulkanOverlayDiagnostics.Issued(Name, layer, false, drawable, mesh_subset, (uint)indexCount, 1, (uint)mesh_subset.StartIndex, 0, boundPipeline.Handle);
                    }
                }
            }
        }
        /// <summary>
        /// Builds once and caches the result; a missing Vulkan API or an existing non-zero handle
        /// makes the call a no-op.
        /// </summary>
        public unsafe override void EnsurePipelineResources()
        {
            if (_vk == null)
                return;
            if (MyPipeline is { Handle: not 0 })
                return;

            ShaderModule vert = CreateShaderModule(GetVertexShaderSPIRV());
            ShaderModule frag = CreateShaderModule(GetFragmentShaderSPIRV());

            var vs = CreateStandardVertexStage(vert);
            var fs = CreateStandardFragmentStage(frag);
            var stages = stackalloc PipelineShaderStageCreateInfo[] { vs, fs };

            var attrs = stackalloc VertexInputAttributeDescription[3];
            var bind = stackalloc VertexInputBindingDescription[1];
            // The attribute count is left as the helper set it, matching the Oren-Nayar vertex
            // shader used for this stage.
            var vi = CreatePointNormalUVVertexInputCreateInfo(attrs, bind);

            var ia = CreateStandardInputAssembly();

            // Viewport / scissor
            Viewport viewport = new Viewport { X = 0, Y = 0, Width = Graphics.Vulkan._swapchainExtent.Width, Height = Graphics.Vulkan._swapchainExtent.Height, MinDepth = 0f, MaxDepth = 1f };
            // No dynamic state is declared, so the current swapchain extent is fixed into the
            // pipeline until it is rebuilt.
            Rect2D scissor = new Rect2D { Offset = { X = 0, Y = 0 }, Extent = Graphics.Vulkan._swapchainExtent };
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
            // Depth testing is on, so stripes appear only on the visible surface.
            var ds = CreateSolidSectionDepthStencil(depthTestEnable: true);

            // Alpha blending
            var cba = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = true,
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

            // Every P* field points at a local on this stack frame, so the struct is valid only
            // inside this call.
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
                PDepthStencilState = &ds,
                PColorBlendState = &cb,
                Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
                RenderPass = Graphics.Vulkan._renderPass,
                Subpass = 0
            };

            var result = CreateGraphicsPipeline(in gp, out Pipeline pipeline);
            if (result != Result.Success)
                throw new Exception($"Failed to create HDRI graphics pipeline: {result}");

            // Assigned only on success, so a failed build leaves the handle unset for a later
            // retry.
            MyPipeline = pipeline;

            // Clean up modules
            _vk.DestroyShaderModule(_device, vert, null);
            // The shader modules are needed only during creation, so destroying them leaves the
            // cached pipeline usable.
            _vk.DestroyShaderModule(_device, frag, null);
        }
    }
}
