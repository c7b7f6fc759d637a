/*
 * Imports files into the open model through a journal hook installed when the assembly loads, and
 * tracks import jobs that are in progress. The hook sends a command made only of STEP files to a
 * single replay. Otherwise it handles each file on its own: ASCII curve and surface files become a
 * wire edge or an untrimmed face in a new Brep, and other files go through a one-file transfer
 * job. A separate tracker records active import activities in a thread-safe map, and a disposable
 * scope removes each one when it ends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Production UI detours for diagnostic import.
///
/// Normal imports are forwarded to the existing Power Surfacing transaction and
/// object-builder path. ASCII geometry diagnostics are built directly into a
/// Brep. Imports made only of STEP files are replayed by the STEP import tracker.
/// </summary>
public static class DiagnosticImportCommands
{
    /// <summary>
    /// Path.GetExtension returns only the last extension, and the match ignores case, so "part.IWC"
    /// qualifies.
    /// </summary>
    public static bool IsAsciiGeometry(string file)
    {
        ReadOnlySpan<string> extensions = [".iwc", ".iws", ".IwCurveASCII", ".IwSurfaceASCII"];
        return extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);
    }

    public static void ImportAsciiGeometry(string file)
    {
        var source = new IwBrep();
        // Only the two curve extensions take this branch; any other file is read as a B-spline
        // surface.
        if (Path.GetExtension(file).Equals(".iwc", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(file).Equals(".IwCurveASCII", StringComparison.OrdinalIgnoreCase))
        {
            IwBrepData.ReadCurveFromASCIIFile(file, out IwCurve curve);
            if (curve == null)
                throw new InvalidDataException($"Cannot read the imported curve: {file}");

            var bounds = new IwExtent3d();
            curve.CalculateBoundingBox(ref bounds);
            // The tolerance is one millionth of the bounding-box diagonal, so a 100-unit diagonal
            // gives 1e-4. It is set before the edge is created.
            source.SetTolerance(bounds.DiagonalVector.Length() * 1e-6, false);
            source.CreateWireEdgeFromCurve(curve, curve.NaturalInterval, out IwEdge _);
        }
        else
        {
            IwBSplineSurface.ReadFromFile(file, out IwBSplineSurface surface, 0);
            if (surface == null)
                throw new InvalidDataException($"Cannot read the imported surface: {file}");

            source.SetTolerance(surface.CalculateBoundingBox().DiagonalVector.Length() * 1e-6, false);
            // The face spans the surface's whole natural UV domain, with no trimming.
            source.CreateFaceFromSurface(surface, surface.NaturalUVDomain, out IwFace _);
        }

        Global.OpenContext.AddBrep(source, new DisplayParameters(), null);
    }

    /// <summary>
    /// ModuleInitializer runs this once when the assembly loads, so the journal hooks exist without
    /// an explicit call.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        DiagnosticImportJournal.Initialize();
        DiagnosticSketchReferenceCommands.Initialize();
        DiagnosticImportJournal.Translate = (command, options) =>
        {
            // All is true for an empty file list, so a command with no files also goes to the STEP
            // replay.
            if (command.FileNames.All(file =>
                Path.GetExtension(file).Equals(".step", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(file).Equals(".stp", StringComparison.OrdinalIgnoreCase)))
            {
                ImportCadTracker.ReplayStepImport(command, options);
                return;
            }

            foreach (string file in command.FileNames)
            {
                // In mixed imports, each ASCII file is built directly and is not part of a
                // transfer job.
                if (IsAsciiGeometry(file))
                {
                    ImportAsciiGeometry(file);
                    continue;
                }

                // Each remaining file gets its own one-element array, which is disposed at the end
                // of the iteration.
                using var files = new IwTArray<string>();
                files.Add(file);

                var importInfo = new FileTransInfo(files, withProgress: false)
                {
                    m_importCmd = command,
                    units = (int)Global.OpenContext.ModelUnits,
                    m_brepsNeedCleanup = command.BrepsNeedCleanup
                };

                UISubdApplicationCommands.OnImportExecuteDoWork(importInfo);
            }
        };
        // Returns null when the main window is not an ApplicationWindow or the dialog is
        // cancelled, and otherwise returns the chosen path.
        DiagnosticImportJournal.LocateMissingFile = original =>
        {
            if (GlobalCore.UICallback.GetMainWindow() is not ApplicationWindow owner)
                return null;

            var dialog = new OpenFileDialog
            {
                Title = $"Locate imported source: {Path.GetFileName(original)}",
                FileName = Path.GetFileName(original),
                Multiselect = false,
                Filter = "Original import file|*.*"
            };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        };
    }
}

/// <summary>
/// Tracks the import job activities that are currently in progress. Entries are
/// ordered by their start time and then by their monotonic activity identifier.
/// </summary>
internal sealed class ImportJobActivity
{
    /// <summary>
    /// Keyed by activity id. An entry stays here until its scope is disposed.
    /// </summary>
    private readonly ConcurrentDictionary<long, Entry> active = new();
    private long nextId;

    internal sealed record Entry(
        long Id,
        ImportJobPhase Phase,
        string FileName,
        string ObjectName,
        int ObjectNumber,
        long StepEntityId,
        long StartedAt)
    {
        internal TimeSpan Elapsed => Stopwatch.GetElapsedTime(this.StartedAt);
    }

    private sealed class ActivityScope : IDisposable
    {
        private long id;
        private ImportJobActivity? owner;

        public ActivityScope(ImportJobActivity owner, long id)
        {
            this.id = id;
            this.owner = owner;
        }

        public void Dispose()
        {
            // The exchange lets only the first Dispose call, even a concurrent one, see the owner
            // and remove the entry. Later calls do nothing.
            if (Interlocked.Exchange(ref this.owner, null) is { } owner)
                _ = owner.active.TryRemove(this.id, out _);
        }
    }

    internal IDisposable Begin(
        ImportJobPhase phase,
        string fileName,
        string objectName,
        int objectNumber,
        long stepEntityId)
    {
        // Ids start at 1 and stay unique per instance across threads.
        long id = Interlocked.Increment(ref this.nextId);
        this.active[id] = new(
            id,
            phase,
            fileName,
            objectName,
            objectNumber,
            stepEntityId,
            Stopwatch.GetTimestamp());
        // Callers must dispose the returned scope, for example with using, or the entry stays in
        // every snapshot.
        return new ActivityScope(this, id);
    }

    internal Entry[] Snapshot()
    {
        // Entries with equal start timestamps are ordered by id, which is their order of creation.
        return this.active.Values
            .OrderBy(entry => entry.StartedAt)
            .ThenBy(entry => entry.Id)
            .ToArray();
    }
}
