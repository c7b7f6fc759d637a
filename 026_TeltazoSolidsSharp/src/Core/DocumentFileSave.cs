/*
 * Saves a document by writing the new contents to a sibling temporary file and flushing it to
 * disk. It then moves any existing document to a sibling backup and moves the temporary file into
 * place. Each save and each recovery runs under a named system mutex built from the full path, so
 * a second concurrent save of the same document fails at once. Leftovers of an interrupted save
 * are resolved first, and the backup is kept after success.
 */
using System.Security.Cryptography;
using System.Text;

namespace Teltazo.SolidsSharp.Core;

public static class DocumentFileSave
{
    /// <summary>Hidden publishable temporary file: Assembly.Tmp.SLDASM.</summary>
    public static string TemporaryPath(string path) => SiblingPath(path, ".Tmp");

    /// <summary>
    /// Retained predecessor when the destination already exists; Assembly_back.SLDASM.
    /// </summary>
    public static string BackupPath(string path) => SiblingPath(path, "_back");

    /// <summary>
    /// Keeps the folder and the last extension and inserts the suffix before that extension:
    /// "Model.v2.SLDASM" with "_back" becomes "Model.v2_back.SLDASM".
    /// </summary>
    private static string SiblingPath(string path, string suffix)
    {
        string full = Path.GetFullPath(path);
        return Path.Combine(
            Path.GetDirectoryName(full)!,
            Path.GetFileNameWithoutExtension(full) + suffix + Path.GetExtension(full));
    }

    public static void Write(string path, Action<Stream> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        string fullPath = Path.GetFullPath(path);
        WithDocumentLock(fullPath, () =>
        {
            // An earlier crash may have left a temporary file behind, and that file would make the
            // CreateNew open below throw, so it is resolved first.
            RecoverCore(fullPath);

            string tempPath = TemporaryPath(fullPath);
            string backupPath = BackupPath(fullPath);
            bool tempMustBeRemoved = false;
            bool originalWasMoved = false;
            try
            {
                using (var stream = new FileStream(
                    tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 64 * 1024, options: FileOptions.SequentialScan))
                {
                    // This is set only after CreateNew succeeds, so a failed create never deletes
                    // a temporary file that this call did not make.
                    tempMustBeRemoved = true;
                    write(stream);
                    // Forces the data out of OS buffers before the rename, so a crash cannot
                    // publish a file that lacks its contents.
                    stream.Flush(flushToDisk: true);
                }

                if (File.Exists(fullPath))
                {
                    // Overwrites any older backup, so only one previous version is kept.
                    File.Move(fullPath, backupPath, overwrite: true);
                    originalWasMoved = true;
                }

                File.Move(tempPath, fullPath);
                tempMustBeRemoved = false;
            }
            catch (Exception ex)
            {
                // The backup is moved back only while the destination is missing, so the old
                // document does not stay under the backup name alone.
                if (originalWasMoved && !File.Exists(fullPath))
                {
                    try { File.Move(backupPath, fullPath); }
                    catch (Exception restore)
                    {
                        throw new IOException(
                            $"Could not finish saving or restore the original document. " +
                            $"The previous version is at '{backupPath}' and the new write is at '{tempPath}'.", new AggregateException(ex, restore));
                    }
                }

                if (tempMustBeRemoved)
                {
                    try { File.Delete(tempPath); }
                    catch (Exception cleanup)
                    {
                        throw new IOException(
                            $"Saving failed. The temporary file could not be removed: '{tempPath}'.", new AggregateException(ex, cleanup));
                    }
                }
                throw;
            }
        });
    }

    /// <summary>
    /// Recovers a crash at either publication boundary. If the original was moved to `_back` and the
    /// destination is absent, the backup is restored. A leftover temporary file is then discarded.
    /// </summary>
    public static void RecoverInterruptedSave(string path)
    {
        string fullPath = Path.GetFullPath(path);
        WithDocumentLock(fullPath, () => RecoverCore(fullPath));
    }

    private static void RecoverCore(string fullPath)
    {
        string tempPath = TemporaryPath(fullPath);
        if (!File.Exists(tempPath)) return;

        // Opening with no sharing throws if another handle still has the temporary file open, so a
        // file in use is not deleted.
        using (new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

        string backupPath = BackupPath(fullPath);
        // An existing destination wins over the backup. The temporary file is then deleted because
        // it may be incomplete.
        if (!File.Exists(fullPath) && File.Exists(backupPath))
            File.Move(backupPath, fullPath);

        File.Delete(tempPath);
    }

    private static void WithDocumentLock(string fullPath, Action action)
    {
        // Windows compares paths without regard to case, so both spellings of a path must map to
        // one name. Hashing gives a fixed-length hex name with no path separators.
        string comparisonPath = OperatingSystem.IsWindows() ? fullPath.ToUpperInvariant() : fullPath;
        string name = "PowerSurfacingSave-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(comparisonPath)));

        using var mutex = new Mutex(false, name);
        bool ownsMutex = false;
        try
        {
            // WaitOne(0) does not wait. An abandoned mutex means the previous owner died while
            // holding it; ownership passes to this call, whose recovery step then handles the
            // leftovers.
            try { ownsMutex = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { ownsMutex = true; }
            if (!ownsMutex)
                throw new IOException("This document is already being saved by another application instance.");
            action();
        }
        finally
        {
            if (ownsMutex) mutex.ReleaseMutex();
        }
    }
}
