/*
 * Holds two unsigned 64-bit values, Primary and Secondary, compared by value.
 */
namespace Teltazo.OpenGL
{
    internal readonly record struct VulkanRtSceneSourceStamp(
        ulong Primary,
        ulong Secondary);
}
