/*
 * Records, prepares and replays material assignments on geometric bodies for the diagnostic
 * session recorder. Begin captures the material path, the topology kind and the element ids,
 * together with a snapshot of the body's material-instance nodes. Prepare remaps those paths into
 * a new context and declares the snapshot nodes as known. Replay resolves the body and the
 * material, calls Apply, then stamps the recorded identities onto the nodes that result. Apply is
 * the shared worker: it writes slot indices onto Brep, Sub-D or mesh elements, or sets the default
 * or occurrence material.
 */
using System.Text.Json;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public static class DiagnosticMaterialAssignment {
    /// <summary>
    /// Runs at module load, so the "AssignMaterial" handlers are registered without an explicit
    /// call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Initialize() =>
        DiagnosticOperationAdapters.Register("AssignMaterial", Replay, Prepare);

    public static DiagnosticSessionRecorder.Mutation? Begin(AbsGeometricObject body,
        Teltazo.SolidsSharp.Core.IwMaterial material, string kind, IEnumerable<int>? ids) {
        var recorder = DiagnosticSessionRecorder.Current;
        // Returns null when there is no recorder or while a command is in progress.
        if (recorder is null || recorder.InCommand) return null;
        // Any failure while building the inputs is reported as unsupported and yields null.
        try {
            // TopologyOverride is true only for Edge or Vertex on a Brep, because the or-pattern
            // applies to kind alone. It makes Apply keep slot 0 out of the material search.
            var input = new Input { MaterialPath = AssemblyObjectPath.FromNode(material).ToString(), Kind = kind, Ids = ids?.ToArray() ?? [],
                TopologyOverride = body is VPGABrepObject && kind is "Edge" or "Vertex" };
            // The result callback snapshots the container and then all its descendants as
            // path/type pairs, or an empty array when the body has no container. Replay walks the
            // nodes in this same order.
            return recorder.BeginExtension(body, "AssignMaterial",
                JsonSerializer.SerializeToElement(input),
                () => JsonSerializer.SerializeToElement(body.MaterialInstances == null ? [] : new GraphNode[] { body.MaterialInstances }
                    .Concat(body.MaterialInstances.GetChildrenRecursive<GraphNode>())
                    .Select(n => new Node(AssemblyObjectPath.FromNode(n).ToString(), n.GetType().FullName!)).ToArray()));
        } catch (Exception exception) { recorder.Unsupported("Material assignment: " + exception); return null; }
    }
    /// <summary>
    /// Throws when the event has no extension or it deserializes to null.
    /// </summary>
    private static Input Read(DiagnosticSessionEvent entry) =>
        (entry.Extension is { } extension ? System.Text.Json.JsonSerializer.Deserialize<Input>(extension) : null)
        ?? throw new InvalidDataException("Missing material assignment inputs.");
    private static void Prepare(DiagnosticSessionEvent entry, DiagnosticReplayMapping map) {
        var input = Read(entry);
        entry.ObjectPath = map.MapPath(entry.ObjectPath);
        // The body path only has to resolve, whatever its type. The material path must resolve to
        // an IwMaterial.
        map.RequirePath(entry.ObjectPath, null);
        input.MaterialPath = map.MapPath(input.MaterialPath);
        map.RequirePath(input.MaterialPath, typeof(IwMaterial).FullName);
        var nodes = (entry.ExtensionResult is { } result ? JsonSerializer.Deserialize<Node[]>(result) : null)
            ?? throw new InvalidDataException("Missing material assignment results.");
        // A node's identity is the last step of its path. When that identity has no mapping yet
        // and the remapped path does not resolve in the target context, a fresh identity is
        // registered for it. Nodes that already resolve keep their mapping.
        foreach (var node in nodes) {
            var old = AssemblyObjectPath.Parse(node.Path).Steps.Last();
            if (!map.Identities.ContainsKey(old)
                && AssemblyObjectPath.Parse(map.MapPath(node.Path)).Resolve(map.Context) is null)
                map.NewIdentity(old);
        }
        // Paths are remapped only after the identity loop, so they pick up the new identities, and
        // each is then registered as known with its recorded type.
        nodes = nodes.Select(n => n with { Path = map.MapPath(n.Path) }).ToArray();
        foreach (var node in nodes) map.AddKnown(node.Path, node.Type);
        // Writes the remapped inputs and nodes back into the entry, where Replay reads them.
        entry.Extension = JsonSerializer.SerializeToElement(input);
        entry.ExtensionResult = JsonSerializer.SerializeToElement(nodes);
    }
    /// <summary>
    /// Throws InvalidDataException for an unsupported body/kind pair, for null ids, or when not
    /// every selected id is matched.
    /// </summary>
    public static void Apply(AbsGeometricObject body, Teltazo.SolidsSharp.Core.IwMaterial material,
        string kind, int[]? ids, bool topologyOverride = false) {
        // For other bodies, "Default" falls through to the topology branches below, which reject
        // it.
        if (kind == "Default" && body is VPGABrepObject bind) {
            if (!bind.AssignDefaultMaterial(material)) throw new InvalidDataException("Cannot assign the Brep default material.");
            return;
        }
        if (kind == "Occurrence" && body is VPGAReferenceObject reference) {
            // The constructor result is discarded, and the next lines rely on the new container
            // being the reference's MaterialInstances.
            if (reference.MaterialInstances == null) _ = new IwMaterialInstanceContainer(reference);
            var definition = reference.ObjectBeingReferenced.MaterialInstances?.GetChildren<IwMaterialInstance>();
            var instances = reference.MaterialInstances!.GetChildren<IwMaterialInstance>();
            // The occurrence grows to at least one slot and at least the definition's slot count.
            // Example: with 0 local slots and 3 definition slots, slots 0–2 are copied from the
            // definition. With no definition container, one slot for the material is added.
            for (int i = instances.Size, target = Math.Max(1, definition?.Size ?? 0); i < target; i++)
                instances.Add(definition != null && i < definition.Size
                    ? new IwMaterialInstance(reference.MaterialInstances, definition[i])
                    : new IwMaterialInstance(reference.MaterialInstances, material));
            // Every slot, old or new, then points at the material and is named after its
            // definition name, or else the material's name.
            foreach (var instance in instances) {
                instance.BaseMaterial = material;
                instance.Name = material.MaterialDef?.MaterialName ?? material.Name;
            }
            MarkChanged(body);
            return;
        }
        if (body.MaterialInstances == null) _ = new IwMaterialInstanceContainer(body);
        var table = body.MaterialInstances!.GetChildren<IwMaterialInstance>();
        // Example: for a Brep edge assignment on an empty table, slot 0 gets the material. The
        // search from 1 finds nothing, so index becomes 1 and a second slot is created for the
        // edges.
        if (topologyOverride && table.Size == 0) table.Add(new IwMaterialInstance(body.MaterialInstances, material));
        int first = topologyOverride ? 1 : 0;
        int index = Array.FindIndex(table.ToArray(), first, i => i.BaseMaterial == material);
        // The index is the table size before the new instance is created, which is the position
        // that instance is expected to take.
        if (index < 0) { index = table.Size; _ = new IwMaterialInstance(body.MaterialInstances, material); }
        // Ids become a set, so duplicates count once in the final check.
        var selected = ids?.ToHashSet() ?? throw new InvalidDataException("Missing material topology selection.");
        int count = 0;
        // Each branch sets MaterialID on the elements whose UniqueId is selected and counts the
        // matches.
        if (body is VPGABrepObject brepBody) {
            if (kind == "Face") { foreach (var face in brepBody.Brep.GetFaces()) if (selected.Contains(face.UniqueId)) { face.MaterialID = index; count++; } }
            else if (kind == "Edge") { foreach (var edge in brepBody.Brep.GetEdges()) if (selected.Contains(edge.UniqueId)) { edge.MaterialID = index; count++; } }
            else if (kind == "Vertex") { foreach (var vertex in brepBody.Brep.GetVertices()) if (selected.Contains(vertex.UniqueId)) { vertex.MaterialID = index; count++; } }
            else throw new InvalidDataException("Unknown Brep material topology.");
            // Unused instances are compacted only for Brep bodies, after the new index is written.
            brepBody.CompactUnusedMaterialInstances();
        } else if (body is VPGASubDObject subdBody) {
            if (kind == "Face") { foreach (var face in subdBody.SubDExec.ControlMesh.GetPolyFaces()) if (selected.Contains(face.UniqueId)) { face.MaterialID = index; count++; } }
            else if (kind == "Edge") { foreach (var edge in subdBody.SubDExec.ControlMesh.GetPolyEdges()) if (selected.Contains(edge.UniqueId)) { edge.MaterialID = index; count++; } }
            else if (kind == "Vertex") { foreach (var vertex in subdBody.SubDExec.ControlMesh.GetPolyVertices()) if (selected.Contains(vertex.UniqueId)) { vertex.MaterialID = index; count++; } }
            else throw new InvalidDataException("Unknown Sub-D material topology.");
        } else if (body is VPGAMeshObject meshBody && kind == "Face") {
            // For meshes the ids are face indices, and the per-face material array is first grown
            // to the face count.
            var materials = meshBody.Mesh.FaceMaterialIDs; if (materials.Size < meshBody.Mesh.NumberOfFaces) materials.SetSize(meshBody.Mesh.NumberOfFaces);
            foreach (var face in selected) { if (face < 0 || face >= meshBody.Mesh.NumberOfFaces) throw new InvalidDataException("Invalid mesh face index."); materials[face] = index; count++; }
        } else throw new InvalidDataException("Unsupported material target.");
        // A count below the selection size means some recorded ids no longer exist on the body.
        if (count != selected.Count) throw new InvalidDataException("Material selection topology has changed.");
        MarkChanged(body);
    }
    /// <summary>
    /// Turns material display on and invalidates the shader and all graphics.
    /// </summary>
    private static void MarkChanged(AbsGeometricObject body) {
        body.DisplayMaterials = true;
        body.Invalidate(ValidationTypes.Shader);
        body.Invalidate(ValidationTypes.AllGraphics);
    }
    private static void Replay(PlatformContext context, DiagnosticSessionEvent entry) {
        var input = Read(entry);
        var body = AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context) as AbsGeometricObject
            ?? throw new InvalidDataException("Material object is missing.");
        var material = AssemblyObjectPath.Parse(input.MaterialPath).Resolve(context) as IwMaterial
            ?? throw new InvalidDataException("Assigned material is missing.");
        Apply(body, material, input.Kind, input.Ids, input.TopologyOverride);
        // After Apply, the container and its descendants are gathered in the same order as Begin's
        // snapshot. Their count and types must match, and then each node takes the identity from
        // the last step of its recorded path.
        var nodes = new GraphNode[] { body.MaterialInstances! }.Concat(body.MaterialInstances!
            .GetChildrenRecursive<GraphNode>()).ToArray();
        var expected = (entry.ExtensionResult is { } result ? JsonSerializer.Deserialize<Node[]>(result) : null)
            ?? throw new InvalidDataException("Missing material slot identities.");
        if (nodes.Length != expected.Length) throw new InvalidDataException("Material slot count differs.");
        for (int i = 0; i < nodes.Length; i++) {
            if (nodes[i].GetType().FullName != expected[i].Type) throw new InvalidDataException("Material slot type differs.");
            nodes[i].UniqueGUID = AssemblyObjectPath.Parse(expected[i].Path).Steps.Last();
        }
    }
    /// <summary>
    /// Serialized inputs of one assignment, stored as the event extension.
    /// </summary>
    public sealed class Input { public string MaterialPath { get; set; } public string Kind { get; set; }
        public int[] Ids { get; set; }
        public bool TopologyOverride { get; set; } }
    /// <summary>
    /// One material-instance graph node, given as its path and its runtime full type name.
    /// </summary>
    public sealed record Node(string Path, string Type);
}
