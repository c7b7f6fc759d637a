/*
 * Sets up the Vulkan ray tracing side of the backend: a storage image the size of the swapchain,
 * one descriptor set for an acceleration structure, that image and three storage buffers, and a
 * ray tracing pipeline with a three-record shader binding table. It also parses an OBJ model into
 * drawable triangle meshes, scaled and placed against the world up axis, and reads a diffuse
 * colour and transparency from an MTL file into shared fields. The storage image view has to exist
 * before the descriptor set is built, because binding 1 is written from _rtStorageImageView. The
 * descriptor set layout has to exist before the pipeline, whose layout is made from it. Scene
 * teardown frees the acceleration structures and geometry buffers and drops the CPU mesh copies
 * that TryGetRtCpuMesh hands out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        /// <summary>
        /// Creates the image that the raygen shader writes into, one sample, optimal tiling and
        /// device-local memory. Storage use lets shaders write it, and transfer-source use lets it
        /// be copied out afterwards.
        /// </summary>
        private void CreateRayTracingStorageImage()
        {
            CreateImage(
                _swapchainExtent.Width,
                _swapchainExtent.Height,
                _swapchainImageFormat,
                SampleCountFlags.Count1Bit,
                ImageTiling.Optimal,
                ImageUsageFlags.StorageBit | ImageUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.DeviceLocalBit,
                out _rtStorageImage,
                out _rtStorageImageAllocation);

            _rtStorageImageView = CreateImageView(_rtStorageImage, _swapchainImageFormat, ImageAspectFlags.ColorBit);
            // A new image starts with no known layout, so the flag is reset each time the image is
            // recreated.
            _rtStorageImageLayoutInitialized = false;
        }

        /// <summary>
        /// Builds a five-binding layout, a pool sized for exactly that one set, and allocates the
        /// set. Only binding 1, the storage image, is written here. Bindings 0, 2, 3 and 4 are not
        /// written by this method. Any failing Vulkan call throws, and objects created before the
        /// failure are left in their fields.
        /// </summary>
        private void CreateRayTracingDescriptorSetLayoutAndPool()
        {
            var bindings = new DescriptorSetLayoutBinding[]
            {
                new DescriptorSetLayoutBinding
                {
                    // Binding 0 is the acceleration structure, visible to raygen and closest-hit.
                    // Bindings 2 to 4 are storage buffers visible only to closest-hit, and binding
                    // 1 only to raygen.
                    Binding = 0,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.AccelerationStructureKhr,
                    StageFlags = ShaderStageFlags.RaygenBitKhr | ShaderStageFlags.ClosestHitBitKhr
                },
                new DescriptorSetLayoutBinding
                {
                    Binding = 1,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageImage,
                    StageFlags = ShaderStageFlags.RaygenBitKhr
                },
                new DescriptorSetLayoutBinding
                {
                    Binding = 2,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    StageFlags = ShaderStageFlags.ClosestHitBitKhr
                },
                new DescriptorSetLayoutBinding
                {
                    Binding = 3,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    StageFlags = ShaderStageFlags.ClosestHitBitKhr
                },
                new DescriptorSetLayoutBinding
                {
                    Binding = 4,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    StageFlags = ShaderStageFlags.ClosestHitBitKhr
                }
            };

            unsafe
            {
                // Pinning the managed array keeps PBindings valid while CreateDescriptorSetLayout
                // reads it.
                fixed (DescriptorSetLayoutBinding* bindingsPtr = bindings)
                {
                    var layoutInfo = new DescriptorSetLayoutCreateInfo
                    {
                        SType = StructureType.DescriptorSetLayoutCreateInfo,
                        BindingCount = (uint)bindings.Length,
                        PBindings = bindingsPtr
                    };

                    var layoutResult =
                        _vk.CreateDescriptorSetLayout(_device, in layoutInfo, null, out _rtDescriptorSetLayout);
                    if (layoutResult != Result.Success)
                    {
                        throw new Exception($"Failed to create RT descriptor set layout: {layoutResult}");
                    }

                    // Pool sizes mirror the layout: 1 acceleration structure, 1 storage image and
                    // 3 storage buffers for bindings 2, 3 and 4. With MaxSets = 1 the pool can
                    // hold this one set and nothing more.
                    var poolSizes = stackalloc[]
                    {
                        new DescriptorPoolSize
                        {
                            Type = DescriptorType.AccelerationStructureKhr,
                            DescriptorCount = 1
                        },
                        new DescriptorPoolSize
                        {
                            Type = DescriptorType.StorageImage,
                            DescriptorCount = 1
                        },
                        new DescriptorPoolSize
                        {
                            Type = DescriptorType.StorageBuffer,
                            DescriptorCount = 3
                        }
                    };

                    // PoolSizeCount must match the three entries of the stackalloc above, or
                    // Vulkan would read past them or skip one.
                    var poolInfo = new DescriptorPoolCreateInfo
                    {
                        SType = StructureType.DescriptorPoolCreateInfo,
                        MaxSets = 1,
                        PoolSizeCount = 3,
                        PPoolSizes = poolSizes
                    };

                    var poolResult = _vk.CreateDescriptorPool(_device, in poolInfo, null, out _rtDescriptorPool);
                    if (poolResult != Result.Success)
                    {
                        throw new Exception($"Failed to create RT descriptor pool: {poolResult}");
                    }

                    // The field is copied into a local so its address can be taken, because a
                    // field of a class instance cannot be addressed with & outside a fixed block.
                    var setLayout = _rtDescriptorSetLayout;
                    var allocInfo = new DescriptorSetAllocateInfo
                    {
                        SType = StructureType.DescriptorSetAllocateInfo,
                        DescriptorPool = _rtDescriptorPool,
                        DescriptorSetCount = 1,
                        PSetLayouts = &setLayout
                    };

                    // The call is counted before it is made, so a failing allocation is counted
                    // too.
                    VulkanFrameCallCounters.NoteAllocateDescriptorSets();
                    var allocResult = _vk.AllocateDescriptorSets(_device, in allocInfo, out _rtDescriptorSet);
                    if (allocResult != Result.Success)
                    {
                        throw new Exception($"Failed to allocate RT descriptor set: {allocResult}");
                    }

                    // The descriptor declares General layout, which is the layout a storage image
                    // must be in when shaders access it.
                    var imageInfo = new DescriptorImageInfo
                    {
                        ImageLayout = ImageLayout.General,
                        ImageView = _rtStorageImageView
                    };
                    var write = new WriteDescriptorSet
                    {
                        SType = StructureType.WriteDescriptorSet,
                        DstSet = _rtDescriptorSet,
                        DstBinding = 1,
                        DescriptorCount = 1,
                        DescriptorType = DescriptorType.StorageImage,
                        PImageInfo = &imageInfo
                    };
                    // One write and no copies; the null pointer goes with the zero copy count.
                    _vk.UpdateDescriptorSets(_device, 1, in write, 0, null);
                }
            }
        }

        /// <summary>
        /// Returns the GPU virtual address of the buffer, which the shader binding table regions
        /// below are built from. The buffer must have been created with ShaderDeviceAddressBit, as
        /// the table buffer is.
        /// </summary>
        private unsafe ulong GetBufferDeviceAddress(Silk.NET.Vulkan.Buffer buffer)
        {
            var info = new BufferDeviceAddressInfo
            {
                SType = StructureType.BufferDeviceAddressInfo,
                Buffer = buffer
            };
            return _vk.GetBufferDeviceAddress(_device, &info);
        }

        /// <summary>
        /// Parses a Wavefront OBJ file into one drawable mesh per object that has triangles. The
        /// whole model shares one scale and centre. On a missing file, zero vertices or any
        /// exception, it returns without changing _rtObjMeshes.
        /// </summary>
        /// <summary>
        /// The OBJ normal at index normal, or the face normal when the corner names none (-1).
        /// </summary>
        private static (float x, float y, float z) GetObjVertexNormal(int normal, List<(float x, float y, float z)> normals,
            float faceX, float faceY, float faceZ) =>
            normal >= 0 ? normals[normal] : (faceX, faceY, faceZ);

        /// <summary>
        /// Appends one unshared corner: the position moved by the centre and scaled, its normal, a
        /// zero texture coordinate and the next index.
        /// </summary>
        private static void AddObjRtVertex((float x, float y, float z) position, (float x, float y, float z) normal,
            float scale, float centerX, float centerY, float centerZ,
            IwTArray<IwVector3f> positions, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> uvs, IwTArray<int> indices)
        {
            // The index is the position count before the append, so corners are never shared and
            // indices run 0, 1, 2 for the first triangle, 3, 4, 5 for the second, and so on.
            indices.Add(positions.Size);
            // For example, with centre (1, 2, 1) and scale 0.5, the position (3, 4, 1) becomes (1,
            // 1, 0).
            positions.Add(new IwVector3f((position.x - centerX) * scale, (position.y - centerY) * scale, (position.z - centerZ) * scale));
            normals.Add(new IwVector3f(normal.x, normal.y, normal.z));
            uvs.Add(new IwVector3f(0f, 0f, 0f));
        }

        /// <summary>
        /// Reads the whole file in one pass, collecting positions, normals and fan-triangulated
        /// faces per object while tracking the bounding box of accepted vertices. It then turns
        /// each object with triangles into one ShaderVBMesh draw object. Every object in the file
        /// shares the global position list, so indices in a later object can point at vertices
        /// declared earlier.
        /// </summary>
        private void TryBuildDrawableMeshesForObj(string objPath)
        {
            if (string.IsNullOrWhiteSpace(objPath) || !File.Exists(objPath))
            {
                return;
            }

            try
            {
                var positions = new List<(float x, float y, float z)>();
                var normalsSrc = new List<(float x, float y, float z)>();

                float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;

                var objects = new List<ObjObjectData>();
                // Faces before any "o" line go into this default object. If it gets no faces it
                // yields no mesh later.
                var current = new ObjObjectData("default");
                objects.Add(current);

                foreach (var line in File.ReadLines(objPath))
                {
                    // After trimming, each tag must be followed by a space to match. So "vt"
                    // lines, groups, smoothing and material lines all fall through and are
                    // ignored.
                    var parts = line.Trim();
                    if (parts.Length == 0 || parts.StartsWith("#"))
                    {
                        continue;
                    }

                    if (parts.StartsWith("o ", StringComparison.OrdinalIgnoreCase))
                    {
                        current = new ObjObjectData(parts.Length > 2 ? parts.Substring(2).Trim() : $"object{objects.Count}");
                        objects.Add(current);
                        continue;
                    }

                    if (parts.StartsWith("v ", StringComparison.OrdinalIgnoreCase))
                    {
                        var tokens = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Extra components, such as a w value, are ignored. A line with fewer than
                        // three numbers or a bad number is dropped entirely, so it takes no index
                        // in the position list.
                        if (tokens.Length >= 4 &&
                            float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                            float.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                            float.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                        {
                            positions.Add((x, y, z));
                            // The box only grows from accepted vertices, so it bounds exactly the
                            // positions that faces can refer to.
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                            if (z < minZ) minZ = z;
                            if (x > maxX) maxX = x;
                            if (y > maxY) maxY = y;
                            if (z > maxZ) maxZ = z;
                        }
                        continue;
                    }

                    if (parts.StartsWith("vn ", StringComparison.OrdinalIgnoreCase))
                    {
                        var tokens = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length >= 4 &&
                            float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var nx) &&
                            float.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var ny) &&
                            float.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var nz))
                        {
                            // Normals follow the same rule as positions: a malformed line takes no
                            // index.
                            normalsSrc.Add((nx, ny, nz));
                        }
                        continue;
                    }

                    if (parts.StartsWith("f ", StringComparison.OrdinalIgnoreCase))
                    {
                        var tokens = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // tokens[0] is "f", so fewer than four tokens means fewer than three
                        // corners.
                        if (tokens.Length < 4)
                        {
                            continue;
                        }

                        var face = new List<(int v, int vn)>(tokens.Length - 1);
                        for (int i = 1; i < tokens.Length; i++)
                        {
                            // A corner is "v", "v/vt", "v//vn" or "v/vt/vn". Only the position
                            // (fp[0]) and the normal (fp[2]) are used; the texture index is
                            // ignored.
                            var fp = tokens[i].Split('/');
                            if (fp.Length == 0 || !int.TryParse(fp[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var vi))
                            {
                                continue;
                            }

                            // OBJ indices start at 1, and negative ones count back from the
                            // vertices read so far. With 10 positions, 3 maps to 2 and -1 maps to
                            // 9. An index of 0 maps to 10, which the range check rejects.
                            int v0 = vi > 0 ? vi - 1 : positions.Count + vi;
                            // A corner with a bad index is dropped on its own, and the remaining
                            // corners still form the face.
                            if (v0 < 0 || v0 >= positions.Count)
                            {
                                continue;
                            }

                            int n0 = -1;
                            if (fp.Length >= 3 && !string.IsNullOrWhiteSpace(fp[2]) &&
                                int.TryParse(fp[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ni))
                            {
                                // Normal indices use the same 1-based and negative rules. An
                                // out-of-range or missing normal becomes -1, which later selects
                                // the face normal.
                                n0 = ni > 0 ? ni - 1 : normalsSrc.Count + ni;
                                if (n0 < 0 || n0 >= normalsSrc.Count)
                                {
                                    n0 = -1;
                                }
                            }

                            face.Add((v0, n0));
                        }

                        // Dropped corners can leave fewer than three, and then the face adds
                        // nothing.
                        if (face.Count < 3)
                        {
                            continue;
                        }

                        // Fan triangulation from the first corner: corners a, b, c, d, e give
                        // (a,b,c), (a,c,d), (a,d,e), which is n − 2 triangles for n corners.
                        for (int i = 2; i < face.Count; i++)
                        {
                            var i0 = face[0];
                            var i1 = face[i - 1];
                            var i2 = face[i];
                            current.Triangles.Add(new[] { i0, i1, i2 });
                        }
                    }
                }

                // With no accepted vertex the method returns before _rtObjMeshes is touched, so
                // the previous meshes stay.
                if (positions.Count == 0)
                {
                    return;
                }

                // The largest box extent is mapped to 5 units. For x 0..2, y 0..10 and z −1..1,
                // maxDim is 10 and the scale is 0.1 × 5 = 0.5. A single point or a zero-size box
                // gives a scale of 5.
                float sx = maxX - minX;
                float sy = maxY - minY;
                float sz = maxZ - minZ;
                float maxDim = Math.Max(sx, Math.Max(sy, sz));
                float scale = maxDim > 0.0f ? (1.0f / maxDim) : 1.0f;
                scale = scale * 5.0f;
                // On the up axis the origin is the box minimum, or the maximum when up points the
                // negative way, so the model starts at zero and extends along the up direction.
                // The other two axes are centred. With up +Y and y from 2 to 12, centerY is 2, and
                // a vertex at y = 12 lands at (12 − 2) × 0.5 = 5.
                int up = ViewportGroundGeometry.AxisIndex(_rtWorldUpAxis);
                float upSign = ViewportGroundGeometry.DirectionSign(_rtWorldUpAxis);
                bool invertUp = upSign < 0f;
                float centerX = up == 0 ? (invertUp ? maxX : minX) : (0.5f * (minX + maxX));
                float centerY = up == 1 ? (invertUp ? maxY : minY) : (0.5f * (minY + maxY));
                float centerZ = up == 2 ? (invertUp ? maxZ : minZ) : (0.5f * (minZ + maxZ));

                // The old meshes are cleared only once the file has produced vertices.
                _rtObjMeshes.Clear();

                foreach (var obj in objects)
                {
                    // Objects without triangles, including an unused default object, produce no
                    // mesh.
                    if (obj.Triangles.Count == 0)
                    {
                        continue;
                    }

                    // Capacity is three entries per triangle, because every corner gets its own
                    // vertex.
                    var posOut = new IwTArray<IwVector3f>(obj.Triangles.Count * 3);
                    var nrmOut = new IwTArray<IwVector3f>(obj.Triangles.Count * 3);
                    var uvOut = new IwTArray<IwVector3f>(obj.Triangles.Count * 3);
                    var idxOut = new IwTArray<int>(obj.Triangles.Count * 3);

                    foreach (var tri in obj.Triangles)
                    {
                        var t0 = tri[0];
                        var t1 = tri[1];
                        var t2 = tri[2];
                        var p0 = positions[t0.Position];
                        var p1 = positions[t1.Position];
                        var p2 = positions[t2.Position];

                        // The face normal is (p1 − p0) × (p2 − p0), so counter-clockwise corners
                        // face the viewer. For p0 = (0,0,0), p1 = (1,0,0) and p2 = (0,1,0), the
                        // edges (1,0,0) and (0,1,0) give (0,0,1). The raw positions are used,
                        // which gives the same direction as the scaled and shifted ones because
                        // the scale is uniform and positive.
                        float ex1 = p1.x - p0.x;
                        float ey1 = p1.y - p0.y;
                        float ez1 = p1.z - p0.z;
                        float ex2 = p2.x - p0.x;
                        float ey2 = p2.y - p0.y;
                        float ez2 = p2.z - p0.z;
                        float fnx = ey1 * ez2 - ez1 * ey2;
                        float fny = ez1 * ex2 - ex1 * ez2;
                        float fnz = ex1 * ey2 - ey1 * ex2;
                        float flen = (float)Math.Sqrt(fnx * fnx + fny * fny + fnz * fnz);
                        // A near-zero length means a degenerate triangle, so the normal falls back
                        // to +Y to avoid dividing by almost nothing.
                        if (flen > 1e-6f)
                        {
                            fnx /= flen;
                            fny /= flen;
                            fnz /= flen;
                        }
                        else
                        {
                            fnx = 0.0f;
                            fny = 1.0f;
                            fnz = 0.0f;
                        }

                        // A corner's OBJ normal is used exactly as stored, without being
                        // normalized or scaled.
                        var n0 = GetObjVertexNormal(t0.Normal, normalsSrc, fnx, fny, fnz);
                        var n1 = GetObjVertexNormal(t1.Normal, normalsSrc, fnx, fny, fnz);
                        var n2 = GetObjVertexNormal(t2.Normal, normalsSrc, fnx, fny, fnz);

                        AddObjRtVertex(p0, n0, scale, centerX, centerY, centerZ, posOut, nrmOut, uvOut, idxOut);
                        AddObjRtVertex(p1, n1, scale, centerX, centerY, centerZ, posOut, nrmOut, uvOut, idxOut);
                        AddObjRtVertex(p2, n2, scale, centerX, centerY, centerZ, posOut, nrmOut, uvOut, idxOut);
                    }

                    // Each object becomes one triangle mesh with a single drawable instance,
                    // filled with positions and normals and then with the sequential indices.
                    var drawableMesh = new ShaderVBMesh(MeshPrimitiveType.MeshTriangle);
                    var drawObject = drawableMesh.AddDrawableInstance(null, MeshPrimitiveType.MeshTriangle, null);
                    drawableMesh.AddUVTriangles(posOut, nrmOut, null, null);
                    drawObject.SetIndices(idxOut);
                    // All OBJ meshes get the same light grey 0.9 diffuse and specular material,
                    // then the built-in effect.
                    var diffuse = new IwVector3f(0.9f, 0.9f, 0.9f);
                    var specular = new IwVector3f(0.9f, 0.9f, 0.9f);
                    drawObject.SetMaterial(0, diffuse, specular, 0);
                    drawObject.SetMaterial(0, BuiltInVulkanEffects.OrenNayer);
                    // An identity transform, because the scale and centring are already applied to
                    // the positions.
                    float[] identity =
                    {
                        1.0f, 0.0f, 0.0f, 0.0f,
                        0.0f, 1.0f, 0.0f, 0.0f,
                        0.0f, 0.0f, 1.0f, 0.0f,
                        0.0f, 0.0f, 0.0f, 1.0f
                    };
                    drawObject.SetObjectToWorldTransformFrom(identity);
                    _rtObjMeshes.Add(drawObject);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Succeeds only when there are at least three vertex floats and three indices, and the
        /// normals array is the same length as the vertex array. The stored arrays themselves are
        /// returned, not copies. Otherwise it returns false with empty arrays, which is also the
        /// result after DestroyRayTracingScene nulls the arrays.
        /// </summary>
        public bool TryGetRtCpuMesh(out float[] vertices, out uint[] indices, out float[] normals)
        {
            if (_rtLastVerticesCpu != null && _rtLastVerticesCpu.Length >= 3 &&
                _rtLastIndicesCpu != null && _rtLastIndicesCpu.Length >= 3 &&
                _rtLastNormalsCpu != null && _rtLastNormalsCpu.Length == _rtLastVerticesCpu.Length)
            {
                vertices = _rtLastVerticesCpu;
                indices = _rtLastIndicesCpu;
                normals = _rtLastNormalsCpu;
                return true;
            }

            vertices = Array.Empty<float>();
            indices = Array.Empty<uint>();
            normals = Array.Empty<float>();
            return false;
        }

        /// <summary>
        /// Scans the whole file without tracking material blocks, so the last valid Kd line and the
        /// last valid d or Tr line win, whichever material they belong to. The colour is set only
        /// when a Kd line carries all three numbers, and each channel is clamped to 0..1.
        /// </summary>
        private void LoadRtMaterialFromMtl(string mtlPath)
        {
            // A missing file leaves the colour and transparency unchanged. There is no catch here,
            // so read errors reach the caller.
            if (!File.Exists(mtlPath))
            {
                return;
            }

            float? kdR = null;
            float? kdG = null;
            float? kdB = null;
            float? transparency = null;

            foreach (var line in File.ReadLines(mtlPath))
            {
                var parts = line.Trim();
                if (parts.Length == 0 || parts.StartsWith("#"))
                {
                    continue;
                }

                if (parts.StartsWith("Kd ", StringComparison.OrdinalIgnoreCase))
                {
                    var tokens = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 4 &&
                        float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) &&
                        float.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) &&
                        float.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                    {
                        kdR = r;
                        kdG = g;
                        kdB = b;
                    }
                    continue;
                }

                if (parts.StartsWith("d ", StringComparison.OrdinalIgnoreCase))
                {
                    var tokens = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2 &&
                        float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    {
                        // "d" is opacity, so it is stored as is.
                        transparency = d;
                    }
                    continue;
                }

                if (parts.StartsWith("Tr ", StringComparison.OrdinalIgnoreCase))
                {
                    var tokens = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2 &&
                        float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var tr))
                    {
                        // "Tr" is transparency, so it is turned into opacity here. The variable
                        // always holds opacity, whichever of the two lines came last.
                        transparency = 1.0f - tr;
                    }
                }
            }

            if (kdR.HasValue && kdG.HasValue && kdB.HasValue)
            {
                _rtSphereColorR = Math.Clamp(kdR.Value, 0.0f, 1.0f);
                _rtSphereColorG = Math.Clamp(kdG.Value, 0.0f, 1.0f);
                _rtSphereColorB = Math.Clamp(kdB.Value, 0.0f, 1.0f);
            }

            if (transparency.HasValue)
            {
                // Turns opacity back into transparency: d 0.8 gives 0.2, and Tr 0.3 gives opacity
                // 0.7, which gives 0.3.
                _rtSphereTransparency = Math.Clamp(1.0f - transparency.Value, 0.0f, 1.0f);
            }
        }

        /// <summary>
        /// Does nothing without ray tracing support, or when a pipeline already exists, so a second
        /// call returns early. Stage indices 0, 1 and 2 are raygen, miss and closest-hit. The
        /// groups refer to those indices, and the group order is also the record order in the
        /// shader binding table. Any failing step throws.
        /// </summary>
        private unsafe void CreateRayTracingPipelineAndSbt()
        {
            if (!_rayTracingSupported || _vk == null || _khrRayTracingPipeline == null)
            {
                return;
            }

            if (_rtPipeline.Handle != 0)
            {
                return;
            }

            // Each module only has to live until the pipeline is created; the modules are
            // destroyed at the end.
            var raygenModule = CreateShaderModule(GetRayGenShaderSPIRV());
            var missModule = CreateShaderModule(GetRayMissShaderSPIRV());
            var chitModule = CreateShaderModule(GetRayClosestHitShaderSPIRV());

            // All three stages use "main" as the entry point.
            var stages = stackalloc PipelineShaderStageCreateInfo[3];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.RaygenBitKhr,
                Module = raygenModule,
                PName = (byte*)Marshal.StringToHGlobalAnsi("main")
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.MissBitKhr,
                Module = missModule,
                PName = (byte*)Marshal.StringToHGlobalAnsi("main")
            };
            stages[2] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.ClosestHitBitKhr,
                Module = chitModule,
                PName = (byte*)Marshal.StringToHGlobalAnsi("main")
            };

            // uint.MaxValue is VK_SHADER_UNUSED_KHR. Group 0 is the raygen general group, group 1
            // the miss general group, and group 2 a triangle hit group with only a closest-hit
            // shader.
            var groups = stackalloc RayTracingShaderGroupCreateInfoKHR[3];
            groups[0] = new RayTracingShaderGroupCreateInfoKHR
            {
                SType = StructureType.RayTracingShaderGroupCreateInfoKhr,
                Type = RayTracingShaderGroupTypeKHR.GeneralKhr,
                GeneralShader = 0,
                ClosestHitShader = uint.MaxValue,
                AnyHitShader = uint.MaxValue,
                IntersectionShader = uint.MaxValue
            };
            groups[1] = new RayTracingShaderGroupCreateInfoKHR
            {
                SType = StructureType.RayTracingShaderGroupCreateInfoKhr,
                Type = RayTracingShaderGroupTypeKHR.GeneralKhr,
                GeneralShader = 1,
                ClosestHitShader = uint.MaxValue,
                AnyHitShader = uint.MaxValue,
                IntersectionShader = uint.MaxValue
            };
            groups[2] = new RayTracingShaderGroupCreateInfoKHR
            {
                SType = StructureType.RayTracingShaderGroupCreateInfoKhr,
                Type = RayTracingShaderGroupTypeKHR.TrianglesHitGroupKhr,
                GeneralShader = uint.MaxValue,
                ClosestHitShader = 2,
                AnyHitShader = uint.MaxValue,
                IntersectionShader = uint.MaxValue
            };

            var setLayouts = stackalloc DescriptorSetLayout[1] { _rtDescriptorSetLayout };
            // One push constant block the size of RtCameraPushConstants, shared by the raygen and
            // closest-hit stages from offset 0.
            var pushConstantRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.RaygenBitKhr | ShaderStageFlags.ClosestHitBitKhr,
                Offset = 0,
                Size = (uint)sizeof(RtCameraPushConstants)
            };
            var pipelineLayoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = setLayouts,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushConstantRange
            };

            var layoutResult = _vk.CreatePipelineLayout(_device, in pipelineLayoutInfo, null, out _rtPipelineLayout);
            if (layoutResult != Result.Success)
            {
                throw new Exception($"Failed to create RT pipeline layout: {layoutResult}");
            }

            // Uses the device's recursion limit, falling back to 1 when it reads 0, because a
            // depth of 0 would allow no trace calls in the pipeline.
            var maxRecursion = _rtPipelineProps.MaxRayRecursionDepth;
            if (maxRecursion == 0)
            {
                maxRecursion = 1;
            }

            var pipelineInfo = new RayTracingPipelineCreateInfoKHR
            {
                SType = StructureType.RayTracingPipelineCreateInfoKhr,
                StageCount = 3,
                PStages = stages,
                GroupCount = 3,
                PGroups = groups,
                MaxPipelineRayRecursionDepth = maxRecursion,
                Layout = _rtPipelineLayout
            };

            Pipeline createdPipeline;
            // No deferred operation and no pipeline cache; one pipeline is created.
            var pipelineResult = _khrRayTracingPipeline.CreateRayTracingPipelines(
                _device,
                default,
                default,
                1,
                &pipelineInfo,
                null,
                &createdPipeline);
            if (pipelineResult != Result.Success)
            {
                throw new Exception($"Failed to create RT pipeline: {pipelineResult}");
            }

            _rtPipeline = createdPipeline;

            const uint groupCount = 3;
            // Works out the table record stride. The handle size is rounded up to the handle
            // alignment and then to the group base alignment; Vulkan makes both alignments powers
            // of two, which the bitmask rounding relies on. With a 32-byte handle, 32-byte handle
            // alignment and 64-byte base alignment, the stride is 64, the records sit at 0, 64 and
            // 128, and the buffer is 192 bytes.
            var handleSizeAligned = _rtPipelineProps.ShaderGroupHandleSize;
            var handleAlignment = _rtPipelineProps.ShaderGroupHandleAlignment;
            // A zero alignment would turn the mask into zero, so the handle size is used in its
            // place.
            if (handleAlignment == 0)
            {
                handleAlignment = handleSizeAligned;
            }
            var groupStride = (handleSizeAligned + handleAlignment - 1) & ~(handleAlignment - 1);
            // Each region starts at a multiple of the stride, so the stride is also rounded up to
            // the shader group base alignment.
            var baseAlignment = Math.Max(handleAlignment, _rtPipelineProps.ShaderGroupBaseAlignment);
            groupStride = (groupStride + baseAlignment - 1) & ~(baseAlignment - 1);

            // The driver returns the three handles tightly packed, handle-size bytes each.
            var handlesSize = (int)(groupCount * handleSizeAligned);
            var handles = new byte[handlesSize];
            fixed (byte* handlesPtr = handles)
            {
                var handlesResult = _khrRayTracingPipeline.GetRayTracingShaderGroupHandles(
                    _device,
                    _rtPipeline,
                    0,
                    groupCount,
                    (nuint)handlesSize,
                    handlesPtr);
                if (handlesResult != Result.Success)
                {
                    throw new Exception($"Failed to get RT shader group handles: {handlesResult}");
                }
            }

            var sbtSize = (int)(groupCount * groupStride);
            var sbtData = new byte[sbtSize];
            for (int i = 0; i < (int)groupCount; i++)
            {
                // Each handle is copied to the start of its stride slot, and the padding after it
                // stays zero.
                System.Buffer.BlockCopy(handles, i * (int)handleSizeAligned, sbtData, i * (int)groupStride, (int)handleSizeAligned);
            }

            // The table lives in device-local memory and is filled by a transfer, so it needs
            // TransferDstBit, and ShaderDeviceAddressBit for the address query below.
            CreateBuffer(
                (ulong)sbtSize,
                BufferUsageFlags.ShaderBindingTableBitKhr | BufferUsageFlags.ShaderDeviceAddressBit | BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.DeviceLocalBit,
                out _rtSbtBuffer,
                out _rtSbtAllocation);
            UploadBufferData(sbtData, _rtSbtBuffer, (ulong)sbtSize);

            // The raygen region's size must equal its stride, and it holds one record. The miss
            // and hit regions also hold one record each, at one and two strides. The callable
            // region is empty because there are no callable shaders.
            var sbtAddress = GetBufferDeviceAddress(_rtSbtBuffer);
            var stride = (ulong)groupStride;

            _rtSbtRaygenRegion = new StridedDeviceAddressRegionKHR
            {
                DeviceAddress = sbtAddress,
                Stride = stride,
                Size = stride
            };
            _rtSbtMissRegion = new StridedDeviceAddressRegionKHR
            {
                DeviceAddress = sbtAddress + stride,
                Stride = stride,
                Size = stride
            };
            _rtSbtHitRegion = new StridedDeviceAddressRegionKHR
            {
                DeviceAddress = sbtAddress + (stride * 2),
                Stride = stride,
                Size = stride
            };
            _rtSbtCallableRegion = new StridedDeviceAddressRegionKHR
            {
                DeviceAddress = 0,
                Stride = 0,
                Size = 0
            };

            // A pipeline does not need its shader modules after creation, so they are released
            // here.
            _vk.DestroyShaderModule(_device, raygenModule, null);
            _vk.DestroyShaderModule(_device, missModule, null);
            _vk.DestroyShaderModule(_device, chitModule, null);
        }

        /// <summary>
        /// Returns with nothing freed when the acceleration structure extension is missing.
        /// Otherwise the TLAS goes first, because it refers to the BLAS, and each acceleration
        /// structure is destroyed before the buffer that backs it. Every handle and allocation is
        /// reset to default, so a second call skips what is already gone.
        /// </summary>
        private unsafe void DestroyRayTracingScene()
        {
            if (_khrAccelerationStructure == null)
            {
                return;
            }

            if (_rtTlas.Handle != 0)
            {
                _khrAccelerationStructure.DestroyAccelerationStructure(_device, _rtTlas, null);
                _rtTlas = default;
            }
            // Dropping the CPU copies makes TryGetRtCpuMesh return false until new data is stored.
            _rtLastVerticesCpu = null;
            _rtLastIndicesCpu = null;
            _rtLastNormalsCpu = null;

            // For each buffer, the Vulkan buffer is destroyed first and then its memory allocation
            // is freed.
            if (_rtTlasBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _rtTlasBuffer, null);
                _rtTlasBuffer = default;
            }
            if (_rtTlasAllocation.IsValid)
            {
                FreeBufferAllocation(_rtTlasAllocation);
                _rtTlasAllocation = default;
            }

            if (_rtBlas.Handle != 0)
            {
                _khrAccelerationStructure.DestroyAccelerationStructure(_device, _rtBlas, null);
                _rtBlas = default;
            }
            if (_rtBlasBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _rtBlasBuffer, null);
                _rtBlasBuffer = default;
            }
            if (_rtBlasAllocation.IsValid)
            {
                FreeBufferAllocation(_rtBlasAllocation);
                _rtBlasAllocation = default;
            }

            if (_rtInstanceBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _rtInstanceBuffer, null);
                _rtInstanceBuffer = default;
            }
            if (_rtInstanceAllocation.IsValid)
            {
                FreeBufferAllocation(_rtInstanceAllocation);
                _rtInstanceAllocation = default;
            }

            if (_rtVertexBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _rtVertexBuffer, null);
                _rtVertexBuffer = default;
            }
            if (_rtVertexAllocation.IsValid)
            {
                FreeBufferAllocation(_rtVertexAllocation);
                _rtVertexAllocation = default;
            }
            if (_rtIndexBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _rtIndexBuffer, null);
                _rtIndexBuffer = default;
            }
            if (_rtIndexAllocation.IsValid)
            {
                FreeBufferAllocation(_rtIndexAllocation);
                _rtIndexAllocation = default;
            }
            if (_rtNormalBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _rtNormalBuffer, null);
                _rtNormalBuffer = default;
            }
            if (_rtNormalAllocation.IsValid)
            {
                FreeBufferAllocation(_rtNormalAllocation);
                _rtNormalAllocation = default;
            }
            // Clears the OBJ draw objects too, so the scene holds nothing after teardown.
            _rtObjMeshes.Clear();
        }

        /// <summary>
        /// The settings folder under the user's application data is created if it does not exist,
        /// so a later write has a directory to go into.
        /// </summary>
        private static string GetRtObjSettingsPath()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPGAGraphics_SilkNet");
            Directory.CreateDirectory(root);
            return Path.Combine(root, "rt_last_obj.txt");
        }

        /// <summary>
        /// A null path is written as an empty file. Any failure, including in creating the folder,
        /// is swallowed, so saving never throws.
        /// </summary>
        private static void SaveLastRtObjPath(string objPath)
        {
            try
            {
                File.WriteAllText(GetRtObjSettingsPath(), objPath ?? string.Empty);
            }
            catch
            {
            }
        }
    }
}
