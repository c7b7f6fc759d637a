namespace Teltazo.OpenGL
{
    /// <summary>
    /// Per-frame counters of always-available Vulkan calls. A steady, non-zero
    /// CreateBuffer count with no matching DestroyBuffer is a memory leak: each
    /// command buffer, descriptor set and staging buffer that is created must be
    /// destroyed (or returned to a pool) once the GPU is done with it.
    /// </summary>
    public static class VulkanFrameCallCounters
    {
        public static int CreateBuffer;
        public static int DestroyBuffer;
        public static int AllocateDescriptorSets;
        public static int DeviceWaitIdle;
        public static int OnRenderCalls;
        public static int FrameSerial;

        public static void Reset()
        {
            CreateBuffer = 0;
            DestroyBuffer = 0;
            AllocateDescriptorSets = 0;
            DeviceWaitIdle = 0;
            OnRenderCalls = 0;
            // The serial keeps growing across resets so that each frame's counts can be told
            // apart.
            FrameSerial++;
        }

        public static void NoteCreateBuffer() => CreateBuffer++;
        public static void NoteDestroyBuffer() => DestroyBuffer++;
        public static void NoteAllocateDescriptorSets() => AllocateDescriptorSets++;
        public static void NoteDeviceWaitIdle() => DeviceWaitIdle++;
        public static void NoteOnRender() => OnRenderCalls++;

        public static void Dump(string label)
        {
        }
    }
}
