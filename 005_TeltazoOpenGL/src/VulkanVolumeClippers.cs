/*
 * Collects the volume clippers of visible meshes that use the z-buffer and are not gizmos, and
 * packs them into one float array. That array lives in a host-visible storage buffer bound at
 * binding 6 of the shared global descriptor set. Prepare maps each visible subset's object id to
 * its mesh's clipper array and returns early when that map is unchanged. Otherwise it builds a
 * four-float header, a four-float entry per object, per-object index lists, one 32-float record
 * per distinct field, and shared grid distance arrays. It uploads only when the array differs from
 * Snapshot, growing the buffer and rewriting the descriptor when needed, then bumps Revision;
 * Destroy frees the buffer and resets all state.
 */
using System.Numerics;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace Teltazo.OpenGL;

internal static class VulkanVolumeClippers
{
    /// <summary>
    /// Holds the last uploaded array; it starts at the four-float header size to match the initial
    /// 16-byte buffer and is replaced only after a successful upload.
    /// </summary>
    internal static float[] Snapshot { get; private set; } = new float[4];
    internal static ulong Revision { get; private set; }
    private static BufferInfo? buffer;
    /// <summary>
    /// Buffer size in bytes; zero until RequireBuffer runs, and it only grows afterwards.
    /// </summary>
    private static ulong capacity;
    /// <summary>
    /// Object id and clipper array pairs from the last Prepare that reached the build step,
    /// compared key by key and element by element to skip rebuilding.
    /// </summary>
    private static KeyValuePair<int, VolumeClipperField[]>[] previousTargets = [];

    /// <summary>
    /// On first use this creates a 16-byte buffer, room for the four-float header, and writes a
    /// four-float span so it holds data before any Prepare upload.
    /// </summary>
    internal static BufferInfo RequireBuffer()
    {
        if (buffer != null)
        {
            return buffer;
        }
        capacity = 16;
        Graphics.Vulkan.CreateHostVisibleBuffer(capacity, BufferUsageFlags.StorageBufferBit, out Buffer resource, out VulkanMemoryAllocation allocation);
        buffer = new()
        {
            Buffer = resource,
            Allocation = allocation
        };
        Graphics.Vulkan.UploadData(allocation, resource, stackalloc float[4]);
        return buffer;
    }

    internal static ulong Size => capacity;

