/*
 * Exposes Sub-D (subdivision surface) bodies of the open document to an external caller through
 * JSON operations. The operations can list and describe commands, read body state and paged
 * topology, create bodies and edit them. Every mutating path follows the same order: validate the
 * arguments, snapshot the state, run the command through Run, then call Finish to refresh
 * conversion, visibility and views. A failure rolls back whatever the snapshot covered and
 * restores the document's modified flag. Bodies are found by GUID among the open context's graphic
 * objects, so every call depends on Global.OpenContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
namespace Teltazo.AIBridge;
/// <summary>
/// Stateless dispatcher; each operation re-reads the open document rather than caching bodies, so
/// IDs from earlier calls are rechecked every time.
/// </summary>
public sealed class McpSubDService
{
    /// <summary>
    /// Maps the public shape names accepted by create_subd to the catalog names of their creation
    /// commands. CheckPrimitive also uses the values to recognise primitive commands by class name.
    /// </summary>
    private static readonly Dictionary<string, string> Primitives = new(StringComparer.Ordinal)
    {
        ["box"] = "CreateBoxCmd", ["plane"] = "CreateRectangleCmd", ["cylinder"] = "CreateCylinderCmd", ["cone"] = "CreateConeCmd", ["torus"] = "CreateSubDTorusCmd"
    };
    /// <summary>
    /// Routes an operation name to its handler. Argument validation happens inside the handlers, so
    /// a missing or malformed field surfaces as ArgumentException from Text, Integer or the handler
    /// itself.
    /// </summary>
    public object Execute(string operation, JsonElement args)
    {
        // list_subd_commands reports the five primitive shapes with their commands, then empty,
        // from_mesh and reference_mesh with a null command, because those three modes run no
        // primitive command.
        return operation switch
        {
            "list_subd_commands" => new
            {
                shapes = Primitives.Select(p => new { id = p.Key, command = p.Value })
                    .Concat(new[] { "empty", "from_mesh", "reference_mesh" }
                        .Select(shape => new { id = shape, command = (string?)null })),
                commands = DiagnosticPolygonCommands.SubDCommands.Keys.Order(StringComparer.Ordinal).ToArray(), commandText = "Command IDs are exact catalog names. Describe a command before executing. Creation, topology, attributes, transforms, deformations, constraints, symmetry and selection commands use the same command engine as Studio."
            },
            "describe_subd_command" => DiagnosticPolygonCommands.DescribeSubDCommand(Text(args, "commandId")),
            "get_subd" => Info(Find(Text(args, "objectId"))),
            "get_subd_topology" => Topology(Find(Text(args, "objectId")), args),
            "create_subd" => Create(args),
            "execute_subd_command" or "undo_subd" or "redo_subd" => Edit(operation, args),
            _ => throw new ArgumentException("Unknown Sub-D bridge operation.")
        };
    }
    /// <summary>
    /// Yields nothing when no document is open, so Find then reports the object as missing rather
    /// than failing on a null context.
    /// </summary>
    private static IEnumerable<VPGASubDObject> Bodies() =>
        Global.OpenContext?.GraphicObjContainer.GetChildrenRecursive<VPGASubDObject>() ?? Enumerable.Empty<VPGASubDObject>();
    /// <summary>
    /// Accepts only a parseable GUID and re-resolves it on every call, so a body deleted since the
    /// caller last listed objects produces an error instead of a stale reference.
    /// </summary>
    private static VPGASubDObject Find(string id)
    {
        if (!Guid.TryParse(id, out Guid guid)) throw new ArgumentException("objectId must be a GUID from list_objects or create_subd.");
        return Bodies().SingleOrDefault(b => b.UniqueGUID == guid) ?? throw new ArgumentException("The Sub-D object no longer exists in this document.");
    }
    /// <summary>
    /// Snapshot of every Sub-D body in the document. currentCommand uses the reference-identity
    /// hash of the stack's current command, or 0 when there is none, so the value changes when the
    /// command instance changes, not when its contents change.
    /// </summary>
    public static object State() => Bodies().Select(body => new
    {
        objectId = body.UniqueGUID, subdivisionLevel = body.SubdivisionLevel, body.DisplayMode,
        worldTransform = AssemblyTransforms.Pack(body.AuthoredWorldTransformMatrix),
        undoCount = body.SubDExec.CommandStack.Commands.Count, currentCommand = body.SubDExec.CommandStack.CurrentCommand == null ? 0 : RuntimeHelpers.GetHashCode(body.SubDExec.CommandStack.CurrentCommand),
        selection = DiagnosticPolygonCommands.CaptureSelection(body.SubDExec), vertices = VertexState(body), attributes = DiagnosticPolygonCommands.CaptureSubDAttributes(body)
    }).ToArray();
    /// <summary>
    /// The vertex list from GetPolyVertices is disposable and is released when the method returns,
    /// after ToArray has already copied the needed values out.
    /// </summary>
    private static object VertexState(VPGASubDObject body)
    {
        using var vertices = body.SubDExec.ControlMesh.GetPolyVertices();
        return vertices.Select(v => new { v.UniqueId, v.IsVisible, v.MaterialID, point = Point(v.Point) }).ToArray();
    }
    /// <summary>
    /// Flattens a vector into an [x, y, z] array for JSON output.
    /// </summary>
    private static double[] Point(IwVector3d point) => new[] { point.x, point.y, point.z };
    /// <summary>
    /// Builds the description returned by get_subd and by every successful create or edit. Points
    /// are reported in object-local space, and worldTransform lets a caller place them in the
    /// assembly.
    /// </summary>
    private static object Info(VPGASubDObject body)
    {
        var e = body.SubDExec; var stack = e.CommandStack;
        // Both lists are disposed at method exit, after their Size values have been read into the
        // result.
        using var vertices = e.ControlMesh.GetPolyVertices(); using var edges = e.ControlMesh.GetPolyEdges();
        // canTransformNative is true only when a current command exists and it created no separate
        // scene objects. canRedo is true when no command is current but the stack is not empty
        // (everything undone), or when the current node has a successor.
        return new {
            objectId = body.UniqueGUID, parentId = body.Parent?.UniqueGUID, name = body.Name, units = Global.OpenContext!.ModelUnits.ToString(),
            worldPointSpace = "object-local; use worldTransform for assembly placement",
            worldTransform = AssemblyTransforms.Pack(body.AuthoredWorldTransformMatrix), vertexCount = vertices.Size, edgeCount = edges.Size, faceCount = e.ControlMesh.GetNumberPolyFaces(),
            subdivisionLevel = body.SubdivisionLevel, displayMode = body.DisplayMode.ToString(),
            selection = new { type = e.CurrentSelection?.SelectionType.ToString() ?? "None", ids = e.CurrentSelection?.GetSelectedIds().ToArray() ?? Array.Empty<int>() },
            canTransformNative = stack.CurrentCommand != null && stack.CurrentCommand.NewGraphicalObjects is not { Size: > 0 }, cannotUndoNativeReason = stack.CurrentCommand is { NewGraphicalObjects.Size: > 0 } ? "Separate output objects require Studio scene history." : null,
            canRedo = stack.CurrentCommandNode == null ? stack.Commands.Count > 0 : stack.CurrentCommandNode.Next != null,
            currentCommand = (stack.CurrentCommand as object)?.GetType().Name, undoCount = stack.Commands.Count
        };
    }
    /// <summary>
    /// Returns one page of vertices, edges or faces ordered by UniqueId, so offsets stay stable
    /// between calls as long as the mesh is unchanged.
    /// </summary>
    private static object Topology(VPGASubDObject body, JsonElement args)
    {
        // offset defaults to 0 and limit to 100. Integer throws if either value is not an integer.
        string kind = Text(args, "kind"); int offset = Integer(args, "offset", 0), limit = Integer(args, "limit", 100);
        if (offset < 0 || limit is < 1 or > 1000) throw new ArgumentException("offset must be nonnegative; limit must be 1..1000.");
        IwPolyBrep mesh = body.SubDExec.ControlMesh;
        IwMatrix world = body.AuthoredWorldTransformMatrix;
        // Each branch fetches limit + 1 items so that the extra one reveals whether another page
        // exists.
        object[] all;
        if (kind == "Vertex")
        {
            using var vertices = mesh.GetPolyVertices();
            // Vertices carry both their local point and their point transformed by the body's
            // world matrix.
            all = vertices.OrderBy(v => v.UniqueId).Skip(offset).Take(limit + 1).Select(v => (object)new { v.UniqueId, v.IsVisible, point = Point(v.Point), worldPoint = Point(world.TransformPoint(v.Point)), v.MaterialID }).ToArray();
        }
        else if (kind == "Edge")
        {
            using var edges = mesh.GetPolyEdges();
            // Edges report their start vertex, the start vertex of the next counter-clockwise
            // edge, their face and their radial edge. Each of these may be null on open or partial
            // topology.
            all = edges.OrderBy(e => e.UniqueId).Skip(offset).Take(limit + 1).Select(e => (object)new { e.UniqueId, e.IsVisible, startVertex = e.StartVertex?.UniqueId, nextStartVertex = e.CCWPolyEdge?.StartVertex?.UniqueId, faceId = e.PolyFace?.UniqueId, radialId = e.Radial?.UniqueId, e.MaterialID }).ToArray();
        }
        else if (kind == "Face")
        {
            using var faces = mesh.GetPolyFaces();
            // Each face's own edge list is disposed inside the lambda, after its edge and vertex
            // IDs have been copied into arrays.
            all = faces.OrderBy(f => f.UniqueId).Skip(offset).Take(limit + 1).Select(f => {
                using var fe = f.GetPolyEdges(); return (object)new { f.UniqueId, f.IsVisible, edgeIds = fe.Select(e => e.UniqueId).ToArray(), vertexIds = fe.Select(e => e.StartVertex!.UniqueId).ToArray(), f.MaterialID };
            }).ToArray();
        }
        else throw new ArgumentException("kind must be Vertex, Edge or Face.");
        // Example: offset 100 and limit 100 with 101 items fetched returns 100 items and
        // nextOffset 200. With 100 or fewer items fetched, nextOffset is null.
        return new { objectId = body.UniqueGUID, kind, items = all.Take(limit).ToArray(), nextOffset = all.Length <= limit ? (int?)null : offset + limit };
    }
    /// <summary>
    /// Creates a new Sub-D body in the active part, either empty, built from or constrained to a
    /// scene mesh, or built by a primitive command. On failure the container is disposed and the
    /// modified flag is restored.
    /// </summary>
    private static object Create(JsonElement args)
    {
        string shape = Text(args, "shape");
        if (shape is not "empty" and not "from_mesh" and not "reference_mesh" && !Primitives.ContainsKey(shape)) throw new ArgumentException("shape must be empty, box, plane, cylinder, cone, torus, from_mesh or reference_mesh.");
        // subdivisionLevel defaults to 3 and must be in 0..5.
        int subd = Integer(args, "subdivisionLevel", 3); if (subd is < 0 or > 5) throw new ArgumentException("subdivisionLevel must be between 0 and 5.");
        // A missing or non-string name falls back to "Sub-D " plus the shape, for example "Sub-D
        // box".
        string name = args.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "Sub-D " + shape;
        if (string.IsNullOrWhiteSpace(name) || name.Length > 256) throw new ArgumentException("name must be 1..256 characters.");
        // The previous modified flag is captured so that a failed creation leaves the document's
        // dirty state as it was.
        PartHistoryContainer part = Global.OpenContext!.ActivePart; bool oldModified = Global.OpenContext.IsContextModified;
        // source stays null for every shape except from_mesh and reference_mesh, and the later
        // steps branch on that.
        VPGAMeshObject source = null!;
        if (shape is "from_mesh" or "reference_mesh")
        {
            if (!Guid.TryParse(Text(args, "sourceObjectId"), out Guid sourceId)) throw new ArgumentException("sourceObjectId must identify a scene mesh.");
            source = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAMeshObject>().SingleOrDefault(m => m.UniqueGUID == sourceId) ?? throw new ArgumentException("The source must be a real mesh object in this document.");
            // Source meshes are capped at 100,000 faces, the same limit Edit applies to control
            // meshes.
            if (source.Mesh.FaceVertexCounts.Size > 100000) throw new ArgumentException("The source mesh exceeds the 100,000-face limit.");
        }
        else if (Optional(args, "sourceObjectId").ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null) throw new ArgumentException("sourceObjectId is only used by from_mesh and reference_mesh creation.");
        // Only from_mesh converts the source into the control mesh. reference_mesh and the
        // primitives start from an empty mesh and get their faces from a constraint or a command.
        var body = new VPGASubDObject(null, shape == "from_mesh" ? source!.Mesh.CreatePolyBrepFromMesh(false) : new IwPolyBrep(1e-6), null, true, true);
        // DoSubDToBrepConversion is false, so Finish keeps the new body visible instead of
        // converting it to a Brep.
        var creation = new SubDContainerCmd(part, body) { Name = name, DoSubDToBrepConversion = false };
        try
        {
            // Properties are set on creation.SubDObject, not on the local body variable, because
            // the container's body is the one that stays in the part.
            var sub = creation.SubDObject; sub.Name = name; sub.SubdivisionLevel = subd;
            sub.DisplayMode = SubDDisplayMode.ControlMesh; sub.HighlightSubDMesh = false; sub.HideEdges = false;
            // Mesh-based bodies take over the source's world placement so that their local points
            // line up with the mesh.
            if (source is not null) AssemblyTransforms.SetWorld(sub, source.AuthoredWorldTransformMatrix);
            // In reference_mesh mode the body stays empty and is tied to the source mesh, which
            // remains visible beneath it.
            if (shape == "reference_mesh")
            {
                sub.ReferenceGeometry = source;
                sub.SubDExec.IsConstrainedToReferenceGeometry = true;
                sub.HideReferenceGeometry = false;
                sub.DrawOverReferenceMesh = true;
                sub.inRefMeshMode = true;
            }
            if (Primitives.TryGetValue(shape, out string? primitive))
            {
                AbstractSubObjectCommand command = DiagnosticPolygonCommands.CreateSubDCommand(primitive, sub.SubDExec);
                // Set up as SubDPrimitiveCommands sets up its builders: not interactive (an
                // interactive one builds only a preview) and placed at the origin.
                command.GetType().GetField("InteractiveCreation")!.SetValue(command, false); command.GetType().GetProperty("Placement")!.SetValue(command, new IwAxis2Placement(false));
                try
                {
                    // Caller-supplied parameters and fields are applied before CheckPrimitive, so
                    // the size limits are tested against the final values.
                    DiagnosticPolygonCommands.SetSubDInputs(command, Optional(args, "parameters"), Optional(args, "fields"));
                    CheckPrimitive(command);
                    Run(sub, args, () => command.Send());
                    // A command that reports success but leaves the mesh without faces is still
                    // treated as a failure, which disposes the container through the outer catch.
                    if (sub.SubDExec.ControlMesh.GetNumberPolyFaces() == 0) throw new InvalidOperationException("Primitive construction produced no faces.");
                }
                catch { if (!sub.SubDExec.CommandStack.Commands.Contains(command)) command.Dispose(); throw; }
            }
            else if (HasInputs(args, "parameters") || HasInputs(args, "fields")) throw new ArgumentException("This creation mode does not have primitive parameters.");
            Finish(sub);
            return Info(sub);
        }
        catch { creation.Dispose(); Global.OpenContext.IsContextModified = oldModified; throw; }
    }
    /// <summary>
    /// Counts as input only when the property is present, not null, and, for an object, has at
    /// least one member. For example, "parameters": {} counts as no input.
    /// </summary>
    private static bool HasInputs(JsonElement args, string name) => args.TryGetProperty(name, out JsonElement e) && e.ValueKind != JsonValueKind.Null && (e.ValueKind != JsonValueKind.Object || e.EnumerateObject().Any());
    /// <summary>
    /// Runs a catalog command, undo or redo on an existing body. Before anything changes it
    /// snapshots enough state to roll back a failure, and it reports any scene objects the
    /// operation created.
    /// </summary>
    private static object Edit(string operation, JsonElement args)
    {
        var body = Find(Text(args, "objectId")); var creation = body.Parent as SubDContainerCmd;
        // Only bodies whose container belongs to the active part can be edited.
        if (creation == null || creation.OwningPart != Global.OpenContext!.ActivePart) throw new ArgumentException("Activate the part that owns this editable Sub-D first. Assembly references must be copied before editing.");
        // For a body converted to a Brep, its container must be the part's last top-level command
        // apart from rollbacks, so that later history does not depend on the changed result.
        if (creation.DoSubDToBrepConversion && creation.OwningPart.Children.OfType<AbstractTopLevelCommand>().Where(c => c is not RollbackCommand).LastOrDefault() != creation) throw new ArgumentException("This converted Sub-D has later part history. Edit it at the end of part history; dependent Brep history is not edited implicitly.");
        if (body.SubDExec.ControlMesh.GetNumberPolyFaces() > 100000) throw new ArgumentException("The bridge supports control meshes with up to 100,000 faces.");
        PlatformContext context = Global.OpenContext!;
        // The set of nodes present before the edit lets the code find new outputs on success and
        // new subtrees to dispose on failure.
        var beforeNodes = context.GetChildrenRecursive<GraphNode>().ToHashSet();
        bool oldModified = context.IsContextModified;
        var beforeSelection = DiagnosticPolygonCommands.CaptureSelection(body.SubDExec);
        // Stores the input fields of each TopoMoveVerticesCmd on the stack, keyed by stack index,
        // so the catch block can put them back after a failed edit.
        var beforeInputs = body.SubDExec.CommandStack.Commands.Select((command, index) => (command, index)).Where(item => item.command is TopoMoveVerticesCmd).ToDictionary(item => item.index, item => DiagnosticPolygonCommands.CaptureSubDInputFields(item.command));
        body.SaveStateBeforeEdit();
        try
        {
            if (operation == "execute_subd_command")
            {
                string commandId = Text(args, "commandId");
                if (!DiagnosticPolygonCommands.SubDCommands.ContainsKey(commandId)) throw new ArgumentException("Unknown Sub-D command: " + commandId);
                // The caller's selection is applied and checked against the command's needs before
                // the command is built.
                SetSelection(body, args); DiagnosticPolygonCommands.ValidateSubDSelection(commandId, body.SubDExec.CurrentSelection!);
                AbstractSubObjectCommand command;
                if (commandId == "TopoInsertCmd")
                {
                    // TopoInsertCmd copies another body's control mesh into this body. The
                    // vertices are mapped through the source's world matrix and the inverse of the
                    // target's, so that the inserted geometry keeps its world position.
                    VPGASubDObject sourceBody = Find(Text(args, "sourceObjectId"));
                    IwPolyBrep clone = new IwPolyBrep(sourceBody.SubDExec.ControlMesh, false, false);
                    IwMatrix transform = AssemblyTransforms.Multiply(sourceBody.AuthoredWorldTransformMatrix, AssemblyTransforms.Inverse(body.AuthoredWorldTransformMatrix));
                    using (var vertices = clone.GetPolyVertices()) foreach (var vertex in vertices) vertex.Point = transform.TransformPoint(vertex.Point);
                    command = new TopoInsertCmd(body.SubDExec, clone);
                }
                else
                {
                    if (args.TryGetProperty("sourceObjectId", out var source) && source.ValueKind != JsonValueKind.Null) throw new ArgumentException("sourceObjectId is only used by TopoInsertCmd.");
                    // SelectionCmd is built directly from the current selection. Every other
                    // command comes from the catalog.
                    command = commandId == "SelectionCmd" ? new SelectionCmd(body.SubDExec, body.SubDExec.CurrentSelection!) : DiagnosticPolygonCommands.CreateSubDCommand(commandId, body.SubDExec);
                }
                // A non-selection command is preceded by a separate SelectionCmd carrying the
                // current selection, and both run inside Run. The catch disposes the command only
                // if the stack did not take it over.
                try { DiagnosticPolygonCommands.SetSubDInputs(command, Optional(args, "parameters"), Optional(args, "fields")); CheckPrimitive(command); CheckResolution(command, body); Run(body, args, () => { if (command is not SelectionCmd) new SelectionCmd(body.SubDExec, body.SubDExec.CurrentSelection!).Send(); return command.Send(); }); }
                catch { if (!body.SubDExec.CommandStack.Commands.Contains(command)) command.Dispose(); throw; }
            }
            else
            {
                var stack = body.SubDExec.CommandStack;
                // Undo is refused when the current command created separate scene objects, because
                // native Sub-D undo would leave those objects behind.
                if (operation == "undo_subd" && stack.CurrentCommand is { NewGraphicalObjects.Size: > 0 }) throw new ArgumentException("This command created separate scene objects. Its native Sub-D undo does not remove those objects; manage them in Studio's scene history.");
                if (operation == "undo_subd" && stack.CurrentCommand == null) throw new ArgumentException("No Sub-D command to undo.");
                // Redo uses the same availability rule that Info reports as canRedo.
                if (operation == "redo_subd" && (stack.CurrentCommandNode == null ? stack.Commands.Count == 0 : stack.CurrentCommandNode.Next == null)) throw new ArgumentException("No Sub-D command to redo.");
                Run(body, args, () => operation == "undo_subd" ? body.SubDExec.UndoWithResult() : body.SubDExec.RedoWithResult());
            }
            // The face limit is checked again after execution, since CheckResolution only
            // estimates the result. Going over the limit triggers the rollback below.
            if (body.SubDExec.ControlMesh.GetNumberPolyFaces() > 100000) throw new ArgumentException("The operation exceeds the 100,000 control-face limit.");
            Finish(body); body.RemoveStateBeforeEdit();
            // Output objects are the geometric nodes that did not exist before the edit. The key
            // object_ keeps the name object usable in the anonymous type.
            return new { object_ = Info(body), outputObjects = context.GetChildrenRecursive<GraphNode>().Where(n => !beforeNodes.Contains(n) && n is AbsGeometricObject).Select(n => new { objectId = n.UniqueGUID, name = n.Name, objectType = n.GetType().Name }).ToArray() };
        }
        catch
        {
            // Disposes only the roots of new subtrees, meaning new nodes whose parent already
            // existed. Their descendants go with them, and executives are left in place.
            foreach (var node in context.GetChildrenRecursive<GraphNode>().Where(n => !beforeNodes.Contains(n) && n.Parent != null && beforeNodes.Contains(n.Parent)).ToArray()) if (node is not AbstractExecutive) node.Dispose();
            // The order matters: the mesh and history are restored first, then the saved
            // TopoMoveVerticesCmd inputs by stack index, then the selection and modified flag as
            // captured before the edit.
            body.RestoreStateBeforeEdit();
            foreach (var item in body.SubDExec.CommandStack.Commands.Select((command, index) => (command, index))) if (beforeInputs.TryGetValue(item.index, out var inputs)) DiagnosticPolygonCommands.SetSubDInputs(item.command, default, inputs);
            DiagnosticPolygonCommands.RestoreSelection(body.SubDExec, beforeSelection);
            context.IsContextModified = oldModified;
            throw;
        }
    }
    /// <summary>
    /// Runs one operation with the body set as the container's edit object and with command
    /// questions answered from questionAnswers. Both hooks are restored in finally, even when the
    /// operation throws.
    /// </summary>
    private static void Run(VPGASubDObject body, JsonElement args, Func<GeomOperationTypes> execute)
    {
        PlatformContext context = Global.OpenContext!;
        var oldEdit = context.GraphicObjContainer.EditObject;
        var oldAnswer = SketchCommandDiagnostics.AnswerQuestion;
        // A question without a matching boolean in questionAnswers throws instead of picking a
        // default, so commands never go ahead on an assumed answer.
        SketchCommandDiagnostics.AnswerQuestion = (key, _) =>
        {
            JsonElement answers = Optional(args, "questionAnswers");
            if (answers.ValueKind == JsonValueKind.Object && answers.TryGetProperty(key, out JsonElement answer) && answer.ValueKind is JsonValueKind.True or JsonValueKind.False) return answer.GetBoolean();
            throw new ArgumentException("The command requires an explicit questionAnswers value for: " + key);
        };
        try
        {
            context.GraphicObjContainer.EditObject = body;
            var result = execute();
            // An error result becomes an exception, which sends Create or Edit into its rollback.
            if (result.HasFlag(GeomOperationTypes.Error | GeomOperationTypes.Error)) throw new InvalidOperationException("Sub-D operation failed; the previous mesh and history were restored.");
        }
        finally { context.GraphicObjContainer.EditObject = oldEdit; SketchCommandDiagnostics.AnswerQuestion = oldAnswer; }
    }
    /// <summary>
    /// Replaces the body's selection with the caller's type and IDs. It rejects IDs that are
    /// duplicated, too many, or not present in the current topology of that type.
    /// </summary>
    private static void SetSelection(VPGASubDObject body, JsonElement args)
    {
        string type = args.TryGetProperty("selectionType", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "None";
        var idsValue = Optional(args, "selectionIds");
        if (idsValue.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Array and not JsonValueKind.Null) throw new ArgumentException("selectionIds must be an array.");
        int[] ids = idsValue.ValueKind == JsonValueKind.Array ? idsValue.EnumerateArray().Select(i => i.GetInt32()).ToArray() : Array.Empty<int>();
        if (ids.Length > 10000 || ids.Distinct().Count() != ids.Length) throw new ArgumentException("Select up to 10,000 unique topology IDs.");
        // "None" maps to Unknown, whose valid set is empty, so any IDs supplied with it are
        // rejected.
        TopologyType selection = type switch { "None" => TopologyType.Unknown, "Vertex" => TopologyType.Vertex, "Edge" => TopologyType.Edge, "Face" => TopologyType.Face, _ => throw new ArgumentException("selectionType must be None, Vertex, Edge or Face.") };
        var mesh = body.SubDExec.ControlMesh;
        using var vertices = mesh.GetPolyVertices(); using var edges = mesh.GetPolyEdges(); using var faces = mesh.GetPolyFaces();
        var valid = selection switch { TopologyType.Vertex => vertices.Select(v => v.UniqueId).ToHashSet(), TopologyType.Edge => edges.Select(e => e.UniqueId).ToHashSet(), TopologyType.Face => faces.Select(f => f.UniqueId).ToHashSet(), _ => new HashSet<int>() };
        if (ids.Any(id => !valid.Contains(id))) throw new ArgumentException("Selection contains IDs that do not belong to this object's requested topology type. Refresh get_subd_topology.");
        bool soft = args.TryGetProperty("softSelection", out var s) && s.ValueKind == JsonValueKind.True;
        // A present softSelectionRings must be a JSON number, because GetDouble throws otherwise.
        // It defaults to 0.
        double rings = args.TryGetProperty("softSelectionRings", out var r) ? r.GetDouble() : 0;
        if (!double.IsFinite(rings) || rings < 0 || rings > 100) throw new ArgumentException("softSelectionRings must be 0..100.");
        // Starts from the captured selection data and overrides only the selection fields.
        // FirstSelected and SecondSelected fall back to 0 when fewer IDs are given.
        var data = DiagnosticPolygonCommands.CaptureSelection(body.SubDExec);
        data.Inputs.SelectionType = (int)selection; data.Inputs.Selection = ids; data.FirstSelected = ids.FirstOrDefault(); data.SecondSelected = ids.Skip(1).FirstOrDefault();
        data.SoftSelection = soft; data.SoftSelectionRings = rings;
        data.SelectionTransform = new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 1 };
        DiagnosticPolygonCommands.RestoreSelection(body.SubDExec, data);
    }
    /// <summary>
    /// Applies only to the primitive creation commands, recognised by class name. It reads their
    /// properties through reflection to limit resolution and dimensions before anything is built.
    /// </summary>
    private static void CheckPrimitive(AbstractSubObjectCommand command)
    {
        if (!Primitives.Values.Contains(command.GetType().Name)) return;
        long segmentProduct = 1;
        foreach (var p in command.GetType().GetProperties())
        {
            // Multiplies every int property whose name contains Segments, plus NumSides, counting
            // values below 1 as 1. For example, 100 × 100 × 3 = 30,000 exceeds 20,000 and is
            // rejected.
            if ((p.Name.Contains("Segments", StringComparison.Ordinal) || p.Name == "NumSides") && p.PropertyType == typeof(int)) segmentProduct *= Math.Max(1, (int)p.GetValue(command)!);
            if (p.PropertyType == typeof(Distance))
            {
                if (p.Name.Contains("Length") || p.Name.Contains("Width") || p.Name.Contains("Height") || p.Name.Contains("Radius"))
                {
                    // Dimensions are compared in universal units and must be finite, positive and
                    // at most 10,000,000. TopRadius alone may be 0, which the && binding inside
                    // the || chain allows.
                    double value = ((Distance)p.GetValue(command)!).InUniversal(); if (!double.IsFinite(value) || value < 0 || value == 0 && p.Name != "TopRadius" || value > 10000000) throw new ArgumentException("Invalid primitive dimension: " + p.Name);
                }
            }
        }
        if (segmentProduct > 20000) throw new ArgumentException("The requested primitive has too many segments.");
    }
    /// <summary>
    /// Estimates the control-face count after the command and rejects it above 100,000 before
    /// anything runs.
    /// </summary>
    private static void CheckResolution(AbstractSubObjectCommand command, VPGASubDObject body)
    {
        double faces = body.SubDExec.ControlMesh.GetNumberPolyFaces();
        // Full subdivision multiplies the face count by 4 per level. For example, 500 faces at
        // level 3 give 32,000, while level 4 gives 128,000 and is rejected. Face subdivision and
        // extrusion add 4 faces per selected ID, and extrusion also multiplies by its section
        // count.
        double resulting = command switch
        {
            SubdivideAllCmd all => faces * Math.Pow(4, all.SubdivisionLevel),
            SubdivideToCurrentLevelCmd current => faces * Math.Pow(4, current.CurrentLODLevel),
            SubdivideFacesCmd => faces + 4 * (body.SubDExec.CurrentSelection?.GetSelectedIds().Size ?? 0),
            FaceExtrudeCmd extrude => faces + 4 * Math.Max(1, extrude.NumberSections) * (body.SubDExec.CurrentSelection?.GetSelectedIds().Size ?? 0),
            _ => faces
        };
        if (resulting > 100000) throw new ArgumentException("Reduce subdivision/sections/selection: this operation would exceed the bridge's control-face limit.");
    }
    /// <summary>
    /// Applies the end state after a successful create or edit. A converted body with faces is
    /// re-executed into a Brep and hidden. Otherwise the body is shown and the container's Brep is
    /// hidden.
    /// </summary>
    private static void Finish(VPGASubDObject body)
    {
        body.Invalidate(ValidationTypes.All);
        if (body.Parent is SubDContainerCmd creation && creation.DoSubDToBrepConversion && body.SubDExec.ControlMesh.GetNumberPolyFaces() > 0)
        {
            creation.RecomputeLevels(); creation.Invalidate(ValidationTypes.Geometry);
            // An error while re-executing the conversion throws, so Edit's rollback restores the
            // body.
            if (creation.PublicExecuteInternal().OperationTypes.HasFlag(GeomOperationTypes.Error | GeomOperationTypes.Error)) throw new InvalidOperationException("Sub-D to Brep conversion failed.");
            body.IsNodeVisible = false;
        }
        else { body.IsNodeVisible = true; if (body.Parent is SubDContainerCmd c && c.ResultingPartBrep != null) c.ResultingPartBrep.IsNodeVisible = false; }
        // The GUID maps are refreshed so that IDs of new or changed objects resolve in later
        // lookups.
        Global.OpenContext!.IsContextModified = true; Global.OpenContext.RefreshAllGuidMaps();
        SolidsSharp.Core.GlobalCore.UICallback?.RefreshObjectViewer(); Global.RepaintAllViews();
    }
    /// <summary>
    /// A missing property returns default, whose ValueKind is Undefined, which callers treat the
    /// same as absent.
    /// </summary>
    private static JsonElement Optional(JsonElement args, string name) => args.TryGetProperty(name, out var value) ? value : default;
    /// <summary>
    /// A present value must be a JSON integer that fits in Int32, or GetInt32 throws. The fallback
    /// applies only when the property is missing.
    /// </summary>
    private static int Integer(JsonElement args, string name, int fallback) => args.TryGetProperty(name, out var value) ? value.GetInt32() : fallback;
    /// <summary>
    /// Requires a non-blank JSON string. A missing, non-string or whitespace-only value throws with
    /// the argument's name.
    /// </summary>
    private static string Text(JsonElement args, string name) => args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()! : throw new ArgumentException("Missing string argument: " + name);
}
