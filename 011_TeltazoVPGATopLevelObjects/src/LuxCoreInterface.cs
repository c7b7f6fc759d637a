/*
 * Streams the visible scene to a LuxCore controller process: first a camera update, then one mesh
 * per extracted subset together with its material, then volume clipper data, and finally an apply
 * request. Each message is a 4-byte little-endian length, a UTF-8 JSON header and, for meshes, the
 * raw vertex, normal, UV and index bytes, answered by a length-prefixed JSON reply. The camera and
 * mesh messages here open a fresh TCP connection each, or hand the header and payload to
 * LuxCoreSender's capture when it is capturing. SendMeshesToLuxCore drives the walk over objects,
 * caches, drawable meshes and subsets and calls SendOneMesh for each subset. SendOneMesh moves
 * geometry into Z-up world space, then turns the material definition into Disney, glossy2, matte,
 * glass, mix or layered car-paint nodes, sending each texture and helper material before the
 * material that names it.
 */
using System.Buffers.Binary;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.OpenGL;
using System.IO;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Numerics;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Has no fields besides two constants and every member is static, so each call works only from
    /// its arguments, the global context and LuxCoreSender's current port and capture state.
    /// </summary>
    public class LuxCoreInterface
    {

        /// <summary>
        /// Loopback host used for both direct TCP connections in this class; the port comes from
        /// LuxCoreSender.CurrentPort, not from the constant below.
        /// </summary>
        const string LuxCoreHost = "127.0.0.1";
        /// <summary>
        /// Default controller port; the readiness check and bundled launcher only know this port,
        /// so SendMeshesToLuxCore refuses to auto-start for any other port.
        /// </summary>
        const int LuxCorePort = 8765;

        /// <summary>
        /// Used for every texture slot, not only diffuse: it yields an absolute path only when the
        /// map names a file that currently exists, so later sends never reference missing files.
        /// </summary>
        private static string? GetExistingDiffuseTexturePath(IwTextureMap? texture) 
        {
            if (string.IsNullOrWhiteSpace(texture?.FileName))
            {
                return null;
            }
 
            try
            {
                // GetFullPath resolves a relative FileName against the process's current
                // directory, so the same relative name can resolve differently if that directory
                // changes.
                string path = Path.GetFullPath(texture.FileName);
                return File.Exists(path) ? path : null;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return null;
            }
        }


        // Returns a LuxCore texture handle when LuxCore can load the texture file, otherwise null.
        private static string? TrySendImageMapTexture(string textureName, string? imageFile, double gamma,
            bool invertGreenChannel = false, bool isNormalMap = false, string channel = "default")
        {
            if (string.IsNullOrWhiteSpace(imageFile))
            {
                return null;
            }

            LuxCoreReply reply = LuxCoreSender.SendImageMapTexture(
                textureName, imageFile, gamma, invertGreenChannel: invertGreenChannel, isNormalMap: isNormalMap, channel: channel);

            // A failed reply and an OK reply without a handle both collapse to null, which callers
            // read as "keep the constant factor" instead of linking a texture node.
            if (!reply.Ok || string.IsNullOrWhiteSpace(reply.Texture))
            {
                return null;
            }

            return reply.Texture;
        }

        /// <summary>
        /// Same framing as Send but with no binary buffers after the header; the reply is parsed
        /// fully into a JsonDocument the caller must dispose.
        /// </summary>
        private static JsonDocument SendHeaderOnly(NetworkStream stream, object header)
        {
            byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);

            Span<byte> prefix = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, headerBytes.Length);

            stream.Write(prefix);
            stream.Write(headerBytes);

            // The 4-byte prefix buffer is reused for the reply length; ReadExactly throws if the
            // stream ends before all bytes arrive.
            stream.ReadExactly(prefix);
            int replyLength = BinaryPrimitives.ReadInt32LittleEndian(prefix);

            byte[] replyBytes = new byte[replyLength];
            stream.ReadExactly(replyBytes);

            return JsonDocument.Parse(replyBytes);
        }


        /// <summary>
        /// Convenience overload that leaves the HDRI background zoom to the open context's render
        /// settings.
        /// </summary>
        public static void SendCameraUpdate(int? widthOverride = null, int? heightOverride = null)
        {
            SendCameraUpdate(widthOverride, heightOverride, null);
        }

        /// <summary>
        /// Overrides replace the viewport size in pixels and are exempt from the application render
        /// scale; non-positive overrides are rejected before any camera or network work.
        /// </summary>
        public static void SendCameraUpdate(int? widthOverride, int? heightOverride, double? backgroundZoomPercent)
        {
            if (widthOverride.HasValue && widthOverride.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(widthOverride), "Camera width must be positive.");
            }

            if (heightOverride.HasValue && heightOverride.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(heightOverride), "Camera height must be positive.");
            }


            // Orthographic cameras keep this fixed 30 degree value; only perspective cameras
            // replace it with the camera's horizontal field of view, matching the "horizontal"
            // axis sent below.
            double fovYDegrees = 30;

            Camera camera = Global.RenderCamera
                ?? throw new InvalidOperationException("No render or active viewport camera.");

            if (camera.CameraDefinition.IsPerspectiveProjection)
            {
                fovYDegrees = RenderCoordinateSystem.HorizontalFieldOfViewDegrees(camera);
            }

            double cameraWidth = widthOverride ?? Global.ActiveViewport!.Width;
            double cameraHeight = heightOverride ?? Global.ActiveViewport!.Height;
            // Without a UI callback the scale is 1.0. Example: an 800x600 viewport at scale 1.5
            // becomes 1200x900, but with a width override of 1920 the result is 1920x900.
            double applicationRenderScale = GlobalCore.UICallback?.GetApplicationRenderScale() ?? 1.0;

            if (applicationRenderScale != 1.0)
            {
                if (!widthOverride.HasValue)
                {
                    cameraWidth *= applicationRenderScale;
                }

                if (!heightOverride.HasValue)
                {
                    cameraHeight *= applicationRenderScale;
                }
            }

            // Eye, target and up are converted into the renderer's Z-up frame, the same frame
            // TransformPointsToWorldSpace produces for meshes, so camera and geometry agree.
            IwVector3d eye = RenderCoordinateSystem.ToZUp(camera.EyePoint);
            IwVector3d target = RenderCoordinateSystem.ToZUp(camera.LookAtPoint);
            IwVector3d up = RenderCoordinateSystem.ToZUp(camera.UpVector);

            // The camera's orthographic width is sent doubled in OrthographicWidth; the height
            // value is not used.
            camera.GetWidthAndHeight(out double orthographicWidth, out double orthographicHeight);

            // Width and Height are truncated by the int cast, so 1501.5 pixels becomes 1501.
            var camUpdate = new CameraUpdate
            {
                Eye = new double[] { eye.x, eye.y, eye.z },
                Target = new double[] { target.x, target.y, target.z },
                Up = new double[] { up.x, up.y, up.z },
                Fov = fovYDegrees,
                Axis = "horizontal",
                BackgroundZoomPercent = backgroundZoomPercent ?? Global.OpenContext.RenderSettings.Value.HdriBackgroundZoomPercent,
                Projection = camera.IsPerspectiveProjection ? "perspective" : "orthographic",
                OrthographicWidth = 2 * orthographicWidth,
                Width = (int)(cameraWidth),
                Height = (int)(cameraHeight)
            };

            // In capture mode the camera message is recorded with no payload writer and no
            // connection is opened.
            if (LuxCoreSender.IsCapturing)
            {
                LuxCoreSender.CaptureCommand(camUpdate, null);
                return;
            }

            // One short-lived connection per update; the reply is read so the exchange completes,
            // then disposed unread.
            using var client = new TcpClient(LuxCoreHost, LuxCoreSender.CurrentPort);
            using var replyDoc = SendHeaderOnly(client.GetStream(), camUpdate);

        }

        /// <summary>
        /// Writes the header, then vertices, normals, UVs and indices back to back as raw memory;
        /// the receiver relies on the ByteLength fields in the header to split them.
        /// </summary>
        private static JsonDocument Send(NetworkStream stream, object header, IwVector3f[] verts, IwVector3f[] normals, IwVector2f[] uvs, int[] indices)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ArgumentNullException.ThrowIfNull(header);
            ArgumentNullException.ThrowIfNull(verts);
            ArgumentNullException.ThrowIfNull(normals);
            ArgumentNullException.ThrowIfNull(uvs);
            ArgumentNullException.ThrowIfNull(indices);

            byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);

            Span<byte> prefix = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, headerBytes.Length);

            stream.Write(prefix);
            stream.Write(headerBytes);
            // MemoryMarshal.AsBytes writes the structs' in-memory layout and the host's byte
            // order, so SendOneMesh checks the vector size before calling this.
            stream.Write(MemoryMarshal.AsBytes(verts.AsSpan()));
            stream.Write(MemoryMarshal.AsBytes(normals.AsSpan()));
            stream.Write(MemoryMarshal.AsBytes(uvs.AsSpan()));
            stream.Write(MemoryMarshal.AsBytes(indices.AsSpan()));

            stream.ReadExactly(prefix);
            int replyLength = BinaryPrimitives.ReadInt32LittleEndian(prefix);

            // Rejects negative lengths and replies above 100 MiB before allocating the buffer.
            if (replyLength < 0 || replyLength > 100 * 1024 * 1024)
            {
                throw new InvalidDataException($"Invalid reply length: {replyLength}");
            }

            byte[] replyBytes = new byte[replyLength];
            stream.ReadExactly(replyBytes);

            return JsonDocument.Parse(replyBytes);
        }

        /// <summary>
        /// The matrix is column-major (element at row r, column c is m[r + 4c]), so indices 12, 13
        /// and 14 hold the translation. Example: identity with m[12]=5 maps (1,2,3) to (6,2,3).
        /// </summary>
        private static IwVector3f[] TransformPointsToWorldSpace(IwVector3f[] points, float[] objectToWorldTransform)
        {
            var transformedPoints = new IwVector3f[points.Length];

            for (int i = 0; i < points.Length; i++)
            {
                IwVector3f point = points[i];
                float x = objectToWorldTransform[0] * point.x + objectToWorldTransform[4] * point.y + objectToWorldTransform[8] * point.z + objectToWorldTransform[12];
                float y = objectToWorldTransform[1] * point.x + objectToWorldTransform[5] * point.y + objectToWorldTransform[9] * point.z + objectToWorldTransform[13];
                float z = objectToWorldTransform[2] * point.x + objectToWorldTransform[6] * point.y + objectToWorldTransform[10] * point.z + objectToWorldTransform[14];
                float w = objectToWorldTransform[3] * point.x + objectToWorldTransform[7] * point.y + objectToWorldTransform[11] * point.z + objectToWorldTransform[15];

                // The homogeneous divide only happens when w is neither near zero nor near one;
                // affine matrices give w = 1 and skip it, and w near zero leaves x, y, z
                // undivided.
                if (Math.Abs(w) > float.Epsilon && Math.Abs(w - 1.0f) > float.Epsilon)
                {
                    x /= w;
                    y /= w;
                    z /= w;
                }

                // Each result is converted to Z-up only after the full transform, so the
                // conversion applies to world coordinates, not object coordinates.
                transformedPoints[i] = RenderCoordinateSystem.ToZUp(new IwVector3f(x, y, z));
            }

            return transformedPoints;
        }

        private static IwVector3f[] TransformNormalsToWorldSpace(IwVector3f[] normals, float[] objectToWorldTransform)
        {
            // Transform normals by the inverse transpose: n' = (M^-1)^T * n
            // Equivalently with column-major m[r+4c] storage: n' = column r of M^-1 dotted with n.
            float[] normalMatrix = new float[16];
            // The inverse is stored in normalMatrix; reading indices 0-2, 4-6 and 8-10 as rows
            // dots columns of the inverse with the normal, which is the inverse-transpose product
            // without building the transpose.
            bool invertible = GLSLShader.Matrix4x4Invert(objectToWorldTransform, normalMatrix);

            var transformedNormals = new IwVector3f[normals.Length];

            for (int i = 0; i < normals.Length; i++)
            {
                IwVector3f normal = normals[i];

                float nx, ny, nz;
                if (invertible)
                {
                    nx = normalMatrix[0] * normal.x + normalMatrix[1] * normal.y + normalMatrix[2] * normal.z;
                    ny = normalMatrix[4] * normal.x + normalMatrix[5] * normal.y + normalMatrix[6] * normal.z;
                    nz = normalMatrix[8] * normal.x + normalMatrix[9] * normal.y + normalMatrix[10] * normal.z;
                }
                else
                {
                    // A singular matrix falls back to its upper 3x3 block, which is exact for
                    // rotations and only approximate under non-uniform scale.
                    nx = objectToWorldTransform[0] * normal.x + objectToWorldTransform[4] * normal.y + objectToWorldTransform[8] * normal.z;
                    ny = objectToWorldTransform[1] * normal.x + objectToWorldTransform[5] * normal.y + objectToWorldTransform[9] * normal.z;
                    nz = objectToWorldTransform[2] * normal.x + objectToWorldTransform[6] * normal.y + objectToWorldTransform[10] * normal.z;
                }

                // This is the squared length; normals that collapse to near zero become (0,0,1)
                // before the Z-up conversion instead of dividing by zero.
                float length = nx * nx + ny * ny + nz * nz;
                if (length > float.Epsilon)
                {
                    float inverseLength = 1.0f / MathF.Sqrt(length);
                    transformedNormals[i] = RenderCoordinateSystem.ToZUp(new IwVector3f(nx * inverseLength, ny * inverseLength, nz * inverseLength));
                }
                else
                {
                    transformedNormals[i] = RenderCoordinateSystem.ToZUp(new IwVector3f(0, 0, 1));
                }
            }

            return transformedNormals;
        }

        /// <summary>
        /// Invariant formatting with the N specifier gives 32 hex digits without dashes, for
        /// example "Object_&lt;32 hex&gt;_1_1_1_0" for the first subset of the first material of
        /// the first cache.
        /// </summary>
        private static string RenderMeshIdentifier(Guid objectId, int instance, int cache, int material, int subset)
        {
            return FormattableString.Invariant($"Object_{objectId:N}_{instance}_{cache}_{material}_{subset}");
        }

        /// <summary>
        /// Sends one subset's geometry and then one material for it under the same node name.
        /// materialOverride, when set, replaces the subset's own material lookup; warnings are
        /// collected per node.
        /// </summary>
        private static void SendOneMesh(AbsGeometricObject geomObj,
                                string nameOfNode,
                                ShaderIBSubset subset,
                                IwTArray<int> indices,
                                IwTArray<IwVector3f> verts,
                                IwTArray<IwVector3f> normals,
                                IwTArray<IwVector3f> uvs,
                                float[] objectToWorldTransform,
                                IwMaterialDefinition? materialOverride,
                                IwVector3f turntableCenter,
                                double turntableAngleDegrees,
                                string turntableAxis,
                                LuxCoreMaterialWarnings materialWarnings)
        {
            // The wire format declares float32x3, so a 12-byte vector is required before the raw
            // bytes are trusted as three floats.
            int vectorSize = Marshal.SizeOf<IwVector3f>();
            int uvSize = Marshal.SizeOf<IwVector2f>();

            if (vectorSize != 12)
            {
                throw new InvalidOperationException($"Unexpected IwVector3f size: {vectorSize}");
            }

            // TransformPointsToWorldSpace and TransformNormalsToWorldSpace index up to element 15,
            // so anything other than 16 floats is refused up front.
            if (objectToWorldTransform == null || objectToWorldTransform.Length != 16)
            {
                throw new ArgumentException("LuxCore mesh export requires a 4x4 object-to-world transform.", nameof(objectToWorldTransform));
            }

            // With no UVs, one UV entry per vertex is appended so the UV buffer count matches the
            // vertex count; this adds to the caller's array.
            if (uvs.Size == 0)
            {
                for (int i = 0; i < verts.Size; i++)
                {
                    // Only x and y survive the copy below, so every vertex gets UV (0,1).
                    uvs.Add((IwVector3f)new IwVector3d(0f, 1f, 2f));
                }
            }

            // Both transforms allocate new arrays, so the caller's vertex and normal arrays are
            // left unchanged apart from the UV padding above.
            IwVector3f[] worldVertices = TransformPointsToWorldSpace(verts.DataArray, objectToWorldTransform);
            IwVector3f[] worldNormals = TransformNormalsToWorldSpace(normals.DataArray, objectToWorldTransform);
            // Rotates the world-space vertices and normals about the scene center by the turntable
            // angle and axis before they are serialized.
            RenderTurntableTransform.Rotate(worldVertices, worldNormals, turntableCenter, turntableAngleDegrees, turntableAxis);

            // Drops the third component of each stored UV because the header declares float32x2.
            IwTArray<IwVector2f> uvOnly = new IwTArray<IwVector2f>(uvs.Size, uvs.Size);
            int index = 0;
            foreach (IwVector3f uv in uvs)
            {
                IwVector2f copy = new IwVector2f(uv.x, uv.y);
                uvOnly[index++] = copy;
            }
            // checked multiplication throws OverflowException instead of sending a wrapped byte
            // length for very large buffers.
            var meshHeader = new MeshHeader
            {
                MeshName = nameOfNode,
                AutoApply = false,
                Vertices = new MeshBufferHeader
                {
                    ElementCount = worldVertices.Length,
                    ElementSize = vectorSize,
                    ByteLength = checked(worldVertices.Length * vectorSize),
                    Format = "float32x3"
                },
                Normals = new MeshBufferHeader
                {
                    ElementCount = worldNormals.Length,
                    ElementSize = vectorSize,
                    ByteLength = checked(worldNormals.Length * vectorSize),
                    Format = "float32x3"
                },
                UVs = new MeshBufferHeader
                {
                    ElementCount = uvOnly.DataArray.Length,
                    ElementSize = uvSize,
                    ByteLength = checked(uvOnly.DataArray.Length * uvSize),
                    Format = "float32x2"
                },
                Indices = new MeshBufferHeader
                {
                    ElementCount = indices.DataArray.Length,
                    ElementSize = sizeof(int),
                    ByteLength = checked(indices.DataArray.Length * sizeof(int)),
                    Format = "int32"
                }
            };

            // In capture mode the header is stored with a callback that writes the four buffers in
            // the same order Send uses.
            if (LuxCoreSender.IsCapturing)
            {
                LuxCoreSender.CaptureCommand(meshHeader, stream =>
                {
                    stream.Write(MemoryMarshal.AsBytes(worldVertices.AsSpan()));
                    stream.Write(MemoryMarshal.AsBytes(worldNormals.AsSpan()));
                    stream.Write(MemoryMarshal.AsBytes(uvOnly.DataArray.AsSpan()));
                    stream.Write(MemoryMarshal.AsBytes(indices.DataArray.AsSpan()));
                });
            }
            else
            {
                // The connection is closed at the end of this block, before any texture or
                // material messages go out through LuxCoreSender.
                using var client = new TcpClient(LuxCoreHost, LuxCoreSender.CurrentPort);
                NetworkStream stream = client.GetStream();
                using JsonDocument reply = Send(stream, meshHeader, worldVertices, worldNormals, uvOnly.DataArray, indices.DataArray);
            }

            ColorVector4f bc;

            // The subset's display color is the fallback base color; its 0-255 channels are scaled
            // to 0-1 and converted to linear RGB.
            bc = subset.Color;

            // Sending some parameters, without texture maps, just to use for the export to LuxCore
            float[] bcf = RenderColorSpace.LinearRgb(bc.R / 255d, bc.G / 255d, bc.B / 255d);
            Dictionary<string, object>? parameters = new()
            {
                ["kd"] = bcf
            };

            // glossy2 is the starting type; MapDisneySurfaceMaterial later turns it into disney
            // unless the high-IOR glossy path keeps it.
            string materialType = "glossy2";
            double metallic = 0.0;
            IwMaterialDefinition? wholeDef = materialOverride;
            string? diffuseTexturePath = null;
            string? roughnessTexturePath = null;
            string? metalnessTexturePath = null;
            string? ambientOcclusionTexturePath = null;
            string? normalMapTexturePath = null;
            string? clearcoatNormalTexturePath = null;
            string? displacementTexturePath = null;
            bool normalMapGreenChannelInverted = false;
            // Default displacement scale when the definition provides neither a finite distance
            // nor a finite texture strength.
            double displacementScale = 5.0;
            int materialRef = subset.TextureID;
            IwMaterialInstance? matInst = subset.MaterialInstance;

            // Only when neither the subset nor an override supplies a material does the object's
            // material-instance list get indexed by the subset's TextureID.
            if (matInst == null && materialOverride == null && geomObj.MaterialInstances != null)
            {
                IwTArray<IwMaterialInstance>? instances = geomObj.MaterialInstances.GetChildren<IwMaterialInstance>();
                if (instances != null && instances.Size > 0)
                {
                    // Double modulo keeps the index in range for negative IDs. Example with 3
                    // instances: ID 7 gives 1, ID -1 gives ((-1 % 3) + 3) % 3 = 2.
                    int selectedIndex = ((materialRef % instances.Size) + instances.Size) % instances.Size;
                    matInst = instances[selectedIndex];
                }
            }

            // A resolved base material replaces any override as the whole definition, and supplies
            // metallic, texture paths and the green-channel flag.
            if (matInst != null && matInst.BaseMaterial != null)
            {
                IwMaterialDefinition materialDefinition = matInst.BaseMaterial.MaterialDef;
                wholeDef = materialDefinition;
                IwResolvedMaterialValues resolvedMaterial = materialDefinition.ResolveValues();
                metallic = resolvedMaterial.Metallic;
                diffuseTexturePath = GetExistingDiffuseTexturePath(materialDefinition.DiffuseTexture);
                roughnessTexturePath = GetExistingDiffuseTexturePath(materialDefinition.RoughnessTexture);
                metalnessTexturePath = GetExistingDiffuseTexturePath(materialDefinition.Metalness);
                ambientOcclusionTexturePath = GetExistingDiffuseTexturePath(materialDefinition.AmbientOcclusionTexture);
                normalMapTexturePath = GetExistingDiffuseTexturePath(materialDefinition.NormalMap);
                clearcoatNormalTexturePath = GetExistingDiffuseTexturePath(materialDefinition.ClearcoatNormalTexture);
                displacementTexturePath = GetExistingDiffuseTexturePath(materialDefinition.DisplacementTexture);
                normalMapGreenChannelInverted = materialDefinition.NormalMapGreenChannelInverted;

                // A finite DisplacementDistance wins; otherwise the displacement texture's bm
                // value is used if finite; otherwise the default remains.
                if (materialDefinition.DisplacementDistance is double distance
                    && !double.IsNaN(distance) && !double.IsInfinity(distance))
                {
                    displacementScale = distance;
                }
                else if (materialDefinition.DisplacementTexture?.bm is double strength
                    && !double.IsNaN(strength) && !double.IsInfinity(strength))
                {
                    displacementScale = strength;
                }

                _ = materialDefinition.DisplacementTexture;
                IwVector4d baseColor = resolvedMaterial.BaseColor;
              
                // The resolved base color replaces the subset color; the alpha component is not
                // sent.
                parameters["kd"] = RenderColorSpace.LinearRgb(baseColor.x, baseColor.y, baseColor.z);

                // Roughness goes to both anisotropic slots so glossy2 stays isotropic;
                // MapDisneySurfaceMaterial later folds uroughness into the single Disney
                // roughness.
                parameters.Add("uroughness", resolvedMaterial.Roughness);
                parameters.Add("vroughness", resolvedMaterial.Roughness);


            }


            // Text-only Blender bridge: attempts textures only when source files exist.
            LuxCoreBlenderMaterialPlan materialPlan = LuxCoreBlenderMaterialMapping.Create(
                wholeDef, bcf, map => GetExistingDiffuseTexturePath(map) != null);
            // Glass and flaked car paint are handled as thin transmissive materials and later go
            // to the layered car-paint path.
            bool thinTransmissiveMaterial = wholeDef?.MaterialType is IwMaterialType.Glass or IwMaterialType.FlakedCarPaint;
            // When this is true the material stays glossy2 with a mapped IOR instead of becoming
            // disney.
            bool useDisneyTransmission = !thinTransmissiveMaterial
                && ShouldUseHighIorGlossy(wholeDef, materialPlan, metallic);
            materialType = useDisneyTransmission
                ? materialType
                : MapDisneySurfaceMaterial(materialType, parameters, metallic);

            // The high-IOR glossy path takes color and roughness from the plan's Disney parameters
            // but keeps glossy2 parameter names; the IOR is remapped before being sent as index.
            if (useDisneyTransmission)
            {
                parameters["kd"] = materialPlan.DisneyParameters["basecolor"];
                parameters["uroughness"] = materialPlan.DisneyParameters["roughness"];
                parameters["vroughness"] = materialPlan.DisneyParameters["roughness"];
                parameters["index"] = MapPowerSurfacingOpaqueIor(wholeDef!.IndexOfRefraction!.Value);
            }
            else
            {
                // On the disney path every plan parameter overwrites the value built so far, so
                // the plan has the final say over base color, roughness, metallic and similar
                // keys.
                foreach (KeyValuePair<string, object> parameter in materialPlan.DisneyParameters)
                {
                    parameters[parameter.Key] = parameter.Value;
                }
            }
            // Unsupported features are recorded under the node name for the whole export.
            materialWarnings.Add(nameOfNode, materialPlan.UnsupportedFeatures);

            // A non-zero emissive factor overrides everything above: the material becomes a matte
            // emitter with only kd and emission.
            if (wholeDef != null)
            {
                IwResolvedMaterialValues resolvedEmission = wholeDef.ResolveValues();
                IwVector3d emissiveColor = resolvedEmission.EmissiveFactor;
                if (emissiveColor.Length() > 1e-12)
                {
                    materialType = "matte";
                    parameters.Clear();
                    parameters["kd"] = RenderColorSpace.LinearRgb(
                        emissiveColor.x, emissiveColor.y, emissiveColor.z);
                    // Emission is 100 times the strength on all three channels; strength 2 gives
                    // 200, 200, 200.
                    float emission = (float)(100.0 * resolvedEmission.EmissiveStrength);
                    parameters["emission"] = new[] { emission, emission, emission };
                }
            }

            // Disney materials carry color under basecolor; glossy2 and matte carry it under kd.
            string colorParameter = materialType == "disney" ? "basecolor" : "kd";

            if (materialType == "disney" || materialType == "glossy2" || materialType == "matte")
            {
                // The diffuse map is loaded with gamma 2.2; ambient occlusion and the later scalar
                // and normal maps use 1.0.
                string? diffuseTextureReference = TrySendImageMapTexture(nameOfNode + "_Diffuse", diffuseTexturePath, 2.2,
                    channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.Diffuse));
                string? ambientOcclusionTextureReference = TrySendImageMapTexture(nameOfNode + "_AO", ambientOcclusionTexturePath, 1.0,
                    channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.AmbientOcclusion));

                // With both maps the chain is color × (diffuse × AO); diffuse alone gives color ×
                // diffuse; AO alone gives color × AO, falling back to the subset color if no color
                // is set.
                if (diffuseTextureReference != null && ambientOcclusionTextureReference != null)
                {
                    LuxCoreReply aoMultiplier = LuxCoreSender.SendMultipliedTexture(
                        nameOfNode + "_DiffuseAO", diffuseTextureReference, ambientOcclusionTextureReference);
                    parameters[colorParameter] = LuxCoreSender.SendMultipliedTexture(
                        nameOfNode + "_BaseColorFactor", parameters[colorParameter], aoMultiplier.Texture!).Texture!;
                }
                else if (diffuseTextureReference != null)
                {
                    parameters[colorParameter] = LuxCoreSender.SendMultipliedTexture(
                        nameOfNode + "_BaseColorFactor", parameters[colorParameter], diffuseTextureReference).Texture!;
                }
                else if (ambientOcclusionTextureReference != null)
                {
                    object baseColor = parameters.TryGetValue(colorParameter, out object? value) && value != null
                        ? value : bcf;
                    LuxCoreReply aoMultiplier = LuxCoreSender.SendMultipliedTexture(
                        nameOfNode + "_ColorAO", baseColor, ambientOcclusionTextureReference);
                    parameters[colorParameter] = aoMultiplier.Texture!;
                }
            }

            // Roughness maps only affect disney and glossy2 materials; matte emitters ignore them.
            if (roughnessTexturePath != null)
            {
                if (materialType == "disney" || materialType == "glossy2")
                {
                    string? roughnessTextureReference = TrySendImageMapTexture(nameOfNode + "_Roughness", roughnessTexturePath, 1.0,
                        channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.Roughness));

                    if (roughnessTextureReference != null)
                    {
                        // The map multiplies the existing scalar roughness, and glossy2 shares the
                        // same product between uroughness and vroughness.
                        string roughnessParameter = materialType == "disney" ? "roughness" : "uroughness";
                        string multipliedRoughness = LuxCoreSender.SendMultipliedTexture(
                            nameOfNode + "_RoughnessFactor", parameters[roughnessParameter], roughnessTextureReference).Texture!;
                        parameters[roughnessParameter] = multipliedRoughness;

                        if (materialType == "glossy2")
                        {
                            parameters["vroughness"] = multipliedRoughness;
                        }
                    }
                }
            }

            if (metalnessTexturePath != null)
            {
                if (materialType == "disney")
                {
                    string? metalnessTextureReference = TrySendImageMapTexture(nameOfNode + "_Metalness", metalnessTexturePath, 1.0,
                        channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.Metalness));

                    if (metalnessTextureReference != null)
                    {
                        // A fully metallic definition uses the map directly; otherwise the map is
                        // scaled, so metallic 0.5 with a map value of 1 yields 0.5.
                        parameters["metallic"] = metallic == 1.0
                            ? metalnessTextureReference
                            : LuxCoreSender.SendMultipliedTexture(
                                nameOfNode + "_MetalnessFactor", metallic, metalnessTextureReference).Texture!;
                    }
                }
            }

            string? normalMapTexture = null;
            if (normalMapTexturePath != null)
            {
                // The image is loaded flagged as a normal map, honoring the green-channel
                // inversion, then wrapped in a normal-map node scaled by the plan's NormalScale.
                string? normalImageTexture = TrySendImageMapTexture(
                    nameOfNode + "_NormalImage",
                    normalMapTexturePath,
                    1.0,
                    normalMapGreenChannelInverted,
                    isNormalMap: true,
                    channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.NormalMap));

                if (normalImageTexture != null)
                {
                    normalMapTexture = LuxCoreSender.SendNormalMapTexture(
                        nameOfNode + "_Normal", normalImageTexture, materialPlan.NormalScale).Texture;
                }
            }

            string? displacementTextureReference = null;
            if (displacementTexturePath != null)
            {
                // Displacement is just the image handle; its scale travels with SendMaterial
                // rather than as a texture node.
                displacementTextureReference = TrySendImageMapTexture(
                    nameOfNode + "_DisplacementImage",
                    displacementTexturePath,
                    1.0,
                    channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.Displacement));
            }

            // Both textures are added to the parameters here, before any transmission or car-paint
            // step moves them onto a different material.
            if (normalMapTexture != null)
            {
                parameters["bumptex"] = normalMapTexture;
            }

            if (displacementTextureReference != null)
            {
                parameters["displacementtex"] = displacementTextureReference;
            }

            // Clearcoat amount, roughness and normal are held aside for the layered car-paint
            // material and stay null on other paths.
            object? clearcoatNode = null, clearcoatRoughnessNode = null;
            string? clearcoatNormalNode = null;

            if (materialType == "disney")
            {
                // Indexing specular and clearcoat assumes earlier steps stored both keys; a
                // missing key throws KeyNotFoundException.
                parameters["specular"] = BindScalarMaterialTexture(
                    nameOfNode + "_Specular", wholeDef?.SpecularFactorTexture, parameters["specular"],
                    IwMaterialTextureSlot.SpecularFactor);

                object clearcoat = BindScalarMaterialTexture(
                    nameOfNode + "_Clearcoat", wholeDef?.ClearcoatTexture, parameters["clearcoat"],
                    IwMaterialTextureSlot.Clearcoat);
                // Thin transmissive materials move their clearcoat into a separate coating layer,
                // so the Disney coat is zeroed to avoid applying it twice.
                if (thinTransmissiveMaterial)
                {
                    clearcoatNode = clearcoat;
                    // Power Surfacing's OpenGL display always renders a glTF thin-transmissive material
                    // through its Car Paint branch, even when KHR_materials_clearcoat is absent. Keep
                    // LuxCore on that reference: the XYZ roughness/normal fields remain part of its basecoat.
                    parameters["clearcoat"] = 0.0;
                    // An explicit roughness factor wins; otherwise 1.0 when a roughness texture
                    // exists so the texture passes through, or 0.0 without one; the result is
                    // clamped to 0-1.
                    double clearcoatRoughness = Math.Clamp(wholeDef?.ClearcoatRoughnessFactor
                        ?? (wholeDef?.ClearcoatRoughnessTexture != null ? 1.0 : 0.0), 0.0, 1.0);
                    clearcoatRoughnessNode = BindScalarMaterialTexture(
                        nameOfNode + "_ClearcoatRoughness", wholeDef?.ClearcoatRoughnessTexture, clearcoatRoughness,
                        IwMaterialTextureSlot.ClearcoatRoughness);
                    // Fills the path from the whole definition when no base material set it, for
                    // example when only an override is present.
                    clearcoatNormalTexturePath ??= GetExistingDiffuseTexturePath(wholeDef?.ClearcoatNormalTexture);
                    if (clearcoatNormalTexturePath != null)
                    {
                        string? clearcoatNormalImage = TrySendImageMapTexture(
                            nameOfNode + "_ClearcoatNormalImage", clearcoatNormalTexturePath, 1.0,
                            normalMapGreenChannelInverted, isNormalMap: true,
                            channel: LuxCoreSender.ImageMapChannel(IwMaterialTextureSlot.ClearcoatNormal));
                        if (clearcoatNormalImage != null)
                        {
                            clearcoatNormalNode = LuxCoreSender.SendNormalMapTexture(nameOfNode + "_ClearcoatNormal",
                                clearcoatNormalImage, wholeDef?.ClearcoatNormalScale ?? 1.0).Texture;
                        }
                    }
                    // Transparency comes from the plan's opacity on both Disney branches.
                    parameters["transparency"] = materialPlan.Opacity;
                }
                else
                {
                    // Non-thin Disney materials keep their clearcoat, and transmission may turn
                    // the material into glass or a Disney/glass mix.
                    parameters["clearcoat"] = clearcoat;
                    object transmissionNode = BindScalarMaterialTexture(
                        nameOfNode + "_Transmission", wholeDef?.TransmissionTexture, materialPlan.Transmission,
                        IwMaterialTextureSlot.Transmission);
                    materialType = PrepareTransmissionMaterial(nameOfNode, parameters, materialPlan, transmissionNode);
                    parameters["transparency"] = materialPlan.Opacity;
                }
            }

            // Scales transparency by the object's opacity outside capture mode. Example: 0.8 × 0.5
            // gives 0.4; a texture reference becomes a multiply node; a missing key counts as 1.0.
            if (!LuxCoreSender.IsCapturing && geomObj.EffectiveOpacity < 1.0)
            {
                // Avoid a node that can easily exceed LuxCore's fixed float16 pending operator queue.
                object transparency = parameters.GetValueOrDefault("transparency", 1.0);
                parameters["transparency"] = transparency is string textureReference
                    ? LuxCoreSender.SendMultipliedTexture(
                        nameOfNode + "_ObjectOpacity", geomObj.EffectiveOpacity, textureReference).Texture!
                    : Convert.ToDouble(transparency, CultureInfo.InvariantCulture) * geomObj.EffectiveOpacity;
            }

            // The layered path needs a Disney material plus both coat nodes; everything else is
            // sent as a single material named after the node.
            if (thinTransmissiveMaterial && materialType == "disney"
                && clearcoatNode != null && clearcoatRoughnessNode != null)
            {
                SendLayeredCarPaintMaterial(nameOfNode, parameters, wholeDef!,
                    clearcoatNode, clearcoatRoughnessNode, clearcoatNormalNode,
                    displacementTextureReference != null ? displacementScale : null);
            }
            else
            {
            // Displacement scale is passed only when a displacement texture was actually loaded.
            string materialName = nameOfNode + "_Material";
            LuxCoreSender.SendMaterial(nameOfNode, materialName, materialType, parameters,
                displacementScale: displacementTextureReference != null ? displacementScale : null);
            }
        }

        /// <summary>
        /// Emits the same LuxCore dielectric paint stack produced by Power Surfacing Studio's Blender
        /// exporter: render the ordinary car-paint layer, merge the dedicated XYZ clearcoat above it,
        /// and apply the object's material displacement map beneath the result.
        /// </summary>
        private static void SendLayeredCarPaintMaterial(
            string objectName,
            Dictionary<string, object> baseParameters,
            IwMaterialDefinition definition,
            object coatAmount,
            object coatRoughness,
            string? coatNormalTexture,
            double? displacementScale)
        {
            // The paint base and clearcoat are unattached helper materials; only the final
            // material is bound to the object name.
            string paintBaseName = objectName + "_Material_PaintBase";
            string clearcoatName = objectName + "_Material_Clearcoat";
            string objectMaterialName = objectName + "_Material";
            // A constant coat amount of zero or less needs no layering, so the full base
            // parameters go out as one Disney material.
            if (coatAmount is double constantAmount && constantAmount <= 0.0)
            {
                LuxCoreSender.SendMaterial(objectName, objectMaterialName, "disney", baseParameters,
                    displacementScale: displacementScale);
                return;
            }

            // The copy removes transparency and displacement from the paint base so they are
            // applied once, on the outermost material.
            Dictionary<string, object> paintBaseParameters = new(baseParameters);
            object transparency = paintBaseParameters.GetValueOrDefault("transparency", 1.0);
            paintBaseParameters.Remove("transparency");
            object? displacementTexture = null;
            if (paintBaseParameters.TryGetValue("displacementtex", out object? displacementTextureReference))
            {
                displacementTexture = displacementTextureReference;
                paintBaseParameters.Remove("displacementtex");
            }
            // A null object name sends the base as a named material only, so later layers can
            // reference it.
            LuxCoreSender.SendMaterial(null, paintBaseName, "disney", paintBaseParameters);
            // May return a flake mix name instead of the plain base name; later layers stack on
            // whichever it returns.
            paintBaseName = CreateFlakedPaintBase(objectName, paintBaseName, definition);

            // The coat's roughness is used for both axes and its IOR is remapped from the
            // definition, defaulting to 1.5.
            Dictionary<string, object> coatingParameters = new()
            {
                ["uroughness"] = coatRoughness,
                ["vroughness"] = coatRoughness,
                ["index"] = GetCarPaintCoatIor(definition)
            };
            if (coatNormalTexture != null)
            {
                coatingParameters["bumptex"] = coatNormalTexture;
            }
            // Adds absorption only when a tint is set and produces any; see
            // AddClearcoatAbsorption.
            AddClearcoatAbsorption(coatingParameters, definition.ClearcoatColor, definition.ClearcoatThickness);

            // A constant full coat is a single glossycoating over the base that carries the
            // object's transparency and displacement itself.
            if (coatAmount is double fullCoat && fullCoat >= 1.0)
            {
                coatingParameters["transparency"] = transparency;
                if (displacementTexture != null)
                {
                    coatingParameters["displacementtex"] = displacementTexture;
                }
                LuxCoreSender.SendMaterial(objectName, objectMaterialName, "glossycoating",
                    coatingParameters, baseMaterial: paintBaseName,
                    displacementScale: displacementScale);
                return;
            }

            // A partial or textured coat is sent as a helper so the mix below can blend between
            // the uncoated and coated base.
            LuxCoreSender.SendMaterial(null, clearcoatName, "glossycoating",
                coatingParameters, baseMaterial: paintBaseName);

            // The mix amount can be a number or a texture handle, giving per-point coat coverage.
            Dictionary<string, object> mixParameters = new()
            {
                ["material1"] = paintBaseName,
                ["material2"] = clearcoatName,
                ["amount"] = coatAmount,
                ["transparency"] = transparency
            };
            if (displacementTexture != null)
            {
                mixParameters["displacementtex"] = displacementTexture;
            }
            LuxCoreSender.SendMaterial(objectName, objectMaterialName, "mix", mixParameters,
                displacementScale: displacementScale);
        }

        /// <summary>
        /// Mirrors Power Surfacing Studio's Blender metallic-flake layer. A Voronoi distance field
        /// supplies the flakes, LessThan thresholds their number, and Multiply controls their mixing
        /// strength.
        /// </summary>
        private static string CreateFlakedPaintBase(
            string objectName, string paintBaseName, IwMaterialDefinition definition)
        {
            // Flakes are added for the flaked type or whenever any flake parameter is set, even on
            // plain car paint.
            bool metallicFlakeMaterial = definition.MaterialType == IwMaterialType.FlakedCarPaint;
            bool flakeParametersAuthored = definition.CarPaintFlakeSize.HasValue
                || definition.CarPaintFlakeDensity.HasValue || definition.CarPaintFlakeStrength.HasValue
                || definition.CarPaintFlakeColor.HasValue;
            if (!metallicFlakeMaterial && !flakeParametersAuthored)
            {
                return paintBaseName;
            }
            // Missing flake values default to size 0.2, density 0.35 and strength 0.65, each
            // clamped to 0-1.
            double size = Math.Clamp(definition.CarPaintFlakeSize ?? 0.2, 0.0, 1.0);
            double density = Math.Clamp(definition.CarPaintFlakeDensity ?? 0.35, 0.0, 1.0);
            double strength = Math.Clamp(definition.CarPaintFlakeStrength ?? 0.65, 0.0, 1.0);
            // Metal coverage defaults to 0.35 for flaked paint and 1.0 otherwise; zero density,
            // strength or coverage skips flakes entirely.
            double metalCoverage = Math.Clamp(definition.CarPaintMetalCoverage ?? (metallicFlakeMaterial ? 0.35 : 1.0), 0.0, 1.0);
            if (density <= 0.0 || strength <= 0.0 || metalCoverage <= 0.0)
            {
                return paintBaseName;
            }

            // Blender's per-point control ranges from large, sparse flakes to fine, crowded flecks.
            double blenderDistanceScale = 900.0 + (70.0 - 900.0) * size;
            double voronoiScale = 1.0 / blenderDistanceScale;
            // With the default density 0.35 the threshold is 0.01 + 0.24 × √0.35 ≈ 0.152.
            double distanceThreshold = 0.01 + 0.24 * Math.Sqrt(density);
            string distanceTexture = LuxCoreSender.SendVoronoiFlakeTexture(
                objectName + "_FlakeDistance", voronoiScale, false).Texture!;
            // The mask keeps points whose Voronoi distance is below the threshold, and the
            // multiply scales them by strength × coverage, 0.65 × 0.35 = 0.2275 for flaked paint
            // defaults.
            string flakeMask = LuxCoreSender.SendLessThanTexture(
                objectName + "_FlakeMask", distanceTexture, distanceThreshold).Texture!;
            string flakeAmount = LuxCoreSender.SendMultipliedTexture(
                objectName + "_FlakeAmount", strength * metalCoverage, flakeMask).Texture!;
            IwVector3d flakeColor = definition.CarPaintFlakeColor ?? new IwVector3d(0.9, 0.95, 1.0);

            // The flake material is a fully metallic Disney surface with default color (0.9, 0.95,
            // 1.0) and roughness 0.1.
            double metalRoughness = Math.Clamp(definition.CarPaintMetalRoughness ?? 0.1, 0.0, 1.0);
            string flakeMaterial = objectName + "_Material_Flakes";
            LuxCoreSender.SendMaterial(null, flakeMaterial, "disney", new()
            {
                ["basecolor"] = new[] {
                    Math.Clamp(flakeColor.x, 0.0, 1.0),
                    Math.Clamp(flakeColor.y, 0.0, 1.0),
                    Math.Clamp(flakeColor.z, 0.0, 1.0)
                },
                ["roughness"] = metalRoughness,
                ["metallic"] = 1.0,
                ["specular"] = 1.0,
                ["speculartint"] = 1.0
            });

            string flakedPaint = objectName + "_Material_FlakedPaint";
            // Mixes the base and the flakes through the flake amount, so unmasked points keep the
            // base paint.
            LuxCoreSender.SendMaterial(null, flakedPaint, "mix", new()
            {
                ["material1"] = paintBaseName,
                ["material2"] = flakeMaterial,
                ["amount"] = flakeAmount
            });
            return flakedPaint;
        }

        /// <summary>
        /// Uses the remapped definition IOR when finite, otherwise a fixed 1.5.
        /// </summary>
        private static double GetCarPaintCoatIor(IwMaterialDefinition definition)
        {
            if (definition.IndexOfRefraction is double value && double.IsFinite(value))
            {
                return MapPowerSurfacingOpaqueIor(value);
            }
            return 1.5;
        }

        /// <summary>
        /// glTF transmissionColor is exposed through power_surfacing.car_paint.clearcoat_color. A
        /// physical beer-law coating adds no absorption at exactly one thickness unit; uncolored
        /// or malformed data retains LuxCore's neutral transparent coating.
        /// </summary>
        private static void AddClearcoatAbsorption(Dictionary<string, object> coating, IwVector3d? tint, double? thickness)
        {
            // No tint means no absorption, and the coating stays unchanged.
            if (tint is not IwVector3d color)
            {
                return;
            }

            // A finite thickness is floored at zero; a missing or non-finite one becomes 1.0, and
            // a zero thickness returns without absorption.
            double distance = thickness is double value && double.IsFinite(value) ? Math.Max(0.0, value) : 1.0;
            if (distance <= 0.0)
            {
                return;
            }

            // Absorption is -ln of each channel clamped to [1e-6, 1]. Example: tint (0.5, 1, 1)
            // gives (0.693, 0, 0); a zero channel caps at about 13.8.
            double[] absorption =
            {
                -Math.Log(Math.Clamp(color.x, 1e-6, 1.0)),
                -Math.Log(Math.Clamp(color.y, 1e-6, 1.0)),
                -Math.Log(Math.Clamp(color.z, 1e-6, 1.0))
            };
            // A white or near-white tint gives no absorption, so ka and d are left out.
            if (absorption[0] <= 1e-12 && absorption[1] <= 1e-12 && absorption[2] <= 1e-12)
            {
                return;
            }

            coating["ka"] = absorption;
            coating["d"] = distance;
        }

        /// <summary>
        /// Rewrites the Disney parameters in place and returns the LuxCore material type to send;
        /// it expects basecolor, roughness and metallic keys.
        /// </summary>
        private static string PrepareTransmissionMaterial(string objectName, Dictionary<string, object> parameters,
            LuxCoreBlenderMaterialPlan plan, object? transmission = null)
        {
            // A null transmission argument falls back to the plan's scalar transmission.
            transmission ??= plan.Transmission;
            // No transmission or a fully metallic scalar keeps the plain Disney material; the
            // parameters are left untouched.
            if ((transmission is double factor && factor <= 0.0)
                || (parameters["metallic"] is double metallic && metallic == 1.0))
            {
                return "disney";
            }

            // Disney roughness is squared for the glass lobes; 0.5 becomes 0.25, and a texture
            // gets a power-2 texture node.
            object squaredRoughness = parameters["roughness"];
            object glossyRoughness = squaredRoughness is string roughnessTexture
                ? LuxCoreSender.SendPowerTexture(objectName + "_GlassRoughness", roughnessTexture, 2.0).Texture!
                : Math.Pow(Convert.ToDouble(squaredRoughness), 2.0);
            // Only a scalar zero roughness gives smooth glass; any texture or non-zero value gives
            // roughglass.
            string glassMaterialType = glossyRoughness is double scalarRoughness && scalarRoughness == 0.0 ? "glass" : "roughglass";

            // Thin glass always becomes architectural glass with zero roughness, overriding the
            // choice above.
            if (plan.IsThinGlass)
            {
                glassMaterialType = "archglass";
                glossyRoughness = 0.0;
            }

            // Glass transmits the base color, reflects white and uses the plan's IOR.
            Dictionary<string, object> glassParameters = CreateGlassParameters(parameters["basecolor"], glossyRoughness,
                plan.Ior);
            // Bump and displacement inputs are lifted off first so they can be re-attached to
            // whichever final material replaces these parameters.
            string[] textureParameters = { "bumptex", "displacementtex" };
            Dictionary<string, object> textureInputs = new();
            foreach (string textureParameter in textureParameters)
            {
                if (parameters.TryGetValue(textureParameter, out object? textureInput))
                {
                    textureInputs[textureParameter] = textureInput;
                    parameters.Remove(textureParameter);
                }
            }

            // Full scalar transmission with zero scalar metallic makes the object pure glass, so
            // no mix or Disney helper is sent.
            if (transmission is double transmissionAmount && transmissionAmount == 1.0
                && parameters["metallic"] is double transmissionMetallic && transmissionMetallic == 0.0)
            {
                parameters.Clear();
                foreach (KeyValuePair<string, object> parameter in glassParameters)
                {
                    parameters[parameter.Key] = parameter.Value;
                }
            }
            else
            {
                // Otherwise both sides are sent as helper materials that the returned mix blends.
                string disneyName = objectName + "_Material_Disney", glassName = objectName + "_Material_Glass";
                LuxCoreSender.SendMaterial(null, disneyName, "disney", new(parameters));
                LuxCoreSender.SendMaterial(null, glassName, glassMaterialType, glassParameters);

                // Mix amount is transmission × (1 − metallic). Example: 0.6 × (1 − 0.25) = 0.45; a
                // metallic texture becomes a 1 − map node and a transmission texture is scaled by
                // the scalar non-metal part.
                object transmissionAmountNode = parameters["metallic"] is string metallicTexture
                    ? LuxCoreSender.SendMultipliedTexture(objectName + "_TransmissionAmount", transmission,
                        LuxCoreSender.SendSubtractedTexture(objectName + "_NonMetal", 1.0, metallicTexture).Texture!).Texture!
                    : transmission is string transmissionTexture
                        ? LuxCoreSender.SendMultipliedTexture(objectName + "_TransmissionAmount",
                            1.0 - Convert.ToDouble(parameters["metallic"]), transmissionTexture).Texture!
                        : Convert.ToDouble(transmission) * (1.0 - Convert.ToDouble(parameters["metallic"]));
                parameters.Clear();
                parameters["material1"] = disneyName;
                parameters["material2"] = glassName;
                parameters["amount"] = transmissionAmountNode;
                glassMaterialType = "mix";
            }

            // The saved bump and displacement inputs land on the final glass or mix material.
            foreach (KeyValuePair<string, object> texture in textureInputs)
            {
                parameters[texture.Key] = texture.Value;
            }
            return glassMaterialType;
        }

        /// <summary>
        /// Returns the factor unchanged when the map's file is missing or LuxCore rejects it;
        /// otherwise returns a node multiplying the factor by the texture.
        /// </summary>
        private static object BindScalarMaterialTexture(string name, IwTextureMap? map, object factor,
            IwMaterialTextureSlot slot)
        {
            string? path = GetExistingDiffuseTexturePath(map);
            string? textureReference = TrySendImageMapTexture(name, path, 1.0,
                channel: LuxCoreSender.ImageMapChannel(slot));
            return textureReference == null ? factor : LuxCoreSender.SendMultipliedTexture(
                name + "_Factor", factor, textureReference).Texture!;
        }

        /// <summary>
        /// Roughness keys are set only for textures or non-zero values, matching the glass versus
        /// roughglass choice.
        /// </summary>
        private static Dictionary<string, object> CreateGlassParameters(object baseColor, object squaredRoughness,
            double ior)
        {
            Dictionary<string, object> glass = new()
            {
                ["kt"] = baseColor,
                ["kr"] = new[] { 1.0f, 1.0f, 1.0f },
                ["interiorior"] = ior
            };
            if (squaredRoughness is not double scalarRoughness || scalarRoughness != 0.0)
            {
                glass["uroughness"] = squaredRoughness;
                glass["vroughness"] = squaredRoughness;
            }
            return glass;
        }

        /// <summary>
        /// Only glossy2 is converted; other types pass through unchanged.
        /// </summary>
        private static string MapDisneySurfaceMaterial(string materialType, Dictionary<string, object> parameters,
            double metallic)
        {
            if (materialType != "glossy2")
            {
                return materialType;
            }

            // Blender's Principled shader consumes per-vertex basecolor, roughness, metallic and
            // specular. glossy2 cannot consume metallic maps, so translate it to its Disney-compatible form.
            parameters["basecolor"] = parameters["kd"];
            parameters.Remove("kd");
            // Missing uroughness becomes 1.0, and the glossy-only keys are removed so no stale
            // glossy2 values reach the Disney material.
            parameters["roughness"] = parameters.TryGetValue("uroughness", out object? roughness) ? roughness : 1.0;
            parameters.Remove("uroughness");
            parameters.Remove("vroughness");
            parameters.Remove("ks");
            // Metallic comes from the resolved definition, with specular 0.5 and full specular
            // tint as fixed defaults.
            parameters["metallic"] = metallic;
            parameters["specular"] = 0.5;
            parameters["speculartint"] = 1.0;
            return "disney";
        }

        /// <summary>
        /// Decides whether an opaque, non-metallic dielectric keeps glossy2 with an explicit index
        /// instead of becoming Disney.
        /// </summary>
        private static bool ShouldUseHighIorGlossy(IwMaterialDefinition? definition, LuxCoreBlenderMaterialPlan plan,
            double metallic)
        {
            // LuxCore's Disney implementation maps IOR onto specular amount only. Opaque dielectrics
            // with IOR above 1.5, notably automotive paint at 1.85, need the native glossy lobe.
            bool hasUsableIor = definition?.IndexOfRefraction is double ior && double.IsFinite(ior);
            // Car paint, flaked paint, glass and color materials never take this path.
            bool decoratedOrThinTransmissive = definition?.MaterialType is
                IwMaterialType.CarPaint or IwMaterialType.FlakedCarPaint
                or IwMaterialType.Glass or IwMaterialType.Color;
            // Any transmission, opacity below 0.999 or non-opaque alpha mode also keeps the Disney
            // path.
            bool transmittingOrTransparent = plan.Transmission > 0.0 || plan.Opacity < 0.999
                || plan.AlphaMode != IwGltfAlphaMode.Opaque;
            if (!hasUsableIor || decoratedOrThinTransmissive || transmittingOrTransparent || metallic > 1e-6)
            {
                return false;
            }

            // The mapped IOR must exceed 1.5, which requires a raw IOR above 13.375 under
            // MapPowerSurfacingOpaqueIor.
            double mappedIor = MapPowerSurfacingOpaqueIor((double)definition!.IndexOfRefraction!);
            return mappedIor > 1.5;
        }

        /// <summary>
        /// Linearly maps raw IOR 1-100 onto 1-5 after clamping: 1.5 gives about 1.0202, 100 gives
        /// 5.0, and values below 1 give 1.0.
        /// </summary>
        private static double MapPowerSurfacingOpaqueIor(double ior)
        {
            return 1.0 + (Math.Clamp(ior, 1.0, 100.0) - 1.0) * (4.0 / 99.0);
        }

        /// <summary>
        /// Readiness only means some process listens on a loopback address at the default port, not
        /// that it answers requests.
        /// </summary>
        private static bool IsLuxCoreControllerReady()
        {
            try
            {
                // Any failure while enumerating listeners is treated as not ready.
                foreach (IPEndPoint endPoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                {
                    if (endPoint.Port == LuxCorePort && IPAddress.IsLoopback(endPoint.Address))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns at once if a listener already exists; otherwise starts the bundled launcher and
        /// waits for the listener.
        /// </summary>
        private static void EnsureLuxCoreControllerRunning()
        {
            if (IsLuxCoreControllerReady())
            {
                return;
            }

            // The launcher is found relative to the executing assembly's folder, and a missing
            // file throws before any process starts.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            string launcher = Path.Combine(directory, "PowerSurfaceExtraFiles", "LuxCoreController", "StartLuxCore.bat");
            if (!File.Exists(launcher))
            {
                throw new FileNotFoundException("LuxCore launcher was not found.", launcher);
            }

            // Runs the batch file through the command processor; /d skips its AutoRun commands and
            // the process gets no window.
            string shell = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            Process.Start(new ProcessStartInfo(shell)
            {
                Arguments = "/d /c call \"" + launcher + "\"",
                WorkingDirectory = Path.GetDirectoryName(launcher)!,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // Polls about once a second for up to 20 seconds, then throws TimeoutException.
            Stopwatch waiting = Stopwatch.StartNew();
            while (waiting.Elapsed < TimeSpan.FromSeconds(20))
            {
                if (IsLuxCoreControllerReady())
                {
                    // After the listener appears, two more seconds pass before returning, so a
                    // successful wait can take about 22 seconds.
                    Thread.Sleep(2000);
                    return;
                }
                Thread.Sleep(1000);
            }

            throw new TimeoutException("LuxCore did not open its control server on port 8765.");
        }

        /// <summary>
        /// Returns the number of exported subsets; the apply request is only sent when that number
        /// is above zero.
        /// </summary>
        public static int SendMeshesToLuxCore(
            int port = LuxCorePort,
            bool ensureController = true,
            bool sendCamera = true,
            double lineTubeRadius = 0.0,
            double vertexSphereRadius = 0.0,
            RenderPrimitiveAppearance? lineAppearance = null,
            RenderPrimitiveAppearance? vertexAppearance = null,
            bool includeSilhouetteEdges = false,
            BlenderRenderSettings? primitiveSettings = null)
        {
            // The port scope sets LuxCoreSender's current port for the rest of this call and is
            // disposed on return or exception.
            using var portScope = LuxCoreSender.UsePort(port);

            // Auto-start only works with the default port, so a custom port with ensureController
            // true throws before anything is sent.
            if (ensureController)
            {
                if (port != LuxCorePort)
                {
                    throw new ArgumentException(
                        "The bundled interactive LuxCore launcher uses port 8765. Start the custom-port controller first and pass ensureController: false.",
                        nameof(port));
                }

                EnsureLuxCoreControllerRunning();
            }

            // The camera goes first, using the viewport size without overrides.
            if (sendCamera)
            {
                SendCameraUpdate();
            }

            // Frame against the full scene (render candidates), not just the export targets, so a
            // filter never rescales the model.
            IwExtent3d sceneExtent = Global.OpenContext.GraphicObjContainer.GetSceneBBox();
            // The turntable pivots about the midpoint of the whole scene box, in Z-up coordinates
            // like the meshes.
            IwVector3d sceneCenter = sceneExtent.Evaluate(0.5, 0.5, 0.5);
            IwVector3f turntableCenter = RenderCoordinateSystem.ToZUp(new IwVector3f(
                (float)sceneCenter.x, (float)sceneCenter.y, (float)sceneCenter.z));
            // With no settings, the turntable angle is 0 and the axis is "Z", so the geometry is
            // not rotated.
            double turntableAngleDegrees = primitiveSettings?.TurntableAngleDegrees ?? 0.0;
            string turntableAxis = primitiveSettings?.TurntableAxis ?? "Z";

            // The capture flag is passed through to the object query.
            IwTArray<AbsGeometricObject> geomObjs = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(
                LuxCoreSender.IsCapturing);
            int objectIndex = 0;
            int exportedSubsets = 0;
            LuxCoreMaterialWarnings materialWarnings = new();
            // Clippers are captured before meshes are sent and written after, using the owner map
            // built during the walk.
            RenderVolumeClippers volumeClippers = RenderVolumeClippers.Capture(default);
            // Maps each mesh identifier to its owning object GUID for the clipper export.
            Dictionary<string, Guid> subsetOwners = new();

            foreach (AbsGeometricObject geomObj in geomObjs)
            {
                if (geomObj == null || !geomObj.IsNodeVisible)
                {
                    continue;
                }

                // In capture mode, objects hidden for animation get their graphics cache rebuilt
                // before it is read.
                if (LuxCoreSender.IsCapturing && !geomObj.IsAnimationVisible)
                {
                    geomObj.UpdateGraphicCache();
                }

                GraphicsCache? graphicCache = geomObj.GraphicCache;

                if (graphicCache == null)
                {
                    continue;
                }

                IwTArray<AbsGraphicsCacheMesh> meshCaches = graphicCache.MeshCaches;
                // The object counter only advances for objects that have a cache, so skipped
                // objects leave no gaps in the identifiers.
                objectIndex++;
                int cacheIndex = 0;
                // The primitive context is captured once per object and shared by its line tubes
                // and vertex spheres.
                RenderPrimitiveContext primitiveContext = RenderPrimitiveContext.Capture(geomObj, primitiveSettings);

                foreach (AbsGraphicsCacheMesh meshCache in meshCaches)
                {
                    // Caches whose kind is hidden for this object and display type are skipped
                    // before any primitive is built.
                    if (!RenderGeometryVisibility.ShouldExportSourceCache(meshCache, geomObj.HideFaces, graphicCache.DisplayType))
                    {
                        continue;
                    }

                    using ShadedGraphicsCacheMesh? lineTubes = RenderLineTubes.CreateWithOptions(
                        meshCache,
                        RenderGeometryVisibility.ShouldExportCurveCache(meshCache, geomObj.HideEdges, graphicCache.DisplayType) ? lineTubeRadius : 0.0,
                        lineAppearance,
                        primitiveContext,
                        false);
                    using ShadedGraphicsCacheMesh? vertexSpheres = RenderVertexSpheres.CreateWithOptions(
                        meshCache,
                        graphicCache.DisplayType == GraphicsCacheDisplayType.MeshOnly ? 0.0 : vertexSphereRadius,
                        geomObj.HideVertices,
                        vertexAppearance,
                        primitiveContext);
                    // Tubes and spheres come first in the list, followed by the composite's shaded
                    // caches or the shaded cache itself.
                    IwTArray<ShadedGraphicsCacheMesh> primitiveCaches = new IwTArray<ShadedGraphicsCacheMesh>();
                    if (lineTubes != null)
                    {
                        primitiveCaches.Add(lineTubes);
                    }
                    if (vertexSpheres != null)
                    {
                        primitiveCaches.Add(vertexSpheres);
                    }

                    // An invisible composite or shaded cache skips the whole iteration, including
                    // its tubes and spheres, which the using declarations still dispose.
                    if (meshCache is CompositeShadedGraphicsCacheMesh compositeCache)
                    {
                        if (!compositeCache.Visible)
                        {
                            continue;
                        }

                        primitiveCaches.Append(compositeCache.ShadedCaches);
                    }

                    if (meshCache is ShadedGraphicsCacheMesh shadedCache)
                    {
                        if (!shadedCache.Visible)
                        {
                            continue;
                        }

                        primitiveCaches.Add(shadedCache);
                    }

                    // The cache counter advances only for caches that reach this point.
                    cacheIndex++;
                    int materialIndex = 0;

                    foreach (ShadedGraphicsCacheMesh drawableCache in primitiveCaches)
                    {
                        if (!drawableCache.Visible)
                        {
                            continue;
                        }

                        // The material counter counts only visible drawables, so it can differ
                        // from list positions.
                        materialIndex++;

                    ShadedGraphicsCacheMesh shadedMeshCache = drawableCache;
                    if (shadedMeshCache == null)
                    {
                        continue;
                    }

                        // Each extracted subset owns buffers that are disposed after all its sends
                        // finish.
                        IwTArray<ExtractedSubset> subsetMeshes = shadedMeshCache.ExtractSubsetMeshes(
                            false);
                        int subsetIndex = 0;

                        foreach (ExtractedSubset subsetMesh in subsetMeshes)
                        {
                            // The identifier combines the object GUID with all four counters, so
                            // each subset gets its own key, and Dictionary.Add would throw on a
                            // repeat.
                            string meshIdentifier = RenderMeshIdentifier(geomObj.UniqueGUID, objectIndex,
                                                cacheIndex, materialIndex, subsetIndex);
                            subsetOwners.Add(meshIdentifier, geomObj.UniqueGUID);
                            subsetIndex++;

                            // A tube material wins, then a sphere material, and null lets the
                            // subset's own material apply.
                            SendOneMesh(geomObj,
                                meshIdentifier,
                                subsetMesh.Subset,
                                subsetMesh.Indices,
                                subsetMesh.Vertices,
                                subsetMesh.Normals,
                                subsetMesh.TextureUVs,
                                shadedMeshCache.Mesh.ObjectToWorldTransform,
                                    RenderLineTubes.GetMaterial(shadedMeshCache)
                                        ?? RenderVertexSpheres.GetMaterial(shadedMeshCache),
                                    turntableCenter,
                                    turntableAngleDegrees,
                                    turntableAxis,
                                    materialWarnings);
                            exportedSubsets++;
                        }

                        // The subsets are disposed only after every SendOneMesh call for this
                        // drawable has returned.
                        subsetMeshes.DisposeContents<ExtractedSubset>();
                        subsetMeshes.Dispose();
                    }
                }
            }

            foreach (string warning in materialWarnings.Summaries())
            {
            }

            // With clippers present, they are written to a unique temporary file that the
            // controller reads by path.
            if (volumeClippers.Any)
            {
                string hostPath = Path.Combine(Path.GetTempPath(), "PowerSurfacingStudio", "ClipperExports",
                    Guid.NewGuid().ToString("N"), "volume-clippers.bin");
                Vector3 center3D = new(turntableCenter.x, turntableCenter.y, turntableCenter.z);
                // System.Numerics uses row vectors, so this moves the center to the origin,
                // rotates, and moves it back. The angle is reduced modulo 360 first; 450 degrees
                // gives π/2.
                Matrix4x4 positionToWorld = Matrix4x4.CreateTranslation(-center3D)
                    * Matrix4x4.CreateFromAxisAngle(turntableAxis == "X" ? Vector3.UnitX
                        : turntableAxis == "Y" ? Vector3.UnitY : Vector3.UnitZ,
                        (float)(turntableAngleDegrees % 360.0 * Math.PI / 180.0))
                    * Matrix4x4.CreateTranslation(center3D);
                // The finally block deletes the file and its unique folder even if writing or
                // sending fails; the parent folders are left in place.
                try
                {
                    volumeClippers.Write(hostPath, subsetOwners, includeGrids: true,
                        turntable: positionToWorld);
                    LuxCoreSender.SendControlCommand(new Dictionary<string, object?>
                    {
                        ["cmd"] = "volume_clippers",
                        ["file"] = hostPath
                    });
                }
                finally
                {
                    if (File.Exists(hostPath))
                    {
                        File.Delete(hostPath);
                    }
                    string? staging = Path.GetDirectoryName(hostPath);
                    if (Directory.Exists(staging))
                    {
                        Directory.Delete(staging);
                    }
                }
            }
            else
            {
                // Without clippers the same command is sent without a file key.
                LuxCoreSender.SendControlCommand(new Dictionary<string, object?>
                {
                    ["cmd"] = "volume_clippers"
                });
            }

            // StartAndApply runs only after every mesh, material and clipper command has been
            // sent; a null reply throws.
            if (exportedSubsets > 0)
            {
                LuxCoreReply apply = LuxCoreSender.StartAndApply();
                if (apply is null)
                {
                    throw new InvalidOperationException("LuxCore could not apply the streamed scene and materials.");
                }
            }

            // Objects that were skipped or have no subsets add nothing to this count.
            return exportedSubsets;


        }
    }
}