    internal static void Prepare(IEnumerable<ShaderIBMesh> meshes)
    {
        SortedDictionary<int, VolumeClipperField[]> targets = new();
        foreach (ShaderIBMesh mesh in meshes)
        {
            if (mesh.NoZBuffer || mesh.DrawAsGizmo || mesh.VolumeClippers.Length == 0)
            {
                continue;
            }
            foreach (ShaderIBSubset subset in mesh.Subsets)
            {
                if (subset.Visible)
                {
                    // Ids ascend in the SortedDictionary; when two meshes share an object id, the
                    // later mesh's clippers replace the earlier ones.
                    targets[subset.ObjectID] = mesh.VolumeClippers;
                }
            }
        }
        // The same ids with element-equal clipper arrays as last time means there is nothing to
        // rebuild.
        if (targets.Count == previousTargets.Length &&
            targets.Zip(previousTargets).All(pair => pair.First.Key == pair.Second.Key && pair.First.Value.AsSpan().SequenceEqual(pair.Second.Value)))
        {
            return;
        }

        // The header is the object count followed by three unused zeros.
        List<float> values = new(4 + targets.Count * 4) { targets.Count, 0f, 0f, 0f };
        // Reserve a contiguous id-indexed range for every mesh.
        values.AddRange(new float[targets.Count * 4]);
        Dictionary<VolumeClipperField, int> offsets = new(ReferenceEqualityComparer.Instance);
        Dictionary<VolumeClipperGrid, int> distanceOffsets = new(ReferenceEqualityComparer.Instance);
        int metadataOffset = 4;

        foreach ((int objectId, VolumeClipperField[] clippers) in targets)
        {
            // Each entry is id, start of its index list, clipper count, and an unused zero.
            // Example: one object 7 with one gridless clipper gives header 1,0,0,0, entry 7,8,1,0,
            // a list at 8 holding 9, and a record at 9 to 40, for 41 floats in total.
            values[metadataOffset] = objectId;
            values[metadataOffset + 1] = values.Count;
            values[metadataOffset + 2] = clippers.Length;
            metadataOffset += 4;
            int listOffset = values.Count;
            values.AddRange(new float[clippers.Length]);

            for (int i = 0; i < clippers.Length; i++)
            {
                VolumeClipperField field = clippers[i];
                // Fields are deduplicated by reference, so a clipper shared by several objects
                // gets one record and each list points at it.
                if (!offsets.TryGetValue(field, out int offset))
                {
                    offset = values.Count;
                    offsets.Add(field, offset);
                    Matrix4x4 matrix = field.WorldToLocal;
                    // Each 32-float record holds the matrix row by row, size and shape, the
                    // transparencies, fade distance and invert flag, then two four-float grid
                    // slots that default to zeros and 1,1,1,0 when there is no grid.
                    values.AddRange([
                        matrix.M11, matrix.M12, matrix.M13, matrix.M14,
                        matrix.M21, matrix.M22, matrix.M23, matrix.M24,
                        matrix.M31, matrix.M32, matrix.M33, matrix.M34,
                        matrix.M41, matrix.M42, matrix.M43, matrix.M44,
                        field.Size.X, field.Size.Y, field.Size.Z, field.Shape,
                        field.StartTransparency, field.EndTransparency, field.FadeDistance, field.Invert ? 1f : 0f,
                        0, 0, 0, 0,
                        1, 1, 1, 0]);
                    if (field.Grid is VolumeClipperGrid grid)
                    {
                        // Distance arrays are likewise stored once per grid instance.
                        if (!distanceOffsets.TryGetValue(grid, out int distanceOffset))
                        {
                            distanceOffset = values.Count;
                            distanceOffsets.Add(grid, distanceOffset);
                            values.AddRange(grid.Distances);
                        }
                        values[offset + 24] = grid.Minimum.X;
                        values[offset + 25] = grid.Minimum.Y;
                        values[offset + 26] = grid.Minimum.Z;
                        values[offset + 27] = distanceOffset;
                        values[offset + 28] = grid.Step.X;
                        values[offset + 29] = grid.Step.Y;
                        values[offset + 30] = grid.Step.Z;
                        values[offset + 31] = 65;
                    }
                }
                values[listOffset + i] = offset;
            }
        }
        // Keeps the array below 2^24 (16,777,216), the limit up to which a float holds every
        // integer exactly, so the stored offsets stay exact.
        const int maximumValues = 16_000_000;
        if (values.Count > maximumValues)
        {
            throw new InvalidOperationException("Volume clipper distance fields exceed the viewport buffer limit.");
        }

        float[] replacement = [.. values];
        // When content matches the last upload, only the targets are remembered and Revision stays
        // unchanged.
        if (Snapshot.AsSpan().SequenceEqual(replacement))
        {
            previousTargets = [.. targets];
            return;
        }

        // This check is reached only when new data will be written into the buffer.
        if (!Graphics.Vulkan.IsFramePreparationSynchronized)
        {
            throw new InvalidOperationException(
                "Volume clipper updates require the pre-frame resource gate.");
        }

        ulong requiredBytes = (ulong)replacement.Length * sizeof(float);
        Graphics.Vulkan._vk.GetPhysicalDeviceProperties(Graphics.Vulkan._physicalDevice, out PhysicalDeviceProperties properties);
        // Byte size is checked against the device's storage buffer range before any buffer is
        // created.
        if (requiredBytes > properties.Limits.MaxStorageBufferRange)
        {
            throw new NotSupportedException("Too many volume clippers for this GPU.");
        }

        RequireBuffer();
        // The buffer grows to the exact required size and never shrinks; a smaller array is
        // written into the front of a larger buffer.
        if (requiredBytes > capacity)
        {
            BufferInfo old = buffer!;
            Graphics.Vulkan.CreateHostVisibleBuffer(requiredBytes, BufferUsageFlags.StorageBufferBit, out Buffer resource, out VulkanMemoryAllocation allocation);
            buffer = new()
            {
                Buffer = resource,
                Allocation = allocation
            };
            capacity = requiredBytes;
            // A buffer replacement requires rewriting the descriptor binding.
            UpdateDescriptor();
            // The old buffer is deleted only after the descriptor points at the new one.
            Graphics.Vulkan.DeleteBuffer(old);
        }
        Graphics.Vulkan.UploadData(buffer!.Allocation, buffer.Buffer, replacement.AsSpan());
        Snapshot = replacement;
        Revision++;
        previousTargets = [.. targets];
    }
    /// <summary>
    /// Points binding 6 of the shared global set at the whole buffer, since Range is capacity. It
    /// does nothing while that set is absent, and it creates the buffer if needed.
    /// </summary>
    internal static unsafe void UpdateDescriptor()
    {
        if (VulkanPipelineMaster.SharedGlobalDescriptorSet is not DescriptorSet descriptorSet)
        {
            return;
        }
        DescriptorBufferInfo info = new()
        {
            Buffer = RequireBuffer().Buffer,
            Range = capacity
        };
        WriteDescriptorSet write = new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = descriptorSet,
            DstBinding = 6,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.StorageBuffer,
            PBufferInfo = &info,
        };
        Graphics.Vulkan._vk.UpdateDescriptorSets(Graphics.Vulkan._device, 1, &write, 0, null);
    }
    /// <summary>
    /// Increments Revision so holders of the old snapshot see a change, and resets Snapshot and
    /// previousTargets so the next Prepare with visible clippers uploads into a newly created
    /// buffer.
    /// </summary>
    internal static void Destroy()
    {
        if (buffer is BufferInfo resource)
        {
            Graphics.Vulkan.DeleteBuffer(resource);
        }
        buffer = null;
        capacity = 0;
        Snapshot = new float[4];
        Revision++;
        previousTargets = [];
    }
}
