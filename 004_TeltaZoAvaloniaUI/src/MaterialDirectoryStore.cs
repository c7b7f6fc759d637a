/*
 * Keeps the folder used for material files. A folder the user picks is stored in a small text file
 * under the local app-data path. When no folder is set, a Materials folder under the user's
 * Documents is used instead. The stored value is read once, lazily, on the first property query,
 * and SetDirectory and UseDefault replace it in memory and rewrite the file at once. File errors
 * are swallowed, so a missing or unreadable setting just means the default folder.
 */
using System;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    internal static class MaterialDirectoryStore
    {
        private const string FileName = "MaterialsDirectory.txt";
        /// <summary>
        /// Set before the read in EnsureLoaded, so a failed read is never retried and later queries
        /// fall back to the default.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Null means the default folder; otherwise an absolute path with its whitespace trimmed.
        /// </summary>
        private static string configuredDirectory;

        public static string DirectoryPath
        {
            get
            {
                EnsureLoaded();
                return configuredDirectory ?? GetDefaultDirectoryPath();
            }
        }

        public static bool IsUsingDefault
        {
            get
            {
                EnsureLoaded();
                return string.IsNullOrWhiteSpace(configuredDirectory);
            }
        }

        /// <summary>
        /// Blank or unresolvable text, or a folder that does not exist yet, returns false and
        /// leaves the current setting and the file unchanged.
        /// </summary>
        public static bool SetDirectory(string directory)
        {
            string normalized = Normalize(directory);
            if (normalized is null || !Directory.Exists(normalized)) return false;
            configuredDirectory = normalized;
            // Marks the value as loaded so a later property read cannot overwrite it with the
            // older value on disk.
            loaded = true;
            Save();
            return true;
        }

        public static void UseDefault()
        {
            configuredDirectory = null;
            loaded = true;
            Save();
        }

        /// <summary>
        /// Returns null instead of throwing when the folder cannot be created because of an I/O or
        /// access error.
        /// </summary>
        public static string EnsureDirectoryExists()
        {
            string directory = DirectoryPath;
            if (string.IsNullOrWhiteSpace(directory)) return null;
            try
            {
                Directory.CreateDirectory(directory);
                return directory;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                string path = GetPersistencePath();
                if (File.Exists(path))
                    configuredDirectory = Normalize(File.ReadAllText(path));
            }
            catch (IOException) { configuredDirectory = null; }
            catch (UnauthorizedAccessException) { configuredDirectory = null; }
        }

        private static void Save()
        {
            try
            {
                string path = GetPersistencePath();
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
                // The default is saved as an empty file, which Normalize reads back as null. Its
                // Trim also removes the trailing line break written here.
                File.WriteAllText(path, string.IsNullOrWhiteSpace(configuredDirectory) ? string.Empty : configuredDirectory + "\r\n", new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string GetPersistencePath()
            => Path.Combine(GlobalCore.GetLocalUserAppDataPath(), FileName);

        private static string GetDefaultDirectoryPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Power Surfacing Studio", "Materials");

        private static string Normalize(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) return null;
            // GetFullPath resolves relative text against the process working directory and throws
            // on malformed paths, which turn into null here.
            try { return Path.GetFullPath(directory.Trim()); }
            catch (Exception) { return null; }
        }
    }
}
