using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;
using Path = System.IO.Path;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Remembers the objects (and face selections) last imported from each STEP file, as a
/// <see cref="StepImportRequest"/> per file, and writes the latest choice to
/// <see cref="LastRequestPath"/>, a request a headless import can run again.
/// </summary>
internal sealed class StepPartialImportSelectionStore
{
    /// <summary>
    /// Found is false when nothing was saved for the file (Error tells why when the saved file
    /// could not be read). MissingCount counts saved objects that no longer match a part.
    /// </summary>
    internal sealed record RestoredSelection(
        bool Found,
        IReadOnlySet<int> Ordinals,
        IReadOnlyDictionary<int, StepImportFaceSelection[]> Faces,
        int MissingCount,
        string? Error);

    private readonly string root;

    /// <param name="root">Folder of the saved selections; null uses the user's application data folder.</param>
    internal StepPartialImportSelectionStore(string? root)
    {
        this.root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lordeDex", "1.0.0.0", "StepImportSelections");
    }

    internal string LastRequestPath => Path.Combine(root, "LastStepImportRequest.json");

    internal bool TrySave(string fileName, IReadOnlyList<StepImportPart> parts, out string error,
        IReadOnlyDictionary<int, StepImportFaceSelection[]>? faces = null, IwUnits? modelUnits = null)
    {
        try
        {
            var request = new StepImportRequest
            {
                FileName = Path.GetFullPath(fileName),
                Objects = parts.Select(part => new StepImportObjectSelection(part.Ordinal, faces?.GetValueOrDefault(part.Ordinal),
                    part.EntityId, part.ProductName, part.BodyName)).ToArray(),
                ModelUnits = modelUnits
            };
            request.Save(SelectionPath(fileName));
            request.Save(LastRequestPath);
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// A saved object is restored when a part has its number and, where saved, the same STEP
    /// entity and names; otherwise a part with the same entity and names under another number is
    /// taken.
    /// </summary>
    internal RestoredSelection Load(string fileName, IReadOnlyList<StepImportPart> parts)
    {
        var ordinals = new HashSet<int>();
        var faces = new Dictionary<int, StepImportFaceSelection[]>();
        string path = SelectionPath(fileName);
        if (!File.Exists(path))
            return new RestoredSelection(false, ordinals, faces, 0, null);
        StepImportRequest request;
        try
        {
            request = StepImportRequest.Load(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            return new RestoredSelection(false, ordinals, faces, 0, "The saved selection could not be read: " + exception.Message);
        }
        int missing = 0;
        foreach (StepImportObjectSelection saved in request.Objects)
        {
            StepImportPart? part = parts.FirstOrDefault(p => p.Ordinal == saved.Number && Matches(p, saved))
                ?? (saved.EntityId != 0 ? parts.FirstOrDefault(p => Matches(p, saved)) : null);
            if (part is null || !ordinals.Add(part.Ordinal))
            {
                missing++;
                continue;
            }
            if (saved.Faces is not null)
                faces[part.Ordinal] = saved.Faces;
        }
        return new RestoredSelection(true, ordinals, faces, missing, null);
    }

    private static bool Matches(StepImportPart part, StepImportObjectSelection saved)
    {
        return (saved.EntityId == 0 || part.EntityId == saved.EntityId)
            && (saved.ProductName is null || saved.ProductName == part.ProductName)
            && (saved.BodyName is null || saved.BodyName == part.BodyName);
    }

    private string SelectionPath(string fileName)
    {
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(fileName).ToUpperInvariant()));
        return Path.Combine(root, Convert.ToHexString(key, 0, 16) + ".json");
    }
}
