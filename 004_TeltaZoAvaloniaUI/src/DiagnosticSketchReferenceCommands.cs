/*
 * Registers journal replay handlers for the two sketch geometry import commands, so recorded
 * sessions can rebuild and finish them. Each factory rebuilds the command on its parent and throws
 * InvalidDataException if the parent is not a sketch object. Each replay action handles only
 * entries whose recorded action is CommitAndDispose or Delete, and returns false for any other
 * entry.
 */
using System.IO;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI
{
    public static class DiagnosticSketchReferenceCommands
    {
        public static void Initialize()
        {
            DiagnosticTopLevelJournal.Register(
                parent => new ImportReferenceGeometryToSketchCmd(parent as VPGASketchObject
                    ?? throw new InvalidDataException("Sketch import parent is not a sketch.")),
                prepareReplay: null,
                completeExecution: null,
                replayAction: (command, entry) => entry.Primitive.CommandInputs.Action is "CommitAndDispose" or "Delete"
                    ? AcceptReferenceImport(command, entry)
                    : false);
            DiagnosticTopLevelJournal.Register(
                parent => new ImportSectionGeometryToSketchCmd(parent as VPGASketchObject
                    ?? throw new InvalidDataException("Sketch section parent is not a sketch.")),
                prepareReplay: null,
                completeExecution: null,
                replayAction: (command, entry) => entry.Primitive.CommandInputs.Action is "CommitAndDispose" or "Delete"
                    ? AcceptSectionImport(command, entry)
                    : false);
        }

        private static bool AcceptReferenceImport(
            ImportReferenceGeometryToSketchCmd command,
            DiagnosticSessionEvent entry)
        {
            // A "Delete" entry was recorded by a cancelled import, "CommitAndDispose" by an accepted
            // one.
            command.Finish(cancel: entry.Primitive.CommandInputs.Action == "Delete");
            return true;
        }

        /// <summary>
        /// Handled the same way as the reference import: a Delete entry finishes with cancel, and a
        /// CommitAndDispose entry commits.
        /// </summary>
        private static bool AcceptSectionImport(
            ImportSectionGeometryToSketchCmd command,
            DiagnosticSessionEvent entry)
        {
            command.Finish(cancel: entry.Primitive.CommandInputs.Action == "Delete");
            return true;
        }
    }
}
