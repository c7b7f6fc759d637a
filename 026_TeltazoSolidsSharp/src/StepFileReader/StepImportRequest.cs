/*
 * Reads, checks and writes a STEP import request kept as JSON: a file name, one-based object
 * numbers optionally narrowed to faces by SurfaceId, and optional model units. Load deserializes
 * and validates the request, then resolves FileName against the request file's own folder. Save
 * validates first and writes through a temporary file that then replaces the target.
 * TryParseObjects turns compact text into sorted, merged selections, and FormatObjects writes
 * selections back in a form it accepts.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>Parameters for a STEP import: the file, the objects to import and the model units.</summary>
public sealed class StepImportRequest
{
    /// <summary>
    /// Property names match case-insensitively on read, null properties such as an unset ModelUnits
    /// or Faces are left out on write, and enums are written as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public string FileName { get; set; }
    public StepImportObjectSelection[] Objects { get; set; } = Array.Empty<StepImportObjectSelection>();
    public IwUnits? ModelUnits { get; set; }

    public static StepImportRequest Load(string path)
    {
        path = System.IO.Path.GetFullPath(path);
        var request = JsonSerializer.Deserialize<StepImportRequest>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("The STEP import request is empty.");
        request.Validate();
        // Validation runs before this, so a missing FileName fails as InvalidDataException; a
        // relative FileName is taken from the request file's folder, not the working directory.
        request.FileName = System.IO.Path.GetFullPath(request.FileName, System.IO.Path.GetDirectoryName(path)!);
        return request;
    }

    public void Save(string path)
    {
        Validate();
        path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move replaces it in the same folder
        // and readers never see a half-written request.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Output uses CRLF line endings, ends with one newline and has no UTF-8 byte order
            // mark.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions).ReplaceLineEndings("\r\n") + "\r\n",
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(tempPath, path, true);
        }
        finally
        {
            // The temporary file still exists here only when writing or moving failed.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(FileName))
            throw new InvalidDataException("The STEP import request needs a FileName.");
        if (Objects is null || Objects.Length == 0 || Objects.Any(part => part is null || part.Number < 1)
            || Objects.Select(part => part.Number).Distinct().Count() != Objects.Length)
            throw new InvalidDataException("The STEP import request needs distinct positive object numbers.");
        // A null Faces means the whole object, so only an empty array or a non-positive SurfaceId
        // is rejected.
        foreach (var part in Objects)
            if (part.Faces is not null && (part.Faces.Length == 0 || part.Faces.Any(face => face is null || face.SurfaceId < 1)))
                throw new InvalidDataException($"Object {part.Number} needs positive SurfaceId values, or omit Faces to import the entire object.");
        // An integer that names no enum member can still deserialize, so it is caught here.
        if (ModelUnits.HasValue && !Enum.IsDefined(ModelUnits.Value))
            throw new InvalidDataException("The STEP import request has invalid ModelUnits.");
    }

    /// <summary>Face selections for each object selected by face SurfaceIDs.</summary>
    public IReadOnlyDictionary<int, StepImportFaceSelection[]> GetFaceSelections()
        => Objects.Where(part => part.Faces is not null).ToDictionary(part => part.Number, part => part.Faces!);

    /// <summary>
    /// Ranges are written out one number at a time. For example, object 4 with faces 191 and 135+
    /// and object 2 whole give "2,4(135+,191)".
    /// </summary>
    public static string FormatObjects(IEnumerable<StepImportObjectSelection> objects)
        => string.Join(",", objects.OrderBy(part => part.Number).Select(part => part.Number.ToString(CultureInfo.InvariantCulture)
            + (part.Faces is null ? "" : "(" + string.Join(",", part.Faces.OrderBy(face => face.SurfaceId)
                .Select(face => face.SurfaceId.ToString(CultureInfo.InvariantCulture) + (face.IncludeAdjacent ? "+" : ""))) + ")")));

    /// <summary>Parses a one-based list such as "1,2,4-7,10(135+,191)".</summary>
    public static bool TryParseObjects(string text, int partCount,
        out StepImportObjectSelection[] objects, out string? error)
    {
        objects = Array.Empty<StepImportObjectSelection>();
        error = null;
        // Blank text succeeds with an empty array.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // Splits on commas outside parentheses only. For example, "1,10(135+,191)" yields "1" and
        // "10(135+,191)". A nested "(" or an unmatched ")" fails at once.
        var pieces = new List<string>();
        var depth = 0;
        var start = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '(') depth++;
            if (text[index] == ')') depth--;
            if (depth < 0 || depth > 1)
            {
                error = "Use one face list per object, for example 25(331+,361,591).";
                return false;
            }
            if (text[index] == ',' && depth == 0)
            {
                pieces.Add(text[start..index]);
                start = index + 1;
            }
        }
        if (depth != 0)
        {
            error = "Close the face list with a parenthesis, for example 25(331+,361,591).";
            return false;
        }
        // A trailing comma leaves an empty last piece, which the pattern below rejects.
        pieces.Add(text[start..]);

        var result = new SortedDictionary<int, StepImportObjectSelection>();
        foreach (var piece in pieces)
        {
            // A piece is one number, then either a "-N" range or a face list, never both.
            var match = Regex.Match(piece, @"^\s*([0-9]+)\s*(?:-\s*([0-9]+)\s*|\(([^()]*)\)\s*)?$");
            if (!match.Success || !ParseNumber(match.Groups[1].Value, out var first) || first > partCount)
            {
                error = $"Enter object numbers from 1 to {partCount}, ranges such as 4-7, or faces such as 25(331+,361,591).";
                return false;
            }

            var last = first;
            // For "4-7", first is 4 and last is 7. A range that decreases or passes partCount
            // fails.
            if (match.Groups[2].Success && (!ParseNumber(match.Groups[2].Value, out last) || last < first || last > partCount))
            {
                error = $"Enter an increasing object range between 1 and {partCount}.";
                return false;
            }

            StepImportFaceSelection[]? faces = null;
            if (match.Groups[3].Success)
            {
                var parsed = new List<StepImportFaceSelection>();
                foreach (var value in match.Groups[3].Value.Split(','))
                {
                    var trimmed = value.Trim();
                    // "135+" becomes SurfaceId 135 with adjacent faces; an empty entry such as
                    // "5,,6" fails ParseNumber.
                    var includeAdjacent = trimmed.EndsWith('+');
                    if (includeAdjacent)
                        trimmed = trimmed[..^1].TrimEnd();
                    if (!ParseNumber(trimmed, out var surfaceId))
                    {
                        error = "Enter positive SurfaceIDs separated by commas; add + for direct edge-adjacent faces.";
                        return false;
                    }
                    parsed.Add(new(surfaceId, includeAdjacent));
                }
                faces = MergeFaces(parsed);
            }

            for (var number = first; number <= last; number++)
            {
                var combinedFaces = faces;
                // A repeated object merges with its earlier entry. A whole-object choice wins, so
                // "3(5),3" selects all of 3, while "3(5),3(5+,6)" gives 5+ and 6.
                if (result.TryGetValue(number, out var existing))
                    combinedFaces = existing.Faces is null || faces is null
                        ? null
                        : MergeFaces(existing.Faces.Concat(faces));
                result[number] = new StepImportObjectSelection(number, combinedFaces);
            }
        }

        // The sorted dictionary returns objects in ascending number order.
        objects = result.Values.ToArray();
        return true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, and overflow or zero also fails.
    /// </summary>
    private static bool ParseNumber(string text, out int number)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;

    /// <summary>
    /// Duplicate SurfaceIds collapse into one entry that includes adjacent faces if any copy did,
    /// sorted by SurfaceId.
    /// </summary>
    private static StepImportFaceSelection[] MergeFaces(IEnumerable<StepImportFaceSelection> faces)
        => faces.GroupBy(face => face.SurfaceId).OrderBy(group => group.Key)
            .Select(group => new StepImportFaceSelection(group.Key, group.Any(face => face.IncludeAdjacent))).ToArray();
}
