/*
 * Replays recorded sketch command events against live sketch bodies, and keeps for each platform
 * context the live command objects and a map from recorded GUIDs to live GUIDs. Apply finds the
 * target body and binds fillet and face identities before restoring the command. It then runs the
 * recorded action with scripted answers to questions, checks the result code, and binds the result
 * identities into the map. MapIdentity reads that map and Reset drops it. PrepareForSave solves
 * pending constraints and rebuilds stale meshes before saving, and restores the global
 * open-context settings afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Teltazo.SketchingKernel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public static class DiagnosticSketchReplay
{
    /// <summary>
    /// A ConditionalWeakTable holds one State per context without keeping the context alive, and
    /// GetOrCreateValue creates an empty State the first time a context is seen.
    /// </summary>
    private static readonly ConditionalWeakTable<PlatformContext, State> States = new();

    public static void Reset(PlatformContext context) => States.Remove(context);
    /// <summary>
    /// Returns the live GUID bound to a recorded one, or the input unchanged when no binding
    /// exists; even a lookup creates empty state for the context.
    /// </summary>
    public static Guid MapIdentity(PlatformContext context, Guid id) => States.GetOrCreateValue(context).Guids.GetValueOrDefault(id, id);

    internal static void PrepareForSave(PlatformContext context)
    {
        var bodies = context.GetChildrenRecursive<VPGASketchObject>().ToArray();
        // With no sketch bodies the method returns before any global setting is touched.
        if (bodies.Length == 0) return;

        using var replay = DiagnosticReplayExecution.Enter();
        // The open container, open context, callback and repaint flag are captured so the finally
        // block can restore them even when solving throws.
        var originalContainer = Global.OpenContextContainer;
        var originalContext = GlobalCore.OpenContext;
        var originalCallback = GlobalLibrary.GlobalCallback;
        var originalRepaint = GlobalCore.RepaintAllViewsDisabled;
        PlatformContextContainer? saveContainer = null;
        try
        {
            // A detached context is placed in a temporary container and made the open context with
            // a fresh callback; an attached context must already be the open document.
            if (context.Parent is null)
            {
                saveContainer = new PlatformContextContainer("Sketch replay finalization");
                saveContainer.AddChild(context);
                saveContainer.ActiveChild = context;
                GlobalCore.OpenContext = context;
                GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
            }
            else if (!ReferenceEquals(context, Global.OpenContext))
                throw new InvalidOperationException("The sketch replay target is not the active document.");
            GlobalCore.RepaintAllViewsDisabled = true;
            // Solve pending constraints, then refresh stale body meshes so saved
            // faces match their rebuilt topology.
            foreach (var body in bodies)
            {
                SolvePendingConstraints(body);
                // Hidden bodies, bodies in dynamic mode and bodies with hidden faces still get
                // their constraints solved but keep their mesh.
                if (!body.IsNodeVisible || body.InDynamicMode || body.HideFaces)
                    continue;
                // The mesh is rebuilt when geometry is marked invalid or the curves-and-points
                // mesh is absent.
                if (!body.IsValid(ValidationTypes.Geometry) || body.GetMeshCollection(MeshTypes.SketchCurvesAndPointsMesh) == null)
                    UpdateFaceCache(body);
            }
        }
        finally
        {
            // The context is removed from the temporary container before that container is
            // disposed.
            if (saveContainer != null)
            {
                saveContainer.RemoveChild(context);
                saveContainer.Dispose();
            }
            Global.OpenContextContainer = originalContainer;
            GlobalCore.OpenContext = originalContext;
            GlobalLibrary.GlobalCallback = originalCallback;
            GlobalCore.RepaintAllViewsDisabled = originalRepaint;
        }
    }
    /// <summary>
    /// Solves only when constraints are marked invalid. Only an Ok result marks them valid again,
    /// so a redundant or failed solve sets its flags and is attempted again on the next call.
    /// </summary>
    private static void SolvePendingConstraints(VPGASketchObject body)
    {
        if (body.SketchExec.IsValid(ValidationTypes.SketchConstraints)) return;
        var result = new IwSketchInterface(body.Sketch).LoadConstraintsAndSolve();
        body.Sketch.ConstraintsConverge = result == SolverResultFlag.Ok;
        body.Sketch.ConstraintsRedundant = result == SolverResultFlag.Redundant;
        if (result == SolverResultFlag.Ok)
            body.SketchExec.Validate(ValidationTypes.SketchConstraints);
    }
    private static void UpdateFaceCache(VPGASketchObject body)
    {
        // Curves are rebuilt first because the mesh is created from the sketch.
        body.Sketch.UpdateCurves();
        body.CreateMesh(MeshTypes.SketchCurvesAndPointsMesh, body.Sketch);
    }
    /// <summary>
    /// Validates one recorded event against the live sketch and throws InvalidDataException on any
    /// divergence: missing data, an unknown target, a changed owner, an unexpected question, a
    /// different result code or different result entities.
    /// </summary>
    public static void Apply(PlatformContext context, DiagnosticSessionEvent entry)
    {
        var commandRecord = entry.SketchCommand ?? throw new InvalidDataException("Missing sketch command data.");
        var body = AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context) as VPGASketchObject ?? throw new InvalidDataException("Sketch command target does not exist.");
        var state = States.GetOrCreateValue(context);
        // Generic dimension commands skip this pre-solve except on Send, and are solved after
        // execution instead.
        if (commandRecord.Command != "CreateSketchGenericDimensionCmd" || commandRecord.Action == "Send")
            SolvePendingConstraints(body);
        if (commandRecord.Command == "TrimCurvesCmd" && commandRecord.Action is "Send" or "Preview" or "Update" or "Parameter")
            body.Sketch.UpdateCurves();
        // Fillets and faces are bound before Restore so that MapId can translate the recorded IDs
        // of those entities.
        PrepareCommandFillets(body, entry.SketchResults, state);
        PrepareCommandFaces(body, entry.SketchResults, state);
        // Commands are keyed by recorded CommandId. The first sighting creates a new command,
        // which is allowed only for actions that need no earlier execution.
        if (!state.Commands.TryGetValue(commandRecord.CommandId, out var command))
        {
            if (commandRecord.Action is "Undo" or "HistoryUndo" or "HistoryRedo" or "RestoreDrag" or "ForgetDrag")
                throw new InvalidDataException("Sketch command has no recorded execution to undo/reapply.");
            state.Commands.Add(commandRecord.CommandId, command = DiagnosticSketchCodec.Create(commandRecord.Command, body.SketchExec));
        }
        // Rejects a CommandId that is reused for a different sketch.
        if (!ReferenceEquals(command.AbsExec, body.SketchExec)) throw new InvalidDataException("Sketch command changed owner.");
        DiagnosticSketchCodec.Restore(command, commandRecord, MapId);
        if (!Enum.IsDefined(typeof(StackChangeType), commandRecord.StackChange)) throw new InvalidDataException("Unknown undo stack action.");
        var stackChange = (StackChangeType)commandRecord.StackChange;
        // Questions must be asked in recorded order with matching keys; a mismatch or an empty
        // queue throws inside the handler, and unasked leftovers throw after the action.
        var questions = new Queue<DiagnosticQuestion>(entry.Questions ?? Array.Empty<DiagnosticQuestion>());
        var previousAnswer = SketchCommandDiagnostics.AnswerQuestion;
        SketchCommandDiagnostics.AnswerQuestion = (key, fallback) =>
        {
            if (!questions.TryDequeue(out var question) || question.Key != key) throw new InvalidDataException("Sketch command asked an unrecorded question: " + key);
            return question.Answer;
        };
        GeomOperationTypes actual;
        try
        {
            if (commandRecord.Action is "HistoryUndo" or "HistoryRedo")
            {
                // History undo moves the stack's current node to the command's own node and
                // history redo to the node before it, before UndoWithResult or RedoWithResult
                // runs.
                var node = body.SketchExec.CommandStack.Commands.Find(command) ?? throw new InvalidDataException("Sketch command is no longer in the undo history.");
                body.SketchExec.CommandStack.CurrentCommandNode = commandRecord.Action == "HistoryUndo" ? node : node.Previous;
            }
            switch (commandRecord.Action)
            {
                case "Send": actual = command.Send(); break;
                case "Preview": actual = command.PublicExecuteInternal().OperationTypes; break;
                // Actions that return no result report Geometry | None, which must equal the
                // recorded SketchResult.
                case "Update": command.UpdateCommandIfInvalid(); actual = GeomOperationTypes.Geometry | GeomOperationTypes.None; break;
                case "Parameter":
                    // The parameter must be listed in the record's Parameters and carry a value.
                    // It is decoded to the property's type with ID mapping and set by reflection.
                    if (commandRecord.ParameterName is null || !commandRecord.Parameters.ContainsKey(commandRecord.ParameterName) || commandRecord.ParameterValue is null)
                        throw new InvalidDataException("Missing or unknown sketch parameter edit.");
                    var property = command.GetType().GetProperty(commandRecord.ParameterName)!;
                    property.SetValue(command, DiagnosticSketchCodec.Decode(commandRecord.ParameterValue.Value, property.PropertyType, MapId));
                    actual = GeomOperationTypes.Geometry | GeomOperationTypes.None; break;
                case "Undo": actual = command.PublicUndoInternal(stackChange); break;
                case "HistoryUndo": actual = body.SketchExec.UndoWithResult(stackChange); break;
                case "HistoryRedo": actual = body.SketchExec.RedoWithResult(stackChange); break;
                // Drag actions match only TransformSelectedSketchCmd; any other command type falls
                // through to default and throws.
                case "RestoreDrag" when command is TransformSelectedSketchCmd restore:
                    restore.RestoreFromDynamicUndoStream(); actual = GeomOperationTypes.Geometry | GeomOperationTypes.None; break;
                case "ForgetDrag" when command is TransformSelectedSketchCmd forget:
                    forget.RemoveDynamicUndoStream(); actual = GeomOperationTypes.Geometry | GeomOperationTypes.None; break;
                default: throw new NotSupportedException("Unknown sketch command action: " + commandRecord.Action);
            }
            if (questions.Count != 0) throw new InvalidDataException("Sketch replay did not ask all recorded questions.");
        }
        finally { SketchCommandDiagnostics.AnswerQuestion = previousAnswer; }
        if (entry.SketchResult != (int)actual)
            throw new InvalidDataException("Sketch command/solver returned a different result: " + commandRecord.Command);
        // The operation label reads, for example, "TrimCurvesCmd (Send, sequence 7)" and appears
        // only in error messages.
        BindIdentities(context, body, entry.SketchResults, commandRecord.Command + " (" + commandRecord.Action + ", sequence " + entry.Sequence + ")");
        if (command is CreateSketchGenericDimensionCmd && commandRecord.Action == "Send") SolvePendingConstraints(body);
        if (command is CreateSketchGenericDimensionCmd && commandRecord.Action is "Update" or "Preview" or "Parameter")
        {
            body.Validate(ValidationTypes.SketchConstraints | ValidationTypes.Geometry | ValidationTypes.Geometry);
            body.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.SketchConstraints);
        }
        else
            body.Invalidate(ValidationTypes.SketchConstraints | ValidationTypes.Geometry | ValidationTypes.Geometry);

        // Looks in the entry's own ID map first, then in the context map, and otherwise keeps the
        // GUID. For example, if the entry map lacks A and the context map holds A→B, the result is
        // B.
        Guid MapId(Guid guid) => entry.ObjectIdMap?.GetValueOrDefault(guid, state.Guids.GetValueOrDefault(guid, guid)) ?? state.Guids.GetValueOrDefault(guid, guid);
    }

    /// <summary>
    /// If any expected fillet ID is absent, curves are rebuilt once and the lookup is repeated. IDs
    /// still absent are skipped without error, and a duplicate UniqueId makes ToDictionary throw.
    /// </summary>
    private static void PrepareCommandFillets(VPGASketchObject body, DiagnosticSketchIdentity[]? identities, State state)
    {
        var expected = identities?.Where(e => e.Kind == nameof(IwSketchVertexFilletEdge)).ToArray();
        if (expected is null || expected.Length == 0) return;
        var fillets = body.Sketch.GetEdges().OfType<IwSketchVertexFilletEdge>().ToDictionary(e => e.UniqueId);
        if (expected.Any(e => !fillets.ContainsKey(e.Id)))
        {
            body.Sketch.UpdateCurves();
            fillets = body.Sketch.GetEdges().OfType<IwSketchVertexFilletEdge>().ToDictionary(e => e.UniqueId);
        }
        foreach (var identity in expected)
            if (fillets.TryGetValue(identity.Id, out var fillet))
                state.Guids[identity.Guid] = fillet.UniqueGUID;
    }

    private static void PrepareCommandFaces(VPGASketchObject body, DiagnosticSketchIdentity[]? identities, State state)
    {
        var expected = identities?.Where(e => e.Kind == nameof(IwSketchFace)).ToArray();
        if (expected is null || expected.Length == 0) return;
        var faces = body.Sketch.GetFaces();
        // Any difference between the live face IDs and the expected face IDs, including extra
        // faces, triggers one face cache rebuild.
        if (!faces.Select(f => f.UniqueId).ToHashSet().SetEquals(expected.Select(e => e.Id)))
        {
            UpdateFaceCache(body);
            faces = body.Sketch.GetFaces();
        }
        foreach (var identity in expected)
            if (faces.FirstOrDefault(f => f.UniqueId == identity.Id) is { } face)
                state.Guids[identity.Guid] = face.UniqueGUID;
    }
    /// <summary>
    /// Entity counts must match exactly and every expected (Kind, Id) must exist. Each recorded
    /// GUID is then bound to the live GUID, overwriting an earlier binding. When the live sketch
    /// only has extra entities, the reported missing list is empty.
    /// </summary>
    public static void BindIdentities(PlatformContext context, VPGASketchObject body, DiagnosticSketchIdentity[]? expectedIdentities, string operation)
    {
        if (expectedIdentities is null) throw new InvalidDataException("Missing sketch result identities.");
        var state = States.GetOrCreateValue(context);
        var actualIdentities = DiagnosticSketchCodec.Identities(body.Sketch);
        var actual = actualIdentities.ToDictionary(e => (e.Kind, e.Id));
        if (actual.Count != expectedIdentities.Length)
        {
            var missing = expectedIdentities.Where(e => !actual.ContainsKey((e.Kind, e.Id)))
                .Select(e => e.Kind + "#" + e.Id);
            throw new InvalidDataException($"Sketch command {operation} produced a different entity count: expected {expectedIdentities.Length}, actual {actual.Count}. Missing: {string.Join(", ", missing)}");
        }
        foreach (var expected in expectedIdentities)
        {
            if (!actual.TryGetValue((expected.Kind, expected.Id), out var restored)) throw new InvalidDataException("Sketch command produced different entity IDs/types.");
            state.Guids[expected.Guid] = restored.Guid;
        }
    }
    private sealed class State
    {
        /// <summary>
        /// Live command instances are kept across entries so that undo, history and drag actions
        /// reach the same object that ran earlier.
        /// </summary>
        internal readonly Dictionary<long, AbstractSubObjectCommand> Commands = new();
        // Original overlay GUID -> live GUID.  The same original may map through a
        // sequence of successful replays, never to another context's state.
        internal readonly Dictionary<Guid, Guid> Guids = new();
    }
}
