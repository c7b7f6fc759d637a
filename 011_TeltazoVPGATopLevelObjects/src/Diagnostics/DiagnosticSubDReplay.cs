/*
 * Replays one recorded Sub-D or mesh command event against a platform context and checks that the
 * replay reproduces the recording. Apply resolves the target object and its executive, then finds
 * or creates the command by its recorded id in a per-context table. It restores the selection and
 * inputs and runs the recorded action, feeding recorded answers to any questions asked. It then
 * compares the returned result and the newly appeared graph nodes against the recorded outputs,
 * giving new nodes their recorded ids and names. Reset drops the per-context table, so later undo
 * or history events cannot find commands created before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public static class DiagnosticSubDReplay
{
    /// <summary>
    /// Result reported for every "Update" action, because UpdateResult returns this constant
    /// instead of a value from the command.
    /// </summary>
    private const GeomOperationTypes UpdatedOperationTypes =
        (GeomOperationTypes)15;

    private const ValidationTypes ReplayValidationTypes =
        (ValidationTypes)1572831L;

    /// <summary>
    /// Commands keyed by recorded CommandId, one table per context; the weak table does not keep a
    /// context alive, so its entries go when the context is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PlatformContext,
        Dictionary<long, AbstractSubObjectCommand>> States = new();

    public static void Reset( PlatformContext context )
    {
        States.Remove( context );
    }

    public static void Apply( PlatformContext context, DiagnosticSessionEvent entry )
    {
        var inputs = entry.SubDCommand ??
            throw new InvalidDataException( "Missing Sub-D inputs." );
        var snapshot = inputs.Inputs ??
            throw new InvalidDataException( "Missing Sub-D command." );
        var path = AssemblyObjectPath.Parse( entry.ObjectPath );
        var asset = path.Resolve( context ) as AbsGeometricObject ??
            throw new InvalidDataException( "Missing polygon target." );
        AbstractExecutive exec = asset switch
        {
            VPGASubDObject sub => sub.SubDExec,
            VPGAMeshObject mesh => mesh.MeshExec,
            _ => throw new InvalidDataException(
                "The command target is not a mesh or Sub-D object."
            )
        };
        // GetOrCreateValue gives an empty table the first time a context is seen.
        var states = States.GetOrCreateValue( context );
        var existing = new HashSet<GraphNode>(
            context.GetChildrenRecursive<GraphNode>(),
            ReferenceEqualityComparer.Instance
        );

        DiagnosticSubDCodec.RestoreSelection( exec, inputs );
        // An id first seen on an undo or history action has no earlier event that created its
        // command in this context since the last Reset, so it cannot be replayed.
        if ( !states.TryGetValue( snapshot.CommandId, out var command ) )
        {
            if ( snapshot.Action is "Undo" or "HistoryUndo" or
                 "HistoryRedo" )
            {
                throw new InvalidDataException(
                    "Missing Sub-D undo history."
                );
            }
            states.Add(
                snapshot.CommandId,
                command = DiagnosticSubDCodec.Create( snapshot.Command, exec )
            );
        }

        // A cached command must belong to the executive this entry targets; the same id recorded
        // against another object fails here.
        if ( !ReferenceEquals( command.AbsExec, exec ) )
            throw new InvalidDataException( "Polygon command changed owner." );

        // Recorded ids go through ObjectIdMap; a null map or an id missing from it leaves the id
        // unchanged.
        DiagnosticSubDCodec.Restore( command, inputs,
            id => entry.ObjectIdMap?.GetValueOrDefault( id, id ) ?? id
        );
        // Checked before the cast, because casting an integer to an enum accepts any value.
        if ( !Enum.IsDefined(
            typeof( StackChangeType ), snapshot.StackChange
        ) )
        {
            throw new InvalidDataException(
                "Invalid Sub-D history action."
            );
        }

        var stackChange = (StackChangeType)snapshot.StackChange;
        // HistoryUndo makes the command's own node current and HistoryRedo makes the node before
        // it current, before the executive's undo or redo runs.
        if ( snapshot.Action is "HistoryUndo" or "HistoryRedo" )
        {
            var node = exec.CommandStack.Commands.Find( command ) ??
                throw new InvalidDataException(
                    "Polygon command is not in the history."
                );
            exec.CommandStack.CurrentCommandNode =
                snapshot.Action == "HistoryUndo" ? node : node.Previous;
        }

        // Answers are consumed in recorded order; each question must match the next recorded key.
        var questions = new Queue<DiagnosticQuestion>(
            entry.Questions ?? Array.Empty<DiagnosticQuestion>()
        );
        // The global answer hook and the edit object are saved so the finally block restores both
        // even when the action throws.
        var originalQuestion =
            SketchCommandDiagnostics.AnswerQuestion;
        var editObject = context.GraphicObjContainer.EditObject;
        SketchCommandDiagnostics.AnswerQuestion =
            ( key, _ ) =>
            {
                if ( !questions.TryDequeue( out var question ) ||
                     question.Key != key )
                {
                    throw new InvalidDataException(
                        "Unrecorded Sub-D question: " + key
                    );
                }
                return question.Answer;
            };

        GeomOperationTypes result;
        try
        {
            context.GraphicObjContainer.EditObject = asset;
            result = snapshot.Action switch
            {
                "Send" => command.Send(),
                "Preview" => command.PublicExecuteInternal()
                    .OperationTypes,
                "Update" => UpdateResult( command ),
                "Undo" => command.PublicUndoInternal( stackChange ),
                "HistoryUndo" => exec.UndoWithResult( stackChange ),
                "HistoryRedo" => exec.RedoWithResult( stackChange ),
                _ => throw new InvalidDataException(
                    "Unknown Sub-D action: " + snapshot.Action
                )
            };
            // Leftover answers mean the replay asked fewer questions than were recorded.
            if ( questions.Count != 0 )
                throw new InvalidDataException(
                    "Unused recorded Sub-D question."
                );
        }
        finally
        {
            SketchCommandDiagnostics.AnswerQuestion =
                originalQuestion;
            context.GraphicObjContainer.EditObject = editObject;
        }

        // The recorded result is stored as an integer, so the enum is compared by value.
        if ( entry.SubDResult != (int)result )
        {
            throw new InvalidDataException(
                "Sub-D command returned a different result: " +
                snapshot.Command
            );
        }

        // Created nodes follow the enumeration order of GetChildrenRecursive and are matched index
        // by index, so recorded outputs must be in that same order.
        var created = context.GetChildrenRecursive<GraphNode>()
            .Where( node => !existing.Contains( node ) ).ToArray();
        if ( entry.SubDOutputs == null ||
             entry.SubDOutputs.Length != created.Length )
        {
            throw new InvalidDataException(
                "Sub-D command created different graph objects."
            );
        }

        for ( var index = 0; index < created.Length; ++index )
        {
            var output = entry.SubDOutputs[index];
            var node = created[index];
            if ( node.GetType().FullName != output.Type )
                throw new InvalidDataException(
                    "Sub-D output type differs."
                );
            var owner = AssemblyObjectPath.Parse( output.Path );
            // The last path step is the node's recorded identity; it is rejected if any other node
            // already carries it.
            var id = owner.Steps.Last();
            if ( context.GetChildrenRecursive<GraphNode>().Any(
                n => !ReferenceEquals( n, node ) && n.UniqueGUID == id
            ) )
            {
                throw new InvalidDataException(
                    "Duplicate Sub-D output identity."
                );
            }
            node.UniqueGUID = id;
            node.Name = output.Name;
        }
        // Refreshed after the ids change, before each new node's path is rebuilt and compared with
        // its recorded path.
        context.RefreshAllGuidMaps();
        for ( var index = 0; index < created.Length; ++index )
        {
            if ( AssemblyObjectPath.FromNode( created[index] ).ToString() !=
                 entry.SubDOutputs[index].Path )
            {
                throw new InvalidDataException(
                    "Sub-D output ownership differs."
                );
            }
        }

        asset.Invalidate( ReplayValidationTypes );
    }

    /// <summary>
    /// Runs the command's update step and reports the fixed UpdatedOperationTypes value.
    /// </summary>
    private static GeomOperationTypes UpdateResult( AbstractSubObjectCommand command )
    {
        command.UpdateCommandIfInvalid();
        return UpdatedOperationTypes;
    }
}
