using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Maps the layer paths in a remote Cycles result's post-process sidecar onto the folder the
/// result was downloaded to. The worker wrote them for its own disk: relative names resolve
/// inside the download folder, absolute ones by their file name.
/// </summary>
internal static class CyclesOutput
{
    internal static void ResolvePaths(JsonNode? node, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        switch (node)
        {
            case JsonObject obj:
                foreach (string key in obj.Select(property => property.Key).ToArray())
                {
                    if (obj[key] is JsonValue value && value.TryGetValue(out string? text))
                    {
                        string? local = Resolve(text, destination);
                        if (local != null)
                            obj[key] = local;
                    }
                    else
                    {
                        ResolvePaths(obj[key], destination);
                    }
                }
                break;
            case JsonArray array:
                for (int index = 0; index < array.Count; index++)
                {
                    if (array[index] is JsonValue value && value.TryGetValue(out string? text))
                    {
                        string? local = Resolve(text, destination);
                        if (local != null)
                            array[index] = local;
                    }
                    else
                    {
                        ResolvePaths(array[index], destination);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// The downloaded copy of a layer path, or null when the text is no path of a downloaded file.
    /// </summary>
    private static string? Resolve(string? text, string destination)
    {
        if (string.IsNullOrWhiteSpace(text) || text.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;
        string normalized = text.Replace('\\', '/');
        string candidate = Path.IsPathRooted(text) || normalized.StartsWith("/", StringComparison.Ordinal) || (normalized.Length > 1 && normalized[1] == ':')
            ? Path.Combine(destination, Path.GetFileName(normalized))
            : Path.Combine(destination, normalized.Replace('/', Path.DirectorySeparatorChar));
        string full = Path.GetFullPath(candidate);
        // A relative name may not leave the download folder.
        if (!full.StartsWith(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            return null;
        return File.Exists(full) ? full : null;
    }
}
