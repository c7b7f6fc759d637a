using Silk.NET.Vulkan;
using Teltazo.OpenGL;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// Parts of 005's Vulkan renderer that work without a GPU: its shader colours.
/// </summary>
public sealed class VulkanRendererPartsTests
{
    [Fact]
    public void ScalingAnOpaqueColourDimsItAndKeepsItOpaque()
    {
        ColorVector4f dimmed = new ColorVector4f(1f, 0.4f, 0f, 1f).Scale(0.5f);

        Assert.Equal((0.5f, 0.2f, 0f, 1f), (dimmed.R, dimmed.G, dimmed.B, dimmed.A));
    }
}
