/*
 * Registers a factory for each of six object commands (copy, delete, fit, align,
 * move/scale/rotate, attach-and-sew) with the diagnostic journal, keyed by command type. Each
 * factory builds its command from a parent GraphNode.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes;

public static class DiagnosticObjectCommands
{
    public static void Initialize()
    {
        // Each lambda only constructs the command under the given parent; inputs and parameters
        // are left at their constructed state.
        DiagnosticTopLevelJournal.Register<CopyObjectCmd>((GraphNode parent) => new CopyObjectCmd(parent));
        DiagnosticTopLevelJournal.Register<DeleteObjectsCmd>((GraphNode parent) => new DeleteObjectsCmd(parent));
        DiagnosticTopLevelJournal.Register<FitObjectsCmd>((GraphNode parent) => new FitObjectsCmd(parent));
        DiagnosticTopLevelJournal.Register<AlignObjectsCmd>((GraphNode parent) => new AlignObjectsCmd(parent));
        DiagnosticTopLevelJournal.Register<MoveScaleRotateCmd>((GraphNode parent) => new MoveScaleRotateCmd(parent));
        DiagnosticTopLevelJournal.Register<AttachAndSewObjectsCmd>((GraphNode parent) => new AttachAndSewObjectsCmd(parent));
    }
}
