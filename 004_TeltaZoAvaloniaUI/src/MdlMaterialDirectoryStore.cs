/*
 * Keeps the chosen MDL catalog root in a small text file under the per-user application data
 * folder and caches it in static fields. The file is read once, lazily, on the first DirectoryPath
 * or IsUsingDefault access. A missing file, a blank value or a read failure leaves the cache null,
 * which selects the Documents-based default. Saving writes the file first and only then updates
 * the cache. The testing hooks swap the file location and clear the cache, so the next access
 * reads again.
 */
using System;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Stores the user-selected MDL catalog root.
    /// Blank storage means the application should use its per-user default directory.
    /// </summary>
    internal static class MdlMaterialDirectoryStore
    {
        /// <summary>
        /// Replaceable so tests can point persistence at a temporary file.
        /// </summary>
        private static Func<string> persistencePathProvider = GetDefaultPersistencePath;
        /// <summary>
        /// Once true, the file is not read again until a testing hook clears it. Save also sets it,
        /// so a later first read cannot overwrite a value that was just saved.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Null means no custom directory; otherwise it holds a normalized full path.
        /// </summary>
        private static string configuredDirectory;

        public static string DirectoryPath
        {
            get
            {
                EnsureLoaded();
                return configuredDirectory ?? DefaultDirectoryPath;
            }
        }

        public static bool IsUsingDefault
        {
            get
            {
                EnsureLoaded();
                return configuredDirectory == null;
            }
        }

        internal static string DefaultDirectoryPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Power Surfacing Studio",
                "MDL Materials");

        public static bool SetDirectory(string directory)
        {
            string normalized = Normalize(directory);
            // Blank, malformed and nonexistent paths are rejected without touching storage. False
            // is also returned when the write fails.
            return normalized is not null && Directory.Exists(normalized) && Save(normalized);
        }

        public static bool UseDefault()
        {
            // Writes an empty file, which a later load normalizes back to null, meaning the
            // default.
            return Save(null);
        }

        public static string EnsureDirectoryExists()
        {
            string catalogDirectory = DirectoryPath;
            if (Directory.Exists(catalogDirectory))
                return catalogDirectory;

            // A missing custom directory is reported as null instead of being created; only the
            // default location is created here.
            if (!IsUsingDefault)
                return null;

            try
            {
                Directory.CreateDirectory(catalogDirectory);
                return catalogDirectory;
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
            if (loaded)
                return;

            // Set before reading, so a failed read is not retried on every access.
            loaded = true;
            try
            {
                string persistencePath = persistencePathProvider();
                // Normalize trims the trailing line break that Save appends.
                if (File.Exists(persistencePath))
                    configuredDirectory = Normalize(File.ReadAllText(persistencePath));
            }
            catch (IOException)
            {
                // Browsing must remain usable with the per-user default after a preference read failure.
            }
            catch (UnauthorizedAccessException)
            {
                // Browsing must remain usable with the per-user default after a preference read failure.
            }
        }

        private static bool Save(string directory)
        {
            try
            {
                string persistencePath = persistencePathProvider();
                string folder = Path.GetDirectoryName(persistencePath);
                if (!String.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);

                // Stores the path followed by CRLF, or an empty file for the default.
                File.WriteAllText(persistencePath, directory == null ? String.Empty : directory + "\r\n", new UTF8Encoding(false));
                // The cache changes only after a successful write, so a failed save leaves the
                // previous setting in effect.
                configuredDirectory = directory;
                loaded = true;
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

        private static string Normalize(string directory)
        {
            if (String.IsNullOrWhiteSpace(directory))
                return null;

            try
            {
                // Relative input resolves against the current working directory. Malformed paths
                // return null instead of throwing.
                return Path.GetFullPath(directory.Trim());
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        private static string GetDefaultPersistencePath()
        {
            return Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "MdlMaterialsDirectory.txt");
        }

        internal static void ConfigurePersistencePathForTesting(string path)
        {
            // Clearing the cache forces the next access to read from the new path.
            persistencePathProvider = () => path;
            configuredDirectory = null;
            loaded = false;
        }

        internal static void ResetTestingConfiguration()
        {
            persistencePathProvider = GetDefaultPersistencePath;
            configuredDirectory = null;
            loaded = false;
        }
    }
}
