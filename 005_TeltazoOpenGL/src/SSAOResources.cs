/*
 * Holds the Vulkan objects for a screen-space ambient occlusion pipeline: G-buffer images, SSAO
 * and blur targets, a kernel buffer, a noise image, descriptor layouts and sets, framebuffers and
 * render passes. It also holds CPU-side sample-kernel and noise arrays. Initialize fills the
 * kernel first and the noise second, and both draw from one shared Random, so the order of calls
 * decides the values each gets. The Vulkan handles are public fields set from outside the class,
 * and the class only destroys them, in Cleanup.
 */
using Silk.NET.Vulkan;
using System;
using System.Numerics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Resources for Screen-Space Ambient Occlusion
    /// </summary>
    public class SSAOResources
    {
        /// <summary>
        /// Side length of the square noise pattern, so NoiseData holds 16 * 16 = 256 entries.
        /// </summary>
        private const int NoiseSize = 16;

        // G-Buffer resources
        public Image GBufferPosition;
        public VulkanMemoryAllocation GBufferPositionAllocation;
        public ImageView GBufferPositionView;
        
        public Image GBufferNormal;
        public VulkanMemoryAllocation GBufferNormalAllocation;
        public ImageView GBufferNormalView;
        
        public Image GBufferAlbedo;
        public VulkanMemoryAllocation GBufferAlbedoAllocation;
        public ImageView GBufferAlbedoView;
        
        public Image GBufferDepth;
        public VulkanMemoryAllocation GBufferDepthAllocation;
        public ImageView GBufferDepthView;

        // SSAO resources
        public Image SSAOTexture;
        public VulkanMemoryAllocation SSAOTextureAllocation;
        public ImageView SSAOTextureView;

        public Image SSAOBlurTexture;
        public VulkanMemoryAllocation SSAOBlurTextureAllocation;
        public ImageView SSAOBlurTextureView;

        // Kernel and Noise
        public Buffer SSAOKernelBuffer;
        public VulkanMemoryAllocation SSAOKernelAllocation;
        
        public Image NoiseTexture;
        public VulkanMemoryAllocation NoiseTextureAllocation;
        public ImageView NoiseTextureView;

        // Descriptor sets
        public DescriptorSetLayout GBufferDescriptorLayout;
        public DescriptorSetLayout SSAODescriptorLayout;
        public DescriptorSetLayout BlurDescriptorLayout;
        public DescriptorSetLayout CompositeDescriptorLayout;
        public DescriptorPool SSAODescriptorPool;
        public DescriptorSet GBufferDescriptorSet;
        public DescriptorSet SSAODescriptorSet;
        public DescriptorSet BlurHorizontalDescriptorSet;
        public DescriptorSet BlurVerticalDescriptorSet;
        public DescriptorSet CompositeDescriptorSet;

        // Framebuffers
        public Framebuffer GBufferFramebuffer;
        public Framebuffer SSAOFramebuffer;
        public Framebuffer BlurFramebuffer;

        // Render passes
        public RenderPass GBufferRenderPass;
        public RenderPass SSAORenderPass;
        public RenderPass BlurRenderPass;

        // Parameters
        public float Radius = 0.5f;
        public float Bias = 0.025f;
        /// <summary>
        /// Must not exceed 128, the length of SampleKernel, or GenerateSampleKernel throws
        /// IndexOutOfRangeException. A smaller value leaves the trailing kernel entries at zero.
        /// </summary>
        public int KernelSize = 128;
        public Vector4[] SampleKernel = new Vector4[128]; // Use Vector4 for alignment, max size
        public Vector3[] NoiseData = new Vector3[NoiseSize * NoiseSize]; // 16x16 noise texture
        /// <summary>
        /// Shared by both generators, so a second Initialize call continues the same sequence and
        /// produces different kernel and noise values from the first call.
        /// </summary>
        private Random _random = new Random(7349); // Fixed seed for deterministic kernel generation

        /// <summary>
        /// Fills the first KernelSize entries with points in the +z hemisphere, each with w = 0.
        /// The direction is a unit vector, and its length is a lerp of the squared index fraction,
        /// so samples cluster near the origin. For KernelSize 128, i = 0 gives fraction 0.00390625,
        /// squared about 0.0000153, length about 0.005. i = 127 gives 0.99609375, squared about
        /// 0.99220, length 0.005 + 0.995 * 0.99220, about 0.99224.
        /// </summary>
        public void GenerateSampleKernel()
        {
            for (int i = 0; i < KernelSize; ++i)
            {
                // Deterministic sphere sampling using spherical coordinates
                float phi = (float)(_random.NextDouble() * Math.PI * 2.0);
                // NextDouble is in [0, 1), so cos(theta) equals sqrt(u) and is never negative.
                // This keeps every sample on the z >= 0 side.
                float theta = (float)Math.Acos(Math.Sqrt(_random.NextDouble())); // Cosine-weighted hemisphere
                
                // Convert spherical to Cartesian coordinates
                float sinTheta = (float)Math.Sin(theta);
                float cosTheta = (float)Math.Cos(theta);
                float sinPhi = (float)Math.Sin(phi);
                float cosPhi = (float)Math.Cos(phi);
                
                var sample = new Vector3(sinTheta * cosPhi, sinTheta * sinPhi, cosTheta);
                
                // Scale samples for distance distribution
                float scale = (i + 0.5f) / KernelSize;
                // Better distribution: more samples closer to the fragment
                scale = Lerp(0.005f, 1.0f, scale * scale);
                
                // The direction has unit length, so after this multiply the sample's length equals
                // scale exactly.
                sample *= scale;
                SampleKernel[i] = new Vector4(sample, 0.0f);
            }
        }

        /// <summary>
        /// Each entry is a unit vector in the xy-plane with z = 0. The random draws come after the
        /// 2 * KernelSize draws taken by GenerateSampleKernel when Initialize runs, so changing
        /// KernelSize also changes the noise.
        /// </summary>
        public void GenerateNoiseTexture()
        {
            for (int i = 0; i < NoiseSize * NoiseSize; ++i)
            {
                // Generate noise rotations deterministically
                float angle = (float)(_random.NextDouble() * Math.PI * 2.0);
                var noise = new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0.0f);
                NoiseData[i] = noise;
            }
        }

        /// <summary>
        /// Unclamped; t outside [0, 1] extrapolates. GenerateSampleKernel only passes t in (0, 1).
        /// </summary>
        private float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }


        /// <summary>
        /// The kernel must be generated before the noise, because both consume the same random
        /// sequence in turn.
        /// </summary>
        public void Initialize()
        {
            GenerateSampleKernel();
            GenerateNoiseTexture();
        }

        /// <summary>
        /// Each object is destroyed only if its handle is nonzero or its allocation is valid, so
        /// objects that were never created are skipped. For every image, the view is destroyed
        /// first, then the image, then its memory is freed. Freed allocations are reset to default
        /// so that IsValid reports them as released.
        /// </summary>
        public unsafe void Cleanup(Vk vk, Device device)
        {
            if (NoiseTextureView.Handle != 0) vk.DestroyImageView(device, NoiseTextureView, null);
            if (NoiseTexture.Handle != 0) vk.DestroyImage(device, NoiseTexture, null);
            if (NoiseTextureAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(NoiseTextureAllocation); NoiseTextureAllocation = default; }
            
            if (GBufferPositionView.Handle != 0) vk.DestroyImageView(device, GBufferPositionView, null);
            if (GBufferPosition.Handle != 0) vk.DestroyImage(device, GBufferPosition, null);
            if (GBufferPositionAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(GBufferPositionAllocation); GBufferPositionAllocation = default; }
            
            if (GBufferNormalView.Handle != 0) vk.DestroyImageView(device, GBufferNormalView, null);
            if (GBufferNormal.Handle != 0) vk.DestroyImage(device, GBufferNormal, null);
            if (GBufferNormalAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(GBufferNormalAllocation); GBufferNormalAllocation = default; }
            
            if (GBufferAlbedoView.Handle != 0) vk.DestroyImageView(device, GBufferAlbedoView, null);
            if (GBufferAlbedo.Handle != 0) vk.DestroyImage(device, GBufferAlbedo, null);
            if (GBufferAlbedoAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(GBufferAlbedoAllocation); GBufferAlbedoAllocation = default; }
            
            if (GBufferDepthView.Handle != 0) vk.DestroyImageView(device, GBufferDepthView, null);
            if (GBufferDepth.Handle != 0) vk.DestroyImage(device, GBufferDepth, null);
            if (GBufferDepthAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(GBufferDepthAllocation); GBufferDepthAllocation = default; }
            
            if (SSAOTextureView.Handle != 0) vk.DestroyImageView(device, SSAOTextureView, null);
            if (SSAOTexture.Handle != 0) vk.DestroyImage(device, SSAOTexture, null);
            if (SSAOTextureAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(SSAOTextureAllocation); SSAOTextureAllocation = default; }
            
            if (SSAOBlurTextureView.Handle != 0) vk.DestroyImageView(device, SSAOBlurTextureView, null);
            if (SSAOBlurTexture.Handle != 0) vk.DestroyImage(device, SSAOBlurTexture, null);
            if (SSAOBlurTextureAllocation.IsValid) { Graphics.Vulkan.FreeImageAllocation(SSAOBlurTextureAllocation); SSAOBlurTextureAllocation = default; }
            
            // The kernel buffer's destruction is reported to NoteDestroyBuffer just before the
            // Vulkan call. Its memory goes through FreeBufferAllocation rather than the image
            // variant used above.
            if (SSAOKernelBuffer.Handle != 0) { VulkanFrameCallCounters.NoteDestroyBuffer(); vk.DestroyBuffer(device, SSAOKernelBuffer, null); } if (SSAOKernelAllocation.IsValid) { Graphics.Vulkan.FreeBufferAllocation(SSAOKernelAllocation); SSAOKernelAllocation = default; }
            
            // Framebuffers are destroyed before the render passes they were built against.
            if (GBufferFramebuffer.Handle != 0) vk.DestroyFramebuffer(device, GBufferFramebuffer, null);
            if (SSAOFramebuffer.Handle != 0) vk.DestroyFramebuffer(device, SSAOFramebuffer, null);
            if (BlurFramebuffer.Handle != 0) vk.DestroyFramebuffer(device, BlurFramebuffer, null);
            
            if (GBufferRenderPass.Handle != 0) vk.DestroyRenderPass(device, GBufferRenderPass, null);
            if (SSAORenderPass.Handle != 0) vk.DestroyRenderPass(device, SSAORenderPass, null);
            if (BlurRenderPass.Handle != 0) vk.DestroyRenderPass(device, BlurRenderPass, null);
            
            // In Vulkan, destroying a descriptor pool releases the sets allocated from it, so none
            // of the DescriptorSet fields are freed one by one. The layouts are destroyed after
            // the pool.
            if (SSAODescriptorPool.Handle != 0) vk.DestroyDescriptorPool(device, SSAODescriptorPool, null);
            if (GBufferDescriptorLayout.Handle != 0) vk.DestroyDescriptorSetLayout(device, GBufferDescriptorLayout, null);
            if (SSAODescriptorLayout.Handle != 0) vk.DestroyDescriptorSetLayout(device, SSAODescriptorLayout, null);
            if (BlurDescriptorLayout.Handle != 0) vk.DestroyDescriptorSetLayout(device, BlurDescriptorLayout, null);
            if (CompositeDescriptorLayout.Handle != 0) vk.DestroyDescriptorSetLayout(device, CompositeDescriptorLayout, null);
        }
    }
}
