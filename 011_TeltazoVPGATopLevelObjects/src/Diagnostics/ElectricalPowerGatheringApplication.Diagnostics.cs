/*
 * Captures comparable snapshots of mesh bodies and stores recorded diagnostic sessions on a
 * document as a size-limited, base64-encoded zip. Pack zips the files and Read reverses it,
 * checking entry names, sizes and a manifest whose SHA-256 must match the starting model. Events
 * then walks the journal line by line and requires consecutive sequence numbers. Summary, Export
 * and AttachCompletedScript all decode through Read, so a stored script passes the same checks
 * whether it is summarised, exported or attached. Deletion of history objects joins recording and
 * replay through an adapter registered when the module loads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.VPGATopLevelObjects.Diagnostics
{
    public sealed class DiagnosticMeshCheckpoint
    {
        public string[] Structure { get; set; }
        public double[] Values { get; set; }
        /// <summary>
        /// Flattens the mesh into ordered structure strings plus a flat list of coordinates, so two
        /// captures can be compared item by item. A body with no mesh gives two empty arrays, and
        /// any NaN or infinity makes it throw.
        /// </summary>
        internal static DiagnosticMeshCheckpoint Capture(VPGAMeshObject body)
        {
            List<string> structure = [];
            List<double> values = [];
            // The count is recorded first, and a null array counts as 0, so a missing array and an
            // empty one both appear as "label:0". Each vector then adds three values in x, y, z
            // order.
            void Vectors(string label, IwTArray<IwVector3d> vectors)
            {
                structure.Add(label + ":" + (vectors?.Size ?? 0).ToString());
                if (vectors == null) return;
                foreach (IwVector3d value in vectors) { values.Add(value.x); values.Add(value.y); values.Add(value.z); }
            }
            IwMesh mesh = body.Mesh;
            if (mesh == null) return new DiagnosticMeshCheckpoint { Structure = [], Values = [] };
            Vectors("normals", mesh.NormalVectors); Vectors("uv", mesh.TextureCoordinates);
            structure.Add("materials:" + string.Join(",", mesh.FaceMaterialIDs ?? []));
            structure.Add("smoothing:" + string.Join(",", mesh.FaceSmoothingGroups ?? []));
            using IwTArray<IwVector3d> points = [];
            using IwTArray<int> indices = [];
            // The two buffers are refilled for each face, and only the index buffer is written
            // into the structure. GetFaceNormalsAndIndices also overwrites the points buffer,
            // which is not read afterwards.
            for (int i = 0; i < mesh.NumberOfFaces; i++)
            {
                mesh.GetFacePointsAndIndices(i, points, indices);
                structure.Add($"face:{i}:{mesh.IsFaceVisible(i)}:{string.Join(",", indices)}");
                // Normal and texture index lines are added only when those arrays are non-empty,
                // so each face adds one to three lines.
                if (mesh.NormalVectors?.Size > 0) { mesh.GetFaceNormalsAndIndices(i, points, indices); structure.Add("normal-indices:" + string.Join(",", indices)); }
                if (mesh.TextureCoordinates?.Size > 0) { mesh.GetFaceTextureIndices(i, indices); structure.Add("texture-indices:" + string.Join(",", indices)); }
            }
            // Group lines and their face lists are sorted ordinally so the result does not depend
            // on container order. For example, faces {3,1} become "group:<type>:1,3".
            if (mesh.FaceGroupContainer != null)
                structure.AddRange(mesh.FaceGroupContainer.GetChildrenRecursive<MeshFaceGroup>().Select(group => "group:" + group.ImplicitSurface?.GetType().FullName + ":" + string.Join(",", (group.FacesInGroup ?? []).Order())).Order(StringComparer.Ordinal));
            // The finiteness check runs only after every value has been collected, so a bad value
            // anywhere discards the whole capture.
            if (values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Non-finite mesh checkpoint values.");
            return new DiagnosticMeshCheckpoint { Structure = [.. structure], Values = [.. values] };
        }
    }
    public static class DiagnosticModelScript
    {
        /// <summary>
        /// These are the only entry names Read accepts and the exact set AttachCompletedScript
        /// packs. The set's count of four also caps the number of zip entries.
        /// </summary>
        private static readonly HashSet<string> Names = new(StringComparer.Ordinal) { "start.PwrSrf", "manifest.json", "start-state.json", "events.jsonl" };
        private const int MaximumCompressedBytes = 12582896;
        private const int MaximumExpandedBytes = 128 * 1024 * 1024;
        private const long MaximumEncodedLength = 16777198;
        internal static byte[] Json<T>(T value)
        {
            using MemoryStream stream = new();
            JsonSerializer.Serialize(stream, value, DiagnosticSessionFiles.Json);
            // The trailing CRLF makes each serialized value end on its own line, which matches the
            // line-by-line reading in Events.
            stream.Write("\r\n"u8);
            return stream.ToArray();
        }
        internal static string Pack(Dictionary<string, byte[]> files)
        {
            // The uncompressed total is checked up front. The compressed size is known only after
            // the archive is written, so that limit is checked later.
            if (files.Sum(static f => (long)f.Value.Length) > MaximumExpandedBytes) throw new IOException("The embedded recording exceeds the 128 MiB expanded-script limit. The separate recording remains available.");
            using MemoryStream memory = new();
            // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal
            // writes the central directory, so the length is read only after this block.
            using (ZipArchive zip = new(memory, ZipArchiveMode.Create, true))
                foreach (var file in files) { using Stream output = zip.CreateEntry(file.Key, CompressionLevel.Optimal).Open(); output.Write(file.Value); }
            if (memory.Length > MaximumCompressedBytes) throw new IOException("The embedded recording exceeds the model's 12 MiB compressed-script limit. The separate recording remains available.");
            // GetBuffer is bounded by Length because the buffer can be larger than the data
            // written.
            return Convert.ToBase64String(memory.GetBuffer(), 0, checked((int)memory.Length));
        }
        internal static Dictionary<string, byte[]> Read(string encoded)
        {
            if (string.IsNullOrEmpty(encoded) || encoded.Length > MaximumEncodedLength) throw new InvalidDataException("Invalid embedded script size.");
            using ZipArchive zip = new(new MemoryStream(Convert.FromBase64String(encoded)), ZipArchiveMode.Read);
            Dictionary<string, byte[]> result = new(StringComparer.Ordinal);
            long expanded = 0;
            // The entry count is checked before any entry is opened.
            if (zip.Entries.Count > Names.Count) throw new InvalidDataException("Too many embedded script entries.");
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                expanded = checked(expanded + entry.Length);
                // An entry is rejected if its name is unknown or repeated, its length is negative,
                // the running total passes 128 MiB, or it is events.jsonl and larger than 32 MiB.
                if (!Names.Contains(entry.FullName) || result.ContainsKey(entry.FullName) || entry.Length < 0 || expanded > MaximumExpandedBytes || (entry.FullName == "events.jsonl" && entry.Length > 32 * 1024 * 1024)) throw new InvalidDataException("Invalid embedded script entry.");
                using Stream stream = entry.Open(); byte[] bytes = new byte[checked((int)entry.Length)]; stream.ReadExactly(bytes); if (stream.ReadByte() != -1) throw new InvalidDataException("Invalid embedded script entry length.");
                // Each entry was read to exactly its declared length and must then be at end of
                // stream, so content whose size differs from the header is rejected.
                result.Add(entry.FullName, bytes);
            }
            foreach (string required in new[] { "start.PwrSrf", "manifest.json", "start-state.json", "events.jsonl" }) if (!result.ContainsKey(required)) throw new InvalidDataException("Embedded script is missing " + required + ".");
            DiagnosticSessionManifest manifest = JsonSerializer.Deserialize<DiagnosticSessionManifest>(result["manifest.json"]);
            // The hash comparison is ordinal against Convert.ToHexString output, so the manifest
            // must hold uppercase hex.
            if (manifest?.Version != 6 || manifest.DocumentSchemaGeneration != DocumentSchema.Generation
                || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(result["start.PwrSrf"])) != manifest.StartingDocumentSha256)
                throw new InvalidDataException("Invalid embedded script manifest or starting-model checksum.");
            return result;
        }
        /// <summary>
        /// Runs lazily, so errors appear only while the caller enumerates. Invalid UTF-8 throws
        /// because of the throwing decoder. Sequences must run 1, 2, 3 and so on; for example 1, 2,
        /// 4 yields two events and then throws.
        /// </summary>
        internal static IEnumerable<DiagnosticSessionEvent> Events(byte[] journal)
        {
            using StringReader reader = new(new UTF8Encoding(false, true).GetString(journal));
            long expected = 0;
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                DiagnosticSessionEvent entry = JsonSerializer.Deserialize<DiagnosticSessionEvent>(line) ?? throw new InvalidDataException("Empty recorded command.");
                if (entry.Sequence != expected + 1) throw new InvalidDataException("Invalid embedded script event order.");
                expected = entry.Sequence; yield return entry;
            }
        }
        public static string Summary(PlatformContext document)
        {
            // A document without a recorded script gives null rather than an empty summary.
            if (string.IsNullOrEmpty(document?.RecordedScript)) return null;
            DiagnosticScriptSummary summary = new(150);
            foreach (DiagnosticSessionEvent entry in Events(Read(document.RecordedScript)["events.jsonl"])) summary.Add(entry);
            return summary.ToString();
        }
        public static void Export(PlatformContext document, string directory)
        {
            Dictionary<string, byte[]> files = Read(document.RecordedScript);
            directory = Path.GetFullPath(directory);
            // An existing file or directory at the path is refused, so an export always goes into
            // a fresh directory.
            if (Directory.Exists(directory) || File.Exists(directory)) throw new IOException("Choose a new script directory; existing files are never overwritten.");
            Directory.CreateDirectory(directory);
            // CreateNew adds a second guard against overwriting. Read has already limited the keys
            // to the four known plain names, so each file lands directly in the new directory.
            foreach (var file in files) using (FileStream output = new(Path.Combine(directory, file.Key), FileMode.CreateNew, FileAccess.Write, FileShare.None)) output.Write(file.Value);
        }
        public static void AttachCompletedScript(PlatformContext document, string scriptPath)
        {
            DiagnosticSessionInput input = DiagnosticSessionInput.Resolve(scriptPath);
            input.ReadPreview(true);
            DiagnosticSessionReplay.ReadCompleteOperations(input.ScriptPath);
            // events.jsonl is read from the resolved script path and the other three files from
            // its directory.
            string encoded = Pack(Names.ToDictionary(static name => name, name => File.ReadAllBytes(name == "events.jsonl" ? input.ScriptPath : Path.Combine(input.DirectoryPath, name)), StringComparer.Ordinal));
            // The packed result is decoded again before assignment, so a failed check leaves the
            // document's existing script untouched.
            Read(encoded);
            document.RecordedScript = encoded;
        }
    }
    public static class DiagnosticObjectDeletion
    {
        [ModuleInitializer]
        public static void Initialize()
        {
            // The first delegate replays a deletion by resolving the path and disposing the
            // command. The second remaps the path, requires it to exist and then drops it from the
            // known paths.
            DiagnosticOperationAdapters.Register("DeleteHistoryObject", static (context, entry) =>
            {
                AbstractTopLevelCommand target = AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context) as AbstractTopLevelCommand ?? throw new InvalidDataException("The history object to delete no longer exists.");
                target.Dispose();
            }, static (entry, map) => { entry.ObjectPath = map.MapPath(entry.ObjectPath); map.RequirePath(entry.ObjectPath); map.RemoveKnown(entry.ObjectPath); });
        }
        /// <summary>
        /// This returns null when no recorder is active. The payload records the command's full
        /// type name and its name.
        /// </summary>
        public static DiagnosticSessionRecorder.Mutation Begin(AbstractTopLevelCommand command) => DiagnosticSessionRecorder.Current?.BeginExtension(command, "DeleteHistoryObject", JsonSerializer.SerializeToElement(new { objectType = command.GetType().FullName, objectName = command.Name }));
    }
}
