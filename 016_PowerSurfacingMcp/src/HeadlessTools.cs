/*
 * Exposes sketch and Sub-D modeling operations as MCP tools by forwarding each tool call to a
 * BridgeClient and returning the bridge's reply as a CallToolResult. Each tool method builds an
 * anonymous argument object and hands it, with an operation name equal to the tool name, to its
 * class's private Call helper. Read-only tools pass a null requestId. Mutating tools pass the
 * caller's requestId as a separate CallAsync argument rather than inside the argument object, and
 * the tool descriptions tell callers to reuse it when retrying. Call turns connection, timeout and
 * cancellation exceptions into an error response, so those failures reach the client as tool
 * results rather than exceptions.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerSurfacing.Automation;

namespace PowerSurfacing.Mcp;

/// <summary>
/// Sketch tool set; every method is a one-line forward to Call, and the member names of the
/// anonymous object are the argument names the bridge is given.
/// </summary>
[McpServerToolType]
public sealed class SketchTools
{
    /// <summary>
    /// Bridge client supplied through the constructor and shared by every tool call on this
    /// instance; it is assigned only in the constructor.
    /// </summary>
    readonly BridgeClient _client;
    public SketchTools(BridgeClient bridge) => _client = bridge;

    /// <summary>
    /// Passes an empty anonymous object rather than null, so this class always hands CallAsync a
    /// non-null argument object.
    /// </summary>
    [McpServerTool(Name = "list_sketch_commands", ReadOnly = true), Description("List native sketch creation/editing, constraints, dimensions, trim, fillet, patterns, text, fitting, reference/section, .PwrSrfSketch import/export, settings and undo/redo commands. Numeric accepted edits, not pointer macros; shared by desktop and headless. No Python scripts are created or executed.")]
    public Task<CallToolResult> ListCommands(CancellationToken cancellationToken) => Call("list_sketch_commands", new {}, null, cancellationToken);

    [McpServerTool(Name = "describe_sketch_command", ReadOnly = true), Description("Read allowed parameters, units and selection requirements for a command from list_sketch_commands. Read this before executing; unknown parameters and foreign entity IDs are rejected.")]
    public Task<CallToolResult> DescribeCommand(string commandId, CancellationToken cancellationToken) => Call("describe_sketch_command", new { commandId }, null, cancellationToken);

    [McpServerTool(Name = "list_sketches", ReadOnly = true), Description("List sketches and construction planes with stable GUIDs, owning parts, placements, counts and settings, including MultiFaceMode and Is3DSketch. Use a plane in the active part to create a sketch.")]
    public Task<CallToolResult> ListSketches(CancellationToken cancellationToken) => Call("list_sketches", new {}, null, cancellationToken);

    /// <summary>
    /// offset and limit are forwarded unchanged; the ranges stated in the description are not
    /// checked here, so out-of-range values reach the bridge as given.
    /// </summary>
    [McpServerTool(Name = "get_sketch", ReadOnly = true), Description("Inspect sketch entities with GUIDs: vertices, edges, dimensions, constraints, primitives and section geometry. offset >= 0; limit 1..500. Does not change selection, solve or create geometry. Page until nextOffset is null.")]
    public Task<CallToolResult> GetSketch(string sketchId, int offset = 0, int limit = 100, CancellationToken cancellationToken = default) => Call("get_sketch", new { sketchId, offset, limit }, null, cancellationToken);

    /// <summary>
    /// kind defaults to "Edge" when omitted; like the paging values, it is passed through without
    /// validation.
    /// </summary>
    [McpServerTool(Name = "get_sketch_reference_geometry", ReadOnly = true), Description("Page source sketch/Brep entities for import_reference. kind is Edge or Vertex. sourceId is from list_objects/list_sketches; offset >= 0, limit 1..500. Returns scoped handles without changing selection. Brep handles are scoped to this source and current topology; refresh context before use.")]
    public Task<CallToolResult> GetReferenceGeometry(string sourceId, int offset = 0, int limit = 100, string kind = "Edge", CancellationToken cancellationToken = default) => Call("get_sketch_reference_geometry", new { sourceId, offset, limit, kind }, null, cancellationToken);

    /// <summary>
    /// parameters is a required JsonElement forwarded as is. requestId is deliberately left out of
    /// the anonymous object and travels as CallAsync's third argument alongside the context fields.
    /// </summary>
    [McpServerTool(Name = "execute_sketch_command", Destructive = true), Description("Execute a native command described by describe_sketch_command. parameters includes sketchId (except create). Editing must be enabled and document idle; finish interactive editing/dialogs first. Provide fresh sessionId/documentId/partId/stateToken from get_document and new request UUID. Retry identical arguments with SAME requestId after an unknown outcome. Never inherits UI selection. Coordinates are sketch-local in document units; angles degrees. Uses native undo/scripting hooks; does not open a UI mouse mode.")]
    public Task<CallToolResult> ExecuteCommand(string commandId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) => Call("execute_sketch_command", new { commandId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    /// <summary>
    /// Shared by all sketch tools: awaits the bridge call and wraps whatever response results,
    /// success or error, into a single text content block.
    /// </summary>
    async Task<CallToolResult> Call(string operation, object args, string? requestId, CancellationToken cancellation)
    {
        BridgeResponse response;
        // Only IOException, TimeoutException and OperationCanceledException are caught; any other
        // exception propagates to the MCP server. Because caller cancellation also raises
        // OperationCanceledException, a cancelled call returns a connection_unavailable error
        // result instead of throwing, with the exception message appended to the retry guidance.
        try { response = await _client.CallAsync(operation, args, requestId, cancellation); } catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { response = BridgeResponse.Error("connection_unavailable", "The outcome of a submitted change may be unknown. Retry identical arguments with the same requestId. " + ex.Message); }
        // IsError mirrors !response.Success, and the whole response is serialized with
        // BridgeWire.Json, so clients see the same JSON shape for bridge errors and for the
        // synthesized connection error.
        return new CallToolResult { IsError = !response.Success, Content = [new TextContentBlock { Text = JsonSerializer.Serialize(response, BridgeWire.Json) }] };
    }
}

/// <summary>
/// Sub-D tool set following the same forward-to-Call pattern, except that optional JSON inputs pass
/// through Value and the connection failure message differs.
/// </summary>
[McpServerToolType]
public sealed class SubDTools
{
    /// <summary>
    /// Bridge client supplied through the constructor and used by every Sub-D tool call.
    /// </summary>
    readonly BridgeClient _client;
    public SubDTools(BridgeClient bridge) => _client = bridge;

    /// <summary>
    /// Read-only tools here name requestId: null explicitly; the effect is the same as the sketch
    /// tools' positional null.
    /// </summary>
    [McpServerTool(Name = "list_subd_commands", ReadOnly = true), Description("List all registered Sub-D modeling commands and primitive shapes. Use describe_subd_command for inputs. Commands execute through Studio's modeling engine, without interactive panels.")]
    public Task<CallToolResult> ListCommands(CancellationToken cancellationToken) => Call("list_subd_commands", new { }, requestId: null, cancellationToken);

    [McpServerTool(Name = "describe_subd_command", ReadOnly = true), Description("Describe a Sub-D command's editable parameters, advanced fields, enum values, units and defaults. Command and input names are exact, case-sensitive identifiers from list_subd_commands. Structured values follow the returned schemas. This does not construct or execute a command.")]
    public Task<CallToolResult> DescribeCommand(string commandId, CancellationToken cancellationToken) => Call("describe_subd_command", new { commandId }, requestId: null, cancellationToken);

    [McpServerTool(Name = "get_subd", ReadOnly = true), Description("Read a Sub-D object's counts, selection, world transform and undo/redo availability. Use its objectId from list_objects or create_subd, not an assembly reference ID.")]
    public Task<CallToolResult> GetSubD(string objectId, CancellationToken cancellationToken) => Call("get_subd", new { objectId }, requestId: null, cancellationToken);

    /// <summary>
    /// Unlike get_sketch_reference_geometry, kind has no default, so callers must always supply it;
    /// limit defaults to 100 and is not range-checked here.
    /// </summary>
    [McpServerTool(Name = "get_subd_topology", ReadOnly = true), Description("Read a page of Sub-D control-mesh Vertex, Edge or Face records, including persistent topology IDs, visibility, connectivity and local/world vertex coordinates. Use these IDs for selections. Includes hidden/back-side topology with visibility flags. Refresh after topology edits. Limit 1..1000.")]
    public Task<CallToolResult> GetTopology(string objectId, string kind, int offset = 0, int limit = 100, CancellationToken cancellationToken = default) => Call("get_subd_topology", new { objectId, kind, offset, limit }, requestId: null, cancellationToken);

    /// <summary>
    /// parameters and fields go through Value so an absent or undefined element becomes null.
    /// subdivisionLevel defaults to 3, and sourceObjectId is forwarded whatever the shape, so its
    /// requirement for mesh shapes is left to the bridge.
    /// </summary>
    [McpServerTool(Name = "create_subd", Destructive = false), Description("Create an editable Sub-D: shape empty, box, plane, cylinder, cone, torus, from_mesh or reference_mesh. Mesh creation requires sourceObjectId: from_mesh copies its geometry; reference_mesh starts empty for drawing/retopology against the referenced mesh. Both preserve source world placement. Parameters/fields come from the corresponding command's describe_subd_command schema. Does not start an interactive mode. Creates a visible control cage; automatic Brep conversion is initially off. Requires edits enabled, idle Studio and fresh sessionId/documentId/partId/stateToken from get_document. Supply a new UUID requestId; retry identical arguments with the same ID after a lost response.")]
    public Task<CallToolResult> Create(string shape, string sessionId, string documentId, string partId, string stateToken, string requestId, JsonElement? parameters = null, JsonElement? fields = null, string? name = null, int subdivisionLevel = 3, string? sourceObjectId = null, CancellationToken cancellationToken = default) => Call("create_subd", new { shape, parameters = Value(parameters), fields = Value(fields), name, subdivisionLevel, sourceObjectId, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    /// <summary>
    /// selectionType defaults to "None", and a null selectionIds is forwarded as null rather than
    /// an empty array. softSelectionRings is a double and is passed unchanged. Three optional JSON
    /// inputs go through Value.
    /// </summary>
    [McpServerTool(Name = "execute_subd_command", Destructive = true), Description("Execute a cataloged Sub-D command on objectId. Requires the owning active part, converted Sub-D last in part history, idle Studio, enabled edits and fresh get_document context. Use describe_subd_command inputs and get_subd_topology IDs. Omitted selection means empty. selectionType: None/Vertex/Edge/Face; up to 10,000 unique IDs. Coordinates are object-local; distances document units, angles degrees. Optional soft selection rings 0..100. TopoInsertCmd requires sourceObjectId; it copies and transforms the source into target coordinates. questionAnswers supplies explicit named decisions (e.g. ClearSubDHistory); no dialogs are opened. Failed operations restore the prior mesh/history. Always use a fresh UUID requestId, reused with identical arguments for retries.")]
    public Task<CallToolResult> Execute(string objectId, string commandId, string sessionId, string documentId, string partId, string stateToken, string requestId, JsonElement? parameters = null, JsonElement? fields = null, string selectionType = "None", int[]? selectionIds = null, bool softSelection = false, double softSelectionRings = 0, string? sourceObjectId = null, JsonElement? questionAnswers = null, CancellationToken cancellationToken = default) => Call("execute_subd_command", new { objectId, commandId, parameters = Value(parameters), fields = Value(fields), selectionType, selectionIds, softSelection, softSelectionRings, sourceObjectId, questionAnswers = Value(questionAnswers), sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    /// <summary>
    /// Undo and redo send identical argument shapes and differ only in operation name; both need
    /// the full context fields and a requestId.
    /// </summary>
    [McpServerTool(Name = "undo_subd", Destructive = true), Description("Undo one command in a Sub-D object's native command history. Requires fresh context, enabled edits, idle Studio and the owning active part; converted Sub-D must be last in part history. Commands that created separate scene objects require Studio scene history. This is distinct from undo_last_change, which is for Brep primitives. Retry identical arguments with the same UUID requestId.")]
    public Task<CallToolResult> Undo(string objectId, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) => Call("undo_subd", new { objectId, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    [McpServerTool(Name = "redo_subd", Destructive = true), Description("Redo one undone Sub-D command. Uses the same ownership, context, permission and retry rules as undo_subd.")]
    public Task<CallToolResult> Redo(string objectId, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) => Call("redo_subd", new { objectId, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    /// <summary>
    /// Returns null when the element is absent or its ValueKind is Undefined (a default
    /// JsonElement). A JSON null literal has ValueKind Null, so it is kept and forwarded. For
    /// example, default(JsonElement) yields null, while a parsed null yields the element itself.
    /// </summary>
    static object? Value(JsonElement? value) => value is { ValueKind: not JsonValueKind.Undefined } ? value : null;

    /// <summary>
    /// Same wrapping as the sketch helper, but it accepts a nullable argument object.
    /// </summary>
    async Task<CallToolResult> Call(string operation, object? arguments, string? requestId, CancellationToken cancellation)
    {
        BridgeResponse response;
        // Same three exception types are converted. The message first points to the instance and
        // MCP settings, then warns that an edit's outcome may be unknown.
        try { response = await _client.CallAsync(operation, arguments, requestId, cancellation); } catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException) { response = BridgeResponse.Error("connection_unavailable", "Check the selected instance and MCP settings. If an edit was sent, its outcome is unknown; retry with the same requestId. " + exception.Message); }
        return new CallToolResult { IsError = !response.Success, Content = [new TextContentBlock { Text = JsonSerializer.Serialize(response, BridgeWire.Json) }] };
    }
}
