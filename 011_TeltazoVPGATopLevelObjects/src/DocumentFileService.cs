/*
 * Maps a user-chosen path to the on-disk document layout, then saves and loads documents through
 * IwDatabaseIO. Callers describe each operation with a request object that carries the path,
 * options, and an operation context. The context supplies a cancellation token and a progress sink
 * that report fixed stages and completion fractions. Save swaps the live edit object into the
 * persisted slot for the length of the write. Load reads the header, then the model context, and
 * disposes that context if any later check fails.
 */
using System;
using System.Threading;
using System.IO;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Inputs for writing a document file.</summary>
public sealed class DocumentSaveOptions
{
    public string ProductName { get; init; }
    /// <summary>
    /// The default is taken when the options object is constructed, not when the save runs.
    /// </summary>
    public DateTime SavedAt { get; init; } = DateTime.Now;
    public StreamWriter DebugOutput { get; init; }
}

/// <summary>Observable progress for long-running document I/O.</summary>
public enum DocumentOperationKind { Load, Save }

/// <summary>Stable document I/O checkpoints.</summary>
public enum DocumentOperationStage
{
    Preparing,
    RecoveringSave,
    ReadingHeader,
    ReadingDocument,
    Validating,
    WritingHeader,
    WritingDocument,
    Flushing,
    Committing,
    Completed,
    Failed,
    Cancelled
}

public sealed class DocumentOperationProgress
{
    public DocumentOperationProgress(DocumentOperationKind operation, DocumentOperationStage stage, string path, double completion)
    {
        Operation = operation;
        Stage = stage;
        Path = path;
        Completion = completion;
    }

    public DocumentOperationKind Operation { get; }
    public DocumentOperationStage Stage { get; }
    public string Path { get; }
    public double Completion { get; }
}

public sealed class DocumentOperationContext
{
    /// <summary>
    /// Has a default token and no progress sink, so Report does nothing and cancellation checks
    /// never throw.
    /// </summary>
    public static DocumentOperationContext None { get; } = new();

    public DocumentOperationContext(CancellationToken cancellationToken = default, IProgress<DocumentOperationProgress> progress = null)
    {
        CancellationToken = cancellationToken;
        Progress = progress;
    }

    public CancellationToken CancellationToken { get; }
    public IProgress<DocumentOperationProgress> Progress { get; }

    public void ThrowIfCancellationRequested() => CancellationToken.ThrowIfCancellationRequested();
    public void Report(DocumentOperationKind operation, DocumentOperationStage stage, string path, double completion)
        => Progress?.Report(new DocumentOperationProgress(operation, stage, path, completion));
}

/// <summary>Explicit capture for save; the caller persists this value, never the mutable Document.</summary>
public sealed class DocumentSaveRequest
{
    public string Path { get; init; }
    public PlatformContext Document { get; init; }
    public DocumentOperationContext Operation { get; init; } = DocumentOperationContext.None;
    public DocumentSaveOptions Options { get; init; }
}

public sealed class DocumentLoadOptions
{
    public StreamWriter DebugOutput { get; init; }
}

public sealed class DocumentLoadRequest
{
    public string Path { get; init; }
    public DocumentLoadOptions Options { get; init; } = new();
    public DocumentOperationContext Operation { get; init; } = DocumentOperationContext.None;
}

/// <summary>Result of a successful document load.</summary>
public sealed class DocumentLoadResult
{
    public PlatformContext Context { get; }
    public DocumentFileHeader Header { get; }

    internal DocumentLoadResult(PlatformContext context, DocumentFileHeader header)
    {
        Context = context;
        Header = header;
    }
}

/// <summary>
/// Owns document file naming, schema validation and all upper-half document persistence.
/// No public API returns or accepts the lower-half IwIOType or IwDatabaseIO.
/// </summary>
public sealed class DocumentFileService
{
    /// <summary>Files marked with the current top-level SolidsSharp schema are opened natively.</summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// Examples: "model" becomes "model.PwrSrf". "dir/A.PwrSrf_Proj" creates dir/A_PwrSrf_Proj and
    /// becomes dir/A_PwrSrf_Proj/A.PwrSrf_Doc. The next block then creates the folder A_PwrSrf_Doc
    /// inside it and returns .../A_PwrSrf_Doc/A.PwrSrf_Root. Any other extension, such as ".txt",
    /// fails validation.
    /// </summary>
    public string PrepareSavePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A document path is required.", nameof(path));
        if (string.IsNullOrEmpty(Path.GetExtension(path))) path += ".PwrSrf";

