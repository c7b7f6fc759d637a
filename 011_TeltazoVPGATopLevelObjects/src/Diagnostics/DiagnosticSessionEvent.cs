using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Union record for both user undo/redo operations and replayable primitive
/// edits.
/// </summary>
public sealed class DiagnosticSessionEvent
{
    /// <summary>Stable root identity established by the manifest/checkpoint.</summary>
    public Guid DocumentId { get; set; }
    /// <summary>
    /// Together with DocumentId these pin the event to one document's roots.
    /// </summary>
    public Guid ObjectRootId { get; set; }
    public Guid MaterialRootId { get; set; }
    public Guid AssemblyDefinitionsRootId { get; set; }
    /// <summary>
    /// Orders events within a journal.
    /// </summary>
    public long Sequence { get; set; }
    public double ElapsedMilliseconds { get; set; }
    /// <summary>
    /// Tells which of the union's payload fields apply.
    /// </summary>
    public string? Kind { get; set; }
    public long OperationId { get; set; }
    public string? Operation { get; set; }
    public string? ObjectPath { get; set; }
    /// <summary>Diagnostic identity comparison only; never 3D state.</summary>
    public string? TargetName { get; set; }
    public DiagnosticObjectTarget[]? Targets { get; set; }
    /// <summary>
    /// Raw numeric arguments; their meaning depends on Kind and Operation.
    /// </summary>
    public double[]? Values { get; set; }
    public string? Detail { get; set; }

    public DiagnosticPrimitiveData? Primitive { get; set; }
    public DiagnosticSketchData? SketchCommand { get; set; }
    public DiagnosticSubDData? SubDCommand { get; set; }
    public DiagnosticAnimationData? Animation { get; set; }
    /// <summary>
    /// Checkpoint hash kept as text.
    /// </summary>
    public string? AnimationCheckpointHash { get; set; }
    public int? SubDResult { get; set; }
    public int? CommandResult { get; set; }
    /// <summary>Number of previews collapsed into this dirty notification.</summary>
    public int ExecutionCount { get; set; }
    /// <summary>
    /// Raw JSON, stored without a typed schema here.
    /// </summary>
    public JsonElement? Extension { get; set; }
    public JsonElement? ExtensionResult { get; set; }
    /// <summary>Bound to a journal-owned path by reading. Not serialized or trusted.</summary>
    [JsonIgnore] public string? ScriptDirectory { get; set; }
    /// <summary>Outputs of the final command in a multi-command SubD transaction.</summary>
    public DiagnosticSubDOutput[]? SubDOutputs { get; set; }
    /// <summary>Result identities produced by the command or extension. This is
    /// independent of the available geometry checkpoint policies.</summary>
    public DiagnosticSketchIdentity[]? SketchResults { get; set; }
    public int? SketchResult { get; set; }
    public DiagnosticQuestion[]? Questions { get; set; }
    public DiagnosticCreatedObject[]? Results { get; set; }
    public DiagnosticGraphIdentity[]? CreatedNodes { get; set; }
    public DiagnosticGraphMove[]? MovedNodes { get; set; }
    public string? ResultObjectPath { get; set; }
    public DiagnosticViewportState? Viewport { get; set; }
    /// <summary>Complete authoritative viewport carried by in-memory transaction events.</summary>
    [JsonIgnore] public DiagnosticViewportState? CompletedViewport { get; set; }
    /// <summary>
    /// Not serialized; exists only in memory.
    /// </summary>
    [JsonIgnore] public Dictionary<Guid, Guid>? ObjectIdMap { get; set; }
}
