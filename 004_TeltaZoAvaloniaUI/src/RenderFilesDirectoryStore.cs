/*
 * Remembers one directory for rendered screenshot files in a small text file under the local user
 * app-data folder. The path is read lazily on first access and cached in static fields.
 * SetDirectory and Clear update the cache and rewrite the file. I/O and permission errors on read
 * or write are swallowed, so the in-memory value stays in use when the file cannot be accessed.
 * Test hooks can redirect the file location and reset the cache.
 */
using System;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>Persists the directory used for final rendered screenshot files.</summary>
internal static class RenderFilesDirectoryStore
{
    /// <summary>
    /// The testing hooks replace this provider, and every read and write goes through
    /// GetPersistencePath.
    /// </summary>
    private static Func<string> persistencePathProvider = GetDefaultPersistencePath;
    private const string FileName = "RenderFilesDirectory.txt";
    private static bool loaded;
    private static string? directoryPath;

    /// <summary>The configured render images directory, or null when no valid directory has been selected yet.</summary>
    public static string? DirectoryPath
    {
        get
        {
            EnsureLoaded();
            return directoryPath;
        }
    }

    /// <summary>Persists a new render images directory after validating that it exists.</summary>
    public static bool SetDirectory(string? directory)
    {
        string? normalized = Normalize(directory);
        // Relative input is resolved to a full path first, and the result must already exist on
        // disk.
        if (normalized is null || !Directory.Exists(normalized))
            return false;

        directoryPath = normalized;
        // Marking the cache as loaded keeps a later first read from replacing the new value with
        // the old file contents.
        loaded = true;
        Save();
        return true;
    }

    /// <summary>Clears the configured directory so future screenshots ask the user again.</summary>
    public static void Clear()
    {
        directoryPath = null;
        loaded = true;
        Save();
    }

    private static void EnsureLoaded()
    {
        if (loaded)
            return;

        // This is set before reading, so a missing or unreadable file is not retried on each
        // access and the value stays null.
        loaded = true;
        try
        {
            string path = GetPersistencePath();
            if (!File.Exists(path))
                return;
            // The stored text is normalized, which trims the trailing CRLF written by Save, but it
            // is not checked for existence here.
            directoryPath = Normalize(File.ReadAllText(path));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Save()
    {
        try
        {
            string path = GetPersistencePath();
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // Writes the path followed by CRLF in UTF-8 without a byte order mark, or an empty
            // file after Clear.
            File.WriteAllText(path, string.IsNullOrWhiteSpace(directoryPath) ? string.Empty : directoryPath + "\r\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string GetPersistencePath() => persistencePathProvider();

    /// <summary>
    /// Clearing the cache makes the next read load from the given file.
    /// </summary>
    internal static void ConfigurePersistencePathForTesting(string persistencePath)
    {
        persistencePathProvider = () => persistencePath;
        loaded = false;
        directoryPath = null;
    }

    internal static void ResetTestingConfiguration()
    {
        persistencePathProvider = GetDefaultPersistencePath;
        loaded = false;
        directoryPath = null;
    }

    private static string GetDefaultPersistencePath()
        => Path.Combine(GlobalCore.GetLocalUserAppDataPath(), FileName);

    private static string? Normalize(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return null;
        try
        {
            // Any exception from GetFullPath yields null, so unusable input is treated the same as
            // having no directory.
            return Path.GetFullPath(directory.Trim());
        }
        catch (Exception)
        {
            return null;
        }
    }
}
