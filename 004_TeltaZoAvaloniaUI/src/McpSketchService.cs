/*
 * Exposes the open document's 2-D sketches as JSON-shaped objects and runs sketch edits named by a
 * command ID with JSON arguments. Execute routes read-only queries to the state, description and
 * paging helpers, and routes edits to Run. Run handles two kinds of command: catalog commands,
 * which it builds by reflection and fills from validated inputs, and the lifecycle commands listed
 * in Specials, which it handles itself. Before any edit, Run snapshots the sketch bytes, the
 * command stack, the selection and the settings, and restores all of them if anything throws.
 * Entities without their own GUID get stable IDs from TopologyId, so IDs returned by a query can
 * be sent back in later edits.
 */
using System.IO;
using System.Collections;
namespace Teltazo.AvaloniaUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

/// <summary>Native 2-D sketch lifecycle/editing without using the transient dialog or mouse loop.</summary>
public sealed class McpSketchService
{
    /// <summary>
    /// Command IDs that Run and Describe handle themselves instead of looking them up in
    /// McpSketchCatalog; an ID in this list takes precedence over a catalog entry with the same ID.
    /// </summary>
    private static readonly string[] Specials = { "create", "undo", "redo", "finish", "select", "settings", "set_fixed_origin", "copy_geometry", "import_reference", "mesh_section",
        "import_file", "export_file" };

    /// <summary>
    /// Property names read and written by reflection in ReadSettings, in the "settings" case and in
    /// Run's rollback; ReadSettings casts each value to bool, so every name must be a bool property
    /// of VPGASketchObject.
    /// </summary>
    private static readonly string[] Settings =
    {
        nameof(VPGASketchObject.HorVertAutoConstrain), nameof(VPGASketchObject.LengthAutoDimension), nameof(VPGASketchObject.CircleAutoDimension),
        nameof(VPGASketchObject.ArcAutoDimension), nameof(VPGASketchObject.ShowKnots), nameof(VPGASketchObject.ShowControlPoints),
        nameof(VPGASketchObject.SuppressFillets), nameof(VPGASketchObject.SuppressTrimming), nameof(VPGASketchObject.SuppressMirrors),
        nameof(VPGASketchObject.SuppressSectionEdges), nameof(VPGASketchObject.SuppressSectionVertices), nameof(VPGASketchObject.HideFaces),
        nameof(VPGASketchObject.HideEdges), nameof(VPGASketchObject.HideVertices), nameof(VPGASketchObject.MultiFaceMode),
        nameof(VPGASketchObject.Is3DSketch)
    };

    /// <summary>
    /// Every sketch anywhere under the open document; empty when no document is open, so Find then
    /// fails with its own ArgumentException.
    /// </summary>
    private static IEnumerable<VPGASketchObject> Sketches => Global.OpenContext?.GetChildrenRecursive<VPGASketchObject>() ?? Enumerable.Empty<VPGASketchObject>();
    private static IEnumerable<VPGAConstructionPlane> Planes => Global.OpenContext?.GetChildrenRecursive<VPGAConstructionPlane>() ?? Enumerable.Empty<VPGAConstructionPlane>();

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the argument is missing, so a required ID fails
    /// before any lookup.
    /// </summary>
    private static Guid ArgumentId(JsonElement value, string name) => McpSketchInputs.Id(value.GetProperty(name));
    /// <summary>
    /// SingleOrDefault throws InvalidOperationException if two sketches share the GUID; no match
    /// becomes an ArgumentException.
    /// </summary>
    private static VPGASketchObject Find(JsonElement args) =>
        Sketches.SingleOrDefault(s => s.UniqueGUID == ArgumentId(args, "sketchId")) ?? throw new ArgumentException("sketchId is not in the current document.");
    private static double[] Vector(IwVector3d value) => new[] { value.x, value.y, value.z };
    /// <summary>
    /// Only the origin and the X and Y axes are reported; callers pass the same three-vector shape
    /// back to mesh_section.
    /// </summary>
    private static object? Placement(IwAxis2Placement value) => new { origin = Vector(value.Origin), x = Vector(value.XAxis), y = Vector(value.YAxis) };

    /// <summary>
    /// The walk starts at the parent, so the node itself is never returned; nodes outside any part
    /// history give null, which Run and Create compare against the active part.
    /// </summary>
    private static PartHistoryContainer? Part(GraphNode node)
    {
        for (GraphNode? item = node.Parent; item != null; item = item.Parent)
            if (item is PartHistoryContainer part) return part;
        return null;
    }

