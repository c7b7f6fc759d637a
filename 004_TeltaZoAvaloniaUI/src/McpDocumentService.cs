/*
 * Turns tool-call JSON arguments into actions on the open document: closing it, or preparing a
 * STEP import. Close acts at once and returns an anonymous result object. PrepareImport validates
 * everything up front and returns a delegate that a job runner calls later with an McpJob, which
 * supplies progress, cancellation and a Finish callback. Both read Global.OpenContext, and the
 * import delegate checks again that the same context and the same unchanged file are still in
 * place before doing any work.
 */
using Avalonia.Threading;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using System.IO;

namespace Teltazo.AvaloniaUI;

internal static class McpDocumentService
{
    /// <summary>
    /// A modified document is closed only when discardChanges is true. An absent flag leaves d as a
    /// default element of kind Undefined, so it counts as false.
    /// </summary>
    internal static object Close(JsonElement args)
    {
        var ctx = Global.OpenContext ?? throw new InvalidOperationException("No document is open.");
        if (args.TryGetProperty("discardChanges", out var d) && d.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException("discardChanges must be a boolean.");
        var discard = d.ValueKind == JsonValueKind.True;
        if (ctx.IsContextModified && !discard) throw new InvalidOperationException("The model has unsaved changes. Save it first, or explicitly set discardChanges=true to discard them.");
        // The id is read before closing because the context is gone afterwards. activeDocumentId
        // is whichever document is open after the close, or null if there is none.
        var closed = ctx.UniqueGUID;
        var hadChanges = ctx.IsContextModified && discard;
        UISubdApplicationCommands.CloseCurrentDocument();
        return new { closedDocumentId = closed, activeDocumentId = Global.OpenContext?.UniqueGUID, discardedChanges = hadChanges };
    }

    internal static Func<McpJob, Task> PrepareImport(JsonElement args)
    {
        // Require accepts only a non-blank JSON string. Optional returns the fallback only when
        // the property is absent and a fallback exists. With no fallback, an absent property has
        // kind Undefined and throws, so keepAssemblyHierarchy is in effect required.
        string Require(string name) => args.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()) ? e.GetString()! : throw new ArgumentException($"Ask the user and supply {name}.");
        bool Optional(string name, bool? fallback = null) => !args.TryGetProperty(name, out var e) && fallback.HasValue ? fallback.Value : e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : throw new ArgumentException($"Ask the user and supply {name} as a boolean.");
        string path = Require("filePath");
        if (!Path.IsPathFullyQualified(path) || !new[] { ".step", ".stp" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("filePath must be an absolute .step or .stp path.");
        var info = new FileInfo(path);
        // Both bounds are inclusive: anything from 1 byte up to 1024*1024*1024 = 1073741824 bytes
        // passes, and one byte more is rejected.
        if (!info.Exists || info.Length == 0 || info.Length > 1024L * 1024 * 1024) throw new ArgumentException("The STEP file is missing, empty, or larger than 1 GiB.");
        var unitName = Require("modelUnits");
        var axisName = Require("upAxis");
        if (!new[] { "Document", "Millimeters", "Centimeters", "Meters", "Inches", "Feet" }.Contains(unitName)) throw new ArgumentException("modelUnits must be Document, Millimeters, Centimeters, Meters, Inches or Feet.");
        if (!new[] { "X", "Y", "Z" }.Contains(axisName)) throw new ArgumentException("upAxis must be X, Y or Z.");
        var ctx = Global.OpenContext ?? throw new InvalidOperationException("No document is open.");
        // "Document" keeps the context's current units; each other allowed name is parsed as the
        // IwUnits member of the same name.
        var units = unitName == "Document" ? ctx.ModelUnits : Enum.Parse<IwUnits>(unitName);
        var axis = Enum.Parse<WorldUpAxis>(axisName);
        var hierarchy = Optional("keepAssemblyHierarchy");
        var floor = Optional("dropToGround", true);
        // Full path, size and UTC write time are captured now so the job can detect a file that
        // was replaced between submission and execution.
        string fullPath = info.FullName; long length = info.Length; DateTime modified = info.LastWriteTimeUtc;
        return async job =>
        {
            var check = new FileInfo(fullPath);
            if (!check.Exists || check.Length != length || check.LastWriteTimeUtc != modified) throw new IOException("The STEP source changed after submission. Submit a new import.");
            job.Cancellation.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(ctx, Global.OpenContext) || ctx.IsDisposed) throw new InvalidOperationException("The active document changed before import started.");
            // GUIDs of existing nodes are recorded so that, after translation, the new nodes can
            // be found by set difference.
            var before = ctx.GetChildrenRecursive<GraphNode>().Select(n => n.UniqueGUID).ToHashSet();
            using var command = new ImportObjectsCmd(null, fullPath, false, false, false, floor, false) { ImportUpDirection = axis };
            using var recording = Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticImportJournal.Begin(command);
            var tracker = new ImportCadTracker();
            var transInfo = new Teltazo.SolidsSharp.BrepOperations.FileTransInfo(command.FileNames, false) { m_importCmd = command, units = (int)units };
            // The up direction is set before the try block, so it stays changed even if
            // translation fails or is cancelled.
            ctx.UpDirection = axis;
            try
            {
                var result = await tracker.TranslateForAutomationAsync(transInfo,
                    new StepImportOptions(units, hierarchy, false), job.Progress, job.Cancellation.Token);
                var added = ctx.GetChildrenRecursive<GraphNode>().Where(n => !before.Contains(n.UniqueGUID)).ToArray();
                var created = added.OfType<AbsGeometricObject>().ToArray();
                // Only the first 250 geometric objects are listed, and objectsTruncated flags that
                // there are more. partialGeometry is true when translation did not succeed but
                // still left new objects in the document.
                var snapshot = new { sourcePath = fullPath, documentId = ctx.UniqueGUID, units = ctx.ModelUnits.ToString(), upDirection = axis.ToString(), keepAssemblyHierarchy = hierarchy, dropToGround = floor, warnings = result.Item4, addedNodes = added.Length, topLevelGeometry = created.Length, objects = created.Take(250).Select(n => new { id = n.UniqueGUID, name = n.Name, type = n.GetType().Name }).ToArray(), objectsTruncated = created.Length > 250, partialGeometry = !result.Succeeded && created.Length > 0 };
                // Cancellation is checked before failure, so a cancelled run reports "cancelled"
                // rather than "failed". The import journal is completed only on success.
                if (result.Canceled) { job.Finish("cancelled", "STEP import cancelled; inspect partialGeometry before retrying.", snapshot); return; }
                if (!result.Succeeded) { job.Finish("failed", result.Error ?? "STEP import produced no usable geometry.", snapshot); return; }
                recording?.Complete();
                GlobalCore.UICallback.AddRecentImportedDocument(fullPath);
                Global.ActiveViewport?.SetPredefinedView(PredefinedViews.Iso);
                Global.ActiveViewport?.Zoom(false, false);
                job.Finish("completed", "STEP import complete", snapshot);
            }
            finally
            {
                // This block runs on success, failure, cancellation and exceptions alike, so the
                // document is marked modified and the views are refreshed even when only partial
                // geometry was added.
                command.RemoveAllOutputs();
                ctx.IsContextModified = true;
                GlobalCore.UICallback.RefreshObjectViewer();
                Global.RepaintAllViews();
            }
        };
    }
}
