/*
 * Plain records pair three 64-bit buffer addresses with a vertex stride and index count, and hold
 * per-primitive front and back colours with a metadata block.
 */
using System.Numerics;

namespace Teltazo.OpenGL;

internal struct VulkanRtInstanceData
{
    internal ulong VertexAddress, IndexAddress, PrimitiveAddress;
    internal uint VertexStrideBytes, IndexCount;
}

internal struct VulkanRtPrimitiveData
{
    internal Vector4 FrontColor, BackColor;
    internal GpuUInt4 Meta;
}