    /// <summary>
    /// Builds a deterministic GUID from the first 16 bytes of SHA-256 over "bodyGuid:kind:ordinal".
    /// The same body, kind and ordinal always give the same ID, so IDs from get_sketch or
    /// get_sketch_reference_geometry match again in Selection and ImportReference. For example,
    /// "G:Edge:3" and "G:Vertex:3" hash differently, so an edge and a vertex with the same ordinal
    /// never collide. If the native ordinal changes, the ID changes as well.
    /// </summary>
    private static Guid TopologyId(GraphNode body, string kind, int ordinal) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(body.UniqueGUID + ":" + kind + ":" + ordinal)).AsSpan(0, 16));

    /// <summary>
    /// Full snapshot of every sketch. commandIndex is -1 when the stack has no current command;
    /// sections is null when the sketch has no section polyline.
    /// </summary>
    public object State() => Sketches.Select(s => new
    {
        sketchId = s.UniqueGUID,
        name = s.Name,
        placement = Placement(s.Sketch.SketchPlane),
        commandIndex = s.SketchExec.CommandStack.Commands.ToList().IndexOf(s.SketchExec.CommandStack.CurrentCommand),
        commandCount = s.SketchExec.CommandStack.Commands.Count,
        vertices = s.Sketch.GetVertices().Select(v => new { id = v.UniqueGUID, point = Vector(v.Point) }).ToArray(),
        edges = s.Sketch.GetEdges().Select(e => new { id = e.UniqueGUID, type = e.EdgeType, classification = e.Classification, vertices = e.Vertices.Select(v => v.UniqueGUID).ToArray() }).ToArray(),
        dimensions = s.Sketch.GetDimensions().Select(d => new { id = d.UniqueGUID, value = d.Value }).ToArray(),
        constraints = s.Sketch.GetConstraints().Select(c => new { id = c.UniqueGUID, type = c.ConstraintType, value = c.Value, value2 = c.Value2, fixedPoint = Vector(c.FixedPoint), fixedPoint2 = Vector(c.FixedPoint2), offset = Vector(c.OffsetVector), edges = c.GetEdges().Select(e => e.UniqueGUID).ToArray(), vertices = c.GetVertices().Select(v => v.UniqueGUID).ToArray() }).ToArray(),
        primitives = s.Sketch.GetPrimitives().Select(p => new { id = p.UniqueGUID, kind = p.PrimitiveType }).ToArray(),
    sections = s.Sketch.SectionPoly?.GetPolyVertices().Select(v => new { id = v.UniqueId, point = Vector(v.Point) }).ToArray(),
        settings = ReadSettings(s)
    }).ToArray();

    /// <summary>
    /// Only execute_sketch_command can change the document; the other operations only read. Any
    /// unknown operation name throws.
    /// </summary>
    public object Execute(string operation, JsonElement args) => operation switch
    {
        "list_sketch_commands" => McpSketchCatalog.Commands.Select(c => new { commandId = c.Id, type = c.Type.Name })
            .Concat(Specials.Select(id => new { commandId = id, type = "Sketch lifecycle/utility" })).ToArray(),
        "describe_sketch_command" => Describe(McpSketchInputs.Text(args, "commandId")),
        "list_sketches" => new
        {
            sketches = Sketches.Select(Info).ToArray(),
            planes = Planes.Select(p => new { id = p.UniqueGUID, name = p.Name, partId = Part(p)?.UniqueGUID, placement = Placement(p.NodePlacement) }).ToArray()
        },
        "get_sketch" => Inspect(Find(args), args),
        "get_sketch_reference_geometry" => ReferenceGeometry(args),
        "execute_sketch_command" => Run(McpSketchInputs.Text(args, "commandId"), args.GetProperty("parameters")),
        _ => throw new ArgumentException("Unknown sketch operation.")
    };

    /// <summary>
    /// Describe returns fixed parameter text for lifecycle IDs, and the catalog schema for any
    /// other ID.
    /// </summary>
    private static object? Describe(string id)
    {
        if (Specials.Contains(id))
            return new
            {
                commandId = id,
                parameters = id switch
                {
                    "create" => "{planeId:GUID, name?:string, fixedOrigin?:[x,y,z]}. fixedOrigin is a sketch-local construction point, default [0,0,0]. The sketch still uses the selected plane's coordinate system; does not enter a mouse command.",
                    "select" => "{sketchId:GUID, selection:{kind:Vertex|Edge|Dimension|Constraint|Primitive|SectionEdge|SectionVertex, ids:[GUIDs]}}. Empty ids clears selection.",
                    "settings" => "{sketchId:GUID, values:{" + string.Join(", ", Settings.Select(s => s + ":boolean")) + "}}. Patch only specified values.",
                    "set_fixed_origin" => "{sketchId:GUID, point?:[x,y,z], targetVertexId?:GUID, constructionLineIds?:[GUID,GUID], originVertexId?:GUID}. Supply exactly one target. Moves the fixed construction origin marker without moving sketch geometry; two construction lines use their 2-D intersection. Uses native sketch undo.",
                    "export_file" => "{sketchId:GUID, filePath:absolute .PwrSrfSketch path}. Writes the current sketch to a new file; refuses to overwrite an existing file. Does not modify the sketch.",
                    "import_file" => "{sketchId:GUID, filePath:absolute existing .PwrSrfSketch path, confirm:true}. Insert the file's sketch geometry using the native sketch command and undo history. Does not import .PwrSrfSkDesigns files.",
                    "copy_geometry" => "{sketchId:GUID, sourceSketchId:GUID, confirm:true}. Replace sketch geometry with a copy of another sketch in this document using native undo. No disk file/binary payload accepted.",
                    "import_reference" => "{sketchId:GUID, sourceId:GUID, edgeIds?:[GUIDs], vertexIds?:[GUIDs], operation:Projection|AsWorldSpace, construction?:boolean, frozen?:boolean}. Omit both ID lists to import all source edges. Inspect source edges/vertices with get_sketch_reference_geometry. Source must precede target in the active part. Native reference intersection is not implemented; mesh_section is available for mesh/plane intersections.",
                    "mesh_section" => "{sketchId:GUID, sourceId:GUID, placement:{origin:[x,y,z],xAxis:[x,y,z],yAxis:[x,y,z]}, min:[x,y,0], max:[x,y,0], removeOld?:boolean}. Plane/domain are source mesh-local, matching the native Section command.",
                    _ => "{sketchId:GUID}. " + (id == "finish" ? "Solve pending constraints, generate face/curve caches, update dependent features. Each MCP edit is already accepted; this does not open/close a UI dialog." : "Use the sketch's native command history. No document-level undo is performed."),
                },
                preconditions = "Requires an idle document (finish interactive editing first), fresh get_document context, and explicit target IDs. Same native commands in desktop and headless. Runs accepted edits, not live mouse previews."
            };
        return McpSketchCatalog.Describe(McpSketchCatalog.Find(id));
    }

    /// <summary>
    /// Summary returned by most operations. redoRecorded is true when the current node has a
    /// successor, or when there is no current node but commands exist (everything undone, so the
    /// first command can be redone). This is the same test the "redo" case uses to refuse.
    /// </summary>
    private static object Info(VPGASketchObject body) => new
    {
        body.UniqueGUID,
        body.Name,
        parentId = body.Parent?.UniqueGUID,
        partId = Part(body)?.UniqueGUID,
        placement = Placement(body.Sketch.SketchPlane),
        vertexCount = body.Sketch.GetVertices().Size,
        edgeCount = body.Sketch.GetEdges().Size,
        faceCount = body.Sketch.GetFaces().Size,
        dimensionCount = body.Sketch.GetDimensions().Size,
        constraintCount = body.Sketch.GetConstraints().Size,
        primitiveCount = body.Sketch.GetPrimitives().Size,
        settings = ReadSettings(body),
        fixedOriginCandidates = FixedOriginCandidates(body).Select(v => new { markerId = v.UniqueGUID, point = Vector(v.Point) }).ToArray(),
        undoRecorded = body.SketchExec.CommandStack.HasCommandsToUndo(),
        redoRecorded = body.SketchExec.CommandStack.CurrentCommandNode?.Next is not null || (body.SketchExec.CommandStack.CurrentCommandNode is null && body.SketchExec.CommandStack.Commands.Count > 0)
    };

    /// <summary>
    /// The dictionary doubles as Run's rollback snapshot of the settings.
    /// </summary>
    private static Dictionary<string, bool> ReadSettings(VPGASketchObject body) =>
        Settings.ToDictionary(n => n, n => (bool)typeof(VPGASketchObject).GetProperty(n)!.GetValue(body)!);

    /// <summary>
    /// Fixed-origin markers are recognised by shape: a frozen construction point that carries a
    /// FixPoint constraint. SetFixedOrigin picks among these, and Info lists them so the caller can
    /// choose originVertexId.
    /// </summary>
    private static IwSketchVertex[] FixedOriginCandidates(VPGASketchObject body) =>
        body.Sketch.GetVertices()
            .Where(v => v.VertexType == IwSketchVertexType.ConstructionPoint && v.IsFrozen
                && v.Constraints.Any(c => c.ConstraintType == IwConstraintType.FixPoint))
            .ToArray();

    /// <summary>
    /// Yields entities in a fixed order: vertices, edges, dimensions, constraints, primitives, then
    /// section edges and vertices. Inspect's offsets count through this order, so pages are
    /// consistent only while the sketch is unchanged between calls. ordinal is the native UniqueId,
    /// which Selection adds to the native selection.
    /// </summary>
    private static IEnumerable<(Guid id, int ordinal, string kind, object value)> Entities(VPGASketchObject body)
    {
        foreach (var v in body.Sketch.GetVertices())
            yield return (v.UniqueGUID, v.UniqueId, "Vertex", new { point = Vector(v.Point), frozen = v.IsFrozen, type = v.VertexType.ToString() });
        foreach (var e in body.Sketch.GetEdges())
            yield return (e.UniqueGUID, e.UniqueId, "Edge", new { type = e.GetType().Name, classification = e.Classification.ToString(), vertices = e.Vertices.Select(v => v.UniqueGUID).ToArray() });
    foreach (var d in body.Sketch.GetDimensions())
            yield return (d.UniqueGUID, d.UniqueId, "Dimension", new { type = d.ConstraintType.ToString(), value = d.Value, edges = d.Edges.Select(e => e.UniqueGUID).ToArray(), vertices = d.Vertices.Select(v => v.UniqueGUID).ToArray() });
        foreach (var c in body.Sketch.GetConstraints())
            yield return (c.UniqueGUID, c.UniqueId, "Constraint", new { type = c.ConstraintType.ToString() });
        foreach (var p in body.Sketch.GetPrimitives())
            yield return (p.UniqueGUID, p.UniqueId, "Primitive", new { type = p.PrimitiveType.ToString() });
        // Section items have no GUID of their own, so their IDs come from TopologyId with the
        // kinds "SectionEdge" and "SectionVertex"; Selection matches on exactly these kind
        // strings.
        if (body.Sketch.SectionPoly is { } section)
        {
            foreach (var e in section.GetPolyEdges())
                yield return (TopologyId(body, "SectionEdge", e.UniqueId), e.UniqueId, "SectionEdge", new { type = "SectionEdge" });
            foreach (var v in section.GetPolyVertices())
                yield return (TopologyId(body, "SectionVertex", v.UniqueId), v.UniqueId, "SectionVertex", new { point = Vector(v.Point) });
        }
    }

    /// <summary>
    /// Pages through Entities by fetching one item more than limit, which shows whether another
    /// page exists. Example: with 250 entities and limit 100, offset 0 takes 101 and returns 100
    /// with nextOffset 100; offset 200 takes 50 and returns nextOffset null.
    /// </summary>
    private static object Inspect(VPGASketchObject body, JsonElement args)
    {
        var offset = args.TryGetProperty("offset", out var a) ? a.GetInt32() : 0;
        var limit = args.TryGetProperty("limit", out var l) ? l.GetInt32() : 100;
        // Bounds are checked before enumeration, so a negative offset or a limit outside 1..500
        // never reaches Skip or Take.
        if (offset < 0 || limit is < 1 or > 500) throw new ArgumentException("offset >= 0 and limit 1..500 required.");
        var all = Entities(body).Skip(offset).Take(limit + 1).ToArray();
        return new
        {
            sketch = Info(body),
            entities = all.Take(limit).Select(e => new { id = e.id, type = e.kind, value = e.value }).ToArray(),
            nextOffset = all.Length > limit ? offset + limit : (int?)null
        };
    }

    /// <summary>
    /// Lists the edges or vertices of a sketch or Brep source. Brep IDs come from TopologyId with
    /// kind "Edge" or "Vertex", the same formula ImportReference uses to resolve edgeIds and
    /// vertexIds.
    /// </summary>
    private static object ReferenceGeometry(JsonElement args)
    {
        var source = Global.OpenContext?.GetChildrenRecursive<AbsGeometricObject>()
            .SingleOrDefault(n => n.UniqueGUID == ArgumentId(args, "sourceId")) ?? throw new ArgumentException("Source object is not in this document.");
        // A JSON null kind yields a null string and fails the check below.
        var kind = args.TryGetProperty("kind", out var k) ? k.GetString() : "Edge";
        if (kind is not ("Edge" or "Vertex")) throw new ArgumentException("Reference kind must be Edge or Vertex.");
        var offset = args.TryGetProperty("offset", out var a) ? a.GetInt32() : 0;
        var limit = args.TryGetProperty("limit", out var r) ? r.GetInt32() : 100;
        if (offset < 0 || limit is < 1 or > 500) throw new ArgumentException("offset >= 0 and limit 1..500 required.");
        // Sketch sources report native GUIDs; Brep topology has only numeric UniqueIds, so those
        // are hashed per source.
        IEnumerable<(Guid id, string type)> all = source switch
        {
            VPGASketchObject sk => kind == "Edge"
                ? sk.Sketch.GetEdges().Select(e => (e.UniqueGUID, e.GetType().Name))
                : sk.Sketch.GetVertices().Select(v => (v.UniqueGUID, v.GetType().Name)),
            VPGABrepObject b => kind == "Edge"
                ? b.Brep.GetEdges().Select(e => (TopologyId(source, "Edge", e.UniqueId), e.GetType().Name))
                : b.Brep.GetVertices().Select(v => (TopologyId(source, "Vertex", v.UniqueId), v.GetType().Name)),
            _ => throw new ArgumentException("Source must be a sketch or Brep.")
        };
        // Same limit+1 paging as Inspect.
        var values = all.Skip(offset).Take(limit + 1).ToArray();
        return new
        {
            sourceId = source.UniqueGUID,
            sourceName = source.Name,
            sourceType = kind,
            references = values.Take(limit).Select(e => new { id = e.id, type = e.type }).ToArray(),
            nextOffset = values.Length > limit ? offset + limit : (int?)null
        };
    }

    /// <summary>
    /// Turns {kind, ids} into a native selection of ordinals. With no "selection" field this
    /// returns null, and Run then clears the current selection for every command except finish. An
    /// empty ids array gives an empty selection of that kind. Duplicates and IDs of the wrong kind
    /// are rejected before anything is added.
    /// </summary>
    private static AbstractTopologySelection? Selection(VPGASketchObject body, JsonElement values)
    {
        if (!values.TryGetProperty("selection", out var selection)) return null;
        McpSketchInputs.Fields(selection, new[] { "kind", "ids" });
        var kind = McpSketchInputs.Text(selection, "kind");
        if (kind is not ("Vertex" or "Edge" or "Dimension" or "Primitive" or "Constraint" or "SectionEdge" or "SectionVertex"))
            throw new ArgumentException("Invalid sketch selection kind.");
        var ids = selection.GetProperty("ids");
        if (ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() > 2048) throw new ArgumentException("Selection requires at most 2048 entity GUIDs.");
        var requested = ids.EnumerateArray().Select(McpSketchInputs.Id).ToArray();
        if (requested.Distinct().Count() != requested.Length) throw new ArgumentException("Duplicate selection IDs.");
        // Dictionary keyed by ID; the lookup below is what rejects an ID that belongs to this
        // sketch but has a different kind.
        var candidates = Entities(body).Where(e => e.kind == kind).ToDictionary(e => e.id);
        // The kind strings checked above must match TopologyType member names, or Enum.Parse
        // throws.
        var result = body.SketchExec.CreateSelection(Enum.Parse<TopologyType>(kind));
        foreach (var id in requested)
        {
            if (!candidates.TryGetValue(id, out var e)) throw new ArgumentException("Selection entity is not a " + kind + " in this sketch: " + id);
            result.Add(e.ordinal);
        }
        return result;
    }

    /// <summary>
    /// Runs one edit with all-or-nothing behaviour. Create and export return early: create has no
    /// existing sketch, and export changes nothing. For every other command, inputs are validated
    /// and snapshots taken before any change. On failure the catch block puts the sketch bytes, the
    /// command list, the current command, the selection, the settings and, for import_reference,
    /// the external selection back as they were, then rethrows.
    /// </summary>
    private static object Run(string id, JsonElement values)
    {
        if (id == "create") return Create(values);
        var body = Find(values);
        // Edits are refused unless the sketch belongs to the active part; Part returns null for
        // sketches outside any part, so those are refused too.
        if (Part(body) != Global.OpenContext!.ActivePart) throw new ArgumentException("Activate the sketch's owning part before editing it.");
        var history = body.Parent as SketchContainerCmd ?? throw new ArgumentException("Sketch has no editable history container.");
        if (id == "export_file") return ExportFile(body, values);
        var schema = Specials.Contains(id) ? null : McpSketchCatalog.Find(id);
        // Validation runs before any state changes, so bad parameters fail without touching the
        // sketch.
        var prepared = schema == null ? null : McpSketchInputs.Validate(schema, values, body);
        var selection = Selection(body, values);
        // IDs present before the edit; changedEntities in the result lists only IDs outside this
        // set.
        var before = Entities(body).Select(e => e.id).ToHashSet();
        // A binary copy of the whole sketch, read back into the same sketch object on rollback.
        using var undo = new MemoryStream();
        IwSketch.WriteSketchToMemoryStream(body.Sketch, undo);
        var executive = body.SketchExec;
        var stack = executive.CommandStack;
        // A copy of the stack's command list, used to rebuild it on rollback and to tell which
        // commands were added.
        var history_commands = stack.Commands.ToArray();
        var oldCurrent = stack.CurrentCommand;
        var oldSelection = executive.CurrentSelection?.Copy();
        var settings = ReadSettings(body);
        // The external selection is copied only for import_reference, the only case that restores
        // it.
        var oldExternal = id == "import_reference" ? new ExternalSelectionsList(history.ExternalSelection) : null;
        var oldFrozen = history.ImportAsFrozen; var oldConstruction = history.MakeConstructionGeometry;
        // The global confirmation hook is replaced for the duration of the command and put back in
        // finally. Only the "ScaleWholeSketch" question is answered, from scaleWholeSketch
        // (default false); any other question throws, which aborts the command and triggers
        // rollback.
        var diagnosticQuestion = SketchCommandDiagnostics.AnswerQuestion;
        var scale = values.TryGetProperty("scaleWholeSketch", out var s) && McpSketchInputs.Bool(s);
        SketchCommandDiagnostics.AnswerQuestion = (key, _) => key == "ScaleWholeSketch" ? scale : throw new InvalidOperationException("Sketch command requested unsupported confirmation: " + key);
        var cleanup = new List<AbstractSubObjectCommand>();
        // Commands that create history drop the redo tail first. Commands after the current one
        // are moved into cleanup in their original order, for example A,B,C with current B removes
        // C. When there is no current command, every command is removed. Cleanup is disposed only
        // on success; on failure the saved list restores the tail.
        if (id is not ("undo" or "redo" or "select" or "settings" or "finish"))
            while (stack.Commands.Last != null && stack.Commands.Last.Value != oldCurrent)
            { cleanup.Insert(0, stack.Commands.Last.Value); stack.Commands.RemoveLast(); }
        try
        {
            // finish keeps whatever selection already exists; every other command replaces it,
            // with null when no selection was given.
            if (id != "finish") executive.CurrentSelection = selection;
            body.Sketch.UpdateCurves();
            if (schema != null)
            {
                AbstractSubObjectCommand command = Construct(schema, values, body);
                command.DisablePropertyChangeNotification = true;
                // OrderBy is stable, so members ending in "ID" (ordinal, case-sensitive) are
                // assigned first and the rest follow in their original order.
                foreach (var entry in prepared!.OrderBy(e => e.Key.EndsWith("ID", StringComparison.Ordinal) ? 0 : 1))
                    McpSketchInputs.Assign(command, schema.Member(entry.Key), entry.Value);
                command.DisablePropertyChangeNotification = false;
                if (command is CreateSketchGenericDimensionCmd dc) dc.FinishedDynamicSketch = true;
                // For a transform command, the node transform is reset to identity. When dimension
                // labels are selected, only a pure translation is accepted: any "Scale" input or
                // any rotated axis is rejected, and the origin is passed through the sketch
                // plane's TransformVector.
                if (command is TransformSelectedSketchCmd tc)
                {
                    tc.NodeTransformWithScale = IwAxis2Placement.Identity;
                    if (selection?.SelectionType == TopologyType.Dimension)
                    {
                        if (prepared.ContainsKey("Scale")) throw new ArgumentException("Dimension labels support translation only.");
                        var desired = tc.Transform;
                        if (!desired.XAxis.Equals(IwVector3d.UnitX) || !desired.YAxis.Equals(IwVector3d.UnitY)) throw new ArgumentException("Dimension labels support translation only.");
                        tc.Transform = new(body.Sketch.SketchPlane.TransformVector(desired.Origin), IwVector3d.UnitX, IwVector3d.UnitY);
                    }
                }
                // Deletion needs an explicit confirm:true, even after validation has passed.
                if (id == "delete" && !(values.TryGetProperty("confirm", out var confirm) && McpSketchInputs.Bool(confirm)))
                    throw new ArgumentException("Deleting sketch entities requires confirm:true.");
                // An Error result throws, so the catch block restores the pre-command snapshot.
                if (command.Send() == GeomOperationTypes.Error) throw new InvalidOperationException("Native sketch command could not satisfy the requested operation/constraints.");
            }
            else switch (id)
            {
                case "undo":
                    McpSketchInputs.Fields(values, "sketchId");
                    if (!stack.HasCommandsToUndo()) throw new ArgumentException("No sketch command to undo.");
                    if (executive.UndoWithResult(CommandStack.StackChangeType.MoveBack) == GeomOperationTypes.Error) throw new InvalidOperationException("Sketch undo failed.");
                    break;
                case "redo":
                    McpSketchInputs.Fields(values, "sketchId");
                    // Mirrors redoRecorded in Info: there is nothing to redo when the current node
                    // is the last one, or when there is no current node and the stack is empty.
                    if (stack.CurrentCommandNode == null ? stack.Commands.Count == 0 : stack.CurrentCommandNode.Next == null) throw new ArgumentException("No sketch command to redo.");
                    if (executive.RedoWithResult(CommandStack.StackChangeType.MoveForward) == GeomOperationTypes.Error) throw new InvalidOperationException("Sketch redo failed.");
                    break;
                // The selection was already applied above, and finish does its work in Finalize,
                // so both only check their fields here.
                case "select": McpSketchInputs.Fields(values, "sketchId", "selection"); break;
                case "finish": McpSketchInputs.Fields(values, "sketchId"); break;
                case "settings":
                    McpSketchInputs.Fields(values, "sketchId", "values");
                    var settingValues = values.GetProperty("values"); McpSketchInputs.Fields(settingValues, Settings);
                    // ToDictionary converts every value (and throws on duplicate names) before any
                    // property is set, so a bad value leaves all settings unchanged.
                    foreach (var v in settingValues.EnumerateObject().ToDictionary(p => p.Name, p => McpSketchInputs.Bool(p.Value))) typeof(VPGASketchObject).GetProperty(v.Key)!.SetValue(body, v.Value);
                    break;
                case "set_fixed_origin": SetFixedOrigin(body, values); break;
                case "copy_geometry":
                    McpSketchInputs.Fields(values, "sketchId", "sourceSketchId", "confirm");
                    if (!(values.TryGetProperty("confirm", out var confirmCopy) && McpSketchInputs.Bool(confirmCopy))) throw new ArgumentException("Replacing sketch geometry requires confirm:true.");
                    var other = Sketches.SingleOrDefault(s => s.UniqueGUID == ArgumentId(values, "sourceSketchId")) ?? throw new ArgumentException("Choose a different source sketch in this document.");
                    if (other == body) throw new ArgumentException("Choose a different source sketch in this document.");
                    // The source is serialised and rewound so the insert command reads it from the
                    // start.
                    var copy = new MemoryStream(); IwSketch.WriteSketchToMemoryStream(other.Sketch, copy); copy.Position = 0;
                    if (new InsertSketchFromStream(executive, copy).Send() == GeomOperationTypes.Error) throw new InvalidOperationException("Copy failed.");
                    break;
                case "import_file": ImportFile(body, values); break;
                case "import_reference": ImportReference(body, values); break;
                case "mesh_section": Section(body, values); break;
                default: throw new ArgumentException("Unknown sketch command: " + id);
            }
            // Every command except select solves the sketch and rebuilds its caches; select only
            // invalidates.
            Finalize(body, id != "select");
            // The removed redo tail is disposed only once the command has fully succeeded.
            foreach (var c in cleanup) c.Dispose();
            // changedEntities holds up to 500 entities whose IDs are new. Removed entities are not
            // listed, and a section entity appears again if its ordinal, and therefore its
            // TopologyId, changed.
            return new
            {
                result = Info(body),
                changedEntities = Entities(body).Where(e => !before.Contains(e.id)).Take(500).Select(e => new { id = e.id, type = e.kind, value = e.value }).ToArray(),
                note = "Command accepted. Use get_sketch to page all entities. Undo/redo uses the sketch history."
            };
        }
        catch
        {
            // Restores the container's import state copied before import_reference, then refreshes
            // the command selection lists.
            if (oldExternal != null) { history.ExternalSelection = oldExternal; history.ImportAsFrozen = oldFrozen; history.MakeConstructionGeometry = oldConstruction; history.UpdateAllCommandSelectionLists(); }
            undo.Position = 0; IwSketch.ReadIntoSketchFromMemoryStream(body.Sketch, undo);
            // Commands added during the attempt are disposed, then the original list is rebuilt,
            // including any redo tail removed earlier.
            foreach (var added in stack.Commands.Where(c => !history_commands.Contains(c)).ToArray()) added.Dispose();
            stack.Commands.Clear(); foreach (var c in history_commands) stack.Commands.AddLast(c);
            stack.CurrentCommandNode = oldCurrent == null ? null : stack.Commands.Find(oldCurrent);
            executive.CurrentSelection = oldSelection;
            foreach (var setting in settings) typeof(VPGASketchObject).GetProperty(setting.Key)!.SetValue(body, setting.Value);
            body.Invalidate(ValidationTypes.All | ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.Geometry);
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the global hook never keeps this command's
            // answers.
            SketchCommandDiagnostics.AnswerQuestion = diagnosticQuestion;
            GlobalCore.UICallback?.RefreshObjectViewer();
            Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Builds the native command for a catalog entry. Trim takes its single trim point in the
    /// constructor. The edit_* commands need the constructor whose second parameter accepts the
    /// target primitive. Everything else uses the first single-argument constructor found, tried in
    /// the order SketchExecutive, AbstractExecutive, object.
    /// </summary>
    private static AbstractSubObjectCommand Construct(McpSketchCatalog.Command schema, JsonElement values, VPGASketchObject body)
    {
        if (schema.Type == typeof(TrimCurvesCmd))
        {
            var points = McpSketchInputs.Points(values.GetProperty("trimPoints"), body);
            // Exactly one trim point, and it must hit a vertex or an edge.
            if (points.Size != 1 || points[0].SubObjectType is not (TopologyType.Vertex or TopologyType.Edge))
                throw new ArgumentException("Trim requires exactly one edge/vertex trim point.");
            return new TrimCurvesCmd(body.SketchExec, points);
        }
        if (schema.Id is "edit_text" or "edit_linear_pattern" or "edit_circular_pattern" or "edit_curve_pattern" or "edit_offset")
        {
            var primitive = body.Sketch.GetPrimitiveFromGuid(ArgumentId(values, "primitiveId")) ?? throw new ArgumentException("primitiveId does not belong to the target sketch.");
            // SingleOrDefault returns null when the primitive's type fits no constructor, which
            // reports the wrong kind. It throws if more than one constructor fits.
            var editor = schema.Type.GetConstructors().SingleOrDefault(c =>
            {
                var p = c.GetParameters(); return p.Length == 2 && p[0].ParameterType == typeof(SketchExecutive) && p[1].ParameterType.IsInstanceOfType(primitive);
            });
            if (editor == null) throw new ArgumentException("Wrong primitive kind for " + schema.Id);
            return (AbstractSubObjectCommand?)editor.Invoke(new object[] { body.SketchExec, primitive })!;
        }
        var c = schema.Type.GetConstructor(new[] { typeof(SketchExecutive) })
            ?? schema.Type.GetConstructor(new[] { typeof(AbstractExecutive) })
            ?? schema.Type.GetConstructor(new[] { typeof(object) });
        return (AbstractSubObjectCommand?)c?.Invoke(new object[] { body.SketchExec })
            ?? throw new InvalidOperationException("Native command has no sketch constructor: " + schema.Type.Name);
    }

    /// <summary>
    /// Creates a sketch on a construction plane of the active part, with a frozen construction
    /// point at fixedOrigin (default zero, z required to be zero). GetUniqueName may change the
    /// requested name. If any step after the container is created throws, the container is disposed
    /// and the exception rethrown.
    /// </summary>
    private static object Create(JsonElement values)
    {
        McpSketchInputs.Fields(values, "planeId", "name", "fixedOrigin");
        var plane = Planes.SingleOrDefault(p => p.UniqueGUID == ArgumentId(values, "planeId"));
        var part = Global.OpenContext!.ActivePart;
        if (plane == null || Part(plane) != part) throw new ArgumentException("Choose a construction plane in the active part from list_sketches.");
        // The name defaults to "Sketch", and a supplied name must have 1 to 256 characters and
        // must not be blank.
        var name = values.TryGetProperty("name", out var n) ? (string)McpSketchInputs.Decode(n, typeof(string), null, "name")! : "Sketch";
        if (string.IsNullOrWhiteSpace(name) || name.Length > 256) throw new ArgumentException("Sketch name must be 1..256 characters.");
        var sketch = new IwSketch { SketchPlane = plane.NodePlacement };
        var origin = values.TryGetProperty("fixedOrigin", out var o) ? McpSketchInputs.Vector(o) : IwVector3d.Zero;
        if (Math.Abs(origin.z) > 1e-8) throw new ArgumentException("fixedOrigin Z must be zero for a planar sketch.");
        var point = sketch.AddOrSnapPoint(origin);
        point.IsFrozen = true;
        point.VertexType = IwSketchVertexType.ConstructionPoint;
        // The constraint object is not stored; it is created with the sketch and the point, giving
        // the marker a point constraint at its own location.
        new IwSketchConstraint(sketch, point, point.Point);
        var container = new SketchContainerCmd(null);
        try
        {
            var body = new VPGASketchObject(container, sketch, plane) { Name = Global.OpenContext.GetUniqueName(name), HideEdges = false, HideVertices = false };
            part.AddCommandBeforeRollback(container);
            body.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            DiagnosticPrimitiveCommands.RecordSketchCreated(body, plane, createdPlane: false);
            Finalize(body, geometry: true);
            Global.OpenContext.ObjectExec.Select(body, SelectAction.ClearSelectionListFirst);
            GlobalCore.UICallback?.RefreshObjectViewer(); Global.RepaintAllViews();
            return Info(body);
        }
        catch { container.Dispose(); throw; }
    }

    /// <summary>
    /// With geometry set, the constraints are solved only when the geometry is not valid. Ok and
    /// Redundant are accepted and recorded on the sketch; any other solver result throws, so Run
    /// rolls back. Curves and the display mesh are then rebuilt, and later history in the part is
    /// updated. Invalidate runs in both cases.
    /// </summary>
    private static void Finalize(VPGASketchObject body, bool geometry)
    {
        if (geometry)
        {
            if (!body.SketchExec.IsValid(ValidationTypes.Geometry))
            {
                var status = new Teltazo.SketchingKernel.IwSketchInterface(body.Sketch).LoadConstraintsAndSolve();
                body.Sketch.ConstraintsConverge = status == SolverResultFlag.Ok;
                body.Sketch.ConstraintsRedundant = status == SolverResultFlag.Redundant;
                if (status is not SolverResultFlag.Ok and not SolverResultFlag.Redundant) throw new InvalidOperationException("Sketch solver did not converge: " + status);
                body.SketchExec.Validate(ValidationTypes.Geometry);
            }
            body.Sketch.UpdateCurves();
            body.CreateMesh(MeshTypes.SketchCurvesAndPointsMesh, body.Sketch);
            body.SketchExec.GeometryModifiedDuringEdit = true;
            ((SketchContainerCmd)body.Parent!).UpdateBelowMeInCommandStack();
        }
        body.Invalidate(ValidationTypes.All | ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.Geometry);
    }

    /// <summary>
    /// Accepts only fully qualified paths ending in the sketch extension, compared
    /// case-insensitively, and normalises them. For reading, the file must hold 1 byte to 268435456
    /// bytes (256 × 1024 × 1024). For writing, the file must not exist yet.
    /// </summary>
    private static string SketchFilePath(JsonElement values, bool existing)
    {
        var value = McpSketchInputs.Text(values, "filePath");
        if (!Path.IsPathFullyQualified(value) || !Path.GetExtension(value).Equals(".PwrSrfSketch", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("filePath must be an absolute .PwrSrfSketch path.");
        value = Path.GetFullPath(value);
        if (existing)
        {
            var info = new FileInfo(value);
            if (!info.Exists || info.Length is < 1 or > 268435456) throw new ArgumentException("The sketch file is missing, empty, or larger than 256 MiB.");
        }
        else if (File.Exists(value)) throw new IOException("The sketch export file already exists; choose a new path.");
        return value;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file next to the target, then moves it into place.
    /// File.Move without overwrite throws if the target appeared in the meantime. On any error the
    /// temporary file is removed if possible, an IOException during that removal is ignored, and
    /// the original exception is rethrown.
    /// </summary>
    private static object ExportFile(VPGASketchObject body, JsonElement values)
    {
        McpSketchInputs.Fields(values, "sketchId", "filePath");
        var filePath = SketchFilePath(values, false);
        var temporary = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var io = new IwDatabaseIO(temporary, IwFileType.BinaryFileType, IwIOType.WriteToDatabase, true))
            {
                try { body.Sketch.WriteSketchToDB(io); }
                finally { io.CloseFile(); }
            }
            File.Move(temporary, filePath);
            return new { sketchId = body.UniqueGUID, filePath, byteCount = new FileInfo(filePath).Length };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Sketch export error: " + ex);
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
            throw;
        }
    }
    /// <summary>
    /// Moves the fixed-origin marker to a point, to a vertex, or to the intersection of two
    /// construction line segments. The change is made on a deserialised copy of the sketch, and
    /// that copy is inserted through InsertSketchFromStream, so it goes through the sketch's own
    /// command history. Sketch geometry is not moved.
    /// </summary>
    private static void SetFixedOrigin(VPGASketchObject body, JsonElement values)
    {
        McpSketchInputs.Fields(values, "sketchId", "point", "targetVertexId", "constructionLineIds", "originVertexId");
        var hasPoint = values.TryGetProperty("point", out var point);
        var hasVertex = values.TryGetProperty("targetVertexId", out var vertexId);
        var hasLines = values.TryGetProperty("constructionLineIds", out var lineIds);
        // Exactly one target is required; supplying none, or two or more, throws.
        if ((hasPoint ? 1 : 0) + (hasVertex ? 1 : 0) + (hasLines ? 1 : 0) != 1)
            throw new ArgumentException("Supply exactly one of point, targetVertexId, or constructionLineIds.");

        IwVector3d target;
        if (hasPoint) target = McpSketchInputs.Vector(point);
        else if (hasVertex)
        {
            var requested = body.Sketch.GetVertexFromGuid(McpSketchInputs.Id(vertexId)) ?? throw new ArgumentException("targetVertexId is not in the sketch.");
            target = requested.Point;
        }
        else
        {
            if (body.Is3DSketch) throw new ArgumentException("constructionLineIds requires a planar sketch; use point or targetVertexId for 3-D sketches.");
            if (lineIds.ValueKind != JsonValueKind.Array || lineIds.GetArrayLength() != 2) throw new ArgumentException("constructionLineIds must contain exactly two line GUIDs.");
            var ids = lineIds.EnumerateArray().Select(McpSketchInputs.Id).ToArray();
            if (ids[0] == ids[1]) throw new ArgumentException("Choose two different construction lines.");
            var lines = ids.Select(id => body.Sketch.GetEdgeFromGuid(id) as IwSketchLineEdge).ToArray();
            if (lines.Any(line => line is null || line.Classification != IwSketchEdgeClassification.ConstructionCurve)) throw new ArgumentException("constructionLineIds must identify two construction line edges in this sketch.");
            var a0 = lines[0]!.StartPoint; var b0 = lines[1]!.StartPoint;
            var ad = lines[0]!.EndPoint - a0; var bd = lines[1]!.EndPoint - b0;
            // The 2-D cross product of the direction vectors. A near-zero value relative to both
            // lengths means the lines are parallel, or one of them has zero length.
            var denominator = ad.x * bd.y - ad.y * bd.x;
            if (Math.Abs(denominator) <= 1e-10 * ad.Length() * bd.Length()) throw new ArgumentException("The construction lines are parallel or degenerate.");
            // t runs along the first segment and u along the second. Example: (0,0)-(2,0) and
            // (1,-1)-(1,1) give ad=(2,0), bd=(0,2) and denominator 4. Then t=(1·2−(−1)·0)/4=0.5
            // and u=(1·0−(−1)·2)/4=0.5, so the target is (1,0).
            var t = ((b0.x - a0.x) * bd.y - (b0.y - a0.y) * bd.x) / denominator;
            var u = ((b0.x - a0.x) * ad.y - (b0.y - a0.y) * ad.x) / denominator;
            // Both parameters must lie in [0,1] within 1e-7, so the segments themselves must
            // cross, not just their extended lines.
            if (t < -1e-7 || t > 1 + 1e-7 || u < -1e-7 || u > 1 + 1e-7) throw new ArgumentException("The construction line segments do not intersect.");
            target = a0 + t * ad;
        }
        // Planar sketches need the target at local Z=0, whichever way the target was given.
        if (!body.Is3DSketch && Math.Abs(target.z) > 1e-8) throw new ArgumentException("A planar sketch's fixed origin must have local Z=0.");

        // An explicit originVertexId must be one of the candidates. Without it, a single candidate
        // is used and none means a new marker is created. Several candidates are ambiguous and
        // throw.
        var candidates = FixedOriginCandidates(body);
        IwSketchVertex? oldMarker;
        if (values.TryGetProperty("originVertexId", out var markerId))
        {
            var requested = McpSketchInputs.Id(markerId);
            oldMarker = candidates.SingleOrDefault(v => v.UniqueGUID == requested) ?? throw new ArgumentException("originVertexId is not a frozen construction point with a fixed-point constraint.");
        }
        else if (candidates.Length == 1) oldMarker = candidates[0];
        else if (candidates.Length == 0) oldMarker = null;
        else throw new ArgumentException("Several fixed construction points exist; supply originVertexId from get_sketch.");

        if (oldMarker is not null)
        {
            var old = oldMarker.Point;
            // Moving onto the current position is rejected, within 1e-8.
            if (old.DistanceBetween(target) < 1e-8) throw new ArgumentException("The fixed origin is already at that point.");
        }

        using var undo = new MemoryStream();
        IwSketch.WriteSketchToMemoryStream(body.Sketch, undo);
        undo.Position = 0;
        IwSketch.ReadSketchFromMemoryStream(undo, out IwSketch replacement);
        try
        {
            // The marker is located in the copy by GUID. If the round trip lost it, the edit stops
            // before anything is inserted.
            var moved = oldMarker is null ? null : replacement.GetVertexFromGuid(oldMarker.UniqueGUID)!;
            if (oldMarker is not null && moved is null) throw new InvalidOperationException("Fixed origin vertex was lost while copying the sketch.");
            // A marker that no edge uses is unfrozen, moved together with its constraint, and
            // frozen again.
            if (moved is not null && !replacement.GetEdges().Any(e => e.Vertices.Contains(moved)))
            {
                // Keep scattered construction points independent: move only the
                // frozen fixed point and its fixed-point relation.
                moved.IsFrozen = false;
                replacement.MovePointAndConstraint(moved, target);
                moved.IsFrozen = true;
            }
            else
            {
                if (moved is not null)
                {
                    // A marker that edges still use is left in place: its FixPoint constraints are
                    // removed and it is unfrozen, and a new frozen point with its own constraint
                    // is created at the target.
                    foreach (var old in moved.Constraints.Where(c => c.ConstraintType == IwConstraintType.FixPoint).ToArray()) old.Dispose();
                    moved.IsFrozen = false;
                }
                // Existing construction geometry is attached to the shared origin
                // point, so the point is recreated at its new location rather than
                // moved or merged by snapping.
                var replacementPoint = new IwSketchVertex(replacement, target) { VertexType = IwSketchVertexType.ConstructionPoint, IsFrozen = true };
                new IwSketchConstraint(replacement, replacementPoint, target);
            }
            // The modified copy is serialised and inserted as one command; an Error result throws,
            // so Run rolls back.
            var payload = new MemoryStream();
            IwSketch.WriteSketchToMemoryStream(replacement, payload);
            payload.Position = 0;
            if (new InsertSketchFromStream(body.SketchExec, payload).Send() == GeomOperationTypes.Error) throw new InvalidOperationException("Native sketch origin update failed.");
        }
        finally { replacement.Dispose(); }
    }
    /// <summary>
    /// Requires confirm:true and an existing sketch file. The file is read into a separate sketch,
    /// then re-serialised to memory and inserted as one command, so the import is recorded in the
    /// sketch's history.
    /// </summary>
    private static void ImportFile(VPGASketchObject body, JsonElement values)
    {
        McpSketchInputs.Fields(values, "sketchId", "filePath", "confirm");
        if (!(values.TryGetProperty("confirm", out var confirm) && McpSketchInputs.Bool(confirm)))
            throw new ArgumentException("Importing sketch geometry requires confirm:true.");
        var filePath = SketchFilePath(values, true);
        var source = new IwSketch();
        using (var io = new IwDatabaseIO(filePath, IwFileType.BinaryFileType, IwIOType.ReadFromDatabase, false))
        {
            try { source.ReadSketchFromDB(io); }
            finally { io.CloseFile(); }
        }

        var payload = new MemoryStream();
        IwSketch.WriteSketchToMemoryStream(source, payload);
        payload.Position = 0;
        if (new InsertSketchFromStream(body.SketchExec, payload).Send() == GeomOperationTypes.Error)
            throw new InvalidOperationException("Native sketch import failed.");
    }

    /// <summary>
    /// Imports edges or vertices of another sketch or Brep from the same part. The source must sit
    /// earlier in the part's children than this sketch's container. Only the Projection and
    /// AsWorldSpace operations are accepted.
    /// </summary>
    private static void ImportReference(VPGASketchObject body, JsonElement values)
    {
        McpSketchInputs.Fields(values, "sketchId", "sourceId", "edgeIds", "vertexIds", "operation", "construction", "frozen");
        var source = Global.OpenContext!.GetChildrenRecursive<AbsGeometricObject>().SingleOrDefault(n => n.UniqueGUID == ArgumentId(values, "sourceId"))
            ?? throw new ArgumentException("Reference source must be a different object in the active part.");
        if (source == body || Part(source) != Part(body)) throw new ArgumentException("Reference source must be a different object in the active part.");
        var siblings = Part(body)!.Children.ToArray();
        // Climbs from the source until it reaches a direct child of the part, so its index is
        // comparable with the sketch container's index in the same children list.
        GraphNode sourceAnchor = source; while (sourceAnchor.Parent != null && sourceAnchor.Parent != Part(body)) sourceAnchor = sourceAnchor.Parent;
        if (Array.IndexOf(siblings, sourceAnchor) >= Array.IndexOf(siblings, body.Parent)) throw new ArgumentException("Reference source must precede the sketch in part history.");
        var operation = (IwSketchImportOperation)McpSketchInputs.Decode(values.GetProperty("operation"), typeof(IwSketchImportOperation), body, "operation")!;
        if (operation is not (IwSketchImportOperation.Projection or IwSketchImportOperation.AsWorldSpace)) throw new NotSupportedException("Native sketch reference intersection is not implemented. Use Projection/AsWorldSpace, or mesh_section for mesh/plane intersection.");
        // Omit both lists to import all source edges.
        HashSet<Guid>? ids = null, vertexIds = null;
        // Reads an optional GUID list, at most 2048 entries. Building a set and comparing its size
        // with the array length detects duplicates.
        HashSet<Guid>? Ids(string key)
        {
            if (!values.TryGetProperty(key, out var value)) return null;
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 2048) throw new ArgumentException(key + " requires at most 2048 GUIDs.");
            var set = value.EnumerateArray().Select(McpSketchInputs.Id).ToHashSet();
            if (set.Count != value.GetArrayLength()) throw new ArgumentException("Duplicate " + key);
            return set;
        }
        ids = Ids("edgeIds");
        vertexIds = Ids("vertexIds");
        // With only vertexIds supplied, the edge set becomes empty, so just the listed vertices
        // are imported; with both lists omitted, every edge is imported.
        if (ids == null && vertexIds != null) ids = new HashSet<Guid>();
        var lists = new IwSelectionGroup(source.UniqueGUID);
        if (source is VPGASketchObject sketch)
        {
            // Sketch sources match native GUIDs. A count mismatch means at least one requested ID
            // is not in the source.
            var edges = sketch.Sketch.GetEdges().Where(e => ids == null || ids.Contains(e.UniqueGUID)).ToArray();
            if (ids != null && ids.Count != edges.Length) throw new ArgumentException("Unknown source edge ID.");
            sketch.Sketch.AddEdgesToSelectionGroup(lists, new IwTArray<IwSketchEdge>(edges));
            if (vertexIds != null)
            {
                var vertices = sketch.Sketch.GetVertices().Where(v => vertexIds.Contains(v.UniqueGUID)).ToArray();
                if (vertices.Length != vertexIds.Count) throw new ArgumentException("Unknown source vertex ID.");
                sketch.Sketch.AddVerticesToSelectionGroup(lists, new IwTArray<IwSketchVertex>(vertices));
            }
        }
        else if (source is VPGABrepObject brepBody)
        {
            // Brep sources match by recomputing TopologyId for each edge, the same IDs that
            // get_sketch_reference_geometry returns.
            var edges = brepBody.Brep.GetEdges().Where(e => ids == null || ids.Contains(TopologyId(source, "Edge", e.UniqueId))).ToArray();
            if (ids != null && ids.Count != edges.Length) throw new ArgumentException("Unknown source edge ID.");
            brepBody.Brep.AddEdgesToSelectionGroup(lists, new IwTArray<IwEdge>(edges), null);
            if (vertexIds != null)
            {
                var vertices = brepBody.Brep.GetVertices().Where(v => vertexIds.Contains(TopologyId(source, "Vertex", v.UniqueId))).ToArray();
                if (vertices.Length != vertexIds.Count) throw new ArgumentException("Unknown source vertex ID.");
                brepBody.Brep.AddVerticesToSelectionGroup(lists, new IwTArray<IwVertex>(vertices));
            }
        }
        else throw new ArgumentException("Reference source must be a sketch or Brep.");
        // Rejects selections that end up empty, for example edgeIds:[] with no vertexIds.
        if (lists.SelectionTags.Size == 0) throw new ArgumentException("Source contains no selected edges/vertices.");
        // Each selection tag carries the chosen operation as an integer in its auxiliary data.
        foreach (var tag in lists.SelectionTags)
            tag.AuxillaryData = new IwSelectionAuxData { UserLong1 = (int)operation };

        // construction and frozen default to false when omitted.
        var command = new ImportReferenceGeometryToSketchCmd(body)
        {
            ImportOperation = operation,
            MakeConstructionGeometry = values.TryGetProperty("construction", out var c) && McpSketchInputs.Bool(c),
            ImportAsFrozen = values.TryGetProperty("frozen", out var f) && McpSketchInputs.Bool(f)
        };
        // The command is disposed whether or not Finish succeeds.
        try { command.AddInput(source); command.ExternalSelection.SelectionGroups.Add(lists); command.Finish(false); }
        finally { command?.Dispose(); }
    }

    /// <summary>
    /// Sections a mesh with a plane. The placement and the min/max domain are read as given, and
    /// the domain must have positive width and height. removeOld defaults to true.
    /// </summary>
    private static void Section(VPGASketchObject body, JsonElement values)
    {
        McpSketchInputs.Fields(values, "sketchId", "sourceId", "placement", "min", "max", "removeOld");
        var source = Global.OpenContext!.GetChildrenRecursive<VPGAMeshObject>().SingleOrDefault(s => s.UniqueGUID == ArgumentId(values, "sourceId")) ?? throw new ArgumentException("Source mesh is not in this document.");
        var placement = McpSketchInputs.Placement(values.GetProperty("placement"));
        var min = McpSketchInputs.Vector(values.GetProperty("min"));
        var max = McpSketchInputs.Vector(values.GetProperty("max"));
        if (min.x >= max.x || min.y >= max.y) throw new ArgumentException("Section domain must have positive width and height.");
        var command = new ImportSectionGeometryToSketchCmd(body)
        {
            SectionPlanePlacement = placement,
            SectionPlaneDomain = new IwExtent2d(new IwVector2d(min.x, min.y), new IwVector2d(max.x, max.y)),
            RemoveOldSection = !values.TryGetProperty("removeOld", out var r) || McpSketchInputs.Bool(r)
        };
        // As in ImportReference, the command is disposed after Finish, whether or not Finish
        // succeeds.
        try { command.AddInput(source); command.Finish(false); }
        finally { command?.Dispose(); }
    }
}
