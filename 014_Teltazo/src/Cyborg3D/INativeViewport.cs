/*
 * Defines the members a native viewport exposes: its platform handle, a Vulkan surface provider,
 * resizing, cursor setting and disposal.
 */
using Avalonia.Input;
using Avalonia.Platform;
using System;
using Teltazo.OpenGL;


namespace Teltazo.Cyborg3D
{
    internal interface INativeViewport : IDisposable
    {
        IPlatformHandle Handle { get; }
        IVulkanSurfaceProvider Surface { get; }

        void Resize(int pixelWidth, int pixelHeight, double renderScaling);
        void SetCursor(Cursor cursor);
    }
}
