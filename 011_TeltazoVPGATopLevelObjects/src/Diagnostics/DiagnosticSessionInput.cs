/*
 * Finds a recorded session script from a file or folder path and checks it before use. Resolve is
 * the only way to create an instance, and it fixes ScriptPath for good. ReadPreview checks the
 * files next to the script, the size limits, the manifest format and the order of the events, then
 * returns a summary text. ReadCommands and ValidateCompleted each run ReadPreview before their own
 * pass over the script. SequenceForCommand turns a 1-based command number into the sequence number
 * of the event where that command starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects.Diagnostics {
    public sealed class DiagnosticSessionInput {
        public const string FolderExtension = ".PwrSrfScript";
        public string ScriptPath { get; private init; } = null!;
        public string DirectoryPath => Path.GetDirectoryName(ScriptPath)!;
        public static bool IsScriptFile(string path) => string.Equals(Path.GetExtension(path), ".jsonl", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Trailing separators are trimmed first, so "x.PwrSrfScript\" still matches; null, empty
        /// or whitespace-only paths return false.
        /// </summary>
        public static bool IsScriptFolder(string path) => !string.IsNullOrWhiteSpace(path) && Path.TrimEndingDirectorySeparator(path).EndsWith(FolderExtension, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An existing directory wins over a .jsonl name. Any other path is treated as a folder, so
        /// a missing folder resolves to folder/events.jsonl. File existence is not checked here;
        /// ReadPreview reports missing files.
        /// </summary>
        public static DiagnosticSessionInput Resolve(string path) {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            var fullPath = Path.GetFullPath(path);
            if (!Directory.Exists(fullPath) && IsScriptFile(fullPath)) return new DiagnosticSessionInput { ScriptPath = fullPath };
            var script = Path.Combine(fullPath, "events.jsonl");
            if (Directory.Exists(fullPath) && !File.Exists(script)) {
                // Only used when events.jsonl is absent; Take(2) is enough to tell none, one and
                // several apart. A folder with only a.jsonl resolves to a.jsonl; a folder with
                // a.jsonl and b.jsonl throws.
                var scripts = Directory.EnumerateFiles(fullPath).Where(IsScriptFile).Take(2).ToArray();
                if (scripts.Length > 1) throw new InvalidDataException("This folder contains more than one script. Use Open script to choose the .jsonl file.");
                if (scripts.Length == 1) script = scripts[0];
            }
            return new DiagnosticSessionInput { ScriptPath = script };
        }

        public string ReadPreview(bool requireStartingModel = true) {
            var required = new List<string> { ScriptPath, Path.Combine(DirectoryPath, "manifest.json") };
            if (requireStartingModel) required.Add(Path.Combine(DirectoryPath, "start.PwrSrf"));
            foreach (var path in required) {
                if (!File.Exists(path)) throw new FileNotFoundException($"The regression script needs its recording files in the same folder. Missing: {Path.GetFileName(path)}", path);
            }
            // The size is checked before any line is read, so an oversized script is never parsed.
            if (new FileInfo(ScriptPath).Length > 33_554_432) throw new InvalidDataException("The regression script exceeds the supported 32 MiB limit.");
            if (new FileInfo(Path.Combine(DirectoryPath, "manifest.json")).Length > 1_048_576) throw new InvalidDataException("Invalid recording manifest size.");
            var manifest = DiagnosticSessionFiles.Read<DiagnosticSessionManifest>(Path.Combine(DirectoryPath, "manifest.json"));
            // Every field must match exactly: version 6, this build's schema generation, and the
            // coverage text character for character. Any difference rejects the recording.
            if (manifest.Version != 6 || manifest.DocumentSchemaGeneration != DocumentSchema.Generation || manifest.Coverage != "Semantic modeling inputs: B-rep history, sketch, Sub-D, mesh and reverse-engineering commands; previews, undo/redo and edit lifecycle; imports and their source files; assembly/object/material edits; volume clippers; authored animation; transforms, tessellation, visibility and command-boundary views. Recording stores commands and replay bindings, never geometry checkpoints. Detailed comparison is an explicit regression test against a saved reference model. Rendering, pixel output and inactive product commands are excluded; unregistered modeling commands stop recording explicitly.") {
                throw new InvalidDataException("This script uses an unsupported recording format or document schema. Create a new recording with this build.");
            }
            var summary = new DiagnosticScriptSummary(150);
            long sequence = 0;
            // A parse error on the first line rejects the file outright. A later parse error marks
            // the summary incomplete and stops without throwing. Sequences must run 1, 2, 3 with
            // no gaps, so 1, 2, 4 throws at the third line, and the first event must be
            // SessionStarted.
            foreach (var line in File.ReadLines(ScriptPath)) {
                DiagnosticSessionEvent? entry;
                try { entry = JsonSerializer.Deserialize<DiagnosticSessionEvent>(line); }
                catch (JsonException) {
                    if (sequence == 0) throw new InvalidDataException("This is not a Power Surfacing regression script (invalid first entry).");
                    summary.Incomplete($"Incomplete or malformed script after event {sequence}.");
                    break;
                }
                if (entry is null || entry.Sequence != sequence + 1 || (sequence == 0 && entry.Kind != "SessionStarted")) throw new InvalidDataException("This is not a valid Power Surfacing regression script (missing SessionStarted or invalid event order).");
                sequence = entry.Sequence;
                summary.Add(entry);
            }
            // Also covers a file with no lines at all.
            if (sequence == 0) throw new InvalidDataException("The regression script is empty.");
            return summary.ToString();
        }
        public IReadOnlyList<DiagnosticScriptCommand> ReadCommands() {
            // The starting model is not required here. Because validation runs first, the loop
            // below only reaches entries whose order was already checked, and it stops at the same
            // malformed line.
            ReadPreview(requireStartingModel: false);
            var summary = new DiagnosticScriptSummary(int.MaxValue);
            foreach (var line in File.ReadLines(ScriptPath)) {
                DiagnosticSessionEvent? entry;
                try { entry = JsonSerializer.Deserialize<DiagnosticSessionEvent>(line); }
                catch (JsonException) { break; }
                summary.Add(entry!);
            }
            return summary.Commands;
        }
        /// <summary>
        /// This succeeds only when both the full preview check (with starting model) and the
        /// replay's operation reader return without throwing.
        /// </summary>
        public void ValidateCompleted() {
            ReadPreview();
            DiagnosticSessionReplay.ReadCompleteOperations(ScriptPath);
        }
        /// <summary>
        /// Only OperationStarted events that do not combine with the previous OperationStarted are
        /// counted. With operation starts at sequences 3, 5 (combining with 3) and 8, command 1
        /// returns 3 and command 2 returns 8. Here malformed JSON throws instead of ending the
        /// scan, and the manifest is not checked.
        /// </summary>
        public long SequenceForCommand(int commandNumber) {
            if (commandNumber <= 0) throw new ArgumentOutOfRangeException(nameof(commandNumber));
            if (new FileInfo(ScriptPath).Length > 33_554_432) throw new InvalidDataException("The regression script exceeds the supported 32 MiB limit.");
            var count = 0;
            DiagnosticSessionEvent? previous = null;
            long sequence = 0;
            foreach (var line in File.ReadLines(ScriptPath)) {
                var entry = JsonSerializer.Deserialize<DiagnosticSessionEvent>(line);
                if (entry is null || entry.Sequence != ++sequence || (sequence == 1 && entry.Kind != "SessionStarted")) throw new InvalidDataException("Invalid script event order.");
                if (entry.Kind != "OperationStarted") continue;
                var combined = DiagnosticScriptSummary.CombinesWith(previous, entry);
                // previous advances even when the event combined, so each start is compared with
                // the latest one.
                previous = entry;
                if (!combined && ++count == commandNumber) return entry.Sequence;
            }
            // Reached when the script holds fewer commands than requested.
            throw new ArgumentException($"Command {commandNumber} does not exist in this script.");
        }
    }
}
