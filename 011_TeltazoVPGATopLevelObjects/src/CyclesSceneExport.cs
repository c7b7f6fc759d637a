/*
 * Exports a captured Cycles render scene to a folder as XML, JSON and little-endian binary files,
 * then writes per-frame camera and object pose files into the same folder. Create captures the
 * scene and sets its sample count. Write produces the full static export: clippers, topology
 * layers, names, HDRI ground, layer settings, copied assets, scene.xml and geometry.bin.
 * WriteRemoteScene runs Write, rewrites scene.xml without the camera and adds coordinates.json.
 * The WriteRemoteFrame overloads then write view.xml, transforms.json, poses.bin and a clipper
 * frame file, either for a turntable angle or for a camera with animation deltas; all of these
 * files rely on the order of the Meshes list.
 */
using System.Numerics;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Text.Json;
using System.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
    public sealed class CyclesSceneSnapshot : IRemoteSceneSnapshot
    {
        internal XDocument Scene { get; init; } = null!;
        internal List<CyclesMeshSnapshot> Meshes { get; init; } = null!;
        internal Dictionary<string, string> Assets { get; init; } = null!;
        internal uint LayerFlags { get; init; }
        internal int AmbientOcclusionSamples { get; init; }
        internal int GroundShadowSamples { get; init; }
        internal int GroundReflectionSamples { get; init; }
        internal float OcclusionDistancePercent { get; init; }
        internal float GroundOffsetPercent { get; init; }
        internal bool GroundWorldXY { get; init; }
        internal float OriginZ { get; init; }
        internal HdriGroundProjection? HdriGround { get; init; }
        internal double[]? HdriGroundLighting { get; init; }
        internal string? HdriGroundAsset { get; init; }
        public IReadOnlyList<string> Warnings { get; init; } = null!;
        public int MeshCount => Meshes.Count;
        internal double[] CoordinateOrigin { get; init; } = null!;
        internal Matrix4x4 ClipperTurntable { get; init; } = Matrix4x4.Identity;
        internal RenderVolumeClippers VolumeClippers { get; init; } = null!;
        /// <summary>
        /// Names each mesh "m" plus its list index, so the third mesh becomes "m2", and maps that
        /// name to its source object id; keys are distinct indices, and the dictionary is rebuilt
        /// on every access.
        /// </summary>
        private Dictionary<string, Guid> ClipperTargets =>
            Meshes.Select((m, i) => new { m, i }).ToDictionary(v => "m" + v.i, v => v.m.SourceObjectId);
        public void WriteRemoteScene(string directory, CancellationToken token)
        {
            // Every remote writer needs a per-object transform on each mesh, because frames move
            // objects by replacing those matrices.
            if (Meshes.Any(m => m.ObjectTransform == null)) throw new InvalidOperationException("Capture a separated scene first.");
            Write(directory, token);
            XDocument frameScene = new(Scene);
            // Works on a copy so Scene keeps its camera for WriteRemoteFrame; removing each
            // top-level element that holds a camera leaves the camera to each frame's view.xml,
            // and this file overwrites the scene.xml that Write just produced.
            frameScene.Root!.Elements().Where(e => e.DescendantsAndSelf("camera").Any()).Remove();
            string file = Path.Combine(directory, "scene.xml");
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false)
            })) frameScene.Save(writer);
            // Objects are listed in the same order as geometry.bin and the pose files, so each
            // index refers to the same mesh everywhere.
            WriteJson(Path.Combine(directory, "coordinates.json"), new
            {
                version = 1,
                space = "ObjectLocal",
                sourceSpace = "CyclesZUp",
                units = CoordinateOrigin,
                matrixOrder = "RowVector; translation at indices 12,13,14",
                objects = Meshes.Select((mesh, index) => new
                {
                    index,
                    name = mesh.ObjectName,
                    sourceGuid = mesh.SourceObjectId,
                    occurrence = mesh.PlacementSnapshot?.OccurrencePath,
                    material = mesh.MaterialName
                })
            });
        }

        public void WriteRemoteFrame(string directory, double angleDegrees = 0, string axis = "Z")
        {
            if (Meshes.Any(m => m.ObjectTransform == null)) throw new InvalidOperationException("Capture a separated scene first.");
            System.IO.Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "view.xml");
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false)
            })) new XDocument(new XElement("cycles",
                new XElement(Scene.Root!.Elements().Single(e => e.DescendantsAndSelf("camera").Any())))).Save(writer);
            Vector3 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
            foreach (CyclesMeshSnapshot mesh in Meshes)
            {
                var matrix = mesh.ObjectTransform!;
                for (int i = 0; i < mesh.Positions.Length; i += 3)
                {
                    double x = mesh.Positions[i], y = mesh.Positions[i + 1], z = mesh.Positions[i + 2];
                    // Applies the matrix to the point as a row vector, with translation taken from
                    // entries 12, 13 and 14; an identity matrix with (1,2,3) there moves the
                    // origin to (1,2,3).
                    Vector3 point = new((float)(x * matrix[0] + y * matrix[4] + z * matrix[8] + matrix[12]),
                        (float)(x * matrix[1] + y * matrix[5] + z * matrix[9] + matrix[13]),
                        (float)(x * matrix[2] + y * matrix[6] + z * matrix[10] + matrix[14]));
                    min = Vector3.Min(min, point); max = Vector3.Max(max, point);
                }
            }
            // Center of the world-space bounding box over all vertices of all meshes; the
            // turntable turns around this point.
            Vector3 center = (min + max) * .5f;
            // Any axis string other than "X" or "Y" falls back to Z.
            Vector3 axisVector = axis == "X" ? Vector3.UnitX : axis == "Y" ? Vector3.UnitY : Vector3.UnitZ;
            // With System.Numerics row vectors the factors apply left to right: move the center to
            // the origin, rotate, move back. The angle is reduced modulo 360 first, so 450 becomes
            // 90, which is pi/2 radians, while -90 stays -90.
            Matrix4x4 rotation = Matrix4x4.CreateTranslation(-center)
                * Matrix4x4.CreateFromAxisAngle(axisVector, (float)(angleDegrees % 360 * Math.PI / 180))
                * Matrix4x4.CreateTranslation(center);
            double[] Rotate(double[] transform)
            {
                // A whole number of turns returns a plain copy and avoids round-off from the
                // rotation matrix.
                if (Math.Abs(angleDegrees % 360) < 1e-10) return transform.ToArray();
                double[] turn =
                [
                    rotation.M11, rotation.M12, rotation.M13, rotation.M14,
                    rotation.M21, rotation.M22, rotation.M23, rotation.M24,
                    rotation.M31, rotation.M32, rotation.M33, rotation.M34,
                    rotation.M41, rotation.M42, rotation.M43, rotation.M44
                ];
                // Computes transform times turn in row-major, row-vector layout, so the object's
                // own transform applies first and the turntable second.
                double[] result = new double[16];
                for (int row = 0; row < 4; row++)
                    for (int col = 0; col < 4; col++)
                        for (int i = 0; i < 4; i++) result[4 * row + col] += transform[4 * row + i] * turn[4 * i + col];
                return result;
            }
            // Turntable frames scale opacity by the capture's preview opacity, so 0.8 times 0.5
            // gives 0.4.
            var poses = Meshes.Select((mesh, index) => new RemoteMeshPose(index, mesh.ObjectName,
                Rotate(mesh.ObjectTransform!), mesh.ObjectOpacity * mesh.CaptureAnimationPreviewOpacity)).ToArray();
            WriteFramePoses(directory, 2, poses);
            // The same rotation goes to the clippers so they turn with the objects; grids stay in
            // the static file written by Write.
            VolumeClippers.Write(Path.Combine(directory, "volume-clipper-frame.bin"), ClipperTargets,
                includeGrids: false, turntable: rotation);
        }

        public void WriteRemoteFrame(string directory, IwCamera camera, int width, int height) =>
            WriteRemoteFrame(directory, camera, width, height, null);
        public void WriteRemoteFrame(string directory, IwCamera camera, int width, int height,
            IReadOnlyDictionary<Guid, IwAxis2Placement>? animationDeltas, IReadOnlyDictionary<Guid, double>? animationOpacities = null)
        {
            ArgumentNullException.ThrowIfNull(camera);
            // A non-positive width or height is reported under the width parameter name.
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (Meshes.Any(m => m.ObjectTransform == null))
                throw new InvalidOperationException("Capture a separated scene first.");
            Directory.CreateDirectory(directory);
            var origin = new IwVector3d(CoordinateOrigin[0], CoordinateOrigin[1], CoordinateOrigin[2]);
            // The camera is placed relative to CoordinateOrigin, the same origin the object
            // transforms use, so camera and objects share one space.
            XElement camElement = CyclesSceneExporter.CreateCameraTransform(camera, width, height, origin);
            string file = Path.Combine(directory, "view.xml");
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false)
            })) new XDocument(new XElement("cycles", camElement)).Save(writer);
            // Opacity falls back to 1 when no dictionary is given or the object id is missing; 0.5
            // with an animation value of 0.4 gives 0.2.
            var poses = Meshes.Select((mesh, index) => new RemoteMeshPose(index, mesh.ObjectName,
                FrameTransform(mesh, animationDeltas), mesh.ObjectOpacity *
                    (animationOpacities?.GetValueOrDefault(mesh.SourceObjectId, 1) ?? 1))).ToArray();
            // transforms.json uses version 1 when no animation opacities are given and version 2
            // when they are.
            WriteFramePoses(directory, animationOpacities == null ? 1 : 2, poses);
            VolumeClippers.Write(Path.Combine(directory, "volume-clipper-frame.bin"), ClipperTargets,
                includeGrids: false, animation: animationDeltas);
        }
        private double[] FrameTransform(CyclesMeshSnapshot mesh, IReadOnlyDictionary<Guid, IwAxis2Placement>? animationDeltas)
        {
            if (animationDeltas == null) return mesh.ObjectTransform!.ToArray();
            // Builds the motion relative to the captured pose: the placement snapshot supplies it
            // when present; otherwise the inverse of the capture's preview delta is applied to the
            // object's animated placement, with a default placement for ids missing from the
            // dictionary.
            IwMatrix deltaMatrix = mesh.PlacementSnapshot != null
                ? mesh.PlacementSnapshot.DeltaFromCapture(animationDeltas)
                : mesh.CaptureAnimationPreviewDelta.Invert().TransformAxis2PlacementWithScale(
                    animationDeltas.GetValueOrDefault(mesh.SourceObjectId, new IwAxis2Placement(false)))
                    .GetIwMatrixWithScale();
            double[] delta = MatrixValues(deltaMatrix);
            // World transform times delta, then converted into Cycles object space around
            // CoordinateOrigin; WorldObjectTransform must be set and hold 16 values here.
            return CyclesSceneExporter.ToCyclesObjectTransform(
                Multiply(mesh.WorldObjectTransform!, delta),
                new IwVector3d(CoordinateOrigin[0], CoordinateOrigin[1], CoordinateOrigin[2]));
        }
        /// <summary>
        /// Flattens the matrix row by row, so entry [row, col] lands at 4 * row + col.
        /// </summary>
        private static double[] MatrixValues(IwMatrix matrix)
        {
            double[] values = new double[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++) values[4 * row + col] = matrix[row, col];
            return values;
        }
        /// <summary>
        /// Row-major 4x4 product, left times right; with row vectors, left's transform is applied
        /// before right's.
        /// </summary>
        private static double[] Multiply(IReadOnlyList<double> left, IReadOnlyList<double> right)
        {
            if (left.Count != 16 || right.Count != 16)
                throw new InvalidDataException("Invalid object transform.");
            double[] result = new double[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int i = 0; i < 4; i++) result[4 * row + col] += left[4 * row + i] * right[4 * i + col];
            return result;
        }
        /// <summary>
        /// These property names become the JSON keys in transforms.json; ObjectId carries the
        /// mesh's object name, not its id.
        /// </summary>
        private sealed record RemoteMeshPose(int Mesh, string ObjectId, double[] Matrix, double Opacity);
        private static void WriteFramePoses(string directory, int jsonVersion, IReadOnlyList<RemoteMeshPose> poses)
        {
            // transforms.json is written before validation, so it already exists if a pose below
            // is rejected.
            WriteJson(Path.Combine(directory, "transforms.json"),
                new { version = jsonVersion, objects = poses });
            using var binary = new BinaryWriter(File.Create(Path.Combine(directory, "poses.bin")));
            // Header is a magic int and format version 1, followed by the pose count.
            binary.Write(0x50435056); binary.Write(1);
            binary.Write(poses.Count);
            for (int index = 0; index < poses.Count; index++)
            {
                var p = poses[index];
                // Each pose must sit at its own mesh index, hold 16 finite values and have a
                // finite opacity between 0 and 1.
                if (p.Mesh != index || p.Matrix == null || p.Matrix.Length != 16 ||
                    p.Matrix.Any(value => !double.IsFinite(value)) || !double.IsFinite(p.Opacity) ||
                    p.Opacity is < 0 or > 1)
                    throw new InvalidDataException("Invalid persistent Cycles object pose.");
                // In the row-vector layout the last column must be 0, 0, 0, 1, so a pose with a
                // projective term is rejected.
                if (p.Matrix[3] != 0 || p.Matrix[7] != 0 || p.Matrix[11] != 0 || p.Matrix[15] != 1)
                    throw new InvalidDataException("Persistent Cycles object poses must be affine.");
                // Each record is 140 bytes: a 4-byte mesh index, sixteen 8-byte doubles and an
                // 8-byte opacity.
                binary.Write(p.Mesh); foreach (double value in p.Matrix) binary.Write(value);
                binary.Write(p.Opacity);
            }
        }
        /// <summary>
        /// Line endings are first collapsed to LF so existing CRLF pairs don't become CR CR LF;
        /// everything is then CRLF with a final newline, written as UTF-8 without a byte-order
        /// mark.
        /// </summary>
        private static void WriteJson(string file, object value) => File.WriteAllText(file,
            JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true })
                .Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n", new UTF8Encoding(false));
        /// <summary>
        /// Captures the open scene for one direct Cycles render of the given sample count; the
        /// capture's warnings go to report.
        /// </summary>
        public static CyclesSceneSnapshot Create(BlenderRenderSettings settings, int samples, Action<string>? report = null)
        {
            ArgumentNullException.ThrowIfNull(settings);
            CyclesSceneSnapshot snapshot = CyclesSceneExporter.Capture(settings);
            // Element returns null when the captured scene has no integrator, so one is created.
            XElement integrator = snapshot.Scene.Root!.Element("integrator");
            if (integrator == null)
            {
                integrator = new XElement("integrator");
                // AddFirst puts the new integrator ahead of all other scene elements.
                snapshot.Scene.Root.AddFirst(integrator);
            }
            // The sample count is clamped to at least 1, so 0 or a negative value becomes 1.
            integrator.SetAttributeValue("aa_samples", Math.Max(1, samples));
            foreach (string warning in snapshot.Warnings)
                report?.Invoke(warning);
            return snapshot;
        }

        public void Write(string directory, CancellationToken token)
        {
            Directory.CreateDirectory(directory);
            // The static clipper file includes grids and uses the capture's fixed turntable
            // matrix.
            VolumeClippers.Write(Path.Combine(directory, "volume-clippers.bin"), ClipperTargets,
                includeGrids: true, turntable: ClipperTurntable);
            // The file is written only when some mesh has a non-zero layer; otherwise a copy from
            // an earlier export in this folder is deleted.
            if (Meshes.Any(mesh => mesh.TopologyLayer != 0))
            {
                using var topology = new BinaryWriter(File.Create(Path.Combine(directory, "topology-layers.bin")));
                topology.Write(0x4C545056); topology.Write(1);
                topology.Write(Meshes.Count);
                foreach (CyclesMeshSnapshot mesh in Meshes) topology.Write(mesh.TopologyLayer);
            }
            else File.Delete(Path.Combine(directory, "topology-layers.bin"));
            using (var names = new BinaryWriter(File.Create(Path.Combine(directory, "capture_names.bin"))))
            {
                // Mesh count, then two length-prefixed UTF-8 strings per mesh, with "Object" and
                // "Material" used when a name is null.
                names.Write(Meshes.Count);
                foreach (CyclesMeshSnapshot mesh in Meshes)
                    foreach (string value in new[] { mesh.ObjectName ?? "Object", mesh.MaterialName ?? "Material" })
                    {
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
                        names.Write(bytes.Length);
                        names.Write(bytes);
                    }
            }
            if (HdriGround is { } g)
            {
                using var hdri = new BinaryWriter(File.Create(Path.Combine(directory, "hdri-ground.bin")));
                hdri.Write(0x47485056); hdri.Write(1);
                // The lighting values carry no count prefix, so the reader must know how many
                // follow; when HdriGround is set, HdriGroundLighting and HdriGroundAsset must be
                // set as well.
                foreach (double value in new[] { g.CenterX, g.CenterY, g.GroundZ, g.CaptureHeight }) hdri.Write(value);
                foreach (double value in HdriGroundLighting!) hdri.Write(value);
                byte[] asset = System.Text.Encoding.UTF8.GetBytes(HdriGroundAsset!);
                hdri.Write(asset.Length); hdri.Write(asset);
            }
            // Version 3 layout is ten 4-byte fields: magic, version, flags, occlusion distance,
            // ground world-XY flag as 0 or 1, ground offset, origin Z, and the three sample
            // counts.
            using (var sidecar = new BinaryWriter(File.Create(Path.Combine(directory, "layers.bin"))))
            { sidecar.Write(0x4C435056); sidecar.Write(3); sidecar.Write(LayerFlags);
              sidecar.Write(OcclusionDistancePercent); sidecar.Write(GroundWorldXY ? 1u : 0u);
              sidecar.Write(GroundOffsetPercent); sidecar.Write(OriginZ);
              sidecar.Write(AmbientOcclusionSamples); sidecar.Write(GroundShadowSamples);
              sidecar.Write(GroundReflectionSamples); }
            foreach (var item in Assets)
            {
                // Cancellation is checked before each copy, so files written before it stay in the
                // folder.
                token.ThrowIfCancellationRequested();
                // Keys are source paths and values are names relative to the export folder.
                // File.Copy overwrites an asset that already exists, so writing again into the
                // same folder replaces it.
                File.Copy(item.Key, Path.Combine(directory, item.Value), overwrite: true);
            }
            // This scene.xml still contains the camera; WriteRemoteScene replaces it afterwards.
            string scene = Path.Combine(directory, "scene.xml");
            using (XmlWriter writer = XmlWriter.Create(scene, new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false)
            })) Scene.Save(writer);
            using FileStream file = File.Create(Path.Combine(directory, "geometry.bin"));
            using BinaryWriter writer2 = new(file);
            // Header is a magic int, format version 1 and the mesh count, followed by one record
            // per mesh in list order.
            writer2.Write(0x4D435056); writer2.Write(1); writer2.Write(Meshes.Count);
            foreach (CyclesMeshSnapshot mesh in Meshes)
            {
                token.ThrowIfCancellationRequested();
                // Counts are derived from the flat arrays: 30 position floats give 10 vertices,
                // and 12 indices give 4 triangles.
                writer2.Write(mesh.Positions.Length / 3); writer2.Write(mesh.Indices.Length / 3);
                // Bit 1 marks normals and bit 2 marks UVs, so a mesh with both writes 3, and only
                // the arrays present follow.
                writer2.Write((mesh.Normals != null ? 1 : 0) | (mesh.Uvs != null ? 2 : 0));
                foreach (float value in mesh.Positions) writer2.Write(value);
                if (mesh.Normals != null) foreach (float value in mesh.Normals) writer2.Write(value);
                if (mesh.Uvs != null) foreach (float value in mesh.Uvs) writer2.Write(value);
                foreach (int value in mesh.Indices) writer2.Write(value);
            }
        }
    }

    /// <summary>
    /// Per-mesh capture data: flat xyz positions, optional normals and UVs, triangle indices in
    /// groups of three, and the transforms, opacities and animation state the frame writers use.
    /// </summary>
    internal sealed class CyclesMeshSnapshot
    {
        internal uint TopologyLayer;
        internal string ObjectName = null!;
        internal string MaterialName = null!;
        internal Guid SourceObjectId;
        internal float[] Positions = null!;
        internal float[]? Normals;
        internal float[]? Uvs;
        internal int[] Indices = null!;
        /// <summary>
        /// Sixteen row-major values for a row-vector transform with translation at 12, 13 and 14,
        /// in Cycles space around the coordinate origin.
        /// </summary>
        internal double[]? ObjectTransform;
        /// <summary>
        /// Transform before the origin conversion; FrameTransform multiplies the animation delta
        /// onto it.
        /// </summary>
        internal double[]? WorldObjectTransform;
        internal AssemblyTransformSnapshot? PlacementSnapshot;
        /// <summary>
        /// Animation delta active at capture time; FrameTransform inverts it so later deltas are
        /// measured from the captured pose.
        /// </summary>
        internal IwAxis2Placement CaptureAnimationPreviewDelta = new IwAxis2Placement(false);
        internal double ObjectOpacity = 1;
        /// <summary>
        /// Preview opacity from capture time; turntable frames multiply it onto ObjectOpacity.
        /// </summary>
        internal double CaptureAnimationPreviewOpacity = 1;
    }
}
