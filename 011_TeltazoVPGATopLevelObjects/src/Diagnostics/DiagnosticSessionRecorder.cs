/*
 * Keeps a replayable journal of modeling operations on one PlatformContext, with at most one
 * recorder registered process-wide at a time. Each Begin method, and the sketch hooks installed by
 * Start, writes an OperationStarted event and returns a Mutation, SketchMutation or SubDMutation
 * whose Complete or Dispose writes the matching OperationCompleted or OperationInterrupted event.
 * Only one operation may be open at a time, and only on the thread that created the recorder.
 * Events are JSON lines in an in-memory journal capped at 32 MiB. From the first started operation
 * on, they can be appended to events.jsonl in a new directory beside a start snapshot, and they
 * can be packed into the document's RecordedScript, which a later recording can continue. Any
 * exception goes through Fail, which keeps the first error and disposes the recorder, so recording
 * ends rather than producing a partial replay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using ACadSharp.Tables;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using SkiaSharp;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Records only supported model inputs. Unknown operations are rejected rather than approximated.</summary>
public sealed class DiagnosticSessionRecorder : IDisposable
{
   /// <summary>Support boundary written into each recording's session-start event.</summary>
   public const string Coverage = "Semantic modeling inputs: B-rep history, sketch, Sub-D, mesh and reverse-engineering commands; previews, undo/redo and edit lifecycle; imports and their source files; assembly/object/material edits; volume clippers; authored animation; transforms, tessellation, visibility and command-boundary views. Recording stores commands and replay bindings, never geometry checkpoints. Detailed comparison is an explicit regression test against a saved reference model. Rendering, pixel output and inactive product commands are excluded; unregistered modeling commands stop recording explicitly.";

   /// <summary>
   /// The registered recorder. Start sets it with a compare-exchange from null, and Dispose clears
   /// it only if it still points at this instance.
   /// </summary>
   private static DiagnosticSessionRecorder current;
   /// <summary>
   /// The recorded document. Every Begin method ignores nodes whose nearest PlatformContext
   /// ancestor is a different instance.
   /// </summary>
   private readonly PlatformContext document;
   /// <summary>
   /// The whole journal, including events carried over from a continued script. The disk file is
   /// appended from this buffer by byte offset, so the journal must only ever grow.
   /// </summary>
   private readonly MemoryStream stream;
   /// <summary>
   /// Writes UTF-8 without a byte-order mark and ends lines with CRLF, which the 32 MiB checks
   /// count as two bytes. leaveOpen lets Dispose close the writer and the stream separately.
   /// </summary>
   private readonly StreamWriter writer;
   /// <summary>
   /// Added to elapsedOffset so that elapsed times keep rising across a continued recording.
   /// </summary>
   private readonly Stopwatch clock = Stopwatch.StartNew();
   private readonly object sync = new();
   /// <summary>
   /// The thread that constructed the recorder. Begin methods called from any other thread fail the
   /// recording.
   /// </summary>
   private readonly int ownerThread = Environment.CurrentManagedThreadId;
   /// <summary>
   /// Compared by reference. It is filled only through MarkPrimitiveAccepted and read through
   /// HasAcceptedPrimitive.
   /// </summary>
   private readonly HashSet<CommandWithParameters> acceptedPrimitives = new(ReferenceEqualityComparer.Instance);
   /// <summary>
   /// Receives every event written or carried over. GetScriptTail returns its text and uses its
   /// Revision as a change cursor.
   /// </summary>
   private readonly DiagnosticScriptSummary summary = new(150);
   /// <summary>
   /// Maps each sketch command instance to the replay id it was first given, so later actions on
   /// the same command reuse that id.
   /// </summary>
   private readonly Dictionary<AbstractSubObjectCommand, long> sketchCommands = new(ReferenceEqualityComparer.Instance);
   private readonly Dictionary<AbstractSubObjectCommand, long> subDCommands = new(ReferenceEqualityComparer.Instance);
   /// <summary>
   /// Opened lazily with CreateNew on the first disk flush. Its Position counts the journal bytes
   /// already on disk.
   /// </summary>
   private FileStream diskStream;
   /// <summary>
   /// The start snapshot, either freshly saved or copied from the embedded script. Once it has been
   /// copied to start.PwrSrf it is released, and the embedded script then reads it back from disk.
   /// </summary>
   private MemoryStream startingModel;
   private DiagnosticObjectIdentity[] startingState;
   /// <summary>
   /// The last animation state that was captured, used as the baseline for the next diff. It is
   /// null when no animation adapter existed at construction.
   /// </summary>
   private JsonObject animationState;
   private readonly DiagnosticSessionManifest manifest;
   private readonly bool embedScript;
   /// <summary>
   /// Elapsed milliseconds of the last event carried over from a continued script, or zero for a
   /// fresh recording.
   /// </summary>
   private double elapsedOffset;
   private long sketchCommandIdBase;
   private long subDCommandIdBase;
   private bool completed;
   private bool hasCommands;
   private bool directoryCreated;
   private DiagnosticRecordingMode recordingMode;
   /// <summary>
   /// Sequence number of the last event written. A new OperationId is sequence + 1, which is
   /// exactly the Sequence that Write then assigns to that start event.
   /// </summary>
   private long sequence;
   /// <summary>
   /// The number of operations that have been started but not yet ended. Every Begin method
   /// requires zero, so at most one operation is ever open.
   /// </summary>
   private int openOperations;
   /// <summary>
   /// True while a command, extension, sketch or Sub-D operation is open. Object edits, visibility
   /// changes and extensions that arrive during that time return null instead of nesting.
   /// </summary>
   private bool commandOperation;
   /// <summary>
   /// The root passed to BeginCommand. CommandExecuted counts executions of this root only, and the
   /// count is written as ExecutionCount when the operation ends.
   /// </summary>
   private GraphNode executingRoot;
   private int executionCount;
   /// <summary>
   /// Objects that existed at start or were created by recorded operations. Object and sketch edits
   /// are recorded only for members of this set, because replay must be able to find them.
   /// </summary>
   private readonly HashSet<AbsGeometricObject> knownObjects;
   private readonly HashSet<GraphNode> knownCommands;
   private bool disposed;

   /// <summary>
   /// Writes a self-contained start and complete pair holding the difference between the stored
   /// animation baseline and the current animation state. It does nothing when the recorder is not
   /// recording, the document differs, there is no adapter, an operation is open, or nothing
   /// changed.
   /// </summary>
   internal void RecordAnimation(PlatformContext context, string command, Guid gesture)
   {
      lock (sync)
      {
         if (!IsRecording || !ReferenceEquals(context, document) || DiagnosticAnimationJournal.Adapter is null) return;
         try
         {
            if (ownerThread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("Animation edits must be recorded on the document thread.");
            // Returning here leaves the baseline alone, so any change made during the open
            // operation appears in the next diff taken outside it.
            if (openOperations != 0) return;
            JsonObject before = DiagnosticAnimationJournal.Adapter.Capture(document);
            // The baseline is captured only in the constructor. If the adapter was installed after
            // that, no diff can be computed.
            if (animationState is null) throw new InvalidOperationException("Animation capture was enabled after recording started. Start a new recording.");
            DiagnosticAnimationChange[] changes = DiagnosticAnimationJournal.Difference(animationState, before);
            if (changes.Length == 0) return;
            DiagnosticSessionEvent start = new()
            {
               Kind = "OperationStarted", Operation = "AnimationChanges", OperationId = sequence + 1,
               Animation = new() { DocumentId = document.UniqueGUID, ObjectRootId = document.GraphicObjContainer.UniqueGUID, Command = command, Gesture = gesture, Changes = changes }
            };
            // The completion event reuses the start's OperationId, which matches the start's
            // Sequence because nothing is written between the two.
            Write(start); Write(new() { Kind = "OperationCompleted", OperationId = start.OperationId });
            // The baseline moves forward only after both events are written, so every change is
            // recorded exactly once.
            animationState = before;
            knownObjects.UnionWith(document.GetChildrenRecursive<AbsGeometricObject>());
         }
         catch (Exception exception) { Fail(exception.ToString()); }
      }
   }

   /// <summary>
   /// Starts a registered script operation on target. The inputs are cloned so the stored event
   /// does not depend on the caller's JsonDocument staying alive. It returns null when the recorder
   /// is not recording, a command is open or target belongs to another document. An unregistered
   /// operation, another thread or an open operation fails the whole recording.
   /// </summary>
   public DiagnosticSessionRecorder.Mutation BeginExtension(GraphNode target, string operation, JsonElement inputs,
      Func<JsonElement?> captureResult = null)
   {
      lock (sync)
      {
         if (!IsRecording || InCommand) return null;
         try
         {
            if (!BelongsToRecordedDocument(target)) return null;
            if (!DiagnosticOperationAdapters.Supports(operation)) throw new NotSupportedException($"Unregistered script operation: {operation}");
            if (ownerThread != Environment.CurrentManagedThreadId || openOperations != 0) throw new InvalidOperationException("Concurrent script operations.");
            DiagnosticSessionEvent start = new()
            {
               Kind = "OperationStarted", Operation = operation, ObjectPath = AssemblyObjectPath.FromNode(target).ToString(),
               TargetName = target.Name, Extension = inputs.Clone(), OperationId = sequence + 1
            };
            Write(start);
            // Write reports failure only through Error, and that failure has already disposed the
            // recorder, so no Mutation is handed out.
            if (Error != null) return null;
            // Marking the extension as a command makes nested object edits return null while it
            // runs.
            openOperations++; commandOperation = true;
            // Passing target as the command root makes the Mutation snapshot every graph node and
            // its path, so created and moved nodes can be reported on completion.
            return new DiagnosticSessionRecorder.Mutation(this, start.OperationId, target, captureResult);
         }
         catch (Exception exception)
         {
            Fail(exception.ToString());
            return null;
         }
      }
   }
   public static DiagnosticSessionRecorder Current => Volatile.Read(ref current);
   /// <summary>
   /// Counts executions only of the root set by BeginCommand and only while that operation is open.
   /// Mutation.End resets the count to zero.
   /// </summary>
   public void CommandExecuted(GraphNode command)
   {
      lock (sync)
         if (commandOperation && ReferenceEquals(command, executingRoot)) executionCount++;
   }

   public bool InCommand { get { lock (sync) return commandOperation; } }
   public bool KnowsCommand(GraphNode node)
   {
      lock (sync) return knownCommands.Contains(node);
   }

   public bool Owns(GraphNode node)
   {
      lock (sync) return BelongsToRecordedDocument(node);
   }

   public string DirectoryPath { get; }
   public string Error { get; private set; }
   /// <summary>
   /// Reads sequence atomically without taking the lock. The value may therefore trail a write that
   /// is still in progress.
   /// </summary>
   public long EventCount => Interlocked.Read(ref sequence);
   public int CommandCount { get { lock (sync) return summary.CommandCount; } }
   /// <summary>
   /// Becomes false for good once the recorder is unregistered, disposed or has an error, since
   /// none of these is ever undone.
   /// </summary>
   public bool IsRecording => ReferenceEquals(Current, this) && !disposed && Error is null;
   public bool HasCommands { get { lock (sync) return hasCommands; } }
   public DiagnosticRecordingMode RecordingMode { get { lock (sync) return recordingMode; } }

   /// <summary>
   /// Stops the recorder only if it is recording this particular document. Other recordings are
   /// left running.
   /// </summary>
   public static void CompleteDocument(PlatformContext context)
   {
      var recorder = Current;
      if (recorder != null && ReferenceEquals(recorder.document, context)) recorder.Stop();
   }

   /// <summary>
   /// Takes reference snapshots of the known objects and commands, captures the animation baseline
   /// and sets up the journal. It then either continues the document's embedded script or saves a
   /// fresh snapshot and manifest.
   /// </summary>
   private DiagnosticSessionRecorder(PlatformContext document, string directory,
      DiagnosticRecordingMode mode, bool continueModelScript)
   {
      this.document = document;
      knownObjects = new(document.GetChildrenRecursive<AbsGeometricObject>(), ReferenceEqualityComparer.Instance);
      knownCommands = new(document.GetChildrenRecursive<GraphNode>(), ReferenceEqualityComparer.Instance);
      DirectoryPath = directory;
      animationState = DiagnosticAnimationJournal.Adapter?.Capture(document);
      recordingMode = mode;
      stream = new MemoryStream();
      writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { NewLine = "\r\n" };
      // && binds tighter than ||, so the script is embedded either when an existing script is
      // being continued or when the document holds no modeling objects besides standard
      // construction planes. For example, a document holding only the standard planes makes Any
      // false, so embedScript is true.
      embedScript = continueModelScript && !string.IsNullOrEmpty(document.RecordedScript)
         || !knownObjects.Any(n => DiagnosticConstructionPlanes.StandardName(n) == null
            && n is VPGABrepObject or VPGASubDObject or VPGASketchObject or VPGAMeshObject or VPGAReferenceObject or Teltazo.VPGATopLevelObjects.VolumeClipperGraphicObject);
      // Captured from the live document. When an existing script is continued, the value saved in
      // that script replaces it.
      startingState = DiagnosticObjectIdentity.Capture(document);
      startingModel = new MemoryStream();
      try
      {
         if (continueModelScript && !string.IsNullOrEmpty(document.RecordedScript))
         {
            var script = DiagnosticModelScript.Read(document.RecordedScript);
            manifest = JsonSerializer.Deserialize<DiagnosticSessionManifest>(script["manifest.json"]);
            startingState = JsonSerializer.Deserialize<DiagnosticObjectIdentity[]>(script["start-state.json"]);
            startingModel.Write(script["start.PwrSrf"]);
            var events = DiagnosticModelScript.Events(script["events.jsonl"]).ToArray();
            // Only a script that ends in SessionCompleted can be continued. That final event is
            // dropped so the new session carries on from it.
            if (events.Length == 0 || events[^1].Kind != "SessionCompleted")
               throw new InvalidDataException("The model's recorded script is incomplete. It can be inspected/exported, but cannot be continued automatically.");
            // Each earlier event is rewritten into the journal. sequence and elapsedOffset end at
            // the values of the last kept event, and the command id bases end at the largest ids
            // seen, so new events and ids carry on numbering from there.
            foreach (var entry in events.SkipLast(1))
            {
               writer.WriteLine(JsonSerializer.Serialize(entry));
               sequence = entry.Sequence;
               elapsedOffset = entry.ElapsedMilliseconds;
               sketchCommandIdBase = Math.Max(sketchCommandIdBase, entry.SketchCommand?.CommandId ?? 0);
               subDCommandIdBase = Math.Max(subDCommandIdBase, entry.SubDCommand?.Inputs?.CommandId ?? 0);
               summary.Add(entry);
            }
            // Returning skips the fresh manifest. Start writes SessionStarted only when sequence
            // is still zero, which here happens only if the script held nothing but
            // SessionCompleted.
            writer.Flush();
            return;
         }
         new DocumentFileService().SaveSnapshot(startingModel, document, new()
         {
            ProductName = "Power Surfacing diagnostic snapshot"
         });
         manifest = new()
         {
            CreatedUtc = DateTimeOffset.UtcNow,
            DocumentSchemaGeneration = DocumentSchema.Generation,
            StartingDocumentSha256 = Convert.ToHexString(SHA256.HashData(startingModel.GetBuffer().AsSpan(0, checked((int)startingModel.Length)))),
            Runtime = RuntimeInformation.FrameworkDescription,
            OperatingSystem = RuntimeInformation.OSDescription,
            ProcessorCount = Environment.ProcessorCount,
            ModelAssembly = typeof(PlatformContext).Assembly.FullName,
            ModelAssemblyMvid = typeof(PlatformContext).Module.ModuleVersionId.ToString(),
            KernelAssemblyMvid = typeof(IwBrep).Module.ModuleVersionId.ToString(),
            ApplicationAssembly = Assembly.GetEntryAssembly()?.FullName,
            ApplicationAssemblyMvid = Assembly.GetEntryAssembly()?.ManifestModule.ModuleVersionId.ToString()
         };
      }
      catch
      {
         // Releases the streams created so far before rethrowing, because a constructor that fails
         // is never disposed.
         startingModel.Dispose();
         writer.Dispose();
         stream.Dispose();
         throw;
      }
   }


   /// <summary>
   /// Requires a non-null document, a mode that has a recording flag set, no recorder already
   /// active, and a path where nothing exists yet. The directory itself is created only when the
   /// first operation starts.
   /// </summary>
   public static DiagnosticSessionRecorder Start(PlatformContext document, string directory,
      DiagnosticRecordingMode mode = DiagnosticRecordingMode.MemoryStream, bool continueModelScript = true)
   {
      ArgumentNullException.ThrowIfNull(document);
      ValidateMode(mode);
      if (mode == DiagnosticRecordingMode.None) throw new InvalidOperationException(
         "Enable Memory Stream Recording or Disk Recording in Platform Settings first.");
      if (Current != null) throw new InvalidOperationException("A diagnostic recording is already active.");
      directory = Path.GetFullPath(directory);
      if (Directory.Exists(directory) || File.Exists(directory))
         throw new IOException("Choose a new recording directory; existing recordings are never overwritten.");
      var recorder = new DiagnosticSessionRecorder(document, directory, mode, continueModelScript);
      // Closes the gap between the Current check above and registration. If two Start calls race,
      // the loser disposes its own recorder and throws.
      if (Interlocked.CompareExchange(ref current, recorder, null) != null)
      {
         recorder.Dispose();
         throw new InvalidOperationException("Another recording was started concurrently.");
      }
      // A continued script already holds its SessionStarted, which is the reason for checking
      // sequence.
      if (recorder.sequence == 0) recorder.Write(new() { Kind = "SessionStarted", Detail = Coverage });
      // Write reports failure only through Error, and that failure has already disposed and
      // unregistered the recorder.
      if (recorder.Error != null)
      {
         recorder.Dispose();
         throw new IOException(recorder.Error);
      }
      // Routes sketch, Sub-D and mesh command notifications to whichever recorder is Current.
      // Dispose clears these hooks again.
      SketchCommandDiagnostics.BeginOperation = BeginSketchOperation;
      SketchCommandDiagnostics.BeginParameter = BeginSketchParameter;
      return recorder;
   }
   private static void ValidateMode(DiagnosticRecordingMode mode)
   {
      // Rejects any bit outside Both before the mode is stored or compared.
      if ((mode & ~DiagnosticRecordingMode.Both) != 0) throw new ArgumentOutOfRangeException(nameof(mode));
   }

   /// <summary>
   /// Switching to None stops the recording. Adding Disk writes out the journal so far, and
   /// dropping MemoryStream saves the embedded script one last time, because SaveModelScript does
   /// nothing without that flag. Any failure ends the recording and is rethrown.
   /// </summary>
   public void SetRecordingMode(DiagnosticRecordingMode mode)
   {
      ValidateMode(mode);
      lock (sync)
      {
         if (!IsRecording) throw new InvalidOperationException("The recording is no longer active.");
         if (mode == recordingMode) return;
         // Stop can take the lock again here because C# locks are reentrant.
         if (mode == DiagnosticRecordingMode.None) { Stop(); return; }
         try
         {
            if ((mode & DiagnosticRecordingMode.Disk) != 0) FlushJournalToDisk();
            if ((recordingMode & DiagnosticRecordingMode.MemoryStream) != 0
               && (mode & DiagnosticRecordingMode.MemoryStream) == 0) SaveModelScript();
            recordingMode = mode;
         }
         catch (Exception exception) { Fail(exception.ToString()); throw; }
      }
   }

   /// <summary>
   /// Does nothing until an operation has started. After that it appends only the journal bytes
   /// that are not yet on disk; for example, with 1200 bytes on disk and a 1500-byte journal, it
   /// writes bytes 1200 to 1499.
   /// </summary>
   private void FlushJournalToDisk()
   {
      if (!hasCommands) return;
      EnsureRecordingDirectory();
      writer.Flush();
      diskStream ??= new FileStream(Path.Combine(DirectoryPath, "events.jsonl"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
      // The file must still end where the last append stopped and must never be longer than the
      // journal, otherwise the offsets would no longer line up.
      if (diskStream.Position != diskStream.Length || diskStream.Position > stream.Length)
         throw new IOException("The recording journal no longer matches its saved prefix.");
      int offset = checked((int)diskStream.Position);
      diskStream.Write(stream.GetBuffer(), offset, checked((int)stream.Length) - offset);
      diskStream.Flush(true);
   }

   /// <summary>
   /// Runs once, when the first operation starts. It checks again that the path is free, since
   /// something may have appeared there after Start.
   /// </summary>
   private void EnsureRecordingDirectory()
   {
      if (directoryCreated) return;
      if (Directory.Exists(DirectoryPath) || File.Exists(DirectoryPath))
         throw new IOException("Choose a new recording directory; existing recordings are never overwritten.");
      Directory.CreateDirectory(DirectoryPath);
      // Written with CreateNew, so an existing file makes this throw instead of being overwritten.
      using (var model = new FileStream(Path.Combine(DirectoryPath, "start.PwrSrf"), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
      {
         startingModel.Position = 0;
         startingModel.CopyTo(model);
         model.Flush(true);
      }
      DiagnosticSessionFiles.WriteNew(Path.Combine(DirectoryPath, "manifest.json"), manifest);
      DiagnosticSessionFiles.WriteNew(Path.Combine(DirectoryPath, "start-state.json"), startingState);
      directoryCreated = true;
      // The snapshot and start state now live on disk, where SaveModelScript reads them back, so
      // the memory copies are released.
      startingModel.Dispose();
      startingModel = null;
      startingState = null;
   }

   /// <summary>
   /// Refreshes the embedded script of context, but only if the current recorder is recording that
   /// document.
   /// </summary>
   public static void UpdateModelScript(PlatformContext context)
   {
      var recorder = Current;
      if (recorder is null || !ReferenceEquals(recorder.document, context)) return;
      lock (recorder.sync) recorder.SaveModelScript();
   }

   /// <summary>
   /// Packs the three start files and the journal into the document's RecordedScript. It needs the
   /// memory flag, an embeddable document, at least one recorded operation and an existing
   /// directory, because the start files are read back from disk.
   /// </summary>
   private void SaveModelScript()
   {
      if ((recordingMode & DiagnosticRecordingMode.MemoryStream) == 0 || !embedScript || !hasCommands || !directoryCreated) return;
      writer.Flush();
      var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
      foreach (var name in new[] { "start.PwrSrf", "manifest.json", "start-state.json" })
         files.Add(name, File.ReadAllBytes(Path.Combine(DirectoryPath, name)));
      using var events = new MemoryStream();
      events.Write(stream.GetBuffer(), 0, checked((int)stream.Length));
      // A clean session that is still running gets a SessionCompleted appended to this packed copy
      // only, so the constructor will accept the script for continuation. The journal and sequence
      // are left untouched.
      if (Error == null && openOperations == 0 && !completed)
      {
         var endEntry = new DiagnosticSessionEvent
         {
            Kind = "SessionCompleted",
            Sequence = sequence + 1,
            ElapsedMilliseconds = elapsedOffset + clock.Elapsed.TotalMilliseconds,
            Viewport = DiagnosticViewportState.Capture(document)
         };
         events.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(endEntry) + "\r\n"));
      }
      // Applies the same 32 MiB limit as the live journal.
      if (events.Length > 32L * 1024 * 1024)
         throw new IOException("Embedded script exceeds the journal size limit.");
      files.Add("events.jsonl", events.ToArray());
      document.RecordedScript = DiagnosticModelScript.Pack(files);
   }

   /// <summary>
   /// Records a local transform with the matrix packed into numbers. It returns null when no
   /// recorder is registered.
   /// </summary>
   public static DiagnosticSessionRecorder.Mutation Transform(AbsGeometricObject node, IwMatrix matrix)
   {
      var recorder = Current;
      return recorder == null ? null : recorder.Begin(node, "LocalTransform", AssemblyTransforms.Pack(matrix));
   }

   /// <summary>
   /// Uses the property name itself as the operation name, with the new value as the only value.
   /// </summary>
   public static DiagnosticSessionRecorder.Mutation Setting(VPGABrepObject node, string property, double value)
   {
      var recorder = Current;
      return recorder == null ? null : recorder.Begin(node, property, [value]);
   }

   /// <summary>
   /// The two flags are stored as 1 or 0, and Sub-D edits below do the same.
   /// </summary>
   public static DiagnosticSessionRecorder.Mutation SketchEdit(VPGASketchObject node, bool initial, bool temporary) =>
      Current?.Begin(node, "SketchBeginEdit", [initial ? 1 : 0, temporary ? 1 : 0]);

   public static DiagnosticSessionRecorder.Mutation SubDEdit(VPGASubDObject node, bool temporary) =>
      Current?.Begin(node, "SubDBeginEdit", [temporary ? 1 : 0]);

   /// <summary>
   /// Returns null without failing when the node is in another document, a command is open, the
   /// node is unknown or temporary, or its occurrence path does not resolve back to this same node,
   /// which replay needs in order to find it. Only concurrent or nested edits fail the recording.
   /// </summary>
   private DiagnosticSessionRecorder.Mutation Begin(AbsGeometricObject node, string operation, double[] values)
   {
      lock (sync)
      {
         if (!IsRecording) return null;
         try
         {
            if (!BelongsToRecordedDocument(node)) return null;
            if (InCommand) return null;
            if (!knownObjects.Contains(node) || node is VPGATemporaryBrepObject) return null;
            var path = node.OccurrencePath;
            if (!ReferenceEquals(path.Resolve(document), node)) return null;
            if (ownerThread != Environment.CurrentManagedThreadId || openOperations != 0)
            {
               Fail("Concurrent or nested edits are not replayable in this recorder version.");
               return null;
            }
            var entry = new DiagnosticSessionEvent
            {
               Kind = "OperationStarted", Operation = operation, ObjectPath = path.ToString(),
               TargetName = node.Name, Values = values, OperationId = sequence + 1
            };
            Write(entry);
            if (Error != null) return null;
            openOperations++;
            return new DiagnosticSessionRecorder.Mutation(this, entry.OperationId);
         }
         catch (Exception exception)
         {
            Fail(exception.ToString());
            return null;
         }
      }
   }

   /// <summary>
   /// Walks up the Parent chain to the first PlatformContext and returns true only if it is the
   /// recorded document. A null or detached node returns false.
   /// </summary>
   private bool BelongsToRecordedDocument(GraphNode node)
   {
      var visited = new HashSet<GraphNode>(ReferenceEqualityComparer.Instance);
      for (var parent = node; parent != null; parent = parent.Parent)
      {
         // A cycle would otherwise loop forever. Callers catch this exception and fail the
         // recording.
         if (!visited.Add(parent)) throw new InvalidDataException("Assembly path cycle.");
         switch (parent)
         {
            case PlatformContext:
               return ReferenceEquals(parent, document);
         }
      }
      return false;
   }

   /// <summary>Begins durable replay of a whole display-button action, including multi-object actions.</summary>
   public DiagnosticSessionRecorder.Mutation BeginVisibility(IEnumerable<AbsGeometricObject> nodes,
      string operation, bool visible)
   {
      lock (sync)
      {
         if (!IsRecording || InCommand) return null;
         try
         {
            // Duplicate nodes are removed with default equality, and an empty selection records
            // nothing.
            var targets = nodes.Distinct().ToArray();
            if (targets.Length == 0) return null;
            if (!DiagnosticVisibility.IsOperation(operation)) throw new NotSupportedException("Unknown display command.");
            if (ownerThread != Environment.CurrentManagedThreadId || openOperations != 0)
               throw new InvalidOperationException("Concurrent or nested display edits are not replayable.");
            // Unlike single-object edits, an unknown or temporary target here fails the recording
            // instead of being skipped.
            if (targets.Any(n => !BelongsToRecordedDocument(n) || !knownObjects.Contains(n) || n is VPGATemporaryBrepObject))
               throw new NotSupportedException("Accept a supported primitive before recording its display buttons.");
            var entry = new DiagnosticSessionEvent
            {
               Kind = "OperationStarted",
               Operation = operation,
               OperationId = sequence + 1,
               Values = [visible ? 1 : 0],
               Targets = targets.Select(n => new DiagnosticObjectTarget { Path = n.OccurrencePath.ToString(), Name = n.Name }).ToArray()
            };
            Write(entry);
            if (Error != null) return null;
            openOperations++;
            return new DiagnosticSessionRecorder.Mutation(this, entry.OperationId);
         }
         catch (Exception exception)
         {
            Fail(exception.ToString());
            return null;
         }
      }
   }

   public bool KnowsObject(AbsGeometricObject node)
   {
      lock (sync)
         return knownObjects.Contains(node);
   }

   public bool HasAcceptedPrimitive(CommandWithParameters command)
   {
      lock (sync)
         return acceptedPrimitives.Contains(command);
   }

   public void MarkPrimitiveAccepted(CommandWithParameters command)
   {
      lock (sync)
         acceptedPrimitives.Add(command);
   }

   /// <summary>
   /// Opens a command whose root is snapshotted by the Mutation. There is no InCommand check here,
   /// so a second command while one is open fails on openOperations.
   /// </summary>
   public DiagnosticSessionRecorder.Mutation BeginCommand(GraphNode commandRoot, string operation,
      DiagnosticPrimitiveData data)
   {
      lock (sync)
      {
         if (!IsRecording) return null;
         try
         {
            if (!BelongsToRecordedDocument(commandRoot)) return null;
            if (ownerThread != Environment.CurrentManagedThreadId || openOperations != 0)
               throw new InvalidOperationException("Concurrent or nested edits are not replayable in this recorder version.");
            var start = new DiagnosticSessionEvent
            {
               Kind = "OperationStarted", Operation = operation, ObjectPath = AssemblyObjectPath.FromNode(commandRoot).ToString(),
               TargetName = commandRoot.Name, Primitive = data, OperationId = sequence + 1
            };
            Write(start);
            if (Error != null) return null;
            openOperations++;
            commandOperation = true;
            // Sets the root that CommandExecuted counts and restarts the count at zero.
            executingRoot = commandRoot;
            executionCount = 0;
            return new DiagnosticSessionRecorder.Mutation(this, start.OperationId, commandRoot);
         }
         catch (Exception exception)
         {
            Fail(exception.ToString());
            return null;
         }
      }
   }

   /// <summary>
   /// The failure event must be written before Fail, because Write does nothing once Error is set.
   /// </summary>
   public void Unsupported(string message)
   {
      lock (sync)
      {
         Write(new() { Kind = "ApplicationFailure", Detail = message });
         Fail(message);
      }
   }

   /// <summary>
   /// revision is the caller's cursor. The method returns null when the summary has not changed
   /// since the caller's last call, and otherwise returns the text and advances the cursor.
   /// </summary>
   public string GetScriptTail(ref long revision)
   {
      lock (sync)
      {
         if (revision == summary.Revision) return null;
         revision = summary.Revision;
         return summary.ToString();
      }
   }

   /// <summary>
   /// Logs an application failure but keeps recording. A null error is stored as "Unknown failure".
   /// </summary>
   public void RecordFailure(object error)
   {
      lock (sync)
         if (!disposed) Write(new() { Kind = "ApplicationFailure", Detail = error?.ToString() ?? "Unknown failure" });
   }

   /// <summary>
   /// Keeps the first error only. Dispose then writes out and saves whatever was recorded so far.
   /// </summary>
   private void Fail(string message)
   {
      Error ??= message;
      Dispose();
   }

   /// <summary>
   /// Stamps the document root ids, using Guid.Empty when a container is missing, a viewport on
   /// lifecycle events, the next sequence number and the elapsed time. It then appends the line,
   /// writes it to disk in Disk mode and updates the summary. Any exception fails the recording, so
   /// callers check Error afterwards.
   /// </summary>
   private void Write(DiagnosticSessionEvent entry)
   {
      if (disposed || Error != null) return;
      try
      {
         entry.DocumentId = document.UniqueGUID;
         entry.ObjectRootId = document.GraphicObjContainer.UniqueGUID;
         entry.MaterialRootId = document.MaterialContainer?.UniqueGUID ?? Guid.Empty;
         entry.AssemblyDefinitionsRootId = document.GetSingleChild<VPGAAssemblyDefinitionContainer>()?.UniqueGUID ?? Guid.Empty;
         // Creating the directory before the first operation line guarantees the start files exist
         // before any journal is written to disk.
         if (entry.Kind == "OperationStarted") { hasCommands = true; EnsureRecordingDirectory(); }
         if (entry.Kind is "SessionStarted" or "OperationStarted"
            or "OperationCompleted" or "SessionCompleted")
            entry.Viewport = DiagnosticViewportState.Capture(document);
         entry.Sequence = ++sequence;
         entry.ElapsedMilliseconds = elapsedOffset + clock.Elapsed.TotalMilliseconds;
         var line = JsonSerializer.Serialize(entry);
         // The writer is flushed after every line, so Position equals the journal length. The 2
         // counts the CRLF.
         if (stream.Position + Encoding.UTF8.GetByteCount(line) + 2 > 32L * 1024 * 1024)
            throw new IOException("Recording reached its 32 MiB journal limit. Start a new recording.");
         writer.WriteLine(line);
         writer.Flush();
         if ((recordingMode & DiagnosticRecordingMode.Disk) != 0) FlushJournalToDisk();
         summary.Add(entry);
         if (entry.Kind == "SessionCompleted") completed = true;
      }
      catch (Exception exception) { Fail(exception.ToString()); }
   }

   /// <summary>
   /// Writes SessionCompleted only for a clean session that recorded at least one operation.
   /// Stopping while an operation is open fails the recording, and the recorder is disposed in
   /// every case.
   /// </summary>
   public void Stop()
   {
      lock (sync)
      {
         if (disposed) return;
         try
         {
            if (openOperations != 0) throw new InvalidOperationException("An edit was still running when recording stopped.");
            if (Error is null && hasCommands) Write(new() { Kind = "SessionCompleted" });
         }
         catch (Exception exception) { Fail(exception.ToString()); }
         finally { Dispose(); }
      }
   }

   /// <summary>
   /// Runs only once. It unregisters the recorder and clears the sketch hooks only if this recorder
   /// was registered or nothing is registered, so another recorder's hooks stay in place. It then
   /// writes the journal to events.jsonl whenever operations were recorded, whatever the mode, and
   /// saves the embedded script.
   /// </summary>
   public void Dispose()
   {
      lock (sync)
      {
         if (disposed) return;
         disposed = true;
         if (Interlocked.CompareExchange(ref current, null, this) == this || Current is null)
         {
            SketchCommandDiagnostics.BeginOperation = null;
            SketchCommandDiagnostics.BeginParameter = null;
         }
         try
         {
            FlushJournalToDisk();
            SaveModelScript();
         }
         catch (Exception exception) { Error ??= exception.ToString(); }
         finally
         {
            try { writer.Dispose(); }
            catch (Exception exception) { Error ??= exception.ToString(); }
            try { diskStream?.Dispose(); }
            catch (Exception exception) { Error ??= exception.ToString(); }
            try { stream.Dispose(); }
            catch (Exception exception) { Error ??= exception.ToString(); }
            startingModel?.Dispose();
            startingModel = null;
            startingState = null;
         }
      }
   }

   /// <summary>
   /// Commands whose executive is Sub-D or mesh go to BeginSubD, and all others are treated as
   /// sketch commands.
   /// </summary>
   private static SketchCommandDiagnostics.IOperation BeginSketchOperation(
      AbstractSubObjectCommand command, string action, CommandStack.StackChangeType change)
   {
      return command.AbsExec is SubDExecutive or MeshExecutive
         ? Current?.BeginSubD(command, action, change) : Current?.BeginSketch(command, action, change);
   }

   /// <summary>
   /// A parameter change is recorded as a sketch command with the action "Parameter", an Update
   /// stack change and the encoded value.
   /// </summary>
   private static SketchCommandDiagnostics.IOperation BeginSketchParameter(
      AbstractSubObjectCommand command, string name, object value) =>
      Current?.BeginSketch(command, "Parameter", CommandStack.StackChangeType.Update, name, value);

   /// <summary>
   /// The cast throws for any executive that is not a sketch, and the catch turns that into a
   /// failed recording. Temporary sketches and other documents are ignored.
   /// </summary>
   private SketchCommandDiagnostics.IOperation BeginSketch(AbstractSubObjectCommand command, string action,
      CommandStack.StackChangeType change, string parameter = null, object value = null)
   {
      lock (sync)
      {
         if (!IsRecording) return null;
         try
         {
            var executive = (SketchExecutive)command.AbsExec;
         if (executive.Parent is not VPGASketchObject node
               || executive.IsTemporarySketch || !BelongsToRecordedDocument(node)) return null;
         if (InCommand) return null;
            if (ownerThread != Environment.CurrentManagedThreadId || openOperations != 0)
               throw new InvalidOperationException("Concurrent sketch edits cannot be replayed.");
            if (!knownObjects.Contains(node)) throw new NotSupportedException("Sketch creation must be recorded before its commands.");
            // A command seen for the first time gets the next id after the base; for example, with
            // a base of 4 and two commands already mapped, the new id is 7. An undo-like action on
            // an unseen command cannot be replayed, so it fails.
            if (!sketchCommands.TryGetValue(command, out var id))
            {
               if (action is "Undo" or "HistoryUndo" or "RestoreDrag" or "ForgetDrag")
                  throw new NotSupportedException("Cannot replay undo of a sketch command executed before recording started.");
               sketchCommands.Add(command, id = sketchCommandIdBase + sketchCommands.Count + 1);
            }
            var start = new DiagnosticSessionEvent
            {
               Kind = "OperationStarted", Operation = "SketchCommand", OperationId = sequence + 1,
               ObjectPath = node.OccurrencePath.ToString(), TargetName = node.Name,
               SketchCommand = DiagnosticSketchCodec.Capture(command, id, action)
            };
            start.SketchCommand.StackChange = (int)change;
            start.SketchCommand.ParameterName = parameter;
            if (parameter != null) start.SketchCommand.ParameterValue = DiagnosticSketchCodec.Encode(value);
            Write(start);
            if (Error != null) return null;
            openOperations++;
            commandOperation = true;
            // The sketch is passed along so its identities can be captured on completion.
            return new DiagnosticSessionRecorder.SketchMutation(this, start.OperationId, executive.Sketch);
         }
         catch (Exception exception)
         {
            Fail(exception.ToString());
            return null;
         }
      }
   }

   /// <summary>
   /// Accepted primitives return null here, and only Sub-D or mesh parents in the recorded document
   /// are handled. Ids follow the same base-plus-count rule as sketch commands.
   /// </summary>
   private SketchCommandDiagnostics.IOperation BeginSubD(AbstractSubObjectCommand command, string action,
      CommandStack.StackChangeType change)
   {
      lock (sync)
      {
         if (!IsRecording || DiagnosticSubDCodec.IsAcceptedPrimitive(command)) return null;
         try
         {
         if (command.AbsExec?.Parent is not AbsGeometricObject node
               || node is not (VPGASubDObject or VPGAMeshObject)
               || !BelongsToRecordedDocument(node)) return null;
         if (InCommand) return null;
            if (ownerThread != Environment.CurrentManagedThreadId || openOperations != 0)
               throw new InvalidOperationException("Concurrent Sub-D edits cannot be replayed.");
            if (!knownObjects.Contains(node)) throw new NotSupportedException("Record Sub-D creation before editing it.");
            if (!subDCommands.TryGetValue(command, out var id))
            {
               if (action is "Undo" or "HistoryUndo" or "HistoryRedo")
                  throw new NotSupportedException("Cannot replay undo of a Sub-D command executed before recording.");
               subDCommands.Add(command, id = subDCommandIdBase + subDCommands.Count + 1);
            }
            var captured = DiagnosticSubDCodec.Capture(command, id, action);
            captured.Inputs.StackChange = (int)change;
            var start = new DiagnosticSessionEvent
            {
               Kind = "OperationStarted", Operation = "SubDCommand", OperationId = sequence + 1,
               ObjectPath = node.OccurrencePath.ToString(), TargetName = node.Name, SubDCommand = captured
            };
            Write(start);
            if (Error != null) return null;
            openOperations++;
            commandOperation = true;
            return new DiagnosticSessionRecorder.SubDMutation(this, start.OperationId);
         }
         catch (Exception exception)
         {
            Fail(exception.ToString());
            return null;
         }
      }
   }

   /// <summary>
   /// Ends one operation. Complete writes OperationCompleted, and Dispose writes
   /// OperationInterrupted unless Complete already ran, because only the first call gets the
   /// recorder.
   /// </summary>
   public sealed class Mutation : IDisposable
   {
      private DiagnosticSessionRecorder recorder;
      private readonly long operation;
      private readonly GraphNode commandRoot;
      private readonly Func<JsonElement?> captureResult;
      private readonly HashSet<GraphNode> priorNodes;
      private readonly Dictionary<GraphNode, string> priorPaths;
      private readonly VPGASketchObject owningSketch;

      /// <summary>
      /// When a command root is given, every graph node and its current path are snapshotted so
      /// that moved nodes can be reported on completion. owningSketch is set when the root sits
      /// directly under a sketch object.
      /// </summary>
      internal Mutation(DiagnosticSessionRecorder recorder, long operation, GraphNode commandRoot = null,
         Func<JsonElement?> captureResult = null)
      {
         this.recorder = recorder; this.operation = operation; this.commandRoot = commandRoot;
         this.captureResult = captureResult;
         owningSketch = commandRoot?.Parent as VPGASketchObject;
         if (commandRoot != null)
         {
            priorNodes = new(DiagnosticGraphIdentity.Nodes(recorder.document), ReferenceEqualityComparer.Instance);
            priorPaths = priorNodes.ToDictionary(n => n, n => AssemblyObjectPath.FromNode(n).ToString());
         }
      }

      public void Complete(int? commandResult = null) => End("OperationCompleted", commandResult);
      public void Dispose() => End("OperationInterrupted");

      private void End(string kind, int? commandResult = null)
      {
         var owner = Interlocked.Exchange(ref recorder, null);
         if (owner is null) return;
         lock (owner.sync)
         {
            // The count drops before writing, so the operation ends even if Write fails.
            owner.openOperations--;
            try
            {
               JsonElement? extension = kind == "OperationCompleted"
                  ? captureResult?.Invoke() : default;
               // This is null when interrupted or when there is no root, empty when the root was
               // disposed, and otherwise the captured result objects.
               DiagnosticCreatedObject[] results = kind == "OperationCompleted" && commandRoot != null
                  ? commandRoot.IsDisposed ? [] : DiagnosticCreatedObject.Capture(commandRoot) : null;
               if (results != null && !commandRoot.IsDisposed)
               {
                  // Objects and commands created by the command become known, so edits to them are
                  // recorded later.
                  owner.knownObjects.UnionWith(commandRoot.GetChildrenRecursive<AbsGeometricObject>());
                  owner.knownCommands.Add(commandRoot);
                  owner.knownCommands.UnionWith(commandRoot.GetChildrenRecursive<GraphNode>());
               }
               var movedNodes = kind == "OperationCompleted" && priorNodes != null
                  ? DiagnosticGraphIdentity.Capture(owner.document, priorNodes) : null;
               // Reports only nodes that existed before the operation and whose path changed.
               var moves = kind == "OperationCompleted" && priorPaths != null
                  ? DiagnosticGraphIdentity.Nodes(owner.document).Where(n => priorPaths.ContainsKey(n)).Select(n =>
                  new DiagnosticGraphMove(priorPaths[n], AssemblyObjectPath.FromNode(n).ToString(), n.GetType().FullName))
                  .Where(n => n.Before != n.After).ToArray() : null;
               if (movedNodes != null)
               {
                  owner.knownCommands.UnionWith(DiagnosticGraphIdentity.Nodes(owner.document));
                  owner.knownObjects.UnionWith(owner.document.GetChildrenRecursive<AbsGeometricObject>());
               }
               owner.Write(new()
               {
                  Kind = kind, OperationId = operation, Results = results, CreatedNodes = movedNodes, MovedNodes = moves,
                  SketchResults = kind == "OperationCompleted" && owningSketch != null
                     ? DiagnosticSketchCodec.Identities(owningSketch.Sketch) : null,
                  ResultObjectPath = commandRoot == null || commandRoot.IsDisposed ? null : AssemblyObjectPath.FromNode(commandRoot).ToString(),
                  CommandResult = commandResult, ExecutionCount = owner.executionCount, ExtensionResult = extension
               });
            }
            catch (Exception exception) { owner.Fail(exception.ToString()); }
            finally
            {
               // Clears the command state even if writing fails, so InCommand never stays set.
               owner.commandOperation = false; owner.executingRoot = null; owner.executionCount = 0;
            }
         }
      }
   }

   /// <summary>
   /// While it is open, it wraps the sketch question hook to log each key and answer, and it
   /// restores the previous hook at End.
   /// </summary>
   private sealed class SketchMutation : SketchCommandDiagnostics.IOperation
   {
      private DiagnosticSessionRecorder recorder;
      private readonly long operation;
      private readonly IwSketch sketch;
      private readonly Func<string, Func<bool>, bool> previousQuestion;
      private readonly List<DiagnosticQuestion> questions = [];

      internal SketchMutation(DiagnosticSessionRecorder recorder, long operation, IwSketch sketch)
      {
         this.recorder = recorder; this.operation = operation; this.sketch = sketch;
         previousQuestion = SketchCommandDiagnostics.AnswerQuestion;
         SketchCommandDiagnostics.AnswerQuestion = (key, ask) =>
         {
            bool answer = ask();
            questions.Add(new(key, answer));
            return answer;
         };
      }

      public void Complete(GeomOperationTypes result) => End(result);
      public void Dispose() => End(null);

      private void End(GeomOperationTypes? result)
      {
         var owner = Interlocked.Exchange(ref recorder, null);
         if (owner is null) return;
         // The hook is restored before the lock is taken, and on both completion and interruption.
         SketchCommandDiagnostics.AnswerQuestion = previousQuestion;
         lock (owner.sync)
         {
            owner.openOperations--;
            owner.commandOperation = false;
            try
            {
               owner.Write(new()
               {
                  Kind = result.HasValue ? "OperationCompleted" : "OperationInterrupted", OperationId = operation,
                  SketchResult = result == null ? null : (int)result.Value,
                  Questions = questions.ToArray(),
                  SketchResults = result.HasValue ? DiagnosticSketchCodec.Identities(sketch) : null
               });
            }
            catch (Exception exception) { owner.Fail(exception.ToString()); }
         }
      }
   }

   /// <summary>
   /// Snapshots the existing graph nodes so that the nodes the Sub-D command creates can be listed
   /// as outputs.
   /// </summary>
   private sealed class SubDMutation : SketchCommandDiagnostics.IOperation
   {
      private DiagnosticSessionRecorder recorder;
      private readonly long operation;
      private readonly Func<string, Func<bool>, bool> previousQuestion;
      private readonly HashSet<GraphNode> existing;
      private readonly List<DiagnosticQuestion> questions = [];

      internal SubDMutation(DiagnosticSessionRecorder recorder, long operation)
      {
         this.recorder = recorder; this.operation = operation;
         existing = new(recorder.document.GetChildrenRecursive<GraphNode>(), ReferenceEqualityComparer.Instance);
         previousQuestion = SketchCommandDiagnostics.AnswerQuestion;
         SketchCommandDiagnostics.AnswerQuestion = (key, ask) =>
         {
            bool answer = ask();
            questions.Add(new(key, answer));
            return answer;
         };
      }

      public void Complete(GeomOperationTypes result) => End(result);
      public void Dispose() => End(null);

      private void End(GeomOperationTypes? result)
      {
         var owner = Interlocked.Exchange(ref recorder, null);
         if (owner is null) return;
         SketchCommandDiagnostics.AnswerQuestion = previousQuestion;
         lock (owner.sync)
         {
            owner.openOperations--;
            owner.commandOperation = false;
            try
            {
               // New nodes become known objects even when the operation is interrupted, but the
               // outputs are reported only on completion.
               var outputs = owner.document.GetChildrenRecursive<GraphNode>().Where(n => !existing.Contains(n)).ToArray();
               owner.knownObjects.UnionWith(outputs.OfType<AbsGeometricObject>());
               owner.Write(new()
               {
                  Kind = result.HasValue ? "OperationCompleted" : "OperationInterrupted", OperationId = operation,
                  SubDResult = result == null ? null : (int)result.Value, Questions = questions.ToArray(),
                  SubDOutputs = result.HasValue ? outputs
                     .Select(n => new DiagnosticSubDOutput(AssemblyObjectPath.FromNode(n).ToString(), n.GetType().FullName, n.Name)).ToArray() : null
               });
            }
            catch (Exception exception) { owner.Fail(exception.ToString()); }
         }
      }
   }
}
