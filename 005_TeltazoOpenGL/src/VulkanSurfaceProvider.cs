using System;
using System.Collections.Generic;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;

namespace Teltazo.OpenGL;

// IVulkanSurfaceProvider is declared once, in GraphicsHelper.cs (the fuller copy, with PixelSize and IsAlive).

/// <summary>Common validity and ownership state for native surface providers.</summary>
public abstract class NativeVulkanSurfaceProvider : IVulkanSurfaceProvider
{
    /// <summary>
    /// Zero is the marker for a window that is gone. The constructor rejects zero, so only
    /// Invalidate can set it.
    /// </summary>
    protected nint NativeHandle { get; private set; }

    public bool IsAlive => NativeHandle != 0;

    /// <summary>Framebuffer pixel width and height supplied by the native window.</summary>
    public (int Width, int Height) PixelSize { get; private set; }

    protected NativeVulkanSurfaceProvider(nint handle, int width, int height)
    {
        if (handle == 0)
            throw new ArgumentException("A live native handle is required.", nameof(handle));
        NativeHandle = handle;
        // This runs the same liveness and positive-size checks as a resize, so a provider is never
        // built with a zero-sized surface.
        UpdatePixelSize(width, height);
    }

    /// <summary>Update dimensions from native resize events. Dimensions must be valid device pixels.</summary>
    public void UpdatePixelSize(int width, int height)
    {
        ThrowIfUnavailable();
        // Both dimensions are checked, but the exception always names width, even when only the
        // height is out of range.
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width), "Surface dimensions must be positive pixels.");
        PixelSize = (width, height);
    }

    /// <summary>Mark the adopted native window invalid. This never disposes the provider's native resource.</summary>
    public void Invalidate() => NativeHandle = 0;

    public abstract IReadOnlyList<string> RequiredInstanceExtensions { get; }
    public abstract SurfaceKHR CreateSurface(Vk api, Instance instance);

    protected void ThrowIfUnavailable() =>
        ObjectDisposedException.ThrowIf(!IsAlive, this);
}

/// <summary>
/// Wraps a CAMetalLayer* and creates a VkSurfaceKHR with VK_EXT_metal_surface.
/// This does not own or release the layer.
/// </summary>
public sealed class MetalVulkanSurfaceProvider : NativeVulkanSurfaceProvider
{
    /// <summary>
    /// The instance must be created with these names enabled before CreateSurface is called, or the
    /// extension lookup will fail.
    /// </summary>
    private static readonly IReadOnlyList<string> Extensions = Array.AsReadOnly(
    [
        KhrSurface.ExtensionName,
        ExtMetalSurface.ExtensionName,
    ]);

    public override IReadOnlyList<string> RequiredInstanceExtensions => Extensions;

    public MetalVulkanSurfaceProvider(nint metalLayer, int width, int height)
        : base(metalLayer, width, height)
    {
    }

    public override unsafe SurfaceKHR CreateSurface(Vk api, Instance instance)
    {
        ThrowIfUnavailable();
        // The platform is checked before the extension lookup, so on other systems the error names
        // the platform and not a missing loader.
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("A CAMetalLayer surface requires macOS.");
        if (!api.TryGetInstanceExtension<ExtMetalSurface>(instance, out var metal))
            throw new NotSupportedException("VK_EXT_metal_surface is unavailable. Install or bundle the Vulkan loader and MoltenVK.");

        // Disposing the extension wrapper does not destroy the surface that is returned; the
        // caller owns that handle and must destroy it.
        using (metal)
        {
            var createInfo = new MetalSurfaceCreateInfoEXT
            {
                SType = StructureType.MetalSurfaceCreateInfoExt,
                PLayer = (nint*)NativeHandle,
            };
            var result = metal.CreateMetalSurface(instance, ref createInfo, null, out var surface);
            if (result != Result.Success)
                throw new InvalidOperationException($"Creating the Metal Vulkan surface failed: {result}");
            return surface;
        }
    }
}
