/*
 * Exposes viewport, display, HDRI, material, job and render operations as MCP tools forwarded
 * through a BridgeClient. Each tool packs its parameters into an anonymous object and goes through
 * Call, which returns the bridge's response serialized as JSON. Call maps connection, timeout and
 * cancellation exceptions to a connection_unavailable result via ConnectionError. Imports and
 * renders return a job ID: clients poll get_job_status, may call cancel_job, and fetch a finished
 * render with get_render_image, the one tool here that returns image content.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerSurfacing.Automation;

namespace PowerSurfacing.Mcp;

/// <summary>
/// Marked for discovery by the MCP server; tool names, hints and descriptions work as in
/// ModelTools.
/// </summary>
[McpServerToolType]
public sealed class PresentationTools
{
    /// <summary>
    /// The only field, used by every tool method in the class.
    /// </summary>
    private readonly BridgeClient _bridge;
    public PresentationTools(BridgeClient bridge) { _bridge = bridge; }
    /// <summary>
    /// Returns the schema that set_viewport's parameters object must follow, so clients read it
    /// before building that JSON.
    /// </summary>
    [McpServerTool(Name = "get_viewport", ReadOnly = true), Description("Read the active camera, units, navigation locks and schema for set_viewport.")]
    public Task<CallToolResult> GetViewport(CancellationToken cancellationToken) => Call("get_viewport", new { }, null, cancellationToken);
    /// <summary>
    /// Read-only, so it sends neither a requestId nor any get_document context.
    /// </summary>
    [McpServerTool(Name = "get_vulkan_settings", ReadOnly = true), Description("Read Vulkan availability, display styles/effects and schema for set_vulkan_settings. Hardware capability is reported separately from requested effects.")]
    public Task<CallToolResult> GetVulkanSettings(CancellationToken cancellationToken) => Call("get_vulkan_settings", new { }, null, cancellationToken);
    /// <summary>
    /// Provides the schemas for both the parameters and groundProjection objects of
    /// set_hdri_settings.
    /// </summary>
    [McpServerTool(Name = "get_hdri_settings", ReadOnly = true), Description("Read the current HDRI file, lighting, background and ground projection settings and their editable schemas.")]
    public Task<CallToolResult> GetHdriSettings(CancellationToken cancellationToken) => Call("get_hdri_settings", new { }, null, cancellationToken);
    /// <summary>
    /// Its parameter schema covers both set_render_settings and the per-job overrides given to
    /// start_render.
    /// </summary>
    [McpServerTool(Name = "get_render_settings", ReadOnly = true), Description("Read local render settings, supported engines, parameter schema and quality-to-sample mapping.")]
    public Task<CallToolResult> GetRenderSettings(CancellationToken cancellationToken) => Call("get_render_settings", new { }, null, cancellationToken);
    /// <summary>
    /// offset and limit are forwarded unchecked. With the defaults the first page starts at 0, and
    /// the next page of the same size starts at offset 100.
    /// </summary>
    [McpServerTool(Name = "list_materials", ReadOnly = true), Description("List a page of document materials with GUIDs for assign_material and supported import formats.")]
    public Task<CallToolResult> ListMaterials(int offset = 0, int limit = 100, CancellationToken cancellationToken = default)
        => Call("list_materials", new { offset, limit }, null, cancellationToken);
    /// <summary>
    /// Per the tool descriptions, this is the polling target for every job-returning tool: the
    /// model imports, import_material, import_hdri and start_render. Only the jobId is sent, with
    /// no session or document context.
    /// </summary>
    [McpServerTool(Name = "get_job_status", ReadOnly = true), Description("Read progress, failure/cancellation, imported material IDs or a completed render image path. Job IDs belong to this bridge session; poll only while queued/running/cancelling.")]
    public Task<CallToolResult> GetJobStatus(string jobId, CancellationToken cancellationToken) => Call("get_job_status", new { jobId }, null, cancellationToken);
    /// <summary>
    /// The camera settings travel as one raw JsonElement, so a field defined by get_viewport's
    /// schema reaches the bridge without any change to this method.
    /// </summary>
    [McpServerTool(Name = "set_viewport", Destructive = false), Description("Change the active camera eye/target/up, projection, standard view, fit or navigation locks. Read get_viewport for allowed parameters. Explicit poses reanchor navigation locks. Requires edits enabled, idle application and fresh context from get_document. Use a new UUID requestId; identical retries must reuse it.")]
    public Task<CallToolResult> SetViewport(JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("set_viewport", new { parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Follows the same pattern as set_viewport: the schema comes from get_vulkan_settings, the
    /// context from get_document, and requestId is sent beside, not inside, the arguments.
    /// </summary>
    [McpServerTool(Name = "set_vulkan_settings", Destructive = false), Description("Change visible objects' shader style, viewport display flags or application-wide Vulkan effects. Read get_vulkan_settings for exact names/ranges. Hardware shadows/reflections require supported hardware. Requires edits enabled, idle application and fresh context from get_document. Use a new UUID requestId; identical retries must reuse it.")]
    public Task<CallToolResult> SetVulkanSettings(JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("set_vulkan_settings", new { parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Stores defaults only. A later start_render with an empty parameters object uses them, while
    /// start_render's own parameters override them for that one job.
    /// </summary>
    [McpServerTool(Name = "set_render_settings", Destructive = false), Description("Save document render defaults. Read get_render_settings for the editable parameter schema. Does not start a render. Requires edits enabled, idle application and fresh context from get_document. Use a new UUID requestId; identical retries must reuse it.")]
    public Task<CallToolResult> SetRenderSettings(JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("set_render_settings", new { parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Returns once the job is queued; the image is fetched later with get_render_image after
    /// get_job_status reports completion.
    /// </summary>
    [McpServerTool(Name = "start_render", Destructive = false), Description("Queue one local still render from the current visible scene and render camera. parameters overrides document defaults for this job only; {} uses defaults. Returns a job ID, not a completed image. Check get_job_status then get_render_image. No remote farm submission. Requires edits enabled, idle application and fresh context from get_document. Use a new UUID requestId; identical retries must reuse it.")]
    public Task<CallToolResult> StartRender(JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("start_render", new { parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// bakeResolution defaults to 512 and is sent whatever the file type; its 16..4096 range is not
    /// checked here.
    /// </summary>
    [McpServerTool(Name = "import_material", Destructive = false), Description("Import an existing absolute .psmat or .mdl file into the current document. MDL uses the installed SDK to bake a PBR approximation; bakeResolution is 16..4096. Returns a job ID; get_job_status returns imported material GUIDs/warnings. Requires fresh get_document context and a new request UUID; reuse identical arguments/UUID for retries.")]
    public Task<CallToolResult> ImportMaterial(string filePath, string sessionId, string documentId, string partId, string stateToken, string requestId, int bakeResolution = 512, CancellationToken cancellationToken = default)
        => Call("import_material", new { filePath, bakeResolution, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// objectPath is the full GUID array from the root to the occurrence rather than a single ID,
    /// which lets the bridge tell apart instances of the same assembly reference.
    /// </summary>
    [McpServerTool(Name = "assign_material", Destructive = false), Description("Assign a document material GUID to one whole Brep/SubD/mesh occurrence. objectPath is the complete GUID array returned by list_objects. An assembly reference gets an occurrence override; other instances retain their materials. Requires fresh get_document context and a new request UUID; reuse identical arguments/UUID for retries.")]
    public Task<CallToolResult> AssignMaterial(string materialId, string[] objectPath, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("assign_material", new { materialId, objectPath, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Sends only the file path and context; the load itself runs as a job.
    /// </summary>
    [McpServerTool(Name = "import_hdri", Destructive = false), Description("Load an absolute .hdr or .exr environment file using the UI's import/reset workflow. Returns a job ID; check get_job_status. Requires fresh get_document context and a new request UUID; reuse identical arguments/UUID for retries.")]
    public Task<CallToolResult> ImportHdri(string filePath, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("import_hdri", new { filePath, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// parameters and groundProjection are both required JsonElements, so a client wanting only one
    /// change sends an empty object for the other. resetGroundToScene has no default and must
    /// always be given.
    /// </summary>
    [McpServerTool(Name = "set_hdri_settings", Destructive = false), Description("Change HDRI lighting/background and optional groundProjection using schemas from get_hdri_settings. Empty objects leave that group unchanged. resetGroundToScene captures a fixed floor before applying ground overrides. Requires fresh get_document context and a new request UUID; reuse identical arguments/UUID for retries.")]
    public Task<CallToolResult> SetHdriSettings(JsonElement parameters, JsonElement groundProjection, bool resetGroundToScene, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken)
        => Call("set_hdri_settings", new { parameters, groundProjection, resetGroundToScene, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);
    /// <summary>
    /// Unlike the other changing tools, it sends only jobId and sessionId, without documentId,
    /// partId or stateToken, which is why it keeps working after the active document changes.
    /// </summary>
    [McpServerTool(Name = "cancel_job", Destructive = true), Description("Request cancellation of this bridge session's import or render job. Requires editing permission and sessionId from get_document; works even if the active document changed. Check get_job_status until terminal. Use a new request UUID and reuse it for identical retries.")]
    public Task<CallToolResult> CancelJob(string jobId, string sessionId, string requestId, CancellationToken cancellationToken)
        => Call("cancel_job", new { jobId, sessionId }, requestId, cancellationToken);
    /// <summary>
    /// The image is nested under result.data, unlike capture_viewport, which reads png at the top
    /// level of Data.
    /// </summary>
    [McpServerTool(Name = "get_render_image", ReadOnly = true), Description("Return the PNG for a completed render job in this bridge session, up to 10 MiB. Larger renders remain available at the path returned by get_job_status.")]
    public async Task<CallToolResult> GetRenderImage(string jobId, CancellationToken cancellationToken)
    {
        // Wraps the whole exchange, so a lost connection while fetching the image produces the
        // same error result as the other tools.
        try
        {
            // Sent through the client directly rather than Call, since a successful reply must
            // become image content.
            BridgeResponse response = await _bridge.CallAsync("get_render_image", new { jobId }, null, cancellationToken);
            // A bridge failure is returned as JSON error text, as with any other tool.
            if (!response.Success) return Result(response);
            // Throws if result.data is missing or is not valid base64. An oversized render arrives
            // as a bridge error instead, and that is returned by the check above.
            return new CallToolResult
            {
                Content = [ImageContentBlock.FromBytes(
                    Convert.FromBase64String(response.Data.GetProperty("result").GetProperty("data").GetString()!),
                    "image/png")]
            };
        }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException)
        {
            // Reuses ConnectionError so this path and Call report connection failures with
            // identical text.
            return ConnectionError(error);
        }
    }
    /// <summary>
    /// Keeps the same contract as ModelTools.Call: only connection, timeout and cancellation
    /// exceptions become error results, and other exceptions propagate.
    /// </summary>
    private async Task<CallToolResult> Call(string operation, object arguments, string? requestId, CancellationToken cancellation)
    {
        try { return Result(await _bridge.CallAsync(operation, arguments, requestId, cancellation)); }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException) { return ConnectionError(error); }
    }
    /// <summary>
    /// Builds an error response with code connection_unavailable. The appended exception message
    /// keeps the underlying cause visible, and the text tells clients a sent change may or may not
    /// have been applied.
    /// </summary>
    private static CallToolResult ConnectionError(Exception error) => Result(BridgeResponse.Error("connection_unavailable", "Check the selected instance and MCP settings. If a change was sent, its outcome is unknown; retry identical arguments with the same requestId. " + error.Message));
    /// <summary>
    /// IsError follows the response's Success flag, and the full response is serialized with the
    /// BridgeWire.Json options.
    /// </summary>
    private static CallToolResult Result(BridgeResponse response) => new()
    {
        IsError = !response.Success,
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(response, BridgeWire.Json) }]
    };
}
