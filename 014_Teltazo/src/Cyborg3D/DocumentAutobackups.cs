using System;
using System.IO;
using System.Linq;


namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Automatic backups of a document live in an AutobackFiles folder next to it, one entry per
    /// backup, named with the time it was taken.
    /// </summary>
    internal static class DocumentAutobackups
    {
        private static string Folder(string documentPath) =>
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(documentPath)) ?? "", "AutobackFiles");

        /// <summary>
        /// A ".PwrSrf" file keeps its name behind the time stamp; any other document becomes a
        /// "&lt;name&gt;_&lt;stamp&gt;.PwrSrf_Doc" entry.
        /// </summary>
        internal static string CreateSavePath(string documentPath, DateTime now)
        {
            string stamp = now.ToString("yyyy-MM-dd_HH-mm-ss");
            string name = documentPath.EndsWith(".PwrSrf", StringComparison.OrdinalIgnoreCase)
                ? stamp + "_" + Path.GetFileName(documentPath)
                : Path.GetFileNameWithoutExtension(documentPath) + "_" + stamp + ".PwrSrf_Doc";
            return Path.Combine(Folder(documentPath), name);
        }

        /// <summary>Deletes every backup of the document's folder.</summary>
        internal static void Clear(string documentPath)
        {
            string folder = Folder(documentPath);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>Deletes the oldest backups until at most maxCount remain.</summary>
        internal static void Prune(string documentPath, int maxCount)
        {
            string folder = Folder(documentPath);
            if (!Directory.Exists(folder))
                return;
            var entries = Directory.GetFileSystemEntries(folder)
                .OrderByDescending(e => Directory.Exists(e) ? Directory.GetCreationTime(e) : File.GetCreationTime(e))
                .Skip(Math.Max(0, maxCount));
            foreach (string entry in entries)
            {
                if (Directory.Exists(entry))
                    Directory.Delete(entry, true);
                else
                    File.Delete(entry);
            }
        }
    }
}
