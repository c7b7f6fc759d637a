/*
 * Exposes Power Surfacing modelling operations as MCP tools by forwarding each call to a bridge
 * process. Each tool method packs its parameters into an anonymous object and hands it to Call
 * with an operation name equal to the tool name. Call awaits BridgeClient.CallAsync and turns the
 * BridgeResponse into a CallToolResult whose text is the whole response serialized as JSON.
 * Read-only tools pass a null requestId. Editing tools pass the caller's requestId plus the
 * session, document, part and state token obtained from get_document. Connection failures become a
 * connection_unavailable error result instead of an exception, and capture_viewport returns image
 * content on success instead of JSON.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerSurfacing.Automation;

namespace PowerSurfacing.Mcp;

/// <summary>
/// The attribute lets the MCP server find the tool methods below. Each McpServerTool Name is what
/// clients call, and its Description text is what they read as usage instructions.
/// </summary>
[McpServerToolType]
public sealed class ModelTools
{
    /// <summary>
    /// The class keeps no other state, so all tool methods send through this one client and nothing
    /// is shared between calls here.
    /// </summary>
    private readonly BridgeClient _bridge;
    public ModelTools(BridgeClient bridge) => _bridge = bridge;
    /// <summary>
    /// Sends one bridge operation and converts the reply. requestId goes to CallAsync beside the
    /// arguments, not inside them, and is null for reads. Only IOException, TimeoutException and
    /// OperationCanceledException are caught; any other exception propagates to the MCP server.
    /// </summary>
    private async Task<CallToolResult> Call(string operation, object arguments, string? requestId, CancellationToken cancellation)
    {
        try
        {
            // A failure reported by the bridge still arrives as a normal response with Success
            // false, so it takes this path through Result rather than the catch.
            return Result(await _bridge.CallAsync(operation, arguments, requestId, cancellation));
        }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException)
        {
            // A cancelled tool call is reported the same way as a dropped connection, so the
            // client gets an error result rather than a cancelled task. The message says a sent
            // edit may or may not have been applied, hence the advice to retry with the same
            // requestId, and it appends the exception text for diagnosis.
            return Result(BridgeResponse.Error("connection_unavailable", "Check the selected instance and MCP settings. If an edit was sent, its outcome is unknown; retry with the same requestId. " + error.Message));
        }
    }
    /// <summary>
    /// Serializes the entire BridgeResponse with the BridgeWire.Json options, and sets IsError from
    /// Success so MCP clients can spot failures without parsing the text.
    /// </summary>
    private static CallToolResult Result(BridgeResponse response) => new()
    {
        IsError = !response.Success,
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(response, BridgeWire.Json) }]
    };
    /// <summary>
    /// When the client omits discardChanges, the bridge receives an explicit false. The anonymous
    /// object's member names come from the parameter names, so renaming a parameter changes the
    /// name the bridge receives.
    /// </summary>
    [McpServerTool(Name = "close_document", Destructive = true), Description("Close the current model and create a fresh empty document, keeping Power Surfacing running. Refuses unsaved changes unless discardChanges=true; never saves or overwrites a file. Requires edits enabled, idle application and fresh get_document context. Supply a new UUID requestId; reuse identical arguments/UUID for retries. Fetch get_document again before importing.")]
    public Task<CallToolResult> CloseDocument(string sessionId, string documentId, string partId, string stateToken, string requestId, bool discardChanges = false, CancellationToken cancellationToken = default)
        => Call("close_document", new
        {
            discardChanges,
            sessionId,
            documentId,
            partId,
            stateToken
        }, requestId, cancellationToken);
    /// <summary>
    /// modelUnits, upAxis and keepAssemblyHierarchy have no C# defaults, so clients must supply
    /// them. dropToGround is sent as true when omitted. The unit and axis strings are forwarded
    /// unchecked, leaving validation of their values to the bridge.
    /// </summary>
    [McpServerTool(Name = "import_cad", Destructive = false), Description("Import one existing absolute .stp/.step file (up to 1 GiB) into the active document using the desktop STEP converter, tessellator and assembly builder. BEFORE calling, ask the user to choose upAxis, modelUnits and keepAssemblyHierarchy; all three are required and have no defaults. modelUnits is Document (keep current units), Millimeters, Centimeters, Meters, Inches or Feet. upAxis is X, Y or Z. dropToGround centers and drops to the ground, default true. Returns a job ID; poll get_job_status for completion, warnings and imported object IDs. No file/options/error dialogs. Existing objects remain. Requires edits enabled, idle application and fresh get_document context. Supply a new UUID requestId; reuse identical arguments/UUID for retries. Cancellation waits for native work; failed/cancelled imports may leave partial geometry, reported in job status.")]
    public Task<CallToolResult> ImportCad(string filePath, string sessionId, string documentId, string partId, string stateToken, string requestId, string modelUnits, string upAxis, bool keepAssemblyHierarchy, bool dropToGround = true, CancellationToken cancellationToken = default)
        => Call("import_cad", new
        {
            filePath,
            modelUnits,
            upAxis,
            keepAssemblyHierarchy,
            dropToGround,
            sessionId,
            documentId,
            partId,
            stateToken
        }, requestId, cancellationToken);
    /// <summary>
    /// Sends no requestId, like every read-only tool in this class, and an empty argument object.
    /// </summary>
    [McpServerTool(Name = "get_import_options", ReadOnly = true), Description("List File/Import formats, extensions, required choices, defaults and limitations. Includes STEP partial object/SurfaceID selection, units and assembly hierarchy; OBJ/STL mesh or SubD; drawings, USD, PLY and native geometry. Read before import_model. No geometry changes.")]
    public Task<CallToolResult> GetImportOptions(CancellationToken cancellationToken) => Call("get_import_options", new { }, null, cancellationToken);
    /// <summary>
    /// options stays a raw JsonElement and is forwarded unchanged, so format-specific keys need no
    /// matching C# type. A single options object is sent alongside the whole filePaths array, and
    /// the 1..64 count is not checked here.
    /// </summary>
    [McpServerTool(Name = "import_model", Destructive = false), Description("Import 1..64 absolute filePaths, serially, into the active part, with format-specific options from get_import_options. Ask the user for required axis/units/hierarchy/Mesh-or-SubD choices; never invent them. All paths and options are validated before queueing. options apply to every file; split batches when choices differ. Returns a job ID; poll get_job_status for objects, completedFiles, warnings, failure and partialGeometry. No import/error dialogs. Cancellation waits for native work; partial results may remain. Requires edits enabled, idle application and fresh get_document context. Supply a new UUID requestId; reuse identical arguments/UUID for retries.")]
    public Task<CallToolResult> ImportModel(string[] filePaths, JsonElement options, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("import_model", new
        {
            filePaths,
            options,
            sessionId,
            documentId,
            partId,
            stateToken
        }, requestId, cancellationToken);
    /// <summary>
    /// filePath and unavailableActions are nullable and default to null, so omitting them yields
    /// null members rather than empty values. An empty string is a distinct value, which the
    /// description rules out. updateExisting has no default and must always be given.
    /// </summary>
    [McpServerTool(Name = "import_solidworks", Destructive = true), Description("Import the active running SolidWorks document, or an existing .sldprt/.sldasm file. Windows only. Read get_import_options.solidWorks first. Ask before updateExisting=true (replaces linked geometry), Hide/Delete unavailableActions, or allowFileOpen=true (may launch/show SolidWorks). unavailableActions maps missing source body GUIDs to DoNothing/Hide/Delete; missing choices are returned in job status without applying bodies. Empty filePath is not allowed; omit it for the active document. Requires fresh get_document context, editing permission and a new UUID requestId; reuse identical arguments/UUID on retries. Returns a job; poll get_job_status.")]
    public Task<CallToolResult> ImportSolidworks(bool updateExisting, string sessionId, string documentId, string partId, string stateToken, string requestId, string? filePath = null, bool includeHidden = false, bool allowFileOpen = false, JsonElement? unavailableActions = null, CancellationToken cancellationToken = default)
        => Call("import_solidworks", new
        {
            updateExisting,
            filePath,
            includeHidden,
            allowFileOpen,
            unavailableActions,
            sessionId,
            documentId,
            partId,
            stateToken
        }, requestId, cancellationToken);
    /// <summary>
    /// Supplies the sessionId, documentId, partId and stateToken that every editing tool in this
    /// class takes, so clients call it again before each edit.
    /// </summary>
    [McpServerTool(Name = "get_document", ReadOnly = true), Description("Read the active document, active part, bridge session and current state token. Refresh before each edit.")]
    public Task<CallToolResult> GetDocument(CancellationToken cancellationToken) => Call("get_document", new { }, null, cancellationToken);
    /// <summary>
    /// offset and limit are passed through without bounds checks. With the defaults the request
    /// covers entries from 0, and the next page of the same size starts at offset 100.
    /// </summary>
    [McpServerTool(Name = "list_objects", ReadOnly = true), Description("Read a bounded page of the scene hierarchy. Paths contain object GUIDs from the scene root to the occurrence; names are labels only.")]
    public Task<CallToolResult> ListObjects(int offset = 0, int limit = 100, CancellationToken cancellationToken = default) => Call("list_objects", new { offset, limit }, null, cancellationToken);
    /// <summary>
    /// The array of IDs taken from list_objects goes to the bridge as is; the 1-to-100 count is not
    /// enforced here.
    /// </summary>
    [McpServerTool(Name = "get_object_bounds", ReadOnly = true), Description("Read authored world-space axis-aligned bounding boxes in document units for 1 to 100 geometric occurrence IDs from list_objects. Assembly bounds include descendant geometry. This does not evaluate animation and does not change the viewport.")]
    public Task<CallToolResult> GetObjectBounds(string[] objectIds, CancellationToken cancellationToken = default) => Call("get_object_bounds", new { objectIds }, null, cancellationToken);
    /// <summary>
    /// Takes no arguments; whatever selection data the bridge returns is wrapped as JSON text.
    /// </summary>
    [McpServerTool(Name = "get_selection", ReadOnly = true), Description("Read selected scene nodes. Topology selections are not exposed in this first bridge version.")]
    public Task<CallToolResult> GetSelection(CancellationToken cancellationToken) => Call("get_selection", new { }, null, cancellationToken);
    /// <summary>
    /// The command IDs it returns are the values describe_command and create_primitive accept as
    /// commandId.
    /// </summary>
    [McpServerTool(Name = "list_commands", ReadOnly = true), Description("List the primitive commands currently supported for MCP execution.")]
    public Task<CallToolResult> ListCommands(CancellationToken cancellationToken) => Call("list_commands", new { }, null, cancellationToken);
    /// <summary>
    /// Returns the schema that create_primitive's parameters object must follow for this commandId.
    /// </summary>
    [McpServerTool(Name = "describe_command", ReadOnly = true), Description("Get allowed parameters, types, units, ranges and defaults for a supported primitive command.")]
    public Task<CallToolResult> DescribeCommand(string commandId, CancellationToken cancellationToken) => Call("describe_command", new { commandId }, null, cancellationToken);
    /// <summary>
    /// commandInstanceId is the same history GUID that update_primitive takes.
    /// </summary>
    [McpServerTool(Name = "get_primitive", ReadOnly = true), Description("Read the parameters of an existing supported primitive history command by GUID in the active part.")]
    public Task<CallToolResult> GetPrimitive(string commandInstanceId, CancellationToken cancellationToken) => Call("get_primitive", new { commandInstanceId }, null, cancellationToken);
    /// <summary>
    /// parameters is a raw JsonElement forwarded unchanged, so its valid shape is defined only by
    /// describe_command's result for the same commandId.
    /// </summary>
    [McpServerTool(Name = "create_primitive", Destructive = false), Description("Create a standalone Brep primitive. Requires editing enabled, an idle application and fresh sessionId/documentId/partId/stateToken from get_document. Parameters are a JSON object from describe_command. Supply a new UUID requestId; retry identical arguments with the same ID after a lost response.")]
    public Task<CallToolResult> CreatePrimitive(string commandId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("create_primitive", new { commandId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Targets an existing history command by commandInstanceId instead of a commandId, and sends
    /// the same four context values as create_primitive.
    /// </summary>
    [McpServerTool(Name = "update_primitive", Destructive = true), Description("Change dimensions or placement of the last standalone primitive in the active part. Earlier dependent history and booleans are not supported. Uses the same context and retry rules as create_primitive.")]
    public Task<CallToolResult> UpdatePrimitive(string commandInstanceId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("update_primitive", new { commandInstanceId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Sends only the context values; no argument names the change to revert, so the bridge picks
    /// it from this session's history.
    /// </summary>
    [McpServerTool(Name = "undo_last_change", Destructive = true), Description("Revert this bridge session's last primitive creation or parameter change, only while its history and parameters are unchanged. This is not general application undo.")]
    public Task<CallToolResult> UndoLastChange(string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("undo_last_change", new { sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Calls the client directly instead of going through Call, because a successful reply must
    /// become image content rather than JSON text.
    /// </summary>
    [McpServerTool(Name = "capture_viewport", ReadOnly = true), Description("Capture a PNG of the active Vulkan viewport without changing the camera. Returns an image; fails explicitly if the viewport is unavailable.")]
    public async Task<CallToolResult> CaptureViewport(CancellationToken cancellationToken)
    {
        BridgeResponse response = await _bridge.CallAsync("capture_viewport", new { }, null, cancellationToken);
        // A failed capture falls back to the JSON error result, so clients still see the bridge's
        // error response.
        if (!response.Success) return Result(response);
        // The PNG arrives base64-encoded in the png property of Data and is decoded to bytes here.
        // IsError keeps its default, so the result counts as a success.
        return new CallToolResult
        {
            Content = [ImageContentBlock.FromBytes(
                Convert.FromBase64String(response.Data.GetProperty("png").GetString()!),
                "image/png")]
        };
    }
}