        if (path.EndsWith(".PwrSrf_Proj", StringComparison.OrdinalIgnoreCase))
        {
            string projectName = Path.GetFileNameWithoutExtension(path);
            string projectDir = Path.Combine(Path.GetDirectoryName(path), projectName + "_PwrSrf_Proj");
            Directory.CreateDirectory(projectDir);
            path = Path.Combine(projectDir, projectName + ".PwrSrf_Doc");
        }

        // This runs after the project step, so a project path always ends up as a root file two
        // folders deep.
        if (path.EndsWith(".PwrSrf_Doc", StringComparison.OrdinalIgnoreCase))
        {
            string docName = Path.GetFileNameWithoutExtension(path);
            string docDir = Path.Combine(Path.GetDirectoryName(path), docName + "_PwrSrf_Doc");
            Directory.CreateDirectory(docDir);
            path = Path.Combine(docDir, docName + ".PwrSrf_Root");
        }

        ValidateDocumentPath(path);
        return path;
    }

    public void PrepareLoad(string path)
    {
        ValidateDocumentPath(path);
        // Recovery runs before the existence check, so a document whose last save was interrupted
        // can still be found.
        DocumentFileSave.RecoverInterruptedSave(path);
        if (!File.Exists(path)) throw new FileNotFoundException("The selected Power Surfacing document does not exist.", path);
    }

    /// <summary>
    /// Saves through the document file writer.
    /// </summary>
    public void Save(string path, PlatformContext context, DocumentSaveOptions options)
        => Save(new DocumentSaveRequest { Path = path, Document = context, Options = options });

    public void Save(DocumentSaveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string path = request.Path;
        PlatformContext context = request.Document;
        DocumentSaveOptions options = request.Options;
        // A request built without an operation context gets the no-op context instead of null.
        var operation = request.Operation ?? DocumentOperationContext.None;
        operation.ThrowIfCancellationRequested();
        operation.Report(DocumentOperationKind.Save, DocumentOperationStage.Preparing, path, 0);
        ValidateDocumentPath(path);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);
        Diagnostics.DiagnosticSessionRecorder.UpdateModelScript(context);

        var graphicContainer = context.GraphicObjContainer
            ?? throw new InvalidOperationException("The document has no graphic object container.");
        // The current persisted edit object is captured so the finally block can restore it even
        // if the write fails or is cancelled.
        var persistedEdit = graphicContainer.PersistentEditObject;
        try
        {
            // While saving, the in-progress edit object is written as the persisted one, when one
            // exists.
            if (graphicContainer.EditObject is not null) graphicContainer.PersistentEditObject = graphicContainer.EditObject;
            // The file writer supplies the stream; the callback checks for cancellation again
            // before writing any bytes.
            DocumentFileSave.Write(path, stream =>
            {
                operation.ThrowIfCancellationRequested();
                WriteDocument(stream, context, options, operation, path);
            });
            // Completed is reported only after the whole file write returns without throwing.
            operation.Report(DocumentOperationKind.Save, DocumentOperationStage.Completed, path, 1);
        }
        finally { graphicContainer.PersistentEditObject = persistedEdit; }
    }

    /// <summary>
    /// Writes the document payload directly into the given stream, without the file container.
    /// The live PersistentEditObject is restored afterwards.
    /// </summary>
    internal void SaveSnapshot(Stream stream, PlatformContext context, DocumentSaveOptions options)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);
        var graphicContainer = context.GraphicObjContainer
            ?? throw new InvalidOperationException("The document has no graphic object container.");
        var persistedEdit = graphicContainer.PersistentEditObject;
        try
        {
            if (graphicContainer.EditObject is not null) graphicContainer.PersistentEditObject = graphicContainer.EditObject;
            // No path or progress is reported here, and cancellation cannot interrupt this write.
            WriteDocument(stream, context, options, DocumentOperationContext.None, null);
        }
        finally { graphicContainer.PersistentEditObject = persistedEdit; }
    }

    private static void WriteDocument(Stream stream, PlatformContext context, DocumentSaveOptions options,
        DocumentOperationContext operation, string path)
    {
        // The header and the model context share one database writer, which is disposed when the
        // method returns.
        using var database = new IwDatabaseIO(IwIOType.WriteToDatabase, stream) { DebugStreamOut = options.DebugOutput };
        operation.Report(DocumentOperationKind.Save, DocumentOperationStage.WritingHeader, path, 0.10);
        // SavedAt is stored as culture-formatted text. The schema writes its own generation
        // constant, so the generation passed here is not used.
        var header = new DocumentFileHeader(DocumentSchema.FormatVersion, options.ProductName, options.SavedAt.ToString(), default);
        DocumentSchema.WriteHeader(database, header);

        operation.ThrowIfCancellationRequested();
        operation.Report(DocumentOperationKind.Save, DocumentOperationStage.WritingDocument, path, 0.25);
        context.WriteContextToDB(database);
        operation.ThrowIfCancellationRequested();
    }

    public DocumentLoadResult Load(string path, StreamWriter debugOutput = null)
        => Load(new DocumentLoadRequest { Path = path, Options = new DocumentLoadOptions { DebugOutput = debugOutput } });

    public DocumentLoadResult Load(DocumentLoadRequest request)
    {
        // Every load attempt logs begin and then exactly one of succeeded, cancelled, or failed;
        // exceptions are logged and rethrown unchanged.
        DocumentFileDiagnostics.Write("load-begin", request?.Path, "format=PowerSurfacing-document");
        try
        {
            var result = LoadCore(request);
            // request.Path is safe to read here, since LoadCore has already rejected a null
            // request.
            DocumentFileDiagnostics.Write("load-succeeded", request.Path, $"version={result.Header.Version}");
            return result;
        }
        catch (OperationCanceledException ex)
        {
            DocumentFileDiagnostics.Write("load-cancelled", request?.Path, error: ex);
            throw;
        }
        catch (Exception ex)
        {
            DocumentFileDiagnostics.Write("load-failed", request?.Path, error: ex);
            throw;
        }
    }

    private DocumentLoadResult LoadCore(DocumentLoadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string path = request.Path;
        var options = request.Options ?? new DocumentLoadOptions();
        var operation = request.Operation ?? DocumentOperationContext.None;
        operation.ThrowIfCancellationRequested();
        operation.Report(DocumentOperationKind.Load, DocumentOperationStage.Preparing, path, 0);
        PrepareLoad(path); // validates the extension, recovers an interrupted save and checks existence.
        operation.ThrowIfCancellationRequested();

        // The stream is read straight from the file, so the length check after deserialization
        // compares against the exact file size.
        using var stream = File.OpenRead(path);
        DocumentFileDiagnostics.Write("read-header", path, $"bytes={stream.Length}");
        using var database = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream) { DebugStreamOut = options.DebugOutput };
        operation.Report(DocumentOperationKind.Load, DocumentOperationStage.ReadingHeader, path, 0.10);
        DocumentFileHeader header = DocumentSchema.ReadHeader(database);
        if (header is null) throw new InvalidDataException("The document header is missing or invalid.");
        // The header reader already rejects a foreign magic value, format version, or generation;
        // this check also rejects any version other than SupportedVersion.
        if (header.Version != SupportedVersion) throw new InvalidDataException($"Unsupported Power Surfacing document version: {header.Version}.");

        DocumentFileDiagnostics.Write("deserialize", path, $"version={header.Version}");
        operation.ThrowIfCancellationRequested();
        operation.Report(DocumentOperationKind.Load, DocumentOperationStage.ReadingDocument, path, 0.25);
        PlatformContext context = PlatformContext.ReadContextFromDB(database);
        // The context is null-checked before the try block, since there is nothing to dispose yet.
        if (context is null) throw new InvalidDataException("The document contains no model context.");

        try
        {
            // Any bytes left after the context make the load fail, and the catch below then
            // disposes the context.
            if (stream.Position != stream.Length) throw new InvalidDataException("Trailing data after the schema document.");
            operation.ThrowIfCancellationRequested();
            operation.Report(DocumentOperationKind.Load, DocumentOperationStage.Validating, path, 0.80);
            // Guid maps are rebuilt before the hierarchy is validated against them.
            context.RefreshAllGuidMaps();
            context.ValidateGuidsInHierarchy();
            operation.ThrowIfCancellationRequested();
            operation.Report(DocumentOperationKind.Load, DocumentOperationStage.Completed, path, 1);
            return new DocumentLoadResult(context, header);
        }
        catch
        {
            // Disposing the context on any failure, including cancellation, means a partly loaded
            // document is never returned to the caller.
            context.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only .PwrSrf and .PwrSrf_Root paths are accepted, in any letter case; PrepareSavePath turns
    /// the project and document extensions into a root path before calling this.
    /// </summary>
    private static void ValidateDocumentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A document path is required.", nameof(path));
        if (!path.EndsWith(".PwrSrf", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith(".PwrSrf_Root", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Expected a .PwrSrf or .PwrSrf_Root document path.", nameof(path));
    }
}
