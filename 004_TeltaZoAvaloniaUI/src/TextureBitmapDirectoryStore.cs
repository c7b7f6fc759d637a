using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Persists the top-level folders the texture and bitmap browser lists, one per line.
/// </summary>
internal static class TextureBitmapDirectoryStore
{
    private const string FileName = "TextureBitmapDirectories.txt";
    private static readonly object sync = new();
    private static List<string>? directories;

    /// <summary>The configured folders in the order they were added.</summary>
    public static IReadOnlyList<string> Directories
    {
        get
        {
            lock (sync)
                return EnsureLoaded().ToArray();
        }
    }

    /// <summary>
    /// Adds a folder; false when the path is blank or the folder is already listed (compared
    /// without case).
    /// </summary>
    public static bool Add(string? directory)
    {
        string? normalized = Normalize(directory);
        if (normalized == null)
            return false;
        lock (sync)
        {
            List<string> list = EnsureLoaded();
            if (list.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                return false;
            list.Add(normalized);
            Save(list);
            return true;
        }
    }

    /// <summary>Removes a listed folder; false when it was not listed.</summary>
    public static bool Remove(string? directory)
    {
        string? normalized = Normalize(directory);
        if (normalized == null)
            return false;
        lock (sync)
        {
            List<string> list = EnsureLoaded();
            int removed = list.RemoveAll(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase));
            if (removed == 0)
                return false;
            Save(list);
            return true;
        }
    }

    /// <summary>The listed folders that exist on this machine now.</summary>
    public static IEnumerable<string> GetBrowsableDirectories() => Directories.Where(Directory.Exists);

    private static List<string> EnsureLoaded()
    {
        if (directories != null)
            return directories;
        directories = [];
        try
        {
            string path = GetPersistencePath();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string? normalized = Normalize(line);
                    if (normalized != null && !directories.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                        directories.Add(normalized);
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return directories;
    }

    /// <summary>
    /// Write failures are swallowed; the list then lasts for this session only.
    /// </summary>
    private static void Save(List<string> list)
    {
        try
        {
            string path = GetPersistencePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, list, new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string GetPersistencePath() => Path.Combine(GlobalCore.GetLocalUserAppDataPath(), FileName);

    private static string? Normalize(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return null;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory.Trim()));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
