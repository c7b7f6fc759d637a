/*
 * Stores the chosen import resolution as plain text in the user's local app-data folder, and
 * accepts only the five listed values. Loading and saving both reject unsupported values and catch
 * I/O and permission errors. On failure, loading returns DefaultResolution and saving returns
 * false. Other exception types are not caught here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

internal static class MdlImportSettingsStore
{
    internal const int DefaultResolution = 512;

    internal static IReadOnlyList<int> Resolutions { get; } = Array.AsReadOnly(new[] { 256, 512, 1024, 2048, 4096 });

    internal static bool IsSupported(int resolution)
        => Resolutions.Contains(resolution);

    internal static string PersistencePath
        => Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "MdlImportResolution.txt");

    internal static int LoadFromFile(string path)
    {
        try
        {
            // Trim strips the CRLF written by TrySaveToFile, so "1024\r\n" loads as 1024. A number
            // that parses but is not listed, such as 1000, still gives 512.
            if (File.Exists(path)
                && int.TryParse(File.ReadAllText(path).Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var resolution)
                && IsSupported(resolution))
            {
                return resolution;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return DefaultResolution;
    }

    internal static bool TrySaveToFile(string path, int resolution)
    {
        // Rejecting the value before touching the disk keeps the file from ever holding a value
        // that LoadFromFile would discard.
        if (!IsSupported(resolution)) return false;

        try
        {
            string? directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so no folder is created.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Writing with the invariant culture and no byte-order mark matches the invariant
            // parse in LoadFromFile.
            File.WriteAllText(path,
                resolution.ToString(CultureInfo.InvariantCulture) + "\r\n",
                new UTF8Encoding(false));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
